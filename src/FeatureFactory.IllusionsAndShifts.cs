/*
 * Builds optional tile features that show void or visual tricks: floor pits and stair shafts, wet
 * patches, a painted receding corridor, doorways and windows onto void, ceiling shafts, and
 * "shift" decor split across three shift mesh groups. Most feature functions take the build
 * context, the wall plan and the tile size, and return false when a precondition fails or their
 * retries run out. Before emitting geometry they reserve space with Claim or plan.ClaimWall, so
 * later features avoid that floor or wall area. PlaceShiftDecor runs a shuffled subset of ShiftFns
 * and then EnsureShiftGroups gives each of groups 0 to 2 some geometry. SoffitShell is a
 * standalone helper for a two-sided band shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class FeatureFactory
{
    // ------------------------------------------------------------- variants
    // floor void
    private static bool Pit(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (size == TileSize.Corridor) return false;
        // Up to 24 attempts. A RandomRect failure ends the search at once, while hitting an
        // opening or a failed Claim retries with a new random size.
        for (int tries = 0; tries < 24; tries++)
        {
            if (!RandomRect(ctx, ctx.Range(2f, 3.2f), ctx.Range(2f, 3.2f), 0.9f, out var r))
                return false;
            // The void quad covers only r, but the curb-grown footprint is what gets checked
            // against openings, claimed and railed.
            var full = Grow(r, CurbT);
            if (plan.HitsOpening(full, 0.9f)) continue;
            if (!Claim(ctx, full)) continue;
            ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, VoidLift);
            Railing(ctx, full);
            return true;
        }
        return false;
    }

    // wet floor
    private static bool WetFloor(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // A biome without a water key cannot show this feature.
        if (string.IsNullOrEmpty(ctx.Biome.WaterKey)) return false;
        for (int tries = 0; tries < 10; tries++)
        {
            var rad = ctx.Range(0.9f, 1.8f);
            // The square of side 2 * rad bounds the round blob drawn later. For example, rad 1.2
            // gives a 2.4 by 2.4 square.
            if (!RandomRect(ctx, 2f * rad, 2f * rad, GreatRoomFurred, out var bounds))
                return false;
            if (plan.HitsOpening(bounds, Tread)) continue;
            // The floor is only checked for walkability, not claimed, so other floor features may
            // still overlap the puddle.
            if (!ctx.Grid.IsWalkable(bounds)) continue;
            Blob(ctx, ctx.Mesh(Key(WaterKey, VoidKey)), bounds.center, rad, DecalLift, 16, Vector3.up);
            var marks = ctx.RangeInt(1, 3);
            // Wall stains are extras. Running out of faces stops the loop, a face without a free
            // span is skipped, and the feature still returns true with no stains.
            for (int m = 0; m < marks; m++)
            {
                var f = PickFace(ctx, plan, 1.2f, false);
                if (f == null) break;
                var w = ctx.Range(1f, TbDepth);
                if (!FindSpan(ctx, plan, f, w, 0.135f, 1f, 0.1f, out var s0)) continue;
                plan.ClaimWall(f, s0, s0 + w, 0.135f, 1f);
                StainBand(ctx.Mesh(Key(StainKey, VoidKey)), f, s0, s0 + w,
                    ctx.Range(Tread, 0.8f), ctx.Range(0f, 6f));
            }
            return true;
        }
        return false;
    }

    // ceiling light column
    private static bool ColumnOfLight(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (size == TileSize.Corridor || ctx.Biome.NoCeilingLights) return false;
        if (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D") return false;
        if (ctx.Spec.Tags.Contains(CubeRoomTag)) return false;
        // Emits no geometry here. It only sets a flag on the context, so this feature always
        // succeeds once the biome, id and tag checks pass.
        ctx.GreenLight = true;
        return true;
    }

    // a painted corridor receding into the wall
    private static bool CorridorIllusion(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The painted opening reaches at most half a metre below the ceiling and at most
        // FrontDoorTop. Shorter than 3 m is rejected.
        var dh = Mathf.Min(ctx.H - 0.5f, FrontDoorTop);
        if (dh < 3f) return false;
        for (int tries = 0; tries < 20; tries++)
        {
            var f = PickFace(ctx, plan, 3.4f, false);
            if (f == null) return false;
            if (!FindSpan(ctx, plan, f, BeamY0, 0f, dh + 0.05f, TbSlab, out var s0))
                continue;
            plan.ClaimWall(f, s0, s0 + BeamY0, 0f, dh + 0.05f);
            // The outer frame sits 0.2 inset from the claimed span. fin is the point the nested
            // frames shrink toward.
            var rim = Rect.MinMaxRect(s0 + 0.2f, 0f, s0 + BeamY0 - 0.2f, dh);
            var fin = new Vector2(s0 + SwitchScale, dh * DivingRimH);
            var rects = new List<Rect>();
            for (int i = 0; i < 5; i++)
            {
                // For i = 0 the step is 1/6 of L0SoffitDrop and for i = 4 it is 5/6, so each rect
                // lies closer to fin than the one before.
                var k = (i + 1) / 6f * L0SoffitDrop;
                rects.Add(Rect.MinMaxRect(Mathf.Lerp(rim.xMin, fin.x, k), Mathf.Lerp(rim.yMin, fin.y, k),
                    Mathf.Lerp(rim.xMax, fin.x, k), Mathf.Lerp(rim.yMax, fin.y, k)));
            }
            // The last, smallest rect is the far end of the illusion. Only it is filled with void,
            // while every rect gets a trim outline.
            var inner = rects[^1];
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            FaceQuad(ctx.Mesh(VoidKey), f, inner.xMin, inner.xMax, inner.yMin, inner.yMax, 0.004f, false);
            foreach (var r in rects) FaceOutline(trim, f, r.xMin, r.xMax, r.yMin, r.yMax, 0.1f, 0.012f);
            // These four lines join the outer corners to the inner ones, drawing the receding
            // edges of the painted corridor.
            FaceLine(trim, f, new Vector2(rim.xMin, rim.yMin), new Vector2(inner.xMin, inner.yMin), 0.05f, 0.012f);
            FaceLine(trim, f, new Vector2(rim.xMax, rim.yMin), new Vector2(inner.xMax, inner.yMin), 0.05f, 0.012f);
            FaceLine(trim, f, new Vector2(rim.xMin, rim.yMax), new Vector2(inner.xMin, inner.yMax), 0.05f, 0.012f);
            FaceLine(trim, f, new Vector2(rim.xMax, rim.yMax), new Vector2(inner.xMax, inner.yMax), 0.05f, 0.012f);
            return true;
        }
        return false;
    }

    // one solid wall panel with a matching box collider
    private static void WallSlab(TileBuildContext ctx, WallFace f, float s0, float s1,
        float y0, float y1, float t)
    {
        // Panels thinner than 1 cm in either direction are skipped entirely, collider included.
        if (s1 - s0 < 0.01f || y1 - y0 < 0.01f) return;
        WallPlan.Piece(ctx.Mesh(ctx.WallKey), f, s0, s1, y0, y1, -t);
        // The box is centred half a thickness behind the face, so its front lies flush with the
        // wall piece drawn at -t.
        var c = f.Point((s0 + s1) * 0.5f, -t * 0.5f, (y0 + y1) * 0.5f);
        ctx.Collider(c, new Vector3(s1 - s0, y1 - y0, t), WallPlan.Yaw(f.A));
    }

    // a framed doorway that opens onto void
    private static bool DoorwayToWall(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The claim below reaches 3.35, so low ceilings cannot hold the doorway.
        if (ctx.H < 3.9f) return false;
        for (int tries = 0; tries < 24; tries++)
        {
            var f = PickFace(ctx, plan, 2.7f, true);
            if (f == null) return false;
            if (!FindSpan(ctx, plan, f, 1.5f, 0f, 3.35f, TbSlab, out var s0))
                continue;
            var cx = s0 + 0.75f;
            // The floor strip in front of the doorway, widened by TbSlab on both sides, must be
            // walkable. Otherwise the doorway would be blocked.
            if (!ctx.Grid.IsWalkable(WallPlan.FaceRect(f, cx - 0.75f - TbSlab,
                cx + 0.75f + TbSlab, 0.1f, 1.2f)))
                continue;
            plan.ClaimWall(f, s0, s0 + 1.5f, 0f, 3.35f);
            TrimBuilder.Frame(ctx.Mesh(ctx.Biome.TrimKey), f, cx, 1.5f, 0f, 3.2f, false);
            // The void quad sits 6 mm off the wall so it is not drawn in the same plane as the
            // wall surface.
            FaceQuad(ctx.Mesh(VoidKey), f, s0, s0 + 1.5f, 0f, 3.2f, 0.006f, false);
            return true;
        }
        return false;
    }

    // floor void with stepped rings leading down
    private static bool StairsDown(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (size == TileSize.Corridor) return false;
        for (int tries = 0; tries < 20; tries++)
        {
            if (!RandomRect(ctx, ctx.Range(2f, BeamY0), ctx.Range(BeamY0, FrontDoorTop), 0.9f, out var r))
                return false;
            var full = Grow(r, CurbT);
            if (plan.HitsOpening(full, 0.9f)) continue;
            if (!Claim(ctx, full)) continue;
            ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, VoidLift);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            // Three outlines are inset by 1, 2 and 3 times OutpostWall, each 1 mm higher than the
            // last, so they read as rings stepping down into the void.
            for (int i = 1; i <= 3; i++)
                FlatOutline(trim, Grow(r, -i * OutpostWall), 0.06f, 0.004f + 0.001f * i);
            Railing(ctx, full);
            return true;
        }
        return false;
    }

    // ceiling void boxed in by a furred drop
    private static bool CeilingShaft(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (ctx.H < 3.9f || size == TileSize.Corridor) return false;
        // The shaft opening sits at yTop, and the furred drop hangs from yTop down to yBase.
        var yTop = ctx.H - PanelLift;
        var yBase = ctx.H - GreatRoomFurred;
        for (int tries = 0; tries < 20; tries++)
        {
            if (!RandomRect(ctx, ctx.Range(2f, 3f), ctx.Range(2f, 3f), GreatRoomFurred, out var r))
                return false;
            // No floor Claim is made here because the shaft is in the ceiling. Only nearby
            // openings, checked on a rect grown by 0.2, are avoided.
            if (plan.HitsOpening(Grow(r, 0.2f), 0.5f)) continue;

            // Registering r keeps ceiling panels out of the shaft opening.
            ctx.NoPanelZones.Add(r);
            ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, yTop, false);
            var wall = ctx.Mesh(ctx.WallKey);
            var w = r.xMax - r.xMin;
            var h = r.yMax - r.yMin;
            var vh = yTop - yBase;
            var mid = (yTop + yBase) * 0.5f;
            // The two boxes along the x edges are widened by Tread so they cover the corners. The
            // two along the z edges span only h. Every box is 0.2 thick and offset 0.1 outward, so
            // its inner face lies on the rect edge.
            wall.SolidBox(new Vector3((r.xMin + r.xMax) * 0.5f, mid, r.yMin - 0.1f), new Vector3(w + Tread, vh, 0.2f));
            wall.SolidBox(new Vector3((r.xMin + r.xMax) * 0.5f, mid, r.yMax + 0.1f), new Vector3(w + Tread, vh, 0.2f));
            wall.SolidBox(new Vector3(r.xMin - 0.1f, mid, (r.yMin + r.yMax) * 0.5f), new Vector3(0.2f, vh, h));
            wall.SolidBox(new Vector3(r.xMax + 0.1f, mid, (r.yMin + r.yMax) * 0.5f), new Vector3(0.2f, vh, h));
            return true;
        }
        return false;
    }

    // ------------------------------------------------ windows onto nothing
    private static bool WindowToNowhere(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // WindowPass is set only for the duration of the inner call. The finally block clears it
        // even on an early return or an exception.
        plan.WindowPass = true;
        try { return WindowToNowhereInner(ctx, plan, size); }
        finally { plan.WindowPass = false; }
    }

    private static bool WindowToNowhereInner(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (ctx.H < 3.3f) return false;
        for (int tries = 0; tries < 20; tries++)
        {
            var f = PickFace(ctx, plan, 3f, true);
            if (f == null) return false;
            // The claim spans 0.95 to 2.85 in height, which leaves a margin around the 1.1 to 2.7
            // frame drawn below.
            if (!FindSpan(ctx, plan, f, TbDepth, 0.95f, 2.85f, TbSlab, out var s0)) continue;
            plan.ClaimWall(f, s0, s0 + TbDepth, 0.95f, 2.85f);
            var cx = s0 + 1.1f;
            // Two styles. White windows get sashes, and the other style gets a glass-frame mesh
            // with a single 5 cm bar at 1.9 m.
            if (TrimBuilder.WhiteWindows(ctx))
            {
                var wt = ctx.Mesh(TrimBuilder.WindowKey(ctx));
                TrimBuilder.Frame(wt, f, cx, TbDepth, 1.1f, 2.7f, true);
                FaceQuad(ctx.Mesh(VoidKey), f, s0 + 0.05f, s0 + TbDepth - 0.05f, 1.1f, 2.7f, PanelLift, false);
                TrimBuilder.Sashes(wt, f, cx, 2.1f, 1.1f, 2.7f, 0.045f);
            }
            else
            {
                var g = ctx.Mesh("feat_glass_frame");
                TrimBuilder.Frame(g, f, cx, TbDepth, 1.1f, 2.7f, true);
                FaceQuad(ctx.Mesh(VoidKey), f, s0 + 0.05f, s0 + TbDepth - 0.05f, 1.1f, 2.7f, PanelLift, false);
                var barY = 1.9f;
                FaceQuad(g, f, s0 + 0.05f, s0 + TbDepth - 0.05f, barY - 0.025f,
                    barY + 0.025f, 0.025f, false);
            }
            return true;
        }
        return false;
    }

    // ----------------------------------------------- shift decor: up to 3 opening groups
    private static void PlaceShiftDecor(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The shared ShiftFns list is copied so shuffling does not reorder it.
        var fns = new List<FeatureFn>(ShiftFns);
        Shuffle(ctx, fns);
        var want = ctx.RangeInt(1, 4);
        int done = 0;
        // Void features are dropped when the biome forbids voids. Only successful features count
        // toward want, and failures just move on to the next one.
        foreach (var fn in fns.Where(f => !ctx.Biome.NoVoids || !IsVoidFeature(f)))
        {
            if (done >= want) break;
            if (fn(ctx, plan, size)) done++;
        }
        EnsureShiftGroups(ctx);
    }

    // a tiny quad in every shift group so none is left empty
    private static void EnsureShiftGroups(TileBuildContext ctx)
    {
        // Each quad is about 0.0001 on a side at the origin, so it is effectively invisible but
        // still gives the group a wall-key mesh.
        for (int g = 0; g < 3; g++)
            ctx.ShiftMesh(g, ctx.WallKey).Quad(Vector3.zero,
                new Vector3(0.0001f, 0f, 0f), new Vector3(0.0001f, 0f, 0.0001f), new Vector3(0f, 0f, 0.0001f),
                Vector3.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
    }

    // a door that was never there, now out here
    private static bool ShiftDoorAppears(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (ctx.H < 3.8f) return false;
        // Unlike the non-shift features, this makes a single attempt, with no retry loop.
        var f = PickFace(ctx, plan, 2.5f, false);
        if (f == null) return false;
        if (!FindSpan(ctx, plan, f, 1.5f, 0f, 3.35f, TbSlab, out var s0)) return false;
        plan.ClaimWall(f, s0, s0 + 1.5f, 0f, 3.35f);
        var cx = s0 + 0.75f;
        // The door goes into one randomly chosen shift group, and every part below uses the same
        // group g.
        var g = ctx.RangeInt(1, 3);
        if (ctx.Biome.Id == "OFF")
        {
            // Office biomes reuse the office door look and route each mesh key into shift group g.
            OfficeDoorLook(ctx, k => ctx.ShiftMesh(g, k), f, cx);
            return true;
        }
        var (doorKey, backKey, handleKey, _, _) = FakeDoorStyle(ctx);
        WallPlan.Piece(ctx.ShiftMesh(g, backKey), f, s0, s0 + 1.5f, 0f, 3.2f, 0f, 0.05f);
        // The door face sits at 0.052, just in front of the backing piece built at 0 with 0.05.
        FaceQuad(ctx.ShiftMesh(g, doorKey), f, s0, s0 + 1.5f, 0f, 3.2f, 0.052f, true);
        if (!NoTrim(ctx)) TrimBuilder.Frame(ctx.ShiftMesh(g, ctx.Biome.TrimKey), f, cx,
            1.5f, 0f, 3.2f, false);
        var house = ctx.Biome.Id == "HOME";
        // The metal choice is made once per door, so every handle on it matches.
        var metal = house && ctx.Chance(0.5f);
        // Homes get one handle at 1.27, or with chance WallBand a second at 1.6. Other biomes
        // always get two, at 1.25 and 0.95.
        foreach (var cy in ctx.Biome.Id == "HOME"
            ? (ctx.Chance(WallBand)
                ? new[] { 1.27f, 1.6f }
                : new[] { 1.27f })
            : new[] { 1.25f, 0.95f })
        {
            if (house) HouseHandle(ctx.ShiftMesh(g, metal ? MetalKey : handleKey),
                f, cx + 0.75f - CurbH, cy, 0.05f, metal, -1f, 1f);
            else FakeDoorHandle(ctx, ctx.ShiftMesh(g, handleKey), f, cx + 0.54f, cy, 0.05f);
        }
        return true;
    }

    // two matching paintings that simply swapped walls
    private static bool ShiftPosterMoves(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        var f = PickFace(ctx, plan, 1.41f, false);
        if (f == null) return false;
        if (!FindSpan(ctx, plan, f, 0.81f, 0.95f, 2.27f, WallBand, out var s0)) return false;
        plan.ClaimWall(f, s0, s0 + 0.81f, 0.95f, 2.27f);
        FaceQuad(ctx.ShiftMesh(0, Key(PosterKey, PaperKey)), f, s0, s0 + 0.81f, 1.0f, 2.22f, 0.01f, true);
        // The matching poster goes into group 1 on a second face. If none fits, the first poster
        // alone still counts as success.
        var f2 = PickFace(ctx, plan, 1.41f, false);
        if (f2 != null)
            if (FindSpan(ctx, plan, f2, 0.81f, 0.95f, 2.27f, WallBand, out var t0))
            {
                plan.ClaimWall(f2, t0, t0 + 0.81f, 0.95f, 2.27f);
                FaceQuad(ctx.ShiftMesh(1, Key(PosterKey, PaperKey)), f2, t0, t0 + 0.81f, 1.0f, 2.22f, 0.01f, true);
            }
        return true;
    }

    // a patch of ceiling that is simply gone
    private static bool ShiftCeilingLoss(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Sizes are multiples of GreatRoomFurred. For example, (2, 3) gives a 2 by 3 unit patch.
        // The pairs 1 by 1 and 3 by 3 are not offered.
        var combos = new[] { (1, 2), (2, 1), (1, 3), (3, 1), (2, 2), (2, 3), (3, 2) };
        var c = combos[ctx.RangeInt(0, combos.Length)];
        var w = c.Item1 * GreatRoomFurred;
        var len = c.Item2 * GreatRoomFurred;
        // No Claim or panel zone is registered, and the hole appears only in shift group 2.
        if (!RandomRect(ctx, w, len, Tread, out var r)) return false;
        ctx.ShiftMesh(2, VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, ctx.H - PanelLift, false);
        return true;
    }

    // a wall stain that grows from one shift group to the next
    private static bool ShiftStainGrows(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        var f = PickFace(ctx, plan, 1.5f, false);
        if (f == null) return false;
        var wid = ctx.Range(1.2f, 2f);
        if (!FindSpan(ctx, plan, f, wid, 0f, 1.5f, CurbH, out var s0)) return false;
        plan.ClaimWall(f, s0, s0 + wid, 0f, 1.5f);
        // The span and phase are shared across all three groups, so only the drop grows:
        // OutpostWall in group 0, then 0.8, then 1.35.
        var phase = ctx.Range(0f, 6f);
        float[] drops = { OutpostWall, 0.8f, 1.35f };
        for (int g = 0; g < 3; g++)
            StainBand(ctx.ShiftMesh(g, Key(StainKey, VoidKey)), f, s0, s0 + wid, drops[g], phase);
        return true;
    }

    // a few ceiling panels gone dark
    private static bool ShiftDeadPanels(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        var cells = PanelCells(ctx);
        if (cells.Count == 0) return false;
        Shuffle(ctx, cells);
        // n never exceeds the number of cells, and shuffling makes the chosen panels random.
        var n = Mathf.Min(cells.Count, ctx.RangeInt(2, 4));
        var mesh = ctx.ShiftMesh(1, ctx.Biome.DeadPanelKey);
        for (int i = 0; i < n; i++)
        {
            var c = cells[i];
            // Each dark patch is centred on a panel cell, TbSlab by GreatRoomFurred on each side,
            // just below the ceiling.
            mesh.FlatRectUnit(c.x - TbSlab, c.y - GreatRoomFurred, c.x + TbSlab,
                c.y + GreatRoomFurred, ctx.H - PanelLift, false);
        }
        return true;
    }

    // an open doorway that was not there before
    private static bool ShiftDoorwayAppears(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (ctx.H < 3.9f) return false;
        var f = PickFace(ctx, plan, 2.7f, true);
        if (f == null) return false;
        if (!FindSpan(ctx, plan, f, 1.5f, 0f, 3.35f, TbSlab, out var s0)) return false;
        plan.ClaimWall(f, s0, s0 + 1.5f, 0f, 3.35f);
        var cx = s0 + 0.75f;
        // Same 1.5 by 3.2 framed void as DoorwayToWall, with a single try, placed only in shift
        // group 2.
        TrimBuilder.Frame(ctx.ShiftMesh(2, ctx.Biome.TrimKey), f, cx, 1.5f, 0f, 3.2f, false);
        FaceQuad(ctx.ShiftMesh(2, VoidKey), f, s0, s0 + 1.5f, 0f, 3.2f, 0.006f, false);
        return true;
    }

    /// <summary>
    /// Builds four vertical walls around band, from yb up to H, plus a horizontal cap at yb. All of
    /// it is two-sided.
    /// </summary>
    internal static void SoffitShell(MeshBuilder wall, MeshBuilder ceil, Rect band, float yb, float H, float ceilUv)
    {
        var p = new[] { new Vector3(band.xMin, 0f, band.yMin), new Vector3(band.xMax, 0f, band.yMin),
                        new Vector3(band.xMax, 0f, band.yMax), new Vector3(band.xMin, 0f, band.yMax) };
        var dn = yb * 0.5f;
        var up = H * 0.5f;
        (Vector3 A, Vector3 B, Vector3 n)[] sides =
        {
            (p[0], p[1], Vector3.back),
            (p[1], p[2], Vector3.right),
            (p[2], p[3], Vector3.forward),
            (p[3], p[0], Vector3.left),
        };
        foreach (var s in sides)
        {
            // u is half the corner's coordinate along the side's horizontal direction. For the
            // back side that direction is -x, so corners at x = 2 and x = 4 give u of -1 and -2.
            // Texture therefore scales at half a unit per metre, like v.
            float u0 = Vector3.Dot(s.A, Vector3.Cross(Vector3.up, s.n)) * 0.5f;
            float u1 = Vector3.Dot(s.B, Vector3.Cross(Vector3.up, s.n)) * 0.5f;
            var v0 = s.A + Vector3.up * yb;
            var v1 = s.A + Vector3.up * H;
            var v2 = s.B + Vector3.up * H;
            var v3 = s.B + Vector3.up * yb;
            // both faces, so the shell shows from either side
            foreach (var n in new[] { s.n, -s.n })
                wall.Quad(v0, v1, v2, v3, n,
                    new Vector2(u0, dn), new Vector2(u0, up), new Vector2(u1, up), new Vector2(u1, dn));
        }
        // The cap at yb is emitted once with each value of the flag, matching the two-sided walls.
        ceil.FlatRect(band.xMin, band.yMin, band.xMax, band.yMax, yb, false, ceilUv);
        ceil.FlatRect(band.xMin, band.yMin, band.xMax, band.yMax, yb, true, ceilUv);
    }
}
