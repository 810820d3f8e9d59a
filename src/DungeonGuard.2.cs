using System.Collections;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Watches a generated dungeon for players who leave it the wrong way.
///
/// 1. The fall line sits <see cref="FallDepth"/> below the lowest tile. A player inside
///    the building who sinks past it, outside any fatal hole, is teleported back to the
///    inside main entrance, or to the start tile when there is none.
///
/// 2. A fall into a fatal hole usually drops the player somewhere else in the building;
///    otherwise the fall runs its course.
///
/// Also reports the dungeon and the playing voices after landing.
/// </summary>
internal sealed class DungeonGuard : MonoBehaviour
{
    public const float FallDepth = 15f;
    private const float RescueCooldown = 3f;
    private const float BoundsSlack = 2f;
    private const float PitTeleportChance = 0.7f;
    private const float PitRollDepth = 2.5f;

    private Dungeon dungeon;
    private float fallLine = float.NegativeInfinity;
    private float nextRescue;
    private FatalHole pitFall;

    internal static DungeonGuard Attach(Dungeon d, float reportDelay)
    {
        // Reuses an existing guard on the same dungeon, so attaching twice only refreshes the fall
        // line and starts another pair of coroutines.
        var g = d.gameObject.GetComponent<DungeonGuard>();
        if (g == null) g = d.gameObject.AddComponent<DungeonGuard>();
        g.dungeon = d;
        g.fallLine = ComputeFallLine(d);
        g.StartCoroutine(g.ReportLater(reportDelay));
        g.StartCoroutine(g.CullScrapAudio());
        return g;
    }

    /// <summary>
    /// Runs the scrap audio cull once a second for as long as the dungeon exists,
    /// and stops at the first failure.
    /// </summary>
    private IEnumerator CullScrapAudio()
    {
        var wait = new WaitForSeconds(1f);
        while (true)
        {
            try { ScrapAudioCull.Tick(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[ScrapAudio] " + e.Message); yield break; }
            yield return wait;
        }
    }

    private void OnDestroy()
    {
        // Put the clips back the way we found them so a reused scrap object
        // isn't left trimmed on levels without the effect.
        ScrapAudioCull.ReleaseAll();
    }

    private static float ComputeFallLine(Dungeon d)
    {
        float floor = float.PositiveInfinity;
        foreach (var tile in d.AllTiles)
            floor = Mathf.Min(floor, tile.transform.position.y);
        // No tiles means no fall line; negative infinity makes Update skip all checks.
        if (float.IsPositiveInfinity(floor)) return float.NegativeInfinity;

        // Bounds only lower the floor when they have height; a flat or empty bounds box would
        // otherwise pull the line to an arbitrary y.
        if (d.Bounds.size.y > 0f) floor = Mathf.Min(floor, d.Bounds.min.y);
        // Example: lowest tile at y = -40 gives a fall line at -55.
        return floor - FallDepth;
    }

    private IEnumerator ReportLater(float delay)
    {
        // Report the dungeon once landing has settled, then sample the voice mix
        // 5, 30 and 90 s after that.
        yield return new WaitForSeconds(delay);
        if (dungeon != null) DungeonDiagnostics.Report(dungeon);
        float[] probes = { 5f, 30f, 90f };
        foreach (float at in probes)
        {
            // Each wait is the gap since the previous probe, so the samples fall 5, 30 and 90 s
            // after the report rather than at the running sum of those values.
            yield return new WaitForSeconds(at - (at == 5f ? 0f : at == 30f ? 5f : 30f));
            if (dungeon == null) yield break;
            VoiceReport(at + delay);
        }
    }

    private void VoiceReport(float t)
    {
        try
        {
            var cfg = AudioSettings.GetConfiguration();
            int all = 0, local = 0, looping = 0;
            var songs = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var src in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (src == null || !src.isActiveAndEnabled || !src.isPlaying) continue;
                all++;
                if (src.loop) looping++;
                if (src.transform.IsChildOf(dungeon.transform)) local++;
                string key = src.clip != null ? src.clip.name : "(none)";
                songs[key] = songs.TryGetValue(key, out int n) ? n + 1 : 1;
            }
            var list = new System.Collections.Generic.List<string>();
            foreach (var kv in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(
                         songs, p => p.Value), 8))
                list.Add($"{kv.Key} x{kv.Value}");
            Plugin.Log.LogInfo($"[Voices] {t:0}s after landing on '{RoundManager.Instance?.currentLevel?.PlanetName}': " +
                $"{all} playing ({looping} loops, {local} from the interior); " +
                $"limits {cfg.numRealVoices} real / {cfg.numVirtualVoices} virtual. Busiest: " + string.Join(", ", list));
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Voices] report failed: " + e.Message); }
    }

