using System;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0;

// A speaker that plays music in step with a shared clock. Broadcast speakers follow one seeded
// timeline, fixed speakers play their own track in rare slots, loop speakers repeat a home track.
// The speaker's track rides in the GameObject name.
internal sealed class MusicSpeaker : MonoBehaviour
{
    public const string FixedPrefix = "MusicSpeakerFixed:";
    public const string LoopPrefix = "MusicSpeakerLoop:";
    private AudioSource src;
    private SoundMuffle muffle;
    private const float LoopVolume = 0.6f;   // the house/arcade perpetual one, quieter than a broadcast
    private const float AltBoost = 1.2f;     // Still Life 3 gets a boost
    private const float HomeGapMin = 4f;
    private const float HomeGapMax = 8f;     // house/arcade loop rooms share one off-screen home track
    private const float LoopQuietRange = 25f; // a loop speaker this close quiets a fixed one with the same track
    private const float FirstWall = 72f / 100f; // muffling per wall/floor between speaker and listener
    private const float PerWall = 45f / 100f;
    private const float PerFloor = 30f / 100f;
    private const float FloorBand = 2.5f;
    private const string LightsOutTrack = "Still Life Pt. 2";
    internal const string AltTrack = "Still Life 3";

    // Chance per map that OldHome loops "Still Life 3" instead.
    private const double HouseAltChance = 0.5;
    private string fixedTrack;  // null = broadcast; otherwise the one song this speaker always plays
    private AudioClip fixedClip;
    private float? floorY;
    private const float HearRange = 80f;
    private const float FadeSpeed = 0.8f;
    private const float ResyncTolerance = 0.35f;              // only nudge the position on a real drift; every clock-correction seeds a brief crackle
    private static readonly List<MusicSpeaker> fixedAll = new(); // every enabled fixed or loop speaker
    private const double SlotSeconds = 180d;
    private const double SlotChance = 0.12;
    private static double timelineEnd;
    private static readonly List<(double start, int i)> timeline = new();
    private static int timelineSeed = int.MinValue;
    private static int timelineClips = -1;
    private static System.Random timelineRng;
    private static bool fixedNear; // any fixed speaker in earshot this frame (for the deferral)
    private static int fixedNearFrame = -1;

    internal static double Clock
    {
        get
        {
            var nm = NetworkManager.Singleton;
            // Server time while networking, so every client reads the same clock; local time
            // otherwise.
            return nm != null && nm.IsListening ? nm.ServerTime.Time : Time.timeAsDouble;
        }
    }

    private static PlayerControllerB LocalPlayer()
    {
        var gnm = GameNetworkManager.Instance;
        var local = gnm != null ? gnm.localPlayerController : null;
        // Spectating: follow the spectated player so speakers near them keep playing while we watch.
        if (local != null && local.isPlayerDead && local.spectatedPlayerScript != null)
            local = local.spectatedPlayerScript;
        return local;
    }

    private static bool FixedInEarshot(Vector3 player)
    {
        // One scan per frame, shared by every speaker that asks.
        if (fixedNearFrame == Time.frameCount) return fixedNear;
        fixedNearFrame = Time.frameCount;
        fixedNear = false;
        foreach (var s in fixedAll)
            if (s != null && s.fixedClip != null &&
                Vector3.Distance(s.transform.position, player) < HearRange)
            { fixedNear = true; break; }
        return fixedNear;
    }

    private void Awake()
    {
        src = GetComponent<AudioSource>();
        if (name.StartsWith(FixedPrefix))
        {
            // Instantiated copies carry "(Clone)" in the name; strip it so the track name matches.
            fixedTrack = name.Substring(FixedPrefix.Length).Replace("(Clone)", "").Trim();
        }
        else if (name.StartsWith(LoopPrefix))
        {
            fixedTrack = name.Substring(LoopPrefix.Length).Replace("(Clone)", "").Trim();
            loop = true;
        }
    }

    private void OnEnable()
    {
        if (fixedTrack != null) fixedAll.Add(this);
    }

    private void OnDisable() => fixedAll.Remove(this);

