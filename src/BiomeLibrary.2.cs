/*
 * Holds the catalogue of biome definitions that tile building draws from. Each BiomeDef is a flat
 * bag of look, lighting, audio and furniture settings. The catalogue is built once, lazily, on
 * first access to All. Find scans it by Id. BiomeDef.With derives a variant from an existing
 * definition without editing the shared original.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // ---- The library. Every entry here is a different level wearing a different skin. ---------------

    internal static class BiomeLibrary
    {
        private static List<BiomeDef> all;
        /// <summary>
        /// The first read runs Create and caches the list, so every later call returns the same
        /// instances. Edits made to a BiomeDef obtained here are seen by every later caller.
        /// </summary>
        public static IReadOnlyList<BiomeDef> All => all ?? (all = Create());

        /// <summary>Looks up a biome definition by its id; null when there is none.</summary>
        public static BiomeDef Find(string id)
        {
            // This is a linear scan using ordinal string equality, and the first match in list
            // order wins. If two entries share an Id, the earlier one shadows the later. An
            // unmatched id returns null.
            foreach (var b in All) if (b.Id == id) return b;
            return null;
        }

        /// <summary>
        /// This runs only through All's lazy initialiser. Each call builds brand-new definitions
        /// and ambient lambdas.
        /// </summary>
        private static List<BiomeDef> Create()
        {
            // The original. Everything else below is a variation on this.
            var l0 = new BiomeDef
            {
                Id = "L0", DisplayName = "Level 0",
                WallKey = "l0_wallpaper", FloorKey = "l0_carpet", CeilingKey = "l0_ceiling",
                PanelKey = "l0_panel", DeadPanelKey = "l0_panel_dead", TrimKey = "l0_trim",
                FloorTag = "Carpet",
                CeilingHeight = 4.2f,
                Panels = PanelShape.Rect, PanelSize = 1.1f, Arches = true, ArchChance = 0.06f, CeilingTile = 0.81f, FloorUvScale = 6f,
                Pilasters = true, PanelSpacing = 4.86f, LightEvery = 2, DeadPanelChance = 0.04f,
                LightIntensity = .7f, LightRange = 11f, LightTint = new Color(0.97f, 0.985f, 1.0f), PanelEmission = 0.55f,
                Ambient = () => AmbientFactory.Get("L0"), AmbientVolume = 0.25f, HumVolume = 1.0f,
                FurnitureDensity = 0.18f, FeatureChance = 0.15f, Weight = 3.0f,
                CanStart = true,
            };
            // FurnitureThemes is a readonly field with its own initialiser, so it already exists
            // here and is filled after construction rather than in the object initialiser.
            l0.FurnitureThemes.Add("empty");
            l0.FurnitureThemes.Add("blocks");

            // This is the L0 look with Arches off and DeadPanelChance raised from 0.04 to 0.55. It
            // also has dimmer, shorter-range, warmer light: 0.5 intensity and 9 m range against
            // 0.7 and 11 m.
            var darkLevel = new BiomeDef
            {
                Id = "L0D", DisplayName = "Level 0 (Lights Out)",
                WallKey = "dark_wallpaper", FloorKey = "dark_carpet", CeilingKey = "dark_ceiling",
                PanelKey = "dark_panel", DeadPanelKey = "dark_panel_dead", TrimKey = "dark_trim",
                FloorTag = "Carpet",
                CeilingHeight = 4.2f,
                Panels = PanelShape.Rect, PanelSize = 1.1f, Arches = false, CeilingTile = 0.81f, FloorUvScale = 6f,
                NoVoids = true, SpeakerChance = 0.06f, FixedTrack = "Still Life Pt. 2", CrtTvChance = 0.025f,
                Pilasters = true, PanelSpacing = 4.86f, LightEvery = 2, DeadPanelChance = 0.55f,
                // Emergency yellow.
                LightTint = new Color(1f, 0.95f, 0.86f), LightIntensity = 0.5f, LightRange = 9f,
                PanelEmission = 0.35f,
                Ambient = () => AmbientFactory.Get("L0D"), AmbientVolume = 0.35f,
                HumVolume = 0.6f, HumPitch = 0.92f,
                FurnitureDensity = 0.25f, FeatureChance = 0.2f, Weight = 1.2f,
                CanStart = false,
            };
            darkLevel.FurnitureThemes.Add("debris");
            darkLevel.FurnitureThemes.Add("lounge");

            // Panels, PanelSize, Arches and FloorUvScale are left unset here, so they keep
            // BiomeDef's defaults: shape default, 0.6, false and 2.
            var offices = new BiomeDef
            {
                Id = "OFF", DisplayName = "Abandoned Offices",
                WallKey = "off_wall", FloorKey = "off_carpettile", CeilingKey = "off_ceiling",
                PanelKey = "off_panel", DeadPanelKey = "off_panel_dead", TrimKey = "off_trim",
                FloorTag = "Carpet",
                CeilingHeight = 4.6f, PanelSpacing = 5.6f, CeilingTile = 0.81f,
                Pilasters = true, LightEvery = 2, DeadPanelChance = 0.25f,
                LightIntensity = .55f, LightRange = 11f, LightTint = new Color(0.96f, 0.98f, 1.0f),
                PanelEmission = 0.5f,
                Ambient = () => AmbientFactory.Get("OFF"), AmbientVolume = 0.22f,
                HumVolume = 1.15f, HumPitch = 1.08f,
                FurnitureDensity = 0.38f, FeatureChance = 0.2f, Weight = 1.2f,
                CanStart = false,
            };
            offices.FurnitureThemes.Add("office");
            offices.FurnitureThemes.Add("lounge");

            var concrete = new BiomeDef
            {
                Id = "CON", DisplayName = "Concrete Maintenance",
                WallKey = "con_wall", FloorKey = "con_floor", CeilingKey = "con_ceiling",
                PanelKey = "con_panel", DeadPanelKey = "con_panel_dead", TrimKey = "con_trim",
                FloorTag = "Concrete",
                CeilingHeight = 4.6f, PanelSpacing = 5f, LightEvery = 3, DeadPanelChance = 0.25f,
                LightTint = new Color(0.82f, 1.0f, 0.72f), PanelEmission = 0.85f,
                Ambient = () => AmbientFactory.Get("CON"), AmbientVolume = 0.30f,
                HumVolume = 0.8f,
                FurnitureDensity = 0.6f, FeatureChance = 0.25f, Weight = 1.0f,
                CanStart = false,
            };
            concrete.FurnitureThemes.Add("storage");
            concrete.FurnitureThemes.Add("debris");
            concrete.FurnitureThemes.Add("lab");

            var tiles = new BiomeDef
            {
                Id = "TIL", DisplayName = "Tiled Institutional Wing",
                WallKey = "til_wall", FloorKey = "til_floor", CeilingKey = "til_ceiling",
                PanelKey = "til_panel", DeadPanelKey = "til_panel_dead", TrimKey = "til_trim",
                FloorTag = "Tiles",
                CeilingHeight = 4.8f, PanelSpacing = 3.5f, LightEvery = 2, DeadPanelChance = 0.1f,
                LightTint = new Color(0.90f, 0.95f, 1.0f), PanelEmission = 1.05f,
                Ambient = () => AmbientFactory.Get("TIL"), AmbientVolume = 0.2f,
                HumVolume = 1.0f,
                FurnitureDensity = 0.3f, FeatureChance = 0.12f, Weight = 1.0f,
                CanStart = false,
            };
            tiles.FurnitureThemes.Add("lab");
            tiles.FurnitureThemes.Add("storage");

            var house = new BiomeDef
            {
                Id = "HOME", DisplayName = "Liminal Home",
                FixedTrack = "OldHome",

                WallKey = "home_wall", FloorKey = "home_carpet", CeilingKey = "home_ceiling",
                PanelKey = "home_can", DeadPanelKey = "home_can_dead", TrimKey = "home_trim",
                FloorTag = "Carpet",
                CeilingHeight = 4.6f, Arches = true, ArchChance = 0.18f, Pillars = PillarStyle.Pole,
                NoVoids = true,
                Panels = PanelShape.Round, PanelSize = 0.42f, PanelSpacing = 3.6f, LightEvery = 2, DeadPanelChance = 0.3f,

                LightIntensity = 0.6f, LightRange = 9f, LightTint = new Color(1f, 0.93f, 0.82f),
                PanelEmission = 0.6f,
                Ambient = () => AmbientFactory.Get("HOME"), AmbientVolume = 0.2f,
                HumVolume = 0.55f, AirHum = true,

                FurnitureDensity = 0.3f, FeatureChance = 0.5f, Weight = 1.2f,
                CanStart = false,
            };
            // The list holds six entries and three of them are "home". A uniform draw such as
            // TileBuildContext.Pick over this list lands on "home" 3 times in 6.
            house.FurnitureThemes.AddRange(new[] { "home", "home", "home", "play", "gym", "workshop" });

            // The Poolrooms.
            var pool = new BiomeDef
            {
                Id = "POOL", DisplayName = "Poolrooms",
                WallKey = "pool_tile", FloorKey = "pool_floor", CeilingKey = "pool_ceiling",
                PanelKey = "pool_panel", DeadPanelKey = "pool_panel_dead", TrimKey = "pool_trim",
                FloorTag = "Concrete",
                CeilingHeight = 4.5f, Panels = PanelShape.Square, PanelSize = 1f,
                PanelSpacing = 4.5f, LightEvery = 2, DeadPanelChance = 0.03f,
                LightIntensity = 0.7f, LightRange = 11f, LightTint = new Color(0.9f, 0.97f, 1.0f),
                PanelEmission = 0.7f,
                // Arches where two pools meet.
                Arches = true, ArchChance = 0.5f, NoVoids = true, FloorUvScale = 2f,
                WaterKey = "pool_water", DeepWaterKey = "pool_deep",
                // Almost silent in places; speakers are rare here.
                SpeakerChance = 0.02f,
                Ambient = null, AmbientVolume = 0f, HumVolume = 0.25f, HumPitch = 1.15f,
                // The water IS the pattern; props would fight it.
                FurnitureDensity = 0.12f, FeatureChance = 0f, Weight = 1.2f, CanStart = false,
            };
            pool.FurnitureThemes.Add("pool");

            // List order matters to Find, which returns the first definition with a matching Id.
            var levels = new List<BiomeDef> { l0, darkLevel, offices, house };
            // The definition returned by PoolroomsLayouts.Biome() is appended last, after the four
            // built above.
            levels.Add(PoolroomsLayouts.Biome());
            return levels;
        }
    }

    /// <summary>
    /// A mutable data holder that is shared by reference from BiomeLibrary. Fields left out of an
    /// initialiser keep the defaults declared here.
    /// </summary>
    internal sealed class BiomeDef
    {
        public string Id;
        public string DisplayName;

        public string WallKey, FloorKey, CeilingKey;
        public string PanelKey, DeadPanelKey, TrimKey;
        /// <summary>
        /// This repeats the default so that a biome which never sets FloorTag still reports
        /// "Carpet".
        /// </summary>
        public string FloorTag = "Carpet";

        // ---- SHELL: how the room looks ------------------------------------------------------------
        public float CeilingHeight = 4.4f;
        public PillarStyle Pillars;        // corner pillars
        public bool Arches;                 // a proportion of the passageways get arched mouths
        /// <summary>
        /// With the default of 1, a biome that turns Arches on without setting ArchChance gets no
        /// thinning from this value.
        /// </summary>
        public float ArchChance = 1f;       // ...but only this often
        public bool Pilasters;              // faint vertical strips on long walls
        public bool NoVoids;
        /// <summary>
        /// CeilingUvScale defaults to 0, while FloorUvScale defaults to 2. L0 overrides
        /// FloorUvScale with 6.
        /// </summary>
        public float CeilingUvScale, FloorUvScale = 2f;
        public float CeilingTile;

        public string FixedTrack;
        public string WaterKey;
        public string DeepWaterKey;

        /// <summary>
        /// The default of -1 lies below any probability. Biomes in this library that set it use
        /// 0.06 or 0.02.
        /// </summary>
        public float SpeakerChance = -1f;

        public float CrtTvChance;

        public bool NoCeilingLights;
        public float WallLightSpacing = 5.5f;

        // ---- THE ARCHITECTURE ----------------------------------------------------------------------
        public PanelShape Panels;
        public float PanelSize = 0.6f;

        public float LightIntensity = 1f;
        /// <summary>
        /// This defaults to 0. Every biome in the returned list that is built in Create sets it
        /// explicitly, to 9 or 11.
        /// </summary>
        public float LightRange;
        /// <summary>
        /// The default is a warm tint. L0 and the offices override it with near-white, slightly
        /// blue values.
        /// </summary>
        public Color LightTint = new Color(1f, 0.97f, 0.88f);
        public float PanelSpacing = 4f, PanelEmission = 1f;
        /// <summary>
        /// This is an integer count. L0 uses 2.
        /// </summary>
        public int LightEvery = 2;

        /// <summary>A minority of the lit bays are dead.</summary>
        public float DeadPanelChance = 0.05f;
        /// <summary>
        /// This is a factory rather than a clip, so AmbientFactory.Get runs only when the delegate
        /// is invoked. A null delegate, as the pool definition uses, means there is nothing to
        /// invoke.
        /// </summary>
        public Func<AudioClip> Ambient;
        public float AmbientVolume = 0.25f, HumVolume = 1f, HumPitch = 1f;
        public bool AirHum;
        public float HumCutoff;

        /// <summary>
        /// The reference is readonly but the list is not. Copies made by With share this same list
        /// with their source, so adding a theme to a copy also adds it to the original.
        /// </summary>
        public readonly List<string> FurnitureThemes = new List<string>();

        public float FurnitureDensity = 0.5f;

        /// <summary>Chance that a legal-sized empty spot becomes a named feature instead of filler.</summary>
        public float FeatureChance = 0.15f;
        /// <summary>
        /// L0 carries 3.0, against 1.2 for the dark, office and home definitions.
        /// </summary>
        public float Weight = 1f;
        /// <summary>
        /// Among the definitions Create builds itself, only l0 sets this true.
        /// </summary>
        public bool CanStart;

        /// <summary>A copy of this biome with one thing changed.</summary>
        public BiomeDef With(Action<BiomeDef> edit)
        {
            // MemberwiseClone is shallow. Value fields such as floats, bools and Color are
            // duplicated, but FurnitureThemes and the Ambient delegate still point at the source's
            // objects.
            var v = (BiomeDef)MemberwiseClone();
            // The edit runs on the copy only, so the cached library entry stays unchanged for
            // fields that are reassigned. A null edit throws here.
            edit(v);
            return v;
        }
    }
}
