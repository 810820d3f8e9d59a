/*
 * Builds one split-level tile: a lower floor at -drop and a balcony at y = 0, joined by a straight
 * stair, and creates the shared door connector prefabs. BuildHomeBalconyTile places every surface
 * from hard-coded tile-local coordinates, with the origin at the tile centre and the ceiling at h.
 * Meshes, colliders, wall segments, no-panel zones and AI nodes all go into the one
 * TileBuildContext. ctx.WallV must be set before the railing slabs read it. The last WallSegs
 * entry is dropped right after each railing Slab call. BuildDoorConnectors fills the static door
 * prefab fields and the WoodDoorPrefabs dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        private static void BuildHomeBalconyTile(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef b = ctx.Biome;
            float h = ctx.H, drop = spec.Drop, halfW = ctx.HalfW, halfD = ctx.HalfD, balconyZ = 3f;
            float rearZ = halfD - Inset;
            float leftX = -halfW + Inset;
            // Picks enough steps that no riser exceeds 0.26, with a minimum of 4. For a drop of
            // 3.6 that gives ceil(13.85) = 14 steps of about 0.257 each, a run of 14 × 0.34 =
            // 4.76, and a stair south edge at -2.7 + 4.76 = 2.06.
            int downStairSteps = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f));
            float downStairStep = drop / downStairSteps;
            float stairStepL = 0.34f;
            float downStairDepth = downStairSteps * stairStepL;
            float downStairW = 2.3f;
            float downStairWest = -6.3f;
            float downStairEast = downStairWest + downStairW;
            float downStairNorth = -2.7f;
            // downStairSouth moves with drop, so the landing block and the handrail below start
            // wherever the stair ends.
            float downStairSouth = downStairNorth + downStairDepth;
            float homeStairX = -6.4f;
            float homeLeftPillarX = -2.5f;
            float homeFrontPillarZ = -2.8f;
            float homeStairCutX = -3.6f;
            float homeFrontEndZ = Inset * 2f;

            MeshBuilder floor = ctx.Mesh(ctx.FloorKey);
            MeshBuilder ceiling = ctx.Mesh(ctx.CeilingKey);
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            MeshBuilder trim = ctx.Mesh(b.TrimKey);
            MeshBuilder mats = ctx.Mesh("home_rail_wood");
            // The wall height spans both levels. It is set before the railing Geo.Slab calls,
            // which are passed ctx.WallV.
            ctx.WallV = drop + h;
            floor.FlatRect(-halfW, -halfD, halfW, halfD, -drop, true, 2f);
            SafeTag(ctx.Collider(new Vector3(0f, -drop - 0.25f, 0f), new Vector3(spec.W, 0.5f, spec.D)).gameObject, b.FloorTag);
            ceiling.FlatRect(-halfW, -halfD, halfW, halfD, h, false, NarrowRampHalf);
            ctx.Collider(new Vector3(0f, h - RedTubeChance, 0f), new Vector3(spec.W, 0.12f, spec.D));

            // Emits a horizontal quad at height y from four xz corners. UVs are the xz coordinates
            // halved, so the texture repeats every 2 units.
            void Quad4(MeshBuilder target, float y, Vector3 nrm, float ax, float az, float bx, float bz, float cx, float cz, float dx, float dz) =>
                target.Quad(new Vector3(ax, y, az), new Vector3(bx, y, bz), new Vector3(cx, y, cz), new Vector3(dx, y, dz), nrm,
                    new Vector2(ax / 2f, az / 2f), new Vector2(bx / 2f, bz / 2f), new Vector2(cx / 2f, cz / 2f), new Vector2(dx / 2f, dz / 2f));
            // The same three footprints are emitted twice: as the upward balcony walking surface
            // at y = 0, and as a downward-facing underside at -0.35 seen from the lower room.
            foreach ((MeshBuilder surface, float surfaceY, Vector3 surfaceN) in new[] { (floor, 0f, Vector3.up), (ceiling, -0.35f, Vector3.down) })
            {
                Quad4(surface, surfaceY, surfaceN, 0.6f, balconyZ, 0.6f, halfD, 4f, halfD, 4f, balconyZ);
                Quad4(surface, surfaceY, surfaceN, homeLeftPillarX, homeFrontEndZ, homeLeftPillarX, halfD, 0.6f, halfD, 0.6f, balconyZ);
                Quad4(surface, surfaceY, surfaceN, -halfW, 4.8f, -halfW, halfD, homeLeftPillarX, halfD, homeLeftPillarX, 4.8f);
            }
            BalconySlab(0.6f, 4f, balconyZ, halfD);
            BalconySlab(-halfW, homeLeftPillarX, 4.8f, halfD);
            // The middle footprint is split into five x-strips, each (0.6 - -2.5) / 5 = 0.62 wide.
            // Each strip starts at the z that BalconyEdgeZ returns for its centre x. Despite their
            // names, rz and rz2 hold x bounds.
            for (int rs = 0; rs < 5; rs++)
            {
                float rz = Mathf.Lerp(homeLeftPillarX, 0.6f, rs / 5f), rz2 = Mathf.Lerp(homeLeftPillarX, 0.6f, (rs + 1) / 5f);
                BalconySlab(rz, rz2, BalconyEdgeZ((rz + rz2) / 2f), halfD);
            }

            // One chain of three points, giving two railing segments: along z = balconyZ from x 4
            // to 0.6, then slanting to the pillar line.
            Vector3[][] rails = new Vector3[][]
            {
                new[]{ new Vector3(4f, 0f, balconyZ), new Vector3(0.6f, 0f, balconyZ), new Vector3(homeLeftPillarX, 0f, homeFrontEndZ) }
            };
            Vector3 roomCenter = new Vector3(0f, 0f, 7f);
            ctx.SoundClear = true;
            foreach (Vector3[] chain in rails)
            {
                for (int i2 = 1; i2 < chain.Length; i2++)
                {
                    Vector3 a = chain[i2 - 1], c = chain[i2];
                    Vector3 dir = c - a;
                    float len = dir.magnitude;
                    // This is the horizontal perpendicular, flipped so it points toward
                    // roomCenter. For the first segment, dir = (-1,0,0), so Cross(up, dir) =
                    // (0,0,1). The midpoint (2.3,0,3) gives roomCenter - mid = (-2.3,0,4), a
                    // positive dot product, so +z is kept.
                    Vector3 outward = Vector3.Cross(Vector3.up, dir / len);
                    if (Vector3.Dot(outward, roomCenter - ((a + c) / 2f)) < 0f) outward = -outward;
                    // Fascia along the balcony edge. It is extended 0.08 past both ends and pushed
                    // 0.08 away from the outward side.
                    Geo.Slab(ctx, wall, a - (outward * 0.08f) - ((dir / len) * 0.08f),
                                    c - (outward * 0.08f) + ((dir / len) * 0.08f), 0.16f, -0.55f, 0.02f, 0.02f, false, ctx.WallV, -drop);
                    // Removes the newest WallSegs entry right after the Slab call, which keeps
                    // this fascia out of the wall-segment list. This relies on that call having
                    // appended exactly one entry.
                    ctx.WallSegs.RemoveAt(ctx.WallSegs.Count - 1);
                    Vector3 p = a - ((dir / len) * 0.08f), q = c + ((dir / len) * 0.08f);
                    Vector3 end0 = Vector3.zero, end1 = outward * -0.16f;
                    // Down-facing cap, 0.16 deep, across the bottom of the fascia, with u running
                    // len / 2 along the extended segment.
                    wall.Quad(Up(p + end0), Up(q + end0), Up(q + end1), Up(p + end1),
                        Vector3.down, Vector2.zero, new Vector2(len / 2f, 0f),
                        new Vector2(len / 2f, 0.08f), new Vector2(0f, 0.08f));
                    // Converts the xz direction to a yaw. For dir = (-1,0,0), atan2(0,-1) = 180,
                    // giving -180.
                    float trimYaw = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
                    trim.SolidBox((a + c) / 2f - outward * 0.175f + Vector3.up * (-0.51f), new Vector3(len + Inset, 0.08f, 0.03f), trimYaw, 1f);
                    trim.SolidBox((a + c) / 2f + outward * 0.015f + Vector3.up * (-0.39f), new Vector3(len, 0.08f, 0.03f), trimYaw, 1f);
                    Vector3 topA = a + outward * Inset, topB = c + outward * Inset;
                    Geo.Bar(mats, topA + Vector3.up * 1f, topB + Vector3.up * 1f, Inset, 0.07f);
                    Geo.Bar(mats, topA + Vector3.up * 0.12f, topB + Vector3.up * 0.12f, 0.07f, 0.06f);
                    // About one spindle per 0.18 of length, at interior divisions only. A 3.4
                    // segment gives round(18.9) = 19 divisions, so 18 spindles.
                    int posts = Mathf.Max(1, Mathf.RoundToInt(len / 0.18f));
                    for (int spi = 1; spi < posts; spi++) Geo.Spindle(mats, Vector3.Lerp(topA, topB, spi / (float)posts), 0.15f, 0.965f, 0.022f);
                    // A newel post stands only at each segment's first point.
                    mats.SolidBox(topA + Vector3.up * 0.55f, new Vector3(0.12f, 1.1f, 0.12f), 0f);
                    // The blocking collider is 1.1 tall, spans the full segment length, and uses
                    // the same yaw as the trim.
                    ctx.Collider((topA + topB) / 2f + Vector3.up * 0.55f, new Vector3(len, 1.1f, 0.15f), -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg);
                }
            }
            ctx.SoundClear = false;
            SpecOut(new Vector3(-2.4f, 0f, rearZ), new Vector3(3.2f, 0f, rearZ), Vector3.back);
            // Unit normal of the slanted east edge, flipped so its x is never positive. Both
            // endpoints passed to SpecOut are moved 0.15 along it.
            Vector3 rightOut = Vector3.Cross((new Vector3(3.2f, 0f, rearZ) - new Vector3(4f, 0f, balconyZ)).normalized, Vector3.up);
            if (rightOut.x > 0f) rightOut = -rightOut;
            SpecOut(new Vector3(4f, 0f, balconyZ) + rightOut * 0.15f, new Vector3(3.2f, 0f, rearZ) + rightOut * 0.15f, rightOut);
            SpecOut(new Vector3(-2.4f, 0f, homeFrontEndZ), new Vector3(-2.4f, 0f, rearZ), Vector3.right);
            // Most Strip runs span -drop to h through both levels. The runs on the stair cut and
            // the pillar line use other height ranges.
            Strip(new Vector3(4f, 0f, balconyZ + 0.15f), new Vector3(halfW, 0f, balconyZ + 0.15f), 0.30f, -drop, h, h);
            Strip(new Vector3(4f, 0f, balconyZ), new Vector3(3.2f, 0f, rearZ), 0.30f, -drop, h, h);
            Strip(new Vector3(homeStairX, 0f, homeFrontPillarZ), new Vector3(homeStairX, 0f, 4.8f), 0.2f, -drop, h, h);
            Strip(new Vector3(homeStairX, 0f, 4.8f), new Vector3(homeLeftPillarX, 0f, 4.8f), 0.2f, -drop, h, h);
            Strip(new Vector3(homeLeftPillarX, 0f, -0.4f), new Vector3(homeStairCutX, 0f, homeFrontPillarZ), 0.2f, -drop, h, h);
            Strip(new Vector3(homeStairX, 0f, homeFrontPillarZ), new Vector3(homeStairCutX, 0f, homeFrontPillarZ),
                0.2f, -drop + 3.6f, h, h);
            // The pillar line is split by height. Below -0.02 it runs the whole length. Above
            // that, z 3.15–4.65 is covered only from 3.6 up, and the trim pier below frames that
            // span.
            Strip(new Vector3(homeLeftPillarX, 0f, -0.4f), new Vector3(homeLeftPillarX, 0f, 4.8f), 0.2f, -drop, -0.02f, -0.02f);
            Strip(new Vector3(homeLeftPillarX, 0f, -0.4f), new Vector3(homeLeftPillarX, 0f, 3.15f), 0.2f, -0.02f, h, h);
            Strip(new Vector3(homeLeftPillarX, 0f, 4.65f), new Vector3(homeLeftPillarX, 0f, 4.8f), 0.2f, 0f, h, h);
            Strip(new Vector3(homeLeftPillarX, 0f, 3.15f), new Vector3(homeLeftPillarX, 0f, 4.65f), 0.2f, 3.6f, h, h);
            Strip(new Vector3(leftX, 0f, homeFrontPillarZ), new Vector3(homeStairX, 0f, homeFrontPillarZ), 0.2f, -drop, h, h);
            Strip(new Vector3(leftX, 0f, 4.8f), new Vector3(homeStairX, 0f, 4.8f), 0.2f, -drop, h, h);
            Strip(new Vector3(homeLeftPillarX, 0f, 4.8f), new Vector3(homeLeftPillarX, 0f, rearZ), 0.2f, -drop, -0.35f, -0.35f);
            Strip(new Vector3(downStairEast + Inset, 0f, homeFrontPillarZ),
                new Vector3(downStairEast + Inset, 0f, downStairSouth), 0.2f, -drop, h, h);
            Strip(new Vector3(downStairEast, 0f, homeFrontPillarZ), new Vector3(homeStairCutX, 0f, homeFrontPillarZ), 0.2f, -drop, h, h);
            Strip(new Vector3(downStairEast + homeFrontEndZ, 0f, downStairSouth - Inset),
                new Vector3(homeLeftPillarX, 0f, downStairSouth - Inset), 0.2f, 0f, h, h);

            // Each step is a solid box from -drop up to its own top, not a floating tread. The
            // centre y is (topY - drop) / 2 and the height is topY + drop. The last step tops out
            // at exactly 0, level with the balcony.
            for (int step = 0; step < downStairSteps; step++)
            {
                float z0 = downStairNorth + (step * stairStepL), z1 = z0 + stairStepL;
                float topY = -drop + ((step + 1) * downStairStep);
                Vector3 stepPos = new Vector3((downStairWest + downStairEast) / 2f, (topY - drop) / 2f, (z0 + z1) / 2f);
                Vector3 stepSize = new Vector3(downStairEast - downStairWest, topY + drop, stairStepL);
                floor.SolidBox(stepPos, stepSize, 0f);
                ctx.Collider(stepPos, stepSize, 0f);
            }
            // x bound of the solid landing block. It fills x -6.3 to -2.6 from the lower floor to
            // y = 0, between the stair's south end and 4.8 - Inset.
            float homeElevatorHalf = -2.6f;
            Vector3 elevatorPos = new Vector3((downStairWest + homeElevatorHalf) / 2f, -drop / 2f, (downStairSouth + 4.8f - Inset) / 2f);
            Vector3 elevatorSize = new Vector3(homeElevatorHalf - downStairWest, drop, 4.8f - Inset - downStairSouth);
            floor.SolidBox(elevatorPos, elevatorSize, 0f);
            SafeTag(ctx.Collider(elevatorPos, elevatorSize).gameObject, b.FloorTag);
            // Follows the stair slope along its west edge, 1 above the lower floor at the north
            // end and 1 above the balcony at the south end.
            FeatureFactory.HandrailBar(mats, new Vector3(downStairWest + 0.08f, -drop + 1f, downStairNorth),
                new Vector3(downStairWest + 0.08f, 1f, downStairSouth), 0.07f);

            StairFixture(ctx, (downStairWest + downStairEast) / 2f, 2f, h);
            int acIdx = 0;
            // acIdx is shared by reference across every perimeter wall call. South, East and West
            // span both levels, each with the LowerDoors on that side.
            foreach (Side s in new[] { Side.South, Side.East, Side.West })
                BuildPerimeterWall(ctx, s, ref acIdx, -drop, drop + h, new List<Slot>(b.LowerDoors.FindAll(d => d.Side == s)));
            // The north wall is built in two bands. The lower band stops at -0.35, the balcony
            // underside, and the upper band runs from 0 to h with the upper Doors.
            BuildPerimeterWall(ctx, Side.North, ref acIdx, -drop, drop - 0.35f, new List<Slot>(b.LowerDoors.FindAll(d => d.Side == Side.North)));
            // The tangent A is Cross(up, N), so the face's length runs along the wall.
            WallFace Face(Vector3 box, Vector3 nrm, float len) => new WallFace { O = box, N = nrm, A = Vector3.Cross(Vector3.up, nrm), Len = len, Perimeter = true };
            BuildPerimeterWall(ctx, Side.North, ref acIdx, 0f, h, new List<Slot>(b.Doors));
            float bhDoorW = 1.76f, bhSill = 0.135f, bhTop = 0.02f;
            Vector3 bhCentre = new Vector3(0f, 0, -4f);
            {
                float fz = -halfD + Inset;
                // Each float array entry is a target coordinate minus the run's start coordinate.
                // They mark x = -4 and z = -5 and z = -8.5 along the runs.
                CarveRun(new Vector3(-halfW + Inset, 0, fz), new Vector3(halfW - Inset, 0, fz), 0, new[] { -4f - (-halfW + Inset) }, ctx);
                CarveRun(new Vector3(halfW - Inset, 0, fz), new Vector3(halfW - Inset, 0, balconyZ), 0, new[] { -5f - fz }, ctx);
                CarveRun(new Vector3(-halfW + Inset, 0, fz), new Vector3(-halfW + Inset, 0, -2.9f), 0, new[] { -8.5f - fz }, ctx);
                CarveRun(new Vector3(-halfW + Inset, 0, -2.8f), new Vector3(homeStairX, 0, -2.8f), Inset, new float[0], ctx);
                CarveRun(new Vector3(4f, 0, balconyZ + 0.15f), new Vector3(halfW - Inset, 0, balconyZ + 0.15f), 0.15f, new float[0], ctx);
                CarveRun(new Vector3(4f, 0, balconyZ), new Vector3(3.2f, 0, rearZ), 0.15f, new float[0], ctx);
                CarveRun(new Vector3(homeLeftPillarX, 0, -0.4f), new Vector3(homeStairCutX, 0, homeFrontPillarZ), Inset, new float[0], ctx);
                CarveRun(new Vector3(homeLeftPillarX, 0, -0.4f), new Vector3(homeLeftPillarX, 0, rearZ), Inset, new float[0], ctx);
                float lx = downStairWest, ex = downStairEast, railZ = -2.91f, railTop = -drop + 3.6f;
                // Jambs sit 0.045 outside each stair edge and run from -drop to railTop + 0.09. A
                // header spans both, 0.18 wider than the stair.
                foreach (float rx in new[] { lx - 0.045f, ex + 0.045f })
                    trim.SolidBox(new Vector3(rx, (railTop + 0.09f - drop) / 2f, railZ), new Vector3(0.09f, railTop + 0.09f + drop, 0.02f), 0f, 1f);
                trim.SolidBox(new Vector3((lx + ex) / 2f, railTop + 0.045f, railZ), new Vector3(ex - lx + 0.18f, 0.09f, 0.02f), 0f, 1f);
                float pierX = homeLeftPillarX + 0.11f;
                // Jamb centres at 3.105 and 4.695 with a header at 3.645 frame the z 3.15–4.65
                // span left open below 3.6 on the pillar line.
                foreach (float wz in new[] { 3.15f - 0.045f, 4.65f + 0.045f })
                    trim.SolidBox(new Vector3(pierX, 3.69f / 2f, wz), new Vector3(0.02f, 3.69f, 0.09f), 0f, 1f);
                trim.SolidBox(new Vector3(pierX, 3.6f + 0.045f, 3.9f), new Vector3(0.02f, 0.09f, 1.68f), 0f, 1f);
                trim.SolidBox(new Vector3(3.5f, -drop + 0.2f, -halfD + Inset + 0.07f), new Vector3(1.7f, 0.24f, 0.12f), 0f, 1f);
                ctx.Mesh("furn_metal_black").SolidBox(new Vector3(3.5f, -drop + 0.27f, -halfD + Inset + 0.132f), new Vector3(1.5f, 0.05f, 0.005f), 0f, 1f);
                // These fixture positions reappear in the NoPanelZones list below, so the two
                // lists must move together.
                foreach ((float sx, float sz) in new[] { (-3.5f, -7f), (3f, -7f), (2.5f, -1.5f) })
                    StairFixture(ctx, sx, sz, h, false, true);
                StairFixture(ctx, 0.5f, 7.5f, h);
                StairFixture(ctx, 0.8f, 7f, -0.35f);
                Geo.CeilingFan(ctx, 1.5f, -4.5f, h, 1f);
                FurnitureFactory.PlaceFixed(ctx, LoungePieces.ModernSectional(ctx), new Vector2(2.5f, -halfD + 2.8f), 0, -drop);
                // s scales the sectional's extents. The sofa spans x 1.825 to 4.4575, which
                // centres the table at x 3.14 and puts the lamp at x 4.9075.
                float s = 1.35f, ccz = -halfD + 2.8f + 0.475f * s;
                float sofaL = 2.5f - 0.5f * s, sofaR = 2.5f + 1.45f * s;
                FurnitureFactory.PlaceFixed(ctx, LoungePieces.LoungeCoffeeTable(ctx), new Vector2((sofaL + sofaR) / 2f, ccz + 0.45f + 0.36f * s), 0, -drop);
                FurnitureFactory.PlaceFixed(ctx, LoungePieces.FloorLamp(ctx), new Vector2(sofaR + 0.45f, -halfD + 2.2f), 0, -drop);
                ctx.Child("LightAnchor_S_lamp", new Vector3(sofaR + 0.45f, -drop + 1.42f + 0.2f, -halfD + 2.2f));
                float ew = halfW - Inset, nz = -halfD + Inset;
                // East face length is balconyZ - 0.15 - (-3) = 5.85, starting at z = -3.
                WallFace ewF = Face(new Vector3(ew, -drop, -3f), Vector3.left, balconyZ - 0.15f - -3f);
                WallFace nzF = Face(new Vector3(-2f, -drop, nz), Vector3.forward, ew + 2f);
                WallFace wbf = Face(new Vector3(leftX, -drop, -3f), Vector3.right, 3.5f);
                WallPlan phan = new WallPlan { H = drop - homeFrontEndZ };
                phan.Faces.AddRange(new[] { ewF, nzF, wbf });
                // Along nzF, which starts at x = -2, the span 4.55–6.45 is x 2.55–4.45. That
                // covers the 1.7-wide trim bar centred at 3.5 up to 0.45 high.
                phan.ClaimWall(nzF, 4.55f, 6.45f, 0f, 0.45f);
                FurniturePiece br = FurnitureFactory.RollCrt(ctx) ? FurnitureFactory.CrtPiece(ctx) : null;
                if (br != null && !br.IsEmpty)
                {
                    // Random yaw of 15 to 32 degrees in either direction.
                    float ty = ctx.Range(15f, 32f) * (ctx.Chance(.5f) ? 1f : -1f);
                    float cs = Mathf.Cos(ty * Mathf.Deg2Rad), sn = Mathf.Abs(Mathf.Sin(ty * Mathf.Deg2Rad));
                    // Half-extents of the rotated footprint: fx is depth from the wall, gx is
                    // half-length along it. With ty = 30, HalfZ = 0.3 and HalfX = 0.4, fx = 0.46
                    // and gx ≈ 0.496.
                    float fx = cs * br.HalfZ + sn * br.HalfX, gx = sn * br.HalfZ + cs * br.HalfX;
                    // Keeps the rotated footprint plus a homeFrontEndZ margin inside the 5.85-long
                    // face.
                    float t0 = ctx.Range(gx + homeFrontEndZ, ewF.Len - gx - homeFrontEndZ);
                    Vector3 pos = ewF.Point(t0, fx + 0.03f);
                    FurnitureFactory.PlaceCrt(ctx, br, new Vector2(pos.x, pos.z), 270f + ty, -drop);
                    // Reserves the CRT's span plus Inset on each side, up to 0.15 above its
                    // height, so ApplyBalconyRoom leaves it clear.
                    phan.ClaimWall(ewF, t0 - gx - Inset, t0 + gx + Inset, 0, br.Height + 0.15f);
                }
                foreach ((float px, float pz) in new[] { (-3.5f, -7f), (3f, -7f), (2.5f, -1.5f), (0.5f, 7.5f), ((downStairWest + downStairEast) / 2f, 2f) })
                    ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(px, pz, 1f, 1f));
                ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(1.5f, -4.5f, 2.6f, 2.6f));
                FeatureFactory.ApplyBalconyRoom(ctx, phan);
            }
            // AI nodes sit on a DoorW-spaced grid on the lower floor. The grid skips the stair and
            // landing area, the strip west of it, and the sofa area near the north wall.
            for (float x = -halfW + 1.2f; x < halfW - 1f; x += DoorW)
                for (float z = -halfD + 2f; z < balconyZ - 0.5f; z += DoorW)
                {
                    if (x > -6.8f && x < -2.1f && z > -3.2f) continue;
                    if (x < -6.8f && z > -3.2f) continue;
                    if (Mathf.Abs(x - 2.5f) < 2.4f && z < -halfD + 6.2f) continue;
                    AiNode(ctx, new Vector3(x, -drop + 0.3f, z));
                }
            // Hand-placed nodes cover the area under the balcony, the balcony itself, the top
            // landing and the stair midpoint at half height.
            AiNode(ctx, new Vector3(1f, -drop + 0.3f, 7f));
            AiNode(ctx, new Vector3(1f, 0.3f, 6f));
            AiNode(ctx, new Vector3(-5f, 0.3f, 8f));
            AiNode(ctx, new Vector3((downStairWest + downStairEast) / 2f, 0.3f, (downStairSouth + 4.8f) / 2f));
            AiNode(ctx, new Vector3((downStairWest + downStairEast) / 2f, -drop / 2f + 0.3f, (downStairNorth + downStairSouth) / 2f));
            int pi = 0;
            // Three spawns are on the lower floor and one is on the balcony. Each is lifted by
            // homeFrontEndZ, and pi keeps the names unique.
            foreach (Vector3 pickupPos in new[] { new Vector3(-1f, -drop, -6f), new Vector3(5f, -drop, -2f), new Vector3(1f, -drop, 8f), new Vector3(1f, 0f, 7f) })
                ctx.Child("ScrapSpawn_" + pi++ + "_General", pickupPos + Vector3.up * homeFrontEndZ, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = NarrowRampHalf;
        }

        /// <summary>
        /// Builds all door connector prefabs. The first three share size 1.5 × 3.2 and differ only
        /// in name and wall key. The closet door is 1.4 × 3.1 with the louvered door key.
        /// </summary>
        private static void BuildDoorConnectors()
        {
            HomeDoorPrefab = BuildDoorConnector("BR_HomeDoor", "home_wall", "home_trim", "home_door", "home_trim", 1.5f, 3.2f, clear: false, "home_brass", office: false);
            HouseDoorPrefab = BuildDoorConnector("BR_HouseFrontDoor", "ent_siding", "home_trim", "home_door", "home_trim", 1.5f, 3.2f, clear: false, "home_brass", office: false);
            PoolDoorPrefab = BuildDoorConnector("BR_PoolEntranceDoor", "pr_tile", "home_trim", "home_door", "home_trim", 1.5f, 3.2f, clear: false, "home_brass", office: false);
            ClosetDoorPrefab = BuildDoorConnector("BR_ClosetDoor", "home_wall", "home_trim", "home_door_louver", "home_trim", 1.4f, 3.1f, clear: false, "home_brass", office: false);
            // The two wood variants differ only in wall and trim keys. Indexer assignment replaces
            // any entry already stored under a suffix.
            foreach ((string suffix, string wallKey, string trimKey) in new[] { ("L0", "l0_wallpaper", "l0_trim"), ("L0D", "dark_wallpaper", "dark_trim") })
            {
                WoodDoorPrefabs[suffix] = BuildDoorConnector("BR_WoodDoor_" + suffix, wallKey, trimKey, "feat_door", "furn_wood", 1.5f, 3.3f, clear: true, "home_brass", office: false);
            }
            // The office door is wider, at 1.7, and uses metal hardware with office set.
            WoodDoorPrefabs["OFF"] = BuildDoorConnector("BR_OfficeDoor", "off_wall", "off_trim", "office_door", "off_trim", 1.7f, 3.3f, clear: true, "furn_metal", office: true);
        }
    }
}
