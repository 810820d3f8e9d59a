/*
 * Builds two office room variants, a tall room with a raised balcony and a half-built room, plus
 * the small wall fixtures scattered over office tiles. Every piece of geometry is appended to a
 * per-material MeshBuilder taken from the TileBuildContext, and solid parts also get box colliders
 * and blocked cells on ctx.Grid. Fixtures reserve wall spans on the WallPlan through ClaimWall,
 * and placements that query the plan then avoid those spans; WallSpot is the shared
 * search-and-claim step that most fixtures go through. Random choices come from ctx (Chance,
 * Range, RangeInt), and some steps run inside ctx.OwnStream calls with fixed numeric arguments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // ----------------------------------------------------------------------------------
        // Tall office: raised balcony along the +X wall, ceiling fans over the open floor
        // ----------------------------------------------------------------------------------
        private static void TallOfficeRoom(TileBuildContext ctx, WallPlan plan)
        {
            float halfW = ctx.HalfW, halfD = ctx.HalfD, H = ctx.H;
            float t = 0.1f;
            float deckY = 4.62f;                    // top surface of the balcony deck
            // The balcony runs in X from x1 to x0, where x0 sits t inside the +X wall and x1 is
            // TbDepth further in. In Z it runs from t inside the -Z wall to a fixed 3.925; with
            // halfD = 6 that gives z0 = -5.9 and len = 9.825.
            float x0 = halfW - t, x1 = x0 - TbDepth, z0 = -halfD + t, z1 = 3.925f;
            float len = z1 - z0;

            // --- Balcony slab, its floor and underside, and the trim along its open edge ----
            MeshBuilder wall = ctx.Mesh(ctx.WallKey), warm = ctx.Mesh(ctx.Biome.TrimKey);
            // Underside height of the slab, used below for the ceiling quad, the post height, the
            // can lights and the claimed wall band.
            float wdY0 = deckY - TbSlab;
            Vector3 deck = new Vector3((x1 + x0) / 2f, deckY - CurbH, (z0 + z1) / 2f);
            wall.SolidBox(deck, new Vector3(TbDepth, TbSlab, len), 0f, 2f, false, true);
            // The collider has the same size and centre as the slab mesh.
            ctx.Collider(deck, new Vector3(TbDepth, TbSlab, len), 0f, null);
            // Uses the tile's own floor key when the biome defines none.
            string loFloorKey = string.IsNullOrEmpty(ctx.Biome.FloorKey) ? ctx.FloorKey : ctx.Biome.FloorKey;
            // Lifted 0.002 above the deck so it does not coincide with the slab top; the UV scale
            // falls back to 2 when the biome gives none.
            ctx.Mesh(loFloorKey).FlatRect(x1, z0, x0, z1, deckY + 0.002f, true,
                ctx.Biome.FloorUvScale > 0f ? ctx.Biome.FloorUvScale : 2f);
            // Ceiling material placed just below the underside so the balcony's soffit matches the
            // room ceiling.
            ctx.Mesh(ctx.CeilingKey).FlatRect(x1, z0, x0, z1, wdY0 - 0.002f, false, 1.2f);
            warm.SolidBox(new Vector3(x1 - 0.03f, wdY0 - 0.04f, (z0 + z1) / 2f),
                new Vector3(0.08f, 0.08f, len), 0f, 1f, true, false);      // fascia underside
            warm.SolidBox(new Vector3(x1 + PanelLift, deckY + PanelLift, (z0 + z1) / 2f),
                new Vector3(0.06f, 0.04f, len), 0f, 1f, true, false);  // inner lip cap
            // The post line sits 0.21 m in from the open edge, under the deck.
            float wellX = x1 + 0.21f;

            // --- Posts under the balcony edge, with their bases ----
            foreach (float gz in new[] { z0 + len * ThermoW, z0 + len * 0.83f })
            {
                // Each post rises from the floor to the slab underside and is centred at half that
                // height.
                wall.SolidBox(new Vector3(wellX, wdY0 / 2f, gz), new Vector3(BeamT, wdY0, BeamT), 0f, 1f, true, false);
                warm.SolidBox(new Vector3(wellX, 0.06f, gz), new Vector3(DivingRimH, 0.12f, DivingRimH), 0f, 1f, true, false);
                ctx.Collider(new Vector3(wellX, wdY0 / 2f, gz), new Vector3(BeamT, wdY0, BeamT), 0f, null);
                // Blocks a 0.42 m square around each post, widened by TbSlab on every side.
                ctx.Grid.Mark(new Rect(wellX - 0.21f - TbSlab, gz - 0.21f - TbSlab, 0.42f + 2 * TbSlab, 0.42f + 2 * TbSlab), Cell.Blocked);
            }
            // Can lights in the balcony underside.
            int nLamp = 0;
            // Lights start 1.4 m past z0, are spaced BeamY0 apart and stop more than 1 m short of
            // z1; nLamp counts them for the log line.
            for (float lz = z0 + 1.4f; lz < z1 - 1f; lz += BeamY0)
            {
                float lx = (x1 + x0) / 2f;
                ctx.Mesh("pr_can").Disc(lx, lz, wdY0 - 0.012f, 0.12f, 16, true);
                ctx.Mesh("home_trim").Ring(lx, lz, wdY0 - 0.008f, 0.12f, ThermoW, 16, true);
                // The running index keeps each light anchor's name unique within the tile.
                ctx.Child($"LightAnchor_S_bal{nLamp}_faint", new Vector3(lx, wdY0 - 0.03f, lz), null);
                nLamp++;
            }

            // Keep wall details off the wall behind the balcony.
            foreach (WallFace f in plan.Faces)
            {
                // Only perimeter faces whose normal points mostly toward -X pass, which is the +X
                // wall the balcony backs onto. The claim covers the full face length from just
                // under the slab up to the ceiling.
                if (!f.Perimeter || f.N.x >= -0.9f) continue;
                plan.ClaimWall(f, 0f, f.Len, wdY0 - 0.2f, H);
            }

            // Seating on the balcony.
            ctx.OwnStream(7999920, () =>
            {
                // 1.21 m in from the open edge, so both seats stand on the deck.
                float cx = x1 + 1.21f;
                FurniturePiece chair = OfficePieces.Chair(ctx);
                // Either piece factory may return null or an empty piece, and that seat is then
                // skipped; both are placed at deck height, turned about -90° plus a random offset.
                if (chair != null && !chair.IsEmpty)
                    FurnitureFactory.PlaceFixed(ctx, chair, new Vector2(cx, z0 + len * SyncColumn),
                                                -90f + ctx.Range(14f, 24f), deckY, true);
                FurniturePiece seat = OfficeAdditions.WaitingChair(ctx);
                if (seat != null && !seat.IsEmpty)
                    FurnitureFactory.PlaceFixed(ctx, seat, new Vector2(cx + 0.1f, z0 + len * 0.68f),
                                                -90f - ctx.Range(12f, 22f), deckY, true);
            });

            // --- The balcony's open edge as a wall face, with an office door in it ----
            WallFace ccw = new WallFace {
                O = new Vector3(x0, deckY, z0), N = Vector3.left, A = Vector3.forward, Len = len,
                Perimeter = true
            };
            // The door sits at 52% of the face length, about 5.11 m for len = 9.825. The face
            // starts at x0 at deck height, faces -X and runs toward +Z.
            float along = len * 0.52f;
            float yaw = WallPlan.Yaw(ccw.A);
            // Because the face origin is at deckY, the 1.6 height is measured from the deck top.
            Vector3 doorAt = ccw.Point(along, 0.025f, 1.6f);
            Vector3 sill = new Vector3(1.5f, 3.2f, 0.05f);
            OfficeDoorLook(ctx, k => ctx.Mesh(k), ccw, along);
            // A thin 1.5 × 3.2 × 0.05 box at the door point, turned to the face's yaw.
            ctx.Collider(doorAt, sill, yaw, null);

            // --- Two ceiling fans over the open floor ----
            float fanX = (-2.925f + x1) / 2f;
            // Fans hang at 30% and 72% of the balcony length, midway in X between -2.925 and the
            // balcony edge, mounted at the ceiling with rotors about 0.75 m lower.
            foreach (float fz in new[] { z0 + len * 0.3f, z0 + len * 0.72f })
                LongBladeFan(ctx, fanX, fz, H, H - 0.75f);

            // The filter rejects candidates whose normal points mostly toward -X, which is the
            // direction the balcony's wall faces.
            ctx.OwnStream(7999969, () => HangingExit(ctx, o => o.Normal.x > -0.5f));

            // --- Fallen ceiling tiles, kept out of the balcony area ----
            Rect noPanels = Rect.MinMaxRect(x1 - 0.8f, z0 - 1f, halfW + 1f, z1 + 1f);
            // The exclusion zone covers the balcony from 0.8 m outside its edge to beyond the +X
            // wall and both Z ends. It is added only for the fallen-tile calls and removed again
            // afterwards.
            ctx.NoPanelZones.Add(noPanels);
            // Counts the fallen-tile children renamed below, for the log line.
            int fell = 0;
            ctx.OwnStream(7999991, () =>
            {
                // Two passes. After each one, any child still named FallenTilesName is renamed, so
                // the second scan only finds and counts children created by the second pass.
                for (int pass = 0; pass < 2; pass++)
                {
                    FallenCeilingTiles(ctx, plan, true);
                    foreach (Transform child in ctx.Root.transform)
                    {
                        if (child.name == FallenTilesName)
                        {
                            child.name = AlwaysFallenTilesName;
                            fell++;
                        }
                    }
                }
            });
            // Removing the zone lets later features on this tile use the balcony area again.
            ctx.NoPanelZones.Remove(noPanels);
            Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: tall offices balcony at {deckY:0.0} m, {nLamp} can(s) under it, {fell} patch(es) of fallen tiles.");
        }

        /// <summary>
        /// Ceiling fan: a mount block at <paramref name="ceilY"/>, a drop rod down to a motor
        /// housing just above <paramref name="lowY"/>, and a six-blade rotor that spins.
        /// </summary>
        private static void LongBladeFan(TileBuildContext ctx, float x, float z, float ceilY, float lowY)
        {
            MeshBuilder m = ctx.Mesh(MetalKey);
            Vector3 hub = new Vector3(x, ceilY, z);
            // The rotor sits 0.12 m above lowY, and the motor parts are stacked relative to that
            // height.
            float rotorY = lowY + 0.12f;
            m.Cylinder(hub + Vector3.down * 0.070f, 0.10f, 0.07f, 14, false, true, 1f);                 // ceiling block
            // The rod runs from just under the ceiling block down to the coupler at rotorY + 0.16.
            m.Tube(hub + Vector3.down * 0.060f, new Vector3(x, rotorY + 0.16f, z), 0.018f, 8, true);   // drop rod
            m.Cylinder(new Vector3(x, rotorY + 0.2f, z), 0.035f, 0.06f, 10, true, true, 1f);          // rod coupler
            m.Cylinder(new Vector3(x, rotorY + 0.06f, z), 0.15f, 0.14f, 18, true, true, 1f);          // motor housing
            m.Cylinder(new Vector3(x, rotorY - 0.05f, z), 0.06f, 0.05f, 12, true, true, 1f);          // lower cap

            // Blades are built in the rotor's local space around its origin, so rotating this
            // object turns them about the rod axis.
            GameObject rotor = ctx.Child(FanRotorName, new Vector3(x, rotorY, z), null);
            MeshBuilder blades = new MeshBuilder();
            // Six blades 60° apart; the Symmetry value set on the spin component below matches
            // this spacing.
            for (int i = 0; i < 6; i++)
            {
                float yaw = i * 60f;
                Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
                Vector3 dir = heading * Vector3.right;
                // The iron is centred 0.2 m from the hub. The 1.1 m blade is centred 0.8 m out, so
                // it reaches from 0.25 m to 1.35 m.
                blades.SolidBox(dir * 0.2f, new Vector3(0.16f, 0.025f, 0.05f), yaw, 1f, true, false);       // blade iron
                blades.SolidBox(dir * 0.8f + Vector3.down * 0.005f,
                    new Vector3(1.1f, 0.02f, 0.1f), yaw, 1f, true, true);                                  // blade
            }
            // A separate mesh object parented to the rotor at zero offset; its mesh name is built
            // from the tile root's name.
            GameObject blade = ctx.Child("Mesh_furn_metal", Vector3.zero, rotor);
            blade.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(blades.ToMesh(ctx.Root.name + "_LongFanRotor"));
            blade.AddComponent<MeshRenderer>();
            rotor.AddComponent<CeilingFanSpin>().Symmetry = 60f;
        }

        // ----------------------------------------------------------------------------------
        // Unfinished office
        // ----------------------------------------------------------------------------------
        /// <summary>
        /// An office left half built: a bare stud wall with taped drywall behind it along the
        /// far wall, an open block of ceiling grid with a few tiles hanging down, and a run of
        /// conduit to a junction box on the side wall.
        /// </summary>
        private static void UnfinishedOffice(TileBuildContext ctx, WallPlan plan)
        {
            float halfW = ctx.HalfW, halfD = ctx.HalfD, H = ctx.H, t = 0.1f;
            MeshBuilder stud = ctx.Mesh(VarStudKey), tape = ctx.Mesh("off_drywall_taped");
            // The stud wall stands t inside the +Z wall and stops 1.4 m short of each side wall.
            float wz = halfD - t, wx0 = -halfW + 1.4f, wx1 = halfW - 1.4f;
            // Taped drywall 0.01 in front of the wall, facing -Z, with UVs repeating every 2.4 m
            // in both directions.
            tape.Quad(new Vector3(wx1, 0, wz - 0.01f), new Vector3(wx1, H, wz - 0.01f), new Vector3(wx0, H, wz - 0.01f), new Vector3(wx0, 0, wz - 0.01f), Vector3.back,
                new Vector2(0, 0), new Vector2(0, H / 2.4f), new Vector2((wx1 - wx0) / 2.4f, H / 2.4f), new Vector2((wx1 - wx0) / 2.4f, 0));
            // Bottom plate, 0.12 high and 0.16 deep, centred 0.08 in front of wz; the next line
            // places the matching top plate under the ceiling.
            stud.SolidBox(new Vector3((wx0 + wx1) / 2f, 0.06f, wz - 0.08f), new Vector3(wx1 - wx0, 0.12f, 0.16f), 0f, 1f, true, false);
            stud.SolidBox(new Vector3((wx0 + wx1) / 2f, H - 0.06f, wz - 0.08f), new Vector3(wx1 - wx0, 0.12f, 0.16f), 0f, 1f, false, true);
            // Studs at roughly 1.45 m spacing between the two plates.
            int studN = Mathf.Max(2, Mathf.RoundToInt((wx1 - wx0) / 1.45f));
            // The loop runs studN + 1 times, with the end studs inset 0.06 so they are flush with
            // the plate ends. With halfW = 6 the run is 9.2 m, studN = round(6.34) = 6, giving 7
            // studs about 1.51 m apart.
            for (int i = 0; i <= studN; i++)
            {
                float sx = Mathf.Lerp(wx0 + 0.06f, wx1 - 0.06f, i / (float)studN);
                // Each stud spans the height between the two 0.12 m plates.
                stud.SolidBox(new Vector3(sx, H / 2f, wz - 0.08f), new Vector3(0.12f, H - 2 * 0.12f, 0.16f), 0f, 1f, false, false);
            }
            // One collider covers the whole stud wall instead of one per stud.
            ctx.Collider(new Vector3((wx0 + wx1) / 2f, H / 2f, wz - 0.08f), new Vector3(wx1 - wx0, H, 0.16f), 0f, null);
            // Blocks the strip from just in front of the studs (plus TbSlab) to the wall, extended
            // 0.2 m past each end.
            ctx.Grid.Mark(Rect.MinMaxRect(wx0 - 0.2f, wz - 0.16f - TbSlab, wx1 + 0.2f, halfD), Cell.Blocked);

            // Keep other wall details off the perimeter wall behind the studs.
            foreach (WallFace f in plan.Faces)
            {
                // Keeps only perimeter faces whose normal points mostly toward -Z. The ends are
                // projected with Lateral, ordered with Min/Max so either face direction works,
                // padded by TbSlab and clamped to the face length.
                if (!f.Perimeter || f.N.z >= -0.9f) continue;
                float l0 = f.Lateral(new Vector3(wx0, 0, wz)), l1 = f.Lateral(new Vector3(wx1, 0, wz));
                plan.ClaimWall(f, Mathf.Max(0f, Mathf.Min(l0, l1) - TbSlab), Mathf.Min(f.Len, Mathf.Max(l0, l1) + TbSlab), 0f, H);
            }

            // Open ceiling block with a few tiles hanging from it.
            float tile = ctx.Biome.CeilingTile > 0f ? ctx.Biome.CeilingTile : 0.81f;
            // Width and depth of the open block, in ceiling cells.
            int cw = ctx.RangeInt(4, 7), cd = ctx.RangeInt(3, 5);
            // The largest start index that keeps the block inside margins of 1.2 m in X and 1.6 m
            // in Z. For halfW = 6 and tile = 0.81, floor(4.8 / 0.81) = 5, so cw = 6 gives i0Max =
            // -1.
            int i0Max = Mathf.FloorToInt((halfW - 1.2f) / tile) - cw, j0Max = Mathf.FloorToInt((halfD - 1.6f) / tile) - cd;
            // The Max keeps the upper bound above the lower one when the block is wider than the
            // allowed span.
            int i0 = ctx.RangeInt(-Mathf.FloorToInt((halfW - 1.2f) / tile), Mathf.Max(-Mathf.FloorToInt((halfW - 1.2f) / tile) + 1, i0Max));
            int j0 = ctx.RangeInt(-Mathf.FloorToInt((halfD - 1.6f) / tile), Mathf.Max(-Mathf.FloorToInt((halfD - 1.6f) / tile) + 1, j0Max));
            // One row of the block is drawn by CeilingBlock with the full plenum texture.
            int ductRow = j0 + ctx.RangeInt(0, cd);
            CeilingBlock(ctx, tile, i0, j0, cw, cd, ductRow, "off_ceiling", out int open, out int hanging);
            // The zone covers the open block plus 0.5 m on every side and stays in place for the
            // rest of the tile build.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(i0 * tile - 0.5f, j0 * tile - 0.5f, (i0 + cw) * tile + 0.5f, (j0 + cd) * tile + 0.5f));

            // The conduit runs up the +X wall at a random Z that keeps it at least 2 m from the -Z
            // end and 3 m from the +Z end.
            float hx = halfW - t;
            float lz = ctx.Range(-halfD + 2f, halfD - 3f);
            MeshBuilder blu = ctx.Mesh("off_cabinet_grey");
            // Two parallel tubes CurbT apart, running from CurbH up to the ceiling, 0.04 off the
            // wall.
            foreach (float lo in new[] { 0f, CurbT }) blu.Tube(new Vector3(hx - 0.04f, CurbH, lz + lo), new Vector3(hx - 0.04f, H, lz + lo), 0.024f, 8, true);   // conduit
            blu.SolidBox(new Vector3(hx - 0.06f, 2.9f, lz + 0.07f), new Vector3(0.1f, 0.38f, 0.38f), 0f, 1f, true, true);
            foreach (WallFace f in plan.Faces)
            {
                // Claims Tread on each side of the junction box on the +X wall, across the full
                // height.
                if (!f.Perimeter || f.N.x >= -0.9f) continue;
                float at = f.Lateral(new Vector3(hx, 0, lz + 0.07f));
                plan.ClaimWall(f, Mathf.Max(0f, at - Tread), Mathf.Min(f.Len, at + Tread), 0f, H);
            }
            Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: unfinished office, stud wall {wx1 - wx0:0.0} m, {open} open ceiling cell(s), {hanging} hanging tile(s).");
        }


        /// <summary>Opens ceiling grid cells over [i0, i0+cw) × [j0, j0+cd): most cells show
        /// the plenum, up to three tiles hang down from one edge, and the T-bar grid is laid
        /// over the whole block.</summary>
        internal static void CeilingBlock(TileBuildContext ctx, float tile, int i0, int j0, int cw, int cd, int ductRow, string tileKey, out int open, out int hanging)
        {
            float H = ctx.H;
            MeshBuilder plenum = ctx.Mesh("off_plenum"), metal = ctx.Mesh(MetalKey), tiles = ctx.Mesh(tileKey);
            open = 0; hanging = 0;
            // Cells are indexed in tile units. A cell skipped with probability WallBand stays
            // closed, gets no plenum quad and is not counted in open.
            for (int i = i0; i < i0 + cw; i++) for (int j = j0; j < j0 + cd; j++)
            {
                if (ctx.Chance(WallBand)) continue;
                float x0 = i * tile, z0 = j * tile;
                // A 0.015 inset on every side keeps the plenum quad inside the grid bars.
                float xa = x0 + 0.015f, xb = x0 + tile - 0.015f, za = z0 + 0.015f, zb = z0 + tile - 0.015f;
                float y = H - 0.006f;
                // Rows other than ductRow map only the upper part of the texture (v from 0.62 to
                // 1).
                float v0 = j == ductRow ? 0f : 0.62f;   // the duct row shows the full plenum texture
                float v1 = j == ductRow ? 1f : 1f;
                plenum.Quad(new Vector3(xa, y, za), new Vector3(xa, y, zb), new Vector3(xb, y, zb), new Vector3(xb, y, za), Vector3.down,
                    new Vector2(0, v0), new Vector2(0, v1), new Vector2(1, v1), new Vector2(1, v0));
                open++;
                // At most three tiles hang per block; until that cap is reached, each open cell
                // has a 22% chance.
                if (hanging < 3 && ctx.Chance(0.22f))
                {
                    // The tile is hinged at one edge from corner (xa, za) and swung down by 22° to
                    // 48°.
                    float ang = ctx.Range(22f, 48f) * Mathf.Deg2Rad;
                    bool alongX = ctx.Chance(0.5f);
                    Vector3 a, along, nrm;
                    if (alongX) { a = new Vector3(xa, y - 0.004f, za); along = new Vector3(xb - xa, 0f, 0f); nrm = new Vector3(0f, 0f, 1f); }
                    else { a = new Vector3(xa, y - 0.004f, za); along = new Vector3(0f, 0f, zb - za); nrm = new Vector3(1f, 0f, 0f); }
                    // d is the cell's other side, so the swung edge keeps the tile's size.
                    float d = alongX ? zb - za : xb - xa;
                    // The free edge offset is d·(cos·nrm + sin·down); for 30° and d = 0.78 that is
                    // 0.675 m sideways and 0.39 m down.
                    Vector3 rr = (nrm * Mathf.Cos(ang) + Vector3.down * Mathf.Sin(ang)) * d;
                    Vector3 fn = Vector3.Cross(along, rr).normalized;
                    Vector3 v00 = a, v10 = a + along, v11 = a + along + rr, v01 = a + rr;
                    // up takes whichever sign of the normal points downward and dn the other; the
                    // two quads below use opposite winding so the tile shows from both sides, each
                    // mapping a quarter of the texture.
                    Vector3 up = fn.y < 0 ? fn : -fn, dn = fn.y < 0 ? -fn : fn;
                    tiles.Quad(v00, v10, v11, v01, up, Vector2.zero, new Vector2(0.5f, 0), new Vector2(0.5f, 0.5f), new Vector2(0, 0.5f));
                    tiles.Quad(v00, v01, v11, v10, dn, Vector2.zero, new Vector2(0, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0));
                    hanging++;
                }
            }
            // Bars run along every cell boundary, cw + 1 lines in one direction and cd + 1 in the
            // other, covering the whole block including closed cells.
            for (int i = i0; i <= i0 + cw; i++)   // T-bar rungs
                metal.SolidBox(new Vector3(i * tile, H - 0.012f, (j0 + cd / 2f) * tile), new Vector3(0.025f, PanelLift, cd * tile), 0f, 1f, false, true);
            for (int j = j0; j <= j0 + cd; j++)
                metal.SolidBox(new Vector3((i0 + cw / 2f) * tile, H - 0.012f, j * tile), new Vector3(cw * tile, PanelLift, 0.025f), 0f, 1f, false, true);
        }

        // ----------------------------------------------------------------------------------
        // Wall details for office tiles: a shuffled set of small fixtures, a few of them
        // per tile (at most one in halls), plus occasional extras.
        // ----------------------------------------------------------------------------------
        private static void OfficeWallDetails(TileBuildContext ctx, WallPlan plan, bool hall)
        {
            // Each candidate returns whether it actually placed something.
            var set = new List<Func<TileBuildContext, WallPlan, bool>> {
                Thermostat, PullStation, EvacuationPlan, CoatHooks, WallPhone };
            // Shuffling changes which fixtures get the first tries on each tile.
            Shuffle(ctx, set);
            // Halls get none or one fixture; other rooms get a count drawn by RangeInt(1, 3).
            int n = hall ? (ctx.Chance(0.5f) ? 1 : 0) : ctx.RangeInt(1, 3);
            // Candidates are tried in shuffled order until n succeed; failures do not count, so
            // fewer than n may appear.
            for (int p = 0, done = 0; p < set.Count && done < n; p++) if (set[p](ctx, plan)) done++;
            // The extras below are rolled independently of the count above, and several skip
            // halls.
            if (ctx.Chance(WallBand)) FireExtinguisher(ctx, plan);
            if (!hall && ctx.Chance(TbSlab)) FloorRegister(ctx, plan);
            if (!hall && ctx.Chance(0.05f)) ChairInFloor(ctx);
            if (ctx.Chance(hall ? OutpostWall : 0.2f)) CrashRail(ctx, plan);
            if (!hall && ctx.Chance(0.16f)) DeepWindow(ctx, plan);
            if (ctx.Chance(TbSlab)) LowGrilles(ctx, plan);
        }

        /// <summary>Wall rail along the longest free run (at least 3 m) of a perimeter wall
        /// 4 m or longer, at about 1.1–1.3 m height.</summary>
        private static bool CrashRail(TileBuildContext ctx, WallPlan plan)
        {
            // best, a and b hold the longest free run found over all faces.
            WallFace best = null; float a = 0, b = 0;
            const float clear = 1.05f, rail = 0.27f;
            foreach (WallFace f in plan.Faces)
            {
                if (!f.Perimeter || f.Len < 4f) continue;
                float run = -1;
                // Scans in 0.1 m steps between TbSlab margins. The 0.001 tolerance lets float
                // drift still reach the end step.
                for (float s = TbSlab; s <= f.Len - TbSlab + 0.001f; s += 0.1f)
                {
                    // The end step is forced to not-free, which closes any run that is still open
                    // at the end of the face.
                    bool ok = s < f.Len - TbSlab && plan.WallFree(f, s, s + 0.1f, clear, clear + rail, OutpostWall, 0.12f);
                    if (ok && run < 0) run = s;
                    // Each closed run is compared against the best so far across every face.
                    if (!ok && run >= 0) { if (s - run > b - a) { best = f; a = run; b = s; } run = -1; }
                }
            }
            // Nothing is built unless the best run reaches 3 m.
            if (best == null || b - a < 3f) return false;
            float yaw = WallPlan.Yaw(best.A);
            MeshBuilder m = ctx.Mesh("off_desk_white");
            WallPlan.Piece(m, best, a, b, 1.1f, 1.27f, 0.012f, 0.045f);       // rail body
            WallPlan.Piece(m, best, a, b, 1.25f, 1.27f, 0.012f, 0.033f);      // top cap
            WallPlan.Piece(m, best, a, b, 1.1f, 1.12f, 0.012f, 0.033f);       // bottom band
            // Metal brackets every 1.6 m, starting TbSlab into the run and stopping 0.2 m before
            // its end.
            for (float s = a + TbSlab; s < b - 0.2f; s += 1.6f)
                ctx.Mesh(MetalKey).SolidBox(best.Point(s, 0.006f, 1.185f),
                    new Vector3(0.05f, 0.13f, 0.012f), yaw, 1f, true, true);
            // Claims only the rail's height band, so other fixtures can still use the wall above
            // and below it.
            plan.ClaimWall(best, a, b, clear, clear + rail);
            return true;
        }

        /// <summary>Deep window bay: a 2.3 m wide box built out from a wall, with a glazed
        /// opening between 1 m and 3.1 m height, a frame, a transom bar and a sill cap.</summary>
        private static bool DeepWindow(TileBuildContext ctx, WallPlan plan)
        {
            const float dW = 2.3f;
            // Rectangle in front of the bay span, checked against and then marked on the grid.
            UnityEngine.Rect fit(WallFace f, float s) => WallPlan.FaceRect(f, s, s + dW, 0f, 0.92f);
            // Up to eight tries; each one may pick a different face.
            for (int tries = 0; tries < 8; tries++)
            {
                WallFace f = PickFace(ctx, plan, dW + 1, true); if (f == null) return false;
                if (!FindSpan(ctx, plan, f, dW, 0f, ctx.H, 0.4f, out float s0)) continue;
                UnityEngine.Rect at = fit(f, s0); if (!ctx.Grid.IsFree(at)) continue;
                // The glazed opening is 1.6 m wide, starting OutpostWall into the span, with a
                // header from 3.1 m to the ceiling.
                float a = s0 + OutpostWall, b = a + 1.6f, hz = 3.1f, zH = ctx.H;
                MeshBuilder sb = ctx.Mesh(ctx.WallKey), m = ctx.Mesh("off_desk_white");
                // The four boxes surround the opening and together form the bay's front.
                WallBox(ctx, sb, f, s0, s0 + dW, 0f, 1f, 0f, 0.32f, false);           // sill wall
                WallBox(ctx, sb, f, s0, s0 + dW, hz, zH, 0f, 0.32f, false);          // header
                WallBox(ctx, sb, f, s0, a, 1f, hz, 0f, 0.32f, false);                 // left jamb wall
                WallBox(ctx, sb, f, b, s0 + dW, 1f, hz, 0f, 0.32f, false);           // right jamb wall
                Vector3 ai = f.Point(s0 + dW / 2f, 0.16f, zH / 2f);
                // Abs(A) puts dW on the face's running axis and Abs(N) puts 0.32 on its depth
                // axis, so for a face along X the size is (2.3, H, 0.32).
                ctx.Collider(ai, new Vector3(Mathf.Abs(f.A.x) * dW + Mathf.Abs(f.N.x) * 0.32f, zH,
                    Mathf.Abs(f.A.z) * dW + Mathf.Abs(f.N.z) * 0.32f), 0f, null);
                FaceQuad(ctx.Mesh(HomeWindowKey), f, a, b, 1f, hz, 0.008f, true);    // glass
                FaceOutline(m, f, a, b, 1f, hz, 0.07f, 0.03f);                        // frame
                WallPlan.Piece(m, f, a, b, (1f + hz) / 2f - 0.03f, (1f + hz) / 2f + 0.03f, 0f, 0.04f); // transom bar
                WallPlan.Piece(m, f, a - PanelLift, b + PanelLift, 0.97f, 1f, 0f, OutpostWall); // sill cap
                // Marks the grid and claims the full height with a TbSlab margin on each side.
                ctx.Grid.Mark(at, Cell.Blocked); plan.ClaimWall(f, s0 - TbSlab, s0 + dW + TbSlab, 0f, ctx.H); return true;
            }
            return false;
        }

        /// <summary>One or two low grilles near the floor: a dark reveal behind rows of bars
        /// in a frame.</summary>
        private static bool LowGrilles(TileBuildContext ctx, WallPlan plan)
        {
            // 40% of the time two grilles, otherwise one; the loop stops at the first spot that
            // cannot be found.
            int n = ctx.Chance(0.4f) ? 2 : 1, done = 0;
            for (int i = 0; i < n; i++)
            {
                float len = ctx.Range(0.8f, 1.3f);
                WallFace s = WallSpot(ctx, plan, len, 0.18f, 0.72f, out float at);
                if (s == null) break;
                MeshBuilder gm = ctx.Mesh("off_cabinet_grey");
                FaceQuad(ctx.Mesh(GapKey), s, at + 0.04f, at + len - 0.04f, 0.24f, 0.66f, 0.004f, false); // dark reveal behind the bars
                // About one bar column per 0.28 m, at least two. For len = 1.0 that gives 4
                // columns, each 0.22 m wide minus a 0.025 gap.
                int rungs = Mathf.Max(2, Mathf.RoundToInt(len / 0.28f));
                for (int r = 0; r < rungs; r++)
                {
                    float a1 = at + 0.06f + r * (len - 0.12f) / rungs, b1 = a1 + (len - 0.12f) / rungs - 0.025f;
                    // Slats every 0.035 m from 0.27 up to below 0.64, about eleven per column.
                    for (float yy = 0.27f; yy < 0.64f; yy += 0.035f)
                        WallPlan.Piece(gm, s, a1, b1, yy, yy + 0.014f, 0f, 0.02f);
                }
                FaceOutline(gm, s, at, at + len, 0.2f, 0.7f, 0.04f, 0.024f);
                done++;
            }
            // Reports success when at least one grille was built.
            return done > 0;
        }

        /// <summary>Finds a free wall span <paramref name="w"/> wide between heights
        /// <paramref name="y0"/> and <paramref name="y1"/>, clear of doorways, and claims it.
        /// Returns the face, or null when none was found in eight tries.</summary>
        private static WallFace WallSpot(TileBuildContext ctx, WallPlan plan, float w, float y0, float y1, out float s)
        {
            s = 0f;
            for (int tries = 0; tries < 8; tries++)
            {
                // The face must be at least 0.6 m longer than the fixture.
                WallFace f = PickFace(ctx, plan, w + 0.6f, false);
                if (f == null) return null;
                if (!FindSpan(ctx, plan, f, w, y0, y1, 0.3f, out s)) continue;
                // The two corners span the fixture's length and reach 0.4 m out from the face,
                // giving the floor rectangle checked against the doorways.
                Vector3 p0 = f.Point(s, 0f, 0f), p1 = f.Point(s + w, 0.4f, 0f);
                if (!TileFactory.DoorwaysClear(ctx.Spec, Rect.MinMaxRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z), Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z)))) continue;
                // The span is claimed here, so callers that get a face back do not claim it again.
                plan.ClaimWall(f, s, s + w, y0, y1);
                return f;
            }
            return null;
        }

        /// <summary>Beige thermostat at eye height with a dark display window.</summary>
        private static bool Thermostat(TileBuildContext ctx, WallPlan plan)
        {
            float w = 0.2f;
            WallFace s = WallSpot(ctx, plan, w, 1.35f, 1.65f, out float at);
            if (s == null) return false;
            float yaw = WallPlan.Yaw(s.A);
            // Centred at the middle of the 0.2 m span at 1.5 m; the display sits slightly higher
            // and further out.
            ctx.Mesh("off_beige").SolidBox(s.Point(at + 0.1f, 0.016f, 1.5f), new Vector3(0.13f, 0.11f, 0.032f), yaw, 1f, true, true);
            ctx.Mesh(GapKey).SolidBox(s.Point(at + 0.1f, 0.034f, 1.52f), new Vector3(0.06f, 0.03f, 0.004f), yaw, 1f, true, true);
            return true;
        }

        /// <summary>Red fire-alarm pull station with a two-line label.</summary>
        private static bool PullStation(TileBuildContext ctx, WallPlan plan)
        {
            WallFace s = WallSpot(ctx, plan, 0.2f, 1f, 1.4f, out float at);
            if (s == null) return false;
            float yaw = WallPlan.Yaw(s.A);
            // The body is centred at 1.2 m within the 1–1.4 m band that WallSpot claimed.
            ctx.Mesh("off_fire_red").SolidBox(s.Point(at + 0.1f, 0.03f, 1.2f), new Vector3(0.13f, 0.18f, 0.06f), yaw, 1f, true, true);
            ctx.Mesh("home_trim").SolidBox(s.Point(at + 0.1f, 0.029f + 0.035f, 1.21f), new Vector3(0.09f, 0.025f, 0.012f), yaw, 1f, true, true);   // label
            ctx.Mesh("home_trim").SolidBox(s.Point(at + 0.1f, 0.029f + 0.032f, 1.27f), new Vector3(0.08f, 0.018f, 0.004f), yaw, 1f, true, true);  // label line
            return true;
        }

        /// <summary>Evacuation plan on a mounting plate: a paper sheet with ruled plan lines
        /// and a red marker.</summary>
        private static bool EvacuationPlan(TileBuildContext ctx, WallPlan plan)
        {
            WallFace s = WallSpot(ctx, plan, 0.55f, 1.25f, 1.8f, out float at);
            if (s == null) return false;
            float yaw = WallPlan.Yaw(s.A);
            // Centre of the 0.55 m span.
            float cz = at + 0.275f;
            ctx.Mesh(MetalKey).SolidBox(s.Point(cz, 0.01f, 1.52f), new Vector3(0.5f, 0.38f, PanelLift), yaw, 1f, true, true);     // plate
            ctx.Mesh(PaperKey).SolidBox(s.Point(cz, 0.021f, 1.52f), new Vector3(0.46f, 0.34f, 0.002f), yaw, 1f, true, true);      // sheet
            MeshBuilder ink = ctx.Mesh(GapKey);
            // Each tuple is the offset and size of one ink strip: the first four form the border
            // and the rest are inner plan lines.
            foreach (var (dx, dy, w, h) in new[] { (0f, 0.13f, 0.38f, 0.006f), (0f, -0.13f, 0.38f, 0.006f),
                (-0.19f, 0f, 0.006f, 0.26f), (0.19f, 0f, 0.006f, 0.26f), (0f, PanelLift, 0.38f, 0.004f),
                (-0.08f, 0.075f, 0.004f, 0.11f), (0.06f, -0.06f, 0.004f, 0.13f), (0.12f, 0.075f, 0.004f, 0.11f) })
                ink.SolidBox(s.Point(cz + dx, 0.023f, 1.52f + dy), new Vector3(w, h, 0.002f), yaw, 1f, true, true);   // plan lines
            // The marker sits just in front of the ink, 0.03 m left of centre.
            ctx.Mesh("off_fire_red").SolidBox(s.Point(cz - 0.03f, 0.024f, 1.5f), new Vector3(PanelLift, PanelLift, 0.002f), yaw, 1f, true, true);   // marker
            return true;
        }

        /// <summary>Coat-hook rail: a board with four metal hooks.</summary>
        private static bool CoatHooks(TileBuildContext ctx, WallPlan plan)
        {
            WallFace s = WallSpot(ctx, plan, 0.95f, 1.5f, 1.85f, out float at);
            if (s == null) return false;
            float yaw = WallPlan.Yaw(s.A);
            // The board is centred on the 0.95 m span at 1.68 m.
            ctx.Mesh("off_desktop").SolidBox(s.Point(at + 0.475f, 0.012f, 1.68f), new Vector3(0.9f, 0.09f, 0.024f), yaw, 1f, true, true);
            MeshBuilder pm = ctx.Mesh(MetalKey);
            // Hooks sit at 0.15, 0.36, 0.57 and 0.78 m along the span.
            for (int p = 0; p < 4; p++)
            {
                Vector3 peg = s.Point(at + 0.15f + p * 0.21f, 0.024f, 1.68f);
                // Each hook's arm goes out along the face normal and down by PanelLift; the second
                // tube turns back up into a knob.
                pm.Tube(peg, peg + s.N * 0.07f + Vector3.down * PanelLift, 0.008f, 6, true);
                pm.Tube(peg + s.N * 0.07f + Vector3.down * PanelLift, peg + s.N * 0.075f + Vector3.up * 0.03f, 0.008f, 6, true); // knob
            }
            return true;
        }
    }
}
