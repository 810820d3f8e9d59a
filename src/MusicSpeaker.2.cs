using System.Collections.Generic;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace BackroomsLevel0
{
    /// <summary>
    /// Background music broadcast from dungeon speaker units. Unmarked speakers follow one shared,
    /// seeded timeline; speakers marked in the hierarchy play a single fixed track on their own
    /// schedule or loop it in their room.
    /// </summary>
    internal sealed class MusicSpeaker : MonoBehaviour
    {
        // Hierarchy marker: "<Prefix><trackname>[(Clone)]" on a speaker GameObject = that exact
        // track.
        public const string FixedPrefix = "MusicSpeakerFixed:";

        // Same placement, but plays the track on a loop.
        public const string LoopPrefix = "MusicSpeakerLoop:";
        private const float LoopVolume = 1f;
        private const float LoopQuietRange = 25f;
        private const float FloorBand = 2.5f;
        private const string LightsOutTrack = "Still Life Pt. 2";
        private static readonly List<MusicSpeaker> fixedAll = new List<MusicSpeaker>();

        private float? floorY;
        private const float HearRange = 80f;
        private const float FadeSpeed = 0.8f;
        private const float ResyncTolerance = 0.35f;
        private static readonly List<System.ValueTuple<double, int>> timeline = new List<System.ValueTuple<double, int>>();
        private static double timelineEnd;
        private static int timelineSeed = int.MinValue;
        private static int timelineClips = -1;
        private static System.Random timelineRng;
        private static bool fixedNear;
        private static int fixedNearFrame = -1;

        private AudioSource src;
        private string fixedTrack;
        private AudioClip fixedClip;

        private bool? nearDefault;
        private bool loop;
        private DunGen.Tile room;
        private bool? nearLoop;

        private const double SlotSeconds = 180;
        private static readonly Dictionary<string, Schedule> schedules = new Dictionary<string, Schedule>();
        private const double SlotChance = 0.12;
        private static Bounds? span;
        private static int spanFrame = -1;
        private static HashSet<string> twoLevel;

        private sealed class Schedule
        {
            public System.Random Rng;
            public double Next;
            public int Seed;
            public double Start = -1;
            public double End = -1;
        }

        private void Awake()
        {
            src = GetComponent<AudioSource>();
            // "(Clone)" is stripped so instantiated copies resolve to the same track name.
            if (name.StartsWith(FixedPrefix)) { fixedTrack = name.Substring(FixedPrefix.Length).Replace("(Clone)", "").Trim(); }
            else if (name.StartsWith(LoopPrefix)) { fixedTrack = name.Substring(LoopPrefix.Length).Replace("(Clone)", "").Trim(); loop = true; }
        }

        private void OnEnable()
        { if (fixedTrack != null) { fixedAll.Add(this); } }

        private void OnDisable()
        { fixedAll.Remove(this); }

        internal static double Clock
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Server time while networked so every client reads the same clock; local time
                // otherwise.
                return nm != null && nm.IsListening ? nm.ServerTime.Time : Time.timeAsDouble;
            }
        }

        private static PlayerControllerB LocalPlayer()
        {
            // While dead, the camera is on the player being spectated, and that body is the one
            // still in the dungeon.
            PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Only a dead player with a spectated target is redirected; otherwise the local
            // player, or null before one exists.
            return p != null && p.isPlayerDead && p.spectatedPlayerScript != null ? p.spectatedPlayerScript : p;
        }

        // True when any fixed speaker with a loaded clip lies within hearing range of the player.
        // Computed once per frame, since each speaker otherwise walks the whole list again.
        private static bool FixedInEarshot(Vector3 player)
        {
            // Per-frame cache: the first speaker updated each frame computes it, the rest reuse
            // it.
            if (fixedNearFrame == Time.frameCount) { return fixedNear; }
            fixedNearFrame = Time.frameCount;
            fixedNear = false;
            foreach (MusicSpeaker m in fixedAll)
            { if (m != null && m.fixedClip != null && Vector3.Distance(m.transform.position, player) < HearRange) { fixedNear = true; break; } }
            return fixedNear;
        }

        private static AudioClip ClipFor(string track)
        {
            // "Still Life Slowed" maps to the library's slowed clip; every other track is matched
            // by clip name, ignoring a "_lofi" suffix.
            if (track == "Still Life Slowed") { return MusicLibrary.Slowed; }
            foreach (AudioClip c in MusicLibrary.Clips)
            {
                if (c == null) { continue; }
                string n = c.name.EndsWith("_lofi") ? c.name.Substring(0, c.name.Length - "_lofi".Length) : c.name;
                if (n == track) { return c; }
            }
            return null;
        }

        // A speaker marked with LightsOutTrack gives way to "Still Life" while a speaker marked
        // "Still Life" is within hearing range and that track is currently playing.
        private string DeferredTrack(double now)
        {
            if (fixedTrack != LightsOutTrack) { return null; }
            // Speakers do not move, so the nearby "Still Life" check is done once and cached.
            if (nearDefault == null)
            {
                nearDefault = false;
                foreach (MusicSpeaker m in fixedAll)
                { if (m != null && m != this && m.fixedTrack == "Still Life" && Vector3.Distance(m.transform.position, transform.position) < HearRange) { nearDefault = true; break; } }
            }
            if (nearDefault != true) { return null; }
            AudioClip c = ClipFor("Still Life");
            return c != null && TrackPlaying("Still Life", c.length, now, out _) ? "Still Life" : null;
        }

        // FNV-1a: stable across runs and sessions (GetHashCode is not), so a track's schedule is
        // the same plan for everyone in the session.
        internal static int StableHash(string s)
        {
            // FNV-1a 32-bit offset basis and prime, with multiplication wrapping in int.
            int h = unchecked((int)2166136261);
            foreach (char c in s) { unchecked { h = (h ^ c) * 16777619; } }
            return h;
        }

        private static bool TrackPlaying(string track, float length, double now, out double started)
        {
            // Per-track seed, e.g. map seed 5 gives 5 * 31 + StableHash(track); unchecked wraps on
            // overflow instead of throwing.
            int seed = unchecked((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) * 31 + StableHash(track));
            Schedule s;
            // The schedule is rebuilt when the seed changes or the clock has moved back more than
            // one slot, e.g. a new round or a server clock reset; replaying from slot 0 keeps
            // every client on the same roll sequence.
            if (!schedules.TryGetValue(track, out s) || s.Seed != seed || now < s.Next - SlotSeconds - 1)
            { schedules[track] = s = new Schedule { Rng = new System.Random(seed), Next = 0, Seed = seed }; }
            // Each slot may start the track once the previous play has ended.
            while (s.Next <= now)
            {
                // A slot only rolls once the previous play has ended, so plays of one track never
                // overlap; the roll is still consumed only on those slots, which every client
                // reaches in the same order.
                if (s.Next >= s.End && s.Rng.NextDouble() < SlotChance) { s.Start = s.Next; s.End = s.Next + length; }
                s.Next += SlotSeconds;
            }
            started = s.Start;
            // The last 0.05 s counts as ended so a speaker never starts a clip at its very end.
            return now >= s.Start && now < s.End - 0.05;
        }

        // Shared timeline seeded by the map seed: random gaps between plays, each play a random
        // clip. Clocks run in double to keep precision over long sessions.
        private static UnityEngine.AudioClip BroadcastAt(double t, out float offset)
        {
            offset = 0f;
            int n = MusicLibrary.Clips.Count;
            if (n == 0) { return null; }
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // A new map seed or a changed clip count invalidates every stored index, so the
            // timeline restarts from time 0 with a fresh generator.
            if (seed != timelineSeed || n != timelineClips)
            {
                timelineSeed = seed; timelineClips = n; timeline.Clear();
                // The timeline uses seed * 31 + 977, not the raw map seed, so its sequence differs
                // from the per-track schedules and the speaker activation rolls.
                timelineRng = new System.Random(seed * 31 + 977);
                timelineEnd = 0;
            }
            // Gaps are at least 5 s, and the maximum is raised to the minimum if configured lower,
            // so NextDouble * (gMax - gMin) is never negative.
            float gMin = Mathf.Max(5f, Plugin.CfgMusicGapMin.Value);
            float gMax = Mathf.Max(gMin, Plugin.CfgMusicGapMax.Value);
            // No two plays back-to-back: when the roll picks the last clip again, step to the next
            // one (a single track just repeats).
            int last = timeline.Count > 0 ? timeline[timeline.Count - 1].Item2 : -1;
            // The timeline is extended until its last play ends past t + 1, so the backward scan
            // below always finds the entry covering t or a gap before it.
            while (timelineEnd <= t + 1)
            {
                double s = timelineEnd + gMin + timelineRng.NextDouble() * (gMax - gMin);
                int ci = timelineRng.Next(n);
                if (n > 1 && ci == last) { ci = (ci + 1) % n; }
                timeline.Add(System.ValueTuple.Create(s, ci));
                last = ci;
                AudioClip cv = MusicLibrary.Clips[ci];
                // A missing clip still reserves 60 s so the timeline keeps advancing.
                timelineEnd = s + (cv != null ? cv.length : 60f);
            }
            // Keeps at most 64 entries; older plays are far behind any clock a speaker asks for,
            // and the generator state in timelineEnd and timelineRng is unaffected.
            if (timeline.Count > 64) { timeline.RemoveRange(0, timeline.Count - 64); }
            for (int i = timeline.Count - 1; i >= 0; --i)
            {
                System.ValueTuple<double, int> e = timeline[i];
                if (t < e.Item1) { continue; }
                AudioClip c = MusicLibrary.Clips[e.Item2];
                // Only the newest play starting at or before t can be current; if it has ended, t
                // is in a gap and nothing plays.
                if (c == null || t >= e.Item1 + c.length - 0.05) { return null; }
                offset = (float)(t - e.Item1);
                return c;
            }
            return null;
        }

        private void Update()
        {
            if (src == null) { return; }
            double now = Clock;
            float vol = Plugin.CfgMusicVolume.Value;
            PlayerControllerB p = LocalPlayer();
            bool want = vol > 0f && p != null && p.isInsideFactory
                && Vector3.Distance(transform.position, p.transform.position) < HearRange
                && SameFloor(p.transform.position.y);
            AudioClip clip = null;
            // A newly playing clip starts at the shared clock's position.
            float offset = 0f;
            if (want && loop)
            {
                // A loop speaker plays its track end-to-end, positioned by the shared clock modulo
                // the clip length.
                if (fixedClip == null) { fixedClip = ClipFor(fixedTrack); }
                // Room and tree music take precedence; the speaker fades out while either is
                // audible.
                if (fixedClip != null && !RoomSpeakerSync.Audible && !ChristmasTreeMusic.Audible)
                { clip = fixedClip; offset = (float)(now % fixedClip.length); }
            }
            else if (want && !InLoopRoom(p.transform.position))
            {
                // A fixed speaker stays quiet while a loop speaker of the same track is close by.
                if (fixedTrack == null || !NearLoop())
                {
                    if (fixedTrack != null)
                    {
                        if (fixedClip == null) { fixedClip = ClipFor(fixedTrack); }
                        string track = DeferredTrack(now) ?? fixedTrack;
                        // The deferred track needs its own clip lookup; the cached fixedClip
                        // belongs to fixedTrack only.
                        AudioClip tc = track == fixedTrack ? fixedClip : ClipFor(track);
                        if (tc != null && !RoomSpeakerSync.Audible && !ChristmasTreeMusic.Audible
                            && TrackPlaying(track, tc.length, now, out double began))
                        { clip = tc; offset = (float)(now - began); }
                    }
                    else if (!FixedInEarshot(p.transform.position)
                        && !RoomSpeakerSync.Audible && !ChristmasTreeMusic.Audible)
                    { clip = BroadcastAt(now, out offset); }
                }
            }

            if (clip == null)
            {
                if (src.isPlaying)
                {
                    // Fade out, then stop — keeps playback clean when the timeline goes dark.
                    src.volume = Mathf.MoveTowards(src.volume, 0f, FadeSpeed * Time.deltaTime);
                    if (src.volume <= 0f) { src.Stop(); }
                }
                return;
            }

            // A clip change or stopped source restarts from silence at the shared offset and fades
            // in.
            if (src.clip != clip || !src.isPlaying)
            {
                src.Stop();
                src.clip = clip;
                src.loop = loop;
                src.volume = 0f;
                // Clamped so a late offset cannot set time at or past the clip end.
                src.time = Mathf.Clamp(offset, 0f, clip.length - 0.05f);
                Plugin.Log.LogInfo($"[Speakers] {name} starts {clip.name} at {src.time:0.0} s (shared clock {now:0.0})");
                src.Play();
            }
            else if (Mathf.Abs(src.time - offset) > ResyncTolerance && offset < clip.length - 0.5f)
            {
                src.time = offset;
            }
            src.volume = Mathf.MoveTowards(src.volume, loop ? vol * LoopVolume : vol, FadeSpeed * Time.deltaTime);
        }

        // Heard only on the same floor: the floor under this speaker (found by a 15 m ray down,
        // else 3 m below it) must lie within FloorBand of the player's height, or inside the
        // two-level tile the player stands in.
        private bool SameFloor(float y)
        {
            if (floorY == null)
            {
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
                // Floor height is measured once; with no hit within 15 m it is assumed 3 m below
                // the speaker.
                floorY = Physics.Raycast(transform.position, Vector3.down, out RaycastHit h, 15f, mask, QueryTriggerInteraction.Ignore)
                    ? h.point.y : transform.position.y - 3f;
            }
            if (Mathf.Abs(y - floorY.Value) < FloorBand) { return true; }
            Bounds? span = PlayerSpan();
            // In a two-level tile, a floor from just below the tile bottom up to its top counts as
            // the player's floor.
            return span.HasValue && floorY.Value > span.Value.min.y - FloorBand && floorY.Value < span.Value.max.y;
        }

        // Bounds of the two-level tile the local player is standing in, if any. Computed once per
        // frame.
        private static Bounds? PlayerSpan()
        {
            if (spanFrame == Time.frameCount) { return span; }
            span = null;
            spanFrame = Time.frameCount;
            PlayerControllerB p = LocalPlayer();
            RoundManager rm = RoundManager.Instance;
            Dungeon d = rm != null && rm.dungeonGenerator != null ? rm.dungeonGenerator.Generator.CurrentDungeon : null;
            if (p == null || d == null) { return span; }
            // Two-level templates are those with a positive Drop, gathered once by template name.
            if (twoLevel == null)
            {
                twoLevel = new HashSet<string>();
                foreach (KeyValuePair<GameObject, TileSpec> kv in TileFactory.TemplateSpec)
                { if (kv.Key != null && kv.Value.Drop > 0f) { twoLevel.Add(kv.Key.name); } }
            }
            Vector3 fp = p.transform.position;
            foreach (DunGen.Tile t in d.AllTiles)
                if (t != null && t.Bounds.Contains(fp) && twoLevel.Contains(t.name.Replace("(Clone)", "").Trim()))
                { span = t.Bounds; break; }
            return span;
        }

        // True when the point lies inside the tile of any loop speaker.
        private static bool InLoopRoom(Vector3 p)
        {
            foreach (MusicSpeaker m in fixedAll)
            {
                if (m == null || !m.loop) { continue; }
                // The tile is looked up lazily and cached; a loop speaker outside any tile never
                // matches.
                if (m.room == null) { m.room = m.GetComponentInParent<DunGen.Tile>(); }
                if (m.room != null && m.room.Bounds.Contains(p)) { return true; }
            }
            return false;
        }

        // True when another loop speaker with the same track lies within LoopQuietRange.
        private bool NearLoop()
        {
            if (nearLoop == null)
            {
                nearLoop = false;
                foreach (MusicSpeaker m in fixedAll)
                { if (m != null && m != this && m.loop && m.fixedTrack == fixedTrack && Vector3.Distance(m.transform.position, transform.position) < LoopQuietRange) { nearLoop = true; break; } }
            }
            return nearLoop == true;
        }

        // Generated tiles carry inactive "SpeakerUnitDormant" children. Each is switched on with
        // the configured chance, seeded by the map seed.
        internal static void ActivateSpeakers(Dungeon dungeon)
        {
            if (dungeon == null) { return; }
            // Offset 7177 keeps the activation rolls apart from the music seeds; every client gets
            // the same speakers.
            int seed = unchecked((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 7177);
            var rng = new System.Random(seed);
            float p = Mathf.Clamp01(Plugin.CfgSpeakerChance.Value);
            int on = 0, total = 0;
            // On "L0D_" tiles a unit is twice as likely to play, and one of them is switched on
            // if none rolls.
            var lemon = new List<GameObject>();
            bool any = false;
            foreach (DunGen.Tile t in dungeon.AllTiles)
            {
                if (t == null) { continue; }
                bool wide = t.name.StartsWith("L0D_");
                foreach (Transform tr in t.GetComponentsInChildren<Transform>(true))
                {
                    if (!tr.name.StartsWith("SpeakerUnitDormant")) { continue; }
                    ++total;
                    if (wide) { lemon.Add(tr.gameObject); }
                    // Each unit consumes one roll in tile and child order, so the activated set
                    // depends on that order being identical everywhere.
                    bool play = rng.NextDouble() < (wide ? Mathf.Clamp01(p * 2f) : p);
                    if (play)
                    { tr.gameObject.SetActive(true); ++on; any |= wide; }
                }
            }
            // Guarantees at least one "L0D_" speaker when such tiles exist; this extra roll
            // follows all others so it does not shift them.
            if (!any && lemon.Count > 0) { lemon[rng.Next(lemon.Count)].SetActive(true); ++on; }
            Plugin.Log.LogInfo($"[Speakers] {on} speaker(s) switched on out of {total} open-room spots this round.");
        }
    }
}
