/*
 * Builds the catalogue of home-style room tiles for the level generator, returning a fresh list of
 * TileSpec objects on each call to Specs. Every tile starts from the Room helper, which sets name,
 * size, role, repeat mode and connection chance and gives Goal tiles default weights. Specs then
 * overrides weights and adds doors, lower doors, fire exits, vents, interior walls, platforms,
 * blocks and holes. Posts and Chamfer are small geometry helpers that push blocks or diagonal
 * walls onto a spec, using the tile's own width and depth. The later tiles take their looks from
 * the registered HOME biome, which is looked up once per Specs call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    static class HomeLayouts
    {
        /// <summary>
        /// Side length of each square post that Posts adds; both footprint components of the block
        /// get this value.
        /// </summary>
        const float Pole = 0.36f;

        /// <summary>
        /// Builds a new list on every call, so callers can edit the specs without affecting later
        /// calls; the list order follows the order of the Add calls below.
        /// </summary>
        public static List<TileSpec> Specs()
        {
            var list = new List<TileSpec>();

            // ===== MAIN-MAP ANCHORS =====
            var rec = Room("RecRoom", 18f, 16f, TileRole.Main | TileRole.Goal,
                "large", "lounge", "closets");
            // These assignments replace the 1.2/0.8 defaults that Room gives Goal tiles, so each
            // of the four anchors ends up weighted below an un-overridden Goal tile.
            rec.MainWeight = 0.55f; rec.BranchWeight = 0.35f;
            rec.Doors.Add(new Slot(Side.South, -4f));
            rec.Doors.Add(new Slot(Side.East, -2f));
            rec.Doors.Add(new Slot(Side.West, 2f));
            rec.Doors.Add(new Slot(Side.North, -5f));
            // Two posts at x −3 and +3 on the z = −1 line, mirrored about the tile's centre line.
            Posts(rec, (-3f, -1f), (3f, -1f));
            // Read as two corners and a height, like FireplaceRoom's platform beside its riser,
            // this one runs to x 9 and z 8. Those are the half width and half depth of this 18×16
            // tile, so it sits in the north-east corner; FamilyRoom's reaches x −10 and z −7
            // (south-west), and OpenBasement's reaches x 12 and z 8.
            rec.Platforms.Add(new Platform(1.5f, 5f, 9f, 8f, 0.45f));
            rec.FireExits.Add(new Slot(Side.West, -5f));
            rec.Vents.Add(new Slot(Side.South, 5f));
            // Tag adds these to the tags already passed to Room.
            rec.Tag("beam", "frames", "longvent");
            rec.MinScrap = 3;
            list.Add(rec);

            var family = Room("FamilyRoom", 20f, 14f, TileRole.Main | TileRole.Goal,
                "large", "lounge");
            family.MainWeight = 0.55f; family.BranchWeight = 0.35f;
            family.Doors.Add(new Slot(Side.West, 0f));
            family.Doors.Add(new Slot(Side.East, 0f));
            family.Doors.Add(new Slot(Side.North, -6f));
            family.Doors.Add(new Slot(Side.South, 6f));
            Posts(family, (-3f, 0f), (3f, 0f));
            family.Platforms.Add(new Platform(-10f, -7f, -3f, -3.5f, 0.45f));
            family.FireExits.Add(new Slot(Side.North, 4f));
            family.Vents.Add(new Slot(Side.East, -4.5f));
            family.Tag("builtin", "frames", "bifold");
            family.MinScrap = 3;
            list.Add(family);

            var theater = Room("Theater", 14f, 18f, TileRole.Main | TileRole.Goal,
                "large", "lounge");
            theater.MainWeight = 0.55f; theater.BranchWeight = 0.35f;
            theater.Doors.Add(new Slot(Side.South, -4f));
            theater.Doors.Add(new Slot(Side.North, 4f));
            Posts(theater, (-3f, -2f), (3f, -2f));
            // Runs from x −7, the west edge of this 14-wide tile, to z 9, the north edge of its 18
            // depth, and is 0.5 high against 0.45 on the other anchors.
            theater.Platforms.Add(new Platform(-7f, 5f, 1f, 9f, 0.5f));
            theater.FireExits.Add(new Slot(Side.East, -5f));
            theater.Vents.Add(new Slot(Side.West, -6f));
            theater.Tag("tray", "frames");
            theater.MinScrap = 2;
            list.Add(theater);

            var basement = Room("OpenBasement", 24f, 16f, TileRole.Main | TileRole.Goal,
                "large", "lounge", "closets");
            basement.MainWeight = 0.55f; basement.BranchWeight = 0.35f;
            basement.Doors.Add(new Slot(Side.West, 3f));
            basement.Doors.Add(new Slot(Side.East, -3f));
            basement.Doors.Add(new Slot(Side.North, -7f));
            basement.Doors.Add(new Slot(Side.South, 7f));
            // Six posts in a 3×2 grid, with columns at x −6, 0 and 6 and rows at z ±2.5, well
            // inside the 24×16 footprint whose half extents are 12 and 8.
            Posts(basement,
                (-6f, -2.5f), (0f, -2.5f), (6f, -2.5f),
                (-6f, 2.5f), (0f, 2.5f), (6f, 2.5f));
            basement.Platforms.Add(new Platform(5f, 4f, 12f, 8f, 0.45f));
            basement.FireExits.Add(new Slot(Side.South, -6f));
            basement.Vents.Add(new Slot(Side.North, 3f));
            basement.Tag("beam", "longvent", "heater");
            basement.MinScrap = 4;
            list.Add(basement);

            // ===== GUEST WING =====
            var bedroom = Room("Bedroom", 12f, 12f, TileRole.Main, "bedroom", "closets");
            bedroom.Doors.Add(new Slot(Side.South, -3f));
            bedroom.Doors.Add(new Slot(Side.East, 2f));
            bedroom.Doors.Add(new Slot(Side.North, 3.5f));
            // Wall along z = 3.5 from x −6, the west wall of a 12-wide tile, to x 1. Its length is
            // 7, and the door centre 3.5 is its midpoint, which fits opening centres being
            // measured from the wall's first endpoint.
            bedroom.InteriorWalls.Add(new InteriorWall(-6f, 3.5f, 1f, 3.5f)
                .With(WallOpening.Door(3.5f, 1.8f, 3.2f)));
            bedroom.Vents.Add(new Slot(Side.West, -3f));
            bedroom.Tag("bifold", "heater");
            bedroom.MinScrap = 2;
            list.Add(bedroom);

            var stairs = Room("StairLanding", 12f, 10f, TileRole.Main,
                "stairs", "closets");
            stairs.Doors.Add(new Slot(Side.South, -2f));
            stairs.Doors.Add(new Slot(Side.East, 0f));
            stairs.Doors.Add(new Slot(Side.West, 0f));
            stairs.Tag("niches");
            stairs.MinScrap = 1;
            // Hazards is switched off here, while the Hallway below switches it on.
            stairs.Hazards = false;
            list.Add(stairs);

            var office = Room("HomeOffice", 10f, 10f, TileRole.Main,
                "office", "closets");
            office.Doors.Add(new Slot(Side.South, -1.5f));
            office.Doors.Add(new Slot(Side.West, 1.5f));
            office.Doors.Add(new Slot(Side.East, -1.5f));
            office.Vents.Add(new Slot(Side.North, 2f));
            office.Tag("shutter", "heater");
            list.Add(office);

            var hall = Room("Hallway", 6f, 16f, TileRole.Main, "hall", "closets");
            // A weight of 2 is far above the anchors' 0.55, so whenever weights are compared this
            // corridor tile is favoured over them.
            hall.MainWeight = 2f; hall.BranchWeight = 2f;
            hall.Doors.Add(new Slot(Side.North, 0f));
            hall.Doors.Add(new Slot(Side.South, 0f));
            hall.Doors.Add(new Slot(Side.East, 3f));
            hall.FireExits.Add(new Slot(Side.West, -4f));
            hall.Hazards = true;
            hall.Tag("recessframes");
            list.Add(hall);

            var corner = Room("HallCorner", 8f, 8f, TileRole.Main, "hall", "closets");
            corner.MainWeight = 1.5f; corner.BranchWeight = 1.5f;
            corner.Doors.Add(new Slot(Side.South, 0f));
            corner.Doors.Add(new Slot(Side.East, 0f));
            corner.Vents.Add(new Slot(Side.North, -2f));
            list.Add(corner);

            var tee = Room("HallTee", 8f, 10f, TileRole.Main, "hall", "closets");
            tee.Doors.Add(new Slot(Side.South, 0f));
            tee.Doors.Add(new Slot(Side.East, 1f));
            tee.Doors.Add(new Slot(Side.West, 1f));
            tee.FireExits.Add(new Slot(Side.North, 0f));
            list.Add(tee);

            var den = Room("LShapedDen", 16f, 14f, TileRole.Main | TileRole.Goal, "lounge");
            den.Doors.Add(new Slot(Side.South, -4f));
            den.Doors.Add(new Slot(Side.West, 3f));
            den.Doors.Add(new Slot(Side.North, -5f));
            den.Doors.Add(new Slot(Side.East, -4f));
            // Two walls meet at (2, 0). One runs north to z 7, the north edge of this 14-deep
            // tile; the other runs east to x 8, the east edge of this 16-wide tile. Together they
            // wall off the north-east quarter to give the L shape, and only the east-running wall
            // gets a door.
            den.InteriorWalls.Add(new InteriorWall(2f, 0f, 2f, 7f));
            den.InteriorWalls.Add(new InteriorWall(2f, 0f, 8f, 0f)
                .With(WallOpening.Door(3f, 1.8f, 3.2f)));
            den.FireExits.Add(new Slot(Side.South, 4f));
            den.Vents.Add(new Slot(Side.West, -4f));
            den.Tag("bays", "longvent");
            den.MinScrap = 3;
            list.Add(den);

            var gym = Room("HomeGym", 14f, 12f, TileRole.Main | TileRole.Goal, "gym");
            gym.Doors.Add(new Slot(Side.South, -3f));
            gym.Doors.Add(new Slot(Side.North, 3f));
            gym.Doors.Add(new Slot(Side.East, 0f));
            gym.Doors.Add(new Slot(Side.West, -2f));
            gym.Vents.Add(new Slot(Side.West, 2f));
            gym.Tag("beam", "longvent");
            gym.MinScrap = 2;
            list.Add(gym);

            var kitchen = Room("Kitchenette", 12f, 10f, TileRole.Main, "kitchen");
            kitchen.Doors.Add(new Slot(Side.South, -2f));
            kitchen.Doors.Add(new Slot(Side.West, 1f));
            kitchen.Doors.Add(new Slot(Side.East, -2f));
            kitchen.Vents.Add(new Slot(Side.East, 2f));
            kitchen.FireExits.Add(new Slot(Side.North, 3f));
            kitchen.MinScrap = 2;
            list.Add(kitchen);

            var guest = Room("GuestRoom", 12f, 12f, TileRole.Main,
                "bedroom", "closets");
            guest.Doors.Add(new Slot(Side.South, 3f));
            guest.Doors.Add(new Slot(Side.West, -2f));
            guest.Doors.Add(new Slot(Side.North, -3f));
            guest.InteriorWalls.Add(new InteriorWall(0f, 3.5f, 6f, 3.5f)
                .With(WallOpening.Door(2.5f, 1.8f, 3.2f)));
            guest.Vents.Add(new Slot(Side.East, -3f));
            guest.Tag("bifold", "niches");
            guest.MinScrap = 2;
            list.Add(guest);

            var play = Room("Playroom", 12f, 12f, TileRole.Main, "play");
            play.Doors.Add(new Slot(Side.West, 0f));
            play.Doors.Add(new Slot(Side.East, -2f));
            play.Doors.Add(new Slot(Side.South, 2f));
            play.FireExits.Add(new Slot(Side.North, -2f));
            play.Tag("shutter", "heater");
            play.MinScrap = 2;
            list.Add(play);

            var workshop = Room("Workshop", 10f, 12f, TileRole.Main, "workshop");
            workshop.Doors.Add(new Slot(Side.South, 0f));
            workshop.Doors.Add(new Slot(Side.East, 2f));
            workshop.Doors.Add(new Slot(Side.West, -2f));
            workshop.Vents.Add(new Slot(Side.North, 1f));
            workshop.Tag("beam", "longvent");
            workshop.MinScrap = 2;
            list.Add(workshop);

            var corridor = Room("BasementCorridor", 6f, 20f, TileRole.Main,
                "hall", "closets");
            corridor.MainWeight = 1.5f; corridor.BranchWeight = 1.5f;
            corridor.Doors.Add(new Slot(Side.North, 0f));
            corridor.Doors.Add(new Slot(Side.South, 0f));
            corridor.Doors.Add(new Slot(Side.East, 4f));
            corridor.Doors.Add(new Slot(Side.West, -4f));
            corridor.FireExits.Add(new Slot(Side.East, -5f));
            corridor.Tag("recessframes", "heater");
            list.Add(corridor);

            // ===== TILES WITH THE HOME BIOME LOOK =====
            // Each look is a copy of the HOME biome with its own
            // wall/floor keys (null when HOME isn't registered).
            var home = BiomeLibrary.All.FirstOrDefault(x => x.Id == "HOME");

            // Local function. When home is null, the ?. makes every call return null. A null
            // floorTag keeps the biome's FloorTag, and a floorUv of zero or less keeps its
            // FloorUvScale. Parlor and LivingRoom pass "Wood" and 6; the others pass only wall and
            // floor keys.
            BiomeDef Look(string wall, string floor, string floorTag = null,
                float floorUv = 0f)
            {
                return home?.With(b =>
                {
                    b.WallKey = wall;
                    b.FloorKey = floor;
                    if (floorTag != null) b.FloorTag = floorTag;
                    if (floorUv > 0f) b.FloorUvScale = floorUv;
                });
            }

            TileSpec Parlor = Room("Parlor", 10f, 9f, TileRole.Main | TileRole.Goal, "tvroom");
            Parlor.Look = Look("speaker_wall", "speaker_floor", "Wood", 6f);
            Parlor.MainWeight = 0.5f; Parlor.BranchWeight = 0.5f;
            Parlor.Doors.Add(new Slot(Side.South, 2f));
            Parlor.Doors.Add(new Slot(Side.East, 0f));
            Parlor.Doors.Add(new Slot(Side.North, -2f));
            Parlor.Tag("frames", "heater");
            list.Add(Parlor);

            TileSpec SageDen = Room("SageDen", 8f, 10f, TileRole.Main, "tvroom");
            SageDen.Look = Look("home_wall_sage", "home_carpet_green");
            SageDen.MainWeight = 0.45f; SageDen.BranchWeight = 0.6f;
            SageDen.Doors.Add(new Slot(Side.South, 0f));
            SageDen.Doors.Add(new Slot(Side.West, 2f));
            SageDen.Doors.Add(new Slot(Side.North, 1.5f));
            SageDen.Tag("niches", "heater");
            list.Add(SageDen);

            TileSpec PinkRoom = Room("PinkRoom", 7f, 7f, TileRole.Main, "small");
            PinkRoom.Look = Look("home_wall_rose", "home_carpet_rust");
            PinkRoom.MainWeight = 0.15f; PinkRoom.BranchWeight = 0.55f;
            PinkRoom.Doors.Add(new Slot(Side.South, -1f));
            PinkRoom.Doors.Add(new Slot(Side.East, 1f));
            list.Add(PinkRoom);

            // Double-height great room.
            TileSpec GreatRoom = Room("GreatRoom", 14f, 12f,
                TileRole.Main | TileRole.Goal, "livingset", "tall", "sparse");
            GreatRoom.Look = Look("home_wall_tan", "home_carpet_brown");
            // Only a few tiles set Height: 6.5 here, against 5.2 and 4.8 for the fireplace and pit
            // rooms.
            GreatRoom.Height = 6.5f;
            GreatRoom.MainWeight = 0.7f; GreatRoom.BranchWeight = 0.5f;
            // Disallow replaces the DisallowImmediate default that Room sets.
            GreatRoom.Repeat = TileRepeatMode.Disallow;
            GreatRoom.Doors.Add(new Slot(Side.South, -3.5f));
            GreatRoom.Doors.Add(new Slot(Side.East, 2.5f));
            GreatRoom.Doors.Add(new Slot(Side.West, 2.5f));
            GreatRoom.Doors.Add(new Slot(Side.North, 0f));
            GreatRoom.FireExits.Add(new Slot(Side.South, 3.5f));
            GreatRoom.Tag("greatroom");
            GreatRoom.MinScrap = 3;
            list.Add(GreatRoom);

            // Local helper that makes an arched door opening with its top fixed at 3.3, so arched
            // passes share one height and differ only in centre and width.
            WallOpening ArchWay(float centre, float width)
            {
                var o = WallOpening.Door(centre, width, 3.3f);
                o.Arch = true;
                return o;
            }

            // Its screen wall spans x −8 to 8, the full 16 width. The pass centres 3, 8 and 13 are
            // 5 apart and symmetric about 8, which is the middle of a 16-long wall when measured
            // from its start.
            TileSpec ArcadeRoom = Room("ArcadeRoom", 16f, 12f,
                TileRole.Main, "lounge");
            ArcadeRoom.Look = Look("home_wall_tan", "home_carpet");
            ArcadeRoom.MainWeight = 0.5f; ArcadeRoom.BranchWeight = 0.45f;
            ArcadeRoom.Doors.Add(new Slot(Side.South, -3f));
            ArcadeRoom.Doors.Add(new Slot(Side.North, 3f));
            ArcadeRoom.Doors.Add(new Slot(Side.West, -3f));
            ArcadeRoom.Doors.Add(new Slot(Side.East, 3f));
            // Screen wall across the room with three arched passes.
            ArcadeRoom.InteriorWalls.Add(new InteriorWall(-8f, 0f, 8f, 0f)
                .With(ArchWay(3f, 2.4f))
                .With(ArchWay(8f, 2.4f))
                .With(ArchWay(13f, 2.4f)));
            ArcadeRoom.Vents.Add(new Slot(Side.West, 3.5f));
            ArcadeRoom.Tag("frames");
            ArcadeRoom.MinScrap = 2;
            list.Add(ArcadeRoom);

            // Long spine with paired wall stubs forming alcoves.
            TileSpec AlcoveHall = Room("AlcoveHall", 8f, 18f, TileRole.Main, "sparse");
            AlcoveHall.Look = Look("home_wall_tan", "home_carpet_brown");
            AlcoveHall.MainWeight = 0.6f; AlcoveHall.BranchWeight = 0.6f;
            AlcoveHall.Doors.Add(new Slot(Side.North, 0f));
            AlcoveHall.Doors.Add(new Slot(Side.South, 0f));
            AlcoveHall.Doors.Add(new Slot(Side.East, 2.25f));
            AlcoveHall.Doors.Add(new Slot(Side.West, -2.25f));
            // With W = 8, the side walls sit at x ±4. Each stub runs 1.3 inward from a side wall,
            // leaving a 5.4-wide passage (−2.7 to 2.7) down the middle, and the three z positions
            // give six stubs in all.
            foreach (float cz in new[] { -4.5f, 0f, 4.5f })
            {
                AlcoveHall.InteriorWalls.Add(new InteriorWall(-4f, cz, -2.7f, cz));
                AlcoveHall.InteriorWalls.Add(new InteriorWall(2.7f, cz, 4f, cz));
            }
            AlcoveHall.Tag("heater");
            AlcoveHall.MinScrap = 2;
            list.Add(AlcoveHall);

            // Low L-shaped bar counter in trim material.
            var BarRoom = Room("BarRoom", 12f, 12f, TileRole.Main, "kitchen", "sparse");
            BarRoom.Look = Look("home_wall_tan", "home_carpet_brown");
            BarRoom.MainWeight = 0.45f; BarRoom.BranchWeight = 0.5f;
            BarRoom.Doors.Add(new Slot(Side.South, -2f));
            BarRoom.Doors.Add(new Slot(Side.West, -2f));
            BarRoom.Doors.Add(new Slot(Side.East, -2f));
            // Two low, thick trim walls meet at (1.5, 2). The first runs east from x −6, the west
            // wall of this 12-wide tile; the second runs north to z 4.2. Together they form the L
            // counter, and a height of 1.1 keeps it well below the room height.
            BarRoom.InteriorWalls.Add(new InteriorWall(-6f, 2f, 1.5f, 2f)
                { Height = 1.1f, Thickness = 0.4f, MaterialKey = "home_trim" });
            BarRoom.InteriorWalls.Add(new InteriorWall(1.5f, 2f, 1.5f, 4.2f)
                { Height = 1.1f, Thickness = 0.4f, MaterialKey = "home_trim" });
            BarRoom.Vents.Add(new Slot(Side.North, 3f));
            BarRoom.MinScrap = 2;
            list.Add(BarRoom);

            // Tall room split by a riser wall with a raised platform
            // on one side.
            var FireplaceRoom = Room("FireplaceRoom", 22f, 16f,
                TileRole.Main | TileRole.Goal, "fireroom", "authored", "tall");
            FireplaceRoom.Look = Look("home_wall_greige", "home_carpet_berber");
            FireplaceRoom.Height = 5.2f;
            FireplaceRoom.MainWeight = 3.5f; FireplaceRoom.BranchWeight = 2f;
            FireplaceRoom.Repeat = TileRepeatMode.Disallow;
            FireplaceRoom.Doors.Add(new Slot(Side.South, -6f));
            FireplaceRoom.Doors.Add(new Slot(Side.West, -3f));
            FireplaceRoom.Doors.Add(new Slot(Side.North, 2.5f));
            // Flat is set on the opening before With attaches it. The riser wall at x = 5 spans z
            // −8 to 8, the full 16 depth. The platform added next runs from that same x = 5 line
            // to x 11, the east edge of this 22-wide tile, over the whole depth. It therefore
            // fills the strip on one side of the riser, at a height of 0.52.
            var Riser = WallOpening.Door(7.5f, 10f, 3.8f); Riser.Flat = true;
            FireplaceRoom.InteriorWalls.Add(new InteriorWall(5f, -8f, 5f, 8f)
                .With(Riser));
            FireplaceRoom.Platforms.Add(new Platform(5f, -8f, 11f, 8f, 0.52f));
            Posts(FireplaceRoom, (-6f, -1.5f), (0f, -1.5f));
            FireplaceRoom.Vents.Add(new Slot(Side.West, 4f));
            var Pit = Room("ConversationPit", 18f, 14f,
                TileRole.Main | TileRole.Goal, "pitroom", "authored", "tall");
            // Reuses the look already built for FireplaceRoom instead of calling Look again, so
            // both get greige walls and berber carpet, and both are null if HOME is missing.
            Pit.Look = FireplaceRoom.Look;
            Pit.Height = 4.8f;
            Pit.MainWeight = 3.5f; Pit.BranchWeight = 2f;
            Pit.Repeat = TileRepeatMode.Disallow;
            Pit.Holes.Add(new FloorHole(0f, 0.5f, 7f, 5f, 0.5f));
            Pit.Doors.Add(new Slot(Side.South, -4f));
            Pit.Doors.Add(new Slot(Side.East, -3f));
            Pit.Doors.Add(new Slot(Side.West, 2f));
            Pit.Doors.Add(new Slot(Side.North, 4f));
            Pit.MinScrap = 3;
            // Pit is finished and added before FireplaceRoom, so it comes first in the list;
            // FireplaceRoom's MinScrap is set only after the Pit block.
            list.Add(Pit);
            FireplaceRoom.MinScrap = 3;
            list.Add(FireplaceRoom);

            // Stair stacks: upper door on the south, lower door on
            // the north.
            foreach (var (dx, dy) in new[] { (3.6f, 12f), (4f, 14f) })
            {
                // Each tuple is width then depth. Only the 14-deep one passes dy > 12, so (3.6,
                // 12) becomes "Stairwell" and (4, 14) becomes "StairwellLanding".
                var up = Room(dy > 12f ? "StairwellLanding" : "Stairwell",
                    dx, dy, TileRole.Main, "stairs");
                up.Drop = 4.4f;
                up.Doors.Add(new Slot(Side.South, 0f));      // upper
                up.LowerDoors.Add(new Slot(Side.North, 0f)); // lower
                up.MainWeight = 3.5f;
                // A branch weight of 0 with a main weight of 3.5; OpenStair below uses the same
                // pair.
                up.BranchWeight = 0f;
                up.Hazards = false;
                up.MinScrap = 1;
                list.Add(up);
            }
            // Narrow stairwell with a double drop.
            var deepStair = Room("DeepStairwell", 4.4f, 20f, TileRole.Main, "stairs");
            // 8.8 is twice the 4.4 drop used by the other stair tiles.
            deepStair.Drop = 8.8f;
            deepStair.Doors.Add(new Slot(Side.South, 0f));
            deepStair.LowerDoors.Add(new Slot(Side.North, 0f));
            deepStair.MainWeight = 0.45f;
            deepStair.BranchWeight = 0f;
            deepStair.Repeat = TileRepeatMode.Disallow;
            deepStair.Hazards = false;
            deepStair.MinScrap = 1;
            list.Add(deepStair);
            var platRoom = Room("PlatformRoom", 18f, 18f,
                TileRole.Main | TileRole.Goal, "platformroom", "sparse");
            // This tile has no Look, so its walls and floor come from whatever TileSpec uses by
            // default.
            platRoom.Doors.Add(new Slot(Side.South, 0f));
            platRoom.Doors.Add(new Slot(Side.West, -4f));
            platRoom.Doors.Add(new Slot(Side.East, -3f));
            platRoom.Doors.Add(new Slot(Side.North, 7.2f));
            platRoom.MainWeight = 1.6f; platRoom.BranchWeight = 1f;
            platRoom.MinScrap = 2;
            list.Add(platRoom);
            var balcony = Room("BalconyRoom", 15f, 22f,
                TileRole.Main, "balcony", "homebalcony", "large");
            balcony.Drop = 4.4f;
            balcony.Height = 3.9999995f;
            // The north side gets both an upper door and a lower door at offset 0, one on each
            // level of the 4.4 drop.
            balcony.Doors.Add(new Slot(Side.North, 0f));
            balcony.LowerDoors.AddRange(new[] {
                new Slot(Side.South, -4f),
                new Slot(Side.West, -8.5f),
                new Slot(Side.East, -5f),
                new Slot(Side.North, 0f)
            });
            balcony.MainWeight = 3.5f; balcony.BranchWeight = 0.3f;
            balcony.Hazards = false;
            balcony.MinScrap = 3;
            list.Add(balcony);

            TileSpec OpenStair = Room("OpenStair", 7.6f, 12.6f, TileRole.Main, "stairs", "openstair");
            OpenStair.Drop = 4.4f;
            // Three upper and three lower slots; two of the lower slots are on the East side, at
            // −0.4 and 4.
            OpenStair.Doors.AddRange(new[] {
                new Slot(Side.South, 0f),
                new Slot(Side.East, -4.3f), new Slot(Side.West, -4.3f) });
            OpenStair.LowerDoors.AddRange(new[] {
                new Slot(Side.North, 1.6f),
                new Slot(Side.East, -0.4f),
                new Slot(Side.East, 4f) });
            OpenStair.MainWeight = 3.5f; OpenStair.BranchWeight = 0f;
            OpenStair.Hazards = false;
            OpenStair.MinScrap = 1;
            list.Add(OpenStair);

            // Cap-role tiles lack the Goal flag, so Room sets no weights. Each has a single door
            // on the south side, and some add a north fire exit or a west vent.
            TileSpec Laundry = Room("Laundry", 8f, 8f, TileRole.Cap, "utility", "small");
            Laundry.Doors.Add(new Slot(Side.South, 0f)); Laundry.FireExits.Add(new Slot(Side.North, 0f));
            Laundry.MinScrap = 2; Laundry.Hazards = false; list.Add(Laundry);

            TileSpec FurnaceRoom = Room("FurnaceRoom", 8f, 10f, TileRole.Cap, "utility", "small");
            FurnaceRoom.Doors.Add(new Slot(Side.South, 0f)); FurnaceRoom.Vents.Add(new Slot(Side.West, 2f));
            FurnaceRoom.MinScrap = 2; FurnaceRoom.Hazards = false; list.Add(FurnaceRoom);

            TileSpec Bathroom = Room("Bathroom", 6f, 8f, TileRole.Cap, "bath", "small");
            Bathroom.Doors.Add(new Slot(Side.South, 0f));
            Bathroom.MinScrap = 1; Bathroom.Hazards = false; list.Add(Bathroom);

            TileSpec WineCellar = Room("WineCellar", 8f, 10f, TileRole.Cap, "wine", "small");
            WineCellar.Doors.Add(new Slot(Side.South, 0f)); WineCellar.FireExits.Add(new Slot(Side.North, 0f));
            WineCellar.MinScrap = 3; WineCellar.Hazards = false; list.Add(WineCellar);

            TileSpec UnderStairStorage = Room("UnderStairStorage", 6f, 6f, TileRole.Cap, "storage", "small");
            UnderStairStorage.Doors.Add(new Slot(Side.South, 0f));
            UnderStairStorage.MinScrap = 2; UnderStairStorage.Hazards = false; list.Add(UnderStairStorage);

            TileSpec StorageRoom = Room("StorageRoom", 6f, 8f, TileRole.Cap, "storage", "small");
            StorageRoom.Doors.Add(new Slot(Side.South, 0f)); StorageRoom.FireExits.Add(new Slot(Side.North, 0f));
            StorageRoom.MinScrap = 2; StorageRoom.Hazards = false; list.Add(StorageRoom);

            TileSpec MediaRoom = Room("MediaRoom", 14f, 18f, TileRole.Main | TileRole.Goal, "mediaroom", "lounge", "large", "homeset");
            MediaRoom.MainWeight = 0.9f; MediaRoom.BranchWeight = 0.6f;
            MediaRoom.Doors.Add(new Slot(Side.South, -3.5f)); MediaRoom.Doors.Add(new Slot(Side.West, -5.5f));
            MediaRoom.Doors.Add(new Slot(Side.East, -6f));
            MediaRoom.Platforms.Add(new Platform(-2.5f, 0f, 2.5f, 4.5f, 0.3f));
            MediaRoom.FireExits.Add(new Slot(Side.South, 3.5f));
            MediaRoom.Vents.Add(new Slot(Side.South, 0.5f));
            MediaRoom.MinScrap = 3; list.Add(MediaRoom);

            TileSpec LivingRoom = Room("LivingRoom", 14f, 12f, TileRole.Main | TileRole.Goal, "livingnook", "lounge", "heater", "homeset");
            LivingRoom.Look = Look("home_wall_tan", "speaker_floor", "Wood", 6f);
            LivingRoom.MainWeight = 1.1f; LivingRoom.BranchWeight = 0.9f;
            // Partition wall with an arched doorway and an arched window.
            var sectNN = new InteriorWall(-1f, 1.5f, 7f, 1.5f)
                .With(ArchWay(1.6f, 2.4f));
            // The window is added directly to Openings after With has added the arched doorway.
            // Both openings sit on the partition from x −1 to 7: the doorway centred at 1.6, and
            // the arched window centred at 5.2, spanning heights 1.1 to 3.
            sectNN.Openings.Add(new WallOpening { Kind = OpeningKind.Window,
                Center = 5.2f, Width = 3.6f, Bottom = 1.1f, Top = 3f, Arch = true });
            LivingRoom.InteriorWalls.Add(sectNN);
            // Runs north along x = −1 from the partition's start to z 6, the north edge of this
            // 12-deep tile. With the partition reaching x 7, the east edge, it walls off the
            // north-east corner.
            LivingRoom.InteriorWalls.Add(new InteriorWall(-1f, 1.5f, -1f, 6f));
            LivingRoom.Doors.Add(new Slot(Side.South, -3f));
            LivingRoom.Doors.Add(new Slot(Side.West, -3f));
            LivingRoom.Doors.Add(new Slot(Side.North, 3f));
            LivingRoom.Doors.Add(new Slot(Side.East, 3.75f));
            LivingRoom.Vents.Add(new Slot(Side.East, -3f));
            LivingRoom.MinScrap = 2; list.Add(LivingRoom);

            TileSpec BasementL = Room("BasementL", 16f, 14f, TileRole.Main | TileRole.Goal, "bumpcloset", "beam", "longvent", "lounge", "homeset");
            BasementL.MainWeight = 1.4f; BasementL.BranchWeight = 1f;
            BasementL.Doors.Add(new Slot(Side.South, -4f));
            BasementL.Doors.Add(new Slot(Side.West, 2f));
            BasementL.Doors.Add(new Slot(Side.East, -3f));
            BasementL.Doors.Add(new Slot(Side.North, -4f));
            BasementL.Vents.Add(new Slot(Side.West, -4f));
            BasementL.MinScrap = 3; list.Add(BasementL);

            TileSpec SunkenLounge = Room("SunkenLounge", 16f, 14f,
                TileRole.Main | TileRole.Goal, "sunkenlounge");
            SunkenLounge.Look = Look("home_wall_navy",
                "home_carpet_lightgray");
            SunkenLounge.MainWeight = 0.8f;
            SunkenLounge.BranchWeight = 0.6f;
            SunkenLounge.Repeat = TileRepeatMode.Disallow;
            // Four 3×3 blocks mirrored at x ±6.5 and z ±5.5, one near each corner of the 16×14
            // tile, whose half extents are 8 and 7.
            SunkenLounge.Blocks.Add(new Vector4(-6.5f, -5.5f, 3f, 3f));
            SunkenLounge.Blocks.Add(new Vector4(-6.5f, 5.5f, 3f, 3f));
            SunkenLounge.Blocks.Add(new Vector4(6.5f, -5.5f, 3f, 3f));
            SunkenLounge.Blocks.Add(new Vector4(6.5f, 5.5f, 3f, 3f));
            // The holes from SunkenPool are copied one at a time into Holes.
            foreach (var h in FeatureFactory.SunkenPool())
                SunkenLounge.Holes.Add(h);
            SunkenLounge.Doors.Add(new Slot(Side.South, 0f));
            SunkenLounge.Doors.Add(new Slot(Side.North, 0f));
            SunkenLounge.Doors.Add(new Slot(Side.East, 0f));
            SunkenLounge.Doors.Add(new Slot(Side.West, 0f));
            SunkenLounge.Vents.Add(new Slot(Side.South, 3.6f));
            SunkenLounge.MinScrap = 3;
            list.Add(SunkenLounge);

            TileSpec AngledDen = Room("AngledDen", 16f, 14f,
                TileRole.Main | TileRole.Goal, new string[0]);
            AngledDen.Look = Look("home_wall_mustard",
                "home_carpet_navy");
            AngledDen.MainWeight = 0.9f;
            AngledDen.BranchWeight = 0.8f;
            // sx and sz give the signs of the corner. This pair cuts both +z corners, on the +x
            // and −x sides, each 4 along x and 3.5 along z; the block below fills the −x −z
            // corner.
            Chamfer(AngledDen, 1f, 1f, 4f, 3.5f);
            Chamfer(AngledDen, -1f, 1f, 4f, 3.5f);
            AngledDen.Blocks.Add(new Vector4(-6.25f, -5.25f, 3.5f, 3.5f));
            AngledDen.Doors.Add(new Slot(Side.North, 0f));
            AngledDen.Doors.Add(new Slot(Side.South, 2f));
            AngledDen.Doors.Add(new Slot(Side.East, -3f));
            AngledDen.Doors.Add(new Slot(Side.West, 0f));
            AngledDen.Vents.Add(new Slot(Side.South, 6f));
            AngledDen.MinScrap = 2;
            list.Add(AngledDen);

            TileSpec SteppedRoom = Room("SteppedRoom", 14f, 16f,
                TileRole.Main | TileRole.Goal, new string[0]);
            SteppedRoom.Look = Look("home_wall_lightgray",
                "home_carpet_tan");
            SteppedRoom.MainWeight = 0.9f;
            SteppedRoom.BranchWeight = 0.8f;
            // Two blocks along the +x side, 3 by 5 at (5.5, 5.5) and 1.5 by 3 at (6.25, 1.5), with
            // a chamfer on the opposite −x −z corner.
            SteppedRoom.Blocks.Add(new Vector4(5.5f, 5.5f, 3f, 5f));
            SteppedRoom.Blocks.Add(new Vector4(6.25f, 1.5f, 1.5f, 3f));
            Chamfer(SteppedRoom, -1f, -1f, 3.5f, 3.5f);
            SteppedRoom.Doors.Add(new Slot(Side.North, -3f));
            SteppedRoom.Doors.Add(new Slot(Side.South, 2f));
            SteppedRoom.Doors.Add(new Slot(Side.East, -4f));
            SteppedRoom.Doors.Add(new Slot(Side.West, 2f));
            SteppedRoom.Vents.Add(new Slot(Side.West, -2f));
            SteppedRoom.MinScrap = 2;
            list.Add(SteppedRoom);

            return list;
        }

        // Diagonal wall cutting off one corner of the tile.
        // sx/sz: chamfer at +x/-x x +z/-z corner.
        static void Chamfer(TileSpec s, float sx, float sz, float a, float b)
        {
            // Half extents of the tile, so the corner point is (sx·hw, sz·hd).
            float hw = s.W / 2f, hd = s.D / 2f;
            // p sits 0.05 inside the z edge and a in from the x edge; q sits 0.05 inside the x
            // edge and b in from the z edge. The wall therefore crosses the corner diagonally and
            // stops just short of both outer walls.
            var p = new Vector2(sx * (hw - a), sz * (hd - 0.05f));
            var q = new Vector2(sx * (hw - 0.05f), sz * (hd - b));
            // With up = (0, 1, 0), this cross product is (q.y − p.y, 0, −(q.x − p.x)), a
            // horizontal normal to the wall.
            var n = Vector3.Cross(Vector3.up,
                new Vector3(q.x - p.x, 0f, q.y - p.y));
            var mid = (p + q) / 2f;                  // tile-centre origin
            // A negative dot with −mid means the normal points away from the tile centre, so the
            // endpoints swap, which flips the normal to face the centre. Example: AngledDen's
            // first call (hw 8, hd 7, a 4, b 3.5) gives p (4, 6.95), q (7.95, 3.5), n (−3.45, 0,
            // −3.95) and mid (5.975, 5.225). The dot is about 41.3, so there is no swap; the −x
            // call gives about −41.3 and swaps.
            if (n.x * -mid.x + n.z * -mid.y < 0f) (p, q) = (q, p);
            s.InteriorWalls.Add(new InteriorWall(p.x, p.y, q.x, q.y)
                { Thickness = 0.15f, Chamfer = true });
        }

        /// <summary>
        /// Makes the base spec for every tile: DisallowImmediate repeat and a 0.85 connection
        /// chance. Only roles with the Goal flag get MainWeight 1.2 and BranchWeight 0.8, which
        /// many callers then overwrite. Tags come through params, so passing none or new string[0]
        /// gives an empty array.
        /// </summary>
        static TileSpec Room(string name, float w, float d, TileRole role,
            params string[] tags)
        {
            var s = new TileSpec
            {
                Name = name, W = w, D = d, Role = role,
                Repeat = TileRepeatMode.DisallowImmediate,
                ConnectionChance = 0.85f
            };
            // Bit test on the role flags: Main | Goal passes, while Main alone or Cap alone does
            // not.
            if ((role & TileRole.Goal) != 0)
            {
                s.MainWeight = 1.2f;
                s.BranchWeight = 0.8f;
            }
            s.Tag(tags);
            return s;
        }

        /// <summary>
        /// Adds one Pole×Pole block per (X, Z) pair, in the same Vector4 layout the other Blocks
        /// calls use: position in the first two components, size in the last two. A call with no
        /// pairs adds nothing.
        /// </summary>
        static void Posts(TileSpec s, params (float X, float Z)[] at)
        {
            foreach (var p in at)
                s.Blocks.Add(new Vector4(p.X, p.Z, Pole, Pole));
        }
    }
}
