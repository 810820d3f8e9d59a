/*
 * Builds pixel-art textures procedurally for four biome sets (dark, office, concrete, tile), plus
 * a single yellow baseboard texture. Each set has a wall, floor, ceiling, lit panel, dead panel
 * and trim. Each public property bakes its texture the first time it is read, through
 * TexBake.Bake, and keeps it in a static field. Bake gets a name, a size and a per-pixel callback
 * taking (x, y, u, v). The callbacks layer TextureFactory Hash, Noise and Fbm calls with fixed
 * seed constants over a base colour. All eight panel textures share PanelPixel, which varies by
 * style, diffuser colour, frame colour and a dead flag.
 */
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Procedural pixel-art textures for the biomes: yellow wallpaper, damp carpet,
/// stippled ceilings, blue-grey carpet tiles, concrete rooms and a white tile grid.
/// Pure per-pixel functions -> generated once, cached by TexBake.
/// </summary>
internal static class BiomeTextureGen
{
    /// <summary>
    /// Cache slots for the lazy properties: each stays null until its property is first read, then
    /// holds the baked texture, and later reads return it without baking again.
    /// </summary>
    private static Texture2D l0Trim;
    private static Texture2D darkWallpaper, darkCarpet, darkCeiling, darkPanel, darkPanelDead, darkTrim;
    private static Texture2D offWall, offCarpetTile, offCeiling, offPanel, offPanelDead, offTrim;
    private static Texture2D conWall, conFloor, conCeiling, conPanel, conPanelDead, conTrim;
    private static Texture2D tilWall, tilFloor, tilCeiling, tilPanel, tilPanelDead, tilTrim;

    /// <summary>Yellow baseboard with bumpy rows and a darker lower edge.</summary>
    public static Texture2D L0Trim => l0Trim ?? (l0Trim = TexBake.Bake("BR_l0_trim", 256, 256, L0TrimPixel));

    // ------------------------------------------------------------ dark set

    /// <summary>Warm yellow-tan wallpaper, tiny print grain, ceiling/floor humidity stains.</summary>
    public static Texture2D DarkWallpaper => darkWallpaper ?? (darkWallpaper = TexBake.Bake("BR_dark_wallpaper", 512, 768, DarkWallpaperPixel));

    /// <summary>Mustard carpet with damp patches.</summary>
    public static Texture2D DarkCarpet => darkCarpet ?? (darkCarpet = TexBake.Bake("BR_dark_carpet", 512, 512, DarkCarpetPixel));

    /// <summary>Off-white stippled ceiling panels, corner browning, one dark panel.</summary>
    public static Texture2D DarkCeiling => darkCeiling ?? (darkCeiling = TexBake.Bake("BR_dark_ceiling", 512, 512, DarkCeilingPixel));

    /// <summary>Cream prismatic diffuser in a brown-yellow metal frame.</summary>
    public static Texture2D DarkPanel => darkPanel ?? (darkPanel = Panel("BR_dark_panel", PanelStyle.Prismatic, new Color(1f, 0.92f, 0.7f), new Color(0.5f, 0.44f, 0.33f), false));
    /// <summary>The same panel switched off - brownish and cold.</summary>
    public static Texture2D DarkPanelDead => darkPanelDead ?? (darkPanelDead = Panel("BR_dark_panel_dead", PanelStyle.Prismatic, new Color(0.78f, 0.72f, 0.56f), new Color(0.42f, 0.38f, 0.3f), true));
    /// <summary>Tan scuffed baseboard.</summary>
    public static Texture2D DarkTrim => darkTrim ?? (darkTrim = TexBake.Bake("BR_dark_trim", 256, 256, DarkTrimPixel));

    // ------------------------------------------------------------ office set

    /// <summary>Painted drywall with a straight horizontal rail line.</summary>
    public static Texture2D OffWall => offWall ?? (offWall = TexBake.Bake("BR_off_wall", 512, 768, OffWallPixel));
    /// <summary>Blue-grey tufted carpet tile with faint wear patches.</summary>
    public static Texture2D OffCarpetTile => offCarpetTile ?? (offCarpetTile = TexBake.Bake("BR_off_carpettile", 512, 512, OffCarpetTilePixel));
    /// <summary>Crisp white square ceiling tile.</summary>
    public static Texture2D OffCeiling => offCeiling ?? (offCeiling = TexBake.Bake("BR_off_ceiling", 512, 512, OffCeilingPixel));
    /// <summary>Louvred fluorescent diffuser, near-white.</summary>
    public static Texture2D OffPanel => offPanel ?? (offPanel = Panel("BR_off_panel", PanelStyle.Louvre, new Color(0.93f, 0.97f, 1f), new Color(0.8f, 0.82f, 0.84f), false));
    /// <summary>Dead louvred panel in slate grey.</summary>
    public static Texture2D OffPanelDead => offPanelDead ?? (offPanelDead = Panel("BR_off_panel_dead", PanelStyle.Louvre, new Color(0.74f, 0.77f, 0.78f), new Color(0.6f, 0.62f, 0.63f), true));
    /// <summary>Brushed-steel baseboard.</summary>
    public static Texture2D OffTrim => offTrim ?? (offTrim = TexBake.Bake("BR_off_trim", 256, 256, OffTrimPixel));

    // ------------------------------------------------------------ concrete set

