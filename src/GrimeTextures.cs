/*
 * Builds procedural decal textures on demand from a single index in 0..35 and caches each one, so
 * only the first request for an index does any pixel work. Get sends each index range to its
 * generator: wall grime, torn wallpaper, floor grime, wall wear, or carpet stains built by
 * L0Carpet. Each generator fills a colour array from TextureFactory noise and hash functions with
 * a per-index seed, scales alpha down near the quad border, and uploads the result. Spots is the
 * shared cell-grid helper that the grime, tear and splatter masks use for scattered round blobs.
 */
using System;
using UnityEngine;

namespace BackroomsLevel0
{
    // Procedural grime decal textures, built once per variant and cached. Every mask fades
    // out toward its quad edge so no seam shows where a decal ends.
    internal static class GrimeTextures
    {
        /// <summary>
        /// The first twelve indices are two variants of each of the six kinds, because Kind wraps
        /// with modulo 6; for example, 1 and 7 are both Drips but use different seeds.
        /// </summary>
        public const int Kinds = 6, Count = 12;
        public const int Damp = 0, Drips = 1, Smudge = 2, Mold = 3, Tide = 4, Splatter = 5;
        /// <summary>
        /// Indices 12..15 (Count up to FloorFirst) are the torn wallpaper variants.
        /// </summary>
        public const int TearVariants = 4, FloorVariants = 8, FloorFirst = 16;
        public const int WearVariants = 4, WearFirst = 24;
        public const int CarpetFirst = 28;   // 8 carpet stains, grey-alpha for per-prefab tint
        public const int Total = 36;         // 16..23 floor grime, 24..27 wear, 28..35 stains
        public const int WearCrack = 24, WearRust = 25, WearScum = 26, WearWet = 27;

        /// <summary>
        /// Cache slots stay null until Get builds that index; one slot per index up to Total.
        /// </summary>
        private static readonly Texture2D[] tex = new Texture2D[Total];

        public static int Kind(int v) { return v % Kinds; }

        /// <summary>
        /// The ??= only runs a generator when the slot is null, so later calls return the cached
        /// texture. Range checks go carpet, wear, tear, floor, then Make, and each generator gets
        /// an index relative to its range. An index outside 0..35 throws IndexOutOfRangeException
        /// on tex[v].
        /// </summary>
        public static Texture2D Get(int v) => tex[v] ??= IsCarpet(v) ? L0Carpet.StainTexture(v - CarpetFirst)
            : IsWear(v) ? MakeWear(v) : IsTear(v) ? MakeTear(v - Count) : IsFloor(v) ? MakeFloor(v - FloorFirst) : Make(v);

