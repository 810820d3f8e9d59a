/*
 * Registers the poolrooms surface keys with MaterialLibrary, and each key is backed by a generator
 * that builds its texture only when first asked for. Register first builds three tonal variants of
 * each tiled and stone-like surface through Variants. It then points every ceramic key at one
 * embedded white tile image, tinted per set, and clears the normal and mask maps Variants attached
 * to those keys. Procedural pixels come from Tiles, TileMaps, SpaTex and SpaMaps; SpaTex and
 * SpaMaps share one generated surface through spaCache. Sign faces are painted with Write or
 * StrokeFont and then passed through Finish, and static fields hold the finished textures so each
 * one is painted once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class PoolroomsTextures
    {
        /// <summary>
        /// The white tile is repeated 2 / 5.44 ≈ 0.368 times per UV unit on every ceramic key.
        /// </summary>
        internal const float TileSpan = 5.44f;
        /// <summary>
        /// Register only uses this in ratios such as GridRepeat / (2 * GridRepeat), where it
        /// cancels out to 0.5 or 0.333, so changing its value does not change those tilings.
        /// </summary>
        public const float GridRepeat = 2f;
        /// <summary>
        /// Each multi-variant surface gets keys "k", "k~1" and "k~2", and the tint loop in Register
        /// counts through the same variants.
        /// </summary>
        const int VariantCount = 3;

        public const string Tile = "pr_tile", TileFloor = "pr_tile_floor", Stone = "pr_stone";
        public const string Concrete = "pr_concrete", Plaster = "pr_plaster", Kerb = "pr_kerb";
        public const string Water = "pr_water", Leaf = "pr_leaf", LeafDark = "pr_leaf_dark";
        public const string Sign = "pr_sign", Plastic = "pr_plastic", Column = "pr_column";
        public const string Pipe = "pr_pipe", Valve = "pr_valve", Grime = "pr_grime";
        public const string Lens = "pr_lens", LensDead = "pr_lens_dead", Can = "pr_can", CanDead = "pr_can_dead";
        public const string Stream = "pr_stream";

        /// <summary>Swap a level's entire tiled substrate to another ceramic set.</summary>
        public static BiomeDef TiledIn(BiomeDef b, string set) => b.With(x =>
        {
            x.WallKey = set;
            x.TrimKey = set;
            x.CeilingKey = set;
            x.FloorKey = set + "_floor";
        });
        public const string Wicker = "pr_wicker", Terracotta = "pr_terracotta";
        public const string LensOrange = "pr_lens_orange", LensGreen = "pr_lens_green";
        public const string Warning = "pr_warning", Bronze = "pr_bronze";
        public const string PanelGrey = "pr_panel_grey", Trim = "pr_trim", BuoyRed = "pr_buoy_red";
        public const string Ceramic = "pr_ceramic", Iron = "pr_iron", DoorGrey = "pr_door_grey";
        public const string WetFloor = "pr_wetfloor", SafetyYellow = "pr_safety_yellow";
        public const string NoDiving = "pr_nodiving", BoardTread = "pr_board_tread";
        public const string BoardFrame = "pr_board_frame";

        /// <summary>
        /// These hold sign faces that are painted on first request by Register's lambdas and then
        /// reused.
        /// </summary>
        static Texture2D sign, warning, wetFloor, noDiving;
        public const string TileBlue = "pr_tile_blue", TileMint = "pr_tile_mint";
        public const string TileSalmon = "pr_tile_salmon", TileWide = "pr_tile_wide";

        /// <summary>
        /// Stays null until WhiteTileTex first runs and then holds that texture for every later
        /// call.
        /// </summary>
        static Texture2D whiteTile;
        internal const string Teal = "pr_teal", FrameWhite = "pr_frame_white";
        internal const string Curtain = "pr_curtain", CurtainTie = "pr_curtain_tie";
        internal const string Planter = "pr_planter", Mosaic = "pr_mosaic";
        internal const string YellowTile = "pr_yellow_tile", WindowDark = "pr_window_dark";

        /// <summary>
        /// Each entry holds a set key, a wall colour, a floor colour, a grout width in pixels, an
        /// optional grout colour (null falls back to Tiles' greys) and a seed. The floor variants
        /// use seed + 7.
        /// </summary>
        static readonly (string key, Color color, Color floor, float grout,
            Color? grout2, int seed)[] TileSets =
        {
            (TileBlue,   new Color(.70f, .80f, .86f), new Color(.64f, .73f, .78f), 1.4f, null, 9601),
            (TileMint,   new Color(.72f, .85f, .77f), new Color(.66f, .77f, .70f), 1.4f, null, 9631),
            (TileSalmon, new Color(.88f, .71f, .64f), new Color(.80f, .66f, .60f), 1.4f, null, 9661),
            (TileWide,   new Color(.88f, .88f, .85f), new Color(.82f, .82f, .79f), 3.4f,
                new Color(.58f, .58f, .55f), 9691),
        };

        /// <summary>
        /// Maps a texture name to its generated surface plus a bitmask of the consumers that have
        /// fetched it: 0b01 is SpaTex and 0b10 is SpaMaps.
        /// </summary>
        static readonly Dictionary<string, (SpaSurfaces.Surface s, int bit)> spaCache = new Dictionary<string, (SpaSurfaces.Surface, int)>();

        /// <summary>White ceramic tile albedo, loaded once from the embedded image.</summary>
        static Texture2D WhiteTileTex()
        {
            // The first call assigns whiteTile before loading anything, so any later call returns
            // here even if the load failed.
            if (whiteTile != null) return whiteTile;
            // LoadImage replaces this 2×2 placeholder's size and pixels with the decoded image.
            whiteTile = TextureFactory.NewTex(2, 2, "BR_pool_tile_white", false);
            using (var s = typeof(PoolroomsTextures).Assembly.GetManifestResourceStream("pool_tile_white.jpg"))
            {
                // When the resource is missing, the untouched placeholder is returned; it stays in
                // whiteTile, so the load is not tried again.
                if (s == null)
                {
                    Plugin.Log.LogWarning("[Poolrooms] missing embedded pool_tile_white.jpg");
                    return whiteTile;
                }
                // Stream.Read may return fewer bytes than asked for, so the loop below keeps
                // reading until the whole resource length has been filled.
                var bytes = new byte[s.Length];
                int read = 0;
                while (read < bytes.Length) read += s.Read(bytes, read, bytes.Length - read);
                // Passing true releases the CPU-side copy once the image is uploaded.
                whiteTile.LoadImage(bytes, true);
            }
            return Plugin.Keep(whiteTile);
        }

        /// <summary>Three variants of one surface, keyed "k", "k~1" and "k~2", each built lazily.</summary>
        static void Variants(string key, float smooth, float tiling,
                             Func<string, int, Texture2D> gen,
                             Func<string, int, (Texture2D, Texture2D)> maps = null)
        {
            for (int v = 0; v < VariantCount; v++)
            {
                // Variant 0 keeps the bare key. For example, Stone gives "pr_stone", "pr_stone~1"
                // and "pr_stone~2".
                string k = v == 0 ? key : key + "~" + v;
                // A for-loop variable is shared across iterations, so without this copy every
                // lambda would see v == 3 once the loop ends.
                int vv = v;
                // Each iteration captures its own cache, so gen runs at most once per variant key.
                Texture2D cached = null;
                (Texture2D nm, Texture2D mm)? made = null;
                MaterialLibrary.Register(k,
                    () => cached ?? (cached = gen("BR_" + k, vv)),
                    smooth);
                // The spec is looked up right after Register, which creates it for this key.
                var spec = MaterialLibrary.Spec(k);
                spec.Tiling = new Vector2(tiling, tiling);
                if (maps != null)
                {
                    spec.NormalMap = () => (made ?? (made = maps("BR_" + k, vv))).Value.nm;
                    spec.MaskMap = () => (made ?? (made = maps("BR_" + k, vv))).Value.mm;
                }
            }
        }

        /// <summary>Per-variant tone, kept within one shade.</summary>
        static float Tone(int v)
        {
            // Variants 0, 1 and 2 scale brightness by 1, 0.98 and 1.02; any other index also gets
            // 1.02.
            switch (v)
            {
                case 1: return 0.98f;
                case 0: return 1f;
                default: return 1.02f;
            }
        }

        public static void Register()
        {
            // Wall tile seeds are 9101 + 31·v, giving 9101, 9132 and 9163 for the three variants.
            Variants(Tile, 0.82f, 0.5f,
                (n, v) => Tiles(n, new Color(.86f, .87f, .85f) * Tone(v), false, 9101 + v * 31),
                (n, v) => TileMaps(n, false, 9101 + v * 31));
            Variants(TileFloor, 0.7f, 0.5f,
                (n, v) => Tiles(n, new Color(.80f, .81f, .79f) * Tone(v), true, 9111 + v * 31),
                (n, v) => TileMaps(n, true, 9111 + v * 31));
            // Each TileSets entry gives a wall key and a "_floor" key, each with three variants.
            foreach (var (ab, wall, floor, grout, grout2, seed) in TileSets)
            {
                // A new Color() is only a placeholder; hasGc decides whether Tiles receives a
                // grout colour or null, in which case Tiles uses its default greys.
                var gc = grout2 ?? new Color();
                bool hasGc = grout2.HasValue;
                Variants(ab, 0.82f, 0.5f,
                    (n, v) => Tiles(n, wall * Tone(v), false, seed + v * 31, grout,
                        hasGc ? gc : null),
                    (n, v) => TileMaps(n, false, seed + v * 31, grout));
                // Floor variants use seed + 7 so their tile pattern differs from the walls. Any
                // explicit grout colour is darkened to 85%.
                Variants(ab + "_floor", 0.7f, 0.5f,
                    (n, v) => Tiles(n, floor * Tone(v), true, seed + 7 + v * 31, grout,
                        hasGc ? gc * 0.85f : null),
                    (n, v) => TileMaps(n, true, seed + 7 + v * 31, grout));
            }
            // Lists every ceramic key with the base colour its procedural Tiles pass uses, so the
            // tint below matches that colour.
            var sets = new List<(string key, Color color)>
            {
                (Tile, new Color(.86f, .87f, .85f)), (TileFloor, new Color(.80f, .81f, .79f)),
            };
            foreach (var (ab, wall, floor, _, _, _) in TileSets) { sets.Add((ab, wall)); sets.Add((ab + "_floor", floor)); }
            // Every ceramic surface dresses through the shared white tile, tinted to the set.
            foreach (var (key, tint) in sets)
                for (int v = 0; v < VariantCount; v++)
                {
                    // This overrides the tiling and the normal and mask maps that Variants set for
                    // the same key.
                    var spec = MaterialLibrary.Spec(v == 0 ? key : key + "~" + v);
                    // Keys that MaterialLibrary has no spec for are skipped.
                    if (spec == null) continue;
                    spec.Vanilla = "PoolTiles";
                    spec.VanillaBase = WhiteTileTex;
                    spec.Texture = WhiteTileTex;
                    spec.NormalMap = null;
                    spec.MaskMap = null;
                    spec.Tiling = Vector2.one * (2f / TileSpan);
                    spec.Offset = Vector2.zero;
                    // For example, Tile's red channel .86 gives .86 / .86 = 1, and 1.02 on variant
                    // 2. TileBlue's wall red .70 gives about .814.
                    var col = tint * (1f / .86f) * Tone(v);   // the white carries its own .86 standing tone
                    // Multiplying a Color also scales alpha, which would be about 1.16 here, so
                    // alpha is reset to opaque.
                    col.a = 1f;
                    spec.Tint = col;
                }
            // Stone repeats 0.5 times per UV unit. Its albedo and maps both ask for the same name
            // n, so spaCache hands them one Limestone surface, and 2.6 is the normal strength.
            Variants(Stone, 0.06f, GridRepeat / (2 * GridRepeat),
                (n, v) => SpaTex(n, () => SpaSurfaces.Limestone(9121 + v * 31, 1024)),
                (n, v) => SpaMaps(n, () => SpaSurfaces.Limestone(9121 + v * 31, 1024), 2.6f));
            Variants(Concrete, 0.15f, GridRepeat / (3 * GridRepeat),
                (n, v) => SpaTex(n, () => SpaSurfaces.Concrete(9131 + v * 31, 1024)),
                (n, v) => SpaMaps(n, () => SpaSurfaces.Concrete(9131 + v * 31, 1024), 2.4f));
            Variants(Plaster, 0.1f, GridRepeat / (3 * GridRepeat),
                (n, v) => SpaTex(n, () => SpaSurfaces.Plaster(9141 + v * 31, 1024)),
                (n, v) => SpaMaps(n, () => SpaSurfaces.Plaster(9141 + v * 31, 1024), 2.2f));
            Variants(Kerb, 0.45f, GridRepeat / (2 * GridRepeat),
                (n, v) => SpaTex(n, () => SpaSurfaces.BrownStone(9151 + v * 31, 1024)),
                (n, v) => SpaMaps(n, () => SpaSurfaces.BrownStone(9151 + v * 31, 1024), 1.2f));
            Variants(Mosaic, 0.08f, 1f,
                (n, v) => SpaTex(n, () => SpaSurfaces.Sand(9171 + v * 31, 1024)),
                (n, v) => SpaMaps(n, () => SpaSurfaces.Sand(9171 + v * 31, 1024), .5f));
            Variants(YellowTile, .6f, 1f,
                (n, v) => SpaTex(n, () => SpaSurfaces.YellowTiles(9181 + v * 31, 1024)),
                (n, v) => SpaMaps(n, () => SpaSurfaces.YellowTiles(9181 + v * 31, 1024), 1.6f));
            // A null generator registers the key with no texture builder, leaving only the numbers
            // and the colour.
            MaterialLibrary.Register(Water, null, .97f, 0f, false,
                new Color(.035f, .045f, .045f));
            MaterialLibrary.Register(Stream, null, .95f, 0f, false,
                new Color(.55f, .62f, .64f));
            MaterialLibrary.Register("pr_palm_bark", () => FurnitureTextureGen.Wood, .2f, 0f, false,
                new Color(.52f, .45f, .37f));
            MaterialLibrary.Register(Leaf, () => FurnitureTextureGen.LeafVeins, .25f, 0f, false,
                new Color(.18f, .25f, .12f));
            MaterialLibrary.Register(LeafDark, () => FurnitureTextureGen.LeafVeins, .25f, 0f, false,
                new Color(.11f, .16f, .085f));
            // Each sign face is painted on the first request and then served from its static
            // field.
            MaterialLibrary.Register(Sign, () => sign ?? (sign = StreetSign("BR_pr_sign")), .45f);
            MaterialLibrary.Register(WetFloor, () => wetFloor ?? (wetFloor = WetFloorFace("BR_pr_wetfloor")), .55f);
            MaterialLibrary.Register(NoDiving, () => noDiving ?? (noDiving = NoDivingFace("BR_pr_nodiving")), .5f);
            MaterialLibrary.Register(SafetyYellow, () => FurnitureTextureGen.Worn, .55f, 0f, false,
                new Color(.93f, .74f, .05f));
            MaterialLibrary.Register(Plastic, () => FurnitureTextureGen.Worn, .35f, 0f, false,
                new Color(.88f, .88f, .86f));
            MaterialLibrary.Register(BoardTread, () => FurnitureTextureGen.Worn, .12f, 0f, false,
                new Color(.62f, .68f, .72f));
            MaterialLibrary.Register(BoardFrame, null, .55f, 3 / 4f, false,
                new Color(.74f, .76f, .78f));
            MaterialLibrary.Register(Column, null, .5f, .3f, false,
                new Color(.13f, .17f, .24f));
            MaterialLibrary.Register(Pipe, () => FurnitureTextureGen.PaintedPipe, .25f, 0f, false,
                new Color(.5f, .51f, .5f));
            MaterialLibrary.Register(Valve, () => FurnitureTextureGen.PaintedPipe, .4f, .4f, false,
                new Color(.45f, .08f, .07f));
            MaterialLibrary.Register(Grime, null, .6f, 0f, false,
                new Color(.3f, .3f, .28f));
            MaterialLibrary.Register(Wicker, () => FurnitureTextureGen.Worn, .15f, 0f, false,
                new Color(.3f, .21f, .14f));
            MaterialLibrary.Register(Terracotta, () => FurnitureTextureGen.Clay, .2f, 0f, false,
                new Color(.71f, .38f, .23f));
            MaterialLibrary.Register(Warning, () => warning ?? (warning = WarningLabel("BR_pr_warning")), .35f);
            MaterialLibrary.Register(Bronze, () => FurnitureTextureGen.Worn, .45f, .6f, false,
                new Color(.14f, .11f, .09f));
            MaterialLibrary.Register(PanelGrey, () => FurnitureTextureGen.Worn, .4f, 0f, false,
                new Color(.62f, .63f, .65f));
            MaterialLibrary.Register(Trim, null, .75f, 0f, false,
                new Color(.12f, .27f, .3f));
            MaterialLibrary.Register(BuoyRed, () => FurnitureTextureGen.Worn, .45f, 0f, false,
                new Color(.7f, .08f, .06f));
            MaterialLibrary.Register(Ceramic, () => FurnitureTextureGen.Worn, .7f, 0f, false,
                new Color(.86f, .82f, .7f));
            MaterialLibrary.Register(Iron, () => FurnitureTextureGen.PaintedPipe, .35f, .5f, false,
                new Color(.07f, .07f, .075f));
            MaterialLibrary.Register(DoorGrey, () => FurnitureTextureGen.Worn, .35f, 0f, false,
                new Color(.66f, .65f, .6f));
            // The lit lens and can entries pass true together with an extra number and a warm
            // colour. Their "dead" counterparts pass false with a grey colour.
            MaterialLibrary.Register(Lens, null, .7f, 0f, true, null, .38f, new Color(1f, .9f, .78f));
            MaterialLibrary.Register(LensDead, null, .7f, 0f, false,
                new Color(.5f, .53f, .52f));
            MaterialLibrary.Register(Can, () => TextureFactory.Panel, .5f, 0f, true, null, 1.3f, new Color(1f, .93f, .8f));
            MaterialLibrary.Register(CanDead, () => TextureFactory.Panel, .5f, 0f, false,
                new Color(.5f, .48f, .45f));
            MaterialLibrary.Register(LensOrange, null, .7f, 0f, true, null, .5f, new Color(1f, .6f, .32f));
            MaterialLibrary.Register(LensGreen, null, .7f, 0f, true, null, .5f, new Color(.62f, 1f, .62f));
            MaterialLibrary.Register(Teal, () => FurnitureTextureGen.Worn, .3f, 0f, false,
                new Color(.32f, .6f, .58f));
            MaterialLibrary.Register(FrameWhite, () => FurnitureTextureGen.Worn, .35f, 0f, false,
                new Color(.84f, .86f, .84f));
            MaterialLibrary.Register(Curtain, () => FurnitureTextureGen.Fabric, .1f, 0f, false,
                new Color(.62f, .5f, .38f));
            MaterialLibrary.Register(CurtainTie, () => FurnitureTextureGen.Fabric, .1f, 0f, false,
                new Color(.42f, .08f, .08f));
            MaterialLibrary.Register(WindowDark, null, .85f, 0f, false,
                new Color(.05f, .055f, .06f));
            MaterialLibrary.Register(Planter, () => FurnitureTextureGen.Worn, .45f, 0f, false,
                new Color(.78f, .74f, .7f));
        }

        /// <summary>One surface = two consumer slots, both answered from ONE authored field.</summary>
        static SpaSurfaces.Surface SpaGet(string name, Func<SpaSurfaces.Surface> make, int bit)
        {
            // Every read and update of spaCache happens under this lock.
            lock (spaCache)
            {
                // On a miss, the surface is generated with no consumer bits set yet.
                if (!spaCache.TryGetValue(name, out var e)) e = (make(), 0);
                // The entry is a value tuple, so the updated bit is written back explicitly. For
                // example, SpaTex stores 0b01; a later SpaMaps makes it 0b11, which removes the
                // entry, so a third request would generate the surface again.
                e.bit |= bit;
                if (e.bit == 0b11) spaCache.Remove(name); else spaCache[name] = e;
                return e.s;
            }
        }

        /// <summary>
        /// Copies a generated surface's colour array into an N×N texture.
        /// </summary>
        static Texture2D SpaTex(string name, Func<SpaSurfaces.Surface> make)
        {
            var s = SpaGet(name, make, 0b01);
            var t = TextureFactory.NewTex(s.N, s.N, name, false);
            var px = new Color32[s.Col.Length];
            int N = s.N;
            // Each row writes only its own slice of px, so rows can be handled in any order.
            TexBake.RowsX(N, y =>
            {
                int row = y * N;
                for (int x = row; x < row + N; x++) px[x] = TextureFactory.ToC32(s.Col[x]);
            });
            t.SetPixels32(px);
            // This builds mipmaps and marks the texture non-readable.
            t.Apply(true, true);
            return t;
        }

        static (Texture2D nm, Texture2D mm) SpaMaps(string name, Func<SpaSurfaces.Surface> make, float strength)
        {
            // The height, smoothness and occlusion arrays come from the same surface object that
            // SpaTex used.
            var s = SpaGet(name, make, 0b10);
            return Maps(name, s.N, s.Height, strength, i => s.Smooth[i], i => s.Ao[i]);
        }

        static Texture2D Tiles(string name, Color c, bool floor, int seed, float groutW = 1.4f, Color? groutColor = null)
        {
            // A 792-pixel side divided by 66-pixel tiles gives 12 tiles on each side.
            const int N = 792, tile = 66;
            var t = TextureFactory.NewTex(N, N, name, false);
            var px = new Color32[N * N];
            var grout = groutColor ?? (floor ? new Color(.15f, .15f, .15f) : new Color(.19f, .19f, .19f));
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    int tx = x / tile, ty = y / tile;
                    int lx = x % tile, ly = y % tile;
                    // This is the pixel distance to the nearest tile edge: lx = 0 or 65 gives 0,
                    // and lx = 33 gives 32.
                    float d = Mathf.Min(Mathf.Min(lx, tile - 1 - lx), Mathf.Min(ly, tile - 1 - ly));
                    // Each whole tile varies by up to ±1.75% and each pixel by up to ±0.6%.
                    float tone = 1f + (TextureFactory.Hash(tx, ty, seed) - .5f) * .035f;
                    var col = c * tone * (1f + (TextureFactory.Hash(x, y, seed + 3) - .5f) * .012f);
                    // Within 4 pixels of an edge the glaze darkens: d = 0 gives 0.95 and d = 3
                    // gives 0.9875.
                    if (d < 4f) col *= .95f + d * .0125f;
                    // A width of 1.4 turns d = 0 and 1 into grout, so joints are 4 pixels wide
                    // across two tiles. The 3.4 of TileWide covers d = 0 to 3, giving 8 pixels.
                    if (d < groutW) col = grout;
                    px[y * N + x] = TextureFactory.ToC32(col);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Modulates a colour with fractal noise plus a quarter-strength per-pixel hash, both
        /// scaled by amount.
        /// </summary>
        static Texture2D Mottle(string name, Color c, float amount, int seed)
        {
            var t = TextureFactory.NewTex(512, 512, name, false);
            var px = new Color32[512 * 512];
            for (int y = 0; y < 512; y++)
                for (int x = 0; x < 512; x++)
                {
                    float u = (x + .5f) / 512f, v = (y + .5f) / 512f;
                    float m = (TextureFactory.Fbm(u, v, 3, 3, 4, seed) - .5f) * amount + (TextureFactory.Hash(x, y, seed + 1) - .5f) * amount * 0.25f;
                    px[y * 512 + x] = TextureFactory.ToC32(c * (1f + m));
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Converts a wrapping height field into a tangent-space normal map and a mask map.
        /// </summary>
        static (Texture2D nm, Texture2D mm) Maps(string name, int n, float[] height, float strength,
                                                 Func<int, float> smooth, Func<int, float> ao)
        {
            var np = TextureFactory.NewTex(n, n, name + "_n", true);
            var mp = TextureFactory.NewTex(n, n, name + "_m", true);
            var n32 = new Color32[n * n];
            var m32 = new Color32[n * n];
            TexBake.RowsX(n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    // These are central differences that wrap around the edges: x = 0 compares
                    // column n−1 with column 1, so the result tiles seamlessly.
                    float dhdu = height[y * n + (x + n - 1) % n] - height[y * n + (x + 1) % n];
                    float dhdv = height[((y + n - 1) % n) * n + x] - height[((y + 1) % n) * n + x];
                    var v = new Vector3(dhdu * strength, dhdv * strength, 1f).normalized;
                    // Each normal component in −1..1 is remapped to 0..255.
                    n32[i] = new Color32((byte)((v.x * .5f + .5f) * 255), (byte)((v.y * .5f + .5f) * 255), (byte)((v.z * .5f + .5f) * 255), 255);
                    // The mask stores occlusion in green and smoothness in alpha; red and blue
                    // stay zero.
                    m32[i] = new Color32(0, (byte)(Mathf.Clamp01(ao(i)) * 255), 0, (byte)(Mathf.Clamp01(smooth(i)) * 255));
                }
            });
            np.SetPixels32(n32); np.Apply(true, true);
            mp.SetPixels32(m32); mp.Apply(true, true);
            return (Plugin.Keep(np), Plugin.Keep(mp));
        }

        /// <summary>
        /// Builds the relief for the same 12×12 tile grid that Tiles paints, so joints line up with
        /// the albedo.
        /// </summary>
        static (Texture2D nm, Texture2D mm) TileMaps(string name, bool floor, int seed, float groutW = 1.4f)
        {
            const int N = 792, tile = 66;
            var height = new float[N * N];
            var joint = new float[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    int tx = x / tile, ty = y / tile;
                    int lx = x % tile, ly = y % tile;
                    float d = Mathf.Min(Mathf.Min(lx, tile - 1 - lx), Mathf.Min(ly, tile - 1 - ly));
                    // Each tile gets a random tilt of up to ±2.5% along each axis.
                    float off = (TextureFactory.Hash(tx, ty, seed + 51) - .5f) * 0.05f;
                    float off2 = (TextureFactory.Hash(tx, ty, seed + 52) - .5f) * 0.05f;
                    float dome = 1f + (lx / (float)tile - .5f) * off + (ly / (float)tile - .5f) * off2;
                    // This rises from 0 at the grout edge to 1 at 4.5 pixels past it. With groutW
                    // 1.4 and d = 4, t ≈ 0.578, which smooths to about 0.62.
                    float swell = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - groutW) / 4.5f));
                    // Grout sits at 35% of a tile face's height, with a tiny per-pixel jitter
                    // added.
                    height[y * N + x] = dome * (0.35f + 0.65f * swell) +
                                        (TextureFactory.Hash(x, y, seed + 53) - .5f) * 0.004f;
                    // The joint mask reaches 0.2 pixels beyond the albedo grout, so the rough band
                    // fully covers the painted line.
                    joint[y * N + x] = d < groutW + .2f ? 1f : 0f;
                }
            // Grout joints are rough and occluded against the smooth glaze.
            float gloss = floor ? 0.72f : 0.86f;
            return Maps(name, N, height, strength: 2.6f,
                        smooth: i => joint[i] > .5f ? 0.15f : gloss,
                        ao: i => joint[i] > .5f ? .55f : 1f);
        }

        /// <summary>
        /// Builds a 512-pixel noise relief. Smoothness scales as smooth·(0.8 + 0.4·h) and occlusion
        /// as 0.9 + 0.1·h, so higher points are glossier and less shaded.
        /// </summary>
        static (Texture2D nm, Texture2D mm) RoughMaps(string name, float smooth, float strength, int seed)
        {
            const int N = 512;
            var height = new float[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float u = (x + .5f) / N, v = (y + .5f) / N;
                    height[y * N + x] = TextureFactory.Fbm(u, v, 6 * 2, 6 * 2, 4, seed + 61) * .6f +
                                        TextureFactory.Hash(x, y, seed + 62) * .04f;
                }
            return Maps(name, N, height, strength,
                        i => smooth * (.8f + .4f * height[i]), i => .9f + .1f * height[i]);
        }

        /// <summary>
        /// Characters with no bitmap, such as a space, return null, and Write leaves that cell
        /// blank.
        /// </summary>
        static string Glyph(char ch) => Font.TryGetValue(ch, out var g) ? g : null;

        /// <summary>
        /// Each glyph is 35 characters: 7 rows of 5, read top to bottom, and a '1' marks an ink
        /// cell.
        /// </summary>
        static readonly Dictionary<char, string> Font = new Dictionary<char, string>
        {
            ['A'] = "01110" + "10001" + "10001" + "11111" + "10001" + "10001" + "10001",
            ['C'] = "01110" + "10001" + "10000" + "10000" + "10000" + "10001" + "01110",
            ['D'] = "11100" + "10010" + "10001" + "10001" + "10001" + "10010" + "11100",
            ['E'] = "11111" + "10000" + "10000" + "11110" + "10000" + "10000" + "11111",
            ['F'] = "11111" + "10000" + "10000" + "11110" + "10000" + "10000" + "10000",
            ['G'] = "01110" + "10001" + "10000" + "10111" + "10001" + "10001" + "01111",
            ['H'] = "10001" + "10001" + "10001" + "11111" + "10001" + "10001" + "10001",
            ['I'] = "01110" + "00100" + "00100" + "00100" + "00100" + "00100" + "01110",
            ['K'] = "10001" + "10010" + "10100" + "11000" + "10100" + "10010" + "10001",
            ['L'] = "10000" + "10000" + "10000" + "10000" + "10000" + "10000" + "11111",
            ['M'] = "10001" + "11011" + "10101" + "10101" + "10001" + "10001" + "10001",
            ['N'] = "10001" + "11001" + "10101" + "10011" + "10001" + "10001" + "10001",
            ['O'] = "01110" + "10001" + "10001" + "10001" + "10001" + "10001" + "01110",
            ['P'] = "11110" + "10001" + "10001" + "11110" + "10000" + "10000" + "10000",
            ['R'] = "11110" + "10001" + "10001" + "11110" + "10100" + "10010" + "10001",
            ['S'] = "01111" + "10000" + "10000" + "01110" + "00001" + "00001" + "11110",
            ['T'] = "11111" + "00100" + "00100" + "00100" + "00100" + "00100" + "00100",
            ['U'] = "10001" + "10001" + "10001" + "10001" + "10001" + "10001" + "01110",
            ['W'] = "10001" + "10001" + "10001" + "10101" + "10101" + "11011" + "10001",
        };

        /// <summary>
        /// cu is the string's horizontal centre in UV, topV is its top edge and gh is the glyph
        /// height as a fraction of texture height.
        /// </summary>
        static void Write(Color32[] px, int w, int h, string s, float cu, float topV, float gh, Color32 c, float bold = 1f)
        {
            // This converts the glyph height into a UV width using a 5:7 glyph shape and the
            // texture's aspect. For WarningLabel, 0.16 × 5/7 × 384/512 ≈ 0.0857.
            float ghU = gh * 5f / 7f * h / w;
            float advU = ghU * .28f;
            // The gap between letters is 28% of a glyph width. "WARNING" spans 7 × 0.0857 + 6 ×
            // 0.024 ≈ 0.744, so x0 ≈ 0.128.
            float wU = s.Length * ghU + (s.Length - 1) * advU, x0 = cu - wU / 2;
            int x1 = Mathf.Max(0, Mathf.FloorToInt(x0 * w)), x2 = Mathf.Min(w - 1, Mathf.CeilToInt((x0 + wU) * w));
            // The pixel box is clamped to the texture. vq measures downward from topV, so glyph
            // row 0 is drawn at the top.
            int y1 = Mathf.Min(h - 1, Mathf.CeilToInt(topV * h)), y2 = Mathf.Max(0, Mathf.FloorToInt((topV - gh) * h));
            for (int y = y2; y <= y1; y++)
                for (int x = x1; x <= x2; x++)
                {
                    float u = (x + .5f) / w - x0, vq = topV - (y + .5f) / h;
                    if (u < 0 || vq < 0 || vq >= gh) continue;
                    // Works out which character cell this pixel falls in and its offset inside
                    // that cell. Offsets in the gap after a glyph are skipped.
                    int idx = Mathf.FloorToInt(u / (ghU + advU));
                    float l = u - idx * (ghU + advU);
                    if (idx >= s.Length || l >= ghU) continue;
                    var g = Glyph(s[idx]); if (g == null) continue;
                    int gx = Mathf.Clamp(Mathf.FloorToInt(l / ghU * 5), 0, 4);
                    int gy = Mathf.Clamp(Mathf.FloorToInt(vq / gh * 7), 0, 6);
                    if (g[gy * 5 + gx] == '1') px[y * w + x] = c;
                }
        }

        static Texture2D WarningLabel(string name)
        {
            // Builds the warning label: an orange noisy sheet, a 7-pixel ink border, an inner ink
            // frame, then four centred lines of text.
            const int w = 512, h = 384;
            var t = TextureFactory.NewTex(w, h, name, false);
            var px = new Color32[w * h];
            var orange = new Color(.9f, .43f, .1f);
            var ink = new Color32(18, 14, 12, 255);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + .5f) / w, v = (y + .5f) / h;
                    var c = orange * (.94f + .08f * TextureFactory.Noise(u, v, 16, 12, 811) + (TextureFactory.Hash(x, y, 812) - .5f) * .04f);
                    if (Mathf.Min(Mathf.Min(u, 1 - u) * w, Mathf.Min(v, 1 - v) * h) < 7f) c = ink;
                    if (u > .12f && u < .88f && v > .66f && v < .92f &&
                        (u < .135f || u > .865f || v < .68f || v > .9f)) c = ink;
                    px[y * w + x] = TextureFactory.ToC32(c);
                }
            Write(px, w, h, "WARNING", .5f, .87f, .160f, ink);
            Write(px, w, h, "THIS DOOR IS NOT FOR", .5f, .58f, .065f, ink);
            Write(px, w, h, "PEDESTRIAN TRAFFIC", .5f, .44f, .065f, ink);
            Write(px, w, h, "PLEASE USE MAIN DOOR", .5f, .27f, .060f, ink);
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        static Texture2D StreetSign(string name)
        {
            const int w = 1024, h = 256;
            var t = TextureFactory.NewTex(w, h, name, false);
            var px = new Color[w * h];
            var green = new Color(.07f, .33f, .21f);
            var white = new Color(.86f, .88f, .84f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // This is the distance in pixels from the pixel centre to the nearest texture
                    // edge.
                    float ex = Mathf.Min(Mathf.Min(x + .5f, w - x - .5f), Mathf.Min(y + .5f, h - y - .5f));
                    // The white ring covers roughly 10.7 to 22.5 pixels in from the edge, with
                    // half-pixel soft edges.
                    float ring = Mathf.Clamp01(ex - 10.24f + .5f) * Mathf.Clamp01(23.04f - ex + .5f);
                    // Outside the ring the sheet is darkened to 80% green; inside the ring it is
                    // full green.
                    var sheet = Color.Lerp(green * .8f, green, Mathf.Clamp01(ex - 10.24f + .5f));
                    px[y * w + x] = Color.Lerp(sheet, white, ring);
                }
            StrokeFont.Text(px, w, h, Text, 512f, 64f, 128f, white, .95f);
            return Finish(t, px, w, h, .1f);
        }
        /// <summary>
        /// This is the string that StreetSign paints.
        /// </summary>
        static readonly string Text = "MCKEE RD";

        /// <summary>Shared finishing pass for sign faces: a light mottle over the painted pixels.</summary>
        static Texture2D Finish(Texture2D tex, Color[] px, int w, int h, float mottle)
        {
            var out32 = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + .5f) / w, v = (y + .5f) / h;
                    // Each pixel is scaled by 1 + (noise − 0.5)·mottle, so 0.1 allows at most ±5%
                    // for noise in 0..1.
                    float m = 1f + (TextureFactory.Noise(u, v, 32, 8, 77) - .5f) * mottle;
                    out32[y * w + x] = TextureFactory.ToC32(px[y * w + x] * m);
                }
            tex.SetPixels32(out32);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Paints a yellow sign face: a heading, an outlined triangle with a figure inside, two
        /// more text lines and a bar near the bottom.
        /// </summary>
        static Texture2D WetFloorFace(string name)
        {
            const int w = 512, h = 1024;
            var t = TextureFactory.NewTex(w, h, name, false);
            var px = new Color[w * h];
            var yellow = new Color(.93f, .74f, .05f);
            var dark = new Color(.06f, .055f, .05f);
            for (int i = 0; i < px.Length; i++) px[i] = yellow;
            StrokeFont.Text(px, w, h, "CAUTION", 256f, 150f, 62f, dark, 1.4f);
            float cx = 256f, top = 255f, bot = 600f, half = 190f;
            // A dark triangle with a smaller yellow one inset on top of it leaves only a dark
            // outline.
            StrokeFont.Fill(px, w, h, new[] { new Vector2(cx, top), new Vector2(cx + half, bot), new Vector2(cx - half, bot) }, dark);
            StrokeFont.Fill(px, w, h, new[] { new Vector2(cx, top + 52), new Vector2(cx + half - 44, bot - 22), new Vector2(cx - half + 44, bot - 22) }, yellow);
            var o = new Vector2(cx - 75, 362);
            // The head is centred at o + (3.2, 1.3)·20, matching the o and 20 passed to each
            // Polyline below, so all the figure's points share one frame.
            StrokeFont.Fill(px, w, h, Circle(o + new Vector2(3.2f, 1.3f) * 20, 19f), dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(3f, 2.6f), new Vector2(2.2f, 6f) }, o, 20f, 24f, dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(.6f, 2.4f), new Vector2(2.8f, 3.4f), new Vector2(5f, 2.6f) }, o, 20f, 15f, dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(2.2f, 6f), new Vector2(4.4f, 6.6f), new Vector2(6.2f, 5.4f) }, o, 20f, 15f, dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(2.2f, 6f), new Vector2(1.4f, 8.6f) }, o, 20f, 15f, dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(.2f, 9.2f), new Vector2(3f, 9.2f) }, o, 20f, 12f, dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(4f, 9.2f), new Vector2(7.2f, 9.2f) }, o, 20f, 12f, dark);
            StrokeFont.Text(px, w, h, "WET", 256f, 650f, 62f, dark, 1.4f);
            StrokeFont.Text(px, w, h, "FLOOR", 256f, 735f, 62f, dark, 1.4f);
            // A filled rectangle about 133 by 40 pixels.
            StrokeFont.Fill(px, w, h, new[] { new Vector2(286.72f, 905f), new Vector2(419.84f, 905f),
                                          new Vector2(419.84f, 945f), new Vector2(286.72f, 945f) }, dark);
            return Finish(t, px, w, h, .06f);
        }

        static Texture2D NoDivingFace(string name)
        {
            const int w = 1024, h = 512;
            var t = TextureFactory.NewTex(w, h, name, false);
            var px = new Color[w * h];
            var grey = new Color(.55f, .56f, .55f);
            var dark = new Color(.06f, .06f, .07f);
            var red = new Color(.74f, .09f, .07f);
            // The fixed seed makes the tile pattern the same on every build.
            var gv = new System.Random(4471);
            // Lays out a 4×8 grid of 128-pixel tiles across the 512×1024 face.
            for (int ty = 0; ty < 4; ty++)
                for (int tx = 0; tx < 8; tx++)
                {
                    // Each tile gets its own grey between 0.90 and 0.93, with blue 0.02 lower.
                    float v = 0.9f + (float)gv.NextDouble() * .03f;
                    var tone = new Color(v, v, v - .02f);
                    for (int y = ty * 128; y < (ty + 1) * 128; y++)
                        for (int x = tx * 128; x < (tx + 1) * 128; x++)
                        {
                            int u = x - tx * 128, vv = y - ty * 128;
                            // A 5-pixel groove lines every tile edge. The remaining face bulges by
                            // up to 3% at the tile centre.
                            bool groove = u < 5 || vv < 5 || u >= 123 || vv >= 123;
                            float corrugate = 1f + .03f * (1f - Mathf.Abs(u - 64f) / 64f) *
                                                  (1f - Mathf.Abs(vv - 64f) / 64f);
                            px[y * w + x] = groove ? grey : tone * corrugate;
                        }
                }
            StrokeFont.Text(px, w, h, "3", 205f, 48f, 270f, dark, 2.8f);
            StrokeFont.Text(px, w, h, "FT", 370f, 208f, 110f, dark, 2.2f);
            var c = new Vector2(740f, 190f);
            // A red disc followed by a smaller light disc leaves a red ring 142 − 116 = 26 pixels
            // wide.
            StrokeFont.Fill(px, w, h, Circle(c, 142f, 72), red);
            StrokeFont.Fill(px, w, h, Circle(c, 116f, 72), new Color(.93f, .93f, .91f));
            var foot = new Vector2[13];
            for (int i = 0; i < foot.Length; i++)
                foot[i] = new Vector2(658f + i * 14f, 252f + ((i & 1) == 0 ? 0f : -7f));
            StrokeFont.Polyline(px, w, h, foot, Vector2.zero, 1f, 9f, dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(712f, 158f), new Vector2(758f, 214f) }, Vector2.zero, 1f, 30f, dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(712f, 158f), new Vector2(684f, 112f) }, Vector2.zero, 1f, 22f, dark);
            StrokeFont.Polyline(px, w, h, new[] { new Vector2(750f, 204f), new Vector2(790f, 240f) }, Vector2.zero, 1f, 12f, dark);
            StrokeFont.Fill(px, w, h, Circle(new Vector2(772f, 226f), 17f, 24), dark);
            // The red diagonal is drawn after the figure, so it crosses over it.
            StrokeFont.Polyline(px, w, h, new[] { c + new Vector2(-84, -84), c + new Vector2(84, 84) }, Vector2.zero, 1f, 26f, red);
            StrokeFont.Text(px, w, h, "NO DIVING", 512f, 378f, 92f, red, 2.2f);
            return Finish(t, px, w, h, .02f);
        }

        static Vector2[] Circle(Vector2 c, float r, int segs = 20)
        {
            var a = new Vector2[segs];
            for (int i = 0; i < segs; i++)
            {
                // The angles step negatively, so vertices run opposite to increasing angle. The
                // default is 20 segments.
                float ang = -i * Mathf.PI * 2f / segs;
                a[i] = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
            }
            return a;
        }
    }
}
