using System;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class EntryPieces
    {
        // Entryway furniture: console table, wall mirror, bentwood coat stand,
        // potted plant, shoe bench, shoe rack and umbrella stand. Every part is a
        // primitive; curves come from FurniturePiece.Lathe / SmoothRod / BentRod.
        private const string Walnut = "old_wood_dark";
        private const string White = "home_trim";
        private const string Black = "furn_metal_black";
        private const string Brass = "home_brass";

        // CONSOLE TABLE: walnut top on turned legs with a low walnut stretcher,
        // a turned table lamp with a cloth shade and a small walnut dish.
        public static FurniturePiece ConsoleTable(TileBuildContext ctx)
        {
            var p = new FurniturePiece("console_table");

            // Walnut top with raised moulding and a second framing top beneath.
            p.Top(Walnut, new Vector3(0f, 0.78f, 0f), new Vector3(1.20f, 0.04f, 0.36f), 0.008f);
            // This frame spans 0.68 to 0.76, so the legs, whose profile ends at 0.68, meet its
            // underside.
            p.Top(Walnut, new Vector3(0f, 0.72f, 0f), new Vector3(1.12f, 0.08f, 0.30f), 0.005f);

            // Four turned legs: round base, baluster collar and wide ankle step.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    p.Lathe(Walnut, new Vector3(sx * 0.54f, 0f, sz * 0.13f),
                        new Vector2[]
                        {
                            new Vector2(0.010f, 0f),     // foot
                            new Vector2(0.012f, 0.010f),
                            new Vector2(0.021f, 0.670f), // leg
                            new Vector2(0.024f, 0.680f), // ankle step up
                        }, 8);

            // Walnut stretcher shelf near the floor.
            p.Top(Walnut, new Vector3(0f, 0.16f, 0f), new Vector3(1.08f, 0.025f, 0.28f), 0.004f);

            // Table lamp: cream turned base, brass neck and cloth shade.
            p.Lathe(White, new Vector3(0.38f, 0.80f, 0f),
                new Vector2[]
                {
                    new Vector2(0.050f, 0f),
                    new Vector2(0.060f, 0.010f),
                    new Vector2(0.090f, 0.080f),
                    new Vector2(0.095f, 0.160f), // widest (swell)
                    new Vector2(0.070f, 0.240f),
                    new Vector2(0.030f, 0.270f),
                    new Vector2(0.025f, 0.290f),
                }, 14);
            // The neck starts at 1.09, which is 0.80 plus the base profile's 0.29 top. It ends at
            // 1.20, inside the shade, which spans 1.13 to 1.33.
            p.Rod(Brass, new Vector3(0.38f, 1.090f, 0f), new Vector3(0.38f, 1.200f, 0f), 0.008f); // neck
            p.Lathe("furn_cloth_cream", new Vector3(0.38f, 1.130f, 0f),
                new Vector2[] { new Vector2(0.170f, 0f), new Vector2(0.120f, 0.200f) }, 18, 0.004f);

            // Small turned walnut dish with a brass piece lying in it.
            p.Lathe(Walnut, new Vector3(-0.22f, 0.80f, 0.02f),
                new Vector2[] { new Vector2(0.040f, 0f), new Vector2(0.080f, 0.015f), new Vector2(0.100f, 0.035f) }, 14, 0.006f);
            // The brass piece rests 0.04 above the dish base, within the dish's 0.035 rim height.
            p.Top(Brass, new Vector3(-0.20f, 0.84f, 0.03f), new Vector3(0.05f, 0.006f, 0.020f), 0.008f, Quaternion.Euler(0f, 25f, 0f));

            // The box spans 0 to 0.80, matching the upper top's surface (0.78 + 0.02).
            p.Collide(new Vector3(0f, 0.40f, 0f), new Vector3(1.20f, 0.80f, 0.36f));
            // The scrap spot sits at the tabletop surface height.
            p.AddSpot(new Vector3(0f, 0.8f, 0f), ScrapKind.Tabletop);
            return p;
        }

        // WALL MIRROR: a walnut frame around a silvered pane.
        public static FurniturePiece WallMirror(TileBuildContext ctx)
        {
            var p = new FurniturePiece("wall_mirror");
            // The stiles' outer edges are at ±0.40. The rails are 0.64 wide and fit between the
            // stiles' inner edges at ±0.32.
            foreach (float sx in new[] { -1f, 1f })
                p.Top(Walnut, new Vector3(sx * 0.36f, 0.5f, 0f), new Vector3(0.08f, 1.0f, 0.04f), 0.01f);
            foreach (float y in new[] { 0.04f, 0.96f })
                p.Top(Walnut, new Vector3(0f, y, 0f), new Vector3(0.64f, 0.08f, 0.04f), 0.01f);
            // The backing is 0.67 x 0.87 and sits just inside the frame's outer edge, set back
            // along z.
            p.Top(Walnut, new Vector3(0f, 0.5f, 0.02f), new Vector3(0.67f, 0.87f, 0.012f), 0.004f);
            // The pane is slightly smaller than the backing and 0.004 further along z, so it shows
            // in front of the backing.
            p.Top("home_window", new Vector3(0f, 0.5f, 0.024f), new Vector3(0.63f, 0.83f, 0.006f), 0.002f);
            return p;
        }

        // BENTWOOD COAT/HAT STAND: turned post on four bent feet, two rings of
        // bent hooks near the top, one or two hung coats, sometimes a scarf and
        // a hat.
        internal static FurniturePiece BentwoodStand(TileBuildContext ctx, string key, string name)
        {
            var p = new FurniturePiece(name);
            // turned post: foot, rings/swell, column, second collar, neck; a finial
            // off the top.
            p.Lathe(key, Vector3.zero,
                new Vector2[]
                {
                    new Vector2(0.001f, 0.14f),  // foot plate
                    new Vector2(0.040f, 0.14f),
                    new Vector2(0.045f, 0.18f),
                    new Vector2(0.030f, 0.24f),  // turned-down shank under the swell
                    new Vector2(0.024f, 0.30f),
                    new Vector2(0.020f, 1.70f),  // column
                    new Vector2(0.026f, 1.72f),  // neck collar
                    new Vector2(0.026f, 1.78f),
                    new Vector2(0.018f, 1.80f),
                    new Vector2(0.030f, 1.82f),  // upper knob / finial base
                    new Vector2(0.001f, 1.86f),
                }, 14);
            // Four bentwood feet splayed out from the base of the post, each
            // capped with a rubber pad.
            for (int i = 0; i < 4; i++)
            {
                // The feet sit at 45, 135, 225 and 315 degrees. At 0.30 m out, each foot is 0.212
                // m along x and z, and with its 0.02 pad it stays inside the 0.5 m collision box.
                Vector3 dir = Quaternion.Euler(0f, i * 90f + 45f, 0f) * Vector3.forward;
                p.BentRod(key, new[]
                {
                    Vector3.up * 0.20f + dir * 0.02f,
                    Vector3.up * 0.14f + dir * 0.16f,
                    dir * 0.30f + Vector3.up * 0.02f,
                }, 0.017f, 0.10f, false, 8);
                // The pad sits at the foot end, 0.30 out, and lifts the foot arc's 0.02 end height
                // off the floor.
                p.Lathe("furn_rubber", dir * 0.30f, new[]
                {
                    new Vector2(0.020f, 0f), new Vector2(0.020f, 0.02f)
                }, 10);
            }
            // Two rings of four hooks at different heights, the upper ring turned
            // 45 degrees; each hook dips, then rises to a turned knob.
            foreach (var hook in new[] { (1.62f, 0.16f, 0f), (1.75f, 0.10f, 45f) })
            {
                // The lower ring reaches 0.16 with hooks on the axes. The upper ring reaches 0.10
                // and is turned 45 degrees, so its hooks fall between the lower ones.
                float height = hook.Item1, reach = hook.Item2;
                float crownYaw = hook.Item3;
                for (int i = 0; i < 4; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, crownYaw + i * 90f, 0f) * Vector3.forward;
                    // The hook end rises 0.04 above its root while the midpoint dips 0.03, which
                    // gives the hook its upturn.
                    Vector3 end = Vector3.up * (height + 0.04f) + dir * reach;
                    p.BentRod(key, new[] { Vector3.up * height + dir * 0.018f, Vector3.up * (height - 0.030f) + dir * reach * 0.6f, end }, 0.009f, 0.060f, false, 8);
                    // The knob profile is 0.026 tall, and starting it 0.012 below the end centres
                    // it on the hook tip.
                    p.Lathe(key, end - Vector3.up * 0.012f,
                        new[] { new Vector2(0.001f, 0f), new Vector2(0.015f, 0.012f), new Vector2(0.001f, 0.026f) }, 10);
                }
            }
            // Garments: one or two coats hung from the lower hook ring.
            int fabHanger = ctx.RangeInt(0, 5);
            int coats = ctx.Chance(0.45f) ? 2 : 1;
            for (int c = 0; c < coats; c++)
            {
                // c * 90 degrees lines each coat up with a lower-ring hook, at yaw 0 or 90. The
                // 0.12 offset sits just inside that ring's 0.16 reach.
                Vector3 side = Quaternion.Euler(0f, c * 90f, 0f) * Vector3.forward;
                Vector3 hang = Vector3.up * 1.61f + side * 0.12f;
                Quaternion lean = Quaternion.LookRotation(side) * Quaternion.Euler(3f, 0f, 0f);
                // Taking the result mod 5 keeps the index in 0..4. Adding c * 2 means a second
                // coat never repeats the first one's index; fabHanger 4 gives 4 and then (4 + 2) %
                // 5 = 1.
                p.HungShirt(hang + lean * new Vector3(0f, 0.02f, 0.06f), lean, (fabHanger + c * 2) % 5, 0.74f);
            }
            // Scarf: two hanging tails and a rolled loop over the hook.
            if (ctx.Chance(0.6f))
            {
                // Vector3.back is yaw 180, the third lower-ring hook, so the scarf never shares a
                // hook with either coat.
                Vector3 side = Vector3.back;
                Vector3 hang = Vector3.up * 1.62f + side * 0.15f;
                foreach (float sx in new[] { -1f, 1f })
                    p.Soft("furn_cloth_red", hang + new Vector3(sx * 0.03f, -0.28f + sx * 0.04f, -0.02f),
                        new Vector3(0.13f, 0.50f + sx * 0.08f, 0.020f), 0.008f,
                        Quaternion.Euler(0f, 0f, sx * 5f));
                p.SmoothRod("furn_cloth_red", hang + new Vector3(-0.06f, -0.02f, -0.02f), hang + new Vector3(0.06f, -0.02f, -0.02f), 0.025f, 10, true);
            }
            // The hat starts at 1.81, below the finial's tip at 1.86, so it covers the finial. It
            // is always walnut, whatever key the post uses.
            if (ctx.Chance(0.4f))
                p.Lathe(Walnut, Vector3.up * 1.81f,
                    new Vector2[] { new Vector2(0.001f, 0f), new Vector2(0.15f, 0f), new Vector2(0.15f, 0.012f), new Vector2(0.09f, 0.015f), new Vector2(0.085f, 0.110f), new Vector2(0.001f, 0.120f) }, 18);
            p.Collide(new Vector3(0f, 0.91f, 0f), new Vector3(0.5f, 1.82f, 0.5f));
            return p;
        }

        public static FurniturePiece CoatStand(TileBuildContext ctx)
        {
            return BentwoodStand(ctx, Walnut, "coat_stand");
        }

        // POTTED PLANT: terracotta pot with a fan of leaf blades.
        public static FurniturePiece PottedPlant(TileBuildContext ctx)
        {
            var p = new FurniturePiece("potted_plant");
            // terracotta pot: flared rim over a tapering body, soil disc across the mouth
            p.Lathe("ent_pot", Vector3.zero,
                new Vector2[] { new Vector2(0.170f, 0f), new Vector2(0.235f, 0.008f), new Vector2(0.245f, 0.030f) }, 24, 0.010f);
            p.Lathe("ent_pot", new Vector3(0, 0.012f, 0), new Vector2[]
            {
                new Vector2(0.150f, 0f), new Vector2(0.165f, 0.030f), new Vector2(0.155f, 0.050f),
                new Vector2(0.190f, 0.200f), new Vector2(0.210f, 0.360f), new Vector2(0.200f, 0.460f),
                new Vector2(0.205f, 0.490f), new Vector2(0.225f, 0.500f), new Vector2(0.228f, 0.525f), new Vector2(0.215f, 0.540f)
            }, 24, 0.018f);
            // The soil dome runs from 0.5 to 0.535 and sits inside the pot mouth, with blades
            // rooted at 0.530.
            p.Lathe("old_wood_dark", new Vector3(0, 0.5f, 0), new Vector2[] { new Vector2(0.200f, 0f), new Vector2(0.120f, 0.025f), new Vector2(0.001f, 0.035f) }, 18);
            // leaf blades fanned at varied tilts, in two layers
            Vector3 soil = new Vector3(0, 0.530f, 0);
            // Blades are spread evenly, for example 6 blades every 60 degrees, then jittered ±12
            // degrees.
            int layerA = ctx.RangeInt(5, 7), layerB = ctx.RangeInt(8, 11);
            float fan = ctx.Range(0f, 360f);
            for (int i = 0; i < layerA; i++)
            {
                float yaw = fan + i * (360f / layerA) + ctx.Range(-12f, 12f);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                p.LeafBlade("furn_plant", soil + dir * 0.020f, dir, ctx.Range(0.50f, 0.68f), ctx.Range(0.100f, 0.140f), ctx.Range(0.45f, 0.62f), ctx.Range(0.120f, 0.22f), ctx.Range(-15f, 15f));
            }
            for (int i = 0; i < layerB; i++)
            {
                // The 18-degree offset and the wider 0.060 ring make the outer layer fall between
                // the inner blades rather than behind them.
                float yaw = fan + 18f + i * (360f / layerB) + ctx.Range(-14f, 14f);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                p.LeafBlade("furn_plant", soil + dir * 0.060f, dir, ctx.Range(0.45f, 0.60f), ctx.Range(0.110f, 0.150f), ctx.Range(0.20f, 0.32f), ctx.Range(0.30f, 0.45f), ctx.Range(-25f, 25f));
            }
            p.Collide(new Vector3(0f, 0.30f, 0f), new Vector3(0.46f, 0.60f, 0.46f));
            return p;
        }

        // SHOE BENCH: cream framed bench with a cushioned seat.
        public static FurniturePiece ShoeBench(TileBuildContext ctx)
        {
            var p = new FurniturePiece("shoe_bench");
            foreach (float sx in new[] { -1f, 1f })
                p.Top(White, new Vector3(sx * 0.62f, 0.23f, 0f), new Vector3(0.06f, 0.46f, 0.38f), 0.008f);
            p.Top(White, new Vector3(0f, 0.40f, 0f), new Vector3(1.30f, 0.03f, 0.38f), 0.006f);
            p.Top(White, new Vector3(0f, 0.08f, 0f), new Vector3(1.22f, 0.025f, 0.34f), 0.005f);
            // Only the cushion's fabric varies; the frame is always white.
            p.Top(ctx.Pick(HomeSeating.Fabrics), new Vector3(0f, 0.46f, 0f), new Vector3(1.26f, 0.07f, 0.36f), 0.025f);
            p.Collide(new Vector3(0f, 0.23f, 0f), new Vector3(1.30f, 0.46f, 0.38f));
            return p;
        }

        // SHOE RACK: dark wood open frame with three shelves.
        public static FurniturePiece ShoeRack(TileBuildContext ctx)
        {
            var p = new FurniturePiece("shoe_rack");
            foreach (float sx in new[] { -1f, 1f })
                p.Top(Walnut, new Vector3(sx * 0.48f, 0.25f, 0f), new Vector3(0.04f, 0.50f, 0.32f), 0.006f);
            foreach (float y in new[] { 0.05f, 0.27f, 0.485f })
                p.Top(Walnut, new Vector3(0f, y, 0f), new Vector3(1.0f, 0.025f, 0.32f), 0.005f);
            p.Collide(new Vector3(0f, 0.25f, 0f), new Vector3(1.0f, 0.50f, 0.32f));
            return p;
        }

        // UMBRELLA STAND: brass cylinder with a low collar; two furled umbrellas
        // stand in it.
        public static FurniturePiece UmbrellaStand(TileBuildContext ctx)
        {
            var p = new FurniturePiece("umbrella_stand");
            // Brass cylinder with a tapered collar rim and visible turned bands
            p.Lathe(Brass, Vector3.zero,
                new Vector2[]
                {
                    new Vector2(0.110f, 0f), new Vector2(0.125f, 0.020f), new Vector2(0.115f, 0.060f),
                    new Vector2(0.115f, 0.500f), new Vector2(0.130f, 0.530f), new Vector2(0.128f, 0.550f),
                }, 18, 0.006f);
            foreach ((float ox, float oz, string fab, float lean) in new[] {
                (-0.04f, 0.02f, "furn_cloth_red", -8f),
                (0.04f, -0.03f, Black, 6f),
            })
            {
                // The lean tilts about x, plus 0.6 of it about z, so the two umbrellas lean apart.
                var tilt = Quaternion.Euler(lean, 0f, lean * 0.6f);
                var butt = new Vector3(ox, 0.05f, oz);
                // The tip is 0.85 along the tilted shaft, about 0.9 m up.
                var tip = butt + tilt * Vector3.up * 0.85f;
                p.Rod(Black, butt, tip, 0.006f);                            // shaft
                // The canopy starts 0.22 up the shaft and its 0.6 profile ends at 0.82, just below
                // the tip at 0.85.
                var canopy = butt + tilt * Vector3.up * 0.22f;
                // furled canopy around the shaft, widest low and tapering upward, tilted with the shaft
                var furl = new MeshBuilder();
                furl.Lathe(Vector3.zero,
                    new Vector2[] {
                        new Vector2(0.008f, 0f), new Vector2(0.040f, 0.100f), new Vector2(0.042f, 0.350f),
                        new Vector2(0.020f, 0.550f), new Vector2(0.008f, 0.600f),
                    }, 10);
                // strap band around the furled canopy
                furl.Lathe(Vector3.up * 0.3f,
                    new Vector2[] { new Vector2(0.046f, 0f), new Vector2(0.046f, 0.02f) }, 10);
                p.Model(fab, furl, Matrix4x4.TRS(canopy, tilt, Vector3.one));
                // wooden handle at the top
                p.Rod(Walnut, tip, tip + tilt * new Vector3(0.05f, 0.05f, 0f), 0.012f);
            }
            p.Collide(new Vector3(0f, 0.30f, 0f), new Vector3(0.26f, 0.60f, 0.26f));
            return p;
        }

        // Pairs of shoes along a shelf, one pair every 0.24 m with some gaps;
        // some of the pairs are boots.
        private static void Shoes(TileBuildContext ctx, FurniturePiece p, float x0, float x1, float y, float z)
        {
            string[] leathers = { "home_leather_brown", "furn_fabric_charcoal", "home_leather_oxblood", "furn_cloth_cream", Black };
            // The 0.001 tolerance keeps the last slot despite float drift from adding 0.24
            // repeatedly. For example, x0 = 0 and x1 = 0.96 gives five slots: 0, 0.24, 0.48, 0.72
            // and 0.96.
            for (float x = x0; x <= x1 + 0.001f; x += 0.24f)
            {
                // About one slot in five is left empty. A skipped slot draws nothing more from
                // ctx, so later picks shift.
                if (ctx.Chance(0.2f))
                    continue;
                string mat = ctx.Pick(leathers);
                bool boot = ctx.Chance(0.25f);
                float yaw = ctx.Range(-8f, 8f);
                foreach (float off in new[] { -0.045f, 0.045f })
                {
                    // The two shoes toe out slightly: off * 40 gives ±1.8 degrees on top of the
                    // pair's shared yaw.
                    var rot = Quaternion.Euler(0f, yaw + off * 40f, 0f);
                    var at = new Vector3(x + off, y, z);
                    p.Top("furn_rubber", at + rot * new Vector3(0f, 0.012f, 0f), new Vector3(0.085f, 0.024f, 0.265f), 0.008f, rot); // sole
                    p.Top(mat, at + rot * new Vector3(0f, 0.05f, -0.03f), new Vector3(0.078f, 0.055f, 0.20f), 0.025f, rot);  // upper
                    p.Top(mat, at + rot * new Vector3(0f, 0.038f, 0.085f), new Vector3(0.072f, 0.035f, 0.08f), 0.017f, rot); // toe
                    p.Top("furn_rubber", at + rot * new Vector3(0f, 0.08f, -0.06f), new Vector3(0.05f, 0.006f, 0.08f), 0.002f, rot); // opening
                    if (boot)
                        p.Top(mat, at + rot * new Vector3(0f, 0.15f, -0.085f), new Vector3(0.08f, 0.17f, 0.10f), 0.022f, rot); // shaft
                }
            }
        }
    }
}
