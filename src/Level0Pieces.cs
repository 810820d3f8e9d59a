using System.Collections.Generic;
using UnityEngine;
using DunGen;

namespace BackroomsLevel0;

/// <summary>
/// Couches, sofas, chairs and furniture piles, in red and green fabric variants.
/// </summary>
internal static class Level0Pieces
{
    public const string CouchRed = "l0_couch_red";
    public const string CouchGreen = "l0_couch_green";
    public const string Couch2Red = "l0_couch2_red";   // old_couch_2: two cushions
    public const string Couch2Green = "l0_couch2_green";
    public const string Wood = "l0_cab_wood";
    public const string WoodDark = "l0_cab_wood_dark";
    public const string Paint = "l0_cab_paint";

    // Every chair model is shrunk to this scale.
    private const float ChairScale = 0.72f;

    public static void RegisterMaterials()
    {
        MaterialLibrary.Register(CouchRed, () => FurnitureTextureGen.Fabric, 0.06f, 0f, false,
            new Color(1.24f, 0.46f, 0.34f), 1f, null);
        MaterialLibrary.Register(CouchGreen, () => FurnitureTextureGen.Fabric, 0.06f, 0f, false,
            new Color(0.74f, 0.82f, 0.54f), 1f, null);
        // Same tints as the couches, with the fabric tiled 6x6.
        foreach (var (key, c) in new[] { (Couch2Red, new Color(1.24f, 0.46f, 0.34f)), (Couch2Green, new Color(0.74f, 0.82f, 0.54f)) })
            MaterialLibrary.Register(new MaterialSpec
            {
                Key = key,
                Texture = () => FurnitureTextureGen.Fabric,
                Smoothness = 0.06f,
                Tint = c,
                Tiling = new Vector2(6f, 6f)
            });
        MaterialLibrary.Register(Wood, GameWood.Maple, GameWood.Smooth(0.3f), 0f, false,
            GameWood.Tint(new Color(0.76f, 0.63f, 0.5f)), 1f, null);
        MaterialLibrary.Register(WoodDark, GameWood.MapleDark, GameWood.Smooth(0.32f), 0f, false,
            GameWood.Tint(new Color(0.53f, 0.39f, 0.29f)), 1f, null);
        MaterialLibrary.Register(Paint, () => FurnitureTextureGen.Plastic, 0.15f, 0f, false,
            new Color(0.84f, 0.81f, 0.7f), 1f, null);
    }