    /// <summary>Concrete wall with pour seams, lime scale and tie-wire scars.</summary>
    public static Texture2D ConWall => conWall ?? (conWall = TexBake.Bake("BR_con_wall", 512, 768, ConWallPixel));
    /// <summary>Concrete floor slabs divided by dark caulk lines.</summary>
    public static Texture2D ConFloor => conFloor ?? (conFloor = TexBake.Bake("BR_con_floor", 512, 512, ConFloorPixel));
    /// <summary>Bare ribbed concrete ceiling.</summary>
    public static Texture2D ConCeiling => conCeiling ?? (conCeiling = TexBake.Bake("BR_con_ceiling", 512, 512, ConCeilingPixel));
    /// <summary>Warm cream fluorescent diffuser behind a steel cage.</summary>
    public static Texture2D ConPanel => conPanel ?? (conPanel = Panel("BR_con_panel", PanelStyle.Cage, new Color(0.98f, 0.95f, 0.84f), new Color(0.28f, 0.28f, 0.27f), false));
    /// <summary>Dead diffuser: flat, dim and cold.</summary>
    public static Texture2D ConPanelDead => conPanelDead ?? (conPanelDead = Panel("BR_con_panel_dead", PanelStyle.Cage, new Color(0.4f, 0.39f, 0.34f), new Color(0.26f, 0.26f, 0.25f), true));
    /// <summary>Mustard clay tile baseboard.</summary>
    public static Texture2D ConTrim => conTrim ?? (conTrim = TexBake.Bake("BR_con_trim", 256, 256, ConTrimPixel));

    // ------------------------------------------------------------ tile set

    /// <summary>Tile grid wall: 13x22 sheets separated by grout.</summary>
    public static Texture2D TilWall => tilWall ?? (tilWall = TexBake.Bake("BR_til_wall", 512, 768, TilWallPixel));
    /// <summary>Square tile flooring on a perfect grid.</summary>
    public static Texture2D TilFloor => tilFloor ?? (tilFloor = TexBake.Bake("BR_til_floor", 512, 512, TilFloorPixel));
    /// <summary>Off-white ceiling tile with fine channels.</summary>
    public static Texture2D TilCeiling => tilCeiling ?? (tilCeiling = TexBake.Bake("BR_til_ceiling", 512, 512, TilCeilingPixel));
    /// <summary>Egg-crate white light diffuser.</summary>
    public static Texture2D TilPanel => tilPanel ?? (tilPanel = Panel("BR_til_panel", PanelStyle.Dotted, new Color(0.96f, 0.98f, 0.97f), new Color(0.86f, 0.87f, 0.87f), false));
    /// <summary>Dead panel: flat grey plastic.</summary>
    public static Texture2D TilPanelDead => tilPanelDead ?? (tilPanelDead = Panel("BR_til_panel_dead", PanelStyle.Dotted, new Color(0.76f, 0.78f, 0.77f), new Color(0.66f, 0.67f, 0.67f), true));
    /// <summary>Dark baseboard with thin seams.</summary>
    public static Texture2D TilTrim => tilTrim ?? (tilTrim = TexBake.Bake("BR_til_trim", 256, 256, TilTrimPixel));

    // =================================================================== pixels

    private static Color L0TrimPixel(int x, int y, float u, float v)
    {
        // The two signals are centred on zero by subtracting 0.5, so the base colour stays at
        // average brightness and the rows and grain only push it up or down.
        Color c = new Color(0.80f, 0.72f, 0.46f);
        float rows = TextureFactory.Fbm(u, v, 2, 16, 3, 201) - 0.5f;
        float grain = TextureFactory.Noise(u, v, 2, 64, 203) - 0.5f;
        c = TexBake.Scale(c, 1f + rows * 0.14f + grain * 0.06f);
        // The band v < 0.06 is darkened to 90% and a thin strip between 0.92 and 0.94 is
        // brightened by 5%, giving the trim a shaded lower edge and a small lip highlight.
        if (v < 0.06f) c = TexBake.Scale(c, 0.9f);
        if (v > 0.92f && v < 0.94f) c = TexBake.Scale(c, 1.05f);
        return c;
    }

