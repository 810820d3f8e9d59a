using UnityEngine;
using UnityEngine.AI;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;
using System.Linq;
using System;
using BepInEx;
using BepInEx.Configuration;
using LethalLevelLoader;

namespace BackroomsLevel0
{
    internal static class LoungePieces
    {
        // 02. The Lounge — living-set seating & low tables.

        // ================================================================ SOFA

        public static FurniturePiece Couch(TileBuildContext ctx)
        {
            // The two-argument form gives a 2.0 m, three-seat couch.
            return Couch(ctx, 2.0f, 3);
        }

        public static FurniturePiece LivingSet(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("living_set");
            p.BevelBox("home_rug", new Vector3(0f, 0.006f, 0f), new Vector3(3.42f, 0.012f, 2.62f), 0.008f);
            foreach (float s in new float[] { -1f, 1f })
            {
                // The border strips sit 0.045 m outside the rug on each side (2.71 / 2 against
                // 2.62 / 2), framing it; changing the rug size needs these offsets changed with
                // it.
                p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.007f, s * 2.71f / 2f), new Vector3(3.6f, 0.014f, 0.09f), 0.008f);
                // The X strips are 3.6 m long, the rug width plus both border widths, so the
                // strips meet at the corners.
                p.BevelBox("furn_fabric_warm", new Vector3(s * 3.51f / 2f, 0.007f, 0f), new Vector3(0.09f, 0.014f, 2.62f), 0.008f);
            }
            // Outside the Home wing the lounge's own couch and armchairs are used; coffee table
            // and lamps are shared either way.
            bool home = ctx.Biome.Id == "HOME"; // the Home wing uses its own seating
            // A 2.9 m four-seat couch: with the cushion formula in Couch each cushion is (2.9 -
            // 0.40 - 0.05) / 4, about 0.61 m wide.
            p.Merge(home ? HomeSeating.Couch(ctx, 2.9f, 4) : Couch(ctx, 2.9f, 4), new Vector3(0f, 0f, -0.9f), 0f);
            p.Merge(CoffeeTable(ctx), new Vector3(0f, 0f, 0.4f), 0f);
            // The armchairs face inward toward the table, turned +90 and -90 degrees at either
            // end.
            p.Merge(home ? HomeSeating.Armchair(ctx) : Armchair(ctx), new Vector3(-1.5f, 0f, 0.5f), 90f);
            p.Merge(home ? HomeSeating.Armchair(ctx) : Armchair(ctx), new Vector3(1.5f, 0f, 0.5f), -90f);
            p.Merge(FloorLamp(ctx), new Vector3(-1.72f, 0f, -1.0f), 0f);
            p.Merge(FloorLamp(ctx), new Vector3(1.72f, 0f, -1.0f), 0f);
            return p;
        }

        public static FurniturePiece FireSet(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("fire_set");
            p.BevelBox("home_rug", new Vector3(0f, 0.006f, 0f), new Vector3(3.22f, 0.012f, 2.42f), 0.008f);
            foreach (float s in new float[] { -1f, 1f })
            {
                // Same border rule as the living set, 0.045 m outside a smaller 3.22 x 2.42 rug.
                p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.007f, s * 2.51f / 2f), new Vector3(3.40f, 0.014f, 0.09f), 0.008f);
                p.BevelBox("furn_fabric_warm", new Vector3(s * 3.31f / 2f, 0.007f, 0f), new Vector3(0.09f, 0.014f, 2.42f), 0.008f);
            }
            // The sectional always comes from this class; only the recliner swaps for the Home
            // wing.
            p.Merge(ModernSectional(ctx), new Vector3(0f, 0f, -0.85f), 0f);
            p.Merge(CoffeeTable(ctx), new Vector3(0.15f, 0f, 0.35f), 0f);
            p.Merge(ctx.Biome.Id == "HOME"
                ? HomeSeating.Recliner(ctx, true) : Recliner(ctx), new Vector3(1.60f, 0f, 0.30f), -90f);
            p.Merge(FloorLamp(ctx), new Vector3(1.75f, 0f, -1.0f), 0f);
            return p;
        }

        // An L-shaped modern sectional: a 2.9 m three-seater bar along the back
        // and a 1.65 m arm running forward from its -X end. Beveled seat and
        // back cushions, short metal legs, mustard + cream accent pillows.
        // One box collider per run.
        public static FurniturePiece ModernSectional(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("modern_sectional");

            // geometry (piece-local)
            float sx0 = -1.45f, sx1 = 1.45f;       // back bar X span   (2.9 m)
            float sz0 = -0.475f, sz1 = 0.475f;     // back bar Z span   (0.95 m deep)
            // The arm is as wide as the bar is deep, 0.95 m, so the L has equal limb widths; ex0 =
            // -0.5.
            float ex0 = sx0 + 0.95f;               // arm inner X
            // The arm starts at the bar's back edge (sz0) and runs 0.95 m of bar depth plus 1.65 m
            // forward, so its far end sits at z = 2.125.
            float ez1 = sz0 + 0.95f + 1.65f;       // arm far end Z

            // back-cushion row placed on an incline
            void BackCushion(Vector3 pos, float width, float yaw)
            {
                // Each strip is offset along the tilted local X and tilted by the same rotation,
                // so the row leans back 12 degrees as a unit rather than each strip pivoting
                // alone.
                Quaternion rq = Quaternion.Euler(-12f, yaw, 0f);
                // Cushion count is the width over 0.14 m rounded, never fewer than three, so a
                // narrow row still splits; the bar rows at about 0.62 m give 4 strips, the 0.65 m
                // arm row gives 5.
                int n = Mathf.Max(3, Mathf.RoundToInt(width / 0.14f));
                float step = width / n;
                for (int k = 0; k < n; k++)
                {
                    p.BevelBox("furn_fabric_charcoal",
                        pos + rq * new Vector3(-width / 2f + step * (k + 0.5f), 0f, 0f),
                        new Vector3(step - 0.006f, 0.40f, 0.15f), 0.05f, rq);
                }
            }

            // ---- base: two flat-topped plinths ----
            p.BevelBox("furn_fabric_charcoal", new Vector3(0f, 0.21f, 0f),
                new Vector3(sx1 - sx0, 0.20f, sz1 - sz0), 0.012f);
            // The arm plinth covers only the part in front of the bar (sz1 to ez1, 1.65 m), so the
            // two plinths meet edge to edge instead of overlapping.
            p.BevelBox("furn_fabric_charcoal", new Vector3((sx0 + ex0) / 2f, 0.21f, (sz1 + ez1) / 2f),
                new Vector3(ex0 - sx0, 0.20f, ez1 - sz1), 0.012f);

            // legs at the corners + mid-back
            foreach (Vector3 leg in new Vector3[] {
                new Vector3(sx1 - 0.08f, 0f, sz0 + 0.08f), new Vector3(sx1 - 0.08f, 0f, sz1 - 0.08f),
                new Vector3(sx0 + 0.08f, 0f, sz0 + 0.08f), new Vector3(sx0 + 0.08f, 0f, ez1 - 0.08f),
                new Vector3(ex0 - 0.08f, 0f, ez1 - 0.08f), new Vector3(0f, 0f, sz0 + 0.08f) })
                p.Rod("furn_metal_black", leg, leg + Vector3.up * 0.11f, 0.014f, 8, true);

            float seatY = 0.46f;                   // seat-deck top
            // end panel at the open +X end of the bar
            p.BevelBox("furn_fabric_charcoal", new Vector3(sx1 - 0.06f, 0.40f, 0f),
                new Vector3(0.12f, 0.56f, sz1 - sz0), 0.012f);
            // back ribbon along the bar and side panel along the arm
            p.BevelBox("furn_fabric_charcoal", new Vector3(0f, 0.47f, sz0 + 0.08f), new Vector3(sx1 - sx0, 0.50f, 0.16f), 0.012f);
            // The side panel runs from the bar's back edge to the arm's far end, the full 2.6 m,
            // so it also closes the -X end of the bar.
            p.BevelBox("furn_fabric_charcoal", new Vector3(sx0 + 0.08f, 0.47f, (sz0 + ez1) / 2f), new Vector3(0.16f, 0.50f, ez1 - sz0), 0.012f);

            // ---- seat cushions on the base deck ----
            float bayW = (sx1 - 0.12f - ex0 - 0.02f) / 3f; // 3 bar cushions
            // The bar cushions span from the arm's inner edge to just inside the +X end panel;
            // with ex0 = -0.5 each bay is (1.33 - 0.5 - 0.02) / 3 = 0.6 m wide.
            for (int k = 0; k < 3; k++)
            {
                // The 5 mm step added per cushion leaves a visible seam between neighbours; this
                // formula is repeated for the back cushions below and the two must stay in step.
                float cx = ex0 + 0.01f + bayW / 2f + k * (bayW + 0.005f);
                p.BevelBox("furn_fabric_charcoal", new Vector3(cx, seatY - 0.075f, 0.06f),
                    new Vector3(bayW, 0.15f, sz1 - sz0 - 0.18f), 0.03f);
            }
            // one full-size arm seat cushion
            p.BevelBox("furn_fabric_charcoal", new Vector3((sx0 + 0.16f + ex0) / 2f + 0.005f, seatY - 0.075f, (sz0 + 0.16f + ez1) / 2f),
                new Vector3(ex0 - sx0 - 0.17f, 0.15f, ez1 - sz0 - 0.17f), 0.03f);

            // ---- back cushions on the inclined rear rows + the arm row ----
            for (int k = 0; k < 3; k++)
            {
                // Same centres as the seat cushions above, so each back cushion sits over its
                // seat.
                float cx = ex0 + 0.01f + bayW / 2f + k * (bayW + 0.005f);
                BackCushion(new Vector3(cx, seatY + 0.18f, sz0 + 0.22f), bayW - 0.02f, 0f);
            }
            // The arm's back row is turned 90 degrees to lean against the side panel along -X.
            BackCushion(new Vector3(sx0 + 0.24f, seatY + 0.18f, (sz0 + 0.16f + ex0 - sx0 + sz0) / 2f + 0.10f), 0.65f, 90f);

            // ---- accent pillows ----
            p.BevelBox("furn_cloth_mustard", new Vector3(sx1 - 0.36f, seatY + 0.17f, sz0 + 0.36f),
                new Vector3(0.42f, 0.38f, 0.12f), 0.06f, Quaternion.Euler(-18f, -14f, 4f));
            // Pillow rotations are fixed, so every sectional looks the same; only the couch draws
            // random tilts.
            p.BevelBox("furn_cloth_cream", new Vector3(sx0 + 0.42f, seatY + 0.16f, sz0 + 0.42f),
                new Vector3(0.40f, 0.36f, 0.12f), 0.06f, Quaternion.Euler(-16f, 40f, -5f));

            // ---- collision: one box for the bar, one for the arm run ----
            p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(sx1 - sx0, 0.84f, sz1 - sz0), 0f);
            // The arm collider is lower than the bar's (0.60 m against 0.84 m) because that run
            // has no backrest, and it starts at sz1 so the two boxes do not overlap.
            p.Collide(new Vector3((sx0 + ex0) / 2f, 0.30f, (sz1 + ez1) / 2f), new Vector3(ex0 - sx0, 0.60f, ez1 - sz1), 0f);

            return p;
        }

        // A padded recliner shown reclined: chunky arms, a tilted back with a head
        // pillow, and the footrest extended on its metal linkage. A side lever on
        // the right. One body collider + one footrest collider.
        public static FurniturePiece Recliner(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("recliner");

            // seat base
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.20f, -0.05f), new Vector3(0.690f, 0.32f, 0.78f), 0.04f);
            // padded arms with a softer top pad
            foreach (float x in new float[] { -0.365f, 0.365f })
            {
                p.BevelBox("furn_fabric_warm", new Vector3(x, 0.32f, -0.03f), new Vector3(0.22f, 0.50f, 0.84f), 0.07f);
                p.BevelBox("furn_fabric", new Vector3(x, 0.60f, -0.03f), new Vector3(0.20f, 0.08f, 0.78f), 0.035f);
            }
            // seat cushion
            p.BevelBox("furn_fabric", new Vector3(0f, 0.44f, 0.04f), new Vector3(0.510f, 0.16f, 0.640f), 0.06f);
            // metal plinth
            p.BevelBox("furn_metal_black", new Vector3(0f, 0.025f, -0.05f), new Vector3(0.61f, 0.05f, 0.70f), 0.006f);

            // reclined back + head pillow
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.72f, -0.36f), new Vector3(0.55f, 0.72f, 0.20f), 0.07f,
                Quaternion.Euler(-24f, 0f, 0f));
            p.BevelBox("furn_fabric", new Vector3(0f, 0.98f, -0.47f), new Vector3(0.49f, 0.18f, 0.16f), 0.06f,
                Quaternion.Euler(-24f, 0f, 0f));

            // extended footrest on its linkage
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.36f, 0.60f), new Vector3(0.49f, 0.12f, 0.36f), 0.05f,
                Quaternion.Euler(8f, 0f, 0f));
            foreach (float x in new float[] { -0.2f, 0.2f })
                p.Rod("furn_metal", new Vector3(x, 0.16f, 0.32f), new Vector3(x, 0.32f, 0.56f), 0.012f, 8, true);

            // side lever
            p.Rod("furn_wood", new Vector3(0.48f, 0.30f, 0.12f), new Vector3(0.505f, 0.42f, 0.20f), 0.014f, 8, true);

            // The body collider is wider than the seat and arms (0.95 m) to take in the side lever
            // at x = 0.505.
            p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(0.95f, 0.84f, 0.90f), 0f);
            // The second box covers the extended footrest, which sits beyond the body collider's
            // front face at z = 0.45.
            p.Collide(new Vector3(0f, 0.20f, 0.60f), new Vector3(0.49f, 0.40f, 0.36f), 0f);
            return p;
        }



        // Long 3-4 seat sofa. Base ~2.0 wide x 0.84 deep; one fabric box collider.
        public static FurniturePiece Couch(TileBuildContext ctx, float w, int seats)
        {
            FurniturePiece p = new FurniturePiece("couch");

            // four turned legs at the corners
            foreach (float sx in new float[] { -1f, 1f })
                foreach (float sz in new float[] { -1f, 1f })
                    p.Lathe("furn_wood", new Vector3(sx * (w / 2f - 0.11f), 0f, sz * 0.33f),
                        new[] { new Vector2(0.025f, 0f), new Vector2(0.033f, 0.025f),
                                new Vector2(0.034f, 0.050f), new Vector2(0.028f, 0.070f) }, 10, 0f);

            // seat deck – raised slab (leg tops at 0.07)
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.22f, 0f),
                new Vector3(w - 0.30f, 0.30f, 0.84f), 0.030f);
            // recessed base wrap just inside the legs
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.09f, 0.428f), new Vector3(w - 0.32f, 0.04f, 0.02f), 0.008f);

            // padded arms: a low chunky block + a rounded roll on each end
            foreach (float side in new float[] { -1f, 1f })
            {
                float ax = side * (w / 2f - 0.10f);
                p.BevelBox("furn_fabric_warm", new Vector3(ax, 0.34f, -0.02f), new Vector3(0.20f, 0.54f, 0.84f), 0.05f);
                p.Rod("furn_fabric_warm", new Vector3(ax + side * 0.01f, 0.60f, -0.32f), new Vector3(ax + side * 0.01f, 0.60f, 0.42f), 0.10f, 14, true);
            }

            // deep backrest
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.48f, -0.34f), new Vector3(w - 0.38f, 0.66f, 0.20f), 0.05f);

            // individual seat cushions with back cushions leaning into the back
            float cw = (w - 0.40f - 0.01f * (seats + 1)) / seats;
            for (int i = 0; i < seats; i++)
            {
                // Centres start at the inner face of the left arm plus one gap, then step one
                // cushion width plus gap each.
                float x = -w / 2f + 0.20f + 0.01f + cw / 2f + i * (cw + 0.01f);
                Vector3 basePos = new Vector3(x, 0.44f, 0.08f);
                p.BevelBox("furn_fabric", basePos, new Vector3(cw, 0.14f, 0.62f), 0.045f);
                // Back cushions draw small random tilts from the build context, so each couch's
                // roll order changes the look; the number of draws here depends on seats.
                p.BevelBox("furn_fabric", new Vector3(x, 0.71f, -0.20f), new Vector3(cw - 0.01f, 0.40f, 0.17f), 0.07f,
                    Quaternion.Euler(-10f + ctx.Range(-2f, 2f), 0f, ctx.Range(-2f, 2f)));
            }

            // sometimes a loose accent pillow at one end
            if (ctx.Chance(0.4f))
                p.BevelBox("furn_fabric_warm", new Vector3(w / 2f - 0.38f, 0.62f, -0.05f), new Vector3(0.36f, 0.32f, 0.12f), 0.06f,
                    Quaternion.Euler(-20f, -15f, 0f));

            // single collider: base + arms
            p.Collide(new Vector3(0f, 0.43f, 0f), new Vector3(w, 0.86f, 0.88f), 0f);

            return p;
        }

        // One-person armchair: shallower and lower than the couch. 0.88 wide, 0.86 deep;
        // one collider.
        public static FurniturePiece Armchair(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("armchair");

            foreach (float sx in new float[] { -1f, 1f })
                foreach (float sz in new float[] { -1f, 1f })
                    p.Lathe("furn_wood", new Vector3(sx * 0.34f, 0f, sz * 0.33f),
                        new[] { new Vector2(0.022f, 0f), new Vector2(0.030f, 0.025f),
                                new Vector2(0.031f, 0.050f), new Vector2(0.026f, 0.070f) }, 10, 0f);

            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.22f, 0f), new Vector3(0.64f, 0.30f, 0.82f), 0.030f);

            // padded arms topped with a rolled cushion
            foreach (float side in new float[] { -1f, 1f })
            {
                float ax = side * 0.36f;
                p.BevelBox("furn_fabric_warm", new Vector3(ax, 0.33f, -0.01f), new Vector3(0.16f, 0.52f, 0.840f), 0.045f);
                p.Rod("furn_fabric_warm", new Vector3(ax + side * 0.01f, 0.58f, -0.33f), new Vector3(ax + side * 0.01f, 0.58f, 0.41f), 0.085f, 14, true);
            }

            // back rest
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.46f, -0.350f), new Vector3(0.58f, 0.62f, 0.16f), 0.050f);
            // seat cushion
            Vector3 sc = new Vector3(0f, 0.44f, 0.05f);
            p.BevelBox("furn_fabric", sc, new Vector3(0.540f, 0.14f, 0.60f), 0.045f);
            // back cushion, leaned back into the backrest
            p.BevelBox("furn_fabric", new Vector3(0f, 0.69f, -0.22f), new Vector3(0.53f, 0.36f, 0.16f), 0.070f,
                Quaternion.Euler(-10f, 0f, 0f));

            p.Collide(new Vector3(0f, 0.40f, 0f), new Vector3(0.88f, 0.80f, 0.86f), 0f);
            return p;
        }

        // Low coffee table, 1.0 wide x 0.6 deep x 0.4 high: a planked top with
        // end rails, apron and square legs, a slatted lower shelf, and a book
        // plus a mug on a coaster on top. One box collider.
        public static FurniturePiece CoffeeTable(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("coffee_table");

            // planked top with end rails
            p.BevelBox("furn_wood", new Vector3(0f, 0.386f, -0.200f), new Vector3(0.880f, 0.028f, 0.197f), 0.004f);
            p.BevelBox("furn_wood", new Vector3(0f, 0.386f, -0.000f), new Vector3(0.880f, 0.028f, 0.197f), 0.004f);
            p.BevelBox("furn_wood", new Vector3(0f, 0.386f, 0.200f), new Vector3(0.880f, 0.028f, 0.197f), 0.004f);
            foreach (float s in new float[] { -1f, 1f })
                p.BevelBox("furn_wood", new Vector3(s * 0.470f, 0.385f, 0f), new Vector3(0.060f, 0.030f, 0.600f), 0.006f);
            // top under-band
            p.BevelBox("furn_wood", new Vector3(0f, 0.365f, 0f), new Vector3(0.980f, 0.014f, 0.58f), 0.003f);
            Kit.Apron(p, "furn_wood", 0.94f, 0.54f, 0.358f, 0.070f, 0.030f, 0.02f);
            Kit.SquareLegs(p, "furn_wood", 0.96f, 0.56f, 0.358f, 0.050f, 0f);

            // slatted lower shelf on two rails
            for (int i = 0; i < 4; i++)
                p.BevelBox("furn_wood", new Vector3(0f, 0.10f, -0.18f + i * 0.12f),
                    new Vector3(0.86f, 0.018f, 0.09f), 0.004f);
            foreach (float zz in new float[] { -1f, 1f }) p.BevelBox("furn_wood", new Vector3(0f, 0.08f, zz * 0.25f), new Vector3(0.90f, 0.030f, 0.030f), 0.004f);

            // a book lying on the top
            float bookYaw = ctx.Range(-10f, 10f);
            p.BevelBox("furn_paper", new Vector3(-0.200f, 0.404f, 0.05f), new Vector3(0.22f, 0.008f, 0.30f), 0.002f, Quaternion.Euler(0f, bookYaw, 0f));
            p.BevelBox("furn_cloth_red", new Vector3(-0.200f, 0.409f, 0.05f), new Vector3(0.215f, 0.002f, 0.295f), 0.001f, Quaternion.Euler(0f, bookYaw, 0f));

            // mug on a coaster
            p.Cylinder("old_wood_dark", new Vector3(0.280f, 0.400f, -0.120f), 0.050f, 0.006f, 12, true, false);
            p.Lathe("furn_plastic", new Vector3(0.280f, 0.406f, -0.120f), new[] {
                new Vector2(0.034f,0.000f), new Vector2(0.040f,0.008f), new Vector2(0.042f,0.095f) }, 14, 0.005f);
            p.Sweep("furn_plastic", new Vector3[] { new Vector3(0.320f, 0.480f, -0.120f),
                new Vector3(0.355f, 0.475f, -0.120f), new Vector3(0.360f, 0.445f, -0.120f),
                new Vector3(0.320f, 0.430f, -0.120f) }, 0.007f, 6, true);

            // The collider matches the stated 1.0 x 0.6 x 0.4 footprint, so the table top is the
            // box's upper face at 0.40.
            p.Collide(new Vector3(0, 0.20f, 0), new Vector3(1.0f, 0.40f, 0.60f), 0f);
            // The item spot sits on the top surface at y = 0.40, clear of the book on the -X side.
            p.AddSpot(new Vector3(0.25f, 0.40f, 0.15f), ScrapKind.Tabletop);
            return p;
        }

        // A long, low lounge coffee table: 1.45 x 0.72 dark-wood top and shelf on
        // slim blackened-steel legs with stretchers, a slatted undershelf holding
        // a book, a turned trim canister and a small key on top. One box collider.
        public static FurniturePiece LoungeCoffeeTable(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("lounge_coffee_table");

            p.BevelBox("old_wood_dark", new Vector3(0f, 0.395f, 0f), new Vector3(1.45f, 0.050f, 0.72f), 0.020f); // panel top
            p.BevelBox("old_wood_dark", new Vector3(0f, 0.355f, 0f), new Vector3(1.37f, 0.030f, 0.64f), 0.008f); // under-panel
            // legs and stretchers at each end
            foreach (float x in new float[] { -1f, 1f })
            {
                float cx = x * 0.625f;
                foreach (float z in new float[] { -1f, 1f })
                    p.BevelBox("furn_metal_black", new Vector3(cx, 0.17f, z * 0.29f), new Vector3(0.035f, 0.34f, 0.035f), 0.006f);
                p.BevelBox("furn_metal_black", new Vector3(cx, 0.015f, 0f), new Vector3(0.040f, 0.030f, 0.62f), 0.006f);
                p.BevelBox("furn_metal_black", new Vector3(cx, 0.325f, 0f), new Vector3(0.040f, 0.030f, 0.62f), 0.006f);
            }
            for (int k = 0; k < 6; k++) // six undershelf slats
                p.BevelBox("old_wood_dark", new Vector3(0f, 0.12f, -0.24f + k * (0.48f / 5f)), new Vector3(1.19f, 0.020f, 0.070f), 0.008f);
            // a book on the undershelf
            p.BevelBox("furn_paper", new Vector3(-0.30f, 0.145f, 0.02f), new Vector3(0.30f, 0.030f, 0.22f), 0.008f, Quaternion.Euler(0f, 8f, 0f));
            p.BevelBox("furn_cloth_red", new Vector3(-0.29f, 0.165f, 0.03f), new Vector3(0.28f, 0.010f, 0.21f), 0.008f, Quaternion.Euler(0f, -5f, 0f));
            // turned canister with a lid
            p.Lathe("home_trim", new Vector3(0.40f, 0.42f, 0.12f), new[] {
                new Vector2(0.040f, 0f), new Vector2(0.045f, 0.010f),
                new Vector2(0.046f, 0.100f) }, 16, 0.005f);
            p.Cylinder("old_wood_dark", new Vector3(0.40f, 0.495f, 0.12f), 0.040f, 0.005f, 12, true, false);

            p.BevelBox("furn_metal_black", new Vector3(-0.05f, 0.432f, -0.150f), new Vector3(0.05f, 0.024f, 0.18f), 0.008f, Quaternion.Euler(0f, 20f, 0f)); // small key on the top

            p.Collide(new Vector3(0f, 0.21f, 0f), new Vector3(1.45f, 0.42f, 0.72f), 0f);
            // Spot at the top's upper face, 0.42 m, away from the book and canister.
            p.AddSpot(new Vector3(0.200f, 0.42f, -0.1f), ScrapKind.Tabletop);
            return p;
        }

        // A floor lamp: weighted foot, two-part pole with a collar, a harp
        // carrying a bulb and a fabric shade, and a small finial on top.
        public static FurniturePiece FloorLamp(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("floor_lamp");

            // weighted foot, lower pole, collar, upper pole, socket
            p.Lathe("furn_metal", Vector3.zero, new[] {
                new Vector2(0.180f, 0.000f), new Vector2(0.182f, 0.012f),
                new Vector2(0.170f, 0.026f), new Vector2(0.110f, 0.040f),
                new Vector2(0.060f, 0.048f), new Vector2(0.050f, 0.060f),
                new Vector2(0.030f, 0.070f), new Vector2(0.016f, 0.080f) }, 24, 0f);
            p.Rod("furn_metal", new Vector3(0f, 0.07f, 0f), new Vector3(0f, 0.80f, 0f), 0.014f, 10, true);
            p.Lathe("furn_metal", new Vector3(0f, 0.78f, 0f), new[] {
                new Vector2(0.016f, 0.000f), new Vector2(0.024f, 0.012f),
                new Vector2(0.024f, 0.040f), new Vector2(0.014f, 0.055f) }, 12, 0f);
            p.Rod("furn_metal", new Vector3(0f, 0.83f, 0f), new Vector3(0f, 1.50f, 0f), 0.012f, 10, true);
            p.Lathe("furn_metal", new Vector3(0f, 1.47f, 0f), new[] {
                new Vector2(0.022f, 0.000f), new Vector2(0.024f, 0.050f), new Vector2(0.018f, 0.060f) }, 12, 0f);
            // bulb
            p.Lathe("furn_paper", new Vector3(0f, 1.53f, 0f), new[] {
                new Vector2(0.016f, 0.000f), new Vector2(0.035f, 0.050f),
                new Vector2(0.030f, 0.090f), new Vector2(0.001f, 0.110f) }, 12, 0f);
            // harp
            foreach (float s in new float[] { -1f, 1f })
                p.Rod("furn_metal", new Vector3(s * 0.020f, 1.50f, 0f), new Vector3(s * 0.050f, 1.68f, 0f), 0.004f, 6, true);
            p.Rod("furn_metal", new Vector3(-0.050f, 1.68f, 0f), new Vector3(0.050f, 1.68f, 0f), 0.004f, 6, true);
            // fabric shade
            p.Lathe("furn_fabric_warm", new Vector3(0f, 1.40f, 0f), new[] {
                new Vector2(0.222f, 0.000f), new Vector2(0.226f, 0.008f),
                new Vector2(0.222f, 0.016f), new Vector2(0.190f, 0.290f),
                new Vector2(0.194f, 0.298f), new Vector2(0.190f, 0.306f) }, 28, 0.006f);
            // finial stem and knob above the harp
            p.Rod("furn_metal", new Vector3(0f, 1.68f, 0f), new Vector3(0f, 1.72f, 0f), 0.012f, 8, true);
            p.Lathe("furn_metal", new Vector3(0f, 1.72f, 0f), new[] {
                new Vector2(0.016f, 0.000f), new Vector2(0.018f, 0.012f), new Vector2(0.001f, 0.030f) }, 10, 0f);

            // A thin base box for the foot plus a narrow pole box; the shade and harp get no
            // collision.
            p.Collide(new Vector3(0f, 0.015f, 0f), new Vector3(0.36f, 0.03f, 0.36f), 0f);
            p.Collide(new Vector3(0f, 0.80f, 0f), new Vector3(0.06f, 1.60f, 0.06f), 0f);
            return p;
        }
    }
}
