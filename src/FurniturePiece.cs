using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
/// <summary>
/// One piece of hand-made furniture.  Geometry goes into named parts, plus collision boxes,
/// scrap spots and named markers, all in level-local units.
/// </summary>
internal sealed class FurniturePiece
{
    /// <summary>
    /// Yaw applies while HasRot is false. Rot is used only when HasRot is true, and OpenedForSpots
    /// leaves such boxes whole.
    /// </summary>
    internal struct Col { public Vector3 Center, Size; public float Yaw; public Quaternion Rot; public bool HasRot; }

    // Named points in LEVEL-local units (scaled with the rest of the piece).
    internal struct Marker { public string Name; public Vector3 Pos; public float Yaw; public Vector2 Size; }

    public readonly string Name;
    // Where a scrap item sits on the piece.
    internal struct Spot { public Vector3 Pos; public ScrapKind Kind; }

    // cardboard_box.mesh footprint box (computed once)
    static Bounds? boxBounds;

    // Vanilla clone marker prefix (the asset pipeline swaps in the vanilla mesh).
    internal const string ClonePrefix = "VanillaClone|";

    public void AddMarker(string name, Vector3 pos, Vector2 size = default, float yaw = 0f)
        => Markers.Add(new Marker { Name = name, Pos = pos, Size = size, Yaw = yaw });

    public readonly List<Marker> Markers = new List<Marker>();

    public readonly Dictionary<string, MeshBuilder> Parts = new Dictionary<string, MeshBuilder>();
    public readonly List<Col> Cols = new List<Col>();
    public readonly List<Vector3[]> Hulls = new List<Vector3[]>();
    public readonly List<Spot> Spots = new List<Spot>();

