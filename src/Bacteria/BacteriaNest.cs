using DunGen;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace BackroomsLevel0.Bacteria;

/// <summary>
/// A nest of the bacteria: it occupies the room it spawns in. Procedural vines crawl the
/// floor, walls and ceiling and hang down as trunks, the room's own lights are put out,
/// and grime decals follow the growth over every surface.
/// </summary>
internal sealed class BacteriaNest : MonoBehaviour {
  private const QueryTriggerInteraction QI = QueryTriggerInteraction.Ignore;
  /// <summary>
  /// A vertex budget for all the vine growth together. Bindings are built separately.
  /// </summary>
  private const int MaxGrowthVerts = 90000;
  private const float TrunkSpacing = 2.8f;
  private const int MaxStains = 170;
  /// <summary>
  /// Stains are 1.5 m long and laid every 1.3 m, so along a trail they overlap by 0.2 m.
  /// </summary>
  private const float StainLen = 1.5f;
  private const float StainStep = 1.3f;

  internal string TileName => tile != null ? tile.name : "-";
  private readonly List<Light> deadLights = new();
  private readonly List<Animator> deadAnimators = new();
  private BacteriaAI ai;
  private DunGen.Tile tile;
  private Bounds bounds;
  private float floorY, ceilY;
  private readonly List<GameObject> binding = new();
  private float nextCheck;
  private System.Random rng;
  /// <summary>
  /// Null when no floor was found under the nest. The foot roots and the link tree then skip the
  /// nest's own foot.
  /// </summary>
  private Vector3? feet0;
  /// <summary>
  /// Every surface point crawled. Climbers, trunks and grime all start from it.
  /// </summary>
  private readonly List<NetPoint> network = new();
  private readonly List<Vector3> feetPts = new();

  private static Material vineMat;
  private static Texture2D[] veins;
  private static Texture2D[] trails;
  private static readonly Dictionary<Texture2D, Material> decalMats = new();
  /// <summary>
  /// One flag for the whole level, shared by both spawn hooks.
  /// </summary>
  private static bool spawnedThisLevel;

  /// <summary>A point the growth passed over: where, the surface normal, the way it was
  /// heading and its radius there.</summary>
  private struct NetPoint {
    public Vector3 p;
    public Vector3 n;
    public Vector3 dir;
    public float r;
  }

  // ----- where they nest -----

