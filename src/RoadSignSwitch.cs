/*
 * Walks every transform named RoadSign or RoadSignDoor in the dungeon and keeps or hides each one
 * by a roll seeded from the map seed and the sign's rounded position. A kept sign then uses the
 * same random stream to turn on one RoadSignVariant child and turn off the rest.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Per generated map: about one road sign in four, chosen per spot from the round's seed.
    // A door-side sign is kept less often than a plain one. Per-biome counts go to the log.
    internal static class RoadSignSwitch
    {
        private const double KeepChance = 0.25;
        private const double DoorKeepChance = 0.15;
        /// <summary>
        /// A repeat call for the same dungeon is a no-op; a different dungeon replaces this one.
        /// </summary>
        private static Dungeon done; // once per dungeon object

        public static void Apply(Dungeon dungeon)
        {
            if (dungeon == null || dungeon == done)
                return;
            done = dungeon;
            // Without a round instance, seed 0 is used.
            int round = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            int shown = 0, spots = 0, doorShown = 0;
            SortedDictionary<string, (int shown, int spots)> per = new SortedDictionary<string, (int, int)>();
            foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
            {
                bool doorSign = t.name == "RoadSignDoor";
                if (!doorSign && t.name != "RoadSign")
                    continue;
                spots++;
                Tile tile = t.GetComponentInParent<Tile>(true);
                string biome = tile != null ? DungeonDiagnostics.BiomeKey(tile.name) : "?";
                // On first sight of a biome, kv stays at its default (0, 0), so the spot count
                // starts at 1.
                per.TryGetValue(biome, out var kv);
                per[biome] = (kv.shown, kv.spots + 1);
                // The mesh bounds centre is used when a child mesh exists. The position is rounded
                // to 0.1 m in the key, so x 12.34 gives 123 and small offsets still give the same
                // roll.
                Vector3 pos = t.GetComponentInChildren<MeshFilter>(true) is MeshFilter mf && mf.sharedMesh != null
                    ? mf.transform.TransformPoint(mf.sharedMesh.bounds.center) : t.position;
                System.Random pick = new System.Random(round * 31 +
                    MusicSpeaker.StableHash("roadsign" + Mathf.RoundToInt(pos.x * 10f) + "," + Mathf.RoundToInt(pos.z * 10f)));
                bool keep = pick.NextDouble() < (doorSign ? DoorKeepChance : KeepChance);
                t.gameObject.SetActive(keep);
                if (!keep)
                    continue;
                shown++;
                if (doorSign) doorShown++;
                per[biome] = (per[biome].shown + 1, per[biome].spots);
                int n = 0;
                foreach (Transform c in t)
                    if (c.name == "RoadSignVariant") n++;
                // With no variant children, n is 0, Next(0) returns 0 and nothing is toggled.
                int which = pick.Next(n);
                int i = 0;
                foreach (Transform c in t)
                    if (c.name == "RoadSignVariant") c.gameObject.SetActive(i++ == which);
            }
            // Nothing is logged for a map without sign spots.
            if (spots > 0)
                Plugin.Log.LogInfo("[Signs] " + shown + " of " + spots + " road sign spot(s) shown this map ("
                    + doorShown + " by a doorway; shown / spots by biome: "
                    + string.Join(", ", per.Select(kv => kv.Key + " " + kv.Value.shown + "/" + kv.Value.spots)) + ").");
        }
    }
}
