/*
 * Endless coroutine that times frames in back-to-back 20 s real-time windows, keeping the frame
 * count and worst frame, and reports only windows during which the local player stayed inside the
 * facility and alive. Each report scans the whole scene with FindObjectsOfType for lights, audio,
 * visible renderers and this namespace's active scripts, then groups the network's spawned objects
 * by kind in NetworkSummary.
 */
using System;
using System.Collections;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using Unity.AI.Navigation;

namespace BackroomsLevel0
{
    // Lag investigation: every 20 s spent entirely inside the facility, logs the average fps and
    // worst frame, the scene's lights (and how many cast shadows), playing audio sources, visible
    // renderers, this mod's active scripts by type, and a summary of the network's spawned objects.
    internal static class PerfProbe
    {
        private const float Window = 20f;

        internal static IEnumerator Run()
        {
            // Never exits on its own; only a failing report or the caller stopping the coroutine
            // ends it.
            while (true)
            {
                int n = 0;
                float start = Time.realtimeSinceStartup, last = start, worstFrame = 0f;
                bool inside = true;
                while (Time.realtimeSinceStartup - start < Window)
                {
                    yield return null;
                    float t = Time.realtimeSinceStartup;
                    worstFrame = Mathf.Max(worstFrame, t - last);
                    last = t;
                    n++;
                    var lp = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
                    if (lp == null || !lp.isInsideFactory || lp.isPlayerDead) inside = false;
                }
                // Frames over elapsed time, e.g. 1200 frames in 20.0 s gives 60 fps.
                float fps = n / (last - start);
                if (inside && n > 0)
                {
                    try { Report(fps, worstFrame * 1000f); }
                    catch (Exception e) { Plugin.Log.LogWarning("[Perf] " + e.Message); yield break; }
                }
            }
        }

        private static void Report(float fps, float worstMs)
        {
            var byType = new System.Collections.Generic.Dictionary<string, int>();
            // Only components whose type is in the BackroomsLevel0 namespace and that are active
            // and enabled are tallied, keyed by short type name.
            foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (mb == null || !mb.isActiveAndEnabled) continue;
                var t = mb.GetType();
                if (t.Namespace != "BackroomsLevel0") continue;
                byType[t.Name] = byType.TryGetValue(t.Name, out var c) ? c + 1 : 1;
            }
            var lights = UnityEngine.Object.FindObjectsOfType<Light>();
            int active = lights.Count(l => l.isActiveAndEnabled);
            int casting = lights.Count(l => l.isActiveAndEnabled && l.shadows != LightShadows.None);
            // Each call searches the whole scene, which adds its own cost to the frame it runs in.
            int playing = UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(a => a.isActiveAndEnabled && a.isPlaying);
            int drawn = UnityEngine.Object.FindObjectsOfType<Renderer>().Count(r => r.enabled && r.isVisible);
            // Types are listed from most to fewest instances.
            string scripts = string.Join(", ", byType.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value));
            Plugin.Log.LogInfo($"[Perf] inside: {fps:0} fps avg, worst frame {worstMs:0} ms over {Window:0} s; lights {active} ({casting} shadowed), audio playing {playing}, renderers visible {drawn}; our scripts: {scripts}");
            Plugin.Log.LogInfo("[Perf] network: " + NetworkSummary());
        }

        private static string NetworkSummary()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return "no network manager";
            var byKind = new System.Collections.Generic.Dictionary<string, int>();
            int total = 0, behaviours = 0;
            foreach (var no in nm.SpawnManager.SpawnedObjectsList)
            {
                if (no == null) continue;
                total++;
                behaviours += no.GetComponentsInChildren<Unity.Netcode.NetworkBehaviour>(true).Length;
                // Checked in this order, so an object with both a GrabbableObject and a DoorLock
                // counts as scrap/items; anything unmatched is grouped by its name without
                // "(Clone)".
                string kind = no.GetComponent<GrabbableObject>() != null ? "scrap/items"
                            : no.GetComponent<EnemyAI>() != null ? "enemies"
                            : no.GetComponentInChildren<DoorLock>(true) != null ? "doors"
                            : no.name.Replace("(Clone)", "").Trim();
                byKind[kind] = byKind.TryGetValue(kind, out var c) ? c + 1 : 1;
            }
            // Only the eight largest groups are listed, while total and behaviours cover every
            // spawned object.
            var top = string.Join(", ", byKind.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " " + kv.Value));
            // The client count is read only on the server; other peers print n/a.
            string clients = nm.IsServer ? nm.ConnectedClientsIds.Count.ToString() : "n/a";
            return $"host {nm.IsHost}, clients {clients}, spawned objects {total} ({behaviours} network scripts): {top}";
        }
    }
}
