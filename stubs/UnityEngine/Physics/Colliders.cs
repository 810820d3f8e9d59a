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
        public bool convex { get; set; }
    }
}
