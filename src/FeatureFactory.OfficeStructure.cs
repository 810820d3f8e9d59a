using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
internal static partial class FeatureFactory
{
/// <summary>Recessed soffit along one free perimeter wall, trying each side in turn from a random
/// start: a lowered band with a trim strip, a collider and a row of can lights.</summary>
private static void RecessedSoffit(TileBuildContext ctx, WallPlan plan)
{
    // The 0.1 m inset keeps the soffit, its trim and its cans just inside the tile's half-extents.
    float H = ctx.H;
    float xMax = ctx.HalfW - 0.1f, zMax = ctx.HalfD - 0.1f;
    float depth = ctx.Range(1f, 1.4f);
    float soffitTop = H - SoffitDrop;

    int start = ctx.RangeInt(0, 4);
    for (int k = 0; k < 4; k++)
    {
        // Starting at a random side and wrapping with % 4 tries all four sides once. For example,
        // start 2 tries east, west, north, south.
        int s = (start + k) % 4; // north, south, east, west
        bool walkX = (s < 2);
        // North and east sit on the positive edge, so the band hangs from zMax or xMax inward by
        // depth.
        float inward = (s == 0 || s == 2) ? +1f : -1f;

        // The band runs the full inset length of the wall. With zMax 4.9 and depth 1.2 on the
        // north side, it spans z 3.7 to 4.9.
        Rect band = walkX
            ? Rect.MinMaxRect(-xMax, inward > 0 ? zMax - depth : -zMax, xMax, inward > 0 ? zMax : -zMax + depth)
            : Rect.MinMaxRect(inward > 0 ? xMax - depth : -xMax, -zMax, inward > 0 ? xMax : -xMax + depth, zMax);
        if (BandBlocked(ctx, band)) continue;

        WallFace wall = null;
        foreach (var f in plan.Faces)
            if (f.Perimeter && (walkX ? Mathf.Abs(f.N.z + inward) < 0.1f : Mathf.Abs(f.N.x + inward) < 0.1f)) { wall = f; break; }
        if (wall == null || !plan.WallFree(wall, 0.05f, wall.Len - 0.05f, soffitTop - 0.2f, H, 0f)) continue;
        bool openingInBand = false;
        foreach (var o in wall.Openings)
            if (o.Top > soffitTop - WallBand) openingInBand = true;
        if (openingInBand) continue;

        MeshBuilder shell = ctx.Mesh(ctx.WallKey ?? ctx.Biome.WallKey);
        MeshBuilder finish = ctx.Mesh(ctx.CeilingKey);
        MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
        SoffitShell(shell, finish, band, soffitTop, H, 1.2f);

        // Trim strip along the soffit's open face.
        Vector3 faceCentre = walkX
            ? new Vector3(0f, (soffitTop + H) / 2f, inward > 0 ? band.yMin : band.yMax)
            : new Vector3(inward > 0 ? band.xMin : band.xMax, (soffitTop + H) / 2f, 0f);
        trim.SolidBox(
            new Vector3(faceCentre.x, soffitTop + PanelLift, faceCentre.z),
            walkX ? new Vector3(2f * xMax, 0.04f, ThermoD) : new Vector3(ThermoD, 0.04f, 2f * zMax),
            0f, 1f, true, true);

        // The collider fills the lowered band from soffitTop up to H, which is the 0.55 m drop.
        ctx.Collider(new Vector3(band.center.x, (soffitTop + H) / 2f, band.center.y), new Vector3(band.width, SoffitDrop, band.height), 0f);

        float run = walkX ? 2f * xMax : 2f * zMax;
        // There is one can per 3.2 m of run, kept between 2 and 5. A 9.8 m run rounds to 3 cans.
        int nCans = Mathf.Clamp(Mathf.RoundToInt(run / 3.2f), 2, 5);
        for (int i = 0; i < nCans; i++)
        {
            // Cans sit at the centres of equal slots. For run 9.8 and 3 cans, t is about -3.27, 0
            // and 3.27.
            float t = -run / 2f + run * (i + 0.5f) / nCans;
            float cx = walkX ? t : band.center.x, cz = walkX ? band.center.y : t;
            // The disc sits 0.012 m and the ring 0.008 m below soffitTop, so neither shares the
            // underside's plane. Both are built facing down.
            ctx.Mesh("home_can").Disc(cx, cz, soffitTop - 0.012f, 0.16f, 18, true);
            trim.Ring(cx, cz, soffitTop - 0.008f, 0.16f, 0.21f, 18, true);
        }
        ctx.Child("LightAnchor_S_soffit_lamp", new Vector3(band.center.x, soffitTop - 0.05f, band.center.y));

        // The band goes into NoPanelZones grown by 0.3 m, and BandBlocked tests those zones. A
        // later soffit cannot overlap this one.
        ctx.NoPanelZones.Add(Grow(band, 0.3f));
        plan.ClaimWall(wall, 0f, wall.Len, soffitTop - 0.3f, H);
        // Claim the stretch of the adjoining perimeter walls the soffit runs into.
        foreach (var f in plan.Faces)
            if (f.Perimeter && f != wall)
                foreach (var c in new[] { new Vector3(band.xMin, 0, band.yMin), new Vector3(band.xMax, 0, band.yMax) })
                    if (Mathf.Abs(Vector3.Dot(c - f.O, f.N)) < CurbH)
                    {
                        // The band's opposite corners are projected onto the adjoining face and
                        // padded by 0.1 m. The break claims each face at most once.
                        float t0 = f.Lateral(new Vector3(band.xMin, 0, band.yMin)), t1 = f.Lateral(new Vector3(band.xMax, 0, band.yMax));
                        plan.ClaimWall(f, Mathf.Min(t0, t1) - 0.1f, Mathf.Max(t0, t1) + 0.1f, soffitTop - 0.3f, H);
                        break;
                    }
        Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: recessed soffit along the {new[] { "north", "south", "east", "west" }[s]} wall, {depth:0.0} m deep, {nCans} cans.");
        // Only the first passing side is built. If none passes, nothing is built and nothing is
        // logged.
        return;
    }
}

/// <summary>Whether the band meets a block, an interior wall, a partition, a platform or a zone
/// already kept free of panels.</summary>
private static bool BandBlocked(TileBuildContext ctx, Rect band)
{
    // Blocks, walls and platforms are tested against the band grown by 0.1 m. NoPanelZones are
    // tested against the band itself.
    Rect m = Grow(band, 0.1f);
    foreach (Vector4 b in ctx.Spec.Blocks)
    {
        var r = new Rect(b.x - b.z / 2, b.y - b.w / 2, b.z, b.w);
        if (r.Overlaps(m)) return true;
    }
    foreach (InteriorWall w in ctx.Spec.InteriorWalls)
    {
        // A wall counts as its padded bounding box, so a diagonal wall blocks the whole box.
        var r = Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - 0.1f, Mathf.Min(w.A.y, w.B.y) - 0.1f, Mathf.Max(w.A.x, w.B.x) + 0.1f, Mathf.Max(w.A.y, w.B.y) + 0.1f);
        if (r.Overlaps(m)) return true;
    }
    foreach (InteriorWall w in ctx.Partitions)
    {
        var r = Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - 0.1f, Mathf.Min(w.A.y, w.B.y) - 0.1f, Mathf.Max(w.A.x, w.B.x) + 0.1f, Mathf.Max(w.A.y, w.B.y) + 0.1f);
        if (r.Overlaps(m)) return true;
    }
    foreach (Platform pf in ctx.Spec.Platforms)
    {
        var r = Rect.MinMaxRect(Mathf.Min(pf.X0, pf.X1), Mathf.Min(pf.Z0, pf.Z1), Mathf.Max(pf.X0, pf.X1), Mathf.Max(pf.Z0, pf.Z1));
        if (r.Overlaps(m)) return true;
    }
    if (ctx.NoPanelZones.Exists(z => z.Overlaps(band))) return true;
    return false;
}