        private static Texture2D Make(int v)
        {
            // The seed depends on v, not only on the kind, so the two variants of one kind differ;
            // for example, v=7 gives Drips with seed 959.
            int kind = Kind(v), seed = 700 + v * 37;
            var t = TextureFactory.NewTex(256, 256, "BR_grime_" + v); t.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[256 * 256];
            Color tint = kind == Drips || kind == Tide ? new Color(0.20f, 0.15f, 0.09f)
                : kind == Mold ? new Color(0.09f, 0.10f, 0.07f) : new Color(0.15f, 0.12f, 0.08f);
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
            {
                float u = (x + 0.5f) / 256f, w = (y + 0.5f) / 256f;
                // blobs is a low-frequency field that is reused both to break up alpha and to vary
                // the colour brightness below.
                float blobs = TextureFactory.Fbm(u, w, 6, 6, 4, seed + 1);
                float a;
                switch (kind)
                {
                    case Drips:
                        float col = TextureFactory.Noise(u, 0.5f, 23, 1, seed);    // per-column
                        // The squared column noise keeps most drips short; col=0.5 gives len
                        // 0.425, so that column's streak starts at w=0.575 and reaches full
                        // strength 0.15 higher.
                        float len = 0.25f + 0.7f * col * col;                      // most short, few long
                        // |sin| over 23 periods of u gives 23 ridges, and the sixth power in the
                        // next line narrows each ridge into a thin streak.
                        float streak = Mathf.Abs(Mathf.Sin(u * Mathf.PI * 23f + seed));
                        var dl = Mathf.Clamp01((w - (1f - len)) / 0.15f) * Mathf.Pow(streak, 6f);
                        // This adds a separate band that ramps in from w=0.82 over 0.12, on top of
                        // the streaks.
                        var db = Mathf.Clamp01((w - 0.82f) / 0.12f) * (0.6f + 0.4f * blobs);
                        a = Mathf.Max(dl * 0.95f, db) * (0.6f + 0.4f * blobs);
                        break;
                    case Mold: // patch of discrete spots around the center
                        float cd = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (w - 0.5f) * (w - 0.5f)) * 2f;
                        // The patch mask shrinks with distance from the centre at a noise-varied
                        // rate, and it also serves as the spot density, so spots thin out toward
                        // the patch edge.
                        float cp = Mathf.Clamp01(1.1f - cd * (0.8f + 0.6f * TextureFactory.Fbm(u, w, 3, 3, 3, seed + 2)));
                        a = Spots(u, w, CarpetFirst, seed, cp, 0.45f) * 0.95f + cp * 0.18f * blobs;
                        break;
                    case Tide: // wavy water line with a stained halo below it
                        // The water line wanders around w=0.55 by up to about ±0.22, following fbm
                        // along u.
                        float tl = 0.55f + (TextureFactory.Fbm(u, 0.3f, 5, 1, 3, seed) - 0.5f) * 0.45f;
                        var halo = Mathf.Clamp01((tl - w) / 0.06f) * (0.45f + 0.35f * blobs);
                        // This is a Gaussian line of width 0.03 centred on the water line. The
                        // halo only covers w below the line, and the product on the next line
                        // fades both within 0.15 of the left and right edges.
                        var mark = Mathf.Exp(-Mathf.Pow((w - tl) / 0.03f, 2f)) * 0.75f;
                        a = (halo + mark) * Mathf.Clamp01(Mathf.Min(u, 1f - u) / 0.15f);
                        break;
                    case Splatter: // spot cluster plus a thin run below it
                        var nd = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (w - 0.55f) * (w - 0.55f)) * 2f;
                        // Two spot layers: 9 cells give a few large spots and 34 cells give many
                        // small ones. Both are densest near the centre (0.5, 0.55) and drop to
                        // zero density at distances of about 0.45 and 0.59.
                        a = Spots(u, w, 9, seed + 5, Mathf.Clamp01(1f - nd * 1.1f), 0.8f) * 0.95f
                            + Spots(u, w, 34, seed + 9, Mathf.Clamp01(1f - nd * 0.85f), 0.35f) * 0.85f;
                        float cf = 0.47f + (TextureFactory.Noise(0.5f, w, 1, 8, seed) - 0.5f) * 0.05f;  // small fall
                        // The run is a thin Gaussian at u≈cf, width 0.012. It exists only below
                        // w=0.55, ramping in over 0.05, and fades out toward w=0 over 0.15. Max
                        // keeps it from brightening the spots.
                        a = Mathf.Max(a, Mathf.Exp(-Mathf.Pow((u - cf) / 0.012f, 2f))
                            * Mathf.Clamp01((0.55f - w) / 0.05f) * Mathf.Clamp01(w / 0.15f) * 0.85f);
                        break;
                    default: // Damp + Smudge blotches
                        bool sm = kind == Smudge;
                        // Smudge is a round blob centred at w=0.5. Damp is centred lower, at
                        // w=0.3, and its smaller y weight makes it taller than it is wide.
                        float dx = u - 0.5f, dy = sm ? w - 0.5f : w - 0.3f;
                        float d = Mathf.Sqrt(dx * dx * 4f + dy * dy * (sm ? 4f : 2.2f));
                        // A noisy threshold around 0.78 gives the blob its ragged outline. band is
                        // 1 well inside the outline and falls to 0 over 0.12.
                        float thr = 0.78f + (TextureFactory.Fbm(u, w, 3, 3, 4, seed) - 0.5f) * 0.55f;
                        var band = Mathf.Clamp01((thr - d) / 0.12f);
                        // The Gaussian peaks at d = thr − 0.05, so it draws a darker rim just
                        // inside the outline. It is only half-faded where band is 0, because of
                        // the +0.3 term.
                        var halo2 = Mathf.Exp(-Mathf.Pow((d - thr + 0.05f) / 0.035f, 2f)) * (sm ? 0.3f : 0.7f);
                        a = band * (sm ? 0.5f : 0.75f) * (0.6f + 0.4f * blobs) + halo2 * Mathf.Clamp01(band * 3f + 0.3f);
                        if (!sm) a *= Mathf.Clamp01(1.3f - w);      // damp fades out toward the top
                        break;
                }
                // The border fade reaches full alpha 0.04 in from each edge, about 10 pixels;
                // u=0.02 gives half alpha.
                a = Mathf.Clamp01(a) * Mathf.Clamp01(Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(w, 1f - w)) / 0.04f);
                // RGB is the kind's tint scaled 0.8..1.2 by blobs and does not depend on alpha.
                var c = tint * (0.8f + 0.4f * blobs);
                px[y * 256 + x] = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255),
                    (byte)(Mathf.Clamp01(c.b) * 255), (byte)(a * 255));
            }
            // Apply(true, true) builds mipmaps and releases the CPU copy, so pixels cannot be read
            // back afterwards.
            t.SetPixels32(px); t.Apply(true, true);
            return BackroomsLevel0.Plugin.Keep(t);
        }

        public static bool IsWear(int v) { return v >= WearFirst && v < CarpetFirst; }

        // Carpet stains: 8 variants, grey-alpha, tinted per prefab by L0Carpet.
        public static bool IsCarpet(int v) { return v >= CarpetFirst && v < Total; }

        // Torn wallpaper patches: one rounded shape cut from an fbm field, grey backing with
        // a dark torn edge, a pale paper rim and a few loose flecks around it.
        public static bool IsTear(int v) { return v >= Count && v < FloorFirst; }
        private static Texture2D MakeTear(int v)
        {
            int seed = 900 + v * 53;
            var t = TextureFactory.NewTex(512, 512, "BR_tear_" + v); t.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[512 * 512];
            var grey = new Color(0.43f, 0.41f, 0.38f);
            var vgrey = new Color(0.86f, 0.81f, 0.68f);
            var edge = new Color(0.22f, 0.20f, 0.17f);
            for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
            {
                float u = (x + 0.5f) / 512f, w = (y + 0.5f) / 512f;
                float rx = u - 0.5f, ry = w - 0.5f;
                // This elliptical distance weighs ry more than rx (5.5 against 4), so the patch is
                // wider in u than in w.
                float r = Mathf.Sqrt(rx * rx * 4f + ry * ry * 5.5f);   // aspect + center
                // th is a noisy radius minus r, so th > 0 means inside the tear. The three
                // branches below split it into interior (th > 0.025), pale rim (0..0.025) and
                // outside flecks.
                float th = 0.62f + (TextureFactory.Fbm(u, w, 3, 3, 4, seed) - 0.5f) * 0.75f
                    + (TextureFactory.Noise(u, w, 64, 64, seed + 3) - 0.5f) * 0.08f - r;
                float a = 0f; Color c = vgrey;
                // The interior is grey backing with about 1.5% of pixels darkened by hash. It
                // blends from the dark edge colour at th 0.025 to full backing by 0.075. Outside
                // the tear, flecks use Spots density 0.5 + 6·th, which is 0.2 at th = −0.05 and
                // reaches zero by about −0.083.
                if (th > 0.025f) { float fb = TextureFactory.Fbm(u, w, 24, 24, 3, seed + 5);
                    c = grey * (0.82f + 0.36f * fb); if (TextureFactory.Hash(x, y, seed + 7) > 0.985f) c *= 0.8f;
                    c = Color.Lerp(edge, c, Mathf.Clamp01((th - 0.025f) / 0.05f)); a = 1f; }
                else if (th > 0.0f) { c = vgrey * (0.9f + 0.15f * TextureFactory.Hash(x, y, seed + 9)); a = 1f; }
                else if (Spots(u, w, 30, seed + 11, Mathf.Clamp01(0.5f + th * 6f), 0.5f) > 0.5f) { c = grey * 0.9f; a = 1f; }
                // The fade width here is 0.02, about 10 pixels at 512 resolution.
                a *= Mathf.Clamp01(Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(w, 1f - w)) / 0.02f);
                px[y * 512 + x] = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), (byte)(a * 255));
            }
            t.SetPixels32(px); t.Apply(true, true);
            return BackroomsLevel0.Plugin.Keep(t);
        }

        // soft multi-blob stain from a cell grid — density, max radius, cell count knobs
        private static float Spots(float u, float w, int cells, int seed, float density, float maxR)
        {
            // Only the 3×3 cells around the sample are tested. A spot centre sits 0.2..0.8 inside
            // its cell, so a radius under one cell can't reach any farther.
            float best = 0f; int cx = Mathf.FloorToInt(u * cells), cy = Mathf.FloorToInt(w * cells);
            for (int j = -1; j <= 1; j++) for (int i = -1; i <= 1; i++)
            {
                int gx = cx + i, gy = cy + j;
                // A cell holds a spot only when its hash is at most density, so density 0 or below
                // removes nearly every spot.
                if (TextureFactory.Hash(gx, gy, seed) > density) continue;
                float su = (gx + 0.2f + 0.6f * TextureFactory.Hash(gx, gy, seed + 1)) / cells;
                float sw = (gy + 0.2f + 0.6f * TextureFactory.Hash(gx, gy, seed + 2)) / cells;
                // Radius in texture units; for example, with cells=9, maxR=0.8 and hash 0.5, r =
                // 0.55/9 ≈ 0.061.
                float r = (0.15f + maxR * TextureFactory.Hash(gx, gy, seed + 3)) / cells;
                float d = Mathf.Sqrt((u - su) * (u - su) + (w - sw) * (w - sw));
                // The soft edge spans 35% of the radius inside the spot. Taking the maximum merges
                // overlapping spots without exceeding 1.
                best = Mathf.Max(best, Mathf.Clamp01((r - d) / (r * 0.35f + 0.0005f)));
            }
            return best;
        }

        // Floor decals, four looks repeated over the eight floor slots:
        // ash puddle · litter · puddle run · crack line
        public static bool IsFloor(int v) { return v >= FloorFirst && v < 24; }
        private static Texture2D MakeFloor(int v)
        {
            // v here is 0..7, so k gives each of the four looks twice, with different seeds.
            int k = v % 4, seed = 1300 + v * 41;
            var t = TextureFactory.NewTex(256, 256, "BR_floorgrime_" + v); t.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[256 * 256];
            var ash = new Color(0.26f, 0.24f, 0.20f); var dust = new Color(0.12f, 0.14f, 0.11f);
            var blood = new Color(0.36f, 0.19f, 0.08f); var rust = new Color(0.17f, 0.15f, 0.12f);
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
            {
                float u = (x + 0.5f) / 256f, w = (y + 0.5f) / 256f, cx = u - 0.5f, cy = w - 0.5f;
                float big = TextureFactory.Fbm(u, w, 3, 3, 4, seed) - 0.5f;
                // FloorFirst is used here as the fine fbm frequency (16 per axis).
                float fine = TextureFactory.Fbm(u, w, FloorFirst, FloorFirst, 3, seed + 3);
                float a; Color c;
                switch (k)
                {
                    case 0: // ash: jagged puddle + dark ring
                        // puddle is positive inside a jagged circle of radius about 0.36 ± 0.16.
                        float puddle = 0.36f + big * 0.32f - Mathf.Sqrt(cx * cx + cy * cy);
                        float ash_ = Mathf.Clamp01(puddle / 0.03f);
                        // The ring peaks where puddle = 0.015, just inside the outline, and drops
                        // to zero 0.02 away on either side.
                        float ring = Mathf.Clamp01(1f - Mathf.Abs(puddle - 0.015f) / 0.02f);
                        a = ash_ * (0.18f + 0.12f * fine) + ring * 0.45f;
                        c = Color.Lerp(ash, ash * 0.7f, ring);
                        break;
                    case 1: // litter: faint dust with scattered sharp specks
                        float lm = Mathf.Clamp01((0.42f + big * 0.5f - Mathf.Sqrt(cx * cx + cy * cy)) / 0.18f);
                        // Inside the dust mask, the speck threshold falls from 0.78 to 0.53, so
                        // the densest dust gets the most specks.
                        float litter = TextureFactory.Hash(x, y, seed + 5) > 0.78f - 0.25f * lm ? 1f : 0f;
                        a = lm * (0.25f * fine + 0.5f * litter);
                        c = dust;
                        break;
                    case 2: // puddle run widening along the texture's height
                        float r = w;
                        // The half-width grows with w squared, from 0.05 at w=0 to 0.27 at w=1
                        // before noise; for example, w=0.8 gives 0.19.
                        float rad = 0.05f + 0.22f * r * r + big * 0.08f;
                        float dq = Mathf.Abs(cx) / Mathf.Max(0.02f, rad);
                        // The run fades in over w 0..0.08 and out over 0.82..0.92. Noise along u
                        // varies its strength from 0.35 to 0.7.
                        float halo = Mathf.Clamp01(1f - dq) * Mathf.Clamp01((0.92f - r) / 0.1f) * Mathf.Clamp01(r / 0.08f)
                            * (0.35f + 0.35f * TextureFactory.Noise(u, 0.5f, 24, 1, seed + 7));
                        a = halo;
                        c = Color.Lerp(blood, blood * 0.6f, fine);
                        break;
                    default: // crack: thin jagged line
                        // This is a band that is thin in w around the centre line (a |cy| weight
                        // of 1.6) and tapers out within 0.15 of |cx| = 0.48.
                        var straight = Mathf.Clamp01((0.30f + big * 0.3f - Mathf.Abs(cy) * 1.6f) / 0.12f)
                            * Mathf.Clamp01((0.48f - Mathf.Abs(cx)) / 0.15f);
                        var branchy = TextureFactory.Noise(0.5f, w, 1, 40, seed + 9);
                        a = straight * (0.2f + 0.4f * branchy * fine);
                        c = rust;
                        break;
                }
                a *= Mathf.Clamp01(Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(w, 1f - w)) / 0.05f);
                var outc = c * (0.9f + 0.2f * fine); outc.a = Mathf.Clamp01(a);
                px[y * 256 + x] = new Color32((byte)(Mathf.Clamp01(outc.r) * 255), (byte)(Mathf.Clamp01(outc.g) * 255),
                    (byte)(Mathf.Clamp01(outc.b) * 255), (byte)(outc.a * 255));
            }
            t.SetPixels32(px); t.Apply(true, true);
            return BackroomsLevel0.Plugin.Keep(t);
        }

        // WALL WEAR MASKS (24 crack · 25 rust · 26 scum · 27 wet)
        private static Texture2D MakeWear(int v)
        {
            // kind is 0..3. Because the seed depends only on kind, each wear mask comes out the
            // same every time it is built.
            int kind = v - WearFirst, seed = 2100 + kind * 71;
            var t = TextureFactory.NewTex(256, 256, "BR_wear_" + kind); t.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[256 * 256];
            var dark = new Color(0.10f, 0.10f, 0.09f); var rust = new Color(0.42f, 0.20f, 0.07f);
            var scum = new Color(0.22f, 0.24f, 0.15f); var wet = new Color(0.12f, 0.13f, 0.12f);
            // The crack buffer is only allocated for kind 0 and is filled before the pixel loop
            // reads it.
            var cr = kind == 0 ? new float[256 * 256] : null;
            if (kind == 0) // random-walk hairline cracks
            {
                var rand = new System.Random(seed);
                // Four walks start in the middle 0.3..0.7 square. Each takes 60..119 steps of 1.5
                // pixels, turning up to ±0.45 rad per step.
                for (int b = 0; b < 4; b++)
                {
                    float x = 256f * (0.3f + 0.4f * (float)rand.NextDouble());
                    float y = 256f * (0.3f + 0.4f * (float)rand.NextDouble());
                    float ang = (float)(rand.NextDouble() * Mathf.PI * 2.0);
                    int steps = 60 + rand.Next(60);
                    for (int i = 0; i < steps; i++)
                    {
                        ang += ((float)rand.NextDouble() - 0.5f) * 0.9f;
                        x += Mathf.Cos(ang) * 1.5f; y += Mathf.Sin(ang) * 1.5f;
                        int sx = (int)x, sy = (int)y;
                        // The walk stops before reaching column 255, which keeps the sx+1 write
                        // inside the same row.
                        if (sx < 1 || sy < 1 || sx >= 255 || sy >= 255) break;
                        // The right neighbour gets at least 0.5, making the line two pixels wide,
                        // and max keeps a full 1 from an earlier pass.
                        cr[sy * 256 + sx] = 1f; cr[sy * 256 + sx + 1] = Mathf.Max(cr[sy * 256 + sx + 1], 0.5f);
                        // About 2% of steps add a ±1.1 rad kink, which gives the cracks sharp
                        // bends.
                        if (rand.NextDouble() < 0.02) ang += (rand.NextDouble() < 0.5 ? -1f : 1f) * 1.1f;
                    }
                }
            }
            // Two squares, measured as max(|du|, |dw|): half-size 0.13 at (0.38, 0.42) and 0.09 at
            // (0.6, 0.58).
            float ax = 0.38f, ay = 0.42f, ar = 0.13f, bx = 0.6f, by = 0.58f, br = 0.09f; // square patch blobs
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
            {
                float u = (x + 0.5f) / 256f, w = (y + 0.5f) / 256f;
                float fade = Mathf.Clamp01(Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(w, 1f - w)) / 0.08f);
                float fb = TextureFactory.Fbm(u, w, 6, 6, 4, seed);
                Color c = Color.black; float a = 0f;
                switch (kind)
                {
                    case 0: a = cr[y * 256 + x] * 0.9f; c = dark;
                        // The second square is tested last, so where the two overlap it sets the
                        // colour. A pale 0.012 rim outside a square can override the crack colour
                        // but only raises alpha.
                        foreach (var (cx, cy, rad) in new[] { (ax, ay, ar), (bx, by, br) })
                        {
                            float dstm = Mathf.Max(Mathf.Abs(u - cx), Mathf.Abs(w - cy)) - rad + (TextureFactory.Noise(u, w, 40, 40, seed + 9) - 0.5f) * 0.03f;
                            if (dstm < 0f) { c = new Color(0.16f, 0.15f, 0.13f) * (0.8f + 0.4f * fb); a = 0.95f; }
                            else if (dstm < 0.012f) { c = new Color(0.58f, 0.57f, 0.53f); a = Mathf.Max(a, 0.8f); }
                        }
                        break;
                    case 1: // rust streak narrowing toward the top
                        float rust_f = 1f - w;
                        // The half-width goes from 0.04 at w=0 to 0.16 at w=1 and is then scaled
                        // 0.8..1.3 by fbm. The waver term shifts the streak centre by up to ±0.06.
                        float halfw = Mathf.Lerp(0.16f, 0.04f, rust_f) * (0.8f + 0.5f * fb);
                        float waver = (TextureFactory.Fbm(w, 0.3f, 1, 5, 3, seed + 3) - 0.5f) * 0.12f;
                        float dd = Mathf.Abs(u - 0.5f - waver);
                        // The alpha factor clamp(0.15 + w) is 0.15 at w=0 and reaches full
                        // strength from w=0.85.
                        a = Mathf.Clamp01(1f - dd / halfw) * Mathf.Clamp01(1.15f - rust_f) * (0.5f + 0.5f * fb) * 0.85f;
                        c = rust * (0.75f + 0.5f * fb); break;
                    case 2: // scum band around 0.75 with a streaky halo below
                        float band = Mathf.Clamp01(1f - Mathf.Abs(w - 0.75f) / 0.035f);
                        // The halo rises linearly from 0 at w=0 to 0.55 just below the band and is
                        // streaked by drip noise.
                        float halo = w < 0.75f ? Mathf.Clamp01(w / 0.75f) * 0.55f : 0f;
                        float drip = TextureFactory.Fbm(u, w, 12, 3, 3, seed + 5);
                        a = Mathf.Clamp01(band * 0.85f + halo * (0.4f + 0.8f * drip)); c = Color.Lerp(scum, scum * 0.6f, band);
                        // Scum replaces the border fade with a left/right fade only, so the band
                        // and halo run to the w edges.
                        fade = Mathf.Clamp01(Mathf.Min(u, 1f - u) / 0.05f); break;
                    default: // wet: faint round patch in the middle
                        // The distance is doubled and perturbed by fbm; alpha stays at its 0.55
                        // peak for rd ≤ 0.65 and is zero by rd=1.
                        float rd = Vector2.Distance(new Vector2(u, w), new Vector2(0.5f, 0.5f)) * 2f + (fb - 0.5f) * 0.5f;
                        a = Mathf.Clamp01((1f - rd) / 0.35f) * 0.55f; c = wet; break;
                }
                a *= fade;
                px[y * 256 + x] = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), (byte)(Mathf.Clamp01(a) * 255));
            }
            t.SetPixels32(px); t.Apply(true, true);
            return BackroomsLevel0.Plugin.Keep(t);
        }
    }
}
