/*
 * Holds the Bacteria's BepInEx settings, keeps pieces of a kill pinned to a corpse's bones, and
 * reacts when a door opens beside a Bacteria. BacteriaConfig.Bind must run before anything reads
 * its static entries. Some entries are rewritten right after binding when their stored value
 * matches particular numbers. BodyPieces is prepared with Init and Follow. After that, each
 * LateUpdate re-poses the followed transforms from their bones and shows or hides its child
 * objects along with the body. BacteriaDoorBash patches enemy door opening and sets HomeDoor hooks
 * through RegisterHomeDoors. Both paths end in one Bash routine, which picks a nearby living
 * Bacteria from BacteriaAI.All.
 */
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace BackroomsLevel0.Bacteria;

// Keeps the pieces of a kill on the bones of its dead body, and hides them while that body is gone.
internal sealed class BodyPieces : MonoBehaviour
{
    /// <summary>
    /// Each entry holds a followed transform, the bones it hangs from, its position in each bone's
    /// local space, and its rotation relative to each bone. The three arrays share the bones'
    /// indices.
    /// </summary>
    private readonly List<(Transform, Transform[], Vector3[], Quaternion[])> followers = new List<(Transform, Transform[], Vector3[], Quaternion[])>();
    private DeadBodyInfo body;

    /// <summary>
    /// Must be called before the first LateUpdate. With no body set, that frame destroys this
    /// object.
    /// </summary>
    internal void Init(DeadBodyInfo owner) => body = owner;

    /// <summary>
    /// Captures the stand's pose relative to each bone at the moment of the call, so the stand must
    /// already sit where it should stay on the body.
    /// </summary>
    internal void Follow(Transform stand, List<Transform> by)
    {
        Vector3[] mark = new Vector3[by.Count];
        Quaternion[] pose = new Quaternion[by.Count];
        for (int i = 0; i < by.Count; i++)
        {
            // The stand's position expressed in this bone's local space. TransformPoint in
            // LateUpdate reverses this.
            mark[i] = by[i].InverseTransformPoint(stand.position);
            // The rotation that, applied after the bone's world rotation, gives back the stand's
            // current rotation.
            pose[i] = Quaternion.Inverse(by[i].rotation) * stand.rotation;
        }
        // ToArray copies the bone list, so later edits to the caller's list don't change what is
        // followed.
        followers.Add((stand, by.ToArray(), mark, pose));
    }

    /// <summary>
    /// LateUpdate runs after animation, so the bones are already posed for this frame when the
    /// pieces are placed.
    /// </summary>
    private void LateUpdate()
    {
        // Unity's null check is also true for a destroyed body. When the body is gone for good,
        // the pieces go with it.
        if (body == null)
        {
            Destroy(gameObject);
            return;
        }
        if (transform.parent != body.transform.parent)
        {
            // Keeps this object under the same parent as the body. Passing true keeps the pieces'
            // world positions, so they don't jump when reparented.
            transform.SetParent(body.transform.parent, true);
        }
        var gone = !body.gameObject.activeInHierarchy || body.deactivated;
        // Walks only direct children of this object. Followed stands outside it are moved but
        // never hidden.
        foreach (Transform piece in transform)
        {
            // SetActive is called only when the state actually differs.
            if (piece.gameObject.activeSelf != !gone)
            {
                piece.gameObject.SetActive(!gone);
            }
        }
        if (gone)
        {
            // Hidden pieces are left where they were and are not re-posed.
            return;
        }
        foreach (var (stand, by, mark, pose) in followers)
        {
            if (stand == null)
            {
                // A destroyed stand is skipped but stays in the list.
                continue;
            }
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            int count = 0;
            for (int i = 0; i < by.Length; i++)
            {
                if (by[i] == null)
                {
                    continue;
                }
                // Rebuilds the stand's world rotation from this bone's current rotation.
                Quaternion turn = by[i].rotation * pose[i];
                position += by[i].TransformPoint(mark[i]);
                // Incremental Slerp keeps a running average of the rotations. The second rotation
                // is blended at 1/2, the third at 1/3. With two bones the result is the halfway
                // rotation.
                rotation = count == 0 ? turn : Quaternion.Slerp(rotation, turn, 1f / (count + 1));
                count++;
            }
            // If every bone is destroyed, count stays 0 and the stand keeps its last pose instead
            // of dividing by zero.
            if (count > 0)
            {
                // Position is the mean of the per-bone positions, counting only bones still alive.
                stand.SetPositionAndRotation(position / count, rotation);
            }
        }
    }
}