    private static AudioClip AltClip => altClip != null ? altClip : altClip = ClipFor(AltTrack);

    private static AudioClip ClipFor(string track)
    {
        if (track == "Still Life Slowed") return MusicLibrary.Slowed;
        foreach (var c in MusicLibrary.Clips)
        {
            if (c == null) continue;
            // A "_lofi" clip matches its plain track name; 5 is the suffix length.
            var n = c.name.EndsWith("_lofi") ? c.name.Substring(0, c.name.Length - 5) : c.name;
            if (n == track) return c;
        }
        return null;
    }

    /// <summary>For a "Still Life Pt. 2" speaker: defer to a "Still Life" speaker in range
    /// while that one is playing.</summary>
    private string DeferredTrack(double now)
    {
        if (fixedTrack != LightsOutTrack) return null;
        // Worked out once per speaker. Speakers enabled later are not counted.
        if (!nearDefault.HasValue)
        {
            nearDefault = false;
            foreach (var s in fixedAll)
                if (s != null && s != this && s.fixedTrack == "Still Life" &&
                    Vector3.Distance(s.transform.position, transform.position) < HearRange)
                { nearDefault = true; break; }
        }
        if (!nearDefault.Value) return null;
        var other = ClipFor("Still Life");
        if (other == null || !TrackPlaying("Still Life", other.length, now, out _)) return null;
        return "Still Life";
    }

    private static AudioClip altClip;
    internal static int StableHash(string s)
    {
        unchecked
        {
            // 32-bit FNV-1a over the characters. Unchecked lets the multiply wrap, so every client
            // gets the same value for a track name.
            var h = (int)2166136261;
            foreach (var ch in s) h = (h ^ ch) * 16777619;
            return h;
        }
    }

    // Slot scheduling per fixed track: a 12% roll once per 3-minute slot, seeded by map and
    // track so every speaker for a track agrees; a slot may play Still Life 3 instead.
    sealed class Schedule
    {
        public System.Random Rng;
        public double Next;
        public int Seed;
        public bool Alt;
        public double Start = -1, End = -1;
    }
    private static readonly Dictionary<string, Schedule> schedules = new();

    private static bool TrackPlaying(string track, float length, double now, out double started) => TrackPlaying(track, length, now, out started, out _);
    private static bool TrackPlaying(string track, float length, double now, out double started, out bool alt)
    {
        var seed = (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) * 31 + StableHash(track);
        // Rebuild from tick zero when the map seed changes or the clock has moved back more than
        // one slot. Replaying the same seeded rolls from zero gives every client the same slots
        // for any time.
        if (!schedules.TryGetValue(track, out var s) || s.Seed != seed || now < s.Next - SlotSeconds - 1d)
            schedules[track] = s = new Schedule { Rng = new System.Random(seed), Next = 0, Seed = seed };
        while (s.Next <= now)
        {
            // A slot rolls only once the previous play has ended, so a track longer than 180 s
            // never overlaps itself. The rolls it skips shift the rest of the sequence, so clip
            // lengths must match on every client.
            if (s.Next >= s.End && s.Rng.NextDouble() < SlotChance)
            {
                var alt2 = track != AltTrack && track != "Still Life Slowed" ? ClipFor(AltTrack) : null;
                // This second roll happens only when the Still Life 3 clip exists, so the roll
                // sequence also depends on that clip being present.
                s.Alt = alt2 != null && s.Rng.NextDouble() < SpeakerAltChance;
                s.Start = s.Next;
                s.End = s.Next + (s.Alt ? alt2.length : length);
            }
            s.Next += SlotSeconds;
        }
        started = s.Start;
        alt = s.Alt;
        // The last 0.05 s counts as ended, so a clip is never restarted in its final frames.
        return now >= s.Start && now < s.End - 0.05;
    }

    private static double homeEnd;
    private static System.Random homeRng;
    private static readonly List<double> homeStarts = new();
    private static int homeSeed = int.MinValue;
    private static float homeLength = -1f;

