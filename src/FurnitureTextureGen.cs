/*
 * Builds procedural furniture and fixture textures, each baked the first time its property is read
 * and then kept in a static field for every later read. Each textured property passes TexBake.Bake
 * a name, a pixel size and one of the private pixel functions. Each pixel function receives
 * integer pixel coordinates x, y and float coordinates u, v. It starts from a base tint, scales it
 * by TextureFactory noise, hash and fbm terms, and adds pattern rules. Hole is the exception: a
 * solid near-black texture from TextureFactory.MakeSolid. The second group returns greyscale
 * values, except pegboard and walnut.
 */
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>Procedurally baked furniture and feature textures, created lazily and cached.</summary>
internal static class FurnitureTextureGen
{
    /// <summary>
    /// Backing caches for the properties below. Each stays null until its property is first read,
    /// so a texture that is never used is never baked.
    /// </summary>
    private static Texture2D? wood;
    private static Texture2D? metal;
    private static Texture2D? fabric;
    private static Texture2D? fabricWarm;
    private static Texture2D? plastic;
    private static Texture2D? cardboard;
    private static Texture2D? paper;
    private static Texture2D? screen;
    private static Texture2D? rubber;
    private static Texture2D? door;
    private static Texture2D? glassFrame;
    private static Texture2D? hole;

    /// <summary>
    /// Wood is baked at 512 by 512 pixels, while every other baked texture in the first group is
    /// 256 by 256.
    /// </summary>
    public static Texture2D Wood => wood ??= TexBake.Bake("BR_furn_wood", 512, 512, WoodPixel);
    public static Texture2D Metal => metal ??= TexBake.Bake("BR_furn_metal", 256, 256, MetalPixel);
    public static Texture2D Fabric => fabric ??= TexBake.Bake("BR_furn_fabric", 256, 256, FabricPixel);
    public static Texture2D FabricWarm => fabricWarm ??= TexBake.Bake("BR_furn_fabric_warm", 256, 256, FabricWarmPixel);
    public static Texture2D Plastic => plastic ??= TexBake.Bake("BR_furn_plastic", 256, 256, PlasticPixel);
    public static Texture2D Cardboard => cardboard ??= TexBake.Bake("BR_furn_cardboard", 256, 256, CardboardPixel);
    public static Texture2D Paper => paper ??= TexBake.Bake("BR_furn_paper", 256, 256, PaperPixel);
    public static Texture2D Screen => screen ??= TexBake.Bake("BR_furn_screen", 256, 256, ScreenPixel);
    public static Texture2D Rubber => rubber ??= TexBake.Bake("BR_furn_rubber", 256, 256, RubberPixel);
    public static Texture2D Door => door ??= TexBake.Bake("BR_feat_door", 256, 256, DoorPixel);
    public static Texture2D GlassFrame => glassFrame ??= TexBake.Bake("BR_feat_glass_frame", 256, 256, GlassFramePixel);
    public static Texture2D Hole => hole ??= TextureFactory.MakeSolid(new Color(0.012f, 0.012f, 0.014f), false, "BR_feat_void");

