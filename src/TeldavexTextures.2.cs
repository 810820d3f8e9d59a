/*
 * Builds the level's procedural textures and registers them by key with MaterialLibrary, each
 * paired with a smoothness value. Register wraps every generator in a delegate that caches its
 * Texture2D, so pixels are computed only when that delegate runs, and later calls reuse the
 * result. Wallpaper, carpet and office materials go through Variants, which registers three keys
 * whose seeds and tint multipliers differ. Each generator fills a Color32 array row by row through
 * TexBake.Rows, adding hash noise and Field samples (a precomputed Fbm grid sampled with
 * wraparound), then uploads the array and builds mipmaps.
 */
using System;
using UnityEngine;

namespace BackroomsLevel0
{
    // Procedural material textures. Each wallpaper and floor material has 3 tonal variants for cross-tile variety.
    internal static class TeldavexTextures
    {
        /// <summary>
        /// Filled by the first call of the matching registered delegate through ??= and returned as
        /// is afterwards; the same holds for the two fields below.
        /// </summary>
        private static Texture2D door;
        private static Texture2D stop;
        private static Texture2D officeDoor;

        /// <summary>
        /// Chevron divides this span and the height below by SX and SY, giving 4 / 0.4444 = 9
        /// pattern units across the texture and 4.2 / 0.41 ≈ 10.24 up; 9 units hold 18 whole cells
        /// of 0.5.
        /// </summary>
        public const float WallpaperSpan = 4f;
        private const float WallpaperHeight = 4.2f;
        private const float SX = 0.44444445f;
        private const float SY = 0.41f;

        public static void Register()
        {
            // Seeds step by 13 per variant, so the plain wallpaper uses 400, 413 and 426, and its
            // stain strength 0.06 + 0.04v gives 0.06, 0.10 and 0.14; mold is 0 here, so only the
            // dark wallpaper speckles.
            Variants("l0_wallpaper", 0.12f, (k, v) => Chevron(k,
                new Color(0.90f, 0.82f, 0.59f) * Tone(v), 400 + v * 13, 0.06f + 0.04f * v, 0f),
                new Vector2(0.5f, 1f));
            Variants("l0_carpet", 0.06f, (k, v) => Carpet(k, new Color(0.60f, 0.53f, 0.38f) * Tone(v), 410 + v * 13, 0.25f));
            Variants("dark_wallpaper", 0.10f, (k, v) => Chevron(k, new Color(0.62f, 0.56f, 0.40f) * Tone(v), 420 + v * 13, 0.35f, 0.5f),
                new Vector2(0.5f, 1f));
            Variants("dark_carpet", 0.12f, (k, v) => Carpet(k, new Color(0.45f, 0.41f, 0.30f) * Tone(v), 430 + v * 13, 0.6f));

            Variants("off_wall", 0.20f, (k, v) => Drywall(k, new Color(0.75f, 0.74f, 0.70f) * Tone(v), 440 + v * 13));
            Variants("off_carpettile", 0.06f, (k, v) => CarpetTiles(k, new Color(0.40f, 0.44f, 0.49f) * Tone(v), 450 + v * 13));

            // Single textures rather than variants; the third argument is the smoothness, as in
            // Variants.
            MaterialLibrary.Register("feat_door", () => door ??= Door("BR_feat_door"), 0.35f);
            MaterialLibrary.Register("office_door", () => officeDoor ??= OfficeDoor("BR_office_door"), 0.45f);
            MaterialLibrary.Register("feat_stop", () => stop ??= StopFace("BR_feat_stop"), 0.4f);
        }

        // 5x7 glyphs spelling the sign's lettering.
        private static readonly string[] Glyphs = {
            "01111100001000001110000010000111110", // S
            "11111001000010000100001000010000100", // T
            "01110100011000110001100011000101110", // O
            "11110100011000111110100001000010000"  // P
        };

