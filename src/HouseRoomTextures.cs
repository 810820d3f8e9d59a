/*
 * Builds and registers the materials for the house rooms: braided, Persian, striped and plain
 * rugs, linen curtains, running-bond brick, a mansion wood floor and two wood trims. Register
 * hands MaterialLibrary a string key, a texture factory and surface numbers for each. Most
 * factories are lambdas that build their texture on first call and keep it in a captured local.
 * The mansion floor images and the three brick maps are cached in static fields instead. Each
 * generator fills a pixel array from Perlin noise and TextureFactory.Hash, multiplies most rugs by
 * the shared Wear factor, then uploads the result with SetPixels32 and Apply.
 */
using DunGen.Graph;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Procedural textures and material registrations for the house rooms.
    /// </summary>
    internal static class HouseRoomTextures
    {
        /// <summary>
        /// Passed as the extra tint argument when GameWoodFloor is registered.
        /// </summary>
        internal static readonly Color MansionFloorTint =
            new Color(0.56f, 0.48f, 0.48f);
        /// <summary>
        /// Register uses these keys for the material entries; Brick also prefixes the names of the
        /// three brick textures.
        /// </summary>
        internal const string BraidRug = "l0_rug_braid";
        internal const string PersianRug = "l0_rug_persian";
        internal const string StripeRug = "l0_rug_stripe";
        internal const string Brick = "l0_brick";
        internal const string Curtain = "l0_curtain";
        internal const string PlainRug = "home_rug_plain";
        internal const string PlainRugBand = "home_rug_band";
        /// <summary>
        /// Caches for the two mansion floor images; each stays null until its accessor first runs.
        /// </summary>
        private static Texture2D mfA, mfN;
        /// <summary>
        /// Loads the image once and returns the cached texture after that; its flag is false, while
        /// the normal map passes true, matching the colour versus normal and mask split used with
        /// NewTex below.
        /// </summary>
        internal static Texture2D MansionFloor() =>
            mfA ?? (mfA = ModelLibrary.Image("mansion_floor.png", "BR_mansion_floor", false));
        internal static Texture2D MansionFloorNormal() =>
            mfN ?? (mfN = ModelLibrary.Image("mansion_floor_normal.png", "BR_mansion_floor_n", true));
        internal const string GameWoodFloor = "l0_game_wood_floor";
        internal const string HouseTrimDark = "l0_house_trim_dark";
        internal const string HouseTrimLight = "l0_house_trim_light";

        internal static void Register()
        {
            // Textures are built lazily, on first use of each material.
            Texture2D braid = null, persian = null, stripe = null;
            // Each lambda checks its captured local first, so a rug texture is generated only the
            // first time the library calls that factory.
            MaterialLibrary.Register(BraidRug, () => braid ?? (braid = Braid("BR_l0_rug_braid")), 0.04f, 0f, false);
            MaterialLibrary.Register(PersianRug, () => persian ?? (persian = Persian("BR_l0_rug_persian")), 0.05f, 0f, false);
            MaterialLibrary.Register(StripeRug, () => stripe ?? (stripe = Stripes("BR_l0_rug_stripe")), 0.04f, 0f, false);
            Texture2D curtain = null;
            Texture2D plainRug = null, plainBand = null;
            // MansionFloor is passed as a method group, so repeated requests reuse the static
            // cache rather than a captured local.
            MaterialLibrary.Register(GameWoodFloor, MansionFloor, 0.35f, 0f, false, MansionFloorTint);
            // The spec is fetched back so the normal-map factory can be attached after
            // registration; if Spec returns null, no normal map is set.
            MaterialSpec mfs = MaterialLibrary.Spec(GameWoodFloor);
            if (mfs != null) mfs.NormalMap = MansionFloorNormal;

            // ----- wood trim -----
            MaterialLibrary.Register(HouseTrimDark, GameWood.MapleAcross,
                GameWood.Smooth(0.45f), 0f, false, GameWood.WalnutTint());
            // Uses the same maple texture and smoothness as the dark trim and differs only in its
            // tint.
            MaterialLibrary.Register(HouseTrimLight, GameWood.MapleAcross,
                GameWood.Smooth(0.45f), 0f, false, GameWood.Tint(
                    new Color(0.91f, 1.02f, 1.23f)));
            // worn: false skips Wear, so only the ±3% per-pixel grain remains; seeds 56 and 57
            // give the two rugs different grain.
            MaterialLibrary.Register(PlainRug, () => plainRug ?? (plainRug = Pile("BR_home_rug_plain", new Color(0.44f, 0.41f, 0.36f), 56, worn: false)), 0.04f, 0f, false);
            MaterialLibrary.Register(PlainRugBand, () => plainBand ?? (plainBand = Pile("BR_home_rug_band", new Color(0.3f, 0.27f, 0.24f), 57, worn: false)), 0.04f, 0f, false);
            MaterialLibrary.Register(Curtain, () => curtain ?? (curtain = Linen("BR_l0_curtain")), 0.28f, 0f, false);
            // The three brick factories each call BrickMaps, which builds all three maps on
            // whichever call comes first and returns the cached tuple after that.
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = Brick,
                Tiling = new Vector2(1f, 2f),
                Smoothness = 0.30f,
                Texture = () => BrickMaps().Item1,
                NormalMap = () => BrickMaps().Item2,
                MaskMap = () => BrickMaps().Item3
            });
        }

        // ----------------------------------------------------- brick maps
        // Running-bond brick wall as three maps:
        //   Texture = albedo,
        //   NormalMap = the shape derived from the smoothness field,
        //   MaskMap.G = per-pixel smoothness, high on the units and low
        //   in the mortar.
        private static (Texture2D, Texture2D, Texture2D) brickMaps;

        private static (Texture2D, Texture2D, Texture2D) BrickMaps()
        {
            // Item1 is enough to test, because all three maps are stored together at the end.
            if (brickMaps.Item1 != null) return brickMaps;
            // x spans 0 to 2 and y spans 0 to 2.1, which gives 8 columns (2 / 0.25) and exactly 28
            // rows (2.1 / 0.075), so the bond tiles in both directions; 2.1/2 ≈ 1076/1024, which
            // keeps the pixels nearly square.
            const int W = 1024, H = 1076;
            const float unitH = 0.075f, unitW = 0.25f, mortar = 0.01f;
            Color[] pal = {
                new Color(0.55f, 0.24f, 0.16f), new Color(0.62f, 0.30f, 0.19f),
                new Color(0.47f, 0.20f, 0.15f), new Color(0.58f, 0.33f, 0.23f),
                new Color(0.40f, 0.18f, 0.15f), new Color(0.66f, 0.38f, 0.26f) };
            // Each colour moves 20% toward its own grey, then is scaled by 1.06.
            for (int i = 0; i < pal.Length; i++)  // desaturate and brighten slightly
            {
                float l = pal[i].grayscale;
                pal[i] = Color.Lerp(pal[i], new Color(l, l, l), 0.2f) * 1.06f;
            }
            Color mortarC = new Color(0.56f, 0.53f, 0.48f);
            var cols = new Color[W*H]; var hts = new float[W*H];
            for (int v = 0; v < H; v++) for (int u = 0; u < W; u++)
            {
                float x = (u + 0.5f) / W * 2f, y = (v + 0.5f) / H * 2.1f;
                int row = Mathf.FloorToInt(y / unitH);
                // Odd rows are shifted by half a unit to make the running bond.
                float xr = x + (row % 2 == 0 ? 0f : unitW * 0.5f);
                int col = Mathf.FloorToInt(xr / unitW);
                // fx and fy are the pixel's position inside its unit, measured from the unit's
                // left and bottom edges.
                float fx = xr - col * unitW, fy = y - row * unitH;
                // col % 8 with +8 keeps the value non-negative, and on shifted rows column 8 maps
                // back to column 0, so a brick cut by the right edge matches its left half; the
                // seed, and so u1 to u3, is constant over a whole brick.
                int seed = (col % 8 + 8) % 8 * 31 + row * 7;
                float u1 = TextureFactory.Hash(seed, row, 91),
                      u2 = TextureFactory.Hash(seed, row, 92),
                      u3 = TextureFactory.Hash(seed, row, 93);
                // small noise on the joint edge
                float batch = (Mathf.PerlinNoise(x * 60 + u1 * 50, y * 60) - 0.5f) * 0.006f;
                // Mortar is subtracted only on the left and bottom sides, so each joint is 0.01
                // wide; for example fx = 0.005 gives t = -0.005, which is mortar, and fx = 0.24
                // gives t = 0.01, which is brick.
                float t = Mathf.Min(fx - mortar, unitW - fx);
                float s = Mathf.Min(fy - mortar, unitH - fy);
                float hole = Mathf.Min(t, s) + batch;
                bool inUnit = hole > 0;
                float eff = Mathf.PerlinNoise(x * 90 + u1 * 13, y * 90);
                // frog is a per-pixel hash, not a per-brick one, so it adds fine speckle.
                float frog = TextureFactory.Hash(u, v, 94);
                Color c;
                float sm;
                if (inUnit)
                {
                    // The modulo keeps the palette index in range even if u1 reaches 1.
                    Color bc = pal[Mathf.FloorToInt(u1 * pal.Length) % pal.Length];
                    bc *= 0.88f + u2 * 0.24f;               // unit tint variance
                    // Units whose u3 is above 0.93 are pulled 55% toward a dark brown.
                    if (u3 > 0.93f) bc = Color.Lerp(bc, new Color(0.22f, 0.13f, 0.12f), 0.55f); // dark unit
                    float poke = Mathf.PerlinNoise(x*14 + u1*40, y*14 + u2*40);
                    c = bc * (0.86f + poke * 0.26f) * (0.95f + frog * 0.1f);
                    if (eff > 0.72f) c *= 0.8f;
                    if (frog > 0.985f) c = Color.Lerp(c, new Color(0.78f, 0.72f, 0.62f), 0.5f);
                    // edge climbs from 0 at the joint to 1 at a depth of 0.006, which darkens the
                    // rim to 82% and lowers its smoothness.
                    float edge = Mathf.Clamp01(hole / 0.006f);
                    c *= 0.82f + 0.18f * edge;
                    // Smoothness runs from 0.6 at the rim to 1.0 inside, minus up to about 0.34
                    // where eff is above 0.72, plus or minus 0.025 from poke.
                    sm = 0.60f + 0.4f * Mathf.SmoothStep(0, 1, edge)
                        - (eff > 0.72f ? (eff - 0.72f) * 1.2f : 0f) + (poke - 0.5f) * 0.05f;
                }
                else
                {
                    float poke = Mathf.PerlinNoise(x * 120, y * 120);
                    // grey, grainy mortar
                    c = mortarC * (0.85f + poke * 0.25f) * (0.93f + frog * 0.14f);
                    // Mortar smoothness stays between 0.12 and 0.24, well below the units, so the
                    // step at each joint shows up in the normal map.
                    sm = 0.12f + poke * 0.08f + frog * 0.04f;
                }
                // Large, slow noise lightens the wall toward a pale grey where it is above 0.7.
                float stain = Mathf.PerlinNoise(x * 1.3f + 4, y * 1.3f + 9);
                if (stain > 0.7f) c = Color.Lerp(c, new Color(0.8f, 0.78f, 0.74f),
                                                 (stain - 0.7f) * 0.6f);
                c *= 0.92f + 0.08f * Mathf.PerlinNoise(x * 0.7f, y * 0.7f + 3);
                // The smoothness field is also used as the height field for the normals in the
                // second pass.
                cols[v * W + u] = c; hts[v * W + u] = sm;
            }
            var albedo = TextureFactory.NewTex(W, H, "BR_" + Brick, false);
            var normal = TextureFactory.NewTex(W, H, "BR_" + Brick + "_normal", true);
            var mask = TextureFactory.NewTex(W, H, "BR_" + Brick + "_mask", true);
            var ca = new Color32[W*H]; var cn = new Color32[W*H]; var cm = new Color32[W*H];
            for (int v = 0; v < H; v++) for (int u = 0; u < W; u++)
            {
                int i = v * W + u;
                // Neighbour indices wrap at the edges, so the normal map tiles as seamlessly as
                // the colours do.
                float hu = hts[v*W + (u + W - 1) % W], hd = hts[v*W + (u + 1) % W];
                float hv = hts[((v + H - 1) % H)*W + u], hw = hts[((v + 1) % H)*W + u];
                // Central differences are scaled by 3.2; a joint step from 0.2 to 0.6 gives 1.28
                // against z = 1, a clear bevel.
                Vector3 nm = new Vector3((hu - hd) * 3.2f, (hv - hw) * 3.2f, 1f).normalized;
                ca[i] = TextureFactory.ToC32(cols[i]);
                // Maps each normal component from -1..1 to 0..255.
                cn[i] = new Color32((byte)Mathf.RoundToInt((nm.x * 0.5f + 0.5f)*255),
                                    (byte)Mathf.RoundToInt((nm.y * 0.5f + 0.5f)*255),
                                    (byte)Mathf.RoundToInt((nm.z * 0.5f + 0.5f)*255), 255);
                // Mortar at 0.2 gives 0.32, so glaze = 0.45 + 0.55 × 0.32 ≈ 0.63; units at 0.6 or
                // more give at least 0.96, which is nearly 1.
                float glaze = Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(hts[i] * 1.6f));
                // The 0.4 threshold separates units from mortar in most pixels, storing 0.34 or
                // 0.18 in alpha.
                float hackle = hts[i] > 0.4f ? 0.34f : 0.18f;
                cm[i] = new Color32(0, (byte)Mathf.RoundToInt(glaze * 255f), 0,
                                    (byte)Mathf.RoundToInt(hackle * 255f));
            }
            // Apply(true, false) updates mipmaps and leaves the pixel data readable, unlike the
            // rugs' Apply(true, true).
            albedo.SetPixels32(ca); albedo.Apply(true, false);
            normal.SetPixels32(cn); normal.Apply(true, false);
            mask.SetPixels32(cm); mask.Apply(true, false);
            brickMaps = (Plugin.Keep(albedo), Plugin.Keep(normal), Plugin.Keep(mask));
            return brickMaps;
        }

        // Surface wear: brighter worn patches plus fine grit.
        private static float Wear(int x, int y, int seed)
        {
            // The 0.018 scale makes wide patches; the seed offsets the noise so each rug wears
            // differently.
            float n = Mathf.PerlinNoise(x * 0.018f + seed, y * 0.018f + seed * 0.37f);
            float grit = TextureFactory.Hash(x, y, seed) - 0.5f;
            // Patches above 0.62 brighten by up to 22%, reached at about 0.95; for example n =
            // 0.72 gives +6.6%. Grit adds ±3.5%.
            return 1f + Mathf.Clamp01((n - 0.62f) * 3f) * 0.22f + grit * 0.07f; // worn areas brighten
        }

        // Round braided rug: concentric bands with a woven pattern. 5 colors.
        private static Texture2D Braid(string name)
        {
            var t = TextureFactory.NewTex(512, 512, name, false);
            var px = new Color32[512 * 512];
            Color[] pal = {
                new Color(0.55f, 0.27f, 0.18f),  // rust
                new Color(0.78f, 0.70f, 0.56f),  // cream
                new Color(0.45f, 0.45f, 0.30f),  // sage
                new Color(0.38f, 0.26f, 0.19f),  // walnut
                new Color(0.66f, 0.45f, 0.30f)   // mustard
            };
            for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
            {
                float dx = (x + 0.5f) / 512f - 0.5f, dy = (y + 0.5f) / 512f - 0.5f;
                // Corners lie beyond r = 1 and are clamped to 0.999, so they all fall into the
                // outermost band.
                float r = Mathf.Sqrt(dx * dx + dy * dy) * 2f;      // 0 centre .. 1 rim
                float ang = Mathf.Atan2(dy, dx);
                float rr = Mathf.Min(r, 0.999f) * 16f;             // 16 bands
                int band = Mathf.FloorToInt(rr);                   // [0,16)
                float along = rr - band;                           // across band
                // The index is band × 3 + band / 4 modulo 5, so bands 0 to 4 take colours 0, 3, 1,
                // 4, 3 and neighbours rarely match.
                Color c = pal[(band * 3 + band / 4) % pal.Length];
                // the weave: within a band, brightness shifts around the ring
                float ang01 = Mathf.Repeat(ang * (14f + band * 6f) / 6.28318530f + along * 1.5f, 1f);
                c *= 0.88f + 0.2f * Mathf.Sin(ang01 * Mathf.PI);
                // soft seam between bands
                c *= Mathf.Lerp(0.62f, 1f, Mathf.Clamp01(Mathf.Min(along, 1f - along) * 9f));
                px[y * 512 + x] = TextureFactory.ToC32(c * Wear(x, y, 51));
            }
            // Apply(true, true) builds mipmaps and then makes the texture non-readable.
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        // Persian-style rug: diamond medallion inside a patterned border. 5 colors.
        private static Texture2D Persian(string name)
        {
            var t = TextureFactory.NewTex(512, 512, name, false);
            var px = new Color32[512 * 512];
            var rust = new Color(0.55f, 0.24f, 0.22f);
            var navy = new Color(0.16f, 0.19f, 0.30f);
            var cream = new Color(0.80f, 0.73f, 0.58f);
            var gold = new Color(0.66f, 0.50f, 0.28f);
            var dust = new Color(0.68f, 0.38f, 0.34f);
            for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
            {
                float u = (x + 0.5f) / 512f, v = (y + 0.5f) / 512f;
                // em is the distance to the nearest edge, and it selects the zones: fringe,
                // border, a thin dust line, then the field.
                float em = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v)); // edge distance
                Color c;
                if (em < 0.018f) c = cream * 0.9f;                       // outer fringe band
                else if (em < 0.10f)
                {
                    // tt is the coordinate that runs along the nearest side, so the wave follows
                    // each border side.
                    float tt = Mathf.Abs(u - 0.5f) > Mathf.Abs(v - 0.5f) ? v : u;
                    // ang maps the border's width of 0.082 onto -0.5..0.5; values beyond ±0.42
                    // become cream edges.
                    float ang = (em - 0.018f) / 0.082f - 0.5f;
                    // Sin(tt × 18π) gives 9 waves along each side, and a strip of ±0.07 around the
                    // wave is drawn in gold.
                    c = Mathf.Abs(ang - 0.28f * Mathf.Sin(tt * Mathf.PI * 18f)) < 0.07f ? gold : navy;
                    if (Mathf.Abs(ang) > 0.42f) c = cream;
                }
                else if (em < 0.115f) c = dust;
                else
                {
                    float ax = Mathf.Abs(u - 0.5f), ay = Mathf.Abs(v - 0.5f);
                    // Weighting ax by 1.25 makes the medallion narrower across u than along v; the
                    // nested thresholds paint rings inward, and the 0.18 outline is drawn on top.
                    float r = ax * 1.25f + ay;                           // diamond medallion
                    c = rust;
                    if (r < 0.16f) c = navy;
                    if (r < 0.11f) c = cream;
                    if (r < 0.07f) c = dust;
                    if (Mathf.Abs(r - 0.18f) < 0.012f) c = gold;         // medallion outline
                    // The field is divided into a 9 × 9 grid of cells, and outside r = 0.21 each
                    // cell holds a small cream cross.
                    float wax = Mathf.Repeat(u * 9f, 1f) - 0.5f, way = Mathf.Repeat(v * 9f, 1f) - 0.5f;
                    if (r > 0.21f && Mathf.Abs(wax) + Mathf.Abs(way) < 0.16f)
                        if (Mathf.Abs(wax) < 0.04f || Mathf.Abs(way) < 0.04f) c = cream * 0.85f; // cream cross
                    if (ax > 0.3f && ay > 0.3f && ax + ay > 0.72f) c = navy; // corner triangles
                }
                // Every third diagonal pixel is darkened by 4% and the others are lifted by 2%, a
                // faint knot texture.
                float fv = (x + y) % 3 == 0 ? 0.96f : 1.02f;
                px[y * 512 + x] = TextureFactory.ToC32(c * fv * Wear(x, y, 52));
            }
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        // Plain cream linen: alternating warp/weft threads plus fine grain.
        private static Texture2D Linen(string name)
        {
            const int W = 256, HITE = 256;
            var t = TextureFactory.NewTex(W, HITE, name, false);
            var px = new Color32[W * HITE];
            Color c = new Color(0.86f, 0.80f, 0.68f);
            for (int y = 0; y < HITE; y++) for (int x = 0; x < W; x++)
            {
                // Alternating columns and rows vary by about ±1.5% and ±1%, giving a one-pixel
                // thread check.
                float warpWeft = (x % 2 == 0 ? 0.985f : 1.015f) * (y % 2 == 0 ? 1.01f : 0.99f);
                // The noise scale is 0.9 in y but 0.05 in x, so it changes mostly from row to row
                // and forms streaks that run along x.
                float cotton = 1f + (Mathf.PerlinNoise(x * 0.05f, y * 0.9f) - 0.5f) * 0.05f
                             + (TextureFactory.Hash(x, y, 81) - 0.5f) * 0.02f;
                px[y * W + x] = TextureFactory.ToC32(c * warpWeft * cotton);
            }
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        // Pile carpet: single colour with per-pixel variation and optional wear.
        private static Texture2D Pile(string name, Color c, int seed, bool worn = true)
        {
            var t = TextureFactory.NewTex(256, 256, name, false);
            var px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
            {
                // Each pixel's colour is scaled by 0.97 to 1.03 from the hash.
                px[y * 256 + x] = TextureFactory.ToC32(
                    c * (0.97f + 0.06f * TextureFactory.Hash(x, y, seed))
                      * (worn ? Wear(x, y, seed + 1) : 1f));
            }
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        // Striped rug: cream, sage and bark stripes with a bark border.
        private static Texture2D Stripes(string name)
        {
            const int W = 512, H = 512;
            var t = TextureFactory.NewTex(W, H, name, false);
            var px = new Color32[W * H];
            Color cream = new Color(0.72f, 0.66f, 0.52f);
            Color sage = new Color(0.42f, 0.47f, 0.36f), bark = new Color(0.36f, 0.27f, 0.2f);
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
            {
                float u = (x + 0.5f) / 512f, v = (y + 0.5f) / 512f;
                float em = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                // v × 11 gives 11 repeats; in each one, h below 0.5 is cream, 0.5 to 0.82 is sage
                // and the rest is bark.
                float h = Mathf.Repeat(v * 11f, 1f);
                // 11 stripe repeats: cream half, then sage, then a bark line
                Color c = h < 0.5f ? cream : h < 0.82f ? sage : bark;
                // The border is 0.035 of the texture, about 18 pixels wide.
                if (em < 0.035f) c = bark;
                // low-contrast diagonal weave check
                if (Mathf.Repeat(u * 64f + v * 64f, 1f) < 0.5f) c *= 0.95f;
                px[y * 512 + x] = TextureFactory.ToC32(c * Wear(x, y, 53));
            }
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }
    }
}
