/*
 * Registers the plaster-level materials: three wall heights sharing one baked wall atlas, a
 * ceiling, carpet, wood trim and three untextured fixture finishes. Textures are built inside the
 * factory callbacks and kept in static fields for reuse. The wall and ceiling bakes fill their
 * normal-map fields as a side effect, which is why the normal-map callbacks call the colour getter
 * first. Make first scatters cracks into a float coverage buffer with a seeded random walk. It
 * then bakes colour and half-resolution height row by row, and finally derives normals from that
 * height.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0;

// Procedural plaster: colour and relief are synthesised per pixel, with feature sizes fixed in
// metres so the look does not depend on texture resolution. Cracks are random walks with rare
// forks; peeling exposes a lighter under-layer. Relief is baked into a half-resolution normal map.
internal static class PlasterTextures
{
    public const string Wall = "plaster_wall";
    public const string WallTall = "plaster_wall_tall";
    public const string WallBalcony = "plaster_wall_balcony";
    public const string Ceiling = "plaster_ceiling";
    public const string Carpet = "dark_carpet_plaster";
    public const string Trim = "plaster_trim";
    public const string FixtureGlass = "plaster_fixture_glass";
    public const string FixtureGlassDead = "plaster_fixture_glass_dead";
    public const string FixtureBrass = "plaster_fixture_brass";

    /// <summary>
    /// Size in metres covered by one wall atlas (16 x 8) and one ceiling atlas (8 x 8); Make
    /// derives pixel density and every noise lattice from these spans.
    /// </summary>
    private const float WallSpanU = 16f;
    private const float WallSpanV = 8f;
    private const float CeilSpan = 8f;

    /// <summary>
    /// wallN and ceilN are only assigned together with wall and ceil, inside Make.
    /// </summary>
    private static Texture2D wall;
    private static Texture2D wallN;
    private static Texture2D ceil;
    private static Texture2D ceilN;
    private static Texture2D carpet;
    private static Texture2D mask;
    private static Texture2D trim;

    /// <summary>
    /// Paint is the wall's top coat; Under is the lighter layer revealed where peeling is baked.
    /// </summary>
    private static readonly Color Paint = new Color(0.63f, 0.555f, 0.445f);
    private static readonly Color Under = new Color(0.64f, 0.615f, 0.55f);

    /// <summary>Stained wood trim with veneer grain, grime patches and occasional lighter splits.</summary>
    private static Texture2D TrimTex(string name)
    {
        // Veneer has to be loaded before Veneer.At is sampled below.
        Veneer.Load();
        var t = TextureFactory.NewTex(1024, 256, name, false);
        var px = new Color32[1024 * 256];
        var stain = new Color(0.37f, 0.235f, 0.14f);
        var bare = new Color(0.47f, 0.36f, 0.25f);
        var grime = new Color(0.13f, 0.09f, 0.06f);
        var grimeF = new Field(128, 32, 8, 2, 3, 7752);
        TexBake.Rows(256, y =>
        {
            float v = (y + 0.5f) / 256f;
            for (int x = 0; x < 1024; x++)
            {
                float u = (x + 0.5f) / 1024f;
                // The axes are swapped and scaled in the veneer lookup so the grain runs along the
                // trim's long u direction.
                float grain = Veneer.At(v * 0.5f, u * 2f) * 3.2f;
                Color c = stain * (1f + grain);
                // Grime starts where the field exceeds 0.58 and is full at 0.83; for example 0.7
                // gives 0.48 before smoothing, and the result moves at most half-way toward the
                // grime colour.
                float dirt = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((grimeF.At(u, v) - 0.58f) * 4f));
                c = Color.Lerp(c, grime, dirt * 0.5f);
                int row = (int)(v * 256f);
                // Splits: the hash picks about 3.5% of (pixel row, seventh of width) cells, and
                // within those only where the noise exceeds 0.62, nudging the colour 12% toward
                // bare wood.
                if (TextureFactory.Hash(row, (int)(u * 7f), 7756) < 0.035f && TextureFactory.Noise(u, (row + 0.5f) / 256f, 18, 256, 7757) > 0.62f)
                    c = Color.Lerp(c, bare, 0.12f);
                px[y * 1024 + x] = TextureFactory.ToC32(c);
            }
        });
        t.SetPixels32(px);
        // Builds mipmaps and releases the CPU-side copy, so pixels cannot be read back afterwards.
        t.Apply(true, true);
        return t;
    }

    /// <summary>
    /// One solid mask texture is created on first use and shared by all wall and ceiling materials.
    /// </summary>
    private static Texture2D Matte() =>
        mask ??= TextureFactory.MakeSolid(new Color(0f, 1f, 0f, 0f), true, "BR_plaster_mask2");

    public static void Register()
    {
        // The three wall variants share one atlas and normal map and differ only in V tiling, e.g.
        // 4.2 / 8 = 0.525 for the standard wall; the normal-map callback calls WallTex first
        // because only that call fills wallN.
        foreach (var (key, height) in new[] { (Wall, 4.2f), (WallTall, 7.6f), (WallBalcony, 8.4f) })
        {
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = key,
                Texture = () => WallTex(),
                Smoothness = 0f,
                Tiling = new Vector2(1f / WallSpanV, height / WallSpanV),
                NormalMap = () => { WallTex(); return wallN; },
                MaskMap = Matte
            });
        }
        MaterialLibrary.Register(new MaterialSpec
        {
            Key = Ceiling,
            Texture = () => CeilTex(),
            Smoothness = 0f,
            Tiling = Vector2.one * 0.2025f,
            NormalMap = () => { CeilTex(); return ceilN; },
            MaskMap = Matte
        });
        MaterialLibrary.Register(Carpet, () => carpet ??= L0Carpet.Make("BR_dark_carpet_plaster", new Color(0.43f, 0.41f, 0.355f), 1.35f, 3, true), 0.08f);
        MaterialLibrary.Register(Trim, () => trim ??= TrimTex("BR_plaster_trim5"), 0.22f);
        MaterialLibrary.Register(FixtureGlass, null, 0.55f, 0f, true, new Color(0.93f, 0.88f, 0.76f), 0.32f, new Color(1f, 0.8f, 0.55f));
        MaterialLibrary.Register(FixtureGlassDead, null, 0.55f, 0f, false, new Color(0.58f, 0.55f, 0.48f), 1f, null);
        MaterialLibrary.Register(FixtureBrass, null, 0.55f, 0.7f, false, new Color(0.5f, 0.4f, 0.24f), 1f, null);
    }

    public static void MarkUsed()
    {
        // Two of these keys, home_door_faded and home_trim_faded, are not registered in this
        // class.
        foreach (var key in new[] { Wall, WallTall, WallBalcony, Ceiling, Carpet, Trim, FixtureGlass, FixtureGlassDead, FixtureBrass, "home_door_faded", "home_trim_faded" })
            MaterialLibrary.UsedKeys.Add(key);
    }

    private static Texture2D WallTex()
    {
        // A single Make call produces both the colour atlas and wallN.
        if (wall == null)
            (wall, wallN) = Make("BR_plaster_wall10", 4096, 2048, WallSpanU, WallSpanV, Paint, 30, 1f, 7701, 1f);
        return wall;
    }

    private static Texture2D CeilTex()
    {
        // The ceiling bakes with no peeling, nine cracks and 2.6 times the relief.
        if (ceil == null)
            (ceil, ceilN) = Make("BR_plaster_ceiling8", 2048, 2048, CeilSpan, CeilSpan, new Color(0.62f, 0.585f, 0.49f), 9, 0f, 7731, 2.6f);
        return ceil;
    }

    /// <summary>Bakes a colour atlas and a half-resolution normal map covering spanU x spanV metres.</summary>
    private static (Texture2D, Texture2D) Make(string name, int w, int h, float spanU, float spanV, Color paint, int cracks, float peel, int seed, float relief = 1f)
    {
        // Crack lengths are given in metres and converted through this value; both atlases come to
        // 256 pixels per metre (4096 / 16 and 2048 / 8).
        float pxPerMetre = w / spanU;
        var crack = new float[w * h];
        var rng = new System.Random(seed);

        // Crack generation has to finish before BakeRow reads crack. The rng is shared, so adding
        // or reordering draws here changes every later crack for the same seed.
        for (int n = 0; n < cracks; n++)
        {
            float startAng = Mathf.PI * 2f * (float)rng.NextDouble();
            float size = (float)rng.NextDouble();
            // Length grows steeply with size squared: size 0 gives 0.06 m, size 0.5 about 0.136 m
            // and size 1 about 1.6 m (about 410 px at 256 px/m); larger cracks also get wider and
            // stronger.
            float lengthM = 0.06f * Mathf.Pow(26.666668f, size * size);
            Crack((float)rng.NextDouble() * w, (float)rng.NextDouble() * h, startAng, lengthM * pxPerMetre,
                0.9f + 1.1f * size * (float)rng.NextDouble(), 0.6f + 0.4f * size, 0);
        }

        // Height is kept at half resolution, one sample per 2x2 colour block.
        int nw = w / 2;
        int nh = h / 2;
        var col = new Color32[w * h];
        var height = new float[nw * nh];
        // Fields are sized by feature length in metres; broad uses 4 m cells, giving a 4 x 2
        // lattice on the 16 x 8 m wall and 2 x 2 on the ceiling. GridU and GridV never return less
        // than 1.
        var broad = new Field(64, 32, GridU(4f), GridV(4f), 3, seed + 2);
        var mottle = new Field(256, 128, GridU(0.8f), GridV(0.8f), 3, seed + 1);
        var peelF = new Field(512, 256, GridU(0.5f), GridV(0.5f), 3, seed + 3);
        var peelWarp = new Field(256, 128, GridU(0.7f), GridV(0.7f), 2, seed + 4);
        var peelArea = new Field(64, 32, GridU(3f), GridV(3f), 2, seed + 5);
        var trowel = new Field(256, 128, GridU(0.35f), GridV(0.35f), 3, seed + 6);
        var trowelAmt = new Field(64, 32, GridU(1.5f), GridV(1.5f), 2, seed + 7);
        // Fine grain lattices of 2.5 cm and 6 cm, e.g. 640 x 320 cells on the wall.
        int gU = GridU(0.025f);
        int gV = GridV(0.025f);
        int gU2 = GridU(0.06f);
        int gV2 = GridV(0.06f);
        Color crackCol = paint * 0.72f;

        // Mipmaps are built while the texture is still readable, then it is compressed. The final
        // Apply uploads without rebuilding mips and drops the CPU copy, so compression must come
        // before it.
        TexBake.Rows(h, BakeRow);
        var colour = TextureFactory.NewTex(w, h, name, false);
        colour.SetPixels32(col);
        colour.Apply(true, false);
        colour.Compress(false);
        colour.Apply(false, true);

        var np = new Color32[nw * nh];
        TexBake.Rows(nh, NormalRow);
        var normal = TextureFactory.NewTex(nw, nh, name + "_n", true);
        normal.SetPixels32(np);
        normal.Apply(true, true);
        return (colour, normal);

        int GridU(float metres) => Mathf.Max(1, Mathf.RoundToInt(spanU / metres));
        int GridV(float metres) => Mathf.Max(1, Mathf.RoundToInt(spanV / metres));

        // Writes a soft disc of radius r and strength a into the 5x5 pixels around (x, y),
        // wrapping at the edges so cracks tile. Coverage is Clamp01(r + 0.5 - distance) * a; for
        // example r 1 at distance 0.7 gives 0.8a. The maximum is kept, so overlapping stamps do
        // not build up.
        void Stamp(float x, float y, float r, float a)
        {
            int cx = Mathf.FloorToInt(x);
            int cy = Mathf.FloorToInt(y);
            for (int dy = -2; dy <= 2; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    float dist = Mathf.Sqrt((cx + dx + 0.5f - x) * (cx + dx + 0.5f - x) + (cy + dy + 0.5f - y) * (cy + dy + 0.5f - y));
                    float v = Mathf.Clamp01(r + 0.5f - dist) * a;
                    if (v <= 0f) continue;
                    int idx = TextureFactory.Mod(cy + dy, h) * w + TextureFactory.Mod(cx + dx, w);
                    if (v > crack[idx]) crack[idx] = v;
                }
            }
        }

        // Random walk in 0.7 px steps; each step turns by up to ±0.225 rad plus a per-crack drift
        // of up to ±0.015 rad. Taper ramps width and strength over the first and last 30% of the
        // length; e.g. len 100 at walked 15 gives 0.5. A step forks with 0.25% probability, only
        // from a top-level crack, turning ±0.6 rad with 30% of the length and 80% of the width and
        // strength.
        void Crack(float x, float y, float ang, float len, float r, float a, int depth)
        {
            float bend = ((float)rng.NextDouble() - 0.5f) * 0.03f;
            float step = 0.7f;
            float walked = 0f;
            while (walked < len)
            {
                ang += ((float)rng.NextDouble() - 0.5f) * 0.45f + bend;
                x += Mathf.Cos(ang) * step;
                y += Mathf.Sin(ang) * step;
                walked += step;
                float taper = Mathf.Clamp01(Mathf.Min(walked, len - walked) / (len * 0.3f));
                Stamp(x, y, r * (0.3f + 0.7f * taper), a * taper);
                if (depth < 1 && rng.NextDouble() < 0.0025)
                    Crack(x, y, ang + (rng.NextDouble() < 0.5 ? 0.6f : -0.6f), len * 0.3f, r * 0.8f, a * 0.8f, depth + 1);
            }
        }

        void BakeRow(int y)
        {
            float v = (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                // The warps displace the grain lookups; a field value of 1 shifts them by 1.5
                // grain cells.
                float warpU = (mottle.At(u, v) - 0.5f) * 3f / gU;
                float warpV = (peelWarp.At(u, v) - 0.5f) * 3f / gV;
                // Trowel amount scales the grain by 0.45 to 1.55 as its field goes from 0 to 1.
                float amt = 0.45f + 1.1f * trowelAmt.At(u, v);
                float grain = ((TextureFactory.Noise(u + warpU, v + warpV, gU, gV, seed + 21) - 0.5f) * 0.6f
                             + (TextureFactory.Noise(u - warpV * 0.7f, v + warpU * 0.7f, gU2, gV2, seed + 22) - 0.5f)) * amt;
                float sweep = trowel.At(u, v) - 0.5f;
                Color c = paint * (1f + (broad.At(u, v) - 0.5f) * 0.09f + (mottle.At(u, v) - 0.5f) * 0.035f + grain * 0.012f);
                // The hash term is keyed on x/2 and y/2, so it stays constant across each 2x2
                // block that one height sample stands for.
                float ht = grain * 0.08f * relief + sweep * 0.12f * relief
                         + (TextureFactory.Hash(x / 2, y / 2, seed + 32) - 0.5f) * 0.014f * relief * amt;

                // peel is only tested for being positive; the ceiling passes 0 and gets no
                // peeling.
                if (peel > 0f)
                {
                    // Peeling is limited to areas where peelArea exceeds 0.58 and reaches full
                    // strength at about 0.747; a larger area lowers the edge threshold, so more of
                    // it peels.
                    float area = Mathf.Clamp01((peelArea.At(u, v) - 0.58f) * 6f);
                    if (area > 0f)
                    {
                        float warp = peelWarp.At(u, v) - 0.5f;
                        float edge = peelF.At(u + warp * 0.01f, v - warp * 0.02f) - (0.74f - 0.05f * area);
                        // Inside a peel the under-layer fades in over 0.015 of field value and the
                        // surface drops. Just outside, a 0.006-wide rim is brightened and raised;
                        // e.g. edge -0.003 gives rim 0.5.
                        if (edge > 0f)
                        {
                            float t = Mathf.Clamp01(edge / 0.015f);
                            c = Color.Lerp(c, Under * (1f + grain * 0.02f), 0.6f * t);
                            ht -= 0.25f * t;
                        }
                        else if (edge > -0.006f)
                        {
                            float rim = 1f - -edge / 0.006f;
                            c *= 1f + 0.025f * rim;
                            ht += 0.15f * rim;
                        }
                    }
                }

                // Cracks are applied after peeling, so they also cut across exposed under-layer.
                float cr = crack[y * w + x];
                if (cr > 0f)
                {
                    c = Color.Lerp(c, crackCol, cr * 0.7f);
                    ht -= cr * 0.3f;
                }

                // A final per-pixel speckle of up to ±3.5% is added, plus a grain-linked tint.
                c *= 1f + (TextureFactory.Hash(x, y, seed + 31) - 0.5f) * 0.07f + grain * 0.03f;
                col[y * w + x] = TextureFactory.ToC32(c);
                // Only even pixels write height, which fills exactly nw x nh samples.
                if ((x & 1) == 0 && (y & 1) == 0)
                    height[(y >> 1) * nw + (x >> 1)] = ht;
            }
        }

        // Wraps coordinates so normals at the atlas edge use the opposite edge, keeping the map
        // tileable.
        float H(int x, int y) => height[TextureFactory.Mod(y, nh) * nw + TextureFactory.Mod(x, nw)];

        void NormalRow(int y)
        {
            for (int x = 0; x < nw; x++)
            {
                // These are central differences scaled by 2.2; a flat spot gives (0, 0, 1), stored
                // as bytes (127, 127, 255).
                float dx = (H(x + 1, y) - H(x - 1, y)) * 2.2f;
                float dy = (H(x, y + 1) - H(x, y - 1)) * 2.2f;
                Vector3 nrm = new Vector3(-dx, -dy, 1f).normalized;
                np[y * nw + x] = new Color32((byte)(nrm.x * 127.5f + 127.5f), (byte)(nrm.y * 127.5f + 127.5f), (byte)(nrm.z * 127.5f + 127.5f), 255);
            }
        }
    }

    /// <summary>Tileable fBm grid sampled with bilinear wrap.</summary>
    private sealed class Field
    {
        private readonly float[] f;
        private readonly int nx;
        private readonly int ny;

        /// <summary>
        /// Precomputes nx x ny fBm samples at cell centres on a latX x latY lattice, with positions
        /// running from 0 to 1.
        /// </summary>
        public Field(int nx, int ny, int latX, int latY, int octaves, int seed)
        {
            this.nx = nx;
            this.ny = ny;
            f = new float[nx * ny];
            var values = f;
            TexBake.Rows(ny, y =>
            {
                for (int x = 0; x < nx; x++)
                    values[y * nx + x] = TextureFactory.Fbm((x + 0.5f) / nx, (y + 0.5f) / ny, latX, latY, octaves, seed);
            });
        }

        /// <summary>
        /// This is a bilinear lookup offset by half a cell to match the sample centres. For example
        /// u 0 gives px -0.5, which averages the last and first columns and keeps the seam
        /// continuous; Mod handles the negative index.
        /// </summary>
        public float At(float u, float v)
        {
            float px = u * nx - 0.5f;
            float py = v * ny - 0.5f;
            int x0 = Mathf.FloorToInt(px);
            int y0 = Mathf.FloorToInt(py);
            float fx = px - x0;
            float fy = py - y0;
            int xa = TextureFactory.Mod(x0, nx);
            int xb = (xa + 1) % nx;
            int ya = TextureFactory.Mod(y0, ny);
            int yb = (ya + 1) % ny;
            return Mathf.Lerp(Mathf.Lerp(f[ya * nx + xa], f[ya * nx + xb], fx), Mathf.Lerp(f[yb * nx + xa], f[yb * nx + xb], fx), fy);
        }
    }
}
