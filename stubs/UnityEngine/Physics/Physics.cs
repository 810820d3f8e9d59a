// Stand-in for UnityEngine.Physics and RaycastHit (Unity's physics engine is not available here): raycasts,
// linecasts and overlaps test the enabled colliders of active objects, honouring the layer mask and
// QueryTriggerInteraction. Colliders follow their transforms each frame and at SyncTransforms. Nothing is
// simulated; each fixed step only works out which colliders touch triggers and sends the trigger messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider == null ? null : m_Collider.transform;
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        // Colliders take their poses from the transforms each frame and at each SyncTransforms.
        internal static int Syncs;
        public static void SyncTransforms() => Syncs++;

        // Kept; it changes no query, and the pair gets no trigger messages.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) ignored.Add((collider1, collider2)); else ignored.Remove((collider1, collider2));
        }

        // The colliders a query with this mask may meet whose shapes' bounds pass the test; destroyed ones are
        // dropped from the list as they are met.
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q, Func<Bounds, bool> near)
        {
            var list = new List<Collider>();
            int gone = 0;
            foreach (var c in Collider.All)
            {
                if (c.destroyed) { gone++; continue; }
                if (!c.enabled || c.owner == null || (layerMask & (1 << c.owner.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (near(c.World.Bounds) && c.owner.activeInHierarchy) list.Add(c);
            }
            if (gone > 0) Collider.All.RemoveAll(c => c.destroyed);
            return list;
        }

        // Every collider the ray enters within maxDistance, each once at its nearest entry.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero || maxDistance < 0f) return hits;
            var reach = new Ray(origin, dir);
            bool Near(Bounds b)
            {
                b.Expand(1e-3f);
                return b.Contains(origin) || b.IntersectRay(reach, out float toBox) && toBox <= maxDistance;
            }
            foreach (var c in Candidates(layerMask, q, Near))
                if (c.World.Ray(origin, dir, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit { m_Collider = c, point = origin + dir * d, normal = n, distance = d });
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (var h in hits) if (h.distance < hitInfo.distance) hitInfo = h;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        static Collider[] Overlap(Shape q, int layerMask, QueryTriggerInteraction qti)
        {
            var qb = q.Bounds;
            return Candidates(layerMask, qti, qb.Intersects).FindAll(c => q.Hits(c.World)).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(Shape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Length > 0;

        // ---- the fixed step's trigger contacts ----

        // Pairs touching at the last step, each ordered by instance id.
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        // The colliders of each body (a Rigidbody's own and its children's up to the next Rigidbody below, or a
        // CharacterController) and the triggers, found again when the scene's structure or a collider's isTrigger
        // changes.
        static readonly Dictionary<Collider, Component> bodyOf = new Dictionary<Collider, Component>();
        static readonly List<Collider> triggers = new List<Collider>();
        static int bodiesAt = -1, triggersAt = -1;
        internal static int TriggerChanges;
        static readonly Dictionary<(Type, string), MethodInfo> handlers = new Dictionary<(Type, string), MethodInfo>();

        // One physics step: a body's collider touching a trigger of another body or of none makes a pair, which
        // gets OnTriggerEnter on the first step they touch, OnTriggerStay on each later one and OnTriggerExit on the
        // first that they no longer do, sent to the scripts on both colliders' objects with the other collider. A
        // body's trigger touching a plain collider of no body (the level's walls and floors) is left out, so that
        // a step tests the bodies against the few triggers rather than against every collider.
        internal static void Step()
        {
            SyncTransforms();
            if (bodiesAt != Engine.Structure || triggersAt != TriggerChanges) FindBodies();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var pair in bodyOf)
            {
                var c = pair.Key;
                if (!c.Live) continue;
                var shape = c.World;
                foreach (var o in triggers)
                {
                    if (o == c || !o.Live || !shape.Bounds.Intersects(o.World.Bounds) || bodyOf.TryGetValue(o, out var ob) && ob == pair.Value) continue;
                    if (ignored.Contains((c, o)) || ignored.Contains((o, c))) continue;
                    var other = o.World;
                    if (shape.IsMesh ? !other.IsMesh && other.Hits(shape) : shape.Hits(other))
                        now.Add(c.GetInstanceID() < o.GetInstanceID() ? (c, o) : (o, c));
                }
            }
            foreach (var p in now) Send(p, touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var p in touching)
                if (!now.Contains(p) && p.Item1.Live && p.Item2.Live) Send(p, "OnTriggerExit");
            touching = now;
        }

        static void FindBodies()
        {
            bodiesAt = Engine.Structure;
            triggersAt = TriggerChanges;
            bodyOf.Clear();
            triggers.Clear();
            Rigidbody.All.RemoveAll(b => b.destroyed);
            foreach (var b in Rigidbody.All)
                if (b.owner.activeInHierarchy)
                    foreach (var c in b.GetComponentsInChildren<Collider>())
                        if (!(c is CharacterController) && c.GetComponentInParent<Rigidbody>() == b) bodyOf[c] = b;
            foreach (var c in Collider.All)
            {
                if (c.destroyed) continue;
                if (c is CharacterController) bodyOf[c] = c;
                if (c.isTrigger) triggers.Add(c);
            }
        }

        static void Send((Collider a, Collider b) p, string message)
        {
            Send(p.a, message, p.b);
            Send(p.b, message, p.a);
        }

        // Unity sends trigger messages to disabled scripts too.
        static void Send(Collider to, string message, Collider other)
        {
            if (!to.Live) return;
            foreach (var c in to.owner.components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.destroyed) continue;
                var key = (c.GetType(), message);
                if (!handlers.TryGetValue(key, out var m)) handlers[key] = m = Engine.FindMethod(key.Item1, message, new[] { typeof(Collider) });
                try { m?.Invoke(c, new object[] { other }); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }
    }

    // A shape in world space: a capsule (segment A-B grown by R; a sphere when A == B), an oriented box (centre
    // C, unit axes U, half extents H) or a mesh's triangles (vertices V, indices T). Colliders have one, and
    // overlap queries test theirs (a capsule or a box) against it.
    internal sealed class Shape
    {
        bool box;
        Vector3 A, B;
        float R;
        Vector3 C, H;
        Vector3[] U, V;
        int[] T;
        internal Bounds Bounds;
        internal bool IsMesh => V != null;

        internal static Shape Mesh(Vector3[] vertices, int[] triangles)
        {
            var s = new Shape { V = vertices, T = triangles };
            if (vertices.Length > 0) s.Bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) s.Bounds.Encapsulate(v);
            return s;
        }

        internal static Shape Capsule(Vector3 a, Vector3 b, float r)
        {
            var s = new Shape { A = a, B = b, R = r };
            s.Bounds.SetMinMax(Vector3.Min(a, b) - Vector3.one * r, Vector3.Max(a, b) + Vector3.one * r);
            return s;
        }

        internal static Shape Box(Vector3 center, Quaternion rotation, Vector3 half)
            => Box(center, rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward, half);

        // A box along three axes, each half as long as its vector's length times half's part.
        internal static Shape Box(Vector3 center, Vector3 x, Vector3 y, Vector3 z, Vector3 half)
        {
            var s = new Shape
            {
                box = true,
                C = center,
                H = new Vector3(Mathf.Abs(half.x) * x.magnitude, Mathf.Abs(half.y) * y.magnitude, Mathf.Abs(half.z) * z.magnitude),
                U = new[] { x.normalized, y.normalized, z.normalized },
            };
            var e = Vector3.zero;
            for (int i = 0; i < 3; i++)
                e += new Vector3(Mathf.Abs(s.U[i].x), Mathf.Abs(s.U[i].y), Mathf.Abs(s.U[i].z)) * s.H[i];
            s.Bounds = new Bounds(center, e * 2f);
            return s;
        }

        // The point of the shape nearest p: of a mesh, the nearest point of its triangles.
        internal Vector3 Nearest(Vector3 p)
        {
            if (V == null) return Closest(p);
            Vector3 best = p;
            float bd = float.PositiveInfinity;
            for (int i = 0; i + 2 < T.Length; i += 3)
            {
                var q = OnTriangle(V[T[i]], V[T[i + 1]], V[T[i + 2]], p);
                float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }

        // The point of the solid nearest p (p itself when inside).
        internal Vector3 Closest(Vector3 p)
        {
            if (box)
            {
                var q = C;
                for (int i = 0; i < 3; i++) q += U[i] * Mathf.Clamp(Vector3.Dot(p - C, U[i]), -H[i], H[i]);
                return q;
            }
            var s = OnSegment(A, B, p);
            var d = p - s;
            return d.magnitude <= R ? p : s + d.normalized * R;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // The least distance from segment a-b to a convex set given by its nearest-point function. That distance
        // is convex along the segment, so a golden-section search finds it.
        internal static float SegmentDistance(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest)
        {
            float At(float t) { var p = Vector3.LerpUnclamped(a, b, t); return (p - closest(p)).magnitude; }
            if ((b - a).sqrMagnitude < 1e-12f) return At(0f);
            const float g = 0.618034f;
            float lo = 0f, hi = 1f, x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = At(x1), f2 = At(x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = At(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = At(x2); }
            }
            return Mathf.Min(Mathf.Min(f1, f2), Mathf.Min(At(0f), At(1f)));
        }

        internal bool Hits(Shape o)
        {
            if (o.V != null)
            {
                var qb = Bounds;
                for (int i = 0; i + 2 < o.T.Length; i += 3)
                {
                    Vector3 a = o.V[o.T[i]], b = o.V[o.T[i + 1]], c = o.V[o.T[i + 2]];
                    var tb = new Bounds(a, Vector3.zero);
                    tb.Encapsulate(b);
                    tb.Encapsulate(c);
                    if (tb.Intersects(qb) && HitsTriangle(a, b, c)) return true;
                }
                return false;
            }
            if (!box && !o.box) return SegmentDistance(A, B, p => OnSegment(o.A, o.B, p)) <= R + o.R;
            if (!box) return SegmentDistance(A, B, o.Closest) <= R;
            if (!o.box) return SegmentDistance(o.A, o.B, Closest) <= o.R;
            // two boxes: separating axis test over both boxes' axes and their cross products
            var axes = new List<Vector3>(U);
            axes.AddRange(o.U);
            foreach (var u in U) foreach (var v in o.U) axes.Add(Vector3.Cross(u, v));
            foreach (var l in axes)
            {
                if (l.sqrMagnitude < 1e-10f) continue;
                if (Mathf.Abs(Vector3.Dot(o.C - C, l)) > Radius(l) + o.Radius(l) + 1e-6f) return false;
            }
            return true;
        }

        float Radius(Vector3 l) => H.x * Mathf.Abs(Vector3.Dot(U[0], l)) + H.y * Mathf.Abs(Vector3.Dot(U[1], l)) + H.z * Mathf.Abs(Vector3.Dot(U[2], l));

        internal bool HitsTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            if (!box) return SegmentDistance(A, B, p => OnTriangle(a, b, c, p)) <= R;
            var e = new[] { b - a, c - b, a - c };
            var axes = new List<Vector3>(U) { Vector3.Cross(e[0], e[1]) };
            foreach (var u in U) foreach (var v in e) axes.Add(Vector3.Cross(u, v));
            foreach (var l in axes)
            {
                if (l.sqrMagnitude < 1e-10f) continue;
                float pa = Vector3.Dot(a - C, l), pb = Vector3.Dot(b - C, l), pc = Vector3.Dot(c - C, l);
                float r = Radius(l) + 1e-6f;
                if (Mathf.Min(pa, Mathf.Min(pb, pc)) > r || Mathf.Max(pa, Mathf.Max(pb, pc)) < -r) return false;
            }
            return true;
        }

        // The point of triangle a-b-c nearest p, by the region p projects into.
        internal static Vector3 OnTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 p)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // The ray's entry into the solid, from outside it; a ray that starts inside hits nothing. On a mesh, the
        // nearest front face the ray meets (back faces let it through, as Unity's do).
        internal bool Ray(Vector3 o, Vector3 d, float max, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            if (V != null)
            {
                distance = float.PositiveInfinity;
                for (int i = 0; i + 2 < T.Length; i += 3)
                {
                    Vector3 a = V[T[i]], e1 = V[T[i + 1]] - a, e2 = V[T[i + 2]] - a;
                    var pv = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, pv);
                    if (det < 1e-12f) continue;
                    var tv = o - a;
                    float u = Vector3.Dot(tv, pv) / det;
                    if (u < 0f || u > 1f) continue;
                    var qv = Vector3.Cross(tv, e1);
                    float v = Vector3.Dot(d, qv) / det;
                    if (v < 0f || u + v > 1f) continue;
                    float at = Vector3.Dot(e2, qv) / det;
                    if (at < 0f || at > max || at >= distance) continue;
                    distance = at;
                    normal = Vector3.Cross(e1, e2).normalized;
                }
                return normal != Vector3.zero;
            }
            if (box)
            {
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                float side = 0f;
                for (int i = 0; i < 3; i++)
                {
                    float oi = Vector3.Dot(o - C, U[i]), di = Vector3.Dot(d, U[i]);
                    if (Mathf.Abs(di) < 1e-9f)
                    {
                        if (oi < -H[i] || oi > H[i]) return false;
                        continue;
                    }
                    float t1 = (-H[i] - oi) / di, t2 = (H[i] - oi) / di;
                    if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                    if (t1 > enter) { enter = t1; axis = i; side = di > 0f ? -1f : 1f; }
                    if (t2 < exit) exit = t2;
                }
                if (axis < 0 || enter > exit || enter < 0f || enter > max) return false;
                distance = enter;
                normal = U[axis] * side;
                return true;
            }
            if ((o - OnSegment(A, B, o)).magnitude < R) return false;
            float t = float.PositiveInfinity;
            Sphere(A, o, d, ref t);
            Sphere(B, o, d, ref t);
            // the side of the cylinder between the two ends
            var ab = B - A;
            float l = ab.magnitude;
            if (l > 1e-6f)
            {
                var axisDir = ab / l;
                Vector3 oa = o - A - axisDir * Vector3.Dot(o - A, axisDir), dd = d - axisDir * Vector3.Dot(d, axisDir);
                float qa = Vector3.Dot(dd, dd), qb = Vector3.Dot(oa, dd), qc = Vector3.Dot(oa, oa) - R * R, h = qb * qb - qa * qc;
                if (qa > 1e-12f && h >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(h)) / qa;
                    float y = Vector3.Dot(o + d * tc - A, axisDir);
                    if (tc >= 0f && y >= 0f && y <= l && tc < t) t = tc;
                }
            }
            if (t > max) return false;
            distance = t;
            var hit = o + d * t;
            normal = (hit - OnSegment(A, B, hit)).normalized;
            return true;
        }

        // The ray's entry into the ball of radius R round c, if nearer than t.
        void Sphere(Vector3 c, Vector3 o, Vector3 d, ref float t)
        {
            var oc = o - c;
            float b = Vector3.Dot(oc, d), h = b * b - (Vector3.Dot(oc, oc) - R * R);
            if (h < 0f) return;
            float ts = -b - Mathf.Sqrt(h);
            if (ts >= 0f && ts < t) t = ts;
        }
    }
}
