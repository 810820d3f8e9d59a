/*
 * Builds the tile specifications for each biome and checks them before they are handed out:
 * footprint, doorways, fire exit and vent slots, interior walls with openings, and pillar blocks.
 * Specs picks a base room set by biome Id and appends shared special rooms. For some biomes it
 * then adds extra doorways (AddConnections) and cuts back interior walls that run into a doorway
 * (ClipWallsAtDoorways). ValidateSet and Validate only log warnings, never throw, and Validate
 * ends with a flood fill over a 0.1 m floor grid to test that doorways connect. Clipping runs
 * after connections are added and before validation, so new doorways also clear walls, and the
 * checks see the trimmed walls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Fixed-footprint tiles for each biome.
    /// Coordinates: X = East, Z = North, origin at the tile centre; Slot.Offset is the wall
    /// centreline (X for North/South walls, Z for East/West walls).
    /// </summary>
    internal static class LayoutLibrary
    {
        /// <summary>
        /// ClipBand is how far across the approach a wall pointing into a doorway may sit from the
        /// doorway's offset and still be cut back. ClipDepth is the clear depth kept in front of
        /// the doorway, measured inward from its outer wall line.
        /// </summary>
        private const float ClipBand = 2.10f;
        private const float ClipDepth = 1.40f;
        /// <summary>
        /// PowerlineWeight (0.8) is used as a plain number: as a spawn weight for several rooms and
        /// for the borrowed set, and as the pillar size in the gallery and four-way rooms. Eps is
        /// the tolerance for coordinate comparisons.
        /// </summary>
        private const float PowerlineWeight = 0.8f;
        private const float Eps = 0.01f;

        /// <summary>
        /// DoorW is used as the head height of the arched openings in the arch row.
        /// PerimeterThickness is the outer wall thickness in validation and the end margin every
        /// opening must keep, and is also reused as a thickness and weight value. MinWallGap is the
        /// required clear width between wall faces. SampleStep is the spacing of the reachability
        /// grid.
        /// </summary>
        private const float DoorW = 3.4f;
        private const float PerimeterThickness = 0.3f;
        private const float MinWallGap = 1.2f;
        private const float SampleStep = 0.1f;

        /// <summary>Cut any interior wall that would sit in a doorway back to the doorway's back
        /// edge. Walls that would be clipped down to almost nothing are removed.</summary>
        private static void ClipWallsAtDoorways(TileSpec s)
        {
            // hw and hd are half the footprint, so the outer walls lie at x = ±hw and z = ±hd.
            float hw = s.W / 2f, hd = s.D / 2f;
            foreach (Slot d in s.Doors)
            {
                // A North or South doorway is approached along Z, so only walls with constant X
                // can run straight into it. For East or West doorways the roles of X and Z swap.
                bool vertical = d.Side == Side.North || d.Side == Side.South;
                // edge is the coordinate of the doorway's own outer wall on the approach axis: +hd
                // for North, −hd for South, +hw for East, −hw for West.
                float edge = d.Side == Side.North ? hd : d.Side == Side.South ? -hd
                           : d.Side == Side.East ? hw : -hw;
                // North and East walls sit on the positive side, so moving into the room lowers
                // the coordinate there. Multiplying by inward turns "distance from edge" into a
                // positive depth.
                float inward = (d.Side == Side.North || d.Side == Side.East) ? -1f : 1f;
                // Walls are walked from the end so that RemoveAt does not skip the wall after a
                // removed one.
                for (int i = s.InteriorWalls.Count - 1; i >= 0; i--)
                {
                    InteriorWall w = s.InteriorWalls[i];
                    if (w.Chamfer) continue; // angled shapes are authored, not a grid sliver
                    // Both ends' cross-axis coordinates must match within Eps, so the wall runs
                    // along the approach, and must lie within ClipBand of the doorway offset.
                    // Otherwise the wall is left alone. Example: a North doorway at offset 1 and a
                    // wall at x 2 give |2 − 1| = 1 ≤ 2.1, so the wall is considered.
                    float wOff = vertical ? w.A.x : w.A.y;
                    float otherA = vertical ? w.B.x : w.B.y;
                    if (Mathf.Abs(wOff - otherA) > Eps || Mathf.Abs(wOff - d.Offset) > ClipBand) continue;

                    // lo and hi are the wall ends on the approach axis, and aFront and bFront are
                    // their depths into the room. Example: a 10 m deep tile (hd 5), a North
                    // doorway and a wall from z 0 to z 5 give edge 5 and inward −1, so aFront 5
                    // and bFront 0.
                    float lo = vertical ? w.A.y : w.A.x, hi = vertical ? w.B.y : w.B.x;
                    float aFront = (lo - edge) * inward, bFront = (hi - edge) * inward;
                    if (Mathf.Min(aFront, bFront) >= ClipDepth) continue; // already clear
                    // A wall whose deeper end is no more than 1.7 m into the room lies wholly in
                    // the doorway's approach. It is deleted instead of shortened.
                    if (Mathf.Max(aFront, bFront) <= 1.7f) { s.InteriorWalls.RemoveAt(i); Plugin.Log.LogInfo("[Layout] " + s.Name + ": a wall wholly inside a doorway's way removed."); continue; }

                    // cut is the coordinate ClipDepth inside the doorway's wall. The end with the
                    // smaller depth moves to it. In the example, cut = 5 − 1.4 = 3.6, and bFront 0
                    // < aFront 5, so B moves from z 5 to z 3.6.
                    float cut = edge + inward * ClipDepth;
                    bool nearAtEdge = aFront < bFront;
                    // oldLen is read before the end moves, so trimmed becomes the length removed:
                    // 1.4 m in the example.
                    float oldLen = w.Length;
                    if (vertical)
                    {
                        if (nearAtEdge) w.A = new Vector2(w.A.x, cut); else w.B = new Vector2(w.B.x, cut);
                    }
                    else
                    {
                        if (nearAtEdge) w.A = new Vector2(cut, w.A.y); else w.B = new Vector2(cut, w.B.y);
                    }
                    float trimmed = oldLen - w.Length;
                    // Opening centres are distances from A, so they only shift when A is the end
                    // that moved. Any opening that then comes within PerimeterThickness of either
                    // end of the shorter wall is dropped. The backward walk keeps RemoveAt from
                    // skipping entries, and each kept opening is stored back into its list slot.
                    for (int o = w.Openings.Count - 1; o >= 0; o--)
                    {
                        WallOpening op = w.Openings[o];
                        if (nearAtEdge) op.Center -= trimmed; // openings keep their world position
                        if (op.Center - op.Width / 2f < PerimeterThickness || op.Center + op.Width / 2f > w.Length - PerimeterThickness)
                            w.Openings.RemoveAt(o);
                        else
                            w.Openings[o] = op;
                    }
                    Plugin.Log.LogInfo($"[Layout] {s.Name}: an interior wall ran into its {d.Side} doorway; cut back {trimmed:0.0} m so the doorway is clear.");
                }
            }
        }

        /// <summary>
        /// Six more rooms for the L0 and L0D sets. Each is made by Room, then given Doors, one fire
        /// exit and one vent slot, and optional pillar Blocks or InteriorWalls. Specs enlarges them
        /// later with the rest of the base set.
        /// </summary>
        private static List<TileSpec> MoreLevelZeroRooms()
        {
            var list = new List<TileSpec>();

            // Room takes the name, width along X, depth along Z, role, spawn weight, minimum
            // scrap, hazards flag and repeat mode. Tag adds tags and returns the same spec, so the
            // call chains.
            TileSpec colonnade = Room("Colonnade", 20, 12, TileRole.Main, 1.2f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            colonnade.Doors.AddRange(new[] { W(0), E(0), N(-5), S(5) });
            // Eight 0.6 m pillars in two rows at z ±2.5, with four columns at x −6, −2, 2 and 6.
            foreach (float cx in new[] { -6f, -2f, 2f, 6f })
            {
                colonnade.Blocks.Add(Pil(cx, 2.5f, 0.6f));
                colonnade.Blocks.Add(Pil(cx, -2.5f, 0.6f));
            }
            colonnade.FireExits.Add(N(5));
            colonnade.Vents.Add(S(-5));
            list.Add(colonnade);

            TileSpec split = Room("SplitRoom", 16, 12, TileRole.Main, 1.2f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            split.Doors.AddRange(new[] { S(-5), N(5), W(-4) });
            // VW(0, −6, 1.5) runs along x 0 from z −6 to z 1.5. HW(−1.5, −8, −4) runs along z −1.5
            // from the West wall at x −8 to x −4, leaving a gap to the vertical wall.
            split.InteriorWalls.Add(VW(0f, -6, 1.5f));
            split.InteriorWalls.Add(HW(-1.5f, -8f, -4f));
            split.FireExits.Add(E(4));
            split.Vents.Add(E(-4));
            list.Add(split);

            TileSpec wideHall = Room("WideHall", 8, 24, TileRole.Main, 1.5f, 1, true, DunGen.TileRepeatMode.Allow).Tag("hall");
            wideHall.Doors.AddRange(new[] { N(0), S(0), E(-6), W(6) });
            wideHall.FireExits.Add(W(-6));
            wideHall.Vents.Add(E(6));
            list.Add(wideHall);

            // Main | Goal with DisallowImmediate meets the rule in Validate that goal rooms must
            // not repeat back to back.
            TileSpec four = Room("FourCells", 16, 16, TileRole.Main | TileRole.Goal, 1f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("lounge");
            four.Doors.AddRange(new[] { N(-4), S(4), E(-4), W(4) });
            // Two full-length walls cross at the centre, each with two 2 m doorways. Dr positions
            // are tile coordinates: VW(0, −8, 8) starts at z −8, so Dr(−4) becomes an opening 4 m
            // from A and Dr(4) one 12 m from A.
            four.InteriorWalls.Add(VW(0, -8, 8, Dr(-4, 2f), Dr(4, 2f)));
            four.InteriorWalls.Add(HW(0, -8, 8, Dr(-4, 2f), Dr(4, 2f)));
            four.FireExits.Add(N(4));
            four.Vents.Add(S(-4));
            list.Add(four);

            TileSpec gallery = Room("LongGallery", 28, 8, TileRole.Main, 1f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            gallery.Doors.AddRange(new[] { W(0), E(0), N(-8), S(8) });
            // Three 0.8 m pillars down the gallery's centre line at x −8, 0 and 8.
            foreach (float bx in new[] { -8f, 0f, 8f }) gallery.Blocks.Add(Pil(bx, 0, PowerlineWeight));
            gallery.FireExits.Add(N(8));
            gallery.Vents.Add(S(-8));
            list.Add(gallery);

            TileSpec bay = Room("BayRoom", 14, 14, TileRole.Main, 1f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            bay.Doors.AddRange(new[] { S(0), W(-3), E(-3) });
            // The two walls along z 3 stop at x ±2.5, leaving a 5 m opening in the middle, with a
            // 0.7 m pillar in front of it at z −2.
            bay.InteriorWalls.Add(HW(3, -7f, -2.5f));
            bay.InteriorWalls.Add(HW(3, 2.5f, 7f));
            bay.Blocks.Add(Pil(0, -2, 0.7f));
            bay.FireExits.Add(N(0));
            bay.Vents.Add(S(-4.5f));
            list.Add(bay);

            return list;
        }

        /// <summary>A room that isn't a rectangle: a notched 12 x 10 block with a wedge wall.</summary>
        private static TileSpec RohnerRoom()
        {
            // A 12 × 10 room with four doorways on four sides and three interior walls that form
            // the notch. Unlike most rooms it takes no tags.
            TileSpec s = Room("RohnerRoom", 12, 10, TileRole.Main, 1.8f, 2, true, DunGen.TileRepeatMode.Allow);
            s.Doors.AddRange(new[] { S(-3), N(-3.5f), E(-2), W(2.5f) });

            // The wall starts at z −5, so Dr(−1.8, 1.5) becomes a 1.5 m doorway 3.2 m from A.
            s.InteriorWalls.Add(VW(-1.5f, -5, 1.5f, Dr(-1.8f, 1.5f)));
            s.InteriorWalls.Add(HW(1.5f, -1.5f, 1.2f));
            s.InteriorWalls.Add(VW(3.2f, 2.6f, 5f));
            // Every opening on this room's walls gets Flat set, and each changed opening is
            // written back into its list slot so the list holds the change.
            foreach (InteriorWall w in s.InteriorWalls)
                for (int i = 0; i < w.Openings.Count; i++)
                {
                    WallOpening op = w.Openings[i];
                    op.Flat = true;
                    w.Openings[i] = op;
                }
            return s;
        }

        /// <summary>
        /// Four rooms with arched or tall openings and thick pillars, added to both L0 sets.
        /// </summary>
        private static List<TileSpec> PhotoRooms()
        {
            var list = new List<TileSpec>();

            // A run of identical arched openings: doorways at the given percentages, arched windows elsewhere.
            TileSpec arcade = Room("ArcadeHall", 8, 20, TileRole.Main, 1.2f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            arcade.Doors.AddRange(new[] { N(-1.5f), S(2.5f), W(-4), E(4) });
            // The wall runs from z −10 to 10, 20 m long. ArcadeWall turns 25 % into slot index 3,
            // which becomes a doorway, and fills the remaining slots with windows.
            arcade.InteriorWalls.Add(ArcadeWall(VW(1, -10, 10), 25f, 70f));
            arcade.FireExits.Add(W(4));
            arcade.Vents.Add(E(-4));
            list.Add(arcade);

            TileSpec bendRoom = Room("ArchBendRoom", 14, 12, TileRole.Main | TileRole.Goal, 1f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("lounge");
            bendRoom.Doors.AddRange(new[] { S(2), E(-2), N(1), W(2) });
            // These two short diagonal walls are given by explicit end points and marked Chamfer,
            // so ClipWallsAtDoorways never trims them.
            bendRoom.InteriorWalls.Add(new InteriorWall(3, 5.9666667f, 6.9666667f, 2.5f) { Thickness = 0.15f, Chamfer = true });
            bendRoom.InteriorWalls.Add(new InteriorWall(-3.5f, -5.9666667f, -6.9666667f, -3f) { Thickness = 0.15f, Chamfer = true });
            // VW puts A at the lower end, z −1.5, so the openings below are metres from there on a
            // 7.5 m wall: arched windows centred at 1.6 and 6.1 m, and an arched doorway at 3.85 m
            // between them.
            InteriorWall winWall = VW(-3, -1.5f, 6);
            winWall.Thickness = PerimeterThickness;
            foreach (float wc in new[] { 1.6f, 6.1f })
                winWall.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = wc, Width = 2.2f, Bottom = 1.1f, Top = 3.3f, Arch = true });
            winWall.Openings.Add(new WallOpening { Kind = OpeningKind.Door, Center = 3.85f, Width = 2.4f, Bottom = 0f, Top = 3.4f, Arch = true });
            bendRoom.InteriorWalls.Add(winWall);
            bendRoom.Blocks.Add(Pil(2.5f, -1.5f, 0.9f));
            bendRoom.FireExits.Add(W(4.5f));
            bendRoom.Vents.Add(S(5));
            list.Add(bendRoom);

            TileSpec windowRoom = Room("ArchWindowRoom", 14, 12, TileRole.Main, 1.1f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge", "radiator");
            windowRoom.Doors.AddRange(new[] { W(-3), E(0), N(4) });
            // The wall runs from z −6 to 3. The arched window 6 m from A sits at z 0, 3.2 m wide
            // with sill 1.25 and head 3.6.
            InteriorWall deskWall = VW(-2f, -6, 3);
            deskWall.Thickness = 0.25f;
            deskWall.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = 6f, Width = 3.2f, Bottom = 1.25f, Top = 3.6f, Arch = true });
            windowRoom.InteriorWalls.Add(deskWall);
            windowRoom.FireExits.Add(N(-4));
            windowRoom.Vents.Add(S(4));
            list.Add(windowRoom);

            TileSpec pillars = Room("ThickPillars", 16, 16, TileRole.Main, 1.1f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            pillars.Doors.AddRange(new[] { N(-4), S(4), E(2), W(-2) });
            // Blocks are Vector4 values (centre x, centre z, size x, size z), as RectBox reads
            // them. These are five 1.6 m square pillars: four on a ±4 grid and one at (0, 1).
            foreach ((float, float) p in new[] { (-4f, -4f), (4f, -4f), (-4f, 4f), (4f, 4f), (0f, 1f) })
                pillars.Blocks.Add(new Vector4(p.Item1, p.Item2, 1.6f, 1.6f));
            pillars.InteriorWalls.Add(HW(-1f, -8f, -6f));
            pillars.InteriorWalls.Add(VW(2f, 5, 8));
            pillars.FireExits.Add(N(4));
            pillars.Vents.Add(S(-4));
            list.Add(pillars);

            return list;
        }

        /// <summary>Fills a wall with evenly spaced arched openings: doorways at the given
        /// percentages of its length, arched windows at every other spot.</summary>
        private static InteriorWall ArcadeWall(InteriorWall w, params float[] doorPcts)
        {
            // Any thickness and openings already on the wall are replaced.
            w.Thickness = PerimeterThickness;
            w.Openings.Clear();
            // arcadeD is the spacing between opening centres along the wall.
            const float arcadeD = 1.8666667f;
            float len = w.Length;
            var doorAt = new List<int>();
            // Each percentage becomes a slot index: round(len × pct / 100 / arcadeD). For the 20 m
            // arcade wall, 25 % gives round(2.68) = 3. A percentage that rounds past the last slot
            // adds no doorway.
            foreach (float p in doorPcts) doorAt.Add(Mathf.RoundToInt(len * p / 100f / arcadeD));
            int k = 0;
            // Slots start 1.1333 m from A and continue while the centre stays below len − 0.9333.
            // For a 20 m wall that is k 0 to 9, ten openings. Slot 3, near 6.73 m, is a 2.4 m
            // arched doorway. The others are 2 m arched windows from 1.25 m to 3.5 m.
            for (float c = 1.1333333f; c < len - 0.93333334f; c += arcadeD, k++)
                w.Openings.Add(doorAt.Contains(k)
                    ? new WallOpening { Kind = OpeningKind.Door, Center = c, Width = 2.4f, Bottom = 0f, Top = 3.5f, Arch = true }
                    : new WallOpening { Kind = OpeningKind.Window, Center = c, Width = 2f, Bottom = 1.25f, Top = 3.5f, Arch = true });
            return w;
        }

        /// <summary>A second, tall-walled room above a Main tile, reached from a lower storey.</summary>
        private static TileSpec Overlook(BiomeDef biome)
        {
            // A two-level tile: Doors are the upper-level doorways and LowerDoors the lower ones.
            TileSpec s = Room("Overlook", 22, 26, TileRole.Main, 0.7f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("balcony", "parapet", "large");
            // BranchWeight is lowered to PerimeterThickness (0.3) after Room set it equal to the
            // main weight.
            s.BranchWeight = PerimeterThickness;
            // A positive Drop makes Specs skip AddConnections, ClipWallsAtDoorways and Validate
            // for this tile.
            s.Drop = 4.4f;
            // Height comes from KeepTotalHeight, 2 × ceiling − 4.4. A 5 m ceiling, for example,
            // gives 5.6.
            s.Height = KeepTotalHeight(biome);
            s.Doors.Add(N(-5));
            s.LowerDoors.AddRange(new[] { S(4), E(-6), W(-4) });
            // Four low walls, 1.7 m high and 0.12 m thick, given by explicit end points.
            foreach ((float, float, float, float) seg in new[] { (-3f, -8f, -3f, -3f), (3f, -2f, 8f, -2f), (5f, 1f, 5f, 5f), (-1f, 2f, 2f, 2f) })
                s.InteriorWalls.Add(new InteriorWall(seg.Item1, seg.Item2, seg.Item3, seg.Item4)
                {
                    Height = 1.70f, Thickness = 0.12f
                });
            // Hazards is cleared here although Room was called with hazards on.
            s.Hazards = false;
            return s;
        }

        /// <summary>Total height of a two-storey tile.</summary>
        private static float KeepTotalHeight(BiomeDef biome) => 2f * biome.CeilingHeight - 4.4f;

        /// <summary>
        /// The same two-level pattern as the overlook, with one upper doorway at N 5, three lower
        /// doorways and no interior walls.
        /// </summary>
        private static TileSpec BalconyHall(BiomeDef biome)
        {
            TileSpec s = Room("BalconyHall", 24, 27, TileRole.Main, PowerlineWeight, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("balcony", "large");
            s.BranchWeight = 0.3f;
            s.Drop = 4.4f;
            s.Height = KeepTotalHeight(biome);
            s.Doors.Add(N(5));
            s.LowerDoors.AddRange(new[] { S(0), E(-4), W(-6) });
            s.Hazards = false;
            return s;
        }

        private static TileSpec ChasmSpec(BiomeDef biome)
        {
            // A Cap tile with four doorways, zero main weight and zero connection chance. Specs
            // adds it after the Enlarge pass, so it keeps its 32 × 32 footprint.
            TileSpec s = Room("Chasm", 32, 32, TileRole.Cap, 3f, 1, false, DunGen.TileRepeatMode.Disallow).Tag("chasm", "authored", "fixeddoors", "large");
            s.MainWeight = 0f;
            s.ConnectionChance = 0f;
            s.Doors.AddRange(new[] { N(0), S(0), E(0), W(0) });
            return s;
        }

        private static TileSpec L0BalconyHall(BiomeDef biome)
        {
            // The angled balcony variant adds a lower North doorway at offset 1, the same side and
            // offset as its single upper doorway.
            TileSpec s = Room("AngledBalconyHall", 20, 24, TileRole.Main, 2f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("balcony", "l0balcony", "large");
            s.BranchWeight = 0.6f;
            s.Drop = 4.4f;
            s.Height = KeepTotalHeight(biome);
            s.Doors.Add(N(1));
            s.LowerDoors.AddRange(new[] { S(-1), E(-7), W(-5.5f), N(1) });
            s.Hazards = false;
            return s;
        }

        private static TileSpec AsyncOutpostSpec()
        {
            // Local builders for the outpost's openings: windows with sill 1.7 and head 3.5,
            // doorways from 0 to 3.3, all Flat. Center is the distance from the wall's A end.
            WallOpening Win(float d, float w) => new WallOpening { Kind = OpeningKind.Window, Center = d, Width = w, Bottom = 1.7f, Top = 3.5f, Flat = true };
            WallOpening Door(float f, float w) => new WallOpening { Kind = OpeningKind.Door, Center = f, Width = w, Bottom = 0f, Top = 3.30f, Flat = true };
            // Within this method this local function hides the class's Concrete() room-set method.
            // It makes a 0.35 m thick wall with the given material key and adds each opening
            // through With.
            InteriorWall Concrete(float ax, float az, float bx, float bz, WallOpening[] holes)
            {
                var wall = new InteriorWall(ax, az, bx, bz) { Thickness = 0.35f, MaterialKey = "async_concrete" };
                foreach (WallOpening o in holes) wall.With(o);
                return wall;
            }

            // Weight 0 and the "async" tag keep this tile out of AddConnections and out of the
            // borrowed set.
            TileSpec s = Room("AsyncOutpost", 32, 32, TileRole.Main, 0f, 3, false, DunGen.TileRepeatMode.Disallow).Tag("async", "large");
            s.Doors.AddRange(new[] { S(0), N(0), E(-9), W(9) });

            // r is the half-width in X and c the half-depth in Z of an 18 × 14 walled ring centred
            // in the tile.
            float r = 9f, c = 7f;
            // South wall: 5 m windows centred 3.5 m from each end, and a doorway at r = 9 m, which
            // is x 0. North wall: one doorway at r + 5 = 14 m, which is x 5. The East and West
            // walls each get a 6 m window at c = 7 m, mid-length.
            s.InteriorWalls.Add(Concrete(-r, -c, r, -c, new[] { Win(3.5f, 5f), Door(r, 2.6f), Win(2 * r - 3.5f, 5f) }));
            s.InteriorWalls.Add(Concrete(-r, c, r, c, new[] { Door(r + 5, 2.4f) }));
            s.InteriorWalls.Add(Concrete(-r, -c, -r, c, new[] { Win(c, 6f) }));
            s.InteriorWalls.Add(Concrete(r, -c, r, c, new[] { Win(c, 6f) }));
            s.Vents.Add(W(-r));
            return s;
        }

        private static TileSpec RohnerArchRoom(BiomeDef biome)
        {
            // A 16 × 40 room with five doorways, two of them on the West side. The "authored" tag
            // keeps AddConnections and BorrowedRooms away from it.
            TileSpec s = Room("RohnerArchRoom", 16, 40, TileRole.Main, 2.2f, 4, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("rohnerarch", "authored", "large");
            s.Doors.AddRange(new[] { S(-3), N(4), W(-12), W(11), E(10) });
            s.Vents.Add(E(-12));
            return s;
        }

        private static TileSpec PowerlineRoom(BiomeDef biome)
        {
            TileSpec s = Room("PowerlineRoom", 12, 24, TileRole.Main, 0.8f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("powerline", "large");
            // One metre taller than the biome ceiling. Look is the result of biome.With with
            // pilasters and arches switched off.
            s.Height = biome.CeilingHeight + 1;
            s.Look = biome.With(b => { b.Pilasters = false; b.Arches = false; });
            s.Doors.AddRange(new[] { S(3), N(3), W(1), E(-5), E(6) });
            s.Vents.Add(W(-8));
            return s;
        }

        private static IEnumerable<TileSpec> HomeEntranceSpecs(BiomeDef biome)
        {
            // Yields two variants from one template. Both have S(0) first, then their extra East
            // or West doorways, then N(0). Specs adds them for L0 only.
            foreach ((string name, Slot[] extra) in new[] { ("HomeEntrance", new[] { E(-4f) }),
                                                            ("HomeEntranceB", new[] { W(1.5f), E(-5f) }) })
            {
                TileSpec s = Room(name, 22, 17, TileRole.Main, 1f, 3, false, DunGen.TileRepeatMode.Allow)
                    .Tag("homeentrance", "authored", "tall", "large");
                // Fixed height of 7.6 instead of one derived from the biome. The look also forces
                // DeadPanelChance to 0.
                s.Height = 7.6f;
                s.Look = biome.With(b => { b.Pilasters = false; b.Arches = false; b.DeadPanelChance = 0f; });
                s.Doors.Add(S(0));
                s.Doors.AddRange(extra);
                s.Doors.Add(N(0));
                yield return s;
            }
        }

        private static TileSpec ChristmasRoomSpec(BiomeDef biome)
        {
            TileSpec s = Room("ChristmasRoom", 16, 16, TileRole.Main, 0.45f, 2, false, DunGen.TileRepeatMode.Disallow).Tag("christmas", "authored", "large");
            s.BranchWeight = 0.4f;
            // The look starts from the biome with Id "L0" in BiomeLibrary.All and falls back to
            // the biome passed in when none matches. The override makes every panel dead and
            // silences the hum.
            BiomeDef vent = System.Linq.Enumerable.FirstOrDefault(BiomeLibrary.All, x => x.Id == "L0") ?? biome;
            s.Look = vent.With(b => { b.DeadPanelChance = 1f; b.HumVolume = 0f; b.Arches = false; b.Pilasters = false; });
            float hw = 9f;
            // With hw 9 the wall runs from (1, 8) to (8, 1), a diagonal across the north-east
            // corner.
            s.InteriorWalls.Add(new InteriorWall(hw - 8f, 8f, 8f, hw - 8f));
            s.Doors.AddRange(new[] { S(0), N(-3), E(-3), W(3) });
            return s;
        }

        private static TileSpec SpeakerRoomSpec(BiomeDef biome)
        {
            // Tagged "authored", so AddConnections adds no doorways here, and with a fixed height
            // of 7 m.
            TileSpec s = Room("SpeakerRoom", 12, 18, TileRole.Main, 0.35f, 2, true, DunGen.TileRepeatMode.Disallow).Tag("speakerroom", "authored", "tall", "large");
            s.BranchWeight = PerimeterThickness;
            s.Height = 7f;
            BiomeDef homey = System.Linq.Enumerable.FirstOrDefault(BiomeLibrary.All, x => x.Id == "L0") ?? biome;
            // Starts from the "L0" biome, with the same fallback as above, and swaps the wall,
            // floor, ceiling, trim and panel material keys, floor tag and UV scale. The light tint
            // is only just off white.
            s.Look = homey.With(b =>
            {
                b.WallKey = "speaker_wall";
                b.FloorKey = "speaker_floor";
                b.CeilingKey = "speaker_ceiling";
                b.TrimKey = "home_trim";
                b.FloorUvScale = 6f;
                b.FloorTag = "Wood";
                b.Arches = false;
                b.LightTint = new Color(1f, 1f, 0.98f);
                b.PanelKey = "speaker_panel";
                b.DeadPanelChance = 0f;
            });
            s.Doors.AddRange(new[] { N(-3.5f), E(5.5f), S(2) });
            s.Vents.Add(S(-3.5f));
            return s;
        }

        private static TileSpec StopSignRoom()
        {
            // Spawn weight is PerimeterThickness (0.3), with Disallow repeat.
            TileSpec s = Room("StopSignRoom", 12, 12, TileRole.Main, PerimeterThickness, 1, true,
                DunGen.TileRepeatMode.Disallow).Tag("stopsign");
            s.Doors.AddRange(new[] { N(0), S(0), E(0) });
            s.FireExits.Add(W(-3));
            s.Vents.Add(W(3));
            return s;
        }

        private static List<TileSpec> MoreOfficeRooms()
        {
            var list = new List<TileSpec>();

            // The "fixeddoors" tag stops AddConnections from adding doorways, and the "checkin"
            // and "fixeddoors" tags keep it out of the borrowed set.
            TileSpec check = Room("CheckInRoom", 16, 14, TileRole.Main, 0.7f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("checkin", "office", "large", "fixeddoors");
            check.Doors.AddRange(new[] { S(2), W(0), N(-4), E(-3.5f) });
            list.Add(check);

            TileSpec open = Room("OpenPlan", 24, 18, TileRole.Main | TileRole.Goal, 1.2f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            open.Doors.AddRange(new[] { N(-6), S(6), E(-4), W(4) });
            open.Blocks.Add(Pil(-6, 0, 0.6f));
            open.Blocks.Add(Pil(6, 0, 0.6f));
            open.FireExits.Add(N(6));
            open.Vents.Add(S(-6));
            list.Add(open);

            // Without the trailing arguments, Room leaves hazards on and repeat at Allow.
            TileSpec rec = Room("Reception", 14, 12, TileRole.Main, 1f, 2).Tag("lounge");
            rec.Doors.AddRange(new[] { S(0), N(-4), E(2) });
            rec.InteriorWalls.Add(HW(-2, -7, -2.5f));
            rec.FireExits.Add(W(0));
            rec.Vents.Add(N(4));
            list.Add(rec);

            TileSpec corridor = Room("LongOffice", 8, 20, TileRole.Main, 1.2f, 2).Tag("office");
            corridor.Doors.AddRange(new[] { N(0), S(0), W(-5), E(5) });
            corridor.FireExits.Add(E(-5));
            corridor.Vents.Add(W(5));
            list.Add(corridor);

            TileSpec filing = Room("FilingRoom", 8, 12, TileRole.Main, 1f, 2).Tag("office", "small");
            filing.Doors.AddRange(new[] { S(0), N(0) });
            filing.Vents.Add(E(2));
            list.Add(filing);

            TileSpec breakRoom = Room("OpenOffice", 28, 22, TileRole.Main | TileRole.Goal, 1.1f, 4, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            breakRoom.Doors.AddRange(new[] { N(-8), S(8), E(-5), W(5) });
            // Six 0.6 m pillars on a 3 × 2 grid: x −7, 0, 7 by z ±4.
            foreach (float cx in new[] { -7f, 0f, 7f })
                foreach (float cy in new[] { -4f, 4f })
                    breakRoom.Blocks.Add(Pil(cx, cy, 0.6f));
            breakRoom.FireExits.Add(N(8));
            breakRoom.Vents.Add(S(-8));
            list.Add(breakRoom);

            TileSpec breakRoom2 = Room("ConferenceHall", 22, 18, TileRole.Main | TileRole.Goal, 0.7f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            breakRoom2.Doors.AddRange(new[] { S(-6), E(3), W(-3) });
            // A starts at x −11, so Dr(−7, 2.4) becomes a 2.4 m doorway 4 m along this wall.
            breakRoom2.InteriorWalls.Add(HW(4, -11, -3, Dr(-7, 2.4f)));
            breakRoom2.InteriorWalls.Add(VW(-3, 4, 9));
            breakRoom2.FireExits.Add(N(5));
            breakRoom2.Vents.Add(S(6));
            list.Add(breakRoom2);

            TileSpec breakRoom3 = Room("CubicleFarm", 26, 20, TileRole.Main, 0.8f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            breakRoom3.Doors.AddRange(new[] { N(0), S(0), E(-4), W(4) });
            breakRoom3.FireExits.Add(E(5));
            breakRoom3.Vents.Add(W(-5));
            list.Add(breakRoom3);

            TileSpec open2 = Room("OpenFloor", 32, 24, TileRole.Main | TileRole.Goal, 1f, 4, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            open2.Doors.AddRange(new[] { N(-10), S(10), E(-6), W(6), N(9) });
            foreach (float cx in new[] { -8f, 8f })
                foreach (float cy in new[] { -6f, 6f })
                    open2.Blocks.Add(Pil(cx, cy, 1f));
            open2.FireExits.Add(S(-9));
            open2.Vents.Add(W(-6));
            list.Add(open2);

            TileSpec wide = Room("WidePassage", 11, 28, TileRole.Main, 1.1f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office");
            wide.Doors.AddRange(new[] { N(0), S(0), E(-9), W(8) });
            // Rectangular blocks, narrow in X and long in Z, placed near the East and West walls.
            wide.Blocks.Add(new Vector4(5.05f, -3, 0.9f, 3.2f));
            wide.Blocks.Add(new Vector4(-5.05f, 2.5f, 0.9f, 4));
            wide.Blocks.Add(new Vector4(5.15f, 9.5f, 0.7f, ClipDepth));
            wide.FireExits.Add(E(4));
            wide.Vents.Add(W(-6));
            list.Add(wide);

            TileSpec offices = Room("PrivateOffices", 22, 14, TileRole.Main, 1f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office");
            offices.Doors.AddRange(new[] { S(0), W(-3), E(-3), N(0) });
            // A full-width wall at z 1 from x −11 to 11. Adding 11 converts a tile X to a distance
            // from A. For wx −7.35 the doorway sits 1.95 m along (x −9.05, 1.8 m wide) and the
            // window 4.9 m along (x −6.1, 3 m wide).
            var offLintel = new InteriorWall(-11, 1, 11, 1);
            foreach (float wx in new[] { -7.35f, 0f, 7.35f })
            {
                offLintel.With(WallOpening.Door(wx - 1.7f + 11, 1.8f, 3.3f));
                offLintel.With(WallOpening.Window(wx + 1.25f + 11, 3f, 1f, 3f));
            }
            offices.InteriorWalls.Add(offLintel);
            // The two walls at x ±3.7 run north from the full-width wall to z 7, dividing that
            // side into three spaces.
            offices.InteriorWalls.Add(new InteriorWall(-3.7f, 1, -3.7f, 7));
            offices.InteriorWalls.Add(new InteriorWall(3.7f, 1, 3.7f, 7));
            offices.Vents.Add(S(-7));
            list.Add(offices);

            TileSpec waiting = Room("WaitingRoom", 12, 10, TileRole.Main, 0.8f, 2).Tag("office", "waiting");
            waiting.Doors.AddRange(new[] { S(-3), N(3), E(0) });
            waiting.Vents.Add(W(2));
            list.Add(waiting);

            TileSpec cubebay = Room("CubicleBay", 18, 14, TileRole.Main, 0.9f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "cubebay");
            cubebay.Doors.AddRange(new[] { W(0), E(3), N(-5), S(5) });
            cubebay.FireExits.Add(N(5));
            cubebay.Vents.Add(S(-5));
            list.Add(cubebay);

            // A Cap with one doorway and MinScrap 2, as Validate requires for caps, with hazards
            // off.
            TileSpec exec = Room("ExecOffice", 10, 10, TileRole.Cap, 1f, 2, false).Tag("office");
            exec.Doors.Add(S(0));
            exec.FireExits.Add(N(0));
            list.Add(exec);

            return list;
        }

        public static IEnumerable<TileSpec> Specs(BiomeDef biome)
        {
            // Each case builds a new list of new specs, so later passes mutate only this call's
            // copies. This holds except for the ones returned by the other layout classes, which
            // are not shown here.
            List<TileSpec> list;
            switch (biome.Id)
            {
                case "L0":
                    list = LevelZeroRooms();
                    // Entrance goes to index 0 only when the biome can start, so ValidateSet sees
                    // exactly one Start spec there.
                    if (biome.CanStart) list.Insert(0, Entrance());
                    list.AddRange(AnomalyLayouts.Specs());
                    // Only the first three confusing rooms (Zigzag, Baffles, FalseCorridor) are
                    // kept, at weight 0.7. L0D below takes all five at weight 1.4.
                    list.AddRange(ConfusingRooms(0.7f, 3));
                    list.AddRange(MoreLevelZeroRooms());
                    list.AddRange(PhotoRooms());
                    list.Add(RohnerRoom());
                    list.AddRange(DetailPassRooms());
                    list.AddRange(BorrowedRooms());
                    break;
                case "L0D":
                    list = LevelZeroRooms();
                    list.Add(MazeCell());
                    list.AddRange(ConfusingRooms(1.4f));
                    list.AddRange(MoreLevelZeroRooms());
                    list.AddRange(PhotoRooms());
                    list.Add(RohnerRoom());
                    list.AddRange(DetailPassRooms());
                    break;
                case "OFF":
                    list = OfficeFloor();
                    list.AddRange(MoreOfficeRooms());
                    break;
                case "CON":
                    list = Concrete();
                    break;
                case "TIL":
                    list = Tiled();
                    break;
                case "HOME":
                    list = HomeLayouts.Specs();
                    break;
                case "POOL":
                    list = PoolLayouts.Specs();
                    break;
                case "PR":
                    list = PoolroomsLayouts.Specs(biome);
                    break;
                default:
                    list = LevelZeroRooms();
                    break;
            }
            // Only the base set built so far is passed to LayoutScale.Enlarge. The balcony, chasm,
            // speaker, outpost, ramp, entrance and other rooms appended below keep their authored
            // size.
            if (biome.Id == "L0" || biome.Id == "L0D")
                foreach (TileSpec s in list) LayoutScale.Enlarge(s, 1.5f);
            if (biome.Id == "L0" || biome.Id == "L0D") list.Add(L0BalconyHall(biome));
            if (biome.Id == "L0" || biome.Id == "L0D") list.Add(ChasmSpec(biome));
            // Every biome except POOL gets the speaker room, the themed room and the outpost.
            if (biome.Id != "POOL") list.Add(SpeakerRoomSpec(biome));
            if (biome.Id != "POOL") list.Add(ChristmasRoomSpec(biome));
            if (biome.Id != "POOL") list.Add(AsyncOutpostSpec());
            if (biome.Id == "L0" || biome.Id == "L0D")
                list.AddRange(Ramps(biome));
            if (biome.Id == "OFF") list.AddRange(OfficeAngledRamps(biome));
            if (biome.Id == "L0")
                list.AddRange(HomeEntranceSpecs(biome));
            if (biome.Id == "L0" || biome.Id == "L0D") list.Add(RohnerArchRoom(biome));
            if (biome.Id == "L0" || biome.Id == "L0D") list.Add(PowerlineRoom(biome));
            // Extra doorways are added after every room is in the list, up to two per tile. The
            // chance is 0.75 for the L0 sets and PR, and 0.6 for OFF. AddConnections itself skips
            // tiles that must keep their doorways.
            if (biome.Id == "L0" || biome.Id == "L0D")
                foreach (TileSpec l in list) AddConnections(l, 2, 0.75f);
            if (biome.Id == "OFF")
                foreach (TileSpec o in list) AddConnections(o, 2, 0.6f);
            if (biome.Id == "PR")
                foreach (TileSpec p in list) AddConnections(p, 2, 0.75f);
            // Only single-level tiles (Drop 0 or less) are clipped and later validated.
            foreach (TileSpec s in list)
                if (s.Drop <= 0f)
                    ClipWallsAtDoorways(s);
            // Because Specs is an iterator, ValidateSet runs on the first MoveNext, after every
            // list pass above. Each per-tile Validate runs just before that tile is yielded.
            ValidateSet(list, biome);
            foreach (TileSpec s in list)
            {
                if (s.Drop <= 0f) Validate(s, biome);
                yield return s;
            }
        }

        // ------------------------------------------------------------------ helpers

        private static Slot N(float o) => new Slot(Side.North, o);
        /// <summary>
        /// S, E and W match N: each builds a Slot on its side at offset o along that wall.
        /// </summary>
        private static Slot S(float o) => new Slot(Side.South, o);
        private static Slot E(float o) => new Slot(Side.East, o);
        private static Slot W(float o) => new Slot(Side.West, o);

        /// <summary>
        /// A hole given in tile coordinates: At is the position on the wall's own axis (Z for VW
        /// walls, X for HW walls), Width its width, and Window chooses window or doorway.
        /// </summary>
        private readonly struct Hole
        {
            public readonly bool Window;
            public readonly float At, Width;
            public Hole(bool window, float at, float width)
            {
                Window = window;
                At = at;
                Width = width;
            }
        }

        /// <summary>
        /// Doorways default to 1.2 m wide and windows to 1.6 m.
        /// </summary>
        private static Hole Dr(float at, float width = 1.2f) => new Hole(false, at, width);
        private static Hole Wn(float at, float width = 1.6f) => new Hole(true, at, width);

        /// <summary>Vertical wall along x from z0..z1.</summary>
        private static InteriorWall VW(float x, float z0, float z1, params Hole[] holes)
            => Wall(x, Mathf.Min(z0, z1), x, Mathf.Max(z0, z1), holes);

        /// <summary>Horizontal wall along z from x0..x1.</summary>
        private static InteriorWall HW(float z, float x0, float x1, params Hole[] holes)
            => Wall(Mathf.Min(x0, x1), z, Mathf.Max(x0, x1), z, holes);

        /// <summary>
        /// Converts each Hole to an opening measured from A by subtracting the wall's start
        /// coordinate. Example: HW(−2, −6, 2, Dr(−2, 1.2)) starts at x −6, so the doorway centre is
        /// −2 − (−6) = 4 m. Doorways get head height 3.2, and windows span 1.2 to 2.8.
        /// </summary>
        private static InteriorWall Wall(float ax, float az, float bx, float bz, Hole[] holes)
        {
            float anchor = Mathf.Approximately(ax, bx) ? az : ax; // opening Center axis: Z on vertical walls, X on horizontal ones
            var w = new InteriorWall(ax, az, bx, bz);
            foreach (Hole h in holes)
                w.With(h.Window
                    ? WallOpening.Window(h.At - anchor, h.Width, 1.2f, 2.8f)
                    : WallOpening.Door(h.At - anchor, h.Width, 3.2f));
            return w;
        }

        /// <summary>
        /// A square block of the given size centred at (cx, cz).
        /// </summary>
        private static Vector4 Pil(float cx, float cz, float size = 0.8f) => new Vector4(cx, cz, size, size);

        /// <summary>
        /// MainWeight and BranchWeight both start at weight. Several callers lower BranchWeight
        /// afterwards.
        /// </summary>
        private static TileSpec Room(string name, float w, float d, TileRole role = TileRole.Main,
            float weight = 1f, int minScrap = 1, bool hazards = true,
            DunGen.TileRepeatMode repeat = DunGen.TileRepeatMode.Allow) => new TileSpec
            {
                Name = name,
                W = w,
                D = d,
                Role = role,
                MainWeight = weight,
                BranchWeight = weight,
                MinScrap = minScrap,
                Hazards = hazards,
                Repeat = repeat
            };

        // ------------------------------------------------------------------ layouts

        private static TileSpec Entrance()
        {
            // The only Start tile. Hazards are off, MainEntrance is set, and there is no South
            // doorway: Validate forbids one and keeps 3 m clear around the entrance point at (0,
            // −hd).
            TileSpec s = Room("Entrance", 12, 12, TileRole.Start, 1f, 1, false);
            s.MainEntrance = true;
            s.Doors.AddRange(new[] { N(0), E(1.5f), W(-1.5f) });
            // The two pillars stand at z 2.5, on the far side from the South wall where the main
            // entrance point is.
            s.Blocks.Add(Pil(-3.5f, 2.5f, 0.6f));
            s.Blocks.Add(Pil(3.5f, 2.5f, 0.6f));
            s.FireExits.Add(N(-4));
            return s.Tag("small");
        }

        private static List<TileSpec> LevelZeroRooms()
        {
            var list = new List<TileSpec>();

            TileSpec atrium = Room("Atrium", 24, 20, TileRole.Main | TileRole.Goal, 1.2f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("large");
            atrium.Doors.AddRange(new[] { N(-6), N(6), S(0), E(4), W(-4) });
            // VW(−4, −10, −2) starts at z −10, so Dr(−6) puts a 1.2 m doorway 4 m along. HW(4, −2,
            // 8, Dr(3)) puts one 5 m along.
            atrium.InteriorWalls.Add(VW(-4, -10, -2, Dr(-6, 1.2f)));
            atrium.InteriorWalls.Add(HW(4, -2, 8, Dr(3, 1.2f)));
            atrium.InteriorWalls.Add(VW(6, -4, 0));
            atrium.InteriorWalls.Add(HW(-4, 6, 10));
            atrium.Blocks.Add(Pil(-8, 5f));
            atrium.Blocks.Add(Pil(1, -7f));
            atrium.Blocks.Add(Pil(9, 7f));
            atrium.FireExits.Add(E(-6));
            atrium.Vents.Add(S(6));
            list.Add(atrium);

            // 20x20 pillar hall — symmetric, 3x3 columns
            TileSpec pillar = Room("PillarHall", 20, 20, TileRole.Main | TileRole.Goal, 1.2f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("large");
            // Four centred doorways, with a 3 × 3 grid of 0.8 m pillars at x and z −5, 0, 5.
            pillar.Doors.AddRange(new[] { N(0), S(0), E(0), W(0) });
            foreach (float cx in new[] { -5f, 0f, 5f })
                foreach (float cz in new[] { -5f, 0f, 5f })
                    pillar.Blocks.Add(Pil(cx, cz));
            pillar.FireExits.Add(N(-7));
            pillar.Vents.Add(W(6));
            list.Add(pillar);

            // A 4 m wide hall with a side doorway at E(4).
            TileSpec longHall = Room("LongHall", 4, 20, TileRole.Main, 1.5f).Tag("hall");
            longHall.Doors.AddRange(new[] { N(0), S(0), E(4) });
            longHall.FireExits.Add(W(-5));
            longHall.Vents.Add(W(5));
            list.Add(longHall);

            TileSpec hallway = Room("Hallway", 4, 12, TileRole.Main, 3f).Tag("hall");
            hallway.Doors.AddRange(new[] { N(0), S(0) });
            hallway.FireExits.Add(E(3));
            hallway.Vents.Add(W(-2));
            list.Add(hallway);

            TileSpec corner = Room("Corner", 8, 8, TileRole.Main, 2f).Tag("hall");
            corner.Doors.AddRange(new[] { S(-1.5f), E(1.5f) });
            // The wall along z 1 runs from the West wall to x 1.5, forcing a turn between the
            // South and East doorways.
            corner.InteriorWalls.Add(HW(1, -4, 1.5f));
            corner.FireExits.Add(W(-2));
            corner.Vents.Add(N(-2));
            list.Add(corner);

            TileSpec tJunction = Room("TJunction", 8, 8, TileRole.Main, 2f).Tag("hall");
            tJunction.Doors.AddRange(new[] { S(0), E(0), W(0) });
            tJunction.FireExits.Add(N(0));
            list.Add(tJunction);

            TileSpec fourWay = Room("FourWay", 8, 8, TileRole.Main, 1.5f).Tag("hall");
            fourWay.Doors.AddRange(new[] { N(0), S(0), E(0), W(0) });
            // Four 0.8 m pillars at (±1.5, ±1.5) around the crossing.
            fourWay.Blocks.Add(Pil(1.5f, 1.5f, PowerlineWeight));
            fourWay.Blocks.Add(Pil(-1.5f, 1.5f, PowerlineWeight));
            fourWay.Blocks.Add(Pil(1.5f, -1.5f, PowerlineWeight));
            fourWay.Blocks.Add(Pil(-1.5f, -1.5f, PowerlineWeight));
            list.Add(fourWay);

            // 12x16 open room with a two-doorway partition
            TileSpec openRoom = Room("WideOpen", 12, 16, TileRole.Main, 1.2f, 2).Tag("lounge");
            // Two parallel walls at x ±2 from z −4 to 4, joined at z −4 by a wall with a 1.2 m
            // doorway in its middle (Dr(0) gives 2 m from A at x −2).
            openRoom.Doors.AddRange(new[] { S(-3), E(-3), W(0), N(3) });
            openRoom.InteriorWalls.Add(VW(-2, -4, 4));
            openRoom.InteriorWalls.Add(VW(2, -4, 4));
            openRoom.InteriorWalls.Add(HW(-4, -2, 2, Dr(0, 1.2f)));
            openRoom.Blocks.Add(Pil(-3.8f, 5.5f));
            openRoom.Blocks.Add(Pil(3.8f, 5.5f));
            openRoom.FireExits.Add(W(5));
            openRoom.Vents.Add(N(-4));
            list.Add(openRoom);

            // 12x12 square, pillar block
            TileSpec pillars12 = Room("Pillars12", 12, 12, TileRole.Main, 1.2f, 2).Tag("lounge");
            pillars12.Doors.AddRange(new[] { N(0), S(0), E(0), W(0) });
            foreach (float cx in new[] { -3f, 3f })
                foreach (float cz in new[] { -3f, 3f })
                    pillars12.Blocks.Add(Pil(cx, cz));
            pillars12.FireExits.Add(E(-4));
            pillars12.Vents.Add(S(-4));
            list.Add(pillars12);

            // 12x12 partially open maze
            TileSpec maze = Room("PartialMaze", 12, 12, TileRole.Main, 2f, 2).Tag("small");
            maze.Doors.AddRange(new[] { N(-4), S(4), W(1) });
            // On this 8 m wall from x −6, the doorway sits 4 m along and the 1.2 m window 6 m
            // along. The window is not walkable in the reachability check.
            maze.InteriorWalls.Add(HW(-2, -6, 2, Dr(-2, 1.2f), Wn(0, 1.2f)));
            maze.InteriorWalls.Add(VW(3, 0, 6, Wn(3)));
            maze.Blocks.Add(Pil(-3, 3f));
            maze.FireExits.Add(E(-3));
            maze.Vents.Add(S(-2));
            list.Add(maze);

            // Dead ends
            TileSpec dead = Room("DeadEnd", 4, 8, TileRole.Cap, 1.5f, 2, false).Tag("small", "storage");
            dead.Doors.Add(S(0));
            dead.FireExits.Add(N(0));
            list.Add(dead);
            TileSpec closet = Room("Closet", 4, 4, TileRole.Cap, 1f, 2, false).Tag("small", "storage");
            closet.Doors.Add(S(0));
            closet.FireExits.Add(N(0));
            list.Add(closet);

            TileSpec alcove = Room("Alcove", 8, 6, TileRole.Cap, 1f, 2, false).Tag("small", "storage");
            alcove.Doors.Add(S(-1.5f));
            // The wall at x 1.5 from z −3 to 1 splits the alcove behind its single South doorway.
            alcove.InteriorWalls.Add(VW(1.5f, -3, 1));
            alcove.FireExits.Add(N(-2));
            list.Add(alcove);

            return list;
        }

        /// <summary>Wrong-way geometries: zigzags and baffle runs whose doorways don't line up,
        /// a false corridor, a wall of identical doorways and a spiral.</summary>
        /// <param name="weight">Main weight of these rooms.</param>
        /// <param name="count">Keep only the first <c>count</c> (<c>int.MaxValue</c> = keep all).</param>
        private static List<TileSpec> ConfusingRooms(float weight, int count = int.MaxValue)
        {
            // Rooms are added in a fixed order, so count keeps a fixed prefix of them.
            var list = new List<TileSpec>();

            TileSpec zigzag = Room("Zigzag", 12, 16, TileRole.Main, weight, 2).Tag("lounge");
            // The three interior walls alternate from the West and East sides, so the path from
            // S(−3) to N(3) zigzags.
            zigzag.Doors.AddRange(new[] { S(-3), N(3), E(-5.5f) });
            zigzag.InteriorWalls.Add(HW(-3, -6, 2));
            zigzag.InteriorWalls.Add(HW(2, -2, 6));
            zigzag.InteriorWalls.Add(HW(6, -6, 0.5f));
            zigzag.FireExits.Add(W(0));
            zigzag.Vents.Add(W(-5.5f));
            list.Add(zigzag);

            TileSpec baffles = Room("Baffles", 16, 16, TileRole.Main | TileRole.Goal, weight, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("lounge");
            baffles.Doors.AddRange(new[] { N(-4), S(4), E(0), W(0) });
            baffles.InteriorWalls.Add(HW(-4, -5, 0));
            baffles.InteriorWalls.Add(HW(-4, 3, 8));
            baffles.InteriorWalls.Add(VW(-3, 1, 5));
            // The wall spans z −1 to 3, so Dr(1) gives a 1.2 m doorway 2 m along.
            baffles.InteriorWalls.Add(VW(4, -1, 3, Dr(1)));
            baffles.InteriorWalls.Add(HW(4, -8, -5.5f));
            baffles.InteriorWalls.Add(HW(5, 1.5f, 5));
            baffles.FireExits.Add(N(5));
            baffles.Vents.Add(S(-5));
            list.Add(baffles);

            TileSpec falseCorridor = Room("FalseCorridor", 16, 12, TileRole.Main, weight, 2).Tag("lounge");
            falseCorridor.Doors.AddRange(new[] { W(0), E(0), S(-5), N(5) });
            // Two overlapping walls, each with one doorway: the first 5 m along (x −3), the second
            // 7 m along (x 2).
            falseCorridor.InteriorWalls.Add(HW(-2, -8, 5, Dr(-3)));
            falseCorridor.InteriorWalls.Add(HW(2, -5, 8, Dr(2)));
            falseCorridor.FireExits.Add(S(4));
            falseCorridor.Vents.Add(N(-4));
            list.Add(falseCorridor);

            TileSpec doorWall = Room("DoorWall", 14, 12, TileRole.Main, weight, 2).Tag("lounge");
            doorWall.Doors.AddRange(new[] { W(-3), E(3), N(-4), S(4.5f) });
            // Three 1.2 m doorways on the 12 m centre wall, at 2, 6 and 10 m from its South end.
            doorWall.InteriorWalls.Add(VW(0, -6, 6, Dr(-4), Dr(0), Dr(4)));
            doorWall.InteriorWalls.Add(HW(-2, 3, 7, Dr(5)));
            doorWall.FireExits.Add(N(4));
            doorWall.Vents.Add(S(-4));
            list.Add(doorWall);

            // The spiral runs at 80 % of the given weight. Its four walls wind round a 1.2 m
            // central pillar.
            TileSpec spiral = Room("Spiral", 16, 16, TileRole.Main | TileRole.Goal, weight * 0.8f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("lounge");
            spiral.Doors.AddRange(new[] { S(-6), N(0) });
            spiral.InteriorWalls.Add(HW(-5, -8, 5));
            spiral.InteriorWalls.Add(VW(5, -5, 5));
            spiral.InteriorWalls.Add(HW(5, -5, 5));
            spiral.InteriorWalls.Add(VW(-5, -2, 5));
            spiral.Blocks.Add(Pil(0, 0, 1.2f));
            spiral.FireExits.Add(E(6.5f));
            spiral.Vents.Add(W(6.5f));
            list.Add(spiral);

            // Drops everything after the first count rooms. With count 3 only Zigzag, Baffles and
            // FalseCorridor remain. The default int.MaxValue keeps all five.
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
            return list;
        }

        private static TileSpec MazeCell()
        {
            // A single maze room added to L0D only, with three doorways and walls with 1.2 m
            // doorways at 2 m (x −4) and 6 m (z 0) along.
            TileSpec s = Room("MazeCell", 12, 12, TileRole.Main, 1.5f).Tag("lounge");
            s.Doors.AddRange(new[] { N(-3), S(-3), E(-3) });
            s.InteriorWalls.Add(HW(-2, -6, 1, Dr(-4)));
            s.InteriorWalls.Add(VW(3, -6, 3, Dr(0)));
            s.InteriorWalls.Add(HW(3, -1, 6));
            s.FireExits.Add(W(0));
            s.Vents.Add(N(3));
            return s;
        }

        /// <summary>
        /// The base office set for OFF. BorrowedRooms also builds a fresh copy of it and re-tags
        /// part of that copy for L0.
        /// </summary>
        private static List<TileSpec> OfficeFloor()
        {
            var list = new List<TileSpec>();

            TileSpec bullpen = Room("Bullpen", 20, 16, TileRole.Main | TileRole.Goal, 1.2f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "office");
            bullpen.Doors.AddRange(new[] { N(-7), S(-7), E(-3), W(0) });
            bullpen.InteriorWalls.Add(VW(-4, -8, -2));
            bullpen.InteriorWalls.Add(VW(-4, 2, 8));
            bullpen.InteriorWalls.Add(HW(-1, 1, 8));
            // Dr(7.5) on the wall from x 5 becomes a doorway 2.5 m along, and Wn(6) on VW(5, 3, 8)
            // a window 3 m along.
            bullpen.InteriorWalls.Add(HW(3, 5, 10, Dr(7.5f)));
            bullpen.InteriorWalls.Add(VW(5, 3, 8, Wn(6)));
            bullpen.Blocks.Add(Pil(-1, -5, 0.6f));
            bullpen.FireExits.Add(N(2));
            bullpen.Vents.Add(W(-5));
            list.Add(bullpen);

            TileSpec suite = Room("Suite", 24, 16, TileRole.Main | TileRole.Goal, 1f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "office");
            suite.Doors.AddRange(new[] { W(-2), N(-8), N(8), S(8), E(4) });
            // The wall spans z −8 to 8, so the doorway is 3 m along and the window 12 m along.
            suite.InteriorWalls.Add(VW(-4, -8, 8, Dr(-5), Wn(4)));
            suite.InteriorWalls.Add(VW(4, -8, 0, Dr(-4)));
            suite.InteriorWalls.Add(HW(0, 4, 12, Wn(8)));
            suite.Blocks.Add(Pil(0, -4, 0.6f));
            suite.FireExits.Add(N(0));
            suite.Vents.Add(S(0));
            list.Add(suite);

            // A 4 m wide corridor with a high weight of 2.2.
            TileSpec corridor = Room("Corridor", 4, 16, TileRole.Main, 2.2f).Tag("hall", "office");
            corridor.Doors.AddRange(new[] { N(0), S(0), E(-3) });
            corridor.FireExits.Add(W(3));
            corridor.Vents.Add(W(-3));
            list.Add(corridor);

            TileSpec shortCorridor = Room("CorridorShort", 4, 8, TileRole.Main, 2f, 1, false).Tag("hall", "office");
            shortCorridor.Doors.AddRange(new[] { N(0), S(0) });
            shortCorridor.FireExits.Add(E(0));
            list.Add(shortCorridor);

            TileSpec meeting = Room("MeetingRoom", 8, 10, TileRole.Main, 1f).Tag("office");
            meeting.Doors.AddRange(new[] { S(2), N(2) });
            meeting.InteriorWalls.Add(VW(-1, -5, 5, Dr(-3), Wn(2.5f)));
            meeting.FireExits.Add(W(0));
            meeting.Vents.Add(E(0));
            list.Add(meeting);

            TileSpec hub = Room("OfficeHub", 14, 12, TileRole.Main, 1f, 2).Tag("office");
            hub.Doors.AddRange(new[] { S(-4), N(4), W(-3), E(-2) });
            hub.InteriorWalls.Add(HW(1, -7, -2));
            hub.InteriorWalls.Add(VW(-2, -6, 1, Dr(-3)));
            hub.InteriorWalls.Add(VW(3, -6, 3, Dr(-2)));
            hub.InteriorWalls.Add(HW(3, 3, 7, Wn(5)));
            hub.Blocks.Add(Pil(0, 2, 0.6f));
            hub.FireExits.Add(S(0));
            // This room has two fire exit slots, which CheckSlots tests separately against the
            // doorways.
            hub.FireExits.Add(W(3));
            hub.Vents.Add(N(-4));
            list.Add(hub);

            TileSpec cubicle = Room("Cubicle", 8, 8, TileRole.Main, 1f).Tag("office", "small");
            cubicle.Doors.AddRange(new[] { S(-1.5f), E(1.5f) });
            cubicle.InteriorWalls.Add(HW(1, -4, 1.5f, Dr(-1.5f)));
            cubicle.FireExits.Add(N(0));
            cubicle.Vents.Add(W(-2));
            list.Add(cubicle);

            TileSpec cubes = Room("Cubes", 12, 8, TileRole.Main, 1f, 2).Tag("office");
            cubes.Doors.AddRange(new[] { W(0), E(0), S(3.5f), N(-3.5f) });
            cubes.InteriorWalls.Add(VW(-2, -4, 1, Dr(-2)));
            cubes.InteriorWalls.Add(VW(2, -1, 4, Wn(2)));
            cubes.Vents.Add(S(-4));
            list.Add(cubes);

            TileSpec breakroom = Room("Breakroom", 12, 12, TileRole.Main, 1f, 2).Tag("lounge");
            breakroom.Doors.AddRange(new[] { W(0), N(-3), S(-3), E(-3) });
            breakroom.InteriorWalls.Add(VW(2, -6, 2, Dr(-2)));
            breakroom.InteriorWalls.Add(HW(2, 2, 6));
            breakroom.FireExits.Add(N(3));
            breakroom.Vents.Add(W(-4));
            list.Add(breakroom);

            // Cap rooms here have one doorway, MinScrap 2 and hazards off, like the other caps.
            TileSpec restroom = Room("Restroom", 8, 6, TileRole.Cap, 1.5f, 2, false).Tag("small");
            restroom.Doors.Add(S(-1.5f));
            restroom.InteriorWalls.Add(VW(1.5f, -3, 1, Dr(-1)));
            restroom.InteriorWalls.Add(HW(1, 1.5f, 4));
            restroom.FireExits.Add(N(-2));
            list.Add(restroom);

            TileSpec copy = Room("CopyRoom", 4, 8, TileRole.Cap, 1.5f, 2, false).Tag("small", "office");
            copy.Doors.Add(S(0));
            copy.FireExits.Add(N(0));
            list.Add(copy);

            TileSpec supply = Room("SupplyCloset", 4, 4, TileRole.Cap, 1f, 2, false).Tag("small", "storage");
            supply.Doors.Add(E(0));
            supply.FireExits.Add(W(0));
            list.Add(supply);

            return list;
        }

        /// <summary>
        /// The base set for CON. Several of its names match rooms in the other sets, but names only
        /// need to be unique within one biome's list.
        /// </summary>
        private static List<TileSpec> Concrete()
        {
            var list = new List<TileSpec>();

            TileSpec longCorridor = Room("CorridorLong", 4, 20, TileRole.Main, 3f).Tag("hall");
            longCorridor.Doors.AddRange(new[] { N(0), S(0), W(4) });
            longCorridor.FireExits.Add(E(-6));
            longCorridor.Vents.Add(E(5));
            list.Add(longCorridor);

            TileSpec shortCorridor = Room("CorridorShort", 4, 8, TileRole.Main, 2f, 1, false).Tag("hall");
            shortCorridor.Doors.AddRange(new[] { N(0), S(0) });
            shortCorridor.FireExits.Add(E(0));
            list.Add(shortCorridor);

            TileSpec junction = Room("Junction", 8, 12, TileRole.Main, 2f).Tag("hall");
            junction.Doors.AddRange(new[] { N(0), S(0), E(-3) });
            junction.FireExits.Add(W(-3));
            list.Add(junction);

            TileSpec storage = Room("Storage", 8, 10, TileRole.Main, 1f, 2).Tag("storage");
            storage.Doors.AddRange(new[] { S(0), N(0) });
            storage.InteriorWalls.Add(HW(0, -4, 2));
            storage.Blocks.Add(Pil(1.5f, -2.8f));
            storage.FireExits.Add(W(-3));
            storage.Vents.Add(E(3));
            list.Add(storage);

            TileSpec lab = Room("Lab", 10, 8, TileRole.Main, 1f, 2).Tag("lab");
            lab.Doors.AddRange(new[] { S(2), E(-1) });
            lab.InteriorWalls.Add(VW(-2, -4, 4, Dr(-2), Wn(1)));
            lab.FireExits.Add(N(3));
            lab.Vents.Add(W(-2));
            list.Add(lab);

            TileSpec plant = Room("PlantRoom", 20, 16, TileRole.Main | TileRole.Goal, 1.2f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("large");
            plant.Doors.AddRange(new[] { S(-6), N(6), W(0), E(0) });
            // Two columns of 0.8 m pillars at x ±5 and z −4, 0, 4, with a short centred wall that
            // has a doorway through its middle.
            foreach (float cz in new[] { -4f, 0f, 4f })
            {
                plant.Blocks.Add(Pil(-5, cz));
                plant.Blocks.Add(Pil(5, cz));
            }
            plant.InteriorWalls.Add(HW(0, -2.5f, 2.5f, Dr(0)));
            plant.FireExits.Add(E(-5));
            plant.Vents.Add(S(3));
            list.Add(plant);

            TileSpec cistern = Room("Cistern", 24, 16, TileRole.Main | TileRole.Goal, 1f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("large");
            cistern.Doors.AddRange(new[] { N(-8), S(8), E(-4), W(4) });
            // A 3 × 3 grid of 1 m pillars, 6 m apart in X and 4 m in Z.
            foreach (float cx in new[] { -6f, 0f, 6f })
                foreach (float cz in new[] { -4f, 0f, 4f })
                    cistern.Blocks.Add(Pil(cx, cz, 1f));
            cistern.FireExits.Add(N(2));
            cistern.Vents.Add(W(-4));
            list.Add(cistern);

            TileSpec crossroads = Room("Crossroads", 12, 12, TileRole.Main, 1.5f, 2).Tag("storage");
            crossroads.Doors.AddRange(new[] { N(-3), S(-3), E(-3), W(3) });
            // The window is 2.5 m along HW(2, 1, 6), and the doorway 2 m along VW(1, 2, 6).
            crossroads.InteriorWalls.Add(HW(2, 1, 6, Wn(3.5f)));
            crossroads.InteriorWalls.Add(VW(1, 2, 6, Dr(4)));
            crossroads.Blocks.Add(Pil(-3, 0));
            crossroads.FireExits.Add(S(3));
            crossroads.Vents.Add(W(-3));
            list.Add(crossroads);

            TileSpec closet = Room("Closet", 4, 6, TileRole.Cap, 1f, 2, false).Tag("small", "storage");
            closet.Doors.Add(N(0));
            closet.FireExits.Add(S(0));
            list.Add(closet);

            TileSpec dead = Room("DeadEnd", 4, 8, TileRole.Cap, 1.5f, 2, false).Tag("hall", "small");
            dead.Doors.Add(S(0));
            dead.FireExits.Add(N(0));
            list.Add(dead);

            TileSpec valve = Room("ValveRoom", 6, 6, TileRole.Cap, 1.5f, 2, false).Tag("small", "storage");
            valve.Doors.Add(W(0));
            valve.Blocks.Add(Pil(0, 0));
            valve.FireExits.Add(E(0));
            list.Add(valve);

            return list;
        }

        /// <summary>
        /// The base set for TIL, built the same way as the other sets.
        /// </summary>
        private static List<TileSpec> Tiled()
        {
            var list = new List<TileSpec>();

            TileSpec wing = Room("WingHall", 4, 20, TileRole.Main, 3f).Tag("hall");
            wing.Doors.AddRange(new[] { N(0), S(0), E(-5) });
            wing.FireExits.Add(W(-4));
            wing.Vents.Add(W(5));
            list.Add(wing);

            TileSpec shortCorridor = Room("CorridorShort", 4, 8, TileRole.Main, 2f, 1, false).Tag("hall");
            shortCorridor.Doors.AddRange(new[] { N(0), S(0) });
            shortCorridor.FireExits.Add(E(0));
            list.Add(shortCorridor);

            TileSpec classroom = Room("Classroom", 10, 12, TileRole.Main, 1.5f, 2).Tag("lab");
            classroom.Doors.AddRange(new[] { W(-3), E(-3) });
            // The wall spans z −6 to 6, so the doorway is 9 m along and the window 4 m along.
            // Validate sorts openings by centre before checking spacing, so their order here does
            // not matter.
            classroom.InteriorWalls.Add(VW(2, -6, 6, Dr(3), Wn(-2)));
            classroom.FireExits.Add(N(-2));
            classroom.Vents.Add(S(-2));
            list.Add(classroom);

            TileSpec washroom = Room("Washroom", 8, 6, TileRole.Cap, 1.5f, 2, false).Tag("small");
            washroom.Doors.Add(S(1.5f));
            washroom.InteriorWalls.Add(VW(-1.5f, -3, 1, Dr(-1)));
            washroom.InteriorWalls.Add(HW(1, -4, -1.5f));
            washroom.FireExits.Add(N(-2));
            list.Add(washroom);

            TileSpec cafeteria = Room("Cafeteria", 20, 16, TileRole.Main | TileRole.Goal, 1.2f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "lounge");
            cafeteria.Doors.AddRange(new[] { S(-4), N(-6), W(0), E(-4) });
            cafeteria.InteriorWalls.Add(VW(5, 2, 8, Wn(5)));
            cafeteria.InteriorWalls.Add(HW(2, 5, 10, Dr(7.5f)));
            cafeteria.Blocks.Add(Pil(-5, -4, 1f));
            cafeteria.Blocks.Add(Pil(-5, 4, 1f));
            cafeteria.Blocks.Add(Pil(3, -4, 1f));
            cafeteria.FireExits.Add(N(3));
            cafeteria.Vents.Add(W(4));
            list.Add(cafeteria);

            TileSpec stairwell = Room("Stairwell", 8, 8, TileRole.Main, 1.5f).Tag("hall");
            stairwell.Doors.AddRange(new[] { N(0), S(0) });
            stairwell.Blocks.Add(Pil(1, 1, 1f));
            stairwell.Blocks.Add(Pil(-1, -1, 1f));
            stairwell.FireExits.Add(W(0));
            stairwell.Vents.Add(E(-2));
            list.Add(stairwell);

            TileSpec bend = Room("Bend", 8, 8, TileRole.Main, 2f).Tag("hall", "small");
            bend.Doors.AddRange(new[] { S(-1.5f), N(1.5f) });
            bend.InteriorWalls.Add(HW(-1, -4, 2));
            bend.FireExits.Add(E(-2));
            bend.Vents.Add(W(2));
            list.Add(bend);

            TileSpec gym = Room("Gymnasium", 24, 16, TileRole.Main | TileRole.Goal, 1f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("large");
            // Two doorways share the South wall at ±6, 12 m apart, well over Validate's 4.39 m
            // spacing rule.
            gym.Doors.AddRange(new[] { S(-6), S(6), W(0), N(-8), E(-5) });
            gym.InteriorWalls.Add(HW(4, 4, 12, Wn(8)));
            gym.InteriorWalls.Add(VW(4, 4, 8, Dr(6)));
            gym.Blocks.Add(Pil(-6, -4, 1f));
            gym.Blocks.Add(Pil(-6, 4, 1f));
            gym.Blocks.Add(Pil(2, -4, 1f));
            gym.Blocks.Add(Pil(6, 0, 1f));
            gym.FireExits.Add(S(0));
            gym.Vents.Add(W(5));
            list.Add(gym);

            TileSpec science = Room("ScienceLab", 10, 8, TileRole.Main, 1f, 2).Tag("lab");
            science.Doors.AddRange(new[] { N(2), S(-2) });
            // The window on the wall from x −5 to 1 sits 3 m along.
            science.InteriorWalls.Add(HW(1, -5, 1, Wn(-2)));
            science.FireExits.Add(E(0));
            science.Vents.Add(W(-2));
            list.Add(science);

            TileSpec nurse = Room("Nurse", 6, 6, TileRole.Cap, 1f, 2, false).Tag("small", "lab");
            nurse.Doors.Add(W(0));
            nurse.FireExits.Add(E(0));
            list.Add(nurse);

            TileSpec closet = Room("Closet", 4, 6, TileRole.Cap, 1f, 2, false).Tag("small", "storage");
            closet.Doors.Add(N(0));
            closet.FireExits.Add(S(0));
            list.Add(closet);

            return list;
        }

        // ------------------------------------------------------------------ ramps

        private static List<TileSpec> Ramps(BiomeDef biome)
        {
            var list = new List<TileSpec>();
            // Three ramp widths, each 10 m long, with their spawn weights. Every ramp gets an
            // upper South doorway and a lower North doorway with Drop 4.4, so Specs neither clips
            // nor validates them.
            foreach ((string name, float w, float d, float wt) in new[]
        {
            ("Ramp", 4.6f, 10f, 2.6f),
            ("WideRamp", 5.6f, 10f, 1.6f),
            ("NarrowRamp", 3.6f, 10f, 1.8f),
        })
            {
                TileSpec s = Room(name, w, d, TileRole.Main, wt, 1, false, DunGen.TileRepeatMode.DisallowImmediate).Tag("ramp", "stairs");
                // NarrowRamp alone also gets the "narrowramp" and "nodoors" tags.
                if (name == "NarrowRamp")
                    s.Tag("narrowramp", "nodoors");
                // Branch weight is 35 % of the main weight: 2.6 gives 0.91.
                s.BranchWeight = wt * 0.35f;
                s.Drop = 4.4f;
                s.Doors.Add(S(0));
                s.LowerDoors.Add(N(0));
                list.Add(s);
            }
            return list;
        }

        private static List<TileSpec> OfficeAngledRamps(BiomeDef biome)
        {
            var list = new List<TileSpec>();
            foreach (bool mirror in new[] { false, true })
            {
                TileSpec s = Room(mirror ? "AngledRampB" : "AngledRamp", 10, 13, TileRole.Main, 1.1f, 1, false, DunGen.TileRepeatMode.DisallowImmediate).Tag("angledramp", "ramp", "stairs");
                if (mirror)
                    s.Tag("mirror");
                s.BranchWeight = 0.4f;
                s.Drop = 4.4f;
                // The mirrored ramp swaps the offsets. The plain one has its upper doorway at
                // S(−2) and lower at N(2); the mirrored one has S(2) and N(−2).
                float off = mirror ? -2f : 2f;
                s.Doors.Add(S(-off));
                s.LowerDoors.Add(N(off));
                list.Add(s);
            }
            return list;
        }

        /// <summary>Adds up to <paramref name="maxNew"/> extra doorways on walls that have none,
        /// so the generator can close loops.</summary>
        private static void AddConnections(TileSpec s, int maxNew, float connectionChance)
        {
            // Multi-level, Start and Cap tiles, and tiles tagged async, authored or fixeddoors,
            // keep their doorways and their connection chance. Every other tile gets the chance
            // set, even when no doorway fits.
            if (s.Drop > 0f || (s.Role & (TileRole.Start | TileRole.Cap)) != 0
                || s.Tags.Contains("async") || s.Tags.Contains("authored") || s.Tags.Contains("fixeddoors"))
                return;
            s.ConnectionChance = connectionChance;
            int added = 0;
            // Sides are tried in the order East, West, North, South. Any side that already has a
            // doorway is skipped, and at most one doorway is added per side.
            foreach (Side side in new[] { Side.East, Side.West, Side.North, Side.South })
            {
                if (added >= maxNew) break;
                if (s.Doors.Exists(d => d.Side == side)) continue;
                // wall is the length of that side: W for North and South, D for East and West.
                // Sides under 10 m get no new doorway.
                float wall = (side == Side.North || side == Side.South) ? s.W : s.D;
                if (wall < 10f) continue;
                // Candidates are the middle, then a quarter-length either way. The first one that
                // passes is used. Example: a 12 m wall tries 0, −3 and 3, and |3| + 2.8 = 5.8 ≤ 6
                // passes. On a 10 m wall ±2.5 + 2.8 = 5.3 > 5, so only the middle is tried.
                foreach (float off in new[] { 0f, -wall / 4f, wall / 4f })
                {
                    if (Mathf.Abs(off) + 2.8f > wall / 2f) continue;
                    // The new doorway must stay at least 3.6 m from a fire exit and 3 m from a
                    // vent on the same side.
                    if (s.FireExits.Exists(f => f.Side == side && Mathf.Abs(f.Offset - off) < 3.6f)
                        || s.Vents.Exists(v => v.Side == side && Mathf.Abs(v.Offset - off) < 3f)) continue;
                    // The strip in front of the new doorway must be clear of walls, blocks, holes and platforms.
                    Vector2 mouth = InsidePoint(s, side, off, 1.5f);
                    bool clear = true;
                    foreach (InteriorWall w in s.InteriorWalls)
                        if (SegmentDistance(mouth, w.A, w.B) < 2.6f) { clear = false; break; }
                    foreach (Vector4 b in s.Blocks)
                        if (new Vector2(Mathf.Max(0f, Mathf.Abs(mouth.x - b.x) - b.z / 2f), Mathf.Max(0f, Mathf.Abs(mouth.y - b.y) - b.w / 2f)).magnitude < 2.6f) { clear = false; break; }
                    foreach (FloorHole hole in s.Holes)
                        if (Mathf.Abs(mouth.x - hole.X) < hole.SX / 2f + 2.5f && Mathf.Abs(mouth.y - hole.Z) < hole.SZ / 2f + 2.5f) { clear = false; break; }
                    foreach (Platform pl in s.Platforms)
                        if (mouth.x > pl.X0 - 2.5f && mouth.x < pl.X1 + 2.5f && mouth.y > pl.Z0 - 2.5f && mouth.y < pl.Z1 + 2.5f) { clear = false; break; }
                    if (!clear) continue;
                    s.Doors.Add(new Slot(side, off));
                    added++;
                    // Stop at the first clear offset, so this side gets one doorway at most.
                    break;
                }
            }
        }

        /// <summary>
        /// The point depth metres inside the tile, straight in from the slot at offset off on the
        /// given side.
        /// </summary>
        private static Vector2 InsidePoint(TileSpec s, Side side, float off, float depth)
        {
            switch (side)
            {
                case Side.North: return new Vector2(off, s.D / 2 - depth);
                case Side.South: return new Vector2(off, -s.D / 2 + depth);
                case Side.East: return new Vector2(s.W / 2 - depth, off);
                default: return new Vector2(-s.W / 2 + depth, off);
            }
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            // t is the clamped projection of p onto the segment. A near-zero-length segment uses t
            // 0, the distance to A. Example: p (0, 0) and a segment from (1, −1) to (1, 1) give t
            // 0.5, closest point (1, 0), distance 1.
            float t = d.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
            return Vector2.Distance(p, a + d * t);
        }

        /// <summary>
        /// Rooms with thick or angled walls and rectangular blocks, added to both L0 sets.
        /// </summary>
        private static List<TileSpec> DetailPassRooms()
        {
            var list = new List<TileSpec>();

            TileSpec bookcase = Room("ArchRow", 16, 12, TileRole.Main, 0.9f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            bookcase.Doors.AddRange(new[] { S(-4), S(4), N(-2), E(-3), W(3) });
            // A 16 m, 0.35 m thick wall along z 0. Adding 8 converts x to distance from A, so the
            // three 2.6 m arched doorways sit 3, 8 and 13 m along, with head height DoorW (3.4).
            InteriorWall slotRow = new InteriorWall(-8, 0, 8, 0) { Thickness = 0.35f };
            foreach (float cx in new[] { -5f, 0f, 5f })
                slotRow.Openings.Add(new WallOpening { Kind = OpeningKind.Door, Center = cx + 8, Width = 2.6f, Bottom = 0f, Top = DoorW, Arch = true });
            bookcase.InteriorWalls.Add(slotRow);
            bookcase.Vents.Add(N(5));
            list.Add(bookcase);

            TileSpec window = Room("WindowCutRoom", 14, 12, TileRole.Main, 0.9f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            window.Doors.AddRange(new[] { W(0), S(-3), N(4), E(-2) });
            // Dr(−4, 1.6) on the wall from z −6 becomes a doorway 2 m along. The flat window added
            // next is 7.2 m along, at z 1.2.
            InteriorWall cutWall = VW(2, -6, 6, Dr(-4, 1.6f));
            cutWall.Thickness = PerimeterThickness;
            cutWall.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = 7.2f, Width = 3.8f, Bottom = 1.1f, Top = 2.7f, Flat = true });
            window.InteriorWalls.Add(cutWall);
            window.Vents.Add(S(4));
            list.Add(window);

            TileSpec angled = Room("AngledRoom", 16, 14, TileRole.Main, 0.9f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            angled.Doors.AddRange(new[] { S(-4), N(4), E(-4), W(3) });
            // A diagonal full-height wall and a shorter diagonal one only 1.15 m high.
            angled.InteriorWalls.Add(new InteriorWall(-3, -3, 3, 2) { Thickness = PerimeterThickness });
            angled.InteriorWalls.Add(new InteriorWall(4, -4.5f, 6, -1.5f) { Thickness = 0.2f, Height = 1.15f });
            angled.Vents.Add(N(-4));
            list.Add(angled);

            TileSpec skewed = Room("SkewedRoom", 16, 14, TileRole.Main, 0.9f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            skewed.Doors.AddRange(new[] { S(-5), N(-3), E(-1), W(3) });
            InteriorWall sliverWall = new InteriorWall(-6, -2, -1, 4) { Thickness = PerimeterThickness };
            // Both skewed walls put their single opening at half their own length.
            sliverWall.Openings.Add(new WallOpening { Kind = OpeningKind.Door, Center = sliverWall.Length / 2f, Width = 2.6f, Bottom = 0f, Top = 3.3f, Flat = true });
            skewed.InteriorWalls.Add(sliverWall);
            InteriorWall shearWall = new InteriorWall(2, -5, 5, -2.5f);
            shearWall.Thickness = 0.45f;
            shearWall.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = shearWall.Length / 2f, Width = 1.6f, Bottom = 1f, Top = 2.4f, Flat = true });
            skewed.InteriorWalls.Add(shearWall);
            // A short Chamfer diagonal, left untouched by ClipWallsAtDoorways.
            skewed.InteriorWalls.Add(new InteriorWall(4.5f, 6.9666667f, 7.9666667f, 4f) { Thickness = 0.15f, Chamfer = true });
            skewed.Vents.Add(S(5));
            list.Add(skewed);

            TileSpec tilted = Room("TiltedHall", 10, 20, TileRole.Main, PowerlineWeight, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            tilted.Doors.AddRange(new[] { S(0), N(2), E(-5), W(2) });
            tilted.InteriorWalls.Add(new InteriorWall(-5, -6, 0.5f, -3.5f) { Thickness = PerimeterThickness }); // inner corner gone
            tilted.InteriorWalls.Add(new InteriorWall(5, 0, -0.5f, 2.5f) { Thickness = PerimeterThickness }); // runs out into the outer wall
            tilted.InteriorWalls.Add(new InteriorWall(-5, 5.5f, -1, 7f) { Thickness = 0.25f }); // slanted end wall
            tilted.Vents.Add(E(6));
            list.Add(tilted);

            TileSpec staggered = Room("StaggeredRoom", 16, 12, TileRole.Main, 0.9f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            staggered.Doors.AddRange(new[] { S(-3), S(4), E(0), W(-2) });
            // Blocks are placed by dividing the listed x and z by 1.5, while their sizes stay as
            // listed. Example: (−9, 6, 3) becomes a 6 × 3 block at x −6, z (9 − 1.5) / 1.5 = 5.
            foreach ((float ox, float sx, float sz) in new[] { (-9f, 6f, 3f), (-2.75f, 6.5f, 1.5f), (3.75f, 6.5f, 3.9f), (9.5f, 5f, 2.1f) })
                staggered.Blocks.Add(new Vector4(ox / 1.5f, (9f - sz / 2f) / 1.5f, sx, sz));
            staggered.Vents.Add(E(3));
            list.Add(staggered);

            TileSpec counter = Room("CounterRoom", 18, 14, TileRole.Main | TileRole.Goal, PowerlineWeight, 3, true, DunGen.TileRepeatMode.Allow).Tag("lounge", "large");
            counter.Doors.AddRange(new[] { S(-5), S(4), N(-3), E(-2), W(3) });
            // Two 1.15 m high walls meeting at (3, 1) form an L.
            counter.InteriorWalls.Add(new InteriorWall(-6, 1, 3, 1) { Thickness = PerimeterThickness, Height = 1.15f });
            counter.InteriorWalls.Add(new InteriorWall(3, 1, 3, 4) { Thickness = PerimeterThickness, Height = 1.15f });
            counter.Blocks.Add(Pil(-6, -3, 1.1f));
            counter.Vents.Add(N(5));
            list.Add(counter);

            return list;
        }

        /// <summary>Every third eligible room from the office and home sets, re-tagged and
        /// re-weighted for use in this set.</summary>
        private static List<TileSpec> BorrowedRooms()
        {
            // keep lists the tags a borrowed room may retain. A room with any skip tag is not
            // borrowed at all.
            var list = new List<TileSpec>();
            string[] keep = { "hall", "large", "small", "lounge", "sparse" };
            string[] skip = { "authored", "async", "speakerroom", "stairs", "ramp", "balcony", "tall",
                              "fireroom", "pitroom", "platformroom", "checkin", "fixeddoors", "anomaly", "rohnerarch", "christmas",
                              "homeentrance", "poolentrance", "hidden", "sunken", "homeset" };
            // Walks source in order. A room counts as eligible only if it has no Look, no Drop, no
            // floor holes, is not a main entrance, carries no skip tag and is neither Start nor
            // Cap. Every third eligible room is taken, counting from the first (first, fourth,
            // seventh and so on). The count restarts for each call of Take.
            void Take(IEnumerable<TileSpec> source, string from)
            {
                int taken = 0;
                foreach (TileSpec s in source)
                {
                    if (s.Look != null || s.Drop > 0f || s.Holes.Count > 0 || s.MainEntrance) continue;
                    bool skipped = false;
                    foreach (string t in skip)
                        if (s.Tags.Contains(t)) skipped = true;
                    if (skipped || (s.Role & (TileRole.Start | TileRole.Cap)) != 0) continue;
                    if (taken++ % 3 != 0) continue;
                    // Tags are cut down to those in keep, and then "borrowed" is added.
                    var keptTags = new System.Collections.Generic.List<string>(s.Tags);
                    s.Tags.Clear();
                    foreach (string t in keptTags) if (System.Array.IndexOf(keep, t) >= 0) s.Tags.Add(t);
                    s.Tag("borrowed");
                    // The source id is put before the name, so "Bullpen" from OFF becomes
                    // "BorrowedOFFBullpen".
                    s.Name = "Borrowed" + from + s.Name;
                    // Height 0, no wall material keys, weight 0.8 for main and branch, and
                    // DisallowImmediate repeat.
                    s.Height = 0;
                    foreach (InteriorWall w in s.InteriorWalls) w.MaterialKey = null;
                    s.MainWeight = s.BranchWeight = PowerlineWeight;
                    s.Repeat = DunGen.TileRepeatMode.DisallowImmediate;
                    list.Add(s);
                }
            }
            // The office sources are built fresh by these calls, so the changes made in Take do
            // not reach the OFF biome's own list.
            Take(OfficeFloor(), "OFF");
            Take(MoreOfficeRooms(), "OFF");
            Take(HomeLayouts.Specs(), "HOME");
            return list;
        }
        // ------------------------------------------------------------------ validation

        private sealed class Seg
        {
            /// <summary>
            /// One wall for the clearance checks: its axis-aligned bounds (a zero-width line for
            /// straight walls), thickness, direction and whether it is one of the four outer walls.
            /// </summary>
            public Box Bounds;
            public float Thickness;
            public bool Vertical;
            public bool Perimeter;
        }
        private struct Box { public float X0, X1, Z0, Z1; }

        /// <summary>
        /// Box helpers: WallBox spans a wall's end points, RectBox a block's rectangle from centre
        /// and size, and PointBox a single point.
        /// </summary>
        private static Box BoxOf(float x0, float x1, float z0, float z1) => new Box { X0 = x0, X1 = x1, Z0 = z0, Z1 = z1 };
        private static Box WallBox(InteriorWall w) => BoxOf(Mathf.Min(w.A.x, w.B.x), Mathf.Max(w.A.x, w.B.x),
                                                            Mathf.Min(w.A.y, w.B.y), Mathf.Max(w.A.y, w.B.y));
        private static Box RectBox(Vector4 b) => BoxOf(b.x - b.z / 2, b.x + b.z / 2, b.y - b.w / 2, b.y + b.w / 2);
        private static Box PointBox(Vector2 p) => BoxOf(p.x, p.x, p.y, p.y);

        /// <summary>
        /// Straight-line distance between two boxes, 0 when they touch or overlap. Example: x 0..1
        /// and x 3..4 with matching Z give dx 2, dz 0, so 2.
        /// </summary>
        private static float Gap(Box a, Box b)
        {
            float dx = Mathf.Max(0, Mathf.Max(a.X0 - b.X1, b.X0 - a.X1));
            float dz = Mathf.Max(0, Mathf.Max(a.Z0 - b.Z1, b.Z0 - a.Z1));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// True when v is an even whole number within tolerance: 12 gives 6.0, true; 11 gives 5.5,
        /// false.
        /// </summary>
        private static bool IsEven(float v) => Mathf.Abs(v / 2f - Mathf.Round(v / 2f)) < 0.0001f;

        private static float SideLength(TileSpec s, Side side) => (side == Side.North || side == Side.South) ? s.W : s.D;
        /// <summary>
        /// The point on the outer wall line where a slot sits. Inward is the unit vector pointing
        /// into the tile from that side.
        /// </summary>
        private static Vector2 SlotPoint(TileSpec s, Slot f) => f.Side == Side.North ? new Vector2(f.Offset, s.D / 2) :
            f.Side == Side.South ? new Vector2(f.Offset, -s.D / 2) : f.Side == Side.East ? new Vector2(s.W / 2, f.Offset) : new Vector2(-s.W / 2, f.Offset);
        private static Vector2 Inward(Side side) => side == Side.North ? Vector2.down : side == Side.South ? Vector2.up :
            side == Side.East ? Vector2.left : Vector2.right;

        /// <summary>
        /// Checks the whole list for one biome and only logs: duplicate names, a total outside 10
        /// to 40, fewer than 3 caps or 2 goal rooms, and a Start count other than 1 (or 0 when the
        /// biome cannot start).
        /// </summary>
        private static void ValidateSet(List<TileSpec> list, BiomeDef biome)
        {
            var names = new HashSet<string>();
            int caps = 0, goals = 0, starts = 0;
            foreach (TileSpec s in list)
            {
                if ((s.Role & TileRole.Cap) != 0) caps++;
                if ((s.Role & TileRole.Goal) != 0) goals++;
                if ((s.Role & TileRole.Start) != 0) starts++;
                if (!names.Add(s.Name)) Plugin.Log.LogWarning("Layout " + biome.Id + ": duplicate spec name " + s.Name);
            }
            if (list.Count < 10 || list.Count > 40)
                Plugin.Log.LogWarning($"Layout {biome.Id}: {list.Count} specs (want 10..40)");
            if (caps < 3)
                Plugin.Log.LogWarning($"Layout {biome.Id}: {caps} caps (want >= 3)");
            if (goals < 2)
                Plugin.Log.LogWarning($"Layout {biome.Id}: {goals} goal rooms (want >= 2)");
            if (starts != (biome.CanStart ? 1 : 0))
                Plugin.Log.LogWarning($"Layout {biome.Id}: {starts} start specs (want {(biome.CanStart ? 1 : 0)})");
        }

        /// <summary>Enforces the content rules: sizes, clearances, reachability.</summary>
        private static void Validate(TileSpec s, BiomeDef biome)
        {
            // Gathers every problem in issues and logs each one with the biome and tile name at
            // the end. The tile itself is never changed.
            var issues = new List<string>();
            float hw = s.W / 2f, hd = s.D / 2f;
            bool isStart = (s.Role & TileRole.Start) != 0, isCap = (s.Role & TileRole.Cap) != 0, isGoal = (s.Role & TileRole.Goal) != 0;

            if (!IsEven(s.W) || !IsEven(s.D) || s.W < 4 || s.W > 24 || s.D < 4 || s.D > 24)
                issues.Add($"footprint {s.W}x{s.D} must be even and within 4..24 m");
            if (s.Role == 0)
                issues.Add("no role");
            if (s.MainEntrance != isStart) issues.Add("MainEntrance belongs to the Start role and nowhere else");
            if (s.MainEntrance && !biome.CanStart) issues.Add("start room in a biome that cannot start");
            if (s.MinScrap < 1 || s.MinScrap > 3) issues.Add($"MinScrap {s.MinScrap} outside 1..3");
            if (isCap && s.MinScrap != 2) issues.Add("caps use MinScrap 2");
            if (isGoal && s.Repeat != DunGen.TileRepeatMode.DisallowImmediate)
                issues.Add("goal rooms should be DisallowImmediate");
            // A tile of 32 m² or less, such as 4 × 8, must have hazards off, as must the Start
            // tile.
            if ((isStart || s.W * s.D <= 32f) && s.Hazards) issues.Add("Hazards must be off on the Start and tiny tiles");

            // Caps need exactly one doorway, Start at least three, all others at least two.
            int minDoors = isCap ? 1 : isStart ? 3 : 2;
            if (isCap ? s.Doors.Count != 1 : s.Doors.Count < minDoors)
                issues.Add($"has {s.Doors.Count} doors, needs {(isCap ? "exactly 1" : ">= " + minDoors)}");
            foreach (Slot d in s.Doors)
            {
                float len = SideLength(s, d.Side) / 2f;
                // A doorway's half-width of 1.7 plus 0.5 m of wall must fit inside half the side.
                // On a 12 m side, for example, |offset| may be at most 3.8.
                if (Mathf.Abs(d.Offset) + 1.7f + 0.5f > len + Eps)
                    issues.Add($"door {d.Side} {d.Offset} does not fit the wall");
                if (isStart && d.Side == Side.South) issues.Add("the Start room may not have a South door");
            }
            for (int a = 0; a < s.Doors.Count; a++)
                for (int b = a + 1; b < s.Doors.Count; b++)
                {
                    Slot x = s.Doors[a], y = s.Doors[b];
                    // Two doorways on one side need centres at least 4.39 m apart: two half-widths
                    // of 1.7 plus about a metre of wall.
                    if (x.Side == y.Side && Mathf.Abs(x.Offset - y.Offset) < 4.39f)
                        issues.Add($"doors on {x.Side} at {x.Offset} and {y.Offset} overlap or leave less than 1 m of wall");
                }

            CheckSlots(s, s.FireExits, "fire exit", isStart, issues);
            CheckSlots(s, s.Vents, "vent", isStart, issues);
            foreach (Slot f in s.FireExits)
                foreach (Slot v in s.Vents)
                    if (f.Side == v.Side && Mathf.Abs(f.Offset - v.Offset) < 1.49f)
                        issues.Add($"fire exit and vent share a spot on {f.Side}");

            var segs = new List<Seg>();
            var doorPoints = new List<Vector2>();
            foreach (Slot d in s.Doors) doorPoints.Add(SlotPoint(s, d));
            // The four outer walls are added as zero-thickness boxes along x = ±hw and z = ±hd,
            // with PerimeterThickness. Pairs of outer walls are never compared with each other.
            Box[] perimeter = { BoxOf(-hw, hw, hd, hd), BoxOf(-hw, hw, -hd, -hd), BoxOf(hw, hw, -hd, hd), BoxOf(-hw, -hw, -hd, hd) };
            foreach (Box p in perimeter)
                segs.Add(new Seg { Bounds = p, Thickness = PerimeterThickness, Vertical = p.X0 == p.X1, Perimeter = true });

            for (int i = 0; i < s.InteriorWalls.Count; i++)
            {
                InteriorWall w = s.InteriorWalls[i];
                string tag = $"wall {i} ({w.A.x},{w.A.y})-({w.B.x},{w.B.y})";
                // A wall counts as vertical or horizontal by its end points within Eps. Diagonal
                // walls, and walls shorter than 0.5 m, get an issue and skip the remaining wall
                // checks.
                bool vertical = Mathf.Abs(w.A.x - w.B.x) < Eps, horizontal = Mathf.Abs(w.A.y - w.B.y) < Eps;
                if (vertical == horizontal || w.Length < 0.5f)
                {
                    issues.Add(tag + " must be axis aligned and at least 0.5 m long");
                    continue;
                }
                if (!Inside(w.A, hw, hd) || !Inside(w.B, hw, hd)) issues.Add(tag + " leaves the tile");
                float len = w.Length;
                var sorted = new List<WallOpening>(w.Openings);
                sorted.Sort((x, y) => x.Center.CompareTo(y.Center));
                foreach (WallOpening o in sorted)
                {
                    // Each opening must keep PerimeterThickness of solid wall at both ends. On an
                    // 8 m wall, for example, a 1.2 m doorway centred at 4 m leaves 3.4 m each
                    // side.
                    if (o.Center - o.Width / 2 < PerimeterThickness - 0.01f || o.Center + o.Width / 2 > len - PerimeterThickness + Eps)
                        issues.Add($"{tag}: opening at {o.Center} does not fit");
                    if (o.Kind == OpeningKind.Door)
                    {
                        if (o.Width < 1.19f)
                            issues.Add(tag + ": door narrower than 1.2 m");
                        if (Mathf.Abs(o.Top - 2.2f) > Eps || o.Bottom > Eps)
                            issues.Add(tag + ": door should be 0..2.2 m tall");
                    }
                    else if (o.Bottom < 0.79f || o.Bottom > 1.01f || o.Top < 1.89f || o.Top > 2.11f)
                        issues.Add($"{tag}: window sill/head should be about 0.9 m / 2.0 m");
                }
                // Openings are checked in centre order. Each gap between neighbouring edges must
                // be at least 0.6 m.
                for (int k = 1; k < sorted.Count; k++)
                {
                    WallOpening prev = sorted[k - 1], now = sorted[k];
                    if (now.Center - now.Width / 2 - (prev.Center + prev.Width / 2) < 0.6f - 0.01f)
                        issues.Add($"{tag}: openings overlap or leave under 0.6 m between them");
                }
                segs.Add(new Seg { Bounds = WallBox(w), Thickness = w.Thickness, Vertical = vertical, Perimeter = false });
                foreach (WallOpening o in w.Openings)
                    if (o.Kind == OpeningKind.Door)
                        doorPoints.Add(w.A + (w.B - w.A) / len * o.Center);
            }

            // Compares every pair of walls. Touching perpendicular walls are joints and are
            // skipped. Otherwise the clear width is the box gap minus half of each thickness. Two
            // parallel 0.3 m walls 1.4 m apart leave 1.1 m, under MinWallGap.
            for (int a = 0; a < segs.Count; a++)
                for (int b = a + 1; b < segs.Count; b++)
                {
                    Seg p = segs[a], q = segs[b];
                    if (p.Perimeter && q.Perimeter) continue; // corners
                    float gap = Gap(p.Bounds, q.Bounds);
                    if (gap < Eps && p.Vertical != q.Vertical)
                        continue; // perpendicular walls touching form a joint, not a gap
                    float clear = gap - (p.Thickness + q.Thickness) / 2f;
                    if (clear < MinWallGap - 0.01f)
                        issues.Add($"walls {SegName(segs, a)} and {SegName(segs, b)} leave {clear:F2} m clear (need {MinWallGap} m)");
                }

            // No interior wall may come within 2 m of an outer doorway's point on the wall line.
            foreach (Slot d in s.Doors)
            {
                Box dp = PointBox(SlotPoint(s, d));
                foreach (Seg w in segs)
                    if (!w.Perimeter && Gap(dp, w.Bounds) < 2 - 0.01f)
                        issues.Add($"interior wall within 2 m of the {d.Side} {d.Offset} doorway");
            }
            // For the Start tile, the main entrance is taken as the middle of the South wall, (0,
            // −hd). Interior walls and blocks must stay 3 m from it.
            if (isStart)
            {
                Box ep = PointBox(new Vector2(0, -hd));
                foreach (Seg w in segs)
                    if (!w.Perimeter && Gap(ep, w.Bounds) < 3 - 0.01f)
                        issues.Add("interior wall within 3 m of the main entrance");
                foreach (Vector4 b in s.Blocks)
                    if (Gap(ep, RectBox(b)) < 3 - 0.01f)
                        issues.Add("block within 3 m of the main entrance");
            }

            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Vector4 b = s.Blocks[i];
                string tag = $"block {i} ({b.x},{b.y})";
                // Blocks must be 0.4 to 1.0 m on each side, stay inside the tile, stand 1.5 m from
                // any wall face and from any doorway point (outer or in an interior wall), and be
                // at least 0.5 m from each other.
                if (b.z < 0.4f - 0.01f || b.z > 1f + 0.01f || b.w < 0.4f - 0.01f || b.w > 1f + 0.01f)
                    issues.Add(tag + " must be 0.4..1.0 m");
                if (Mathf.Abs(b.x) + b.z / 2 > hw || Mathf.Abs(b.y) + b.w / 2 > hd)
                    issues.Add(tag + " leaves the tile");
                Box bp = RectBox(b);
                foreach (Seg w in segs)
                    if (Gap(bp, w.Bounds) - w.Thickness / 2 < 1.5f - 0.01f)
                        issues.Add(tag + " is within 1.5 m of a wall");
                foreach (Vector2 dp in doorPoints)
                    if (Gap(bp, PointBox(dp)) < 1.5f - 0.01f)
                        issues.Add(tag + " is within 1.5 m of a doorway");
                for (int j = i + 1; j < s.Blocks.Count; j++)
                    if (Gap(bp, RectBox(s.Blocks[j])) < 0.5f)
                        issues.Add($"{tag} and block {j} are too close together");
            }

            // The flood fill runs last and adds its findings to the same issue list.
            CheckReachability(s, issues);

            foreach (string issue in issues)
                Plugin.Log.LogWarning("Layout " + biome.Id + "/" + s.Name + ": " + issue);
        }

        private static string SegName(List<Seg> segs, int i) => segs[i].Perimeter ? "perimeter" : $"interior#{i}";

        /// <summary>
        /// True when p lies within the footprint, allowing Eps on each side.
        /// </summary>
        private static bool Inside(Vector2 p, float hw, float hd) => Mathf.Abs(p.x) <= hw + Eps && Mathf.Abs(p.y) <= hd + Eps;

        /// <summary>
        /// Runs the same rules for fire exits and vents. Each must be 1.5 m from a corner and 3.19
        /// m from a same-side doorway centre (half a doorway plus 1.5 m). On the Start tile one may
        /// not sit within 3 m of the middle of the South wall.
        /// </summary>
        private static void CheckSlots(TileSpec s, List<Slot> slots, string kind, bool isStart, List<string> issues)
        {
            foreach (Slot f in slots)
            {
                float len = SideLength(s, f.Side) / 2;
                if (Mathf.Abs(f.Offset) > len - 1.5f + Eps)
                    issues.Add($"{kind} {f.Side} {f.Offset} is within 1.5 m of a corner");
                foreach (Slot d in s.Doors)
                    if (d.Side == f.Side && Mathf.Abs(f.Offset - d.Offset) < 3.19f)
                        issues.Add($"{kind} {f.Side} {f.Offset} is within 1.5 m of the doorway at {d.Offset}");
                if (isStart && f.Side == Side.South && Mathf.Abs(f.Offset) < 3 - 0.01f)
                    issues.Add(kind + " on the South wall is within 3 m of the main entrance");
            }
        }

        /// <summary>
        /// Blocked means inside a block's rectangle, or within half a wall's thickness plus 0.05 m
        /// of its centre line. The exception is where the point lies along the wall inside a
        /// doorway opening. Windows never unblock.
        /// </summary>
        private static bool Blocked(TileSpec s, float x, float z)
        {
            foreach (Vector4 b in s.Blocks)
                if (Mathf.Abs(x - b.x) < b.z / 2 && Mathf.Abs(z - b.y) < b.w / 2) return true;
            var p = new Vector2(x, z);
            foreach (InteriorWall w in s.InteriorWalls)
            {
                float len = w.Length;
                if (len <= 0f) continue;
                // along is the distance from A along the wall. closest clamps it to the wall's
                // length, so points beyond an end are measured from that end.
                Vector2 dir = (w.B - w.A) / len;
                float along = Vector2.Dot(p - w.A, dir);
                Vector2 closest = w.A + dir * Mathf.Clamp(along, 0f, len);
                if (Vector2.Distance(p, closest) > w.Thickness / 2 + 0.05f) continue;
                bool inHole = false;
                foreach (WallOpening o in w.Openings)
                    if (o.Kind == OpeningKind.Door && Mathf.Abs(along - o.Center) <= o.Width / 2) { inHole = true; break; }
                if (!inHole) return true;
            }
            return false;
        }

        private static void CheckReachability(TileSpec s, List<string> issues)
        {
            if (s.Doors.Count == 0)
                return;
            float hw = s.W / 2f, hd = s.D / 2f;
            const float step = SampleStep, clearance = 0.3f;
            // Samples start 0.3 m in from the West and South walls and step 0.1 m, so the grid
            // spans the floor less 0.3 m at each edge.
            float x0 = -hw + PerimeterThickness, z0 = -hd + PerimeterThickness;
            int nx = Mathf.FloorToInt((s.W - 2 * clearance) / step) + 1;
            int nz = Mathf.FloorToInt((s.D - 2 * clearance) / step) + 1;
            var open = new bool[nx, nz];
            int sampleCount = 0;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    open[i, j] = !Blocked(s, x0 + i * step, z0 + j * step);
                    if (open[i, j]) sampleCount++;
                }

            var seeds = new List<int>();
            foreach (Slot f in s.Doors)
            {
                // Each doorway's seed is the sample nearest a point 0.5 m inside it, with the
                // index clamped into the grid. A seed on a blocked sample becomes an issue and is
                // not used.
                Vector2 p = SlotPoint(s, f) + Inward(f.Side) * 0.5f;
                int i = Mathf.Clamp(Mathf.RoundToInt((p.x - x0) / step), 0, nx - 1);
                int j = Mathf.Clamp(Mathf.RoundToInt((p.y - z0) / step), 0, nz - 1);
                if (!open[i, j]) { issues.Add($"doorway {f.Side} {f.Offset} is blocked on the inside"); continue; }
                // A cell is stored as i × nz + j and decoded with / nz and % nz.
                seeds.Add(i * nz + j);
            }
            if (seeds.Count == 0) return;

            var visited = new bool[nx, nz];
            var queue = new Queue<int>();
            // Breadth-first search from the first seed only, through the four neighbouring
            // samples. Every other seed must be reached from it.
            visited[seeds[0] / nz, seeds[0] % nz] = true;
            queue.Enqueue(seeds[0]);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue(), i = cell / nz, j = cell % nz;
                TryVisit(i + 1, j, open, visited, queue, nx, nz);
                TryVisit(i - 1, j, open, visited, queue, nx, nz);
                TryVisit(i, j + 1, open, visited, queue, nx, nz);
                TryVisit(i, j - 1, open, visited, queue, nx, nz);
            }
            foreach (int cell in seeds)
                if (!visited[cell / nz, cell % nz])
                    issues.Add("a doorway cannot be reached from the other doorways on foot");

            // Open samples the search never reached are floor that no doorway connects to, such as
            // a room walled off without a door.
            int unreachable = 0;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                    if (open[i, j] && !visited[i, j]) unreachable++;
            if (unreachable > 0)
                issues.Add($"{unreachable} floor samples are sealed off from every doorway (enclosed room with no door)");
        }

        private static void TryVisit(int i, int j, bool[,] open, bool[,] visited, Queue<int> queue, int nx, int nz)
        {
            // A cell is marked visited when queued, not when dequeued, so each sample enters the
            // queue at most once.
            if (i < 0 || j < 0 || i >= nx || j >= nz || !open[i, j] || visited[i, j]) return;
            visited[i, j] = true;
            queue.Enqueue(i * nz + j);
        }
    }
}
