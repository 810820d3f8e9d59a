using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0;

/// Killing a connected client could leave PathfindingLib's native parallel jobs writing their queue
/// while the agents and their queues go away before the network closes. During the disconnect, stop
/// the AI and wait for the scheduled jobs.
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
internal static class QuitPathfindingGuard
{
	/// <summary>
	/// Priority 800 is Harmony's First, so this runs ahead of other Disconnect prefixes.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPriority(800)]
	static void Prefix()
	{
		try
		{
			if (!DungeonDiagnostics.CurrentIsOurs()) return;
			int stopped = 0;
			foreach (var ai in Object.FindObjectsOfType<EnemyAI>())
			{
				if (ai == null) continue;
				// Only the component is turned off. The GameObject stays, and its Update stops.
				ai.enabled = false; // the component only
				if (ai.agent != null) ai.agent.enabled = false;
				stopped++;
			}
			// Runs after every agent is off.
			bool waited = WaitForPathJobs();
			Plugin.Log.LogInfo($"[QuitGuard] {stopped} enemy AI stopped before disconnect; path jobs {(waited ? "drained" : "not found (PathfindingLib absent)")}.");
		}
		catch (System.Exception ex) { Plugin.Log.LogError("[QuitGuard] failed: " + ex); }
	}

	/// PathfindingLib.Utilities.NavMeshLock.BeginWrite/EndWrite, by name: taking and releasing the
	/// write lock waits for the jobs that hold it.
	static bool WaitForPathJobs()
	{
		// Looked up by name, so this works with no reference to PathfindingLib and returns false
		// without it.
		var t = AccessTools.TypeByName("PathfindingLib.Utilities.NavMeshLock");
		if (t == null) return false;
		var begin = AccessTools.Method(t, "BeginWrite");
		var end = AccessTools.Method(t, "EndWrite");
		// Invoke with no target and no arguments needs static, parameterless methods. Any other
		// shape is skipped.
		if (begin == null || end == null || !begin.IsStatic || !end.IsStatic || begin.GetParameters().Length != 0 || end.GetParameters().Length != 0)
			return false;
		begin.Invoke(null, null);
		end.Invoke(null, null);
		return true;
	}
}
