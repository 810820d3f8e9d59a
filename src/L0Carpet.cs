/*
 * Generates carpet textures and floor-stain overlays. Make fetches a luminance photo from
 * HomeTextures.LoopPhoto and has Pattern turn it into a Size x Size multiplier with a mean of 1,
 * cached per repetition count in patterns. It can multiply that by the Patches lattice, which is
 * built once into patchCache and read through PatchAt, and then bakes a tinted, mipmapped and
 * compressed texture. Stain builds RGBA float stain images whose alpha falls to zero at the tile
 * edges, and StainTexture uploads one of them. Blur is a separate smoothing helper that wraps at
 * the borders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class L0Carpet
    {
        /// <summary>
        /// Pattern resolution and texture side length, so a pattern's length must equal Size * Size
        /// before Make indexes it per pixel.
        /// </summary>
        internal const int Size = 2048;
        /// <summary>
        /// Default number of times the photo repeats across one texture, and the key under which
        /// its pattern is cached.
        /// </summary>
        internal const int Rep = 6;
        internal const float Contrast = 0.10f;
        private const int PatchN = 512;
        /// <summary>
        /// Filled on the first Patches call and shared by every later caller, so the array is
        /// treated as read-only.
        /// </summary>
        private static float[] patchCache;
        /// <summary>
        /// Patterns keyed by rep, so textures that use the same repetition count reuse one Size x
        /// Size bake.
        /// </summary>
        private static readonly Dictionary<int, float[]> patterns = new Dictionary<int, float[]>();
        internal const int StainVariants = 8;
        internal const int StainSize = 256;

        // Separable wrapping box blur (radius 2, 2 passes).
        internal static float[] Blur(float[] lum, int W, int H)
        {
            // Working copies, so the caller's lum array is never modified: b takes the horizontal
            // pass and tmp takes the vertical pass.
            var tmp = (float[])lum.Clone();
            var b = new float[lum.Length];
            for (int pass = 0; pass < 2; pass++)
            {
                for (int row = 0; row < H; row++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        float s = 0;
                        // Adding W before the modulo wraps left neighbours to the far edge, for
                        // example x = 0, k = -2, W = 2048 reads column 2046.
                        for (int k = -2; k <= 2; k++) s += tmp[row * W + ((x + k + W) % W)];
                        b[row * W + x] = s / 5f;
                    }
                }
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        float s = 0;
                        for (int k = -2; k <= 2; k++) s += b[((y + k + H) % H) * W + x];
                        tmp[y * W + x] = s / 5f;
                    }
                }
            }
            return tmp;
        }

        // Tileable n x n multiply pattern: the photo luminance is sampled at three offsets,
        // blended by slow fbm masks and mean-baked to exactly 1.
        internal static float[] Pattern(float[] lum, int w, int h, int n, int rep, float contrast)
        {
            double total = 0;
            foreach (float v in lum) total += v;
            // Summed in double so that adding millions of floats does not drift, then each sample
            // is expressed as a deviation from this mean.
            float mean = (float)(total / lum.Length);
            var mul = new float[n * n];
            // Each y writes only its own row of mul, so the rows can run in parallel without
            // sharing writes.
            Parallel.For(0, n, y =>
            {
                float v = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    // Scaling u by rep * w tiles the photo rep times across the pattern, and l2
                    // also mirrors it; because rep is an integer, the wrapping lookup makes the
                    // right edge meet the left.
                    float l1 = Lum(u * rep * w, v * rep * h) - mean;
                    float l2 = Lum((1 - u) * rep * w + 0.37f * w, (1 - v) * rep * h + 0.61f * h) - mean;
                    float l3 = Lum(u * rep * w + 0.53f * w, v * rep * h + 0.29f * h) - mean;
                    // Two slow fbm masks pick the blend of the three samples;
                    // the result is renormalised to keep its variance.
                    float wA = Mathf.SmoothStep(0, 1, Mathf.Clamp01((TextureFactory.Fbm(u, v, 4, 4, 3, 931) - 0.35f) * 3.3f));
                    float wB = Mathf.SmoothStep(0, 1, Mathf.Clamp01((TextureFactory.Fbm(u, v, 5, 5, 3, 947) - 0.4f) * 3.3f)) * 0.7f;
                    // These weights always sum to 1: (1-wA)(1-wB) + wA(1-wB) + wB = 1.
                    float wA2 = (1 - wA) * (1 - wB), wB2 = wA * (1 - wB), wC = wB;
                    // Dividing by the weights' root-sum-square restores the amplitude of a single
                    // sample when they are mixed; for example wA = 0.5 and wB = 0 gives weights
                    // 0.5 and 0.5 and a divisor of about 0.707.
                    float l = (wA2 * l1 + wB2 * l2 + wC * l3) / Mathf.Sqrt(wA2 * wA2 + wB2 * wB2 + wC * wC);
                    // The relative deviation is scaled by contrast, for example l = 0.05, mean =
                    // 0.5, contrast = 0.1 gives 1.01.
                    mul[y * n + x] = 1f + l / mean * contrast;
                }
            });
            double s = 0;
            foreach (float v in mul) s += v;
            // Rescales so the multipliers average exactly 1 and a tinted result keeps its base
            // colour on average.
            float fix = (float)(mul.Length / s);
            for (int i = 0; i < mul.Length; i++) mul[i] *= fix;
            return mul;

            float Lum(float px, float py)
            {
                int x0 = Mathf.FloorToInt(px), y0 = Mathf.FloorToInt(py);
                float dx = px - x0, dy = py - y0;
                // The double modulo maps negative coordinates back into range, for example x0 =
                // -3, w = 100 gives 97, and b and d wrap the +1 neighbour.
                int a = ((x0 % w) + w) % w, b = (a + 1) % w, c = ((y0 % h) + h) % h, d = (c + 1) % h;
                return (lum[c * w + a] * (1 - dx) + lum[c * w + b] * dx) * (1 - dy) + (lum[d * w + a] * (1 - dx) + lum[d * w + b] * dx) * dy;
            }
        }

        // Exact tileable mean-1 micro-pattern (262144 cells): two fbm octaves at
        // amplitudes 0.2 and 0.08, cached after the first build.
        private static float[] Patches()
        {
            // Built only on the first call; later calls return the same array.
            if (patchCache != null) return patchCache;
            const float A = 0.2f, A2 = 0.08f;
            var a = new float[PatchN * PatchN];
            double s = 0;
            for (int gy = 0; gy < PatchN; gy++)
                for (int gx = 0; gx < PatchN; gx++)
                {
                    float u = (gx + 0.5f) / PatchN, v = (gy + 0.5f) / PatchN;
                    // Each fbm term is centred on 0.5 before scaling, so m stays near 1 before the
                    // rescale below forces its exact mean.
                    float m = 1f + (TextureFactory.Fbm(u, v, 4, 4, 4, 771) - 0.5f) * A * 1.0f
                              + (TextureFactory.Fbm(u, v, 7, 7, 3, 783) - 0.5f) * A2 * 1.0f;
                    a[gy * PatchN + gx] = m;
                    s += m;
                }
            float fix = (float)(a.Length / s);
            for (int i = 0; i < a.Length; i++) a[i] *= fix;
            return patchCache = a;
        }
        // Bilinear, wrapping read of the PatchN lattice at texture pixel (x,y) in [0,Size).
        private static float PatchAt(float[] a, int x, int y)
        {
            // PatchN / Size = 0.25, so each lattice cell covers 4 texture pixels, and the -0.5
            // centres the samples; for x = 0, u = -0.375, x0 = -1, dx = 0.625, a0 = 511, a1 = 0,
            // which blends the last and first columns.
            float u = (x + 0.5f) * PatchN / Size - 0.5f, v = (y + 0.5f) * PatchN / Size - 0.5f;
            int x0 = Mathf.FloorToInt(u), y0 = Mathf.FloorToInt(v);
            float dx = u - x0, dy = v - y0;
            int a0 = ((x0 % PatchN) + PatchN) % PatchN, a1 = (a0 + 1) % PatchN, b0 = ((y0 % PatchN) + PatchN) % PatchN, b1 = (b0 + 1) % PatchN;
            return Mathf.Lerp(Mathf.Lerp(a[b0 * PatchN + a0], a[b0 * PatchN + a1], dx), Mathf.Lerp(a[b1 * PatchN + a0], a[b1 * PatchN + a1], dx), dy);
        }

        internal static Texture2D Make(string name, Color c, float contrastScale = 1f, int rep = Rep, bool patches = false)
        {
            if (!patterns.TryGetValue(rep, out var d))
            {
                // When no photo is available, Make returns null and caches nothing, so a later
                // call tries again.
                if (!HomeTextures.LoopPhoto(out var lum, out int bw, out int bh)) return null;
                // n = Size makes the pattern the same size as the texture, so mm[i] lines up one
                // to one with px[i].
                patterns[rep] = d = Pattern(lum, bw, bh, Size, rep, Contrast);
            }
            // Optional mean-1 patch lattice multiplied on top of the pattern.
            var pat = patches ? Patches() : null;
            var t = TextureFactory.NewTex(Size, Size, name, false);
            var px = new Color32[Size * Size];
            float[] mm = d;
            TexBake.Rows(Size, y =>
            {
                for (int x = 0; x < Size; x++)
                {
                    int i = y * Size + x;
                    float p = pat != null ? PatchAt(pat, x, y) : 1f;
                    // contrastScale stretches the pattern's deviation from 1: 0 gives a flat c,
                    // and 2 doubles each deviation.
                    px[i] = TextureFactory.ToC32((c * (1f + (mm[i] - 1f) * contrastScale)) * p);
                }
            });
            t.SetPixels32(px);
            // Mipmaps are generated while the texture is still readable, then Compress needs the
            // CPU copy, and the last Apply skips mipmap regeneration and releases that copy.
            t.Apply(true, false);
            t.Compress(false);
            t.Apply(false, true);
            return t;
        }

        // Floor-stain variants: large, soft, low-contrast blotches centred on the tile.
        // 0 = dark oil spot with a faint rim, 1 = water patch with small satellite spots,
        // 2 = broad damp blotch, other = iron-oxide ring with a darker rim.
        internal static float[] Stain(int v)
        {
            // Variants four apart share a kind but get different seeds, so StainVariants = 8 gives
            // two looks of each kind.
            int kind = v % 4;
            int seed = 2100 + v * 53;
            var c = new float[StainSize * StainSize * 4];
            var stain = new Color(0.24f, 0.19f, 0.11f);
            var iron = new Color(0.33f, 0.28f, 0.18f);
            // Spot count is 4 plus the hashed value times 5, truncated; the spots are computed for
            // every kind but only case 1 reads them.
            int n = 4 + (int)(TextureFactory.Hash(v, 1, seed) * 5);
            var px = new float[n];
            var py = new float[n];
            var pr = new float[n];
            for (int i = 0; i < n; i++)
            {
                float ang = TextureFactory.Hash(i, 2, seed) * 6.2832f;
                // Satellite centres sit on a ring of radius 0.22 plus up to 0.2 around the tile
                // centre, in tile units.
                float rad = 0.22f + 0.2f * TextureFactory.Hash(i, 3, seed);
                px[i] = Mathf.Cos(ang) * rad;
                py[i] = Mathf.Sin(ang) * rad;
                pr[i] = 0.015f + 0.035f * TextureFactory.Hash(i, 4, seed);
            }
            for (int py2 = 0; py2 < StainSize; py2++)
                for (int px2 = 0; px2 < StainSize; px2++)
                {
                    float u = (px2 + 0.5f) / StainSize, v2 = (py2 + 0.5f) / StainSize;
                    // Centred coordinates, so d2 below is the distance from the tile centre and is
                    // 0.5 at an edge midpoint.
                    float xx = u - 0.5f, yy = v2 - 0.5f;
                    float warp = TextureFactory.Fbm(u, v2, 3, 3, 4, seed) - 0.5f;
                    float crack = TextureFactory.Fbm(u, v2, 7, 7, 3, seed + 1) - 0.5f;
                    float blob = TextureFactory.Fbm(u, v2, 12, 12, 3, seed + 3);
                    float d2 = Mathf.Sqrt(xx * xx + yy * yy);
                    float a;
                    Color tone;
                    switch (kind)
                    {
                        case 0: // dark oil spot: soft core plus a faint rim
                            // sh is a signed distance to a warped edge near radius 0.34 and is
                            // positive inside; for example with warp = crack = 0 and d2 = 0.34, sh
                            // = 0, so the core is 0 and the rim term gives (1 - 0.02/0.03) * 0.12
                            // = 0.04.
                            float sh = 0.34f + warp * 0.36f + crack * 0.08f - d2;
                            a = Mathf.SmoothStep(0, 1, Mathf.Clamp01(sh / 0.09f)) * (0.42f + 0.25f * (blob - 0.5f))
                                + Mathf.Clamp01(1f - Mathf.Abs(sh - 0.02f) / 0.03f) * 0.12f;
                            tone = stain;
                            break;
                        case 1: // water patch with small satellite spots around it
                            float d = 0.20f + warp * 0.22f + crack * Contrast - d2;
                            a = Mathf.SmoothStep(0, 1, Mathf.Clamp01(d / 0.04f)) * (0.42f + 0.20f * (blob - 0.5f));
                            for (int t = 0; t < n; t++)
                            {
                                float bd = Mathf.Sqrt((xx - px[t]) * (xx - px[t]) + (yy - py[t]) * (yy - py[t]));
                                // Each satellite is merged with Max, so overlapping spots and the
                                // main patch never add up past the stronger of them.
                                a = Mathf.Max(a, Mathf.Clamp01((pr[t] + crack * 0.02f - bd) / 0.02f) * 0.28f);
                            }
                            tone = stain * 0.9f;
                            break;
                        case 2: // broad damp blotch
                            float mx = 0.36f + warp * 0.30f + crack * Contrast - d2;
                            // A 0.3 ramp width makes this blotch fade far more gradually than the
                            // 0.04 to 0.09 ramps of the other kinds.
                            a = Mathf.SmoothStep(0, 1, Mathf.Clamp01(mx / 0.3f)) * (0.3f + 0.3f * (blob - 0.5f));
                            tone = stain * 1.1f;
                            break;
                        default: // iron-oxide ring: faint fill with a darker rim
                            float ir = 0.33f + warp * 0.28f - d2;
                            a = Mathf.Clamp01(ir / 0.05f) * (Contrast + 0.08f * blob)
                                + Mathf.Clamp01(1f - Mathf.Abs(ir - 0.012f) / 0.018f) * 0.32f * (0.7f + 0.6f * (blob - 0.5f));
                            tone = iron;
                            break;
                    }
                    // never bleed onto the tile edges (seamless across tiles)
                    a *= Mathf.Clamp01(Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v2, 1f - v2)) / 0.06f);
                    // Output is row-major RGBA with four floats per pixel, each clamped to [0,1].
                    int o = (py2 * StainSize + px2) * 4;
                    float vv = 0.92f + 0.16f * blob;
                    c[o] = Mathf.Clamp01(tone.r * vv);
                    c[o + 1] = Mathf.Clamp01(tone.g * vv);
                    c[o + 2] = Mathf.Clamp01(tone.b * vv);
                    c[o + 3] = Mathf.Clamp01(a);
                }
            return c;
        }

        // Call on the main thread only (allocates native textures). Uncompressed RGBA,
        // made non-readable after upload.
        internal static Texture2D StainTexture(int v)
        {
            var px = Stain(v);
            var t = TextureFactory.NewTex(StainSize, StainSize, "BR_carpetstain_" + v, false);
            t.wrapMode = TextureWrapMode.Repeat; // seamless: the stain fades out before the edges
            var c32 = new Color32[StainSize * StainSize];
            for (int i = 0; i < c32.Length; i++)
                c32[i] = new Color32((byte)(px[i * 4] * 255f), (byte)(px[i * 4 + 1] * 255f), (byte)(px[i * 4 + 2] * 255f), (byte)(px[i * 4 + 3] * 255f));
            t.SetPixels32(c32);
            t.Apply(true, true);
            return Plugin.Keep(t);
        }
    }
}
