/*
 * Registers three rusted-metal materials whose textures are baked from noise, and builds a water
 * heater and a furnace that use them. RegisterMaterials hands MaterialLibrary one factory per key,
 * and each factory bakes a texture through Rust with its own paint color, rust amount and seed.
 * Both builders take their sizes from ctx.Range and run their flues up to the same height
 * expression based on ctx.H, so the ducts end at one level.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Pribory podvala: vodonagrevatel i gazovyy kotel s rzhavymi metallicheskimi teksturami.
    /// </summary>
    internal static class L0DUtilityPieces
    {
        internal const string RustEnamel = "l0d_rust_enamel";
        internal const string RustIron = "l0d_rust_iron";
        internal const string Duct = "l0d_duct";

        internal static void RegisterMaterials()
        {
            // Each callback ignores the pixel indices x and y and samples Rust at u, v. The three
            // calls differ only in texture size, paint color, rust amount and seed.
            MaterialLibrary.Register(RustEnamel, () => TexBake.Bake("BR_l0d_rust_enamel", 512, 512,
                (x, y, u, v) =>
                {
                    return Rust(u, v, new Color(0.56f, 0.55f, 0.50f), amount: 0.55f, seed: 11);
                }), 0.12f, 0.15f);
            MaterialLibrary.Register(RustIron, () => TexBake.Bake("BR_l0d_rust_iron", 512, 512,
                (x, y, u, v) =>
                {
                    return Rust(u, v, new Color(0.20f, 0.19f, 0.18f), amount: 0.7f, seed: 23);
                }), 0.10f, 0.35f);
            MaterialLibrary.Register(Duct, () => TexBake.Bake("BR_l0d_duct", 256, 256,
                (x, y, u, v) =>
                {
                    return Rust(u, v, new Color(0.46f, 0.47f, 0.46f), amount: 0.30f, seed: 37);
                }), 0.25f, 0.5f);
        }

        /// <summary>
        /// Blends the paint toward a rust color wherever combined noise passes a threshold that
        /// depends on amount.
        /// </summary>
        private static Color Rust(float u, float v, Color paint, float amount, int seed)
        {
            float rough = TextureFactory.Fbm(u, v, 6, 6, 4, seed);
            // dlinnye vertikalnye perepad
            float drip = TextureFactory.Fbm(u, v * 0.15f, 24, 2, 3, seed + 1);
            // The threshold 1.05 − 0.6·amount gets lower as amount grows: 0.72 for enamel, 0.63
            // for iron and 0.87 for duct. Multiplying by 4 makes the change from paint to rust
            // happen over 0.25 of combined noise. For example, combined noise of 0.85 on enamel
            // gives (0.85 − 0.72)·4 = 0.52, about half rusted.
            float decay = Mathf.Clamp01((rough * 0.7f + drip * 0.5f - (1.05f - amount * 0.6f)) * 4f);
            // Centered fine noise adds speckle, scaled by 0.08 on paint but 0.2 on rust, so rusty
            // areas look grainier.
            float fleck = TextureFactory.Noise(u, v, 96, 96, seed + 2) - 0.5f;
            Color rust = Color.Lerp(new Color(0.36f, 0.17f, 0.07f), new Color(0.55f, 0.29f, 0.12f),
                TextureFactory.Noise(u, v, 20, 20, seed + 3));
            Color c = Color.Lerp(paint * (1f + fleck * 0.08f), rust * (1f + fleck * 0.2f), decay);
            c *= 0.9f + 0.1f * TextureFactory.Noise(u, v, 3, 3, seed + 4);
            // Color multiplication also scales alpha, so alpha is reset to full after the scaling
            // above.
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// A tank raised 0.10 on three legs and capped by a dome. On top it has a flue collar and a
        /// chimney up to the shared ceiling height. Two bent pipes go up, back and up again, and
        /// small fittings sit on the +z front.
        /// </summary>
        public static FurniturePiece WaterHeater(TileBuildContext ctx)
        {
            var p = new FurniturePiece("l0d_water_heater");
            float r = ctx.Range(0.25f, 0.29f);
            float h = ctx.Range(1.35f, 1.55f);
            float y0 = 0.10f;
            p.Cylinder(RustEnamel, new Vector3(0, y0, 0), r, h, 20, false, true);
            // verkhniy svod
            p.Lathe(RustEnamel, new Vector3(0, y0 + h, 0), new[]
            {
                new Vector2(r, 0f), new Vector2(r * 0.93f, 0.05f), new Vector2(r * 0.6f, 0.10f),
                new Vector2(0.06f, 0.12f), new Vector2(0.001f, 0.12f),
            }, 20, 0f);
            // Legs sit at 0.8 of the radius, 120° apart, and run from the tank bottom to the
            // floor.
            foreach (float az in new float[] { 30f, 150f, 270f })
            {
                Vector3 o = Quaternion.Euler(0f, az, 0f) * Vector3.forward * (r * 0.8f);
                p.Rod(RustIron, o + Vector3.up * y0, o, 0.02f, 6, true);
            }
            // The dome rises 0.12, so this collar starts 0.02 below its peak, and its top at y0 +
            // h + 0.28 is where the chimney begins.
            p.Cylinder(RustIron, new Vector3(0, y0 + h + 0.1f, 0), 0.075f, 0.18f, 12, top: false);
            // dymokhod
            p.Rod(Duct, new Vector3(0, y0 + h + 0.28f, 0), new Vector3(0, (ctx.H - 0.05f) / 1.35f, 0), 0.055f, 12, true);
            foreach (float ox in new float[] { -0.1f, 0.1f })
            {
                p.BentRod("furn_metal", new[]
                {
                    new Vector3(ox, y0 + h + 0.08f, 0.04f), new Vector3(ox, y0 + h + 0.35f, 0.04f),
                    new Vector3(ox, y0 + h + 0.35f, -r - 0.2f), new Vector3(ox, (ctx.H - 0.05f) / 1.35f, -r - 0.2f),
                }, 0.018f, 0.06f, false, 10);
            }
            p.Box(RustIron, new Vector3(0, y0 + 0.16f, r - 0.01f), new Vector3(0.16f, 0.12f, 0.03f));
            p.Box("furn_metal", new Vector3(0.12f, y0 + 0.42f, r + 0.02f), new Vector3(0.09f, 0.12f, 0.06f));
            p.Rod(RustIron, new Vector3(-0.08f, y0 + 0.50f, r), new Vector3(-0.08f, y0 + 0.50f, r + 0.12f), 0.012f, 6, true);
            // The box is centered at half of y0 + h but is y0 + h + 0.1 tall, so it spans from
            // 0.05 below the floor to 0.05 above the tank. For example, with h = 1.45 it spans
            // −0.05 to 1.6.
            p.Collide(new Vector3(0f, (y0 + h) / 2f, 0f), new Vector3(2f * r, y0 + h + 0.1f, 2f * r));
            return p;
        }

        /// <summary>
        /// A bevelled body sits on an iron plinth 0.06 larger. The front has a panel and six slats,
        /// and the top has a flue collar set back and to the left. A duct bends back from the
        /// collar and rises to the same height the water heater's chimney reaches.
        /// </summary>
        public static FurniturePiece Furnace(TileBuildContext ctx)
        {
            var p = new FurniturePiece("l0d_furnace");
            float w = ctx.Range(0.75f, 0.9f);
            float dep = ctx.Range(0.70f, 0.80f);
            float h = ctx.Range(1.25f, 1.45f);
            p.Box(RustIron, new Vector3(0, 0.04f, 0), new Vector3(w + 0.06f, 0.08f, dep + 0.06f));
            p.BevelBox(RustEnamel, new Vector3(0, 0.08f + h / 2f, 0), new Vector3(w, h, dep), 0.02f);
            p.Box(RustIron, new Vector3(0, 0.36f, dep / 2f + 0.008f), new Vector3(w * 0.55f, 0.32f, 0.02f));
            // Slats start at 0.68 and step by 0.07, so the six span 0.68 to 1.03.
            for (int i = 0; i < 6; i++)
            {
                p.Box(RustIron, new Vector3(0, 0.68f + i * 0.07f, dep / 2f + 0.012f), new Vector3(w * 0.62f, 0.018f, 0.025f));
            }
            p.Cylinder("furn_metal", new Vector3(w * 0.2f, 0.36f, dep / 2f + 0.02f), 0.03f, 0.01f, 10, top: false);
            float yTop = 0.08f + h;
            float flueX = -w * 0.18f;
            p.Cylinder(RustIron, new Vector3(flueX, yTop, -dep * 0.15f), 0.11f, 0.08f, 14, top: false);
            p.BentRod(Duct, new[]
            {
                new Vector3(flueX, yTop + 0.08f, -dep * 0.15f), new Vector3(flueX, yTop + 0.45f, -dep * 0.15f),
                new Vector3(flueX, yTop + 0.45f, -dep / 2f - 0.15f), new Vector3(flueX, (ctx.H - 0.05f) / 1.35f, -dep / 2f - 0.15f),
            }, 0.09f, 0.16f, false, 14);
            // The center is the midpoint between yTop and the ceiling height, and the height is
            // their difference, so the box fills exactly from the furnace top up to that height.
            p.Box(Duct, new Vector3(w * 0.25f, (yTop + (ctx.H - 0.05f) / 1.35f) / 2f, -dep * 0.1f), new Vector3(0.32f, (ctx.H - 0.05f) / 1.35f - yTop, 0.30f));
            // The collision box matches the plinth footprint and runs from the floor to the top of
            // the body.
            p.Collide(new Vector3(0f, (0.08f + h) / 2f, 0f), new Vector3(w + 0.06f, 0.08f + h, dep + 0.06f));
            return p;
        }
    }
}
