using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    //Decides which WetFloorSigns groups stay visible on this map. The groups are sorted by position and
    //shuffled with the map seed, so every client gets the same result; one to three of them stay active.
    internal static class WetFloorSwitch
    {
        public static void Apply(DunGen.Dungeon dungeon)
        {
            if (dungeon == null) return;

            // Inactive objects are included, so groups hidden by an earlier pass are found again.
            var kids = dungeon.GetComponentsInChildren<Transform>(true);
            var groups = new List<Transform>();
            foreach (var t in kids)
                if (t.name == "WetFloorSigns")
                    groups.Add(t);
            if (groups.Count == 0) return;

            //sort by position so the seeded shuffle is stable
            groups.Sort(delegate(Transform a, Transform b)
            {
                // Groups are ordered by x and then by z, regardless of hierarchy order.
                if (a.position.x == b.position.x) return a.position.z.CompareTo(b.position.z);
                return a.position.x.CompareTo(b.position.x);
            });

            // Without StartOfRound the seed is 0 XOR the constant, so every map makes the same
            // choice.
            var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) ^ 0x3E7F);
            for (int i = groups.Count - 1; i > 0; i--)
            {
                // This is a Fisher–Yates shuffle.
                int j = rng.Next(i + 1);
                var tmp = groups[i]; groups[i] = groups[j]; groups[j] = tmp;
            }

            // Next(1, 4) gives 1 to 3. With fewer groups than that, all of them stay on, which is
            // why the log uses Min.
            int lit = rng.Next(/*MinActive*/1, /*MaxActive*/3 + 1);
            for (int i = 0; i < groups.Count; i++) groups[i].gameObject.SetActive(i < lit);
            Plugin.Log.LogInfo($"[WetFloor] wet floor signs in {Mathf.Min(lit, groups.Count)} of {groups.Count} Poolrooms room(s) this map.");
        }
    }
}
