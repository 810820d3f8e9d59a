// Stand-in for UnityEngine.AI's NavMeshBuilder and build types (Unity's engine is not available here): a
// build keeps the walkable triangles of its sources (those facing up no steeper than the agent's slope, in
// any area but "Not Walkable") inside the given bounds; collection is in NavMeshSources.cs.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }

    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
        public Transform root { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        internal int agentTypeID;
        internal readonly List<Vector3> triangles = new List<Vector3>();
        internal readonly List<int> areas = new List<int>();

        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Bounds sourceBounds { get; internal set; }
    }

    public static partial class NavMeshBuilder
    {
        const int NotWalkable = 1;

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
            UpdateNavMeshData(data, buildSettings, sources, localBounds);
            return data;
        }

        public static bool UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.agentTypeID = buildSettings.agentTypeID;
            data.sourceBounds = localBounds;
            data.triangles.Clear();
            data.areas.Clear();
            // Triangles are kept as they stand and tested only for slope. Unlike Unity, this stub
            // does not shrink the surface by agentRadius or cut it where agentHeight does not fit.
            float minUp = Mathf.Cos(buildSettings.agentSlope * Mathf.Deg2Rad) - 1e-4f;
            var toLocal = Matrix4x4.TRS(data.position, data.rotation, Vector3.one).inverse;
            bool everywhere = localBounds.extents.sqrMagnitude == 0f;
            var tri = new List<Vector3>();
            foreach (var source in sources)
            {
                if (source.area == NotWalkable) continue;
                tri.Clear();
                Triangles(source, tri);
                for (int i = 0; i + 2 < tri.Count; i += 3)
                {
                    Vector3 a = tri[i], b = tri[i + 1], c = tri[i + 2];
                    var n = Vector3.Cross(b - a, c - a);
                    if (n.sqrMagnitude < 1e-12f || n.normalized.y < minUp) continue;
                    // A triangle is kept or dropped whole, depending on whether its centre lies
                    // inside the bounds, whereas Unity cuts the surface at the bounds.
                    if (!everywhere && !localBounds.Contains(toLocal.MultiplyPoint3x4((a + b + c) / 3f))) continue;
                    data.triangles.Add(a); data.triangles.Add(b); data.triangles.Add(c);
                    data.areas.Add(source.area);
                }
            }
            NavMeshGraph.DataChanged();
            return true;
        }

        // The world-space triangles of a source, each wound clockwise as seen from its front.
        static void Triangles(NavMeshBuildSource source, List<Vector3> result)
        {
            var m = source.transform;
            // Only Mesh and Box sources give triangles in this stub. Terrain, Sphere and Capsule
            // sources add nothing, and a ModifierBox changes no area. Unity builds surface from
            // terrains, spheres and capsules, and applies a modifier box's area inside it.
            switch (source.shape)
            {
                case NavMeshBuildSourceShape.Mesh:
                    MeshTriangles(source.sourceObject, out var vertices, out var indices);
                    if (vertices == null || indices == null) return;
                    bool flip = m.determinant < 0f;
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        result.Add(m.MultiplyPoint3x4(vertices[indices[i]]));
                        result.Add(m.MultiplyPoint3x4(vertices[indices[flip ? i + 2 : i + 1]]));
                        result.Add(m.MultiplyPoint3x4(vertices[indices[flip ? i + 1 : i + 2]]));
                    }
                    return;
                case NavMeshBuildSourceShape.Box:
                    Vector3 h = source.size * 0.5f;
                    Vector3 centre = m.MultiplyPoint3x4(Vector3.zero);
                    for (int axis = 0; axis < 3; axis++)
                        for (int sign = -1; sign <= 1; sign += 2)
                        {
                            // the four corners of one face, then its two triangles turned to face outwards
                            var q = new Vector3[4];
                            for (int k = 0; k < 4; k++)
                            {
                                var p = Vector3.zero;
                                p[axis] = sign * h[axis];
                                p[(axis + 1) % 3] = (k == 1 || k == 2 ? 1 : -1) * h[(axis + 1) % 3];
                                p[(axis + 2) % 3] = (k >= 2 ? 1 : -1) * h[(axis + 2) % 3];
                                q[k] = m.MultiplyPoint3x4(p);
                            }
                            var outward = (q[0] + q[1] + q[2] + q[3]) * 0.25f - centre;
                            AddFacing(result, q[0], q[1], q[2], outward);
                            AddFacing(result, q[0], q[2], q[3], outward);
                        }
                    return;
            }
        }

        static void AddFacing(List<Vector3> result, Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
        {
            result.Add(a);
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f) { result.Add(b); result.Add(c); }
            else { result.Add(c); result.Add(b); }
        }
    }
}
