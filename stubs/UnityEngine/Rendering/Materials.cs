// Stand-in for UnityEngine.Material, Shader and MaterialPropertyBlock (Unity's own engine is not available here):
// a material keeps its shader, properties (colours, floats, vectors, textures with scale and offset) and keywords;
// a shader knows the properties it declares, so HasProperty answers as the real shader would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();

        internal readonly HashSet<string> properties;

        Shader(string name, IEnumerable<string> props)
        {
            this.name = name;
            properties = new HashSet<string>(props);
        }

        // The HDRP shaders the game ships, with the properties src/ touches.
        static readonly string[] LitProps =
        {
            "_BaseColor", "_BaseColorMap", "_MainTex", "_Color", "_NormalMap", "_NormalScale", "_MaskMap", "_Metallic",
            "_Smoothness", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveIntensity", "_HeightMap", "_HeightAmplitude",
            "_DoubleSidedEnable", "_DoubleSidedNormalMode", "_DoubleSidedConstants", "_CullMode", "_CullModeForward",
            "_AlphaCutoff", "_AlphaCutoffEnable", "_SurfaceType", "_BlendMode", "_UseEmissiveIntensity", "_EmissiveExposureWeight",
            "_AORemapMin", "_AORemapMax", "_SmoothnessRemapMin", "_SmoothnessRemapMax", "_ZWrite", "_ZTestDepthEqualForOpaque",
        };
        static readonly string[] UnlitProps =
        {
            "_UnlitColor", "_UnlitColorMap", "_MainTex", "_Color", "_EmissiveColor", "_EmissiveColorMap", "_DoubleSidedEnable",
            "_CullMode", "_CullModeForward", "_AlphaCutoff", "_AlphaCutoffEnable", "_SurfaceType", "_BlendMode", "_ZWrite",
        };
        static readonly string[] DecalProps =
        {
            "_BaseColor", "_BaseColorMap", "_NormalMap", "_MaskMap", "_DecalBlend", "_AffectAlbedo", "_AffectNormal", "_EmissiveColor",
        };

        static Shader()
        {
            foreach (var s in new[] { new Shader("HDRP/Lit", LitProps), new Shader("HDRP/Unlit", UnlitProps), new Shader("HDRP/Decal", DecalProps) })
            {
                s.hideFlags = HideFlags.DontUnloadUnusedAsset;
                known[s.name] = s;
            }
        }

        public static Shader Find(string name) => name != null && known.TryGetValue(name, out var s) ? s : null;

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = idNames.Count + 1;
                    ids[name] = id;
                    idNames.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id) { lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : "#" + id; }

        public bool isSupported => true;
        public int renderQueue => name.Contains("Decal") ? 2000 : 2000;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colorProps = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floatProps = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectorProps = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> textureProps = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scaleProps = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> offsetProps = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> disabledPasses = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get => queue >= 0 ? queue : shader?.renderQueue ?? 2000; set => queue = value; }

        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTex); set => SetTextureScale(MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTex); set => SetTextureOffset(MainTex, value); }

        // Unity maps color/mainTexture to the shader's [MainColor]/[MainTexture] properties.
        string MainColor => shader != null && shader.properties.Contains("_BaseColor") ? "_BaseColor" : shader != null && shader.properties.Contains("_UnlitColor") ? "_UnlitColor" : "_Color";
        string MainTex => shader != null && shader.properties.Contains("_BaseColorMap") ? "_BaseColorMap" : shader != null && shader.properties.Contains("_UnlitColorMap") ? "_UnlitColorMap" : "_MainTex";

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set { keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k); }
        }

        public bool HasProperty(string name) => (shader != null && shader.properties.Contains(name))
            || colorProps.ContainsKey(name) || floatProps.ContainsKey(name) || vectorProps.ContainsKey(name) || textureProps.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetColor(string name, Color value) => colorProps[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => colorProps.TryGetValue(name, out var c) ? c : vectorProps.TryGetValue(name, out var v) ? (Color)v : DefaultColor(name);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        static Color DefaultColor(string name) => name.Contains("Emissive") ? Color.black : Color.white;

        public void SetFloat(string name, float value) => floatProps[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => floatProps.TryGetValue(name, out var f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);

        public void SetVector(string name, Vector4 value) => vectorProps[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string name) => vectorProps.TryGetValue(name, out var v) ? v : colorProps.TryGetValue(name, out var c) ? (Vector4)c : Vector4.zero;

        public void SetTexture(string name, Texture value) => textureProps[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => textureProps.TryGetValue(name, out var t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public string[] GetTexturePropertyNames() => (shader?.properties.Where(p => p.EndsWith("Map") || p == "_MainTex") ?? Enumerable.Empty<string>()).Union(textureProps.Keys).ToArray();

        public void SetTextureScale(string name, Vector2 value) => scaleProps[name] = value;
        public Vector2 GetTextureScale(string name) => scaleProps.TryGetValue(name, out var v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => offsetProps[name] = value;
        public Vector2 GetTextureOffset(string name) => offsetProps.TryGetValue(name, out var v) ? v : Vector2.zero;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
        public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out var v) ? v : "";
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            Fill(colorProps, mat.colorProps); Fill(floatProps, mat.floatProps); Fill(vectorProps, mat.vectorProps);
            Fill(textureProps, mat.textureProps); Fill(scaleProps, mat.scaleProps); Fill(offsetProps, mat.offsetProps);
            Fill(tags, mat.tags);
            keywords.Clear(); keywords.UnionWith(mat.keywords);
            disabledPasses.Clear(); disabledPasses.UnionWith(mat.disabledPasses);
            queue = mat.queue;
            enableInstancing = mat.enableInstancing;
            doubleSidedGI = mat.doubleSidedGI;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }

        static void Fill<TV>(Dictionary<string, TV> to, Dictionary<string, TV> from)
        {
            to.Clear();
            foreach (var kv in from) to[kv.Key] = kv.Value;
        }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public bool isEmpty => colors.Count + floats.Count + vectors.Count + textures.Count == 0;
        public void Clear() { colors.Clear(); floats.Clear(); vectors.Clear(); textures.Clear(); }

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.clear;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out var v) ? v : Vector4.zero;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;

        internal MaterialPropertyBlock Copy()
        {
            var b = new MaterialPropertyBlock();
            CopyTo(b);
            return b;
        }

        internal void CopyTo(MaterialPropertyBlock b)
        {
            foreach (var kv in colors) b.colors[kv.Key] = kv.Value;
            foreach (var kv in floats) b.floats[kv.Key] = kv.Value;
            foreach (var kv in vectors) b.vectors[kv.Key] = kv.Value;
            foreach (var kv in textures) b.textures[kv.Key] = kv.Value;
        }
    }
}
