/*
 * Apply builds a doorway graph of the finished dungeon's tiles and uses a seeded random generator
 * to roll one to three patches for each biome id (L0, L0D, HOME). For each patch it grows a
 * cluster of flat rooms, adds the groups the patch cuts off from the entrance, checks vertical
 * clearance and doorway step height, and records a running offset per tile. Tiles are moved only
 * after every patch is decided; then their stored bounds are refreshed and physics is synced. A
 * second pass over each connected doorway pair moves or removes doors and seals every height
 * difference of 0.02 m or more through Seal, SealGeometry and StepLink. Shifted and PendingSteps
 * are static results that are cleared at the start of each Apply.
 */
using DunGen;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Unity.AI.Navigation;
using UnityEngine.AI;

namespace BackroomsLevel0
{
    // Lifts or drops patches of Level 0 rooms by 0.20-0.63 m once the dungeon is built. Each height
    // change left at a doorway is sealed with a step (and, where needed, walls and a cap) so the way
    // stays walkable. Patches are moved whole (rooms joined by a doorway), and rooms cut off from the
    // entrance by a patch go with it. Every move is logged.
    internal static class ElevationSubBiome
    {
        private const bool Enabled = true;

        /// <summary>
        /// Name of a child object on a doorway; when it is present on the lower doorway,
        /// SealGeometry builds neither the header mesh nor the header collider.
        /// </summary>
        internal const string ArchMarkName = "ArchMark";
        /// <summary>
        /// Name of a child object on a doorway that marks a built-in height change; connected
        /// doorways carrying it count against that biome's patch quota in Apply.
        /// </summary>
        internal const string NaturalStepName = "NaturalStep";

        /// <summary>
        /// Range of a patch's rolled shift magnitude in metres; MaxShift is also the only non-zero
        /// clearance Room ever reports.
        /// </summary>
        private const float MinShift = 0.20f;
        private const float MaxShift = 0.63f;
        /// <summary>
        /// Extra width added on each side of the opening for the riser and cap, so a span of
        /// -1.70..1.70 becomes -2.00..2.00.
        /// </summary>
        private const float Clearance = 0.30f;
        /// <summary>
        /// A cut-off group with more rooms than this stays in place instead of riding along with a
        /// patch.
        /// </summary>
        private const int MaxCarried = 10;

        /// <summary>
        /// A rise up to this height gets an invisible slope in StepLink; a higher rise gets nav
        /// mesh links instead.
        /// </summary>
        internal const float SlopeMaxStep = 0.7f;

        /// <summary>
        /// Static and never reset by Apply, so RefreshBounds logs its bounds message only once per
        /// process.
        /// </summary>
        private static bool boundsLogged;

        /// <summary>
        /// Each tile whose transform was moved, with its total vertical offset; tiles with a net
        /// offset under 0.01 m are left out.
        /// </summary>
        internal static readonly Dictionary<Tile, float> Shifted = new Dictionary<Tile, float>();

        /// <summary>
        /// Doorway pairs (lower, higher, rise) whose seal was built without walls because both
        /// doorways report a reach; this class does not build their step.
        /// </summary>
        internal static readonly List<(Doorway lo, Doorway hi, float h)> PendingSteps =
            new List<(Doorway, Doorway, float)>();

        // Doors that come with their own casing.
        private static bool Cased(GameObject door)
        {
            // && binds tighter than ||, so the Plain exclusion applies only to BR_HomeDoor names;
            // a closet or house door prefix matches on its own.
            return door.name.StartsWith("BR_HomeDoor")
                && !door.name.Contains("Plain")
                || door.name.StartsWith("ClosetDoor")
                || door.name.StartsWith("BR_ClosetDoor")
                || door.name.StartsWith("BR_HouseDoor");
        }

        /// <summary>
        /// Apply works in three stages: it decides each patch's shift in the shift dictionary,
        /// moves all tiles at once, then seals each doorway pair left at different heights. Tiles
        /// do not move during the first stage, so IsLevel0Room, TwoLevel and the recorded bounds
        /// all see the original layout.
        /// </summary>
        internal static void Apply(Dungeon dungeon)
        {
            Shifted.Clear();
            PendingSteps.Clear();
            if (dungeon == null)
            {
                return;
            }

            // The seed is the round's map seed plus a fixed offset, so the same map seed gives the
            // same patches; without StartOfRound the seed is just the offset.
            System.Random rng = new System.Random((StartOfRound.Instance != null
                ? StartOfRound.Instance.randomMapSeed : 0) + 6271);

            List<Tile> tiles = new List<Tile>();
            foreach (Tile source in dungeon.AllTiles)
            {
                if (source != null)
                {
                    tiles.Add(source);
                }
            }
            // Sorting by name plus position rounded to 0.1 m fixes the iteration order regardless
            // of how AllTiles is ordered, which keeps the random rolls reproducible.
            tiles.Sort((a, b) => string.CompareOrdinal(a.name + a.transform.position.ToString("F1"),
                b.name + b.transform.position.ToString("F1")));

            // Each tile maps to the distinct tiles its connected doorways lead to, with no
            // duplicates or self-links; patch growth, the flood fills and Sep all walk this graph.
            Dictionary<Tile, List<Tile>> links = new Dictionary<Tile, List<Tile>>();
            foreach (Tile tile in tiles)
            {
                List<Tile> nearly = new List<Tile>();
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    Tile other = doorway.ConnectedDoorway != null
                        ? doorway.ConnectedDoorway.GetComponentInParent<Tile>() : null;
                    if (other != null && other != tile && !nearly.Contains(other))
                    {
                        nearly.Add(other);
                    }
                }
                links[tile] = nearly;
            }
            // The entrance is the first sorted tile holding a Slot_MainEntrance transform, or else
            // simply the first sorted tile; with no tiles at all, Apply stops here.
            Tile entrance = tiles.Find(HasEntrance) ?? (tiles.Count > 0 ? tiles[0] : null);
            if (entrance == null)
            {
                return;
            }
            // The entrance and every room joined directly to it are excluded from seeds and patch
            // growth, and are removed from any moving set.
            HashSet<Tile> anchored = new HashSet<Tile>(links[entrance]) { entrance };

