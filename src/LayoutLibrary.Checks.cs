/*
 * Checks declarative room layouts for rule breaks and defines two extra groups of layouts. Issues
 * runs its checks in a fixed order: role and footprint rules, door and slot placement, interior
 * wall shape and openings, wall-to-wall clearance, clearances around doorways and cover blocks,
 * and finally a grid flood fill in CheckReachability. Every helper appends to the caller's list
 * rather than throwing, so all problems in a layout are reported together. DetailPassRooms builds
 * a set of room specs with arched, windowed and angled walls. BorrowedRooms picks some office and
 * home specs and changes them in place.
 */
using System.Collections.Generic;
using UnityEngine;
using DunGen;
using DunGen.Graph;
namespace BackroomsLevel0
{
    // Declarative tile layouts. A layout is a rectangular room that also says where its doors,
    // vents and floor holes go, counted along its walls. Every room goes through Issues() below:
    // doors sit on real walls, nothing blocks a doorway, walls leave 1.2 m of clear floor between
    // them, the main entrance keeps 3 m of open wall either side, and every doorway can be reached
    // from every other one.

    internal static partial class LayoutLibrary
    {
        /// <summary>
        /// Mechanical checks on one layout. Returns an empty list if the layout is sound, otherwise
        /// one line per problem.
        /// </summary>
        internal static List<string> Issues(TileSpec s, BiomeDef biome)
        {
            var issues = new List<string>();
            // The tile is centred on the origin, so x runs from -hw to hw and y from -hd to hd. A
            // 16 x 12 room gives hw 8 and hd 6.
            float hw = s.W / 2f, hd = s.D / 2f;
            // Roles are bit flags and can be combined, as Main | Goal is below, so each one is
            // tested with a mask rather than equality.
            bool isStart = (s.Role & TileRole.Start) != 0, isCap = (s.Role & TileRole.Cap) != 0, isGoal = (s.Role & TileRole.Goal) != 0;

            // For example, 16 x 12 passes, while 5 x 8 (odd) and 26 x 8 (too wide) each fail.
            if (!IsEven(s.W) || !IsEven(s.D) || s.W < 4 || s.W > 24 || s.D < 4 || s.D > 24)
                issues.Add(string.Format("footprint {0}x{1} must be even and within 4..24 m", s.W, s.D));
            if (s.Role == 0) issues.Add("no role");
            // This check works both ways: a Start room without MainEntrance fails, and so does a
            // non-Start room with it.
            if (s.MainEntrance != isStart)
                issues.Add("MainEntrance belongs to the Start role and nowhere else");
            if (s.MainEntrance && !biome.CanStart)
                issues.Add("start room in a biome that cannot start");
            if (s.MinScrap < 1 || s.MinScrap > 3) issues.Add(string.Format("MinScrap {0} outside 1..3", s.MinScrap));
            if (isCap && s.MinScrap != 2) issues.Add("caps use MinScrap 2");
            if (isGoal && s.Repeat != TileRepeatMode.DisallowImmediate) issues.Add("goal rooms should be DisallowImmediate");
            // Tiny means an area of 32 m² or less. A 4 x 8 room counts as tiny; a 6 x 6 room (36
            // m²) does not.
            if ((isStart || s.W * s.D <= 32f) && s.Hazards) issues.Add("Hazards must be off on the Start and tiny tiles");

            // Caps need exactly one door, Start rooms at least three, and every other role at
            // least two.
            int needDoors = isCap ? 1 : isStart ? 3 : 2;
            if (isCap ? s.Doors.Count != 1 : s.Doors.Count < needDoors)
                issues.Add(string.Format("has {0} doors, needs {1}", s.Doors.Count, isCap ? "exactly 1" : ">= " + needDoors));

            // every slot fits on its wall, and no two doors overlap
            foreach (var d in s.Doors)
            {
                // Offsets are measured from the middle of the wall, so seg is half the wall's
                // length.
                float seg = SideLength(s, d.Side) / 2f;
                // The door spans Offset ± DoorW/2, and 0.5 m of wall must stay between it and the
                // corner. On a 12 m wall (seg 6), |Offset| may be at most 5.5 - DoorW/2.
                if (Mathf.Abs(d.Offset) + DoorW / 2f + 0.5f > seg + Eps)
                    issues.Add(string.Format("door {0} {1} does not fit the wall", d.Side, d.Offset));
                if (isStart && d.Side == Side.South) issues.Add("the Start room may not have a South door");
            }
            for (int i = 0; i < s.Doors.Count; i++)
                for (int j = i + 1; j < s.Doors.Count; j++)
                {
                    var a = s.Doors[i]; var b = s.Doors[j];
                    // Door centres on the same side must be at least DoorW + 1 apart. That leaves
                    // at least 1 m of solid wall between the edges of the two openings.
                    if (a.Side == b.Side && Mathf.Abs(a.Offset - b.Offset) < DoorW + 1f - Eps)
                        issues.Add(string.Format("doors on {0} at {1} and {2} overlap or leave less than 1 m of wall", a.Side, a.Offset, b.Offset));
                }

            // fire exits and vents
            CheckSlots(s, s.FireExits, "fire exit", isStart, issues);
            CheckSlots(s, s.Vents, "vent", isStart, issues);
            // Only fire exit and vent pairs on the same side are compared; centres less than 1.5 m
            // apart are flagged.
            foreach (var f in s.FireExits) foreach (var v in s.Vents)
                    if (f.Side == v.Side && Mathf.Abs(f.Offset - v.Offset) < 1.5f - Eps)
                        issues.Add(string.Format("fire exit and vent share a spot on {0}", f.Side));

            // geometry
            var segs = new List<Seg>();
            var doorPts = new List<Vector2>();
            // doorPts starts with the perimeter doors, and interior wall doors are added while
            // walls are processed. The cover block check uses the full list.
            foreach (var d in s.Doors) doorPts.Add(SlotPoint(s, d));

            // The four perimeter walls are added first, as zero-width boxes: north, south, east
            // and west. They always sit at indices 0 to 3 of segs, and an equal X0 and X1 marks a
            // wall as vertical.
            foreach (var box in new[] { BoxOf(-hw, hw, hd, hd), BoxOf(-hw, hw, -hd, -hd), BoxOf(hw, hw, -hd, hd), BoxOf(-hw, -hw, -hd, hd) })
                segs.Add(new Seg { Bounds = box, Thickness = PerimeterThickness, Vertical = box.X0 == box.X1, Perimeter = true });

            for (int wi = 0; wi < s.InteriorWalls.Count; wi++)
            {
                var w = s.InteriorWalls[wi];
                string name = string.Format("wall {0} ({1},{2})-({3},{4})", wi, w.A.x, w.A.y, w.B.x, w.B.y);
                // Exactly one of vert and horiz must be true. A diagonal wall has neither, and a
                // zero-length wall has both.
                bool vert = Mathf.Abs(w.A.x - w.B.x) < Eps, horiz = Mathf.Abs(w.A.y - w.B.y) < Eps;
                // A malformed wall is skipped entirely, so it adds no segment and no doorway
                // points to the later checks.
                if (horiz == vert || w.Length < 0.5f) { issues.Add(name + " must be axis aligned and at least 0.5 m long"); continue; }
                if (!Inside(w.A, hw, hd) || !Inside(w.B, hw, hd)) issues.Add(name + " leaves the tile");
                // Opening positions are distances along the wall from A, running from 0 to L.
                float L = w.Length;
                var opens = new List<WallOpening>(w.Openings);
                // A sorted copy is used so that neighbours in the list are neighbours on the wall.
                // The spec's own order stays untouched.
                opens.Sort((p, q) => p.Center.CompareTo(q.Center));
                foreach (var o in opens)
                {
                    // Every opening must stay at least PerimeterThickness from each end of the
                    // wall.
                    if (o.Center - o.Width / 2 < PerimeterThickness - Eps || o.Center + o.Width / 2 > L - PerimeterThickness + Eps)
                        issues.Add(string.Format("{0}: opening at {1} does not fit", name, o.Center));
                    if (o.Kind == OpeningKind.Door)
                    {
                        if (o.Width < MinWallGap - Eps) issues.Add(name + ": door narrower than 1.2 m");
                        // The window limits allow about ±0.11 m: a sill between 0.79 and 1.01 m
                        // and a head between 1.89 and 2.11 m.
                        if (Mathf.Abs(o.Top - 2.2f) > Eps || o.Bottom > Eps) issues.Add(name + ": door should be 0..2.2 m tall");
                    }
                    else if (o.Bottom < 0.79f || o.Bottom > 1.01f || o.Top < 1.89f || o.Top > 2.11f)
                        issues.Add(name + ": window sill/head should be about 0.9 m / 2.0 m");
                }
                // openings must not overlap each other and must keep 0.6 m of wall between them
                for (int i = 1; i < opens.Count; i++)
                {
                    var prev = opens[i - 1]; var cur = opens[i];
                    // This measures from the right edge of the previous opening to the left edge
                    // of the current one. For example, centre 2 with width 1.6 ends at 2.8; centre
                    // 4 with width 1.2 starts at 3.4; the gap is 0.6.
                    if (cur.Center - cur.Width / 2 - (prev.Center + prev.Width / 2) < MinWallGap / 2 - Eps)
                        issues.Add(name + ": openings overlap or leave under 0.6 m between them");
                }
                segs.Add(new Seg { Bounds = WallBox(w), Thickness = w.Thickness, Vertical = vert, Perimeter = false });
                foreach (var o in w.Openings) if (o.Kind == OpeningKind.Door)
                        doorPts.Add(w.A + (w.B - w.A) / L * o.Center);
            }
            // walls that do not meet at a corner leave 1.2 m of clear floor between them
            for (int i = 0; i < segs.Count; i++)
                for (int j = i + 1; j < segs.Count; j++)
                {
                    var a = segs[i]; var b = segs[j];
                    // Perimeter pairs are skipped because they always meet at the tile's corners.
                    if (a.Perimeter && b.Perimeter) continue;
                    float gap = Gap(a.Bounds, b.Bounds);
                    // Only perpendicular walls that touch count as a junction, as in a T or an L.
                    // Parallel walls that touch are still measured and will fail.
                    bool meet = gap < Eps && a.Vertical != b.Vertical;
                    if (meet) continue;
                    // Gap runs between centreline boxes, so half of each wall's thickness comes
                    // off. Walls 1.5 m apart, each 0.2 m thick, leave 1.3 m clear.
                    float clear = gap - (a.Thickness + b.Thickness) / 2f;
                    if (clear < MinWallGap - Eps)
                        issues.Add(string.Format("walls {0} and {1} leave {2:F2} m clear (need {3} m)",
                            SegName(segs, i), SegName(segs, j), clear, MinWallGap));
                }
            // doorways keep 2 m of open floor in front of them, so people can walk straight in
            foreach (var d in s.Doors)
            {
                // Only interior walls are tested, because the doorway itself lies on a perimeter
                // wall.
                var p = SlotPoint(s, d); var b = PointBox(p);
                foreach (var seg in segs)
                    if (!seg.Perimeter && Gap(b, seg.Bounds) < 2f - Eps)
                        issues.Add(string.Format("interior wall within 2 m of the {0} {1} doorway", d.Side, d.Offset));
            }
            // start room: the main entrance needs 3 m of open floor around it, so nothing blocks the way in
            if (isStart)
            {
                // The main entrance is taken as the midpoint of the south wall, (0, -hd). Both
                // interior walls and blocks are measured from that point.
                var client = PointBox(new Vector2(0, -hd));
                foreach (var seg in segs)
                    if (!seg.Perimeter && Gap(client, seg.Bounds) < 3f - Eps)
                        issues.Add("interior wall within 3 m of the main entrance");
                foreach (var b in s.Blocks)
                    if (Gap(client, RectBox(b)) < 3f - Eps)
                        issues.Add("block within 3 m of the main entrance");
            }
            // cover blocks: 0.4-1.0 m on a side, at least 1.5 m from every wall and doorway; blocks keep 0.5 m from each other
            for (int i = 0; i < s.Blocks.Count; i++)
            {
                var b = s.Blocks[i]; string name = string.Format("block {0} ({1},{2})", i, b.x, b.y);
                // A block is a Vector4: x and y give its centre, z its size along x and w its size
                // along y.
                if (b.z < 0.4f - Eps || b.z > 1f + Eps || b.w < 0.4f - Eps || b.w > 1f + Eps)
                    issues.Add(name + " must be 0.4..1.0 m");
                if (Mathf.Abs(b.x) + b.z / 2 > hw || Mathf.Abs(b.y) + b.w / 2 > hd) issues.Add(name + " leaves the tile");
                var bb = RectBox(b);
                foreach (var seg in segs)
                    if (Gap(bb, seg.Bounds) - seg.Thickness / 2 < 1.5f - Eps) issues.Add(name + " is within 1.5 m of a wall");
                foreach (var p in doorPts)
                    if (Gap(bb, PointBox(p)) < 1.5f - Eps) issues.Add(name + " is within 1.5 m of a doorway");
                for (int j = i + 1; j < s.Blocks.Count; j++)
                    if (Gap(bb, RectBox(s.Blocks[j])) < 0.5f) issues.Add(string.Format("{0} and block {1} are too close together", name, j));
            }

            // reachability: people arrive through any doorway, so each one has to get to every other.
            // A flood fill over a 10 cm grid of the floor's free area: blocks and wall runs are filled
            // in (so do not leave a doorway boxed in), and each doorway is eased half a metre inside.
            CheckReachability(s, issues);
            return issues;
        }