/// <summary>A two-sided exit sign hung from the ceiling in front of a random perimeter exit,
/// skipped where the ceiling is too low or the spot is already taken.</summary>
private static void HangingExit(TileBuildContext ctx, System.Func<OpeningRecord, bool> allow = null)
{
    var pick = new List<OpeningRecord>();
    foreach (OpeningRecord o in ctx.Openings)
        if (o.Perimeter && o.Kind == OpeningKind.Door && (allow == null || allow(o))) pick.Add(o);
    if (pick.Count == 0) return;

    OpeningRecord d = pick[ctx.RangeInt(0, pick.Count)];
    Vector3 n = d.Normal;
    Vector3 side = Vector3.Cross(Vector3.up, n);
    Vector3 rt = side.normalized;
    Vector3 o2 = d.Center + n * 1.4f;

    float H = ctx.H;
    // The sign hangs above the opening's top plus DivingRimH, and never below 3.05.
    float hangY = Mathf.Max(d.Top + DivingRimH, 3.05f) + CurbH;
    // The sign is skipped when its top would come within WallBand of the ceiling.
    if (hangY + CurbH > H - WallBand) return;

    Rect spot = OccupancyGrid.RectFromCenter(o2.x, o2.z, 1.2f, 1.2f);
    if (ctx.NoPanelZones.Exists(z => z.Overlaps(spot))) return;
    // Height is set only after the spot test, which uses x and z alone.
    o2.y = hangY;

    float yaw = WallPlan.Yaw(rt);
    ctx.Mesh("feat_exitsign_body").SolidBox(o2, new Vector3(0.78f, TbSlab, 0.09f), yaw, 1f, true, true);
    MeshBuilder metal = ctx.Mesh(MetalKey);
    foreach (float sx in new[] { -1f, +1f })
    {
        Vector3 cap = o2 + rt * (sx * 0.31f) + Vector3.up * CurbH;
        metal.Tube(cap, new Vector3(cap.x, H, cap.z), 0.008f, 6, true);
        metal.Disc(cap.x, cap.z, H - 0.004f, 0.03f, 10, true);
    }

    foreach (float sn in new[] { +1f, -1f })
        ExitLetters(ctx.Mesh("feat_exitsign"), o2 + n * (sn * (0.04f + 0.007f)), sn > 0 ? -rt : rt, n * sn);

    ctx.NoPanelZones.Add(spot);
}

