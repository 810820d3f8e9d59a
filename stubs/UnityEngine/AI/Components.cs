// Stand-in for UnityEngine.AI's NavMeshAgent, NavMeshObstacle and OffMeshLink (Unity's engine is not
// available here). The agent keeps its settings and plans its paths on the nav mesh (NavMesh.CalculatePath);
// moving it along them is the engine's crowd simulation and is not done. An obstacle keeps its values.
using UnityEngine;

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        NavMeshPath current;

        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float radius { get; set; } = 0.5f;
        public bool autoBraking { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 destination { get; set; }
        public bool isStopped { get; set; }
        public bool pathPending => false;
        public bool hasPath => current != null && current.cornerList.Length > 1;
        public NavMeshPathStatus pathStatus => current != null ? current.status : NavMeshPathStatus.PathInvalid;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, 1f, Filter);

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                var c = current.cornerList;
                float d = Vector3.Distance(transform.position, c[1]);
                for (int i = 2; i < c.Length; i++) d += Vector3.Distance(c[i - 1], c[i]);
                return d;
            }
        }

        public Vector3 desiredVelocity => hasPath && !isStopped ? (current.cornerList[1] - transform.position).normalized * speed : Vector3.zero;

        NavMeshQueryFilter Filter => new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = areaMask };

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
            => NavMesh.CalculatePath(transform.position, targetPosition, Filter, path);

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            var p = new NavMeshPath();
            if (!isOnNavMesh || !CalculatePath(target, p)) return false;
            current = p;
            return true;
        }

        public void ResetPath() => current = null;

        public bool Warp(Vector3 newPosition)
        {
            current = null;
            transform.position = newPosition;
            return isOnNavMesh;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }

    public class OffMeshLink : Behaviour
    {
        public OffMeshLink() { NavMeshGraph.AddOffMeshLink(this); }

        public Transform startTransform { get; set; }
        public Transform endTransform { get; set; }
        public bool biDirectional { get; set; } = true;
        public bool activated { get; set; } = true;
    }
}
