/*
 * Defines a fixed catalogue of room specs for a Level 0 style layout and two passes that edit a
 * spec after it is built. Each room method starts from a base spec made by Room, then adds doors,
 * interior walls with openings, rectangular blocks, fire exits and vents, in tile coordinates
 * centred on the room. In those coordinates x spans W and the second axis spans D, and north is
 * the +D/2 edge. ClipWallsAtDoorways shortens or deletes interior walls that run into a doorway's
 * approach. AddConnections adds doors on unused sides where a probe point just inside the wall is
 * clear of geometry. InsidePoint and SegmentDistance are the geometry helpers for that probe.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class LayoutLibrary
    {
        /// <summary>
        /// A wall is checked against a door only if its across coordinate lies within this distance
        /// of the door's offset, so the band is about 4.2 m wide around the door.
        /// </summary>
        private const float ClipBand = 2.1000001f;
        /// <summary>
        /// Depth, measured inward from the door's edge, that must stay free of wall. Walls that
        /// reach closer than this are cut back to exactly this depth.
        /// </summary>
        private const float ClipDepth = 1.4f;
        private const float PowerlineWeight = 0.8f;
        private const float L0DLowCeiling = 3.9f;
        /// <summary>
        /// Tolerance for treating a wall's two end coordinates as equal, that is, for a wall to
        /// count as running straight inward from a side.
        /// </summary>
        private const float Eps = 0.01f;
        internal const string PlannedTag = "planned";
        internal const float PlannedDoorW = 2f;
        private const float DoorW = 3.4f;
        /// <summary>
        /// Also used as the margin an opening must keep from either end of a wall after clipping,
        /// and as the thickness ArcadeWall gives its wall.
        /// </summary>
        private const float PerimeterThickness = 0.3f;
        private const float MinWallGap = 1.2f;
        private const float SampleStep = 0.1f;
        internal const string NoEnlargeTag = "noenlarge";
        internal const string L0VariationTag = "l0variation";
        internal const string Ambient85Tag = "ambient85";
        internal const string LitOnlyTag = "litonly";
        private const string HomeWoodFloor = "l0_game_wood_floor";
        internal const float BrickWallZ = 7f;
        internal const float BrickGateX = -0.6f;
        internal const float BrickGateW = 2.27f;
        internal const float BrickGateH = 3.51f;
        private const float TestBoost = 1f;
        private const float UnusualWeight = 0.35f;
        private const float HouseWeight = 0.35f;
        private const float TallWeight = 0.45f;
        private const float RareTallWeight = 0.15f;
        internal const string L0BasementTag = "l0basement";
        private const float PhotoTestBoost = 1f;

        // Interior walls that run into a doorway's approach are cut back (or removed) so the doorway stays clear.
        private static void ClipWallsAtDoorways(TileSpec s)
        {
            // Half sizes give the room's edges, since walls and doors are placed relative to the
            // room centre.
            float halfW = s.W / 2f;
            float halfD = s.D / 2f;
            foreach (Slot door in s.Doors)
            {
                bool northSouth = door.Side == Side.North || door.Side == Side.South;
                // Coordinate of the wall the door sits in. For example, a north door in a room
                // with D = 12 has edge = 6.
                float edge = door.Side == Side.North ? halfD : door.Side == Side.South ? -halfD : door.Side == Side.East ? halfW : -halfW;
                // Sign that turns "distance from the edge" into a positive depth into the room.
                // North and east edges sit on the positive side, so moving inward decreases the
                // coordinate.
                float inward = door.Side == Side.North || door.Side == Side.East ? -1f : 1f;
                // The loop walks backwards so that RemoveAt does not shift walls that have not
                // been checked yet.
                for (int i = s.InteriorWalls.Count - 1; i >= 0; i--)
                {
                    InteriorWall wall = s.InteriorWalls[i];
                    // Chamfer walls are left alone, so diagonal corner pieces are never clipped.
                    if (wall.Chamfer) continue;
                    float acrossA = northSouth ? wall.A.x : wall.A.y;
                    float acrossB = northSouth ? wall.B.x : wall.B.y;
                    // Only walls perpendicular to the door's side (both ends share the across
                    // coordinate) and near the door's offset can block its approach.
                    if (Mathf.Abs(acrossA - acrossB) > Eps || Mathf.Abs(acrossA - door.Offset) > ClipBand) continue;

                    float alongA = northSouth ? wall.A.y : wall.A.x;
                    float alongB = northSouth ? wall.B.y : wall.B.x;
                    // Depth of each end inward from the door's edge. For a north door with edge 6
                    // and ends at 5.5 and 2, the depths are 0.5 and 4.
                    float depthA = (alongA - edge) * inward;
                    float depthB = (alongB - edge) * inward;
                    // If even the nearer end is at least ClipDepth deep, the wall stops short of
                    // the approach and is kept as is.
                    if (Mathf.Min(depthA, depthB) >= ClipDepth) continue;

                    // A wall that never goes deeper than 1.7 m would be almost nothing once
                    // clipped, so it is removed outright.
                    if (Mathf.Max(depthA, depthB) <= 1.7f)
                    {
                        s.InteriorWalls.RemoveAt(i);
                        Plugin.Log.LogInfo("[Layout] " + s.Name + ": a wall wholly inside a doorway's way removed.");
                        continue;
                    }

                    // New position for the nearer end. In the north door example, cut = 6 - 1.4 =
                    // 4.6, so the end at 5.5 moves to 4.6 and the wall loses 0.9 m.
                    float cut = edge + inward * ClipDepth;
                    // The end with the smaller depth is the one inside the approach, so it is the
                    // one that moves.
                    bool moveA = depthA < depthB;
                    float oldLength = wall.Length;
                    if (northSouth)
                    {
                        if (moveA) wall.A = new Vector2(wall.A.x, cut);
                        else wall.B = new Vector2(wall.B.x, cut);
                    }
                    else if (moveA)
                    {
                        wall.A = new Vector2(cut, wall.A.y);
                    }
                    else
                    {
                        wall.B = new Vector2(cut, wall.B.y);
                    }
                    // Length lost, taken from the change in wall.Length. It is used to re-place
                    // openings.
                    float removed = oldLength - wall.Length;
                    for (int o = wall.Openings.Count - 1; o >= 0; o--)
                    {
                        WallOpening opening = wall.Openings[o];
                        // Opening centres are shifted by the removed length only when end A moves,
                        // which keeps them at the same place along the wall. A move of end B
                        // leaves the centres unchanged.
                        if (moveA) opening.Center -= removed;
                        // Any opening that now comes within PerimeterThickness of either end, or
                        // overruns an end, is dropped. The rest are written back into the list.
                        if (opening.Center - opening.Width / 2f < PerimeterThickness || opening.Center + opening.Width / 2f > wall.Length - PerimeterThickness)
                            wall.Openings.RemoveAt(o);
                        else
                            wall.Openings[o] = opening;
                    }
                    Plugin.Log.LogInfo($"[Layout] {s.Name}: an interior wall ran into its {door.Side} doorway; cut back {removed:0.0} m so the doorway is clear.");
                }
            }
        }

        /// <summary>
        /// Builds six ordinary lounge and hall rooms. Each has its own doors, interior walls or
        /// pillars, one fire exit and one vent.
        /// </summary>
        private static List<TileSpec> MoreLevelZeroRooms()
        {
            var rooms = new List<TileSpec>();

            TileSpec colonnade = Room("Colonnade", 20f, 12f, TileRole.Main, 1.2f, 2, true, TileRepeatMode.Allow).Tag("lounge");
            colonnade.Doors.AddRange(new[] { W(0f), E(0f), N(-5f), S(5f) });
            // Pillar positions as (x, z, size) tuples in two staggered rows, one either side of
            // the room's centre line.
            foreach (var (x, z, size) in new[] { (-6.5f, 2.2f, 0.6f), (-1f, 2.4f, 0.9f), (3.5f, 2f, 0.6f), (-4f, -2.8f, 0.9f), (0.5f, -2.6f, 0.6f), (5.5f, -3f, 0.9f) })
                colonnade.Blocks.Add(Pil(x, z, size));
            // The fire exit takes the north offset mirroring the north door at -5, and the vent on
            // the south mirrors the south door.
            colonnade.FireExits.Add(N(5f));
            colonnade.Vents.Add(S(-5f));
            rooms.Add(colonnade);

            TileSpec split = Room("SplitRoom", 16f, 12f, TileRole.Main, 1.2f, 2, true, TileRepeatMode.Allow).Tag("lounge");
            split.Doors.AddRange(new[] { S(-5f), N(5f), W(-4f) });
            split.InteriorWalls.Add(VW(0f, -6f, 1.5f));
            split.InteriorWalls.Add(HW(-1.5f, -8f, -4f));
            split.FireExits.Add(E(4f));
            split.Vents.Add(E(-4f));
            rooms.Add(split);

            TileSpec wideHall = Room("WideHall", 8f, 24f, TileRole.Main, 1.5f, 1, true, TileRepeatMode.Allow).Tag("hall");
            wideHall.Doors.AddRange(new[] { N(0f), S(0f), E(-6f), W(6f) });
            // A block given directly as a Vector4: centre x and z, then width in x and depth in z,
            // as AddConnections reads them.
            wideHall.Blocks.Add(new Vector4(-3.43f, 1f, 1.4f, 3f));
            wideHall.Blocks.Add(Pil(2.2f, 3f, 0.7f));
            wideHall.FireExits.Add(W(-6f));
            wideHall.Vents.Add(E(6f));
            rooms.Add(wideHall);

            // The only room in this set that can also serve as a goal, and it may not repeat
            // immediately.
            TileSpec fourCells = Room("FourCells", 16f, 16f, TileRole.Main | TileRole.Goal, 1f, 3, true, TileRepeatMode.DisallowImmediate).Tag("lounge");
            fourCells.Doors.AddRange(new[] { N(-4f), S(4f), E(-4f), W(4f) });
            // Two crossing walls split the square into four cells, and each wall carries two door
            // openings so that every cell can be reached.
            fourCells.InteriorWalls.Add(VW(1.2f, -8f, 8f, Dr(-4.5f, 2f), Dr(3.5f, 2f)));
            fourCells.InteriorWalls.Add(HW(-1.5f, -8f, 8f, Dr(-3f, 2f), Dr(4.5f, 2f)));
            fourCells.FireExits.Add(N(4f));
            fourCells.Vents.Add(S(-4f));
            rooms.Add(fourCells);

            TileSpec gallery = Room("LongGallery", 28f, 8f, TileRole.Main, 1f, 2, true, TileRepeatMode.Allow).Tag("lounge", "soffit");
            gallery.Doors.AddRange(new[] { W(0f), E(0f), N(-8f), S(8f) });
            foreach (float x in new[] { -8f, 0f, 8f })
                gallery.Blocks.Add(Pil(x, 0f, 0.8f));
            gallery.FireExits.Add(N(8f));
            gallery.Vents.Add(S(-8f));
            rooms.Add(gallery);

            TileSpec bay = Room("BayRoom", 14f, 14f, TileRole.Main, 1f, 2, true, TileRepeatMode.Allow).Tag("lounge");
            bay.Doors.AddRange(new[] { S(0f), W(-3f), E(-3f) });
            bay.InteriorWalls.Add(HW(3f, -7f, -2.5f));
            bay.InteriorWalls.Add(HW(3f, 2.5f, 7f));
            bay.Blocks.Add(Pil(0f, -2f, 0.7f));
            bay.FireExits.Add(N(0f));
            bay.Vents.Add(S(-4.5f));
            rooms.Add(bay);

            return rooms;
        }

        private static TileSpec RohnerRoom()
        {
            // Three short walls form a partial enclosure. The opening on the first wall is made
            // flat after the walls are added.
            TileSpec room = Room("RohnerRoom", 12f, 10f, TileRole.Main, 1.8f, 2, true, TileRepeatMode.Allow);
            room.Doors.AddRange(new[] { S(-3f), N(-3.5f), E(-2f), W(2.5f) });
            room.InteriorWalls.Add(VW(-1.5f, -5f, 1.5f, Dr(-1.8f, 1.5f)));
            room.InteriorWalls.Add(HW(1.5f, -1.5f, 1.2f));
            room.InteriorWalls.Add(VW(3.2f, 2.6f, 5f));
            // Every opening on every wall of this room is set to Flat, including any that VW or HW
            // might create, and is then written back into its list.
            foreach (InteriorWall wall in room.InteriorWalls)
            {
                for (int i = 0; i < wall.Openings.Count; i++)
                {
                    WallOpening opening = wall.Openings[i];
                    opening.Flat = true;
                    wall.Openings[i] = opening;
                }
            }
            return room;
        }

        /// <summary>
        /// Builds rooms whose interior walls carry arched openings, plus one room of thick square
        /// pillars.
        /// </summary>
        private static List<TileSpec> PhotoRooms()
        {
            var rooms = new List<TileSpec>();

            TileSpec arcade = Room("ArcadeHall", 8f, 20f, TileRole.Main, 1.2f, 2, true, TileRepeatMode.Allow).Tag("lounge");
            arcade.Doors.AddRange(new[] { N(-1.5f), S(2.5f), W(-4f), E(4f) });
            // One long wall down the hall becomes an arcade, with door bays chosen at 25% and 70%
            // of its length.
            arcade.InteriorWalls.Add(ArcadeWall(VW(1f, -10f, 10f), 25f, 70f));
            arcade.FireExits.Add(W(4f));
            arcade.Vents.Add(E(-4f));
            rooms.Add(arcade);

            TileSpec archBend = Room("ArchBendRoom", 14f, 12f, TileRole.Main | TileRole.Goal, 1f, 2, true, TileRepeatMode.DisallowImmediate).Tag("lounge");
            archBend.Doors.AddRange(new[] { S(2f), E(-2f), N(1f), W(2f) });
            // Two thin chamfered diagonal walls. Because Chamfer is set, ClipWallsAtDoorways never
            // shortens them.
            archBend.InteriorWalls.Add(new InteriorWall(3f, 5.9666667f, 6.9666667f, 2.5f) { Thickness = 0.15f, Chamfer = true });
            archBend.InteriorWalls.Add(new InteriorWall(-3.5f, -5.9666667f, -6.9666667f, -3f) { Thickness = 0.15f, Chamfer = true });
            InteriorWall archWall = VW(-3f, -1.5f, 6f);
            archWall.Thickness = 0.3f;
            // Two arched windows and one arched door sit along the thicker wall. The door's centre
            // at 3.85 falls between the windows at 1.6 and 6.1.
            foreach (float center in new[] { 1.6f, 6.1f })
                archWall.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = center, Width = 2.2f, Bottom = 1.1f, Top = 3.3f, Arch = true });
            archWall.Openings.Add(new WallOpening { Kind = OpeningKind.Door, Center = 3.85f, Width = 2.4f, Bottom = 0f, Top = 3.4f, Arch = true });
            archBend.InteriorWalls.Add(archWall);
            archBend.Blocks.Add(Pil(2.5f, -1.5f, 0.9f));
            archBend.FireExits.Add(W(4.5f));
            archBend.Vents.Add(S(5f));
            rooms.Add(archBend);

            TileSpec archWindow = Room("ArchWindowRoom", 14f, 12f, TileRole.Main, 1.1f, 2, true, TileRepeatMode.Allow).Tag("lounge", "radiator");
            archWindow.Doors.AddRange(new[] { W(-3f), E(0f), N(4f) });
            InteriorWall windowWall = VW(-2f, -6f, 3f);
            windowWall.Thickness = 0.25f;
            windowWall.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = 6f, Width = 3.2f, Bottom = 1.25f, Top = 3.6f, Arch = true });
            archWindow.InteriorWalls.Add(windowWall);
            archWindow.FireExits.Add(N(-4f));
            archWindow.Vents.Add(S(4f));
            rooms.Add(archWindow);

            TileSpec thickPillars = Room("ThickPillars", 16f, 16f, TileRole.Main, 1.1f, 2, true, TileRepeatMode.Allow).Tag("lounge");
            thickPillars.Doors.AddRange(new[] { N(-4f), S(4f), E(2f), W(-2f) });
            // Five 1.6 m square pillars, four placed roughly in the quadrants and one near the
            // centre.
            foreach (var (x, z) in new[] { (-4.4f, -3.6f), (3.6f, -4.3f), (-3.7f, 4.4f), (4.5f, 3.4f), (0.6f, 0.7f) })
                thickPillars.Blocks.Add(new Vector4(x, z, 1.6f, 1.6f));
            thickPillars.InteriorWalls.Add(HW(-1f, -8f, -6f));
            thickPillars.InteriorWalls.Add(VW(2f, 5f, 8f));
            thickPillars.FireExits.Add(N(4f));
            thickPillars.Vents.Add(S(-4f));
            rooms.Add(thickPillars);

            return rooms;
        }

        // A row of arched windows along the wall; the bays nearest the given percentages become doors.
        private static InteriorWall ArcadeWall(InteriorWall w, params float[] doorPcts)
        {
            // Any existing openings are discarded and replaced by a regular row of arched bays
            // every 1.8666667 m.
            w.Thickness = PerimeterThickness;
            w.Openings.Clear();
            float length = w.Length;
            var doorBays = new List<int>();
            foreach (float pct in doorPcts)
                doorBays.Add(Mathf.RoundToInt(length * pct / 100f / 1.8666667f));

            int bay = 0;
            // Bays start 1.1333333 m from the wall's start and stop before 0.93333334 m from its
            // end. A 20 m wall gets bays 0 to 9, with centres from 1.13 to 17.93 m.
            for (float center = 1.1333333f; center < length - 0.93333334f; center += 1.8666667f)
            {
                // A door bay is wider (2.4 m) and reaches the floor, while a window bay is 2 m
                // wide and starts 1.25 m up. Both share the 3.5 m top.
                bool isDoor = doorBays.Contains(bay);
                w.Openings.Add(new WallOpening
                {
                    Kind = isDoor ? OpeningKind.Door : OpeningKind.Window,
                    Center = center,
                    Width = isDoor ? 2.4f : 2f,
                    Bottom = isDoor ? 0f : 1.25f,
                    Top = 3.5f,
                    Arch = true
                });
                bay++;
            }
            return w;
        }

        /// <summary>
        /// A sunken room. Its single main door is on the upper level, and three doors sit on the
        /// lower level.
        /// </summary>
        private static TileSpec Overlook(BiomeDef biome)
        {
            TileSpec room = Room("Overlook", 22f, 26f, TileRole.Main, 0.7f, 3, true, TileRepeatMode.DisallowImmediate).Tag("balcony", "parapet", "large");
            room.BranchWeight = 0.3f;
            // Drop plus Height equals twice the biome's ceiling height (see KeepTotalHeight). For
            // a 3.9 m ceiling, that is 3.18 + 4.62 = 7.8.
            room.Drop = 4.62f;
            room.Height = KeepTotalHeight(biome);
            room.Doors.Add(N(-5f));
            room.LowerDoors.AddRange(new[] { S(4f), E(-6f), W(-4f) });
            // Four low, thin walls (1.7 m high) given by their two end points.
            foreach (var (ax, az, bx, bz) in new[] { (-3f, -8f, -3f, -3f), (3f, -2f, 8f, -2f), (5f, 1f, 5f, 5f), (-1f, 2f, 2f, 2f) })
                room.InteriorWalls.Add(new InteriorWall(ax, az, bx, bz) { Height = 1.7f, Thickness = 0.12f });
            // Hazards are turned off for this room.
            room.Hazards = false;
            return room;
        }

        private static TileSpec AsyncOutpostSpec()
        {
            // Local builders keep the window and door proportions consistent. Windows span 1.7 to
            // 3.5 m and doors span 0 to 3.3 m, and both are flat.
            WallOpening Win(float center, float width) =>
                new WallOpening { Kind = OpeningKind.Window, Center = center, Width = width, Bottom = 1.7f, Top = 3.5f, Flat = true };

            WallOpening Door(float center, float width) =>
                new WallOpening { Kind = OpeningKind.Door, Center = center, Width = width, Bottom = 0f, Top = 3.3f, Flat = true };

            // Builds a 0.35 m concrete wall and attaches each opening through With.
            InteriorWall Concrete(float ax, float az, float bx, float bz, WallOpening[] holes)
            {
                var wall = new InteriorWall(ax, az, bx, bz) { Thickness = 0.35f, MaterialKey = "async_concrete" };
                foreach (WallOpening hole in holes)
                    wall.With(hole);
                return wall;
            }

            // A large 32 m square room with no repeats. Its "async" tag makes AddConnections leave
            // its doors unchanged.
            TileSpec room = Room("AsyncOutpost", 32f, 32f, TileRole.Main, 0f, 3, false, TileRepeatMode.Disallow).Tag("async", "large");
            room.Doors.AddRange(new[] { S(0f), N(0f), E(-9f), W(9f) });
            float halfX = 9f;
            float halfZ = 7f;
            // The four concrete walls enclose an 18 by 14 box centred in the room. Openings are
            // placed along each wall from its first point, so on the 18 m south wall, windows at
            // 3.5 and 14.5 flank a central door at 9.
            room.InteriorWalls.Add(Concrete(-halfX, -halfZ, halfX, -halfZ, new[] { Win(3.5f, 5f), Door(halfX, 2.6f), Win(2f * halfX - 3.5f, 5f) }));
            // The north wall's only door is at 14, which is 5 m east of that wall's midpoint.
            room.InteriorWalls.Add(Concrete(-halfX, halfZ, halfX, halfZ, new[] { Door(halfX + 5f, 2.4f) }));
            // The side walls are 14 m long, so a window at halfZ = 7 sits at their middle.
            room.InteriorWalls.Add(Concrete(-halfX, -halfZ, -halfX, halfZ, new[] { Win(halfZ, 6f) }));
            room.InteriorWalls.Add(Concrete(halfX, -halfZ, halfX, halfZ, new[] { Win(halfZ, 6f) }));
            room.Vents.Add(W(-9f));
            return room;
        }

        private static TileSpec RohnerArchRoom(BiomeDef biome)
        {
            TileSpec room = Room("RohnerArchRoom", 16f, 40f, TileRole.Main, 1.4f, 4, true, TileRepeatMode.Disallow).Tag("rohnerarch", "authored", "large");
            // Five doors, two of them on the west side at opposite ends of the 40 m depth.
            room.Doors.AddRange(new[] { S(-3f), N(4f), W(-12f), W(11f), E(10f) });
            room.Vents.Add(E(-12f));
            return room;
        }

        private static TileSpec DeliveryShipRoomSpec(BiomeDef biome)
        {
            TileSpec room = Room("DeliveryShipRoom", 14f, 16f, TileRole.Main, 0.5f, 3, true, TileRepeatMode.Disallow).Tag("deliveryship", "large", "tall");
            room.BranchWeight = 0.25f;
            // Raised 2.8 m above the biome ceiling. If TallPaperFor returns null for the biome,
            // the wall texture falls back to "l0_wallpaper_tall".
            room.Height = biome.CeilingHeight + 2.8f;
            room.Look = biome.With(b =>
            {
                b.WallKey = TeldavexTextures.TallPaperFor(b.Id) ?? "l0_wallpaper_tall";
            });
            room.Doors.AddRange(new[] { S(-2f), N(2f), E(4f), W(-4f) });
            room.FireExits.Add(W(3f));
            room.Vents.Add(E(-3f));
            return room;
        }

        private static TileSpec PowerlineRoom(BiomeDef biome)
        {
            TileSpec room = Room("PowerlineRoom", 12f, 24f, TileRole.Main, PowerlineWeight, 3, true, TileRepeatMode.DisallowImmediate).Tag("powerline", "large");
            // One metre taller than the biome ceiling, with pilasters and arches turned off in its
            // look.
            room.Height = biome.CeilingHeight + 1f;
            room.Look = biome.With(b =>
            {
                b.Pilasters = false;
                b.Arches = false;
            });
            room.Doors.AddRange(new[] { S(3f), N(3f), W(1f), E(-5f), E(6f) });
            room.Vents.Add(W(-8f));
            return room;
        }

        private static IEnumerable<TileSpec> HomeEntranceSpecs(BiomeDef biome)
        {
            // Yields two entrance variants that share the same setup and differ only in their
            // extra doors. Because this is an iterator, each enumeration builds new specs.
            foreach (var (name, extraDoors) in new[] { ("HomeEntrance", new[] { E(-4f) }), ("HomeEntranceB", new[] { W(1.5f), E(-5f) }) })
            {
                TileSpec room = Room(name, 22f, 17f, TileRole.Main, 1f, 3, false, TileRepeatMode.Allow).Tag("homeentrance", "authored", "tall", "large");
                room.Height = 7.6f;
                room.Look = biome.With(b =>
                {
                    b.Pilasters = false;
                    b.Arches = false;
                    b.DeadPanelChance = 0f;
                    // The tall wallpaper replaces the biome's wall texture only when one exists
                    // for this biome. Otherwise the biome's own wall key stays.
                    if (TeldavexTextures.TallPaperFor(b.Id) != null)
                        b.WallKey = TeldavexTextures.TallPaperFor(b.Id);
                });
                // Doors are added in the order south, variant extras, north.
                room.Doors.Add(S(0f));
                room.Doors.AddRange(extraDoors);
                room.Doors.Add(N(0f));
                yield return room;
            }
        }

        private static TileSpec ChristmasRoomSpec(BiomeDef biome)
        {
            TileSpec room = Room("ChristmasRoom", 16f, 16f, TileRole.Main, 0.45f, 2, false, TileRepeatMode.Disallow).Tag("christmas", "authored", "large");
            room.BranchWeight = 0.4f;
            // Uses the biome with Id "L0" for its look when there is one, and otherwise the biome
            // passed in.
            BiomeDef look = BiomeLibrary.All.FirstOrDefault(x => x.Id == "L0") ?? biome;
            room.Look = look.With(b =>
            {
                b.DeadPanelChance = 1f;
                b.HumVolume = 0f;
                b.Arches = false;
                b.Pilasters = false;
            });
            float cut = 9f;
            // With cut = 9, this wall runs from (1, 8) to (8, 1), a diagonal that closes off the
            // north-east corner of the 16 m square.
            room.InteriorWalls.Add(new InteriorWall(cut - 8f, 8f, 8f, cut - 8f));
            room.Doors.AddRange(new[] { S(0f), N(-3f), E(-3f), W(3f) });
            return room;
        }

        private static TileSpec SpeakerRoomSpec(BiomeDef biome)
        {
            TileSpec room = Room("SpeakerRoom", 12f, 18f, TileRole.Main, 0.35f, 2, true, TileRepeatMode.Disallow).Tag("speakerroom", "authored", "tall", "large");
            room.BranchWeight = 0.3f;
            room.Height = 7f;
            // Same look fallback as ChristmasRoomSpec, then nearly every surface key is replaced
            // with a speaker-room texture.
            BiomeDef look = BiomeLibrary.All.FirstOrDefault(x => x.Id == "L0") ?? biome;
            room.Look = look.With(b =>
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
            room.Doors.AddRange(new[] { N(-3.5f), E(5.5f), S(2f) });
            room.Vents.Add(S(-3.5f));
            return room;
        }

        private static TileSpec StopSignRoom()
        {
            TileSpec room = Room("StopSignRoom", 12f, 12f, TileRole.Main, 0.3f, 1, true, TileRepeatMode.Disallow).Tag("stopsign");
            room.Doors.AddRange(new[] { N(0f), S(0f), E(0f) });
            room.FireExits.Add(W(-3f));
            room.Vents.Add(W(3f));
            return room;
        }

        /// <summary>
        /// Returns the room height that, together with the fixed 4.62 m drop, makes the total
        /// height twice the ceiling. A ceiling below 2.31 m would give a negative height.
        /// </summary>
        private static float KeepTotalHeight(BiomeDef biome)
        {
            return 2f * biome.CeilingHeight - 4.62f;
        }

        private static TileSpec BalconyHall(BiomeDef biome)
        {
            TileSpec room = Room("BalconyHall", 24f, 27f, TileRole.Main, 0.8f, 3, true, TileRepeatMode.DisallowImmediate).Tag("balcony", "large");
            room.BranchWeight = 0.3f;
            room.Drop = 4.62f;
            room.Height = KeepTotalHeight(biome);
            room.Doors.Add(N(5f));
            room.LowerDoors.AddRange(new[] { S(0f), E(-4f), W(-6f) });
            room.Hazards = false;
            return room;
        }

        private static TileSpec ChasmSpec(BiomeDef biome)
        {
            // A cap-only room with MainWeight and ConnectionChance set to zero. Its "fixeddoors"
            // tag keeps AddConnections away, leaving exactly four centred doors.
            TileSpec room = Room("Chasm", 32f, 32f, TileRole.Cap, 3f, 1, false, TileRepeatMode.Disallow).Tag("chasm", "authored", "fixeddoors", "large");
            room.MainWeight = 0f;
            room.ConnectionChance = 0f;
            room.Doors.AddRange(new[] { N(0f), S(0f), E(0f), W(0f) });
            return room;
        }

        private static TileSpec HomeChasmSpec(BiomeDef biome)
        {
            // Built directly rather than through Room, so each weight, the repeat mode, MinScrap
            // and Hazards are set explicitly here.
            var room = new TileSpec
            {
                Name = "HomeChasm",
                W = 30f,
                D = 30f,
                Role = TileRole.Main | TileRole.Cap,
                MainWeight = 0.06f,
                BranchWeight = 1.05f,
                ConnectionChance = 0.85f,
                Repeat = TileRepeatMode.Disallow,
                MinScrap = 1,
                Hazards = false,
                Height = TileFactory.HomeChasmTop + 1.6f
            };
            // The value Tag returns is not used here, so the call must act on room itself.
            room.Tag("homechasm", "authored", "fixeddoors", "large");
            room.Doors.AddRange(new[] { N(0f), S(0f), E(0f), W(0f) });
            room.Look = biome.With(b =>
            {
                b.WallKey = "home_wall_chasm";
            });
            return room;
        }

        private static TileSpec L0BalconyHall(BiomeDef biome)
        {
            TileSpec room = Room("AngledBalconyHall", 20f, 24f, TileRole.Main, 2f, 3, true, TileRepeatMode.DisallowImmediate).Tag("balcony", "l0balcony", "large");
            room.BranchWeight = 0.6f;
            room.Drop = 4.62f;
            room.Height = KeepTotalHeight(biome);
            room.Look = biome.With(b =>
            {
                // The dark balcony wallpaper is used only for biome "L0D". Every other biome gets
                // the L0 balcony wallpaper.
                b.WallKey = b.Id == "L0D" ? "dark_wallpaper_balcony" : "l0_wallpaper_balcony";
            });
            room.Doors.Add(N(1f));
            // North offset 1 is listed both as an upper door and as a lower door.
            room.LowerDoors.AddRange(new[] { S(-1f), E(-7f), W(-5.5f), N(1f) });
            room.Hazards = false;
            return room;
        }

        // Adds up to maxNew extra doors on sides that have none, where the approach is clear of walls,
        // blocks, floor holes, platforms, fire exits and vents.
        private static void AddConnections(TileSpec s, int maxNew, float connectionChance)
        {
            // Sunken rooms, start or cap rooms, and rooms tagged async, authored or fixeddoors
            // keep their doors unchanged, and their ConnectionChance is not set either.
            if (s.Drop > 0f || (s.Role & (TileRole.Start | TileRole.Cap)) != 0 || s.Tags.Contains("async") || s.Tags.Contains("authored") || s.Tags.Contains("fixeddoors"))
                return;

            // ConnectionChance is stored even if no door ends up being added.
            s.ConnectionChance = connectionChance;
            int added = 0;
            // East and west are tried first, so when maxNew is 1 a clear east or west side wins
            // over north and south. A maxNew of zero or less adds nothing.
            foreach (Side side in new[] { Side.East, Side.West, Side.North, Side.South })
            {
                if (added >= maxNew) break;
                // Only sides that have no door at all get a new one.
                if (s.Doors.Exists(d => d.Side == side)) continue;

                // North and south walls run along W, and east and west walls run along D.
                float length = side == Side.North || side == Side.South ? s.W : s.D;
                if (length < 10f) continue;

                // Candidates are tried in the order centre, then minus a quarter, then plus a
                // quarter. The first clear one is used.
                foreach (float off in new[] { 0f, -length / 4f, length / 4f })
                {
                    // Keeps a door at least 2.8 m from a corner. On a 10 m side, ±2.5 fails (2.5 +
                    // 2.8 > 5), so only the centre is tried. On a 12 m side, ±3 passes.
                    if (Mathf.Abs(off) + 2.8f > length / 2f) continue;
                    // Stays clear of fire exits within 3.6 m and vents within 3 m on the same
                    // side.
                    if (s.FireExits.Exists(f => f.Side == side && Mathf.Abs(f.Offset - off) < 3.6f)) continue;
                    if (s.Vents.Exists(v => v.Side == side && Mathf.Abs(v.Offset - off) < 3f)) continue;

                    // The probe point is 1.5 m inside the wall at the candidate offset. Every
                    // clearance test below is measured from it.
                    Vector2 inside = InsidePoint(s, side, off, 1.5f);
                    bool clear = true;
                    foreach (InteriorWall wall in s.InteriorWalls)
                    {
                        // Any interior wall segment closer than 2.6 m to the probe blocks the
                        // candidate.
                        if (SegmentDistance(inside, wall.A, wall.B) < 2.6f)
                        {
                            clear = false;
                            break;
                        }
                    }
                    foreach (Vector4 block in s.Blocks)
                    {
                        // Gap from the probe to the block's rectangle on each axis, which is zero
                        // inside the rectangle's extent on that axis. Its length is the distance
                        // to the rectangle.
                        var gap = new Vector2(
                            Mathf.Max(0f, Mathf.Abs(inside.x - block.x) - block.z / 2f),
                            Mathf.Max(0f, Mathf.Abs(inside.y - block.y) - block.w / 2f));
                        if (gap.magnitude < 2.6f) clear = false;
                    }
                    foreach (FloorHole hole in s.Holes)
                    {
                        // Floor holes and platforms are treated as rectangles grown by 2.5 m on
                        // every side, and a probe inside one is blocked.
                        if (Mathf.Abs(inside.x - hole.X) < hole.SX / 2f + 2.5f && Mathf.Abs(inside.y - hole.Z) < hole.SZ / 2f + 2.5f)
                            clear = false;
                    }
                    foreach (Platform platform in s.Platforms)
                    {
                        if (inside.x > platform.X0 - 2.5f && inside.x < platform.X1 + 2.5f && inside.y > platform.Z0 - 2.5f && inside.y < platform.Z1 + 2.5f)
                            clear = false;
                    }
                    if (clear)
                    {
                        s.Doors.Add(new Slot(side, off));
                        added++;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the point depth metres inside the given side at offset off along that wall. The
        /// default branch covers West.
        /// </summary>
        private static Vector2 InsidePoint(TileSpec s, Side side, float off, float depth)
        {
            switch (side)
            {
                case Side.North:
                    return new Vector2(off, s.D / 2f - depth);
                case Side.South:
                    return new Vector2(off, -s.D / 2f + depth);
                case Side.East:
                    return new Vector2(s.W / 2f - depth, off);
                default:
                    return new Vector2(-s.W / 2f + depth, off);
            }
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projection of p onto the line, clamped to the segment. A segment shorter than about
            // 0.001 m is treated as the point a. For p = (0, 1), a = (-2, 0) and b = (2, 0), t =
            // 0.5 and the distance is 1.
            float t = ab.sqrMagnitude < 1e-06f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