        /// <summary>
        /// Perimeter walls take indices 0 to 3, so "interior#4" names the first interior wall,
        /// which the wall's own messages call "wall 0".
        /// </summary>
        static string SegName(List<Seg> segs, int i) { return segs[i].Perimeter ? "perimeter" : "interior#" + i; }
        /// <summary>
        /// Eps lets points lying exactly on the tile edge count as inside despite float rounding.
        /// </summary>
        static bool Inside(Vector2 p, float hw, float hd) { return Mathf.Abs(p.x) <= hw + Eps && Mathf.Abs(p.y) <= hd + Eps; }

        /// <summary>
        /// Applies the same placement rules to fire exits and vents, with kind used only in the
        /// messages.
        /// </summary>
        static void CheckSlots(TileSpec s, List<Slot> slots, string kind, bool isStart, List<string> issues)
        {
            foreach (var sl in slots)
            {
                float seg = SideLength(s, sl.Side) / 2f;
                // A slot must be at least 1.5 m from each corner. On a 12 m wall that means
                // |Offset| ≤ 4.5.
                if (Mathf.Abs(sl.Offset) > seg - 1.5f + Eps) issues.Add(string.Format("{0} {1} {2} is within 1.5 m of a corner", kind, sl.Side, sl.Offset));
                foreach (var d in s.Doors)
                    if (d.Side == sl.Side && Mathf.Abs(sl.Offset - d.Offset) < 3.2f - Eps) issues.Add(string.Format("{0} {1} {2} is within 1.5 m of the doorway at {3}", kind, sl.Side, sl.Offset, d.Offset));
                // On a Start room the south wall holds the main entrance, so slots within 3 m of
                // its middle are flagged.
                if (isStart && sl.Side == Side.South && Mathf.Abs(sl.Offset) < 3f - Eps) issues.Add(kind + " on the South wall is within 3 m of the main entrance");
            }
        }

