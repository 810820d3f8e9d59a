// Stand-in for UnityEngine's colliders and CharacterController (Unity's physics engine is not available here):
// each collider knows its shape in world space from its transform, so that Physics's raycasts, overlaps and trigger
// contacts can test it. Mesh colliders test their mesh's triangles (rays hit front faces only, as Unity's do).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        // Every collider made, so queries need not walk the whole scene; destroyed ones are dropped as met.
        internal static readonly List<Collider> All = new List<Collider>();

        internal Collider() { All.Add(this); }

        bool m_IsTrigger;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get => m_IsTrigger; set { m_IsTrigger = value; Physics.TriggerChanges++; } }
        public PhysicMaterial sharedMaterial { get; set; }
        // Layers this collider makes contacts with beyond / despite the layer matrix; queries do not use them.
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }

        public Bounds bounds => Live ? Build().Bounds : new Bounds();

        internal bool Live => !destroyed && enabled && owner != null && owner.activeInHierarchy;

        // The world shape as physics holds it: taken from the transforms once per frame and again after
        // Physics.SyncTransforms (Unity moves colliders with their transforms at those points), or when the
        // collider's own settings change.
        // A shape whose transform has not moved is the same shape again.
        [NonSerialized] Shape shape;
        [NonSerialized] int shapeFrame, shapeSync;
        [NonSerialized] Matrix4x4 shapeMatrix;

        internal Shape World
        {
            get
            {
                if (shape == null || shapeFrame != Time.frameCount || shapeSync != Physics.Syncs)
                {
                    var m = transform.localToWorldMatrix;
                    if (shape == null || m != shapeMatrix) shape = Build();
                    shapeMatrix = m;
                    shapeFrame = Time.frameCount;
                    shapeSync = Physics.Syncs;
                }
                return shape;
            }
        }

        internal void Reshape() => shape = null;

        // A ray against this collider alone.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !World.Ray(ray.origin, ray.direction, maxDistance, out float d, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.origin + ray.direction * d, normal = n, distance = d };
            return true;
        }

        // The point of this collider nearest the position (the position itself when inside).
        public Vector3 ClosestPoint(Vector3 position) => Live ? World.Nearest(position) : position;

        internal virtual Shape Build() => Shape.Mesh(new Vector3[0], new int[0]);
    }

    public class PhysicMaterial : Object { }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set { m_Center = value; Reshape(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; Reshape(); } }

        internal override Shape Build()
        {
            var m = transform.localToWorldMatrix;
            return Shape.Box(m.MultiplyPoint3x4(m_Center), m.GetColumn(0), m.GetColumn(1), m.GetColumn(2), m_Size * 0.5f);
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set { m_Center = value; Reshape(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Reshape(); } }

        internal override Shape Build()
        {
            var m = transform.localToWorldMatrix;
            var c = m.MultiplyPoint3x4(m_Center);
            return Shape.Capsule(c, c, m_Radius * Mathf.Max(m.lossyScale.x, m.lossyScale.y, m.lossyScale.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;
        int m_Direction = 1;

        public Vector3 center { get => m_Center; set { m_Center = value; Reshape(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Reshape(); } }
        public float height { get => m_Height; set { m_Height = value; Reshape(); } }
        public int direction { get => m_Direction; set { m_Direction = value; Reshape(); } }

        internal override Shape Build() => Build(transform.localToWorldMatrix, m_Center, m_Radius, m_Height, m_Direction);

        // direction is the axis (0 X, 1 Y, 2 Z) along which the capsule's height runs; its radius grows with the
        // larger scale of the other two axes.
        internal static Shape Build(Matrix4x4 m, Vector3 center, float radius, float height, int direction)
        {
            var s = m.lossyScale;
            Vector3 axis = m.GetColumn(direction);
            float r = radius * Mathf.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Mathf.Max(height * s[direction] * 0.5f - r, 0f);
            var c = m.MultiplyPoint3x4(center);
            var a = axis.normalized * half;
            return Shape.Capsule(c - a, c + a, r);
        }
    }

    // The player's collider: an upright capsule. It is a body of its own for trigger contacts, as a Rigidbody is.
    public class CharacterController : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;

        public Vector3 center { get => m_Center; set { m_Center = value; Reshape(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Reshape(); } }
        public float height { get => m_Height; set { m_Height = value; Reshape(); } }

        internal override Shape Build() => CapsuleCollider.Build(transform.localToWorldMatrix, m_Center, m_Radius, m_Height, 1);
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        // The mesh is read when first needed after it is assigned, as Unity bakes it on assignment: later edits
        // to the mesh count only once it is assigned again.
        [NonSerialized] Vector3[] vertices;
        [NonSerialized] int[] triangles;

        public Mesh sharedMesh
        {
            get => mesh;
            set { mesh = value; vertices = null; Reshape(); }
        }

        public bool convex { get; set; }

        internal override Shape Build()
        {
            if (mesh == null) return base.Build();
            if (vertices == null)
            {
                vertices = mesh.vertices;
                triangles = mesh.triangles;
            }
            var m = transform.localToWorldMatrix;
            var world = new Vector3[vertices.Length];
            for (int i = 0; i < world.Length; i++) world[i] = m.MultiplyPoint3x4(vertices[i]);
            return Shape.Mesh(world, triangles);
        }
    }
}
