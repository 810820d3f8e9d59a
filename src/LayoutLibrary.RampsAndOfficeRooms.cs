/*
 * Builds room specifications for a stair room, ramps and office rooms, and reshapes a given room
 * list with seeded random variations. Each builder gets a TileSpec from Room and then fills its
 * door, vent, fire-exit, block, wall, platform and Look data, and the office builders share one
 * biome found by the Id "OFF". L0DReshape removes the rooms listed in L0DDropped. For each
 * remaining eligible room it seeds a generator from NameHash, applies optional mirroring, growth,
 * a low ceiling, a pillar and a wall stub, then appends L0DOwnRooms and logs a report. Most of
 * these edits go through a local Try that rolls a change back when Issues reports anything new,
 * and MirrorX with MirrorSlot does the mirroring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class LayoutLibrary
    {
        /// <summary>
        /// Builds one stair room. It has a single upper door on the south side and two lower doors,
        /// north at -2.5 and west at 3.5.
        /// </summary>
        static TileSpec L0DBasementStair(BiomeDef biome)
        {
            TileSpec stair = Room("BasementStair", 14f, 17f, TileRole.Main, 1.6f, 1, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("stairs", "l0dstair");
            stair.BranchWeight = 0.6f;
            // The same 4.62 is every ramp's Drop and the extra height added to TallOffices, so all
            // of these rooms describe one level step.
            stair.Drop = 4.62f;
            stair.Doors.Add(S(5f));
            // LowerDoors is a separate list from Doors. MirrorX never touches it, which holds up
            // because L0DReshape skips any room with Drop above zero.
            stair.LowerDoors.Add(N(-2.5f));
            stair.LowerDoors.Add(W(3.5f));
            return stair;
        }

        /// <summary>
        /// Each tuple (name, width, depth, weight) gives one ramp, so one more entry adds one more
        /// ramp with the same door pattern.
        /// </summary>
        static List<TileSpec> Ramps(BiomeDef biome)
        {
            List<TileSpec> list = new List<TileSpec>();
            foreach ((string name, float w, float d, float weight) in new[] { ("NarrowRamp", 3.6000001f, 10f, 4.4f) })
            {
                TileSpec ramp = Room(name, w, d, TileRole.Main, weight, 1, false, DunGen.TileRepeatMode.DisallowImmediate).Tag("ramp", "stairs");
                // Only the NarrowRamp entry gets the "narrowramp" and "nodoors" tags; with the
                // single tuple shown, this branch is always taken.
                if (name == "NarrowRamp")
                    ramp.Tag("narrowramp", "nodoors");
                // BranchWeight scales with the tuple weight, for example 4.4 * 0.35 = 1.54.
                ramp.BranchWeight = weight * 0.35f;
                ramp.Drop = 4.62f;
                // The upper door sits in the centre of the south side and the lower door in the
                // centre of the north side, so the two levels join at opposite ends of the ramp.
                ramp.Doors.Add(S(0f));
                ramp.LowerDoors.Add(N(0f));
                list.Add(ramp);
            }
            return list;
        }

        /// <summary>
        /// Builds two angled ramps, a plain one and a mirrored one tagged "mirror". They differ
        /// only in name and in the sign of the door offset.
        /// </summary>
        static List<TileSpec> OfficeAngledRamps(BiomeDef biome)
        {
            List<TileSpec> list = new List<TileSpec>();
            foreach (bool mirror in new[] { false, true })
            {
                TileSpec ramp = Room(mirror ? "AngledRampB" : "AngledRamp", 10f, 13f, TileRole.Main, 1.1f, 1, false, DunGen.TileRepeatMode.DisallowImmediate).Tag("angledramp", "ramp", "stairs");
                if (mirror)
                    ramp.Tag("mirror");
                ramp.BranchWeight = 0.4f;
                ramp.Drop = 4.62f;
                // Plain ramp: upper door at S(-2) and lower door at N(2). Mirrored ramp: S(2) and
                // N(-2). Each ramp therefore shifts 4 units sideways between its ends, and the two
                // shift in opposite directions.
                float offset = mirror ? -2f : 2f;
                ramp.Doors.Add(S(-offset));
                ramp.LowerDoors.Add(N(offset));
                list.Add(ramp);
            }
            return list;
        }

        /// <summary>
        /// Builds the office rooms. RedWindowRoom, BreakRoom and RecordsArchive are built first but
        /// appended after WindowFloor, and the rooms from StrangeOfficeRooms and OfficePhotoRooms
        /// come after those, so the returned order differs from the order of construction.
        /// </summary>
        static List<TileSpec> MoreOfficeRooms()
        {
            List<TileSpec> list = new List<TileSpec>();
            // If no biome has Id "OFF", off is null. Every off?.With below then leaves Look null,
            // and those rooms keep no custom look.
            BiomeDef off = BiomeLibrary.All.FirstOrDefault(x => x.Id == "OFF");

            TileSpec redWindow = Room("RedWindowRoom", 24f, 20f, TileRole.Main, 1.1f, 3, true, DunGen.TileRepeatMode.Disallow).Tag("redwindows", "office", "large", "sparse", "fixeddoors");
            redWindow.Look = off?.With(b => { b.FloorKey = "off_carpet_gray"; });
            // The endpoints sit 0.05 inside the half-width of 12 and the half-depth of 10, so this
            // chamfered wall runs diagonally across one corner of the room.
            redWindow.InteriorWalls.Add(new InteriorWall(0f, 9.95f, 11.95f, -1f) { Thickness = 0.2f, Chamfer = true });
            redWindow.Doors.AddRange(new[] { S(-4f), W(-2f), N(-8f), E(-6f) });
            redWindow.Vents.Add(S(6f));

            TileSpec breakRoom = Room("BreakRoom", 16f, 12f, TileRole.Main, 0.6f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("breakroom", "fixeddoors");
            // The "ownlight" tag comes with a Look whose light intensity is multiplied by 1.7 and
            // LightEvery set to 1.
            breakRoom.Tag("ownlight");
            breakRoom.Look = off?.With(b =>
            {
                b.FloorKey = "off_carpet_red";
                b.LightIntensity *= 1.7f;
                b.LightEvery = 1;
            });
            breakRoom.Doors.AddRange(new[] { S(-3f), W(0f), E(2f) });
            breakRoom.Vents.Add(N(5f));

            TileSpec archive = Room("RecordsArchive", 18f, 16f, TileRole.Main, 0.55f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("archive", "fixeddoors");
            archive.Doors.AddRange(new[] { S(-6f), N(-6f), W(0f) });
            archive.Vents.Add(E(6f));

            TileSpec checkIn = Room("CheckInRoom", 16f, 14f, TileRole.Main, 0.7f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("checkin", "office", "large", "fixeddoors");
            checkIn.Look = off?.With(b => { b.FloorKey = "off_carpet_tri"; });
            checkIn.Doors.AddRange(new[] { S(2f), W(0f), N(-4f), E(-3.5f) });
            list.Add(checkIn);

            // Main and Goal are combined as flags, so this room counts for both roles.
            TileSpec openPlan = Room("OpenPlan", 24f, 18f, TileRole.Main | TileRole.Goal, 1.2f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            openPlan.Doors.AddRange(new[] { N(-6f), S(6f), E(-4f), W(4f) });
            // Two pillars of size 0.6 sit on the centre line at x = -6 and x = 6.
            openPlan.Blocks.Add(Pil(-6f, 0f, 0.6f));
            openPlan.Blocks.Add(Pil(6f, 0f, 0.6f));
            openPlan.FireExits.Add(N(6f));
            openPlan.Vents.Add(S(-6f));
            list.Add(openPlan);

            TileSpec reception = Room("Reception", 14f, 12f, TileRole.Main, 1f, 2, true, DunGen.TileRepeatMode.Allow).Tag("lounge");
            reception.Look = off?.With(b =>
            {
                b.Panels = PanelShape.Round;
                b.PanelKey = "home_can";
                b.DeadPanelKey = "home_can_dead";
                b.PanelSize = 0.42f;
                b.PanelSpacing = 3.2f;
            });
            reception.Doors.AddRange(new[] { S(0f), N(-4f), E(2f) });
            reception.InteriorWalls.Add(HW(-2f, -7f, -2.5f));
            reception.FireExits.Add(W(0f));
            reception.Vents.Add(N(4f));
            list.Add(reception);

            TileSpec longOffice = Room("LongOffice", 8f, 20f, TileRole.Main, 1.2f, 2, true, DunGen.TileRepeatMode.Allow).Tag("office");
            longOffice.Look = off?.With(b => { b.FloorKey = "off_carpet_blue"; });
            longOffice.Doors.AddRange(new[] { N(0f), S(0f), W(-5f), E(5f) });
            longOffice.FireExits.Add(E(-5f));
            longOffice.Vents.Add(W(5f));
            list.Add(longOffice);

            TileSpec filing = Room("FilingRoom", 8f, 12f, TileRole.Main, 1f, 2, true, DunGen.TileRepeatMode.Allow).Tag("office", "small");
            filing.Look = off?.With(b =>
            {
                b.FloorKey = "off_vct";
                b.FloorTag = "Concrete";
            });
            filing.Doors.AddRange(new[] { S(0f), N(0f) });
            filing.Vents.Add(E(2f));
            list.Add(filing);

            TileSpec openOffice = Room("OpenOffice", 28f, 22f, TileRole.Main | TileRole.Goal, 1.1f, 4, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            openOffice.Doors.AddRange(new[] { N(-8f), S(8f), E(-5f), W(5f) });
            // A 3 by 2 grid gives six pillars: x of -7, 0 and 7, each at z of -4 and 4.
            foreach (float x in new[] { -7f, 0f, 7f })
                foreach (float z in new[] { -4f, 4f })
                    openOffice.Blocks.Add(Pil(x, z, 0.6f));
            openOffice.FireExits.Add(N(8f));
            openOffice.Vents.Add(S(-8f));
            list.Add(openOffice);

            TileSpec conference = Room("ConferenceHall", 22f, 18f, TileRole.Main | TileRole.Goal, 0.7f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            conference.Doors.AddRange(new[] { S(-6f), E(3f), W(-3f) });
            conference.InteriorWalls.Add(HW(4f, -11f, -3f, Dr(-7f, 2.4f)));
            conference.InteriorWalls.Add(VW(-3f, 4f, 9f));
            conference.FireExits.Add(N(5f));
            conference.Vents.Add(S(6f));
            list.Add(conference);

            TileSpec cubicleFarm = Room("CubicleFarm", 26f, 20f, TileRole.Main, 0.8f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large", "aisle", "aislez");
            cubicleFarm.Doors.AddRange(new[] { N(0f), S(0f), E(-4f), W(4f) });
            cubicleFarm.FireExits.Add(E(5f));
            cubicleFarm.Vents.Add(W(-5f));
            list.Add(cubicleFarm);

            TileSpec openFloor = Room("OpenFloor", 32f, 24f, TileRole.Main | TileRole.Goal, 1f, 4, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large");
            // This room has two north doors, at -10 and at 9.
            openFloor.Doors.AddRange(new[] { N(-10f), S(10f), E(-6f), W(6f), N(9f) });
            // Four size-1 pillars sit at (±8, ±6).
            foreach (float x in new[] { -8f, 8f })
                foreach (float z in new[] { -6f, 6f })
                    openFloor.Blocks.Add(Pil(x, z, 1f));
            openFloor.FireExits.Add(S(-9f));
            openFloor.Vents.Add(W(-6f));
            list.Add(openFloor);

            TileSpec widePassage = Room("WidePassage", 11f, 28f, TileRole.Main, 1.1f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office");
            widePassage.Doors.AddRange(new[] { N(0f), S(0f), E(-9f), W(8f) });
            // The first component is the x position, the one MirrorX negates. At ±5.05 to 5.15
            // these blocks sit close to the side walls of a room with half-width 5.5.
            widePassage.Blocks.Add(new Vector4(5.05f, -3f, 0.9f, 3.2f));
            widePassage.Blocks.Add(new Vector4(-5.05f, 2.5f, 0.9f, 4f));
            widePassage.Blocks.Add(new Vector4(5.15f, 9.5f, 0.7f, 1.4f));
            widePassage.FireExits.Add(E(4f));
            widePassage.Vents.Add(W(-6f));
            list.Add(widePassage);

            TileSpec privateOffices = Room("PrivateOffices", 22f, 14f, TileRole.Main, 1f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "privoffices");
            privateOffices.Doors.AddRange(new[] { S(0f), W(-3f), E(-3f), N(0f) });
            // A full-width front wall at z = 1, from x = -11 to x = 11, holds a door and a window
            // for each of the three offices.
            InteriorWall front = new InteriorWall(-11f, 1f, 11f, 1f);
            foreach (float x in new[] { -7.35f, 0f, 7.35f })
            {
                // Adding 11 shifts each room x by the wall's start at -11. For the middle office
                // at x = 0, the door lands at 9.3 and the window at 12.25.
                front.With(WallOpening.Door(x - 1.7f + 11f, 1.8f, 3.3f));
                front.With(WallOpening.Window(x + 1.25f + 11f, 3f, 1f, 3f));
            }
            privateOffices.InteriorWalls.Add(front);
            // Partitions at x = ±3.7 run from the front wall at z = 1 to the north edge at z = 7,
            // splitting the space into three offices around the opening centres -7.35, 0 and 7.35.
            privateOffices.InteriorWalls.Add(new InteriorWall(-3.7f, 1f, -3.7f, 7f));
            privateOffices.InteriorWalls.Add(new InteriorWall(3.7f, 1f, 3.7f, 7f));
            privateOffices.Vents.Add(S(-7f));
            list.Add(privateOffices);

            TileSpec waiting = Room("WaitingRoom", 12f, 10f, TileRole.Main, 0.8f, 2, true, DunGen.TileRepeatMode.Allow).Tag("office", "waiting");
            waiting.Look = off?.With(b => { b.FloorKey = "off_carpet_tri"; });
            waiting.Tag("officeframes");
            waiting.Doors.AddRange(new[] { S(-3f), N(3f), E(0f) });
            waiting.Vents.Add(W(2f));
            list.Add(waiting);

            TileSpec cubicleBay = Room("CubicleBay", 18f, 14f, TileRole.Main, 0.9f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "cubebay");
            cubicleBay.Doors.AddRange(new[] { W(0f), E(3f), N(-5f), S(5f) });
            cubicleBay.FireExits.Add(N(5f));
            cubicleBay.Vents.Add(S(-5f));
            list.Add(cubicleBay);

            // A Cap room with one door, on the south side, and a fire exit on the north side.
            TileSpec exec = Room("ExecOffice", 10f, 10f, TileRole.Cap, 1f, 2, false, DunGen.TileRepeatMode.Allow).Tag("office");
            exec.Look = off?.With(b =>
            {
                b.FloorKey = "off_woodfloor";
                b.FloorTag = "Wood";
                b.FloorUvScale = 1.725f;
                b.WallKey = "off_wall_warm";
            });
            exec.Doors.Add(S(0f));
            exec.FireExits.Add(N(0f));
            list.Add(exec);

            TileSpec unfinished = Room("UnfinishedOffice", 20f, 14f, TileRole.Main, 0.7f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("unfinished", "office", "large", "fixeddoors");
            unfinished.Doors.AddRange(new[] { S(-5f), E(-3f), W(3f) });
            unfinished.Vents.Add(S(5f));
            // As in BreakRoom, the "ownlight" tag is paired with a Look that raises light
            // intensity (×1.5) and range (×1.2).
            unfinished.Tag("ownlight");
            unfinished.Look = off?.With(b =>
            {
                b.LightIntensity *= 1.5f;
                b.LightRange *= 1.2f;
            });
            list.Add(unfinished);

            TileSpec windowFloor = Room("WindowFloor", 26f, 18f, TileRole.Main | TileRole.Goal, 0.9f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("windowfloor", "office", "large");
            float columnRow = 5.7f;
            // Five columns spaced 5.2 apart stand on z = 5.7.
            foreach (float x in new[] { -10.4f, -5.2f, 0f, 5.2f, 10.4f })
                windowFloor.Blocks.Add(new Vector4(x, columnRow, 0.7f, 0.7f));
            // Four more columns on z = -2.4 fall halfway between the upper ones, which gives a
            // staggered grid.
            foreach (float x in new[] { -7.8f, -2.6f, 2.6f, 7.8f })
                windowFloor.Blocks.Add(new Vector4(x, -2.4f, 0.7f, 0.7f));
            windowFloor.Doors.AddRange(new[] { S(-7f), S(7f), E(-4f), W(-4f) });
            windowFloor.FireExits.Add(E(2.5f));
            windowFloor.Vents.Add(S(0f));
            list.Add(windowFloor);

            // These three rooms were built at the top and join the list only here.
            list.Add(redWindow);
            list.Add(breakRoom);
            list.Add(archive);
            list.AddRange(StrangeOfficeRooms(off));
            list.AddRange(OfficePhotoRooms(off));
            return list;
        }

        /// <summary>
        /// Builds a further set of office rooms with unusual layouts. Each Look is again derived
        /// from the possibly null off biome.
        /// </summary>
        static List<TileSpec> StrangeOfficeRooms(BiomeDef off)
        {
            List<TileSpec> list = new List<TileSpec>();

            TileSpec staggered = Room("StaggeredOffices", 20f, 16f, TileRole.Main, 0.9f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office");
            staggered.Doors.AddRange(new[] { S(-7f), N(7f), W(-0.75f), E(-1f) });
            // Each HW takes a z, an x span and openings placed inside that span. The north row
            // uses three walls at z 1.5, 3 and 1.5 over x -10..-4, -4..2 and 2..10.
            staggered.InteriorWalls.Add(HW(1.5f, -10f, -4f, Dr(-8.2f, 1.2f), Wn(-5.6f, 1.6f)));
            staggered.InteriorWalls.Add(HW(3f, -4f, 2f, Dr(-2.4f, 1.2f), Wn(0.6f, 1.6f)));
            staggered.InteriorWalls.Add(HW(1.5f, 2f, 10f, Dr(3.8f, 1.2f), Wn(7.2f, 1.6f)));
            // Vertical walls at x = -4 and x = 2 close the steps between the north-row walls and
            // run up to z = 8, the north edge.
            staggered.InteriorWalls.Add(VW(-4f, 1.5f, 8f));
            staggered.InteriorWalls.Add(VW(2f, 1.5f, 8f));
            // The south row repeats the pattern at z -3.5, -2 and -4, with its steps at x = -1 and
            // x = 5.
            staggered.InteriorWalls.Add(HW(-3.5f, -10f, -1f, Dr(-8.2f, 1.2f), Wn(-4.5f, 1.6f)));
            staggered.InteriorWalls.Add(HW(-2f, -1f, 5f, Dr(0.6f, 1.2f), Wn(3.6f, 1.6f)));
            staggered.InteriorWalls.Add(HW(-4f, 5f, 10f, Dr(6.6f, 1.2f), Wn(8.9f, 1.6f)));
            staggered.InteriorWalls.Add(VW(-1f, -8f, -2f));
            staggered.InteriorWalls.Add(VW(5f, -8f, -2f));
            staggered.Vents.Add(N(-1f));
            list.Add(staggered);

            TileSpec repeating = Room("RepeatingOffices", 10f, 24f, TileRole.Main, 0.8f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office");
            repeating.Look = off?.With(b => { b.FloorKey = "off_carpet_blue"; });
            repeating.Doors.AddRange(new[] { S(-2.5f), N(-2.5f), E(-9f), W(9f) });
            // doorX flips sign after each wall, so the walls at z -6, 0 and 6 get doors at 2.5,
            // -2.5 and 2.5, each with a window on the opposite side.
            float doorX = 2.5f;
            foreach (float z in new[] { -6f, 0f, 6f })
            {
                repeating.InteriorWalls.Add(HW(z, -5f, 5f, Dr(doorX, 1.2f), Wn(-doorX, 1.6f)));
                doorX = -doorX;
            }
            repeating.Vents.Add(E(3f));
            list.Add(repeating);

            TileSpec raised = Room("RaisedFloor", 22f, 16f, TileRole.Main, 0.8f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large", "fixeddoors");
            raised.Look = off?.With(b => { b.FloorKey = "off_carpet_gray"; });
            // The platform spans the full width from x -11 to 11. The three pillars at z = 2.2
            // stand just south of its 2.5 edge.
            raised.Platforms.Add(new Platform(-11f, 2.5f, 11f, 8f, 0.9f));
            foreach (float x in new[] { -6f, 0f, 6f })
                raised.Blocks.Add(Pil(x, 2.2f, 0.6f));
            raised.Doors.AddRange(new[] { S(-6f), S(6f), E(-4f), W(-2f) });
            raised.Vents.Add(S(0f));
            list.Add(raised);

            TileSpec tall = Room("TallOffices", 18f, 14f, TileRole.Main, 0.7f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "tall", "talloffices");
            // Height adds 4.62 to the biome's ceiling height, or to 4.6 when off is null. For
            // example, 4.62 + 4.6 = 9.22.
            tall.Height = 4.62f + (off != null ? off.CeilingHeight : 4.6f);
            tall.InteriorWalls.Add(VW(-3f, -7f, 7f, Dr(-4.5f, 1.2f), Dr(2.2f, 1.2f)));
            tall.InteriorWalls.Add(HW(0f, -9f, -3f));
            tall.InteriorWalls.Add(HW(4f, -3f, 9f, Dr(3f, 1.2f)));
            tall.Doors.AddRange(new[] { S(4f), E(-2f), N(-6f), W(-4f) });
            tall.Vents.Add(S(-1f));
            list.Add(tall);

            TileSpec stage = Room("StageHall", 22f, 18f, TileRole.Main | TileRole.Goal, 0.7f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large", "stagehall", "fixeddoors");
            // Two blocks at x = ±8.75 flank the stage platform, which spans x -6.5 to 6.5.
            stage.Blocks.Add(new Vector4(-8.75f, 6.5f, 4.5f, 5f));
            stage.Blocks.Add(new Vector4(8.75f, 6.5f, 4.5f, 5f));
            stage.Platforms.Add(new Platform(-6.5f, 4f, 6.5f, 9f, 0.45f));
            stage.Doors.AddRange(new[] { S(-5f), S(5f), E(-3f), W(-3.5f) });
            stage.Vents.Add(S(0f));
            list.Add(stage);

            TileSpec colonnade = Room("ColonnadeHall", 24f, 16f, TileRole.Main, 0.8f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "large", "offcolonnade", "fixeddoors");
            colonnade.Look = off?.With(b => { b.FloorKey = "off_carpet_blue"; });
            // The four pillars along z = 3.4 have uneven spacing and sizes from 0.62 to 0.8.
            foreach ((float x, float size) in new[] { (-8.2f, 0.62f), (-3.1f, 0.72f), (2.4f, 0.62f), (7.9f, 0.8f) })
                colonnade.Blocks.Add(Pil(x, 3.4f, size));
            colonnade.Doors.AddRange(new[] { S(-6f), S(5f), E(-3f), W(-2f) });
            colonnade.Vents.Add(S(0f));
            list.Add(colonnade);

            TileSpec angledLobby = Room("AngledLobby", 16f, 14f, TileRole.Main, 0.8f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag("office", "angledlobby", "fixeddoors");
            angledLobby.Look = off?.With(b => { b.FloorKey = "off_carpet_gray"; });
            // These walls run from just inside the west and east edges (half-width 8) to just
            // inside the north edge (half-depth 7), cutting the two north corners diagonally.
            angledLobby.InteriorWalls.Add(new InteriorWall(-7.95f, 1.5f, -4f, 6.95f) { Chamfer = true, Thickness = 0.2f });
            angledLobby.InteriorWalls.Add(new InteriorWall(3.5f, 6.95f, 7.95f, 1f) { Chamfer = true, Thickness = 0.2f });
            angledLobby.Doors.AddRange(new[] { S(-3f), S(4f), W(-3.5f), E(-3f), N(0f) });
            angledLobby.Vents.Add(S(0.5f));
            list.Add(angledLobby);

            TileSpec attic = Room("AtticOffice", 18f, 10f, TileRole.Main, 0.6f, 2, true, DunGen.TileRepeatMode.Disallow).Tag("office", "attic", "fixeddoors");
            attic.Look = off?.With(b => { b.FloorKey = "off_carpet_red"; });
            attic.Doors.AddRange(new[] { E(0f), W(0f) });
            list.Add(attic);

            // LongHall is the only room here with the "hall" tag and a repeat mode of Allow.
            TileSpec longHall = Room("LongHall", 6f, 24f, TileRole.Main, 1f, 1, true, DunGen.TileRepeatMode.Allow).Tag("hall", "office");
            longHall.Doors.AddRange(new[] { N(0f), S(0f), E(-7f), W(6f) });
            longHall.FireExits.Add(E(5f));
            longHall.Vents.Add(W(-5f));
            list.Add(longHall);

            return list;
        }

        /// <summary>
        /// Reshapes the given list in place, then appends the own rooms and logs one summary line.
        /// </summary>
        static void L0DReshape(List<TileSpec> list, BiomeDef biome)
        {
            // RemoveAll returns the number of rooms removed, and that count goes into the log.
            int dropped = list.RemoveAll(t => L0DDropped.Contains(t.Name));
            List<string> report = new List<string>();
            foreach (TileSpec s in list)
            {
                // Rooms on the keep list are left unchanged. So is any room that already has a
                // drop, a height, a Look, platforms, stage doors or holes.
                if (L0DKeepExact.Contains(s.Name) || s.Drop > 0f || s.Height > 0f || s.Look != null
                    || s.Platforms.Count > 0 || s.StageDoors.Count > 0 || s.Holes.Count > 0)
                    continue;
                // Every tag must be in L0DSafeTags. A room with no tags passes, because All on an
                // empty set is true.
                if (!s.Tags.All(tag => L0DSafeTags.Contains(tag)))
                    continue;

                // Seeding from the name makes the whole sequence repeat for a given room name on
                // every run. Every later NextDouble call shifts the draws that follow it, so
                // adding, removing or reordering draws changes the outcome for every step after
                // it.
                System.Random rng = new System.Random(NameHash(s.Name) ^ 4993092);
                // About a quarter of eligible rooms stay exactly as they are and are reported as
                // Level 0.
                if (rng.NextDouble() < 0.25)
                {
                    report.Add(s.Name + ": as Level 0");
                    continue;
                }

                // Issues the room already has are tolerated. Try rejects a change only for issues
                // outside this set. The set is never refreshed, so later tries are also measured
                // against the room before any change.
                HashSet<string> baseIssues = new HashSet<string>(Issues(s, biome));
                List<string> done = new List<string>();

                // Applies a change and keeps it only if it raises no issue the room didn't already have.
                bool Try(string what, Action change)
                {
                    float w0 = s.W, d0 = s.D;
                    List<Slot>[] slotLists = { s.Doors, s.FireExits, s.Vents, s.StageDoors };
                    List<Slot>[] slots0 = slotLists.Select(l => new List<Slot>(l)).ToArray();
                    List<Vector4> blocks0 = new List<Vector4>(s.Blocks);
                    List<InteriorWall> walls0 = new List<InteriorWall>(s.InteriorWalls);
                    // InteriorWall is a class whose A and B are changed in place by MirrorX.
                    // Copying the list keeps only the references, so the endpoints are saved
                    // separately here.
                    List<(Vector2 A, Vector2 B)> ends0 = s.InteriorWalls.Select(x => (x.A, x.B)).ToList();
                    List<FloorHole> holes0 = new List<FloorHole>(s.Holes);
                    List<Platform> platforms0 = new List<Platform>(s.Platforms);

                    change();
                    // The change is accepted when every issue it leaves was already in baseIssues.
                    if (!Issues(s, biome).Any(issue => !baseIssues.Contains(issue)))
                    {
                        done.Add(what);
                        return true;
                    }

                    // Rollback puts back width, depth, all four slot lists, blocks, walls with
                    // their endpoints, holes and platforms. Height is not saved, because no change
                    // passed to Try alters it.
                    s.W = w0;
                    s.D = d0;
                    for (int k = 0; k < slotLists.Length; k++)
                    {
                        slotLists[k].Clear();
                        slotLists[k].AddRange(slots0[k]);
                    }
                    s.Blocks.Clear();
                    s.Blocks.AddRange(blocks0);
                    s.InteriorWalls.Clear();
                    s.InteriorWalls.AddRange(walls0);
                    // walls0 holds the same wall objects, so writing the saved ends back undoes
                    // any in-place mirroring.
                    for (int k = 0; k < walls0.Count; k++)
                    {
                        walls0[k].A = ends0[k].A;
                        walls0[k].B = ends0[k].B;
                    }
                    s.Holes.Clear();
                    s.Holes.AddRange(holes0);
                    s.Platforms.Clear();
                    s.Platforms.AddRange(platforms0);
                    return false;
                }

                // Rooms with a chamfered wall are never mirrored. Because && short-circuits, they
                // also skip this draw, which shifts their later draws.
                if (!s.InteriorWalls.Exists(w => w.Chamfer) && rng.NextDouble() < 0.5)
                    Try("mirrored", () => MirrorX(s));

                // Growth picks an axis and an amount of 2 or 4. If growth along that axis is
                // rejected, the other axis is tried with the same amount. For example, if "wider
                // +4" fails, "deeper +4" is attempted.
                if (rng.NextDouble() < 0.5)
                {
                    bool alongX = rng.NextDouble() < 0.5;
                    float add = rng.NextDouble() < 0.5 ? 2f : 4f;
                    if (!Try((alongX ? "wider +" : "deeper +") + add.ToString(), () => { if (alongX) s.W += add; else s.D += add; }))
                        Try((alongX ? "deeper +" : "wider +") + add.ToString(), () => { if (alongX) s.D += add; else s.W += add; });
                }

                if (rng.NextDouble() < 0.4)
                {
                    // The low ceiling is set directly, without Try, so Issues never checks it.
                    // Rooms reaching this point always had a Height of 0.
                    s.Height = L0DLowCeiling;
                    done.Add("low ceiling");
                }

                if (rng.NextDouble() < 0.5)
                {
                    // Up to 12 random spots are tried, and the loop stops at the first pillar Try
                    // accepts.
                    for (int attempt = 0; attempt < 12; attempt++)
                    {
                        // The position stays 2 units inside each edge of the possibly grown room.
                        // For W = 16, x falls between -6 and 6. Size ranges from 0.5 to 0.9.
                        float x = ((float)rng.NextDouble() * 2f - 1f) * (s.W / 2f - 2f);
                        float z = ((float)rng.NextDouble() * 2f - 1f) * (s.D / 2f - 2f);
                        float size = 0.5f + 0.4f * (float)rng.NextDouble();
                        if (Try("pillar", () => s.Blocks.Add(Pil(x, z, size))))
                            break;
                    }
                }

                if (rng.NextDouble() < 0.4)
                {
                    for (int attempt = 0; attempt < 12; attempt++)
                    {
                        // Sides 0 and 1 give vertical stubs growing inward from the +z and -z
                        // edges. Sides 2 and 3 give horizontal stubs from the +x and -x edges.
                        // Each stub is 2 to 4 units long.
                        int side = rng.Next(4);
                        float length = 2f + 2f * (float)rng.NextDouble();
                        float halfW = s.W / 2f;
                        float halfD = s.D / 2f;
                        // The position along the edge stays 1.5 units away from the corners. Sides
                        // below 2 use the half-width and the rest use the half-depth.
                        float pos = ((float)rng.NextDouble() * 2f - 1f) * ((side < 2 ? halfW : halfD) - 1.5f);
                        InteriorWall stub;
                        switch (side)
                        {
                            case 0:
                                stub = VW(pos, halfD, halfD - length);
                                break;
                            case 1:
                                stub = VW(pos, -halfD, -halfD + length);
                                break;
                            case 2:
                                stub = HW(pos, halfW, halfW - length);
                                break;
                            default:
                                stub = HW(pos, -halfW, -halfW + length);
                                break;
                        }
                        // stub is declared inside the loop, so each lambda captures that attempt's
                        // wall.
                        if (Try("wall stub", () => s.InteriorWalls.Add(stub)))
                            break;
                    }
                }

                // The report lists the accepted changes, or "as Level 0" if none stuck.
                report.Add(s.Name + ": " + (done.Count > 0 ? string.Join(", ", done) : "as Level 0"));
            }

            // The own rooms are added after reshaping, so this call never drops or reshapes them.
            List<TileSpec> own = L0DOwnRooms();
            list.AddRange(own);
            Plugin.Log.LogInfo($"[L0DLayouts] {dropped} Level 0 room(s) dropped, {own.Count} of Level 0D's own added; reshaped: {string.Join("; ", report)}");
        }

        /// <summary>
        /// A 32-bit FNV-1a style hash that XORs in each UTF-16 char as a whole. The uint multiply
        /// wraps modulo 2^32 unless checked arithmetic is on, and the cast reinterprets the bits.
        /// An empty name returns 2166136261 as -2128831035.
        /// </summary>
        static int NameHash(string s)
        {
            uint hash = 2166136261u;
            foreach (char c in s)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return (int)hash;
        }

        /// <summary>
        /// East and West swap sides and keep their offset. North and South keep their side and
        /// negate their offset. For example, N(-6) becomes N(6), and E(-4) becomes W(-4).
        /// </summary>
        static Slot MirrorSlot(Slot sl)
        {
            if (sl.Side == Side.East)
                return new Slot(Side.West, sl.Offset);
            if (sl.Side == Side.West)
                return new Slot(Side.East, sl.Offset);
            return new Slot(sl.Side, -sl.Offset);
        }

        /// <summary>
        /// Mirrors the room across x = 0 by negating every x position: slots through MirrorSlot,
        /// block x, wall endpoints, hole X and platform bounds. Walls are changed in place, while
        /// blocks, holes, platforms and slots are written back by index.
        /// </summary>
        static void MirrorX(TileSpec s)
        {
            foreach (List<Slot> slots in new[] { s.Doors, s.FireExits, s.Vents, s.StageDoors })
            {
                for (int i = 0; i < slots.Count; i++)
                    slots[i] = MirrorSlot(slots[i]);
            }
            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Vector4 block = s.Blocks[i];
                block.x = -block.x;
                s.Blocks[i] = block;
            }
            foreach (InteriorWall wall in s.InteriorWalls)
            {
                wall.A.x = -wall.A.x;
                wall.B.x = -wall.B.x;
            }
            for (int i = 0; i < s.Holes.Count; i++)
            {
                FloorHole hole = s.Holes[i];
                hole.X = -hole.X;
                s.Holes[i] = hole;
            }
            for (int i = 0; i < s.Platforms.Count; i++)
            {
                Platform platform = s.Platforms[i];
                // Platform bounds are swapped as well as negated, so X0 stays the smaller. For
                // example, -11..3 becomes -3..11.
                float x0 = platform.X0;
                platform.X0 = -platform.X1;
                platform.X1 = -x0;
                s.Platforms[i] = platform;
            }
        }
    }
}
