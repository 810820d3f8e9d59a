// Stand-in for the query side of Unity's navigation (Unity's engine is not available here): the walkable
// triangles of every added NavMeshData, joined into one surface where Unity's voxelized one is (shared edges,
// edges that meet or lie across a small gap, a raised floor's edge over a lower floor, ramps meeting floors: any
// step the agent can climb), plus NavMeshLinks and OffMeshLinks. A path is an A* search over the triangles,
// pulled tight through the portals it crosses; the triangulation shares a corner across every join.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    internal static class NavMeshGraph
    {
        const float Cell = 2f;            // grid of triangles for point queries
        const float JoinCell = 1f;        // grid of triangles for joining
        const float LineTolerance = 0.03f;
        const float MinOverlap = 0.05f;
        const float Reach = 0.05f;        // gap across which edges still join (Unity's voxels close it)
        const int Within = 3;             // a join whose seam crosses the triangle's inside, not one of its edges
        const float MapRadius = 1f;       // how far a path's ends and a link's ends may lie from the surface

        struct Adj
        {
            public int To;
            public int Edge;              // edge of this triangle (0..2), Within, -1 for a link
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

        // An edge of a triangle joins each triangle of the same NavMeshData that lies, seen from above, just past it
        // (within Reach) along at least MinOverlap of its length, where that triangle's surface is no more than the
        // agent can climb above or below the edge: shared edges, edges that meet on one line or across a small gap,
        // a raised floor's edge over a lower floor, the foot and head of a ramp. Unity's voxelized surface is one
        // there too. Where the edge crosses the other triangle's inside, the way back is joined at the same seam.
        static void JoinEdges(List<int> owner)
        {
            int n = triArea.Length;
            var cells = new Dictionary<long, List<int>>();
            var lo = new Vector2[n];
            var hi = new Vector2[n];
            for (int t = 0; t < n; t++)
            {
                Vector3 a = verts[3 * t], b = verts[3 * t + 1], c = verts[3 * t + 2];
                lo[t] = new Vector2(Math.Min(a.x, Math.Min(b.x, c.x)), Math.Min(a.z, Math.Min(b.z, c.z)));
                hi[t] = new Vector2(Math.Max(a.x, Math.Max(b.x, c.x)), Math.Max(a.z, Math.Max(b.z, c.z)));
                // a triangle smaller than MinOverlap every way cannot hold a seam
                if (hi[t].x - lo[t].x < MinOverlap && hi[t].y - lo[t].y < MinOverlap) continue;
                for (int x = Mathf.FloorToInt(lo[t].x / JoinCell); x <= Mathf.FloorToInt(hi[t].x / JoinCell); x++)
                    for (int z = Mathf.FloorToInt(lo[t].y / JoinCell); z <= Mathf.FloorToInt(hi[t].y / JoinCell); z++)
                    {
                        long k = Key(x, z);
                        if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<int>();
                        list.Add(t);
                    }
            }
            var seen = new int[n];
            int mark = 0;
            var joins = new List<(int t, int e, int u, Vector3 pa, Vector3 pb, Vector3 mid)>();
            var joined = new HashSet<long>();
            // an edge that two triangles share corner to corner joins them whole, however short
            var shared = new Dictionary<(Vector3, Vector3), int>();
            var twinned = new bool[3 * n];
            for (int e = 0; e < 3 * n; e++)
            {
                Vector3 a = EdgeStart(e), b = EdgeEnd(e);
                bool less = a.x < b.x || (a.x == b.x && (a.y < b.y || (a.y == b.y && a.z < b.z)));
                if (!shared.TryGetValue(less ? (a, b) : (b, a), out int f)) { shared[less ? (a, b) : (b, a)] = e; continue; }
                int t = e / 3, u = f / 3;
                if (t == u || owner[t] != owner[u]) continue;
                // run the other way, the other triangle lies across the edge and nothing else needs seeking there
                if (EdgeStart(f) == b) twinned[e] = twinned[f] = true;
                joins.Add((t, e, u, a, b, (a + b) * 0.5f));
                joins.Add((u, f, t, b, a, (a + b) * 0.5f));
                joined.Add((long)t * n + u);
                joined.Add((long)u * n + t);
            }
            for (int e = 0; e < 3 * n; e++)
            {
                int t = e / 3;
                Vector3 a = EdgeStart(e), b = EdgeEnd(e);
                float dx = b.x - a.x, dz = b.z - a.z, len = Mathf.Sqrt(dx * dx + dz * dz);
                if (len < MinOverlap || twinned[e]) continue;
                // outward, away from the triangle's third corner
                Vector3 c = verts[3 * t + (e % 3 + 2) % 3];
                float nx = dz / len, nz = -dx / len;
                if ((c.x - a.x) * nx + (c.z - a.z) * nz > 0f) { nx = -nx; nz = -nz; }
                float x0 = Math.Min(a.x, b.x) - Reach, x1 = Math.Max(a.x, b.x) + Reach;
                float z0 = Math.Min(a.z, b.z) - Reach, z1 = Math.Max(a.z, b.z) + Reach;
                float climb = ClimbOf(triAgent[t]);
                mark++;
                for (int x = Mathf.FloorToInt(x0 / JoinCell); x <= Mathf.FloorToInt(x1 / JoinCell); x++)
                    for (int z = Mathf.FloorToInt(z0 / JoinCell); z <= Mathf.FloorToInt(z1 / JoinCell); z++)
                    {
                        if (!cells.TryGetValue(Key(x, z), out var list)) continue;
                        foreach (int u in list)
                        {
                            if (seen[u] == mark) continue;
                            seen[u] = mark;
                            if (u == t || owner[u] != owner[t]) continue;
                            if (hi[u].x < x0 || lo[u].x > x1 || hi[u].y < z0 || lo[u].y > z1) continue;
                            if (!Seam(a, b, len, nx, nz, u, climb, out float s0, out float s1)) continue;
                            Vector3 pa = Vector3.LerpUnclamped(a, b, s0), pb = Vector3.LerpUnclamped(a, b, s1), mid = (pa + pb) * 0.5f;
                            // the portal lies on the higher of the edge and the surface past it
                            pa.y = Math.Max(pa.y, OnPlane(u, pa.x + nx * Reach, pa.z + nz * Reach).y);
                            pb.y = Math.Max(pb.y, OnPlane(u, pb.x + nx * Reach, pb.z + nz * Reach).y);
                            joins.Add((t, e, u, pa, pb, mid));
                            joined.Add((long)t * n + u);
                        }
                    }
            }
            // pieces of triangles held together by shared corners
            var piece = new int[n];
            for (int t = 0; t < n; t++) piece[t] = t;
            int Find(int t) { while (piece[t] != t) { piece[t] = piece[piece[t]]; t = piece[t]; } return t; }
            var corners = new Dictionary<Vector3, int>();
            for (int i = 0; i < verts.Length; i++)
            {
                if (!corners.TryGetValue(verts[i], out int other)) corners[verts[i]] = i / 3;
                else piece[Find(i / 3)] = Find(other);
            }
            foreach (var j in joins)
            {
                var portal = Portal(j.u, j.e, j.pa, j.pb);
                adj[j.t].Add(portal);
                if (!joined.Contains((long)j.u * n + j.t)) adj[j.u].Add(new Adj { To = j.t, Edge = Within, A = portal.B, B = portal.A });
            }
            // flat seams first, so that few steps bend the triangulation
            seams.Clear();
            foreach (var j in joins.OrderBy(j => Math.Abs(OnPlane(j.u, j.mid.x, j.mid.z).y - j.mid.y)))
            {
                int pt = Find(j.t), pu = Find(j.u);
                if (pt == pu) continue;
                piece[pt] = pu;
                var at = j.mid;
                if (Area(j.u) > Area(j.t)) at.y = OnPlane(j.u, at.x, at.z).y;
                seams.Add((j.t, j.u, at));
            }
        }

        static float Area(int t) => Vector3.Cross(verts[3 * t + 1] - verts[3 * t], verts[3 * t + 2] - verts[3 * t]).magnitude;

        // Joins between pieces that no shared corner holds together: a point on the seam, made a corner of both
        // triangles in the triangulation (at the height of the larger), as Unity's surface shares its vertices
        // wherever it is one.
        static readonly List<(int t, int u, Vector3 at)> seams = new List<(int, int, Vector3)>();

        // The part [s0, s1] of edge a-b, moved outwards by a small step and by Reach, that lies over triangle u
        // with u's surface there within climb of the edge; false when it is shorter than MinOverlap.
        static bool Seam(Vector3 a, Vector3 b, float len, float nx, float nz, int u, float climb, out float s0, out float s1)
        {
            s0 = s1 = 0f;
            bool any = false;
            foreach (float off in Offsets)
            {
                float lo = 0f, hi = 1f;
                float px = a.x + nx * off, pz = a.z + nz * off, qx = b.x - a.x, qz = b.z - a.z;
                Vector3 A = verts[3 * u], B = verts[3 * u + 1], C = verts[3 * u + 2];
                float turn = (B.x - A.x) * (C.z - A.z) - (B.z - A.z) * (C.x - A.x);
                if (Math.Abs(turn) < 1e-9f) return false;
                float sign = turn > 0f ? 1f : -1f;
                // inside each of u's edges: f0 + f1 * s >= 0 along the moved edge
                for (int k = 0; k < 3 && lo <= hi; k++)
                {
                    Vector3 P = verts[3 * u + k], Q = verts[3 * u + (k + 1) % 3];
                    float ex = Q.x - P.x, ez = Q.z - P.z;
                    float f0 = sign * (ex * (pz - P.z) - ez * (px - P.x)), f1 = sign * (ex * qz - ez * qx);
                    Clip(f0 + 1e-6f, f1, ref lo, ref hi);
                }
                // within climb: the height of u's surface over the moved edge less the edge's height is linear in s
                if (lo <= hi)
                {
                    float d0 = OnPlane(u, px, pz).y - a.y, d1 = OnPlane(u, px + qx, pz + qz).y - b.y - d0;
                    Clip(climb - d0, -d1, ref lo, ref hi);
                    Clip(climb + d0, d1, ref lo, ref hi);
                }
                if (lo <= hi && (hi - lo) * len >= MinOverlap && (!any || hi - lo > s1 - s0)) { s0 = lo; s1 = hi; any = true; }
            }
            return any;
        }

        static readonly float[] Offsets = { 0.01f, Reach };

        // Narrows [lo, hi] to where f0 + f1 * s >= 0.
        static void Clip(float f0, float f1, ref float lo, ref float hi)
        {
            if (Math.Abs(f1) < 1e-12f) { if (f0 < 0f) hi = lo - 1f; return; }
            float s = -f0 / f1;
            if (f1 > 0f) lo = Math.Max(lo, s); else hi = Math.Min(hi, s);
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
                var q = Shape.OnTriangle(verts[3 * t], verts[3 * t + 1], verts[3 * t + 2], p);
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
            var pieces = new Dictionary<int, List<Vector3>>();
            foreach (var s in seams) { Split(pieces, s.t, s.at); Split(pieces, s.u, s.at); }
            var v = new List<Vector3>(verts.Length);
            var areas = new List<int>(triArea.Length);
            for (int t = 0; t < triArea.Length; t++)
            {
                if (pieces.TryGetValue(t, out var p)) v.AddRange(p);
                else { v.Add(verts[3 * t]); v.Add(verts[3 * t + 1]); v.Add(verts[3 * t + 2]); }
                for (int k = p != null ? p.Count / 3 : 1; k > 0; k--) areas.Add(triArea[t]);
            }
            var indices = new int[v.Count];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;
            return new NavMeshTriangulation { vertices = v.ToArray(), indices = indices, areas = areas.ToArray() };
        }

        // Makes q a corner of triangle t: the piece of t that holds q (or lies nearest to it, seen from above) is
        // split in three at q, or in two where q lies on or just past one of its edges; the winding is kept.
        static void Split(Dictionary<int, List<Vector3>> pieces, int t, Vector3 q)
        {
            if (!pieces.TryGetValue(t, out var p)) pieces[t] = p = new List<Vector3> { verts[3 * t], verts[3 * t + 1], verts[3 * t + 2] };
            int best = -1;
            float bestMin = float.MinValue, w0 = 0f, w1 = 0f, w2 = 0f;
            for (int i = 0; i < p.Count; i += 3)
            {
                Vector3 a = p[i], b = p[i + 1], c = p[i + 2];
                float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Math.Abs(den) < 1e-12f) continue;
                float u0 = ((b.z - c.z) * (q.x - c.x) + (c.x - b.x) * (q.z - c.z)) / den;
                float u1 = ((c.z - a.z) * (q.x - c.x) + (a.x - c.x) * (q.z - c.z)) / den;
                float m = Math.Min(u0, Math.Min(u1, 1f - u0 - u1));
                if (m > bestMin) { bestMin = m; best = i; w0 = u0; w1 = u1; w2 = 1f - u0 - u1; }
            }
            if (best < 0) return;
            Vector3 A = p[best], B = p[best + 1], C = p[best + 2];
            if (Sq(q - A) < 1e-6f || Sq(q - B) < 1e-6f || Sq(q - C) < 1e-6f) return;
            const float e = 1e-4f;
            p.RemoveRange(best, 3);
            if (w0 <= e) p.AddRange(new[] { A, B, q, A, q, C });
            else if (w1 <= e) p.AddRange(new[] { B, C, q, B, q, A });
            else if (w2 <= e) p.AddRange(new[] { C, A, q, C, q, B });
            else p.AddRange(new[] { q, B, C, A, q, C, A, B, q });
        }

        // ---- paths ----

        static int searches;
        static int[] searchStamp = new int[0], closedStamp = new int[0], cameFrom = new int[0];
        static float[] g = new float[0];
        static Vector3[] entry = new Vector3[0];
        static Adj[] cameVia = new Adj[0];

        sealed class Heap
        {
            (float f, int t)[] items = new (float, int)[64];
            public int Count { get; private set; }
            public void Push(float f, int t)
            {
                if (Count == items.Length) Array.Resize(ref items, Count * 2);
                items[Count++] = (f, t);
                for (int i = Count - 1; i > 0;)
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
                items[0] = items[--Count];
                for (int i = 0; ;)
                {
                    int l = 2 * i + 1, r = l + 1, m = i;
                    if (l < Count && items[l].f < items[m].f) m = l;
                    if (r < Count && items[r].f < items[m].f) m = r;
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
                float near = Vector3.Distance(Shape.OnTriangle(verts[3 * t], verts[3 * t + 1], verts[3 * t + 2], to), to);
                if (near < bestDist) { bestDist = near; best = t; }
                foreach (var a in adj[t]) Reach(t, a);
                if (linkAdj[t] != null) foreach (var a in linkAdj[t]) if (agent == -1 || triAgent[a.To] == agent) Reach(t, a);
                if (offMesh.TryGetValue(t, out var more)) foreach (var a in more) Reach(t, a);
            }

            bool complete = best == goal;
            Vector3 end = complete ? to : Shape.OnTriangle(verts[3 * best], verts[3 * best + 1], verts[3 * best + 2], to);
            var steps = new List<Adj>();
            for (int t = best; t != start; t = cameFrom[t]) steps.Add(cameVia[t]);
            steps.Reverse();
            path.cornerList = Straighten(Pull(from, end, steps, path.links), agent, areaMask).ToArray();
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // Corners of the shortest way through the portals (the funnel), seen from above; a link is taken
        // from its start to its end (and noted in links).
        static List<Vector3> Pull(Vector3 from, Vector3 end, List<Adj> steps, List<(Vector3, Vector3)> links)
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
                    links.Add((s.A, s.B));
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

        // followHeight (an agent's step): where more than one surface goes on past an edge, the one nearest the
        // target's height, as on the foot of a ramp over a floor.
        internal static bool Raycast(Vector3 source, Vector3 target, out NavMeshHit hit, int agent, int areaMask, bool followHeight = false)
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
                // the edge through which the line leaves this triangle (heading out of it, from where it is on)
                int exitEdge = -1;
                float sExit = float.MaxValue;
                for (int k = 0; k < 3; k++)
                {
                    Vector3 a = verts[3 * t + k], b = verts[3 * t + (k + 1) % 3], c = verts[3 * t + (k + 2) % 3];
                    float ex = b.x - a.x, ez = b.z - a.z;
                    float den = dx * ez - dz * ex;
                    if (Math.Abs(den) < 1e-12f || (ex * (c.z - a.z) - ez * (c.x - a.x)) * (ex * dz - ez * dx) >= 0f) continue;
                    float s = ((a.x - p.x) * ez - (a.z - p.z) * ex) / den;
                    float u = ((a.x - p.x) * dz - (a.z - p.z) * dx) / den;
                    if (u < -1e-4f || u > 1f + 1e-4f || s < sCur - 1e-4f) continue;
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
                float off = float.MaxValue;
                foreach (var a in adj[t])
                {
                    if (a.Edge != exitEdge || a.To == prev || !Passes(a.To, agent, areaMask) || !OnSegment(a.A, a.B, xx, xz)) continue;
                    float d = followHeight ? Math.Abs(OnPlane(a.To, xx, xz).y - target.y) : 0f;
                    if (d < off) { next = a.To; off = d; }
                    if (!followHeight) break;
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
