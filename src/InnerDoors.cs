using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Openable wooden doors between the interior rooms. Tiles mark their door spots
    // while they are built; after the dungeon is built a door prefab is hung on each.
    internal static class InnerDoors
    {
        internal const string MarkerName = "BR_InnerDoorSpot";

        // A spot on a tile tagged GateTag carries GateSuffix and gets the gate prefab.
        internal const string GateTag = "innergate";
        internal const string GateSuffix = "|gate";

        internal static void Mark(TileBuildContext ctx)
        {
            foreach (Vector3 p in ctx.Spec.InnerDoors)
            {
                // p.x and p.y are the spot's local x and z, and p.z is its yaw in degrees. (2, -3,
                // 90) puts the marker at (2, 0, -3), turned 90° about Y.
                ctx.Child(MarkerName + (ctx.Spec.Tags.Contains(GateTag) ? GateSuffix : ""),
                    new Vector3(p.x, 0f, p.y))
                    .transform.localRotation = Quaternion.Euler(0f, p.z, 0f);
            }
        }

        // The door is placed at the marker's position and rotation, as its child.
        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null)
            {
                return;
            }

            int doors = 0;
            foreach (Tile t in dungeon.AllTiles)
            {
                if (t == null)
                {
                    continue;
                }
                foreach (Transform spot in t.GetComponentsInChildren<Transform>(true))
                {
                    // StartsWith also matches gate spots. A spot that already has a child is
                    // skipped, so a second Apply hangs no extra door.
                    if (!spot.name.StartsWith(MarkerName) || spot.childCount > 0)
                    {
                        continue;
                    }

                    // The tile's biome picks its wood door. Unknown → L0.
                    string biome = TileFactory.BiomeOf(t.gameObject)?.Id ?? "L0";
                    GameObject prefab = null;
                    // Gate spots use the gate prefab with no fallback. If that prefab is missing,
                    // the spot stays empty.
                    if (spot.name.EndsWith(GateSuffix))
                        prefab = TileFactory.GatePrefab;
                    else if (!TileFactory.WoodDoorPrefabs.TryGetValue(biome, out prefab) || prefab == null)
                        TileFactory.WoodDoorPrefabs.TryGetValue("L0", out prefab);

                    if (prefab == null)
                    {
                        continue;
                    }

                    GameObject inst = Object.Instantiate(prefab, spot.position, spot.rotation, spot);
                    // This clears the (Clone) suffix Instantiate adds.
                    inst.name = prefab.name;

                    // The infill visual is hidden.
                    Transform visual = inst.transform.Find("InfillVisual");
                    if (visual != null)
                    {
                        visual.gameObject.SetActive(false);
                    }

                    // The instance copies the prefab's active state, so it is activated explicitly
                    // after the infill is hidden.
                    inst.SetActive(true);

                    doors++;
                }
            }

            if (doors > 0)
            {
                Plugin.Log.LogInfo("[InnerDoors] " + doors + " openable door(s) in interior doorways.");
            }
        }
    }
}
