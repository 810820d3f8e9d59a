using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0
{
    // Node / loot placement for generated rooms: AI nodes over the walkable floor, scrap
    // spawn points and hazard points. Floor cells that no doorway can reach get none of them.
    internal static class GameplayPoints
    {
        // Shared tuning so the generated data settles like the editor's settled tiles.
        const float NodeHeight = 0.3f;          // AI node y offset above the floor
        const float ClearanceSize = 0.75f;      // square a cell (centre) must be wall-clear over
        const float CoverCells = 48f;           // largest walk distance (cells) from the nearest node
        const float ApproachDistance = 1.5f;    // node this far inside an opening…
        const float ApproachSearch = 2f;        // …snapped to the nearest cell within this radius
        const float ScrapSpacing = 1.5f;        // minimum gap between loose scrap piles
        const float ScrapSmallChance = 0.25f;   // small preferred-scrap pile vs common scrap
        const float BoxMargin = 0.25f;          // wall clearance kept by scrap scatter ranges
        /// <summary>
        /// Builds AI nodes, scrap and hazards for one tile. The order matters: walk is first cut
        /// down to floor reachable from a doorway. AI nodes then get a copy with wet cells removed,
        /// while scrap and hazards keep the reachable mask.
        /// </summary>
        public static void Place(TileBuildContext ctx)
        {
            var spec = ctx.Spec;
            var g = ctx.Grid;
            int nx = g.Nx, nz = g.Nz;

            // Walk footprint the natural way — the cells a centred AI node just fits in.
            var walk = new bool[nx * nz];
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    // A cell's index is i * nz + j throughout, and every helper splits it back
                    // with / nz and % nz.
                    Vector2 c = g.CellCenter(i, j);
                    walk[i * nz + j] = g.IsWalkable(
                        OccupancyGrid.RectFromCenter(c.x, c.y, ClearanceSize, ClearanceSize));
                }
            }

            // Opening points (door lines, cut emergency-exit gaps, ventilation holes) and the
            // cells just inside them, from which the reachable floor is measured.
            var seeds = new List<int>();
            var openingPoints = new List<Vector2>();
            // Each opening adds both its edge point and the point 1.5 m inside it to
            // openingPoints. It adds a seed only when a walkable cell lies within 2 m of the inner
            // point.
            foreach (var s in spec.Doors) AddOpening(ctx, walk, nz, s, seeds, openingPoints);
            foreach (var s in spec.FireExits) AddOpening(ctx, walk, nz, s, seeds, openingPoints);
            foreach (var s in spec.Vents) AddOpening(ctx, walk, nz, s, seeds, openingPoints);

            if (spec.MainEntrance)
            {
                AddOpening(ctx, walk, nz, new Slot(Side.South, 0f), seeds, openingPoints); // the tile's main entrance sits on its south-end line
            }

            // Cells nothing connects to read as inaccessible in the editor — force them off
            // so the reach mask and the tinted overlay agree.
            if (seeds.Count > 0)
            {
                // With no openings there are no seeds, and nothing is culled. The reach mask tests
                // a 0.3 m square instead of the 0.75 m node square, so a gap too narrow for a node
                // still links the floor beyond it.
                var reachWalk = new bool[nx * nz];
                for (int i = 0; i < nx; i++)
                    for (int j = 0; j < nz; j++)
                    {
                        Vector2 c = g.CellCenter(i, j);
                        reachWalk[i * nz + j] = g.IsWalkable(
                            OccupancyGrid.RectFromCenter(c.x, c.y, NodeHeight, NodeHeight));
                    }
                // Seeds count as walkable even when they fail the test above, so the search always
                // starts from them.
                foreach (int seed in seeds) reachWalk[seed] = true;
                // Non-fatal floor holes (and a margin around them) count as connected floor.
                foreach (var hole in spec.Holes)
                {
                    if (hole.Fatal) continue;
                    // The hole rect grows by 1 m per axis, 0.5 m each side. For example, a 2×3
                    // hole marks cells inside 3×4.
                    var hr = OccupancyGrid.RectFromCenter(
                        hole.X, hole.Z, hole.SX + 1f, hole.SZ + 1f);
                    for (int i = 0; i < nx; i++)
                        for (int j = 0; j < nz; j++)
                            if (hr.Contains(g.CellCenter(i, j))) reachWalk[i * nz + j] = true;
                }
                var reach = Distances(reachWalk, seeds, nx, nz);
                int culled = 0;
                for (int k = 0; k < walk.Length; k++)
                {
                    // Only cells in walk are culled. Extra cells in the reach mask serve only as
                    // links.
                    if (walk[k] && reach[k] == int.MaxValue)
                    {
                        walk[k] = false;
                        culled++;
                    }
                }
                if (culled > 0)
                {
                    Plugin.Log.LogInfo($"[Points] {ctx.Root.name}: {culled} floor cell(s) unreachable from any doorway left without nodes or loot.");
                }
            }

            // AI nodes should avoid water — otherwise the monster wades through puddles to
            // reach nodes that are actually dry where they stand.
            var nodesWalk = (bool[])walk.Clone();
            // Only the AI-node mask loses wet cells. Scrap and hazards still use walk.
            foreach (var hole in spec.Holes)
            {
                // Fatal holes, dry holes and holes shallower than 0.3 m keep their nodes.
                if (hole.Fatal || hole.Dry || hole.Depth < NodeHeight) continue;

                // Only where the biome has water: PR, or any biome with a water material.
                if (ctx.Biome.Id == "PR" || ctx.Biome.WaterKey != null)
                {
                    // Adds 0.4 m per axis, 0.2 m each side.
                    var wr = OccupancyGrid.RectFromCenter(
                        hole.X, hole.Z, hole.SX + 0.4f, hole.SZ + 0.4f);
                    for (int i = 0; i < nx; i++)
                        for (int j = 0; j < nz; j++)
                            if (wr.Contains(ctx.Grid.CellCenter(i, j)))
                                nodesWalk[i * nz + j] = false;
                }
            }

            // With an empty seed list, nodes come from coverage alone, so the first node lands on
            // the most interior cell rather than at a doorway.
            PlaceAINodes(ctx, nodesWalk, new List<int>(), nx, nz);

            // Counts use the full W×D footprint. For example, 10×12 = 120 m² gives 3 floor piles
            // and, being at least 48 m², round(120/50) = 2 hazard points.
            float area = spec.W * spec.D;
            int scrapIndex = 0;

            // Node, scrap and hazard placement all draw from ctx.Rng in this order. Reordering
            // them changes every layout for the same seed.
            PlaceFloorScrap(ctx, walk, nx, nz, area, spec, ref scrapIndex);

            // Marker-driven placements: exact markers spawn in place, the rest scatter within
            // the marker's range, clamped to the wall clearance.
            foreach (var sp in ctx.ScrapPoints)
            {
                // Exact markers get range 0. Other markers are clamped so the scatter stays 0.25 m
                // off the nearer tile edge.
                float range = sp.Exact ? 0f
                    : Mathf.Min(sp.Range, EdgeClearance(ctx, sp.Position.x, sp.Position.z));
                AddScrap(ctx, sp.Position, sp.Kind, sp.Exact, range, scrapIndex++);
            }
            if (spec.Hazards && area >= HazardMinArea)
            {
                PlaceHazards(ctx, walk, nx, nz, area, openingPoints);
            }
        }

        static void AddOpening(
            TileBuildContext ctx,
            bool[] walk,
            int nz,
            Slot s,
            List<int> seeds,
            List<Vector2> openingPoints)
        {
            Vector2 p;
            Vector2 inward;
            switch (s.Side)
            {
                case Side.North: p = new Vector2(s.Offset, ctx.HalfD); inward = Vector2.down; break;
                case Side.South: p = new Vector2(s.Offset, -ctx.HalfD); inward = Vector2.up; break;
                case Side.East: p = new Vector2(ctx.HalfW, s.Offset); inward = Vector2.left; break;
                default: p = new Vector2(-ctx.HalfW, s.Offset); inward = Vector2.right; break;
            }
            openingPoints.Add(p);
            // For example, a south slot at offset 2 in a tile with HalfD 10 gives p = (2, -10) and
            // approach (2, -8.5).
            Vector2 approach = p + inward * ApproachDistance;
            openingPoints.Add(approach);
            // Returns -1 when nothing walkable lies within 2 m, and that opening then adds no
            // seed.
            int near = NearestWalkable(ctx.Grid, walk, nz, approach, ApproachSearch);
            if (near >= 0 && !seeds.Contains(near)) seeds.Add(near);
        }

        const float ScrapArea = 40f; // ~one common pile per 40 m² of walkable floor
        const float CupboardRoomScrapArea = 70f; // closed-off cupboard rooms run sparse, not busy
        const float HazardSpacing = 4f;         // minimum gap between hazard spawn points
        const float HazardClearance = 2.5f;     // keep hazard points away from every doorway
        const float HazardSpawnRange = 2f;      // item/landmine isSpawned range
        const float HazardMinArea = 48f;        // small tiles get no hazards
        const float HazardArea = 50f;           // ~one hazard point per 50 m²
        /// <summary>
        /// Greedy coverage: repeatedly find the walkable cell farthest, in 4-neighbour steps, from
        /// every node and drop a node near it, until every cell is within 48 steps. Unreachable
        /// cells count as infinitely far, so each disconnected floor patch gets at least one node.
        /// </summary>
        private static void PlaceAINodes(TileBuildContext ctx, bool[] walk, List<int> seeds, int nx, int nz)
        {
            var sources = new List<int>(seeds);
            int[] walls = null; // wall-distance field, built once — only when a node is needed
            var dist = Distances(walk, sources, nx, nz);
            var queue = new Queue<int>();
            while (true)
            {
                int worst = -1;
                int worstDist = -1;
                for (int k = 0; k < dist.Length; k++)
                {
                    if (walk[k] && dist[k] > worstDist)
                    {
                        worstDist = dist[k];
                        worst = k;
                    }
                }

                // Stops when no cell is walkable (worst stays -1) or when the farthest reachable
                // cell is within CoverCells.
                if (worst < 0 || (worstDist != int.MaxValue && worstDist <= CoverCells)) break;
                if (walls == null) walls = WallDistances(walk, nx, nz);

                // Pick the most interior cell among the far-away ones (wall distance capped
                // at a random target so node placement varies), ties broken by distance.
                int target = 4 + ctx.Rng.Next(7); // four through ten cells
                int best = worst;
                int bestScore = -1;
                for (int k = 0; k < dist.Length; k++)
                {
                    if (!walk[k]) continue;
                    // If any cell is still unreached, only unreached cells are candidates.
                    // Otherwise a candidate is any cell at 60% or more of the worst distance; a
                    // worst of 80 accepts 48 and up.
                    bool cand = worstDist == int.MaxValue ? dist[k] == int.MaxValue : dist[k] != int.MaxValue && dist[k] >= worstDist * 0.6f;
                    if (cand)
                    {
                        // Wall distance dominates while dist stays under 100000. For example,
                        // walls 6, target 5 and dist 30 score 500030. Capping at target makes
                        // every cell at least that deep tie, so distance decides among them.
                        int score = Mathf.Min(walls[k], target) * 100000
                            + (dist[k] == int.MaxValue ? 0 : dist[k]);
                        if (score > bestScore) { bestScore = score; best = k; }
                    }
                }

                sources.Add(best);
                // A new source can only shorten distances, so the BFS extends from the new node
                // instead of recomputing. Relax only ever lowers a value.
                if (dist[best] != 0)
                {
                    dist[best] = 0;
                    queue.Enqueue(best);
                    while (queue.Count > 0)
                    {
                        int cur = queue.Dequeue();
                        int ci = cur / nz;
                        int cj = cur % nz;
                        int d = dist[cur] + 1;
                        Relax(walk, dist, queue, ci - 1, cj, d, nx, nz);
                        Relax(walk, dist, queue, ci + 1, cj, d, nx, nz);
                        Relax(walk, dist, queue, ci, cj - 1, d, nx, nz);
                        Relax(walk, dist, queue, ci, cj + 1, d, nx, nz);
                    }
                }
            }

            int i2 = 0;
            // Nodes are numbered in the order they were picked.
            foreach (int floorCell in sources)
            {
                var center = CellCenter(ctx.Grid, floorCell, nz);
                ctx.Child(
                    $"AINode_{i2++}",
                    new Vector3(center.x, FloorAt(ctx, center.x, center.y) + NodeHeight, center.y),
                    null,
                    0).tag = "AINode";
            }
        }

        /// <summary>
        /// Gives the steps from each cell to the nearest non-walkable or grid-border cell. The
        /// search runs over every cell, not just floor, so distances pass through walls, and
        /// walkable border cells count as 0.
        /// </summary>
        static int[] WallDistances(bool[] walk, int nx, int nz)
        {
            var sources = new List<int>();
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    int k = i * nz + j;
                    // Walkable on the grid's edge cells still abuts the wall line.
                    bool edge = i == 0 || j == 0 || i == nx - 1 || j == nz - 1;
                    if (!walk[k] || edge) sources.Add(k);
                }

            var all = new bool[walk.Length];
            for (int k = 0; k < all.Length; k++) all[k] = true;
            return Distances(all, sources, nx, nz);
        }

        /// <summary>
        /// A multi-source BFS over walkable cells with 4-neighbour unit steps. Cells no source
        /// reaches stay int.MaxValue. A duplicate source is enqueued once, and sources get 0 even
        /// when not walkable.
        /// </summary>
        static int[] Distances(bool[] walk, List<int> sources, int nx, int nz)
        {
            var dist = new int[walk.Length];
            for (int k = 0; k < dist.Length; k++) dist[k] = int.MaxValue;

            var queue = new Queue<int>();
            foreach (int s in sources)
            {
                if (dist[s] != 0)
                {
                    dist[s] = 0;
                    queue.Enqueue(s);
                }
            }

            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                int i = cur / nz;
                int j = cur % nz;
                int d = dist[cur] + 1;
                Relax(walk, dist, queue, i - 1, j, d, nx, nz);
                Relax(walk, dist, queue, i + 1, j, d, nx, nz);
                Relax(walk, dist, queue, i, j - 1, d, nx, nz);
                Relax(walk, dist, queue, i, j + 1, d, nx, nz);
            }

            return dist;
        }

        static void Relax(
            bool[] walk,
            int[] dist,
            Queue<int> queue,
            int i,
            int j,
            int next,
            int nx,
            int nz)
        {
            if (i < 0 || j < 0 || i >= nx || j >= nz) return;
            int k = i * nz + j;
            // Skips cells outside the grid, non-walkable cells and cells with no shorter path, so
            // a cell's distance only ever decreases.
            if (!walk[k] || dist[k] <= next) return;
            dist[k] = next;
            queue.Enqueue(k);
        }

        // Common-scrap wishlist: ~one pile per 40 m² of walkable floor (at least the tile's
        // minimum scrap), a quarter of them the small preferred variant. Candidates are picked
        // at random walkable cells, open floor first, and kept apart by the scrap spacing.
        private static void PlaceFloorScrap(
            TileBuildContext ctx,
            bool[] walk,
            int nx,
            int nz,
            float area,
            TileSpec spec,
            ref int scrapIndex)
        {
            // The last tile holds the hand only at the designed synced-entrance spot:
            // a centre-spawning item would land on the synced marker and fail to sync.
            if (spec.Tags.Contains("syncentrance")) return;
            var grid = ctx.Grid;

            // Density target: walkable area per scrap item, floored at the tile's
            // minimum scrap budget.
            int countTarget = Mathf.Max(spec.MinScrap, Mathf.RoundToInt(area / ScrapArea));
            // Closed-off cupboard rooms hold fewer piles, less for each cupboard spot.
            if (ctx.CupboardSpots > 0) countTarget = Mathf.Max(1, Mathf.RoundToInt(area / CupboardRoomScrapArea) - ctx.CupboardSpots / 2);
            // For example, 140 m² with 3 cupboard spots gives round(140/70) - 3/2 = 2 - 1 = 1 with
            // integer halving, and never goes below 1.
            var candidates = new List<Vector2>();
            // Pass 0 accepts only Open cells and pass 1 accepts any walkable cell. Each pass has
            // countTarget × 40 draws, so a crowded tile can end with fewer piles than the target.
            for (int pass = 0; pass < 2 && candidates.Count < countTarget; pass++)
            {
                int tries = countTarget * 40;
                while (candidates.Count < countTarget && tries-- > 0)
                {
                    // Draws over the whole grid, so non-walkable hits still use up a try.
                    int h = ctx.Rng.Next(walk.Length);
                    if (!walk[h]) continue;
                    int i = h / nz;
                    int j = h % nz;
                    bool open = grid[i, j] == Cell.Free;
                    if (pass == 0 && !open) continue;

                    Vector2 c = grid.CellCenter(i, j);
                    if (TooClose(c, candidates, ScrapSpacing)) continue;

                    candidates.Add(c);
                    var kind = ctx.Chance(ScrapSmallChance) ? ScrapKind.Small : ScrapKind.General;
                    // Range-scattered piles: the cell centre as origin, each
                    // pile scattered within what its surroundings allow — up to 2 m clear,
                    // never off the walkable footprint or within the wall clearance.
                    AddScrap(ctx, new Vector3(c.x,
                        FloorAt(ctx, c.x, c.y) + ScrapHeight, c.y), kind, false, SafeRange(ctx, c.x, c.y), scrapIndex++);
                }
            }
        }

        const float ScrapHeight = 0.2f;

        /// <summary>
        /// Exact spawns copy the marker position and force the range to 0, whatever range is
        /// passed.
        /// </summary>
        static void AddScrap(TileBuildContext ctx, Vector3 pos, ScrapKind kind, bool exact, float range, int n)
        {
            var scrap = ctx.Child(
                $"ScrapSpawn_{n}_{kind}",
                pos,
                null,
                0);
            var spawn = scrap.AddComponent<RandomScrapSpawn>();
            spawn.spawnedItemsCopyPosition = exact;
            spawn.itemSpawnRange = exact ? 0f : range;
        }

        // Largest pile range (≤2 m) the surroundings allow: the pile's ~0.25 m model must
        // stay over walkable floor with at least the wall clearance.
        static float SafeRange(TileBuildContext ctx, float x, float z)
        {
            // For example, an edge of 1.3 tries 1.3, 1.05, 0.8 and 0.55, while r = 2 needs a
            // walkable 4.5 m square. Returns 0 when even 0.5 m (a 1.5 m square) fails.
            float edge = EdgeClearance(ctx, x, z);
            for (float r = Mathf.Min(2f, edge); r >= 0.5f; r -= 0.25f)
            {
                float side = 2f * r + 0.5f;
                if (ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(x, z, side, side))) return r;
            }
            return 0f;
        }

        /// <summary>
        /// Distance to the nearer tile edge minus 0.25 m, never negative. For example, HalfW 5, x
        /// 3.5, HalfD 6 and z 0 give min(1.5, 6) - 0.25 = 1.25.
        /// </summary>
        static float EdgeClearance(TileBuildContext ctx, float x, float z)
        {
            return Mathf.Max(
                0f,
                Mathf.Min(ctx.HalfW - Mathf.Abs(x), ctx.HalfD - Mathf.Abs(z)) - BoxMargin);
        }

        private static void PlaceHazards(
            TileBuildContext ctx,
            bool[] walk,
            int nx,
            int nz,
            float area,
            List<Vector2> openingPoints)
        {
            var grid = ctx.Grid;
            // At least one point once the tile passes the area gate. With 60 draws per point,
            // fewer points may result.
            int target = Mathf.Max(1, Mathf.RoundToInt(area / HazardArea));

            var points = new List<Vector2>();
            int tries = target * 60;
            while (points.Count < target && tries-- > 0)
            {
                int k = ctx.Rng.Next(walk.Length);
                if (!walk[k]) continue;

                int i = k / nz;
                int j = k % nz;
                if (grid[i, j] == Cell.Blocked) continue; // hazards belong on open floor

                var center = grid.CellCenter(i, j);
                // Clearance is measured from both each opening's edge point and its inner approach
                // point.
                if (NearAny(center, openingPoints, HazardClearance)) continue;
                if (TooClose(center, points, HazardSpacing)) continue;

                points.Add(center);

                // Names are 1-based, since the count is read after adding.
                var spawnGo = ctx.Child(
                    $"HazardSpawn_{points.Count}",
                    new Vector3(center.x, 0f, center.y),
                    null,
                    0);
                var spawn = spawnGo.AddComponent<RandomMapObject>();
                spawn.randomizePosition = true;
                spawn.spawnRange = HazardSpawnRange;
            }
        }

        static int NearestWalkable(
            OccupancyGrid grid,
            bool[] walk,
            int nz,
            Vector2 p,
            float radius)
        {
            // Compares squared distances, and <= lets a later, equally near cell win.
            int best = -1;
            float bestDist = radius * radius;
            for (int k = 0; k < walk.Length; k++)
            {
                if (!walk[k]) continue;
                float d = (CellCenter(grid, k, nz) - p).sqrMagnitude;
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = k;
                }
            }

            return best;
        }

        static Vector2 CellCenter(OccupancyGrid grid, int idx, int nz)
        {
            return grid.CellCenter(idx / nz, idx % nz);
        }

        /// <summary>
        /// Takes the highest platform covering the point, with inclusive bounds and corners in any
        /// order. If a non-fatal hole covers the point, the last such hole's negative depth wins,
        /// even over a platform.
        /// </summary>
        static float FloorAt(TileBuildContext ctx, float x, float z)
        {
            float y = 0f;
            foreach (var p in ctx.Spec.Platforms)
            {
                if (x >= Mathf.Min(p.X0, p.X1) && x <= Mathf.Max(p.X0, p.X1)
                    && z >= Mathf.Min(p.Z0, p.Z1) && z <= Mathf.Max(p.Z0, p.Z1))
                {
                    y = Mathf.Max(y, p.Height);
                }
            }

            // A cell over a non-fatal floor hole stands at the hole's depth.
            foreach (var h in ctx.Spec.Holes)
            {
                if (h.Fatal) continue;
                if (Mathf.Abs(x - h.X) <= h.SX / 2f && Mathf.Abs(z - h.Z) <= h.SZ / 2f)
                {
                    y = -h.Depth;
                }
            }

            return y;
        }

        /// <summary>
        /// Squared compare; points exactly spacing apart are allowed.
        /// </summary>
        static bool TooClose(Vector2 p, List<Vector2> others, float spacing)
        {
            float min = spacing * spacing;
            foreach (var o in others)
            {
                if ((o - p).sqrMagnitude < min) return true;
            }

            return false;
        }

        static bool NearAny(Vector2 p, List<Vector2> others, float radius)
        {
            return TooClose(p, others, radius);
        }
    }
}
