using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// None is the enum's zero value, so a BiomeDef that never sets Pillars gets None.
/// </summary>
internal enum PillarStyle { None, Scaled, Pole }

/// <summary>
/// One Backrooms look, as data.
/// </summary>
internal sealed class BiomeDef
{
    public string Id;
    public string DisplayName;

    public string WallKey, FloorKey, CeilingKey, PanelKey, DeadPanelKey, TrimKey;
    public string FloorTag = "Carpet";
    public float CeilingHeight = 4.4f;
    public PillarStyle Pillars;
    public bool Arches;
    public float ArchChance = 1f;
    public bool Pilasters;
    public bool NoVoids;
    public float CeilingUvScale;
    public float CeilingTile = 0f;

    public float FloorUvScale = 2f;
    /// <summary>Chance per level of the speaker loop; -1 leaves it unset.</summary>
    public float SpeakerChance = -1f;
    public string FixedTrack;
    public float CrtTvChance;

    public bool NoCeilingLights;

    public string WaterKey, DeepWaterKey;

    public float WallLightSpacing = 5.5f;
    public PanelShape Panels = PanelShape.Rect;
    public float PanelSize = 0.6f;
    public float LightIntensity = 1f;
    public float LightRange, PanelSpacing = 4f;
    public int LightEvery = 2;
    public float DeadPanelChance = 0.05f;
    public Color LightTint = new(1f, 0.97f, 0.88f);
    public float PanelEmission = 1f;

    /// <summary>Deferred: the ambient clip is only made when asked for.</summary>
    public Func<AudioClip> Ambient;
    public float AmbientVolume = 0.25f, HumVolume = 1f;
    public float HumPitch = 1f;
    public bool AirHum;
    public float HumCutoff;

    public float FurnitureDensity = 0.5f, FeatureChance = 0.15f;
    public List<string> FurnitureThemes = new();

    public float Weight = 1;
    public bool CanStart;

    public BiomeDef With(Action<BiomeDef> edit)
    {
        // MemberwiseClone is shallow. The copy shares the FurnitureThemes list and the Ambient
        // delegate with the original, so adding a theme through the copy changes both. Colors and
        // numbers are copied.
        var b = (BiomeDef)MemberwiseClone();
        edit(b);
        return b;
    }
}

/// <summary>
/// One recolourable material as data: its texture generators, tint and
/// surface settings.
/// </summary>
internal sealed class MaterialSpec
{
    public string Key;
    public System.Func<Texture2D> Texture;
    public Color Tint = Color.white;
    public float Smoothness = 0.2f;
    public float Metallic;
    public bool Emissive;
    /// <summary>Multiplier on this material's own emission.</summary>
    public float EmissionScale = 1f;
    /// <summary>Hue of the emission (see MaterialLibrary.GlowColor).
    /// White = no change.</summary>
    public Color EmissionTint = Color.white;
    public System.Func<Texture2D> NormalMap, MaskMap;
    public bool AlphaClip;
    public Vector2 Tiling = Vector2.one, Offset = Vector2.zero;
    public System.Func<Texture2D> VanillaBase;
    public string Vanilla;
}

/// <summary>
/// The material catalogue: specs registered by key, built once and shared.
/// Mesh children name their material as "Mesh_&lt;key&gt;"; variants of a key
/// are "key~1", "key~2" and so on.
/// </summary>
internal static class MaterialLibrary
{
    public const string MeshPrefix = "Mesh_";
    public const char VariantSeparator = '~';
    /// <summary>
    /// These use the variant separator followed by a letter, so "key~n" can never equal a numeric
    /// variant like "key~1".
    /// </summary>
    private const string NormalSuffix = "~n", MaskSuffix = "~m"; // tex aux cache keys
    public const string InvisibleKey = "feat_invisible";

    // -------- generative specs (built lazily, cached for both paths) --------

    static readonly Dictionary<string, MaterialSpec> specs = new();
    static readonly Dictionary<string, Material> built = new();
    /// <summary>
    /// Empty means "no filter": PrewarmTextures and BuildAll then treat every registered spec as
    /// used.
    /// </summary>
    public static readonly HashSet<string> UsedKeys = new();
    static readonly HashSet<string> warnedMissing = new();
    public static IEnumerable<MaterialSpec> All => specs.Values;

    /// <summary>Add or replace a material spec (re-registering overrides
    /// the key).</summary>
    public static void Register(MaterialSpec spec)
    {
        // A null spec or one without a key is dropped without a warning.
        if (spec != null && !string.IsNullOrEmpty(spec.Key)) specs[spec.Key] = spec;
    }