/// <summary>The letters E, X, I, T as flat quads on one face of the sign.</summary>
private static void ExitLetters(MeshBuilder mb, Vector3 o, Vector3 r, Vector3 n)
{
    void Poly(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3)
        => mb.Quad(P(x0, y0), P(x1, y1), P(x2, y2), P(x3, y3),
            n, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
    void Bar(float cx, float cy, float bw, float bh)
        => Poly(cx - bw / 2, cy - bh / 2, cx - bw / 2, cy + bh / 2, cx + bw / 2, cy + bh / 2, cx + bw / 2, cy - bh / 2);
    // Letter columns sit 0.15 m apart, at -0.225, -0.075, 0.075 and 0.225.
    float Lx(int i) => -0.225f + i * 0.15f;
    Vector3 P(float x, float y) => o + r * x + Vector3.up * y;

    Bar(Lx(0) - 0.05f + 0.012f, 0, 0.024f, CurbH);
    Bar(Lx(0) + 0.012f, +0.063f, 0.076f, 0.024f);
    Bar(Lx(0) + 0.012f - 0.008f, 0, 0.060f, 0.024f);
    Bar(Lx(0) + 0.012f, -0.063f, 0.076f, 0.024f);
    float x0 = Lx(1) - 0.05f, x1 = Lx(1) + 0.05f;
    Poly(x1 - 0.024f, -0.075f, x0, +0.075f, x0 + 0.024f, 0.075f, x1, -0.075f);
    Poly(x0, -0.075f, x1 - 0.024f, +0.075f, x1, 0.075f, x0 + 0.024f, -0.075f);
    Bar(Lx(2), 0, 0.024f, CurbH);
    Bar(Lx(3), +0.063f, 0.1f, 0.024f);
    Bar(Lx(3), -0.012f, 0.024f, 0.126f);
}

/// <summary>A check-in desk in a free corner of tiles tagged for it.</summary>
private static void OfficeStructure(TileBuildContext ctx, WallPlan plan)
{
    if (ctx.Spec.Tags.Contains(CheckInTag) && !CheckIn(ctx, plan))
        Plugin.Log.LogWarning($"[Office] {ctx.Root.name}: no free corner for the check-in desk.");
}

/// <summary>Distance along the given side from the point at offset <paramref name="at"/> to the
/// nearest slot on that side; float.MaxValue when the side has none.</summary>
private static float DistTo(this List<Slot> slots, Side side, float at)
{
    float best = float.MaxValue;
    foreach (Slot s in slots)
        if (s.Side == side) best = Mathf.Min(best, Mathf.Abs(s.Offset - at));
    return best;
}

/// <summary>Tries the four corners in random order and builds the check-in desk and its extras in
/// the first one clear of doors, vents, fire exits and interior walls.</summary>
private static bool CheckIn(TileBuildContext ctx, WallPlan plan)
{
    TileSpec spec = ctx.Spec;
    float W = ctx.HalfW - 0.1f, D = ctx.HalfD - 0.1f, H = ctx.H;
    var cornerPick = new List<(float, float)> { (1, 1), (-1, 1), (1, -1), (-1, -1) };
    Shuffle(ctx, cornerPick);
    foreach ((float sx, float sz) in cornerPick)
    {
        var sideA = sz > 0 ? Side.North : Side.South;
        var sideB = sx > 0 ? Side.East : Side.West;
        if (spec.Doors.DistTo(sideA, 0) < 2.1f || spec.Doors.DistTo(sideB, 0) < 2.1f) continue;
        if (spec.Vents.DistTo(sideA, 0) < 1.2f || spec.Vents.DistTo(sideB, 0) < 1.2f) continue;
        if (spec.FireExits.DistTo(sideA, 0) < 1.8f || spec.FireExits.DistTo(sideB, 0) < 1.8f) continue;

        // ua and ub point from the corner into the room, so T takes corner-local (a, b, height).
        // For the corner (4.9, 0, 3.9), T(0.3, 0.3, 0) is (4.6, 0, 3.6).
        Vector3 corner = new Vector3(sx * W, 0f, sz * D), ua = new Vector3(-sx, 0f, 0f), ub = new Vector3(0f, 0f, -sz);
        Vector3 T(float a, float b, float h) => corner + ua * a + ub * b + Vector3.up * h;
        Vector3 deck = T(0.3f, 0.3f, 0);
        Vector3 back = T(CheckInA, CheckInB, 0);
        // Min and Max are needed because the axis directions flip with the corner.
        var lot = Rect.MinMaxRect(Mathf.Min(deck.x, back.x), Mathf.Min(deck.z, back.z), Mathf.Max(deck.x, back.x), Mathf.Max(deck.z, back.z));
        if (!ctx.Grid.IsWalkable(lot)) continue;
        bool livingRoom = false;
        foreach (InteriorWall w in spec.InteriorWalls)
            if (lot.Contains(new Vector2((w.A.x + w.B.x) / 2f, (w.A.y + w.B.y) / 2f)) || lot.Contains(w.A) || lot.Contains(w.B)) livingRoom = true;
        if (livingRoom) continue;

        BuildCheckIn(ctx, plan, T, ua, ub, corner, sx, sz, W, D, H);
        CheckInExtras(ctx, plan, T, ua, ub, corner, H);
        // The grid is marked only after building, grown by Tread, so later placement steers around
        // the area.
        ctx.Grid.Mark(Rect.MinMaxRect(lot.xMin - Tread, lot.yMin - Tread, lot.xMax + Tread, lot.yMax + Tread), Cell.Blocked);
        ctx.NoPanelZones.Add(Rect.MinMaxRect(lot.xMin - GreatRoomFurred, lot.yMin - GreatRoomFurred, lot.xMax + GreatRoomFurred, lot.yMax + GreatRoomFurred));
        // Claim the perimeter wall stretches the check-in area backs onto.
        foreach (WallFace w in plan.Faces)
            if (w.Perimeter)
                for (float a = 0; a < w.Len; a += 0.5f)
                {
                    // Each perimeter face is sampled every 0.5 m in corner-local u and v. A slot
                    // is claimed when it falls within the area plus a margin of 0.2 m behind and
                    // 0.5 m beyond.
                    Vector3 m = w.Point(a + WallBand, 0, 0); float u = Vector3.Dot(m - corner, ua), v = Vector3.Dot(m - corner, ub);
                    if (u > -0.2f && v > -0.2f && u < CheckInA + 0.5f && v < CheckInB + 0.5f) plan.ClaimWall(w, a, a + 0.5f, 0f, H);
                }

        Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: check-in desk in the {(sz > 0 ? "north" : "south")}-{(sx > 0 ? "east" : "west")} corner.");
        return true;
    }
    return false;
}

/// <summary>Filing cabinet, slatted back-wall panel and a fire-extinguisher station for the
/// check-in corner.</summary>
private static void CheckInExtras(TileBuildContext ctx, WallPlan plan, System.Func<float, float, float, Vector3> P, Vector3 ua, Vector3 ub, Vector3 corner, float H)
{
    // Filing cabinet beside the desk.
    Vector3 desk = P(0.6f, 1.18f, 0f);
    FurnitureFactory.PlaceFixed(ctx, OfficePieces.FilingCabinet(ctx), new Vector2(desk.x, desk.z), Mathf.Atan2(ua.x, ua.z) * Mathf.Rad2Deg, 0f, true);

    // Slatted panel along the back wall: dark backing board, wooden slats and a cap rail.
    float panelH = H - 0.75f;
    float lo = CurbH, hi = 8.094799f;
    float yaw = WallPlan.Yaw(ub);
    MeshBuilder slats = ctx.Mesh("off_chairwood");
    MeshBuilder backing = ctx.Mesh(GapKey);
    backing.SolidBox(P(0.012f, (lo + hi) / 2f, panelH / 2f), new Vector3(hi - lo, panelH, 0.024f), yaw, 1f, false, false);
    // Slats are 0.13 m tall every 0.155 m and stop below the cap rail. With panelH 2.3 this gives
    // 13 slats.
    for (float y = 0.12f; y + 0.13f <= panelH - 0.06f; y += 0.155f)
        slats.SolidBox(P(0.04f, (lo + hi) / 2f, y + 0.065f), new Vector3(hi - lo, 0.13f, 0.032f), yaw, 1f, true, true);
    backing.SolidBox(P(0.04f, (lo + hi) / 2f, panelH - 0.03f), new Vector3(hi - lo, 0.06f, 0.04f), yaw, 1f, true, true);

    // Fire-extinguisher station on the first free stretch of the wall beyond the desk.
    WallFace w = null;
    foreach (WallFace f in plan.Faces)
        if (f.Perimeter && Vector3.Dot(f.N, ua) > 0.9f) w = f;
    for (float az = 9.159999f; w != null && az < 12.259999f; az += 0.5f)
    {
        float at = w.Lateral(P(0f, az, 0f));
        // A station needs 0.5 m clear of the face ends and a free stretch around its position.
        if (at < 0.5f || at > w.Len - 0.5f || !plan.WallFree(w, at - OutpostWall, at + OutpostWall, 0f, H, 0.5f, 0.12f)) continue;
        float yaw2 = WallPlan.Yaw(ub);
        MeshBuilder white = ctx.Mesh("off_desk_white");
        MeshBuilder red = ctx.Mesh("off_fire_red");
        MeshBuilder board = ctx.Mesh("off_board");
        MeshBuilder grey = ctx.Mesh("off_cabinet_grey");
        white.SolidBox(P(0.07f, az, 1.25f), new Vector3(BeamT, 0.82f, CurbT), yaw2, 1f, true, true);
        board.SolidBox(P(0.144f, az, 1.25f), new Vector3(0.34f, 0.74f, 0.008f), yaw2, 1f, false, false);
        red.Cylinder(P(0.16f, az, 0.97f), 0.075f, LockerD, 12, true);
        grey.SolidBox(P(0.05f, az, 3f), new Vector3(SyncColumn, SyncColumn, 0.1f), yaw2, 1f, true, true);
        grey.Tube(P(0.04f, az, 3.18f), P(0.04f, az, H), 0.022f, 8, true);
        plan.ClaimWall(w, Mathf.Max(0f, at - DivingRimH), Mathf.Min(w.Len, at + DivingRimH), 0f, H);
        // At most one station is built. None is built if no sampled position is free.
        return;
    }
}}}
