/*
 * Registers the interior with LethalLevelLoader. Awake sets up the logger and binds config, then
 * drops stale LethalLevelLoader config entries and applies Harmony patches. It then starts the
 * background media loaders, each fed a folder from MediaLocator.Find, and builds the dungeon flow.
 * That flow is wrapped in an ExtendedDungeonFlow whose level weights are parsed from config, and
 * registered as an ExtendedMod. The static Cfg entries are read directly by the rest of the code,
 * so BindConfig has to run before any loader or frame reads them. Keep pins every asset built
 * here, and by the loaders, against unused-asset unloading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using DunGen.Adapters;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace BackroomsLevel0
{
    // ---------------------------------------------------------------
    // Plugin entry point
    // ---------------------------------------------------------------
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "backrooms.level0.interior";
        public const string Name = "The Complex";
        public const string Version = "3.0.0";

        /// <summary>
        /// Null until Awake assigns it, which is why Dev guards it with ?. and why Awake assigns it
        /// before BindConfig, whose LockToDefault logs.
        /// </summary>
        internal static ModLog Log;

        // cached config values read by hot paths (changes at runtime still apply)
        internal static ConfigEntry<string> CfgLevelTags, CfgPlanetNames;
        internal static ConfigEntry<bool> CfgForceAllMoons;
        internal static ConfigEntry<int> CfgLengthMin, CfgLengthMax;
        internal static ConfigEntry<float> CfgLoopChance, CfgNeighbourOpenings, CfgApparatusChance;
        internal static ConfigEntry<float> CfgHumVolume;
        internal static ConfigEntry<bool> CfgPerfLog;
        internal static ConfigEntry<bool> RandL0DFurnitureDebug;
        internal static ConfigEntry<bool> CfgTexParallelExtra, CfgTexCacheMaps;
        internal static ConfigEntry<int> CfgShadowResolution;
        internal static ConfigEntry<float> CfgPanelBrightness, CfgLightBrightness;
        internal static ConfigEntry<float> CfgL0Ambient, CfgL0AmbientOff;
        internal static ConfigEntry<bool> CfgL0LightHaze;
        internal static ConfigEntry<int> CfgL0LightingPreset;
        internal static ConfigEntry<float> CfgAmbientVolume;
        /// <summary>
        /// Read live: RoomSpeakerSync takes 0.9 times this value every frame as its target volume,
        /// so a change is heard at once.
        /// </summary>
        internal static ConfigEntry<float> CfgMusicVolume, CfgSpeakerChance;
        /// <summary>
        /// Read by MusicLibrary.LoFi at each clip load. 0 returns the clip untouched, 1 holds each
        /// value for 3 samples at 48 amplitude steps, and 2 or more holds it for 4 samples at 24
        /// steps.
        /// </summary>
        internal static ConfigEntry<int> CfgMusicLoFi;
        internal static ConfigEntry<float> CfgTvPlayRadius, CfgTvVolume, CfgTvBrightness, CfgTvVideoChance, CfgTvMinSpacing, CfgTvMinSeconds, CfgTvMaxSeconds, CfgTvAudioRange;
        internal static ConfigEntry<int> CfgTvMaxPlaying;
        internal static ConfigEntry<int> CfgNullZonesMin, CfgNullZonesMax;
        internal static ConfigEntry<float> CfgMusicGapMin, CfgMusicGapMax;
        /// <summary>
        /// Reads the entry each time, so it throws if used before BindConfig has run.
        /// </summary>
        internal static bool ForceAllMoons { get { return CfgForceAllMoons.Value; } }

        /// <summary>
        /// Assigned once in Awake and kept for the life of the process.
        /// </summary>
        internal static ExtendedDungeonFlow ExtendedFlow;

        // Development log, only compiled in with DEVLOG defined
        [Conditional("DEVLOG")]
        internal static void Dev(string message)
        {
            // Calls to this method, including the evaluation of their arguments, are omitted
            // wherever DEVLOG is not defined, so building a message string here costs nothing in
            // normal builds.
            Log?.LogInfo(message);
        }

        void Awake()
        {
            // Must come first: BindConfig's LockToDefault and every later step log through Log.
            Log = new ModLog(Logger);
            // Config has to exist before the loaders start. MusicLibrary reads CfgMusicLoFi as
            // clips finish loading, and BuildMatching below reads the tag strings.
            BindConfig();
            DropOldLllSection();
            // Applies every Harmony-annotated class in this assembly under the plugin's Guid.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // Each kind of sound runs its own search with its own file-name test, so music, hum,
            // speaker-room and Christmas tracks may come from different folders. Find returns null
            // when nothing matches; MusicLibrary.LoadAsync then logs and returns without loading.
            MusicLibrary.LoadAsync(MediaLocator.Find("Music", "Music", MediaLocator.IsMusic));
            HumLibrary.LoadAsync(MediaLocator.Find("Sounds (hum)", "Sounds", MediaLocator.IsBuzzOrAir));
            SpeakerRoomAudio.LoadAsync(MediaLocator.Find("Sounds (Speaker Room)", "Sounds", MediaLocator.IsSpeakerRoom));
            ChristmasTreeMusic.LoadAsync(MediaLocator.Find("Sounds (Christmas)", "Sounds", MediaLocator.IsChristmas));
            TvProgram.LoadAsync(MediaLocator.Find("Sounds (TV)", "Sounds", TvProgram.IsTvSound));
            InsanityGroans.LoadAsync(MediaLocator.Find("Sounds (Groans)", "Sounds", InsanityGroans.IsGroan));
            Bacteria.BacteriaSounds.LoadCustomAsync();
            // Only logs here; the setting itself is read wherever ForceAllMoons is checked.
            if (ForceAllMoons)
            {
                Log.LogWarning("ForceAllMoons is enabled: every moon with an interior will generate The Complex.");
            }

            DungeonFlow flow;
            // The store item is optional. If it throws, the error is logged and registration
            // continues.
            try
            {
                TapeRollItem.Create();
            }
            catch (Exception ex)
            {
                Log.LogError("Tape store item could not be set up (the interior still loads): " + ex);
            }
            // Outside the try on purpose: if the flow cannot be built, the exception leaves Awake
            // and nothing is registered.
            flow = FlowFactory.Build();

            ExtendedFlow = Keep(ScriptableObject.CreateInstance<ExtendedDungeonFlow>());
            ExtendedFlow.name = "BackroomsLevel0ExtendedDungeonFlow";
            ExtendedFlow.DungeonFlow = flow;
            ExtendedFlow.DungeonName = Name;
            ExtendedFlow.MapTileSize = 1f;
            // Lets LethalLevelLoader create per-moon config sections for this flow.
            ExtendedFlow.GenerateAutomaticConfigurationOptions = true; // per-moon config sections
            // Dynamic size restriction keeps the map between 0.8x and 2.1x of the base size.
            ExtendedFlow.IsDynamicOutOfBoundsTriggerEnabled = true;
            ExtendedFlow.IsDynamicDungeonSizeRestrictionEnabled = true;
            ExtendedFlow.DynamicDungeonSizeMinMax = new Vector2(0.8f, 2.1f);
            ExtendedFlow.DynamicDungeonSizeLerpRate = 1.0f;

            // The weights are parsed only here, so changes to LevelTags or PlanetNames made after
            // startup do not reach this registration.
            ExtendedFlow.LevelMatchingProperties = BuildMatching(ExtendedFlow);

            // VanillaBridge runs just before each generation of this flow.
            ExtendedFlow.DungeonEvents.onBeforeDungeonGenerate.AddListener(VanillaBridge.OnBeforeDungeonGenerate);

            // Registered once per process, with the flow as the mod's only content; Keep stops the
            // mod asset from being unloaded.
            ExtendedMod mod = ExtendedMod.Create("BackroomsLevel0", "BackroomsLevel0", new ExtendedContent[] { ExtendedFlow });
            PatchedContent.RegisterExtendedMod(Keep(mod));

            Log.LogAlways($"{Name} {Version} registered ({TileFactory.Templates.Count} tile templates, {BiomeLibrary.All.Count} biomes).");
            Log.LogInfo($"[Partitions] {TileFactory.PartitionWalls} switchable half-wall spots in {TileFactory.PartitionRooms} Level 0 / 0D room shapes, plus {TileFactory.L0Fins} Level 0 wall fins (detail pass).");
        }

        /// <summary>
        /// Config.Bind returns the value stored in the file and uses the default only for a missing
        /// key. That is why the checks below compare stored values and rewrite specific ones.
        /// </summary>
        private void BindConfig()
        {
            // ---- Spawning ----
            CfgLevelTags = Config.Bind("Spawning", "LevelTags", "Vanilla:100,Custom:60",
                "Level content tags the interior can appear on, as Tag:Weight pairs. Vanilla Facility is ~300 on most moons.");
            CfgPlanetNames = Config.Bind("Spawning", "PlanetNames", "",
                "Extra planet-specific weights, as Name:Weight pairs (e.g. Experimentation:200).");
            CfgForceAllMoons = Config.Bind("Spawning", "ForceAllMoons", false,
                "When true (on the host), every moon that has an interior generates The Complex, 100% of the time.");

            // ---- Generation ----
            CfgLengthMin = Config.Bind("Generation", "MainPathLengthMin", 11,
                "DunGen main path length (min, before the moon's size multiplier).");
            // A stored 12 or 26 becomes 11, and any other stored value is left to LockToDefault at
            // the end.
            if (CfgLengthMin.Value == 12 || CfgLengthMin.Value == 26)
            {
                CfgLengthMin.Value = 11;
            }
            CfgLengthMax = Config.Bind("Generation", "MainPathLengthMax", 14,
                "DunGen main path length (max, before the moon's size multiplier).");
            // A stored 18 or 34 becomes 14.
            if (CfgLengthMax.Value == 18 || CfgLengthMax.Value == 34)
            {
                CfgLengthMax.Value = 14;
            }
            CfgLoopChance = Config.Bind("Generation", "LoopConnectionChance", 0.4f,
                "Chance (0-1) that two adjacent unused doorways get joined, which turns branches into a maze of loops.");
            CfgApparatusChance = Config.Bind("Generation", "ApparatusRoomChance", 0.25f,
                "Chance (0-1) that a map has the apparatus room (A-SYNC outpost); never more than one.");
            CfgNeighbourOpenings = Config.Bind("Generation", "NeighbourOpeningChance", 0.6f,
                "Chance (0-1) that two rooms on the same floor whose walls touch get an opening cut between them (0 disables it).");

            // ---- Atmosphere / Diagnostics ----
            CfgHumVolume = Config.Bind("Atmosphere", "HumVolume", 0.18f,
                "Volume of the fluorescent light hum (0 disables it).");
            CfgShadowResolution = Config.Bind("Shadows", "Resolution", 1024,
                "Shadow map size (pixels) for the lights that cast shadows (the nearest 8). The ceiling lights spread very wide, so the game's default made their shadows too soft to see. 0 = the game's own setting.");
            CfgPerfLog = Config.Bind("Diagnostics", "PerfLog", true,
                "Inside the interior: every 10 s log fps, frame times (median, 1% low, worst) and active shadows, also to BepInEx/TheComplex_perf.csv.");
            RandL0DFurnitureDebug = Config.Bind("Diagnostics", "RandL0DFurniture", false,
                "Debug: each Level 0D furniture set picks its variant as it spawns, from its own seed, instead of from the map seed once the interior is done.");
            CfgTexParallelExtra = Config.Bind("Textures", "ParallelExtra", true,
                "Generate the textures that used to be made on one thread on all cores (identical output).");
            CfgTexCacheMaps = Config.Bind("Textures", "CacheNormalMaps", true,
                "Keep normal and mask maps in the texture cache too (identical output), not only the colour textures.");
            CfgPanelBrightness = Config.Bind("Atmosphere", "PanelBrightness", 1.0f,
                "Multiplier on the ceiling panel glow. The base value is taken from the brightest vanilla light fixture.");
            CfgLightBrightness = Config.Bind("Atmosphere", "LightBrightness", 0.85f,
                "Multiplier on every real ceiling light (on top of each biome's own level). Lower = dimmer fixtures, not fewer.");
            // AcceptableValueRange makes BepInEx clamp the value into 1-2, so a stored 5 reads as
            // 2.
            CfgL0LightingPreset = Config.Bind("Atmosphere", "L0LightingPreset", 2, new ConfigDescription(
                "Level 0 lighting, for comparing: 1 = as it was before the 2026-11-05 evening changes (no ambient light floor, the game's own interior sky and fog, haze cones on); 2 = the current work (ambient light floor, dark interior sky, haze cones per L0LightHaze). The ambient part takes effect next round, the haze next lobby.",
                new AcceptableValueRange<int>(1, 2)));
            CfgL0LightHaze = Config.Bind("Atmosphere", "L0LightHaze", false,
                "Level 0: the hazy light cones under the ceiling lights (off for now). Takes effect next lobby.");
            CfgL0Ambient = Config.Bind("Atmosphere", "L0AmbientLight", 0.72f,
                "Level 0 only: a faint even light in its rooms so the gaps between the lights never go pitch black (0 = off, 0.72 = default, higher = brighter).");
            CfgL0AmbientOff = Config.Bind("Atmosphere", "L0AmbientPowerOff", 0f,
                "How much of that light stays while a room's own lights are off (breaker, power cut): 0 = full darkness, 1 = unchanged.");

            // ---- Music (conference-room speakers) ----
            CfgMusicVolume = Config.Bind("Music", "Volume", 0.55f,
                "Volume of the wall speakers playing the tracks in the Music folder (0 disables).");
            CfgSpeakerChance = Config.Bind("Music", "SpeakerChance", 0.15f,
                "Chance (0-1) that an open room has a working white wall speaker each round (double in lights-out Level 0).");
            // Floats are compared with Mathf.Approximately, since exact equality could miss a
            // value read back from text. Stored 0.12, 0.03 or 0.05 becomes 0.15.
            if (Mathf.Approximately(CfgSpeakerChance.Value, 0.12f)
                || Mathf.Approximately(CfgSpeakerChance.Value, 0.03f)
                || Mathf.Approximately(CfgSpeakerChance.Value, 0.05f))
            {
                CfgSpeakerChance.Value = 0.15f;
            }

            // ---- TVs (colourful-tv video planes) ----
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
            // A stored maximum of 2 becomes 3, and the minimum is left as it is.
            if (CfgNullZonesMax.Value == 2) CfgNullZonesMax.Value = 3;
            CfgTvVideoChance = Config.Bind("TV", "VideoChance", 0.12f,
                "Chance (0-1) that an ordinary TV is one that plays the video (it still switches on and off).");
            CfgTvMinSpacing = Config.Bind("TV", "VideoMinSpacing", 60f,
                "Video TVs are never closer than this to each other (m).");
            CfgTvMinSeconds = Config.Bind("TV", "PlayMinSeconds", 30f,
                "Shortest time a TV plays before switching off.");
            CfgTvMaxSeconds = Config.Bind("TV", "PlayMaxSeconds", 180f,
                "Longest time a TV plays before switching off.");
            CfgTvAudioRange = Config.Bind("TV", "AudioRange", 9f,
                "Distance (m) at which the TV audio fades to silence.");
            CfgMusicLoFi = Config.Bind("Music", "LoFi", 1,
                "Speaker audio degradation: 0 = original quality, 1 = cheap speaker (default), 2 = heavy.");
            CfgMusicGapMin = Config.Bind("Music", "GapMinSeconds", 360f,
                "Minimum silence between songs.");
            CfgMusicGapMax = Config.Bind("Music", "GapMaxSeconds", 1200f,
                "Maximum silence between songs.");
            // Both values must match together. 90 and 300 become 360 and 1200, but 90 with 600 is
            // kept as stored.
            if (Mathf.Approximately(CfgMusicGapMin.Value, 90f) && Mathf.Approximately(CfgMusicGapMax.Value, 300f))
            {
                CfgMusicGapMin.Value = 360f;
                CfgMusicGapMax.Value = 1200f;
            }

            CfgAmbientVolume = Config.Bind("Atmosphere", "AmbientVolume", 0f,
                "Multiplier on each biome's ambient sound bed (drips, HVAC, drones). 0 disables ambience.");

            // These modules bind their own sections in the same config file.
            StillLife.StillLifeConfig.Bind(Config);
            Bacteria.BacteriaConfig.Bind(Config);
            Bacteria.BacteriaDoorBash.RegisterHomeDoors();
            // Shared gameplay settings have to be the same for every player, so they're pinned to the default with a warning.
            LockToDefault(StillLife.StillLifeConfig.LockedInShip);
            // Every entry listed here is checked against its default after all the rewrites above.
            // Any remaining difference is reset, so all players run with identical generation and
            // media timing values.
            LockToDefault(
                CfgLengthMin, CfgLengthMax, CfgLoopChance, CfgApparatusChance, CfgNeighbourOpenings,
                CfgNullZonesMin, CfgNullZonesMax,
                CfgSpeakerChance, CfgMusicGapMin, CfgMusicGapMax,
                CfgTvVideoChance, CfgTvMinSpacing, CfgTvMinSeconds, CfgTvMaxSeconds);
        }

        /// <summary>Resets each config entry that differs from its default back to the default, with a warning.</summary>
        static void LockToDefault(params ConfigEntryBase[] entries)
        {
            foreach (ConfigEntryBase entry in entries)
            {
                // Equals(object, object) compares the boxed values by value. A float 0.4 matches
                // 0.4f, but a stored 0.41 does not and gets reset.
                if (!Equals(entry.BoxedValue, entry.DefaultValue))
                {
                    Log.LogWarning($"[Config] {entry.Definition.Section}/{entry.Definition.Key} = {entry.BoxedValue} reset to {entry.DefaultValue}: it has to be the same for every player.");
                    // Assigning BoxedValue goes through the entry's normal setter, so the reset
                    // replaces the value the game reads.
                    entry.BoxedValue = entry.DefaultValue;
                }
            }
        }

        /// <summary>Marks a Unity object so it is not unloaded as an unused asset.</summary>
        internal static T Keep<T>(T obj) where T : Object
        {
            // T is constrained to UnityEngine.Object, so this uses Unity's overloaded null test,
            // which also treats destroyed objects as null and skips them.
            if (obj != null)
            {
                // ORs the flag in, so flags the caller already set, such as HideAndDontSave on
                // loader objects, are kept. The argument is returned so callers can wrap an
                // expression inline.
                obj.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }
            return obj;
        }

        /// <summary>Removes the orphaned 'Backrooms Level 0' entries from LethalLevelLoader's config file.</summary>
        private static void DropOldLllSection()
        {
            try
            {
                // Does nothing when LethalLevelLoader is not loaded or has no instance yet.
                if (!Chainloader.PluginInfos.TryGetValue("imabatby.lethallevelloader", out PluginInfo info) || info.Instance == null)
                {
                    return;
                }

                ConfigFile file = info.Instance.Config;
                // OrphanedEntries is a non-public property, read by reflection. It holds the keys
                // present in the file that no Bind call has claimed, and removing them and then
                // saving drops them from the file.
                Dictionary<ConfigDefinition, string> orphaned = (Dictionary<ConfigDefinition, string>)
                    AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(file);
                // Matches are gathered first, because removing from the dictionary while
                // enumerating its Keys would throw.
                List<ConfigDefinition> stale = new List<ConfigDefinition>();
                foreach (ConfigDefinition key in orphaned.Keys)
                {
                    if (key.Section.Contains("Backrooms Level 0"))
                    {
                        stale.Add(key);
                    }
                }
                // Returning early avoids rewriting the file when there is nothing to drop.
                if (stale.Count == 0)
                {
                    return;
                }
                foreach (ConfigDefinition key in stale)
                {
                    orphaned.Remove(key);
                }
                file.Save();
                Log.LogInfo($"Removed the old 'Backrooms Level 0' section from LethalLevelLoader's config ({stale.Count} entries).");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not tidy LethalLevelLoader's config: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the level matching properties from the configured level tag and planet name weights.
        /// </summary>
        private static LevelMatchingProperties BuildMatching(ExtendedDungeonFlow edf)
        {
            LevelMatchingProperties lmp = Keep(LevelMatchingProperties.Create(edf));
            lmp.levelTags = ParsePairs(CfgLevelTags.Value);
            lmp.planetNames = ParsePairs(CfgPlanetNames.Value);
            return lmp;
        }

        /// <summary>"A:100, B:60" -> [A:100, B:60]</summary>
        private static List<StringWithRarity> ParsePairs(string input)
        {
            List<StringWithRarity> result = new List<StringWithRarity>();
            // An empty or whitespace-only setting yields an empty list rather than an error.
            if (string.IsNullOrWhiteSpace(input))
            {
                return result;
            }
            foreach (string raw in input.Split(','))
            {
                string entry = raw.Trim();
                // Skips blank items, so "A:1,,B:2" and a trailing comma both parse cleanly.
                if (entry.Length == 0)
                {
                    continue;
                }
                // The last colon is the separator, so "A:B:5" gives name "A:B" with weight 5. A
                // colon at index 0 counts as no separator: ":50" becomes the name ":50" with the
                // default weight 100.
                int sep = entry.LastIndexOf(':');
                string name = sep > 0 ? entry.Substring(0, sep).Trim() : entry;
                int rarity = 100;
                if (sep > 0)
                {
                    // TryParse sets rarity to 0 when it fails, so "Foo:abc" gives Foo a weight of
                    // 0, not 100.
                    int.TryParse(entry.Substring(sep + 1).Trim(), out rarity);
                }
                // Weights are clamped to 0-99999, so "A:-5" gives 0 and "A:250000" gives 99999.
                result.Add(new StringWithRarity(name, Mathf.Clamp(rarity, 0, 99999)));
            }
            return result;
        }
    }
}
