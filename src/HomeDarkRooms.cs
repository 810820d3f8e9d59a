using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Seed-deterministic dark rooms in the HOME biome: a room may lose every light
    // but one, or all of them, and the house entrance may have its ceiling lights off.
    // The roll depends only on the map seed and the tile's world position, so every
    // player gets the same dark rooms in a round.
    internal static class HomeDarkRooms
    {
        /// <summary>
        /// These chances are bands of one roll below 0.3. Without a window, a roll under 0.03 turns
        /// every light off and 0.03 to 0.11 keeps one. With a window the bands are under 0.1 and
        /// 0.1 to 0.3. In a windowless room, rolls from 0.11 to 0.3 change nothing.
        /// </summary>
        private const float NoneChance = 0.03f;
        private const float OneChance = 0.08f;
        private const float WindowNoneChance = 0.1f; // a real window adds daylight
        private const float WindowOneChance = 0.2f;

        /// <summary>
        /// The last dungeon handled. A second call for the same dungeon returns at once, so no room
        /// is darkened twice or rolled again.
        /// </summary>
        private static Dungeon done;

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null || dungeon == done || StartOfRound.Instance == null)
            {
                return;
            }
            done = dungeon;

            // The sets rebuild the whole building every round: last round's set must
            // not be mistaken for this round's.
            Dark.Clear();
            AmbientFloor.Dim.Clear();

            // The map seed is the same for everyone on the server and changes every round.
            int map = StartOfRound.Instance.randomMapSeed;
            int homes = 0;
            int dark = 0;

            Material noCan = MaterialLibrary.Get("home_can_dead");
            Material lampDead = MaterialLibrary.Get("home_lampshade");

            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null)
                {
                    continue;
                }

                BiomeDef biome = TileFactory.BiomeOf(tile.gameObject);
                if (biome == null)
                {
                    continue;
                }

                // The entrance rolls its own darkness.
                if (biome != null && tile.name.Contains("HomeEntrance"))
                {
                    // This test comes before the HOME test, so a tile named HomeEntrance rolls
                    // here whatever its biome.
                    EntranceDark(tile, biome, map, noCan);
                    continue;
                }

                if (biome == null || biome.Id != "HOME")
                {
                    continue;
                }

                // Entrance, Christmas and speaker rooms are left alone.
                string rn = tile.name;
                if (rn.Contains("Entrance") || rn.Contains("Christmas")
                    || rn.Contains("Speaker"))
                {
                    continue;
                }

                // The room's lights, grouped by the LightAnchor_ slot they hang under.
                Dictionary<Transform, List<Light>> bySlot = new Dictionary<Transform, List<Light>>();
                // A light under a FireFlicker is skipped. So is a light with no LightAnchor_
                // ancestor below the tile. Neither is ever switched off.
                foreach (Light l in tile.GetComponentsInChildren<Light>(true))
                {
                    if (l.GetComponentInParent<FireFlicker>(true) != null)   // fires keep burning
                    {
                        continue;
                    }
                    Transform slot = l.transform;
                    while (slot != null && slot != tile.transform && !slot.name.StartsWith("LightAnchor_"))
                    {
                        slot = slot.parent;
                    }
                    if (slot == null || slot == tile.transform)
                    {
                        continue;
                    }
                    List<Light> group;
                    if (!bySlot.TryGetValue(slot, out group))
                    {
                        bySlot[slot] = group = new List<Light>();
                    }
                    group.Add(l);
                }
                // A room with no anchored light is never darkened and never counted.
                if (bySlot.Count == 0)
                {
                    continue;
                }

                // One roll per room, from the map seed and the tile's world position.
                System.Random rand = new System.Random(
                    unchecked(map * 61) + MusicSpeaker.StableHash(
                        "homedark" + Mathf.RoundToInt(tile.transform.position.x * 10f) + ","
                                   + Mathf.RoundToInt(tile.transform.position.y * 10f) + ","
                                   + Mathf.RoundToInt(tile.transform.position.z * 10f)));
                // Positions are rounded to tenths, so x = 12.34 gives 123 in the key and small
                // float differences don't change the seed. The same stream later picks the kept
                // light, so the draws must stay in this order on every machine.
                double roll = rand.NextDouble();
                // 0.3 is the window total (0.1 + 0.2), the widest band. Any roll at or above it
                // leaves the room as it is.
                if (roll >= 0.3f)
                {
                    continue;
                }

                bool window = HasFakeWindow(tile);
                float none = window ? WindowNoneChance : NoneChance;
                float one = window ? WindowOneChance : OneChance;

                // Below "none" every light goes off; below "none + one" every light
                // but one goes off, provided the room has more than one slot.
                bool singleSlot = roll < none;
                // A room with a single slot can only go fully dark. For example, a roll of 0.05
                // without a window keeps one light only when the room has two slots or more.
                if (singleSlot || (!(roll >= none + one) && bySlot.Count >= 2))
                {
                Transform keep;
                List<Transform> slots = new List<Transform>(bySlot.Keys);
                // Slots are sorted by name and world position with an ordinal compare, so the
                // random pick is the same on every machine whatever order the hierarchy yields.
                slots.Sort((x, y) => string.CompareOrdinal(x.name + x.position, y.name + y.position));

                // The survivor is a ceiling fixture when the room has one.
                List<Transform> ceiling = slots.FindAll(a => IsCeiling(a.name));
                // keep is null when every light goes off. Otherwise it always holds a slot, since
                // the room has at least two.
                keep = singleSlot ? null : (ceiling.Count > 0
                    ? ceiling[rand.Next(ceiling.Count)] : slots[rand.Next(slots.Count)]);

                // In the balcony room the survivor is its lamp.
                if (rn.Contains("BalconyRoom"))
                {
                    Transform lamp = slots.Find(a => IsLamp(a.name));
                    if (lamp != null)
                    {
                        keep = lamp;
                        // Keeping the lamp turns a fully dark balcony room into a one-light room.
                        singleSlot = false;
                    }
                }

                // Dark lists every tile darkened this round. It is cleared only when a new dungeon
                // arrives.
                Dark.Add(tile);
                foreach (KeyValuePair<Transform, List<Light>> slot in bySlot)
                {
                    if (slot.Key == keep)
                    {
                        continue;
                    }
                    foreach (Light light in slot.Value)
                    {
                        light.enabled = false;
                        light.intensity = 0f;
                        light.gameObject.SetActive(false);
                    }
                }

                // The panels go dead, and so do the lampshades unless the kept light
                // is a lamp; a kept ceiling fixture gets a lens.
                if (noCan != null || lampDead != null || keep != null)
                {
                    // This loop runs before KeptLens, so the new lens, named like a panel, keeps
                    // its glowing material.
                    foreach (MeshRenderer mr in tile.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (mr.name == "Mesh_" + biome.PanelKey && noCan != null)
                        {
                            mr.sharedMaterial = noCan;
                            // Clearing the property block drops per-renderer overrides, so the
                            // dead material's own values show.
                            mr.SetPropertyBlock(null);
                        }

                        if (mr.name == "Mesh_home_lampshade" && lampDead != null
                            && (keep == null || !IsLamp(keep.name)))
                        {
                            mr.sharedMaterial = lampDead;
                        }
                    }
                    if (keep != null && IsCeiling(keep.name))
                    {
                        KeptLens(tile.transform, keep, biome);
                    }
                }
                if (singleSlot)
                {
                    dark++;
                }
                else
                {
                    homes++;
                }
                Plugin.Log.LogWarning("[HomeDark] " + rn + ": "
                                      + (singleSlot ? "every light off"
                                                    : "every light but one off (" + keep.name + ")")
                                      + " this round.");
                }
            }

            // homes counts one-light rooms and dark counts fully dark ones. Nothing is logged when
            // both are zero.
            if (homes + dark > 0)
            {
                Plugin.Log.LogWarning("[HomeDark] " + homes + " HOME room(s) with one light left and "
                                      + dark + " with none this round.");
            }
        }

        internal static readonly HashSet<Tile> Dark = new HashSet<Tile>();

        private const float EntranceDarkChance = 0.2f;

        private static void EntranceDark(Tile t, BiomeDef b, int map, Material deadCan)
        {
            // The roll is a hash of the map seed and the tile's horizontal position.
            Vector3 pos = t.transform.position;
            // Unlike the HOME rooms, height is left out of this key, and the seed is part of the
            // string rather than added.
            int key = MusicSpeaker.StableHash("homeentrancedark|" + map + "|"
                                              + Mathf.RoundToInt(pos.x * 10f) + ","
                                              + Mathf.RoundToInt(pos.z * 10f));
            double roll;
            unchecked
            {
                // These xorshift-multiply steps spread the hash over all 32 bits. Dividing by 2^32
                // gives a roll in [0, 1); a final h of 2147483648 gives 0.5. A roll below 0.2
                // darkens the entrance, about one round in five.
                uint h = (uint)key;
                h = (h ^ (h >> 16)) * 0x7feb352du;
                h = (h ^ (h >> 15)) * 0x846ca68bu;
                roll = (h ^ (h >> 16)) / 4294967296.0;
            }
            if (roll >= EntranceDarkChance)
            {
                Plugin.Log.LogInfo("[HomeDark] " + t.name + ": entrance lit this round (roll " + roll.ToString("0.00") + ").");
                return;
            }
            Plugin.Log.LogWarning("[HomeDark] " + t.name + ": entrance's ceiling lights are off this round (roll " + roll.ToString("0.00") + ").");

            // Ceiling and foyer fixtures go off; sconces, porch, street and park lights stay.
            int killed = 0;
            foreach (Light l in t.GetComponentsInChildren<Light>(true))
            {
                Transform slot = l.transform;
                while (slot != null && slot != t.transform && !slot.name.StartsWith("LightAnchor_"))
                {
                    slot = slot.parent;
                }
                if (slot == null || slot == t.transform)
                {
                    continue;
                }
                string n = slot.name;
                if (n.Contains("_porch") || n.Contains("_lamp") || n.Contains("_street_cone")
                    || n.Contains("_park"))
                {
                    continue;   // wall sconces / the porch sconce / the lamp post and its pool
                }
                if (!IsCeiling(n) && !n.Contains("_foyer"))
                {
                    continue;                           // every other fixture: not ours to cull
                }
                l.enabled = false;
                l.intensity = 0f;
                                l.gameObject.SetActive(false);
                killed++;
            }

            // The panels take the biome's dead panel material (or the dead can), the cans
            // take the dead can; a PanelSync on the tile fades them, otherwise the block is cleared.
            Material deadPanel = !string.IsNullOrEmpty(b.DeadPanelKey) ? MaterialLibrary.Get(b.DeadPanelKey) : null;
            if (deadPanel == null)
            {
                deadPanel = deadCan;
            }
            PanelSync sync = t.GetComponent<PanelSync>() ?? t.GetComponentInChildren<PanelSync>(true);
            foreach (MeshRenderer mr in t.GetComponentsInChildren<MeshRenderer>(true))
            {
                bool ceilMesh = mr.name == "Mesh_" + b.PanelKey;
                bool canMesh  = mr.name == "Mesh_home_can";
                if (!canMesh && !ceilMesh)
                {
                    continue;           // door frames, shades, hardware: unchanged
                }
                Material mat = ceilMesh ? deadPanel : deadCan;
                // When neither material loads, the renderer is left unchanged.
                if (mat == null)
                {
                    continue;
                }
                mr.sharedMaterial = mat;
                if (sync != null)
                {
                    sync.Kill(mr);
                }
                else
                {
                    mr.SetPropertyBlock(null);
                }
            }

            // Only a darkened entrance gets a Dim entry. A lit entrance leaves none.
            AmbientFloor.Dim[t] = 0.1f;
        }

        // A window is either a BedroomWindow object or a FakeWindowView material.
        private static bool HasFakeWindow(Tile t)
        {
            // Inactive objects count too, so a hidden BedroomWindow still makes the room a window
            // room.
            foreach (Transform tf in t.GetComponentsInChildren<Transform>(true))
            {
                if (tf.name.Contains("BedroomWindow"))
                {
                    return true;
                }
            }
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && m.name.Contains("FakeWindowView"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool IsLamp(string n)
        {
            // This is also checked on the kept anchor; when it is a lamp, the lampshades stay lit.
            return n.Contains("_lamp") || n.Contains("floorlamp") || n.Contains("_warmlamp");
        }

        // A ceiling fixture's anchor name carries a number after "LightAnchor_",
        // optionally prefixed with S or T and suffixed with _dz or _cz.
        private static bool IsCeiling(string n)
        {
            // Callers pass only names that start with LightAnchor_; a shorter name would make
            // Substring throw. LightAnchor_S-3_dz and LightAnchor_12 match, while
            // LightAnchor_porch does not.
            n = n.Substring("LightAnchor_".Length);
            return Regex.IsMatch(n, @"^([ST]?-?\d+)(_dz|_cz)?$");
        }

        // A glowing disc of the panel material just below the kept ceiling fixture.
        private static void KeptLens(Transform tile, Transform anchor, BiomeDef b)
        {
            Material mat = MaterialLibrary.Get(b.PanelKey);
            if (mat == null)
            {
                return;
            }

            // The radius is half the panel size with a 0.1 floor, so a PanelSize of 0.6 gives 0.3.
            float r = Mathf.Max(0.1f, b.PanelSize / 2f);
            // The anchor is converted to tile space and lifted 0.016 so the disc sits just below
            // the fixture.
            Vector3 local = tile.InverseTransformPoint(anchor.position) + Vector3.up * 0.016f;

            MeshBuilder mb = new MeshBuilder();
            mb.Disc(local.x, local.z, local.y, r, 20, true);

            GameObject holder = new GameObject("Fixture_homedark_keep") { layer = anchor.gameObject.layer };
            holder.transform.SetParent(tile, false);
            // Named like a panel mesh, so matches on Mesh_ + PanelKey treat the lens as a panel.
            GameObject go = new GameObject("Mesh_" + b.PanelKey) { layer = anchor.gameObject.layer };
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh("BR_HomeDarkKeptLens"));

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            MaterialSpec spec = MaterialLibrary.Spec(b.PanelKey);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Emission is set through a per-renderer block, so other renderers sharing the panel
            // material keep their own glow.
            block.SetColor("_EmissiveColor", MaterialLibrary.GlowColor(spec, PanelSync.BaseEmission)
                                             * (spec.EmissionScale * b.PanelEmission));
            mr.SetPropertyBlock(block);
        }
    }
}
