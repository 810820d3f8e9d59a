/*
 * Builds three furniture heaps by dropping pieces one after another onto a shared height grid, and
 * keeps each heap in a static cache after it is first built. All builds each heap through Build,
 * which feeds a fixed list of placements into a Heap. Order matters there: pieces placed later can
 * rest on the tops recorded for earlier ones. Once every piece is placed, Heap.Columns turns the
 * densely sampled surface heights into box colliders. SharedHitbox can replace each cached heap's
 * colliders with three stacked boxes sized from the smallest heap.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // Three heaps of tipped and stacked furniture, built once and reused.
    internal static class FurniturePiles
    {
        /// <summary>
        /// Filled only while empty. If every heap comes out null or empty, it stays empty and the
        /// next call to All tries again.
        /// </summary>
        private readonly static List<FurniturePiece> built = new();

        internal const int Count = 3;
        private const int Floor = 0;
        private const int Rest = 1;
        private const int Sink = 2;

        /// <summary>
        /// Returns the cached list itself, not a copy, and ctx is only consulted on the call that
        /// actually builds. Null or empty heaps are skipped with no placeholder, so the list can
        /// hold fewer than Count entries.
        /// </summary>
        internal static List<FurniturePiece> All(TileBuildContext ctx)
        {
            if (built.Count == 0)
            {
                // Indices 0 and 1 pick their own layouts in Build, and index 2 falls to the
                // default case.
                for (var i = 0; i < Count; i++)
                {
                    var p = Build(ctx, i)?.Scale(1.35f);
                    if (p == null || p.IsEmpty) continue;
                    built.Add(p);
                    Plugin.Log.LogInfo(
                        $"[Piles] set heap {i}: {2 * p.HalfX:0.0} x {2 * p.HalfZ:0.0} m, {p.Height:0.0} m tall.");
                }
            }
            return built;
        }

        // One collision shell for all three piles, sized by the smallest of them.
        private static void SharedHitbox()
        {
            // Starting at float.MaxValue lets the first heap's values replace these. Each axis
            // ends at its minimum across heaps, and each minimum can come from a different heap.
            var hx = float.MaxValue;
            var hz = float.MaxValue;
            var h = float.MaxValue;
            foreach (var b in built)
            {
                hx = Mathf.Min(hx, b.HalfX);
                hz = Mathf.Min(hz, b.HalfZ);
                h = Mathf.Min(h, b.Height);
            }
            foreach (var b in built)
            {
                // Hulls and Cols are emptied first, so the three tiers replace whatever each heap
                // carried rather than adding to it.
                b.Hulls.Clear();
                b.Cols.Clear();
                var c = b.BoundsCenter;
                var y = b.Pivot.y;
                // Three tapering tiers rather than one block.
                b.Collide(new Vector3(c.x, y + h * 0.225f, c.z), new Vector3(2 * hx * 0.88f, h * 0.45f, 2 * hz * 0.88f));
                b.Collide(new Vector3(c.x, y + h * 0.6f, c.z), new Vector3(2 * hx * 0.6f, h * 0.3f, 2 * hz * 0.6f));
                b.Collide(new Vector3(c.x, y + h * 0.84f, c.z), new Vector3(2 * hx * 0.32f, h * 0.18f, 2 * hz * 0.32f));
            }
            Plugin.Log.LogInfo($"[Piles] shared hitbox: {2 * hx:0.0} x {2 * hz:0.0} m, {h:0.0} m tall, three tiers.");
        }

        // A wooden crate: body, corner posts, edge rails and two metal straps.
        private static FurniturePiece Crate(float w, float h, float d)
        {
            var p = new FurniturePiece("pile_crate");
            // The body is 2 cm smaller than the crate on every axis, so the posts and rails,
            // placed at the full outline, stand slightly proud of it. The last argument is the
            // edge rounding, which RoundedBox also passes through.
            p.Top("furn_wood", new Vector3(0, h / 2, 0), new Vector3(w - 0.02f, h - 0.02f, d - 0.02f), 0.004f);
            // The posts are inset by half their 5 cm width, so their outer faces sit flush with
            // the crate's outline.
            foreach (var sx in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
                p.Top("furn_wood", new Vector3(sx * (w / 2 - 0.025f), h / 2, sz * (d / 2 - 0.025f)), new Vector3(0.05f, h, 0.05f), 0.006f);
            // Rails run around the bottom and top edges. For each height and side, one rail runs
            // along x at the front or back and one along z at the left or right, giving eight
            // rails.
            foreach (var y in new[] { 0.025f, h - 0.025f })
                foreach (var sz in new[] { -1f, 1f })
                {
                    p.Top("furn_wood", new Vector3(0, y, sz * (d / 2 - 0.025f)), new Vector3(w, 0.05f, 0.05f), 0.006f);
                    p.Top("furn_wood", new Vector3(sz * (w / 2 - 0.025f), y, 0), new Vector3(0.05f, 0.05f, d), 0.006f);
                }
            // Two straps sit 28% of the width either side of centre. Each wraps the front, back
            // and top, offset by half its 8 mm thickness so it lies on the faces.
            foreach (var s in new[] { -0.28f, 0.28f })
            {
                p.Top("furn_metal", new Vector3(s * w, h / 2, d / 2 + 0.004f), new Vector3(0.04f, h, 0.008f), 0.002f);
                p.Top("furn_metal", new Vector3(s * w, h / 2, -d / 2 - 0.004f), new Vector3(0.04f, h, 0.008f), 0.002f);
                p.Top("furn_metal", new Vector3(s * w, h + 0.004f, 0), new Vector3(0.04f, 0.008f, d), 0.002f);
            }
            p.CollideBounds();
            return p;
        }

        // A bar stool: seat, four splayed legs and a brace between each pair.
        private static FurniturePiece BarStool()
        {
            var p = new FurniturePiece("pile_stool");
            p.Cylinder("furn_wood", new Vector3(0, 0.7f, 0), 0.17f, 0.04f);
            for (var i = 0; i < 4; i++)
            {
                // The legs sit at 45, 135, 225 and 315 degrees. Each runs from radius 0.1 under
                // the seat at 0.7 m to radius 0.19 on the floor, so it splays 9 cm outward.
                var a = Mathf.PI / 4 + i * Mathf.PI / 2;
                var top = new Vector3(Mathf.Cos(a) * 0.1f, 0.7f, Mathf.Sin(a) * 0.1f);
                var bot = new Vector3(Mathf.Cos(a) * 0.19f, 0, Mathf.Sin(a) * 0.19f);
                p.Rod("furn_wood", bot, top, 0.016f);
                // The brace joins the point 30% up this leg to the point 30% up the next leg a
                // quarter turn on, so the four braces close a ring.
                var a2 = a + Mathf.PI / 2;
                var bot2 = new Vector3(Mathf.Cos(a2) * 0.19f, 0, Mathf.Sin(a2) * 0.19f);
                p.Rod("furn_wood", Vector3.Lerp(bot, top, 0.3f), Vector3.Lerp(bot2, new Vector3(Mathf.Cos(a2) * 0.1f, 0.7f, Mathf.Sin(a2) * 0.1f), 0.3f), 0.011f, 6);
            }
            p.CollideBounds();
            return p;
        }

        // A piece at a fraction of its size.
        private static FurniturePiece Shrunk(FurniturePiece p, float s) => p?.Scale(s);

        /// <summary>
        /// Each entry gives the piece, its tilt in degrees, x and z before the pull, yaw, mode and
        /// an optional sink. Entries apply in order, so a mode 1 or 2 entry settles only on entries
        /// listed before it, and reordering lines changes the stacks.
        /// </summary>
        private static FurniturePiece Build(TileBuildContext ctx, int n)
        {
            var h = new Heap();
            switch (n)
            {
                case 0:
                    h.Add(Crate(1.00f, 0.95f, 0.80f), Vector3.zero, 0.35f, 0.05f, 0, 0);
                    h.Add(Crate(0.85f, 0.80f, 0.75f), Vector3.zero, -0.55f, 0.55f, 12, 0);
                    h.Add(LoungePieces.Recliner(ctx), new Vector3(-105, 0, 0), -0.95f, -0.35f, 90, 0);
                    h.Add(OfficePieces.FilingCabinet(ctx, 3), new Vector3(0, 0, 90), 0.45f, -0.85f, 0, 0);
                    h.Add(LoungePieces.Armchair(ctx), Vector3.zero, 1.35f, 0.50f, -95, 0);
                    h.Add(Level0Pieces.Chair(ctx), Vector3.zero, -1.2f, 0.75f, 200, 0);
                    // This chair sits at the same spot as the one above, flipped 180 degrees about
                    // x and in mode 1. It therefore comes to rest on top of the upright chair
                    // rather than beside it.
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 0), -1.2f, 0.75f, 200, 1);
                    h.Add(BarStool(), new Vector3(0, 0, 20), -0.35f, -1.05f, 30, 0);
                    h.Add(EntryPieces.CoatStand(ctx), new Vector3(0, 0, 40), 1.05f, -0.55f, 25, 2, 0.08f);
                    // With the 0.6 pull, this couch's z of 1.9 becomes 1.14 m from the middle.
                    h.Add(Level0Pieces.Couch(ctx), Vector3.zero, 0.1f, 1.9f, 180, 0);
                    h.Add(HomePieces.Bookshelf(ctx), new Vector3(7, 0, 0), 0.2f, -1.9f, 0, 0);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 12), -0.95f, -0.35f, 80, 1);
                    h.Add(BarStool(), new Vector3(90, 0, 0), 0.4f, 0.1f, 60, 1);
                    h.Add(HomePieces.CrtTv(ctx), new Vector3(-28, 0, 0), 0.15f, 0.15f, 165, 1);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 10), 0.55f, 0.45f, 40, 1);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(70, 0, 0), -0.35f, -0.25f, 300, 2, 0.14f);
                    h.Add(LoungePieces.FloorLamp(ctx), new Vector3(0, 0, -14), 0.95f, 0.85f, 0, 0);
                    break;
                case 1:
                    h.Add(Crate(1.00f, 0.90f, 0.85f), Vector3.zero, -0.3f, -0.2f, 90, 0);
                    h.Add(OldPieces.Dresser(ctx), new Vector3(0, 0, 3), 0.6f, 0.35f, 180, 0);
                    h.Add(OfficePieces.FilingCabinet(ctx, 4), new Vector3(0, 0, -90), -0.2f, 0.85f, 90, 0);
                    h.Add(LoungePieces.Recliner(ctx), new Vector3(100, 0, 0), 1.05f, -0.6f, 200, 0);
                    h.Add(OldPieces.Nightstand(ctx), new Vector3(0, 0, 6), -1.15f, -0.55f, 70, 0);
                    h.Add(EntryPieces.CoatStand(ctx), new Vector3(0, 0, 40), -0.95f, 0.15f, 115, 2, 0.10f);
                    h.Add(Level0Pieces.Chair(ctx), Vector3.zero, 1.25f, 0.75f, 250, 0);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 0), 1.25f, 0.75f, 70, 1);
                    h.Add(BarStool(), new Vector3(16, 0, 0), 0.25f, -1.15f, 0, 0);
                    h.Add(LoungePieces.Armchair(ctx), Vector3.zero, -1.3f, 0.95f, 140, 0);
                    h.Add(OfficePieces.Desk(ctx, 1.4f, 0.7f, false), Vector3.zero, 0.1f, -2.1f, 0, 0);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 0), 0.3f, -2.1f, 15, 1);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 10), -0.45f, -0.35f, 330, 1);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(0, 0, 0), 0.35f, 0.25f, 120, 2, 0.18f);
                    h.Add(HomePieces.CrtTv(ctx), new Vector3(-22, 0, 0), -0.25f, 0.4f, 200, 1);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 0), 0.55f, -0.3f, 300, 1);
                    h.Add(LoungePieces.FloorLamp(ctx), new Vector3(12, 0, 0), 0.55f, -1.0f, 0, 0);
                    break;
                default:
                    h.Add(Crate(0.95f, 0.9f, 0.80f), Vector3.zero, -0.55f, 0.10f, 5, 0);
                    h.Add(Crate(0.95f, 0.9f, 0.80f), Vector3.zero, 0.50f, 0.20f, -8, 0);
                    h.Add(HomePieces.Bookshelf(ctx), new Vector3(7, 0, 0), 0.05f, -1.9f, 0, 0);
                    h.Add(LoungePieces.Recliner(ctx), new Vector3(-110, 0, 0), 0.20f, 1.05f, 180, 0);
                    h.Add(OfficePieces.FilingCabinet(ctx, 3), new Vector3(0, 0, 90), -1.15f, -0.45f, 90, 0);
                    h.Add(LoungePieces.Armchair(ctx), Vector3.zero, 1.35f, -0.55f, -60, 0);
                    h.Add(Level0Pieces.Chair(ctx), Vector3.zero, -1.2f, 0.75f, 160, 0);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 0), -1.2f, 0.75f, 340, 1);
                    h.Add(BarStool(), new Vector3(0, 0, -18), 1.15f, 0.6f, 0, 0);
                    h.Add(BarStool(), Vector3.zero, -0.6f, -1.2f, 0, 0);
                    h.Add(Level0Pieces.Couch(ctx, red: true), Vector3.zero, -2.2f, 0.1f, 90, 0);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 0), 0.2f, 1.0f, 190, 1);
                    h.Add(OldPieces.Nightstand(ctx), new Vector3(90, 0, 0), 0.6f, -0.35f, 30, 2, 0.12f);
                    h.Add(HomePieces.CrtTv(ctx), new Vector3(-30, 0, 0), -0.3f, 0.2f, 150, 1);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(180, 0, 0), 0.45f, 0.35f, 210, 1);
                    h.Add(Level0Pieces.Chair(ctx), new Vector3(0, 0, 75), -0.65f, -0.35f, 20, 2, 0.12f);
                    h.Add(LoungePieces.FloorLamp(ctx), new Vector3(0, 0, 13), -1.0f, 0.95f, 0, 0);
                    break;
            }
            // Must run after every Add, because it reads the finished solid heights.
            h.Columns();
            return h.P;
        }

        // Lays pieces out on a grid of cells and drops each one onto the floor or
        // onto what is already under it.
        private sealed class Heap
        {
            /// <summary>
            /// The grid is 100 by 100 cells of 5 cm each, covering -2.5 to 2.5 m on x and z around
            /// the heap's middle. MaxH caps how high any placed piece may reach.
            /// </summary>
            const float cell = 0.05f, half = 2.5f, MaxH = 2.1f;
            const float Pull = 0.6f;
            const int N = 100;
            /// <summary>
            /// support comes only from vertices and triangle centres and decides where later pieces
            /// settle. solid is sampled densely over whole triangles and feeds only the collision
            /// columns.
            /// </summary>
            readonly float[] support = new float[N * N];   // highest placed point over each cell
            readonly float[] solid = new float[N * N];     // highest sampled surface over each cell
            public readonly FurniturePiece P = new("l0_furniture_pile");

            /// <summary>
            /// Maps metres to a cell index, so 0 m gives floor(2.5 / 0.05) = 50. Anything off the
            /// grid is clamped, so -3 m lands in cell 0 and folds into the border cells.
            /// </summary>
            static int Ix(float v) => Mathf.Clamp(Mathf.FloorToInt((v + half) / cell), 0, N - 1);

            // One collision column per 8 x 8 block of cells, as tall as the block's
            // upper-quartile surface, wherever that reaches 8 cm.
            public void Columns()
            {
                // Blocks step by 8, and 100 is not a multiple of 8, so the last row and column of
                // blocks hold only 4 cells each way. The Min bounds stop the reads there.
                var bocks = new List<float>();
                for (var by = 0; by < N; by += 8)
                    for (var bx = 0; bx < N; bx += 8)
                    {
                        bocks.Clear();
                        for (var y = by; y < Mathf.Min(N, by + 8); y++)
                            for (var x = bx; x < Mathf.Min(N, bx + 8); x++)
                                bocks.Add(solid[y * N + x]);
                        bocks.Sort();
                        // Takes index floor(count * 0.75) of the ascending list, which is 48 of 64
                        // in a full block and 12 of 16 in a corner block. This way a few tall
                        // spikes do not set the column height.
                        var at = bocks[Mathf.Clamp(Mathf.FloorToInt(bocks.Count * 0.75f), 0, bocks.Count - 1)];
                        if (at < 0.08f) continue;
                        // The column is centred 4 cells into its block, so for bx = 0 it sits at
                        // 0.2 - 2.5 = -2.3 m, and its 0.40 m width spans 8 cells. It stands on the
                        // floor, centred at half its height.
                        var px = (bx + 4) * cell - half;
                        var pz = (by + 4) * cell - half;
                        P.Collide(new Vector3(px, at / 2, pz), new Vector3(0.40f, at, 0.40f));
                    }
            }

            // Turns the piece by yaw and tilt, pulls it toward the middle and seats it:
            // mode 0 on the floor, modes 1 and 2 on what is already below.
            public void Add(FurniturePiece piece, Vector3 tilt, float x, float z, float yaw, int mode, float sink = 0)
            {
                if (piece == null || piece.IsEmpty) return;
                // Offsets are pulled in to 60%, drawing the heap together; for example, x = 1.35
                // becomes 0.81.
                x *= Pull;
                z *= Pull;
                // The tilt is applied in the piece's own frame first, and the yaw then turns the
                // result about the vertical.
                var rot = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(tilt);
                var pts = new List<Vector3>();
                foreach (var p in piece.Parts.Values)
                {
                    var vs = p.VertexList;
                    var tris = p.TriangleList;
                    // Points are only rotated here, not moved. x and z are added when they are
                    // binned, and the height is chosen further down.
                    foreach (var v in vs) pts.Add(rot * v);
                    for (var t = 0; t + 2 < tris.Count; t += 3)
                        // The centre of every triangle as well as its corners.
                        pts.Add(rot * ((vs[tris[t]] + vs[tris[t + 1]] + vs[tris[t + 2]]) / 3f));
                }
                if (pts.Count == 0) return;
                // Lowest point of the piece, and per cell the lowest height above it.
                var b0 = float.MaxValue;
                foreach (var p in pts) b0 = Mathf.Min(b0, p.y);
                var cell = new Dictionary<int, float>();
                foreach (var p in pts)
                {
                    var key = Ix(p.z + z) * N + Ix(p.x + x);
                    var drop = p.y - b0;
                    // Keeping the smallest drop makes each cell hold the piece's underside, not
                    // its top.
                    if (!cell.TryGetValue(key, out var cur) || drop < cur) cell[key] = drop;
                }
                // Modes other than 0 rest on what is already there, at the height about
                // a fifth of the covered cells call for. Mode 0 stays on the floor.
                float rest = 0f;
                if (mode != 0)
                {
                    var held = new List<float>();
                    foreach (var kv in cell)
                        if (support[kv.Key] > 0.01f)
                            held.Add(support[kv.Key] - kv.Value);
                    if (held.Count > 0)
                    {
                        held.Sort((p, q) => q.CompareTo(p));
                        // The list is sorted high to low and index ceil(count * 0.2) is picked,
                        // capped at the last entry. With 10 values the third highest wins, so the
                        // two tallest contacts may poke in; with one value, index 1 is capped to
                        // 0. If no covered cell has support, rest stays 0 and the piece lands on
                        // the floor.
                        rest = Mathf.Max(0f, held[Mathf.Min(held.Count - 1, Mathf.CeilToInt(held.Count * 0.2f))]);
                    }
                }
                // Mode 2 sinks that much into what is below.
                if (mode == 2) rest = Mathf.Max(0f, rest - sink);
                // Keep the top of the piece under the height limit.
                float top = float.MinValue;
                foreach (var p in pts) top = Mathf.Max(top, p.y);
                // A piece 0.9 m tall that would rest at 1.5 m reaches 2.4, over the 2.1 limit, so
                // it drops to 1.2 m. A piece taller than 2.1 m sits on the floor.
                if (rest + (top - b0) > MaxH) rest = Mathf.Max(0f, MaxH - (top - b0));
                // Draw every part through the same transform the cells were worked out with.
                var off = new Vector3(x, rest - b0, z);
                var m = Matrix4x4.TRS(off, rot, Vector3.one);
                foreach (var kv in piece.Parts) P.Model(kv.Key, kv.Value, m);
                // Record the top over each cell at the settled height.
                foreach (var p in pts)
                {
                    var key = Ix(p.z + z) * N + Ix(p.x + x);
                    // Taking the max means the grid only grows, so a low piece never lowers what
                    // earlier, taller pieces recorded.
                    support[key] = Mathf.Max(support[key], p.y - b0 + rest);
                }
                // Sample every triangle into the solid heights.
                foreach (var p in piece.Parts.Values)
                {
                    var vs = p.VertexList;
                    var tris = p.TriangleList;
                    for (var t = 0; t + 2 < tris.Count; t += 3)
                    {
                        // These points go through m, so x and z are already included and the cell
                        // keys below need no extra offset.
                        var a = m.MultiplyPoint3x4(vs[tris[t]]);
                        var b = m.MultiplyPoint3x4(vs[tris[t + 1]]);
                        var c = m.MultiplyPoint3x4(vs[tris[t + 2]]);
                        var w = Mathf.Max(Vector3.Distance(a, b), Mathf.Max(Vector3.Distance(b, c), Vector3.Distance(c, a)));
                        // Samples are spaced at most 3.5 cm along the longest edge, finer than the
                        // 5 cm cells. A 10 cm edge gives n = 3 and (3+1)(3+2)/2 = 10 samples,
                        // while the cap of 200 limits any triangle to 20301 samples.
                        var n = Mathf.Clamp(Mathf.CeilToInt(w / 0.035f), 1, 200);
                        for (var i = 0; i <= n; i++)
                            for (var j = 0; j <= n - i; j++)
                            {
                                // i + j never exceeds n, so every sample lies inside or on the
                                // triangle.
                                var s = a + (b - a) * (i / (float)n) + (c - a) * (j / (float)n);
                                var key = Ix(s.z) * N + Ix(s.x);
                                solid[key] = Mathf.Max(solid[key], s.y);
                            }
                    }
                }
            }
        }
    }
}
