using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GameNetcodeStuff;
using DunGen;
using DunGen.Graph;

namespace BackroomsLevel0;

/// <summary>
/// Watches the local player inside the dungeon: a fall below the lowest floor is rescued back to an inside
/// entrance (or the first tile), and a fall through a marked hole is rolled once for a teleport elsewhere.
/// </summary>
internal sealed class DungeonGuard : MonoBehaviour
{
    public const float FallDepth = 15f;               // metres below the lowest level floor
    private const float RescueCooldown = 3f;
    private const float BoundsSlack = 2f;

    // Chance that a fall through a hole teleports the player instead of letting the fall run its course.
    private const float PitTeleportChance = 0.7f;
    private const float PitRollDepth = 9f;

    DunGen.Dungeon dungeon;
    float nextRescue;
    FatalHole pitFall;                                // the hole already rolled for
    float fallLine = float.NegativeInfinity;

    internal static DungeonGuard Attach(DunGen.Dungeon d, float reportDelay)
    {
        // An existing guard on the dungeon object is reused rather than duplicated.
        var g = d.gameObject.GetComponent<DungeonGuard>();
        if (g == null) g = d.gameObject.AddComponent<DungeonGuard>();
        g.dungeon = d;
        g.fallLine = ComputeFallLine(d);
        g.StartCoroutine(g.ReportLater(reportDelay));
        g.StartCoroutine(g.CullScrapAudio());
        g.StartCoroutine(ShadowBudget.Run(d));
        g.StartCoroutine(PerfLog.Run(d));
        g.StartCoroutine(VolumeReport.Run());
        g.StartCoroutine(PoolCull.Run(d));
        g.StartCoroutine(StoreyAudio.Run(d));
        g.StartCoroutine(Bacteria.BacteriaGrowth.HostWatch(d));
        CullFactoryCompat.Ensure();
        return g;
    }

    // Tags new grabbable-scrap AudioSources once per second; stops on the first failure.
    private IEnumerator CullScrapAudio()
    {
        var tick = new WaitForSeconds(1f);
        while (true)
        {
            // Any exception ends the loop for the rest of this component's life.
            try { ScrapAudioCull.Tick(); }
            catch (Exception e) { Plugin.Log.LogWarning("[ScrapAudio] " + e.Message); yield break; }
            yield return tick;
        }
    }

    void OnDestroy()
    {
        ScrapAudioCull.ReleaseAll();
        StoreyAudio.Release();
    }

    // Just under the floor of the dungeon's lowest tile.
    static float ComputeFallLine(DunGen.Dungeon d)
    {
        float line = float.PositiveInfinity;
        foreach (var t in d.AllTiles) line = Mathf.Min(line, t.transform.position.y);
        // With no tiles the line stays negative infinity, which Update treats as "guard off".
        if (float.IsPositiveInfinity(line)) return float.NegativeInfinity;
        // Bounds can reach below the tile pivots. They are used only when they have height.
        if (d.Bounds.size.y > 0) line = Mathf.Min(line, d.Bounds.min.y);
        // For example, a lowest floor at y = -40 gives a fall line of -55.
        return line - FallDepth;
    }

    IEnumerator ReportLater(float delay)
    {
        yield return new WaitForSeconds(delay);
        if (dungeon != null) DungeonDiagnostics.Report(dungeon);
        // Voice reports at 5, 30 and 90 seconds after the diagnostics.
        foreach (float at in new[] { 5f, 30f, 90f })
        {
            // Each wait subtracts the previous mark (5, then 25, then 60 seconds), so the reports
            // land 5, 30 and 90 seconds after the diagnostics.
            yield return new WaitForSeconds(at - (at == 5f ? 0 : at == 30f ? 5f : 30f));
            if (dungeon == null) yield break;
            VoiceReport(at + delay);
        }
    }

