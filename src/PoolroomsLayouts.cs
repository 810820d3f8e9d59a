using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // The Poolrooms floor: a ceiling of lens panels, pool-tile walls in several finishes,
    // tiled floors, and rooms linked by tiled corridors. Pools of water lie sunk into the
    // floors, some left dry; spa rooms use stone, concrete and plaster instead.
    internal static class PoolroomsLayouts
    {
        public const bool Enabled = true;

        public const string Id = "PR";

        // Standard, dry and deep pool depths.
        public const float PoolDepth = 0.7f;
        /// <summary>
        /// These depths are also reused as plain numbers. DryDepth damps every Tinted light, and
        /// PoolDepth sets the spa light intensity, several room weights and PipeRoom's red tint.
        /// Changing a depth changes those too.
        /// </summary>
        public const float DryDepth = 0.75f;
        public const float DeepDepth = 3f;

        // Walls read truer when short; tall shell rooms stay the spaciously high ones.
        private const float MidHeight = 5.4f;
        /// <summary>
        /// MidHeight also sets the length of TileCorner's dry slot.
        /// </summary>
        private const float TallHeight = 6.4f;

        // Alcove wall: distance from the north wall and the window's sill and head heights.
        public const float AlcoveDepth = 1.8f;
        /// <summary>
        /// AlcoveDepth also sets RoundPool's pool depth. The window runs from 1.85 to 3.25 above
        /// the floor, 1.4 tall.
        /// </summary>
        public const float AlcoveSill = 1.85f;
        public const float AlcoveHead = 3.25f;

        // ---- Render biomes (fluorescent, pool-blue water) ----
        public static BiomeDef Biome() => new BiomeDef
        {
            Id = Id, DisplayName = "Poolrooms",
            WallKey = "pr_tile", FloorKey = "pr_tile_floor", CeilingKey = "pr_tile",
            PanelKey = "pr_lens", DeadPanelKey = "pr_lens_dead", TrimKey = "pr_tile", FloorTag = "Tiles",
            CeilingHeight = 4.6f, NoCeilingLights = true,
            WallLightSpacing = 8f,
            Panels = PanelShape.Rect, PanelSpacing = 5.5f, LightEvery = 2, DeadPanelChance = 0.06f,
            // Stark shop-light cast, the faithful fluorescent look without melting the spotlit tiles.
            LightIntensity = 0.4f, LightRange = 10f,
            // Fluorescent cast: warm tiles under cool light.
            LightTint = new Color(0.86f, 1f, 0.93f), PanelEmission = 0.85f,
            Arches = false, ArchChance = 0.2f, NoVoids = true,
            // The reference tile is large: cover twice the floor/ceiling scale.
            FloorUvScale = 2f, CeilingUvScale = 2f,
            // No water or ambient loops; only the air hum plays.
            WaterKey = null, DeepWaterKey = null,
            Ambient = null, AmbientVolume = 0f, AirHum = true, HumVolume = 0.6f,
            FurnitureDensity = 0.10f, FeatureChance = 0f,
            Weight = 1f, CanStart = false,
            // Every room on this floor draws its furniture only from this theme.
            FurnitureThemes = { "poolrooms" }
        };

        /// <summary>
        /// Spa rooms turn ceiling lights back on and use round can panels and a warm tint. Their
        /// intensity is PoolDepth, 0.7.
        /// </summary>
        private static BiomeDef Spa(BiomeDef b) => b.With(x =>
        { x.WallKey = "pr_stone"; x.TrimKey = "pr_stone"; x.FloorKey = "pr_concrete"; x.CeilingKey = "pr_plaster"; x.FloorTag = "Concrete"; x.NoCeilingLights = false;
            // Round can panels (spa only); a few of them are dead.
            x.Panels = PanelShape.Round; x.PanelSize = 0.32f; x.PanelSpacing = 3.4f;
            x.PanelKey = "pr_can"; x.DeadPanelKey = "pr_can_dead"; x.DeadPanelChance = 0.08f;
            // Warm cast for the spa, not the fluorescent kit.
            x.LightTint = new Color(1f, 0.88f, 0.72f); x.LightIntensity = PoolDepth; x.PanelEmission = 1f; });

        /// <summary>
        /// Intensity is damped by DryDepth: the default 0.5 becomes 0.375, and 0.55 becomes about
        /// 0.41.
        /// </summary>
        private static BiomeDef Tinted(BiomeDef b, Color tint, string panel, float intensity = 0.5f) =>
            b.With(x => { x.LightTint = tint; x.LightIntensity = intensity * DryDepth; x.PanelKey = panel; });

        /// <summary>
        /// Fixed values, not relative to the base intensity.
        /// </summary>
        private static BiomeDef Bright(BiomeDef b) => b.With(x =>
        {
            x.LightIntensity = 0.46f; x.LightTint = new Color(0.95f, 1f, 1f); x.WallLightSpacing = 6.5f; x.DeadPanelChance = 0.03f; x.PanelEmission = 0.95f;
        });

        // ---- Specs ----
        public static List<TileSpec> Specs(BiomeDef biome)
        {
            // The repeat pass near the end turns every Allow into DisallowImmediate, so Room's
            // default of Allow never survives for specs added before it. Only Disallow is
            // stricter.
            var list = new List<TileSpec>();
            Color orange = new Color(1f, 0.56f, 0.3f);
            Color green = new Color(0.6f, 1f, 0.62f);

            // ---------- Corridors (the turns of the maze) ----------
            var hall = Room("TileHall", 4f, 16f, TileRole.Main, PoolDepth).Tag("hall");
            hall.Doors.AddRange(new[] { S(0f), N(0f) });
            list.Add(hall);
            var hallOrange = Room("TileHallOrange", 4f, 20f, TileRole.Main, 0.3f).Tag("hall");
            hallOrange.Look = Tinted(biome, orange, "pr_lens_orange", 0.55f);
            hallOrange.Doors.AddRange(new[] { S(0f), N(0f) });
            list.Add(hallOrange);
            var corner = Room("TileCorner", 8f, 8f, TileRole.Main, 0.5f).Tag("hall", "small");
            corner.Doors.AddRange(new[] { S(0f), E(0f) });
            // A thin dry slot runs along the west wall.
            corner.Holes.Add(new FloorHole(-3.25f, 0.6f, 0.3f, MidHeight, 0.33f));
            list.Add(corner);
            var junction = Room("TileJunction", 8f, 8f, TileRole.Main, 0.5f).Tag("hall", "small");
            junction.Doors.AddRange(new[] { S(0f), N(0f), E(0f), W(0f) });
            list.Add(junction);
            // Spa corridor with a side exit and an air vent to crawl through.
            var spaHall = Room("SpaCorridor", 6f, 18f, TileRole.Main, 0.3f).Tag("hall", "spa", "soffit");
            // Tagged "hall", so the height pass skips it despite the spa look.
            spaHall.Look = Spa(biome);
            spaHall.Doors.AddRange(new[] { S(0f), N(0f), E(4f) });
            spaHall.Vents.Add(W(-5f));
            list.Add(spaHall);

            // ---------- Big pool rooms ----------
            var poolHall = Room("PoolHall", 12f, 18f, TileRole.Main | TileRole.Goal, 1f, minScrap: 3, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "pool", "spout", "poollight");
            poolHall.Look = PoolroomsTextures.TiledIn(biome, "vanilla_pool_room");
            poolHall.Doors.AddRange(new[] { S(-3f), N(3f), W(-5f), E(5f) });
            poolHall.Holes.Add(new FloorHole(0.5f, 0f, 6f, 10f, PoolDepth));
            // Blocks are centre x, centre z, size x, size z. This pillar stands inside the pool,
            // whose hole spans x -2.5 to 3.5 and z -5 to 5.
            poolHall.Blocks.Add(new Vector4(1.5f, 1.5f, 0.6f, 0.6f));
            poolHall.FireExits.Add(W(5f));
            poolHall.Vents.Add(E(-6f));
            list.Add(poolHall);
            // Cooler-lit pool room with two pillars.
            var pillarPool = Room("PillarPool", 16f, 16f, TileRole.Main | TileRole.Goal, 0.8f, minScrap: 3, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "pool", "spout");
            pillarPool.Look = Tinted(biome, new Color(0.85f, 0.95f, 1f), "pr_lens", 0.45f);
            pillarPool.Doors.AddRange(new[] { S(-4f), N(4f), E(0f), W(-3f) });
            pillarPool.Holes.Add(new FloorHole(0f, 0f, 9f, 9f, PoolDepth));
            // Both pillars stand inside the 9 by 9 pool, which spans ±4.5 on each axis.
            pillarPool.Blocks.Add(new Vector4(-2f, -2f, 0.6f, 0.6f));
            pillarPool.Blocks.Add(new Vector4(2f, 2f, 0.6f, 0.6f));
            pillarPool.FireExits.Add(S(4f));
            pillarPool.Vents.Add(W(4f));
            list.Add(pillarPool);
            var deepPool = Room("DeepPool", 14f, 18f, TileRole.Main, 0.9f, minScrap: 2, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "pool", "spout");
            deepPool.Doors.AddRange(new[] { S(4f), N(-4f), W(-5f), E(3f) });
            deepPool.Holes.Add(new FloorHole(0f, 1f, 8f, 12f, DeepDepth));
            deepPool.Vents.Add(E(-5f));
            list.Add(deepPool);
            // The empty pool: one dry basin, a skylight overhead, utility pipes on the floors.
            var emptyPool = Room("EmptyPool", 14f, 14f, TileRole.Main, 1f, minScrap: 2).Tag("drypool", "pipes", "skylight");
            emptyPool.Doors.AddRange(new[] { S(-2f), N(2f), W(-3f) });
            emptyPool.Holes.Add(new FloorHole(1f, 0f, 7f, 7f, DryDepth) { Dry = true });
            emptyPool.Vents.Add(E(-4f));
            list.Add(emptyPool);
            // Spa hall with a dry basin and a diving platform.
            var spaHallBig = Room("SpaHall", 16f, 20f, TileRole.Main | TileRole.Goal, PoolDepth, minScrap: 3, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "spa", "diving");
            spaHallBig.Look = Spa(biome);
            spaHallBig.Doors.AddRange(new[] { S(-3f), W(-2f), E(1f), N(3.5f) });
            // This dry basin is 0.6 deep, not DryDepth.
            spaHallBig.Holes.Add(new FloorHole(-1.5f, 1.5f, 4.4f, 8f, 0.6f) { Dry = true });
            // A platform takes corners (x0, z0) and (x1, z1), then height. This one stops 0.1
            // short of the east and south walls of the 16 by 20 room.
            spaHallBig.Platforms.Add(new Platform(1.9f, -9.9f, 7.9f, -5.3f, 0.45f));
            spaHallBig.FireExits.Add(W(6f));
            spaHallBig.Vents.Add(W(-6f));
            list.Add(spaHallBig);
            // Stone lounge with tables.
            var spaLounge = Room("SpaLounge", 12f, 14f, TileRole.Main, 0.6f, minScrap: 2).Tag("spa", "tables");
            spaLounge.Look = Spa(biome);
            spaLounge.Doors.AddRange(new[] { S(0f), E(2f), W(-2f) });
            spaLounge.Vents.Add(N(-3f));
            list.Add(spaLounge);

            // Alcove room: the north end is walled off by a panorama window.
            var alcove = Room("AlcoveRoom", 12f, 14f, TileRole.Main, 1.1f, minScrap: 2).Tag("alcove");
            // The window spans x -3.8 to 5.2. AddAlcove turns this into a centre along the wall.
            AddAlcove(alcove, -3.8f, 5.2f);
            alcove.Doors.AddRange(new[] { S(0f), E(-2f), W(-2f) });
            alcove.Vents.Add(E(3f));
            list.Add(alcove);

            // Tier room: a raised platform in front of the alcove wall and its window.
            var tierRoom = Room("TierRoom", 14f, 16f, TileRole.Main, 1f, minScrap: 2).Tag("alcove", "tier", "fixeddoors");
            tierRoom.Look = Bright(biome);
            AddAlcove(tierRoom, -5f, 3f);
            // Spans the full 14 m width and stops at z 5.55, 0.65 short of the alcove wall at z
            // 6.2.
            tierRoom.Platforms.Add(new Platform(-7f, 0.5f, 7f, 5.55f, 0.9f));
            tierRoom.Doors.AddRange(new[] { S(-3f), S(3f), E(-4f) });
            tierRoom.FireExits.Add(W(-4f));
            list.Add(tierRoom);

            // Bath room in salmon tile.
            var bathRoom = Room("BathRoom", 10f, 12f, TileRole.Main, 0.9f, minScrap: 2).Tag("bath", "slats");
            bathRoom.Doors.AddRange(new[] { S(0f), E(2f) });
            bathRoom.Look = PoolroomsTextures.TiledIn(biome, "pr_tile_salmon");
            bathRoom.Vents.Add(W(-3f));
            list.Add(bathRoom);

            // Green-lit utility room: a dry slot along the floor instead of a hole.
            var pipeRoom = Room("PipeRoom", 8f, 12f, TileRole.Main, 0.8f, minScrap: 1).Tag("pipes", "small");
            // The red channel is PoolDepth, 0.7.
            pipeRoom.Look = Tinted(biome, new Color(PoolDepth, 0.92f, 0.95f), "pr_lens", 0.45f);
            // This dry slot is centred 0.75 in from the east wall and leaves 1.2 at each end: 9.6
            // of 12.
            pipeRoom.Holes.Add(new FloorHole(3.25f, 0f, 0.3f, 9.6f, 0.33f));
            pipeRoom.Doors.AddRange(new[] { S(0f), N(0f) });
            list.Add(pipeRoom);
            var plantRoom = Room("PlantRoom", 10f, 10f, TileRole.Main, 0.8f).Tag("plants");
            // Plants on mint tile under green lighting, with a dry slot along the north side.
            plantRoom.Look = PoolroomsTextures.TiledIn(Tinted(biome, green, "pr_lens_green", 0.5f), "pr_tile_mint");
            // Centred 0.75 from the north wall (5 - 4.25), and 7.6 of the 10 m width leaves 1.2 at
            // each end.
            plantRoom.Holes.Add(new FloorHole(0f, 4.25f, 7.6f, 0.3f, 0.33f));
            plantRoom.Doors.AddRange(new[] { S(0f), W(0f) });
            list.Add(plantRoom);

            // ---------- Smaller and varied rooms ----------
            var lPool = Room("LPool", 16f, 16f, TileRole.Main, 0.9f, minScrap: 2).Tag("large", "pool", "poolL");
            lPool.Doors.AddRange(new[] { S(-5f), N(-4f), E(4f), W(-3f) });
            lPool.Holes.Add(new FloorHole(0f, 0f, 10f, 10f, 1.4f));
            lPool.Vents.Add(W(4f));
            list.Add(lPool);
            var roundPool = Room("RoundPool", 14f, 14f, TileRole.Main, 0.9f, minScrap: 2).Tag("pool", "poolRound", "poollight");
            roundPool.Look = PoolroomsTextures.TiledIn(biome, "vanilla_pool_room");
            roundPool.Doors.AddRange(new[] { S(0f), N(3f), E(-3f), W(2f) });
            // The depth is AlcoveDepth, 1.8.
            roundPool.Holes.Add(new FloorHole(0f, 0f, 9f, 9f, AlcoveDepth));
            roundPool.Vents.Add(E(4f));
            list.Add(roundPool);
            // Two pools at different depths: a shallow front one and a deeper back one.
            var twinPools = Room("TwinPools", 16f, 20f, TileRole.Main | TileRole.Goal, 0.8f, minScrap: 3, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "pool");
            twinPools.Doors.AddRange(new[] { S(4f), N(-4f), W(3f), E(-4f) });
            twinPools.Holes.Add(new FloorHole(-3.5f, -4.5f, 6f, 7f, PoolDepth));
            // The back pool is 2.4 deep and spans x 0.5 to 6.5 and z 1 to 8. The pillar at 4.5,
            // 5.5 stands inside it.
            twinPools.Holes.Add(new FloorHole(3.5f, 4.5f, 6f, 7f, 2.4f));
            twinPools.Blocks.Add(new Vector4(4.5f, 5.5f, 0.6f, 0.6f));
            twinPools.FireExits.Add(W(-6f));
            list.Add(twinPools);
            // Long lap pool with a lifeguard chair.
            var lapPool = Room("LapPool", 12f, 24f, TileRole.Main, 0.8f, minScrap: 2).Tag("pool", "poolShelf", "lifeguard");
            lapPool.Doors.AddRange(new[] { S(3f), N(-3f), E(-6f), W(6f) });
            lapPool.Holes.Add(new FloorHole(0f, 0f, 5f, 18f, 2.8f));
            lapPool.Vents.Add(E(7f));
            list.Add(lapPool);
            // A rounded pool with a lifeguard chair at its end.
            var roundedPool = Room("RoundedPool", 18f, 14f, TileRole.Main, 0.8f, minScrap: 2).Tag("large", "pool", "poolRounded", "lifeguard");
            roundedPool.Doors.AddRange(new[] { S(6f), N(-6f), W(-2f), E(3f) });
            roundedPool.Holes.Add(new FloorHole(0f, 0.5f, 12f, 7f, 1.1f));
            roundedPool.Vents.Add(W(4f));
            list.Add(roundedPool);

            // Shower room: a row of thin dividers along the north wall.
            var showerRoom = Room("ShowerHall", 12f, 14f, TileRole.Main, 0.8f, minScrap: 2).Tag("showers", "fixeddoors");
            foreach (float px in new[] { -3.6f, -1.2f, 1.2f, 3.6f })
                showerRoom.InteriorWalls.Add(new InteriorWall(px, 7f, px, 4.8f) { Height = 2.3f, Thickness = 0.12f });
            showerRoom.Doors.AddRange(new[] { S(0f), E(-3f), W(-3f) });
            showerRoom.Look = PoolroomsTextures.TiledIn(biome, "pr_tile_wide");
            list.Add(showerRoom);

            // Locker room in blue tile.
            var lockerRoom = Room("LockerRoom", 12f, 12f, TileRole.Main, 0.8f, minScrap: 2).Tag("lockers");
            lockerRoom.Doors.AddRange(new[] { S(-3f), N(3f), E(0f) });
            lockerRoom.Look = PoolroomsTextures.TiledIn(biome, "pr_tile_blue");
            list.Add(lockerRoom);

            // The bleacher room.
            var bleachers = Room("Bleachers", 14f, 16f, TileRole.Main, PoolDepth, minScrap: 2).Tag("bleachers", "fixeddoors");
            bleachers.Doors.AddRange(new[] { S(0f), E(-5f), W(-5f) });
            list.Add(bleachers);

            // A moat of shallow pools around a central dry spine.
            var moatRoom = Room("MoatRoom", 16f, 16f, TileRole.Main, PoolDepth, minScrap: 2, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("pool", "moat", "fixeddoors");
            // The four holes close into a ring. Both strips span x -5.5 to 6. The side pools run z
            // -2 to 3, exactly between the south strip's edge at -2 and the north strip's at 3.
            // The dry centre is x -2.5 to 3.5.
            moatRoom.Holes.Add(new FloorHole(0.25f, 4.25f, 11.5f, 2.5f, PoolDepth));
            moatRoom.Holes.Add(new FloorHole(0.25f, -3.5f, 11.5f, 3f, PoolDepth));
            moatRoom.Holes.Add(new FloorHole(-4f, 0.5f, 3f, 5f, PoolDepth));
            moatRoom.Holes.Add(new FloorHole(4.75f, 0.5f, 2.5f, 5f, PoolDepth));
            moatRoom.Doors.AddRange(new[] { S(-3f), N(4f), E(-5.5f), W(5.5f) });
            list.Add(moatRoom);

            // Colonnade: a 3×3 field of square pillars.
            var colonnade = Room("Colonnade", 16f, 16f, TileRole.Main, 0.8f, minScrap: 2).Tag("colonnade");
            // Pillars are 4.5 apart, so door offsets of ±2.2 fall about midway between pillar
            // lines.
            foreach (float px in new[] { -4.5f, 0f, 4.5f })
                foreach (float pz in new[] { -4.5f, 0f, 4.5f })
                    colonnade.Blocks.Add(new Vector4(px, pz, 0.8f, 0.8f));
            colonnade.Doors.AddRange(new[] { S(-2.2f), N(2.2f), E(-2.2f), W(2.2f) });
            list.Add(colonnade);

            // Statue room.
            var statueRoom = Room("StatueRoom", 14f, 14f, TileRole.Main, PoolDepth, minScrap: 2, repeat: DunGen.TileRepeatMode.Disallow).Tag("statue");
            // StatueRoom alone uses Disallow.
            statueRoom.Doors.AddRange(new[] { S(0f), N(0f), E(-3f), W(3f) });
            statueRoom.Vents.Add(E(4f));
            list.Add(statueRoom);

            // Mural Pool: a pool in blue tile with murals.
            var murals = Room("MuralPool", 18f, 16f, TileRole.Main, 0.6f, minScrap: 2, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "pool", "mural", "poollight");
            murals.Look = PoolroomsTextures.TiledIn(biome, "pr_tile_blue");
            murals.Doors.AddRange(new[] { S(-4f), S(4f), E(-4.5f), W(-4.5f) });
            murals.Holes.Add(new FloorHole(0f, 2.6f, 12f, 5.6f, 1.4f));
            murals.Vents.Add(W(3f));
            list.Add(murals);

            // The Sunroom: a brightly lit pool room.
            var sunroom = Room("SunPool", 18f, 20f, TileRole.Main, 0.6f, minScrap: 2, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "pool", "sunroom");
            sunroom.Look = Bright(biome);
            sunroom.Doors.AddRange(new[] { S(4.5f), N(4.5f), E(6.5f) });
            sunroom.Holes.Add(new FloorHole(-4.3f, 0f, 6.2f, 16.4f, 2.6f));
            sunroom.Vents.Add(N(1.5f));
            list.Add(sunroom);

            // The Vault: a long room with a narrow pool down its length.
            var vaultPool = Room("VaultPool", 12f, 22f, TileRole.Main, 0.6f, minScrap: 2, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("large", "pool", "vault", "poollight");
            vaultPool.Look = PoolroomsTextures.TiledIn(biome, "pr_tile_wide");
            vaultPool.Doors.AddRange(new[] { S(0f), N(0f), E(-6f), W(6f) });
            vaultPool.Holes.Add(new FloorHole(0f, 0f, 6f, 16f, 1.6f));
            vaultPool.Vents.Add(E(5f));
            list.Add(vaultPool);

            // Skylight hall in salmon tile.
            var skylightHall = Room("SkylightHall", 8f, 18f, TileRole.Main, 0.6f, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("skylight");
            skylightHall.Look = PoolroomsTextures.TiledIn(biome, "pr_tile_salmon");
            skylightHall.Doors.AddRange(new[] { S(0f), N(0f), E(3f) });
            // Dry slot along the west wall.
            skylightHall.Holes.Add(new FloorHole(-3.25f, 0f, 0.3f, 15.6f, 0.33f));
            list.Add(skylightHall);
            var slatRoom = Room("SlatRoom", 12f, 12f, TileRole.Main, 0.6f, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("slats");
            // Compact drain room in mint tile with dry runs along the north and east walls.
            slatRoom.Look = PoolroomsTextures.TiledIn(biome, "pr_tile_mint");
            slatRoom.Doors.AddRange(new[] { S(0f), W(0f) });
            slatRoom.Holes.Add(new FloorHole(0f, 5.25f, 9.6f, 0.3f, 0.33f)); // drain run along the north wall
            slatRoom.Holes.Add(new FloorHole(5.25f, 0f, 0.3f, 9.6f, 0.33f)); // drain run along the east wall
            list.Add(slatRoom);

            // ---------- Split-level rooms ----------
            // Upper doors on the main floor, lower doors at the dropped level.
            var spiralPool = Room("SpiralPool", 16f, 18f, TileRole.Main, 0.8f, minScrap: 2, hazards: false, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("prspiral", "large");
            // Overrides the branch weight Room copied from the main weight, so this room turns up
            // less on branches (0.3 against 0.8).
            spiralPool.BranchWeight = 0.3f;
            // The height pass skips rooms with Drop above 0, so split-level rooms keep only the
            // Height set here.
            spiralPool.Drop = 4.62f;
            spiralPool.Sunk = 1f;
            spiralPool.Doors.AddRange(new[] { N(2f), W(4f) });
            // Lower doors open at the dropped level, so this room connects at two heights.
            spiralPool.LowerDoors.AddRange(new[] { S(0f), E(-6.8f) });
            list.Add(spiralPool);
            var floodedStairs = Room("FloodedStairHall", 18f, 22f, TileRole.Main, 0.8f, minScrap: 3, hazards: false, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("prflooded", "large", "tall");
            floodedStairs.BranchWeight = 0.3f;
            floodedStairs.Drop = 4.62f;
            floodedStairs.Sunk = 1f;
            // Tagged "tall", but this room keeps this height because the height pass skips it.
            floodedStairs.Height = 4.58f;
            floodedStairs.Doors.AddRange(new[] { N(-2f), W(8.3f) });
            floodedStairs.LowerDoors.AddRange(new[] { S(-3f), W(-8.6f), E(-8.6f) });
            list.Add(floodedStairs);

            // ---------- Dead ends ----------
            var tileNook = Room("TileNook", 6f, 6f, TileRole.Cap, 1f, minScrap: 2, hazards: false).Tag("small", "plants");
            tileNook.Doors.Add(S(0f));
            tileNook.Holes.Add(new FloorHole(0f, 2.25f, 3.6f, 0.3f, 0.33f));
            list.Add(tileNook);
            var orangeEnd = Room("OrangeEnd", 4f, 10f, TileRole.Cap, 1f, minScrap: 2, hazards: false).Tag("hall", "pipes");
            orangeEnd.Look = Tinted(biome, orange, "pr_lens_orange", 0.6f);
            orangeEnd.Doors.Add(S(0f));
            list.Add(orangeEnd);
            var shelfEnd = Room("ShelfEnd", 8f, 8f, TileRole.Cap, 1f, minScrap: 2).Tag("alcove", "small");
            shelfEnd.Look = Bright(biome);
            AddAlcove(shelfEnd, -3.1f, 1.9f);
            shelfEnd.Doors.Add(S(0f));
            list.Add(shelfEnd);

            // No room may repeat right next to itself.
            foreach (TileSpec spec in list)
                if (spec.Repeat == DunGen.TileRepeatMode.Allow)
                    spec.Repeat = DunGen.TileRepeatMode.DisallowImmediate;

            // Room heights: the big pool rooms are tall, the rest mid height; corridors,
            // dead ends and split-level rooms keep their own.
            foreach (TileSpec spec in list)
            {
                // Halls, dead ends and split-level rooms keep whatever Height they already have.
                if (spec.Tags.Contains("hall") || (spec.Role & TileRole.Cap) != 0 || spec.Drop > 0f)
                    continue;
                // Matched by name, so renaming one of these rooms drops it to mid height and loses
                // its "tall" tag.
                bool tall = spec.Name == "PoolHall" || spec.Name == "PillarPool" || spec.Name == "DeepPool" || spec.Name == "SpaHall"
                    || spec.Name == "TierRoom" || spec.Name == "LPool" || spec.Name == "TwinPools" || spec.Name == "LapPool"
                    || spec.Name == "RoundedPool" || spec.Name == "Colonnade" || spec.Name == "StatueRoom" || spec.Name == "MuralPool"
                    || spec.Name == "SunPool" || spec.Name == "VaultPool";
                // Must come before the skylight pass, which adds 0.7 to this value: EmptyPool and
                // SkylightHall end at 5.4 + 0.7 = 6.1. A room with no height would fall back to
                // CeilingHeight, 4.6 + 0.7 = 5.3.
                spec.Height = tall ? TallHeight : MidHeight;
                if (tall)
                    spec.Tags.Add("tall");
            }

            // Skylight rooms are raised a little above their usual height.
            foreach (TileSpec spec in list)
                if (spec.Tags.Contains("skylight"))
                    spec.Height = (spec.Height > 0f ? spec.Height : biome.CeilingHeight) + 0.7f;

            // Authored entrance room into the pools.
            var poolEntrance = Room("PoolEntrance", 6f, 7f, TileRole.Main, 0.35f, hazards: false, repeat: DunGen.TileRepeatMode.DisallowImmediate).Tag("poolentrance", "authored", "small");
            // Added after the repeat, height and skylight passes, so its own height of 4 and
            // repeat mode are not overwritten. Tagged "small" and not a hall, it would otherwise
            // get MidHeight.
            poolEntrance.BranchWeight = 0.15f;
            poolEntrance.Height = 4f;
            poolEntrance.Look = biome.With(x =>
            {
                x.Arches = false; x.DeadPanelChance = 0f; x.LightTint = new Color(0.66f, 1f, 0.7f); x.LightIntensity = 0.45f;
            });
            poolEntrance.Doors.AddRange(new[] { S(0f), N(0f) });
            list.Add(poolEntrance);
            return list;
        }

        /// Full-width wall across the north end with a flat panorama window between x0 and x1.
        private static void AddAlcove(TileSpec s, float x0, float x1)
        {
            // The wall sits AlcoveDepth in from the north wall: for AlcoveRoom, 14 / 2 - 1.8 =
            // 5.2.
            float zw = s.D / 2f - AlcoveDepth;
            var wall = new InteriorWall(-s.W / 2f, zw, s.W / 2f, zw);
            // The centre is measured from the wall's west end, hence + W / 2. For AlcoveRoom, x
            // -3.8 to 5.2 gives centre 0.7 + 6 = 6.7 and width 9.
            wall.Openings.Add(new WallOpening { Kind = OpeningKind.Window, Center = (x0 + x1) / 2f + s.W / 2f, Width = x1 - x0, Bottom = AlcoveSill, Top = AlcoveHead, Flat = true });
            s.InteriorWalls.Add(wall);
        }

        // ---- Helpers ----
        private static TileSpec Room(string name, float w, float d, TileRole role, float weight, int minScrap = 1, bool hazards = true, DunGen.TileRepeatMode repeat = DunGen.TileRepeatMode.Allow) =>
            new TileSpec { Name = name, W = w, D = d, Role = role, MainWeight = weight, BranchWeight = weight, MinScrap = minScrap, Hazards = hazards, Repeat = repeat };
        private static Slot N(float o) => new Slot(Side.North, o);
        private static Slot S(float o) => new Slot(Side.South, o);
        private static Slot E(float o) => new Slot(Side.East, o);
        private static Slot W(float o) => new Slot(Side.West, o);
    }
}
