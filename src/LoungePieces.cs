/*
 * Builds procedural living-room furniture as FurniturePiece objects, each made of textured
 * primitives plus separate collider boxes, and for tables a tabletop scrap spot. The set methods
 * (LivingSet, FireSet) build single pieces and place them with Merge at a local offset and an
 * optional yaw. Random variation (cushion tilt, scatter cushions, magazines, cloth colour and
 * angle) comes from the TileBuildContext, so repeated calls can differ. The biome id "HOME" swaps
 * in HomeSeating pieces and home materials. Armchair uses a baked mesh when ModelLibrary returns
 * one and otherwise builds the chair from primitives.
 */
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    // LIVING ROOM FURNITURE (Level 0 lounges)
    // =============================================================
    // Sofas, sectional, recliner, armchairs, coffee tables, floor lamps and the complete
    // lounge sets built from them.
    internal static class LoungePieces
    {
        // The prototype sofa model is used when it is available; otherwise the generated couch.
        public static FurniturePiece Couch(TileBuildContext ctx)
            => Level0Pieces.SofaModel(ctx, "l0_sofa_blue") ?? Couch(ctx, 2.0f, 3);
        // LIVING ROOM SET
        // -------------------------------------------------------------
        // Rug with a fabric border, sofa, coffee table, two armchairs and two floor lamps.
        public static FurniturePiece LivingSet(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("living_set");
            const float w = 3.42f, h = 2.62f;
            p.Top("home_rug", new Vector3(0, 0.006f, 0), new Vector3(w, 0.012f, h));
            foreach (float s in new float[] { -1f, 1f })
            {
                // Border strips along the z edges sit at ±(h + 0.09)/2 = ±1.355, just outside the
                // rug edge at ±1.31. They are w + 0.18 = 3.60 long, so they span x −1.80..1.80 and
                // cover the corners where the x strips end.
                p.Top("furn_fabric_warm", new Vector3(0, 0.007f, s * (h + 0.09f) / 2f), new Vector3(w + 0.18f, 0.014f, 0.09f));
                // Side strips at ±(w + 0.09)/2 = ±1.755 span x 1.71..1.80 and run only the rug
                // depth h, leaving the corners to the z strips.
                p.Top("furn_fabric_warm", new Vector3(s * (w + 0.09f) / 2f, 0.007f, 0), new Vector3(0.09f, 0.014f, h));
            }
            // The Home biome uses its own seating pieces.
            bool home = ctx.Biome.Id == "HOME";
            // A 2.9 m, four-seat couch goes along the back of the set at z −0.9; the coffee table
            // sits forward of it at z 0.4.
            p.Merge(home ? HomeSeating.Couch(ctx, 2.9f, 4) : Couch(ctx, 2.9f, 4), new Vector3(0, 0, -0.9f));
            p.Merge(CoffeeTable(ctx), new Vector3(0f, 0f, 0.4f));
            // The two armchairs sit at x ±1.5 and are turned +90° and −90°, mirroring each other
            // across the set.
            p.Merge(home ? HomeSeating.Armchair(ctx) : Armchair(ctx), new Vector3(-1.5f, 0f, 0.5f), 90f);
            p.Merge(home ? HomeSeating.Armchair(ctx) : Armchair(ctx), new Vector3(1.5f, 0f, 0.5f), -90f);
            // Both lamps stand behind the armchairs (z −1 against the chairs' 0.5), near the rug's
            // x edges.
            p.Merge(FloorLamp(ctx), new Vector3(-1.72f, 0f, -1f));
            p.Merge(FloorLamp(ctx), new Vector3(1.72f, 0f, -1f));
            return p;
        }
        public static FurniturePiece FireSet(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("fire_set");
            // The rug and border follow the LivingSet pattern with literal values: the rug is 3.22
            // × 2.42, the strips sit at (2.42 + 0.09)/2 and (3.22 + 0.09)/2, and the long strips
            // are 3.22 + 0.18 = 3.40 long.
            p.Top("home_rug", new Vector3(0, 0.006f, 0), new Vector3(3.22f, 0.012f, 2.42f));
            foreach (float s in new float[] { -1f, 1f })
            {
                p.Top("furn_fabric_warm", new Vector3(0, 0.007f, s * 2.51f / 2f), new Vector3(3.4f, 0.014f, 0.09f));
                p.Top("furn_fabric_warm", new Vector3(s * 3.31f / 2f, 0.007f, 0), new Vector3(0.09f, 0.014f, 2.42f));
            }
            p.Merge(ModernSectional(ctx), new Vector3(0f, 0f, -0.85f));
            p.Merge(CoffeeTable(ctx), new Vector3(0.15f, 0f, 0.35f));
            // In the HOME biome, HomeSeating.Recliner is called with true. Either recliner goes on
            // the +x side at yaw −90°, and the set's single lamp stands behind it at x 1.75.
            p.Merge(ctx.Biome.Id == "HOME" ? HomeSeating.Recliner(ctx, true) : Recliner(ctx), new Vector3(1.6f, 0f, 0.3f), -90f);
            p.Merge(FloorLamp(ctx), new Vector3(1.75f, 0f, -1f));
            return p;
        }
        // 🛋  MODERN SECTIONAL: L-shaped sofa in dark charcoal upholstery. A long segment
        //    (2.90 x 0.95 m) and a short segment (0.95 x 1.65 m) on short black metal legs,
        //    padded arm and back walls, seat cushions, leaning back cushions and two scatter
        //    cushions. One collider box per segment.
        public static FurniturePiece ModernSectional(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("modern_sectional");
            // Back cushions lean back by 12°.
            void BackCushion(Vector3 cen, float width, float yaw)
            {
                // Unity's Euler order applies the −12° pitch before the yaw, so one helper builds
                // cushions for both segments: yaw 0 for the long run and 90 for the short leg.
                Quaternion back = Quaternion.Euler(-12f, yaw, 0f);
                p.SoftBox("home_sofa_charcoal", cen, new Vector3(width, 0.40f, 0.17f), 0.075f, back);
            }

            // --- local coordinates
            float xo = -1.45f, xi = 1.45f;       // outer x edges of the long segment
            float zoLong = -0.475f, ziLong = 0.475f; // z edges of the long segment
            // xiShort = −1.45 + 0.95 = −0.50 and ziShort = −0.475 + 2.60 = 2.125. The short
            // segment therefore spans x −1.45..−0.50 and z 0.475..2.125, and it joins the long
            // segment at its −x end.
            float xiShort = xo + 0.95f, ziShort = zoLong + 0.95f + 1.65f; // inner x edge / far z end of the short segment

            // --- bases with soft corners
            p.SoftBox("home_sofa_charcoal", new Vector3(0f, 0.21f, 0f), new Vector3(2.90f, 0.20f, 0.95f), 0.050f);
            // Its centre (−0.975, 1.30) is the midpoint of the short segment's x and z ranges, so
            // it meets the long base exactly at z 0.475.
            p.SoftBox("home_sofa_charcoal", new Vector3((xo + xiShort) / 2f, 0.21f, (ziLong + ziShort) / 2f),
                new Vector3(0.95f, 0.20f, 1.65f), 0.050f);
            // --- short metal legs
            foreach (Vector3 a in new[] { new Vector3(xi - 0.08f, 0f, zoLong + 0.08f),
                    new Vector3(xi - 0.08f, 0f, ziLong - 0.08f), new Vector3(xo + 0.08f, 0f, zoLong + 0.08f),
                    new Vector3(xo + 0.08f, 0f, ziShort - 0.08f), new Vector3(xiShort - 0.08f, 0f, ziShort - 0.08f),
                    new Vector3(0f, 0f, zoLong + 0.08f) })
                p.Rod("furn_metal_black", a, a + Vector3.up * 0.11f, 0.014f, 8);
            // --- arm and back walls
            float scTop = 0.46f;     // base height for the back and scatter cushions
            // The only padded arm is at the +x end. The −x end is closed by the side back wall
            // along the short leg.
            p.SoftBox("home_sofa_charcoal", new Vector3(xi - 0.06f, 0.40f, 0f),
                new Vector3(0.12f, 0.56f, 0.95f), 0.050f);
            // The back wall runs the full 2.90 m along the outer z edge of the long segment.
            p.SoftBox("home_sofa_charcoal", new Vector3(0f, 0.47f, zoLong + 0.08f),
                new Vector3(2.90f, 0.50f, 0.16f), 0.050f);
            // The side wall spans z from zoLong to ziShort, 2.6 m long, centred at z 0.825, and so
            // runs behind both segments.
            p.SoftBox("home_sofa_charcoal", new Vector3(xo + 0.08f, 0.47f, (zoLong + ziShort) / 2f),
                new Vector3(0.16f, 0.50f, ziShort - zoLong), 0.050f);
            // --- seat cushions
            float seg = (xi - 0.12f - xiShort - 0.02f) / 3f;
            for (int i = 0; i < 3; i++)
                p.SoftBox("home_sofa_charcoal",
                    new Vector3(xiShort + 0.01f + seg / 2f + i * (seg + 0.005f), 0.385f, 0.06f),
                    new Vector3(seg, 0.15f, 0.77f), 0.060f);
            // A single large cushion fills the short leg and the corner. It is xiShort − xo − 0.17
            // = 0.78 wide and 2.43 deep, centred near (−0.89, 0.905), inside the two back walls.
            p.SoftBox("home_sofa_charcoal", new Vector3((xo + 0.16f + xiShort) / 2f + 0.005f, 0.385f, (zoLong + 0.16f + ziShort) / 2f),
                new Vector3(xiShort - xo - 0.17f, 0.15f, ziShort - zoLong - 0.17f), 0.060f);
            // --- back cushions (back wedge)
            for (int i = 0; i < 3; i++)
                BackCushion(new Vector3(xiShort + 0.01f + seg / 2f + i * (seg + 0.005f), scTop + 0.18f,
                    zoLong + 0.22f), seg - 0.02f, 0f);
            // The short leg gets a single 0.65-wide back cushion. Its z works out to (−0.315 +
            // 0.475)/2 + 0.1 = 0.18 and its x to −1.21, against the side wall.
            BackCushion(new Vector3(xo + 0.24f, scTop + 0.18f, (zoLong + 0.16f + xiShort - xo + zoLong) / 2f + 0.1f),
                0.65f, 90f);
            // The two scatter cushions use fixed tilts rather than random ones, so every sectional
            // looks the same.
            p.SoftBox("furn_cloth_mustard", new Vector3(xi - 0.36f, scTop + 0.17f, zoLong + 0.36f),
                new Vector3(0.42f, 0.38f, 0.12f), 0.06f, Quaternion.Euler(-18f, -14f, 4f));
            p.SoftBox("furn_cloth_cream", new Vector3(xo + 0.42f, scTop + 0.16f, zoLong + 0.42f),
                new Vector3(0.40f, 0.36f, 0.12f), 0.06f, Quaternion.Euler(-16f, 40f, -5f));
            // --- one collider per segment
            p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(2.90f, 0.84f, 0.95f));
            // The short-segment collider matches its base footprint but is only 0.60 high, lower
            // than the 0.84 m collider of the long segment.
            p.Collide(new Vector3((xo + xiShort) / 2f, 0.30f, (ziLong + ziShort) / 2f),
                new Vector3(0.95f, 0.60f, 1.65f));
            return p;
        }
        public static FurniturePiece Recliner(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("recliner");
            // The seat body sits above a thin black plinth (the Top call below, 0.05 high). The
            // arm blocks at x ±0.365 extend past its 0.69 width on both sides.
            p.Soft("furn_fabric_warm", new Vector3(0, 0.20f, -0.05f), new Vector3(0.69f, 0.32f, 0.78f), 0.040f);
            foreach (float s in new float[] { -0.365f, 0.365f })
            {
                p.Soft("furn_fabric_warm", new Vector3(s, 0.32f, -0.03f), new Vector3(0.22f, 0.50f, 0.84f), 0.070f);
                // The arm pads sit on top of the arm blocks: the block tops are at 0.32 + 0.25 =
                // 0.57 and the pad centres are at 0.60.
                p.Soft("furn_fabric", new Vector3(s, 0.60f, -0.03f), new Vector3(0.20f, 0.08f, 0.78f), 0.035f);
            }
            p.Soft("furn_fabric", new Vector3(0, 0.44f, 0.04f), new Vector3(0.51f, 0.16f, 0.64f), 0.060f);
            p.Top("furn_metal_black", new Vector3(0, 0.025f, -0.05f), new Vector3(0.61f, 0.05f, 0.70f), 0.006f);
            // The backrest and headrest share the same −24° pitch, so the headrest stays in line
            // with the back.
            p.Soft("furn_fabric_warm", new Vector3(0, 0.72f, -0.36f), new Vector3(0.55f, 0.72f, 0.20f), 0.070f,
                Quaternion.Euler(-24f, 0f, 0f));
            p.Soft("furn_fabric", new Vector3(0, 0.98f, -0.47f), new Vector3(0.49f, 0.18f, 0.16f), 0.060f,
                Quaternion.Euler(-24f, 0f, 0f));
            // The footrest sits forward at z 0.6, pitched 8°. The two metal rods below connect it
            // to the seat body, running from (±0.2, 0.16, 0.32) up to (±0.2, 0.32, 0.56).
            p.Soft("furn_fabric_warm", new Vector3(0, 0.36f, 0.6f), new Vector3(0.49f, 0.12f, 0.36f), 0.050f,
                Quaternion.Euler(8f, 0f, 0f));
            foreach (float s in new float[] { -0.20f, 0.20f })
                p.Rod("furn_metal", new Vector3(s, 0.16f, 0.32f), new Vector3(s, 0.32f, 0.56f), 0.012f, 8);
            // A short wooden rod sits outside the +x arm, at x 0.48 to 0.505.
            p.Rod("furn_wood", new Vector3(0.48f, 0.30f, 0.12f), new Vector3(0.505f, 0.42f, 0.20f), 0.014f, 8);
            // ONE collider for the chair and one for the footrest.
            p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(0.95f, 0.84f, 0.9f));
            // The footrest gets its own collider matching its 0.49 × 0.36 footprint, so the gap
            // beneath the seat-to-footrest rods stays free.
            p.Collide(new Vector3(0f, 0.20f, 0.6f), new Vector3(0.49f, 0.40f, 0.36f));
            return p;
        }
        public static FurniturePiece Couch(TileBuildContext ctx, float w, int seats)
        {
            FurniturePiece p = new FurniturePiece("couch");
            // Low rounded base on four turned wooden feet.
            foreach (float sx in new float[] { -1f, 1f }) foreach (float sz in new float[] { -1f, 1f })
                p.Lathe("furn_wood", new Vector3(sx * (w / 2f - 0.11f), 0f, sz * 0.33f),
                    new Vector2[] { new Vector2(0.025f, 0), new Vector2(0.033f, 0.025f), new Vector2(0.034f, 0.05f), new Vector2(0.028f, 0.07f) }, 10);
            // The body is 0.30 narrower than w and the backrest 0.38 narrower; the arm blocks at
            // ±(w/2 − 0.10) cover the ends.
            p.Soft("furn_fabric_warm", new Vector3(0, 0.22f, 0), new Vector3(w - 0.30f, 0.30f, 0.84f), 0.030f);
            foreach (float s in new float[] { -1f, 1f })
            {
                float xa = s * (w / 2f - 0.10f);
                // Each arm is nudged 0.005 outward from xa, so it overlaps the body without
                // exactly sharing its faces.
                p.SoftBox("furn_fabric_warm", new Vector3(xa + s * 0.005f, 0.385f, -0.02f), new Vector3(0.21f, 0.63f, 0.84f), 0.100f);
            }
            // Backrest.
            p.Soft("furn_fabric_warm", new Vector3(0, 0.48f, -0.34f), new Vector3(w - 0.38f, 0.66f, 0.20f), 0.050f);
            // The width between the arms is w − 0.40, split into seats cushions with 0.01 gaps,
            // including one at each end. For w = 2.9 and 4 seats, seg = (2.5 − 0.05)/4 = 0.6125;
            // for the 2.0 m, 3-seat couch, seg = 0.52.
            float seg = (w - 0.40f - 0.01f * (seats + 1)) / seats;
            for (int i = 0; i < seats; i++)
            {
                // The first cushion starts at −w/2 + 0.21, and each next one steps seg + 0.01.
                // With w = 2.9 the centres are −0.934, −0.311, 0.311 and 0.934.
                float x = -w / 2f + 0.20f + 0.01f + seg / 2f + i * (seg + 0.01f);
                Vector3 cen = new Vector3(x, 0.44f, 0.08f);
                p.Soft("furn_fabric", cen, new Vector3(seg, 0.14f, 0.62f), 0.045f);
                // Back cushions get a random ±2° on pitch and roll around a −10° lean, so
                // neighbouring cushions don't line up exactly.
                p.Soft("furn_fabric", new Vector3(x, 0.71f, -0.2f), new Vector3(seg - 0.01f, 0.40f, 0.17f), 0.070f,
                    Quaternion.Euler(-10f + ctx.Range(-2f, 2f), 0f, ctx.Range(-2f, 2f)));
            }
            // optional scatter cushion
            if (ctx.Chance(0.4f)) p.Soft("furn_fabric_warm",
                new Vector3(w / 2f - 0.38f, 0.62f, -0.05f), new Vector3(0.36f, 0.32f, 0.12f), 0.060f,
                Quaternion.Euler(-20f, -15f, 0f));
            // One box covers the full width w and 0.86 m height. Cushions, arms and back all share
            // this collider.
            p.Collide(new Vector3(0, 0.43f, 0), new Vector3(w, 0.86f, 0.88f));
            return p;
        }
        public static FurniturePiece Armchair(TileBuildContext ctx)
        {
            // When the baked mesh loads, it is used instead of the procedural chair, scaled by
            // 0.96.
            MeshBuilder baked = ModelLibrary.Mesh("l0d_armchair.mesh");
            if (baked != null)
            {
                FurniturePiece p = new FurniturePiece("armchair");
                p.Model("l0d_armchair", baked, Matrix4x4.Scale(Vector3.one * 0.96f));
                // Collider centres and sizes are multiplied by the same 0.96 as the mesh so they
                // stay aligned; for example, the seat box width becomes 1.10 × 0.96 = 1.056.
                p.Collide(new Vector3(0f, 0.25f, 0.02f) * 0.96f, new Vector3(1.10f, 0.50f, 0.86f) * 0.96f);
                p.Collide(new Vector3(0f, 0.72f, -0.33f) * 0.96f, new Vector3(0.80f, 0.50f, 0.22f) * 0.96f);
                return p;
            }
            // The fallback repeats the couch's construction with fixed sizes: feet, body, padded
            // arms, back, one seat cushion and one back cushion.
            FurniturePiece a = new FurniturePiece("armchair");
            // Narrow wooden base, one round body and a scoop back to match the couch.
            foreach (float sx in new float[] { -1f, 1f }) foreach (float sz in new float[] { -1f, 1f })
                a.Lathe("furn_wood", new Vector3(sx * 0.34f, 0f, sz * 0.33f),
                    new Vector2[] { new Vector2(0.022f, 0), new Vector2(0.030f, 0.025f), new Vector2(0.031f, 0.05f), new Vector2(0.026f, 0.07f) }, 10);
            a.Soft("furn_fabric_warm", new Vector3(0, 0.22f, 0), new Vector3(0.64f, 0.30f, 0.82f), 0.030f);
            foreach (float s in new float[] { -1f, 1f })
            {
                float xa = s * 0.36f;
                a.SoftBox("furn_fabric_warm", new Vector3(xa + s * 0.005f, 0.375f, -0.01f), new Vector3(0.17f, 0.61f, 0.84f), 0.080f);
            }
            a.Soft("furn_fabric_warm", new Vector3(0, 0.46f, -0.35f), new Vector3(0.58f, 0.62f, 0.16f), 0.050f);
            Vector3 cen = new Vector3(0, 0.44f, 0.05f);
            a.Soft("furn_fabric", cen, new Vector3(0.54f, 0.14f, 0.60f), 0.045f);
            a.Soft("furn_fabric", new Vector3(0, 0.69f, -0.22f), new Vector3(0.53f, 0.36f, 0.16f), 0.070f,
                Quaternion.Euler(-10f, 0, 0));
            // The fallback chair uses a single collider, while the baked model above uses separate
            // seat and back boxes.
            a.Collide(new Vector3(0, 0.40f, 0), new Vector3(0.88f, 0.80f, 0.86f));
            return a;
        }
        public static FurniturePiece CoffeeTable(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("coffee_table");
            float out_ax = 0.98f, out_az = 0.53f;
            // out_zc = 0.49 − 0.0275 = 0.4625 is used as the leg offset along x, and out_xc =
            // 0.265 − 0.0275 = 0.2375 as the offset along z.
            float out_zc = out_ax / 2f - 0.0275f, out_xc = out_az / 2f - 0.0275f;
            float legH = 0.388f, slatLen = 0.92f;
            // Three slats at this pitch span about 0.596 m in z. They are centred near −0.199, 0
            // and 0.199, each 0.002 narrower than the pitch so thin gaps show.
            float slatPitch = 0.19866668f;
            // --- slatted top
            for (int i = 0; i < 3; i++)
                p.Top("furn_wood", new Vector3(0, 0.404f, -0.30f + slatPitch * (i + 0.5f) + 0.002f),
                    new Vector3(slatLen, 0.032f, slatPitch - 0.002f), 0.004f);
            // The end rails at x ±0.492 span 0.459..0.525 and cover the ends of the 0.92 m slats,
            // which stop at ±0.46.
            foreach (float s in new float[] { -1f, 1f })
                p.Top("furn_wood", new Vector3(s * 0.492f, 0.404f, 0),
                    new Vector3(0.066f, 0.034f, 0.604f), 0.008f);
            // --- legs and aprons
            foreach (float px in new float[] { -1f, 1f }) foreach (float pz in new float[] { -1f, 1f })
                p.Leg("furn_wood", new Vector3(px * out_zc, legH, pz * out_xc),
                    new Vector3(px * out_zc, 0, pz * out_xc), 0.055f, 0.0385f);
            // The apron band is 0.085 tall centred at 0.3455, so it spans 0.303..0.388 and ends at
            // the leg tops.
            float shelfY = legH - 0.0425f;
            p.Top("furn_wood", new Vector3(0, shelfY, -(out_xc + 0.0275f - 0.01f - 0.006f)),
                new Vector3(2 * out_zc, 0.085f, 0.02f), 0.003f);
            foreach (float s in new float[] { -1f, 1f })
            {
                p.Top("furn_wood", new Vector3(s * (out_zc + 0.0275f - 0.01f - 0.006f), shelfY, 0),
                    new Vector3(0.02f, 0.085f, 2 * out_xc), 0.003f);
                // The two short front aprons are 0.2 wide at x ±0.3525 and cover 0.2525..0.4525 on
                // each side, leaving a 0.505 m gap in the middle.
                p.Top("furn_wood", new Vector3(s * (out_zc - 0.11f), shelfY, out_xc + 0.0275f - 0.01f - 0.006f),
                    new Vector3(0.2f, 0.085f, 0.02f), 0.003f);
            }
            // The front panel is 2·0.4625 − 0.42 = 0.505 wide, exactly filling that gap. It sits
            // slightly forward of the aprons, and the brass knob is placed on its face.
            p.Top("furn_wood", new Vector3(0, shelfY, out_xc + 0.0275f - 0.006f - 0.008f),
                new Vector3(2 * out_zc - 0.42f, 0.073f, 0.02f), 0.004f);
            Kit.Knob(p, "home_brass", new Vector3(0, shelfY, out_xc + 0.0275f - 0.006f + 0.002f), 0.013f, 0.022f);
            // --- lower shelf panel with its frame
            foreach (float s in new float[] { -1f, 1f })
                p.Top("furn_wood", new Vector3(0f, 0.085f, s * out_xc), new Vector3(2 * out_zc, 0.05f, 0.026f), 0.004f);
            // The lower shelf's top surface is 0.119 + 0.009 = 0.128, the value topSurface uses
            // below for the magazine stack.
            p.Top("furn_wood", new Vector3(0, 0.119f, 0), new Vector3(2 * out_zc - 0.055f, 0.018f, 2 * out_xc + 0.020f), 0.004f);
            foreach (float s in new float[] { -1f, 1f })
                p.Top("furn_wood", new Vector3(s * (out_zc - 0.0275f + 0.002f), 0.119f, 0),
                    new Vector3(0.006f, 0.018f, 2 * out_xc - 0.055f), 0.002f);
            // --- magazines on the lower shelf
            float topSurface = 0.119f + 0.009f;
            if (ctx.Chance(0.6f))
            {
                int nm = ctx.RangeInt(2, 6);
                // Each magazine is 0.007 thick and stacked 0.008 higher than the last. The first
                // one's bottom is at 0.1285, just above the shelf, so the stack never
                // interpenetrates.
                for (int i = 0; i < nm; i++)
                    p.Top(ctx.Pick("furn_paper", "furn_cloth_red", "furn_cloth_denim", "furn_cloth_cream"),
                        new Vector3(-0.20f, topSurface + 0.004f + i * 0.008f, 0),
                        new Vector3(0.22f, 0.007f, 0.29f), 0.002f, Quaternion.Euler(0f, ctx.Range(-12, 12), 0f));
            }
            // The cloth sits on the tabletop: the slats top out at 0.404 + 0.016 = 0.42, and the
            // 0.024-thick cloth is centred at 0.432.
            float cloth = ctx.Range(-10f, 10f);
            p.Top(ctx.Pick("furn_cloth_red", "furn_cloth_olive", "furn_cloth_denim"),
                new Vector3(-0.22f, 0.432f, 0.05f), new Vector3(0.17f, 0.024f, 0.24f), 0.003f,
                Quaternion.Euler(0f, cloth, 0f));
            p.Cylinder("old_wood_dark", new Vector3(0.28f, 0.42f, -0.12f), 0.05f, 0.006f, 16);
            p.Lathe("furn_plastic", new Vector3(0.28f, 0.426f, -0.12f),
                new Vector2[] { new Vector2(0.034f, 0), new Vector2(0.040f, 0.008f), new Vector2(0.042f, 0.095f) }, 16, 0.005f);
            // The swept path starts and ends at x 0.32, about 0.04 from the cup axis at 0.28,
            // which matches the cup's wall radius, so the loop attaches to the cup.
            p.Sweep("furn_plastic", new Vector3[] { new Vector3(0.32f, 0.50f, -0.12f),
                    new Vector3(0.355f, 0.495f, -0.12f), new Vector3(0.36f, 0.465f, -0.12f), new Vector3(0.32f, 0.45f, -0.12f) }, 0.007f, 6);

            // The collider stops at the 0.42 tabletop, so objects placed on top are not part of
            // it.
            p.Collide(new Vector3(0, 0.21f, 0), new Vector3(1.05f, 0.42f, 0.6f));
            // The scrap spot is placed at the tabletop height of 0.42.
            p.AddSpot(new Vector3(0.1f, 0.42f, 0.15f), ScrapKind.Tabletop);
            return p;
        }
        // ☕ COFFEE TABLE 'LOUNGE': dark wood top on two bent black metal frames, a slatted
        //    lower shelf with a magazine, a cup with a saucer and a remote on the top.
        public static FurniturePiece LoungeCoffeeTable(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("lounge_coffee_table");
            // The 0.05-thick top spans y 0.37..0.42. The narrower panel below spans 0.348..0.372
            // and slightly overlaps it, so the panel reads as an underframe.
            p.Top("old_wood_dark", new Vector3(0, 0.395f, 0), new Vector3(1.45f, 0.05f, 0.72f), 0.020f);
            p.Top("old_wood_dark", new Vector3(0, 0.36f, 0), new Vector3(1.33f, 0.024f, 0.6f), 0.006f);
            foreach (float s in new float[] { -1f, 1f })
            {
                float x = s * 0.625f, z0 = 0.29f, z1 = 0.35f;
                // z1 is used as a height here: each frame rises from y 0.014 to 0.35 at z ±0.29
                // and crosses over under the top.
                p.BentRod("furn_metal_black", new Vector3[] { new Vector3(x, 0.014f, -z0), new Vector3(x, z1, -z0), new Vector3(x, z1, z0), new Vector3(x, 0.014f, z0) }, 0.016f, 0.05f);
            }
            // The cross rods at y 0.10 have radius 0.012, so their tops are at 0.112.
            foreach (float s in new float[] { -1f, 1f })
                p.Rod("furn_metal_black", new Vector3(s * 0.625f, 0.10f, -0.29f), new Vector3(s * 0.625f, 0.10f, 0.29f), 0.012f);
            // The six slats are 0.02 thick and centred at 0.122, so they rest on the rod tops at
            // 0.112. They are 1.25 long, ending at x ±0.625 over the rods, and step 0.104 from z
            // −0.26 to 0.26.
            for (int i = 0; i < 6; i++) p.Top("old_wood_dark", new Vector3(0f, 0.122f, -0.26f + i * 0.52f / 5f), new Vector3(1.25f, 0.02f, 0.07f), 0.005f);
            p.Top("furn_paper", new Vector3(-0.30f, 0.145f, 0.02f), new Vector3(0.30f, 0.03f, 0.22f), 0.008f, Quaternion.Euler(0, 8, 0));
            // The red cover (y 0.16..0.17) lies on the paper block below it (0.13..0.16).
            p.Top("furn_cloth_red", new Vector3(-0.29f, 0.165f, 0.03f), new Vector3(0.28f, 0.010f, 0.21f), 0.008f, Quaternion.Euler(0, -5, 0));
            p.Lathe("home_trim", new Vector3(0.40f, 0.42f, 0.12f), new Vector2[] { new Vector2(0.04f, 0), new Vector2(0.045f, 0.01f), new Vector2(0.046f, 0.10f) }, 16, 0.005f);
            p.Cylinder("old_wood_dark", new Vector3(0.40f, 0.495f, 0.12f), 0.04f, 0.005f, 12);
            // remote control
            p.Top("furn_metal_black", new Vector3(-0.05f, 0.432f, -0.15f), new Vector3(0.05f, 0.024f, 0.18f), 0.008f, Quaternion.Euler(0, 20, 0));
            p.Collide(new Vector3(0, 0.21f, 0), new Vector3(1.45f, 0.42f, 0.72f));
            p.AddSpot(new Vector3(0.20f, 0.42f, -0.10f), ScrapKind.Tabletop);
            return p;
        }
        // 💡 TALL FLOOR LAMP: a layered round base, a straight two-part stem with collars,
        //    a wire harp and a round shade, topped by a small finial. Floor = 0.
        //    'lit' uses the glowing shade material.
        public static FurniturePiece FloorLamp(TileBuildContext ctx, bool lit = false)
        {
            FurniturePiece p = new FurniturePiece("floor_lamp");
            bool home = ctx.Biome.Id == "HOME";
            string frame = home ? "home_trim" : "furn_metal";
            // In the HOME biome, home materials are used whatever the value of lit; otherwise lit
            // picks the glowing shade material instead of the warm fabric.
            string shade = home ? "home_lampshade" : (lit ? "furn_lampshade_lit" : "furn_fabric_warm");
            // These keys are registered in MaterialLibrary.UsedKeys; for HOME that includes
            // home_lampshade_lit, even though this method does not apply it.
            if (home) { MaterialLibrary.UsedKeys.Add(frame); MaterialLibrary.UsedKeys.Add(shade); MaterialLibrary.UsedKeys.Add("home_lampshade_lit"); }
            // For a lit non-home lamp this registers furn_lampshade_lit. For HOME, the shade key
            // is already in UsedKeys from the line above.
            if (lit) MaterialLibrary.UsedKeys.Add(shade);
            // --- layered round base
            p.Lathe(frame, Vector3.zero, new Vector2[] { new Vector2(0.180f, 0), new Vector2(0.182f, 0.012f), new Vector2(0.170f, 0.026f), new Vector2(0.110f, 0.040f), new Vector2(0.060f, 0.048f), new Vector2(0.050f, 0.060f), new Vector2(0.030f, 0.070f), new Vector2(0.016f, 0.080f) }, 24);
            // --- straight round tube
            p.Rod(frame, new Vector3(0, 0.07f, 0), new Vector3(0, 0.8f, 0), 0.014f, 10);
            // A collar covers the joint between the lower tube (ending at 0.80) and the upper tube
            // (starting at 0.83), spanning 0.78 to 0.835.
            p.Lathe(frame, new Vector3(0, 0.78f, 0), new Vector2[] { new Vector2(0.016f, 0), new Vector2(0.024f, 0.012f), new Vector2(0.024f, 0.040f), new Vector2(0.014f, 0.055f) }, 12);
            p.Rod(frame, new Vector3(0, 0.83f, 0), new Vector3(0, 1.50f, 0), 0.012f, 10);
            p.Lathe(frame, new Vector3(0, 1.47f, 0), new Vector2[] { new Vector2(0.022f, 0), new Vector2(0.024f, 0.050f), new Vector2(0.018f, 0.060f) }, 12);
            // This paper lathe sits above the upper collar, rising from 1.53 to 1.64 and closing
            // to a point at its top.
            p.Lathe("furn_paper", new Vector3(0, 1.53f, 0), new Vector2[] { new Vector2(0.016f, 0), new Vector2(0.035f, 0.05f), new Vector2(0.030f, 0.09f), new Vector2(0.001f, 0.11f) }, 12);
            // --- wire harp
            foreach (float s in new float[] { -1f, 1f })
                p.Rod(frame, new Vector3(s * 0.020f, 1.50f, 0), new Vector3(s * 0.05f, 1.68f, 0), 0.004f, 6);
            // The harp wires spread from ±0.02 at 1.50 to ±0.05 at 1.68, where this crossbar joins
            // them and the finial stem begins.
            p.Rod(frame, new Vector3(-0.05f, 1.68f, 0), new Vector3(0.05f, 1.68f, 0), 0.004f, 6);
            // The shade spans 1.40 to about 1.706, narrowing from a 0.222 radius at the bottom to
            // 0.19 at the top, and surrounds the harp.
            p.Lathe(shade, new Vector3(0, 1.40f, 0), new Vector2[] { new Vector2(0.222f, 0), new Vector2(0.226f, 0.008f), new Vector2(0.222f, 0.016f), new Vector2(0.19f, 0.29f), new Vector2(0.194f, 0.298f), new Vector2(0.19f, 0.306f) }, 28, 0.006f);
            p.Rod(frame, new Vector3(0, 1.68f, 0), new Vector3(0, 1.72f, 0), 0.012f, 8);
            p.Lathe(frame, new Vector3(0, 1.72f, 0), new Vector2[] { new Vector2(0.016f, 0), new Vector2(0.018f, 0.012f), new Vector2(0.001f, 0.030f) }, 10);
            // The base box is 0.36 square, the lathe's 0.18 radius doubled, and only 0.03 high.
            p.Collide(new Vector3(0, 0.015f, 0), new Vector3(0.36f, 0.030f, 0.36f));
            // The stem box reaches 1.60, below the shade's top at about 1.71.
            p.Collide(new Vector3(0, 0.80f, 0), new Vector3(0.06f, 1.60f, 0.06f));
            return p;
        }
    }
}
