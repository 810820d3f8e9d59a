/*
 * Plugin entry point that binds the settings, loads the audio folders, builds the dungeon flow and
 * registers it with LethalLevelLoader so moons can select it. Awake runs its steps in a fixed
 * order. The logger is stored first because BindConfig, LockToDefault and the config cleanup all
 * log through it, and the config must be bound before BuildMatching reads the spawn weights.
 * Settings that shape generation are forced back to their defaults so every player builds the same
 * map, while audio, light and TV settings stay per player. The flow and its matching properties
 * are created at runtime and marked so Unity does not unload them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DunGen;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;

namespace BackroomsLevel0
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("imabatby.lethallevelloader")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "backrooms.level0.interior";
        public const string Name = "The Complex";
        public const string Version = "1.1.0";

        /// <summary>
        /// Null until Awake assigns it from Logger.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<string> CfgLevelTags;
        internal static ConfigEntry<string> CfgPlanetNames;
        internal static ConfigEntry<bool> CfgForceAllMoons;
        internal static ConfigEntry<int> CfgLengthMin;
        internal static ConfigEntry<int> CfgLengthMax;
        internal static ConfigEntry<float> CfgLoopChance;
        internal static ConfigEntry<float> CfgNeighbourOpenings;
        internal static ConfigEntry<float> CfgApparatusChance;
        internal static ConfigEntry<float> CfgHumVolume;
        internal static ConfigEntry<float> CfgPanelBrightness;
        internal static ConfigEntry<float> CfgLightBrightness;
        internal static ConfigEntry<float> CfgAmbientVolume;
        internal static ConfigEntry<float> CfgMusicVolume;
        internal static ConfigEntry<float> CfgSpeakerChance;
        internal static ConfigEntry<int> CfgMusicLoFi;
        internal static ConfigEntry<float> CfgTvPlayRadius;
        internal static ConfigEntry<int> CfgTvMaxPlaying;
        internal static ConfigEntry<float> CfgTvVolume;
        internal static ConfigEntry<float> CfgTvBrightness;
        internal static ConfigEntry<float> CfgTvVideoChance;
        internal static ConfigEntry<float> CfgTvMinSpacing;
        internal static ConfigEntry<float> CfgTvMinSeconds;
        internal static ConfigEntry<float> CfgTvMaxSeconds;
        internal static ConfigEntry<float> CfgTvAudioRange;
        internal static ConfigEntry<int> CfgNullZonesMin;
        internal static ConfigEntry<int> CfgNullZonesMax;
        internal static ConfigEntry<float> CfgMusicGapMin;
        internal static ConfigEntry<float> CfgMusicGapMax;

        /// <summary>
        /// The flow registered with LethalLevelLoader, assigned once in Awake.
        /// </summary>
        internal static ExtendedDungeonFlow ExtendedFlow;

        internal static bool ForceAllMoons => CfgForceAllMoons.Value;

        // LethalLevelLoader owns its config file; left behind, its stale
        // "Backrooms Level 0" section reads like a second config of ours.
        private static void DropOldLllSection()
        {
            // Any failure, including the lookup of the non-public member, is only logged as a
            // warning so that plugin loading continues.
            try
            {
                // Nothing is done when LethalLevelLoader is not loaded or has no instance.
                if (!Chainloader.PluginInfos.TryGetValue("imabatby.lethallevelloader", out var lll) || lll.Instance == null)
                {
                    return;
                }

                var config = lll.Instance.Config;
                // OrphanedEntries is a non-public ConfigFile property, read through Harmony's
                // AccessTools. It holds entries that exist in the file but are not bound by any
                // code, which is where a section that is no longer bound appears.
                var orphans = (Dictionary<ConfigDefinition, string>)
                    HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(config);
                // Keys are gathered first, because removing entries from the dictionary while
                // enumerating its keys would throw.
                var doomed = new List<ConfigDefinition>();
                foreach (var definition in orphans.Keys)
                {
                    // This is a substring match, so any section whose name contains this text is
                    // dropped.
                    if (definition.Section.Contains("Backrooms Level 0"))
                    {
                        doomed.Add(definition);
                    }
                }

                // Returning here avoids rewriting the file when nothing matched.
                if (doomed.Count == 0)
                {
                    return;
                }

                foreach (var definition in doomed)
                {
                    orphans.Remove(definition);
                }

                // Saving writes the file back without the removed entries.
                config.Save();
                Log.LogInfo($"Removed the old 'Backrooms Level 0' section from LethalLevelLoader's config ({doomed.Count} entries).");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not tidy LethalLevelLoader's config: " + ex.Message);
            }
        }

        void Awake()
        {
            Log = Logger;
            BindConfig();
            DropOldLllSection();

            // Patches every Harmony-attributed class in this assembly.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // Each folder is found by name and filtered to its own kind of file.
            MusicLibrary.LoadAsync(MediaLocator.Find("Music", "Music", MediaLocator.IsMusic));
            HumLibrary.LoadAsync(MediaLocator.Find("Sounds (hum)", "Sounds", MediaLocator.IsBuzzOrAir));
            SpeakerRoomAudio.LoadAsync(MediaLocator.Find("Sounds (Speaker Room)", "Sounds", MediaLocator.IsSpeakerRoom));
            ChristmasTreeMusic.LoadAsync(MediaLocator.Find("Sounds (Christmas)", "Sounds", MediaLocator.IsChristmas));

            if (ForceAllMoons)
            {
                Log.LogWarning("ForceAllMoons is enabled: every moon with an interior will generate The Complex.");
            }

            var flow = FlowFactory.Build();

            // The object is created at runtime rather than loaded, so Keep stops Unity's
            // unused-asset cleanup from removing it while no scene references it.
            ExtendedFlow = Keep(ScriptableObject.CreateInstance<ExtendedDungeonFlow>());
            ExtendedFlow.name = "BackroomsLevel0ExtendedDungeonFlow";
            ExtendedFlow.DungeonFlow = flow;
            ExtendedFlow.DungeonName = Name;
            ExtendedFlow.MapTileSize = 1f;
            ExtendedFlow.GenerateAutomaticConfigurationOptions = true;
            ExtendedFlow.IsDynamicOutOfBoundsTriggerEnabled = true;
            ExtendedFlow.IsDynamicDungeonSizeRestrictionEnabled = true;
            // Bounds for the dynamic size restriction enabled on the line above.
            ExtendedFlow.DynamicDungeonSizeMinMax = new Vector2(0.8f, 2.1f);
            ExtendedFlow.DynamicDungeonSizeLerpRate = 1f;

            // Reads CfgLevelTags and CfgPlanetNames, so it depends on BindConfig having already
            // run.
            ExtendedFlow.LevelMatchingProperties = BuildMatching(ExtendedFlow);

            // VanillaBridge.OnBeforeDungeonGenerate is subscribed to this flow's before-generate
            // event.
            ExtendedFlow.DungeonEvents.onBeforeDungeonGenerate.AddListener(VanillaBridge.OnBeforeDungeonGenerate);

            var mod = Keep(ExtendedMod.Create("BackroomsLevel0", "BackroomsLevel0", ExtendedFlow));
            PatchedContent.RegisterExtendedMod(mod);

            Log.LogInfo($"{Name} {Version} registered ({TileFactory.Templates.Count} tile templates, {BiomeLibrary.All.Count} biomes).");
            Log.LogInfo($"[Partitions] {TileFactory.PartitionWalls} switchable half-wall spots in {TileFactory.PartitionRooms} Level 0 / 0D room shapes, plus {TileFactory.L0Fins} Level 0 wall fins (detail pass).");
        }

        private void BindConfig()
        {
            // ParsePairs turns the default into Vanilla with weight 100 and Custom with weight 60.
            CfgLevelTags = Config.Bind("Spawning", "LevelTags", "Vanilla:100,Custom:60",
                "Level content tags the interior can appear on, as Tag:Weight pairs. Vanilla Facility is ~300 on most moons.");
            CfgPlanetNames = Config.Bind("Spawning", "PlanetNames", "",
                "Extra planet-specific weights, as Name:Weight pairs (e.g. Experimentation:200).");
            CfgForceAllMoons = Config.Bind("Spawning", "ForceAllMoons", false,
                "When true (on the host), every moon that has an interior generates The Complex, 100% of the time.");

            CfgLengthMin = Config.Bind("Generation", "MainPathLengthMin", 11,
                "DunGen main path length (min, before the moon's size multiplier).");
            if (CfgLengthMin.Value == 12 || CfgLengthMin.Value == 26) { CfgLengthMin.Value = 11; }   // old defaults
            CfgLengthMax = Config.Bind("Generation", "MainPathLengthMax", 14,
                "DunGen main path length (max, before the moon's size multiplier).");
            if (CfgLengthMax.Value == 18 || CfgLengthMax.Value == 34) { CfgLengthMax.Value = 14; }   // old defaults
            CfgLoopChance = Config.Bind("Generation", "LoopConnectionChance", 0.4f,
                "Chance (0-1) that two adjacent unused doorways get joined, which turns branches into a maze of loops.");
            CfgApparatusChance = Config.Bind("Generation", "ApparatusRoomChance", 0.25f,
                "Chance (0-1) that a map has the apparatus room (A-SYNC outpost); never more than one.");
            CfgNeighbourOpenings = Config.Bind("Generation", "NeighbourOpeningChance", 0.6f,
                "Chance (0-1) that two rooms on the same floor whose walls touch get an opening cut between them (0 disables it).");

            CfgHumVolume = Config.Bind("Atmosphere", "HumVolume", 0.18f,
                "Volume of the fluorescent light hum (0 disables it).");
            CfgPanelBrightness = Config.Bind("Atmosphere", "PanelBrightness", 1f,
                "Multiplier on the ceiling panel glow. The base value is taken from the brightest vanilla light fixture.");
            CfgLightBrightness = Config.Bind("Atmosphere", "LightBrightness", 0.85f,
                "Multiplier on every real ceiling light (on top of each biome's own level). Lower = dimmer fixtures, not fewer.");
            CfgMusicVolume = Config.Bind("Music", "Volume", 0.55f,
                "Volume of the wall speakers playing the tracks in the Music folder (0 disables).");
            CfgSpeakerChance = Config.Bind("Music", "SpeakerChance", 0.15f,
                "Chance (0-1) that an open room has a working white wall speaker each round (double in lights-out Level 0).");
            if (Mathf.Approximately(CfgSpeakerChance.Value, 0.12f) || Mathf.Approximately(CfgSpeakerChance.Value, 0.03f) || Mathf.Approximately(CfgSpeakerChance.Value, 0.05f)) { CfgSpeakerChance.Value = 0.15f; }   // old defaults
            CfgTvPlayRadius = Config.Bind("TV", "PlayRadius", 30f,
                "TVs within this distance of the player loop the video with sound (m).");
            CfgTvMaxPlaying = Config.Bind("TV", "MaxPlaying", 3,
                "Maximum TVs decoding video at the same time (nearest ones win).");
            CfgTvVolume = Config.Bind("TV", "Volume", 0.6f,
                "Volume of the TV video audio.");
            CfgTvBrightness = Config.Bind("TV", "Brightness", 3f,
                "Brightness of the playing video picture.");
            CfgNullZonesMin = Config.Bind("Generation", "NullZonesMin", 1,
                "Fewest null zones (blue-taped walls that take you outside) per round.");
            CfgNullZonesMax = Config.Bind("Generation", "NullZonesMax", 3,
                "Most null zones per round (the count scales with the map: about one per 40 rooms).");
            if (CfgNullZonesMax.Value == 2) { CfgNullZonesMax.Value = 3; }   // old default
            CfgTvVideoChance = Config.Bind("TV", "VideoChance", 0.12f,
                "Chance (0-1) that an ordinary TV is one that plays the video (it still switches on and off).");
            CfgTvMinSpacing = Config.Bind("TV", "VideoMinSpacing", 60f,
                "Video TVs are never closer than this to each other (m).");
            CfgTvMinSeconds = Config.Bind("TV", "OnOffMinSeconds", 60f,
                "Shortest on or off period of a playing TV.");
            CfgTvMaxSeconds = Config.Bind("TV", "OnOffMaxSeconds", 180f,
                "Longest on or off period of a playing TV.");
            CfgTvAudioRange = Config.Bind("TV", "AudioRange", 9f,
                "Distance (m) at which the TV audio fades to silence.");
            CfgMusicLoFi = Config.Bind("Music", "LoFi", 1,
                "Speaker audio degradation: 0 = original quality, 1 = cheap speaker (default), 2 = heavy.");
            CfgMusicGapMin = Config.Bind("Music", "GapMinSeconds", 360f,
                "Minimum silence between songs.");
            CfgMusicGapMax = Config.Bind("Music", "GapMaxSeconds", 1200f,
                "Maximum silence between songs.");
            if (Mathf.Approximately(CfgMusicGapMin.Value, 90f) && Mathf.Approximately(CfgMusicGapMax.Value, 300f)) { CfgMusicGapMin.Value = 360f; CfgMusicGapMax.Value = 1200f; }   // old defaults
            CfgAmbientVolume = Config.Bind("Atmosphere", "AmbientVolume", 0f,
                "Multiplier on each biome's ambient sound bed (drips, HVAC, drones). 0 disables ambience.");

            // Runs after all bindings and value migrations, so each listed entry ends at its
            // default whatever the file held.
            LockToDefault(CfgLengthMin, CfgLengthMax, CfgLoopChance, CfgApparatusChance,
                CfgNeighbourOpenings, CfgNullZonesMin, CfgNullZonesMax, CfgSpeakerChance,
                CfgMusicGapMin, CfgMusicGapMax, CfgTvVideoChance, CfgTvMinSpacing,
                CfgTvMinSeconds, CfgTvMaxSeconds);
        }

        /// <summary>
        /// These entries have to be identical for every player, so any changed value is reset
        /// to its default. The other entries stay free.
        /// </summary>
        private static void LockToDefault(params ConfigEntryBase[] entries)
        {
            foreach (var entry in entries)
            {
                // Boxed values are compared with object.Equals, which requires the same type and
                // the exact value, so a float that differs only slightly still counts as changed.
                if (!Equals(entry.BoxedValue, entry.DefaultValue))
                {
                    Log.LogWarning($"[Config] {entry.Definition.Section}/{entry.Definition.Key} = {entry.BoxedValue} reset to {entry.DefaultValue}: it has to be the same for every player.");
                    entry.BoxedValue = entry.DefaultValue;
                }
            }
        }

        // Keeps the asset from being unloaded as unused.
        internal static T Keep<T>(T obj) where T : UnityEngine.Object
        {
            // Unity's null check also treats destroyed objects as null, so those are returned
            // without being flagged.
            if (obj != null)
            {
                obj.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }

            return obj;
        }

        private static LevelMatchingProperties BuildMatching(ExtendedDungeonFlow edf)
        {
            // The matching object is created at runtime, so it is kept from unloading like the
            // flow.
            var matching = Keep(LevelMatchingProperties.Create(edf));
            matching.levelTags = ParsePairs(CfgLevelTags.Value);
            matching.planetNames = ParsePairs(CfgPlanetNames.Value);
            return matching;
        }

        /// <summary>
        /// Turns comma-separated Name:Weight text into weighted entries. For example,
        /// "Vanilla:100,Custom:60" gives Vanilla with 100 and Custom with 60, while blank pieces
        /// such as the one in "A:5,,B" are skipped.
        /// </summary>
        private static List<StringWithRarity> ParsePairs(string input)
        {
            var result = new List<StringWithRarity>();
            // Empty or blank text gives an empty list, meaning no weights of that kind.
            if (string.IsNullOrWhiteSpace(input))
            {
                return result;
            }

            foreach (var piece in input.Split(','))
            {
                var trimmed = piece.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // The last colon is used, so "Sewer:Deep:40" gives the name "Sewer:Deep" with
                // weight 40.
                var colon = trimmed.LastIndexOf(':');
                // A colon at index 0 counts as no colon, so ":50" becomes the name ":50" with
                // weight 100.
                var name = colon > 0 ? trimmed.Substring(0, colon).Trim() : trimmed;
                // A piece without a colon gets weight 100.
                var weight = 100;
                if (colon > 0)
                {
                    // TryParse sets weight to 0 on failure, so "Vanilla:abc" or a number too large
                    // for an int gives 0, not 100.
                    int.TryParse(trimmed.Substring(colon + 1).Trim(), out weight);
                }

                // Negative weights become 0 and anything above 99999 is capped at 99999.
                result.Add(new StringWithRarity(name, Mathf.Clamp(weight, 0, 99999)));
            }

            return result;
        }
    }
}