    // Houses/arcades: one shared track, off-screen everywhere. Its start times follow the same
    // rule as the shared broadcast timeline - a pure function of the round seed and time - so
    // every speaker in every loop room stays locked to it.
    private static bool HomeLoopAt(double t, float length, out float offset)
    {
        offset = 0f;
        var seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        if (seed != homeSeed || length != homeLength)
        {
            homeSeed = seed;
            homeLength = length;
            homeStarts.Clear();
            homeRng = new System.Random(seed * 31 + 1213);
            homeEnd = 0;
        }
        // Extend the start list to one second past t, so the lookup below always finds the entry
        // covering t.
        while (homeEnd <= t + 1.0)
        {
            homeStarts.Add(homeEnd);
            // Example: a 120 s track gives a next start 124 to 128 s after this one.
            homeEnd += length + HomeGapMin + homeRng.NextDouble() * (HomeGapMax - HomeGapMin);
        }
        // Keep only the newest 64 entries. A t earlier than the kept window finds no entry and
        // reads as silence.
        if (homeStarts.Count > 64) homeStarts.RemoveRange(0, homeStarts.Count - 64);
        for (var i = homeStarts.Count - 1; i >= 0; i--)
        {
            if (t < homeStarts[i]) continue;
            offset = (float)(t - homeStarts[i]);
            return offset < length - 0.05f;
        }
        return false;
    }

    // Chance that a fixed track's slot plays Still Life 3 instead.
    private const double SpeakerAltChance = 0.15;

    private static AudioClip BroadcastAt(double t, out float offset)
    {
        offset = 0f;
        var seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        var count = MusicLibrary.Clips.Count;
        if (count == 0) return null;
        if (seed != timelineSeed || count != timelineClips)
        {
            timelineSeed = seed;
            timelineClips = count;
            timeline.Clear();
            timelineRng = new System.Random(seed * 31 + 977);
            timelineEnd = 0;
        }
        // Gaps are at least 5 s, and max is never below min. A config change affects only entries
        // generated after it.
        var minGap = Mathf.Max(5f, Plugin.CfgMusicGapMin.Value);
        var maxGap = Mathf.Max(minGap, Plugin.CfgMusicGapMax.Value);
        var lastPick = timeline.Count > 0 ? timeline[timeline.Count - 1].i : -1;
        while (timelineEnd <= t + 1.0)
        {
            var start = timelineEnd + minGap + timelineRng.NextDouble() * (maxGap - minGap);
            var i = timelineRng.Next(count);
            // Never pick the same clip twice in a row; shift to the next index instead.
            if (count > 1 && i == lastPick) i = (i + 1) % count;
            timeline.Add((start, i));
            lastPick = i;
            var cl = MusicLibrary.Clips[i];
            // A missing clip still reserves 60 s, so the timeline keeps advancing.
            timelineEnd = start + (cl != null ? cl.length : 60f);
        }
        if (timeline.Count > 64) timeline.RemoveRange(0, timeline.Count - 64);
        for (var i = timeline.Count - 1; i >= 0; i--)
        {
            var e = timeline[i];
            if (t < e.start) continue;
            var c = MusicLibrary.Clips[e.i];
            // A missing clip, or a time past the clip's end, is a silent gap.
            if (c == null || t >= e.start + c.length - 0.05f) return null;
            offset = (float)(t - e.start);
            return c;
        }
        return null;
    }

