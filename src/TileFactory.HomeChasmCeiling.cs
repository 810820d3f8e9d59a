/*
 * Builds the procedural geometry for a chasm tile's upper storey and registers the door connector
 * prefabs. The ceiling builder snaps a cell grid inside the given rectangle and grows one or two
 * random holes in it. It then emits ceiling tiles, paired-cell troffer panels with some light
 * anchors, grid wires and loose tiles around the holes, and a void box above. The doorway builder
 * adds reveal walls plus a DunGen doorway carrying a blocker plug and a hidden casing. The
 * furniture pass lines room bands with seating, shelves and lamps. All randomness comes from the
 * passed `Random`, so the same seed and the same call order reproduce the layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DunGen;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0

{
internal static partial class TileFactory
{
    /// <summary>
    /// Snaps the grid origin up to the next multiple of `cell` and counts the whole cells that fit,
    /// then fills the leftover margins with strips. Example with cell 0.8 over x from -3.1 to 3.1:
    /// ox = ceil(-3.875)·0.8 = -2.4 and nx = floor(5.5/0.8) = 6, so the grid spans -2.4..2.4 and
    /// the strips cover the 0.7 margins. Returns the number of holes grown, which is 1 or 2.
    /// </summary>
    private static int HomeChasmCeiling(TileBuildContext ctx, float x0, float x1, float z0, float z1, float top, Random rng)
    {
        var biome = BiomeLibrary.Find("L0");
        string ck = biome != null && MaterialLibrary.Has(biome.CeilingKey) ? biome.CeilingKey : "home_ceiling";
        string pk = biome != null && MaterialLibrary.Has(biome.PanelKey) ? biome.PanelKey : "home_can";
        // Declared before `Loose` because that local function captures it; it is assigned before
        // `Loose` is first called.
        MeshBuilder mb;
        float cell = biome != null && biome.CeilingTile > 0f ? biome.CeilingTile : 0.8f;
        float lip = 2f * cell;
        float ox = Mathf.Ceil(x0 / cell) * cell;
        float oz = Mathf.Ceil(z0 / cell) * cell;
        int nx = Mathf.FloorToInt((x1 - ox) / cell);
        int nz = Mathf.FloorToInt((z1 - oz) / cell);
        // Marks which grid cells belong to a hole; cells left false get a ceiling tile or a
        // troffer.
        var gone = new bool[nx, nz];
        float R() => (float)rng.NextDouble();
        // Troffer cells sit in every fourth column (c % 4 == 1) on rows whose r % 5 is 1 or 2, so
        // each panel covers two stacked cells. The last row is excluded. For example, c=5 gives
        // troffer cells at r=6 and r=7.
        bool Troffer(int c, int rr) => c % 4 == 1 && ((rr % 5 == 1) || (rr % 5 == 2)) && rr < nz - 1;
        // Treats out-of-grid indices as not gone, so grid-edge hole cells still get wires and
        // hinge edges on that side.
        bool Gone(int c, int rr) => c >= 0 && rr >= 0 && c < nx && rr < nz && gone[c, rr];
        // Emits a square 0.01 smaller than half a cell on each side, centred on `cen` and oriented
        // by `rot`. It is drawn as two quads with opposite normals so it shows from above and
        // below, using the lower-left quarter of the texture.
        void Loose(Vector3 cen, Quaternion rot)
        {
            float h = cell / 2 - 0.01f;
            Vector3 a = cen + rot * new Vector3(-h, 0, -h), b = cen + rot * new Vector3(-h, 0, +h), c2 = cen + rot * new Vector3(+h, 0, +h), d2 = cen + rot * new Vector3(+h, 0, -h);
            Vector3 up = rot * Vector3.up;
            foreach (Vector3 nrm in new[] { up, -up })
                mb.Quad(a, b, c2, d2, nrm,
                    new Vector2(0f, 0f), new Vector2(0f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, 0f));
        }
        // One hole always, with a 45% chance of a second.
        int holes = 1 + (R() < 0.45f ? 1 : 0);
        for (int h = 0; h < holes; h++)
        {
            // Seeds each hole at least two cells in from the low edges; `Max(1, …)` keeps `Next`
            // valid on small grids, which pins the seed at index 2.
            int hx = 2 + rng.Next(Mathf.Max(1, nx - 4)), hz = 2 + rng.Next(Mathf.Max(1, nz - 4));
            var cells = new List<(int x, int z)> { (hx, hz) };
            // Target size is 5 to 14 cells. The 200-attempt cap below lets a hole end smaller when
            // growth keeps hitting rejected cells.
            int want = 5 + rng.Next(10);
            for (int g = 0; cells.Count < want && g < 200; g++)
            {
                var (bx, bz) = cells[rng.Next(cells.Count)];
                // ddx is -1, 0 or +1 with equal odds, and a z step happens only when ddx is 0.
                // Each step is therefore to an orthogonal neighbour, moving along x two times in
                // three.
                int ddx = rng.Next(3) - 1;
                int ddz = ddx == 0 ? (rng.Next(2) == 0 ? -1 : 1) : 0;
                int nx2 = bx + ddx, nz2 = bz + ddz;
                // Grown cells stay off the outer ring of the grid.
                if (nx2 < 1 || nz2 < 1 || nx2 >= nx - 1 || nz2 >= nz - 1) continue;
                // Grown cells never land on troffers or duplicate a cell already in the hole.
                if (cells.Contains((nx2, nz2)) || Troffer(nx2, nz2)) continue;
                cells.Add((nx2, nz2));
            }
            // The seed cell is never checked against `Troffer`, so it is filtered here instead.
            foreach (var (c, r) in cells) if (!Troffer(c, r)) gone[c, r] = true;
        }
        mb = UM(ck);
        var panels = UM(pk);
        var wires = UM("furn_metal");
        var voids = UM("feat_void");
        {
            // Four margin strips: the low-z and high-z strips span the full width, and the low-x
            // and high-x strips cover only the grid's z range, so the corners are drawn once.
            mb.FlatRect(x0, z0, x1, oz, top, false, lip);
            mb.FlatRect(x0, oz + nz * cell, x1, z1, top, false, lip);
            mb.FlatRect(x0, oz, ox, oz + nz * cell, top, false, lip);
            mb.FlatRect(ox + nx * cell, oz, x1, oz + nz * cell, top, false, lip);
        }
        int troffers = 0, lit = 0;
        int dangling = 0, askew = 0;
        for (int c = 0; c < nx; c++)
            for (int r = 0; r < nz; r++)
            {
                // Minimum corner of cell (c, r) in world units.
                float x = ox + c * cell, z = oz + r * cell;
                if (gone[c, r])
                {
                    // Each hole cell draws thin bars on its west and south edges with 85% odds
                    // each.
                    const float planTh = 0.15f;
                    if (R() > planTh)
                        wires.SolidBox(new Vector3(x, top - 0.015f, z + cell / 2), new Vector3(0.024f, 0.03f, cell), 0f, 1f, false, true);
                    if (R() > planTh)
                        wires.SolidBox(new Vector3(x + cell / 2, top - 0.015f, z), new Vector3(cell, 0.03f, 0.024f), 0f, 1f, false, true);
                    // East and north bars are drawn only when that neighbour is intact. A
                    // neighbouring hole cell handles the shared edge through its own west or south
                    // bar.
                    if (!Gone(c + 1, r))
                        wires.SolidBox(new Vector3(x + cell, top - 0.015f, z + cell / 2), new Vector3(0.024f, 0.03f, cell), 0f, 1f, false, true);
                    if (!Gone(c, r + 1))
                        wires.SolidBox(new Vector3(x + cell / 2, top - 0.015f, z + cell), new Vector3(cell, 0.03f, 0.024f), 0f, 1f, false, true);
                    // Collects the edges this hole cell shares with intact ceiling, each paired
                    // with the normal pointing from that edge into the hole.
                    var sky = new List<(Vector3 p, Vector3 n)>();
                    if (!Gone(c - 1, r)) sky.Add((new Vector3(x, top, z + cell / 2), Vector3.right));
                    if (!Gone(c + 1, r)) sky.Add((new Vector3(x + cell, top, z + cell / 2), Vector3.left));
                    if (!Gone(c, r - 1)) sky.Add((new Vector3(x + cell / 2, top, z), Vector3.forward));
                    if (!Gone(c, r + 1)) sky.Add((new Vector3(x + cell / 2, top, z + cell), Vector3.back));
                    // 22% of cells with at least one intact neighbour get a tile hanging from a
                    // random such edge. Only when that fails is the 12% askew roll drawn, which
                    // changes how many random numbers are consumed.
                    if (sky.Count > 0 && R() < 0.22f)
                    {
                        var (p, n) = sky[rng.Next(sky.Count)];
                        float ang = Mathf.Lerp(18f, 70f, R());
                        // The hinge runs along the chosen edge. The tile swings 18–70° about it,
                        // and its centre is placed half a cell from the hinge along the rotated
                        // inward normal, 0.03 below the ceiling plane.
                        Vector3 hinge = Vector3.Cross(Vector3.up, n);
                        Quaternion rot = Quaternion.AngleAxis(ang, hinge);
                        Loose(p - Vector3.up * 0.03f + rot * (n * (cell / 2)), rot);
                        dangling++;
                    }
                    else if (R() < 0.12f)
                    {
                        // An askew tile lies on top of the grid near the cell centre, offset up to
                        // 0.2 in x and z, with small pitch and roll and up to 25° of yaw.
                        Quaternion rot = Quaternion.Euler(Mathf.Lerp(-8f, 8f, R()), Mathf.Lerp(-25f, 25f, R()), Mathf.Lerp(-8f, 8f, R()));
                        Loose(new Vector3(x + cell / 2 + Mathf.Lerp(-.2f, 0.2f, R()), top + 0.03f, z + cell / 2 + Mathf.Lerp(-.2f, 0.2f, R())), rot);
                        askew++;
                    }
                    // Hole cells skip the ceiling tile below, leaving the opening.
                    continue;
                }
                if (Troffer(c, r))
                {
                    // Only the first cell of each troffer pair draws the panel, which spans two
                    // cells with a 0.03 inset and sits just below the ceiling. The second cell (r
                    // % 5 == 2) draws nothing because the panel already covers it.
                    if (r % 5 == 1)
                    {
                        panels.FlatRectUnit(x + 0.03f, z + 0.03f, x + cell - 0.03f, z + 2 * cell - 0.03f, top - 0.008f, false);
                        // Lights about every third troffer on a diagonal pattern; for example,
                        // c=1, r=1 gives (0+0) % 3 = 0 and is lit, while c=5, r=1 gives 1 and is
                        // not. The anchor sits at the panel's centre, which is z + cell for a
                        // two-cell panel.
                        if ((c / 4 + r / 5) % 3 == 0)
                            ctx.Child("LightAnchor_HCtop" + (lit++) + HomeChasmTopLight, new Vector3(x + cell / 2, top - 0.05f, z + cell));
                        troffers++;
                    }
                }
                else mb.FlatRect(x, z, x + cell, z + cell, top, false, lip);
            }
        // Caps the space above the ceiling with a void plane `ClosetDoorW` higher, then closes the
        // gap with four walls whose normals face inward.
        float planeBase = top + ClosetDoorW;
        voids.FlatRect(x0, z0, x1, z1, planeBase, false, 4f);
        foreach (var (a, b, n) in new[] {
                (a: new Vector3(x0, 0, z0), b: new Vector3(x1, 0, z0), n: Vector3.forward),
                (a: new Vector3(x1, 0, z1), b: new Vector3(x0, 0, z1), n: Vector3.back   ),
                (a: new Vector3(x0, 0, z1), b: new Vector3(x0, 0, z0), n: Vector3.right  ),
                (a: new Vector3(x1, 0, z0), b: new Vector3(x1, 0, z1), n: Vector3.left   )
            })
            voids.Quad(a + Vector3.up * top, a + Vector3.up * planeBase, b + Vector3.up * planeBase, b + Vector3.up * top, n,
                new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        Plugin.Log.LogInfo("[HomeChasm] top ceiling: " + nx + " x " + nz + " tiles, " + troffers + " troffers (" + lit + " lit), " + holes + " hole(s), " + dangling + " tile(s) dangling, " + askew + " askew.");
        return holes;
    }

    /// <summary>
    /// Lines a doorway opening in the face of `side` at floor height `fy` with two paper-covered
    /// jambs, a soffit and a carpet strip, all `Inset` deep. It then creates a DunGen `Doorway`
    /// connector. The plug (wall, skirt and collider) goes in the doorway's blocker list and the
    /// casing in its connector list, so DunGen shows the plug when the doorway stays unused and the
    /// casing when it connects. `count` is incremented so each call's objects and meshes get unique
    /// names.
    /// </summary>
    private static void ChasmUpperDoorway(TileBuildContext ctx, Side side, int storey, float fy, string paper, string carpet, ref int count)
    {
        float R = 3.7f;
        // Horizontal UV is half the arc length, and vertical UV is height above `fy` divided by
        // `R`, so the wallpaper repeats every 3.7 units.
        Vector2 UV(float arc, float yy) => new Vector2(arc / 2f, (yy - fy) / R);
        float hw = DoorW / 2f;
        const float topH = 3.6f;
        Vector3 ox = Outward(side), within = -ox, rgt = Right(side);
        Vector3 fc = FaceCenter(ctx.Spec, side) + Vector3.up * fy;
        Vector3 q = fc + within * Inset;
        var walls = UM(paper);
        // Runs for sgn = -1 and +1 to emit the left and right jambs, each with its normal pointing
        // into the opening.
        for (int sgn = -1; sgn <= 1; sgn += 2)
        {
            Vector3 o = fc + rgt * (sgn * hw), qq = q + rgt * (sgn * hw);
            walls.Quad(o, o + Vector3.up * topH, qq + Vector3.up * topH, qq,
                -rgt * sgn, UV(0, fy), UV(0, fy + topH), UV(Inset, fy + topH), UV(Inset, fy));
        }
        walls.Quad(fc + rgt * (-hw) + Vector3.up * topH, fc + rgt * hw + Vector3.up * topH,
            q + rgt * hw + Vector3.up * topH, q + rgt * (-hw) + Vector3.up * topH, Vector3.down,
            UV(-hw, fy), UV(hw, fy), UV(hw, fy + Inset), UV(-hw, fy + Inset));
        UM(carpet).Quad(fc + rgt * (-hw), fc + rgt * hw, q + rgt * hw, q + rgt * (-hw), Vector3.up,
            new Vector2(-hw, 0) / 2, new Vector2(hw, 0) / 2, new Vector2(hw, Inset) / 2, new Vector2(-hw, Inset) / 2);
        const float doorW = DoorW, doorH = topH;
        const float edge = 0.06f;
        var mesh = new MeshBuilder();
        // The plug wall fills the opening at the inner face `q`, full width and `doorH` tall.
        mesh.WallRect(q, within, -hw, hw, 0f, doorH, 0f, 2f, R, 0f);
        var blocker = new MeshBuilder();
        // The skirt is a 0.135-high, 0.02-deep box set just inside the plug face.
        blocker.SolidBox(q + within * 0.01f + Vector3.up * 0.0675f, Abs(rgt * doorW) + Vector3.up * 0.135f + Abs(within * 0.02f), 0f, 1f, true, false);
        var conn = ctx.Child(HomeChasmUpperDoor + side + "_" + storey, fc);
        conn.transform.localRotation = Quaternion.LookRotation(ox, Vector3.up);
        var dw = conn.AddComponent<Doorway>();
        // The socket is set through reflection; when the field lookup is null, the socket is left
        // as it is.
        DoorwaySocketField?.SetValue(dw, UpperSocket);
        // The "R" format with invariant culture writes `R` so it round-trips exactly whatever the
        // locale.
        ctx.Child(DoorInfoPrefix + paper + "|0|" + R.ToString("R", CultureInfo.InvariantCulture), Vector3.zero, conn, 0);

        var plug = ctx.Child("Blocker_chasm_" + count);
        var plugWall = ctx.Child("Mesh_" + paper, default, plug);
        plugWall.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mesh.ToMesh(ctx.Root.name + "_ChasmPlug" + count));
        plugWall.AddComponent<MeshRenderer>();
        var plugSkirt = ctx.Child("Mesh_home_trim", default, plug);
        plugSkirt.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(blocker.ToMesh(ctx.Root.name + "_ChasmPlugSkirt" + count));
        plugSkirt.AddComponent<MeshRenderer>();
        ctx.Child("BlockerCollider", fc + within * 0.05f + Vector3.up * doorH / 2, plug).AddComponent<BoxCollider>().size = Abs(rgt * doorW) + Vector3.up * doorH + Abs(within * Inset);
        // The `true` argument keeps the world placement computed above while reparenting under the
        // connector; the casing below is reparented the same way.
        plug.transform.SetParent(conn.transform, true);
        dw.BlockerSceneObjects.Add(plug);

        var casingMesh = new MeshBuilder();
        float e = edge, depth = 0.01f;
        Vector3 faceC = q + within * (depth / 2);
        // The two jambs are centred e/2 outside each edge of the opening, and the head runs across
        // both jambs above `doorH`.
        foreach (float sgn in new float[] { -hw - e / 2, hw + e / 2 })
            casingMesh.SolidBox(faceC + rgt * sgn + Vector3.up * (doorH / 2), Abs(rgt * e) + Vector3.up * doorH + Abs(within * depth), 0f, 1f, true, false);
        casingMesh.SolidBox(faceC + Vector3.up * (doorH + e / 2), Abs(rgt * (doorW + 2 * e)) + Vector3.up * e + Abs(within * depth), 0f, 1f, true, true);
        var casing = ctx.Child("ChasmDoorCasing_" + count);
        var casingTrim = ctx.Child("Mesh_home_trim", default, casing);
        casingTrim.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(casingMesh.ToMesh(ctx.Root.name + "_ChasmCasing" + count));
        casingTrim.AddComponent<MeshRenderer>();
        casing.transform.SetParent(conn.transform, true);
        // The casing starts inactive; showing it is left to DunGen's connector handling.
        casing.SetActive(false);
        dw.ConnectorSceneObjects.Add(casing);
        count++;
    }
    /// <summary>
    /// For each band side, the side is skipped 35% of the time; otherwise up to 8 random positions
    /// are tried to place 1 item, or 2 with 40% odds. Odds per piece are armchair 35%, bookshelf
    /// 25%, floor lamp 20% and couch 20%. Returns the total placed across all sides.
    /// </summary>
    private static int HomeChasmFurniture(TileBuildContext ctx, List<Side> bands, Random rng)
    {
        int placed = 0;
        foreach (var side in bands)
        {
            if (rng.NextDouble() < 0.35) continue;
            Vector3 toward = -Outward(side), rgt = Vector3.Cross(Vector3.up, toward);
            bool northSouth = side == Side.North || side == Side.South;
            // `along` is the distance from the centre to that side's wall, and `spare` is the
            // half-length of the wall the pieces spread along.
            float along = northSouth ? ctx.HalfD : ctx.HalfW, spare = northSouth ? ctx.HalfW : ctx.HalfD;
            // Converts the inward direction into a Y rotation so each piece faces the room.
            float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            int want = rng.NextDouble() < 0.4 ? 2 : 1;
            for (int tries = 0; want > 0 && tries < 8; tries++)
            {
                float t = Mathf.Lerp(-spare + HomeChasmLedge + 1f, spare - HomeChasmLedge - 1f, (float)rng.NextDouble());
                // Rejects positions within ClosetDoorW + 1.7 of the wall's midpoint; a rejected
                // try still uses up random numbers and one of the 8 tries.
                if (Mathf.Abs(t) < ClosetDoorW + 1.7f) continue;
                double pick = rng.NextDouble();
                var piece = pick < 0.35 ? HomeSeating.Armchair(ctx)
                          : pick < 0.60 ? HomePieces.Bookshelf(ctx)
                          : pick < 0.80 ? LoungePieces.FloorLamp(ctx, false)
                          : HomeSeating.Couch(ctx);
                if (piece == null || piece.IsEmpty) continue;
                float rear = piece.HalfZ * WorldScale;
                // Backs the piece against the wall: from the wall line it moves inward by `Inset`,
                // then half the piece's scaled depth, then a 0.05 gap.
                Vector3 c = -toward * along + toward * (Inset + rear + 0.05f) + rgt * t;
                FurnitureFactory.PlaceFixed(ctx, piece, new Vector2(c.x, c.z), yaw, 0f, true);
                placed++; want--;
            }
        }
        return placed;
    }
    /// <summary>
    /// Builds each door connector once and stores it in a static field or dictionary. Dictionary
    /// entries are keyed by style, so calling this again overwrites them.
    /// </summary>
    private static void BuildDoorConnectors()
    {
        HomeDoorPrefab = BuildDoorConnector("BR_HomeDoor", "home_wall", "home_trim", "home_door", "home_trim", HomeDoorW, HomeDoorH, false, "home_brass", false, false, false, 1f, 0.09f, null, true, false, false, false, false, false, false);
        HomeDoorPlainPrefab = BuildDoorConnector("BR_HomeDoorPlain", "home_wall", "home_trim", "home_door", "home_trim", HomeDoorW, HomeDoorH, false, "home_brass", false, false, false, 1f, 0.09f, null, false, false, false, false, false, false, false);
        HouseDoorPrefab = BuildDoorConnector("BR_HouseFrontDoor", "ent_siding", "home_trim", "home_door", "home_trim", HomeDoorW, HomeDoorH, false, "home_brass", false, false, false, 1f, 0.09f, null, false, true, false, false, false, false, false);
        PoolDoorPrefab = BuildDoorConnector("BR_PoolEntranceDoor", "pr_tile", "home_trim", "home_door", "home_trim", HomeDoorW, HomeDoorH, false, "home_brass", false, false, false, 1f, 0.09f, null, false, false, false, false, false, false, false);
        HomeDoorLeverPrefab = BuildDoorConnector("BR_HomeDoorLever", "home_wall", "home_trim", "home_door", "home_trim", HomeDoorW, HomeDoorH, true, "furn_metal", false, false, false, 1f, 0.09f, null, true, false, false, false, false, false, false);
        HomeDoorPlainLeverPrefab = BuildDoorConnector("BR_HomeDoorPlainLever", "home_wall", "home_trim", "home_door", "home_trim", HomeDoorW, HomeDoorH, true, "furn_metal", false, false, false, 1f, 0.09f, null, false, false, false, false, false, false, false);
        PoolDoorLeverPrefab = BuildDoorConnector("BR_PoolEntranceDoorLever", "pr_tile", "home_trim", "home_door", "home_trim", HomeDoorW, HomeDoorH, true, "furn_metal", false, false, false, 1f, 0.09f, null, false, false, false, false, false, false, false);
        HomeHoneyPrefab = BuildDoorConnector("BR_HomeDoorPanel", "home_wall", "home_trim", HomeHoneyKey, "home_trim", HomeDoorW, HomeDoorH, true, "furn_metal", false, false, false, 1f, 0.09f, null, true, false, false, false, false, true, false);
        ClosetDoorPrefab = BuildDoorConnector("BR_ClosetDoor", "home_wall", "home_trim", "home_door_louver", "home_trim", ClosetDoorW, ClosetDoorH, false, "home_brass", false, false, false, 1f, 0.09f, null, true, false, true, false, false, false, false);
        // Plain wood doors for the "L0" and "L0D" keys. L0D swaps in the dark door texture and a
        // brass handle, and L0 uses the satin handle.
        foreach (var (key, wall, trim) in new[] { ("L0", "l0_wallpaper", "l0_trim"), ("L0D", "dark_wallpaper", "dark_trim") })
            WoodDoorPrefabs[key] = BuildDoorConnector("BR_WoodDoor_" + key, wall, trim, key == "L0D" ? "feat_door_dark" : "feat_door", "furn_wood", WoodDoorW, WoodDoorH, true,
                key == "L0" ? "door_satin" : "home_brass", false, false, false, 1f, 0.09f, null, false, false, false, false, key == "L0" || key == "L0D", false, false);
        foreach (var (key, wall) in new[] { ("L0", "l0_wallpaper"), ("L0D", "dark_wallpaper") })
            HoneyDoorPrefabs[key] = BuildDoorConnector("BR_WoodDoor_Honey_" + key, wall, HoneyFrameKey, key == "L0D" ? "door_honey_dark" : HoneyDoorKey, HoneyFrameKey, WoodDoorW, WoodDoorH, true,
                HoneyHandleKey, false, false, false, 1f, 0.09f, null, false, false, false, false, true, true, false);
        // The office door is stored under "OFF" in the same dictionary as the wood doors.
        WoodDoorPrefabs["OFF"] = BuildDoorConnector("BR_OfficeDoor", "off_wall", "off_trim", "office_door", "off_trim", OfficeDoorW, OfficeDoorH, true, "furn_metal", true, false, false, 1f, 0.09f, null, false, false, false, false, false, false, false);
        OfficeGlassDoorPrefab = BuildDoorConnector("BR_GlassOfficeDoor", "off_wall", "off_trim", "office_door", "off_trim", OfficeDoorW, OfficeDoorH, true, "furn_metal", true, false, false, 1f, 0.09f, null, false, false, false, true, false, false, false);
        GatePrefab = BuildDoorConnector("BR_Gate", "l0_wallpaper", "furn_metal", "door_greengrey", "door_greengrey", GateW, GateH, true, "furn_metal", false, false, false, 1f, 0.06f, null, false, false, false, false, false, false, true);
        BlastDoorPrefab = BuildDoorConnector("BR_BlastDoor", "sync_cmu", "furn_metal", "sync_blastdoor", "sync_blastdoor", BlastDoorW, BlastDoorH, true, "furn_metal", false, true, true, 0.8f, 0.12f, "async_hazard", false, false, false, false, false, false, false);
    }
}
}
