// Stand-in for UnityEngine.Material, Shader and MaterialPropertyBlock (Unity's own engine is not available here):
// a material keeps its shader, properties (colours, floats, vectors, textures with scale and offset) and keywords;
// a shader knows the properties it declares, so HasProperty answers as the real shader would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Shader.Find finds only the three HDRP shaders registered in this stub's static constructor
    /// and gives null for any other name. Unity's Shader.Find finds any shader that is included in
    /// the build.
    /// </summary>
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

        /// <summary>
        /// IDs here are handed out in sequence from 1 in first-call order, and NameOf maps them
        /// back. Unity makes no promise about the values of its property IDs.
        /// </summary>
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

        // HDRP's opaque shaders (and its decals) draw in the geometry queue.
        public int renderQueue => 2000;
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
        int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        Material() { }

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

        /// <summary>
        /// Any name ever set on the material also counts here, so setting a colour or float makes
        /// HasProperty true. Unity's Material.HasProperty looks only at the properties the shader
        /// declares.
        /// </summary>
        public bool HasProperty(string name) => (shader != null && shader.properties.Contains(name))
            || colorProps.ContainsKey(name) || floatProps.ContainsKey(name) || vectorProps.ContainsKey(name) || textureProps.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetColor(string name, Color value) => colorProps[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        /// <summary>
        /// An unset colour here is white, or black when the name contains "Emissive". Unity gives
        /// the default value the shader declares for that property.
        /// </summary>
        public Color GetColor(string name) => colorProps.TryGetValue(name, out var c) ? c : vectorProps.TryGetValue(name, out var v) ? (Color)v : DefaultColor(name);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        static Color DefaultColor(string name) => name.Contains("Emissive") ? Color.black : Color.white;

        public void SetFloat(string name, float value) => floatProps[name] = value;
        /// <summary>
        /// An unset float here is 0. Unity gives the default value the shader declares.
        /// </summary>
        public float GetFloat(string name) => floatProps.TryGetValue(name, out var f) ? f : 0f;

        public void SetVector(string name, Vector4 value) => vectorProps[name] = value;

        public void SetTexture(string name, Texture value) => textureProps[name] = value;
        public Texture GetTexture(string name) => textureProps.TryGetValue(name, out var t) ? t : null;
        public string[] GetTexturePropertyNames() => (shader?.properties.Where(p => p.EndsWith("Map") || p == "_MainTex") ?? Enumerable.Empty<string>()).Union(textureProps.Keys).ToArray();

        public void SetTextureScale(string name, Vector2 value) => scaleProps[name] = value;
        public Vector2 GetTextureScale(string name) => scaleProps.TryGetValue(name, out var v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => offsetProps[name] = value;
        public Vector2 GetTextureOffset(string name) => offsetProps.TryGetValue(name, out var v) ? v : Vector2.zero;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            Fill(colorProps, mat.colorProps); Fill(floatProps, mat.floatProps); Fill(vectorProps, mat.vectorProps);
            Fill(textureProps, mat.textureProps); Fill(scaleProps, mat.scaleProps); Fill(offsetProps, mat.offsetProps);
            keywords.Clear(); keywords.UnionWith(mat.keywords);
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
    public enum MaterialGlobalIlluminationFlags { EmissiveIsBlack = 4 }

    // The per-renderer colour overrides src/ sets; nothing reads them back but GetPropertyBlock.
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void Clear() => colors.Clear();
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        internal MaterialPropertyBlock Copy()
        {
            var b = new MaterialPropertyBlock();
            CopyTo(b);
            return b;
        }

        internal void CopyTo(MaterialPropertyBlock b)
        {
            foreach (var kv in colors) b.colors[kv.Key] = kv.Value;
        }
    }
}
