using UnityEngine;
namespace BackroomsLevel0;

// A looping entrance ping whose playback position follows a shared clock (SharedRandom.Clock), so every
// player hears the same point of the loop. It plays while Enabled is set and is muted otherwise.
internal sealed class SyncPing : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// The ping child's name. Sources carrying SyncPing are left out of StoreyAudio.
    /// </summary>
    public const string Name = "SyncEntrancePing";

    /// <summary>
    /// Static, so one switch serves every ping. Each Start resets it to false.
    /// </summary>
    public static bool Enabled;

    // How far the ping carries relative to the facility entrance's sound.
    // When vanillaFan has not been found, FallbackReach is used.
    private const float ReachScale = 1.6f;
    private const float FallbackReach = 40f;

    private static bool searched;
    private static AudioSource vanillaFan;

    private AudioSource src;

    public static void Build(TileBuildContext ctx, UnityEngine.Vector3 at)
    {
        var go = ctx.Child(Name, at, null, 0);
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.loop = true;

        // Fully 3D.
        src.spatialBlend = 1f;
        // Replaced at runtime by the entrance sound's rolloff, scaled, when that is found.
        src.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
        src.minDistance = 4f;
        src.maxDistance = FallbackReach;
        src.volume = 0.6f;

        // No doppler, so the pitch stays steady while players move.
        src.dopplerLevel = 0f;
        AudioOcclusion.Add(go, false, false);
        AudioCull.Add(go, 160);
        go.AddComponent<SyncPing>();
    }

    private void Start()
    {
        // Every new ping starts closed until Enabled is set again.
        Enabled = false;
        src = GetComponent<AudioSource>();
        var clip = HumLibrary.Ping;
        // With no source or clip it stays silent, and Update returns early.
        if (src == null || clip == null) return;

        var fan = FindVanillaFan();
        if (fan != null)
        {
            // The entrance sound's rolloff, scaled by ReachScale.
            src.rolloffMode = fan.rolloffMode;
            if (fan.rolloffMode == UnityEngine.AudioRolloffMode.Custom)
                src.SetCustomCurve(UnityEngine.AudioSourceCurveType.CustomRolloff, fan.GetCustomCurve(UnityEngine.AudioSourceCurveType.CustomRolloff));
            // Example: an entrance sound of 5 to 30 m gives 8 to 48 m.
            src.minDistance = fan.minDistance * ReachScale;
            src.maxDistance = fan.maxDistance * ReachScale;
        }

        src.clip = clip;
        src.mute = true; // opened by Update while Enabled
        Resync();
        // Always playing; muting and unmuting keeps it on the shared clock.
        src.Play();
    }

    // Every frame: follows Enabled, and resyncs whenever the ping is opened.
    private void Update()
    {
        if (src == null || src.clip == null) return;
        // Mute equal to Enabled means the two are out of step. Opening the ping also puts it back
        // on the clock.
        if (src.mute == Enabled)
        {
            src.mute = !Enabled;
            if (Enabled) Resync();
        }
    }

    // Which point of the loop the shared clock is at.
    private void Resync()
    {
        // The double modulo keeps the time in [0, length) for a negative clock: -1 with length 4
        // gives 3.
        src.time = (float)(((SharedRandom.Clock % src.clip.length) + src.clip.length) % src.clip.length);
    }

    // The entrance sound is the looping source that reaches furthest among the tiles of the first node of
    // the vanilla "Level1" flow. Searched once; cached either way.
    private static AudioSource FindVanillaFan()
    {
        // Static and cached even when nothing was found, so it is never searched again in later
        // rounds.
        if (searched) return vanillaFan;
        searched = true;
        var rm = RoundManager.Instance;
        if (rm == null || rm.dungeonFlowTypes == null) return null;

        foreach (var ti in rm.dungeonFlowTypes)
        {
            var df = ti != null ? ti.dungeonFlow : null;
            // Only flows named with "Level1" that have nodes, and only their first node.
            if (!(df != null && df.name.Contains("Level1") && df.Nodes != null && df.Nodes.Count > 0)) continue;
            foreach (var set in df.Nodes[0].TileSets)
            {
                if (set == null) continue;
                foreach (var w in set.TileWeights.Weights)
                {
                    if (w?.Value == null) continue;
                    foreach (var s in w.Value.GetComponentsInChildren<AudioSource>(true))
                        if (s.loop && s.clip != null && (vanillaFan == null || s.maxDistance > vanillaFan.maxDistance))
                            vanillaFan = s;
                }
            }
        }

        Plugin.Log.LogInfo(vanillaFan != null
            ? $"[SyncPing] the facility entrance's sound is '{vanillaFan.clip.name}' ({vanillaFan.rolloffMode}, {vanillaFan.minDistance:0.#}-{vanillaFan.maxDistance:0.#} m): the ping reaches {ReachScale:0.#}x that."
            : $"[SyncPing] the facility entrance's sound was not found: the ping reaches {FallbackReach:0} m.");
        return vanillaFan;
    }
}
