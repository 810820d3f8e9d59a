/*
 * Builds procedural textures in code and registers them with MaterialLibrary under string keys:
 * home interior surfaces, fireplace parts, fixtures, doors, and l0 and dark surfaces with their
 * trims and panels. Register is the entry point. Each registration hands over a factory lambda
 * rather than a finished texture, so pixels are computed only when that lambda is invoked. Surface
 * and ExtraWallVariants expand one base colour into several keyed variants with nudged tint and
 * seed, and Surface dispatches on Kind to the matching generator. Every generator fills a Color32
 * buffer from texel-centred UVs, uploads it with SetPixels32, then calls Apply.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class HomeTextures
    {
        /// <summary>
        /// Lazily built once by their factories in Register and then handed back on every later
        /// call, so each of these three textures is generated at most once.
        /// </summary>
        private static Texture2D rug;
        private static Texture2D fire;
        private static Texture2D register;

        /// <summary>
        /// Exposed as a constant so other code can name the emissive red panel registered at the
        /// end of Register without repeating the literal.
        /// </summary>
        internal const string RedPanelKey = "dark_panel_red";

        /// <summary>
        /// Only registers factories; no texture is generated until a factory runs. Keys registered
        /// through Surface also get "~1" and "~2" variants, and home_wall additionally gets "~3" to
        /// "~6".
        /// </summary>
        public static void Register()
        {
            // Produces home_wall (seed 101), home_wall~1 (colour ×0.97, seed 118) and home_wall~2
            // (colour ×1.03, seed 135).
            Surface("home_wall", new Color(0.635f, 0.605f, 0.545f), Kind.Wall, 0.16f, 101);

            { Color wb = new Color(0.635f, 0.605f, 0.545f);
              // Adds home_wall~3 to home_wall~6 with seeds 161, 178, 195 and 212. The suffix
              // starts at 3 so these keys do not clash with the ~1 and ~2 made by Surface above.
              ExtraWallVariants("home_wall", new[] { wb * 0.99f, wb * 1.01f,
                  new Color(0.75f, 0.70f, 0.61f), new Color(0.71f, 0.71f, 0.69f) }, 161); }
            Surface("home_carpet", new Color(0.55f, 0.52f, 0.48f), Kind.Carpet, 0.05f, 111, damp: 0f);
            Surface("home_ceiling", new Color(0.86f, 0.855f, 0.83f), Kind.Ceiling, 0.10f, 121);
            Surface("home_wall_sage", new Color(0.52f, 0.57f, 0.47f), Kind.Wall, 0.16f, 102);
            Surface("home_wall_rose", new Color(0.70f, 0.55f, 0.54f), Kind.Wall, 0.16f, 103);
            Surface("home_carpet_green", new Color(0.30f, 0.38f, 0.28f), Kind.Carpet, 0.05f, 112);
            Surface("home_carpet_rust", new Color(0.50f, 0.32f, 0.24f), Kind.Carpet, 0.05f, 113);
            Surface("home_wall_tan", new Color(0.74f, 0.66f, 0.52f), Kind.Wall, 0.16f, 104);
            Surface("home_carpet_brown", new Color(0.38f, 0.30f, 0.22f), Kind.Carpet, 0.05f, 114);
            Surface("home_wall_navy", new Color(0.37f, 0.41f, 0.48f), Kind.Wall, 0.16f, 105);
            Surface("home_wall_mustard", new Color(0.66f, 0.61f, 0.49f), Kind.Wall, 0.16f, 106);
            Surface("home_wall_lightgray", new Color(0.69f, 0.69f, 0.67f), Kind.Wall, 0.16f, 107);
            Surface("home_carpet_lightgray", new Color(0.58f, 0.58f, 0.56f), Kind.Carpet, 0.05f, 115);
            Surface("home_carpet_navy", new Color(0.21f, 0.26f, 0.36f), Kind.Carpet, 0.05f, 116);
            Surface("home_carpet_tan", new Color(0.60f, 0.53f, 0.41f), Kind.Carpet, 0.05f, 117);
            // The ?? assignment stores the first result in the static field, so later factory
            // calls return the same rug texture.
            MaterialLibrary.Register("home_rug", () => rug ?? (rug = Rug("BR_home_rug")), 0.05f);

            Surface("home_wall_greige", new Color(0.64f, 0.61f, 0.56f), Kind.Wall, 0.16f, 105);
            Surface("home_carpet_berber", new Color(0.72f, 0.68f, 0.61f), Kind.Carpet, 0.05f, 115);
            MaterialLibrary.Register("home_chimney", () => Flat("BR_home_chimney",
                new Color(0.27f, 0.27f, 0.26f), 0.015f, 132), 0.20f);
            // Passes null instead of a factory and supplies only a tint. The same shape is used
            // for several flat-colour keys below.
            MaterialLibrary.Register("home_firebox", null, 0.15f,
                tint: new Color(0.035f, 0.033f, 0.032f));
            MaterialLibrary.Register("home_hearth", () => Flat("BR_home_hearth",
                new Color(0.16f, 0.16f, 0.17f), 0.05f, 133), 0.45f);
            // Painted brick uses 4 columns by 13 running-bond rows with a thin joint and only 5%
            // per-brick tone variation, which keeps the bricks close to uniform.
            MaterialLibrary.Register("home_brick_painted", () => Masonry("BR_home_brick_painted",
                new Color(0.80f, 0.76f, 0.68f), new Color(0.70f, 0.66f, 0.59f),
                4, 13, bond: true, joint: 0.07f, vary: 0.05f, 141), 0.20f);
            MaterialLibrary.Register("home_firebrick", () => Masonry("BR_home_firebrick",
                new Color(0.46f, 0.25f, 0.17f), new Color(0.28f, 0.23f, 0.2f),
                4, 13, bond: true, joint: 0.08f, vary: 0.22f, 142), 0.15f);
            MaterialLibrary.Register("home_hearth_tile", () => Masonry("BR_home_hearth_tile",
                new Color(0.62f, 0.38f, 0.26f), new Color(0.42f, 0.36f, 0.31f),
                4, 4, bond: false, joint: 0.035f, vary: 0.12f, 143), 0.40f);
            // Memoised through the fire field like the rug. This registration also passes an
            // emission flag and an orange emission colour.
            MaterialLibrary.Register("home_fire", () => fire ?? (fire = Fire("BR_home_fire")),
                0.1f, 0f, true, null, 0.75f, new Color(1f, 0.60f, 0.25f));
            MaterialLibrary.Register("home_register", () => register ?? (register = Register("BR_home_register")), 0.40f);
            MaterialLibrary.Register("home_led_red", null, 0.6f, 0f, true,
                new Color(1.0f, 0.10f, 0.08f), 0.12f, new Color(1.0f, 0.12f, 0.08f));
            MaterialLibrary.Register("home_trim", () => Flat("BR_home_trim",
                new Color(0.90f, 0.895f, 0.87f), 0.01f, 131), 0.45f);
            // Reuses the shared wood texture from FurnitureTextureGen; only the tint distinguishes
            // this key.
            MaterialLibrary.Register("home_rail_wood", () => FurnitureTextureGen.Wood,
                0.45f, tint: new Color(0.5f, 0.36f, 0.27f));
            // The live can gets the emission flag and the dead variant does not. The two differ in
            // texture colour as well.
            MaterialLibrary.Register("home_can", () => Can("BR_home_can", false),
                0.6f, 0f, true, null, 0.9f);
            HomeSeating.RegisterMaterials();
            MaterialLibrary.Register("home_sconce", null, 0.3f, 0f, true,
                new Color(1f, 0.93f, 0.80f), 0.45f);
            MaterialLibrary.Register("home_can_dead", () => Can("BR_home_can_dead", true),
                0.6f);
            MaterialLibrary.Register("home_door", () => Door("BR_home_door", false), 0.4f);
            MaterialLibrary.Register("home_door_louver", () => Door("BR_home_door_louver", true), 0.4f);
            MaterialLibrary.Register("home_brass", null, 0.7f, 0.8f,
                tint: new Color(0.72f, 0.58f, 0.32f));
            MaterialLibrary.Register("home_window", null, 0.9f, 0f, tint: new Color(0.05f, 0.06f, 0.09f));
            MaterialLibrary.Register("furn_plant_dead", () => FurnitureTextureGen.LeafVeins,
                0.1f, tint: new Color(0.43f, 0.40f, 0.24f));
            MaterialLibrary.Register("furn_plant", () => FurnitureTextureGen.LeafVeins,
                0.25f, tint: new Color(0.26f, 0.50f, 0.29f));
            MaterialLibrary.Register("feat_tape_blue", null, 0.35f, 0f,
                tint: new Color(0.16f, 0.36f, 0.78f));

            Surface("l0_wallpaper", new Color(0.70f, 0.635f, 0.43f), Kind.Wall, 0.16f, 201);
            Surface("l0_carpet", new Color(0.69f, 0.64f, 0.47f), Kind.Carpet, 0.06f, 211);
            // A glow above zero makes Surface enable emission with each variant's own tint at
            // 0.045 strength.
            Surface("l0_ceiling", new Color(0.84f, 0.81f, 0.70f), Kind.DropCeiling, 0.12f, 221, glow: 0.045f);
            Surface("speaker_ceiling", new Color(0.90f, 0.90f, 0.88f), Kind.DropCeiling, 0.12f, 251);
            // The three l0 panel keys share one Panel texture and differ only in emission flag and
            // colour; the dead one passes false with a grey colour.
            MaterialLibrary.Register("l0_panel", () => TextureFactory.Panel, 0.45f, 0f, true,
                emissionColor: new Color(1.0f, 0.975f, 0.90f));
            MaterialLibrary.Register("speaker_panel", () => TextureFactory.Panel, 0.45f, 0f, true,
                emissionColor: new Color(0.97f, 0.99f, 1.0f));
            MaterialLibrary.Register("l0_panel_dead", () => TextureFactory.Panel, 0.45f, 0f, false,
                new Color(0.50f, 0.50f, 0.47f));
            MaterialLibrary.Register("l0_trim", () => Flat("BR_l0_trim",
                new Color(0.66f, 0.60f, 0.41f), 0.02f, 231), 0.25f);

            // The damp argument switches on the stain and wet-patch blending inside Wall and
            // Carpet at 50% and 60% strength.
            Surface("dark_wallpaper", new Color(0.50f, 0.455f, 0.32f), Kind.Wall, 0.14f, 301, damp: 0.5f);
            Surface("dark_carpet", new Color(0.43f, 0.395f, 0.29f), Kind.Carpet, 0.08f, 311, damp: 0.6f);
            Surface("dark_ceiling", new Color(0.58f, 0.55f, 0.46f), Kind.DropCeiling, 0.10f, 321);
            MaterialLibrary.Register("dark_panel", () => TextureFactory.Panel, 0.45f, 0f, true);
            MaterialLibrary.Register("dark_panel_dead", () => TextureFactory.Panel, 0.45f, 0f, false,
                new Color(0.42f, 0.41f, 0.38f));
            MaterialLibrary.Register("rohner_offwhite_l0", () => Flat("BR_rohner_offwhite_l0",
                new Color(0.84f, 0.80f, 0.63f), 0.03f, 241), 0.15f);
            MaterialLibrary.Register("rohner_tan_l0", () => Flat("BR_rohner_tan_l0",
                new Color(0.56f, 0.49f, 0.32f), 0.03f, 242), 0.15f);
            MaterialLibrary.Register("rohner_offwhite_l0d", () => Flat("BR_rohner_offwhite_l0d",
                new Color(0.64f, 0.60f, 0.46f), 0.05f, 243), 0.12f);
            MaterialLibrary.Register("rohner_tan_l0d", () => Flat("BR_rohner_tan_l0d",
                new Color(0.42f, 0.36f, 0.24f), 0.05f, 244), 0.12f);
            MaterialLibrary.Register("rohner_bin", () => FurnitureTextureGen.Worn, 0.35f,
                tint: new Color(0.07f, 0.19f, 0.13f));
            MaterialLibrary.Register("rohner_teal", () => FurnitureTextureGen.Fabric, 0.08f,
                tint: new Color(0.20f, 0.45f, 0.46f));
            // Same Panel texture as the other dark panels, given a red emission colour through the
            // positional arguments.
            MaterialLibrary.Register(RedPanelKey, () => TextureFactory.Panel, 0.45f, 0f, true,
                null, 0.8f, new Color(0.85f, 0.26f, 0.22f));
        }

        /// <summary>
        /// The loop variables k, c, s and cached are declared inside the loop body, so each lambda
        /// captures its own copies and caches its own texture. Damp is fixed at zero, so these
        /// variants never get stains.
        /// </summary>
        private static void ExtraWallVariants(string key, Color[] colors, int seed)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                // For i = 0 this gives key~3, continuing after the ~1 and ~2 suffixes made by
                // Surface.
                string k = key + "~" + (3 + i);
                Color c = colors[i];
                int s = seed + i * 17;
                Texture2D cached = null;
                MaterialLibrary.Register(k, () => cached ?? (cached = Wall("BR_" + k, c, s, 0.0f)), 0.16f);
            }
        }

        /// <summary>
        /// Registers three keys per call: the plain key at full colour and "~1" and "~2" at 0.97
        /// and 1.03 brightness, each with its seed advanced by 17.
        /// </summary>
        private static void Surface(string key, Color baseCol, Kind kind, float smoothness, int seed,
            float damp = 0.0f, float glow = 0.0f)
        {
            float[] dim = { 1.0f, 0.97f, 1.03f };
            for (int i = 0; i < 3; i++)
            {
                string k = i == 0 ? key : key + "~" + i;
                // Scaling a Color scales alpha too, so variant ~2 carries alpha 1.03. The emission
                // colour below is rebuilt from r, g and b alone, which sets alpha back to 1.
                Color c = baseCol * dim[i];
                int s = seed + i * 17;
                // Declared per iteration so each variant's lambda memoises its own texture rather
                // than sharing one.
                Texture2D cached = null;
                MaterialLibrary.Register(k, () => cached ?? (cached = Make()), smoothness, 0f, glow > 0.0f,
                    emissionColor: glow > 0.0f ? new Color(c.r, c.g, c.b) : (Color?)null, emissionMul: glow);
                // The local function captures kind, k, c, s and damp, and runs only when the
                // registered factory is first invoked.
                Texture2D Make()
                {
                    // Kind.Ceiling has no arm of its own and goes to Ceiling through the discard
                    // arm.
                    return kind switch
                    {
                        Kind.Wall => Wall("BR_" + k, c, s, damp),
                        Kind.Carpet => Carpet("BR_" + k, c, s, damp),
                        Kind.DropCeiling => DropCeiling("BR_" + k, c, s, damp),
                        _ => Ceiling("BR_" + k, c, s, damp),
                    };
                }
            }
        }

        /// <summary>
        /// Subtracting 0.5 from the noise values centres them, so the result varies around 1.0. For
        /// example, Fbm 0.7 and Noise 0.3 with amplitudes 0.07 and 0.025 give 1 + 0.014 − 0.005 =
        /// 1.009.
        /// </summary>
        private static float Lum(float u, float v, int seed, int lowX, int lowY, float lowAmp,
            int grainX, int grainY, float grainAmp)
        {
            float low = TextureFactory.Fbm(u, v, lowX, lowY, 4, seed) - 0.5f;
            float grain = TextureFactory.Noise(u, v, grainX, grainY, seed + 7) - 0.5f;
            return 1.0f + low * lowAmp + grain * grainAmp;
        }

        /// <summary>
        /// Each column gets a flame height f. A pixel is lit while (v + jag) / f &lt; 1, so v = 0
        /// is the flame base and the flame fills the texture upward from there.
        /// </summary>
        private static Texture2D Fire(string name)
        {
            var t = TextureFactory.NewTex(128, 128, name);
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f, v = (y + 0.5f) / 128f;
                    // |sin|³ forms tongues of about 3 peaks across the width, on top of a base
                    // height of 0.35 plus noise that varies only with u.
                    float f = 0.35f + 0.45f * Mathf.Pow(Mathf.Abs(Mathf.Sin(u * 9.4f + 0.7f)), 3) +
                              (TextureFactory.Noise(u, 0, 7, 1, 151) - 0.5f) * 0.3f;
                    // Tapers the flame toward the sides: the factor is 1 at u = 0.5 and 0.35 at u
                    // = 0 or 1.
                    f *= Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) * 1.3f);
                    float jag = (TextureFactory.Noise(u, v, 12, 6, 152) - 0.5f) * 0.12f;
                    // The floor of 0.05 keeps the division away from zero and negative heights. At
                    // those heights p is at least 1 for most v, so the pixel stays black.
                    float p = (v + jag) / Mathf.Max(0.05f, f);
                    Color c = Color.black;
                    if (p < 1f)
                    {
                        float i = 1f - p;
                        // Here i is how far below the tip the pixel lies. The colour moves toward
                        // yellow with i², and the clamp on i × 2.2 fades pixels to black in the
                        // top part where i < 0.45.
                        c = Color.Lerp(new Color(0.85f, 0.22f, 0.03f), new Color(1f, 0.78f, 0.30f), i * i);
                        c *= Mathf.Clamp01(i * 2.2f);
                    }
                    // The bottom 10% is pulled 60% toward an ember orange whose brightness is
                    // hashed per group of 3 pixel columns.
                    if (v < 0.10f) c = Color.Lerp(c, new Color(0.95f, 0.35f, 0.05f) *
                        (0.7f + 0.3f * TextureFactory.Hash(x / 3, 0, 153)), 0.6f);
                    px[y * 128 + x] = TextureFactory.ToC32(c);
                }
            t.SetPixels32(px);
            // Texture2D.Apply(true, true) builds mipmaps and makes the texture unreadable, so its
            // pixels cannot be read back from script afterwards.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Draws a metal frame around a grille of slats on a 128×64 texture.
        /// </summary>
        private static Texture2D Register(string name)
        {
            const int W = 128, H = 64;
            var t = TextureFactory.NewTex(W, H, name);
            var px = new Color32[W * H];
            Color metal = new Color(0.88f, 0.88f, 0.86f);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W, v = (y + 0.5f) / H;
                    Color c = metal;
                    if (u > 0.08f && u < 0.92f && v > 0.14f && v < 0.86f)
                    {
                        // Maps the inner band to 9 repeats. For example, v = 0.5 gives (0.36 /
                        // 0.72) × 9 = 4.5, so q = 0.5 and the pixel is metal ×0.875, while q below
                        // 0.45 gives a dark gap.
                        float q = ((v - 0.14f) / 0.72f) * 9f % 1f;
                        c = q < 0.45f ? new Color(0.12f, 0.12f, 0.13f) : metal * (0.75f + 0.25f * q);
                    }
                    else if (u < 0.10f || u > 0.90f || v < 0.16f || v > 0.84f)
                    {
                        // Darkens an outer rim, 2% wide on the sides and 4% at top and bottom, to
                        // 0.85 of the frame colour.
                        c = metal * ((u < 0.02f || u > 0.98f || v < 0.04f || v > 0.96f) ? 0.85f : 1.0f);
                    }
                    px[y * W + x] = TextureFactory.ToC32(c);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Rug(string name)
        {
            const int W = 256, H = 256;
            var t = TextureFactory.NewTex(W, H, name);
            var px = new Color32[W * H];
            Color red = new Color(0.42f, 0.16f, 0.15f);
            Color gold = new Color(0.78f, 0.70f, 0.55f);
            Color nav = new Color(0.16f, 0.19f, 0.30f);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W, v = (y + 0.5f) / H;
                    // dx + dy is the diamond-shaped distance from the centre. (0.5 − dx) + (0.5 −
                    // dy) is the same distance measured from the nearest corner.
                    float dx = Mathf.Abs(u - 0.5f), dy = Mathf.Abs(v - 0.5f);
                    float diag = Mathf.Abs(dx + dy - 0.5f);
                    // Taking the smaller distance puts a navy patch at the centre and at all four
                    // corners, with a gold ring between 0.09 and 0.11. The pixel at the centre has
                    // dx + dy ≈ 0, so it is navy.
                    float border = Mathf.Min(dx + dy, (0.5f - dx) + (0.5f - dy));
                    Color c = red;
                    if (border < 0.09f) c = nav;
                    else if (border < 0.11f) c = gold;
                    // A gold line runs along the diamond through the edge midpoints, where dx + dy
                    // = 0.5.
                    if (diag < 0.018f) c = gold;
                    // (x + y) % 4 makes diagonal stripes 2 pixels wide alternating between ±4%,
                    // jittered by a further ±4% per pixel hash.
                    float weave = ((x + y) % 4 < 2 ? 1.04f : 0.96f) *
                                  (1f + (TextureFactory.Hash(x, y, 141) - 0.5f) * 0.08f);
                    px[y * W + x] = TextureFactory.ToC32(c * weave);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Wall(string name, Color c, int seed, float damp)
        {
            const int W = 256, H = 512;
            var t = TextureFactory.NewTex(W, H, name);
            var px = new Color32[W * H];
            // Keeps about 72% of red, 66% of green and 55% of blue, so stains read darker and
            // browner than the base colour.
            Color stain = new Color(c.r * 0.72f, c.g * 0.66f, c.b * 0.55f);
            // Each row call writes only the px entries of row y, so rows do not depend on one
            // another.
            TexBake.Rows(H, y =>
            {
                float v = (y + 0.5f) / H;
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W;
                    Color col = c * Lum(u, v, seed, 2, 3, 0.07f, 64, 128, 0.025f);
                    if (damp > 0.0f)
                    {
                        float n = TextureFactory.Fbm(u, v, 3, 4, 4, seed + 31);
                        // band is 1 at the bottom edge and 0 from v = 0.25 up, which concentrates
                        // stains in the lowest quarter.
                        float band = Mathf.Clamp01(1f - v / 0.25f);
                        // At v = 0 with n = 0.5: 0.45 + 0.6 − 0.75 = 0.3, times 3 is 0.9, and
                        // SmoothStep gives about 0.97. With damp 0.5 that is a 49% blend toward
                        // stain. Above the band, n must exceed about 0.83 before any stain
                        // appears.
                        float spots = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((n * 0.9f + band * 0.6f - 0.75f) * 3f));
                        col = Color.Lerp(col, stain, spots * damp);
                    }
                    // Darkens about the bottom 15 rows of 512 to 0.9.
                    if (v < 0.03f) col *= 0.9f;
                    px[y * W + x] = TextureFactory.ToC32(col);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Carpet(string name, Color c, int seed, float damp)
        {
            const int W = 512, H = 512;
            var t = TextureFactory.NewTex(W, H, name);
            var px = new Color32[W * H];
            // Wet patches are a flat 70% of the carpet colour.
            Color wet = c * 0.7f;
            TexBake.Rows(H, y =>
            {
                float v = (y + 0.5f) / H;
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W;
                    float grain = TextureFactory.Hash(x, y, seed) - 0.5f;
                    float n128 = TextureFactory.Noise(u, v, 128, 128, seed + 3) - 0.5f;
                    // Lum sets the broad shading. The per-pixel hash adds ±3.5% fibre grain, and
                    // the 128-cell noise adds another ±2.5%.
                    Color col = c * (Lum(u, v, seed, 2, 2, 0.06f, 32, 32, 0.03f) + grain * 0.07f + n128 * 0.05f);
                    if (damp > 0.0f)
                    {
                        float n = TextureFactory.Fbm(u, v, 2, 2, 4, seed + 41);
                        // Patches begin where the noise passes 0.58 and reach full strength at
                        // 0.78, because (0.78 − 0.58) × 5 = 1.
                        col = Color.Lerp(col, wet, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((n - 0.58f) * 5f)) * damp);
                    }
                    px[y * W + x] = TextureFactory.ToC32(col);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Ceiling(string name, Color c, int seed, float damp)
        {
            const int W = 256, H = 256;
            var t = TextureFactory.NewTex(W, H, name);
            var px = new Color32[W * H];
            TexBake.Rows(H, y =>
            {
                float v = (y + 0.5f) / H;
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W;
                    Color col = c * Lum(u, v, seed, 2, 2, 0.05f, 64, 64, 0.02f);
                    if (damp > 0.0f)
                        col *= 1f - Mathf.Clamp01((TextureFactory.Fbm(u, v, 2, 2, 3, seed + 9) - 0.6f) * 2f) * damp * 0.4f;
                    px[y * W + x] = TextureFactory.ToC32(col);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D DropCeiling(string name, Color c, int seed, float damp)
        {
            // The 256-pixel texture holds 2×2 tiles of 128 pixels, separated by grid bars.
            const int W = 256, H = 256;
            var t = TextureFactory.NewTex(W, H, name);
            var px = new Color32[W * H];
            Color bar = c * 0.86f;
            Color stain = new Color(c.r * 0.82f, c.g * 0.75f, c.b * 0.6f);
            TexBake.Rows(H, y =>
            {
                float v = (y + 0.5f) / H;
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W;
                    int rx = x % 128, ry = y % 128;
                    // dEdge is the pixel distance to the nearest edge of its own tile. For x =
                    // 130, y = 5: rx = 2, ry = 5, so dEdge = 2.
                    int dEdge = Mathf.Min(Mathf.Min(rx, 127 - rx), Mathf.Min(ry, 127 - ry));
                    Color col;
                    if (dEdge < 2)
                    {
                        // The two-pixel bar gets a darker outer pixel (dEdge 0) and a highlighted
                        // inner pixel (dEdge 1), which gives it a bevel.
                        col = bar * (dEdge == 1 ? 1.06f : 0.97f);
                    }
                    else
                    {
                        // The tile index runs 0 to 3, so each of the four tiles gets its own
                        // hashed tone of ±2.5%.
                        int tile = (x / 128) + 2 * (y / 128);
                        float tone = 1f + (TextureFactory.Hash(tile, 3, seed) - 0.5f) * 0.05f;
                        // Pixels at dEdge 2 and 3 sit just inside the bar and are shaded 5%
                        // darker.
                        col = c * tone * (dEdge < 4 ? 0.95f : 1f);
                        float h = TextureFactory.Hash(x, y, seed + 1);
                        // Scatters specks: about 1.5% of pixels are darkened to 0.82 and about the
                        // next 2.5% to 0.92.
                        if (h > 0.985f) col *= 0.82f;
                        else if (h > 0.96f) col *= 0.92f;
                        col *= 1f + (TextureFactory.Noise(u, v, 32, 32, seed + 2) - 0.5f) * 0.05f;
                        if (damp > 0.0f)
                        {
                            float n = TextureFactory.Fbm(u, v, 2, 2, 4, seed + 5);
                            // Stains start where the noise passes 0.6 and are full at 0.85.
                            col = Color.Lerp(col, stain, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((n - 0.6f) * 4f)) * damp);
                        }
                    }
                    px[y * W + x] = TextureFactory.ToC32(col);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Flat(string name, Color c, float grain, int seed)
        {
            const int S = 128;
            var t = TextureFactory.NewTex(S, S, name);
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = (x + 0.5f) / S, v = (y + 0.5f) / S;
                    // Brightness varies by ±grain/2; home_chimney's grain of 0.015 gives ±0.75%.
                    px[y * S + x] = TextureFactory.ToC32(c * (1f + (TextureFactory.Noise(u, v, 16, 16, seed) - 0.5f) * grain));
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Masonry(string name, Color unit, Color mortar, int cols, int rows,
            bool bond, float joint, float vary, int seed)
        {
            const int S = 512;
            var t = TextureFactory.NewTex(S, S, name);
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = (x + 0.5f) / S, v = (y + 0.5f) / S;
                    int row = Mathf.FloorToInt(v * rows);
                    // When bond is set, odd rows shift by half a brick, so the right edge of such
                    // a row holds a half brick with s up to cols + 0.5.
                    float s = u * cols + (bond && (row & 1) == 1 ? 0.5f : 0f);
                    int cell = Mathf.FloorToInt(s);
                    float fx = s - cell;
                    float fy = v * rows - row;
                    // Multiplying the horizontal fraction by rows/cols converts it into units of
                    // brick height, so the joint threshold gives mortar lines of equal thickness
                    // horizontally and vertically.
                    float edge = Mathf.Min(Mathf.Min(fx, 1f - fx) * rows / cols, Mathf.Min(fy, 1f - fy));
                    // Pure mortar for edge ≤ joint, blending to full brick over the next 0.035.
                    float mask = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - joint) / 0.035f));
                    // Wrapping cell by cols gives the half brick at a shifted row's right edge the
                    // same tone as the half at its left. For firebrick row 1, u = 0.95 gives s =
                    // 4.3, so cell 4 wraps to 0, matching u = 0.05 with s = 0.7.
                    float tone = 1f + (TextureFactory.Hash(((cell % cols) + cols) % cols, row, seed) - 0.5f) * vary;
                    float speck = 1f + (TextureFactory.Noise(u, v, 24, 24, seed + 3) - 0.5f) * 0.06f;
                    Color col = Color.Lerp(mortar, unit * tone, mask) * speck;
                    px[y * S + x] = TextureFactory.ToC32(col);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Can(string name, bool dead)
        {
            const int S = 64;
            var t = TextureFactory.NewTex(S, S, name);
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = (x + 0.5f) / S - 0.5f, v = (y + 0.5f) / S - 0.5f;
                    // r is 0 at the centre, 1 at the middle of each edge and about 1.41 at the
                    // corners.
                    float r = Mathf.Sqrt(u * u + v * v) * 2f;
                    Color col = dead ? new Color(0.45f, 0.45f, 0.44f) : new Color(1.0f, 0.97f, 0.9f);
                    // Mathf.Lerp clamps its factor, so shading runs from 1 at the centre down to
                    // 0.82 at r = 1 and stays at 0.82 in the corners.
                    col *= Mathf.Lerp(1f, 0.82f, r * r);
                    px[y * S + x] = TextureFactory.ToC32(col);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Square(string name, bool dead)
        {
            const int S = 64;
            var t = TextureFactory.NewTex(S, S, name);
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    int edge = Mathf.Min(Mathf.Min(x, S - 1 - x), Mathf.Min(y, S - 1 - y));
                    Color col = edge < 3 ? new Color(0.78f, 0.76f, 0.7f) :
                        dead ? new Color(0.5f, 0.49f, 0.46f) : new Color(1.0f, 0.98f, 0.92f);
                    px[y * S + x] = TextureFactory.ToC32(col);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Door(string name, bool louver)
        {
            const int W = 128, H = 256;
            var t = TextureFactory.NewTex(W, H, name);
            var px = new Color32[W * H];
            Color white = new Color(0.88f, 0.875f, 0.85f);
            // Top and bottom edges in v of the three panel rows; each row holds two panels side by
            // side.
            float[] rowsY0 = { 0.08f, 0.38f, 0.74f };
            float[] rowsY1 = { 0.32f, 0.68f, 0.92f };
            TexBake.Rows(H, y =>
            {
                float v = (y + 0.5f) / H;
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W;
                    float tone = 1f;
                    if (louver)
                    {
                        if (u > 0.14f && u < 0.86f && v > 0.06f && v < 0.94f)
                        {
                            // Inside the louver field, v × 34 repeats 34 slats up the door. Each
                            // slat has a dark band (0.72) over its first 18%, a mid band (0.86) up
                            // to 30%, and full white for the rest.
                            float t34 = (v * 34f) % 1f;
                            tone = t34 < 0.18f ? 0.72f : (t34 < 0.30f ? 0.86f : 1f);
                        }
                        else if (Mathf.Abs(u - 0.14f) < 0.010f || Mathf.Abs(u - 0.86f) < 0.010f)
                        {
                            tone = 0.85f;
                        }
                    }
                    else
                    {
                        for (int r = 0; r < 3; r++)
                            for (int k = 0; k < 2; k++)
                            {
                                float x0 = k == 0 ? 0.13f : 0.55f, x1 = k == 0 ? 0.45f : 0.87f;
                                if (u >= x0 && u <= x1 && v >= rowsY0[r] && v <= rowsY1[r])
                                {
                                    // Horizontal distance is doubled because the texture is twice
                                    // as tall as wide. This makes equal edge values equal pixel
                                    // widths, so 0.012 is about 3 pixels.
                                    float edge = Mathf.Min(Mathf.Min(u - x0, x1 - u) * 2f,
                                        Mathf.Min(v - rowsY0[r], rowsY1[r] - v));
                                    // The first band inside a panel is a dark groove (0.78), then
                                    // a bright lip (1.06) out to 0.03, then the slightly darker
                                    // panel field (0.97). Pixels outside every panel keep tone 1.
                                    tone = edge < 0.012f ? 0.78f : (edge < 0.030f ? 1.06f : 0.97f);
                                }
                            }
                    }
                    px[y * W + x] = TextureFactory.ToC32(white * tone);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Selects the generator Surface uses. Ceiling is reached through the default arm of its
        /// switch.
        /// </summary>
        private enum Kind
        {
            Wall,
            Carpet,
            Ceiling,
            DropCeiling
        }
    }
}
