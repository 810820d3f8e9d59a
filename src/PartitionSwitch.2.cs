using System;
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Decides which partition spots stand as half walls this round. It runs just before the
/// interior's NavMesh is baked and is seeded from the round's map seed, so every client picks
/// the same ones. A spot close to a doorway is slid along the wall until it is clear of
/// doorways and colliders, and is left off when there is nowhere clear to go.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.BakeDunGenNavMesh))]
internal static class PartitionSwitch
{
  /// <summary>
  /// Per room odds, drawn once per room that still has a spot after the doorway check.
  /// </summary>
  private const double RoomChance = 0.45; // a room with partition spots gets a half wall this often
  private const double SecondChance = 0.2; // ...and gets two instead of one this often
  /// <summary>
  /// The last dungeon handled, so a second bake of the same dungeon does not roll the half walls
  /// again.
  /// </summary>
  private static Dungeon? done;

  [HarmonyPrefix]
  private static void Prefix(RoundManager __instance)
  {
    try
    {
      DungeonGenerator? gen = __instance.dungeonGenerator != null ? __instance.dungeonGenerator.Generator : null;
      Dungeon? dungeon = gen != null ? gen.CurrentDungeon : null;
      DungeonFlow? flow = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
      // Only this interior gets half walls; the check compares the generator's current dungeon and
      // flow with this level's flow.
      if (!DungeonDiagnostics.IsOurDungeon(dungeon, gen != null ? gen.DungeonFlow : null, flow))
      {
        // Another interior is being baked: what this level recorded last time no longer applies.
        BridgeCorridors.Built.Clear();
        NeighbourOpenings.Links.Clear();

        return;
      }

      Apply(dungeon!);
    }
    catch (Exception e)
    {
      Plugin.Log.LogError("[Partitions] switch failed: " + e);
    }
  }

  /// <summary>
  /// World space box around every mesh under the spot, inactive ones included, since spots start
  /// switched off. False when it has no mesh.
  /// </summary>
  private static bool Footprint(GameObject spot, out Bounds b)
  {
    bool any = false;
    b = default;
    foreach (MeshFilter f in spot.GetComponentsInChildren<MeshFilter>(true))
    {
      if (f.sharedMesh == null)
      {
        continue;
      }

      Bounds lb = f.sharedMesh.bounds;
      Matrix4x4 m = f.transform.localToWorldMatrix;
      for (int i = 0; i < 8; i++)
      {
        // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 0 to 7 walks all eight corners
        // of the local box.
        Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        Vector3 w = m.MultiplyPoint3x4(corner);
        if (!any)
        {
          b = new Bounds(w, Vector3.zero);
          any = true;
        }
        else
        {
          b.Encapsulate(w);
        }
      }
    }

    return any;
  }

