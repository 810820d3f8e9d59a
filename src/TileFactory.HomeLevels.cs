using System;
using System.Collections.Generic;
using DunGen;
using LethalLevelLoader;
using Unity.AI.Navigation;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
    /// <summary>
    /// A window opening in a wall face: records the opening (claimed on the wall plan by
    /// <see cref="LvWallBits"/>), places a named window child scaled to the opening and adds
    /// a collider over it.
    /// </summary>
    internal static void LvWindow(TileBuildContext ctx, float x, float z, Vector3 into,
        float bottom, float top, float w)
    {
        // Windows must be recorded here before LvWallBits runs, because that is the only place
        // lvWindows is read to claim wall openings. The stored point has y = 0, so wall-plane
        // matching depends only on x and z.
        lvWindows.Add((new Vector3(x, 0f, z), w, bottom, top));
        var pane = ctx.Child("VanillaClone|BedroomWindow|wall",
            new Vector3(x, (bottom + top) / 2f, z));
        pane.transform.localRotation = Quaternion.LookRotation(into, Vector3.up);
        pane.transform.localScale = new Vector3(w, top - bottom, 0.14f);
        // When into runs along X, the wall lies along Z, so the thin 0.14 side is X and the width
        // w is along Z. Otherwise the box is w wide in X.
        var box = Mathf.Abs(into.x) > 0.5f ? new Vector3(0.14f, top - bottom, w)
            : new Vector3(w, top - bottom, 0.14f);
        // The collider sits ShaftLip along into from the pane centre, on the room side of the
        // pane.
        ctx.Collider(new Vector3(x, (bottom + top) / 2f, z) + into * ShaftLip, box);
    }

    /// <summary>Flat ceiling mesh + thin collider over a footprint.</summary>
    private static void LvCeil(TileBuildContext ctx, float x0, float z0, float x1, float z1, float y)
    {
        ctx.Mesh(ctx.CeilingKey).FlatRect(x0, z0, x1, z1, y, false, 1.2f);
        // The collider is 0.12 thick and centred 0.06 above the ceiling height y.
        ctx.Collider(new Vector3((x0 + x1) / 2f, y + 0.06f, (z0 + z1) / 2f), new Vector3(x1 - x0, 0.12f, z1 - z0), 0f, null);
    }

    /// <summary>
    /// A round ceiling can that follows the local slope of <paramref name="ceilAt"/>: a disc on
    /// the panel mesh, a trim ring around it, both facing down along the slope's normal, plus a
    /// light anchor just below the disc on that same axis.
    /// </summary>
    private static void LvSlopedCan(TileBuildContext ctx, float x, float z,
        Func<float, float, float> ceilAt, string suffix = "")
    {
        var b = ctx.Biome;
        var cy = ceilAt(x, z);
        // Central differences with a ±0.05 probe give dY/dX and dY/dZ. The probe must stay on one
        // side of any kink in ceilAt. The gable cans sit at |x| = 1.1, well clear of the ridge at
        // x = 0.
        var sy = (ceilAt(x + 0.05f, z) - ceilAt(x - 0.05f, z)) / 0.1f;
        var sz = (ceilAt(x, z + 0.05f) - ceilAt(x, z - 0.05f)) / 0.1f;
        // The normal of the surface y = f(x, z) is (-fx, 1, -fz). Its y is 1 before normalising,
        // so it is never parallel to Vector3.forward, and the cross product for u is never zero.
        var n = new Vector3(-sy, 1f, -sz).normalized;
        var axisDn = -n;
        var u = Vector3.Cross(n, Vector3.forward).normalized;
        var v = Vector3.Cross(u, n).normalized;
        var center = new Vector3(x, cy, z);
        var panel = ctx.Mesh(b.PanelKey);
        var trim = ctx.Mesh(b.TrimKey);
        var segs = 20;
        for (var s = 0; s < segs; s++)
        {
            float a0 = 2f * Mathf.PI * s / segs, a1 = 2f * Mathf.PI * (s + 1) / segs;
            var t0 = u * Mathf.Cos(a0) + v * Mathf.Sin(a0);
            var t1 = u * Mathf.Cos(a1) + v * Mathf.Sin(a1);
            var c = center + axisDn * 0.012f;   // disc slightly below the ceiling, clear of coplanar z-fight
            // Winding is picked per triangle so the face points along axisDn, down into the room,
            // whichever way u and v turn.
            panel.AddTriangles(new[] { c, c + t0 * 0.21f, c + t1 * 0.21f },
                new[] { axisDn, axisDn, axisDn },
                new[] { new Vector2(0.5f, 0.5f), new Vector2(0.5f + 0.5f * Mathf.Cos(a0), 0.5f + 0.5f * Mathf.Sin(a0)), new Vector2(0.5f + 0.5f * Mathf.Cos(a1), 0.5f + 0.5f * Mathf.Sin(a1)) },
                Vector3.Dot(Vector3.Cross(t0, t1), axisDn) > 0 ? new[] { 0, 1, 2 } : new[] { 0, 2, 1 });
            // The trim ring (radius 0.21 to 0.28) sits 0.008 along the axis, so the disc at 0.012
            // is slightly further out than the ring.
            var bottom = center + axisDn * 0.008f;
            var p0 = bottom + t0 * 0.21f;
            var p1 = bottom + t1 * 0.21f;
            var skirt = bottom + t1 * 0.28f;
            var skirtIn = bottom + t0 * 0.28f;
            trim.Quad(p0, p1, skirt, skirtIn, axisDn,
                Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
        }
        // The name uses z × 10 rounded, so z = -2.5 gives LightAnchor_T-25 plus the suffix. Two
        // cans with the same rounded z and suffix get the same name.
        ctx.Child("LightAnchor_T" + Mathf.RoundToInt(z * 10f) + suffix,
            center + axisDn * 0.03f);
    }

    /// <summary>
    /// A perimeter wall face with exterior normal <paramref name="n"/> and length
    /// <paramref name="len"/>; the origin moves to the far end when the along-axis points to -Z.
    /// </summary>
    private static WallFace LvFaceOf(Vector3 o, Vector3 n, float len)
    {
        // up × right = (0, 0, -1). A west wall (n = right) therefore runs toward -Z, and O moves
        // len along +Z so the span still covers o.z to o.z + len. Only the Z direction is
        // compensated, and every caller here passes ±X normals.
        var a = Vector3.Cross(Vector3.up, n);
        return new WallFace
        {
            O = a.z < 0f ? o + Vector3.forward * len : o, N = n, A = a, Len = len,
            Perimeter = true
        };
    }

    /// <summary>
    /// Claim door openings and recorded windows on a <see cref="WallPlan"/> by wall plane and
    /// along-position, then apply the sunken-room treatment.
    /// </summary>
    private static void LvWallBits(TileBuildContext ctx, WallPlan plan)
    {
        var x0 = -ctx.HalfW + Inset; var x1 = ctx.HalfW - Inset;
        var z0 = -ctx.HalfD + Inset; var z1 = ctx.HalfD - Inset;
        foreach (var s in ctx.Spec.Doors)
        {
            // Each door centre is placed on the inset wall line of its side. Offset is a Z
            // position on West/East walls and an X position on South/North walls.
            var dc = s.Side == Side.West ? new Vector3(x0, 0f, s.Offset)
                : s.Side == Side.East ? new Vector3(x1, 0f, s.Offset)
                : s.Side == Side.South ? new Vector3(s.Offset, 0f, z0) : new Vector3(s.Offset, 0f, z1);
            foreach (var f in plan.Faces)
            {
                // rel is the along-wall distance from the face origin. For an A = -Z face it is
                // measured from the far end.
                var rel = Vector3.Dot(dc - f.O, f.A);
                if (Mathf.Abs(Vector3.Dot(dc - f.O, f.N)) < 0.3f)   // wall plane match
                    plan.ClaimWall(f, rel - 1.7f - 0.3f, rel + 1.7f + 0.3f, 0f, ctx.H);
            }
        }
        // Window claims extend 0.6 past each side of the pane. For w = 2.1 that is 1.05 + 0.6 =
        // 1.65 each way, 3.3 in total. Door claims use 1.7 + 0.3 = 2.0 each way.
        foreach (var (wp, w, _, _) in lvWindows)
        foreach (var f in plan.Faces)
        {
            var rel = Vector3.Dot(wp - f.O, f.A);
            if (Mathf.Abs(Vector3.Dot(wp - f.O, f.N)) < 0.3f)
                plan.ClaimWall(f, rel - w / 2f - 0.6f, rel + w / 2f + 0.6f, 0f, ctx.H);
        }
        // This runs after all openings are claimed, so it sees the finished plan.
        FeatureFactory.ApplySunkenRoom(ctx, plan);
    }

    private static void LvScrap(TileBuildContext ctx, params Vector3[] at)
    {
        var i = 0;
        // The index restarts at 0 on every call, so names stay unique only within one call.
        foreach (var p in at)
            ctx.Child("ScrapSpawn_" + i++ + "_General", p + Vector3.up * HbFrontEndZ, null, 0)
                .AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;
    }

    /// <summary>
    /// SPLIT_LEVEL: a living room on three floor levels joined by flights, with windows on the
    /// raised side, seating, AI nodes and scrap spawns.
    /// </summary>
    private static void BuildSplitLevel(TileBuildContext ctx)
    {
        var spec = ctx.Spec;
        float H = ctx.H, hw = ctx.HalfW, hd = ctx.HalfD;
        float x0 = -hw + Inset, x1 = hw - Inset, z0 = -hd + Inset, z1 = hd - Inset;
        const float lowY = -0.5f, upY = 0.5f;
        const float plotMinCell = PlanMinCell; float plotMaxCell = H;
        const float plotTh = PlanTh;
        // Raises WallV to at least H - lowY, the full drop from the ceiling to the sunken floor.
        ctx.WallV = Mathf.Max(ctx.WallV, H + 0.5f);

        // Entry level.
        LvFloor(ctx, -hw, -hd, -2f, hd, 0f, 0.5f);
        // Sunken middle level.
        LvFloor(ctx, -2f, -hd, 3f, hd, lowY, 0.5f);
        // Upper floor.
        LvFloor(ctx, 3f, -hd, hw, hd, upY, upY - lowY + 0.3f);
        LvFace(ctx, true, -2f, -hd, hd, lowY, 0f, Vector3.right);
        LvFace(ctx, true, 3f, -hd, hd, lowY, upY, Vector3.left);

        // pi is passed by ref, so the second loop carries on from the first loop's count instead
        // of restarting.
        var pi = 0;
        foreach (var side in new[] { Side.North, Side.South, Side.East, Side.West })
        {
            BuildPerimeterWall(ctx, side, ref pi, 0f, H,
                new List<Slot>(spec.Doors.FindAll(d => d.Side == side)));
        }
        foreach (var side in new[] { Side.North, Side.South })
        {
            // These fill the north and south strips from lowY to upY, with no doors.
            BuildPerimeterWall(ctx, side, ref pi, lowY, upY, new List<Slot>());
        }

        // The middle span's ceiling is at H, and the two side spans drop to PlanMinCell. The
        // LvFace calls below close the steps between them.
        LvCeil(ctx, -hw, -hd, -2f, hd, plotMinCell);
        LvCeil(ctx, -2f, -hd, 3f, hd, plotMaxCell);
        LvCeil(ctx, 3f, -hd, hw, hd, plotMinCell);
        LvFace(ctx, true, -2f, -hd, hd, plotMinCell, plotMaxCell, Vector3.right);
        LvFace(ctx, true, 3f, -hd, hd, plotMinCell, plotMaxCell, Vector3.left);

        // Flights between the levels.
        LvFlight(ctx, false, -2.6f, ClosetDoorW, -2f, 1f, 0f, lowY, 2, 0.42f, true);
        LvFlight(ctx, false, 1.6f, z1, 3f, -1f, upY, lowY, 4, FloodTread, false);

        // Kneewall beside the upper flight.
        foreach (var wz in new[] { 1.6f })
        {
            // The kneewall is 1.08 wide centred at x = 2.46, so it spans x 1.92 to 3.0 and ends
            // flush with the upper floor's edge. Its height of upY - lowY = 1 runs from the sunken
            // floor to the upper floor.
            var ct = new Vector3(2.46f, (lowY + upY) / 2f, wz - ShaftLip);
            ctx.Mesh(ctx.WallKey).SolidBox(ct, new Vector3(1.08f, upY - lowY, 0.14f), 0f, 1, true, false);
            ctx.Collider(ct, new Vector3(1.08f, upY - lowY, 0.14f));
        }

        // Base moulding (skirting) along each floor span's own exposed edge
        LvBase(ctx, new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1), Vector3.right, 0f,
            Side.West);
        LvBase(ctx, new Vector3(x0, 0f, z0), new Vector3(-2f, 0f, z0), Vector3.forward, 0f, Side.South);
        LvBase(ctx, new Vector3(x0, 0f, z1), new Vector3(-2f, 0f, z1), Vector3.back, 0f, Side.North);
        LvBase(ctx, new Vector3(-2f, 0f, z0), new Vector3(3f, 0f, z0), Vector3.forward, lowY);
        LvBase(ctx, new Vector3(-2f, 0f, z1), new Vector3(3f, 0f, z1), Vector3.back, lowY);
        LvBase(ctx, new Vector3(-2f, 0f, z0), new Vector3(-2f, 0f, z1), Vector3.right, lowY);
        // This stops at z = 1.5, just short of the upper flight that starts at z = 1.6.
        LvBase(ctx, new Vector3(3f, 0f, z0), new Vector3(3f, 0f, 1.5f), Vector3.left, lowY);
        // Upper floor's own south, north and far-side bases
        LvBase(ctx, new Vector3(3f, 0f, z0), new Vector3(x1, 0f, z0), Vector3.forward, upY);
        LvBase(ctx, new Vector3(3f, 0f, z1), new Vector3(x1, 0f, z1), Vector3.back, upY);
        LvBase(ctx, new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1), Vector3.left, upY);

        // Two windows in the upper floor's far wall.
        LvWindow(ctx, x1, SkWalkX, Vector3.left, upY + 0.3f, plotMinCell - plotTh, 2.1f);
        LvWindow(ctx, x1, 2.5f, Vector3.left, upY + 0.3f, plotMinCell - plotTh, 2.1f);

        StairFixture(ctx, -5f, SkLandingZ, plotMinCell, false, false, false);
        StairFixture(ctx, -5f, GateH, plotMinCell, false, false, false);
        // Fixtures over the middle span use plotMaxCell because that span's ceiling is at H.
        StairFixture(ctx, 0.5f, -3f, plotMaxCell, false, true, false);
        StairFixture(ctx, 0.5f, 3f, plotMaxCell, false, true, false);
        StairFixture(ctx, 5.6f, -0.5f, plotMinCell, false, false, false);

        var couch = HomeSeating.Couch(ctx, 2.3f, 3);
        if (couch != null && !couch.IsEmpty)
        {
            FurnitureFactory.PlaceFixed(ctx, couch, new Vector2(1.2f, -3.2f), 270f, lowY, true);
        }

        var chair = HomeSeating.Armchair(ctx);
        if (chair != null && !chair.IsEmpty)
        {
            FurnitureFactory.PlaceFixed(ctx, chair, new Vector2(x1 - 0.9f, -0.4f), 90f, upY, true);
        }

        // There is one west-wall face, inset 0.3 at each end, and its height stops 0.3 under the
        // low ceilings.
        var plan = new WallPlan { H = plotMinCell - 0.3f };
        plan.Faces.Add(LvFaceOf(new Vector3(x0, 0, z0 + 0.3f), Vector3.right, z1 - z0 - 0.6f));
        LvWallBits(ctx, plan);

        foreach (var (cx0, cx1, cy) in new[]
        {
            (-hw, -2f, 0f),
            (-2f, 3f, lowY),
            (3f, hw, upY),
        })
        {
            // mw keeps the node 0.6 plus mw from each span end. For the 5 m middle span, mw =
            // min(1.5, 1.9) = 1.5, so x falls in 0.1 to 0.9.
            var mw = Mathf.Min(1.5f, (cx1 - cx0) / 2f - 0.6f);
            // Two draws per span, always in this order, so a given Rng state reproduces the same
            // nodes.
            var ax = Mathf.Lerp(cx0 + 0.6f + mw, cx1 - 0.6f - mw, (float)ctx.Rng.NextDouble());
            var az = Mathf.Lerp(-hd + 2f, hd - 2f, (float)ctx.Rng.NextDouble());
            AiNode(ctx, new Vector3(ax, cy + 0.3f, az));
        }
        LvScrap(ctx, new Vector3(-6f, 0f, 0f),
            new Vector3(0f, lowY, ShaftBand), new Vector3(6f, upY, ShaftBand));
        Plugin.Log.LogWarning($"[HomeLevels] {ctx.Root.name}: split-level room built.");
    }

    /// <summary>
    /// SUNKEN_CORRIDOR: a corridor with a sunken middle section reached by two flights, under a
    /// gabled ceiling.
    /// </summary>
    private static void BuildPitCorridor(TileBuildContext ctx)
    {
        var spec = ctx.Spec;
        float H = ctx.H, hw = ctx.HalfW, hd = ctx.HalfD;
        float x0 = -hw + Inset, x1 = hw - Inset, z0 = -hd + Inset, z1 = hd - Inset;
        const float pcPitY = -PcDrop;
        // Same rule as the split level: WallV is at least H + PcDrop, the ceiling-to-pit-floor
        // height.
        ctx.WallV = Mathf.Max(ctx.WallV, H + PcDrop);
        LvFloor(ctx, -hw, -hd, hw, -4f, 0f, 0.5f);
        LvFloor(ctx, -hw, 4f, hw, hd, 0f, 0.5f);
        LvFloor(ctx, -hw, -4f, hw, 4f, pcPitY, 0.5f);
        LvFace(ctx, false, -4f, -hw, hw, pcPitY, 0f, Vector3.forward);
        LvFace(ctx, false, 4f, -hw, hw, pcPitY, 0f, Vector3.back);
        // Two flights out of the pit, one per side.
        LvFlight(ctx, true, x0, x1, -4f, 1f, 0f, pcPitY, 3, 0.42f, false);
        LvFlight(ctx, true, x0, x1, 4f, -1f, 0f, pcPitY, 3, 0.42f, false);

        var pi = 0;
        foreach (var side in new[] { Side.North, Side.South, Side.East, Side.West })
        {
            BuildPerimeterWall(ctx, side, ref pi, 0f, H,
                new List<Slot>(spec.Doors.FindAll(d => d.Side == side)));
        }
        // The pit's own side walls.
        foreach (var side in new[] { Side.East, Side.West })
        {
            BuildPerimeterWall(ctx, side, ref pi, pcPitY, PcDrop, new List<Slot>());
        }

        var ceil = ctx.Mesh(ctx.CeilingKey);
        var wall = ctx.Mesh(ctx.WallKey);
        foreach (var d in new[] { -1f, 1f })     // the two sloped halves of the gable
        {
            var a = new Vector3(d * x1, H, -hd);
            var b = new Vector3(d * x1, H, hd);
            var e = new Vector3(0f, H + 1.7f, -hd);
            var f = new Vector3(0f, H + 1.7f, hd);
            var n = Vector3.Cross(e - a, b - a).normalized;
            // The normal is forced downward so the slopes face into the room.
            if (n.y > 0) n = -n;
            var len = Mathf.Sqrt(x1 * x1 + 1.7f * 1.7f);   // slope length
            // U runs along the slope and V along Z, both divided by 1.2, the same scale LvCeil
            // uses.
            ceil.Quad(a, e, f, b, n,
                new Vector2(0f, -hd / 1.2f), new Vector2(len / 1.2f, -hd / 1.2f),
                new Vector2(len / 1.2f, hd / 1.2f), new Vector2(0f, hd / 1.2f));
        }
        foreach (var d in new[] { -1f, 1f })     // the gable end triangles
        {
            var y = d * z1;
            var a = new Vector3(-x1, H, y);
            var b = new Vector3(x1, H, y);
            var c = new Vector3(0f, H + 1.7f, y);
            // radal points back toward the room centre, and the winding test below makes the
            // triangle face that way.
            var radal = new Vector3(0f, 0f, -d);
            wall.AddTriangles(new[] { a, b, c }, new[] { radal, radal, radal },
                new[] { new Vector2(-x1 / 2f, H / ctx.WallV), new Vector2(x1 / 2f, H / ctx.WallV), new Vector2(0f, (H + 1.7f) / ctx.WallV) },
                Vector3.Dot(Vector3.Cross(b - a, c - a), radal) > 0 ? new[] { 0, 1, 2 } : new[] { 0, 2, 1 });
        }
        // A single flat collider at the eave height H covers the whole W×D footprint. The gabled
        // space above it has no collider.
        ctx.Collider(new Vector3(0f, H + 0.06f, 0f), new Vector3(spec.W, 0.12f, spec.D), 0f, null);

        // Gable window at the north end.
        LvWindow(ctx, 0f, z1, Vector3.back, 3.75f, H + 1.15f, 1.6f);
        // Two tall windows in the west wall over the pit.
        LvWindow(ctx, x0, -1.9f, Vector3.right, pcPitY + 0.5f, H - 0.5f, 1.5f);
        LvWindow(ctx, x0, 1.9f, Vector3.right, pcPitY + 0.5f, H - 0.5f, 1.5f);

        LvBase(ctx, new Vector3(x0, 0f, z0), new Vector3(x0, 0f, -4f), Vector3.right, 0f,
            Side.West);
        LvBase(ctx, new Vector3(x1, 0f, z0), new Vector3(x1, 0f, -4f), Vector3.left, 0f, Side.East);
        LvBase(ctx, new Vector3(x0, 0f, 4f), new Vector3(x0, 0f, z1), Vector3.right, 0f,
            Side.West);
        LvBase(ctx, new Vector3(x1, 0f, 4f), new Vector3(x1, 0f, z1), Vector3.left, 0f, Side.East);
        LvBase(ctx, new Vector3(x0, 0f, -4f), new Vector3(x0, 0f, 4f), Vector3.right, pcPitY);
        LvBase(ctx, new Vector3(x1, 0f, -4f), new Vector3(x1, 0f, 4f), Vector3.left, pcPitY);
        LvBase(ctx, new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z0), Vector3.forward, 0f,
            Side.South);
        LvBase(ctx, new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1), Vector3.back, 0f, Side.North);

        // Ceiling cans following the gable slope.
        float CeilAt(float px, float pz) => H + 1.7f * (1f - Mathf.Abs(px) / x1);
        // CeilAt is H at |x| = x1 and H + 1.7 at the ridge. Its slope is 1.7 / x1 on each side.
        foreach (var (cx, cz, suffix) in new[]
        {
            (-1.1f, -8f, ""), (1.1f, -2.5f, "_dz"),
            (-1.1f, 2.5f, "_dz"), (1.1f, 8f, "")
        })
        {
            LvSlopedCan(ctx, cx, cz, CeilAt, suffix);
        }

        var chair = HomeSeating.Armchair(ctx);
        if (chair != null && !chair.IsEmpty)
        {
            FurnitureFactory.PlaceFixed(ctx, chair, new Vector2(x1 - PcDrop, 0.6f), 90f, pcPitY, true);
        }

        var plan = new WallPlan { H = H - 0.3f };
        // The west face covers only z 4.3 to z1 - 0.3, north of the pit. The east face (A = +Z)
        // covers -z1 + 0.3 to -4.3, south of it.
        plan.Faces.Add(LvFaceOf(new Vector3(x0, 0f, 4f + 0.3f), Vector3.right,
            z1 - 4f - 0.6f));
        plan.Faces.Add(LvFaceOf(new Vector3(x1, 0f, -z1 + 0.3f), Vector3.left,
            z1 - 4f - 0.6f));
        LvWallBits(ctx, plan);

        // Nodes step every 5 m along the centre line. Inside |z| < 4 they drop to the pit floor.
        for (var z = -hd + 1.2f; z < hd - 0.6f; z += 5f)
        {
            if (Mathf.Abs(Mathf.Abs(z) - 4f) < ClosetDoorW) continue;   // no node stranded mid-flight
            AiNode(ctx, new Vector3(0f, (Mathf.Abs(z) < 4f ? pcPitY : 0f) + 0.3f, z));
        }
        LvScrap(ctx, new Vector3(-1f, pcPitY, -1f), new Vector3(0f, 0f, 8.5f));
        Plugin.Log.LogWarning($"[HomeLevels] {ctx.Root.name}: sunken corridor built.");
    }

    /// <summary>
    /// DEAD_BALCONY: a room with a railed ledge along its +Z wall that carries a fake house door.
    /// </summary>
    private static void BuildDeadBalcony(TileBuildContext ctx)
    {
        var spec = ctx.Spec;
        float H = ctx.H, hw = ctx.HalfW, hd = ctx.HalfD;
        float x0 = -hw + Inset, x1 = hw - Inset, z0 = -hd + Inset, z1 = hd - Inset;
        var wall = ctx.Mesh(ctx.WallKey);

        LvFloor(ctx, -hw, -hd, hw, hd, 0f, 0.5f);
        var pi = 0;
        foreach (var side in new[] { Side.North, Side.South, Side.East, Side.West })
        {
            BuildPerimeterWall(ctx, side, ref pi, 0f, H,
                new List<Slot>(spec.Doors.FindAll(d => d.Side == side)));
        }
        LvCeil(ctx, -hw, -hd, hw, hd, H);

        // The ledge sits along the +Z wall, its top at 3.2.
        var lede = z1 - DbLedgeD;                  // ledge inner edge
        var uBot = 0.3f;                           // support slab thickness
        // The slab spans 2.9 to 3.2, and the box below adds 2.75 to 2.9. That is why the riser
        // face starts at 3.2 - 0.3 - 0.15 = 2.75.
        wall.SolidBox(new Vector3(0f, 3.2f - uBot / 2f, (lede + z1) / 2f),
            new Vector3(x1 - x0, uBot, DbLedgeD), 0f, 2, false, true);
        ctx.Collider(new Vector3(0f, 3.2f - uBot / 2f, (lede + z1) / 2f),
            new Vector3(x1 - x0, uBot, DbLedgeD));
        ctx.Mesh(ctx.FloorKey).FlatRect(x0, lede, x1, z1, 3.2f, true, FloorUv(ctx));
        // Free-edge riser + underside.
        LvFace(ctx, false, lede, x0, x1, 3.2f - uBot - 0.15f, 3.2f, Vector3.back);
        wall.SolidBox(new Vector3(0f, 3.2f - uBot - 0.075f, (lede + z1) / 2f),
            new Vector3(x1 - x0, 0.15f, DbLedgeD), 0f, 2, false, true);
        // Railing: chest bar with a cap, a foot bar, spindles every 0.22m, and posts at both
        // ends and in the middle.
        var lL = new Vector3(x0 + 0.08f, 3.2f, lede + 0.08f);
        var lR = new Vector3(x1 - 0.08f, 3.2f, lede + 0.08f);
        Geo.Bar(wall, lL + Vector3.up, lR + Vector3.up, 0.1f, 0.07f);          // chest bar
        Geo.Bar(wall, lL + Vector3.up * 1.045f, lR + Vector3.up * 1.045f, 0.13f, 0.025f);
        Geo.Bar(wall, lL + Vector3.up * 0.12f, lR + Vector3.up * 0.12f, 0.07f, 0.06f);   // foot bar
        {
            // At least one segment is used. Spindles go only at interior points k = 1 to nSp - 1,
            // since the posts take the ends. A 10 m rail gives 45 segments and 44 spindles.
            var nSp = Mathf.Max(1, Mathf.RoundToInt((lR.x - lL.x) / 0.22f));
            for (int k = 1; k < nSp; k++)
                Geo.Spindle(wall, Vector3.Lerp(lL, lR, (float)k / nSp), 3.35f, 4.165f, 0.022f);
        }
        foreach (var p in new[] { lL, lR, (lL + lR) / 2f })        // posts + caps
        {
            wall.SolidBox(p + Vector3.up * 0.58f, new Vector3(0.12f, 1.16f, 0.12f), 0f, 1, true, false);
            wall.SolidBox(p + Vector3.up * 1.18f, new Vector3(0.17f, 0.04f, 0.17f), 0f, 1, true, false);
        }
        // SoundClear is set only for the railing collider and reset right after, so later
        // colliders do not carry it.
        ctx.SoundClear = true;
        ctx.Collider((lL + lR) / 2f + Vector3.up * 0.55f, new Vector3(lR.x - lL.x, 1.1f, 0.15f));
        ctx.SoundClear = false;

        // Fake house door on the ledge's back wall.
        var far = new WallFace
        {
            O = new Vector3(x0, 3.2f, z1), N = Vector3.back, A = Vector3.right,
            Len = x1 - x0, Perimeter = true
        };
        // The door sits 62% along the back wall, minus 0.7. For an 11 m span that is 6.82 - 0.7 =
        // 6.12 from x0.
        FeatureFactory.FakeHouseDoor(ctx, far, (x1 - x0) * 0.62f - 0.7f);
        StairFixture(ctx, -3f, z1 - 1.1f, 3.2f - uBot - PlanTh, false, false, false);
        // The renaming below must run after both under-ledge fixtures exist and before the ceiling
        // fixtures are added. It matches names like LightAnchor_S54 when z1 - 1.1 = 5.4.
        StairFixture(ctx, 3f, z1 - 1.1f, 3.2f - uBot - PlanTh, false, false, false);
        // Suffix the light anchors of the two fixtures under the ledge.
        foreach (var t in ctx.Root.GetComponentsInChildren<Transform>(true))
            if (t.name == "LightAnchor_S" + Mathf.RoundToInt((z1 - 1.1f) * 10f))
                t.name += "_dz";
        LvWindow(ctx, x1, -1.2f, Vector3.left, 1.6f, H - 0.9f, 2f);

        LvBase(ctx, new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1), Vector3.right, 0f,
            Side.West);
        LvBase(ctx, new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1), Vector3.left, 0f, Side.East);
        LvBase(ctx, new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z0), Vector3.forward, 0f,
            Side.South);
        LvBase(ctx, new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1), Vector3.back, 0f, Side.North);
        foreach (var (skA, skD) in new[] { (-2.8f, -2.8f), (2.8f, -2.8f), (-2.8f, 1.6f), (2.8f, 1.6f) })
            StairFixture(ctx, skA, skD, H, false, true, false);

        // Couch on the main floor.
        var couch = HomeSeating.Couch(ctx, 2.3f, 3);
        if (couch != null && !couch.IsEmpty)
        {
            FurnitureFactory.PlaceFixed(ctx, couch, new Vector2(0f, -1.8f), 0f, 0f, true);
        }

        // Plan height 3 keeps claims under the ledge slab, whose underside is at 2.75.
        var plan = new WallPlan { H = 3f };
        plan.Faces.Add(LvFaceOf(new Vector3(x0, 0f, z0 + 0.3f), Vector3.right, z1 - z0 - 0.6f));
        plan.Faces.Add(LvFaceOf(new Vector3(x1, 0f, z0 + 0.3f), Vector3.left, z1 - z0 - 0.6f));
        LvWallBits(ctx, plan);
        // There is a 6 m grid on the main floor only, and no nodes go on the ledge.
        for (var x = -hw + 2f; x < hw - 1.5f; x += 6f)
        for (var z = -hd + 2f; z < hd - 1.5f; z += 6f)
        {
            if (Mathf.Abs(x) < BlastDoorW && Mathf.Abs(z + BlastDoorW) < 1.2f) continue; // keep gap mouth open
            AiNode(ctx, new Vector3(x, 0.3f, z));
        }
        LvScrap(ctx, new Vector3(-4f, 0f, 4f), new Vector3(4f, 0f, -4f));
        Plugin.Log.LogWarning($"[HomeLevels] {ctx.Root.name}: dead balcony room built.");
    }

    /// <summary>A wall bracket holding one end of a rail (brass, 3 tubes).</summary>
    private static void WallBracket(TileBuildContext ctx, Vector3 wallPt, Vector3 railPt)
    {
        var m = ctx.Mesh("home_brass");
        // The arm starts at 0.010, inside the 0.012 plate, so the two overlap. Offsets are along
        // +X, so the wall is assumed to face +X.
        m.Tube(wallPt, wallPt + Vector3.right * 0.012f, 0.030f, 10, true);   // wall plate tube
        m.Tube(wallPt + Vector3.right * 0.010f, new Vector3(railPt.x, wallPt.y, railPt.z),
            0.008f, 6, true);
        m.Tube(new Vector3(railPt.x, wallPt.y, railPt.z), railPt, 0.008f, 6, true);       // down to the rail
    }
}
