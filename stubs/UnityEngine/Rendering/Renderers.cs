// Stand-in for UnityEngine.Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer and the renderer enums of
// UnityEngine.Rendering (Unity's own engine is not available here): values are kept, nothing is drawn;
// Renderer.bounds is the world bounds of the renderer's mesh.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] instanced = new bool[0];
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) { shared = new Material[1]; instanced = new bool[1]; }
                shared[0] = value;
                instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                shared = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = new bool[shared.Length];
            }
        }

        // Like Unity, reading material or materials gives this renderer its own copy of each shared material.
        public Material material
        {
            get => Instance(0);
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++) Instance(i);
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        Material Instance(int i)
        {
            if (i >= shared.Length || shared[i] == null) return null;
            if (!instanced[i])
            {
                var copy = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                shared[i] = copy;
                instanced[i] = true;
            }
            return shared[i];
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(shared); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }

        public bool HasPropertyBlock() => block != null && !block.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => block = properties?.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            block?.CopyTo(dest);
        }

        /// <summary>The mesh this renderer draws, in its own space (null when it draws none).</summary>
        internal virtual Mesh DrawnMesh => null;

        public Bounds localBounds
        {
            get => localBoundsSet ?? DrawnMesh?.bounds ?? default;
            set => localBoundsSet = value;
        }
        Bounds? localBoundsSet;

        // The world-space box around the mesh's bounds, as placed by the transform.
        public Bounds bounds
        {
            get
            {
                var t = transform;
                if (DrawnMesh == null && localBoundsSet == null) return new Bounds(t.position, Vector3.zero);
                return TransformBounds(localBounds, t.localToWorldMatrix);
            }
            set => localBoundsSet = TransformBounds(value, transform.worldToLocalMatrix);
        }

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var ax = m.MultiplyVector(new Vector3(e.x, 0, 0));
            var ay = m.MultiplyVector(new Vector3(0, e.y, 0));
            var az = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // Like Unity, reading mesh gives this filter its own copy of a shared mesh.
        bool ownMesh;
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !ownMesh)
                {
                    var copy = Object.Instantiate(sharedMesh);
                    copy.name = sharedMesh.name + " Instance";
                    sharedMesh = copy;
                    ownMesh = true;
                }
                return sharedMesh;
            }
            set { sharedMesh = value; ownMesh = true; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        internal override Mesh DrawnMesh => sharedMesh;

        // Without skinning, the baked mesh is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.CombineMeshes(Enumerable.Range(0, sharedMesh.subMeshCount)
                .Select(i => new CombineInstance { mesh = sharedMesh, subMeshIndex = i, transform = Matrix4x4.identity }).ToArray(), false, false);
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