    /// <summary>Chair from chair_wood/chair_fabric shrunk to chair scale. Falls back to OfficePieces.Chair.</summary>
    public static FurniturePiece Chair(TileBuildContext ctx)
    {
        var wood = ModelLibrary.Mesh("chair_wood.mesh");
        var fabric = ModelLibrary.Mesh("chair_fabric.mesh");
        // Only the wood mesh is required; the fabric mesh is optional.
        if (wood == null) return OfficePieces.Chair(ctx);
        var piece = new FurniturePiece("l0_chair");
        // turned 180 degrees around Y so the model faces the right way
        var chairM = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 180, 0), Vector3.one * ChairScale);
        piece.Model("l0_chair_wood", wood, chairM);
        if (fabric != null) piece.Model("l0_chair_fabric", fabric, chairM);
        piece.Collide(new Vector3(0, 0.25f, -0.02f) * ChairScale, new Vector3(ChairScale, 0.5f, 0.68f) * ChairScale);                // seat
        piece.Collide(new Vector3(0, 0.7f, 0.28f) * ChairScale, new Vector3(ChairScale, 1.4f, 0.16f) * ChairScale);                 // back
        return piece;
    }

    /// <summary>
    /// A heap of chairs around the centre: most lie on the floor upright or on their side,
    /// the last two are raised and tipped over on top.
    /// </summary>
    public static FurniturePiece ChairPile(TileBuildContext ctx)
    {
        var piece = new FurniturePiece("l0_chair_pile");
        int n = ctx.RangeInt(5, 7);
        float[] tilts = { 90f, -90f }; // on its side
        for (int j = 0; j < n; j++)
        {
            bool high = j >= n - 2; // the last chairs go on top of the pile
            var piece2 = Chair(ctx);
            // One empty chair drops the whole pile.
            if (piece2 == null || piece2.IsEmpty)
                return null;
            Quaternion tilt = high
                ? Quaternion.Euler(ctx.Pick(180f, 125f, 75f, -105f), 0f, ctx.Range(-35f, 35f))
                : ctx.Chance(0.3f)
                    ? Quaternion.identity
                    : Quaternion.Euler(
                        ctx.Chance(0.5f) ? ctx.Pick(tilts) : 0f, 0f,
                        ctx.Chance(0.5f) ? ctx.Pick(tilts) : 0f);

            // Tilt is applied in model space first, then the random Y spin.
            Quaternion full = Quaternion.Euler(0, ctx.Range(0f, 360f), 0) * tilt;
            float a = ctx.Range(0f, 6.283f);
            // High chairs stay within 0.3 of the centre; the rest sit on a 0.25-0.55 ring.
            float r = high ? ctx.Range(0f, 0.3f) : ctx.Range(0.25f, 0.55f);
            // Lowest vertex after tilt and spin. Subtracting it sets the chair on the floor; high
            // chairs are raised 0.35-0.5 above that.
            float lo = float.MaxValue;
            foreach (var pm in piece2.Parts.Values)
                foreach (var v in pm.Vertices)
                    lo = Mathf.Min(lo, (full * v).y);
            var m = Matrix4x4.TRS(
                new Vector3(Mathf.Cos(a) * r, -lo + (high ? ctx.Range(0.35f, 0.5f) : 0f), Mathf.Sin(a) * r),
                full, Vector3.one);
            foreach (var kv in piece2.Parts)
                piece.Model(kv.Key, kv.Value, m);
        }
        piece.CollideBounds();
        return piece;
    }

    /// <summary>Grid cell along one axis: 117 cells of 0.06 covering ±3.51 around the centre.</summary>
    internal static int GridCell(float v) => Mathf.Clamp(Mathf.FloorToInt((v+3.51f)/0.06f), 0, 116);

    /// <summary>
    /// Samples the triangles of a rotated piece at no more than 0.06 along each edge and
    /// groups the samples into 0.03 columns: x, z, lowest height, highest height.
    /// </summary>
    internal static List<Vector4> Columns(FurniturePiece piece, Quaternion rot) {
        var cols = new Dictionary<long, Vector4>();
        foreach (var pm2 in piece.Parts.Values) { var vs=pm2.VertexList; var tris=pm2.TriangleList;
            for (int t=0;t+2<tris.Count;t+=3) {
                var a=rot*vs[tris[t]]; var b=rot*vs[tris[t+1]]; var c=rot*vs[tris[t+2]];
                float lad=Mathf.Max((a-b).magnitude,Mathf.Max((b-c).magnitude,(c-a).magnitude));
                // Steps are capped at 16, so edges longer than 0.96 are sampled coarser than 0.06.
                // A 0.3 edge gets 5 steps.
                int st=Mathf.Clamp(Mathf.CeilToInt(lad/0.06f),1,16);
                // Barycentric grid with i + j <= st: (st+1)(st+2)/2 samples, e.g. 21 for st = 5.
                for (int i=0;i<=st;i++) for (int j=0;j<=st-i;j++) AddSample(a+(b-a)*((float)i/st)+(c-a)*((float)j/st));
            } }
        return new List<Vector4>(cols.Values);

        // Key: x cell in the high 32 bits, z cell as uint in the low bits, so negative cells stay
        // distinct. The first sample fixes the column's x, z; later ones only widen its lowest and
        // highest height.
        void AddSample(Vector3 q) { long k=((long)Mathf.FloorToInt(q.x/0.03f)<<32)^(uint)Mathf.FloorToInt(q.z/0.03f); if (cols.TryGetValue(k,out var o)) cols[k]=new Vector4(o.x,o.y,Mathf.Min(o.z,q.y),Mathf.Max(o.w,q.y)); else cols[k]=new Vector4(q.x,q.z,q.y,q.y); }
    }

    /// <summary>
    /// A heap of furniture. Each piece gets a random spin and is tried on a ring around the
    /// centre; a height grid of 117x117 columns remembers how high the heap already reaches,
    /// so a piece either rests on the floor or on the pieces below it. Tops are kept under 2.4.
    /// Mode: 0 on the floor, 1 rests on what is below, 2 rests on what is below but sinks in by "sink".
    /// </summary>
    public static FurniturePiece FurniturePile(TileBuildContext ctx)
    {
        var p = new FurniturePiece("l0_furniture_pile");
        var support = new float[117 * 117]; // reached height per column, every call starts at 0

        List<System.Func<(FurniturePiece piece, Quaternion tilt)>> pool = new()
        {
            () => (OldPieces.Dresser(ctx), Tilt(4)), () => (HomePieces.Bookshelf(ctx), ctx.Chance(0.5f) ? Crosswise() : Tilt(6)),
            () => (Couch(ctx, ctx.Chance(0.5f)), Tilt(5)), () => (LoungePieces.Armchair(ctx), ctx.Chance(0.35f) ? Quaternion.Euler(ctx.Chance(0.5f) ? 70f : -80f, 0, 0) : Tilt(6))
        };
        // large pieces near the centre
        {
            int count = ctx.RangeInt(2, 4);
            for (int i = 0; i < count && pool.Count > 0; i++)
            {
                int pick = ctx.RangeInt(0, pool.Count);
                // Entries are lambdas, so a piece and its ctx draws are made only when picked.
                var (child, ct) = pool[pick]();
                // Removing the entry means each large piece appears at most once across both
                // stages.
                pool.RemoveAt(pick);
                Insert(child, ct, ctx.Range(0.1f, 0.6f));
            }
        }
        // remaining large pieces further out, mostly upright
        {
            // Capped by what is left in the pool, so picking cannot run past its end.
            int count = Mathf.Min(pool.Count, ctx.RangeInt(1, 3));
            for (int i = 0; i < count; i++)
            {
                int pick = ctx.RangeInt(0, pool.Count);
                // The pool's tilt is dropped; this stage chooses its own.
                var child = pool[pick]().piece;
                pool.RemoveAt(pick);
                Insert(child, ctx.Chance(0.7f) ? Upright() : Tilt(3), ctx.Range(0.85f, 1.2f));
            }
        }
        if (ctx.Chance(0.6f))
            Insert(OldPieces.Nightstand(ctx), ctx.Chance(0.4f) ? Crosswise() : Tilt(10), ctx.Range(0f, 0.5f), mode: 1);
        {
            int count = ctx.RangeInt(1, 3);
            for (int i = 0; i < count; i++)
                Insert(Chair(ctx), ctx.Chance(0.6f) ? Upright() : Tilt(8), ctx.Range(1f, 1.35f));
        }
        // chairs resting on the heap
        {
            int count = ctx.RangeInt(1, 3);
            for (int i = 0; i < count; i++)
                Insert(Chair(ctx), Tilt(12), ctx.Range(0.7f, 1f), mode: 1);
        }
        // chairs on their side, upside down or wedged in
        {
            int count = ctx.RangeInt(2, 4);
            for (int i = 0; i < count; i++)
            {
                bool on = ctx.Chance(0.6f);
                var tilt = on
                    ? (ctx.Chance(0.5f) ? Tilt(6) : Quaternion.Euler(ctx.Chance(0.5f) ? 90f : 180f, 0, 0))
                    : Quaternion.Euler(ctx.Pick(180f, 125f, 75f, -105f, 15f), 0f, ctx.Range(-35f, 35f));
                Insert(Chair(ctx), tilt, ctx.Range(0f, 0.7f), mode: on ? 1 : 2, sink: ctx.Range(0.08f, 0.18f));
            }
        }
        if (ctx.Chance(0.5f))
        {
            if (ctx.Chance(0.4f)) Insert(HomePieces.CrtTv(ctx), Upright(), ctx.Range(0.9f, 1.25f));
            else Insert(HomePieces.CrtTv(ctx), Tilt(18), ctx.Range(0f, 0.4f), mode: 1);
        }
        if (ctx.Chance(0.4f))
            Insert(LoungePieces.FloorLamp(ctx), Tilt(16), ctx.Range(0.1f, 0.4f), mode: 2, sink: ctx.Range(0.9f, 1.3f));

        return p;

        void Insert(FurniturePiece piece, Quaternion tilt, float radius, int mode = 0, float sink = 0f)
        {
            // The eighth try never skips, so every non-empty piece gets placed.
            if (piece == null || piece.IsEmpty) return;
            var cols = Columns(piece, tilt); if (cols.Count == 0) return;
            // lo and hi come from the tilted piece once; every try reuses them.
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var c in cols) { lo = Mathf.Min(lo, c.z); hi = Mathf.Max(hi, c.w); }
            // 8 tries; the last two move further out
            for (int a = 0; a < 8; a++)
            {
                // Columns were sampled with the tilt only. Rotating their x, z here matches the Y
                // spin in full without resampling, and heights don't change under a Y spin, so lo
                // and hi stay valid.
                float ax = ctx.Range(0f, 360f); var full = Quaternion.Euler(0, ax, 0) * tilt; const float ch = Mathf.PI / 180f; float cs = Mathf.Cos(-ax * ch), sn = Mathf.Sin(-ax * ch);
                var c2 = new List<Vector4>(cols.Count); foreach (var c in cols) c2.Add(new Vector4(c.x * cs - c.y * sn, c.x * sn + c.y * cs, c.z, c.w));
                float ring = ctx.Range(0f, 6.283f);
                // Tries 0-5 use radius, try 6 uses radius + 0.6, try 7 uses radius + 1.2.
                float baseR = a < 6 ? radius : radius + 0.6f * (a - 5);
                var o = new Vector3(Mathf.Cos(ring) * baseR, 0f, Mathf.Sin(ring) * baseR);
                var bestCols = new Dictionary<int, float>();
                var pc = Vector2.zero;
                // Per grid cell, keep the smallest gap between a column bottom and the piece
                // bottom. pc is the plain mean of the column positions, not area-weighted.
                foreach (var c in c2) { int k = GridCell(c.y + o.z) * 117 + GridCell(c.x + o.x); float g = c.z - lo; if (!bestCols.TryGetValue(k, out float cur) || g < cur) bestCols[k] = g; pc += new Vector2(c.x + o.x, c.y + o.z); }
                pc /= c2.Count;
                // Lift so that no column bottom goes below what the heap already reaches in that
                // cell. Mode 0 stays at r = 0 and ignores the heap.
                float r = 0f; if (mode != 0) foreach (var kv in bestCols) r = Mathf.Max(r, support[kv.Key] - kv.Value);
                // a raised piece must have its centre over the columns that carry it
                if (r > 0.05f) {
                    float sx0 = float.MaxValue, sx1 = float.MinValue, sy0 = float.MaxValue, sy1 = float.MinValue;
                    // Only columns within 0.12 of the deciding lift count as carrying the piece.
                    // Their bounding box, widened by 0.05, must contain pc.
                    foreach (var kv in bestCols) if (support[kv.Key] - kv.Value > r - 0.12f) {
                        float x = (kv.Key % 117 + 0.5f) * 0.06f - 3.51f, zz = (kv.Key / 117 + 0.5f) * 0.06f - 3.51f;
                        sx0 = Mathf.Min(sx0, x); sx1 = Mathf.Max(sx1, x); sy0 = Mathf.Min(sy0, zz); sy1 = Mathf.Max(sy1, zz); }
                    bool sup = pc.x > sx0 - 0.05f && pc.x < sx1 + 0.05f && pc.y > sy0 - 0.05f && pc.y < sy1 + 0.05f;
                    // Unsupported tries are retried. The eighth try drops the piece to the floor
                    // and pushes it 1.6 times further out instead.
                    if (!sup && a < 7) continue;
                    if (!sup) { r = 0f; o *= 1.6f; }
                }
                // The clamp keeps a sunk piece from going below the floor.
                if (mode == 2) r = Mathf.Max(0f, r - sink);
                // keep the top under 2.4
                if (r + (hi - lo) > 2.4f)
                { if (a < 7) continue; r = Mathf.Max(0f, 2.4f - (hi - lo)); }
                // y = r - lo puts the piece's lowest point at height r.
                var pos = new Vector3(o.x, r - lo, o.z);
                var m = Matrix4x4.TRS(pos, full, Vector3.one);
                foreach (var kv in piece.Parts) p.Model(kv.Key, kv.Value, m);
                // hull from the placed vertices, duplicates within 4cm merged
                var hv = new HashSet<Vector3Int>(); var hvl = new List<Vector3>();
                // Rounding w * 25 merges points in the same 4 cm cell.
                foreach (var mf in piece.Parts.Values) foreach (var v in mf.Vertices) { var w = pos + full * v; if (hv.Add(Vector3Int.RoundToInt(w * 25f))) hvl.Add(w); }
                // Fewer than 4 distinct points give no hull.
                if (hvl.Count >= 4) p.Hulls.Add(hvl.ToArray());
                // Max keeps a cell's height from ever dropping when a lower piece lands there.
                foreach (var c in c2) { int k = GridCell(c.y + o.z) * 117 + GridCell(c.x + o.x); support[k] = Mathf.Max(support[k], c.w - lo + r); } // the piece's top now carries the next ones
                return;
            }
        }

        Quaternion Upright() => Quaternion.Euler(0f, 0f, 0f);
        Quaternion Crosswise() => Quaternion.Euler(ctx.Chance(0.5f) ? 90f : -90f, 0f, ctx.Range(-10f, 10f)); // lying on its side
        Quaternion Tilt(float max) => Quaternion.Euler(ctx.Range(-max, max), 0f, ctx.Range(-max, max));
    }

    /// <summary>Half the time the large sofa model, else the two-seat couch; falls back to the
    /// lounge couch recoloured red or green.</summary>
    public static FurniturePiece Couch(TileBuildContext ctx, bool red = false)
    {
        bool sofa = ctx.Chance(0.5f);
        if (sofa)
        {
            var s = SofaModel(ctx, red ? "l0_sofa_red" : "l0_sofa_green");
            if (s != null) return s;
        }
        else
        {
            var s2 = TwoSeatModel(ctx, red);
            if (s2 != null) return s2;
        }
        // The same sofa flag that chose the model also sets the fallback couch's arguments.
        var p = LoungePieces.Couch(ctx, sofa ? 2f : 1.5f, sofa ? 3 : 2);
        // Both fabric materials end up under one colour key. Recolour merges them if the key
        // already exists.
        Recolour(p, "furn_fabric_warm", red ? CouchRed : CouchGreen);
        Recolour(p, "furn_fabric", red ? CouchRed : CouchGreen);
        return p;
    }

    /// <summary>Sofa model scaled by 1.6 with seat and back colliders.</summary>
    internal static FurniturePiece SofaModel(TileBuildContext ctx, string key)
    {
        var mesh = ModelLibrary.Mesh("l0_sofa.mesh");
        if (mesh == null) return null;
        var p = new FurniturePiece("l0_sofa");
        p.Model(key, mesh, Matrix4x4.Scale(Vector3.one * 1.6f));
        // seat and back at the same 1.6x scale
        p.Collide(new Vector3(0f, 0.17f, 0.02f) * 1.6f, new Vector3(1.5f, 0.34f, 0.6f) * 1.6f);
        p.Collide(new Vector3(0f, 0.43f, -0.22f) * 1.6f, new Vector3(1.5f, 0.3f, 0.18f) * 1.6f);
        return p;
    }

    /// <summary>old_couch_2 — a 2-cushion couch.</summary>
    private static FurniturePiece TwoSeatModel(TileBuildContext ctx, bool red)
    {
        var mesh = ModelLibrary.Mesh("old_couch.mesh");
        if (mesh == null) return null;
        // Colliders below use the same scale so they match the mesh.
        var scale = new Vector3(0.7920792f, 14f / 15f, 0.88235295f);
        var p = new FurniturePiece("l0_couch2");
        p.Model(red ? Couch2Red : Couch2Green, mesh, Matrix4x4.Scale(scale));
        p.Collide(Vector3.Scale(new Vector3(0f, 0.24f, 0.04f), scale), Vector3.Scale(new Vector3(2f, 0.48f, 0.94f), scale)); // seat
        p.Collide(Vector3.Scale(new Vector3(0f, 0.66f, -0.38f), scale), Vector3.Scale(new Vector3(2f, 0.5f, 0.26f), scale)); // back
        return p;
    }

    /// <summary>Swap every part of one material for another (append triangles).</summary>
    public static void Recolour(FurniturePiece p, string from, string to)
    {
        // Does nothing when the source material is absent. With from == to, the part is removed
        // and put back unchanged.
        if (!p.Parts.TryGetValue(from, out var src)) return;
        p.Parts.Remove(from);
        if (p.Parts.TryGetValue(to, out var dst)) dst.Append(src, Matrix4x4.identity);
        else p.Parts[to] = src;
    }

}
