/*
 * Collects geometry for one Unity Mesh in four parallel lists. A vertex's position, normal and UV
 * share one index, and the index list holds triangles as triples. Nearly every primitive (walls,
 * boxes, tubes, cylinders, lathed and swept shapes, trays, discs and rings) ends in Quad or
 * AddTriangles, and both choose each triangle's winding from the normal it is meant to face. Oval
 * and Bend only return point paths, which SweepTube can turn into pipes. Finished builders can be
 * merged into another with Append, AppendClipped or AppendStretched, and ToMesh copies the lists
 * into a Mesh once all geometry is in.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0;

/// <summary>
/// Accumulates triangles into a single mesh with guaranteed outward normals.
/// </summary>
internal sealed class MeshBuilder
{
    /// <summary>
    /// verts, normals and uvs stay the same length because every adder pushes one entry to each per
    /// vertex; tris stores indices into them in groups of three.
    /// </summary>
    private readonly List<Vector3> verts = new(), normals = new();
    private readonly List<Vector2> uvs = new();
    private readonly List<int> tris = new();

    /// <summary>Planar UVs projected onto the XY plane (value in 0..1).</summary>
    public void PlanarUvFront()
    {
        // An empty builder returns here, so the MaxValue/MinValue seeds never reach the divisions
        // below.
        if (verts.Count == 0) return;
        // minZ and maxZ hold the range of vertex y values, as the loop below shows.
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (var v in verts)
        {
            minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
            minZ = Mathf.Min(minZ, v.y); maxZ = Mathf.Max(maxZ, v.y);
        }
        // U runs from 1 at the lowest x to 0 at the highest, and V from 0 at the lowest y to 1 at
        // the highest; with x spanning 2..4, a vertex at x 3 gets U 0.5. The 1e-5 floor keeps a
        // flat extent from dividing by zero. It writes uvs by index, so it relies on uvs already
        // holding one entry per vertex.
        for (int i = 0; i < verts.Count; i++)
            uvs[i] = new Vector2((maxX - verts[i].x) / Mathf.Max(maxX - minX, 1e-5f),
                (verts[i].y - minZ) / Mathf.Max(maxZ - minZ, 1e-5f));
    }

    public bool IsEmpty => verts.Count == 0;

    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
    {
        // New vertices start at the current count, so the six indices below address only the four
        // added here. No vertices are shared with earlier quads, so each quad shades flat with its
        // single normal.
        int i = verts.Count;
        verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
        normals.Add(n); normals.Add(n); normals.Add(n); normals.Add(n);
        uvs.Add(ua); uvs.Add(ub); uvs.Add(uc); uvs.Add(ud);
        // Force triangle winding to agree with the intended normal.
        if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0)
        {
            // The test looks only at triangle a, b, c and applies the result to both halves, so
            // the corners are expected to be coplanar and given in order around the quad. When a
            // equals b the cross product is zero, the dot is 0 and this order is kept.
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
        }
        else
        {
            // Swapping the last two indices of each triangle turns both front faces toward n.
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 1);
            tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
        }
    }

    public void WallRect(Vector3 origin, Vector3 normal, float s0, float s1,
        float y0, float y1, float uBase, float uScale, float vScale)
    {
        // Spans under a millimetre in width or height emit nothing, so empty or inverted ranges
        // are harmless.
        if (s1 - s0 < 0.001f || y1 - y0 < 0.001f) return;
        // right is horizontal and perpendicular to the normal; for normal = forward it works out
        // to (-1, 0, 0), so s grows toward -x. y is absolute height added to the origin's own y,
        // which BoxSides passes as 0.
        Vector3 right = Vector3.Cross(Vector3.up, -normal).normalized;
        Vector3 P(float s, float y) => origin + right * s + Vector3.up * y;
        // Adding uBase lets walls at different offsets continue one texture; in BoxSides, centre x
        // 3, half-width 1 and uScale 2 give the front wall U 1..2.
        Vector2 U(float s, float y) => new((uBase + s) / uScale, y / vScale);
        Quad(P(s0, y0), P(s0, y1), P(s1, y1), P(s1, y0), normal,
            U(s0, y0), U(s0, y1), U(s1, y1), U(s1, y0));
    }

    /// <summary>
    /// UVs are world X and Z divided by uvScale, so neighbouring rectangles tile seamlessly; x 0..4
    /// with uvScale 2 spans U 0..2. Corner order is fixed, and Quad reverses the winding when
    /// facingUp is false.
    /// </summary>
    public void FlatRect(float x0, float z0, float x1, float z1, float y, bool facingUp, float uvScale)
    {
        Vector3 n = facingUp ? Vector3.up : Vector3.down;
        Quad(new Vector3(x0, y, z0), new Vector3(x0, y, z1), new Vector3(x1, y, z1), new Vector3(x1, y, z0), n,
            new Vector2(x0 / uvScale, z0 / uvScale), new Vector2(x0 / uvScale, z1 / uvScale),
            new Vector2(x1 / uvScale, z1 / uvScale), new Vector2(x1 / uvScale, z0 / uvScale));
    }

    /// <summary>A flat rectangle with UVs normalised to 0..1, so the texture is shown exactly once.</summary>
    public void FlatRectUnit(float x0, float z0, float x1, float z1, float y, bool facingUp)
    {
        Vector3 n = facingUp ? Vector3.up : Vector3.down;
        Quad(new Vector3(x0, y, z0), new Vector3(x0, y, z1), new Vector3(x1, y, z1), new Vector3(x1, y, z0), n,
            new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
    }

    /// <summary>The four side walls of a box, facing outward.</summary>
    public void BoxSides(Vector3 center, Vector3 size, float vScale)
    {
        // Each wall sits at the box's x or z extent, with its bottom and top at center.y ±
        // size.y/2. All four use uScale 2 with the centre coordinate as uBase. No top or bottom is
        // emitted.
        float hx = size.x / 2, hz = size.z / 2;
        float ty0 = center.y - size.y / 2, ty1 = center.y + size.y / 2;
        WallRect(new Vector3(center.x, 0, center.z + hz), Vector3.forward, -hx, hx, ty0, ty1, center.x, 2f, vScale);
        WallRect(new Vector3(center.x, 0, center.z - hz), Vector3.back, -hx, hx, ty0, ty1, center.x, 2f, vScale);
        WallRect(new Vector3(center.x + hx, 0, center.z), Vector3.right, -hz, hz, ty0, ty1, center.z, 2f, vScale);
        WallRect(new Vector3(center.x - hx, 0, center.z), Vector3.left, -hz, hz, ty0, ty1, center.z, 2f, vScale);
    }

    /// <summary>
    /// A yawed box with proper outward normals and UVs.
    /// </summary>
    public void SolidBox(Vector3 center, Vector3 size, float yawDegrees = 0f,
        float uvScale = 1f, bool top = true, bool bottom = false)
    {
        // Corners are built in box-local space, rotated about Y by the yaw and offset by center.
        // Face normals are rotated the same way, so Quad's winding test matches the turned box.
        var rot = Quaternion.Euler(0f, yawDegrees, 0f);
        Vector3 P(float x, float y, float z) => center + rot * new Vector3(x, y, z);
        void Face(Vector3 n, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float uw, float vh)
        {
            // UVs span the face's own width and height divided by uvScale; a 2 by 1 face with
            // uvScale 1 maps U 0..2 and V 0..1.
            Vector3 wn = rot * n;
            Quad(a, b, c, d, wn, new Vector2(0, 0), new Vector2(0, vh / uvScale),
                new Vector2(uw / uvScale, vh / uvScale), new Vector2(uw / uvScale, 0));
        }
        Vector3 h = size * 0.5f;
        Face(Vector3.forward, P(h.x, -h.y, h.z), P(h.x, h.y, h.z), P(-h.x, h.y, h.z), P(-h.x, -h.y, h.z), size.x, size.y);
        Face(Vector3.back, P(-h.x, -h.y, -h.z), P(-h.x, h.y, -h.z), P(h.x, h.y, -h.z), P(h.x, -h.y, -h.z), size.x, size.y);
        Face(Vector3.right, P(h.x, -h.y, -h.z), P(h.x, h.y, -h.z), P(h.x, h.y, h.z), P(h.x, -h.y, h.z), size.z, size.y);
        Face(Vector3.left, P(-h.x, -h.y, h.z), P(-h.x, h.y, h.z), P(-h.x, h.y, -h.z), P(-h.x, -h.y, -h.z), size.z, size.y);
        // bottom defaults to false, so the underside is only emitted when asked.
        if (top) Face(Vector3.up, P(-h.x, h.y, -h.z), P(-h.x, h.y, h.z), P(h.x, h.y, h.z), P(h.x, h.y, -h.z), size.x, size.z);
        if (bottom) Face(Vector3.down, P(-h.x, -h.y, h.z), P(-h.x, -h.y, -h.z), P(h.x, -h.y, -h.z), P(h.x, -h.y, h.z), size.x, size.z);
    }

    /// <summary>A straight tube between two points, optionally capped at both ends.</summary>
    public void Tube(Vector3 a, Vector3 b, float radius, int segments = 10, bool caps = true)
    {
        Vector3 axis = b - a;
        float length = axis.magnitude;
        // An axis shorter than 0.0001 has no usable direction, so nothing is emitted.
        if (length < 0.0001f) return;
        Vector3 dir = axis / length;
        // u is a unit vector perpendicular to the axis; Vector3.right replaces up when the axis is
        // nearly vertical (|dir.y| at least 0.95), where the cross with up would be close to zero.
        // w completes the frame at unit length because dir and u are perpendicular unit vectors.
        Vector3 u = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        Vector3 w = Vector3.Cross(dir, u);
        for (int i = 0; i < segments; i++)
        {
            // Each segment spans angles a0..a1, and its side quad's normal points through the
            // middle of that arc. U is the fraction of the way around, while V is distance along
            // the axis in world units with no scale. With segments zero or less the loop emits
            // nothing.
            float a0 = i * Mathf.PI * 2f / segments, a1 = (i + 1) * Mathf.PI * 2f / segments;
            Vector3 r0 = (u * Mathf.Cos(a0) + w * Mathf.Sin(a0)) * radius;
            Vector3 r1 = (u * Mathf.Cos(a1) + w * Mathf.Sin(a1)) * radius;
            float col0 = (float)i / segments, col1 = (float)(i + 1) / segments;
            Quad(a + r0, b + r0, b + r1, a + r1, ((r0 + r1) * 0.5f).normalized,
                new Vector2(col0, 0), new Vector2(col0, length), new Vector2(col1, length), new Vector2(col1, 0));
            if (caps)
            {
                // Caps are added per segment: each is a wedge from the end's centre to two rim
                // points, with the last corner repeated so the second triangle has no area. Every
                // wedge gets the same UVs regardless of its angle.
                Quad(b, b + r0, b + r1, b + r1, dir,
                    new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.right, Vector2.right);
                Quad(a, a + r1, a + r0, a + r0, -dir,
                    new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.right, Vector2.right);
            }
        }
    }

    /// <summary>A cylinder with proper outward normals and smooth UVs.</summary>
    /// <param name="baseCenter">Centre of the bottom rim.</param>
    /// <param name="radius">Radius in metres.</param>
    /// <param name="height">Height in metres (bottom rim == baseCenter.y).</param>
    /// <param name="segments">Circumference divisions (kept separate from UV scale).</param>
    /// <param name="topCap">Whether to emit the top disc.</param>
    /// <param name="bottomCap">Whether to emit the bottom disc.</param>
    /// <param name="uvScale">Metres per texture repeat.</param>
    public void Cylinder(Vector3 baseCenter, float radius, float height,
        int segments = 10, bool topCap = true, bool bottomCap = false, float uvScale = 1f)
    {
        // Fewer than three segments cannot enclose an area, so the count is raised to 3.
        segments = Mathf.Max(3, segments);
        float circumference = 2f * Mathf.PI * radius;
        for (int i = 0; i < segments; i++)
        {
            float a0 = 2 * Mathf.PI * i / segments, a1 = 2 * Mathf.PI * (i + 1) / segments;
            Vector3 d0 = new(Mathf.Cos(a0), 0, Mathf.Sin(a0));
            Vector3 d1 = new(Mathf.Cos(a1), 0, Mathf.Sin(a1));
            Vector3 b0 = baseCenter + d0 * radius, b1 = baseCenter + d1 * radius;
            Vector3 t0 = b0 + Vector3.up * height, t1 = b1 + Vector3.up * height;
            Vector3 n = ((d0 + d1) * 0.5f).normalized;
            // U is arc length around the rim divided by uvScale, so texels match V in size. With
            // radius 0.5, 10 segments and uvScale 1, the circumference is about 3.14, so U steps
            // about 0.314 per segment.
            float col0 = circumference * i / segments / uvScale;
            float col1 = circumference * (i + 1) / segments / uvScale;
            float rowH = height / uvScale;
            Quad(b0, t0, t1, b1, n, new Vector2(col0, 0), new Vector2(col0, rowH), new Vector2(col1, rowH), new Vector2(col1, 0));
            if (topCap)
            {
                Vector3 c = baseCenter + Vector3.up * height;
                // Top wedge: the centre is repeated so one triangle is empty, and the rim UVs map
                // the unit circle into the 0..1 square.
                Quad(c, c, t1, t0, Vector3.up,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f + d1.x * 0.5f, 0.5f + d1.z * 0.5f),
                    new Vector2(0.5f + d0.x * 0.5f, 0.5f + d0.z * 0.5f));
            }
            if (bottomCap)
            {
                Vector3 c = baseCenter;
                // The bottom wedge lists its rim points in the opposite order to the top one.
                Quad(c, c, b0, b1, Vector3.down,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f + d0.x * 0.5f, 0.5f + d0.z * 0.5f),
                    new Vector2(0.5f + d1.x * 0.5f, 0.5f + d1.z * 0.5f));
            }
        }
    }

    /// <summary>
    /// Revolution mesh: a profile of (radius, height) points swept around the Y
    /// axis. V follows the arc length along the profile; optional thickness adds
    /// an inner wall by revolving a contracted profile with flipped normals.
    /// </summary>
    public void Lathe(Vector3 centre, IList<Vector2> profile, int segments, float thickness = 0f)
    {
        // A single point describes no surface.
        if (profile == null || profile.Count < 2) return;
        // The outer skin comes first; each profile point is (radius, height) relative to centre.
        Revolve(centre, profile, segments, false);
        // When the first point lies off the axis, its opening is closed with a downward-facing
        // disc at that height.
        if (profile[0].x > 0.001f)
            Disc(centre.x, centre.z, centre.y + profile[0].y, profile[0].x, segments, true);
        if (thickness <= 0f) return;
        // The inner profile moves each radius in by thickness, with 0.004 as the smallest radius,
        // and raises the first point by thickness to form a floor. Profile (0.3,0),(0.35,0.5) with
        // thickness 0.02 gives (0.28,0.02),(0.33,0.5).
        var inner = new List<Vector2>();
        for (int i = 0; i < profile.Count; i++)
            inner.Add(new Vector2(Mathf.Max(0.004f, profile[i].x - thickness), i == 0 ? profile[0].y + thickness : profile[i].y));
        Revolve(centre, inner, segments, true);
        var out1 = profile[profile.Count - 1];
        var inn1 = inner[inner.Count - 1];
        // An upward ring joins the walls at the last point's height, and an upward disc covers the
        // inner floor. In the example above, the ring spans radius 0.33..0.35 at height 0.5 and
        // the disc has radius 0.28 at height 0.02.
        Ring(centre.x, centre.z, centre.y + out1.y, inn1.x, out1.x, segments, false);
        Disc(centre.x, centre.z, centre.y + inner[0].y, inner[0].x, segments, false);
    }

    private void Revolve(Vector3 centre, IList<Vector2> profile, int segments, bool inward)
    {
        // cols is segments + 1, so the seam column is repeated at the same positions with U 1
        // instead of 0, avoiding a texture wrap. Vertices are shared by neighbouring cells, so
        // normals blend smoothly.
        int rows = profile.Count, cols = segments + 1;
        var v = new List<Vector3>(rows * cols);
        var n = new List<Vector3>(rows * cols);
        var uv = new List<Vector2>(rows * cols);
        float arc = 0f;
        for (int r = 0; r < rows; r++)
        {
            // V is the cumulative distance along the profile, in the profile's own units.
            if (r > 0) arc += Vector2.Distance(profile[r], profile[r - 1]);
            // The tangent is the difference of the neighbouring points, one-sided at the first and
            // last rows. Rotating it to (y, -x) gives the 2D normal: a profile climbing straight
            // up has tangent (0,1) and radial (1,0), pointing away from the axis. inward reverses
            // it.
            Vector2 tangent = profile[Mathf.Min(r + 1, rows - 1)] - profile[Mathf.Max(r - 1, 0)];
            Vector2 radial = new Vector2(tangent.y, -tangent.x).normalized;
            if (inward) radial = -radial;
            for (int c = 0; c < cols; c++)
            {
                float a = c * Mathf.PI * 2f / segments;
                Vector3 dir = new(Mathf.Cos(a), 0, Mathf.Sin(a));
                v.Add(centre + dir * profile[r].x + Vector3.up * profile[r].y);
                // The 2D normal becomes 3D by placing its x along this column's horizontal
                // direction and keeping its y as height.
                n.Add((dir * radial.x + Vector3.up * radial.y).normalized);
                uv.Add(new Vector2((float)c / segments, arc));
            }
        }
        var t = new List<int>();
        for (int r = 0; r + 1 < rows; r++)
            for (int c = 0; c < segments; c++)
            {
                // a0 and a1 are neighbouring columns on row r, and b0 and b1 are the same columns
                // on the next row. Each cell becomes two triangles whose order AddFacing picks.
                int a0 = r * cols + c, a1 = a0 + 1, b0 = a0 + cols, b1 = b0 + 1;
                AddFacing(t, v, n, a0, b0, a1);
                AddFacing(t, v, n, a1, b0, b1);
            }
        // The indices in t are local to v, and AddTriangles shifts them by the builder's vertex
        // count.
        AddTriangles(v, n, uv, t);
    }

    /// <summary>
    /// Sweeps a circle of the given radius along an arbitrary polyline. The rim
    /// is parallel-transported along the path (seeded perpendicular to the first
    /// tangent). V follows the distance travelled along the path.
    /// </summary>
    public void SweepTube(IList<Vector3> path, float radius, int segments = 14,
        bool capStart = true, bool capEnd = true)
    {
        int n = path.Count;
        if (n < 2) return;
        var tangents = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            // Tangents come from the neighbouring points, one-sided at the ends; a zero difference
            // from repeated points falls back to up.
            Vector3 t = path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)];
            tangents[i] = t.sqrMagnitude > 1e-8f ? t.normalized : Vector3.up;
        }
        // The rim frame is seeded the same way as in Tube, perpendicular to the first tangent.
        Vector3 u = Vector3.Cross(tangents[0], Mathf.Abs(tangents[0].y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        int cols = segments + 1;
        var v = new List<Vector3>(n * cols);
        var norms = new List<Vector3>(n * cols);
        var uv = new List<Vector2>(n * cols);
        float dist = 0f;
        for (int i = 0; i < n; i++)
        {
            if (i > 0)
            {
                dist += Vector3.Distance(path[i], path[i - 1]);
                // Turning u by the shortest rotation from the previous tangent to the current one
                // carries the rim along the bend without letting it spin about the path.
                u = (Quaternion.FromToRotation(tangents[i - 1], tangents[i]) * u).normalized;
            }
            Vector3 w = Vector3.Cross(tangents[i], u);
            for (int s = 0; s < cols; s++)
            {
                float a = s * Mathf.PI * 2f / segments;
                // nrm is the unit rim direction, used both to place the vertex and as its normal.
                Vector3 nrm = u * Mathf.Cos(a) + w * Mathf.Sin(a);
                v.Add(path[i] + nrm * radius);
                norms.Add(nrm);
                uv.Add(new Vector2((float)s / segments, dist));
            }
        }
        var tris = new List<int>();
        for (int i = 0; i + 1 < n; i++)
            for (int s = 0; s < segments; s++)
            {
                int a0 = i * cols + s, a1 = a0 + 1, b0 = a0 + cols, b1 = b0 + 1;
                AddFacing(tris, v, norms, a0, b0, a1);
                AddFacing(tris, v, norms, a1, b0, b1);
            }
        AddTriangles(v, norms, uv, tris);
        // Caps read rim positions from the local list v, where the first ring starts at index 0
        // and the last at (n-1)*cols. The start cap faces back along the path and the end cap
        // faces forward.
        if (capStart) CapRing(path[0], -tangents[0], v, 0, segments);
        if (capEnd) CapRing(path[n - 1], tangents[n - 1], v, (n - 1) * cols, segments);
    }

    private void CapRing(Vector3 centre, Vector3 normal, List<Vector3> ring, int first, int segments)
    {
        // Needs segments + 1 rim points from first on. Each wedge repeats its last corner, so only
        // its first triangle has area.
        for (int s = 0; s < segments; s++)
            Quad(centre, ring[first + s], ring[first + s + 1], ring[first + s + 1], normal,
                new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.right, Vector2.right);
    }

    /// <summary>
    /// Open tray with sloped outer and inner walls, a top rim, an inner floor
    /// and an underside, so it shows no back faces from any side.
    /// </summary>
    public void OpenTray(Vector3 top, float tw, float td, float bw, float bd,
        float h, float t, float yaw)
    {
        // All corners are measured from top, the centre of the rim, and then yawed. Depth runs
        // negative, so the outer bottom sits at -h.
        Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
        Vector3 P(float x, float y, float z) => top + rot * new Vector3(x, y, z);
        // Inside OpenTray this local Ring hides the Ring member method.
        void Ring(float w0, float d0, float y0, float w1, float d1, float y1, bool inward)
        {
            // inward flips the normals toward the tray's centre.
            Vector2[] p0 = { new(-w0, -d0), new(w0, -d0), new(w0, d0), new(-w0, d0) };
            Vector2[] p1 = { new(-w1, -d1), new(w1, -d1), new(w1, d1), new(-w1, d1) };
            // Each side quad joins edge i→j of rectangle p0 at height y0 to the same edge of
            // rectangle p1 at y1.
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                Vector3 a = P(p0[i].x, y0, p0[i].y), b = P(p1[i].x, y1, p1[i].y);
                Vector3 c = P(p1[j].x, y1, p1[j].y), d = P(p0[j].x, y0, p0[j].y);
                // The cross product's sign follows the corner order. Comparing it with the quad's
                // offset from the axis point at mid-height turns it away from the centre before
                // inward may flip it back.
                Vector3 n = Vector3.Cross(b - a, d - a).normalized;
                Vector3 ctr = (a + b + c + d) / 4f - P(0, (y0 + y1) / 2f, 0);
                if (Vector3.Dot(n, ctr) < 0) n = -n;
                if (inward) n = -n;
                Quad(a, b, c, d, n, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            }
        }
        float tw2 = tw / 2, td2 = td / 2, bw2 = bw / 2, bd2 = bd / 2;
        Ring(bw2, bd2, -h, tw2, td2, 0f, false);
        // The inner wall is inset by t and its bottom raised by t, so walls and floor are t thick.
        Ring(bw2 - t, bd2 - t, -h + t, tw2 - t, td2 - t, 0f, true);     // inner wall
        Vector3 up = rot * Vector3.up;
        // Four strips of width t cover the rim at height 0: two full-depth ones at the x ends, and
        // two shorter ones at the z ends between them, so no strips overlap.
        Quad(P(-tw2, 0, -td2), P(-tw2, 0, td2), P(-tw2 + t, 0, td2), P(-tw2 + t, 0, -td2), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        Quad(P(tw2 - t, 0, -td2), P(tw2 - t, 0, td2), P(tw2, 0, td2), P(tw2, 0, -td2), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        Quad(P(-tw2 + t, 0, -td2), P(-tw2 + t, 0, -td2 + t), P(tw2 - t, 0, -td2 + t), P(tw2 - t, 0, -td2), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        Quad(P(-tw2 + t, 0, td2 - t), P(-tw2 + t, 0, td2), P(tw2 - t, 0, td2), P(tw2 - t, 0, td2 - t), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        // Inner floor and underside.
        Quad(P(-bw2 + t, -h + t, -bd2 + t), P(-bw2 + t, -h + t, bd2 - t), P(bw2 - t, -h + t, bd2 - t), P(bw2 - t, -h + t, -bd2 + t), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        // The underside faces -up at the outer bottom size.
        Quad(P(-bw2, -h, -bd2), P(bw2, -h, -bd2), P(bw2, -h, bd2), P(-bw2, -h, bd2), -up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
    }

    /// <summary>Closed oval path in the XZ plane around a centre point.</summary>
    public static List<Vector3> Oval(Vector3 centre, float rx, float rz, int steps = 28)
    {
        // steps + 1 points are produced, so the last point repeats the first and a sweep along the
        // path closes. With steps 4, rx 2 and rz 1, the offsets are about (2,0,0), (0,0,1),
        // (-2,0,0), (0,0,-1), (2,0,0).
        var path = new List<Vector3>();
        for (int i = 0; i <= steps; i++)
        {
            float a = i * Mathf.PI * 2f / steps;
            path.Add(centre + new Vector3(Mathf.Cos(a) * rx, 0, Mathf.Sin(a) * rz));
        }
        return path;
    }

    /// <summary>Quarter-circle path starting at <paramref name="start"/>, turning from one direction toward the other.</summary>
    public static List<Vector3> Bend(Vector3 start, Vector3 from, Vector3 to, float radius, int steps = 10)
    {
        var path = new List<Vector3>();
        // The turn centre lies radius along to from start. At a = 0 the point is start, moving
        // along from; at a = π/2 it is start + (to + from) * radius, moving along to. From forward
        // and to right with radius 1 ends at start + (1,0,1). This gives a quarter circle when
        // from and to are perpendicular unit vectors.
        Vector3 center = start + to * radius;
        for (int i = 0; i <= steps; i++)
        {
            float a = (float)i / steps * Mathf.PI / 2f;
            path.Add(center - to * (Mathf.Cos(a) * radius) + from * (Mathf.Sin(a) * radius));
        }
        return path;
    }

    private static void AddFacing(List<int> tri, List<Vector3> v, List<Vector3> n, int a, int b, int c)
    {
        // The triangle's face normal is compared with the sum of its three vertex normals; a
        // non-negative dot keeps a, b, c, otherwise b and c are swapped.
        Vector3 f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
        if (Vector3.Dot(f, n[a] + n[b] + n[c]) >= 0) { tri.Add(a); tri.Add(b); tri.Add(c); }
        else { tri.Add(a); tri.Add(c); tri.Add(b); }
    }

    public void Disc(float cx, float cz, float y, float radius, int segments, bool facingDown)
    {
        // Each segment is a wedge whose repeated centre leaves the second triangle empty; rim UVs
        // map the circle into the 0..1 square.
        Vector3 centre = new(cx, y, cz);
        Vector3 n = facingDown ? Vector3.down : Vector3.up;
        for (int i = 0; i < segments; i++)
        {
            float a0 = 2 * Mathf.PI * i / segments, a1 = 2 * Mathf.PI * (i + 1) / segments;
            Vector3 d0 = new(Mathf.Cos(a0), 0, Mathf.Sin(a0)), d1 = new(Mathf.Cos(a1), 0, Mathf.Sin(a1));
            Vector2 uv0 = new(0.5f + d0.x * 0.5f, 0.5f + d0.z * 0.5f), uv1 = new(0.5f + d1.x * 0.5f, 0.5f + d1.z * 0.5f);
            Quad(centre, centre + d0 * radius, centre + d1 * radius, centre, n,
                new Vector2(0.5f, 0.5f), uv0, uv1, new Vector2(0.5f, 0.5f));
        }
    }

    public void Ring(float cx, float cz, float y, float r0, float r1, int segments, bool facingDown)
    {
        Vector3 n = facingDown ? Vector3.down : Vector3.up;
        for (int i = 0; i < segments; i++)
        {
            float a0 = 2 * Mathf.PI * i / segments, a1 = 2 * Mathf.PI * (i + 1) / segments;
            Vector3 d0 = new(Mathf.Cos(a0), 0, Mathf.Sin(a0)), d1 = new(Mathf.Cos(a1), 0, Mathf.Sin(a1));
            Vector3 c = new(cx, y, cz);
            // Each quad spans the band from r0 to r1 and gets the full 0..1 UV square, so the
            // texture repeats once per segment.
            Quad(c + d0 * r0, c + d0 * r1, c + d1 * r1, c + d1 * r0, n,
                new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        }
    }

    /// <summary>
    /// Like Append, but drops triangles lying entirely at or below <paramref name="cutY"/> after
    /// the transform, and clamps vertices to at least <paramref name="floorY"/>.
    /// </summary>
    public void AppendClipped(MeshBuilder other, Matrix4x4 m, float cutY, float floorY)
    {
        // baseIdx shifts other's indices past this builder's existing vertices.
        int baseIdx = verts.Count;
        var local = new Vector3[other.verts.Count];
        // Transformed positions are kept unclamped so the cut test below sees the real heights.
        for (int i = 0; i < local.Length; i++) local[i] = m.MultiplyPoint3x4(other.verts[i]);
        for (int i = 0; i < local.Length; i++)
        {
            Vector3 w = local[i];
            // Stored heights are raised to floorY. Every vertex of other is copied even if all its
            // triangles are dropped, which keeps the shifted indices valid.
            verts.Add(new Vector3(w.x, Mathf.Max(w.y, floorY), w.z));
            normals.Add(m.MultiplyVector(other.normals[i]).normalized);
            uvs.Add(other.uvs[i]);
        }
        for (int t = 0; t + 2 < other.tris.Count; t += 3)
        {
            int a = other.tris[t], b = other.tris[t + 1], c = other.tris[t + 2];
            // A triangle is dropped only when its highest corner is at or below cutY. With cutY 0,
            // corners at heights -0.2, -0.1 and 0 are dropped; corners at -0.2, 0.1 and 0.3 are
            // kept, with -0.2 raised to floorY.
            if (Mathf.Max(local[a].y, Mathf.Max(local[b].y, local[c].y)) <= cutY) continue;
            tris.Add(baseIdx + a); tris.Add(baseIdx + b); tris.Add(baseIdx + c);
        }
    }

    public void Append(MeshBuilder other, Matrix4x4 m)
    {
        // Positions get the full transform, while normals go through MultiplyVector, which ignores
        // translation, and are then renormalised.
        int baseIdx = verts.Count;
        for (int i = 0; i < other.verts.Count; i++)
        {
            verts.Add(m.MultiplyPoint3x4(other.verts[i]));
            normals.Add(m.MultiplyVector(other.normals[i]).normalized);
            uvs.Add(other.uvs[i]);
        }
        for (int i = 0; i < other.tris.Count; i++) tris.Add(baseIdx + other.tris[i]);
    }

    /// <summary>
    /// Append another mesh <b>axis-scaled</b> (then translated to <paramref name="at"/>).
    /// Normals are inverse-transposed so they stay perpendicular to the scaled faces.
    /// </summary>
    public void AppendStretched(MeshBuilder other, Vector3 at, Vector3 scale)
    {
        int baseIdx = verts.Count;
        for (int i = 0; i < other.verts.Count; i++)
        {
            verts.Add(at + Vector3.Scale(other.verts[i], scale));
            Vector3 n = other.normals[i];
            // Dividing each normal component by the scale is the inverse-transpose of a diagonal
            // scale. Scale (2,1,1) turns normal (0.707,0.707,0) into (0.354,0.707,0), which
            // normalises to about (0.447,0.894,0).
            normals.Add(new Vector3(n.x / scale.x, n.y / scale.y, n.z / scale.z).normalized);
            uvs.Add(other.uvs[i]);
        }
        for (int i = 0; i < other.tris.Count; i++) tris.Add(baseIdx + other.tris[i]);
    }

    public int VertexCount => verts.Count;

    /// <summary>
    /// Returns the live list, so an enumerator sees later additions and is invalidated by them.
    /// </summary>
    public IEnumerable<Vector3> Vertices => verts;

    public void AddTriangles(IList<Vector3> v, IList<Vector3> n, IList<Vector2> uv, IList<int> t)
    {
        // Indices in t refer to v from 0; b shifts them past the existing vertices. v, n and uv
        // are expected to have the same length.
        int b = verts.Count;
        for (int i = 0; i < v.Count; i++) { verts.Add(v[i]); normals.Add(n[i]); uvs.Add(uv[i]); }
        for (int i = 0; i < t.Count; i++) tris.Add(b + t[i]);
    }

    public Mesh ToMesh(string name)
    {
        var mesh = new Mesh { name = name };
        // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices cannot
        // address more than 65535 vertices.
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        // Tangents are computed from the normals and UVs set above, so this call has to follow
        // them.
        mesh.RecalculateTangents();
        // Passing false keeps the CPU-side copy, so the mesh stays readable after upload.
        mesh.UploadMeshData(false);
        return mesh;
    }
}
