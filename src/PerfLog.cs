/*
 * Coroutine that, when the performance log setting is on, measures every frame in back-to-back 10
 * s real-time windows until the passed Dungeon compares equal to null. A window is reported only
 * if the local player was inside the facility and alive on every frame and at least 10 frames were
 * collected. Report sorts the frame times into average, median, 99th-percentile and worst figures,
 * adds player, enemy, agent and memory counts, logs them and appends a csv row. The file field is
 * set by Run and read by Report; null means log only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0
{
    // Whole-round performance trace, written when the config's performance log is on. One line per
    // 10 s window spent entirely inside the facility: average fps, median frame, 1% low, worst frame,
    // shadow lights on average, the room under the player, how long the round has run, players,
    // enemies and their NavMeshAgents, managed memory and GC count. Logged and appended to
    // TheComplex_perf.csv in the BepInEx folder.
    internal static class PerfLog
    {
        /// <summary>
        /// Seconds of real time, measured with realtimeSinceStartup so a changed time scale does
        /// not stretch a window.
        /// </summary>
        private const float Window = 10f;
        private static string file;
        private static float roundStart;

        internal static IEnumerator Run(Dungeon d)
        {
            // Read only at start; switching the setting off later does not stop a trace already
            // running.
            if (Plugin.CfgPerfLog == null || !Plugin.CfgPerfLog.Value) yield break;
            try
            {
                // csv beside the game's log in the BepInEx folder
                file = Path.Combine(Paths.BepInExRootPath, "TheComplex_perf.csv");
                // The header is written only for a new file, so later rounds append under it; its
                // 19 columns must stay in the same order as the row built in Report.
                if (!File.Exists(file))
                    File.WriteAllText(file, "time,map seed,shadows,room,fps avg,median ms,1% low fps,p99 ms,worst ms,shadow lights,frames,round min,players,enemies,agents,managed mb,mono mb,gcs,objects\n");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PerfLog] no csv: " + e.Message); file = null; }
            var times = new List<float>(1024);
            while (d != null)
            {
                times.Clear();
                // last starts at start, so the first sample is the length of the first frame.
                float start = Time.realtimeSinceStartup, last = start;
                bool inside = true;
                int shadowSum = 0;
                while (Time.realtimeSinceStartup - start < Window)
                {
                    // Yields before measuring, so each sample is the time of one whole frame.
                    yield return null;
                    float t = Time.realtimeSinceStartup;
                    times.Add(t - last); last = t;
                    shadowSum += ShadowBudget.Active;
                    var lp = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
                    // Once false, inside stays false for the rest of the window; that window is
                    // still timed but not reported.
                    if (lp == null || !lp.isInsideFactory || lp.isPlayerDead) inside = false;
                }
                if (inside && times.Count >= 10)
                {
                    // A failing report ends the coroutine, so no later windows are traced.
                    try { Report(times, last - start, (float)shadowSum / times.Count); }
                    catch (Exception e) { Plugin.Log.LogWarning("[PerfLog] " + e.Message); yield break; }
                }
            }
        }

        // Median, 99th percentile and worst by rank over the sorted frame times.
        private static void Report(List<float> times, float span, float shadows)
        {
            times.Sort();
            // Frames over the measured span, e.g. 600 frames in 10.0 s gives 60 fps.
            float avg = times.Count / span;
            // Index Count/2 takes the upper middle value for even counts, e.g. index 300 of 600.
            float med = times[times.Count / 2] * 1000f;
            // For 600 frames (int)(594.0) = 594 is the index; the Min keeps it in range, and a 20
            // ms p99 gives a 1% low of 1000 / 20 = 50 fps.
            float p99 = times[Mathf.Min(times.Count - 1, (int)(times.Count * 0.99f))] * 1000f;
            float lowFps = 1000f / p99;
            float worst = times[times.Count - 1] * 1000f;
            string room = CurrentRoom();
            float min = (Time.realtimeSinceStartup - roundStart) / 60f;
            int players = 0;
            int enemies = 0;
            int agents = 0;
            if (StartOfRound.Instance != null)
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                    if (p != null && p.isPlayerControlled) players++;
            // Counts every list entry, including null ones, while agents below counts only live
            // enemies that have an agent.
            enemies = RoundManager.Instance ? RoundManager.Instance.SpawnedEnemies.Count : 0;
            if (RoundManager.Instance != null)
                foreach (var e in RoundManager.Instance.SpawnedEnemies)
                    if (e != null && e.agent != null) agents++;
            // GetTotalMemory(false) reads the heap size without forcing a collection first.
            float garbage = GC.GetTotalMemory(false) / 1048576f;
            float managed = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / 1048576f;
            // Gen-0 collections since the process started, not just this window.
            int gcs = GC.CollectionCount(0);
            int monoGcs = 0;
            string net = "shadows";
            Plugin.Log.LogWarning($"[PerfLog] {avg:0} fps avg, median {med:0.0} ms, 1% low {lowFps:0} fps ({p99:0.0} ms), worst {worst:0} ms; shadows {shadows:0.0} [{net}]; in {room}; {min:0.0} min, {players} players, {enemies} enemies, {agents} agents, managed {garbage:0} MB, mono {managed:0} MB, {gcs} GCs, {monoGcs} objects.");
            if (file == null) return;
            int seed = StartOfRound.Instance ? StartOfRound.Instance.randomMapSeed : 0;
            var row = string.Join(",", DateTime.Now.ToString("HH:mm:ss"), seed, $"\"{net}\"", room,
                avg.ToString("0.0"), med.ToString("0.00"), lowFps.ToString("0.0"), p99.ToString("0.00"), worst.ToString("0.0"),
                shadows.ToString("0.0"), times.Count, min.ToString("0.0"), players, enemies, agents,
                garbage.ToString("0"), managed.ToString("0"), gcs, monoGcs);
            // A failed append is ignored; the log line above has already been written.
            try { File.AppendAllText(file, row + "\n"); } catch (Exception) { }
        }

        // The tile containing the player, or else the tile whose origin is nearest to them.
        private static string CurrentRoom()
        {
            var lp = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp == null) return "?";
            // The first tile in AllTiles whose bounds contain the player wins; otherwise the tile
            // with the nearest origin by squared distance, or "?" with no player or no dungeon.
            Tile near = null;
            float nearest = float.MaxValue;
            if (RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null
                && RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon != null)
                foreach (var tile in RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.AllTiles)
                {
                    if (tile == null) continue;
                    var b = tile.Bounds;
                    if (b.Contains(lp.transform.position))
                        return tile.name.Replace("(Clone)", "");
                    float dist = (tile.transform.position - lp.transform.position).sqrMagnitude;
                    if (dist < nearest) { nearest = dist; near = tile; }
                }
            return near != null ? near.name.Replace("(Clone)", "") : "?";
        }
    }
}
