// Stand-in for DunGen's DungeonGenerator (DunGen is not available here). From the flow it lays out a main
// path of Length x LengthMultiplier tiles (start node, the lines' archetypes with the flow's labelled nodes
// where they stand, goal node), then each line's branches, each tile joined doorway to doorway to the one
// before it so that the two doorways meet face to face with matching sockets, and no tile overlapping
// another. Injection rules put their tile set at a depth in their range; global props keep as many per group
// as the flow asks. The layout is worked out on proxies (TileProxy, DoorwayProxy) and then instantiated
// under a new Dungeon object under Root. Seeded by Seed, so the same seed gives the same dungeon.
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DunGen
{
    /// <summary>
    /// DunGen's enum also has TileInjection and BranchPruning, reported between PreProcessing and
    /// InstantiatingTiles. This stub has neither, so those stages are never reported and no
    /// branches are pruned.
    /// </summary>
    public enum GenerationStatus
    {
        NotStarted,
        PreProcessing,
        MainPath,
        Branching,
        InstantiatingTiles,
        PostProcessing,
        Complete,
        Failed,
    }

    public delegate void GenerationStatusDelegate(DungeonGenerator generator, GenerationStatus status);

    public class DungeonGenerator
    {
        public int Seed;
        public bool ShouldRandomizeSeed = true;
        public int MaxAttemptCount = 20;
        public float LengthMultiplier = 1f;
        public DungeonFlow DungeonFlow;
        public GameObject Root;

        public Dungeon CurrentDungeon { get; private set; }
        public GenerationStatus Status { get; private set; }
        public event GenerationStatusDelegate OnGenerationStatusChanged;

        public bool Generate()
        {
            if (ShouldRandomizeSeed) Seed = new System.Random().Next();
            // The same Seed gives the same layout on every run of this stub, but not the layout
            // DunGen builds from it, since each tile, doorway and branch here is chosen by this
            // stub's own sequence of draws.
            var random = new System.Random(Seed);
            ChangeStatus(GenerationStatus.PreProcessing);
            if (CurrentDungeon != null) Object.DestroyImmediate(CurrentDungeon.gameObject);
            CurrentDungeon = null;
            if (DungeonFlow == null)
            {
                Debug.LogError("DunGen: no dungeon flow to generate from.");
                ChangeStatus(GenerationStatus.Failed);
                return false;
            }

            // Each prefab is read into a proxy once per generation; placements copy it.
            var templates = new Dictionary<GameObject, TileProxy>();
            Layout layout = null;
            for (int attempt = 0; attempt < MaxAttemptCount && layout == null; attempt++)
            {
                var candidate = new Layout(this, random, templates);
                if (candidate.Build()) layout = candidate;
            }
            if (layout == null)
            {
                Debug.LogError($"DunGen: no layout found for {DungeonFlow.name} in {MaxAttemptCount} attempts (seed {Seed}).");
                ChangeStatus(GenerationStatus.Failed);
                return false;
            }

            ChangeStatus(GenerationStatus.InstantiatingTiles);
            CurrentDungeon = layout.Instantiate();
            ChangeStatus(GenerationStatus.PostProcessing);
            layout.PlaceGlobalProps(CurrentDungeon);
            ChangeStatus(GenerationStatus.Complete);
            return true;
        }

        internal void ChangeStatus(GenerationStatus status)
        {
            if (Status == status) return;
            Status = status;
            OnGenerationStatusChanged?.Invoke(this, status);
        }

        /// <summary>One attempt at a layout, on proxies.</summary>
        private sealed class Layout
        {
            // Tiles that touch (at a doorway) share a face; deeper overlaps than this are rejected.
            const float OverlapThreshold = 0.01f;
            const float DoorwayMatchDistance = 0.05f;
            const int MaxBacktracks = 50;
            const int MaxTileTries = 10;

            readonly DungeonGenerator generator;
            readonly DungeonFlow flow;
            readonly System.Random random;
            readonly Dictionary<GameObject, TileProxy> templates;
            readonly List<TileProxy> tiles = new List<TileProxy>();
            readonly List<TileProxy> mainPath = new List<TileProxy>();
            readonly Dictionary<TileProxy, TileInjectionRule> injectedBy = new Dictionary<TileProxy, TileInjectionRule>();
            readonly List<TileInjectionRule> branchRules = new List<TileInjectionRule>();

            struct Step
            {
                public GraphNode Node;
                public GraphLine Line;
                public DungeonArchetype Archetype;
                public List<TileSet> LineTileSets;
                public TileInjectionRule Rule;
            }

            public Layout(DungeonGenerator generator, System.Random random, Dictionary<GameObject, TileProxy> templates)
            {
                this.generator = generator;
                flow = generator.DungeonFlow;
                this.random = random;
                this.templates = templates;
            }

            public bool Build()
            {
                generator.ChangeStatus(GenerationStatus.MainPath);
                if (!BuildMainPath()) return false;
                generator.ChangeStatus(GenerationStatus.Branching);
                BuildBranches();
                foreach (var rule in flow.TileInjectionRules)
                    if (rule != null && rule.IsRequired && rule.TileSet != null && !injectedBy.ContainsValue(rule)) return false;
                JoinTouchingDoorways();
                return true;
            }

            // ---- Main path ---------------------------------------------------------------------

            bool BuildMainPath()
            {
                var nodes = flow.Nodes.OrderBy(n => n.Position).ToList();
                GraphNode start = nodes.FirstOrDefault(n => n.NodeType == NodeType.Start);
                GraphNode goal = nodes.LastOrDefault(n => n.NodeType == NodeType.Goal);
                var middle = nodes.Where(n => n != start && n != goal).ToList();
                int length = Mathf.RoundToInt(flow.Length.GetRandom(random) * generator.LengthMultiplier);
                length = Mathf.Max(length, middle.Count + 2);

                // What each step of the path takes its tiles from: a node, or the archetype chosen for its line.
                var steps = new Step[length];
                var lineArchetypes = new Dictionary<GraphLine, DungeonArchetype>();
                int nextNode = 0;
                for (int i = 0; i < length; i++)
                {
                    float depth = Depth(i, length);
                    if (i == 0 && start != null) steps[i].Node = start;
                    else if (i == length - 1 && goal != null) steps[i].Node = goal;
                    else if (nextNode < middle.Count && (middle[nextNode].Position <= depth || length - 1 - i <= middle.Count - nextNode))
                        steps[i].Node = middle[nextNode++];
                    else
                    {
                        GraphLine line = flow.GetLineAtDepth(depth);
                        DungeonArchetype archetype = null;
                        if (line != null && !lineArchetypes.TryGetValue(line, out archetype))
                        {
                            archetype = line.DungeonArchetypes.Count > 0 ? line.DungeonArchetypes[random.Next(line.DungeonArchetypes.Count)] : null;
                            lineArchetypes[line] = archetype;
                        }
                        steps[i].Line = line;
                        steps[i].Archetype = archetype;
                        steps[i].LineTileSets = archetype != null ? archetype.TileSets : new List<TileSet>();
                    }
                    if (steps[i].Node != null)
                    {
                        steps[i].LineTileSets = steps[i].Node.TileSets;
                        // A node inside a line counts as part of it for branching and sections.
                        steps[i].Line = flow.GetLineAtDepth(depth);
                    }
                }

                // Injection rules meant for the main path take a step on a line within their depth range.
                foreach (var rule in flow.TileInjectionRules)
                {
                    if (rule == null || rule.TileSet == null) continue;
                    bool onMainPath = rule.CanAppearOnMainPath && (!rule.CanAppearOnBranchPath || random.NextDouble() < 0.5);
                    if (!onMainPath)
                    {
                        if (rule.CanAppearOnBranchPath) branchRules.Add(rule);
                        continue;
                    }
                    int wanted = Mathf.RoundToInt(rule.NormalizedPathDepth.GetRandom(random) * (length - 1));
                    for (int offset = 0; offset < length; offset++)
                    {
                        int k = FreeInjectionStep(steps, rule, wanted + offset, length);
                        if (k < 0) k = FreeInjectionStep(steps, rule, wanted - offset, length);
                        if (k < 0) continue;
                        steps[k].Rule = rule;
                        break;
                    }
                }

                int backtracks = 0;
                for (int i = 0; i < length;)
                {
                    Step step = steps[i];
                    TileProxy previous = i > 0 ? mainPath[i - 1] : null;
                    float depth = Depth(i, length);
                    TileProxy tile = null;
                    if (step.Rule != null)
                    {
                        tile = AddTile(previous, new List<TileSet> { step.Rule.TileSet }, true, depth);
                        if (tile != null) injectedBy[tile] = step.Rule;
                    }
                    if (tile == null && (step.Rule == null || !step.Rule.IsRequired))
                        tile = AddTile(previous, step.LineTileSets, true, depth);
                    if (tile == null)
                    {
                        // Step back: take the previous tile away and try again from there.
                        if (i == 0 || ++backtracks > MaxBacktracks) return false;
                        i--;
                        RemoveTile(mainPath[i]);
                        mainPath.RemoveAt(i);
                        continue;
                    }
                    TilePlacementData placement = tile.Placement;
                    placement.IsOnMainPath = true;
                    placement.PathDepth = i;
                    placement.NormalizedPathDepth = depth;
                    placement.BranchDepth = 0;
                    placement.NormalizedBranchDepth = 0f;
                    placement.Archetype = step.Archetype;
                    placement.GraphNode = step.Node;
                    placement.GraphLine = step.Line;
                    mainPath.Add(tile);
                    i++;
                }
                return true;
            }

            static float Depth(int index, int length) => length > 1 ? index / (float)(length - 1) : 0f;

            static int FreeInjectionStep(Step[] steps, TileInjectionRule rule, int k, int length)
            {
                if (k < 1 || k > length - 2) return -1;
                if (steps[k].Node != null || steps[k].Rule != null) return -1;
                float depth = Depth(k, length);
                return InRange(rule.NormalizedPathDepth, depth, 0.5f / Mathf.Max(1, length - 1)) ? k : -1;
            }

            static bool InRange(FloatRange range, float value, float tolerance = 0.0001f)
                => value >= range.Min - tolerance && value <= range.Max + tolerance;

            // ---- Branches ----------------------------------------------------------------------

            void BuildBranches()
            {
                var roots = mainPath.Where(t => t.Placement.Archetype != null && t.Placement.GraphNode == null).ToList();
                if (roots.Count == 0) return;
                int branchId = 0;
                if (flow.BranchMode == BranchMode.Global)
                {
                    int count = flow.BranchCount.GetRandom(random);
                    for (int b = 0; b < count; b++)
                    {
                        TileProxy root = roots[random.Next(roots.Count)];
                        BuildBranch(root, root.Placement.Archetype, branchId++);
                    }
                    return;
                }
                foreach (var section in roots.GroupBy(t => t.Placement.GraphLine))
                {
                    var sectionTiles = section.ToList();
                    DungeonArchetype archetype = sectionTiles[0].Placement.Archetype;
                    int count = archetype.BranchCount.GetRandom(random);
                    for (int b = 0; b < count; b++)
                        BuildBranch(sectionTiles[random.Next(sectionTiles.Count)], archetype, branchId++);
                }
            }

            void BuildBranch(TileProxy root, DungeonArchetype archetype, int branchId)
            {
                int depth = archetype.BranchingDepth.GetRandom(random);
                TileProxy previous = root;
                for (int j = 0; j < depth; j++)
                {
                    float branchDepth = depth > 1 ? j / (float)(depth - 1) : 1f;
                    List<TileSet> sets = archetype.TileSets;
                    if (j == depth - 1 && archetype.BranchCapTileSets.Count > 0)
                        sets = archetype.BranchCapType == BranchCapType.InsteadOf
                            ? archetype.BranchCapTileSets
                            : archetype.TileSets.Concat(archetype.BranchCapTileSets).ToList();

                    TileProxy tile = null;
                    TileInjectionRule rule = branchRules.FirstOrDefault(r => !injectedBy.ContainsValue(r)
                        && InRange(r.NormalizedPathDepth, root.Placement.NormalizedPathDepth)
                        && InRange(r.NormalizedBranchDepth, branchDepth));
                    if (rule != null)
                    {
                        tile = AddTile(previous, new List<TileSet> { rule.TileSet }, false, branchDepth);
                        if (tile != null) injectedBy[tile] = rule;
                    }
                    if (tile == null) tile = AddTile(previous, sets, false, branchDepth);
                    if (tile == null) return;

                    TilePlacementData placement = tile.Placement;
                    placement.IsOnMainPath = false;
                    placement.PathDepth = root.Placement.PathDepth;
                    placement.NormalizedPathDepth = root.Placement.NormalizedPathDepth;
                    placement.BranchDepth = j;
                    placement.NormalizedBranchDepth = branchDepth;
                    placement.BranchId = branchId;
                    placement.Archetype = archetype;
                    placement.GraphLine = root.Placement.GraphLine;
                    previous = tile;
                }
            }

            // ---- Placing one tile ---------------------------------------------------------------

            TileProxy AddTile(TileProxy attachTo, List<TileSet> sets, bool onMainPath, float depth)
            {
                var pool = new List<(GameObjectChance chance, TileSet set, float weight)>();
                foreach (var set in sets)
                {
                    if (set == null) continue;
                    foreach (var chance in set.TileWeights.Weights)
                    {
                        if (chance == null || chance.Value == null) continue;
                        var tile = chance.Value.GetComponent<Tile>();
                        if (tile == null) continue;
                        float weight = chance.GetWeight(onMainPath, depth);
                        if (weight <= 0f || !RepeatAllowed(tile, chance.Value, attachTo)) continue;
                        pool.Add((chance, set, weight));
                    }
                }

                for (int tries = 0; tries < MaxTileTries && pool.Count > 0; tries++)
                {
                    int k = PickWeighted(pool.Select(p => p.weight).ToList());
                    var pick = pool[k];
                    pool.RemoveAt(k);
                    var proxy = new TileProxy(Template(pick.chance.Value));
                    proxy.Placement.TileSet = pick.set;
                    if (attachTo == null) proxy.PositionAt(Vector3.zero, Quaternion.identity);
                    else if (!TryAttach(attachTo, proxy, onMainPath)) continue;
                    tiles.Add(proxy);
                    return proxy;
                }
                return null;
            }

            TileProxy Template(GameObject prefab)
            {
                if (!templates.TryGetValue(prefab, out var template))
                    templates[prefab] = template = new TileProxy(prefab, null);
                return template;
            }

            bool RepeatAllowed(Tile tile, GameObject prefab, TileProxy attachTo)
            {
                switch (tile.RepeatMode)
                {
                    case TileRepeatMode.Disallow: return !tiles.Any(t => t.Prefab == prefab);
                    case TileRepeatMode.DisallowImmediate: return attachTo == null || attachTo.Prefab != prefab;
                    default: return true;
                }
            }

            /// <summary>Turns and moves the new tile so one of its doorways meets a free doorway of the tile before it.</summary>
            bool TryAttach(TileProxy from, TileProxy proxy, bool onMainPath)
            {
                var fromDoors = from.Doorways.Where(d => !d.Used && !d.IsDisabled).ToList();
                if (onMainPath && from.Exits.Count > 0) fromDoors = fromDoors.Where(d => from.Exits.Contains(d)).ToList();
                var toDoors = proxy.Doorways.Where(d => !d.IsDisabled).ToList();
                if (proxy.Entrances.Count > 0) toDoors = toDoors.Where(d => proxy.Entrances.Contains(d)).ToList();
                Shuffle(fromDoors);
                Shuffle(toDoors);
                // Straightening: by the archetype's chance the main path goes on through the doorway facing
                // away from the one it came in by.
                PathStraighteningSettings straighten = from.Placement.Archetype?.StraighteningSettings;
                DoorwayProxy cameIn = from.Doorways.FirstOrDefault(d => d.Used);
                if (onMainPath && cameIn != null && straighten != null && straighten.OverrideStraightenChance && random.NextDouble() < straighten.StraightenChance)
                    fromDoors = fromDoors.OrderBy(d => Vector3.Dot(d.Forward, cameIn.Forward)).ToList();

                foreach (var a in fromDoors)
                {
                    Vector3 facing = -a.Forward;
                    foreach (var b in toDoors)
                    {
                        if (!DoorwaySocket.CanSocketsConnect(a.Socket, b.Socket)) continue;
                        Vector3 localForward = b.LocalRotation * Vector3.forward;
                        Quaternion rotation = Quaternion.identity;
                        if (proxy.PrefabTile.AllowRotation)
                        {
                            Vector3 fromFlat = new Vector3(localForward.x, 0f, localForward.z);
                            Vector3 toFlat = new Vector3(facing.x, 0f, facing.z);
                            if (fromFlat.sqrMagnitude > 1e-6f && toFlat.sqrMagnitude > 1e-6f)
                                rotation = Quaternion.AngleAxis(Vector3.SignedAngle(fromFlat, toFlat, Vector3.up), Vector3.up);
                        }
                        if (Vector3.Dot(rotation * localForward, facing) < 0.99f) continue;
                        proxy.PositionAt(a.Position - rotation * b.LocalPosition, rotation);
                        if (Overlaps(proxy)) continue;
                        DoorwayProxy.Connect(a, b);
                        return true;
                    }
                }
                return false;
            }

            bool Overlaps(TileProxy proxy)
            {
                Bounds b = proxy.Placement.Bounds;
                foreach (var t in tiles)
                {
                    Bounds o = t.Placement.Bounds;
                    if (Mathf.Min(b.max.x, o.max.x) - Mathf.Max(b.min.x, o.min.x) > OverlapThreshold
                        && Mathf.Min(b.max.y, o.max.y) - Mathf.Max(b.min.y, o.min.y) > OverlapThreshold
                        && Mathf.Min(b.max.z, o.max.z) - Mathf.Max(b.min.z, o.min.z) > OverlapThreshold)
                        return true;
                }
                return false;
            }

            void RemoveTile(TileProxy tile)
            {
                foreach (var d in tile.Doorways) d.Disconnect();
                tiles.Remove(tile);
                injectedBy.Remove(tile);
            }

            /// <summary>Free doorways of different tiles that already meet face to face are joined by chance.</summary>
            void JoinTouchingDoorways()
            {
                for (int i = 0; i < tiles.Count; i++)
                    for (int j = i + 1; j < tiles.Count; j++)
                    {
                        TileProxy a = tiles[i], b = tiles[j];
                        Bounds near = a.Placement.Bounds;
                        near.Expand(DoorwayMatchDistance * 2f);
                        if (!near.Intersects(b.Placement.Bounds)) continue;
                        if (flow.RestrictConnectionToSameSection && a.Placement.GraphLine != b.Placement.GraphLine) continue;
                        foreach (var da in a.Doorways)
                        {
                            if (da.Used || da.IsDisabled) continue;
                            foreach (var db in b.Doorways)
                            {
                                if (db.Used || db.IsDisabled) continue;
                                if ((da.Position - db.Position).sqrMagnitude > DoorwayMatchDistance * DoorwayMatchDistance) continue;
                                if (Vector3.Dot(da.Forward, db.Forward) > -0.99f) continue;
                                if (!DoorwaySocket.CanSocketsConnect(da.Socket, db.Socket)) continue;
                                if (random.NextDouble() >= ConnectionChance(a.PrefabTile, b.PrefabTile)) continue;
                                DoorwayProxy.Connect(da, db);
                                break;
                            }
                        }
                    }
            }

            float ConnectionChance(Tile a, Tile b)
            {
                if (a.OverrideConnectionChance && b.OverrideConnectionChance) return Mathf.Min(a.ConnectionChance, b.ConnectionChance);
                if (a.OverrideConnectionChance) return a.ConnectionChance;
                if (b.OverrideConnectionChance) return b.ConnectionChance;
                return flow.DoorwayConnectionChance;
            }

            // ---- Building the dungeon ------------------------------------------------------------

            public Dungeon Instantiate()
            {
                var dungeonObject = new GameObject(string.IsNullOrEmpty(flow.name) ? "Dungeon" : flow.name);
                if (generator.Root != null) dungeonObject.transform.SetParent(generator.Root.transform, false);
                var dungeon = dungeonObject.AddComponent<Dungeon>();
                dungeon.DungeonFlow = flow;
                Transform parent = dungeonObject.transform;

                var doorwayOf = new Dictionary<DoorwayProxy, Doorway>();
                var placed = new List<(TileProxy proxy, Tile tile)>();
                foreach (var proxy in mainPath.Concat(tiles.Except(mainPath)))
                {
                    GameObject go = Object.Instantiate(proxy.Prefab, parent.TransformPoint(proxy.Placement.Position),
                        parent.rotation * proxy.Placement.Rotation, parent);
                    var tile = go.GetComponent<Tile>();
                    tile.Placement = new TilePlacementData(proxy.Placement) { Bounds = tile.Bounds };
                    Doorway[] prefabDoorways = proxy.Prefab.GetComponentsInChildren<Doorway>(true);
                    Doorway[] doorways = go.GetComponentsInChildren<Doorway>(true);
                    foreach (var d in proxy.Doorways)
                    {
                        int k = Array.IndexOf(prefabDoorways, d.DoorwayComponent);
                        if (k >= 0) doorwayOf[d] = doorways[k];
                    }
                    tile.AllDoorways.Clear();
                    tile.UsedDoorways.Clear();
                    tile.UnusedDoorways.Clear();
                    foreach (var d in doorways)
                    {
                        d.Tile = tile;
                        tile.AllDoorways.Add(d);
                    }
                    placed.Add((proxy, tile));
                }

                foreach (var (proxy, tile) in placed)
                {
                    foreach (var d in proxy.Doorways)
                    {
                        if (!d.Used || !doorwayOf.TryGetValue(d, out var doorway) || !doorwayOf.TryGetValue(d.ConnectedDoorway, out var other)) continue;
                        doorway.SetConnection(other);
                        tile.UsedDoorways.Add(doorway);
                    }
                    foreach (var doorway in tile.AllDoorways)
                        if (!tile.UsedDoorways.Contains(doorway)) tile.UnusedDoorways.Add(doorway);
                    dungeon.AddTile(tile);
                }

                foreach (var (_, tile) in placed)
                {
                    foreach (var doorway in tile.UsedDoorways)
                        if (doorway.ConnectedDoorway != null && doorway.UsedDoorPrefabInstance == null && doorway.ConnectedDoorway.UsedDoorPrefabInstance == null)
                            PlaceDoor(doorway, doorway.ConnectedDoorway);
                    foreach (var doorway in tile.UnusedDoorways) PlaceBlocker(doorway);
                }
                return dungeon;
            }

            /// <summary>A joined pair: connector objects on, blockers off, one door from the doorway of higher priority.</summary>
            void PlaceDoor(Doorway a, Doorway b)
            {
                foreach (var d in new[] { a, b })
                {
                    foreach (var o in d.BlockerSceneObjects) if (o != null) o.SetActive(false);
                    foreach (var o in d.ConnectorSceneObjects) if (o != null) o.SetActive(true);
                }
                Doorway chooser = b.DoorPrefabPriority > a.DoorPrefabPriority ? b : a;
                Doorway other = chooser == a ? b : a;
                GameObject prefab = Pick(chooser.ConnectorPrefabWeights) ?? Pick(other.ConnectorPrefabWeights);
                if (prefab == null) return;
                GameObject door = Object.Instantiate(prefab, chooser.transform.position, chooser.transform.rotation, chooser.transform);
                a.SetDoorInstance(door);
                b.SetDoorInstance(door);
            }

            /// <summary>An unused doorway: connector objects off, blockers on, and a blocker prefab if it has any.</summary>
            void PlaceBlocker(Doorway d)
            {
                foreach (var o in d.ConnectorSceneObjects) if (o != null) o.SetActive(false);
                foreach (var o in d.BlockerSceneObjects) if (o != null) o.SetActive(true);
                GameObject prefab = Pick(d.BlockerPrefabWeights);
                if (prefab != null) Object.Instantiate(prefab, d.transform.position, d.transform.rotation, d.transform);
            }

            /// <summary>Each global prop group keeps the flow's count of its props, picked by weight; the rest go.</summary>
            public void PlaceGlobalProps(Dungeon dungeon)
            {
                foreach (var settings in flow.GlobalProps)
                {
                    if (settings == null) continue;
                    var pool = new List<(GlobalProp prop, float weight)>();
                    foreach (var tile in dungeon.AllTiles)
                        foreach (var prop in tile.GetComponentsInChildren<GlobalProp>(true))
                        {
                            if (prop.PropGroupID != settings.ID) continue;
                            TilePlacementData p = tile.Placement;
                            float weight = p.IsOnMainPath ? prop.MainPathWeight : prop.BranchPathWeight;
                            if (prop.DepthWeightScale != null)
                                weight *= prop.DepthWeightScale.Evaluate(p.IsOnMainPath ? p.NormalizedPathDepth : p.NormalizedBranchDepth);
                            pool.Add((prop, weight));
                        }
                    int count = settings.Count != null ? settings.Count.GetRandom(random) : 1;
                    var keep = new HashSet<GlobalProp>();
                    var candidates = pool.Where(x => x.weight > 0f).ToList();
                    while (keep.Count < count && candidates.Count > 0)
                    {
                        int k = PickWeighted(candidates.Select(x => x.weight).ToList());
                        keep.Add(candidates[k].prop);
                        candidates.RemoveAt(k);
                    }
                    foreach (var (prop, _) in pool)
                        if (!keep.Contains(prop)) Object.DestroyImmediate(prop.gameObject);
                }
            }

            // ---- Random helpers -----------------------------------------------------------------

            int PickWeighted(List<float> weights)
            {
                float total = weights.Sum();
                if (total <= 0f) return random.Next(weights.Count);
                float roll = (float)random.NextDouble() * total;
                for (int i = 0; i < weights.Count; i++)
                {
                    roll -= weights[i];
                    if (roll < 0f) return i;
                }
                return weights.Count - 1;
            }

            GameObject Pick(List<GameObjectWeight> weights)
            {
                var usable = weights.Where(w => w != null && w.GameObject != null && w.Weight > 0f).ToList();
                if (usable.Count == 0) return null;
                return usable[PickWeighted(usable.Select(w => w.Weight).ToList())].GameObject;
            }

            void Shuffle<T>(List<T> list)
            {
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int k = random.Next(i + 1);
                    (list[i], list[k]) = (list[k], list[i]);
                }
            }
        }
    }

    /// <summary>Bounds helpers.</summary>
    internal static class UnityUtil
    {
        /// <summary>The axis-aligned box around a box carried through a matrix.</summary>
        public static Bounds TransformBounds(Matrix4x4 matrix, Bounds bounds)
        {
            Vector3 min = bounds.min, max = bounds.max;
            var result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return result;
        }

        /// <summary>A tile's own box: the union of what its renderers draw, in its space.</summary>
        public static Bounds CalculateLocalBounds(GameObject root)
        {
            Matrix4x4 toLocal = root.transform.worldToLocalMatrix;
            var result = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            // Only renderers count toward the box here; DunGen's bounds helper also takes in
            // colliders that are not triggers. A tile whose colliders reach past its meshes
            // therefore gets a smaller box here and may be placed closer to its neighbours.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Bounds b = TransformBounds(toLocal, renderer.bounds);
                if (any) result.Encapsulate(b);
                else result = b;
                any = true;
            }
            return result;
        }
    }
}
