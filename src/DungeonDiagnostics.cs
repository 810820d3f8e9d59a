/*
 * Instruments a generated dungeon and starts the post-generation passes. After
 * RoundManager.FinishGeneratingLevel, Postfix finds the current dungeon, falling back to a scene
 * search. If IsOurDungeon accepts it, Postfix attaches the guard with ReportDelay, logs size and
 * timing, and runs a fixed list of passes, each in its own try/catch. Report walks the dungeon
 * hierarchy and the scene to count triangles, rooms, colliders, markers and loot. It probes floor
 * points with downward raycasts on the Room and Default layers and keeps at most eight failure
 * samples as text. CurrentIsOurs shares cachedDungeon and cachedOurs so the ownership check reruns
 * only when the generator's current dungeon object changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BackroomsLevel0
{
    /// <summary>
    /// Instrumentation for a generated dungeon. It counts rendered triangles by material key
    /// and tallies rooms, colliders, spawn markers and loot by biome. It also checks that tile
    /// centres, slots, AI nodes, entrance points and vent floor nodes have floor geometry
    /// beneath them. Failed probes are logged as warnings; the report itself changes nothing.
    /// </summary>
    internal static class DungeonDiagnostics
    {
        /// <summary>Delay in seconds passed to the dungeon guard when it is attached.</summary>
        public const float ReportDelay = 5f;

        /// <summary>
        /// Used both for CompareTag on every transform and as the label of failed AI node probes.
        /// </summary>
        private const string AINodeTag = "AINode";
        /// <summary>
        /// A hit passes within half a unit above or below the expected floor. With floorY 0, a hit
        /// at 0.4 passes and a hit at -0.6 fails.
        /// </summary>
        private const float FloorTolerance = 0.5f;
        /// <summary>
        /// The ray starts this far above the expected floor and is cast twice this length, so it
        /// reaches 1.5 below floorY. Hits farther than FloorTolerance still report hitY but fail.
        /// </summary>
        private const float ProbeAbove = 1.5f;

        /// <summary>Probe offset along a slot's +Z.</summary>
        private const float SlotInset = 1.2f;
        /// <summary>
        /// Only the first eight failures are kept as text; failCount still counts every failure.
        /// </summary>
        private const int MaxFailureSamples = 8;

        /// <summary>Ownership result cached for the current dungeon object.</summary>
        private static Dungeon cachedDungeon;
        /// <summary>
        /// Meaningful only together with cachedDungeon; it is recomputed whenever that reference
        /// changes.
        /// </summary>
        private static bool cachedOurs;

        /// <summary>
        /// Returns false when there is no RoundManager, generator or current dungeon. Otherwise it
        /// returns the cached ownership, recomputing it only for a new dungeon object, so the
        /// tile-name scan in IsOurDungeon runs once per dungeon rather than on every call.
        /// </summary>
        internal static bool CurrentIsOurs()
        {
            var instance = RoundManager.Instance;
            var generator = instance != null && instance.dungeonGenerator != null
                ? instance.dungeonGenerator.Generator
                : null;
            var current = generator != null ? generator.CurrentDungeon : null;
            if (current == null)
            {
                // The cache is left untouched here, so it still holds the last dungeon seen.
                return false;
            }

            if (current != cachedDungeon)
            {
                cachedDungeon = current;
                // When Plugin.ExtendedFlow is null, ourFlow is null and ownership rests only on
                // the tile-name scan.
                cachedOurs = IsOurDungeon(current, generator.DungeonFlow,
                    Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null);
            }
            return cachedOurs;
        }

        /// <summary>Ownership check: the dungeon's flow or the generator's flow is ours, or any
        /// tile's name starts with one of our biome ids.</summary>
        internal static bool IsOurDungeon(Dungeon d, DungeonFlow generatorFlow, DungeonFlow ourFlow)
        {
            if (d == null)
            {
                return false;
            }

            // ourFlow must be non-null so that a dungeon and generator with null flows are not
            // treated as a match.
            if (ourFlow != null && (d.DungeonFlow == ourFlow || generatorFlow == ourFlow))
            {
                return true;
            }

            // The fallback costs tiles times biomes string checks and returns on the first match.
            foreach (var tile in d.AllTiles)
            {
                foreach (var biome in BiomeLibrary.All)
                {
                    // The appended underscore stops an id from matching a longer word: id "Pool"
                    // matches "Pool_A" but not "Poolside_A".
                    if (tile != null && tile.name.StartsWith(biome.Id + "_"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Casts down from ProbeAbove over floorY on the room mask; returns true if the
        /// hit lies within FloorTolerance of floorY.</summary>
        internal static bool Probe(Vector3 p, float floorY, out float hitY)
        {
            // NaN marks "no hit"; Fail prints it as "none".
            hitY = float.NaN;
            // Only p's x and z are used; the height comes from floorY, so a point floating above
            // or sunk below the floor is still tested at the floor. Trigger colliders are ignored
            // so trigger volumes don't count as floor.
            if (Physics.Raycast(new Vector3(p.x, floorY + ProbeAbove, p.z), Vector3.down,
                out var hit, ProbeAbove * 2f, RoomMask(), QueryTriggerInteraction.Ignore))
            {
                hitY = hit.point.y;
                // With floorY 2.0, a hit at 1.7 differs by 0.3 and passes; a hit at 0.9 differs by
                // 1.1 and fails, with hitY 0.9 still reported.
                return Mathf.Abs(hit.point.y - floorY) <= FloorTolerance;
            }
            return false;
        }

        /// <summary>Floor Y for a probe point: the Y of the tile whose centre is horizontally
        /// nearest, or the fallback when there is no tile.</summary>
        internal static float FloorYAt(IList<Tile> tiles, Vector3 p, float fallback)
        {
            // best holds a squared horizontal distance and starts at float.MaxValue, so the first
            // non-null tile always replaces the fallback.
            float best = float.MaxValue;
            float bestY = fallback;
            foreach (var tile in tiles)
            {
                if (tile == null)
                {
                    continue;
                }

                var tc = tile.transform.position;
                // Height is ignored, and squared distance keeps the same ordering without a square
                // root. Tiles at (0,0,0) and (10,3,0) against point (8,0,0) give 64 and 4, so the
                // result is Y 3.
                float d = new Vector2(tc.x - p.x, tc.z - p.z).sqrMagnitude;
                // Strict comparison means that on a tie the earlier tile in the list keeps the
                // win.
                if (d < best)
                {
                    best = d;
                    bestY = tc.y;
                }
            }
            return bestY;
        }

        /// <summary>Layer mask for the Room layer (8 if it has no name) plus Default.</summary>
        internal static int RoomMask()
        {
            // NameToLayer returns -1 when no layer has this name.
            int room = LayerMask.NameToLayer("Room");
            if (room < 0)
            {
                room = 8;
            }
            // Bit 0 is the Default layer. With room 8 the mask is 256 | 1 = 257.
            return (1 << room) | 1;
        }

        internal static void Report(Dungeon d)
        {
            // Exceptions are caught here and logged, so a failed report never reaches the caller.
            try
            {
                ReportUnsafe(d);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Diagnostics] report failed: " + e);
            }
        }

        private static void ReportUnsafe(Dungeon d)
        {
            if (d == null)
            {
                return;
            }

            var tiles = d.AllTiles;
            var bounds = d.Bounds;
            // This label prefixes every report line so host and client logs can be told apart.
            string roundLabel = RoundManagerIsServer() ? "host" : "client";
            // Pushes pending Transform changes into the physics scene so the raycasts below see
            // generated tiles where they now are.
            Physics.SyncTransforms();

            long totalTris = 0;
            var byBiome = new Dictionary<string, long>();
            // Passing false skips inactive objects, so the triangle count covers active meshes
            // only, unlike the later searches that include inactive ones.
            foreach (var mf in d.GetComponentsInChildren<MeshFilter>(false))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }

                var mr = mf.GetComponent<MeshRenderer>();
                // Meshes without an enabled renderer are skipped so the total reflects drawn
                // geometry.
                if (mr == null || !mr.enabled)
                {
                    continue;
                }

                long tris = 0;
                for (int sm = 0; sm < mf.sharedMesh.subMeshCount; sm++)
                {
                    // Each submesh's index count divided by three; submeshes with 600, 300 and 90
                    // indices give 200 + 100 + 30 = 330 triangles.
                    tris += (long)mf.sharedMesh.GetIndexCount(sm) / 3;
                }

                totalTris += tris;
                // Totals are grouped by the key MaterialLibrary derives from the object name;
                // names giving null share the "(other)" bucket.
                string key = MaterialLibrary.KeyFromObjectName(mf.name) ?? "(other)";
                byBiome[key] = byBiome.TryGetValue(key, out var t) ? t + tris : tris;
            }

            var ranked = new List<KeyValuePair<string, long>>(byBiome);
            // Descending by triangle count so the heaviest keys come first.
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
            // Thousands are truncated by integer division: 12,345 prints as "12k". The per-room
            // average divides 123,456 by 40 rooms to get 3086, then 3.086, shown as "3.1k". The
            // room count guard avoids division by zero. At most six keys are listed.
            Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] [Tris] {totalTris / 1000}k triangles in {tiles.Count} rooms "
                + $"({(tiles.Count > 0 ? (totalTris / tiles.Count) / 1000f : 0f):0.0}k a room); heaviest: "
                + string.Join(", ", ranked.GetRange(0, Mathf.Min(6, ranked.Count))
                    .ConvertAll(kv => $"{kv.Key} {kv.Value / 1000}k")));

            // Sorted dictionaries keep every per-biome log line in alphabetical key order.
            var biomeCounts = new SortedDictionary<string, int>();
            foreach (var t in tiles)
            {
                if (t != null)
                {
                    Inc(biomeCounts, BiomeKey(t.name));
                }
            }

            var colliderLayerCounts = new SortedDictionary<string, int>();
            // Inactive colliders are included; unnamed layers appear through LayerName.
            foreach (var col in d.GetComponentsInChildren<Collider>(true))
            {
                Inc(colliderLayerCounts, LayerName(col.gameObject.layer));
            }

            var aiNodes = new List<Transform>();
            // Scans every transform, inactive ones included, for the AI node tag.
            foreach (var t in d.GetComponentsInChildren<Transform>(true))
            {
                if (t.CompareTag(AINodeTag))
                {
                    aiNodes.Add(t);
                }
            }

            int scrapExact = 0;
            var scrapSpawns = d.GetComponentsInChildren<RandomScrapSpawn>(true);
            foreach (var s in scrapSpawns)
            {
                // Spawns with spawnedItemsCopyPosition set are reported as "exact" in the markers
                // line.
                if (s.spawnedItemsCopyPosition)
                {
                    scrapExact++;
                }
            }

            int randomMapObjects = d.GetComponentsInChildren<RandomMapObject>(true).Length;
            int spawnSynced = d.GetComponentsInChildren<SpawnSyncedObject>(true).Length;

            var entrances = new List<EntranceTeleport>();
            // Scene-wide search: only entrances that are not building entrances and lie
            // horizontally within the dungeon bounds (plus 1 m) are kept.
            foreach (var e in Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (e != null && !e.isEntranceToBuilding && Inside(bounds, e.transform.position))
                {
                    entrances.Add(e);
                }
            }

            var vents = new List<EnemyVent>();
            foreach (var v in Object.FindObjectsOfType<EnemyVent>())
            {
                if (v != null && Inside(bounds, v.transform.position))
                {
                    vents.Add(v);
                }
            }

            var fails = new List<string>();
            int failCount = 0;
            // Local function that shares fails and failCount with the probe loops below.
            void Fail(string label, Vector3 hw, float hitY)
            {
                failCount++;
                if (fails.Count < MaxFailureSamples)
                {
                    // Position is printed to one decimal and the hit height to two, or "none" when
                    // the ray hit nothing.
                    fails.Add($"{label} at {hw.ToString("F1")} hit={(float.IsNaN(hitY) ? "none" : hitY.ToString("F2"))}");
                }
            }

            int tileCentresOk = 0, tileCentresTotal = 0;
            foreach (var t in tiles)
            {
                if (t == null)
                {
                    continue;
                }

                tileCentresTotal++;
                Vector3 centre = t.transform.position;
                // The tile's own pivot height is taken as its floor height.
                if (Probe(centre, centre.y, out float hitY))
                {
                    tileCentresOk++;
                }
                else
                {
                    Fail("tile " + t.name, centre, hitY);
                }
            }

            int slotsOk = 0, slotsTotal = 0;
            // Slots are found by name among all transforms, inactive ones included.
            foreach (var t in d.GetComponentsInChildren<Transform>(true))
            {
                if (!IsSlot(t.name))
                {
                    continue;
                }

                slotsTotal++;
                // Offset 1.2 along the slot's forward axis; only the resulting x and z matter,
                // because Probe takes its height from floorY.
                Vector3 p = t.position + t.forward * SlotInset;
                // Floor height comes from the horizontally nearest tile centre; the slot's own Y
                // is used only when no non-null tile exists.
                float floorY = FloorYAt(tiles, p, t.position.y);
                if (Probe(p, floorY, out float hitY))
                {
                    slotsOk++;
                    continue;
                }

                Fail("slot " + t.name, p, hitY);
            }

            int navOk = 0;
            foreach (var n in aiNodes)
            {
                // The fallback 0.3 below the node applies only when there is no non-null tile.
                float floorY = FloorYAt(tiles, n.position, n.position.y - 0.3f);
                if (Probe(n.position, floorY, out float hitY))
                {
                    navOk++;
                    continue;
                }

                Fail(AINodeTag, n.position, hitY);
            }

            int entrancesOk = 0, entrancesChecked = 0;
            foreach (var e in entrances)
            {
                // A missing entrance point counts as checked and failed, with no hit height.
                if (e.entrancePoint == null)
                {
                    entrancesChecked++;
                    Fail("entrancePoint(null) of " + e.name, e.transform.position, float.NaN);
                    continue;
                }

                entrancesChecked++;
                Vector3 pos = e.entrancePoint.position;
                if (Probe(pos, FloorYAt(tiles, pos, pos.y), out float hitY))
                {
                    entrancesOk++;
                }
                else
                {
                    Fail("entrancePoint of " + e.name, pos, hitY);
                }
            }

            int ventsOk = 0, ventsChecked = 0;
            foreach (var v in vents)
            {
                // Counted before the null check so a vent without a floor node shows up as a
                // checked failure, as with entrances.
                ventsChecked++;
                if (v.floorNode == null)
                {
                    Fail("floorNode(null) of " + v.name, v.transform.position, float.NaN);
                    continue;
                }

                Vector3 pos = v.floorNode.position;
                if (Probe(pos, FloorYAt(tiles, pos, pos.y), out float hitY))
                {
                    ventsOk++;
                }
                else
                {
                    Fail("floorNode of " + v.name, pos, hitY);
                }
            }

            // tiles.Count includes null entries, while the biome counts skip them.
            Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] tiles={tiles.Count} {DictToString(biomeCounts)} "
                + $"bounds(center=" + bounds.center.ToString("F1") + " size=" + bounds.size.ToString("F1") + ")");
            Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] colliders by layer: " + DictToString(colliderLayerCounts));

            // Main/branch split of the rooms per biome.
            var mainByBiome = new SortedDictionary<string, int>();
            var branchByBiome = new SortedDictionary<string, int>();
            foreach (var t in tiles)
            {
                if (t == null)
                {
                    continue;
                }

                bool main = false;
                // Any exception from reading Placement is swallowed and the tile is treated as off
                // the main path.
                try
                {
                    main = t.Placement != null && t.Placement.IsOnMainPath;
                }
                catch
                {
                }

                // Every non-null tile lands in exactly one of the two maps, with missing placement
                // counted as branch.
                Inc(main ? mainByBiome : branchByBiome, BiomeKey(t.name));
            }

            var mainBranch = new List<string>();
            // Iterating biomeCounts lists each biome that has a tile, and a missing main or branch
            // entry prints as 0.
            foreach (var kv in biomeCounts)
            {
                mainBranch.Add($"{kv.Key} {kv.Value} (main {(mainByBiome.TryGetValue(kv.Key, out var m) ? m : 0)}, "
                    + $"branch {(branchByBiome.TryGetValue(kv.Key, out var b) ? b : 0)})");
            }

            Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] rooms by biome: " + string.Join(", ", mainBranch));

            var rares = new List<string>();
            foreach (var t in tiles)
            {
                // Each fragment is checked separately, so a tile name containing two of them is
                // listed twice.
                foreach (var frag in new[] { "HomeEntrance", "RohnerArchRoom", "PlatformRoom",
                    "BalconyRoom", "OpenStair", "PrivateOffices", "WaitingRoom", "CubicleBay",
                    "FireplaceRoom", "ConversationPit", "RohnerRoom", "GreatRoom",
                    "SpeakerRoom", "AsyncOutpost",
                    "DeepStairwell", "Parlor", "NarrowRamp" })
                {
                    if (t != null && t.name.Contains(frag))
                    {
                        rares.Add(t.name.Replace("(Clone)", ""));
                    }
                }
            }

            Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] rare rooms this round: "
                + (rares.Count > 0 ? string.Join(", ", rares) : "none"));

            // Home entrance hookup: how the opening resolved this round.
            if (!System.Linq.Enumerable.Any(tiles, t => t != null && t.name.Contains("HomeEntrance")))
            {
                // The fallback line is logged only when no HomeEntrance tile exists but some tile
                // name starts with "HOME_"; otherwise nothing is logged.
                bool houseCaught = System.Linq.Enumerable.Any(tiles, t => t != null && t.name.StartsWith("HOME_"));
                if (houseCaught)
                {
                    Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] HomeEntrance: "
                        + "did not fit this round; Liminal Home joins the previous section directly.");
                }
            }

            foreach (var t in tiles)
            {
                if (t == null || !t.name.Contains("HomeEntrance"))
                {
                    continue;
                }

                var sides = new List<string>();
                foreach (var dw in t.UsedDoorways)
                {
                    if (dw == null)
                    {
                        continue;
                    }

                    var dl = t.transform.InverseTransformPoint(dw.transform.position);
                    // The doorway is classified in tile-local space. Within 0.5 of the +Z face it
                    // is "house", within 0.5 of the -Z face "south", otherwise east or west by
                    // sign of x. With extents.z 6, local z 5.8 gives house, -5.7 gives south, and
                    // z 0 with x -3 gives west.
                    string side = dl.z > t.TileBoundsOverride.extents.z - 0.5f ? "house"
                        : dl.z < -t.TileBoundsOverride.extents.z + 0.5f ? "south"
                        : dl.x > 0f ? "east" : "west";
                    var cw = dw.ConnectedDoorway;
                    sides.Add(side + " -> "
                        + (cw != null && cw.Tile != null ? cw.Tile.name.Replace("(Clone)", "") : "none"));
                }

                Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] HomeEntrance: " + string.Join(", ", sides));
            }

            Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] markers: aiNodes={aiNodes.Count} "
                + $"scrapSpawns={scrapSpawns.Length} (exact {scrapExact}) "
                + $"hazardSpawns={randomMapObjects} spawnSyncedObjects={spawnSynced} "
                + $"entrances={entrances.Count} enemyVents={vents.Count}");

            // Scrap spawn points per biome and the scrap items found on the map.
            var scrapByBiome = new SortedDictionary<string, int>();
            foreach (var spawn in scrapSpawns)
            {
                // Each spawn point is credited to its nearest Tile ancestor, or to "?" when it has
                // none.
                var owner = spawn.GetComponentInParent<Tile>();
                Inc(scrapByBiome, owner != null ? BiomeKey(owner.name) : "?");
            }

            var itemsByBiome = new SortedDictionary<string, int>();
            foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            {
                // Scene-wide scan: only items marked as scrap and horizontally within the dungeon
                // bounds plus 1 m are counted.
                if (g == null || g.itemProperties == null || !g.itemProperties.isScrap
                    || !Inside(bounds, g.transform.position))
                {
                    continue;
                }

                string ownerBiome = "outside rooms";
                foreach (var t in tiles)
                {
                    if (t == null)
                    {
                        continue;
                    }

                    // TileBoundsOverride is in tile-local space, so the item position is converted
                    // with InverseTransformPoint. Bounds is a struct, so Expand changes only this
                    // copy, growing the size by 0.5 (0.25 per side). The first containing tile in
                    // list order wins.
                    var lb = t.TileBoundsOverride;
                    lb.Expand(0.5f);
                    if (lb.Contains(t.transform.InverseTransformPoint(g.transform.position)))
                    {
                        ownerBiome = BiomeKey(t.name);
                        break;
                    }
                }

                Inc(itemsByBiome, ownerBiome);
            }

            Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] loot: spawn points " + DictToString(scrapByBiome)
                + "; scrap items " + DictToString(itemsByBiome));

            Plugin.Log.LogInfo($"[Diagnostics:{roundLabel}] floor probes ok: tileCentres {tileCentresOk}/{tileCentresTotal}, "
                + $"slots {slotsOk}/{slotsTotal}, "
                + $"aiNodes {navOk}/{aiNodes.Count}, entrancePoints {entrancesOk}/{entrancesChecked}, "
                + $"ventFloors {ventsOk}/{ventsChecked}");

            // The warning appears only when some probe failed and shows the total plus up to eight
            // samples.
            if (failCount > 0)
            {
                Plugin.Log.LogWarning($"[Diagnostics:{roundLabel}] {failCount} floor probe(s) failed, first {fails.Count}: "
                    + string.Join("; ", fails));
            }
        }

        private static bool RoundManagerIsServer()
        {
            var instance = RoundManager.Instance;
            // Without a RoundManager this returns false, so the label reads "client".
            return instance != null && instance.IsServer;
        }

        private static bool IsSlot(string name)
        {
            // The main entrance matches exactly; fire exits and vents match by prefix.
            return name == "Slot_MainEntrance" || name.StartsWith("Slot_FireExit_")
                || name.StartsWith("Slot_Vent_");
        }

        /// <summary>
        /// The bounds' x and z are widened by 1 m each way and y is ignored. With centre x 0 and
        /// extents 50, x 50.9 is inside and 51.2 is outside.
        /// </summary>
        private static bool Inside(Bounds b, Vector3 p)
        {
            // Horizontal check only, with 1 m of slack beyond the bounds.
            return Mathf.Abs(p.x - b.center.x) <= b.extents.x + 1f
                && Mathf.Abs(p.z - b.center.z) <= b.extents.z + 1f;
        }

        /// <summary>Biome key of a room: its name without "(Clone)", cut before the first
        /// underscore (the whole name if there is none at a later position).</summary>
        internal static string BiomeKey(string name)
        {
            // "Pool_Hall(Clone)" gives "Pool", "Hall" gives "Hall", and "_Hall" keeps the whole
            // name because the underscore is at index 0.
            var n = name.Replace("(Clone)", "");
            int i = n.IndexOf('_');
            return i > 0 ? n.Substring(0, i) : n;
        }

        private static string LayerName(int layer)
        {
            string n = LayerMask.LayerToName(layer);
            // An unnamed layer prints as, for example, "layer12".
            return string.IsNullOrEmpty(n) ? "layer" + layer : n;
        }

        private static void Inc(IDictionary<string, int> dict, string key)
        {
            // Adds a key with count 1 or increments an existing one.
            dict[key] = dict.TryGetValue(key, out var c) ? c + 1 : 1;
        }

        private static string DictToString(IDictionary<string, int> dict)
        {
            var sb = new StringBuilder();
            foreach (var kv in dict)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            // An empty dictionary prints as "none" rather than an empty string.
            return sb.Length == 0 ? "none" : sb.ToString();
        }
    }

    /// <summary>
    /// After level generation finishes with one of our dungeons, attaches the dungeon guard and
    /// logs size and timing information. It then runs the post-generation passes. Each pass is
    /// isolated, so one failure does not stop the others.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
    internal static class DungeonDiagnosticsPatch
    {
        /// <summary>
        /// Harmony runs this after RoundManager.FinishGeneratingLevel. The whole body is in a try
        /// so any exception is logged instead of propagating into the game's method.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(RoundManager __instance)
        {
            try
            {
                var dungeonGenerator = __instance.dungeonGenerator;
                var generator = dungeonGenerator != null ? dungeonGenerator.Generator : null;
                var dungeon = generator != null ? generator.CurrentDungeon : null;
                if (dungeon == null)
                {
                    // Used only when the generator reports no current dungeon; it takes whichever
                    // Dungeon the scene search returns.
                    dungeon = Object.FindObjectOfType<Dungeon>();
                }

                var ourFlow = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
                DungeonFlow generatorFlow = generator != null ? generator.DungeonFlow : null;
                // This check neither reads nor updates the CurrentIsOurs cache.
                if (!DungeonDiagnostics.IsOurDungeon(dungeon, generatorFlow, ourFlow))
                {
                    return;
                }

                // The guard is attached before the size log and passes run, so a failure in those
                // does not prevent it.
                DungeonGuard.Attach(dungeon, DungeonDiagnostics.ReportDelay);

                var moon = __instance.currentLevel;
                // Null-conditional access prints empty values when the moon or generator is
                // missing; the room count still needs a non-null dungeon, which the ownership
                // check ensures.
                Plugin.Log.LogInfo($"[Size] moon '{moon?.PlanetName}' factory size x{moon?.factorySizeMultiplier:0.##} "
                    + $"-> length multiplier x{generator?.LengthMultiplier:0.##}, {dungeon.AllTiles.Count} rooms");

                // Reads the elapsed time of VanillaBridge.GenTimer at this moment; the timer is
                // started and stopped elsewhere.
                Plugin.Log.LogInfo($"[Timing] level generation (ship landing) took "
                    + $"{VanillaBridge.GenTimer.Elapsed.TotalMilliseconds:0} ms before our post passes.");

                // Times all passes below together, including any that throw.
                var passTimer = System.Diagnostics.Stopwatch.StartNew();

                // The passes run in this fixed order on the same dungeon. Each is wrapped by Pass,
                // so a throwing pass is logged and the next one still runs.
                Pass("PartitionSwitch.Apply(dungeon)", () => PartitionSwitch.Apply(dungeon));
                Pass("MusicSpeaker.ActivateSpeakers(dungeon)", () => MusicSpeaker.ActivateSpeakers(dungeon));
                Pass("CrewmateStatue.RefreshLive()", () => CrewmateStatue.RefreshLive());
                Pass("AmbientFloor.Apply(dungeon)", () => AmbientFloor.Apply(dungeon));
                Pass("ColdWhiteRooms.Apply(dungeon)", () => ColdWhiteRooms.Apply(dungeon));
                Pass("RareWallFeatures.Apply(dungeon)", () => RareWallFeatures.Apply(dungeon));
                Pass("HallLightsOut.Apply(dungeon)", () => HallLightsOut.Apply(dungeon));
                Pass("HomeDarkRooms.Apply(dungeon)", () => HomeDarkRooms.Apply(dungeon));
                Pass("PoolLightMoods.Apply(dungeon)", () => PoolLightMoods.Apply(dungeon));
                Pass("BrightOfficeRooms.Apply(dungeon)", () => BrightOfficeRooms.Apply(dungeon));
                Pass("CrtSpacing.Apply(dungeon)", () => CrtSpacing.Apply(dungeon));
                Pass("DoorwayFixup.Run(dungeon)", () => DoorwayFixup.Run(dungeon));
                Pass("NullZone.PlaceAll(dungeon)", () => NullZone.PlaceAll(dungeon));
                Pass("FatalHole.TrimAll(dungeon)", () => FatalHole.TrimAll(dungeon));
                Pass("SignFanSwitch.Apply(dungeon)", () => SignFanSwitch.Apply(dungeon));
                Pass("RoadSignSwitch.Apply(dungeon)", () => RoadSignSwitch.Apply(dungeon));
                Pass("RareSwitch.Apply(dungeon)", () => RareSwitch.Apply(dungeon));
                Pass("WetFloorSwitch.Apply(dungeon)", () => WetFloorSwitch.Apply(dungeon));

                // Logged even when some passes failed, since Pass catches their exceptions.
                Plugin.Log.LogInfo($"[Timing] post-generation passes took {passTimer.Elapsed.TotalMilliseconds:0} ms.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Diagnostics] post-generation setup failed: " + e);
            }
        }

        private static void Pass(string name, System.Action pass)
        {
            try
            {
                pass();
            }
            catch (Exception e)
            {
                // The name string serves only as the label in this error line.
                Plugin.Log.LogError($"[Diagnostics] post-generation pass {name} failed: {e}");
            }
        }
    }
}
