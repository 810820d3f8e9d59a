/*
 * Adds the detail features of home rooms, counted against a per-room detail target held on the
 * build context. HomeStructure runs first: tagged structural pieces, then up to two sheltered
 * details, then a beamed or tray ceiling or, failing that, ceiling fans. HomeWallDetails and
 * HomeBalconyDetails then add wall details until ctx.HomeDetails reaches ctx.HomeDetailTarget,
 * with plan.Spread raised while they run and reset to zero afterwards. FreeSpans, SampleFree and
 * PickSpan find a clear stretch of perimeter wall, and BuildFurred builds a furred section there
 * from WallBox pieces whose texture u comes from WallU. Moulding, HomeSconce and CabinetFront add
 * smaller pieces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Builds the decorative features of generated tiles: home wall details, ceilings, fans, wainscoting, furred walls and trim.
/// </summary>
internal static partial class FeatureFactory {
    /// <summary>Lays out a home room's structural features, then sheltered details in a shuffled order, a beamed or tray ceiling and, in big open rooms, ceiling fans.</summary>
    private static void HomeStructure(TileBuildContext ctx, WallPlan plan) {
        TileSpec t = ctx.Spec;
        bool Has(string tag) => t.Tags.Contains(tag);
        // The target is always recomputed here, while HomeWallDetails computes one only when it is
        // still zero, so a target and count set here carry over to the wall details.
        ctx.HomeDetailTarget = HomeDetailTarget(ctx);

        if (Has("greatroom")) {
            GreatRoomWalls(ctx, plan);
            // A great room or media room counts as three details against the target, and every
            // other structural piece counts as one.
            ctx.HomeDetails += 3;
        }

        if (Has("mediaroom")) {
            MediaRoomWalls(ctx, plan);
            ctx.HomeDetails += 3;
        }

        if (Has("bumpcloset")) {
            BumpCloset(ctx, plan);
            ctx.HomeDetails += 1;
        }

        if (Has("livingnook")) {
            LivingNook(ctx);
            ctx.HomeDetails += 1;
        }

        if (Has("wainscot")) {
            Wainscot(ctx, plan);
            ctx.HomeDetails += 1;
        }

        // A room with no small tag is still small when its footprint is under 40 m²; a 6 × 6 room,
        // at 36 m², is small.
        bool small = Has("small") || t.W * t.D < 40f;
        bool room = Has("lounge") || Has("large");
        List<(string Tag, Func<bool> Make, bool Applies)> sheltered = new() {
            ("builtin", () => BuiltIn(ctx, plan), room || Has("builtin")),
            ("bays", () => Bays(ctx, plan, null, 0f, 0f, ctx.Chance(OutpostWall)), !small && !Has("hall")),
            ("niches", () => Niches(ctx, plan), true),
            ("recessframes", () => RecessFrames(ctx, plan), !small)
        };
        // At most two sheltered details, and never more than the target minus one. A target of 3
        // allows 2, and a target of 1 allows 0, so the loop stops before its first pass.
        int limit = 0, maxSheltered = Mathf.Min(2, ctx.HomeDetailTarget - 1);
        foreach ((string tag, Func<bool> make, bool on) in Ordered(ctx, sheltered)) {
            // Stopping one below the target leaves room for the ceiling step after this loop.
            if (limit >= maxSheltered || ctx.HomeDetails >= ctx.HomeDetailTarget - 1) {
                break;
            }

            // A hall's recess frames roll 0.12, a detail named by a tag rolls L0SoffitDrop, and
            // any other detail rolls TbSlab. The roll is only drawn for a detail that applies, and
            // a maker that returns false does not count.
            if (!on || !ctx.Chance(tag == "recessframes" && Has("hall") ? 0.12f : Has(tag) ? L0SoffitDrop : TbSlab) || !make()) {
                continue;
            }

            limit++;
            ctx.HomeDetails += 1;
        }

        // Beam, tray and fan ceilings need a room that is not small, not a stair, hall or authored
        // room, and has no interior wall of zero or negative height.
        bool ceilingGrid = !t.InteriorWalls.Exists(w => w.Height <= 0f) && !small && !Has("stairs") && !Has("hall") && !Has("authored");
        if (ceilingGrid && !ctx.HomeCeiling && ctx.HomeDetails < ctx.HomeDetailTarget) {
            // The beam tag forces beams first, the tray tag alone forces a tray first, and
            // otherwise a coin flip picks.
            bool beamFirst = Has("beam") || (!Has("tray") && ctx.Chance(0.5f));
            float beamT = Has("beam") ? L0SoffitDrop : room ? TbSlab : CurbH;
            float trayT = Has("tray") ? L0SoffitDrop : room ? WallBand : 0.1f;
            for (int i = 0; i < 2 && !ctx.HomeCeiling; i++) {
                // This reads as (i == 0) == beamFirst: the first pass tries the preferred kind and
                // the second tries the other, so a failed roll or a failed build still gets one
                // try of the other kind.
                bool useBeam = i == 0 == beamFirst;
                if (!ctx.Chance(useBeam ? beamT : trayT)) {
                    continue;
                }

                if (useBeam ? Beams(ctx) : Tray(ctx, Has("tray") ? GreatRoomFurred : OutpostWall)) {
                    ctx.HomeCeiling = true;
                    ctx.HomeDetails += 1;
                }
            }
        }

        // Fans need a footprint of at least 45 m² with both sides at least 6 m, and a height from
        // 2.85 to 6 m. A 7 × 7 room qualifies, but a 5 × 10 room fails on its short side.
        if (ceilingGrid && !ctx.HomeCeiling && t.W * t.D >= 45f && Mathf.Min(t.W, t.D) >= 6f && ctx.H is >= 2.85f and <= 6f) {
            if (ctx.Chance(room ? GreatRoomFurred : OutpostWall)) {
                HomeFans(ctx);
            }
        }
    }

    /// <summary>A wood wainscot along the perimeter faces, in runs between doors and fixtures: a cap rail with framed panels below it.</summary>
    internal static void Wainscot(TileBuildContext ctx, WallPlan plan) {
        MeshBuilder mb = ctx.Mesh(ctx.Biome.TrimKey);
        int placed = 0;
        foreach (WallFace f in plan.Faces) {
            if (!f.Perimeter) {
                continue;
            }

            float runStart = -1f;
            // The face is sampled every 0.1 m. The extra last sample, where s equals i, is always
            // counted as blocked, which closes a run still open at the face's end.
            for (int i = Mathf.FloorToInt(f.Len / 0.1f), s = 0; s <= i; s++) {
                float u = Mathf.Min((s + 0.5f) * 0.1f, f.Len - 0.05f);
                // Each sample checks a 0.1 m window of wall from the floor to just above the cap
                // rail.
                bool ok = s < i && plan.WallFree(f, u - 0.05f, u + 0.05f, 0f, 1.4049999f, 0.05f, 0f);
                if (ok && runStart < 0f) {
                    runStart = s * 0.1f;
                }

                if (ok || runStart < 0f) {
                    continue;
                }

                // Run ends within 0.2 m of a face end snap to that end. On a 3 m face that is free
                // throughout, the run opens at 0 and closes at s = 30, and since 3.0 ≥ 2.8 it ends
                // at the full 3 m.
                float u0 = runStart < 0.2f ? 0f : runStart, u1 = s * 0.1f >= f.Len - 0.2f ? f.Len : s * 0.1f;
                runStart = -1f;
                // Runs shorter than GreatRoomFurred get no wainscot.
                if (u1 - u0 < GreatRoomFurred) {
                    continue;
                }

                // The cap rail is a thin strip about 5.5 cm tall at a height of 1.3 m, standing
                // out 1.8 cm from the wall.
                WallPlan.Piece(mb, f, u0, u1, 1.3f, 1.3549999f, 0f, 0.018f);
                // Panel count is the run length over 1.25, rounded down, and at least one. A 3 m
                // run gets two panels of 1.5 m each.
                int cleats = Mathf.Max(1, Mathf.FloorToInt((u1 - u0) / 1.25f));
                float cw = (u1 - u0) / cleats;
                if (cw > 0.5f) {
                    for (int j = 0; j < cleats; j++) {
                        Moulding(ctx, f, u0 + j * cw + CurbT, u0 + (j + 1) * cw - CurbT, 0.32f, 1.1199999f, 0f, 0.7f);
                    }
                }

                // Claiming up to the cap height keeps later details out of the wainscot's stretch
                // of wall.
                plan.ClaimWall(f, u0, u1, 0f, 1.4049999f);
                placed++;
            }
        }

        Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: wainscoting, {placed} run(s).");
    }

    /// <summary>The downrod length of a home fan: down to the eave height in tall rooms, else a fixed drop over large footprints, else the given minimum.</summary>
    internal static float FanRod(TileBuildContext ctx, float min = 0f) {
        // Footprint in m². From 150 m² up, a room below the tall-room height gets the fixed
        // DivingRimH drop.
        float foot = ctx.Spec.W * ctx.Spec.D;
        if (ctx.H > 5f) {
            // In rooms taller than 5 m the rod hangs down toward the eave line but is held between
            // Tread and 1 m.
            return Mathf.Clamp(ctx.H - Eave, Tread, 1f);
        }

        return foot >= 150f ? DivingRimH : min;
    }

    /// <summary>One ceiling fan in the middle of the room, or two along the long axis when it is 16 m or longer; spots near blocks or interior walls are skipped.</summary>
    private static void HomeFans(TileBuildContext ctx) {
        TileSpec t = ctx.Spec;
        if (t.Name == "DiningRoom") {
            return;
        }

        bool onX = t.W >= t.D;
        float len = onX ? t.W : t.D;
        // Fans sit on the longer axis. At 16 m or more there are two, at a quarter length each
        // side of centre, so a 20 m room gets them at −5 and +5. A shorter room gets one at the
        // centre, because a new one-element array holds 0.
        float[] places = len >= 16f ? [-len / 4f, len / 4f] : new float[1];
        // One finish is drawn per room and shared by all of its fans.
        int finish = ctx.RangeInt(0, 3);
        int made = 0;
        foreach (float p in places) {
            Vector2 c2 = onX ? new Vector2(p, 0f) : new Vector2(0f, p);
            // A spot counts as free when no block rectangle, centred at (x, y) with size (z, w)
            // and widened by SwitchScale on each side, contains it.
            bool over = !t.Blocks.Exists(b => Mathf.Abs(b.x - c2.x) < b.z / 2f + SwitchScale && Mathf.Abs(b.y - c2.y) < b.w / 2f + SwitchScale);
            foreach (InteriorWall w in t.InteriorWalls) {
                Vector2 seg = w.B - w.A;
                // Finds the nearest point on the interior wall segment. The Max guard keeps a
                // zero-length wall from dividing by zero.
                float u = Mathf.Clamp01(Vector2.Dot(c2 - w.A, seg) / Mathf.Max(1e-4f, seg.sqrMagnitude));
                // A spot within 1.4 m of any interior wall is dropped.
                if ((w.A + seg * u - c2).sqrMagnitude < 1.4f * 1.4f) {
                    over = false;
                    break;
                }
            }

            if (!over) {
                continue;
            }

            Geo.HomeFan(ctx, c2.x, c2.y, ctx.H, finish, FanRod(ctx));
            // A 2.2 m square around each fan is added to ctx.NoPanelZones.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(c2.x - 1.1f, c2.y - 1.1f, c2.x + 1.1f, c2.y + 1.1f));
            made++;
        }

        if (made > 0) {
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: {made} house fan(s), finish {finish}.");
        }
    }

    /// <summary>A home room's wall details — bifold closet, frame row, shutter window, heater, long vent — in shuffled order until the room's detail target is met; a detail the room's tags name is always tried, others on a roll.</summary>
    private static void HomeWallDetails(TileBuildContext ctx, WallPlan plan, TileSize size) {
        TileSpec t = ctx.Spec;
        bool Has(string tag) => t.Tags.Contains(tag);
        bool narrow = Has("hall");
        bool small = size == TileSize.Small;
        if (ctx.HomeDetailTarget == 0) {
            ctx.HomeDetailTarget = HomeDetailTarget(ctx);
        }

        // plan.Spread stays raised for the whole wall-detail pass and goes back to zero at the
        // end.
        plan.Spread = GreatRoomFurred;
        List<(string Tag, Func<bool> Make, bool Applies)> wall = new() {
            ("bifold", () => BifoldCloset(ctx, plan), !small),
            ("frames", () => FrameRow(ctx, plan, Has("frames") ? 2 : (ctx.Chance(0.5f) ? 1 : 0)), !small),
            ("shutter", () => ShutterWindow(ctx, plan), !small && !narrow),
            ("heater", () => BaseboardHeater(ctx, plan), true),
            ("longvent", () => LongVent(ctx, plan), true)
        };
        foreach ((string tag, Func<bool> make, bool on) in Ordered(ctx, wall)) {
            if (ctx.HomeDetails >= ctx.HomeDetailTarget) {
                break;
            }

            // A detail named by the room's tags is always tried, and any other one only on an 80%
            // roll. The roll is drawn only for details that apply.
            if (!on || (!Has(tag) && !ctx.Chance(0.8f)) || !make()) {
                continue;
            }

            ctx.HomeDetails++;
        }

        plan.Spread = 0f;
        Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: {ctx.HomeDetails} of {ctx.HomeDetailTarget} detail(s).");
    }

    /// <summary>The details the room's tags name first, then the rest, each group in a shuffled order.</summary>
    private static List<(string Tag, Func<bool> Make, bool Applies)> Ordered(TileBuildContext ctx, List<(string Tag, Func<bool> Make, bool Applies)> all) {
        // Details whose tag is on the room come first. The split into two lists keeps that order
        // after each group is shuffled.
        List<(string Tag, Func<bool> Make, bool Applies)> named = all.FindAll(k => ctx.Spec.Tags.Contains(k.Tag));
        List<(string Tag, Func<bool> Make, bool Applies)> keyed = all.FindAll(k => !ctx.Spec.Tags.Contains(k.Tag));
        // The named group is shuffled before the other group, and that order fixes which random
        // draws each shuffle uses.
        Shuffle(ctx, named);
        Shuffle(ctx, keyed);
        named.AddRange(keyed);
        return named;
    }

    /// <summary>Three or four wall details for a balcony room, drawn on the room's own random stream.</summary>
    internal static void HomeBalconyDetails(TileBuildContext ctx, WallPlan plan) {
        // All draws inside use the room's own seeded stream, so the balcony result does not depend
        // on draws made elsewhere.
        ctx.OwnStream(4251260, () => {
            // The count continues from the current ctx.HomeDetails, and the maker is called only
            // while that count is below this target.
            ctx.HomeDetailTarget = ctx.RangeInt(3, 5);
            plan.Spread = GreatRoomFurred;
            List<(string Tag, Func<bool> Make, bool Applies)> wall = new() { ("frames", () => FrameRow(ctx, plan, 1), true), ("bifold", () => BifoldCloset(ctx, plan), true), ("longvent", () => LongVent(ctx, plan), true), ("shutter", () => ShutterWindow(ctx, plan), true) };
            foreach ((string tag, Func<bool> make, bool on) in Ordered(ctx, wall)) {
                if (ctx.HomeDetails < ctx.HomeDetailTarget && make()) {
                    ctx.HomeDetails++;
                }
            }

            plan.Spread = 0f;
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: balcony room, {ctx.HomeDetails} detail(s).");
        });
    }

    /// <summary>The perimeter spans at least minLen long whose wall is free and whose floor in front is clear of furniture, doorways and platforms to the given depth.</summary>
    private static List<(WallFace F, float U0, float U1)> FreeSpans(TileBuildContext ctx, WallPlan plan, float depth, float minLen) {
        List<(WallFace, float, float)> spans = [];
        foreach (WallFace f in plan.Faces) {
            // Faces shorter than minLen cannot hold a span, so they are skipped without sampling.
            if (!f.Perimeter || f.Len < minLen) {
                continue;
            }

            float s0 = -1f;
            // This uses the same 0.1 m sampling as the wainscot, with the last sample forced
            // closed. Here the ends snap to the face ends within 0.5 m, and spans shorter than
            // minLen are dropped.
            for (int i = Mathf.FloorToInt(f.Len / 0.1f), s = 0; s <= i; s++) {
                float u = Mathf.Min((s + 0.5f) * 0.1f, f.Len - 0.05f);
                bool ok = s < i && SampleFree(ctx, plan, f, u, depth);
                if (ok && s0 < 0f) {
                    s0 = s * 0.1f;
                }

                if (ok || s0 < 0f) {
                    continue;
                }

                float a = s0, b = s * 0.1f;
                if (a < 0.5f) {
                    a = 0f;
                }

                if (b > f.Len - 0.5f) {
                    b = f.Len;
                }

                if (b - a >= minLen) {
                    spans.Add((f, a, b));
                }

                s0 = -1f;
            }
        }

        return spans;
    }

    private static bool SampleFree(TileBuildContext ctx, WallPlan plan, WallFace f, float s, float depth) {
        // The wall must be free over its full height, with a Tread margin.
        if (!plan.WallFree(f, s - 0.05f, s + 0.05f, 0f, ctx.H, Tread, 0f)) {
            return false;
        }

        // The floor test is held at least 0.5 m in from each face end. It checks a strip from
        // CurbH out to depth plus WallBand in front of the wall.
        float a = Mathf.Clamp(s, 0.5f, f.Len - 0.5f);
        Rect p = WallPlan.FaceRect(f, a - 0.05f, a + 0.05f, CurbH, depth + WallBand);
        if (!ctx.Grid.IsFree(p) || !TileFactory.DoorwaysClear(ctx.Spec, p)) {
            return false;
        }

        foreach (Platform pf in ctx.Spec.Platforms) {
            // Platforms are grown by SkylightWell on every side before the overlap test.
            if (Rect.MinMaxRect(pf.X0 - SkylightWell, pf.Z0 - SkylightWell, pf.X1 + SkylightWell, pf.Z1 + SkylightWell).Overlaps(p)) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Picks a free span and limits it to maxLen. Returns false, with a null face and zero ends,
    /// when no span is found.
    /// </summary>
    private static bool PickSpan(TileBuildContext ctx, WallPlan plan, float depth, float minLen, float maxLen, out WallFace f, out float a, out float b) {
        List<(WallFace, float, float)> spans = FreeSpans(ctx, plan, depth, minLen);
        f = null;
        a = b = 0f;
        if (spans.Count == 0) {
            return false;
        }

        // Sorts longest first, so the random index picks one of at most two spans.
        spans.Sort((p, q) => (q.Item3 - q.Item2).CompareTo(p.Item3 - p.Item2));
        (f, a, b) = spans[ctx.RangeInt(0, Mathf.Min(2, spans.Count))]; // one of the two longest spans
        if (b - a > maxLen) {
            // a span against a corner keeps that end, any other is trimmed about its middle
            if (a <= 0f) {
                // With a = 0, b = 4 and maxLen 2.5, the span becomes 0–2.5.
                b = a + maxLen;
            } else if (b >= f.Len) {
                a = b - maxLen;
            } else {
                // With a = 1, b = 5 on a 6 m face and maxLen 2.5, the midpoint is 3, so the span
                // becomes 1.75–4.25.
                float mid = (a + b) / 2f;
                a = mid - maxLen / 2f;
                b = mid + maxLen / 2f;
            }
        }

        return true;
    }

    /// <summary>A furred-out wall section from a to b, D deep, with openings for the given cuts, base trim along it and the floor and wall it claims.</summary>
    private static void BuildFurred(TileBuildContext ctx, WallPlan plan, WallFace f, float a, float b, float D, List<Cut> cuts) {
        float H = ctx.H;
        float yaw = WallPlan.Yaw(f.A);
        MeshBuilder wall = ctx.Mesh(ctx.WallKey), trim = ctx.Mesh(ctx.Biome.TrimKey);
        // Cuts are walked left to right. Solid wall fills each gap from s to the next cut's start,
        // and s then jumps to that cut's end.
        cuts.Sort((p, q) => p.S0.CompareTo(q.S0));
        void P(float s0, float s1, float y0, float y1, float d0, float d1, MeshBuilder m, bool back) => WallBox(ctx, m ?? wall, f, s0, s1, y0, y1, d0, d1, back);
        void Jam(float x0, float x1, float y0, float y1, float d0, float d1) => P(x0, x1, y0, y1, d0, d1, trim, false);

        float s = a;
        List<Vector2> decalCuts = [];
        foreach (Cut c in cuts) {
            P(s, c.S0, 0f, H, 0f, D, null, true);
            // A sill is built under an opening only when the opening starts above DecalLift; lower
            // openings count as floor-level.
            if (c.Y0 > DecalLift) {
                P(c.S0, c.S1, 0f, c.Y0, 0f, D, null, true);
            }

            // rear is the wall thickness left behind the opening. A back panel is built only when
            // it is over 4 mm, in the cut's own back mesh if it names one.
            float rear = D - c.Depth;
            MeshBuilder rearMesh = c.BackKey != null ? ctx.Mesh(c.BackKey) : null;
            // Custom cuts get no head, lintel or back panel from this method.
            if (!c.Custom) {
                if (c.Arch) {
                    if (rear > 0.004f) {
                        P(c.S0, c.S1, c.Y0, H, 0f, rear, rearMesh, true);
                    }

                    TileFactory.ArchLintel(ctx, wall, f.Point(0f, D, 0f), f.A, f.N, c.Depth, c.S0, c.S1, c.Y1, H, 0f, false, yaw);
                } else {
                    if (rear > 0.004f) {
                        P(c.S0, c.S1, c.Y0, c.Y1, 0f, rear, rearMesh, true);
                    }

                    P(c.S0, c.S1, c.Y1, H, 0f, D, null, true);
                }
            }

            // Floor-level openings get a trim return on each jamb and are recorded as gaps in the
            // base trim.
            if (c.Y0 <= DecalLift) {
                decalCuts.Add(new Vector2(c.S0, c.S1));
                Jam(c.S0, c.S0 + PanelLift, 0f, 0.135f, rear, D + PanelLift);
                Jam(c.S1 - PanelLift, c.S1, 0f, 0.135f, rear, D + PanelLift);
                if (rear > 0.004f) {
                    P(c.S0, c.S1, 0f, 0.135f, rear, rear + PanelLift, trim, false);
                }
            }

            s = c.S1;
        }

        P(s, b, 0f, H, 0f, D, null, true);
        // the base trim runs along the front between the floor-level openings
        float ch = a;
        foreach (Vector2 cut in decalCuts) {
            Jam(ch, cut.x, 0f, 0.135f, D, D + PanelLift);
            ch = cut.y;
        }

        Jam(ch, b, 0f, 0.135f, D, D + PanelLift);
        // Where the section stops short of a face end, the trim wraps around its exposed end back
        // to the wall.
        if (a > 0.01f) {
            Jam(a - PanelLift, a, 0f, 0.135f, 0f, D + PanelLift);
        }

        if (b < f.Len - 0.01f) {
            Jam(b, b + PanelLift, 0f, 0.135f, 0f, D + PanelLift);
        }

        // The floor is blocked 0.1 m beyond the front, and ceiling panels are kept clear of the
        // footprint grown by TbSlab.
        ctx.Grid.Mark(WallPlan.FaceRect(f, a, b, 0f, D + 0.1f), Cell.Blocked);
        ctx.NoPanelZones.Add(Grow(WallPlan.FaceRect(f, a, b, 0f, D), TbSlab));
        plan.ClaimWall(f, a, b, 0f, H);
        // other faces the section runs into are claimed where they border it
        foreach (WallFace g in plan.Faces) {
            if (ReferenceEquals(g, f)) {
                continue;
            }

            // The range starts inverted, so u1 < u0 afterwards means no sample of that face came
            // near the section.
            float u0 = float.MaxValue, u1 = float.MinValue;
            for (float s2 = 0f; s2 <= g.Len; s2 += 0.1f) {
                Vector3 q = g.Point(s2, 0.05f, 0f);
                float lat = f.Lateral(q);
                float pr = Vector3.Dot(q - f.O, f.N);
                // The sample must lie within 0.1 m of the section's length and between 0.15 m
                // behind the wall and CurbH in front of the furring.
                if (lat > a - 0.1f && lat < b + 0.1f && pr > -0.15f && pr < D + CurbH) {
                    u0 = Mathf.Min(u0, s2);
                    u1 = Mathf.Max(u1, s2);
                }
            }

            if (u1 < u0) {
                continue;
            }

            plan.ClaimWall(g, u0 - CurbH, u1 + CurbH, 0f, H);
        }
    }

    /// <summary>A box on a furred face, UV'd along the wall so the wall texture continues across it; back face optional.</summary>
    private static void WallBox(TileBuildContext ctx, MeshBuilder mb, WallFace f, float s0, float s1, float y0, float y1, float d0, float d1, bool back = false) {
        Vector3 P(float s, float y, float d) => f.Point(s, d, y);
        float U(float s) => WallU(ctx, f, s);
        // A box thinner than VoidLift in any direction is not built.
        if (s1 - s0 < VoidLift || y1 - y0 < VoidLift || d1 - d0 < VoidLift) {
            return;
        }

        // v is height over ctx.WallV, so the texture lines up with the wall behind at any height.
        float h = ctx.WallV;
        if (back) {
            mb.Quad(P(s0, y0, d0), P(s0, y1, d0), P(s1, y1, d0), P(s1, y0, d0), -f.N,
                new Vector2(U(s0), y0 / h), new Vector2(U(s0), y1 / h), new Vector2(U(s1), y1 / h), new Vector2(U(s1), y0 / h));
        }

        mb.Quad(P(s0, y0, d1), P(s0, y1, d1), P(s1, y1, d1), P(s1, y0, d1), f.N,
            new Vector2(U(s0), y0 / h), new Vector2(U(s0), y1 / h), new Vector2(U(s1), y1 / h), new Vector2(U(s1), y0 / h));

        // the side faces continue u in whichever direction the wall's u runs along the face
        float t = Mathf.Sign(U(s0 + 1f) - U(s0));
        mb.Quad(P(s0, y0, d0), P(s0, y1, d0), P(s0, y1, d1), P(s0, y0, d1), -f.A, new Vector2(U(s0) + t * (d1 - d0) / 2, y0 / h), new Vector2(U(s0) + t * (d1 - d0) / 2, y1 / h), new Vector2(U(s0), y1 / h), new Vector2(U(s0), y0 / h));
        mb.Quad(P(s1, y0, d0), P(s1, y1, d0), P(s1, y1, d1), P(s1, y0, d1), f.A, new Vector2(U(s1) - t * (d1 - d0) / 2, y0 / h), new Vector2(U(s1) - t * (d1 - d0) / 2, y1 / h), new Vector2(U(s1), y1 / h), new Vector2(U(s1), y0 / h));
        // Top and bottom use depth over 2 as v.
        mb.Quad(P(s0, y1, d0), P(s0, y1, d1), P(s1, y1, d1), P(s1, y1, d0), Vector3.up, new Vector2(U(s0), d0 / 2), new Vector2(U(s0), d1 / 2), new Vector2(U(s1), d1 / 2), new Vector2(U(s1), d0 / 2));
        mb.Quad(P(s0, y0, d0), P(s0, y0, d1), P(s1, y0, d1), P(s1, y0, d0), Vector3.down, new Vector2(U(s0), d0 / 2), new Vector2(U(s0), d1 / 2), new Vector2(U(s1), d1 / 2), new Vector2(U(s1), d0 / 2));
    }

    /// <summary>The texture u of a point on a face: on a perimeter face it continues the phase of that side's wall, elsewhere it follows the face's own length.</summary>
    internal static float WallU(TileBuildContext ctx, WallFace f, float s) {
        if (f.Perimeter) {
            foreach (Side side in new[] { Side.North, Side.South, Side.East, Side.West }) {
                Vector3 o = TileFactory.Outward(side);
                // A perimeter face belongs to the side whose outward direction is within about 25°
                // of the face's inward direction, and only when that side has a phase recorded.
                if (Vector3.Dot(o, -f.N) < 0.9f || !ctx.WallPhase.TryGetValue(side, out float u0)) {
                    continue;
                }

                Vector3 right = TileFactory.Right(side), a0 = TileFactory.FaceCenter(ctx.Spec, side) - o * 0.1f;
                Vector3 p = f.Point(s, 0f, 0f);
                // u is the side's phase plus the distance along the side's right axis from a point
                // 0.1 m inside its face centre, halved so the texture repeats every 2 m.
                return (u0 + Vector3.Dot(p - a0, right)) / 2f;
            }
        }

        // Any other face runs u from its own start at the same scale, so s = 3 gives 1.5.
        return s / 2f;
    }

    /// <summary>
    /// A face at (x, z) facing +z and running along +x, 99 long.
    /// </summary>
    private static WallFace XFace(float x, float z) => new() { O = new Vector3(x, 0f, z), N = Vector3.forward, A = Vector3.right, Len = 99f };

    /// <summary>A raised frame moulding over s0..s1 and y0..y1: four flat rails with a rounded bead along their centre line, mitred at the corners.</summary>
    private static void Moulding(TileBuildContext ctx, WallFace f, float s0, float s1, float y0, float y1, float d, float thin = 1f) {
        Vector3 Frame(Vector2 bf) => f.A * bf.x + Vector3.up * bf.y;
        // Every size scales with thin. At 0.7 the bead is 3.5 cm wide and about 2.5 cm deep, and
        // the lip about 2 cm.
        float beadW = 0.05f * thin, beadD = 0.036f * thin, ts = CurbH * thin, lip = 0.028f * thin;
        MeshBuilder mb = ctx.Mesh(ctx.WallKey);
        void Span(float a0, float a1, float b0, float b1) => WallBox(ctx, mb, f, a0, a1, b0, b1, d, d + lip);

        // Two full-height stiles, then top and bottom rails between them, so no rail overlaps
        // another.
        Span(s0, s0 + ts, y0, y1);
        Span(s1 - ts, s1, y0, y1);
        Span(s0 + ts, s1 - ts, y1 - ts, y1);
        Span(s0 + ts, s1 - ts, y0, y0 + ts);
        float x0 = s0 + ts / 2f, x1 = s1 - ts / 2f, y0b = y0 + ts / 2f, y1b = y1 - ts / 2f, rimD = d + lip;
        // The bead follows the rails' centre lines around the frame in this corner order.
        Vector2[] corner = [new(x0, y0b), new(x0, y1b), new(x1, y1b), new(x1, y0b)];
        for (int i = 0; i < 4; i++) {
            Vector2 prev = corner[i], rim = corner[(i + 1) % 4];
            // seatDir is the side's direction turned by −90°, the in-plane offset for the bead's
            // width.
            Vector2 dir = (rim - prev).normalized, seatDir = new(dir.y, -dir.x);
            Vector2 Mitred(Vector2 other) {
                Vector2 bundle = seatDir + other;
                // Mitred scales the bisector of this side's and the neighbour's normal so its part
                // along seatDir is 1, which puts the bead's end on the mitre line. The TbSlab
                // floor stops it blowing up at sharp angles.
                return bundle / Mathf.Max(TbSlab, Vector2.Dot(bundle, seatDir));
            }

            Vector2 before = (prev - corner[(i + 3) % 4]).normalized, after = (corner[(i + 2) % 4] - rim).normalized;
            Vector2 a = Mitred(new Vector2(before.y, -before.x)), b = Mitred(new Vector2(after.y, -after.x));
            List<Vector3> vertex = [];
            List<Vector3> normals = [];
            List<Vector2> uv = [];
            List<int> triangle = [];
            float seatLen = Vector2.Distance(prev, rim);
            for (int v = 0; v <= 12; v++) {
                // Thirteen steps sweep a half-ellipse profile from −90° to 90°: cos sets how far
                // the bead stands out along the normal and sin sets its width.
                float ang = Mathf.Lerp(-Mathf.PI / 2, Mathf.PI / 2, v / 12f);
                float down = Mathf.Cos(ang), across = Mathf.Sin(ang);
                // The normal is the ellipse's gradient, so the bead shades round across its width.
                Vector3 iN = (f.N * (down / beadD) + Frame(seatDir) * (across / beadW)).normalized;
                vertex.Add(f.Point(prev.x, rimD, prev.y) + f.N * (down * beadD) + Frame(a) * (across * beadW));
                normals.Add(iN);
                uv.Add(new Vector2(0f, v * 0.012f));
                vertex.Add(f.Point(rim.x, rimD, rim.y) + f.N * (down * beadD) + Frame(b) * (across * beadW));
                normals.Add(iN);
                uv.Add(new Vector2(seatLen / 2f, v * 0.012f));
            }

            for (int v = 0; v < 12; v++) {
                int c = 2 * v, a1 = c + 1, b0 = c + 2, b1 = c + 3;
                // Each strip quad is wound so its face points along the average normal of its
                // leading edge, whichever way the side runs.
                if (Vector3.Dot(Vector3.Cross(vertex[a1] - vertex[c], vertex[b1] - vertex[c]), normals[c] + normals[b0]) >= 0f) {
                    triangle.Add(c);
                    triangle.Add(a1);
                    triangle.Add(b1);
                    triangle.Add(c);
                    triangle.Add(b1);
                    triangle.Add(b0);
                } else {
                    triangle.Add(c);
                    triangle.Add(b1);
                    triangle.Add(a1);
                    triangle.Add(c);
                    triangle.Add(b0);
                    triangle.Add(b1);
                }
            }

            mb.AddTriangles(vertex, normals, uv, triangle);
        }
    }

    /// <summary>A wall sconce: a half-cone shade, a brass back plate and, when lit, a light anchor in front of it.</summary>
    private static void HomeSconce(TileBuildContext ctx, Vector3 p, Vector3 n, string id, bool lit) {
        // side lies horizontal across the wall, for the shade's width and the back plate's yaw.
        Vector3 side = Vector3.Cross(Vector3.up, -n).normalized;
        // The shade's radius grows from 0.045 at its lower end to CurbT at its upper end over its
        // 0.28 m height. An unlit sconce takes the dead-can mesh.
        HalfCone(ctx.Mesh(lit ? SconceGlassKey : "home_can_dead"), p + n * 0.006f, n, side, -0.15f, 0.13f, y => Mathf.Lerp(0.045f, CurbT, (y + 0.15f) / 0.28f));
        ctx.Mesh(BrassKey).SolidBox(p + n * 0.006f + Vector3.up * -0.12f, new Vector3(0.1f, 0.07f, 0.012f), WallPlan.Yaw(side), 1f, true);
        if (lit) {
            // Only a lit sconce gets the light anchor, set OutpostWall out from the wall and CurbH
            // up. The id keeps anchor names apart.
            ctx.Child($"LightAnchor_S_sconce{id}_omni", p + n * OutpostWall + Vector3.up * CurbH);
        }
    }

    /// <summary>The door panels of a cabinet front, the dark gaps between them and along the top, and a brass pull on each door.</summary>
    private static void CabinetFront(TileBuildContext ctx, WallFace front, float s0, float s1, float y0, float y1, int doors) {
        MeshBuilder gap = ctx.Mesh(GapKey), trim = ctx.Mesh(ctx.Biome.TrimKey), brass = ctx.Mesh(BrassKey);
        // The front is split evenly. A dark strip 2 × DecalLift wide goes between doors, and each
        // door panel is inset 0.07 m at the sides and 0.09 m at top and bottom.
        float dw = (s1 - s0) / doors;
        for (int d = 0; d < doors; d++) {
            float a = s0 + d * dw, b = a + dw;
            if (d > 0) {
                FaceQuad(gap, front, a - DecalLift, a + DecalLift, y0 + 0.03f, y1 - 0.03f, 0.006f);
            }

            WallPlan.Piece(trim, front, a + 0.07f, b - 0.07f, y0 + 0.09f, y1 - 0.09f, 0f, 0.012f);
            // Even doors put their pull near the right edge and odd doors near the left, so in a
            // pair both pulls sit by the centre gap.
            float pull = d % 2 == 0 ? b - 0.06f : a + 0.06f;
            brass.Cylinder(front.Point(pull, 0.012f, y1 - 0.16f), 0.016f, ThermoD);
        }

        FaceQuad(gap, front, s0, s1, y1 - 0.012f, y1 - 0.002f, 0.006f);
    }
}
