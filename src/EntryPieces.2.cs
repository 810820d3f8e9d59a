/*
 * Builds the props for an entry hall as FurniturePiece meshes: console table with lamp, wall
 * mirror, coat stand, potted plant, shoe bench, shoe rack and umbrella stand. Each public method
 * creates a piece and stacks bevelled boxes, lathed profiles and rods at fixed offsets from the
 * piece origin at its base, and most finish with a collision box. All variation comes from draws
 * on the TileBuildContext (Pick, Range, RangeInt, Chance), so adding or reordering draws changes
 * what every later draw feeds. The bench and rack share the private Shoes helper.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class EntryPieces
    {
        /// <summary>
        /// Material names are plain strings handed to FurniturePiece; these constants keep the
        /// repeated ones in one place, so changing one retints every piece that uses it.
        /// </summary>
        private const string Walnut = "old_wood_dark";
        private const string White = "home_trim";
        private const string Black = "furn_metal_black";
        private const string Brass = "home_brass";

        // ---------- entry consoles & mirrors ----------

        public static FurniturePiece ConsoleTable(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("console_table");
            // The tabletop is centred at h - 0.02 with thickness 0.04, so its upper face sits
            // exactly at h, the height used below for the lamp base, the dish and the Tabletop
            // spot.
            const float h = 0.8f, w = 1.2f, d = 0.36f;
            // tabletop slab with thick beveled edge
            p.BevelBox(Walnut, new Vector3(0, h - 0.02f, 0), new Vector3(w, 0.04f, d), 0.008f);
            // recessed apron directly under it
            p.BevelBox(Walnut, new Vector3(0, h - 0.08f, 0), new Vector3(w - 0.08f, 0.08f, d - 0.06f), 0.005f);
            // four turned legs
            float legR = 0.024f, legH = h - 0.12f;
            // Legs sit at x = ±(0.6 - 0.06) = ±0.54 and z = ±(0.18 - 0.05) = ±0.13; legH = 0.68
            // matches the apron's underside (centre 0.72, height 0.08), so the legs meet it
            // without a gap.
            foreach (float lx in new[] { -1, 1 })
                foreach (float lz in new[] { -1, 1 })
                    p.Lathe(Walnut, new Vector3(lx * (w * 0.5f - 0.06f), 0, lz * (d * 0.5f - 0.05f)), new[]
                    {
                        new Vector2(0.010f, 0f), new Vector2(0.012f, 0.010f), new Vector2(0.021f, legH - 0.01f),
                        new Vector2(legR, legH),
                    });
            // lower shelf
            p.BevelBox(Walnut, new Vector3(0, 0.16f, 0), new Vector3(w - 0.12f, 0.025f, d - 0.08f), 0.004f);
            // cardboard box on the lower shelf
            p.BevelBox("furn_cardboard", new Vector3(-0.25f, 0.27f, 0f), new Vector3(0.36f, 0.2f, 0.24f), 0.02f);
            // table lamp: turned base, brass stem and cloth shade
            const float boardH = 0.26f, boardY = h + 0.25f;
            // Lamp base stands on the tabletop at x = 0.38, and its profile rises to h + 0.29,
            // where the brass stem starts.
            p.Lathe(White, new Vector3(0.38f, h, 0f), new[]
            {
                new Vector2(0.05f, 0f), new Vector2(0.06f, 0.010f), new Vector2(0.09f, 0.08f),
                new Vector2(0.095f, 0.16f), new Vector2(0.07f, 0.24f), new Vector2(0.030f, 0.27f),
                new Vector2(0.025f, 0.29f),
            }, 14);
            // Stem top works out to h + 0.25 + 0.13 + 0.02 = h + 0.40, while the shade starts at h
            // + 0.33 and rises 0.2, so the stem ends hidden inside the shade.
            p.Rod(Brass, new Vector3(0.38f, h + 0.29f, 0f), new Vector3(0.38f, boardY + boardH * 0.5f + 0.02f, 0f), 0.008f);
            p.Lathe("furn_cloth_cream", new Vector3(0.38f, h + 0.33f, 0f), new[]
            {
                new Vector2(0.17f, 0f), new Vector2(0.12f, 0.2f),
            }, 18, 0.004f);
            // Shallow walnut dish left of centre on the tabletop; the rotated brass bar just below
            // is placed at h + 0.04 so it rests inside it.
            p.Lathe(Walnut, new Vector3(-0.22f, h, 0.02f), new[]
            {
                new Vector2(0.04f, 0f), new Vector2(0.08f, 0.015f), new Vector2(0.10f, 0.035f),
            }, 14, 0.006f);
            p.BevelBox(Brass, new Vector3(-0.20f, h + 0.04f, 0.03f), new Vector3(0.05f, 0.006f, 0.02f),
                0.008f, Quaternion.Euler(0, 25, 0));
            // The collider spans only the table body from 0 to h; the lamp and dish above h have
            // no collision.
            p.Collide(new Vector3(0, 0.5f * h, 0), new Vector3(w, h, d));
            p.AddSpot(new Vector3(0f, h, 0), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece WallMirror(TileBuildContext ctx)
        {
            // wall mirror in a beveled walnut frame
            FurniturePiece p = new FurniturePiece("wall_mirror");
            // Frame stiles sit at x = ±(0.35 + 0.01) = ±0.36 and the rails at 4% and 96% of h, so
            // together they box in the backing panel and glass.
            const float h = 1.0f, w = 0.7f;
            foreach (float side in new[] { -1, 1 })
                p.BevelBox(Walnut, new Vector3(side * (w * 0.5f + 0.01f), h * 0.5f, 0), new Vector3(0.08f, h, 0.04f), 0.010f);
            foreach (float ey in new[] { h * 0.04f, h * 0.96f })
                p.BevelBox(Walnut, new Vector3(0, ey, 0), new Vector3(w - 0.06f, 0.08f, 0.04f), 0.010f);
            p.BevelBox(Walnut, new Vector3(0, h * 0.5f, 0.02f), new Vector3(w - 0.03f, h - 0.13f, 0.012f), 0.004f);
            // The glass runs from z 0.021 to 0.027 and the backing from 0.014 to 0.026, so the
            // glass face stays just in front of the backing and is not buried in it.
            p.BevelBox("home_window", new Vector3(0, h * 0.5f, 0.024f), new Vector3(w - 0.07f, h - 0.17f, 0.006f), 0.002f);
            // No collider or spot is added for the mirror.
            return p;
        }

        // ---------- coats & plants ----------

        public static FurniturePiece CoatStand(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("coat_stand");
            // heavy turned base with a ring of feet
            for (int i = 0; i < 4; i++)
            {
                // Four feet at 90° steps, each a rod running from the post at height 0.20 down and
                // out to radius 0.28 at ground level.
                float ang = i * 90f * Mathf.Deg2Rad;
                p.Rod(Walnut, new Vector3(0, 0.20f, 0), new Vector3(Mathf.Cos(ang) * 0.28f, 0, Mathf.Sin(ang) * 0.28f), 0.020f);
            }
            // Central post from the ground to 1.8, capped by the cylinder at the top.
            p.Rod(Walnut, new Vector3(0, 0.0f, 0), new Vector3(0, 1.8f, 0), 0.025f, 10);
            p.Cylinder(Walnut, new Vector3(0, 1.8f, 0), 0.04f, 0.06f, 10);
            // six hooks radiating out
            for (int i = 0; i < 6; i++)
            {
                // Hooks start at 15° and step by 60°, each rising from 1.68 on the post to radius
                // 0.16 at 1.78.
                float ang = (i * 60f + 15f) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                p.Rod(Walnut, new Vector3(0, 1.68f, 0), dir * 0.16f + Vector3.up * 1.78f, 0.010f);
            }
            // draped over two of them: heavy coat + scarf
            string coat = ctx.Pick(HomeSeating.Fabrics);
            // One fabric is picked and reused for the coat body and its shoulders so both parts
            // match.
            p.BevelBox(coat, new Vector3(0.12f, 1.25f, 0.06f), new Vector3(0.42f, 0.90f, 0.14f), 0.05f, Quaternion.Euler(4, 20, 3));
            p.BevelBox(coat, new Vector3(0.12f, 1.68f, 0.08f), new Vector3(0.30f, 0.12f, 0.12f), 0.04f, Quaternion.Euler(0, 20, 0)); // shoulders
            // scarf looped on the other hook
            p.BevelBox("furn_cloth_red", new Vector3(-0.10f, 1.4f, -0.10f), new Vector3(0.12f, 0.6f, 0.03f), 0.012f,
                Quaternion.Euler(0, -50, 0));
            // The 0.5-wide box is narrower than the feet, which reach 0.56 across.
            p.Collide(new Vector3(0, 0.9f, 0), new Vector3(0.5f, 1.8f, 0.5f));
            return p;
        }

        public static FurniturePiece PottedPlant(TileBuildContext ctx)
        {
            // The pot is a low foot ring plus a body lathed from 0.012 up, so the two overlap; the
            // body top lands at 0.012 + 0.54 = 0.552.
            FurniturePiece p = new FurniturePiece("potted_plant");
            // terracotta pot: tapered tub with a moulded rim
            p.Lathe("home_hearth_tile", Vector3.zero, new[]
            {
                new Vector2(0.17f, 0f), new Vector2(0.235f, 0.008f), new Vector2(0.245f, 0.03f),
            }, 24, 0.01f);
            p.Lathe("home_hearth_tile", new Vector3(0, 0.012f, 0), new[]
            {
                new Vector2(0.150f, 0f), new Vector2(0.165f, 0.03f), new Vector2(0.155f, 0.05f),
                new Vector2(0.19f, 0.2f), new Vector2(0.21f, 0.36f), new Vector2(0.20f, 0.46f),
                new Vector2(0.205f, 0.49f), new Vector2(0.225f, 0.50f), new Vector2(0.228f, 0.525f),
                new Vector2(0.215f, 0.54f),
            }, 24, 0.018f);
            // compost
            p.Lathe(Walnut, new Vector3(0, 0.50f, 0), new[]
            {
                new Vector2(0.20f, 0f), new Vector2(0.12f, 0.025f), new Vector2(0.001f, 0.035f),
            }, 18);
            // foliage: outer bushy ring + inner taller spike ring (not a uniform cone)
            Vector3 soil = new Vector3(0, 0.53f, 0);
            // The leaf counts and the ring's starting angle are drawn once per plant, before any
            // per-leaf draws.
            int outer = ctx.RangeInt(5, 7);
            int inner = ctx.RangeInt(8, 11);
            float outerSpin = ctx.Range(0f, 360f);
            for (int i = 0; i < outer; i++)
            {
                // Outer leaves are spread evenly with ±12° jitter; with outer = 6 the steps are
                // 60°, and each direction is Vector3.forward turned about the vertical axis.
                float ang = outerSpin + i * (360f / outer) + ctx.Range(-12f, 12f);
                Vector3 d = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                p.LeafBlade("furn_plant", soil + d * 0.02f, d,
                    ctx.Range(0.5f, 0.68f), ctx.Range(0.1f, 0.14f), ctx.Range(0.45f, 0.62f), ctx.Range(0.12f, 0.22f), ctx.Range(-15f, 15f));
            }
            for (int i = 0; i < inner; i++)
            {
                // The inner ring is offset 18° from the outer ring, starts 0.06 from the centre
                // instead of 0.02, and draws its LeafBlade values from different ranges.
                float ang = outerSpin + 18f + i * (360f / inner) + ctx.Range(-14f, 14f);
                Vector3 d = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                p.LeafBlade("furn_plant", soil + d * 0.06f, d,
                    ctx.Range(0.45f, 0.6f), ctx.Range(0.11f, 0.15f), ctx.Range(0.2f, 0.32f), ctx.Range(0.3f, 0.45f), ctx.Range(-25f, 25f));
            }
            // Collider covers the pot and the lower foliage up to 0.6.
            p.Collide(new Vector3(0, 0.30f, 0), new Vector3(0.46f, 0.6f, 0.46f));
            return p;
        }

        // ---------- footwear ----------

        public static FurniturePiece ShoeBench(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("shoe_bench");
            // End panels sit at x = ±(0.65 - 0.03), flush with the seat's outer edges, and the
            // cushion is centred at h on top of the seat slab.
            float w = 1.3f, h = 0.46f, d = 0.38f;
            // two solid end panels + wide seat slab
            foreach (float side in new[] { -1, 1 })
                p.BevelBox(White, new Vector3(side * (w * 0.5f - 0.03f), h * 0.5f, 0), new Vector3(0.06f, h, d), 0.008f);
            p.BevelBox(White, new Vector3(0, h - 0.06f, 0), new Vector3(w, 0.03f, d), 0.006f);
            // lower shelf for shoes
            p.BevelBox(White, new Vector3(0, 0.08f, 0), new Vector3(w - 0.08f, 0.025f, d - 0.04f), 0.005f);
            // seat cushion
            p.BevelBox(ctx.Pick(HomeSeating.Fabrics), new Vector3(0, h, 0), new Vector3(w - 0.04f, 0.07f, d - 0.02f), 0.025f);
            // The shoes span x from -0.47 to 0.47 at y 0.095, just above the shelf top at 0.0925;
            // at 0.24 steps that gives four slots: -0.47, -0.23, 0.01 and 0.25.
            Shoes(ctx, p, -w * 0.5f + 0.18f, w * 0.5f - 0.18f, 0.095f, 0f);
            p.Collide(new Vector3(0, h * 0.5f, 0), new Vector3(w, h, d));
            return p;
        }

        public static FurniturePiece ShoeRack(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("shoe_rack");
            float w = 1.0f, h = 0.5f, d = 0.32f;
            // three-shelf wooden frame
            foreach (float side in new[] { -1, 1 })
                p.BevelBox(Walnut, new Vector3(side * (w * 0.5f - 0.02f), h * 0.5f, 0), new Vector3(0.04f, h, d), 0.006f);
            // Three shelves; the top one reaches 0.4975, just under h.
            foreach (float sy in new[] { 0.05f, 0.27f, 0.485f })
                p.BevelBox(Walnut, new Vector3(0, sy, 0), new Vector3(w, 0.025f, d), 0.005f);
            // Shoes go on the two lower shelves at y 0.065 and 0.285. Boots are off here: a boot
            // shaft would top out near y + 0.235, past the shelf above.
            for (int shelf = 0; shelf < 2; shelf++)
                Shoes(ctx, p, -w * 0.5f + 0.14f, w * 0.5f - 0.14f, 0.065f + shelf * 0.22f, 0f, false);
            p.Collide(new Vector3(0, h * 0.5f, 0), new Vector3(w, h, d));
            return p;
        }

        /// <summary>
        /// A row of shoe pairs with gaps, some of them boots.
        /// </summary>
        private static void Shoes(TileBuildContext ctx, FurniturePiece p, float x0, float x1, float y, float z)
        {
            // This overload allows boots.
            Shoes(ctx, p, x0, x1, y, z, true);
        }

        private static void Shoes(TileBuildContext ctx, FurniturePiece p, float x0, float x1, float y, float z, bool allowBoots)
        {
            string[] leather = { "home_leather_brown", "furn_fabric_charcoal", "home_leather_oxblood", "furn_cloth_cream", Black };
            // The 1e-3 tolerance keeps the last slot when float steps land just past x1; on the
            // rack the four slots are -0.36, -0.12, 0.12 and 0.36.
            for (float x = x0; x <= x1 + 1e-3f; x += 0.24f)
            {
                // One slot in five is left empty, and a skipped slot uses only this one draw.
                if (ctx.Chance(0.2f)) continue;
                string col = ctx.Pick(leather);
                // Chance is drawn before the allowBoots test, so each filled slot makes the same
                // number of draws whether or not boots are allowed.
                bool boot = ctx.Chance(0.25f) && allowBoots;
                float rot = ctx.Range(-8f, 8f);
                // A pair is two shoes 0.09 apart, each toed out by off * 40 = ±1.8° on top of the
                // pair's shared yaw.
                foreach (float off in new[] { -0.045f, 0.045f })
                {
                    // Every part offset is rotated by q before being added to c, so the yaw turns
                    // each shoe about its own centre.
                    Quaternion q = Quaternion.Euler(0, rot + off * 40f, 0);
                    Vector3 c = new Vector3(x + off, y, z);
                    // Parts from bottom up: rubber sole, upper, toe cap, and a thin rubber strip
                    // at the opening.
                    p.BevelBox("furn_rubber", c + q * new Vector3(0, 0.012f, 0), new Vector3(0.085f, 0.024f, 0.265f), 0.008f, q);
                    p.BevelBox(col, c + q * new Vector3(0, 0.050f, -0.030f), new Vector3(0.078f, 0.055f, 0.200f), 0.025f, q);
                    p.BevelBox(col, c + q * new Vector3(0, 0.038f, 0.085f), new Vector3(0.072f, 0.035f, 0.080f), 0.017f, q);
                    p.BevelBox("furn_rubber", c + q * new Vector3(0, 0.080f, -0.060f), new Vector3(0.050f, 0.006f, 0.080f), 0.002f, q);
                    // The boot shaft rises to 0.235 above the sole base.
                    if (boot)
                        p.BevelBox(col, c + q * new Vector3(0, 0.150f, -0.085f), new Vector3(0.080f, 0.170f, 0.100f), 0.022f, q);
                }
            }
        }

        public static FurniturePiece UmbrellaStand(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("umbrella_stand");
            // open-top brass barrel
            p.Lathe(Brass, Vector3.zero, new[]
            {
                new Vector2(0.110f, 0f), new Vector2(0.125f, 0.02f), new Vector2(0.115f, 0.06f),
                new Vector2(0.115f, 0.50f), new Vector2(0.130f, 0.53f), new Vector2(0.128f, 0.55f),
            }, 18, 0.006f);
            // two umbrellas leaning in with canopies folded near the rim
            foreach ((float x, float z, string fab, float tilt) in new[]
            {
                (-0.040f, 0.020f, "furn_cloth_red", -8f), (0.040f, -0.030f, Black, 6f),
            })
            {
                // Each umbrella pitches by its tilt and rolls by 0.6 of it; the shaft runs 0.85
                // along the leaned up axis.
                Quaternion lean = Quaternion.Euler(tilt, 0, tilt * 0.6f);
                Vector3 cp = new Vector3(x, 0.05f, z);
                Vector3 tip = cp + lean * Vector3.up * 0.85f;
                p.Rod(Black, cp, tip, 0.006f);
                // closed canopy bundled below the tip, leaned with the shaft
                Vector3 al = cp + lean * Vector3.up * 0.22f;
                // The furled canopy is built in its own MeshBuilder around the origin. The TRS
                // matrix then moves it to a point 0.22 up the shaft and applies the same lean, so
                // it lines up with the shaft.
                MeshBuilder furl = new MeshBuilder();
                furl.Lathe(Vector3.zero, new[]
                {
                    new Vector2(0.008f, 0f), new Vector2(0.040f, 0.10f), new Vector2(0.042f, 0.35f),
                    new Vector2(0.020f, 0.55f), new Vector2(0.008f, 0.60f),
                }, 10);
                // strap
                furl.Lathe(Vector3.up * 0.30f, new[] { new Vector2(0.046f, 0f), new Vector2(0.046f, 0.020f) }, 10);
                // The strap lathed at 0.30 is in this same mesh, so it takes the canopy's fabric.
                p.Model(fab, furl, Matrix4x4.TRS(al, lean, Vector3.one));
                // handle knob
                p.Rod(Walnut, tip, tip + lean * new Vector3(0.05f, 0.05f, 0), 0.012f);
            }
            // Collider matches the barrel only; the umbrellas above 0.6 have none.
            p.Collide(new Vector3(0, 0.30f, 0), new Vector3(0.26f, 0.6f, 0.26f));
            return p;
        }
    }
}
