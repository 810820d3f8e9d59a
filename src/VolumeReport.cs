using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0
{
    // Once the local player first stands inside the building, logs the volumes (sky, fog, the
    // ambient light floor) that reach the camera there, with their priority and weight.
    internal static class VolumeReport
    {
        internal static IEnumerator Run()
        {
            var wait = new WaitForSeconds(1f);
            Camera cam = null;
            while (cam == null)
            {
                var lp = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
                if (lp != null && lp.isInsideFactory && !lp.isPlayerDead) cam = lp.gameplayCamera;
                if (cam == null) yield return wait;
            }
            Vector3 at = cam.transform.position;
            var reach = new List<string>();
            foreach (Volume v in Object.FindObjectsOfType<Volume>())
            {
                if (v == null || !v.isActiveAndEnabled || v.weight <= 0f) continue;
                // A local volume reaches the camera inside its colliders or within its blend distance.
                bool near = v.isGlobal || v.GetComponents<Collider>().Any(c => c.enabled && Vector3.Distance(c.ClosestPoint(at), at) <= v.blendDistance);
                if (!near) continue;
                string parts = v.sharedProfile != null
                    ? string.Join("/", v.sharedProfile.components.Where(k => k != null && k.active).Select(k => k.GetType().Name))
                    : "no profile";
                reach.Add($"'{v.name}' ({(v.isGlobal ? "global" : "local")}, priority {v.priority:0}, weight {v.weight:0.##}: {parts})");
            }
            Plugin.Log.LogInfo($"[Volumes] at the camera on first entering: {(reach.Count == 0 ? "none" : string.Join("; ", reach))}.");
        }
    }
}
