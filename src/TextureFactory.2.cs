using UnityEngine;

namespace BackroomsLevel0
{
    // Procedural textures for the Level 0 shell, all generated at runtime from math,
    // no imported art. Kept smooth and slightly degraded rather than high-frequency
    // speckle, which causes moiré at small scale.
    internal static class TextureFactory
    {
        /// <summary>
        /// Each texture is built on first access and then cached for the rest of the process.
        /// </summary>
        private static Texture2D wallpaper, carpet, ceiling, panel, mask;

        // Wallpaper: panel seams, a diamond lattice, aged stains. Taller than wide (2:3).
        public static Texture2D Wallpaper => wallpaper ??= MakeWallpaper(512, 768);
        // Carpet: smooth, soiled beige with a rare wet patch.
        public static Texture2D Carpet => carpet ??= MakeCarpet(512);
        // Ceiling: two lay-in tiles per side with a darker grid between them.
        public static Texture2D Ceiling => ceiling ??= MakeCeiling(512);
        // Diffuser panel: pale, in a thin border, so the material's emission carries it.
        public static Texture2D Panel => panel ??= MakePanel(128, 256);
        // Solid green linear mask.
        public static Texture2D Mask => mask ??= MakeSolid(new Color(0f, 1f, 0f, 1f), true, "BR_Mask");

        internal static Texture2D NewTex(int w, int h, string name, bool linear = false)
        {
            // Mipmaps are on, and every texture here ends with Apply(true, true), which rebuilds
            // the mips and drops the CPU-side copy. After that the pixels can no longer be read or
            // rewritten from script.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, linear) { name = name };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        internal static Texture2D MakeSolid(Color c, bool linear, string name)
        {
            var tex = NewTex(4, 4, name, linear);
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }

        // ---------- cheap hash noise, GPU-free and deterministic ----------

        // Integer hash -> [0,1]. Deterministic across worker threads: no shared state.
        internal static float Hash(int x, int y, int seed)
        {
            // The multiplications overflow on purpose. In a checked build they would throw instead
            // of wrapping.
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 1442695041;
                h = (h ^ (h >> 13)) * 1274126177;
                // Keeps the low 24 bits and divides by 2^24-1, so the result is always in [0,1].
                // The sign bits from the arithmetic shifts are masked away here.
                return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777215f;
            }
        }

