/*
 * Builds wall-mounted features inside a tile: pipe runs, pipe bundles, an arched pipe, trim, a
 * lifebuoy, a sink wall, a tiled niche, a trash pile, a warning door, and the diving-pool room.
 * Most placers follow the same sequence within a bounded retry loop: PickFace chooses a wall,
 * FindSpan looks for a free lateral span and height band, FrontFree checks that the floor in front
 * is walkable, and ClaimWall reserves the band before any mesh is built. Geometry goes into
 * MeshBuilders fetched by key from the context, and solid pieces add a collider and mark the
 * occupancy grid as Blocked. The diving-pool dressing uses ClearOfDoors and Reserve so that
 * windows and planters avoid doors and claim space on every perimeter face pointing the same way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Every non-room architectural element the tiles need. Each feature claims the wall
    /// spans it occupies (so features never overlap) and is collidered.
    /// </summary>
    internal static partial class FeatureFactory
    {
        /// <summary>Service pipe run high on a wall: two or three lines with wall brackets,
        /// collars and clamp blocks, the lowest line dropping down at its far end when there is room.</summary>
        private static void ConduitRun(TileBuildContext ctx, WallPlan plan)
        {
            // Makes up to eight tries; a failed FindSpan moves on to the next face, while a null
            // face ends the method without building anything.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 3.5f);
                if (face == null) return;
                // The run is capped at 1 m shorter than the face, so a 5 m face with a roll of 6.5
                // gives a 4 m run.
                float runLength = Mathf.Min(face.Len - 1f, ctx.Range(3f, 7f));
                // The top line hangs below the ceiling by a random amount between OutpostWall and
                // 0.8.
                float topLine = ctx.H - ctx.Range(OutpostWall, 0.8f);
                int lines = ctx.RangeInt(2, 4);
                // The band runs from 0.1 below the lowest line to 0.1 above the top one; with
                // topLine 2.5 and three lines it covers 2.07 to 2.6.
                if (!FindSpan(ctx, plan, face, runLength, topLine - lines * 0.11f - 0.1f,
                        topLine + 0.1f, 0.2f, out float s0)) continue;
                // Claiming this band keeps later features from overlapping the run.
                plan.ClaimWall(face, s0, s0 + runLength, topLine - lines * 0.11f - 0.1f, topLine + 0.1f);
                // The drop comes down from the lowest line at the far end, only where the
                // wall below it is still free.
                float manifoldTop = ctx.Range(0.8f, 1.8f);
                // This is the height of the lowest line, for example 2.5 − 2 × 0.11 = 2.28 with
                // three lines.
                float manifoldWall = topLine - (lines - 1) * 0.11f;
                // A 0.3 m slot at the far end, from the lowest line down through the drop plus
                // CurbH, must be free; otherwise manifoldTop becomes 0 and no drop is built.
                if (!plan.WallFree(face, s0 + runLength - 0.2f, s0 + runLength + 0.1f,
                        manifoldWall - manifoldTop - CurbH, manifoldWall, 0.05f, 0.12f))
                    manifoldTop = 0f;
                else plan.ClaimWall(face, s0 + runLength - 0.2f, s0 + runLength + 0.1f,
                    manifoldWall - manifoldTop - CurbH, manifoldWall);
                // Pipes, collars and stubs use GapKey, while the plates and clamp blocks use
                // MetalKey.
                MeshBuilder steel = ctx.Mesh(GapKey), brass = ctx.Mesh(MetalKey);
                for (int l = 0; l < lines; l++)
                {
                    float y = topLine - l * 0.11f;
                    float r = ctx.Range(0.025f, 0.045f);
                    // Only the lowest line ends lower; on every other line the second cradle sits
                    // at line height.
                    float end = l == lines - 1 ? y - manifoldTop : y;
                    steel.Tube(face.Point(s0, 0.08f, y), face.Point(s0 + runLength, 0.08f, y), r, 8, false);
                    // The vertical drop is added only when the slot check above kept a positive
                    // manifoldTop.
                    if (l == lines - 1 && manifoldTop > 0f)
                        steel.Tube(face.Point(s0 + runLength, 0.08f, y), face.Point(s0 + runLength, 0.08f, end), r, 8, false);
                    // Wall brackets carry each line where it stops and where it turns; every
                    // bracket shoulders its line against the wall behind — nothing floats.
                    foreach (Vector3 cradle in new[] { face.Point(s0, 0.08f, y), face.Point(s0 + runLength, 0.08f, end) })
                    {
                        // This stub runs 0.1 back toward the wall from a line set 0.08 out, so it
                        // reaches 0.02 past the wall surface.
                        steel.Tube(cradle, cradle - face.N * 0.1f, r, 8, false);
                        // The capped collar spans the pipe's diameter along the normal and is
                        // 0.008 wider than the pipe.
                        steel.Tube(cradle + face.N * (r + 0.01f), cradle - face.N * (r + 0.01f), r + 0.008f, 8, true);
                        // A thin brass disc sits 0.07–0.08 back, at the wall end of the stub.
                        brass.Tube(cradle - face.N * 0.07f, cradle - face.N * 0.08f, r + 0.025f, 10, true);
                    }
                }
                // Clamp blocks are placed every 1.4 m starting Tread in from the start. Each is
                // centred halfway between the top and lowest lines and is tall enough to cover the
                // whole stack plus 0.04.
                for (float x = s0 + Tread; x < s0 + runLength; x += 1.4f)
                    brass.SolidBox(face.Point(x, 0.06f, topLine - (lines - 1) * 0.055f),
                        new Vector3(0.04f, lines * 0.11f + 0.04f, 0.12f), WallPlan.Yaw(face.A), 1f);
                // Stops after the first run that succeeds.
                return;
            }
        }

        /// <summary>Bundle of pipes running floor to ceiling close against a wall.</summary>
        private static void VerticalPipes(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 1.5f);
                if (face == null) return;
                int pipes = ctx.RangeInt(2, 5);
                // Each pipe takes 0.16 of width plus a fixed 0.2, so three pipes need 0.68.
                float runWidth = pipes * 0.16f + 0.2f;
                // The bundle claims the whole wall height from floor to ceiling.
                if (!FindSpan(ctx, plan, face, runWidth, 0f, ctx.H, TbSlab, out float s0)) continue;
                float cx = s0 + runWidth / 2f;
                Vector3 foot = face.Point(cx, CurbH, 0f);
                // The floor must be walkable out to DivingRimH; if it is not, another face is
                // tried.
                if (!FrontFree(ctx, face, s0, s0 + runWidth, 0f, DivingRimH)) continue;
                plan.ClaimWall(face, s0, s0 + runWidth, 0f, ctx.H);
                MeshBuilder mb = ctx.Mesh(ctx.Chance(0.5f) ? GapKey : "pr_pipe");
                for (int p = 0; p < pipes; p++)
                {
                    // Pipe centres sit 0.18 in from s0 and are 0.16 apart; in a 0.68 span, three
                    // pipes land at 0.18, 0.34 and 0.50, which leaves 0.18 clear at each end.
                    float xo = s0 + 0.1f + 0.08f + p * 0.16f;
                    float r = ctx.Range(ThermoD, 0.06f);
                    mb.Tube(face.Point(xo, 0.1f, 0f), face.Point(xo, 0.1f, ctx.H), r, 8, false);
                }
                // The collider is centred at mid-height above the foot point, which lies CurbH
                // out. Abs3 turns the face axes into positive sizes: the run width along the wall,
                // the full height, and WallBand deep.
                ctx.Collider(new Vector3(foot.x, ctx.H / 2f, foot.z), Abs3(face.A * runWidth) + Vector3.up * ctx.H + Abs3(face.N * WallBand), 0f);
                // The grid area is padded by 0.2 along its first dimension beyond the run width.
                ctx.Grid.Mark(OccupancyGrid.RectFromCenter(foot.x, foot.z, runWidth + 0.2f, GreatRoomFurred), Cell.Blocked);
                return;
            }
        }

        /// <summary>True when the floor in front of a wall span is walkable, from d0 (at least
        /// 0.2) out to d1.</summary>
        private static bool FrontFree(TileBuildContext ctx, WallFace f, float s0, float s1, float d0, float d1)
        {
            // The near edge is clamped to at least 0.2 out, so the strip right against the wall is
            // never tested. The two opposite corners are then sorted with Min/Max, because face
            // axes can point in either world direction.
            Vector3 a = f.Point(s0, Mathf.Max(d0, 0.2f), 0f), b = f.Point(s1, d1, 0f);
            return ctx.Grid.IsWalkable(Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z),
                Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z)));
        }

        /// <summary>A large pipe leaving the wall, bending down and running into the floor,
        /// with bolted collars along it.</summary>
        private static bool ArchPipe(TileBuildContext ctx, WallPlan plan)
        {
            // Makes up to ten tries; returns false when no face is left or every try fails.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 2f);
                if (face == null) return false;
                float r = ctx.Range(0.12f, 0.2f);
                float legH = ctx.Range(1.4f, 2.5f);
                // The bend radius scales with the pipe radius, so r 0.15 with a factor of 3 gives
                // 0.45.
                float maxRise = r * ctx.Range(2.4f, 3.2f);
                // topY is how far out from the wall the vertical leg lands: the bend radius plus
                // 0.45–0.9.
                float topY = maxRise + ctx.Range(0.45f, 0.9f);
                float width = 2f * r + 0.5f;
                float feet = CurbH;
                // The claimed height covers the horizontal leg, the pipe radius and CurbH.
                if (!FindSpan(ctx, plan, face, width, 0f, legH + r + feet, TbSlab, out float s0)) continue;
                float sc = s0 + width / 2f;
                Vector3 cLow = face.Point(sc, 0f, 0f), cTop = face.Point(sc, topY, 0f);
                // This footprint covers the ground from the wall point to the landing point,
                // padded by the radius and WallBand; it is the area marked Blocked later.
                Rect fp = Rect.MinMaxRect(Mathf.Min(cLow.x, cTop.x) - r - WallBand, Mathf.Min(cLow.z, cTop.z) - r - WallBand,
                    Mathf.Max(cLow.x, cTop.x) + r + WallBand, Mathf.Max(cLow.z, cTop.z) + r + WallBand);
                // Only a footprint with walkable floor out past the landing point is accepted and
                // built.
                if (FrontFree(ctx, face, sc - r - WallBand, sc + r + WallBand, 0f, topY + r + WallBand))
                {
                    plan.ClaimWall(face, s0, s0 + width, 0f, legH + r + feet);
                    MeshBuilder pipes = ctx.Mesh(ctx.Chance(GreatRoomFurred) ? "pr_iron" : "pr_pipe");
                    MeshBuilder metal = ctx.Mesh(MetalKey);
                    // Path for r 0.15, maxRise 0.45, topY 1.0 and legH 2: it leaves the wall at 2
                    // m, runs out to 0.55, bends down to reach 1.0 out at 1.55 m, and drops to
                    // 0.05 below the floor.
                    Vector3 footC = face.Point(sc, -0.05f, legH), rise1 = face.Point(sc, topY - maxRise, legH), crown = face.Point(sc, topY, legH - maxRise), footD = face.Point(sc, topY, -0.05f);
                    var sash = new List<Vector3> { footC };
                    sash.AddRange(MeshBuilder.Bend(rise1, face.N, Vector3.down, maxRise, 12));
                    sash.Add(footD);
                    // The tube is uncapped because both ends are buried, one in the wall and one
                    // below the floor.
                    pipes.SweepTube(sash, r, 18, false, cap: false);
                    Flange(pipes, metal, face.Point(sc, 0.03f, legH), face.N, r);
                    Flange(pipes, metal, rise1, face.N, r);
                    Flange(pipes, metal, crown, Vector3.down, r);
                    // A middle collar is added only when the straight drop is longer than 0.9.
                    if (legH - maxRise > 0.9f) Flange(pipes, metal, face.Point(sc, topY, (legH - maxRise) * 0.5f), Vector3.down, r);
                    // The floor collar uses a wider margin of 0.12 instead of the default 0.07.
                    Flange(pipes, metal, face.Point(sc, topY, 0.04f), Vector3.down, r, 0.12f);
                    Vector3 adit = (footC + face.Point(sc, topY, legH)) / 2f;
                    // The collider is centred halfway between the wall point and the landing
                    // point. It is topY deep, legH + r tall and one pipe diameter wide.
                    ctx.Collider(new Vector3(adit.x, (legH + r) / 2f, adit.z), Abs3(face.N * topY) + Vector3.up * (legH + r) + Abs3(face.A * 2f * r));
                    ctx.Grid.Mark(fp, Cell.Blocked);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Collar ring with bolt heads at eight points.</summary>
        private static void Flange(MeshBuilder ring, MeshBuilder bolts, Vector3 c, Vector3 dir, float r,
            float extra = 0.07f)
        {
            // The collar is a 0.06 long capped ring, extra wider than the pipe.
            ring.Tube(c - dir * 0.03f, c + dir * 0.03f, r + extra, 20, true);
            // Uses up as the reference axis unless dir is nearly vertical (|y| ≥ 0.9); in that
            // case forward is used so the cross product does not collapse.
            Vector3 p = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            // p and q form the plane of the collar around dir.
            Vector3 q = Vector3.Cross(dir, p);
            for (int i = 0; i < 8; i++)
            {
                float ang = i * Mathf.PI / 4f;
                // Bolts sit 45° apart at radius r + extra × GreatRoomFurred.
                Vector3 b = c + (p * Mathf.Cos(ang) + q * Mathf.Sin(ang)) * (r + extra * GreatRoomFurred);
                bolts.Tube(b - dir * 0.045f, b + dir * 0.045f, 0.013f, 6, true);
            }
        }

        /// <summary>Continuous trim line along every perimeter wall: stops short of the wall
        /// ends and of each opening it would cross.</summary>
        private static void TrimLine(TileBuildContext ctx, WallPlan plan)
        {
            MeshBuilder mb = ctx.Mesh("pr_trim");
            foreach (WallFace face in plan.Faces)
            {
                // Skips inner faces and any face shorter than GreatRoomFurred.
                if (!face.Perimeter || face.Len < GreatRoomFurred) continue;
                var gaps = new List<(float a, float b)>();
                foreach (OpeningRecord o in face.Openings)
                {
                    // Only openings that reach the 1.2–1.26 trim band break the line.
                    if (o.Bottom > 1.26f || o.Top < 1.2f) continue;
                    float lc = face.Lateral(o.Center);
                    // Each gap is the opening width plus 0.08 on each side, measured along this
                    // face.
                    gaps.Add((lc - o.Width / 2f - 0.08f, lc + o.Width / 2f + 0.08f));
                }
                // Gaps are sorted by start so the runs can be laid from start to end.
                gaps.Sort((p, q) => p.a.CompareTo(q.a));
                float start = PanelLift;
                foreach (var g in gaps)
                {
                    // A run stops at the gap start, but never beyond PanelLift short of the face
                    // end. Max keeps start from moving backward, so with gaps (1,2) and (1.5,3)
                    // the runs go PanelLift→1 and then 3→end.
                    float a = Mathf.Min(g.a, face.Len - PanelLift), b = g.b;
                    TrimRun(mb, face, start, a, 1.2f, 0.06f, 0.012f);
                    start = Mathf.Max(start, b);
                }
                // The last run closes the line, PanelLift short of the face end.
                TrimRun(mb, face, start, face.Len - PanelLift, 1.2f, 0.06f, 0.012f);
            }
        }

        private static void TrimRun(MeshBuilder mb, WallFace f, float s0, float s1, float y, float h, float proud)
        {
            // Spans under 0.1, including the negative spans left by overlapping gaps, draw
            // nothing.
            if (s1 - s0 < 0.1f) return;
            // The box is centred half its depth out from the wall, with its bottom edge at y.
            mb.SolidBox(f.Point((s0 + s1) / 2f, proud / 2f, y + h / 2f), new Vector3(s1 - s0, h, proud), WallPlan.Yaw(f.A));
        }

        /// <summary>Safety ring: four red/cream quadrants swept round a 32 cm ring.</summary>
        private static void LifebuoyRing(TileBuildContext ctx, Vector3 c, Vector3 right, Vector3 up)
        {
            // Four red/white quadrants on a 32 cm ring.
            const float R = 0.32f;
            // Each quadrant sweeps 11 points at 9° steps over 90°; even quadrants are red and odd
            // ones use home_trim.
            for (int q = 0; q < 4; q++)
            {
                var ring = new List<Vector3>();
                for (int i = 0; i <= 10; i++)
                {
                    // Quadrant 1 runs from 90° at i = 0 to 180° at i = 10.
                    float a = (q * 90f + i * 9f) * Mathf.Deg2Rad;
                    ring.Add(c + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * R);
                }
                // The ends are left uncapped because each meets the next quadrant at the same
                // angle.
                ctx.Mesh(q % 2 == 0 ? "pr_buoy_red" : "home_trim").SweepTube(ring, 0.075f, 12, false, cap: false);
            }
        }

        private static void Lifebuoy(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 1.5f);
                if (face == null) return;
                float cy = ctx.Range(1.45f, 1.7f);
                // The 0.89 width is the ring diameter 0.64, plus the tube thickness 0.15, plus a
                // 0.1 margin. With cy 1.5 the band runs from 1.055 to 2.015, leaving room above
                // for the peg.
                if (!FindSpan(ctx, plan, face, 0.89f, cy - 0.32f - 0.075f - 0.05f, cy + 0.32f + 0.075f + 0.12f, 0.2f, out float s0)) continue;
                plan.ClaimWall(face, s0, s0 + 0.32f * 2f + 0.15f + 0.1f, cy - 0.32f - 0.075f - 0.05f, cy + 0.32f + 0.075f + 0.12f);
                // The centre is 0.445 along the span; at 0.095 out, the 0.075 tube stays 0.02
                // clear of the wall.
                Vector3 c = face.Point(s0 + 0.32f + 0.075f + 0.05f, 0.095f, cy);
                LifebuoyRing(ctx, c, face.A, Vector3.up);
                // The peg sits above the ring at cy + 0.32 + PanelLift and projects CurbT out from
                // the wall.
                ctx.Mesh(MetalKey).Tube(face.Point(s0 + 0.32f + 0.075f + 0.05f, 0f, cy + 0.32f + PanelLift), face.Point(s0 + 0.32f + 0.075f + 0.05f, CurbT, cy + 0.32f + PanelLift), 0.015f, 6);
                return;
            }
        }

        private static bool SinkWall(TileBuildContext ctx, WallPlan plan)
        {
            // The bowl count is drawn once, before the retries, so every attempt looks for the
            // same span of 1.05 per bowl.
            int bowls = ctx.RangeInt(2, 5);
            float span = bowls * 1.05f;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                WallFace face = PickFace(ctx, plan, span + GreatRoomFurred);
                if (face == null) return false;
                if (!FindSpan(ctx, plan, face, span, TbSlab, BeamY0, TbSlab, out float s0)) continue;
                // Requires 0.8 of walkable floor in front of the whole span.
                if (!FrontFree(ctx, face, s0, s0 + span, 0f, 0.8f)) continue;
                float sc = s0 + span / 2f;
                plan.ClaimWall(face, s0, s0 + span, TbSlab, BeamY0);
                float yaw = WallPlan.Yaw(face.A);
                MeshBuilder cab = ctx.Mesh("pr_panel_grey"), wood = ctx.Mesh("home_trim"), pipes = ctx.Mesh("pr_iron");
                for (int k = 0; k < bowls; k++)
                {
                    // Bowls are centred at half-pitch, so the first sits at s0 + 0.525.
                    float xs = s0 + (k + 0.5f) * 1.05f;
                    // A grey back panel 0.62 wide and 1.4 tall, centred 1.4 high.
                    cab.SolidBox(face.Point(xs, 0.012f, 1.4f), new Vector3(0.62f, 1.4f, 0.024f), yaw);
                    Vector3 bowlC = face.Point(xs, 0.27f, 0.82f);
                    Vector3 frameC = face.Point(xs, 0.27f, 0.985f);
                    wood.OpenTray(frameC, 0.54f, 0.48f, 0.44f, 0.38f, 0.34f, ThermoD, yaw);
                    // Five points, with the last repeating the first, close a 0.54 × 0.48 loop
                    // around the frame.
                    var grate = new List<Vector3> { frameC + face.A * 0.27f + face.N * 0.24f, frameC - face.A * 0.27f + face.N * 0.24f,
                        frameC - face.A * 0.27f - face.N * 0.24f, frameC + face.A * 0.27f - face.N * 0.24f, frameC + face.A * 0.27f + face.N * 0.24f };
                    wood.SweepTube(grate, 0.016f, 8, false, cap: false);
                    // The drain sits TbSlab below the frame centre. The void disc and metal ring
                    // are lifted slightly so they do not share its plane.
                    Vector3 drainC = frameC - Vector3.up * TbSlab;
                    ctx.Mesh(VoidKey).Disc(drainC.x, drainC.z, drainC.y + 0.002f, 0.022f, 12, false);
                    ctx.Mesh(MetalKey).Ring(drainC.x, drainC.z, drainC.y + VoidLift, 0.022f, 0.032f, 12, false);
                    Vector3 flap = frameC - face.N * 0.205f - Vector3.up * 0.06f;
                    ctx.Mesh(MetalKey).Tube(flap, flap + face.N * 0.004f, 0.018f, 10);
                    // A waste arm from the trap down and back into the wall.
                    pipes.Tube(face.Point(xs, 0.2f, 0.67f), face.Point(xs, 0.2f, DivingRimH), 0.025f, 8);
                    pipes.Tube(face.Point(xs, 0.2f, DivingRimH), face.Point(xs, PanelLift, DivingRimH), 0.025f, 8);
                    // A bent hose and a valve with its handle at each of two heights.
                    foreach (float z in new[] { 1.28f, 1.72f })
                    {
                        Vector3 co = face.Point(xs - 0.06f, 0.024f, z);
                        var hose = new List<Vector3> { co };
                        // The hose leaves the wall, bends downward over a 0.05 radius from 0.1
                        // out, and ends CurbH out, 0.1 lower.
                        hose.AddRange(MeshBuilder.Bend(face.Point(xs - 0.06f, 0.1f, z), face.N, Vector3.down, 0.05f, 6));
                        hose.Add(face.Point(xs - 0.06f, CurbH, z - 0.1f));
                        pipes.SweepTube(hose, 0.012f, 8, false, cap: true);
                        Vector3 v = face.Point(xs + 0.12f, 0.024f, z);
                        // Each valve is built from a body, a stem reaching 0.04 out, and a handle
                        // hanging 0.09 down.
                        pipes.Tube(v, v + face.N * PanelLift, ThermoD, 14);
                        pipes.Tube(v + face.N * PanelLift, v + face.N * 0.04f, 0.012f, 8);
                        pipes.Tube(v + face.N * 0.04f, v + face.N * 0.04f + Vector3.down * 0.09f, 0.006f, 6);
                    }
                    // One collider is added per bowl, centred on the bowl.
                    ctx.Collider(bowlC, Abs3(face.A * 0.54f) + Vector3.up * GutterDepth + Abs3(face.N * 0.5f), 0f);
                }
                // A shelf runs above the bowls at 2.28, TbSlab longer than the span.
                ctx.Mesh("home_trim").SolidBox(face.Point(sc, 0.13f, 2.28f), new Vector3(span + TbSlab, 0.04f, 0.26f), yaw);
                int plants = ctx.RangeInt(2, 4);
                for (int k = 0; k < plants; k++)
                {
                    // Vases land at random points on the shelf, at least WallBand in from each
                    // end.
                    Vector3 at = face.Point(s0 + ctx.Range(WallBand, span - WallBand), 0.13f, 2.3f);
                    FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Vase(ctx), new Vector2(at.x, at.z), ctx.Range(0f, 360f), 2.3f);
                }
                return true;
            }
            return false;
        }

        /// <summary>A shallow block of wall tile against a wall: two full-height end posts and
        /// horizontal bands with open slots between them.</summary>
        private static bool NicheBlock(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 3f);
                if (face == null) return false;
                // depth is the width along the wall, and cut is how far the block stands out from
                // it.
                float depth = ctx.Range(TbDepth, 3.4f), cut = ctx.Range(0.5f, SkylightWell), top = ctx.H;
                if (!FindSpan(ctx, plan, face, depth, 0f, top, 0.4f, out float s0)) continue;
                if (!FrontFree(ctx, face, s0, s0 + depth, 0f, cut + 0.1f)) continue;
                plan.ClaimWall(face, s0, s0 + depth, 0f, top);
                MeshBuilder mb = ctx.Mesh(ctx.WallKey);
                float yaw = WallPlan.Yaw(face.A);
                // Every piece stands cut out from the wall and is centred at half that depth.
                void Box(float s, float y0, float y1, float width)
                {
                    mb.SolidBox(face.Point(s, cut / 2f, (y0 + y1) / 2f), new Vector3(width, y1 - y0, cut), yaw, 2f);
                }
                // Two end posts of width slab bound the inner bands, which are depth − 2 × slab
                // long.
                float slab = TbSlab, length = depth - 2f * slab;
                Box(s0 + slab / 2f, 0f, top, slab);
                Box(s0 + depth - slab / 2f, 0f, top, slab);
                float yTop = ctx.Range(DivingRimH, GreatRoomFurred);
                Box(s0 + depth / 2f, 0f, yTop, length);
                int bands = ctx.RangeInt(2, 4);
                float yv = yTop;
                // Each pass leaves an open slot of height thick above yv, then adds a band of
                // height gap. With yv 0.8, thick 0.4 and gap 0.3, it leaves 0.8–1.2 open and fills
                // 1.2–1.5. Passes stop once yv comes within 1.1 of the top.
                for (int i = 0; i < bands && yv < top - 1.1f; i++)
                {
                    float thick = ctx.Range(BeamT, 0.55f), gap = ctx.Range(TbSlab, DivingRimH);
                    float y0 = yv + thick, y1 = y0 + gap;
                    Box(s0 + depth / 2f, y0, y1, length);
                    yv = y1;
                }
                // The last band fills from the final yv up to the ceiling.
                Box(s0 + depth / 2f, yv, top, length);
                ctx.Collider(face.Point(s0 + depth / 2f, cut / 2f, top / 2f), Abs3(face.A * depth) + Vector3.up * top + Abs3(face.N * cut));
                Vector3 mid = face.Point(s0 + depth / 2f, cut / 2f, 0f);
                // The Abs products select which world axis the width and the projection lie on.
                // For A = (1,0,0) and N = (0,0,1), the rectangle is depth + 0.2 in x and cut + 0.2
                // in z.
                ctx.Grid.Mark(OccupancyGrid.RectFromCenter(mid.x, mid.z,
                    Mathf.Abs(face.A.x) * depth + Mathf.Abs(face.N.x) * cut + 0.2f,
                    Mathf.Abs(face.A.z) * depth + Mathf.Abs(face.N.z) * cut + 0.2f), Cell.Blocked);
                return true;
            }
            return false;
        }

        /// <summary>Trash pile against a wall.</summary>
        private static void Rubbish(TileBuildContext ctx, WallPlan plan)
        {
            // Hands a trash pile to WallPiece with 1.2 and 0.
            WallPiece(ctx, plan, DirtyPieces.TrashPile(ctx), 1.2f, 0f);
        }

        private static bool WarningDoor(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
            // Makes up to ten tries for a frame 1.71 wide and 3.23 tall.
            WallFace wall = PickFace(ctx, plan, 2.45f);
            if (wall == null) return false;
            float hw = 1.71f / 2f;
            if (!FindSpan(ctx, plan, wall, hw * 2f, 0f, 3.23f, 0.4f, out float s0)) continue;
            // Requires 1.1 of walkable floor in front of the frame.
            if (!FrontFree(ctx, wall, s0, s0 + hw * 2f, 0f, 1.1f)) continue;
            plan.ClaimWall(wall, s0, s0 + hw * 2f, 0f, 3.23f);
            float lc = s0 + hw;
            float yaw = WallPlan.Yaw(wall.A);
            MeshBuilder drop = ctx.Mesh("pr_door_grey"), steel = ctx.Mesh("pr_iron"), metal = ctx.Mesh(MetalKey);
            void Box(MeshBuilder mb, float s, float q, float y, float w, float r, float t)
            {
                mb.SolidBox(wall.Point(s, q, y), new Vector3(w, r, t), yaw);
            }
            // The jambs sit 0.765 either side of centre and the head sits at 3.09, all PanelLift
            // out from the wall.
            Box(drop, lc - 0.725f - 0.04f, PanelLift, 1.565f, 0.08f, 3.13f, 0.04f);
            Box(drop, lc + 0.725f + 0.04f, PanelLift, 1.565f, 0.08f, 3.13f, 0.04f);
            Box(drop, lc, PanelLift, 3.09f, 1.61f, 0.08f, 0.04f);
            // The door leaf is 1.44 × 3.04, centred 1.525 high.
            Box(drop, lc, 0.022f, 3.68f - 2.155f, 1.44f, 3.04f, 0.044f);
            Box(steel, lc, 0.0455f, 3.68f - 2.155f, 1.39f, 0.006f, 0.001f);
            // u is horizontal and perpendicular to the normal. o is +1 when u points along A, so
            // the hinge side (−o) and the handle side (+o) are measured the same way along the
            // face.
            Vector3 u = Vector3.Cross(Vector3.up, -wall.N).normalized;
            float o = Vector3.Dot(u, wall.A) > 0f ? 1f : -1f;
            // Three hinge straps on the −o side.
            foreach (float yr in new[] { 0.35f, 1.525f, 2.7f })
                Box(steel, lc - o * 0.705f, 0.05f, yr, 0.025f, 0.11f, PanelLift);
            // The handle plate sits 0.595 toward +o, 1.05 high, with a lever bent toward −u.
            Vector3 h = wall.Point(lc + o * 0.595f, 0.05f, 1.05f);
            metal.SolidBox(h, new Vector3(0.06f, 0.2f, 0.012f), yaw);
            metal.Tube(h + Vector3.up * 0.04f, h + Vector3.up * 0.04f + wall.N * 0.05f, 0.012f, 8, true);
            metal.Tube(h + Vector3.up * 0.04f + wall.N * 0.05f, h + Vector3.up * 0.04f + wall.N * 0.05f - u * 0.13f, 0.011f, 8, true);
            metal.Tube(h - Vector3.up * 0.05f, h - Vector3.up * 0.05f + wall.N * 0.008f, 0.014f, 10, true);
            // The 0.54 × 0.4 sign is centred 2.1 high, just in front of the leaf surface, and maps
            // the full 0–1 texture range.
            Vector3 sign = wall.Point(lc, 0.0456f, 2.1f);
            ctx.Mesh("pr_warning").Quad(sign - u * 0.27f - Vector3.up * 0.2f, sign - u * 0.27f + Vector3.up * 0.2f,
                sign + u * 0.27f + Vector3.up * 0.2f, sign + u * 0.27f - Vector3.up * 0.2f, wall.N,
                new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            return true;
            }
            return false;
        }

        // ---------- DIVING POOL ----------

        private static void DivingStructure(TileBuildContext ctx, WallPlan plan)
        {
            // Runs the five structural builders one after another.
            DivingSoffitRing(ctx);
            DivingCeilingLights(ctx);
            DivingCurvedCorner(ctx, plan);
            DivingColumns(ctx);
            DivingTerrace(ctx);
        }

        private static void DivingDressing(TileBuildContext ctx, WallPlan plan)
        {
            // Builds its own four faces, 0.1 inside the tile edges; the vines reach up to Tread
            // below the ceiling.
            float hw = ctx.HalfW - 0.1f, hd = ctx.HalfD - 0.1f, top = ctx.H - Tread;
            // The west face runs along +z from the south-west corner and faces +x.
            var west = new WallFace { O = new Vector3(-hw, 0f, -hd), N = Vector3.right, A = Vector3.forward, Len = 2f * hd, Perimeter = true };
            var north = new WallFace { O = new Vector3(-hw, 0f, hd), N = Vector3.back, A = Vector3.right, Len = 2f * hw, Perimeter = true };
            var south = new WallFace { O = new Vector3(-hw, 0f, -hd), N = Vector3.forward, A = Vector3.right, Len = 2f * hw, Perimeter = true };
            var east = new WallFace { O = new Vector3(hw, 0f, -hd), N = Vector3.left, A = Vector3.forward, Len = 2f * hd, Perimeter = true };
            // Counts the windows actually placed; the parity also alternates the flag passed to
            // CurtainWindow.
            int windows = 0;
            void Window(WallFace f, float s)
            {
                // A 1.9 wide window is placed only if it clears every door on the parallel
                // perimeter faces; it then claims those faces from 0 to 3.4.
                if (!ClearOfDoors(plan, f, s - 0.95f, s + 0.95f)) return;
                Reserve(plan, f, s - 0.95f, s + 0.95f, 0f, 3.4f);
                CurtainWindow(ctx, f, s, windows % 2 == 0);
                windows++;
            }
            void Planters(WallFace f, float s0)
            {
                // A 5 m planter claims the walls above 3.2 once it is clear of doors.
                if (!ClearOfDoors(plan, f, s0, s0 + 5f)) return;
                Reserve(plan, f, s0, s0 + 5f, 3.2f, ctx.H);
                PlanterRow(ctx, f, s0, 5f, PrivateSideX);
            }
            void Ivy(WallFace f, float s, float w, float drop)
            {
                // Ivy checks for doors but claims no wall.
                if (!ClearOfDoors(plan, f, s - w / 2f, s + w / 2f)) return;
                Vines(ctx, f.Point(s, 0f, 0f), f.A, f.N, w, top, drop);
            }
            Window(west, 1.7f); Window(west, 11.5f); Window(west, 13.5f);
            Window(north, 2.3f); Window(north, Eave);
            Window(south, HallHW); Window(south, 8.3f);
            Window(east, 7.6f);
            // The south row starts 5.6 from the far end, so it stops 0.6 short of that end.
            Planters(north, 0.8f); Planters(south, 2f * hd - 5.6f);
            Ivy(east, 15f, 2f, 1.5f); Ivy(west, FrontDoorTop, 1.6f, 1.2f);
            // A wicker urn in one corner and three free plants.
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.WickerVase(ctx), new Vector2(-hw + 0.6f, hd - 0.6f), 135f, 0f);
            // Three plants stand in fixed spots, each with a random yaw.
            foreach (Vector2 s in new[] { new Vector2(-hw + 0.6f, -hd + 0.6f), new Vector2(hw - 0.6f, 3.2f), new Vector2(0.4f, hd - 0.6f) })
                FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), s, ctx.Range(0f, 360f), 0f);
            Plugin.Log.LogInfo($"[Diving] {ctx.Root.name}: {windows} windows, 2 planter rows, ivy, urn, 3 plants placed (H {ctx.H:0.0})");
        }

        /// <summary>
        /// Rejects a span on this face when it overlaps any opening on a perimeter face that faces
        /// nearly the same way (dot ≥ 0.9). Each opening's centre is projected onto this face's
        /// lateral axis.
        /// </summary>
        private static bool ClearOfDoors(WallPlan plan, WallFace mine, float s0, float s1)
        {
            foreach (WallFace other in plan.Faces)
            {
                if (!other.Perimeter || Vector3.Dot(other.N, mine.N) < 0.9f) continue;
                foreach (OpeningRecord o in other.Openings)
                {
                    float lc = mine.Lateral(o.Center);
                    // The test span is widened by TbSlab on each side; only openings lying
                    // entirely beyond it are passed over.
                    if (s1 + TbSlab <= lc - o.Width / 2f || s0 - TbSlab >= lc + o.Width / 2f) continue;
                    return false;
                }
            }
            return true;
        }

        private static void Reserve(WallPlan plan, WallFace mine, float s0, float s1, float y0, float y1)
        {
            // The span ends become world points, then each matching face's lateral coordinates;
            // Min/Max handles faces whose axis runs the other way.
            Vector3 c0 = mine.Point(s0, 0f, 0f), c1 = mine.Point(s1, 0f, 0f);
            foreach (WallFace other in plan.Faces)
            {
                if (!other.Perimeter || Vector3.Dot(other.N, mine.N) < 0.9f) continue;
                float a = other.Lateral(c0), b = other.Lateral(c1);
                plan.ClaimWall(other, Mathf.Min(a, b), Mathf.Max(a, b), y0, y1);
            }
        }

        private static void DivingPool(TileBuildContext ctx, Rect r, float d)
        {
            MeshBuilder kerb = ctx.Mesh("pr_kerb");
            // Each kerb block rises from the floor to height i, adds a matching collider, and
            // marks the grid with 0.1 padding.
            void Block(float x0, float z0, float x1, float z1, float i)
            {
                Vector3 c = new Vector3((x0 + x1) / 2f, i / 2f, (z0 + z1) / 2f), e = new Vector3(x1 - x0, i, z1 - z0);
                kerb.SolidBox(c, e, 0f, 2f, true, false);
                ctx.Collider(c, e);
                ctx.Grid.Mark(Rect.MinMaxRect(x0 - 0.1f, z0 - 0.1f, x1 + 0.1f, z1 + 0.1f), Cell.Blocked);
            }
            // Three solid lengths and a cross wall with a centred gap — no full-length slab bridging the opening.
            Block(r.xMin - 0.8f, r.yMax, r.xMax + 0.8f, r.yMax + 0.8f, DivingRimH);
            Block(r.xMin - 0.8f, r.yMin - 0.8f, r.xMin, r.yMax, DivingRimH);
            Block(r.xMax, r.yMin - 0.8f, r.xMax + 0.8f, r.yMax, DivingRimH);
            // The front kerb is split into two blocks, leaving a 1.6 gap centred on the pool for
            // the slope.
            Block(r.xMin, r.yMin - 0.8f, r.center.x - 0.8f, r.yMin, DivingRimH);
            Block(r.center.x + 0.8f, r.yMin - 0.8f, r.xMax, r.yMin, DivingRimH);
            // The slope rises from depth −d, 0.95 inside the front edge, to floor level 0.05
            // outside it, and is 1.5 wide.
            DivingSlope(ctx, new Vector3(r.center.x, -d, r.yMin + 0.95f), new Vector3(r.center.x, 0f, r.yMin - 0.05f), 1.5f);
            // Board: a platform block behind the pool, the springboard reaching out over the water.
            float cx = r.center.x, boardStart = r.yMax + 0.8f;
            // The platform's far end is boardStart + 1.6, but no closer than 1.0 to the tile's far
            // edge.
            float boardLen = Mathf.Min(boardStart + 1.6f, ctx.HalfD - 0.1f - 0.9f), boardTop = DivingRimH;
            Block(cx - 0.65f, boardStart, cx + 0.65f, boardLen, boardTop);
            // The board runs from TbSlab short of the platform end to SkylightWell inside the pool
            // edge, with its top at 0.87.
            float boardEnd = boardLen - TbSlab, poolEnd = r.yMax - SkylightWell, boardHeight = 0.87f;
            DivingBoard(ctx, cx, boardEnd, poolEnd, boardTop, boardHeight);
            // The board collider matches the board slab drawn by DivingBoard.
            ctx.Collider(new Vector3(cx, boardHeight - 0.03f, (boardEnd + poolEnd) / 2f), new Vector3(0.5f, 0.06f, boardEnd - poolEnd));
            // The basin dressing gets the 0.8 kerb width and DivingRimH.
            SpaBasinDressing(ctx, r, d, 0.8f, DivingRimH);
        }

        // The springboard: a board 0.5 wide and 6 cm thick, its top at height, running from back
        // (over the platform) out to tip over the water, on two stands that rise from the
        // platform top at baseY under its back half.
        private static void DivingBoard(TileBuildContext ctx, float x, float back, float tip, float baseY, float height)
        {
            // The board is centred between back and tip, with back − tip as its length; in
            // DivingPool, back is the larger z.
            ctx.Mesh(FrameWhiteKey).SolidBox(new Vector3(x, height - 0.03f, (back + tip) / 2f), new Vector3(0.5f, 0.06f, back - tip), 0f, 1f, true, true);
            // Two stands, 0.15 and 0.85 in from the back, fill the space from baseY up to the
            // board's underside.
            foreach (float z in new[] { back - 0.15f, back - 0.85f })
                ctx.Mesh(MetalKey).SolidBox(new Vector3(x, (baseY + height - 0.06f) / 2f, z), new Vector3(0.4f, height - 0.06f - baseY, 0.1f), 0f, 1f, false, false);
        }
    }
}