        /// <summary>
        /// Tests one floor sample point for CheckReachability. A point is blocked if it lies
        /// strictly inside a block, or on an interior wall away from any door opening.
        /// </summary>
        static bool Blocked(TileSpec s, float x, float z)
        {
            foreach (var b in s.Blocks)
                if (Mathf.Abs(x - b.x) < b.z / 2 && Mathf.Abs(z - b.y) < b.w / 2) return true;
            var p = new Vector2(x, z);
            foreach (var w in s.InteriorWalls)
            {
                float L = w.Length; if (L <= 0) continue;
                Vector2 dir = (w.B - w.A) / L;
                // u is the point's position along the wall's line and is not clamped. Only the
                // nearest-point calculation clamps it to the segment.
                float u = Vector2.Dot(p - w.A, dir);
                Vector2 near = w.A + dir * Mathf.Clamp(u, 0, L);
                // This is the distance to the nearest point on the segment, with 5 cm added to the
                // half-thickness. For example, on a 0.35 m wall from (-8,0) to (8,0), the point
                // (-5,0.1) is 0.1 m away, which is within 0.225 m.
                if (Vector2.Distance(p, near) > w.Thickness / 2f + 0.05f) continue;
                bool open = false;
                foreach (var o in w.Openings)
                    if (o.Kind == OpeningKind.Door && Mathf.Abs(u - o.Center) <= o.Width / 2) { open = true; break; }
                // An opening in one wall does not clear the point for the other walls, so the loop
                // keeps testing them.
                if (!open) return true;   // wall itself, or the closed part of it where there is no door
            }
            return false;
        }

