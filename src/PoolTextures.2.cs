/*
 * Registers the pool wing's named materials with MaterialLibrary. Each material gets either a
 * plain colour, a shared panel texture, or a delegate that bakes a procedural texture the first
 * time it is invoked and caches it. The tile wall, floor and ceiling each get three keyed variants
 * through Variants and Tiles, and these differ only in noise seed. The two water materials share
 * Water with different base colours and seeds. Both bakers fill a Color32 buffer row by row
 * through TexBake.Rows, upload it once, build mipmaps and release the CPU copy.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Surface materials for the pool wing: bright tile walls with a grime
    // waterline, tiled floor and ceiling, blue trim, and two water tones.
    internal static class PoolTextures
    {
        public const float WallHeight = 4.5f;

        // ---- register ------------------------------------------------------

        public static void Register()
        {
            // The wall texture is 512x1152 split into 16x36 cells, so each cell is 32x32 texels
            // and square despite the tall texture; seeds step by 7 per variant, giving 600, 607
            // and 614.
            Variants("pool_tile", 0.82f, (k, v) => Tiles(k, 512, 1152, 16, 36,
                new Color(0.92f, 0.94f, 0.93f), 600 + v * 7, true));
            // Floor cells are also 32 texels, while the ceiling's 8x8 split gives larger 64-texel
            // tiles.
            Variants("pool_floor", 0.70f, (k, v) => Tiles(k, 512, 512, 16, 16,
                new Color(0.88f, 0.91f, 0.91f), 620 + v * 7, false));
            Variants("pool_ceiling", 0.5f, (k, v) => Tiles(k, 512, 512, 8, 8,
                new Color(0.90f, 0.92f, 0.92f), 640 + v * 7, false));

            MaterialLibrary.Register("pool_trim", null, 0.75f, 0f, false,
                new Color(0.62f, 0.74f, 0.80f));
            // The null-coalescing assignment bakes on the first invocation and returns the stored
            // texture afterwards; the water and deep keys each keep their own field.
            MaterialLibrary.Register("pool_water", () =>
                water ?? (water = Water("BR_pool_water",
                    new Color(0.42f, 0.78f, 0.83f), 660)),
                0.96f, 0f, false, null);
            MaterialLibrary.Register("pool_deep", () =>
                deep ?? (deep = Water("BR_pool_deep",
                    new Color(0.05f, 0.20f, 0.30f), 670)),
                0.97f, 0f, false, null);
            MaterialLibrary.Register("pool_panel", () => TextureFactory.Panel,
                0.5f, 0f, true, null, 0.9f);
            MaterialLibrary.Register("pool_panel_dead", null, 0.4f, 0f, false,
                new Color(0.55f, 0.58f, 0.6f));
        }

        /// <summary>
        /// Registers key, key~1 and key~2, so the first variant keeps the bare key.
        /// </summary>
        private static void Variants(string key, float smooth,
            System.Func<string, int, Texture2D> gen)
        {
            for (int i = 0; i < 3; i++)
            {
                string k = i == 0 ? key : key + "~" + i;
                // The copy matters because a C# for-loop variable is one variable shared by all
                // iterations, and a lambda capturing i would see 3 once the loop ended; k and
                // cached are also declared per iteration, so each variant has its own cache.
                int v = i;
                Texture2D cached = null;
                MaterialLibrary.Register(k, () =>
                    cached ?? (cached = gen("BR_" + k, v)),
                    smooth, 0f, false);
            }
        }

        // ---- tile (wall & floor) ------------------------------------------

        // White glazed tile with grout, an optional grime line near the floor,
        // and faint per-tile shade variation.
        private static Texture2D Tiles(string name, int w, int h, int nx, int ny,
            Color white, int seed, bool waterline)
        {
            var t = TextureFactory.NewTex(w, h, name, false);
            var px = new Color32[w * h];
            Color grout = new Color(white.r * 0.8f, white.g * 0.82f, white.b * 0.82f);
            Color grime = new Color(0.70f, 0.74f, 0.70f);
            float cw = (float)w / nx, ch = (float)h / ny;
            TexBake.Rows(h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int cx = Mathf.FloorToInt(x / cw), cy = Mathf.FloorToInt(y / ch);
                    float fx = x - cx * cw, fy = y - cy * ch;
                    // Grout takes the left and bottom edge of each cell; fx of 0.0 and 1.0 both
                    // pass the 1.5 test, so the line is two texels wide.
                    bool gap = fx < 1.5f || fy < 1.5f;
                    // Hash is keyed by cell, so a whole tile shares one shade; a Hash of 0.9 gives
                    // 1 + 0.4 * 0.035 = 1.014.
                    float shade = 1f + (TextureFactory.Hash(cx, cy, seed) - 0.5f) * 0.035f;
                    Color c = gap ? grout : white * shade;
                    if (!gap)
                    {
                        if (fx < 3.5f || fy > ch - 3.5f) c *= 1.025f;  // beveled rim
                        c *= 1f + (TextureFactory.Hash(x, y, seed + 1) - 0.5f) * 0.012f; // fine glaze noise
                    }
                    if (waterline)
                    {
                        // Height is measured over the whole texture. On the 1152-texel wall, rows
                        // 120 to 133 fall within 0.006 of 0.11 and blend 35 percent toward grime,
                        // and rows 0 to 119 get a light 8 percent wash.
                        float fy2 = (y + 0.5f) / h;
                        if (Mathf.Abs(fy2 - 0.11f) < 0.006f) c = Color.Lerp(c, grime, 0.35f);
                        else if (fy2 < 0.11f) c = Color.Lerp(c, grime, 0.08f);
                    }
                    px[y * w + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            // Apply uploads the pixels and rebuilds mipmaps, and the second true frees the
            // CPU-side copy, so the texture can't be read or edited afterwards.
            t.Apply(true, true);
            return t;
        }

        // ---- water ---------------------------------------------------------

        private static Texture2D water, deep;
        private static Texture2D Water(string name, Color baseCol, int seed)
        {
            const int s = 512;
            var t = TextureFactory.NewTex(s, s, name, false);
            var px = new Color32[s * s];
            TexBake.Rows(s, y =>
            {
                float v = (y + 0.5f) / s;
                for (int x = 0; x < s; x++)
                {
                    float u = (x + 0.5f) / s;
                    // crest noise + second octave gives a caustic web of brighter seams
                    float n = TextureFactory.Fbm(u, v, 6, 6, 3, seed);
                    // The shifted coordinates, higher frequency and different seed make this field
                    // differ from the first.
                    float n2 = TextureFactory.Fbm(u + 0.37f, v + 0.21f, 9, 9, 2, seed + 5);
                    // Ridges appear where the two fields nearly agree. A difference of 0.05 gives
                    // 0.7, which is squared to 0.49 and lifts the colour about 14 percent toward
                    // white, while any difference of 1/6 or more gives no highlight.
                    float ridge = 1f - Mathf.Abs(n - n2) * 6f;
                    ridge = Mathf.Clamp01(ridge) * Mathf.Clamp01(ridge);
                    Color c = baseCol * (0.92f + 0.08f * TextureFactory.Fbm(u, v, 3, 3, 2, seed + 9));
                    c = Color.Lerp(c, Color.white, ridge * 0.28f);
                    px[y * s + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }
    }
}
