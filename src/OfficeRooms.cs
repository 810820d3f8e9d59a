/*
 * Builds procedural office furniture (a kitchenette, a vending machine, a floor lamp, a break
 * table, double-sided compact shelving and a reading table) by stacking primitive shapes onto a
 * new FurniturePiece, and registers the materials that some of these pieces name. Each builder
 * works in local coordinates, with y up, the floor at y=0, the piece centered on x and its front
 * toward +z. Randomness comes only from the TileBuildContext calls (Chance, Range, RangeInt), so
 * the order of those calls sets which variant a given context yields. Chairs are built once per
 * call by CafeChair and then merged in with a position and a yaw.
 */
using System;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Holds no state: every builder allocates and returns a fresh FurniturePiece, and the helpers
    /// only add parts to the piece they are given.
    /// </summary>
    internal static class OfficeRooms
    {
        /// <summary>
        /// These keys join RegisterMaterials to the builders that use them, so a renamed value
        /// still matches in both places.
        /// </summary>
        public const string VendRed = "off_vend_red";
        public const string VendBlue = "off_vend_blue";
        public const string VendGlow = "off_vend_glow";
        public const string ShelfBeige = "off_shelf_beige";
        /// <summary>
        /// The lamp bowl's profile starts at TorchiereHead - 0.07 and rises 0.13, so it spans y
        /// 1.71 to 1.84 and swallows the pole's top end at 1.72.
        /// </summary>
        public const float TorchiereHead = 1.78f;

        /// <summary>
        /// The textures are passed as lambdas, so FurnitureTextureGen.Plastic is read when the
        /// library calls them rather than here. The red and blue bodies differ only in tint. The
        /// two glow entries pass no texture, set the flag to true, and add a second color and value
        /// that the opaque entries leave out.
        /// </summary>
        public static void RegisterMaterials()
        {
            // --- dispenser bodies: glossy paint ---
            MaterialLibrary.Register(VendRed, () => FurnitureTextureGen.Plastic, 0.50f, 0f, false,
                new Color(0.62f, 0.09f, 0.08f));
            MaterialLibrary.Register(VendBlue, () => FurnitureTextureGen.Plastic, 0.50f, 0f, false,
                new Color(0.10f, 0.20f, 0.45f));
            // display panel behind the rows — subdued, just enough emission to read
            MaterialLibrary.Register(VendGlow, null, 0.6f, 0f, true, new Color(0.9f, 0.92f, 0.95f), 0.35f,
                new Color(0.85f, 0.92f, 1f));
            // warm floor-lamp shade
            MaterialLibrary.Register("off_lampglow", null, 0.5f, 0f, true, new Color(1f, 0.92f, 0.8f), 0.6f,
                new Color(1f, 0.78f, 0.5f));

            // --- beige compact shelving: filing-module office beige ---
            MaterialLibrary.Register(ShelfBeige, () => FurnitureTextureGen.Plastic, 0.30f, 0f, false,
                new Color(0.78f, 0.75f, 0.66f));
        }

        // ---------------- break-room kitchenette ----------------

        public static FurniturePiece Kitchenette(TileBuildContext ctx)
        {
            var p = new FurniturePiece("kitchenette");
            const string cab = "off_desk_white";
            const string counterTop = "off_desktop";

            // --- counter: plinth + base carcass ---
            p.Top(cab, new Vector3(0f, 0.05f, -0.03f), new Vector3(2.36f, 0.10f, 0.52f), 0.006f);
            // The carcass spans y 0.10 to 0.86, sitting on the 0.10 plinth, which leaves a small
            // gap below the slab centered at 0.90.
            p.Top(cab, new Vector3(0f, 0.48f, -0.01f), new Vector3(2.40f, 0.76f, 0.56f), 0.006f);
            int bays = 4;
            for (int i = 0; i < bays; i++)
            {
                // With 4 bays the centers fall at -0.9, -0.3, 0.3 and 0.9. The fronts are 0.58
                // wide, leaving 0.02 gaps.
                float cx = -1.2f + (i + 0.5f) * 2.4f / bays;
                Kit.PanelFront(p, cab, new Vector3(cx, 0.42f, 0.28f), 2.4f / bays - 0.02f, 0.56f, 0.020f, 0.05f);
                // Even bays put the handle 0.20 right of center and odd bays 0.20 left, so bays 0
                // and 1 get handles at -0.7 and -0.5, paired around their shared edge at -0.6,
                // like double doors.
                Kit.BarHandle(p, "furn_metal", new Vector3(cx + (i % 2 == 0 ? 1f : -1f) * 0.20f, 0.62f, 0.30f),
                    0.12f, true, 0.028f, 0.008f);
                // drawer front over this bay
                p.Top(cab, new Vector3(cx, 0.80f, 0.285f), new Vector3(2.4f / bays - 0.02f, 0.13f, 0.02f), 0.004f);
            }

            // sink slab with drain hole + bowl inside (all below the 0.90 top)
            var sink = new Vector2(-0.45f, 0.02f);
            // The basin below is 0.5 by 0.4, twice the 0.25 and 0.20 passed here, so it lines up
            // under the cut-out centered at `sink`.
            Kit.SlabWithHole(p, counterTop, new Vector3(0f, 0.90f, 0f), 2.44f, 0.64f, 0.04f, sink, 0.25f, 0.20f);
            // The basin floor sits at 0.70. The walls, centered at 0.78 and 0.16 tall, run from
            // 0.70 to 0.86 and stay below the slab.
            p.Box("furn_metal", new Vector3(sink.x, 0.70f, sink.y), new Vector3(0.5f, 0.012f, 0.4f)); // basin floor
            // The offsets 0.244 and 0.194 are the half-extents less half the 0.012 wall thickness,
            // so the outer wall faces sit flush with the hole's edges.
            foreach (float su in new[] { -1f, 1f })
                p.Box("furn_metal", new Vector3(sink.x + su * 0.244f, 0.78f, sink.y), new Vector3(0.012f, 0.16f, 0.4f));
            foreach (float sv in new[] { -1f, 1f })
                p.Box("furn_metal", new Vector3(sink.x, 0.78f, sink.y + sv * 0.194f), new Vector3(0.5f, 0.16f, 0.012f));
            // faucet: gooseneck up the back then down
            p.Rod("furn_metal", new Vector3(sink.x, 0.90f, sink.y - 0.26f), new Vector3(sink.x, 1.20f, sink.y - 0.26f), 0.016f);
            // The faucet rises behind the hole (z -0.24) to 1.20, then bends forward and down to
            // 1.16 at z -0.04, so its spout ends over the basin.
            p.Rod("furn_metal", new Vector3(sink.x, 1.20f, sink.y - 0.26f), new Vector3(sink.x, 1.16f, sink.y - 0.06f), 0.014f);

            // --- upper cabinets: carcass + door panel fronts ---
            p.Top(cab, new Vector3(0f, 1.82f, -0.13f), new Vector3(2.4f, 0.70f, 0.34f), 0.008f);
            for (int i = 0; i < bays; i++)
            {
                float cx = -1.2f + (i + 0.5f) * 2.4f / bays;
                // This uses the same bay centers and widths as the lower fronts, so upper and
                // lower doors line up.
                Kit.PanelFront(p, cab, new Vector3(cx, 1.82f, 0.05f), 2.4f / bays - 0.02f, 0.66f, 0.020f, 0.05f);
            }

            // --- microwave on the counter (x=0.5); counter top at y=0.90 ---
            Microwave(p, new Vector3(0.5f, 0.90f, -0.08f));
            // --- coffee maker on the far right ---
            CoffeeMaker(p, new Vector3(1.0f, 0.90f, -0.10f));

            // The collision box covers only the counter up to 0.9. The uppers, faucet and
            // appliances get no extra volume here.
            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(2.4f, 0.9f, 0.62f));
            p.AddSpot(new Vector3(0.1f, 0.92f, 0.1f), ScrapKind.Tabletop);
            return p;
        }

        // Countertop microwave: body, framed window, door handle bar,
        // control panel with display and dial. `at` = foot level at the body's center.
        private static void Microwave(FurniturePiece p, Vector3 at)
        {
            // `at.y` is where the feet start. baseTop is the top of the 0.012 feet, and h, the
            // body's center, is 0.145 above that, so the 0.29-tall body rests on the feet. z0 is
            // half of the 0.38 depth in front of center.
            const string body = "off_desk_white";
            float baseTop = at.y + 0.012f;
            float z0 = at.z + 0.19f; // front face
            float h = baseTop + 0.145f;
            foreach (float su in new[] { -1f, 1f })
                foreach (float sv in new[] { -1f, 1f })
                    p.Cylinder("furn_metal_black", new Vector3(at.x + su * 0.2f, at.y, at.z + sv * 0.14f), 0.016f, 0.012f, 8);
            p.Top(body, new Vector3(at.x, h, at.z), new Vector3(0.5f, 0.29f, 0.38f), 0.018f);
            // window (recessed black) + frame around it
            float xl = at.x - 0.25f + 0.012f, xr = at.x + 0.25f - 0.12f - 0.006f;
            float wcx = (xl + xr) / 2f;
            p.Top("furn_metal_black", new Vector3(wcx, h, z0 + 0.006f), new Vector3(xr - xl, 0.266f, 0.012f), 0.006f);
            // The screen is 0.11 narrower than the frame and shifted 0.02 left, which keeps clear
            // of the handle bar placed at xr - 0.03.
            p.Box("furn_screen", new Vector3(wcx - 0.02f, h, z0 + 0.0125f), new Vector3(xr - xl - 0.11f, 0.19f, 0.002f));
            // door handle bar with two standoffs
            p.Top("furn_metal", new Vector3(xr - 0.03f, h, z0 + 0.026f), new Vector3(0.018f, 0.21f, 0.016f), 0.006f);
            foreach (float rs in new[] { -1f, 1f })
                p.Box("furn_metal", new Vector3(xr - 0.03f, h + rs * 0.075f, z0 + 0.015f), new Vector3(0.012f, 0.012f, 0.012f));
            // control panel with display + dial knob
            float pcx = at.x + 0.25f - 0.06f;
            p.Top("furn_metal_black", new Vector3(pcx, h + 0.145f - 0.05f, z0 + 0.003f), new Vector3(0.085f, 0.035f, 0.006f), 0.003f);
            p.Box("furn_screen", new Vector3(pcx, h + 0.145f - 0.05f, z0 + 0.0065f), new Vector3(0.07f, 0.022f, 0.002f));
            p.Rod("furn_metal_black", new Vector3(pcx, h - 0.005f, z0), new Vector3(pcx, h - 0.005f, z0 + 0.02f), 0.024f, 14);
            // button strip near the bottom of the panel
            p.Top("furn_metal_black", new Vector3(pcx, baseTop + 0.05f, z0 + 0.004f), new Vector3(0.07f, 0.03f, 0.008f), 0.004f);
        }

        // Black countertop coffee machine: base, reservoir, brew head, glass carafe on a burner plate.
        // `at` = foot level at the base's center on the counter (counter top y=0.90).
        private static void CoffeeMaker(FurniturePiece p, Vector3 at)
        {
            // The 0.035 base fills the full 0.26 depth. The reservoir's center at at.z - 0.075 and
            // its 0.11 depth put its back face flush with the base's back edge.
            p.Top("furn_metal_black", new Vector3(at.x, at.y + 0.0175f, at.z), new Vector3(0.22f, 0.035f, 0.26f), 0.012f);
            // reservoir
            p.Top("furn_metal_black", new Vector3(at.x, at.y + 0.185f, at.z - 0.13f + 0.055f), new Vector3(0.22f, 0.37f, 0.11f), 0.016f);
            // The brew head is the top 0.09 of the machine's 0.37 height and reaches forward to
            // at.z + 0.13, where the display is placed half a millimetre proud of it.
            p.Top("furn_metal_black", new Vector3(at.x, at.y + 0.37f - 0.045f, at.z + 0.01f), new Vector3(0.22f, 0.09f, 0.24f), 0.016f);
            p.Cylinder("furn_metal_black", new Vector3(at.x, at.y + 0.37f - 0.09f - 0.03f, at.z + 0.045f), 0.06f, 0.03f, 16, false, true);
            p.Box("furn_screen", new Vector3(at.x, at.y + 0.37f - 0.045f, at.z + 0.13f + 0.0005f), new Vector3(0.07f, 0.025f, 0.002f));
            // burner + carafe with lid
            p.Cylinder("furn_metal", new Vector3(at.x, at.y + 0.035f, at.z + 0.045f), 0.068f, 0.006f, 18, true, false);
            // The carafe starts on top of the 0.006 burner plate, which itself sits on the 0.035
            // base.
            var base0 = new Vector3(at.x, at.y + 0.035f + 0.006f, at.z + 0.045f);
            // Each point is (radius, height) for the lathe. The glass bulges to 0.066 at 0.03 and
            // necks to 0.044 at the 0.12 rim, just under the lid placed at 0.115.
            p.Lathe("furn_screen", base0, new[] {
                new Vector2(0f, 0f), new Vector2(0.055f, 0f), new Vector2(0.066f, 0.03f),
                new Vector2(0.062f, 0.075f), new Vector2(0.046f, 0.105f), new Vector2(0.044f, 0.12f) }, 18);
            p.Cylinder("furn_metal_black", base0 + Vector3.up * 0.115f, 0.049f, 0.03f, 16, true, false);
            // handle
            p.Sweep("furn_metal_black", new[] {
                base0 + new Vector3(0.045f, 0.125f, 0f), base0 + new Vector3(0.09f, 0.115f, 0f),
                base0 + new Vector3(0.095f, 0.060f, 0f), base0 + new Vector3(0.062f, 0.035f, 0f) }, 0.008f);
        }

        // ---------------- vending machine ----------------

        public static FurniturePiece VendingMachine(TileBuildContext ctx)
        {
            var p = new FurniturePiece("vending_machine");
            // A fair coin picks the body color, so about half of the machines are red.
            string body = ctx.Chance(0.5f) ? VendRed : VendBlue;
            p.Top(body, new Vector3(0f, 0.925f, 0f), new Vector3(0.9f, 1.85f, 0.8f), 0.02f);
            // product window bounds on the front face
            float wl = -0.39f, wr = 0.17f, wb = 0.42f, wt = 1.73f, front = 0.4f;
            float wcx = (wl + wr) / 2f, wcy = (wb + wt) / 2f;
            // lit back panel behind the rows
            p.Box(VendGlow, new Vector3(wcx, wcy, front + 0.003f), new Vector3(wr - wl, wt - wb, 0.004f));
            string[] wrappers = { "furn_cloth_red", "pr_safety_yellow", "furn_cloth_denim", "furn_cloth_olive", "furn_plastic" };
            int rows = 5, cols = 4;
            for (int r = 0; r < rows; r++)
            {
                // The rows are spaced (1.31 - 0.12) / 5 = 0.238 apart, from ry 0.50 to 1.452. The
                // top row's products reach about 1.60, below wt 1.73.
                float ry = wb + 0.08f + r * (wt - wb - 0.12f) / rows;
                // spiral shelf
                p.Top("furn_metal", new Vector3(wcx, ry - 0.02f, front + 0.03f), new Vector3(wr - wl, 0.015f, 0.05f), 0.003f);
                // Each row draws its own random offset into the wrapper list, so one row shares a
                // single wrapper and neighbouring rows vary independently.
                string wrap = wrappers[(r + ctx.RangeInt(0, wrappers.Length)) % wrappers.Length];
                for (int c = 0; c < cols; c++)
                {
                    // About 15% of the slots are left empty, to look as if items have been sold.
                    if (!ctx.Chance(0.85f)) continue;
                    // Each column is 0.56 / 4 = 0.14 wide. The products are 0.11 wide, leaving
                    // 0.03 between them.
                    p.Top(wrap, new Vector3(wl + (c + 0.5f) * (wr - wl) / cols, ry + 0.07f, front + 0.03f),
                        new Vector3((wr - wl) / cols - 0.03f, 0.15f, 0.03f), 0.008f);
                }
            }
            // glass front
            p.Box("feat_glass", new Vector3(wcx, wcy, front + 0.065f), new Vector3(wr - wl, wt - wb, 0.004f));
            // keypad panel with display
            p.Top("furn_metal_black", new Vector3(0.31f, 1.2f, front + 0.01f), new Vector3(0.18f, 0.5f, 0.02f), 0.006f);
            p.Top("furn_screen", new Vector3(0.31f, 1.38f, front + 0.022f), new Vector3(0.12f, 0.06f, 0.004f), 0.002f);
            // pickup flap
            p.Top("furn_metal_black", new Vector3(-0.08f, 0.22f, front + 0.01f), new Vector3(0.6f, 0.16f, 0.02f), 0.006f);
            // The collision box matches the body box exactly, and nothing sticks out much past it.
            p.Collide(new Vector3(0f, 0.925f, 0f), new Vector3(0.9f, 1.85f, 0.8f));
            return p;
        }

        // ---------------- torchiere floor lamp ----------------

        public static FurniturePiece Torchiere(TileBuildContext ctx)
        {
            var p = new FurniturePiece("torchiere");
            // weighted base + collar
            p.Cylinder("furn_metal_black", Vector3.zero, 0.17f, 0.035f, 20, true, false);
            p.Cylinder("furn_metal_black", new Vector3(0f, 0.035f, 0f), 0.05f, 0.03f, 12, true, false);
            // pole with a mid-height switch collar
            p.Rod("furn_metal_black", new Vector3(0f, 0.06f, 0f), new Vector3(0f, 1.72f, 0f), 0.012f);
            p.Cylinder("furn_metal_black", new Vector3(0f, 0.9f, 0f), 0.02f, 0.06f, 10, true, true);
            // glowing up-light bowl
            p.Lathe("off_lampglow", new Vector3(0f, TorchiereHead - 0.07f, 0f), new[] {
                new Vector2(0.03f, 0f), new Vector2(0.09f, 0.03f), new Vector2(0.17f, 0.08f),
                new Vector2(0.21f, 0.12f), new Vector2(0.22f, 0.13f) }, 20);
            // The 1.8 collision height covers the bowl's top at about 1.84 only roughly.
            p.Collide(new Vector3(0f, 0.9f, 0f), new Vector3(0.3f, 1.8f, 0.3f));
            return p;
        }

        // ---------------- round break table with cafe chairs ----------------

        public static FurniturePiece BreakTable(TileBuildContext ctx)
        {
            var p = new FurniturePiece("break_table");
            // round top with rounded edge, top at 0.74
            p.Lathe("off_desk_white", new Vector3(0f, 0.74f - 0.03f, 0f), new[] {
                new Vector2(0.001f, 0f), new Vector2(0.438f, 0f), new Vector2(0.45f, 0.012f),
                new Vector2(0.446f, 0.026f), new Vector2(0.434f, 0.03f), new Vector2(0.001f, 0.03f) }, 32);
            // domed foot, column and top spider
            p.Lathe("furn_metal_black", Vector3.zero, new[] {
                new Vector2(0.27f, 0f), new Vector2(0.27f, 0.012f), new Vector2(0.2f, 0.035f),
                new Vector2(0.06f, 0.06f), new Vector2(0.045f, 0.08f), new Vector2(0.001f, 0.085f) }, 24);
            p.Rod("furn_metal_black", new Vector3(0f, 0.06f, 0f), new Vector3(0f, 0.69f, 0f), 0.035f, 14);
            // The spider spans 0.68 to 0.71. It overlaps the column's top at 0.69 and meets the
            // tabletop's underside.
            p.Lathe("furn_metal_black", new Vector3(0f, 0.68f, 0f), new[] {
                new Vector2(0.04f, 0f), new Vector2(0.17f, 0.022f), new Vector2(0.17f, 0.03f), new Vector2(0.001f, 0.03f) }, 20);
            // chairs spread around the table, facing it
            int chairs = ctx.RangeInt(2, 4);
            float start = ctx.Range(0f, 360f);
            for (int i = 0; i < chairs; i++)
            {
                // The chairs are spread evenly (360 / chairs degrees apart) from a random start
                // angle, and each gets ±20 degrees of jitter.
                float ang = (start + i * 360f / chairs + ctx.Range(-20f, 20f)) * Mathf.Deg2Rad;
                var pos = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 0.75f;
                // Position (sin a, cos a) is where Unity's yaw of a turns +z. Adding 180 therefore
                // turns the chair, which faces +z, back toward the table center. For example, a =
                // 90 puts it at (0.75, 0, 0) with yaw 270, facing -x. Up to ±25 degrees of extra
                // yaw is added.
                p.Merge(CafeChair(), pos, ang * Mathf.Rad2Deg + 180f + ctx.Range(-25f, 25f));
            }
            // The collision box covers only the table. The chairs at radius 0.75 stay outside it.
            p.Collide(new Vector3(0f, 0.37f, 0f), new Vector3(0.9f, 0.74f, 0.9f));
            p.AddSpot(new Vector3(0.1f, 0.74f, 0f), ScrapKind.Tabletop);
            return p;
        }

        // ---------------- compact storage on the blank backroom wall ----------------

        public static FurniturePiece CompactShelving(TileBuildContext ctx, float len)
        {
            var p = new FurniturePiece("compact_shelving");
            // base chassis
            p.Top("furn_metal_black", new Vector3(0f, 0.04f, 0f), new Vector3(len, 0.08f, 0.86f), 0.010f);
            // outer standards + top cap
            foreach (float s in new[] { -1f, 1f })
                p.Top(ShelfBeige, new Vector3(s * (len / 2f - 0.02f), 1.09f, 0f), new Vector3(0.04f, 2.02f, 0.9f), 0.010f);
            p.Top(ShelfBeige, new Vector3(0f, 2.08f, 0f), new Vector3(len, 0.04f, 0.9f), 0.008f);
            // back panel
            p.Top(ShelfBeige, new Vector3(0f, 1.09f, 0f), new Vector3(len - 0.06f, 1.98f, 0.02f), 0.004f);
            // crank handle at the right end
            var crank = new Vector3(len / 2f + 0.06f, 1.10f, 0f);
            p.Rod("furn_metal_black", new Vector3(len / 2f, 1.10f, 0f), crank, 0.020f);
            for (int k = 0; k < 3; k++)
            {
                float ang = k * Mathf.PI * 2f / 3f;
                // Three spokes, 120 degrees apart, radiate 0.15 from the hub in the y-z plane,
                // turning around the x axis. The second rod adds a short grip along x at each
                // spoke's tip.
                p.Rod("furn_metal_black", crank, crank + new Vector3(0f, Mathf.Cos(ang), Mathf.Sin(ang)) * 0.15f, 0.012f, 6);
                p.Rod("furn_metal_black", crank + new Vector3(0f, Mathf.Cos(ang), Mathf.Sin(ang)) * 0.15f,
                    crank + new Vector3(0.05f, Mathf.Cos(ang), Mathf.Sin(ang)) * 0.15f, 0.014f, 6);
            }

            // intermediate standards + five shelf levels
            int bays = Mathf.Max(1, Mathf.RoundToInt(len - 0.10f));
            float bw = (len - 0.08f) / bays;
            // Only interior boundaries get standards (k from 1 to bays - 1), because the outer
            // standards already close both ends.
            for (int k = 1; k < bays; k++)
                p.Top(ShelfBeige, new Vector3(-len / 2f + 0.04f + k * bw, 1.09f, 0f), new Vector3(0.03f, 1.98f, 0.88f), 0.004f);
            for (int lv = 0; lv < 5; lv++)
            {
                // The shelves sit at 0.14, 0.54, 0.94, 1.34 and 1.74. A box top reaches ly +
                // 0.2725, so even the top row, at about 2.01, clears the cap at 2.06.
                float ly = 0.14f + lv * 0.4f;
                p.Top(ShelfBeige, new Vector3(0f, ly, 0f), new Vector3(len - 0.06f, 0.025f, 0.88f), 0.004f);
                foreach (float side in new[] { -1f, 1f })
                {
                    for (int bay = 0; bay < bays; bay++)
                    {
                        // Each bay side is left empty about 18% of the time.
                        if (!ctx.Chance(0.82f)) continue;
                        float x0 = -len / 2f + 0.06f + bay * bw;
                        float cursor = 0f;
                        int count = ctx.RangeInt(1, 4);
                        for (int f = 0; f < count; f++)
                        {
                            float fw = ctx.Range(0.22f, 0.36f);
                            // Boxes are placed left to right until the next one would pass bw -
                            // 0.08. For bw 0.973 (limit 0.893), widths of 0.30 and 0.30 with 0.03
                            // gaps leave the cursor at 0.66, so a third box of 0.36 (ending at
                            // 1.02) is dropped, as are any after it.
                            if (cursor + fw > bw - 0.08f) break;
                            // side * 0.225 centers each 0.39-deep box in one half of the 0.9-deep
                            // unit, clear of the central panel.
                            p.Top("off_filebox", new Vector3(x0 + cursor + fw / 2f, ly + 0.0125f + 0.13f, side * 0.9f / 4f),
                                new Vector3(fw - 0.01f, 0.26f, 0.39f), 0.008f);
                            cursor += fw + ctx.Range(0.01f, 0.05f);
                        }
                    }
                }
            }
            p.Collide(new Vector3(0f, 1.05f, 0f), new Vector3(len, 2.1f, 0.9f));
            return p;
        }

        // ---------------- white shared table + two cafe chairs ----------------

        public static FurniturePiece ReadingTable(TileBuildContext ctx)
        {
            var p = new FurniturePiece("reading_table");
            // tabletop, top at 0.74
            Kit.Top(p, "off_desktop", new Vector3(0f, 0.74f, 0f), 1.6f, 0.8f, 0.035f);
            Kit.SquareLegs(p, "furn_metal_black", 1.6f, 0.8f, 0.705f, 0.045f, 0.03f);
            Kit.Apron(p, "furn_metal_black", 1.6f, 0.8f, 0.705f, 0.060f, 0.0525f, 0.02f);
            // white filing box with stacked papers
            p.Top("off_filebox", new Vector3(-0.35f, 0.87f, -0.05f), new Vector3(0.32f, 0.26f, 0.4f), 0.008f);
            for (int i = 0; i < 3; i++)
                p.Box("furn_paper", new Vector3(0.2f + i * 0.08f, 0.744f + i * 0.003f, 0.05f),
                    new Vector3(0.21f, 0.003f, 0.29f), Quaternion.Euler(0f, ctx.Range(-25f, 25f), 0f));
            // two cafe chairs facing the table center
            p.Merge(CafeChair(), new Vector3(-0.35f, 0f, 0.6f), 180f + ctx.Range(-15f, 15f));
            p.Merge(CafeChair(), new Vector3(0.40f, 0f, -0.6f), ctx.Range(-15f, 15f));
            p.Collide(new Vector3(0f, 0.37f, 0f), new Vector3(1.6f, 0.74f, 0.8f));
            p.AddSpot(new Vector3(0.3f, 0.75f, -0.1f), ScrapKind.Tabletop);
            return p;
        }

        // Tube-frame cafe chair: standing at origin facing +z (no table), seat top y≈0.48
        private static FurniturePiece CafeChair()
        {
            var p = new FurniturePiece("cafe_chair");
            // These points set the back rail's slope: from y 0.49, z -0.19 up to y 0.88, z -0.235,
            // leaning back by 0.045.
            var backCorner = new Vector3(0f, 0.49f, -0.19f);    // where the seat meets the back rail
            var seatFront = new Vector3(0f, 0.88f, -0.235f);    // top end of the back rail
            foreach (float s in new[] { -1f, 1f })
            {
                // Both side frames are mirrored by s. The rear leg adds s * 0.015 at the floor, so
                // it splays slightly outward.
                var o = new Vector3(s * 0.19f, 0f, 0f);          // tube centerline
                // front foot -> up to seat front -> backward seat tube -> up to back corner -> up the back rail
                p.Sweep("furn_metal_black", new[] {
                    o + new Vector3(0f,     0f,     0.21f),
                    o + new Vector3(0f,     0.40f,  0.185f),
                    o + new Vector3(0f,     0.43f,  0.160f),
                    o + new Vector3(0f,     0.43f, -0.150f),
                    o + new Vector3(0f,     0.45f, -0.180f),
                    o + backCorner,
                    o + seatFront
                }, 0.011f);
                // rear leg from the floor up to the seat tube
                p.Rod("furn_metal_black", o + new Vector3(s * 0.015f, 0f, -0.23f), o + new Vector3(0f, 0.43f, -0.16f), 0.011f);
            }
            // single rear stretcher behind the legs
            p.Rod("furn_metal_black", new Vector3(-0.19f, 0.16f, -0.205f), new Vector3(0.19f, 0.16f, -0.205f), 0.00935f, 8);
            // seat cushion spanning the tubes
            p.Top("furn_plastic", new Vector3(0f, 0.461f, 0.005f), new Vector3(0.44f, 0.04f, 0.42f), 0.016f);
            // thin backrest slat between the back tubes, inclined with the back rail (front face sits right on the tubes)
            float slat = Mathf.Atan2(seatFront.z - backCorner.z, seatFront.y - backCorner.y) * Mathf.Rad2Deg;
            // The slat sits 62% of the way up the rail. The 0.028 forward shift is about half the
            // slat's 0.032 thickness plus the tubes' 0.011 radius, so its front face touches the
            // tubes.
            var mid = Vector3.Lerp(backCorner, seatFront, 0.62f) + new Vector3(0f, 0f, 0.028f);
            p.Top("furn_plastic", mid, new Vector3(0.44f, 0.26f, 0.032f), 0.014f,
                Quaternion.Euler(slat, 0f, 0f));
            // The collision box spans y 0 to 0.88, from the floor to the top of the back rail.
            p.Collide(new Vector3(0f, 0.44f, 0f), new Vector3(0.46f, 0.88f, 0.48f));
            return p;
        }
    }
}
