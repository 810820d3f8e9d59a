/*
 * Builds procedural storage furniture for a tile and places some of it against walls.
 * HomeDrawerFurniture and OfficeCupboards roll how many pieces to place, pick a wall face, find a
 * free wall span, claim floor and wall, then call BuildHomeChest, BuildCabinet or
 * BuildFileCabinet. Each builder creates a child object turned to face the wall normal and
 * collects static boards into one MeshBuilder per material key, with a box collider for most
 * boards. Each door or drawer gets its own chain of objects (door root, Hinge, Slab) with its own
 * meshes, colliders, interact trigger and HomeDoor component. Cabinets register scrap points on
 * the context, and chest drawers may carry a RandomScrapSpawn that moves with them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class FeatureFactory
{
    private struct Cut
    {
        public float S0, S1, Y0, Y1, Depth;
        public bool Arch;
        public bool Custom;
        public string BackKey;
    }
    /// <summary>
    /// Chooses the size from CabinetSize, the body material, toe height, shelf layout and the door
    /// hardware in BuildCabinet.
    /// </summary>
    private enum CabinetKind { Wardrobe, Sideboard, Kitchen, SteelCabinet, Credenza }
    /// <summary>
    /// Chooses the size in ChestDims and the drawer count in BuildHomeChest: 2, 3 or 5.
    /// </summary>
    private enum HomeChest { Nightstand, Dresser, TallChest }

    /// <summary>
    /// In the local frame, x runs across the width centred on origin, y runs up from the floor, and
    /// z runs from the back (0) to the front (depth), because of the LookRotation on normal. index
    /// names the objects and meshes. old switches to worn materials, adds stains and may drop
    /// knobs. level0 replaces the body material.
    /// </summary>
    private static void BuildCabinet(TileBuildContext ctx, CabinetKind kind, Vector3 origin, Vector3 normal,
        int index, bool old, bool level0 = false)
    {
        // Same 1.35 factor as ChestDims, so every kit size and offset below is scaled by it.
        var feetScale = 1.35f;
        // x is width, y is full height (held in d below), z is depth.
        var dims = CabinetSize(kind) * feetScale;
        var (w, d, depth) = (dims.x, dims.y, dims.z);
        // Panel thickness, used for the sides, top, bottom, back and shelves.
        var t = PanelLift * feetScale;
        var halfX = w / 2;
        var isBox = kind == CabinetKind.SteelCabinet || kind == CabinetKind.Credenza;
        // Toe recess height. For example, a kitchen unit gets 0.1 × 1.35 = 0.135.
        var toe = kind switch { CabinetKind.SteelCabinet => 0.05f, CabinetKind.Wardrobe => 0.08f, _ => 0.1f } * feetScale;
        // The kitchen body stops 0.04 × scale short of full height, which leaves the top band for
        // the counter slab added further down.
        var bodyH = kind == CabinetKind.Kitchen ? d - 0.04f * feetScale : d;
        // The level0, steel cabinet and credenza overrides below run after this choice. The steel
        // and credenza keys therefore win over both old and level0.
        var bodyKey = old ? kind switch
        {
            CabinetKind.Sideboard => "old_wood", CabinetKind.Wardrobe => "old_wood_dark", _ => "old_paint",
        } : kind switch { CabinetKind.Sideboard => WoodKey, CabinetKind.Wardrobe => "old_wood_dark", _ => "home_trim" };
        if (level0)
            bodyKey = kind switch
            {
                CabinetKind.Sideboard => "l0_cab_wood", CabinetKind.Wardrobe => "l0_cab_wood_dark", _ => "l0_cab_paint",
            };
        if (kind == CabinetKind.SteelCabinet) bodyKey = "off_cabinet_grey";
        else if (kind == CabinetKind.Credenza) bodyKey = "off_cabinet";
        // Hardware material for the door knobs and pulls.
        var metalKey = old ? "old_rust" : MetalKey;
        // Used only for the kitchen counter slab.
        var woodKey = old ? "old_wood_dark" : level0 ? "l0_cab_wood_dark" : WoodKey;
        // Despite the name, this key is used for the door leaves' frame meshes, so credenza doors
        // take the desktop finish.
        var topKey = kind == CabinetKind.Credenza ? "off_desktop" : bodyKey;

        // The LookRotation makes local +z follow the wall normal, so the open front faces away
        // from the wall.
        var box = ctx.Child("Cabinet_" + index, origin, null, ctx.Root.layer);
        box.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);
        // Static geometry, one builder per material key. It becomes one mesh object per key after
        // the doors are built.
        var parts = new Dictionary<string, MeshBuilder>();
        MeshBuilder M(string key)
        {
            // Creates a builder for a key the first time it is asked for.
            return parts.TryGetValue(key, out var m) ? m : parts[key] = new MeshBuilder();
        }

        // Adds a rounded box plus a matching solid BoxCollider child. Pieces added straight
        // through RoundedBox, such as the plinth, cornice and top cap, get no collider.
        void Board(string key, Vector3 local, Vector3 size)
        {
            MeshBuilderRealism.RoundedBox(M(key), local, size, 0.008f);
            var col = new GameObject("Col_Clear") { layer = ctx.Root.layer };
            col.transform.SetParent(box.transform, false);
            col.transform.localPosition = local;
            col.AddComponent<BoxCollider>().size = size;
        }

        // Carcass: sides, top, bottom and back.
        foreach (var side in new[] { -1f, 1f })
            Board(bodyKey, new Vector3(side * (halfX - t / 2), bodyH / 2, depth / 2), new Vector3(t, bodyH, depth));
        // The top spans the full width. The bottom and the back fit between the two sides.
        Board(bodyKey, new Vector3(0, bodyH - t / 2, depth / 2), new Vector3(w, t, depth));
        // The bottom board's upper face is at toe + t, which is also the first entry of shelfYs.
        Board(bodyKey, new Vector3(0, toe + t / 2, depth / 2), new Vector3(w - 2 * t, t, depth));
        Board(bodyKey, new Vector3(0, bodyH / 2, t / 2), new Vector3(w - 2 * t, bodyH, t));
        // Plinth — the proper plinth board behind a toe recess, like a real fitted kitchen.
        MeshBuilderRealism.RoundedBox(M(bodyKey), new Vector3(0, toe / 2, depth - 0.05f),
            new Vector3(w - 2 * t, toe, t), 0.004f);

        // Shelves: the floor, plus a hat shelf in the wardrobe, a middle shelf in sideboard and credenza,
        // two in the steel cabinet.
        var shelfYs = new List<float> { toe + t };
        // The wardrobe hat shelf sits at a fixed 1.15 × 1.35 = 1.5525 above the floor.
        if (kind == CabinetKind.Wardrobe) shelfYs.Add(1.15f * feetScale);
        else if (kind == CabinetKind.Sideboard || kind == CabinetKind.Credenza) shelfYs.Add(toe + (bodyH - toe) / 2);
        else if (kind == CabinetKind.SteelCabinet)
        {
            // The steel cabinet splits the space above the toe at fractions SyncColumn and 0.68,
            // which gives three storage levels.
            shelfYs.Add(toe + (bodyH - toe) * SyncColumn);
            shelfYs.Add(toe + (bodyH - toe) * 0.68f);
        }

        // Starts at 1 because entry 0 is the bottom board already built. The shelf depth is cut by
        // t + PanelLift.
        for (var s = 1; s < shelfYs.Count; s++)
            Board(bodyKey, new Vector3(0, shelfYs[s] - t / 2, depth / 2), new Vector3(w - 2 * t, t, depth - t - PanelLift));
        // The counter slab overhangs the body by 0.03 × scale in width and 0.04 × scale in depth.
        if (kind == CabinetKind.Kitchen)
            Board(woodKey, new Vector3(0, d - PanelLift * feetScale, depth / 2 + 0.015f * feetScale),
                new Vector3(w + 0.03f * feetScale, 0.04f * feetScale, depth + 0.04f * feetScale)); // counter slab
        // Wardrobe cornice, slightly wider and deeper than the carcass.
        if (kind == CabinetKind.Wardrobe)
            MeshBuilderRealism.RoundedBox(M(bodyKey), new Vector3(0, d - PanelLift * feetScale, depth / 2 + 0.01f * feetScale),
                new Vector3(w + 0.04f * feetScale, 0.04f * feetScale, depth + 0.03f * feetScale),
                0.014f); // cornice

        // Top cap, sized to fit this cabinet.
        MeshBuilderRealism.RoundedBox(M(bodyKey), new Vector3(0, d - 0.048f * feetScale, depth / 2 + DecalLift * feetScale),
            new Vector3(w + 0.016f * feetScale, 0.024f * feetScale, depth + 0.016f * feetScale), 0.008f);
        // Only old cabinets get stains on top, and each stain draws its own length, vein count,
        // spot, spin and strength from ctx.
        if (old)
        {
            // Drips and blooms on each old cabinet so a building of them reads lived-in rather than
            // stamped from one mold.
            for (var drips = ctx.RangeInt(1, 3); drips > 0; drips--)
            {
                // Stain length runs from WallBand to 0.55, scaled.
                var length = ctx.Range(WallBand, 0.55f) * feetScale;
                var veins = ctx.Chance(0.5f) ? 5 + 6 * ctx.RangeInt(0, 2) : 2 + 6 * ctx.RangeInt(0, 2);
                // Placed just above the top (d + 0.05), in the middle half of the width, pointing
                // straight down with a random spin.
                StainDecal(ctx, box.transform, veins,
                    new Vector3(ctx.Range(-halfX * 0.5f, halfX * 0.5f), d + 0.05f, ctx.Range(depth * OutpostWall, depth * 0.65f)),
                    Quaternion.LookRotation(Vector3.down, Vector3.forward) * Quaternion.Euler(0, 0, ctx.Range(0, 360)),
                    length, length * ctx.Range(GreatRoomFurred, 1f), ctx.Range(SkylightWell, 0.95f));
            }
        }

        // pLift is the door thickness. dBot and dTop bound the door height. dW is one leaf's
        // width: half the inner width less two DecalLift gaps.
        var pLift = PanelLift * feetScale;
        var dLift = DecalLift;
        var dBot = toe;
        var dTop = bodyH - t;
        var dW = halfX - t - dLift * 2;
        var dH = dTop - dBot - 0.004f;
        // Used below as the knob height: 1.35 on a wardrobe, otherwise 0.08 × scale under the door
        // top.
        var intDepth = kind == CabinetKind.Wardrobe ? 1f * feetScale : dTop - 0.08f * feetScale;
        // NameToLayer gives -1 for an unknown layer, and the interact object then falls back to
        // layer 9.
        var intLayer = LayerMask.NameToLayer("InteractableObject");

        // Two leaves. Side +1 hinges on the left inner edge. Side -1 is turned 180° so its local x
        // points toward the middle, and each leaf spans from its hinge toward the centre.
        foreach (var side in new[] { 1f, -1f })
        {
            var u = Vector3.right * side;
            var go = new GameObject(side > 0 ? "CabinetDoor" : "CabinetDoorR") { layer = 0 };
            go.transform.SetParent(box.transform, false);
            // The door root sits at the hinge edge, half a door thickness in front of the carcass.
            go.transform.localPosition = new Vector3(-side * (halfX - t), 0, depth + pLift / 2);
            // Cross(right, up) is forward, which gives no turn for side +1. Cross(left, up) is
            // back, which flips side -1. That flip is why later z offsets are multiplied by dir.
            go.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(u, Vector3.up), Vector3.up);
            var hinge = new GameObject("Hinge") { layer = 0 };
            hinge.transform.SetParent(go.transform, false);
            var slab = new GameObject("Slab") { layer = 0 };
            slab.transform.SetParent(hinge.transform, false);
            // The hinge pivot sits on the leaf's outer face, on either side. The slab is shifted
            // back by the same amount so its geometry stays on the door plane.
            var hz = side > 0 ? pLift / 2 : -pLift / 2;
            hinge.transform.localPosition = new Vector3(dLift, 0, hz);
            slab.transform.localPosition = new Vector3(0, 0, -hz);
            var frame = new MeshBuilder();
            var hardware = new MeshBuilder();
            // Leaf centre in slab space. The leaf spans x from 0 to dW.
            var center = new Vector3(dW / 2, dBot + dH / 2, 0);
            MeshBuilderRealism.RoundedBox(frame, center, new Vector3(dW, dH, pLift), 0.006f);
            var dir = side > 0 ? 1f : -1f;
            // The knob sits 0.06 in from the free edge, on the outer face.
            var knob = new Vector3(dW - 0.06f, intDepth, dir * pLift / 2);
            if (isBox)
            {
                // Office doors get a bar pull: upright on the steel cabinet, level on the credenza.
                var steel = kind == CabinetKind.SteelCabinet;
                var barLen = steel ? 0.26f : 0.2f;
                var barX = steel ? dW - 0.05f : dW - 0.16f;
                var barY = steel ? 1f * feetScale : dTop - 0.06f * feetScale;
                var barPos = new Vector3(barX, barY, dir * pLift / 2);
                var barDir = steel ? Vector3.up : Vector3.right;
                // Stands the bar off the door face by ThermoD.
                var standoff = new Vector3(0, 0, dir * ThermoD);
                // Two short posts, then the bar across them. The bar runs 0.01 past each post.
                foreach (var end in new[] { -1f, 1f })
                    hardware.Tube(barPos + barDir * (end * barLen / 2), barPos + barDir * (end * barLen / 2) + standoff,
                        0.006f, 6, true);
                hardware.Tube(barPos - barDir * (barLen / 2 + 0.01f) + standoff,
                    barPos + barDir * (barLen / 2 + 0.01f) + standoff, 0.009f, 8, true);
                // Only the side +1 leaf of a steel cabinet gets the lock cylinder.
                if (steel && side > 0)
                {
                    // lock cylinder above the pull
                    var lockPos = new Vector3(dW - 0.05f, barY + barLen / 2 + 0.08f, dir * pLift / 2);
                    hardware.Tube(lockPos, new Vector3(lockPos.x, lockPos.y, dir * (pLift / 2 + 0.012f)), 0.014f, 10, true);
                }
            }
            else
            {
                // raised panel on the door face
                MeshBuilderRealism.RoundedBox(frame, new Vector3(dW / 2, dBot + dH / 2, dir * (pLift / 2 + VoidLift)),
                    new Vector3(dW - CurbT, dH - CurbT, 0.012f), 0.0055f);
                // New doors always get a knob. An old door loses it with chance TbSlab. The
                // short-circuit means the random draw happens only for old cabinets.
                if (!old || !ctx.Chance(TbSlab))
                {
                    // Thin stem, then a wider cap from 0.03 to 0.045 out.
                    hardware.Tube(knob, knob + new Vector3(0, 0, dir * 0.03f), 0.012f, 8, true);
                    hardware.Tube(knob + new Vector3(0, 0, dir * 0.03f), knob + new Vector3(0, 0, dir * 0.045f), 0.022f, 10, true);
                }
            }

            if (old)
            {
                // Each old leaf gets one streak that starts at the door bottom. The random sign on
                // width mirrors it.
                var streak = ctx.Range(WallBand, 0.5f) * feetScale;
                var width = dW * ctx.Range(0.8f, 1.1f);
                var veins = ctx.Chance(GreatRoomFurred) ? 4 + 6 * ctx.RangeInt(0, 2) : 6 * ctx.RangeInt(0, 2);
                StainDecal(ctx, slab.transform, veins,
                    new Vector3(dW / 2 + ctx.Range(-0.04f, 0.04f), dBot + streak / 2, dir * (pLift / 2 + 0.03f)),
                    Quaternion.LookRotation(new Vector3(0, 0, -dir), Vector3.up),
                    width * (ctx.Chance(0.5f) ? 1f : -1f), streak, ctx.Range(0.75f, 1f));
            }

            // The leaf frame takes topKey and the hardware takes metalKey. An empty hardware
            // builder, such as on an old door with no knob, makes no object.
            foreach (var (key, builder) in new (string key, MeshBuilder m)[]
                     { (topKey, frame), (metalKey, hardware) })
                if (!builder.IsEmpty)
                {
                    var mg = new GameObject("Mesh_" + key) { layer = 0 };
                    mg.transform.SetParent(slab.transform, false);
                    mg.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(builder.ToMesh(
                        ctx.Root.name + "_CabinetDoor" + index + key));
                    mg.AddComponent<MeshRenderer>();
                }

            // Solid collider matching the leaf.
            var col = slab.AddComponent<BoxCollider>();
            col.center = center;
            col.size = new Vector3(dW, dH, pLift);
            // The trigger is TbSlab thicker than the leaf. Setting a tag that is not defined
            // throws in Unity, so the failure is swallowed and the door still builds.
            var interact = new GameObject("DoorInteract") { layer = intLayer >= 0 ? intLayer : 9 };
            interact.transform.SetParent(slab.transform, false);
            interact.transform.localPosition = center;
            try
            {
                interact.tag = "InteractTrigger";
            }
            catch (Exception)
            {
            }

            var trig = interact.AddComponent<BoxCollider>();
            trig.isTrigger = true;
            trig.size = new Vector3(dW, dH, pLift + TbSlab);
            go.AddComponent<HomeDoor>();
        }

        // One static mesh object per material key gathered in parts.
        foreach (var kv in parts)
        {
            var g = new GameObject("Mesh_" + kv.Key) { layer = ctx.Root.layer };
            g.transform.SetParent(box.transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_Cabinet" + index + kv.Key));
            g.AddComponent<MeshRenderer>();
        }

        // Scrap inside each opening ("cupboard spot") — two items per shelf bay.
        var root = ctx.Root.transform;
        // Two spots per shelf bay, left Small and right General. A steel cabinet's three levels
        // give six spots.
        var sp = 0;
        // Two spots per shelf level at ±halfX/2, 0.03 above the shelf and halfway back. The
        // counter alternates Small then General. A wardrobe, sideboard or credenza gets 4 spots, a
        // kitchen unit 2 and a steel cabinet 6.
        foreach (var shelfY in shelfYs)
        foreach (var sx in new[] { -halfX / 2, halfX / 2 })
        {
            // Cabinet-local to world, then into the tile root's space for AddScrapPoint.
            var pos = box.transform.TransformPoint(new Vector3(sx, shelfY + 0.03f, depth / 2));
            ctx.AddScrapPoint(root.InverseTransformPoint(pos), sp++ % 2 == 0 ? ScrapKind.Small : ScrapKind.General, true, 1.5f);
            ctx.CupboardSpots++;
        }
    }

    // --- HOME CHESTS: tallboy, nightstand, dresser -------------------------------------------

    private static Vector3 ChestDims(HomeChest k)
    {
        // Piece sizes in real metres, scaled to the furniture kit's build.
        var real = k switch
        {
            HomeChest.Nightstand => new Vector3(0.6f, 0.8f, 0.46f),
            HomeChest.Dresser => new Vector3(1.3f, 1.05f, 0.52f),
            _ => new Vector3(0.95f, 1.55f, 0.52f),
        };
        // For example, a nightstand 0.6 wide becomes 0.81.
        return real * 1.35f;
    }

    /// <summary>
    /// Places up to two drawer chests against free walls in a home room, with the rolls drawn from
    /// ctx. The Chest counters record how far each attempt got.
    /// </summary>
    internal static void HomeDrawerFurniture(TileBuildContext ctx, WallPlan plan, TileSize size, float chance)
    {
        // Counted before the chance roll; ChestRolls counts only the rooms that pass it.
        ChestRooms++;
        if (!ctx.Chance(chance)) return;
        ChestRolls++;
        // A second chest is wanted only in large tiles, with chance TbSlab, and at most 12 tries
        // are made.
        var want = size == TileSize.Large && ctx.Chance(TbSlab) ? 2 : 1;
        for (int placed = 0, tries = 0; tries < 12 && placed < want; tries++)
        {
            var r = ctx.Range(0f, 1f);
            // Below DivingRimH gives a nightstand, below 0.75 a dresser, and the rest a tall
            // chest.
            var kind = r < DivingRimH ? HomeChest.Nightstand : r < 0.75f ? HomeChest.Dresser : HomeChest.TallChest;
            var dims = ChestDims(kind);
            // A kind too tall for the room height less TbSlab costs a try, and the next try may
            // roll a shorter kind.
            if (dims.y > ctx.H - TbSlab) continue;
            // No usable face ends the whole call, unlike span and claim failures, which only cost
            // a try.
            var face = PickFace(ctx, plan, dims.x + 0.8f, false);
            if (face == null)
            {
                ChestNoFace++;
                return;
            }
            // Looks for a wall span 0.2 wider than the chest, from the floor to 0.1 above its top.
            // fa is where the span starts along the face.
            if (!FindSpan(ctx, plan, face, dims.x + 0.2f, 0, dims.y + 0.1f, TbSlab, out var fa))
            {
                ChestNoSpan++;
                continue;
            }
            var center = fa + (dims.x + 0.2f) / 2;
            // Floor depth: the chest, 75% more for the drawers' pull-out, and 0.5 of clearance. A
            // dresser gives 0.702 + 0.5265 + 0.5 ≈ 1.73.
            var along = dims.z + dims.z * 0.75f + 0.5f;
            var point = face.Point(center, WallBand + along / 2, 0);
            // The claim box is given in x and z. When the face normal points mostly along z, the
            // depth maps to z and the width to x; otherwise they swap.
            var alongZ = Mathf.Abs(face.N.z) > 0.5f;
            if (!ctx.TryClaim(point.x, point.z,
                    alongZ ? dims.x + TbSlab : along, alongZ ? along : dims.x + TbSlab))
            {
                ChestNoClaim++;
                continue;
            }
            // The wall is claimed only after the floor claim succeeds, so a failed try leaves the
            // plan unchanged.
            plan.ClaimWall(face, fa, fa + dims.x + 0.2f, 0, dims.y + 0.1f);
            // Set 0.01 off the wall. The index starts at 200, apart from the 100+ used for office
            // cabinets.
            BuildHomeChest(ctx, kind, face.Point(center, 0.01f, 0), face.N, 200 + placed);
            ChestsBuilt++;
            placed++;
        }
    }

    /// <summary>
    /// Builds a carcass with a top, toe plinth, dividing rails and drawerCount sliding drawers.
    /// Each drawer is a door-root, Hinge, Slab chain with a drawer box, pulls, colliders, a trigger
    /// and a HomeDoor set to slide.
    /// </summary>
    private static void BuildHomeChest(TileBuildContext ctx, HomeChest kind, Vector3 origin, Vector3 normal, int index)
    {
        var big = 1.35f;
        var dims = ChestDims(kind);
        var (w, d, depth) = (dims.x, dims.y, dims.z);
        // Board thickness. big plays the same role as feetScale in BuildCabinet.
        var t = 0.018f * big;
        var halfX = w / 2;
        var toe = 0.07f * big;
        var bandH = 0.025f * big;  // thickness of the top
        var plinthG = 0.015f * big; // the top's overhang past the sides and front
        var drawerCount = kind switch { HomeChest.Nightstand => 2, HomeChest.Dresser => 3, _ => 5 };

        // One front finish for the whole piece; the carcass is sometimes painted trim instead.
        var roll = ctx.Rng.NextDouble();
        var frontKey = roll < 0.4 ? WoodKey : roll < 0.75 ? "home_rail_wood" : "off_walnut";
        var legKey = ctx.Chance(0.2f) ? "home_trim" : frontKey;
        var bandKey = BrassKey;
        // Records the three chosen keys in MaterialLibrary.UsedKeys.
        foreach (var fk in new[] { legKey, frontKey, bandKey }) MaterialLibrary.UsedKeys.Add(fk);

        var box = ctx.Child("HomeChest_" + index, origin, null, ctx.Root.layer);
        box.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);
        var parts = new Dictionary<string, MeshBuilder>();
        MeshBuilder M(string key)
        {
            return parts.TryGetValue(key, out var m) ? m : parts[key] = new MeshBuilder();
        }

        void Board(string key, Vector3 local, Vector3 size)
        {
            MeshBuilderRealism.RoundedBox(M(key), local, size, 0.008f);
            var col = new GameObject("Col_Clear") { layer = ctx.Root.layer };
            col.transform.SetParent(box.transform, false);
            col.transform.localPosition = local;
            col.AddComponent<BoxCollider>().size = size;
        }

        // Sides and back run up to the underside of the top band.
        var torsoH = d - bandH; // carcass height under the top
        foreach (var side in new[] { -1f, 1f })
            Board(legKey, new Vector3(side * (halfX - t / 2), torsoH / 2, depth / 2), new Vector3(t, torsoH, depth));
        Board(legKey, new Vector3(0, torsoH / 2, t / 2), new Vector3(w - 2 * t, torsoH, t));
        // Bottom board above the toe, which is the base of the lowest drawer.
        Board(legKey, new Vector3(0, toe + t / 2, depth / 2), new Vector3(w - 2 * t, t, depth));
        // the top, overhanging the sides and front
        Board(frontKey, new Vector3(0, d - bandH / 2, (depth + plinthG) / 2), new Vector3(w + 2 * plinthG, bandH, depth + plinthG));
        // The plinth is set back PanelLift × big from the middle of the depth and is shorter than
        // full depth.
        MeshBuilderRealism.RoundedBox(M(legKey), new Vector3(0, toe / 2, depth / 2 - PanelLift * big),
            new Vector3(w - 2 * t, toe, depth - 0.04f * big), 0.004f);

        var dBot = toe + t;
        // Equal drawer heights. A nightstand gives (1.04625 − 0.0945 − 0.0243) / 2 ≈ 0.4637.
        var drawerH = (torsoH - toe - t) / drawerCount;
        // drawerCount − 1 thin rails, placed at the boundaries between drawers.
        for (var s = 1; s < drawerCount; s++)
            M(legKey).SolidBox(new Vector3(0, dBot + s * drawerH, depth - 0.01f), new Vector3(w - 2 * t, 0.012f, PanelLift),
                0f, 1f, true, true);

        var intLayer = LayerMask.NameToLayer("InteractableObject");
        var gap = VoidLift;
        // Each front is inset by VoidLift on every side.
        var dW = w - 2 * t - 2 * gap;
        var dH = drawerH - 2 * gap;
        var pLift = PanelLift * big;
        // Drawer box length and the basis for the slide travel.
        var intDepth = depth - 0.05f;
        for (var i = 0; i < drawerCount; i++)
        {
            var bot = dBot + i * drawerH + gap;
            var go = new GameObject("CabinetDoorDrawer" + i) { layer = 0 };
            go.transform.SetParent(box.transform, false);
            // The root sits at the front face, mid-height of this drawer. The slab is moved back
            // down by the same height so its y matches chest coordinates.
            go.transform.localPosition = new Vector3(0, bot + dH / 2, depth);
            var hinge = new GameObject("Hinge") { layer = 0 };
            hinge.transform.SetParent(go.transform, false);
            var slab = new GameObject("Slab") { layer = 0 };
            slab.transform.SetParent(hinge.transform, false);
            slab.transform.localPosition = new Vector3(0, -(bot + dH / 2), 0);

            var frame = new MeshBuilder();
            var floor = new MeshBuilder();
            var hardware = new MeshBuilder();
            // The front face stands 0.004 proud of the root plane, and the box lies behind it at
            // negative z.
            var center = new Vector3(0, bot + dH / 2, -pLift / 2 + 0.004f);
            MeshBuilderRealism.RoundedBox(frame, center, new Vector3(dW, dH, pLift), 0.006f);
            // raised panel on the drawer front
            var railT = Mathf.Min(ThermoD * big, dH * 0.18f);
            MeshBuilderRealism.RoundedBox(frame, center + new Vector3(0, 0, pLift / 2 + VoidLift),
                new Vector3(dW - 2 * railT, dH - 2 * railT, 0.006f), VoidLift);

            // Drawer box: two sides, a back and a floor.
            var gc = dW - 0.03f;
            var gh = dH - 0.04f;
            var gBot = bot + 0.015f;
            // Two sides, a back at the far end, and a thin floor.
            foreach (var s in new[] { -1f, 1f })
                floor.SolidBox(new Vector3(s * (gc / 2 - DecalLift), gBot + gh / 2, -pLift - intDepth / 2),
                    new Vector3(0.01f, gh, intDepth), 0f, 1f, true, true);
            floor.SolidBox(new Vector3(0, gBot + gh / 2, -pLift - intDepth + DecalLift), new Vector3(gc, gh, 0.01f),
                0f, 1f, true, true);
            floor.SolidBox(new Vector3(0, gBot + 0.004f, -pLift - intDepth / 2), new Vector3(gc, 0.008f, intDepth),
                0f, 1f, true, true);
            // one pull, or two on a wide drawer
            var handleY = bot + dH / 2;
            var r = pLift / 2 + 0.009f;
            // Fronts wider than SkylightWell get two pulls at ±27% of their width; narrower ones
            // get one centred pull.
            var wide = dW > SkylightWell;
            foreach (var off in wide ? new[] { -dW * 0.27f, dW * 0.27f } : new[] { 0f })
            {
                var a = new Vector3(off, handleY, r);
                hardware.Tube(a, a + Vector3.forward * 0.018f, 0.007f, 8, true);
                hardware.Tube(a + Vector3.forward * 0.018f, a + Vector3.forward * 0.032f, 0.017f, 12, true);
            }

            // The front uses legKey, the box uses WoodKey and the pulls use BrassKey. Empty
            // builders are skipped.
            foreach (var (key, builder) in new (string key, MeshBuilder m)[]
                     { (legKey, frame), (WoodKey, floor), (BrassKey, hardware) })
                if (!builder.IsEmpty)
                {
                    var mg = new GameObject("Mesh_" + key) { layer = 0 };
                    mg.transform.SetParent(slab.transform, false);
                    mg.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(builder.ToMesh(
                        ctx.Root.name + "_ChestDrawer" + index + "_" + i + key + builder.GetHashCode()));
                    mg.AddComponent<MeshRenderer>();
                }

            var col = slab.AddComponent<BoxCollider>();
            // Covers the front plus the whole box, so the solid collider reaches back intDepth
            // behind the front.
            col.center = new Vector3(0, bot + dH / 2, -(pLift + intDepth) / 2 + 0.004f);
            col.size = new Vector3(dW, dH, pLift + intDepth);
            var interact = new GameObject("DoorInteract") { layer = intLayer >= 0 ? intLayer : 9 };
            interact.transform.SetParent(slab.transform, false);
            interact.transform.localPosition = center;
            try
            {
                interact.tag = "InteractTrigger";
            }
            catch (Exception)
            {
            }
            var trig = interact.AddComponent<BoxCollider>();
            trig.isTrigger = true;
            trig.size = new Vector3(dW, dH, pLift + TbSlab);
            // A separate floor collider on the tile layer, matching the drawer floor, so items can
            // rest in the drawer.
            var floorGo = new GameObject("DrawerFloor") { layer = ctx.Root.layer };
            floorGo.transform.SetParent(slab.transform, false);
            var fc = floorGo.AddComponent<BoxCollider>();
            fc.center = new Vector3(0, gBot + 0.004f, -pLift - intDepth / 2);
            fc.size = new Vector3(gc, 0.008f, intDepth);
            // Chance TbSlab for a tall chest, DivingRimH otherwise. The spot lies in the middle
            // 40% of the width, between the TbSlab and GreatRoomFurred fractions of the box
            // length.
            if (ctx.Chance(kind == HomeChest.TallChest ? TbSlab : DivingRimH))
            {
                // a small scrap spawn that rides along with the drawer
                var scrap = new GameObject("ScrapSpawn_Chest" + index + "_" + i + "_Small") { layer = 0 };
                scrap.transform.SetParent(slab.transform, false);
                scrap.transform.localPosition = new Vector3(ctx.Range(-gc * 0.2f, gc * 0.2f), gBot + 0.03f,
                    -pLift - intDepth * ctx.Range(TbSlab, GreatRoomFurred));
                var nav = scrap.AddComponent<RandomScrapSpawn>();
                nav.spawnedItemsCopyPosition = true;
                nav.itemSpawnRange = 0;
                nav.spawnWithParent = scrap.transform;
            }
            var doorScript = go.AddComponent<HomeDoor>();
            // Slides 75% of the box length, the same allowance as the floor claim. A nightstand
            // gives 0.571 × 0.75 ≈ 0.428.
            doorScript.Travel = intDepth * 0.75f;
        }

        // Static carcass meshes, one object per material key.
        foreach (var kv in parts)
        {
            var g = new GameObject("Mesh_" + kv.Key) { layer = ctx.Root.layer };
            g.transform.SetParent(box.transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_HomeChest" + index + kv.Key));
            g.AddComponent<MeshRenderer>();
        }
    }

    // --- CUPBOARDS / FILE CABINETS ---------------------------------------------------------------

    private static void OfficeCupboards(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Tiles tagged hall, stairs, authored or ramp get no cupboards.
        if (ctx.Spec.Tags.Contains("hall") || ctx.Spec.Tags.Contains("stairs")
            || ctx.Spec.Tags.Contains("authored") || ctx.Spec.Tags.Contains("ramp")) return;
        var r = ctx.Rng.NextDouble();
        // Small tiles get none 55% of the time and one 45%. Larger tiles get 0 (30%), 1 (45%) or 2
        // (25%).
        var n = size == TileSize.Small ? r < 0.55 ? 0 : 1 : r < 0.3 ? 0 : r < 0.75 ? 1 : 2;
        // At most 14 tries to place n pieces.
        for (int placed = 0, tries = 0; tries < 14 && placed < n; tries++)
        {
            var roll = ctx.Range(0f, 1f);
            // 0 is a steel cabinet (below OutpostWall), 1 a credenza (below 0.65), 2 an upright
            // file cabinet (below 0.9), and 3 a lateral file cabinet.
            var deep = roll < OutpostWall ? 0 : roll < 0.65f ? 1 : roll < 0.9f ? 2 : 3;
            var feet = deep == 2 ? FileUpright : deep == 1 ? new Vector3(1.6f, 0.74f, 0.5f)
                : deep == 0 ? new Vector3(0.9f, LockerH, 0.46f) : FileLateral;
            // Converted to the kit scale used by BuildCabinet.
            var dims = feet * 1.35f;
            if (dims.y > ctx.H - TbSlab) continue;
            var face = PickFace(ctx, plan, dims.x + 0.8f, false);
            // No face ends the call, while every other failure below costs a try.
            if (face == null) return;
            if (!FindSpan(ctx, plan, face, dims.x + 0.2f, 0, dims.y + 0.1f, TbSlab, out var fa))
                continue;
            var center = fa + (dims.x + 0.2f) / 2;
            // File cabinets reserve the same drawer allowance as chests. Door cupboards reserve a
            // flat 1.
            var along = dims.z + (deep >= 2 ? dims.z * 0.75f + 0.5f : 1f);
            var point = face.Point(center, WallBand + along / 2, 0);
            var alongZ = Mathf.Abs(face.N.z) > 0.5f;
            // As with chests, the width and depth swap between x and z depending on the face
            // normal.
            if (!ctx.TryClaim(point.x, point.z,
                    alongZ ? dims.x + TbSlab : along, alongZ ? along : dims.x + TbSlab)) continue;
            plan.ClaimWall(face, fa, fa + dims.x + 0.2f, 0, dims.y + 0.1f);
            // Cupboards are always built new (old false) with index 100 + placed. deep 3 asks
            // BuildFileCabinet for the lateral variant.
            if (deep < 2)
                BuildCabinet(ctx, deep == 0 ? CabinetKind.SteelCabinet : CabinetKind.Credenza,
                    face.Point(center, 0.01f, 0), face.N, 100 + placed, false);
            else
                BuildFileCabinet(ctx, deep == 3, face.Point(center, 0.01f, 0), face.N, placed);
            placed++;
        }
    }
}
