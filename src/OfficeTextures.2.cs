/*
 * Builds the office material set by handing MaterialLibrary one entry per key. Some entries get
 * only numbers and a colour, some reuse shared textures from FurnitureTextureGen or
 * BiomeTextureGen under different tints, and the rest use procedural textures baked here. Each
 * procedural builder fills a Color32 buffer row by row, uploads it with mipmaps and drops the CPU
 * copy. The factory lambdas store their result in a static field with ??=, so a texture is baked
 * on the first factory call and the same instance is returned after that.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0
{
    // Procedural office set — PBR albedos registered into
    // MaterialLibrary under off_* keys.
    internal static class OfficeTextures
    {
        // Material registry keys.
        public const string Mesh = "off_mesh";
        public const string Board = "off_board";
        public const string Return = "off_return";
        public const string DeskTop = "off_desktop";
        public const string Oxblood = "off_oxblood";
        public const string WarmPanel = "off_panel_warm";
        public const string Sprinkler = "off_sprinkler";
        public const string Seat = "off_seat";
        public const string CubicleWhite = "off_cubicle_white";
        public const string DeskWhite = "off_desk_white";
        public const string Cabinet = "off_cabinet";
        public const string Upholstery = "off_upholstery";
        public const string ChairWood = "off_chairwood";
        public const string Cork = "off_cork";
        public const string WoodFloor = "off_woodfloor";
        public const string StrobeRed = "off_strobe_red";
        public const string FileBox = "off_filebox";

        /// <summary>
        /// Caches filled by the factory lambdas below; each stays null until its factory first
        /// runs.
        /// </summary>
        private static Texture2D ceiling, carpet, mesh, ret;
        /// <summary>
        /// One slot per wall variant, indexed by the loop copy v (0..2).
        /// </summary>
        private static readonly Texture2D[] walls = new Texture2D[3];

        /// <summary>
        /// Baking happens inside the lambdas, not in this method, so its cost falls on whatever
        /// first invokes a factory.
        /// </summary>
        public static void Register()
        {
            OfficeMore.RegisterMaterials(); // new backroom families

            // Per-variant brightness: variant 1 is 2.5% darker and variant 2 is 2% brighter than
            // the base beige.
            float[] tone = { 1.0f, 0.975f, 1.02f };
            for (int i = 0; i < 3; i++)
            {
                // A for-loop variable is shared by every closure made in the loop, so without this
                // copy all three lambdas would read i after the loop ends (3) and index past the
                // array.
                int v = i;
                // Yields the keys off_wall, off_wall~1 and off_wall~2, whose seeds are 610, 623
                // and 636.
                string key = i == 0 ? "off_wall" : "off_wall~" + i;
                MaterialLibrary.Register(key, () =>
                    walls[v] ??= Wall("BR_" + key,
                        new Color(0.80f, 0.78f, 0.745f) * tone[v], 610 + v * 13), 0.16f);
            }

            MaterialLibrary.Register("off_carpettile",
                () => carpet ??= Carpet("BR_off_carpet",
                    new Color(0.22f, 0.23f, 0.21f), 620), 0.04f);
            MaterialLibrary.Register("off_ceiling",
                () => ceiling ??= Ceiling("BR_off_ceiling2",
                    new Color(0.80f, 0.80f, 0.78f), 630), 0.10f);
            MaterialLibrary.Register("off_trim",
                null, 0.30f, 0f, false, new Color(0.035f, 0.035f, 0.035f));

            // fixtures
            MaterialLibrary.Register(WarmPanel,
                () => BiomeTextureGen.OffPanel,
                0.50f, 0f, true, null, 0.75f, new Color(1.0f, 0.80f, 0.55f));
            // coarse anthracite deck grid
            MaterialLibrary.Register(Mesh,
                () => mesh ??= MeshWeave("BR_off_mesh"), 0.20f);
            MaterialLibrary.Register(Board,
                null, 0.80f, 0f, false, new Color(0.13f, 0.14f, 0.155f));
            MaterialLibrary.Register(Return,
                () => ret ??= ReturnGrille("BR_off_return"), 0.30f);

            // PBR furniture substrates
            MaterialLibrary.Register(DeskTop,
                () => FurnitureTextureGen.Wood, 0.45f, 0f, false,
                new Color(0.95f, 0.85f, 0.72f));
            // Oxblood and the furniture entries after it share the same generated textures as
            // DeskTop, differing only in numeric parameters and tint; Oxblood tints Wood to a deep
            // red.
            MaterialLibrary.Register(Oxblood,
                () => FurnitureTextureGen.Wood, 0.60f, 0f, false,
                new Color(0.42f, 0.13f, 0.11f));
            MaterialLibrary.Register(Sprinkler,
                null, 0.55f, 0.60f, false, new Color(0.13f, 0.12f, 0.11f));
            MaterialLibrary.Register(Seat,
                () => FurnitureTextureGen.Fabric, 0.06f, 0f, false,
                new Color(0.10f, 0.10f, 0.105f));
            // Registered under a literal feat_ key rather than one of this class's off_ constants.
            MaterialLibrary.Register("feat_glass",
                null, 0.95f, 0f, false, new Color(0.30f, 0.36f, 0.38f));
            MaterialLibrary.Register(CubicleWhite,
                () => FurnitureTextureGen.Fabric, 0.05f, 0f, false,
                new Color(0.84f, 0.85f, 0.86f));
            MaterialLibrary.Register(DeskWhite,
                () => FurnitureTextureGen.Plastic, 0.35f, 0f, false,
                new Color(0.90f, 0.90f, 0.88f));
            MaterialLibrary.Register(Cabinet,
                () => FurnitureTextureGen.Metal, 0.40f, 0.05f, false,
                new Color(0.52f, 0.55f, 0.48f));
            MaterialLibrary.Register(Upholstery,
                () => FurnitureTextureGen.Fabric, 0.06f, 0f, false,
                new Color(0.42f, 0.46f, 0.55f));
            MaterialLibrary.Register(ChairWood,
                () => FurnitureTextureGen.Wood, 0.45f, 0f, false,
                new Color(0.45f, 0.24f, 0.14f));
            MaterialLibrary.Register(Cork,
                () => FurnitureTextureGen.Cardboard, 0.05f, 0f, false,
                new Color(0.85f, 0.68f, 0.48f));
            MaterialLibrary.Register(WoodFloor,
                () => FurnitureTextureGen.Wood, 0.55f, 0f, false,
                new Color(0.95f, 0.60f, 0.36f));
            MaterialLibrary.Register(StrobeRed,
                null, 0.40f, 0f, false, new Color(0.62f, 0.07f, 0.06f));
            MaterialLibrary.Register(FileBox,
                () => FurnitureTextureGen.Cardboard, 0.10f, 0f, false,
                new Color(1.15f, 1.15f, 1.12f));
        }

        /// <summary>
        /// Modulates the base colour with low-frequency Fbm grain and per-texel hash noise, both
        /// centred by subtracting 0.5; if they return 0..1, grain moves brightness by at most ±2.5%
        /// and noise by ±0.6%.
        /// </summary>
        private static Texture2D Wall(string name, Color c, int seed)
        {
            var t = TextureFactory.NewTex(256, 512, name, false);
            var px = new Color32[256 * 512];
            // Each row callback writes only its own 256-entry slice of px, so rows never touch
            // each other's texels.
            TexBake.Rows(512, y =>
            {
                // Sampling at texel centres keeps coordinates strictly inside 0..1; y=0 gives
                // about 0.00098.
                float vy = (y + 0.5f) / 512f;
                for (int x = 0; x < 256; x++)
                {
                    float vx = (x + 0.5f) / 256f;
                    float grain = TextureFactory.Fbm(vx, vy, 2, 3, 3, seed) - 0.5f;
                    float n = TextureFactory.Hash(x, y, seed + 3) - 0.5f;
                    px[y * 256 + x] = TextureFactory.ToC32(
                        c * (1.00f + grain * 0.05f + n * 0.012f));
                }
            });
            // Uploads with mipmaps and discards the CPU copy, after which the pixels can no longer
            // be read from script.
            t.SetPixels32(px);
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        private static Texture2D Carpet(string name, Color c, int seed)
        {
            // low-contrast pile weave: per-texel noise + a faint weft
            // line every fourth row
            var t = TextureFactory.NewTex(512, 512, name, false);
            var px = new Color32[512 * 512];
            TexBake.Rows(512, y =>
            {
                float vy = (y + 0.5f) / 512f;
                for (int x = 0; x < 512; x++)
                {
                    float vx = (x + 0.5f) / 512f;
                    float n = TextureFactory.Hash(x, y, seed) - 0.5f;
                    // (y & 3) == 0 picks rows 0, 4, 8…, giving 128 weft lines; 512 is a multiple
                    // of 4, so the lines stay evenly spaced across the tiling seam.
                    float weft = ((y & 3) == 0) ? -0.030f : 0f;
                    // tone panels
                    float panel = TextureFactory.Fbm(vx, vy, 2, 2, 3, seed + 5) - 0.5f;
                    // Assuming both noise sources return 0..1, n spans ±8%, panel ±3% and weft
                    // −3%, so the darkest weft texel is about 0.86 × c.
                    Color col = c * (1.0f + n * 0.16f + weft + panel * 0.06f);
                    // rare stain texels (<1%)
                    if (TextureFactory.Hash(x, y, seed + 9) > 0.992f)
                        col = Color.Lerp(col, new Color(0.34f, 0.36f, 0.30f), 0.6f);
                    px[y * 512 + x] = TextureFactory.ToC32(col);
                }
            });
            t.SetPixels32(px);
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        private static Texture2D Ceiling(string name, Color c, int seed)
        {
            // a metal suspension grid dividing the texture into four
            // tiles, each with its own tone and perforation pattern
            var t = TextureFactory.NewTex(1024, 1024, name, false);
            var px = new Color32[1024 * 1024];
            // The bar darkens c slightly more in red than in blue (0.72, 0.73, 0.74).
            Color bar = new Color(c.r * 0.72f, c.g * 0.73f, c.b * 0.74f);
            Color hole = c * 0.38f; // perforation shade
            TexBake.Rows(1024, y =>
            {
                for (int x = 0; x < 1024; x++)
                {
                    // gx and gy are positions inside one of four 512-pixel tiles, and edge is the
                    // distance to the nearest tile border; gx=5, gy=300 gives edge 5.
                    int gx = x % 512, gy = y % 512;
                    int edge = Mathf.Min(Mathf.Min(gx, 511 - gx),
                                         Mathf.Min(gy, 511 - gy));
                    Color col;
                    // Bands by edge: 0–2 grid bar (2 highlighted), 3–5 bevelled rim, 6–10 plain
                    // tile, 11 and up perforated.
                    if (edge < 3)
                        col = bar * (edge == 2 ? 1.08f : 1f); // metal bar + edge hilight
                    else
                    {
                        // Tile index 0..3: x=600, y=100 gives u=1, and x=100, y=700 gives u=2. It
                        // drives the ±2% tile tone and the hole pattern, so each tile looks
                        // different.
                        int u = x / 512 + 2 * (y / 512);
                        col = c * (1f + (TextureFactory.Hash(u, 5, seed) - 0.5f) * 0.04f)
                              * (edge < 6 ? 0.94f : 1f); // slight bevel
                        // perforation
                        if (edge > 10)
                        {
                            // Holes sit in 14-pixel cells whose centres (offset 7) are jittered by
                            // up to ±2.5 px on each axis.
                            int pu = gx / 14, pv = gy / 14;
                            // irregular spacing: per-position offsets +
                            // some absent holes
                            float jx = (TextureFactory.Hash(pu + u * 97, pv, seed + 1) - 0.5f) * 5f;
                            float jy = (TextureFactory.Hash(pu, pv + u * 89, seed + 2) - 0.5f) * 5f;
                            float pdx = gx - (pu * 14 + 7f + jx);
                            float pdy = gy - (pv * 14 + 7f + jy);
                            // About 10% of cells get radius 0 and so no hole; the rest get radius
                            // 2.3.
                            float present = TextureFactory.Hash(pu, pv, seed + u * 7 + 3) < 0.10f ? 0f : 2.3f;
                            float r = Mathf.Sqrt(pdx * pdx + pdy * pdy);
                            // Anti-aliased rim: Clamp01(r − 1.3) is 0 for r below 1.3 (full hole
                            // shade) and reaches 1 at r=2.3, so r=1.8 blends halfway.
                            if (r < present) col = Color.Lerp(hole, col,
                                Mathf.Clamp01(r - (present - 1f)));
                        }
                    }
                    px[y * 1024 + x] = TextureFactory.ToC32(col);
                }
            });
            t.SetPixels32(px);
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        // diamond metal mesh for the big deck grids: coarse anthracite
        // crossing bars over near-black voids, with diagonal weave
        private static Texture2D MeshWeave(string name)
        {
            var t = TextureFactory.NewTex(128, 128, name, false);
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Adding 128 keeps x−y non-negative before %, since it can reach −127; d and e
                    // repeat every 8 pixels along the two diagonals.
                    int d = (x + y) % 8, e = (x - y + 128) % 8;
                    // Bars take 2 of every 8 diagonal steps each way; 128 is a multiple of 8, so
                    // the weave wraps seamlessly.
                    bool bar = d < 2 || e < 2; // anthracite bars
                    px[y * 128 + x] = TextureFactory.ToC32(bar
                        ? new Color(0.17f, 0.17f, 0.18f)
                        : new Color(0.03f, 0.03f, 0.035f));
                }
            t.SetPixels32(px);
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        private static Texture2D ReturnGrille(string name)
        {
            var t = TextureFactory.NewTex(256, 256, name, false);
            var px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // The rim is a light frame within 10 pixels of any texture edge.
                    bool rim = Mathf.Min(Mathf.Min(x, 255 - x), Mathf.Min(y, 255 - y)) < 10;
                    // Inside the rim, 2-pixel lines every 16 pixels form bars over dark openings:
                    // x=32 or y=17 hits a bar, while x=20, y=20 is an opening.
                    Color col;
                    if (rim) col = new Color(0.44f, 0.45f, 0.46f);
                    else col = (x % 16 < 2 || y % 16 < 2)
                        ? new Color(0.30f, 0.31f, 0.32f)
                        : new Color(0.12f, 0.125f, 0.13f);
                    px[y * 256 + x] = TextureFactory.ToC32(col);
                }
            t.SetPixels32(px);
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }
    }
}
