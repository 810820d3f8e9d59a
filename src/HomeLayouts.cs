/*
 * Builds the HOME biome's room catalogue as a list of TileSpec descriptions for a DunGen-based
 * generator. Specs creates each room through Room, which sets its size, role, tags, a
 * DisallowImmediate repeat mode and a 0.85 connection chance, and gives Goal rooms starting
 * weights. Specs then overrides weights and adds door slots, lower-level doors, fire exits, vents,
 * interior walls with openings, raised platforms, floor holes and solid blocks. Posts and Chamfer
 * are helpers that add square blocks and diagonal corner walls. Many later rooms take a look built
 * by a local HomeLook function, which calls With on the HOME biome found in BiomeLibrary.All.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using UnityEngine;

namespace BackroomsLevel0
{
    // The HOME biome's room set.
    internal static class HomeLayouts
    {
        /// <summary>
        /// Side length of every square block that Posts adds, in the same units as room widths and
        /// depths. Each post is a 0.36 × 0.36 block centred on its point.
        /// </summary>
        private const float Pole = 0.36f;

        /// <summary>
        /// Builds a new list of new TileSpec objects on each call, in the order the rooms are added
        /// below. HOME is looked up once per call and shared by every HomeLook call. Each room's
        /// setup has to finish before specs.Add, except where a later room reads from an earlier
        /// one.
        /// </summary>
        public static List<TileSpec> Specs()
        {
            var specs = new List<TileSpec>();

            // Room gives Goal rooms MainWeight 1.2 and BranchWeight 0.8. The next line replaces
            // both values, so it must stay after this call.
            var recRoom = Room("RecRoom", 18f, 16f, TileRole.Main | TileRole.Goal, "large", "lounge", "closets");
            recRoom.MainWeight = 0.55f; recRoom.BranchWeight = 0.35f;
            recRoom.Doors.Add(new Slot(Side.South, -4f)); // boot entrance
            recRoom.Doors.Add(new Slot(Side.East, -2f));  // middle
            recRoom.Doors.Add(new Slot(Side.West, 2f));   // far
            recRoom.Doors.Add(new Slot(Side.North, -5f)); // garage-side exit: egress without backtrack
            // Two 0.36-square posts at (-3, -1) and (3, -1), mirrored across x = 0.
            Posts(recRoom, (-3f, -1f), (3f, -1f));
            recRoom.Platforms.Add(new Platform(1.5f, 5f, 9f, 8f, 0.45f));
            recRoom.FireExits.Add(new Slot(Side.West, -5f));
            recRoom.Vents.Add(new Slot(Side.South, 5f));
            // This Tag call adds to the tags already passed through Room, which also calls Tag.
            recRoom.Tag("beam", "frames", "longvent");
            recRoom.MinScrap = 3;
            specs.Add(recRoom);

            var familyRoom = Room("FamilyRoom", 20f, 14f, TileRole.Main | TileRole.Goal, "large", "lounge");
            familyRoom.MainWeight = 0.55f; familyRoom.BranchWeight = 0.35f;
            familyRoom.Doors.Add(new Slot(Side.West, 0f)); // staircase/landing link
            familyRoom.Doors.Add(new Slot(Side.East, 0f));
            familyRoom.Doors.Add(new Slot(Side.North, -6f)); // kitchen pass-through
            familyRoom.Doors.Add(new Slot(Side.South, 6f));  // entrance
            Posts(familyRoom, (-3f, 0f), (3f, 0f));
            familyRoom.Platforms.Add(new Platform(-10f, -7f, -3f, -3.5f, 0.45f));
            familyRoom.FireExits.Add(new Slot(Side.North, 4f));
            familyRoom.Vents.Add(new Slot(Side.East, -4.5f));
            familyRoom.Tag("builtin", "frames", "bifold");
            familyRoom.MinScrap = 3;
            specs.Add(familyRoom);

            var theater = Room("Theater", 14f, 18f, TileRole.Main | TileRole.Goal, "large", "lounge");
            theater.MainWeight = 0.55f; theater.BranchWeight = 0.35f;
            theater.Doors.Add(new Slot(Side.South, -4f));
            theater.Doors.Add(new Slot(Side.North, 4f));
            Posts(theater, (-3f, -2f), (3f, -2f));
            theater.Platforms.Add(new Platform(-7f, 5f, 1f, 9f, 0.5f));
            theater.FireExits.Add(new Slot(Side.East, -5f));
            theater.Vents.Add(new Slot(Side.West, -6f));
            theater.Tag("tray", "frames");
            theater.MinScrap = 2;
            specs.Add(theater);

            var openBasement = Room("OpenBasement", 24f, 16f, TileRole.Main | TileRole.Goal, "large", "lounge", "closets");
            openBasement.MainWeight = 0.55f; openBasement.BranchWeight = 0.35f;
            openBasement.Doors.Add(new Slot(Side.West, 3f));   // main link
            openBasement.Doors.Add(new Slot(Side.East, -3f));  // east spur
            openBasement.Doors.Add(new Slot(Side.North, -7f)); // north spur
            openBasement.Doors.Add(new Slot(Side.South, 7f));  // EXIT wing
            // Six posts in a 3 × 2 grid: columns at x = -6, 0 and 6, rows at z = ±2.5.
            Posts(openBasement, (-6f, -2.5f), (0f, -2.5f), (6f, -2.5f),
                                (-6f, 2.5f), (0f, 2.5f), (6f, 2.5f));
            openBasement.Platforms.Add(new Platform(5f, 4f, 12f, 8f, 0.45f));
            openBasement.FireExits.Add(new Slot(Side.South, -6f));
            openBasement.Vents.Add(new Slot(Side.North, 3f));
            openBasement.Tag("beam", "longvent", "heater");
            openBasement.MinScrap = 4;
            specs.Add(openBasement);

            var bedroom = Room("Bedroom", 12f, 12f, TileRole.Main, "bedroom", "closets");
            bedroom.Doors.Add(new Slot(Side.South, -3f));
            bedroom.Doors.Add(new Slot(Side.East, 2f));
            bedroom.Doors.Add(new Slot(Side.North, 3.5f)); // ensuite
            // Opening centres are distances along the wall from its first point, as the other
            // walls here show. This wall runs from x = -6 (the west rim of the 12-wide room) to x
            // = 1, so it is 7 long, and centre 3.5 puts the 1.8-wide door in its middle.
            bedroom.InteriorWalls.Add(new InteriorWall(-6f, 3.5f, 1f, 3.5f)
                .With(WallOpening.Door(3.5f, 1.8f, 3.2f)));
            bedroom.Vents.Add(new Slot(Side.West, -3f)); // HVAC register in the far corner
            bedroom.Tag("bifold", "heater");
            bedroom.MinScrap = 2;
            specs.Add(bedroom);

            var stairLanding = Room("StairLanding", 12f, 10f, TileRole.Main, "stairs", "closets");
            stairLanding.Doors.Add(new Slot(Side.South, -2f));
            stairLanding.Doors.Add(new Slot(Side.East, 0f));
            stairLanding.Doors.Add(new Slot(Side.West, 0f));
            stairLanding.Tag("niches");
            stairLanding.MinScrap = 1;
            // Turns hazards off explicitly for this landing. Cap rooms further down do the same.
            stairLanding.Hazards = false;
            specs.Add(stairLanding);

            var homeOffice = Room("HomeOffice", 10f, 10f, TileRole.Main, "office", "closets");
            homeOffice.Doors.Add(new Slot(Side.South, -1.5f));
            homeOffice.Doors.Add(new Slot(Side.West, 1.5f));
            homeOffice.Doors.Add(new Slot(Side.East, -1.5f));
            homeOffice.Vents.Add(new Slot(Side.North, 2f));
            homeOffice.Tag("shutter", "heater");
            specs.Add(homeOffice);

            var hallway = Room("Hallway", 6f, 16f, TileRole.Main, "hall", "closets");
            // Weights of 2 are well above the 0.55/0.35 of the large rooms above. Rooms without
            // the Goal role get no weights from Room, so these values are set here.
            hallway.MainWeight = 2f; hallway.BranchWeight = 2f;
            hallway.Doors.Add(new Slot(Side.North, 0f));
            hallway.Doors.Add(new Slot(Side.South, 0f));
            hallway.Doors.Add(new Slot(Side.East, 3f)); // storage closet alcove
            hallway.FireExits.Add(new Slot(Side.West, -4f));
            hallway.Hazards = true; // a dark corridor is a place things wait
            hallway.Tag("recessframes");
            specs.Add(hallway);

            var hallCorner = Room("HallCorner", 8f, 8f, TileRole.Main, "hall", "closets");
            hallCorner.MainWeight = 1.5f; hallCorner.BranchWeight = 1.5f;
            hallCorner.Doors.Add(new Slot(Side.South, 0f));
            hallCorner.Doors.Add(new Slot(Side.East, 0f));
            hallCorner.Doors.Add(new Slot(Side.West, 0f));
            hallCorner.Vents.Add(new Slot(Side.North, -2f));
            specs.Add(hallCorner);

            var hallTee = Room("HallTee", 8f, 10f, TileRole.Main, "hall", "closets");
            hallTee.Doors.Add(new Slot(Side.South, 0f)); // stem
            hallTee.Doors.Add(new Slot(Side.East, 1f));  // the two walkable ways off
            hallTee.Doors.Add(new Slot(Side.West, 1f));
            hallTee.FireExits.Add(new Slot(Side.North, 0f)); // back out of the dead end
            specs.Add(hallTee);

            var lShapedDen = Room("LShapedDen", 16f, 14f, TileRole.Main | TileRole.Goal, "lounge");
            lShapedDen.Doors.Add(new Slot(Side.South, -4f)); // entrance at the far end of the arm
            lShapedDen.Doors.Add(new Slot(Side.West, 3f));
            lShapedDen.Doors.Add(new Slot(Side.North, -5f));
            lShapedDen.Doors.Add(new Slot(Side.East, -4f));
            // partition between the elbow and the arm
            lShapedDen.InteriorWalls.Add(new InteriorWall(2f, 0f, 2f, 7f));
            // This wall is 6 long, from x = 2 to x = 8, so centre 3 places the doorway at x = 5.
            lShapedDen.InteriorWalls.Add(new InteriorWall(2f, 0f, 8f, 0f)
                .With(WallOpening.Door(3f, 1.8f, 3.2f)));
            lShapedDen.FireExits.Add(new Slot(Side.South, 4f));
            lShapedDen.Vents.Add(new Slot(Side.West, -4f));
            lShapedDen.Tag("bays", "longvent");
            lShapedDen.MinScrap = 3;
            specs.Add(lShapedDen);

            var homeGym = Room("HomeGym", 14f, 12f, TileRole.Main | TileRole.Goal, "gym");
            homeGym.Doors.Add(new Slot(Side.South, -3f));
            homeGym.Doors.Add(new Slot(Side.North, 3f));
            homeGym.Doors.Add(new Slot(Side.East, 0f));
            homeGym.Doors.Add(new Slot(Side.West, -2f));
            homeGym.Vents.Add(new Slot(Side.West, 2f));
            homeGym.Tag("beam", "longvent");
            homeGym.MinScrap = 2;
            specs.Add(homeGym);

            var kitchenette = Room("Kitchenette", 12f, 10f, TileRole.Main, "kitchen");
            kitchenette.Doors.Add(new Slot(Side.South, -2f));
            kitchenette.Doors.Add(new Slot(Side.West, 1f));
            kitchenette.Doors.Add(new Slot(Side.East, -2f));
            kitchenette.Vents.Add(new Slot(Side.East, 2f));
            kitchenette.FireExits.Add(new Slot(Side.North, 3f));
            kitchenette.MinScrap = 2;
            specs.Add(kitchenette);

            var guestRoom = Room("GuestRoom", 12f, 12f, TileRole.Main, "bedroom", "closets");
            guestRoom.Doors.Add(new Slot(Side.South, 3f));
            guestRoom.Doors.Add(new Slot(Side.West, -2f));
            guestRoom.Doors.Add(new Slot(Side.North, -3f));
            guestRoom.InteriorWalls.Add(new InteriorWall(0f, 3.5f, 6f, 3.5f)
                .With(WallOpening.Door(2.5f, 1.8f, 3.2f)));
            guestRoom.Vents.Add(new Slot(Side.East, -3f));
            guestRoom.Tag("bifold", "niches");
            guestRoom.MinScrap = 2;
            specs.Add(guestRoom);

            var playroom = Room("Playroom", 12f, 12f, TileRole.Main, "play");
            playroom.Doors.Add(new Slot(Side.West, 0f));
            playroom.Doors.Add(new Slot(Side.East, -2f));
            playroom.Doors.Add(new Slot(Side.South, 2f));
            playroom.FireExits.Add(new Slot(Side.North, -2f));
            playroom.Tag("shutter", "heater");
            playroom.MinScrap = 2;
            specs.Add(playroom);

            var workshop = Room("Workshop", 10f, 12f, TileRole.Main, "workshop");
            workshop.Doors.Add(new Slot(Side.South, 0f));
            workshop.Doors.Add(new Slot(Side.East, 2f));
            workshop.Doors.Add(new Slot(Side.West, -2f));
            workshop.Vents.Add(new Slot(Side.North, 1f));
            workshop.Tag("beam", "longvent");
            workshop.MinScrap = 2;
            specs.Add(workshop);

            var basementCorridor = Room("BasementCorridor", 6f, 20f, TileRole.Main, "hall", "closets");
            basementCorridor.MainWeight = 1.5f; basementCorridor.BranchWeight = 1.5f;
            basementCorridor.Doors.Add(new Slot(Side.North, 0f));
            basementCorridor.Doors.Add(new Slot(Side.South, 0f));
            basementCorridor.Doors.Add(new Slot(Side.East, 4f));
            basementCorridor.Doors.Add(new Slot(Side.West, -4f));
            basementCorridor.FireExits.Add(new Slot(Side.East, -5f));
            basementCorridor.Tag("recessframes", "heater");
            specs.Add(basementCorridor);

            // FirstOrDefault gives null when no biome has the Id "HOME". HomeLook then returns
            // null through the ?. operator.
            var home = BiomeLibrary.All.FirstOrDefault(x => x.Id == "HOME");

            // the HOME biome with this room's wall and floor
            BiomeDef HomeLook(string wall, string floor, string floorTag, float floorUv = 0f) =>
                home?.With(b =>
                {
                    // A null floorTag keeps the biome's own FloorTag, and a floorUv of 0 or less
                    // keeps its FloorUvScale. Parlor passes ("Wood", 6), so all four values
                    // change. SageDen passes (null, 0), so only the wall and floor keys change.
                    b.WallKey = wall; b.FloorKey = floor;
                    if (floorTag != null) b.FloorTag = floorTag;
                    if (floorUv > 0f) b.FloorUvScale = floorUv;
                });

            // an arched doorway
            static WallOpening ArchWay(float centre, float width)
            {
                // Every archway has the same 3.3 top; only its centre and width vary. Door's first
                // two arguments are the centre and width, matching this function's parameters.
                var archway = WallOpening.Door(centre, width, 3.3f);
                archway.Arch = true;
                return archway;
            }

            var parlor = Room("Parlor", 10f, 9f, TileRole.Main | TileRole.Goal, "tvroom", "wainscot");
            // The "Wood" floor tag and UV scale 6 are repeated for LivingRoom and WindowGallery
            // below.
            parlor.Look = HomeLook("speaker_wall", "speaker_floor", "Wood", 6f);
            parlor.MainWeight = 0.5f; parlor.BranchWeight = 0.5f;
            parlor.Doors.Add(new Slot(Side.South, 2f));
            parlor.Doors.Add(new Slot(Side.East, 0f));
            parlor.Doors.Add(new Slot(Side.North, -2f));
            parlor.Tag("frames", "heater");
            specs.Add(parlor);

            var sageDen = Room("SageDen", 8f, 10f, TileRole.Main, "tvroom");
            // Passing null and 0 keeps the HOME floor tag and UV scale.
            sageDen.Look = HomeLook("home_wall_sage", "home_carpet_green", null, 0f);
            sageDen.MainWeight = 0.45f; sageDen.BranchWeight = 0.6f;
            sageDen.Doors.Add(new Slot(Side.South, 0f));
            sageDen.Doors.Add(new Slot(Side.West, 2f));
            sageDen.Doors.Add(new Slot(Side.North, 1.5f));
            sageDen.Tag("niches", "heater");
            specs.Add(sageDen);

            var pinkRoom = Room("PinkRoom", 7f, 7f, TileRole.Main, "small");
            pinkRoom.Look = HomeLook("home_wall_rose", "home_carpet_rust", null, 0f);
            // A main weight of 0.15 is the lowest nonzero main weight in this list, while its
            // branch weight of 0.55 stays moderate.
            pinkRoom.MainWeight = 0.15f; pinkRoom.BranchWeight = 0.55f;
            pinkRoom.Doors.Add(new Slot(Side.South, -1f));
            pinkRoom.Doors.Add(new Slot(Side.East, 1f));
            specs.Add(pinkRoom);

            // two-story great room
            var greatRoom = Room("GreatRoom", 14f, 12f, TileRole.Main | TileRole.Goal, "livingset", "tall", "sparse");
            // A second With on the result of HomeLook sets trim and ceiling keys. TrimKey reuses
            // the wall key.
            greatRoom.Look = HomeLook("home_wall_tan", "home_carpet", null, 0f)
                .With(a => { a.TrimKey = "home_wall_tan"; a.CeilingKey = "home_ceiling_tan"; });
            // Height is 6.5, the second tallest in the file after DeadBalcony's 7.
            greatRoom.Height = 6.5f;
            greatRoom.MainWeight = 0.7f; greatRoom.BranchWeight = 0.5f;
            // Disallow replaces the DisallowImmediate default that Room sets.
            greatRoom.Repeat = DunGen.TileRepeatMode.Disallow;
            greatRoom.Doors.Add(new Slot(Side.South, -3.5f));
            greatRoom.Doors.Add(new Slot(Side.East, 2.5f));
            greatRoom.Doors.Add(new Slot(Side.West, 2.5f));
            greatRoom.Doors.Add(new Slot(Side.North, 0f));
            greatRoom.FireExits.Add(new Slot(Side.South, 3.5f));
            greatRoom.Tag("greatroom");
            greatRoom.MinScrap = 3;
            specs.Add(greatRoom);

            // wide room: three arch headers in ONE wall split it into four cells
            var arcadeRoom = Room("ArcadeRoom", 16f, 12f, TileRole.Main, "lounge");
            arcadeRoom.Look = HomeLook("home_wall_tan", "home_carpet", null, 0f);
            arcadeRoom.MainWeight = 0.5f; arcadeRoom.BranchWeight = 0.45f;
            arcadeRoom.Doors.Add(new Slot(Side.South, -3f));
            arcadeRoom.Doors.Add(new Slot(Side.North, 3f));
            arcadeRoom.Doors.Add(new Slot(Side.West, -3f));
            arcadeRoom.Doors.Add(new Slot(Side.East, 3f));
            // The wall spans x -8..8, so it is 16 long. Arches of width 2.4 centred at 3, 8 and 13
            // leave solid pieces of 1.8, 2.6, 2.6 and 1.8.
            arcadeRoom.InteriorWalls.Add(new InteriorWall(-8f, 0f, 8f, 0f)
                .With(ArchWay(3f, 2.4f)).With(ArchWay(8f, 2.4f)).With(ArchWay(13f, 2.4f)));
            arcadeRoom.Vents.Add(new Slot(Side.West, 3.5f));
            arcadeRoom.Tag("frames");
            arcadeRoom.MinScrap = 2;
            specs.Add(arcadeRoom);

            // narrow central hall flanked by three-bay galleries
            var alcoveHall = Room("AlcoveHall", 8f, 18f, TileRole.Main, "sparse");
            alcoveHall.Look = HomeLook("home_wall_tan", "home_carpet_brown", null, 0f);
            alcoveHall.MainWeight = 0.6f; alcoveHall.BranchWeight = 0.6f;
            alcoveHall.Doors.Add(new Slot(Side.North, 0f));
            alcoveHall.Doors.Add(new Slot(Side.South, 0f));
            alcoveHall.Doors.Add(new Slot(Side.East, 2.25f));
            alcoveHall.Doors.Add(new Slot(Side.West, -2.25f));
            // Each dz adds two 1.3-long stubs: from the west rim (x = -4, half of width 8) in to x
            // = -2.7, and from x = 2.7 out to the east rim. That leaves a 5.4-wide central
            // walkway. Three rows give six walls.
            foreach (float dz in new[] { -4.5f, 0f, 4.5f })
            {
                alcoveHall.InteriorWalls.Add(new InteriorWall(-4f, dz, -2.7f, dz));
                alcoveHall.InteriorWalls.Add(new InteriorWall(2.7f, dz, 4f, dz));
            }
            alcoveHall.Tag("heater");
            alcoveHall.MinScrap = 2;
            specs.Add(alcoveHall);

            // open-plan bar room
            var barRoom = Room("BarRoom", 12f, 12f, TileRole.Main, "bar", "sparse");
            barRoom.Look = HomeLook("home_wall_tan", "home_carpet_brown", null, 0f);
            barRoom.MainWeight = 0.45f; barRoom.BranchWeight = 0.5f;
            barRoom.Doors.Add(new Slot(Side.South, -2f));
            barRoom.Doors.Add(new Slot(Side.West, -2f));
            barRoom.Doors.Add(new Slot(Side.East, -2f));
            barRoom.Vents.Add(new Slot(Side.North, 3f));
            barRoom.MinScrap = 2;
            specs.Add(barRoom);

            // showcase tall hall: 5.2 m clear volume
            var fireplaceRoom = Room("FireplaceRoom", 22f, 16f, TileRole.Main | TileRole.Goal, "fireroom", "authored", "tall");
            fireplaceRoom.Look = HomeLook("home_wall_greige", "home_carpet", null, 0f);
            fireplaceRoom.Height = 5.2f;
            // Main and branch weights of 3.5 and 2 are among the largest in the file. They replace
            // the Goal defaults from Room.
            fireplaceRoom.MainWeight = 3.5f; fireplaceRoom.BranchWeight = 2f;
            fireplaceRoom.Repeat = DunGen.TileRepeatMode.Disallow;
            fireplaceRoom.Doors.Add(new Slot(Side.South, -6f)); // boot entrance
            fireplaceRoom.Doors.Add(new Slot(Side.West, -3f));
            fireplaceRoom.Doors.Add(new Slot(Side.North, 2.5f));
            // the flat trimmed-opening variant
            var opening = WallOpening.Door(7.5f, 10f, 3.8f);
            opening.Flat = true;
            fireplaceRoom.InteriorWalls.Add(new InteriorWall(5f, -8f, 5f, 8f).With(opening));
            // It spans x 5..11: from the divider's x up to the east rim, which is half of width
            // 22. It covers the full depth, z -8..8.
            fireplaceRoom.Platforms.Add(new Platform(5f, -8f, 11f, 8f, 0.52f)); // raised side platform
            Posts(fireplaceRoom, (-6f, -1.5f), (0f, -1.5f));
            fireplaceRoom.Vents.Add(new Slot(Side.West, 4f));

            // showcase sunken pit, sharing the fireplace room's look
            var conversationPit = Room("ConversationPit", 18f, 14f, TileRole.Main | TileRole.Goal, "pitroom", "authored", "tall");
            // This reads fireplaceRoom.Look, so FireplaceRoom is set up first. It is only added to
            // specs after the pit, further down.
            conversationPit.Look = fireplaceRoom.Look;
            conversationPit.Height = 4.8f;
            conversationPit.MainWeight = 3.5f; conversationPit.BranchWeight = 2f;
            conversationPit.Repeat = DunGen.TileRepeatMode.Disallow;
            conversationPit.Holes.Add(new FloorHole(0f, 0.5f, 7f, 5f, 0.5f));
            conversationPit.Doors.Add(new Slot(Side.South, -4f));
            conversationPit.Doors.Add(new Slot(Side.East, -3f));
            conversationPit.Doors.Add(new Slot(Side.West, 2f));
            conversationPit.Doors.Add(new Slot(Side.North, 4f));
            conversationPit.MinScrap = 3;
            specs.Add(conversationPit);

            // FireplaceRoom is finished and added after ConversationPit. The returned list
            // therefore holds the pit before the fireplace room.
            fireplaceRoom.MinScrap = 3;
            specs.Add(fireplaceRoom);

            var stairwell = Room("Stairwell", 3.6f, 12f, TileRole.Main, "stairs");
            stairwell.Drop = 4.62f;
            stairwell.Doors.Add(new Slot(Side.South, 0f));      // upper exit pad
            stairwell.LowerDoors.Add(new Slot(Side.North, 0f)); // lower exit pad
            // A main weight of 7 is the largest in the file. The branch weight is set to 0 here,
            // as it is for DeepStairwell and OpenStair.
            stairwell.MainWeight = 7f; stairwell.BranchWeight = 0f;
            stairwell.Hazards = false;
            stairwell.MinScrap = 1;
            specs.Add(stairwell);

            var deepStairwell = Room("DeepStairwell", 4.4f, 20f, TileRole.Main, "stairs");
            // 9.24 is twice the 4.62 drop used by Stairwell, BalconyRoom and OpenStair.
            deepStairwell.Drop = 9.24f; // a two-level drop
            deepStairwell.Doors.Add(new Slot(Side.South, 0f));
            deepStairwell.LowerDoors.Add(new Slot(Side.North, 0f));
            deepStairwell.MainWeight = 0.45f; deepStairwell.BranchWeight = 0f;
            deepStairwell.Hazards = false;
            deepStairwell.MinScrap = 1;
            specs.Add(deepStairwell);

            var platformRoom = Room("PlatformRoom", 18f, 18f, TileRole.Main | TileRole.Goal, "platformroom", "sparse");
            platformRoom.Doors.Add(new Slot(Side.South, 0f));
            platformRoom.Doors.Add(new Slot(Side.West, -4f));
            platformRoom.Doors.Add(new Slot(Side.East, -3f));
            // Doors may share a side. West and East each get two slots on this tile.
            platformRoom.Doors.Add(new Slot(Side.North, 7.2f));  // mezzanine top, up
            platformRoom.Doors.Add(new Slot(Side.West, 5.2f));   // mezzanine ladder bottom
            platformRoom.Doors.Add(new Slot(Side.East, 5.2f));   // the spur's ladder bottom
            platformRoom.MainWeight = 1.6f; platformRoom.BranchWeight = 1f;
            platformRoom.MinScrap = 2;
            specs.Add(platformRoom);

            var balconyRoom = Room("BalconyRoom", 15f, 22f, TileRole.Main, "balcony", "homebalcony", "large");
            balconyRoom.Drop = 4.62f;
            balconyRoom.Height = 3.7799997f;
            balconyRoom.Doors.Add(new Slot(Side.North, 0f));
            // Four lower slots, one per side. The North slot at offset 0 appears in both Doors and
            // LowerDoors.
            balconyRoom.LowerDoors.AddRange(new[]
                {
                    new Slot(Side.South, -4f),
                    new Slot(Side.West, -8.5f),
                    new Slot(Side.East, -5f),
                    new Slot(Side.North, 0f),
                });
            balconyRoom.MainWeight = 3.5f; balconyRoom.BranchWeight = 0.3f;
            balconyRoom.Hazards = false;
            balconyRoom.MinScrap = 3;
            specs.Add(balconyRoom);

            var sunkenLiving = Room("SunkenLiving", 14f, 18f, TileRole.Main, "homesunken", "large", "authored");
            sunkenLiving.Repeat = DunGen.TileRepeatMode.Disallow;
            sunkenLiving.Height = 4.2f;
            sunkenLiving.Doors.Add(new Slot(Side.West, -6.5f));
            sunkenLiving.Doors.Add(new Slot(Side.East, -6.5f));
            // A second West door. Doors on the same side are told apart by their offsets, here
            // -6.5 and 5.
            sunkenLiving.Doors.Add(new Slot(Side.West, 5f));
            sunkenLiving.Doors.Add(new Slot(Side.North, -5f));
            sunkenLiving.MainWeight = 1.2f; sunkenLiving.BranchWeight = 0.6f;
            sunkenLiving.Hazards = false;
            sunkenLiving.MinScrap = 2;
            specs.Add(sunkenLiving);

            var splitLevel = Room("SplitLevel", 16f, 14f, TileRole.Main | TileRole.Goal, "homelevels", "splitlevel", "large", "authored");
            splitLevel.Repeat = DunGen.TileRepeatMode.Disallow;
            splitLevel.Height = 4.6f;
            splitLevel.Doors.Add(new Slot(Side.West, -3.5f));  // plain entry pad
            splitLevel.Doors.Add(new Slot(Side.West, 3.5f));   // upper exit pad
            splitLevel.Doors.Add(new Slot(Side.South, -5f));
            splitLevel.Doors.Add(new Slot(Side.North, -5f));
            splitLevel.MainWeight = 1f; splitLevel.BranchWeight = 0.5f;
            splitLevel.Hazards = false;
            splitLevel.MinScrap = 2;
            specs.Add(splitLevel);

            var pitCorridor = Room("PitCorridor", 6f, 22f, TileRole.Main, "homelevels", "pitcorridor", "authored");
            pitCorridor.Repeat = DunGen.TileRepeatMode.Disallow;
            pitCorridor.Height = 4.2f;
            // Six doors: one at each end of the 22-long corridor, and two pairs facing each other
            // at offsets -8 and 8.
            pitCorridor.Doors.Add(new Slot(Side.South, 0f));
            pitCorridor.Doors.Add(new Slot(Side.North, 0f));
            pitCorridor.Doors.Add(new Slot(Side.West, -8f));
            pitCorridor.Doors.Add(new Slot(Side.East, -8f));
            pitCorridor.Doors.Add(new Slot(Side.West, 8f));
            pitCorridor.Doors.Add(new Slot(Side.East, 8f));
            pitCorridor.MainWeight = 1f; pitCorridor.BranchWeight = 0.5f;
            pitCorridor.Hazards = false;
            pitCorridor.MinScrap = 1;
            specs.Add(pitCorridor);

            var deadBalcony = Room("DeadBalcony", 12f, 12f, TileRole.Main | TileRole.Goal, "homelevels", "deadbalcony", "authored", "tall");
            deadBalcony.Repeat = DunGen.TileRepeatMode.Disallow;
            deadBalcony.Height = 7f;
            deadBalcony.Doors.Add(new Slot(Side.South, -2.5f));
            deadBalcony.Doors.Add(new Slot(Side.West, -2f));
            deadBalcony.MainWeight = 0.9f; deadBalcony.BranchWeight = 0.5f;
            deadBalcony.Hazards = false;
            deadBalcony.MinScrap = 2;
            specs.Add(deadBalcony);

            var openRec = Room("OpenRec", 24f, 18f, TileRole.Main | TileRole.Goal, "large", "lounge", "sparse", "homeodd");
            openRec.Repeat = DunGen.TileRepeatMode.Disallow;
            openRec.Doors.Add(new Slot(Side.South, -7f));
            openRec.Doors.Add(new Slot(Side.North, -6f));
            openRec.Doors.Add(new Slot(Side.West, -4f));
            openRec.Doors.Add(new Slot(Side.East, -5f));
            // The wall runs z -9..9, 18 long, half of depth 18. Object initialisers let each arch
            // have its own top. Centres 5 and 13 put the arches at z = -4 and z = 4.
            openRec.InteriorWalls.Add(new InteriorWall(3f, -9f, 3f, 9f)
                .With(new WallOpening { Kind = OpeningKind.Door, Center = 5f, Width = 2.8f, Top = 3.1f, Arch = true })
                .With(new WallOpening { Kind = OpeningKind.Door, Center = 13f, Width = 2.2f, Top = 2.8f, Arch = true }));
            openRec.Platforms.Add(new Platform(6f, 3f, 12f, 9f, 0.45f)); // raised platform
            // Dry is set only on this hole among those built in this file.
            openRec.Holes.Add(new FloorHole(-4f, 1f, 4.5f, 3.5f, 0.5f) { Dry = true }); // the basin
            openRec.MainWeight = 0.9f; openRec.BranchWeight = 0.5f;
            openRec.MinScrap = 2;
            specs.Add(openRec);

            var longStage = Room("LongStage", 12f, 26f, TileRole.Main, "large", "lounge", "sparse", "homeodd");
            longStage.Repeat = DunGen.TileRepeatMode.Disallow;
            longStage.Doors.Add(new Slot(Side.South, 0f));
            longStage.Doors.Add(new Slot(Side.West, -7f));
            longStage.Doors.Add(new Slot(Side.East, -2f));
            longStage.Doors.Add(new Slot(Side.West, 5f));
            // the stage platform with its own door cut
            longStage.Platforms.Add(new Platform(-6f, 8.5f, 6f, 13f, 0.55f));
            longStage.StageDoors.Add(new Slot(Side.North, 0f));
            // 0.55 matches the stage platform's last value, so the stage door's height lines up
            // with the platform's.
            longStage.StageDoorH = 0.55f;
            longStage.MainWeight = 0.8f; longStage.BranchWeight = 0.6f;
            longStage.MinScrap = 2;
            specs.Add(longStage);

            var archGallery = Room("ArchGallery", 18f, 14f, TileRole.Main | TileRole.Goal, "lounge", "sparse", "homeodd");
            archGallery.Repeat = DunGen.TileRepeatMode.Disallow;
            archGallery.Doors.Add(new Slot(Side.West, -2f));
            archGallery.Doors.Add(new Slot(Side.East, 2f));
            archGallery.Doors.Add(new Slot(Side.South, -6.5f));
            archGallery.Doors.Add(new Slot(Side.North, 6.5f));
            // Both dividers run z -7..7, 14 long. The openings on this wall sit at z = -3 and z =
            // 3.5, and the single opening on the next wall at z = 0.
            archGallery.InteriorWalls.Add(new InteriorWall(-3f, -7f, -3f, 7f)
                .With(new WallOpening { Kind = OpeningKind.Door, Center = 4f, Width = 2.2f, Top = 2.9f, Arch = true })
                .With(new WallOpening { Kind = OpeningKind.Door, Center = 10.5f, Width = 2.6f, Top = 3.2f, Arch = true }));
            archGallery.InteriorWalls.Add(new InteriorWall(3.5f, -7f, 3.5f, 7f)
                .With(new WallOpening { Kind = OpeningKind.Door, Center = 7f, Width = 3f, Top = 3f, Arch = true }));
            // The x range -2.4..2.9 lies between the two dividers at x = -3 and x = 3.5, and the
            // span reaches the rim at z = 7.
            archGallery.Platforms.Add(new Platform(-2.4f, 6.1f, 2.9f, 7f, 0.45f));
            archGallery.MainWeight = 0.9f; archGallery.BranchWeight = 0.6f;
            archGallery.MinScrap = 2;
            specs.Add(archGallery);

            var openStair = Room("OpenStair", 7.6f, 12.6f, TileRole.Main, "stairs", "openstair");
            openStair.Drop = 4.62f;
            openStair.Doors.Add(new Slot(Side.South, 0f));      // upper exit pad
            openStair.Doors.Add(new Slot(Side.East, -4.3f));
            openStair.Doors.Add(new Slot(Side.West, -4.3f));
            openStair.LowerDoors.Add(new Slot(Side.North, 1.6f)); // lower exit pad
            // Two lower slots on the East side, at -0.4 and 4, alongside the North lower exit.
            openStair.LowerDoors.Add(new Slot(Side.East, -0.4f));
            openStair.LowerDoors.Add(new Slot(Side.East, 4f));
            openStair.MainWeight = 3.5f; openStair.BranchWeight = 0f;
            openStair.Hazards = false;
            openStair.MinScrap = 1;
            specs.Add(openStair);

            // Cap rooms are not Goal rooms, so Room leaves their weights unset. Each has one South
            // door and hazards switched off.
            var laundry = Room("Laundry", 8f, 8f, TileRole.Cap, "utility", "small");
            laundry.Doors.Add(new Slot(Side.South, 0f)); laundry.FireExits.Add(new Slot(Side.North, 0f)); laundry.MinScrap = 2; laundry.Hazards = false;
            specs.Add(laundry);

            var furnaceRoom = Room("FurnaceRoom", 8f, 10f, TileRole.Cap, "utility", "small");
            furnaceRoom.Doors.Add(new Slot(Side.South, 0f)); furnaceRoom.Vents.Add(new Slot(Side.West, 2f)); furnaceRoom.MinScrap = 2; furnaceRoom.Hazards = false;
            specs.Add(furnaceRoom);

            var bathroom = Room("Bathroom", 6f, 8f, TileRole.Cap, "bath", "small");
            bathroom.Doors.Add(new Slot(Side.South, 0f)); bathroom.MinScrap = 1; bathroom.Hazards = false;
            specs.Add(bathroom);

            var wineCellar = Room("WineCellar", 8f, 10f, TileRole.Cap, "wine", "small");
            wineCellar.Doors.Add(new Slot(Side.South, 0f)); wineCellar.FireExits.Add(new Slot(Side.North, 0f)); wineCellar.MinScrap = 3; wineCellar.Hazards = false;
            specs.Add(wineCellar);

            var underStairStorage = Room("UnderStairStorage", 6f, 6f, TileRole.Cap, "storage", "small");
            underStairStorage.Doors.Add(new Slot(Side.South, 0f)); underStairStorage.MinScrap = 2; underStairStorage.Hazards = false;
            specs.Add(underStairStorage);

            var storageRoom = Room("StorageRoom", 6f, 8f, TileRole.Cap, "storage", "small");
            storageRoom.Doors.Add(new Slot(Side.South, 0f)); storageRoom.FireExits.Add(new Slot(Side.North, 0f)); storageRoom.MinScrap = 2; storageRoom.Hazards = false;
            specs.Add(storageRoom);

            var mediaRoom = Room("MediaRoom", 14f, 18f, TileRole.Main | TileRole.Goal, "mediaroom", "lounge", "large", "homeset");
            mediaRoom.MainWeight = 0.9f; mediaRoom.BranchWeight = 0.6f;
            mediaRoom.Doors.Add(new Slot(Side.South, -3.5f));
            mediaRoom.Doors.Add(new Slot(Side.West, -5.5f)); // stair mouth
            mediaRoom.Doors.Add(new Slot(Side.East, -6f));
            mediaRoom.Platforms.Add(new Platform(-2.5f, 0f, 2.5f, 4.5f, 0.3f)); // TV stand
            mediaRoom.FireExits.Add(new Slot(Side.South, 3.5f));
            mediaRoom.Vents.Add(new Slot(Side.South, 0.5f));
            mediaRoom.MinScrap = 3;
            specs.Add(mediaRoom);

            var livingRoom = Room("LivingRoom", 14f, 12f, TileRole.Main | TileRole.Goal, "livingnook", "lounge", "heater", "homeset");
            livingRoom.Look = HomeLook("home_wall_tan", "speaker_floor", "Wood", 6f);
            livingRoom.MainWeight = 1.1f; livingRoom.BranchWeight = 0.9f;
            // The 8-long wall runs x -1..7 at z = 1.5. The arch centred at 1.6, width 2.4, covers
            // x -0.6..1.8.
            var winWall = new InteriorWall(-1f, 1.5f, 7f, 1.5f)
                .With(ArchWay(1.6f, 2.4f));
            // The window is added straight into Openings rather than through With. Centre 5.2 and
            // width 3.6 put it at x 2.4..6.0, from 1.1 up to 3.
            winWall.Openings.Add(new WallOpening
                { Kind = OpeningKind.Window, Center = 5.2f, Width = 3.6f, Bottom = 1.1f, Top = 3f, Arch = true });
            livingRoom.InteriorWalls.Add(winWall); // reading nook behind its own arch
            // This wall runs from the start of winWall at (-1, 1.5) to the north rim at z = 6,
            // half of depth 12. The two walls close off the x -1..7, z 1.5..6 nook.
            livingRoom.InteriorWalls.Add(new InteriorWall(-1f, 1.5f, -1f, 6f));
            livingRoom.Doors.Add(new Slot(Side.South, -3f));
            livingRoom.Doors.Add(new Slot(Side.West, -3f));
            livingRoom.Doors.Add(new Slot(Side.North, 3f));
            livingRoom.Doors.Add(new Slot(Side.East, 3.75f));
            livingRoom.Vents.Add(new Slot(Side.East, -3f));
            livingRoom.MinScrap = 2;
            specs.Add(livingRoom);

            var windowGallery = Room("WindowGallery", 8f, 22f, TileRole.Main | TileRole.Goal, "frames", "homenew", "homeset");
            windowGallery.Look = HomeLook("home_wall_tan", "speaker_floor", "Wood", 6f);
            windowGallery.Doors.Add(new Slot(Side.South, 0f));
            windowGallery.Doors.Add(new Slot(Side.North, 0f));
            windowGallery.Doors.Add(new Slot(Side.West, -5.5f));
            windowGallery.Doors.Add(new Slot(Side.West, 5.5f));
            windowGallery.Vents.Add(new Slot(Side.West, 0f));
            windowGallery.MinScrap = 2;
            specs.Add(windowGallery);

            var diningRoom = Room("DiningRoom", 14f, 12f, TileRole.Main | TileRole.Goal, "wainscot", "homenew", "homeset");
            diningRoom.Look = HomeLook("home_wall_greige", "l0_game_wood_floor", "Wood", 1.725f);
            diningRoom.Doors.Add(new Slot(Side.South, -3.5f));
            diningRoom.Doors.Add(new Slot(Side.East, 2.5f));
            diningRoom.Doors.Add(new Slot(Side.West, 2.5f));
            diningRoom.Vents.Add(new Slot(Side.South, 4f));
            diningRoom.MinScrap = 3;
            specs.Add(diningRoom);

            // twin-hall split: one wall with two arches
            var twinParlors = Room("TwinParlors", 20f, 12f, TileRole.Main | TileRole.Goal, "wainscot", "homenew", "homeset");
            twinParlors.Look = HomeLook("home_wall_lightgray", "home_carpet", null, 0f);
            twinParlors.Repeat = DunGen.TileRepeatMode.Disallow;
            var parlorArch = new InteriorWall(0f, -6f, 0f, 6f) { Thickness = 0.3f };
            // With is called for its effect on parlorArch and its result is not kept. The wall
            // runs z -6..6, so centres 3.2 and 8.8 put the arches at z = -2.8 and z = 2.8,
            // mirrored.
            parlorArch.With(ArchWay(3.2f, 2.6f));
            parlorArch.With(ArchWay(8.8f, 2.6f));
            twinParlors.InteriorWalls.Add(parlorArch);
            twinParlors.Doors.Add(new Slot(Side.South, -5f));
            twinParlors.Doors.Add(new Slot(Side.South, 5f));
            twinParlors.Doors.Add(new Slot(Side.West, 0f));
            twinParlors.Doors.Add(new Slot(Side.East, 0f));
            twinParlors.Vents.Add(new Slot(Side.North, -5f));
            twinParlors.MinScrap = 2;
            specs.Add(twinParlors);

            var atticRoom = Room("AtticRoom", 10f, 24f, TileRole.Main, "heater", "sparse", "homenew", "homeset");
            atticRoom.Look = HomeLook("home_wall_tan", "home_carpet_tan", null, 0f)
                .With(a => a.CeilingKey = "home_ceiling_tan");
            atticRoom.Height = 4.2f;
            atticRoom.Doors.Add(new Slot(Side.South, 0f));
            atticRoom.Doors.Add(new Slot(Side.North, 0f));
            // a dropped soffit
            var soffit = new InteriorWall(-5f, 2f, 5f, 2f) { Thickness = 0.5f };
            soffit.With(ArchWay(5f, 3f));
            atticRoom.InteriorWalls.Add(soffit);
            atticRoom.MinScrap = 2;
            specs.Add(atticRoom);

            var stageNook = Room("StageNook", 12f, 11f, TileRole.Main, "niches", "homenew", "homeset");
            stageNook.Look = HomeLook("home_wall_lightgray", "home_carpet_teal", null, 0f).With(a =>
                a.TrimKey = "home_rail_wood");
            stageNook.Platforms.Add(new Platform(-3f, 1.6f, 6f, 5.5f, 0.44f)); // reading-nook riser
            // The ledge is 0.22 high, half the riser's 0.44. It covers the strip z 1..1.6 just in
            // front of the riser, which starts at z 1.6.
            stageNook.Platforms.Add(new Platform(-3f, 1f, 6f, 1.6f, 0.22f)); // ledge tier
            // The rail runs along x = -3, the west edge of both platforms, from z = 1 to the back
            // rim at 5.5.
            var rail = new InteriorWall(-3f, 1f, -3f, 5.5f) { Thickness = 0.16f, Height = 1.15f };
            stageNook.InteriorWalls.Add(rail);
            // Blocks are (centre x, centre z, width, depth), as the nook room's block maths below
            // shows. This 0.16 square matches the rail thickness and sits at the rail's south end.
            stageNook.Blocks.Add(new Vector4(-3f, 1.05f, 0.16f, 0.16f));
            stageNook.Doors.Add(new Slot(Side.South, 0f));
            stageNook.Doors.Add(new Slot(Side.West, -2.5f));
            stageNook.Vents.Add(new Slot(Side.East, -3f));
            stageNook.MinScrap = 2;
            specs.Add(stageNook);

            // Tags such as "beam" and "longvent" go in through Room here, whereas other rooms add
            // them with a later Tag call. Both routes reach TileSpec.Tag.
            var basementL = Room("BasementL", 16f, 14f, TileRole.Main | TileRole.Goal, "bumpcloset", "beam", "longvent",
                 "lounge", "homeset");
            basementL.MainWeight = 1.4f; basementL.BranchWeight = 1f;
            basementL.Doors.Add(new Slot(Side.South, -4f));
            basementL.Doors.Add(new Slot(Side.West, 2f));
            basementL.Doors.Add(new Slot(Side.East, -3f));
            basementL.Doors.Add(new Slot(Side.North, -4f));
            basementL.Vents.Add(new Slot(Side.West, -4f));
            basementL.MinScrap = 3;
            specs.Add(basementL);

            var sunkenLounge = Room("SunkenLounge", 16f, 14f, TileRole.Main | TileRole.Goal, "sunkenlounge");
            sunkenLounge.Look = HomeLook("home_wall_navy", "home_carpet_lightgray", null, 0f);
            sunkenLounge.MainWeight = 0.8f; sunkenLounge.BranchWeight = 0.6f;
            sunkenLounge.Repeat = DunGen.TileRepeatMode.Disallow;
            // The four sign pairs give blocks centred at (±6.5, ±5.5). With size 3 each block
            // reaches x = ±8 and z = ±7, the rims of this 16 × 14 room, so they fill the four
            // corners.
            foreach (float sx in new float[] { -1f, 1f })
            foreach (float sz in new float[] { -1f, 1f })
                sunkenLounge.Blocks.Add(new Vector4(sx * 6.5f, sz * 5.5f, 3f, 3f));
            // Each hole that FeatureFactory.SunkenPool yields is added in turn.
            foreach (var h in FeatureFactory.SunkenPool()) sunkenLounge.Holes.Add(h);
            sunkenLounge.Doors.Add(new Slot(Side.South, 0f));
            sunkenLounge.Doors.Add(new Slot(Side.North, 0f));
            sunkenLounge.Doors.Add(new Slot(Side.East, 0f));
            sunkenLounge.Doors.Add(new Slot(Side.West, 0f));
            sunkenLounge.Vents.Add(new Slot(Side.South, 3.6f));
            sunkenLounge.MinScrap = 3;
            specs.Add(sunkenLounge);

            var angledDen = Room("AngledDen", 16f, 14f, TileRole.Main | TileRole.Goal, "stretchset");
            angledDen.Look = HomeLook("home_wall_mustard", "home_carpet_navy", null, 0f);
            angledDen.MainWeight = 0.9f; angledDen.BranchWeight = 0.8f;
            // angled corners
            Chamfer(angledDen, 1f, 1f, 4f, 3.5f);
            Chamfer(angledDen, -1f, 1f, 4f, 3.5f);
            // The centre (-6.25, -5.25) with size 3.5 reaches x = -8 and z = -7, so the pad sits
            // flush in that corner.
            angledDen.Blocks.Add(new Vector4(-6.25f, -5.25f, 3.5f, 3.5f)); // raised corner pad
            angledDen.Doors.Add(new Slot(Side.North, 0f));
            angledDen.Doors.Add(new Slot(Side.South, 2f));
            angledDen.Doors.Add(new Slot(Side.East, -3f));
            angledDen.Doors.Add(new Slot(Side.West, 0f));
            angledDen.Vents.Add(new Slot(Side.South, 6f));
            angledDen.MinScrap = 2;
            specs.Add(angledDen);

            var nookRoom = Room("NookRoom", 12f, 11f, TileRole.Main | TileRole.Goal, "nookroom", "sparse", "ownlight");
            nookRoom.Look = HomeLook("home_wall_greige", "home_carpet", null, 0f);
            // The null check covers the case where HOME was not found and HomeLook returned null.
            if (nookRoom.Look != null) nookRoom.Look.LightIntensity *= 0.6f; // dimmer reading alcove
            nookRoom.MainWeight = 0.7f; nookRoom.BranchWeight = 0.6f;
            const float backWall = 5.5f;
            const float archTop = 2.725f;
            var nookArch = new InteriorWall(-3f, 2.8f, 3f, 2.8f);
            // The wall is 6 long, x -3..3. Centre 3 and width 5.2 leave 0.4 of solid wall at each
            // end. Bottom 0.8 equals the height of the platform behind it.
            nookArch.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = 3f,
                Width = 5.2f, Bottom = 0.8f, Top = 3.1f, Flat = true });
            nookRoom.InteriorWalls.Add(nookArch);
            foreach (float side in new[] { -1f, 1f })
                nookRoom.Blocks.Add(new Vector4(side * 9f / 2f, (archTop + backWall) / 2f, 3f, backWall - archTop));
            nookRoom.Platforms.Add(new Platform(-3f, 2.8f, 3f, backWall, 0.8f));
            nookRoom.Doors.Add(new Slot(Side.South, 1f));
            nookRoom.Doors.Add(new Slot(Side.East, -2.5f));
            nookRoom.Doors.Add(new Slot(Side.West, -2.5f));
            nookRoom.Vents.Add(new Slot(Side.South, -3.5f));
            nookRoom.MinScrap = 2;
            specs.Add(nookRoom);

            var dividerRoom = Room("DividerRoom", 16f, 14f, TileRole.Main | TileRole.Goal, "dividerroom", "lounge");
            dividerRoom.MainWeight = 0.8f; dividerRoom.BranchWeight = 0.6f;
            dividerRoom.Doors.Add(new Slot(Side.South, -4f));
            dividerRoom.Doors.Add(new Slot(Side.North, 4f));
            dividerRoom.Doors.Add(new Slot(Side.East, -3.5f));
            dividerRoom.Doors.Add(new Slot(Side.West, 3.5f));
            dividerRoom.Vents.Add(new Slot(Side.South, 4f));
            dividerRoom.MinScrap = 2;
            specs.Add(dividerRoom);

            var cofferedDen = Room("CofferedDen", 14f, 14f, TileRole.Main | TileRole.Goal, "coffered", "wainscot", "lounge");
            cofferedDen.Look = HomeLook("home_wall_greige", "home_carpet", null, 0f);
            cofferedDen.MainWeight = 0.7f; cofferedDen.BranchWeight = 0.6f;
            cofferedDen.Doors.Add(new Slot(Side.South, 2f));
            cofferedDen.Doors.Add(new Slot(Side.North, -3f));
            cofferedDen.Doors.Add(new Slot(Side.East, -3f));
            cofferedDen.Doors.Add(new Slot(Side.West, 3f));
            cofferedDen.Vents.Add(new Slot(Side.North, 3.5f));
            cofferedDen.MinScrap = 2;
            specs.Add(cofferedDen);

            var steppedRoom = Room("SteppedRoom", 14f, 16f, TileRole.Main | TileRole.Goal);
            steppedRoom.Look = HomeLook("home_wall_lightgray", "home_carpet_tan", null, 0f);
            steppedRoom.MainWeight = 0.9f; steppedRoom.BranchWeight = 0.8f;
            // The centre (5.5, 5.5) with size 3 × 5 covers x 4..7 and z 3..8, flush in the +x, +z
            // corner of this 14 × 16 room. The next, narrower block covers x 5.5..7 and z 0..3
            // just south of it, forming a step.
            steppedRoom.Blocks.Add(new Vector4(5.5f, 5.5f, 3f, 5f));
            steppedRoom.Blocks.Add(new Vector4(6.25f, 1.5f, 1.5f, 3f));
            // (-1, -1) cuts the corner diagonally opposite the stepped blocks.
            Chamfer(steppedRoom, -1f, -1f, 3.5f, 3.5f);
            steppedRoom.Doors.Add(new Slot(Side.North, -3f));
            steppedRoom.Doors.Add(new Slot(Side.South, 2f));
            steppedRoom.Doors.Add(new Slot(Side.East, -4f));
            steppedRoom.Doors.Add(new Slot(Side.West, 2f));
            steppedRoom.Vents.Add(new Slot(Side.West, -2f));
            steppedRoom.MinScrap = 2;
            specs.Add(steppedRoom);

            return specs;
        }

        // an angled corner: a diagonal wall across the tile's corner
        private static void Chamfer(TileSpec s, float sx, float sz, float a, float b)
        {
            // we and de are the half-width and half-depth, so the rims lie at ±we and ±de.
            float we = s.W / 2f, de = s.D / 2f;
            // Both ends are kept 0.05 inside the rim they touch.
            var p = new Vector2(sx * (we - a), sz * (de - 0.05f)); // A lands on the x rim
            var q = new Vector2(sx * (we - 0.05f), sz * (de - b)); // B lands on the z rim
            // up × (q - p) is the horizontal normal on one side of the wall. For a 16 × 14 tile
            // with signs (1, 1), a = 4 and b = 3.5: p = (4, 6.95), q = (7.95, 3.5), and the normal
            // is (-3.45, 0, -3.95).
            var normal = Vector3.Cross(Vector3.up, new Vector3(q.x - p.x, 0f, q.y - p.y));
            var mid = (p + q) / 2f;
            // The dot product with the vector from the midpoint to the tile centre tells which way
            // the normal faces. In the example above it is 41.25 > 0, so the ends stay as they
            // are. When it is negative the ends swap, which always leaves the normal facing the
            // tile centre.
            if (normal.x * -mid.x + normal.z * -mid.y < 0f) { var t = q; q = p; p = t; }
            s.InteriorWalls.Add(new InteriorWall(p.x, p.y, q.x, q.y) { Thickness = 0.15f, Chamfer = true });
        }

        /// <summary>
        /// Common constructor for every room. Tags may be empty, as for SteppedRoom. Every room
        /// starts with DisallowImmediate repeat and a 0.85 connection chance, which later lines may
        /// replace.
        /// </summary>
        private static TileSpec Room(string name, float w, float d, TileRole role, params string[] tags)
        {
            var s = new TileSpec
            {
                Name = name, W = w, D = d, Role = role,
                Repeat = DunGen.TileRepeatMode.DisallowImmediate,
                ConnectionChance = 0.85f,
            };
            // Only rooms that include the Goal flag get default weights of 1.2 main and 0.8
            // branch. Other rooms keep whatever TileSpec defaults to unless Specs sets weights.
            if ((role & TileRole.Goal) != 0) { s.MainWeight = 1.2f; s.BranchWeight = 0.8f; }
            s.Tag(tags);
            return s;
        }

        /// <summary>
        /// Each point becomes one Pole × Pole block centred there. Passing no points adds nothing.
        /// </summary>
        private static void Posts(TileSpec s, params (float x, float z)[] at)
        {
            foreach (var (x, z) in at)
                s.Blocks.Add(new Vector4(x, z, Pole, Pole));
        }
    }
}
