using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Places AI nodes, scrap spawns and hazard spawns from a tile's floor grid.
/// A door/exit slot only seeds when a free cell lies near it.
/// </summary>
internal static class GameplayPoints
{
    const float NodeHeight = 0.3f;
    const float ScrapHeight = 0.2f;
    const float ClearanceSize = 0.75f; // footprint a point needs clear around it

    // Every walkable cell ends up within this many cells of an AI node.
    const float CoverCells = 48f;

    // An opening's seed is searched for 1.5 m inside the wall, on the nearest free
    // cell within 2 m of that point.
    const float ApproachDistance = 1.5f;
    const float ApproachSearch = 2f;

    const float ScrapSpacing = 1.5f;
    const float ScrapSmallChance = 0.25f;
    const float HazardSpacing = 4f;
    const float HazardClearance = 2.5f;
    const float HazardSpawnRange = 2f;
    const float HazardMinArea = 48f;
    const float HazardArea = 50f;
    const float ScrapArea = 40f;
    const float CupboardRoomScrapArea = 70f;
    const float BoxMargin = 0.25f;

    /// <summary>
    /// Removes from the free set every cell that no opening can reach. It then places AI nodes,
    /// floor scrap, the spec's scrap points and hazards, in that order, and scrap indices run on
    /// across the two scrap groups.
    /// </summary>
    public static void Place(TileBuildContext ctx)
    {
        var spec = ctx.Spec;
        var grid = ctx.Grid;
        var nx = grid.Nx;
        var nz = grid.Nz;

        // A cell is free when a clearance square around its center is walkable.
        var free = new bool[nx * nz];
        for (var i = 0; i < nx; i++)
        for (var k = 0; k < nz; k++)
        {
            var c = grid.CellCenter(i, k);
            free[i * nz + k] = grid.IsWalkable(OccupancyGrid.RectFromCenter(c.x, c.y, ClearanceSize, ClearanceSize));
        }

        // Every boundary opening seeds the reachability walk and marks points that
        // hazards keep away from.
        var openingSeeds = new List<int>();
        var openingPoints = new List<Vector2>();
        foreach (var s in spec.Doors) AddOpening(ctx, free, nz, s, openingSeeds, openingPoints);
        foreach (var s in spec.FireExits) AddOpening(ctx, free, nz, s, openingSeeds, openingPoints);
        foreach (var s in spec.Vents) AddOpening(ctx, free, nz, s, openingSeeds, openingPoints);
        if (spec.MainEntrance) AddOpening(ctx, free, nz, new Slot(Side.South, 0f), openingSeeds, openingPoints);

        // With no openings the reachability cut is skipped, so every free cell stays eligible for
        // nodes and loot.
        if (openingSeeds.Count > 0)
        {
            // Cells not reachable from any opening get no nodes or loot. The walk uses a
            // thinner footprint than the free test, counts the seed cells as walkable and
            // crosses non-fatal floor holes.
            var walk = new bool[nx * nz];
            for (var i = 0; i < nx; i++)
            for (var k = 0; k < nz; k++)
            {
                var c = grid.CellCenter(i, k);
                walk[i * nz + k] = grid.IsWalkable(OccupancyGrid.RectFromCenter(c.x, c.y, NodeHeight, NodeHeight));
            }

            foreach (var seed in openingSeeds)
                walk[seed] = true;

            foreach (var h in spec.Holes)
            {
                if (h.Fatal) continue;
                // Each hole's rect is grown by 1 m per axis, so the walk can cross its rim. A 2 x
                // 3 hole marks cells inside a 3 x 4 rect.
                var r = OccupancyGrid.RectFromCenter(h.X, h.Z, h.SX + 1f, h.SZ + 1f);
                for (var i = 0; i < nx; i++)
                for (var k = 0; k < nz; k++)
                    if (r.Contains(grid.CellCenter(i, k))) walk[i * nz + k] = true;
            }

            var dist = Distances(walk, openingSeeds, nx, nz);
            var cut = 0;
            // Only cells that are both free and unreachable are cut. A seed cell counts as
            // reachable at distance 0.
            for (var i = 0; i < free.Length; i++)
            {
                if (free[i] && dist[i] == int.MaxValue)
                {
                    free[i] = false;
                    cut++;
                }
            }

            if (cut > 0)
                Plugin.Log.LogInfo(
                    $"[Points] {ctx.Root.name}: {cut} floor cell(s) unreachable from any doorway left without nodes or loot.");
        }

        var nodeSeeds = new List<int>();
        PlaceAINodes(ctx, free, nodeSeeds, nx, nz);

        var area = spec.W * spec.D;
        var idx = 0;
        PlaceFloorScrap(ctx, free, nx, nz, area, spec, ref idx);
        foreach (var p in ctx.ScrapPoints)
        {
            // Exact points keep their position; loose ones get their range clamped to
            // the clearance from the tile edge.
            var loose = !p.Exact;
            // For example, a loose point with range 3 sitting 1.25 m from the nearest edge gets
            // 1.25 - 0.25 = 1.0.
            var range = loose ? Mathf.Min(p.Range, EdgeClearance(ctx, p.Position.x, p.Position.z)) : 0f;
            AddScrap(ctx, p.Position, p.Kind, p.Exact, range, idx++);
        }

        // The literal here equals HazardMinArea. A 6 x 8 tile (48) gets hazards and a 6 x 7 tile
        // does not.
        if (spec.Hazards && area >= 48f) PlaceHazards(ctx, free, nx, nz, area, openingPoints);
    }

