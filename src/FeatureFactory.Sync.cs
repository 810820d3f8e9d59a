/*
 * Builds the contents of one entrance tile. SyncEntrance is the entry point: it adds the wall
 * cladding, wall signs, braced columns and roof trusses first, then the furniture, props, cables,
 * breaker slot, ping device and AI nodes into the TileBuildContext. The helpers either write
 * geometry into shared named meshes from ctx.Mesh or add child objects under the tile. SyncProp,
 * SyncBreaker and BracedColumn also mark their floor area as Blocked in ctx.Grid. Coordinates are
 * tile-local, laid out symmetrically about the origin in x/z. Several helpers take an inward
 * normal n, derive the along-wall direction (n.y, -n.x) from it, and turn it into a yaw with Yaw.
 */
using DunGen;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        private static void SyncEntrance(TileBuildContext ctx)
        {
            // An empty object named by SyncLightMark goes under the tile root; passing false keeps
            // its local transform at identity.
            var lights = new GameObject(SyncLightMark); lights.transform.SetParent(ctx.Root.transform, false);
            // ceil is the midpoint of halfW and tableZ, (5.05 + 8.49) / 2 = 6.77, and serves as
            // the x offset of the table (+x) and the rack row (-x). doorY is only used below as a
            // scale factor on depths.
            float inset = 0.18f, halfW = 5.05f, backZ = SyncWall - inset, tableZ = 8.49f, ceil = (halfW + tableZ) / 2f, doorY = 1.35f;
            SyncCladding(ctx); BranchSigns(ctx);
            // Each side/end pair adds two columns, giving eight in all: four at x = ±4.82 near the
            // ±z back walls, and four mirrored onto the ±x walls.
            foreach (float side in new[] { -1, 1 })
                foreach (float end in new[] { -1, 1 })
                { BracedColumn(ctx, new Vector2(side * (5f - inset), end * backZ)); BracedColumn(ctx, new Vector2(side * backZ, end * (5f - inset))); }
            Trusses(ctx);
            foreach (float side in new[] { -1f, 1f })
            {
                var counter = SyncPieces.Counter(ctx, side < 0f);
                // The counter is pulled in from the wall by 1.35 times its half depth plus 0.07,
                // then turned 180° to face into the room.
                var face = new Vector2(side * 2.95f, SyncWall - counter.HalfZ * doorY - 0.07f);
                FurnitureFactory.PlaceFixed(ctx, counter, face, 180);
                FurnitureFactory.PlaceFixed(ctx, OfficePieces.Chair(ctx), face + new Vector2(0, -1.25f), ctx.Range(-25, 25));
                // Each switchgear row stands on the x = ±5 line at z = Ridge and faces -side,
                // which is toward the room centre.
                SwitchgearRow(ctx, new Vector2(side * 5f, Ridge), new Vector2(-side, 0));
            }
            foreach (float side in new[] { -1f, 1f })
            {
                // The -x side gets a single server-rack marker. The +x side gets a bank of five
                // lockers, whose footprint is marked by hand because BuildLockers is given only a
                // position and direction.
                if (side < 0f) SyncProp(ctx, "ServerRack5", new Vector2(side * 5f, -5.88f), new Vector2(-side, 0), 5.3f, 1.05f, 3.2f);
                else
                {
                    BuildLockers(ctx, 5, new Vector3(4.98f, 0.01f, -7.05f), Vector3.left, 90);
                    var lockerFootprint = Rect.MinMaxRect(4.25f, -8.85f, 5f, -5.25f);
                    // Adding the rectangle to Footprints as well as the grid records the locker
                    // bank alongside the other placed footprints.
                    ctx.Grid.Mark(lockerFootprint, Cell.Blocked); ctx.Footprints.Add(lockerFootprint);
                }
                SyncProp(ctx, "Container", new Vector2(side * 3.2f, -8.849999f), new Vector2(0, 1), 1.2f, 0.8f, 1.2f);
            }
            SyncTable(ctx, new Vector2(ceil, 5f), new Vector2(0, -1), new[] { "deck", "monitor", "scope" }, true);
            FurnitureFactory.PlaceFixed(ctx, OfficePieces.Chair(ctx), new Vector2(ceil + 0.1f, 5f - 0.8f * doorY - 0.55f), 170);
            SyncBreaker(ctx, new Vector3(SyncWall, 0, -3.4f), Vector3.left);
            foreach (float x in new[] { 5.9f, 7.55f }) SyncProp(ctx, "Container", new Vector2(x, -5f), new Vector2(0, 1), 1.5f, 0.95f, 1.5f);
            RackRow(ctx, new Vector2(-ceil, 5f), new Vector2(0, -1));
            foreach (var x in new[] { -5.6f, -6.25f }) FurnitureFactory.PlaceFixed(ctx, SyncPieces.Pedestal(ctx), new Vector2(x, -4.58f));
            FurnitureFactory.PlaceFixed(ctx, StoragePieces.CardboardStack(ctx, 3), new Vector2(-7.6f, -4.5f), ctx.Range(-8, 8));
            FurnitureFactory.PlaceFixed(ctx, StoragePieces.CardboardStack(ctx, 1), new Vector2(-8.3f, -4.45f), ctx.Range(FireRoomOpeningW, 30f));
            PingLever(ctx, new Vector3(-8.844999f, 0, -2.9f), Vector3.right);
            foreach (float side in new[] { -1f, 1f })
            {
                // The long floor cable runs only on the -x side. The short cable near the back
                // wall is laid on both sides with different seeds, so the two jitters differ.
                if (side < 0f) SyncCable(ctx, new Vector3(side * 4.16f, 0.32f, 5.45f), new[] { new Vector2(side * 3.7f, NookOpenW), new Vector2(side * 3f, 3.2f), new Vector2(side * 1.6f, 1f), new Vector2(side * 2.7f, -1.6f), new Vector2(side * 3.65f, -3.7f) }, new Vector3(side * 3.92f, 0.38f, -3.9f), 81);
                SyncCable(ctx, new Vector3(side * 3.4f, 0.55f, 8.05f), new[] { new Vector2(side * 3.45f, 7.55f), new Vector2(side * 3.85f, 7.1f) }, new Vector3(side * 4.16f, 0.28f, 6.95f), side < 0 ? 83 : 85);
            }
            SyncCable(ctx, new Vector3(7.9f, 0.9f, 4.2f), new[] { new Vector2(7.95f, 3.75f), new Vector2(8.1f, 1.8f), new Vector2(8.5f, -0.6f), new Vector2(8.82f, -2.6f) }, new Vector3(8.86f, 1.25f, -2.95f), 84);
            // The ping device hangs centred, 0.8 below the tile height.
            SyncPing.Build(ctx, new Vector3(0, ctx.H - 0.8f, 0));
            // Five navigation nodes are placed, one at the centre and four 6 units out on the
            // axes, all at height TbSlab and tagged "AINode".
            foreach (var n in new[] { (0f, 6f), (6f, 0f), (-6f, 0f), (0f, -6f), (0f, 0f) })
                ctx.Child("AINode_SyncEntrance", new Vector3(n.Item1, TbSlab, n.Item2)).tag = "AINode";
        }

        private static void SyncCladding(TileBuildContext ctx)
        {
            // UVs scale with world size, one texture repeat per 2.9 units across and 6.09 up, so
            // neighbouring panels tile without stretching.
            Vector2 Uv(float a, float y) => new Vector2(a / 2.9f, y / 6.09f);
            var m = ctx.Mesh("async_concrete"); float top = ctx.H, plateTop = 4.64f;
            // Each entry is an inward wall normal, the half-width g of that wall's opening and the
            // opening's header height. The fourth entry (normal +z, the -z wall) has a wider,
            // lower opening than the other three.
            foreach (var wall in new[] { (new Vector2(0, -1), 1.7f, FrontDoorTop), (new Vector2(-1, 0), 1.7f, FrontDoorTop),
                                         (new Vector2(1, 0), 1.7f, FrontDoorTop), (new Vector2(0, 1), 1.75f, 3.32f) })
            {
                var n = wall.Item1; float g = wall.Item2, h = wall.Item3;
                var along = new Vector2(n.y, -n.x); Vector3 nn = new(n.x, 0, n.y);
                // P maps a position along the wall (a), a height (y) and an inset (l) to tile
                // space. The inset is measured inward from the wall plane at distance SyncWall.
                Vector3 P(float a, float y, float l) { var q = -n * (SyncWall - l) + along * a; return new(q.x, y, q.y); }
                void Front(float a0, float a1, float y0, float y1) =>
                    m.Quad(P(a0, y0, 0.05f), P(a0, y1, 0.05f), P(a1, y1, 0.05f), P(a1, y0, 0.05f), nn, Uv(a0, y0), Uv(a0, y1), Uv(a1, y1), Uv(a1, y0));
                Vector3 side = new(along.x, 0, along.y);
                // Three front quads surround the opening: two full-height panels out to ±4.64 and
                // a header above h, all set 0.05 inward.
                Front(-plateTop, -g, 0, top); Front(g, plateTop, 0, top); Front(-g, g, h, top);
                // The two jamb quads and the soffit close the 0.05 gap between the wall plane and
                // the cladding face. Each normal points into the opening, and the soffit faces
                // down.
                m.Quad(P(-g, 0, 0), P(-g, h, 0), P(-g, h, .05f), P(-g, 0, .05f), side, Uv(-g, 0), Uv(-g, h), Uv(-g + .05f, h), Uv(-g + .05f, 0));
                m.Quad(P(g, 0, .05f), P(g, h, .05f), P(g, h, 0), P(g, 0, 0), -side, Uv(g, 0), Uv(g, h), Uv(g - .05f, h), Uv(g - .05f, 0));
                m.Quad(P(-g, h, .05f), P(-g, h, 0), P(g, h, 0), P(g, h, .05f), Vector3.down, Uv(-g, h), Uv(-g, h + .05f), Uv(g, h + .05f), Uv(g, h));
            }
        }

        private static void BranchSigns(TileBuildContext ctx)
        {
            var signs = ctx.Child("SyncBranchSigns"); float y = 4.02f; int index = 0;
            // Only three walls get signs: the +z wall and both x walls, placed 8.82 from the
            // centre at height 4.02.
            foreach (var n in new[] { new Vector2(0, -1), new Vector2(-1, 0), new Vector2(1, 0) })
            {
                var along = new Vector2(n.y, -n.x); Vector2 c = -n * 8.82f; Vector3 p = new(c.x, y, c.y), nn = new(n.x, 0, n.y);
                // The backing box is 1.76 along the wall, 0.38 high and 0.03 deep. The dimension
                // order is chosen by whether the wall runs along x.
                var cabinet = ctx.Mesh("async_cabinet_dark"); cabinet.SolidBox(p - nn * 0.015f, Mathf.Abs(along.x) > .5f ? new Vector3(1.76f, 0.38f, .03f) : new Vector3(.03f, .38f, 1.76f), 0, 1, true, true);
                var off = ctx.Child("Sign" + index++, parent: signs);
                foreach (var k in new[] { 'A', 'B', 'C' })
                {
                    var st = ctx.Child(k.ToString(), parent: off);
                    // The quad sits 0.002 in front of the backing. Despite its name, up is
                    // horizontal (world up crossed with -nn), so L0SoffitDrop sets the sign's
                    // half-width and 0.16 its half-height.
                    var prism = new MeshBuilder(); Vector3 center = p + nn * .002f, up = Vector3.Cross(Vector3.up, -nn);
                    prism.Quad(center - up * L0SoffitDrop - Vector3.up * 0.16f, center - up * L0SoffitDrop + Vector3.up * 0.16f,
                               center + up * L0SoffitDrop + Vector3.up * 0.16f, center + up * L0SoffitDrop - Vector3.up * 0.16f,
                               nn, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                    // All three letter variants get identical quads in the same spot. They differ
                    // only in their child names, built from BranchSignKey, which SyncBranchSigns
                    // works with on the parent.
                    var mesh = ctx.Child("Mesh_" + AsyncTextures.BranchSignKey(k), parent: st);
                    mesh.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(prism.ToMesh("BR_BranchSign_" + k)); mesh.AddComponent<MeshRenderer>();
                }
            }
            signs.AddComponent<SyncBranchSigns>();
        }

        private static void SwitchgearRow(TileBuildContext ctx, Vector2 face, Vector2 n)
        {
            float w = 1.08f, depth = 0.81000006f; var along = new Vector2(n.y, -n.x);
            // Three units are centred on face and pushed out by half their depth plus 0.03.
            // Spacing is w + DecalLift, so i = 0, 1, 2 sit at -1, 0 and +1 times that step.
            for (int i = 0; i < 3; i++) FurnitureFactory.PlaceFixed(ctx, SyncPieces.Switchgear(ctx, i), face + n * (depth / 2 + 0.03f) + along * ((i - 1) * (w + DecalLift)), Yaw(n));
        }

        // Floor cable between two raised ports: drops down a riser, runs a jittered spline along the floor, then rises into the target.
        private static void SyncCable(TileBuildContext ctx, Vector3 from, Vector2[] floor, Vector3 to, int seed)
        {
            // The spline's control points are the source port, the floor points and the target
            // port, all projected onto x/z.
            var list = new List<Vector2> { new(from.x, from.z) }; list.AddRange(floor); list.Add(new Vector2(to.x, to.z));
            var path = new List<Vector3>();
            void Riser(Vector3 top, bool down)
            {
                // A riser keeps the port's x/z and runs vertically: from the port height to 0.122,
                // then down a quarter-sine to 0.022. With i = 1, sin(π/8) ≈ 0.383 gives y ≈ 0.071,
                // and i = 4 reaches 0.022. Reversing the list turns the drop into a rise for the
                // target end.
                var q = new List<Vector3> { top, new Vector3(top.x, Mathf.Max(0.122f, 0.102f), top.z) };
                for (int i = 1; i <= 4; i++) { float t = i / 4f * Mathf.PI / 2; q.Add(new Vector3(top.x, 0.022f + 0.08f * (1 - Mathf.Sin(t)), top.z)); }
                if (!down) q.Reverse(); path.AddRange(q);
            }
            Riser(from, true);
            var rng = new System.Random(seed);
            for (int part = 0; part < list.Count - 1; part++)
                for (int i = 1; i < 8; i++)
                {
                    float s = i / 8f;
                    // This is Catmull-Rom with clamped ends: the first and last segments reuse
                    // their end point as the missing neighbour. At s = 0 the formula gives p1, and
                    // at s = 1 it gives p2.
                    var p0 = list[Mathf.Max(0, part - 1)]; var p1 = list[part]; var p2 = list[part + 1]; var p3 = list[Mathf.Min(list.Count - 1, part + 2)];
                    var p = 0.5f * (2f * p1 + (-p0 + p2) * s + (2f * p0 - 5f * p1 + 4f * p2 - p3) * s * s + (-p0 + 3f * p1 - 3f * p2 + p3) * s * s * s);
                    // Only s = 1/8 to 7/8 is sampled, so knots are never emitted. Jitter is ±0.015
                    // in x and is skipped on the first and last segments, so the floor run lines
                    // up with the risers. Random numbers are drawn only for middle segments, so
                    // changing the point count shifts the pattern.
                    float jitter = part == 0 || part == list.Count - 2 ? 0 : ((float)rng.NextDouble() - 0.5f) * 0.03f;
                    path.Add(new Vector3(p.x + jitter, 0.022f, p.y));
                }
            Riser(to, false);
            ctx.Mesh("furn_rubber").SweepTube(path, 0.011f * 2f, 10, true, true);
        }

        private static void SyncCable(TileBuildContext ctx, Vector2[] pts, int seed)
        {
            // In this variant there are no risers. Samples start at s = 0, so each knot is
            // included and jittered. Only the final point is appended without jitter.
            var path = new List<Vector3>(); var rng = new System.Random(seed);
            for (int part = 0; part < pts.Length - 1; part++)
                for (int i = 0; i < 8; i++)
                {
                    float s = i / 8f;
                    var p0 = pts[Mathf.Max(0, part - 1)]; var p1 = pts[part]; var p2 = pts[part + 1]; var p3 = pts[Mathf.Min(pts.Length - 1, part + 2)];
                    var p = 0.5f * (2f * p1 + (-p0 + p2) * s + (2f * p0 - 5f * p1 + 4f * p2 - p3) * s * s + (-p0 + 3f * p1 - 3f * p2 + p3) * s * s * s);
                    path.Add(new Vector3(p.x + (((float)rng.NextDouble() - 0.5f) * 0.03f), 0.022f, p.y));
                }
            var to3 = pts[pts.Length - 1]; path.Add(new Vector3(to3.x, 0.022f, to3.y));
            ctx.Mesh("furn_rubber").SweepTube(path, 0.011f * 2f, 10, true, true);
        }

        /// <summary>
        /// Converts a floor direction to a yaw in degrees about y: (0,1) gives 0, (1,0) gives 90,
        /// (0,-1) gives 180, and (-1,0) gives -90.
        /// </summary>
        private static float Yaw(Vector2 n) => Mathf.Atan2(n.x, n.y) * Mathf.Rad2Deg;

        private static void RackRow(TileBuildContext ctx, Vector2 face, Vector2 n, int count = 3)
        {
            float w = 1.08f; var along = new Vector2(n.y, -n.x);
            // Racks are centred on face with a pitch of 1.09. With count = 3 the offsets are
            // -1.09, 0 and +1.09. Each rack is pushed 0.57 out along n.
            for (int i = 0; i < count; i++) FurnitureFactory.PlaceFixed(ctx, AsyncPieces.EquipmentRack(ctx), face + n * (w / 2 + 0.03f) + along * ((i - (count - 1) / 2f) * (w + 0.01f)), Yaw(n));
        }

        private static void SyncBreaker(TileBuildContext ctx, Vector3 wall, Vector3 n)
        {
            var h = ctx.Child(BreakerSlotName, wall); h.transform.localRotation = Quaternion.LookRotation(n, Vector3.up);
            var prop = h.AddComponent<GlobalProp>();
            // The DunGen GlobalProp weights are set very high on both the main and branch paths,
            // and the flat depth curve keeps them equal at every depth. This favours the slot when
            // DunGen picks a prop for BreakerPropId.
            prop.PropGroupID = BreakerPropId; prop.MainPathWeight = prop.BranchPathWeight = 100000;
            prop.DepthWeightScale = AnimationCurve.Constant(0, 1, 1);
            ctx.Child("Spawner", parent: h).AddComponent<SpawnSyncedObject>();
            var o = wall + n * 0.8f;
            // A 2×2 cell area centred 0.8 in front of the wall is blocked so nothing is placed in
            // front of the breaker.
            ctx.Grid.Mark(new Rect(o.x - 1, o.z - 1, 2, 2), Cell.Blocked);
        }

        private static void Trusses(TileBuildContext ctx)
        {
            var metal = ctx.Mesh("furn_metal"); ctx.Mesh("async_cabinet_dark"); ctx.Mesh("async_panel");
            // Each truss is 0.5 deep, with chords ±0.16 either side of its centre line. Trusses
            // span ±8.72 and sit at ±4.82.
            float ceiling = ctx.H - 0.02f, a = 0.5f, b = 0.16000001f, half = 8.719999f, off = 4.82f, bottom = ceiling - a;
            foreach (bool alongZ in new[] { true, false })
            {
                Vector3 Size(float len, float @as, float at) => alongZ ? new(at, @as, len) : new(len, @as, at);
                foreach (float s in new[] { -1f, 1f })
                {
                    Vector3 P(float a, float z, float side) => alongZ ? new(s * off + side, z, a) : new(a, z, s * off + side);
                    // Trusses running along x are dropped 0.06 so their chords pass below those
                    // running along z where they cross.
                    float q = alongZ ? 0 : 0.06f;
                    foreach (float side in new[] { -b, b })
                        foreach (float y in new[] { ceiling - 0.025f - q, bottom + 0.025f - q })
                            metal.SolidBox(P(0, y, side), Size(2 * half, 0.05f, 0.05f), 0, 1, true, true);
                    // Bays are close to 0.6 wide but divide the span exactly: 17.44 / 0.6 rounds
                    // to 29 bays of about 0.601.
                    int bays = Mathf.RoundToInt(2 * half / 0.6f); float d = 2 * half / bays;
                    for (int i = 0; i <= bays; i++)
                    {
                        float x = -half + i * d;
                        metal.SolidBox(P(x, (ceiling + bottom) / 2 - q, 0), Size(0.04f, a - 0.05f, 2 * b), 0, 1, false, false);
                        // The last vertical closes the truss, and there is no diagonal after it.
                        // Diagonals switch direction by bay parity, which forms a zigzag.
                        if (i == bays) break;
                        foreach (float side in new[] { -b, b })
                        { metal.Tube(P(x, (i & 1) == 0 ? bottom + 0.05f - q : ceiling - 0.05f - q, side), P(x + d, (i & 1) == 0 ? ceiling - 0.05f - q : bottom + 0.05f - q, side), 0.014f, 6, true); }
                    }
                }
            }
        }

        private static void SyncProp(TileBuildContext ctx, string mesh, Vector2 face, Vector2 n, float w, float d, float h)
        {
            var at = face + n * 0.03f;
            // The prop is a marker object named by VanillaProps.Marker. It stands 0.03 in front of
            // face on the floor and looks along n.
            ctx.Child(VanillaProps.Marker(mesh, w, d, h), new Vector3(at.x, 0, at.y), null, null).transform.localRotation = Quaternion.LookRotation(new Vector3(n.x, 0, n.y), Vector3.up);
            var center = at + n * (d / 2);
            // The blocked rectangle extends d from the marker along n, with width w across it.
            // Half-sizes swap when n runs along x. For a Container at face (3.2, -8.85) with n =
            // (0,1), w = 1.2 and d = 0.8, it covers x 2.6 to 3.8 and z -8.82 to -8.02.
            bool sideways = Mathf.Abs(n.x) > .5f; float hx = sideways ? d / 2 : w / 2, hz = sideways ? w / 2 : d / 2;
            ctx.Grid.Mark(new Rect(center.x - hx, center.y - hz, 2 * hx, 2 * hz), Cell.Blocked);
        }

        // Table and its gear are placed as one piece; its spots become scrap points.
        private static void SyncTable(TileBuildContext ctx, Vector2 face, Vector2 n, string[] gear, bool tape = false)
        {
            var f = SyncPieces.TableWithGear(ctx, gear, SyncTableLen, SyncTableDepth, tape);
            var c = FurnitureFactory.PlaceFixed(ctx, f, face + n * 0.57f, Yaw(n));
            // c is the table's placement matrix, so the gear spots must go through it to reach
            // tile space.
            foreach (var spot in f.Spots) ctx.AddScrapPoint(c.MultiplyPoint3x4(spot.Pos), spot.Kind, true, 1.5f);
        }

        private static void BracedColumn(TileBuildContext ctx, Vector2 at)
        {
            var m = ctx.Mesh("furn_metal"); float h = ctx.H, r = 0.18f, w = 0.06f, mid = r - w / 2; var o = new Vector3(at.x, 0, at.y);
            // A square base plate and cap plate, each 0.36 wide, close the column. Two sets of
            // thin 0.06 strips pair up at each corner into angle-shaped flanges, and four short
            // tubes at the base stand in for bolts.
            m.SolidBox(o + new Vector3(0, 0.02f, 0), new Vector3(0.36f, 0.04f, 0.36f), 0, 1, true, false);
            m.SolidBox(o + new Vector3(0, h - 0.02f, 0), new Vector3(0.36f, 0.04f, 0.36f), 0, 1, false, true);
            foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f }) m.SolidBox(o + new Vector3(sx * mid, h / 2, sz * (r - 0.004f)), new Vector3(w, h, 0.008f), 0, 1, false, false);
            foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f }) m.SolidBox(o + new Vector3(sx * (r - 0.004f), h / 2, sz * mid), new Vector3(0.008f, h, w), 0, 1, false, false);
            foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f }) m.Tube(o + new Vector3(sx * (r - 0.03f), 0.04f, sz * (r - 0.03f)), o + new Vector3(sx * (r - 0.03f), 0.07f, sz * (r - 0.03f)), 0.012f, 6, true);
            // Bands are spaced evenly between 0.15 and h - 0.15, with at least two gaps. For
            // example, a height of 4.5 gives 4.2 / 1.05 = 4 gaps of 1.05.
            int seams = Mathf.Max(2, Mathf.RoundToInt((h - 0.3f) / 1.05f)); float pitch = (h - 0.3f) / seams;
            for (int i = 0; i <= seams; i++)
            {
                float y = 0.15f + i * pitch;
                foreach (float sx in new[] { -1f, 1f }) m.SolidBox(o + new Vector3(0, y, sx * r), new Vector3(0.36f, 0.04f, 0.012f), 0, 1, true, true);
                foreach (float sz in new[] { -1f, 1f }) m.SolidBox(o + new Vector3(sz * r, y, 0), new Vector3(0.012f, 0.04f, 0.36f), 0, 1, true, true);
                // The top band has no bay above it. Every other gap gets an X brace on all four
                // faces.
                if (i == seams) break;
                float y0 = y, y1 = y + pitch;
                foreach (float sz in new[] { -1f, 1f }) { m.Tube(o + new Vector3(-mid, y0, sz * r), o + new Vector3(mid, y1, sz * r), 0.012f, 6, true); m.Tube(o + new Vector3(mid, y0, sz * r), o + new Vector3(-mid, y1, sz * r), 0.012f, 6, true); }
                foreach (float sx in new[] { -1f, 1f }) { m.Tube(o + new Vector3(sx * r, y0, -mid), o + new Vector3(sx * r, y1, mid), 0.012f, 6, true); m.Tube(o + new Vector3(sx * r, y0, mid), o + new Vector3(sx * r, y1, -mid), 0.012f, 6, true); }
            }
            ctx.Collider(o + new Vector3(0, h / 2, 0), new Vector3(0.36f, h, 0.36f));
            // The blocked square is the 0.36 column widened by 0.1 on each side, so 0.56 across.
            ctx.Grid.Mark(new Rect(at.x - r - 0.1f, at.y - r - 0.1f, 0.56f, 0.56f), Cell.Blocked);
        }
    }
}
