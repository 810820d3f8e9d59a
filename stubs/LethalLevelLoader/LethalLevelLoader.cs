// Stand-in for LethalLevelLoader (the plug-in is not available here): content that mods register (extended
// dungeon flows in extended mods), the level-matching rules that say on which levels a flow may be chosen
// (by the level's content tags and planet name, each with a rarity), the dungeon events, and the step where
// the loader draws the level's interior from the map seed among the level's own interiors and the matching
// flows, each at its rarity, puts a drawn flow on the dungeon generator and fires its onBeforeDungeonGenerate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using DunGen;
using DunGen.Graph;
using UnityEngine;

namespace LethalLevelLoader
{
    /// <summary>The loader's own plug-in, which the host lists in Chainloader.PluginInfos; its Config is the
    /// loader's .cfg file (with its per-content sections).</summary>
    [BepInPlugin(ModGUID, "LethalLevelLoader", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "imabatby.lethallevelloader";
    }

    public class ExtendedContent : ScriptableObject
    {
        public ExtendedMod ExtendedMod { get; internal set; }
        public List<ContentTag> ContentTags = new List<ContentTag>();
    }

    public class ContentTag : ScriptableObject
    {
        public string contentTagName;

        public static ContentTag Create(string tag)
        {
            var contentTag = CreateInstance<ContentTag>();
            contentTag.name = tag;
            contentTag.contentTagName = tag;
            return contentTag;
        }
    }

    /// <summary>A level (moon) as the loader knows it: the game's level and its content tags.</summary>
    public class ExtendedLevel : ExtendedContent
    {
        public SelectableLevel SelectableLevel;

        public static ExtendedLevel Create(SelectableLevel selectableLevel, params string[] contentTags)
        {
            var level = CreateInstance<ExtendedLevel>();
            level.name = selectableLevel.PlanetName + "ExtendedLevel";
            level.SelectableLevel = selectableLevel;
            foreach (var tag in contentTags) level.ContentTags.Add(ContentTag.Create(tag));
            return level;
        }
    }

    public class ExtendedEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();

        public void AddListener(Action<T> listener) => listeners.Add(listener);

        public void Invoke(T param)
        {
            foreach (var listener in listeners.ToList()) listener(param);
        }
    }

    public class DungeonEvents
    {
        public ExtendedEvent<RoundManager> onBeforeDungeonGenerate = new ExtendedEvent<RoundManager>();
    }

    public class ExtendedDungeonFlow : ExtendedContent
    {
        public DungeonFlow DungeonFlow;
        public string DungeonName = string.Empty;
        public float MapTileSize = 1f;
        public bool GenerateAutomaticConfigurationOptions = true;
        public bool IsDynamicOutOfBoundsTriggerEnabled;
        public bool IsDynamicDungeonSizeRestrictionEnabled;
        public Vector2 DynamicDungeonSizeMinMax = new Vector2(1f, 1f);
        public float DynamicDungeonSizeLerpRate = 1f;
        public LevelMatchingProperties LevelMatchingProperties;
        public DungeonEvents DungeonEvents = new DungeonEvents();
    }

    [Serializable]
    public class StringWithRarity
    {
        public StringWithRarity(string newName, int newRarity)
        {
            Name = newName;
            Rarity = newRarity;
        }

        public string Name { get; set; }
        public int Rarity { get; set; }
    }

    public class ExtendedDungeonFlowWithRarity
    {
        public ExtendedDungeonFlow extendedDungeonFlow;
        public int rarity;