    /// <summary>Small textured-spec shorthand.</summary>
    public static void Register(string key, System.Func<Texture2D> texture,
        float smoothness = 0.2f, float metallic = 0f, bool emissive = false,
        Color? tint = null,
        float emissionScale = 1f, Color? emissionTint = null) =>
        Register(new MaterialSpec
        {
            Key = key, Texture = texture, Smoothness = smoothness,
            Metallic = metallic, Emissive = emissive,
            Tint = tint ?? Color.white, EmissionScale = emissionScale,
            EmissionTint = emissionTint ?? Color.white,
        });

    public static bool Has(string key) => key != null && specs.ContainsKey(key);

    /// <summary>Registered variants of a key:
    /// "pool_b" -> [pool_b, pool_b~1, pool_b~2…], stopping at the first gap.</summary>
    public static List<string> VariantsOf(string key)
    {
        var list = new List<string>();
        if (key == null) return list;
        if (Has(key)) list.Add(key);
        // Stops at the first missing number and never goes past ~15. With key~1 and key~3
        // registered, only key~1 is listed. The base key itself is optional.
        for (int i = 1; i < 16 && Has(key + VariantSeparator + i); i++)
            list.Add(key + VariantSeparator + i);
        return list;
    }

    public static MaterialSpec Spec(string key) =>
        key != null && specs.TryGetValue(key, out var s) ? s : null;
    public static bool IsEmissive(string key) => Spec(key)?.Emissive ?? false;
    /// <summary>On-screen glow colour (EmissionTint * brightness), falling
    /// back to the plain base emission.</summary>
    public static Color GlowColor(MaterialSpec s, Color baseEmission) =>
        s != null && s.EmissionTint != Color.white
            ? s.EmissionTint * baseEmission.maxColorComponent : baseEmission;

    /// <summary>Material key named by a decoration mesh object:
    /// "Mesh_col~1" -> "col~1" (null for anything that isn't a mesh child).</summary>
    public static string KeyFromObjectName(string objectName) =>
        objectName != null && objectName.StartsWith(MeshPrefix)
            ? objectName.Substring(MeshPrefix.Length) : null;