    /// <summary>
    /// Records a boundary opening and the point 1.5 m inside it, and seeds the nearest
    /// free cell to that inner point.
    /// </summary>
    static void AddOpening(TileBuildContext ctx, bool[] walk, int nz, Slot s, List<int> seeds,
        List<Vector2> openingPoints)
    {
        // Outward is the inward normal of the wall; the north wall at +HalfD points down, toward
        // the interior.
        Vector2 point, outward;
        switch (s.Side)
        {
            case Side.North: point = new Vector2(s.Offset, ctx.HalfD); outward = Vector2.down; break;
            case Side.South: point = new Vector2(s.Offset, -ctx.HalfD); outward = Vector2.up; break;
            case Side.East: point = new Vector2(ctx.HalfW, s.Offset); outward = Vector2.left; break;
            default: point = new Vector2(-ctx.HalfW, s.Offset); outward = Vector2.right; break;
        }

        openingPoints.Add(point);

        var pushed = point + outward * ApproachDistance;
        // Both the wall point and the inner point keep hazards away from the opening.
        openingPoints.Add(pushed);

        // The free array is searched here, so seeds are free cells. If no free cell lies within 2
        // m, the opening gives no seed.
        var seed = NearestWalkable(ctx.Grid, walk, nz, pushed, ApproachSearch);
        if (seed >= 0 && !seeds.Contains(seed)) seeds.Add(seed);
    }

    static void PlaceAINodes(TileBuildContext ctx, bool[] walk, List<int> seeds, int nx, int nz)
    {
        var grid = ctx.Grid;
        // The loop always starts from the opening seeds. With no seeds, the first pick is the
        // first walkable cell (all distances are MaxValue).
        var list = new List<int>(seeds);
        int n;
        while (true)
        {
            var dist = Distances(walk, list, nx, nz);
            var best = -1;
            var far = -1;
            for (var i = 0; i < dist.Length; i++)
                if (walk[i] && dist[i] > far)
                {
                    far = dist[i];
                    best = i;
                }

            // Add the farthest cell until every walkable cell lies within CoverCells of
            // a node; each unconnected region gets a node of its own.
            if (best < 0 || far != int.MaxValue && far <= CoverCells) break;
            list.Add(best);
        }

        n = 0;
        foreach (var seed in list)
        {
            var c = CellCenter(grid, seed, nz);
            var t = ctx.Child("AINode_" + (n++), new Vector3(c.x, FloorAt(ctx, c.x, c.y) + NodeHeight, c.y));
            t.tag = "AINode";
        }
    }

