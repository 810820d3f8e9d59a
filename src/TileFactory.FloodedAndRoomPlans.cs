/*
 * Builds two procedural interior layouts for a tile from a shared build context: a flooded
 * two-level poolroom and randomly partitioned room plans. The flooded build stacks a pool floor, a
 * water level, a south balcony and a ceiling, then links the pool to the balcony with a generated
 * stair and adds lamps, overlay faces, AI nodes and scrap spawns. The room-plan build cuts the
 * inset floor rectangle into cells with walls from AddDoors, then breaks each wall into fixed-size
 * slots. PlanSegment turns each solid run of slots into meshes and colliders, and every wall is
 * also appended to the caller's pending list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    static partial class TileFactory
    {
        /// <summary>
        /// Heights in this method are relative to balcony level y = 0. The water surface sits at
        /// -spec.Drop, and the pool floor lies 1 m below the water.
        /// </summary>
        static void BuildPrFloodedTile(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef biome = ctx.Biome;
            float ceilY = ctx.H;
            float floorY = spec.Drop;
            float halfW = ctx.HalfW, halfD = ctx.HalfD;
            // As an example, Drop = 2 gives waterY = -2, poolFloorY = -3 and riseDepth = 3, so the
            // plug stair must climb 3 m from the pool floor to reach the balcony at 0.
            float waterY = -floorY,
                  poolFloorY = waterY - 1f,
                  uv = 2f,
                  northEdge = -halfD + 4.6f,
                  southEdge = halfD - FloodBalcony,
                  wallX = halfW - Inset,
                  plugX0 = wallX - 3.6f,
                  riseDepth = -poolFloorY;
            // This picks the smallest step count whose rise is at most 0.27 m. With riseDepth = 3
            // that is CeilToInt(11.1) = 12 steps of 0.25 m. The stair then ends exactly at
            // southEdge, so it starts plugSteps treads further north.
            int plugSteps = Mathf.CeilToInt(riseDepth / 0.27f);
            float plugRun = riseDepth / plugSteps, plugZ0 = southEdge - plugSteps * FloodTread;
            // Geometry is gathered into four shared builders by material key, so every piece added
            // below joins one of these meshes.
            MeshBuilder floor = ctx.Mesh(ctx.FloorKey), walls = ctx.Mesh(ctx.WallKey),
                        upper = ctx.Mesh(ctx.CeilingKey), trim = ctx.Mesh("home_trim");
            PrFloodedFloor(ctx, waterY, northEdge);
            PrLedgeSteps(ctx, waterY, northEdge, (plugX0 + wallX) / 2f, 3f);
            // Ceiling over the whole room.
            upper.FlatRect(-halfW, -halfD, halfW, halfD, ceilY, false, uv);
            // The ceiling collider is 0.12 m thick and its top face is at ceilY, so it covers the
            // whole tile footprint just under the ceiling.
            ctx.Collider(new Vector3(0f, ceilY - 0.06f, 0f), new Vector3(spec.W, 0.12f, spec.D), 0f, null);
            // Balcony slab along the south wall, the pool below it.
            floor.FlatRect(-halfW, southEdge, halfW, halfD, 0f, true, uv);
            // The balcony's underside is at -FloodSlab, which is where the posts below it stop.
            upper.FlatRect(-halfW, southEdge, halfW, halfD, -FloodSlab, false, uv);
            // The slab collider fills the balcony from its top at 0 down to -FloodSlab across the
            // full width, and it gets the biome floor tag.
            Collider slab = ctx.Collider(new Vector3(0f, -FloodSlab / 2f, (southEdge + halfD) / 2f),
                new Vector3(spec.W, FloodSlab, halfD - southEdge), 0f, null);
            TileFactory.SafeTag(slab.gameObject, biome.FloorTag);
            // Balcony edge: a pipe under the lip and a parapet up to the plug stair.
            trim.Tube(new Vector3(-halfW + Inset, -0.2f, southEdge), new Vector3(plugX0 - 0.3f, -0.2f, southEdge), 0.2f, 16, false);
            // The parapet spans the same x range as the pipe, from the west wall inset to 0.3 m
            // short of the stair. Its centre height of 0.525 with a 1.05 height puts its base on
            // the balcony, and z + 0.12 with a 0.24 depth places it just south of the lip.
            Vector3 parapetPos = new Vector3((-halfW + Inset + plugX0 - 0.3f) / 2f, 0.525f, southEdge + 0.12f);
            Vector3 parapetSize = new Vector3(plugX0 - 0.3f + halfW - Inset, 1.05f, 0.24f);
            walls.WorldBox(parapetPos, parapetSize, uv, true, false);
            // SoundClear stays set until it is cleared further down, so it covers the parapet,
            // every plug-stair tread, the stair side slab and the cap.
            ctx.SoundClear = true;
            ctx.Collider(parapetPos, parapetSize, 0f, null);
            // Pillars from the pool floor to the ceiling, and posts under the balcony.
            foreach (float px in new[] { -5f, -1f, 3f })
            {
                foreach (float pz in new[] { -2f, 2.2f })
                {
                    // Each of the 3 × 2 pillars spans the full height from the pool floor to the
                    // ceiling, so its centre is the midpoint of the two.
                    Vector3 pillar = new Vector3(px, (poolFloorY + ceilY) / 2f, pz);
                    walls.BoxSides(pillar, new Vector3(0.9f, ceilY - poolFloorY, 0.9f), uv);
                    ctx.Collider(pillar, new Vector3(0.9f, ceilY - poolFloorY, 0.9f), 0f, null);
                }
                // Each post sits 1.8 m south of the balcony lip and runs from the pool floor up to
                // the slab underside at -FloodSlab.
                Vector3 post = new Vector3(px, (poolFloorY - FloodSlab) / 2f, southEdge + 1.8f);
                walls.BoxSides(post, new Vector3(0.9f, -FloodSlab - poolFloorY, 0.9f), uv);
                ctx.Collider(post, new Vector3(0.9f, -FloodSlab - poolFloorY, 0.9f), 0f, null);
            }
            // Plug stair from the pool floor up to the balcony.
            for (int s = 0; s < plugSteps; s++)
            {
                // Tread s reaches poolFloorY + (s + 1) * plugRun, so the last tread tops out at
                // poolFloorY + riseDepth = 0, level with the balcony. With 12 steps of 0.25 m,
                // tread 0 rises to -2.75.
                float top = poolFloorY + (s + 1) * plugRun;
                // Each tread is a solid block from the pool floor up to its own top, centred in
                // its FloodTread-long slot along z.
                Vector3 treadPos = new Vector3((plugX0 + wallX) / 2f, (poolFloorY + top) / 2f, plugZ0 + (s + 0.5f) * FloodTread);
                Vector3 treadSize = new Vector3(3.6f, top - poolFloorY, FloodTread);
                floor.WorldBox(treadPos, treadSize, uv, true, false);
                TileFactory.SafeTag(ctx.Collider(treadPos, treadSize, 0f, null).gameObject, biome.FloorTag);
            }
            // A 0.3 m wall runs along the pool-side edge of the stair, from the first tread to the
            // balcony lip.
            Geo.Slab(ctx, walls, new Vector3(plugX0 - 0.15f, 0f, plugZ0), new Vector3(plugX0 - 0.15f, 0f, southEdge), 0.3f,
                poolFloorY, poolFloorY + plugRun + 1.05f, 1.05f, true, uv, 0f);
            // The cap fills the 0.3 m gap between the parapet's east end at plugX0 - 0.3 and the
            // stair side, using the parapet's height and depth.
            Vector3 capPos = new Vector3(plugX0 - 0.15f, 0.525f, southEdge + 0.12f);
            walls.WorldBox(capPos, new Vector3(0.3f, 1.05f, 0.24f), uv, true, false);
            ctx.Collider(capPos, new Vector3(0.3f, 1.05f, 0.24f), 0f, null);
            ctx.SoundClear = false;
            // Perimeter: a lower register around the pool and the full-height wall above it.
            int wallIndex = 0;
            // South, East and West each get two perimeter passes. The lower pass starts at the
            // water level and takes LowerDoors, and the upper pass starts at 0 and takes Doors.
            // WallVBase is set to each pass's base height before the call. wallIndex is passed by
            // ref, so numbering runs on across all calls.
            foreach (Side side in new[] { Side.South, Side.East, Side.West })
            {
                ctx.WallVBase = waterY;
                BuildPerimeterWall(ctx, side, ref wallIndex, waterY, floorY,
                    new List<Slot>(spec.LowerDoors.FindAll(d => d.Side == side)), null, 0f);
                ctx.WallVBase = 0f;
                BuildPerimeterWall(ctx, side, ref wallIndex, 0f, ceilY,
                    new List<Slot>(spec.Doors.FindAll(d => d.Side == side)), null, 0f);
            }
            ctx.WallVBase = waterY;
            // The north lower register stops FloodSlab short of the top used on the other sides.
            BuildPerimeterWall(ctx, Side.North, ref wallIndex, waterY, floorY - FloodSlab,
                new List<Slot>(spec.LowerDoors.FindAll(d => d.Side == Side.North)), null, 0f);
            ctx.WallVBase = 0f;
            BuildPerimeterWall(ctx, Side.North, ref wallIndex, 0f, ceilY,
                new List<Slot>(spec.Doors.FindAll(d => d.Side == Side.North)), null, 0f);
            // Wall lamps: two low over the water, five on the upper walls.
            int sconce = 0;
            // The single sconce counter runs across both loops, so the names are lo0, lo1, then
            // hi2 to hi6, and no two are alike.
            foreach (float sx in new[] { -6.5f, 3.5f })
                FeatureFactory.PoolSconce(ctx, new Vector3(sx, waterY + 2.9f, -halfD + Inset), Vector3.forward, "lo" + sconce++);
            foreach ((Vector3 pos, Vector3 dir) in new (Vector3, Vector3)[] {
                (new Vector3(-halfW + Inset, 2.2f, -1f), Vector3.right),
                (new Vector3(-2f, 2.2f, -halfD + Inset), Vector3.forward),
                (new Vector3(4f, 2.2f, -halfD + Inset), Vector3.forward),
                (new Vector3(2.5f, 3f, halfD - Inset), Vector3.back),
                (new Vector3(-7f, 3f, halfD - Inset), Vector3.back) })
                FeatureFactory.PoolSconce(ctx, pos, dir, "hi" + sconce++);
            ctx.Child("LightAnchor_T_amb0_fill", new Vector3(-3f, ceilY - 0.3f, -3f));
            ctx.Child("LightAnchor_T_amb1_fill", new Vector3(3f, ceilY - 0.3f, 1.5f));
            ctx.Child("LightAnchor_S_amb2_fill", new Vector3(-2f, -FloodSlab - 0.25f, southEdge + StairWidth));
            // This blocks the whole pool area plus 0.3 m onto the balcony, which leaves only the
            // rest of the balcony strip unblocked on the grid.
            ctx.Grid.Mark(UnityEngine.Rect.MinMaxRect(-halfW, -halfD, halfW, southEdge + 0.3f), Cell.Blocked);
            // Two-level poolrooms overlay on the north wall and the balcony stretch of the side walls.
            var plan = new WallPlan { H = ceilY };
            plan.Faces.AddRange(PrFaces(ctx, Side.North, spec.Doors, 0f));
            foreach (Side side in new[] { Side.East, Side.West })
                foreach (var f in PrFaces(ctx, side, spec.Doors, 0f))
                {
                    // Each side face is clamped in z to run from FloodSlab past the balcony lip to
                    // the south inset. For example, with southEdge 4, FloodSlab 0.3, halfD 8 and
                    // Inset 0.2, a face from -5 to 8 becomes 4.3 to 7.8. Faces left 1.2 m or
                    // shorter are dropped.
                    float zc = f.O.z, ze = f.Point(f.Len, 0f, 0f).z,
                          z0 = Mathf.Max(Mathf.Min(zc, ze), southEdge + FloodSlab), z1 = Mathf.Min(Mathf.Max(zc, ze), halfD - Inset);
                    if (z1 - z0 > 1.2f) plan.Faces.Add(PrFace(side, ctx, z0, z1, 0f));
                }
            FeatureFactory.ApplyPoolroomsTwoLevel(ctx, plan);
            // The lounger goes on the balcony at x 3.2, 1.8 m in from the south edge, turned 90°
            // plus a random ±8°.
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Lounger(ctx),
                new Vector2(3.2f, halfD - 1.8f), 90f + ctx.Range(-8f, 8f));
            ctx.Child("BR_NavProbe_Low", new Vector3(-6f, waterY + 0.3f, -halfD + 2.2f), null, 0);
            ctx.Child("BR_NavProbe_High", new Vector3(-6f, 0.3f, (southEdge + halfD) / 2f), null, 0);
            // -floorY equals waterY, so this row of AI nodes floats 0.3 m above the water along
            // the north side.
            foreach (float x in new float[] { -6f, 0f, 5f })
                AiNode(ctx, new Vector3(x, -floorY + 0.3f, -halfD + 2.2f));
            foreach (var q in new[] { (-7f, 0f), (-3f, 0f), (1f, 0f), (-3f, 4f), (1f, 7.5f), (-6.5f, 7.5f) })
                AiNode(ctx, new Vector3(q.Item1, poolFloorY + 0.3f, q.Item2));
            // Stair nodes sit 0.3 m above the top of treads 3, 10 and 17, at each tread's centre.
            foreach (int i in new[] { 3, 10, 17 })
                AiNode(ctx, new Vector3((plugX0 + wallX) / 2f, poolFloorY + (i + 1) * plugRun + 0.3f,
                    plugZ0 + (i + 0.5f) * FloodTread));
            foreach (float x in new[] { -6f, -1f, 4f })
                AiNode(ctx, new Vector3(x, 0.3f, (southEdge + halfD) / 2f));
            int rsCount = 0;
            // Two spawns sit at water level near the north wall and two on the balcony. All four
            // are raised 0.2 m and numbered in order in their names.
            foreach (var pos in new[] { new Vector3(-6f, waterY, -halfD + 2.5f), new Vector3(5f, waterY, -halfD + 2f),
                new Vector3(-4f, 0f, halfD - 2f), new Vector3(5.5f, 0f, halfD - 2.5f) })
                ctx.Child("ScrapSpawn_" + rsCount++ + "_General", pos + Vector3.up * 0.2f, null, 0)
                    .AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;
        }

        static void AddRoomPlans(TileBuildContext ctx) { }

        /// <summary>
        /// Returns false and leaves nothing in the scene when fewer than two walls come out. It
        /// also returns false, after destroying its group, when no wall has any solid run left.
        /// Every generated wall, including ones left fully open, is appended to pending as an
        /// InteriorWall before that last check.
        /// </summary>
        static bool BuildRoomPlan(TileBuildContext ctx, int index, List<InteriorWall> pending)
        {
            // The usable room is the tile rectangle shrunk by Inset on every side. Its y
            // coordinates are world z.
            float x0 = -ctx.HalfW + Inset, x1 = ctx.HalfW - Inset, y0 = -ctx.HalfD + Inset, y1 = ctx.HalfD - Inset;
            var walls = new List<TileFactory.PlanWall>();
            var cells = new List<UnityEngine.Rect>(); // space still to be cut
            UnityEngine.Rect room = UnityEngine.Rect.MinMaxRect(x0, y0, x1, y1);
            // A wide room is cut across its short side (y). near and far are that short axis's
            // bounds, so any lane walls run along the long axis.
            bool wide = room.width >= room.height;
            float near = wide ? y0 : x0, far = wide ? y1 : x1;
            // Optional lane: a pair of parallel walls across the short axis.
            if (ctx.Chance(0.7f) && (wide ? room.height : room.width) >= 11.4f)
            {
                // seg is half the lane width, and a is the lane centre. The range for a keeps
                // PlanMinCell plus seg clear of both walls.
                float seg = ctx.Range(1.15f, 1.6f);
                float lo = near + TileFactory.PlanMinCell + seg, hi = far - TileFactory.PlanMinCell - seg;
                bool oneCorner = ctx.Chance(0.3f);
                float a = ctx.Range(lo, hi);
                // When pinned, one lane wall falls exactly on the room edge (near or far). The
                // check below then skips it, so the lane borders the room wall with a single
                // partition.
                if (oneCorner) { a = ctx.Chance(0.5f) ? near + seg : far - seg; }    // pin it to a wall
                float runFrom = wide ? x0 : y0, runTo = wide ? x1 : y1;
                foreach (float end in new[] { -1f, 1f })
                {
                    float b = a + end * seg;
                    // Lane walls too close to a room edge, within HbFrontEndZ, are not built.
                    if (b <= near + TileFactory.HbFrontEndZ || b >= far - TileFactory.HbFrontEndZ) continue;
                    var w = new TileFactory.PlanWall { AlongX = wide, At = b, From = runFrom, To = runTo };
                    // Every lane wall gets at least one door. Walls longer than 14 m draw their
                    // extra door count from a higher range.
                    TileFactory.AddDoors(ctx, w, 1 + (runTo - runFrom > 14f ? ctx.RangeInt(1, 3) : ctx.RangeInt(0, 2)));
                    walls.Add(w);
                }
                // Only the areas on either side of the lane become cells for further cutting, so
                // the lane itself is never subdivided. A side thinner than HbFrontEndZ is dropped.
                if (wide)
                {
                    if (a - seg > y0 + TileFactory.HbFrontEndZ) cells.Add(UnityEngine.Rect.MinMaxRect(x0, y0, x1, a - seg));
                    if (a + seg < y1 - TileFactory.HbFrontEndZ) cells.Add(UnityEngine.Rect.MinMaxRect(x0, a + seg, x1, y1));
                }
                else
                {
                    if (a - seg > x0 + TileFactory.HbFrontEndZ) cells.Add(UnityEngine.Rect.MinMaxRect(x0, y0, a - seg, y1));
                    if (a + seg < x1 - TileFactory.HbFrontEndZ) cells.Add(UnityEngine.Rect.MinMaxRect(a + seg, y0, x1, y1));
                }
            }
            else
            {
                cells.Add(room);
            }
            int rounds = 0;
            // There are at most six rounds of cutting. A cell that is not cut in a round is not
            // carried into the next, so it stays as a finished room.
            while (cells.Count > 0 && rounds++ < 6)
            {
                var next = new List<UnityEngine.Rect>();
                foreach (UnityEngine.Rect cell in cells)
                {
                    // Each cell is cut across its longer side. For example, a 20 × 10 cell has
                    // split true and gets a wall of constant x somewhere in [xMin + PlanMinCell,
                    // xMax - PlanMinCell].
                    bool split = cell.width >= cell.height;
                    float len = split ? cell.width : cell.height;
                    // Cells under 8.4 m on their long side or under 45 m² in area are final.
                    if (len < 8.4f || cell.width * cell.height < 45f) continue;
                    // After the first round a cell may stay open.
                    if (rounds == 1 || !ctx.Chance(L0PillarChance))
                    {
                        // rounds is incremented in the loop test, so the first pass sees rounds ==
                        // 1 and always cuts.
                        float a = ctx.Range((split ? cell.xMin : cell.yMin) + TileFactory.PlanMinCell,
                            (split ? cell.xMax : cell.yMax) - TileFactory.PlanMinCell);
                        var w = split
                            ? new TileFactory.PlanWall { AlongX = false, At = a, From = cell.yMin, To = cell.yMax }
                            : new TileFactory.PlanWall { AlongX = true, At = a, From = cell.xMin, To = cell.xMax };
                        // Walls over 9 m have a 35% chance of a second door.
                        TileFactory.AddDoors(ctx, w, w.To - w.From > 9f && ctx.Chance(0.35f) ? 2 : 1);
                        walls.Add(w);
                        if (split) { next.Add(UnityEngine.Rect.MinMaxRect(cell.xMin, cell.yMin, a, cell.yMax));
                                     next.Add(UnityEngine.Rect.MinMaxRect(a, cell.yMin, cell.xMax, cell.yMax)); }
                        else       { next.Add(UnityEngine.Rect.MinMaxRect(cell.xMin, cell.yMin, cell.xMax, a));
                                     next.Add(UnityEngine.Rect.MinMaxRect(cell.xMin, a, cell.xMax, cell.yMax)); }
                    }
                }
                cells = next;
            }
            // With fewer than two walls there is no worthwhile layout, and nothing has been
            // created yet.
            if (walls.Count < 2) return false;
            UnityEngine.GameObject group = ctx.Child(TileFactory.RoomPlanName + index, UnityEngine.Vector3.zero);
            var paper = new MeshBuilder();
            var wood = new MeshBuilder();
            float fillH = ctx.H;
            int steps = 0;
            foreach (TileFactory.PlanWall w in walls)
            {
                // Each wall is cut into Inset-sized slots. The count is rounded up, so the last
                // slot may reach past w.To.
                int slots = UnityEngine.Mathf.CeilToInt((w.To - w.From) / Inset);
                var openS = new bool[slots];
                for (int s = 0; s < slots; s++)
                {
                    // A slot is opened when its centre lies within half a door's width of that
                    // door's centre.
                    float c = w.From + (s + 0.5f) * Inset;
                    foreach ((float dc, float dw, float _) in w.Doors)
                        if (UnityEngine.Mathf.Abs(c - dc) < dw / 2f) openS[s] = true;
                    if (!openS[s])
                    {
                        // A slot that would cut through something already placed stays open.
                        var w35 = w.AlongX ? UnityEngine.Rect.MinMaxRect(c - Inset / 2f, w.At - 0.35f, c + Inset / 2f, w.At + 0.35f)
                                           : UnityEngine.Rect.MinMaxRect(w.At - 0.35f, c - Inset / 2f, w.At + 0.35f, c + Inset / 2f);
                        // The test uses a 0.7 m-wide strip around the slot. Any slot that fails
                        // PartitionClear is left open.
                        if (!TileFactory.PartitionClear(ctx, w35)) openS[s] = true;
                    }
                }
                // Solid runs shorter than 0.6 m are opened up.
                for (int s = 0; s < slots; )
                {
                    if (openS[s]) { s++; continue; }
                    int e = s; while (e < slots && !openS[e]) e++;
                    // For example, with Inset 0.25 a two-slot run (0.5 m) is opened, while a
                    // three-slot run (0.75 m) stays solid.
                    if ((e - s) * Inset < 0.6f) for (int q = s; q < e; q++) openS[q] = true;
                    s = e;
                }
                for (int s = 0; s < slots; )
                {
                    if (openS[s]) { s++; continue; }
                    int e = s; while (e < slots && !openS[e]) e++;
                    // Each remaining solid run becomes one full-height segment with a rail. steps
                    // counts them for the empty check below.
                    PlanSegment(ctx, paper, wood, group, w, w.From + s * Inset, w.From + e * Inset, 0f, fillH, true);
                    steps++; s = e;
                }
                foreach ((float dc, float dw, float ent) in w.Doors)
                {
                    float d0 = dc - dw / 2f, d1 = dc + dw / 2f;
                    // s0i is the slot just before the door's start and s1i the slot at or after
                    // its end. A lintel from the door's entry height up to fillH is only built
                    // when both neighbours are in range and solid and the entry leaves more than
                    // Inset of wall above.
                    int s0i = UnityEngine.Mathf.FloorToInt((d0 - w.From) / Inset) - 1, s1i = UnityEngine.Mathf.CeilToInt((d1 - w.From) / Inset);
                    if (s0i >= 0 && s1i < slots && !openS[s0i] && !openS[s1i] && ent < fillH - Inset)
                        PlanSegment(ctx, paper, wood, group, w, d0, d1, ent, fillH, false);
                    UnityEngine.Vector2 door = w.AlongX ? new UnityEngine.Vector2(dc, w.At) : new UnityEngine.Vector2(w.At, dc);
                    // The door opening is reserved on the grid, dw wide along the wall and
                    // StairWidth deep across it.
                    ctx.Grid.Mark(w.AlongX ? OccupancyGrid.RectFromCenter(door.x, door.y, dw, TileFactory.StairWidth)
                                           : OccupancyGrid.RectFromCenter(door.x, door.y, TileFactory.StairWidth, dw), Cell.Reserved);
                }
                var ip = w.AlongX ? new InteriorWall(w.From, w.At, w.To, w.At) : new InteriorWall(w.At, w.From, w.At, w.To);
                ip.Thickness = TileFactory.PlanTh;
                pending.Add(ip);
            }
            // The group was made before any segment existed, so it is destroyed when none were
            // built.
            if (steps == 0) { UnityEngine.Object.DestroyImmediate(group); return false; }
            // The paper and rail builders become two meshes under the group, with ids offset by
            // 100 and 200 from the plan index.
            PartitionMesh(ctx, group, ctx.WallKey, paper, 100 + index);
            PartitionMesh(ctx, group, FeatureFactory.RailKey(ctx), wood, 200 + index);
            // The finished group is left inactive.
            group.SetActive(false);
            return true;
        }

        /// <summary>
        /// Splits the wall into count equal sections and tries to place one door at a random point
        /// in each. Width is drawn from MaxZoneReach to 2.1 m, and a 0.5 m margin plus half the
        /// width is kept from each section's ends. For example, with span 10, count 2 and width
        /// 1.6, the first door's centre falls between From + 1.3 and From + 3.7.
        /// </summary>
        static void AddDoors(TileBuildContext ctx, TileFactory.PlanWall w, int count)
        {
            float span = w.To - w.From;
            for (int i = 0; i < count; i++)
            {
                float width = ctx.Range(TileFactory.MaxZoneReach, 2.1f);
                float a = w.From + i * span / count + width / 2f + 0.5f, b = w.From + (i + 1) * span / count - width / 2f - 0.5f;
                if (b <= a) continue;
                // The third value is the door's opening height, which BuildRoomPlan uses as the
                // lintel base. 99 keeps the opening above fillH - Inset for any tile lower than
                // that, so no lintel is built.
                float entry = ctx.Chance(L0PillarChance) ? 99f : ctx.Range(DbLedgeD, Mathf.Min(2.7f, ctx.H - 0.3f));
                w.Doors.Add((ctx.Range(a, b), width, entry));
            }
            // When no section had room for a door, or count was 0, one 1.5 m door with a 2.4 m
            // opening goes at the wall's midpoint.
            if (w.Doors.Count == 0) w.Doors.Add(((w.From + w.To) * 0.5f, 1.5f, 2.4f));
        }

        /// <summary>One solid run of a plan wall: both faces, end caps, an underside when raised,
        /// an optional rail, a collider and, for rails, a blocked strip on the grid.</summary>
        static void PlanSegment(TileBuildContext ctx, MeshBuilder paper, MeshBuilder wood, GameObject group, TileFactory.PlanWall w,
            float s0, float s1, float y0, float y1, bool rail)
        {
            UnityEngine.Vector3 a = w.AlongX ? new UnityEngine.Vector3(s0, 0f, w.At) : new UnityEngine.Vector3(w.At, 0f, s0);
            UnityEngine.Vector3 b = w.AlongX ? new UnityEngine.Vector3(s1, 0f, w.At) : new UnityEngine.Vector3(w.At, 0f, s1);
            float len = s1 - s0, h = 0.075f;      // half the wall thickness
            // t is the unit direction from a to b, and n is its horizontal normal (up × t). The
            // two faces sit h either side of the centre line.
            UnityEngine.Vector3 t = (b - a) / len, n = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, t).normalized;
            UnityEngine.Vector3 mid = (a + b) / 2f;
            // UVs are measured from the tile's minimum edge along the wall, so adjacent segments
            // of one wall continue the same texture run.
            float l0 = s0 - (w.AlongX ? -ctx.HalfW : -ctx.HalfD), l1 = l0 + len;    // layer UV range
            // The +n face lists its ends in reverse order, b to a with l1 to l0, so it faces
            // outward along n while its texture lines up with the -n face.
            FaceRect(paper, b + n * h, a + n * h, y0, y1, n, l1, l0, ctx.H);
            FaceRect(paper, a - n * h, b - n * h, y0, y1, -n, l0, l1, ctx.H);
            // The end caps close the slab at a (facing -t) and at b (facing t) over the segment's
            // height.
            Quad4(paper, a + n * h + UnityEngine.Vector3.up * y0, a + n * h + UnityEngine.Vector3.up * y1, a - n * h + UnityEngine.Vector3.up * y1, a - n * h + UnityEngine.Vector3.up * y0, -t);
            Quad4(paper, b - n * h + UnityEngine.Vector3.up * y0, b - n * h + UnityEngine.Vector3.up * y1, b + n * h + UnityEngine.Vector3.up * y1, b + n * h + UnityEngine.Vector3.up * y0, t);
            if (y0 > 0.01f)
                paper.Quad(a - n * h + UnityEngine.Vector3.up * y0, a + n * h + UnityEngine.Vector3.up * y0, b + n * h + UnityEngine.Vector3.up * y0, b - n * h + UnityEngine.Vector3.up * y0, UnityEngine.Vector3.down,
                    new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.075f, 0f), new UnityEngine.Vector2(0.075f, len / 2f), new UnityEngine.Vector2(0f, len / 2f));
            // This yaw turns a box's local x onto t. For example, t = (1,0,0) gives 0° and t =
            // (0,0,1) gives -90°.
            float ang = -UnityEngine.Mathf.Atan2(t.z, t.x) * Mathf.Rad2Deg;
            // The rail is only added when the segment reaches above 0.945 m, so it fits under the
            // segment's top. It is 0.044 m longer than the segment.
            if (rail && y1 > 0.945f)
                wood.SolidBox(mid + UnityEngine.Vector3.up * 0.8225f, new UnityEngine.Vector3(len + 2 * 0.022f, 0.045f, 0.194f), ang);
            // The collider is a child of the group, centred at mid-height and rotated to the wall.
            // It is PlanTh thick, not 2h.
            UnityEngine.GameObject c = ctx.Child("Col_Plan", mid + UnityEngine.Vector3.up * ((y0 + y1) / 2f), group);
            c.transform.localRotation = UnityEngine.Quaternion.Euler(0f, ang, 0f);
            c.AddComponent<UnityEngine.BoxCollider>().size = new UnityEngine.Vector3(len, y1 - y0, TileFactory.PlanTh);
            // The blocked strip covers the segment's length along the wall and 0.45 m across it,
            // and it is only marked for railed segments.
            if (rail) ctx.Grid.Mark(TileFactory.FlatRect(mid, Abs(t * len) + Abs(n * 0.45f)), Cell.Blocked);
        }
    }
}
