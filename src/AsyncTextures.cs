/*
 * Builds the Async-level textures procedurally and registers them, with the Async-family furniture
 * materials, under string keys in MaterialLibrary. Register is the only entry point: it passes
 * each key a factory delegate plus numeric and colour settings. Most custom textures are made on
 * the first call of their delegate and kept in a static field, so later calls return the same
 * Texture2D; branch-sign delegates build a new texture on every call. Each generator fills a
 * row-major Color32 array (index y * width + x), uploads it with SetPixels32 and calls Apply to
 * build mipmaps. Branch signs are drawn from per-letter stroke polylines by measuring each texel's
 * distance to the nearest stroke.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The Async material library plus the Async-family furniture materials.
    /// </summary>
    internal static class AsyncTextures
    {
        // Async-family furniture
        public const string SyncCmu = "sync_cmu", SyncBlastDoor = "sync_blastdoor",
                            SyncTableTop = "sync_tabletop", SyncBlueTape = "sync_bluetape",
                            SyncCeiling = "sync_ceiling", SyncTroffer = "sync_troffer",
                            SyncBeige = "sync_beige", SyncSwitchgear = "sync_switchgear",
                            SyncWhite = "sync_white", SyncWorktop = "sync_worktop",
                            // hazard label, grip and wiring
                            HazardKey = "async_hazard", SyncRedGrip = "sync_red_grip",
                            WireDark = "feat_wire_dark";

        public static void Register()
        {
            // The `field ?? (field = Make(...))` form builds the texture on the first call and
            // returns the stored field afterwards, so repeated calls do not regenerate 512×1024
            // pixels.
            MaterialLibrary.Register("async_concrete", () => concrete ?? (concrete = Concrete("BR_async_concrete")), 0.15f);
            MaterialLibrary.Register("async_floor", () => floor ?? (floor = FloorTiles("BR_async_floor")), 0.27f);
            MaterialLibrary.Register("async_ceiling", () => ceiling ?? (ceiling = CeilingGrid("BR_async_ceiling")), 0.1f);
            MaterialLibrary.Register(HazardKey, () => hazard ?? (hazard = Hazard("BR_async_hazard")), 0.3f);
            // Both cabinet keys reuse the same FurnitureTextureGen.Worn texture and differ only in
            // the numeric arguments and tint colour that follow the delegate.
            MaterialLibrary.Register("async_cabinet", () => FurnitureTextureGen.Worn, 0.35f, 0.2f, false, new Color(0.22f, 0.28f, 0.28f));
            MaterialLibrary.Register("async_cabinet_dark", () => FurnitureTextureGen.Worn, 0.4f, 0.2f, false, new Color(0.11f, 0.13f, 0.13f));

            // Masonry receives its own seed and colours here; its result is cached in `cmu` like
            // the other custom textures.
            MaterialLibrary.Register(SyncCmu, () => cmu ?? (cmu = HomeTextures.Masonry("BR_sync_cmu", new Color(0.58f, 0.58f, 0.56f), new Color(0.47f, 0.47f, 0.46f), 2, 4, true, 0.05f, 0.1f, 731)), 0.12f);
            MaterialLibrary.Register(SyncBlastDoor, () => FurnitureTextureGen.Worn, 0.4f, 0.35f, false, new Color(0.47f, 0.5f, 0.52f));
            MaterialLibrary.Register(SyncTableTop, () => FurnitureTextureGen.Worn, 0.3f, 0f, false, new Color(0.9f, 0.9f, 0.88f));
            MaterialLibrary.Register(SyncBlueTape, () => FurnitureTextureGen.Fabric, 0.45f, 0f, false, new Color(0.12f, 0.32f, 0.78f));
            // No texture delegate is given here, so this key carries only the numeric settings and
            // colour.
            MaterialLibrary.Register(WireDark, null, 0.3f, 0f, false, new Color(0.21f, 0.21f, 0.22f));
            foreach (char branch in new[] { 'A', 'B', 'C' })
            {
                // The lambda captures `letter`, so each key's factory draws its own letter; for
                // 'A' the key is "sync_branch_a", the texture name "BR_sync_branch_A" and the text
                // "BRANCH A".
                char letter = branch;
                // Unlike the other custom textures, this delegate has no cache field, so every
                // call renders a fresh sign texture.
                MaterialLibrary.Register(BranchSignKey(letter), () => BranchSign("BR_sync_branch_" + letter, "BRANCH " + letter), 0.3f);
            }
            MaterialLibrary.Register(SyncCeiling, () => syncCeil ?? (syncCeil = SyncCeilingTile("BR_sync_ceiling")), 0.05f);
            // The troffer is the one custom texture registered with the `true` flag and the extra
            // colour arguments.
            MaterialLibrary.Register(SyncTroffer, () => troffer ?? (troffer = Troffer("BR_sync_troffer")), 0.4f, 0f, true, null, 1f, new Color(0.94f, 0.97f, 1f));
            MaterialLibrary.Register(SyncBeige, () => FurnitureTextureGen.Worn, 0.35f, 0f, false, new Color(0.8f, 0.77f, 0.68f));
            MaterialLibrary.Register(SyncSwitchgear, () => FurnitureTextureGen.Worn, 0.3f, 0.15f, false, new Color(0.7f, 0.72f, 0.73f));
            MaterialLibrary.Register(SyncRedGrip, () => FurnitureTextureGen.Fabric, 0.3f, 0f, false, new Color(0.62f, 0.08f, 0.06f));
            MaterialLibrary.Register(SyncWhite, () => FurnitureTextureGen.Worn, 0.3f, 0f, false, new Color(0.9f, 0.9f, 0.89f));
            MaterialLibrary.Register(SyncWorktop, () => FurnitureTextureGen.Worn, 0.35f, 0f, false, new Color(0.55f, 0.56f, 0.57f));
            MaterialLibrary.Register("async_panel", () => TextureFactory.Panel, 0.45f, 0f, true, null, 0.95f, new Color(0.55f, 0.85f, 1f));
            MaterialLibrary.Register("async_led_green", null, 0.6f, 0f, true, new Color(0.25f, 1f, 0.4f), 0.14f, new Color(0.25f, 1f, 0.4f));
            MaterialLibrary.Register("async_led_amber", null, 0.6f, 0f, true, new Color(1f, 0.62f, 0.15f), 0.14f, new Color(1f, 0.6f, 0.12f));
            MaterialLibrary.Register("async_led_red", null, 0.6f, 0f, true, new Color(1f, 0.2f, 0.15f), 0.12f, new Color(1f, 0.15f, 0.1f));
            MaterialLibrary.Register("async_screen", null, 0.8f, 0f, true, new Color(0.12f, 0.3f, 0.22f), 0.07f, new Color(0.35f, 1f, 0.6f));
        }

        /// <summary>
        /// Per-texture caches for the lazy factories in Register; each stays null until its
        /// delegate first runs.
        /// </summary>
        private static Texture2D concrete, floor, ceiling, hazard, cmu, syncCeil, troffer;

        /// <summary>Superflat wall concrete: smooth grey, subtle large-scale wear.</summary>
        private static Texture2D Concrete(string name)
        {
            // Form joints and tie holes; each tie shows as a 12–20 mm disc.
            int S = 512, P = 1024;
            // Portrait 512×1024: x spans 2 units and y spans 4.2 units, so joints fall every 256
            // texels across and every 1.05 units (about 256 texels) down.
            var tex = TextureFactory.NewTex(S, P, name, false);
            var px = new Color32[S * P];
            Color baseCol = new Color(0.50f, 0.52f, 0.49f);
            // Each row callback writes only indices y * S + x for its own y, so rows never touch
            // the same slots of px.
            TexBake.Rows(P, y =>
            {
                float u = (y + 0.5f) / P * 4.2f;
                for (int x = 0; x < S; x++)
                {
                    float v = (x + 0.5f) / S * 2.0f;
                    float wear = TextureFactory.Fbm((x + 0.5f) / S, (y + 0.5f) / P, 6, 12, 4, 811) - 0.5f;
                    // Texels whose hash falls below 0.012 get a 12% darker fleck on top of the
                    // large-scale fbm wear and the ±1.5% grain.
                    float mottle = TextureFactory.Hash(x, y, 812) < 0.012f ? -0.12f : 0f;
                    Color c = baseCol * (1f + wear * 0.16f + mottle + (TextureFactory.Hash(x, y, 813) - 0.5f) * 0.03f);
                    // joints at 1 m grid
                    float dv = Mathf.Abs(v - Mathf.Round(v));
                    // Dividing by 1.05 puts joints at u = 0, 1.05, 2.1, 3.15 and 4.2, i.e. four
                    // panels down the texture; multiplying back by 1.05 keeps du in the same scale
                    // as dv so both thresholds give similar widths.
                    float du = Mathf.Abs(u / 1.05f - Mathf.Round(u / 1.05f)) * 1.05f;
                    // The 0.006 core is about 1.5 texels either side of a joint and is darkened to
                    // 55%; the band out to 0.012 is softened to 85%.
                    if (dv < 0.006f || du < 0.006f) c *= 0.55f;
                    else if (dv < 0.012f || du < 0.012f) c *= 0.85f;
                    // tie holes at (0.15 | 0.85, 0.15 | 0.85)
                    float lu = v - Mathf.Floor(v), lv = u / 1.05f - Mathf.Floor(u / 1.05f);
                    foreach (float tu in TieHoles)
                        foreach (float tv in TieHoles)
                        {
                            // The lv term is scaled by 1.05 so radii are measured in the same
                            // units as lu; 0.012 is about 3 texels, 0.02 about 5.
                            float r = Mathf.Sqrt((lu - tu) * (lu - tu) + ((lv - tv) * 1.05f) * ((lv - tv) * 1.05f));
                            if (r < 0.012f) c *= 0.45f;
                            else if (r < 0.02f) c *= 0.85f;
                        }
                    px[y * S + x] = TextureFactory.ToC32(c);
                }
            });
            tex.SetPixels32(px);
            // Unlike the other generators, this Apply leaves the texture readable after upload
            // instead of releasing the CPU copy.
            tex.Apply(true, false);
            return tex;
        }

        /// <summary>
        /// Two offsets tried on both axes give four tie holes per panel, near each corner.
        /// </summary>
        private static readonly float[] TieHoles = { 0.15f, 0.85f };

        /// <summary>Linoleum floor, 2 × 2 tiles per texture with dark joints.</summary>
        private static Texture2D FloorTiles(string name)
        {
            int S = 512;
            var tex = TextureFactory.NewTex(S, S, name, false);
            var px = new Color32[S * S];
            Color col = new Color(0.55f, 0.57f, 0.55f);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Tile index (tx, ty) picks a per-tile shade; (u, v) is the texel's position
                    // inside its 256-texel tile.
                    int tx = x / 256, ty = y / 256;
                    int u = x % 256, v = y % 256;
                    // Brightness offset sums a per-tile shade, per-texel grain, coarse and fine
                    // fbm, and rare dark specks where the hash exceeds 0.985.
                    float n = (TextureFactory.Hash(tx, ty, 821) - 0.5f) * 0.06f
                            + (TextureFactory.Hash(x, y, 822) - 0.5f) * 0.05f
                            + (TextureFactory.Fbm((x + .5f) / S, (y + .5f) / S, 4, 4, 3, 823) - 0.5f) * 0.08f
                            + (TextureFactory.Fbm((x + .5f) / S, (y + .5f) / S, 32, 3, 2, 824) - 0.5f) * 0.07f
                            - (TextureFactory.Hash(x, y, 825) > 0.985f ? 0.07f : 0f);
                    Color c = col * (1f + n);
                    // Only the low edges of a tile get the 3-texel dark joint; with the texture
                    // tiling, each seam between tiles is still one joint wide. The else-if order
                    // settles overlaps: u=4, v=2 stays dark; u=253, v=253 takes the brighter 1.06
                    // edge because v > 251 is tested first.
                    if (u < 3 || v < 3) c *= 0.35f;
                    else if (u < 6 || v > 251) c *= 1.06f;
                    else if (u > 251 || v < 6) c *= 0.90f;
                    px[y * S + x] = TextureFactory.ToC32(c);
                }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Dark ceiling grid in 128-texel tiles with light joints.</summary>
        private static Texture2D CeilingGrid(string name)
        {
            int S = 256;
            var tex = TextureFactory.NewTex(S, S, name, false);
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Two 128-texel tiles per axis; the 3-texel light joint is drawn only on each
                    // tile's low edges, as in FloorTiles.
                    int u = x % 128, v = y % 128;
                    Color c = new Color(0.30f, 0.32f, 0.33f) * (1f + (TextureFactory.Hash(x, y, 831) - 0.5f) * 0.08f);
                    if (u < 3 || v < 3) c = new Color(0.55f, 0.57f, 0.58f);
                    px[y * S + x] = TextureFactory.ToC32(c);
                }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Blue/white diagonal hazard stripes.</summary>
        private static Texture2D Hazard(string name)
        {
            int W = 256, H = 128;
            var tex = TextureFactory.NewTex(W, H, name, false);
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // diagonal bands, 32 texels wide
                    Color bg = ((x + y) / 32) % 2 == 0 ? new Color(0.12f, 0.26f, 0.62f) : new Color(0.86f, 0.87f, 0.85f);
                    // Fbm noise scales the band colour by up to about ±12.5%.
                    bg *= 1f + (TextureFactory.Fbm((x + .5f) / W, (y + .5f) / H, 8, 4, 2, 841) - 0.5f) * 0.25f;
                    px[y * W + x] = TextureFactory.ToC32(bg);
                }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Superflat ceiling tile with a dark joint around its edge.</summary>
        private static Texture2D SyncCeilingTile(string name)
        {
            int S = 256, P = 256;
            var tex = TextureFactory.NewTex(S, P, name, false);
            var px = new Color32[S * P];
            for (int y = 0; y < P; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = (x + .5f) / S, v = (y + .5f) / P;
                    Color c = new Color(.50f, .49f, .43f) * (1f + (TextureFactory.Fbm(u, v, 6, 6, 3, 851) - .5f) * .12f + (TextureFactory.Hash(x, y, 852) < .03f ? -.08f : 0));
                    // jd is the texel's distance to the nearest of the four edges; every edge gets
                    // the 3-texel black joint and a further 2-texel band at 80%, so two adjacent
                    // tiles show a joint about 6 texels wide.
                    int jd = Mathf.Min(Mathf.Min(x, S - 1 - x), Mathf.Min(y, P - 1 - y));
                    if (jd < 3) c = new Color(.06f, .06f, .06f); else if (jd < 5) c *= .8f;
                    px[y * S + x] = TextureFactory.ToC32(c);
                }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Troffer: dark frame around a grey housing with
        /// four continuous lamp strips.
        /// </summary>
        private static Texture2D Troffer(string name)
        {
            int W = 128, H = 256;
            var tex = TextureFactory.NewTex(W, H, name, false);
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = (x + .5f) / W, v = (y + .5f) / H;
                    Color c;
                    // The frame takes about 8 texels on each long side (0.06 × 128) and about 8
                    // texels at each end (0.03 × 256).
                    if (u < .06f || u > .94f || v < .03f || v > .97f) c = new Color(.08f, .08f, .08f);
                    else
                    {
                        // The inner width is mapped onto 0..4, giving four cells; cell is the
                        // distance from the cell centre. For u = 0.17: (0.11 / 0.88) × 4 = 0.5,
                        // Repeat gives 0.5, cell = 0, so the texel is lit.
                        float cell = Mathf.Abs(Mathf.Repeat((u - .06f) / .88f * 4f, 1f) - .5f);
                        // cell < 0.17 makes each lamp 34% of its cell wide, and the v range stops
                        // the strips short of both ends of the frame.
                        bool inLamp = v >= .07f && v <= .93f && cell < .17f;
                        c = inLamp ? new Color(1f, 1f, 1f) : new Color(.50f, .51f, .52f);
                    }
                    px[y * W + x] = TextureFactory.ToC32(c);
                }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Lower-cases the letter, so 'A' and 'a' map to the same key as the one registered in
        /// Register.
        /// </summary>
        public static string BranchSignKey(char letter) => "sync_branch_" + char.ToLowerInvariant(letter);

        /// <summary>Glyph strokes as polylines in the unit cap square (0,0)-(0.62,1) with +y up.</summary>
        private static System.Collections.Generic.List<Vector2[]> Strokes(char c)
        {
            // Arc returns 17 points from angle a0 to a1 in degrees; when a1 < a0 it sweeps
            // clockwise, so 90 to -90 traces the right-hand half of an ellipse.
            Vector2 V(float x, float y) => new Vector2(x, y);
            Vector2[] Arc(Vector2 centre, float rx, float ry, float a0, float a1)
            {
                var arc = new Vector2[17];
                for (int i = 0; i <= 16; i++)
                {
                    float a = Mathf.Lerp(a0, a1, i / 16f) * Mathf.Deg2Rad;
                    arc[i] = centre + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
                }
                return arc;
            }
            var s = new System.Collections.Generic.List<Vector2[]>();
            // Characters without a case, including the space in "BRANCH A", return an empty list
            // and so draw no ink.
            switch (c)
            {
                case 'A':   // two diagonals to an apex, crossbar at 36%
                    s.Add(new[] { V(0, 0), V(0.31f, 1f), V(0.62f, 0f) });
                    s.Add(new[] { V(0.13f, 0.36f), V(0.49f, 0.36f) });
                    break;
                case 'H':
                    s.Add(new[] { V(0, 0), V(0, 1f) }); s.Add(new[] { V(0.62f, 0f), V(0.62f, 1f) });
                    s.Add(new[] { V(0, 0.52f), V(0.62f, 0.52f) });
                    break;
                case 'N':
                    s.Add(new[] { V(0, 0), V(0, 1f), V(0.62f, 0f), V(0.62f, 1f) });
                    break;
                case 'C':   // arc, open at 3 o'clock
                    s.Add(Arc(V(0.36f, 0.5f), 0.34f, 0.5f, 50f, 310f));
                    break;
                case 'B':   // two bowls
                // B and R share the upper bowl: stem with top bar, a right half-circle of radius
                // 0.24 down to y = 0.52, and a bar back to the stem.
                case 'R':   // bowl plus diagonal leg
                    s.Add(new[] { V(0, 0), V(0, 1f), V(0.33f, 1f) });
                    s.Add(Arc(V(0.33f, 0.76f), 0.24f, 0.24f, 90f, -90f));
                    s.Add(new[] { V(0.33f, 0.52f), V(0f, 0.52f) });
                    if (c == 'B')
                    {
                        // B adds a second, slightly wider bowl of radius 0.26 from y = 0.52 down
                        // to the baseline, closed back to the stem.
                        s.Add(new[] { V(0f, 0.52f), V(0.36f, 0.52f) });
                        s.Add(Arc(V(0.36f, 0.26f), 0.26f, 0.26f, 90f, -90f));
                        s.Add(new[] { V(0.36f, 0f), V(0, 0f) });
                    }
                    else s.Add(new[] { V(0.26f, 0.52f), V(0.62f, 0f) });
                    break;
            }
            return s;
        }
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // Projects p onto the segment and clamps to the ends; the 1e-6 floor keeps a
            // zero-length segment from dividing by zero, so it yields the distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        private static Texture2D BranchSign(string name, string text)
        {
            int W = 512, H = 96;
            var tex = TextureFactory.NewTex(W, H, name, false);
            var px = new Color32[W * H];
            // Text width is the letter pitch of 50.96 px times the gaps plus one glyph of 0.62 ×
            // 52 = 32.24 px; for "BRANCH A" that is 388.96 px, giving x0 = 61.52.
            float advance = (text.Length - 1) * 50.96f + 32.24f;
            // yBase = (96 − 52) / 2 = 22 centres the 52 px cap height vertically.
            float x0 = (W - advance) / 2f, yBase = (H - 52f) / 2f;
            var strokes = new System.Collections.Generic.List<Vector2[]>[text.Length];
            // Stroke lists are built once per character here, not for every texel.
            for (int i = 0; i < text.Length; i++) strokes[i] = Strokes(text[i]);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float noise = 1f + (TextureFactory.Fbm((x + .5f) / W, (y + .5f) / H, 8, 2, 2, 861) - .5f) * .12f;
                    Color bg = new Color(.16f, .17f, .18f) * noise;
                    int border = Mathf.Min(Mathf.Min(x, W - 1 - x), Mathf.Min(y, H - 1 - y));
                    // Texels 4 to 6 in from any edge form a 3-texel light frame inset from the
                    // sign border.
                    if (border >= 4 && border < 7) bg = new Color(.78f, .78f, .74f) * noise;
                    // distance to nearest stroke centerline across the three nearest letters
                    int li = Mathf.FloorToInt((x + .5f - x0 + 9.36f) / 50.96f);
                    float d = float.MaxValue;
                    for (int i = Mathf.Max(0, li - 1); i <= Mathf.Min(text.Length - 1, li + 1); i++)
                    {
                        // Converts to the glyph's unit cap square: pixel offsets from the letter
                        // origin divided by the 52 px cap height.
                        float lx = (x + .5f - x0 - i * 50.96f) / 52f;   // pitch 50.96 px, cap height 52 px
                        float ly = (y + .5f - yBase) / 52f;
                        var q = new Vector2(lx, ly);
                        foreach (var pl in strokes[i])
                            for (int k = 0; k + 1 < pl.Length; k++)
                                d = Mathf.Min(d, SegDist(q, pl[k], pl[k + 1]) * 52f);   // px
                    }
                    // Ink is full within 2.88 px of a centreline and fades to zero at 3.88 px, a
                    // stroke about 6.8 px wide with a 1 px soft edge; at d = 3.38, ink = 0.5.
                    float ink = Mathf.Clamp01(3.38f - d + .5f);
                    // Ink and background share the same noise factor, so the letters carry the
                    // plate's mottling.
                    Color c = Color.Lerp(bg, new Color(.86f, .86f, .82f) * noise, ink);
                    px[y * W + x] = TextureFactory.ToC32(c);
                }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }
    }
}
