/*
 * Turns CRT prop groups on and off by the round's map seed so few of them show and none stand
 * close together. Both methods find a group as a direct child of a tile named "CrtTvGroup" and
 * measure it at its first renderer's bounds centre, else at its transform. Switch ranks every
 * group by a seeded value tied to its position, so the result doesn't depend on tile enumeration
 * order. Apply keeps the first active group met in tile order and drops later ones too close to
 * it.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // CRTs are the map's standout prop, and two of them side by side read as a duplicate.
    //  - Switch: every CRT group in the dungeon is turned off, then 0–3 (by the seed) are
    //    turned back on in a seeded order, at least 40 m apart, preferring different tiles.
    //  - Apply: of the CRT groups still active, any within 40 m of an earlier one is turned off.
    internal static class CrtSpacing
    {
        private const float MinSpacing = 40f;

        public static void Switch(Dungeon dungeon)
        {
            if (dungeon == null)
            {
                return;
            }
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            var rng = new System.Random(seed ^ 49788);
            double d = rng.NextDouble();
            // Zero CRTs 10% of rounds, one 40%, two 35%, three 15%; for example d = 0.62 fails the
            // first two tests and gives 2.
            int want = d < 0.10 ? 0 : d < 0.50 ? 1 : d < 0.85 ? 2 : 3;
            var active = new List<(Transform t, string tile, Vector3 pos, double rank)>();
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (Transform child in tile.transform)
                    if (child.name == "CrtTvGroup")
                    {
                        var r = child.GetComponentInChildren<Renderer>(true);
                        var p = r != null ? r.bounds.center : child.position;
                        // The rank seeds its own Random with the map seed and a hash of the
                        // position rounded to tenths of a metre, so x = 12.34 becomes 123 and the
                        // same spot ranks the same way every round with that seed.
                        active.Add((child, tile.name.Replace("(Clone)", ""), p,
                            new System.Random(seed ^ MusicSpeaker.StableHash($"crt{Mathf.RoundToInt(p.x*10)},{Mathf.RoundToInt(p.z*10)}")).NextDouble()));
                        // Every group is switched off as it is collected, so any group not picked
                        // below stays off.
                        child.gameObject.SetActive(false);
                    }
            }
            active.Sort((x, y) => x.rank.CompareTo(y.rank));
            var keep = new List<(Transform t, string tile, Vector3 pos, double rank)>();
            // Pass 0 takes at most one CRT per tile; pass 1 lets a tile hold a second one. With
            // want = 2 and both spots 50 m apart in one tile, pass 0 keeps one and pass 1 adds the
            // other.
            for (int pass = 0; pass < 2 && keep.Count < want; pass++)
            {
                foreach (var c in active)
                {
                    if (keep.Count >= want) break;
                    // Stops pass 1 from adding a group already kept in pass 0.
                    if (keep.Exists(x => x.Item1 == c.t)) continue;
                    if (pass == 0 && keep.Exists(x => x.Item2 == c.tile)) continue;
                    // Spacing is enforced in both passes, so fewer than want can be kept.
                    if (!keep.Exists(x => Vector3.Distance(x.pos, c.pos) < MinSpacing))
                        keep.Add(c);
                }
            }
            foreach (var k in keep)
            {
                k.t.gameObject.SetActive(true);
                Plugin.Log.LogInfo($"[CRT] in {k.tile} at {k.pos:F0}.");
            }
            Plugin.Log.LogInfo($"[CRT] {keep.Count} boxy CRT(s) this round (wanted {want}, from {active.Count} spot(s) on the map).");
        }

        public static void Apply(Dungeon dungeon)
        {
            if (dungeon == null)
            {
                return;
            }
            var kept = new List<Vector3>();
            int removed = 0;
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (Transform child in tile.transform)
                {
                    // Inactive groups, such as those Switch left off, are neither kept nor
                    // counted.
                    if (child.name != "CrtTvGroup" || !child.gameObject.activeSelf)
                        continue;
                    var r = child.GetComponentInChildren<Renderer>(true);
                    var pos = r != null ? r.bounds.center : child.position;
                    bool near = false;
                    foreach (var p in kept)
                        if (Vector3.Distance(p, pos) < MinSpacing) { near = true; break; }
                    // The first group met wins; a later one within 40 m of any kept one is
                    // switched off.
                    if (near) { child.gameObject.SetActive(false); removed++; continue; }
                    kept.Add(pos);
                    Plugin.Log.LogInfo($"[CRT] in {tile.name} at {pos:F0}" +
                        (tile.Placement != null ? $", room {tile.Placement.PathDepth} of the {(tile.Placement.IsOnMainPath ? "main path" : "branch")}" : "") + ".");
                }
            }
            Plugin.Log.LogInfo($"[CRT] {kept.Count} boxy CRT(s) this round" + (removed > 0 ? $", {removed} removed for standing within {MinSpacing:0} m of another" : "") + ".");
        }
    }
}