            // Seeds are flat rooms of the three Level 0 biome ids outside the anchored set;
            // without at least one, nothing moves this round.
            List<Tile> seeds = tiles.FindAll(
                t => !anchored.Contains(t) && IsLevel0Room(t));
            if (seeds.Count == 0)
            {
                Plugin.Log.LogWarning("[Elevation] no Level 0 rooms this round.");
                return;
            }

            // Rooms keep the bounds recorded when they were built. When a room moves, so do its
            // recorded bounds, or the room would count as overlapping a neighbour it is well clear of.
            Dictionary<Tile, Bounds> before = new Dictionary<Tile, Bounds>();
            foreach (Tile tile in tiles)
            {
                before[tile] = Extent(tile);
            }

            Dictionary<Tile, float> shift = new Dictionary<Tile, float>();
            List<string> queue = new List<string>();
            // Each biome id present among the seeds gets its own quota, and queue entries stay
            // grouped by id in this order; the patch loop relies on that grouping to reset its
            // previous patch.
            foreach (string bid in new[] { "L0", "L0D", "HOME" })
            {
                if (!seeds.Exists(t => TileFactory.BiomeOf(t.gameObject)?.Id == bid))
                {
                    continue;
                }
                // The quota is 1 to 3 patches, and built-in steps already present in that biome
                // use up part of it. Example: total 3 with built 1 queues two patches, while built
                // 3 or more queues none.
                int total = 1 + rng.Next(3);
                int built = 0;
                foreach (Tile tile in tiles)
                {
                    if (TileFactory.BiomeOf(tile.gameObject)?.Id != bid)
                    {
                        continue;
                    }
                    foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                    {
                        if (doorway.ConnectedDoorway != null
                            && doorway.transform.Find(NaturalStepName) != null)
                        {
                            // A marked doorway is counted from each tile that owns one, so markers
                            // on both halves of a connection count as two.
                            built++;
                        }
                    }
                }
                if (built > 0)
                {
                    Plugin.Log.LogInfo($"[Elevation] {bid}: {built} built-in height change(s) in use, " +
                        $"{Mathf.Max(0, total - built)} of {total} patch(es) left to roll.");
                }
                for (int i = built; i < total; i++)
                {
                    queue.Add(bid);
                }
            }

            int moved = 0;
            List<Tile> previous = new List<Tile>();
            string lastBid = null;

