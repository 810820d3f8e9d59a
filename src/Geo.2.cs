/*
 * Builds architectural geometry into MeshBuilder batches: beveled bars, UV-mapped wall panels,
 * posts, thick slabs, turned spindles and a ceiling fan. Slab uses Panel for its four vertical
 * faces, adds a top quad, records a WallSeg under the material key of the builder it was given,
 * and adds box colliders through the context. CeilingFan writes its fixed parts into context
 * meshes but builds the blades in its own builders, baked into meshes under a rotor child that
 * gets CeilingFanSpin. Panel's U is half the horizontal width, so the texture repeats every 2 m,
 * and V is the height above vBase divided by vScale.
 */
using UnityEngine;

namespace BackroomsLevel0;

// Architectural mesh kit.
internal static class Geo
{
    // A beveled stick between two points (for a wireframe backboard).
    public static void Bar(MeshBuilder mb, Vector3 a, Vector3 b, float w, float h)
    {
        // Bars shorter than 0.1 mm are skipped, which also keeps the division by L from blowing
        // up.
        Vector3 d = b - a; float L = d.magnitude; if (L < 1e-4f) { return; }
        d /= L;
        Vector3 side = Vector3.Cross(Vector3.up, d);
        // For a vertical bar, up × d vanishes, so world right is used as the side axis.
        if (side.sqrMagnitude < 1e-4f) { side = Vector3.right; }
        side.Normalize();
        Vector3 up = Vector3.Cross(d, side).normalized;
        // Flipping keeps the face built on `up` on the upper side of the bar.
        if (up.y < 0f) { up = -up; }
        Vector3 sp = side * (w / 2f), up2 = up * (h / 2f);
        Vector3[] c = {
            a - sp - up2, a + sp - up2, a + sp + up2, a - sp + up2,
            b - sp - up2, b + sp - up2, b + sp + up2, b - sp + up2 };
        // Long faces get U up to the bar length and end caps get 0.1; V always spans 0 to 0.1.
        void F(int i0, int i1, int i2, int i3, Vector3 n, float u)
            => mb.Quad(c[i0], c[i1], c[i2], c[i3], n, Vector2.zero,
                new Vector2(0f, 0.1f), new Vector2(u, 0.1f), new Vector2(u, 0f));
        F(3, 2, 6, 7, up, L);
        F(0, 1, 5, 4, -up, L);
        F(1, 2, 6, 5, side, L);
        F(0, 3, 7, 4, -side, L);
        F(0, 1, 2, 3, -d, 0.1f);
        F(4, 5, 6, 7, d, 0.1f);
    }

    public static void Panel(MeshBuilder mb, Vector3 p0, Vector3 p1,
        float bottom0, float top0, float bottom1, float top1, Vector3 n,
        float vScale = 4f, float vBase = 0f)
    {
        // Width is taken in the XZ plane only, so a sloping top does not stretch U.
        float w = Vector3.Distance(new Vector3(p0.x, 0f, p0.z), new Vector3(p1.x, 0f, p1.z));
        mb.Quad(
            new Vector3(p0.x, bottom0, p0.z), new Vector3(p0.x, top0, p0.z),
            new Vector3(p1.x, top1, p1.z), new Vector3(p1.x, bottom1, p1.z),
            n,
            new Vector2(0f, (bottom0 - vBase) / vScale),
            new Vector2(0f, (top0 - vBase) / vScale),
            new Vector2(w / 2f, (top1 - vBase) / vScale),
            new Vector2(w / 2f, (bottom1 - vBase) / vScale));
    }

    public static void Post(MeshBuilder mb, Vector3 p, float r, float bottom, float top)
        => mb.Cylinder(new Vector3(p.x, bottom, p.z), r, top - bottom, 16, true, false, 2f);

