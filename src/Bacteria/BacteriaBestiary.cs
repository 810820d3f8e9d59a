using System;
using System.Collections.Generic;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;

namespace BackroomsLevel0.Bacteria
{
    /// <summary>Adds "bacteria" to the in-game terminal Bestiary by appending ONE TerminalNode +
    /// ONE keyword + ONE compatibleNoun to the live Terminal's node array. Runs after
    /// Terminal.Awake; ScanNodeProperties.creatureScanID is pointed at
    /// our node so the existing terminal code finds it.</summary>
    [HarmonyPatch(typeof(Terminal), "Awake")]
    internal static class BacteriaBestiary
    {
        private const string Name = "Bacteria";
        private const string Text =
            "BACTERIA\n\n" +
            "The plants are listening.\n\n";

        internal static int FileId = -1;

        [HarmonyPostfix]
        private static void Postfix(Terminal __instance)
        {
            // Failures only log, so Terminal.Awake's other work is unaffected.
            try { Register(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("[Bacteria] bestiary entry failed: " + e.Message); }
        }

        private static void Register(Terminal t)
        {
            // Returning here leaves FileId at -1 and the scanners untouched.
            if (t.enemyFiles == null || t.terminalNodes == null || t.terminalNodes.allKeywords == null) { return; }

            // Reuse an existing entry so running this again adds no duplicate file, and FileId
            // keeps the first ID.
            var node = t.enemyFiles.Find(n => n != null && n.creatureName == Name);
            if (node == null)
            {
                node = ScriptableObject.CreateInstance<TerminalNode>();
                node.name = "BacteriaFile";
                node.creatureName = Name;
                node.displayText = Text;
                node.clearPreviousText = true;
                node.maxCharactersToType = 35;
                // Count is read before the Add, so the new node's ID equals its index once
                // appended.
                node.creatureFileID = t.enemyFiles.Count;  // index in enemyFiles = creatureFileID
                t.enemyFiles.Add(node);
            }
            FileId = node.creatureFileID;

            // `info bacteria` -> the node: a "bacteria" keyword whose defaultVerb is the game's
            // own "info" verb, plus a compatibleNoun row bridging them —
            // all appended to the live Terminal.
            List<TerminalKeyword> keys = new List<TerminalKeyword>(t.terminalNodes.allKeywords);
            TerminalKeyword info = keys.Find(k => k != null && k.word == "info");
            // Looked up first so a repeat run reuses the keyword instead of adding a second
            // "bacteria".
            TerminalKeyword noun = keys.Find(k => k != null && k.word == "bacteria");
            if (noun == null)
            {
                noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.name = "BacteriaKeyword";
                noun.word = "bacteria";
                noun.isVerb = false;
                // If no "info" keyword exists this stays null and the compatibleNoun step below is
                // skipped.
                noun.defaultVerb = info;
                keys.Add(noun);
                t.terminalNodes.allKeywords = keys.ToArray();
            }
            if (info != null && info.compatibleNouns != null
                && Array.FindIndex(info.compatibleNouns, c => c != null && c.noun == noun) < 0)
            {
                var nouns = new List<CompatibleNoun>(info.compatibleNouns) { new CompatibleNoun(noun, node) };
                info.compatibleNouns = nouns.ToArray();
            }

            // Point the prefab's scanner at our entry.
            if (BacteriaRegistry.Prefab != null)
            {
                // The true argument includes inactive children.
                foreach (var scan in BacteriaRegistry.Prefab.GetComponentsInChildren<ScanNodeProperties>(true))
                {
                    scan.creatureScanID = FileId;
                }
            }
        }
    }
}