        /// <summary>
        /// Does the flood fill described above Issues and appends reachability problems to issues.
        /// </summary>
        static void CheckReachability(TileSpec s, List<string> issues)
        {
            if (s.Doors.Count == 0) return;
            float hw = s.W / 2f, hd = s.D / 2f;
            float minX = -hw + PerimeterThickness, minZ = -hd + PerimeterThickness;
            // Samples start PerimeterThickness in from each edge. With a 0.1 m step, a 16 m side
            // gives about 155 samples.
            int nx = Mathf.FloorToInt((s.W - 0.6f) / SampleStep) + 1, nz = Mathf.FloorToInt((s.D - 0.6f) / SampleStep) + 1;
            var open = new bool[nx, nz];
            for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
                    open[i, j] = !Blocked(s, minX + i * SampleStep, minZ + j * SampleStep);
            var doors = new List<int>();
            foreach (var d in s.Doors)
            {
                var p = SlotPoint(s, d) + Inward(d.Side) * 0.5f;
                // The point is rounded to the nearest sample and clamped, so a doorway point that
                // falls off the grid still maps onto an edge cell.
                int i = Mathf.Clamp(Mathf.RoundToInt((p.x - minX) / SampleStep), 0, nx - 1);
                // A cell is stored as the single integer i * nz + j and decoded with / nz and %
                // nz.
                int j = Mathf.Clamp(Mathf.RoundToInt((p.y - minZ) / SampleStep), 0, nz - 1);
                if (!open[i, j]) issues.Add(string.Format("doorway {0} {1} is blocked on the inside", d.Side, d.Offset));
                else doors.Add(i * nz + j);
            }
            // If every doorway is blocked on the inside, those have already been reported and
            // there is nowhere to start the fill.
            if (doors.Count == 0) return;
            var seen = new bool[nx, nz];
            // The breadth-first fill starts from the first doorway that is not blocked. Every
            // other doorway must be reached from it.
            var queue = new Queue<int>(); seen[doors[0] / nz, doors[0] % nz] = true; queue.Enqueue(doors[0]);
            while (queue.Count > 0)
            {
                int k = queue.Dequeue(), i = k / nz, j = k % nz;
                TryVisit(i + 1, j, open, seen, queue, nx, nz); TryVisit(i - 1, j, open, seen, queue, nx, nz);
                TryVisit(i, j + 1, open, seen, queue, nx, nz); TryVisit(i, j - 1, open, seen, queue, nx, nz);
            }
            foreach (int d in doors)
                if (!seen[d / nz, d % nz]) issues.Add("a doorway cannot be reached from the other doorways on foot");
            // Any open cell the fill never reached counts as trapped, including cells that only an
            // unreached doorway could lead to.
            int trapped = 0;
            for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++) if (open[i, j] && !seen[i, j]) trapped++;
            if (trapped > 0) issues.Add(string.Format("{0} floor samples are sealed off from every doorway (enclosed room with no door)", trapped));
        }
        static void TryVisit(int i, int j, bool[,] open, bool[,] seen, Queue<int> queue, int nx, int nz)
        {
            // Cells are marked seen when queued rather than when dequeued, so each cell enters the
            // queue at most once.
            if (i < 0 || j < 0 || i >= nx || j >= nz || !open[i, j] || seen[i, j]) return;
            seen[i, j] = true; queue.Enqueue(i * nz + j);
        }

