/*
 * Builds procedural material surfaces, each one filling a Surface with colour, height, smoothness
 * and ambient occlusion values for every pixel of an n by n square, stored row-major at index y *
 * n + x. Every pixel is computed from seeded hash and fractal-noise calls on TextureFactory, with
 * rows spread across threads by Rows; each row writes only its own indices, so the arrays need no
 * locking. The tiled surfaces measure each pixel's distance to the nearest joint, and one
 * threshold on that distance picks mortar or grout over the tile face for all four channels
 * together.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace BackroomsLevel0
{
    // Procedural surfaces: each one bakes colour, height, smoothness and ambient
    // occlusion into square per-pixel arrays.
    internal static class SpaSurfaces
    {
        private static float H(int x, int y, int s)
        {
            return TextureFactory.Hash(x, y, s);
        }

        // rows are baked in parallel
        private static void Rows(int n, System.Action<int> row)
        {
            // Parallel.For runs the row callbacks concurrently and in no fixed order, and returns
            // only after every row has finished, so callers may read the Surface straight after
            // Rows; a callback must not depend on any other row's output.
            Parallel.For(0, n, row);
        }

        /// <summary>
        /// Holds four parallel per-pixel arrays of N * N entries each, indexed y * N + x; n above
        /// 46340 overflows the int product n * n.
        /// </summary>
        internal sealed class Surface
        {
            public int N;
            public Color[] Col;
            public float[] Height;
            public float[] Smooth;
            public float[] Ao;

            public Surface(int n)
            {
                N = n;
                Col = new Color[n * n];
                Height = new float[n * n];
                Smooth = new float[n * n];
                Ao = new float[n * n];
            }
        }

        // cream running-bond stone blocks: ten rows of five blocks, every other row
        // offset by half a block plus jitter, recessed mortar joints
        internal static Surface Limestone(int seed, int n = 1024)
        {
            var s = new Surface(n);
            // ch is the row height and bw the block width in pixels: for n = 1024 these are 102.4
            // and 204.8, giving ten rows of five blocks.
            float ch = n / 10f, bw = n / 5f;
            var shift = new float[10];
            for (int r = 0; r < 10; r++)
                shift[r] = (r % 2 == 1 ? bw / 2f : 0f) + (H(r, 7, seed) - 0.5f) * bw * 0.30f;
            var stoneA = new Color(0.750f, 0.700f, 0.610f);
            var stoneB = new Color(0.680f, 0.630f, 0.550f);
            var mortar = new Color(0.600f, 0.570f, 0.530f);
            Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                // The Min keeps row inside the ten entries of shift in case float division rounds
                // the last rows up to 10.
                int row = Mathf.Min(9, Mathf.FloorToInt(y / ch));
                float ty = y - row * ch, edgeV = Mathf.Min(ty, ch - ty);
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    // The double modulo wraps the shifted x into [0, n) even when the shift is
                    // negative, because C# % keeps the dividend's sign: -5 % 1024 is -5, plus 1024
                    // gives 1019. Since n is exactly five block widths, the wrap keeps the blocks
                    // tiling across the seam.
                    float pos = (((x + shift[row]) % n) + n) % n;
                    float lx = pos % bw;
                    int brick = Mathf.FloorToInt(pos / bw);
                    // brick only runs from 0 to 4, so row * 31 + brick gives each block its own id
                    // for the hash calls that set its tone and noise offset.
                    int cell = row * 31 + brick;
                    float edgeU = Mathf.Min(lx, bw - lx);
                    // per-block tone, then block-offset macro noise and fine chatter
                    var col = Color.Lerp(stoneA, stoneB, H(cell, 2, seed)) * (1f + (H(cell, 1, seed + 11) - .5f) * 0.07f);
                    // Offsets of up to 7 in u and v make each block sample a different region of
                    // the same noise fields, so neighbouring faces do not share a pattern.
                    float ox = H(cell, 5, seed) * 7f, oy = H(cell, 6, seed) * 7f;
                    float fn = TextureFactory.Fbm(u + ox, v + oy, 6, 6, 3, seed + 23) - 0.5f;
                    float fb = TextureFactory.Fbm(u + ox, v + oy, 14, 14, 4, seed + 29) - 0.5f;
                    float micro = TextureFactory.Noise(u + ox, v + oy, 2, 40, seed + 21) - .5f;
                    col = col * (1f + fn * 0.08f + fb * 0.07f + micro * 0.03f);
                    // noise roughens the block edges
                    float churn = (TextureFactory.Fbm(u, v, 24, 24, 2, seed + 27) - 0.5f) * 5f;
                    // edge is the pixel distance to the nearest horizontal or vertical joint,
                    // pushed in or out by up to about 2.5 px of churn so joint outlines are
                    // irregular.
                    float edge = Mathf.Min(edgeU, edgeV) + churn;
                    // height rises from the mortar joint onto the block face
                    float arr = Mathf.Clamp01((edge - 2.4f) / 8f);
                    float relief = Mathf.SmoothStep(0f, 1f, arr)
                        * (0.85f + fn * 0.20f + fb * 0.9f);
                    // The same 2.4 px threshold is tested again for smoothness and AO, so all four
                    // channels agree on where the mortar lies.
                    if (edge < 2.4f)
                    {
                        col = mortar * (1f + fb * 0.05f);
                        relief = 0f;
                    }
                    else
                    {
                        col = col * (0.94f + 0.06f * arr);   // darker near the edge
                    }
                    int idx = y * n + x;
                    s.Col[idx] = col;
                    s.Height[idx] = relief;          // 0 in the mortar
                    s.Smooth[idx] = edge < 2.4f ? 0.03f : 0.06f;
                    // Mortar gets AO 0.65; the face rises from 0.88 at the joint to 1.0 once arr
                    // reaches 1.
                    s.Ao[idx] = edge < 2.4f ? 0.65f : 0.88f + 0.12f * arr;
                }
            });
            return s;
        }

        // warm dark-brown stone: domain-warped tonal variation between a dark and
        // a medium brown, with fine grain
        internal static Surface BrownStone(int seed, int n = 1024)
        {
            var s = new Surface(n);
            var dark = new Color(0.22f, 0.16f, 0.115f);
            var mid = new Color(0.29f, 0.215f, 0.155f);
            Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    // Two separate low-frequency fields warp the tone lookup in u and v, scaled by
                    // 0.2, so the brown variation bends instead of lining up with the axes.
                    float blkU = TextureFactory.Fbm(u, v, 3, 3, 3, seed + 1);
                    float blkV = TextureFactory.Fbm(u, v, 3, 3, 3, seed + 2);
                    float tone = TextureFactory.Fbm(
                        u + blkU * 0.20f, v + blkV * 0.20f, 6, 6, 4, seed + 3);
                    float grain = TextureFactory.Fbm(u, v, 48, 48, 2, seed + 5) - 0.5f;
                    // Stretching tone by 1.4 and shifting by 0.2 makes tone 0.143 or lower fully
                    // dark and 0.857 or higher fully mid; tone 0.5 gives an even mix.
                    var col = Color.Lerp(dark, mid, Mathf.Clamp01(tone * 1.4f - 0.2f))
                        * (1f + grain * 0.05f);
                    int idx = y * n + x;
                    s.Col[idx] = col;
                    s.Height[idx] = tone * 0.25f + grain * 0.05f;
                    s.Smooth[idx] = 0.38f;
                    s.Ao[idx] = 1f;
                }
            });
            return s;
        }

        // warm cream-gray plaster with trowel marks and aged stains
        internal static Surface Plaster(int seed, int n = 1024)
        {
            var s = new Surface(n);
            var baseC = new Color(0.86f, 0.83f, 0.75f);
            var aged = new Color(0.79f, 0.73f, 0.60f);
            Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    float mu = TextureFactory.Fbm(u, v, 4, 4, 3, seed + 1);
                    float mv = TextureFactory.Fbm(u, v, 4, 4, 3, seed + 2);
                    // The trowel field is sampled at coordinates displaced by (mu - 0.5) and (mv -
                    // 0.5) times 0.35, which smears it into streaks.
                    float trowel = TextureFactory.Fbm(u + (mu - .5f) * 0.35f, v + (mv - .5f) * 0.35f, 9, 9, 3, seed + 3);
                    float stain = TextureFactory.Fbm(u, v, 2, 2, 3, seed + 4);
                    // Stain below 0.58 leaves the plaster unaged and 0.78 ages it fully. The lerp
                    // below scales this by 0.35, so at most 35% of the aged colour appears; for
                    // example stain 0.68 gives 0.5, which becomes a 0.175 blend.
                    float agedT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((stain - 0.58f) / 0.2f));
                    float grain = TextureFactory.Fbm(u, v, 36, 36, 3, seed + 5) - 0.5f;
                    var col = Color.Lerp(baseC, aged, agedT * 0.35f)
                        * (1f + (trowel - 0.5f) * 0.07f + grain * 0.05f);
                    int idx = y * n + x;
                    s.Col[idx] = col;
                    s.Height[idx] = trowel * 0.6f + grain * 0.8f;
                    s.Smooth[idx] = 0.06f;
                    s.Ao[idx] = 1f;
                }
            });
            return s;
        }

        // mid-gray concrete: low-frequency colour washes, fine grain and
        // aggregate pits
        internal static Surface Concrete(int seed, int n = 1024)
        {
            var s = new Surface(n);
            var baseC = new Color(0.460f, 0.455f, 0.440f);
            var light = new Color(0.530f, 0.520f, 0.500f);
            Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    float wash = TextureFactory.Fbm(u, v, 3, 3, 4, seed + 1);
                    float grain = TextureFactory.Fbm(u, v, 48, 48, 3, seed + 2) - 0.5f;
                    float pit = TextureFactory.Fbm(u, v, 10, 10, 3, seed + 3) - 0.5f;
                    // Wash at 0.25 or lower gives the base grey and 0.875 or higher the light
                    // grey.
                    var col = Color.Lerp(baseC, light, Mathf.Clamp01(wash * 1.6f - 0.4f))
                        * (1f + grain * 0.07f + pit * 0.06f);
                    int idx = y * n + x;
                    s.Col[idx] = col;
                    s.Height[idx] = grain * 0.9f + pit * 0.3f;   // grain + aggregate pits
                    // Smoothness follows the pit field, so pitted spots and raised spots differ in
                    // sheen.
                    s.Smooth[idx] = 0.12f + pit * 0.10f;
                    s.Ao[idx] = 1f;
                }
            });
            return s;
        }

        // sand floor: warm-orange / sandy-tan / pale-cream noise blend, a faint
        // warped ripple motif, fine grain and per-pixel jitter - loose sand, matte.
        internal static Surface Sand(int seed, int n = 1024)
        {
            var s = new Surface(n);
            var sand = new Color(0.760f, 0.690f, 0.550f);    // sandy tan
            var pale = new Color(0.820f, 0.770f, 0.650f);    // pale cream
            var warm = new Color(0.720f, 0.620f, 0.460f);    // warm orange-tan
            Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    float blend = TextureFactory.Fbm(u, v, 3, 3, 4, seed + 1);
                    // domain-warped secondary noise: faint ripple motif
                    float wx = TextureFactory.Fbm(u, v, 4, 4, 2, seed + 2);
                    // The ripple noise is warped along u only, so the ripple lines wander sideways
                    // while keeping their vertical spacing.
                    float ringN = TextureFactory.Noise(u + wx * 0.3f, v, 3, 22, seed + 3) - 0.5f;
                    float micro = TextureFactory.Fbm(u, v, 128, 128, 2, seed + 4) - 0.5f; // fine grains
                    // A raw per-pixel hash with no interpolation gives single-pixel jitter that
                    // the noise octaves cannot produce.
                    float fine = H(x, y, seed + 5) - 0.5f;
                    // The inner lerp runs from warm to tan as blend goes from 0.1875 to 0.8125.
                    // Pale cream only enters above blend 0.6 and is capped at half, which is
                    // reached at blend of about 0.933.
                    var col = Color.Lerp(Color.Lerp(warm, sand, Mathf.Clamp01(blend * 1.6f - 0.3f)), pale, Mathf.Clamp01((blend - 0.6f) * 3f) * 0.5f);
                    col *= 1f + ringN * 0.04f + micro * 0.035f + fine * 0.015f;
                    int idx = y * n + x;
                    s.Col[idx] = col;
                    s.Height[idx] = micro * 0.1f + fine * 0.025f + ringN * 0.1f;   // grain micro-bump + faint ripple
                    s.Smooth[idx] = 0.08f;                       // loose sand: matte
                    s.Ao[idx] = 1f;
                }
            });
            return s;
        }

        // patterned yellow floor tiles: an 8x8 grid of cells, each with a diamond
        // and corner motif in mustard and cream, per-cell tone jitter, low-frequency
        // washes and recessed grout
        internal static Surface YellowTiles(int seed, int n = 1024)
        {
            // Integer division gives 128-pixel cells for n = 1024. When n is not a multiple of 8,
            // the last n % 8 pixels form a partial ninth cell, and an n below 8 makes cell zero so
            // x / cell throws DivideByZeroException.
            int cell = n / 8;
            var s = new Surface(n);
            var yellow = new Color(0.800f, 0.740f, 0.580f);
            var mustard = new Color(0.630f, 0.540f, 0.380f);
            var cream = new Color(0.880f, 0.850f, 0.770f);
            var grout = new Color(0.600f, 0.580f, 0.530f);
            Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    int c = x / cell, r = y / cell;
                    int cx = x % cell, cy = y % cell;
                    // Measuring to cell - 1 - cx makes the distance symmetric, so cx = 0 and cx =
                    // cell - 1 both give 0 and each cell's grout is equally wide on both sides.
                    float edge = Mathf.Min(Mathf.Min(cx, cell - 1 - cx), Mathf.Min(cy, cell - 1 - cy));
                    float su = (cx + 0.5f) / cell - 0.5f, sv = (cy + 0.5f) / cell - 0.5f;
                    // dot is the Manhattan distance from the cell centre. Below 0.20 it draws a
                    // mustard diamond, and between 0.20 and 0.24 a cream outline around it.
                    float dot = Mathf.Abs(su) + Mathf.Abs(sv);
                    float m = 0.5f - Mathf.Abs(su), bandV = 0.5f - Mathf.Abs(sv);
                    // band is the Euclidean distance to the nearest cell corner, so the corner
                    // pieces of four neighbouring cells join into circles centred on the grid
                    // crossings. Inside 0.12 it is cream, then mustard out to 0.20, and it
                    // overrides the diamond colour.
                    float band = Mathf.Sqrt(m * m + bandV * bandV);
                    Color col = yellow;
                    if (dot < 0.20f) col = mustard;
                    else if (dot < 0.24f) col = cream;
                    if (band < 0.20f) col = band < 0.12f ? cream : mustard;
                    float patch = TextureFactory.Fbm(u, v, 3, 3, 3, seed + 3) - 0.5f; // low-frequency washes
                    col *= (1f + (H(c, r, seed) - 0.5f) * 0.05f) * (1f + patch * 0.08f);  // per-cell tone jitter
                    // gBand runs from 0 at the 2.5 px grout edge to 1 at 6.5 px, and it drives
                    // both the darkening and the height bevel.
                    float gBand = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - 2.5f) / 4f));
                    int idx = y * n + x;
                    if (edge < 2.5f)
                    {
                        col = grout * (1f + patch * 0.06f);
                    }
                    else
                    {
                        col *= 0.95f + 0.05f * gBand;     // darker near the grout
                    }
                    s.Col[idx] = col;
                    // Grout sits at height 0, and the tile face steps up to 0.4 at its edge and
                    // rises to 1.0 where gBand reaches 1.
                    s.Height[idx] = edge < 2.5f ? 0f : 0.4f + 0.6f * gBand;    // grout groove
                    s.Smooth[idx] = edge < 2.5f ? 0.08f : 0.6f;
                    s.Ao[idx] = edge < 2.5f ? 0.65f : 1f;
                }
            });
            return s;
        }
    }
}
