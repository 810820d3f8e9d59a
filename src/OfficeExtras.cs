/*
 * Builds office furniture as FurniturePiece objects assembled from primitive parts such as boxes,
 * rods, lathed profiles and leaf blades, each keyed by a material string, then adds collision
 * volumes and, on the copier and meeting table, scrap spots. Five of the six factories create a
 * new piece; CoatRack hands the whole job to EntryPieces.BentwoodStand. Cubicle and MeetingTable
 * compose OfficePieces.Desk and OfficePieces.Chair through Merge, with an offset and a yaw in
 * degrees. Counts, sizes and placements that vary are drawn from the TileBuildContext through
 * Range, RangeInt and Chance.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class OfficeExtras
    {
        public static FurniturePiece Photocopier(TileBuildContext ctx)
        {
            var p = new FurniturePiece("photocopier");
            // Four corner stubs at x ±0.30 and z ±0.25; each rod spans x from sx−0.015 to sx+0.015
            // at height 0.03.
            foreach (float sx in new[] { -0.30f, 0.30f })
                foreach (float sz in new[] { -0.25f, 0.25f })
                    p.Rod("furn_rubber", new Vector3(sx - 0.015f, 0.03f, sz), new Vector3(sx + 0.015f, 0.03f, sz), 0.030f, 8);

            // Main body centred at 0.47 with height 0.86, so it spans 0.04 to 0.90 and sits on the
            // foot stubs.
            p.Top("furn_plastic", new Vector3(0, 0.47f, 0), new Vector3(0.70f, 0.86f, 0.62f), 0.02f);

            // Three front panels at y 0.16, 0.36 and 0.56; at z 0.318 with depth 0.016 each spans
            // 0.310 to 0.326, just in front of the body's 0.31 half-depth, and each has a rubber
            // strip 0.05 higher and slightly further out.
            for (int i = 0; i < 3; i++)
            {
                float y = 0.16f + i * 0.20f;
                p.Top("furn_plastic", new Vector3(0, y, 0.318f), new Vector3(0.64f, 0.17f, 0.016f), 0.006f);
                p.Top("furn_rubber", new Vector3(0, y + 0.05f, 0.33f), new Vector3(0.18f, 0.03f, 0.012f), 0.004f);
            }

            // Deck over the body, then a raised block; the block's top at 0.99 + 0.045 = 1.035
            // sits under the thin rubber layer at 1.036.
            p.Top("furn_plastic", new Vector3(0, 0.92f, -0.02f), new Vector3(0.66f, 0.05f, 0.56f), 0.012f);
            p.Top("furn_plastic", new Vector3(-0.08f, 0.99f, -0.05f), new Vector3(0.46f, 0.09f, 0.42f), 0.02f);
            p.Top("furn_rubber", new Vector3(-0.08f, 1.036f, -0.03f), new Vector3(0.36f, 0.004f, 0.28f), 0.001f);

            // A 3×3 grid: i % 3 picks the column (x step 0.022) and i / 3 the row, which raises y
            // by 0.006 and moves z by 0.022; e.g. i = 7 gives column 1, row 2 at (0.262, 0.964,
            // 0.314). Every part shares the 15° tilt about x.
            for (int i = 0; i < 9; i++)
                p.Top("furn_plastic", new Vector3(0.24f + (i % 3) * 0.022f, 0.952f + (i / 3) * 0.006f,
                    0.27f + (i / 3) * 0.022f), new Vector3(0.016f, 0.006f, 0.016f), 0.002f,
                    Quaternion.Euler(15, 0, 0));

            // Six thin slats 0.03 apart, from y 0.55 to 0.70, at x 0.351, just outside the body's
            // 0.35 half-width.
            for (int i = 0; i < 6; i++)
                p.Top("furn_rubber", new Vector3(0.351f, 0.55f + i * 0.03f, -0.10f),
                    new Vector3(0.002f, 0.012f, 0.25f), 0.0005f);
            // This panel and the screen on it use the same 15° x tilt as the key grid.
            p.Top("furn_rubber", new Vector3(0.18f, 0.93f, 0.29f), new Vector3(0.26f, 0.03f, 0.10f), 0.006f,
                Quaternion.Euler(15, 0, 0));
            p.Top("furn_screen", new Vector3(0.12f, 0.95f, 0.295f), new Vector3(0.08f, 0.004f, 0.05f), 0.008f,
                Quaternion.Euler(15, 0, 0));

            // Side tray rolled 12° about z; spanning x −0.50 to −0.34, it lies mostly outside the
            // 0.70-wide collision box.
            p.Top("furn_plastic", new Vector3(-0.42f, 0.72f, 0), new Vector3(0.16f, 0.02f, 0.40f), 0.005f,
                Quaternion.Euler(0, 0, 12));
            p.Collide(new Vector3(0, 0.48f, 0), new Vector3(0.70f, 0.96f, 0.62f));
            // The scrap spot sits at height 0.95, above the body and slightly left of centre.
            p.AddSpot(new Vector3(-0.15f, 0.95f, 0f), ScrapKind.Small);
            return p;
        }

        public static FurniturePiece Cubicle(TileBuildContext ctx)
        {
            var p = new FurniturePiece("cubicle");
            // All back-wall parts share this z. The side panels are 1.75 deep and centred on z 0,
            // so they end at −0.875, and the 0.06-thick back panel spans −0.875 to −0.815, meeting
            // them flush.
            float back = -0.845f;
            // back partition with its metal cap rail
            p.BevelBox("furn_cubicle", new Vector3(0, 0.715f, back), new Vector3(1.90f, 1.35f, 0.06f));
            p.BevelBox("furn_metal", new Vector3(0, 1.40f, back), new Vector3(1.91f, 0.02f, 0.072f));
            p.BevelBox("furn_metal", new Vector3(0, 0.022f, back), new Vector3(1.89f, 0.044f, 0.048f));
            // two side partitions framing the desk area
            foreach (float sx in new[] { -1f, 1f })
            {
                // With x = ±0.92, the 0.06-thick sides span 0.89 to 0.95, so the 1.90-wide back
                // panel reaches their outer faces.
                float x = sx * 0.92f;
                p.BevelBox("furn_cubicle", new Vector3(x, 0.715f, 0), new Vector3(0.06f, 1.35f, 1.75f));
                p.BevelBox("furn_metal", new Vector3(x, 1.40f, 0), new Vector3(0.072f, 0.02f, 1.76f));
                p.BevelBox("furn_metal", new Vector3(x, 0.022f, 0), new Vector3(0.048f, 0.044f, 1.74f));
                // An upright at the open end (z 0.88, past the panel edge at 0.875) and a floor
                // foot centred at z 0.725.
                p.BevelBox("furn_metal", new Vector3(x, 0.705f, 0.88f), new Vector3(0.068f, 1.37f, 0.03f));
                p.BevelBox("furn_metal", new Vector3(x, 0.02f, 0.725f), new Vector3(0.08f, 0.04f, 0.30f));
                // Collision boxes reach 0.715 + 0.715 = 1.43, above the cap rail's top at 1.41.
                p.Collide(new Vector3(x, 0.715f, 0), new Vector3(0.06f, 1.43f, 1.75f));
            }
            p.Collide(new Vector3(0, 0.715f, back), new Vector3(1.90f, 1.43f, 0.06f));

            // The desk is centred 0.39 in front of the back panel, at z −0.455.
            float deskZ = back + 0.39f;
            p.Merge(OfficePieces.Desk(ctx, 1.72f, 0.70f, true), new Vector3(0, 0, deskZ), 0f);
            // The chair lands 0.70 to 0.85 in front of the desk centre with x within ±0.25, turned
            // 180° plus up to 30° either way.
            p.Merge(OfficePieces.Chair(ctx), new Vector3(ctx.Range(-0.25f, 0.25f), 0, deskZ + ctx.Range(0.70f, 0.85f)),
                180f + ctx.Range(-30f, 30f));

            // pinned papers on the back
            p.Top("furn_paper", new Vector3(ctx.Range(0.2f, 0.6f), 1.08f, back + 0.03f + 0.003f),
                new Vector3(0.21f, 0.29f, 0.004f), 0.008f);
            // back + 0.03 is the panel's front face; the extra 0.004 sets this pin just in front
            // of the paper at +0.003.
            p.Top("furn_plastic", new Vector3(0, 1.20f, back + 0.03f + 0.004f), new Vector3(0.012f, 0.012f, 0.006f), 0.008f);
            return p;
        }

        public static FurniturePiece PottedPlant(TileBuildContext ctx)
        {
            var p = new FurniturePiece("plant");
            // Profile points run from radius 0.140 at height 0 to 0.200 at 0.40, then turn in to
            // 0.185, giving a flared rim.
            p.Lathe("furn_plastic", Vector3.zero, new[]
            {
                new Vector2(0.140f, 0), new Vector2(0.150f, 0.015f), new Vector2(0.162f, 0.20f),
                new Vector2(0.168f, 0.205f), new Vector2(0.170f, 0.34f), new Vector2(0.195f, 0.35f),
                new Vector2(0.200f, 0.40f), new Vector2(0.185f, 0.41f),
            }, segments: 22, thickness: 0.014f);
            // This cap at 0.37 narrows to radius 0.001 at 0.025 up, closing the top to a point at
            // the centre.
            p.Lathe("furn_cardboard", new Vector3(0, 0.37f, 0), new[]
            {
                new Vector2(0.180f, 0), new Vector2(0.100f, 0.018f), new Vector2(0.001f, 0.025f),
            }, 16);

            // one or two trunks, each with ring knots and a crown of dry leaf blades
            float trunk = ctx.Range(0.9f, 1.4f);
            // girths is 1 or 2; the second trunk is 0.6 to 0.8 of the first trunk's height and
            // starts at (−0.05, 0.04) instead of (0.02, 0.01).
            int girths = ctx.Chance(0.5f) ? 2 : 1;
            for (int g = 0; g < girths; g++)
            {
                float frac = g == 0 ? 1f : ctx.Range(0.6f, 0.8f);
                var trunkBase = new Vector3(g == 0 ? 0.02f : -0.05f, 0.38f, g == 0 ? 0.01f : 0.04f);
                // The top leans by up to 0.06 in x and z from its base at y 0.38.
                var trunkTop = trunkBase + new Vector3(ctx.Range(-0.06f, 0.06f), trunk * frac, ctx.Range(-0.06f, 0.06f));
                p.Rod("furn_wood", trunkBase, trunkTop, 0.022f, 7);
                // 3 ring knots along the trunk
                for (int i = 1; i <= 3; i++)
                {
                    // Lerp factors 0.25, 0.5 and 0.75 put the knots at quarter points; each is a
                    // 0.012-tall rod at 0.026 against the trunk's 0.022.
                    var t = Vector3.Lerp(trunkBase, trunkTop, i * 0.25f);
                    p.Rod("furn_wood", t - Vector3.up * 0.006f, t + Vector3.up * 0.006f, 0.026f, 7);
                }
                // leaf blades fanning out around the top
                int leaves = ctx.RangeInt(9, 13);
                for (int i = 0; i < leaves; i++)
                {
                    // Blades are spaced evenly by 360/leaves with ±14° jitter; with 12 leaves they
                    // sit about 30° apart.
                    float ang = i * (360f / leaves) + ctx.Range(-14f, 14f);
                    // Rotating forward about y gives a horizontal direction, and each blade starts
                    // 0.01 out from the trunk top along it.
                    var dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                    p.LeafBlade("furn_plant_dead", trunkTop + dir * 0.01f, dir, ctx.Range(0.32f, 0.46f),
                        ctx.Range(0.045f, 0.07f), ctx.Range(0.08f, 0.2f), ctx.Range(0.2f, 0.36f), ctx.Range(-25f, 25f));
                }
            }
            // The box covers only the pot (0.42 tall, 0.40 square), not the trunks or leaves.
            p.Collide(new Vector3(0, 0.21f, 0), new Vector3(0.40f, 0.42f, 0.40f));
            return p;
        }

        public static FurniturePiece CoatRack(TileBuildContext ctx)
        {
            return EntryPieces.BentwoodStand(ctx, "furn_wood", "coat_rack");
        }

        public static FurniturePiece StackedChairs(TileBuildContext ctx)
        {
            var p = new FurniturePiece("stacked_chairs");
            // Chair i is raised 0.09·i, and its back moves 0.004·i further toward −z; e.g. i = 3
            // gives dy 0.27 and a back centre at z −0.222.
            int n = ctx.RangeInt(3, 6);
            for (int i = 0; i < n; i++)
            {
                float dy = i * 0.09f;  // nested chairs expose only a few cm of frame each
                // seat + back coaxially stacked
                p.Top("furn_plastic", new Vector3(0, 0.45f + dy, 0), new Vector3(0.46f, 0.03f, 0.42f), 0.012f);
                p.Top("furn_plastic", new Vector3(0, 0.44f + dy, 0.215f), new Vector3(0.46f, 0.04f, 0.03f), 0.014f);
                p.Top("furn_plastic", new Vector3(0, 0.72f + dy, -0.21f - i * 0.004f), new Vector3(0.44f, 0.40f, 0.025f), 0.012f,
                    Quaternion.Euler(-8, 0, 0));
                p.Top("furn_rubber", new Vector3(0, 0.86f + dy, -0.21f - i * 0.004f),
                    new Vector3(0.14f, 0.03f, 0.03f), 0.008f, Quaternion.Euler(-8, 0, 0));
                foreach (float sx in new[] { -0.215f, 0.215f })
                {
                    // the leg frame of each nested chair starts at its own stack height (`dy`);
                    // only the bottom chair reaches down to the floor.
                    float backBottom = dy + (i == 0 ? 0.01f : 0.09f);
                    // The side frame bends through four points, with feet splayed to 1.06·sx and
                    // peaks at seat height 0.43 + dy; for i = 2 the feet sit at 0.18 + 0.09 =
                    // 0.27.
                    p.BentRod("furn_metal", new[]
                    {
                        new Vector3(sx * 1.06f, backBottom, 0.21f),
                        new Vector3(sx, 0.43f + dy, 0.19f), new Vector3(sx, 0.43f + dy, -0.19f),
                        new Vector3(sx * 1.06f, backBottom, -0.21f)
                    }, 0.011f);
                    // The back post follows the same 0.004·i rearward shift as the back panel,
                    // ending at 0.84 + dy.
                    p.Rod("furn_metal", new Vector3(sx, 0.43f + dy, -0.19f), new Vector3(sx, 0.84f + dy, -0.245f - i * 0.004f), 0.011f, 10);
                }
            }
            // Stack height depends on n, with the top near 0.86 + 0.09·(n−1), so no fixed box is
            // given.
            p.CollideBounds();
            return p;
        }

        public static FurniturePiece MeetingTable(TileBuildContext ctx)
        {
            var p = new FurniturePiece("meeting_table");
            // one big round top with a bullnose
            p.Cylinder("furn_wood", new Vector3(0, 0.725f, 0), 0.58f, 0.035f, 28);
            // A rubber band around the 0.58-radius top, profiled from radius 0.59 out to 0.60 over
            // 0.04 of height.
            p.Lathe("furn_rubber", new Vector3(0, 0.72f, 0), new[] { new Vector2(0.59f, 0), new Vector2(0.6f, 0.01f), new Vector2(0.6f, 0.03f), new Vector2(0.59f, 0.04f) }, 28, 0);
            // single central pedestal: socket, stem, flaring foot
            p.Lathe("furn_metal", new Vector3(0, 0.03f, 0), new[]
            {
                new Vector2(0.09f, 0), new Vector2(0.06f, 0.06f), new Vector2(0.05f, 0.1f),
                new Vector2(0.05f, 0.6f), new Vector2(0.07f, 0.63f), new Vector2(0.2f, 0.66f),
                new Vector2(0.2f, 0.69f),
            }, 14);
            // cross-braces of the base on the floor
            for (int i = 0; i < 4; i++)
            {
                // The four arms are rotated 0°, 90°, 180° and 270°; each is 0.36 long and centred
                // 0.18 out, so it runs from the centre to 0.36.
                var rot = Quaternion.Euler(0, i * 90f, 0);
                p.Top("furn_metal", rot * new Vector3(0, 0.025f, 0.18f), new Vector3(0.06f, 0.05f, 0.36f), 0.010f,
                    rot);
            }

            int chairs = ctx.RangeInt(2, 5);
            for (int i = 0; i < chairs; i++)
            {
                var chair = OfficePieces.Chair(ctx);
                // Chairs are spaced 360/chairs apart with ±10° jitter, e.g. about 0°, 120° and
                // 240° for three. Each is placed 0.95 out along rotated −z and yawed by the same
                // angle.
                float ang = i * 360f / chairs + ctx.Range(-10f, 10f);
                var rot = Quaternion.Euler(0, ang, 0);
                p.Merge(chair, rot * new Vector3(0, 0, -0.95f), ang);
            }
            // The box is 1.20 square and 0.76 tall, covering the top but not the chairs 0.95 out.
            p.Collide(new Vector3(0, 0.38f, 0), new Vector3(1.20f, 0.76f, 1.20f));
            p.AddSpot(new Vector3(0.15f, 0.77f, 0.10f), ScrapKind.Tabletop);
            return p;
        }
    }
}
