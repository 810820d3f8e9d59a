/*
 * Builds one piece of furniture from procedural primitives. Each primitive appends quads to a
 * MeshBuilder chosen by a string key and widens a running min/max box through Include. That box
 * starts inverted, so IsEmpty holds until the first point arrives; the size, pivot, placement and
 * whole-bounds collision helpers all read it. Merge folds a child piece in through a
 * yaw-and-offset matrix. Scale rebuilds every part and scales the stored boxes, spots, markers and
 * bounds about the origin. Box and BevelBox share UV state, so UvBegin must run before Uv within
 * each call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// One composed piece of furniture. Geometry is collected into MeshBuilder parts keyed by material; every vertex added
/// grows the piece's AABB, whose bottom is the piece's floor plane. Collision boxes, scrap spots and named markers are
/// kept in piece-local space and follow Merge and Scale.
/// </summary>
internal sealed class FurniturePiece
{
    public readonly string Name;
    /// <summary>
    /// One builder per key. Part creates an entry on first use, and Merge and Scale extend or
    /// replace entries by key.
    /// </summary>
    public readonly Dictionary<string, MeshBuilder> Parts = new();
    public readonly List<Col> Cols = new();
    public readonly List<Spot> Spots = new();
    public readonly List<Marker> Markers = new();

    /// <summary>
    /// The sentinels make the first Include set both corners to that point. Until then, HalfX,
    /// Height, Pivot and the bounds properties return meaningless values.
    /// </summary>
    private Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue);
    private Vector3 hi = new(float.MinValue, float.MinValue, float.MinValue);

    public FurniturePiece(string name) => Name = name;

    /// <summary>
    /// Merge and Scale check this so the inverted sentinels are never transformed into fake bounds.
    /// </summary>
    public bool IsEmpty => lo.x > hi.x;

    /// Half footprint / height of the composed bounds.
    public float HalfX => (hi.x - lo.x) * 0.5f;
    public float HalfZ => (hi.z - lo.z) * 0.5f;
    public float Height => hi.y - lo.y;

    /// Floor centre of the composed bounds.
    public Vector3 Pivot => new((lo.x + hi.x) * 0.5f, lo.y, (lo.z + hi.z) * 0.5f);

    /// <summary>
    /// Looks the key up and otherwise stores and returns a fresh builder; the assignment expression
    /// yields the new value.
    /// </summary>
    private MeshBuilder Part(string key) => Parts.TryGetValue(key, out var p) ? p : Parts[key] = new MeshBuilder();
    /// <summary>
    /// Min and Max work per component, so the bounds stay axis-aligned in piece space even when the
    /// geometry is rotated.
    /// </summary>
    private void Include(Vector3 p) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }

    /// Adds a whole module at its origin.
    public void Model(string key, MeshBuilder model) => Model(key, model, Matrix4x4.identity);

    /// Adds a module through a matrix; its transformed vertices grow the bounds.
    public void Model(string key, MeshBuilder model, Matrix4x4 m)
    {
        Part(key).Append(model, m);
        // Every transformed vertex is visited, so the bounds fit the appended geometry exactly.
        foreach (var v in model.Vertices) Include(m.MultiplyPoint3x4(v));
    }

    /// Organic lump on a lat-long shell, displaced by low-frequency sine noise whose phases come from the seed, so
    /// rebuilds with the same seed are identical. `pinch` narrows the upper part of the shell; the underside is flattened.
    public void Blob(string key, Vector3 centre, Vector3 r, int seed, float lumps = 0.10f, float pinch = 0.3f, Quaternion? rotation = null)
    {
        var q = rotation ?? Quaternion.identity;
        // The same seed gives the same random sequence, hence the same phases and the same shape.
        var rng = new System.Random(seed);
        var ph = new float[8]; for (int k = 0; k < ph.Length; k++) ph[k] = (float)(rng.NextDouble() * Math.PI * 2.0);
        // There are VR latitude bands and VA longitude columns. The grid has one extra row and
        // column, so the last column closes the seam back at phi = 2π.
        const int VR = 12, VA = 18;
        var p = new Vector3[VR + 1, VA + 1];
        for (int vr = 0; vr <= VR; vr++)
        {
            float td = vr / (float)VR;
            // td 0 is the bottom pole (theta -π/2) and td 1 is the top pole.
            float theta = Mathf.Lerp(-MathF.PI / 2f, MathF.PI / 2f, td);
            for (int va = 0; va <= VA; va++)
            {
                float phi = va / (float)VA * MathF.PI * 2f;
                var d = new Vector3(Mathf.Cos(theta) * Mathf.Cos(phi), Mathf.Sin(theta), Mathf.Cos(theta) * Mathf.Sin(phi));
                // The weights 0.6, 0.3 and 0.15 bound |n| by 1.05. With lumps 0.10, the radius
                // therefore varies by at most about ±10.5%.
                float n = Mathf.Sin(phi * 2f + ph[0]) * Mathf.Sin(theta * 2f + ph[1]) * 0.6f
                        + Mathf.Sin(phi * 5f + ph[2]) * Mathf.Cos(theta * 4f + ph[3]) * 0.3f
                        + Mathf.Sin(phi * 11f + theta * 7f + ph[4]) * 0.15f;
                // On the seam column, the noise is recomputed with phi taken as 0. The last column
                // then uses the first column's noise terms instead of sines of angles near 2π that
                // may round differently.
                if (va == VA) n = Mathf.Sin(ph[0]) * Mathf.Sin(theta * 2f + ph[1]) * 0.6f + Mathf.Sin(ph[2]) * Mathf.Cos(theta * 4f + ph[3]) * 0.3f + Mathf.Sin(theta * 7f + ph[4]) * 0.15f;
                float scale = 1f + n * lumps;
                Vector3 v = new Vector3(d.x * r.x, d.y * r.y, d.z * r.z) * scale;
                // rim ramps from 0 to 1 as td goes from 1 - 2·pinch to 1. With pinch 0.3 this runs
                // from td 0.4 to 1. At td 0.7, rim is 0.5 and taper is 1 - 0.82·0.25 = 0.795; the
                // top ring shrinks horizontally to 0.18.
                float rim = Mathf.InverseLerp(1f - 2f * pinch, 1f, td);
                float taper = 1f - 0.82f * rim * rim;
                v.x *= taper; v.z *= taper;
                // This acts in local space before rotation. Depth past -0.55·r.y is compressed to
                // 15%: with r.y = 1, v.y = -1 becomes -0.55 + (-0.45)·0.15 = -0.6175.
                if (v.y < -r.y * 0.55f) v.y = -r.y * 0.55f + (v.y + r.y * 0.55f) * 0.15f;   // flatten the underside
                p[vr, va] = centre + q * v;
            }
        }
        var mb = Part(key);
        for (int vr = 0; vr < VR; vr++) for (int va = 0; va < VA; va++)
        {
            Vector3 A = p[vr, va], B = p[vr + 1, va], C = p[vr + 1, va + 1], D = p[vr, va + 1];
            var cross = Vector3.Cross(B - A, C - A) + Vector3.Cross(C - A, D - A);     // two-tri avg stays correct through the seam quad
            // Quads with a near-zero combined cross product are skipped, so normalized never
            // receives a zero vector.
            if (cross.sqrMagnitude < 1e-12f) continue;
            // The normal is flipped if it points toward centre, measured from the quad's A–C
            // midpoint. This assumes the shell surrounds centre.
            if (Vector3.Dot(cross, (A + C) * 0.5f - centre) < 0f) cross = -cross;
            // UVs follow the lat-long grid, with u along longitude and v along latitude, each from
            // 0 to 1.
            mb.Quad(A, B, C, D, cross.normalized, new Vector2(va / (float)VA, vr / (float)VR), new Vector2(va / (float)VA, (vr + 1) / (float)VR), new Vector2((va + 1) / (float)VA, (vr + 1) / (float)VR), new Vector2((va + 1) / (float)VA, vr / (float)VR));
            // Only each quad's A corner is included, which covers rows below the top. The top row,
            // seam column included, is added below.
            Include(A);
        }
        // The loop runs once, for the top ring vr == VR, whose points are never an A corner.
        for (int vr = VR; vr <= VR; vr++) for (int va = 0; va <= VA; va++) Include(p[vr, va]);
    }

    /// Box at a world centre, optionally rotated; always six quads.
    public void Box(string key, Vector3 centre, Vector3 size, Quaternion? rotation = null)
    {
        var q = rotation ?? Quaternion.identity;
        var he = size * 0.5f;
        // This must precede Face, because Uv reads the half-size and shift set here.
        UvBegin(centre, he);
        var mb = Part(key);
        var local = new Vector3[8];
        void Face(int a, int b, int c2, int d, Vector3 nLocal)
        {
            // Uv gets the unrotated corner and normal, so the texture stays fixed to the box
            // whatever the rotation.
            mb.Quad(centre + q * local[a], centre + q * local[b], centre + q * local[c2], centre + q * local[d], q * nLocal, Uv(local[a], nLocal), Uv(local[b], nLocal), Uv(local[c2], nLocal), Uv(local[d], nLocal));
        }
        // Bit 0 picks the x sign, bit 1 y, and bit 2 z. For example, i = 5 (binary 101) gives (+x,
        // -y, +z).
        for (int i = 0; i < 8; i++) local[i] = new Vector3(((i & 1) != 0 ? 1f : -1f) * he.x, ((i & 2) != 0 ? 1f : -1f) * he.y, ((i & 4) != 0 ? 1f : -1f) * he.z);
        for (int i = 0; i < 8; i++) Include(centre + q * local[i]);
        // Each face lists the four corners whose bit for that axis matches the face side; the
        // right face uses 1, 3, 7 and 5, all with bit 0 set.
        Face(1, 3, 7, 5, Vector3.right); Face(0, 4, 6, 2, Vector3.left);
        Face(2, 3, 7, 6, Vector3.up); Face(0, 1, 5, 4, Vector3.down);
        Face(4, 5, 7, 6, Vector3.forward); Face(0, 2, 3, 1, Vector3.back);
    }

    /// Round plate facing +Z: a regular `sides`-gon front cap on faceKey, back cap and side band on rimKey.
    public void Plate(string faceKey, string rimKey, Vector3 centre, float radius, float depth, int sides, float rotDeg = 0f)
    {
        // Maps the disc onto a unit square with x mirrored. A rim point at (radius, 0) gets UV (0,
        // 0.5).
        Vector2 UvOf(Vector2 t) => new(0.5f - t.x / (2f * radius), 0.5f + t.y / (2f * radius));
        var mb = Part(faceKey); var rim = Part(rimKey);
        // z0 is the front (+Z) face and z1 the back. The plate is always built in the XY plane and
        // takes no rotation.
        float z0 = centre.z + depth / 2f, z1 = centre.z - depth / 2f;
        var pts = new Vector2[sides];
        for (int i = 0; i < sides; i++)
        {
            // rotDeg turns the whole polygon. With sides 4 and rotDeg 45, the corners sit on the
            // diagonals and the edges run along the axes.
            float ang = (rotDeg + i * 360f / sides) * Mathf.Deg2Rad;
            pts[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * radius;
        }
        for (int i = 0; i < sides; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % sides];
            var a3 = new Vector3(centre.x + a.x, centre.y + a.y, z0);
            var b3 = new Vector3(centre.x + b.x, centre.y + b.y, z0);
            // Repeating b3 turns the quad into a fan triangle from the centre.
            mb.Quad(new Vector3(centre.x, centre.y, z0), a3, b3, b3, Vector3.forward, new Vector2(0.5f, 0.5f), UvOf(a), UvOf(b), UvOf(b));
            var a3b = new Vector3(a3.x, a3.y, z1);
            var b3b = new Vector3(b3.x, b3.y, z1);
            rim.Quad(new Vector3(centre.x, centre.y, z1), a3b, b3b, b3b, Vector3.back, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // Each side face gets one flat normal, from the direction to the midpoint of its edge.
            var outward = new Vector3((a.x + b.x) / 2f, (a.y + b.y) / 2f, 0f).normalized;
            rim.Quad(a3, b3, b3b, a3b, outward, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            // Including every rim point on both caps covers the full radius and depth; the centres
            // lie inside that range.
            Include(a3); Include(a3b);
        }
    }

    /// Box with chamfered edges and corners: inset flat faces, an angled strip along each edge and a triangle at each
    /// corner. Falls back to a plain Box when the bevel would be too small.
    public void BevelBox(string key, Vector3 centre, Vector3 size, float bevel = 0.012f, Quaternion? rotation = null)
    {
        var half = size * 0.5f;
        // The chamfer is capped at 45% of the smallest half extent so the inset faces keep
        // positive size. For example, a 0.02 thickness gives 0.0045.
        float br = Mathf.Min(bevel, Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 0.45f);
        if (br < 0.001f) { Box(key, centre, size, rotation); return; }
        var q = rotation ?? Quaternion.identity;
        Vector3 W(Vector3 local) => centre + q * local;
        UvBegin(centre, half);
        var mb = Part(key);
        var hh = new[] { half.x, half.y, half.z };
        static Vector3 Ax(int g) => g == 0 ? Vector3.right : (g == 1 ? Vector3.up : Vector3.forward);
        // Bounds use the unchamfered corners, so they enclose the chamfered mesh.
        for (int i = 0; i < 8; i++) Include(W(new Vector3(((i & 1) != 0 ? 1f : -1f) * half.x, ((i & 2) != 0 ? 1f : -1f) * half.y, ((i & 4) != 0 ? 1f : -1f) * half.z)));
        for (int ax = 0; ax < 3; ax++)
        {
            // u and v are the other two axes, taken in cyclic order.
            int u = (ax + 1) % 3, v = (ax + 2) % 3;
            for (int s = -1; s <= 1; s += 2)
            {
                var N = Ax(ax) * s;
                var cy = N * hh[ax];
                var eU = Ax(u) * (hh[u] - br);
                var eV = Ax(v) * (hh[v] - br);
                // Each flat face lies at ±half on its axis, inset by br along both in-plane axes.
                var P0 = cy - eU - eV; var P1 = cy + eU - eV; var P2 = cy + eU + eV; var P3 = cy - eU + eV;
                mb.Quad(W(P0), W(P1), W(P2), W(P3), q * N, Uv(P0, N), Uv(P1, N), Uv(P2, N), Uv(P3, N));
            }
        }
        for (int e = 0; e < 3; e++)
        {
            int u = (e + 1) % 3, v = (e + 2) % 3;
            for (int s1 = -1; s1 <= 1; s1 += 2)
            {
                for (int s2 = -1; s2 <= 1; s2 += 2)
                {
                    // Each of the 12 edge strips joins face e (sign s1) to face u (sign s2). It
                    // runs along v with a 45° normal.
                    var N = (Ax(e) * s1 + Ax(u) * s2).normalized;
                    // A lies on the inset border of the e-face and B on the inset border of the
                    // u-face. The strip bridges the gap between them.
                    var A = Ax(e) * (s1 * hh[e]) + Ax(u) * (s2 * (hh[u] - br));
                    var B = Ax(e) * (s1 * (hh[e] - br)) + Ax(u) * (s2 * hh[u]);
                    var eV = Ax(v) * (hh[v] - br);
                    var P0 = A - eV; var P1 = A + eV; var P2 = B + eV; var P3 = B - eV;
                    // Each end is projected with its own face's axis, so the texture continues
                    // from both neighbouring faces.
                    mb.Quad(W(P0), W(P1), W(P2), W(P3), q * N, Uv(P0, Ax(e)), Uv(P1, Ax(e)), Uv(P2, Ax(u)), Uv(P3, Ax(u)));
                }
            }
        }
        for (int c = 0; c < 8; c++)
        {
            float sx = (c & 1) != 0 ? 1f : -1f, sy = (c & 2) != 0 ? 1f : -1f, sz = (c & 4) != 0 ? 1f : -1f;
            // c0, c1 and c2 are the inset corners of the three faces meeting at this corner. The
            // quad repeats c2 to close the triangular hole.
            var c0 = new Vector3(sx * half.x, sy * (half.y - br), sz * (half.z - br));
            var c1 = new Vector3(sx * (half.x - br), sy * half.y, sz * (half.z - br));
            var c2 = new Vector3(sx * (half.x - br), sy * (half.y - br), sz * half.z);
            var N = new Vector3(sx, sy, sz).normalized;
            mb.Quad(W(c0), W(c1), W(c2), W(c2), q * N, Vector2.zero, new Vector2(br, 0f), new Vector2(0f, br), new Vector2(0f, br));
        }
    }

    /// Tube between two world points, with optional end caps; a zero-length rod adds nothing.
    public void Rod(string key, Vector3 a, Vector3 b, float radius, int segments = 8, bool caps = true)
    {
        var axis = b - a;
        float len = axis.magnitude;
        // Stopping here also avoids dividing by a near-zero length below.
        if (len < 0.0001f) return;
        var dir = axis / len;
        // Uses right instead of up when the rod is near vertical, so the cross product does not
        // collapse toward zero.
        var side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        // dir, side and up form an orthonormal frame for the ring.
        var up = Vector3.Cross(dir, side);
        var mb = Part(key);
        for (int i = 0; i < segments; i++)
        {
            float a0 = i * Mathf.PI * 2f / segments, a1 = (i + 1) * Mathf.PI * 2f / segments;
            var r0 = (side * Mathf.Cos(a0) + up * Mathf.Sin(a0)) * radius;
            var r1 = (side * Mathf.Cos(a1) + up * Mathf.Sin(a1)) * radius;
            var n = ((r0 + r1) * 0.5f).normalized;
            float u0 = i / (float)segments, u1 = (i + 1) / (float)segments;
            // v runs from 0 to len, so the texture repeats once per unit of rod length.
            mb.Quad(a + r0, b + r0, b + r1, a + r1, n, new Vector2(u0, 0f), new Vector2(u0, len), new Vector2(u1, len), new Vector2(u1, 0f));
            if (caps)
            {
                // Caps are emitted per segment as fan triangles, using repeated corners like the
                // plate.
                mb.Quad(b, b + r0, b + r1, b + r1, dir, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.right, Vector2.right);
                mb.Quad(a, a + r1, a + r0, a + r0, -dir, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.right, Vector2.right);
            }
            // Bounds use the polygon's spoke points at both ends, not the full circle.
            Include(a + r0); Include(b + r0);
        }
    }

    /// Upright cylinder standing on its base centre.
    public void Cylinder(string key, Vector3 baseCentre, float radius, float height, int segments = 10, bool top = true, bool bottom = false)
    {
        Part(key).Cylinder(baseCentre, radius, height, segments, top, bottom, 1f);
        // A square around the circle, from the base to the top, bounds the cylinder.
        Include(baseCentre + new Vector3(-radius, 0f, -radius));
        Include(baseCentre + new Vector3(radius, height, radius));
    }

    public void Lathe(string key, Vector3 centre, IList<Vector2> profile, int segments = 20, float thickness = 0f)
    {
        Part(key).Lathe(centre, profile, segments, thickness);
        // Each profile point's x is treated as a radius and y as a height above centre; bounds
        // take ±x in both x and z.
        foreach (var pr in profile) { Include(centre + new Vector3(-pr.x, pr.y, -pr.x)); Include(centre + new Vector3(pr.x, pr.y, pr.x)); }
    }

    public void Sweep(string key, IList<Vector3> path, float radius, int segments = 10, bool caps = true)
    {
        Part(key).SweepTube(path, radius, segments, caps, caps);
        // A cube of half-size radius around each path point covers the tube's cross-section there.
        foreach (var p in path) { Include(p - Vector3.one * radius); Include(p + Vector3.one * radius); }
    }

    /// Builds a scratch lathe at the origin, appends it stretched by `scale` at `centre`, and grows the bounds by every
    /// stretched vertex.
    public void LatheStretched(string key, Vector3 centre, IList<Vector2> profile, Vector3 scale, int segments = 28, float thickness = 0f)
    {
        var scratch = new MeshBuilder();
        scratch.Lathe(Vector3.zero, profile, segments, thickness);
        Part(key).AppendStretched(scratch, centre, scale);
        // The same stretch is applied to the scratch vertices, so the bounds match the appended
        // mesh.
        foreach (var v in scratch.Vertices) Include(centre + Vector3.Scale(v, scale));
    }

    /// Tapered, double-sided leaf blade: a strip along a horizontal direction that rises and droops along its length,
    /// optionally rolled about that direction.
    public void LeafBlade(string key, Vector3 root, Vector3 dir, float length, float width, float rise, float droop, float roll = 0f)
    {
        // Mid is called only after dir is flattened below, because the local function reads the
        // variable at call time. The rise term peaks where tf·0.6π = π/2, at tf ≈ 0.83; at tf 1
        // the height is 0.951·rise - droop.
        Vector3 Mid(float tf) => root + dir * (length * tf) + Vector3.up * (rise * Mathf.Sin(tf * Mathf.PI * 0.6f) - droop * tf * tf);
        // Width is widest where tf^0.8 = 0.5 (tf ≈ 0.42). The +0.002 keeps the root and tip from
        // collapsing to zero width.
        float Half(float tf) => width * 0.5f * Mathf.Sin(Mathf.Pow(tf, 0.8f) * Mathf.PI) + 0.002f;
        dir.y = 0f; dir.Normalize();
        // across is the horizontal perpendicular to dir, turned by roll degrees about dir.
        var across = Quaternion.AngleAxis(roll, dir) * Vector3.Cross(Vector3.up, dir).normalized;
        var mb = Part(key);
        const int segs = 6;
        for (int i = 0; i < segs; i++)
        {
            float t0 = i / (float)segs, t1 = (i + 1) / (float)segs;
            // lift raises the whole blade 0.012 above its centre line.
            var c0 = Mid(t0); var c1 = Mid(t1); var lift = Vector3.up * 0.012f;
            var p0l = c0 - across * Half(t0) + lift; var p1l = c1 - across * Half(t1) + lift;
            var p0r = c0 + across * Half(t0) + lift; var p1r = c1 + across * Half(t1) + lift;
            // The two tuples are the left and right halves on either side of the midrib.
            foreach (var (a, b, cV, dV) in new[] { (c0, c1, p1l, p0l), (c0, p0r, p1r, c1) })
            {
                var n = Vector3.Cross(b - a, dV - a).normalized;
                // The front normal is forced to point upward, and the back quad below uses the
                // reversed winding with the negated normal.
                if (n.y < 0f) n = -n;
                mb.Quad(a, b, cV, dV, n, new Vector2(0f, t0), new Vector2(0f, t1), new Vector2(1f, t1), new Vector2(1f, t0));
                mb.Quad(a, dV, cV, b, -n, new Vector2(0f, t0), new Vector2(1f, t0), new Vector2(1f, t1), new Vector2(0f, t1));
            }
            Include(p0l); Include(p0r); Include(p1l); Include(p1r);
        }
    }

    /// Adds a collision box in piece-local space.
    public void Collide(Vector3 centre, Vector3 size, float yaw = 0f) => Cols.Add(new Col { Center = centre, Size = size, Yaw = yaw });

    /// Collision box covering the whole composed AABB.
    public void CollideBounds() => Collide(BoundsCenter, BoundsSize, 0f);

    public void AddSpot(Vector3 pos, ScrapKind kind) => Spots.Add(new Spot { Pos = pos, Kind = kind });

    public void Panel(string key, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        var mb = Part(key);
        // The back quad reverses the winding and negates this normal, making the panel
        // double-sided.
        var n = Vector3.Cross(b - a, d - a).normalized;
        mb.Quad(a, b, c, d, n, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
        mb.Quad(a, d, c, b, -n, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        Include(a); Include(b); Include(c); Include(d);
    }

    /// Copies a child piece's parts, collision boxes and spots in at an offset and yaw, and folds the child's transformed
    /// bounds into this piece's bounds.
    public void Merge(FurniturePiece child, Vector3 offset, float yawDeg = 0f)
    {
        // The child is yawed about its own origin first and then moved by offset.
        var m = Matrix4x4.TRS(offset, Quaternion.Euler(0f, yawDeg, 0f), Vector3.one);
        foreach (var kv in child.Parts) Part(kv.Key).Append(kv.Value, m);
        // Only the centre is transformed; the box keeps its size and adds the yaw, in the same
        // degrees Merge uses.
        foreach (var c in child.Cols) Cols.Add(new Col { Center = m.MultiplyPoint3x4(c.Center), Size = c.Size, Yaw = c.Yaw + yawDeg });
        foreach (var s in child.Spots) Spots.Add(new Spot { Pos = m.MultiplyPoint3x4(s.Pos), Kind = s.Kind });
        foreach (var mk in child.Markers) Markers.Add(new Marker { Name = mk.Name, Pos = m.MultiplyPoint3x4(mk.Pos), Yaw = mk.Yaw + yawDeg, Size = mk.Size });
        // Parts, boxes, spots and markers were already copied. Only the bounds step depends on the
        // child having geometry.
        if (child.IsEmpty) return;
        var cl = child.lo; var ch = child.hi;
        // All eight corners are transformed because a yawed box needs more room. For example, a
        // 1×1 footprint yawed 45° spans about 1.414.
        for (int i = 0; i < 8; i++) Include(m.MultiplyPoint3x4(new Vector3(
            ((i & 1) == 0) ? cl.x : ch.x,
            ((i & 2) == 0) ? cl.y : ch.y,
            ((i & 4) == 0) ? cl.z : ch.z)));
    }

    /// Scale everything by s about the origin.
    public FurniturePiece Scale(float s)
    {
        // Returns the same instance unchanged when s is 1.
        if (Mathf.Approximately(s, 1f)) return this;
        var m = Matrix4x4.Scale(new Vector3(s, s, s));
        // Iterates over a copied key list while replacing each entry with a rebuilt, scaled
        // builder.
        foreach (var k in new List<string>(Parts.Keys))
        {
            var nb = new MeshBuilder(); nb.Append(Parts[k], m); Parts[k] = nb;
        }
        for (int i = 0; i < Cols.Count; i++)
        {
            // Uniform scaling leaves angles unchanged, so Yaw is kept.
            var c = Cols[i]; Cols[i] = new Col { Center = c.Center * s, Size = c.Size * s, Yaw = c.Yaw };
        }
        for (int i = 0; i < Spots.Count; i++) { var sp = Spots[i]; Spots[i] = new Spot { Pos = sp.Pos * s, Kind = sp.Kind }; }
        for (int i = 0; i < Markers.Count; i++)
        {
            var mk = Markers[i];
            Markers[i] = new Marker { Name = mk.Name, Pos = mk.Pos * s, Yaw = mk.Yaw, Size = mk.Size * s };
        }
        // Skipping empty pieces keeps the inverted sentinels from being scaled.
        if (!IsEmpty) { lo *= s; hi *= s; }
        return this;
    }

    /// World placement that puts the pivot at the given centre and base height and yaws the piece about its pivot.
    public Matrix4x4 Placement(Vector2 centre, float yawDeg, float baseY) =>
        Matrix4x4.TRS(new Vector3(centre.x, baseY, centre.y), Quaternion.Euler(0f, yawDeg, 0f), Vector3.one)
        * Matrix4x4.Translate(-Pivot);

    /// <summary>
    /// Only the bounds are clamped, not the mesh, so Pivot and Height then treat y = 0 as the
    /// floor.
    /// </summary>
    public void RestOnFloor() { if (lo.y < 0f) lo.y = 0f; }

    /// Centre and size of the composed bounds.
    public Vector3 BoundsCenter => (lo + hi) * 0.5f;
    public Vector3 BoundsSize => hi - lo;

    /// <summary>
    /// Yaw is in degrees, as Merge adds yawDeg to it.
    /// </summary>
    internal struct Col { public Vector3 Center; public Vector3 Size; public float Yaw; }
    /// <summary>
    /// Size is scaled along with Pos in Scale, while Yaw is kept.
    /// </summary>
    internal struct Marker { public string Name; public Vector3 Pos; public float Yaw; public Vector2 Size; }
    internal struct Spot { public Vector3 Pos; public ScrapKind Kind; }

    /// Named, non-collidable anchor in piece-local space.
    public void AddMarker(string name, Vector3 pos, Vector2 size, float yaw = 0f)
    {
        Markers.Add(new Marker { Name = name, Pos = pos, Size = size, Yaw = yaw });
    }

    /// <summary>
    /// Scratch state written by UvBegin and read by Uv, valid only during one Box or BevelBox call.
    /// </summary>
    private Vector3 uvHalf;
    private Vector2 uvShift;
    /// <summary>
    /// The shift is a 0–1 offset derived from the centre. Boxes at different places sample
    /// different parts of the texture, and the same centre always gives the same shift.
    /// </summary>
    private void UvBegin(Vector3 centre, Vector3 half) { uvHalf = half; uvShift = new Vector2(Mathf.Repeat(centre.x * 7.13f + centre.z * 3.71f + centre.y * 1.3f, 1f), Mathf.Repeat(centre.y * 5.31f + centre.x * 2.93f + centre.z * 0.7f, 1f)); }
    private Vector2 Uv(Vector3 l, Vector3 n)
    {
        float u0, v0, hu, hv;
        // The dominant normal component picks the face's two in-plane axes. UVs are in local
        // length units, not normalized.
        if (Mathf.Abs(n.x) > 0.5f) { u0 = l.z; v0 = l.y; hu = uvHalf.z; hv = uvHalf.y; }
        else if (Mathf.Abs(n.y) > 0.5f) { u0 = l.x; v0 = l.z; hu = uvHalf.x; hv = uvHalf.z; }
        else { u0 = l.x; v0 = l.y; hu = uvHalf.x; hv = uvHalf.y; }
        // The longer half extent is mapped to v. For example, with hu 0.5 and hv 0.1 the result is
        // (v0, u0).
        var uv = hu > hv ? new Vector2(v0, u0) : new Vector2(u0, v0);
        return uv + uvShift;
    }
}