    /// <summary>
    /// What the mixer is busy with: playing sources, loops, those inside the dungeon, and the busiest clips.
    /// </summary>
    void VoiceReport(float t)
    {
        try
        {
            var cfg = AudioSettings.GetConfiguration();
            int total = 0, inside = 0, loops = 0;
            var byClip = new Dictionary<string, int>();
            foreach (var a in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, so only enabled,
                // playing sources are counted.
                if (a == null || !a.isActiveAndEnabled || !a.isPlaying) continue;
                total++;
                if (a.loop) loops++;
                // IsChildOf is also true for the dungeon's own transform.
                if (a.transform.IsChildOf(dungeon.transform)) inside++;
                string key = a.clip != null ? a.clip.name : "(none)";
                byClip[key] = byClip.TryGetValue(key, out int c) ? c + 1 : 1;
            }
            var top = new List<string>();
            // Only the eight most-played clips are listed.
            foreach (var kv in byClip.OrderByDescending(p => p.Value).Take(8))
                top.Add($"{kv.Key} x{kv.Value}");
            Plugin.Log.LogInfo($"[Voices] {t:0}s after landing on '{RoundManager.Instance?.currentLevel?.PlanetName}': {total} playing ({loops} loops, {inside} from the interior); "
                               + $"limits {cfg.numRealVoices} real / {cfg.numVirtualVoices} virtual. Busiest: {string.Join(", ", top)}");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Voices] report failed: " + e.Message); }
    }

    void Update()
    {
        if (dungeon == null || float.IsNegativeInfinity(fallLine)) return;

        // Local player only, alive, controlled and inside the factory.
        var gnm = GameNetworkManager.Instance;
        PlayerControllerB p = gnm != null ? gnm.localPlayerController : null;
        // Dropping the latch here means a dead, uncontrolled or outside player gets a fresh roll
        // on the next hole.
        if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) { pitFall = null; return; }