/// <summary>
/// Static entries shared by all Bacteria code. They are null until Bind has run.
/// </summary>
internal static class BacteriaConfig
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> GuaranteeNest;
    internal static ConfigEntry<float> NoNestChance, SecondNestChance, MinRoomSize, MinNestSpacing;
    internal static ConfigEntry<int> Health;
    internal static ConfigEntry<float> Height, HearingMultiplier, HearingThreshold, TrackRange, SightRange, CloseSenseRange, GiveUpSeconds, NoiseGuessError, FarHearingInterval, WalkingAudible, AngerRange, ChaseHearing, ScentSeconds, VibrationRange;
    internal static ConfigEntry<float> RoamSpeed, HuntSpeed, ChaseSpeed, ChaseSpeedOfSprint, ChaseAcceleration, WakeSeconds, DragSeconds;
    internal static ConfigEntry<float> Volume;

    internal static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Bacteria", "Enabled", true, "Master switch (host): false = no nests and no Bacteria spawn at all. To take the Bacteria out of the build entirely, set IncludeBacteria to false in BackroomsLevel0.csproj.");
        GuaranteeNest = cfg.Bind("Bacteria Nests", "GuaranteeNest", true, "Currently ignored: about 65% of landings in The Complex get one nest, the rest none.");
        NoNestChance = cfg.Bind("Bacteria Nests", "NoNestChance", 0.10f, "Chance (0-1) a map has no nest at all (ignored while GuaranteeNest is on).");
        SecondNestChance = cfg.Bind("Bacteria Nests", "SecondNestChance", 0.25f, "Chance (0-1) a map with a nest gets a second one (never more than two).");
        MinRoomSize = cfg.Bind("Bacteria Nests", "MinRoomSize", 6f, "Smallest room (m, both sides) a nest can take over.");
        MinNestSpacing = cfg.Bind("Bacteria Nests", "MinNestSpacing", 40f, "Two nests are at least this far apart (m).");
        Height = cfg.Bind("Bacteria Body", "Height", 3.9f, "How tall it stands fully upright (m), a good deal over twice a player. It hunches under low ceilings and through doorways.");
        Health = cfg.Bind("Bacteria Body", "Health", 6, "Hits it takes to kill (a shovel hit is 1).");
        HearingMultiplier = cfg.Bind("Bacteria Senses", "HearingMultiplier", 1.125f, "How much farther than a vanilla enemy it hears each noise (a sprinting footstep reaches enemies 22 m away, so 1.125 = about 25 m; the loudest noises about 30 m). Walls halve it.");
        HearingThreshold = cfg.Bind("Bacteria Senses", "HearingThreshold", 0.10f, "Faintest noise (loudness after distance falloff) it reacts to. Higher = it misses quiet, distant sounds.");
        NoiseGuessError = cfg.Bind("Bacteria Senses", "NoiseGuessError", 3f, "How far off its guess of where a sound came from can be, in metres per 10 m of distance (beyond 6 m; closer it is spot on). 0 = always exact.");
        FarHearingInterval = cfg.Bind("Bacteria Senses", "FarHearingInterval", 2.5f, "Beyond TrackRange it only picks out its target's sounds this often (s), and stalks toward them instead of running.");
        TrackRange = cfg.Bind("Bacteria Senses", "TrackRange", 12f, "While locked onto a sprinting player it hears their every move within this range (m). Walls halve it. A crouching player who moves slowly or stands still goes silent.");
        WalkingAudible = cfg.Bind("Bacteria Senses", "WalkingAudible", 0.45f, "Share of TrackRange at which it can still follow a player who is walking rather than sprinting (0.45 of 12 m = 5.4 m).");
        // A stored value of exactly 2.5 or 1.5 is replaced by 1.125. Setting Value writes it back
        // to the config entry, so later reads see the replacement.
        if (Mathf.Approximately(HearingMultiplier.Value, 2.5f) || Mathf.Approximately(HearingMultiplier.Value, 1.5f))
        {
            HearingMultiplier.Value = 1.125f;
        }
        if (Mathf.Approximately(HearingThreshold.Value, 0.05f))
        {
            HearingThreshold.Value = 0.10f;
        }
        if (Mathf.Approximately(TrackRange.Value, 18f))
        {
            TrackRange.Value = 12f;
        }
        if (Mathf.Approximately(Height.Value, 3.4f))
        {
            Height.Value = 3.9f;
        }
        // The range checks in this method follow the same pattern: a matching stored value is
        // swapped for the listed default before any gameplay reads it.
        SightRange = cfg.Bind("Bacteria Senses", "SightRange", 9f, "It is mostly blind: it only sees this far (m), in a narrow cone.");
        CloseSenseRange = cfg.Bind("Bacteria Senses", "CloseSenseRange", 4f, "Within this range (m) it senses any player who isn't crouched and still (half this for those who are).");
        ChaseHearing = cfg.Bind("Bacteria Senses", "ChaseHearing", 16f, "Mid-chase it hears the player it's after running within this range (m); walking 0.6x, crouch-walking 0.3x, standing still 0.15x. Walls between you cut it to 0.7x.");
        VibrationRange = cfg.Bind("Bacteria Senses", "VibrationRange", 20f, "It feels running footsteps through the floor within this range (m), through walls too (not from another floor). Each one draws it toward the runner; close up (AngerRange) it charges.");
        ScentSeconds = cfg.Bind("Bacteria Senses", "ScentSeconds", 3f, "After it loses a chase target it still follows the exact way they went for this long (s) before it has to guess.");
        GiveUpSeconds = cfg.Bind("Bacteria Senses", "GiveUpSeconds", 30f, "It forgets a locked-on player after this long without sensing or hearing them (s).");
        if (Mathf.Approximately(ChaseHearing.Value, 22f))
        {
            ChaseHearing.Value = 16f;
        }
        if (Mathf.Approximately(ScentSeconds.Value, 5f))
        {
            ScentSeconds.Value = 3f;
        }
        if (Mathf.Approximately(GiveUpSeconds.Value, 65f))
        {
            GiveUpSeconds.Value = 30f;
        }
        AngerRange = cfg.Bind("Bacteria Senses", "AngerRange", 10f, "A player making a noise this close (m, for a sprinting footstep; scaled by loudness: walking about 0.7x, shouting, a boombox or an airhorn up to 2.2x; walls halve it) enrages it at once, whatever it was doing.");
        RoamSpeed = cfg.Bind("Bacteria Movement", "RoamSpeed", 3f, "Walking speed while searching (m/s).");
        HuntSpeed = cfg.Bind("Bacteria Movement", "HuntSpeed", 4.5f, "Speed while stalking toward the last place it heard someone (m/s).");
        ChaseSpeedOfSprint = cfg.Bind("Bacteria Movement", "ChaseSpeedOfSprint", 0.80f, "Its top chase speed as a share of a player's full, unloaded sprint (read off the player). Under 1: someone sprinting flat out on a straight slowly gets away, until their stamina runs out; loot weighs them down below it. It also loses speed taking sharp corners.");
        // Stored values of 0.95, 0.90 and 0.85 all collapse to 0.80.
        if (Mathf.Approximately(ChaseSpeedOfSprint.Value, 0.95f) || Mathf.Approximately(ChaseSpeedOfSprint.Value, 0.90f) || Mathf.Approximately(ChaseSpeedOfSprint.Value, 0.85f))
        {
            ChaseSpeedOfSprint.Value = 0.80f;
        }
        ChaseSpeed = cfg.Bind("Bacteria Movement", "ChaseSpeed", 12f, "Hard cap on its running speed (m/s), whatever ChaseSpeedOfSprint works out to.");
        if (Mathf.Approximately(ChaseSpeed.Value, 9f))
        {
            ChaseSpeed.Value = 12f;
        }
        ChaseAcceleration = cfg.Bind("Bacteria Movement", "ChaseAcceleration", 3.5f, "How fast it builds back up to full speed (m/s per second), from a standstill or after losing speed in a sharp turn.");
        DragSeconds = cfg.Bind("Bacteria Movement", "DragSeconds", 120f, "Longest it drags the top half of a kill (s). It takes it back to its nest and drops it there, or drops it at once to go after someone; this is only a safety limit.");
        if (Mathf.Approximately(DragSeconds.Value, 25f))
        {
            DragSeconds.Value = 120f;
        }
        WakeSeconds = cfg.Bind("Bacteria Movement", "WakeSeconds", 7f, "How long it takes to tear itself out of the nest (s).");
        if (Mathf.Approximately(WakeSeconds.Value, 4.5f))
        {
            WakeSeconds.Value = 7f;
        }
        Volume = cfg.Bind("Bacteria Audio", "Volume", 1f, "Volume of its footsteps, roars and nest sounds.");
    }
}