    /// <summary>
    /// Multi-source BFS over walkable orthogonal neighbors. Unreachable cells stay
    /// at int.MaxValue.
    /// </summary>
    static int[] Distances(bool[] walk, List<int> sources, int nx, int nz)
    {
        var dist = new int[walk.Length];
        for (var i = 0; i < dist.Length; i++) dist[i] = int.MaxValue;

        var queue = new Queue<int>();
        foreach (var s in sources)
            if (dist[s] != 0)
            {
                dist[s] = 0;
                queue.Enqueue(s);
            }

        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            var i = cur / nz;
            var k = cur % nz;
            var next = dist[cur] + 1;
            Relax(walk, dist, queue, i - 1, k, next, nx, nz);
            Relax(walk, dist, queue, i + 1, k, next, nx, nz);
            Relax(walk, dist, queue, i, k - 1, next, nx, nz);
            Relax(walk, dist, queue, i, k + 1, next, nx, nz);
        }

        return dist;
    }

    static void Relax(bool[] walk, int[] dist, Queue<int> queue, int i, int k, int next, int nx, int nz)
    {
        if (i < 0 || k < 0 || i >= nx || k >= nz) return;
        var idx = i * nz + k;
        // Since BFS steps cost 1, a cell is set only the first time and never relaxed again.
        if (!walk[idx] || dist[idx] <= next) return;
        dist[idx] = next;
        queue.Enqueue(idx);
    }

    static void PlaceFloorScrap(TileBuildContext ctx, bool[] walk, int nx, int nz, float area,
        TileSpec spec, ref int scrapIndex)
    {
        // Rooms with cupboard spots get fewer floor items.
        var grid = ctx.Grid;
        // For example, area 100 gives max(MinScrap, 3). With 4 cupboard spots it gives max(1,
        // round(100/70) - 2) = max(1, -1) = 1.
        var count = Mathf.Max(spec.MinScrap, Mathf.RoundToInt(area / 40f));
        if (ctx.CupboardSpots > 0) count = Mathf.Max(1, Mathf.RoundToInt(area / 70f) - ctx.CupboardSpots / 2);
        var picked = new List<Vector2>();

        // The first pass only uses plain floor cells; the second takes any free cell.
        for (var pass = 0; pass < 2 && picked.Count < count; pass++)
        for (var t = 0; t < count * 40 && picked.Count < count; t++)
        {
            var idx = ctx.Rng.Next(walk.Length);
            if (!walk[idx]) continue;
            var i = idx / nz;
            var k = idx % nz;
            // Pass 0 takes only cells whose grid value is 0.
            if (pass == 0 && grid[i, k] != 0) continue;
            var p = grid.CellCenter(i, k);
            if (TooClose(p, picked, 1.5f)) continue;
            picked.Add(p);

            var kind = ctx.Chance(0.25f) ? ScrapKind.Small : ScrapKind.Regular;
            var pos = new Vector3(p.x, FloorAt(ctx, p.x, p.y) + ScrapHeight, p.y);
            // The range comes from the floor cell center, not from the position raised by
            // ScrapHeight.
            AddScrap(ctx, pos, kind, false, SafeRange(ctx, p.x, p.y), scrapIndex++);
        }
    }

    /// <summary>
    /// Adds a scrap spawn; exact spawns keep their position, others scatter within range.
    /// </summary>
    static void AddScrap(TileBuildContext ctx, Vector3 pos, ScrapKind kind, bool exact, float range, int n)
    {
        var spawn = ctx.Child("ScrapSpawn_" + n + "_" + kind, pos).AddComponent<RandomScrapSpawn>();
        spawn.spawnedItemsCopyPosition = exact;
        spawn.itemSpawnRange = exact ? 0f : range;
    }

    /// <summary>
    /// Largest scatter range, stepping down from 2 m, whose square around the point
    /// stays walkable.
    /// </summary>
    static float SafeRange(TileBuildContext ctx, float x, float z)
    {
        var max = EdgeClearance(ctx, x, z);
        for (var r = Mathf.Min(2f, max); r >= 0.5f; r -= 0.25f)
        {
            // The square's side is the scatter diameter plus 0.5 m. For example, r = 2 checks a
            // 4.5 m square.
            var h = 2f * r + 0.5f;
            if (ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(x, z, h, h))) return r;
        }

        // A 0 range means even a 0.5 m scatter does not fit; the item then spawns on the point.
        return 0f;
    }

    /// <summary>
    /// Distance from a point to the nearest tile edge, less a small margin.
    /// </summary>
    static float EdgeClearance(TileBuildContext ctx, float x, float z)
    {
        return Mathf.Max(0f, Mathf.Min(ctx.HalfW - Mathf.Abs(x), ctx.HalfD - Mathf.Abs(z)) - BoxMargin);
    }

    static void PlaceHazards(TileBuildContext ctx, bool[] walk, int nx, int nz, float area, List<Vector2> openingPoints)
    {
        var grid = ctx.Grid;
        var count = Mathf.Max(1, Mathf.RoundToInt(area / 50f));
        var spots = new List<Vector2>();
        // Gives up after count * 60 draws, so a tile can end with fewer hazards than count.
        for (var t = 0; t < count * 60 && spots.Count < count; t++)
        {
            var idx = ctx.Rng.Next(walk.Length);
            if (!walk[idx]) continue;
            var i = idx / nz;
            var k = idx % nz;
            // Hazards keep 2.5 m from every opening point and 4 m from each other.
            if (grid[i, k] == Cell.Blocked) continue;
            var p = grid.CellCenter(i, k);
            if (NearAny(p, openingPoints, 2.5f)) continue;
            if (TooClose(p, spots, 4f)) continue;
            spots.Add(p);

            // Spawned at height 0 even over decks or holes, unlike scrap.
            var h = ctx.Child("HazardSpawn_" + spots.Count, new Vector3(p.x, 0f, p.y));
            var rm = h.AddComponent<RandomMapObject>();
            rm.randomizePosition = true;
            rm.spawnRange = 2f;
        }
    }

    static int NearestWalkable(OccupancyGrid grid, bool[] walk, int nz, Vector2 p, float radius)
    {
        var best = -1;
        var bestDist = radius * radius;
        for (var i = 0; i < walk.Length; i++)
        {
            if (!walk[i]) continue;
            var d = (CellCenter(grid, i, nz) - p).sqrMagnitude;
            // Ties go to the later index, because the test uses <=.
            if (d <= bestDist)
            {
                bestDist = d;
                best = i;
            }
        }

        return best;
    }

    static Vector2 CellCenter(OccupancyGrid grid, int idx, int nz) => grid.CellCenter(idx / nz, idx % nz);

    /// <summary>Deck height under a point, so floor items do not sink into raised decks.</summary>
    static float FloorAt(TileBuildContext ctx, float x, float z)
    {
        var h = 0f;
        foreach (var f in ctx.Spec.Platforms)
            if (x >= Mathf.Min(f.X0, f.X1) && x <= Mathf.Max(f.X0, f.X1) &&
                z >= Mathf.Min(f.Z0, f.Z1) && z <= Mathf.Max(f.Z0, f.Z1))
                h = Mathf.Max(h, f.Height);

        // Over a non-fatal hole the floor is the hole's bottom.
        foreach (var p in ctx.Spec.Holes)
            if (!p.Fatal && Mathf.Abs(x - p.X) <= p.SX / 2f && Mathf.Abs(z - p.Z) <= p.SZ / 2f)
                h = -p.Depth;
        return h;
    }

    static bool TooClose(Vector2 p, List<Vector2> others, float spacing)
    {
        var s = spacing * spacing;
        foreach (var o in others)
            if ((o - p).sqrMagnitude < s)
                return true;
        return false;
    }

    static bool NearAny(Vector2 p, List<Vector2> others, float radius) => TooClose(p, others, radius);
}
