using System.Collections;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
namespace BackroomsLevel0;

// Sound kept to its storey.
//   A source in a room is muted while the listener is outside that room's vertical band.
//   Enemies and other players a storey apart from the listener, and not in the listener's tile, get a
//   low-pass filter that eases to a muffled cutoff, and back to clear once they are not apart any more.
// Everything changed here is undone by Release.
internal static class StoreyAudio
{
    /// <summary>
    /// The margin around a room's band, and the lift of the point tested for another's tile.
    /// </summary>
    private const float Margin = 0.3f;
    /// <summary>
    /// A vertical gap of 2.6 m or more counts as a storey apart.
    /// </summary>
    private const float StoreyApart = 2.6f;
    /// <summary>
    /// Low-pass cutoffs in Hz.
    /// </summary>
    private const float Muffled = 650f;
    private const float Clear = 22000f;
    private const float Ease = 6f;
    /// <summary>
    /// Tick runs every 0.25 s.
    /// </summary>
    private const float RoomTick = 0.25f;
    /// <summary>
    /// Sources and tiles are gathered again every 12 s. Sources that appear in between wait until
    /// then.
    /// </summary>
    private const float Rescan = 12f;

    private static readonly List<RoomSource> Rooms = new List<RoomSource>();
    /// <summary>
    /// Only sources muted here, so Release unmutes nothing it did not mute.
    /// </summary>
    private static readonly HashSet<AudioSource> Muted = new HashSet<AudioSource>();
    private static readonly Dictionary<GameObject, AudioLowPassFilter> Owned = new Dictionary<GameObject, AudioLowPassFilter>();
    /// <summary>
    /// Rebuilt on every tick from the enemies and players marked in it.
    /// </summary>
    private static readonly HashSet<GameObject> Away = new HashSet<GameObject>();

    private sealed class RoomSource
    {
        public AudioSource Src;
        public float Lo, Hi; // the band of its room, with a margin
        public bool Off;
    }

    // Runs while the dungeon exists.
    internal static IEnumerator Run(Dungeon d)
    {
        // Clears what a previous dungeon left.
        Release();
        float nextScan = 0f;
        var wait = new WaitForSeconds(RoomTick);
        var tiles = new List<Tile>();
        // Ends once the dungeon is destroyed, then undoes everything.
        while (d != null)
        {
            // An error is logged and the loop keeps running.
            try
            {
                // nextScan starts at 0, so the first tick scans.
                if (Time.time >= nextScan) { Scan(d, tiles); nextScan = Time.time + Rescan; }
                Tick(tiles);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[StoreyAudio] " + e.Message); }
            yield return wait;
        }
        Release();
    }

    private static void Scan(Dungeon d, List<Tile> tiles)
    {
        Rooms.Clear();
        tiles.Clear();
        foreach (var tile in d.AllTiles)
        {
            if (tile == null) continue;
            tiles.Add(tile);
            var b = tile.Bounds;
            foreach (var s in tile.GetComponentsInChildren<AudioSource>(true))
            {
                if (s == null) continue;
                // Items and the entrance ping are left alone.
                if (s.GetComponentInParent<GrabbableObject>() != null) continue;
                if (s.GetComponent<SyncPing>() != null) continue;
                // Off is taken from Muted, so a rescan neither mutes again nor forgets a mute.
                Rooms.Add(new RoomSource { Src = s, Lo = b.min.y - Margin, Hi = b.max.y + Margin, Off = Muted.Contains(s) });
            }
        }
    }

    private static void Tick(List<Tile> tiles)
    {
        var listener = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
        if (listener == null) return;
        var ear = listener.transform.position;

        // A room's source is muted while the listener is outside its band.
        foreach (var r in Rooms)
        {
            if (r.Src == null) continue;
            // Example: tile bounds y 0 to 4 give a band of -0.3 to 4.3.
            bool off = ear.y < r.Lo || ear.y > r.Hi;
            if (off == r.Off) continue;
            r.Off = off;
            // A source that was already muted is not added, so it is never unmuted here.
            if (off && !r.Src.mute) { r.Src.mute = true; Muted.Add(r.Src); }
            else if (!off && Muted.Remove(r.Src)) r.Src.mute = false;
        }

        // Enemies and other players a storey apart from the listener's feet.
        Away.Clear();
        // The feet are taken 1.4 m below the listener.
        var feet = ear - Vector3.up * 1.4f;
        var here = TileAt(tiles, feet);
        if (RoundManager.Instance != null)
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e == null || e.isOutside) continue;
                if (!Apart(tiles, here, feet, e.transform.position)) continue;
                Mark(e.creatureVoice); Mark(e.creatureSFX);
            }
        if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p == StartOfRound.Instance.localPlayerController || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) continue;
                if (!Apart(tiles, here, feet, p.transform.position)) continue;
                Mark(p.movementAudio); Mark(p.itemAudio); Mark(p.currentVoiceChatAudioSource);
            }

        // Each filter eases toward muffled or clear.
        float g = RoomTick;
        // Destroyed objects and filters are pruned only on ticks whose frame count is a multiple
        // of 20.
        if (Owned.Count > 0 && Time.frameCount % 20 == 0)
        {
            List<GameObject> gone = null;
            // Gathered first, because Owned cannot change while it is enumerated.
            foreach (var kv in Owned) if (kv.Key == null || kv.Value == null) (gone ?? (gone = new List<GameObject>())).Add(kv.Key);
            if (gone != null) foreach (var k in gone) { Owned.Remove(k); Away.Remove(k); }
        }
        foreach (var kv in Owned)
        {
            if (kv.Value == null) continue;
            // Anything not marked on this tick eases back to clear.
            float target = Away.Contains(kv.Key) ? Muffled : Clear;
            kv.Value.cutoffFrequency = Mathf.Lerp(kv.Value.cutoffFrequency, target, Mathf.Clamp01(Ease * g));
            if (target == Clear && kv.Value.cutoffFrequency > 20000f) kv.Value.cutoffFrequency = Clear;
        }
    }

    private static bool Apart(List<Tile> tiles, Tile here, Vector3 feet, Vector3 at)
    {
        // Beyond that gap the other counts as apart, unless a point 0.3 m above it lies in the
        // listener's tile. A listener in no tile makes every such one apart.
        if (Mathf.Abs(at.y - feet.y) < StoreyApart) return false;
        // same tile: still in the listener's room
        return here == null || TileAt(tiles, at + Vector3.up * Margin) != here;
    }

    private static void Mark(AudioSource s)
    {
        if (s == null) return;
        var go = s.gameObject;
        if (!Owned.ContainsKey(go))
        {
            // A source with its own filter is never muffled.
            if (go.GetComponent<AudioLowPassFilter>() != null) return; // the source's own filter, not ours
            var f = go.AddComponent<AudioLowPassFilter>();
            f.cutoffFrequency = Clear;
            Owned[go] = f;
        }
        Away.Add(go);
    }

    private static Tile TileAt(List<Tile> tiles, Vector3 p)
    {
        // Where bounds overlap, the first tile in the list wins.
        foreach (var t in tiles) if (t != null && t.Bounds.Contains(p)) return t;
        return null;
    }

    // Unmutes what was muted here and removes the filters added here.
    internal static void Release()
    {
        foreach (var s in Muted) if (s != null) s.mute = false;
        Muted.Clear();
        foreach (var kv in Owned)
            if (kv.Value != null)
                Object.Destroy(kv.Value);
        Owned.Clear();
        Away.Clear();
        Rooms.Clear();
    }
}
