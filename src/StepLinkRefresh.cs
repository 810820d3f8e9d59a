using DunGen;
using HarmonyLib;
namespace BackroomsLevel0;

// After the navmesh bake, every step link is switched off and on again and updated, so that it is
// registered against the baked mesh. Links with an end off the navmesh are counted and logged.
[HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
internal static class StepLinkRefresh
{
    /// <summary>
    /// High priority puts this before postfixes of lower priority on the bake.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.High)]
    private static void Postfix()
    {
        // Errors are logged and not rethrown, so the bake's caller carries on.
        try
        {
            // Only our own dungeon's links are touched.
            if (!DungeonDiagnostics.CurrentIsOurs()) return;
            int n = 0;
            int stranded = 0;
            string warn = "";
            foreach (var link in UnityEngine.Object.FindObjectsOfType<Unity.AI.Navigation.NavMeshLink>())
            {
                // Only links named with this prefix are refreshed.
                if (link == null || !link.gameObject.name.StartsWith("BR_ElevLink_")) continue;
                // Disabled, then enabled, so the link registers again against the new navmesh.
                link.enabled = false;
                link.enabled = true;
                link.UpdateLink();

                n++;
                // Both ends have to be on the navmesh. Counted, not removed.
                var q = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = link.agentTypeID, areaMask = -1 };
                var a = link.transform.TransformPoint(link.startPoint);
                var b = link.transform.TransformPoint(link.endPoint);
                // An end counts as on the navmesh when mesh lies within 0.6 m of it.
                bool onA = UnityEngine.AI.NavMesh.SamplePosition(a, out var _, 0.6f, q);
                bool onB = UnityEngine.AI.NavMesh.SamplePosition(b, out var _, 0.6f, q);
                if (!onA || !onB)
                {
                    stranded++;
                    // The detail stops growing past 400 characters. The count still covers every
                    // link.
                    if (warn.Length < 400) warn += $" {a.ToString("F1")}{(onA ? "" : "(no mesh)")}->{b.ToString("F1")}{(onB ? "" : "(no mesh)")};";
                }
            }
            if (n > 0) Plugin.Log.LogInfo($"[StepLinks] {n} step link(s) re-registered after the bake; {stranded} with an end off the navmesh{(stranded > 0 ? ":" + warn : ".")}");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("[StepLinks] refresh failed: " + ex);
        }
    }
}
