// Stand-in for UnityEngine.AI's NavMeshAgent, NavMeshObstacle and OffMeshLink (Unity's engine is not
// available here). The agent plans its paths on the nav mesh (NavMesh.CalculatePath) and, each frame after the
// scripts' Update (Engine's frame calls NavMeshAgent.StepAll), walks its transform along the path: toward the next
// corner at speed, changing its velocity by acceleration, braking for the end when autoBraking is on, kept on
// the nav mesh (sliding along its edges), turning at angularSpeed, and crossing a link straight from one end to
// the other. Other agents and obstacles are not avoided. An obstacle keeps its values.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> agents = new List<NavMeshAgent>();

        NavMeshPath current;
        int next;                         // the corner it walks toward

        public NavMeshAgent() { agents.Add(this); }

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
        public bool hasPath => current != null && next < current.cornerList.Length;
        public NavMeshPathStatus pathStatus => current != null ? current.status : NavMeshPathStatus.PathInvalid;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, 1f, Filter);

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                var c = current.cornerList;
                float d = Vector3.Distance(transform.position, c[next]);
                for (int i = next + 1; i < c.Length; i++) d += Vector3.Distance(c[i - 1], c[i]);
                return d;
            }
        }

        // Toward the next corner at speed, seen from above; near the end, with autoBraking, no faster than it
        // can stop in.
        public Vector3 desiredVelocity
        {
            get
            {
                if (!hasPath || isStopped) return Vector3.zero;
                var to = current.cornerList[next] - transform.position;
                to.y = 0f;
                float most = speed;
                if (autoBraking) most = Mathf.Min(most, Mathf.Sqrt(2f * acceleration * remainingDistance));
                return to.normalized * most;
            }
        }

        NavMeshQueryFilter Filter => new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = areaMask };

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
            => NavMesh.CalculatePath(transform.position, targetPosition, Filter, path);

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            var p = new NavMeshPath();
            if (!isOnNavMesh || !CalculatePath(target, p)) return false;
            current = p;
            next = 1;
            return true;
        }

        public void ResetPath() => current = null;

        public bool Warp(Vector3 newPosition)
        {
            current = null;
            velocity = Vector3.zero;
            transform.position = newPosition;
            return isOnNavMesh;
        }

        /// <summary>One frame of every enabled agent's walk.</summary>
        internal static void StepAll(float dt)
        {
            agents.RemoveAll(a => a.destroyed);
            foreach (var a in agents.ToArray())
                if (a.isActiveAndEnabled) a.Step(dt);
        }

        void Step(float dt)
        {
            if (dt <= 0f) return;
            var pos = transform.position;
            if (hasPath && next > 0 && current.links.Contains((current.cornerList[next - 1], current.cornerList[next])))
            {
                // on a link: straight to its other end
                var end = current.cornerList[next];
                velocity = (end - pos).normalized * speed;
                var at = Vector3.MoveTowards(pos, end, speed * dt);
                transform.position = at;
                if (at == end) next++;
                Turn(velocity, dt);
                return;
            }
            var want = desiredVelocity;
            velocity = Vector3.MoveTowards(velocity, want, acceleration * dt);
            var step = velocity * dt;
            if (step.sqrMagnitude < 1e-12f) return;
            if (hasPath)
            {
                var c = current.cornerList;
                var to = c[next] - pos;
                to.y = 0f;
                // a corner is passed within this step, or once the walk is beyond it
                var along = c[next] - c[next - 1];
                if (to.magnitude <= Mathf.Max(step.magnitude, 0.05f) || (next < c.Length - 1 && Vector3.Dot(to, along) <= 0f))
                {
                    if (next == c.Length - 1)
                    {
                        transform.position = c[next];
                        if (autoBraking) velocity = Vector3.zero;
                        next++;
                        Turn(want, dt);
                        return;
                    }
                    next++;
                    // walked off the way (wide round a corner): the way on is planned again from here
                    var on = new Vector3(pos.x, PathHeight(pos), pos.z);
                    if (!current.links.Contains((c[next - 1], c[next])) && Cast(on, c[next], out _))
                    {
                        var p = new NavMeshPath();
                        if (NavMesh.CalculatePath(pos, c[c.Length - 1], Filter, p)) { current = p; next = 1; }
                    }
                }
            }
            transform.position = Walk(pos, step);
            Turn(want, dt);
        }

        // Along the surface; where the step meets the nav mesh's edge, the rest slides along it. Where surfaces lie
        // over one another (a ramp over a floor), it keeps to the one at the height of the path it follows.
        Vector3 Walk(Vector3 pos, Vector3 step)
        {
            var to = pos + step;
            to.y = PathHeight(to);
            pos.y = PathHeight(pos);
            if (!Cast(pos, to, out var hit)) return hit.position;
            if (hit.normal == Vector3.zero) return transform.position;
            var rest = to - hit.position;
            rest.y = 0f;
            rest -= hit.normal * Vector3.Dot(rest, hit.normal);
            var from = hit.position + hit.normal * 0.01f;
            Cast(from, from + rest, out var slid);
            return slid.normal == Vector3.zero && slid.hit ? hit.position : slid.position;
        }

        bool Cast(Vector3 from, Vector3 to, out NavMeshHit hit) => NavMeshGraph.Raycast(from, to, out hit, agentTypeID, areaMask, true);

        // The height of the way it walks (the line between the corners it is between) at a point, seen from above.
        float PathHeight(Vector3 at)
        {
            if (!hasPath) return at.y;
            Vector3 a = current.cornerList[next - 1], b = current.cornerList[next];
            float dx = b.x - a.x, dz = b.z - a.z, len2 = dx * dx + dz * dz;
            float s = len2 < 1e-8f ? 1f : Mathf.Clamp01(((at.x - a.x) * dx + (at.z - a.z) * dz) / len2);
            return a.y + (b.y - a.y) * s;
        }

        void Turn(Vector3 toward, float dt)
        {
            toward.y = 0f;
            if (toward.sqrMagnitude < 1e-6f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toward), angularSpeed * dt);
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