  /// <summary>Spawns this landing's nest on the host, once the level's geometry is there.
  /// Returns whether the draw for this level has been made.</summary>
  private static bool SpawnNests() {
    if (!BacteriaConfig.Enabled.Value || BacteriaRegistry.Type == null ||
        NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) {
      // False means no draw was made, so LandingSpawn tries again on landing.
      return false;
    }
    var rm = RoundManager.Instance;
    var dungeon = rm != null && rm.dungeonGenerator != null ? rm.dungeonGenerator.Generator : null;
    var d = dungeon?.CurrentDungeon;
    if (d == null || !DungeonDiagnostics.IsOurDungeon(d, dungeon.DungeonFlow,
        Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null)) {
      return false;
    }
    // The draw depends only on the map seed. The XOR constant keeps it apart from other uses of
    // the same seed.
    var rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 6007934);
    // A 65 % chance of a nest per landing. The "no nest" result still returns true, so the landing
    // pass does not draw again.
    if (rng.NextDouble() >= 0.65) {
      Plugin.Log.LogInfo("[Bacteria] no nest this landing.");
      return true;
    }
    foreach (var t in PickTiles(d, 1, rng)) {
      if (FindNestSpot(t, rng, out var pos, out var yaw)) {
        rm.SpawnEnemyGameObject(pos, yaw, -1, BacteriaRegistry.Type);
        // The spawn count is raised here by hand.
        BacteriaRegistry.Type.numberSpawned++;
        Plugin.Log.LogInfo($"[Bacteria] nest in '{t.name}' at {pos}.");
      }
    }
    return true;
  }

  /// <summary>An open natural room: a large pool room or the home entrance.</summary>
  internal static bool OpenPoolroom(DunGen.Tile t) {
    if (t == null) {
      return false;
    }
    // Instances carry "(Clone)". Stripping it lets the name match the template's name.
    var name = t.name.Replace("(Clone)", "").Trim();
    foreach (var kv in TileFactory.TemplateSpec) {
      if (kv.Key != null && kv.Key.name == name) {
        return ((t.name.StartsWith("PR_") && kv.Value.Tags.Contains("large")) ||
            kv.Value.Tags.Contains("homeentrance"));
      }
    }
    return false;
  }

  /// <summary>Finds any water in a tile, template name or not: the pool primitives
  /// (PrPoolWater / ...Own / PrPoolGlow) and quicksand.</summary>
  internal static bool HasWater(DunGen.Tile t) {
    if (t == null) {
      return false;
    }
    foreach (var tr in t.GetComponentsInChildren<Transform>(true)) {
      if (tr.name == "PrPoolWater" || tr.name == "PrPoolWaterOwn" || tr.name == "PrPoolGlow" ||
          tr.GetComponent<QuicksandTrigger>() != null) {
        return true;
      }
    }
    return false;
  }

  /// <summary>Rooms the nest never takes: tall rooms, rooms with drops or lower doors,
  /// stair, balcony and chasm rooms, and rooms with an interior window.</summary>
  internal static bool NoNestRoom(DunGen.Tile t) {
    if (t == null) {
      return false;
    }
    if (t.Bounds.size.y > 6f) {
      return true;
    }
    var name = t.name.Replace("(Clone)", "").Trim();
    foreach (var kv in TileFactory.TemplateSpec) {
      if (kv.Key == null || kv.Key.name != name) {
        continue;
      }
      var spec = kv.Value;
      if (spec.Drop > 0f || spec.LowerDoors.Count > 0 || spec.Height > 6f) {
        return true;
      }
      string[] block = { "stairs", "openstair", "balcony", "homebalcony", "l0balcony",
          "async", "chasm", "homechasm", "deliveryship", "redwindows", "windowfloor" };
      foreach (var s in block) {
        if (spec.Tags.Contains(s)) {
          return true;
        }
      }
      // An interior wall with a window opens the room onto another one.
      foreach (var iw in spec.InteriorWalls) {
        foreach (var o in iw.Openings) {
          if (o.Kind == OpeningKind.Window) {
            return true;
          }
        }
      }
      return false;
    }
    return false;
  }

  /// <summary>A room furnished with the conference table prop.</summary>
  internal static bool HasConferenceTable(DunGen.Tile t) {
    if (t == null) {
      return false;
    }
    foreach (var tr in t.GetComponentsInChildren<Transform>(true)) {
      if (tr.name == "conference_table" || tr.name == "conference_set") {
        return true;
      }
    }
    return false;
  }

  /// <summary>Is this point standing in an open natural room: the smallest tile that
  /// contains it is checked.</summary>
  internal static bool InOpenPoolroom(Vector3 p) {
    var rm = RoundManager.Instance;
    var d = rm?.dungeonGenerator != null && rm.dungeonGenerator.Generator != null
        ? rm.dungeonGenerator.Generator.CurrentDungeon : null;
    if (d == null) {
      return false;
    }
    // If no tile holds the point, best stays null and the answer is false.
    DunGen.Tile best = null;
    var bestVolume = float.MaxValue;
    foreach (var tile in d.AllTiles) {
      if (tile == null) {
        continue;
      }
      var bounds = tile.Bounds;
      bounds.Expand(0.3f);
      var volume = bounds.size.x * bounds.size.y * bounds.size.z;
      // The point is lifted 0.5 m so a spot on the floor falls inside its room's box. Expand(0.3)
      // grows each side by 0.15 m.
      if (bounds.Contains(p + Vector3.up * 0.5f) && volume < bestVolume) {
        bestVolume = volume;
        best = tile;
      }
    }
    return OpenPoolroom(best);
  }

  private static List<DunGen.Tile> PickTiles(Dungeon d, int count, System.Random rng) {
    var minSize = BacteriaConfig.MinRoomSize.Value;
    // The first main-path tile is never taken.
    var main = d.MainPathTiles != null && d.MainPathTiles.Count > 0 ? d.MainPathTiles[0] : null;
    var entrances = Object.FindObjectsOfType<EntranceTeleport>();
    var viable = new List<DunGen.Tile>();
    foreach (var t in d.AllTiles) {
      if (t == null || t == main || OpenPoolroom(t) || HasConferenceTable(t) || HasWater(t) || NoNestRoom(t)) {
        continue;
      }
      var b = t.Bounds;
      // Both horizontal sides must reach MinRoomSize.
      if (b.size.x < minSize || b.size.z < minSize) {
        continue;
      }
      if (entrances.Any(e => e != null && b.Contains(e.transform.position))) {
        continue;
      }
      // The room's centre needs navmesh within 3 m of floor height plus 0.5 m.
      if (!NavMesh.SamplePosition(new Vector3(b.center.x, t.transform.position.y + 0.5f, b.center.z),
          out _, 3f, NavMesh.AllAreas)) {
        continue;
      }
      viable.Add(t);
    }
    // Fisher–Yates shuffle on the seeded generator, so a given map seed always yields the same
    // room order.
    for (var i = viable.Count - 1; i > 0; i--) {
      var j = rng.Next(i + 1);
      (viable[i], viable[j]) = (viable[j], viable[i]);
    }
    var result = new List<DunGen.Tile>();
    foreach (var t in viable) {
      if (result.Count >= count) {
        break;
      }
      // Keeps nests apart. With a count of 1 this never rejects.
      if (result.Any(p => Vector3.Distance(p.Bounds.center, t.Bounds.center) < BacteriaConfig.MinNestSpacing.Value)) {
        continue;
      }
      result.Add(t);
    }
    return result;
  }

  /// <summary>The spawn point is chosen for clearance: every navmesh point on the room's
  /// floor level is scored by how open it is around it, less a little for its distance
  /// from the centre. The nest faces its most open direction.</summary>
  private static bool FindNestSpot(DunGen.Tile t, System.Random rng, out Vector3 pos, out float yaw) {
    pos = default;
    yaw = 0f;
    var b = t.Bounds;
    var mask = DungeonDiagnostics.RoomMask();
    var tileY = t.transform.position.y;
    if (!NavMesh.SamplePosition(
        new Vector3(b.center.x, tileY + 0.5f, b.center.z), out var near, 3f, NavMesh.AllAreas)) {
      return false;
    }
    var center = near.position;
    // A seeded phase keeps the ring of clearance probes off the room's own axes.
    var phase = (float)rng.NextDouble() * 360f;
    var best = center;
    var bestDir = Vector3.forward;
    var bestScore = float.MinValue;
    var bestCl = 0f;
    // A grid at 0.75 m steps, kept 1 m from the bounds. A 10 m span gives 11 columns, so a 10 × 10
    // m room tests 121 points, each with up to 32 rays.
    for (var x = b.min.x + 1f; x <= b.max.x - 1f; x += 0.75f) {
      for (var z = b.min.z + 1f; z <= b.max.z - 1f; z += 0.75f) {
        if (!NavMesh.SamplePosition(new Vector3(x, tileY + 0.5f, z), out var hit,
            0.5f, NavMesh.AllAreas) || Mathf.Abs(hit.position.y - center.y) > 0.5f) {
          continue;
        }
        var cl = Clearance(hit.position, mask, phase, out var d);
        var far = Vector2.Distance(new Vector2(hit.position.x, hit.position.z),
            new Vector2(center.x, center.z));
        // Clearance counts for at most 3.5 m, and each metre from the centre costs 0.12. Example:
        // a 3.5 m spot 5 m out scores 2.9 and beats a 2.8 m spot at the centre.
        var score = Mathf.Min(cl, 3.5f) - 0.12f * far;
        if (score > bestScore) {
          bestScore = score;
          best = hit.position;
          bestCl = cl;
          bestDir = d;
        }
      }
    }
    // No grid point qualified. The nest stays at the centre and faces that point's most open
    // direction.
    if (bestScore == float.MinValue) {
      bestCl = Clearance(center, mask, phase, out bestDir);
    }
    pos = best;
    yaw = Quaternion.LookRotation(bestDir).eulerAngles.y;
    return true;
  }

  /// <summary>How much open space is around a spot: the shortest distance to cover over a
  /// ring of sixteen directions at knee and head height (0 if the spot itself is blocked),
  /// and the direction that was most open (out).</summary>
  private static float Clearance(Vector3 at, int mask, float a0, out Vector3 open) {
    // Matches the 6 m ray length, so an open ray reads as 6.
    var cl = 6f;
    var bestOpen = -1f;
    open = Vector3.forward;
    // The sphere spans 0.7 to 1.7 m above the spot. Anything there counts as no clearance at all.
    if (Physics.CheckSphere(at + Vector3.up * 1.2f, 0.5f, mask, QueryTriggerInteraction.Ignore)) {
      return 0f;
    }
    for (var i = 0; i < 16; i++) {
      var d = Quaternion.Euler(0f, a0 + i * 22.5f, 0f) * Vector3.forward;
      var r = 6f;
      if (Physics.Raycast(at + Vector3.up * 1.1f, d, out var low, 6f, mask, QueryTriggerInteraction.Ignore)) {
        r = low.distance;
      }
      if (Physics.Raycast(at + Vector3.up * 2.4f, d, out var high, 6f, mask, QueryTriggerInteraction.Ignore)) {
        r = Mathf.Min(r, high.distance);  // a railing is caught where a knee is not
      }
      cl = Mathf.Min(cl, r);
      if (r > bestOpen) {
        bestOpen = r;
        open = d;
      }
    }
    return cl;
  }

  // ----- construction -----

  internal static BacteriaNest Build(BacteriaAI ai) {
    // Any failure here leaves the enemy without a nest rather than throwing.
    try {
      var rm = RoundManager.Instance;
      var d = rm?.dungeonGenerator != null && rm.dungeonGenerator.Generator != null
          ? rm.dungeonGenerator.Generator.CurrentDungeon : null;
      if (d == null) {
        return null;
      }
      var gen = rm.dungeonGenerator.Generator;
      if (!DungeonDiagnostics.IsOurDungeon(d, gen.DungeonFlow,
          Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null)) {
        return null;
      }
      var p = ai.transform.position + Vector3.up * 0.5f;
      // The smallest containing tile: some tiles' bounds are larger than the room they hold
      // and overlap their neighbours.
      DunGen.Tile best = null;
      var bestVolume = float.MaxValue;
      foreach (var tile in d.AllTiles) {
        if (tile == null) {
          continue;
        }
        var b = tile.Bounds;
        // Grows each side by 0.3 m. The smallest volume wins because overlapping bounds can hold
        // the same point.
        b.Expand(0.6f);
        var v = b.size.x * b.size.y * b.size.z;  // volume, NOT footprint
        if (b.Contains(p) && v < bestVolume) {
          bestVolume = v;
          best = tile;
        }
      }
      if (best == null) {
        return null;
      }
      var go = new GameObject("BacteriaNest");
      // worldPositionStays is false, so the nest sits at the tile's origin. Meshes and decals are
      // placed relative to it.
      go.transform.SetParent(best.transform, false);
      var nest = go.AddComponent<BacteriaNest>();
      nest.Init(ai, best);
      return nest;
    } catch (Exception e) {
      Plugin.Log.LogError($"[Bacteria] could not build the nest: {e}");
      return null;
    }
  }

  private void Init(BacteriaAI owner, DunGen.Tile t) {
    ai = owner;
    tile = t;
    bounds = t.Bounds;
    var spot = ai.transform.position;
    // Every draw from here on comes from this one generator, seeded by the nest's spot. Adding,
    // removing or reordering a draw anywhere below changes all the growth after it.
    rng = new System.Random(SharedRandom.Seed(spot, 47815));
    var mask = DungeonDiagnostics.RoomMask();

    floorY = spot.y;
    ceilY = Physics.Raycast(spot + Vector3.up * 1f, Vector3.up, out var hit, 8f, mask,
        QueryTriggerInteraction.Ignore)
        ? hit.point.y : floorY + 3f;

    KillLights();
    // Vines before grime: the grime follows the points the vines grew over.
    BuildVines(spot, mask);
    BuildDecals(spot, mask);
  }

  /// <summary>Whether a point lies in the nest's room: its bounds inset by 0.2 m on each
  /// side, from a little below the floor to just above the ceiling.</summary>
  internal bool Contains(Vector3 p) {
    var b = bounds;
    b.Expand(new Vector3(-0.4f, 0f, -0.4f));
    return p.x > b.min.x && p.x < b.max.x && p.z > b.min.z && p.z < b.max.z &&
        p.y > floorY - 1.5f && p.y < ceilY + 0.5f;
  }

  /// <summary>Puts out the tile's own lights (directional ones excepted), the animators of
  /// its light fixtures and the hum of its powered lights, and takes them out of the
  /// round's powered-light lists.</summary>
  private void KillLights() {
    var rm = RoundManager.Instance;
    foreach (var light in tile.GetComponentsInChildren<Light>(true)) {
      if (light == null || light.type == LightType.Directional) {
        continue;
      }
      light.enabled = false;
      deadLights.Add(light);
      if (rm != null) {
        rm.allPoweredLights?.Remove(light);
      }
    }
    foreach (var a in tile.GetComponentsInChildren<Animator>(true)) {
      // Only animators that drive a light are stopped.
      if (a != null && a.GetComponentInChildren<Light>(true) != null) {
        a.enabled = false;
        deadAnimators.Add(a);
        if (rm != null) {
          rm.allPoweredLightsAnimators?.Remove(a);
        }
      }
    }
    foreach (var source in tile.GetComponentsInChildren<AudioSource>(true)) {
      // The audio is stopped only if the source sits under a PoweredLight or LightAnchor object
      // within this tile.
      for (var tr = source.transform; tr != null && tr != tile.transform; tr = tr.parent) {
        if (tr.name == "PoweredLight" || tr.name.StartsWith("LightAnchor")) {
          source.Stop();
          source.enabled = false;
          break;
        }
      }
    }
  }

  /// <summary>Keeps the killed lights and fixture animators off: other code may switch them
  /// back on.</summary>
  private void Update() {
    // Checked twice a second rather than every frame.
    if (Time.time < nextCheck) {
      return;
    }
    nextCheck = Time.time + 0.5f;
    foreach (var light in deadLights) {
      if (light != null && light.enabled) {
        light.enabled = false;
      }
    }
    foreach (var a in deadAnimators) {
      if (a != null && a.enabled) {
        a.enabled = false;
      }
    }
  }

  private float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

  // ----- vines -----

  /// <summary>The procedural vines of the culture: roots crawling from the ceiling above
  /// the nest and from its feet, climbers from the floor up the walls, hanging trunks from
  /// the ceiling to the floor, links joining the trunks' feet across the floor, and the
  /// bindings around the nest that snap when it wakes.</summary>
  private void BuildVines(Vector3 spot, int mask) {
    var fwd = ai.transform.forward;
    // Forward is flattened so the bindings sit level around the nest.
    fwd.y = 0f;
    fwd.Normalize();
    var right = Vector3.Cross(Vector3.up, fwd);

    var mb = new MeshBuilder();
    network.Clear();
    feetPts.Clear();
    feet0 = null;

    var roomArea = bounds.size.x * bounds.size.z;
    var e = spot;
    e.y = ceilY;
    // Example: a 10 × 8 m room (80 m²) gives 80/12 ≈ 6.7, so 7 ceiling roots. The same room gets
    // 11 climbers and 5 trunks.
    var roots = Mathf.Clamp(Mathf.RoundToInt(roomArea / 12f), 5, 9);
    var along = Mathf.Max(bounds.size.x, bounds.size.z);
    var rootHeading = R(0f, 360f);
    for (var i = 0; i < roots && mb.VertexCount < MaxGrowthVerts; i++) {
      var dir = Quaternion.Euler(0f, rootHeading + i * 360f / roots + R(-18f, 18f), 0f) * Vector3.forward;
      // About one root in five is skipped. Its heading slot is still used, so the others stay
      // evenly spread.
      if (rng.NextDouble() >= 0.2) {
        dir = Quaternion.Euler(0f, R(-22f, 22f), 0f) * dir;
        Crawl(mb, e, Vector3.down, dir, R(along * 0.45f, along * 1.2f),
            R(0.045f, 0.08f), 3, mask, climbs: 2, wander: 18f);
      }
    }
    if (Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.down, out var nestFoot,
        1.5f, mask, QueryTriggerInteraction.Ignore)) {
      feet0 = nestFoot.point;  // where the nest meets the floor
    }
    for (var i = 0; i < 5 && feet0.HasValue && mb.VertexCount < MaxGrowthVerts; i++) {
      // Five foot roots, 72° apart, starting 36° off the ceiling roots' heading.
      var dir = Quaternion.Euler(0f, rootHeading + 36f + i * 72f + R(-15f, 15f), 0f) * Vector3.forward;
      Crawl(mb, feet0.Value, Vector3.up, dir, R(along * 0.4f, along * 0.8f),
          R(0.045f, 0.065f), 2, mask, climbs: 2, wander: 18f);
    }

    // Climbers: from the floor growth straight at a wall, and up it.
    var climbers = Mathf.Clamp(Mathf.RoundToInt(roomArea / 7f), 8, 18);
    var grown = 0;
    var floorPts = network.Where(q => Mathf.Abs(q.n.y) > 0.7f).ToList();
    // Tries are capped at 25 per wanted climber, because many random headings find no wall.
    for (var tries = 0; grown < climbers && tries < climbers * 25 && floorPts.Count > 0 &&
        mb.VertexCount < MaxGrowthVerts; tries++) {
      var from = floorPts[rng.Next(floorPts.Count)];
      var dir = Quaternion.Euler(0f, R(0f, 360f), 0f) * Vector3.forward;
      // Two rays must both hit an upright surface within 0.6 m of each other: one just off the
      // floor, one at 1.5 m or 45 % of the room height, whichever is lower. A low obstacle passes
      // the first ray but not the second, so it gets no climber.
      if (Physics.Raycast(from.p + from.n * 0.08f, dir, out var wall, 12f, mask, QI) &&
          Mathf.Abs(wall.normal.y) <= 0.3f &&
          Physics.Raycast(new Vector3(from.p.x, floorY + Mathf.Min(1.5f, (ceilY - floorY) * 0.45f), from.p.z),
              dir, out var high, wall.distance + 0.8f, mask, QI) &&
          Mathf.Abs(high.normal.y) <= 0.3f && Mathf.Abs(high.distance - wall.distance) <= 0.6f) {
        var r = Mathf.Max(0.024f, Mathf.Min(from.r, R(0.03f, 0.048f)));
        // The length covers the distance to the wall, then 1.6 m up to room height plus 1.5 m of
        // climbing.
        Crawl(mb, from.p, from.n, dir, wall.distance + R(1.6f, ceilY - floorY + 1.5f), r, 1, mask,
            climbs: 2, wander: 7f);
        grown++;
      }
    }

    // Trunks: hung from ceiling growth down to the floor, kept apart from each other.
    var trunks = Mathf.Clamp(Mathf.RoundToInt(roomArea / 16f), 4, 12);
    var ceilingPts = network.Where(q => q.n.y < -0.7f).Select(q => q.p).ToList();
    // The nest's own spot is seeded into the list, so no trunk hangs within TrunkSpacing of the
    // nest.
    var placed = new List<Vector3> { spot };
    for (var tries = 0; placed.Count - 1 < trunks && tries < trunks * 10 && ceilingPts.Count > 0 &&
        mb.VertexCount < MaxGrowthVerts; tries++) {
      var top0 = ceilingPts[rng.Next(ceilingPts.Count)];
      if (placed.Any(q => new Vector2(q.x - top0.x, q.z - top0.z).magnitude < TrunkSpacing)) {
        continue;
      }
      var mid = new Vector3(top0.x, floorY + 1.2f, top0.z);
      if (Physics.CheckSphere(mid, 0.15f, mask, QI)) {
        continue;
      }
      // The spot is recorded before the ceiling test, so even a failed spot keeps later trunks 2.8
      // m away from it.
      placed.Add(mid);
      if (!Physics.Raycast(mid, Vector3.up, out var ceil, 7f, mask, QI)) {
        continue;
      }
      var foot = mid + Quaternion.Euler(0f, R(0f, 360f), 0f) * Vector3.forward * R(0.35f, 1.1f);
      if (Physics.Linecast(mid, foot, mask, QI) || Physics.CheckSphere(foot, 0.12f, mask, QI)) {
        foot = mid;
      }
      if (Physics.Raycast(foot, Vector3.down, out var ground, 2.5f, mask, QI) &&
          Mathf.Abs(ground.point.y - floorY) <= 0.6f) {
        Trunk(mb, ceil.point, ground.point, R(0.04f, 0.08f), mask);
        feetPts.Add(ground.point);
      }
    }

    // Links: every trunk foot is joined to the nearest foot already joined, starting at the nest.
    var open = new List<Vector3>(feetPts);
    if (feet0.HasValue) {
      open.Insert(0, feet0.Value);
    }
    var joined = new List<Vector3>();
    if (open.Count > 0) {
      joined.Add(open[0]);
      open.RemoveAt(0);
    }
    while (open.Count > 0 && mb.VertexCount < MaxGrowthVerts) {
      var best = float.MaxValue;
      var bestOpen = 0;
      var bestJoined = 0;
      for (var i = 0; i < open.Count; i++) {
        for (var j = 0; j < joined.Count; j++) {
          var d = (open[i] - joined[j]).sqrMagnitude;
          if (d < best) {
            best = d;
            bestOpen = i;
            bestJoined = j;
          }
        }
      }
      Link(mb, open[bestOpen], joined[bestJoined], R(0.035f, 0.05f), mask);
      joined.Add(open[bestOpen]);
      open.RemoveAt(bestOpen);
    }
    AddMesh("BacteriaGrowth", mb, transform);

    // Bindings: four bundles of strands from the ceiling down around the nest.
    var height = BacteriaConfig.Height.Value;
    // The tops sit at 1.15× the nest's height, but always 5 cm under the ceiling.
    var upper = Mathf.Min(floorY + height * 1.15f, ceilY - 0.05f);
    for (var b = 0; b < 4; b++) {
      var bundle = new MeshBuilder();
      for (var s = 0; s < 4; s++) {
        var side = b % 2 == 0 ? -1f : 1f;
        var low = spot + right * side * R(0.35f, 0.75f) + fwd * R(-0.15f, 0.2f);
        // Even bundles hang to the left and odd ones to the right. The first two tie on near the
        // top, the last two at 70–90 % of the height.
        low.y = b < 2 ? upper - R(0f, 0.25f) : floorY + R(height * 0.7f, height * 0.9f);
        var high = low + right * side * R(-0.4f, 0.6f) + fwd * R(-0.5f, 0.5f);
        high.y = ceilY - 0.01f;
        var path = new List<Vector3>();
        for (var k = 0; k <= 8; k++) {
          var u = k / 8f;
          path.Add(Vector3.Lerp(high, low, u) +
              new Vector3(Mathf.Sin(u * 9f + b + s) * 0.03f, 0f, Mathf.Cos(u * 7f + s) * 0.03f));
        }
        bundle.SweepTube(path, R(0.016f, 0.032f), 5, false, false);
      }
      var go = new GameObject("BacteriaBinding" + b);
      go.transform.SetParent(transform, false);
      // The binding's pivot sits at half the nest's height. Its mesh is converted into this local
      // space, so Fall drops and flattens each bundle around that point.
      go.transform.position = spot + Vector3.up * (height * 0.5f);
      AddMesh("BacteriaBindingMesh", bundle, go.transform);
      binding.Add(go);
    }
  }

  /// <summary>A slack strand between two points: it sags to one side, weaves to the other
  /// and kinks once, so a drape reads as cord rather than a straight tube. Its end frays
  /// into a few short strands across the surface it lands on.</summary>
  private List<Vector3> Strand(Vector3 a, Vector3 b, int mask, float sag = -1f) {
    if (sag < 0f) {
      sag = R(0.05f, 0.35f);
    }
    var side = new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)).normalized;
    var weave = Vector3.Cross(Vector3.up, side) * (rng.NextDouble() < 0.5 ? -1f : 1f);
    var weaveAmount = sag * R(0.4f, 0.9f);
    var twist = R(0.3f, 0.7f);
    var swerve = R(0.06f, 0.18f);
    var kink = new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)).normalized;
    var af = R(3f, 7f);
    var at = R(5f, 11f);
    var phase = R(0f, 6.28f);
    var path = new List<Vector3>();
    for (var i = 0; i <= 16; i++) {
      var t = i / 16f;
      // The sag and weave terms vanish at both ends. The 0.06 m wobble does not, so the ends can
      // shift by a few centimetres.
      path.Add(Vector3.Lerp(a, b, t) + side * (Mathf.Sin(t * Mathf.PI) * sag)
          + weave * (Mathf.Sin(t * Mathf.PI * 2f) * weaveAmount)
          + kink * (swerve * Mathf.Exp(-Mathf.Pow((t - twist) / 0.12f, 2f)))
          + new Vector3(Mathf.Sin(t * af + phase), 0f, Mathf.Cos(t * at + phase)) * 0.06f);
    }
    var fx = new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)).normalized;
    var foot = b;
    for (var k = 0; k < 4; k++) {
      var n = foot + fx * R(0.2f, 0.35f);
      // The fray stops at the first strand that would run into geometry. The test runs 5 cm above
      // the floor.
      if (Physics.Linecast(foot + Vector3.up * 0.05f, n + Vector3.up * 0.05f,
          mask, QueryTriggerInteraction.Ignore)) {
        break;
      }
      path.Add(n);
      foot = n;
      fx = Quaternion.AngleAxis(R(-35f, 35f), Vector3.up) * fx;
    }
    return path;
  }

  /// <summary>A vine that walks over the surfaces from <paramref name="from"/> toward
  /// <paramref name="to"/>, trying a few headings at each step, and ends in a root at the
  /// target if it gets there.</summary>
  private void Link(MeshBuilder mb, Vector3 from, Vector3 to, float r, int mask) {
    var p0 = from;
    var n = Vector3.up;
    var path = new List<Vector3> { p0 - n * r * 0.9f, p0 + n * r * 0.5f };
    var steps = 0;
    // Capped at 120 steps. Arrival means within 0.25 m horizontally.
    while (steps < 120 && new Vector2(to.x - p0.x, to.z - p0.z).magnitude > 0.25f) {
      var f = Vector3.ProjectOnPlane(to - p0, n).normalized;
      var moved = false;
      // The first try heads roughly at the target, then wider swings follow. A step is taken only
      // if it is unobstructed and lands on a surface below.
      foreach (var angle in new[] { R(-25f, 25f), 45f, -45f, 80f, -80f }) {
        var e = Quaternion.AngleAxis(angle, n) * f;
        var l = p0 + e * R(0.18f, 0.28f);
        if (!Physics.Linecast(p0 + n * 0.08f, l + n * 0.08f, mask, QI) &&
            Physics.Raycast(l + n * 0.3f, -n, out var h, 0.6f, mask, QI)) {
          p0 = h.point;
          n = h.normal;
          moved = true;
          break;
        }
      }
      if (!moved) {
        break;
      }
      path.Add(p0 + n * r * 0.7f);
      network.Add(new NetPoint { p = p0, n = n, dir = (to - p0).normalized, r = r });
      steps++;
    }
    // The path opens with two points, so fewer than three means no step was taken.
    if (path.Count < 3) {
      return;
    }
    var arrived = new Vector2(to.x - p0.x, to.z - p0.z).magnitude <= 0.25f;
    if (arrived) {
      var flat = to - p0;
      flat.y = 0f;
      flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
      path.Add(to + Vector3.up * r * 0.5f);
      path.Add(to + flat * 0.2f - Vector3.up * r * 0.9f);
    }
    // An arrived link stays thick at the end so it roots into the target. A link that stalled
    // tapers almost to nothing.
    Tapered(mb, path, r, arrived ? r * 0.75f : r * 0.1f, true);
    Twigs(mb, path, r * 0.4f, 1, Vector3.up);
  }

  /// <summary>One hanging trunk from the ceiling to the floor: a lumpy strand, thickest at
  /// both ends, with a few side drapes to nearby surfaces and roots crawling out from its
  /// top and its foot.</summary>
  private void Trunk(MeshBuilder mb, Vector3 top, Vector3 bottom, float r, int mask) {
    var path = Strand(top - Vector3.up * 0.01f, bottom + Vector3.up * 0.01f, mask, R(0.1f, 0.45f));
    var smooth = Rounded(path, 2);
    Func<float, float> lump = Lumps(smooth);
    // Full radius at both ends and 0.6 r in the middle. Example: r = 0.06 gives 0.06 m at the
    // ceiling and floor and 0.036 m halfway.
    Func<float, float> tr = u => r * (0.6f + 0.4f * (2f * u - 1f) * (2f * u - 1f));
    mb.SweepTube(smooth, u => tr(u) * lump(u), Sides(r), false, false);
    Fibres(mb, smooth, tr);
    Twigs(mb, path, r * 0.45f, 1);
    var drapes = rng.Next(3);
    for (var i = 0; i < drapes; i++) {
      // The index is clamped to 1..Count−2, so a drape never leaves from an end point.
      var from = path[Mathf.Clamp((int)(path.Count * R(0.25f, 0.75f)), 1, path.Count - 2)];
      var off = new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)).normalized * R(1.5f, 3f);
      var probe = new Vector3(from.x + off.x, floorY + 1.2f, from.z + off.z);
      if (Physics.CheckSphere(probe, 0.1f, mask, QI)) {
        continue;
      }
      var up = rng.NextDouble() < 0.4;
      if (Physics.Raycast(probe, up ? Vector3.up : Vector3.down, out var hit, 7f, mask, QI) &&
          !Physics.Linecast(from, hit.point + hit.normal * 0.05f, mask, QI)) {
        var drape = Strand(from, hit.point + hit.normal * 0.01f, mask, R(0.05f, 0.25f));
        Tapered(mb, drape, r * 0.55f, r * 0.12f, true);
        Twigs(mb, drape, r * 0.3f, 1);
        Crawl(mb, hit.point, hit.normal, new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)).normalized,
            R(1.2f, 2.5f), r * 0.35f, 1, mask, 0, 18f);
      }
    }
    foreach (var (at, n) in new[] { (top, Vector3.down), (bottom, Vector3.up) }) {
      var count = 2 + rng.Next(3);
      var heading = R(0f, 360f);
      for (var k = 0; k < count; k++) {
        heading += 360f / count + R(-45f, 45f);
        Crawl(mb, at, n, Quaternion.Euler(0f, heading, 0f) * Vector3.forward, R(1.2f, 5f),
            r * R(0.4f, 0.65f), 1, mask, 1, 18f);
      }
    }
  }

  /// <summary>A root crawling over the surfaces from a point: it wanders, follows the
  /// surface it is on, climbs onto what it runs into (up to <paramref name="climbs"/>
  /// times), tapers to 35 % and may split <paramref name="depth"/> times. Every point it
  /// passes joins the network the trunks and grime grow from.</summary>
  private void Crawl(MeshBuilder mb, Vector3 at, Vector3 n, Vector3 dir, float length,
      float r, int depth, int mask, int climbs = 0, float wander = 18f) {
    // The budget is only checked on entry and in the callers' loops. A walk already under way runs
    // to its end, so the mesh can pass MaxGrowthVerts.
    if (mb.VertexCount > MaxGrowthVerts) {
      return;
    }
    dir = Vector3.ProjectOnPlane(dir, n).normalized;
    if (dir.sqrMagnitude < 0.01f) {
      return;
    }
    // The first point starts below the surface, so the start looks rooted.
    var path = new List<Vector3> { at - n * r * 0.9f, at + n * r * 0.7f };
    var grown = 0f;
    var lastSplit = 0f;
    while (grown < length) {
      var step = R(0.18f, 0.3f);
      dir = (Quaternion.AngleAxis(R(-wander, wander), n) * dir).normalized;
      var next = at + dir * step;
      // Growth stays within 0.1 m of the floor and ceiling heights.
      if (next.y < floorY - 0.1f || next.y > ceilY + 0.1f) {
        break;
      }
      if (Physics.Linecast(at + n * 0.05f, next + n * 0.05f, out var hit, mask, QI)) {
        // A climb only happens onto a surface turned more than 60° from the current one. Otherwise
        // the walk ends.
        if (climbs <= 0 || Vector3.Dot(hit.normal, n) > 0.5f) {
          break;
        }
        climbs--;
        var oldN = n;
        at = hit.point;
        n = hit.normal;
        // The old normal, laid onto the new surface, is the way "away" from the surface just left.
        // Coming off a floor into a wall, that points up the wall.
        dir = Vector3.ProjectOnPlane(oldN, n).normalized;
        if (dir.sqrMagnitude < 0.01f) {
          break;
        }
        dir = (dir + Vector3.Cross(n, dir) * R(-0.45f, 0.45f)).normalized;
        // A climb adds almost nothing to the length, so climbing does not shorten the vine.
        grown += 0.01f;
        path.Add(at + n * r * 0.7f);
      } else {
        if (!Physics.Raycast(next + n * 0.3f, -n, out var ground, 0.6f, mask, QI)) {
          break;
        }
        at = ground.point;
        n = ground.normal;
        dir = Vector3.ProjectOnPlane(dir, n).normalized;
        grown += step;
        // The radius tapers linearly to 35 % at full length.
        var taper = Mathf.Lerp(1f, 0.35f, grown / length);
        path.Add(at + n * r * taper * 0.7f);
        network.Add(new NetPoint { p = at, n = n, dir = dir, r = r * taper });
        // A split needs 0.6 m grown and 0.8 m since the last split, and then has a 12 % chance per
        // step. The branch gets 45–80 % of the remaining length and 70 % of the local radius.
        if (depth > 0 && grown > 0.6f && grown - lastSplit > 0.8f && rng.NextDouble() < 0.12) {
          lastSplit = grown;
          Crawl(mb, at, n, Quaternion.AngleAxis((rng.NextDouble() < 0.5 ? -1f : 1f) * R(30f, 55f), n) * dir,
              (length - grown) * R(0.45f, 0.8f), r * taper * 0.7f, depth - 1, mask, climbs, wander);
        }
      }
    }
    if (path.Count < 3) {
      return;
    }
    Tapered(mb, path, r, r * 0.1f, true);
    Twigs(mb, path, r * 0.4f, 1, n);
  }

  /// <summary>Short bent twigs off a path; with a surface normal given they lean away from
  /// that surface.</summary>
  private void Twigs(MeshBuilder mb, List<Vector3> path, float r, int count, Vector3 surface = default) {
    for (var i = 0; i < count; i++) {
      // Each twig has a 70 % chance.
      if (path.Count < 3 || rng.NextDouble() < 0.3) {
        continue;
      }
      // k runs from 1 to Count−2, so both neighbours exist.
      var k = 1 + rng.Next(path.Count - 2);
      var along = (path[k + 1] - path[k - 1]).normalized;
      var side = Vector3.Cross(along, new Vector3(R(-1f, 1f), R(-1f, 1f), R(-1f, 1f))).normalized;
      if (surface != Vector3.zero) {
        side = (side + surface * 1.2f).normalized;
      }
      var len = R(0.15f, 0.45f);
      var bend = Quaternion.AngleAxis(R(-40f, 40f), along) * side;
      var twig = new List<Vector3> {
        path[k] - side * r, path[k] + side * len * 0.5f, path[k] + (side + bend) * len * 0.5f
      };
      // Twig radii never drop below 4 mm at the base and 3 mm at the tip.
      mb.SweepTube(Rounded(twig, 2), Mathf.Max(0.004f, r), Mathf.Max(0.003f, r * 0.4f), 5, false, true);
    }
  }

  /// <summary>A lumpy tube tapering from r0 to r1, with fibres wound around it.</summary>
  private void Tapered(MeshBuilder mb, List<Vector3> path, float r0, float r1, bool capEnd = true) {
    if (path.Count < 2) {
      return;
    }
    // Radii never go below 4 mm.
    r0 = Mathf.Max(0.004f, r0);
    r1 = Mathf.Max(0.004f, r1);
    // Tubes thicker than 3 cm get two smoothing passes.
    var smooth = Rounded(path, r0 > 0.03f ? 2 : 1);
    var lump = Lumps(smooth);
    mb.SweepTube(smooth, u => Mathf.Lerp(r0, r1, u) * lump(u), Sides(r0), false, capEnd);
    Fibres(mb, smooth, u => Mathf.Lerp(r0, r1, u));
  }

  /// <summary>A radius multiplier of three sines whose frequencies scale with the path's
  /// length, so lumps keep their size on long and short vines alike.</summary>
  private Func<float, float> Lumps(List<Vector3> p) {
    var length = 0f;
    for (var i = 1; i < p.Count; i++) {
      length += Vector3.Distance(p[i - 1], p[i]);
    }
    var f1 = length * R(2f, 3.5f);
    var f2 = length * R(5f, 8f);
    var f3 = length * R(11f, 16f);
    var a1 = R(0f, 6.28f);
    var a2 = R(0f, 6.28f);
    var a3 = R(0f, 6.28f);
    var s1 = R(0.12f, 0.22f);
    var s2 = R(0.06f, 0.12f);
    var s3 = R(0.03f, 0.06f);
    // The phase runs over u·f·2π, so cycles equal f. A 2 m vine gets 4–7 big lumps. The three
    // amplitudes add to at most 0.4, so the radius stays within 0.6–1.4×.
    return u => 1f + s1 * Mathf.Sin(u * f1 * 6.28f + a1)
        + s2 * Mathf.Sin(u * f2 * 6.28f + a2)
        + s3 * Mathf.Sin(u * f3 * 6.28f + a3);
  }

  /// <summary>One to three thin helical fibres wound over a band of a thick tube.</summary>
  private void Fibres(MeshBuilder mb, List<Vector3> p, Func<float, float> radiusAt) {
    // Fibres only wind round tubes at least 3 cm thick at their start.
    if (p.Count < 4 || radiusAt(0f) < 0.03f || mb.VertexCount > MaxGrowthVerts) {
      return;
    }
    // Cumulative arc length up to each point.
    var total = 0f;
    var s = new float[p.Count];
    for (var i = 1; i < p.Count; i++) {
      total += Vector3.Distance(p[i - 1], p[i]);
      s[i] = total;
    }
    var count = 1 + rng.Next(3);
    for (var j = 0; j < count; j++) {
      var t0 = R(0f, 0.4f);
      var t1 = Mathf.Min(1f, t0 + R(0.35f, 0.7f));
      // 0.6–1.6 turns per metre of tube.
      var turns = R(0.6f, 1.6f) * total;
      var phase = R(0f, 6.28f);
      var sense = rng.NextDouble() < 0.5 ? -1f : 1f;
      var strand = new List<Vector3>();
      // The start frame is perpendicular to the first segment. It is projected forward point by
      // point, so the helix does not jump where the path bends.
      var normal = Vector3.Cross(p[1] - p[0], Vector3.up);
      if (normal.sqrMagnitude < 1e-6f) {
        normal = Vector3.Cross(p[1] - p[0], Vector3.right);
      }
      for (var i = 0; i < p.Count; i++) {
        var tangent = (p[Mathf.Min(i + 1, p.Count - 1)] - p[Mathf.Max(i - 1, 0)]).normalized;
        normal = Vector3.ProjectOnPlane(normal, tangent).normalized;
        var u = total > 0f ? s[i] / total : 0f;
        if (u < t0 || u > t1) {
          continue;
        }
        var off = Quaternion.AngleAxis((phase + sense * u * turns * 6.28f) * Mathf.Rad2Deg, tangent) * normal;
        strand.Add(p[i] + off * radiusAt(u) * 0.95f);
      }
      if (strand.Count >= 3) {
        var sr = radiusAt(t0) * R(0.18f, 0.3f);
        mb.SweepTube(strand, v => sr * (0.4f + 0.6f * Mathf.Sin(Mathf.PI * v)), 4, false, false);
      }
    }
  }

  // ----------------------------------------------------------------- geometry

  private static int Sides(float r) => r > 0.05f ? 8 : r > 0.025f ? 6 : 5;

  /// <summary>Corner cutting: each pass replaces every segment by its quarter points.</summary>
  private static List<Vector3> Rounded(List<Vector3> path, int passes) {
    // Corner cutting keeps both end points. Example: 3 points become 6 after one pass and 12 after
    // two.
    var result = path;
    for (var pass = 0; pass < passes && result.Count > 2; pass++) {
      var next = new List<Vector3>(result.Count * 2) { result[0] };
      for (var i = 0; i + 1 < result.Count; i++) {
        next.Add(Vector3.Lerp(result[i], result[i + 1], 0.25f));
        next.Add(Vector3.Lerp(result[i], result[i + 1], 0.75f));
      }
      next.Add(result[result.Count - 1]);
      result = next;
    }
    return result;
  }

  /// <summary>Creates a GameObject under <paramref name="parent"/> from a world-space
  /// <see cref="MeshBuilder"/>. It uses the enemy's body material if there is one, else the
  /// shared vine material, and casts no shadows.</summary>
  private void AddMesh(string name, MeshBuilder mb, Transform parent) {
    if (mb.IsEmpty) {
      return;
    }
    var mesh = mb.ToMesh(name);
    var v = mesh.vertices;
    var nn = mesh.normals;
    for (var i = 0; i < v.Length; i++) {
      // MeshBuilder output is in world space. Vertices and normals are moved into the parent's
      // local space, so the mesh lands where it grew, under whichever parent it is given.
      v[i] = parent.InverseTransformPoint(v[i]);
    }
    for (var i = 0; i < nn.Length; i++) {
      nn[i] = parent.InverseTransformDirection(nn[i]);
    }
    mesh.vertices = v;
    mesh.normals = nn;
    mesh.RecalculateBounds();
    var go = new GameObject(name);
    go.transform.SetParent(parent, false);
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    Renderer mr = go.AddComponent<MeshRenderer>();
    // The enemy's body material is preferred, so the vines match the creature.
    mr.sharedMaterial = BacteriaRegistry.BodyMaterial != null ? BacteriaRegistry.BodyMaterial : VineMaterial();
    mr.shadowCastingMode = ShadowCastingMode.Off;
  }

  private static Material VineMaterial() {
    if (vineMat != null) {
      return vineMat;
    }
    var template = VanillaBridge.LitTemplate;
    var bark = template != null ? new Material(template) : new Material(Shader.Find("HDRP/Lit"));
    bark.name = "BR_BacteriaVine";
    if (bark.HasProperty("_BaseColorMap")) {
      bark.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
    }
    if (bark.HasProperty("_BaseColor")) {
      bark.SetColor("_BaseColor", new Color(0.025f, 0.022f, 0.02f));
    }
    if (bark.HasProperty("_Smoothness")) {
      bark.SetFloat("_Smoothness", 0.55f);
    }
    if (bark.HasProperty("_Metallic")) {
      bark.SetFloat("_Metallic", 0.1f);
    }
    if (bark.HasProperty("_EmissiveColor")) {
      bark.SetColor("_EmissiveColor", Color.black);
    }
    return vineMat = Plugin.Keep(bark);
  }

  // ----- grime -----

  /// <summary>Grime on the room itself: stains laid along the growth (wall points first),
  /// creeping trails spreading from it, and a ring of stains around the nest's feet and
  /// on the ceiling above it.</summary>
  private void BuildDecals(Vector3 spot, int mask) {
    if (VanillaBridge.DecalTemplate == null) {
      Plugin.Log.LogWarning("[Bacteria] no decal material: the nest has no grime.");
      return;
    }
    var budget = MaxStains;
    var laid = new List<Vector3>();

    bool Free(Vector3 p) {
      foreach (var d in laid) {
        // This is a squared distance: stains are kept about 1.01 m apart. StainStep (1.3 m) is
        // larger, so a trail's own stains always pass this test.
        if ((d - p).sqrMagnitude < 1.0139999f) {
          return false;
        }
      }
      return true;
    }

    void Lay(Vector3 p, Vector3 n, Vector3 dir, float width, float fade) {
      if (budget <= 0 || !Free(p)) {
        return;
      }
      laid.Add(p);
      budget--;
      // The projector looks into the surface, with its long side along the growth direction.
      Decal(p + n * 0.25f, Quaternion.LookRotation(-n, Vector3.ProjectOnPlane(dir, n).normalized),
          new Vector2(width, StainLen), 0.6f, Trail(), fade);
    }

    void LayAlong(Vector3 p, Vector3 n, Vector3 d, float u) {
      // Along a trail, the width narrows from 0.45 to 0.3 m and the fade goes from 0.85 to 0.45.
      Lay(p, n, d, Mathf.Lerp(0.45f, 0.3f, u), Mathf.Lerp(0.85f, 0.45f, u));
    }

    // OrderBy is stable. Wall points come first, and within each group the growth order is kept.
    foreach (var pt in network.OrderBy(q => Mathf.Abs(q.n.y) < 0.4f ? 0 : 1)) {
      // Stops with 56 stains left over for the creeping trails below.
      if (budget <= 56) {
        break;
      }
      if (pt.dir.sqrMagnitude < 0.01f) {
        continue;
      }
      Lay(pt.p, pt.n, pt.dir, Mathf.Clamp(pt.r * 9f, 0.35f, 0.65f), R(0.75f, 1f));
    }
    var movers = network.Where(q => q.dir.sqrMagnitude > 0.01f).ToList();
    for (var i = 0; i < 40 && budget > 0 && movers.Count > 0; i++) {
      var from = movers[rng.Next(movers.Count)];
      var dir = Quaternion.AngleAxis(R(-70f, 70f), from.n) * from.dir;
      StainCreep(from.p, from.n, dir, R(2.5f, 6f), 1, mask, LayAlong);
    }
    // These rings bypass both the budget and the spacing test. That is 7 stains each at 0.75 m
    // round the feet and on the ceiling.
    foreach (var (at, n) in new[] { (feet0 ?? spot, Vector3.up), (new Vector3(spot.x, ceilY, spot.z), Vector3.down) }) {
      const int count = 7;
      var heading = R(0f, 360f);
      for (var i = 0; i < count; i++) {
        var d = Quaternion.AngleAxis(heading + i * 360f / count + R(-15f, 15f), n) * Vector3.forward;
        Decal(at + d * 0.75f + n * 0.25f, Quaternion.LookRotation(-n, d), new Vector2(0.6f, StainLen), 0.7f, Trail(), 1f);
      }
    }
  }

  /// <summary>A stain trail creeping over the surfaces like a root does, laying a stain
  /// every <see cref="StainStep"/> metres and occasionally splitting.</summary>
  private void StainCreep(Vector3 at, Vector3 n, Vector3 dir, float length, int depth, int mask,
      Action<Vector3, Vector3, Vector3, float> lay) {
    dir = Vector3.ProjectOnPlane(dir, n).normalized;
    if (dir.sqrMagnitude < 0.01f) {
      return;
    }
    var crept = 0f;
    // Starting at StainStep lays the first stain on the first step that lands on a surface.
    var sinceStain = StainStep;
    var sinceSplit = 0f;
    var climbs = 2;
    while (crept < length) {
      const float step = 0.3f;
      dir = (Quaternion.AngleAxis(R(-12f, 12f), n) * dir).normalized;
      var next = at + dir * step;
      if (next.y < floorY - 0.1f || next.y > ceilY + 0.1f) {
        break;
      }
      if (Physics.Linecast(at + n * 0.05f, next + n * 0.05f, out var hit, mask, QI)) {
        // The post-decrement spends a climb even on the step that breaks. Each trail gets two
        // climbs.
        if (climbs-- <= 0 || Vector3.Dot(hit.normal, n) > 0.5f) {
          break;
        }
        var oldN = n;
        at = hit.point;
        n = hit.normal;
        dir = Vector3.ProjectOnPlane(-oldN, n).normalized;
        if (dir.sqrMagnitude < 0.01f) {
          return;
        }
      } else {
        if (!Physics.Raycast(next + n * 0.3f, -n, out var ground, 0.6f, mask, QI)) {
          break;
        }
        at = ground.point;
        n = ground.normal;
        dir = Vector3.ProjectOnPlane(dir, n).normalized;
        crept += step;
        sinceStain += step;
        sinceSplit += step;
        if (sinceStain >= StainStep) {
          sinceStain = 0f;
          lay(at, n, dir, crept / length);
        }
        if (depth > 0 && sinceSplit > 1.5f && rng.NextDouble() < 0.06) {
          sinceSplit = 0f;
          StainCreep(at, n, Quaternion.AngleAxis((rng.NextDouble() < 0.5 ? -1f : 1f) * R(25f, 45f), n) * dir,
              (length - crept) * R(0.5f, 0.9f), depth - 1, mask, lay);
        }
      }
    }
  }

  private Texture2D Vein() => Veins()[rng.Next(Veins().Length)];

  private Texture2D Grime() {
    int[] kinds = { 3, 0, 5, 2 };
    return GrimeTextures.Get(kinds[rng.Next(kinds.Length)] + (rng.NextDouble() < 0.5 ? 0 : 6));
  }

  private void Decal(Vector3 pos, Quaternion rot, Vector2 size, float depth, Texture2D tex, float fade) {
    var go = new GameObject("BacteriaGrime");
    go.transform.SetParent(transform, false);
    go.transform.SetPositionAndRotation(pos, rot);
    var projector = go.AddComponent<DecalProjector>();
    projector.material = DecalMaterial(tex);
    projector.size = new Vector3(size.x, size.y, depth);
    // With the pivot at zero the projection box is centred on the decal's position. Placed 0.25 m
    // off the surface with depth 0.6, it reaches 0.05 m into the surface; the ring stains, with
    // depth 0.7, reach 0.1 m in.
    projector.pivot = Vector3.zero;
    projector.fadeFactor = fade;
    projector.drawDistance = 40f;
    // Surfaces beyond 50–75° to the projection fade out, so a floor stain does not smear up a
    // wall.
    projector.startAngleFade = 50f;
    projector.endAngleFade = 75f;
  }

  /// <summary>One decal material per texture, made from the game's decal template: flat,
  /// matte and not emissive.</summary>
  internal static Material DecalMaterial(Texture2D tex) {
    // The Unity null check also catches a cached material that was destroyed. It is then rebuilt.
    if (decalMats.TryGetValue(tex, out var mat) && mat != null) {
      return mat;
    }
    mat = new Material(VanillaBridge.DecalTemplate) { name = "BR_BacteriaDecal_" + tex.name };
    mat.SetTexture("_BaseColorMap", tex);
    if (mat.HasProperty("_BaseColor")) {
      mat.SetColor("_BaseColor", Color.white);
    }
    if (mat.HasProperty("_NormalMap")) {
      mat.SetTexture("_NormalMap", null);
    }
    if (mat.HasProperty("_MaskMap")) {
      mat.SetTexture("_MaskMap", null);
    }
    foreach (var prop in new[] { "_Metallic", "_MetallicRemapMin", "_MetallicRemapMax", "_EmissiveExposureWeight" }) {
      if (mat.HasProperty(prop)) {
        mat.SetFloat(prop, 0f);
      }
    }
    foreach (var prop in new[] { "_Smoothness", "_SmoothnessRemapMin", "_SmoothnessRemapMax" }) {
      if (mat.HasProperty(prop)) {
        mat.SetFloat(prop, 0.35f);
      }
    }
    if (mat.HasProperty("_EmissiveColor")) {
      mat.SetColor("_EmissiveColor", Color.black);
    }
    return decalMats[tex] = Plugin.Keep(mat);
  }

  /// <summary>
  /// Built once, then shared by every nest.
  /// </summary>
  internal static Texture2D[] Veins() => veins ??= MakeVeins(false);

  internal static Texture2D[] Trails() => trails ??= MakeTrails();

  private Texture2D Trail() => Trails()[rng.Next(Trails().Length)];

  /// <summary>Four 96x384 trail textures: a dark meandering spine with a few thinner
  /// branches that fade toward the texture's sides.</summary>
  private static Texture2D[] MakeTrails() {
    var result = new Texture2D[4];
    for (var k = 0; k < result.Length; k++) {
      // Fixed seeds make the trail textures the same in every run.
      var rng = new System.Random(9700 + k * 53);
      var alpha = new float[96 * 384];

      float Next() => (float)rng.NextDouble();

      // Paints one round stamp; max over overlaps, so crossing lines stay one line.
      void Stamp(float x, float y, float r, float a) {
        var x0 = Mathf.Max(0, (int)(x - r - 1f));
        var x1 = Mathf.Min(95, (int)(x + r + 1f));
        var y0 = Mathf.Max(0, (int)(y - r - 1f));
        var y1 = Mathf.Min(383, (int)(y + r + 1f));
        for (var py = y0; py <= y1; py++) {
          for (var px = x0; px <= x1; px++) {
            var dist = Mathf.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
            // The stamp is full inside r−0.5 and zero past r+0.5, a one-pixel soft rim.
            var v = Mathf.Clamp01(r + 0.5f - dist) * a;
            var idx = py * 96 + px;
            if (v > alpha[idx]) {
              alpha[idx] = v;
            }
          }
        }
      }

      var spine = new List<Vector2>();
      var sx = 48f;
      var drift = 0f;
      for (var sy = 0f; sy < 384f; sy += 1.5f) {
        // The envelope is zero at the top and bottom, pinning the spine to column 48 at both ends.
        var envelope = Mathf.Sin(sy / 384f * Mathf.PI);
        drift = Mathf.Clamp(drift + (Next() - 0.5f) * 0.12f, -0.35f, 0.35f) * envelope;
        sx = Mathf.Lerp(48f, sx + Mathf.Sin(drift) * 1.5f, envelope);
        var width = 2.6f + 0.8f * Mathf.Sin(sy * 0.05f + k);
        Stamp(sx, sy, width, 1f);
        spine.Add(new Vector2(sx, sy));
      }
      var branches = 1 + rng.Next(3);
      for (var b = 0; b < branches; b++) {
        var from = spine[(int)(spine.Count * (0.15f + Next() * 0.6f))];
        var angle = (Next() < 0.5f ? -1f : 1f) * (0.25f + Next() * 0.25f);
        var bw = 1.8f;
        var bx = from.x;
        var by = from.y;
        // Width falls by 0.7 % per step. A branch ends at 0.5 px, after 260 steps, or at the edge.
        for (var s = 0; s < 260 && bw > 0.5f; bw *= 0.993f, s++) {
          angle = Mathf.Clamp(angle + (Next() - 0.5f) * 0.08f, -0.55f, 0.55f);
          bx += Mathf.Sin(angle) * 1.5f;
          by += Mathf.Cos(angle) * 1.5f;
          if (by >= 383f || bx < 1f || bx > 94f) {
            break;
          }
          // Branches fade to nothing at the sides and reach full strength 17.28 px in, 18 % of the
          // width.
          var edge = Mathf.Clamp01(Mathf.Min(bx, 96f - bx) / 17.28f);
          Stamp(bx, by, bw, edge);
        }
      }
      var tex = TextureFactory.NewTex(96, 384, "BR_bacteria_trail_" + k, false);
      tex.wrapMode = TextureWrapMode.Clamp;
      var pixels = new Color32[96 * 384];
      for (var i = 0; i < pixels.Length; i++) {
        var a = alpha[i];
        // Higher alpha gives a darker colour: 0.03 at full cover, 0.07 where empty.
        var shade = 0.03f + 0.04f * (1f - a);
        pixels[i] = new Color(shade, shade * 0.9f, shade * 0.75f, a * 0.9f);
      }
      tex.SetPixels32(pixels);
      // Mipmaps are rebuilt. The texture stays readable.
      tex.Apply(true, false);
      result[k] = Plugin.Keep(tex);
    }
    return result;
  }

  /// <summary>Three 256x256 vein textures: branching lines from the centre, or with
  /// <paramref name="trail"/> one wavering line top to bottom with side branches.</summary>
  private static Texture2D[] MakeVeins(bool trail) {
    var result = new Texture2D[3];
    for (var k = 0; k < result.Length; k++) {
      var rng = new System.Random((trail ? 9500 : 9100) + k * 77);
      var alpha = new float[256 * 256];

      void Stamp(float x, float y, float r, float a) {
        var x0 = Mathf.Max(0, (int)(x - r - 1f));
        var x1 = Mathf.Min(255, (int)(x + r + 1f));
        var y0 = Mathf.Max(0, (int)(y - r - 1f));
        var y1 = Mathf.Min(255, (int)(y + r + 1f));
        for (var py = y0; py <= y1; py++) {
          for (var px = x0; px <= x1; px++) {
            var dist = Mathf.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
            var v = Mathf.Clamp01(r + 0.5f - dist) * a;
            var idx = py * 256 + px;
            if (v > alpha[idx]) {
              alpha[idx] = v;
            }
          }
        }
      }

      // A wandering, thinning vein that fades near the edges and may fork.
      void Branch(float x, float y, float angle, float width, int depth) {
        var steps = 20 + rng.Next(30);
        for (var i = 0; i < steps && width > 0.35f; i++) {
          var edge = Mathf.Min(Mathf.Min(x, 256f - x), Mathf.Min(y, 256f - y)) / 128f;
          Stamp(x, y, width, Mathf.Clamp01(edge * 2.2f));
          angle += ((float)rng.NextDouble() - 0.5f) * 0.6f;
          x += Mathf.Cos(angle) * 2.2f;
          y += Mathf.Sin(angle) * 2.2f;
          width *= 0.985f;
          if (depth < 4 && rng.NextDouble() < 0.07) {
            Branch(x, y, angle + (rng.NextDouble() < 0.5 ? -1f : 1f) * (0.5f + (float)rng.NextDouble() * 0.7f),
                width * 0.7f, depth + 1);
          }
          if (x < 2f || y < 2f || x > 253f || y > 253f) {
            break;
          }
        }
      }

      void Dot(float x, float y, float r) => Stamp(x, y, r, 1f);

      if (trail) {
        var cx = 128f;
        var cy = 0f;
        var heading = Mathf.PI * 0.5f;
        var w = 4.5f;
        while (cy < 256f) {
          Dot(cx, cy, w);
          heading = Mathf.PI * 0.5f + Mathf.Clamp(heading - Mathf.PI * 0.5f + ((float)rng.NextDouble() - 0.5f) * 0.35f, -0.5f, 0.5f);
          cx += Mathf.Cos(heading) * 2f;
          cy += Mathf.Sin(heading) * 2f;
          cx = Mathf.Lerp(cx, 128f, 0.04f);
          if (rng.NextDouble() < 0.05) {
            Branch(cx, cy, heading + (rng.NextDouble() < 0.5 ? -1f : 1f) * (0.6f + (float)rng.NextDouble() * 0.6f),
                w * 0.65f, 1);
          }
        }
      } else {
        var count = 5 + rng.Next(4);
        for (var i = 0; i < count; i++) {
          Branch(128f + (float)rng.NextDouble() * 20f - 10f, 128f + (float)rng.NextDouble() * 20f - 10f,
              (float)(rng.NextDouble() * 6.283), 3.2f + (float)rng.NextDouble() * 1.5f, 0);
        }
      }
      var tex = TextureFactory.NewTex(256, 256, (trail ? "BR_bacteria_trail_" : "BR_bacteria_veins_") + k, false);
      tex.wrapMode = TextureWrapMode.Clamp;
      var pixels = new Color32[256 * 256];
      for (var i = 0; i < pixels.Length; i++) {
        var a = alpha[i];
        var shade = 0.03f + 0.04f * (1f - a);
        pixels[i] = new Color(shade, shade * 0.9f, shade * 0.75f, a * 0.95f);
      }
      tex.SetPixels32(pixels);
      tex.Apply(true, false);
      result[k] = Plugin.Keep(tex);
    }
    return result;
  }

  // ----- waking -----

  /// <summary>The nest wakes: its bindings snap one after another and fall.</summary>
  internal void BeginWake() => StartCoroutine(Snap());

  private IEnumerator Snap() {
    var total = Mathf.Max(0.5f, BacteriaConfig.WakeSeconds.Value);
    // Snaps fall at these fractions of the wake time, which is never less than 0.5 s. With 4 s
    // they come at 0.6, 1.6, 2.48 and 3.4 s. Bundles past the fourth share the last time.
    float[] at = { 0.15f, 0.4f, 0.62f, 0.85f };
    var start = Time.time;
    for (var i = 0; i < binding.Count; i++) {
      while (Time.time - start < at[Mathf.Min(i, at.Length - 1)] * total) {
        yield return null;
      }
      // A destroyed binding is passed over without a sound.
      if (binding[i] == null) {
        continue;
      }
      BacteriaSounds.Play(ai.Sfx, BacteriaSounds.Random(BacteriaSounds.SnapClips), 0.8f, UnityEngine.Random.Range(0.5f, 0.8f));
      StartCoroutine(Fall(binding[i].transform));
    }
  }

  private static IEnumerator Fall(Transform t) {
    var p0 = t.position;
    var s0 = t.localScale;
    // A 0.35 s fall with an accelerating drop of up to 0.8 m, flattening to 5 % height.
    for (var u = 0f; u < 1f; u += Time.deltaTime / 0.35f) {
      if (t == null) {
        yield break;
      }
      t.position = p0 + Vector3.down * (u * u * 0.8f);
      t.localScale = Vector3.Lerp(s0, new Vector3(s0.x * 1.1f, s0.y * 0.05f, s0.z * 1.1f), u);
      yield return null;
    }
    if (t != null) {
      Object.Destroy(t.gameObject);
    }
  }

  // ----- spawning -----

  /// <summary>Draws this level's nest as soon as the floor is generated.</summary>
  [HarmonyPatch(typeof(RoundManager), "GeneratedFloorPostProcessing")]
  private static class LoadSpawn {
    [HarmonyPostfix]
    private static void Postfix() {
      try {
        // Remembers whether this level's draw was made.
        spawnedThisLevel = SpawnNests();
      } catch (Exception e) {
        Plugin.Log.LogError($"[Bacteria] nest spawning failed: {e}");
      }
    }
  }

  /// <summary>On landing: draws the nest if the floor pass did not, otherwise makes the
  /// enemy type's spawn count cover every living nest.</summary>
  [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
  private static class LandingSpawn {
    [HarmonyPostfix]
    private static void Postfix() {
      try {
        // The floor pass made no draw, or threw. This is the second chance.
        if (!spawnedThisLevel) {
          SpawnNests();
          return;
        }
        // The flag is cleared so the next level starts undrawn.
        spawnedThisLevel = false;
        if (BacteriaRegistry.Type == null) {
          return;
        }
        var alive = 0;
        foreach (var a in BacteriaAI.All) {
          if (a != null && !a.isEnemyDead) {
            alive++;
          }
        }
        // Max only ever raises the count: it is lifted to cover every living nest and is never
        // lowered.
        BacteriaRegistry.Type.numberSpawned = Mathf.Max(BacteriaRegistry.Type.numberSpawned, alive);
      } catch (Exception e) {
        Plugin.Log.LogError($"[Bacteria] nest spawning failed: {e}");
      }
    }
  }
}
