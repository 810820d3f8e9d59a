using System;
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using DunGen.Graph;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Where two rooms end up with spare doorways at the same spot, facing each other, those
/// two doorways become ONE doorway. The blockers on each are hidden, the connector scene
/// objects are shown, and a connector prefab picked from the doorways' weights is placed
/// where the doorway is.
/// </summary>
internal static class DoorwayJoins
{
    private const float Near = 0.15f;

    // Tiles whose name contains this have the doors on their used doorways removed (StripDoors).
    internal const string NarrowRampName = "NarrowRamp";

    internal static void Apply(Dungeon dungeon)
    {
        if (dungeon == null || Connected == null) return;
        try
        {
            // The map seed plus a fixed offset means the same seed gives the same connector picks.
            // When there is no round instance, seed 0 is used.
            var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 9133);

            // Spare doorways are copied into this list first because Join removes them from each
            // tile's UnusedDoorways, and changing that list while looping over it would throw.
            var spares = new List<Doorway>();
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (var dw in tile.UnusedDoorways)
                {
                    if (dw != null) spares.Add(dw);
                }
            }

            int joined = 0;
            var used = new HashSet<Doorway>();
            for (int i = 0; i < spares.Count; i++)
            {
                var a = spares[i];
                if (used.Contains(a)) continue;
                for (int j = i + 1; j < spares.Count; j++)
                {
                    var b = spares[j];
                    if (used.Contains(b) || b.Tile == a.Tile) continue;
                    // Squared distances are compared to avoid a square root. 0.15 squared is
                    // 0.0225.
                    if ((a.transform.position - b.transform.position).sqrMagnitude > Near * Near) continue;
                    // A dot product at or below -0.95 means the forward vectors are within about
                    // 18 degrees of exactly opposite, so the two doorways face each other.
                    if (Vector3.Dot(a.transform.forward, b.transform.forward) > -0.95f) continue; // not facing each other
                    Join(a, b, rng);
                    used.Add(a);
                    used.Add(b);
                    joined++;
                    // Each doorway takes only the first matching partner in list order. The used
                    // set keeps it from being joined a second time.
                    break;
                }
            }
            if (joined > 0) Plugin.Log.LogInfo($"[Doorways] joined {joined} pair(s) of meeting spare doorways between neighbouring rooms.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[Doorways] joining meeting doorways failed: {e}");
        }
    }

    /// <summary>Remove the door instance from every doorway on a narrow ramp (both sides of
    /// each joined pair), leaving a clear open archway.</summary>
    internal static void StripDoors(Dungeon dungeon)
    {
        if (dungeon == null || DoorInstance == null) return;
        int stripped = 0;
        foreach (var tile in dungeon.AllTiles)
        {
            if (tile == null || !tile.name.Contains(NarrowRampName)) continue;
            foreach (var dw in tile.UsedDoorways)
            {
                var door = dw != null ? dw.UsedDoorPrefabInstance : null;
                var other = dw != null ? dw.ConnectedDoorway : null;
                // The door instance may be stored only on the connected side. Both sides are
                // cleared so neither keeps a reference to the destroyed object.
                if (door == null && other != null) door = other.UsedDoorPrefabInstance;
                if (door == null) continue;
                // Destroy is deferred to the end of the frame, so the door is hidden right away.
                door.SetActive(false);
                UnityEngine.Object.Destroy(door);
                DoorInstance.SetValue(dw, null);
                if (other != null) DoorInstance.SetValue(other, null);
                stripped++;
            }
        }
        if (stripped > 0) Plugin.Log.LogInfo($"[Doorways] {stripped} door(s) taken off narrow ramps.");
    }

    /// <summary>Strip the given door from a doorway and the doorway it is connected to.
    /// Returns true if there was a door to strip.</summary>
    internal static bool StripDoor(Doorway d, Doorway other, GameObject door)
    {
        if (DoorInstance == null || door == null) return false;
        door.SetActive(false);
        UnityEngine.Object.Destroy(door);
        if (d != null) DoorInstance.SetValue(d, null);
        if (other != null) DoorInstance.SetValue(other, null);
        return true;
    }

    private static void Join(Doorway a, Doorway b, System.Random rng)
    {
        foreach (var d in new[] { a, b })
        {
            Connected.SetValue(d, d == a ? b : a);
            d.Tile.UnusedDoorways.Remove(d);
            if (!d.Tile.UsedDoorways.Contains(d)) d.Tile.UsedDoorways.Add(d);
            foreach (var o in d.BlockerSceneObjects) { if (o != null) o.SetActive(false); }
            foreach (var o in d.ConnectorSceneObjects) { if (o != null) o.SetActive(true); }
        }

        var prefab = Pick(a.ConnectorPrefabWeights, rng) ?? Pick(b.ConnectorPrefabWeights, rng);
        if (prefab == null) return;
        // One connector is placed at a's pose under a's tile, and both doorways share it.
        var connector = UnityEngine.Object.Instantiate(prefab, a.transform.position, a.transform.rotation, a.Tile.transform);
        connector.SetActive(true);
        DoorInstance?.SetValue(a, connector);
        DoorInstance?.SetValue(b, connector);
    }

    private static GameObject Pick(List<GameObjectWeight> weights, System.Random rng)
    {
        if (weights == null || weights.Count == 0) return null;
        float sum = 0f;
        foreach (var w in weights) { if (w != null && w.GameObject != null) sum += w.Weight; }
        if (sum <= 0f) return null;
        // For weights 1 and 3 the sum is 4. A roll of 2.5 becomes 1.5 and then -1.5, so the second
        // entry is chosen.
        float roll = (float)rng.NextDouble() * sum;
        foreach (var w in weights)
        {
            if (w == null || w.GameObject == null) continue;
            roll -= w.Weight;
            if (roll <= 0f) return w.GameObject;
        }
        return null;
    }

    private static readonly FieldInfo Connected = typeof(Doorway).GetField("connectedDoorway", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo DoorInstance = typeof(Doorway).GetField("doorPrefabInstance", BindingFlags.NonPublic | BindingFlags.Instance);
}