// When a door opens right next to a Bacteria it bashes it: a door sound, a heavy step, a camera shake for
// players nearby on the same floor, and a stagger.
[HarmonyPatch(typeof(DoorLock), "OpenDoorAsEnemy")]
internal static class BacteriaDoorBash
{
    private const float Near = 4.5f;

    internal static void RegisterHomeDoors()
    {
        // A Bacteria counts as always barging through doors unless it is asleep.
        HomeDoor.AlwaysBarges = e => e is BacteriaAI a && !a.Asleep;
        // A barge at a HomeDoor reuses the same bash reaction as a vanilla door.
        HomeDoor.Barged = (door, src) => Bash(door, src, "a door");
    }

    [HarmonyPostfix]
    private static void Postfix(DoorLock __instance, bool setOpen)
    {
        // Only door openings count, and nothing happens when no Bacteria exist.
        if (!setOpen || BacteriaAI.All.Count == 0 || __instance == null)
        {
            return;
        }
        AnimatedObjectTrigger trigger = __instance.GetComponent<AnimatedObjectTrigger>();
        // The door's own audio source is preferred for the bash sound when it has one.
        Bash(__instance.transform.position, trigger != null ? trigger.thisAudioSource : null, __instance.name);
    }

    private static void Bash(Vector3 door, AudioSource doorSrc, string name)
    {
        if (BacteriaAI.All.Count == 0)
        {
            return;
        }
        // Takes the first living Bacteria in range, in BacteriaAI.All order. Only one Bacteria
        // bashes per door.
        BacteriaAI shoulder = null;
        foreach (BacteriaAI ai in BacteriaAI.All)
        {
            // The reach grows with the Bacteria's Scale. For example, a Scale of 1.2 gives 4.5 ×
            // 1.2 = 5.4 m.
            if (ai != null && !ai.isEnemyDead && Vector3.Distance(ai.transform.position, door) < Near * ai.Scale)
            {
                shoulder = ai;
                break;
            }
        }
        if (shoulder == null)
        {
            return;
        }
        // Falls back to the Bacteria's own Sfx source when the door has no audio source.
        AudioSource where = doorSrc != null ? doorSrc : shoulder.Sfx;
        AudioClip clip = BacteriaSounds.Random(BacteriaSounds.DoorClips);
        if (where != null && clip != null)
        {
            where.PlayOneShot(clip, 1.6f * BacteriaConfig.Volume.Value);
            // Also sends the clip over walkie-talkies at the configured volume.
            WalkieTalkie.TransmitOneShotAudio(where, clip, BacteriaConfig.Volume.Value);
        }
        // The heavy step plays on the bass source, or on Sfx when the Bacteria has none.
        BacteriaSounds.Play(shoulder.bassSource != null ? shoulder.bassSource : shoulder.Sfx, BacteriaSounds.Random(BacteriaSounds.StepBass), 1.3f, 0.6f);
        // Only this machine's local player is checked, so each client shakes its own camera.
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && !local.isPlayerDead && HUDManager.Instance != null)
        {
            float far = Vector3.Distance(local.transform.position, door);
            // Within 4 m vertically counts as the same floor. Players on other floors get no
            // shake.
            bool level = Mathf.Abs(local.transform.position.y - door.y) < 4f;
            // Under 7 m uses ScreenShakeType.Small. From 7 m up to under 16 m uses
            // ScreenShakeType.Big.
            if (level && far < 7f)
            {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            }
            else if (level && far < 16f)
            {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            }
        }
        // The Bacteria that bashed the door is staggered whether or not any sound or shake played.
        shoulder.Staggered();
    }
}