    private void Update()
    {
        if (src == null) return;
        var now = Clock;
        var vol = Plugin.CfgMusicVolume.Value;
        var local = LocalPlayer();
        var audible = vol > 0f && local != null && local.isInsideFactory &&
                      Vector3.Distance(transform.position, local.transform.position) < HearRange &&
                      SameFloor(local.transform.position.y);

        AudioClip play = null;
        float offset = 0f;
        if (audible)
        {
            if (loop)
            {
                if (fixedClip == null)
                {
                    fixedClip = ClipFor(fixedTrack);
                    // OldHome loops Still Life 3 instead on some maps (one coin per map).
                    var seed0 = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
                    // Seeded only by the map, so all clients take the same coin. The result is
                    // cached in fixedClip, so it is taken once per speaker.
                    if (fixedTrack == "OldHome" && new System.Random(seed0 * 31 + 4421).NextDouble() < HouseAltChance &&
                        ClipFor(AltTrack) != null)
                        fixedClip = ClipFor(AltTrack);
                }
                // Loop speakers fall silent while room-sync or Christmas tree music is audible.
                if (fixedClip != null &&
                    !RoomSpeakerSync.Audible && !ChristmasTreeMusic.Audible &&
                    HomeLoopAt(now, fixedClip.length, out offset)) play = fixedClip;
            }
            else if (InLoopRoom(local.transform.position))
            {
                // Inside a loop room only that room's own speakers play.
            }
            else if (fixedTrack == null || !NearLoop())
            {
                if (fixedTrack != null)
                {
                    if (fixedClip == null) fixedClip = ClipFor(fixedTrack);
                    var track = DeferredTrack(now) ?? fixedTrack;
                    var clip = track == fixedTrack ? fixedClip : ClipFor(track);
                    // A slot may play Still Life 3 in place of the track.
                    if (clip != null && !RoomSpeakerSync.Audible && !ChristmasTreeMusic.Audible &&
                        TrackPlaying(track, clip.length, now, out var started, out var alt))
                    {
                        // Offset counts from the slot start. If the alt clip is missing, the
                        // slot's own clip plays.
                        play = alt ? (AltClip ?? clip) : clip; offset = (float)(now - started);
                    }
                }
                else if (!FixedInEarshot(local.transform.position) && !RoomSpeakerSync.Audible && !ChristmasTreeMusic.Audible) play = BroadcastAt(now, out offset);
            }
        }

        if (play == null)
        {
            if (src.isPlaying)
            {
                // Fades at 0.8 per second, so a full-volume source takes 1.25 s to go silent
                // before stopping.
                src.volume = Mathf.MoveTowards(src.volume, 0f, FadeSpeed * Time.deltaTime);
                if (src.volume <= 0f) src.Stop();
            }
            return;
        }
        if (src.clip != play || !src.isPlaying)
        {
            src.Stop();
            src.clip = play;
            src.loop = false;
            // Start silent and fade in through the volume step below.
            src.volume = 0f;
            // Clamp so a late join cannot seek past the clip's end.
            src.time = Mathf.Clamp(offset, 0f, play.length - 0.05f);
            Plugin.Log.LogInfo($"[Speakers] {name} starts {play.name} at {src.time:0.0} s (shared clock {now:0.0})");
            src.Play();
        }
        else if (Mathf.Abs(src.time - offset) > ResyncTolerance && offset < play.length - 0.5f)
        {
            src.time = offset;
        }
        var target = (loop ? vol * LoopVolume : vol) * (play == AltClip ? AltBoost : 1f);
        if (muffle == null) muffle = GetComponent<SoundMuffle>();
        // Example: volume 1 on a loop speaker playing Still Life 3 gives 0.6 × 1.2 = 0.72. Two
        // walls and one floor give 0.72 × 0.72 × 0.45 × 0.30 ≈ 0.07.
        if (muffle != null && muffle.Walls + muffle.Floors > 0)
            target *= (muffle.Walls > 0 ? FirstWall * Mathf.Pow(PerWall, muffle.Walls - 1) : 1f)
                      * Mathf.Pow(PerFloor, muffle.Floors);
        src.volume = Mathf.MoveTowards(src.volume, Mathf.Min(1f, target), FadeSpeed * Time.deltaTime);
    }

