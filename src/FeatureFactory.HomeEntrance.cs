/*
 * Builds the home-entrance tile and its coffered-ceiling variant from primitive meshes, colliders
 * and light anchors, and registers the "ent_" materials its meshes refer to by key. HomeEntrance
 * is the entry point for the entrance tile. It derives the front-wall, back-wall and yard depths
 * from the tile's half depth, marks the build grid, then calls HouseShell, Hallway, Porch,
 * PorchLights and Yard in that order, passing the same depths to each. CofferedCeiling and
 * YardClothesPile stand alone and draw only on the shared TileBuildContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BackroomsLevel0;

internal static partial class FeatureFactory
{
    /// <summary>
    /// Lays a grid of beams across the ceiling with a recessed can light in each free cell. The
    /// beams are inset by 0.1 on every side, and each axis gets about one cell per 3.2 units, with
    /// at least two cells. For HalfW 6: iw = 5.9, 11.8 / 3.2 rounds to 4 cells of width 2.95, which
    /// takes five beams across x.
    /// </summary>
    private static void CofferedCeiling(TileBuildContext ctx)
    {
        float hw = ctx.HalfW, hd = ctx.HalfD, h = ctx.H;
        float margin = 0.1f;
        float iw = hw - margin, ih = hd - margin;
        int nx = Mathf.Max(2, Mathf.RoundToInt((iw - -iw) / 3.2f)), nz = Mathf.Max(2, Mathf.RoundToInt((ih - -ih) / 3.2f));
        float cellW = (iw - -iw) / nx, cellH = (ih - -ih) / nz;
        float beamBottom = h - 0.32f;
        MeshBuilder lay = ctx.Mesh(ctx.CeilingKey), edge = ctx.Mesh(ctx.Biome.TrimKey);
        // Draws one beam, then a thin trim strip 0.012 out from each of its two long faces.
        // Whichever footprint axis is longer decides which faces count as long.
        void Beam(Vector3 c, Vector3 s)
        {
            lay.SolidBox(c, s, 0f, 1.2f, false, true);
            bool along = s.x > s.z;
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 off = along ? new Vector3(0f, 0f, side * (s.z / 2 + 0.012f)) : new Vector3(side * (s.x / 2 + 0.012f), 0f, 0f);
                edge.SolidBox(new Vector3(c.x, beamBottom + PanelLift, c.z) + off, along ? new Vector3(s.x, 0.04f, 0.024f) : new Vector3(0.024f, 0.04f, s.z), 0f, 1f, true, true);
            }
        }
        for (int i = 0; i <= nx; i++)
        {
            // Inner beams are 0.26 wide and the two outer ones 0.13. The outer beams are shifted
            // inward by half their width so they sit flush with the inset edge instead of
            // straddling it.
            float x = -iw + i * cellW, bw = i == 0 || i == nx ? 0.13f : 0.26f;
            Beam(new Vector3(i == 0 ? -iw + bw / 2 : i == nx ? iw - bw / 2 : x, beamBottom + 0.16f, 0f), new Vector3(bw, 0.32f, 2 * ih));
        }
        for (int j = 0; j <= nz; j++)
        {
            float z = -ih + j * cellH, bw = j == 0 || j == nz ? 0.13f : 0.26f;
            Beam(new Vector3(0f, beamBottom + 0.16f, j == 0 ? -ih + bw / 2 : j == nz ? ih - bw / 2 : z), new Vector3(2 * iw, 0.32f, bw));
        }
        // Covers the whole tile, so ceiling panels are kept out of the area the coffers fill.
        ctx.NoPanelZones.Add(Rect.MinMaxRect(-hw, -hd, hw, hd));
        int lamp = 0, pick = 0;
        for (int i = 0; i < nx; i++)
        for (int j = 0; j < nz; j++)
        {
            float sx = -iw + (i + 0.5f) * cellW, sz = -ih + (j + 0.5f) * cellH;
            // Skips a cell whose center lies within a block's half extent plus 0.5 on both axes.
            // Each block gives its center as x and y and its size as z and w.
            if (ctx.Spec.Blocks.Exists(b => Mathf.Abs(b.x - sx) < b.z / 2 + 0.5f && Mathf.Abs(b.y - sz) < b.w / 2 + 0.5f))
            {
                continue;
            }
            bool burst = ctx.Chance(0.25f);
            ctx.Mesh(burst ? "home_can_dead" : "home_can").Disc(sx, sz, h - 0.012f, 0.2f, 20, true);
            edge.Ring(sx, sz, h - 0.008f, 0.2f, 0.27f, 20, true);
            // A burst can never gets a light. Because of short-circuiting, pick only advances for
            // working cans, so the 1st, 3rd, 5th and later working cans get anchors and the rest
            // stay dark.
            if (burst || pick++ % 2 != 0)
            {
                continue;
            }
            ctx.Child("LightAnchor_S_coffer" + lamp++, new Vector3(sx, h - 0.03f, sz));
        }
        Plugin.Log.LogInfo($"[HomeCoffer] {ctx.Root.name}: coffered ceiling {nx} x {nz}, {lamp} light(s).");
    }

    /// <summary>Registers entrance materials.</summary>
    public static void RegisterEntranceMaterials()
    {
        MaterialLibrary.Register("ent_siding", () => FurnitureTextureGen.LapSiding, CurbH, 0f, false, new Color(0.62f, 0.68f, 0.78f));
        MaterialLibrary.Register("ent_shutter", () => FurnitureTextureGen.Wood, WallBand, 0f, false, new Color(0.16f, RiseH, 0.2f));
        MaterialLibrary.Register("ent_roof", () => FurnitureTextureGen.Fabric, 0.1f, 0f, false, new Color(0.2f, 0.2f, 0.21f));
        MaterialLibrary.Register("ent_pot", null, TbSlab, 0f, false, new Color(0.62f, SyncColumn, 0.26f));
        MaterialLibrary.Register("ent_shingle", () => FurnitureTextureGen.Fabric, 0.08f, 0f, false, new Color(0.26f, WallBand, WallBand));
        MaterialLibrary.Register("ent_deck", () => FurnitureTextureGen.Wood, WallBand, 0f, false, new Color(0.55f, 0.5f, DivingRimH));
        MaterialLibrary.Register("ent_concrete", () => FurnitureTextureGen.Plastic, 0.1f, 0f, false, new Color(0.62f, 0.61f, 0.58f));
        MaterialLibrary.Register("ent_orange", null, 0.5f, 0f, false, new Color(L0SoffitDrop, 0.32f, 0.12f));
        MaterialLibrary.Register("ent_mat", () => FurnitureTextureGen.Fabric, 0.05f, 0f, false, new Color(BeamT, 0.28f, 0.16f));
        MaterialLibrary.Register("ent_lawnchair", () => FurnitureTextureGen.Plastic, DivingRimH, 0f, false, new Color(0.93f, 0.93f, 0.9f));
        MaterialLibrary.Register("ent_hedge", () => FurnitureTextureGen.Foliage, 0.12f, 0f, false, new Color(0.2f, GutterDepth, CurbH));
        MaterialLibrary.Register("ent_streetlamp", null, TbSlab, OutpostWall, false, new Color(0.11f, CurbT, 0.12f));
        MaterialLibrary.Register("ent_porchbulb", null, GreatRoomFurred, 0f, true, new Color(1f, 0.96f, 0.88f), TbSlab, new Color(1f, 0.92f, 0.8f));
        MaterialLibrary.Register("ent_pole_wood", () => PoleWoodTex(), 0.06f, 0f, false);
        MaterialLibrary.Register("ent_pole_arm", () => FurnitureTextureGen.Wood, 0.08f, 0f, false, new Color(0.5f, LockerD, PlatH));
        MaterialLibrary.Register("ent_galv", () => FurnitureTextureGen.Metal, OutpostWall, GreatRoomFurred, false, new Color(0.55f, 0.56f, 0.55f));
        MaterialLibrary.Register("ent_insulator", null, 0.75f, 0f, false, new Color(SyncColumn, 0.2f, 0.12f));
        MaterialLibrary.Register("ent_transformer", () => TransformerTex(), WallBand, 0.2f, false);
        MaterialLibrary.Register("ent_pole_tag", null, 0.5f, 0.5f, false, new Color(SkylightWell, 0.71f, SkylightWell));
        MaterialLibrary.Register("ent_street_housing", () => FurnitureTextureGen.Plastic, TbSlab, TbSlab, false, new Color(BeamT, 0.43f, 0.41f));
        MaterialLibrary.Register("ent_street_lens", null, 0.8f, 0f, true, new Color(1f, 0.9f, 0.74f), 1.2f, new Color(1f, 0.86f, 0.62f));
    }

    /// <summary>
    /// zf is the outer face of the front wall, 3 units in from the tile's back edge. zb sits 0.1 in
    /// from that edge, and the yard line is 2.4 in front of zf. For HalfD 12: zf = 9, zb = 11.9,
    /// zYard = 6.6.
    /// </summary>
    private static void HomeEntrance(TileBuildContext ctx)
    {
        float hd = ctx.HalfD, hw = ctx.HalfW;
        float zf = hd - 3f, zb = hd - 0.1f, zYard = zf - 2.4f;
        ctx.Grid.Mark(Rect.MinMaxRect(-6.0f - TbSlab, zYard - 0.2f, 6f + TbSlab, hd), Cell.Blocked);
        // A strip 1.3 to each side of center is marked Reserved after the wider Blocked rectangle
        // it sits inside.
        ctx.Grid.Mark(Rect.MinMaxRect(-1.3f, zYard - 0.5f, 1.3f, hd), Cell.Reserved);
        HouseShell(ctx, zf, zb);
        Hallway(ctx, zf, zb);
        Porch(ctx, zf, zYard);
        PorchLights(ctx, zf);
        Yard(ctx, zf, zYard, hw, hd);
    }

    /// <summary>
    /// Builds the house exterior: the front wall with two windows and a door opening, the side
    /// walls, a pitched roof with gutters and downspouts, the gable, the chimney and a rooftop
    /// mast.
    /// </summary>
    private static void HouseShell(TileBuildContext ctx, float zf, float zb)
    {
        MeshBuilder siding = ctx.Mesh("ent_siding");
        void Wall(float x0, float x1, float y0, float y1, float z0, float z1)
        {
            // Turns min/max extents into the center and size that SidingBox and Collider take, so
            // every wall segment is also solid.
            Vector3 c = new((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2), s = new(x1 - x0, y1 - y0, z1 - z0);
            SidingBox(siding, c, s);
            ctx.Collider(c, s);
        }
        MeshBuilder trim = ctx.Mesh("home_trim"), roof = ctx.Mesh("ent_roof");
        foreach (float side in new[] { -1f, 1f })
        {
            float windowA = side * 6f, windowB = side * Eave, windowC = side * NookWallZ, windowD = side * 1.7f;
            // The front wall on each side is split into solid pieces around a window opening
            // between Eave and NookWallZ. Min/Max keeps the extents ordered when side is -1
            // mirrors them.
            Wall(Mathf.Min(windowA, windowB), Mathf.Max(windowA, windowB), 0, Eave, zf, zf + 0.2f);
            Wall(Mathf.Min(windowC, windowD), Mathf.Max(windowC, windowD), 0, Eave, zf, zf + 0.2f);
            Wall(Mathf.Min(windowB, windowC), Mathf.Max(windowB, windowC), 0f, SwitchScale, zf, zf + 0.2f);
            Wall(Mathf.Min(windowB, windowC), Mathf.Max(windowB, windowC), 3.3f, Eave, zf, zf + 0.2f);
            float winX0 = Mathf.Min(windowB, windowC), winX1 = Mathf.Max(windowB, windowC);
            MeshBuilder glass = ctx.Mesh("feat_glass");
            // Glass is drawn twice, facing back and facing forward, 0.004 apart, so it shows from
            // both outside and inside.
            VQuad(glass, new Vector3(winX0, 0, zf + 0.1f), new Vector3(winX1, 0, zf + 0.1f), SwitchScale, 3.3f, Vector3.back);
            VQuad(glass, new Vector3(winX1, 0, zf + 0.104f), new Vector3(winX0, 0, zf + 0.104f), SwitchScale, 3.3f, Vector3.forward);
            Frame(trim, winX0, winX1, SwitchScale, 3.3f, zf, 0.09f, true);
            trim.SolidBox(new Vector3((winX0 + winX1) / 2, 1.26f, zf - 0.05f), new Vector3(winX1 - winX0 + TbSlab, 0.08f, 0.16f));
            trim.SolidBox(new Vector3((winX0 + winX1) / 2, 2.3f, zf + 0.07f), new Vector3(winX1 - winX0, 0.06f, 0.05f));
            // Two vertical bars sit at thirds of the window width and span 1.3 to 3.3. Together
            // with the rails at 1.8, 2.3 and NookWallZ they divide the pane.
            foreach (float t in new[] { 1 / 3f, 2 / 3f })
            {
                trim.SolidBox(new Vector3(winX0 + (winX1 - winX0) * t, 2.3f, zf + 0.09f), new Vector3(0.035f, 2f, 0.03f));
            }
            trim.SolidBox(new Vector3((winX0 + winX1) / 2, 1.8f, zf + 0.09f), new Vector3(winX1 - winX0, 0.03f, 0.03f));
            trim.SolidBox(new Vector3((winX0 + winX1) / 2, NookWallZ, zf + 0.09f), new Vector3(winX1 - winX0, 0.03f, 0.03f));
            Wall(side > 0 ? 5.8f : -6f, side > 0 ? 6f : -5.8f, 0, Eave, zf, zb);
            trim.SolidBox(new Vector3(side * 5.94f, TbDepth, zf - 0.01f), new Vector3(0.16f, Eave, 0.06f));
            // A shutter hangs just outside each window edge, from 1.25 to 3.35. It carries two
            // raised panels centered at 27% and 73% of its height, each 38% of that height tall.
            foreach (float cx in new[] { winX0 - 0.09f - TbSlab, winX1 + 0.09f + TbSlab })
            {
                MeshBuilder shut = ctx.Mesh("ent_shutter");
                float y0 = 1.25f, y1 = 3.35f, depth = 0.5f;
                shut.SolidBox(new Vector3(cx, (y0 + y1) / 2, zf - PanelLift), new Vector3(depth, y1 - y0, 0.04f), 0f, 1f, true, true);
                foreach (float by in new[] { y0 + (y1 - y0) * 0.27f, y0 + (y1 - y0) * 0.73f })
                {
                    shut.SolidBox(new Vector3(cx, by, zf - 0.045f), new Vector3(depth - CurbT, (y1 - y0) * 0.38f, 0.012f), 0f, 1f, true, true);
                }
            }
        }
        Wall(-FrontDoorHW, FrontDoorHW, FrontDoorTop, Eave, zf, zf + 0.2f);
        Frame(trim, -0.756f, 0.756f, 0, 3.206f, zf, 0.11f, false);
        // The door prefab is optional. When present it is parented to the tile root and centered
        // in the 0.2-thick wall.
        if (TileFactory.HouseDoorPrefab != null)
        {
            GameObject door = UnityEngine.Object.Instantiate(TileFactory.HouseDoorPrefab, ctx.Root.transform, false);
            door.name = "HouseFrontDoor";
            door.transform.localPosition = new Vector3(0, 0, zf + 0.1f);
        }
        // The roof overhangs the front wall and both side walls by flatY, so its eave line sits at
        // x = ±eaveW, outside the walls at ±6.
        float flatY = DivingRimH, slabBot = zf - flatY, eaveW = 6f + flatY;
        float hs = 4.2f;
        // Solves for the eave height hs so that the roof line at the wall face x = ±6 stands at
        // 4.43 plus the slab's vertical thickness 0.12 / cos(pitch). The pitch itself depends on
        // hs, so three fixed-point passes are used. Each pass changes the pitch only slightly.
        for (int _ = 0; _ < 3; _++)
        {
            float half = 0.12f / Mathf.Cos(Mathf.Atan2(Ridge - hs, eaveW));
            hs = (4.43f + half - Ridge * flatY / eaveW) / (1 - flatY / eaveW);
        }
        MeshBuilder shingle = ctx.Mesh("ent_shingle");
        foreach (float side in new[] { -1f, 1f })
        {
            Vector3 eaveP = new(side * eaveW, hs, 0), ridgeP = new(0, Ridge, 0);
            // The slope normal is flipped upward when needed, because the cross product points
            // down for one of the two mirrored sides.
            Vector3 n = Vector3.Cross(new Vector3(0, 0, side), (ridgeP - eaveP).normalized).normalized;
            if (n.y < 0)
            {
                n = -n;
            }
            Slab(roof, eaveP, ridgeP, slabBot, zb, n, 0.12f);
            Vector3 d = (ridgeP - eaveP).normalized;
            float len = Vector3.Distance(eaveP, ridgeP);
            // Shingle courses step TbSlab up the slope and overlap the next course by 0.05,
            // clamped at the ridge. Every second course is lifted 0.0015 so the overlaps don't
            // z-fight.
            for (float c = 0; c < len - 0.05f; c += TbSlab)
            {
                float c1 = Mathf.Min(len, c + TbSlab + 0.05f);
                ShingleCourse(shingle, eaveP + d * c, eaveP + d * c1, n, slabBot - PanelLift, zb, 0.022f, VoidLift + (c / TbSlab % 2 < 1 ? 0 : 0.0015f));
            }
            trim.Tube(new Vector3(eaveP.x, eaveP.y, slabBot - 0.03f) + n * 0.03f, new Vector3(0, Ridge, slabBot - 0.03f) + n * 0.03f, 0.07f, 6);
            trim.SolidBox(new Vector3(side * eaveW, hs - 0.08f, (slabBot + zb) / 2), new Vector3(0.1f, 0.18f, zb - slabBot));
            ctx.Mesh(MetalKey).Tube(new Vector3(side * eaveW + side * 0.08f, hs - 0.05f, slabBot), new Vector3(side * eaveW + side * 0.08f, hs - 0.05f, zb), 0.07f, 10);
            float dx = side * 6.06f, dz = zf + 0.12f;
            // The downspout drops from the gutter end at the front corner. Its last two points
            // kick it forward toward the yard near the ground.
            List<Vector3> spout = new() { new Vector3(side * eaveW + side * 0.08f, hs - 0.06f, dz), new Vector3(side * eaveW + side * 0.08f, hs - TbSlab, dz), new Vector3(dx, hs - 0.55f, dz), new Vector3(dx, WallBand, dz), new Vector3(dx, 0.1f, dz - CurbH), new Vector3(dx, 0.08f, dz - OutpostWall) };
            ctx.Mesh(MetalKey).SweepTube(spout, 0.045f, 8);
            trim.Quad(new Vector3(side * 6, hs - ThermoW, slabBot), new Vector3(side * eaveW, hs - ThermoW, slabBot), new Vector3(side * eaveW, hs - ThermoW, zb), new Vector3(side * 6, hs - ThermoW, zb), Vector3.down, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
        }
        shingle.Tube(new Vector3(0, Ridge + 0.03f, slabBot - 0.03f), new Vector3(0, Ridge + 0.03f, zb), 0.075f, 8);
        // The last two vertices repeat, so this quad collapses into the gable triangle from the
        // two eaves up to 6.35 at the center. It sits 0.001 in front of the wall.
        siding.Quad(new Vector3(-6, Eave, zf - 0.001f), new Vector3(0, 6.35f, zf - 0.001f), new Vector3(6, Eave, zf - 0.001f), new Vector3(6, Eave, zf - 0.001f), Vector3.back, new Vector2(-6, Eave), new Vector2(0, 6.35f), new Vector2(6, Eave), new Vector2(6, Eave));
        MeshBuilder chimney = ctx.Mesh("home_chimney");
        float chimZ = zf + 1.7f;
        chimney.SolidBox(new Vector3(-2.6f, 5.8f, chimZ), new Vector3(0.9f, 2.8f, SkylightWell));
        foreach (float cx in new[] { -2.85f, -2.6f, -2.35f })
        {
            chimney.Cylinder(new Vector3(cx, 7.2f, chimZ), 0.08f, 0.22f);
        }
        MeshBuilder rain = ctx.Mesh(FeatureFactory.MetalKey);
        Vector3 lr = new(1.6f, 5.8f, zf + 2.1f);
        rain.Tube(lr, lr + Vector3.up * 1.4f, 0.03f, 6);
        rain.Tube(lr + new Vector3(-0.9f, 1.25f, 0), lr + new Vector3(0.9f, 1.25f, 0), PanelLift, 6);
        // Six rods cross the mast's crossbar 1.25 above its base, starting at -0.75 and spaced
        // TbSlab apart along x.
        for (int i = 0; i < 6; i++)
        {
            float sx = -0.75f + i * TbSlab;
            rain.Tube(lr + new Vector3(sx, 1.25f, -0.25f), lr + new Vector3(sx, 1.25f, WallBand), 0.012f, 4);
        }
    }

    /// <summary>
    /// Builds the interior behind the front wall, between zGap and zb: wall faces, window reveals,
    /// casings, baseboards, floor, ceiling, rug and one light. It finishes with the foyer
    /// furniture.
    /// </summary>
    private static void Hallway(TileBuildContext ctx, float zf, float zb)
    {
        MeshBuilder wall = ctx.Mesh("home_wall"), floor = ctx.Mesh("home_carpet"), ceil = ctx.Mesh("home_ceiling"), trim = ctx.Mesh("home_trim");
        // zGap sits 0.018 behind the front wall's inner face, and xw sits 0.018 inside the side
        // walls at ±5.8. This keeps the interior quads off the exterior boxes.
        float zGap = zf + 0.2f + 0.018f;
        float xw = 5.782f;
        foreach (float side in new[] { -1f, 1f })
        {
            VQuad(wall, new Vector3(side * xw, 0, zGap), new Vector3(side * xw, 0, zb), 0, 4, new Vector3(-side, 0, 0));
            trim.SolidBox(new Vector3(side * (xw - 0.01f), 0.07f, (zGap + zb) / 2), new Vector3(PanelLift, CurbT, zb - zGap));
            float jamb = 0.755f;
            // The inside front-wall quads leave the same window hole (SwitchScale to 3.3) and door
            // gap (±0.755) as the exterior pieces.
            VQuad(wall, new Vector3(side * jamb, 0, zGap), new Vector3(side * NookWallZ, 0, zGap), 0, 4, Vector3.forward);
            VQuad(wall, new Vector3(side * Eave, 0, zGap), new Vector3(side * xw, 0, zGap), 0, 4, Vector3.forward);
            VQuad(wall, new Vector3(side * NookWallZ, 0, zGap), new Vector3(side * Eave, 0, zGap), 0, SwitchScale, Vector3.forward);
            VQuad(wall, new Vector3(side * NookWallZ, 0, zGap), new Vector3(side * Eave, 0, zGap), 3.3f, 4, Vector3.forward);
            float slotXmin = Mathf.Min(side * NookWallZ, side * Eave), slotXmax = Mathf.Max(side * NookWallZ, side * Eave);
            // The reveal quads close the wall thickness around the window hole, from just outside
            // zf back to zGap, with a down-facing head at 3.288.
            VQuad(wall, new Vector3(slotXmin + 0.012f, 0, zf - 0.01f), new Vector3(slotXmin + 0.012f, 0, zGap), SwitchScale, 3.3f, Vector3.right);
            VQuad(wall, new Vector3(slotXmax - 0.012f, 0, zf - 0.01f), new Vector3(slotXmax - 0.012f, 0, zGap), SwitchScale, 3.3f, Vector3.left);
            wall.Quad(new Vector3(slotXmin, 3.288f, zf - 0.01f), new Vector3(slotXmax, 3.288f, zf - 0.01f), new Vector3(slotXmax, 3.288f, zGap), new Vector3(slotXmin, 3.288f, zGap), Vector3.down, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            trim.SolidBox(new Vector3((slotXmin + slotXmax) / 2, 1.288f, zGap - PanelLift), new Vector3(slotXmax - slotXmin + 0.16f, 0.04f, 0.26f));
            foreach (float px in new[] { slotXmin - 0.04f, slotXmax + 0.04f })
            {
                trim.SolidBox(new Vector3(px, 2.34f, zGap + 0.012f), new Vector3(0.08f, 2.08f, PanelLift));
            }
            trim.SolidBox(new Vector3((slotXmin + slotXmax) / 2, 3.34f, zGap + 0.012f), new Vector3(slotXmax - slotXmin + 0.16f, 0.08f, PanelLift));
            trim.SolidBox(new Vector3(side * (jamb + xw) / 2, 0.07f, zGap + 0.012f), new Vector3(xw - jamb, CurbT, PanelLift));
        }
        VQuad(wall, new Vector3(-0.755f, 0, zGap), new Vector3(0.755f, 0, zGap), 3.2f, 4, Vector3.forward);
        float zJogF = 1.7f, zJogB = zb - 0.018f;
        foreach (float side in new[] { -1f, 1f })
        {
            VQuad(wall, new Vector3(side * zJogF, 0, zJogB), new Vector3(side * xw, 0, zJogB), 0, 4, -Vector3.forward);
            trim.SolidBox(new Vector3(side * (zJogF + xw) / 2, 0.07f, zJogB - 0.012f), new Vector3(xw - zJogF, CurbT, PanelLift));
        }
        // The back wall leaves an opening 1.7 to each side of center below FrontDoorTop.
        VQuad(wall, new Vector3(-zJogF, 0, zJogB), new Vector3(zJogF, 0, zJogB), FrontDoorTop, 4, -Vector3.forward);
        floor.FlatRect(-xw, zGap, xw, zb, 0.012f, true, 2f);
        ceil.FlatRect(-xw, zGap, xw, zb, 3.996f, false, 1.2f);
        // A 0.1-thick collider sits just above the 3.996 ceiling quad, spanning the whole hall.
        ctx.Collider(new Vector3(0, 4.05f, (zGap + zb) / 2), new Vector3(2 * xw, 0.1f, zb - zGap));
        ctx.Mesh(VarRugKey).FlatRect(-0.7f, zGap + 0.5f, SkylightWell, zb - GreatRoomFurred, 0.024f, true, 1.4f);
        float zMid = (zGap + zb) / 2;
        foreach (float x in new[] { 0f })
        {
            ctx.Mesh("home_can").Disc(x, zMid, 3.988f, 0.16f, 16, true);
            trim.Ring(x, zMid, 3.992f, 0.16f, 0.22f, 16, true);
            // The anchor name suffix is computed from x. With the single x = 0 it is a fixed
            // value.
            ctx.Child("LightAnchor_S_foyer" + Mathf.RoundToInt((x + FireRoomOpeningW) * FireRoomOpeningW), new Vector3(x, 3.97f, zMid));
        }
        FoyerFurniture(ctx, zGap, zb, xw);
    }

    /// <summary>Clothes pile for the entrance yard.</summary>
    internal static FurniturePiece YardClothesPile(TileBuildContext ctx)
    {
        // Falls back to the procedural DirtyPieces pile when the clothes mesh cannot be loaded.
        MeshBuilder mesh = ModelLibrary.Mesh("clothes_pile.mesh");
        if (mesh == null)
        {
            return DirtyPieces.ClothesPile(ctx);
        }
        FurniturePiece piece = new("clothes_pile");
        float scale = ctx.Range(1.55f, 1.8f);
        // The tint index chosen here picks which "ent_clothes_pile_" material the model uses. The
        // collider is scaled by the same random factor as the model, so it keeps matching its
        // size.
        piece.Model("ent_clothes_pile_" + ctx.RangeInt(0, ModelLibrary.ClothesPileTints.Length), mesh, Matrix4x4.Scale(Vector3.one * scale));
        piece.Collide(new Vector3(0, 0.12f, 0) * scale, new Vector3(0.8f, RiseH, 0.8f) * scale, 0f);
        return piece;
    }
}
