/*
 * Plays occasional distant groan clips around the local player during a round, but only when
 * DungeonDiagnostics.CurrentIsOurs reports true. LoadAsync finds complex_groan files and loads
 * them one at a time on a hidden coroutine host, filling the shared clip list once every request
 * has finished. A Harmony postfix on level generation then derives one or two groans, each with
 * its own timing, direction, distance, pitch and clip, from the map seed. It then starts a
 * coroutine that spawns a short-lived 3D AudioSource for each groan. A round counter shared by
 * Apply and Play lets a new generation abandon the previous round's pending groans.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace BackroomsLevel0;

// ---------------------------------------------------------------------------------
// complex_groan*.ogg/.wav/.mp3 — distant groans. Loaded once, then played after level
// generation as spatial sounds 9–18 m from the local (or spectated) player at seeded
// random times while they are inside the level.
// ---------------------------------------------------------------------------------
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
internal static class InsanityGroans
{
    private sealed class Runner : MonoBehaviour;

    private static readonly List<AudioClip> clips = new();
    /// <summary>
    /// Incremented on every level generation, whether or not groans are scheduled; Play compares
    /// its captured value against it to stop stale rounds.
    /// </summary>
    private static int round;
    private static Runner runner;

    /// <summary>
    /// Matches on the file name alone, case-insensitively, by prefix and one of three audio
    /// extensions.
    /// </summary>
    public static bool IsGroan(string file)
    {
        return file.StartsWith("complex_groan", StringComparison.OrdinalIgnoreCase)
            && (file.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
                file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase));
    }

    public static void LoadAsync(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        List<string> files = new();
        foreach (string f in Directory.GetFiles(folder))
        {
            if (IsGroan(Path.GetFileName(f)))
            {
                files.Add(f);
            }
        }

        // Sorted so the clip indices are the same on every machine.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        if (files.Count == 0)
        {
            return;
        }

        GameObject go = new("BackroomsGroanLoader");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        Runner r = go.AddComponent<Runner>();

        r.StartCoroutine(Load(files));
    }

    private static IEnumerator Load(List<string> files)
    {
        // Loaded into file order first, then added without the gaps left by failures.
        AudioClip[] loaded = new AudioClip[files.Count];

        for (int i = 0; i < files.Count; i++)
        {
            string f = files[i];
            string ext = Path.GetExtension(f).ToLowerInvariant();
            AudioType type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;

            // Requests run one after another, each awaited before the next starts; a failed file
            // only logs and leaves its slot null.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(f).AbsoluteUri, type))
            {
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning($"[Groans] could not load {f}: {req.error}");
                }
                else
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    if (clip != null)
                    {
                        clip.name = "BR_" + Path.GetFileNameWithoutExtension(f);
                        loaded[i] = Plugin.Keep(clip);
                    }
                }
            }
        }

        // The list fills only here, after every file has been tried, so a level generated before
        // loading ends schedules nothing.
        foreach (AudioClip clip in loaded)
        {
            if (clip != null)
            {
                clips.Add(clip);
            }
        }

        Plugin.Log.LogInfo($"[Groans] {clips.Count} insanity groan(s) loaded.");
    }

    [HarmonyPostfix]
    private static void Postfix()
    {
        // Exceptions are logged rather than rethrown, so a failure here cannot escape the patched
        // FinishGeneratingLevel.
        try
        {
            Apply();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[Groans] " + e);
        }
    }

    private static void Apply()
    {
        round++;
        if (clips.Count == 0 || !DungeonDiagnostics.CurrentIsOurs())
        {
            return;
        }

        if (runner == null)
        {
            GameObject go = new("BackroomsGroanAmbience");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            runner = go.AddComponent<Runner>();
        }

        // Seeded from the map seed, so every player on the same map hears the same
        // number of groans, at the same delays, directions, distances and pitches.
        int seed = (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);
        // Map seed 100 gives rng seed 32446. Large seeds wrap on overflow in the default unchecked
        // context, so they still give a fixed value.
        System.Random rng = new(seed * 53 + 27146);

        // One groan when the first draw is below 0.6, otherwise two. Each play then draws its
        // delay (90–780 s), clip index, yaw, distance (9–18 m) and pitch in that order, so
        // changing the order alters every result after it.
        int count = rng.NextDouble() < 0.6 ? 1 : 2;
        var plays = new List<(float delay, int salt, float angle, float dist, float pitch)>();
        for (int i = 0; i < count; i++)
        {
            plays.Add((
                UnityEngine.Mathf.Lerp(90f, 780f, (float)rng.NextDouble()),
                rng.Next(clips.Count),
                (float)rng.NextDouble() * 360f,
                UnityEngine.Mathf.Lerp(9f, 18f, (float)rng.NextDouble()),
                UnityEngine.Mathf.Lerp(0.92f, 1.04f, (float)rng.NextDouble())));
        }

        // Play measures every delay from one common start time, so the list must be in ascending
        // order.
        plays.Sort((a, b) => a.delay.CompareTo(b.delay));

        Plugin.Log.LogInfo($"[Groans] {count} ambient groan(s) this round, at " +
            string.Join(", ", plays.ConvertAll(p => $"{p.delay:0} s")) + " after landing.");
        runner.StartCoroutine(Play(round, plays));
    }

    private static IEnumerator Play(
        int myRound,
        List<(float delay, int salt, float angle, float dist, float pitch)> plays)
    {
        float start = Time.time;
        foreach (var p in plays)
        {
            while (Time.time - start < p.delay)
            {
                yield return null;
                // The round is checked after each frame of waiting, and a newer generation ends
                // this coroutine.
                if (myRound != round)
                {
                    yield break;
                }
            }

            StartOfRound s = StartOfRound.Instance;
            if (s == null || s.inShipPhase)
            {
                // Once the ship phase begins or StartOfRound is gone, all remaining groans are
                // dropped, unlike the per-groan skips below.
                break;
            }

            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null)
            {
                continue;
            }

            // A dead player follows the spectated player's inside state, and counts as outside
            // when no player is being spectated.
            bool inside = local.isPlayerDead
                ? local.spectatedPlayerScript != null && local.spectatedPlayerScript.isInsideFactory
                : local.isInsideFactory;
            if (!inside)
            {
                continue;
            }

            Transform target = local.isPlayerDead && local.spectatedPlayerScript != null
                ? local.spectatedPlayerScript.transform
                : local.transform;
            // The rotation is yaw only, so the groan sits on a horizontal circle of radius dist,
            // raised 1.2 m.
            Vector3 dir = Quaternion.Euler(0f, p.angle, 0f) * Vector3.forward;
            var go = new GameObject("BR_Groan");
            go.transform.position = target.position + dir * p.dist + UnityEngine.Vector3.up * 1.2f;

            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.playOnAwake = false;
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 4f;
            src.maxDistance = 45f;
            src.spread = 60f;
            src.pitch = p.pitch;
            src.volume = 0.9f;
            if (SoundManager.Instance != null && SoundManager.Instance.ambienceAudio != null)
            {
                src.outputAudioMixerGroup = SoundManager.Instance.ambienceAudio.outputAudioMixerGroup;
            }

            src.clip = clips[p.salt];
            src.Play();
            // The lifetime covers the clip stretched by pitch, plus 0.5 s: a 10 s clip at pitch
            // 0.92 plays for about 10.87 s, so the object is destroyed after about 11.37 s.
            UnityEngine.Object.Destroy(go, src.clip.length / UnityEngine.Mathf.Max(0.5f, p.pitch) + 0.5f);
        }
    }
}
