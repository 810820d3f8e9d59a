using System;
using System.Collections.Generic;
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
            // PierChance. If lo >= hi - PierChance, the list is just hi.
            for (float x = lo; x < hi - PierChance; x += 0.5f) xs.Add(x);
            xs.Add(hi);
            return xs;
        }

        internal static Vector3 Vt(float x, float y, float z) => new Vector3(x, y, z);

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
