/*
 * Decides for each floor lamp named L0DLamp, in any tile, whether it is on this round. The choice
 * comes from the map seed and the lamp's rounded horizontal position, with a 35% chance of being
 * on. It then switches the lamp's light anchors and swaps its shade material to match.
 */
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Turns a seeded share of the Level 0D floor lamps on for the round.
    internal static class L0DLampSwitch
    {
        private const double OnChance = 0.35;

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null) return;
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            Material lit = MaterialLibrary.Get("furn_lampshade_lit");
            Material unlit = MaterialLibrary.Get("furn_fabric_warm");
            int on = 0;
            int total = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                PanelSync panel = null;
                foreach (Transform lamp in tile.GetComponentsInChildren<Transform>(true))
                {
                    if (lamp.name != "L0DLamp") continue;
                    total++;
                    Renderer body = lamp.GetComponentInChildren<Renderer>(true);
                    // Uses the centre of the lamp's renderer when there is one, so the hash
                    // follows the visible lamp rather than its pivot.
                    Vector3 p = body != null ? body.bounds.center : lamp.position;
                    // The hashed key rounds x and z to tenths. For example, x = 3.14 and z = -2.0
                    // give the string l0dlamp31,-20, which is then XORed with the round seed.
                    bool isOn = new System.Random(seed ^ MusicSpeaker.StableHash("l0dlamp"
                        + Mathf.RoundToInt(p.x * 10f).ToString() + "," + Mathf.RoundToInt(p.z * 10f).ToString()))
                        .NextDouble() < OnChance;
                    if (isOn) on++;
                    // Only the lamp's direct children are checked.
                    foreach (Transform child in lamp)
                    {
                        if (child.name.StartsWith("LightAnchor_"))
                        {
                            child.gameObject.SetActive(isOn);
                            continue;
                        }
                        string key = MaterialLibrary.KeyFromObjectName(child.name);
                        if (key != "furn_fabric_warm" && key != "furn_lampshade_lit") continue;
                        if (!child.TryGetComponent(out Renderer shade)) continue;
                        shade.sharedMaterial = isOn ? lit : unlit;
                        // Renames the shade so that its name key matches the material now set on
                        // it.
                        child.name = "Mesh_" + (isOn ? "furn_lampshade_lit" : "furn_fabric_warm");
                        // Clears any per-renderer property overrides that would hide the new
                        // material.
                        shade.SetPropertyBlock(null);
                        if (isOn)
                        {
                            // The tile's PanelSync is looked up once, on the first lit shade in
                            // that tile, and then takes over the lit shade.
                            if (panel == null) panel = tile.GetComponent<PanelSync>();
                            if (panel != null) panel.Adopt(shade);
                        }
                    }
                }
            }
            if (total > 0)
                Plugin.Log.LogInfo(string.Format("[L0DLamp] {0} of {1} Level 0D floor lamp(s) on this round.", on, total));
        }
    }
}
