/*
 * Builds floor debris as FurniturePiece objects, drawing every size, angle and choice from the
 * tile's build context. Boxes and ceiling tiles both take their floor positions in order from one
 * shared spot table, so item i always sits on spot i. The fallen chair is the office chair rolled
 * onto its side.
 */
using System;
using UnityEngine;

namespace BackroomsLevel0
{
    // Floor clutter: boxes, fallen ceiling tiles and a tipped-over chair.
    internal static class DebrisPieces
    {
        /// <summary>
        /// Floor offsets as (x, z); item i of a piece uses entry i, so items in one piece get
        /// distinct spots.
        /// </summary>
        private static readonly Vector2[] Spots =
        {
            new Vector2(-0.45f, -0.40f), new Vector2(0.50f, 0.00f),
            new Vector2(-0.10f, 0.60f),
        };

        public static FurniturePiece ScatteredBoxes(TileBuildContext ctx)
        {
            var p = new FurniturePiece("scattered_boxes");
            int n = ctx.RangeInt(2, 4);
            for (int i = 0; i < n; i++)
            {
                var c = Spots[i];
                float w = ctx.Range(0.30f, 0.50f), h = ctx.Range(0.20f, 0.35f), l = ctx.Range(0.30f, 0.45f);
                // Snaps to a quarter turn, then jitters up to 8 degrees either way, e.g. 180 + 3.5
                // = 183.5.
                float yaw = ctx.RangeInt(0, 4) * 90f + ctx.Range(-8f, 8f);
                var rot = Quaternion.Euler(0f, yaw, 0f);
                var pos = new Vector3(c.x, h / 2f, c.y);
                var size = new Vector3(w, h, l);
                p.VanillaBox(pos, size, rot);
                // The collider gets the same yaw, so it matches the turned box.
                p.Collide(pos, size, yaw);
            }
            return p;
        }

        public static FurniturePiece CeilingTiles(TileBuildContext ctx)
        {
            var p = new FurniturePiece("ceiling_tiles");
            int n = ctx.RangeInt(1, 4);
            for (int i = 0; i < n; i++)
            {
                var c = Spots[i];
                var rot = Quaternion.Euler(0f, ctx.RangeInt(0, 4) * 90f + ctx.Range(-5f, 5f), 0f);
                if (ctx.Chance(0.4f)) // a tile broken in two halves, one propped up on the other
                {
                    // Each tile is raised 0.004 per index so overlapping tiles sit at distinct
                    // heights; the second half is lifted to 0.06 and tilted 14 degrees about its
                    // own z.
                    p.Top("furn_paper", new Vector3(c.x, 0.012f + i * 0.004f, c.y) + rot * new Vector3(-0.17f, 0f, 0f),
                        new Vector3(0.26f, 0.018f, 0.6f), 0.004f, rot);
                    p.Top("furn_paper", new Vector3(c.x, 0.060f, c.y) + rot * new Vector3(0.18f, 0f, 0f),
                        new Vector3(0.30f, 0.018f, 0.6f), 0.004f, rot * Quaternion.Euler(0f, 0f, 14f));
                }
                else
                    p.Top("furn_paper", new Vector3(c.x, 0.012f + i * 0.004f, c.y), new Vector3(0.6f, 0.018f, 0.6f), 0.004f, rot);
            }
            return p;
        }

        public static FurniturePiece FallenChair(TileBuildContext ctx)
        {
            float side = ctx.Chance(0.5f) ? 1f : -1f;
            // A roll of 80 to 90 degrees about z, with a random sign, lays the chair on one side
            // or the other.
            return OfficePieces.Chair(ctx, Quaternion.Euler(0f, 0f, side * ctx.Range(80f, 90f)));
        }
    }
}
