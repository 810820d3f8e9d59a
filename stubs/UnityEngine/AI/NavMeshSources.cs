// Stand-in for NavMeshBuilder's collection of build sources (Unity's engine is not available here): the
// meshes of MeshFilters, or the box and mesh colliders, of the active objects under a root (or everywhere),
// on the included layers; a markup on an object or its parents leaves it out or gives it its area.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public static partial class NavMeshBuilder
    {
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            Component[] found;
            // In this stub only MeshFilters or Colliders are gathered, and Source drops any
            // collider other than a box, sphere, capsule or mesh, so terrains never become
            // sources; Unity also collects terrain.
            if (geometry == NavMeshCollectGeometry.RenderMeshes)
                found = root != null ? root.GetComponentsInChildren<MeshFilter>() : Object.FindObjectsOfType<MeshFilter>();
            else
                found = root != null ? root.GetComponentsInChildren<Collider>() : Object.FindObjectsOfType<Collider>();
            foreach (var c in found)
            {
                if ((includedLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                int area = defaultArea;
                if (!Marked(c.transform, markups, ref area)) continue;
                var source = Source(c, area);
                if (source.HasValue) results.Add(source.Value);
            }
        }

        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            CollectSources(null, includedLayerMask, geometry, defaultArea, markups, results);
            results.RemoveAll(s => !includedWorldBounds.Intersects(WorldBounds(s)));
        }

        // The nearest markup on the object or a parent decides: false when it leaves the object out.
        static bool Marked(Transform t, List<NavMeshBuildMarkup> markups, ref int area)
        {
            if (markups == null) return true;
            for (; t != null; t = t.parent)
                foreach (var m in markups)
                {
                    if (m.root != t) continue;
                    if (m.ignoreFromBuild) return false;
                    if (m.overrideArea) area = m.area;
                    return true;
                }
            return true;
        }

        static NavMeshBuildSource? Source(Component c, int area)
        {
            var s = new NavMeshBuildSource { area = area, component = c, transform = c.transform.localToWorldMatrix };
            switch (c)
            {
                case MeshFilter f when f.sharedMesh != null:
                    s.shape = NavMeshBuildSourceShape.Mesh;
                    s.sourceObject = f.sharedMesh;
                    return s;
                case MeshCollider mc when mc.enabled && !mc.isTrigger && mc.sharedMesh != null:
                    s.shape = NavMeshBuildSourceShape.Mesh;
                    s.sourceObject = mc.sharedMesh;
                    return s;
                case BoxCollider bc when bc.enabled && !bc.isTrigger:
                    s.shape = NavMeshBuildSourceShape.Box;
                    s.size = bc.size;
                    s.transform = s.transform * Matrix4x4.Translate(bc.center);
                    return s;
                case SphereCollider sc when sc.enabled && !sc.isTrigger:
                    s.shape = NavMeshBuildSourceShape.Sphere;
                    s.size = Vector3.one * sc.radius * 2f;
                    s.transform = s.transform * Matrix4x4.Translate(sc.center);
                    return s;
                case CapsuleCollider cc when cc.enabled && !cc.isTrigger:
                    s.shape = NavMeshBuildSourceShape.Capsule;
                    s.size = new Vector3(cc.radius * 2f, cc.height, cc.radius * 2f);
                    s.transform = s.transform * Matrix4x4.Translate(cc.center);
                    return s;
            }
            return null;
        }

        static Bounds WorldBounds(NavMeshBuildSource s)
        {
            var tri = new List<Vector3>();
            Triangles(s, tri);
            // The box here starts at the source's world origin and grows to take in its triangles,
            // so in this stub it always contains that origin point; Unity's bounds cover only the
            // geometry.
            var b = new Bounds(s.transform.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
            foreach (var p in tri) b.Encapsulate(p);
            return b;
        }

        static void MeshTriangles(Object source, out Vector3[] vertices, out int[] indices)
        {
            var mesh = source as Mesh;
            vertices = mesh != null ? mesh.vertices : null;
            indices = mesh != null ? mesh.triangles : null;
        }
    }
}
