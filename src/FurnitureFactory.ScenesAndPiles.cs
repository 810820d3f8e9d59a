/*
 * Places furniture set-pieces on a tile: single pieces wedged into walls, pieces sunk into the
 * floor, multi-piece wall scenes, and piles, plus helpers that turn a FurniturePiece into mesh
 * children and colliders. Most placers follow one pattern: scale the piece by 1.35, try candidate
 * spots up to Attempts times, reject spots that hit doorways, openings, occupied grid cells or
 * earlier footprints, then build meshes and colliders with ctx.SoundClear forced true and restored
 * afterwards. The chosen rect is then marked Blocked in ctx.Grid and added to ctx.Footprints, so
 * every later placer on the tile avoids it. Static counters (ScenesTried, ScenesPlaced,
 * PilesPlaced, the Pile* tallies, PileMiss, PileSize) record how placement went.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0;

internal static partial class FurnitureFactory
{
    /// <summary>
    /// Picks a chair (roll below 0.45), a couch (0.45 to 0.75) or a filing cabinet, and pushes it
    /// partly through a random wall at a tipped angle. Its meshes are appended to the tile's shared
    /// ctx.Mesh builders rather than to a GameObject of their own.
    /// </summary>
    private static void PlaceClipped(State st)
    {
        var ctx = st.Ctx;
        float roll = ctx.Range(0f, 1f);
        var piece = roll < 0.45f ? Level0Pieces.Chair(ctx)
            : roll < 0.75f ? Level0Pieces.Couch(ctx, ctx.Chance(0.5f))
            : OfficePieces.FilingCabinet(ctx);
        var p = piece?.Scale(1.35f);
        if (p == null || p.IsEmpty)
            return;
        // Wall lines are inset 0.1 from the tile half-extents.
        float hw = ctx.HalfW - 0.1f;
        float hd = ctx.HalfD - 0.1f;
        for (int a = 0; a < Attempts; a++)
        {
            // Side 0 is the +Z wall, 1 the -Z wall, 2 the +X wall and 3 the -X wall; inward points
            // from that wall back into the room.
            int side = ctx.RangeInt(0, 4);
            var inward = side switch
            {
                0 => Vector3.back,
                1 => Vector3.forward,
                2 => Vector3.left,
                _ => Vector3.right,
            };
            // Sides 0 and 1 run along X, so their offset uses hw; the 1.5 margin keeps the piece
            // away from corners.
            float along = side < 2 ? ctx.Range(-hw + 1.5f, hw - 1.5f) : ctx.Range(-hd + 1.5f, hd - 1.5f);
            // The larger half-extent is used so the square footprint covers the piece at any yaw;
            // 35–55% of it is buried. With ext 1 and inWall 0.45, the centre sits 0.55 inside the
            // wall line.
            float ext = Mathf.Max(p.HalfX, p.HalfZ);
            float inWall = ext * ctx.Range(0.35f, 0.55f);
            var wall = side switch
            {
                0 => new Vector3(along, 0f, hd),
                1 => new Vector3(along, 0f, -hd),
                2 => new Vector3(hw, 0f, along),
                _ => new Vector3(-hw, 0f, along),
            };
            var centre = wall + inward * (ext - inWall);
            // Half the time the piece rests on the floor, otherwise it is lifted. With ctx.H 2.6
            // and Height 1.5, 1.2 + a lift of 1.3 exceeds 2.4, so lift falls back to 0.
            float lift = ctx.Chance(0.5f) ? 0f : ctx.Range(0.3f, 1.6f);
            if (lift + p.Height * 0.8f > ctx.H - 0.2f)
                lift = 0f;
            // The rect is padded by 0.4 overall. Only its core, shrunk 0.3 per side, must be free
            // in the grid, while doorway and opening checks use the full rect. This placer checks
            // the grid but not Footprints.
            var rect = OccupancyGrid.RectFromCenter(centre.x, centre.z, 2f * ext + 0.4f, 2f * ext + 0.4f);
            if (!TileFactory.DoorwaysClear(ctx.Spec, rect)
                || !ctx.Grid.IsFree(Rect.MinMaxRect(rect.xMin + 0.3f, rect.yMin + 0.3f, rect.xMax - 0.3f, rect.yMax - 0.3f))
                || !OpeningsFree(ctx, rect, lift, lift + p.Height))
                continue;
            // Atan2(x, z) turns the inward vector into a Unity yaw. That yaw is jittered by ±50°,
            // and 30% of the time it is flipped 180°.
            float yaw = Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg + ctx.Range(-50f, 50f) + (ctx.Chance(0.3f) ? 180f : 0f);
            float tipX = ctx.Range(12f, 40f) * (ctx.Chance(0.5f) ? 1f : -1f);
            float tipZ = ctx.Range(-25f, 25f);
            var rot = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(tipX, 0f, tipZ);
            // The translate puts the point 15% up the piece at the origin, so tipping pivots
            // there. Without tipping, the base lands at height lift.
            var m = Matrix4x4.TRS(centre + Vector3.up * (lift + p.Height * 0.15f), rot, Vector3.one)
                    * Matrix4x4.Translate(-p.Pivot - Vector3.up * (p.Height * 0.15f));
            foreach (var kv in p.Parts)
                ctx.Mesh(kv.Key).Append(kv.Value, m);
            // The collider is an untipped box running from the wall line to depth inward, at full
            // height. Its 2·ext width lies along X for sides 0 and 1, and along Z otherwise.
            float depth = ext - inWall + ext * 0.4f;
            var colCentre = wall + inward * (depth / 2f) + Vector3.up * (lift + p.Height / 2f);
            // SoundClear is forced on only for this collider and then restored, so the caller's
            // setting survives.
            var prevSC = ctx.SoundClear;
            ctx.SoundClear = true;
            ctx.Collider(colCentre,
                side < 2 ? new Vector3(2f * ext, p.Height, depth) : new Vector3(depth, p.Height, 2f * ext), 0f);
            ctx.SoundClear = prevSC;
            ctx.Grid.Mark(rect, Cell.Blocked);
            ctx.Footprints.Add(rect);
            return;
        }
    }

    /// <summary>
    /// Returns null when the chair_wood mesh is unavailable. Otherwise it builds the scaled chair
    /// once into the static pairChair, and every later call returns that cached piece whatever ctx
    /// is passed.
    /// </summary>
    private static FurniturePiece PairChair(TileBuildContext ctx)
    {
        if (ModelLibrary.Mesh("chair_wood.mesh") == null)
            return null;
        return pairChair ??= Level0Pieces.Chair(ctx).Scale(1.35f);
    }

    private static FurniturePiece SunkenPick(TileBuildContext ctx)
    {
        // L0D tiles draw from old and lounge furniture, other biomes from Level0 and office
        // pieces. OldCouch and Level0 Chair each appear twice in their lists.
        var common = ctx.Biome.Id == "L0D"
            ? new List<System.Func<TileBuildContext, FurniturePiece>>
            {
                c => OldPieces.OldChair(c),
                c => OldPieces.OldCouch(c),
                c => OldPieces.Nightstand(c),
                c => OldPieces.Dresser(c),
                c => OldPieces.Suitcase(c),
                c => OldPieces.OldRadiator(c),
                c => LoungePieces.Armchair(c),
                c => LoungePieces.CoffeeTable(c),
                c => LoungePieces.FloorLamp(c, false),
                c => OldPieces.OldCouch(c),
            }
            : new List<System.Func<TileBuildContext, FurniturePiece>>
            {
                c => Level0Pieces.Chair(c),
                c => Level0Pieces.Chair(c),
                c => Level0Pieces.Couch(c, true),
                c => Level0Pieces.Couch(c, false),
                c => OfficePieces.Chair(c),
                c => OfficePieces.FilingCabinet(c),
            };
        var rare = new List<System.Func<TileBuildContext, FurniturePiece>>
        {
            c => OfficePieces.DeskUnit(c),
            c => HomePieces.Bookshelf(c),
            c => PoolroomsPieces.PlasticChair(c),
            c => PoolroomsPieces.Lounger(c),
            c => HomeExtras.Fridge(c),
            c => OpenOfficePieces.MeshChair(c),
            c => StoragePieces.OilDrums(c),
            c => HomeSeating.Armchair(c),
            c => OfficeMore.WaterDispenser(c),
            c => PoolroomsPieces.Stool(c),
            c => OfficeExtras.Photocopier(c),
        };
        // 75% of calls pick from common and the rest from rare; the chosen factory is then invoked
        // with ctx.
        return ctx.Pick(ctx.Chance(0.75f) ? common : rare)(ctx);
    }

    /// <summary>
    /// Places one piece partly sunk into the floor at a random free grid spot, tipped and turned at
    /// random.
    /// </summary>
    private static void PlaceSunkenLevel0(State st)
    {
        var ctx = st.Ctx;
        var p = SunkenPick(ctx)?.Scale(1.35f);
        if (p == null || p.IsEmpty)
            return;
        for (int a = 0; a < Attempts; a++)
        {
            // A 0.15 margin is added around the square extent.
            float ext = Mathf.Max(p.HalfX, p.HalfZ) + 0.15f;
            // pos is a Vector2 whose y is the world Z coordinate.
            if (!ctx.Grid.TryFind(ctx.Rng, 2f * ext, 2f * ext, out var pos))
                continue;
            var rect = OccupancyGrid.RectFromCenter(pos.x, pos.y, 2f * ext, 2f * ext);
            if (!TileFactory.DoorwaysClear(ctx.Spec, rect))
                continue;
            if (!OpeningsFree(ctx, rect, 0f, p.Height))
                continue;
            if (ctx.Footprints.Exists(fp => Overlaps(fp, rect)))
                continue;
            float yaw = ctx.Range(0f, 360f);
            // Sinks 20–67% of the height; a 1.0-high piece with frac 0.5 ends up half below floor
            // level.
            float frac = ctx.Range(0.2f, 0.67f);
            float sink = p.Height * frac;
            // In 35% of placements the piece stays nearly upright (±4°); otherwise it is tipped up
            // to ±28° about X and ±22° about Z.
            var tip = ctx.Chance(0.35f)
                ? Quaternion.Euler(ctx.Range(-4f, 4f), 0f, ctx.Range(-4f, 4f))
                : Quaternion.Euler(ctx.Range(-28f, 28f), 0f, ctx.Range(-22f, 22f));
            var m = Matrix4x4.TRS(new Vector3(pos.x, -sink, pos.y), Quaternion.Euler(0f, yaw, 0f) * tip, Vector3.one)
                    * Matrix4x4.Translate(-p.Pivot);
            // Clipped mesh building is used because part of the piece lies below the floor.
            var go = GroupMeshes(ctx, RareSunkenName, p, m, clip: true);
            // The collider covers only the exposed height, at least 0.15, from the floor up. It
            // follows the yaw but ignores the tip, and is parented under the piece's group.
            float h = Mathf.Max(0.15f, p.Height - sink);
            var prevSC = ctx.SoundClear;
            ctx.SoundClear = true;
            ctx.Collider(new Vector3(pos.x, h / 2f, pos.y), new Vector3(2f * p.HalfX, h, 2f * p.HalfZ), yaw)
                .transform.SetParent(go.transform, true);
            ctx.SoundClear = prevSC;
            ctx.Grid.Mark(rect, Cell.Blocked);
            ctx.Footprints.Add(rect);
            return;
        }
    }

    /// <summary>
    /// Builds a multi-piece scene against a wall through the build callback. hw is the half-extent
    /// along the wall and hd the depth; the two swap for the X walls so the rect matches the turned
    /// footprint.
    /// </summary>
    private static void PlaceScene(State st, string name, float hw, float hd, System.Action<TileBuildContext, Matrix4x4, GameObject> build)
    {
        // ScenesTried counts every call and ScenesPlaced only successes, so their difference is
        // the number of scenes that found no spot.
        ScenesTried++;
        var ctx = st.Ctx;
        for (int a = 0; a < Attempts; a++)
        {
            int side = ctx.RangeInt(0, 4);
            bool across = side >= 2;
            float ex = across ? hd : hw;
            float ez = across ? hw : hd;
            if (!WallCentre(ctx, side, ex, ez, 0.02f, out var c))
                continue;
            var rect = OccupancyGrid.RectFromCenter(c.x, c.y, 2f * ex, 2f * ez);
            if (!InsideSurface(ctx, rect) || !GridFree(ctx.Grid, rect) || !SolidFree(ctx, rect))
                continue;
            if (!TileFactory.DoorwaysClear(ctx.Spec, rect))
                continue;
            // Openings are checked up to a fixed 2.6 height for every scene.
            if (!OpeningsFree(ctx, rect, 0f, 2.6f))
                continue;
            if (ctx.Footprints.Exists(fp => Overlaps(fp, rect)))
                continue;
            var group = ctx.Child(name);
            var prevSC = ctx.SoundClear;
            ctx.SoundClear = true;
            // build receives a frame at the wall spot, turned by WallYaw(side); scene pieces give
            // their positions in that frame.
            build(ctx, Matrix4x4.TRS(new Vector3(c.x, 0f, c.y), Quaternion.Euler(0f, WallYaw(side), 0f), Vector3.one), group);
            ScenesPlaced++;
            ctx.SoundClear = prevSC;
            ctx.Grid.Mark(rect, Cell.Blocked);
            ctx.Footprints.Add(rect);
            return;
        }
    }

    /// <summary>
    /// x, z and yaw are in the scene frame. With sinkFrac above 0, the mesh is clipped and gets one
    /// box collider over its exposed height. Otherwise each of the piece's Cols is mapped through
    /// m, with the frame's yaw added to the collider's own yaw.
    /// </summary>
    private static void ScenePiece(TileBuildContext ctx, GameObject group, Matrix4x4 frame, FurniturePiece p, float x, float z, float yaw, float sinkFrac = 0f, float tipX = 0f, float tipZ = 0f)
    {
        p = p?.Scale(1.35f);
        if (p == null || p.IsEmpty)
            return;
        float sink = p.Height * sinkFrac;
        var m = frame * Matrix4x4.TRS(new Vector3(x, -sink, z), Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(tipX, 0f, tipZ), Vector3.one)
                * Matrix4x4.Translate(-p.Pivot);
        var go = GroupMeshes(ctx, p.Name, p, m, sinkFrac > 0f, group);
        var at = frame.MultiplyPoint3x4(new Vector3(x, 0f, z));
        float worldYaw = frame.rotation.eulerAngles.y + yaw;
        if (sinkFrac > 0f)
        {
            float h = Mathf.Max(0.15f, p.Height - sink);
            ctx.Collider(new Vector3(at.x, h / 2f, at.z), new Vector3(2f * p.HalfX, h, 2f * p.HalfZ), worldYaw)
                .transform.SetParent(go.transform, true);
            return;
        }
        foreach (var col in p.Cols)
            ctx.Collider(m.MultiplyPoint3x4(col.Center), col.Size, worldYaw + col.Yaw)
                .transform.SetParent(go.transform, true);
    }

    /// <summary>
    /// A couch sunk 30% and tipped, two lamps, a light anchor, a rug and a nightstand. All
    /// positions are fixed offsets in the scene frame.
    /// </summary>
    private static void LampNook(TileBuildContext ctx, Matrix4x4 frame, GameObject group)
    {
        ScenePiece(ctx, group, frame, Level0Pieces.Couch(ctx, false), 0.2f, -0.95f,
            ctx.Range(-22f, -12f), 0.3f, ctx.Range(-6f, 6f), ctx.Range(8f, 16f));
        foreach (var (offX, offZ) in new[] { (-1.4f, -1.3f), (1.55f, -1.1f) })
        {
            // The lamp on the negative-X offset gets the left variant.
            bool left = offX < 0;
            ScenePiece(ctx, group, frame,
                ctx.Biome.Id == "L0D" ? L0DPieces.Lamp(ctx, left) : LoungePieces.FloorLamp(ctx, left),
                offX, offZ, 0f);
        }
        // The anchor sits about 2.12 above the left lamp's spot at (-1.4, -1.3).
        ctx.Child("LightAnchor_S_l0nook_warmlamp_omni", frame.MultiplyPoint3x4(new Vector3(-1.4f, 2.12f, -1.15f)), group);
        // A rug 0.012 thick, centred at 0.006 height, so its underside rests on the floor.
        var ruggy = frame.MultiplyPoint3x4(new Vector3(-0.4f, 0.006f, 0.55f));
        var rug = new MeshBuilder();
        rug.SolidBox(ruggy, new Vector3(1.6f, 0.012f, 2.3f),
            frame.rotation.eulerAngles.y + ctx.Range(-15f, 15f), 1f);
        var rgo = ctx.Child("Mesh_furn_fabric_warm", parent: group);
        rgo.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(rug.ToMesh(ctx.Root.name + "_LampNookRug"));
        rgo.AddComponent<MeshRenderer>();
        // Records that the warm fabric key is in use, matching the Mesh_furn_fabric_warm child.
        MaterialLibrary.UsedKeys.Add("furn_fabric_warm");
        var ns = OldPieces.Nightstand(ctx);
        if (ns != null)
            ScenePiece(ctx, group, frame, ns, -0.4f, 0.55f, ctx.Range(-20f, 20f));
    }

    private static void BookNook(TileBuildContext ctx, Matrix4x4 frame, GameObject group)
    {
        // One bookshelf stands upright; the second is sunk 40–50% and tipped up to ±3°.
        ScenePiece(ctx, group, frame, HomePieces.Bookshelf(ctx),
            0.35f, -0.66f, 0f);
        ScenePiece(ctx, group, frame, HomePieces.Bookshelf(ctx),
            -0.5f, 0.15f, ctx.Range(-8f, 8f), ctx.Range(0.4f, 0.5f), ctx.Range(-3f, 3f), ctx.Range(-3f, 3f));
    }

    /// <summary>S_l0nook_chair_pile: a rare pile of chairs placed as one piece.</summary>
    private static void PlaceChairPile(State st)
    {
        // Chair piles need 0.2 of extra clearance around doorways.
        PlacePile(st, RareChairPileName, Level0Pieces.ChairPile(st.Ctx), 0.2f);
    }

    /// <summary>S_l0nook_furniture_pile: every furniture pile variant placed at one spot near the tile centre.</summary>
    private static void PlaceFurniturePile(State st)
    {
        var ctx = st.Ctx;
        // These pieces are not rescaled by 1.35. All variants are built stacked at the same spot,
        // each under its own Variant holder.
        var pieces = new List<FurniturePiece>(FurniturePiles.All(ctx));
        if (pieces.Count == 0)
            return;
        float ext = 0f, height = 0f;
        foreach (var p in pieces)
        {
            ext = Mathf.Max(ext, Mathf.Max(p.HalfX, p.HalfZ));
            height = Mathf.Max(height, p.Height);
        }
        // ext is the largest half-extent of any variant plus 0.2, so one square covers them all.
        ext += 0.2f;
        PileSize = 2f * ext;
        Vector2? pos = null;
        // Searches rings outward from the tile centre in steps of 0.5, up to 30% of the smaller
        // half-extent.
        float maxR = 0.3f * Mathf.Min(ctx.HalfW, ctx.HalfD);
        for (float r = 0f; r <= maxR && pos == null; r += 0.5f)
        {
            // Radius 0 tries one point; radius 0.5 gives max(6, 3) = 6 points, 1.5 gives 9 and 2
            // gives 12, spread evenly from a random start angle (6.283 ≈ 2π).
            int n = r == 0f ? 1 : Mathf.Max(6, Mathf.RoundToInt(r * 6f));
            var a0 = ctx.Range(0f, 6.283f);
            for (int k = 0; k < n; k++)
            {
                var a = a0 + k * 6.283f / n;
                var c = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
                var pile = OccupancyGrid.RectFromCenter(c.x, c.y, 2f * ext, 2f * ext);
                // Three rects serve different checks. The padded safe rect (1.5 margin per side)
                // must lie inside the tile and be walkable. Doorways are checked with a 0.6
                // margin, and openings and footprints with the bare pile. Each rejection reason
                // has its own counter.
                var clearR = OccupancyGrid.RectFromCenter(c.x, c.y, 2f * (ext + 0.6f), 2f * (ext + 0.6f));
                var safe = OccupancyGrid.RectFromCenter(c.x, c.y, 2f * ext + 3f, 2f * ext + 3f);
                if (!ctx.Grid.InsideTile(safe, 0.3f) || !ctx.Grid.IsWalkable(safe))
                {
                    PileNoGrid++;
                    continue;
                }
                if (!TileFactory.DoorwaysClear(ctx.Spec, clearR))
                {
                    PileNoDoor++;
                    continue;
                }
                if (!OpeningsFree(ctx, pile, 0f, height))
                {
                    PileNoOpen++;
                    continue;
                }
                if (ctx.Footprints.Exists(fp => Overlaps(fp, pile)))
                {
                    PileNoFoot++;
                    continue;
                }
                pos = c;
                break;
            }
        }
        if (pos == null)
        {
            // Appends the tile name and size, such as " Hall 12x8", while the log is under 400
            // characters.
            if (PileMiss.Length < 400)
                PileMiss += $" {ctx.Spec.Name} {ctx.HalfW * 2f:0}x{ctx.HalfD * 2f:0}";
            return;
        }
        var group = ctx.Child(RareFurniturePileName);
        var set = ctx.Child("VariantSet", new Vector3(pos.Value.x, 0f, pos.Value.y), group);
        var prevSC = ctx.SoundClear; ctx.SoundClear = true;
        for (int i = 0; i < pieces.Count; i++)
        {
            var p = pieces[i];
            var holder = ctx.Child("Variant", Vector3.zero, set);
            float yaw = ctx.Range(0f, 360f);
            var m = p.Placement(pos.Value, yaw);
            // m already places the meshes at pos, so the set's offset is subtracted to keep them
            // from being shifted twice.
            var go = GroupMeshes(ctx, RareFurniturePileName + i, p, Matrix4x4.Translate(-set.transform.localPosition) * m, clip: false, holder);
            foreach (var col in p.Cols)
            {
                var bx = ctx.Collider(m.MultiplyPoint3x4(col.Center), col.Size, yaw + col.Yaw);
                // Colliders with their own rotation replace the yaw-only rotation with yaw
                // combined with col.Rot.
                if (col.HasRot)
                    bx.transform.localRotation = Quaternion.Euler(0f, yaw, 0f) * col.Rot;
                bx.transform.SetParent(go.transform, true);
            }
            foreach (var hull in p.Hulls)
            {
                // A collider object is created, and its box is removed so that the object can
                // carry a convex MeshCollider built from the hull points placed by m.
                var ghost = ctx.Collider(Vector3.zero, Vector3.one, 0f).gameObject;
                Object.DestroyImmediate(ghost.GetComponent<BoxCollider>());
                ghost.transform.localRotation = Quaternion.identity;
                var hv = new Vector3[hull.Length];
                for (int v = 0; v < hull.Length; v++) hv[v] = m.MultiplyPoint3x4(hull[v]);
                var hi = new int[(hv.Length - 2) * 3];
                // Fan triangulation from vertex 0: 5 points give (0,1,2), (0,2,3), (0,3,4). A
                // convex MeshCollider builds its hull from the vertices.
                for (int v = 0; v + 2 < hv.Length; v++) { hi[3 * v] = 0; hi[3 * v + 1] = v + 1; hi[3 * v + 2] = v + 2; }
                // 32-bit indices are used above 65000 vertices.
                var hm = new Mesh { name = "BR_PileHull", indexFormat = hv.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                hm.vertices = hv;
                hm.triangles = hi;
                var mc = ghost.AddComponent<MeshCollider>();
                mc.convex = true;
                mc.sharedMesh = hm;
                ghost.transform.SetParent(go.transform, true);
            }
        }
        ctx.SoundClear = prevSC;
        var cover = OccupancyGrid.RectFromCenter(pos.Value.x, pos.Value.y, 2f * ext, 2f * ext);
        ctx.Grid.Mark(cover, Cell.Blocked);
        ctx.Footprints.Add(cover);
        PilesPlaced++;
    }

    /// <summary>
    /// Places a pile at a random free grid spot. For the furniture pile name, it tries three times
    /// as many spots, keeps the valid one nearest the tile origin and sets PileSize; other piles
    /// take the first valid spot.
    /// </summary>
    private static void PlacePile(State st, string name, FurniturePiece piece, float clear)
    {
        var ctx = st.Ctx;
        var p = piece?.Scale(1.35f);
        if (p == null || p.IsEmpty)
            return;
        float extent = Mathf.Max(p.HalfX, p.HalfZ) + 0.2f;
        bool furnPile = name == RareFurniturePileName;
        if (furnPile)
            PileSize = 2f * extent;
        Vector2? best = null;
        float bestR = float.MaxValue;
        for (int a = 0; a < Attempts * (furnPile ? 3 : 1); a++)
        {
            if (!ctx.Grid.TryFind(ctx.Rng, 2f * extent, 2f * extent, out var pos))
                continue;
            var pile = OccupancyGrid.RectFromCenter(pos.x, pos.y, 2f * extent, 2f * extent);
            // Doorways are checked against the pile grown by clear on each side.
            var clearR = OccupancyGrid.RectFromCenter(pos.x, pos.y, 2f * (extent + clear), 2f * (extent + clear));
            if (!TileFactory.DoorwaysClear(ctx.Spec, clearR))
                continue;
            if (!OpeningsFree(ctx, pile, 0f, p.Height))
                continue;
            if (ctx.Footprints.Exists(fp => Overlaps(fp, pile)))
                continue;
            if (pos.magnitude < bestR)
            {
                best = pos;
                bestR = pos.magnitude;
            }
            if (!furnPile)
                break;
        }
        if (best == null)
            return;
        var center = best.Value;
        var rect = OccupancyGrid.RectFromCenter(center.x, center.y, 2f * extent, 2f * extent);
        float yaw = ctx.Range(0f, 360f);
        var m = p.Placement(center, yaw, 0f);
        // The pile is built unclipped on the floor with a random yaw.
        var go = GroupMeshes(ctx, name, p, m, clip: false);
        var prevSC = ctx.SoundClear; ctx.SoundClear = true;
        foreach (var col in p.Cols)
            ctx.Collider(m.MultiplyPoint3x4(col.Center), col.Size, yaw + col.Yaw)
                .transform.SetParent(go.transform, true);
        ctx.SoundClear = prevSC;
        ctx.Grid.Mark(rect, Cell.Blocked);
        ctx.Footprints.Add(rect);
        if (furnPile)
            PilesPlaced++;
    }

    /// <summary>Places a piece unclipped under a parent, centre X/Z at the given point, base at Y, with its colliders.</summary>
    internal static void PlaceFixedIn(TileBuildContext ctx, GameObject parent, FurniturePiece p, Vector2 centre, float yaw, float baseY = 0f)
    {
        p = p?.Scale(1.35f);
        if (p == null || p.IsEmpty)
            return;
        var m = p.Placement(centre, yaw, baseY);
        var go = GroupMeshes(ctx, p.Name, p, m, clip: false, parent);
        var prevSC = ctx.SoundClear;
        ctx.SoundClear = true;
        foreach (var col in p.Cols)
            ctx.Collider(m.MultiplyPoint3x4(col.Center), col.Size, yaw + col.Yaw)
                .transform.SetParent(go.transform, true);
        ctx.SoundClear = prevSC;
    }

    /// <summary>Mesh_ part keys that must stay out of the walkable navmesh.</summary>
    internal static bool NoNavKey(string key) =>
        key is "ent_roof" or "ent_shingle" or "pr_palm_bark" or "pr_leaf" or "pr_leaf_dark" or "furn_plant";

    /// <summary>
    /// Reuses an existing NavMeshModifier if one is present. Roof parts are left out of the bake
    /// and moved to Unity's built-in Ignore Raycast layer; other parts stay in the bake as a
    /// non-walkable area.
    /// </summary>
    internal static void NoNav(GameObject go, string key = null)
    {
        var mod = go.GetComponent<Unity.AI.Navigation.NavMeshModifier>()
                  ?? go.AddComponent<Unity.AI.Navigation.NavMeshModifier>();
        if (key == "ent_roof" || key == "ent_shingle")
        {
            // roofs: ignored when baking
            mod.ignoreFromBuild = true;
            go.layer = 2;
            return;
        }
        mod.overrideArea = true;
        mod.area = 1; // not walkable
    }

    /// <summary>
    /// Creates a group with one Mesh_ child per part key, built clipped or unclipped through m.
    /// Parts that come out empty get no child, but the group is returned even if every part is
    /// empty.
    /// </summary>
    internal static GameObject GroupMeshes(TileBuildContext ctx, string name, FurniturePiece p, Matrix4x4 m, bool clip, GameObject parent = null)
    {
        var go = ctx.Child(name, parent: parent);
        foreach (var kv in p.Parts)
        {
            var b = new MeshBuilder();
            if (clip)
                b.AppendClipped(kv.Value, m, -0.08f, -0.25f);
            else
                b.Append(kv.Value, m);
            if (b.IsEmpty)
                continue;
            var child = ctx.Child("Mesh_" + kv.Key, parent: go);
            child.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(b.ToMesh(ctx.Root.name + "_" + name + "_" + kv.Key));
            child.AddComponent<MeshRenderer>();
            // A group named palm keeps all its parts off the walkable navmesh, whatever their
            // keys.
            if (name == "palm" || NoNavKey(kv.Key))
                NoNav(child, kv.Key);
        }
        return go;
    }
}
