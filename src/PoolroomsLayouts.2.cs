/*
 * Builds the Poolrooms biome look and the list of tile specs that a DunGen-based level draws its
 * rooms from. Biome returns the base BiomeDef, and Spa, Tinted and Bright derive variant looks
 * through With, which individual specs take as their Look. Specs creates each room through Room,
 * then fills in doors, vents, fire exits, holes, blocks, platforms and interior walls using the
 * N/S/E/W slot helpers and AddAlcove. Two passes over the finished list then rewrite Repeat and
 * Height. PoolEntrance is appended after those passes, so neither pass touches it.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The Poolrooms layout catalogue: the biome look plus every tile spec —
    /// tiled halls, pools of several depths, spa rooms, alcoves, washrooms,
    /// sunken drop rooms and dead-end caps.
    /// </summary>
    internal static class PoolroomsLayouts
    {
        public const bool Enabled = true;
        public const string Id = "PR";

        /// <summary>
        /// Besides being a hole depth, this value is passed as the selection weight of TileHall,
        /// Bleachers and StatueRoom, so changing it also shifts how often those rooms are picked.
        /// </summary>
        public const float PoolDepth = 0.7f;
        /// <summary>
        /// Depth of the dry basin in EmptyPool.
        /// </summary>
        public const float DryDepth = 0.75f;
        /// <summary>
        /// Depth of the single hole in DeepPool; the other pools use literal depths between
        /// PoolDepth and this.
        /// </summary>
        public const float DeepDepth = 3.0f;

        /// <summary>
        /// Ceiling heights assigned by the height pass at the end of Specs: MidHeight for ordinary
        /// rooms and TallHeight for the named large rooms.
        /// </summary>
        const float MidHeight = 5.4f;
        const float TallHeight = 6.4f;
        /// <summary>
        /// Used only by AddAlcove: the alcove wall stands AlcoveDepth in from the north edge, and
        /// its window runs from AlcoveSill up to AlcoveHead.
        /// </summary>
        public const float AlcoveDepth = 1.8f;
        public const float AlcoveSill = 1.35f;
        public const float AlcoveHead = 2.75f;

        /// <summary>
        /// A new BiomeDef is built on every call. Specs derives its variants from the biome passed
        /// to it, not from a fresh call here.
        /// </summary>
        public static BiomeDef Biome() => new BiomeDef
        {
            Id = Id,
            DisplayName = "Poolrooms",
            WallKey = "pr_tile",
            FloorKey = "pr_tile_floor",
            CeilingKey = "pr_tile",
            PanelKey = "pr_lens",
            DeadPanelKey = "pr_lens_dead",
            TrimKey = "pr_tile",
            FloorTag = "Tiles",
            CeilingHeight = 4.6f,
            NoCeilingLights = true,
            WallLightSpacing = 8f,
            Panels = PanelShape.Rect,
            PanelSpacing = 5.5f,
            LightEvery = 2,
            DeadPanelChance = 0.06f,
            LightIntensity = 0.4f,
            LightRange = 10f,
            LightTint = new Color(0.86f, 1f, 0.93f),
            PanelEmission = 0.6f,
            Arches = true,
            ArchChance = 0.2f,
            NoVoids = true,
            FloorUvScale = 2f,
            CeilingUvScale = 2f,
            WaterKey = null,
            DeepWaterKey = null,
            Ambient = null,
            AmbientVolume = 0f,
            AirHum = true,
            HumVolume = 0.6f,
            FurnitureDensity = 0.10f,
            FeatureChance = 0f,
            Weight = 1f,
            CanStart = false,
            FurnitureThemes = { "poolrooms" }
        };

        // Stone walls, concrete floor, plaster ceiling and warm round can lights.
        static BiomeDef Spa(BiomeDef b) => b.With(x =>
        {
            x.WallKey = "pr_stone";
            x.TrimKey = "pr_stone";
            x.FloorKey = "pr_concrete";
            x.CeilingKey = "pr_plaster";
            x.FloorTag = "Concrete";
            // Turns ceiling panels back on, since the base look disables them. PanelSize is set
            // only in this variant.
            x.NoCeilingLights = false;
            x.Panels = PanelShape.Round;
            x.PanelSize = 0.32f;
            x.PanelSpacing = 3.4f;
            x.PanelKey = "pr_can";
            x.DeadPanelKey = "pr_can_dead";
            x.DeadPanelChance = 0.08f;
            x.LightTint = new Color(1f, 0.88f, 0.72f);
            x.LightIntensity = 0.7f;
            x.PanelEmission = 1f;
        });

        // Swaps the light tint and panel lens; the intensity is scaled down.
        static BiomeDef Tinted(BiomeDef b, Color tint, string panel, float intensity = 0.5f) =>
            b.With(x =>
            {
                x.LightTint = tint;
                // The passed intensity is multiplied by 0.75: the default 0.5 gives 0.375, and
                // TileHallOrange's 0.55 gives 0.4125.
                x.LightIntensity = intensity * 0.75f;
                x.PanelKey = panel;
            });

        // Brighter, cooler light, denser wall lights and fewer dead panels.
        static BiomeDef Bright(BiomeDef b) => b.With(x =>
        {
            x.LightIntensity = 0.65f;
            x.LightTint = new Color(0.95f, 1f, 1f);
            // Wall lights go from every 8 m in the base look to every 5 m.
            x.WallLightSpacing = 5f;
            x.DeadPanelChance = 0.03f;
            x.PanelEmission = 1f;
        });

        /// <summary>
        /// Returns a new list each call, in the order the rooms are added below. Specs that never
        /// assign Look keep it unset here.
        /// </summary>
        public static List<TileSpec> Specs(BiomeDef biome)
        {
            var list = new List<TileSpec>();

            // syrHot is shared by TileHallOrange and OrangeEnd, and glaucous is used by PlantRoom.
            var syrHot = new Color(1f, 0.56f, 0.30f);
            var glaucous = new Color(0.60f, 1f, 0.62f);

            // Open, roamable — south+north is the long through-line.
            var hall = Room("TileHall", 4f, 16f, TileRole.Main, PoolDepth);
            // Offset 0 puts both doors at the same position on opposite sides, giving the straight
            // through-line.
            hall.Doors.AddRange(new[] { S(0), N(0) });
            hall.Tag("hall");
            list.Add(hall);

            // Weight 0.3 against the plain hall's 0.7, so the orange variant is picked less often.
            var hallOrange = Room("TileHallOrange", 4f, 20f, TileRole.Main, 0.3f);
            hallOrange.Look = Tinted(biome, syrHot, "pr_lens_orange", 0.55f);
            hallOrange.Tag("hall");
            hallOrange.Doors.AddRange(new[] { S(0), N(0) });
            list.Add(hallOrange);

            var corner = Room("TileCorner", 8f, 8f, TileRole.Main, 0.5f);
            corner.Tag("hall", "small");
            corner.Doors.AddRange(new[] { S(0), E(0) });
            list.Add(corner);

            var junction = Room("TileJunction", 8f, 8f, TileRole.Main, 0.5f);
            junction.Tag("hall", "small");
            junction.Doors.AddRange(new[] { S(0), N(0), E(0), W(0) });
            list.Add(junction);

            // A soffited corridor in the Spa look.
            var spaCorridor = Room("SpaCorridor", 6f, 18f, TileRole.Main, 0.3f);
            spaCorridor.Tag("hall", "spa", "soffit");
            spaCorridor.Look = Spa(biome);
            // A third door sits at offset 4 on the east side, while the vent goes on the west side
            // at -5.
            spaCorridor.Doors.AddRange(new[] { S(0), N(0), E(4f) });
            spaCorridor.Vents.Add(W(-5f));
            list.Add(spaCorridor);

            // A pool hall tagged for a spout.
            var poolHall = Room("PoolHall", 12f, 18f, TileRole.Main | TileRole.Goal, 1f, 3);
            poolHall.Repeat = TileRepeatMode.DisallowImmediate;
            poolHall.Tag("large", "pool", "spout");
            poolHall.Doors.AddRange(new[] { S(-3f), N(3f), W(-5f), E(5f) });
            // The last argument is the pool depth, PoolDepth here.
            poolHall.Holes.Add(new FloorHole(0.5f, 0f, 6f, 10f, PoolDepth));
            // Same Vector4 layout as the Colonnade grid below: the first two components vary per
            // column, and the last two give a fixed 0.6 footprint.
            poolHall.Blocks.Add(new Vector4(1.5f, 1.5f, 0.6f, 0.6f));
            // Fire exits are kept apart from Doors in their own list.
            poolHall.FireExits.Add(W(5f));
            poolHall.Vents.Add(E(-6));
            list.Add(poolHall);

            // A pool with two pillars in it.
            var pillarPool = Room("PillarPool", 16f, 16f, TileRole.Main | TileRole.Goal, 0.8f, 3);
            pillarPool.Repeat = TileRepeatMode.DisallowImmediate;
            pillarPool.Tag("large", "pool", "spout");
            pillarPool.Look = Tinted(biome, new Color(0.85f, 0.95f, 1f), "pr_lens", 0.45f);
            pillarPool.Doors.AddRange(new[] { S(-4f), N(4f), E(0f), W(-3f) });
            pillarPool.Holes.Add(new FloorHole(0, 0, 9, 9, PoolDepth));
            pillarPool.Blocks.Add(new Vector4(-2, -2, 0.6f, 0.6f));
            pillarPool.Blocks.Add(new Vector4(2, 2, 0.6f, 0.6f));
            pillarPool.FireExits.Add(S(4f));
            pillarPool.Vents.Add(W(4));
            list.Add(pillarPool);

            var deepPool = Room("DeepPool", 14f, 18f, TileRole.Main, 0.9f, 2);
            deepPool.Repeat = TileRepeatMode.DisallowImmediate;
            deepPool.Tag("large", "pool", "spout");
            deepPool.Doors.AddRange(new[] { S(4f), N(-4f), W(-5f), E(3f) });
            // The deepest pool uses DeepDepth (3.0) instead of PoolDepth (0.7).
            deepPool.Holes.Add(new FloorHole(0, 1, 8, 12, DeepDepth));
            deepPool.Vents.Add(E(-5));
            list.Add(deepPool);

            var emptyPool = Room("EmptyPool", 14f, 14f, TileRole.Main, 1f, 2);
            emptyPool.Tag("drypool", "pipes");
            emptyPool.Doors.AddRange(new[] { S(-2f), N(2f), W(-3f) });
            // Dry marks this hole as an empty basin, at DryDepth.
            emptyPool.Holes.Add(new FloorHole(1, 0, 7, 7, DryDepth) { Dry = true });
            emptyPool.Vents.Add(E(-4f));
            list.Add(emptyPool);

            // The spa hub — a dry basin and a raised slab.
            var spaHall = Room("SpaHall", 16f, 22f, TileRole.Main | TileRole.Goal, 0.7f, 3);
            spaHall.Repeat = TileRepeatMode.DisallowImmediate;
            spaHall.Tag("large", "spa", "basin", "soffit");
            spaHall.Look = Spa(biome);
            spaHall.Doors.AddRange(new[] { S(-4f), W(-6f), E(4f), N(-4f) });
            // A second dry basin, 0.6 deep, paired with a raised 0.5 platform.
            spaHall.Holes.Add(new FloorHole(-2.5f, -1.5f, 5, 11, 0.6f) { Dry = true });
            spaHall.Platforms.Add(new Platform(1.5f, 6.5f, 8, 11, 0.5f));
            spaHall.FireExits.Add(E(-5));
            spaHall.Vents.Add(W(5));
            list.Add(spaHall);

            var spaLounge = Room("SpaLounge", 12f, 14f, TileRole.Main, 0.6f, 2);
            spaLounge.Tag("spa", "tables");
            spaLounge.Look = Spa(biome);
            spaLounge.Doors.AddRange(new[] { S(0), E(2f), W(-2f) });
            spaLounge.Vents.Add(N(-3));
            list.Add(spaLounge);

            var alcove = Room("AlcoveRoom", 12f, 14f, TileRole.Main, 1.1f, 2);
            alcove.Tag("alcove");
            // AddAlcove reads W and D, so it must run after Room has set them.
            AddAlcove(alcove, -4.5f, 4.5f);
            alcove.Doors.AddRange(new[] { S(0), E(-2f), W(-2f) });
            alcove.Vents.Add(E(3));
            list.Add(alcove);

            // An alcove over a raised platform; doors stay fixed.
            var tierRoom = Room("TierRoom", 14f, 16f, TileRole.Main, 1f, 2);
            tierRoom.Tag("alcove", "tier", "fixeddoors");
            tierRoom.Look = Bright(biome);
            // With W = 14, hw is 7: the window centre is (-5 + 3) / 2 + 7 = 6 along the wall, and
            // its width is 8.
            AddAlcove(tierRoom, -5f, 3f);
            tierRoom.Platforms.Add(new Platform(-7f, 0.5f, 7f, 5.55f, 0.9f));
            // Two doors on the south side, at -3 and 3.
            tierRoom.Doors.AddRange(new[] { S(-3f), S(3f), E(-4f) });
            tierRoom.FireExits.Add(W(-4));
            list.Add(tierRoom);

            var bath = Room("BathRoom", 10f, 12f, TileRole.Main, 0.9f, 2);
            bath.Tag("bath");
            bath.Doors.AddRange(new[] { S(0), E(2f) });
            bath.Vents.Add(W(-3));
            list.Add(bath);

            var pipeRoom = Room("PipeRoom", 8f, 12f, TileRole.Main, 0.8f);
            pipeRoom.Tag("pipes", "small");
            pipeRoom.Look = Tinted(biome, new Color(0.7f, 0.92f, 0.95f), "pr_lens", 0.45f);
            pipeRoom.Doors.AddRange(new[] { S(0), N(0) });
            list.Add(pipeRoom);

            var plantRoom = Room("PlantRoom", 10f, 10f, TileRole.Main, 0.8f);
            plantRoom.Tag("plants");
            plantRoom.Look = Tinted(biome, glaucous, "pr_lens_green", 0.5f);
            plantRoom.Doors.AddRange(new[] { S(0), W(0) });
            list.Add(plantRoom);

            var lPool = Room("LPool", 16, 16f, TileRole.Main, 0.9f, 2);
            lPool.Tag("large", "pool", "poolL");
            lPool.Doors.AddRange(new[] { S(-5f), N(-4), E(4f), W(-3) });
            lPool.Holes.Add(new FloorHole(0, 0, 10, 10, 1.4f));
            lPool.Vents.Add(W(4));
            list.Add(lPool);

            var roundPool = Room("RoundPool", 14f, 14f, TileRole.Main, 0.9f, 2);
            roundPool.Tag("pool", "poolRound");
            roundPool.Doors.AddRange(new[] { S(0), N(3f), E(-3f), W(2f) });
            roundPool.Holes.Add(new FloorHole(0, 0, 9, 9, 1.8f));
            roundPool.Vents.Add(E(4));
            list.Add(roundPool);

            // Two pits, one shallow and one deep.
            var twinPools = Room("TwinPools", 16f, 20f, TileRole.Main | TileRole.Goal, 0.8f, 3);
            twinPools.Repeat = TileRepeatMode.DisallowImmediate;
            twinPools.Tag("large", "pool");
            twinPools.Doors.AddRange(new[] { S(4f), N(-4f), W(3f), E(-4f) });
            twinPools.Holes.Add(new FloorHole(-3.5f, -4.5f, 6, 7, PoolDepth));
            twinPools.Holes.Add(new FloorHole(3.5f, 4.5f, 6, 7, 2.4f));
            twinPools.Blocks.Add(new Vector4(4.5f, 5.5f, 0.6f, 0.6f));
            twinPools.FireExits.Add(W(-6));
            list.Add(twinPools);

            // A long, narrow lap pool.
            var lapPool = Room("LapPool", 10f, 24f, TileRole.Main, 0.8f, 2);
            lapPool.Tag("pool", "poolShelf", "lifeguard");
            lapPool.Doors.AddRange(new[] { S(3f), N(-3f), E(-6f), W(6f) });
            lapPool.Holes.Add(new FloorHole(0, 0, 5, 18, 2.8f));
            lapPool.Vents.Add(E(7));
            list.Add(lapPool);

            var roundedPool = Room("RoundedPool", 18f, 14f, TileRole.Main, 0.8f, 2);
            roundedPool.Tag("large", "pool", "poolRounded", "lifeguard");
            roundedPool.Doors.AddRange(new[] { S(6f), N(-6f), W(-2f), E(3f) });
            roundedPool.Holes.Add(new FloorHole(0, 0.5f, 12, 7, 1.1f));
            roundedPool.Vents.Add(W(4));
            list.Add(roundedPool);

            // The showers — low stall dividers.
            var showers = Room("ShowerHall", 12f, 14f, TileRole.Main, 0.8f, 2);
            showers.Tag("showers", "fixeddoors");
            foreach (float px in new[] { -3.6f, -1.2f, 1.2f, 3.6f })
            {
                // With D = 14 the north edge lies at z = 7, so each divider runs 2.2 m inward to
                // 4.8, at x = -3.6, -1.2, 1.2 and 3.6, and is 2.3 m high.
                showers.InteriorWalls.Add(new InteriorWall(px, 7, px, 4.8f) { Height = 2.3f, Thickness = 0.12f });
            }
            showers.Doors.AddRange(new[] { S(0), E(-3f), W(-3f) });
            list.Add(showers);

            // The changing rooms.
            var lockerRoom = Room("LockerRoom", 12f, 12f, TileRole.Main, 0.8f, 2);
            lockerRoom.Tag("lockers");
            lockerRoom.Doors.AddRange(new[] { S(-3f), N(3f), E(0f) });
            list.Add(lockerRoom);

            var bleachers = Room("Bleachers", 14f, 16f, TileRole.Main, PoolDepth, 2);
            bleachers.Tag("bleachers", "fixeddoors");
            bleachers.Doors.AddRange(new[] { S(0), E(-5f), W(-5f) });
            list.Add(bleachers);

            // An interior wall with three flush glass windows.
            var glimpse = Room("GlimpseRoom", 14f, 14f, TileRole.Main, 0.7f, 2);
            glimpse.Tag("glimpse", "fixeddoors");
            glimpse.Look = Bright(biome);
            // The wall spans the full 14 m width at z = 1.5, so opening centres are measured from
            // its -7 end.
            var win = new InteriorWall(-7f, 1.5f, 7f, 1.5f);
            // Centres 2.6, 7 and 11.4 fall at room x -4.4, 0 and 4.4. With width 2.2, neighbouring
            // panes are separated by 2.2 m of wall.
            foreach (var cx in new[] { 2.6f, 7f, 11.4f }) // three separate glass openings
            {
                win.Openings.Add(new WallOpening { Kind = OpeningKind.Window,
                    Center = cx, Width = 2.2f, Bottom = 0.95f, Top = 2.1f, Flat = true });
            }
            glimpse.InteriorWalls.Add(win);
            glimpse.Doors.AddRange(new[] { S(-3f), S(3f), E(-3f), W(-4f) });
            list.Add(glimpse);

            // The Colonnade — a 3×3 column grid.
            var colonnade = Room("Colonnade", 16f, 16f, TileRole.Main, 0.8f, 2);
            colonnade.Tag("colonnade");
            // Nine blocks, 4.5 m apart in both directions and centred on the room.
            foreach (var bx in new[] { -4.5f, 0f, 4.5f })
            foreach (var bz in new[] { -4.5f, 0f, 4.5f })
                colonnade.Blocks.Add(new Vector4(bx, bz, 0.8f, 0.8f));
            // Offsets of ±2.2 fall about midway between the column lines at 0 and ±4.5.
            colonnade.Doors.AddRange(new[] { S(-2.2f), N(2.2f), E(-2.2f), W(2.2f) });
            list.Add(colonnade);

            var statueRoom = Room("StatueRoom", 14f, 14f, TileRole.Main, PoolDepth, 2);
            // Disallow is not Allow, so the repeat pass below leaves this setting in place.
            statueRoom.Repeat = TileRepeatMode.Disallow;
            statueRoom.Tag("statue");
            statueRoom.Doors.AddRange(new[] { S(0), N(0), E(-3f), W(3f) });
            statueRoom.Vents.Add(E(4));
            list.Add(statueRoom);

            // A sunken room: upper doors plus doors 4.4 m below.
            var spiralPool = Room("SpiralPool", 16f, 18f, TileRole.Main, 0.8f, 2, false);
            spiralPool.Repeat = TileRepeatMode.DisallowImmediate;
            // Replaces the 0.8 branch weight that Room copied from the main weight.
            spiralPool.BranchWeight = 0.3f;
            spiralPool.Drop = 4.4f;
            spiralPool.Sunk = 1f;
            spiralPool.Tag("prspiral", "large");
            spiralPool.Doors.AddRange(new[] { N(2f), W(4f) });
            // LowerDoors are the doors at the dropped level, kept separate from the upper Doors.
            spiralPool.LowerDoors.AddRange(new[] { S(0), E(-6.8f) });
            list.Add(spiralPool);

            // The same 4.4 m drop under a 4.8 m upper hall.
            var floodedStairHall = Room("FloodedStairHall", 18f, 22f, TileRole.Main, 0.8f, 3, false);
            floodedStairHall.Repeat = TileRepeatMode.DisallowImmediate;
            floodedStairHall.BranchWeight = 0.3f;
            floodedStairHall.Drop = 4.4f;
            floodedStairHall.Sunk = 1f;
            // Set by hand because the height pass skips any spec with Drop > 0. The "tall" tag is
            // added by hand for the same reason.
            floodedStairHall.Height = 4.8f;
            floodedStairHall.Tag("prflooded", "large", "tall");
            floodedStairHall.Doors.AddRange(new[] { N(-2f), W(8.3f) });
            floodedStairHall.LowerDoors.AddRange(new[] { S(-3f), W(-8.6f), E(-8.6f) });
            list.Add(floodedStairHall);

            // Cap dead-ends.
            var tileNook = Room("TileNook", 6f, 6f, TileRole.Cap, 1f, 2, false);
            tileNook.Tag("small", "plants");
            tileNook.Doors.Add(S(0));
            list.Add(tileNook);

            var orangeEnd = Room("OrangeEnd", 4f, 10f, TileRole.Cap, 1f, 2, false);
            orangeEnd.Tag("hall", "pipes");
            orangeEnd.Look = Tinted(biome, syrHot, "pr_lens_orange", 0.6f);
            orangeEnd.Doors.Add(S(0));
            list.Add(orangeEnd);

            var shelfEnd = Room("ShelfEnd", 8f, 8f, TileRole.Cap, 1f, 2);
            shelfEnd.Tag("alcove", "small");
            shelfEnd.Look = Bright(biome);
            AddAlcove(shelfEnd, -2.5f, 2.5f);
            shelfEnd.Doors.Add(S(0));
            list.Add(shelfEnd);

            // Tiles that may repeat freely may still not repeat back to back.
            foreach (var s in list)
            {
                // Only specs still at Allow are changed. Every spec made by Room starts at Allow,
                // so after this pass none stay at Allow; StatueRoom keeps Disallow.
                if (s.Repeat == TileRepeatMode.Allow) s.Repeat = TileRepeatMode.DisallowImmediate;
            }

            // Non-hall, non-cap, non-drop rooms get a taller ceiling: the big
            // pools TALL (6.4 m, tagged "tall"), the rest MID (5.4 m).
            foreach (var s in list)
            {
                // For example, TileHall is skipped by its "hall" tag, TileNook by its Cap role and
                // SpiralPool by its Drop. EmptyPool gets MidHeight 5.4, and DeepPool gets
                // TallHeight 6.4 plus the "tall" tag.
                if (s.Tags.Contains("hall") || (s.Role & TileRole.Cap) != 0 || s.Drop > 0f) continue;
                // Names are compared as exact strings. A room renamed in its Room call but not
                // here falls back to MidHeight and loses the "tall" tag.
                bool tall = s.Name == "PoolHall" || s.Name == "PillarPool" || s.Name == "DeepPool"
                         || s.Name == "SpaHall" || s.Name == "TierRoom" || s.Name == "LPool"
                         || s.Name == "TwinPools" || s.Name == "LapPool" || s.Name == "RoundedPool"
                         || s.Name == "Colonnade" || s.Name == "StatueRoom";
                s.Height = tall ? TallHeight : MidHeight;
                if (tall) s.Tags.Add("tall");
            }

            // The entrance: a small 4 m room added after the height pass, no
            // arches and no dead panels.
            var poolEntrance = Room("PoolEntrance", 6, 7, TileRole.Main, 0.35f, 1, false);
            poolEntrance.Repeat = TileRepeatMode.DisallowImmediate;
            poolEntrance.BranchWeight = 0.15f;
            poolEntrance.Height = 4.0f;
            poolEntrance.Look = biome.With(b =>
                { b.Arches = false; b.DeadPanelChance = 0f; b.LightTint = new Color(0.66f, 1f, 0.7f); b.LightIntensity = 0.45f; });
            poolEntrance.Tag("poolentrance", "authored", "small");
            poolEntrance.Doors.AddRange(new[] { S(0), N(0) });
            list.Add(poolEntrance);

            return list;
        }

        // An interior wall AlcoveDepth in from the north wall, with a flush
        // window opening from x0 to x1 between the alcove sill and head.
        static void AddAlcove(TileSpec s, float x0, float x1)
        {
            // For AlcoveRoom (W 12, D 14): hw 6 and hd 7 put the wall at z = 5.2 from x -6 to 6.
            // Calling with -4.5 and 4.5 gives a window centred at 6 along the wall, 9 wide.
            float hw = s.W / 2f, hd = s.D / 2f;
            var back = new InteriorWall(-hw, hd - AlcoveDepth, hw, hd - AlcoveDepth);
            back.Openings.Add(new WallOpening
            {
                Kind = OpeningKind.Window,
                Center = (x0 + x1) / 2f + hw,
                Width = x1 - x0,
                Bottom = AlcoveSill,
                Top = AlcoveHead,
                Flat = true,
            });
            s.InteriorWalls.Add(back);
        }

        /// <summary>
        /// Weight is copied into both MainWeight and BranchWeight. Specs that need a different
        /// branch weight overwrite it after this call.
        /// </summary>
        static TileSpec Room(string name, float w, float d, TileRole role, float weight,
                             int minScrap = 1, bool hazards = true,
                             TileRepeatMode repeat = TileRepeatMode.Allow) => new TileSpec
        {
            Name = name, W = w, D = d, Role = role, MainWeight = weight,
            BranchWeight = weight, MinScrap = minScrap, Hazards = hazards,
            Repeat = repeat
        };

        /// <summary>
        /// Each helper pairs a wall side with an offset along that wall.
        /// </summary>
        static Slot N(float o) => new Slot(Side.North, o);
        static Slot S(float o) => new Slot(Side.South, o);
        static Slot E(float o) => new Slot(Side.East, o);
        static Slot W(float o) => new Slot(Side.West, o);
    }
}
