using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
    // Procedurally generated textures, each built lazily on first use.
    internal static class TextureFactory
    {
        private static Texture2D wallpaper, carpet, ceiling, panel, mask;

        public static Texture2D Wallpaper => wallpaper ??= MakeWallpaper(512, 768);
        public static Texture2D Carpet { get => carpet ??= MakeCarpet(512); }
        public static Texture2D Ceiling { get => ceiling ??= MakeCeiling(512); }
        public static Texture2D Panel { get => panel ??= MakePanel(128, 256); }
        /// <summary>
        /// This gives metal 0, occlusion 1, detail 0 and smoothness 1 under the mask layout above.
        /// </summary>
        public static Texture2D Mask { get => mask ??= MakeSolid(new Color(0, 1, 0, 1), true, "BR_Mask"); }

        // Flat normal plus a metallic/smoothness mask map for floor tiles or
        // wall panel grids. Grid bars are barPx pixels wide.
        internal static (Texture2D normal, Texture2D mask) GridShine(string name, int n, int barPx,
            float tileSmooth, float barSmooth = .62f, float barMetal = .3f, bool longZ = false)
        {
            var normal = NewTex(4, 4, name + "_n", true);
            var flatPx = new Color32[16];
            // 128,128,255 decodes to the tangent-space normal (0,0,1), which means no bumps.
            for (int i = 0; i < 16; i++) flatPx[i] = new Color32(128, 128, 255, 255);
            normal.SetPixels32(flatPx);
            // Apply(true, true) builds mipmaps and drops the CPU copy, so these pixels cannot be
            // read or rewritten afterwards.
            normal.Apply(true, true);

            var mask = NewTex(n, n, name + "_m", true);
            var px = new Color32[n * n];
            // An odd n drops one pixel from the second tile.
            int period = n / 2; // two tiles per sheet width
            // The cast truncates, so .62 becomes 158.
            byte smDef = (byte)(Mathf.Clamp01(tileSmooth) * 255), smBar = (byte)(Mathf.Clamp01(barSmooth) * 255);
            byte mtBar = (byte)(Mathf.Clamp01(barMetal) * 255);
            for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                // With longZ the z axis spans the whole sheet, so tiles run its full length and
                // bars in z appear only at the sheet's top and bottom edges.
                int gx = x % period, gz = longZ ? z : z % period;
                int gp = longZ ? n : period;
                // dist counts pixels to the nearest cell edge, and bar is true when dist is below
                // barPx. Bars therefore appear on both sides of each seam. With n=512 and barPx=4,
                // period is 256 and pixels at x%256 of 0..3 or 252..255 are bar, giving an 8px
                // band.
                int dist = Mathf.Min(Mathf.Min(gx, period - 1 - gx), Mathf.Min(gz, gp - 1 - gz));
                bool bar = dist < barPx;
                byte sm = bar ? smBar : smDef;
                byte mt = bar ? mtBar : (byte)0;
                // HDRP mask map layout is R metallic, G occlusion, B detail mask, A smoothness. So
                // bars get barMetal and barSmooth, tiles get zero metal and tileSmooth, and
                // occlusion stays 1.
                px[z * n + x] = new Color32(mt, 255, 0, sm);
            }
            mask.SetPixels32(px);
            mask.Apply(true, true);
            return (normal, mask);
        }

        // The office ceiling's sheet (OfficeTextures.Ceiling): 1024 px, 2x2 panels, 3 px bars,
        // tiles as smooth as its material (.10).
        internal static (Texture2D normal, Texture2D mask) GridShine(string name) => GridShine(name, 1024, 3, .10f);

        internal static Texture2D NewTex(int w, int h, string name, bool linear = false)
        {
            // Mipmaps are always on. linear is false for colour textures, which are sampled as
            // sRGB, and true for data maps.
            Texture2D t = new(w, h, TextureFormat.RGBA32, true, linear) { name = name };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            return t;
        }

        internal static Texture2D MakeSolid(Color c, bool linear, string name)
        {
            var t = NewTex(4, 4, name, linear);
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // Integer hash mapped to [0,1].
        internal static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
                h = (h ^ (h >> 16)) * 0x85EBCA6Bu;
                h = (h ^ (h >> 13)) * 0xC2B2AE35u;
                // Keeping 24 bits makes the division exact in a float and bounds the result to
                // [0,1].
                h = (h ^ (h >> 16)) + (uint)y * 668265263u;
                h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
                h = (h ^ (h >> 12)) & 0xFFFFFF;
                return h / (float)0xFFFFFF;
            }
        }
        internal static float Noise(float u, float v, int px, int py, int seed)
        {
            float fu = u * px, fv = v * py;
            int x0 = Mathf.FloorToInt(fu), y0 = Mathf.FloorToInt(fv);
            float tx = fu - x0, ty = fv - y0;
            // The smoothstep fade 3t²−2t³ hides lattice creases.
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            // Wrapping lattice corners by px and py makes u and v in [0,1) tile seamlessly. px and
            // py must be positive.
            int x0w = Mod(x0, px), x1w = Mod(x0 + 1, px), y0w = Mod(y0, py), y1w = Mod(y0 + 1, py);
            float n00 = Hash(x0w, y0w, seed), n10 = Hash(x1w, y0w, seed);
            float n01 = Hash(x0w, y1w, seed), n11 = Hash(x1w, y1w, seed);
            return Mathf.Lerp(Mathf.Lerp(n00, n10, tx), Mathf.Lerp(n01, n11, tx), ty);
        }
        internal static float Fbm(float u, float v, int baseX, int baseY, int octaves, int seed)
        {
            float sum = 0, amp = .5f, norm = 0;
            for (int o = 0; o < octaves; o++)
            {
                // The lattice doubles per octave but stays an integer, so every octave still
                // tiles. octaves must be at least 1, or sum/norm is 0/0.
                sum += Noise(u, v, baseX << o, baseY << o, seed + o * 31) * amp;
                norm += amp;
                amp *= .5f;
            }
            // Dividing by the summed amplitudes keeps the result in [0,1].
            return sum / norm;
        }
        /// <summary>
        /// C# % keeps the sign of a, so Mod(-1,4) = ((-1)+4)%4 = 3.
        /// </summary>
        internal static int Mod(int a, int m) => ((a % m) + m) % m;
        /// <summary>
        /// Colours scaled above 1 are clamped here and alpha is forced opaque.
        /// </summary>
        internal static Color32 ToC32(Color c) => new Color(
            Mathf.Clamp01(c.r), Mathf.Clamp01(c.g),
            Mathf.Clamp01(c.b), 1);

        // Yellow wallpaper: vertical seams every 64px, a faint diamond pattern
        // with ring outlines, paint noise, damp stains rising from the floor,
        // and shadows at the ceiling and floor edges.
        private static Texture2D MakeWallpaper(int w, int h)
        {
            var tex = NewTex(w, h, "BR_Wallpaper", false);
            var px = new Color32[w * h];
            var baseCol = new Color(.77f, .71f, .4f);
            var stain = new Color(.52f, .42f, .22f); // yellowed
            // Each row writes only its own slice of px, so rows do not depend on each other.
            TexBake.Rows(h, y =>
            {
                float v = (y + .5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + .5f) / w;
                    var col = baseCol;
                    // Vertical seam lines every 64px
                    int bandX = x % 64;
                    // x%64 of 0, 1 and 63 gives a 3px dark seam, and 2 gives a 1px highlight.
                    if (bandX < 2 || bandX == 63) col *= .93f;
                    else if (bandX == 2) col *= 1.03f;
                    // Diamond pattern, offset by half a repeat on alternate 64px rows
                    int yy = y % 64;
                    int parity = (y / 64) & 1;
                    // L1 distance from the cell centre, from 0 to 64, makes diamonds. The ring
                    // sits at 17, and odd rows shift by 32px.
                    float pattern = Mathf.Abs((x + parity * 32) % 64 - 32f) + Mathf.Abs(yy - 32f);
                    float dial = Mathf.Abs(pattern - 17f);
                    if (dial < 1.3f) col *= .955f;       // ring outline
                    else if (dial < 2.3f) col *= 1.02f;  // ring highlight
                    if (pattern < 2.5f) col *= .96f;     // central vertex node
                    // Paint and drywall noise
                    float fine = Noise(u, v, 256, 384, 11) - .5f;
                    float coarse = Fbm(u, v, 4, 3, 4, 23) - .5f;
                    col *= 1 + fine * .06f + coarse * .10f;
                    // Yellowed stains: smoothed Fbm threshold plus a damp
                    // gradient that fades upward off the floor.
                    float blot = Fbm(u, v, 8, 6, 5, 47);
                    // damp is 1 at v=0 and fades to 0 at 28% height. Pixel row 0 is the bottom of
                    // the texture.
                    float damp = Mathf.Clamp01(1 - v / .28f);
                    // The stain starts when the sum passes .72 and is full at .97. Above the damp
                    // zone it needs blot above .8.
                    float stainAmt = Mathf.SmoothStep(0, 1, Mathf.Clamp01((blot * .9f + damp * .75f - .72f) * 4f));
                    col = Color.Lerp(col, stain, stainAmt * .55f);
                    // Outer edge of the stain reads as a faint dark ring
                    if (Mathf.Abs(blot * .9f + damp * .75f - .72f) < .012f) col *= .88f;
                    // Ceiling shadow at the top, floor-kick shadow at the bottom
                    if (v > .94f) col *= Mathf.Lerp(1, .86f, (v - .94f) / .06f);
                    if (v < .035f) col *= .75f;
                    px[y * w + x] = ToC32(col);
                }
            });
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        // Office carpet: per-fiber noise, soft dirt patches, mid-scale grain
        // and damp blotches pulled toward a darker wet colour.
        private static Texture2D MakeCarpet(int n)
        {
            var tex = NewTex(n, n, "BR_Carpet", false);
            var px = new Color32[n * n];
            var baseCol = new Color(.55f, .48f, .33f);
            var wet = new Color(.33f, .27f, .17f);
            TexBake.Rows(n, y =>
            {
                float v = (y + .5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + .5f) / n;
                    float fiber = Hash(x, y, 5) - .5f;                    // per-pixel fiber
                    float patch = Noise(u, v, 128, 128, 9) - .5f;         // soft dirt patches
                    float dirt = Fbm(u, v, 6, 6, 4, 17) - .5f;            // mid-scale worn grain
                    Color col = baseCol * (1 + fiber * .16f + patch * .12f + dirt * .14f);
                    // Wet patches: smoothed low-freq blobs pulled toward wet
                    float blotch = Fbm(u, v, 3, 3, 5, 71);
                    // Wet starts at blotch .56 and is full at about .727.
                    float wetAmt = Mathf.SmoothStep(0, 1, Mathf.Clamp01((blotch - .56f) * 6f));
                    col = Color.Lerp(col, wet * (1 + fiber * .1f), wetAmt * .70f);
                    // Worn walking path: a gentle low-frequency brightness drift
                    float worn = Fbm(u, v, 2, 2, 3, 91);
                    col *= 1 + (worn - .5f) * .12f;
                    px[y * n + x] = ToC32(col);
                }
            });
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        // Ceiling tiles, 2x2 per texture, separated by grey grid bars, with
        // occasional darker tiles, light dirt noise and a water stain in one
        // of the four tiles.
        private static Texture2D MakeCeiling(int n)
        {
            var tex = NewTex(n, n, "BR_Ceiling", false);
            var px = new Color32[n * n];
            var tileCol = new Color(.84f, .81f, .72f);
            var gridGrey = new Color(.62f, .6f, .55f);
            var stainCol = new Color(.66f, .56f, .36f);
            int half = n / 2;
            TexBake.Rows(n, y =>
            {
                float v = (y + .5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + .5f) / n;
                    int tx = x % half, ty = y % half;
                    // gap is the distance to the nearest tile edge. Below 3 is grid bar, giving a
                    // 6px bar whose middle row is brighter, and 3 to 5 is a darker bevel.
                    int gap = Mathf.Min(Mathf.Min(tx, half - 1 - tx), Mathf.Min(ty, half - 1 - ty));
                    Color col;
                    if (gap < 3)
                    {
                        col = gridGrey * (gap == 1 ? 1.12f : 1);
                    }
                    else
                    {
                        col = tileCol;
                        if (gap < 6) col *= .93f;
                        float hash = Hash(x, y, 3);
                        if (hash > .985f) col *= .72f; // rare dark speck
                        else if (hash > .96f) col *= .88f;
                        float dirt = Noise(u, v, 64, 64, 13) - .5f;
                        col *= 1 + dirt * .06f;
                        // Water stain in a single tile
                        if (x / half + 2 * (y / half) == 1)
                        {
                            // The centre sits at (.55, .45) of the tile with radius .33·half. Fbm
                            // adds up to .35 to the distance, which roughens and shrinks the edge.
                            float dx = tx - half * .55f, dy = ty - half * .45f;
                            float r = Mathf.Sqrt(dx * dx + dy * dy) / (half * .33f);
                            float grad = Fbm(u, v, 8, 8, 3, 29) * .35f;
                            float dist = r + grad;
                            if (dist < 1) col = Color.Lerp(col, stainCol, .25f * (1 - dist));
                            // The rim is the band where dist lies within .035 of 1.
                            if (Mathf.Abs(dist - 1) < .035f) col = Color.Lerp(col, stainCol, .5f);
                        }
                    }
                    px[y * n + x] = ToC32(col);
                }
            });
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        // Ceiling light panel: a metal frame around a diffuser with a fine
        // grid and two slightly brighter vertical bands.
        private static Texture2D MakePanel(int w, int h)
        {
            var tex = NewTex(w, h, "BR_Panel", false);
            var px = new Color32[w * h];
            var diffuser = new Color(1f, .98f, .9f);
            var frame = new Color(.78f, .77f, .73f);
            TexBake.Rows(h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    // A 6px frame runs around the edge, and its outer 2px are darker.
                    int margin = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                    Color col;
                    if (margin < 6)
                    {
                        // metal frame edge
                        col = frame * (margin < 2 ? .85f : 1f);
                    }
                    else
                    {
                        // fine diffuser grid
                        int gx = x % 6, gy = y % 6;
                        // grid ranges from .2 to 1, so brightness ranges from about .956 to 1.02.
                        float grid = (Mathf.Abs(gx - 2.5f) + Mathf.Abs(gy - 2.5f)) / 5f;
                        col = diffuser * (.94f + grid * .08f);
                        // two soft bright bands behind the diffuser
                        float dd = Mathf.Abs(x - w * .3f)
                            / (w * .12f);
                        float d2 = Mathf.Abs(x - w * .7f) / (w * .12f);
                        // The bands are centred at 30% and 70% of the width and fade over .12·w.
                        // At w=128 that is about 15px.
                        float cut = Mathf.Max(0, 1 - Mathf.Min(dd, d2));
                        col *= .95f + cut * .05f;
                    }
                    px[y * w + x] = ToC32(col);
                }
            });
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }
    }
}
