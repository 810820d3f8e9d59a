/*
 * Builds the Poolrooms surfaces and registers each with MaterialLibrary as a key plus a texture
 * factory, so the pixels are generated only when a factory is first called. Register is the entry
 * point. The tile, stone, concrete, plaster and kerb surfaces go through Variants, which registers
 * three toned copies and attaches lazily built normal and mask maps. Each colour generator (Tiles,
 * Blocks, Mottle) is paired with a height generator (TileMaps, StoneMaps, RoughMaps) that gets the
 * same seed and grid, so relief lines up with colour, and every height field ends in Maps. Sign
 * faces are painted into pixel arrays with the local bitmap font or StrokeFont, uploaded, and
 * cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DunGen;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Networking;
using Unity.AI.Navigation;
using Unity.Netcode;

namespace BackroomsLevel0
{
    // Procedural textures and material registrations for the Poolrooms level: tiles,
    // stone, concrete, plaster and kerb surfaces with generated normal and mask maps,
    // flat-colour and emissive materials, and the painted signs.
    internal static class PoolroomsTextures
    {
        public const float GridRepeat = 2f;

        /// <summary>
        /// Material keys. For the first six (Tile through Kerb), Variants also registers copies
        /// under the key plus "~1" and "~2".
        /// </summary>
        public const string Tile = "pr_tile";
        public const string TileFloor = "pr_tile_floor";
        public const string Stone = "pr_stone";
        public const string Concrete = "pr_concrete";
        public const string Plaster = "pr_plaster";
        public const string Kerb = "pr_kerb";
        public const string Water = "pr_water";
        public const string Leaf = "pr_leaf";
        public const string LeafDark = "pr_leaf_dark";
        public const string Sign = "pr_sign";
        public const string Plastic = "pr_plastic";
        public const string Column = "pr_column";
        public const string Pipe = "pr_pipe";
        public const string Valve = "pr_valve";
        public const string Grime = "pr_grime";
        public const string Lens = "pr_lens";
        public const string LensDead = "pr_lens_dead";
        public const string Can = "pr_can";
        public const string CanDead = "pr_can_dead";
        public const string Stream = "pr_stream";
        public const string Wicker = "pr_wicker";
        public const string Terracotta = "pr_terracotta";
        public const string LensOrange = "pr_lens_orange";
        public const string LensGreen = "pr_lens_green";
        public const string Warning = "pr_warning";
        public const string Bronze = "pr_bronze";
        public const string PanelGrey = "pr_panel_grey";
        public const string Trim = "pr_trim";
        public const string BuoyRed = "pr_buoy_red";
        public const string Ceramic = "pr_ceramic";
        public const string Iron = "pr_iron";
        public const string DoorGrey = "pr_door_grey";
        public const string WetFloor = "pr_wetfloor";
        public const string SafetyYellow = "pr_safety_yellow";
        public const string NoDiving = "pr_nodiving";

        /// <summary>
        /// Sign textures cached by Register's factories: the first call builds one and stores it
        /// here, and later calls return the same instance.
        /// </summary>
        private static Texture2D sign;
        private static Texture2D warning;
        private static Texture2D wetFloor;
        private static Texture2D noDiving;

        // Lightly toned variants of one material, so identical surfaces don't repeat exactly.
        private static float Tone(int v) => v == 1 ? 0.98f : v == 0 ? 1f : 1.02f;

        /// <summary>
        /// Registers the key three times: variant 0 under the plain key, variants 1 and 2 under
        /// suffixed keys. Each colour is scaled by Tone, which gives 1, 0.98 and 1.02 for v = 0, 1
        /// and 2. Both generators receive the texture name and the variant index. The colour
        /// texture is built on first request, and so is the normal and mask pair when maps is
        /// given.
        /// </summary>
        private static void Variants(string key, float smooth, float tiling,
            Func<string, int, Texture2D> gen, Func<string, int, (Texture2D height, Texture2D mask)> maps = null)
        {
            for (var i = 0; i < 3; i++)
            {
                // For key "pr_tile" this gives "pr_tile", "pr_tile~1" and "pr_tile~2", and the
                // textures are named "BR_pr_tile" and so on.
                var k = i == 0 ? key : key + "~" + i;
                // C# shares one for-loop variable across all closures created in the loop, so a
                // lambda run later would see i == 3; the per-iteration copy keeps each variant's
                // own index.
                var v = i;
                // Declared inside the loop, so each variant has its own cache, filled the first
                // time its factory runs.
                Texture2D cached = null;
                MaterialLibrary.Register(k, () => cached ?? (cached = gen("BR_" + k, v)), smooth);
                // The spec is fetched after Register so that tiling and maps can be set on it; a
                // tiling of 1/2 becomes (0.5, 0.5).
                var spec = MaterialLibrary.Spec(k);
                spec.Tiling = new Vector2(tiling, tiling);
                if (maps != null)
                {
                    (Texture2D height, Texture2D mask)? made = null;
                    // The two accessors share one captured nullable tuple. Whichever is asked
                    // first runs maps once, and the other reuses that pair instead of generating
                    // the height field again.
                    spec.NormalMap = () => (made ?? (made = maps("BR_" + k, v))).Value.height;
                    spec.MaskMap = () => (made ?? (made = maps("BR_" + k, v))).Value.mask;
                }
            }
        }

        /// <summary>
        /// Seeds step by 10 per surface and by 31 per variant; for Tile these are 9101, 9132 and
        /// 9163. The same seed goes to the colour and the map generator, which is what lets Blocks'
        /// chips and StoneMaps' pits coincide.
        /// </summary>
        public static void Register()
        {
            // Shared base set at BR_ names.
            // Variant 0 keeps the plain key (neutral tinting); variants 1 and 2 are toned.
            Variants(Tile, 0.82f, 1f / 2f,
                (n, v) => Tiles(n, new Color(0.86f, 0.87f, 0.85f) * Tone(v), false, 9101 + v * 31),
                (n, v) => TileMaps(n, false, 9101 + v * 31));
            // The floor flag gives darker grout here and a lower gloss (0.72 instead of 0.86) in
            // TileMaps.
            Variants(TileFloor, 0.7f, 1f / 2f,
                (n, v) => Tiles(n, new Color(0.8f, 0.81f, 0.79f) * Tone(v), true, 9111 + v * 31),
                (n, v) => TileMaps(n, true, 9111 + v * 31));
            // Stone tiles at 1/2, like the tiles; the three Mottle-based surfaces below use 1/3.
            Variants(Stone, 0.18f, 1f / 2f,
                (n, v) => Blocks(n, new Color(0.74f, 0.66f, 0.52f) * Tone(v), 9121 + v * 31),
                (n, v) => StoneMaps(n, 9121 + v * 31));
            // Concrete, plaster and kerb differ only in colour, mottle amount, base smoothness and
            // normal strength; kerb has the strongest relief at 1.2.
            Variants(Concrete, 0.3f, 1f / 3f,
                (n, v) => Mottle(n, new Color(0.44f, 0.44f, 0.42f) * Tone(v), 0.08f, 9131 + v * 31),
                (n, v) => RoughMaps(n, 0.32f, 0.6f, 9131 + v * 31));
            Variants(Plaster, 0.1f, 1f / 3f,
                (n, v) => Mottle(n, new Color(0.76f, 0.72f, 0.64f) * Tone(v), 0.1f, 9141 + v * 31),
                (n, v) => RoughMaps(n, 0.12f, 0.8f, 9141 + v * 31));
            Variants(Kerb, 0.35f, 1f / 3f,
                (n, v) => Mottle(n, new Color(0.24f, 0.21f, 0.19f) * Tone(v), 0.12f, 9151 + v * 31),
                (n, v) => RoughMaps(n, 0.4f, 1.2f, 9151 + v * 31));

            // Dark, highly specular water.
            MaterialLibrary.Register(Water, null, 0.97f, 0f, false,
                tint: new Color(0.035f, 0.045f, 0.045f));

            // Registered with no texture factory, so its look comes only from tint and smoothness.
            MaterialLibrary.Register(Stream, null, 0.95f, 0f, false,
                tint: new Color(0.55f, 0.62f, 0.64f));

            // Foliage.
            MaterialLibrary.Register(Leaf, () => FurnitureTextureGen.LeafVeins, 0.25f, tint: new Color(0.18f, 0.25f, 0.12f));
            MaterialLibrary.Register(LeafDark, () => FurnitureTextureGen.LeafVeins, 0.25f, tint: new Color(0.11f, 0.16f, 0.085f));

            // The null-coalescing assignment runs StreetSign only on the first call and returns
            // the cached texture after that.
            MaterialLibrary.Register(Sign, () => sign ?? (sign = StreetSign("BR_pr_sign")), 0.45f);
            // Wet-floor and no-diving placards.
            MaterialLibrary.Register(WetFloor, () => wetFloor ?? (wetFloor = WetFloorFace("BR_pr_wetfloor")), 0.55f);
            MaterialLibrary.Register(NoDiving, () => noDiving ?? (noDiving = NoDivingFace("BR_pr_nodiving")), 0.5f);
            MaterialLibrary.Register(SafetyYellow, () => FurnitureTextureGen.Worn, 0.55f, tint: new Color(0.93f, 0.74f, 0.05f));
            MaterialLibrary.Register(Plastic, () => FurnitureTextureGen.Worn, 0.35f, tint: new Color(0.88f, 0.88f, 0.86f));
            MaterialLibrary.Register(Column, null, 0.5f, 0.3f, tint: new Color(0.13f, 0.17f, 0.24f));
            MaterialLibrary.Register(Pipe, () => FurnitureTextureGen.PaintedPipe, 0.25f, tint: new Color(0.5f, 0.51f, 0.5f));
            MaterialLibrary.Register(Valve, () => FurnitureTextureGen.PaintedPipe, 0.4f, 0.4f, tint: new Color(0.45f, 0.08f, 0.07f));
            MaterialLibrary.Register(Grime, null, 0.6f, 0f, tint: new Color(0.3f, 0.3f, 0.28f));
            // Wicker and terracotta.
            MaterialLibrary.Register(Wicker, () => FurnitureTextureGen.Worn, 0.15f, tint: new Color(0.3f, 0.21f, 0.14f));
            MaterialLibrary.Register(Terracotta, () => FurnitureTextureGen.Clay, 0.2f,
                tint: new Color(0.71f, 0.38f, 0.23f));
            MaterialLibrary.Register(Warning, () => warning ?? (warning = WarningLabel("BR_pr_warning")), 0.35f);
            MaterialLibrary.Register(Bronze, () => FurnitureTextureGen.Worn, 0.45f, 0.6f, tint: new Color(0.14f, 0.11f, 0.09f));
            MaterialLibrary.Register(PanelGrey, () => FurnitureTextureGen.Worn, 0.4f, tint: new Color(0.62f, 0.63f, 0.65f));
            MaterialLibrary.Register(Trim, null, 0.75f, tint: new Color(0.12f, 0.27f, 0.3f));
            MaterialLibrary.Register(BuoyRed, () => FurnitureTextureGen.Worn, 0.45f, tint: new Color(0.7f, 0.08f, 0.06f));
            MaterialLibrary.Register(Ceramic, () => FurnitureTextureGen.Worn, 0.7f, tint: new Color(0.86f, 0.82f, 0.7f));
            MaterialLibrary.Register(Iron, () => FurnitureTextureGen.PaintedPipe, 0.35f, 0.5f, tint: new Color(0.07f, 0.07f, 0.075f));
            MaterialLibrary.Register(DoorGrey, () => FurnitureTextureGen.Worn, 0.35f, tint: new Color(0.66f, 0.65f, 0.6f));
            // Lens, Can and the amber and green lenses pass true, a further factor and a colour
            // after default. LensDead carries only a grey tint, and CanDead passes false with a
            // grey colour and no trailing factor.
            MaterialLibrary.Register(Lens, null, 0.7f, 0f, true, default, 0.38f, new Color(1f, 0.9f, 0.78f));
            MaterialLibrary.Register(LensDead, null, 0.7f, tint: new Color(0.5f, 0.53f, 0.52f));
            MaterialLibrary.Register(Can, () => TextureFactory.Panel, 0.5f, 0f, true, default, 1.3f,
                new Color(1f, 0.93f, 0.8f));
            MaterialLibrary.Register(CanDead, () => TextureFactory.Panel, 0.5f, 0f, false, new Color(0.5f, 0.48f, 0.45f));
            // Amber and green emissive lenses.
            MaterialLibrary.Register(LensOrange, null, 0.7f, 0f, true, default, 0.5f,
                new Color(1f, 0.6f, 0.32f));
            MaterialLibrary.Register(LensGreen, null, 0.7f, 0f, true, default, 0.5f,
                new Color(0.62f, 1f, 0.62f));
        }

        // Glazed square tiles with dark grout lines; each tile is lightly varied in tone
        // and darkens slightly toward its edges.
        private static Texture2D Tiles(string name, Color c, bool floor, int seed)
        {
            // 792 is 12 × 66, so the 66-pixel tile grid divides the texture exactly and the
            // pattern wraps without a seam.
            const int n = 792;
            var tex = TextureFactory.NewTex(n, n, name, false);
            var px = new Color32[n * n];
            var grout = floor ? new Color(0.15f, 0.15f, 0.15f) : new Color(0.19f, 0.19f, 0.19f);
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    // col and row identify the tile, and fx and fy the pixel within it. edge is
                    // the distance in pixels to the nearest tile side, from 0 to 32.
                    int col = x / 66, row = y / 66;
                    int fx = x % 66, fy = y % 66;
                    float edge = Mathf.Min(fx, 65 - fx, fy, 65 - fy);
                    // One hash per tile gives each tile a tone within ±1.75%; a second, per-pixel
                    // hash adds ±0.6% grain.
                    float tone = 1f + (TextureFactory.Hash(col, row, seed) - 0.5f) * 0.035f;
                    var p = c * tone * (1f + (TextureFactory.Hash(x, y, seed + 3) - 0.5f) * 0.012f);
                    // Shading over the last four pixels: at edge 2 the factor is 0.95 + 0.025 =
                    // 0.975, and at edge 3 it is 0.9875.
                    if (edge < 4f) p *= 0.95f + edge * 0.0125f;
                    // Applied after the shading so it overrides it. Edge is a whole number, so
                    // pixels 0, 1, 64 and 65 of each tile become grout, giving 4-pixel lines
                    // between tiles.
                    if (edge < 1.4f) p = grout;
                    px[y * n + x] = TextureFactory.ToC32(p);
                }
            tex.SetPixels32(px);
            // Apply(true, true) builds the mipmaps and marks the texture as no longer readable, so
            // these pixels can't be read back from the CPU afterwards.
            tex.Apply(true, true);
            return tex;
        }

        // Staggered stone blocks with per-block tone, noise, scattered chips and joints.
        private static Texture2D Blocks(string name, Color c, int seed)
        {
            const int n = 1024;
            // Ten rows 102.4 pixels tall and four blocks 256 pixels wide fill the 1024 texture
            // exactly.
            float ch = n / 10f, cw = n / 4f;
            var tex = TextureFactory.NewTex(n, n, name, false);
            var px = new Color32[n * n];
            // The callback writes only row y of px, so each row is computed independently of the
            // others.
            TexBake.Rows(n, y =>
            {
                float v = (y + 0.5f) / n;
                int row = Mathf.FloorToInt(y / ch);
                float cy = y - row * ch;
                for (var x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n;
                    // Odd rows are shifted by half a block (128 px) and wrapped with % n, which
                    // staggers the joints and keeps the texture tileable.
                    float sx = (x + (row % 2 == 1 ? cw / 2f : 0f)) % n;
                    float cx = sx % cw;
                    int col = Mathf.FloorToInt(sx / cw);
                    // Each block gets a tone within ±4.5% of the base colour.
                    float tone = 1f + (TextureFactory.Hash(col, row, seed) - 0.5f) * 0.09f;
                    // Offsetting u by col and row makes each block sample a different part of the
                    // fractal field, so neighbouring blocks don't share a pattern.
                    float field = TextureFactory.Fbm(u + col * 0.137f + row * 0.291f, v, 8, 8, 3, seed + 5) - 0.5f;
                    var p = c * tone * (1f + field * 0.08f + (TextureFactory.Hash(x, y, seed + 9) - 0.5f) * 0.03f);
                    // Roughly one pixel in 333 passes this threshold and is darkened to 70%.
                    // StoneMaps tests the same hash, so each of these pixels is also a pit.
                    if (TextureFactory.Hash(x, y, seed + 21) > 0.997f) p *= 0.7f;
                    // Pixels within 2 pixels of a block edge become flat mortar at 84% of the base
                    // colour, replacing tone, noise and chips.
                    if (Mathf.Min(cx, cw - cx, cy, ch - cy) < 2f) p = c * 0.84f;
                    px[y * n + x] = TextureFactory.ToC32(p);
                }
            });
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        // Plain colour with soft fractal mottling and fine grain.
        private static Texture2D Mottle(string name, Color c, float amount, int seed)
        {
            const int n = 512;
            var tex = TextureFactory.NewTex(n, n, name, false);
            var px = new Color32[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    // The Fbm term is centred by subtracting 0.5 and scaled by amount; per-pixel
                    // grain adds a quarter as much. For concrete (amount 0.08) the deviations are
                    // ±0.04 and ±0.01.
                    float m = (TextureFactory.Fbm(u, v, 3, 3, 4, seed) - 0.5f) * amount
                        + (TextureFactory.Hash(x, y, seed + 1) - 0.5f) * amount * 0.25f;
                    px[y * n + x] = TextureFactory.ToC32(c * (1f + m));
                }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        // Normal map from the height field's wrapped central differences, and a mask map
        // with occlusion in green and smoothness in alpha.
        private static (Texture2D height, Texture2D mask) Maps(string name, int n, float[] height, float strength,
            Func<int, float> smooth, Func<int, float> ao)
        {
            // Both maps are created with the last NewTex argument true, which the colour textures
            // pass as false.
            var normalTex = TextureFactory.NewTex(n, n, name + "_n", true);
            var maskTex = TextureFactory.NewTex(n, n, name + "_m", true);
            var normals = new Color32[n * n];
            var masks = new Color32[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    // The neighbour indices wrap around, so x = 0 reads x = n − 1 and the tiled
                    // normal map has no seam at its edges.
                    float dx = height[y * n + (x + n - 1) % n] - height[y * n + (x + 1) % n];
                    float dy = height[(y + n - 1) % n * n + x] - height[(y + 1) % n * n + x];
                    // The difference is left minus right. Height rising toward +x gives a negative
                    // dx, and the normal tilts toward −x; strength scales the slope before
                    // normalising.
                    var nrm = new Vector3(dx * strength, dy * strength, 1f).normalized;
                    // Components are mapped from [−1, 1] to bytes. A flat spot, (0, 0, 1), encodes
                    // as (127, 127, 255), because the byte cast drops the .5.
                    normals[i] = new Color32((byte)((nrm.x * 0.5f + 0.5f) * 255f), (byte)((nrm.y * 0.5f + 0.5f) * 255f),
                        (byte)((nrm.z * 0.5f + 0.5f) * 255f), 255);
                    // Red and blue stay 0, green holds the occlusion and alpha the smoothness.
                    // Both callbacks are clamped to [0, 1] before conversion.
                    masks[i] = new Color32(0, (byte)(Mathf.Clamp01(ao(i)) * 255f), 0, (byte)(Mathf.Clamp01(smooth(i)) * 255f));
                }
            normalTex.SetPixels32(normals);
            normalTex.Apply(true, true);
            maskTex.SetPixels32(masks);
            maskTex.Apply(true, true);
            return (Plugin.Keep(normalTex), Plugin.Keep(maskTex));
        }

        // Tile height field with slightly tilted faces and recessed grout, plus the
        // variant's gloss and occlusion.
        private static (Texture2D height, Texture2D mask) TileMaps(string name, bool floor, int seed)
        {
            // Uses the same 66-pixel grid as Tiles, so the relief matches the painted tiles pixel
            // for pixel.
            const int n = 792;
            float[] height = new float[n * n];
            float[] joint = new float[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    int col = x / 66, row = y / 66;
                    int fx = x % 66, fy = y % 66;
                    float edge = Mathf.Min(fx, 65 - fx, fy, 65 - fy);
                    // Two per-tile hashes give slopes within ±0.025 across the tile in x and y.
                    // Multiplied by the offset from the tile centre, this raises or lowers a face
                    // by at most about 1.25%.
                    float tw = (TextureFactory.Hash(col, row, seed + 51) - 0.5f) * 0.05f;
                    float th = (TextureFactory.Hash(col, row, seed + 52) - 0.5f) * 0.05f;
                    float bulge = 1f + (fx / 66f - 0.5f) * tw + (fy / 66f - 0.5f) * th;
                    // The rim ramps from 0 at edge 1.4 to 1 at edge 5.9. At edge 3.65 the input is
                    // 0.5 and SmoothStep gives 0.5, so the height there is bulge × 0.675; grout
                    // sits at 0.35 × bulge.
                    float lip = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - 1.4f) / 4.5f));
                    height[y * n + x] = bulge * (0.35f + 0.65f * lip)
                        + (TextureFactory.Hash(x, y, seed + 53) - 0.5f) * 0.004f;
                    // Edge is a whole number, so the test edge < 1.6 selects exactly the pixels
                    // that Tiles paints as grout.
                    joint[y * n + x] = edge < 1.6f ? 1f : 0f;
                }
            float gloss = floor ? 0.72f : 0.86f;
            // Grout gets smoothness 0.15 and occlusion 0.55; tile faces get full occlusion and the
            // floor or wall gloss.
            return Maps(name, n, height, 2.6f,
                i => joint[i] > 0.5f ? 0.15f : gloss,
                i => joint[i] > 0.5f ? 0.55f : 1f);
        }

        // Stone block field with bevelled joints and the variant's map pair.
        private static (Texture2D height, Texture2D mask) StoneMaps(string name, int seed)
        {
            const int n = 1024;
            float ch = n / 10f, cw = n / 4f;
            float[] height = new float[n * n];
            float[] joint = new float[n * n];
            TexBake.Rows(n, y =>
            {
                float u = (y + 0.5f) / n;
                int row = Mathf.FloorToInt(y / ch);
                float cy = y - row * ch;
                for (var x = 0; x < n; x++)
                {
                    float tu = (x + 0.5f) / n;
                    // Subtracting n once gives the same result as Blocks' modulo, because sx is at
                    // most n − 1 + 128.
                    float sx = x + (row % 2 == 1 ? cw / 2f : 0f);
                    if (sx >= n) sx -= n;
                    float cx = sx % cw;
                    int col = Mathf.FloorToInt(sx / cw);
                    float edge = Mathf.Min(cx, cw - cx, cy, ch - cy);
                    // Same coordinates, octave arguments and seed + 5 as in Blocks, so the relief
                    // follows the colour mottling of each block.
                    float field = TextureFactory.Fbm(tu + col * 0.137f + row * 0.291f, u, 8, 8, 3, seed + 5);
                    // Uses the same hash and threshold as Blocks' darkened chips, so each dark
                    // chip is also a pit 0.35 deep.
                    float chip = TextureFactory.Hash(x, y, seed + 21) > 0.997f ? -0.35f : 0f;
                    // The bevel climbs from 0 at edge 1 to full height at edge 4. The fractal
                    // field scales the face height between 0.85 and 1.15 as it runs from 0 to 1.
                    height[y * n + x] = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - 1f) / 3f))
                        * (0.85f + 0.3f * field) + chip;
                    // Matches the 2-pixel mortar band in Blocks, which gets smoothness 0.08 and
                    // occlusion 0.6 against 0.24 and 1 on the faces.
                    joint[y * n + x] = edge < 2f ? 1f : 0f;
                }
            });
            return Maps(name, n, height, 1.6f,
                i => joint[i] > 0.5f ? 0.08f : 0.24f,
                i => joint[i] > 0.5f ? 0.6f : 1f);
        }

        // Uniform ground-troweled field: wide shallow undulations, no seams.
        private static (Texture2D height, Texture2D mask) RoughMaps(string name, float smooth, float strength, int seed)
        {
            const int n = 512;
            float[] height = new float[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    // The 12 × 12 fractal gives broad undulations, and per-pixel hash noise adds
                    // up to 0.04 of fine grain.
                    height[y * n + x] = TextureFactory.Fbm(u, v, 12, 12, 4, seed + 61) * 0.6f
                        + TextureFactory.Hash(x, y, seed + 62) * 0.04f;
                }
            // Smoothness and occlusion follow the height. For concrete (smooth 0.32), a height of
            // 0.5 gives 0.32 × 1.0 = 0.32, and a height of 0 gives 0.256, so hollows are duller
            // and more occluded.
            return Maps(name, n, height, strength, i => smooth * (0.8f + 0.4f * height[i]), i => 0.9f + 0.1f * height[i]);
        }

        /// <summary>
        /// Legend painted on the street sign by StreetSign.
        /// </summary>
        private static readonly string Text = "MCKEE RD";

        // 5-wide, 7-tall bitmap glyphs, rows from top to bottom.
        private static readonly Dictionary<char, string> Font = new Dictionary<char, string>
        {
            ['A'] = "01110100011000111111100011000110001", ['C'] = "01110100011000010000100001000101110",
            ['D'] = "11100100101000110001100011001011100", ['E'] = "11111100001000011110100001000011111",
            ['F'] = "11111100001000011110100001000010000", ['G'] = "01110100011000010111100011000101111",
            ['H'] = "10001100011000111111100011000110001", ['I'] = "01110001000010000100001000010001110",
            ['K'] = "10001100101010011000101001001010001", ['L'] = "10000100001000010000100001000011111",
            ['M'] = "10001110111010110101100011000110001", ['N'] = "10001110011010110011100011000110001",
            ['O'] = "01110100011000110001100011000101110", ['P'] = "11110100011000111110100001000010000",
            ['R'] = "11110100011000111110101001001010001", ['S'] = "01111100001000001110000010000111110",
            ['T'] = "11111001000010000100001000010000100", ['U'] = "10001100011000110001100011000101110",
            ['W'] = "10001100011000110101101011101110001"
        };

        /// <summary>
        /// Returns null for any character not in Font; Write skips those cells, which leaves them
        /// as gaps.
        /// </summary>
        private static string Glyph(char ch) => Font.TryGetValue(ch, out var g) ? g : null;

        /// <summary>
        /// Draws s centred on cu, with its top at topV and glyph height gh, all as fractions of the
        /// texture. Inked cells are overwritten in place.
        /// </summary>
        private static void Write(Color32[] px, int w, int h, string s, float cu, float topV, float gh, Color32 c,
            float bold = 1f)
        {
            // Converts the glyph height to a width fraction that keeps a 5:7 cell shape in pixels.
            // On the 512×384 warning label, gh 0.16 gives a width of 0.16 × 5/7 × 0.75 ≈ 0.0857
            // and a gap of 0.024.
            float gw = gh * 5f / 7f * h / w, gap = gw * 0.28f;
            // For "WARNING", the total width is 7 × 0.0857 + 6 × 0.024 ≈ 0.744, so left = 0.5 −
            // 0.372 = 0.128, or pixel 65.
            float total = s.Length * gw + (s.Length - 1) * gap;
            float left = cu - total / 2f;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(left * w));
            int x1 = Mathf.Min(w - 1, Mathf.CeilToInt((left + total) * w));
            // The loop covers only the text's bounding box, clamped to the texture. For "WARNING"
            // this is rows 272 through 335.
            int y1 = Mathf.Min(h - 1, Mathf.CeilToInt(topV * h)), y0 = Mathf.Max(0, Mathf.FloorToInt((topV - gh) * h));
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    // fvv is measured down from topV, so glyph row 0 is the top row of the bitmap.
                    float fx = (x + 0.5f) / w - left, fvv = topV - (y + 0.5f) / h;
                    if (fx < 0 || fvv < 0 || fvv >= gh) continue;
                    // Each character occupies a glyph width plus a gap. A gx past the glyph width
                    // falls in the gap, and gi past the string's end falls outside the text; both
                    // are skipped.
                    int gi = Mathf.FloorToInt(fx / (gw + gap));
                    float gx = fx - gi * (gw + gap);
                    if (gi >= s.Length || gx >= gw) continue;
                    var g = Glyph(s[gi]);
                    if (g == null) continue;
                    // The clamps keep rounding at the glyph's right or bottom edge from producing
                    // column 5 or row 7.
                    int cx = Mathf.Clamp(Mathf.FloorToInt(gx / gw * 5), 0, 4);
                    int cr = Mathf.Clamp(Mathf.FloorToInt(fvv / gh * 7), 0, 6);
                    if (g[cr * 5 + cx] != '1') continue;
                    px[y * w + x] = c;
                }
        }

        // An orange 512x384 door warning placard: dark border, a framed WARNING header
        // and three lines of text in the bitmap font.
        private static Texture2D WarningLabel(string name)
        {
            // Texture v runs upward, so larger v values sit higher on the placard.
            const int W = 512, H = 384;
            var tex = TextureFactory.NewTex(W, H, name, false);
            var px = new Color32[W * H];
            var band = new Color(0.9f, 0.43f, 0.1f);
            var ink = new Color32(18, 14, 12, 255);
            for (var y = 0; y < H; y++)
                for (var x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W, v = (y + 0.5f) / H;
                    // The orange base varies by up to 8% with low-frequency noise and ±2%
                    // per-pixel grain.
                    var c = band * (0.94f + 0.08f * TextureFactory.Noise(u, v, 16, 12, 811)
                        + (TextureFactory.Hash(x, y, 812) - 0.5f) * 0.04f);
                    // Pixels within 7 pixels of any edge become ink, forming the outer border.
                    if (Mathf.Min(u, 1f - u) * W < 7f || Mathf.Min(v, 1f - v) * H < 7f) c = ink;
                    // Inks a rectangular frame from u 0.12–0.88 and v 0.66–0.92. Its sides are
                    // 0.015 × 512 ≈ 7.7 pixels wide and its top and bottom 0.02 × 384 ≈ 7.7
                    // pixels, so the outline is even.
                    if (u > 0.12f && u < 0.88f && v > 0.66f && v < 0.92f && (u < 0.135f || u > 0.865f || v < 0.68f || v > 0.9f)) c = ink;
                    px[y * W + x] = TextureFactory.ToC32(c);
                }
            // The header spans v 0.71–0.87, inside the frame's inner edge (0.68–0.9). The text is
            // written after the background so it overwrites it.
            Write(px, W, H, "WARNING", 0.5f, 0.87f, 0.16f, ink);
            Write(px, W, H, "THIS DOOR IS NOT FOR", 0.5f, 0.58f, 0.065f, ink);
            Write(px, W, H, "PEDESTRIAN TRAFFIC", 0.5f, 0.44f, 0.065f, ink);
            Write(px, W, H, "PLEASE USE MAIN DOOR", 0.5f, 0.27f, 0.06f, ink);
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        // A green street name plate with a light border band and white lettering.
        private static Texture2D StreetSign(string name)
        {
            const int W = 1024, H = 256;
            var tex = TextureFactory.NewTex(W, H, name, false);
            var px = new Color[W * H];
            var green = new Color(0.07f, 0.33f, 0.21f);
            var white = new Color(0.86f, 0.88f, 0.84f);
            for (var y = 0; y < H; y++)
                for (var x = 0; x < W; x++)
                {
                    // edge is the distance in pixels from the pixel centre to the nearest side of
                    // the plate.
                    float edge = Mathf.Min(x + .5f, W - x - .5f, y + .5f, H - y - .5f);
                    // The white band runs from about 10.24 to 23.04 pixels in, with one-pixel soft
                    // ramps. At edge 0.5 the band is 0, at edge 15 it is 1, and at edge 30 it is 0
                    // again.
                    float band = Mathf.Clamp01(edge - 10.24f + .5f) * Mathf.Clamp01(23.04f - edge + .5f);
                    // Outside the band the plate is 80% green, and inside it full green, so the
                    // outer rim reads slightly darker.
                    var c = Color.Lerp(green * 0.8f, green, Mathf.Clamp01(edge - 10.24f + .5f));
                    px[y * W + x] = Color.Lerp(c, white, band);
                }
            // The legend is drawn over the finished background, and Finish then mottles all pixels
            // together.
            StrokeFont.Text(px, W, H, Text, 512f, 64f, 128f, white, 0.95f);
            return Finish(tex, px, W, H, 0.1f);
        }

        // Apply a soft noise mottle to the painted pixels and upload them to the texture.
        private static Texture2D Finish(Texture2D tex, Color[] px, int w, int h, float mottle)
        {
            // Multiplies each pixel by 1 + (noise − 0.5) × mottle; with mottle 0.1 and noise 0.9
            // that is × 1.04. Finish then uploads the pixels, which is the final step for the
            // StrokeFont signs.
            var o = new Color32[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    o[y * w + x] = TextureFactory.ToC32(
                        px[y * w + x] * (1f + (TextureFactory.Noise(u, v, 32, 8, 77) - 0.5f) * mottle));
                }
            tex.SetPixels32(o);
            tex.Apply(true, true);
            return tex;
        }

        // A yellow wet-floor sign face: "CAUTION", a warning triangle with a slipping
        // figure, and the WET FLOOR legend.
        private static Texture2D WetFloorFace(string name)
        {
            const int W = 512, H = 1024;
            var tex = TextureFactory.NewTex(W, H, name, false);
            var px = new Color[W * H];
            var yellow = new Color(0.93f, 0.74f, 0.05f);
            var ink = new Color(0.06f, 0.055f, 0.05f);
            // The whole face starts yellow; every later shape paints over it in the order drawn.
            for (var i = 0; i < px.Length; i++) px[i] = yellow;
            StrokeFont.Text(px, W, H, "CAUTION", 256f, 150f, 62f, ink, 1.4f);
            // Apex, base line and half-width of the warning triangle, in pixels.
            const float px0 = 256f, py0 = 255f, pyb = 600f, hw = 190f;
            StrokeFont.Fill(px, W, H, new[] { new Vector2(px0, py0), new Vector2(px0 + hw, pyb), new Vector2(px0 - hw, pyb) }, ink);
            // An inner yellow triangle, 52 pixels lower at the apex and 44 narrower on each side,
            // leaves only a thick ink outline of the first triangle. It must come after the ink
            // triangle and before the figure.
            StrokeFont.Fill(px, W, H, new[] { new Vector2(px0, py0 + 52f), new Vector2(px0 + hw - 44f, pyb - 22f), new Vector2(px0 - hw + 44f, pyb - 22f) }, yellow);
            var hc = new Vector2(px0 - 75f, 362f);
            // The head's centre is hc plus local (3.2, 1.3) scaled by 20. The Polyline calls below
            // pass the same origin hc and factor 20, so the head and limbs share one coordinate
            // frame.
            StrokeFont.Fill(px, W, H, Circle(hc + new Vector2(3.2f, 1.3f) * 20f, 19f), ink);
            // The body and limbs follow, with thinner strokes for the arms and legs and the
            // thinnest for the two floor lines.
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(3f, 2.6f), new Vector2(2.2f, 6f) }, hc, 20f, 24f, ink);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(0.6f, 2.4f), new Vector2(2.8f, 3.4f), new Vector2(5f, 2.6f) }, hc, 20f, 15f, ink);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(2.2f, 6f), new Vector2(4.4f, 6.6f), new Vector2(6.2f, 5.4f) }, hc, 20f, 15f, ink);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(2.2f, 6f), new Vector2(1.4f, 8.6f) }, hc, 20f, 15f, ink);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(0.2f, 9.2f), new Vector2(3f, 9.2f) }, hc, 20f, 12f, ink);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(4f, 9.2f), new Vector2(7.2f, 9.2f) }, hc, 20f, 12f, ink);
            StrokeFont.Text(px, W, H, "WET", 256f, 650f, 62f, ink, 1.4f);
            StrokeFont.Text(px, W, H, "FLOOR", 256f, 735f, 62f, ink, 1.4f);
            // A dark bar near the bottom of the face.
            StrokeFont.Fill(px, W, H, new[] { new Vector2(286.72f, 905f), new Vector2(419.84f, 905f), new Vector2(419.84f, 945f), new Vector2(286.72f, 945f) }, ink);
            // Lighter mottle than the street sign, at 0.06.
            return Finish(tex, px, W, H, 0.06f);
        }

        // A pool depth and no-diving plate: "3 FT", a red prohibition circle over a
        // diving figure, and the NO DIVING legend.
        private static Texture2D NoDivingFace(string name)
        {
            const int W = 1024, H = 512;
            var tex = TextureFactory.NewTex(W, H, name, false);
            var px = new Color[W * H];
            var white = new Color(0.9f, 0.9f, 0.88f);
            var ink = new Color(0.05f, 0.05f, 0.05f);
            var red = new Color(0.72f, 0.1f, 0.08f);
            // The grey fill survives only as a 12-pixel border around the white plate drawn next.
            for (var i = 0; i < px.Length; i++) px[i] = new Color(0.3f, 0.3f, 0.3f);
            StrokeFont.Fill(px, W, H, new[] { new Vector2(12f, 12f), new Vector2(W - 12f, 12f), new Vector2(W - 12f, H - 12f), new Vector2(12f, H - 12f) }, white);
            StrokeFont.Text(px, W, H, "3", 215f, 105f, 300f, ink, 2.3f);
            StrokeFont.Text(px, W, H, "FT", 395f, 100f, 92f, ink, 1.6f);
            var c = new Vector2(720f, 215f);
            // A white disc of radius 124 over a red one of radius 150 leaves a red ring 26 pixels
            // wide, matching the 26-pixel width passed for the slash.
            StrokeFont.Fill(px, W, H, Circle(c, 150f), red);
            StrokeFont.Fill(px, W, H, Circle(c, 124f), white);
            // The diving figure's points are local coordinates, passed with origin p0 and factor
            // 18; the head circle uses the same origin and scale.
            var p0 = c + new Vector2(-75f, -80f);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(0.4f, 6.8f), new Vector2(2.2f, 6.2f), new Vector2(4f, 6.8f), new Vector2(5.8f, 6.2f), new Vector2(7.6f, 6.8f) }, p0, 18f, 9f, ink);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(1.6f, 1.2f), new Vector2(4.2f, 4.4f) }, p0, 18f, 22f, ink);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(2.6f, 0.4f), new Vector2(3f, 1.8f), new Vector2(0.8f, 0.6f) }, p0, 18f, 11f, ink);
            StrokeFont.Polyline(px, W, H, new[] { new Vector2(3.1f, 2.6f), new Vector2(5.4f, 4.6f) }, p0, 18f, 10f, ink);
            StrokeFont.Fill(px, W, H, Circle(p0 + new Vector2(4.8f, 5f) * 18f, 15.3f), ink);
            // These points are already in pixel coordinates, so they are passed with a zero origin
            // and factor 1. Each end lies 88 × √2 ≈ 124.5 pixels from the centre, which puts it at
            // the ring's inner edge. Drawn after the figure, the slash crosses it.
            StrokeFont.Polyline(px, W, H, new[] { c + new Vector2(-88f, -88f), c + new Vector2(88f, 88f) }, Vector2.zero, 1f, 26f, red);
            StrokeFont.Text(px, W, H, "NO DIVING", 720f, 392f, 50f, ink, 1.3f);
            return Finish(tex, px, W, H, 0.05f);
        }

        /// <summary>
        /// Approximates a circle with 20 vertices placed 18 degrees apart, stepping with decreasing
        /// angle. The vertices lie on the circle, so the edge midpoints sit at r × cos 9° ≈ 0.988r,
        /// which is 148.2 for r = 150.
        /// </summary>
        private static Vector2[] Circle(Vector2 c, float r)
        {
            const int S = 20;
            var p = new Vector2[S];
            for (var i = 0; i < S; i++)
            {
                float a = -i * Mathf.PI * 2f / S;
                p[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
            }
            return p;
        }
    }
}
