/*
 * Builds open-office furniture as FurniturePiece assemblies from primitive calls: Top boxes, Rod
 * and BentRod tubes, Lathe profiles and Soft pads. Each builder draws sizes and optional extras
 * from the TileBuildContext random helpers, then adds Collide boxes and AddSpot scrap points.
 * AddMeshChair is the shared chair builder: it maps local offsets through a yaw and an anchor
 * point, so MeshChair places one chair at the origin while BenchDesk stamps several into its own
 * piece. ConferenceTable instead merges chairs built by OfficePieces.Chair. Desk surfaces and
 * tabletop spots line up on the shared Top height of 0.74 m.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class OpenOfficePieces
    {
        const string Black = "furn_metal_black";
        /// <summary>
        /// Desk surface height in metres; the conference table's lathe top also ends here, at 0.69
        /// + 0.05.
        /// </summary>
        const float Top = 0.74f;

        // ── Mesh chair: tubular base, five-point star prongs, back rail and sling seat
        public static FurniturePiece MeshChair(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("mesh_chair");
            AddMeshChair(p, Vector3.zero, 0f);
            // Seat block from the floor to 0.5 m; the backrest needs its own box because this one
            // stops below it.
            p.Collide(new Vector3(0f, 0.25f, 0f), new Vector3(0.60f, 0.50f, 0.58f), 0f);
            // backrest as a solid to lean on
            p.Collide(new Vector3(0f, 0.80f, -0.25f), new Vector3(0.50f, 0.60f, 0.08f), 0f);
            return p;
        }

        /// <summary>
        /// Adds one chair's geometry without colliders, so each caller adds its own; at is the
        /// floor point under the stem, and yaw turns the whole chair about the vertical.
        /// </summary>
        static void AddMeshChair(FurniturePiece p, Vector3 at, float yaw)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            // Rotates a chair-local offset by yaw, then moves it to the anchor, so the same
            // numbers serve a chair anywhere.
            Vector3 P(float x, float y, float z) => at + rot * new Vector3(x, y, z);
            // central stem and five radiating prongs - legs on casters
            p.Rod(Black, P(0f, 0.065f, 0f), P(0f, 0.115f, 0f), 0.048f, 14, true);
            // Five prongs 72° apart, starting at 36°; a already includes the chair yaw, so the
            // base turns with the chair.
            for (int i = 0; i < 5; i++)
            {
                Quaternion a = rot * Quaternion.Euler(0f, i * 72f + 36f, 0f);
                Vector3 outDir = a * Vector3.forward, side = a * Vector3.right;
                // Prong tip is 0.30 m out and 0.07 m up; the rod drops from 0.10 m at the hub
                // through 0.085 m to here.
                Vector3 end = at + outDir * 0.30f + Vector3.up * 0.07f;
                p.BentRod(Black, new[] { at + outDir * 0.03f + Vector3.up * 0.10f, at + outDir * 0.2f + Vector3.up * 0.085f, end }, 0.018f, 0.06f, false, 10);
                // Two rubber stubs 0.008 to 0.024 m either side of the prong line, 0.042 m below
                // the tip, form a twin-wheel caster.
                foreach (float s in new[] { -1f, 1f })
                    p.Rod("furn_rubber", end + Vector3.down * 0.042f + side * (s * 0.008f), end + Vector3.down * 0.042f + side * (s * 0.024f), 0.027f, 14, true);
                p.Rod(Black, end, end + Vector3.down * 0.02f, 0.012f, 10, true);
            }
            // pneumatic rod, swivel seat disc, back rail bent into an arch, breathable back
            p.Rod(Black, P(0f, 0.10f, 0f), P(0f, 0.42f, 0f), 0.024f, 14, true);
            p.Top(Black, P(0f, 0.43f, 0f), new Vector3(0.30f, 0.03f, 0.30f), 0.008f, rot);
            // Cushion sits 0.02 m toward +z because the backrest is on the -z side.
            p.Soft("off_seat", P(0f, 0.48f, 0.02f), new Vector3(0.50f, 0.07f, 0.48f), 0.030f, rot);
            // Six points trace an inverted U from the seat's rear corners at x ±0.14, out to ±0.23
            // and over the top at 1.02 m.
            p.BentRod(Black, new[]
            {
                P(-0.14f, 0.45f, -0.2f), P(-0.23f, 0.62f, -0.27f), P(-0.23f, 1.02f, -0.31f),
                P(0.23f, 1.02f, -0.31f), P(0.23f, 0.62f, -0.27f), P(0.14f, 0.45f, -0.2f)
            }, 0.016f, 0.07f, false, 10);
            // Mesh is tilted back 6° on top of the yaw so it follows the rail, which leans from z
            // -0.27 to -0.31.
            p.Top("off_mesh", P(0f, 0.82f, -0.29f), new Vector3(0.44f, 0.40f, 0.015f), 0.004f, rot * Quaternion.Euler(-6f, 0f, 0f));
            // The support for each armrest starts under the seat at 0.6 × s (±0.168 m), runs out
            // to ±0.28 and rises to the pad at 0.67 m.
            foreach (float s in new[] { -0.28f, 0.28f })
            {
                p.BentRod(Black, new[] { P(s * 0.6f, 0.44f, -0.06f), P(s, 0.44f, -0.06f), P(s, 0.65f, -0.04f) }, 0.014f, 0.05f, false, 10);
                p.Soft(Black, P(s, 0.67f, 0f), new Vector3(0.07f, 0.035f, 0.24f), 0.014f, rot);
            }
        }

        public static FurniturePiece BenchDesk(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("bench_desk");
            // A long basic bench with optional divider panels and mesh chairs around it.
            float len = ctx.Pick(2.4f, 2.8f, 3.2f);
            const float depth = 1.4f;
            float hx = len / 2f, hz = depth / 2f;
            // The 0.03 m desktop spans 0.71 to 0.74 m, meeting legs that are Top - 0.03 tall and
            // centred at half that height.
            p.Top("off_desktop", new Vector3(0f, Top - 0.015f, 0f), new Vector3(len, 0.030f, depth), 0.006f);
            // Lengths 2.8 and 3.2 exceed 2.6 and get a centre leg frame; 2.4 gets only the end
            // frames, inset 0.06 m.
            foreach (float x in len > 2.6f ? new[] { -hx + 0.06f, 0f, hx - 0.06f } : new[] { -hx + 0.06f, hx - 0.06f })
            {
                foreach (float z in new[] { -hz + 0.08f, hz - 0.08f })
                    p.Top(Black, new Vector3(x, (Top - 0.03f) / 2f, z), new Vector3(0.04f, Top - 0.03f, 0.04f), 0.008f);
                p.Top(Black, new Vector3(x, 0.69f, 0f), new Vector3(0.04f, 0.04f, depth - 0.12f), 0.008f);
            }
            p.Top(Black, new Vector3(0f, 0.68f, 0f), new Vector3(len - 0.1f, 0.05f, 0.04f), 0.008f);
            // Upstand screen and optional center divider.
            p.Top("furn_fabric_charcoal", new Vector3(0f, Top + 0.18f, 0f), new Vector3(len - 0.12f, 0.36f, 0.025f), 0.006f);
            // The cap rail sits at Top + 0.365, just above the 0.36 m screen that spans Top to Top
            // + 0.36.
            p.Top(Black, new Vector3(0f, Top + 0.365f, 0f), new Vector3(len - 0.1f, 0.012f, 0.030f), 0.008f);
            // Only the longer desks can get the cross divider, which splits the bench at x = 0.
            if (len > 2.6f && ctx.Chance(0.5f))
                p.Top("furn_fabric_charcoal", new Vector3(0f, Top + 0.18f, 0f), new Vector3(0.025f, 0.36f, depth - 0.2f), 0.006f);
            int monitors = ctx.RangeInt(0, 3);
            for (int i = 0; i < monitors; i++)
            {
                // Each monitor goes to a random point along the desk, on one side of the screen at
                // z ±0.18; sign also picks the side the arm shifts toward.
                float px = ctx.Range(-hx + 0.4f, hx - 0.4f), sign = ctx.Chance(0.5f) ? 1f : -1f, pz = sign * 0.18f;
                p.Top(Black, new Vector3(px, Top + 0.005f, pz), new Vector3(0.20f, 0.010f, 0.16f), 0.003f);
                // A slim charcoal arm carries one monitor.
                p.Rod(Black, new Vector3(px, Top, pz - sign * 0.03f), new Vector3(px, Top + 0.20f, pz - sign * 0.03f), 0.012f, 8, true);
                // The 0.33 m panel centred at Top + 0.30 hides the arm's top at Top + 0.20; the
                // arm stands 0.03 m nearer the screen than the base.
                p.Top(Black, new Vector3(px, Top + 0.30f, pz), new Vector3(0.56f, 0.33f, 0.025f), 0.004f);
            }
            // Paper only lands on the +z half, 0.25 to 0.5 m from the screen line.
            if (ctx.Chance(0.5f)) p.Top("furn_paper", new Vector3(ctx.Range(-hx + 0.3f, hx - 0.3f), Top + 0.003f, ctx.Range(0.25f, 0.5f)), new Vector3(0.21f, 0.004f, 0.29f), 0.008f, Quaternion.Euler(0f, ctx.Range(-30f, 30f), 0f));
            // One box from the floor to 1.11 m takes in the top, legs, screen and cap rail; chairs
            // get their own boxes below.
            p.Collide(new Vector3(0f, 0.555f, 0f), new Vector3(len, 1.11f, depth), 0f);

            // Mesh chairs along both long sides; now and then one station's chair
            // ends up standing on the desktop instead.
            const float pitch = 0.9f;
            // Stations per side: 2.4 / 0.9 and 2.8 / 0.9 round to 3, and 3.2 / 0.9 (3.56) rounds
            // to 4.
            int n = Mathf.RoundToInt(len / pitch);
            // Chooses at most one station, numbered 0 to 2n - 1 in loop order (the -z side first);
            // -1 matches none.
            int classicAt = ctx.Chance(0.17f) ? ctx.RangeInt(0, n * 2) : -1;
            int station = 0;
            foreach (float zSign in new[] { -1f, 1f })
                for (int i = 0; i < n; i++)
                {
                    // Centres each station in an equal share of the length: len 3.2 and n 4 give x
                    // = -1.2, -0.4, 0.4, 1.2.
                    float x = -hx + (i + 0.5f) * len / n;
                    if (station == classicAt) // chair placed up on the desktop
                    {
                        // This chair stands on the desktop at Top, 0.37 m off the centre line,
                        // spun at random; its collider is raised by Top to match.
                        AddMeshChair(p, new Vector3(x, Top, zSign * 0.37f), ctx.Range(0f, 360f));
                        p.Collide(new Vector3(x, 0.5f + Top, zSign * 0.37f), new Vector3(0.60f, 1f, 0.60f), 0f);
                    }
                    else if (ctx.Chance(0.55f)) // the chairs thin out so not every seat is filled
                    {
                        // The gap of 0.35 to 0.75 m past the desk edge puts the chair at z ±1.05
                        // to ±1.45, since hz is 0.7.
                        float gap = ctx.Range(0.35f, 0.75f);
                        Vector3 sp = new Vector3(x + ctx.Range(-0.15f, 0.15f), 0f, zSign * (hz + gap));
                        // At yaw 0 the seat faces +z, so -z chairs already face the desk and +z
                        // chairs turn 180°, each with ±35° jitter.
                        float yaw = (zSign > 0f ? 180f : 0f) + ctx.Range(-35f, 35f);
                        AddMeshChair(p, sp, yaw);
                        p.Collide(sp + Vector3.up * 0.5f, new Vector3(0.60f, 1f, 0.60f), yaw);
                    }
                    // Counts every station whether or not it got a chair, so numbering stays in
                    // step with classicAt.
                    station++;
                }
            // scrap spot on the desktop
            p.AddSpot(new Vector3(ctx.Range(-hx + 0.3f, hx - 0.3f), Top, 0.45f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece WireShelf(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("wire_shelf");
            // 0.9-1.2m wide, 45cm deep, 1.8m tall, wire mesh
            float w = ctx.Pick(0.9f, 1.2f), d = 0.45f, h = 1.8f;
            // The posts stand at the four corners (±hw, ±hd), and each shelf loop runs through the
            // same corners.
            float hw = w / 2f, hd = d / 2f;
            foreach (float x in new[] { -hw, hw })
                foreach (float z in new[] { -hd, hd })
                {
                    p.Rod("furn_metal", new Vector3(x, 0.02f, z), new Vector3(x, h, z), 0.013f, 12, true);
                    // chunky rubber foot pad so the bare rod doesn't read as a snapped stick
                    p.Lathe("furn_rubber", new Vector3(x, 0f, z), new[] { new Vector2(0.020f, 0f), new Vector2(0.020f, 0.012f), new Vector2(0.013f, 0.025f) }, 12, 0f);
                    // cap on top of each post - reads as a proper rail end, not a stub
                    p.Lathe("furn_rubber", new Vector3(x, h, z), new[] { new Vector2(0.015f, 0f), new Vector2(0.015f, 0.006f), new Vector2(0.001f, 0.012f) }, 12, 0f);
                }
            // 5 shelf levels: a rod loop with a few intermediate wires
            int levels = 5;
            for (int l = 0; l < levels; l++)
            {
                // Levels sit at 0.15, 0.55, 0.95, 1.35 and 1.75 m; the clamp keeps any level at or
                // below h - 0.02, under the post caps.
                float y = 0.15f + l * 0.4f;
                if (y > h - 0.02f) y = h - 0.02f;
                p.BentRod("furn_metal", new[]
                {
                    new Vector3(-hw, y, -hd), new Vector3(-hw, y, hd),
                    new Vector3(hw, y, hd), new Vector3(hw, y, -hd)
                }, 0.007f, 0.03f, true, 8);
                // Cross wires run every 0.1 m, 0.006 m below the loop: w 0.9 gives 8 wires from x
                // -0.35 to 0.35, and w 1.2 gives 11 from -0.5 to 0.5.
                for (float x = -hw + 0.1f; x < hw - 0.05f; x += 0.1f)
                    p.Rod("furn_metal", new Vector3(x, y - 0.006f, -hd), new Vector3(x, y - 0.006f, hd), 0.0045f, 6, true);
                // occasional binder or box that's been left up there
                if (l > 0 && ctx.Chance(0.2f))
                    p.VanillaBox(new Vector3(ctx.Range(-hw + 0.2f, hw - 0.2f), y + 0.12f, 0f), new Vector3(0.36f, 0.24f, 0.30f), Quaternion.Euler(0f, ctx.Range(-10f, 10f), 0f));
            }
            // The box is 0.03 m wider and deeper than the post frame, so it also covers the post
            // radius and the feet.
            p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(w + 0.03f, h, d + 0.03f), 0f);
            // The spot sits at 0.55 m, the second shelf level (l = 1).
            p.AddSpot(new Vector3(0f, 0.55f, 0f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece ConferenceTable(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("conference_table");
            // 3.6-4.2 x 1.3 m oval top on pedestal bases, seating along the whole length.
            float len = ctx.Pick(3.6f, 4.2f), depth = 1.3f;
            // hx stretches the lathe's unit-radius profile (scale hx by depth / 2) into the len ×
            // depth oval, and it also places the pedestals and head chairs.
            float hx = len / 2f;
            // oval top: stretched lathe with a chamfered rim
            p.LatheStretched("off_oxblood", new Vector3(0f, 0.69f, 0f), new[]
            {
                new Vector2(0.001f, 0f), new Vector2(0.985f, 0f), new Vector2(1f, 0.015f),
                new Vector2(0.995f, 0.04f), new Vector2(0.975f, 0.05f), new Vector2(0.001f, 0.05f)
            }, new Vector3(hx, 1f, depth / 2f), 48, 0f);
            // pedestal bases instead of legs under the chairs
            foreach (float x in new[] { -hx * 0.45f, hx * 0.45f })
            {
                // Pedestals sit at ±0.45 hx (±0.945 m for len 4.2); each 0.64 m body spans 0.05 to
                // 0.69 m, from the plinth to the underside of the top.
                p.Top("off_oxblood", new Vector3(x, 0.37f, 0f), new Vector3(0.42f, 0.64f, 0.52f), 0.012f);
                p.Top(Black, new Vector3(x, 0.025f, 0f), new Vector3(0.38f, 0.05f, 0.48f), 0.006f);
            }
            // trim band under the rim
            p.Top("off_oxblood", new Vector3(0f, 0.64f, 0f), new Vector3(hx * 0.9f, 0.10f, 0.06f), 0.008f);
            // The box covers 95% of the length up to 0.74 m, so the oval's rounded ends reach past
            // it.
            p.Collide(new Vector3(0f, 0.37f, 0f), new Vector3(len * 0.95f, 0.74f, depth), 0f);
            // chairs along both sides, and sometimes one at each head
            int n = Mathf.RoundToInt(len / 1.0f);
            // For both lengths, n rounds to 4 seats per side; each seat is kept on an 0.85 chance
            // and set 0.45 m beyond the 0.65 m half-depth.
            foreach (float side in new[] { -1f, 1f })
                for (int i = 0; i < n; i++)
                {
                    if (!ctx.Chance(0.85f)) continue;
                    float x = -hx + (i + 0.5f) * len / n;
                    // As at the bench, +z chairs turn 180° to face the table, here with ±12°
                    // jitter.
                    float yaw = (side > 0f ? 180f : 0f) + ctx.Range(-12f, 12f);
                    Vector3 o = new Vector3(x, 0f, side * (depth / 2f + 0.45f));
                    p.Merge(OfficePieces.Chair(ctx), o, yaw);
                }
            // The head chairs come as a pair or not at all, 0.45 m past each end, turned 90° or
            // 270° toward the table.
            if (ctx.Chance(0.6f))
                foreach (float endSign in new[] { -1f, 1f })
                    p.Merge(OfficePieces.Chair(ctx), new Vector3(endSign * (hx + 0.45f), 0f, 0f), endSign > 0f ? 270f : 90f);
            p.AddSpot(new Vector3(0.3f, Top, 0f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece LowCabinet(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("low_cabinet");
            // 0.8-1m x 45cm x 72cm black metal cabinet
            float w = ctx.Pick(0.8f, 1.0f), d = 0.45f, h = 0.72f;
            // The body spans 0.06 m to h (centre 0.39 and height 0.66 for h 0.72), leaving room
            // for the 0.06 m corner feet inset 0.04 m.
            p.Top(Black, new Vector3(0f, 0.06f + (h - 0.06f) / 2f, 0f), new Vector3(w, h - 0.06f, d), 0.008f);
            foreach (float x in new[] { -w / 2f + 0.04f, w / 2f - 0.04f })
                foreach (float z in new[] { -d / 2f + 0.04f, d / 2f - 0.04f })
                    p.Top(Black, new Vector3(x, 0.03f, z), new Vector3(0.03f, 0.06f, 0.03f), 0.008f);
            // door seam and pull handles along the front
            p.Top("furn_rubber", new Vector3(0f, 0.06f + (h - 0.06f) / 2f, d / 2f + 0.001f), new Vector3(0.006f, h - 0.1f, 0.004f), 0.008f);
            // The handles sit either side of the door seam, 0.02 m proud of the front, from h -
            // 0.2 to h - 0.08.
            foreach (float x in new[] { -0.04f, 0.04f })
                p.Rod("furn_metal", new Vector3(x, h - 0.2f, d / 2f + 0.02f), new Vector3(x, h - 0.08f, d / 2f + 0.02f), 0.006f, 8, true);
            p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(w, h, d), 0f);
            p.AddSpot(new Vector3(0f, h, 0f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece DarkBoard(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("dark_board");
            // 1.5-1.8 x 0.95 m, dark, no chalk
            float w = ctx.Pick(1.5f, 1.8f), h = 0.95f;
            // The board is 0.012 m thick, centred at z 0.012 in front of the back plane at z = 0,
            // with its lower edge at y 0.
            p.Top("off_board", new Vector3(0f, h / 2f, 0.012f), new Vector3(w, h, 0.012f), 0.008f);
            // aluminium channel all around
            foreach (float y in new[] { 0.012f, h - 0.012f })
                p.Top("furn_metal", new Vector3(0f, y, 0.014f), new Vector3(w + 0.024f, 0.024f, 0.028f), 0.004f);
            // The side channels are centred on ±w/2; the top and bottom channels are w + 0.024
            // long, so they end flush with the outer faces of the side channels.
            foreach (float x in new[] { -w / 2f, w / 2f })
                p.Top("furn_metal", new Vector3(x, h / 2f, 0.014f), new Vector3(0.024f, h, 0.028f), 0.004f);
            p.Collide(new Vector3(0f, h / 2f, 0.015f), new Vector3(w + 0.03f, h, 0.03f), 0f);
            return p;
        }
    }
}