    private static Color WoodPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.68f, 0.50f, 0.32f);
        // Two noise terms at different frequencies displace u. This bends the straight stripes
        // computed from d into wavy grain.
        float warp = (TextureFactory.Noise(u, v, 4, 2, 0xB7) - 0.5f) * 0.12f +
                     (TextureFactory.Noise(u, v, 2, 1, 0xB9) - 0.5f) * 0.25f;
        float d = u + warp;
        float s1 = 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f * (d * 70f));
        float s2 = 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f * (d * 9f + Mathf.Abs(Mathf.Sin(v * Mathf.PI * 2f)) * 0.6f));
        // s1 gives 70 fine stripes per unit of d and s2 gives 9 broad ones. The combined scale
        // runs from 0.9 up to 1.08 when both peak.
        c = TexBake.Scale(c, 0.9f + 0.08f * s1 * s1 + 0.10f * s2 * s2);
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Noise(u, v, 24, 2, 0xBB) - 0.5f) * 0.14f);
        // Only noise above 0.6 darkens. Noise of 0.8 gives (0.2 × 2.5) = 0.5, which becomes a
        // 0.175 blend toward the darker brown.
        float dark = Mathf.Clamp01((TextureFactory.Noise(u, v, 6, 1, 0xBD) - 0.6f) * 2.5f);
        c = TexBake.Mix(c, new Color(0.52f, 0.34f, 0.20f), dark * 0.35f);
        // Integer division y / 3 makes three consecutive rows share one hash, so each dark fleck
        // is three pixels tall.
        if (TextureFactory.Hash(x, y / 3, 0xBF) > 0.97f) c = TexBake.Scale(c, 0.88f);
        return c;
    }

    private static Color MetalPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.46f, 0.47f, 0.48f);
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Hash(x, y, 0xBF) - 0.5f) * 0.05f);
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Fbm(u, v, 4, 4, 3, 0xC1) - 0.5f) * 0.08f);
        // Frac(4u - v + jitter) repeats along diagonals. Only values under 0.006 brighten, giving
        // thin bright scratch lines.
        float line = TexBake.Frac((u * 4f) - v + (TextureFactory.Noise(u, v, 8, 8, 0xC9) - 0.5f) * 0.05f);
        if (line < 0.006f) c = TexBake.Scale(c, 1.25f);
        return c;
    }

    private static Color FabricPixel(int x, int y, float u, float v)
    {
        // Pixels are grouped into 4×4 cells in a checkerboard, and the direction of the ribs
        // alternates from cell to cell.
        bool vert = ((x / 4) + (y / 4)) % 2 == 0;
        float rib = vert ? (float)(y % 4) / 4f : (float)(x % 4) / 4f;
        // rib takes the values 0, 0.25, 0.5 or 0.75. weave is 0.9 at rib 0 and peaks near 1.1 at
        // rib 0.5.
        float weave = 0.9f + 0.2f * Mathf.Sin(rib * Mathf.PI);
        Color c = new Color(0.34f, 0.39f, 0.46f);
        c = TexBake.Scale(c, weave * (0.95f + TextureFactory.Hash(x, y, 0xD3) * 0.1f));
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Fbm(u, v, 4, 4, 3, 0xD5) - 0.5f) * 0.08f);
        // The first row or column of each cell, across its ribs, is darkened to 0.7 to mark the
        // thread boundary.
        if (vert ? (x % 4) == 0 : (y % 4) == 0) c = TexBake.Scale(c, 0.7f);
        return c;
    }

    private static Color FabricWarmPixel(int x, int y, float u, float v)
    {
        // The sine runs along u + v with a period of 1/6, giving six diagonal colour bands per
        // unit.
        float mix = 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 12f * (u + v));
        Color c = TexBake.Mix(new Color(0.46f, 0.24f, 0.11f), new Color(0.64f, 0.37f, 0.17f), mix);
        c = TexBake.Scale(c, 0.9f + TextureFactory.Hash(x, y, 0xDF) * 0.2f);
        // The steep factor of 6 makes the stains sharp-edged. An fbm of 0.7 gives 0.6, which
        // becomes a 0.36 blend toward the pale stain colour.
        float stain = Mathf.Clamp01((TextureFactory.Fbm(u, v, 4, 4, 3, 0xE3) - 0.6f) * 6f);
        return TexBake.Mix(c, new Color(0.70f, 0.60f, 0.46f), stain * 0.6f);
    }

    private static Color PlasticPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.80f, 0.75f, 0.62f);
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Hash(x, y, 0xE7) - 0.5f) * 0.03f);
        // The same m drives both the brightness change and the yellowing, so yellowed patches
        // match the brighter mottling.
        float m = TextureFactory.Fbm(u, v, 3, 3, 3, 0xE9);
        Color bent = TexBake.Scale(c, 1.0f + (m - 0.5f) * 0.08f);
        return TexBake.Mix(bent, new Color(0.78f, 0.70f, 0.50f), Mathf.Clamp01((m - 0.56f) * 5f) * 0.5f);
    }

    private static Color CardboardPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.62f, 0.46f, 0.28f);
        // There are 32 ridges per unit of u. The scale moves between 0.82 and 1.07.
        float ridge = 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f * 32f * u);
        c = TexBake.Scale(c, 0.82f + ridge * 0.25f);
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Fbm(u, v, 8, 8, 3, 0xF1) - 0.5f) * 0.2f);
        c = TexBake.Scale(c, 0.95f + TextureFactory.Hash(x, y, 0xF3) * 0.08f);

        // Inside this u band the corrugated colour is discarded and replaced with a pale tape
        // strip. Its outermost slivers are darkened to 0.8 as edges.
        if (u > 0.42f && u < 0.52f)
        {
            c = TexBake.Scale(new Color(0.82f, 0.76f, 0.60f), 0.95f + TextureFactory.Hash(x, y, 0xF5) * 0.06f);
            if (u < 0.425f || u > 0.517f) c = TexBake.Scale(c, 0.8f);
        }
        return c;
    }

    private static Color PaperPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.94f, 0.94f, 0.92f);
        c = TexBake.Scale(c, 0.98f + TextureFactory.Hash(x, y, 0xFB) * 0.04f);
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Noise(u, v, 8, 8, 0xFD) - 0.5f) * 0.02f);
        // These rules are pixel-based rather than u-based, so a 256-row texture gets eight ruled
        // lines, plus a single margin column at x = 40.
        if (y % 32 == 0) c = TexBake.Mix(c, new Color(0.62f, 0.70f, 0.84f), 0.5f);
        if (x == 40) c = TexBake.Mix(c, new Color(0.80f, 0.45f, 0.45f), 0.5f);
        return c;
    }

    private static Color ScreenPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.05f, 0.08f, 0.065f);
        float txt = TextureFactory.Fbm(u, v, 3, 3, 4, 0x105);
        c = TexBake.Mix(c, new Color(0.18f, 0.34f, 0.24f), Mathf.Clamp01((txt - 0.5f) * 2.5f) * 0.5f);
        // Every even row is dimmed to 0.85, producing scanlines.
        if (y % 2 == 0) c = TexBake.Scale(c, 0.85f);
        float vig = TexBake.Frac(u * 2f + v * 2f);
        // The boost peaks at 8% where vig is 0.2 and fades to nothing 0.1 either side. For
        // example, vig 0.25 gives 1 - 0.5 = 0.5, a 4% gain.
        c = TexBake.Scale(c, 1.0f + Mathf.Clamp01(1f - Mathf.Abs(vig - 0.2f) * 10f) * 0.08f);
        return c;
    }

    private static Color RubberPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.07f, 0.07f, 0.075f);
        c = TexBake.Scale(c, 0.85f + TextureFactory.Hash(x, y, 0x10F) * 0.3f);
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Noise(u, v, 64, 64, 0x111) - 0.5f) * 0.2f);
        // Hashing x / 3 and y / 3 makes each speck a 3×3 pixel block that replaces the colour
        // outright.
        if (TextureFactory.Hash(x / 3, y / 3, 0x115) > 0.985f) c = new Color(0.16f, 0.16f, 0.16f);
        return c;
    }

    private static Color DoorPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.66f, 0.61f, 0.50f);
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Noise(u, v, 32, 128, 0x119) - 0.5f) * 0.06f);
        // The two calls share u bounds of 0.12 to 0.88 and differ only in v range, 0.56 to 0.90
        // and 0.08 to 0.44. A pixel matched by either call is darkened to 0.6.
        if (TexBake.RectOutline(u, v, 0.12f, 0.88f, 0.56f, 0.90f, 0.008f) ||
            TexBake.RectOutline(u, v, 0.12f, 0.88f, 0.08f, 0.44f, 0.008f))
            c = TexBake.Scale(c, 0.6f);
        // The strip below v 0.08 is uniformly darkened.
        if (v < 0.08f) c = TexBake.Scale(c, 0.85f);
        return c;
    }

    private static Color GlassFramePixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.66f, 0.68f, 0.70f);
        // Noise with 128 cells in u but 6 in v gives streaks stretched along v.
        c = TexBake.Scale(c, 1.0f + (TextureFactory.Noise(u, v, 128, 6, 0x123) - 0.5f) * 0.12f);
        // Two speck layers are applied: rare single-pixel dark dots, then fainter 5×5 pixel
        // patches.
        if (TextureFactory.Hash(x, y, 0x125) > 0.994f) c = TexBake.Scale(c, 0.6f);
        if (TextureFactory.Hash(x / 5, y / 5, 0x127) > 0.97f) c = TexBake.Scale(c, 0.92f);
        return c;
    }

    // ================================================ Extension-kit set
    private static Texture2D? leafVeins, clay, paintedPipe, worn, pegboard, walnut;

    /// <summary>Greyscale leaf detail: a bright midrib band, faint slanted lateral veins
    /// and a slight darkening toward the far edge.</summary>
    public static Texture2D LeafVeins => leafVeins ??= TexBake.Bake("BR_furn_leaf", 128, 256, LeafPixel);
    /// <summary>Greyscale clay with soft mottling, fine rings and sparse dark specks.</summary>
    public static Texture2D Clay => clay ??= TexBake.Bake("BR_furn_clay", 256, 256, ClayPixel);
    /// <summary>Greyscale over-painted pipe with drip darkening and blotches.</summary>
    public static Texture2D PaintedPipe => paintedPipe ??= TexBake.Bake("BR_furn_pipe", 256, 256, PipePixel);
    /// <summary>Greyscale worn surface with faint wavy streaks and pixel grain.</summary>
    public static Texture2D Worn => worn ??= TexBake.Bake("BR_furn_worn", 256, 256, WornPixel);
    /// <summary>Hardboard pegboard: brown grainy base with a 40×40 grid of round holes,
    /// each with a darkened drill edge.</summary>
    public static Texture2D Pegboard => pegboard ??= TexBake.Bake("BR_furn_pegboard", 512, 512, PegPixel);
    /// <summary>Walnut veneer — dark brown with warped wavy grain.</summary>
    public static Texture2D Walnut => walnut ??= TexBake.Bake("BR_furn_walnut", 256, 256, WalnutPixel);

    private static Color LeafPixel(int x, int y, float u, float v)
    {
        // Greyscale detail only: a midrib band along one edge plus a few slanted
        // lateral veins, so a thin plane reads as a leaf.
        float g = 0.82f;
        // g falls from 1 at u = 0 to 0.88 at u = 0.06, the band's edge.
        if (u < 0.06f) g = 1f - u * 2f;                      // midrib band
        float vein = TexBake.Frac(v * 9f - u * 1.3f);        // slanted lateral veins
        if (u > 0.06f && vein < 0.06f) g += 0.09f * (1f - u); // vein highlights, strongest near the rib
        // Falloff starts at u = 0.82. At u = 1 the term is 0.54 × 0.12, about 0.065, so g is
        // multiplied by roughly 0.935.
        g *= 1f - Mathf.Clamp01((u - 0.82f) * 3f) * 0.12f;   // margin falloff
        g *= 0.95f + TextureFactory.Noise(u, v, 32, 64, 0x12D) * 0.1f;
        return new Color(g, g, g);
    }

    private static Color ClayPixel(int x, int y, float u, float v)
    {
        // The brightness centres on 0.86 and varies by at most 0.08 either way from the fbm.
        float n = 0.86f + (TextureFactory.Fbm(u, v, 4, 4, 4, 0x137) - 0.5f) * 0.16f;
        // This adds 24 sine rings along v with an amplitude of 0.015.
        n += Mathf.Sin(v * Mathf.PI * 2f * 24f) * 0.015f;
        if (TextureFactory.Hash(x, y, 0x139) > 0.985f) n *= 0.82f;
        return new Color(n, n, n);
    }

    private static Color PipePixel(int x, int y, float u, float v)
    {
        float n = 0.9f + (TextureFactory.Fbm(u, v, 3, 3, 4, 0x141) - 0.5f) * 0.1f;
        float drip = TextureFactory.Fbm(u, v, 2, 6, 4, 0x143);
        // Fbm stretched 2 by 6 forms streaks along v. A drip value of 0.675 gives 0.5, smoothstep
        // keeps 0.5, and n is multiplied by 0.85.
        n *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((drip - 0.55f) * 4f)) * 0.3f;
        if (TextureFactory.Noise(u, v, 24, 24, 0x145) > 0.86f) n *= 0.78f;
        return new Color(n, n, n);
    }

    private static Color PegPixel(int x, int y, float u, float v)
    {
        Color bg = new Color(0.47f, 0.34f, 0.22f);
        bg = TexBake.Scale(bg, 0.93f + (TextureFactory.Fbm(u, v, 6, 6, 3, 0x155) - 0.5f) * 0.12f +
                               TextureFactory.Hash(x, y, 0x157) * 0.05f);
        // hu and hv are the offsets from the centre of the current cell in a 40×40 grid, each in
        // the range -0.5 to 0.5.
        float hu = TexBake.Frac(u * 40f) - 0.5f, hv = TexBake.Frac(v * 40f) - 0.5f;
        float r = Mathf.Sqrt(hu * hu + hv * hv);
        // At 512 pixels a cell is 12.8 pixels wide, so the hole radius of 0.16 is about 2 pixels.
        // The early return drops the grain entirely inside holes.
        if (r < 0.16f) return new Color(0.05f, 0.04f, 0.035f);  // hole
        if (r < 0.22f) bg = TexBake.Scale(bg, 0.75f);            // soft drill edge
        return bg;
    }

    private static Color WornPixel(int x, int y, float u, float v)
    {
        float n = 0.93f + (TextureFactory.Fbm(u, v, 4, 4, 3, 0x14B) - 0.5f) * 0.08f;
        // Streaks occur where Frac(3u + 7v + noise) falls below 0.004, giving thin wavy diagonal
        // lines darkened by 10%.
        if (TexBake.Frac(u * 3f + v * 7f + TextureFactory.Noise(u, v, 6, 6, 0x14D) * 0.4f) < 0.004f) n *= 0.9f;
        n *= 0.98f + TextureFactory.Hash(x, y, 0x14F) * 0.03f;
        return new Color(n, n, n);
    }

    private static Color WalnutPixel(int x, int y, float u, float v)
    {
        Color c = new Color(0.30f, 0.19f, 0.12f);
        float warp = TextureFactory.Noise(u, v, 2, 4, 0xD3) - 0.5f;
        // There are 34 bands per unit of v. Two noise terms shift their phase so the grain lines
        // wander.
        float wave = 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f *
            (v * 34f + warp * 4f + (TextureFactory.Noise(u, v, 6, 3, 0xD5) - 0.5f) * 1.2f));
        c = TexBake.Scale(c, 0.86f + 0.2f * wave * wave);
        float z = TextureFactory.Noise(u, v, 3, 24, 0xD9);
        // Only z above 0.72 darkens. z = 0.92 scales by 1 - 0.18 = 0.82.
        if (z > 0.72f) c = TexBake.Scale(c, 1f - (z - 0.72f) * 0.9f);
        // Noise with 128 cells in u and 16 in v adds fine fibres running along v.
        c = TexBake.Scale(c, 1f + (TextureFactory.Noise(u, v, 128, 16, 0xDB) - 0.5f) * 0.06f);
        return c;
    }
}
