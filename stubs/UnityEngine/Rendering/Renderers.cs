// Stand-in for UnityEngine.Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer and the renderer enums of
// UnityEngine.Rendering (Unity's own engine is not available here): values are kept, nothing is drawn;
// Renderer.bounds is the world bounds of the renderer's mesh; SkinnedMeshRenderer.BakeMesh skins the mesh by its bones.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] instanced = new bool[0];
        MaterialPropertyBlock block;
        MaterialPropertyBlock[] perMaterial = new MaterialPropertyBlock[0];

        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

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

        // One block for the whole renderer and one per material index, as Unity keeps them (copies, never shared).
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex >= perMaterial.Length) System.Array.Resize(ref perMaterial, materialIndex + 1);
            perMaterial[materialIndex] = properties?.Copy();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            block?.CopyTo(dest);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (materialIndex < perMaterial.Length) perMaterial[materialIndex]?.CopyTo(dest);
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
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        internal override Mesh DrawnMesh => sharedMesh;

        // The shared mesh posed by the bones as they stand (linear blend skinning: each vertex moved by its bones'
        // current matrices times their bind poses, by its weights), given relative to the renderer's position and
        // rotation (not its scale), as Unity's bake is. A mesh without weights or bones stays as it is.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.CombineMeshes(new[] { new CombineInstance { mesh = sharedMesh, transform = Matrix4x4.identity } }, false, false);
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 1; s < sharedMesh.subMeshCount; s++) mesh.SetTriangles(sharedMesh.GetTriangles(s), s, false);
            var weights = sharedMesh.boneWeights;
            var binds = sharedMesh.bindposes;
            if (weights.Length == 0 || bones == null || bones.Length == 0) return;
            var toRenderer = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var skin = new Matrix4x4[bones.Length];
            for (int b = 0; b < skin.Length; b++)
                skin[b] = bones[b] != null && b < binds.Length ? toRenderer * bones[b].localToWorldMatrix * binds[b] : Matrix4x4.identity;
            var verts = mesh.vertices;
            var norms = mesh.normals;
            for (int i = 0; i < verts.Length; i++)
            {
                var w = weights[i];
                Vector3 p = Vector3.zero, n = Vector3.zero;
                float total = 0f;
                void Add(int bone, float weight)
                {
                    if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
                    p += skin[bone].MultiplyPoint3x4(verts[i]) * weight;
                    if (norms.Length > 0) n += skin[bone].MultiplyVector(norms[i]) * weight;
                    total += weight;
                }
                Add(w.boneIndex0, w.weight0);
                Add(w.boneIndex1, w.weight1);
                Add(w.boneIndex2, w.weight2);
                Add(w.boneIndex3, w.weight3);
                if (total <= 0f) continue;
                verts[i] = p / total;
                if (norms.Length > 0) norms[i] = n.normalized;
            }
            mesh.vertices = verts;
            if (norms.Length > 0) mesh.normals = norms;
            mesh.RecalculateBounds();
        }
    }

    public enum SkinQuality { Auto = 0, Bone4 = 4 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
}
