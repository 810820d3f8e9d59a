using System;
using UnityEngine;

namespace BackroomsLevel0
{
    // Seating: track-arm and rolled-arm sofas in fabric (oat, taupe, sage,
    // slate, dusty brown) and leather (brown, oxblood, tan), wingback and club
    // armchairs, recliners. Upholstered pieces get welt-seamed cushions and
    // scatter pillows near the arms.
    internal static class HomeSeating
    {
        internal static readonly string[] Fabrics =
        {
            "home_sofa_oat", "home_sofa_taupe", "home_sofa_sage",
            "home_sofa_slate", "home_sofa_brown"
        };
        internal static readonly string[] Leathers =
        {
            "home_leather_brown", "home_leather_oxblood", "home_leather_tan"
        };

        const string Walnut = "old_wood_dark";
        const string Dark = "furn_fabric_charcoal";
        static readonly string[] Accents =
        {
            "furn_cloth_mustard", "furn_cloth_cream", "furn_cloth_red",
            "home_sofa_slate", "home_sofa_oat"
        };

        internal static void RegisterMaterials()
        {
            // Fabric and leather use the same texture generator. They differ only in tint and in
            // the numeric argument, 0.05 versus 0.42.
            void Fab(string k, Color c) => MaterialLibrary.Register(k,
                () => FurnitureTextureGen.Fabric, 0.05f, tint: c);
            void Leather(string k, Color c) => MaterialLibrary.Register(k,
                () => FurnitureTextureGen.Fabric, 0.42f, tint: c);
            Fab("home_sofa_oat", new Color(0.84f, 0.78f, 0.67f));
            Fab("home_sofa_taupe", new Color(0.62f, 0.55f, 0.48f));
            Fab("home_sofa_sage", new Color(0.56f, 0.63f, 0.53f));
            Fab("home_sofa_slate", new Color(0.47f, 0.51f, 0.57f));
            Fab("home_sofa_brown", new Color(0.50f, 0.39f, 0.31f));
            Leather("home_leather_brown", new Color(0.45f, 0.28f, 0.18f));
            Leather("home_leather_oxblood", new Color(0.38f, 0.16f, 0.14f));
            Leather("home_leather_tan", new Color(0.62f, 0.43f, 0.28f));
        }

        // Welt seam: two thin cords along the top and bottom front edges of a
        // cushion or panel.
        static void Welt(FurniturePiece p, string key, Vector3 c, Vector3 s,
            Quaternion? rot = null)
        {
            // The offsets are rotated by the same quaternion as the panel, so the cords stay on
            // its front face when it is tilted. With no rotation given, the cords run along the
            // unrotated +z face.
            Quaternion o = rot ?? Quaternion.identity;
            // The cords are inset from the edges so they sit on the bevel rather than past it. For
            // a 0.52 x 0.16 x 0.66 cushion: hx = 0.24, hy = 0.068, hz = 0.318.
            float hx = s.x / 2f - 0.02f, hy = s.y / 2f - 0.012f, hz = s.z / 2f - 0.012f;
            p.Rod(key, c + o * new Vector3(-hx, hy, hz), c + o * new Vector3(hx, hy, hz),
                0.007f, 5, false);
            p.Rod(key, c + o * new Vector3(-hx, -hy, hz), c + o * new Vector3(hx, -hy, hz),
                0.007f, 5, false);
        }

        public static FurniturePiece Couch(TileBuildContext ctx)
        {
            // A grand sofa is actually the short one: 1.6 wide with two seats. Otherwise the width
            // is 2.0 to 2.3 with three seats.
            bool grand = ctx.Chance(0.3f);
            float w = grand ? 1.6f : ctx.Range(2.0f, 2.3f);
            return Couch(ctx, w, grand ? 2 : 3);
        }

        public static FurniturePiece Couch(TileBuildContext ctx, float w, int seats)
        {
            string fab = ctx.Pick(Fabrics);
            bool rolled = ctx.Chance(0.55f);
            return rolled ? RolledArmSofa(ctx, w, seats, fab) : TrackArmSofa(ctx, w, seats, fab);
        }

