// Stand-in for the query side of Unity's navigation (Unity's engine is not available here): the walkable
// triangles of every added NavMeshData, joined where their edges meet (shared edges, edges that overlap on
// one line, and steps no higher than the agent can climb), plus NavMeshLinks and OffMeshLinks. A path is an
// A* search over the triangles, pulled tight through the portals it crosses.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    internal static class NavMeshGraph
    {
        const float Cell = 2f;            // grid of triangles for point queries
        const float EdgeCell = 1f;        // grid of edges for joining
        const float LineTolerance = 0.03f;
        const float MinOverlap = 0.05f;
        const float MapRadius = 1f;       // how far a path's ends and a link's ends may lie from the surface

        struct Adj
        {
            public int To;
            public int Edge;              // edge of this triangle (0..2), -1 for a link
            public Vector3 A, B;          // portal on that edge, or the link's start and end
        }

        internal struct Link
        {
            public Vector3 Start, End;
            public bool Bidirectional;
            public int AgentTypeID;
        }

        static readonly List<NavMeshData> added = new List<NavMeshData>();
        static readonly Dictionary<object, Link> links = new Dictionary<object, Link>();
        static readonly List<OffMeshLink> offMeshLinks = new List<OffMeshLink>();
        static int changes = 1, linkChanges = 1, builtAt, linksBuiltAt, linksGraphAt;

        static Vector3[] verts = new Vector3[0];
        static int[] triArea = new int[0], triAgent = new int[0];
        static Vector3[] triNormal = new Vector3[0];
        static List<Adj>[] adj = new List<Adj>[0];
        static List<Adj>[] linkAdj = new List<Adj>[0];
        static readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();

        // ---- registry ----

        internal static void Add(NavMeshData data)
        {
            if (data == null || added.Contains(data)) return;
            added.Add(data);
            changes++;
        }

        internal static void Remove(NavMeshData data)
        {
            if (added.Remove(data)) changes++;
        }

        internal static void DataChanged() => changes++;

        internal static void SetLink(object owner, Link link) { links[owner] = link; linkChanges++; }
        internal static void RemoveLink(object owner) { if (links.Remove(owner)) linkChanges++; }
        internal static void AddOffMeshLink(OffMeshLink link) => offMeshLinks.Add(link);

        // ---- building the graph ----

        static void Ensure()
        {
            if (builtAt != changes) Build();
            if (linksBuiltAt != linkChanges || linksGraphAt != builtAt) BuildLinks();
        }

        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        static void Build()
        {
            builtAt = changes;
            added.RemoveAll(d => d == null);
            var v = new List<Vector3>();
            var area = new List<int>();
            var agent = new List<int>();
            var owner = new List<int>();
            for (int d = 0; d < added.Count; d++)
            {
                var data = added[d];
                v.AddRange(data.triangles);
                area.AddRange(data.areas);
                for (int t = 0; t < data.areas.Count; t++) { agent.Add(data.agentTypeID); owner.Add(d); }
            }
            verts = v.ToArray();
            triArea = area.ToArray();
            triAgent = agent.ToArray();
            int n = triArea.Length;
            triNormal = new Vector3[n];
            adj = new List<Adj>[n];
            grid.Clear();
            for (int t = 0; t < n; t++)
            {
                adj[t] = new List<Adj>();
                Vector3 a = verts[3 * t], b = verts[3 * t + 1], c = verts[3 * t + 2];
                triNormal[t] = Vector3.Cross(b - a, c - a).normalized;
                int x0 = Mathf.FloorToInt(Math.Min(a.x, Math.Min(b.x, c.x)) / Cell), x1 = Mathf.FloorToInt(Math.Max(a.x, Math.Max(b.x, c.x)) / Cell);
                int z0 = Mathf.FloorToInt(Math.Min(a.z, Math.Min(b.z, c.z)) / Cell), z1 = Mathf.FloorToInt(Math.Max(a.z, Math.Max(b.z, c.z)) / Cell);
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        long k = Key(x, z);
                        if (!grid.TryGetValue(k, out var list)) grid[k] = list = new List<int>();
                        list.Add(t);
                    }
            }
            JoinEdges(owner);
        }

        // Two edges of triangles of one NavMeshData join where, seen from above, they lie on one line and
        // overlap, and their heights there differ by no more than the agent can climb.
        static void JoinEdges(List<int> owner)
        {
            var buckets = new Dictionary<long, List<int>>();
            int edges = triArea.Length * 3;
            var first = new (int x, int z)[edges];
            for (int e = 0; e < edges; e++)
            {
                Vector3 a = EdgeStart(e), b = EdgeEnd(e);
                int x0 = Mathf.FloorToInt(Math.Min(a.x, b.x) / EdgeCell), x1 = Mathf.FloorToInt(Math.Max(a.x, b.x) / EdgeCell);
                int z0 = Mathf.FloorToInt(Math.Min(a.z, b.z) / EdgeCell), z1 = Mathf.FloorToInt(Math.Max(a.z, b.z) / EdgeCell);
                first[e] = (x0, z0);
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        long k = Key(x, z);
                        if (!buckets.TryGetValue(k, out var list)) buckets[k] = list = new List<int>();
                        list.Add(e);
                    }
            }
            foreach (var cell in buckets)
            {
                var list = cell.Value;
                for (int i = 0; i < list.Count; i++)
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        int e = list[i], f = list[j];
                        int te = e / 3, tf = f / 3;
                        if (te == tf || owner[te] != owner[tf]) continue;
                        // a pair is met in every cell both edges cross: it is taken in the first of them
                        if (Key(Math.Max(first[e].x, first[f].x), Math.Max(first[e].z, first[f].z)) != cell.Key) continue;
                        if (Overlap(e, f, ClimbOf(triAgent[te]), out var pa, out var pb))
                        {
                            adj[te].Add(Portal(tf, e, pa, pb));
                            adj[tf].Add(Portal(te, f, pa, pb));
                        }
                    }
            }
        }

        // Walkable triangles run clockwise seen from above, so leaving through an edge its start is on the
        // left: A is the left end of the portal, B the right.
        static Adj Portal(int to, int e, Vector3 pa, Vector3 pb)
        {
            Vector3 s = EdgeStart(e);
            bool aFirst = Sq(pa - s) <= Sq(pb - s);
            return new Adj { To = to, Edge = e % 3, A = aFirst ? pa : pb, B = aFirst ? pb : pa };
        }

        static float Sq(Vector3 v) => v.x * v.x + v.z * v.z;

        static float ClimbOf(int agentTypeID)
        {
            var s = NavMesh.GetSettingsByID(agentTypeID);
            return s.agentTypeID == -1 ? 0.75f : s.agentClimb;
        }

        static Vector3 EdgeStart(int e) => verts[e];
        static Vector3 EdgeEnd(int e) => verts[e / 3 * 3 + (e % 3 + 1) % 3];

        static bool Overlap(int e, int f, float climb, out Vector3 pa, out Vector3 pb)
        {
            pa = pb = default;
            Vector3 a = EdgeStart(e), b = EdgeEnd(e), c = EdgeStart(f), d = EdgeEnd(f);
            float dx = b.x - a.x, dz = b.z - a.z, len = Mathf.Sqrt(dx * dx + dz * dz);
            if (len < MinOverlap) return false;
            dx /= len; dz /= len;
            // distance of the other edge's ends from this edge's line, seen from above
            float oc = (c.x - a.x) * dz - (c.z - a.z) * dx, od = (d.x - a.x) * dz - (d.z - a.z) * dx;
            if (Math.Abs(oc) > LineTolerance || Math.Abs(od) > LineTolerance) return false;
            float tc = (c.x - a.x) * dx + (c.z - a.z) * dz, td = (d.x - a.x) * dx + (d.z - a.z) * dz;
            float lo = Math.Max(0f, Math.Min(tc, td)), hi = Math.Min(len, Math.Max(tc, td));
            if (hi - lo < MinOverlap) return false;
            if (Math.Abs(td - tc) < 1e-6f) return false;
            Vector3 OnE(float t) => Vector3.LerpUnclamped(a, b, t / len);
            Vector3 OnF(float t) => Vector3.LerpUnclamped(c, d, (t - tc) / (td - tc));
            if (Math.Abs(OnE(lo).y - OnF(lo).y) > climb || Math.Abs(OnE(hi).y - OnF(hi).y) > climb) return false;
            // the portal lies on the higher of the two edges
            Vector3 l0 = OnE(lo), l1 = OnF(lo), h0 = OnE(hi), h1 = OnF(hi);
            pa = l0.y >= l1.y ? l0 : l1;
            pb = h0.y >= h1.y ? h0 : h1;
            return true;
        }

        static void BuildLinks()
        {
            linksBuiltAt = linkChanges;
            linksGraphAt = builtAt;
            linkAdj = new List<Adj>[triArea.Length];
            foreach (var link in links.Values) AddLink(link);
        }

        static void AddLink(Link link)
        {
            if (!Nearest(link.Start, MapRadius, link.AgentTypeID, AllMask, out int ta, out var pa)) return;
            if (!Nearest(link.End, MapRadius, link.AgentTypeID, AllMask, out int tb, out var pb)) return;
            (linkAdj[ta] ?? (linkAdj[ta] = new List<Adj>())).Add(new Adj { To = tb, Edge = -1, A = pa, B = pb });
            if (link.Bidirectional) (linkAdj[tb] ?? (linkAdj[tb] = new List<Adj>())).Add(new Adj { To = ta, Edge = -1, A = pb, B = pa });
        }

        const int AllMask = -1;

        // OffMeshLinks are read as they stand now, once for each search.
        static Dictionary<int, List<Adj>> OffMeshLinks(int agent)
        {
            var found = new Dictionary<int, List<Adj>>();
            offMeshLinks.RemoveAll(o => o is null || o.destroyed);
            foreach (var o in offMeshLinks)
            {
                if (!o.isActiveAndEnabled || !o.activated || o.startTransform == null || o.endTransform == null) continue;
                if (!Nearest(o.startTransform.position, MapRadius, agent, AllMask, out int ts, out var ps)) continue;
                if (!Nearest(o.endTransform.position, MapRadius, agent, AllMask, out int te, out var pe)) continue;
                if (!found.TryGetValue(ts, out var a)) found[ts] = a = new List<Adj>();
                a.Add(new Adj { To = te, Edge = -1, A = ps, B = pe });
                if (!o.biDirectional) continue;
                if (!found.TryGetValue(te, out var b)) found[te] = b = new List<Adj>();
                b.Add(new Adj { To = ts, Edge = -1, A = pe, B = ps });
            }
            return found;
        }

        // ---- point queries ----

        static bool Passes(int t, int agent, int areaMask) => (agent == -1 || triAgent[t] == agent) && (areaMask & (1 << triArea[t])) != 0;

        static bool Nearest(Vector3 p, float maxDistance, int agent, int areaMask, out int tri, out Vector3 point)
        {
            tri = -1; point = default;
            if (triArea.Length == 0 || float.IsNaN(maxDistance) || maxDistance < 0) return false;
            float best = maxDistance * maxDistance;
            float r = Math.Min(maxDistance, 1e6f);
            int x0 = Mathf.FloorToInt((p.x - r) / Cell), x1 = Mathf.FloorToInt((p.x + r) / Cell);
            int z0 = Mathf.FloorToInt((p.z - r) / Cell), z1 = Mathf.FloorToInt((p.z + r) / Cell);
            IEnumerable<int> candidates;
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > grid.Count) candidates = AllTriangles();
            else candidates = Cells(x0, x1, z0, z1);
            foreach (int t in candidates)
            {
                if (!Passes(t, agent, areaMask)) continue;
                var q = ClosestOnTriangle(p, verts[3 * t], verts[3 * t + 1], verts[3 * t + 2]);
                float d = (q - p).sqrMagnitude;
                if (d <= best) { best = d; tri = t; point = q; }
            }
            return tri >= 0;
        }

        static IEnumerable<int> AllTriangles() { for (int t = 0; t < triArea.Length; t++) yield return t; }

        static IEnumerable<int> Cells(int x0, int x1, int z0, int z1)
        {
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (grid.TryGetValue(Key(x, z), out var list))
                        foreach (int t in list) yield return t;
        }

        static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        internal static bool Sample(Vector3 source, out NavMeshHit hit, float maxDistance, int agent, int areaMask)
        {
            Ensure();
            hit = Miss();
            if (!Nearest(source, maxDistance, agent, areaMask, out int t, out var q)) return false;
            hit = new NavMeshHit { position = q, normal = triNormal[t], distance = Vector3.Distance(source, q), mask = 1 << triArea[t], hit = true };
            return true;
        }

        static NavMeshHit Miss() => new NavMeshHit { position = Vector3.positiveInfinity, normal = Vector3.zero, distance = float.PositiveInfinity };

        internal static NavMeshTriangulation Triangulation()
        {
            Ensure();
            var indices = new int[verts.Length];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;
            return new NavMeshTriangulation { vertices = (Vector3[])verts.Clone(), indices = indices, areas = (int[])triArea.Clone() };
        }

        // ---- paths ----

        static int searches;
        static int[] searchStamp = new int[0], closedStamp = new int[0], cameFrom = new int[0];
        static float[] g = new float[0];
        static Vector3[] entry = new Vector3[0];
        static Adj[] cameVia = new Adj[0];

        sealed class Heap
        {
            readonly List<(float f, int t)> items = new List<(float, int)>();
            public int Count => items.Count;
            public void Push(float f, int t)
            {
                items.Add((f, t));
                for (int i = items.Count - 1; i > 0;)
                {
                    int p = (i - 1) / 2;
                    if (items[p].f <= items[i].f) break;
                    (items[p], items[i]) = (items[i], items[p]);
                    i = p;
                }
            }
            public int Pop()
            {
                int top = items[0].t;
                items[0] = items[items.Count - 1];
                items.RemoveAt(items.Count - 1);
                for (int i = 0; ;)
                {
                    int l = 2 * i + 1, r = l + 1, m = i;
                    if (l < items.Count && items[l].f < items[m].f) m = l;
                    if (r < items.Count && items[r].f < items[m].f) m = r;
                    if (m == i) break;
                    (items[m], items[i]) = (items[i], items[m]);
                    i = m;
                }
                return top;
            }
        }

        internal static bool Path(Vector3 source, Vector3 target, int agent, int areaMask, NavMeshPath path)
        {
            Ensure();
            path.ClearCorners();
            if (!Nearest(source, MapRadius, agent, areaMask, out int start, out var from)) return false;
            if (!Nearest(target, MapRadius, agent, areaMask, out int goal, out var to)) return false;

            if (searchStamp.Length != triArea.Length)
            {
                searchStamp = new int[triArea.Length]; closedStamp = new int[triArea.Length];
                g = new float[triArea.Length]; entry = new Vector3[triArea.Length];
                cameFrom = new int[triArea.Length]; cameVia = new Adj[triArea.Length];
            }
            int stamp = ++searches;
            var open = new Heap();
            var offMesh = OffMeshLinks(agent);
            searchStamp[start] = stamp; g[start] = 0f; entry[start] = from;
            open.Push(Vector3.Distance(from, to), start);
            int best = start;
            float bestDist = Vector3.Distance(from, to);
            void Reach(int t, Adj a)
            {
                if (closedStamp[a.To] == stamp || !Passes(a.To, agent, areaMask)) return;
                Vector3 at = a.Edge < 0 ? a.B : (a.A + a.B) * 0.5f;
                float cost = g[t] + (a.Edge < 0 ? Vector3.Distance(entry[t], a.A) + Vector3.Distance(a.A, a.B) : Vector3.Distance(entry[t], at));
                if (searchStamp[a.To] == stamp && g[a.To] <= cost) return;
                searchStamp[a.To] = stamp; g[a.To] = cost; entry[a.To] = at;
                cameFrom[a.To] = t; cameVia[a.To] = a;
                // the distance left counts 1.2 times: the search stays narrow on large meshes, and the
                // route found is at most a fifth longer than the best one before it is straightened
                open.Push(cost + 1.2f * Vector3.Distance(at, to), a.To);
            }
            while (open.Count > 0)
            {
                int t = open.Pop();
                if (closedStamp[t] == stamp) continue;
                closedStamp[t] = stamp;
                if (t == goal) { best = t; break; }
                float near = Vector3.Distance(ClosestOnTriangle(to, verts[3 * t], verts[3 * t + 1], verts[3 * t + 2]), to);
                if (near < bestDist) { bestDist = near; best = t; }
                foreach (var a in adj[t]) Reach(t, a);
                if (linkAdj[t] != null) foreach (var a in linkAdj[t]) if (agent == -1 || triAgent[a.To] == agent) Reach(t, a);
                if (offMesh.TryGetValue(t, out var more)) foreach (var a in more) Reach(t, a);
            }

            bool complete = best == goal;
            Vector3 end = complete ? to : ClosestOnTriangle(to, verts[3 * best], verts[3 * best + 1], verts[3 * best + 2]);
            var steps = new List<Adj>();
            for (int t = best; t != start; t = cameFrom[t]) steps.Add(cameVia[t]);
            steps.Reverse();
            path.cornerList = Straighten(Pull(from, end, steps), agent, areaMask).ToArray();
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // Corners of the shortest way through the portals (the funnel), seen from above; a link is taken
        // from its start to its end.
        static List<Vector3> Pull(Vector3 from, Vector3 end, List<Adj> steps)
        {
            var corners = new List<Vector3> { from };
            var portals = new List<(Vector3 l, Vector3 r)>();
            Vector3 segStart = from;
            foreach (var s in steps)
            {
                if (s.Edge < 0)
                {
                    Funnel(segStart, s.A, portals, corners);
                    corners.Add(s.A);
                    corners.Add(s.B);
                    segStart = s.B;
                    portals.Clear();
                    continue;
                }
                portals.Add((s.A, s.B));
            }
            Funnel(segStart, end, portals, corners);
            corners.Add(end);
            for (int i = corners.Count - 1; i > 0; i--)
                if ((corners[i] - corners[i - 1]).sqrMagnitude < 1e-8f) corners.RemoveAt(i);
            if (corners.Count == 1) corners.Add(end);
            return corners;
        }

        // The funnel keeps to the triangles the search went through; where the surface lets the line run on
        // from a corner past the next ones, those are dropped.
        static List<Vector3> Straighten(List<Vector3> corners, int agent, int areaMask)
        {
            var result = new List<Vector3> { corners[0] };
            for (int i = 0; i < corners.Count - 1;)
            {
                int j = i + 1;
                while (j + 1 < corners.Count && Clear(corners[i], corners[j + 1], agent, areaMask)) j++;
                result.Add(corners[j]);
                i = j;
            }
            return result;
        }

        // The line on the surface reaches the point itself, not a floor above or below it.
        static bool Clear(Vector3 from, Vector3 to, int agent, int areaMask)
            => !Raycast(from, to, out var hit, agent, areaMask) && Math.Abs(hit.position.y - to.y) < 0.5f;

        // Seen from above with x to the right and z up: positive when v lies to the left of u.
        static float Cross(Vector3 u, Vector3 v) => u.x * v.z - u.z * v.x;

        // Adds the corners strictly between start and end.
        static void Funnel(Vector3 start, Vector3 end, List<(Vector3 l, Vector3 r)> portals, List<Vector3> corners)
        {
            var list = new List<(Vector3 l, Vector3 r)>(portals) { (end, end) };
            Vector3 apex = start, left = start, right = start;
            int leftIndex = -1, rightIndex = -1;
            for (int i = 0; i < list.Count; i++)
            {
                var (pl, pr) = list[i];
                // the right side moves in
                if (Cross(right - apex, pr - apex) >= 0f)
                {
                    if (Same(apex, right) || Cross(left - apex, pr - apex) < 0f) { right = pr; rightIndex = i; }
                    else
                    {
                        apex = left; corners.Add(apex);
                        right = left = apex; i = leftIndex; rightIndex = leftIndex;
                        continue;
                    }
                }
                // the left side moves in
                if (Cross(left - apex, pl - apex) <= 0f)
                {
                    if (Same(apex, left) || Cross(right - apex, pl - apex) > 0f) { left = pl; leftIndex = i; }
                    else
                    {
                        apex = right; corners.Add(apex);
                        left = right = apex; i = rightIndex; leftIndex = rightIndex;
                        continue;
                    }
                }
            }
        }

        static bool Same(Vector3 a, Vector3 b) => Math.Abs(a.x - b.x) < 1e-6f && Math.Abs(a.z - b.z) < 1e-6f;

        // ---- raycast along the surface ----

        internal static bool Raycast(Vector3 source, Vector3 target, out NavMeshHit hit, int agent, int areaMask)
        {
            Ensure();
            if (!Nearest(source, MapRadius, agent, areaMask, out int t, out var p))
            {
                hit = new NavMeshHit { position = source, normal = Vector3.zero, distance = 0f, hit = true };
                return true;
            }
            float dx = target.x - p.x, dz = target.z - p.z;
            float sCur = 0f;
            int prev = -1;
            for (int guard = 0; guard < 100000; guard++)
            {
                if (Inside(t, target.x, target.z))
                {
                    var end = OnPlane(t, target.x, target.z);
                    hit = new NavMeshHit { position = end, normal = triNormal[t], distance = Flat(end - p), mask = 1 << triArea[t], hit = false };
                    return false;
                }
                // the edge through which the line leaves this triangle
                int exitEdge = -1;
                float sExit = float.MaxValue;
                for (int k = 0; k < 3; k++)
                {
                    Vector3 a = verts[3 * t + k], b = verts[3 * t + (k + 1) % 3];
                    float ex = b.x - a.x, ez = b.z - a.z;
                    float den = dx * ez - dz * ex;
                    if (Math.Abs(den) < 1e-12f) continue;
                    float s = ((a.x - p.x) * ez - (a.z - p.z) * ex) / den;
                    float u = ((a.x - p.x) * dz - (a.z - p.z) * dx) / den;
                    if (u < -1e-4f || u > 1f + 1e-4f || s <= sCur + 1e-6f) continue;
                    if (s < sExit) { sExit = s; exitEdge = k; }
                }
                if (exitEdge < 0)
                {
                    var end = OnPlane(t, target.x, target.z);
                    hit = new NavMeshHit { position = end, normal = triNormal[t], distance = Flat(end - p), mask = 1 << triArea[t], hit = false };
                    return false;
                }
                float xx = p.x + dx * sExit, xz = p.z + dz * sExit;
                int next = -1;
                foreach (var a in adj[t])
                {
                    if (a.Edge != exitEdge || a.To == prev || !Passes(a.To, agent, areaMask)) continue;
                    if (OnSegment(a.A, a.B, xx, xz)) { next = a.To; break; }
                }
                if (next < 0)
                {
                    Vector3 ea = verts[3 * t + exitEdge], eb = verts[3 * t + (exitEdge + 1) % 3];
                    var at = OnPlane(t, xx, xz);
                    var inward = new Vector3(-(eb.z - ea.z), 0f, eb.x - ea.x).normalized;
                    var centre = (verts[3 * t] + verts[3 * t + 1] + verts[3 * t + 2]) / 3f;
                    if (Vector3.Dot(inward, centre - ea) < 0f) inward = -inward;
                    hit = new NavMeshHit { position = at, normal = inward, distance = Flat(at - p), mask = 1 << triArea[t], hit = true };
                    return true;
                }
                prev = t;
                t = next;
                sCur = sExit;
            }
            hit = new NavMeshHit { position = p, normal = Vector3.zero, distance = 0f, hit = true };
            return true;
        }

        static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

        static bool Inside(int t, float x, float z)
        {
            Vector3 a = verts[3 * t], b = verts[3 * t + 1], c = verts[3 * t + 2];
            float d1 = (b.x - a.x) * (z - a.z) - (b.z - a.z) * (x - a.x);
            float d2 = (c.x - b.x) * (z - b.z) - (c.z - b.z) * (x - b.x);
            float d3 = (a.x - c.x) * (z - c.z) - (a.z - c.z) * (x - c.x);
            const float e = -1e-6f;
            return (d1 >= e && d2 >= e && d3 >= e) || (d1 <= -e && d2 <= -e && d3 <= -e);
        }

        static bool OnSegment(Vector3 a, Vector3 b, float x, float z)
        {
            float ex = b.x - a.x, ez = b.z - a.z, len2 = ex * ex + ez * ez;
            if (len2 < 1e-12f) return false;
            float u = ((x - a.x) * ex + (z - a.z) * ez) / len2;
            float off = Math.Abs((x - a.x) * ez - (z - a.z) * ex) / Mathf.Sqrt(len2);
            return u >= -1e-3f && u <= 1f + 1e-3f && off <= LineTolerance + 1e-3f;
        }

        // The point of the triangle's plane above or below (x, z).
        static Vector3 OnPlane(int t, float x, float z)
        {
            Vector3 a = verts[3 * t], n = triNormal[t];
            float y = Math.Abs(n.y) < 1e-6f ? a.y : a.y - (n.x * (x - a.x) + n.z * (z - a.z)) / n.y;
            return new Vector3(x, y, z);
        }
    }
}
