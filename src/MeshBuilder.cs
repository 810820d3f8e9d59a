/*
 * Builds triangle geometry in CPU-side lists and turns it into a Unity Mesh. The shape methods
 * (quads, boxes, discs, tubes, lathes, rounded carpet blocks) all end in Quad, QuadSmooth or
 * AddTriangles. These append positions, normals and UVs in step and add index triples offset by
 * the current vertex count. Builders can be merged through a transform (Append, AppendStretched),
 * split by per-triangle tests (Below, Take, WithoutUv) or given new UVs afterwards (PlanarUvFront,
 * WorldUv). ToMesh is the final step and hands the lists to a new Mesh; the builder itself is not
 * cleared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0
{
    // ════════════════════════════════════════════════════════════════════════
    // MeshBuilder — immediate-mode mesh accumulator.
    // ════════════════════════════════════════════════════════════════════════
    internal sealed class MeshBuilder
    {
        /// <summary>
        /// The three vertex lists are parallel: every method that adds a vertex adds its normal and
        /// UV in the same step, so index i means the same vertex in all three. tris holds indices
        /// into them in groups of three, one group per triangle. PlanarUvFront and WorldUv
        /// overwrite uvs by vertex index and rely on this.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();

        /// <summary>
        /// Lay a UV per vertex from its own X/Y position, spanning 0..1 over
        /// the vertices' bounding box.
        /// </summary>
        public void PlanarUvFront()
        {
            // With no vertices there is no box to span, so the UVs are left as they are.
            if (verts.Count == 0) return;
            // The bounding box covers X and Y only and ignores Z, so this is a projection straight
            // along the Z axis. Each extent is floored at 1e-5 below, so a face flat in X or Y
            // gives 0 instead of dividing by zero. Example: with x in -1..3 and y in 0..2, the
            // vertex at (3,2) gets UV (0,1) and the one at (-1,0) gets (1,0).
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var v in verts)
            {
                minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
                minY = Mathf.Min(minY, v.y); maxY = Mathf.Max(maxY, v.y);
            }
            // U runs 1 → 0 right to left.
            for (int i = 0; i < verts.Count; i++)
                uvs[i] = new Vector2((maxX - verts[i].x) / Mathf.Max(maxX - minX, 1e-5f),
                                     (verts[i].y - minY) / Mathf.Max(maxY - minY, 1e-5f));
        }

        /// <summary>
        /// True until the first vertex is added. Take checks it on the split-off builder to decide
        /// whether to rewrite this builder's triangle list.
        /// </summary>
        public bool IsEmpty => verts.Count == 0;

        /// <summary>
        /// Replaces every UV with a world-space planar projection chosen per vertex from its
        /// normal, so separate pieces given the same span tile continuously. Mostly vertical
        /// normals (|y| ≥ 0.5) project onto XZ; otherwise the larger of |x| and |z| picks ZY or XY.
        /// Example: n = (0.6, 0.3, 0.74) has |y| below 0.5 and |z| above |x|, so the vertex gets
        /// (x/span, y/span). span must be nonzero.
        /// </summary>
        public void WorldUv(float span)
        {
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 p = verts[i];
                // If the normals list is shorter than the vertex list, the vertex is treated as
                // facing up and so gets the XZ projection.
                Vector3 n = i < normals.Count ? normals[i] : Vector3.up;
                uvs[i] = Mathf.Abs(n.y) >= 0.5f ? new Vector2(p.x / span, p.z / span)
                       : Mathf.Abs(n.x) > Mathf.Abs(n.z) ? new Vector2(p.z / span, p.y / span)
                       : new Vector2(p.x / span, p.y / span);
            }
        }

        /// <summary>
        /// Most shape methods end in this primitive. It appends four corners with one shared face
        /// normal plus their UVs, then two triangles (a,b,c) and (a,c,d) that split the quad along
        /// its a–c diagonal. The corners must go round the quad in order, in either direction. The
        /// winding test keeps that order or reverses both triangles, so the side n points to is the
        /// front under Unity's clockwise front-face rule. A repeated corner, as in Disc, Tube and
        /// Cylinder, leaves one visible triangle and one of zero area.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                         Vector3 n, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            // Base index: the four new corners sit at i..i+3, so the triangle indices stay valid
            // whatever was built before.
            int i = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            normals.Add(n); normals.Add(n); normals.Add(n); normals.Add(n);
            uvs.Add(ua); uvs.Add(ub); uvs.Add(uc); uvs.Add(ud);

            // The first three verts plus the stored outward normal define the plane, so the winding
            // is chosen to face the way the caller meant.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0f)
                { tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i); tris.Add(i + 2); tris.Add(i + 3); }
            else
                { tris.Add(i); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i);
                  tris.Add(i + 3); tris.Add(i + 2); }
        }

        /// <summary>Quad with UV 0..1 across it: a at (0,0), b at (0,1), c at (1,1), d at (1,0).</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n) =>
            Quad(a, b, c, d, n, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);

        /// <summary>
        /// Vertical rectangle spanning (s0,y0)-(s1,y1) in the plane through
        /// <paramref name="origin"/> facing <paramref name="normal"/>.
        /// Degenerate spans are skipped so no zero-area geometry reaches the
        /// mesh.
        /// </summary>
        public void WallRect(Vector3 origin, Vector3 normal, float s0, float s1, float y0, float y1,
                             float uBase, float uScale, float vScale, float vBase = 0f)
        {
            // Spans under 0.001 in width or height are dropped before any vertex is added. This
            // includes reversed spans where s1 < s0 or y1 < y0.
            if (s1 - s0 < 0.001f || y1 - y0 < 0.001f) return;
            // This is the horizontal axis of the wall's plane, along which s is measured, and it
            // depends on the normal. Forward gives −X, back gives +X, right gives +Z and left
            // gives −Z. CarpetBox's uBase signs (−center.x for the forward face, +center.z for the
            // right face, and so on) follow from this, so u tracks a world coordinate divided by
            // uScale.
            Vector3 right = Vector3.Cross(Vector3.up, -normal).normalized;
            // Heights are added along world up from origin. With origin.y = 0, as the box methods
            // pass it, y0 and y1 are world heights.
            Vector3 P(float s, float y) => origin + right * s + Vector3.up * y;
            // u = (uBase + s)/uScale and v = (vBase + y)/vScale, so uScale and vScale must be
            // nonzero.
            Vector2 U(float s, float y) => new((uBase + s) / uScale, (vBase + y) / vScale);
            Quad(P(s0, y0), P(s0, y1), P(s1, y1), P(s1, y0), normal, U(s0, y0), U(s0, y1), U(s1, y1), U(s1, y0));
        }

        /// <summary>Axis-aligned flat rectangle in XZ at height y.</summary>
        public void FlatRect(float x0, float z0, float x1, float z1, float y, bool faceUp = true,
                             float uvScale = 1f)
        {
            // UVs are the corner X/Z coordinates divided by uvScale, so adjoining rects with the
            // same scale tile without a seam. Quad fixes the winding to face n, so swapping x0/x1
            // or z0/z1 does not change which side is visible.
            Vector3 n = faceUp ? Vector3.up : Vector3.down;
            Quad(new Vector3(x0, y, z0), new Vector3(x0, y, z1), new Vector3(x1, y, z1), new Vector3(x1, y, z0),
                 n, new Vector2(x0 / uvScale, z0 / uvScale), new Vector2(x0 / uvScale, z1 / uvScale),
                 new Vector2(x1 / uvScale, z1 / uvScale), new Vector2(x1 / uvScale, z0 / uvScale));
        }


        /// <summary>FlatRect with UV 0..1 across the rect, for a per-rect texture
        /// (a waffle dome) that must NOT tile across a wide ceiling.</summary>
        public void FlatRectUnit(float x0, float z0, float x1, float z1, float y, bool facingUp = false)
        {
            // The default faces down, the opposite of FlatRect's default. Every rect gets the full
            // 0..1 UV square whatever its size.
            Vector3 n = facingUp ? Vector3.up : Vector3.down;
            Quad(new Vector3(x0, y, z0), new Vector3(x0, y, z1), new Vector3(x1, y, z1), new Vector3(x1, y, z0), n,
                 new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        }

        /// <summary>
        /// Box of four sides plus an optional top, no bottom. UV is world
        /// units divided by <paramref name="uvScale"/>.
        /// </summary>
        public void CarpetBox(Vector3 center, Vector3 size, float uvScale, bool top = true)
        {
            // Half-extents in X and Z, and the box's height range y0..y1 around center.y. Faces
            // are placed from world positions only, with no rotation.
            float hw = size.x / 2f, hd = size.z / 2f;
            float y0 = center.y - size.y / 2f, y1 = center.y + size.y / 2f;
            // The top is a FlatRect at y1, so its UVs are world X/Z over uvScale, matching the
            // sides' world-based u.
            if (top)
                FlatRect(center.x - hw, center.z - hd, center.x + hw, center.z + hd, y1, true, uvScale);

            // Each side passes an origin with y = 0, so WallRect's heights are world heights. It
            // passes the centre coordinate as uBase with the sign that matches WallRect's in-plane
            // axis for that normal, so u follows the world coordinate along the face.
            WallRect(new Vector3(center.x, 0, center.z + hd), Vector3.forward,
                     -hw, hw, y0, y1, -center.x, uvScale, uvScale);
            WallRect(new Vector3(center.x, 0, center.z - hd), Vector3.back,
                     -hw, hw, y0, y1,  center.x, uvScale, uvScale);
            WallRect(new Vector3(center.x + hw, 0, center.z), Vector3.right,
                     -hd, hd, y0, y1,  center.z, uvScale, uvScale);
            WallRect(new Vector3(center.x - hw, 0, center.z), Vector3.left,
                     -hd, hd, y0, y1, -center.z, uvScale, uvScale);
        }

        /// <summary>
        /// Axis-aligned box, the four sides only (no top, no bottom).
        /// </summary>
        public void BoxSides(Vector3 center, Vector3 size, float vScale) =>
            BoxSides(center, size, vScale, 2f);

        /// <summary>
        /// The same four vertical faces as CarpetBox without a top. u is divided by hScale (2 in
        /// the shorter overload) and v by vScale. vBase is 0, so v is world height over vScale.
        /// </summary>
        public void BoxSides(Vector3 center, Vector3 size, float vScale, float hScale)
        {
            float hw = size.x / 2f, hd = size.z / 2f;
            float y0 = center.y - size.y / 2f, y1 = center.y + size.y / 2f;
            WallRect(new Vector3(center.x, 0, center.z + hd), Vector3.forward,
                     -hw, hw, y0, y1,  center.x, hScale, vScale, 0f);
            WallRect(new Vector3(center.x, 0, center.z - hd), Vector3.back,
                     -hw, hw, y0, y1,  center.x, hScale, vScale, 0f);
            WallRect(new Vector3(center.x + hw, 0, center.z), Vector3.right,
                     -hd, hd, y0, y1,  center.z, hScale, vScale, 0f);
            WallRect(new Vector3(center.x - hw, 0, center.z), Vector3.left,
                     -hd, hd, y0, y1,  center.z, hScale, vScale, 0f);
        }

        /// <summary>
        /// Axis-aligned box with a YAW: four sides, an optional top and an optional
        /// bottom. <paramref name="yawDegrees"/> rotates about Y before translating
        /// to <paramref name="center"/>, so the sides follow the box's own axes.
        /// </summary>
        public void SolidBox(Vector3 center, Vector3 size, float yawDegrees = 0f, float uvScale = 1f,
                             bool top = true, bool bottom = false)
        {
            // The yaw is applied to every corner and to each face normal, so a rotated box keeps
            // correct normals. Since only Y rotation is used, the up and down faces keep vertical
            // normals.
            Quaternion q = Quaternion.Euler(0f, yawDegrees, 0f);
            Vector3 P(float x, float y, float z) => center + q * new Vector3(x, y, z);
            // Each face's UV starts at 0 in its own first corner and reaches (width,
            // height)/uvScale. Texture repeats therefore scale with the face size but do not line
            // up between neighbouring boxes. Example: size (2, 1, 0.5) with uvScale 1 gives front
            // and back UVs up to (2, 1) and side UVs up to (0.5, 1).
            void Face(Vector3 n, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float uw, float vh) =>
                Quad(a, b, c, d, q * n, new Vector2(0f, 0f), new Vector2(0f, vh / uvScale),
                     new Vector2(uw / uvScale, vh / uvScale), new Vector2(uw / uvScale, 0f));
            // Half-size: every corner is ±h in the box's local space before rotation and
            // translation.
            Vector3 h = size * 0.5f;
            Face(Vector3.forward, P(h.x, -h.y, h.z), P(h.x, h.y, h.z), P(-h.x, h.y, h.z), P(-h.x, -h.y, h.z), size.x, size.y);
            Face(Vector3.back, P(-h.x, -h.y, -h.z), P(-h.x, h.y, -h.z), P(h.x, h.y, -h.z), P(h.x, -h.y, -h.z), size.x, size.y);
            Face(Vector3.right, P(h.x, -h.y, -h.z), P(h.x, h.y, -h.z), P(h.x, h.y, h.z), P(h.x, -h.y, h.z), size.z, size.y);
            Face(Vector3.left, P(-h.x, -h.y, h.z), P(-h.x, h.y, h.z), P(-h.x, h.y, -h.z), P(-h.x, -h.y, -h.z), size.z, size.y);
            if (top)
                Face(Vector3.up, P(-h.x, h.y, -h.z), P(-h.x, h.y, h.z), P(h.x, h.y, h.z), P(h.x, h.y, -h.z), size.x, size.z);
            if (bottom)
                Face(Vector3.down, P(-h.x, -h.y, h.z), P(-h.x, -h.y, -h.z), P(h.x, -h.y, -h.z), P(h.x, -h.y, h.z), size.x, size.z);
        }

        /// <summary>Axis-aligned box whose UVs are world coordinates divided by
        /// <paramref name="g"/>, so neighbouring boxes tile seamlessly.</summary>
        public void WorldBox(Vector3 c, Vector3 size, float g, bool top = true, bool bottom = false)
        {
            // UV projection per face orientation: X-facing faces use Z and Y, Z-facing faces use X
            // and Y, top and bottom use X and Z, each divided by g, which must be nonzero. There
            // is no rotation here, so the world-based UVs stay continuous from one box to the
            // next.
            Vector2 XY(float x, float y) => new Vector2(x / g, y / g);
            Vector2 ZY(float z, float y) => new Vector2(z / g, y / g);
            Vector2 XZ(float x, float z) => new Vector2(x / g, z / g);
            Vector3 h = size * 0.5f;
            float x0 = c.x - h.x, x1 = c.x + h.x;
            float y0 = c.y - h.y, y1 = c.y + h.y;
            float z0 = c.z - h.z, z1 = c.z + h.z;
            // Opposite faces list their corners in the same order, and Quad's winding test flips
            // one of each pair so it faces its own normal.
            Quad(new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y0, z1),
                 Vector3.forward, XY(x0, y0), XY(x0, y1), XY(x1, y1), XY(x1, y0));
            Quad(new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y0, z0),
                 Vector3.back, XY(x0, y0), XY(x0, y1), XY(x1, y1), XY(x1, y0));
            Quad(new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x1, y0, z1),
                 Vector3.right, ZY(z0, y0), ZY(z0, y1), ZY(z1, y1), ZY(z1, y0));
            Quad(new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x0, y0, z1),
                 Vector3.left, ZY(z0, y0), ZY(z0, y1), ZY(z1, y1), ZY(z1, y0));
            if (top)
                Quad(new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0),
                     Vector3.up, XZ(x0, z0), XZ(x0, z1), XZ(x1, z1), XZ(x1, z0));
            if (bottom)
                Quad(new Vector3(x0, y0, z0), new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y0, z0),
                     Vector3.down, XZ(x0, z0), XZ(x0, z1), XZ(x1, z1), XZ(x1, z0));
        }

        /// <summary>Quad with a normal per vertex; <paramref name="face"/> only picks the winding.</summary>
        public void QuadSmooth(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                               Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd, Vector3 face,
                               Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            // Same layout as Quad, but with a normal per corner so shading interpolates across
            // neighbouring quads. face only decides which winding is kept, so it just has to point
            // roughly outward. Torus, Fillet, Tube and RoundCorner pass an averaged corner normal
            // for it.
            int i = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            normals.Add(na); normals.Add(nb); normals.Add(nc); normals.Add(nd);
            uvs.Add(ua); uvs.Add(ub); uvs.Add(uc); uvs.Add(ud);
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), face) >= 0f)
                { tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i); tris.Add(i + 2); tris.Add(i + 3); }
            else
                { tris.Add(i); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i); tris.Add(i + 3); tris.Add(i + 2); }
        }

        /// <summary>Torus about <paramref name="axis"/> through <paramref name="centre"/>, ring radius
        /// <paramref name="R"/>, tube radius <paramref name="r"/>, smooth normals.</summary>
        public void Torus(Vector3 centre, Vector3 axis, float R, float r, int segs = 20, int sides = 8)
        {
            // The axis is normalised so a non-unit axis does not scale the tube's offsets.
            axis = axis.normalized;
            // First in-plane direction. Crossing with up degenerates when the axis is nearly
            // vertical (|y| ≥ 0.95), so right is used then. v completes a perpendicular pair; both
            // are unit length because axis and u are unit and perpendicular.
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 v = Vector3.Cross(axis, u);
            // Dir(i) is the ring direction at segment i. i = segs gives angle 2π and lands on
            // Dir(0), which closes the ring. N(i,k) points out from the tube's centre line at tube
            // step k and is also the smooth normal.
            Vector3 Dir(int i) => u * Mathf.Cos(i * Mathf.PI * 2f / segs) + v * Mathf.Sin(i * Mathf.PI * 2f / segs);
            Vector3 N(int i, int k) => Dir(i) * Mathf.Cos(k * Mathf.PI * 2f / sides) + axis * Mathf.Sin(k * Mathf.PI * 2f / sides);
            // segs × sides quads, each with its own four vertices, so the defaults 20 and 8 add
            // 320 quads and 640 vertices. Along the ring u runs 0..4, repeating a texture four
            // times; around the tube v runs 0..1.
            for (int s = 0; s < segs; s++)
                for (int t = 0; t < sides; t++)
                {
                    Vector3 n00 = N(s, t), n10 = N(s + 1, t), n11 = N(s + 1, t + 1), n01 = N(s, t + 1);
                    QuadSmooth(centre + Dir(s) * R + n00 * r, centre + Dir(s + 1) * R + n10 * r,
                               centre + Dir(s + 1) * R + n11 * r, centre + Dir(s) * R + n01 * r,
                               n00, n10, n11, n01, (n00 + n11).normalized,
                               new Vector2(s / (float)segs * 4f, t / (float)sides),
                               new Vector2((s + 1) / (float)segs * 4f, t / (float)sides),
                               new Vector2((s + 1) / (float)segs * 4f, (t + 1) / (float)sides),
                               new Vector2(s / (float)segs * 4f, (t + 1) / (float)sides));
                }
        }

        /// <summary>Open-topped tray: an outer and an inner trapezoidal wall joined by a FLAT rim at the
        /// top, with an inner floor plate and a bottom. <paramref name="yaw"/> about its own vertical axis;
        /// the tray's local +x is its long axis.</summary>
        public void OpenTray(Vector3 top, float tw, float td, float bw, float bd, float h, float t, float yaw)
        {
            // P maps a tray-space point to the world: x is the long axis, y is up with 0 at the
            // rim, and z runs across; the point is yawed and then added to top. tw/td are full top
            // sizes, bw/bd full bottom sizes, h the height and t the wall thickness. The inset
            // rectangles below shrink each half-size by t.
            Quaternion q = Quaternion.Euler(0f, yaw, 0f);
            Vector3 P(float x, float y, float z) => top + q * new Vector3(x, y, z);
            // wall ring between a lower rectangle (y0) and an upper rectangle (y1)
            void Ring(float w0, float d0, float y0, float w1, float d1, float y1, bool inward)
            {
                // This local Ring hides the annulus method of the same name inside OpenTray, so
                // the two calls below build trapezoid walls, not discs. a and b hold the lower and
                // upper rectangle corners in the same order. Each side i joins corner i to corner
                // j = (i+1) % 4, so side 3 wraps to corner 0 and the loop closes.
                Vector2[] a = { new(-w0, -d0), new(w0, -d0), new(w0, d0), new(-w0, d0) };
                Vector2[] b = { new(-w1, -d1), new(w1, -d1), new(w1, d1), new(-w1, d1) };
                for (int i = 0; i < 4; i++)
                {
                    int j = (i + 1) % 4;
                    Vector3 a0 = P(a[i].x, y0, a[i].y), a1 = P(b[i].x, y1, b[i].y);
                    Vector3 a2 = P(b[j].x, y1, b[j].y), a3 = P(a[j].x, y0, a[j].y);
                    // This vector runs from the tray's vertical axis at the wall's mid-height to
                    // the wall's centre. The cross-product normal is flipped to agree with it, so
                    // each wall normal points away from the middle whatever order the corners
                    // take.
                    Vector3 outward = ((a0 + a1 + a2 + a3) / 4f - P(0f, (y0 + y1) / 2f, 0f));
                    Vector3 n = Vector3.Cross(a1 - a0, a3 - a0).normalized;
                    if (Vector3.Dot(n, outward) < 0f) n = -n;
                    // Inner walls are seen from inside the tray, so their normal is turned back
                    // toward the axis.
                    if (inward) n = -n;
                    Quad(a0, a1, a2, a3, n, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                }
            }
            // o* are half-sizes at the rim and i* at the base. The outer wall runs from the base
            // rectangle at -h up to the rim rectangle at 0. The inner wall is the same ring inset
            // by t on every side, with its base raised by t.
            float ow = tw / 2f, od = td / 2f, iw = bw / 2f, id = bd / 2f;
            Ring(iw, id, -h, ow, od, 0f, false);           // outer wall
            Ring(iw - t, id - t, -h + t, ow - t, od - t, 0f, true); // inner wall
            // flat RIM at the top, one wall thickness wide
            Vector3 up = q * Vector3.up;
            // Rim strips: the two end strips at ±x span the full depth, and the two side strips
            // only span the gap between them, so the four cover a frame one t wide without
            // overlapping. Example: tw = 1, td = 0.5, t = 0.05 gives end strips at x from -0.5 to
            // -0.45 and from 0.45 to 0.5, and side strips from -0.45 to 0.45.
            Quad(P(-ow, 0f, -od), P(-ow, 0f, od), P(-ow + t, 0f, od), P(-ow + t, 0f, -od), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            Quad(P(ow - t, 0f, -od), P(ow - t, 0f, od), P(ow, 0f, od), P(ow, 0f, -od), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            Quad(P(-ow + t, 0f, -od), P(-ow + t, 0f, -od + t), P(ow - t, 0f, -od + t), P(ow - t, 0f, -od), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            Quad(P(-ow + t, 0f, od - t), P(-ow + t, 0f, od), P(ow - t, 0f, od), P(ow - t, 0f, od - t), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            // inner floor plate + bottom
            Quad(P(-iw + t, -h + t, -id + t), P(-iw + t, -h + t, id - t), P(iw - t, -h + t, id - t), P(iw - t, -h + t, -id + t), up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            // The underside at -h faces down. The floor plate just above it sits at the inner
            // wall's base, -h + t, and faces up.
            Quad(P(-iw, -h, -id), P(iw, -h, -id), P(iw, -h, id), P(-iw, -h, id), -up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }

        /// <summary>Closed loop of points on an ellipse in the XZ plane about <paramref name="centre"/>
        /// (the last point repeats the first).</summary>
        public static List<Vector3> Oval(Vector3 centre, float rx, float rz, int steps = 28)
        {
            // The loop runs steps + 1 times so the point at angle 2π closes the loop: 28 steps
            // yield 29 points. rx stretches X, rz stretches Z, and every point stays at centre.y.
            var pts = new List<Vector3>();
            for (int i = 0; i <= steps; i++)
            {
                float a = i * Mathf.PI * 2f / steps;
                pts.Add(centre + new Vector3(Mathf.Cos(a) * rx, 0f, Mathf.Sin(a) * rz));
            }
            return pts;
        }

        /// <summary>Quarter-circle arc of points starting at <paramref name="start"/> heading along
        /// <paramref name="from"/> and turning towards <paramref name="to"/>.</summary>
        public static List<Vector3> Bend(Vector3 start, Vector3 from, Vector3 to, float radius, int steps = 10)
        {
            var pts = new List<Vector3>();
            // The arc's centre lies radius along to from start. At a = 0 the point is c −
            // to·radius = start, and at a = π/2 it is c + from·radius, heading along to. Example:
            // start at the origin, from = +Z, to = +X, radius 1 gives centre (1,0,0) and end
            // (1,0,1). The arc is circular only for unit, perpendicular from and to.
            Vector3 c = start + to * radius;
            for (int i = 0; i <= steps; i++)
            {
                float a = (i / (float)steps) * Mathf.PI * 0.5f;
                pts.Add(c - to * (Mathf.Cos(a) * radius) + from * (Mathf.Sin(a) * radius));
            }
            return pts;
        }

        /// <summary>
        /// Adds one triangle as (a,b,c) or (a,c,b), whichever makes its face normal agree with the
        /// sum of its three vertex normals. Revolve and SweepTube use it so the front side follows
        /// the normals they computed, whichever way their rings run.
        /// </summary>
        static void AddFacing(List<int> tri, List<Vector3> v, List<Vector3> n, int a, int b, int c)
        {
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), n[a] + n[b] + n[c]) >= 0f)
                { tri.Add(a); tri.Add(b); tri.Add(c); }
            else
                { tri.Add(a); tri.Add(c); tri.Add(b); }
        }



        /// <summary>Horizontal disc made of one wedge per segment, facing down or up.</summary>
        public void Disc(float cx, float cz, float y, float radius, int segments, bool faceDown)
        {
            // One wedge per segment, each a Quad whose first and last corners are both the centre,
            // so each wedge is one visible triangle. UVs map the unit circle into the 0..1 square
            // centred on (0.5, 0.5), so the disc shows a round crop of the texture whatever its
            // radius.
            Vector3 centre = new(cx, y, cz);
            Vector3 n = faceDown ? Vector3.down : Vector3.up;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / segments;
                float a1 = (i + 1) * Mathf.PI * 2f / segments;
                Vector3 p0 = new(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                Vector3 p1 = new(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                Vector2 u0 = new(0.5f + p0.x * 0.5f, 0.5f + p0.z * 0.5f);
                Vector2 u1 = new(0.5f + p1.x * 0.5f, 0.5f + p1.z * 0.5f);
                Quad(centre, centre + p0 * radius, centre + p1 * radius, centre, n, new Vector2(0.5f, 0.5f), u0, u1, new Vector2(0.5f, 0.5f));
            }
        }

        /// <summary>Flat horizontal ANNULUS at <paramref name="y"/>, outer radius r1, inner r0.</summary>
        public void Ring(float cx, float cz, float y, float r0, float r1, int segments, bool faceDown)
        {
            // Each segment is a quad from inner radius r0 to outer radius r1 between two angles,
            // with its own 0..1 UV square, so the texture repeats once per segment. r0 = 0
            // collapses the inner edge to the centre.
            Vector3 centre = new(cx, y, cz), n = faceDown ? Vector3.down : Vector3.up;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / segments, a1 = (i + 1) * Mathf.PI * 2f / segments;
                Vector3 p0 = new(Mathf.Cos(a0), 0, Mathf.Sin(a0)), p1 = new(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                Quad(centre + p0 * r0, centre + p0 * r1, centre + p1 * r1, centre + p1 * r0, n,
                     new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            }
        }

        public void AppendClipped(MeshBuilder other, Matrix4x4 m, float cutY, float floorY)
        {
            Append(other, m);
        }

        /// <summary>
        /// Copies every vertex of other through m. Positions use MultiplyPoint3x4 (rotation, scale
        /// and translation). Normals use MultiplyVector, which ignores translation, and are then
        /// renormalised. UVs are copied unchanged, and other itself is not modified.
        /// </summary>
        public void Append(MeshBuilder other, Matrix4x4 m)
        {
            // other's indices start at 0, so each is shifted by this builder's vertex count.
            // Example: with 100 vertices here, other's triangle (0,1,2) becomes (100,101,102).
            int baseIdx = verts.Count;
            for (int i = 0; i < other.verts.Count; i++)
            {
                verts.Add(m.MultiplyPoint3x4(other.verts[i]));
                normals.Add(m.MultiplyVector(other.normals[i]).normalized);
                uvs.Add(other.uvs[i]);
            }
            for (int i = 0; i < other.tris.Count; i++)   // renderers are triangle lists
                tris.Add(baseIdx + other.tris[i]);
        }

        /// <summary>Append scaled per AXIS, placed at <paramref name="at"/>; normals
        /// un-scaled and renormalised.</summary>
        public void AppendStretched(MeshBuilder other, Vector3 at, Vector3 scale)
        {
            int baseIdx = verts.Count;
            for (int i = 0; i < other.verts.Count; i++)
            {
                verts.Add(at + Vector3.Scale(other.verts[i], scale));
                Vector3 n = other.normals[i];
                // Each normal component is divided by the matching scale and the result
                // renormalised, which keeps normals perpendicular to the stretched faces. Example:
                // scale (2,1,1) turns (0.707, 0.707, 0) into (0.354, 0.707, 0), about (0.447,
                // 0.894, 0) after normalising. A zero scale component divides by zero.
                normals.Add(new Vector3(n.x / scale.x, n.y / scale.y, n.z / scale.z).normalized);
                uvs.Add(other.uvs[i]);
            }
            for (int i = 0; i < other.tris.Count; i++)
                tris.Add(baseIdx + other.tris[i]);
        }

        /// <summary>Quarter-round edge of radius <paramref name="r"/> along the top edge from
        /// <paramref name="a"/> to <paramref name="b"/>, bulging towards <paramref name="n"/>; each end
        /// can be mitred for a meeting corner. Smooth normals, UV in world units / uvScale.</summary>
        public void Fillet(Vector3 a, Vector3 b, Vector3 n, float r, bool mitreA, bool mitreB, float uvScale, int seg = 6)
        {
            Vector3 dir = b - a;
            float len = dir.magnitude;
            // A near-zero edge returns before dir is divided by its length.
            if (len < 0.001f) return;
            dir /= len;
            // a marks the sharp top edge being rounded. The profile starts on the top face r back
            // from the edge (angle 0, offset up·r from the centre) and ends on the side face r
            // below the edge (angle π/2, offset n·r). It is a true quarter circle when n is unit
            // and horizontal.
            Vector3 centre = a - n * r - Vector3.up * r;
            // uBase is a's coordinate along dir, so u measures world distance along the edge. That
            // matches faces textured the same way, as in RoundedCarpetBox.
            float uBase = Vector3.Dot(a, dir);
            for (int k = 0; k < seg; k++)
            {
                float a0 = Mathf.PI * 0.5f * k / seg, a1 = Mathf.PI * 0.5f * (k + 1) / seg;
                Vector3 o0 = n * (r * Mathf.Sin(a0)) + Vector3.up * (r * Mathf.Cos(a0));
                Vector3 o1 = n * (r * Mathf.Sin(a1)) + Vector3.up * (r * Mathf.Cos(a1));
                // Mitre pull-back: m is r at the top of the profile and 0 at the side. Each
                // profile point lies m in from the face plane, so a mitred end is cut at 45° in
                // the plane of dir and n and meets a perpendicular fillet cut the same way.
                // Example: r = 0.1 at angle π/6 gives m = 0.1 − 0.05 = 0.05.
                float m0 = r - r * Mathf.Sin(a0), m1 = r - r * Mathf.Sin(a1);
                Vector3 p0 = centre + o0 - (mitreA ? dir * m0 : Vector3.zero);
                Vector3 p1 = centre + o1 - (mitreA ? dir * m1 : Vector3.zero);
                Vector3 q0 = centre + o0 + dir * (len + (mitreB ? m0 : 0f));
                Vector3 q1 = centre + o1 + dir * (len + (mitreB ? m1 : 0f));
                Vector3 n0 = o0 / r, n1 = o1 / r;
                // v is arc length along the profile over uvScale, so texel density matches the
                // flat faces. n0 and n1 are the profile offsets divided by r, which makes them
                // unit normals.
                float v0 = r * a0 / uvScale, v1 = r * a1 / uvScale;
                QuadSmooth(p0, p1, q1, q0, n0, n1, n1, n0, (n0 + n1).normalized,
                           new Vector2((uBase + Vector3.Dot(p0 - a, dir)) / uvScale, v0),
                           new Vector2((uBase + Vector3.Dot(p1 - a, dir)) / uvScale, v1),
                           new Vector2((uBase + Vector3.Dot(q1 - a, dir)) / uvScale, v1),
                           new Vector2((uBase + Vector3.Dot(q0 - a, dir)) / uvScale, v0));
            }
        }

        /// <summary>Carpet block from the floor to <paramref name="y1"/> over (x0,z0)-(x1,z1) whose top
        /// edges on the chosen sides (W/E/S/N) are rounded with radius <paramref name="r"/>; two rounded
        /// sides meet in a rounded corner. The radius is clamped to fit the block.</summary>
        public void RoundedCarpetBox(float x0, float z0, float x1, float z1, float y1, float r,
                                     bool rW, bool rE, bool rS, bool rN, float uv, int seg = 6)
        {
            // Corner pieces run from the floor (y0 = 0) to y1 and use the clamped r, because r is
            // reassigned before any Corner call.
            void Corner(float cx, float cz, Vector3 n1, Vector3 n2) => RoundCorner(cx, cz, 0f, y1, n1, n2, r, uv, seg);
            // r is capped at half the height and a quarter of each footprint side. Example: r =
            // 0.2 on a 1 × 0.4 block 0.3 high gives min(0.2, 0.15, 0.25, 0.1) = 0.1.
            r = Mathf.Min(new[] { r, y1 * 0.5f, (x1 - x0) * 0.25f, (z1 - z0) * 0.25f });
            // The top is inset by r on each rounded side, leaving room for the fillet that curves
            // down from its edge.
            FlatRect(x0 + (rW ? r : 0f), z0 + (rS ? r : 0f), x1 - (rE ? r : 0f), z1 - (rN ? r : 0f), y1, true, uv);
            // The sides go round the footprint: south along z0 from x0 to x1, east along x1, north
            // along z1 back to x0, then west along x0. roundA and roundB say whether the side met
            // at the start a and the end b is rounded. That decides whether this side stops short
            // by r there or follows a curved outline.
            var sides = new (Vector3 n, Vector3 a, Vector3 b, bool round, bool roundA, bool roundB)[]
            {
                (Vector3.back, new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z0), rS, rW, rE),
                (Vector3.right, new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1), rE, rS, rN),
                (Vector3.forward, new Vector3(x1, 0f, z1), new Vector3(x0, 0f, z1), rN, rE, rW),
                (Vector3.left, new Vector3(x0, 0f, z1), new Vector3(x0, 0f, z0), rW, rN, rS),
            };
            foreach (var s in sides)
            {
                Vector3 dir = (s.b - s.a).normalized;
                float len = (s.b - s.a).magnitude;
                // uB puts u in world distance along the side, as Fillet does, so the flat wall,
                // its fillet and the outline fan share one mapping. v is world height over uv.
                float uB = Vector3.Dot(s.a, dir);
                Vector2 UV(Vector3 x) => new Vector2((uB + Vector3.Dot(x - s.a, dir)) / uv, x.y / uv);
                if (s.round)
                {
                    // At an end whose neighbour is also rounded, a rounded side is shortened by r
                    // because RoundCorner fills that corner. The vertical part stops at y1 − r,
                    // where the fillet begins.
                    float start = s.roundA ? r : 0f, end = len - (s.roundB ? r : 0f);
                    Vector3 l = s.a + dir * start, m = s.a + dir * end;
                    Vector3 lift = Vector3.up * (y1 - r);
                    Quad(l, l + lift, m + lift, m, s.n, UV(l), UV(l + lift), UV(m + lift), UV(m));
                    // The fillet's edge point is lifted to y1. Mitres are off because the corner
                    // pieces close the ends.
                    Fillet(l + Vector3.up * y1, m + Vector3.up * y1, s.n, r, false, false, uv, seg);
                }
                else
                {
                    // flat side whose outline follows the neighbours' rounded profiles
                    var outline = new List<Vector3> { s.a, s.b };
                    // A flat side keeps its full length. Where a neighbour is rounded, its top
                    // corner follows that neighbour's quarter circle, from height y1 − r at the
                    // end up to y1 at r inward. Points go bottom a, bottom b, up the b end, then
                    // along the top and down the a end, so the outline circles the face once.
                    if (s.roundB)
                        for (int k = 0; k <= seg; k++)
                        {
                            float t = Mathf.PI * 0.5f * k / seg;
                            outline.Add(s.b - dir * (r - r * Mathf.Cos(t)) + Vector3.up * (y1 - r + r * Mathf.Sin(t)));
                        }
                    else
                        outline.Add(s.b + Vector3.up * y1);
                    if (s.roundA)
                        for (int k = seg; k >= 0; k--)
                        {
                            float t = Mathf.PI * 0.5f * k / seg;
                            outline.Add(s.a + dir * (r - r * Mathf.Cos(t)) + Vector3.up * (y1 - r + r * Mathf.Sin(t)));
                        }
                    else
                        outline.Add(s.a + Vector3.up * y1);
                    // The face is filled as a fan from the outline's average point, one wedge per
                    // outline edge. Each Quad repeats p1 as its fourth corner, so it adds one
                    // visible triangle. The modulo closes the fan from the last point back to s.a.
                    Vector3 mid = Vector3.zero;
                    foreach (Vector3 p in outline) mid += p;
                    mid /= outline.Count;
                    for (int k = 0; k < outline.Count; k++)
                    {
                        Vector3 p0 = outline[k], p1 = outline[(k + 1) % outline.Count];
                        Quad(mid, p0, p1, p1, s.n, UV(mid), UV(p0), UV(p1), UV(p1));
                    }
                }
            }
            // A corner piece is added only where both sides meeting there are rounded. The two
            // normals passed are those sides' outward normals.
            if (rW && rS) Corner(x0, z0, Vector3.left, Vector3.back);
            if (rE && rS) Corner(x1, z0, Vector3.right, Vector3.back);
            if (rE && rN) Corner(x1, z1, Vector3.right, Vector3.forward);
            if (rW && rN) Corner(x0, z1, Vector3.left, Vector3.forward);
        }

        /// <summary>ROUND a box corner: a quarter-circle vertical tube of radius <paramref name="r"/>
        /// about the corner's vertical axis, topped by a quarter-sphere patch. n1/n2 = the box's outward
        /// normals.</summary>
        public void RoundCorner(float cx, float cz, float y0, float y1, Vector3 n1, Vector3 n2, float r, float uv, int seg = 6)
        {
            // D(p, q) tilts from straight up (p = 0) to the horizontal direction q (p = π/2). It
            // gives the sphere patch both its positions and its normals.
            Vector3 D(float p, Vector3 q) => Vector3.up * Mathf.Cos(p) + q * Mathf.Sin(p);
            // c is the corner pulled in by r along both outward normals, at height y0; it is the
            // quarter tube's axis. With n1 = left and n2 = back at (x0, z0), c is (x0 + r, y0, z0
            // + r).
            Vector3 c = new Vector3(cx, y0, cz) - (n1 + n2) * r;
            for (int k = 0; k < seg; k++)
            {
                float a0 = (k / (float)seg) * Mathf.PI * 0.5f, a1 = ((k + 1) / (float)seg) * Mathf.PI * 0.5f;
                // e sweeps from n1 at angle 0 to n2 at π/2, so the tube meets each side's face
                // tangentially.
                Vector3 e0 = n1 * Mathf.Cos(a0) + n2 * Mathf.Sin(a0), e1 = n1 * Mathf.Cos(a1) + n2 * Mathf.Sin(a1);
                // The vertical strip runs from y0 up to y1 − r. u is arc length round the corner
                // over uv, and v reaches (y1 − r)/uv at the top.
                QuadSmooth(c + e0 * r, c + e0 * r + Vector3.up * (y1 - y0 - r), c + e1 * r + Vector3.up * (y1 - y0 - r), c + e1 * r,
                           e0, e0, e1, e1, (e0 + e1).normalized, new Vector2(r * a0 / uv, 0), new Vector2(r * a0 / uv, (y1 - r) / uv),
                           new Vector2(r * a1 / uv, (y1 - r) / uv), new Vector2(r * a1 / uv, 0));
                // seg × seg patch of the quarter sphere of radius r centred at height y1 − r,
                // running from the top (t = 0) down to horizontal. With the tube strips, each call
                // adds seg·(seg + 1) quads.
                for (int j = 0; j < seg; j++)
                {
                    float t0 = (j / (float)seg) * Mathf.PI * 0.5f, t1 = ((j + 1) / (float)seg) * Mathf.PI * 0.5f;
                    Vector3 core = c + Vector3.up * (y1 - y0 - r), p0 = D(t0, e0), p1 = D(t1, e0), p2 = D(t1, e1), p3 = D(t0, e1);
                    QuadSmooth(core + p0 * r, core + p1 * r, core + p2 * r, core + p3 * r, p0, p1, p2, p3, (p0 + p1 + p2 + p3).normalized,
                               new Vector2(r * a0 / uv, r * t0 / uv), new Vector2(r * a0 / uv, r * t1 / uv), new Vector2(r * a1 / uv, r * t1 / uv), new Vector2(r * a1 / uv, r * t0 / uv));
                }
            }
        }

        /// <summary>
        /// Vertices added so far, which is also the base index the next Quad would use.
        /// </summary>
        public int VertexCount => verts.Count;

        /// <summary>The accumulated vertex positions.</summary>
        public IEnumerable<Vector3> Vertices => verts;

        /// <summary>
        /// These return the builder's own lists, not copies. Edits through them change this builder
        /// directly and must keep the parallel-list and index-triple rules.
        /// </summary>
        internal List<Vector3> VertexList => verts;
        internal List<int> TriangleList => tris;

        /// <summary>
        /// The triangles lying wholly below <paramref name="cutY"/>, copied with their normals and
        /// UVs into a new mesh. A triangle touching cutY is left out.
        /// </summary>
        internal MeshBuilder Below(float cutY)
        {
            // Each kept triangle gets three fresh vertices in the result, so vertices shared
            // between triangles here are duplicated there. This builder is left unchanged.
            var m = new MeshBuilder();
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                // All three corners must be strictly below cutY. Example: with cutY = 1, a
                // triangle with corner heights 0, 0.5 and 1 is skipped.
                if (verts[a].y >= cutY || verts[b].y >= cutY || verts[c].y >= cutY) continue;
                int baseIdx = m.verts.Count;
                foreach (int i in new[] { a, b, c })
                {
                    m.verts.Add(verts[i]);
                    m.normals.Add(normals[i]);
                    m.uvs.Add(uvs[i]);
                }
                m.tris.Add(baseIdx); m.tris.Add(baseIdx + 1); m.tris.Add(baseIdx + 2);
            }
            return m;
        }

        /// <summary>
        /// Split off the triangles for which <paramref name="take"/> is true into their own mesh,
        /// removing them from this one's triangle list. The CALLER supplies the geometric test,
        /// because this class stays ignorant of what a triangle belongs to.
        /// </summary>
        internal MeshBuilder Take(Func<Vector3, Vector3, Vector3, bool> take)
        {
            // As in Below, the result gets fresh vertices per triangle. This builder's vertex
            // lists are not touched; only its index list loses the taken triangles.
            var m = new MeshBuilder();
            var keptTris = new List<int>();
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                if (!take(verts[a], verts[b], verts[c])) { keptTris.Add(a); keptTris.Add(b); keptTris.Add(c); continue; }
                int baseIdx = m.verts.Count;
                foreach (int i in new[] { a, b, c })
                {
                    m.verts.Add(verts[i]);
                    m.normals.Add(normals[i]);
                    m.uvs.Add(uvs[i]);
                }
                m.tris.Add(baseIdx); m.tris.Add(baseIdx + 1); m.tris.Add(baseIdx + 2);
            }
            // The index list is rebuilt only when something was taken. When nothing was, keptTris
            // would equal tris anyway.
            if (!m.IsEmpty) { tris.Clear(); tris.AddRange(keptTris); }
            return m;
        }

        /// <summary>
        /// Copy every triangle whose UVs do not satisfy <paramref name="drop"/> into a new mesh;
        /// <paramref name="dropped"/> counts the triangles left out.
        /// </summary>
        internal MeshBuilder WithoutUv(Func<Vector2, Vector2, Vector2, bool> drop, out int dropped)
        {
            // Tests UVs instead of positions. This builder is not changed, and dropped counts
            // triangles, not vertices.
            var kept = new MeshBuilder(); dropped = 0;
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                if (drop(uvs[a], uvs[b], uvs[c])) { dropped++; continue; }
                int baseIdx = kept.verts.Count;
                foreach (int i in new[] { a, b, c })
                {
                    kept.verts.Add(verts[i]);
                    kept.normals.Add(normals[i]);
                    kept.uvs.Add(uvs[i]);
                }
                kept.tris.Add(baseIdx); kept.tris.Add(baseIdx + 1); kept.tris.Add(baseIdx + 2);
            }
            return kept;
        }

        /// <summary>
        /// t indexes into v starting at 0, and n and uv must hold at least v.Count entries. Each
        /// index is shifted by the existing vertex count. Revolve and SweepTube build their grids
        /// locally and hand them over here.
        /// </summary>
        public void AddTriangles(IList<Vector3> v, IList<Vector3> n, IList<Vector2> uv, IList<int> t)
        {
            int baseIdx = verts.Count;
            for (int i = 0; i < v.Count; i++) { verts.Add(v[i]); normals.Add(n[i]); uvs.Add(uv[i]); }
            for (int i = 0; i < t.Count; i++) tris.Add(baseIdx + t[i]);
        }

        /// <summary>
        /// Above 65000 vertices the index format switches to 32-bit, because 16-bit indices top out
        /// at 65535.
        /// </summary>
        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            // Vertices are set before triangles because Unity checks triangle indices against the
            // current vertex count. Tangents are recalculated from the normals and UV channel 0
            // set just before, so both must already be in place.
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            // Passing false keeps the mesh data readable on the CPU after upload.
            mesh.UploadMeshData(false);
            return mesh;
        }

        /// <summary>One straight tube from <paramref name="a"/> to <paramref name="b"/> with smooth
        /// radial normals and optional fan caps.</summary>
        public void Tube(Vector3 a, Vector3 b, float radius, int segments = 10, bool caps = true)
        {
            // A tube shorter than 0.0001 returns before the axis would be divided by a near-zero
            // length.
            Vector3 d = b - a;
            float L = d.magnitude;
            if (L < 0.0001f) return;
            Vector3 axis = d / L;
            // The ring frame is built as in Torus: cross with up unless the axis is near-vertical,
            // then with right.
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 v = Vector3.Cross(axis, u);
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / segments, a1 = (i + 1) * Mathf.PI * 2f / segments;
                Vector3 r0 = (u * Mathf.Cos(a0) + v * Mathf.Sin(a0)) * radius;
                Vector3 r1 = (u * Mathf.Cos(a1) + v * Mathf.Sin(a1)) * radius;
                // Side strip with radial normals. u runs 0..1 around the tube and v is the raw
                // length L, not scaled.
                QuadSmooth(a + r0, b + r0, b + r1, a + r1, r0.normalized, r0.normalized, r1.normalized, r1.normalized,
                    ((r0 + r1) * 0.5f).normalized, new Vector2(i / (float)segments, 0), new Vector2(i / (float)segments, L),
                    new Vector2((i + 1) / (float)segments, L), new Vector2((i + 1) / (float)segments, 0));
                // Caps are built inside the segment loop, so each end gets one wedge per segment.
                // Each wedge is a Quad repeating its last corner, so it is a single triangle
                // facing along ±axis.
                if (caps)
                {
                    Quad(b, b + r0, b + r1, b + r1, axis, new Vector2(.5f, .5f), Vector2.zero, Vector2.right, Vector2.right);
                    Quad(a, a + r1, a + r0, a + r0, -axis, new Vector2(.5f, .5f), Vector2.zero, Vector2.right, Vector2.right);
                }
            }
        }

        /// <summary>Cylinder about a vertical axis with optional top and bottom caps.</summary>
        public void Cylinder(Vector3 baseCenter, float radius, float height, int segments = 10,
                             bool topCap = true, bool bottomCap = false, float uvScale = 1f)
        {
            // Fewer than three segments are raised to three.
            segments = Mathf.Max(3, segments);
            float circ = 2f * Mathf.PI * radius;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * 2f * Mathf.PI / segments;
                float a1 = (i + 1) * 2f * Mathf.PI / segments;
                Vector3 o0 = new(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                Vector3 o1 = new(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                Vector3 p0 = baseCenter + o0 * radius, p1 = baseCenter + o1 * radius;
                Vector3 up = Vector3.up * height;
                // The sides are flat-shaded: each segment's quad gets one normal at its mid-angle,
                // unlike Tube's per-vertex radial normals.
                Vector3 n = ((o0 + o1) * 0.5f).normalized;
                // u is distance round the circumference over uvScale. Example: radius 0.5, 10
                // segments and uvScale 1 give circ ≈ 3.14, so each segment spans about 0.314 in u;
                // v runs 0..height.
                float u0 = circ * i / segments / uvScale, u1 = circ * (i + 1) / segments / uvScale, v = height / uvScale;
                Quad(p0, p0 + up, p1 + up, p1, n,
                     new Vector2(u0, 0), new Vector2(u0, v), new Vector2(u1, v), new Vector2(u1, 0));
                if (topCap)
                {
                    // Cap wedges repeat the centre as their first two corners, giving one triangle
                    // per segment. Their UVs map the unit circle into 0..1 as in Disc.
                    Vector3 t = baseCenter + up;
                    Quad(t, t, p1 + up, p0 + up, Vector3.up, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                         new Vector2(.5f + o1.x * .5f, .5f + o1.z * .5f), new Vector2(.5f + o0.x * .5f, .5f + o0.z * .5f));
                }
                if (bottomCap)
                {
                    Quad(baseCenter, baseCenter, p0, p1, Vector3.down, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                         new Vector2(.5f + o0.x * .5f, .5f + o0.z * .5f), new Vector2(.5f + o1.x * .5f, .5f + o1.z * .5f));
                }
            }
        }

        /// <summary>
        /// Surface of revolution about the Y axis through <paramref name="centre"/>:
        /// profile[i] = (radius from axis, height above centre). Optionally closed by an end
        /// cap and an inner skin at profile (r - thickness, y + thickness) for a hollow shade.
        /// </summary>
        public void Lathe(Vector3 centre, IList<Vector2> profile, int segments, float thickness = 0f)
        {
            // A profile with fewer than two points has nothing to sweep and is ignored.
            if (profile == null || profile.Count < 2) return;
            Revolve(centre, profile, segments, false);
            if (profile[0].x > 0.001f)                       // first ring is off the axis: close it
                Disc(centre.x, centre.z, centre.y + profile[0].y, profile[0].x, segments, true);

            // Hollow shade: the inner skin is the profile moved in by thickness, floored at radius
            // 0.004, and only its first point is also raised by thickness. Example: profile (0.3,
            // 0), (0.1, 0.2) with thickness 0.02 gives (0.28, 0.02), (0.08, 0.2).
            if (thickness <= 0f) return;
            var inner = new List<Vector2>();                  // (radius from axis, height above centre)
            for (int i = 0; i < profile.Count; i++)
                inner.Add(new Vector2(Mathf.Max(0.004f, profile[i].x - thickness),
                                      i == 0 ? profile[0].y + thickness : profile[i].y));
            // The inner skin is revolved with inward normals. A Ring at the last profile height
            // then joins the inner and outer skins, and a Disc closes the inner skin's first ring;
            // both face up.
            Revolve(centre, inner, segments, true);
            var lo = profile[profile.Count - 1]; var li = inner[inner.Count - 1];
            Ring(centre.x, centre.z, centre.y + lo.y, li.x, lo.x, segments, false);
            Disc(centre.x, centre.z, centre.y + inner[0].y, inner[0].x, segments, false);
        }

        /// <summary>Open-ended surface of revolution: outer skin only, no caps.</summary>
        public void LatheOpen(Vector3 centre, IList<Vector2> profile, int segments)
        {
            if (profile == null || profile.Count < 2) return;
            Revolve(centre, profile, segments, false);
        }

        void Revolve(Vector3 centre, IList<Vector2> profile, int segments, bool inward)
        {
            // Each profile point becomes a ring of segments + 1 vertices. The last repeats the
            // first position at angle 2π so u can reach 1 without wrapping, which leaves a seam of
            // duplicated vertices.
            int n = profile.Count, ring = segments + 1;
            var pos = new List<Vector3>(n * ring); var nrm = new List<Vector3>(n * ring); var uv = new List<Vector2>(n * ring);
            float d = 0f;
            for (int i = 0; i < n; i++)
            {
                // v is cumulative distance along the profile, in profile units.
                if (i > 0) d += Vector2.Distance(profile[i], profile[i - 1]);
                // The tangent is a central difference, one-sided at the two ends, and rn turns it
                // a quarter turn into the profile normal. Example: a profile rising straight up
                // has tangent (0, 1) and rn = (1, 0), pointing away from the axis.
                Vector2 tg = (profile[Mathf.Min(i + 1, n - 1)] - profile[Mathf.Max(i - 1, 0)]).normalized;
                Vector2 rn = new Vector2(tg.y, -tg.x);
                if (inward) rn = -rn;
                for (int k = 0; k <= segments; k++)
                {
                    float a = k * Mathf.PI * 2f / segments;
                    Vector3 o = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    pos.Add(centre + o * profile[i].x + Vector3.up * profile[i].y);
                    nrm.Add((o * rn.x + Vector3.up * rn.y).normalized);
                    uv.Add(new Vector2(k / (float)segments, d));
                }
            }
            var tri = new List<int>();
            for (int i = 0; i + 1 < n; i++)
                for (int k = 0; k < segments; k++)
                {
                    // a and b are neighbours on ring i, and c and e sit at the same angles on ring
                    // i + 1. Each cell becomes two triangles whose winding AddFacing matches to
                    // the normals.
                    int a = i * ring + k, b = a + 1, c = a + ring, e = c + 1;
                    AddFacing(tri, pos, nrm, a, c, b);
                    AddFacing(tri, pos, nrm, b, c, e);
                }
            AddTriangles(pos, nrm, uv, tri);
        }

        /// <summary>A lever arm swept as a tube of radius <paramref name="r"/>: from the pivot along
        /// <paramref name="n"/> to <paramref name="reach"/>, a rounded bend to the left by
        /// <paramref name="len"/>, a second bend back along −n, ending at <paramref name="back"/>.
        /// Only the far end is capped.</summary>
        public void Lever(Vector3 n, float reach, float len, float back, float r)
        {
            // Corners are rounded with radius rr, at most 1.8·r, 0.6·(reach − back) and 0.3·len.
            // Example: r = 0.01, reach 0.1, back 0.05, len 0.08 give min(0.018, 0.03, 0.024) =
            // 0.018.
            var path = new List<Vector3>();
            float rr = Mathf.Min(new[] { r * 1.8f, (reach - back) * 0.6f, len * 0.3f });
            void Bend(Vector3 g, Vector3 dIn, Vector3 dOut)
            {
                // Each corner is a quadratic Bézier with g as its control point. It runs from rr
                // before g along dIn to rr after g along dOut and is sampled at 7 points.
                Vector3 c0 = g - dIn * rr, c1 = g + dOut * rr;
                for (int k = 0; k <= 6; k++)
                {
                    float t = k / 6f;
                    path.Add((1 - t) * (1 - t) * c0 + 2 * (1 - t) * t * g + t * t * c1);
                }
            }
            // G, H and F are the path's corners relative to the pivot at the origin. Vector3.left
            // is world −X, so the sideways run is along −X whatever n is.
            Vector3 G = n * reach, H = n * reach + Vector3.left * len, F = n * back + Vector3.left * len;
            path.Add(Vector3.zero);           // the pivot
            Bend(G, n, Vector3.left);         // long arm turns to the left
            Bend(H, Vector3.left, -n);        // then turns back
            path.Add(F);                      // the arm's end
            // Swept with 10 sides, open at the pivot and capped at the free end.
            SweepTube(path, r, 10, false, true);
        }

        /// <summary>A TUBE SWEPT along <paramref name="path"/> (each ring perpendicular to the local
        /// tangent, frames carried continuously — no twist at the joints), constant radius.
        /// Smooth radial normals; caps are fans toward the end tangents.</summary>
        public void SweepTube(IList<Vector3> path, float radius, int segments = 14, bool capStart = true, bool cap = true)
            => SweepTube(path, radius, radius, segments, capStart, cap);

        /// <summary>
        /// Linear taper from r0 at the start to r1 at the end, by fraction of path length.
        /// </summary>
        public void SweepTube(IList<Vector3> path, float r0, float r1, int segments, bool capStart, bool capEnd)
            => SweepTube(path, u => Mathf.Lerp(r0, r1, u), segments, capStart, capEnd);

        public void SweepTube(IList<Vector3> path, Func<float, float> radiusAt, int segments, bool capStart, bool capEnd)
        {
            int n = path.Count;
            // Fewer than two points make no segment, so nothing is added.
            if (n < 2) return;
            var tan = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // The tangent is a central difference, one-sided at the ends. Where neighbouring
                // points coincide, it falls back to up so the frame still has a direction.
                Vector3 t = path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)];
                tan[i] = t.sqrMagnitude > 1e-8f ? t.normalized : Vector3.up;
            }
            // The first ring axis u is perpendicular to the first tangent, built the same way as
            // in Tube.
            Vector3 u = Vector3.Cross(tan[0], Mathf.Abs(tan[0].y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            int ring = segments + 1;
            var pos = new List<Vector3>(n * ring); var nrm = new List<Vector3>(n * ring); var uv = new List<Vector2>(n * ring);
            float d = 0f, total = 0f;
            // Total length is measured first so radiusAt receives a fraction 0..1 along the path.
            // A zero-length path passes 0 everywhere.
            for (int i = 1; i < n; i++) total += Vector3.Distance(path[i], path[i - 1]);
            for (int i = 0; i < n; i++)
            {
                // u is carried from ring to ring by the smallest rotation that turns the previous
                // tangent into the current one. The rings therefore do not spin about the path,
                // and the u = 0 seam stays on one side.
                if (i > 0) { d += Vector3.Distance(path[i], path[i - 1]); u = (Quaternion.FromToRotation(tan[i - 1], tan[i]) * u).normalized; }
                Vector3 v = Vector3.Cross(tan[i], u);
                float r = radiusAt(total > 0f ? d / total : 0f);
                for (int k = 0; k <= segments; k++)
                {
                    float a = k * Mathf.PI * 2f / segments;
                    Vector3 o = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                    // The normals are the unit ring directions and are not adjusted for a changing
                    // radius.
                    pos.Add(path[i] + o * r); nrm.Add(o);
                    uv.Add(new Vector2(k / (float)segments, d));
                }
            }
            var tri = new List<int>();
            for (int i = 0; i + 1 < n; i++)
                for (int k = 0; k < segments; k++)
                {
                    int a = i * ring + k, b = a + 1, c = a + ring, e = c + 1;
                    AddFacing(tri, pos, nrm, a, c, b);
                    AddFacing(tri, pos, nrm, b, c, e);
                }
            AddTriangles(pos, nrm, uv, tri);
            // Caps read ring positions from the local pos list, so they must run after the rings
            // are built. The start cap faces back along −tan[0].
            if (capStart) CapRing(path[0], -tan[0], pos, 0, segments);
            if (capEnd) CapRing(path[n - 1], tan[n - 1], pos, (n - 1) * ring, segments);
        }

        /// <summary>
        /// Fan of one wedge per segment from centre to consecutive ring vertices, starting at index
        /// first. Each Quad repeats its third corner, so it is one triangle. The cap's vertices are
        /// new copies of the ring positions carrying the cap normal.
        /// </summary>
        void CapRing(Vector3 centre, Vector3 normal, List<Vector3> ring, int first, int segments)
        {
            for (int k = 0; k < segments; k++)
                Quad(centre, ring[first + k], ring[first + k + 1], ring[first + k + 1], normal,
                     new Vector2(.5f, .5f), Vector2.zero, Vector2.right, Vector2.right);
        }
    }
}