        // --- architectural detail pass: arch walls, cut-out windows, floor holes and angled walls ---

        static List<TileSpec> DetailPassRooms()
        {
            // Each local spec is built and then appended to L, in the order the rooms are
            // returned.
            var L = new List<TileSpec>();

            // angled walls are plain InteriorWall segments, corner-to-corner
            float Ax(float z) { return -6.3f + (z + 7f) / 7f; }
            // Ax and Bx give the x position at depth z of the two angled walls below. Ax runs from
            // -6.3 at z = -7 to -4.3 at z = 7, and Bx runs from -3.7 to -1.7.
            float Bx(float z) { return -3.7f + (z + 7f) / 7f; }
            // Each angled wall spans 2 m across and 14 m deep, so its length is √(4 + 196) = √200.
            // Along(3) is 10/14 × 14.14 ≈ 10.1 m from the wall's start.
            float Along(float z) { return (z + 7f) / 14f * Mathf.Sqrt(200f); }   // position along an angled wall

            WallOpening ArchDoor(float c, float w) { return new WallOpening { Kind = OpeningKind.Door, Center = c, Width = w, Bottom = 0f, Top = 3f, Arch = true }; }

            WallOpening ArchWin(float c, float w) { return new WallOpening { Kind = OpeningKind.Window, Center = c, Bottom = 1f, Top = 2.6f, Width = w, Arch = true }; }

            var arch = Room("ArchRow", 16, 12, TileRole.Main, 0.9f, 2, true, TileRepeatMode.Allow).Tag("lounge");
            arch.Doors.AddRange(new[] { S(-4), S(4), N(-2), E(-3), W(3) });
            var archDivider = new InteriorWall(-8, 0, 8, 0) { Thickness = 0.35f };   // north room split off by the arch wall
            // The loop gives c = -5, 0 and 5, so the centres fall at 3, 8 and 13 along the 16 m
            // wall, which is x = -5, 0 and 5. Eps keeps the last step in despite float error.
            for (float c = -5; c <= 5 + Eps; c += 5) archDivider.Openings.Add(new WallOpening { Kind = OpeningKind.Door, Center = c + 8, Width = 2.6f, Bottom = 0f, Top = DoorW, Arch = true });
            arch.InteriorWalls.Add(archDivider);
            arch.Vents.Add(N(5));
            L.Add(arch);

            var win = Room("WindowCutRoom", 14, 12, TileRole.Main, 0.9f, 2, true, TileRepeatMode.Allow).Tag("lounge");
            win.Doors.AddRange(new[] { W(0), S(-3), N(4), E(-2) });
            var northWall = VW(2f, -6f, 6f, new[] { Dr(-4, 1.6f) });
            // The thickness is overridden after the wall is built, so this wall is as thick as the
            // room's outer walls.
            northWall.Thickness = PerimeterThickness;
            northWall.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = 7.2f, Width = 3.8f, Bottom = 1.1f, Top = 2.7f, Flat = true });
            win.InteriorWalls.Add(northWall);
            win.Vents.Add(S(4));
            L.Add(win);

            var sunken = Room("SunkenCourt", 16, 14, TileRole.Main, 0.9f, 2, true, TileRepeatMode.Allow)
                .Tag("lounge");
            sunken.Doors.AddRange(new[] { S(-4), N(-2), E(-1), W(0) });
            sunken.Holes.Add(new FloorHole(-3, -1, 4, 4, 0.35f) { Dry = true });
            // One block is placed at each of the four corners given by the pairs of x and z
            // values.
            foreach (var c in new[] { (-5.4f, ClipDepth), (BrickGateX, ClipDepth), (-5.4f, -3.4f), (BrickGateX, -3.4f) }) sunken.Blocks.Add(Pil(c.Item1, c.Item2, 0.5f));
            sunken.InteriorWalls.Add(HW(2.5f, 1.5f, 8, new[] { Dr(5, ClipDepth) }));
            sunken.InteriorWalls.Add(VW(1.5f, 2.5f, 7, new[] { Wn(5, 1.6f) }));
            // Both endpoints sit 1/30 m inside the 16 x 14 tile's west and north edges.
            sunken.InteriorWalls.Add(new InteriorWall(-7.9666667f, 4.5f, -5f, 6.9666667f) { Thickness = 0.15f, Chamfer = true });   // NW angled pony wall
            // This wall mirrors the one above through the centre, shifted 0.5 m south.
            sunken.InteriorWalls.Add(new InteriorWall(7.9666667f, -4f, 5f, -6.9666667f) { Thickness = 0.15f, Chamfer = true });   // SE angled pony wall
            sunken.Vents.Add(S(2));
            L.Add(sunken);

            var skewed = Room("SkewedRoom", 16, 14, TileRole.Main, 0.9f, 2, true, TileRepeatMode.Allow).Tag("lounge", PlannedTag);
            skewed.Doors.AddRange(new[] { S(-5), N(-3), E(-1), W(3) });
            // Builds each wall at perimeter thickness and turns each tuple into an arched door or
            // an arched window. The wall is returned so the caller can add more openings, as
            // northStretch does.
            InteriorWall Add(float x0, float z0, float x1, float z1, params (float center, float width, bool window)[] openings)
            {
                var wall = new InteriorWall(x0, z0, x1, z1) { Thickness = PerimeterThickness };
                foreach (var (center, width, window) in openings)
                    wall.Openings.Add(window ? ArchWin(center, width) : ArchDoor(center, width));
                skewed.InteriorWalls.Add(wall);
                return wall;
            }
            // Each of the two angled walls has one arched door, placed by converting a depth z
            // into a distance along the wall with Along.
            Add(-6.3f, -7f, -4.3f, 7f, (Along(3f), 2.4f, false));
            Add(-3.7f, -7f, -1.7f, 7f, (Along(-1f), 2.4f, false));
            // Ax(4.3) ≈ -4.69, so this wall runs from the west edge and stops on the first angled
            // wall.
            Add(-8, 4.3f, Ax(4.3f), 4.3f, (1.6f, 1.5f, false));
            Add(-8, 1.7f, Ax(1.7f), 1.7f, (ClipDepth, 1.5f, false));
            // Bx(0.2) ≈ -2.67, so these east-running walls start on the second angled wall.
            Add(Bx(0.2f), 0.2f, 8, 0.2f, (2.6f, 1.6f, false), (8.2f, 1.6f, false));
            Add(Bx(-2.2f), -2.2f, 8, -2.2f, (2.4f, 1.6f, false), (8.6f, 1.6f, false));
            Add(3, 0.2f, 3, 7, (3.6f, ClipDepth, false));
            var northStretch = Add(2, -7f, 3.5f, -2.2f);
            // The window is centred by the wall's own length, because the wall runs diagonally
            // from (2,-7) to (3.5,-2.2).
            northStretch.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = northStretch.Length / 2f, Width = 1.6f, Bottom = 1f, Top = 2.4f, Flat = true });
            skewed.InteriorWalls.Add(new InteriorWall(4.5f, 6.9666667f, 7.9666667f, 4f) { Thickness = 0.15f, Chamfer = true });
            skewed.Vents.Add(S(5));
            L.Add(skewed);

            var hall = Room("TiltedHall", 10, 20, TileRole.Main, PowerlineWeight, 2, true, TileRepeatMode.Allow).Tag("lounge");
            hall.Doors.AddRange(new[] { S(0), N(2), E(-5), W(2) });
            hall.InteriorWalls.Add(new InteriorWall(-5, -6, 0.5f, -3.5f) { Thickness = PerimeterThickness });
            hall.InteriorWalls.Add(new InteriorWall(5, 0, -0.5f, 2.5f) { Thickness = PerimeterThickness });
            hall.InteriorWalls.Add(new InteriorWall(-5, 5.5f, -1, 7) { Thickness = 0.25f });
            hall.Vents.Add(E(6));
            L.Add(hall);

            var staggered = Room("StaggeredRoom", 16, 12, TileRole.Main, 0.9f, 2, true, TileRepeatMode.Allow).Tag("lounge");
            staggered.Doors.AddRange(new[] { S(-3), S(4), E(0), W(-2) });
            foreach (var (cx, width, height) in new[] { (-9f, 6f, 3f), (-2.75f, 6.5f, 1.5f), (3.75f, 6.5f, L0DLowCeiling), (9.5f, 5f, 2.1f) })
                staggered.Blocks.Add(new Vector4(cx / 1.5f, (9f - height / 2) / 1.5f, width, height));
            staggered.Vents.Add(E(3));
            L.Add(staggered);

            // Main | Goal puts this room in both roles, so the goal rules in Issues apply to it.
            var cloister = Room("Cloister", 18, 14, TileRole.Main | TileRole.Goal, PowerlineWeight, 3, true, TileRepeatMode.Allow).Tag("lounge", "large");
            cloister.Doors.AddRange(new[] { S(6), N(-6), E(-4.5f), W(1) });
            cloister.InteriorWalls.Add(new InteriorWall(-3.5f, 3, 3.5f, 3) { Thickness = PerimeterThickness }.With(ArchDoor(2, 1.6f)).With(ArchWin(5.2f, 1.6f)));
            cloister.InteriorWalls.Add(new InteriorWall(-3.5f, -3, 3.5f, -3) { Thickness = PerimeterThickness }.With(ArchDoor(4.5f, 1.8f)));
            cloister.InteriorWalls.Add(new InteriorWall(3.5f, -3, 3.5f, 3) { Thickness = PerimeterThickness }.With(ArchWin(2.5f, 1.6f)));
            cloister.InteriorWalls.Add(new InteriorWall(-3.5f, -3, -3.5f, 3) { Thickness = PerimeterThickness }.With(ArchWin(3, 2f)));
            foreach (var c in new[] { (-6.25f, 5f), (6.25f, 5f), (-6.25f, -5f), (6.25f, -5f) }) cloister.Blocks.Add(Pil(c.Item1, c.Item2, 0.6f));
            cloister.Vents.Add(N(4));
            L.Add(cloister);

            return L;
        }

        // Filler borrowed from the office and home layouts: every third plain room (no special look,
        // drop, floor hole or main entrance, and none of the skipped tags) is renamed, retagged, given
        // the default height and unpainted walls, and kept from repeating immediately.
        static List<TileSpec> BorrowedRooms()
        {
            var list = new List<TileSpec>();
            var keep = new[] { "hall", "large", "small", "lounge", "sparse", "dividerroom" };
            var skip = new[] { "authored", "async", "speakerroom", "stairs", "ramp", "balcony", "tall", "fireroom", "pitroom", "platformroom", "checkin", "fixeddoors", "anomaly", "rohnerarch", "christmas", "homeentrance", "poolentrance", "hidden", "sunken", "homeset" };

            // Candidates are specs with no Look, no Drop, no holes, no main entrance, no skipped
            // tag, and neither the Start nor the Cap role. Of these, the 1st, 4th, 7th and so on
            // are taken.
            void Take(IEnumerable<TileSpec> source, string prefix)
            {
                // The counter restarts with each call to Take, so each source is counted on its
                // own.
                int seen = 0;
                foreach (var s in source)
                {
                    if (s.Look != null || s.Drop > 0f || s.Holes.Count > 0 || s.MainEntrance) continue;
                    bool skipped = false;
                    foreach (var t in skip) if (s.Tags.Contains(t)) skipped = true;
                    if (skipped || (s.Role & (TileRole.Start | TileRole.Cap)) != 0) continue;
                    // The counter rises before the name test, so an excluded "Cubes" or
                    // "CubicleFarm" still uses up a turn. If the first candidate is Cubes, the
                    // next two are also dropped.
                    if (seen++ % 3 != 0 || s.Name == "Cubes" || s.Name == "CubicleFarm") continue;
                    var tags = new List<string>(s.Tags);
                    // The spec is edited in place rather than copied. Only tags from keep survive,
                    // and "borrowed" is then added.
                    s.Tags.Clear();
                    foreach (var t in tags) if (System.Array.IndexOf(keep, t) >= 0) s.Tags.Add(t);
                    s.Tag("borrowed");
                    // For example, an office room named "Lobby" becomes "BorrowedOFFLobby".
                    s.Name = "Borrowed" + prefix + s.Name;
                    s.Height = 0f;
                    foreach (var w in s.InteriorWalls) w.MaterialKey = null;
                    s.MainWeight = s.BranchWeight = PowerlineWeight;
                    s.Repeat = TileRepeatMode.DisallowImmediate;
                    list.Add(s);
                }
            }

            Take(OfficeFloor(), "OFF");
            Take(MoreOfficeRooms(), "OFF");
            Take(HomeLayouts.Specs(), "HOME");
            return list;
        }

        /// <summary>
        /// Sets the height and thickness (0.15 m by default) on the given wall and returns the same
        /// instance, so it can be used inline.
        /// </summary>
        static InteriorWall Half(InteriorWall w, float h, float th = 0.15f)
        {
            w.Height = h;
            w.Thickness = th;
            return w;
        }
    }
}