            for (int i = 0; i < queue.Count; i++)
            {
                string bid = queue[i];
                // The previous patch is reused only between consecutive patches of the same biome
                // id.
                if (bid != lastBid)
                {
                    previous = new List<Tile>();
                    lastBid = bid;
                }
                string current = bid;
                System.Predicate<Tile> inPatch = t => !anchored.Contains(t) && IsLevel0Room(t)
                    && TileFactory.BiomeOf(t.gameObject)?.Id == current;
                // This pool is never empty: the queue holds only ids that some seed has, and the
                // seeds were filtered by the same conditions on the unmoved layout.
                List<Tile> seedPool = seeds.FindAll(inPatch);

                // The magnitude is uniform in [0.20, 0.63) m and the sign is a coin flip; Room and
                // Sep below may zero, flip or veto it.
                float amount = (float)(MinShift + rng.NextDouble() * (MaxShift - MinShift))
                    * (rng.NextDouble() < 0.5 ? 1f : -1f);

                // A patch in the same style as the last one may start inside it, so two rolls in one
                // place become one split-level block.
                List<Tile> reach = previous.FindAll(t => seedPool.Contains(t));
                Tile seed = reach.Count > 0 && rng.NextDouble() < 0.5
                    ? reach[rng.Next(reach.Count)]
                    : seedPool[rng.Next(seedPool.Count)];

                // Patches are 1-8 rooms: the seed with up to seven rooms of its style joined on.
                int size = 1 + rng.Next(8);
                // The patch grows from a random frontier. Candidates may hold a tile more than
                // once, which raises its odds, and RemoveAll drops every copy once it is picked.
                // Growth stops at the rolled size or when the frontier runs dry, so a patch can
                // come out smaller than rolled.
                HashSet<Tile> grown = new HashSet<Tile> { seed };
                List<Tile> candidates = new List<Tile>();
                foreach (Tile next in links[seed])
                {
                    if (next != entrance && inPatch(next))
                    {
                        candidates.Add(next);
                    }
                }
                while (grown.Count < size && candidates.Count > 0)
                {
                    Tile picked = candidates[rng.Next(candidates.Count)];
                    candidates.RemoveAll(t => t == picked);
                    if (!grown.Add(picked))
                    {
                        continue;
                    }
                    foreach (Tile next in links[picked])
                    {
                        if (next != entrance && !grown.Contains(next) && inPatch(next))
                        {
                            candidates.Add(next);
                        }
                    }
                }

                // Everything reachable from the entrance without crossing the patch stays put.
                HashSet<Tile> held = new HashSet<Tile> { entrance };
                {
                    // Breadth-first flood that treats patch tiles as walls; held ends up with
                    // every tile the entrance reaches around the patch.
                    Queue<Tile> seen = new Queue<Tile>();
                    seen.Enqueue(entrance);
                    while (seen.Count > 0)
                    {
                        Tile field = seen.Dequeue();
                        foreach (Tile touch in links[field])
                        {
                            if (!grown.Contains(touch) && held.Add(touch))
                            {
                                seen.Enqueue(touch);
                            }
                        }
                    }
                }

                List<Tile> moving = new List<Tile>(grown);

                // Groups of rooms cut off from the entrance by the patch go with it, unless they are
                // large or span two floors.
                HashSet<Tile> column = new HashSet<Tile>(held);
                // Any tile outside held and outside the patch can reach the entrance only through
                // the patch; each such connected group is collected by one flood below.
                column.UnionWith(grown);
                foreach (Tile above in tiles)
                {
                    if (column.Contains(above))
                    {
                        continue;
                    }
                    // This flood never enters held, the patch or an earlier group, so every
                    // cut-off tile lands in exactly one group.
                    List<Tile> group = new List<Tile> { above };
                    column.Add(above);
                    for (int k = 0; k < group.Count; k++)
                    {
                        foreach (Tile touch in links[group[k]])
                        {
                            if (!column.Contains(touch))
                            {
                                column.Add(touch);
                                group.Add(touch);
                            }
                        }
                    }
                    // A group of more than 10 rooms, or one holding a room whose doorways sit at
                    // different heights, stays where it is even though the patch moves.
                    if (group.Count > MaxCarried || group.Exists(t => TwoLevel(t)))
                    {
                        continue;
                    }
                    moving.AddRange(group);
                }
                moving.RemoveAll(t => anchored.Contains(t));

                // Every tile that is not moving, anchored tiles and skipped groups included, is
                // checked for overlap and doorway steps.
                HashSet<Tile> still = new HashSet<Tile>(tiles);
                still.ExceptWith(moving);
                float desired = amount;
                // Room only ever returns 0 or MaxShift, and every rolled magnitude is below
                // MaxShift, so this clamp either keeps the amount or zeroes it.
                float room = Room(moving, still, before, t => CurrentShift(t, shift), desired > 0);
                if (room < Mathf.Abs(amount))
                {
                    amount = Mathf.Sign(amount) * room;
                }
                // Reached only when Room returned 0, since rolled magnitudes are at least 0.20 m.
                // The patch then tries the full rolled amount in the other direction, and is
                // skipped when both directions are blocked.
                if (Mathf.Abs(amount) < 0.17f)
                {
                    float free = Room(moving, still, before, t => CurrentShift(t, shift),
                        desired < 0f);
                    if (free < 0.17f)
                    {
                        Plugin.Log.LogWarning($"[Elevation] patch {i} at " +
                            $"{seed.name.Replace("(Clone)", "")}: no room to move " +
                            $"({room:0.00} m up/down, {free:0.00} m the other way).");
                        continue;
                    }
                    amount = -desired;
                }
                // Example: a moving room at 0 beside a still room already raised 0.50 m, with
                // amount -0.30, gives a 0.80 m step. Flipping to +0.30 gives 0.20 m, and the flip
                // is taken if nothing above blocks it.
                if (Sep(amount, moving, still, links, t => CurrentShift(t, shift)) > 0.64f)
                {
                    // The flip needs both a step of at most 0.64 m and clearance in the new
                    // direction; amount < 0 asks Room about moving up because the flipped amount
                    // is positive.
                    if (Sep(-amount, moving, still, links, t => CurrentShift(t, shift)) <= 0.64f
                        && Room(moving, still, before, t => CurrentShift(t, shift), amount < 0)
                        >= Mathf.Abs(amount))
                    {
                        amount = -amount;
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[Elevation] patch {i} at " +
                            $"{seed.name.Replace("(Clone)", "")}: skipped, a step would pass " +
                            $"{MaxShift:0.00} m.");
                        continue;
                    }
                }

