/*
 * Builds the dressed-up office variants of one tile. OfficePhotoRoom checks the spec's tags and
 * runs each matching layout routine. Each routine picks wall faces or floor spots, emits meshes
 * into MeshBuilders looked up by material key, and adds colliders. It then records the space it
 * used through plan.ClaimWall, ctx.Grid.Mark or NoPanelZones, so later placements skip that space.
 * Wall-relative positions come from face.Point(lateral, outward, height), where lateral runs along
 * face.A from the face origin and outward follows face.N.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
/// <summary>
/// Emits one door slab, 1.5 wide, 3.2 tall and 0.05 deep, centred at lateral sc on face f. M maps a
/// material key to its MeshBuilder. The edges a and b sit half the width either side of sc, so sc =
/// 2 gives a = 1.25 and b = 2.75.
/// </summary>
internal static void OfficeDoorLook(TileBuildContext ctx, System.Func<string, MeshBuilder> M, WallFace f, float sc)
{
    float w = 1.5f;
    float h = 3.2f;
    float d = 0.05f;
    float a = sc - w / 2f;
    float b = sc + w / 2f;
    float r = ctx.Range(0f, 1f);
    // A single draw in [0,1) picks one of five styles by cut-offs. Below 0.28 gives 0, below 0.46
    // gives 1, below 0.64 gives 2, below 0.82 gives 3, and anything else falls to the default
    // branch. For example, r = 0.7 yields 3.
    int kind = ((r < 0.28f) ? 0 : ((r < 0.46f) ? 1 : ((r < 0.64f) ? 2 : ((!(r < 0.82f)) ? 4 : 3))));
    MeshBuilder metal = M("furn_metal");
    switch (kind)
    {
        case 0:
            WallPlan.Piece(M(ctx.Biome.TrimKey), f, a, b, 0f, h, 0f, d);
            // The textured quad sits 2 mm in front of the slab face, so it does not share a plane
            // with the slab.
            FaceQuad(M("office_door"), f, a, b, 0f, h, d + 0.002f, unitUv: true);
            TrimBuilder.Frame(M(ctx.Biome.TrimKey), f, sc, w, 0f, h, window: false, 0.006f);
            FakeDoorHandle(ctx, metal, f, b - 0.15f, 1.27f, d);
            // lite is 1 only when the 0.6 chance roll fails.
            bool furred = !ctx.Chance(0.6f);
            OfficeFakeDoor(M("office_fake_glass"), metal, f, sc, w, h, d, lite: furred ? 1 : 0);
            break;
        case 1:
            WallPlan.Piece(M("off_door_steel"), f, a, b, 0f, h, 0f, d);
            DoorInsetFrame(M, f, a, b, h, "off_door_steel_dark", 0.1f, d + 0.03f);
            WallPlan.Piece(M("off_door_steel_dark"), f, sc - 0.42f, sc + 0.42f, 0.28f, 0.8f, d, d + 0.004f);
            // Five raised strips sit 0.098 apart, starting at 0.31. The last one, k = 4, spans
            // 0.702 to 0.742, which keeps every strip inside the dark plate placed at 0.28 to 0.8.
            // The half-widths come from Tread and RiseH.
            for (int k = 0; k < 5; k++)
            {
                WallPlan.Piece(M("off_door_steel"), f, sc - Tread, sc + Tread, 0.31f + k * 0.098f, 0.35f + k * 0.098f, d + 0.004f, d + 0.022f);
            }
            WallPlan.Piece(M("home_trim"), f, sc - RiseH, sc + RiseH, 1.85f, 2.05f, d, d + 0.006f);
            WallPlan.Piece(M("furn_cloth_red"), f, sc - 0.19f, sc + 0.19f, 1.935f, 1.965f, d + 0.006f, d + 0.008f);
            FakeDoorHandle(ctx, metal, f, b - 0.15f, 1.27f, d);
            // Three short tubes line the left edge a: one 0.35 above the floor, one at mid-height
            // (1.6), and one 0.35 below the top (2.85).
            foreach (float hz in new float[3] { 0.35f, h * 0.5f, h - 0.35f })
            {
                metal.Tube(f.Point(a + 0.01f, d, hz - 0.08f), f.Point(a + 0.01f, d, hz + 0.08f), 0.012f, 8, caps: true);
            }
            break;
        case 2:
            // Two leaves leave a 16 mm gap at sc. The dark seam fills the gap at depth d - 0.015,
            // so it sits recessed behind the leaf faces.
            WallPlan.Piece(M("off_door_oak"), f, a, sc - 0.008f, 0f, h, 0f, d);
            WallPlan.Piece(M("off_door_oak"), f, sc + 0.008f, b, 0f, h, 0f, d);
            WallPlan.Piece(M("off_door_steel_dark"), f, sc - 0.008f, sc + 0.008f, 0f, h, 0f, d - 0.015f);
            TrimBuilder.Frame(M(ctx.Biome.TrimKey), f, sc, w, 0f, h, window: false, 0.006f);
            DoorPullBar(metal, f, sc - 0.1f, 0.9f, 1.75f, 0.06f, 0.017f, d);
            DoorPullBar(metal, f, sc + 0.1f, 0.9f, 1.75f, 0.06f, 0.017f, d);
            WallPlan.Piece(M("off_alu"), f, a + 0.04f, sc - 0.04f, 0.03f, 0.28f, d, d + 0.004f);
            WallPlan.Piece(M("off_alu"), f, sc + 0.04f, b - 0.04f, 0.03f, 0.28f, d, d + 0.004f);
            break;
        case 3:
            // The glass stops 0.012 short of the frame depth, so the aluminium stiles and rails
            // stand proud of it. The rails leave 0.34 at the bottom and 0.13 at the top, and the
            // stiles are 0.11 wide on each side.
            WallPlan.Piece(M("office_fake_glass"), f, a + 0.11f, b - 0.11f, 0.34f, h - 0.13f, 0f, d - 0.012f);
            WallPlan.Piece(M("off_alu"), f, a, a + 0.11f, 0f, h, 0f, d);
            WallPlan.Piece(M("off_alu"), f, b - 0.11f, b, 0f, h, 0f, d);
            WallPlan.Piece(M("off_alu"), f, a + 0.11f, b - 0.11f, h - 0.13f, h, 0f, d);
            WallPlan.Piece(M("off_alu"), f, a + 0.11f, b - 0.11f, 0f, 0.34f, 0f, d);
            DoorInsetFrame(M, f, a, b, h, "off_alu", 0.07f, d + 0.02f);
            DoorCrossRail(metal, f, a + 0.1f, b - 0.1f, 1.08f, 0.07f, 0.018f, d);
            break;
        default:
            WallPlan.Piece(M("off_door_white"), f, a, b, 0f, h, 0f, d);
            DoorInsetFrame(M, f, a, b, h, "off_door_steel_dark", 0.07f, d + 0.025f);
            // The narrow vision panel is 0.15 wide, starts 0.26 in from edge a, and runs from 1.25
            // to 2.75 high. The four 0.025 aluminium strips below wrap around its outside.
            float ml = a + 0.26f;
            float mr = ml + 0.15f;
            float mb = 1.25f;
            float mt = 2.75f;
            FaceQuad(M("office_fake_glass"), f, ml, mr, mb, mt, d + 0.003f, unitUv: true);
            WallPlan.Piece(M("off_alu"), f, ml - 0.025f, ml, mb - 0.025f, mt + 0.025f, d, d + 0.012f);
            WallPlan.Piece(M("off_alu"), f, mr, mr + 0.025f, mb - 0.025f, mt + 0.025f, d, d + 0.012f);
            WallPlan.Piece(M("off_alu"), f, ml, mr, mb - 0.025f, mb, d, d + 0.012f);
            WallPlan.Piece(M("off_alu"), f, ml, mr, mt, mt + 0.025f, d, d + 0.012f);
            WallPlan.Piece(M("off_alu"), f, b - 0.26f, b - 0.1f, 1.45f, 1.85f, d, d + 0.004f);
            DoorPullBar(metal, f, b - 0.18f, 0.95f, 1.3f, 0.055f, 0.015f, d);
            WallPlan.Piece(M("off_alu"), f, a + 0.04f, b - 0.04f, 0.03f, 0.28f, d, d + 0.004f);
                    break;
    }
}
        /// <summary>
        /// Each tag is tested on its own, so a spec carrying several tags runs several routines in
        /// this fixed order. Because earlier routines claim walls and grid cells first, reordering
        /// them changes what the later ones can place. All random draws happen inside
        /// ctx.OwnStream, keyed by the constant.
        /// </summary>
        static void OfficePhotoRoom(TileBuildContext ctx, WallPlan plan)
        {
            HashSet<string> tags = ctx.Spec.Tags;
            ctx.OwnStream(1028263, delegate
            {
                if (tags.Contains("ph_vacant")) PhVacant(ctx, plan);
                if (tags.Contains("ph_hall")) PhHall(ctx, plan);
                if (tags.Contains("ph_lobby")) PhLobby(ctx, plan);
                if (tags.Contains("ph_vacated")) PhVacated(ctx, plan);
                if (tags.Contains("ph_stripped")) PhStripped(ctx, plan);
            });
        }
        static void PhVacant(TileBuildContext ctx, WallPlan plan)
        {
            // Only the first block in Spec.Blocks is dressed. With no blocks, the routine goes
            // straight to the column and the wall props.
            if (ctx.Spec.Blocks.Count > 0)
            {
                Vector4 b = ctx.Spec.Blocks[0];
                WallFace south = BlockFace(b, Side.South);
                WallFace north = BlockFace(b, Side.North);
                // The fan coil is centred at the BeamT fraction of the south face's length. The
                // extinguisher goes 1.35 further along and the outlet 1.1 before it. The north
                // outlet sits at the midpoint of the north face.
                PhFanCoil(ctx, south, south.Len * BeamT, 1.5f);
                PhHookExtinguisher(ctx, south, south.Len * BeamT + 1.35f);
                OutletAt(ctx, south, south.Len * BeamT - 1.1f);
                OutletAt(ctx, north, north.Len * 0.5f);
            }
            // The column sits at the fixed spot x = 5.5, z = -4. PhColumn silently skips it if
            // that spot is blocked.
            PhColumn(ctx, 5.5f, -4f);
            PhPanelboard(ctx, plan);
            PhRaceway(ctx, plan);
            PhPatches(ctx, plan, ctx.RangeInt(3, 6));
            PhCeilingHangers(ctx, ctx.RangeInt(5, 9));
        }
        static void PhHall(TileBuildContext ctx, WallPlan plan)
        {
            float H = ctx.H; float hw = ctx.HalfW; float hd = ctx.HalfD;
            // The whole tile is added to NoPanelZones.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(-hw, -hd, hw, hd));
            int lp = 0;
            // Can lights run down the centreline x = 0, every 2.7 from -hd + 1.6 while z < hd -
            // 1.2. With hd = 10 this gives seven cans at -8.4 through 7.8. Every even count gets
            // an anchor, so lp 0, 2, 4 and 6 produce LightAnchor_S200, S202, S204 and S206.
            for (float z = (0f - hd) + 1.6f; z < hd - 1.2f; z += 2.7f)
            {
                ctx.Mesh("home_can").Disc(0f, z, H - 0.012f, 0.13f, 20, faceDown: true);
                ctx.Mesh("home_trim").Ring(0f, z, H - 0.008f, 0.13f, 0.18f, 20, faceDown: true);
                if (lp % 2 == 0)
                {
                    ctx.Child("LightAnchor_S" + (200 + lp), new Vector3(0f, H - 0.05f, z));
                }
                lp++;
            }
            // Small ceiling fixtures sit 0.9 off the centreline, every 9 from -hd + 6 while z < hd
            // - 3.
            for (float z2 = (0f - hd) + 6f; z2 < hd - 3f; z2 += 9f)
            {
                ctx.Mesh("home_trim").Cylinder(new Vector3(0.9f, H - 0.045f, z2), 0.075f, 0.045f, 18, topCap: false, bottomCap: true, 1f);
                ctx.Mesh("off_fire_red").Cylinder(new Vector3(0.94f, H - 0.05f, z2), 0.007f, 0.006f, 6, topCap: false, bottomCap: true, 1f);
            }
            foreach (WallFace face2 in plan.Faces)
            {
                // Only perimeter faces at least 12 long get fake doors. Each such face gets at
                // most two doors, from up to six FindSpan attempts.
                if (!face2.Perimeter || face2.Len < 12f)
                {
                    continue;
                }
                int fd = 0;
                for (int tries = 0; tries < 6 && fd < 2; tries++)
                {
                    float sc;
                    if (FindSpan(ctx, plan, face2, TbDepth, 0f, 3.45f, 0.25f, out sc))
                    {
                        // The door centre lands 1.1 into the found span (0.35 plus half the 1.5
                        // door). The claim then covers 2.2 from the span start, so the next
                        // FindSpan skips this door.
                        OfrFakeDoor(ctx, face2, sc + 0.35f + 0.75f);
                        plan.ClaimWall(face2, sc, sc + 1.5f + 0.7f, 0f, 3.45f);
                        fd++;
                    }
                }
            }
            foreach (OpeningRecord o2 in ctx.Openings)
            {
                // Only the first dead-end perimeter opening whose normal points mostly toward -z
                // gets an exit sign. The break stops after one.
                if (o2.Perimeter && o2.Kind == OpeningKind.Dead && o2.Normal.z < -0.9f)
                {
                    PhWallExit(ctx, o2.Center - o2.Normal * 0f, o2.Normal, o2.Top + 0.3f);
                    break;
                }
            }
        }
        static void PhLobby(TileBuildContext ctx, WallPlan plan)
        {
            float hw = ctx.HalfW;
            float hd = ctx.HalfD;
            float depth = 2.4f;
            // The ceramic strip covers x from -hw to 2.4 and the back 2.7 of z, up to hd. The two
            // aluminium seams below trace its open edges, 0.025 beyond x = depth and before z =
            // back.
            float back = hd - 2.7f;
            ctx.Mesh("off_ceramic").FlatRect(-hw, back, depth, hd, 0.006f, faceUp: true, uvScale: 1.8f);
            MeshBuilder seam = ctx.Mesh("off_alu");
            seam.SolidBox(new Vector3(depth + 0.025f, 0.006f, (back + hd) / 2f), new Vector3(0.05f, 0.012f, hd - back), 0f, 1f, top: true, bottom: false);
            seam.SolidBox(new Vector3((0f - hw + depth) / 2f, 0.006f, back - 0.025f), new Vector3(depth + hw + 0.05f, 0.012f, 0.05f), 0f, 1f, top: true, bottom: false);
            // A face whose normal points to -z lies on the +z wall. The counter spans x from -hw +
            // 0.04 to 1.6 along it. Min and max are needed because the face axis can run either
            // way.
            WallFace south = FaceFacing(plan, Vector3.back);
            if (south != null)
            {
                float u = south.Lateral(new Vector3(0f - hw + 0.04f, 0f, hd));
                float v = south.Lateral(new Vector3(1.6f, 0f, hd));
                float lo = Mathf.Min(u, v);
                float hi = Mathf.Max(u, v);
                if (plan.WallFree(south, lo, hi, 0f, 1.2f, 0.1f, 0f))
                {
                    PhMailCounter(ctx, plan, south, lo, hi);
                    WallFace west = FaceFacing(plan, Vector3.right);
                    if (west != null)
                    {
                        // After the counter is placed, 1.1 of the adjoining -x wall is claimed at
                        // full height, so nothing is placed in the corner beside the counter.
                        float lw = west.Lateral(new Vector3(0f - hw, 0f, hd - 1.1f));
                        float hw1 = west.Lateral(new Vector3(0f - hw, 0f, hd));
                        plan.ClaimWall(west, Mathf.Min(lw, hw1), Mathf.Max(lw, hw1), 0f, ctx.H);
                    }
                }
            }
            WallFace north = FaceFacing(plan, Vector3.forward);
            if (north != null)
            {
                // The door centres at x = -2.6 on the wall whose normal is +z. The free check
                // reaches 0.3 left of the door and 1.3 right of it, which leaves room for the
                // emergency light 0.9 past the edge and the extinguisher 0.55 past it.
                float sc = north.Lateral(new Vector3(-2.6f, 0f, 0f - hd));
                if (plan.WallFree(north, sc - 0.75f - 0.3f, sc + 0.75f + 1.3f, 0f, 4.1f, 0.1f, 0.12f))
                {
                    OfficeDoorLook(ctx, (string k) => ctx.Mesh(k), north, sc);
                    // The collider matches the door slab: 1.5 by 3.2 by 0.05, centred at half
                    // height and half depth.
                    ctx.Collider(north.Point(sc, 0.025f, 1.6f), new Vector3(1.5f, 3.2f, 0.05f), WallPlan.Yaw(north.A));
                    PhWallExit(ctx, north.Point(sc, 0f, 0f), north.N, 3.52f);
                    PhEmergencyLight(ctx, north, sc + 0.75f + 0.9f, 3.55f);
                    Vector3 p = north.Point(sc + 0.75f + 0.55f, 0.2f, 0f);
                    // The floor extinguisher stands 0.2 out from the wall. It is placed only when
                    // its 0.5 square keeps doorways clear, while the door itself still stands.
                    if (TileFactory.DoorwaysClear(ctx.Spec, OccupancyGrid.RectFromCenter(p.x, p.z, 0.5f, 0.5f)))
                    {
                        PhFloorExtinguisher(ctx, p, WallPlan.Yaw(north.A));
                    }
                    plan.ClaimWall(north, sc - 0.75f - 0.3f, sc + 0.75f + 1.3f, 0f, 4.1f);
                }
            }
            WallFace west2 = FaceFacing(plan, Vector3.left);
            if (west2 != null)
            {
                FurniturePiece chairs = OfficeAdditions.WaitingChairs(ctx);
                float sp;
                if (chairs != null && !chairs.IsEmpty && FindSpan(ctx, plan, west2, 2.6f, 0f, 1.4f, 0.4f, out sp))
                {
                    // The chairs centre in the middle of the 2.6 span and stand out from the wall
                    // by 1.35 times their half depth plus 0.05.
                    Vector3 cc = west2.Point(sp + 1.3f, chairs.HalfZ * 1.35f + 0.05f, 0f);
                    if (TileFactory.DoorwaysClear(ctx.Spec, OccupancyGrid.RectFromCenter(cc.x, cc.z, 1.2f, 2.6f)))
                    {
                        // Atan2 of the normal, times 57.29578, gives the yaw in degrees that turns
                        // the chairs along the normal. For N = (-1, 0, 0) this is -90.
                        FurnitureFactory.PlaceFixed(ctx, chairs, new Vector2(cc.x, cc.z), Mathf.Atan2(west2.N.x, west2.N.z) * 57.29578f, 0f, true);
                        plan.ClaimWall(west2, sp, sp + 2.6f, 0f, 1.4f);
                    }
                }
            }
        }
        static void PhVacated(TileBuildContext ctx, WallPlan plan)
        {
            PhTvMount(ctx, plan);
            OfrLeaningBoards(ctx, plan);
            PhBroom(ctx, plan);
            // WallSpot may find no face, in which case the extinguisher is skipped. Otherwise it
            // mounts 0.3 along from the returned position wc.
            WallFace wall = WallSpot(ctx, plan, 0.6f, 0.4f, 2.6f, out var wc);
            if (wall != null)
            {
                PhHookExtinguisher(ctx, wall, wc + 0.3f);
            }
            PhPatches(ctx, plan, ctx.RangeInt(1, 3));
        }
        static void PhStripped(TileBuildContext ctx, WallPlan plan)
        {
            float hw = ctx.HalfW;
            float hd = ctx.HalfD;
            // m is the x of the first interior wall's start point, or 4 when there are none. It
            // splits the room: the kitchen ghost goes on the larger-x side and the patches go on
            // the other.
            float m = ((ctx.Spec.InteriorWalls.Count > 0) ? ctx.Spec.InteriorWalls[0].A.x : 4f);
            WallFace face = FaceFacing(plan, Vector3.forward);
            if (face != null)
            {
                // The kitchen span runs from 1.6 past m to 0.2 short of hw on the wall whose
                // normal is +z. The world x and z of each end are turned into lateral positions.
                float lo = m + 1.6f;
                float hi = hw;
                float u = face.Lateral(new Vector3(lo, 0f, 0f - hd));
                float v = face.Lateral(new Vector3(hi - 0.2f, 0f, 0f - hd));
                float a = Mathf.Min(u, v);
                float b = Mathf.Max(u, v);
                if (plan.WallFree(face, a, b, 0f, 3.2f, 0.05f, 0.12f))
                {
                    PhKitchenGhost(ctx, plan, face, a, b, lo, hi, 0f - hd);
                }
            }
            foreach (WallFace face2 in plan.Faces)
            {
                // Patches go only on perimeter faces whose normal is within about 25 degrees of
                // ±z.
                if (!face2.Perimeter || !(Mathf.Abs(face2.N.z) >= 0.9f))
                {
                    continue;
                }
                // Steps are random, between 2.4 and 3.1, and stop 2.4 before the face end. A patch
                // is kept only if its midpoint x is not past m - 0.5.
                for (float u2 = 1.2f; u2 < face2.Len - 2.4f; u2 += ctx.Range(2.4f, 3.1f))
                {
                    if (!(face2.Point(u2 + 0.6f, 0f, 0f).x > m - 0.5f))
                    {
                        float hx = ctx.Range(1f, 1.35f);
                        float ht = ctx.Range(0.85f, 1.05f);
                        if (plan.WallFree(face2, u2, u2 + hx, 0.1f, ht, 0.1f, 0.12f))
                        {
                            FaceQuad(ctx.Mesh("off_patch_tan"), face2, u2, u2 + hx, 0.14f, ht, 0.003f);
                            if (ctx.Chance(0.6f))
                            {
                                PhBlankPlate(ctx, face2, u2 + hx * ctx.Range(0.3f, 0.7f), ctx.Range(0.35f, 0.55f), steel: ctx.Chance(0.5f));
                            }
                            if (ctx.Chance(0.3f))
                            {
                                FaceQuad(ctx.Mesh("off_patch_light"), face2, u2 + hx - 0.05f, u2 + hx - 0.01f, ht, ht + ctx.Range(0.8f, 1.6f), 0.003f);
                            }
                            // The claim reaches 0.2 above the patch top, which also keeps room for
                            // the light strip drawn upward from ht.
                            plan.ClaimWall(face2, u2, u2 + hx, 0.1f, ht + 0.2f);
                        }
                    }
                }
            }
            PhPlaceAgainstWall(ctx, plan, OfficeExtras.StackedChairs(ctx), 1.2f, m);
            PhPlaceAgainstWall(ctx, plan, OfficeUnfinishedPieces.LeaningDrywall(ctx), 1.6f, m, inBay: true);
            PhCeilingHangers(ctx, ctx.RangeInt(3, 6));
        }
        /// <summary>
        /// b holds the centre x and z, then the width along x and the depth along z. Each face
        /// starts at a corner and runs its full side along A. For b = (0, 0, 4, 2), South starts at
        /// (2, 0, -1) and runs toward -x for a length of 4.
        /// </summary>
        static WallFace BlockFace(Vector4 b, Side side)
        {
            float hx = b.z / 2f;
            float hz = b.w / 2f;
            return side switch
            {
                Side.South => new WallFace
                {
                    O = new Vector3(b.x + hx, 0f, b.y - hz),
                    A = Vector3.left,
                    N = Vector3.back,
                    Len = b.z
                },
                Side.North => new WallFace
                {
                    O = new Vector3(b.x - hx, 0f, b.y + hz),
                    A = Vector3.right,
                    N = Vector3.forward,
                    Len = b.z
                },
                Side.East => new WallFace
                {
                    O = new Vector3(b.x + hx, 0f, b.y + hz),
                    A = Vector3.back,
                    N = Vector3.right,
                    Len = b.w
                },
                _ => new WallFace
                {
                    O = new Vector3(b.x - hx, 0f, b.y - hz),
                    A = Vector3.forward,
                    N = Vector3.left,
                    Len = b.w
                }
            };
        }
        /// <summary>
        /// Returns the longest perimeter face whose normal has a dot product above 0.9 with n, or
        /// null if none matches. On equal lengths the first face wins.
        /// </summary>
        static WallFace FaceFacing(WallPlan plan, Vector3 n)
        {
            WallFace bestF = null;
            foreach (WallFace face in plan.Faces)
            {
                if (face.Perimeter && Vector3.Dot(face.N, n) > 0.9f && (bestF == null || face.Len > bestF.Len))
                {
                    bestF = face;
                }
            }
            return bestF;
        }
        static void PhFanCoil(TileBuildContext ctx, WallFace wall, float sc, float len)
        {
            float yaw = WallPlan.Yaw(wall.A);
            MeshBuilder body = ctx.Mesh("off_beige");
            MeshBuilder dark = ctx.Mesh("furn_metal_black");
            // The body is 0.32 deep and 0.68 tall, centred at 0.4, so it spans 0.06 to 0.74. The
            // grille and slats sit just above 0.74.
            body.SolidBox(wall.Point(sc, 0.16f, 0.4f), new Vector3(len, 0.68f, 0.32f), yaw, 1f, top: true, bottom: false);
            dark.SolidBox(wall.Point(sc, 0.14f, 0.03f), new Vector3(len - 0.04f, 0.06f, 0.28f), yaw, 1f, top: false, bottom: false);
            dark.SolidBox(wall.Point(sc, 0.176f, 0.741f), new Vector3(len - 0.16f, 0.002f, 0.192f), yaw, 1f, top: true, bottom: false);
            // Slats start 0.12 in from each end and repeat every 0.045. A length of 1.5 gives
            // about 29 of them.
            for (float gx = (0f - len) / 2f + 0.12f; gx <= len / 2f - 0.12f; gx += 0.045f)
            {
                body.SolidBox(wall.Point(sc + gx, 0.176f, 0.744f), new Vector3(0.018f, 0.006f, 0.192f), yaw, 1f, top: true, bottom: false);
            }
            float rfx = sc - len / 2f + 0.22f;
            // The front panel sits 0.22 from the left end at 0.323 out, just past the body's 0.32
            // face.
            body.SolidBox(wall.Point(rfx, 0.323f, 0.37f), new Vector3(0.3f, 0.36f, 0.006f), yaw, 1f, top: false, bottom: false);
            foreach (float hy in new float[2] { 0.22f, 0.52f })
            {
                dark.SolidBox(wall.Point(rfx, 0.324f, hy), new Vector3(0.012f, 0.012f, 0.003f), yaw, 1f, top: false, bottom: false);
            }
            ctx.Collider(wall.Point(sc, 0.16f, 0.37f), new Vector3(len, 0.74f, 0.32f), yaw);
            Vector3 c = wall.Point(sc, 0.16f, 0f);
            // Multiplying by the absolute values of A and N projects the unit's length and depth
            // onto world x and z. A face running along x therefore blocks a box of len + 0.2 by
            // 0.52 around the centre.
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(c.x, c.z, Mathf.Abs(wall.A.x) * len + Mathf.Abs(wall.N.x) * 0.32f + 0.2f, Mathf.Abs(wall.A.z) * len + Mathf.Abs(wall.N.z) * 0.32f + 0.2f), Cell.Blocked);
        }
        static void PhHookExtinguisher(TileBuildContext ctx, WallFace wall, float sc)
        {
            float yaw = WallPlan.Yaw(wall.A);
            MeshBuilder red = ctx.Mesh("off_fire_red");
            MeshBuilder metal = ctx.Mesh("furn_metal_black");
            MeshBuilder label = ctx.Mesh("home_trim");
            metal.SolidBox(wall.Point(sc, 0.012f, 1.52f), new Vector3(0.05f, 0.12f, 0.024f), yaw, 1f, top: true, bottom: true);
            metal.SolidBox(wall.Point(sc, 0.05f, 1.48f), new Vector3(0.03f, 0.02f, 0.07f), yaw, 1f, top: true, bottom: true);
            // The lathe profile is 0.57 tall, from 0.9 up to 1.47. Its centre sits 0.085 out, so
            // the 0.074 radius clears the wall.
            Vector3 o = wall.Point(sc, 0.085f, 0.9f);
            red.Lathe(o, new Vector2[7]
            {
                    new Vector2(0.001f, 0f),
                    new Vector2(0.066f, 0f),
                    new Vector2(0.074f, 0.02f),
                    new Vector2(0.074f, 0.48f),
                    new Vector2(0.06f, 0.54f),
                    new Vector2(0.026f, 0.56f),
                    new Vector2(0.001f, 0.57f)
            }, 16, 0f);
            metal.Cylinder(o + Vector3.up * 0.56f, 0.02f, 0.05f, 8, topCap: true, bottomCap: false, 1f);
            metal.SolidBox(o + Vector3.up * 0.63f, new Vector3(0.12f, 0.02f, 0.028f), yaw, 1f, top: true, bottom: true);
            metal.SweepTube(new List<Vector3>
            {
                    o + Vector3.up * 0.6f + wall.A * 0.03f,
                    o + Vector3.up * 0.58f + wall.A * 0.1f,
                    o + Vector3.up * 0.32f + wall.A * 0.1f,
                    o + Vector3.up * 0.26f + wall.A * 0.07f
            }, 0.011f, 6, capStart: false, cap: true);
            label.SolidBox(o + Vector3.up * 0.27f + wall.N * 0.072f, new Vector3(0.09f, 0.12f, 0.004f), yaw, 1f, top: false, bottom: false);
            // The sign plate and its three marks are centred at 2.15, well above the cylinder.
            const float rule = 2.15f;
            red.SolidBox(wall.Point(sc, 0.004f, rule), new Vector3(0.2f, 0.28f, 0.008f), yaw, 1f, top: true, bottom: true);
            label.SolidBox(wall.Point(sc, 0.0085f, rule + 0.06f), new Vector3(0.05f, 0.09f, 0.002f), yaw, 1f, top: false, bottom: false);
            label.SolidBox(wall.Point(sc, 0.0085f, rule - 0.05f), new Vector3(0.02f, 0.07f, 0.002f), yaw, 1f, top: false, bottom: false);
            label.SolidBox(wall.Point(sc, 0.0085f, rule - 0.095f), new Vector3(0.07f, 0.02f, 0.002f), yaw, 1f, top: false, bottom: false);
            // SoundClear is set only around this collider call and reset right after, so other
            // colliders keep the default flag.
            ctx.SoundClear = true;
            ctx.Collider(wall.Point(sc, 0.085f, 1.2f), new Vector3(0.18f, 0.62f, 0.18f), yaw);
            ctx.SoundClear = false;
        }
        static void PhColumn(TileBuildContext ctx, float x, float z)
        {
            Rect rect = OccupancyGrid.RectFromCenter(x, z, 0.6f, 0.6f);
            // The column needs a free 0.6 square that keeps doorways clear. Otherwise nothing is
            // built and the grid is left untouched.
            if (!TileFactory.DoorwaysClear(ctx.Spec, rect) || !ctx.Grid.IsFree(rect))
            {
                return;
            }
            float H = ctx.H;
            MeshBuilder trim = ctx.Mesh("home_trim");
            MeshBuilder dark = ctx.Mesh("furn_metal_black");
            // The shaft starts at PanelLift and is H - 0.04 long. The base plate at the floor and
            // the cap plate at the ceiling cover its ends.
            trim.Cylinder(new Vector3(x, PanelLift, z), 0.075f, H - 0.04f, 16, topCap: false, bottomCap: false, 1f);
            trim.SolidBox(new Vector3(x, 0.01f, z), new Vector3(0.28f, 0.02f, 0.28f), 0f, 1f, top: true, bottom: false);
            trim.SolidBox(new Vector3(x, H - 0.012f, z), new Vector3(0.24f, 0.024f, 0.24f), 0f, 1f, top: false, bottom: true);
            foreach (float cx2 in new float[2] { -0.1f, 0.1f })
            {
                foreach (float cz in new float[2] { -0.1f, 0.1f })
                {
                    dark.Cylinder(new Vector3(x + cx2, PanelLift, z + cz), 0.012f, 0.018f, 6, topCap: true, bottomCap: false, 1f);
                }
            }
            // The small box and the tube rising from it to the ceiling sit on the column's -z
            // side, 0.105 off the shaft axis.
            trim.SolidBox(new Vector3(x, 0.42f, z - 0.075f - 0.03f), new Vector3(0.09f, 0.14f, 0.06f), 0f, 1f, top: true, bottom: true);
            dark.SolidBox(new Vector3(x, 0.44f, z - 0.075f - 0.061f), new Vector3(0.03f, 0.04f, 0.003f), 0f, 1f, top: false, bottom: false);
            dark.SolidBox(new Vector3(x, 0.39f, z - 0.075f - 0.061f), new Vector3(0.03f, 0.04f, 0.003f), 0f, 1f, top: false, bottom: false);
            trim.Tube(new Vector3(x, 0.49f, z - 0.105f), new Vector3(x, H - 0.02f, z - 0.105f), 0.01f, 6, caps: true);
            ctx.Collider(new Vector3(x, H / 2f, z), new Vector3(0.18f, H, 0.18f));
            ctx.Grid.Mark(rect);
        }
        static bool PhPanelboard(TileBuildContext ctx, WallPlan plan)
        {
            float H = ctx.H;
            const float barX = 1.444f;
            // Up to ten faces are tried, each needing length barX + 1. A null face ends the search
            // at once with false, and so do ten failed spans.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                WallFace w = PickFace(ctx, plan, barX + 1f, perimeterOnly: true);
                if (w == null)
                {
                    return false;
                }
                if (FindSpan(ctx, plan, w, barX, 0f, H, 0.3f, out var u))
                {
                    // The cabinet is 0.744 wide and starts 0.2 into the 1.444 span, so cu is its
                    // centre.
                    float cu = u + 0.2f + 0.372f;
                    float yaw = WallPlan.Yaw(w.A);
                    MeshBuilder body = ctx.Mesh("off_cabinet_grey");
                    MeshBuilder dark = ctx.Mesh("furn_metal_black");
                    MeshBuilder label = ctx.Mesh("home_trim");
                    body.SolidBox(w.Point(cu, 0.065f, 1.88f), new Vector3(0.744f, 1.26f, 0.13f), yaw, 1f, top: true, bottom: true);
                    dark.SolidBox(w.Point(cu, 0.131f, 1.88f), new Vector3(0.744f - 0.08f, 0.004f, 0.002f) + Vector3.up * 0f, yaw, 1f, top: false, bottom: false);
                    dark.SolidBox(w.Point(cu - 0.372f + 0.04f, 0.132f, 1.88f), new Vector3(0.004f, 1.18f, 0.002f), yaw, 1f, top: false, bottom: false);
                    dark.SolidBox(w.Point(cu + 0.372f - 0.08f, 0.14199999f, 1.88f + 0.063f), new Vector3(0.03f, 0.09f, 0.02f), yaw, 1f, top: true, bottom: true);
                    label.SolidBox(w.Point(cu, 0.132f, 1.88f + 0.51f), new Vector3(0.16f, 0.06f, 0.002f), yaw, 1f, top: false, bottom: false);
                    const float riserTop = 2.51f;
                    foreach (float rz in new float[3] { -0.16f, 0f, 0.16f })
                    {
                        // Three risers, 0.192 apart, run from 2.51 to the ceiling. Couplings start
                        // 0.9 above 2.51 and repeat every 1.1 while below H - 0.2, so H = 4 gives
                        // one coupling per riser at 3.41.
                        Vector3 p = w.Point(cu + rz * 1.2f, 0.05f, riserTop);
                        Vector3 q = w.Point(cu + rz * 1.2f, 0.05f, H);
                        body.Tube(p, q, 0.019f, 10, caps: false);
                        for (float vz = riserTop + 0.9f; vz < H - 0.2f; vz += 1.1f)
                        {
                            body.Cylinder(w.Point(cu + rz * 1.2f, 0.05f, vz), 0.024f, 0.06f, 10, topCap: true, bottomCap: true, 1f);
                        }
                        body.Cylinder(w.Point(cu + rz * 1.2f, 0.05f, riserTop), 0.028f, 0.03f, 10, topCap: true, bottomCap: false, 1f);
                    }
                    // The side box sits 0.18 in from the span end. Its conduit runs up to the
                    // ceiling and down to a second box at 1.33.
                    float bx = u + barX - 0.18f;
                    body.SolidBox(w.Point(bx, 0.05f, 2.4f), new Vector3(0.16f, 0.16f, 0.1f), yaw, 1f, top: true, bottom: true);
                    body.Tube(w.Point(bx, 0.045f, 2.48f), w.Point(bx, 0.045f, H), 0.014f, 8, caps: false);
                    body.Tube(w.Point(bx, 0.045f, 2.32f), w.Point(bx, 0.045f, 1.4f), 0.014f, 8, caps: false);
                    body.SolidBox(w.Point(bx, 0.05f, 1.33f), new Vector3(0.09f, 0.14f, 0.06f), yaw, 1f, top: true, bottom: true);
                    label.SolidBox(w.Point(bx, 0.082f, 1.33f), new Vector3(0.07f, 0.11f, 0.004f), yaw, 1f, top: false, bottom: false);
                    ctx.Collider(w.Point(cu, 0.065f, 1.88f), new Vector3(0.744f, 1.26f, 0.13f), yaw);
                    // The whole 1.444 span is claimed to full height, including the risers and
                    // side conduit above the cabinet.
                    plan.ClaimWall(w, u, u + barX, 0f, H);
                    return true;
                }
            }
            return false;
        }
    }
}