        public ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow newExtendedDungeonFlow, int newRarity)
        {
            extendedDungeonFlow = newExtendedDungeonFlow;
            rarity = newRarity;
        }
    }

    /// <summary>On which levels a piece of content may be chosen, and how likely.</summary>
    public class LevelMatchingProperties : ScriptableObject
    {
        public List<StringWithRarity> levelTags = new List<StringWithRarity>();
        public List<StringWithRarity> planetNames = new List<StringWithRarity>();

        public static LevelMatchingProperties Create(ExtendedContent extendedContent)
        {
            var properties = CreateInstance<LevelMatchingProperties>();
            properties.name = extendedContent.name + "LevelMatchingProperties";
            return properties;
        }

        /// <summary>The highest rarity of a tag the level carries or of a name its planet's name holds; 0 when none matches.</summary>
        public int GetDynamicRarity(ExtendedLevel extendedLevel)
        {
            int rarity = 0;
            foreach (var tag in levelTags)
                if (extendedLevel.ContentTags.Any(t => t != null && Sanitized(t.contentTagName) == Sanitized(tag.Name)))
                    rarity = Mathf.Max(rarity, tag.Rarity);
            string planet = Sanitized(extendedLevel.SelectableLevel.PlanetName);
            foreach (var planetName in planetNames)
                if (Sanitized(planetName.Name).Length > 0 && planet.Contains(Sanitized(planetName.Name)))
                    rarity = Mathf.Max(rarity, planetName.Rarity);
            return rarity;
        }

        static string Sanitized(string text) => new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }

    public class ExtendedMod : ScriptableObject
    {
        public string ModName;
        public string AuthorName;
        public List<ExtendedDungeonFlow> ExtendedDungeonFlows = new List<ExtendedDungeonFlow>();

        public static ExtendedMod Create(string modName, string authorName, params ExtendedContent[] extendedContents)
        {
            var mod = CreateInstance<ExtendedMod>();
            mod.name = modName;
            mod.ModName = modName;
            mod.AuthorName = authorName;
            foreach (var content in extendedContents)
            {
                content.ExtendedMod = mod;
                if (content is ExtendedDungeonFlow flow) mod.ExtendedDungeonFlows.Add(flow);
            }
            return mod;
        }
    }

    public static class PatchedContent
    {
        public static List<ExtendedMod> ExtendedMods { get; } = new List<ExtendedMod>();
        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new List<ExtendedDungeonFlow>();

        public static void RegisterExtendedMod(ExtendedMod extendedMod)
        {
            if (ExtendedMods.Contains(extendedMod)) return;
            ExtendedMods.Add(extendedMod);
            ExtendedDungeonFlows.AddRange(extendedMod.ExtendedDungeonFlows.Where(f => !ExtendedDungeonFlows.Contains(f)));
        }
    }

    public static class DungeonManager
    {
        /// <summary>Every registered flow whose matching properties give the level a rarity above 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults)
        {
            var result = new List<ExtendedDungeonFlowWithRarity>();
            foreach (var flow in PatchedContent.ExtendedDungeonFlows)
            {
                int rarity = flow.LevelMatchingProperties != null ? flow.LevelMatchingProperties.GetDynamicRarity(extendedLevel) : 0;
                if (rarity > 0) result.Add(new ExtendedDungeonFlowWithRarity(flow, rarity));
            }
            if (debugResults)
                Debug.Log("LethalLevelLoader: valid dungeon flows for " + extendedLevel.SelectableLevel.PlanetName + ": "
                    + string.Join(", ", result.Select(r => r.extendedDungeonFlow.DungeonName + " (" + r.rarity + ")")));
            return result;
        }
    }

    /// <summary>What the loader does when a level's dungeon is about to be generated.</summary>
    public static class DungeonLoader
    {
        /// <summary>One draw from the seed among the level's own interiors (its dungeonFlowTypes, at their rarities)
        /// and the valid flows (at the rarity each flow's matching gives the level): the flow drawn, or null when
        /// one of the level's own interiors is drawn or nothing has a rarity.</summary>
        public static ExtendedDungeonFlow RollDungeon(ExtendedLevel extendedLevel, int seed)
        {
            int own = extendedLevel.SelectableLevel.dungeonFlowTypes.Where(f => f != null).Sum(f => Mathf.Max(0, f.rarity));
            List<ExtendedDungeonFlowWithRarity> valid = DungeonManager.GetValidExtendedDungeonFlows(extendedLevel, false);
            int total = own + valid.Sum(v => Mathf.Max(0, v.rarity));
            if (total <= 0) return null;
            int roll = new System.Random(seed).Next(total) - own;
            if (roll < 0) return null;
            foreach (var entry in valid)
            {
                roll -= Mathf.Max(0, entry.rarity);
                if (roll < 0) return entry.extendedDungeonFlow;
            }
            return null;
        }

        /// <summary>Rolls the level's interior (RollDungeon). A registered flow drawn goes on the round's dungeon
        /// generator, and again as its generation starts (over the game's own pick), and its
        /// onBeforeDungeonGenerate fires with the round manager; when the level's own interiors win, the game's own
        /// roll picks among them. Returns the flow drawn, or null.</summary>
        public static ExtendedDungeonFlow PrepareDungeon(RoundManager roundManager, ExtendedLevel extendedLevel, int seed)
        {
            ExtendedDungeonFlow picked = RollDungeon(extendedLevel, seed);
            if (picked == null) return null;
            DungeonGenerator generator = roundManager.dungeonGenerator.Generator;
            generator.DungeonFlow = picked.DungeonFlow;
            GenerationStatusDelegate keep = null;
            keep = (g, status) =>
            {
                if (status != GenerationStatus.PreProcessing) return;
                g.OnGenerationStatusChanged -= keep;
                g.DungeonFlow = picked.DungeonFlow;
            };
            generator.OnGenerationStatusChanged += keep;
            picked.DungeonEvents.onBeforeDungeonGenerate.Invoke(roundManager);
            return picked;
        }
    }
}
