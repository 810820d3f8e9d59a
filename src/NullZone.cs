/*
 * Places taped wall zones that take the local player out of the building, adds bidirectional
 * NavMeshLinks across office doorways and openings for every agent type, and extends the
 * adjacent-room culling through Harmony postfixes. PlaceAll picks a seeded count of zones and
 * tries random eligible tiles with TryFindWall. Build then makes the tape mesh and an interact
 * trigger, and the trigger's listener teleports the player through the inside main entrance and on
 * to a spot from FindSafeOutdoorSpot. OpeningCulling tracks which culling components had their
 * current tile forced, cleared by Reset, and marks them dirty when that choice changes.
 * OwnedMeshes ties generated meshes to the object that renders them.
 */
using System;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0
{
    /// <summary>
    /// "Null Zones": taped rectangles on room walls. Holding interact on one takes the local player
    /// out through the main entrance and on to a safe outdoor spot, or leaves them by the main
    /// entrance when none turns up. About one per 40 eligible tiles plus a random 0 or 1, clamped to
    /// the configured range, with a chance of one more on the biggest moons.
    /// </summary>
    internal sealed class NullZone : MonoBehaviour
    {
        /// <summary>
        /// Width of the zone. It is also the height above the floor of the sample point in
        /// TryFindWall and the width of the trigger box.
        /// </summary>
        private const float ZoneW = 1.6f;
        /// <summary>
        /// Cap on the zone height; the actual height is the ceiling clearance minus 0.3, limited to
        /// this.
        /// </summary>
        private const float MaxZoneH = 3.9f;
        /// <summary>
        /// Width of each tape strip; Strip offsets both edges of a strip by half of it.
        /// </summary>
        private const float Tape = 0.075f;
        /// <summary>Factory size multiplier from which an extra zone may be rolled.</summary>
        private const float BigMoonSize = 1.8f;
        /// <summary>
        /// Compared against rng.NextDouble, so the extra zone comes on about 40% of rounds on moons
        /// at or above BigMoonSize.
        /// </summary>
        private const double BigMoonExtraChance = 0.4;

        /// <summary>
        /// Wall points of this round's zones. PlaceAll fills it and TryFindWall reads it to keep
        /// new zones at least 30 from earlier ones.
        /// </summary>
        private static readonly List<Vector3> placed = new List<Vector3>();

        /// <summary>
        /// Collects the points to avoid and the eligible tiles, decides how many zones to want,
        /// then makes up to 400 random tile tries until that many walls pass TryFindWall.
        /// </summary>
        internal static void PlaceAll(Dungeon dungeon)
        {
            // Cleared before the null check, so a missing dungeon still leaves no points from an
            // earlier round to space against.
            placed.Clear();
            if (dungeon == null)
            {
                return;
            }

            // A negative configured minimum becomes 0, and a maximum below the minimum is raised
            // to it, so the clamp below always has a valid range.
            int min = Mathf.Max(0, Plugin.CfgNullZonesMin.Value);
            int max = Mathf.Max(min, Plugin.CfgNullZonesMax.Value);
            // Seeded from the map seed, so the zone count and the order of tile picks follow it.
            // Without StartOfRound the seed is 0 * 7 + 31337.
            System.Random rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) * 7 + 31337);

            int want = -1; // count decided below, once the tiles (and maybe the biggest-moon extra) are known
            // Syncing the transforms lets the raycasts and overlap checks in TryFindWall see the
            // tiles at their current positions.
            Physics.SyncTransforms();
            int mask = LayerMask.GetMask("Room");
            if (mask == 0)
            {
                // Used when no layer is named Room: the bit for layer 8.
                mask = 1 << 8;
            }

            // Keep distance from the ways in and up: main entrance, fire exits, vents, breaker box.
            List<Vector3> avoid = new List<Vector3>();
            // Set from a Slot_MainEntrance marker; if several tiles have one, the last one found
            // is kept.
            Vector3? entry = null;
            List<Tile> eligible = new List<Tile>();
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null)
                {
                    continue;
                }
                string tileName = tile.name;
                // Inactive children are included, so markers on disabled objects still count.
                foreach (Transform marker in tile.GetComponentsInChildren<Transform>(true))
                {
                    if (marker.name == "Slot_MainEntrance" || marker.name.StartsWith("Slot_FireExit_") || marker.name.StartsWith("Slot_Vent_") || marker.name == "BreakerBox")
                    {
                        avoid.Add(marker.position);
                        if (marker.name == "Slot_MainEntrance")
                        {
                            entry = marker.position;
                        }
                    }
                }
                // Tiles whose names contain Stair, Balcony, Ramp or Entrance are never picked,
                // though their markers still go into avoid.
                if (!tileName.Contains("Stair") && !tileName.Contains("Balcony") && !tileName.Contains("Ramp") && !tileName.Contains("Entrance"))
                {
                    eligible.Add(tile);
                }
            }
            if (eligible.Count == 0)
            {
                return;
            }
            // With 120 eligible tiles this is round(3.0) = 3 plus a 0 or 1 roll. With min 1 and
            // max 3, both 3 and 4 clamp to 3.
            want = Mathf.Clamp(Mathf.RoundToInt(eligible.Count / 40f) + rng.Next(0, 2), min, max);
            // The extra zone is added after the clamp, so on a big moon want can reach max + 1.
            // The rng draw happens only when the level checks pass.
            if (RoundManager.Instance != null && RoundManager.Instance.currentLevel != null && RoundManager.Instance.currentLevel.factorySizeMultiplier >= BigMoonSize && rng.NextDouble() < BigMoonExtraChance)
            {
                want++;
            }
            // With 10 eligible tiles, round(0.25) = 0; a 0 roll with min 0 and no extra zone
            // leaves the count at 0.
            if (want == 0)
            {
                Plugin.Log.LogInfo("[NullZone] none this round.");
                return;
            }
            // Without a main entrance marker, the dungeon's own position is the point zones must
            // keep 30 away from.
            Vector3 entrance = entry ?? dungeon.transform.position;

            // Parenting under the dungeon means the zones are destroyed along with it.
            GameObject group = new GameObject("NullZones");
            group.transform.SetParent(dungeon.transform, false);
            // The 400-try cap ends the loop when suitable walls are scarce. Each try draws a tile
            // at random, so a tile can come up more than once.
            for (int attempt = 0; attempt < 400 && placed.Count < want; attempt++)
            {
                Tile tile = eligible[rng.Next(eligible.Count)];
                if (TryFindWall(tile, rng, mask, avoid, entrance, out Vector3 point, out Vector3 normal, out float height))
                {
                    Build(group.transform, point, normal, height);
                    placed.Add(point);
                    Plugin.Log.LogInfo($"[NullZone] placed in '{tile.name}' at {point} ({height:0.0} m tall).");
                }
            }
            if (placed.Count < want)
            {
                Plugin.Log.LogInfo($"[NullZone] placed {placed.Count} of {want} (no more suitable walls found).");
            }
        }

        /// <summary>A flat room wall at the tile's floor level, at least 3.3 m clear up and flat across the zone's width, with open floor in front of it.</summary>
        private static bool TryFindWall(Tile t, System.Random rng, int mask, List<Vector3> avoid, Vector3 entrance, out Vector3 point, out Vector3 normal, out float height)
        {
            // The outputs are zeroed first, so every false return still assigns them as out
            // parameters require.
            point = normal = Vector3.zero;
            height = 0f;
            Bounds b = t.Bounds;
            // Floor level is the tile's origin height, not the bottom of its bounds.
            float floor = t.transform.position.y;
            // Tiles under 6 across in x or z are skipped, because the 2 inset from each edge below
            // needs room to sample in.
            if (b.size.x < 6f || b.size.z < 6f)
            {
                return false;
            }

            // Random point inset 2 from the bounds edges, at ZoneW above the floor.
            Vector3 center = new Vector3(Mathf.Lerp(b.min.x + 2f, b.max.x - 2f, (float)rng.NextDouble()), floor + ZoneW, Mathf.Lerp(b.min.z + 2f, b.max.z - 2f, (float)rng.NextDouble()));
            // A point inside geometry cannot serve as a free spot to cast from.
            if (Physics.CheckSphere(center, 0.4f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // Downward hit must be within 0.15 of the tile's floor height, which rejects points
            // over gaps or raised pieces.
            if (!Physics.Raycast(center, Vector3.down, out RaycastHit onTile, 2.5f, mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(onTile.point.y - floor) > 0.15f)
            {
                return false;
            }

            // Walk out along a random lateral of the tile until a wall, to learn how much room there is.
            Vector3[] dirs = { t.transform.forward, -t.transform.forward, t.transform.right, -t.transform.right };
            // One of the tile's four horizontal local axes, picked at random.
            Vector3 dir = dirs[rng.Next(4)];
            if (!Physics.Raycast(center, dir, out RaycastHit wall, 30f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            Vector3 n = wall.normal;
            // The wall must be vertical (normal y within 0.05), face straight back along the ray
            // (dot at least 0.99, about 8 degrees) and be at least 1.5 from the sample point.
            if (Mathf.Abs(n.y) > 0.05f || Vector3.Dot(n, -dir) < 0.99f || wall.distance < 1.5f)
            {
                return false;
            }
            // Flattening the normal keeps the zone upright and its frame horizontal.
            n.y = 0f;
            n.Normalize();
            Vector3 footprint = wall.point + n * 0.6f; // just off the wall plane

            // Ceiling directly above; none within 10 m counts as 4 m.
            float capacity;
            // The cast starts 0.5 above the floor so the floor itself is not hit.
            if (Physics.Raycast(new Vector3(footprint.x, floor + 0.5f, footprint.z), Vector3.up, out RaycastHit capDown, 10f, mask, QueryTriggerInteraction.Ignore))
            {
                capacity = capDown.point.y - floor;
            }
            else
            {
                capacity = 4f;
            }
            // A 3.5 ceiling gives min(3.9, 3.2) = 3.2, which is under 3.3 and rejected. No ceiling
            // gives 4 - 0.3 = 3.7, and a 4.5 ceiling gives the cap of 3.9.
            float heightNow = Mathf.Min(MaxZoneH, capacity - 0.3f);
            if (heightNow < 3.3f)
            {
                return false;
            }

            // With n pointing out of the wall, Cross(up, n) is horizontal and runs along the wall
            // face.
            Vector3 right = Vector3.Cross(Vector3.up, n);
            // Wall point dropped to floor height. It becomes the zone's origin and the point for
            // every distance check below.
            Vector3 wallHit = new Vector3(wall.point.x, floor, wall.point.z); // closest spot tape could stick to
            // A 5 x 3 probe grid. The outer offsets of ±1.0 reach past the zone's 0.8 half width,
            // and the heights run from near the floor to just under the zone top.
            float[] lats = { -1.0f, -0.4f, 0f, 0.4f, 1.0f };
            float[] levels = { 0.35f, heightNow * 0.5f, heightNow - 0.15f };
            foreach (float lat in lats)
            {
                foreach (float h in levels)
                {
                    // Each probe starts 0.4 out from the wall and casts 0.8 back. A miss means
                    // there is no wall at that point, such as an opening or a corner.
                    if (!Physics.Raycast(wallHit + right * lat + Vector3.up * h + n * 0.4f, -n, out RaycastHit stick, 0.8f, mask, QueryTriggerInteraction.Ignore))
                    {
                        return false;
                    }
                    // A hit must be 0.4 away within 0.05 and face within about 11 degrees of n, so
                    // the whole zone area lies on one flat plane.
                    if (Mathf.Abs(stick.distance - 0.4f) > 0.05f || Vector3.Dot(stick.normal, n) < 0.98f)
                    {
                        return false;
                    }
                }
            }

            // Clear space in front of the zone, and level floor across it.
            if (Physics.CheckBox(wallHit + n * 1.4f + Vector3.up * 1.7f, new Vector3(0.8f, 1.5f, 1.1f), Quaternion.LookRotation(n), mask, QueryTriggerInteraction.Ignore))
            {
                // Reached when anything is inside the 1.6 wide box that spans 0.3 to 2.5 out from
                // the wall and 0.2 to 3.2 up. Starting at 0.2 keeps the floor out of the box.
                return false;
            }
            // Three floor probes 1.2 out from the wall, at the centre and 1.2 to each side. Each
            // must land within 0.1 of the tile floor.
            float[] outs = { -1.2f, 0f, 1.2f };
            foreach (float outFoot in outs)
            {
                if (!Physics.Raycast(wallHit + right * outFoot + n * 1.2f + Vector3.up * 0.5f, Vector3.down, out RaycastHit tileDown, 1.0f, mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(tileDown.point.y - floor) > 0.1f)
                {
                    return false;
                }
            }

            foreach (Vector3 spot in avoid)
            {
                // Keeps 7 between a zone and every entrance, exit, vent or breaker marker.
                if (Vector3.Distance(spot, wallHit) < 7f)
                {
                    return false;
                }
            }
            foreach (Vector3 already in placed)
            {
                // Zones are at least 30 apart, which also limits how many fit in a small dungeon.
                if (Vector3.Distance(already, wallHit) < 30f)
                {
                    return false;
                }
            }
            if (Vector3.Distance(entrance, wallHit) < 30f)
            {
                return false;
            }

            // Outputs are assigned only after every check has passed.
            point = wallHit;
            normal = n;
            height = heightNow;
            return true;
        }

        /// <summary>
        /// Creates the zone at the wall point facing out along the normal. Local +z points into the
        /// room, x runs along the wall and y points up, and the tape and trigger are laid out in
        /// this frame.
        /// </summary>
        private static void Build(Transform parent, Vector3 point, Vector3 normal, float h)
        {
            GameObject zone = new GameObject("NullZone");
            zone.transform.SetParent(parent, true);
            zone.transform.position = point;
            zone.transform.rotation = Quaternion.LookRotation(normal, Vector3.up);

            MeshBuilder tape = new MeshBuilder();
            // Seeded from the point's hash, so a given point gets the same tape jitter.
            System.Random shake = new System.Random(point.GetHashCode());
            // Random offset of up to ±0.015.
            float Shake() => ((float)shake.NextDouble() - 0.5f) * 0.03f;
            // Adds one flat quad of width Tape from one point to the other in the zone's frame,
            // pushed zOff toward the room. v is the strip direction turned 90 degrees within the
            // wall plane.
            void Strip(Vector3 from, Vector3 to, float zOff)
            {
                Vector3 u = (to - from).normalized;
                Vector3 v = new Vector3(-u.y, u.x, 0f) * (Tape / 2f);
                tape.Quad(from - v + Vector3.forward * zOff, from + v + Vector3.forward * zOff, to + v + Vector3.forward * zOff, to - v + Vector3.forward * zOff,
                    Vector3.forward, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            }
            float s = ZoneW / 2f;
            // Two uprights from just above the floor to just over the top, then top and bottom
            // bars. The bars sit at 0.010 and the uprights at 0.008, so crossing strips lie at
            // different depths.
            Strip(new Vector3(-s - 0.06f, 0.02f + Shake(), 0f), new Vector3(-s + Shake(), h + 0.05f, 0f), 0.008f);
            Strip(new Vector3(s + 0.06f, 0.02f + Shake(), 0f), new Vector3(s + Shake(), h + 0.05f, 0f), 0.008f);
            Strip(new Vector3(-s - 0.10f, h + Shake(), 0f), new Vector3(s + 0.10f, h + Shake(), 0f), 0.010f);
            Strip(new Vector3(-s - 0.08f, 0.06f + Shake(), 0f), new Vector3(s + 0.08f, 0.06f + Shake(), 0f), 0.010f);
            GameObject tapeGo = new GameObject("Tape");
            tapeGo.transform.SetParent(zone.transform, false);
            // Registering the mesh with OwnedMeshes destroys it together with the Tape object.
            tapeGo.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(tapeGo, tape.ToMesh("BR_NullZoneTape"));
            MeshRenderer tapeRend = tapeGo.AddComponent<MeshRenderer>();
            tapeRend.sharedMaterial = MaterialLibrary.Get("feat_tape_blue");
            tapeRend.shadowCastingMode = ShadowCastingMode.Off;

            // When no layer is named InteractableObject, layer 9 is used.
            int iLayer = LayerMask.NameToLayer("InteractableObject");
            GameObject trigger = new GameObject("NullZoneTrigger") { layer = iLayer >= 0 ? iLayer : 9 };
            trigger.transform.SetParent(zone.transform, false);
            // The box's centre sits at half height and 0.25 out, so its 0.5 depth spans from the
            // wall face to 0.5 out and its height runs from the floor to h.
            trigger.transform.localPosition = new Vector3(0f, h / 2f, 0.25f); // just in front of the tape, floor to top
            // Unity throws when a tag is not defined. The exception is swallowed and the object
            // keeps its default tag.
            try { trigger.tag = "InteractTrigger"; } catch (Exception) { }
            BoxCollider col = trigger.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(ZoneW, h, 0.5f);
            // The NullZone component goes on the zone object, while the InteractTrigger goes on
            // the child collider object.
            zone.AddComponent<NullZone>().SetupTrigger(trigger);
        }

        private InteractTrigger trigger;

        /// <summary>
        /// Adds the InteractTrigger and copies hover icons from the first other trigger in the
        /// scene that has one. If none is found, the icons stay unset.
        /// </summary>
        private void SetupTrigger(GameObject zone)
        {
            trigger = zone.AddComponent<InteractTrigger>();
            foreach (InteractTrigger other in FindObjectsOfType<InteractTrigger>())
            {
                if (other != trigger && other.hoverIcon != null)
                {
                    trigger.hoverIcon = other.hoverIcon;
                    trigger.disabledHoverIcon = other.disabledHoverIcon;
                    break;
                }
            }
            trigger.hoverTip = "Step through : [E]";
            trigger.disabledHoverTip = "";
            trigger.interactable = true;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = true;
            // Player holds interact for 1.5 s, and a 2 s cooldown follows.
            trigger.timeToHold = 1.5f;
            trigger.interactCooldown = true;
            trigger.cooldownTime = 2f;
            // Each event field gets its own new instance; only onInteract gets a listener.
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();
            trigger.onInteract.AddListener(OnPlayerInteract);
        }

        /// <summary>
        /// Runs on the client whose player interacted. Only that local, living player is moved.
        /// </summary>
        private void OnPlayerInteract(PlayerControllerB player)
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player != localPlayer || player.isPlayerDead)
            {
                return;
            }
            EntranceTeleport insideEnd = null;
            foreach (EntranceTeleport entrance in FindObjectsOfType<EntranceTeleport>())
            {
                // Takes the end that is not the building-side one and has entranceId 0.
                if (!entrance.isEntranceToBuilding && entrance.entranceId == 0)
                {
                    insideEnd = entrance;
                    break;
                }
            }
            if (insideEnd == null)
            {
                Plugin.Log.LogWarning("[NullZone] no inside main entrance found.");
                return;
            }

            // The entrance teleport runs first. The second teleport then moves the player on when
            // a spot is found; otherwise the player stays where the entrance teleport left them.
            insideEnd.TeleportPlayer();
            if (FindSafeOutdoorSpot(out Vector3 spot))
            {
                player.TeleportPlayer(spot);
                Plugin.Log.LogInfo($"[NullZone] stepped through to {spot}.");
            }
            else
            {
                Plugin.Log.LogInfo("[NullZone] no safe outdoor spot found; left by the main entrance instead.");
            }
        }

        /// <summary>
        /// An outside AI node, in random order, that sits on the navmesh on fairly level ground with
        /// headroom, with no quicksand nearby, at least 12 m from the ship and 18 m from any live
        /// outside enemy. Returns false when no node qualifies.
        /// </summary>
        internal static bool FindSafeOutdoorSpot(out Vector3 spot)
        {
            spot = Vector3.zero;
            RoundManager rm = RoundManager.Instance;
            // Uses the round's outside AI nodes, falling back to objects tagged OutsideAINode when
            // that list is null or empty.
            GameObject[] nodes = rm != null ? rm.outsideAINodes : null;
            if (nodes == null || nodes.Length == 0)
            {
                nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
            }
            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }

            // Ground mask from StartOfRound, or every layer when it is missing.
            int groundMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            // Without a ship transform, a point 1000 below the origin is used for the 12 distance
            // test.
            Vector3 ship = StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : new Vector3(0f, -1000f, 0f);
            List<int> order = new List<int>();
            for (int i = 0; i < nodes.Length; i++)
            {
                order.Add(i);
            }
            // A Fisher-Yates shuffle using Unity's global Random, so the chosen node does not
            // follow the map seed.
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            foreach (int idx in order)
            {
                // Nodes with no navmesh point within 3 are skipped.
                if (nodes[idx] == null || !UnityEngine.AI.NavMesh.SamplePosition(nodes[idx].transform.position, out UnityEngine.AI.NavMeshHit hit, 3f, UnityEngine.AI.NavMesh.AllAreas))
                {
                    continue;
                }
                Vector3 p = hit.position;
                // The ground is found by casting 6 down from 3 above the navmesh point. Ground
                // sloped more than 30 degrees is skipped.
                if (!Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit g, 6f, groundMask, QueryTriggerInteraction.Ignore) || Vector3.Angle(g.normal, Vector3.up) > 30f)
                {
                    continue;
                }
                p = g.point + Vector3.up * 0.05f;
                // The capsule runs from 0.6 to 2.4 up with radius 0.45, so it covers about 0.15 to
                // 2.85. Any collider in it means there is no headroom.
                if (Physics.CheckCapsule(p + Vector3.up * 0.6f, p + Vector3.up * 2.4f, 0.45f, groundMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // Despite its name, true here rejects the node: quicksand within 2.5, or a live
                // outside enemy within 18 further down.
                bool safe = false;
                // All layers and trigger colliders are included, since quicksand is found through
                // a trigger component.
                foreach (Collider c in Physics.OverlapSphere(p + Vector3.up * 0.5f, 2.5f, ~0, QueryTriggerInteraction.Collide))
                {
                    if (c.GetComponentInParent<QuicksandTrigger>() != null)
                    {
                        safe = true;
                        break;
                    }
                }
                // Nodes closer than 12 to the ship are passed over.
                if (!safe && Vector3.Distance(p, ship) >= 12f)
                {
                    if (rm != null && rm.SpawnedEnemies != null)
                    {
                        foreach (EnemyAI enemy in rm.SpawnedEnemies)
                        {
                            if (enemy != null && !enemy.isEnemyDead && enemy.isOutside && Vector3.Distance(enemy.transform.position, p) < 18f)
                            {
                                safe = true;
                                break;
                            }
                        }
                    }
                    if (!safe)
                    {
                        spot = p;
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Navigation links for enemies through doorways: a connected doorway without an active door
    /// mesh, on the same level and touching an office tile, gets a bidirectional NavMeshLink across
    /// (one per agent type); an office door ("BR_OfficeDoor*" or "BR_GlassOfficeDoor*") gets one
    /// under it.
    /// </summary>
    internal static class OfficeDoorLinks
    {
        /// <summary>
        /// A tile with no biome gives a null id and is never linked.
        /// </summary>
        private static bool Linked(Tile t)
        {
            string id = TileFactory.BiomeOf(t.gameObject)?.Id;
            return id == "OFF" || id == "L0D";
        }

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null)
            {
                return;
            }
            // Holds doorway objects and door instances already linked. The two sides of one
            // connection, or a door both sides share, then yield only one set of links.
            HashSet<GameObject> handled = new HashSet<GameObject>();
            int placed = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null)
                {
                    continue;
                }
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    if (doorway.ConnectedDoorway == null)
                    {
                        continue;
                    }
                    // A door instance on either side of the connection counts.
                    GameObject door = doorway.UsedDoorPrefabInstance != null ? doorway.UsedDoorPrefabInstance : doorway.ConnectedDoorway.UsedDoorPrefabInstance;
                    // an inactive door mesh counts as none
                    bool doorless = door == null || !door.activeInHierarchy;
                    if (doorless)
                    {
                        // An opening qualifies when at least one side is a linked biome and both
                        // doorways are level within 0.05. The two Add calls run only after those
                        // checks, and the second is skipped once the first finds a duplicate.
                        Tile other = doorway.ConnectedDoorway.Tile;
                        if (!Linked(tile) && (other == null || !Linked(other)) || Mathf.Abs(doorway.transform.position.y - doorway.ConnectedDoorway.transform.position.y) > 0.05f
                            || !handled.Add(doorway.gameObject) || !handled.Add(doorway.ConnectedDoorway.gameObject))
                        {
                            continue; // a slot and its mirror on the other side: link once for both
                        }
                        // For openings the links are parented to the doorway itself.
                        door = doorway.gameObject;
                    }
                    else if (!handled.Add(door) || (!door.name.StartsWith("BR_OfficeDoor") && !door.name.StartsWith("BR_GlassOfficeDoor")))
                    {
                        // A door is linked at most once and only when named as an office or glass
                        // office door.
                        continue;
                    }
                    Vector3 at = doorway.transform.position + Vector3.up * 0.05f;
                    Vector3 forward = doorway.transform.forward;
                    if (doorless && DoorwaySizes.Sized.TryGetValue(doorway, out var sized))
                    {
                        // With a recorded span, the link is centred between its two values along
                        // the doorway's local x; a span of -0.5 to 1.5 centres it at 0.5.
                        at = doorway.transform.TransformPoint(new Vector3((sized.Item1 + sized.Item2) / 2f, 0.05f, 0f));
                    }
                    // One link per agent type, so each kind of enemy gets its own path through.
                    for (int agent = 0; agent < UnityEngine.AI.NavMesh.GetSettingsCount(); agent++)
                    {
                        GameObject go = new GameObject((doorless ? "BR_ElevLink_OfficeOpening_" : "BR_ElevLink_OfficeDoor_") + agent);
                        go.transform.SetParent(door.transform, true);
                        // The object is parented first and then placed at the world origin. The
                        // endpoints are converted into its local space, so the link runs from 1 in
                        // front of the doorway to 1 behind it.
                        go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                        var link = go.AddComponent<Unity.AI.Navigation.NavMeshLink>();
                        link.agentTypeID = UnityEngine.AI.NavMesh.GetSettingsByIndex(agent).agentTypeID;
                        link.startPoint = go.transform.InverseTransformPoint(at + forward * 1f);
                        link.endPoint = go.transform.InverseTransformPoint(at - forward * 1f);
                        link.width = 1f;
                        link.bidirectional = true;
                        link.UpdateLink();
                    }
                    placed++;
                }
            }
            if (placed > 0)
            {
                Plugin.Log.LogInfo($"[OfficeDoorLinks] {placed} office door(s) linked through for the enemies.");
            }
        }
    }

    /// <summary>
    /// Harmony postfixes on the adjacent-room culling. They read and write its fields through field
    /// refs.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class OpeningCulling
    {
        private static readonly AccessTools.FieldRef<AdjacentRoomCullingModified, List<Tile>> Visible = AccessTools.FieldRefAccess<AdjacentRoomCullingModified, List<Tile>>("visibleTiles");
        private static readonly AccessTools.FieldRef<AdjacentRoomCullingModified, Tile> Current = AccessTools.FieldRefAccess<AdjacentRoomCullingModified, Tile>("currentTile");
        private static readonly AccessTools.FieldRef<AdjacentRoomCullingModified, bool> Dirty = AccessTools.FieldRefAccess<AdjacentRoomCullingModified, bool>("dirty");
        /// <summary>
        /// Getter of the culling target. It is checked for null before each use.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Target = AccessTools.PropertyGetter(typeof(AdjacentRoomCullingModified), "targetTransform");
        /// <summary>
        /// Scratch list of tiles to add, reused across calls. Add checks it so a tile goes in only
        /// once per pass.
        /// </summary>
        private static readonly List<Tile> extra = new List<Tile>();
        /// <summary>
        /// Culling components whose current tile was last forced to a bridge end by ThroughOpening.
        /// </summary>
        private static readonly HashSet<AdjacentRoomCullingModified> inForced = new HashSet<AdjacentRoomCullingModified>();

        /// <summary>
        /// Clears the forced set, so no component is treated as forced.
        /// </summary>
        internal static void Reset()
        {
            inForced.Clear();
        }

        /// <summary>
        /// Adds tiles the adjacency search misses: the bridge ends around the culling target with
        /// the tiles behind their doorways, and the tiles linked through openings to any visible
        /// tile, again with the tiles behind their doorways.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(AdjacentRoomCullingModified), "UpdateVisibleTiles")]
        private static void AddOpeningRooms(AdjacentRoomCullingModified __instance)
        {
            // This is the component's own list, extended in place.
            List<Tile> visible = Visible(__instance);
            if (visible == null)
            {
                return;
            }
            extra.Clear();
            if (Target != null && Target.Invoke(__instance, null) is Transform inspector && inspector != null)
            {
                // Bridge ends around the target, together with the tiles through their used
                // doorways.
                foreach (Tile arrival in BridgeCorridors.EndsAt(inspector.position, out _))
                {
                    Add(visible, arrival);
                    foreach (Doorway v in arrival.UsedDoorways)
                    {
                        if (v != null && v.ConnectedDoorway != null)
                        {
                            Add(visible, v.ConnectedDoorway.Tile);
                        }
                    }
                }
            }
            // New tiles go into extra, not visible, so the loop never changes the list it walks.
            // Only tiles that were already visible have their openings followed.
            foreach (Tile tile in visible)
            {
                if (tile == null || !NeighbourOpenings.Links.TryGetValue(tile, out List<Tile> near))
                {
                    continue;
                }
                foreach (Tile n in near)
                {
                    if (n == null)
                    {
                        continue;
                    }
                    Add(visible, n);
                    foreach (Doorway v in n.UsedDoorways)
                    {
                        if (v != null && v.ConnectedDoorway != null)
                        {
                            Add(visible, v.ConnectedDoorway.Tile);
                        }
                    }
                }
            }
            // Appended after the loops, once no enumeration is running.
            visible.AddRange(extra);
            ForcedCulling.Apply(visible);
        }

        /// <summary>
        /// Skips null tiles and tiles already visible or queued.
        /// </summary>
        private static void Add(List<Tile> visible, Tile t)
        {
            if (t != null && !visible.Contains(t) && !extra.Contains(t))
            {
                extra.Add(t);
            }
        }

        /// <summary>
        /// When the search found a tile, any forced bridge choice is dropped. Otherwise the bridge end
        /// around the culling target becomes the current tile; failing that, a tile linked through an
        /// opening to the current tile whose bounds hold the target is used.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(AdjacentRoomCullingModified), "SearchForNewCurrentTile")]
        private static void ThroughOpening(AdjacentRoomCullingModified __instance, ref Tile __result)
        {
            // The search found a tile, so any forced bridge choice is released and the component
            // rebuilds.
            if (__result != null)
            {
                if (inForced.Remove(__instance))
                {
                    Dirty(__instance) = true;
                }
                return;
            }
            if (Target == null)
            {
                return;
            }
            Transform inspector = Target.Invoke(__instance, null) as Transform;
            // The forced choice is used only when a bridge end exists at the target and one is
            // reported back.
            if (inspector != null && BridgeCorridors.EndsAt(inspector.position, out Tile arrival).Count > 0 && arrival != null)
            {
                // The non-short-circuit | always runs inForced.Add. Dirty is set when the tile
                // changes or when this component becomes forced for the first time.
                if (arrival != Current(__instance) | inForced.Add(__instance))
                {
                    Dirty(__instance) = true; // the collider normally still overlaps a frame or two after the little direction switch
                }
                __result = arrival;
                return;
            }
            // No bridge end now, so a component that was forced is released and marked dirty.
            if (inForced.Remove(__instance))
            {
                Dirty(__instance) = true;
            }
            Tile cur = Current(__instance);
            if (cur == null || !NeighbourOpenings.Links.TryGetValue(cur, out List<Tile> behind))
            {
                return;
            }
            // Checked only after the release above, so a missing target still clears the forced
            // state.
            if (inspector == null)
            {
                return;
            }
            // The first linked neighbour whose bounds hold the target.
            foreach (Tile n in behind)
            {
                if (n != null && n.Bounds.Contains(inspector.position))
                {
                    __result = n;
                    return;
                }
            }
        }

        /// <summary>Marks every culling component dirty so its visible tiles are rebuilt.</summary>
        internal static void Refresh()
        {
            foreach (AdjacentRoomCullingModified culling in UnityEngine.Object.FindObjectsOfType<AdjacentRoomCullingModified>())
            {
                // Setting the flag is enough; the component rebuilds its list on its own update.
                Dirty(culling) = true;
            }
        }
    }

    /// <summary>
    /// Destroys the meshes handed to <see cref="Own"/> when the owning object goes away.
    /// </summary>
    internal sealed class OwnedMeshes : MonoBehaviour
    {
        /// <summary>
        /// Meshes registered through Own on this object.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();

        /// <summary>
        /// Returns the mesh so it can be used inline. A null owner or mesh is passed through
        /// unregistered, and one keeper per object collects any further meshes.
        /// </summary>
        internal static Mesh Own(GameObject owner, Mesh mesh)
        {
            if (owner == null || mesh == null)
            {
                return mesh;
            }
            if (!owner.TryGetComponent(out OwnedMeshes keeper))
            {
                keeper = owner.AddComponent<OwnedMeshes>();
            }
            keeper.meshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Meshes made at runtime are not freed with the objects that use them, so each registered
        /// one is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Mesh mesh in meshes)
            {
                if (mesh != null)
                {
                    Destroy(mesh);
                }
            }
            meshes.Clear();
        }
    }
}
