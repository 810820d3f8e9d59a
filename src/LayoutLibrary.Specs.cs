/*
 * Builds the room layouts (TileSpec) offered to a dungeon generator for each biome. Specs picks a
 * base room list by biome.Id, then runs fixed passes over it in order: enlarging Level 0 rooms,
 * reshaping L0D, restyling sync-entrance rooms, appending special rooms, adding connections,
 * clipping walls at doorways and validating. Because each pass sees only the specs already in the
 * list, moving an append earlier or later changes which rooms get which treatment. The small
 * helpers (N/S/E/W, Dr/Wn, VW/HW, Pil, Room) keep the room tables short. Stretch rescales one room
 * along one axis.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class LayoutLibrary
    {
        // Grows a room along one axis and rescales every slot, block, wall, hole and platform with it.
        private static void Stretch(TileSpec s, bool alongX, float amount)
        {
            // The room must already have a nonzero size along this axis, or the scale factor
            // divides by zero.
            float oldSize = alongX ? s.W : s.D;
            // Positions are measured from the room's centre, so multiplying them by this ratio
            // keeps them in proportion. Example: W 20 stretched by 10 gives scale 1.5, and a door
            // at offset 4 moves to 6.
            float scale = (oldSize + amount) / oldSize;
            if (alongX)
            {
                s.W += amount;
            }
            else
            {
                s.D += amount;
            }

            foreach (List<Slot> slots in new[] { s.Doors, s.FireExits, s.Vents, s.StageDoors })
            {
                for (int i = 0; i < slots.Count; i++)
                {
                    Slot slot = slots[i];
                    // North and South slots sit along the x axis (see SlotPos) and East and West
                    // slots along z, so a slot scales only when its wall runs along the stretch
                    // axis.
                    if ((slot.Side == Side.North || slot.Side == Side.South) == alongX)
                    {
                        slot.Offset *= scale;
                        // The changed slot is written back so the list holds the scaled offset and
                        // not just the local copy.
                        slots[i] = slot;
                    }
                }
            }

            // Only the block centre (x, y) moves. The sizes in z and w stay as they are, so
            // pillars keep their footprint.
            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Vector4 block = s.Blocks[i];
                if (alongX)
                {
                    block.x *= scale;
                }
                else
                {
                    block.y *= scale;
                }
                // Vector4 is a struct, so without this write-back the scaled centre would be lost.
                s.Blocks[i] = block;
            }

            foreach (InteriorWall wall in s.InteriorWalls)
            {
                // The length is read before the endpoints move so the openings can be rescaled by
                // how much this wall actually grew.
                float oldLength = wall.Length;
                if (alongX)
                {
                    wall.A.x *= scale;
                    wall.B.x *= scale;
                }
                else
                {
                    wall.A.y *= scale;
                    wall.B.y *= scale;
                }
                // Openings are offsets from the wall's start, so they scale with the wall's length
                // and not with the axis factor. Example: a wall from x=-4 to 4 stretched by 1.5
                // becomes -6 to 6, so the ratio is 12/8 = 1.5 and a door at 2 moves to 3. A wall
                // across the axis keeps ratio 1. A zero-length wall also uses 1, to avoid dividing
                // by zero.
                float lengthScale = oldLength > 0.0001f ? wall.Length / oldLength : 1f;
                for (int i = 0; i < wall.Openings.Count; i++)
                {
                    WallOpening opening = wall.Openings[i];
                    opening.Center *= lengthScale;
                    wall.Openings[i] = opening;
                }
            }

            // Hole centres move but their sizes do not.
            for (int i = 0; i < s.Holes.Count; i++)
            {
                FloorHole hole = s.Holes[i];
                if (alongX)
                {
                    hole.X *= scale;
                }
                else
                {
                    hole.Z *= scale;
                }
                s.Holes[i] = hole;
            }

            // Both edges of a platform scale, so unlike blocks and holes its extent grows with the
            // room.
            for (int i = 0; i < s.Platforms.Count; i++)
            {
                Platform platform = s.Platforms[i];
                if (alongX)
                {
                    platform.X0 *= scale;
                    platform.X1 *= scale;
                }
                else
                {
                    platform.Z0 *= scale;
                    platform.Z1 *= scale;
                }
                s.Platforms[i] = platform;
            }
        }

        /// <summary>
        /// Builds six further rooms tagged lounge, hall or storage. Three of them use the
        /// L0DLowCeiling height.
        /// </summary>
        private static List<TileSpec> L0DOwnRooms()
        {
            var rooms = new List<TileSpec>();

            TileSpec grove = Room("PillarGrove", 20f, 20f, TileRole.Main, 1f, 2, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "lounge" });
            grove.Doors.AddRange(new[] { N(0f), S(4f), E(-4f), W(5f) });
            // This loop lays a 5×5 pillar grid on a 3.5 spacing, so the nominal centres run from
            // -7 to 7 on both axes.
            for (int gx = -2; gx <= 2; gx++)
            {
                for (int gz = -2; gz <= 2; gz++)
                {
                    // The jitter comes from a hash of the grid cell's name, so the pillars land in
                    // the same places on every build.
                    int hash = NameHash("g" + gx.ToString() + gz.ToString());
                    float x = gx * 3.5f + ((hash & 7) - 3.5f) * 0.12f;
                    float z = gz * 3.5f + (((hash >> 3) & 7) - 3.5f) * 0.12f;
                    // This check must run after the doors are added. Any pillar within 4 of a
                    // door's point on the wall is dropped. Example: door N(0) is at (0, 10), and
                    // the pillar near (0, 7) is about 3 away, so it is skipped.
                    bool nearDoor = false;
                    foreach (Slot door in grove.Doors)
                    {
                        if (Vector2.Distance(SlotPos(grove, door), new Vector2(x, z)) < 4f)
                        {
                            nearDoor = true;
                        }
                    }
                    if (!nearDoor)
                    {
                        grove.Blocks.Add(Pil(x, z, 0.5f));
                    }
                }
            }
            grove.Vents.Add(N(6f));
            rooms.Add(grove);

            // Four walls at ±4 form an 8×8 inner box. Door positions are in room coordinates, so
            // Dr(-1.5) on the wall starting at x=-4 becomes offset 2.5. The east side of the box
            // has no opening.
            TileSpec inner = Room("InnerRoom", 18f, 18f, TileRole.Main, 0.9f, 2, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "lounge" });
            inner.Doors.AddRange(new[] { N(5f), S(-5f), E(-5f), W(5f) });
            inner.InteriorWalls.Add(HW(4f, -4f, 4f, Dr(-1.5f, 1.4f)));
            inner.InteriorWalls.Add(HW(-4f, -4f, 4f, Dr(2f, 1.4f)));
            inner.InteriorWalls.Add(VW(4f, -4f, 4f));
            inner.InteriorWalls.Add(VW(-4f, -4f, 4f, Dr(0.5f, 1.4f)));
            inner.FireExits.Add(E(4f));
            rooms.Add(inner);

            // The three walls jut alternately from the west and east sides. Every one stops 0.8
            // short of the centre line, so the band from x=-0.8 to 0.8 between the N(0) and S(0)
            // doors stays clear.
            TileSpec pinch = Room("PinchHall", 8f, 24f, TileRole.Main, 1.2f, 1, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "hall" });
            pinch.Height = L0DLowCeiling;
            pinch.Doors.AddRange(new[] { N(0f), S(0f) });
            pinch.InteriorWalls.Add(HW(-5f, -4f, -0.8f));
            pinch.InteriorWalls.Add(HW(0f, 0.8f, 4f));
            pinch.InteriorWalls.Add(HW(5f, -4f, -0.8f));
            pinch.Vents.Add(E(-8f));
            rooms.Add(pinch);

            TileSpec split = Room("OffsetSplit", 20f, 14f, TileRole.Main, 1f, 2, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "lounge" });
            split.Doors.AddRange(new[] { N(-6f), S(6f), E(3f), W(0f) });
            // This wall spans the room's full 14 depth, so its two doorways are the only way
            // across it. Their z values -4 and 4.5 become offsets 3 and 11.5 from the start at
            // z=-7.
            split.InteriorWalls.Add(VW(-2f, -7f, 7f, Dr(-4f, 1.6f), Dr(4.5f, 1.2f)));
            split.InteriorWalls.Add(HW(-2f, 3f, 10f));
            split.Vents.Add(S(-6f));
            rooms.Add(split);

            TileSpec alcoves = Room("AlcoveWall", 16f, 12f, TileRole.Main, 0.9f, 1, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "lounge" });
            alcoves.Height = L0DLowCeiling;
            alcoves.Doors.AddRange(new[] { S(-4f), S(4f), E(-2f), W(-2f) });
            // Five short walls run from z=3.5 to the north wall at 6 and split the north edge into
            // bays. The doors all sit outside the bays.
            foreach (float x in new[] { -6f, -3f, 0f, 3f, 6f })
            {
                alcoves.InteriorWalls.Add(VW(x, 3.5f, 6f));
            }
            rooms.Add(alcoves);

            // This Cap room has a single south door.
            TileSpec cellar = Room("LowCellar", 14f, 14f, TileRole.Cap, 0.8f, 2, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "storage" });
            cellar.Height = L0DLowCeiling;
            cellar.Doors.Add(S(0f));
            cellar.Blocks.Add(Pil(-3f, 1.5f, 0.9f));
            cellar.Blocks.Add(Pil(3f, -0.5f, 0.9f));
            cellar.Vents.Add(N(3f));
            rooms.Add(cellar);

            return rooms;
        }

        /// <summary>
        /// Rooms are centred at the origin, so walls lie at ±W/2 and ±D/2, and the slot offset runs
        /// along the wall. Example: in a 20×20 room, E(-4) is at (10, -4). Any side other than
        /// North, South or East falls to the West case.
        /// </summary>
        private static Vector2 SlotPos(TileSpec s, Slot slot)
        {
            switch (slot.Side)
            {
                case Side.North:
                    return new Vector2(slot.Offset, s.D / 2f);
                case Side.South:
                    return new Vector2(slot.Offset, -s.D / 2f);
                case Side.East:
                    return new Vector2(s.W / 2f, slot.Offset);
                default:
                    return new Vector2(-s.W / 2f, slot.Offset);
            }
        }

        /// <summary>
        /// The method is an iterator, so nothing runs until enumeration starts, and each new
        /// enumeration rebuilds and reprocesses every list from scratch. Any biome.Id not listed
        /// falls back to the Level 0 base rooms.
        /// </summary>
        public static IEnumerable<TileSpec> Specs(BiomeDef biome)
        {
            List<TileSpec> specs;
            switch (biome.Id)
            {
                case "L0":
                    specs = LevelZeroRooms();
                    if (biome.CanStart)
                    {
                        // The start room is inserted only for biomes that can start a run, and it
                        // goes at index 0.
                        specs.Insert(0, Entrance());
                    }
                    specs.AddRange(AnomalyLayouts.Specs());
                    specs.AddRange(ConfusingRooms(0.7f, 3));
                    specs.AddRange(MoreLevelZeroRooms());
                    specs.AddRange(PhotoRooms());
                    specs.Add(RohnerRoom());
                    specs.AddRange(RefRooms(biome));
                    specs.AddRange(FeelRooms());
                    specs.AddRange(VolumeRooms());
                    specs.AddRange(DetailPassRooms());
                    specs.AddRange(PhotoRefRooms());
                    specs.AddRange(PhotoRefRoomsL0());
                    // RemoveAll drops every spec named WideOpen gathered so far, from whichever
                    // list it came. Rooms from the two lists added after this line are kept even
                    // if one has that name. L0D never removes WideOpen.
                    specs.RemoveAll(s => s.Name == "WideOpen");
                    specs.AddRange(VariationRooms(biome));
                    specs.AddRange(BorrowedRooms());
                    break;
                case "L0D":
                    specs = LevelZeroRooms();
                    specs.Add(MazeCell());
                    specs.AddRange(ConfusingRooms(1.4f, int.MaxValue));
                    specs.AddRange(MoreLevelZeroRooms());
                    specs.AddRange(PhotoRooms());
                    specs.Add(RohnerRoom());
                    specs.AddRange(VolumeRooms());
                    specs.AddRange(FeelRooms());
                    specs.AddRange(RefRooms(biome));
                    specs.AddRange(DetailPassRooms());
                    specs.AddRange(PhotoRefRooms());
                    break;
                case "OFF":
                    specs = OfficeFloor();
                    specs.AddRange(MoreOfficeRooms());
                    break;
                case "CON":
                    specs = Concrete();
                    break;
                case "TIL":
                    specs = Tiled();
                    break;
                case "HOME":
                    specs = HomeLayouts.Specs();
                    break;
                case "PR":
                    specs = PoolroomsLayouts.Specs(biome);
                    break;
                default:
                    specs = LevelZeroRooms();
                    break;
            }

            // Enlarging runs before the special rooms further down are appended, so those rooms
            // keep their authored size. Rooms tagged syncentrance or NoEnlargeTag are skipped.
            if (biome.Id == "L0" || biome.Id == "L0D")
            {
                foreach (TileSpec spec in specs)
                {
                    if (!spec.Tags.Contains("syncentrance") && !spec.Tags.Contains(NoEnlargeTag))
                    {
                        LayoutScale.Enlarge(spec, 1.5f);
                    }
                }
            }

            if (biome.Id == "L0D")
            {
                // L0D reshaping sees the rooms already enlarged.
                L0DReshape(specs, biome);
            }

            // Every room tagged syncentrance, including Entrance, gets its own copy of the biome
            // look with fixed floor, panel and light settings. It is also tagged ownlight. Rooms
            // appended after this loop are not restyled.
            foreach (TileSpec spec in specs)
            {
                if (spec.Tags.Contains("syncentrance"))
                {
                    spec.Look = biome.With(b =>
                    {
                        b.FloorKey = "async_floor";
                        b.FloorTag = "Concrete";
                        b.FloorUvScale = 1.6f;
                        b.PanelKey = "sync_troffer";
                        b.TrimKey = "async_cabinet_dark";
                        b.DeadPanelChance = 0f;
                        b.LightIntensity = 0.36f;
                        b.LightTint = new Color(0.96f, 0.96f, 0.97f);
                        b.PanelEmission = 0.33f;
                        b.LightEvery = 1;
                    });
                    spec.Tag(new[] { "ownlight" });
                }
            }

            if (biome.Id == "L0" || biome.Id == "L0D")
            {
                specs.Add(L0BalconyHall(biome));
            }
            if (biome.Id == "L0")
            {
                specs.Add(ChasmSpec(biome));
            }
            if (biome.Id == "HOME")
            {
                specs.Add(HomeChasmSpec(biome));
            }
            // These two rooms are added for every biome, including the fallback.
            specs.Add(SpeakerRoomSpec(biome));
            specs.Add(ChristmasRoomSpec(biome));
            // The outpost is added for every biome except HOME and L0D.
            if (biome.Id != "HOME" && biome.Id != "L0D")
            {
                specs.Add(AsyncOutpostSpec());
            }
            if (biome.Id == "L0" || biome.Id == "L0D")
            {
                specs.AddRange(Ramps(biome));
            }
            if (biome.Id == "OFF")
            {
                specs.AddRange(OfficeAngledRamps(biome));
            }
            if (biome.Id == "L0")
            {
                specs.AddRange(HomeEntranceSpecs(biome));
            }
            if (biome.Id == "L0" || biome.Id == "L0D")
            {
                specs.Add(RohnerArchRoom(biome));
            }
            if (biome.Id == "L0" || biome.Id == "L0D")
            {
                specs.Add(PowerlineRoom(biome));
            }
            if (biome.Id == "L0")
            {
                specs.Add(DeliveryShipRoomSpec(biome));
            }
            // This pass runs after the special rooms above are appended, so they get connections
            // too. The basement rooms added just after are left out.
            if (biome.Id == "L0" || biome.Id == "L0D")
            {
                foreach (TileSpec spec in specs)
                {
                    AddConnections(spec, 2, 0.75f);
                }
            }
            if (biome.Id == "L0D")
            {
                specs.Add(L0DBasementStair(biome));
            }
            if (biome.Id == "L0")
            {
                specs.Add(L0Basement(biome));
            }
            // Office and Poolrooms specs get the same treatment with their own arguments. Their
            // special rooms are also already in the list.
            if (biome.Id == "OFF")
            {
                foreach (TileSpec spec in specs)
                {
                    AddConnections(spec, 2, 0.6f);
                }
            }
            if (biome.Id == "PR")
            {
                foreach (TileSpec spec in specs)
                {
                    AddConnections(spec, 2, 0.75f);
                }
            }

            // Specs with a positive Drop skip the doorway clipping here and the per-spec check
            // below.
            foreach (TileSpec spec in specs)
            {
                if (spec.Drop <= 0f)
                {
                    ClipWallsAtDoorways(spec);
                }
            }

            // The whole set is checked before the first spec is yielded. Each remaining spec is
            // then validated just before it is handed out.
            ValidateSet(specs, biome);
            foreach (TileSpec spec in specs)
            {
                if (spec.Drop <= 0f)
                {
                    Validate(spec, biome);
                }
                yield return spec;
            }
        }

        /// <summary>
        /// The offset runs along the wall and is measured from the room's centre, as SlotPos reads
        /// it.
        /// </summary>
        private static Slot N(float o)
        {
            return new Slot(Side.North, o);
        }

        private static Slot S(float o)
        {
            return new Slot(Side.South, o);
        }

        private static Slot E(float o)
        {
            return new Slot(Side.East, o);
        }

        private static Slot W(float o)
        {
            return new Slot(Side.West, o);
        }

        /// <summary>
        /// A door opening centred at a room coordinate, 1.2 wide unless given. Wn below makes a
        /// window, 1.6 wide by default.
        /// </summary>
        private static Hole Dr(float at, float width = 1.2f)
        {
            return new Hole(false, at, width);
        }

        private static Hole Wn(float at, float width = 1.6f)
        {
            return new Hole(true, at, width);
        }

        /// <summary>
        /// The endpoints are ordered so A has the smaller z. Wall measures openings from A, so this
        /// order decides where holes land. HW does the same for x.
        /// </summary>
        private static InteriorWall VW(float x, float z0, float z1, params Hole[] holes)
        {
            return Wall(x, Mathf.Min(z0, z1), x, Mathf.Max(z0, z1), holes);
        }

        private static InteriorWall HW(float z, float x0, float x1, params Hole[] holes)
        {
            return Wall(Mathf.Min(x0, x1), z, Mathf.Max(x0, x1), z, holes);
        }

        // Hole positions are given in room coordinates and converted to offsets from the wall's start.
        private static InteriorWall Wall(float ax, float az, float bx, float bz, Hole[] holes)
        {
            // A vertical wall measures along z, and any other wall measures along x from ax.
            // Example: VW(-2, -7, 7, Dr(-4)) has start -7, so the door's offset is 3.
            float start = Mathf.Approximately(ax, bx) ? az : ax;
            var wall = new InteriorWall(ax, az, bx, bz);
            foreach (Hole hole in holes)
            {
                wall.With(hole.Window
                    ? WallOpening.Window(hole.At - start, hole.Width, 1.2f, 2.8f)
                    : WallOpening.Door(hole.At - start, hole.Width, 3.2f));
            }
            return wall;
        }

        /// <summary>
        /// The block is square, centred at (cx, cz), with x/y as the centre and z/w as the two side
        /// lengths.
        /// </summary>
        private static Vector4 Pil(float cx, float cz, float size = 0.8f)
        {
            return new Vector4(cx, cz, size, size);
        }

        private static TileSpec Room(string name, float w, float d, TileRole role = TileRole.Main, float weight = 1f, int minScrap = 1, bool hazards = true, DunGen.TileRepeatMode repeat = DunGen.TileRepeatMode.Allow)
        {
            // The same weight is used for both main-path and branch placement.
            return new TileSpec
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
        }

        private static TileSpec Entrance()
        {
            // The start room has no hazards and always connects.
            TileSpec entrance = Room("Entrance", 18f, 18f, TileRole.Start, 1f, 1, false, DunGen.TileRepeatMode.Allow);
            entrance.MainEntrance = true;
            entrance.Height = 5f;
            entrance.ConnectionChance = 1f;
            entrance.Doors.AddRange(new[] { N(0f), E(0f), W(0f) });
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Four 4×4 blocks centred at (±7, ±7) span 5 to 9, which fills the corners of
                    // the 18×18 room flush to its walls at ±9.
                    entrance.Blocks.Add(new Vector4(sx * 7f, sz * 7f, 4f, 4f));
                }
            }
            // The syncentrance tag makes Specs skip enlarging this room and give it the sync look.
            return entrance.Tag(new[] { "authored", "large", "syncentrance" });
        }

        private static List<TileSpec> LevelZeroRooms()
        {
            var rooms = new List<TileSpec>();

            TileSpec atrium = Room("Atrium", 24f, 20f, TileRole.Main | TileRole.Goal, 1.2f, 3, true, DunGen.TileRepeatMode.DisallowImmediate).Tag(new[] { "large" });
            atrium.Doors.AddRange(new[] { N(-6f), N(6f), S(0f), E(4f), W(-4f) });
            atrium.Tag(new[] { PlannedTag });
            // AtriumWall captures this variable and reads its value at each call. It is only ever
            // set to true, so every doorway made here is arched unless changed later, as on the
            // front wall.
            bool arch = true;
            // One inner wall of the atrium from (ax, az) to (bx, bz), with a doorway for each
            // (offset from the wall's start, width, top); the doorways are arched while arch is set.
            InteriorWall AtriumWall(float ax, float az, float bx, float bz, (float, float, float)[] doors)
            {
                // Unlike Wall, this helper takes offsets already measured from the wall's start
                // and does not reorder the endpoints. Each wall is added to the atrium and also
                // returned.
                var wall = new InteriorWall(ax, az, bx, bz);
                foreach (var (at, width, top) in doors)
                {
                    WallOpening door = WallOpening.Door(at, width, top);
                    door.Arch = arch;
                    wall.With(door);
                }
                atrium.InteriorWalls.Add(wall);
                return wall;
            }
            AtriumWall(-1.8f, -10f, -1.8f, -5.6f, new[] { (2f, 2.2f, 3f) });
            AtriumWall(-1.8f, -2.4f, -1.8f, 1.5f, Array.Empty<(float, float, float)>());
            AtriumWall(1.8f, -10f, 1.8f, 1.5f, new[] { (2.5f, 1.6f, 3.1f) });
            AtriumWall(-12f, -5.6f, -1.8f, -5.6f, new[] { (1.8f, 1.3f, 2.7f) });
            arch = true;
            AtriumWall(-12f, -2.4f, -1.8f, -2.4f, new[] { (6f, 2.4f, 3.2f) });
            AtriumWall(-8f, 1.5f, -1.8f, 1.5f, Array.Empty<(float, float, float)>());
            arch = true;
            AtriumWall(1.8f, 1.5f, 12f, 1.5f, new[] { (4.7f, 2.6f, 3.6f) });
            // The front wall starts at x=-4, so its openings at offsets 1.6 and 6.8 sit at x=-2.4
            // and 2.8.
            InteriorWall frontWall = AtriumWall(-4f, 6f, 4.2f, 6f, new[] { (1.6f, 1.52f, 3.31f), (6.8f, 1.2f, 2.7f) });
            // The first opening is read out, changed to exact, flat and unarched, and stored back
            // so the change reaches the wall's list.
            WallOpening opening = frontWall.Openings[0];
            opening.Exact = true;
            opening.Flat = true;
            opening.Arch = false;
            frontWall.Openings[0] = opening;
            // This inner door point at x=-2.4, z=6 matches the centre of the front wall's first
            // opening.
            atrium.InnerDoors.Add(new Vector3(-2.4f, 6f, 0f));
            AtriumWall(7.8f, 6f, 12f, 6f, new[] { (2f, 1.6f, 3.4f) });
            AtriumWall(-8f, 1.5f, -8f, 10f, new[] { (6.5f, 1.4f, 2.75f) });
            AtriumWall(-4f, 6f, -4f, 10f, Array.Empty<(float, float, float)>());
            AtriumWall(4.2f, 6f, 4.2f, 10f, Array.Empty<(float, float, float)>());
            AtriumWall(7.8f, 6f, 7.8f, 10f, Array.Empty<(float, float, float)>());
            AtriumWall(-0.5f, 6f, 1.5f, 10f, Array.Empty<(float, float, float)>());
            AtriumWall(-8.5f, -10f, -8.5f, -5.6f, Array.Empty<(float, float, float)>());
            AtriumWall(1.8f, -4.5f, 7f, -2.5f, Array.Empty<(float, float, float)>());
            AtriumWall(7f, -2.5f, 12f, -2.5f, new[] { (3f, 1.4f, 2.8f) });
            atrium.FireExits.Add(E(-6f));
            atrium.Blocks.Add(new Vector4(0.55f, 5.8333335f, 0.36f, 0.3f));
            atrium.Blocks.Add(new Vector4(4.8f, 1.6666666f, 0.36f, 0.3f));
            atrium.Soffits.Add((new Vector4(3.7999997f, 1.5666667f, 4.2f, 5.9333334f), 0.5f));
            atrium.Blocks.Add(new Vector4(-2.1666665f, -2.5466669f, 0.28f, 0.24f));
            atrium.Blocks.Add(new Vector4(-2.1666665f, -5.4533334f, 0.28f, 0.24f));
            atrium.Soffits.Add((new Vector4(-2.2599998f, -5.5333333f, -2.0733333f, -2.4666667f), 0.32f));
            atrium.Vents.Add(S(6f));
            rooms.Add(atrium);

            TileSpec splitLevel = Room("SplitLevelHall", 20f, 20f, TileRole.Main | TileRole.Goal, 1.2f, 2, true, DunGen.TileRepeatMode.DisallowImmediate).Tag(new[] { "large" });
            splitLevel.Doors.AddRange(new[] { N(-1.5f), S(2f), E(-5f), W(-1f) });
            splitLevel.Platforms.Add(new Platform(3f, 4f, 10f, 10f, 0.45f));
            // This is a low, thin wall 1.1 high on the line z=4 from x=5 to 10.
            splitLevel.InteriorWalls.Add(new InteriorWall(5f, 4f, 10f, 4f) { Thickness = 0.25f, Height = 1.1f });
            splitLevel.Holes.Add(new FloorHole(-5.5f, -6.2f, 6f, 3.6f, 0.35f) { Dry = true });
            foreach (float x in new[] { -7.6f, -5.5f, -3.4f })
            {
                splitLevel.Blocks.Add(Pil(x, -3.2f, 0.5f));
            }
            // The diagonal wall's ends sit just inside the west wall (x=-10) and the north wall
            // (z=10), so it cuts off the north-west corner. FourWay below does the same at its
            // south-west corner.
            splitLevel.InteriorWalls.Add(new InteriorWall(-9.966666f, 6f, -6f, 9.966666f) { Thickness = 0.15f, Chamfer = true });
            // After VW orders the ends, the wall starts at z=-10, so the window at -7.4 and the
            // door at -4.4 become offsets 2.6 and 5.6.
            splitLevel.InteriorWalls.Add(VW(6f, -10f, -2.5f, Wn(-7.4f, 1.8f), Dr(-4.4f, 1.6f)));
            splitLevel.Blocks.Add(Pil(5.5f, 7.5f, 0.6f));
            splitLevel.FireExits.Add(S(-7f));
            splitLevel.Vents.Add(W(-6f));
            rooms.Add(splitLevel);

            TileSpec longHall = Room("LongHall", 4f, 20f, TileRole.Main, 1.5f, 1, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "hall" });
            longHall.Doors.AddRange(new[] { N(0f), S(0f), E(4f) });
            // These long blocks sit against the side walls of the 4-wide hall at alternating z, so
            // the walkway narrows in two places.
            longHall.Blocks.Add(new Vector4(-1.6f, 2f, 0.9f, 5f));
            longHall.Blocks.Add(new Vector4(1.65f, -2.7f, 0.8f, 4f));
            longHall.FireExits.Add(W(-5f));
            longHall.Vents.Add(W(5f));
            rooms.Add(longHall);

            TileSpec hallway = Room("Hallway", 4f, 12f, TileRole.Main, 3f, 1, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "hall" });
            hallway.Doors.AddRange(new[] { N(0f), S(0f) });
            hallway.FireExits.Add(E(3f));
            hallway.Vents.Add(W(-2f));
            rooms.Add(hallway);

            TileSpec corner = Room("Corner", 8f, 8f, TileRole.Main, 2f, 1, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "hall" });
            corner.Doors.AddRange(new[] { S(-1.5f), E(1.5f) });
            // This wall at z=1 runs from the west wall to x=1.5.
            corner.InteriorWalls.Add(HW(1f, -4f, 1.5f));
            corner.FireExits.Add(W(-2f));
            corner.Vents.Add(N(-2f));
            rooms.Add(corner);

            TileSpec tJunction = Room("TJunction", 8f, 8f, TileRole.Main, 2f, 1, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "hall" });
            tJunction.Doors.AddRange(new[] { S(0f), E(0f), W(0f) });
            tJunction.Blocks.Add(new Vector4(-1.8f, 3.35f, 3.2f, 1.9f));
            tJunction.Blocks.Add(Pil(2.3f, -2.2f, 0.4f));
            tJunction.FireExits.Add(N(0f));
            rooms.Add(tJunction);

            TileSpec fourWay = Room("FourWay", 8f, 8f, TileRole.Main, 1.5f, 1, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "hall" });
            fourWay.Doors.AddRange(new[] { N(0f), S(0f), E(0f), W(0f) });
            fourWay.Blocks.Add(Pil(1.6f, 1.8f, 0.9f));
            fourWay.Blocks.Add(Pil(-2.2f, 2.6f, 0.35f));
            fourWay.InteriorWalls.Add(new InteriorWall(-3.9666667f, -1.5f, -1.5f, -3.9666667f) { Thickness = 0.15f, Chamfer = true });
            rooms.Add(fourWay);

            TileSpec wideOpen = Room("WideOpen", 12f, 16f, TileRole.Main, 1.2f, 2, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "lounge" });
            wideOpen.Doors.AddRange(new[] { S(-3f), E(-3f), W(0f), N(3f) });
            wideOpen.InteriorWalls.Add(VW(-2f, -4f, 4f));
            wideOpen.InteriorWalls.Add(VW(2f, -4f, 4f));
            wideOpen.InteriorWalls.Add(HW(-4f, -2f, 2f, Dr(0f, 1.2f)));
            wideOpen.Blocks.Add(Pil(-3.8f, 5.5f, 0.6f));
            wideOpen.Blocks.Add(Pil(3.2f, 5.6f, 1.1f));
            wideOpen.FireExits.Add(W(5f));
            wideOpen.Vents.Add(N(-4f));
            rooms.Add(wideOpen);

            TileSpec pillars = Room("Pillars12", 12f, 12f, TileRole.Main, 1.2f, 2, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "lounge" });
            pillars.Doors.AddRange(new[] { N(0f), S(0f), E(0f), W(0f) });
            pillars.Blocks.Add(Pil(-2.5f, 2.2f, 1.6f));
            pillars.Blocks.Add(Pil(3f, -2.8f, 0.5f));
            pillars.InteriorWalls.Add(HW(3.5f, 3.2f, 6f));
            pillars.FireExits.Add(E(-4f));
            pillars.Vents.Add(S(-4f));
            rooms.Add(pillars);

            TileSpec partialMaze = Room("PartialMaze", 12f, 12f, TileRole.Main, 2f, 2, true, DunGen.TileRepeatMode.Allow).Tag(new[] { "small" });
            partialMaze.Doors.AddRange(new[] { N(-4f), S(4f), W(1f) });
            partialMaze.InteriorWalls.Add(HW(-2f, -6f, 2f, Dr(-2f, 1.2f), Wn(0f, 1.2f)));
            partialMaze.InteriorWalls.Add(VW(3f, 0f, 6f, Wn(3f, 1.6f)));
            partialMaze.Blocks.Add(Pil(-3f, 3f, 0.8f));
            partialMaze.FireExits.Add(E(-3f));
            partialMaze.Vents.Add(S(-2f));
            rooms.Add(partialMaze);

            // The three rooms below are hazard-free Cap rooms. Each has one south door, and its
            // fire exit is on the north side.
            TileSpec deadEnd = Room("DeadEnd", 4f, 8f, TileRole.Cap, 1.5f, 2, false, DunGen.TileRepeatMode.Allow).Tag(new[] { "small", "storage" });
            deadEnd.Doors.Add(S(0f));
            deadEnd.FireExits.Add(N(0f));
            rooms.Add(deadEnd);

            TileSpec closet = Room("Closet", 4f, 4f, TileRole.Cap, 1f, 2, false, DunGen.TileRepeatMode.Allow).Tag(new[] { "small", "storage" });
            closet.Doors.Add(S(0f));
            closet.FireExits.Add(N(0f));
            rooms.Add(closet);

            TileSpec alcove = Room("Alcove", 8f, 6f, TileRole.Cap, 1f, 2, false, DunGen.TileRepeatMode.Allow).Tag(new[] { "small", "storage" });
            alcove.Doors.Add(S(-1.5f));
            alcove.InteriorWalls.Add(VW(1.5f, -3f, 1f));
            alcove.FireExits.Add(N(-2f));
            rooms.Add(alcove);

            return rooms;
        }
    }
}