        /// <summary>
        /// Renders a red octagon with a white ring, dimmed white outside the octagon and white
        /// block letters from Glyphs, then applies a low-frequency tint from a fixed seed and
        /// per-pixel grain.
        /// </summary>
        private static Texture2D StopFace(string name)
        {
            var t = TextureFactory.NewTex(512, 512, name);
            var px = new Color32[512 * 512];
            var red = new Color(0.62f, 0.07f, 0.06f);
            var white = new Color(0.90f, 0.89f, 0.85f);
            var low = new Field(32, 3, 3, 991);
            // Four glyphs at a pitch of 0.14, each drawn 0.105 wide, end at 3 × 0.14 + 0.105 =
            // 0.525, which is exactly this width, so the text runs from u 0.2375 to 0.7625.
            const float textW = 0.84f / 1.6f;
            TexBake.Rows(512, y =>
            {
                for (int x = 0; x < 512; x++)
                {
                    float u = (x + 0.5f) / 512f, v = (y + 0.5f) / 512f;
                    float nx = (u - 0.5f) * 2f, ny = (v - 0.5f) * 2f;
                    // Pixel coordinates are mapped to [-1, 1] before vg is scaled by 1 / 0.9239.
                    // At the centre lum is 0; at the middle of an edge (nx = 1, ny = 0) it is
                    // about 1.082, which falls in the dimmed outer region.
                    float lum = vg(nx, ny) / 0.9239f; // normalised octagon distance
                    // The white ring is 0.86 < lum < 0.95; a lum of exactly 0.95 goes to the
                    // dimmed white below, and anything under 0.86 stays red.
                    Color c = lum is > 0.86f and < 0.95f ? white : red;
                    if (lum >= 0.95f)
                    {
                        c = white * 0.85f;
                    }
                    // 5x7 glyph lettering
                    float tx = u - (0.5f - textW / 2f), ty = 0.65f - v;
                    // ty counts down from v = 0.65, so the letters span v 0.35 to 0.65 and glyph
                    // row 0 (the string's first five characters) sits at the top.
                    if (tx >= 0 && tx < textW && ty >= 0 && ty < 0.30f)
                    {
                        // gi picks the letter and lx is the offset inside its 0.14 slot; the last
                        // 0.035 of each slot is the gap between letters. Example: tx = 0.30 gives
                        // gi = 2 and lx = 0.02, inside the third glyph.
                        int gi = (int)Mathf.Floor(tx / 0.14f);
                        float lx = tx - gi * 0.14f;
                        if (gi < 4 && lx < 0.105f)
                        {
                            // Maps the 0.105 × 0.30 cell to 5 columns and 7 rows; the clamps hold
                            // the indices to 0..4 and 0..6. In the example, lx = 0.02 gives column
                            // 0.
                            int gx = Mathf.Clamp(Mathf.FloorToInt(lx / 0.105f * 5f), 0, 4);
                            int gy = Mathf.Clamp(Mathf.FloorToInt(ty / 0.30f * 7f), 0, 6);
                            if (Glyphs[gi][gy * 5 + gx] == '1')
                            {
                                c = white;
                            }
                        }
                    }
                    // Both terms are centred so that a sample of 0.5 leaves the colour unchanged;
                    // the low field is weighted 0.12 and the hash grain 0.03.
                    c *= 1f + (low.At(u, v) - 0.5f) * 0.12f + (TextureFactory.Hash(x, y, 5) - 0.5f) * 0.03f;
                    px[y * 512 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            // Builds mipmaps and releases the CPU-side pixel copy, so scripts can no longer read
            // or write the pixels afterwards.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Brightness factor per variant index: 0 gives 1.00, 1 gives 0.975, and any other value
        /// gives 1.025.
        /// </summary>
        private static float Tone(int v) => v == 0 ? 1.00f : v == 1 ? 0.975f : 1.025f;

        // Octagonal distance from the centre.
        internal static float vg(float x, float y) => Mathf.Max(Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)), (Mathf.Abs(x) + Mathf.Abs(y)) / 1.4142f);

        /// <summary>
        /// Precomputes an n × n grid of TextureFactory.Fbm values, so each per-pixel lookup is four
        /// array reads instead of a call to Fbm.
        /// </summary>
        private class Field
        {
            private readonly float[] f;
            private readonly int n;
            /// <summary>
            /// lattice and octaves go straight to Fbm for both axes; samples are taken at cell
            /// centres, (x + 0.5) / n.
            /// </summary>
            public Field(int n, int lattice, int octaves, int seed)
            {
                this.n = n;
                f = new float[n * n];
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        f[y * n + x] = TextureFactory.Fbm((x + 0.5f) / n, (y + 0.5f) / n, lattice, lattice, octaves, seed);
                    }
                }
            }
            // Bilinear gather with periodic wrap (no seams)
            public float At(float u, float v)
            {
                // Shifts by half a cell so that a u at a cell centre lands exactly on that stored
                // sample.
                float fx = u * n - 0.5f, fy = v * n - 0.5f;
                int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
                float tx = fx - x0, ty = fy - y0;
                // Wraps indices into [0, n) even when they are negative. Example with n = 32 and u
                // = 0.01: fx = -0.18, x0 = -1, tx = 0.82, x1 = 31 and x2 = 0, so the left edge
                // blends the last and first columns.
                int x1 = ((x0 % n) + n) % n, x2 = (x1 + 1) % n, y1 = ((y0 % n) + n) % n, y2 = (y1 + 1) % n;
                float a = f[y1 * n + x1], b = f[y1 * n + x2], c = f[y2 * n + x1], d = f[y2 * n + x2];
                return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
            }
        }

        /// <summary>
        /// Registers key, key~1 and key~2, each with its own lazily filled texture; gen receives
        /// the name "BR_" + that key and the variant index 0, 1 or 2.
        /// </summary>
        private static void Variants(string key, float smooth, Func<string, int, Texture2D> gen,
                                     Vector2? tiling = null)
        {
            for (int v = 0; v < 3; v++)
            {
                Texture2D cached = null;
                // Variant 0 keeps the bare key, so a lookup of the plain name gets the first
                // variant.
                string k = v == 0 ? key : key + "~" + v;
                // The copy is needed because a C# for loop shares one variable across iterations;
                // a delegate capturing v directly would see 3.
                int vv = v;
                // cached is declared inside the loop, so each key's delegate keeps its own
                // texture; the first call generates it and later calls return it.
                MaterialLibrary.Register(k, () => cached ?? (cached = gen("BR_" + k, vv)), smooth);
                if (tiling.HasValue)
                {
                    // Set on the spec of the key just registered; in Register only the wallpapers
                    // pass a tiling.
                    MaterialLibrary.Spec(k).Tiling = tiling.Value;
                }
            }
        }

        // ---- Pattern layers ---------------------------------------------------------------

        private static Texture2D Chevron(string name, Color bg, int seed, float stain, float mold)
        {
            var t = TextureFactory.NewTex(2048, 2048, name);
            var px = new Color32[2048 * 2048];
            // Three independent masks from offset seeds: fabric tone, damp staining and mold
            // placement.
            var low = new Field(96, 4, 4, seed);       // fabric low frequency break-up
            var damp = new Field(96, 6, 4, seed + 7);
            var moldMask = new Field(96, 9, 3, seed + 11);
            // Line and dash colours derive from bg, so each variant's tone multiplier carries
            // through the whole pattern.
            var darkLine = new Color(bg.r * 0.86f, bg.g * 0.80f, bg.b * 0.74f);
            var lightLine = Color.Lerp(bg, Color.white, 0.22f);
            var grey = Color.Lerp(bg, new Color(0.62f, 0.62f, 0.57f), 0.33f);
            var rose = Color.Lerp(bg, new Color(bg.r * 0.92f, bg.g * 0.80f, bg.b * 0.74f), 0.75f);
            var pale = Color.Lerp(bg, Color.white, 0.28f);
            var stainCol = new Color(bg.r * 0.80f, bg.g * 0.72f, bg.b * 0.56f);
            var moldCol = new Color(0.22f, 0.24f, 0.16f);
            TexBake.Rows(2048, y =>
            {
                float v = (y + 0.5f) / 2048f;
                // rv and ru are pattern coordinates; k changes every 0.0065 units of rv and keys
                // the jitter of stripe edges and chevron widths per row band.
                float rv = v * WallpaperHeight / SY;
                int k = Mathf.FloorToInt(rv / 0.0065f);
                for (int x = 0; x < 2048; x++)
                {
                    float u = (x + 0.5f) / 2048f;
                    float ru = u * WallpaperSpan / SX;
                    // Each pattern unit holds two cells 0.5 wide; stripes sit on cell borders and
                    // the chevron motif at cell centres.
                    int h = Mathf.FloorToInt(ru / 0.5f); // cell index (2 per unit)
                    float rel = ru - h * 0.5f;
                    // w is the distance to the nearest cell border. Example: rel = 0.45 gives w =
                    // 0.05.
                    float w = Mathf.Abs(rel > 0.25f ? rel - 0.5f : rel);
                    // Jitter lies within ±0.005, and stripe edges use only 0.3 of it, about
                    // ±0.0015.
                    float jit = (TextureFactory.Hash(k, h, seed) - 0.5f) * 0.01f;
                    Color c = bg;
                    // Stripe bands by w: above 0.052 a dark line, 0.042 to 0.052 a background gap,
                    // 0.031 to 0.042 a light line, and below 0.031 a dashed core. The example w =
                    // 0.05 stays under 0.052 even with jitter, so it falls in the gap.
                    if (w < 0.062f)
                    {
                        // stripe: dark outer line, gap, light line, tri-colour dashed core
                        if (w + jit * 0.3f > 0.052f)
                        {
                            c = darkLine;
                        }
                        else if (w > 0.042f)
                        {
                            c = bg;
                        }
                        else if (w + jit * 0.3f > 0.031f)
                        {
                            c = lightLine;
                        }
                        else
                        {
                            // Dashes repeat every 0.12 along rv and slant with w; each period
                            // holds 0.038 of grey, 0.028 of rose and 0.054 of pale.
                            float dash = Mathf.Repeat(rv + w * 1.3f + jit, 0.12f);
                            c = dash < 0.038f ? grey : dash < 0.066f ? rose : pale;
                        }
                    }
                    else
                    {
                        // chevron motif between the stripes, staggered every other cell
                        float centre = (h + 0.5f) * 0.5f;
                        float dx = Mathf.Abs(ru - centre);
                        // Chevrons repeat every 1.45 units of rv, and odd cells shift by half that
                        // period so neighbouring columns alternate.
                        float phase = Mathf.Repeat(rv + ((h & 1) == 0 ? 0f : 0.725f), 1.45f);
                        // Motif half-width is 0.165 ± 0.015, varied per row band and cell.
                        float half = 0.165f + (TextureFactory.Hash(k, h + 977, seed) - 0.5f) * 0.03f;
                        if (dx < half)
                        {
                            for (int r = 0; r < 3; r++)
                            {
                                // Three nested V lines: s drops 0.1 per row and 1.05 per unit of
                                // dx, so row 0 sits at 1.12 at dx = 0 and at about 0.947 at dx =
                                // 0.165. A pixel is drawn when phase lies within 0.03 of s (0.034
                                // for the rose middle row), and the break makes the first matching
                                // row win.
                                float s = 1.12f - r * 0.1f - dx * 1.05f;
                                float d = phase - s + jit;
                                if (Mathf.Abs(d) < 0.03f + (r == 1 ? 0.004f : 0f))
                                {
                                    c = r == 1 ? rose : grey;
                                    // Brightens the centre of the grey lines halfway toward pale.
                                    if (Mathf.Abs(d) < 0.008f && r != 1)
                                    {
                                        c = Color.Lerp(c, pale, 0.5f);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // Both factors equal 1 for a sample of 0.5; the low-frequency break-up is
                    // weighted 0.07 and the per-pixel grain 0.02.
                    c *= 1f + (low.At(u, v) - 0.5f) * 0.07f;
                    c *= 1f + (TextureFactory.Hash(x, y, seed) - 0.5f) * 0.02f;
                    if (stain > 0f)
                    {
                        // damp staining rising from the floor
                        float rise = Mathf.Clamp01(1f - v / 0.16f);
                        // rise is 1 at v = 0 and 0 from v = 0.16 up, so stains climb from the
                        // bottom edge. At v = 0 with damp 0.6: 0.54 + 0.5 − 0.74 = 0.30, × 3 =
                        // 0.9, and smoothstep gives ≈ 0.97, which is then scaled by stain. Above v
                        // = 0.16 a damp sample over about 0.82 is needed.
                        float amount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((damp.At(u, v) * 0.9f + rise * 0.5f - 0.74f) * 3f));
                        c = Color.Lerp(c, stainCol, amount * stain);
                    }
                    if (mold > 0f)
                    {
                        // speckled mold near floor and ceiling
                        float edge = Mathf.Max(Mathf.Clamp01(1f - v / 0.2f), Mathf.Clamp01((v - 0.85f) / 0.15f));
                        // edge ramps from 1 at v = 0 to 0 at v = 0.2, and from 0 at v = 0.85 to 1
                        // at v = 1. Hashing x/2 and y/2 makes each speckle 2 × 2 pixels; its
                        // chance is (mm − 0.32) × 2.2 × mold, so mm = 0.5 with mold 0.5 gives
                        // 0.198.
                        float mm = moldMask.At(u, v) * edge;
                        if (mm > 0.32f && TextureFactory.Hash(x / 2, y / 2, seed + 3) < (mm - 0.32f) * 2.2f * mold)
                        {
                            c = Color.Lerp(c, moldCol, 0.5f);
                        }
                    }
                    // Darkens the top 3.5% and the bottom 2% of the texture.
                    if (v > 0.965f)
                    {
                        c *= 0.95f;
                    }
                    if (v < 0.02f)
                    {
                        c *= 0.88f;
                    }
                    px[y * 2048 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            // Mipmaps are built while the texture stays readable, since Compress works on the CPU
            // pixel data; the final Apply uploads the compressed result and drops the CPU copy.
            t.Apply(true, false);
            t.Compress(true);
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// damp sets the strength of the wet patches: 0.25 for the plain carpet and 0.6 for the
        /// dark one.
        /// </summary>
        private static Texture2D Carpet(string name, Color baseCol, int seed, float damp)
        {
            var t = TextureFactory.NewTex(1024, 1024, name);
            var px = new Color32[1024 * 1024];
            var low = new Field(64, 3, 4, seed);
            var wet = new Field(64, 5, 4, seed + 5);
            var wetCol = baseCol * 0.68f;
            TexBake.Rows(1024, y =>
            {
                float v = (y + 0.5f) / 1024f;
                for (int x = 0; x < 1024; x++)
                {
                    float u = (x + 0.5f) / 1024f;
                    float fiber = TextureFactory.Hash(x, y, seed) - 0.5f;
                    float soft = TextureFactory.Noise(u, v, 256, 256, seed + 2) - 0.5f;
                    var c = baseCol * (1f + fiber * 0.09f + soft * 0.06f + (low.At(u, v) - 0.5f) * 0.10f);
                    float w = wet.At(u, v);
                    // Wet patches begin where the mask exceeds 0.56 and reach full darkening, to
                    // 68% of the base, at 0.81, scaled by damp.
                    c = Color.Lerp(c, wetCol, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((w - 0.56f) * 4f)) * damp);
                    px[y * 1024 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D Drywall(string name, Color baseCol, int seed)
        {
            // A 256 × 512 texture with only tonal noise and a shadow band along the bottom.
            var t = TextureFactory.NewTex(256, 512, name);
            var px = new Color32[256 * 512];
            var low = new Field(32, 2, 3, seed);
            TexBake.Rows(512, y =>
            {
                float v = (y + 0.5f) / 512f;
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f;
                    // The low-frequency term is weighted 0.04 and the per-pixel hash 0.015, both
                    // neutral at a sample of 0.5.
                    var c = baseCol * (1f + (low.At(u, v) - 0.5f) * 0.04f + (TextureFactory.Hash(x, y, seed) - 0.5f) * 0.015f);
                    if (v < 0.025f)
                    {
                        c *= 0.9f; // skirting shadow
                    }
                    px[y * 256 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D CarpetTiles(string name, Color baseCol, int seed)
        {
            var t = TextureFactory.NewTex(512, 512, name);
            var px = new Color32[512 * 512];
            TexBake.Rows(512, y =>
            {
                float v = (y + 0.5f) / 512f;
                for (int x = 0; x < 512; x++)
                {
                    float u = (x + 0.5f) / 512f;
                    // The 512-pixel texture holds 4 × 4 tiles of 128 pixels each; tx and ty are
                    // tile indices.
                    int tx = x / 128, ty = y / 128;
                    // alternate the pile direction per tile
                    float pile = ((tx + ty) & 1) == 0
                        ? TextureFactory.Noise(u, v, 256, 24, seed)
                        : TextureFactory.Noise(u, v, 24, 256, seed);
                    // Pile noise is stretched 256 by 24 or 24 by 256 in a checkerboard, so
                    // adjacent tiles show grain at right angles; each tile also gets its own tone
                    // within ±2%.
                    float tileTone = 1f + (TextureFactory.Hash(tx, ty, seed + 1) - 0.5f) * 0.04f;
                    var c = baseCol * tileTone * (1f + (pile - 0.5f) * 0.08f + (TextureFactory.Hash(x, y, seed) - 0.5f) * 0.06f);
                    // Only the first row and column of each tile are darkened, so each seam is one
                    // pixel wide.
                    if (x % 128 == 0 || y % 128 == 0)
                    {
                        c *= 0.9f; // tile seams
                    }
                    px[y * 512 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Paints a wooden door with six recessed panels, a centre line, a darkened frame, a worn
        /// area near the handle and a darker bottom strip.
        /// </summary>
        private static Texture2D Door(string name)
        {
            var t = TextureFactory.NewTex(256, 512, name);
            var px = new Color32[256 * 512];
            var wood = new Color(0.40f, 0.24f, 0.13f);
            // Rects are (x, y, width, height) in UV space: two columns at u 0.14–0.44 and
            // 0.56–0.86, with top, middle and bottom rows.
            var panels = new[]
            {
                new Rect(0.14f, 0.73f, 0.30f, 0.17f), new Rect(0.56f, 0.73f, 0.30f, 0.17f),
                new Rect(0.14f, 0.36f, 0.30f, 0.32f), new Rect(0.56f, 0.36f, 0.30f, 0.32f),
                new Rect(0.14f, 0.08f, 0.30f, 0.23f), new Rect(0.56f, 0.08f, 0.30f, 0.23f)
            };
            TexBake.Rows(512, y =>
            {
                float v = (y + 0.5f) / 512f;
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f;
                    float grain = TextureFactory.Noise(u + 0.02f * Mathf.Sin(v * 40f), v, 48, 4, 31) - 0.5f;
                    float fiber = TextureFactory.Hash(x, y / 3, 7) - 0.5f;
                    var c = wood * (1f + grain * 0.22f + fiber * 0.05f);
                    foreach (var p in panels)
                    {
                        if (p.Contains(new Vector2(u, v)))
                        {
                            // Distances to each panel edge, measured in bevel widths; 0.025 of u
                            // and 0.0125 of v are both 6.4 pixels on this 256 × 512 texture.
                            float left = (u - p.xMin) / 0.025f;
                            float right = (p.xMax - u) / 0.025f;
                            float bottom = (v - p.yMin) / 0.0125f;
                            float top = (p.yMax - v) / 0.0125f;
                            float bevel = Mathf.Min(Mathf.Min(left, right), Mathf.Min(bottom, top));
                            if (bevel < 1f)
                            {
                                // Bevels whose nearest edge is the top or left one are lit (×
                                // 1.12), and right or bottom ones are shaded (× 0.72); the break
                                // stops at the first panel that contains the pixel.
                                bool lit = top == bevel || left == bevel;
                                c *= lit ? 1.12f : 0.72f;
                                break;
                            }
                            // Panel interiors are darkened by 6%.
                            c *= 0.94f;
                            break;
                        }
                    }
                    if (Mathf.Abs(u - 0.5f) < 0.004f && v > 0.08f && v < 0.9f)
                    {
                        c *= 0.85f;
                    }
                    // The frame band is u below 0.006 or above 0.994 (doubling u halves its
                    // threshold), or v within 0.012 of either end.
                    if (Mathf.Min(Mathf.Min(u, 1f - u) * 2f, Mathf.Min(v, 1f - v)) < 0.012f)
                    {
                        c *= 0.8f;
                    }
                    if (u > 0.82f && v > 0.35f && v < 0.48f)
                    {
                        c *= 0.93f; // worn area around the handle
                    }
                    if (v < 0.05f)
                    {
                        c *= 0.88f;
                    }
                    px[y * 256 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        private static Texture2D OfficeDoor(string name)
        {
            var t = TextureFactory.NewTex(256, 512, name);
            var px = new Color32[256 * 512];
            // No panels here, only grain, a kick plate and an edge band.
            var oak = new Color(0.24f, 0.18f, 0.14f);
            var steel = new Color(0.60f, 0.61f, 0.62f);
            TexBake.Rows(512, y =>
            {
                float v = (y + 0.5f) / 512f;
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f;
                    float grain = TextureFactory.Noise(u + 0.01f * Mathf.Sin(v * 25f), v, 64, 3, 41) - 0.5f;
                    var c = oak * (1f + grain * 0.14f + (TextureFactory.Hash(x, y / 4, 3) - 0.5f) * 0.03f);
                    if (v < 0.07f)
                    {
                        // The kick plate replaces the wood instead of tinting it; hashing x/6
                        // gives streaks six pixels long along each row.
                        c = steel * (1f + (TextureFactory.Hash(x / 6, y, 5) - 0.5f) * 0.08f); // kick plate
                    }
                    // The edge band is u below 0.005 or above 0.995, or v within 0.01 of either
                    // end.
                    if (Mathf.Min(Mathf.Min(u, 1f - u) * 2f, Mathf.Min(v, 1f - v)) < 0.01f)
                    {
                        c *= 0.85f;
                    }
                    px[y * 256 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }
    }
}
