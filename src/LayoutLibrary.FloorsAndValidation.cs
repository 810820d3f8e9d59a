/*
 * Builds the hand-laid tile specifications for several floor sets (confusing lounge rooms, a
 * single maze cell, and office, concrete and tiled floors), then supplies the geometry and
 * validation helpers used to check them. Each factory creates TileSpec objects through Room, tags
 * them, fills their door, interior-wall, block, fire-exit and vent lists as each room needs, and
 * returns them in a fixed order. The geometry helpers work in tile-local x/z with the tile centred
 * at the origin: walls, rectangles and points become axis-aligned boxes, Gap measures the
 * clearance between two boxes, and SlotPoint and Inward turn a side slot into a boundary point and
 * an inward direction. ValidateSet checks a whole set's size and role counts, while Validate
 * reports each spec's own issues; both only log warnings and never change or reject the specs.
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
        /// Returns up to count of the five lounge puzzle rooms, always in the order Zigzag,
        /// Baffles, FalseCorridor, DoorWall, Spiral, so a smaller count drops rooms from the end.
        /// The given weight goes to every room; Spiral alone gets it multiplied by PowerlineWeight.
        /// Baffles and Spiral are the only ones carrying the Goal role, so a count of 1 or 2 yields
        /// no goal room.
        /// </summary>
        private static List<TileSpec> ConfusingRooms(float weight, int count = int.MaxValue)
        {
            var specs = new List<TileSpec>();

            // 12x16 zigzag lounge.
            TileSpec two = Room("Zigzag", 12f, 16f, TileRole.Main, weight, 2);
            two.Tag("lounge");
            two.Doors.AddRange(new[] { S(-3f), N(3f), E(-5.5f) });
            two.InteriorWalls.Add(HW(-3f, -6f, 2f));
            two.InteriorWalls.Add(HW(2f, -2f, 6f));
            two.InteriorWalls.Add(HW(6f, -6f, 0.5f));
            two.FireExits.Add(W(0f));
            two.Vents.Add(W(-5.5f));
            specs.Add(two);

            // 16x16 baffles maze.
            TileSpec three = Room("Baffles", 16f, 16f, TileRole.Main | TileRole.Goal, weight, 3, true, TileRepeatMode.DisallowImmediate);
            three.Tag("lounge");
            three.Doors.AddRange(new[] { N(-4f), S(4f), E(0f), W(0f) });
            three.InteriorWalls.Add(HW(-4f, -5f, 0f));
            three.InteriorWalls.Add(HW(-4f, 3f, 8f));
            three.InteriorWalls.Add(VW(-3f, 1f, 5f));
            three.InteriorWalls.Add(VW(4f, -1f, 3f, Dr(1f, MinWallGap)));
            three.InteriorWalls.Add(HW(4f, -8f, -5.5f));
            three.InteriorWalls.Add(HW(5.0f, 1.5f, 5.0f));
            three.FireExits.Add(N(5f));
            three.Vents.Add(S(-5f));
            specs.Add(three);

            // 16x12 false corridor.
            TileSpec four = Room("FalseCorridor", 16f, 12f, TileRole.Main, weight, 2);
            four.Tag("lounge");
            four.Doors.AddRange(new[] { W(0f), E(0f), S(-5f), N(5f) });
            four.InteriorWalls.Add(HW(-2f, -8f, 5f, Dr(-3f, MinWallGap)));
            four.InteriorWalls.Add(HW(2f, -5f, 8f, Dr(2f, MinWallGap)));
            four.FireExits.Add(S(4f));
            four.Vents.Add(N(-4f));
            specs.Add(four);

            // 14x12 door-wall room.
            TileSpec five = Room("DoorWall", 14f, 12f, TileRole.Main, weight, 2);
            five.Tag("lounge");
            five.Doors.AddRange(new[] { W(-3f), E(3f), N(-4f), S(4.5f) });
            five.InteriorWalls.Add(VW(0f, -6f, 6f, Dr(-4f, MinWallGap), Dr(0f, MinWallGap), Dr(4f, MinWallGap)));
            five.InteriorWalls.Add(HW(-2f, 3f, 7f, Dr(5f, MinWallGap)));
            five.FireExits.Add(N(4f));
            five.Vents.Add(S(-4f));
            specs.Add(five);

            // 16x16 spiral.
            TileSpec six = Room("Spiral", 16f, 16f, TileRole.Main | TileRole.Goal, weight * PowerlineWeight, 3, true, TileRepeatMode.DisallowImmediate);
            six.Tag("lounge");
            six.Doors.AddRange(new[] { S(-6f), N(0f) });
            six.InteriorWalls.Add(HW(-5f, -8f, 5f));
            six.InteriorWalls.Add(VW(5f, -5f, 5f));
            six.InteriorWalls.Add(HW(5f, -5f, 5f));
            six.InteriorWalls.Add(VW(-5f, -2f, 5f));
            six.Blocks.Add(Pil(0f, 0f, MinWallGap));
            six.FireExits.Add(E(6.5f));
            six.Vents.Add(W(6.5f));
            specs.Add(six);

            // With the default int.MaxValue this test is false and all five specs come back. A
            // count of 2 removes from index 2 onward, leaving Zigzag and Baffles. A count of 0
            // empties the list, and a negative count makes RemoveRange throw
            // ArgumentOutOfRangeException.
            if (specs.Count > count)
                specs.RemoveRange(count, specs.Count - count);
            return specs;
        }

        /// <summary>
        /// Returns a fresh 12-by-12 lounge-tagged spec on each call with weight 1.5, so callers
        /// never share wall or door lists between instances.
        /// </summary>
        private static TileSpec MazeCell()
        {
            TileSpec s = Room("MazeCell", 12f, 12f, TileRole.Main, 1.5f, 1);
            s.Tag("lounge");
            s.Doors.AddRange(new[] { N(-3f), S(-3f), E(-3f) });
            s.InteriorWalls.Add(HW(-2f, -6f, 1f, Dr(-4f, MinWallGap)));
            s.InteriorWalls.Add(VW(3f, -6f, 3f, Dr(0f, MinWallGap)));
            s.InteriorWalls.Add(HW(3f, -1f, 6f));
            s.FireExits.Add(W(0f));
            s.Vents.Add(N(3f));
            return s;
        }

        /// <summary>
        /// Returns the twelve office specs: Bullpen, Suite, Corridor, CorridorShort, MeetingRoom,
        /// OfficeHub, Cubicle, Cubes, Breakroom, Restroom, CopyRoom and SupplyCloset. Restroom,
        /// CopyRoom and SupplyCloset are caps and Bullpen and Suite are goals, so on its own this
        /// list meets the 10..40 size, at least three caps and at least two goals that ValidateSet
        /// checks, with no start spec.
        /// </summary>
        private static List<TileSpec> OfficeFloor()
        {
            var specs = new List<TileSpec>();

            // 20x16 bullpen.
            TileSpec two = Room("Bullpen", 20f, 16f, TileRole.Main | TileRole.Goal, MinWallGap, 3, true, TileRepeatMode.DisallowImmediate);
            two.Tag("large", "office");
            two.Doors.AddRange(new[] { N(-7f), S(-7f), E(-3f), W(0f) });
            two.InteriorWalls.Add(VW(-4f, -8f, -2f));
            two.InteriorWalls.Add(VW(-4f, 2f, 8f));
            two.InteriorWalls.Add(HW(-1f, 1f, 8f));
            two.InteriorWalls.Add(HW(3f, 5f, 10f, Dr(7.5f, MinWallGap)));
            two.InteriorWalls.Add(VW(5f, 3f, 8f, Wn(6f, 1.6f)));
            two.Blocks.Add(Pil(-1f, -5f, 0.6f));
            two.FireExits.Add(N(2f));
            two.Vents.Add(W(-5f));
            specs.Add(two);

            // 24x16 suite.
            TileSpec three = Room("Suite", 24f, 16f, TileRole.Main | TileRole.Goal, 1f, 3, true, TileRepeatMode.DisallowImmediate);
            three.Tag("large", "office");
            three.Doors.AddRange(new[] { W(-2f), N(-8f), N(8f), S(8f), E(4f) });
            three.InteriorWalls.Add(VW(-4f, -8f, 8f, Dr(-5f, MinWallGap), Wn(4f, 1.6f)));
            three.InteriorWalls.Add(VW(4f, -8f, 0f, Dr(-4f, MinWallGap)));
            three.InteriorWalls.Add(HW(0f, 4f, 12f, Wn(8f, 1.6f)));
            three.Blocks.Add(Pil(0f, -4f, 0.6f));
            three.FireExits.Add(N(0f));
            three.Vents.Add(S(0f));
            specs.Add(three);

            // 4x16 corridor and short corridor.
            TileSpec four = Room("Corridor", 4f, 16f, TileRole.Main, 2.2f, 1);
            four.Tag("hall", "office");
            four.Doors.AddRange(new[] { N(0f), S(0f), E(-3f) });
            four.FireExits.Add(W(3f));
            four.Vents.Add(W(-3f));
            specs.Add(four);

            TileSpec five = Room("CorridorShort", 4f, 8f, TileRole.Main, 2f, 1, false);
            five.Tag("hall", "office");
            five.Doors.AddRange(new[] { N(0f), S(0f) });
            five.FireExits.Add(E(0f));
            specs.Add(five);

            // 8x10 meeting room.
            TileSpec six = Room("MeetingRoom", 8f, 10f, TileRole.Main, 1f, 1);
            six.Tag("office");
            // Looks up the biome whose Id is "OFF" and applies the FloorKey change through With.
            // If no biome has that Id, the null-conditional skips the call and Look is left null,
            // so this room then has no look of its own from this line.
            six.Look = BiomeLibrary.All.FirstOrDefault(b => b.Id == "OFF")?.With(b => b.FloorKey = "off_carpet_blue");
            six.Doors.AddRange(new[] { S(2f), N(2f) });
            six.InteriorWalls.Add(VW(-1f, -5f, 5f, Dr(-3f, MinWallGap), Wn(2.5f, 1.6f)));
            six.FireExits.Add(W(0f));
            six.Vents.Add(E(0f));
            specs.Add(six);

            // 14x12 connector room.
            TileSpec seven = Room("OfficeHub", 14f, 12f, TileRole.Main, 1f, 2);
            seven.Tag("office");
            seven.Doors.AddRange(new[] { S(-4f), N(4f), W(-3f), E(-2f) });
            seven.InteriorWalls.Add(HW(1f, -7f, -2f));
            seven.InteriorWalls.Add(VW(-2f, -6f, 1f, Dr(-3f, MinWallGap)));
            seven.InteriorWalls.Add(VW(3f, -6f, 3f, Dr(-2f, MinWallGap)));
            seven.InteriorWalls.Add(HW(3f, 3f, 7f, Wn(5f, 1.6f)));
            seven.Blocks.Add(Pil(0f, 2f, 0.6f));
            seven.FireExits.Add(S(0f));
            seven.FireExits.Add(W(3f));
            seven.Vents.Add(N(-4f));
            specs.Add(seven);

            // Smaller office rooms.
            TileSpec eight = Room("Cubicle", 8f, 8f, TileRole.Main, 1f, 1);
            eight.Tag("office", "small", "counternook");
            eight.Doors.AddRange(new[] { S(-1.5f), E(1.5f) });
            // Built directly with the InteriorWall constructor and an object initializer, this is
            // the only wall in the file given an explicit Height and Thickness.
            eight.InteriorWalls.Add(new InteriorWall(1.2f, 0.4f, 1.2f, 4f) { Height = 2.3f, Thickness = 0.18f });
            eight.FireExits.Add(W(1.5f));
            eight.Vents.Add(W(-2f));
            specs.Add(eight);

            TileSpec nine = Room("Cubes", 12f, 8f, TileRole.Main, 1f, 2);
            nine.Tag("office");
            nine.Doors.AddRange(new[] { W(0f), E(0f), S(3.5f), N(-3.5f) });
            nine.InteriorWalls.Add(VW(-2f, -4f, 1f, Dr(-2f, MinWallGap)));
            nine.InteriorWalls.Add(VW(2f, -1f, 4f, Wn(2f, 1.6f)));
            nine.Vents.Add(S(-4f));
            specs.Add(nine);

            TileSpec ten = Room("Breakroom", 12f, 12f, TileRole.Main, 1f, 2);
            ten.Tag("lounge");
            ten.Doors.AddRange(new[] { W(0f), N(-3f), S(-3f), E(-3f) });
            ten.InteriorWalls.Add(VW(2f, -6f, 2f, Dr(-2f, MinWallGap)));
            ten.InteriorWalls.Add(HW(2f, 2f, 6f));
            ten.FireExits.Add(N(3f));
            ten.Vents.Add(W(-4f));
            specs.Add(ten);

            // The first of this set's three Cap specs; it has a single door, so it can only close
            // off one connection.
            TileSpec eleven = Room("Restroom", 8f, 6f, TileRole.Cap, 1.5f, 2, false);
            eleven.Tag("small");
            eleven.Doors.Add(S(-1.5f));
            eleven.InteriorWalls.Add(VW(1.5f, -3f, 1f, Dr(-1f, MinWallGap)));
            eleven.InteriorWalls.Add(HW(1f, 1.5f, 4f));
            eleven.FireExits.Add(N(-2f));
            specs.Add(eleven);

            // Caps.
            TileSpec twelve = Room("CopyRoom", 4f, 8f, TileRole.Cap, 1.5f, 2, false);
            twelve.Tag("small", "office");
            twelve.Doors.Add(S(0f));
            twelve.FireExits.Add(N(0f));
            specs.Add(twelve);

            TileSpec thirteen = Room("SupplyCloset", 4f, 4f, TileRole.Cap, 1f, 2, false);
            thirteen.Tag("small", "storage");
            thirteen.Doors.Add(E(0f));
            thirteen.FireExits.Add(W(0f));
            specs.Add(thirteen);

            return specs;
        }

        /// <summary>
        /// Returns the eleven concrete specs. Closet, DeadEnd and ValveRoom are caps, and PlantRoom
        /// and Cistern are goals, so the set has three caps and two goals against the minimums in
        /// ValidateSet. The names are unique within this list, although Closet and CorridorShort
        /// also occur in other sets.
        /// </summary>
        private static List<TileSpec> Concrete()
        {
            var specs = new List<TileSpec>();

            // 4x20 utility corridor.
            TileSpec two = Room("CorridorLong", 4f, 20f, TileRole.Main, 3f, 1);
            two.Tag("hall");
            two.Doors.AddRange(new[] { N(0f), S(0f), W(4f) });
            two.FireExits.Add(E(-6f));
            two.Vents.Add(E(5f));
            specs.Add(two);

            TileSpec three = Room("CorridorShort", 4f, 8f, TileRole.Main, 2f, 1, false);
            three.Tag("hall");
            three.Doors.AddRange(new[] { N(0f), S(0f) });
            three.FireExits.Add(E(0f));
            specs.Add(three);

            // 8x12 junction.
            TileSpec four = Room("Junction", 8f, 12f, TileRole.Main, 2f, 1);
            four.Tag("hall");
            four.Doors.AddRange(new[] { N(0f), S(0f), E(-3f) });
            four.FireExits.Add(W(-3f));
            specs.Add(four);

            // 8x10 storage.
            TileSpec five = Room("Storage", 8f, 10f, TileRole.Main, 1f, 2);
            five.Tag("storage");
            five.Doors.AddRange(new[] { S(0f), N(0f) });
            five.InteriorWalls.Add(HW(0f, -4f, 2f));
            five.Blocks.Add(Pil(1.5f, -2.8f, 0.8f));
            five.FireExits.Add(W(-3f));
            five.Vents.Add(E(3f));
            specs.Add(five);

            // 10x8 lab.
            TileSpec six = Room("Lab", 10f, 8f, TileRole.Main, 1f, 2);
            six.Tag("lab");
            six.Doors.AddRange(new[] { S(2f), E(-1f) });
            six.InteriorWalls.Add(VW(-2f, -4f, 4f, Dr(-2f, MinWallGap), Wn(1f, 1.6f)));
            six.FireExits.Add(N(3f));
            six.Vents.Add(W(-2f));
            specs.Add(six);

            // 20x16 plant room goal.
            TileSpec seven = Room("PlantRoom", 20f, 16f, TileRole.Main | TileRole.Goal, MinWallGap, 3, true, TileRepeatMode.DisallowImmediate);
            seven.Tag("large");
            seven.Doors.AddRange(new[] { S(-6f), N(6f), W(0f), E(0f) });
            // Adds six blocks, one at x -5 and one at x 5 for each of the three row values -4, 0
            // and 4, in two mirrored columns.
            foreach (float row in new[] { -4f, 0f, 4f })
            {
                seven.Blocks.Add(Pil(-5f, row, 0.8f));
                seven.Blocks.Add(Pil(5f, row, 0.8f));
            }
            seven.InteriorWalls.Add(HW(0f, -2.5f, 2.5f, Dr(0f, MinWallGap)));
            seven.FireExits.Add(E(-5f));
            seven.Vents.Add(S(3f));
            specs.Add(seven);

            // 24x16 cistern goal.
            TileSpec eight = Room("Cistern", 24f, 16f, TileRole.Main | TileRole.Goal, 1f, 3, true, TileRepeatMode.DisallowImmediate);
            eight.Tag("large");
            eight.Doors.AddRange(new[] { N(-8f), S(8f), E(-4f), W(4f) });
            // The nested loops add nine blocks, one for each pairing of the three outer values
            // (-6, 0, 6) with the three inner values (-4, 0, 4). The outer value goes in the first
            // argument and the inner value in the second.
            foreach (float row in new[] { -6f, 0f, 6f })
                foreach (float col in new[] { -4f, 0f, 4f })
                    eight.Blocks.Add(Pil(row, col, 1f));
            eight.FireExits.Add(N(2f));
            eight.Vents.Add(W(-4f));
            specs.Add(eight);

            TileSpec nine = Room("Crossroads", 12f, 12f, TileRole.Main, 1.5f, 2);
            nine.Tag("storage");
            nine.Doors.AddRange(new[] { N(-3f), S(-3f), E(-3f), W(3f) });
            nine.InteriorWalls.Add(HW(2f, 1f, 6f, Wn(3.5f, 1.6f)));
            nine.InteriorWalls.Add(VW(1f, 2f, 6f, Dr(4f, MinWallGap)));
            nine.Blocks.Add(Pil(-3f, 0f, 0.8f));
            nine.FireExits.Add(S(3f));
            nine.Vents.Add(W(-3f));
            specs.Add(nine);

            // Caps.
            TileSpec ten = Room("Closet", 4f, 6f, TileRole.Cap, 1f, 2, false);
            ten.Tag("small", "storage");
            ten.Doors.Add(N(0f));
            ten.FireExits.Add(S(0f));
            specs.Add(ten);

            TileSpec eleven = Room("DeadEnd", 4f, 8f, TileRole.Cap, 1.5f, 2, false);
            eleven.Tag("hall", "small");
            eleven.Doors.Add(S(0f));
            eleven.FireExits.Add(N(0f));
            specs.Add(eleven);

            TileSpec twelve = Room("ValveRoom", 6f, 6f, TileRole.Cap, 1.5f, 2, false);
            twelve.Tag("small", "storage");
            twelve.Doors.Add(W(0f));
            twelve.Blocks.Add(Pil(0f, 0f, 0.8f));
            twelve.FireExits.Add(E(0f));
            specs.Add(twelve);

            return specs;
        }

        /// <summary>
        /// Returns the eleven tiled-floor specs. Washroom, Nurse and Closet are caps and Cafeteria
        /// and Gymnasium are goals, which gives three caps and two goals for the ValidateSet
        /// thresholds.
        /// </summary>
        private static List<TileSpec> Tiled()
        {
            var specs = new List<TileSpec>();

            // 4x20 wing corridor.
            TileSpec two = Room("WingHall", 4f, 20f, TileRole.Main, 3f, 1);
            two.Tag("hall");
            two.Doors.AddRange(new[] { N(0f), S(0f), E(-5f) });
            two.FireExits.Add(W(-4f));
            two.Vents.Add(W(5f));
            specs.Add(two);

            TileSpec three = Room("CorridorShort", 4f, 8f, TileRole.Main, 2f, 1, false);
            three.Tag("hall");
            three.Doors.AddRange(new[] { N(0f), S(0f) });
            three.FireExits.Add(E(0f));
            specs.Add(three);

            // 10x12 classroom.
            TileSpec four = Room("Classroom", 10f, 12f, TileRole.Main, 1.5f, 2);
            four.Tag("lab");
            four.Doors.AddRange(new[] { W(-3f), E(-3f) });
            four.InteriorWalls.Add(VW(2f, -6f, 6f, Dr(3f, MinWallGap), Wn(-2f, 1.6f)));
            four.FireExits.Add(N(-2f));
            four.Vents.Add(S(-2f));
            specs.Add(four);

            // 8x6 washroom cap.
            TileSpec five = Room("Washroom", 8f, 6f, TileRole.Cap, 1.5f, 2, false);
            five.Tag("small");
            five.Doors.Add(S(1.5f));
            five.InteriorWalls.Add(VW(-1.5f, -3f, 1f, Dr(-1f, MinWallGap)));
            five.InteriorWalls.Add(HW(1f, -4f, -1.5f));
            five.FireExits.Add(N(-2f));
            specs.Add(five);

            // 20x16 cafeteria goal.
            TileSpec six = Room("Cafeteria", 20f, 16f, TileRole.Main | TileRole.Goal, MinWallGap, 3, true, TileRepeatMode.DisallowImmediate);
            six.Tag("large", "lounge");
            six.Doors.AddRange(new[] { S(-4f), N(-6f), W(0f), E(-4f) });
            six.InteriorWalls.Add(VW(5f, 2f, 8f, Wn(5f, 1.6f)));
            six.InteriorWalls.Add(HW(2f, 5f, 10f, Dr(7.5f, MinWallGap)));
            six.Blocks.Add(Pil(-5f, -4f, 1f));
            six.Blocks.Add(Pil(-5f, 4f, 1f));
            six.Blocks.Add(Pil(3f, -4f, 1f));
            six.FireExits.Add(N(3f));
            six.Vents.Add(W(4f));
            specs.Add(six);

            // 8x8 stairwell.
            TileSpec seven = Room("Stairwell", 8f, 8f, TileRole.Main, 1.5f, 1);
            seven.Tag("hall");
            seven.Doors.AddRange(new[] { N(0f), S(0f) });
            seven.Blocks.Add(Pil(1f, 1f, 1f));
            seven.Blocks.Add(Pil(-1f, -1f, 1f));
            seven.FireExits.Add(W(0f));
            seven.Vents.Add(E(-2f));
            specs.Add(seven);

            // 8x8 bend.
            TileSpec eight = Room("Bend", 8f, 8f, TileRole.Main, 2f, 1);
            eight.Tag("hall", "small");
            eight.Doors.AddRange(new[] { S(-1.5f), N(1.5f) });
            eight.InteriorWalls.Add(HW(-1f, -4f, 2f));
            eight.FireExits.Add(E(-2f));
            eight.Vents.Add(W(2f));
            specs.Add(eight);

            // Caps and big rooms.
            TileSpec nine = Room("Gymnasium", 24f, 16f, TileRole.Main | TileRole.Goal, 1f, 3, true, TileRepeatMode.DisallowImmediate);
            nine.Tag("large");
            nine.Doors.AddRange(new[] { S(-6f), S(6f), W(0f), N(-8f), E(-5f) });
            nine.InteriorWalls.Add(HW(4f, 4f, 12f, Wn(8f, 1.6f)));
            nine.InteriorWalls.Add(VW(4f, 4f, 8f, Dr(6f, MinWallGap)));
            nine.Blocks.Add(Pil(-6f, -4f, 1f));
            nine.Blocks.Add(Pil(-6f, 4f, 1f));
            nine.Blocks.Add(Pil(2f, -4f, 1f));
            nine.Blocks.Add(Pil(6f, 0f, 1f));
            nine.FireExits.Add(S(0f));
            nine.Vents.Add(W(5f));
            specs.Add(nine);

            TileSpec ten = Room("ScienceLab", 10f, 8f, TileRole.Main, 1f, 2);
            ten.Tag("lab");
            ten.Doors.AddRange(new[] { N(2f), S(-2f) });
            ten.InteriorWalls.Add(HW(1f, -5f, 1f, Wn(-2f, 1.6f)));
            ten.FireExits.Add(E(0f));
            ten.Vents.Add(W(-2f));
            specs.Add(ten);

            TileSpec eleven = Room("Nurse", 6f, 6f, TileRole.Cap, 1f, 2, false);
            eleven.Tag("small", "lab");
            eleven.Doors.Add(W(0f));
            eleven.FireExits.Add(E(0f));
            specs.Add(eleven);

            TileSpec twelve = Room("Closet", 4f, 6f, TileRole.Cap, 1f, 2, false);
            twelve.Tag("small", "storage");
            twelve.Doors.Add(N(0f));
            twelve.FireExits.Add(S(0f));
            specs.Add(twelve);

            return specs;
        }

        /// <summary>
        /// Fills a Box from its two x bounds and two z bounds as given. It does not reorder them,
        /// so callers pass the smaller value first, as the other box helpers do.
        /// </summary>
        private static Box BoxOf(float x0, float x1, float z0, float z1)
        {
            return new Box { X0 = x0, X1 = x1, Z0 = z0, Z1 = z1 };
        }

        /// <summary>
        /// Sorts each axis of the wall's endpoints A and B so the box is well formed whichever end
        /// comes first. The x values fill X0/X1 and the Vector2 y values fill Z0/Z1. A straight
        /// wall gives a box of zero width on one axis, and the wall's thickness plays no part.
        /// </summary>
        private static Box WallBox(InteriorWall w)
        {
            return BoxOf(Mathf.Min(w.A.x, w.B.x), Mathf.Max(w.A.x, w.B.x),
                         Mathf.Min(w.A.y, w.B.y), Mathf.Max(w.A.y, w.B.y));
        }

        /// <summary>
        /// Reads the Vector4 as centre x, centre z, width and depth, and spreads each size half to
        /// each side of the centre. For example, (1, 2, 4, 6) gives X from -1 to 3 and Z from -1 to
        /// 5.
        /// </summary>
        private static Box RectBox(Vector4 b)
        {
            return BoxOf(b.x - b.z / 2f, b.x + b.z / 2f, b.y - b.w / 2f, b.y + b.w / 2f);
        }

        /// <summary>
        /// Collapses a point into a zero-size box so points can be measured with Gap against walls
        /// and rectangles.
        /// </summary>
        private static Box PointBox(Vector2 p)
        {
            return BoxOf(p.x, p.x, p.y, p.y);
        }

        /// <summary>
        /// Finds the shortest distance between two axis-aligned boxes. On each axis it takes the
        /// larger of the two one-sided separations and clamps negatives to zero, then combines the
        /// axes as a hypotenuse. For example, boxes [0,2]x[0,2] and [5,6]x[6,7] give gx 3 and gz 4,
        /// so the result is 5. Boxes that overlap or touch on both axes return 0.
        /// </summary>
        private static float Gap(Box a, Box b)
        {
            float gx = Mathf.Max(0f, Mathf.Max(a.X0 - b.X1, b.X0 - a.X1));
            float gz = Mathf.Max(0f, Mathf.Max(a.Z0 - b.Z1, b.Z0 - a.Z1));
            return Mathf.Sqrt(gx * gx + gz * gz);
        }

        /// <summary>
        /// Tests whether v is a whole multiple of 2 within a tolerance of 0.0001 after halving. For
        /// example, 4 halves to 2 with no remainder and returns true, while 3 halves to 1.5, is 0.5
        /// away from a whole number and returns false.
        /// </summary>
        private static bool IsEven(float v)
        {
            return Mathf.Abs(v / 2f - Mathf.Round(v / 2f)) < 0.0001f;
        }

        /// <summary>
        /// North and South walls run along x, so they take the tile width W; East, West and any
        /// other side take the depth D.
        /// </summary>
        private static float SideLength(TileSpec s, Side side)
        {
            return side == Side.North || side == Side.South ? s.W : s.D;
        }

        /// <summary>
        /// Places a slot on the tile edge with the tile centred at the origin: the Offset runs
        /// along the side, and the fixed coordinate is half the width or depth. For a 12-by-16
        /// tile, an East slot with Offset -5.5 maps to (6, -5.5), and a North slot with Offset 3
        /// maps to (3, 8). Any side other than North, South or East falls to the west edge.
        /// </summary>
        private static Vector2 SlotPoint(TileSpec s, Slot f)
        {
            switch (f.Side)
            {
                case Side.North: return new Vector2(f.Offset, s.D / 2f);
                case Side.South: return new Vector2(f.Offset, -s.D / 2f);
                case Side.East: return new Vector2(s.W / 2f, f.Offset);
                default: return new Vector2(-s.W / 2f, f.Offset);
            }
        }

        /// <summary>
        /// Gives the unit direction from a side into the tile, the opposite of the side's outward
        /// normal: North points down the z axis to (0, -1) and East points to (-1, 0). West and any
        /// other value return (1, 0).
        /// </summary>
        private static Vector2 Inward(Side side)
        {
            switch (side)
            {
                case Side.North: return Vector2.down;
                case Side.South: return Vector2.up;
                case Side.East: return Vector2.left;
                default: return Vector2.right;
            }
        }

        /// <summary>
        /// Reviews a whole spec list for one biome and logs each failed rule; it never throws,
        /// removes or fixes a spec. The role tests use bitwise AND, so a spec tagged Main | Goal
        /// counts as a goal, and one spec can add to several counters.
        /// </summary>
        private static void ValidateSet(List<TileSpec> list, BiomeDef biome)
        {
            var seen = new HashSet<string>();
            int caps = 0, goals = 0, starts = 0;
            foreach (TileSpec x in list)
            {
                if ((x.Role & TileRole.Cap) != 0) caps++;
                if ((x.Role & TileRole.Goal) != 0) goals++;
                if ((x.Role & TileRole.Start) != 0) starts++;
                // HashSet.Add returns false on a repeat, so the warning fires for the second and
                // each later spec with that name. The duplicate stays in the list and is still
                // counted.
                if (!seen.Add(x.Name)) Plugin.Log.LogWarning("Layout " + biome.Id + ": duplicate spec name " + x.Name);
            }

            // The range check is inclusive: 10 and 40 specs pass, while 9 or 41 warn.
            if (list.Count < 10 || list.Count > 40)
                Plugin.Log.LogWarning("Layout " + biome.Id + ": " + list.Count + " specs (want 10..40)");
            if (caps < 3)
                Plugin.Log.LogWarning("Layout " + biome.Id + ": " + caps + " caps (want >= 3)");
            if (goals < 2)
                Plugin.Log.LogWarning("Layout " + biome.Id + ": " + goals + " goal rooms (want >= 2)");
            // A biome that can start needs exactly one Start spec and any other biome needs none.
            // Two start specs warn even when CanStart is true.
            if (starts != (biome.CanStart ? 1 : 0))
                Plugin.Log.LogWarning("Layout " + biome.Id + ": " + starts + " start specs (want " + (biome.CanStart ? 1 : 0) + ")");
        }

        /// <summary>
        /// Logs every issue that Issues reports for a single spec, prefixed with the biome Id and
        /// spec name. An empty result logs nothing and the spec is left unchanged.
        /// </summary>
        private static void Validate(TileSpec s, BiomeDef biome)
        {
            foreach (string issue in Issues(s, biome))
                Plugin.Log.LogWarning("Layout " + biome.Id + "/" + s.Name + ": " + issue);
        }
    }
}