    // The listener counts as on this speaker's floor within the floor band, or anywhere inside a
    // two-level room whose span covers the speaker's floor.
    private bool SameFloor(float y)
    {
        if (!floorY.HasValue)
        {
            var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // Floor height is found once: the ground up to 15 m below, else 3 m under the speaker.
            floorY = Physics.Raycast(transform.position, Vector3.down, out var hit, 15f, mask, QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : transform.position.y - 3f;
        }
        if (Mathf.Abs(y - floorY.Value) < FloorBand) return true;
        var playerSpan = PlayerSpan();
        // In a two-level room, the speaker's floor counts if it lies from 2.5 m below the room's
        // bottom up to its top.
        return playerSpan.HasValue && floorY.Value > playerSpan.Value.min.y - FloorBand &&
               floorY.Value < playerSpan.Value.max.y;
    }

    // Bounds of the two-level room the local player stands in, once per frame.
    private static Bounds? PlayerSpan()
    {
        if (spanFrame == Time.frameCount) return span;
        spanFrame = Time.frameCount;
        span = null;
        var local = LocalPlayer();
        var rm = RoundManager.Instance;
        var dungeon = rm != null && rm.dungeonGenerator != null ? rm.dungeonGenerator.Generator.CurrentDungeon : null;
        if (local == null || dungeon == null) return null;
        // Built once, from templates with a drop.
        if (twoLevel == null)
        {
            twoLevel = new HashSet<string>();
            foreach (var kv in TileFactory.TemplateSpec)
                if (kv.Key != null && kv.Value.Drop > 0f) twoLevel.Add(kv.Key.name);
        }
        var pos = local.transform.position;
        foreach (var tile in dungeon.AllTiles)
        {
            if (tile == null) continue;
            // The first tile holding the player wins, and it counts only if its template is
            // two-level.
            if (tile.Bounds.Contains(pos) && twoLevel.Contains(tile.name.Replace("(Clone)", "").Trim()))
            { span = tile.Bounds; break; }
        }
        return span;
    }

    // Called once per dungeon generation: each SpeakerUnitDormant spot rolls once.
    internal static void ActivateSpeakers(DunGen.Dungeon dungeon)
    {
        if (dungeon == null) return;
        // Same seed and tile order on every client, so all clients switch on the same spots.
        var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 7177);
        var chance = Mathf.Clamp01(Plugin.CfgSpeakerChance.Value);
        var on = 0;
        var dormant = 0;
        var spots = new List<GameObject>();  // level-0 spots stay eligible for sparking on
        var spawned = false;
        foreach (var tile in dungeon.AllTiles)
        {
            if (tile == null) continue;
            var l0 = tile.name.StartsWith("L0D_");
            foreach (var tr in tile.GetComponentsInChildren<Transform>(true))
            {
                if (!tr.name.StartsWith("SpeakerUnitDormant")) continue;
                dormant++;
                if (l0) spots.Add(tr.gameObject);
                // Spots in L0D_ tiles get twice the chance, capped at 1.
                if (rng.NextDouble() < (l0 ? Mathf.Clamp01(chance * 2f) : chance))
                {
                    tr.gameObject.SetActive(true);
                    on++;
                    spawned |= l0;
                }
            }
        }
        // If no L0D_ spot came on, force one on. The extra draw comes from the same rng, so all
        // clients still agree.
        if (!spawned && spots.Count > 0)
        {
            spots[rng.Next(spots.Count)].SetActive(true);
            on++;
        }
        Plugin.Log.LogInfo($"[Speakers] {on} speaker(s) switched on out of {dormant} open-room spots this round.");
    }

    // Names of room templates with a drop (two levels). Cached: the map is final by the time
    // anything looks this up.
    private static HashSet<string> twoLevel;
    private static Bounds? span;
    private static int spanFrame = -1;
    private static bool InLoopRoom(Vector3 p)
    {
        foreach (var s in fixedAll)
        {
            if (s == null || !s.loop) continue;
            // The tile is looked up lazily and kept.
            if (s.room == null) s.room = s.GetComponentInParent<Tile>();
            if (s.room != null && s.room.Bounds.Contains(p)) return true;
        }
        return false;
    }

    // A fixed speaker stays quiet while a loop speaker with the same track is close by.
    private bool NearLoop()
    {
        if (!nearLoop.HasValue)
        {
            nearLoop = false;
            foreach (var s in fixedAll)
                if (s != null && s != this && s.loop && s.fixedTrack == fixedTrack &&
                    Vector3.Distance(s.transform.position, transform.position) < LoopQuietRange)
                { nearLoop = true; break; }
        }
        return nearLoop.Value;
    }
    private bool? nearLoop;
    private Tile room;                                        // the tile this speaker sits in
    private bool? nearDefault;

    private bool loop;
}