    private static Color DarkWallpaperPixel(int x, int y, float u, float v)
    {
        // The steps run in order and each one scales or mixes the result of the step before: print
        // pattern, grain, stains, tidemark, joints, mould, edge shading, then per-pixel hash
        // jitter.
        Color paper = new Color(0.66f, 0.61f, 0.42f);
        // sheet lines every 64px with a soft diamond print between them
        int sheet = x % 64;
        // Dark sheet lines are three pixels wide: columns 0 and 1 and column 63 of every 64-pixel
        // strip.
        if (sheet < 2 || sheet == 63) paper = TexBake.Scale(paper, 0.92f);
        int pt = y % 64;
        // Every other 64-pixel row of the pattern is shifted by 32 pixels, so the diamonds sit in
        // a staggered half-drop layout instead of a square grid.
        int ox = (y / 64 & 1) * 32;
        int dx = (x + ox) % 64 - 32;
        int dy = pt - 32;
        // Marks pixels whose Manhattan distance from the cell centre is within 1.3 of 17, which
        // draws a diamond outline. Example: x = 49, y = 32 gives ox = 0, dx = 17, dy = 0, so the
        // sum is 17 and the pixel is dimmed.
        if (Mathf.Abs(Mathf.Abs(dx) + Mathf.Abs(dy) - 17) < 1.3f) paper = TexBake.Scale(paper, 0.965f);
        // fine noise and print fibres
        float smear = TextureFactory.Noise(u, v, 256, 384, 11) - 0.5f;
        // Fibre is weighted 0.22 and smear 0.08, so the low-frequency fibre variation shapes the
        // paper more strongly than the fine noise.
        float fibre = TextureFactory.Fbm(u, v, 4, 3, 4, 23) - 0.5f;
        paper = TexBake.Scale(paper, 1f + smear * 0.08f + fibre * 0.22f);

        // Falls linearly from 1 at v = 0 to 0 at v = 0.34; for example, v = 0.17 gives 0.5.
        // nearFloor rises from 0 at v = 0.8 to 1 at v = 1; for example, v = 0.9 gives 0.5.
        float nearCeil = Mathf.Clamp01(1f - v / 0.34f);
        float nearFloor = Mathf.Clamp01((v - 0.80f) / 0.20f);
        // The stain field combines noise with the two edge ramps and is offset by 0.66, so it is
        // positive mostly near the top and bottom of the wall.
        float ch = TextureFactory.Fbm(u, v, 8, 6, 5, 47) * 0.9f + nearCeil * 0.85f + nearFloor * 0.30f - 0.66f;
        // Multiplying ch by 4 makes the stain reach full strength once ch is 0.25. The 0.7 factor
        // caps the blend towards brown at 70%.
        paper = TexBake.Mix(paper, new Color(0.46f, 0.34f, 0.17f), Mathf.Clamp01(ch * 4f) * 0.7f);
        // Where ch is close to zero, which is the border the stain starts at, the pixel is
        // darkened, leaving a line around each stain.
        if (Mathf.Abs(ch) < 0.014f) paper = TexBake.Scale(paper, 0.8f);   // water tidemark

        // the plasterboard section joint every 128px
        int jx = Mathf.Min(x % 128, 128 - x % 128);
        // jx is the distance to the nearest multiple of 128, so x = 127 gives min(127, 1) = 1 and
        // falls in the dark line, while x = 5 falls in the 2–6 band where noise decides whether
        // pale filler shows.
        if (jx < 2) paper = TexBake.Scale(paper, 0.55f);
        else if (jx < 7 && TextureFactory.Fbm(u, v, 8, 24, 3, 311) > 0.58f) paper = TexBake.Mix(paper, new Color(0.80f, 0.78f, 0.72f), 0.85f);

        // faint dark mold creeping along the ceiling joint
        float ceilBand = Mathf.Clamp01(1f - v / 0.22f);
        // ceilBand runs from 1 at v = 0 to 0 at v = 0.22. It both limits mould to that band and
        // adds up to 0.25 to the noise, so mould becomes more likely nearer v = 0.
        if (ceilBand > 0f && TextureFactory.Fbm(u, v, 40, 24, 3, 101) + ceilBand * 0.25f > 0.80f)
            paper = TexBake.Mix(paper, new Color(0.20f, 0.23f, 0.15f), 0.75f);

        // baseboard join and a scrim of darkness at the very top edge
        if (v > 0.94f) paper = TexBake.Scale(paper, Mathf.Lerp(1f, 0.86f, (v - 0.94f) / 0.06f));
        // The order matters: this darkening and the final hash jitter run after all stains, so
        // they apply to the stained colour as well.
        if (v < 0.035f) paper = TexBake.Scale(paper, 0.7f);
        paper = TexBake.Scale(paper, 0.97f + TextureFactory.Hash(x, y, 9) * 0.06f);
        return paper;
    }

    private static Color DarkCarpetPixel(int x, int y, float u, float v)
    {
        // Three scales of variation: fleck is per pixel, tufts is fine noise and wear is a broad
        // fractal, each centred on zero before weighting.
        float fleck = TextureFactory.Hash(x, y, 5) - 0.5f;
        float tufts = TextureFactory.Noise(u, v, 128, 128, 9) - 0.5f;
        float wear = TextureFactory.Fbm(u, v, 6, 6, 4, 17) - 0.5f;
        Color carpet = new Color(0.36f, 0.31f, 0.2f);
        carpet = TexBake.Scale(carpet, 1f + fleck * 0.18f + tufts * 0.12f + wear * 0.16f);

        // wet patches with a lighter rim
        float patch = TextureFactory.Fbm(u, v, 3, 3, 5, 71);
        // The damp weight ramps from 0 at patch 0.52 to 1 at patch 0.72. SmoothStep softens both
        // ends of that ramp, so patch edges fade instead of cutting off.
        float dampOn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((patch - 0.52f) * 5f));
        carpet = TexBake.Mix(carpet, new Color(0.17f, 0.14f, 0.09f), dampOn * 0.85f);
        // The lighter rim sits where patch is within 0.012 of the 0.52 threshold, which is where
        // the damp blend begins.
        if (Mathf.Abs(patch - 0.52f) < 0.012f) carpet = TexBake.Mix(carpet, new Color(0.50f, 0.42f, 0.27f), 0.6f);