                foreach (Tile tile in moving)
                {
                    // Shifts add up, so a tile caught in several patches ends at the sum of their
                    // amounts.
                    shift[tile] = CurrentShift(tile, shift) + amount;
                }
                // The full moving set, carried groups included, is where the next patch of the
                // same biome may start.
                previous = moving;
                moved++;
                Plugin.Log.LogWarning($"[Elevation] patch {i} ({bid}): {(amount > 0 ? "up" : "down")} " +
                    $"{Mathf.Abs(amount):0.00} m, {grown.Count} Level 0 room(s) at its core " +
                    $"({string.Join(", ", new List<Tile>(grown).ConvertAll(t => t.name.Replace("(Clone)", "")))}), " +
                    $"{moving.Count} room(s) moving in all.");
            }
            if (moved == 0)
            {
                return;
            }

            foreach (KeyValuePair<Tile, float> entry in shift)
            {
                // An offset that cancelled out to under 0.01 m leaves the tile and its bounds
                // untouched and keeps it out of Shifted.
                if (Mathf.Abs(entry.Value) < 0.01f)
                {
                    continue;
                }
                Tile tile = entry.Key;
                // Read before the move so that RefreshBounds can tell whether the tile's Bounds
                // followed the transform.
                Bounds bounds = tile.Bounds;
                tile.transform.position += Vector3.up * entry.Value;
                RefreshBounds(tile, bounds, entry.Value);
                Shifted[tile] = entry.Value;
            }
            // Pushes the new transforms to the physics scene before the sealing pass adds or
            // places any collider.
            Physics.SyncTransforms();

