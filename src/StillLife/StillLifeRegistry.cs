using System;
using System.Linq;
using BackroomsLevel0.Bacteria;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0.StillLife
{
    // Builds the Crewmate Still Life's prefab and registers it as a network prefab once, on
    // GameNetworkManager.Start. It is a copy of the vanilla Masked, whose own AI still drives it, with a
    // taller body and a StillLifeBehaviour; its own EnemyType is what StillLifeAI's patches know it by.
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    internal static class StillLifeRegistry
    {
        internal static EnemyType Type;
        internal static GameObject Prefab;

        /// <summary>
        /// The stretch the prefab's body gets: the shortest a Still Life stands, as a share of a
        /// player's height. Each one rolls its own height from here up to MaxStretch.
        /// </summary>
        internal static float BaseFactor = 1f;

        /// <summary>
        /// The axis of the animation container's local scale that points up (0 x, 1 y, 2 z).
        /// </summary>
        internal static int StretchAxis = 1;

        // About 2.43 m, so that MaxStretch 1.309 stands about 0.75 m taller than a player.
        private const float PlayerHeight = 2.43f;

        [HarmonyPostfix]
        private static void Postfix(GameNetworkManager __instance)
        {
            // Prefab is static, so the build happens once. A failed build leaves it null, and a
            // later Start tries again.
            if (Prefab != null) return;
            try { Build(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"[Still Life] could not build the enemy: {e}"); }
        }

        private static void Build(GameNetworkManager gnm)
        {
            var nm = NetworkManager.Singleton != null ? NetworkManager.Singleton : gnm.GetComponent<NetworkManager>();
            var masked = BacteriaRegistry.AllPrefabs(nm).FirstOrDefault(p => p != null && p.GetComponent<MaskedPlayerEnemy>() != null);
            if (masked == null) { Plugin.Log.LogError("[Still Life] vanilla Masked prefab not found: the Crewmate Still Life is disabled."); return; }

            // Under an inactive holder, so the copy's scripts never wake; kept across scene loads.
            var pf = BacteriaRegistry.TemplateCopy(masked, "StillLife", PrefabHash);

            var ai = pf.GetComponent<MaskedPlayerEnemy>();
            // A copy, so the shared vanilla EnemyType stays untouched.
            Type = UnityEngine.Object.Instantiate(ai.enemyType);
            Type.name = "StillLifeType";
            Type.enemyName = "Crewmate Still Life";
            Type.enemyPrefab = pf;
            Type.numberSpawned = 0;
            Type.MaxCount = StillLifeConfig.MaxPerRound.Value;
            ai.enemyType = Type;

            // The body is stretched vertically only: along the container's local axis nearest to up.
            BaseFactor = 1f + StillLifeConfig.ExtraHeight.Value / PlayerHeight;
            var rig = ai.animationContainer;
            if (rig != null)
            {
                Vector3 up = rig.InverseTransformDirection(Vector3.up);
                for (int i = 0; i < 3; i++)
                    if (Mathf.Abs(up[i]) > Mathf.Abs(up[StretchAxis])) StretchAxis = i;
                Vector3 scale = rig.localScale;
                scale[StretchAxis] *= BaseFactor;
                rig.localScale = scale;
            }
            pf.AddComponent<StillLifeBehaviour>();

            nm.AddNetworkPrefab(pf);
            Prefab = pf;
            Plugin.Log.LogInfo($"[Still Life] enemy built from '{masked.name}' (hash {PrefabHash}); at most {Type.MaxCount} a round, " +
                               $"body x{BaseFactor:0.###} along axis {StretchAxis}.");
        }

        private static readonly uint PrefabHash = BacteriaRegistry.Fnv("BackroomsLevel0.StillLife.Enemy");
    }
}