        // Rolled-arm sofa: a thick roll-over scroll along each arm, a wide low
        // upholstered band, leaning back cushions, pillows near the arms, and a
        // dark skirt plate underneath.
        static FurniturePiece RolledArmSofa(TileBuildContext ctx, float w, int seats, string fab)
        {
            var p = new FurniturePiece("home_couch");
            float d = 0.92f;
            // Box base and skirt.
            p.BevelBox(fab, new Vector3(0f, 0.11f, 0.01f), new Vector3(w - 0.03f, 0.18f, d - 0.02f), 0.012f);
            p.BevelBox(Dark, new Vector3(0f, 0.012f, 0.01f), new Vector3(w - 0.08f, 0.024f, d - 0.08f), 0.008f);
            // Back: wide low band.
            p.BevelBox(fab, new Vector3(0f, 0.30f, 0f), new Vector3(w, 0.20f, d), 0.030f);
            // Arms: a loud roll-over scroll shaped with rods, bevel blocks behind.
            foreach (float side in new[] { -1f, 1f })
            {
                float x = side * (w / 2f - 0.11f);
                p.BevelBox(fab, new Vector3(x, 0.44f, 0.01f), new Vector3(0.20f, 0.34f, 0.88f), 0.040f);
                p.Rod(fab, new Vector3(x + side * 0.025f, 0.60f, -0.32f), new Vector3(x + side * 0.025f, 0.60f, 0.43f), 0.110f);
            }
            // Seat back: a low padded wall rising behind the cushions.
            p.BevelBox(fab, new Vector3(0f, 0.60f, -0.36f), new Vector3(w - 0.2f, 0.60f, 0.20f), 0.05f);
            // Top back cushion: one wide cushion humped over the wall.
            p.Rod(fab, new Vector3(-w / 2f + 0.16f, 0.90f, -0.35f), new Vector3(w / 2f - 0.16f, 0.90f, -0.35f), 0.085f, 14);
            // Seat cushions with welt seams; back cushions leaning at slightly random angles.
            float inner = w - 2 * 0.22f;
            // The seat span is split evenly. For w = 2.0 and 3 seats: inner = 1.56, each = 0.52.
            // With seats at zero or below, the loop adds no cushions.
            float each = inner / seats;
            for (int i = 0; i < seats; i++)
            {
                // This is the centre of slot i. In the 2.0 example the centres are -0.52, 0 and
                // 0.52.
                float cx = -inner / 2f + each * (i + 0.5f);
                // Each cushion is 0.012 narrower than its slot, which leaves a visible gap between
                // cushions.
                p.BevelBox(fab, new Vector3(cx, 0.475f, 0.07f), new Vector3(each - 0.012f, 0.16f, 0.66f), 0.055f);
                Welt(p, fab, new Vector3(cx, 0.475f, 0.07f), new Vector3(each - 0.012f, 0.16f, 0.66f));
                // The roughly -13 degree lean is jittered per cushion in all three axes so the
                // back cushions do not line up exactly.
                Quaternion lean = Quaternion.Euler(-13f + ctx.Range(-3f, 3f), ctx.Range(-2f, 2f), ctx.Range(-2.5f, 2.5f));
                p.BevelBox(fab, new Vector3(cx, 0.76f, -0.18f), new Vector3(each - 0.03f, 0.42f, 0.20f), 0.090f, lean);
            }
            // Pillow height is passed in per sofa style: 0.72 here and 0.65 on the track-arm sofa.
            Throws(ctx, p, w, d, 0.72f);
            // The collision box is a single block over the whole sofa footprint, 0.9 high.
            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(w, 0.9f, d));
            return p;
        }

