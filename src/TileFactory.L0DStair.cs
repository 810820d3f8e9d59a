/*
 * Builds a split-level tile: an upper landing at height zero along the tile's -z edge, a straight
 * stair descending along +z to a lower floor one drop below, and a furnished lower room.
 * BuildL0DStairTile derives every coordinate from the spec's width, depth and drop. It then emits
 * meshes and box colliders in sequence: floors, treads, stairwell walls, flat and sloped ceilings,
 * perimeter walls, railings, baseboard trim, furniture, fixtures, AI nodes and scrap spawns.
 * AddVolumeSpot picks a spot type and side for other tiles. SideBand, SideLen and InteriorClear
 * give inset areas along a tile side and test them against walls, and SpotMesh and SpotCollider
 * add output under a spot group.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
    private static void BuildL0DStairTile(TileBuildContext ctx)
    {
        TileSpec spec0 = ctx.Spec;
        float floorH = ctx.H;
        float drop = spec0.Drop;
        float hw = ctx.HalfW;
        float hd = ctx.HalfD;
        // x0..x1 is the 2.3-wide stair column at the +x edge, and x2..x0 is the landing width; x1
        // to x2 is the strip of landing edge that overhangs the lower room.
        float x0 = hw - 0.1f;
        float x1 = x0 - 2.3f;
        float x2 = x0 - L0DLandW;
        // Step count keeps each rise at or below 0.19; for drop 3 that gives ceil(15.79)=16 steps,
        // rise 0.1875 and run 16*0.29=4.64.
        int steps = Mathf.CeilToInt(drop / 0.19f);
        float rise = drop / steps;
        float treadDepth = 0.29f;
        float run = steps * treadDepth;
        float z0 = -hd;
        float zs = -hd + StairWidth;
        float z1 = zs + run;
        float lowY = -drop;
        // Lower-room ceiling sits one storey above the lower floor but never higher than -0.3; for
        // floorH 2.6 and drop 3 it is min(-0.4,-0.3)=-0.4.
        float lowCeil = Mathf.Min(-drop + floorH, -0.3f);
        ctx.UpperFloorMaxZ = zs;
        string floorKey = ctx.FloorKey, wallKey = ctx.WallKey, ceilKey = ctx.CeilingKey;

        ctx.Mesh(floorKey).FlatRect(-hw, -hd, hw, hd, lowY, true, 2f);
        SafeTag(ctx.Collider(new Vector3(0, lowY - 0.25f, 0), new Vector3(spec0.W, 0.5f, spec0.D)).gameObject, ctx.Biome.FloorTag);

        ctx.Mesh(floorKey).FlatRect(x2, z0, x0, zs, 0, true, 2f);
        // The landing collider is a solid block filling the full drop beneath the landing, not a
        // thin slab.
        SafeTag(ctx.Collider(new Vector3((x2 + x0) / 2, -drop / 2, (z0 + zs) / 2), new Vector3(x0 - x2, drop, zs - z0)).gameObject, ctx.Biome.FloorTag);

        float StepTop(int i) => -(i + 1) * rise;
        // StairY interpolates linearly from 0 at zs to -drop at zs+run and stays clamped outside
        // that range; CeilAt is the headroom line one storey above it.
        float StairY(float z) => -Mathf.Clamp01((z - zs) / run) * drop;
        float CeilAt(float z) => StairY(z) + floorH;

        for (int i = 0; i < steps; i++)
        {
            float tr = StepTop(i);
            // The last step's top equals lowY, so it is skipped and the lower floor serves as the
            // final tread.
            if (tr - lowY < 0.01f) continue;
            Vector3 tc = new((x1 + x0) / 2, (lowY + tr) / 2, zs + (i + 0.5f) * treadDepth);
            Vector3 ts = new(x0 - x1, tr - lowY, treadDepth);
            ctx.Mesh(floorKey).SolidBox(tc, ts, 0f, 1f, true, false);
            SafeTag(ctx.Collider(tc, ts).gameObject, ctx.Biome.FloorTag);
        }

        ctx.Mesh(wallKey).WallRect(new Vector3((x1 + x0) / 2, lowY, zs), Vector3.forward, -(x0 - x1) / 2, (x0 - x1) / 2, 0, drop - rise, 0, 2.0f, ctx.WallV);
        // The top riser strip between drop-rise and drop uses the floor material, offset 0.002 in
        // front of the wall face below it.
        ctx.Mesh(floorKey).WallRect(new Vector3((x1 + x0) / 2, lowY, zs - 0.002f), Vector3.forward, -(x0 - x1) / 2, (x0 - x1) / 2, drop - rise, drop, 0, 1, 1);

        // The faces at zs are emitted in opposing pairs (forward and back), so each strip is
        // visible from both the lower room and the landing.
        ctx.Mesh(wallKey).WallRect(new Vector3((x2 + x1) / 2, lowY, zs), Vector3.forward, -(x1 - x2) / 2, (x1 - x2) / 2, 0, lowCeil - lowY, 0, 2.0f, ctx.WallV);
        ctx.Mesh(wallKey).WallRect(new Vector3((x2 + x1) / 2, 0, zs), Vector3.back, -(x1 - x2) / 2, (x1 - x2) / 2, 0, floorH, 0, 2.0f, ctx.WallV);
        ctx.Mesh(wallKey).WallRect(new Vector3((x1 + x0) / 2, lowY, zs), Vector3.back, -(x0 - x1) / 2, (x0 - x1) / 2, 0, drop - rise, 0, 2.0f, ctx.WallV);
        ctx.Mesh(wallKey).WallRect(new Vector3((x2 + x1) / 2, lowY, zs), Vector3.back, -(x1 - x2) / 2, (x1 - x2) / 2, 0, lowCeil - lowY, 0, 2.0f, ctx.WallV);
        ctx.Mesh(wallKey).WallRect(new Vector3((x2 + x1) / 2, 0, zs), Vector3.forward, -(x1 - x2) / 2, (x1 - x2) / 2, 0, floorH, 0, 2.0f, ctx.WallV);
        // This thin collider spans 0 to floorH along x2..x1, closing the landing edge that is not
        // occupied by the stair.
        ctx.Collider(new Vector3((x2 + x1) / 2, floorH / 2, zs + 0.05f), new Vector3(x1 - x2, floorH, 0.1f));

        MeshBuilder wm = ctx.Mesh(wallKey);
        Vector3 inN = Vector3.left;
        // Seg emits one quad in the plane x=v from z=a to z=bE, with bottoms ca/cb and tops cu/cv,
        // so sloped top edges are possible.
        void Seg(float v, Vector3 n, float a, float bE, float ca, float cb, float cu, float cv)
        {
            wm.Quad(new(v, ca, a), new(v, cu, a), new(v, cv, bE), new(v, cb, bE), n);
        }
        Seg(x2, inN, z0, zs, lowY, lowY, Mathf.Min(0, lowCeil), Mathf.Min(0, lowCeil));
        for (int i = 0; i < steps; i++)
        {
            // Each step's side face at x1 is capped at lowCeil, so it never rises above the
            // lower-room ceiling.
            float zaS = zs + i * treadDepth, zb = zaS + treadDepth, top = Mathf.Min(StepTop(i), lowCeil);
            Seg(x1, inN, zaS, zb, lowY, lowY, top, top);
        }

        // kink is where the headroom line meets lowCeil; with floorH 2.6 and drop 3 the ratio
        // (2.6+0.4)/3 is 1, so kink = z1.
        var kink = zs + run * Mathf.Clamp01((floorH - lowCeil) / drop);
        var zsp = new List<float> { z0, zs };
        // The span z0..z1 is cut into 0.25 pieces so the sloped top edge of each wall segment
        // follows CeilAt closely.
        for (float zz = zs + 0.25f; zz < z1; zz += 0.25f)
            zsp.Add(zz);
        zsp.Add(z1);
        if (kink > zs && kink < z1 && !zsp.Exists(z => Mathf.Abs(z - kink) < 0.01f)) zsp.Add(kink);
        zsp.Sort();
        for (int i = 1; i < zsp.Count; i++)
        {
            float a = zsp[i - 1], b = zsp[i];
            float ya = CeilAt(a), yb = CeilAt(b);
            // Segments entirely below the lower ceiling are skipped, because the lower-room walls
            // already cover them.
            if (ya <= lowCeil + 0.001f && yb <= lowCeil + 0.001f) continue;
            // Over the landing (z at or before zs) the floor is at 0; over the stair the wall
            // starts at the stair surface, but never below lowCeil.
            float t0 = Mathf.Max(lowCeil, a <= zs ? 0 : StairY(a)), t1 = Mathf.Max(lowCeil, b <= zs ? 0 : StairY(b));
            Seg(b <= zs + 0.001f ? x2 : x1, Vector3.right, a, b, t0, t1, ya, yb);
            // Landing segments also get a left-facing face at x2 from the lower ceiling up to the
            // headroom line.
            if (b <= zs + 0.001f) Seg(x2, inN, a, b, Mathf.Min(0, lowCeil), Mathf.Min(0, lowCeil), ya, yb);
        }

        ctx.Mesh(ceilKey).FlatRect(-hw, -hd, x1, hd, lowCeil, false, CeilUv(ctx.Biome));
        // kx repeats the kink formula and marks where the flat ceiling over the stair column
        // begins.
        float kx = zs + run * Mathf.Clamp01((floorH - lowCeil) / drop);
        ctx.Mesh(ceilKey).FlatRect(x1, kx, x0, hd, lowCeil, false, CeilUv(ctx.Biome));
        ctx.Collider(new Vector3((-hw + x1) / 2, lowCeil + 0.06f, 0), new Vector3(x1 + hw, 0.12f, spec0.D));
        if (hd - kx > 0.01f) ctx.Collider(new Vector3((x1 + x0) / 2, lowCeil + 0.06f, (kx + hd) / 2), new Vector3(x0 - x1, 0.12f, hd - kx));
        // These two vertical colliders bound the stairwell shaft between lowCeil and floorH at x2
        // (landing) and x1 (stair).
        ctx.Collider(new Vector3(x2 - 0.05f, (lowCeil + floorH) / 2, (z0 + zs) / 2), new Vector3(0.1f, floorH - lowCeil, zs - z0));
        ctx.Collider(new Vector3(x1 - 0.05f, (lowCeil + floorH) / 2, (zs + kx) / 2), new Vector3(0.1f, floorH - lowCeil, kx - zs));

        float sw = Mathf.Sqrt((kx - zs) * (kx - zs) + (floorH - lowCeil) * (floorH - lowCeil));
        // sn is the sloped ceiling's normal; shifting the collider 0.06 along it puts the 0.12
        // thickness on one side of the plane.
        Vector3 sn = new(0, kx - zs, floorH - lowCeil); sn = sn.normalized;
        ctx.Collider(new Vector3((x1 + x0) / 2, (floorH + lowCeil) / 2, (zs + kx) / 2) + sn * 0.06f, new Vector3(x0 - x1, 0.12f, sw))
            .transform.localRotation = Quaternion.Euler(Mathf.Atan2(floorH - lowCeil, kx - zs) * Mathf.Rad2Deg, 0, 0);

        ctx.Collider(new Vector3((x0 + x2) / 2, floorH + 0.06f, (z0 + zs) / 2), new Vector3(x0 - x2, 0.12f, zs - z0));
        MeshBuilder cm = ctx.Mesh(ceilKey);
        cm.FlatRect(x2, z0, x0, zs, floorH, false, CeilUv(ctx.Biome));
        // The sloped ceiling runs from (zs, floorH) down to (kx, lowCeil); its V coordinate uses
        // the slope length sw2, so texture scale matches the flat ceilings at 1/1.62.
        float ya2 = floorH, yb2 = lowCeil, za2 = zs, zb2 = kx, sw2 = Mathf.Sqrt((zb2 - za2) * (zb2 - za2) + (ya2 - yb2) * (ya2 - yb2));
        Vector3 sn2 = new(0, zb2 - za2, ya2 - yb2); sn2 = sn2.normalized;
        // The same quad is added with opposite normals, so it renders from above and below.
        cm.Quad(new(x1, ya2, za2), new(x1, yb2, zb2), new(x0, yb2, zb2), new(x0, ya2, za2), -sn2, new(x1 / 1.62f, za2 / 1.62f), new(x1 / 1.62f, (za2 + sw2) / 1.62f), new(x0 / 1.62f, (za2 + sw2) / 1.62f), new(x0 / 1.62f, za2 / 1.62f));
        cm.Quad(new(x1, ya2, za2), new(x1, yb2, zb2), new(x0, yb2, zb2), new(x0, ya2, za2), sn2, new(x1 / 1.62f, za2 / 1.62f), new(x1 / 1.62f, (za2 + sw2) / 1.62f), new(x0 / 1.62f, (za2 + sw2) / 1.62f), new(x0 / 1.62f, za2 / 1.62f));

        int doorN = 0;
        // balUp stays empty, so the upper east wall is built with no door slots.
        var balUp = new List<Slot>();
        ctx.WallVBase = 0f;
        foreach (var side in new[] { Side.North, Side.South, Side.East, Side.West })
            BuildPerimeterWall(ctx, side, ref doorN, lowY, floorH, new List<Slot>(spec0.LowerDoors), null, 0f);
        BuildPerimeterWall(ctx, Side.South, ref doorN, 0, floorH, new List<Slot>(spec0.Doors), null, 0f);
        BuildPerimeterWall(ctx, Side.East, ref doorN, 0, floorH, balUp, null, 0f);
        // This fills the east wall from the top of the lower storey to the landing level, with
        // 0.01 overlap.
        BuildPerimeterWall(ctx, Side.East, ref doorN, lowY + floorH, drop - floorH + 0.01f, balUp, null, 0f);

        MeshBuilder wood = ctx.Mesh("home_rail_wood"); MaterialLibrary.UsedKeys.Add("home_rail_wood");
        float xr = x1 + 0.07f;
        // The rail starts at the first step at least 1.05 below lowCeil; if none qualifies, sh0
        // stays 0.
        int sh0 = 0; for (int i = 0; i < steps; i++) if (StepTop(i) + 1f < lowCeil - 0.05f) { sh0 = i; break; }
        float za = zs + sh0 * treadDepth, za2b = z1 - treadDepth * 0.5f;
        var p0 = new Vector3(xr, StairY(za) + 0.95f, za); var p1 = new Vector3(xr, StairY(za2b) + 0.95f, za2b);
        // The tube is extended 1.2 back up the slope beyond p0 so it runs into the lower ceiling.
        wood.Tube(p0 - (p1 - p0).normalized * 1.2f, p1, 0.035f, 10, true);
        for (int i = sh0; i < steps; i++)
            foreach (float fr in new[] { 0.25f, 0.75f })
            {
                // xx is the rail height above this baluster's z, and cc is the tread top; each
                // lathe profile is scaled to the height xx-cc.
                float z = zs + (i + fr) * treadDepth, cc = StepTop(i), xx = StairY(z) + 0.95f;
                wood.Lathe(new(xr, cc, z), new Vector2[]
                {
                    new(0.022f, 0), new(0.022f, 0.08f), new(0.014f, 0.12f),
                    new(0.02f, (xx - cc) * 0.45f), new(0.012f, (xx - cc) * 0.8f), new(0.018f, xx - cc - 0.04f), new(0.018f, xx - cc),
                }, 8, 0f);
            }
        // The newel post stands half a tread before z1, on the lower floor.
        var end = new Vector3(xr, lowY, z1 - treadDepth * 0.5f);
        wood.SolidBox(end + Vector3.up * 0.55f, new Vector3(0.14f, 1.1f, 0.14f), 0f, 1f, true, false);
        wood.Lathe(end + Vector3.up * 1.1f, new Vector2[]
        { new(0.08f, 0), new(0.085f, 0.03f), new(0.05f, 0.06f), new(0.07f, 0.12f), new(0.05f, 0.18f), new(0.001f, 0.2f) }, 14, 0f);
        ctx.Collider(end + Vector3.up * 0.65f, new Vector3(0.14f, 1.3f, 0.14f));
        var pa = new Vector3(xr, StairY(za), za); var pb = new Vector3(xr, StairY(za2b), za2b);
        // Rail collider: a 1.1-tall slab between the stair surface points pa and pb, raised 0.55
        // and tilted to the stair slope.
        ctx.Collider((pa + pb) / 2 + Vector3.up * 0.55f, new Vector3(0.08f, 1.1f, Vector3.Distance(pa, pb)))
            .transform.localRotation = Quaternion.Euler(Mathf.Atan2(pa.y - pb.y, pb.z - pa.z) * Mathf.Rad2Deg, 0, 0);

        if (!spec0.Tags.Contains("l0basement"))
            FeatureFactory.HandrailBar(ctx.Mesh(FeatureFactory.RailKey(ctx)), new Vector3(x0 - 0.1f, 0.95f, zs - 0.3f), new(x0 - 0.1f, 0.95f - drop, z1), 0.07f);

        string trimKey = ctx.Biome.TrimKey ?? "dark_trim"; MaterialLibrary.UsedKeys.Add(trimKey); MeshBuilder tm = ctx.Mesh(trimKey);
        float bx = -hw + 0.1f, bz = -hd + 0.1f, bex = hd - 0.1f;
        // 99 means no door on that wall; the later checks use <90 to test for a door.
        float bld = spec0.LowerDoors.Exists(s => s.Side == Side.North) ? spec0.LowerDoors.Find(s => s.Side == Side.North).Offset : 99;
        float blW = spec0.LowerDoors.Exists(s => s.Side == Side.West) ? spec0.LowerDoors.Find(s => s.Side == Side.West).Offset : 99;
        const float blW2 = 1.7f;
        WallFace WF(Vector3 fp, Vector3 nrm, float len) => new() { O = fp, N = nrm, A = Vector3.Cross(Vector3.up, nrm), Len = len, Perimeter = true };
        // Trim lays baseboard from fp to tp, leaving a gap of dw either side of door1, measured
        // along dir as a world coordinate. For the west wall with hd 6 and blW 1, start is -5.9
        // and gap0 = 5.2, gap1 = 8.6, len 11.8. With dw 0, both gaps equal len, giving one full
        // piece.
        void Trim(Vector3 fp, Vector3 tp, Vector3 nrm, float door1, float dw)
        {
            Vector3 dir = (tp - fp).normalized;
            float len = Vector3.Distance(fp, tp), start = Vector3.Dot(fp, dir);
            float gap0 = dw > 0 ? Mathf.Clamp(door1 - dw - start, 0, len) : len;
            float gap1 = dw > 0 ? Mathf.Clamp(door1 + dw - start, 0, len) : len;
            TrimPiece(0, gap0);
            TrimPiece(gap1, len);
            void TrimPiece(float s0, float s1)
            {
                if (s1 - s0 < 0.01f) return;
                Vector3 size = new Vector3(Mathf.Abs(dir.x), 0, Mathf.Abs(dir.z)) * (s1 - s0)
                    + new Vector3(Mathf.Abs(nrm.x), 0, Mathf.Abs(nrm.z)) * 0.02f + Vector3.up * 0.1f;
                // Boards are 0.1 tall and 0.02 thick, centred 0.01 out from the wall along nrm and
                // 0.05 above the lower floor.
                tm.SolidBox(fp + dir * ((s0 + s1) / 2) + nrm * 0.01f + Vector3.up * (lowY + 0.05f), size, 0f, 1f, true, false);
            }
        }
        Trim(new(bx, 0, bz), new(x2, 0, bz), Vector3.forward, 0, 0);
        Trim(new(bx, 0, bz), new(bx, 0, bex), Vector3.right, blW, blW < 90 ? blW2 : 0);
        Trim(new(bx, 0, bex), new(x0, 0, bex), Vector3.back, bld, bld < 90 ? blW2 : 0);
        Trim(new(x0, 0, z1), new(x0, 0, bex), Vector3.left, 0, 0);
        // These three runs follow the landing block and stair side, 0.004 off the x2/x1/zs faces.
        Trim(new(x2 - 0.004f, 0, bz), new(x2 - 0.004f, 0, zs), Vector3.left, 0, 0);
        Trim(new(x2, 0, zs + 0.004f), new(x1, 0, zs + 0.004f), Vector3.forward, 0, 0);
        Trim(new(x1 - 0.004f, 0, zs), new(x1 - 0.004f, 0, z1), Vector3.left, 0, 0);

        // The wall plan describes lower-room wall faces for balcony features. Each face is
        // shortened to stay clear of corners (0.3) and of door gaps (blW2 plus 0.4).
        var p = new WallPlan { H = lowCeil - lowY - 0.2f };
        p.Faces.Add(WF(new(bx + 0.3f, lowY, bz), Vector3.forward, x2 - bx - 0.6f));
        if (blW < 90) p.Faces.Add(WF(new(bx, lowY, blW - blW2 - 0.4f), Vector3.right, blW - blW2 - 0.4f - bz - 0.3f));
        if (bld < 90) p.Faces.Add(WF(new(x1 - 2.9f, lowY, bex), Vector3.back, x1 - 2.9f - (bld + blW2 + 0.4f)));
        FeatureFactory.ApplyL0BalconyRoom(ctx, p);

        if (!spec0.Tags.Contains("l0basement"))
        {
            FurnitureFactory.PlaceFixed(ctx, L0DUtilityPieces.WaterHeater(ctx), new Vector2(x1 - 0.6f, bex - 0.45f), 180, lowY);
            FurnitureFactory.PlaceFixed(ctx, L0DUtilityPieces.Furnace(ctx), new Vector2(x1 - 2.1f, bex - 0.55f), 180, lowY);
        }
        if (spec0.Tags.Contains("l0basement"))
        {
            FurnitureFactory.PlaceFixed(ctx, LoungePieces.Couch(ctx), new Vector2(bx + 0.6f, -2.6f), 90, lowY);
            FurnitureFactory.PlaceFixed(ctx, LoungePieces.CoffeeTable(ctx), new Vector2(-3.9f, -2.6f), 90, lowY);
            FurnitureFactory.PlaceFixed(ctx, HomeSeating.Couch(ctx), new Vector2(-1.4f, -2.6f), 270, lowY);
            FurnitureFactory.PlaceFixed(ctx, Level0Pieces.Couch(ctx, false), new(LbBoxS, bz + 0.55f), 0, lowY);
            FurnitureFactory.PlaceFixed(ctx, OfficeLobbyPieces.EndTable(ctx), new Vector2(bx + 0.45f, LbBoxE), 90, lowY);
            FurnitureFactory.PlaceFixed(ctx, L0DPieces.Lamp(ctx, true), new Vector2(bx + 0.45f, -5.5f), 0, lowY);
            FurnitureFactory.PlaceFixed(ctx, LoungePieces.FloorLamp(ctx, true), new Vector2(0.6f, -6.9f), 0, lowY);
            FurnitureFactory.PlaceFixed(ctx, HomePieces.Bookshelf(ctx), new Vector2(bx + 0.3f, 0.6f), 90, lowY);
            FurnitureFactory.PlaceFixed(ctx, HomePieces.Totes(ctx), new Vector2(x1 - 3.6f, bex - 0.5f), 180, lowY);
            FurnitureFactory.PlaceFixed(ctx, StoragePieces.CardboardStack(ctx, 3), new Vector2(x1 - 4.6f, bex - 0.5f), 175, lowY);
            FeatureFactory.CabinetAt(ctx, new(x1 - 1.7f, lowY, bex), Vector3.back, false, 60);
            FeatureFactory.CabinetAt(ctx, new(bx, lowY, -6.6f), Vector3.right, true, 61);
        }
        else
        {
            // Each VSet child carries a VariantSet whose roll-at-spawn flag comes from the plugin
            // setting and whose debug seed is ctx.Variant.
            GameObject sets = ctx.Child("VariantSet", Vector3.zero);
            GameObject set0 = VSet();
            FurnitureFactory.PlaceFixedIn(ctx, set0, L0DPieces.DinnerTable(ctx), new Vector2(-2.6f, -2.2f), ctx.Range(14, 28), lowY);
            FurnitureFactory.PlaceFixedIn(ctx, set0, Level0Pieces.Chair(ctx), new Vector2(-4.2f, -1f), 140 + ctx.Range(-20, 20), lowY);
            FurnitureFactory.PlaceFixedIn(ctx, set0, Level0Pieces.Chair(ctx), new Vector2(bx + 0.5f, HbBoxW), 90, lowY);
            GameObject set1 = VSet();
            FurnitureFactory.PlaceFixedIn(ctx, set1, Level0Pieces.Couch(ctx, false), new(-3.2f, bz + 0.55f), 0, lowY);
            FurnitureFactory.PlaceFixedIn(ctx, set1, L0DPieces.BenchTable(ctx), new(-3.2f, bz + 1.9f), 0, lowY);
            FurnitureFactory.PlaceFixedIn(ctx, set1, Level0Pieces.Chair(ctx), new Vector2(HbFrontEndZ, HbCutX), -60 + ctx.Range(-20, 20), lowY);
            GameObject set2 = VSet();
            FurnitureFactory.PlaceFixedIn(ctx, set2, L0DPieces.HallTable(ctx), new Vector2(bx + 0.25f, SkLandingZ), 90, lowY);
            FurnitureFactory.PlaceFixedIn(ctx, set2, Level0Pieces.Chair(ctx), new Vector2(LbTurnZ, 1), 90 + ctx.Range(-25, 25), lowY);

            GameObject VSet()
            {
                var g = ctx.Child("Variant", Vector3.zero, sets);
                var comp = g.AddComponent<VariantSet>();
                comp.RollAtSpawn = Plugin.RandL0DFurnitureDebug.Value;
                comp.DebugSeed = ctx.Variant;
                return g;
            }
        }

        StairFixture(ctx, (x2 + x0) / 2, (z0 + zs) / 2, floorH, false, false, false, "");
        // One fixture hangs under the landing ceiling at floorH; the rest hang from the lower-room
        // ceiling.
        foreach (var t2 in new (float, float)[] { (-3.5f, -4.5f), (-3.5f, GateH), (1f, 5.5f) })
        { StairFixture(ctx, t2.Item1, t2.Item2, lowCeil, false, false, false, ""); }

        float aiX = (x2 + x0) / 2;
        AiNode(ctx, new(aiX, 0.3f, (z0 + zs) / 2));
        // AI nodes sit 0.3 above the landing, the stair midpoint and two lower-room points,
        // linking both levels.
        AiNode(ctx, new((x1 + x0) / 2, StairY(zs + run / 2) + 0.3f, zs + run / 2));
        AiNode(ctx, new(-2, lowY + 0.3f, 0));
        AiNode(ctx, new(-2, lowY + 0.3f, 6));

        ctx.Child("ScrapSpawn_0_General", new Vector3(-3f, lowY + 0.2f, -3), null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 2.5f;
        ctx.Child("ScrapSpawn_1_General", new Vector3(-1f, lowY + 0.2f, 5), null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 2;
    }

    private static void AddVolumeSpot(TileBuildContext ctx)
    {
        TileSpec spec = ctx.Spec;
        // Small tiles under 110 area, and tiles with platforms, holes or any listed tag, get no
        // volume spot.
        if (spec.W * spec.D < 110 || spec.Platforms.Count > 0 || spec.Holes.Count > 0) return;
        foreach (var t in new[] { "authored", "balcony", "speakerroom", "async", "stairs", "ramp", "stopsign", "tall", "rohnerarch", "anomaly", "deliveryship", "soffit", "homeentrance", "christmas", TileFactory.ChasmTag })
            if (spec.Tags.Contains(t)) return;
        if (!ctx.Chance(0.6f)) return;

        bool planned = spec.Tags.Contains("hall") || spec.Tags.Contains("planned");
        // The roll is drawn once, so the spot type is fixed for all attempts and only the side is
        // re-picked. The condition parses as (planned || roll<0.4): hall or planned tiles always
        // try a soffit, roll 0.55 tries a dais, and roll 0.8 tries a bench.
        float roll = (float)ctx.Rng.NextDouble();
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int side = ctx.RangeInt(0, 4);
            // The first success increments VolumeSpots and stops; after 8 failures nothing is
            // added.
            if (planned || roll < 0.4f ? SoffitSpot(ctx, side) : roll < 0.7f ? DaisSpot(ctx, side) : BenchSpot(ctx, side))
            { VolumeSpots++; return; }
        }
    }

    /// <summary>
    /// Returns a band of the given depth against one tile edge, inset 0.1, spanning s0..s1 along
    /// that edge. Rect y holds z. With side 0 meaning +z, HalfD 4, depth 1 and s 0..2, the band is
    /// x 0..2, z 2.9..3.9.
    /// </summary>
    private static Rect SideBand(TileBuildContext ctx, int side, float depth, float s0, float s1)
    {
        float hw = ctx.HalfW - 0.1f, hd = ctx.HalfD - 0.1f;
        switch (side)
        {
            case 0: return Rect.MinMaxRect(s0, hd - depth, s1, hd);
            case 1: return Rect.MinMaxRect(s0, -hd, s1, -hd + depth);
            case 2: return Rect.MinMaxRect(hw - depth, s0, hw, s1);
            default: return Rect.MinMaxRect(-hw, s0, -hw + depth, s1);
        }
    }

    /// <summary>
    /// Sides 2 and 3 lie along z, so their half-length comes from HalfD; sides 0 and 1 use HalfW,
    /// inset 0.1.
    /// </summary>
    private static float SideLen(TileBuildContext ctx, int side) => side >= 2 ? ctx.HalfD - 0.1f : ctx.HalfW - 0.1f;

    private static bool InteriorClear(TileBuildContext ctx, Rect area)
    {
        // Spec interior walls are padded by 0.2 and runtime partitions by 0.3 before the overlap
        // test.
        foreach (var w in ctx.Spec.InteriorWalls)
            if (TileFactory.WallRect(w, 0.2f).Overlaps(area)) return false;
        foreach (var w in ctx.Partitions)
            if (TileFactory.WallRect(w, 0.3f).Overlaps(area)) return false;
        return true;
    }

    internal static GameObject SpotGroup(TileBuildContext ctx, string name) =>
        ctx.Child(name, Vector3.zero);

    internal static void SpotMesh(TileBuildContext ctx, GameObject group, string key, MeshBuilder mb)
    {
        // Empty builders produce no object.
        if (mb.IsEmpty) return;
        var spot = ctx.Child("Mesh_" + key, Vector3.zero, group);
        // The mesh name joins the root, group and material key, so each spot mesh within a tile
        // gets its own name.
        spot.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_" + group.name + "_" + key));
        var mr = spot.AddComponent<MeshRenderer>();
        // Soffit spot and soffit band groups render without casting shadows.
        if (group.name == TileFactory.SoffitSpotName || group.name == TileFactory.SoffitBandName)
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// Adds a BoxCollider at c inside the group; floor colliders get the biome's floor tag.
    /// </summary>
    private static void SpotCollider(TileBuildContext ctx, GameObject group, Vector3 c, Vector3 size, bool floor)
    {
        var col = ctx.Child("Col_Spot", c, group);
        col.AddComponent<BoxCollider>().size = size;
        if (floor) SafeTag(col, ctx.Biome.FloorTag);
    }
}
