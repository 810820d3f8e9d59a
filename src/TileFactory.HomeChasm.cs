/*
 * Builds a tile around an open shaft. One of the four sides is picked at random to stay plain, and
 * each of the other three gets a gallery band with three upper storeys, built by HomeChasmBand.
 * The plain side's wall is then drawn storey by storey up to the roof, followed by a ceiling over
 * the shaft and the furniture, AI nodes and scrap spawns. HomeChasmLedgeAt gives the ledge depth
 * for each storey, and both methods use it, so the plain wall stops where the neighbouring bands'
 * ledges start. The static upper builder map is emptied before the build, turned into meshes under
 * one navmesh-ignored child, and emptied again.
 */
using System.Collections.Generic;
using Unity.AI.Navigation;
using UnityEngine;

namespace BackroomsLevel0
{
    static partial class TileFactory
    {
        /// <summary>
        /// The home chasm: a shaft with gallery platforms on three sides,
        /// three storeys high, and a plain wall on the fourth side.
        /// </summary>
        private static void BuildHomeChasmTile(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            float hw = ctx.HalfW, hd = ctx.HalfD;
            // W is the ground-storey wall height. It is stored in ctx.WallV, and the plain wall's
            // texture coordinates are divided by it.
            const float W = 3.7f;
            // Storey level n has its floor at n * storey. HomeChasmBand hard-codes the same 4.62,
            // so the plain wall's storey breaks line up with the band floors only while the two
            // values agree.
            float storey = 4.62f;
            float ledge = HomeChasmLedge;
            float top = HomeChasmTop;
            // A private Random is seeded from one draw of ctx.Rng, so the rest of this tile's many
            // rolls take only one value from the shared stream.
            var rng = new System.Random(ctx.Rng.Next());
            // This clears any builders left over from an earlier tile, so they cannot turn up
            // under this tile's upper root.
            upper.Clear();
            ctx.WallV = W;
            Side[] sides = new[] { Side.North, Side.East, Side.South, Side.West };
            Side flat = sides[rng.Next(4)];
            // opp is the side facing the plain one. It is itself one of the three gallery sides.
            Side opp = flat == Side.North ? Side.South : flat == Side.South ? Side.North : flat == Side.East ? Side.West : Side.East;
            // every side but the plain one carries a gallery band
            var corner = new List<Side>();
            // corner always ends up holding exactly three sides: every side except flat.
            foreach (Side s in sides) { if (s != flat) corner.Add(s); }
            // These are the bounds of the open shaft, pulled in by one ledge on each gallery side.
            // For example, with flat = North: zMax stays hd while zMin, xMin and xMax each lose a
            // ledge.
            float xMin = -hw, xMax = hw, zMin = -hd, zMax = hd;
            foreach (Side s in corner)
            {
                if (s == Side.North) zMax = hd - ledge;
                else if (s == Side.South) zMin = -hd + ledge;
                else if (s == Side.East) xMax = hw - ledge;
                else xMin = -hw + ledge;
            }
            MeshBuilder floorMesh = ctx.Mesh(ctx.FloorKey);
            // A single floor quad covers the whole tile at y 0. A biome UV scale of zero or less
            // falls back to 2.
            floorMesh.FlatRect(-hw, -hd, hw, hd, 0f, true,
                ctx.Biome.FloorUvScale > 0f ? ctx.Biome.FloorUvScale : 2f);
            {
                // The collider is 0.5 thick and centred at -0.25, so its top face sits exactly at
                // y 0.
                Collider floorCol = ctx.Collider(new Vector3(0, -0.25f, 0), new Vector3(spec.W, 0.5f, spec.D), 0f);
                SafeTag(floorCol.gameObject, ctx.Biome.FloorTag);
            }
            int pp = 0;
            // pp is threaded by ref through all four calls, so it keeps counting across sides.
            // These walls only span the ground storey, 0 to W.
            foreach (Side s in sides) BuildPerimeterWall(ctx, s, ref pp, 0f, W, null, null, 0f);
            // one wallpaper and one carpet per gallery storey, drawn without
            // replacement while more than one is left
            var papers = new List<string>();
            foreach (string wk in HomeChasmPapers)
            {
                if (MaterialLibrary.Has(wk)) papers.Add(wk);
            }
            var carpets = new List<string>();
            foreach (string ck in HomeChasmCarpets)
            {
                if (MaterialLibrary.Has(ck)) carpets.Add(ck);
            }
            var paper = new string[4];
            var carp = new string[4];
            // Index 0 stays unused so the arrays can be indexed by storey level 1–3. On an empty
            // list rng.Next(0) returns 0 and the wall or floor key is used instead. Removal stops
            // at one entry: with two papers, storey 1 takes one and storeys 2 and 3 share the
            // other.
            for (int b = 1; b <= 3; b++)
            {
                int pi = rng.Next(papers.Count);
                paper[b] = papers.Count > 0 ? papers[pi] : ctx.WallKey;
                if (papers.Count > 1) papers.RemoveAt(pi);
                int ci = rng.Next(carpets.Count);
                carp[b] = carpets.Count > 0 ? carpets[ci] : ctx.FloorKey;
                if (carpets.Count > 1) carpets.RemoveAt(ci);
            }
            int cans = 0, features = 0, groundCans = 0, doorCount = 0;
            // The four counters add up over all three bands and are only used for the log line
            // below.
            foreach (Side s in corner) HomeChasmBand(ctx, s, flat, opp, rng, paper, carp, ref cans, ref features, ref groundCans, ref doorCount);
            // the plain side's wall, storey by storey up to the roof, kept
            // clear of the ledges of the bands beside it
            Vector3 inward = -Outward(flat);
            // inward points into the tile from the plain side. along runs across that wall,
            // horizontally.
            Vector3 along = Vector3.Cross(Vector3.up, inward);
            bool longX = flat == Side.North || flat == Side.South;
            float halfPerp = longX ? hd : hw;
            float halfAlong = longX ? hw : hd;
            // wallO puts the wall plane Inset in from the tile edge on the plain side.
            Vector3 wallO = -inward * (halfPerp - Inset);
            MeshBuilder wallMesh = ctx.Mesh(ctx.WallKey);
            // Four segments are drawn. Segment 0 starts at W, on top of the perimeter wall, and
            // segment 3 ends at top. The y1 of each segment equals the y0 of the next, so the wall
            // has no gaps.
            for (int lv = 0; lv <= 3; lv++)
            {
                float lvLedge = HomeChasmLedgeAt(lv);
                float from = -halfAlong, to = halfAlong;
                foreach (Side s in corner)
                {
                    // opp's outward is perpendicular to along, so only the two side bands, with
                    // outward near ±along, trim an end. On level 2 each end loses HomeChasmLedge +
                    // 1.2.
                    if (s == opp) continue;
                    float dot = Vector3.Dot(Outward(s), along);
                    if (dot > 0.5f) to = halfAlong - lvLedge;
                    else if (dot < -0.5f) from = -halfAlong + lvLedge;
                }
                float y0 = lv == 0 ? W : lv * storey - HbFrontEndZ;
                float y1 = lv < 3 ? (lv + 1) * storey - HbFrontEndZ : top;
                // The UVs use u = along position / 2 and v = height / W.
                wallMesh.Quad(wallO + along * from + Vector3.up * y0, wallO + along * from + Vector3.up * y1,
                    wallO + along * to + Vector3.up * y1, wallO + along * to + Vector3.up * y0, inward,
                    new Vector2(from / 2f, y0 / W), new Vector2(from / 2f, y1 / W),
                    new Vector2(to / 2f, y1 / W), new Vector2(to / 2f, y0 / W));
            }
            // The ceiling spans only the shaft bounds worked out above. It returns the number of
            // holes it made, which is used for the log.
            int holes = HomeChasmCeiling(ctx, xMin, xMax, zMin, zMax, top, rng);
            // the upper meshes go under one child that the navmesh bake ignores
            GameObject upperRoot = ctx.Child("HomeChasmUpper", Vector3.zero, null, null);
            foreach (KeyValuePair<string, MeshBuilder> kv in upper)
            {
                if (kv.Value.IsEmpty) continue;
                GameObject go = ctx.Child("Mesh_" + kv.Key, Vector3.zero, upperRoot, null);
                go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_upper_" + kv.Key));
                go.AddComponent<MeshRenderer>();
            }
            // The NavMeshModifier on the root keeps every upper mesh out of the navmesh bake.
            upperRoot.AddComponent<NavMeshModifier>().ignoreFromBuild = true;
            upper.Clear();
            string ambName = "BR_AmbientFloor";
            GameObject amb = ctx.Child(ambName, Vector3.zero, null, 0);
            // The strength value 0.3 travels only in this child's name, under the ambient object.
            ctx.Child("Strength" + "|" + "0.3" + "", Vector3.zero, amb, 0);
            var wallPlan = WallPlan.Build(ctx);
            TrimBuilder.Build(ctx, wallPlan);
            int furniture = HomeChasmFurniture(ctx, corner, rng);
            // AI nodes on a 5 m grid, 3 m in from the tile edges
            for (float ax = -hw + 3; ax <= hw - 3; ax += 5)
                for (float az = -hd + 3; az <= hd - 3; az += 5)
                    AiNode(ctx, new Vector3(ax, 0.3f, az));
            int scin = 0;
            // There are four fixed scrap spawns, named by index 0–3 and raised by HbFrontEndZ.
            foreach (Vector3 sc in new[] { new Vector3(-hw + 2, 0, hd - 2), new Vector3(hw - 2, 0, -hd + 2),
                new Vector3(2.5f, 0, LbTurnZ), new Vector3(-3, 0, GateH) })
                ctx.Child("ScrapSpawn_" + (scin++) + "_General", sc + Vector3.up * TileFactory.HbFrontEndZ, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 0.8f;
            // The platform count is written as a constant 3 rather than counted.
            Plugin.Log.LogInfo(string.Format("[HomeChasm] {0}: {1} platforms on {2} sides (plain side {3}), shaft {4:0} x {5:0} m to {6:0.0} m, ",
                ctx.Root.name, 3, corner.Count, flat, xMax - xMin, zMax - zMin, top)
                + string.Format("{0} hole(s) in the top ceiling, {1} platform can(s), {2} ground can(s), {3} platform doorway(s), {4} pillar(s) / wall(s), {5} piece(s) of furniture.",
                holes, cans, groundCans, doorCount, features, furniture));
        }

        /// <summary>Ledge depth per storey: storey 2 juts 1.2 m further, the others keep the base.</summary>
        internal static float HomeChasmLedgeAt(int storey)
        {
            // Every other level, including the ground band (0) and the roof segment (3), uses the
            // base ledge.
            return storey == 2 ? HomeChasmLedge + 1.2f : HomeChasmLedge;
        }

        /// <summary>
        /// One side's gallery band: the ground cans, then per storey the
        /// platform floor and ceiling, end walls, back wall with its doorway,
        /// fake doors, cans, partitions and furniture.
        /// </summary>
        private static void HomeChasmBand(TileBuildContext ctx, Side side, Side flat, Side opp, System.Random rng, string[] paper, string[] carpet,
            ref int cans, ref int features, ref int groundCans, ref int doorCount)
        {
            // R is the clear height of each storey, so the ceiling sits at cy = fy + R. It matches
            // W in the tile builder.
            float R = 3.7f, storey = 4.62f, top = HomeChasmTop;
            // n points into the tile from this side, and a runs along the band.
            Vector3 n = -Outward(side), a = Vector3.Cross(Vector3.up, n);
            bool longX = side == Side.North || side == Side.South;
            float halfPerp = longX ? ctx.HalfD : ctx.HalfW, halfAlong = longX ? ctx.HalfW : ctx.HalfD;
            // towardOpp is 0 for the band on the opp side itself. Otherwise it is the projection
            // of opp's outward direction onto a, which BandSpan and BandEnds receive.
            float towardOpp = side == opp ? 0f : Vector3.Dot(Outward(opp), a);
            // solids collects the footprints from partitions and cans, measured as along position
            // and depth. It is cleared on each level and used to keep furniture clear of them.
            var solids = new List<Rect>();
            var concrete = UM("con_wall"); var ceil = UM("home_ceiling");
            var can = UM("home_can"); var canTrim = UM("home_trim");
            var wood = UM("furn_wood");
            var kraft = UM(TileFactory.ChasmKraft); var duct = UM(TileFactory.ChasmDuct);
            var cable = UM("furn_metal_black");
            // storey 0, the ground under the band
            var (lo, hi) = BandSpan(ctx, 0, halfAlong, towardOpp);
            // A slot of width w centred at uc fits 0.8 inside the band and 1.1 clear of every
            // (centre, width) entry already used.
            bool SlotFree(float uc, float w, List<(float, float)> used)
                => uc - w / 2 > lo + 0.8f && uc + w / 2 < hi - 0.8f
                   && !used.Exists(q => Mathf.Abs(q.Item1 - uc) < (q.Item2 + w) / 2 + 1.1f);
            // The ground band gets a slab at height R, with UV scale 1.2.
            BandSlab(ctx.Mesh("home_ceiling"), lo, hi, Inset, TileFactory.HomeChasmLedgeAt(0), R, false, 1.2f, n, a, halfPerp);
            // Ground cans are sized with ClosetDoorW and a depth one metre short of the level-0
            // ledge, and are counted into groundCans.
            BandCans(ctx, ctx.Mesh("home_can"), ctx.Mesh("home_trim"), R, lo, hi,
                ClosetDoorW, TileFactory.HomeChasmLedgeAt(0) - 1f, false, ref groundCans,
                rng, n, a, halfPerp, solids);
            // Level 0's interstorey fills the space from R up to the first gallery floor.
            BandInterstorey(ctx, 0, R, storey, rng, n, a, halfPerp, halfAlong, towardOpp, concrete, wood, kraft, duct, cable);
            for (int level = 1; level <= 3; level++)
            {
                // Level 2, for example, gives fy = 9.24, cy = 12.94 and next = 13.86, so the
                // interstorey fills 12.94 to 13.86.
                float fy = level * storey, cy = fy + R;
                float next = level < 3 ? (level + 1) * storey : top;
                float ledge = TileFactory.HomeChasmLedgeAt(level);
                (lo, hi) = BandSpan(ctx, level, halfAlong, towardOpp);
                // SlotFree captures lo and hi, so after the reassignment above it tests this
                // level's span. For example, with (0, 5) used, a slot of width 2.3 at 4 fails,
                // because 4 < 3.65 + 1.1, but at 5 it fits.
                List<(float, Vector3)> ends = BandEnds(ctx, level, a, halfAlong, towardOpp);
                solids.Clear();
                BandInterstorey(ctx, level, cy, next, rng, n, a, halfPerp, halfAlong, towardOpp, concrete, wood, kraft, duct, cable);
                string wk = paper[level], ck = carpet[level];
                var wall = UM(wk);
                var carpetMesh = UM(ck); var trim = UM("home_trim");
                float bt = 0.02f, bh = 0.135f; // backer board / girt
                float doorHalf = 1.7f;
                // The carpet slab uses the wallpaper and carpet drawn for this level, which is why
                // both arrays are indexed by level.
                BandSlab(carpetMesh, lo, hi, Inset, ledge, fy, true, 2f, n, a, halfPerp);
                float yy = ledge / 2f;
                // The floor collider is centred just below fy and the ceiling collider just above
                // cy. Taking Abs of a * (hi - lo) gives a positive size along the band whichever
                // way a points.
                SafeTag(ctx.Collider(BandPoint((lo + hi) / 2f, yy, fy - Inset, n, a, halfPerp), Abs(a * (hi - lo)) + Vector3.up * TileFactory.HbFrontEndZ + Abs(n * ledge), 0f).gameObject, ctx.Biome.FloorTag);
                ctx.Collider(BandPoint((lo + hi) / 2f, yy, cy + Inset, n, a, halfPerp), Abs(a * (hi - lo)) + Vector3.up * TileFactory.HbFrontEndZ + Abs(n * ledge), 0f);
                BandSlab(ceil, lo, hi, Inset, ledge, cy, false, 1.2f, n, a, halfPerp);
                // end walls with their baseboards and colliders
                foreach (var (endAt, facing) in ends)
                {
                    BandEndWall(wall, endAt, 0f, ledge, fy, cy, fy, facing, n, a, halfPerp);
                    trim.SolidBox(BandPoint(endAt + Vector3.Dot(facing, a) * bt / 2f, ledge / 2f, fy + bh / 2f, n, a, halfPerp), new Vector3(bt, bh, ledge), WallPlan.Yaw(a), 1f, true, false);
                    // The end-wall collider is pulled 0.05 against facing, so it sits behind the
                    // drawn face.
                    ctx.Collider(BandPoint(endAt, ledge / 2f, (fy + cy) / 2f, n, a, halfPerp) - facing * 0.05f, Abs(a * Inset) + Vector3.up * R + Abs(n * ledge), 0f);
                }
                // the lower two storeys get a doorway in the middle of the back wall
                var used = new List<(float, float)>();
                var doorways = new List<float>();
                // Only levels 1 and 2 get a doorway. A 5 m slot is reserved for it, wider than the
                // 3.4 m wall gap, to keep other features away.
                bool hasDoorway = level <= 2;
                if (hasDoorway)
                {
                    doorways.Add(0f);
                    used.Add((0f, 5f));
                }
                float fakeW = 1.5f, fakeH = 3.2f, fakeD = 0.05f;
                var fakeDoors = new List<float>();
                // The band gets one fake door 55% of the time and two otherwise. After 12 failed
                // tries it may have fewer. Each slot adds a 0.8 margin to the door width.
                int fakeCount = Roll(rng) < 0.55f ? 1 : 2;
                for (int tries = 0; fakeDoors.Count < fakeCount && tries < 12; tries++)
                {
                    float at = Range(lo + 1.5f, hi - 1.5f, rng);
                    if (SlotFree(at, fakeW + 0.8f, used))
                    {
                        fakeDoors.Add(at);
                        used.Add((at, fakeW + 0.8f));
                    }
                }
                var gaps = new List<(float, float, float)>();
                foreach (float dc in doorways) gaps.Add((dc - doorHalf, dc + doorHalf, 3.6f));
                // Gaps are sorted along the band so that each wall run goes from the end of the
                // previous gap to the start of the next. With no doorway there is a single run
                // from lo to hi.
                gaps.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                float runFrom = lo;
                foreach (var (g0, g1, gh) in gaps)
                {
                    BandWallRun(ctx, runFrom, g0, wall, trim, fy, cy, bt, bh, n, a, halfPerp);
                    // The header fills the space above a gap, from fy + gap height up to the
                    // ceiling.
                    BandWallHeader(wall, g0, g1, Inset, fy + gh, cy, fy, n, a, halfPerp);
                    runFrom = g1;
                }
                BandWallRun(ctx, runFrom, hi, wall, trim, fy, cy, bt, bh, n, a, halfPerp);
                if (hasDoorway) ChasmUpperDoorway(ctx, side, level, fy, wk, ck, ref doorCount);
                // fake doors on the back wall
                var face = new WallFace { O = BandPoint(0f, Inset, fy, n, a, halfPerp), N = n, A = a, Len = hi - lo, Perimeter = true };
                var style = FeatureFactory.FakeDoorStyle(ctx);
                foreach (float fd in fakeDoors)
                {
                    // The door box sits half its depth out from the wall and half its height up.
                    Vector3 fc = face.Point(fd, fakeD * 0.5f, fakeH * 0.5f);
                    Vector3 fs = new Vector3(fakeW, fakeH, fakeD);
                    UM(style.Item2).SolidBox(fc, fs, WallPlan.Yaw(a), 1f, true, false);
                    FeatureFactory.FaceQuad(UM(style.Item1), face, fd - fakeW * 0.5f, fd + fakeW * 0.5f, 0f, fakeH, fakeD + 0.002f, true);
                    ctx.Collider(fc, fs, WallPlan.Yaw(a));
                    TrimBuilder.Frame(UM("home_trim"), face, fd, fakeW, 0f, fakeH, false, 0.006f);
                    bool metal = Roll(rng) < 0.5f;
                    // The handle sits PlanTh in from the door's +along edge, 1.27 m up. It is
                    // metal half the time; otherwise it uses the style's third material.
                    FeatureFactory.HouseHandle(UM(metal ? "furn_metal" : style.Item3), face, fd + fakeW * 0.5f - PlanTh, 1.27f, fakeD, metal, -1f, 1f);
                }
                // Platform cans are sized with BlastDoorW and set 0.8 short of the ledge. They
                // record their footprints in solids.
                BandCans(ctx, can, canTrim, cy, lo, hi, BlastDoorW, ledge - 0.8f, true, ref cans, rng, n, a, halfPerp, solids);
                // partitions: shelf blocks, free walls (sometimes with a return) and pillars
                int featureCount = Roll(rng) < 0.2f ? 2 : Roll(rng) < 0.6f ? 3 : 4;
                for (int made = 0, tries = 0; made < featureCount && tries < 14; tries++)
                {
                    double pick = Roll(rng);
                    // The pick chooses a shelf block 40% of the time, a free wall 30% and a pillar
                    // 30%. A rejected slot uses a try without counting as made.
                    if (pick < 0.4)
                    {
                        float w = Roll(rng) < 0.4f ? Range(1f, 1.8f, rng) : Range(0.55f, 0.9f, rng);
                        float d = Roll(rng) < 0.4f ? Range(1f, 1.6f, rng) : Range(0.55f, 0.9f, rng);
                        float c = Range(lo + 1f, hi - 1f, rng);
                        if (!SlotFree(c, w, used)) continue;
                        float outer = Range(ledge - 2.6f, ledge - 0.45f, rng);
                        // The block's inner face is held at least about 0.7 in from the back wall.
                        float inner = Mathf.Max(0.70000005f, outer - d);
                        BandPartition(ctx, wk, c - w / 2f, c + w / 2f, inner, outer, fy, cy, n, a, halfPerp, solids);
                        used.Add((c, w));
                    }
                    else if (pick < 0.7)
                    {
                        float w = Range(2.5f, 6.5f, rng);
                        float c = Range(lo + 1f, hi - 1f, rng);
                        if (!SlotFree(c, w, used)) continue;
                        float depth = Range(1.6f, ledge - 1.6f, rng);
                        float th = Range(0.25f, 0.5f, rng);
                        BandPartition(ctx, wk, c - w / 2f, c + w / 2f, depth, depth + th, fy, cy, n, a, halfPerp, solids);
                        if (Roll(rng) < 0.6f)
                        {
                            // The return piece sits at one end of the free wall and runs from the
                            // back wall out to the free wall, forming an L.
                            float ret = Roll(rng) < 0.5f ? c - w / 2f : c + w / 2f - th;
                            BandPartition(ctx, wk, ret, ret + th, Inset, depth, fy, cy, n, a, halfPerp, solids);
                        }
                        used.Add((c, w));
                    }
                    else
                    {
                        float w = Range(0.25f, 0.45f, rng);
                        float c = Range(lo + 1f, hi - 1f, rng);
                        if (!SlotFree(c, w, used)) continue;
                        BandPartition(ctx, wk, c - w / 2f, c + w / 2f, Inset, Range(2f, ledge - 1.1f, rng), fy, cy, n, a, halfPerp, solids);
                        used.Add((c, w));
                    }
                    features++;
                    made++;
                }
                // walls and pillars along the open edge
                int edgeCount = 2 + (Roll(rng) < 0.55f ? 1 : 0) + (Roll(rng) < 0.2f ? 1 : 0);
                for (int made = 0, tries = 0; made < edgeCount && tries < 14; tries++)
                {
                    if (Roll(rng) < 0.5f)
                    {
                        float w = Range(ClosetDoorW, 4f, rng);
                        float c = Range(lo + 1f, hi - 1f, rng);
                        if (!SlotFree(c, w, used)) continue;
                        // Edge walls stand within 0.35–1.3 of the ledge edge, so they sit near the
                        // shaft rather than near the back wall.
                        float outer = Range(ledge - 1.3f, ledge - 0.35f, rng);
                        float th = Range(0.25f, 0.5f, rng);
                        BandPartition(ctx, wk, c - w / 2f, c + w / 2f, outer - th, outer, fy, cy, n, a, halfPerp, solids);
                        used.Add((c, w));
                    }
                    else
                    {
                        float w = Range(0.25f, 0.5f, rng);
                        float c = Range(lo + 1f, hi - 1f, rng);
                        if (!SlotFree(c, w, used)) continue;
                        BandPartition(ctx, wk, c - w / 2f, c + w / 2f, Inset, Range(ledge - 0.9f, ledge - 0.3f, rng), fy, cy, n, a, halfPerp, solids);
                        used.Add((c, w));
                    }
                    features++;
                    made++;
                }
                // furniture, clear of the doorway, of each other and of the partitions
                int furnCount = Roll(rng) < 0.2f ? 0 : Roll(rng) < 0.6f ? 1 : 2;
                var placed = new List<Vector2>();
                for (int tries = 0; placed.Count < furnCount && tries < 20; tries++)
                {
                    // sp.x is the position along the band and sp.y is the depth from the back
                    // wall, in the same terms as the solids rectangles.
                    Vector2 sp = new Vector2(Range(lo + 1.5f, hi - 1.5f, rng), Range(1.4f, ledge - 1.1f, rng));
                    // Furniture is kept out of 2.7 m either side of the doorway centre, but only
                    // on levels that have one.
                    if (Mathf.Abs(sp.x) < 2.7f && hasDoorway) continue;
                    if (placed.Exists(q => (q - sp).magnitude < 2.5f)) continue;
                    // Furniture keeps a 0.9 margin around every partition or can footprint.
                    if (solids.Exists(rc => sp.x > rc.xMin - 0.9f && sp.x < rc.xMax + 0.9f && sp.y > rc.yMin - 0.9f && sp.y < rc.yMax + 0.9f)) continue;
                    double pick = Roll(rng);
                    FurniturePiece piece = pick < 0.3 ? HomeSeating.Armchair(ctx)
                        : pick < 0.5 ? LoungePieces.FloorLamp(ctx, false)
                        : pick < 0.68 ? HomePieces.Bookshelf(ctx)
                        : pick < 0.84 ? OldPieces.Nightstand(ctx)
                        : HomeSeating.Couch(ctx);
                    // A null or empty piece uses up a try without being placed.
                    if (piece == null || piece.IsEmpty) continue;
                    Vector3 wp = BandPoint(sp.x, sp.y, 0f, n, a, halfPerp);
                    // Each piece stands at floor height fy with a random yaw.
                    FurnitureFactory.PlaceFixed(ctx, piece, new Vector2(wp.x, wp.z), Range(0f, 360f, rng), fy, true);
                    placed.Add(sp);
                    features++;
                }
            }
        }
    }
}