        // occasional dark specks in the pile
        if (TextureFactory.Hash(x / 2, y / 2, 61) > 0.985f) carpet = TexBake.Scale(carpet, 0.55f);
        // flattish pile grain
        carpet = TexBake.Scale(carpet, 1f + (TextureFactory.Noise(u, v, 96, 96, 77) - 0.5f) * 0.10f);
        return carpet;
    }

    private static Color DarkCeilingPixel(int x, int y, float u, float v)
    {
        // Panels are numbered row by row: panel = x/256 + 2*(y/256), so (0,0) is 0, (256,0) is 1,
        // (0,256) is 2 and (256,256) is 3.
        const int tile = 256;                                  // four 256px panels per 512 texture
        int lx = x % tile, ly = y % tile;
        int panel = x / tile + 2 * (y / tile);
        // edge is the distance in pixels to the nearest side of the current panel. It drives the
        // frame, the browned rim and the vignette below.
        int edge = Mathf.Min(Mathf.Min(lx, tile - 1 - lx), Mathf.Min(ly, tile - 1 - ly));
        if (edge < 3) return new Color(0.44f, 0.41f, 0.34f);   // the recessed frame
        // Panel 3 returns early, so none of the stipple, speckle or stain steps below apply to it.
        if (panel == 3)                                        // the dark panel
        {
            float stipple = TextureFactory.Fbm(u, v, 16, 16, 3, 131);
            // The blend weight is (stipple - 0.5) * 4; for example, stipple 0.6 gives 0.4 towards
            // the lighter colour, so most of the panel stays near black.
            return TexBake.Mix(new Color(0.07f, 0.065f, 0.055f), new Color(0.36f, 0.33f, 0.25f), (stipple - 0.5f) * 4f);
        }

        Color stipple2 = new Color(0.76f, 0.71f, 0.56f);       // warm off-white acoustic stipple
        // Hashing only the panel index gives every pixel of a panel the same brightness offset, so
        // the four panels differ slightly in tone.
        stipple2 = TexBake.Scale(stipple2, 0.93f + (TextureFactory.Hash(panel, 0, 53) - 0.5f) * 0.12f);
        // fy and fz map the local pixel centre to the range -1..1. Half their squared sum is 0 at
        // the panel centre and 1 at its corners, so the scale runs from 0.90 up to 1.0.
        float fy = (lx + 0.5f) / tile * 2f - 1f, fz = (ly + 0.5f) / tile * 2f - 1f;
        stipple2 = TexBake.Scale(stipple2, 0.90f + 0.10f * ((fy * fy + fz * fz) * 0.5f));   // brighter toward the panel edges
        if (edge < 6) stipple2 = TexBake.Scale(stipple2, 0.90f);                            // edges brown off
        if (TextureFactory.Hash(x, y, 3) > 0.985f) stipple2 = TexBake.Scale(stipple2, 0.7f); // loose texture speck
        stipple2 = TexBake.Scale(stipple2, 1f + (TextureFactory.Noise(u, v, 64, 64, 13) - 0.5f) * 0.06f);

        // panel 1: water stain with a tidemark ring; panel 0: streaked staining
        Color stain = new Color(0.56f, 0.44f, 0.24f);
        if (panel == 1)
        {
            // Centre of the stain in local panel pixels. The distance is divided by 84.48 so that
            // r = 1 marks the stain radius, and the added noise makes the outline wobble.
            float px = lx - 140.8f, pyy = ly - 115.2f;
            float r = Mathf.Sqrt(px * px + pyy * pyy) / 84.48f + TextureFactory.Fbm(u, v, 8, 8, 3, 29) * 0.35f;
            // Inside the ring the stain fades from 30% at the centre to nothing at r = 1; the ring
            // itself, |r - 1| < 0.035, is mixed at a stronger 60%.
            if (r < 1f) stipple2 = TexBake.Mix(stipple2, stain, 0.3f * (1f - r));
            if (Mathf.Abs(r - 1f) < 0.035f) stipple2 = TexBake.Mix(stipple2, stain, 0.6f);
        }
        else if (panel == 0 && ly < 120 && TextureFactory.Noise(u, v, 40, 4, 37) > 0.45f)
            stipple2 = TexBake.Mix(stipple2, stain, 0.5f);
        return stipple2;
    }

    private static Color DarkTrimPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.50f, 0.42f, 0.24f);
        // Fbm is centred and scaled by 0.25, giving a brightness swing of about ±12% around the
        // tan base.
        c = TexBake.Scale(c, 1f + (TextureFactory.Fbm(u, v, 2, 12, 3, 171) - 0.5f) * 0.25f);
        float rubs = TextureFactory.Fbm(u, v, 4, 4, 3, 173);
        // The blend weight (rubs - 0.5) * 2.4 is negative wherever rubs is below 0.5, so only the
        // higher half of the noise pulls towards the dark scuff colour.
        c = TexBake.Mix(c, new Color(0.26f, 0.18f, 0.10f), (rubs - 0.5f) * 2.4f);
        // Pixels where this noise exceeds 0.8 are mixed 80% towards a light colour, turning those
        // spots into pale chips.
        if (TextureFactory.Noise(u, v, 8, 8, 177) > 0.8f) c = TexBake.Mix(c, new Color(0.60f, 0.50f, 0.34f), 0.8f);
        return c;
    }

    // ------------------------------------------------------------ office pixels

    private static Color OffWallPixel(int x, int y, float u, float v)
    {
        Color paint = new Color(0.74f, 0.72f, 0.66f);
        // Noise sampled with 16 against 160 makes the variation far more frequent along v than
        // along u, so it runs in horizontal bands. Its weight is only 5%, so the wall stays flat.
        float band = TextureFactory.Noise(u, v, 16, 160, 5) - 0.5f;
        float grain = TextureFactory.Hash(x, y, 7) - 0.5f;
        paint = TexBake.Scale(paint, 1f + band * 0.05f + grain * 0.02f);
        paint = TexBake.Scale(paint, 1f + (TextureFactory.Fbm(u, v, 2, 2, 3, 19) - 0.5f) * 0.05f);
        // Darker blotches are allowed only where v < 0.3, which keeps the marks to that end of the
        // wall.
        if (v < 0.3f && TextureFactory.Noise(u, v, 48, 40, 53) > 0.8f) paint = TexBake.Scale(paint, 0.86f);
        // The rail is a dark strip centred at v = 0.62, with a thinner bright strip just beyond it
        // at 0.628, which makes the line read as a moulding.
        if (Mathf.Abs(v - 0.62f) < 0.0035f) paint = TexBake.Scale(paint, 0.92f);  // perfectly straight chair-rail
        if (Mathf.Abs(v - 0.628f) < 0.002f) paint = TexBake.Scale(paint, 1.03f);
        // Over the last 5.6% of v the paint dims linearly from full brightness to 92%.
        if (v > 0.944f) paint = TexBake.Scale(paint, Mathf.Lerp(1f, 0.92f, (v - 0.944f) / 0.056f));    // coving join
        if (v < 0.03f) paint = TexBake.Scale(paint, 0.8f);
        return paint;
    }

    private static Color OffCarpetTilePixel(int x, int y, float u, float v)
    {
        // Splitting u and v into four cells gives 4x4 tiles. cx and cy identify the tile, and lu
        // and lv are the position inside it, from 0 to 1.
        float cellsXf = u * 4f, cellsYf = v * 4f;
        int cx = (int)Mathf.Floor(cellsXf), cy = (int)Mathf.Floor(cellsYf);   // 4x4 tiles per 512px texture
        float lu = TexBake.Frac(cellsXf), lv = TexBake.Frac(cellsYf);
        // Tiles alternate in a checkerboard. Stretching the noise along v on one colour and along
        // u on the other turns the weave direction by 90 degrees from tile to tile, like
        // quarter-turned carpet tiles.
        bool warp = ((cx + cy) & 1) == 1;
        float weave = warp ? TextureFactory.Noise(lu, lv, 4, 96, 81) : TextureFactory.Noise(lu, lv, 96, 4, 83);
        float grain = TextureFactory.Hash(x, y, 91) - 0.5f;
        Color carpet = new Color(0.36f, 0.41f, 0.47f);                        // steel blue
        // The hash of the tile index gives each tile its own small brightness offset on top of the
        // weave and per-pixel grain.
        carpet = TexBake.Scale(carpet, 1f + (TextureFactory.Hash(cx, cy, 23) - 0.5f) * 0.08f
                                         + (weave - 0.5f) * 0.22f + grain * 0.10f);

        // The edge distance is in tile units. Multiplying by 128, the pixel size of one tile in a
        // 512 texture, turns it into pixels, so the seam strip is about 1.6 pixels wide.
        float edge = Mathf.Min(Mathf.Min(lu, 1f - lu), Mathf.Min(lv, 1f - lv)) * 128f;
        if (edge < 1.6f) carpet = TexBake.Scale(carpet, 0.6f);                // seam shadow strip

        // worn patch on about half of the tiles
        if (TextureFactory.Hash(cx, cy, 29) > 0.5f)
        {
            // The wear centre is placed between 0.2 and 0.8 of the tile on each axis, which keeps
            // the roughly 0.14-radius patch mostly inside its tile.
            float ox = TextureFactory.Hash(cx, cy, 31) * 0.6f + 0.2f, oy = TextureFactory.Hash(cx, cy, 37) * 0.6f + 0.2f;
            float cr = Mathf.Sqrt((lu - ox) * (lu - ox) + (lv - oy) * (lv - oy)) / 0.14f;
            float jitter = (TextureFactory.Noise(lu, lv, 6, 6, 41) - 0.5f) * 0.6f;
            // cr is the distance scaled so that 1 is the nominal radius. Noise jitter of ±0.3
            // roughens the outline, and worn falls from 1 at the centre to 0 at the edge.
            float worn = Mathf.Clamp01(1f - (cr + jitter));
            carpet = TexBake.Mix(carpet, new Color(0.30f, 0.29f, 0.25f), worn * 0.6f);
        }
        return carpet;
    }

    private static Color OffCeilingPixel(int x, int y, float u, float v)
    {
        // The layout matches the dark ceiling: 256-pixel tiles, a 3-pixel channel and a darker rim
        // inside 6 pixels, but with cooler colours and no stains.
        int lx = x % 256, ly = y % 256;
        int edge = Mathf.Min(Mathf.Min(lx, 255 - lx), Mathf.Min(ly, 255 - ly));
        if (edge < 3) return new Color(0.78f, 0.80f, 0.80f);                  // the recessed grid channel
        Color tileC = new Color(0.96f, 0.97f, 0.97f);
        // The hash input is the tile index, computed inline, so each of the four tiles gets one
        // uniform tint of about ±1.5%.
        tileC = TexBake.Scale(tileC, 0.98f + (TextureFactory.Hash((x / 256) + 2 * (y / 256), 0, 47) - 0.5f) * 0.03f);
        if (edge < 6) tileC = TexBake.Scale(tileC, 0.95f);                    // vignetted rim
        if (TextureFactory.Hash(x, y, 3) > 0.99f) tileC = TexBake.Scale(tileC, 0.85f);
        tileC = TexBake.Scale(tileC, 1f + (TextureFactory.Noise(u, v, 64, 64, 13) - 0.5f) * 0.03f);
        return tileC;
    }

    private static Color OffTrimPixel(int x, int y, float u, float v)
    {
        Color steel = new Color(0.42f, 0.43f, 0.44f);
        // A tiny per-pixel hash and a broad noise, each under 6%, keep the steel close to uniform
        // grey.
        steel = TexBake.Scale(steel, 1f + (TextureFactory.Hash(x, y, 67) - 0.5f) * 0.05f);
        steel = TexBake.Scale(steel, 1f + (TextureFactory.Noise(u, v, 8, 8, 69) - 0.5f) * 0.06f);
        // The band v > 0.9 is brightened and the band v < 0.08 is darkened, so the two opposite
        // edges of the trim read as a lit lip and a shadowed foot.
        if (v > 0.9f) steel = TexBake.Scale(steel, 1.08f);
        if (v < 0.08f) steel = TexBake.Scale(steel, 0.85f);
        return steel;
    }

    // ------------------------------------------------------------ concrete pixels

    private static Color ConWallPixel(int x, int y, float u, float v)
    {
        Color concrete = new Color(0.52f, 0.50f, 0.47f);
        // speckle and cloudy variation, darker streaks lower on the wall
        concrete = TexBake.Scale(concrete, 0.94f + TextureFactory.Hash(x, y, 71) * 0.1f);
        concrete = TexBake.Scale(concrete, 1f + (TextureFactory.Fbm(u, v, 4, 6, 4, 73) - 0.5f) * 0.2f);
        // Streaks come from noise stretched along v and shifted so that only values above 0.55
        // count. The second factor is 0 for v ≤ 0.3 and 1 for v ≥ 0.8, so the streaks grow
        // stronger with v.
        float frost = Mathf.Clamp01((TextureFactory.Noise(u, v, 24, 2, 79) - 0.55f) * 3f) * Mathf.Clamp01((v - 0.3f) * 2f);
        concrete = TexBake.Scale(concrete, 1f - frost * 0.12f);
        // white lime scale
        float lime = Mathf.Clamp01((TextureFactory.Fbm(u, v, 10, 14, 3, 83) - 0.62f) * 6f);
        concrete = TexBake.Mix(concrete, new Color(0.80f, 0.79f, 0.74f), lime * 0.4f);

        // cx is 0 only when x is a multiple of 128. It is 1 on the columns either side, which get
        // the chamfer highlight, so each seam is a dark line with a bright line on both sides.
        int cx = Mathf.Min(x % 128, 128 - x % 128);   // pour joint every 128px
        if (cx < 1) concrete = TexBake.Scale(concrete, 0.72f);
        else if (cx == 1) concrete = TexBake.Scale(concrete, 1.06f);  // chamfer highlight
        // The horizontal pour line is one pixel high, every 256 rows. Together with the 128-pixel
        // vertical seams this divides the wall into form panels 128 wide and 256 tall.
        if (y % 256 < 1) concrete = TexBake.Scale(concrete, 0.8f);
        // a small tie-wire scar at the centre of each form panel
        int tieDx = x % 128 - 64, tieDy = y % 256 - 128;
        float tie = tieDx * tieDx + tieDy * tieDy;
        // A squared distance under 9 means a radius under 3 pixels, which becomes the dark core; 9
        // to 15 forms a thin, lightly darkened ring around it.
        if (tie < 9f) concrete = TexBake.Scale(concrete, 0.35f);
        else if (tie < 16f) concrete = TexBake.Scale(concrete, 0.9f);
        return concrete;
    }

    private static Color ConFloorPixel(int x, int y, float u, float v)
    {
        // cx and cy are the distances to the nearest multiple of 256 on each axis, so the caulk
        // lines outline four 256-pixel slabs. Their numbering matches the ceiling panels.
        int cx = Mathf.Min(x % 256, 256 - x % 256), cy = Mathf.Min(y % 256, 256 - y % 256);
        int slab = x / 256 + 2 * (y / 256);
        Color slabC = new Color(0.50f, 0.50f, 0.49f);
        slabC = TexBake.Scale(slabC, 0.97f + (TextureFactory.Hash(slab, 0, 59) - 0.5f) * 0.06f);
        slabC = TexBake.Scale(slabC, 0.93f + TextureFactory.Hash(x, y, 61) * 0.12f);
        slabC = TexBake.Scale(slabC, 1f + (TextureFactory.Fbm(u, v, 6, 6, 4, 63) - 0.5f) * 0.12f);
        if (Mathf.Min(cx, cy) < 2) slabC = TexBake.Scale(slabC, 0.55f);       // dark caulk joint
        // The crack is drawn where the noise passes within 0.0022 of 0.5, which gives thin
        // wandering lines. The Fbm gate hides them on parts of the floor.
        if (Mathf.Abs(TextureFactory.Noise(u, v, 3, 3, 211) - 0.5f) < 0.0022f
            && TextureFactory.Fbm(u, v, 2, 2, 2, 213) > 0.55f)
            slabC = TexBake.Scale(slabC, 0.60f);
        // Damp starts only above 0.66, and the ×8 brings it to full strength at about 0.79, so
        // dark patches are few and have fairly hard edges.
        float damp = Mathf.Clamp01((TextureFactory.Fbm(u, v, 5, 5, 3, 97) - 0.66f) * 8f);
        slabC = TexBake.Mix(slabC, new Color(0.22f, 0.21f, 0.19f), damp * 0.7f);
        return slabC;
    }

    private static Color ConCeilingPixel(int x, int y, float u, float v)
    {
        Color conc = new Color(0.62f, 0.61f, 0.58f);
        // A one-pixel dark row every 64 rows draws the ribs. The noise below is stretched across
        // them, so shading varies along each band.
        if (y % 64 < 1) conc = TexBake.Scale(conc, 0.8f);                     // pour rib
        conc = TexBake.Scale(conc, 1f + (TextureFactory.Noise(u, v, 4, 64, 91) - 0.5f) * 0.12f);
        // Values above 0.6 of the stretched noise darken the concrete by up to 15%, which makes
        // the peeling streaks.
        float peel = Mathf.Clamp01((TextureFactory.Noise(u, v, 40, 3, 93) - 0.6f) * 4f);
        conc = TexBake.Scale(conc, 1f - peel * 0.15f);
        conc = TexBake.Scale(conc, 0.95f + TextureFactory.Hash(x, y, 95) * 0.08f);
        return conc;
    }

    private static Color ConTrimPixel(int x, int y, float u, float v)
    {
        Color tile = new Color(0.78f, 0.66f, 0.18f);                          // mustard clay tile body
        tile = TexBake.Scale(tile, 1f + (TextureFactory.Noise(u, v, 12, 12, 101) - 0.5f) * 0.08f);
        // Hashing x/3 and y/3 makes each missing piece a 3x3 block. It replaces the colour
        // outright instead of scaling it, so the tile tint no longer shows there.
        if (TextureFactory.Hash(x / 3, y / 3, 103) > 0.97f) tile = new Color(0.45f, 0.45f, 0.46f);  // blank missing piece
        // This test runs after the missing-piece check, so a dark blotch can also fall on a
        // missing piece and darken its grey.
        if (TextureFactory.Noise(u, v, 20, 6, 107) > 0.82f) tile = TexBake.Scale(tile, 0.4f);       // dark blotch
        return tile;
    }

    // ------------------------------------------------------------ tile pixels

    /// <summary>Grid of pale sheets separated by grout, shaded darker toward the top.</summary>
    private static Color TilWallPixel(int x, int y, float u, float v)
    {
        // Each sheet is 512/13 ≈ 39.4 pixels wide and 768/22 ≈ 34.9 pixels tall, so the sheets are
        // close to square but not exactly.
        const float tx = 13f, ty = 22f;                        // 13x22 sheets per 512x768 texture
        float fx = u * tx, fy = v * ty;
        int i = (int)Mathf.Floor(fx), j = (int)Mathf.Floor(fy);
        float lu = TexBake.Frac(fx), lv = TexBake.Frac(fy);
        // The distance to the sheet edge is converted to pixels separately on each axis using
        // those sheet sizes. A pixel counts as grout within 2.2 pixels of any edge.
        bool grout = Mathf.Min(Mathf.Min(lu, 1f - lu) * (512f / tx), Mathf.Min(lv, 1f - lv) * (768f / ty)) < 2.2f;
        // Shading weight falls from 1 at v = 0 to 0 at v = 0.45. The fractal noise then varies the
        // blend from 0.5 by up to ±0.4, so the top darkens unevenly.
        float onBcam = Mathf.Clamp01(1f - v / 0.45f);          // shading toward the top
        float photon = TextureFactory.Fbm(u, v, 8, 10, 3, 117) - 0.5f;
        Color c;
        if (grout) c = new Color(0.66f, 0.66f, 0.62f);
        else
        {
            c = new Color(0.91f, 0.90f, 0.86f);
            c = TexBake.Scale(c, 1f + (TextureFactory.Hash(i, j, 113) - 0.5f) * 0.05f);
            // Sheets whose hash exceeds 0.94 get a diagonal crack through the sheet centre along
            // lu - 0.5 = 0.7 * (lv - 0.5). The line is about 0.06 of the sheet wide.
            if (TextureFactory.Hash(i, j, 127) > 0.94f && Mathf.Abs(lu - 0.5f - (lv - 0.5f) * 0.7f) < 0.03f)
                c = TexBake.Scale(c, 0.45f);                   // crack across this sheet
        }
        // This shading runs after the grout and crack choice, so grout lines and cracks darken
        // along with the tiles.
        c = TexBake.Mix(c, new Color(0.5f, 0.48f, 0.42f), onBcam * (0.5f + photon * 0.8f));
        return c;
    }

    private static Color TilFloorPixel(int x, int y, float u, float v)
    {
        // 512 / 20 = 25.6 pixels per tile. Floor and wall tiles both use float tile coordinates,
        // so grout width stays even when tile edges fall between pixels.
        const float tx = 20f, ty = 20f;                        // 25.6px per square tile, perfect grid
        float fx = u * tx, fy = v * ty;
        int i = (int)Mathf.Floor(fx), j = (int)Mathf.Floor(fy);
        float lu = TexBake.Frac(fx), lv = TexBake.Frac(fy);
        // The distance to the nearest tile edge, in tile units, is multiplied by 25.6 to give
        // pixels. Grout is anything closer than 1.6 pixels.
        float grout = Mathf.Min(Mathf.Min(lu, 1f - lu), Mathf.Min(lv, 1f - lv)) * (512f / tx);
        float scuff = TextureFactory.Fbm(u, v, 6, 6, 4, 137) - 0.5f;
        // Grout returns early with its own noise and skips the per-tile tint and chip steps below.
        // The scuff value is shared, so wear patterns continue across grout and tiles.
        if (grout < 1.6f) return TexBake.Scale(new Color(0.42f, 0.41f, 0.38f), 0.9f + TextureFactory.Hash(x, y, 141) * 0.2f + scuff * 0.3f);
        Color t = new Color(0.80f, 0.80f, 0.78f);
        t = TexBake.Scale(t, 1f + (TextureFactory.Hash(i, j, 131) - 0.5f) * 0.08f);
        t = TexBake.Scale(t, 1f + scuff * 0.3f);
        // A tile whose hash exceeds 0.97 gets a dark chip in the region where lu and lv are both
        // below 0.2, the same corner of every affected tile.
        if (TextureFactory.Hash(i, j, 143) > 0.97f && lu < 0.2f && lv < 0.2f) t = TexBake.Scale(t, 0.6f);
        return t;
    }

    private static Color TilCeilingPixel(int x, int y, float u, float v)
    {
        Color t = new Color(0.93f, 0.93f, 0.91f);
        t = TexBake.Scale(t, 0.97f + (TextureFactory.Noise(u, v, 64, 64, 151) - 0.5f) * 0.04f);
        t = TexBake.Scale(t, 0.98f + TextureFactory.Hash(x, y, 153) * 0.04f);
        int lx = x % 256, ly = y % 256;                        // cassettes separated by fine channels
        // Channels are single-pixel lines at local 0 and 255 of each 256-pixel cassette.
        // Neighbouring cassettes put these lines side by side, so each visible channel is two
        // pixels wide.
        if (Mathf.Min(lx, 255 - lx) < 1 || Mathf.Min(ly, 255 - ly) < 1) t = TexBake.Scale(t, 0.92f);
        return t;
    }

    private static Color TilTrimPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.20f, 0.22f, 0.22f);              // dark base
        // thin darker seams, ten across the texture
        float fx = TexBake.Frac(u * 10f);
        if (Mathf.Min(fx, 1f - fx) * 25.6f < 1.2f) c = new Color(0.12f, 0.13f, 0.13f);
        // bright highlight band near the bottom
        if (v > 0.86f && v < 0.90f) c = TexBake.Scale(c, 1.5f);
        c = TexBake.Scale(c, 0.95f + TextureFactory.Hash(x, y, 163) * 0.1f);
        return c;
    }

    // =================================================================== diffuser panel

    private enum PanelStyle { Prismatic, Louvre, Cage, Dotted }

    /// <summary>
    /// Ceiling fluorescent diffuser: prismatic, louvred, caged or egg-crate face inside
    /// a shaded frame; dead versions are dimmed, speckled and cracked.
    /// </summary>
    private static Texture2D Panel(string name, PanelStyle style, Color diffuser, Color frame, bool dead)
    {
        // The lambda captures style, colours and dead flag and ignores u and v, because PanelPixel
        // works only in integer pixel positions on a fixed 128x256 grid.
        return TexBake.Bake(name, 128, 256, (x, y, u, v) => PanelPixel(x, y, style, diffuser, frame, dead));
    }

    private static Color PanelPixel(int x, int y, PanelStyle style, Color diffuser, Color frame, bool dead)
    {
        // frameEdge is the distance to the nearest side of the 128x256 panel. The outer 6 pixels
        // are frame, and the outermost 2 of those are darkened to 85%, giving the frame an inner
        // step.
        int frameEdge = Mathf.Min(Mathf.Min(x, 127 - x), Mathf.Min(y, 255 - y));
        if (frameEdge < 6) return TexBake.Scale(frame, frameEdge < 2 ? 0.85f : 1f);

        Color c = diffuser;
        switch (style)
        {
            case PanelStyle.Prismatic:
                // Both terms range from 0 to 2.5, so facet goes from 0 at each 6-pixel cell centre
                // to 1 at its corners. Brightness therefore runs from 0.94 to 1.02.
                float facet = (Mathf.Abs(x % 6 - 2.5f) + Mathf.Abs(y % 6 - 2.5f)) / 5f;   // diamond facets
                c = TexBake.Scale(c, 0.94f + facet * 0.08f);
                break;
            case PanelStyle.Louvre:
                if (x % 16 < 2 || y % 16 < 2) c = TexBake.Scale(c, 0.68f);                // deep square louvres
                break;
            case PanelStyle.Cage:
                // The falloff depends on x only: 1 at the centre column 64 and 0 at the sides. The
                // diffuser scales from 88% to 100% across the width.
                float falloff = 1f - Mathf.Abs(x - 64f) / 64f;                           // brighter toward the centre
                c = TexBake.Scale(c, 0.88f + 0.12f * falloff);
                // Mesh bars 3 pixels wide every 32 pixels replace the diffuser colour with a fixed
                // near-black, so the cage looks the same on lit and dead panels before the dead
                // step.
                if (x % 32 < 3 || y % 32 < 3) c = new Color(0.16f, 0.16f, 0.15f);        // welded mesh cage
                break;
            case PanelStyle.Dotted:
                // Only one pixel in each 4x4 block is dimmed, at local (2, 2), which gives a
                // regular grid of single-pixel dots.
                if (x % 4 == 2 && y % 4 == 2) c = TexBake.Scale(c, 0.8f);                // recessed egg-crate dots
                break;
        }

        if (dead)
        {
            // The dead treatment runs after the style pattern. Mixing 50% towards cold grey halves
            // the pattern's contrast instead of removing it.
            c = TexBake.Mix(c, new Color(0.56f, 0.55f, 0.50f), 0.5f);                    // cold, darkened
            c = TexBake.Scale(c, 0.97f + TextureFactory.Hash(x, y, 311) * 0.06f);
            // The crack follows the line x = 60 - 0.4y, running from x = 60 at y = 0 to x = 20 at
            // y = 100. Its exact position is the same on every dead panel, since no hash is
            // involved.
            if (Mathf.Abs(x + 0.4f * y - 60f) < 0.9f) c = TexBake.Scale(c, 0.45f);       // fracture crack
        }
        return c;
    }
}