    /// <summary>
    /// Bounds start inverted, so the first Include sets both ends. Until then IsEmpty is true, and
    /// HalfX, Height, Pivot and the bounds values mean nothing.
    /// </summary>
    Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
    Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);

    public FurniturePiece(string name) { Name = name; }

    public bool IsEmpty => lo.x > hi.x;
    public float HalfX => (hi.x - lo.x) * 0.5f;
    public float HalfZ => (hi.z - lo.z) * 0.5f;
    public float Height => hi.y - lo.y;
    // Pivot at the bottom centre.
    public Vector3 Pivot => new Vector3((lo.x + hi.x) * 0.5f, lo.y, (lo.z + hi.z) * 0.5f);

    /// <summary>
    /// Only the recorded bottom moves. Geometry below y 0 stays, but Pivot and Height then measure
    /// from the floor.
    /// </summary>
    public void RestOnFloor() { if (lo.y < 0f) lo.y = 0f; }
    public Vector3 BoundsCenter => (lo + hi) * 0.5f;
    public Vector3 BoundsSize => hi - lo;

    /// <summary>The builder of one material part, for callers that draw into it directly.</summary>
    public MeshBuilder Mesh(string key) => Part(key);

    MeshBuilder Part(string key)
    {
        // Parts are created on first use. Every call with the same key adds to one builder.
        if (!Parts.TryGetValue(key, out MeshBuilder m)) Parts[key] = m = new MeshBuilder();
        return m;
    }

    void Include(Vector3 p) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }

    public void Model(string key, MeshBuilder model) => Model(key, model, Matrix4x4.identity);
    public void Model(string key, MeshBuilder model, Matrix4x4 m)
    {
        Part(key).Append(model, m);
        // Bounds grow by every transformed vertex.
        foreach (Vector3 v in model.Vertices) Include(m.MultiplyPoint3x4(v));
    }

    /// <summary>A rounded organic lump (vegetable, trash) -- sphere distorted by low-frequency noise.</summary>
    public void Blob(string key, Vector3 centre, Vector3 r, int seed, float lumps = 0.1f, float pinch = 0.3f,
        Quaternion? rotation = null)
    {
        Quaternion rot = rotation ?? Quaternion.identity;
        System.Random rnd = new System.Random(seed);
        float[] p = new float[8];
        for (int i = 0; i < p.Length; i++) p[i] = (float)(rnd.NextDouble() * Mathf.PI * 2);
        const int stacks = 12, slices = 18;
        Vector3[,] v = new Vector3[stacks + 1, slices + 1];
        for (int i = 0; i <= stacks; i++)
        {
            float lat = Mathf.Lerp(-Mathf.PI / 2, Mathf.PI / 2, i / (float)stacks);
            for (int j = 0; j <= slices; j++)
            {
                float lon = j / (float)slices * Mathf.PI * 2;
                Vector3 u = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                float noise = Mathf.Sin(lon * 2 + p[0]) * Mathf.Sin(lat * 2 + p[1]) * 0.6f
                            + Mathf.Sin(lon * 5 + p[2]) * Mathf.Cos(lat * 4 + p[3]) * 0.3f
                            + Mathf.Sin(lon * 11 + lat * 7 + p[4]) * 0.15f;
                // The closing column recomputes the noise with lon taken as 0, so its vertices
                // match column 0 exactly and the seam has no crack. Evaluating the same terms at
                // 2π would differ by float rounding.
                if (j == slices) noise = Mathf.Sin(p[0]) * Mathf.Sin(lat * 2 + p[1]) * 0.6f
                                       + Mathf.Sin(p[2]) * Mathf.Cos(lat * 4 + p[3]) * 0.3f
                                       + Mathf.Sin(lat * 7 + p[4]) * 0.15f;
                float n = 1f + noise * lumps;
                Vector3 q = new Vector3(u.x * r.x, u.y * r.y, u.z * r.z) * n;
                // The top half tapers toward the pole so courgettes/pumpkins/bags get necks and tails.
                float t = Mathf.InverseLerp(1 - 2 * pinch, 1f, i / (float)stacks);
                float taper = 1f - 0.82f * t * t;
                q.x *= taper;  q.z *= taper;
                // Everything below -0.55·r.y is squeezed to 15 %. With r.y = 1, the lowest point
                // -1 lands at -0.6175.
                if (q.y < -r.y * 0.55f) q.y = -r.y * 0.55f + (q.y + r.y * 0.55f) * 0.15f; // flatten the bottom a little
                v[i, j] = centre + rot * q;
            }
        }
        MeshBuilder mb = Part(key);
        for (int i = 0; i < stacks; i++)
        for (int j = 0; j < slices; j++)
        {
            Vector3 a = v[i, j], b = v[i + 1, j], c = v[i + 1, j + 1], d = v[i, j + 1];
            // Summing both triangle normals keeps a usable normal for pole quads, where two
            // corners coincide. Only fully collapsed quads are skipped.
            Vector3 n = Vector3.Cross(b - a, c - a) + Vector3.Cross(c - a, d - a);
            if (n.sqrMagnitude < 1e-12f) continue;
            if (Vector3.Dot(n, ((a + c) * 0.5f) - centre) < 0f) n = -n;   // flip any tapered/pinched face that points inwards
            mb.Quad(a, b, c, d, n.normalized,
                new Vector2(j / (float)slices, i / (float)stacks),
                new Vector2(j / (float)slices, (i + 1) / (float)stacks),
                new Vector2((j + 1) / (float)slices, (i + 1) / (float)stacks),
                new Vector2((j + 1) / (float)slices, i / (float)stacks));
            Include(a);
        }
        for (int j = 0; j <= slices; j++) Include(v[stacks, j]);
    }

    /// <summary>Solid box with optional rotation.</summary>
    public void Box(string key, Vector3 centre, Vector3 size, Quaternion? rotation = null)
    {
        Quaternion q = rotation ?? Quaternion.identity;
        Vector3 h = size * 0.5f;
        UvBegin(centre, h);
        MeshBuilder mb = Part(key);
        // vertices in local space then transformed
        Vector3[] local = new Vector3[8];
        for (int i = 0; i < 8; i++)
            local[i] = new Vector3(((i & 1) != 0 ? 1 : -1) * h.x, ((i & 2) != 0 ? 1 : -1) * h.y, ((i & 4) != 0 ? 1 : -1) * h.z);
        // 6 faces
        void Face(int a, int b, int c, int d, Vector3 n)
        {
            mb.Quad(centre + q * local[a], centre + q * local[b], centre + q * local[c], centre + q * local[d], q * n,
                Uv(local[a], n), Uv(local[b], n), Uv(local[c], n), Uv(local[d], n));
        }
        // local box corners: i = x*1 + y*2 + z*4 on ±
        for (int i = 0; i < 8; i++) Include(centre + q * local[i]);
        Face(1, 3, 7, 5, Vector3.right);   // +x
        Face(0, 4, 6, 2, Vector3.left);    // -x
        Face(2, 3, 7, 6, Vector3.up);      // +y
        Face(0, 1, 5, 4, Vector3.down);    // -y
        Face(4, 5, 7, 6, Vector3.forward); // +z
        Face(0, 2, 3, 1, Vector3.back);    // -z
    }

    /// <summary>Cylindrical plate: a round piece of thickness (face disc + back disc + rim band),
    /// the front face carrying the texture, back and sides without it.
    /// rotDeg turns the polygon so its vertices don't land on the diagonals.</summary>
    public void Plate(string faceKey, string rimKey, Vector3 centre,
                      float radius, float depth, int sides = 16, float rotDeg = 0f)
    {
        // u runs against +x, so the texture isn't mirrored when the +z face is seen from the
        // front. A disc of radius r maps onto the 0..1 square.
        Vector2 UvOf(Vector2 t) => new Vector2(0.5f - t.x / (2f * radius), 0.5f + t.y / (2f * radius));
        MeshBuilder face = Part(faceKey);
        MeshBuilder rim = Part(rimKey);
        float zf = centre.z + depth / 2f, zb = centre.z - depth / 2f;
        Vector2[] pt = new Vector2[sides];
        for (int i = 0; i < sides; i++)
        {
            float a = (rotDeg + i * 360f / sides) * Mathf.Deg2Rad;
            pt[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
        }
        for (int i = 0; i < sides; i++)
        {
            Vector2 a = pt[i], b = pt[(i + 1) % sides];
            Vector3 fa = new Vector3(centre.x + a.x, centre.y + a.y, zf), fb = new Vector3(centre.x + b.x, centre.y + b.y, zf);
            // A triangle is passed as a quad with its last corner repeated. The same pattern is
            // used for the back caps, bevel corners and leg and extrusion caps.
            face.Quad(new Vector3(centre.x, centre.y, zf), fa, fb, fb, Vector3.forward,
                new Vector2(0.5f, 0.5f), UvOf(a), UvOf(b), UvOf(b));
            // back cap: no pattern
            Vector3 ba = new Vector3(fa.x, fa.y, zb), bb = new Vector3(fb.x, fb.y, zb), bc = new Vector3(centre.x, centre.y, zb);
            rim.Quad(bc, ba, bb, bb, Vector3.back, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // rim band
            Vector3 rn = new Vector3((a.x + b.x) / 2, (a.y + b.y) / 2, 0f).normalized;
            rim.Quad(fa, fb, bb, ba, rn, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            // The rim points alone bound the whole disc.
            Include(fa); Include(ba);
        }
    }

    /// <summary>Box with beveled (chamfered) edges instead of sharp ones.</summary>
    public void BevelBox(string key, Vector3 centre, Vector3 size, float bevel = 0.012f, Quaternion? rotation = null)
    {
        Vector3 h = size * 0.5f;
        // The bevel is capped at 45 % of the smallest half-size, so insets from opposite sides
        // never cross. Example: bevel 0.012 on a 0.02-thick slab becomes 0.0045. On a 0.004 slab
        // it would be 0.0009, below 1 mm, so a plain Box is built.
        float bv = Mathf.Min(bevel, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.45f);
        if (bv < 0.001f) { Box(key, centre, size, rotation); return; }     // too flat to bevel on one axis
        Quaternion q = rotation ?? Quaternion.identity;
        Vector3 W(Vector3 p) => centre + q * p;
        Vector3 Ax(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
        UvBegin(centre, h);
        MeshBuilder mb = Part(key);

        float[] d = { h.x, h.y, h.z };
        // Bounds use the unbevelled corners, the same as Box.
        for (int c = 0; c < 8; c++) Include(W(new Vector3(((c & 1) != 0 ? 1 : -1) * h.x, ((c & 2) != 0 ? 1 : -1) * h.y, ((c & 4) != 0 ? 1 : -1) * h.z)));

        // 6 large faces, each inset by one bevel radius on the other axes
        for (int f = 0; f < 3; f++)
        {
            int o1 = (f + 1) % 3, o2 = (f + 2) % 3;
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                Vector3 n = Ax(f) * sgn;
                Vector3 cen = n * d[f], t1 = Ax(o1) * (d[o1] - bv), t2 = Ax(o2) * (d[o2] - bv);
                Vector3 a = cen - t1 - t2, b = cen + t1 - t2, c = cen + t1 + t2, e = cen - t1 + t2;
                mb.Quad(W(a), W(b), W(c), W(e), q * n, Uv(a, n), Uv(b, n), Uv(c, n), Uv(e, n));
            }
        }
        // 12 edge strips, each filling one long edge between two faces
        for (int f = 0; f < 3; f++)
        {
            int o1 = (f + 1) % 3, o2 = (f + 2) % 3;
            for (int s1 = -1; s1 <= 1; s1 += 2)
            for (int s2 = -1; s2 <= 1; s2 += 2)
            {
                Vector3 n = (Ax(f) * s1 + Ax(o1) * s2).normalized;
                Vector3 e = Ax(f) * (s1 * d[f]) + Ax(o1) * (s2 * (d[o1] - bv));
                Vector3 g = Ax(f) * (s1 * (d[f] - bv)) + Ax(o1) * (s2 * d[o1]);
                Vector3 t = Ax(o2) * (d[o2] - bv);
                Vector3 a = e - t, b = e + t, c = g + t, encl = g - t;
                // Each strip's two long sides take the projection of the face they touch, so the
                // texture carries on across the bevel.
                mb.Quad(W(a), W(b), W(c), W(encl), q * n, Uv(a, Ax(f)), Uv(b, Ax(f)), Uv(c, Ax(o1)), Uv(encl, Ax(o1)));
            }
        }
        // 8 corner triangles, each filling one corner out to the three bevel points
        for (int c = 0; c < 8; c++)
        {
            float sx = (c & 1) != 0 ? 1 : -1, sy = (c & 2) != 0 ? 1 : -1, sz = (c & 4) != 0 ? 1 : -1;
            Vector3 px = new Vector3(sx * h.x, sy * (h.y - bv), sz * (h.z - bv));
            Vector3 py = new Vector3(sx * (h.x - bv), sy * h.y, sz * (h.z - bv));
            Vector3 pz = new Vector3(sx * (h.x - bv), sy * (h.y - bv), sz * h.z);
            Vector3 n = new Vector3(sx, sy, sz).normalized;
            mb.Quad(W(px), W(py), W(pz), W(pz), q * n, Vector2.zero, new Vector2(bv, 0f), new Vector2(0f, bv), new Vector2(0f, bv));
        }
    }

    // ---------- shape helpers -------------------------------------------------

    /// <summary>Rod between two points, axis aligned automatically. Six or more segments give a
    /// smooth rod; fewer give a blocky faceted one.</summary>
    public void Rod(string key, Vector3 a, Vector3 b, float radius, int segments = 8, bool caps = true)
    {
        // Only fewer than 6 segments reach the faceted code below.
        if (segments >= 6) { SmoothRod(key, a, b, radius, segments, caps); return; }
        Vector3 axis = b - a;
        float len = axis.magnitude;
        if (len < 0.0001f) return;
        axis /= len;
        // Up is swapped for right when the axis is nearly vertical, so the cross product never
        // vanishes.
        Vector3 perp = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        Vector3 perp2 = Vector3.Cross(axis, perp);
        MeshBuilder mb = Part(key);
        for (int s = 0; s < segments; s++)
        {
            float a0 = s * Mathf.PI * 2f / segments, a1 = (s + 1) * Mathf.PI * 2f / segments;
            Vector3 o0 = (perp * Mathf.Cos(a0) + perp2 * Mathf.Sin(a0)) * radius;
            Vector3 o1 = (perp * Mathf.Cos(a1) + perp2 * Mathf.Sin(a1)) * radius;
            Vector3 n = ((o0 + o1) * 0.5f).normalized;
            float u0 = s / (float)segments, u1 = (s + 1) / (float)segments;
            // v runs in units of length, so the texture keeps its density on long rods.
            mb.Quad(a + o0, b + o0, b + o1, a + o1, n,
                new Vector2(u0, 0f), new Vector2(u0, len), new Vector2(u1, len), new Vector2(u1, 0f));
            if (caps)
            {
                mb.Quad(b, b + o0, b + o1, b + o1, axis, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.right, Vector2.right);
                mb.Quad(a, a + o1, a + o0, a + o0, -axis, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.right, Vector2.right);
            }
            Include(a + o0); Include(b + o0);
        }
    }

    // Planar UVs projected along each face's dominant axis of the parent box, with a per-box
    // offset derived from its centre so neighbouring boxes don't show identical copies of a texture.
    Vector3 uvHalf;
    Vector2 uvShift;
    /// <summary>
    /// Must run before any Uv call for a box, because Uv reads the half-size and offset stored
    /// here.
    /// </summary>
    void UvBegin(Vector3 centre, Vector3 half)
    {
        uvHalf = half;
        // Repeat keeps both offsets in [0,1). Boxes with the same centre get the same offset.
        uvShift = new Vector2(Mathf.Repeat(centre.x * 7.13f + centre.z * 3.71f + centre.y * 1.3f, 1f),
                              Mathf.Repeat(centre.y * 5.31f + centre.x * 2.93f + centre.z * 0.7f, 1f));
    }
    Vector2 Uv(Vector3 l, Vector3 n)
    {
        float u, v, ex, ey;
        if (Mathf.Abs(n.x) > 0.5f) { u = l.z; v = l.y; ex = uvHalf.z; ey = uvHalf.y; }
        else if (Mathf.Abs(n.y) > 0.5f) { u = l.x; v = l.z; ex = uvHalf.x; ey = uvHalf.z; }
        else { u = l.x; v = l.y; ex = uvHalf.x; ey = uvHalf.y; }
        // The face's longer side always runs along v. When the first extent is larger, u and v are
        // swapped.
        return (ex > ey ? new Vector2(v, u) : new Vector2(u, v)) + uvShift;
    }

    /// <summary>Vertical cylinder standing on baseCentre.</summary>
    public void Cylinder(string key, Vector3 baseCentre, float radius, float height, int segments = 10,
        bool top = true, bool bottom = false)
    {
        Part(key).Cylinder(baseCentre, radius, height, segments, top, bottom, 1f);
        // Bounds are the square of ±radius around the axis.
        Include(baseCentre + new Vector3(-radius, 0f, -radius));
        Include(baseCentre + new Vector3(radius, height, radius));
    }

    /// <summary>Solid of revolution about the Y axis from a profile of (radius, height) points.
    /// `thickness` gives the piece a wall of that thickness (a kettle, a jug or a cup).</summary>
    public void Lathe(string key, Vector3 centre, System.Collections.Generic.IList<Vector2> profile,
        int segments = 20, float thickness = 0f)
    {
        Part(key).Lathe(centre, profile, segments, thickness);
        // Each profile point adds a square of ±radius at its height.
        foreach (Vector2 p in profile)
        { Include(centre + new Vector3(-p.x, p.y, -p.x)); Include(centre + new Vector3(p.x, p.y, p.x)); }
    }

    /// <summary>
    /// Rounded box: every flat face is inset by `round` and a quarter-arc strip of exactly that
    /// radius joins it to the next face, so the whole box is one continuous surface.
    /// </summary>
    public void SoftBox(string key, Vector3 centre, Vector3 size, float round, Quaternion? rotation = null, int bend = 4)
    {
        Quaternion q = rotation ?? Quaternion.identity;
        Vector3 half = size * 0.5f;
        // Rounding is capped at 95 % of the smallest half-size, so the inner core keeps a positive
        // size.
        round = Mathf.Min(round, Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 0.95f);
        Vector3 inner = half - Vector3.one * round;
        List<Vector3> v, n;
        List<Vector2> uv;
        List<int> t;
        float[] Axis(float h, float inn)
        {
            var knots = new List<float>();
            // a quarter arc of bend + 1 steps at each end, the flat run between
            for (int i = bend + 1; i >= 1; i--) knots.Add(-inn - round * Mathf.Sin(i * Mathf.PI / 2 / (bend + 1)));
            knots.Add(-inn); knots.Add(inn);
            for (int i = 1; i <= bend + 1; i++) knots.Add(inn + round * Mathf.Sin(i * Mathf.PI / 2 / (bend + 1)));
            return knots.ToArray();
        }
        void Face(int axis, float sign, int u, int w, float[] au, float[] aw)
        {
            int o = v.Count;
            for (int ui = 0; ui < au.Length; ui++)
                for (int wi = 0; wi < aw.Length; wi++)
                {
                    Vector3 pt = Vector3.zero;  pt[axis] = sign * half[axis];  pt[u] = au[ui];  pt[w] = aw[wi];
                    Vector3 core = new Vector3(Mathf.Clamp(pt.x, -inner.x, inner.x), Mathf.Clamp(pt.y, -inner.y, inner.y), Mathf.Clamp(pt.z, -inner.z, inner.z));
                    Vector3 dir = (pt - core).normalized;
                    // Each face's grid runs out to the full box extent, where the direction from
                    // the clamped core is 45 degrees. Neighbouring faces therefore meet on the 45
                    // degree line of their shared arc, and all three meet on the (1,1,1) diagonal
                    // at a corner.
                    v.Add(centre + q * (core + dir * round));   n.Add(q * dir);
                    // UVs are twice the distance from the face's low edge, so one unit of face
                    // spans two texture repeats.
                    uv.Add(new Vector2(au[ui] + half[u], aw[wi] + half[w]) * 2f);
                }
            int rows = aw.Length;
            for (int ui = 0; ui < au.Length - 1; ui++)
                for (int wi = 0; wi < rows - 1; wi++)
                {
                    int p0 = o + ui * rows + wi, p1 = p0 + 1, p2 = p0 + rows, p3 = p2 + 1;
                    // The winding is picked per cell so triangles face away from the centre,
                    // whatever the face's loop order.
                    Vector3 geo = Vector3.Cross(v[p2] - v[p0], v[p1] - v[p0]);     // triangle orientation, not shading
                    Vector3 cen = (v[p0] + v[p3]) * 0.5f - centre;
                    if (Vector3.Dot(geo, cen) >= 0f) { t.Add(p0); t.Add(p2); t.Add(p1); t.Add(p1); t.Add(p2); t.Add(p3); }
                    else                             { t.Add(p0); t.Add(p1); t.Add(p2); t.Add(p1); t.Add(p3); t.Add(p2); }
                }
        }
        var ax = Axis(half.x, inner.x);  var ay = Axis(half.y, inner.y);  var az = Axis(half.z, inner.z);
        v = new List<Vector3>();  n = new List<Vector3>();  uv = new List<Vector2>();  t = new List<int>();
        foreach (float s in new float[] { -1f, 1f })
        {
            Face(0, s, 1, 2, ay, az);
            Face(1, s, 0, 2, ax, az);
            Face(2, s, 0, 1, ax, ay);
        }
        Part(key).AddTriangles(v, n, uv, t);
        foreach (Vector3 p in v) Include(p);
    }

    /// <summary>Bent tube whose corners take a curve of four tube radii, as the tube frames
    /// elsewhere are bent.</summary>
    public void BentRod(string key, System.Collections.Generic.IList<Vector3> pts, float radius)
        => BentRod(key, pts, radius, radius * 4f);

    /// <summary>
    /// Tube swept along an ordered list of points, each corner rounded with a curve of up to
    /// bendR.  Caps are on for open paths and off for closed loops.
    /// </summary>
    public void BentRod(string key, System.Collections.Generic.IList<Vector3> pts, float radius, float bendR, bool closed = false, int segments = 10)
    {
        var path = new System.Collections.Generic.List<Vector3>();
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            bool open = !closed && (i == 0 || i == n - 1);
            Vector3 p = pts[i];
            if (open) { path.Add(p); continue; }
            Vector3 a = pts[(i - 1 + n) % n], b = pts[(i + 1) % n];
            Vector3 d0 = (p - a).normalized, d1 = (b - p).normalized;
            // The curve radius is capped at 45 % of each adjoining segment, so the curves of two
            // neighbouring corners never overlap. Example: bendR 0.1 with a neighbour 0.15 away
            // gives 0.0675.
            float r = Mathf.Min(new[] { bendR, Vector3.Distance(p, a) * 0.45f, Vector3.Distance(p, b) * 0.45f });
            Vector3 pa = p - d0 * r, pb = p + d1 * r;
            const int steps = 12;
            for (int k = 0; k <= steps; k++)
            { float s = k / (float)steps; path.Add(Vector3.Lerp(Vector3.Lerp(pa, p, s), Vector3.Lerp(p, pb, s), s)); }
        }
        // For a closed loop every point, the first included, gets a curve. Repeating path[0]
        // closes the tube back onto the first curve's start.
        if (closed) path.Add(path[0]);
        Sweep(key, path, radius, segments, !closed);
    }

    /// <summary>Tube along a polyline of points, smooth shaded like the other round prim helpers.</summary>
    public void Sweep(string key, System.Collections.Generic.IList<Vector3> path, float radius, int segments = 10, bool caps = true)
    {
        Part(key).SweepTube(path, radius, segments, caps, caps);
        // Bounds are a cube of ±radius around every path point, which can be larger than the tube.
        foreach (Vector3 p in path) { Include(p - Vector3.one * radius); Include(p + Vector3.one * radius); }
    }

    /// <summary>Solid of revolution like Lathe, squashed/stretched by a per-axis scale afterwards.</summary>
    public void LatheStretched(string key, Vector3 centre, System.Collections.Generic.IList<Vector2> profile,
        Vector3 scale, int segments = 28, float thickness = 0f)
    {
        MeshBuilder tmp = new MeshBuilder();
        tmp.Lathe(Vector3.zero, profile, segments, thickness);
        // The lathe is built at the origin first, so the scale acts about centre.
        Part(key).AppendStretched(tmp, centre, scale);
        foreach (Vector3 v in tmp.Vertices) Include(centre + Vector3.Scale(v, scale));
    }

    /// <summary>Thin double-sided leaf: a strip of small quads from the root along `dir`, widening and
    /// then tapering, rising and drooping so it doesn't sit flat.</summary>
    public void LeafBlade(string key, Vector3 root, Vector3 dir, float length, float width, float rise, float droop, float roll = 0f)
    {
        int nseg = 6;
        // Only the horizontal direction counts. Height along the blade comes from rise and droop.
        dir.y = 0f; dir.Normalize();
        Vector3 sideAxis = Quaternion.AngleAxis(roll, dir) * Vector3.Cross(Vector3.up, dir).normalized;
        // The rise term peaks at v ≈ 0.83, where sin(0.6π·v) = 1. The droop term pulls the tip
        // down by exactly droop at v = 1.
        Vector3 PointAt(float v) => root + dir * (length * v) + Vector3.up * (rise * Mathf.Sin(v * Mathf.PI * 0.6f) - droop * v * v);
        // The blade is widest at about 42 % of its length, where x^0.8 = 0.5. It narrows to 2 mm,
        // not zero, at root and tip, so the end quads keep some area.
        float Half(float x) => width * 0.5f * Mathf.Sin(Mathf.Pow(x, 0.8f) * Mathf.PI) + 0.002f;
        MeshBuilder mb = Part(key);
        for (int s = 0; s < nseg; s++)
        {
            float v0 = s / (float)nseg, v1 = (s + 1) / (float)nseg;
            Vector3 m0 = PointAt(v0), m1 = PointAt(v1);
            // Lifting the edges 12 mm above the midrib gives the two halves a shallow V, not a
            // flat sheet.
            Vector3 e = Vector3.up * 0.012f;
            Vector3 p0 = m0 - sideAxis * Half(v0) + e, p1 = m1 - sideAxis * Half(v1) + e;
            Vector3 p2 = m0 + sideAxis * Half(v0) + e, p3 = m1 + sideAxis * Half(v1) + e;
            foreach (var (a, b, c, d) in new (Vector3, Vector3, Vector3, Vector3)[] { (m0, m1, p1, p0), (m0, p2, p3, m1) })
            {
                Vector3 n = Vector3.Cross(b - a, d - a).normalized;
                // The front copy's normal is forced upward. The second Quad repeats the face with
                // reversed winding so both sides render.
                if (n.y < 0f) n = -n;
                mb.Quad(a, b, c, d, n, new Vector2(0, v0), new Vector2(0, v1), new Vector2(1, v1), new Vector2(1, v0));
                mb.Quad(a, d, c, b, -n, new Vector2(0, v0), new Vector2(1, v0), new Vector2(1, v1), new Vector2(0, v1));
            }
            Include(p0); Include(p2); Include(p1); Include(p3);
        }
    }

    // --- collision / placement helpers ---

    public void Collide(Vector3 centre, Vector3 size, float yaw = 0f)
        => Cols.Add(new Col { Center = centre, Size = size, Yaw = yaw });

    /// <summary>Collision box carrying a full 3-D orientation instead of a yaw only.</summary>
    public void CollideTurned(Vector3 centre, Vector3 size, Quaternion rot)
        => Cols.Add(new Col { Center = centre, Size = size, Rot = rot, HasRot = true });

    public void CollideBounds() => Collide(BoundsCenter, BoundsSize, 0f);

    /// <summary>Remembers exactly where a scrap sits on the piece; OpenedForSpots cuts the
    /// colliders open there so the scrap doesn't end up resting on invisible collision.</summary>
    public void AddSpot(Vector3 pos, ScrapKind kind)
        => Spots.Add(new Spot { Pos = pos, Kind = kind });

    /// <summary>The collision boxes with every yaw-only box that holds a scrap spot split into a
    /// part below the spot and a part above it, leaving `clearance` of free room over the spot.</summary>
    public List<Col> OpenedForSpots(float clearance = 0.45f)
    {
        // With no spots this returns the live Cols list itself, not a copy. Changes the caller
        // makes to the result then change the piece.
        if (Spots.Count == 0) return Cols;
        var result = new List<Col>(Cols);
        foreach (Spot spot in Spots)
        {
            // Runs backwards so RemoveAt doesn't shift boxes still to be checked. Pieces appended
            // at the end are not revisited for the same spot.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                Col col = result[i];
                if (col.HasRot) continue;
                Vector3 local = Quaternion.Euler(0f, -col.Yaw, 0f) * (spot.Pos - col.Center);
                Vector3 h = col.Size * 0.5f;
                // A box is split only when the spot lies inside its footprint and strictly between
                // 1 cm above its bottom and its top. Spots resting on the bottom face leave the
                // box whole.
                if (Mathf.Abs(local.x) > h.x || Mathf.Abs(local.z) > h.z || local.y <= -h.y + 0.01f || local.y >= h.y) continue;
                result.RemoveAt(i);
                float bottom = col.Center.y - h.y, top = col.Center.y + h.y;
                float y = spot.Pos.y, clear = y + clearance;
                // Pieces thinner than 1 cm are dropped. Example: box from y 0 to 1, spot at 0.3,
                // clearance 0.45 gives a lower box 0..0.3 (centre 0.15) and an upper box 0.75..1
                // (centre 0.875, size 0.25). A spot at 0.7 keeps only 0..0.7.
                if (y - bottom > 0.01f)
                    result.Add(new Col { Center = new Vector3(col.Center.x, (bottom + y) / 2f, col.Center.z),
                                         Size = new Vector3(col.Size.x, y - bottom, col.Size.z), Yaw = col.Yaw });
                if (top - clear > 0.01f)
                    result.Add(new Col { Center = new Vector3(col.Center.x, (clear + top) / 2f, col.Center.z),
                                         Size = new Vector3(col.Size.x, top - clear, col.Size.z), Yaw = col.Yaw });
            }
        }
        return result;
    }

    /// <summary>Double-sided flat quad through four points.</summary>
    public void Panel(string key, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        MeshBuilder mb = Part(key);
        Vector3 n = Vector3.Cross(b - a, d - a).normalized;
        mb.Quad(a, b, c, d, n, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f));
        mb.Quad(a, d, c, b, -n, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
        Include(a); Include(b); Include(c); Include(d);
    }

    /// <summary>Copies another piece's parts, colliders and spots into this one, offset and turned by yawDeg.</summary>
    public void Merge(FurniturePiece child, Vector3 offset, float yawDeg = 0f)
    {
        Matrix4x4 m = Matrix4x4.TRS(offset, Quaternion.Euler(0f, yawDeg, 0f), Vector3.one);
        foreach (KeyValuePair<string, MeshBuilder> part in child.Parts)
            Part(part.Key).Append(part.Value, m);
        foreach (Col col in child.Cols)
            Cols.Add(new Col { Center = m.MultiplyPoint3x4(col.Center), Size = col.Size, Yaw = col.Yaw + yawDeg,
                               Rot = Quaternion.Euler(0f, yawDeg, 0f) * col.Rot, HasRot = col.HasRot });
        foreach (Spot spot in child.Spots)
            Spots.Add(new Spot { Pos = m.MultiplyPoint3x4(spot.Pos), Kind = spot.Kind });
        foreach (Marker mk in child.Markers)
            Markers.Add(new Marker { Name = mk.Name, Pos = m.MultiplyPoint3x4(mk.Pos), Yaw = mk.Yaw + yawDeg, Size = mk.Size });
        // An empty child still brings its parts, colliders and spots, but its bounds are skipped
        // so the float.Max/Min sentinels are never pushed through the matrix.
        if (child.IsEmpty) return;
        // Only the eight corners of the child's box are transformed, so a yawed child adds the
        // axis-aligned envelope of its turned box. This can be larger than its geometry.
        Vector3 clo = child.lo, chi = child.hi;
        for (int i = 0; i < 8; i++)
            Include(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? clo.x : chi.x, (i & 2) == 0 ? clo.y : chi.y, (i & 4) == 0 ? clo.z : chi.z)));
    }

    public FurniturePiece Scale(float s = TileFactory.WorldScale)
    {
        // Scaling mutates this piece and returns it. It does not make a copy.
        if (Mathf.Approximately(s, 1f)) return this;
        Matrix4x4 m = Matrix4x4.Scale(new Vector3(s, s, s));
        var keys = new List<string>(Parts.Keys);
        foreach (string k in keys)
        {
            MeshBuilder b = new MeshBuilder();
            b.Append(Parts[k], m);
            Parts[k] = b;
        }
        for (int i = 0; i < Cols.Count; i++)
            Cols[i] = new Col { Center = Cols[i].Center * s, Size = Cols[i].Size * s, Yaw = Cols[i].Yaw,
                                Rot = Cols[i].Rot, HasRot = Cols[i].HasRot };
        for (int i = 0; i < Hulls.Count; i++)
        {
            Vector3[] pts = new Vector3[Hulls[i].Length];
            for (int j = 0; j < pts.Length; j++) pts[j] = Hulls[i][j] * s;
            Hulls[i] = pts;
        }
        for (int i = 0; i < Spots.Count; i++)
            Spots[i] = new Spot { Pos = Spots[i].Pos * s, Kind = Spots[i].Kind };
        for (int i = 0; i < Markers.Count; i++)
            Markers[i] = new Marker { Name = Markers[i].Name, Pos = Markers[i].Pos * s, Yaw = Markers[i].Yaw, Size = Markers[i].Size * s };
        // Sentinels are left alone, so an empty piece stays empty.
        if (!IsEmpty) { lo *= s; hi *= s; }
        return this;
    }

    /// <summary>Transform placing this piece so that Pivot lands at (centre, baseY), turned by
    /// yawDeg around Y, where centre is in level-local coords.</summary>
    public Matrix4x4 Placement(Vector2 centre, float yawDeg, float baseY = 0f)
        => Matrix4x4.TRS(new Vector3(centre.x, baseY, centre.y), Quaternion.Euler(0f, yawDeg, 0f), Vector3.one)
           * Matrix4x4.Translate(-Pivot);

    /// <summary>Straight leg: the same width at the top and the foot.</summary>
    public void Leg(string key, Vector3 top, Vector3 bottom, float w) => Leg(key, top, bottom, w, w);

    /// <summary>Tapered leg: chamfered-square ring at the top point, different-width ring at the
    /// bottom, closed with flat caps.</summary>
    public void Leg(string key, Vector3 top, Vector3 bottom, float topW, float footW, float yawDeg = 0f)
    {
        MeshBuilder b = Part(key);
        Quaternion q = Quaternion.Euler(0f, yawDeg, 0f);
        Vector3[] Ring(Vector3 c, float w)
        {
            // a chamfered square cross-section (8 vertices): flats at the cardinal directions
            // joined by short 45 degree faces.
            float h = w / 2f, cut = w * 0.18f;
            // Eight points clockwise from the +z flat. The corner cut is 18 % of the width: w 0.05
            // gives half 0.025 and cut 0.009.
            var p = new[] { new Vector2(h - cut, h), new Vector2(h, h - cut), new Vector2(h, cut - h), new Vector2(h - cut, -h),
                            new Vector2(cut - h, -h), new Vector2(-h, cut - h), new Vector2(-h, h - cut), new Vector2(cut - h, h) };
            Vector3[] ring = new Vector3[8];
            for (int i = 0; i < 8; i++) ring[i] = c + q * new Vector3(p[i].x, 0f, p[i].y);
            return ring;
        }
        Vector3[] tr = Ring(top, topW), br = Ring(bottom, footW);
        float length = Vector3.Distance(top, bottom);
        for (int i = 0; i < 8; i++)
        {
            int j = (i + 1) % 8;
            Vector3 n = Vector3.Cross(br[i] - tr[i], tr[j] - tr[i]).normalized;
            // The normal is turned to point away from the leg axis.
            if (Vector3.Dot(n, (tr[i] + tr[j]) * 0.5f - top) < 0f) n = -n;
            float u0 = i / 8f, u1 = (i + 1) / 8f;
            // texture around the leg wraps along its width: u = across (0..1), v = down side length
            b.Quad(tr[i], tr[j], br[j], br[i], n, new Vector2(u0, length), new Vector2(u1, length), new Vector2(u1, 0), new Vector2(u0, 0));
            Include(tr[i]); Include(br[i]);
        }
        // Top and bottom caps, fanned from the centre.
        for (int i = 1; i < 7; i++)
        {
            b.Quad(top, tr[i], tr[i + 1], tr[i + 1], Vector3.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.one);
            b.Quad(bottom, br[i + 1], br[i], br[i], Vector3.down, Vector2.zero, Vector2.right, Vector2.one, Vector2.one);
        }
        // The remaining cap triangles around the first ring vertex.
        b.Quad(top, tr[0], tr[1], tr[1], Vector3.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.one);
        b.Quad(top, tr[7], tr[0], tr[0], Vector3.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.one);
        b.Quad(bottom, br[1], br[0], br[0], Vector3.down, Vector2.zero, Vector2.right, Vector2.one, Vector2.one);
        b.Quad(bottom, br[0], br[7], br[7], Vector3.down, Vector2.zero, Vector2.right, Vector2.one, Vector2.one);
    }

    /// <summary>Tabletop plate with a soft edge: a beveled box for a small edge, otherwise a
    /// rounded SoftBox.</summary>
    public void Top(string key, Vector3 centre, Vector3 size, float edge = 0.012f, Quaternion? rotation = null)
    {
        // The edge is capped at 45 % of the thinnest full side, and BevelBox caps it again by
        // half-size.
        float thin = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
        float e = Mathf.Min(edge, thin * 0.45f);
        // Edges of 6.5 mm or less get a flat chamfer. Larger edges get a one-step rounded SoftBox.
        // Example: a 0.03-thick top with edge 0.012 keeps 0.012 (the cap is 0.0135) and is
        // rounded.
        if (e <= 0.0065f) BevelBox(key, centre, size, e, rotation);
        else SoftBox(key, centre, size, e, rotation, 1);
    }

    /// <summary>A table's built-ins in one call: four tapered legs inset from the edges, an
    /// optional apron under the top between them, and an optional lower shelf on two rails.</summary>
    public void TableFrame(string key, float w, float d, float underTop, float legW, float apronH,
        float inset, float shelfY = 0f, string shelfKey = null, float footW = -1f)
    {
        // A negative footW means the foot is 72 % of the top width.
        if (footW < 0f) footW = legW * 0.72f;
        // These are the leg centre offsets. Example: w 1.2, inset 0.03, legW 0.05 gives ix 0.545.
        // The legs run from underTop down to y 0.
        float ix = w / 2f - inset - legW / 2f, iz = d / 2f - inset - legW / 2f;
        foreach (float sx in new[] { -1f, 1f })
        foreach (float sz in new[] { -1f, 1f })
            Leg(key, new Vector3(sx * ix, underTop, sz * iz), new Vector3(sx * ix, 0f, sz * iz), legW, footW);
        if (apronH > 0f)
        {
            float t = Mathf.Min(0.022f, legW * 0.35f), yc = underTop - apronH / 2f;
            foreach (float sz in new[] { -1f, 1f })
                BevelBox(key, new Vector3(0f, yc, sz * (iz + legW / 2f - t / 2f - 0.004f)), new Vector3(2f * ix, apronH, t), 0.004f);
            foreach (float sx in new[] { -1f, 1f })
                BevelBox(key, new Vector3(sx * (ix + legW / 2f - t / 2f - 0.004f), yc, 0f), new Vector3(t, apronH, 2f * iz), 0.004f);
        }
        if (shelfY > 0f)
        {
            float sw = 2f * ix + legW * 0.6f, sd = 2f * iz - legW * 0.2f;
            float sth = 0.018f;
            foreach (float sx in new[] { -1f, 1f })
                BevelBox(key, new Vector3(sx * ix, shelfY - 0.02f, 0f), new Vector3(legW * 0.55f, 0.04f, 2f * iz), 0.004f);
            // The 18 mm shelf rests on the rails. It reaches 0.3·legW past each leg centre in x
            // and stops 0.1·legW short of them in z.
            Top(shelfKey ?? key, new Vector3(0f, shelfY + sth / 2f, 0f), new Vector3(sw, sth, sd), 0.006f);
        }
    }

    /// <summary>Rounded box whose rounding is at least 30% of its thinnest side.</summary>
    public void Soft(string key, Vector3 centre, Vector3 size, float round = 0f, Quaternion? rotation = null)
        => SoftBox(key, centre, size, Mathf.Max(round, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.3f), rotation, 2);

    /// <summary>Torus with its hole along `axis` -- a pipe elbow, a handle, a wheel rim.
    /// R is the centerline radius, r the tube radius.</summary>
    public void Ring(string key, Vector3 centre, Vector3 axis, float R, float r, int segs = 20, int sides = 8)
    {
        axis = axis.normalized;
        Vector3 p = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        Vector3 q = Vector3.Cross(axis, p);
        var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
        for (int i = 0; i <= segs; i++)
        {
            float a = i * Mathf.PI * 2f / segs;
            Vector3 u = p * Mathf.Cos(a) + q * Mathf.Sin(a);
            for (int j = 0; j <= sides; j++)
            {
                float b = j * Mathf.PI * 2f / sides;
                Vector3 n = u * Mathf.Cos(b) + axis * Mathf.Sin(b);
                Vector3 v = centre + u * R + n * r;
                verts.Add(v); norms.Add(n);
                uvs.Add(new Vector2(i / (float)segs * 4f, j / (float)sides));
                Include(v);
            }
        }
        // Each ring has sides + 1 vertices, because the seam is duplicated for the UVs.
        int stride = sides + 1;
        for (int i = 0; i < segs; i++)
            for (int j = 0; j < sides; j++)
            {
                int a = i * stride + j, b = a + stride, c = b + 1, d = a + 1;
                tris.Add(a); tris.Add(b); tris.Add(c);
                tris.Add(a); tris.Add(c); tris.Add(d);
            }
        Part(key).AddTriangles(verts, norms, uvs, tris);
    }

    /// <summary>A control wheel: the torus rim plus short spokes through the hub, axis given by `axis`.</summary>
    public void Handwheel(string key, Vector3 centre, Vector3 axis, float R, float rim = -1f, int spokes = 4, float spin = 0f)
    {
        // The default tube is 12 % of R with an 8 mm floor. Example: R 0.2 gives 0.024.
        if (rim < 0f) rim = Mathf.Max(0.008f, R * 0.12f);
        axis = axis.normalized;
        Ring(key, centre, axis, R, rim, 22, 8);
        Vector3 p = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        Vector3 q = Vector3.Cross(axis, p);
        for (int s = 0; s < spokes; s++)
        {
            float a = spin * Mathf.Deg2Rad + s * Mathf.PI * 2f / spokes;
            Vector3 dir = p * Mathf.Cos(a) + q * Mathf.Sin(a);
            // Spokes start at 18 % of R, inside the 22 % hub, and end half a tube short of the rim
            // centreline, so they bury in both.
            SmoothRod(key, centre + dir * (R * 0.18f), centre + dir * (R - rim * 0.5f), rim * 0.55f, 8);
        }
        SmoothRod(key, centre - axis * (R * 0.12f), centre + axis * (R * 0.1f), R * 0.22f, 12);   // hub boss
    }

    /// <summary>Smooth-shaded rod between two points, with optional flat end caps.</summary>
    public void SmoothRod(string key, Vector3 a, Vector3 b, float radius, int segments = 10, bool caps = true)
    {
        Vector3 axis = b - a;
        float len = axis.magnitude;
        if (len < 0.0001f) return;
        axis /= len;
        Vector3 perp = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        Vector3 perp2 = Vector3.Cross(axis, perp);
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        // segments + 1 columns: the seam column is duplicated so u can run to 1.
        for (int s = 0; s <= segments; s++)
        {
            float ang = s * Mathf.PI * 2f / segments;
            Vector3 dir = perp * Mathf.Cos(ang) + perp2 * Mathf.Sin(ang);
            Vector3 off = dir * radius;
            verts.Add(a + off); norms.Add(dir); uvs.Add(new Vector2(s / (float)segments, 0f));
            verts.Add(b + off); norms.Add(dir); uvs.Add(new Vector2(s / (float)segments, len));
            Include(a + off); Include(b + off);
        }
        for (int s = 0; s < segments; s++)
        {
            // Vertex 2s is column s at end a and 2s+1 is the same column at end b.
            int i0 = s * 2, i1 = i0 + 1, j0 = i0 + 3, j1 = i0 + 2;
            tris.Add(i0); tris.Add(j0); tris.Add(i1);
            tris.Add(i0); tris.Add(j1); tris.Add(j0);
        }
        if (caps)
        {
            // The caps get their own vertices with axis normals, so the rim stays a hard edge. The
            // a-end cap is wound the other way so both caps face outward.
            foreach (var (c, n, flip) in new[] { (a, -axis, true), (b, axis, false) })
            {
                int ci = verts.Count;
                verts.Add(c); norms.Add(n); uvs.Add(new Vector2(0.5f, 0.5f));
                for (int s = 0; s <= segments; s++)
                {
                    float ang = s * Mathf.PI * 2f / segments;
                    verts.Add(c + (perp * Mathf.Cos(ang) + perp2 * Mathf.Sin(ang)) * radius);
                    norms.Add(n);
                    uvs.Add(new Vector2(0.5f + Mathf.Cos(ang) * 0.5f, 0.5f + Mathf.Sin(ang) * 0.5f));
                }
                for (int s = 0; s < segments; s++)
                {
                    if (flip) { tris.Add(ci); tris.Add(ci + s + 2); tris.Add(ci + s + 1); }
                    else      { tris.Add(ci); tris.Add(ci + s + 1); tris.Add(ci + s + 2); }
                }
            }
        }
        Part(key).AddTriangles(verts, norms, uvs, tris);
    }

    /// <summary>Flat-profile extrusion along a specific rotation: the silhouette is in the XY
    /// plane of the given frame, depth runs along rot's +Z.  `smooth` averages normals across
    /// shallow joints; a sharp corner still gets a hard edge.</summary>
    public void Extrude(string key, System.Collections.Generic.IList<Vector2> profile, Vector3 origin,
        Quaternion rot, float length, bool smooth = true)
    {
        MeshBuilder b = Part(key);
        int n = profile.Count;
        Vector2[] edgeN = new Vector2[n];
        Vector3 L(Vector2 p, float z) => origin + rot * new Vector3(p.x, p.y, z);
        for (int i = 0; i < n; i++)
        {
            Vector2 d = profile[(i + 1) % n] - profile[i];
            edgeN[i] = new Vector2(d.y, -d.x).normalized;   // outward, for a counter-clockwise outline
        }
        // Normals are averaged only where the two adjoining edge normals differ by less than 40
        // degrees. Sharper turns keep each edge's own normal, giving a hard edge.
        Vector2 VN(int i, int edge) =>
            smooth && Vector2.Angle(edgeN[(i - 1 + n) % n], edgeN[i]) < 40f
                ? (edgeN[(i - 1 + n) % n] + edgeN[i]).normalized : edgeN[edge];
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            Vector2 vni = VN(i, i), vnj = VN(j, i);
            Vector3 f0 = L(profile[i], 0f), f1 = L(profile[j], 0f);
            Vector3 e0 = L(profile[i], length), e1 = L(profile[j], length);
            Vector3 n0 = rot * new Vector3(vni.x, vni.y, 0f), n1 = rot * new Vector3(vnj.x, vnj.y, 0f);
            Vector3 nn = rot * new Vector3(edgeN[i].x, edgeN[i].y, 0f);
            float v0 = i / (float)n, v1 = (i + 1) / (float)n;
            b.QuadSmooth(f0, f1, e1, e0, n0, n1, n1, n0, nn,
                new Vector2(v0, 0), new Vector2(v1, 0), new Vector2(v1, length), new Vector2(v0, length));
            Include(f0); Include(e0);
        }
        // end caps: fan triangles from the profile's average point
        Vector2 cen = Vector2.zero;
        // The caps fan from the average of the outline points. They are only correct when every
        // edge can be seen from that point, as with a convex outline.
        foreach (Vector2 p in profile) cen += p;
        cen /= n;
        Vector3 back = rot * -Vector3.forward, fwd = rot * Vector3.forward;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            b.Quad(L(cen, 0f), L(profile[j], 0f), L(profile[i], 0f), L(profile[i], 0f), back, Vector2.zero, Vector2.right, Vector2.one, Vector2.one);
            b.Quad(L(cen, length), L(profile[i], length), L(profile[j], length), L(profile[j], length), fwd, Vector2.zero, Vector2.right, Vector2.one, Vector2.one);
        }
    }

    /// <summary>Segmented strap band along a path.  Each segment is an oriented Top() aligned
    /// with the path, `up` giving the band's upward side.</summary>
    public void Band(string key, System.Collections.Generic.IList<Vector3> path,
                     float width, float thick, Vector3 up, float edge = 0.006f)
    {
        for (int i = 0; i + 1 < path.Count; i++)
        {
            Vector3 a = path[i], b = path[i + 1];
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.0001f) continue;
            Vector3 dir = d / len;
            Quaternion rot = Quaternion.LookRotation(dir, up);   // band length along d
            // Each segment is lengthened by 0.9·min(thick, width), so neighbours overlap at the
            // joints. Width 0.03 and thick 0.004 add 3.6 mm.
            Top(key, (a + b) / 2f, new Vector3(width, thick, len + Mathf.Min(thick, width) * 0.9f), edge,
                rot);
        }
    }

    /// <summary>A stand-in for a vanilla prop: an empty piece with the given footprint and height,
    /// carrying a clone marker so the asset pipeline swaps in the vanilla object's mesh.
    /// longAlongZ picks the floor-prop footprint orientation.</summary>
    public static FurniturePiece Clone(string name, string source, Vector2 footprint, float height, bool longAlongZ)
    {
        var fp = new FurniturePiece(name);
        // The bounds sit on y 0 around the origin, so Pivot is the origin. The piece has bounds
        // but no mesh.
        fp.Include(new Vector3(-footprint.x / 2f, 0f, -footprint.y / 2f));
        fp.Include(new Vector3(footprint.x / 2f, height, footprint.y / 2f));
        // The marker name is the prefix, the source, then floorlong or floorwide, separated by
        // '|'.
        fp.AddMarker(ClonePrefix + source + "|" + (longAlongZ ? "floorlong" : "floorwide"),
            Vector3.zero, footprint);
        return fp;
    }

    /// <summary>A hanging shirt cut out of the vanilla clothing atlas.
    /// `top` is the collar point, `rot` the model->world rotation, `which` picks one of the
    /// five atlas slices, `height` the shirt's hanging length.</summary>
    static readonly (float x0, float x1, float y0, float y1)[] ShirtRects =
    {
        // atlas pixels, x, then y measured down (v -> 1 - v over 1024)
        (20f, 332f, 345f, 685f),
        (385f, 670f, 335f, 645f),
        (688f, 1024f, 335f, 650f),
        (42f, 300f, 718f, 980f),
        (345f, 668f, 688f, 1000f),
    };
    public void HungShirt(Vector3 top, Quaternion rot, int which, float height)
    {
        // An out-of-range index falls back to the first or last slice.
        var (x0, x1, y0, y1) = ShirtRects[Mathf.Clamp(which, 0, ShirtRects.Length - 1)];
        // This keeps the slice's pixel aspect. Example: a 300×400 px slice hung 0.8 long is 0.6
        // wide, so halfW is 0.3.
        float halfW = height * (x1 - x0) / (y1 - y0) / 2f;   // keep the slice's aspect
        // Atlas rows count down from the top, hence v = 1 - y/1024.
        float uL = x0 / 1024f, uR = x1 / 1024f, vT = 1f - y1 / 1024f, vB = 1f - y0 / 1024f;
        var fabric = new MeshBuilder();
        Vector3 a = new Vector3(-halfW, -height, 0f), b = new Vector3(-halfW, 0f, 0f),
                c = new Vector3(halfW, 0f, 0f), d = new Vector3(halfW, -height, 0f);
        // two sheets, one facing each way, a few millimetres apart
        Vector3 off = Vector3.forward * 0.002f;
        fabric.Quad(a + off, b + off, c + off, d + off, Vector3.forward, new Vector2(uL, vB), new Vector2(uL, vT), new Vector2(uR, vT), new Vector2(uR, vB));
        fabric.Quad(d - off, c - off, b - off, a - off, Vector3.back, new Vector2(uR, vB), new Vector2(uR, vT), new Vector2(uL, vT), new Vector2(uL, vB));
        // The sheets hang from y 0 down to -height in shirt space, so top is the collar point
        // after rot.
        Model("vanilla_shirts", fabric, Matrix4x4.TRS(top, rot, Vector3.one));
    }

    /// <summary>Vanilla's cardboard box mesh stretched to this footprint and height.  Falls back
    /// to a plain rounded box when the mesh isn't available.</summary>
    public void VanillaBox(Vector3 centre, Vector3 size, Quaternion rot)
    {
        MeshBuilder vanilla = ModelLibrary.Mesh("cardboard_box.mesh");
        if (vanilla == null) { Top("furn_cardboard", centre, size, 0.006f, rot); return; }
        // The bounds are cached in a static, shared by every piece for the life of the process.
        if (!boxBounds.HasValue)
        {
            Bounds bb = new Bounds();  bool any = false;
            // Bounds start from the first vertex, so the default zero-size box at the origin isn't
            // swept in.
            foreach (Vector3 v in vanilla.Vertices) { if (any) bb.Encapsulate(v); else { bb = new Bounds(v, Vector3.zero); any = true; } }
            boxBounds = bb;
        }
        Bounds b = boxBounds.Value;
        // The 1 mm floor avoids dividing by a zero extent.
        Vector3 k = new Vector3(size.x / Mathf.Max(0.001f, b.size.x), size.y / Mathf.Max(0.001f, b.size.y), size.z / Mathf.Max(0.001f, b.size.z));
        // The mesh is centred on its bounds, stretched per axis, then turned and placed.
        Matrix4x4 m = Matrix4x4.TRS(centre, rot, Vector3.one) * Matrix4x4.Scale(k) * Matrix4x4.Translate(-b.center);
        // two material variants, one picked per crate from its position
        bool stuffed = Mathf.Abs(centre.x * 17.3f + centre.y * 5.1f + centre.z * 11.7f) % 1f < 0.6f;
        Model(stuffed ? "vanilla_cardboard" : "vanilla_cardboard_plain", vanilla, m);
    }
}
}
