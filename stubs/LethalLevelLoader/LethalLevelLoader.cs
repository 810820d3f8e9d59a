// Stand-in for LethalLevelLoader (the plug-in is not available here): content that mods register (extended
// dungeon flows in extended mods), the level-matching rules that say on which levels a flow may be chosen
// (by the level's content tags and planet name, each with a rarity), the dungeon events, and the step where
// the loader picks the level's interior, puts it on the dungeon generator and fires onBeforeDungeonGenerate.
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
        /// <summary>Picks the level's interior among the valid flows by rarity (seeded), puts its flow on the
        /// round's dungeon generator and fires its onBeforeDungeonGenerate with the round manager. Returns the
        /// flow picked, or null when no flow is valid for the level (the generator is then left as it is).</summary>
        public static ExtendedDungeonFlow PrepareDungeon(RoundManager roundManager, ExtendedLevel extendedLevel, int seed)
        {
            List<ExtendedDungeonFlowWithRarity> valid = DungeonManager.GetValidExtendedDungeonFlows(extendedLevel, false);
            int total = valid.Sum(v => Mathf.Max(0, v.rarity));
            if (total <= 0) return null;
            int roll = new System.Random(seed).Next(total);
            ExtendedDungeonFlow picked = null;
            foreach (var entry in valid)
            {
                roll -= Mathf.Max(0, entry.rarity);
                if (roll < 0)
                {
                    picked = entry.extendedDungeonFlow;
                    break;
                }
            }
            roundManager.dungeonGenerator.Generator.DungeonFlow = picked.DungeonFlow;
            picked.DungeonEvents.onBeforeDungeonGenerate.Invoke(roundManager);
            return picked;
        }
    }
}
