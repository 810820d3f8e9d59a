using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0;

/// <summary>
/// Settles the film set's chairs after the dungeon is built.
///
/// Each chair gets a random heading, and a few are tipped over. A try counts
/// only if the chair's bounds are clear of the level's colliders. An upright
/// chair with a wall close along its forward axis mostly tries again. A chair
/// that does not settle within eight tries is left exactly as the room built
/// it.
///
/// Every chair draws from a seed made of the map seed and its own position.
/// That way every client settles every chair the same way.
/// </summary>
internal static class FilmChairs
{
    /// <summary>Chance that a chair is tipped over.</summary>
    private const double TipChance = 0.12;

    /// <summary>Chance that an upright chair with a wall close along its
    /// forward axis keeps that heading.</summary>
    private const double FaceWallKeep = 0.20;

    private const float WallLook = 1.3f;

    /// <summary>Gap left between a tipped chair and the floor.</summary>
    private const float FloorLift = 0.005f;

    internal static void Apply(Dungeon dungeon)
    {
        if (dungeon == null || StartOfRound.Instance == null)
            return;

        int seed = StartOfRound.Instance.randomMapSeed;

        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        int turned = 0, tipped = 0, left = 0;

        var chairs = new List<Transform>();
        foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(false))
            if (t.name == "FilmChair" || t.name == "FilmChairPair") chairs.Add(t);
        foreach (Transform tr in chairs)
        {
            Vector3 p = tr.position;
            // The seed comes from the map seed and the position rounded to 0.1 m, so x 3.14 gives
            // 31. Rounding lets tiny position differences between clients draw the same sequence.
            // seed * 53 may wrap, but it wraps the same way on every client.
            var rng = new Random(seed * 53 + MusicSpeaker.StableHash("filmchair" + Mathf.RoundToInt(p.x * 10f) + "," + Mathf.RoundToInt(p.z * 10f)));

            Collider[] cols = tr.GetComponentsInChildren<Collider>(true);
            Renderer[] rs = tr.GetComponentsInChildren<Renderer>(true);
            // A chair without renderers is skipped and left untouched.
            if (rs.Length == 0) continue;

            Quaternion original = tr.rotation;

            // Tipping is decided once per chair, so all eight tries keep the same choice.
            bool tip = rng.NextDouble() < TipChance;

            bool settled = false;
            // The chair's own colliders stay off during the tests so its box and ray never hit the
            // chair itself.
            foreach (Collider c in cols) c.enabled = false;
            for (int attempt = 0; attempt < 8 && !settled; attempt++)
            {
                float heading = (float) rng.NextDouble() * 360f;
                // Applied right to left: first the built rotation, then a -90 degree tip about
                // world X, then the yaw.
                tr.rotation = Quaternion.Euler(0f, heading, 0f)
                            * (tip ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity)
                            * original;

                // Reset on each try so lifts from earlier tries do not pile up.
                tr.position = p;
                Bounds b = Bounds(rs);
                if (tip)
                {
                    // Assumes the pivot is on the floor. Bounds reaching 0.3 m below it raise the
                    // chair by 0.305 m.
                    tr.position += Vector3.up * (p.y - b.min.y + FloorLift);
                    b = Bounds(rs);
                }

                // An upright chair with a wall close along its forward axis
                // keeps that heading only now and then.
                Vector3 backward = Quaternion.Euler(0f, heading, 0f) * (original * Vector3.forward);
                backward.y = 0f;
                bool wall = !tip && Physics.Raycast(p + Vector3.up * 0.5f,
                                                    backward.normalized, WallLook,
                                                    mask, QueryTriggerInteraction.Ignore);

                if (!tip && wall && rng.NextDouble() >= FaceWallKeep)
                    continue;

                // Shrunk by 4 cm per side, and the box is raised 6 cm, so resting on the floor or
                // touching a neighbour does not count as overlap.
                Vector3 half = b.extents - new Vector3(0.04f, 0.04f, 0.04f);
                if (half.x <= 0f || half.y <= 0f || half.z <= 0f) continue;

                if (!Physics.CheckBox(b.center + Vector3.up * 0.06f, half,
                                      Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                    settled = true;
            }

            if (!settled)
            {
                tr.rotation = original;
                tr.position = p;
                left++;
            }
            else if (tip) tipped++;
            else turned++;

            foreach (Collider c in cols) c.enabled = true;
        }

        // Lets later physics queries see the moved chairs without waiting for the next simulation
        // step.
        Physics.SyncTransforms();

        if (chairs.Count > 0)
            Plugin.Log.LogInfo($"[FilmChairs] {chairs.Count} film chair(s): {turned} turned, " +
                               $"{tipped} tipped over, {left} left as built.");
    }

    private static Bounds Bounds(Renderer[] rs)
    {
        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
        return b;
    }
}