    // A thick wall: two outer faces, top and end caps, plus invisible boxes.
    public static void Slab(TileBuildContext ctx, MeshBuilder mb,
        Vector3 p0, Vector3 p1, float t, float bottom,
        float top0, float top1, bool collide = true,
        float vScale = 4f, float vBase = 0f)
    {
        Vector3 d = new Vector3(p1.x - p0.x, 0f, p1.z - p0.z);
        float len = d.magnitude;
        // Walls under 1 cm produce nothing: no faces, no WallSeg, no colliders.
        if (len < 0.01f) { return; }
        d /= len;
        // The horizontal normal of the wall; for a wall running along +x it points to -z. ext
        // moves each long face out by half the thickness.
        Vector3 n = Vector3.Cross(Vector3.up, d);
        Vector3 ext = n * (t / 2f);
        // Record the wall segment under the material key of its mesh.
        foreach (var kv in ctx.Meshes)
        {
            // The key is matched by reference, so a builder not registered in ctx.Meshes records
            // no WallSeg. Top keeps the lower of the two end heights.
            if (ReferenceEquals(kv.Value, mb))
            {
                ctx.WallSegs.Add(new WallSeg
                {
                    A = p0, B = p1, Thickness = t, Bottom = bottom,
                    Top = Mathf.Min(top0, top1), Key = kv.Key,
                });
                break;
            }
        }
        Panel(mb, p0 + ext, p1 + ext, bottom, top0, bottom, top1, n, vScale, vBase);
        Panel(mb, p1 - ext, p0 - ext, bottom, top1, bottom, top0, -n, vScale, vBase);
        Panel(mb, p0 - ext, p0 + ext, bottom, top0, bottom, top0, -d, vScale, vBase);
        Panel(mb, p1 + ext, p1 - ext, bottom, top1, bottom, top1, d, vScale, vBase);
        mb.Quad(
            new Vector3(p0.x, top0, p0.z) + ext, new Vector3(p1.x, top1, p1.z) + ext,
            new Vector3(p1.x, top1, p1.z) - ext, new Vector3(p0.x, top0, p0.z) - ext,
            Vector3.up, Vector2.zero,
            new Vector2(len / 2f, 0f), new Vector2(len / 2f, 0.1f),
            new Vector2(0f, 0.1f));

        if (!collide) { return; }
        // Negated because a positive Unity Y rotation turns +x toward -z.
        float yaw = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
        // When the ends differ by more than 5 cm, the wall is split into pieces of at most 0.5 m,
        // each as tall as its higher end, so no piece sits below the visible top. For example, len
        // 1.2 gives 3 pieces of 0.4 m. A level wall gets one box.
        int pieces = Mathf.Abs(top1 - top0) > 0.05f
            ? Mathf.Max(1, Mathf.CeilToInt(len / 0.5f)) : 1;
        for (int i = 0; i < pieces; i++)
        {
            float u0 = len * i / pieces, u1 = len * (i + 1) / pieces;
            float top = Mathf.Max(Mathf.Lerp(top0, top1, u0 / len), Mathf.Lerp(top0, top1, u1 / len));
            Vector3 c = new Vector3(p0.x, 0f, p0.z) + d * ((u0 + u1) / 2f) + Vector3.up * ((bottom + top) / 2f);
            ctx.Collider(c, new Vector3(u1 - u0, top - bottom, t), yaw);
        }
    }

    // Ceiling fan: a fixed mount plus a rotor child turned by CeilingFanSpin.
    public static void CeilingFan(TileBuildContext ctx, float x, float z, float ceilY, float s = 1f)
    {
        MeshBuilder blk = ctx.Mesh("furn_metal_black");
        MeshBuilder trim = ctx.Mesh("home_trim");
        Vector3 o = new Vector3(x, ceilY, z);
        blk.Cylinder(o + Vector3.down * 0.09f * s, 0.11f * s, 0.09f * s, 14, false, true);
        blk.Tube(o + Vector3.down * 0.08f * s, o + Vector3.down * 0.5f * s, 0.022f * s, 8, true);
        blk.Cylinder(o + Vector3.down * 0.68f * s, 0.21f * s, 0.18f * s, 18, true, true);
        trim.Cylinder(o + Vector3.down * 0.76f * s, 0.15f * s, 0.08f * s, 16, false, true);
        // The blade builders place geometry relative to this child, 0.6·s below the ceiling.
        var rotor = ctx.Child("FanRotor", o + Vector3.down * 0.6f * s);
        var mbx = new MeshBuilder();
        var mbw = new MeshBuilder();
        for (int i = 0; i < 5; i++)
        {
            // Five blades 72° apart, starting at 10°.
            float yaw = i * 72f + 10f;
            Vector3 radial = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            mbx.SolidBox(radial * 0.27f * s, new Vector3(0.18f, 0.025f, 0.05f) * s, yaw, 1f, true, false);
            mbw.SolidBox((radial * 0.7f + Vector3.down * 0.01f) * s, new Vector3(0.78f, 0.018f, 0.16f) * s, yaw, 1f, true, true);
        }
        // Blades are baked into meshes parented to the rotor, so they turn with it and not with
        // the fixed mount.
        foreach (var (mat, mb) in new[] { ("furn_metal_black", mbx), ("furn_wood", mbw) })
        {
            var pc = ctx.Child("Mesh_" + mat, Vector3.zero, rotor);
            pc.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_FanRotor_" + mat));
            pc.AddComponent<MeshRenderer>();
        }
        rotor.AddComponent<CeilingFanSpin>();
    }

    // A turned spindle standing at `at`. Bottom at y0, top at y1.
    public static void Spindle(MeshBuilder mb, Vector3 at, float y0, float y1, float r)
    {
        // The profile goes, from the bottom: a base to 12 % of the height at 1.5r, a neck at r, a
        // bulge from 30 % to 60 % at 1.6r, another neck, and a cap above 88 % at 1.4r.
        float h = y1 - y0;
        Vector3 o = new Vector3(at.x, y0, at.z);
        mb.Tube(o, o + Vector3.up * (h * 0.12f), r * 1.5f, 8, true);
        mb.Tube(o + Vector3.up * (h * 0.12f), o + Vector3.up * (h * 0.3f), r, 8, true);
        mb.Tube(o + Vector3.up * (h * 0.3f), o + Vector3.up * (h * 0.6f), r * 1.6f, 8, true);
        mb.Tube(o + Vector3.up * (h * 0.6f), o + Vector3.up * (h * 0.88f), r, 8, true);
        mb.Tube(o + Vector3.up * (h * 0.88f), o + Vector3.up * h, r * 1.4f, 8, true);
    }
}
