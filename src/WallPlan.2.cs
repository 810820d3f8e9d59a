using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // One planar wall segment of a tile: an outer perimeter wall or an interior partition face.
    // 2D coordinates (s along A, d along N) make openings ordinary rectangles for trim and bookkeeping.
    internal sealed class WallFace
    {
        public Vector3 O;        // point at s = 0, d = 0, y = 0
        public Vector3 N;        // outward normal
        /// <summary>
        /// The right-handed cross product gives A = Cross(up, N). For N = (0,0,-1) this is A =
        /// (1,0,0).
        /// </summary>
        public Vector3 A;        // lateral axis (s), unit: Cross(up, N)
        public float Len;        // s from 0 to Len
        public bool Perimeter;

        public Vector3 Point(float s, float d, float y) { return O + A * s + N * d + Vector3.up * y; }
        public float Lateral(Vector3 p) { return Vector3.Dot(p - O, A); }

        public readonly List<OpeningRecord> Openings = new List<OpeningRecord>();  // on this wall's plane
    }

    internal sealed class WallPlan
    {
        public float H;                                 // ceiling height
        public readonly List<WallFace> Faces = new List<WallFace>();
        public readonly List<WallFace> PillarFaces = new List<WallFace>();   // standalone block faces (trim only)
        public readonly List<OpeningRecord> Openings = new List<OpeningRecord>();

        const float MatchTol = 0.05f;

        // Perimeter walls run the full room; interior walls attach the openings that lie on them.
        // Chamfered (one-sided) walls then claim the perimeter face behind them.
        public static WallPlan Build(TileBuildContext ctx)
        {
            var plan = new WallPlan { H = ctx.H };
            plan.Openings.AddRange(ctx.Openings);

            AddPerimeter(plan, new Vector3(0f, 0f, -1f), ctx.HalfD, ctx.HalfW);   // south
            AddPerimeter(plan, new Vector3(0f, 0f, 1f), ctx.HalfD, ctx.HalfW);    // north
            AddPerimeter(plan, new Vector3(-1f, 0f, 0f), ctx.HalfW, ctx.HalfD);   // west
            AddPerimeter(plan, new Vector3(1f, 0f, 0f), ctx.HalfW, ctx.HalfD);    // east
            if (ctx.Spec.InteriorWalls != null)
                foreach (var w in ctx.Spec.InteriorWalls) if (w.Height <= 0f) AddInterior(plan, w);
            if (ctx.Spec.Blocks != null)
                foreach (var b in ctx.Spec.Blocks) AddPillar(plan, b);
            // This runs after all faces exist, because ClaimBehind scans the perimeter faces that
            // are already in plan.Faces.
            if (ctx.Spec.InteriorWalls != null)
                foreach (var w in ctx.Spec.InteriorWalls) if (w.Chamfer) ClaimBehind(plan, w);
            return plan;
        }

        static void AddPerimeter(WallPlan plan, Vector3 n, float halfPerp, float halfAlong)
        {
            const float wt = 0.1f;
            var a = Vector3.Cross(Vector3.up, n);
            // c lies on the plane at -n*halfPerp, at the s = 0 end. The face origin is then pushed
            // 0.1 m along n from there.
            var c = -n * halfPerp - a * halfAlong;   // start corner on the outer plane
            float len = 2f * halfAlong;
            var face = new WallFace { O = c + n * wt, N = n, A = a, Len = len, Perimeter = true };
            plan.Faces.Add(face);
            // Openings are matched against the unshifted plane through c, not against the face
            // origin.
            Attach(plan, c, n, a, len, face);
        }

        static void AddInterior(WallPlan plan, InteriorWall w)
        {
            var mid = new Vector3(w.A.x, 0f, w.A.y);
            var dir = new Vector3(w.B.x - w.A.x, 0f, w.B.y - w.A.y);
            float len = dir.magnitude;
            // Near-degenerate walls (under 1 cm) are dropped so that dir / len cannot blow up.
            if (len < 0.01f) return;
            var a = dir / len;
            var n = Vector3.Cross(Vector3.up, a);
            // Thickness is floored at 1 cm so the two faces never coincide.
            float half = Mathf.Max(0.01f, w.Thickness) * 0.5f;
            var fp = new WallFace { O = mid + n * half, N = n, A = a, Len = len };
            var fn = new WallFace { O = mid - n * half, N = -n, A = a, Len = len };
            plan.Faces.Add(fp);
            // A chamfered wall gets only its +n face. Its openings go on that face alone.
            if (w.Chamfer) Attach(plan, mid, n, a, len, fp);
            else { plan.Faces.Add(fn); Attach(plan, mid, n, a, len, fp, fn); }
        }

        // For every perimeter face that runs along this one-sided wall, claim the slice behind it.
        static void ClaimBehind(WallPlan plan, InteriorWall w)
        {
            var mid = new Vector3(w.A.x, 0f, w.A.y);
            var n = Vector3.Cross(Vector3.up,
                new Vector3(w.B.x - w.A.x, 0f, w.B.y - w.A.y)).normalized;
            foreach (var f in plan.Faces)
            {
                if (!f.Perimeter) continue;
                float s0 = float.MaxValue, s1 = float.MinValue;
                bool any = false;
                // The face is sampled every 10 cm, 5 cm in front of it. Any sample within 0.3 m
                // ahead of the wall's +n side, or behind it, counts as covered.
                for (float s = 0f; s <= f.Len; s += 0.1f)
                    if (Vector3.Dot(f.Point(s, MatchTol, 0f) - mid, n) < 0.3f)
                    {
                        s0 = Mathf.Min(s0, s);
                        s1 = Mathf.Max(s1, s);
                        any = true;
                    }
                // The claimed span is grown by 0.3 m at each end and covers the full height.
                if (any) plan.ClaimWall(f, s0 - 0.3f, s1 + 0.3f, 0f, plan.H);
            }
        }

        static void AddPillar(WallPlan plan, Vector4 b)
        {
            var c = new Vector3(b.x, 0f, b.y);
            // The block Vector4 is (centre x, centre z, size x, size z).
            float hx = b.z * 0.5f, hz = b.w * 0.5f;
            AddPillarFace(plan, c, new Vector3(0f, 0f, 1f), hz, hx);   // north
            AddPillarFace(plan, c, new Vector3(0f, 0f, -1f), hz, hx);  // south
            AddPillarFace(plan, c, new Vector3(1f, 0f, 0f), hx, hz);   // east
            AddPillarFace(plan, c, new Vector3(-1f, 0f, 0f), hx, hz);  // west
        }

        static void AddPillarFace(WallPlan plan, Vector3 c, Vector3 n, float halfN, float halfAlong)
        {
            var a = Vector3.Cross(Vector3.up, n);
            plan.PillarFaces.Add(new WallFace { O = c + n * halfN - a * halfAlong, N = n, A = a, Len = 2f * halfAlong });
        }

        // Openings on the wall line within its span belong to that wall.
        static void Attach(WallPlan plan, Vector3 mid, Vector3 n, Vector3 a, float len, params WallFace[] faces)
        {
            foreach (var o in plan.Openings)
            {
                var rel = o.Center - mid;
                // The opening centre must lie within 5 cm of the wall plane, and may stick out up
                // to 0.3 m past either end.
                if (Mathf.Abs(Vector3.Dot(rel, n)) > MatchTol) continue;
                float s = Vector3.Dot(rel, a);
                if (s < -0.3f || s > len + 0.3f) continue;
                foreach (var f in faces)
                    f.Openings.Add(o);
            }
        }

        // ---------------- passability & claims ----------------

        // True when the plan rect overlaps any opening's zone grown by 'pad'.
        public bool HitsOpening(Rect r, float pad)
        {
            foreach (var o in Openings)
                if (Overlap(r, OpeningZone(o, pad))) return true;
            return false;
        }

        // Vertical band [y0,y1] across [s0,s1] on a face must be solid: inside the face span, above
        // the floor, below the ceiling, and clear of every opening on that face and every claimed area.
        public bool WallFree(WallFace f, float s0, float s1, float y0, float y1, float pad, float margin = 0.12f)
        {
            // Bands within 'margin' of either face end are rejected, with 12 cm as the default.
            if (s0 < margin || s1 > f.Len - margin || y0 < 0f || y1 > H) return false;
            foreach (var o in f.Openings)
            {
                float sc = f.Lateral(o.Center);
                // The opening rectangle is grown by 'pad' on all four sides.
                if (s1 > sc - o.Width * 0.5f - pad && s0 < sc + o.Width * 0.5f + pad
                    && y1 > o.Bottom - pad && y0 < o.Top + pad) return false;
            }
            foreach (var c in Claims)
                if (ReferenceEquals(c.Face, f) && s1 > c.S0 - 0.03f && s0 < c.S1 + 0.03f && y1 > c.Y0 - 0.03f && y0 < c.Y1 + 0.03f) return false;
            return true;
        }

        public struct WallClaim { public WallFace Face; public float S0, S1, Y0, Y1; }
        public readonly List<WallClaim> Claims = new List<WallClaim>();
        public void ClaimWall(WallFace f, float s0, float s1, float y0, float y1) { Claims.Add(new WallClaim { Face = f, S0 = s0, S1 = s1, Y0 = y0, Y1 = y1 }); }

        // ---------------- geometry helpers ----------------

        public static float Yaw(Vector3 a) { return Mathf.Atan2(-a.z, a.x) * Mathf.Rad2Deg; }

        public static Rect PlanRect(params Vector3[] pts)
        {
            float x0 = pts[0].x, x1 = pts[0].x, z0 = pts[0].z, z1 = pts[0].z;
            for (int i = 1; i < pts.Length; i++)
            {
                x0 = Mathf.Min(x0, pts[i].x); x1 = Mathf.Max(x1, pts[i].x);
                z0 = Mathf.Min(z0, pts[i].z); z1 = Mathf.Max(z1, pts[i].z);
            }
            return new Rect(x0, z0, x1 - x0, z1 - z0);
        }

        public static Rect FaceRect(WallFace f, float s0, float s1, float d0, float d1)
        {
            return PlanRect(f.Point(s0, d0, 0f), f.Point(s1, d0, 0f), f.Point(s0, d1, 0f), f.Point(s1, d1, 0f));
        }

        public static bool Overlap(Rect a, Rect b) { return a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax; }

        // Plan rect (x,z) of an opening grown by 'pad' beyond each side.
        public static Rect OpeningZone(OpeningRecord o, float pad)
        {
            var nrm = new Vector3(o.Normal.x, 0f, o.Normal.z).normalized;
            var wd = Vector3.Cross(Vector3.up, nrm);
            float halfW = o.Width * 0.5f + pad, halfT = o.WallThickness * 0.5f + pad;
            var c = o.Center;
            return PlanRect(c + wd * halfW + nrm * halfT, c + wd * halfW - nrm * halfT, c - wd * halfW + nrm * halfT, c - wd * halfW - nrm * halfT);
        }

        // An axis-aligned box lying on a face: s/y extents, d thickness (d0..d1 in face depth).
        public static void Piece(MeshBuilder mb, WallFace f, float s0, float s1, float y0, float y1, float d0, float d1)
        {
            // Pieces thinner than 1 mm on any axis are skipped, which also drops inverted ranges.
            if (s1 - s0 < 0.001f || y1 - y0 < 0.001f || d1 - d0 < 0.001f) return;
            var c = f.Point((s0 + s1) * 0.5f, (d0 + d1) * 0.5f, (y0 + y1) * 0.5f);
            mb.SolidBox(c, new Vector3(s1 - s0, y1 - y0, d1 - d0), Yaw(f.A), 1f, true, false);
        }
    }
}