            int steps = 0;
            int beside = 0;
            int stripped = 0;
            // Each connection is seen from both of its doorways; marking both halves makes sure it
            // is handled once.
            HashSet<Doorway> done = new HashSet<Doorway>();
            foreach (Tile tile in tiles)
            {
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    Doorway other = doorway.ConnectedDoorway;
                    if (other == null || done.Contains(doorway) || done.Contains(other))
                    {
                        continue;
                    }
                    done.Add(doorway);
                    done.Add(other);

                    // A door kept in the doorway rides the higher floor.
                    GameObject door = doorway.UsedDoorPrefabInstance != null
                        ? doorway.UsedDoorPrefabInstance : other.UsedDoorPrefabInstance;
                    // Door handling runs before the 0.02 m level check, so on a level doorway a
                    // kept door is only set to the doorways' common height.
                    float highDoorY = Mathf.Max(doorway.transform.position.y,
                        other.transform.position.y);
                    // A cased door across a height change is taken off where that is possible.
                    if (door != null && Mathf.Abs(other.transform.position.y
                        - doorway.transform.position.y) >= 0.02f && Cased(door)
                        && DoorwayJoins.StripDoor(doorway, other, door))
                    {
                        door = null;
                        stripped++;
                    }
                    if (door != null)
                    {
                        Vector3 jamb = door.transform.position;
                        jamb.y = highDoorY;
                        door.transform.position = jamb;
                    }

                    // A positive offset means the connected doorway sits higher, which makes this
                    // doorway the low side.
                    float offset = other.transform.position.y - doorway.transform.position.y;
                    if (Mathf.Abs(offset) < 0.02f)
                    {
                        continue;
                    }
                    Doorway low = offset > 0 ? doorway : other;
                    Doorway high = offset > 0 ? other : doorway;
                    // Where both doorways report their reach, the step is built later; otherwise the
                    // seal carries its own walls, unless a door is kept there.
                    bool besideDoor = door == null && DoorwaySizes.Reach(low, out _, out float up)
                        && DoorwaySizes.Reach(high, out _, out up);
                    // Walls and cap are built only when no door is kept and no reach is reported;
                    // the slope or link up from the low floor is built in every case.
                    Seal(low, high, Mathf.Abs(offset), door == null && !besideDoor);
                    if (besideDoor)
                    {
                        PendingSteps.Add((low, high, Mathf.Abs(offset)));
                    }
                    steps++;
                    if (door != null)
                    {
                        beside++;
                    }
                }
            }
            // Syncs the colliders that the seals just added.
            Physics.SyncTransforms();
            Plugin.Log.LogWarning($"[Elevation] {Shifted.Count} room(s) moved, {steps} doorway step(s) " +
                $"({beside} with a door riding the higher floor, {stripped} house door(s) taken off).");
        }

        private static float CurrentShift(Tile t, Dictionary<Tile, float> shift)
        {
            // A tile not yet in any patch has an offset of 0.
            return shift.TryGetValue(t, out float s) ? s : 0f;
        }

        // The largest height difference the patch would leave at a doorway to a room that stays.
        private static float Sep(float d, List<Tile> moving, HashSet<Tile> still,
            Dictionary<Tile, List<Tile>> links, System.Func<Tile, float> cur)
        {
            // Only doorways from a moving tile to a still tile count, since tiles moving together
            // keep their relative height. Example: cur(m) 0.3, d 0.4 and a still neighbour at 0
            // give 0.7.
            float widest = 0f;
            foreach (Tile m in moving)
            {
                foreach (Tile n in links[m])
                {
                    if (still.Contains(n))
                    {
                        widest = Mathf.Max(widest, Mathf.Abs(cur(m) + d - cur(n)));
                    }
                }
            }
            return widest;
        }

        private static bool IsLevel0Room(Tile t)
        {
            // The biome must be one of the three Level 0 ids, and every doorway must lie within
            // 0.05 m of the tile origin's height, so a room that already spans two floors is never
            // chosen.
            BiomeDef biome = TileFactory.BiomeOf(t.gameObject);
            if (biome == null || (biome.Id != "L0" && biome.Id != "L0D" && biome.Id != "HOME"))
            {
                return false;
            }
            float y = t.transform.position.y;
            foreach (Doorway d in t.GetComponentsInChildren<Doorway>(true))
            {
                if (Mathf.Abs(d.transform.position.y - y) > 0.05f)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool TwoLevel(Tile t)
        {
            // Same flat-doorway test as IsLevel0Room but inverted and without the biome check; a
            // tile with no doorways counts as single-level.
            float y = t.transform.position.y;
            foreach (Doorway d in t.GetComponentsInChildren<Doorway>(true))
            {
                if (Mathf.Abs(d.transform.position.y - y) > 0.05f)
                {
                    return true;
                }
            }
            return false;
        }

        // The tile transform stands in for neither the room's body nor the rendered mesh, so
        // everything that asks whether two rooms touch uses the rendered and collision extent.
        private static Bounds Extent(Tile t)
        {
            bool any = false;
            // Renderer bounds come first, then non-trigger colliders, all merged; the starting box
            // is replaced rather than grown, so the tile origin is not forced into the result.
            Bounds box = new Bounds(t.transform.position, Vector3.zero);
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { box = r.bounds; any = true; } else { box.Encapsulate(r.bounds); }
            }
            foreach (Collider col in t.GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger)
                {
                    continue;
                }
                if (!any) { box = col.bounds; any = true; } else { box.Encapsulate(col.bounds); }
            }
            // Falls back to the tile's own Bounds only when it has no renderer and no solid
            // collider.
            return any ? box : t.Bounds;
        }

        // How far the patch can be shifted in the wanted direction: the full MaxShift, or nothing
        // when a room that stays overlaps a moving one from that side.
        private static float Room(List<Tile> moving, HashSet<Tile> stay,
            Dictionary<Tile, Bounds> box, System.Func<Tile, float> cur, bool up)
        {
            float limit = MaxShift;
            foreach (Tile m in moving)
            {
                // Both boxes use the bounds recorded before any move plus each tile's offset so
                // far; the new amount itself is not added.
                Bounds a = box[m];
                a.center += Vector3.up * cur(m);
                foreach (Tile s in stay)
                {
                    Bounds b = box[s];
                    b.center += Vector3.up * cur(s);
                    // A pair that does not overlap in x and z cannot block a vertical move; the
                    // 0.02 m slack keeps rooms that merely touch walls from counting.
                    if (b.min.x >= a.max.x - 0.02f || b.max.x <= a.min.x + 0.02f
                        || b.min.z >= a.max.z - 0.02f || b.max.z <= a.min.z + 0.02f)
                    {
                        continue;
                    }
                    // An upward move is blocked by a staying room whose bottom lies above the
                    // moving room's centre, and a downward move by one whose top lies below it.
                    // Example: a moving box from y 0 to 3 (centre 1.5) under a staying box from y
                    // 3 to 6 over the same area blocks up but not down.
                    if (up && b.min.y > a.center.y)
                    {
                        return 0f;
                    }
                    if (!up && b.max.y < a.center.y)
                    {
                        return 0f;
                    }
                }
            }
            return Mathf.Max(0f, limit);
        }

        // When the tile's bounds do not follow the move, the matching Bounds fields of its
        // placement data are shifted by hand.
        private static void RefreshBounds(Tile t, Bounds before, float dy)
        {
            Bounds now = t.Bounds;
            // If Tile.Bounds moved by dy to within 0.01 m, the bounds follow the transform and
            // nothing needs patching.
            if (Mathf.Abs(now.center.y - before.center.y - dy) < 0.01f)
            {
                if (!boundsLogged)
                {
                    boundsLogged = true;
                    Plugin.Log.LogInfo("[Elevation] room bounds follow the room.");
                }
                return;
            }
            object p = t.Placement;
            if (p == null)
            {
                return;
            }
            int moved = 0;
            // Reflects over every instance field of the placement object, public or not, and
            // touches only fields of type Bounds.
            foreach (FieldInfo f in p.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.FieldType != typeof(Bounds))
                {
                    continue;
                }
                Bounds b = (Bounds)f.GetValue(p);
                // Only fields whose centre matched the pre-move bounds to within 0.01 m are taken
                // as this tile's bounds; the rest are left alone.
                if ((b.center - before.center).sqrMagnitude > 0.0001f)
                {
                    continue;
                }
                b.center += Vector3.up * dy;
                f.SetValue(p, b);
                moved++;
            }
            // Logged once per process, reporting how many fields moved and how far Tile.Bounds
            // shifted afterwards.
            if (!boundsLogged)
            {
                boundsLogged = true;
                Plugin.Log.LogWarning($"[Elevation] room bounds were stored: {moved} field(s) moved with " +
                    $"the room (now {t.Bounds.center.y - before.center.y:0.00} m).");
            }
        }

        private static bool HasEntrance(Tile t)
        {
            // Searches every descendant, inactive ones included, for the entrance slot by exact
            // name.
            foreach (Transform child in t.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "Slot_MainEntrance")
                {
                    return true;
                }
            }
            return false;
        }

        // Seals a height change at a doorway: optionally the walls and cap, and always a walkable
        // link from the lower floor to the higher one.
        private static void Seal(Doorway lo, Doorway hi, float h, bool geometry)
        {
            // The root sits at the low doorway's origin on its layer, so every part and collider
            // below is laid out in that doorway's local space.
            GameObject root = new GameObject("BR_ElevSeal");
            root.layer = lo.gameObject.layer;
            root.transform.SetParent(lo.transform, false);
            if (geometry)
            {
                // A fixed opening span of -1.70 to 1.70 m, with the header base at 3.6 m.
                SealGeometry(lo, hi, h, -1.70f, 1.70f, 3.6f, root);
            }
            // The link runs from 1.1 m before the doorway to 1.1 m past it, each end 0.05 m above
            // its floor, with the far end raised by the rise. Example: h 0.40 gives a 2.2 m run
            // climbing 0.40 m, which StepLink turns into a slope.
            StepLink(root.transform,
                lo.transform.TransformPoint(new Vector3(0f, 0.05f, -1.1f)),
                lo.transform.TransformPoint(new Vector3(0f, h + 0.05f, 1.1f)));
        }

        // The seal itself: a riser across the doorway, a cap across its top and, unless the doorway
        // is marked with an arch, a header above the opening, built in the jamb's own space so any
        // doorway type can use it.
        internal static void SealGeometry(Doorway lo, Doorway hi,
            float h, float xl, float xr, float topY, GameObject root = null)
        {
            // Without a given root, a fresh one is made under the low doorway the same way Seal
            // does it.
            if (root == null)
            {
                root = new GameObject("BR_ElevSeal");
                root.layer = lo.gameObject.layer;
                root.transform.SetParent(lo.transform, false);
            }
            (string wallKey, float depth, float topZ) = Info(hi);
            (string lowWall, float lowDepth, float lowTopZ) = Info(lo);
            BiomeDef highBiome = TileFactory.BiomeOf(hi.GetComponentInParent<Tile>()?.gameObject);
            BiomeDef lowBiome = TileFactory.BiomeOf(lo.GetComponentInParent<Tile>()?.gameObject);
            // The wall key comes first from the higher doorway's DoorInfo, then from the lower
            // one's (taking its depth and top too), then from the biomes' wall keys, then l0_wall.
            // The lower side's wall falls back the same way toward the high side.
            if (wallKey == null)
            {
                wallKey = lowWall ?? highBiome?.WallKey ?? lowBiome?.WallKey ?? "l0_wall";
                if (lowWall != null) { depth = lowDepth; topZ = lowTopZ; }
            }
            if (lowWall == null) { lowWall = lowBiome?.WallKey ?? wallKey; lowDepth = depth; lowTopZ = topZ; }
            // The cap sits 0.01 m under the higher floor's level, so it takes the higher room's
            // floor key, or l0_carpet when that room has no biome.
            string floorKey = highBiome != null ? highBiome.FloorKey : "l0_carpet";
            float left = xl - Clearance;
            float right = xr + Clearance;

            MeshBuilder riser = new MeshBuilder();
            // The riser face sits just in front of the doorway plane (z 0.004) facing -z, across
            // the widened span, from 0.03 m under the low floor up to the rise.
            riser.WallRect(new Vector3(0f, 0f, 0.004f), -Vector3.forward, left, right,
                -0.030f, h, depth, 2.0f, topZ, 0f);
            // Two end faces close the riser at each edge, from z 0.004 to 0.12, each with its
            // normal pointing away from the span's centre.
            foreach (float x in new[] { left, right })
            {
                riser.Quad(new Vector3(x, -0.03f, 0.004f), new Vector3(x, h, 0.004f),
                    new Vector3(x, h, 0.12f), new Vector3(x, -0.03f, 0.12f),
                    new Vector3(Mathf.Sign(x - (left + right) / 2f), 0f, 0f), Vector2.zero,
                    new Vector2(0f, h / 2f), new Vector2(0.06f, h / 2f), new Vector2(0.06f, 0f));
            }
            MeshBuilder top = new MeshBuilder();
            // The cap covers the riser's top from z 0.004 to 0.12, 0.01 m below the rise.
            float lift = h - 0.01f;
            top.Quad(new Vector3(left, lift, 0.004f), new Vector3(left, lift, 0.12f),
                new Vector3(right, lift, 0.12f), new Vector3(right, lift, 0.004f),
                Vector3.up, new Vector2(left / 2f, 0f), new Vector2(left / 2f, 0.06f),
                new Vector2(right / 2f, 0.06f), new Vector2(right / 2f, 0f));

            MeshBuilder header = new MeshBuilder();
            // The header spans the opening plus 0.03 m on each side and fills a band of height h
            // directly over topY, just behind the doorway plane. Its v coordinate is height
            // divided by the low doorway's top, which Info keeps above 0.01.
            float inner = xl - 0.03f;
            float outer = xr + 0.03f;
            // Header above the opening, facing out of the jamb.
            header.Quad(new Vector3(outer, topY, -0.001f), new Vector3(outer, topY + h, -0.001f),
                new Vector3(inner, topY + h, -0.001f), new Vector3(inner, topY, -0.001f),
                Vector3.forward, new Vector2((lowDepth + inner) / 2f, topY / lowTopZ),
                new Vector2((lowDepth + inner) / 2f, (topY + h) / lowTopZ),
                new Vector2((lowDepth + outer) / 2f, (topY + h) / lowTopZ),
                new Vector2((lowDepth + outer) / 2f, topY / lowTopZ));

            // An arch mark on the low doorway drops both the header mesh and its collider.
            bool arch = lo.transform.Find(ArchMarkName) != null;
            // Fallback keys: the riser uses a biome wall key, the cap uses the lower room's floor
            // or l0_carpet, and the header uses a biome wall key; Part falls back further if
            // needed.
            Part(root, "BR_ElevRiser", wallKey, riser, highBiome?.WallKey ?? lowBiome?.WallKey);
            Part(root, "BR_ElevTop", floorKey, top, lowBiome?.FloorKey ?? "l0_carpet");
            if (!arch)
            {
                Part(root, "BR_ElevHeader", lowWall ?? wallKey, header, lowBiome?.WallKey ?? highBiome?.WallKey);
            }
            // Solid box behind the riser faces. Example: h 0.40 with the default span gives a box
            // 4.00 m wide, 0.40 m tall and 0.12 m deep, centred at height 0.20.
            AddBox(root, new Vector3((left + right) / 2f, h / 2f, 0.06f),
                new Vector3(right - left, h, 0.12f));
            if (!arch)
            {
                // The header collider spans the unwidened opening, sits 0.05 m on the low side of
                // the plane and reaches from topY to topY + h.
                AddBox(root, new Vector3((xl + xr) / 2f, topY + h / 2f, -0.05f),
                    new Vector3(xr - xl, h, 0.10f));
            }
        }

        // A walkable link between two floors: up to SlopeMaxStep a hidden slope with a collider
        // underneath, beyond that a bidirectional nav link for each agent type.
        internal static void StepLink(Transform parent, Vector3 a, Vector3 b, float width = 2.4f)
        {
            // The endpoints are ordered by height so the slope always climbs from low to high,
            // whichever order the caller passed them in.
            Vector3 low = a.y <= b.y ? a : b;
            Vector3 high = a.y <= b.y ? b : a;
            float rise = high.y - low.y;

            if (rise <= SlopeMaxStep)
            {
                // A plane from the lower floor up onto the higher one, so the step reads as a ramp
                // rather than a ledge.
                Vector3 along = high - low;
                along.y = 0f;
                // With the two points stacked straight above each other there is no direction to
                // slope along, so even a small rise falls through to nav links.
                if (along.sqrMagnitude > 0.0001f)
                {
                    along.Normalize();
                    // The crest lies 0.12 m past the midpoint, 0.05 m under the high point. The
                    // foot lies at least 1.1 m back along the same line (1.75 times the rise when
                    // that is longer), 0.05 m under the low point. Example: Seal's 2.2 m run with
                    // a 0.40 m rise gives a 1.1 m run climbing 0.40 m.
                    Vector3 crest = (low + high) / 2f + along * 0.12f;
                    crest.y = high.y - 0.05f;
                    Vector3 foot = crest - along * Mathf.Max(1.1f, rise * 1.75f);
                    foot.y = low.y - 0.05f;
                    Vector3 axis = crest - foot;
                    // Uses the Room layer when the project defines one, else the parent's layer.
                    int stair = LayerMask.NameToLayer("Room");
                    GameObject host = new GameObject("BR_ElevLink_Slope");
                    host.layer = stair >= 0 ? stair : parent.gameObject.layer;
                    host.transform.SetParent(parent, true);
                    // Centred between foot and crest and turned so that local z runs up the slope;
                    // the deck below is laid out along that axis.
                    host.transform.SetPositionAndRotation((foot + crest) / 2f,
                        Quaternion.LookRotation(axis.normalized, Vector3.up));
                    float deckWide = Mathf.Max(0.5f, width);
                    float deckLong = axis.magnitude;
                    BoxCollider deck = host.AddComponent<BoxCollider>();
                    // The collider is 0.06 m thick with its top face on the slope plane, so
                    // anything standing on it rests on the plane itself.
                    deck.center = new Vector3(0f, -0.03f, 0f);
                    deck.size = new Vector3(deckWide, 0.06f, deckLong);
                    MeshBuilder mesh = new MeshBuilder();
                    mesh.Quad(
                        new Vector3(-deckWide / 2f, 0f, -deckLong / 2f),
                        new Vector3(-deckWide / 2f, 0f, deckLong / 2f),
                        new Vector3(deckWide / 2f, 0f, deckLong / 2f),
                        new Vector3(deckWide / 2f, 0f, -deckLong / 2f),
                        Vector3.up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                    host.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(host, mesh.ToMesh("BR_ElevSlope"));
                    MeshRenderer render = host.AddComponent<MeshRenderer>();
                    // The quad matches the collider's top but is never drawn: rendering is forced
                    // off, the material is invisible and shadows are disabled.
                    render.sharedMaterial = MaterialLibrary.Get("feat_invisible");
                    render.forceRenderingOff = true;
                    render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    render.receiveShadows = false;
                    return;
                }
            }

            // One link per agent type.
            int links = NavMesh.GetSettingsCount();
            for (int i = 0; i < links; i++)
            {
                GameObject host = new GameObject("BR_ElevLink_" + i);
                host.transform.SetParent(parent, false);
                // Pinned to identity and updated straight away so the world-space endpoints hold.
                host.transform.position = Vector3.zero;
                host.transform.rotation = Quaternion.identity;
                NavMeshLink link = host.AddComponent<NavMeshLink>();
                link.agentTypeID = NavMesh.GetSettingsByIndex(i).agentTypeID;
                // NavMeshLink points are read in the host's local space, which the identity pose
                // above makes equal to world space.
                link.startPoint = a;
                link.endPoint = b;
                link.width = Mathf.Max(0.5f, width);
                link.bidirectional = true;
                link.UpdateLink();
            }
        }

        private static (string wall, float depth, float topZ) Info(Doorway d)
        {
            // Only direct children are scanned, and the first DoorInfo child that parses wins.
            foreach (Transform child in d.transform)
            {
                if (!child.name.StartsWith("DoorInfo|"))
                {
                    continue;
                }
                // The name after the prefix is split on '|' into wall key, depth and top height;
                // extra fields are ignored, and invariant culture makes '.' the decimal point.
                string[] a = child.name.Substring("DoorInfo|".Length).Split('|');
                var ic = System.Globalization.CultureInfo.InvariantCulture;
                if (a.Length >= 3
                    && float.TryParse(a[1], System.Globalization.NumberStyles.Float, ic, out float depth)
                    && float.TryParse(a[2], System.Globalization.NumberStyles.Float, ic, out float topZ))
                {
                    // A top of 0.01 or less is replaced by 4, so it stays usable as a divisor.
                    return (a[0], depth, topZ > 0.01f ? topZ : 4f);
                }
            }
            // Without a usable DoorInfo: a null wall key, zero depth and the default top of 4.
            return (null, 0f, 4f);
        }

        private static void Part(GameObject root, string name, string key, MeshBuilder mb,
            string fallback = null)
        {
            // Materials are tried in order: key, then fallback, then l0_carpet for the cap or
            // l0_wallpaper for any other part. A warning is logged only when a key was given and
            // not found.
            Material mat = key != null ? MaterialLibrary.Get(key) : null;
            if (mat == null && fallback != null)
            {
                mat = MaterialLibrary.Get(fallback);
            }
            if (mat == null)
            {
                mat = MaterialLibrary.Get(name == "BR_ElevTop" ? "l0_carpet" : "l0_wallpaper");
                if (key != null)
                {
                    Plugin.Log.LogWarning($"[Elevation] {name}: no material '{key}', used a fallback.");
                }
            }
            // Nothing is created when no material resolves or the mesh is empty.
            if (mat == null || mb.IsEmpty)
            {
                return;
            }
            // Each part is a child of root on root's layer with no local offset, so its vertices
            // stay in the doorway's space.
            GameObject part = new GameObject(name);
            part.layer = root.layer;
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(part, mb.ToMesh(name));
            part.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        private static void AddBox(GameObject root, Vector3 c, Vector3 size)
        {
            // A child holding only a collider; c is the box centre in root's local space and size
            // is its full extent.
            GameObject box = new GameObject("BR_ElevCollider");
            box.layer = root.layer;
            box.transform.SetParent(root.transform, false);
            box.transform.localPosition = c;
            box.AddComponent<BoxCollider>().size = size;
        }
    }
}
