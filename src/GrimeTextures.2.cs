/*
 * Builds and caches 24 procedural RGBA decal textures, each generated on first request through
 * Get, which picks one of three pixel generators by index range. Every generator walks a square
 * pixel grid, maps each pixel to coordinates in (0,1), and shapes an alpha mask per kind from
 * TextureFactory noise, Fbm and Hash values. It then fades alpha to zero near the borders, uploads
 * the pixels and builds mipmaps. Each seed is derived from the index, and Spots is a shared
 * cell-scatter helper used by several wall kinds and the tears.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Procedural RGBA grime/damage decal textures for the Level 0 wallpaper. Used on walls
    /// (v = 0..11), on ceiling tiles as torn-away holes (v = 12..15) and on the carpet itself as
    /// dirt/stains (v = 16..23).
    /// </summary>
    internal static class GrimeTextures
    {
        /// <summary>
        /// Count is twice Kinds, so each of the six wall kinds appears in two variants that differ
        /// only by seed.
        /// </summary>
        public const int Kinds = 6; // Damp, Drips, Smudge, Mold, Tide, Splatter
        public const int Count = 12;

        public const int Damp = 0, Drips = 1, Smudge = 2, Mold = 3, Tide = 4, Splatter = 5;

        /// <summary>
        /// Maps a wall index to its kind by remainder, e.g. v = 7 gives 7 % 6 = 1, Drips.
        /// </summary>
        public static int Kind(int v) { return v % Kinds; }

        /// <summary>
        /// One slot per index up to Total; a null slot means that texture has not been built yet.
        /// </summary>
        private static readonly Texture2D[] tex = new Texture2D[24];
        public const int TearVariants = 4;
        public const int FloorVariants = 8;
        public const int FloorFirst = Count + TearVariants; // 16
        public const int Total = Count + TearVariants + FloorVariants; // 24

        public static Texture2D Get(int v)
        {
            // The ??= pattern builds a texture once and stores it, so later calls return the
            // cached object. Indices outside 0..23 throw on the array access. Example: v = 14
            // passes IsTear and builds MakeTear(2), while v = 19 passes IsFloor and builds
            // MakeFloor(3).
            return tex[v] ?? (tex[v] = IsTear(v) ? MakeTear(v - Count) : IsFloor(v) ? MakeFloor(v - FloorFirst) : Make(v));
        }

        // ---------------------------------------------------------------------
        // General-purpose grime sheets (walls)
        // ---------------------------------------------------------------------

        private static Texture2D Make(int v)
        {
            int kind = Kind(v);
            // The seed varies with the index, so v = 0 (seed 700) and v = 6 (seed 922) are both
            // Damp but look different.
            int seed = 700 + v * 37;
            int res = 256;

            Texture2D tx = TextureFactory.NewTex(res, res, "BR_grime_" + v, false);
            // Clamp wrapping, together with the border fade further down, keeps edge texels from
            // repeating when the decal is sampled.
            tx.wrapMode = TextureWrapMode.Clamp;

            Color32[] px = new Color32[res * res];
            // Kind 3 is Mold, and kinds 1 and 4 are Drips and Tide. Every other kind gets the
            // generic grime tone.
            Color tone = kind == 3 ? new Color(0.09f, 0.10f, 0.07f)      // mold
                : (kind == 1 || kind == 4) ? new Color(0.20f, 0.15f, 0.09f) // dark streaks
                : new Color(0.15f, 0.12f, 0.08f);                            // grime

            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    // Samples at pixel centres, so x = 0 maps to 0.5/256 and x = 255 to 255.5/256.
                    float u = (x + 0.5f) / res;
                    float w = (y + 0.5f) / res;
                    // This single noise value n modulates both the alpha and the colour brightness
                    // of the pixel.
                    float n = TextureFactory.Fbm(u, w, 6, 6, 4, seed + 1);

                    float a;
                    switch (kind)
                    {
                        case Drips:
                        {
                            // Sampling noise along u only gives each column a single drip length.
                            // For strand in 0..1, len spans 0.25 to 0.95.
                            float strand = TextureFactory.Noise(u, 0.5f, 23, 1, seed);
                            float len = 0.25f + 0.7f * strand * strand;
                            // Across u, |sin| has 23 peaks. Raising it to the sixth power narrows
                            // each peak into a thin streak.
                            float ridge = Mathf.Abs(Mathf.Sin(u * Mathf.PI * 23f + seed));
                            // A streak starts at w = 1 - len and reaches full strength 0.15
                            // further along w.
                            float line = Mathf.Clamp01((w - (1f - len)) / 0.15f) * Mathf.Pow(ridge, 6f);
                            // The pool ramps from zero at w = 0.82 to full at w = 0.94, gathering
                            // the drips into a band.
                            float pool = Mathf.Clamp01((w - 0.82f) / 0.12f) * (0.6f + 0.4f * n);
                            a = Mathf.Max(line * 0.95f, pool) * (0.6f + 0.4f * n);
                            break;
                        }
                        case Mold:
                        {
                            // Here r is the distance from the centre doubled, so r = 1 at the edge
                            // of the inscribed circle.
                            float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (w - 0.5f) * (w - 0.5f)) * 2f;
                            // The noisy falloff of boundary is fed to Spots as its density. Spots
                            // thin out toward the rim of the colony, plus a faint tinted haze
                            // inside it.
                            float boundary = Mathf.Clamp01(1.1f - r * (0.8f + 0.6f * TextureFactory.Fbm(u, w, 3, 3, 3, seed + 2)));
                            a = Spots(u, w, 28, seed, boundary, 0.45f) * 0.95f + boundary * 0.18f * n;
                            break;
                        }
                        case Tide:
                        {
                            // For Fbm between 0 and 1, the waterline wobbles around w = 0.55 by up
                            // to 0.1125.
                            float lip = 0.55f + (TextureFactory.Fbm(u, 0.3f, 5, 1, 3, seed) - 0.5f) * 0.45f;
                            // Tint covers the side of the lip with w below it, reaching full
                            // strength 0.06 away from the line.
                            float tint = Mathf.Clamp01((lip - w) / 0.06f) * (0.45f + 0.35f * n);
                            float foam = Mathf.Exp(-Mathf.Pow((w - lip) / 0.03f, 2f)) * 0.75f;
                            a = (tint + foam) * Mathf.Clamp01(Mathf.Min(u, 1f - u) / 0.15f);
                            break;
                        }
                        case Splatter:
                        {
                            float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (w - 0.55f) * (w - 0.55f)) * 2f;
                            // Coarse spots come from a 9-cell grid and fine droplets from a
                            // 34-cell grid. The fine layer's density falloff is slower, so
                            // droplets reach further from the centre at (0.5, 0.55).
                            a = Spots(u, w, 9, seed + 5, Mathf.Clamp01(1f - r * 1.1f), 0.8f) * 0.95f
                              + Spots(u, w, 34, seed + 9, Mathf.Clamp01(1f - r * 0.85f), 0.35f) * 0.85f;
                            // Position of a single thin run near u = 0.47, jittered slightly by
                            // noise along w.
                            float streak = 0.47f + (TextureFactory.Noise(0.5f, w, 1, 8, seed) - 0.5f) * 0.05f;
                            // A Gaussian of width 0.012 around the run, limited to 0 < w < 0.55
                            // with soft ends. It is merged by Max so it never dims the splatter.
                            a = Mathf.Max(a, Mathf.Exp(-Mathf.Pow((u - streak) / 0.012f, 2f)) *
                                             Mathf.Clamp01((0.55f - w) / 0.05f) * Mathf.Clamp01(w / 0.15f) * 0.85f);
                            break;
                        }
                        default: // 0 damp patches, 2 smudges
                        {
                            bool smudge = kind == Smudge;
                            // Damp patches are centred at w = 0.3, and their smaller dy weight
                            // (2.2 versus 4) stretches them along w. At limit 0.78 the patch
                            // reaches 0.39 in u but about 0.53 in w, while a smudge is round.
                            float dx = u - 0.5f, dy = smudge ? w - 0.5f : w - 0.3f;
                            float r = Mathf.Sqrt(dx * dx * 4f + dy * dy * (smudge ? 4f : 2.2f));
                            float limit = 0.78f + (TextureFactory.Fbm(u, w, 3, 3, 4, seed) - 0.5f) * 0.55f;
                            // Body is full from 0.12 inside the noisy limit inwards.
                            float body = Mathf.Clamp01((limit - r) / 0.12f);
                            // The rim is a Gaussian band centred 0.05 inside the limit, giving the
                            // darker tide mark at a patch's edge. Its weight follows body, so it
                            // vanishes outside.
                            float rim = Mathf.Exp(-Mathf.Pow((r - limit + 0.05f) / 0.035f, 2f)) * (smudge ? 0.3f : 0.7f);
                            a = body * (smudge ? 0.5f : 0.75f) * (0.6f + 0.4f * n) + rim * Mathf.Clamp01(body * 3f + 0.3f);
                            if (!smudge) a *= Mathf.Clamp01(1.3f - w); // damp patches stop above the trim
                            break;
                        }
                    }

                    // Border fade: alpha drops to zero over the outer 0.04 of the texture, about
                    // 10 pixels at 256.
                    a = Mathf.Clamp01(a) * Mathf.Clamp01(Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(w, 1f - w)) / 0.04f);
                    // For n in 0..1 the colour ranges from 0.8 to 1.2 times the tone.
                    Color c = tone * (0.8f + 0.4f * n);
                    // Alpha is already in 0..1 from the line above, so only the colour channels
                    // are clamped before scaling to bytes.
                    px[y * res + x] = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255),
                        (byte)(Mathf.Clamp01(c.b) * 255), (byte)(a * 255));
                }
            }
            tx.SetPixels32(px);
            // The arguments regenerate mipmaps and drop the CPU-side pixel copy, so the texture
            // cannot be read back afterwards. The value returned by Plugin.Keep is what Get
            // caches.
            tx.Apply(true, true);
            return Plugin.Keep(tx);
        }

        // ---------------------------------------------------------------------
        // Ceiling-tile tears (v = 12..15)
        // ---------------------------------------------------------------------

        // Four collapsed ceiling-tile silhouettes (v = 12..15): grey-brown torn-gypsum pieces with
        // a dusty interior.
        public static bool IsTear(int v) { return v >= Count && v < FloorFirst; }

        private static Texture2D MakeTear(int v)
        {
            int seed = 900 + v * 53;
            // Tears use 512 pixels, twice the resolution of the other decals, for their hard
            // cut-out edges.
            int res = 512;
            Texture2D tx = TextureFactory.NewTex(res, res, "BR_tear_" + v, false);
            tx.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[res * res];
            Color gyp = new Color(0.43f, 0.41f, 0.38f), dust = new Color(0.86f, 0.81f, 0.68f), dark = new Color(0.22f, 0.20f, 0.17f);
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float u = (x + 0.5f) / res, w = (y + 0.5f) / res;
                    float dx = u - 0.5f, dy = w - 0.5f;
                    // The heavier dy weight (5.5 versus 4) makes the hole narrower along w than
                    // along u.
                    float r = Mathf.Sqrt(dx * dx * 4f + dy * dy * 5.5f);
                    // A noisy radius minus r: positive inside the hole, negative outside, and
                    // roughly the distance to the torn edge.
                    float inside = 0.62f + (TextureFactory.Fbm(u, w, 3, 3, 4, seed) - 0.5f) * 0.75f
                                         + (TextureFactory.Noise(u, w, 64, 64, seed + 3) - 0.5f) * 0.08f - r;
                    float aTear = 0f;
                    Color c = dust;
                    // There are three zones. Deeper than 0.025 the pixel is gypsum, between 0 and
                    // 0.025 it is a dust-coloured rim band, and outside only scattered flakes
                    // remain. The alpha of each zone is either 0 or 1 before the border fade.
                    if (inside > 0.025f)
                    {
                        float n = TextureFactory.Fbm(u, w, Total, Total, 3, seed + 5);
                        c = gyp * (0.82f + 0.36f * n);
                        // Pixels whose hash exceeds 0.985 are darkened by 20% as specks.
                        if (TextureFactory.Hash(x, y, seed + 7) > 0.985f) c *= 0.8f;
                        // Blends from dark at the inner edge of the rim band to full colour 0.05
                        // further in; inside = 0.05 gives a half blend.
                        c = Color.Lerp(dark, c, Mathf.Clamp01((inside - 0.025f) / 0.05f));
                        aTear = 1f;
                    }
                    else if (inside > 0f)
                    {
                        c = dust * (0.9f + 0.15f * TextureFactory.Hash(x, y, seed + 9));
                        aTear = 1f;
                    }
                    else if (Spots(u, w, 30, seed + 11, Mathf.Clamp01(0.5f + inside * 6f), 0.5f) > 0.5f)
                    {
                        c = gyp * 0.9f; // a bit of loose gypsum skin around the tear
                        aTear = 1f;
                    }
                    // Fade over the outer 0.02, again about 10 pixels at this resolution.
                    // Transparent pixels keep the dust colour.
                    aTear *= Mathf.Clamp01(Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(w, 1f - w)) / 0.02f);
                    px[y * res + x] = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255),
                        (byte)(Mathf.Clamp01(c.b) * 255), (byte)(aTear * 255));
                }
            }
            tx.SetPixels32(px);
            tx.Apply(true, true);
            return Plugin.Keep(tx);
        }

        /// <summary>
        /// Returns a spot coverage in 0..1 at (u, w) using a cells x cells grid. Each cell holds
        /// one spot only when its hash is at most density. The spot centre is jittered within the
        /// middle 60% of its cell, and its radius is (0.15 + maxR*h)/cells. Checking the 3x3
        /// neighbourhood is enough while spots stay under a cell wide, which holds for every maxR
        /// used here (at most 0.8). Example: cells = 28, maxR = 0.45, h = 1 gives a radius of
        /// 0.6/28 ≈ 0.021.
        /// </summary>
        private static float Spots(float u, float w, int cells, int seed, float density, float maxR)
        {
            float best = 0f;
            int cu = Mathf.FloorToInt(u * cells), cw = Mathf.FloorToInt(w * cells);
            for (int oy = -1; oy <= 1; oy++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    int cx = cu + ox, cy = cw + oy;
                    if (TextureFactory.Hash(cx, cy, seed) > density) continue;
                    float px = (cx + 0.2f + 0.6f * TextureFactory.Hash(cx, cy, seed + 1)) / cells;
                    float py = (cy + 0.2f + 0.6f * TextureFactory.Hash(cx, cy, seed + 2)) / cells;
                    float pr = (0.15f + maxR * TextureFactory.Hash(cx, cy, seed + 3)) / cells;
                    float d = Mathf.Sqrt((u - px) * (u - px) + (w - py) * (w - py));
                    // Coverage is 1 inside the radius, minus a soft edge 35% of the radius wide.
                    // The small constant keeps the divisor positive.
                    best = Mathf.Max(best, Mathf.Clamp01((pr - d) / (pr * 0.35f + 0.0005f)));
                }
            return best;
        }

        // ---------------------------------------------------------------------
        // Carpet dirt/stain decals (v = 16..23)
        // ---------------------------------------------------------------------

        // Eight carpet stain variants (v = 16..23) cycling through four kinds with different seeds:
        // pooled wet spots, soot patches, scuff arcs and baseboard streaks.
        public static bool IsFloor(int v) { return v >= FloorFirst && v < Total; }

        private static Texture2D MakeFloor(int v /* 0..7 */)
        {
            // Variants v and v + 4 share a kind but not a seed.
            int kind = v % 4;
            int seed = 1300 + v * 41;
            int res = 256;
            Texture2D tx = TextureFactory.NewTex(res, res, "BR_floorgrime_" + v, false);
            tx.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[res * res];
            Color wet = new Color(0.26f, 0.24f, 0.20f), sooty = new Color(0.12f, 0.14f, 0.11f),
                  room = new Color(0.36f, 0.19f, 0.08f), arm = new Color(0.17f, 0.15f, 0.12f);
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float u = (x + 0.5f) / res, w = (y + 0.5f) / res;
                    float dx = u - 0.5f, dy = w - 0.5f;
                    // Noise is shifted to centre near zero so it can push edges both in and out.
                    float n = TextureFactory.Fbm(u, w, 3, 3, 4, seed) - 0.5f;
                    float detail = TextureFactory.Fbm(u, w, FloorFirst, FloorFirst, 3, seed + 3);
                    float a;
                    Color c;
                    switch (kind)
                    {
                        case 0: // pooled wet spot: tea-stained, with a damper ring
                        {
                            // r is a signed distance inside a wobbly circle of base radius 0.36.
                            // It is positive inside, and body reaches full 0.03 in.
                            float r = 0.36f + n * 0.32f - Mathf.Sqrt(dx * dx + dy * dy);
                            float body = Mathf.Clamp01(r / 0.03f);
                            // The ring peaks at r = 0.015 and reaches zero 0.02 either side, a
                            // darker rim just inside the edge.
                            float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 0.015f) / 0.02f);
                            a = body * (0.18f + 0.12f * detail) + ring * 0.45f;
                            c = Color.Lerp(wet, wet * 0.7f, ring);
                            break;
                        }
                        case 1: // soot/residue patch with scattered grains
                        {
                            float r = Mathf.Sqrt(dx * dx + dy * dy);
                            float body = Mathf.Clamp01((0.42f + n * 0.5f - r) / 0.18f);
                            // The grain threshold drops from 0.78 at the edge to 0.53 where body =
                            // 1, so grains get denser toward the centre.
                            float grains = TextureFactory.Hash(x, y, seed + 5) > 0.78f - 0.25f * body ? 1f : 0f;
                            a = body * (0.25f * detail + 0.5f * grains);
                            c = sooty;
                            break;
                        }
                        case 2: // scuff arc
                        {
                            // band centred on u=0.5 that widens with w
                            float band = Mathf.Abs(dx);
                            // Width grows with w squared, from 0.05 at w = 0 to 0.27 at w = 1,
                            // plus noise. The Max below keeps the divisor from reaching zero or
                            // going negative.
                            float arcW = 0.05f + 0.22f * w * w + n * 0.08f;
                            float theta = band / Mathf.Max(0.02f, arcW);
                            // Fades in over w 0 to 0.08 and out between w 0.82 and 0.92.
                            float hit = Mathf.Clamp01(1f - theta) * Mathf.Clamp01((0.92f - w) / 0.1f) * Mathf.Clamp01(w / 0.08f);
                            // Noise varies along u only, so the scuff grain runs as lines along w.
                            float grain = TextureFactory.Noise(u, 0.5f, Total, 1, seed + 7);
                            a = hit * (0.35f + 0.35f * grain);
                            c = Color.Lerp(room, room * 0.6f, detail);
                            break;
                        }
                        default: // horizontal streak along a baseboard
                        {
                            // At n = 0 the band reaches |dy| = 0.3/1.6 ≈ 0.19. It fades out in u
                            // between |dx| = 0.33 and 0.48.
                            float cornerDist = Mathf.Clamp01((0.3f + n * 0.3f - Mathf.Abs(dy) * 1.6f) / 0.12f)
                                             * Mathf.Clamp01((0.48f - Mathf.Abs(dx)) / 0.15f);
                            // Grit varies along w only, giving lines that run along u.
                            float grit = TextureFactory.Noise(0.5f, w, 1, 40, seed + 9);
                            a = cornerDist * (0.2f + 0.4f * grit * detail);
                            c = arm;
                            break;
                        }
                    }
                    // The border fade is wider here: 0.05, about 13 pixels.
                    a *= Mathf.Clamp01(Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(w, 1f - w)) / 0.05f);
                    // Brightness varies from 0.9 to 1.1 with the detail noise.
                    Color out1 = c * (0.9f + 0.2f * detail);
                    out1.a = Mathf.Clamp01(a);
                    px[y * res + x] = new Color32((byte)(Mathf.Clamp01(out1.r) * 255), (byte)(Mathf.Clamp01(out1.g) * 255),
                        (byte)(Mathf.Clamp01(out1.b) * 255), (byte)(out1.a * 255));
                }
            }
            tx.SetPixels32(px);
            tx.Apply(true, true);
            return Plugin.Keep(tx);
        }
    }
}