  /// <summary>
  /// Whether a doorway lies at the footprint's height (or up to a metre below it) and within
  /// 2.4 units of it across the floor.
  /// </summary>
  private static bool NearDoorway(Bounds b, List<Transform> doorways)
  {
    foreach (Transform t in doorways)
    {
      Vector3 p = t.position;
      if (p.y < b.min.y - 1f || p.y > b.max.y)
      {
        continue;
      }

      // The doorway's height is clamped into the box first, so only the distance across the floor
      // counts.
      Vector3 on = b.ClosestPoint(new Vector3(p.x, Mathf.Clamp(p.y, b.min.y, b.max.y), p.z));
      if (new Vector2(on.x - p.x, on.z - p.z).magnitude < 2.4f)
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Slides the spot along the wall of its nearest doorway, in 0.6 unit steps either way up to
  /// eight steps, to the first place that stays inside the tile's bounds, is near no doorway and
  /// whose footprint, shrunk a little, overlaps no collider outside the spot at its height.
  /// </summary>
  private static bool MoveClear(GameObject spot, Tile tile, Bounds fb, List<Transform> doorways)
  {
    Transform? doorway = null;
    float nearest = float.MaxValue;
    foreach (Transform t in doorways)
    {
      Vector3 on = fb.ClosestPoint(t.position);
      float dist = new Vector2(on.x - t.position.x, on.z - t.position.z).magnitude;
      // Only doorways at the footprint's height can be the nearest; one a floor away is ignored
      // however close.
      if (dist < nearest && t.position.y >= fb.min.y - 1f && t.position.y <= fb.max.y)
      {
        nearest = dist; doorway = t;
      }
    }
    if (doorway == null)
    {
      return false;
    }

    // The doorway's right axis, flattened, runs along its wall, so sliding along it keeps the spot
    // against the wall.
    Vector3 wallDir = Vector3.ProjectOnPlane(doorway.right, Vector3.up).normalized;
    Bounds box = tile.Bounds;
    int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.AllLayers;
    for (int step = 1; step <= 8; step++)
    {
      foreach (float sign in new[] { 1f, -1f })
      {
        // Tries +0.6, -0.6, +1.2, -1.2 and so on to 4.8 units, nearest place first.
        Vector3 shift = wallDir * (sign * 0.6f * step);
        Bounds trial = new Bounds(fb.center + shift, fb.size);
        if (trial.min.x < box.min.x + 0.05f || trial.max.x > box.max.x - 0.05f ||
            trial.min.z < box.min.z + 0.05f || trial.max.z > box.max.z - 0.05f ||
            NearDoorway(trial, doorways))
        {
          continue;
        }

        // Shrunk 0.15 on each side so walls the spot merely touches do not count; never below
        // 0.01.
        Vector3 half = Vector3.Max(trial.extents - new Vector3(0.15f, 0.15f, 0.15f), Vector3.one * 0.01f);
        bool blocked = false;
        foreach (Collider c in Physics.OverlapBox(trial.center, half, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
        {
          // The spot's own colliders never block it.
          if (c == null || c.transform.IsChildOf(spot.transform))
          {
            continue;
          }

          Bounds cb = c.bounds;
          // Colliders that only reach the bottom or top 0.3 units, such as the floor or ceiling,
          // are ignored.
          if (cb.max.y < trial.min.y + 0.3f || cb.min.y > trial.max.y - 0.3f)
          {
            continue;
          }

          blocked = true;
          break;
        }

        if (!blocked)
        {
          spot.transform.position += shift;
          return true;
        }
      }
    }

    return false;
  }

  internal static void Apply(Dungeon dungeon)
  {
    if (dungeon == null || dungeon == done)
    {
      return;
    }

    // Set before the work, so a failure part way is not retried on the same dungeon.
    done = dungeon;
    int chasms = 0;
    foreach (Tile t in dungeon.AllTiles)
    {
      if (t != null && t.name.Contains("_Chasm"))
      {
        chasms++;
        Plugin.Log.LogInfo("[Chasm] placed: " + t.name + " at " + t.transform.position.ToString("F0") + (t.Placement != null && !t.Placement.IsOnMainPath ? ", end of a branch" : "") + ".");
      }
    }

    if (chasms == 0)
    {
      Plugin.Log.LogInfo("[Chasm] none placed this round.");
    }

    // Seeded from the map seed so every client switches on the same spots; the order of tiles and
    // the number of draws must stay the same on all clients to keep that.
    System.Random rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 4421);
    int runs = 0;
    int spawns = 0;
    List<Transform> doorways = new List<Transform>();
    foreach (Tile t in dungeon.AllTiles)
    {
      if (t == null)
      {
        continue;
      }

      foreach (Doorway d in t.GetComponentsInChildren<Doorway>(true))
      {
        doorways.Add(d.transform);
      }
    }

    int kept = 0;
    int moved = 0;
    // Moved tiles must reach the physics scene before the overlap tests in MoveClear.
    Physics.SyncTransforms();
    List<GameObject> spots = new List<GameObject>();
    foreach (Tile t in dungeon.AllTiles)
    {
      if (t == null)
      {
        continue;
      }

      spots.Clear();
      foreach (Transform ch in t.transform)
      {
        if (ch.name.StartsWith("PartitionSpot"))
        {
          spots.Add(ch.gameObject);
        }
      }

      // Spots near a doorway are slid clear, or dropped from the draw when there is nowhere to go.
      spots.RemoveAll(s =>
      {
        if (Footprint(s, out Bounds fb) && NearDoorway(fb, doorways))
        {
          if (MoveClear(s, t, fb, doorways))
          {
            moved++;
            return false;
          }

          kept++;
          return true;
        }
        return false;
      });
      if (spots.Count == 0)
      {
        continue;
      }

      runs++;
      // A room that fails this draw uses no further numbers.
      if (rng.NextDouble() >= RoomChance)
      {
        continue;
      }

      int n = rng.NextDouble() < SecondChance ? 2 : 1;
      // Stops early when the room has only one spot left.
      for (int i = 0; i < n && spots.Count > 0; i++)
      {
        int pick = rng.Next(spots.Count);
        spots[pick].SetActive(true);
        spots.RemoveAt(pick);
        spawns++;
      }
    }

    if (runs > 0)
    {
      Plugin.Log.LogInfo($"[Partitions] {spawns} half wall(s) switched on across {runs} rooms with partition spots this round. {moved} spot(s) next to a doorway slid clear of it, {kept} left off (nowhere clear to go).");
    }

    // After the half walls stand and the spots next to a doorway have made way.
    DoorwayJoins.Apply(dungeon);
    HomeOfficeDoors.Apply(dungeon);
    DoorwayJoins.StripDoors(dungeon);
    NeighbourOpenings.Apply(dungeon);
    BridgeCorridors.Apply(dungeon);
  }
}
