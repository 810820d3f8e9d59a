using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
    /// <summary>
    /// One material, end to end: what a material LOOKS like and how it is MADE live on the same line.
    /// </summary>
    internal sealed class MaterialSpec
    {
        public string Key;
        public Func<Texture2D> Texture;
        public Color Tint = Color.white;
        /// <summary>
        /// Defaults match the optional parameters of the short Register overload, so both paths
        /// give the same material.
        /// </summary>
        public float Smoothness = 0.2f;
        public float Metallic;

        public bool Emissive;
        public float EmissionScale = 1f;

        public Vector2 Tiling = Vector2.one;

        public Color EmissionTint = Color.white;
        public Func<Texture2D> NormalMap;
        public Func<Texture2D> MaskMap;
    }

    internal static class MaterialLibrary
    {
        /// <summary>Prefix of the mesh objects named after their material key.</summary>
        public const string MeshPrefix = "Mesh_";

        /// <summary>Separates a key from its variant index ('~1', '~2', ...).</summary>
        public const char VariantSeparator = '~';

        /// <summary>Every registered material spec.</summary>
        public static IEnumerable<MaterialSpec> All => specs.Values;

        public static void Register(MaterialSpec spec)
        {
            // Null specs and specs without a key are silently ignored.
            if (spec == null || string.IsNullOrEmpty(spec.Key)) return;
            // Last registration wins; re-registering a key replaces the earlier spec.
            specs[spec.Key] = spec;
        }

        public static void Register(string key, Func<Texture2D> texture, float smoothness = 0.2f,
            float metallic = 0f, bool emissive = false, Color? tint = null, float emissionScale = 1f,
            Color? emissionTint = null)
            => Register(new MaterialSpec { Key = key, Texture = texture, Smoothness = smoothness,
                Metallic = metallic, Emissive = emissive, Tint = tint ?? Color.white,
                EmissionScale = emissionScale, EmissionTint = emissionTint ?? Color.white });

        public static bool Has(string key) => key != null && specs.ContainsKey(key);

        public static List<string> VariantsOf(string key)
        {
            var variants = new List<string>();
            if (key == null) return variants;
            if (Has(key)) variants.Add(key);
            // Variants must be numbered without gaps from ~1; the loop stops at the first missing
            // number and never goes past ~15.
            for (int i = 1; i < 16 && Has($"{key}{VariantSeparator}{i}"); i++)
                variants.Add($"{key}{VariantSeparator}{i}");
            return variants;
        }

        public static MaterialSpec Spec(string key)
            => key != null && specs.TryGetValue(key, out var s) ? s : null;

        public static bool IsEmissive(string key) => Spec(key)?.Emissive == true;

        /// <summary>The emissive colour a material's EmissionTint names (white = the base emission, unchanged), scaled by the base emission's brightness.</summary>
        public static Color GlowColor(MaterialSpec s, Color baseEmission)
        {
            // Color equality compares components, so any non-white tint replaces the base hue and
            // keeps only its brightness, e.g. tint (1,0.5,0) on base (0,0,2) gives (2,1,0).
            if (s != null && s.EmissionTint != Color.white)
                return s.EmissionTint * baseEmission.maxColorComponent;
            return baseEmission;
        }

        /// <summary>The material key a mesh object's name carries after <see cref="MeshPrefix"/>, or null.</summary>
        public static string KeyFromObjectName(string objectName)
        {
            if (objectName == null || !objectName.StartsWith(MeshPrefix)) return null;
            return objectName.Substring(MeshPrefix.Length);
        }

        public static void CollectUsedKeys(IEnumerable<GameObject> roots)
        {
            foreach (var root in roots)
            {
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    var key = KeyFromObjectName(t.name);
                    // Only names that match a registered key are collected; other "Mesh_" objects
                    // are skipped.
                    if (key != null && specs.ContainsKey(key)) UsedKeys.Add(key);
                }
            }
        }

        public static void PrewarmTextures()
        {
            foreach (var spec in specs.Values)
            {
                // An empty UsedKeys means nothing has been collected yet, so every spec is
                // prewarmed rather than none.
                if (UsedKeys.Count > 0 && !UsedKeys.Contains(spec.Key)) continue;
                // A failing texture generator is logged and skipped so one bad spec does not stop
                // the rest.
                try { Plugin.Keep(spec.Texture?.Invoke()); }
                catch (Exception e) { Plugin.Log.LogError($"Texture '{spec.Key}' failed to generate: {e}"); }
            }
        }

        /// <summary>Builds a material for every spec not built yet; once used keys are collected, only for those.</summary>
        public static void BuildAll(Func<MaterialSpec, Material> maker)
        {
            foreach (var spec in specs.Values)
            {
                // Already-built keys are skipped, so calling this again only builds specs
                // registered since; an Override'd key is never rebuilt.
                if (built.ContainsKey(spec.Key)) continue;
                if (UsedKeys.Count > 0 && !UsedKeys.Contains(spec.Key)) continue;
                // Unlike PrewarmTextures, an exception from maker is not caught and stops the
                // loop.
                built[spec.Key] = Plugin.Keep(maker(spec));
            }
        }

        public static Material Get(string key) => key != null && built.TryGetValue(key, out var m) ? m : null;

        /// <summary>Slot a runtime-built material over a key.</summary>
        public static void Override(string key, Material m)
        {
            // Null keys or materials are ignored; a later BuildAll leaves this entry alone because
            // the key is now present.
            if (key != null && m != null) built[key] = m;
        }

        private static readonly Dictionary<string, MaterialSpec> specs = new Dictionary<string, MaterialSpec>();
        private static readonly Dictionary<string, Material> built = new Dictionary<string, Material>();
        public static readonly HashSet<string> UsedKeys = new HashSet<string>();
    }
}