        // Bilinear value noise over a periodic lattice of px x py cells. Periodic so the
        // tiled textures close without seams.
        internal static float Noise(float u, float v, int px, int py, int seed)
        {
            float fx = u * px, fy = v * py;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            // Smoothstep has zero slope at the lattice points, so no creases show along cell
            // borders.
            tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);   // smoothstep
            // Wrapping the upper corner makes the last cell blend back into the first. For
            // example, px=4, u=0.9 gives fx=3.6, x0=3 and bx=Mod(4,4)=0, so the texture edges meet
            // without a seam.
            int ax = Mod(x0, px), bx = Mod(x0 + 1, px), ay = Mod(y0, py), by = Mod(y0 + 1, py);
            float h00 = Hash(ax, ay, seed), h10 = Hash(bx, ay, seed);
            float h01 = Hash(ax, by, seed), h11 = Hash(bx, by, seed);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty);
        }

        // Fractal: octaves of value noise, each half the scale of the last. `baseX/Y` is
        // the lattice frequency of the first octave, in cells per texture.
        internal static float Fbm(float u, float v, int baseX, int baseY, int octaves, int seed)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                // Frequencies double each octave and stay integer multiples of baseX/baseY, so
                // every octave stays periodic and the sum still tiles.
                int mult = 1 << o;
                // The offset seed gives each octave its own lattice values rather than a rescaled
                // copy of the first.
                sum += Noise(u, v, baseX * mult, baseY * mult, seed + o * 31) * amp;
                norm += amp; amp *= 0.5f;
            }
            // Normalising keeps the result in [0,1]. With 4 octaves, norm = 0.5+0.25+0.125+0.0625
            // = 0.9375. octaves must be at least 1, or this divides zero by zero.
            return sum / norm;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -1 % 8 is -1; adding m and taking % again gives
        /// 7. This is also what wraps x0+1 == px back to 0.
        /// </summary>
        internal static int Mod(int a, int m) => ((a % m) + m) % m;

        // Builds a Color32 from a Color with the channels clamped and alpha forced to 1.
        internal static Color32 ToC32(Color c) => new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);

        // ---------- textures ----------

        // Wallpaper. Vertical seams every 64px: two darker columns and one darker column
        // on the other side, with a lighter hairline beside them. Over that a diamond
        // lattice, fine grain, mottle and stains, darker near the top and bottom edges.
        private static Texture2D MakeWallpaper(int w, int h)
        {
            var tex = NewTex(w, h, "BR_Wallpaper", false);
            var px = new Color32[w * h];
            Color baseCol = new Color(0.770f, 0.710f, 0.400f);      // muted yellow
            Color stain = new Color(0.520f, 0.420f, 0.220f);

            // Each callback writes only row y of px, so rows never overlap in the shared array.
            TexBake.Rows(h, y =>
            {
                // Samples at texel centres, so u and v stay strictly inside (0,1) and match the
                // periodic lattice.
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    Color c = baseCol;

                    // Panel seam: columns 0-1 and 63 of each 64px panel are a touch darker,
                    // column 2 a hairline lighter.
                    int col = x % 64;
                    // 64 divides the 512 width, so seams land the same on both edges when the
                    // texture repeats. Any new width must stay a multiple of 64.
                    if (col < 2 || col == 63) c *= 0.93f;
                    else if (col == 2) c *= 1.03f;

                    // Diamond lattice: L1 distance from the centre of each 64px cell,
                    // alternate rows of cells shifted by half a cell. A thin dark line at
                    // distance 17 with a lighter edge next to it.
                    int ry = y % 64;
                    // off alternates 0 and 32 per 64px row of cells. 768 is 12 rows, an even
                    // count, so the alternation also closes vertically.
                    int off = ((y / 64) & 1) * 32;
                    // d is 0 at a cell centre (x+off=32, ry=32) and reaches 64 at the corners. The
                    // line at 17 traces a diamond about a quarter of the cell out.
                    float d = Mathf.Abs((x + off) % 64 - 32) + Mathf.Abs(ry - 32);
                    float delta = Mathf.Abs(d - 17f);
                    if (delta < 1.3f) c *= 0.955f;
                    else if (delta < 2.3f) c *= 1.02f;
                    // A small darker spot at each cell centre.
                    if (d < 2.5f) c *= 0.96f;

                    // Paper grain, modest mottle, aged stains low on the texture.
                    float grain = Noise(u, v, 256, 384, 11) - 0.5f;
                    float mottle = Fbm(u, v, 4, 3, 4, 23) - 0.5f;
                    c *= 1f + grain * 0.06f + mottle * 0.10f;

                    float stainn = Fbm(u, v, 8, 6, 5, 47);
                    // upper is 1 at v=0 and falls to 0 at v=0.28, which biases stains toward the
                    // low-v rows.
                    float upper = Mathf.Clamp01(1f - v / 0.28f);
                    float sm = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((stainn * 0.9f + upper * 0.75f - 0.72f) * 4f));
                    c = Color.Lerp(c, stain, sm * 0.55f);
                    // Stain boundary as a thin darker line.
                    float val = stainn * 0.9f + upper * 0.75f - 0.72f;
                    if (Mathf.Abs(val) < 0.012f) c *= 0.88f;

                    // Darkening toward the top edge.
                    if (v > 0.94f) c *= Mathf.Lerp(1f, 0.86f, (v - 0.94f) / 0.06f);
                    // A darker band along the bottom edge.
                    if (v < 0.035f) c *= 0.75f;

                    px[y * w + x] = ToC32(c);
                }
            });
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }

        // Carpet: per-texel crumb noise, 2x2-texel blobs and larger clumps, a rare wet
        // patch and a mild broad variation. No directional pile.
        private static Texture2D MakeCarpet(int n)
        {
            var tex = NewTex(n, n, "BR_Carpet", false);
            var px = new Color32[n * n];
            Color baseCol = new Color(0.55f, 0.48f, 0.33f);          // soiled beige
            Color wet = new Color(0.33f, 0.27f, 0.17f);

            TexBake.Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    float crumb = Hash(x, y, 5) - 0.5f;
                    float blob = Noise(u, v, 128, 128, 9) - 0.5f;     // 4x4 texels per lattice cell at 512
                    float clump = Fbm(u, v, 6, 6, 4, 17) - 0.5f;
                    Color c = baseCol * (1f + crumb * 0.16f + blob * 0.12f + clump * 0.14f);

                    // Wet patches where the low-frequency noise exceeds 0.56.
                    float wetn = Fbm(u, v, 3, 3, 5, 71);
                    // The blend starts at wetn=0.56 and is full by about 0.727.
                    float wm = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((wetn - 0.56f) * 6f));
                    // Wet areas are never more than 70% wet colour, so crumb texture still shows
                    // through.
                    c = Color.Lerp(c, wet * (1f + crumb * 0.10f), wm * 0.7f);

                    // Mild isotropic broad variation.
                    float w2 = Fbm(u, v, 2, 2, 3, 91);
                    c *= 1f + (w2 - 0.5f) * 0.12f;

                    px[y * n + x] = ToC32(c);
                }
            });
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }

        // Ceiling: 2x2 lay-in tiles of half the texture each, with a darker grid band
        // 3px wide on each tile edge. Grime near the grid, sparse dust specks, mild tone
        // noise and one faint ring stain on a single tile.
        private static Texture2D MakeCeiling(int n)
        {
            var tex = NewTex(n, n, "BR_Ceiling", false);
            var px = new Color32[n * n];
            Color tile = new Color(0.840f, 0.810f, 0.720f);
            Color grid = new Color(0.620f, 0.600f, 0.550f);
            Color stainCol = new Color(0.660f, 0.560f, 0.360f);
            // n must be even for the two tiles to meet exactly at the texture edges.
            int half = n / 2;          // one tile

            TexBake.Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    int tx = x % half, ty = y % half;
                    // Distance to the nearest tile edge on either axis.
                    int dEdge = Mathf.Min(Mathf.Min(tx, half - 1 - tx), Mathf.Min(ty, half - 1 - ty));
                    Color c;
                    if (dEdge < 3)
                    {
                        // The middle row of each 3px band is lifted by 12%, which reads as a
                        // highlight on the grid bar.
                        c = grid * (dEdge == 1 ? 1.12f : 1f);
                    }
                    else
                    {
                        c = tile;
                        // Faint darker ring where the grid line meets the tile (grime).
                        if (dEdge < 6) c *= 0.93f;
                        // Settled dust: rare tiny low-contrast specks.
                        float spark = Hash(x, y, 3);
                        if (spark > 0.985f) c *= 0.72f;
                        else if (spark > 0.960f) c *= 0.88f;
                        // Mild shared tone noise.
                        float tn = Noise(u, v, 64, 64, 13) - 0.5f;
                        c *= 1f + tn * 0.06f;
                        // One faint ring stain on a single tile.
                        if ((x / half) + 2 * (y / half) == 1)
                        {
                            // The ring centre sits at 55% and 45% of the tile. The radius is
                            // normalised so r=1 at a third of a tile.
                            float dx = tx - half * 0.55f, dy = ty - half * 0.45f;
                            float r = Mathf.Sqrt(dx * dx + dy * dy) / (half * 0.33f);
                            // Fbm perturbs the radius by up to 0.35, so the stain edge is
                            // irregular rather than a perfect circle.
                            float wob = Fbm(u, v, 8, 8, 3, 29) * 0.35f;
                            float dn = r + wob;
                            if (dn < 1f) c = Color.Lerp(c, stainCol, 0.25f * (1f - dn));
                            // This draws the tide mark along the distorted radius-1 boundary.
                            if (Mathf.Abs(dn - 1f) < 0.035f) c = Color.Lerp(c, stainCol, 0.5f);
                        }
                    }
                    px[y * n + x] = ToC32(c);
                }
            });
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }

        // Diffuser panel: a 6px frame strip around a pale diffuser with a fine lens
        // ripple, two soft bright bands and rare dark flecks. The material's emission
        // is the light source.
        private static Texture2D MakePanel(int w, int h)
        {
            var tex = NewTex(w, h, "BR_Panel", false);
            var px = new Color32[w * h];
            Color diffuser = new Color(1.00f, 0.980f, 0.900f);
            Color frame = new Color(0.780f, 0.770f, 0.730f);

            TexBake.Rows(h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    // Border strip 6px forms the outer frame, darker on its outer 2px.
                    int edge = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                    Color c;
                    if (edge < 6)
                    {
                        c = frame * (edge < 2 ? 0.85f : 1f);
                    }
                    else
                    {
                        // Lens cells: a 6px diamond ripple.
                        int gx = x % 6, gy = y % 6;
                        // gx and gy run 0 to 5, so dn spans 0.2 to 1 and the lens factor spans
                        // 0.956 to 1.02.
                        float dn = (Mathf.Abs(gx - 2.5f) + Mathf.Abs(gy - 2.5f)) / 5f;
                        c = diffuser * (0.94f + dn * 0.08f);
                        // Two soft vertical bright bands at 30% and 70% of the width.
                        float t1 = Mathf.Abs(x - w * 0.3f) / (w * 0.12f);
                        float t2 = Mathf.Abs(x - w * 0.7f) / (w * 0.12f);
                        // Each band fades to nothing 12% of the width from its centre, about 15px
                        // at w=128.
                        float tube = Mathf.Max(0f, 1f - Mathf.Min(t1, t2));
                        c *= 0.95f + tube * 0.05f;
                        // Rare dark flecks in 3px clusters.
                        float hd = Hash(x / 3, y / 3, 77);
                        if (hd > 0.996f) c *= 0.45f;
                    }
                    px[y * w + x] = ToC32(c);
                }
            });
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }
    }

    // Textures and material registrations for the MaterialKeys the asynchronous
    // generator uses.
    internal static class AsyncTextures
    {
        private static Texture2D concrete, floor, ceiling, hazard;

        /// <summary>
        /// The lambdas delay texture generation until the library invokes them. The null-coalescing
        /// fields mean each texture is built at most once.
        /// </summary>
        public static void Register()
        {
            // Surface finishes: each role gets its own roughness.
            MaterialLibrary.Register("async_concrete", () => concrete ?? (concrete = Concrete("BR_async_concrete")), roughness: 0.15f);
            MaterialLibrary.Register("async_floor", () => floor ?? (floor = FloorTiles("BR_async_floor")), roughness: 0.35f);
            MaterialLibrary.Register("async_ceiling", () => ceiling ?? (ceiling = CeilingGrid("BR_async_ceiling")), roughness: 0.1f);
            MaterialLibrary.Register("async_hazard", () => hazard ?? (hazard = Hazard("BR_async_hazard")), roughness: 0.3f);
            // Cabinets: worn furniture texture, tinted grey-green.
            MaterialLibrary.Register("async_cabinet",
                () => FurnitureTextureGen.Worn, roughness: 0.35f, texScale: 0.2f,
                multiplyColor: new Color(0.22f, 0.28f, 0.28f));
            // Darker cabinets: same finish, darker tint.
            MaterialLibrary.Register("async_cabinet_dark",
                () => FurnitureTextureGen.Worn, roughness: 0.4f, texScale: 0.2f,
                multiplyColor: new Color(0.11f, 0.13f, 0.13f));
            // Emissive diffuser panels, pale blue light.
            MaterialLibrary.Register("async_panel", () => TextureFactory.Panel, 0.45f, 0f, true,
                null, 0.95f, new Color(0.55f, 0.85f, 1.0f));
            // Status lights: untextured tinted emissive materials.
            MaterialLibrary.Register("async_led_green", null, 0.6f, 0f, true,
                new Color(0.25f, 1f, 0.40f), 0.14f, new Color(0.25f, 1f, 0.40f));
            MaterialLibrary.Register("async_led_amber", null, 0.6f, 0f, true,
                new Color(1f, 0.62f, 0.15f), 0.14f, new Color(1f, 0.60f, 0.12f));
            MaterialLibrary.Register("async_led_red", null, 0.6f, 0f, true,
                new Color(1f, 0.20f, 0.15f), 0.12f, new Color(1f, 0.15f, 0.10f));
            // Dim green terminal screen.
            MaterialLibrary.Register("async_screen", null, 0.8f, 0f, true,
                new Color(0.12f, 0.30f, 0.22f), 0.07f, new Color(0.35f, 1.0f, 0.6f));
        }

        // 512x1024 grey concrete; the height spans 4.2 m. Mottle, sparse dark pits and
        // per-texel grain, joints every half width and every 1.05 m of height, and tie
        // holes near each panel corner.
        private static Texture2D Concrete(string name)
        {
            var tex = TextureFactory.NewTex(512, 1024, name, false);
            var px = new Color32[512 * 1024];
            Color baseCol = new Color(0.50f, 0.52f, 0.49f);
            TexBake.Rows(1024, y =>
            {
                float v = (y + 0.5f) / 1024f;
                // 4.2 m over 1024 rows is an exact multiple of the 1.05 m joint, giving 4 panels.
                // Joints therefore fall at both v=0 and v=1, and the texture tiles.
                float metres = v * 4.2f;
                for (int x = 0; x < 512; x++)
                {
                    float u = (x + 0.5f) / 512f;
                    // su counts panels across, two per texture width.
                    float su = u * 2f;
                    float mottle = TextureFactory.Fbm(u, v, 6, 12, 4, 811) - 0.5f;
                    float crumb = TextureFactory.Hash(x, y, 812) < 0.012f ? -0.12f : 0f;
                    Color c = baseCol * (1f + mottle * 0.16f + crumb
                        + (TextureFactory.Hash(x, y, 813) - 0.5f) * 0.03f);

                    // Joints: darker lines every half width (panel) and every 1.05 m (height).
                    float jv = Mathf.Abs(su - Mathf.Round(su));
                    // Multiplying by 1.05 turns the fraction back into metres. 0.006 m is about
                    // 1.5 rows, roughly matching jv's 0.006 panel, which is about 1.5 columns.
                    float jh = Mathf.Abs(metres / 1.05f - Mathf.Round(metres / 1.05f)) * 1.05f;
                    if (jv < 0.006f || jh < 0.006f) c *= 0.55f;
                    else if (jv < 0.012f || jh < 0.012f) c *= 0.85f;
                    // Tie holes: faint crater dots near each panel corner.
                    float vs = metres / 1.05f;
                    // fu and fv are the position inside the current panel, both in [0,1).
                    float fu = su - Mathf.Floor(su), fv = vs - Mathf.Floor(vs);
                    foreach (var ou in new[] { 0.15f, 0.85f })
                    foreach (var ov in new[] { 0.15f, 0.85f })
                    {
                        // dy is scaled by the panel height so that radii are measured in roughly
                        // the same units both ways.
                        float dx = fu - ou, dy = (fv - ov) * 1.05f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        if (r < 0.012f) c *= 0.45f;
                        else if (r < 0.02f) c *= 0.85f;
                    }
                    px[y * 512 + x] = TextureFactory.ToC32(c);
                }
            });
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }

        // 512x512, 2x2 tiles of 256px, each tile a slightly different grey (±3%), with
        // per-texel grain and broad noise. 3px dark grout, a lit edge and a shadowed edge.
        private static Texture2D FloorTiles(string name)
        {
            var tex = TextureFactory.NewTex(512, 512, name, false);
            var px = new Color32[512 * 512];
            Color baseCol = new Color(0.55f, 0.57f, 0.55f);
            for (int y = 0; y < 512; y++)
            for (int x = 0; x < 512; x++)
            {
                int tx = x / 256, ty = y / 256;   // 2x2 tile cells
                int lx = x % 256, ly = y % 256;
                // Per-tile tone is hashed on the tile index, so all texels of a tile share it. The
                // grain and Fbm terms vary per texel.
                float dark = (TextureFactory.Hash(tx, ty, 821) - 0.5f) * 0.06f
                           + (TextureFactory.Hash(x, y, 822) - 0.5f) * 0.05f
                           + (TextureFactory.Fbm((x + 0.5f) / 512f, (y + 0.5f) / 512f, 4, 4, 3, 823) - 0.5f) * 0.08f;
                Color c = baseCol * (1f + dark);
                // The order of these tests sets precedence: grout wins over the edge bands, and
                // lit wins over shadow where they meet at corners.
                if (lx < 3 || ly < 3) c *= 0.35f;                                   // grout
                else if (lx < 6 || ly > 251) c *= 1.06f;                            // lit edge
                else if (lx > 251 || ly < 6) c *= 0.90f;                            // shadowed edge
                px[y * 512 + x] = TextureFactory.ToC32(c);
            }
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }

        // 256x256, 2x2 dark tiles of 128px with ±4% grain and a 3px lighter metal grid.
        private static Texture2D CeilingGrid(string name)
        {
            var tex = TextureFactory.NewTex(256, 256, name, false);
            var px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                Color c = new Color(0.30f, 0.32f, 0.33f) * (1f + (TextureFactory.Hash(x, y, 831) - 0.5f) * 0.08f);
                int lx = x % 128, ly = y % 128;
                // The grid replaces the colour outright, so the grain only shows inside the tiles.
                if (lx < 3 || ly < 3) c = new Color(0.55f, 0.57f, 0.58f);            // metal grid
                px[y * 256 + x] = TextureFactory.ToC32(c);
            }
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }

        // 256x128, diagonal stripes of blue and off-white, each 32px wide, with mild
        // broad noise.
        private static Texture2D Hazard(string name)
        {
            var tex = TextureFactory.NewTex(256, 128, name, false);
            var px = new Color32[256 * 128];
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 256; x++)
            {
                // (x+y)/32 changes every 32 steps along the diagonal. 256 and 128 are multiples of
                // 64, so the stripe pattern wraps on both axes.
                Color c = ((x + y) / 32 % 2 == 0) ? new Color(0.12f, 0.26f, 0.62f) : new Color(0.86f, 0.87f, 0.85f);
                // The 8x4 lattice follows the 2:1 aspect, keeping the noise cells square in
                // texels.
                c *= 1f + (TextureFactory.Fbm((x + 0.5f) / 256f, (y + 0.5f) / 128f, 8, 4, 2, 841) - 0.5f) * 0.25f;
                px[y * 256 + x] = TextureFactory.ToC32(c);
            }
            tex.SetPixels32(px); tex.Apply(true, true); return tex;
        }
    }
}
