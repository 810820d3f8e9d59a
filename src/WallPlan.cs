using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The wall faces of a tile (perimeter, interior and pillar), the openings
    /// that lie on each face, and the stretches of wall that later passes must
    /// leave alone. A claim is metres along one face plus a height band.
    /// </summary>
    internal sealed class WallPlan
    {
        public readonly List<WallFace> Faces = new List<WallFace>();
        public readonly List<WallFace> PillarFaces = new List<WallFace>();
        public readonly List<OpeningRecord> Openings = new List<OpeningRecord>();
        public readonly List<WallClaim> Claims = new List<WallClaim>();
        /// <summary>
        /// Claims always apply, with 3 cm of slack. Raised stretches apply only while WindowPass is
        /// false, and with no slack.
        /// </summary>
        public readonly List<WallClaim> Raised = new List<WallClaim>();
        public readonly List<(WallFace face, float s0, float s1)> Windows
            = new List<(WallFace face, float s0, float s1)>();
        public float H;
        public bool WindowPass;
        public float Spread;        // extra clearance kept either side of each claim

        private const float MatchTol = 0.05f;

        public struct WallClaim
        {
            public WallFace Face;
            public float S0, S1, Y0, Y1;
        }

        public static WallPlan Build(TileBuildContext ctx)
        {
            var plan = new WallPlan { H = ctx.H };
            plan.Openings.AddRange(ctx.Openings);
            // The four perimeter runs, each drawn from its face's own lower left corner.
            AddPerimeter(plan, new Vector3(0, 0, -1), ctx.HalfD, ctx.HalfW);
            AddPerimeter(plan, new Vector3(0, 0, 1), ctx.HalfD, ctx.HalfW);
            AddPerimeter(plan, new Vector3(-1, 0, 0), ctx.HalfW, ctx.HalfD);
            AddPerimeter(plan, new Vector3(1, 0, 0), ctx.HalfW, ctx.HalfD);
            if (ctx.Spec.InteriorWalls != null)
                foreach (var w in ctx.Spec.InteriorWalls)
                {
                    // Only full-height inner walls get faces.
                    if (w.Height > 0f) continue;
                    AddInterior(plan, w);
                }
            if (ctx.Spec.Blocks != null)
                foreach (var b in ctx.Spec.Blocks) AddPillar(plan, b);

            // The claim passes run only after every face exists, because each one scans
            // plan.Faces. The junction pass must see every interior face, so it runs after all
            // walls are added.
            if (ctx.Spec.Blocks != null)
                foreach (var b in ctx.Spec.Blocks) ClaimBehindBlock(plan, b);

            if (ctx.Spec.InteriorWalls != null)
                foreach (var w in ctx.Spec.InteriorWalls)
                    if (w.Chamfer) ClaimBehind(plan, w);

            // Where an inner wall's end meets another face, that stretch of the
            // face is claimed so nothing is built into the junction.
            if (ctx.Spec.InteriorWalls != null)
                foreach (var w in ctx.Spec.InteriorWalls)
                    if (!w.Chamfer) ClaimJunctions(plan, w);

            return plan;
        }

        /// <summary>
        /// Claims the part of each face that an inner wall's end runs into, up to
        /// the wall's height, widened by the wall's half thickness over the angle
        /// at which it meets the face.
        /// </summary>
        private static void ClaimJunctions(WallPlan plan, InteriorWall w)
        {
            float ht = Mathf.Max(0.01f, w.Thickness) * 0.5f;
            float top = w.Height > 0 ? Mathf.Min(w.Height, plan.H) : plan.H;
            Vector2 axis = (w.B - w.A).normalized;
            foreach (var end in new[] { w.A, w.B })
            {
                var player = new Vector3(end.x, 0, end.y);
                var player2 = new Vector3(axis.x, 0, axis.y);
                foreach (var f in plan.Faces)
                {
                    // This is the signed distance of the wall end from the face plane. Ends from
                    // 0.1 m behind the face to half the thickness plus 0.45 m in front count as
                    // touching it.
                    float along = Vector3.Dot(player - f.O, f.N);
                    if (along < -0.1f || along > ht + 0.45f) continue;
                    // Faces met at more than 60° from head-on are skipped. That includes the
                    // wall's own front and back faces, whose normals are square to its axis.
                    if (Mathf.Abs(Vector3.Dot(player2, f.N)) < 0.5f) continue;
                    float s = f.Lateral(player);
                    if (s < -0.3f || s > f.Len + 0.3f) continue;
                    // The claim is the half thickness stretched by the meeting angle, plus 0.2 m.
                    // A 0.2 m wall meeting head-on claims 0.3 m either side of its end; at 60° it
                    // claims 0.4 m.
                    float want = ht / Mathf.Max(0.3f, Mathf.Abs(Vector3.Dot(player2, f.N))) + 0.2f;
                    plan.ClaimWall(f, Mathf.Max(0, s - want), Mathf.Min(f.Len, s + want), 0, top);
                }
            }
        }

        /// <summary>
        /// Perimeter runs with their faces' O at the lower left as seen: O offsets
        /// from the centre and A is the run direction.
        /// </summary>
        private static void AddPerimeter(WallPlan plan, Vector3 n, float halfPerp, float halfAlong)
        {
            const float t = 0.1f;
            Vector3 along = Vector3.Cross(Vector3.up, n);
            // lo lies on the tile edge opposite n, so n points into the tile. For n = (0,0,-1) the
            // run starts at (HalfW, 0, HalfD) and heads along -x.
            Vector3 lo = -n * halfPerp - along * halfAlong;
            float runLen = 2 * halfAlong;
            // The face sits 0.1 m inside the edge, but openings are matched against the edge line
            // lo itself.
            var face = new WallFace { O = lo + n * t, N = n, A = along, Len = runLen, Perimeter = true };
            plan.Faces.Add(face);
            Attach(plan, lo, n, along, runLen, face);
        }

        private static void AddInterior(WallPlan plan, InteriorWall w)
        {
            Vector3 a = new Vector3(w.A.x, 0, w.A.y);
            Vector3 d = new Vector3(w.B.x - w.A.x, 0, w.B.y - w.A.y);
            float len = d.magnitude;
            // A wall shorter than 1 cm gets no faces and no openings.
            if (len < 0.01f) return;
            Vector3 dir = d / len;
            Vector3 n = Vector3.Cross(Vector3.up, dir);
            float half = Mathf.Max(0.01f, w.Thickness) * 0.5f;

            // Both faces start at the A end and run along dir, so a given distance along one is
            // the same point on the other. The back face's normal is flipped so it faces outward.
            var front = new WallFace { O = a + n * half, N = n, A = dir, Len = len };
            var back = new WallFace { O = a - n * half, N = -n, A = dir, Len = len };
            plan.Faces.Add(front);
            // A chamfer has only its front face, and its openings attach to that face alone.
            if (w.Chamfer) { Attach(plan, a, n, dir, len, front); return; }
            plan.Faces.Add(back);
            Attach(plan, a, n, dir, len, front, back);
        }

        /// <summary>
        /// A block standing within 0.4 m in front of a perimeter face claims the
        /// full height of that face along the block's extent, plus a small margin.
        /// </summary>
        private static void ClaimBehindBlock(WallPlan plan, Vector4 b)
        {
            // The block's four corners in plan.
            var c = new[] {
                new Vector3(b.x - b.z / 2, 0, b.y - b.w / 2), new Vector3(b.x + b.z / 2, 0, b.y - b.w / 2),
                new Vector3(b.x - b.z / 2, 0, b.y + b.w / 2), new Vector3(b.x + b.z / 2, 0, b.y + b.w / 2) };
            foreach (var f in plan.Faces)
            {
                if (!f.Perimeter) continue;
                // dist is signed, so corners behind the face also count as within range.
                float dist = float.MaxValue, lo = float.MaxValue, hi = float.MinValue;
                foreach (var p in c)
                {
                    dist = Mathf.Min(dist, Vector3.Dot(p - f.O, f.N));
                    float s = Vector3.Dot(p - f.O, f.A);
                    lo = Mathf.Min(lo, s); hi = Mathf.Max(hi, s);
                }
                if (dist > 0.4f) continue;
                // The stretch is widened by 0.15 m each side and cut to the face. A block more
                // than 0.15 m past either end of the run leaves hi ≤ lo and claims nothing.
                lo = Mathf.Max(0, lo - 0.15f); hi = Mathf.Min(f.Len, hi + 0.15f);
                if (hi > lo) plan.ClaimWall(f, lo, hi, 0, plan.H);
            }
        }

        private static void ClaimBehind(WallPlan plan, InteriorWall w)
        {
            // Every stretch of a perimeter face lying behind the chamfer (or less
            // than 0.3 m in front of it) is claimed, with 0.3 m either side.
            Vector3 a = new Vector3(w.A.x, 0, w.A.y);
            // "Behind" is the side opposite n = up × (B − A), so swapping a wall's A and B flips
            // which side is claimed.
            Vector3 n = Vector3.Cross(Vector3.up,
                new Vector3(w.B.x - w.A.x, 0, w.B.y - w.A.y)).normalized;
            foreach (var f in plan.Faces)
            {
                if (!f.Perimeter) continue;
                float lo = float.MaxValue, hi = float.MinValue;
                // The face is sampled every 0.1 m. A single hit still claims 0.6 m: a hit at s = 2
                // claims 1.7 to 2.3.
                for (float s = 0; s <= f.Len; s += 0.1f)
                {
                    if (Vector3.Dot(f.Point(s, MatchTol, 0) - a, n) < 0.3f)
                    { lo = Mathf.Min(lo, s); hi = Mathf.Max(hi, s); }
                }
                if (hi >= lo) plan.ClaimWall(f, lo - 0.3f, hi + 0.3f, 0, plan.H);
            }
        }

        private static void AddPillar(WallPlan plan, Vector4 b)
        {
            Vector3 ctr = new Vector3(b.x, 0, b.y);
            // hz is half of b.z, the x extent, and hx is half of b.w, the z extent, matching the
            // corners in ClaimBehindBlock.
            float hz = b.z * 0.5f, hx = b.w * 0.5f;
            // Pillar faces: along spans the block's perpendicular.
            AddPillarFace(plan, ctr, new Vector3(0, 0, 1), hx, hz);
            AddPillarFace(plan, ctr, new Vector3(0, 0, -1), hx, hz);
            AddPillarFace(plan, ctr, new Vector3(1, 0, 0), hz, hx);
            AddPillarFace(plan, ctr, new Vector3(-1, 0, 0), hz, hx);
        }

        private static void AddPillarFace(WallPlan plan, Vector3 c, Vector3 n, float halfN, float halfAlong)
        {
            Vector3 along = Vector3.Cross(Vector3.up, n);
            // Pillar faces point outward, are kept apart from Faces and get no openings. The
            // junction, chamfer, block and platform passes therefore never touch them.
            plan.PillarFaces.Add(new WallFace
            {
                O = c + n * halfN - along * halfAlong, N = n, A = along, Len = 2 * halfAlong,
            });
        }

        /// <summary>
        /// Record an opening where it lies on a face (within ~5 cm of the face's
        /// plane, inside the face's length).
        /// </summary>
        private static void Attach(WallPlan plan, Vector3 mid, Vector3 n, Vector3 a, float len, params WallFace[] faces)
        {
            foreach (var o in plan.Openings)
            {
                Vector3 rel = o.Center - mid;
                // An opening on either side of the centre line counts. Openings up to 0.3 m past
                // either end of the run still attach, to every face passed in.
                if (Mathf.Abs(Vector3.Dot(rel, n)) > MatchTol) continue;
                float s = Vector3.Dot(rel, a);
                if (s < -0.3f || s > len + 0.3f) continue;
                foreach (var f in faces) f.Openings.Add(o);
            }
        }

        /// <summary>
        /// Whether the plan area would overlap any opening, grown by the pad.
        /// </summary>
        public bool HitsOpening(Rect r, float pad)
        {
            foreach (var o in Openings)
                if (Overlap(r, OpeningZone(o, pad))) return true;
            return false;
        }

        /// <summary>
        /// Whether the given stretch of a face is still free: inside the face's
        /// margins and height, clear of its openings, of prior claims and,
        /// outside the window pass, of the wall behind platforms.
        /// </summary>
        public bool WallFree(WallFace f, float s0, float s1, float y0, float y1, float pad = 0f,
            float margin = 0.12f)
        {
            // A stretch within margin of either end, below the floor or above H is never free.
            if (s0 < margin || s1 > f.Len - margin || y0 < 0 || y1 > H) return false;
            foreach (var q in f.Openings)
            {
                float c = f.Lateral(q.Center);
                if (s1 > c - q.Width * 0.5f - pad && s0 < c + q.Width * 0.5f + pad
                    && y1 > q.Bottom - pad && y0 < q.Top + pad)
                    return false;
            }
            foreach (var c in Claims)
            {
                // Claims match by reference, so a claim on an inner wall's front face leaves its
                // back face free.
                if (!ReferenceEquals(c.Face, f)) continue;
                if (s1 > c.S0 - 0.03f && s0 < c.S1 + 0.03f && y1 > c.Y0 - 0.03f && y0 < c.Y1 + 0.03f)
                    return false;
                // With a spread set, a claim keeps that much of the face clear
                // either side at any height.
                if (Spread > 0 && s1 > c.S0 - Spread && s0 < c.S1 + Spread)
                    return false;
            }
            if (!WindowPass)
                foreach (var c in Raised)
                    if (ReferenceEquals(c.Face, f) && s1 > c.S0 && s0 < c.S1) return false;
            return true;
        }

        /// <summary>
        /// Takes the wall behind the spec's platforms.
        /// </summary>
        public void ClaimBehindPlatforms(TileSpec spec) => ClaimBehindPlatforms(spec.Platforms);

        /// <summary>
        /// Every face with a platform corner within 0.4 m of its plane has the
        /// platform's span, plus 0.6 m either side, claimed at full height.
        /// </summary>
        public void ClaimBehindPlatforms(IEnumerable<Platform> platforms)
        {
            foreach (var p in platforms)
                foreach (var f in Faces)
                {
                    float dist = float.MaxValue;
                    // Distance of the nearest corner from the face's plane.
                    foreach (var c in new[] { new Vector3(p.X0, 0, p.Z0), new Vector3(p.X1, 0, p.Z0),
                        new Vector3(p.X0, 0, p.Z1), new Vector3(p.X1, 0, p.Z1) })
                        dist = Mathf.Min(dist, Mathf.Abs(Vector3.Dot(c - f.O, f.N)));
                    // The nearest corner counts if it is within 0.4 m of the plane on either side.
                    // Every face in Faces is tested, inner ones included.
                    if (dist > 0.4f) continue;
                    float lo = f.Lateral(new Vector3(p.X0, 0, p.Z0));
                    float hi = f.Lateral(new Vector3(p.X1, 0, p.Z1));
                    // The span runs between two opposite corners, plus 0.6 m each side, cut to the
                    // face. Laterals of 1.0 and 2.5 on a 3 m face give 0.4 to 3.0.
                    lo = Mathf.Max(0, Mathf.Min(lo, hi) - 0.6f);
                    hi = Mathf.Min(f.Len, Mathf.Max(f.Lateral(new Vector3(p.X0, 0, p.Z0)),
                        f.Lateral(new Vector3(p.X1, 0, p.Z1))) + 0.6f);
                    // This goes into Raised rather than Claims, so the window pass may still use
                    // this stretch of wall.
                    if (hi > lo) Raised.Add(new WallClaim { Face = f, S0 = lo, S1 = hi, Y0 = 0, Y1 = H });
                }
        }

        public void ClaimWall(WallFace f, float s0, float s1, float y0, float y1)
        {
            Claims.Add(new WallClaim { Face = f, S0 = s0, S1 = s1, Y0 = y0, Y1 = y1 });
        }

        /// <summary>
        /// Returns the y rotation in degrees that turns +x onto a: +x gives 0 and +z gives −90.
        /// </summary>
        public static float Yaw(Vector3 a) => Mathf.Atan2(-a.z, a.x) * Mathf.Rad2Deg;

        /// <summary>
        /// The axis-aligned plan bounds (x, z) of the given points.
        /// </summary>
        public static Rect PlanRect(params Vector3[] pts)
        {
            // At least one point is needed. The Rect's y holds z.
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
            return PlanRect(f.Point(s0, d0, 0), f.Point(s1, d0, 0), f.Point(s0, d1, 0), f.Point(s1, d1, 0));
        }

        /// <summary>
        /// Whether p lies within tol of the segment from a to b, in plan.
        /// </summary>
        public static bool NearLine(Vector3 p, Vector3 a, Vector3 b, float tol)
        {
            Vector2 q = new Vector2(p.x - a.x, p.z - a.z), ab = new Vector2(b.x - a.x, b.z - a.z);
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(q, ab) / ab.sqrMagnitude) : 0f;
            return (q - ab * t).magnitude <= tol;
        }

        public static bool Overlap(Rect a, Rect b)
        {
            // The comparisons are strict, so rectangles that only touch do not overlap.
            return a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax;
        }

        /// <summary>
        /// The plan area an opening occupies: its width along the wall and its
        /// thickness (straddling the wall's centre line), grown by the pad the
        /// writes keep around themselves.
        /// </summary>
        public static Rect OpeningZone(OpeningRecord o, float pad)
        {
            Vector3 nrm = new Vector3(o.Normal.x, 0, o.Normal.z).normalized;
            Vector3 along = Vector3.Cross(Vector3.up, nrm);
            float ah = o.Width * 0.5f + pad, nh = o.WallThickness * 0.5f + pad;
            Vector3 c = o.Center;
            // The zone is the axis-aligned bounds of the turned box, so on a diagonal wall it is
            // larger than the opening. On an axis-aligned wall, width 1, thickness 0.2 and pad 0.1
            // give 1.2 by 0.4.
            return PlanRect(c + along * ah + nrm * nh, c + along * ah - nrm * nh,
                            c - along * ah + nrm * nh, c - along * ah - nrm * nh);
        }

        public static void Piece(MeshBuilder mb, WallFace f, float s0, float s1, float y0, float y1, float d0, float d1 = 0f)
        {
            // If any side is under 1 mm, no box is made.
            if (s1 - s0 < 0.001f || y1 - y0 < 0.001f || d1 - d0 < 0.001f) return;
            Vector3 c = f.Point((s0 + s1) * 0.5f, (d0 + d1) * 0.5f, (y0 + y1) * 0.5f);
            mb.SolidBox(c, new Vector3(s1 - s0, y1 - y0, d1 - d0), Yaw(f.A), 1, true, false);
        }
    }
}
