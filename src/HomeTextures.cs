/*
 * Builds and registers the materials for the home rooms and the Level 0 and dark areas. Register()
 * gives MaterialLibrary a key, a lazy texture factory or null, and shading values. Many factories
 * cache their texture in a closure or static field, so it is baked only on first use. Surface and
 * ExtraWallVariants spread one colour over several shaded keys and send each to a pixel generator
 * (Wall, Carpet, Ceiling, DropCeiling). Each generator fills a Color32 array and uploads it with
 * mipmaps. HOME carpets use a blurred luminance map loaded once from carpet_loop.jpg and fall back
 * to noise when it is missing.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using static BackroomsLevel0.TextureFactory;

namespace BackroomsLevel0;

internal static class HomeTextures
{
    /// <summary>
    /// Public key for the faded door; it reuses the plain door texture in homeDoorTex with a grey
    /// tint and 0.12 instead of 0.4 as the value passed after the factory.
    /// </summary>
    internal const string FadedDoorKey = "home_door_faded";

    /// <summary>
    /// Public key for the grey trim, built from its own Flat texture with seed 137 and heavier
    /// grain (0.04) than home_trim.
    /// </summary>
    internal const string FadedTrimKey = "home_trim_faded";

    /// <summary>
    /// Public key for the red-tinted emissive variant of the shared Panel texture, registered at
    /// the end of Register().
    /// </summary>
    internal const string RedPanelKey = "dark_panel_red";

    /// <summary>
    /// Suffix for the stretched drop-ceiling key of shade 0; shades 1 and 2 spell the same text
    /// inline as "_long~" in Surface, so both must change together.
    /// </summary>
    internal const string LongSuffix = "_long";

    /// <summary>
    /// Picks the generator in Surface; DropCeiling also adds normal and mask maps and a second,
    /// long-tile key for each shade.
    /// </summary>
    enum Kind { Wall, Carpet, Ceiling, DropCeiling }

    /// <summary>
    /// Textures held in static fields so each is baked at most once however often its factory runs;
    /// homeDoorTex is shared by home_door and the faded door key.
    /// </summary>
    static Texture2D? homeDoorTex, rug, fire, register;

    public static void Register()
    {
        // Each Surface call registers three keys (base, ~1, ~2) with shades 1.0, 0.97 and 1.03;
        // here the seeds are 101, 118 and 135.
        Surface("home_wall", new Color(0.71f, 0.677f, 0.61f), Kind.Wall, 0.16f, 101);

        // The extra variants reuse the base wall colour at 0.99 and 1.01 plus two shifted hues,
        // and become home_wall~3 to home_wall~6.
        var wc = new Color(0.71f, 0.677f, 0.61f);
        ExtraWallVariants("home_wall", [wc * 0.99f, wc * 1.01f,
            new Color(0.75f, 0.7f, 0.61f), new Color(0.71f, 0.71f, 0.69f)], 161);

        Surface("home_carpet", new Color(0.55f, 0.52f, 0.48f), Kind.Carpet, 0.05f, 111);

        Surface("home_ceiling", new Color(0.86f, 0.855f, 0.83f), Kind.Ceiling, 0.10f, 121);

        Surface("home_wall_chasm", new Color(0.74f, 0.68f, 0.585f), Kind.Wall, 0.16f, 108);

        Surface("home_wall_sage", new Color(0.52f, 0.57f, 0.47f), Kind.Wall, 0.16f, 102);

        Surface("home_wall_rose", new Color(0.7f, 0.55f, 0.54f), Kind.Wall, 0.16f, 103);

        Surface("home_carpet_green", new Color(0.3f, 0.38f, 0.28f), Kind.Carpet, 0.05f, 112);

        Surface("home_carpet_rust", new Color(0.5f, 0.32f, 0.24f), Kind.Carpet, 0.05f, 113);

        Surface("home_wall_tan", new Color(0.74f, 0.66f, 0.52f), Kind.Wall, 0.16f, 104);

        Surface("home_ceiling_tan", new Color(0.81f, 0.775f, 0.705f), Kind.Ceiling, 0.10f, 122);

        Surface("home_carpet_brown", new Color(0.38f, 0.3f, 0.22f), Kind.Carpet, 0.05f, 114);

        Surface("home_wall_navy", new Color(0.37f, 0.41f, 0.48f), Kind.Wall, 0.16f, 105);

        Surface("home_wall_mustard", new Color(0.66f, 0.61f, 0.49f), Kind.Wall, 0.16f, 106);

        Surface("home_wall_lightgray", new Color(0.69f, 0.69f, 0.67f), Kind.Wall, 0.16f, 107);

        Surface("home_carpet_lightgray", new Color(0.58f, 0.58f, 0.56f), Kind.Carpet, 0.05f, 115);

        Surface("home_carpet_navy", new Color(0.21f, 0.26f, 0.36f), Kind.Carpet, 0.05f, 116);

        Surface("home_carpet_teal", new Color(0.2f, 0.3f, 0.3f), Kind.Carpet, 0.05f, 118);

        Surface("home_carpet_tan", new Color(0.6f, 0.53f, 0.41f), Kind.Carpet, 0.05f, 117);

        // The rug is cached in the static field, so repeated factory calls return the same
        // texture.
        MaterialLibrary.Register("home_rug", () => rug ??= Rug("BR_home_rug"), 0.05f);

        // Seed 105 is also used by home_wall_navy, so both walls get the same noise pattern in
        // different colours.
        Surface("home_wall_greige", new Color(0.64f, 0.61f, 0.56f), Kind.Wall, 0.16f, 105);

        Surface("home_wall_beige", new Color(0.83f, 0.775f, 0.625f), Kind.Wall, 0.16f, 109);

        Surface("home_wall_brightgray", new Color(0.8f, 0.8f, 0.785f), Kind.Wall, 0.16f, 110);

        Surface("home_carpet_l0", new Color(0.614f, 0.541f, 0.407f), Kind.Carpet, 0.05f, 118);

        Surface("home_carpet_berber", new Color(0.72f, 0.68f, 0.61f), Kind.Carpet, 0.05f, 115);

        MaterialLibrary.Register("home_chimney", () => Flat("BR_home_chimney", new Color(0.27f, 0.27f, 0.26f), 0.015f, 132), 0.2f);

        // A null factory registers a material with no texture, shown only by its colour; the
        // sconce, brass, lampshades, window and tape follow the same pattern.
        MaterialLibrary.Register("home_firebox", null, 0.15f, 0.0f, false,
            new Color(0.035f, 0.033f, 0.032f));

        MaterialLibrary.Register("home_hearth", () => Flat("BR_home_hearth", new Color(0.16f, 0.16f, 0.17f), 0.05f, 133), 0.45f);

        // Four columns, 13 rows, running bond; vary 0.05 keeps painted bricks close in shade,
        // while the firebrick below uses 0.22.
        MaterialLibrary.Register("home_brick_painted",
            () => Masonry("BR_home_brick_painted", new Color(0.8f, 0.76f, 0.68f), new Color(0.7f, 0.66f, 0.59f), 4, 13, true, 0.07f, 0.05f, 141), 0.2f);

        MaterialLibrary.Register("home_firebrick",
            () => Masonry("BR_home_firebrick", new Color(0.46f, 0.25f, 0.17f), new Color(0.28f, 0.23f, 0.2f), 4, 13, true, 0.08f, 0.22f, 142), 0.15f);

        // Hearth tiles are a 4x4 grid without bond, so joints line up in both directions.
        MaterialLibrary.Register("home_hearth_tile",
            () => Masonry("BR_home_hearth_tile", new Color(0.62f, 0.38f, 0.26f), new Color(0.42f, 0.36f, 0.31f), 4, 4, false, 0.035f, 0.12f, 143), 0.4f);

        // Emissive material: the flag, strength 0.75 and orange colour follow the fire texture.
        MaterialLibrary.Register("home_fire", () => fire ??= Fire("BR_home_fire"), 0.1f, 0f, true, null, 0.75f, new Color(1f, 0.6f, 0.25f));

        // This calls the private Register(string) overload below, which bakes the vent grille
        // texture, not MaterialLibrary.Register.
        MaterialLibrary.Register("home_register", () => register ??= Register("BR_home_register"), 0.4f);

        MaterialLibrary.Register("home_led_red", null, 0.6f, 0f, true, new Color(1f, 0.1f, 0.08f), 0.12f, new Color(1f, 0.12f, 0.08f));

        MaterialLibrary.Register(FadedTrimKey,
            () => Flat("BR_home_trim_faded", new Color(0.64f, 0.63f, 0.595f), 0.04f, 137), 0.12f);

        MaterialLibrary.Register("home_trim", () => Flat("BR_home_trim", new Color(0.9f, 0.895f, 0.87f), 0.01f, 131), 0.45f);

        MaterialLibrary.Register("l0_plate", () => Flat("BR_l0_plate", new Color(0.95f, 0.91f, 0.74f), 0.015f, 133), 0.45f);

        MaterialLibrary.Register("dark_plate", () => Flat("BR_dark_plate", new Color(0.86f, 0.8f, 0.6f), 0.015f, 134), 0.4f);

        // Shared wood texture from FurnitureTextureGen tinted brown; the plants, bin and teal
        // fabric below also reuse shared textures and change only the tint.
        MaterialLibrary.Register("home_rail_wood", () => FurnitureTextureGen.Wood, 0.45f, 0f, false, new Color(0.5f, 0.36f, 0.27f));
        MaterialLibrary.Register("home_can", () => Can("BR_home_can", false), 0.6f, 0, true, null, 0.9f);
        HomeSeating.RegisterMaterials();

        MaterialLibrary.Register("home_sconce", null, 0.3f, 0f, true, new Color(1f, 0.93f, 0.8f), 0.45f);

        MaterialLibrary.Register("home_can_dead", () => Can("BR_home_can_dead", true), 0.6f);

        // Both door keys assign into homeDoorTex, so whichever is requested first bakes
        // BR_home_door4 and the other reuses it.
        MaterialLibrary.Register("home_door", () => homeDoorTex ??= Door("BR_home_door4", false), 0.4f);

        MaterialLibrary.Register(FadedDoorKey, () => homeDoorTex ??= Door("BR_home_door4", false), 0.12f, 0f, false, new Color(0.66f, 0.65f, 0.615f));

        MaterialLibrary.Register("home_door_small", () => SmallDoor("BR_home_door_small"), 0.4f);
        MaterialLibrary.Register("home_door_louver", () => Door("BR_home_door_louver", true), 0.4f);

        MaterialLibrary.Register("home_brass", null, 0.7f, 0.8f, false, new Color(0.72f, 0.58f, 0.32f));

        MaterialLibrary.Register("home_lampshade", null, 0.15f, 0f, false, new Color(0.95f, 0.94f, 0.9f));

        MaterialLibrary.Register("home_lampshade_lit", null, 0.15f, 0f, true, new Color(0.97f, 0.92f, 0.82f), 0.35f, new Color(1f, 0.78f, 0.5f));

        MaterialLibrary.Register("home_window", null, 0.9f, 0f, false, new Color(0.05f, 0.06f, 0.09f));

        MaterialLibrary.Register("furn_plant_dead", () => FurnitureTextureGen.LeafVeins, 0.1f, 0f, false, new Color(0.43f, 0.4f, 0.24f));
        MaterialLibrary.Register("furn_plant", () => FurnitureTextureGen.LeafVeins, 0.25f, 0f, false, new Color(0.26f, 0.5f, 0.29f));

        MaterialLibrary.Register("feat_tape_blue", null, 0.35f, 0f, false, new Color(0.16f, 0.36f, 0.78f));

        Surface("l0_wallpaper", new Color(0.7f, 0.635f, 0.43f), Kind.Wall, 0.16f, 201);

        Surface("l0_carpet", new Color(0.69f, 0.64f, 0.47f), Kind.Carpet, 0.06f, 211);

        // l0_ceiling is the only Surface call with glow above zero, so its three shades and their
        // long variants are emissive in their own colour at strength 0.045.
        Surface("l0_ceiling", new Color(0.846f, 0.81f, 0.69f), Kind.DropCeiling, 0.12f, 221, 0f, 0.045f);

        Surface("speaker_ceiling", new Color(0.9f, 0.9f, 0.88f), Kind.DropCeiling, 0.12f, 251);

        // All panel keys share the Panel texture; lit and dead versions differ only in the
        // emissive flag and the colours passed.
        MaterialLibrary.Register("l0_panel", () => Panel, 0.45f, 0f, true, null, 1f, new Color(1f, 0.965f, 0.885f));

        MaterialLibrary.Register("speaker_panel", () => Panel, 0.45f, 0f, true, null, 1f, new Color(0.97f, 0.99f, 1f));

        MaterialLibrary.Register("l0_panel_dead", () => Panel, 0.45f, 0f, false, new Color(0.5f, 0.5f, 0.47f));

        MaterialLibrary.Register("l0_trim", () => Flat("BR_l0_trim", new Color(0.66f, 0.6f, 0.41f), 0.02f, 231), 0.25f);

        // Damp 0.5 blends at most half way to the wall stain colour, giving bottom-weighted water
        // marks.
        Surface("dark_wallpaper", new Color(0.495f, 0.455f, 0.333f), Kind.Wall, 0.14f, 301, 0.5f);

        // Damp 0.6 gives this carpet wet patches reaching up to 60% of the way to its darkened
        // colour.
        Surface("dark_carpet", new Color(0.424f, 0.395f, 0.314f), Kind.Carpet, 0.08f, 311, 0.6f);

        Surface("dark_ceiling", new Color(0.585f, 0.55f, 0.452f), Kind.DropCeiling, 0.10f, 321);

        MaterialLibrary.Register("dark_panel", () => Panel, 0.45f, 0f, true, null, 1f, new Color(1f, 0.965f, 0.885f));

        MaterialLibrary.Register("dark_panel_dead", () => Panel, 0.45f, 0f, false, new Color(0.42f, 0.41f, 0.38f));

        MaterialLibrary.Register("rohner_offwhite_l0", () => Flat("BR_rohner_offwhite_l0", new Color(0.84f, 0.8f, 0.63f),
            0.03f, 241), 0.15f);
        MaterialLibrary.Register("rohner_tan_l0", () => Flat("BR_rohner_tan_l0", new Color(0.56f, 0.49f, 0.32f),
            0.03f, 242), 0.15f);

        MaterialLibrary.Register("rohner_offwhite_l0d", () => Flat("BR_rohner_offwhite_l0d", new Color(0.64f, 0.6f, 0.46f),
            0.05f, 243), 0.12f);
        MaterialLibrary.Register("rohner_tan_l0d", () => Flat("BR_rohner_tan_l0d", new Color(0.42f, 0.36f, 0.24f),
            0.05f, 244), 0.12f);

        MaterialLibrary.Register("rohner_bin", () => FurnitureTextureGen.Worn, 0.35f, 0, false, new Color(0.07f, 0.19f, 0.13f));
        MaterialLibrary.Register("rohner_teal", () => FurnitureTextureGen.Fabric, 0.08f, 0, false, new Color(0.2f, 0.45f, 0.46f));

        MaterialLibrary.Register(RedPanelKey, () => Panel, 0.45f, 0f, true, null, 0.8f, new Color(0.85f, 0.26f, 0.22f));
    }

    /// <summary>
    /// Adds keys from key~3 upward, after Surface's ~1 and ~2, always as undamped walls at 0.16;
    /// for home_wall the seeds run 161, 178, 195 and 212.
    /// </summary>
    static void ExtraWallVariants(string key, Color[] colors, int seed)
    {
        for (int i = 0; i < colors.Length; i++)
        {
            // Declared inside the loop so each lambda captures its own cache, key, colour and
            // seed; declared outside, every factory would share one cache and see the last pass's
            // values.
            Texture2D? cached = null;
            string k = key + "~" + (3 + i);
            Color c = colors[i];
            int s = seed + i * 17;
            MaterialLibrary.Register(k,
                () => cached ??= Wall("BR_" + k, c, s, 0.0f), 0.16f);
        }
    }

    /// <summary>
    /// Registers three shades of one surface; for drop ceilings it also attaches lazily built shine
    /// and mask maps and registers a stretched long-tile key per shade.
    /// </summary>
    static void Surface(string key, Color baseCol, Kind kind, float smoothness, int seed,
        float damp = 0.0f, float glow = 0.0f)
    {
        float[] shades = [1.0f, 0.97f, 1.03f];
        for (int i = 0; i < shades.Length; i++)
        {
            Texture2D? cached = null;
            // Shade 0 keeps the bare key, e.g. l0_ceiling, then l0_ceiling~1 and l0_ceiling~2.
            string k = i == 0 ? key : key + "~" + i;
            // Colour times float scales alpha too; the emission colour below is rebuilt from r, g
            // and b, so its alpha is 1.
            Color c = baseCol * shades[i];
            int s = seed + i * 17;
            // The factory runs the generator only on its first call and keeps the result in the
            // captured cache; emission is switched on only when glow is positive.
            MaterialLibrary.Register(k,
                () => cached ??= kind switch
                {
                    Kind.Wall => Wall("BR_" + k, c, s, damp),
                    Kind.Carpet => Carpet("BR_" + k, c, s, damp),
                    Kind.DropCeiling => DropCeiling("BR_" + k, c, s, damp),
                    _ => Ceiling("BR_" + k, c, s, damp),
                }, smoothness, 0f, glow > 0, null, glow, glow > 0 ? new Color(c.r, c.g, c.b) : null);
            // Both maps come from one GridShine call: whichever map lambda runs first fills the
            // shared tuple, and the other reads it.
            if (kind == Kind.DropCeiling)
            {
                (Texture2D ShineOnly, Texture2D MaskOnly)? maps = null;
                // Spec fetches what Register just stored under k, so it must follow that call.
                var spec = MaterialLibrary.Spec(k);
                string mk = "BR_" + k;
                spec.NormalMap = () => (maps ??= TextureFactory.GridShine(mk, 256, 2,
                    smoothness, 0.62f, 0.30f)).ShineOnly;
                spec.MaskMap = () => (maps ??= TextureFactory.GridShine(mk, 256, 2,
                    smoothness, 0.62f, 0.30f)).MaskOnly;
            }
            if (kind == Kind.DropCeiling)
            {
                Texture2D? cachedL = null;
                // Long keys put the suffix before the shade marker: l0_ceiling_long,
                // l0_ceiling_long~1, l0_ceiling_long~2.
                string lk = i == 0 ? key + LongSuffix : key + "_long~" + i;
                MaterialLibrary.Register(lk,
                    () => cachedL ??= DropCeiling("BR_" + lk, c, s, damp, true), smoothness,
                    0f, glow > 0, null, glow, glow > 0 ? new Color(c.r, c.g, c.b) : null);
                (Texture2D ShineOnly, Texture2D MaskOnly)? sL = null;
                var specL = MaterialLibrary.Spec(lk);
                string lmk = "BR_" + lk;
                // The extra true asks GridShine for the long layout matching DropCeiling's longZ
                // texture; sL caches it apart from the short maps.
                specL.NormalMap = () => (sL ??= TextureFactory.GridShine(lmk, 256, 2,
                    smoothness, 0.62f, 0.30f, true)).ShineOnly;
                specL.MaskMap = () => (sL ??= TextureFactory.GridShine(lmk, 256, 2,
                    smoothness, 0.62f, 0.30f, true)).MaskOnly;
            }
        }
    }

    /// <summary>
    /// Per-texel brightness: low-frequency fbm plus fine grain.
    /// </summary>
    static float Lum(float u, float v, int seed, int lowX, int lowY, float lowAmp,
        int grainX, int grainY, float grainAmp)
    {
        // Subtracting 0.5 centres both terms on 1; with noise in 0 to 1 and the wall amplitudes
        // (0.07, 0.025), the multiplier spans 0.9525 to 1.0475.
        float low = TextureFactory.Fbm(u, v, lowX, lowY, 4, seed) - 0.5f;
        float grain = TextureFactory.Noise(u, v, grainX, grainY, seed + 7) - 0.5f;
        return 1.0f + (low * lowAmp) + (grain * grainAmp);
    }

    /// <summary>
    /// Flame strip for the fireplace, with glowing embers along the bottom.
    /// </summary>
    static Texture2D Fire(string name)
    {
        var tex = TextureFactory.NewTex(128, 128, name);
        var px = new UnityEngine.Color32[128 * 128];
        // Row 0 is the bottom of a Unity texture, so flames rise from v = 0; each column gets its
        // own flame height.
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float u = (x + 0.5f) / 128f;
                float v = (y + 0.5f) / 128f;
                // Column flame height is a 0.35 base plus a sharpened sine ripple (up to 0.45)
                // plus ±0.15 noise; at u = 0.5 the sine term is 0.45 * |sin 5.4|^3 ≈ 0.21, about
                // 0.56 before noise.
                float flicker = 0.35f
                    + 0.45f * Mathf.Pow(Mathf.Abs(Mathf.Sin(u * 9.4f + 0.7f)), 3f)
                    + (TextureFactory.Noise(u, 0f, 7, 1, 151) - 0.5f) * 0.3f;
                // Tapers toward the sides; at u = 0 or 1 the factor is 0.35, so edge flames are
                // about a third as tall.
                flicker *= Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) * 1.3f);
                float singe = (TextureFactory.Noise(u, v, 12, 6, 152) - 0.5f) * 0.12f;
                // height is the pixel's place relative to its column's flame top; the 0.05 floor
                // avoids dividing by zero or by a negative flicker.
                float height = (v + singe) / Mathf.Max(0.05f, flicker);
                Color col = Color.black;
                if (height < 1f)
                {
                    // t runs from 1 at the base to 0 at the tip; t squared keeps the yellow core
                    // low, and t * 2.2 fades the upper 45% of the flame to black.
                    float t = 1f - height;
                    col = Color.Lerp(new Color(0.85f, 0.22f, 0.03f),
                        new Color(1f, 0.78f, 0.3f), t * t);
                    col *= Mathf.Clamp01(t * 2.2f);
                }
                // The bottom 10% is an ember bed blended 60% toward orange, varied per 3-pixel
                // column group by the hash.
                if (v < 0.1f)
                {
                    col = Color.Lerp(col, new Color(0.95f, 0.35f, 0.05f)
                        * (0.7f + 0.3f * TextureFactory.Hash(x / 3, 0, 153)), 0.6f);
                }
                px[(y * 128) + x] = TextureFactory.ToC32(col);
            }
        }
        tex.SetPixels32(px);
        // Mipmaps are built and the CPU copy is released, so the pixels cannot be read or edited
        // afterwards.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// Vent grille: a steel frame around nine horizontal slats, each dark for its first 45% and
    /// then brightening from about 0.86 to 1 of steel.
    /// </summary>
    static Texture2D Register(string name)
    {
        var tex = TextureFactory.NewTex(128, 64, name);
        var px = new UnityEngine.Color32[128 * 64];
        var steel = new Color(0.88f, 0.88f, 0.86f);
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float u = (x + 0.5f) / 128f;
                float v = (y + 0.5f) / 64f;
                Color col;
                if (u is > 0.08f and < 0.92f && v is > 0.14f and < 0.86f)
                {
                    // f is the position within one of nine slat bands: v = 0.5 gives (0.36 / 0.72
                    // * 9) % 1 = 0.5, a lit part at 0.875 of steel.
                    float f = ((v - 0.14f) / 0.72f * 9f) % 1f;
                    col = f < 0.45f ? new Color(0.12f, 0.12f, 0.13f) : steel * (0.75f + 0.25f * f);
                }
                else if (u < 0.1f || u > 0.9f || v < 0.16f || v > 0.84f)
                {
                    // The outer 2% horizontally and 4% vertically is darkened to 0.85 as a rim.
                    col = steel * ((u < 0.02f || u > 0.98f || v < 0.04f || v > 0.96f) ? 0.85f : 1f);
                }
                else
                {
                    col = steel;
                }
                px[(y * 128) + x] = TextureFactory.ToC32(col);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// Diamond medallion rug: distances use the L1 norm from the centre, so contours are diamonds;
    /// here u and v are integer pixel indices and x, y are the UV.
    /// </summary>
    static Texture2D Rug(string name)
    {
        var tex = TextureFactory.NewTex(256, 256, name);
        var px = new UnityEngine.Color32[256 * 256];
        Color dark = new(0.42f, 0.16f, 0.15f);
        Color band = new(0.78f, 0.7f, 0.55f);
        Color rail = new(0.16f, 0.19f, 0.3f);
        for (int v = 0; v < 256; v++)
        {
            for (int u = 0; u < 256; u++)
            {
                float x = (u + 0.5f) / 256f, y = (v + 0.5f) / 256f;
                float dx = Mathf.Abs(x - 0.5f), dy = Mathf.Abs(y - 0.5f);
                // center measures distance from the diamond through the edge midpoints (dx + dy =
                // 0.5), drawn as a thin band-coloured line.
                float center = Mathf.Abs(dx + dy - 0.5f);
                // edge is the L1 distance to the centre point or to the nearest corner, whichever
                // is smaller: rail colour inside 0.09 at the middle and at each corner, ringed by
                // band colour out to 0.11.
                float edge = Mathf.Min(dx + dy, (0.5f - dx) + (0.5f - dy));
                Color col = dark;
                if (edge < 0.09f)
                {
                    col = rail;
                }
                else if (edge < 0.11f)
                {
                    col = band;
                }
                if (center < 0.018f)
                {
                    col = band;
                }
                // Diagonal stripes two pixels wide alternate ±4% brightness, with up to ±4% more
                // hash jitter per pixel, to suggest a weave.
                float weave = ((u + v) % 4 < 2 ? 1.04f : 0.96f)
                    * (1f + ((TextureFactory.Hash(u, v, 141) - 0.5f) * 0.08f));
                px[(v * 256) + u] = TextureFactory.ToC32(col * weave);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// A tall 256x512 wall: base colour times Lum, plus a water stain near v = 0 when damp is set.
    /// </summary>
    static Texture2D Wall(string name, Color c, int seed, float damp)
    {
        var tex = TextureFactory.NewTex(256, 512, name);
        var px = new UnityEngine.Color32[256 * 512];
        // The stain darkens blue most (0.55) and red least (0.72), shifting wet areas toward
        // brown.
        Color stain = new(c.r * 0.72f, c.g * 0.66f, c.b * 0.55f);
        // TexBake.Rows calls the lambda per row; each call writes only row y of px, so rows don't
        // depend on each other.
        TexBake.Rows(512, y =>
        {
            float v = (y + 0.5f) / 512f;
            for (int x = 0; x < 256; x++)
            {
                float u = (x + 0.5f) / 256f;
                Color col = c * Lum(u, v, seed, 2, 3, 0.07f, 64, 128, 0.025f);
                if (damp > 0f)
                {
                    float wet = TextureFactory.Fbm(u, v, 3, 4, 4, seed + 31);
                    // floor is 1 at v = 0 and falls to 0 at v = 0.25; at the bottom a stain starts
                    // once wet passes about 0.17 and is full at about 0.54, while above v = 0.25
                    // it needs wet above about 0.83.
                    float floor = Mathf.Clamp01(1f - (v / 0.25f));
                    float pool = Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01(((wet * 0.9f) + (floor * 0.6f) - 0.75f) * 3f));
                    col = Color.Lerp(col, stain, pool * damp);
                }
                px[(y * 256) + x] = TextureFactory.ToC32(col);
            }
        });
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// Blurred luminance of the carpet loop photo, if it could be loaded.
    /// </summary>
    internal static bool LoopPhoto(out float[]? lum, out int w, out int h)
    {
        // Loads on the first call only; if the photo never loaded, w and h stay 0 and the result
        // is false.
        LoadLoop();
        lum = loopLum;
        w = loopW;
        h = loopH;
        return lum != null;
    }

    /// <summary>
    /// Returns null when the photo is unavailable, so Carpet falls back to noise.
    /// </summary>
    static Texture2D? LoopCarpet(string name, Color c, int seed)
    {
        LoadLoop();
        return LoopCarpetFrom(name, c, seed);
    }

    /// <summary>
    /// Photo state shared by every HOME carpet: blurred luminance, its pre-blur mean, the size, and
    /// the 1024x1024 multiplier and warmth maps built on first use.
    /// </summary>
    static float[]? loopLum;
    static float[]? loopMul;
    static float[]? loopWarm;
    static int loopW, loopH;
    static float loopMean;
    /// <summary>
    /// Set before loading, so a missing or failed photo is not retried.
    /// </summary>
    static bool loopTried;

    static void LoadLoop()
    {
        if (!loopTried)
        {
            loopTried = true;
            try
            {
                // ImageConversion.LoadImage decodes JPEG as well as PNG and resizes the 2x2
                // placeholder texture to the image size.
                byte[]? png = ModelLibrary.Bytes("carpet_loop.jpg");
                var tmp = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (png != null && ImageConversion.LoadImage(tmp, png))
                {
                    loopW = tmp.width;
                    loopH = tmp.height;
                    var pix = tmp.GetPixels32();
                    loopLum = new float[pix.Length];
                    double sum = 0;
                    for (int i = 0; i < pix.Length; i++)
                    {
                        // Rec. 601 luma weights turn each pixel into a 0 to 1 brightness.
                        loopLum[i] = ((0.299f * pix[i].r) + (0.587f * pix[i].g)
                            + (0.114f * pix[i].b)) / 255f;
                        sum += loopLum[i];
                    }
                    // The mean is taken before blurring and later sets the reference for carpet
                    // contrast.
                    loopMean = (float)(sum / pix.Length);
                    // Two passes of a separable 5-tap box blur, horizontal into box and then
                    // vertical back into loopLum; the indices wrap, so the photo stays tileable at
                    // its seams.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        int gw = tmp.width, gh = tmp.height;
                        var box = new float[loopLum.Length];
                        for (int y = 0; y < gh; y++)
                        {
                            for (int x = 0; x < gw; x++)
                            {
                                float s = 0;
                                for (int dx = -2; dx <= 2; dx++)
                                {
                                    s += loopLum[(y * gw) + ((x + dx + gw) % gw)];
                                }
                                box[(y * gw) + x] = s / 5f;
                            }
                        }
                        for (int y = 0; y < gh; y++)
                        {
                            for (int x = 0; x < gw; x++)
                            {
                                float s = 0;
                                for (int dy = -2; dy <= 2; dy++)
                                {
                                    s += box[((y + dy + gh) % gh * gw) + x];
                                }
                                loopLum[(y * gw) + x] = s / 5f;
                            }
                        }
                    }
                }
                // Destroyed whether or not decoding succeeded; only the float arrays are kept.
                UnityEngine.Object.Destroy(tmp);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Carpet] carpet_loop.jpg: " + e.Message);
            }
            // Logs once either way, at warning level, naming the carpet source in use.
            Plugin.Log.LogWarning(loopLum != null
                ? $"[Carpet] HOME carpets from carpet_loop.jpg ({loopW}x{loopH})."
                : "[Carpet] carpet_loop.jpg missing: the generated carpet stays.");
        }
    }

    /// <summary>
    /// Builds one HOME carpet by tinting the shared multiplier map; the map is built on the first
    /// call and reused for every colour, so all HOME carpets share one pile pattern.
    /// </summary>
    static Texture2D? LoopCarpetFrom(string name, Color c, int seed)
    {
        if (loopLum == null)
        {
            return null;
        }

        if (loopMul == null)
        {
            int w = loopW, h = loopH;
            var lum = loopLum;
            var mul = new float[1024 * 1024];
            var warmA = new float[1024 * 1024];
            float mean = loopMean;
            TexBake.Rows(1024, y =>
            {
                float v = (y + 0.5f) / 1024f;
                for (int x = 0; x < 1024; x++)
                {
                    float u = (x + 0.5f) / 1024f;
                    // Bilinear sample of the blurred photo at pixel coordinates, wrapping both
                    // axes so negative or overlarge positions repeat the photo.
                    float L(float px, float py)
                    {
                        int x0 = Mathf.FloorToInt(px), y0 = Mathf.FloorToInt(py);
                        float fx = px - x0, fy = py - y0;
                        int xa = ((x0 % w) + w) % w, xb = (xa + 1) % w;
                        int ya = ((y0 % h) + h) % h, yb = (ya + 1) % h;
                        return ((lum[(ya * w) + xa] * (1 - fx))
                            + (lum[(ya * w) + xb] * fx)) * (1 - fy)
                            + (((lum[(yb * w) + xa] * (1 - fx))
                            + (lum[(yb * w) + xb] * fx)) * fy);
                    }
                    // Three views of the photo, each tiled twice across the texture: straight,
                    // mirrored with an offset, and offset only, so the repeats of one view are
                    // broken up by the others.
                    float lo = L(u * 2 * w, v * 2 * h);
                    float hi = L(((1 - u) * 2 * w) + (0.37f * w), ((1 - v) * 2 * h) + (0.61f * h));
                    float h3 = L((u * 2 * w) + (0.53f * w), (v * 2 * h) + (0.29f * h));
                    // Low-frequency noise masks choose between the views; zone2 is capped at 0.7,
                    // so the third view never fully replaces the first blend.
                    float zone = Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01((TextureFactory.Fbm(u, v, 3, 3, 3, 731) - 0.35f) * 3.3f));
                    float zone2 = Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01((TextureFactory.Fbm(u, v, 4, 4, 3, 743) - 0.40f) * 3.3f))
                        * 0.7f;
                    float band = Mathf.Lerp(Mathf.Lerp(lo, hi, zone), h3, zone2);
                    // Photo contrast is cut to 18% around the mean: with mean 0.4 and band 0.5,
                    // scale = 1 + 0.25 * 0.18 = 1.045.
                    float scale = 1f + ((band - mean) / mean * 0.18f);
                    // Broad mottling of up to ±10% and a finer ±4%, if Fbm lies in 0 to 1.
                    float mottle = 1f
                        + ((TextureFactory.Fbm(u, v, 3, 3, 4, 771) - 0.5f) * 0.2f)
                        + ((TextureFactory.Fbm(u, v, 5, 5, 3, 783) - 0.5f) * 0.08f);
                    mul[(y * 1024) + x] = scale * mottle;
                    // A small warmth shift of up to ±1.5%, added later to red and taken from blue.
                    warmA[(y * 1024) + x] = (TextureFactory.Fbm(u, v, 2, 2, 3, 797) - 0.5f)
                        * 0.03f;
                }
            });
            loopMul = mul;
            loopWarm = warmA;
        }

        var tex = TextureFactory.NewTex(1024, 1024, name);
        var px = new UnityEngine.Color32[1024 * 1024];
        var luT = loopMul;
        var warm = loopWarm;
        TexBake.Rows(1024, y =>
        {
            for (int x = 0; x < 1024; x++)
            {
                int p = (y * 1024) + x;
                float l = luT[p];
                float wa = warm[p];
                // Green takes the plain multiplier; red and blue move in opposite directions by
                // wa.
                px[p] = TextureFactory.ToC32(new Color(
                    c.r * l * (1f + wa),
                    c.g * l,
                    c.b * l * (1f - wa)));
            }
        });
        tex.SetPixels32(px);
        // The first Apply keeps the pixels readable because Compress works on that CPU copy; the
        // second Apply then releases it without rebuilding mipmaps.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        tex.Compress(false);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// HOME carpets use the loop photo when it loaded; all others, and damp carpets,
    /// are generated from noise with optional wet patches.
    /// </summary>
    static Texture2D Carpet(string name, Color c, int seed, float damp)
    {
        // HOME carpets use the image from carpet_loop.jpg.
        // The base colour tints the image; the pile pattern comes from the image.
        if (name.StartsWith("BR_home_carpet") && damp <= 0f)
        {
            // The photo path covers every undamped Surface name starting BR_home_carpet, including
            // all shades; a null result drops through to the generated carpet.
            var loop = LoopCarpet(name, c, seed);
            if (loop != null)
            {
                return loop;
            }
        }
        var tex = TextureFactory.NewTex(512, 512, name);
        var px = new UnityEngine.Color32[512 * 512];
        Color wet = c * 0.7f;
        TexBake.Rows(512, y =>
        {
            float v = (y + 0.5f) / 512f;
            for (int x = 0; x < 512; x++)
            {
                float u = (x + 0.5f) / 512f;
                // Per-pixel grit (±3.5%) and fine pile noise (±2.5%) are added to the Lum
                // multiplier, not multiplied in.
                float grit = TextureFactory.Hash(x, y, seed) - 0.5f;
                float pile = TextureFactory.Noise(u, v, 128, 128, seed + 3) - 0.5f;
                Color col = c * (Lum(u, v, seed, 2, 2, 0.06f, 32, 32, 0.03f)
                    + (grit * 0.07f) + (pile * 0.05f));
                if (damp > 0f)
                {
                    float d = TextureFactory.Fbm(u, v, 2, 2, 4, seed + 41);
                    // Wet patches start where Fbm passes 0.58, are full at 0.78, and are scaled by
                    // damp toward the 70% colour.
                    float pool = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.58f) * 5f)) * damp;
                    col = Color.Lerp(col, wet, pool);
                }
                px[(y * 512) + x] = TextureFactory.ToC32(col);
            }
        });
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// Plain ceiling: faint Lum variation and, with damp, darkening of up to 0.4 * damp where Fbm
    /// exceeds 0.6 (full only at 1.1).
    /// </summary>
    static Texture2D Ceiling(string name, Color c, int seed, float damp)
    {
        var tex = TextureFactory.NewTex(256, 256, name);
        var px = new UnityEngine.Color32[256 * 256];
        TexBake.Rows(256, y =>
        {
            float v = (y + 0.5f) / 256f;
            for (int x = 0; x < 256; x++)
            {
                float u = (x + 0.5f) / 256f;
                Color col = c * Lum(u, v, seed, 2, 2, 0.05f, 64, 64, 0.02f);
                if (damp > 0f)
                {
                    float d = TextureFactory.Fbm(u, v, 2, 2, 3, seed + 9);
                    col *= 1f - (Mathf.Clamp01((d - 0.6f) * 2f) * damp * 0.4f);
                }
                px[(y * 256) + x] = TextureFactory.ToC32(col);
            }
        });
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// 2x2 grid of ceiling tiles with bars between them; longZ stretches each tile along V.
    /// </summary>
    static Texture2D DropCeiling(string name, Color c, int seed, float damp, bool longZ = false)
    {
        var tex = TextureFactory.NewTex(256, 256, name);
        var px = new UnityEngine.Color32[256 * 256];
        Color bar = c * 0.93f;
        Color stain = new(c.r * 0.82f, c.g * 0.75f, c.b * 0.6f);
        TexBake.Rows(256, y =>
        {
            float v = (y + 0.5f) / 256f;
            for (int x = 0; x < 256; x++)
            {
                float u = (x + 0.5f) / 256f;
                // lx and ly are positions within a 128-pixel tile; with longZ a tile spans all 256
                // rows, giving two tall tiles instead of four.
                int lx = x % 128;
                int ly = longZ ? y : (y % 128);
                int span = longZ ? 256 : 128;
                // edge is the pixel distance to the nearest tile border: 0 is a dark bar pixel
                // (0.97), 1 a lit bar pixel (1.06), 2 and 3 a bevelled rim at 0.95. E.g. x = 130,
                // y = 5 gives lx = 2 and edge 2, a rim pixel of tile 1.
                int edge = Mathf.Min(Mathf.Min(lx, 127 - lx),
                    Mathf.Min(ly, span - 1 - ly));
                Color col;
                if (edge < 2)
                {
                    col = bar * (edge == 1 ? 1.06f : 0.97f);
                }
                else
                {
                    // Tile index 0 to 3 (0 or 1 with longZ), so each tile gets its own ±2.5% shade
                    // from the hash.
                    int batch = (x / 128) + (2 * (longZ ? 0 : (y / 128)));
                    float shade = 1f + ((TextureFactory.Hash(batch, 3, seed) - 0.5f) * 0.05f);
                    col = c * shade * (edge < 4 ? 0.95f : 1f);
                    float dust = TextureFactory.Hash(x, y, seed + 1);
                    // With a uniform hash, about 1.5% of pixels get dark specks (0.82) and 2.5%
                    // lighter ones (0.92).
                    if (dust > 0.985f)
                    {
                        col *= 0.82f;
                    }
                    else if (dust > 0.96f)
                    {
                        col *= 0.92f;
                    }
                    col *= 1f + ((TextureFactory.Noise(u, v, 32, 32, seed + 2) - 0.5f) * 0.05f);
                    if (damp > 0f)
                    {
                        float d = TextureFactory.Fbm(u, v, 2, 2, 4, seed + 5);
                        // Stains start at Fbm 0.6 and are full at 0.85, scaled by damp.
                        col = Color.Lerp(col, stain,
                            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.6f) * 4f)) * damp);
                    }
                }
                px[(y * 256) + x] = TextureFactory.ToC32(col);
            }
        });
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// Flat colour with a light noise grain.
    /// </summary>
    static Texture2D Flat(string name, Color c, float grain, int seed)
    {
        var tex = TextureFactory.NewTex(128, 128, name);
        var px = new UnityEngine.Color32[128 * 128];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float u = (x + 0.5f) / 128f;
                float v = (y + 0.5f) / 128f;
                // Grain is the full noise swing: home_trim's 0.01 moves brightness by at most
                // ±0.5%.
                px[(y * 128) + x] = TextureFactory.ToC32(c * (1f
                    + ((TextureFactory.Noise(u, v, 16, 16, seed) - 0.5f) * grain)));
            }
        }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// Bricks or tiles: optional running bond, mortar joints, per-unit shade and speckle.
    /// </summary>
    internal static Texture2D Masonry(string name, Color unit, Color mortar,
        int cols, int rows, bool bond, float joint, float vary, int seed)
    {
        var tex = TextureFactory.NewTex(512, 512, name);
        var px = new UnityEngine.Color32[512 * 512];
        for (int y = 0; y < 512; y++)
        {
            for (int x = 0; x < 512; x++)
            {
                float u = (x + 0.5f) / 512f;
                float v = (y + 0.5f) / 512f;
                int row = Mathf.FloorToInt(v * rows);
                // Running bond shifts odd rows by half a unit, so s runs up to cols + 0.5.
                float s = (u * cols) + (bond && (row & 1) == 1 ? 0.5f : 0f);
                int col = Mathf.FloorToInt(s);
                float fx = s - col;
                float fy = (v * rows) - row;
                // Horizontal distance to the unit edge is rescaled by rows / cols, so both
                // distances are in row heights on this square texture; r is the nearer one.
                float qx = Mathf.Min(fx, 1f - fx) * rows / cols;
                float qy = Mathf.Min(fy, 1f - fy);
                float r = Mathf.Min(qx, qy);
                // Mortar fills where r is below joint and blends into brick over the next 0.035
                // row heights; for painted brick (13 rows, joint 0.07) that is about 2.8 pixels
                // each side of an edge.
                float g = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - joint) / 0.035f));
                // The column index wraps, so the half unit cut off at the right of a shifted row
                // shares its shade with the half at the left, and the texture tiles.
                float brick = 1f + ((TextureFactory.Hash(((col % cols) + cols) % cols, row, seed)
                    - 0.5f) * vary);
                float speck = 1f + ((TextureFactory.Noise(u, v, 24, 24, seed + 3) - 0.5f) * 0.06f);
                Color col2 = Color.Lerp(mortar, unit * brick, g) * speck;
                px[(y * 512) + x] = TextureFactory.ToC32(col2);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    static Texture2D Can(string name, bool dead)
    {
        var tex = TextureFactory.NewTex(64, 64, name);
        var px = new UnityEngine.Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float dx = ((x + 0.5f) / 64f) - 0.5f;
                float dy = ((y + 0.5f) / 64f) - 0.5f;
                float r = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                Color col = dead ? new Color(0.45f, 0.45f, 0.44f) : new Color(0.98f, 0.99f, 1f);
                // Darkens with squared radius from 1 at the centre to 0.82 at the edge midpoints;
                // Mathf.Lerp clamps t, so the corners (r² = 2) also stay at 0.82.
                col *= Mathf.Lerp(1f, 0.82f, r * r);
                px[(y * 64) + x] = TextureFactory.ToC32(col);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    static Texture2D Square(string name, bool dead)
    {
        var tex = TextureFactory.NewTex(64, 64, name);
        var px = new UnityEngine.Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // A 3-pixel light frame around a lit or dead face.
                Color col = Mathf.Min(Mathf.Min(x, 63 - x), Mathf.Min(y, 63 - y)) < 3
                    ? new Color(0.78f, 0.76f, 0.7f)
                    : (dead ? new Color(0.5f, 0.49f, 0.46f) : new Color(1f, 0.98f, 0.92f));
                px[(y * 64) + x] = TextureFactory.ToC32(col);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// One recessed panel spanning u 0.2 to 0.8 and v 0.15 to 0.85 over veneer grain.
    /// </summary>
    static Texture2D SmallDoor(string name)
    {
        const int w = 192, h = 256;
        var tex = TextureFactory.NewTex(w, h, name);
        var px = new UnityEngine.Color32[w * h];
        Color white = new(0.88f, 0.875f, 0.85f);
        TexBake.Rows(h, y =>
        {
            float v = (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                float shade = 1f;
                if (u >= 0.2f && u <= 0.8f && v >= 0.15f && v <= 0.85f)
                {
                    // Horizontal distances are scaled by 0.75 (192 / 256) so both insets share
                    // pixel units: a groove under 0.012 at 0.78, a highlight to 0.035 at 1.06,
                    // then the face at 0.97.
                    float inset = Mathf.Min(Mathf.Min((u - 0.2f) * 0.75f,
                        (0.8f - u) * 0.75f), Mathf.Min(v - 0.15f, 0.85f - v));
                    shade = inset < 0.012f ? 0.78f : (inset < 0.035f ? 1.06f : 0.97f);
                }
                // Veneer is sampled with v scaled by h / w, so the grain keeps square proportions
                // on a non-square texture.
                px[(y * w) + x] = TextureFactory.ToC32(white
                    * (shade + (Veneer.At(u * 1.5f, v * 1.5f * h / w) * 0.45f)));
            }
        });
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    static Texture2D Door(string name, bool louver)
    {
        // Louvred doors use a 128x256 texture, panel doors 256x512.
        int w = louver ? 128 : 256;
        int h = louver ? 256 : 512;
        var tex = TextureFactory.NewTex(w, h, name);
        var px = new UnityEngine.Color32[w * h];
        Color white = new(0.88f, 0.875f, 0.85f);
        // Three panel rows given as v ranges, each split into a left and a right panel (u 0.13 to
        // 0.45 and 0.55 to 0.87), six panels in all.
        float[] rowsY0 = [0.110f, 0.428f, 0.780f];
        float[] rowsY1 = [0.368f, 0.720f, 0.930f];
        TexBake.Rows(h, y =>
        {
            float v = (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                float shade = 1f;
                if (louver)
                {
                    if (u > 0.14f && u < 0.86f && v > 0.06f && v < 0.94f)
                    {
                        // Thirty-four slats over the full height, each with a 0.72 gap and a 0.86
                        // shadow before the lit face.
                        float f = (v * 34f) % 1f;
                        shade = f < 0.18f ? 0.72f : (f < 0.30f ? 0.86f : 1f);
                    }
                    else if (Mathf.Abs(u - 0.14f) < 0.01f || Mathf.Abs(u - 0.86f) < 0.01f)
                    {
                        shade = 0.85f;
                    }
                }
                else
                {
                    // Faint Fbm grain of ±1.25% across the whole door, with v doubled so it
                    // stretches vertically.
                    shade = 1f + ((TextureFactory.Fbm(u, v * 2f, 3, 9, 3, 921) - 0.5f) * 0.025f);
                    for (int row = 0; row < 3; row++)
                    {
                        for (int panel = 0; panel < 2; panel++)
                        {
                            float cx0 = panel == 0 ? 0.13f : 0.55f;
                            float cx1 = panel == 0 ? 0.45f : 0.87f;
                            if (u < cx0 || u > cx1 || v < rowsY0[row] || v > rowsY1[row])
                            {
                                continue;
                            }
                            // Horizontal insets are halved (w / h = 0.5) to match the vertical
                            // ones in pixel terms.
                            float l = (u - cx0) * 0.5f, r = (cx1 - u) * 0.5f;
                            float t = v - rowsY0[row], b = rowsY1[row] - v;
                            float inset = Mathf.Min(Mathf.Min(l, r), Mathf.Min(t, b));
                            // Bands by inset: a groove under 0.005 darkens to 0.74, a bevel up to
                            // 0.022 takes a tone from its nearest edge, and the raised field is
                            // 0.985.
                            if (inset < 0.005f)
                            {
                                shade *= 0.74f;
                            }
                            else if (inset < 0.022f)
                            {
                                // inset equals one of l, r, t or b exactly, so these tests find
                                // the nearest edge, with ties going to b, then l, then r: the
                                // rowsY1 side gets 1.10, left 1.05, right 0.90, the rowsY0 side
                                // 0.84.
                                float tone = inset == b ? 1.10f : (inset == l ? 1.05f
                                    : (inset == r ? 0.90f : 0.84f));
                                // The tone eases toward 1 by up to 35% across the bevel: at inset
                                // 0.022 a 1.10 tone becomes 1.065.
                                shade *= Mathf.Lerp(tone, 1f, (inset - 0.005f) / 0.017f * 0.35f);
                            }
                            else
                            {
                                shade *= 0.985f;
                            }
                        }
                    }
                }
                px[(y * w) + x] = TextureFactory.ToC32(white
                    * (shade + (Veneer.At(u * 1.5f, v * 1.5f * h / w) * 0.45f)));
            }
        });
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }
}