        // This runs before the fall-line test, so holes are handled even above the line.
        PitFall(p);
        if (p.transform.position.y >= fallLine) return;
        // A fall through a marked hole is handled by PitFall, not rescued.
        if (FatalHole.Contains(p.transform.position)) return;
        // Unscaled time keeps the cooldown independent of the time scale.
        if (Time.unscaledTime < nextRescue) return;
        // The cooldown is set before Rescue, so a rescue that finds no spot also waits 3 s before
        // retrying.
        nextRescue = Time.unscaledTime + RescueCooldown;
        Rescue(p);
    }

    /// <summary>
    /// Rolls once per hole the player falls into: either the fall runs its course (killing the player on
    /// trimmed holes), or the player is teleported to a node elsewhere in the dungeon.
    /// </summary>
    void PitFall(PlayerControllerB player)
    {
        var hole = FatalHole.FallenInto(player.transform.position, PitRollDepth);
        if (hole == null)
        {
            // Out of every hole: the latch is released.
            if (!FatalHole.Contains(player.transform.position)) pitFall = null;
            return;
        }
        if (pitFall == hole) return;      // already rolled for this hole
        pitFall = hole;

        // Random.value lies in [0, 1], so about 30% of falls play out; NoTeleport holes always do.
        if (hole.NoTeleport || UnityEngine.Random.value >= PitTeleportChance)
        {
            Plugin.Log.LogInfo("[Pits] the fall runs its course.");
            if (hole.Trimmed)
                player.KillPlayer(Vector3.down * 20f, true, CauseOfDeath.Gravity, 0, default, false);
            return;
        }

        // Some AI node away from the hole, else the inside entrance.
        if (!PitDestination(hole, out var dest) && !FindInsideEntrance(out dest, out _)) return;

        // The destination is lifted 0.15 m above the node.
        player.TeleportPlayer(dest + Vector3.up * 0.15f, false, 0f, false, true);
        StartCoroutine(ForgetFall(player));
        Plugin.Log.LogInfo($"[Pits] player {player.playerClientId} fell through to {dest:F1}.");
    }

    // Clears the fall accounting for six frames after the teleport, so the landing does no fall damage.
    static System.Collections.IEnumerator ForgetFall(PlayerControllerB player)
    {
        // The loop stops early if the player object is destroyed.
        for (int frame = 0; frame < 6 && player != null; frame++)
        {
            player.fallValue = 0f;
            player.fallValueUncapped = 0f;
            player.takingFallDamage = false;
            yield return null;
        }
    }

    bool PitDestination(FatalHole hole, out Vector3 pos)
    {
        pos = default;
        var nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
        if (nodes == null || nodes.Length == 0) return false;   // level AI not built yet
        var here = hole.GetComponentInParent<Tile>();
        string biome = BiomeOf(here);

        // Nodes at least 30 m from the hole; those in a tile of another biome are preferred.
        var other = new List<Vector3>();      // in another biome
        var any = new List<Vector3>();        // anywhere far enough
        foreach (var go in nodes)
        {
            if (go == null) continue;
            var c = go.transform.position;
            if (Vector3.Distance(c, hole.transform.position) < 30f) continue;

            any.Add(c);
            var t = TileAt(c);
            // Only nodes with a known tile of a different biome go here. Nodes outside every tile
            // count only under "any".
            if (t != null && t != here && BiomeOf(t) != biome) other.Add(c);
        }
        // If no node lies in another biome, any node far enough away is used.
        var choices = other.Count > 0 ? other : any;
        if (choices.Count == 0) return false;
        // The integer Range excludes its maximum, so every index can be picked.
        pos = choices[UnityEngine.Random.Range(0, choices.Count)];
        return true;
    }

    Tile TileAt(Vector3 p)
    {
        foreach (var t in dungeon.AllTiles)
            if (t != null && t.Bounds.Contains(p)) return t;
        return null;
    }

    static string BiomeOf(Tile t)
    {
        if (t == null) return "";
        // For example, "Office_Hall" gives "Office". A name with no underscore, or one starting
        // with one, is kept whole.
        string n = t.name;                        // the tile name up to its first underscore
        int us = n.IndexOf('_');
        return us > 0 ? n.Substring(0, us) : n;
    }

    void Rescue(PlayerControllerB player)
    {
        // Preferred: the inside main entrance; otherwise the first tile.
        string where;
        if (FindInsideEntrance(out var pos, out var yaw)) where = "inside main entrance";
        else if (FirstTileSpot(out pos, out yaw)) where = "start tile";
        else
        {
            Plugin.Log.LogError($"DungeonGuard: player {player.playerClientId} fell out of the dungeon but no safe spot was found.");
            return;
        }
        Plugin.Log.LogWarning($"DungeonGuard: player {player.playerClientId} fell to y={player.transform.position.y:0.0} "
            + $"(fall line {fallLine:0.0}); teleporting to the {where} at {pos:F1}.");
        player.TeleportPlayer(pos, true, yaw, false, true);
    }

    /// <summary>The EntranceTeleport for the way in that is on the inside of the dungeon.</summary>
    bool FindInsideEntrance(out Vector3 pos, out float yaw)
    {
        pos = default; yaw = 0f;
        EntranceTeleport best = null;
        foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (e == null || e.isEntranceToBuilding) continue;
            if (e.entrancePoint == null) continue;
            // Only horizontal position is tested, so an entrance at any height counts.
            if (!Inside(e.transform.position)) continue;
            // Prefer the main entrance; otherwise any working one on the inside.
            if (best == null || (e.entranceId == 0 && best.entranceId != 0)) best = e;
        }
        if (best == null) return false;
        pos = best.entrancePoint.position;
        yaw = best.entrancePoint.eulerAngles.y;
        return true;
    }

    /// <summary>A point on the floor of the first tile in the dungeon, for when there is no entrance at all.</summary>
    bool FirstTileSpot(out Vector3 pos, out float yaw)
    {
        pos = default; yaw = 0f;
        Tile first = null;
        // The main path's first tile is preferred. Any tile is the fallback.
        if (dungeon.MainPathTiles.Count > 0) first = dungeon.MainPathTiles[0];
        else if (dungeon.AllTiles.Count > 0) first = dungeon.AllTiles[0];
        if (first == null) return false;
        // The spot is 0.1 m above the tile's origin.
        pos = first.transform.position + Vector3.up * 0.1f;
        yaw = first.transform.eulerAngles.y;
        return true;
    }

    bool Inside(Vector3 p)
    {
        var b = dungeon.Bounds;
        // Each axis gets 2 m of slack beyond the dungeon extents.
        return Mathf.Abs(p.x - b.center.x) <= b.extents.x + BoundsSlack
            && Mathf.Abs(p.z - b.center.z) <= b.extents.z + BoundsSlack;
    }
}
