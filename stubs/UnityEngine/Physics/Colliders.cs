// Stand-in for UnityEngine's colliders (Unity's physics engine is not available here): each collider knows its
// shape in world space from its transform, so that Physics's raycasts and overlaps can test it. Mesh colliders
// test their mesh's triangles (rays hit front faces only, as Unity's do).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        // Every collider made, so queries need not walk the whole scene; destroyed ones are dropped as met.
        internal static readonly List<Collider> All = new List<Collider>();

        internal Collider() { All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        // Layers this collider makes contacts with beyond / despite the layer matrix; queries do not use them.
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }

        public Bounds bounds => Live ? WorldBounds() : new Bounds();

        internal bool Live => !destroyed && enabled && owner != null && owner.activeInHierarchy;

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // The nearest entry of the ray (direction of length 1) into the shape, from outside it, within max.
        internal virtual bool Ray(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return false;
        }

        internal virtual bool Overlaps(Shape q) => false;
    }

    public class PhysicMaterial : Object { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Shape World() => Shape.Box(transform.TransformPoint(center), transform.rotation, Vector3.Scale(transform.lossyScale, size) * 0.5f);

        internal override Bounds WorldBounds() => World().Bounds;
        internal override bool Ray(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal) => World().Ray(origin, dir, max, out distance, out normal);
        internal override bool Overlaps(Shape q) => q.Hits(World());
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Shape World()
        {
            var s = transform.lossyScale;
            var c = transform.TransformPoint(center);
            return Shape.Capsule(c, c, radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        internal override Bounds WorldBounds() => World().Bounds;
        internal override bool Ray(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal) => World().Ray(origin, dir, max, out distance, out normal);
        internal override bool Overlaps(Shape q) => q.Hits(World());
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        // direction is the axis (0 X, 1 Y, 2 Z) along which the capsule's height runs; its radius grows with the
        // larger scale of the other two axes.
        Shape World()
        {
            var s = transform.lossyScale;
            float along = Mathf.Abs(s[direction]);
            float across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float r = radius * across;
            float half = Mathf.Max(height * along * 0.5f - r, 0f);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var c = transform.TransformPoint(center);
            var a = transform.TransformDirection(axis) * half;
            return Shape.Capsule(c - a, c + a, r);
        }

        internal override Bounds WorldBounds() => World().Bounds;
        internal override bool Ray(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal) => World().Ray(origin, dir, max, out distance, out normal);
        internal override bool Overlaps(Shape q) => q.Hits(World());
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        // The mesh is read when first needed after it is assigned, as Unity bakes it on assignment: later edits
        // to the mesh count only once it is assigned again. World positions are kept while the pose holds.
        [System.NonSerialized] Vector3[] local, world;
        [System.NonSerialized] int[] tris;
        [System.NonSerialized] Matrix4x4 worldPose;
        [System.NonSerialized] Bounds worldBounds;

        public Mesh sharedMesh
        {
            get => mesh;
            set { mesh = value; local = null; }
        }

        public bool convex { get; set; }

        bool Baked()
        {
            if (mesh == null) return false;
            if (local == null)
            {
                local = mesh.vertices;
                tris = mesh.triangles;
                world = null;
            }
            var m = transform.localToWorldMatrix;
            if (world == null || m != worldPose)
            {
                worldPose = m;
                world = new Vector3[local.Length];
                for (int i = 0; i < local.Length; i++) world[i] = m.MultiplyPoint3x4(local[i]);
                worldBounds = new Bounds(world.Length > 0 ? world[0] : transform.position, Vector3.zero);
                foreach (var v in world) worldBounds.Encapsulate(v);
            }
            return true;
        }

        internal override Bounds WorldBounds() => Baked() ? worldBounds : base.WorldBounds();

        // The nearest front face the ray meets (back faces let it through, as Unity's do).
        internal override bool Ray(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = Vector3.zero;
            if (!Baked()) return false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = world[tris[i]], e1 = world[tris[i + 1]] - a, e2 = world[tris[i + 2]] - a;
                var pv = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, pv);
                if (det < 1e-12f) continue;
                var tv = origin - a;
                float u = Vector3.Dot(tv, pv) / det;
                if (u < 0f || u > 1f) continue;
                var qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(dir, qv) / det;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, qv) / det;
                if (t < 0f || t > max || t >= distance) continue;
                distance = t;
                normal = Vector3.Cross(e1, e2).normalized;
            }
            return normal != Vector3.zero;
        }

        internal override bool Overlaps(Shape q)
        {
            if (!Baked()) return false;
            var qb = q.Bounds;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = world[tris[i]], b = world[tris[i + 1]], c = world[tris[i + 2]];
                var tb = new Bounds(a, Vector3.zero);
                tb.Encapsulate(b);
                tb.Encapsulate(c);
                if (tb.Intersects(qb) && q.HitsTriangle(a, b, c)) return true;
            }
            return false;
        }
    }
}
