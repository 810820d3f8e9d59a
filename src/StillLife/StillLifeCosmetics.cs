using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace BackroomsLevel0.StillLife
{
    /// <summary>
    /// MoreCompany's cosmetics, reached by reflection: a Still Life dressed as a player also wears
    /// that player's cosmetics when MoreCompany is loaded. SetSuit already picks their suit.
    /// </summary>
    internal static class StillLifeCosmetics
    {
        /// <summary>
        /// Set on the first search, so the search runs once per game even when it fails.
        /// </summary>
        private static bool looked;
        private static MethodInfo clone;
        private static object maskedParent;

        /// <summary>One Still Life's copy of a player's equipped cosmetics.</summary>
        internal static void Copy(MaskedPlayerEnemy ai, PlayerControllerB player)
        {
            if (ai == null || player == null || !Find()) {
                return;
            }
            try {
                // A missing ScavengerModel/metarig path silently skips the copy.
                Transform container = ai.transform.Find("ScavengerModel");
                Transform model = container != null ? container.Find("metarig") : null;
                if (model == null) {
                    return;
                }
                // Arguments in order: the enum value, the rig root, the player's client id and
                // false.
                clone.Invoke(null, new object[] {maskedParent, model, (int) player.playerClientId, false});
                // Rebuilds the renderer list SetSuit already cached but before the cosmetics were on.
                ai.skinnedMeshRenderers = ai.GetComponentsInChildren<SkinnedMeshRenderer>();
            } catch (Exception e) {
                // Invoke wraps the target's exception, so the inner message is the one logged.
                Plugin.Log.LogWarning("[Still Life] could not copy cosmetics: " + (e.InnerException ?? e).Message);
            }
        }

        private static bool Find()
        {
            if (looked) {
                return clone != null;
            }
            looked = true;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                Type patches = a.GetType("MoreCompany.CosmeticPatches", false);
                if (patches == null) {
                    continue;
                }
                // Matched by name and shape: the enum of its first parameter is only known at
                // runtime, and its MaskedEnemy member is looked up by name.
                foreach (MethodInfo m in patches.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                    ParameterInfo[] ps = m.GetParameters();
                    // Matched on name, four parameters and an enum first parameter; other
                    // overloads are passed over.
                    if (m.Name != "CloneCosmeticsToNonPlayer" || ps.Length != 4 || !ps[0].ParameterType.IsEnum) {
                        continue;
                    }
                    try {
                        // Throws if the enum has no MaskedEnemy; that method is then skipped.
                        maskedParent = Enum.Parse(ps[0].ParameterType, "MaskedEnemy");
                    } catch {
                        continue;
                    }
                    clone = m;
                    Plugin.Log.LogInfo("[Still Life] MoreCompany found: Still Lifes copy players' cosmetics too.");
                    return true;
                }
            }
            return false;
        }
    }
}
