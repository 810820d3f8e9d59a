/*
 * Builds office wall and floor features: a wall phone, a fire-extinguisher cabinet, a floor
 * register, a chair sunk in the floor, five whole-wall paint or panel styles, a soffit with red
 * windows, and a framed painting. Most builders first find room on a wall face (WallSpot, PickFace
 * with FindSpan, or ClearRuns). They check the occupancy grid where needed and call plan.ClaimWall
 * so later placements keep clear. Then they add geometry to material-keyed builders from ctx.Mesh,
 * with positions given to f.Point as distance along the face, distance off the wall and height. A
 * false return means no room was found and nothing was built. Colliders are added with
 * ctx.SoundClear set true and then reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // ---- wall_phone --------------------------------------------
        // A beige phone box on the wall with a coiled cord hanging down.
        private static bool WallPhone(TileBuildContext ctx, WallPlan plan)
        {
            // Asks WallSpot for 0.24 m of wall at the given heights; it yields null when there is
            // no room, and then nothing is built.
            WallFace f = WallSpot(ctx, plan, 0.24f, 1f, 1.65f, out float px);
            if (f == null) return false;
            float yaw = WallPlan.Yaw(f.A);

            // fp sits 0.12 past px, which is half the 0.24 width requested, so the phone is
            // centred in that width.
            float fp = px + 0.12f;
            MeshBuilder mb = ctx.Mesh("off_beige");
            // Body box 0.05 deep, centred 0.025 off the wall so its back touches the face; the
            // handset box below stands 0.07 off it, in front of the body.
            mb.SolidBox(f.Point(fp, 0.025f, 1.45f),
                new Vector3(0.17f, 0.24f, 0.05f), yaw, 1f);
            mb.SolidBox(f.Point(fp - 0.045f, 0.07f, 1.45f),
                new Vector3(0.05f, 0.22f, 0.045f), yaw, 1f);

            // Coiled cord swept as a thin tube, sagging in the middle.
            var pts = new List<Vector3>();
            // The cord starts 0.11 m below the body centre (1.45 minus 1.34), under the handset.
            Vector3 l0 = f.Point(fp - 0.045f, 0.07f, 1.34f);
            // 41 points, t from 0 to 1 in steps of 1/40.
            for (int i = 0; i <= 40; i++)
            {
                // c covers 14π, so the coil makes seven full turns of radius 0.02 in the plane of
                // A and N while drifting 0.06 along A.
                float t = i / 40f, c = t * 14f * Mathf.PI;
                // The sag is zero at both ends and peaks at t = 0.5 with a 0.35 m drop; there c =
                // 7π, so the point sits 0.01 along A and 0.35 down.
                float line = Mathf.Sin(t * Mathf.PI) * 0.35f;
                pts.Add(l0
                    + f.A * (0.02f * Mathf.Cos(c) + 0.06f * t)
                    + f.N * (0.02f * Mathf.Sin(c)) + Vector3.down * line);
            }

            // A 0.004 radius, 5-sided tube through the points, built on the GapKey mesh.
            ctx.Mesh(GapKey).SweepTube(pts, 0.004f, 5, false, false);
            return true;
        }

        // ---- fire_station: wall unit --------------------------------
        private static bool FireExtinguisher(TileBuildContext ctx, WallPlan plan)
        {
            // Asks for 0.54 m of wall so the 0.44 m cabinet has 0.05 m clear on each side.
            WallFace f = WallSpot(ctx, plan, 0.54f, 0.9f, 1.78f, out float px);
            if (f == null) return false;
            float yaw = WallPlan.Yaw(f.A);

            // 0.05 + 0.22 puts fp at the middle of the 0.54 width, which is also the cabinet
            // centre.
            float fp = px + 0.05f + 0.22f;
            // The cabinet is 0.78 tall, so it runs from 0.95 to 1.73 m.
            float cy = 1.34f;
            MeshBuilder mb = ctx.Mesh("off_cabinet_grey");
            MeshBuilder trim = ctx.Mesh("home_trim");

            // Cabinet back plate and its side and top/bottom walls.
            mb.SolidBox(f.Point(fp, DecalLift, cy), new Vector3(0.44f, 0.78f, 0.01f), yaw, 1f);
            // Side walls centred ±0.205, which is 0.22 minus half their 0.03 thickness, so their
            // outer faces line up with the back plate; 0.065 out is half the 0.13 depth.
            foreach (float a in new[] { -1f, 1f })
                mb.SolidBox(f.Point(fp + a * 0.205f, 0.065f, cy), new Vector3(0.03f, 0.78f, 0.13f), yaw, 1f);
            // 0.965 and 1.715 are cy ∓ 0.375, half the height minus half the 0.03 wall, so the top
            // and bottom sit inside the plate's outline.
            foreach (float o in new[] { 0.965f, 1.715f })
                mb.SolidBox(f.Point(fp, 0.065f, o), new Vector3(0.44f, 0.03f, 0.13f), yaw, 1f);

            // cw by ch is the door; td by th is the glass opening cut into it.
            const float cw = 0.37f, ch = 0.71f, td = 0.16f;
            // The door stands CurbT off the wall, in front of the cabinet walls.
            const float th = 0.5f, rail = CurbT;
            // Door: a frame around a glass window.
            float nt = (cw - td) / 2f, nh = (ch - th) / 2f;
            // Stiles: nt = (0.37 − 0.16) / 2 = 0.105 wide, centred ±0.1325 from fp.
            foreach (float a in new[] { -1f, 1f })
                mb.SolidBox(f.Point(fp + a * (td / 2f + nt / 2f), rail, cy),
                    new Vector3(nt, ch, PanelLift), yaw, 1f);
            // Top and bottom door rails, nh = 0.105 tall, centred at cy ± 0.3025.
            foreach (float a in new[] { -1f, 1f })
                mb.SolidBox(f.Point(fp, rail, cy + a * (th / 2f + nh / 2f)),
                    new Vector3(td, nh, PanelLift), yaw, 1f);
            // Thin trim strips just outside each edge of the glass opening, sitting slightly proud
            // of the door.
            foreach (float a in new[] { -1f, 1f })
            {
                trim.SolidBox(f.Point(fp + a * (td / 2f + 0.01f), rail + 0.011f, cy),
                    new Vector3(0.008f, th + PanelLift, VoidLift), yaw, 1f);
                trim.SolidBox(f.Point(fp, rail + 0.011f, cy + a * (th / 2f + 0.01f)),
                    new Vector3(td + 0.028f, 0.008f, VoidLift), yaw, 1f);
            }
            // The glass sits 0.004 behind the door plane, inside its frame.
            ctx.Mesh("feat_glass").SolidBox(f.Point(fp, rail - 0.004f, cy),
                new Vector3(td, th, 0.004f), yaw, 1f, false, false);
            // The hinge is 0.045 in from the door's edge on the negative-A side: two knuckles 0.06
            // above and below, plus a leaf bar standing PanelLift further out.
            Vector3 hinge = f.Point(fp - cw / 2f + 0.045f, rail + 0.012f, cy);
            trim.SolidBox(hinge + Vector3.up * 0.06f, new Vector3(0.018f, 0.018f, 0.03f), yaw, 1f);
            trim.SolidBox(hinge - Vector3.up * 0.06f, new Vector3(0.018f, 0.018f, 0.03f), yaw, 1f);
            trim.SolidBox(hinge + f.N * PanelLift, new Vector3(0.016f, CurbT, 0.012f), yaw, 1f);
            // Extinguisher base point, 0.065 off the wall and at 1.01 m, just above the bottom
            // wall's top face at 0.98.
            Vector3 ep = f.Point(fp + PanelLift, 0.065f, 1.01f);

            // Extinguisher: red lathed body, valve collar, gauge head and hose.
            MeshBuilder red = ctx.Mesh("off_fire_red");
            MeshBuilder belt = ctx.Mesh(GapKey);
            // Lathe profile pairs: radius, then height above ep. The body is 0.068 in radius and
            // rises to a 0.53 dome, turned with 14 segments.
            red.Lathe(ep, new[] {
                new Vector2(0.001f, 0f), new Vector2(0.06f, 0f), new Vector2(0.068f, 0.02f),
                new Vector2(0.068f, 0.44f), new Vector2(0.055f, 0.5f), new Vector2(0.025f, 0.52f),
                new Vector2(0.001f, 0.53f) }, 14, 0f);
            // Valve collar on the dome top, then a head bar at 0.59 and a hose swept from beside
            // the head out along A and down to 0.3 m.
            belt.Cylinder(ep + Vector3.up * 0.52f, 0.02f, 0.05f, 8, true, false);
            belt.SolidBox(ep + Vector3.up * 0.59f, new Vector3(0.1f, 0.018f, 0.025f), yaw, 1f);
            belt.SweepTube(new List<Vector3>
            {
                ep + Vector3.up * 0.56f + f.A * 0.030f,
                ep + Vector3.up * 0.56f + f.A * 0.090f,
                ep + Vector3.up * 0.3f + f.A * 0.10f,
            }, 0.01f, 6, false, true);
            // The collider covers the whole cabinet, 0.15 deep. The flag is cleared afterwards so
            // later colliders do not carry it.
            ctx.SoundClear = true;
            ctx.Collider(f.Point(fp, 0.075f, cy), new Vector3(0.44f, 0.78f, 0.15f), yaw);
            ctx.SoundClear = false;
            return true;
        }

        // ---- floor register: a long low vent strip along a wall -----
        private static bool FloorRegister(TileBuildContext ctx, WallPlan plan)
        {
            // One span length is drawn before the loop and kept for all eight attempts.
            float span = ctx.Range(1.4f, 2.6f);
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // A face must fit the span plus 0.8 m; if none is offered, the search ends at once
                // instead of retrying.
                WallFace f = PickFace(ctx, plan, span + 0.8f, true);
                if (f == null) return false;
                // Looks for a run of the span length in the 0–0.3 m band of that face; a miss
                // tries another face.
                if (!FindSpan(ctx, plan, f, span, 0f, 0.3f, 0.3f, out float start)) continue;
                // Checks a 0.5 m square of floor 0.35 m in front of the midpoint, so the vent's
                // front stays clear.
                Vector3 mid = f.Point(start + span / 2f, 0.35f, 0f);
                if (!ctx.Grid.IsFree(OccupancyGrid.RectFromCenter(mid.x, mid.z, 0.5f, 0.5f))) continue;

                plan.ClaimWall(f, start, start + span, 0f, 0.3f);
                float yaw = WallPlan.Yaw(f.A);
                float ms = start + span / 2f;
                MeshBuilder trim = ctx.Mesh("home_trim");
                MeshBuilder gap = ctx.Mesh(GapKey);
                // Housing 0.17 tall and 0.085 deep, centred at 0.105 m, so it spans from 0.02 to
                // 0.19 m high.
                trim.SolidBox(f.Point(ms, 0.0425f, 0.105f), new Vector3(span, 0.17f, 0.085f), yaw, 1f, false, false);
                // A rounded nose tube of radius 0.042 along the top front edge, over the full
                // span.
                trim.Tube(f.Point(start, 0.04675f, 0.165f), f.Point(start + span, 0.04675f, 0.165f), 0.042f, 12);
                // Two dark slot strips at 0.17 and 0.145 m, stopping 0.06 short of each end.
                foreach (float z in new[] { 0.17f, 0.145f })
                    gap.SolidBox(f.Point(ms, 0.087f, z), new Vector3(span - 0.12f, 0.008f, 0.004f), yaw, 1f, true);
                // End caps.
                foreach (float x in new[] { start + 0.025f, start + span - 0.025f })
                    trim.SolidBox(f.Point(x, 0.0475f, 0.105f), new Vector3(0.05f, 0.21f, 0.105f), yaw, 1f, true);
                // One collider spans the whole strip.
                ctx.SoundClear = true;
                ctx.Collider(f.Point(ms, 0.0425f, 0.1f), new Vector3(span, 0.2f, 0.105f), yaw);
                ctx.SoundClear = false;
                return true;
            }
            return false;
        }

        // ---- chair_in_floor -----------------------------------------
        // A waiting chair (or row of chairs) sunk and tilted into the floor.
        private static bool ChairInFloor(TileBuildContext ctx)
        {
            // Up to eight random spots are tried before giving up.
            for (int a = 0; a < 8; a++)
            {
                // Samples stay 1.5 m inside the tile's half extents on both axes.
                Vector2 s = new Vector2(
                    ctx.Range(-ctx.HalfW + 1.5f, ctx.HalfW - 1.5f),
                    ctx.Range(-ctx.HalfD + 1.5f, ctx.HalfD - 1.5f));
                // Needs a 1.2 m square of free grid around the spot.
                if (!ctx.Grid.IsFree(OccupancyGrid.RectFromCenter(s.x, s.y, 1.2f, 1.2f))) continue;
                // Even odds of a single chair or a row, with a random yaw of 0–360, a value of
                // 0.4–0.6, and two tilt values within ±18.
                FurnitureFactory.PlaceSunk(ctx,
                    ctx.Chance(0.5f) ? OfficeAdditions.WaitingChair(ctx) : OfficeAdditions.WaitingChairs(ctx),
                    s, ctx.Range(0f, 360f), ctx.Range(0.4f, 0.6f),
                    new Vector2(ctx.Range(-18f, 18f), ctx.Range(-18f, 18f)));
                return true;
            }
            return false;
        }

        // ---- office_wall_style --------------------------------------
        // 0 = two-tone, 1 = accent wall, 2 = acoustic panels,
        // 3 = veneer bay, 4 = wainscot.
        internal static bool OfficeWallStyle(TileBuildContext ctx, WallPlan plan)
        {
            // Thresholds give weights of 26%, 22%, 18%, 16% and 18% to styles 0–4; for example, a
            // roll of 0.5 falls in [0.48, 0.66) and picks acoustic panels.
            float roll = ctx.Range(0f, 1f);
            int kind = roll < 0.26f ? 0 : roll < 0.48f ? 1 : roll < 0.66f ? 2 : roll < 0.82f ? 3 : 4;
            bool ok = kind == 0 ? TwoTone(ctx, plan)
                : kind == 1 ? AccentWall(ctx, plan)
                : kind == 2 ? AcousticPanels(ctx, plan)
                : kind == 3 ? VeneerWall(ctx, plan)
                : WainscotNow(ctx, plan);
            // Logs only when the chosen style actually placed something; a failed style is not
            // retried with another.
            if (ok) Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: wall style {kind}.");
            return ok;
        }

        /// <summary>
        /// Wraps the void Wainscot call so it fits the bool chain above; it always reports success.
        /// </summary>
        private static bool WainscotNow(TileBuildContext ctx, WallPlan plan)
        {
            Wainscot(ctx, plan);
            return true;
        }

        // Open spans of a face as (start, end): runs free of earlier
        // placements in the height band, at least min long, sampled on
        // a 0.1 m grid.
        private static List<(float, float)> ClearRuns(WallPlan plan, WallFace f,
            float y0, float y1, float min)
        {
            // s0 is the start of the open run, with −1 meaning no run is open.
            var runs = new List<(float, float)>();
            float s0 = -1f;
            // n is the number of whole 0.1 m cells along the face.
            int n = Mathf.FloorToInt(f.Len / 0.1f);
            // The loop runs to i == n, and that last step is forced not free, so a run still open
            // at the end of the face gets closed.
            for (int i = 0; i <= n; i++)
            {
                // Each cell is tested over a 0.1 m window around its centre, clamped so the window
                // never passes the face end.
                float s = Mathf.Min((i + 0.5f) * 0.1f, f.Len - 0.05f);
                bool free = i < n && plan.WallFree(f, s - 0.05f, s + 0.05f, y0, y1, 0.05f, 0f);
                if (free && s0 < 0f) s0 = i * 0.1f;
                if (!free && s0 >= 0f)
                {
                    // Runs close to either end are extended to the end.
                    float a = s0 < 0.2f ? 0f : s0;
                    // Example: Len 1.0 with every cell free gives s0 = 0, closed at i = 10; a
                    // snaps to 0 and b = 1.0 ≥ 0.8 becomes Len, giving the run (0, 1.0).
                    float b = i * 0.1f >= f.Len - 0.2f ? f.Len : i * 0.1f;
                    s0 = -1f;
                    if (b - a >= min) runs.Add((a, b));
                }
            }
            return runs;
        }

        // Paints a flat quad on the wall face between s0..s1 and y0..y1.
        private static void Paint(TileBuildContext ctx, MeshBuilder mb, WallFace f,
            float s0, float s1, float y0, float y1)
        {
            // Slivers under 1 cm in either direction are skipped, which lets callers pass empty or
            // inverted ranges.
            if (s1 - s0 < 0.01f || y1 - y0 < 0.01f) return;
            // V spans the wall band height, using WallV when set and otherwise the room height; U
            // is metres / 2, so the texture repeats every 2 m along the face.
            float bandH = ctx.WallV > 0f ? ctx.WallV : ctx.H;
            mb.Quad(f.Point(s0, VoidLift, y0), f.Point(s0, VoidLift, y1), f.Point(s1, VoidLift, y1), f.Point(s1, VoidLift, y0), f.N,
                new Vector2(s0 / 2f, y0 / bandH), new Vector2(s0 / 2f, y1 / bandH), new Vector2(s1 / 2f, y1 / bandH), new Vector2(s1 / 2f, y0 / bandH));
        }

        /// <summary>
        /// Picks the longest perimeter face; ties keep the first seen, and it returns null when
        /// there are none.
        /// </summary>
        private static WallFace LongestFace(WallPlan plan)
        {
            WallFace best = null;
            foreach (var f in plan.Faces)
                if (f.Perimeter && (best == null || f.Len > best.Len)) best = f;
            return best;
        }

        // ---- two_tone: a paint low band -----------------------------
        private static bool TwoTone(TileBuildContext ctx, WallPlan plan)
        {
            // One paint height and one colour serve the whole tile, so every band lines up.
            float ph = ctx.Range(1.05f, SwitchScale);
            string key = ctx.Pick("off_paint_blue", "off_paint_sage", "off_paint_taupe", "off_paint_slate");
            MeshBuilder paint = ctx.Mesh(key);
            MeshBuilder rail = ctx.Mesh(ctx.Biome.TrimKey);
            // The style succeeds only if at least one span got painted.
            int bands = 0;
            foreach (var f in plan.Faces)
            {
                if (!f.Perimeter) continue;
                // Door-reach strips come first, with the rail at ph so they match the band.
                ZoneStrips(ctx, f, key, 0f, ph, ph);
                // The band includes the 0.05 rail above ph, so openings that reach into the rail
                // also break the paint and rail there.
                foreach (var (s0, s1) in OpenSpans(f, 0f, ph + 0.05f, ctx))
                {
                    Paint(ctx, paint, f, s0, s1, 0f, ph);
                    // Rail 0.05 tall and 0.022 deep on top of the paint.
                    WallPlan.Piece(rail, f, s0, s1, ph, ph + 0.05f, 0f, 0.022f);
                    bands++;
                }
                // Each perimeter door also gets a plug of paint filling its gap up to ph.
                foreach (var o in f.Openings)
                    if (o.Perimeter && o.Kind == OpeningKind.Door) PlugPaint(ctx, f, o, key, 0f, ph, ph);
            }
            return bands > 0;
        }

        // Paint reach behind a perimeter door, as declared by the door.
        private static float DoorReach(TileBuildContext ctx, WallFace f, OpeningRecord o, out Transform door)
        {
            // door is cleared first so every return path sets it.
            door = null;
            if (!o.Perimeter || o.Kind != OpeningKind.Door) return 0f;
            // Queries the reach at the door's centre at floor level on the wall plane.
            return OfficeZonePaint.ReachAt(ctx, f.Point(f.Lateral(o.Center), 0f, 0f), out door);
        }

        // Paint strips behind every door on a face that declares a reach.
        private static void ZoneStrips(TileBuildContext ctx, WallFace f, string key,
            float y0, float y1, float rail)
        {
            foreach (var o in f.Openings)
            {
                // Adds a strip only when the reach is over 1 cm and a door transform came back.
                float reach = DoorReach(ctx, f, o, out var door);
                if (reach > 0.01f && door != null)
                    OfficeZonePaint.Add(ctx, door, reach, key, y0, y1, rail);
            }
        }

        // Spans of the face not cut by an opening in the y0..y1 band.
        private static List<(float, float)> OpenSpans(WallFace f, float y0, float y1,
            TileBuildContext ctx = null)
        {
            var cuts = new List<(float, float)>();
            foreach (var o in f.Openings)
            {
                // Strict comparisons: an opening that only touches the band edge does not cut it.
                if (o.Bottom < y1 && o.Top > y0)
                {
                    float q = f.Lateral(o.Center);
                    cuts.Add((q - o.Width / 2f, q + o.Width / 2f));
                }
            }

            // Cuts are sorted by start; prev keeps the furthest end so far, so overlapping cuts
            // merge.
            cuts.Sort((p, q) => p.Item1.CompareTo(q.Item1));

            var spans = new List<(float, float)>();
            float prev = 0f;
            foreach (var e in cuts)
            {
                // Example: Len 5 with cuts (1,2) and (1.5,3) gives (0,1), skips the overlap, then
                // (3,5). Gaps no wider than PanelLift are dropped.
                if (e.Item1 - prev > PanelLift) spans.Add((prev, e.Item1));
                prev = Mathf.Max(prev, e.Item2);
            }

            if (f.Len - prev > PanelLift) spans.Add((prev, f.Len));
            return spans;
        }

        private static void PlugPaint(TileBuildContext ctx, WallFace f, OpeningRecord o,
            string key, float y0, float y1, float rail = -1f)
        {
            // ol is the opening centre along the face.
            float ol = f.Lateral(o.Center);
            // A door that declares a paint reach gets a 3.4 m wide plug.
            float reach = DoorReach(ctx, f, o, out var door);
            // Without a reach, the plug is the opening's own width; it is painted from y0 up to y1
            // or the opening top, whichever is lower.
            float hw2 = reach > 0.01f ? 3.4f : o.Width;
            float p0 = ol - hw2 / 2f, p1 = ol + hw2 / 2f;
            // The plug's pivot is the floor-level point at the door centre.
            Vector3 rp = f.Point(ol, 0f, 0f);
            // All meshes go under one blocker object, in its local space.
            GameObject g = ctx.Child("Blocker_paint", rp, null);
            // Shifts tile-space geometry by −rp so it lines up under g, which is placed at rp.
            Matrix4x4 back = Matrix4x4.Translate(-rp);
            // Each mesh becomes its own child with a renderer; the instance ID makes each mesh
            // name unique.
            void Add(string k, MeshBuilder tileSpace)
            {
                var lm = new MeshBuilder();
                lm.Append(tileSpace, back);
                GameObject o2 = ctx.Child("Mesh_" + k, Vector3.zero, g);
                o2.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(lm.ToMesh(ctx.Root.name + "_PlugPaint" + o2.GetInstanceID()));
                o2.AddComponent<MeshRenderer>();
            }

            var pb = new MeshBuilder();
            Paint(ctx, pb, f, p0, p1, y0, Mathf.Min(y1, o.Top));
            Add(key, pb);
            // Marker object carrying the paint key, top and rail height.
            var inv = CultureInfo.InvariantCulture;
            // Marker name holds the key, the paint top and the rail height, separated by "|" and
            // written round-trip with the invariant culture; a rail of −1 means none.
            ctx.Child(DoorPaintPrefix + key + "|" + Mathf.Min(y1, o.Top).ToString("R", inv) + "|" + rail.ToString("R", inv), rp, null);
            // Rail trim is added only for a positive rail height, matching the 0.05 × 0.022 band
            // rail.
            if (rail > 0f)
            {
                var tm = new MeshBuilder();
                WallPlan.Piece(tm, f, p0, p1, rail, rail + 0.05f, 0f, 0.022f);
                Add(ctx.Biome.TrimKey, tm);
            }
        }

        // ---- accent_wall: the longest wall painted full height -----
        private static bool AccentWall(TileBuildContext ctx, WallPlan plan)
        {
            // Without a perimeter face the style fails and nothing is painted.
            var f = LongestFace(plan);
            if (f == null) return false;
            string key = ctx.Pick("off_paint_navy", "off_paint_terra", "off_paint_sage", "off_paint_slate", "off_paint_blue");
            var mb = ctx.Mesh(key);
            foreach (var o in f.Openings)
                if (o.Perimeter && o.Kind == OpeningKind.Door)
                    PlugPaint(ctx, f, o, key, 0f, ctx.H);
            ZoneStrips(ctx, f, key, 0f, ctx.H, -1f);
            float top = ctx.H;
            var openSpans = new List<(float s0, float s1, float b, float tp)>();
            // Doors with a reach count as floor-to-ceiling cuts, since their plug and strips
            // already cover that area.
            foreach (var o in f.Openings)
            {
                float c = f.Lateral(o.Center);
                float yr = DoorReach(ctx, f, o, out _);
                openSpans.Add((c - o.Width / 2f, c + o.Width / 2f,
                               yr > 0.01f ? 0f : o.Bottom,
                               yr > 0.01f ? top : o.Top));
            }
            // Sorted so prevEnd can walk the face from left to right.
            openSpans.Sort((p, q) => p.Item1.CompareTo(q.Item1));
            float prevEnd = 0f;
            foreach (var sp in openSpans)
            {
                float s0 = sp.Item1;
                float s1 = sp.Item2;
                float b = sp.Item3;
                float tp = sp.Item4;
                // Example: H 3 and a window at 2–3 with bottom 0.9 and top 2.1 give (prev–2, 0–3),
                // (2–3, 2.1–3) and (2–3, 0–0.9). A reach door has tp = top and b = 0, so only the
                // part before it is painted.
                Paint(ctx, mb, f, prevEnd, Mathf.Max(prevEnd, s0), 0f, top);  // wall before the opening
                // es clamps the start so overlapping openings are not painted twice.
                float es = Mathf.Max(prevEnd, s0);
                Paint(ctx, mb, f, es, s1, Mathf.Min(tp, top), top);  // above the opening
                if (b > 0.01f) Paint(ctx, mb, f, es, s1, 0f, b);  // below the opening
                prevEnd = Mathf.Max(prevEnd, s1);
            }
            // Paints the last stretch after the final opening, or the whole face when there are
            // none.
            Paint(ctx, mb, f, prevEnd, f.Len, 0f, top);
            return true;
        }

        // ---- acoustic_panels ----------------------------------------
        // 2-6 panels, centred on the longest clear run.
        private static bool AcousticPanels(TileBuildContext ctx, WallPlan plan)
        {
            (WallFace f, float a, float b) best = (null, 0f, 0f);
            // The best run of at least 3.1 m in the 0.9–2.85 band, across all perimeter faces;
            // ties keep the first found.
            foreach (var f in plan.Faces)
            {
                if (!f.Perimeter) continue;
                foreach (var (r0, r1) in ClearRuns(plan, f, 0.9f, 2.85f, 3.1f))
                    if (r1 - r0 > best.b - best.a) best = (f, r0, r1);
            }

            if (best.f == null) return false;
            const float gap = 0.3f;
            // Panels are 1.1 wide with 0.3 gaps and 0.3 spare at each end. Example: a 5 m run
            // gives floor(4.7 / 1.4) = 3 panels and a 3.9 m span; a 3.1 m run gives 2 panels and a
            // 2.8 m span.
            int tilesN = Mathf.Clamp(Mathf.FloorToInt((best.b - best.a - 0.6f + gap) / (1.1f + gap)), 2, 6);
            float span = tilesN * 1.1f + (tilesN - 1) * gap;
            float start = (best.a + best.b) / 2f - span / 2f;
            var mb = ctx.Mesh(ctx.Pick("off_acoustic_charcoal", "off_acoustic_blue", "off_acoustic_oat", "off_acoustic_teal"));
            for (int i = 0; i < tilesN; i++)
            {
                // Each panel is 1.0–2.75 m high and stands 0.05 off the wall.
                WallPlan.Piece(mb, best.f, start, start + 1.1f, 1f, 2.75f, 0f, 0.05f);
                start += 1.1f + gap;
            }

            // Claims the centred span plus 0.1 m on each side over the whole band.
            plan.ClaimWall(best.f, (best.a + best.b) / 2f - span / 2f - 0.1f, (best.a + best.b) / 2f + span / 2f + 0.1f, 0.9f, 2.85f);
            return true;
        }

        // ---- veneer_bay: veneer panels with a dark backing and cap rail
        private static bool VeneerWall(TileBuildContext ctx, WallPlan plan)
        {
            // The top falls in 2.7–3.4 m but stays at least 0.5 m below the ceiling.
            float top = Mathf.Min(ctx.H - 0.5f, ctx.Range(2.7f, 3.4f));
            (WallFace f, float a, float b) best = (null, 0f, 0f);
            foreach (var f in plan.Faces)
            {
                if (!f.Perimeter) continue;
                foreach (var (r0, r1) in ClearRuns(plan, f, 0f, top + 0.1f, 2.4f))
                    if (r1 - r0 > best.b - best.a) best = (f, r0, r1);
            }

            if (best.f == null) return false;
            float s0 = best.a, s1 = best.b;
            // About 1.2 m per panel, with at least two. Example: a 5 m run gives round(4.17) = 4
            // panels of 1.25 m.
            int panels = Mathf.Max(2, Mathf.RoundToInt((s1 - s0) / 1.2f));
            float pw = (s1 - s0) / panels;
            MeshBuilder veneer = ctx.Mesh(WallVeneer);
            // Dark backing shows through the joints between panels.
            WallPlan.Piece(ctx.Mesh(DoorSteelDark), best.f, s0, s1, 0f, top, 0f, 0.012f);
            // Inner edges are pulled in 0.007 each, leaving 1.4 cm joints; the outer ends stay
            // flush with the run.
            for (int i = 0; i < panels; i++)
                WallPlan.Piece(veneer, best.f, s0 + i * pw + (i > 0 ? 0.007f : 0f),
                    s0 + (i + 1) * pw - (i < panels - 1 ? 0.007f : 0f), 0f, top, 0f, 0.025f);
            // Cap rail 0.04 tall and 0.035 deep, sitting on the panel tops.
            WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), best.f, s0, s1, top, top + 0.04f, 0f, 0.035f);
            plan.ClaimWall(best.f, s0, s1, 0f, top + 0.1f);
            return true;
        }

        // ---- office window floor ------------------------------------
        // A dropped soffit with can lights along the far end of the tile,
        // and red-glowing framed windows on the end wall under it.
        private static void OfficeWindowFloor(TileBuildContext ctx, WallPlan plan)
        {
            float hw = ctx.HalfW;
            float hd = ctx.HalfD;
            float h = ctx.H;
            const float wallGap = 0.1f;
            // back is 0.1 m in from the tile's +z edge.
            float back = hd - wallGap;
            float soffitZ = back - WindowBand;
            float soffitY = h - WindowSoffit;
            // The registered soffit rect reaches the tile edge hd, past back.
            ctx.Soffits.Add((Rect.MinMaxRect(-hw, soffitZ, hw, hd), soffitY));
            ctx.Mesh(ctx.CeilingKey).FlatRect(-hw, soffitZ, hw, hd, soffitY, false, 1.2f);
            // The soffit's vertical front face, from soffitY to the ceiling, facing −z into the
            // room.
            Geo.Panel(ctx.Mesh(ctx.WallKey), new Vector3(hw, 0f, soffitZ), new Vector3(-hw, 0f, soffitZ),
                soffitY, h, soffitY, h, Vector3.back, ctx.WallV, 0f);
            // A collider fills the whole soffit volume.
            ctx.Collider(new Vector3(0f, (soffitY + h) / 2f, (soffitZ + hd) / 2f),
                new Vector3(2f * hw, WindowSoffit, hd - soffitZ), 0f);
            // The no-panel zone reaches 0.5 m in front of the soffit.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(-hw, soffitZ - 0.5f, hw, hd));

            // Can lights in the soffit, every other one with a lamp anchor.
            int cans = 0;
            // Example: hw 6 gives cans at x = −3.4 and 0.5; 4.4 is not below 4, so there are two.
            for (float x = -hw + 2.6f; x < hw - 2f; x += 3.9f)
            {
                // Cans sit mid-depth between the soffit front and back.
                float z = (soffitZ + back) / 2f;
                ctx.Mesh("pr_can").Disc(x, z, soffitY - 0.012f, 0.12f, 16, true);
                ctx.Mesh("home_trim").Ring(x, z, soffitY - 0.008f, 0.12f, 0.17f, 16, true);
                // Only cans 0, 2, 4 and so on get a lamp anchor.
                if (cans % 2 == 0)
                    ctx.Child("LightAnchor_S_soffit" + cans + "_lamp", new Vector3(x, soffitY - 0.03f, z), null);
                cans++;
            }

            WallFace end = null;
            // The end wall is a perimeter face whose normal points −z; if several match, the last
            // one wins.
            foreach (var f in plan.Faces)
                if (f.Perimeter && f.N.z < -0.9f) end = f;

            int windows = 0;
            if (end != null)
            {
                const float sill = 0.95f;
                float head = soffitY - 0.3f;
                MeshBuilder glow = ctx.Mesh("off_redglow");
                MeshBuilder frame = ctx.Mesh("off_desk_white");
                // Windows are 2.6 wide, spaced every 4.1 from 3.5, while c < Len − 2.2. Example:
                // Len 12 gives centres at 3.5 and 7.6.
                for (float c = 3.5f; c < end.Len - 2.2f; c += 4.1f)
                {
                    float s0 = c - 1.3f, s1 = c + 1.3f;
                    // A window whose frame area is taken is skipped; the rest still try.
                    if (!plan.WallFree(end, s0 - 0.09f, s1 + 0.09f, sill - 0.1f, head + 0.09f, 0.3f, 0.12f)) continue;
                    FaceQuad(glow, end, s0, s1, sill, head, 0.006f, true);
                    FaceOutline(frame, end, s0 - 0.09f, s1 + 0.09f, sill - 0.09f, head + 0.09f, 0.09f, 0.04f);
                    // Mullions and transoms.
                    for (int m = 1; m < 4; m++)
                        WallPlan.Piece(frame, end, s0 + m * 2.6f / 4f - 0.0175f, s0 + m * 2.6f / 4f + 0.0175f,
                            sill, head, 0f, 0.025f);
                    // Two transoms split the height into thirds; the three mullions above split
                    // the width into quarters.
                    for (int m = 1; m < 3; m++)
                        WallPlan.Piece(frame, end, s0, s1, sill + m * (head - sill) / 3f - 0.0175f,
                            sill + m * (head - sill) / 3f + 0.0175f, 0f, 0.025f);
                    // Sill ledge.
                    WallPlan.Piece(frame, end, s0 - 0.09f - 0.04f, s1 + 0.09f + 0.04f,
                        sill - 0.09f - 0.04f, sill - 0.09f, 0f, 0.12f);
                    // The anchor sits at the window centre, 0.05 off the wall, turned to the wall
                    // normal and scaled to the window size.
                    GameObject at = ctx.Child("LightAnchor_S_dimwin" + windows + RedLightSuffix,
                        end.Point(c, 0.05f, (sill + head) / 2f), null);
                    at.transform.localRotation = Quaternion.LookRotation(end.N);
                    at.transform.localScale = new Vector3(2.6f, head - sill, 1f);
                    // Claims the window plus 0.3 m on each side, floor to ceiling.
                    plan.ClaimWall(end, s0 - 0.09f - 0.3f, s1 + 0.09f + 0.3f, 0f, h);
                    windows++;
                }
            }

            // Blocks the grid in a 1 m strip in front of back, up to the tile edge.
            ctx.Grid.Mark(Rect.MinMaxRect(-hw, back - 1f, hw, hd), Cell.Blocked);
            // The whole end wall is then claimed, so nothing else is placed on it, windows or not.
            if (end != null) plan.ClaimWall(end, 0f, end.Len, 0f, h);
            // Two hum sources at ±0.45 hw, 1.8 m up and 0.4 m in front of back, indexed 0 and 1.
            RedWindowHum.Build(ctx, new Vector3(-hw * 0.45f, 1.8f, back - 0.4f), 0);
            RedWindowHum.Build(ctx, new Vector3(hw * 0.45f, 1.8f, back - 0.4f), 1);
            Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: window floor, {windows} window(s), soffit with {cans} can(s).");
        }

        // ---- sun painting -------------------------------------------
        // A framed square painting centred on the requested height.
        private static bool SunPainting(TileBuildContext ctx, WallPlan plan, float centreY = 1.75f)
        {
            // The painting is 0.85 m square, running from centreY − 0.425 to centreY + 0.425.
            float wallPy = centreY - 0.425f,
                plTop = wallPy + 0.85f;
            // Up to 10 tries; a null face stops the search early.
            for (int a = 0; a < 10; a++)
            {
                var f = PickFace(ctx, plan, 1.65f, false);
                if (f == null) break;
                // A 1.05 m span is the 0.85 picture plus 0.1 on each side, and the height band is
                // padded by 0.1 too.
                if (!FindSpan(ctx, plan, f, 1.05f, wallPy - 0.1f, plTop + 0.1f, 0.3f, out float start)) continue;
                float s0 = start + 0.1f, s1 = s0 + 0.85f, y0 = wallPy, y1 = plTop;
                // The claim matches the span found plus its 0.1 padding.
                plan.ClaimWall(f, start, s1 + 0.1f, wallPy - 0.1f, y1 + 0.1f);
                float mid = (s0 + s1) / 2f;
                // Frame box 0.04 deep; the picture quad at 0.042 sits just in front of it.
                ctx.Mesh("home_trim").SolidBox(f.Point(mid, 0.02f, (y0 + y1) / 2f),
                    new Vector3(0.85f, 0.85f, 0.04f), WallPlan.Yaw(f.A), 1f, true, false);
                // Flip the texture so it reads the same way on every face.
                float fl = Vector3.Dot(f.A, Vector3.Cross(Vector3.up, -f.N)) > 0f ? 0f : 1f, fr = 1f - fl;
                ctx.Mesh("feat_painting_sun").Quad(
                    f.Point(s0, 0.042f, y0), f.Point(s0, 0.042f, y1),
                    f.Point(s1, 0.042f, y1), f.Point(s1, 0.042f, y0), f.N, new Vector2(fl, 0f), new Vector2(fl, 1f), new Vector2(fr, 1f), new Vector2(fr, 0f));
                return true;
            }

            return false;
        }
    }
}
