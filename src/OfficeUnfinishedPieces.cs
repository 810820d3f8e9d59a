using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Unfinished / in-progress office furnishing props.
    /// </summary>
    internal static class OfficeUnfinishedPieces
    {
        public const string Alu      = "off_alu";
        public const string Drywall  = "off_drywall_board";
        public const string StepGrey = "off_stepgrey";

        public static void RegisterMaterials()
        {
            MaterialLibrary.Register(Alu,      () => FurnitureTextureGen.Metal,   smoothness: 0.55f, metallic: 0.5f, tint: new Color(0.78f, 0.79f, 0.8f));
            MaterialLibrary.Register(StepGrey, () => FurnitureTextureGen.Plastic, smoothness: 0.3f,  metallic: 0f,   tint: new Color(0.5f, 0.5f, 0.5f));
        }

        /// <summary>A ladder opened for maintenance work: wide rear rails (x±0.23)
        /// rising to the top hinge, narrow front legs (x±0.207), 3 treads, a top platform
        /// and a spreader bar above the top. Reads as "in use".</summary>
        public static FurniturePiece StepLadder(TileBuildContext ctx)
        {
            FurniturePiece f = new FurniturePiece("step_ladder");

            Vector3 top = new Vector3(0f, 1.05f, 0.02f);          // top hinge
            Vector3 baseRear = new Vector3(0f, 0f, 0.3025f);      // leg feet, spread rear
            Vector3 baseFront = new Vector3(0f, 0f, -0.2475f);

            foreach (float d in new[] { -0.23f, 0.23f })
            {
                // wide rear legs
                f.Rod(Alu, baseRear + Vector3.right * d, top + Vector3.right * d, radius: 0.016f);
                // narrow front legs, set back at the top
                f.Rod(Alu, baseFront + Vector3.right * (d * 0.9f),
                      top + Vector3.right * (d * 0.9f) + Vector3.back * 0.05f, radius: 0.014f);
            }

            // 3 flat solid treads spanning the leg separation
            for (int k = 1; k <= 3; k++)
            {
                // Treads sit a quarter, a half and three quarters of the way up the rear rails;
                // the first lands at y 0.2625, z ≈ 0.232 before the 0.06 shift.
                float u = k / 4f;
                Vector3 treadPos = Vector3.Lerp(baseRear, top, u);
                f.Box(StepGrey, treadPos + Vector3.back * 0.06f,
                      new Vector3(0.42f, 0.03f, 0.16f));
            }
            // top platform
            f.Box(StepGrey, top + new Vector3(0f, 0.02f, -0.06f), new Vector3(0.50f, 0.04f, 0.20f));

            // spreader bar above the leg tops
            f.Rod(Alu, top + new Vector3(-0.23f, 0.04f, 0f), top + new Vector3(-0.23f, 0.32f, -0.04f), 0.014f);
            f.Rod(Alu, top + new Vector3(0.23f, 0.04f, 0f), top + new Vector3(0.23f, 0.32f, -0.04f), 0.014f);
            f.Rod(Alu, top + new Vector3(-0.23f, 0.32f, -0.04f), top + new Vector3(0.23f, 0.32f, -0.04f), 0.014f);

            // Conservative box around the whole ladder.
            f.Collide(new Vector3(0f, 0.525f, 0f), new Vector3(0.52f, 1.05f, 0.55f));
            return f;
        }

        /// <summary>A ladder folded against its wall — rails 14° back from vertical.</summary>
        public static FurniturePiece FoldedLadder(TileBuildContext ctx)
        {
            FurniturePiece f = new FurniturePiece("folded_ladder");
            // A -14° turn about x sends Vector3.up to about (0, 0.97, -0.24), so the 1.25 rails
            // rise 1.21 and their tops end near z -0.02.
            Quaternion tilt = Quaternion.Euler(-14f, 0f, 0f);   // top leans towards the wall
            Vector3 baseAt = new Vector3(0f, 0f, 0.28f);        // bottom rests on the floor near the wall
            const float len = 1.25f;

            foreach (float d in new[] { -0.23f, 0.23f })
                f.Rod(Alu, baseAt + Vector3.right * d, baseAt + Vector3.right * d + tilt * Vector3.up * len, 0.016f);

            for (int k = 1; k <= 3; k++)
                f.Box(StepGrey, baseAt + tilt * (Vector3.up * (len * k / 4f)) + Vector3.forward * 0.02f,
                      new Vector3(0.42f, 0.16f, 0.03f), tilt);

            // Depth 0.32 around z 0.15 covers the rails from foot to top. Height uses the full
            // rail length rather than the 1.21 rise.
            f.Collide(new Vector3(0f, 0.625f, 0.15f), new Vector3(0.52f, len, 0.32f));
            return f;
        }

        /// <summary>A drywall board leaning against the wall.</summary>
        public static FurniturePiece LeaningDrywall(TileBuildContext ctx)
        {
            FurniturePiece f = new FurniturePiece("leaning_drywall");
            // 40% of boards are full 1.2 by 2.0 sheets; the rest are cut pieces 0.9 high.
            bool tall = ctx.Chance(0.4f);
            float w = tall ? 1.2f : ctx.Range(0.9f, 1.2f);
            float h = tall ? 2.0f : 0.9f;                       // tall boards are full size
            float lean = ctx.Range(6f, 12f);
            Quaternion tilt = Quaternion.Euler(-lean, 0f, 0f);
            // Pushes the foot out by the board's horizontal lean so its top edge lands near z
            // 0.02. For example, h 2.0 at 10° gives z ≈ 0.35 + 0.02 = 0.37.
            Vector3 baseAt = new Vector3(0f, 0f, Mathf.Sin(lean * Mathf.Deg2Rad) * h + 0.02f);

            // The 0.008 offset is half the thickness, so the back face lies on the line from foot
            // to top.
            f.Box(Drywall, baseAt + tilt * new Vector3(0f, h / 2f, 0.008f),
                  new Vector3(w, h, 0.016f), tilt);

            // Spans z from 0.015 behind zero to 0.015 past the foot.
            f.Collide(new Vector3(0f, h / 2f, baseAt.z / 2f), new Vector3(w, h, baseAt.z + 0.03f));
            return f;
        }

        /// <summary>A panel laid flat on the floor, awaiting installation.</summary>
        public static FurniturePiece FlatDrywall(TileBuildContext ctx)
        {
            FurniturePiece f = new FurniturePiece("flat_drywall");
            // Centred at half its thickness so it rests on the floor.
            f.Box(Drywall, new Vector3(0f, 0.008f, 0f),
                  new Vector3(1.2f, 0.016f, ctx.Range(1.8f, 2.4f)));
            return f;
        }

        /// <summary>Open aluminium-frame cubicle partition panel(s).</summary>
        public static FurniturePiece PartitionPanel(TileBuildContext ctx)
        {
            FurniturePiece f = new FurniturePiece("partition_panel");
            int count = ctx.Chance(0.35f) ? 2 : 1;
            float w = ctx.Range(1.0f, 1.4f);
            float h = ctx.Range(1.35f, 1.6f);
            float baseY = 0.08f;

            for (int k = 0; k < count; k++)
            {
                // Centres the panels on x = 0 with a 0.02 gap between them: one panel sits at 0,
                // two sit at ±(w + 0.02)/2.
                float x = (k - (count - 1) / 2f) * (w + 0.02f);
                f.Box("off_cubicle_white", new Vector3(x, baseY + h / 2f, 0f), new Vector3(w - 0.04f, h - 0.04f, 0.05f));
                f.Box(Alu, new Vector3(x, baseY + h - 0.01f, 0f), new Vector3(w, 0.025f, 0.06f));
                foreach (float sx in new[] { -1f, 1f })
                {
                    // Posts sit inside the width so their outer faces are flush with w.
                    f.Box(Alu, new Vector3(x + sx * (w / 2f - 0.0125f), baseY + h / 2f, 0f), new Vector3(0.025f, h, 0.06f));
                    f.Box(Alu, new Vector3(x + sx * (w / 2f - 0.12f), 0.015f, 0f), new Vector3(0.05f, 0.03f, 0.42f));
                    // Joins each foot to the panel's bottom edge at baseY.
                    f.Rod (Alu, new Vector3(x + sx * (w / 2f - 0.12f), 0.03f, 0f), new Vector3(x + sx * (w / 2f - 0.12f), baseY, 0f), 0.012f);
                }
            }
            f.Collide(new Vector3(0f, baseY + h / 2f, 0f), new Vector3(count * w, h, 0.42f));
            return f;
        }

        /// <summary>A couple of panels that came down from the ceiling tile grid.</summary>
        public static FurniturePiece FallenTiles(TileBuildContext ctx)
        {
            FurniturePiece f = new FurniturePiece("fallen_tiles");
            int n = ctx.RangeInt(2, 6);
            for (int k = 0; k < n; k++)
            {
                // Each tile rides one 0.016 thickness above the one before, so stacked tiles never
                // share a plane. Yaw only needs 0 to 90 because the tile is square.
                f.Box("off_ceiling", new Vector3(ctx.Range(-0.7f, 0.7f), 0.012f + k * 0.016f, ctx.Range(-0.7f, 0.7f)),
                      new Vector3(0.6f, 0.016f, 0.6f), Quaternion.Euler(ctx.Range(-2f, 2f), ctx.Range(0f, 90f), 0f));
            }
            return f;
        }
    }
}