    /// <summary>Records which registered material keys the objects under
    /// the given roots name. The invisible material is always included.</summary>
    public static void CollectUsedKeys(IEnumerable<GameObject> roots)
    {
        // The invisible spec is registered lazily on the first call. Its texture is made on first
        // use and held by the closure.
        if (!specs.ContainsKey(MaterialLibrary.InvisibleKey))
        {
            Texture2D clear = null;
            Register(new MaterialSpec
            {
                Key = MaterialLibrary.InvisibleKey, AlphaClip = true, Smoothness = 0f,
                Texture = () => {
                    // Unity's null check also catches a destroyed texture, which is then
                    // recreated.
                    if (!clear)
                    {
                        clear = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "BR_invisible" };
                        // Default Color32 values are all zero, alpha included.
                        var px = new Color32[16]; // fully clear
                        clear.SetPixels32(px);
                        clear.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                    }
                    return clear;
                },
            });
        }
        // Added even when no root names it.
        UsedKeys.Add(MaterialLibrary.InvisibleKey);
        foreach (var root in roots)
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                var key = KeyFromObjectName(t.name);
                if (key != null && specs.ContainsKey(key)) UsedKeys.Add(key);
                // Multi-material decorations ride flattened object names
                // ("Mesh_ofc|featI"): every part names its material.
                if (t.name.IndexOf('|') >= 0)
                    foreach (var part in Array.ConvertAll(t.name.Split('|'), p => KeyFromObjectName(p) ?? p))
                        if (part.Length > 2 && specs.ContainsKey(part)) UsedKeys.Add(part);
            }
    }

    /// <summary>Loads every used texture (and, if enabled, its normal and
    /// mask maps) from the cache, generating and saving whatever is missing,
    /// then logs the slowest ones.</summary>
    public static void PrewarmTextures()
    {
        var timings = new List<(string key, double ms)>(); // which texture costs what
        var cacheKeys = new List<string>();
        foreach (var s in specs.Values)
            if (s.Texture != null
                && (UsedKeys.Count == 0 || UsedKeys.Contains(s.Key)))
                cacheKeys.Add(s.Key);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A config entry that doesn't exist yet counts as enabled.
        bool cacheMaps = Plugin.CfgTexCacheMaps == null || Plugin.CfgTexCacheMaps.Value;
        if (cacheMaps)
            foreach (var kv in specs)
                if (UsedKeys.Count == 0 || UsedKeys.Contains(kv.Key))
                {
                    if (kv.Value.NormalMap != null) cacheKeys.Add(kv.Key + NormalSuffix);
                    if (kv.Value.MaskMap != null) cacheKeys.Add(kv.Key + MaskSuffix);
                }
        // Everything is loaded in one batch before anything is generated, so a hit never pays for
        // generation.
        var hits = TexCache.LoadAll(cacheKeys);
        Plugin.Log.LogAlways($"[TexCache] {hits.Count} of {cacheKeys.Count} textures loaded from the cache " +
            $"in {sw.Elapsed.TotalMilliseconds:0} ms.");

        foreach (var s in specs.Values)
            if (UsedKeys.Count == 0 || UsedKeys.Contains(s.Key))
            {
                if (hits.TryGetValue(s.Key, out var hit))
                {
                    Plugin.Keep(hit);
                    // Swapping the generator for the loaded texture means later reads never
                    // regenerate.
                    s.Texture = () => hit;
                }
                else
                {
                    var texWatch = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // If the generator throws, the error is logged and the spec keeps its
                        // generator, but the time spent is still recorded. If it returns nothing,
                        // the generator is also left in place.
                        var made = s.Texture?.Invoke();
                        Plugin.Keep(made);
                        TexCache.Save(s.Key, made);
                        if (made) s.Texture = () => made;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"Texture '{s.Key}' failed to generate: {ex}");
                    }
                    timings.Add((s.Key, texWatch.Elapsed.TotalMilliseconds));
                }
            }

        // Maps come after the base textures. Their timing covers both maps of a key together.
        if (cacheMaps)
            foreach (var kv in specs)
                if (UsedKeys.Count == 0 || UsedKeys.Contains(kv.Key))
                {
                    var mapWatch = System.Diagnostics.Stopwatch.StartNew();
                    if (kv.Value.NormalMap != null)
                        kv.Value.NormalMap = CachedMap(kv.Key + NormalSuffix, kv.Value.NormalMap, hits);
                    if (kv.Value.MaskMap != null)
                        kv.Value.MaskMap = CachedMap(kv.Key + MaskSuffix, kv.Value.MaskMap, hits);
                    double edgeModeMs = mapWatch.Elapsed.TotalMilliseconds;
                    // only log the ones that were a real wait.
                    if (edgeModeMs > 1) timings.Add((kv.Key + " maps", edgeModeMs));
                }
        // The index is written once, after every save in this pass.
        TexCache.WriteIndex();
        // Slowest first, and at most 15 are listed.
        timings.Sort((a, b) => b.ms.CompareTo(a.ms));
        Plugin.Log.LogAlways("[Timing] slowest textures: " +
            string.Join(", ", timings.GetRange(0, Math.Min(15, timings.Count))
                .ConvertAll(t => $"{t.key} {t.ms:0} ms")));
    }

    /// <summary>
    /// A spec's normal/mask map rewritten to come off the cache: a hit
    /// replaces the generator, a miss computes once and saves. Falls back
    /// to the original generator if it returns nothing or throws.
    /// </summary>
    private static System.Func<Texture2D> CachedMap(string key,
        System.Func<Texture2D> make, Dictionary<string, Texture2D> cached)
    {
        if (cached.TryGetValue(key, out var hit))
        {
            Plugin.Keep(hit);
            return () => hit;
        }
        Texture2D made = null;
        try
        {
            made = make();
            // On a null result nothing is saved and the original generator is handed back, so the
            // next call runs it again.
            if (made == null) return make;
            Plugin.Keep(made);
            TexCache.Save(key, made);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Map '{key}' failed to generate: {ex}");
            return make;
        }
        return () => made;
    }

    /// <summary>Builds every used spec that isn't built yet.</summary>
    public static void BuildAll(System.Func<MaterialSpec, Material> maker)
    {
        // Each key is built once. A spec registered later is picked up by a later call, and
        // replacing a built material goes through Override.
        foreach (var s in specs.Values)
            if (!built.ContainsKey(s.Key) && (UsedKeys.Count == 0 || UsedKeys.Contains(s.Key)))
                built[s.Key] = Plugin.Keep(maker(s));
    }

    public static Material Get(string key) =>
        key != null && built.TryGetValue(key, out var m) ? m : null;

    /// <summary>The built material for a key, else the fallback (warned
    /// once per key), else the Level 0 wall.</summary>
    public static Material GetOr(string key, string fallback)
    {
        var m = Get(key);
        if (m) return m;
        // HashSet.Add is false for repeats, so each missing key warns only once.
        if (key != null && warnedMissing.Add(key))
            Plugin.Log.LogWarning($"[Materials] '{key}' was never built (not used at boot): drawn as '{fallback ?? "l0_wallpaper"}' instead of magenta.");
        // Tries the fallback, then l0_wallpaper, then l0_wall. Returns null when none of them was
        // built.
        return Get(fallback) ?? Get("l0_wallpaper") ?? Get("l0_wall");
    }

    /// <summary>Replaces the shared built material of a key.</summary>
    public static void Override(string key, Material m)
    {
        // A null key or a null or destroyed material leaves the entry unchanged.
        if (key != null && m) built[key] = m;
    }
}
