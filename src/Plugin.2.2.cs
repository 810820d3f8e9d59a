/*
 * Writes a one-off structural report of a generated dungeon to the log, and runs per-dungeon
 * setup, but only for a dungeon recognised as this mod's. A Harmony postfix on
 * RoundManager.FinishGeneratingLevel finds the dungeon and tests it with IsOurDungeon. For a match
 * it hands the dungeon to DungeonGuard.Attach with ReportDelay, logs the size outcome, then calls
 * the setup steps in a fixed order. Report wraps ReportUnsafe so a thrown exception becomes a log
 * error. ReportUnsafe gathers triangle, tile, collider, marker and loot counts, then checks each
 * marker kind with downward raycasts built from Probe, FloorYAt and RoomMask.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BackroomsLevel0;

/// <summary>
/// Diagnostics for this mod only: dumps our dungeon's shape once per client (host and each client
/// print their own copy, so a few differences are visible side by side). It never touches the
/// world.
/// </summary>
internal static class DungeonDiagnostics
{
    /// <summary>
    /// Seconds passed to DungeonGuard.Attach by the postfix below.
    /// </summary>
    public const float ReportDelay = 5f;
    const string AINodeTag = "AINode";
    /// <summary>
    /// A probe hit counts as floor when within this distance of the expected height: expecting 10,
    /// a hit at 9.6 passes and a hit at 9.4 fails.
    /// </summary>
    const float FloorTolerance = 0.5f;
    /// <summary>
    /// The ray starts this far above the expected floor and travels ProbeAbove + 1.5 = 3 units, so
    /// it reaches 1.5 below the floor; anything lower gives no hit at all.
    /// </summary>
    const float ProbeAbove = 1.5f;
    /// <summary>Item slots sit at tile centres or at doorway feet, i.e. on the line where two tiles
    /// meet; they are always probed just in front of their own tile.</summary>
    const float SlotInset = 1.2f;
    /// <summary>
    /// Only this many failure descriptions are kept as text; failCount still counts every failure.
    /// </summary>
    const int MaxFailureSamples = 8;

    /// <summary>
    /// Tile names are matched against these with Contains, so a tile name that contains two entries
    /// is listed twice in the rare-rooms line.
    /// </summary>
    static readonly string[] RareTiles =
    {
        "HomeEntrance", "RohnerArchRoom", "PlatformRoom", "BalconyRoom", "OpenStair", "PrivateOffices",
        "WaitingRoom", "CubicleBay", "FireplaceRoom", "ConversationPit", "RohnerRoom", "GreatRoom",
        "SpeakerRoom", "AsyncOutpost", "DeepStairwell", "Parlor", "NarrowRamp"
    };

    /// <summary>
    /// Whether a finished dungeon is ours. The flow is only set after SelectRandomFlow rolls its
    /// weighted dice, so the flow asset and the tile names are the real tests.
    /// </summary>
    internal static bool IsOurDungeon(Dungeon d, DunGen.Graph.DungeonFlow generatorFlow, DunGen.Graph.DungeonFlow ourFlow)
    {
        // A missing dungeon is never ours.
        if (d == null)
        {
            return false;
        }

        // Either the finished dungeon's flow or the generator's flow may match; a null ourFlow
        // skips straight to the name test.
        if (ourFlow != null && (d.DungeonFlow == ourFlow || generatorFlow == ourFlow))
        {
            return true;
        }

        // Fallback: any tile named with a biome id followed by an underscore marks the dungeon as
        // ours, for example an id "HOME" matches "HOME_Hall(Clone)". The cost is tiles times
        // biomes.
        foreach (var tile in d.AllTiles)
        {
            foreach (var biome in BiomeLibrary.All)
            {
                if (tile != null && tile.name.StartsWith(biome.Id + "_"))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Casts down from above the claimed floor height and returns whether a Room surface
    /// (or the level floor) is that high.</summary>
    internal static bool Probe(Vector3 p, float floorY, out float hitY)
    {
        // NaN means no hit; Fail prints it as "none".
        hitY = float.NaN;
        var origin = new Vector3(p.x, floorY + ProbeAbove, p.z);
        // Trigger volumes are ignored, so only solid colliders on the Room or Default layer can
        // stop the ray.
        if (!Physics.Raycast(origin, Vector3.down, out var hit, ProbeAbove + 1.5f, RoomMask(), QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        hitY = hit.point.y;
        // A hit too far from floorY still returns false, but hitY keeps the real height so the
        // failure line shows where the ray landed.
        return Mathf.Abs(hit.point.y - floorY) <= FloorTolerance;
    }

    /// <summary>The floor height a point belongs to, read off the nearest tile centre. Item slots
    /// and AI nodes sit at tile centres or doorway feet, so the centre they stand beside is the
    /// height their surface should be.</summary>
    internal static float FloorYAt(IList<Tile> tiles, Vector3 p, float fallback)
    {
        // Distance is squared and horizontal only, so on stacked floors the nearest centre in plan
        // wins whatever its height. Ties keep the earlier tile because the test is strict, and an
        // empty or all-null list returns the fallback.
        var best = float.MaxValue;
        var bestY = fallback;
        foreach (var t in tiles)
        {
            if (t == null)
            {
                continue;
            }

            var c = t.transform.position;
            var d = new Vector2(c.x - p.x, c.z - p.z).sqrMagnitude;
            if (d < best)
            {
                best = d;
                bestY = c.y;
            }
        }

        return bestY;
    }

    /// <summary>The vanilla floor lives on the Room layer; the Default layer counts too.</summary>
    internal static int RoomMask()
    {
        // If no layer is named "Room", layer 8 is used; with Room at 8 the mask is 256 | 1 = 257.
        var layer = LayerMask.NameToLayer("Room");
        if (layer < 0)
        {
            layer = 8;
        }

        return (1 << layer) | (1 << 0);
    }

    internal static void Report(Dungeon d)
    {
        try
        {
            // Any exception is logged rather than passed on to the caller.
            ReportUnsafe(d);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[Diagnostics] report failed: " + e);
        }
    }

    static void ReportUnsafe(Dungeon d)
    {
        if (d == null)
        {
            return;
        }

        var tiles = d.AllTiles;
        var bounds = d.Bounds;
        var role = RoundManagerIsServer() ? "host" : "client";

        // Triangle load per room, from the rendered meshes; the heaviest materials are named.
        Physics.SyncTransforms();
        long totalTriangles = 0;
        var byMaterial = new Dictionary<string, long>();
        // false skips inactive objects, so the triangle count covers only active, enabled meshes.
        foreach (var mf in d.GetComponentsInChildren<MeshFilter>(false))
        {
            if (mf.sharedMesh == null)
            {
                continue;
            }

            var mr = mf.GetComponent<MeshRenderer>();
            if (mr == null || !mr.enabled)
            {
                continue;
            }

            long triangles = 0;
            for (var i = 0; i < mf.sharedMesh.subMeshCount; i++)
            {
                // Each submesh's index count divided by three is its triangle count, for example
                // 36 indices give 12 triangles.
                triangles += mf.sharedMesh.GetIndexCount(i) / 3;
            }

            totalTriangles += triangles;
            // Meshes whose name yields no material key are pooled under "(other)".
            var key = MaterialLibrary.KeyFromObjectName(mf.name) ?? "(other)";
            byMaterial[key] = byMaterial.TryGetValue(key, out var prev) ? prev + triangles : triangles;
        }

        var ranked = new List<KeyValuePair<string, long>>(byMaterial);
        // Sorted descending by triangles; at most the first six are printed.
        ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
        // Integer division truncates the total, so 12,999 prints as 12k; the zero-tile check
        // avoids dividing by zero for the per-room average.
        Plugin.Log.LogInfo($"[Diagnostics:{role}] [Tris] {totalTriangles / 1000}k triangles in {tiles.Count} rooms " +
                           $"({(tiles.Count > 0 ? totalTriangles / tiles.Count / 1000f : 0):0.0}k a room); heaviest: " +
                           string.Join(", ", ranked.GetRange(0, Mathf.Min(6, ranked.Count)).ConvertAll(kv => $"{kv.Key} {kv.Value / 1000}k")));

        var byTileBiome = new SortedDictionary<string, int>();
        foreach (var t in tiles)
        {
            if (t != null)
            {
                Inc(byTileBiome, BiomeKey(t.name));
            }
        }

        var byLayer = new SortedDictionary<string, int>();
        // true includes inactive colliders, unlike the mesh pass above.
        foreach (var c in d.GetComponentsInChildren<Collider>(true))
        {
            Inc(byLayer, LayerName(c.gameObject.layer));
        }

        var aiNodes = new List<Transform>();
        foreach (var t in d.GetComponentsInChildren<Transform>(true))
        {
            if (t.CompareTag(AINodeTag))
            {
                aiNodes.Add(t);
            }
        }

        // Counts scrap spawns whose spawnedItemsCopyPosition flag is set, reported as "exact".
        var exactScrap = 0;
        var scrapSpawns = d.GetComponentsInChildren<RandomScrapSpawn>(true);
        foreach (var s in scrapSpawns)
        {
            if (s.spawnedItemsCopyPosition)
            {
                exactScrap++;
            }
        }

        var hazardSpawns = d.GetComponentsInChildren<RandomMapObject>(true);
        var synced = d.GetComponentsInChildren<SpawnSyncedObject>(true);

        // Our entrance pair stands in this dungeon's bounds by construction; entrances outside
        // those bounds are not counted.
        var entrances = new List<EntranceTeleport>();
        // Searches the whole scene, keeping teleports with isEntranceToBuilding false whose
        // horizontal position falls within the padded dungeon bounds.
        foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (e != null && !e.isEntranceToBuilding && Inside(bounds, e.transform.position))
            {
                entrances.Add(e);
            }
        }

        var vents = new List<EnemyVent>();
        foreach (var v in UnityEngine.Object.FindObjectsOfType<EnemyVent>())
        {
            if (v != null && Inside(bounds, v.transform.position))
            {
                vents.Add(v);
            }
        }

        // The five marker kinds, each probed against the floor it should stand on.
        var fails = new List<string>();
        var failCount = 0;
        // Local function shares fails and failCount with the five probe loops below.
        void Fail(string label, Vector3 p, float hitY)
        {
            failCount++;
            if (fails.Count < MaxFailureSamples)
            {
                fails.Add(label + " at " + p.ToString("F1") + " hit=" + (float.IsNaN(hitY) ? "none" : hitY.ToString("F2")));
            }
        }

        var tilesOnFloor = 0;
        var tilesProbed = 0;
        foreach (var t in tiles)
        {
            if (t == null)
            {
                continue;
            }

            tilesProbed++;
            var p = t.transform.position;
            // A tile centre is checked against its own height.
            if (Probe(p, p.y, out var hitY))
            {
                tilesOnFloor++;
            }
            else
            {
                Fail("tile " + t.name, p, hitY);
            }
        }

        var slotsOnFloor = 0;
        var slotsProbed = 0;
        foreach (var t in d.GetComponentsInChildren<Transform>(true))
        {
            if (!IsSlot(t.name))
            {
                continue;
            }

            slotsProbed++;
            // The probe point is moved SlotInset along the slot's forward direction, and the
            // slot's own height is the fallback floor.
            var p = t.position + t.forward * SlotInset;
            var floor = FloorYAt(tiles, p, t.position.y);
            if (Probe(p, floor, out var hitY))
            {
                slotsOnFloor++;
            }
            else
            {
                Fail("slot " + t.name, p, hitY);
            }
        }

        var aiOnFloor = 0;
        foreach (var n in aiNodes)
        {
            // The tile whose centre is nearest names the floor the node should stand on.
            var floor = FloorYAt(tiles, n.position, n.position.y - 0.3f);
            if (Probe(n.position, floor, out var hitY))
            {
                aiOnFloor++;
            }
            else
            {
                Fail(AINodeTag, n.position, hitY);
            }
        }

        var entFloorHits = 0;
        var entProbed = 0;
        foreach (var e in entrances)
        {
            // entrancePoint is the teleport target, so it is the marker that names the exit floor.
            if (e.entrancePoint == null)
            {
                // A missing entrancePoint still counts as probed and as a failure, at the
                // teleport's own position.
                entProbed++;
                Fail("entrancePoint(null) of " + e.name, e.transform.position, float.NaN);
                continue;
            }

            entProbed++;
            var p = e.entrancePoint.position;
            var floor = FloorYAt(tiles, p, p.y);
            if (Probe(p, floor, out var hitY))
            {
                entFloorHits++;
            }
            else
            {
                Fail("entrancePoint of " + e.name, p, hitY);
            }
        }

        var ventFloorHits = 0;
        var ventsProbed = 0;
        foreach (var v in vents)
        {
            ventsProbed++;
            // Same for a vent without a floorNode: probed, failed, and skipped.
            if (v.floorNode == null)
            {
                Fail("floorNode(null) of " + v.name, v.transform.position, float.NaN);
                continue;
            }

            var p = v.floorNode.position;
            var floor = FloorYAt(tiles, p, p.y);
            if (Probe(p, floor, out var hitY))
            {
                ventFloorHits++;
            }
            else
            {
                Fail("floorNode of " + v.name, p, hitY);
            }
        }

        Plugin.Log.LogInfo($"[Diagnostics:{role}] tiles={tiles.Count} {Dict(byTileBiome)} " +
                           "bounds(center=" + bounds.center.ToString("F1") + " size=" + bounds.size.ToString("F1") + ")");
        Plugin.Log.LogInfo($"[Diagnostics:{role}] colliders by layer: {Dict(byLayer)}");

        // Rooms per biome, split by whether the tile is on the main path.
        var roomsOnPath = new SortedDictionary<string, int>();
        var roomsOffPath = new SortedDictionary<string, int>();
        foreach (var t in tiles)
        {
            if (t == null)
            {
                continue;
            }

            var onPath = false;
            try
            {
                // If reading Placement throws, the tile is counted as off the main path.
                onPath = t.Placement != null && t.Placement.IsOnMainPath;
            }
            catch
            {
            }

            Inc(onPath ? roomsOnPath : roomsOffPath, BiomeKey(t.name));
        }

        var byBiome = new List<string>();
        foreach (var kv in byTileBiome)
        {
            // TryGetValue leaves 0 for a biome with no rooms on that side.
            roomsOnPath.TryGetValue(kv.Key, out var main);
            roomsOffPath.TryGetValue(kv.Key, out var side);
            byBiome.Add(kv.Key + " " + kv.Value + " (main " + main + ", branch " + side + ")");
        }

        Plugin.Log.LogInfo($"[Diagnostics:{role}] rooms by biome: " + string.Join(", ", byBiome));

        var rareRooms = new List<string>();
        foreach (var t in tiles)
        {
            foreach (var name in RareTiles)
            {
                if (t != null && t.name.Contains(name))
                {
                    rareRooms.Add(t.name.Replace("(Clone)", string.Empty));
                }
            }
        }

        Plugin.Log.LogInfo($"[Diagnostics:{role}] rare rooms this round: " + (rareRooms.Count > 0 ? string.Join(", ", rareRooms) : "none"));

        // Reported when HOME_ tiles exist but no HomeEntrance tile was placed.
        if (!System.Linq.Enumerable.Any(tiles, t => t != null && t.name.Contains("HomeEntrance")) &&
            System.Linq.Enumerable.Any(tiles, t => t != null && t.name.StartsWith("HOME_")))
        {
            Plugin.Log.LogInfo($"[Diagnostics:{role}] HomeEntrance: did not fit this round; Liminal Home joins the previous section directly.");
        }

        foreach (var t in tiles)
        {
            if (t == null || !t.name.Contains("HomeEntrance"))
            {
                continue;
            }

            var ways = new List<string>();
            foreach (var doorway in t.UsedDoorways)
            {
                if (doorway == null)
                {
                    continue;
                }

                var local = t.transform.InverseTransformPoint(doorway.transform.position);
                // Doorways are sorted by tile-local position: within 0.5 of the +z extent is
                // "house", of the -z extent "south", else by the sign of x. With extents.z 10,
                // local z 9.7 is "house".
                var wall = local.z > t.TileBoundsOverride.extents.z - 0.5f ? "house"
                    : local.z < -t.TileBoundsOverride.extents.z + 0.5f ? "south"
                    : local.x > 0 ? "east" : "west";
                var far = doorway.ConnectedDoorway;
                ways.Add(wall + " -> " + ((far != null && far.Tile != null) ? far.Tile.name.Replace("(Clone)", string.Empty) : "none"));
            }

            Plugin.Log.LogInfo($"[Diagnostics:{role}] HomeEntrance: " + string.Join(", ", ways));
        }

        Plugin.Log.LogInfo($"[Diagnostics:{role}] markers: aiNodes={aiNodes.Count} scrapSpawns={scrapSpawns.Length} (exact {exactScrap}) " +
                           "hazardSpawns=" + hazardSpawns.Length + " spawnSyncedObjects=" + synced.Length +
                           " entrances=" + entrances.Count + " enemyVents=" + vents.Count);

        // How many spawn points per biome, and which room the scrap landed in.
        var scrapByBiome = new SortedDictionary<string, int>();
        foreach (var s in scrapSpawns)
        {
            // Spawns outside any Tile hierarchy are counted under "?".
            var owner = s.GetComponentInParent<Tile>();
            Inc(scrapByBiome, owner != null ? BiomeKey(owner.name) : "?");
        }

        var itemsByBiome = new SortedDictionary<string, int>();
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            // Only scrap items whose position passes the padded bounds check are counted.
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || !Inside(bounds, g.transform.position))
            {
                continue;
            }

            var owner = "outside rooms";
            foreach (var t in tiles)
            {
                if (t == null)
                {
                    continue;
                }

                // Bounds is a struct, so expanding this copy leaves the tile's own bounds
                // unchanged; the item is tested in tile-local space and the first containing tile
                // wins.
                var b = t.TileBoundsOverride;
                b.Expand(0.5f);
                if (b.Contains(t.transform.InverseTransformPoint(g.transform.position)))
                {
                    owner = BiomeKey(t.name);
                    break;
                }
            }

            Inc(itemsByBiome, owner);
        }

        Plugin.Log.LogInfo($"[Diagnostics:{role}] loot: spawn points " + Dict(scrapByBiome) + "; scrap items " + Dict(itemsByBiome));

        Plugin.Log.LogInfo($"[Diagnostics:{role}] floor probes ok: tileCentres {tilesOnFloor}/{tilesProbed}, " +
                           $"slots {slotsOnFloor}/{slotsProbed}, aiNodes {aiOnFloor}/{aiNodes.Count}, " +
                           $"entrancePoints {entFloorHits}/{entProbed}, ventFloors {ventFloorHits}/{ventsProbed}");

        // The warning line is written only when at least one probe failed.
        if (failCount > 0)
        {
            Plugin.Log.LogWarning($"[Diagnostics:{role}] {failCount} floor probe(s) failed, first {fails.Count}: " + string.Join("; ", fails));
        }
    }

    static bool RoundManagerIsServer()
    {
        var rm = RoundManager.Instance;
        return rm != null && rm.IsServer;
    }

    static bool IsSlot(string name)
    {
        return name == "Slot_MainEntrance" ||
               name.StartsWith("Slot_FireExit_") ||
               name.StartsWith("Slot_Vent_");
    }

    static bool Inside(Bounds b, Vector3 p)
    {
        // Height is ignored and both horizontal axes get one unit of padding.
        return Mathf.Abs(p.x - b.center.x) <= b.extents.x + 1f && Mathf.Abs(p.z - b.center.z) <= b.extents.z + 1f;
    }

    static string BiomeKey(string name)
    {
        var clean = name.Replace("(Clone)", string.Empty);
        var i = clean.IndexOf('_');
        // Keeps the part before the first underscore: "HOME_Hall(Clone)" gives "HOME"; with no
        // underscore, or one at index 0, the whole cleaned name is returned.
        return i > 0 ? clean.Substring(0, i) : clean;
    }

    static string LayerName(int layer)
    {
        var named = LayerMask.LayerToName(layer);
        // Unnamed layers print as "layer" plus their number.
        return string.IsNullOrEmpty(named) ? "layer" + layer : named;
    }

    static void Inc(IDictionary<string, int> dict, string key)
    {
        dict[key] = dict.TryGetValue(key, out var v) ? v + 1 : 1;
    }

    static string Dict(IDictionary<string, int> dict)
    {
        var parts = new System.Text.StringBuilder();
        foreach (var kv in dict)
        {
            if (parts.Length > 0)
            {
                parts.Append(", ");
            }

            parts.Append(kv.Key).Append('=').Append(kv.Value);
        }

        // An empty dictionary prints as "none".
        return parts.Length > 0 ? parts.ToString() : "none";
    }
}

/// <summary>
/// Postfix on FinishGeneratingLevel, so it runs after the game's own generation code.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
internal static class DungeonDiagnosticsPatch
{
    /// <summary>
    /// Runs on every client once the level has finished generating; the report runs 5s later.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(RoundManager __instance)
    {
        try
        {
            // Prefers the generator's current dungeon and falls back to the first Dungeon found in
            // the scene.
            var rd = __instance.dungeonGenerator;
            var generator = rd != null ? rd.Generator : null;
            var d = generator != null ? generator.CurrentDungeon : null;
            if (d == null)
            {
                d = UnityEngine.Object.FindObjectOfType<Dungeon>();
            }

            var flow = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
            var generatorFlow = generator != null ? generator.DungeonFlow : null;
            // For a dungeon that is not ours, nothing below runs.
            if (!DungeonDiagnostics.IsOurDungeon(d, generatorFlow, flow))
            {
                return;
            }

            DungeonGuard.Attach(d, DungeonDiagnostics.ReportDelay);

            // What LengthMultiplier actually became on this moon.
            var level = __instance.currentLevel;
            // Null values are passed as null, so missing moon data prints as empty text in the
            // size line.
            Plugin.Log.LogInfo(string.Format(
                "[Size] moon '{0}' factory size x{1:0.##} -> length multiplier x{2:0.##}, {3} rooms",
                level != null ? level.PlanetName : null,
                level != null ? (float?) level.factorySizeMultiplier : null,
                generator != null ? (float?) generator.LengthMultiplier : null,
                d.AllTiles.Count));

            // The latched biome partitions, switches and the speaker: once, in one order, on the
            // dungeon that will actually be walked, here, not in any tile's Start.
            PartitionSwitch.Apply(d);
            MusicSpeaker.ActivateSpeakers(d);
            CrtSpacing.Apply(d);
            DoorwayFixup.Run(d);
            NullZone.PlaceAll(d);
            FatalHole.TrimAll(d);
            SignFanSwitch.Apply(d);
            WetFloorSwitch.Apply(d);
        }
        catch (Exception e)
        {
            // An exception in any step, including the setup calls, stops the remaining steps and
            // is logged under this one message.
            Plugin.Log.LogError("[Diagnostics] could not attach DungeonGuard: " + e);
        }
    }
}
