/*
 * Builds one DunGen tile GameObject from a TileSpec and its biome, and records its tile bounds.
 * Build first runs the biome-specific shaping steps and sets the wall texture height. It then
 * picks exactly one geometry route: a stair, balcony or chasm builder, or the flat-room pipeline
 * of shell, features, furniture and gameplay points. After that it runs the lighting, audio,
 * wall-joint and decor passes, and turns the meshes accumulated on the TileBuildContext into
 * renderer children. Last, it sizes the Tile bounds by measuring what was actually drawn below the
 * floor and above the ceiling.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Unity.AI.Navigation;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// Returns the finished root. It is parented under Root on roomLayer, and its context is
        /// seeded from the name's hash code, so the same name gives the same random choices within
        /// a run.
        /// </summary>
        static GameObject Build(TileSpec t, BiomeDef biome, string name)
        {
            var go = new GameObject(name);
            go.layer = roomLayer;
            go.transform.SetParent(Root.transform, false);
            // A spec's own Look replaces the biome as the context's biome, and every shaping step
            // below requires Look to be null, so a restyled tile skips all of them.
            var ctx = new TileBuildContext(t, t.Look ?? biome, go, roomLayer, name.GetHashCode());
            if (biome.Id == "L0" && t.Drop <= 0f && t.Look == null) Level0Shape(ctx);
            // L0D runs the same shape step as L0 but wraps it in ctx.OwnStream with a fixed id,
            // while L0 calls it directly. The same pattern repeats for the wall fins further down.
            if (biome.Id == "L0D" && t.Drop <= 0f && t.Look == null) ctx.OwnStream(334494, () => Level0Shape(ctx));
            if ((biome.Id == "L0" || biome.Id == "L0D") && t.Drop <= 0f && t.Look == null) AddRoomPlans(ctx);
            if ((biome.Id == "L0" || biome.Id == "L0D") && t.Drop <= 0f && t.Look == null) AddPartitions(ctx);
            if ((biome.Id == "L0" || biome.Id == "L0D") && t.Drop <= 0f && t.Look == null) ctx.OwnStream(23303, () => AddVolumeSpot(ctx));
            if (biome.Id == "L0" && t.Drop <= 0f && t.Look == null) ctx.OwnStream(50337, () => AddCeilingChair(ctx));
            if ((biome.Id == "L0" || biome.Id == "L0D") && t.Drop <= 0f && t.Look == null) ctx.OwnStream(39582, () => AddFloorDetails(ctx));
            if (biome.Id == "L0" && t.Drop <= 0f && t.Look == null) AddWallFins(ctx);
            if (biome.Id == "L0D" && t.Drop <= 0f && t.Look == null) ctx.OwnStream(61733, () => AddWallFins(ctx));
            if (biome.Id == "OFF" && t.Drop <= 0f && t.Tags.Contains("aisle")) PillarsOffWalkways(ctx);
            if (biome.Id == "OFF" && t.Drop <= 0f && t.Look == null) OfficeShape(ctx);
            if (biome.Id == "HOME" && t.Drop <= 0f) HomeOddSpec(ctx);
            // The next three tag checks all set WallV the same way: tall-paper wall keys get the
            // tall paper height, and anything else gets the biome ceiling height.
            if (t.Tags.Contains("homeentrance")) ctx.WallV = TeldavexTextures.IsTallPaper(ctx.WallKey) ? TeldavexTextures.TallPaperHeight : ctx.Biome.CeilingHeight;
            if (t.Tags.Contains("l0tallpaper")) ctx.WallV = TeldavexTextures.IsTallPaper(ctx.WallKey) ? TeldavexTextures.TallPaperHeight : ctx.Biome.CeilingHeight;
            if (t.Tags.Contains("deliveryship")) ctx.WallV = TeldavexTextures.IsTallPaper(ctx.WallKey) ? TeldavexTextures.TallPaperHeight : ctx.Biome.CeilingHeight;
            // This comes after the tag checks, so a "PR" biome always ends with WallV = 2 even
            // when it also carries one of those tags.
            if (ctx.Biome.Id == "PR") ctx.WallV = 2f;
            // The branch order decides which builder a tile with several tags gets. Spiral or
            // flooded drops come before balconies, the home and chasm tags are matched whatever
            // the Drop, and only a flat, untagged tile reaches the shell pipeline.
            if (t.Drop > 0f && (t.Tags.Contains(PrSpiralTag) || t.Tags.Contains(PrFloodedTag)))
            {
                ctx.Stage = "Stairs";
                if (t.Tags.Contains(PrSpiralTag)) BuildPrSpiralTile(ctx);
                else BuildPrFloodedTile(ctx);
            }
            else if (t.Tags.Contains("balcony") && t.Drop > 0f)
            {
                ctx.Stage = "Balcony";
                if (t.Tags.Contains("homebalcony")) BuildHomeBalconyTile(ctx);
                else if (t.Tags.Contains(L0BalconyTag)) BuildL0BalconyTile(ctx);
                else BuildBalconyTile(ctx);
            }
            else if (t.Tags.Contains(HomeChasmTag)) { ctx.Stage = "HomeChasm"; BuildHomeChasmTile(ctx); }
            else if (t.Tags.Contains(HomeSunkenTag)) { ctx.Stage = "HomeSunken"; BuildHomeSunkenTile(ctx); }
            else if (t.Tags.Contains(HomeLevelsTag)) { ctx.Stage = "HomeLevels"; BuildHomeLevelsTile(ctx); }
            else if (t.Tags.Contains(ChasmTag)) { ctx.Stage = "Chasm"; BuildChasmTile(ctx); }
            else if (t.Drop > 0f)
            {
                ctx.Stage = "Stairs";
                if (t.Tags.Contains(AngledRampTag)) BuildAngledRampTile(ctx);
                else if (t.Tags.Contains(L0DStairTag)) BuildL0DStairTile(ctx);
                else if (t.Tags.Contains("openstair")) BuildOpenStairTile(ctx);
                else BuildStairTile(ctx);
            }
            else
            {
                // The "Shell" timing covers both BuildShell and the HomeOdd pass layered on it.
                var shellSw = System.Diagnostics.Stopwatch.StartNew();
                BuildShell(ctx);
                // Home Oddities surgery layers on top.
                Run("HomeOdd", name, () => HomeOddBuild(ctx));
                FurnitureTiming.AddStage("Shell", shellSw.Elapsed.TotalMilliseconds);

                ctx.Stage = "Features";
                Run("FeatureFactory", name, () => FeatureFactory.Apply(ctx));

                ctx.Stage = "Furniture";
                Run("FurnitureFactory", name, () => FurnitureFactory.Populate(ctx));
                Run("GameplayPoints", name, () => GameplayPoints.Place(ctx));
                Run("EnsureHazards", name, () => EnsureHazards(ctx));
            }

            // Lighting is skipped for any drop tile and for the three home shaft-like tags.
            // HomeOddLights needs only a flat tile, and audio, joints and decor run for every
            // route.
            if (t.Drop <= 0f && !t.Tags.Contains(HomeChasmTag) && !t.Tags.Contains(HomeSunkenTag)
                && !t.Tags.Contains(HomeLevelsTag))
                Run("Lighting", name, () => BuildLighting(ctx));
            if (t.Drop <= 0f) Run("HomeOddLights", name, () => HomeOddLights(ctx));
            Run("Audio", name, () => BuildAudio(ctx));
            Run("WallJoints", name, () => CloseWallJoints(ctx));
            Run("LayoutPieceDecor", name, () => LayoutPieces.GatherDecor(ctx));

            var meshSw = System.Diagnostics.Stopwatch.StartNew();
            // Each non-empty mesh key becomes one child, "Mesh_<key>", and its mesh is named
            // "<tile>_<key>".
            foreach (var kv in ctx.Meshes)
            {
                if (kv.Value.IsEmpty) continue;
                // L0/L0D carpet gets world-space UVs; mesh keys stay unchanged
                if ((ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D") &&
                    (kv.Key.StartsWith("l0_carpet") || kv.Key.StartsWith("dark_carpet")))
                    kv.Value.WorldUv(ctx.Biome.FloorUvScale > 0f ? ctx.Biome.FloorUvScale : 6f);
                var child = ctx.Child("Mesh_" + kv.Key);
                child.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(name + "_" + kv.Key));
                var r = child.AddComponent<MeshRenderer>();
                // Emissive materials with an EmissionScale of at least 0.2 cast no shadows. All
                // other meshes cast shadows.
                r.shadowCastingMode = MaterialLibrary.IsEmissive(kv.Key) && MaterialLibrary.Spec(kv.Key).EmissionScale >= 0.2f
                    ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                if (FurnitureFactory.NoNavKey(kv.Key)) FurnitureFactory.NoNav(child, kv.Key);
            }
            bool needShiftCtrl = false;
            // Shift meshes are keyed by (layer, material). Each layer gets one "Shift_<n>" group,
            // found again by name on later keys. Only layer 0 starts active, and none of these
            // meshes cast shadows.
            foreach (var kv in ctx.ShiftMeshes)
            {
                if (kv.Value.IsEmpty) continue;
                if ((ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D") &&
                    (kv.Key.Item2.StartsWith("l0_carpet") || kv.Key.Item2.StartsWith("dark_carpet")))
                    kv.Value.WorldUv(ctx.Biome.FloorUvScale > 0f ? ctx.Biome.FloorUvScale : 6f);
                string layerName = "Shift_" + kv.Key.Item1;
                var layerTr = go.transform.Find(layerName);
                if (layerTr == null)
                {
                    layerTr = ctx.Child(layerName).transform;
                    layerTr.gameObject.SetActive(kv.Key.Item1 == 0);
                }
                var child = ctx.Child("Mesh_" + kv.Key.Item2, Vector3.zero, layerTr.gameObject);
                child.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(name + "_S" + kv.Key.Item1 + "_" + kv.Key.Item2));
                var r = child.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                needShiftCtrl = true;
            }
            // A ShiftController is added only when at least one non-empty shift mesh was built.
            if (needShiftCtrl) go.AddComponent<ShiftController>();
            FurnitureTiming.AddStage("Meshes", meshSw.Elapsed.TotalMilliseconds);

            go.AddComponent<PanelSync>();

            var tile = go.AddComponent<Tile>();
            tile.AllowRotation = true;
            tile.RepeatMode = t.Repeat;
            // Entrance tiles: doorways short of the far end are entrances, the rest exits.
            if (t.Tags.Contains("homeentrance") || t.Tags.Contains("poolentrance"))
                foreach (var d in go.GetComponentsInChildren<Doorway>(true))
                    if (d.transform.localPosition.z < t.D / 2f - 0.5f) tile.Entrances.Add(d);
                    else tile.Exits.Add(d);

            // A negative ConnectionChance leaves DunGen's default in place.
            if (t.ConnectionChance >= 0f)
            {
                tile.OverrideConnectionChance = true;
                tile.ConnectionChance = t.ConnectionChance;
            }

            tile.OverrideAutomaticTileBounds = true;
            float depth = t.Drop;
            // Depth starts at the stair drop. Each non-fatal hole then pushes it to at least its
            // depth + 0.55, or + 0.3 for deeper holes, and a sunken passage needs Drop + Sunk +
            // 0.3.
            foreach (var h in t.Holes) if (h.Depth > 1.2f && !h.Fatal) depth = Mathf.Max(depth, h.Depth + 0.3f);
            foreach (var h in t.Holes) if (!h.Fatal) depth = Mathf.Max(depth, h.Depth + 0.55f);
            // Sunken explorable passage: tile floor is at local y=-sunken
            if (t.Sunk > 0f) depth = Mathf.Max(depth, t.Drop + t.Sunk + 0.3f);

            // Downward refit: measure what was actually built below the floor (the pit shaft
            // excluded) and deepen the bounds when it reaches lower.
            float lowest = BelowFloor(go);
            // The extra 0.05 m margin sits under the measured geometry, and each tile deepened
            // here is recorded in deeperBounds.
            if (lowest > depth + 0.01f)
            {
                depth = lowest + 0.05f;
                deeperBounds.Add(string.Format("{0} {1:0.00} m", t.Name, depth));
            }
            // Flat L0/L0D tiles get at least 4.62 m of bounds height; anything drawn above the
            // ceiling raises it further.
            float bh = (biome.Id == "L0" || biome.Id == "L0D") && t.Drop <= 0f
                ? Mathf.Max(ctx.H, 4.62f) : ctx.H;
            // AboveCeiling returns 0 unless some geometry clears bh by more than 0.27 m, so small
            // overhangs do not raise the bounds.
            float aboveCeil = AboveCeiling(go, bh);
            if (t.Tags.Contains("ceilvary"))
                CeilingRaise.Register(name, ctx.H, HighestDrawn(go));
            if (aboveCeil > bh)
            {
                bh = aboveCeil + 0.05f;
                Plugin.Log.LogWarning($"[Bounds] {t.Name}: bounds raised to {bh:0.00} m (drawn above its ceiling height).");
            }
            // The box spans from -depth up to bh. Example: bh = 4.62 and depth = 0.8 give centre y
            // = 1.91 and height 5.42.
            tile.TileBoundsOverride = new Bounds(new Vector3(0f, (bh - depth) / 2f, 0f),
                new Vector3(t.W, bh + depth, t.D));
            tile.RecalculateBounds();
            DoorwaySizes.SoffitCaps(ctx, go);
            return go;
        }

        /// <summary>
        /// Scans every mesh's eight local-bounds corners in root space and returns how far the
        /// lowest one lies below the origin, as a positive number. "RadarMap" meshes and anything
        /// under a ShaftName-prefixed ancestor are ignored. Results of 0.27 m or less count as 0,
        /// so floor slabs and trims do not deepen the bounds.
        /// </summary>
        static float BelowFloor(GameObject root)
        {
            float lowest = 0f;
            var root2local = root.transform.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.name == "RadarMap") continue;
                var t = mf.transform;
                bool underShaft = false;
                // Walks up to the root to find out whether any ancestor is the pit shaft.
                while (t != null && t != root.transform)
                {
                    if (t.name.StartsWith(ShaftName)) { underShaft = true; break; }
                    t = t.parent;
                }
                if (underShaft) continue;
                var b = mf.sharedMesh.bounds;
                var m = root2local * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0 to 2 of i pick the minus or plus extent on x, y and z, which visits
                    // all 8 box corners.
                    var c = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    lowest = Mathf.Max(lowest, -m.MultiplyPoint3x4(c).y);
                }
            }
            return lowest > 0.27f ? lowest : 0f;
        }

        // Highest drawn point above the tile origin, in root local space.
        static float HighestDrawn(GameObject root)
        {
            // Starts at 0, so a tile drawn wholly below its origin reports 0.
            float highest = 0f;
            var root2local = root.transform.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.name == "RadarMap") continue;
                var b = mf.sharedMesh.bounds;
                var m = root2local * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    highest = Mathf.Max(highest, m.MultiplyPoint3x4(c).y);
                }
            }
            return highest;
        }

        /// <summary>
        /// Uses the same corner scan as HighestDrawn, but returns the top point only when it
        /// exceeds ceilingH by more than 0.27 m, and returns 0 otherwise.
        /// </summary>
        static float AboveCeiling(GameObject root, float ceilingH)
        {
            float raise = 0f;
            var root2local = root.transform.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.name == "RadarMap") continue;
                var b = mf.sharedMesh.bounds;
                var m = root2local * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    raise = Mathf.Max(raise, m.MultiplyPoint3x4(c).y);
                }
            }
            return raise > ceilingH + 0.27f ? raise : 0f;
        }

        /// <summary>
        /// Adds fallback hazard spawns only to hazard-enabled tiles of at least 48 m² that have no
        /// RandomMapObject yet, so it never adds to hazards placed earlier.
        /// </summary>
        static void EnsureHazards(TileBuildContext ctx)
        {
            var s = ctx.Spec;
            if (!s.Hazards || s.W * s.D < 48f) return;
            if (ctx.Root.GetComponentsInChildren<RandomMapObject>(true).Length > 0) return;

            // Perimeter openings and "Slot_" children are both treated as door areas that hazards
            // must stay away from. Positions are compared in local space.
            var doorPatches = new List<Vector3>();
            foreach (var o in ctx.Openings) if (o.Perimeter) doorPatches.Add(o.Center);
            var nodes = new List<Vector3>();
            foreach (Transform tr in ctx.Root.transform)
            {
                if (tr.name.StartsWith("Slot_")) doorPatches.Add(tr.localPosition);
                else if (tr.name.StartsWith("AINode")) nodes.Add(tr.localPosition);
            }
            // A Fisher-Yates shuffle with ctx.Rng, so the choice of AI nodes used is seeded per
            // tile.
            for (int i = nodes.Count - 1; i > 0; i--)
            {
                int j = ctx.Rng.Next(i + 1);
                (nodes[i], nodes[j]) = (nodes[j], nodes[i]);
            }

            // Example: a 12 × 10 tile gives 120 / 60 = 2 spawns. The count is always between 1 and
            // 4, and fewer are placed if too few nodes pass the spacing tests.
            int want = Mathf.Clamp(Mathf.RoundToInt(s.W * s.D / 60f), 1, 4);
            var placed = new List<Vector3>();
            foreach (var n in nodes)
            {
                if (placed.Count >= want) break;
                var p = new Vector3(n.x, 0f, n.z);
                bool spaced = true;
                foreach (var d in doorPatches)
                    if (Vector3.Distance(p, new Vector3(d.x, 0f, d.z)) < TileFactory.GateH) { spaced = false; break; }
                foreach (var q in placed)
                    if (Vector3.Distance(p, q) < 4f) { spaced = false; break; }
                if (!spaced) continue;

                placed.Add(p);
                // Spawn names are numbered from 1 in placement order.
                var go = ctx.Child("HazardSpawn_F" + (placed.Count), p, null, 0);
                var rmo = go.AddComponent<RandomMapObject>();
                rmo.randomizePosition = true;
                rmo.spawnRange = 2f;
            }
        }

        // Seeded coin flips decide whether an L0/L0D tile uses single fixtures or long tiles;
        // the result is cached on the context.
        internal static bool TileLayout(TileBuildContext ctx, out bool longTiles)
        {
            // SingleFixtures being null means the layout has not been decided yet. After the first
            // call both values are set, so later calls return the cached result without drawing
            // again.
            if (ctx.SingleFixtures == null)
            {
                bool s = false, l = false;
                var b = ctx.Biome;
                var t = ctx.Spec;
                // Only L0/L0D tiles that have a ceiling tile, default Panels, no vault, no "async"
                // tag and no Start role draw at all. Every other tile gets false for both values.
                if ((b.Id == "L0" || b.Id == "L0D") && b.CeilingTile > 0 && b.Panels == default &&
                    !FeatureFactory.IsVault(ctx) && !t.Tags.Contains("async") && (t.Role & TileRole.Start) == 0)
                {
                    // There is a 30% chance of single fixtures. Long tiles are drawn, at 80%, only
                    // when single fixtures were not chosen, so the two are never both true.
                    ctx.OwnStream(20902, () => s = ctx.Chance(0.3f));
                    if (!s) ctx.OwnStream(20903, () => l = ctx.Chance(0.8f));
                }
                ctx.SingleFixtures = s;
                ctx.LongTiles = l;
            }
            longTiles = ctx.LongTiles.Value;
            return ctx.SingleFixtures.Value;
        }

        internal static string LongCeilingKey(string key)
        {
            // Inserts "_long" before the first '~', or appends it when there is none. Example:
            // "ceil~2" becomes "ceil_long~2". The original key is returned when the long material
            // does not exist.
            int v = key.IndexOf('~');
            string k = v >= 0 ? key.Substring(0, v) + "_long" + key.Substring(v)
                              : key + "_long";
            return MaterialLibrary.Has(k) ? k : key;
        }

        /// <summary>
        /// Builds the common room shell in a fixed order. The floor and wall patches come first,
        /// because WallPatches.KeyAt is used by the blocks below. Then come the ceiling, walls,
        /// columns, platforms, interior walls, slot objects and pilasters, and last the reserved
        /// walking paths in the occupancy grid.
        /// </summary>
        static void BuildShell(TileBuildContext ctx)
        {
            var s = ctx.Spec; var b = ctx.Biome;
            float H = ctx.H, hw = ctx.HalfW, hd = ctx.HalfD;

            BuildFloor(ctx);
            WallPatches.Pick(ctx);

            // Long-tile layouts switch to the long ceiling variant where one exists.
            TileLayout(ctx, out bool longTiles);
            // This depends on TileLayout, which is cached on ctx, so later callers see the same
            // long-tile decision.
            if (longTiles) ctx.CeilingKey = LongCeilingKey(ctx.CeilingKey);

            if (FeatureFactory.IsVault(ctx))
                FeatureFactory.VaultCeiling(ctx);
            else
                ctx.Mesh(ctx.CeilingKey).FlatRect(-hw, -hd, hw, hd, H, false, CeilUv(b));
            // A 0.12 m slab centred 0.06 m below H, so its top face sits exactly at ceiling
            // height.
            ctx.Collider(new Vector3(0f, H - 0.06f, 0f), new Vector3(s.W, 0.12f, s.D));

            // Perimeter walls, minus doorway gaps. Sides with stage doors are split at the
            // stage door height.
            int lintelSeq = 0;
            foreach (var side in new[] { Side.North, Side.South, Side.East, Side.West })
            {
                var stageDoors = s.StageDoors.FindAll(d => d.Side == side);
                if (stageDoors.Count == 0 || s.StageDoorH <= 0f)
                    BuildPerimeterWall(ctx, side, ref lintelSeq, 0f, -1f);
                else
                {
                    // A side with stage doors is built as a solid lower band up to StageDoorH,
                    // because its slot list is empty. An upper band from that height carries the
                    // stage door openings, and StageEdge then finishes the edge at that height.
                    float sillTop = s.StageDoorH;
                    BuildPerimeterWall(ctx, side, ref lintelSeq, 0f, sillTop, new List<Slot>());
                    BuildPerimeterWall(ctx, side, ref lintelSeq, sillTop, H - sillTop, stageDoors);
                    StageEdge(ctx, side, sillTop, stageDoors);
                }
            }
            // The side key set during the perimeter walls is cleared, so later geometry does not
            // inherit it.
            ctx.SideKey = null;
            MarkNaturalSteps(ctx);

            // Column blocks
            ctx.SoundClear = true;
            foreach (var blk in s.Blocks)
            {
                var shell = new Vector3(blk.x, H / 2f, blk.y);
                var size = new Vector3(blk.z, H, blk.w);
                // Blocks are (x, z centre, width, depth). Pole style applies only when the narrow
                // side is 0.8 m or less. Example: a 0.6 × 0.6 block gives radius 0.3, a 0.9 m
                // plinth, and 1.1 m of blocked grid.
                if (b.Pillars == PillarStyle.Pole && Mathf.Min(blk.z, blk.w) <= 0.8f)
                {
                    // Round column with a base plinth and a top cap
                    float pole = Mathf.Min(blk.z, blk.w) * 0.5f;
                    var pm = ctx.Mesh(b.TrimKey);
                    pm.Cylinder(new Vector3(blk.x, 0f, blk.y), pole, H, 16);
                    pm.SolidBox(new Vector3(blk.x, 0.06f, blk.y), new Vector3(pole * 3f, 0.12f, pole * 3f), 0f, 1f, true);
                    pm.SolidBox(new Vector3(blk.x, H - 0.05f, blk.y), new Vector3(pole * StairWidth, 0.1f, pole * StairWidth), 0f, 1f, false, true);
                    ctx.Collider(shell, new Vector3(pole * 2f, H, pole * 2f));
                    ctx.Grid.Mark(OccupancyGrid.RectFromCenter(blk.x, blk.y, pole * 3f + 0.2f, pole * 3f + 0.2f), Cell.Blocked);
                }
                else
                {
                    // Solid block; room layouts wrap it as a layout piece.
                    if (LayoutPieces.Room(ctx))
                        LayoutPieces.Wrap(ctx, () =>
                        {
                            ctx.Mesh(WallPatches.KeyAt(ctx, blk.x, blk.y)).BoxSides(shell, size, ctx.WallV);
                            ctx.Collider(shell, size);
                        });
                    else
                    {
                        ctx.Mesh(WallPatches.KeyAt(ctx, blk.x, blk.y)).BoxSides(shell, size, ctx.WallV);
                        ctx.Collider(shell, size);
                    }
                    ctx.Grid.Mark(OccupancyGrid.RectFromCenter(blk.x, blk.y, blk.z + 0.2f, blk.w + 0.2f), Cell.Blocked);
                }
            }
            ctx.SoundClear = false;
            foreach (var pl in s.Platforms)
                BuildPlatform(ctx, pl);

            foreach (var w in s.InteriorWalls)
            {
                // Walls that LayoutPieces treats as removable are wrapped, and their wrapper
                // object is stored per wall in RemovableWalls, which is created on first use.
                if (LayoutPieces.Wall(ctx, w))
                    (ctx.RemovableWalls ??= new Dictionary<InteriorWall, GameObject>())[w] =
                        LayoutPieces.Wrap(ctx, () => BuildInteriorWall(ctx, w));
                else
                    BuildInteriorWall(ctx, w);
            }

            if (s.MainEntrance) SlotObject(ctx, MainEntranceName, new Slot(Side.South, 0f), false, 3f, StairWidth);
            for (int i = 0; i < s.FireExits.Count; i++) SlotObject(ctx, FireExitPrefix + i, s.FireExits[i], true, 2.4f, 2.2f);
            for (int i = 0; i < s.Vents.Count; i++) SlotObject(ctx, VentPrefix + i, s.Vents[i], false, TileFactory.BlastDoorW, TileFactory.BlastDoorW);

            // Pilaster biomes always get pilasters, except "OFF", which gets them only on a 22%
            // chance.
            if (b.Pilasters && (b.Id != "OFF" || ctx.Chance(0.22f))) BuildPilasters(ctx);

            // Keep a clear path from each doorway to the tile centre and between doorways.
            var doorSafe = new List<Vector2>();
            foreach (var di in s.Doors)
            {
                // Each safe point lies 1.5 m inward from its door along the side's outward normal.
                var dc = FaceCenter(s, di.Side) + Along(di.Side) * di.Offset - Outward(di.Side) * 1.5f;
                doorSafe.Add(new Vector2(dc.x, dc.z));
            }
            foreach (var c in doorSafe)
            {
                // Each point is joined to the tile centre and to the midpoint toward every other
                // door point. Two doors with identical points skip each other through the o != c
                // test.
                ctx.Grid.MarkPath(c, Vector2.zero, 1.5f, Cell.Reserved);
                foreach (var o in doorSafe)
                    if (o != c) ctx.Grid.MarkPath(c, (c + o) / 2f, BalconyRailH, Cell.Reserved);
            }
        }

    }
}
