namespace BackroomsLevel0
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.HighDefinition;
    using DunGen;
    using DunGen.Graph;

    /// <summary>
    /// Borrows materials, lights and props from the game's own interiors and
    /// applies them to the level.
    /// </summary>
    internal static partial class VanillaBridge
    {
        private static bool patched;

        internal const string GlassKey = "feat_glass";
        internal static bool GlassAvailable;
        internal static Material LitTemplate;
        internal static Material DecalTemplate;

        private const bool UseVanillaWater = false;
        private static Dictionary<string, Material> vanillaMats;
        private const string InsideDoorTag = "InsideEntranceDoor";
        private static bool loggedFire;
        private static bool loggedFireFit;
        private static bool loggedFireNames;
        private static bool loggedBreaker;
        private static bool loggedLight;
        private static Material[] grimeMaterials;
        private static Material poolWaterMaterial;
        private const float WaterOpacity = 0.7f;
        private static bool loggedWaterVolume;
        internal const string OmniSuffix = "_omni";
        internal static int ShadowCandidates;
        internal const string ExitGlowSuffix = "_exitglow";
        internal const string WarmLampSuffix = "_warmlamp_omni";
        private const float OfficeKelvinUp = 1000f;
        private const float NeutralWhite = -1f;
        private static bool loggedOmni;
        private static bool loggedAreaLight;
        private static bool homeLightLogged;
        internal const string MansionBookcase = "MansionBookcase";
        private static bool loggedTvMissing;

        /// <summary>Time since DunGen began this round's layout; restarted before each generation.</summary>
        internal static readonly Stopwatch GenTimer = new Stopwatch();
        /// <summary>The Level 0 ceiling light colour, the warm white of the panels.</summary>
        internal static readonly Color L0Light = new Color(1f, 0.96f, 0.84f);
        private static readonly Color RedWindowTint = new Color(0.82f, 0.30f, 0.26f);
        private static readonly Color PorchTint = new Color(1f, 0.84f, 0.62f);
        // Level 0 lights leave specular highlights alone when this is off.
        private const bool L0Shine = false;
        private static float entranceScale = 1f;
        // Mansion sounds seen while looking for the fireplace, for the warning when none is found.
        private static readonly List<string> Level2Sounds = new List<string>();
        // Keywords of painted, decal or cut-out materials; each one counts against a lit source.
        private static readonly string[] BadKeywords =
            { "_ALPHATEST_ON", "_SURFACE_TYPE_TRANSPARENT", "_DOUBLESIDED_ON", "_EMISSIVE_COLOR_MAP", "_DETAIL_MAP" };
        // Mansion objects the templates ask for by name through "VanillaClone|" hooks.
        private static readonly HashSet<string> CloneSources = new HashSet<string> { "BedroomWindow", "BedroomBedFrame (1)" };

        public static void OnBeforeDungeonGenerate(RoundManager roundManager)
        {
            // Decides the section biomes before generation.
            GenTimer.Restart();
            // A biome assignment failure is only logged, so the vanilla setup below still runs.
            try
            {
                // Without a StartOfRound instance the seed falls back to 0.
                FlowFactory.AssignSectionBiomes(StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Biome sequencing failed: " + e);
            }

            EnsurePatched(roundManager, "first landing");
        }

        // Idempotent: runs at most once a session, and only once the vanilla
        // interiors are available.
        internal static void EnsurePatched(RoundManager roundManager, string when)
        {
            if (patched || roundManager == null) return;

            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                Found f = Discover(roundManager);
                // A missing lit source means the interiors are not loaded yet; this returns
                // without marking, so the setup is retried on the next call.
                if (f.LitSource == null)
                {
                    Plugin.Log.LogInfo("[Timing] vanilla interiors not available yet (" + when + "): setup left for later.");
                    return;
                }
                LitTemplate = f.LitSource;
                DecalTemplate = f.DecalTemplate;
                // Captured before Apply so the log can split the time: 40 ms here and 160 ms total
                // report 40 ms discovery and 120 ms for the rest.
                double discoverMs = sw.Elapsed.TotalMilliseconds;
                Apply(roundManager, f);
                Plugin.Log.LogInfo(string.Format("[Timing] template setup at {0}: vanilla discovery {1:0} ms, materials, lights and props {2:0} ms.",
                    when, discoverMs, sw.Elapsed.TotalMilliseconds - discoverMs));
                // The door sounds are vanilla's; grab them once per session.
                HomeDoor.FindVanillaSounds(roundManager);
                // Set only after every step succeeds, so an early return or a thrown exception
                // leaves it false and a later call retries the whole setup.
                patched = true;
            }
            catch (System.Exception e) { Plugin.Log.LogError("Failed to borrow vanilla interior pieces: " + e); }
        }

        /// <summary>
        /// Lazy: skips null rules, sets and weights.
        /// </summary>
        private static IEnumerable<GameObject> TilePrefabs(DungeonFlow flow)
        {
            var sets = new List<TileSet>(flow.GetUsedTileSets());
            if (flow.TileInjectionRules != null)
                sets.AddRange(flow.TileInjectionRules.Where(r => r != null && r.TileSet != null).Select(r => r.TileSet));
            // Distinct drops a set reached from both the flow and an injection rule; a prefab
            // listed in two different sets is still yielded twice.
            foreach (var set in sets.Where(s => s != null).Distinct())
                foreach (var w in set.TileWeights.Weights)
                    if (w != null && w.Value != null) yield return w.Value;
        }
    }
}
