/*
 * Builds geometry for the chasm bands: partitions, ceiling can lights, each storey of the atrium,
 * wall runs, a domed ceiling and its light decals. Band methods take an along coordinate, a depth
 * coordinate and a height, and BandPoint turns these into world points using the axes a and n and
 * halfPerp. Results go into MeshBuilders, colliders and named child anchors on the
 * TileBuildContext, and footprints go into a shared solids list. Random values come from the
 * System.Random passed in or from ctx.Rng, so changing the call order changes the layout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class TileFactory {
    // ---- lift-bank trunk ducts ----

    private static void BandPartition(TileBuildContext ctx, string key, float ua, float ub, float ea, float eb, float y0, float y1,
        Vector3 n, Vector3 a, float halfPerp, List<Rect> solids)
    {
        var sides = UM(key);
        var trim = UM("home_trim");
        // The long faces sit at depths eb and ea and face n and -n, and the end walls at ua and ub
        // face -a and a, so the four close the box on its sides.
        BandFace(sides, ua, ub, eb, y0, y1, y0, n, n, a, halfPerp);
        BandFace(sides, ua, ub, ea, y0, y1, y0, -n, n, a, halfPerp);
        BandEndWall(sides, ua, ea, eb, y0, y1, y0, -a, n, a, halfPerp);
        BandEndWall(sides, ub, ea, eb, y0, y1, y0, a, n, a, halfPerp);
        // rp lets the base trim stand 0.02 past each face, and rd is its height; it is centred at
        // y0 + rd/2, so it rests on y0.
        const float rp = 0.02f;
        const float rd = 0.135f;
        trim.SolidBox(BandPoint((ua + ub) / 2, (ea + eb) / 2, y0 + rd / 2, n, a, halfPerp),
        new Vector3(ub - ua + 2f * rp, rd, eb - ea + 2f * rp), WallPlan.Yaw(a), 1f, true, false);
        // The collider fills the whole box, and Abs keeps its size components positive whatever
        // the signs of a and n.
        ctx.Collider(BandPoint((ua + ub) / 2, (ea + eb) / 2, (y0 + y1) / 2, n, a, halfPerp),
                           Abs(a * (ub - ua)) + Vector3.up * (y1 - y0) + Abs(n * (eb - ea)));
        // The footprint is recorded in along/depth coordinates as (ua, ea) to (ub, eb).
        solids.Add(Rect.MinMaxRect(ua, ea, ub, eb));
    }

    private static void BandCans(TileBuildContext ctx, MeshBuilder discs, MeshBuilder rings, float y,
                                   float u0, float u1, float eMin, float eMax, bool platform, ref int counter,
                                   System.Random rng, Vector3 n, Vector3 a, float halfPerp, List<Rect> solids)
    {
        var sites = new List<Vector2>();
        // About one to three cans per 10 units of length, with at least one: a 20-unit span wants
        // between 2 and 6.
        int want = Mathf.Max(1, Mathf.RoundToInt((u1 - u0) / 10f * Range(1f, 3f, rng)));
        // Attempts are capped at eight per wanted can, so a crowded span can end up with fewer
        // cans than wanted.
        for (int tries = 0; sites.Count < want && tries < want * 8; tries++)
        {
            // Sites stay 1.2 from each end and at least 2.4 apart, measured in along/depth
            // coordinates.
            var p = new Vector2(Range(u0 + 1.2f, u1 - 1.2f, rng), Range(eMin, eMax, rng));
            if (sites.Exists(q => (q - p).magnitude < 2.4f)) continue;
            sites.Add(p);

            // The disc, the ring and the anchor sit 0.012, 0.008 and 0.006 below y, so they layer
            // just under the ceiling.
            Vector3 e = BandPoint(p.x, p.y, y - 0.012f, n, a, halfPerp);
            discs.Disc(e.x, e.z, y - 0.012f, 0.16f, 20, true);
            rings.Ring(e.x, e.z, y - 0.008f, 0.16f, 0.22f, 20, true);

            // Platform cans draw one extra Roll, and in 45% of cases their anchor name gets the
            // haze suffix; the others always end in the fill-light suffix.
            string anchor = platform
                ? "LightAnchor_HC" + counter + (Roll(rng) < 0.45f ? HomeChasmHaze : "") + HomeChasmFillLight
                : "LightAnchor_HCg" + counter;
            ctx.Child(anchor, new Vector3(e.x, y - 0.006f, e.z));
            // counter is passed by ref, so anchor numbers carry on across calls.
            counter++;
        }
    }

    // Atrium: one storey at a time. Shaft-side wall above the fascia lip, a doored room-side facade, concrete
    // soffit and lobby ceiling.
    private static void BandInterstorey(TileBuildContext ctx, int k, float cy, float nf, System.Random rng,
        Vector3 n, Vector3 a, float halfPerp, float halfAlong, float towardOpp,
        MeshBuilder concrete, MeshBuilder wood, MeshBuilder kraft, MeshBuilder duct, MeshBuilder cable)
    {
        var ceil = UM("home_ceiling");
        var (ai, bi) = BandSpan(ctx, k, halfAlong, towardOpp);
        float ua = ai, ub = bi;
        float ea, eb;
        // Storeys below 3 take their room-side span from the storey above; storey 3 and above
        // reuse their own span.
        if (k >= 3) { var e3 = BandSpan(ctx, k, halfAlong, towardOpp); ea = e3.Item1; eb = e3.Item2; }
        else        { var e4 = BandSpan(ctx, k + 1, halfAlong, towardOpp); ea = e4.Item1; eb = e4.Item2; }

        float lipI = HomeChasmLedgeAt(k);
        // From storey 3 up there is no higher ledge, so lipO equals lipI and the shaft-side wall
        // below the lip is skipped.
        float lipO = k < 3 ? HomeChasmLedgeAt(k + 1) : lipI;
        float front = nf - HbFrontEndZ;
        float doorTop = front - 0.24f;
        BandWallHeader(concrete, ea, eb, lipO, front, nf, front, n, a, halfPerp);
        BandSlab(concrete, ea, eb, Inset, lipO, front, false, 2f, n, a, halfPerp);              // room-side facade
        if (lipI > lipO)
        {
            BandWallHeader(concrete, ua, ub, lipI, front, nf, front, n, a, halfPerp);            // shaft-side below the lip
            BandSlab(concrete, ua, ub, lipO, lipI, nf, true, 2f, n, a, halfPerp);               //   (inside edge)
        }
        BandWallHeader(concrete, ua, ub, Inset, cy, front, cy, n, a, halfPerp);                  // soffit under the room

        foreach (var (cu, side) in BandEnds(ctx, k, a, halfAlong, towardOpp))
        {
            BandEndWall(concrete, cu, 0, lipI, cy, front, cy, side, n, a, halfPerp);               // piers under the soffit
            BandEndWall(concrete, cu, 0, lipO, front, nf, cy, side, n, a, halfPerp);               //   and the lobby depth
        }
        BandWallHeader(ceil, ua, ub, lipI, cy, cy + 0.016f, cy, n, a, halfPerp);                 // soffit overhang onto the lip

        BandBox(wood, ua, ub, lipI - 0.05f, lipI, doorTop, front, n, a, halfPerp);              // door jambs
        // Mullions stand every 0.6 from ua and stop short of ub by Inset; each is 0.05 wide.
        for (float cu = ua + 0.6f; cu < ub - Inset; cu += 0.6f)
            BandBox(wood, cu - 0.025f, cu + 0.025f, Inset, lipI - 0.05f, doorTop, front, n, a, halfPerp);
        const float woodTop = 0.09f;
        // Strips fill the gaps between mullion centres, inset by 0.03 on each side, and the last
        // one is clipped to ub; a leftover under 0.05 gets none.
        for (float cu = ua; cu < ub - 0.05f; cu += 0.6f)                                // continuous concrete-toned strip
            BandBox(kraft, cu + 0.025f + 0.005f, Mathf.Min(ub, cu + 0.6f) - 0.025f - 0.005f, 0.12f,
                 lipI - 0.05f - 0.02f, cy + 0.016f, cy + 0.016f + woodTop, n, a, halfPerp);

        // The duct rides above the ceiling band: for example, with cy = 3 it sits at 3.106 +
        // ShaftLip.
        float ductTop = cy + 0.016f + woodTop + ShaftLip;                               // ceiling thickness at the front
        duct.Tube(BandPoint(ua + HbFrontEndZ, lipI - 1.1f, ductTop, n, a, halfPerp),
                    BandPoint(ub - HbFrontEndZ, lipI - 1.1f, ductTop, n, a, halfPerp), 0.065f, 14);   // main duct, ceiling high
        // The conduits lie 0.035 apart in depth, at lipI - 0.45 and lipI - 0.485.
        foreach (float dy in new[] { 0f, 0.035f })                                      // two small conduits
            cable.Tube(BandPoint(ua + HbFrontEndZ, lipI - 0.45f - dy, doorTop - 0.02f, n, a, halfPerp),
                         BandPoint(ub - HbFrontEndZ, lipI - 0.45f - dy, doorTop - 0.02f, n, a, halfPerp), 0.008f, 6);
    }

    // ---- trunk runs ----

    private static void BandWallRun(TileBuildContext ctx, float ua, float ub, MeshBuilder wall, MeshBuilder trim,
        float fy, float cy, float bt, float bh, Vector3 n, Vector3 a, float halfPerp)
    {
        // Runs shorter than 0.01 build nothing, including reversed spans where ub < ua.
        if (ub - ua < 0.01f) return;
        BandWallHeader(wall, ua, ub, Inset, fy, cy, fy, n, a, halfPerp);                   // soffit on the atrium wall
        // The rail lies against the inner face at depth Inset and sits on the floor fy; bt is its
        // thickness and bh its height.
        trim.SolidBox(BandPoint((ua + ub) / 2, Inset + bt / 2, fy + bh / 2, n, a, halfPerp),   // wide clamping rail
                        new Vector3(ub - ua, bh, bt), WallPlan.Yaw(a), 1f, true, false);
        // The collider is always HomeChasmRoomH tall, whatever the gap between fy and cy.
        ctx.Collider(BandPoint((ua + ub) / 2, 0.05f, (fy + cy) / 2, n, a, halfPerp), Abs(a * (ub - ua)) + Vector3.up * HomeChasmRoomH + Abs(n * Inset));
    }

    // ---- ceiling ----

    // Ceiling height: rises by up to 2.4 toward the middle, over the walls' inner faces.
    private static float CeilingAt(TileBuildContext ctx, float x, float z)
    {
        float wIn = ctx.HalfW - Inset, wZ = ctx.HalfD - Inset;
        // Both distances are divided by wIn. With wIn = 5.8, a point at x = 2.9 whose z term is
        // larger gets H + 1.2, and points at or past the inner faces get H.
        return ctx.H + 2.4f * Mathf.Clamp01(Mathf.Min((wIn - Mathf.Abs(x)) / wIn, (wZ - Mathf.Abs(z)) / wIn));
    }

    // Downward-facing ceiling triangle or quad with planar UVs.
    private static void CeilingFace(TileBuildContext ctx, MeshBuilder ceil, Vector3[] p)
    {
        var n = Vector3.Cross(p[1] - p[0], p[2] - p[0]).normalized;
        // The normal comes from the first three points and is flipped to point down.
        if (n.y > 0f) n = -n;
        var uv = new Vector2[p.Length];
        for (int i = 0; i < p.Length; i++)
            uv[i] = new Vector2(p[i].x / 1.2f, p[i].z / 1.2f);
        int[] tris = p.Length == 3 ? new[] { 0, 1, 2 } : new[] { 0, 1, 2, 0, 2, 3 };
        var normals = new Vector3[p.Length];
        for (int i = 0; i < p.Length; i++)
            normals[i] = n;
        var idx = new List<int>();
        for (int t = 0; t < tris.Length; t += 3)
        {
            int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
            // Each triangle's winding is checked on its own against n, so a quad given in either
            // order still faces down.
            if (Vector3.Dot(Vector3.Cross(p[i1] - p[i0], p[i2] - p[i0]), n) < 0f) (i1, i2) = (i2, i1);
            idx.Add(i0);
            idx.Add(i1);
            idx.Add(i2);
        }
        ceil.AddTriangles(p, normals, uv, idx);
    }

    // Rail along p0 -> p1 at height y, broken at the doors on the given side.
    private static void AddPocketCap(Vector3 p0, Vector3 p1, Vector3 n, float y, Side? side,
        List<(Side s, float o)> at0, TileBuildContext ctx, float bh, float bt, float gap, List<(Side s, float o)> doorAt)
    {
        var wall = ctx.Mesh(ctx.WallKey);
        var d = p1 - p0;
        float len = d.magnitude;
        d = d / len;
        // Yaw uses only the x and z parts of the direction, so the box turns about the vertical
        // axis.
        float yaw = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
        var gaps = new List<Vector2>();
        if (side.HasValue)
        {
            // A non-null at0 replaces doorAt, and a null side leaves the rail unbroken.
            foreach (var (s, at) in at0 ?? doorAt)
            {
                if (s != side) continue;
                // North and South doors give an x offset on the rail's z; other sides give a z
                // offset on its x. That point is projected onto the rail to get a distance k from
                // p0.
                var door = side == Side.North || side == Side.South
                    ? new Vector3(at, 0f, p0.z)
                    : new Vector3(p0.x, 0f, at);
                float k = Vector3.Dot(door - new Vector3(p0.x, 0f, p0.z), d);
                gaps.Add(new Vector2(k - gap, k + gap));
            }
        }
        gaps.Sort((p, q) => p.x.CompareTo(q.x));
        float from = 0f;
        foreach (var g in gaps)
        {
            Piece(from, Mathf.Min(g.x, len));
            // Gaps are sorted and from only moves forward, so overlapping gaps merge. With len 4,
            // one door at k = 1.5 and gap 0.5, the pieces are [0,1] and [2,4].
            from = Mathf.Max(from, g.y);
        }
        Piece(from, len);

        void Piece(float s0, float s1)
        {
            // Pieces under 0.02 are dropped, and so are the empty or negative ones left by merged
            // gaps.
            if (s1 - s0 < 0.02f) return;
            // The box is pushed bt/2 along n, so the rail sits on one side of the line with its
            // base at y.
            wall.SolidBox(p0 + d * ((s0 + s1) / 2) + n * (bt / 2) + Vector3.up * (y + bh / 2),
                            new Vector3(s1 - s0, bh, bt), yaw, 2f, true, false);
        }
    }

    // ---- light-anchor decals ----

    // Round ceiling decal with a trim ring and a light anchor, tilted to the ceiling surface.
    private static void PlaceDecor(TileBuildContext ctx, float x, float z)
    {
        const float PatchHalf = 0.05f;
        float d = CeilingAt(ctx, x, z);
        // Central differences over ±0.05 give the slope of the ceiling height field in x and z.
        float gu = (CeilingAt(ctx, x + PatchHalf, z) - CeilingAt(ctx, x - PatchHalf, z)) / (2 * PatchHalf);
        float gv = (CeilingAt(ctx, x, z + PatchHalf) - CeilingAt(ctx, x, z - PatchHalf)) / (2 * PatchHalf);
        // (-gu, 1, -gv) is the upward normal of that height field; back faces down into the room.
        var n = new Vector3(-gu, 1, -gv).normalized;   // surface normal
        var back = -n;
        // up and right span the tangent plane; n always has a positive y part, so it is never
        // parallel to forward and the cross product never degenerates.
        var up = Vector3.Cross(n, Vector3.forward).normalized;
        var right = Vector3.Cross(up, n).normalized;
        var cc = new Vector3(x, d, z);

        var mb = ctx.Mesh(ctx.Biome.PanelKey);
        var tm = ctx.Mesh(ctx.Biome.TrimKey);
        const int SegN = 20;
        for (int s = 0; s < SegN; s++)
        {
            float t = 2 * Mathf.PI * s / SegN, t1 = 2 * Mathf.PI * (s + 1) / SegN;
            var p = up * Mathf.Cos(t) + right * Mathf.Sin(t);
            var q = up * Mathf.Cos(t1) + right * Mathf.Sin(t1);
            var p0 = cc + back * 0.012f;
            var r = cc + back * 0.008f;
            // Each disc wedge is wound to face back, whatever the handedness of up and right.
            mb.AddTriangles(new[] { p0, p0 + p * 0.21f, p0 + q * 0.21f }, new[] { back, back, back },
                new[] { new Vector2(0.5f, 0.5f), new Vector2(0.5f + 0.5f * Mathf.Cos(t), 0.5f + 0.5f * Mathf.Sin(t)),
                        new Vector2(0.5f + 0.5f * Mathf.Cos(t1), 0.5f + 0.5f * Mathf.Sin(t1)) },
                Vector3.Dot(Vector3.Cross(p, q), back) > 0 ? new[] { 0, 1, 2 } : new[] { 0, 2, 1 });
            tm.Quad(r + p * 0.21f, r + q * 0.21f, r + q * 0.28f, r + p * 0.28f, back, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
        }
        // The anchor hangs 0.03 below the surface and is named by z in tenths: z = 3.14 gives
        // LightAnchor_T31.
        ctx.Child("LightAnchor_T" + Mathf.RoundToInt(z * 10), cc + back * 0.03f);
    }


    /// <summary>
    /// Maps one NextDouble draw onto a to b; if a &gt; b, the result falls between them, counted
    /// from a.
    /// </summary>
    private static float Rand(TileBuildContext ctx, float a, float b) => Mathf.Lerp(a, b, (float)ctx.Rng.NextDouble());

    // Depth of the lift-bank fascia at x, piecewise linear through its three corners.
    internal static float WallH(float x) => x <= LbProw.x
        ? Mathf.Lerp(LbFrontW.y, LbProw.y, (x - LbFrontW.x) / (LbProw.x - LbFrontW.x))
        : Mathf.Lerp(LbProw.y, LbFrontE.y, (x - LbProw.x) / (LbFrontE.x - LbProw.x));
}
