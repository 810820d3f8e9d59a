/*
 * Builds floor-clutter pieces. Boxes and fallen ceiling tiles go one per spot, in index order, on
 * a shared three-spot layout, with sizes, turns and variants drawn from the build context's random
 * helpers. The fallen chair reuses the office chair, rolled onto its side.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Scatter pieces laid out on a few fixed floor spots.
    internal static class DebrisPieces
    {
        /// <summary>
        /// Floor offsets as x and z; item i is placed on spot i.
        /// </summary>
        private static readonly Vector2[] Spots =
        {
            new Vector2(-0.45f, -0.40f),
            new Vector2(0.50f, 0.00f),
            new Vector2(-0.10f, 0.60f)
        };

        public static FurniturePiece ScatteredBoxes(TileBuildContext ctx)
        {
            var p = new FurniturePiece("scattered_boxes");
            int count = ctx.RangeInt(2, 4);
            for (int i = 0; i < count; i++)
            {
                var spot = Spots[i];
                float w = ctx.Range(0.30f, 0.50f);
                float h = ctx.Range(0.20f, 0.35f);
                float d = ctx.Range(0.30f, 0.45f);
                // A whole number of quarter turns plus up to 8 degrees of jitter, so 2 quarter
                // turns and 3 degrees give 183 degrees.
                float yaw = ctx.RangeInt(0, 4) * 90f + ctx.Range(-8f, 8f);
                var q = Quaternion.Euler(0f, yaw, 0f);
                // The centre sits at half height so the box rests on the floor: an h of 0.30 puts
                // it at 0.15.
                var c = new Vector3(spot.x, h / 2f, spot.y);
                var size = new Vector3(w, h, d);

                p.BevelBox("furn_cardboard", c, size, 0.010f, q);
                Kit.Tape(p, c, size, q);
                // A flap standing up off one corner now and then.
                if (ctx.Chance(0.4f))
                {
                    // The flap sits 6 cm above the lid and 3 cm past the box's local +z face,
                    // turned with the box and then tipped 55 degrees about its local x axis.
                    p.BevelBox("furn_cardboard",
                        c + q * new Vector3(0f, h / 2f + 0.06f, d / 2f + 0.03f),
                        new Vector3(w * 0.95f, 0.006f, 0.16f), 0.008f,
                        q * Quaternion.Euler(-55f, 0f, 0f));
                }
                // The collider takes the same yaw in degrees, so it lines up with the drawn box.
                p.Collide(c, size, yaw);
            }
            return p;
        }

        public static FurniturePiece CeilingTiles(TileBuildContext ctx)
        {
            var p = new FurniturePiece("ceiling_tiles");
            int count = ctx.RangeInt(1, 4);
            for (int i = 0; i < count; i++)
            {
                var spot = Spots[i];
                var yaw = Quaternion.Euler(0f, ctx.RangeInt(0, 4) * 90f + ctx.Range(-5f, 5f), 0f);
                // The torn variant replaces the flat tile with two narrower pieces on either side
                // of the spot; the second is raised and rolled 14 degrees so it leans.
                if (ctx.Chance(0.4f))
                {
                    // A torn-loose tile leaning against another on the floor.
                    p.BevelBox("furn_paper", new Vector3(spot.x, 0.012f + i * 0.004f, spot.y) + yaw * new Vector3(-0.17f, 0f, 0f),
                        new Vector3(0.26f, 0.018f, 0.6f), 0.004f, yaw);
                    p.BevelBox("furn_paper", new Vector3(spot.x, 0.06f, spot.y) + yaw * new Vector3(0.18f, 0f, 0f),
                        new Vector3(0.30f, 0.018f, 0.6f), 0.004f, yaw * Quaternion.Euler(0f, 0f, 14f));
                    continue;
                }
                // Each later tile is lifted 4 mm more, so the third sits at 0.020.
                p.BevelBox("furn_paper", new Vector3(spot.x, 0.012f + i * 0.004f, spot.y),
                    new Vector3(0.60f, 0.018f, 0.6f), 0.004f, yaw);
            }
            return p;
        }

        // A chair tipped onto its side.
        public static FurniturePiece FallenChair(TileBuildContext ctx)
        {
            // The sign picks which side the chair falls to, and the roll about z is 80 to 90
            // degrees.
            float sign = ctx.Chance(0.5f) ? 1f : -1f;
            return OfficePieces.Chair(ctx, Quaternion.Euler(0f, 0f, sign * ctx.Range(80f, 90f)));
        }
    }
}
