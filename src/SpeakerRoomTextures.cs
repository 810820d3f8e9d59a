/*
 * Registers the Speaker Room's materials with MaterialLibrary, some as plain colours, some reusing
 * FurnitureTextureGen.Worn with a tint, and the rest through delegates. Those delegates bake a
 * procedural texture on first request and keep it in a static field. Each baker computes every
 * texel from its normalised position into a Color32 buffer, then uploads it with SetPixels32 and
 * Apply. The 2048-texel oak floor runs through TexBake.Rows and stays readable for a compression
 * pass before releasing its data. The other bakers build mipmaps and release the CPU copy in a
 * single Apply.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Surface materials for the Speaker Room: oak plank floor, painted
    // plaster, speaker cabinets and grilles, and the exit sign.
    internal static class SpeakerRoomTextures
    {
        public static void Register()
        {
            // Each delegate bakes on its first call and stores the result in its static field, so
            // later requests reuse the same texture.
            MaterialLibrary.Register("speaker_floor", () => floor ?? (floor = OakFloor("BR_speaker_floor")),
                0.55f, 0f, false);
            MaterialLibrary.Register("speaker_wall", () => wall ?? (wall = Plaster("BR_speaker_wall")),
                0.12f, 0f, false);
            MaterialLibrary.Register("speaker_grille", () => grille ?? (grille = Grille("BR_speaker_grille")),
                0.3f, 0.3f, false);
            MaterialLibrary.Register("speaker_cab", () => FurnitureTextureGen.Worn,
                0.22f, 0f, false, new Color(0.055f, 0.055f, 0.06f));
            MaterialLibrary.Register("speaker_badge", null, 0.7f, 0.8f, false,
                new Color(0.75f, 0.76f, 0.78f));
            MaterialLibrary.Register("speaker_jack_red", null, 0.5f, 0f, false,
                new Color(0.75f, 0.10f, 0.08f));
            MaterialLibrary.Register("speaker_jack_yellow", null, 0.5f, 0f, false,
                new Color(0.85f, 0.70f, 0.10f));
            MaterialLibrary.Register("speaker_mirror", null, 0.98f, 1f, false,
                new Color(0.84f, 0.86f, 0.88f));
            // Uses the same SpeakerWhite as the wall grille plate, so the tinted housing and the
            // grille texture match.
            MaterialLibrary.Register("wallspeaker_white", () => FurnitureTextureGen.Worn,
                0.4f, 0f, false, SpeakerWhite);
            MaterialLibrary.Register("wallspeaker_grille", () =>
                wallGrille ?? (wallGrille = WallGrille("BR_wallspeaker_grille")),
                0.4f, 0f, false);
            MaterialLibrary.Register("feat_exit", () => exit ?? (exit = ExitFace("BR_feat_exit")),
                0.5f, 0f, true, null, 0.22f, new Color(0.35f, 1f, 0.45f));
        }

        /// <summary>
        /// As a static readonly field it is set during type initialisation, before Register or
        /// WallGrille can read it.
        /// </summary>
        private static readonly Color SpeakerWhite = new Color(0.86f, 0.86f, 0.84f);

        // Wall speaker grille: white plate with a darkened seam ring near the
        // edge and small dark driver openings laid out on concentric rings.
        private static Texture2D wallGrille;
        private static Texture2D WallGrille(string name)
        {
            const int s = 256;
            var t = TextureFactory.NewTex(s, s, name, false);
            var px = new Color32[s * s];
            Color basePlate = new Color(0.06f, 0.06f, 0.065f);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // The coordinates are centred, so r is the distance from the plate centre in
                    // texture widths; corners reach about 0.707.
                    float dx = (x + 0.5f) / s - 0.5f, dy = (y + 0.5f) / s - 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = SpeakerWhite;
                    if (Mathf.Abs(r - 0.47f) < 0.008f) c *= 0.82f;          // inner seam
                    else if (Mathf.Abs(r - 0.47f) < 0.014f) c *= 0.93f;     // seam margin
                    // nearest driver centre on a ring geometry
                    int lx = Mathf.RoundToInt(r / 0.068f);
                    // Ring indices run from 0, a single centre hole, to 6 at radius 0.408. Texels
                    // with r of 0.442 or more round past 6 and get no openings, which leaves the
                    // seam at 0.47 clear.
                    if (lx <= 6)
                    {
                        float cr = lx * 0.068f * 1f;
                        float rr;
                        if (lx == 0)
                        {
                            // The centre hole sits at the origin, so the distance to it is r
                            // itself.
                            rr = r;
                        }
                        else
                        {
                            // The value named rings is the hole count on this ring, taken as
                            // circumference over pitch. Ring 1 at 0.068 gives 0.427 / 0.0646 ≈
                            // 6.6, rounded to 7, ring 2 gives 13 and ring 6 gives 40.
                            int rings = Mathf.Max(6, Mathf.RoundToInt(
                                2f * Mathf.PI * cr / 0.0646f));      // 64.6mm pitch
                            // The texel's angle is snapped to the nearest multiple of 2π/rings,
                            // which is that hole's centre. Atan2's range of -π to π is fine here
                            // because Cos and Sin repeat every 2π.
                            float ang = Mathf.Round(
                                Mathf.Atan2(dy, dx) / (2f * Mathf.PI) * rings) / rings * 2f * Mathf.PI;
                            float ddx = Mathf.Cos(ang) * cr - dx;
                            float ddy = Mathf.Sin(ang) * cr - dy;
                            rr = Mathf.Sqrt(ddx * ddx + ddy * ddy);
                        }
                        // dark driver opening with a soft rim
                        if (rr < 0.017f) { c = basePlate; }
                        else if (rr < 0.022f) { c = Color.Lerp(basePlate, c, 0.6f); }
                    }
                    px[y * s + x] = TextureFactory.ToC32(c);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // ---- oak ------------------------------------------------------------

        private static Texture2D floor;
        private static Texture2D OakFloor(string name)
        {
            // Plank floor on a 6 m repeat: boards of random length with
            // staggered joints; every length divides the repeat evenly, so
            // the texture tiles.
            float[] lengths = { 1.0f, 1.5f, 2.0f, 3.0f };
            const int s = 2048;
            var t = TextureFactory.NewTex(s, s, name, false);
            var px = new Color32[s * s];
            Color oak = new Color(0.60f, 0.40f, 0.22f);  // muted bleached oak
            // Boards are 0.12 m wide across the 6 m repeat, which gives 50 strips of about 41
            // texels each on the 2048 texture.
            int boards = Mathf.RoundToInt(6.0f / 0.12f);
            TexBake.Rows(s, y =>
            {
                float v01 = (y + 0.5f) / s, v = v01 * 6.0f;
                for (int x = 0; x < s; x++)
                {
                    float u01 = (x + 0.5f) / s, u = u01 * 6.0f;
                    int board = Mathf.Min(boards - 1, Mathf.FloorToInt(u / 0.12f));
                    // Hash picks one of the four lengths per board, and the Min keeps an index of
                    // 4 from running past the array.
                    float len = lengths[Mathf.Min(3, Mathf.FloorToInt(TextureFactory.Hash(board, 0, 901) * 4))];
                    // Shifting v by up to one length staggers the joints between neighbouring
                    // boards.
                    float off = TextureFactory.Hash(board, 1, 902) * len;
                    float a = (v + off) / len;
                    // The modulo by pieces per repeat makes the piece index wrap with the texture.
                    // With len 2.0 and off 0.7, v of 5.5 gives a of 3.1 and seg 3 % 3 = 0, the
                    // same piece that v of 0 lands in (a = 0.35), so tone and staining match
                    // across the tiling seam.
                    int seg = Mathf.FloorToInt(a) % Mathf.RoundToInt(6.0f / len);
                    float along = a - Mathf.Floor(a);
                    float tone = 1f + (TextureFactory.Hash(board, seg, 903) - 0.5f) * 0.22f;   // per-piece tone
                    // coarse figure + per-plank moisture staining (a soft
                    // low-frequency cloud per strip), with only fine close-up
                    // breakup
                    float acrossB = u - board * 0.12f;
                    // Both noise seeds mix in board and seg, so each piece gets its own stain
                    // pattern and the staining changes at every joint.
                    float moist = (TextureFactory.Noise(acrossB / 0.12f, v01, 3, 24, 904 + board * 7 + seg) - 0.5f) * 0.7f
                                + (TextureFactory.Noise(acrossB / 0.12f, v01, 9, 60, 907 + board * 5 + seg) - 0.5f) * 0.3f;
                    // The integer division y / 2 repeats each grain value over two rows.
                    float fine = (TextureFactory.Hash(x, y / 2, 905) - 0.5f);
                    Color c = oak * (tone + moist * 0.28f + fine * 0.04f);
                    // Seams are 0.004 m wide, about 1.4 texels, on each board's left edge and at
                    // the start of each piece, and are darkened to 45 percent.
                    if (acrossB < 0.004f || (along * len) < 0.004f) c *= 0.45f;           // board seams
                    c *= 1f + (TextureFactory.Fbm(u01, v01, 4, 4, 3, 906) - 0.5f) * 0.12f; // faint figure shading
                    px[y * s + x] = TextureFactory.ToC32(c);
                }
            });
            t.SetPixels32(px);
            // Mipmaps are built but the data stays readable for the Compress call; the final Apply
            // uploads without rebuilding mipmaps and releases the CPU copy.
            t.Apply(true, false);
            t.Compress(true);   // high-quality compression
            t.Apply(false, true);
            return t;
        }

        // ---- plaster -------------------------------------------------------

        private static Texture2D wall;
        private static Texture2D Plaster(string name)
        {
            // Taller than wide: fine finish grain and a graze at the floor.
            const int w = 256, h = 512;
            var t = TextureFactory.NewTex(w, h, name, false);
            var px = new Color32[w * h];
            Color paint = new Color(0.86f, 0.87f, 0.86f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    Color c = paint * (1.0f
                        + (TextureFactory.Fbm(u, v, 4, 8, 3, 911) - 0.5f) * 0.04f
                        + (TextureFactory.Hash(x, y, 912) - 0.5f) * 0.012f);
                    // With 512 rows, v < 0.01 holds for rows 0 to 4, which are darkened by 10
                    // percent.
                    if (v < 0.01f) c *= 0.9f;       // floor graze
                    px[y * w + x] = TextureFactory.ToC32(c);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // ---- grille ---------------------------------------------------------

        private static Texture2D grille;
        private static Texture2D Grille(string name)
        {
            // Perforated dark metal on an 8-texel pitch, each hole with a faint rim.
            const int s = 256;
            var t = TextureFactory.NewTex(s, s, name, false);
            var px = new Color32[s * s];
            float pitch = 8f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Taking the position modulo the 8-texel pitch and centring it gives cx and cy
                    // from -0.4375 to 0.4375. Because 256 is exactly 32 pitches, the holes line up
                    // across the texture edges.
                    float cx = ((x + 0.5f) % pitch) / pitch - 0.5f;
                    float cy = ((y + 0.5f) % pitch) / pitch - 0.5f;
                    float r = Mathf.Sqrt(cx * cx + cy * cy);
                    Color basePlate = new Color(0.09f, 0.09f, 0.10f);
                    Color c = basePlate;
                    // Radii are in pitch units, so the perforation below 0.30 is 2.4 texels wide
                    // and the rim out to 0.36 is about 2.9.
                    if (r < 0.30f) c = new Color(0.015f, 0.015f, 0.018f);  // perforation
                    else if (r < 0.36f) c = new Color(0.14f, 0.14f, 0.15f); // wire rim glint
                    px[y * s + x] = TextureFactory.ToC32(c);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // ---- exit face ------------------------------------------------------

        private static Texture2D exit;
        /// <summary>
        /// Each string has 35 characters, seven rows of five with the top row first, and is indexed
        /// as row * 5 + col.
        /// </summary>
        private static readonly string[] Letters =
        {
            // 5x7 monochrome block font: E X I T
            "11111" + "10000" + "10000" + "11110" + "10000" + "10000" + "11111",
            "10001" + "10001" + "01010" + "00100" + "01010" + "10001" + "10001",
            "11111" + "00100" + "00100" + "00100" + "00100" + "00100" + "11111",
            "11111" + "00100" + "00100" + "00100" + "00100" + "00100" + "00100"
        };

        private static Texture2D ExitFace(string name)
        {
            const int w = 256, h = 96;
            var t = TextureFactory.NewTex(w, h, name, false);
            var px = new Color32[w * h];
            Color fill = new Color(0.08f, 0.50f, 0.22f);
            Color glyph = new Color(0.85f, 1f, 0.88f);
            float textW = 0.75f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    Color c = fill;
                    // The dark border is about 5 texels on each side: 0.02 of 256 horizontally and
                    // 0.05 of 96 vertically.
                    if (u < 0.02f || u > 0.98f || v < 0.05f || v > 0.95f)
                        c = new Color(0.05f, 0.08f, 0.06f);
                    // The text block is 0.75 wide and centred, so it starts at u 0.125. ty counts
                    // down from v 0.81 because texture row 0 is the bottom, which draws glyph row
                    // 0 at the top; the letters span v 0.19 to 0.81.
                    float tx = u - (0.5f - textW / 2), ty = (0.81f - v);
                    if (tx >= 0f && tx < textW && ty >= 0f && ty < 0.62f)
                    {
                        // letters 0.15 wide on a 0.2 pitch
                        int li = Mathf.FloorToInt(tx / 0.20f);
                        // Four letters 0.15 wide on a 0.2 pitch end at 0.6 + 0.15 = 0.75, which is
                        // exactly textW.
                        float lx = tx - li * 0.20f;
                        if (li < 4 && lx < 0.15f)
                        {
                            // At u 0.2, tx is 0.075, giving letter 0 and col floor(2.5) = 2; with
                            // v 0.78, ty is 0.03 and row is 0, whose middle bit is set, so the
                            // texel is lit. At u 0.5, lx is 0.175, which falls in the gap between
                            // letters.
                            int col = Mathf.Clamp(Mathf.FloorToInt(lx / 0.15f * 5), 0, 4);
                            int row = Mathf.Clamp(Mathf.FloorToInt(ty / 0.62f * 7), 0, 6);
                            if (Letters[li][row * 5 + col] == '1') c = glyph;
                        }
                    }
                    px[y * w + x] = TextureFactory.ToC32(c);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }
    }
}
