// Stand-in for NavMeshBuilder's collection of build sources (Unity's engine is not available here).
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public static partial class NavMeshBuilder
    {
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
        }

        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
        }

        static void MeshTriangles(Object mesh, out Vector3[] vertices, out int[] indices)
        {
            vertices = null;
            indices = null;
        }
    }
}
