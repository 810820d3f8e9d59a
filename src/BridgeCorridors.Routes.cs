using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class BridgeCorridors
    {
        static readonly float[] Stubs = { 1.2f, 2.4f, 3.6f };

        static bool IsEntrance(Candidate c) =>
            c.A.Tile.name.Contains("_Entrance") || c.B.Tile.name.Contains("_Entrance");

        internal static readonly List<(Transform go, Vector3[] pts, Vector3 o, Vector3 n)> Built = new();

        internal static readonly List<(Vector3[] path, Tile a, Tile b)> Spans = new();

        static readonly List<GameObject> Nodes = new();

        internal static readonly Dictionary<int, Bounds> RoomBoxes = new();
        internal static readonly Dictionary<int, List<Bounds>> RoomParts = new();

        static readonly FieldInfo Connected =
            typeof(Doorway).GetField("connectedDoorway", BindingFlags.NonPublic | BindingFlags.Instance);

        static readonly string[] SkipTags =
        {
            "async", "speakerroom", "homeentrance", "poolentrance", "christmas", "prspiral", "prflooded",
        };

        static readonly List<Tile> endsBuf = new();

        // Lengths, heights and chances shared by the corridors and the forced rooms.
        const float Tread = 0.3f;           // a step's depth, a slab's thickness, a small clearance
        const float MinStraight = 0.15f;    // half a slab; the thinnest partition
        const float PierChance = 0.2f;      // chance of wall piers on a level corridor
        const float L0RoomDim = 0.6f;       // a floor lip's reach; the least inner run of a sloped route
        const float Clear = 0.1f;           // how far a fixture without a holder hangs
        const float StairW = 1.2f;          // ends of a raised stretch this near a mouth run on to it
        const float MinDrop = 1.5f;         // the pier depth draw's power; a pillar's distance from the walk
        const float MaxDrop = 3.6f;         // a doorway's full height
        const float RoomMinDim = 4.2f;      // a forced room's least side; the wall texture's height
        const float RoomMaxDim = 12f;       // and its largest
        const float RoomMargin = 0.4f;      // the thinnest pillar
        const float DeckMaxDy = 2.2f;       // the highest rise a raised half takes
        const float MaxRoomDy = 2.2f;       // doorways further apart in height get no room
        const float MaxMid = 12f;           // the longest inner run of a corridor

        /// <summary>
        /// Bridges spare doorways a few metres apart: every pair of unused doorways on different
        /// rooms that a short route joins, nearest first, gets a corridor built between them, or
        /// now and then a forced room, and the two doorways are joined. Runs on every client from
        /// the map seed, once the layout is final and before the navmesh bake.
        /// </summary>
        internal static void Apply(Dungeon dungeon)
        {
            Built.Clear(); Spans.Clear(); Nodes.Clear(); RoomBoxes.Clear(); RoomParts.Clear();
            ForcedCulling.Clear();
            if (dungeon == null || Connected == null) return;
            var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 5417);
            var spares = new List<Doorway>();
            // Every room, shrunk as BoxFits expects, for the clearance tests.
            var rooms = new List<Bounds>();
            foreach (Tile t in dungeon.AllTiles)
            {
                if (t == null) continue;
                Bounds b = t.Bounds;
                b.Expand(-0.24f);
                rooms.Add(b);
                TileSpec spec = SpecOf(t);
                if (spec != null && Array.Exists(SkipTags, spec.Tags.Contains)) continue;
                foreach (Doorway d in t.UnusedDoorways) if (d != null) spares.Add(d);
            }
            var cands = new List<Candidate>();
            for (int i = 0; i < spares.Count; i++)
                for (int j = i + 1; j < spares.Count; j++)
                {
                    Doorway a = spares[i], b = spares[j];
                    if (a.Tile == b.Tile || Flat2(b.transform.position - a.transform.position).magnitude > MaxMid + 2f * Stubs[Stubs.Length - 1]) continue;
                    var c = new Candidate { A = a, B = b, Routes = Routes(a, b), RoomOk = RoomCandidate(a, b), WA = 1.7f, WB = 1.7f };
                    if (c.Routes.Count == 0 && !c.RoomOk) continue;
                    c.Length = c.Routes.Count > 0 ? c.Routes.Min(Length) : Flat2(b.transform.position - a.transform.position).magnitude;
                    cands.Add(c);
                }
            // Nearest pairs first; ties keep their doorway order.
            cands = cands.OrderBy(c => c.Length).ToList();
            var root = new GameObject("BR_Bridges").transform;
            root.SetParent(dungeon.transform, false);
            var used = new HashSet<Doorway>();
            var built = new List<Vector3[]>();
            int corridors = 0, forced = 0, steep = 0;
            foreach (Candidate cand in cands)
            {
                Candidate c = cand;
                if (used.Contains(c.A) || used.Contains(c.B)) continue;
                int index = Spans.Count;
                if (c.RoomOk && !IsEntrance(c) && RoomRoll(c) && TryRoom(root, c, index, rooms, built, rng, out string what))
                {
                    forced++;
                    Plugin.Log.LogInfo($"[Bridges] {index}: {c.A.Tile.name} - {c.B.Tile.name}: {what}.");
                }
                else
                {
                    c.Path = c.Routes.OrderBy(Length).FirstOrDefault(q => Fits(q, rooms, built, c.A.Tile, c.B.Tile));
                    if (c.Path == null) continue;
                    c.Length = Length(c.Path);
                    c.StraightCeiling = !Level(c.Path);
                    if (BuildCorridor(root, c, index)) steep++;
                    Join(c.A, c.B);
                    Built.Add((root, c.Path, c.A.transform.position - Flat(c.A.transform.forward) * 2f,
                        c.B.transform.position - Flat(c.B.transform.forward) * 2f));
                    Spans.Add((c.Path, c.A.Tile, c.B.Tile));
                    Transform go = root.Find("Bridge_" + index);
                    if (go != null) ForcedCulling.Register(go.gameObject, c.A.Tile, c.B.Tile);
                    corridors++;
                    Plugin.Log.LogInfo($"[Bridges] {index}: {c.A.Tile.name} - {c.B.Tile.name}: corridor of {c.Length:0.0} m in {c.Path.Length - 1} leg(s).");
                }
                built.Add(Spans[Spans.Count - 1].path);
                used.Add(c.A);
                used.Add(c.B);
            }
            Plugin.Log.LogInfo($"[Bridges] {corridors} corridor(s) ({steep} climbing), {forced} forced room(s) between {spares.Count} spare doorway(s).");
        }

        /// <summary>The routes from a to b: straight across, or out of each doorway by a stub and
        /// joined by one or two legs, any rise taken on the inner legs.</summary>
        static List<Vector3[]> Routes(Doorway a, Doorway b)
        {
            var routes = new List<Vector3[]>();
            Vector3 pa = a.transform.position, pb = b.transform.position;
            Vector3 fa = Flat(a.transform.forward), fb = Flat(b.transform.forward);
            float dy = pb.y - pa.y;
            bool level = Mathf.Abs(dy) < 0.02f, twoStorey = Mathf.Abs(dy) > TileFactory.StoreyHeight / 2f;
            float mid = (pa.y + pb.y) / 2f;
            AddRoute(new[] { pa, pb }, twoStorey, level, dy, fa, fb, routes);
            foreach (float s in Stubs)
            {
                Vector3 sa = pa + fa * s, sb = pb + fb * s;
                AddRoute(new[] { pa, sa, sb, pb }, twoStorey, level, dy, fa, fb, routes);
                AddRoute(new[] { pa, sa, Vt(sa.x, mid, sb.z), sb, pb }, twoStorey, level, dy, fa, fb, routes);
                AddRoute(new[] { pa, sa, Vt(sb.x, mid, sa.z), sb, pb }, twoStorey, level, dy, fa, fb, routes);
            }
            return routes;
        }

        /// <summary>A route fits when the corridor round it stays out of every room but its own two
        /// ends, and 2.2 m clear of every route already built.</summary>
        static bool Fits(Vector3[] path, List<Bounds> rooms, List<Vector3[]> built, Tile ta, Tile tb)
        {
            Bounds ownA = ta.Bounds, ownB = tb.Bounds;
            ownA.Expand(-0.24f); ownB.Expand(-0.24f);
            float total = Length(path), start = 0f;
            for (int i = 0; i + 1 < path.Length; start += Vector3.Distance(path[i], path[i + 1]), i++)
            {
                Vector3 a = path[i], b = path[i + 1];
                float len = Vector3.Distance(a, b);
                Vector3 side = Vector3.Cross(Vector3.up, Flat(b - a)) * 1.6f;
                // The first and last 0.6 m stand in the doorways themselves.
                for (float u = 0f; u <= len; u += 0.5f)
                {
                    if (start + u < 0.6f || start + u > total - 0.6f) continue;
                    Vector3 p = Vector3.Lerp(a, b, len > 0f ? u / len : 0f) + Vector3.up;
                    foreach (Vector3 q in new[] { p, p + side, p - side })
                        foreach (Bounds room in rooms)
                            if (room != ownA && room != ownB && room.Contains(q)) return false;
                    foreach (Vector3[] other in built)
                        foreach (Vector3 k in other)
                            if (Flat2(k - p).magnitude < 2.2f && Mathf.Abs(k.y + 1f - p.y) < 3f) return false;
                }
            }
            return true;
        }

        /// <summary>A forced room in place of a corridor, for a level pair of doorways whose box
        /// solves; it takes the look of the end that is not an entrance.</summary>
        static bool TryRoom(Transform root, Candidate c, int index, List<Bounds> rooms, List<Vector3[]> built, System.Random rng, out string what)
        {
            what = null;
            RDoor da = AxisDoor(c.A), db = AxisDoor(c.B);
            var box = new RBox();
            if (da == null || db == null || Mathf.Abs(da.P.y - db.P.y) > 0.02f || !SolveBox(da, db, box)) return false;
            Doorway style = (IsEntrance(c.A.Tile) && !IsEntrance(c.B.Tile)) ? c.B : c.A;
            Doorway other = style == c.A ? c.B : c.A;
            BiomeDef look = TileFactory.BiomeOf(style.Tile.gameObject) ?? TileFactory.BiomeOf(other.Tile.gameObject);
            TileSpec spec = SpecOf(style.Tile);
            if (spec?.Look != null) look = spec.Look;
            float yL = da.P.y;
            float ceil = yL + (look == null ? RoomMinDim : look.CeilingHeight);
            return TryShaped(root, c, index, rooms, built, da, db, box, style, other, look, yL, ceil, rng, out what);
        }

        static bool TryNoodle(Vector3[] p, bool twoStorey, bool level, float dy)
        {
            for (int i = 1; i + 1 < p.Length; i++)
            {
                Vector3 a = Flat(p[i] - p[i - 1]), b = Flat(p[i + 1] - p[i]);
                if (Flat2(p[i] - p[i - 1]).sqrMagnitude < 0.25f ||
                    Flat2(p[i + 1] - p[i]).sqrMagnitude < 0.25f) return false;
                // With a and b of unit length, -0.02 allows bends up to about 91°, and 0.5 limits
                // two-storey bends to 60°.
                if (Vector3.Dot(a, b) < -0.02f) return false; // no doubling back
                if (twoStorey && Vector3.Dot(a, b) < 0.5f) return false;
            }
            for (int i = 0; i + 1 < p.Length; i++)
                if (Flat2(p[i + 1] - p[i]).magnitude < Turn(p, i) + Turn(p, i + 1) + Tread) return false;
            float mid = 0f;
            // Only the inner legs count toward mid. The first and last legs are excluded.
            for (int i = 1; i + 2 < p.Length; i++) mid += Vector3.Distance(Flat2(p[i]), Flat2(p[i + 1]));
            if (mid > MaxMid) return false;
            if (!level)
            {
                // A sloped route needs at least L0RoomDim of inner run and a rise no steeper than
                // 1:1, so dy = 3 needs mid >= 3.
                if (mid < L0RoomDim || Mathf.Abs(dy) / mid > 1f) return false;
            }
            return Length(p) >= 2.5f;
        }

        static float Turn(Vector3[] p, int i)
        {
            if (i <= 0 || i >= p.Length - 1) return 0f;
            float d = Mathf.Clamp(Vector3.Dot(Flat(p[i] - p[i - 1]), Flat(p[i + 1] - p[i])), -1f, 1f);
            // Fillet setback for a bend of radius 1.7: a 90° bend gives 1.7 * tan(45°) = 1.7, a
            // straight pass gives 0. The clamp keeps Acos from returning NaN when the dot drifts
            // just past ±1.
            return 1.7f * Mathf.Tan(Mathf.Acos(d) / 2f);
        }

        static void AddRoute(Vector3[] p, bool twoStorey, bool level, float dy, Vector3 fa, Vector3 fb, List<Vector3[]> routes)
        {
            var pts = new List<Vector3>();
            foreach (Vector3 v in p)
                if (pts.Count == 0 || (pts[pts.Count - 1] - v).sqrMagnitude > 0.01f) pts.Add(v);
            Vector3[] q = pts.ToArray();
            if (q.Length < 2) return;
            bool ok = q.Length == 2
                ? level && Vector3.Dot(fa, fb) < -0.9f && Length(q) >= MinStraight && Ahead(q, fa)
                : TryNoodle(q, twoStorey, level, dy);
            if (ok) routes.Add(q);
        }

        static bool Ahead(Vector3[] q, Vector3 fa)
        {
            Vector3 d = Flat2(q[q.Length - 1] - q[0]);
            // For unit fa, this keeps the far end within 0.6 sideways of fa's line and strictly in
            // front of it.
            return Mathf.Abs(Vector3.Cross(fa, d).y) <= 0.6f && Vector3.Dot(fa, d) > 0f;
        }

        /// <summary>
        /// Rounds to the nearest grid line offset by h: c = 3.7, h = 0.5, tile = 2 gives 4.5.
        /// </summary>
        static float Snap(float c, float h, float tile) => Mathf.Round((c - h) / tile) * tile + h;

        internal static Vector3 Bl(Vector3 p, float y)
        {
            return new Vector3(p.x, y, p.z);
        }

        internal static void Walkway(MeshBuilder mb, List<Vector3> pts, float height, Vector3 up, Func<Vector3, Vector2> uv)
        {
            // Fans out from the first point, so the outline must be convex as seen from that
            // point.
            for (int i = 1; i + 1 < pts.Count; i++)
            {
                Vector3 first = Bl(pts[0], height), prev = Bl(pts[i], height), node = Bl(pts[i + 1], height);
                Tri(mb, first, prev, node, up, uv(first), uv(prev), uv(node));
            }
        }

        static Vector3 On(float x, float y, Doorway door, Vector3 o)
        {
            Vector3 p = door.transform.TransformPoint(new Vector3(x, y, 0f));
            return new Vector3(p.x, p.y, p.z) + o;
        }

        static Vector3 P(float d, float l, float y, Vector3 dAx, Vector3 lAx) => dAx * d + lAx * l + Vector3.up * y; // plan point on a run's own axes

        /// <summary>
        /// A NaN height keeps the stored point's own y.
        /// </summary>
        internal static Vector3 A((Vector3, Vector3, float) rl) => float.IsNaN(rl.Item3) ? rl.Item1 : Bl(rl.Item1, rl.Item3);

        internal static Vector3 B((Vector3, Vector3, float) rl) => float.IsNaN(rl.Item3) ? rl.Item2 : Bl(rl.Item2, rl.Item3);

        internal static List<float> Ladder(float lo, float hi, bool fixedHi)
        {
            var xs = new List<float>();
            // hi is always the last entry, and the gap before it is always greater than
            // 0.2. If lo >= hi - 0.2, the list is just hi.
            for (float x = lo; x < hi - 0.2f; x += 0.5f) xs.Add(x);
            xs.Add(hi);
            return xs;
        }

        internal static Vector3 Vt(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>The level direction of v, of unit length (zero for an upright v).</summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;

        /// <summary>A path's length along its legs, rises included.</summary>
        static float Length(Vector3[] p)
        {
            float len = 0f;
            for (int i = 0; i + 1 < p.Length; i++) len += Vector3.Distance(p[i], p[i + 1]);
            return len;
        }

        /// <summary>One triangle, wound to face n.</summary>
        static void Tri(MeshBuilder mb, Vector3 p, Vector3 q, Vector3 r, Vector3 n, Vector2 up, Vector2 uq, Vector2 ur)
        {
            if (Vector3.Dot(Vector3.Cross(q - p, r - p), n) < 0) { var t = r; r = q; q = t; var x = ur; ur = uq; uq = x; }
            mb.AddTriangles(new[] { p, q, r }, new[] { n, n, n }, new[] { up, uq, ur }, new[] { 0, 1, 2 });
        }

        struct R2
        {
            public float x0, z0, x1, z1;

            /// <summary>
            /// Corners are put in order, so either diagonal works.
            /// </summary>
            public R2(float a, float b, float c, float d) { x0 = Mathf.Min(a, c); x1 = Mathf.Max(a, c); z0 = Mathf.Min(b, d); z1 = Mathf.Max(b, d); }
            /// <summary>
            /// The overlap test is strict: with pad 0, boxes that only touch do not hit.
            /// </summary>
            public bool Hits(R2 o, float pad) => x0 < o.x1 + pad && o.x0 < x1 + pad && z0 < o.z1 + pad && o.z0 < z1 + pad;
            public Vector3 Centre(float y) => new Vector3((x0 + x1) / 2f, y, (z0 + z1) / 2f);
            public Vector3 Size(float h) => new Vector3(x1 - x0, h, z1 - z0);
        }

        sealed class RDoor
        {
            public Doorway D;
            public Vector3 P, F;
            public int Edge;       // box edge
        }

        sealed class RBox
        {
            public readonly float[] V = new float[4]; // [x0,z0,x1,z1]
            public readonly bool[] Fixed = new bool[4];
            public Vector3 Start(int e)
            {
                // Edges run counter-clockwise from (x0,z0). T is the edge direction and N points
                // into the box. Any e other than 0–2 is treated as edge 3.
                switch (e)
                {
                    case 2: return new Vector3(V[2], 0f, V[3]);
                    case 1: return new Vector3(V[2], 0f, V[1]);
                    case 0: return new Vector3(V[0], 0f, V[1]);
                    default: return new Vector3(V[0], 0f, V[3]);
                }
            }
            public static Vector3 T(int e)
            {
                switch (e)
                {
                    case 2: return Vector3.left;
                    case 1: return Vector3.forward;
                    case 0: return Vector3.right;
                    default: return Vector3.back;
                }
            }
            public static Vector3 N(int e)
            {
                switch (e)
                {
                    case 2: return Vector3.back;
                    case 1: return Vector3.left;
                    case 0: return Vector3.forward;
                    default: return Vector3.right;
                }
            }
            public float Len(int e)
            {
                switch (e)
                {
                    case 0:
                    case 2: return V[2] - V[0];
                    default: return V[3] - V[1];
                }
            }
            public float S(int e, Vector3 p) => Vector3.Dot(Flat2(p) - Start(e), T(e));
            public R2 Strip(int e, float s0, float s1, float d0, float d1)
            {
                Vector3 a = Start(e) + T(e) * s0 + N(e) * d0, b = Start(e) + T(e) * s1 + N(e) * d1;
                return new R2(a.x, a.z, b.x, b.z);
            }
            public R2 All => new R2(V[0], V[1], V[2], V[3]);
        }
    }
}
