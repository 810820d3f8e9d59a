/*
 * Builds furniture pieces and road-sign groups into a tile: their meshes, box colliders and marker
 * child objects. Every placer here records its success in two shared places that later placements
 * read: cells marked Blocked in ctx.Grid, and rectangles added to ctx.Footprints. Commit also
 * updates the State counters Placed, Scrap and Used, and can call PlaceAt again to add a paired
 * chair. Each collider loop sets ctx.SoundClear to true and restores the earlier value afterwards.
 * The small rectangle helpers at the end test a candidate against the floor edge, overlap, solid
 * blocks, interior walls and wall openings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Places furniture groups and road signs: a random search for a spot that stays on the
/// floor and clear of doorways and earlier footprints, then records the footprint so later
/// placements avoid it too.
/// </summary>
internal static partial class FurnitureFactory
{
    /// <summary>
    /// Tries up to Attempts centres for one group of signs from RoadSigns.Pick. Doorway mode starts
    /// each try just inside a randomly chosen door. The other mode asks the grid for a free square.
    /// The first centre that passes all checks is built, and then the method returns.
    /// </summary>
    static void PlaceRoadSign(State st, bool doorway)
    {
        var ctx = st.Ctx;
        var signs = RoadSigns.Pick(ctx, 3);
        // `&&` binds tighter than `||`. Doorway mode on a tile with no doors returns here, before
        // RangeInt(0, 0) could be used to index an empty Doors list.
        if (signs.Count == 0 || doorway && ctx.Spec.Doors.Count == 0) return;
        float scale = 1.35f;
        float maxHx = 0;
        // This is the widest reach of any board from the pole, after scaling. For example,
        // BoardCenter.x 0.2 and BoardSize.x 0.6 give (0.2 + 0.3) * 1.35 = 0.675.
        foreach (var sg in signs) maxHx = Mathf.Max(maxHx, (Mathf.Abs(sg.BoardCenter.x) + sg.BoardSize.x / 2) * scale);
        // The footprint is a square of side 2 * hd centred on the pole. A board turned to any yaw
        // therefore stays inside it, with CrtCandidateMax added as extra margin.
        var hd = maxHx + CrtCandidateMax;

        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            Vector2 c;
            if (doorway)
            {
                var slot = ctx.Spec.Doors[ctx.RangeInt(0, ctx.Spec.Doors.Count)];
                // depth moves the spot 1.1 to 2.0 inward from the wall. lateral jitters it by up
                // to 0.7 along the wall around the door's offset.
                float hx = ctx.Spec.W / 2, hz = ctx.Spec.D / 2, depth = ctx.Range(1.1f, 2.0f);
                float lateral = slot.Offset + ctx.Range(-0.7f, 0.7f);
                // North is the +z edge, South −z and East +x. The default arm covers West.
                c = slot.Side switch
                {
                    Side.North => new Vector2(lateral, hz - depth),
                    Side.South => new Vector2(lateral, -hz + depth),
                    Side.East => new Vector2(hx - depth, lateral),
                    _ => new Vector2(-hx + depth, lateral),
                };
                // A 0.5 square probe at the centre must be on the floor, walkable and clear of
                // blocks and walls. The full footprint is tested after this.
                var hole0 = OccupancyGrid.RectFromCenter(c.x, c.y, 0.5f, 0.5f);
                if (!InsideSurface(ctx, hole0) || !ctx.Grid.IsWalkable(hole0)) continue;
                if (!SolidFree(ctx, hole0)) continue;
            }
            else
            {
                if (!ctx.Grid.TryFind(ctx.Rng, 2 * hd, 2 * hd, out c)) continue;
            }
            var r = OccupancyGrid.RectFromCenter(c.x, c.y, 2 * hd, 2 * hd);
            // Skip spots that leave the floor or touch a footprint placed earlier.
            if (!InsideSurface(ctx, r) || ctx.Footprints.Exists(f => Overlaps(r, f))) continue;
            // Doorway signs are meant to stand in front of a door, so they skip the doorway and
            // opening clearance. Other signs must keep doorways clear and stay off any opening
            // that reaches into the height band 0 to min(H, 3.3).
            if (doorway || TileFactory.DoorwaysClear(ctx.Spec, r) &&
                OpeningsFree(ctx, r, 0, Mathf.Min(ctx.H, 3.3f)))
            {
                // Each sign faces the nearest doorway of the tile.
                float dw0 = ctx.Spec.W / 2, dd0 = ctx.Spec.D / 2;
                // The targets are points on the tile edge for regular doors, lower doors and fire
                // exits, plus door openings on interior walls.
                var routes = new List<Vector2>();
                foreach (var dlist in new[] { ctx.Spec.Doors, ctx.Spec.LowerDoors, ctx.Spec.FireExits })
                foreach (var dr in dlist)
                    routes.Add(dr.Side == Side.North ? new Vector2(dr.Offset, dd0) : dr.Side == Side.South ? new Vector2(dr.Offset, -dd0) :
                               dr.Side == Side.East ? new Vector2(dw0, dr.Offset) : new Vector2(-dw0, dr.Offset));
                foreach (var iw in ctx.Spec.InteriorWalls)
                foreach (var op in iw.Openings)
                    if (op.Kind == OpeningKind.Door) routes.Add(iw.A + (iw.B - iw.A).normalized * op.Center);
                float RouteYaw()
                {
                    if (routes.Count == 0) return ctx.Range(0, 360);
                    // The nearest target is found by squared distance. Atan2(x, z) gives 0° toward
                    // +z and 90° toward +x, so a target straight east gives a yaw of 90.
                    var to = routes.OrderBy(p => (p - c).sqrMagnitude).First() - c;
                    return Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg;
                }
                var group = ctx.Child(doorway ? RoadSignDoorName : RoadSignName, Vector3.zero, null, null);
                foreach (var sign in signs)
                {
                    float toward = RouteYaw();
                    // 45% of signs lean 3–9°. parked sinks the base below the floor: 0.06–0.1 for
                    // leaning signs and 0.04–0.07 for upright ones.
                    bool tilted = ctx.Chance(0.45f);
                    float forwardUp = tilted ? ctx.Range(3f, 9f) : 0f;
                    float sway = ctx.Range(0f, 360f);
                    float parked = tilted ? ctx.Range(0.06f, 0.1f) : ctx.Range(0.04f, 0.07f);
                    // The middle factor leans the sign about an axis turned by sway, and the whole
                    // product still ends with a yaw of toward. The board therefore faces the
                    // doorway while the lean direction is random. With no lean, the result is just
                    // Euler(0, toward, 0).
                    var rot = Quaternion.Euler(0, sway, 0) * Quaternion.Euler(forwardUp, 0, 0)
                              * Quaternion.Euler(0, toward - sway, 0);
                    var m = Matrix4x4.TRS(new Vector3(c.x, -parked, c.y), rot, Vector3.one * scale);
                    // Each sign gets its own variant child under the shared group, with its own
                    // mesh and colliders.
                    var variant = ctx.Child(RoadSignVariantName, Vector3.zero, group, null);
                    var b = new MeshBuilder();
                    b.Append(sign.Mesh, m);
                    var pole = ctx.Child("Mesh_road_sign", Vector3.zero, variant, null);
                    pole.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(b.ToMesh($"{ctx.Root.name}_RoadSign_{sign.Name}"));
                    pole.AddComponent<MeshRenderer>();
                    bool prev = ctx.SoundClear;
                    ctx.SoundClear = true;
                    // One box for the pole, one for the board, both turned with the sign.
                    var mast = new[]
                    {
                        (new Vector3(0, sign.Height / 2, 0), new Vector3(0.09f, sign.Height, 0.09f)),
                        (sign.BoardCenter, sign.BoardSize),
                    };
                    foreach (var (lc, ls) in mast)
                    {
                        // The box centre goes through m, so it picks up the placement, lean and
                        // 1.35 scale, and its size is scaled to match. It is created unrotated and
                        // then given rot. Passing true to SetParent keeps its world pose under the
                        // variant.
                        var part = (Component)ctx.Collider(m.MultiplyPoint3x4(lc), ls * scale, 0f);
                        part.transform.localRotation = rot;
                        part.transform.SetParent(variant.transform, true);
                    }
                    ctx.SoundClear = prev;
                }
                // Unlike Commit, the sign footprint is marked exactly, with no ClaimMargin
                // expansion.
                ctx.Grid.Mark(r, Cell.Blocked);
                ctx.Footprints.Add(r);
                Plugin.Log.LogInfo($"[Signs] {(doorway ? "doorway " : "")}spot in {ctx.Root.name}.");
                return;
            }
        }
        Plugin.Log.LogInfo($"[Signs] no room for a {(doorway ? "doorway " : "")}sign in {ctx.Root.name}.");
    }

    /// <summary>Builds one piece at its chosen spot and records its footprint, if any.</summary>
    static void Commit(State st, FurniturePiece p, Vector2 c, float yaw, float baseY, Rect? footprint = null)
    {
        var ctx = st.Ctx;
        // Commit itself checks nothing about fit, so the caller must already have accepted c, yaw
        // and baseY.
        var m = p.Placement(c, yaw, baseY);
        bool crt = p.Markers.Exists(mk => mk.Name == "tv_screen_always");
        bool ironing = !crt && PoolroomsSparse(ctx) && !p.Name.Contains("chair");
        // Only chairs named "l0_chair" in biome L0 or L0D count. Their group object sits at the
        // chair's own floor point, and the meshes are later shifted by −chairGroup so they keep
        // their world position under it.
        bool l0Chair = !crt && p.Name == "l0_chair" && ctx.Biome.Id is "L0" or "L0D";
        var chairGroup = l0Chair ? new Vector3(c.x, baseY, c.y) : Vector3.zero;
        bool l0dLamp = !crt && p.Markers.Exists(mk => mk.Name == "l0d_lamp_light");
        // The first matching case sets the parent: CRT group, L0D lamp, chair group, current
        // st.Group, then Poolrooms furniture. Null means the parts merge into the shared per-key
        // ctx.Mesh builders.
        var parent = crt ? ctx.Child(CrtGroupName, Vector3.zero)
                   : l0dLamp ? ctx.Child("L0DLamp", Vector3.zero)
                   : l0Chair ? ctx.Child(st.Group ?? FilmChairName, chairGroup)
                   : st.Group != null ? ctx.Child(st.Group, Vector3.zero)
                   : ironing ? ctx.Child(PrFurnitureName, Vector3.zero)
                   : null;
        if (crt && parent != null)
            ctx.Child(CrtOddsPrefix + (CrtChance(ctx) / CrtCandidateChance(ctx)).ToString("R", CultureInfo.InvariantCulture), Vector3.zero, parent, 0);
        // Pieces with spots, while scrap is at most a third of placed pieces, are kept from
        // distortion. For example, Placed 6 and Scrap 2 gives 6 <= 6, which is true. Scrap 3 gives
        // 9 > 6, which is false.
        bool bookshelf = p.Spots.Count > 0 && st.Scrap * 3 <= st.Placed;
        // Only ungrouped pieces are offered to TryDistort. If it returns true, this method adds no
        // parts and no colliders for the piece.
        bool distorted = parent == null && !bookshelf && TryDistort(st, p, c, yaw, baseY);
        foreach (var part in distorted ? new Dictionary<string, MeshBuilder>() : p.Parts)
        {
            if (parent == null) ctx.Mesh(part.Key).Append(part.Value, m);
            else
            {
                var local = new MeshBuilder();
                local.Append(part.Value, Matrix4x4.Translate(-chairGroup) * m);
                var go = ctx.Child("Mesh_" + part.Key, Vector3.zero, parent);
                go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(local.ToMesh($"{ctx.Root.name}_Crt_{part.Key}"));
                go.AddComponent<MeshRenderer>();
            }
        }
        bool prev = ctx.SoundClear;
        ctx.SoundClear = true;
        if (!distorted) foreach (var col in p.OpenedForSpots(0.45f))
        {
            var box = ctx.Collider(m.MultiplyPoint3x4(col.Center), col.Size, yaw + col.Yaw);
            if (parent != null) box.transform.SetParent(parent.transform, true);
        }
        ctx.SoundClear = prev;
        // Scrap points follow the same one-third rule as above, plus an 80% chance. Grouped pieces
        // never get one, which includes the paired chairs placed below. The point is lifted by
        // ClaimMargin above the spot.
        if (!ironing && !distorted && st.Group == null && p.Spots.Count > 0 && st.Scrap * 3 <= st.Placed && ctx.Chance(0.8f))
        {
            var spot = p.Spots[0];
            ctx.AddScrapPoint(m.MultiplyPoint3x4(spot.Pos) + Vector3.up * ClaimMargin, spot.Kind, true, 1.5f);
            st.Scrap++;
        }
        // Placed counts every committed piece, whether or not it received scrap.
        st.Placed++;
        // Film chairs come in pairs: a partner is tried on either side of the first.
        if (l0Chair && st.Group == null)
        {
            // The yaw is snapped to the nearest 90°: for example, 100 / 90 rounds to 1, giving 90.
            // dir is +x turned to that angle, and partners are tried 0.8 either way along it.
            float along = Mathf.Round(yaw / 90) * 90;
            var dir = Quaternion.Euler(0, along, 0) * Vector3.right;
            // While st.Group is set, the nested PlaceAt → Commit puts the partner in the pair
            // group, gives it no scrap and does not try another pair. The loop stops at the first
            // side that succeeds.
            st.Group = FilmChairPairName;
            foreach (float a in new[] { 0.8f, -0.8f })
                if ((PairChair(ctx) is { } twin)
                    ? PlaceAt(st, twin, c + new Vector2(dir.x, dir.z) * a, along, true)
                    : PlaceAt(st, Level0Pieces.Chair(ctx), c + new Vector2(dir.x, dir.z) * a, along, false)) break;
            st.Group = null;
        }
        foreach (var mk in p.Markers) CloneMarker(ctx, mk, m, yaw);
        foreach (var mk in p.Markers)
        {
            if (mk.Name == "l0d_lamp_light" && parent != null)
                ctx.Child("LightAnchor_S_l0dlamp_warmlamp_omni", m.MultiplyPoint3x4(mk.Pos), parent);
            else if (mk.Name == "L0DClockChime") ctx.Child("L0DClockChime", m.MultiplyPoint3x4(mk.Pos), parent);
            else if (mk.Name == "VanillaTv") ctx.Child("VanillaTv", m.MultiplyPoint3x4(mk.Pos), parent).transform.localRotation = Quaternion.Euler(0, yaw + mk.Yaw, 0);
            else if (mk.Name is "tv_screen" or "tv_screen_always")
            {
                // A CRT screen gets the tv_screen.mesh shape, moved by TvGlassPlacement and given
                // planar front UVs. If that mesh is null, Build receives null.
                MeshBuilder warp = crt ? ModelLibrary.Mesh("tv_screen.mesh") : null;
                if (warp != null)
                {
                    var wb = new MeshBuilder();
                    wb.Append(warp, HomePieces.TvGlassPlacement());
                    wb.PlanarUvFront();
                    warp = wb;
                }
                TvScreen.Build(ctx, m.MultiplyPoint3x4(mk.Pos), yaw + mk.Yaw, mk.Size, mk.Name == "tv_screen_always", warp);
                if (crt)
                {
                    var wr = ctx.Root.transform;
                    var anchorParent = ctx.GroupRedirect != null ? ctx.GroupRedirect.transform : wr;
                    // This takes TvScreen.Build's object to be the last child of the root, or of
                    // GroupRedirect when set, and moves it under the CRT group.
                    anchorParent.GetChild(anchorParent.childCount - 1).SetParent(parent!.transform, true);
                }
            }
        }
        if (footprint is { } fp)
        {
            // The grid is blocked a little beyond the footprint itself.
            ctx.Grid.Mark(Expand(fp, ClaimMargin), Cell.Blocked);
            ctx.Footprints.Add(fp);
            st.Used += fp.width * fp.height;
        }
    }

    /// <summary>Emits a child object for a "VanillaClone|" marker.</summary>
    static void CloneMarker(TileBuildContext ctx, FurniturePiece.Marker mk, Matrix4x4 m, float yaw)
    {
        // Only markers whose name starts with "VanillaClone|" produce a child. The marker's Size
        // is used as the x and z scale, with y fixed at 1.
        if (!mk.Name.StartsWith("VanillaClone|")) return;
        var go = ctx.Child(mk.Name, m.MultiplyPoint3x4(mk.Pos));
        go.transform.localRotation = Quaternion.Euler(0, yaw + mk.Yaw, 0);
        go.transform.localScale = new Vector3(mk.Size.x, 1, mk.Size.y);
    }

    static bool PoolroomsSparse(TileBuildContext ctx) => ctx.Biome != null && ctx.Biome.Id == "PR";

    /// <summary>Places a piece at a fixed spot and blocks its footprint; returns its placement.</summary>
    internal static Matrix4x4 PlaceFixed(TileBuildContext ctx, FurniturePiece p, Vector2 centre, float yaw = 0f, float baseY = 0f, bool rescale = true)
    {
        // When rescale is true, the piece is scaled by 1.35 before its placement matrix is
        // computed.
        if (rescale) p.Scale(1.35f);
        var m = p.Placement(centre, yaw, baseY);
        // With FixedParent set, GroupMeshes builds the parts under it. If it returns null, or
        // FixedParent is unset, the parts go to the shared builders.
        var group = FixedParent != null ? GroupMeshes(ctx, p.Name, p, m, false, FixedParent) : null;
        if (group == null)
            foreach (var part in p.Parts) ctx.Mesh(part.Key).Append(part.Value, m);
        bool prev = ctx.SoundClear;
        ctx.SoundClear = true;
        foreach (var col in p.Cols)
        {
            var box = ctx.Collider(m.MultiplyPoint3x4(col.Center), col.Size, yaw + col.Yaw);
            if (group != null) box.transform.SetParent(group.transform, true);
        }
        ctx.SoundClear = prev;
        foreach (var mk in p.Markers) CloneMarker(ctx, mk, m, yaw);
        foreach (var mk in p.Markers)
            if (mk.Name is "tv_screen" or "tv_screen_always")
                TvScreen.Build(ctx, m.MultiplyPoint3x4(mk.Pos), yaw + mk.Yaw, mk.Size, mk.Name == "tv_screen_always", null);
        // The footprint swaps its axes at odd multiples of 90°. For example, 90 → 1 and −90 → −1
        // both count as turned. 45 rounds to 0, so it does not. The footprint is marked without
        // margin.
        bool turned = Mathf.RoundToInt(yaw / 90) % 2 != 0;
        float hx = turned ? p.HalfZ : p.HalfX, hz = turned ? p.HalfX : p.HalfZ;
        var r = new Rect(centre.x - hx, centre.y - hz, 2 * hx, 2 * hz);
        ctx.Grid.Mark(r, Cell.Blocked);
        ctx.Footprints.Add(r);
        return m;
    }

    /// <summary>Places a piece sunk into the floor and tilted; geometry below the floor is clipped.</summary>
    internal static void PlaceSunk(TileBuildContext ctx, FurniturePiece p, Vector2 centre, float yaw, float sink, Vector2 tilt)
    {
        p.Scale(1.35f);
        // For example, Height 2 and sink 0.3 lower the piece by 0.6. The tilt is applied before
        // the yaw.
        float depth = p.Height * Mathf.Clamp01(sink);
        var m = Matrix4x4.TRS(new Vector3(centre.x, -depth, centre.y), Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(tilt.x, 0, tilt.y), Vector3.one)
                * Matrix4x4.Translate(-p.Pivot);
        foreach (var part in p.Parts) ctx.Mesh(part.Key).AppendClipped(part.Value, m, -0.08f, -0.25f);
        bool prev = ctx.SoundClear;
        ctx.SoundClear = true;
        // Colliders are cut off at the floor and keep only the yaw, not the tilt. For example,
        // centre y 0.2 and height 0.6 give lo 0 and hi 0.5, so the box sits at 0.25 and is 0.5
        // tall. Boxes shorter than 0.1 are dropped.
        foreach (var col in p.Cols)
        {
            var ctr = m.MultiplyPoint3x4(col.Center);
            float lo = Mathf.Max(0, ctr.y - col.Size.y / 2), hi = ctr.y + col.Size.y / 2;
            if (hi - lo < 0.1f) continue;
            ctx.Collider(new Vector3(ctr.x, (lo + hi) / 2, ctr.z), new Vector3(col.Size.x, hi - lo, col.Size.z), yaw + col.Yaw);
        }
        ctx.SoundClear = prev;
        // A square of the larger half-extent covers the piece at any yaw.
        float half = Mathf.Max(p.HalfX, p.HalfZ);
        var r = OccupancyGrid.RectFromCenter(centre.x, centre.y, 2 * half, 2 * half);
        ctx.Grid.Mark(r, Cell.Blocked);
        ctx.Footprints.Add(r);
    }

    /// <summary>Whether a piece fits between floor and ceiling with a sane collider count; warns once per piece.</summary>
    static bool Sane(TileBuildContext ctx, FurniturePiece p, float bottom)
    {
        float top = bottom + p.Height;
        // saneWarned below keeps one warning per piece name, however often the piece fails.
        int maxCols = p.Name is "conference_set" or "conference_table" ? 32 : 12;
        float ceiling = p.Name is "l0d_water_heater" or "l0d_furnace" ? ctx.H + 0.35f : ctx.H - ClaimMargin;
        bool ok = bottom >= -0.001f && top <= ceiling && p.Cols.Count <= maxCols;
        if (!ok && saneWarned.Add(p.Name))
            Plugin.Log.LogWarning($"Furniture '{p.Name}' skipped: bottom {bottom:F3}, top {top:F3} (ceiling {ctx.H:F2}), {p.Cols.Count} colliders.");
        return ok;
    }

    /// <summary>
    /// Side numbers match WallCentre: 0 is the +z wall, 1 is −z, 2 is +x, and any other value is
    /// −x.
    /// </summary>
    static float WallYaw(int side) => side switch
    {
        0 => 180f,
        1 => 0f,
        2 => 270f,
        _ => 90f,
    };

    /// <summary>Random offset within ±limit, snapped to the grid step.</summary>
    static float Lateral(TileBuildContext ctx, float limit)
    {
        if (limit <= 0f) return 0f;
        float v = ctx.Range(-limit, limit);
        const float step = 0.25f;
        // Snapping can overshoot, so the result is clamped. For example, with limit 0.4 and v
        // 0.39, round(1.56) × 0.25 = 0.5, which is clamped to 0.4, a value off the 0.25 grid.
        return Mathf.Clamp(Mathf.Round(v / step) * step, -limit, limit);
    }

    static bool WallCentre(TileBuildContext ctx, int side, float hx, float hz, float gap, out Vector2 c)
    {
        // The usable half-extents are 0.1 inside the tile edges. gap is the distance from that
        // inset wall line to the piece.
        float ax = ctx.HalfW - 0.1f, az = ctx.HalfD - 0.1f;
        c = Vector2.zero;
        switch (side)
        {
            case 0:
                // The piece does not fit along this wall if its half-width exceeds the usable
                // half-extent.
                if (ax - hx < 0f) return false;
                c = new Vector2(Lateral(ctx, ax - hx), az - gap - hz);
                return true;
            case 1:
                if (ax - hx < 0f) return false;
                c = new Vector2(Lateral(ctx, ax - hx), -az + gap + hz);
                return true;
            case 2:
                if (az - hz < 0f) return false;
                c = new Vector2(ax - gap - hx, Lateral(ctx, az - hz));
                return true;
            default:
                if (az - hz < 0f) return false;
                c = new Vector2(-ax + gap + hx, Lateral(ctx, az - hz));
                return true;
        }
    }

    static bool FreeCentre(TileBuildContext ctx, float hx, float hz, out Vector2 c)
    {
        float ax = ctx.HalfW - 0.1f, az = ctx.HalfD - 0.1f;
        c = Vector2.zero;
        // The piece fails only if it is wider or deeper than the inset floor. Otherwise its centre
        // is drawn independently on each axis.
        if (ax - hx < 0f || az - hz < 0f) return false;
        c = new Vector2(Lateral(ctx, ax - hx), Lateral(ctx, az - hz));
        return true;
    }

    static Rect Expand(Rect r, float m) => new Rect(r.xMin - m, r.yMin - m, r.width + 2 * m, r.height + 2 * m);

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge do not overlap.
    /// </summary>
    static bool Overlaps(Rect a, Rect b) => a.xMin < b.xMax && a.xMax > b.xMin && a.yMin < b.yMax && a.yMax > b.yMin;

    static bool InsideSurface(TileBuildContext ctx, Rect r)
    {
        // The 0.001 lets rectangles lying exactly on the inset line pass despite float rounding.
        float ax = ctx.HalfW - 0.1f + 0.001f, az = ctx.HalfD - 0.1f + 0.001f;
        return r.xMin >= -ax && r.xMax <= ax && r.yMin >= -az && r.yMax <= az;
    }

    /// <summary>No reserved cell, and no blocked cell except on the grid's rim.</summary>
    static bool GridFree(OccupancyGrid g, Rect r)
    {
        const float cell = 0.25f;
        // The cell size is fixed at 0.25 here. CeilToInt − 1 stops a rectangle that ends on a cell
        // boundary from taking the next cell. For example, with HalfW 3, x from −3 to −2.5 covers
        // cells 0 to 1.
        int x0 = Mathf.Clamp(Mathf.FloorToInt((r.xMin + g.HalfW) / cell), 0, g.Nx - 1);
        int x1 = Mathf.Clamp(Mathf.CeilToInt((r.xMax + g.HalfW) / cell) - 1, 0, g.Nx - 1);
        int z0 = Mathf.Clamp(Mathf.FloorToInt((r.yMin + g.HalfD) / cell), 0, g.Nz - 1);
        int z1 = Mathf.Clamp(Mathf.CeilToInt((r.yMax + g.HalfD) / cell) - 1, 0, g.Nz - 1);
        for (int x = x0; x <= x1; x++)
        for (int z = z0; z <= z1; z++)
        {
            var cl = g[x, z];
            if (cl == Cell.Reserved) return false;
            // Blocked cells on the outermost ring are tolerated. Reserved cells never are.
            bool rim = x == 0 || z == 0 || x == g.Nx - 1 || z == g.Nz - 1;
            if (cl == Cell.Blocked && !rim) return false;
        }
        return true;
    }

    /// <summary>Clear of solid blocks and interior walls, with a small margin.</summary>
    static bool SolidFree(TileBuildContext ctx, Rect r)
    {
        foreach (var b in ctx.Spec.Blocks)
        {
            // A block's x and y are its centre and z and w its extents, padded by 0.1 on every
            // side.
            var br = new Rect(b.x - b.z / 2 - 0.1f, b.y - b.w / 2 - 0.1f, b.z + 0.2f, b.w + 0.2f);
            if (Overlaps(r, br)) return false;
        }
        foreach (var iw in ctx.Spec.InteriorWalls)
        {
            // The whole axis-aligned bound of the wall is padded by half its thickness plus 0.1.
            float t = iw.Thickness / 2 + 0.1f;
            float x0 = Mathf.Min(iw.A.x, iw.B.x) - t, x1 = Mathf.Max(iw.A.x, iw.B.x) + t;
            float z0 = Mathf.Min(iw.A.y, iw.B.y) - t, z1 = Mathf.Max(iw.A.y, iw.B.y) + t;
            if (Overlaps(r, new Rect(x0, z0, x1 - x0, z1 - z0))) return false;
        }
        return true;
    }

    /// <summary>Clear of every wall opening that overlaps the height band y0..y1.</summary>
    static bool OpeningsFree(TileBuildContext ctx, Rect r, float y0, float y1)
    {
        foreach (var o in ctx.Openings)
        {
            // Openings whose vertical span misses y0..y1 are ignored.
            if (!(y1 > o.Bottom && y0 < o.Top)) continue;
            float along = o.Width * 0.5f + 0.2f;
            float across = 0.35f;
            // The larger normal component gives the wall's direction. The box reaches 0.35 across
            // the wall on each side and half the opening's width plus 0.2 along it.
            var or = Mathf.Abs(o.Normal.x) > Mathf.Abs(o.Normal.z)
                ? new Rect(o.Center.x - across, o.Center.z - along, 2 * across, 2 * along)
                : new Rect(o.Center.x - along, o.Center.z - across, 2 * along, 2 * across);
            if (Overlaps(r, or)) return false;
        }
        return true;
    }
}