    private void Update()
    {
        if (dungeon == null || float.IsNegativeInfinity(fallLine)) return;

        var net = GameNetworkManager.Instance;
        var player = net != null ? net.localPlayerController : null;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory)
        {
            pitFall = null; // nobody is mid-fall; any fall begun outdoors resolves normally
            return;
        }

        // Pit handling runs before the fall-line test so a hole fall is resolved, or teleported
        // away, before a rescue can fire.
        PitFall(player);

        if (player.transform.position.y >= fallLine) return;
        // A player still inside a fatal hole is left to the pit logic even below the fall line.
        if (FatalHole.Contains(player.transform.position)) return;
        // Unscaled time keeps the cooldown running when the time scale is zero or altered.
        if (Time.unscaledTime < nextRescue) return;

        nextRescue = Time.unscaledTime + RescueCooldown;
        Rescue(player);
    }

    /// <summary>
    /// A fall into an open pit resolves here, once per distinct opening: most trips
    /// through come out somewhere else in the building, and the rest run their
    /// course - a trimmed hole kills outright.
    /// </summary>
    private void PitFall(PlayerControllerB player)
    {
        var hole = FatalHole.FallenInto(player.transform.position, PitRollDepth);
        // The remembered opening is cleared only once the player has left every hole, so hovering
        // at the lip does not trigger a second roll for the same pit.
        if (hole == null) { if (!FatalHole.Contains(player.transform.position)) pitFall = null; return; }
        if (pitFall == hole) return; // already resolved for this opening

        pitFall = hole;
        // Random.value lies in [0,1), so about 70% of falls teleport; holes flagged NoTeleport
        // always run their course.
        if (hole.NoTeleport || Random.value >= PitTeleportChance)
        {
            Plugin.Log.LogInfo("[Pits] the fall runs its course.");
            if (hole.Trimmed) player.KillPlayer(Vector3.down * 20f, true, CauseOfDeath.Gravity);
            return;
        }

        // Prefer an AINode in a room of a different biome; fall back to any AINode
        // elsewhere, then to the inside entrance.
        if (!PitDestination(hole, out var pos) && !FindInsideEntrance(out pos, out _)) return;
        // Lifted 0.15 above the node so the player does not spawn inside the floor.
        player.TeleportPlayer(pos + Vector3.up * 0.15f);
        StartCoroutine(ForgetFall(player));
        Plugin.Log.LogInfo($"[Pits] player {player.playerClientId} fell through to {pos:F1}.");
    }

    /// <summary>
    /// Clear the player's fall state for a few frames so the teleport does not
    /// land as fall damage.
    /// </summary>
    private static IEnumerator ForgetFall(PlayerControllerB player)
    {
        // Six frames covers the frames where the teleport could still be read as a long drop;
        // stops early if the player is destroyed.
        for (int i = 0; i < 6 && player != null; i++)
        {
            player.fallValue = 0f;
            player.fallValueUncapped = 0f;
            player.takingFallDamage = false;
            yield return null;
        }
    }

    /// <summary>
    /// A walkable spot that is not the room being fallen through - at least 30 units
    /// away, and in another tile of another biome where one exists.
    /// </summary>
    private bool PitDestination(FatalHole hole, out Vector3 pos)
    {
        pos = default;
        var nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
        if (nodes == null || nodes.Length == 0) return false;

        var home = hole.GetComponentInParent<DunGen.Tile>();
        string homeBiome = BiomeOf(home);
        var away = new System.Collections.Generic.List<Vector3>();
        var any = new System.Collections.Generic.List<Vector3>();
        foreach (var node in nodes)
        {
            if (node == null) continue;
            Vector3 p = node.transform.position;
            // Nodes under 30 units from the hole are skipped so a pit never returns the player to
            // the room just left.
            if (Vector3.Distance(p, hole.transform.position) < 30f) continue;
            any.Add(p);
            var tile = TileAt(p);
            // Nodes outside every tile count only toward the fallback pool.
            if (tile != null && tile != home && BiomeOf(tile) != homeBiome) away.Add(p);
        }
        var pool = away.Count > 0 ? away : any;
        if (pool.Count == 0) return false;
        pos = pool[Random.Range(0, pool.Count)];
        return true;
    }

    private DunGen.Tile TileAt(Vector3 p)
    {
        foreach (var t in dungeon.AllTiles)
            if (t != null && t.Bounds.Contains(p)) return t;
        return null;
    }

    private static string BiomeOf(DunGen.Tile t)
    {
        // Empty biome for a missing tile; two unknown tiles therefore compare as the same biome.
        if (t == null) return "";
        string n = t.name;
        int cut = n.IndexOf('_');
        // Biome is the name prefix before the first underscore; a name starting with '_' or
        // without one is used whole.
        return cut > 0 ? n.Substring(0, cut) : n;
    }

    private void Rescue(PlayerControllerB player)
    {
        if (FindInsideEntrance(out var pos, out float yaw))
            teleportInside(player, pos, yaw, "inside main entrance");
        else if (FirstTileSpot(out pos, out yaw))
            teleportInside(player, pos, yaw, "start tile");
        else
            Plugin.Log.LogError($"DungeonGuard: player {player.playerClientId} fell out of the dungeon " +
                                 $"but no safe spot was found.");
    }

    private void teleportInside(PlayerControllerB player, Vector3 pos, float yaw, string how)
    {
        Plugin.Log.LogWarning(
            $"DungeonGuard: player {player.playerClientId} fell to y={player.transform.position.y:0.0} " +
            $"(fall line {fallLine:0.0}); teleporting to the {how} at {pos:F1}.");
        player.TeleportPlayer(pos, withRotation: true, yaw);
    }

    /// <summary>An inside entrance within the dungeon's bounds, the main one (id 0) if there is one.</summary>
    private bool FindInsideEntrance(out Vector3 pos, out float yaw)
    {
        pos = default;
        yaw = 0f;

        EntranceTeleport best = null;
        foreach (var et in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (et == null || et.isEntranceToBuilding || et.entrancePoint == null) continue;
            if (!Inside(et.transform.position)) continue;
            // Any inside entrance is kept, but the first with id 0 replaces a non-main pick and is
            // never replaced afterwards.
            if (best == null || (et.entranceId == 0 && best.entranceId != 0)) best = et;
        }
        if (best == null) return false;

        pos = best.entrancePoint.position;
        yaw = best.entrancePoint.eulerAngles.y;
        return true;
    }

    private bool FirstTileSpot(out Vector3 pos, out float yaw)
    {
        pos = default; yaw = 0f;

        DunGen.Tile first = null;
        if (dungeon.MainPathTiles.Count > 0) first = dungeon.MainPathTiles[0];
        else if (dungeon.AllTiles.Count > 0) first = dungeon.AllTiles[0];
        if (first == null) return false;

        pos = first.transform.position + Vector3.up * 0.1f;
        yaw = first.transform.eulerAngles.y;
        return true;
    }

    private bool Inside(Vector3 p)
    {
        var b = dungeon.Bounds;
        // Only x and z are tested, so entrances far above or below the dungeon still count as
        // inside.
        return Mathf.Abs(p.x - b.center.x) <= b.extents.x + BoundsSlack &&
               Mathf.Abs(p.z - b.center.z) <= b.extents.z + BoundsSlack;
    }
}
