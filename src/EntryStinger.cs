using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Plays one of the game's own entrance stingers on the local UI audio when a
/// player goes in through an entrance of one of our levels. It rolls at most
/// once per map seed, with a fixed chance.
/// </summary>
[HarmonyPatch(typeof(EntranceTeleport), nameof(EntranceTeleport.TeleportPlayer))]
internal static class EntryStinger
{
    /// <summary>Chance that the one roll per map seed plays a stinger.</summary>
    private const float Chance = 0.35f;

    /// <summary>The game's entrance stingers a pick is made from.</summary>
    private static readonly string[] Names =
        { "Stinger_EnterDefaultMaze", "Stinger_EnterManor", "Stinger_EnterMineshaft" };

    /// <summary>Looked up once, and again if any of them went missing.</summary>
    private static AudioClip[] clips;

    /// <summary>The map seed the last roll was made for.</summary>
    private static int rolledFor = int.MinValue;

    /// <summary>Every TeleportPlayer is one crossing, and a clip that fails to
    /// play must not fail the teleport.</summary>
    [HarmonyPostfix]
    private static void Postfix(EntranceTeleport __instance)
    {
        try
        {
            // Only a crossing from outside to inside rolls.
            if (__instance == null || !__instance.isEntranceToBuilding)
                return;

            // Our levels only.
            if (!DungeonDiagnostics.CurrentIsOurs())
                return;

            // One roll per map seed.
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            if (seed == rolledFor)
                return;

            // Recorded before the chance roll, so a miss still uses up the seed's one roll. With
            // no StartOfRound, every crossing shares seed 0 and so shares one roll.
            rolledFor = seed;

            if (rng.NextDouble() >= Chance)
                return;

            // Clips are looked up again when any cached one was destroyed. Whatever subset is
            // found can still be picked.
            if (clips == null || System.Array.Exists(clips, clip => clip == null))
                Find();

            var clip = System.Array.FindAll(clips, clip => clip != null);
            if (clip.Length == 0)
            {
                Plugin.Log.LogWarning("[Stinger] none of the game's entrance stingers are loaded.");
                return;
            }

            AudioClip pick = clip[rng.Next(clip.Length)];

            AudioSource sting = HUDManager.Instance != null ? HUDManager.Instance.UIAudio : null;
            if (sting == null)
                return;

            sting.PlayOneShot(pick);
            Plugin.Log.LogInfo($"[Stinger] {pick.name} on entering.");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[Stinger] failed: {ex}");
        }
    }

    /// <summary>Finds the loaded clips by name, in the order of
    /// <see cref="Names"/>.</summary>
    private static void Find()
    {
        AudioClip[] loaded = Resources.FindObjectsOfTypeAll<AudioClip>();

        clips = new AudioClip[Names.Length];
        // This searches loaded assets too, not just the scene. If two clips share a name, the last
        // one found is kept.
        foreach (AudioClip clip in loaded)
            for (int i = 0; i < Names.Length; i++)
                if (clip != null && clip.name == Names[i])
                    clips[i] = clip;
    }

    /// <summary>
    /// Unseeded, so each client makes its own roll and plays its own stinger on its local UI audio.
    /// </summary>
    private static readonly System.Random rng = new();
}
