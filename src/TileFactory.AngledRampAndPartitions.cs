/*
 * Builds the level's angled ramp tile, its optional interior partition walls, and the pieces of a
 * flooded pit floor. BuildAngledRampTile offsets a four-point centre line into mitred left and
 * right edges, then drives floor, ceiling, wall, trim, collider, rail, light-panel, AI-node and
 * scrap meshes and objects from those edges. AddPartitions proposes random wall stubs, uses
 * PartitionClear to reject any that overlap doorways, walls, blocks, holes or platforms, and hands
 * each accepted wall to BuildPartitionSpot. The context's Partitions list is shared state:
 * proposals are checked against it, new walls are appended to it, and it also serves as the loop's
 * stopping count. PrFloodedFloor, PrLedgeSteps and PrFaces build a sunken water pit and split
 * perimeter sides into wall faces around door openings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// Adds vertical quads from height y0 to y1 around the edges of rect r, leaving out the
        /// side that faces front. The U coordinate is half the edge length, and V is height divided
        /// by the wall texture height.
        /// </summary>
        internal static void CloseBand(MeshBuilder mb, Rect r, float y0, float y1, Vector3 front, float wallV)
        {
            var sides = new[]
            {
                (Vector3.forward, new Vector3(r.xMin, 0, r.yMax), new Vector3(r.xMax, 0, r.yMax)),
                (Vector3.back,    new Vector3(r.xMax, 0, r.yMin), new Vector3(r.xMin, 0, r.yMin)),
                (Vector3.right,   new Vector3(r.xMax, 0, r.yMax), new Vector3(r.xMax, 0, r.yMin)),
                (Vector3.left,    new Vector3(r.xMin, 0, r.yMin), new Vector3(r.xMin, 0, r.yMax)),
            };
            // A wallV of zero or less falls back to PlanMinCell, so V never divides by zero or by
            // a negative value.
            float worldV = wallV > 0 ? wallV : PlanMinCell;
            foreach (var (nrm, a, b) in sides)
            {
                // A dot product above 0.5 means the side's normal lies within 60° of front. With
                // axis-aligned fronts this drops exactly the one matching side, e.g. front =
                // Vector3.back skips only the yMin edge.
                if (Vector3.Dot(nrm, front) > 0.5f) continue;
                float len = Vector3.Distance(a, b);
                // A 4-unit edge spanning y0=0 to y1=3 with worldV=3 gets U from 0 to 2 and V from
                // 0 to 1.
                mb.Quad(a + Vector3.up * y0, a + Vector3.up * y1, b + Vector3.up * y1, b + Vector3.up * y0,
                    nrm, new Vector2(0, y0 / worldV), new Vector2(0, y1 / worldV),
                    new Vector2(len / 2, y1 / worldV), new Vector2(len / 2, y0 / worldV));
            }
        }
        /// <summary>
        /// Lays the ramp out as three segments: a level top landing, a diagonal slope that crosses
        /// to the other x side while dropping by spec.Drop, and a level bottom landing. Everything
        /// after the edge computation reads the shared L, R, pts and fy arrays.
        /// </summary>
        private static void BuildAngledRampTile(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef b = ctx.Biome;
            float y0 = ctx.H;
            float drop = spec.Drop;
            float hd = ctx.HalfD;
            const float halfW = 1.2f;
            // The "mirror" tag swaps which x side each landing sits on.
            float side = spec.Tags.Contains("mirror") ? -1f : 1f;
            // yF is the ceiling height at the bottom. It normally keeps the top clearance (y0 −
            // drop), but it is capped at −0.3. For example, with y0=3 and drop=2 the raw value
            // −(2)+3 = 1 becomes −0.3, leaving 1.7 of headroom below instead of 3.
            float yF = Mathf.Min(-drop + y0, -0.3f);

            // Centre-line points: the top landing is 2.4 long at floor level 0, and the bottom
            // landing is 3.2 long at −drop. The x offset of ±2 makes the middle segment diagonal.
            var pts = new[]
            {
                new Vector3(-side * 2f, 0f, -hd),
                new Vector3(-side * 2f, 0f, -hd + 2.4f),
                new Vector3(side * 2f, -drop, hd - 3.2f),
                new Vector3(side * 2f, -drop, hd),
            };
            // Ceiling height paired with each centre point.
            float[] fy = { y0, y0, yF, yF };

            var L = new Vector3[4]; var R = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                // The end points use forward as their missing neighbour direction, so the first
                // and last cross edges stay perpendicular to the tile's z axis.
                Vector3 dirIn = i > 0 ? Flat(pts[i] - pts[i - 1]).normalized : Vector3.forward;
                Vector3 dirOut = i < 3 ? Flat(pts[i + 1] - pts[i]).normalized : Vector3.forward;
                Vector3 n0 = Perp(dirIn), n1 = Perp(dirOut);
                Vector3 nn = (n0 + n1).normalized;
                // This is the miter length: halfW divided by the cosine between the averaged
                // normal and the incoming normal, which keeps the corridor width constant through
                // the bend. The clamp at 0.3 caps the offset at halfW/0.3 = 4 on sharp turns.
                float dist = halfW / Mathf.Max(0.3f, Vector3.Dot(nn, n0));
                L[i] = pts[i] + nn * dist;
                R[i] = pts[i] - nn * dist;
            }

            var floorMb = ctx.Mesh(ctx.FloorKey);
            var wallMb = ctx.Mesh(ctx.WallKey);
            var ceilMb = ctx.Mesh(ctx.CeilingKey);
            var trimMb = ctx.Mesh(b.TrimKey);
            var collMb = new MeshBuilder();
            var buzzMb = new MeshBuilder();
            // Floor UV scale falls back to 2. Ceiling UV scale falls back to twice the ceiling
            // tile size, or to 1.2 when no tile size is set.
            float fuv = b.FloorUvScale > 0 ? b.FloorUvScale : 2f;
            float cuv = b.CeilingUvScale > 0 ? b.CeilingUvScale : (b.CeilingTile > 0 ? 2f * b.CeilingTile : 1.2f);
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = L[i], c = R[i], a2 = L[i + 1], c2 = R[i + 1];
                // The cross-product order depends on the winding, so the normal is flipped to
                // point upward. The ceiling then uses its negation.
                Vector3 nrm = Vector3.Cross(c2 - a, c - a).normalized;
                if (nrm.y < 0f) nrm = -nrm;
                floorMb.Quad(a, c, c2, a2, nrm, FloorUv(a), FloorUv(c), FloorUv(c2), FloorUv(a2));
                // The ceiling offset is the clearance above the floor at each end. At the top it
                // is y0 − 0; at the bottom it is yF + drop.
                Vector3 o0 = Vector3.up * (fy[i] - pts[i].y);
                Vector3 o1 = Vector3.up * (fy[i + 1] - pts[i + 1].y);
                Vector3 ca = a + o0, cc = c + o0, ca2 = a2 + o1, cc2 = c2 + o1;
                ceilMb.Quad(ca, cc, cc2, ca2, -nrm, CeilingUv(ca), CeilingUv(cc), CeilingUv(cc2), CeilingUv(ca2));
                foreach (bool left in new[] { true, false })
                {
                    Vector3 wa = left ? a : c, wb = left ? a2 : c2;
                    Vector3 away = left ? R[i] - L[i] : L[i] - R[i];
                    away = Flat(away).normalized;
                    // The wall panel starts Inset/2 below the floor edge to cover the seam and
                    // rises to the ceiling on that end. The away vector points outward from the
                    // walkway.
                    Geo.Panel(wallMb, wa, wb, wa.y - Inset / 2f, wa.y + (fy[i] - pts[i].y),
                        wb.y - Inset / 2f, wb.y + (fy[i + 1] - pts[i + 1].y), away, ctx.WallV);
                    // The baseboard trim is pushed outward by a small fraction of Inset and is
                    // 0.135 tall. The following quad caps its top between the wall face and the
                    // trim face.
                    Vector3 uo = away * (Inset * 0.12f);
                    Geo.Panel(trimMb, wa + uo, wb + uo, wa.y, wa.y + 0.135f, wb.y, wb.y + 0.135f, away, 1f);
                    trimMb.Quad(wa + uo + Vector3.up * 0.135f, wa + Vector3.up * 0.135f, wb + Vector3.up * 0.135f,
                        wb + uo + Vector3.up * 0.135f, Vector3.up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                    // This panel goes only into the wall collider mesh. It extends 0.5 below the
                    // floor and is never rendered.
                    Geo.Panel(buzzMb, wa, wb, wa.y - 0.5f, wa.y + (fy[i] - pts[i].y), wb.y - 0.5f,
                        wb.y + (fy[i + 1] - pts[i + 1].y), away, 1f);
                }
                // The floor collider reuses the floor quad's corners with placeholder UVs.
                collMb.Quad(a, c, c2, a2, nrm, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            }
            // Builds two MeshCollider children. Only the floor one receives the biome floor tag;
            // the null tag skips SafeTag for the wall collider.
            foreach ((string name, MeshBuilder mb, string tag) in new[]
            {
                ("RampFloorCollider", collMb, b.FloorTag), ("RampWallCollider", buzzMb, null)
            })
            {
                GameObject rcol = ctx.Child(name, Vector3.zero, null);
                rcol.AddComponent<MeshCollider>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_" + name));
                if (tag != null) SafeTag(rcol, tag);
            }

            // px is passed by ref through both perimeter calls so they share one running counter.
            int px = 0;
            BuildPerimeterWall(ctx, Side.South, ref px, 0f, y0, new List<Slot>(spec.Doors));
            // The north wall starts at the lower floor −drop and is yF + drop tall, matching the
            // bottom ceiling clearance. It is cut for the lower doors.
            BuildPerimeterWall(ctx, Side.North, ref px, -drop, yF + drop, new List<Slot>(spec.LowerDoors));
            foreach (int endIdx in new[] { 0, 3 })
            {
                // End walls sit 0.002 inside the tile edge.
                float zf = endIdx == 0 ? -hd + 0.002f : hd - 0.002f;
                float topY = pts[endIdx].y + 3.6f;
                Vector3 away = endIdx == 0 ? Vector3.back : Vector3.forward;
                foreach (float side2 in new[] { -1f, 1f })
                {
                    // These stubs fill the gap from the walkway edge (halfW) out to 1.72 from the
                    // landing centre on each side, 3.6 tall, at both tile ends.
                    float xIn = pts[endIdx].x + side2 * halfW;
                    float xOut = pts[endIdx].x + side2 * 1.72f;
                    Vector3 wa = new Vector3(Mathf.Min(xIn, xOut), 0f, zf);
                    Vector3 wb = new Vector3(Mathf.Max(xIn, xOut), 0f, zf);
                    Geo.Panel(wallMb, wa, wb, pts[endIdx].y, topY, pts[endIdx].y, topY, away, ctx.WallV);
                    Geo.Panel(trimMb, wa + away * (Inset * 0.12f), wb + away * (Inset * 0.12f),
                        pts[endIdx].y, pts[endIdx].y + 0.135f, pts[endIdx].y, pts[endIdx].y + 0.135f, away, 1f);
                    // The collider centre is shifted inward by Inset/2 from zf, since −away.z
                    // points back into the tile.
                    ctx.Collider(new Vector3((xIn + xOut) / 2f, pts[endIdx].y + 1.8f, zf - away.z * (Inset / 2f)),
                        new Vector3(Mathf.Abs(xOut - xIn), 3.6f, 0.1f), 0f);
                }
            }

            // railDir points from the R edge toward the L edge. The handrail runs along the R side
            // of the sloped segment, set Inset·0.9 into the walkway and 0.95 above the floor.
            Vector3 railDir = Flat(L[1] - R[1]).normalized;
            Vector3 proj = railDir * (Inset * 0.9f);
            Vector3 rA = R[1] + proj + Vector3.up * 0.95f, rB = R[2] + proj + Vector3.up * 0.95f;
            MeshBuilder metalMb = ctx.Mesh("furn_metal");
            metalMb.SweepTube(new List<Vector3> { rA, rB }, 0.025f, 8, true, true);
            // Five brackets at t = 0, ¼, ½, ¾ and 1. Each runs 0.08 back toward the wall and 0.03
            // down from the rail.
            for (int i = 0; i <= 4; i++)
            {
                Vector3 p = Vector3.Lerp(rA, rB, i / 4f);
                metalMb.Tube(p, p - railDir * 0.08f + Vector3.down * 0.03f, 0.01f, 6, true);
            }

            // Ceiling panels are half a tile wide across and one tile long along the walkway,
            // shrunk by Inset·0.2. The default tile size is 0.6.
            float cTile = b.CeilingTile > 0 ? b.CeilingTile : 0.6f;
            float thx = cTile / 2f - Inset * 0.2f;
            float thz = cTile - Inset * 0.2f;
            // The landing panels are lit and get ids 0 and 3.
            AugPanel(new Vector3(pts[0].x, 0f, (pts[0].z + pts[1].z) / 2f), Vector3.forward, y0, 0f, 0, true);
            AugPanel(new Vector3(pts[3].x, 0f, (pts[2].z + pts[3].z) / 2f), Vector3.forward, yF, 0f, 3, true);
            // Two panels on the slope, at one third and two thirds of the way. Only the second (id
            // 2) is lit; the first uses the dead panel material and gets no light anchor.
            for (int i = 1; i <= 2; i++)
            {
                float t = i / (float)(3);
                Vector3 cpos = Vector3.Lerp(pts[1], pts[2], t);
                Vector3 ndir = Flat(pts[2] - pts[1]).normalized;
                Vector3 cdir = ndir;
                // The slope is passed as height change per unit of horizontal distance, so
                // CeilingCorner can tilt each corner by its offset along d.
                float cy = Mathf.Lerp(fy[1], fy[2], t), cslope = fy[2] - fy[1];
                AugPanel(cpos, cdir, cy, cslope / Flat(pts[2] - pts[1]).magnitude, i, i == 2);
            }

            // Collects side-wall faces along both landings for detail placement. endIdx 2 works
            // for the bottom landing because pts[2] and pts[3] share x.
            var plan = new WallPlan { H = y0 };
            foreach (int endIdx in new[] { 0, 2 })
                foreach (float side2 in new[] { -1f, 1f })
                {
                    Vector3[] bnd = side2 < 0 ? L : R;
                    float xWall = pts[endIdx].x + side2 * halfW;
                    // On each landing a face runs from FloodSlab inside the tile edge to 0.3 short
                    // of where the mitred edge turns onto the slope.
                    float a = endIdx == 0 ? -hd + FloodSlab : bnd[2].z + 0.3f;
                    float bz = endIdx == 0 ? bnd[1].z - 0.3f : hd - FloodSlab;
                    // Spans shorter than 1.2 are skipped.
                    if (bz - a < 1.2f) continue;
                    plan.Faces.Add(new WallFace
                    {
                        O = new Vector3(xWall, pts[endIdx].y, a), A = Vector3.forward,
                        N = side2 < 0 ? Vector3.right : Vector3.left, Len = bz - a
                    });
                }
            FeatureFactory.AngledRampDetails(ctx, plan, pts[2].y);

            // AI nodes are spaced roughly one StairWidth apart along each segment. A segment four
            // StairWidths long gets nodes at ⅛, ⅜, ⅝ and ⅞ of its length, each raised by 0.3. Even
            // a very short segment gets one node.
            for (int i = 0; i < 3; i++)
            {
                float len = Flat(pts[i + 1] - pts[i]).magnitude;
                int steps = Mathf.Max(1, Mathf.RoundToInt(len / StairWidth));
                for (int j = 0; j < steps; j++)
                    AiNode(ctx, Vector3.Lerp(pts[i], pts[i + 1], (j + 0.5f) / steps) + Vector3.up * 0.3f);
            }

            // Two scrap spawns: 60% along the top landing and halfway along the bottom landing,
            // named ScrapSpawn_0_General and ScrapSpawn_1_General.
            int si = 0;
            foreach (Vector3 mid in new[]
            {
                Vector3.Lerp(pts[0], pts[1], 0.6f),
                Vector3.Lerp(pts[2], pts[3], 0.5f),
            })
                ctx.Child($"ScrapSpawn_{si++}_General", mid + Vector3.up * 0.2f, null, 0)
                    .AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;

            // The ceiling and floor UVs and the ceiling panels below read fuv, cuv, thx and thz.
            Vector2 FloorUv(Vector3 p)
                => new Vector2(p.x / fuv, p.z / fuv);
            Vector2 CeilingUv(Vector3 p)
                => new Vector2(p.x / cuv, p.z / cuv);

            // Emits a downward-facing ceiling panel centred on p. Its half-extent is thx across
            // (s) and thz along d, and it follows slopeY. When lit, it also places a light anchor
            // named from 90 + id, 0.05 below the ceiling.
            void AugPanel(Vector3 p, Vector3 d, float y, float slopeY,
                                       int id, bool lit)
            {
                Vector3 s = Perp(d);
                ctx.Mesh(lit ? b.PanelKey : b.DeadPanelKey).Quad(
                    CeilingCorner(-thx, -thz), CeilingCorner(thx, -thz),
                    CeilingCorner(thx,  thz), CeilingCorner(-thx,  thz),
                    Vector3.down, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
                if (lit) ctx.Child("LightAnchor_S" + (90 + id),
                    new Vector3(p.x, y - 0.05f, p.z));

                // Corners sit 0.01 below the ceiling height y. Corners further along d rise by
                // slopeY·v so the panel lies flush with a sloped ceiling.
                Vector3 CeilingCorner(float u, float v)
                    => new Vector3(p.x, y - 0.01f + slopeY * v, p.z) + s * u + d * v;
            }
        }

        /// <summary>
        /// Adds up to three short interior walls to large tiles, or at most one on "planned" tiles
        /// with a 50% chance of any. Each candidate is randomised, optionally snapped to a side
        /// wall, and kept only if PartitionClear accepts its grown footprint.
        /// </summary>
        private static void AddPartitions(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            // Tiles under 100 square units of floor area get no partitions, e.g. 8×12 = 96.
            if (spec.W * spec.D < 100f) return;
            foreach (string tag in new[]
            {
                "hall", "authored", "balcony", "speakerroom", "async", "stairs", "ramp",
                "stopsign", "tall", "deliveryship"
            })
                if (spec.Tags.Contains(tag)) return;

            bool modern = spec.Tags.Contains("planned");
            if (modern && !ctx.Chance(0.5f)) return;
            int n = modern ? 1 : 3;
            // The cap counts whatever is already in ctx.Partitions. The attempt limit of 40 ends
            // the loop when no candidate fits.
            for (int attempt = 0; ctx.Partitions.Count < n && attempt < 40; attempt++)
            {
                bool along = ctx.Chance(0.5f);
                // The wall length is random between 2 and ShaftBand. Its footprint is half Inset
                // thick across the other axis.
                float longLen = ctx.Range(2f, ShaftBand);
                float hx = along ? longLen / 2f : Inset;
                float hz = along ? Inset : longLen / 2f;
                float m = 2.4f;
                // A 2.4 margin is kept from each tile edge. A candidate is rejected when less than
                // 0.5 of each half-extent remains for its centre.
                if (ctx.HalfW - m - hx < 0.5f || ctx.HalfD - m - hz < 0.5f) continue;
                float cx = ctx.Range(-ctx.HalfW + m + hx, ctx.HalfW - m - hx);
                float cz = ctx.Range(-ctx.HalfD + m + hz, ctx.HalfD - m - hz);
                // In the first 36 attempts, 85% of candidates are moved so their far end touches
                // the inset side wall. A wall along x gets cx = ±(HalfW − Inset − hx).
                if (attempt < 36 && ctx.Chance(0.85f))
                {
                    float s = ctx.Chance(0.5f) ? 1f : -1f;
                    if (along) cx = s * (ctx.HalfW - Inset - hx);
                    else cz = s * (ctx.HalfD - Inset - hz);
                }
                Rect r = new Rect(cx - hx, cz - hz, 2f * hx, 2f * hz);
                // The clearance check uses the footprint grown by ClosetDoorW on every side, so a
                // doorway-wide gap stays open around the wall.
                if (!PartitionClear(ctx, Grow(r, ClosetDoorW))) continue;
                InteriorWall w = along
                    ? new InteriorWall(cx - hx, cz, cx + hx, cz)
                    : new InteriorWall(cx, cz - hz, cx, cz + hz);
                // The stored thickness is PlanTh, not the Inset used for the footprint test.
                w.Height = PartitionHeights[ctx.RangeInt(0, PartitionHeights.Length)];
                w.Thickness = PlanTh;
                ctx.Partitions.Add(w);
                BuildPartitionSpot(ctx, w, ctx.Partitions.Count - 1);
            }
            // PartitionRooms counts tiles with at least one partition; PartitionWalls adds this
            // tile's count.
            if (ctx.Partitions.Count > 0) PartitionRooms++;
            PartitionWalls += ctx.Partitions.Count;
        }

        /// <summary>
        /// Builds a partition's meshes, collider and grid block under a child group named by its
        /// index. The group is optionally raised by baseY and then left inactive.
        /// </summary>
        private static void BuildPartitionSpot(TileBuildContext ctx, InteriorWall w, int index, float baseY = 0f)
        {
            // A Height of zero or less means full room height. Any height is clamped to ctx.H.
            float wh = w.Height > 0 ? Mathf.Min(w.Height, ctx.H) : ctx.H;
            Vector3 a = new Vector3(w.A.x, 0f, w.A.y);
            Vector3 b = new Vector3(w.B.x, 0f, w.B.y);
            float len = Vector3.Distance(a, b);
            float th = w.Thickness;
            float ho = th / 2f;
            Vector3 along = (b - a) / len;
            Vector3 normal = Vector3.Cross(Vector3.up, along).normalized;
            Vector3 mid = (a + b) / 2f;
            // Unity's positive y rotation turns +x toward −z, so the sign is negated. For along =
            // +z, atan2 gives 90 and yaw −90, which maps local +x onto +z.
            float yaw = -Mathf.Atan2(along.z, along.x) * Mathf.Rad2Deg;

            GameObject g = ctx.Child(PartitionSpotName + index, Vector3.zero, null);
            var mb = new MeshBuilder();
            FaceRect(mb, b + normal * ho, a + normal * ho, 0f, wh, normal, 0f, len, ctx.H);
            FaceRect(mb, a - normal * ho, b - normal * ho, 0f, wh, -normal, 0f, len, ctx.H);
            Quad4(mb, a + normal * ho, a + normal * ho + Vector3.up * wh, a - normal * ho + Vector3.up * wh, a - normal * ho, -along);
            Quad4(mb, b - normal * ho, b - normal * ho + Vector3.up * wh, b + normal * ho + Vector3.up * wh, b + normal * ho, along);
            PartitionMesh(ctx, g, ctx.WallKey, mb, index);
            var trim = new MeshBuilder();
            // A 35% chance adds a 0.045-thick rail band centred at 0.8225. It is only offered when
            // the wall is taller than about 0.945, so the band sits below the top.
            if (wh > 0.94500005f && ctx.Chance(0.35f))
                trim.SolidBox(mid + Vector3.up * 0.8225f, new Vector3(len + 0.044f, 0.045f, th + 0.044f),
                    yaw, 1f, true, true);
            PartitionMesh(ctx, g, FeatureFactory.RailKey(ctx), trim, index);
            // Partial-height walls get a 0.05 cap lip on top, slightly oversized by SoftEdgeR.
            if (w.Height > 0)
            {
                var lip = new MeshBuilder();
                lip.SolidBox(mid + Vector3.up * (wh + 0.025f), new Vector3(len + SoftEdgeR, 0.05f, th + SoftEdgeR),
                    yaw, 1f, true, false);
                PartitionMesh(ctx, g, FeatureFactory.RailKey(ctx), lip, index);
            }
            GameObject col = ctx.Child("Col_Clear", mid + Vector3.up * (wh / 2f), g);
            col.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            col.AddComponent<BoxCollider>().size = new Vector3(len, wh, th);

            // The grid block is the axis-aligned box of the wall, padded by 0.3 in thickness. For
            // a 3-long wall along x with th 0.2, that is 3 × 0.5.
            ctx.Grid.Mark(FlatRect(mid, Abs(along * len) + Abs(normal * (th + 0.3f))), Cell.Blocked);

            if (baseY != 0f) g.transform.localPosition += Vector3.up * baseY;
            g.SetActive(false);
        }

        /// <summary>
        /// Wraps a builder's mesh in a named renderer child under the partition group. Empty
        /// builders (e.g. no trim rolled) create nothing.
        /// </summary>
        private static void PartitionMesh(TileBuildContext ctx, GameObject group, string key, MeshBuilder mb, int index)
        {
            if (mb.IsEmpty) return;
            GameObject g = ctx.Child($"Mesh_{key}", Vector3.zero, group);
            g.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + $"_Partition{index}_{key}"));
            g.AddComponent<MeshRenderer>();
        }

        /// <summary>
        /// Expands r by m on every side. A 2×0.2 rect grown by 1 becomes 4×2.2 with the same
        /// centre.
        /// </summary>
        private static Rect Grow(Rect r, float m) => new Rect(r.xMin - m, r.yMin - m, r.width + 2f * m, r.height + 2f * m);

        /// <summary>
        /// The axis-aligned bounds of a wall segment, padded by pad.
        /// </summary>
        private static Rect WallRect(InteriorWall w, float pad) =>
            Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - pad, Mathf.Min(w.A.y, w.B.y) - pad,
                Mathf.Max(w.A.x, w.B.x) + pad, Mathf.Max(w.A.y, w.B.y) + pad);

        /// <summary>
        /// Returns false if area overlaps a doorway, any spec, plan or partition wall (padded by
        /// HbFrontEndZ), or a block, hole or platform. Rect.Overlaps uses strict comparisons, so
        /// rects that only touch edges pass.
        /// </summary>
        private static bool PartitionClear(TileBuildContext ctx, Rect area)
        {
            TileSpec spec = ctx.Spec;
            if (!DoorwaysClear(spec, area)) return false;
            foreach (InteriorWall w in spec.InteriorWalls)
                if (WallRect(w, HbFrontEndZ).Overlaps(area)) return false;
            foreach (InteriorWall w in ctx.PlanWalls)
                if (WallRect(w, HbFrontEndZ).Overlaps(area)) return false;
            foreach (InteriorWall w in ctx.Partitions)
                if (WallRect(w, HbFrontEndZ).Overlaps(area)) return false;
            // Blocks store centre x,y in x,y and size in z,w.
            foreach (Vector4 b in spec.Blocks)
            {
                Rect ob = new Rect(b.x - b.z / 2f, b.y - b.w / 2f, b.z, b.w);
                if (ob.Overlaps(area)) return false;
            }
            foreach (FloorHole h in spec.Holes)
            {
                Rect ob = new Rect(h.X - h.SX / 2f, h.Z - h.SZ / 2f, h.SX, h.SZ);
                if (ob.Overlaps(area)) return false;
            }
            foreach (Platform p in spec.Platforms)
            {
                Rect ob = Rect.MinMaxRect(Mathf.Min(p.X0, p.X1), Mathf.Min(p.Z0, p.Z1),
                    Mathf.Max(p.X0, p.X1), Mathf.Max(p.Z0, p.Z1));
                if (ob.Overlaps(area)) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a floor that is level at y0 up to zL, then a pit 1 lower from zL to the far
        /// (north) edge. The pit is walled on four sides, edged with thin colliders, trimmed along
        /// its lip and filled with pool water.
        /// </summary>
        private static void PrFloodedFloor(TileBuildContext ctx, float y0, float zL)
        {
            const float margin = 0.1f;
            float halfW = ctx.HalfW, halfD = ctx.HalfD;
            // The pit floor and walls are inset by margin on both x sides and the far z side. The
            // near edge is at zL.
            float y1 = y0 - 1f;
            float xMax = halfW - margin, zMax = halfD - margin;
            MeshBuilder floorMb = ctx.Mesh(ctx.FloorKey);
            MeshBuilder wallMb = ctx.Mesh(ctx.WallKey);
            string ftag = ctx.Biome.FloorTag;

            floorMb.FlatRect(-halfW, -halfD, halfW, zL, y0, true, 2f);
            // The upper-floor collider is a solid block from 0.5 below the pit floor up to y0,
            // spanning the full width from the south edge to zL.
            SafeTag(ctx.Collider(new Vector3(0, (y0 + y1 - 0.5f) / 2f, (-halfD + zL) / 2f),
                new Vector3(ctx.Spec.W, y0 - y1 + 0.5f, zL + halfD), 0f).gameObject, ftag);
            // The pit-floor collider is a 0.5 slab whose top is y1, spanning the full width.
            floorMb.FlatRect(-xMax, zL, xMax, zMax, y1, true, 2f);
            SafeTag(ctx.Collider(new Vector3(0, y1 - 0.25f, (zL + halfD) / 2f),
                new Vector3(ctx.Spec.W, 0.5f, halfD - zL), 0f).gameObject, ftag);

            // These walls line the pit between y1 and y0: the drop face at zL, the two sides and
            // the far end.
            wallMb.WallRect(new Vector3(0, 0, zL), Vector3.forward, -xMax, xMax, y1, y0, 0, 2f, 2f);
            wallMb.WallRect(new Vector3(-xMax, 0, 0), Vector3.right, zL, zMax, y1, y0, 0, 2f, 2f);
            wallMb.WallRect(new Vector3(xMax, 0, 0), Vector3.left, -zMax, -zL, y1, y0, 0, 2f, 2f);
            wallMb.WallRect(new Vector3(0, 0, zMax), Vector3.back, -xMax, xMax, y1, y0, 0, 2f, 2f);

            // Thin colliders fill the margin strips between the pit walls and the tile edges, from
            // y1 up to y0.
            foreach ((Vector3 flip, Vector3 sz) in new[]
            {
                (new Vector3(-halfW + 0.05f, 0, (zL + halfD)/2f), new Vector3(margin, 0, halfD - zL)),
                (new Vector3(halfW - 0.05f, 0, (zL + halfD)/2f),  new Vector3(margin, 0, halfD - zL)),
                (new Vector3(0, 0, halfD - 0.05f),                new Vector3(ctx.Spec.W, 0, margin)),
            })
                ctx.Collider(new Vector3(flip.x, (y0 + y1) / 2f, flip.z), new Vector3(sz.x, y0 - y1, sz.z), 0f);

            // A trim tube runs along the lip at zL, just below the upper floor.
            ctx.Mesh("home_trim").SweepTube(new List<Vector3>
            {
                new Vector3(-xMax, y0 - 0.02f, zL),
                new Vector3( xMax, y0 - 0.02f, zL),
            }, 0.055f, 10, false, false);

            FeatureFactory.PoolWaterAt(ctx, Rect.MinMaxRect(-xMax, zL, xMax, zMax), y0, 1f);
        }

        /// <summary>
        /// Places three boxes in the pit against the zL edge, centred at x = cx and w wide. Each
        /// rises from the pit floor y1 and gets a tagged collider.
        /// </summary>
        private static void PrLedgeSteps(TileBuildContext ctx, float y0, float zL, float cx, float w)
        {
            float y1 = y0 - 1f;
            float step = 0.25f;
            MeshBuilder floorMb = ctx.Mesh(ctx.FloorKey);
            for (int i = 0; i < 3; i++)
            {
                // Step i's top is (i+1)·0.25 below y0 and it reaches FloodSlab·(3−i)
                // from zL, rising from the pit floor. For i=0 that is a top at y0−step and a depth
                // of 3·FloodSlab.
                float yTop = y0 - step * (i + 1);
                float depth = FloodSlab * (3 - i);
                Vector3 stepPos = new Vector3(cx, (y1 + yTop) / 2f, zL + depth / 2f);
                Vector3 sz = new Vector3(w, yTop - y1, depth);
                floorMb.SolidBox(stepPos, sz, 0f, 2f, true, false);
                SafeTag(ctx.Collider(stepPos, sz, 0f).gameObject, ctx.Biome.FloorTag);
            }
        }

        /// <summary>
        /// Builds a perimeter face spanning [a,b] along the given side, inset by Inset from the
        /// tile edge, at height y. The origin and direction are chosen so the face runs from a to b
        /// with its normal pointing into the tile.
        /// </summary>
        private static WallFace PrFace(Side side, TileBuildContext ctx, float a, float b, float y)
        {
            float xe = ctx.HalfW - Inset, ze = ctx.HalfD - Inset;
            switch (side)
            {
                // North runs from x = b toward −x, and west runs from z = b toward −z. Both still
                // cover Len = b − a.
                case Side.North: return new WallFace { O = new Vector3(b, y, ze), N = Vector3.back, A = Vector3.left, Len = b - a, Perimeter = true };
                case Side.South: return new WallFace { O = new Vector3(a, y, -ze), N = Vector3.forward, A = Vector3.right, Len = b - a, Perimeter = true };
                case Side.East: return new WallFace { O = new Vector3(xe, y, a), N = Vector3.left, A = Vector3.forward, Len = b - a, Perimeter = true };
                default: return new WallFace { O = new Vector3(-xe, y, b), N = Vector3.right, A = Vector3.back, Len = b - a, Perimeter = true };
            }
        }

        /// <summary>
        /// Lazily yields the wall faces left on one side after cutting a 4-wide gap centred on each
        /// door offset. Offsets are measured within ±(half-extent − Inset).
        /// </summary>
        private static IEnumerable<WallFace> PrFaces(TileBuildContext ctx, Side side, List<Slot> doors, float y)
        {
            float half = (side == Side.North || side == Side.South ? ctx.HalfW : ctx.HalfD) - Inset;
            float x = -half;
            var openings = new List<float>();
            foreach (Slot d in doors) if (d.Side == side) openings.Add(d.Offset);
            // Sorting lets one left-to-right pass emit the gaps between doors.
            openings.Sort();
            foreach (float o in openings)
            {
                // 1.7 + 0.3 clears 2 either side of a door. Spans of 1.2 or less are dropped, and
                // overlapping door gaps yield nothing between them.
                float left = o - 1.7f - 0.3f;
                if (left - x > 1.2f) yield return PrFace(side, ctx, x, left, y);
                x = o + 1.7f + 0.3f;
            }
            // With half 5 and one door at 0, this yields faces [−5,−2] and [2,5], each 3 long.
            if (half - x > 1.2f) yield return PrFace(side, ctx, x, half, y);
        }
    }
}
