// Stand-in for UnityEngine.AI's NavMesh queries (Unity's engine is not available here): the nav mesh is the
// walkable triangles of the NavMeshData that surfaces built and added; SamplePosition, CalculatePath, Raycast
// and CalculateTriangulation answer from them (NavMeshGraph.cs).
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] cornerList = new Vector3[0];
        internal List<(Vector3 start, Vector3 end)> links = new List<(Vector3, Vector3)>(); // the links it crosses
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])cornerList.Clone();
        public void ClearCorners() { cornerList = new Vector3[0]; links.Clear(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // One agent type, Unity's default "Humanoid".
        static readonly List<NavMeshBuildSettings> settings = new List<NavMeshBuildSettings>
        {
            new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f },
        };

        /// <summary>
        /// Only one agent type is defined here, so this count is always 1, whereas Unity counts
        /// every agent type set up in the project's navigation settings.
        /// </summary>
        public static int GetSettingsCount() => settings.Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => settings[index];
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            foreach (var s in settings) if (s.agentTypeID == agentTypeID) return s;
            return new NavMeshBuildSettings { agentTypeID = -1 };
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
            => NavMeshGraph.Sample(sourcePosition, out hit, maxDistance, -1, areaMask);
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => NavMeshGraph.Sample(sourcePosition, out hit, maxDistance, filter.agentTypeID, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
            => NavMeshGraph.Path(sourcePosition, targetPosition, -1, areaMask, path);
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => NavMeshGraph.Path(sourcePosition, targetPosition, filter.agentTypeID, filter.areaMask, path);

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
            => NavMeshGraph.Raycast(sourcePosition, targetPosition, out hit, -1, areaMask);
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
            => NavMeshGraph.Raycast(sourcePosition, targetPosition, out hit, filter.agentTypeID, filter.areaMask);

        public static NavMeshTriangulation CalculateTriangulation() => NavMeshGraph.Triangulation();
    }
}