        // Track-arm sofa: low walnut feet, wide padded arms, one plump back
        // cushion per seat, gently tilted.
        static FurniturePiece TrackArmSofa(TileBuildContext ctx, float w, int seats, string fab)
        {
            var p = new FurniturePiece("home_couch");
            float d = 0.88f;
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    p.Rod(Walnut, new Vector3(sx * (w / 2f - 0.05f), 0f, sz * (d / 2f - 0.05f)),
                        new Vector3(sx * (w / 2f - 0.10f), 0.15f, sz * (d / 2f - 0.10f)),
                        0.018f, 8);
            // Box base: a thick padded platform sitting just above the feet.
            p.BevelBox(fab, new Vector3(0f, 0.25f, 0f), new Vector3(w, 0.20f, d), 0.020f);
            // Arms: wide padded blocks.
            foreach (float side in new[] { -1f, 1f })
            {
                p.BevelBox(fab, new Vector3(side * (w / 2f - 0.08f), 0.41f, 0f), new Vector3(0.16f, 0.52f, d), 0.025f);
            }
            // Back panel.
            p.BevelBox(fab, new Vector3(0f, 0.58f, -d / 2f + 0.08f), new Vector3(w - 0.3f, 0.5f, 0.16f), 0.025f);
            // Seat box: a single platform filling between the arms, welt-seamed.
            p.BevelBox(fab, new Vector3(0f, 0.43f, 0.06f), new Vector3(w - 0.33f, 0.15f, d - 0.2f), 0.045f);
            Welt(p, fab, new Vector3(0f, 0.43f, 0.06f), new Vector3(w - 0.33f, 0.15f, d - 0.2f));
            // Center seam: a thin dark line down the middle of the seat.
            p.BevelBox(Dark, new Vector3(0f, 0.43f + 0.076f, 0.06f), new Vector3(0.006f, 0.004f, d - 0.24f), 0.008f);
            // Plump back cushions, tilted and tufted.
            float inner = w - 2 * 0.17f;
            // The arm inset here is 0.17 rather than the rolled-arm sofa's 0.22, because the track
            // arms are narrower.
            float each = inner / seats;
            for (int i = 0; i < seats; i++)
            {
                float cx = -inner / 2f + each * (i + 0.5f);
                // Unlike the rolled-arm sofa, every back cushion gets the same fixed tilt with no
                // random jitter.
                Quaternion lean = Quaternion.Euler(-9f, 0f, 0f);
                var panel = new Vector3(cx, 0.71f, -d / 2f + 0.23f);
                p.BevelBox(fab, panel, new Vector3(each - 0.015f, 0.36f, 0.14f), 0.050f, lean);
                // Tufts: dark dots on the front.
                foreach (float tx in new[] { -0.25f, 0.25f })
                foreach (float ty in new[] { -0.08f, 0.08f })
                {
                    // Tuft offsets are rotated by the cushion's lean so they stay on its tilted
                    // front. The z offset of 0.072 is just past the half depth of 0.07, so the
                    // dots show. The x offsets scale with the cushion width.
                    p.BevelBox(Dark, panel + lean * new Vector3(tx * each, ty, 0.072f), new Vector3(0.024f, 0.024f, 0.012f), 0.004f, lean);
                }
            }
            Throws(ctx, p, w, d, 0.65f);
            // This collision box is slightly lower than the rolled-arm sofa's, matching its lower
            // back.
            p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(w, 0.84f, d));
            return p;
        }

        static void Throws(TileBuildContext ctx, FurniturePiece p, float w, float d, float y)
        {
            // A single accent is picked for both pillows. The left pillow always appears once this
            // chance passes, and the right one appears only 70% of the time.
            if (ctx.Chance(0.65f))
            {
                string fab = ctx.Pick(Accents);
                foreach (float side in new[] { -1f, 1f })
                {
                    // The pillows are mirrored by side: yaw turns each one toward the middle, and
                    // roll varies randomly from 4 to 10 degrees.
                    if (side < 0f || ctx.Chance(0.7f))
                        p.BevelBox(fab, new Vector3(side * (w / 2f - 0.42f), y, -d / 2f + 0.34f),
                            new Vector3(0.40f, 0.38f, 0.13f), 0.070f,
                            Quaternion.Euler(-22f, side * -24f, side * ctx.Range(4f, 10f)));
                }
            }
            // Occasionally a throw blanket hangs over one arm.
            if (ctx.Chance(0.25f))
            {
                // The blanket is built from two slabs. One lies flat on top of the arm, and the
                // other hangs down the arm's outer face at the same depth.
                float side = ctx.Chance(0.5f) ? -1f : 1f;
                string fab = ctx.Pick(Accents);
                p.BevelBox(fab, new Vector3(side * (w / 2f - 0.11f), y + 0.02f, 0.05f),
                    new Vector3(0.30f, 0.035f, 0.46f), 0.012f);
                p.BevelBox(fab, new Vector3(side * (w / 2f - 0.005f), y - 0.12f, 0.05f),
                    new Vector3(0.03f, 0.26f, 0.46f), 0.012f);
            }
        }

        public static FurniturePiece Recliner(TileBuildContext ctx, bool? reclined = null)
        {
            var p = new FurniturePiece("home_recliner");
            // Recliners use leather 60% of the time, while armchairs use it 25% of the time.
            string fab = ctx.Chance(0.6f) ? ctx.Pick(Leathers) : ctx.Pick(Fabrics);
            // When a value is passed, the coin flip is skipped. True gives the laid-back pose: a
            // 30 degree back tilt and a raised footrest. False gives a 14 degree tilt and a tucked
            // footrest.
            bool up = reclined ?? ctx.Chance(0.5f);
            // Base box, footplate, rolled scrolled arms.
            p.BevelBox(fab, new Vector3(0f, 0.13f, -0.02f), new Vector3(0.9f, 0.20f, 0.86f), 0.03f);
            p.BevelBox("furn_metal_black", new Vector3(0f, 0.015f, -0.02f), new Vector3(0.82f, 0.03f, 0.78f), 0.008f);
            foreach (float side in new[] { -1f, 1f })
            {
                float x = side * 0.37f;
                p.BevelBox(fab, new Vector3(x, 0.36f, -0.03f), new Vector3(0.24f, 0.46f, 0.88f), 0.07f);
                p.Rod(fab, new Vector3(x + side * 0.01f, 0.60f, -0.31f), new Vector3(x + side * 0.01f, 0.60f, 0.35f), 0.105f);
                // Dark seam strip on each arm; brass nailheads around the scroll front on leather.
                p.BevelBox(Dark, new Vector3(x + side * 0.122f, 0.38f, -0.03f), new Vector3(0.004f, 0.010f, 0.74f), 0.008f);
                // This tests membership in Leathers, so nailheads appear only when the material
                // came from that array. The fabric and leather keys never overlap.
                if (System.Array.IndexOf(Leathers, fab) >= 0)
                    for (int b = 0; b < 7; b++)
                    {
                        // Seven nailheads at steps of pi/6 span angles 0 to pi. They form a half
                        // ring of radius 0.10 over the top of the arm's scroll rod, at its front
                        // end.
                        float bz = b * Mathf.PI / 6f;
                        p.Lathe("home_brass", new Vector3(x + side * 0.01f + Mathf.Cos(bz) * 0.10f, 0.6f + Mathf.Sin(bz) * 0.10f - 0.01f, 0.355f), new[] { new Vector2(0.008f, 0f), new Vector2(0.001f, 0.006f) }, 6);
                    }
            }
            p.BevelBox(fab, new Vector3(0f, 0.45f, 0.06f), new Vector3(0.52f, 0.18f, 0.68f), 0.065f);
            Welt(p, fab, new Vector3(0f, 0.45f, 0.06f), new Vector3(0.52f, 0.18f, 0.68f));
            // Back echelons from one tilt pivot: straight up, or laid back.
            Quaternion tilt = Quaternion.Euler(up ? -30f : -14f, 0f, 0f);
            // The back panel and all three back cushions are offset and rotated around this one
            // point. This keeps them stacked together at either tilt.
            Vector3 pivot = new Vector3(0f, 0.46f, -0.27f);
            p.BevelBox(fab, pivot + tilt * new Vector3(0f, 0.36f, -0.08f), new Vector3(0.66f, 0.78f, 0.13f), 0.05f, tilt);
            // The top cushion (b == 2) is 0.03 thicker than the other two.
            for (int b = 0; b < 3; b++)
                p.BevelBox(fab, pivot + tilt * new Vector3(0f, 0.15f + b * 0.215f, 0.05f), new Vector3(0.54f, 0.23f, 0.17f + (b == 2 ? 0.03f : 0f)), 0.085f, tilt);
            if (up)
            {
                // Footrest panel up, with exposed black steel hinge arms.
                p.BevelBox(fab, new Vector3(0f, 0.37f, 0.67f), new Vector3(0.52f, 0.13f, 0.4f), 0.055f, Quaternion.Euler(7f, 0f, 0f));
                foreach (float hz in new[] { -0.2f, 0.2f })
                    p.Rod("furn_metal_black", new Vector3(hz, 0.17f, 0.39f), new Vector3(hz, 0.31f, 0.63f), 0.012f, 8);
                // Footrest block spans the legs so the recline mechanism reads.
                p.Collide(new Vector3(0f, 0.2f, 0.67f), new Vector3(0.52f, 0.4f, 0.4f));
            }
            else
            {
                // Footrest tucked under-and-in toward the base.
                p.BevelBox(fab, new Vector3(0f, 0.25f, 0.42f), new Vector3(0.52f, 0.26f, 0.06f), 0.025f);
            }
            // Side-lever walnut accent.
            p.Rod(Walnut, new Vector3(0.495f, 0.30f, 0.14f), new Vector3(0.52f, 0.43f, 0.22f), 0.014f, 8);
            // The main box covers the base, arms and back, but not the raised footrest.
            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.98f, 0.90f, 0.94f));
            return p;
        }

        public static FurniturePiece Armchair(TileBuildContext ctx)
        {
            string fab = ctx.Chance(0.25f) ? ctx.Pick(Leathers) : ctx.Pick(Fabrics);
            return ctx.Chance(0.5f) ? ClubChair(ctx, fab) : Wingback(ctx, fab);
        }

        // Club chair: low walnut feet, deep padded back and sides, wide rolled
        // arms, a back cushion, and sometimes a throw pillow.
        static FurniturePiece ClubChair(TileBuildContext ctx, string fab)
        {
            var p = new FurniturePiece("home_armchair");
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    p.Lathe(Walnut, new Vector3(sx * 0.41f, 0f, sz * 0.37f), new[] { new Vector2(0.022f, 0f), new Vector2(0.030f, 0.02f), new Vector2(0.034f, 0.05f), new Vector2(0.030f, 0.070f) }, 10);
            p.BevelBox(fab, new Vector3(0f, 0.21f, 0f), new Vector3(0.94f, 0.28f, 0.90f), 0.05f);
            // Arms: wide padded blocks topped with a roll.
            foreach (float side in new[] { -1f, 1f })
            {
                float x = side * 0.38f;
                p.BevelBox(fab, new Vector3(x, 0.42f, 0f), new Vector3(0.20f, 0.22f, 0.84f), 0.05f);
                p.Rod(fab, new Vector3(x + side * 0.04f, 0.56f, -0.33f), new Vector3(x + side * 0.04f, 0.56f, 0.40f), 0.100f);
            }
            // Deep back spanning between the arms, recessed into them.
            p.BevelBox(fab, new Vector3(0f, 0.58f, -0.36f), new Vector3(0.56f, 0.56f, 0.18f), 0.07f);
            // These two angled blocks turn 35 degrees inward to close the corners between the back
            // and the arms.
            foreach (float side in new[] { -1f, 1f })
                p.BevelBox(fab, new Vector3(side * 0.27f, 0.56f, -0.31f), new Vector3(0.24f, 0.50f, 0.17f), 0.070f, Quaternion.Euler(0f, side * -35f, 0f));
            // Loose seat cushion with welt seam.
            p.BevelBox(fab, new Vector3(0f, 0.43f, 0.07f), new Vector3(0.56f, 0.17f, 0.68f), 0.06f);
            Welt(p, fab, new Vector3(0f, 0.43f, 0.07f), new Vector3(0.56f, 0.17f, 0.68f));
            p.BevelBox(fab, new Vector3(0f, 0.70f, -0.20f), new Vector3(0.5f, 0.36f, 0.16f), 0.08f, Quaternion.Euler(-12f, 0f, 0f));
            // The optional pillow is placed off-centre and rotated so it sits casually against the
            // back cushion.
            if (ctx.Chance(0.4f))
                p.BevelBox(ctx.Pick(Accents), new Vector3(0.05f, 0.66f, -0.09f), new Vector3(0.36f, 0.34f, 0.12f), 0.07f, Quaternion.Euler(-20f, 10f, 6f));
            p.Collide(new Vector3(0f, 0.43f, 0f), new Vector3(0.98f, 0.86f, 0.90f));
            return p;
        }

        static FurniturePiece Wingback(TileBuildContext ctx, string fab)
        {
            var p = new FurniturePiece("home_armchair");
            // Splayed walnut feet.
            foreach (float sx in new[] { -1f, 1f })
            {
                var top = new Vector3(sx * 0.34f, 0.20f, 0.32f);
                // Each front foot is built from two rods, kinked outward and forward. The second
                // rod ends back under the top point, a little behind it, so the foot reads as
                // splayed.
                var bot = top + new Vector3(sx * 0.01f, -0.12f, 0.02f);
                p.Rod(Walnut, top, bot, 0.022f, 8);
                p.Rod(Walnut, bot, new Vector3(top.x, 0f, top.z - 0.01f), 0.016f, 8);
                // The back feet are single rods that angle outward and back toward the floor.
                p.Rod(Walnut, new Vector3(sx * 0.34f, 0.20f, -0.32f), new Vector3(sx * 0.35f, 0f, -0.37f), 0.018f, 8);
            }
            p.BevelBox(fab, new Vector3(0f, 0.28f, 0f), new Vector3(0.84f, 0.16f, 0.84f), 0.025f);
            p.BevelBox(fab, new Vector3(0f, 0.42f, 0.04f), new Vector3(0.64f, 0.14f, 0.70f), 0.05f);
            Welt(p, fab, new Vector3(0f, 0.42f, 0.04f), new Vector3(0.64f, 0.14f, 0.70f));
            // Tall back tilted back, taller than its outer wings.
            Quaternion lean = Quaternion.Euler(-7f, 0f, 0f);
            p.BevelBox(fab, new Vector3(0f, 0.82f, -0.35f), new Vector3(0.80f, 0.90f, 0.13f), 0.04f, lean);
            // Shaped wings flaring out and forward.
            foreach (float side in new[] { -1f, 1f })
            {
                p.BevelBox(fab, new Vector3(side * 0.37f, 0.90f, -0.22f), new Vector3(0.09f, 0.50f, 0.30f), 0.035f, Quaternion.Euler(-4f, side * 14f, 0f));
                p.BevelBox(fab, new Vector3(side * 0.36f, 0.5f, 0.06f), new Vector3(0.12f, 0.26f, 0.64f), 0.030f);
                // Padded outer roll.
                p.Rod(fab, new Vector3(side * 0.37f, 0.64f, -0.2f), new Vector3(side * 0.37f, 0.64f, 0.4f), 0.060f, 12);
            }
            // Back cushion leaning with the back.
            p.BevelBox(fab, new Vector3(0f, 0.75f, -0.25f), new Vector3(0.60f, 0.46f, 0.12f), 0.06f, lean);
            // The tall box reaches 1.1 to cover the wings. Its width of 0.84 matches the base.
            p.Collide(new Vector3(0f, 0.55f, 0f), new Vector3(0.84f, 1.1f, 0.84f));
            return p;
        }
    }
}
