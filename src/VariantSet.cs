using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Keeps exactly one Variant child of a VariantSet standing. RareSwitch rolls every set from the
/// map seed once the dungeon is done; with RollAtSpawn (a debug setting) the set is rolled here
/// as soon as it spawns, from DebugSeed.
/// </summary>
internal sealed class VariantSet : MonoBehaviour
{
    public bool RollAtSpawn;
    public int DebugSeed;

    void Start()
    {
        if (!RollAtSpawn) return;
        // The component may sit on the set itself or on one of its Variant children.
        var set = name == RareSwitch.VariantSetName ? transform : transform.parent;
        if (set == null) return;
        var options = new List<Transform>();
        foreach (Transform child in set)
            if (child.name == RareSwitch.VariantName) options.Add(child);
        if (options.Count == 0) return;
        int pick = new System.Random(DebugSeed).Next(options.Count);
        for (int i = 0; i < options.Count; i++)
            options[i].gameObject.SetActive(i == pick);
    }
}
