using HarmonyLib;
using System.Diagnostics;

namespace BackroomsLevel0
{
    // Times the navmesh bake together with the patches around it: the prefix runs
    // first, the postfix last. Only logged on this mod's dungeons.
    [HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
    internal static class BakeTimer
    {
        static readonly Stopwatch sw = new Stopwatch();

        /// <summary>
        /// First and Last put the other patches' prefixes and postfixes inside the measured span.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix() { sw.Restart(); }

        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Postfix()
        {
            // The stopwatch still restarts on every bake. Only the log is limited to these
            // dungeons.
            if (!DungeonDiagnostics.CurrentIsOurs()) return;
            Plugin.Log.LogWarning(string.Format(
                "[Timing] landing: pre-bake passes + navmesh bake + post-bake passes took {0:0} ms in all.",
                sw.Elapsed.TotalMilliseconds));
        }
    }
}
