using System;
using UnityEngine;

namespace BackroomsLevel0
{
    // Pool materials: tiled walls, floor and ceiling (three cached variants each),
    // a turquoise water surface and a darker deep water, a lit ceiling panel and
    // a dead panel.
    internal static class PoolTextures
    {
        public const float WallHeight = 4.5f;

        private static Texture2D water;
        private static Texture2D deep;

        public static void Register()
        {
            // Each wall tile is 32 px square (512/16, 1152/36); floor tiles are also 32 px,
            // ceiling tiles 64 px. Seeds step by 7 per variant, e.g. 600, 607, 614.
            Variants("pool_tile", 0.82f, (k, v) => Tiles(k, 512, 1152, 16, 36, new Color(0.92f, 0.94f, 0.93f), 600 + v * 7, true));
            Variants("pool_floor", 0.70f, (k, v) => Tiles(k, 512, 512, 16, 16, new Color(0.88f, 0.91f, 0.91f), 620 + v * 7, false));
            Variants("pool_ceiling", 0.50f, (k, v) => Tiles(k, 512, 512, 8, 8, new Color(0.90f, 0.92f, 0.92f), 640 + v * 7, false));
            // a solid-coloured trim
            MaterialLibrary.Register("pool_trim", null, tint: new Color(0.62f, 0.74f, 0.80f), smoothness: 0.75f);

            // Generated on first request and kept in the static field, so later lookups reuse the
            // same texture.
            MaterialLibrary.Register("pool_water", () => water ??= Water("BR_pool_water", new Color(0.42f, 0.78f, 0.83f), 660),
                smoothness: 0.96f);
            MaterialLibrary.Register("pool_deep", () => deep ??= Water("BR_pool_deep", new Color(0.05f, 0.20f, 0.30f), 670),
                smoothness: 0.97f);
            // emissive ceiling panel
            MaterialLibrary.Register("pool_panel", () => TextureFactory.Panel, smoothness: 0.5f, emissive: true,
                emissionScale: 0.9f);
            MaterialLibrary.Register("pool_panel_dead", null, tint: new Color(0.55f, 0.58f, 0.60f), smoothness: 0.4f);
        }

        // registers three lazily generated variants of one tile set: the key itself,
        // then key~1 and key~2
        private static void Variants(string key, float smooth, Func<string, int, Texture2D> gen)
        {
            for (int v = 0; v < 3; v++)
            {
                // Declared inside the loop so each variant's closure caches its own texture.
                Texture2D cached = null;
                string k = v == 0 ? key : key + "~" + v;
                // A for loop shares one v across all closures; without this copy every variant
                // would be generated with v = 3.
                int vv = v;
                MaterialLibrary.Register(k, () => cached ??= gen("BR_" + k, vv), smoothness: smooth);
            }
        }

        // a grid of tiles with subtle per-tile tonal jitter, thin grout lines,
        // slightly brighter tile edges, and optionally a grimy waterline ~11% up
        // with a faint stain below it.
        private static Texture2D Tiles(string name, int w, int h, int nx, int ny,
            Color white, int seed, bool waterline)
        {
            var tex = TextureFactory.NewTex(w, h, name);
            var px = new Color32[w * h];
            Color grout = new Color(white.r * 0.80f, white.g * 0.82f, white.b * 0.82f);
            Color grime = new Color(0.70f, 0.74f, 0.70f);
            float cw = (float)w / nx, ch = (float)h / ny;
            TexBake.Rows(h, y =>
            {
                float v = (y + 0.5f) / h;
                int cr = Mathf.FloorToInt(y / ch);
                float ty = y - cr * ch;
                for (int x = 0; x < w; x++)
                {
                    int cc = Mathf.FloorToInt(x / cw);
                    float tx = x - cc * cw;
                    // Grout covers only the first two pixels of each tile along x and y, so a
                    // joint between neighbouring tiles is two pixels wide, not four.
                    bool joint = tx < 1.5f || ty < 1.5f;
                    float jit = 1f + (TextureFactory.Hash(cc, cr, seed) - 0.5f) * 0.035f;
                    Color col = joint ? grout : white * jit;
                    if (!joint)
                    {
                        if (tx < 3.5f || ty > ch - 3.5f)
                            col *= 1.025f;                       // tile edge slightly brighter
                        col *= 1f + (TextureFactory.Hash(x, y, seed + 1) - 0.5f) * 0.012f;  // surface speckle
                    }
                    if (waterline)
                    {
                        // v runs upward from row 0; on the 1152-row wall the band |v - 0.11| <
                        // 0.006 is about 14 rows tall, and everything below it gets a faint 8%
                        // grime.
                        if (Mathf.Abs(v - 0.11f) < 0.006f)
                            col = Color.Lerp(col, grime, 0.35f);
                        else if (v < 0.11f)
                            col = Color.Lerp(col, grime, 0.08f);
                    }
                    px[y * w + x] = TextureFactory.ToC32(col);
                }
            });
            tex.SetPixels32(px);
            // Builds mipmaps and drops the CPU-side copy, so the pixels cannot be read back from
            // this texture afterwards.
            tex.Apply(true, true);
            return tex;
        }

        // water: the base colour with a slight noise tint, brightened toward white
        // along caustic-like lines where two noise fields meet.
        private static Texture2D Water(string name, Color baseCol, int seed)
        {
            var tex = TextureFactory.NewTex(512, 512, name);
            var px = new Color32[512 * 512];
            TexBake.Rows(512, y =>
            {
                float v = (y + 0.5f) / 512f;
                for (int x = 0; x < 512; x++)
                {
                    float u = (x + 0.5f) / 512f;
                    float n1 = TextureFactory.Fbm(u, v, 6, 6, 3, seed);
                    float n2 = TextureFactory.Fbm(u + 0.37f, v + 0.21f, 9, 9, 2, seed + 5);
                    // edge is 1 where the two fields agree and reaches 0 once they differ by 1/6;
                    // squaring narrows those lines, which lift the colour at most 28% toward
                    // white.
                    float edge = 1f - Mathf.Abs(n1 - n2) * 6f;
                    float deepT = Mathf.Clamp01(edge) * Mathf.Clamp01(edge);
                    Color c = baseCol * (0.92f + 0.08f * TextureFactory.Fbm(u, v, 3, 3, 2, seed + 9));
                    c = Color.Lerp(c, Color.white, deepT * 0.28f);
                    px[y * 512 + x] = TextureFactory.ToC32(c);
                }
            });
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }
    }
}
