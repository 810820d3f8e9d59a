/*
 * Builds mirrored copies of two stock sign scrap items once, when the game network manager starts,
 * and registers them as network prefabs with hashes derived from fixed keys. Each copy is created
 * from the stock prefab found among the registered prefabs, gets its own item data, and has its
 * textures flipped. A StartOfRound patch adds the built items to the global item list. While scrap
 * spawns in the interior that DungeonDiagnostics.IsOurDungeon accepts, stock sign entries in the
 * level's scrap pool temporarily point at the copies, and a finalizer restores them afterwards. A
 * sign whose build fails keeps a null Item, and both later patches skip it.
 */
using System;
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class MirroredSigns {
        private const float LighterBy = 0.05f;
        private const float ValueFactor = 1.5f;

        /// <summary>
        /// Item stays null until Make finishes for that sign, and the Register and Swap patches use
        /// that null to skip it.
        /// </summary>
        private sealed class Sign { internal string Vanilla, Name, Key; internal Item Item; }

        private static readonly Sign[] Signs = {
            new Sign { Vanilla = "Stop sign", Name = "POTS sign", Key = "PotsSign" },
            new Sign { Vanilla = "Yield sign", Name = "DLEIY sign", Key = "DleiySign" }
        };

        private static bool built;

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        private static class Build {
            [HarmonyPostfix]
            private static void Postfix(GameNetworkManager __instance) {
                // The flag limits the build to once per process, so the same prefabs and hashes
                // are never added twice even if Start runs again.
                if (built) { return; }
                built = true;
                NetworkManager nm = NetworkManager.Singleton != null
                    ? NetworkManager.Singleton
                    : __instance.GetComponent<NetworkManager>();
                List<GameObject> prefabs = AllPrefabs(nm);
                foreach (Sign s in Signs) {
                    // Each sign is built in its own try, so a failure on the first still lets the
                    // second be built.
                    try {
                        Make(nm, prefabs, s);
                    } catch (Exception e) {
                        Plugin.Log.LogError("[Signs] could not build the " + s.Name + ": " + e?.ToString());
                    }
                }
            }
        }

        // registers each mirrored scrap as a network prefab: our own item, our own hash
        private static void Make(NetworkManager nm, List<GameObject> prefabs, Sign s) {
            GameObject vanilla = null;
            // The first prefab whose item name matches wins; null prefabs and prefabs without a
            // GrabbableObject are skipped.
            foreach (GameObject p in prefabs) {
                GrabbableObject g = p != null ? p.GetComponent<GrabbableObject>() : null;
                Item it = g != null ? g.itemProperties : null;
                if (it == null || it.itemName != s.Vanilla) { continue; }
                vanilla = p;
                break;
            }
            if (vanilla == null) {
                Plugin.Log.LogWarning("[Signs] vanilla '" + s.Vanilla + "' not found: no "
                    + s.Name + " this session.");
                return;
            }

            // The clone sits under an inactive, hidden, persistent parent, so it stays out of the
            // scene and survives scene loads.
            GameObject hidden = new GameObject(s.Key + "_Template");
            hidden.SetActive(false);
            hidden.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(hidden);
            GameObject clone = UnityEngine.Object.Instantiate(vanilla, hidden.transform);
            clone.name = s.Key;
            // The same key gives the same hash on every machine running this code, so host and
            // clients agree on the prefab id.
            uint hash = Fnv("BackroomsLevel0.Scrap." + s.Key);
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
                .SetValue(clone.GetComponent<NetworkObject>(), hash);

            Item source = vanilla.GetComponent<GrabbableObject>().itemProperties;
            // The item data is a copy, so edits below leave the stock sign's item unchanged.
            Item item = UnityEngine.Object.Instantiate(source);
            item.name = s.Key + "Item";
            item.itemName = s.Name;
            item.spawnPrefab = clone;
            // same form factor: a little lighter than the stock sign and worth more
            item.weight = Mathf.Max(1f, source.weight - LighterBy);
            // Mathf.RoundToInt rounds halves to even: 20 gives 30, 25 gives 37.5 and then 38, and
            // 27 gives 40.5 and then 40.
            item.minValue = Mathf.RoundToInt(source.minValue * ValueFactor);
            item.maxValue = Mathf.RoundToInt(source.maxValue * ValueFactor);
            // Every GrabbableObject in the clone, including inactive children, must point at the
            // new item, or it would still report the stock one.
            foreach (GrabbableObject g in clone.GetComponentsInChildren<GrabbableObject>(true)) {
                g.itemProperties = item;
            }
            foreach (ScanNodeProperties node in clone.GetComponentsInChildren<ScanNodeProperties>(true)) {
                node.headerText = s.Name;
            }

            // textures are flipped horizontally on private material copies: the stock sign keeps its own
            int mirrored = 0;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true)) {
                // Particle renderers keep their materials untouched.
                if (r is ParticleSystemRenderer) { continue; }
                // sharedMaterials returns an array copy, which is why the edited array is assigned
                // back after the loop.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) {
                    if (mats[i] == null) { continue; }
                    Material m = new Material(mats[i]) { name = mats[i].name + "_Mirrored" };
                    foreach (string prop in new[] { "_BaseColorMap", "_MainTex" }) {
                        if (!m.HasProperty(prop)) { continue; }
                        Vector2 sc = m.GetTextureScale(prop);
                        Vector2 off = m.GetTextureOffset(prop);
                        // Negating the U scale and setting the offset to 1 minus the old offset
                        // flips U across the texture: scale 1 and offset 0 become -1 and 1, and
                        // scale 2 and offset 0.3 become -2 and 0.7.
                        m.SetTextureScale(prop, new Vector2(-sc.x, sc.y));
                        m.SetTextureOffset(prop, new Vector2(1f - off.x, off.y));
                    }
                    mats[i] = m;
                    // Every non-null material that is copied is counted, even one that has neither
                    // texture property.
                    mirrored++;
                }
                r.sharedMaterials = mats;
            }

            nm.AddNetworkPrefab(clone);
            // Setting Item only after registration means a sign whose build threw stays null.
            s.Item = item;
            Plugin.Log.LogInfo(string.Format(
                "[Signs] {0} built from '{1}' (weight {2:0.00} -> {3:0.00}, value {4}-{5} -> {6}-{7}, {8} materials mirrored, hash {9}).",
                s.Name, vanilla.name, source.weight, item.weight, source.minValue, source.maxValue,
                item.minValue, item.maxValue, mirrored, hash));
        }

        // every registered network prefab
        private static List<GameObject> AllPrefabs(NetworkManager nm) {
            var list = new List<GameObject>();
            // Prefabs from the direct list and from every non-null prefab list are collected, so
            // entries can repeat or be null.
            if (nm != null && nm.NetworkConfig?.Prefabs != null) {
                foreach (NetworkPrefab p in nm.NetworkConfig.Prefabs.Prefabs) { list.Add(p.Prefab); }
                if (nm.NetworkConfig.Prefabs.NetworkPrefabsLists != null) {
                    foreach (NetworkPrefabsList list2 in nm.NetworkConfig.Prefabs.NetworkPrefabsLists) {
                        if (list2 == null) { continue; }
                        foreach (NetworkPrefab p in list2.PrefabList) { list.Add(p.Prefab); }
                    }
                }
            }
            return list;
        }

        // 32-bit FNV-1a
        private static uint Fnv(string s) {
            // These are the FNV-1a offset basis and prime; each UTF-16 char is XORed in, and the
            // multiply wraps modulo 2^32.
            uint hash = 2166136261u;
            foreach (char c in s) {
                hash ^= c;
                hash *= 16777619u;
            }
            return hash;
        }

        // put the built items in StartOfRound.allItemsList
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        private static class Register {
            [HarmonyPostfix]
            private static void Postfix(StartOfRound __instance) {
                // The Contains check keeps a second Awake from adding the items twice.
                if (__instance.allItemsList == null) { return; }
                foreach (Sign s in Signs) {
                    if (s.Item != null && !__instance.allItemsList.itemsList.Contains(s.Item)) {
                        __instance.allItemsList.itemsList.Add(s.Item);
                    }
                }
            }
        }

        // in our own interior only, the vanilla signs of the scrap pool are swapped for the
        // mirrored ones while scrap spawns; the finalizer puts the vanilla items back
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        private static class Swap {
            [HarmonyPrefix]
            private static void Prefix(RoundManager __instance,
                out List<KeyValuePair<SpawnableItemWithRarity, Item>> __state) {
                // A null state tells the finalizer that nothing was swapped.
                __state = null;
                try {
                    if (__instance.currentLevel == null
                        || __instance.currentLevel.spawnableScrap == null) { return; }
                    DungeonGenerator gen = __instance.dungeonGenerator != null
                        ? __instance.dungeonGenerator.Generator
                        : null;
                    DungeonFlow expected = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
                    // Anything other than the expected dungeon flow returns before touching the
                    // pool, so other interiors spawn stock signs.
                    if (!DungeonDiagnostics.IsOurDungeon(gen != null ? gen.CurrentDungeon : null,
                        gen != null ? gen.DungeonFlow : null, expected)) { return; }
                    foreach (SpawnableItemWithRarity entry in __instance.currentLevel.spawnableScrap) {
                        if (entry == null || entry.spawnableItem == null) { continue; }
                        foreach (Sign s in Signs) {
                            // comparing by name, not by vanilla reference
                            if (s.Item != null && entry.spawnableItem.itemName == s.Vanilla) {
                                (__state ?? (__state = new List<KeyValuePair<
                                    SpawnableItemWithRarity, Item>>())).Add(
                                    new KeyValuePair<SpawnableItemWithRarity, Item>(entry, entry.spawnableItem));
                                entry.spawnableItem = s.Item;
                                Plugin.Log.LogInfo(string.Format(
                                    "[Signs] this interior: {0} replaced by {1} (rarity {2}).",
                                    s.Vanilla, s.Name, entry.rarity));
                                // One entry matches at most one sign.
                                break;
                            }
                        }
                    }
                } catch (Exception e) {
                    // an exception here propagates into SpawnScrapInLevel itself: never break
                    // an interior over a cosmetic swap - the vanilla signs spawn instead
                    Plugin.Log.LogWarning("[Signs] swap not applied: " + e.Message);
                }
            }
            /// <summary>
            /// A Harmony finalizer runs even when SpawnScrapInLevel throws, so the pool entries are
            /// restored in either case.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer(List<KeyValuePair<SpawnableItemWithRarity, Item>> __state) {
                if (__state == null) { return; }
                foreach (KeyValuePair<SpawnableItemWithRarity, Item> kv in __state) {
                    kv.Key.spawnableItem = kv.Value;
                }
            }
        }
    }
}
