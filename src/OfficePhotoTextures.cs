/*
 * Registers named office floor materials with MaterialLibrary. The textured ones get a factory
 * that bakes a 512 x 512 texture on its first call and then returns the copy cached in a static
 * field, while the tint-only ones pass no factory and only a tint. Loop, Slate and Tiles each fill
 * pixels row by row through TexBake.Rows with hash and fbm noise, then upload with mipmaps and
 * make the texture non-readable. Register has to run before these names are looked up.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Procedural office floor materials: loop and slate carpets, vinyl and ceramic
    // tile fields, plus untextured tint-only materials. All bakes are deterministic.
    internal static class OfficePhotoTextures
    {
        public const string LoopCarpet = "off_carpet_loop";
        public const string SlateCarpet = "off_carpet_slate";
        // Gray vinyl tiles: 2x2 tiles per texture with dark joints.
        public const string Lvt = "off_lvt";
        // White/neutral ceramic tiles: 4x4 tiles per texture.
        public const string Ceramic = "off_ceramic";
        // Tint-only patch materials.
        public const string PatchLight = "off_patch_light";
        public const string PatchTan = "off_patch_tan";
        public const string Copper = "off_copper";
        public const string JackBlue = "off_jack_blue";

        /// <summary>
        /// Null until the matching factory first runs; the ?? in each factory makes later calls
        /// reuse the same texture.
        /// </summary>
        static UnityEngine.Texture2D loop, slate, lvt, ceramic;

        public static void Register()
        {
            MaterialLibrary.Register(LoopCarpet, () => loop ?? (loop = Loop("BR_off_carpet_loop", 731)), 0.04f);
            MaterialLibrary.Register(SlateCarpet, () => slate ?? (slate = Slate("BR_off_carpet_slate", 741)), 0.04f);
            // Two tiles of 256 px with a 2 px joint and brightness jitter of up to ±10%.
            MaterialLibrary.Register(Lvt, () => lvt ?? (lvt = Tiles("BR_off_lvt", 2, new Color(0.47f, 0.43f, 0.38f), new Color(0.30f, 0.28f, 0.25f), 0.10f, 2, 751)), 0.38f);
            // untextured tint-only materials
            MaterialLibrary.Register(PatchLight, null, 0.20f, tint: new Color(0.860f, 0.845f, 0.800f));
            MaterialLibrary.Register(PatchTan, null, 0.14f, tint: new Color(0.800f, 0.690f, 0.530f));
            // copper / blue
            MaterialLibrary.Register(Copper, null, 0.55f, 0.6f, tint: new Color(0.72f, 0.42f, 0.26f));
            MaterialLibrary.Register(JackBlue, null, 0.40f, tint: new Color(0.18f, 0.32f, 0.62f));
            // Four tiles of 128 px with a 4 px joint and jitter of up to ±5%.
            MaterialLibrary.Register(Ceramic, () => ceramic ?? (ceramic = Tiles("BR_off_ceramic", 4, new Color(0.80f, 0.76f, 0.68f), new Color(0.56f, 0.55f, 0.52f), 0.05f, 4, 761)), 0.50f);
        }

        static UnityEngine.Texture2D Loop(string name, int seed)
        {
            var t = TextureFactory.NewTex(512, 512, name, false);
            var px = new Color32[512 * 512];
            var dark = new Color(0.25f, 0.22f, 0.19f);
            var light = new Color(0.43f, 0.39f, 0.33f);
            TexBake.Rows(512, y =>
            {
                for (int x = 0; x < 512; x++)
                {
                    // cell-aware directional pile: ridge direction alternates per 256px
                    // cell, 6px cross-row stagger
                    int cu = x / 256, cv = y / 256, u0 = x % 256, v0 = y % 256;
                    bool flip = ((cu + cv) & 1) == 1;
                    // In checkerboard cells s and o swap axes, so the ridges of neighbouring cells
                    // run at right angles.
                    int s = flip ? v0 : u0, o = flip ? u0 : v0;
                    int w = o / 6;
                    // A ridge covers the first 3 px of each 6 px row and shifts 7 px per row along
                    // s; for example o = 8 gives w = 1, and s is a ridge when (s + 7) % 22 < 13.
                    bool ridge = (s + w * 7) % 22 < 13 && o % 6 < 3;
                    bool weft = s / 3 % 5 == 0 && (o + s / 15) % 9 < 5;
                    float g = ridge ? 0.62f : weft ? 0.40f : 0.12f;
                    g += (TextureFactory.Hash(x, y, seed) - 0.5f) * 0.28f;
                    var c = Color.Lerp(dark, light, Mathf.Clamp01(g));
                    var blob = TextureFactory.Fbm((x + 0.5f) / 512f, (y + 0.5f) / 512f, 2, 2, 3, seed + 3);
                    c *= 0.94f + blob * 0.12f;
                    // Only column and row 0 of each cell are darkened, which covers x and y = 0
                    // and 256, so the seam also appears where the texture wraps.
                    if (u0 == 0 || v0 == 0) c *= 0.86f; // dark seam between cells
                    px[y * 512 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // Gray carpet made of broad horizontal bands with row folds
        static UnityEngine.Texture2D Slate(string name, int seed)
        {
            var t = TextureFactory.NewTex(512, 512, name, false);
            var px = new Color32[512 * 512];
            var baseC = new Color(0.25f, 0.27f, 0.30f);
            TexBake.Rows(512, y =>
            {
                // Each band is 4 rows tall and gets its own offset and segment length from the
                // band hash.
                int band = y / 4;
                for (int x = 0; x < 512; x++)
                {
                    // long broad bands with horizontal folds
                    int seg = (x + (int)(TextureFactory.Hash(band, 0, seed) * 512)) / (18 + (int)(TextureFactory.Hash(band, 1, seed) * 40));
                    float bandLight = (TextureFactory.Hash(band, seg, seed + 2) - 0.5f) * 0.42f;
                    float grain = (TextureFactory.Hash(x, y, seed + 5) - 0.5f) * 0.14f;
                    var c = baseC * (1f + bandLight + grain);
                    // Darkens the first row of every 4 row band, which is the fold line.
                    if ((y & 3) == 0) c *= 0.90f; // horizontal row folds
                    px[y * 512 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // Square tile field: per-tile brightness jitter in [-spread, +spread],
        // plain border joints, fbm/hash micro detail and a slightly darker tile margin.
        static UnityEngine.Texture2D Tiles(string name, int tiles, Color baseCol, Color jointCol, float spread, int joint, int seed)
        {
            var t = TextureFactory.NewTex(512, 512, name, false);
            var px = new Color32[512 * 512];
            // Tiles must divide 512 evenly, or the last tile is cut off and the texture no longer
            // wraps.
            int size = 512 / tiles;
            TexBake.Rows(512, y =>
            {
                for (int x = 0; x < 512; x++)
                {
                    int tileX = x / size, tileY = y / size, lx = x % size, ly = y % size;
                    // Joints cover only the left and top of each tile, and the next tile or the
                    // texture wrap supplies the right and bottom, so the pattern repeats without
                    // doubled joints.
                    if (lx < joint || ly < joint) { px[y * 512 + x] = TextureFactory.ToC32(jointCol * (0.95f + TextureFactory.Hash(x, y, seed + 9) * 0.10f)); continue; }
                    float tile = 1f + (TextureFactory.Hash(tileX, tileY, seed) - 0.5f) * spread * 2f;
                    // fbm scaled with the tile count, seeded per tile
                    var micro = TextureFactory.Fbm((x + 0.5f) / 512f * tiles, (y + 0.5f) / 512f * tiles, 2, 2, 3, seed + tileX * 31 + tileY) - 0.5f;
                    float grain = TextureFactory.Hash(x, y, seed + 3) - 0.5f;
                    var c = baseCol * (tile + micro * 0.08f + grain * 0.04f);
                    // For Lvt, with joint 2 and size 256, lx 2 to 4 and 251 to 255 (and the same
                    // ly ranges) get the darker margin.
                    if (Mathf.Min(Mathf.Min(lx, ly), Mathf.Min(size - 1 - lx, size - 1 - ly)) < joint + 3) c *= 0.95f;
                    px[y * 512 + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }
    }
}
