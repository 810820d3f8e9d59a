/*
 * Builds the DunGen tile templates once, for every biome and layout spec, under a hidden inactive
 * root, then generates the textures their materials need. BuildAll creates the root, the shared
 * doorway socket and the connectors, then calls Build for each spec and records the result in four
 * registries. Build shapes the room by biome, sends stair, balcony and chasm specs to their own
 * builders and flat rooms to BuildShell and the feature passes, then turns each material's mesh
 * data into objects and fixes the Tile bounds. BuildShell and BuildPerimeterWall write meshes,
 * colliders, occupancy-grid marks and opening records into the shared TileBuildContext, and
 * WallSegment adds each plain stretch of wall. The geometry helpers set the tile-local frame:
 * origin at the room center, walls at ±W/2 on x and ±D/2 on z.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
    // -- Build ------------------------------------------------------------

    public static void BuildAll()
    {
        // A non-null Root marks a finished build, so a second call returns without making
        // duplicate templates.
        if (Root != null) return; // already built (hooks can re-register)

        roomLayer = LayerMask.NameToLayer("Room");
        // NameToLayer returns -1 when no layer has that name, so layer 8 is used instead.
        if (roomLayer < 0) roomLayer = 8;
        Root = new GameObject("BackroomsLevel0_Templates");
        UnityEngine.Object.DontDestroyOnLoad(Root);
        Root.hideFlags = HideFlags.HideAndDontSave;
        // Templates sit under an inactive root, so none of their components run; DontDestroyOnLoad
        // keeps them across scene loads and HideAndDontSave keeps them out of the hierarchy and
        // out of saved scenes.
        Root.SetActive(false);

        Socket = Plugin.Keep(ScriptableObject.CreateInstance<DoorwaySocket>());
        Socket.name = "BackroomsDoorwaySocket";
        // The size field is reached through a nullable reflection handle; when it is null the
        // socket keeps its default size. The 3.6 m height matches the door opening top used in
        // BuildPerimeterWall.
        SocketSizeField?.SetValue(Socket, new Vector2(DoorW, 3.6f));

        // Biome textures and door connectors are set up before any tile is built.
        BiomeTextures.RegisterAll();
        BuildDoorConnectors();

        var start = DateTime.Now;
        start = DateTime.Now;
        foreach (var biome in BiomeLibrary.All)
        {
            foreach (var spec in LayoutLibrary.Specs(biome))
            {
                // Specs with the Start role are dropped for biomes that cannot hold the start
                // room.
                if ((spec.Role & TileRole.Start) != 0 && !biome.CanStart) continue;

                string name = $"{biome.Id}_{spec.Name}";
                // Template names are "biomeId_specName"; the first spec with a name wins and later
                // ones are logged and skipped.
                if (Templates.ContainsKey(name))
                {
                    Plugin.Log.LogWarning($"Duplicate tile name {name}, skipped.");
                    continue;
                }
                // A failing spec is logged and the loop goes on; nothing is added to the
                // registries for it.
                try
                {
                    var tile = Build(spec, biome, name);
                    // All four registries are filled together, so any template in TemplateSet also
                    // has a name, a biome and a spec entry.
                    Templates[name] = tile;
                    TemplateSet.Add(tile);
                    TemplateBiome[tile] = biome;
                    TemplateSpec[tile] = spec;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Failed to build tile {name}: {e}");
                }
            }
        }
        int hazardPoints = 0;
        foreach (var go in TemplateSet)
        {
            // Passing true counts RandomMapObjects on inactive children too, which matters because
            // every template sits under an inactive root.
            hazardPoints += go.GetComponentsInChildren<RandomMapObject>(true).Length;
        }
        // Count the cabinets placed across every template and the templates that hold at least one.
        int cabinetCount = 0, cabinetTiles = 0;
        foreach (var go in TemplateSet)
        {
            int n = 0;
            // Only direct children of each template are checked for the "Cabinet_" prefix.
            foreach (Transform child in go.transform)
            {
                if (child.name.StartsWith("Cabinet_")) n++;
            }
            cabinetCount += n;
            if (n > 0) cabinetTiles++;
        }
        Plugin.Log.LogInfo($"[Cabinets] {cabinetCount} lootable cupboard(s) across {cabinetTiles} room template(s) (Liminal Home, and old ones in Level 0D).");
        Plugin.Log.LogInfo($"[Bounds] {deeperBounds.Count} room(s) reach further below their floor than before: {string.Join(", ", deeperBounds)}");
        // The elapsed time covers the tile build loop and the two counting passes.
        Plugin.Log.LogInfo($"Built {Templates.Count} tile templates across {BiomeLibrary.All.Count} biomes in {(DateTime.Now - start).TotalMilliseconds:0} ms ({hazardPoints} hazard spawn points).");

        // Generate the textures for every material the templates and connectors use, once, and time it.
        var warmStart = DateTime.Now;
        // Keys from both templates and connectors are collected before prewarming, so each used
        // material gets its texture in the one pass.
        MaterialLibrary.CollectUsedKeys(TemplateSet);
        MaterialLibrary.CollectUsedKeys(ConnectorTemplates);
        MaterialLibrary.PrewarmTextures();
        Plugin.Log.LogInfo($"Generated textures for {MaterialLibrary.UsedKeys.Count} materials in {(DateTime.Now - warmStart).TotalMilliseconds:0} ms.");
    }

    // -- Geometry helpers --------------------------------------------------

    /// <summary>Unit vector outward through a wall, in tile-local space (wall plane = ±half-extent).</summary>
    public static Vector3 Outward(Side s) => s switch
    {
        Side.North => Vector3.forward,
        Side.South => Vector3.back,
        Side.East => Vector3.right,
        _ => Vector3.left,
    };

    /// <summary>Unit vector along a wall, in tile-local space.</summary>
    public static Vector3 Along(Side s) => s is Side.North or Side.South ? Vector3.right : Vector3.forward;

    /// <summary>Wall length along an axis.</summary>
    private static float SideLength(TileSpec t, Side s) => s is Side.North or Side.South ? t.W : t.D;

    /// <summary>Center of a wall plane, in tile-local space.</summary>
    public static Vector3 FaceCenter(TileSpec t, Side s) =>
        Vector3.Scale(Outward(s), new Vector3(t.W / 2f, 0f, t.D / 2f));

    /// <summary>
    /// Cross(up, outward) gives +x on North, -x on South, -z on East and +z on West, so it matches
    /// Along on North and West and is opposite on South and East.
    /// </summary>
    internal static Vector3 Right(Side s) => Vector3.Cross(Vector3.up, Outward(s));

    /// <summary>Tile-local point on a wall, Inset behind its plane, centered on the span.</summary>
    private static Vector3 SlotPoint(TileSpec t, Slot slot) =>
        FaceCenter(t, slot.Side) + Along(slot.Side) * slot.Offset - Outward(slot.Side) * Inset;

    /// <summary>
    /// Turns direction-scaled sizes such as right * len, which may be negative, into positive box
    /// sizes.
    /// </summary>
    private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

    /// <summary>
    /// Projects a box onto the floor plane as an XZ rectangle for the occupancy grid.
    /// </summary>
    private static Rect FlatRect(Vector3 center, Vector3 size) =>
        OccupancyGrid.RectFromCenter(center.x, center.z, Mathf.Abs(size.x), Mathf.Abs(size.z));

    /// <summary>
    /// Unity throws when assigning a tag that is not defined, so the failure is logged and the
    /// object stays untagged; an empty tag is ignored.
    /// </summary>
    internal static void SafeTag(GameObject go, string tag)
    {
        if (string.IsNullOrEmpty(tag)) return;
        try { go.tag = tag; }
        catch (Exception) { Plugin.Log.LogWarning($"Tag '{tag}' does not exist; '{go.name}' left untagged."); }
    }

    /// <summary>
    /// Runs one build pass so that its exception is logged with the pass and tile name while the
    /// rest of the tile still gets built.
    /// </summary>
    private static void Run(string what, string tile, Action action)
    {
        try { action(); } catch (Exception e) { Plugin.Log.LogError($"{what} failed on {tile}: {e}"); }
    }

    // -- One tile ---------------------------------------------------------

    private static GameObject Build(TileSpec t, BiomeDef biome, string name)
    {
        var root = new GameObject(name);
        root.layer = roomLayer;
        // Passing false keeps the new tile at local origin under Root.
        root.transform.SetParent(Root.transform, false);

        // A shift look on the spec replaces the biome for building; the context's random seed
        // comes from the tile name.
        var ctx = new TileBuildContext(t, t.Look ?? biome, root, roomLayer, name.GetHashCode());

        // Level 0's flat rooms get their own shaping; a shift override keeps its plan as authored.
        if (biome.Id == "L0" && t.Drop <= 0f && t.Look == null) Level0Shape(ctx);

        // Level 0D copies Level 0's shapes on its own random stream.
        if (biome.Id == "L0D" && t.Drop <= 0f && t.Look == null) ctx.OwnStream(0x51A9E, () => Level0Shape(ctx));

        // Partition walls for both Level 0 and Level 0D, after the shaping above.
        if ((biome.Id == "L0" || biome.Id == "L0D") && t.Drop <= 0f && t.Look == null) AddPartitions(ctx);

        // Wall fins on Level 0's flat rooms.
        if (biome.Id == "L0" && t.Drop <= 0f && t.Look == null) AddWallFins(ctx);

        // The same fins on Level 0D, on their own random stream.
        if (biome.Id == "L0D" && t.Drop <= 0f && t.Look == null) ctx.OwnStream(0xF125, () => AddWallFins(ctx));

        // Office rooms get their own shaping.
        if (biome.Id == "OFF" && t.Drop <= 0f && t.Look == null) OfficeShape(ctx);

        // The home-entrance room's wall texture spans the full ceiling height.
        if (t.Tags.Contains("homeentrance")) ctx.WallV = ctx.Biome.CeilingHeight;

        // ctx.Biome is the look when one is set, unlike the biome.Id checks above; set after the
        // home-entrance line, this wins when both apply.
        if (ctx.Biome.Id == "PR")
        {
            ctx.WallV = 2f;
        }

        // Order matters: spiral or flooded drops first, then balconies with a drop, then chasms
        // whatever their drop, then any other drop as stairs, and only tiles with no drop get a
        // shell; a "balcony" tag with zero drop falls through to the flat shell.
        if (t.Drop > 0f && (t.Tags.Contains(PrSpiralTag) || t.Tags.Contains(PrFloodedTag)))
        {
            // Stage names the current build phase on the context.
            ctx.Stage = "Stairs";
            if (t.Tags.Contains(PrSpiralTag)) BuildPrSpiralTile(ctx); else BuildPrFloodedTile(ctx);
        }
        else if (t.Tags.Contains("balcony") && t.Drop > 0f)
        {
            ctx.Stage = "Balcony";
            if (t.Tags.Contains("homebalcony")) BuildHomeBalconyTile(ctx);
            else if (t.Tags.Contains(L0BalconyTag)) BuildL0BalconyTile(ctx);
            else BuildBalconyTile(ctx);
        }
        else if (t.Tags.Contains(ChasmTag))
        {
            ctx.Stage = "Chasm";
            BuildChasmTile(ctx);
        }
        else if (t.Drop > 0f)
        {
            ctx.Stage = "Stairs";
            if (t.Tags.Contains(AngledRampTag)) BuildAngledRampTile(ctx);
            else if (t.Tags.Contains("openstair")) BuildOpenStairTile(ctx);
            else BuildStairTile(ctx);
        }
        else
        {
            // The shell is not wrapped in Run, so its failure aborts the tile and is caught in
            // BuildAll; the later passes each fail on their own.
            BuildShell(ctx);
            ctx.Stage = "Features";
            Run("FeatureFactory", name, () => FeatureFactory.Apply(ctx));
            ctx.Stage = "Furniture";
            Run("FurnitureFactory", name, () => FurnitureFactory.Populate(ctx));
            Run("GameplayPoints", name, () => GameplayPoints.Place(ctx));
            Run("EnsureHazards", name, () => EnsureHazards(ctx));
        }

        // Lighting only on flat tiles; audio and wall joints on every tile.
        if (t.Drop <= 0f) BuildLighting(ctx);
        // Audio is not wrapped in Run, unlike the wall-joint pass after it.
        BuildAudio(ctx);
        Run("WallJoints", name, () => CloseWallJoints(ctx));

        // One mesh object per material key, so each keeps its own material.
        foreach (var entry in ctx.Meshes)
        {
            // Empty builders get no object, so no empty mesh renderers are made.
            if (entry.Value.IsEmpty) continue;
            var go = ctx.Child($"Mesh_{entry.Key}", Vector3.zero);
            go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(entry.Value.ToMesh(name + "_" + entry.Key));
            // Emissive materials whose emission scale reaches HbFrontEndZ cast no shadows; all
            // others do.
            go.AddComponent<MeshRenderer>().shadowCastingMode = MaterialLibrary.IsEmissive(entry.Key) && MaterialLibrary.Spec(entry.Key).EmissionScale >= HbFrontEndZ ? ShadowCastingMode.Off : ShadowCastingMode.On;
        }

        // One ShiftLevel's override geometry per (level, material key), under its own child of the tile so
        // enabling one is a single SetActive; only level 0 starts active.
        bool anyShift = false;
        // Each shift level gets one "Shift_n" child, created when the first non-empty mesh for
        // that level appears and then found by name for the rest.
        foreach (var entry in ctx.ShiftMeshes)
        {
            if (entry.Value.IsEmpty) continue;
            string shiftName = $"Shift_{entry.Key.level}";
            var shiftRoot = root.transform.Find(shiftName);
            if (shiftRoot == null)
            {
                shiftRoot = ctx.Child(shiftName, Vector3.zero).transform;
                // Only level 0 starts active; the others stay hidden until switched on.
                shiftRoot.gameObject.SetActive(entry.Key.level == 0);
            }
            var go = ctx.Child($"Mesh_{entry.Key.key}", Vector3.zero, shiftRoot.gameObject);
            go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(entry.Value.ToMesh($"{name}_S{entry.Key.level}_{entry.Key.key}"));
            // Shift geometry never casts shadows.
            go.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            anyShift = true;
        }
        // ShiftController is added only when at least one non-empty shift mesh was made.
        if (anyShift) root.AddComponent<ShiftController>();

        root.AddComponent<PanelSync>();

        var tile = root.AddComponent<Tile>();
        tile.AllowRotation = true;
        tile.RepeatMode = t.Repeat;

        // Entrance tiles declare their doorways explicitly: those toward the back are entrances, the rest exits.
        if (t.Tags.Contains("homeentrance") || t.Tags.Contains("poolentrance"))
        {
            foreach (var d in root.GetComponentsInChildren<Doorway>(true))
            {
                // With D = 10, a doorway whose local z is below 4.5 becomes an entrance and one at
                // z = 5 on the north wall becomes an exit.
                if (d.transform.localPosition.z < t.D / 2f - 0.5f) tile.Entrances.Add(d);
                else tile.Exits.Add(d);
            }
        }

        // A negative ConnectionChance leaves the generator's own chance in place.
        if (t.ConnectionChance >= 0f) { tile.OverrideConnectionChance = true; tile.ConnectionChance = t.ConnectionChance; }

        // Keep the generator's own bounds off the geometry: the spec is the reference. The bottom reaches
        // the lowest floor below the base — the drop, any non-fatal hole or sunken cell, or any mesh that
        // actually goes deeper.
        tile.OverrideAutomaticTileBounds = true;
        // The bottom starts at the drop and only grows; each rule below adds a margin under the
        // deepest floor.
        float bottom = t.Drop;
        foreach (var hole in t.Holes)
        {
            if (hole.Depth > NarrowRampHalf && !hole.Fatal) bottom = Mathf.Max(bottom, hole.Depth + 0.3f);
        }
        foreach (var hole in t.Holes)
        {
            // A non-fatal hole 2 m deep pushes the bottom to 2.55 m; fatal holes are left out.
            if (!hole.Fatal) bottom = Mathf.Max(bottom, hole.Depth + 0.55f);
        }
        // With Drop 0 and Sunk 0.5 the bottom becomes at least 0.8 m.
        if (t.Sunk > 0f) bottom = Mathf.Max(bottom, t.Drop + t.Sunk + 0.3f);
        float below = BelowFloor(root);
        // Measured mesh depth replaces the spec only when it goes more than 1 cm deeper, and each
        // such room is logged at the end of BuildAll.
        if (below > bottom + 0.01f)
        {
            bottom = below + 0.05f; // 5 cm of grace over everything the meshes actually reach
            deeperBounds.Add($"{t.Name} {bottom:0.00} m");
        }
        // The box runs from -bottom to H: with H = 3.6 and bottom = 0.8 the center y is 1.4 and
        // the height 4.4.
        tile.TileBoundsOverride = new Bounds(
            new Vector3(0f, (ctx.H - bottom) / 2f, 0f),
            new Vector3(t.W, ctx.H + bottom, t.D));
        tile.RecalculateBounds();
        return root;
    }

    /// <summary>Deepest point under y=0 (tile-local) to which any tile mesh extends; 0 if nothing goes below.</summary>
    private static float BelowFloor(GameObject root)
    {
        // Zero means nothing below the floor; depths are kept as positive numbers.
        float deepest = 0f;
        // Multiplied by each child's localToWorld, this maps mesh points into the tile's local
        // space whatever the child's nesting.
        var worldToLocal = root.transform.worldToLocalMatrix;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            // Null meshes and the RadarMap mesh are not measured.
            if (filter.sharedMesh == null || filter.name == "RadarMap") continue;
            // Meshes under a pit shaft go below the floor on purpose and are not counted.
            var t = filter.transform;
            bool shaft = false;
            // Walks up from the mesh to the tile root; any ancestor whose name starts with
            // ShaftName excludes it.
            for (; t != null && t != root.transform; t = t.parent)
                if (t.name.StartsWith(ShaftName)) { shaft = true; break; }
            if (shaft) continue;
            var bounds = filter.sharedMesh.bounds;
            var toLocal = worldToLocal * filter.transform.localToWorldMatrix;
            // Each bit of i picks the min or max of one axis of the mesh bounds, so the eight
            // values visit all corners; i = 5 is +x, -y, +z.
            for (int i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // The transformed corners bound a rotated mesh conservatively; y is negated so
                // depth below zero counts as positive.
                deepest = Mathf.Max(deepest, -toLocal.MultiplyPoint3x4(corner).y);
            }
        }
        // Shallow depths (floor debris and the like) don't count as below-floor.
        return deepest > 0.27f ? deepest : 0f;
    }

    /// <summary>
    /// Gives a large tile that allows hazards but has no RandomMapObject yet a few hazard spawn points, picked
    /// at random from its AI nodes, away from perimeter openings, slots and each other.
    /// </summary>
    private static void EnsureHazards(TileBuildContext ctx)
    {
        var t = ctx.Spec;
        // Tiles without the hazard flag, or under 48 m² (6×7 = 42 fails, 6×8 = 48 passes), get
        // nothing.
        if (!t.Hazards || t.W * t.D < 48f) return;

        // Any RandomMapObject already placed, even inactive, means the tile needs no extra points.
        if (ctx.Root.GetComponentsInChildren<RandomMapObject>(true).Length > 0) return;

        var keepClear = new List<Vector3>();
        // Perimeter openings and "Slot_" children are kept clear; direct "AINode" children are the
        // only candidates.
        foreach (var opening in ctx.Openings) { if (opening.Perimeter) keepClear.Add(opening.Center); }
        var candidates = new List<Vector3>();
        foreach (Transform c in ctx.Root.transform)
        {
            if (c.name.StartsWith("Slot_")) keepClear.Add(c.localPosition);
            else if (c.name.StartsWith("AINode")) candidates.Add(c.localPosition);
        }
        // A Fisher–Yates shuffle with the tile's own random stream, so the same context picks the
        // same nodes.
        for (int k = candidates.Count - 1; k > 0; k--) { int j = ctx.Rng.Next(k + 1); var tmp = candidates[k]; candidates[k] = candidates[j]; candidates[j] = tmp; }

        // One point per 60 m², rounded and held to 1–4: 10×12 = 120 gives 2, 8×6 = 48 gives 1,
        // 20×20 gives 4.
        int need = Mathf.Clamp(Mathf.RoundToInt(t.W * t.D / 60f), 1, 4);
        var spawns = new List<Vector3>();
        foreach (var c in candidates)
        {
            if (spawns.Count >= need) break;
            var flat = new Vector3(c.x, 0f, c.z);
            bool clear = true;
            foreach (var k in keepClear)
            {
                // Candidates are tested on the floor plane: at least 3.5 m from every kept-clear
                // point and 4 m from every spawn already chosen.
                if (Vector3.Distance(flat, new Vector3(k.x, 0f, k.z)) < 3.5f) { clear = false; break; }
            }
            foreach (var s in spawns)
            {
                if (Vector3.Distance(flat, s) < 4f) { clear = false; break; }
            }
            // When candidates run out first, fewer than need points are placed.
            if (!clear) continue;
            spawns.Add(flat);
            var spawn = ctx.Child($"HazardSpawn_F{spawns.Count}", flat, null, 0).AddComponent<RandomMapObject>();
            spawn.randomizePosition = true;
            // Each spawn may move within 2 m of its point at spawn time.
            spawn.spawnRange = 2f;
        }
    }

    /// <summary>
    /// Floor, ceiling, perimeter walls, blocks/pillars, platforms, interior walls and slots of a flat room,
    /// then free walkways from each door to the middle of the room and between the doors.
    /// </summary>
    private static void BuildShell(TileBuildContext ctx)
    {
        var t = ctx.Spec;
        var biome = ctx.Biome;
        float h = ctx.H;
        float hw = ctx.HalfW;
        float hd = ctx.HalfD;

        BuildFloor(ctx);
        ctx.Mesh(ctx.CeilingKey).FlatRect(-hw, -hd, hw, hd, h, false,
            biome.CeilingUvScale > 0f ? biome.CeilingUvScale : biome.CeilingTile > 0f ? 2f * biome.CeilingTile : NarrowRampHalf);
        // A 0.12 m slab collider closes the ceiling.
        ctx.Collider(new Vector3(0f, h - RedTubeChance, 0f), new Vector3(t.W, 0.12f, t.D));

        // The index runs across all four sides in North, South, East, West order, so each doorway
        // of the tile gets its own number.
        int doorIndex = 0;
        foreach (var side in new[] { Side.North, Side.South, Side.East, Side.West })
        {
            BuildPerimeterWall(ctx, side, ref doorIndex);
        }

        // SoundClear is set only while blocks and pillars are emitted and cleared right after.
        ctx.SoundClear = true;
        foreach (var block in t.Blocks)
        {
            var center = new Vector3(block.x, h / 2f, block.y);
            var size = new Vector3(block.z, h, block.w);
            // Pole-style biomes turn blocks with a short side of 0.8 m or less into round poles: a
            // 0.6×1.0 block gives r = 0.3, a 0.6 m square collider and a 0.9 m base plate.
            if (biome.Pillars == PillarStyle.Pole && Mathf.Min(block.z, block.w) <= 0.8f)
            {
                float r = Mathf.Min(block.z, block.w) * 0.5f;
                var trim = ctx.Mesh(biome.TrimKey);
                trim.Cylinder(new Vector3(block.x, 0f, block.y), r, h, 16, false, false, 1f);
                trim.SolidBox(new Vector3(block.x, RedTubeChance, block.y), new Vector3(r * 3f, 0.12f, r * 3f), 0f, 1f, true, false);
                trim.SolidBox(new Vector3(block.x, h - 0.05f, block.y), new Vector3(r * StairWidth, Inset, r * StairWidth), 0f, 1f, false, true);
                ctx.Collider(center, new Vector3(r * 2f, h, r * 2f));
                // The blocked grid area is padded by HbFrontEndZ on both axes, like the box case
                // below.
                ctx.Grid.Mark(OccupancyGrid.RectFromCenter(block.x, block.y, r * 3f + HbFrontEndZ, r * 3f + HbFrontEndZ), Cell.Blocked);
            }
            else
            {
                ctx.Mesh(ctx.WallKey).BoxSides(center, size, ctx.WallV);
                ctx.Collider(center, size);
                ctx.Grid.Mark(OccupancyGrid.RectFromCenter(block.x, block.y, block.z + HbFrontEndZ, block.w + HbFrontEndZ), Cell.Blocked);
            }
        }
        ctx.SoundClear = false;

        foreach (var platform in t.Platforms) BuildPlatform(ctx, platform);
        foreach (var wall in t.InteriorWalls) BuildInteriorWall(ctx, wall);

        // The main entrance always sits on the south wall at offset 0.
        if (t.MainEntrance) SlotObject(ctx, MainEntranceName, new Slot(Side.South, 0f), false, 3f, StairWidth);
        for (int i = 0; i < t.FireExits.Count; i++) SlotObject(ctx, FireExitPrefix + i, t.FireExits[i], true, 2.4f, 2.2f);
        for (int i = 0; i < t.Vents.Count; i++) SlotObject(ctx, VentPrefix + i, t.Vents[i], false, 1.8f, 1.8f);

        // Pilaster-style biomes always get pilasters, except the office biome, which gets them 35%
        // of the time.
        if (biome.Pilasters && (biome.Id != "OFF" || ctx.Chance(0.35f))) BuildPilasters(ctx);

        var doorPoints = new List<Vector2>();
        foreach (var door in t.Doors)
        {
            // Each door point sits 1.5 m inside its wall, on the floor plane.
            var point = FaceCenter(t, door.Side) + Along(door.Side) * door.Offset - Outward(door.Side) * 1.5f;
            doorPoints.Add(new Vector2(point.x, point.z));
        }
        foreach (var a in doorPoints)
        {
            // Every door gets a reserved 1.5 m path to the room center, so furniture leaves it
            // free.
            ctx.Grid.MarkPath(a, Vector2.zero, 1.5f, Cell.Reserved);
            foreach (var b in doorPoints)
            {
                // Each pair of doors is joined by two half paths that meet at their midpoint, one
                // drawn from each end.
                if (b != a) ctx.Grid.MarkPath(a, (a + b) / 2f, BalconyRailH, Cell.Reserved);
            }
        }
    }

    /// <summary>
    /// One outer wall of the tile, split around its doors: plain segments between them, a lintel or arch
    /// above each opening, jambs and their lips, the doorway itself and its opening record.
    /// </summary>
    private static void BuildPerimeterWall(TileBuildContext ctx, Side side, ref int doorIndex, float yBase = 0f, float wallH = -1f, List<Slot> doorList = null)
    {
        var t = ctx.Spec;
        // A wallH of zero or less means the full room height.
        float h = wallH > 0f ? wallH : ctx.H;
        float len = SideLength(t, side);
        var face = FaceCenter(t, side) + Vector3.up * yBase;
        var outward = Outward(side);
        var inward = -outward;
        var right = Right(side);
        var surface = face + inward * Inset;
        // The texture phase starts half the wall length plus a random 0–2 m shift, so walls do not
        // line up identically.
        float uBase = len * 0.5f + ctx.Range(0f, 2f);
        // Only ground-level walls record their phase per side.
        if (Mathf.Approximately(yBase, 0f)) ctx.WallPhase[side] = uBase;

        var walls = ctx.Mesh(ctx.WallKey);
        // The whole wall strip is blocked first; door areas are then reserved inside the loop.
        ctx.Grid.Mark(FlatRect(face + inward * Inset, Abs(right * len) + Abs(inward * HbFrontEndZ)), Cell.Blocked);

        var doors = new List<float>();
        foreach (var slot in doorList ?? t.Doors)
        {
            // Offsets run along Along, but cuts are made along Right; the dot product flips the
            // sign on South and East, so a South door at offset 2 gets s = -2.
            if (slot.Side == side) doors.Add(Vector3.Dot(Along(side) * slot.Offset, right));
        }
        // Sorting lets the cursor walk the wall once from -half to +half.
        doors.Sort();

        float half = len / 2f;
        float cursor = -half;
        foreach (float s in doors)
        {
            float s0 = s - OfficeDoorW;
            float s1 = s + OfficeDoorW;
            // Plain wall from the cursor to the opening's left edge, floor to top.
            WallSegment(ctx, walls, surface, face, inward, right, cursor, s0, 0f, h, uBase);
            bool arch = ctx.Biome.Arches && ctx.Chance(ctx.Biome.ArchChance);
            float jambH = arch ? 1.8999999f : 3.6f;
            // An arch gets a lintel from 3.6 m up with shorter 1.9 m jambs; a plain door gets a
            // rectangular lintel from 3.6 m to the wall top.
            if (arch) ArchLintel(ctx, walls, surface, right, inward, Inset, s0, s1, 3.6f, h, uBase, true, -Mathf.Atan2(right.z, right.x) * Mathf.Rad2Deg);
            else WallSegment(ctx, walls, surface, face, inward, right, s0, s1, 3.6f, h, uBase);

            var edgeL = face + right * s0;
            var edgeR = face + right * s1;
            // Jamb UVs are taken at (uBase + s) / 2, and each jamb face uses a 0.05 strip of
            // texture next to the wall edge.
            float uL = (uBase + s0) / 2f;
            float uR = (uBase + s1) / 2f;
            float v = ctx.WallV;
            float trim = 0.05f;
            // The two jamb faces run Inset deep into the wall and face into the opening.
            walls.Quad(edgeL, edgeL + Vector3.up * jambH, edgeL + Vector3.up * jambH + inward * Inset, edgeL + inward * Inset, right,
                new Vector2(uL - trim, 0f), new Vector2(uL - trim, jambH / v), new Vector2(uL, jambH / v), new Vector2(uL, 0f));
            walls.Quad(edgeR, edgeR + Vector3.up * jambH, edgeR + Vector3.up * jambH + inward * Inset, edgeR + inward * Inset, -right,
                new Vector2(uR + trim, 0f), new Vector2(uR + trim, jambH / v), new Vector2(uR, jambH / v), new Vector2(uR, 0f));
            if (!arch)
            {
                // A flat soffit under the plain lintel closes the top of the opening.
                var topL = edgeL + Vector3.up * 3.6f;
                var topR = edgeR + Vector3.up * 3.6f;
                walls.Quad(topL, topR, topR + inward * Inset, topL + inward * Inset, Vector3.down,
                    new Vector2(uL, 3.6f / v + trim), new Vector2(uR, 3.6f / v + trim), new Vector2(uR, 3.6f / v), new Vector2(uL, 3.6f / v));
            }

            // Lips stand 3 cm out from the outer face and sit 2 mm beyond each edge.
            var lip = -inward * 0.03f;
            var lipL = edgeL - right * 0.002f;
            var lipR = edgeR + right * 0.002f;
            walls.Quad(lipL, lipL + lip, lipL + lip + Vector3.up * jambH, lipL + Vector3.up * jambH, right,
                new Vector2(uL - trim, 0f), new Vector2(uL - trim - 0.015f, 0f), new Vector2(uL - trim - 0.015f, jambH / v), new Vector2(uL - trim, jambH / v));
            walls.Quad(lipR, lipR + lip, lipR + lip + Vector3.up * jambH, lipR + Vector3.up * jambH, -right,
                new Vector2(uR + trim, 0f), new Vector2(uR + trim + 0.015f, 0f), new Vector2(uR + trim + 0.015f, jambH / v), new Vector2(uR + trim, jambH / v));
            if (!arch)
            {
                var headL = edgeL + Vector3.up * 3.602f;
                var headR = edgeR + Vector3.up * 3.602f;
                walls.Quad(headL, headL + lip, headR + lip, headR, Vector3.down,
                    new Vector2(uL, 3.6f / v + trim), new Vector2(uL, 3.6f / v + trim + 0.015f), new Vector2(uR, 3.6f / v + trim + 0.015f), new Vector2(uR, 3.6f / v + trim));
            }

            var center = face + right * s;
            // doorIndex is bumped after use, so the next door on any side gets the next number.
            BuildDoorway(ctx, center, outward, surface, inward, right, s, uBase, doorIndex++, arch);
            // A 3.9 × 2.5 m area just inside the door is reserved for passage.
            ctx.Grid.Mark(FlatRect(center + inward * BalconyRailH, Abs(right * 3.9f) + Abs(inward * 2.5f)), Cell.Reserved);
            // The opening record lets later passes, such as EnsureHazards, find the door centers.
            ctx.Openings.Add(new OpeningRecord
            {
                Kind = OpeningKind.Door,
                Perimeter = true,
                Center = center,
                Normal = inward,
                Width = DoorW,
                Bottom = 0f,
                Top = 3.6f,
                WallThickness = Inset,
                Arch = arch,
            });
            // The next stretch starts at the opening's right edge.
            cursor = s1;
        }
        // The last stretch reaches the far end; a wall with no doors is one full segment.
        WallSegment(ctx, walls, surface, face, inward, right, cursor, half, 0f, h, uBase);
    }

    /// <summary>
    /// One plain stretch of wall from s0 to s1 along the face and from y0 to y1, with its collider.
    /// </summary>
    private static void WallSegment(TileBuildContext ctx, MeshBuilder walls, Vector3 surface, Vector3 face, Vector3 inward, Vector3 right, float s0, float s1, float y0, float y1, float uBase)
    {
        // Zero-length stretches, such as between touching openings, add nothing.
        if (s1 - s0 < 0.001f) return;
        walls.WallRect(surface, inward, s0, s1, y0, y1, uBase, 2f, ctx.WallV);
        float cs = (s0 + s1) / 2f;
        // The collider is centered 0.05 m in from the face, halfway up the span.
        var cc = face + right * cs + inward * 0.05f + Vector3.up * ((y0 + y1) / 2f);
        // Abs makes the box size positive whichever axis the wall runs along.
        ctx.Collider(cc, Abs(right * (s1 - s0)) + Vector3.up * (y1 - y0) + Abs(inward * Inset));
    }
}
