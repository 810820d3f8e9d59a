using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0;

/// <summary>Optional room features: dressing that is placed only when a room's
/// <see cref="PrRoomSpec"/> carries matching tags.</summary>
internal static partial class FeatureFactory
{
    /// <summary>A walkable plank from <paramref name="lo"/> to <paramref name="hi"/>,
    /// <paramref name="w"/> wide, with a thin box collider; its renderer only casts shadows.</summary>
    private static void DivingSlope(TileBuildContext ctx, Vector3 lo, Vector3 hi, float w)
    {
        Vector3 d = hi - lo;
        var go = ctx.Child("BR_DivingSlope", (lo + hi) / 2f);
        // LookRotation aims local +z from lo to hi, so the quad and collider below lie along local
        // z with length len.
        go.transform.localRotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        float len = d.magnitude;
        var col = go.AddComponent<BoxCollider>();
        // A centre 0.03 down with 0.06 height puts the collider's top on the plank surface at
        // local y = 0.
        col.center = new Vector3(0f, -0.03f, 0f);
        col.size = new Vector3(w, 0.06f, len);
        var b = new MeshBuilder();
        b.Quad(new Vector3(-w / 2f, 0f, -len / 2f), new Vector3(-w / 2f, 0f, len / 2f),
            new Vector3(w / 2f, 0f, len / 2f), new Vector3(w / 2f, 0f, -len / 2f), Vector3.up,
            Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(b.ToMesh("BR_DivingSlope"));
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = MaterialLibrary.Get("pr_mosaic");
        // The plank casts a shadow but is not drawn itself.
        r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        r.receiveShadows = false;
    }

    /// <summary>The ceiling grid: a 3 x 4 grid of fixtures, where some cells get a dead panel
    /// disc in trim instead, always leaving at least four lamps lit.</summary>
    private static void DivingCeilingLights(TileBuildContext ctx)
    {
        float hx = ctx.HalfW - 0.1f, hz = ctx.HalfD - 0.1f;
        // The whole ceiling is kept free of the standard panels.
        ctx.NoPanelZones.Add(Rect.MinMaxRect(-ctx.HalfW, -ctx.HalfD, ctx.HalfW, ctx.HalfD));
        var b = ctx.Biome;
        // The 0.2 floor keeps dead discs at least 0.1 in radius.
        float ps = Mathf.Max(.2f, b.PanelSize);
        // For example, HalfW 6 gives hx 5.9 and fixtures at x = -2.82, 0, 2.82.
        var xs = new[] { -(hx - 1.2f) * .6f, 0f, (hx - 1.2f) * .6f };
        // The four rows are evenly spaced .48 of (hz - 1.2) apart, symmetric about z = 0.
        var zs = new[] { -(hz - 1.2f) * .72f, -(hz - 1.2f) * .24f, (hz - 1.2f) * .24f, (hz - 1.2f) * .72f };
        int laid = 0;
        int idx = 0; int total = xs.Length * zs.Length;
        foreach (var z in zs) foreach (var x in xs)
        {
            // A cell may go dark only while more cells remain than lamps still owed. With 12 cells
            // and none laid, the ninth cell leaves 4 remaining, and 4 > 4 fails, so the last four
            // are all lamps.
            bool deadPanel = total - idx > 4 - laid && ctx.Chance(.5f);
            idx++;
            if (deadPanel)
            {
                ctx.Mesh(b.DeadPanelKey).Disc(x, z, ctx.H - .012f, ps / 2f, 20, true);
                ctx.Mesh(b.TrimKey).Ring(x, z, ctx.H - .008f, ps / 2f, ps / 2f + .07f, 20, true);
            }
            else
            {
                TileFactory.StairFixture(ctx, x, z, ctx.H);
                laid++;
            }
        }
    }

    /// <summary>A dropped soffit ring round the room's edge: 1.2m bands of the ceiling material,
    /// registered as soffits and kept free of panels, each with a row of small dead-panel discs
    /// on its underside.</summary>
    private static void DivingSoffitRing(TileBuildContext ctx)
    {
        float hx = ctx.HalfW - 0.1f, hz = ctx.HalfD - 0.1f, band = ctx.H;
        var ceil = ctx.Mesh(ctx.CeilingKey);
        var trim = ctx.Mesh(ctx.Biome.DeadPanelKey);
        // The two x-edge bands run the full depth, and the two z-edge bands fit between them, so
        // corners are not doubled.
        foreach (var r in new[] {
            Rect.MinMaxRect(-hx, -hz, -hx + 1.2f, hz),
            Rect.MinMaxRect(hx - 1.2f, -hz, hx, hz),
            Rect.MinMaxRect(-hx + 1.2f, hz - 1.2f, hx - 1.2f, hz),
            Rect.MinMaxRect(-hx + 1.2f, -hz, hx - 1.2f, -hz + 1.2f) })
        {
            ceil.SolidBox(new Vector3(r.center.x, band - .2f, r.center.y), new Vector3(r.width, Tread, r.height), 0f, 2f, false, true);
            // The soffit footprint is padded 0.1 on each side and registered at band - Tread.
            ctx.Soffits.Add((Rect.MinMaxRect(r.xMin - .1f, r.yMin - .1f, r.xMax + .1f, r.yMax + .1f), band - Tread));
            // The TbSlab padding keeps standard panels off the soffit's edge.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(r.xMin - TbSlab, r.yMin - TbSlab, r.xMax + TbSlab, r.yMax + TbSlab));
            // 2.4m cells along each band.
            bool across = r.height > r.width;
            float len = across ? r.height : r.width;
            // There is at least one disc even on a band shorter than 2.4. An 11.8m band gives
            // floor(4.92) = 4 cells, with discs at t = .125, .375, .625, .875.
            int cells = Mathf.Max(1, Mathf.FloorToInt(len / 2.4f));
            for (int i = 0; i < cells; i++)
            {
                float t = (i + .5f) / cells;
                float x = across ? r.center.x : Mathf.Lerp(r.xMin, r.xMax, t);
                float z = across ? Mathf.Lerp(r.yMin, r.yMax, t) : r.center.y;
                trim.Disc(x, z, band - Tread - DecalLift, .1f, 12, true);
            }
        }
    }

    /// <summary>The outer (+x, +z) corner as a curved wall: sixteen flat-shaded quads with
    /// arc-length UVs, a stepped run of colliders behind the arc, the corner blocked on the grid
    /// and the straight walls it replaces claimed.</summary>
    private static void DivingCurvedCorner(TileBuildContext ctx, WallPlan plan)
    {
        float hx = ctx.HalfW - 0.1f, hz = ctx.HalfD - 0.1f, H = ctx.H;
        var c = new Vector3(hx - BeamY0, 0f, hz - BeamY0);      // the corner's centre
        // Points run from (hx, hz - BeamY0) at i = 0 to (hx - BeamY0, hz) at i = 16, at radius
        // BeamY0 round c, so the arc meets both walls flush.
        Vector3 P(int i) { float th = (i) / 16f * Mathf.PI / 2f; return c + new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * BeamY0; }
        var b = ctx.Mesh(ctx.WallKey);
        // UVs run 2m per unit, and acc carries arc length forward so the texture continues across
        // segments.
        float uvW = 2f; float acc = 0f;
        for (int i = 0; i < 16; i++)
        {
            Vector3 p0 = P(i), p1 = P(i + 1);
            var n = (c - (p0 + p1) / 2f).normalized;     // flat-shaded: each segment its own
            float L = Vector3.Distance(p0, p1);
            b.Quad(p0, p0 + Vector3.up * H, p1 + Vector3.up * H, p1, n,       // normal, facing
                new Vector2(acc / uvW, 0f), new Vector2(acc / uvW, H / uvW),  //   into the room
                new Vector2((acc + L) / uvW, H / uvW), new Vector2((acc + L) / uvW, 0f));
            acc += L;
        }
        for (int i = 0; i < 6; i++)                          // the colliders behind the arc
        {
            float x0 = hx - BeamY0 + i * BeamY0 / 6f, x1 = x0 + BeamY0 / 6f;
            float q = Mathf.Max(x0 - c.x, 0f);
            // zOut is the arc's z at the strip's low-x edge, its highest point over that strip, so
            // each box lies wholly behind the curve. The Max keeps the root's argument
            // non-negative against rounding. The first strip has q = 0 and zOut = hz, so it is
            // only 0.1 deep.
            float zOut = c.z + Mathf.Sqrt(Mathf.Max(0f, BeamY0 * BeamY0 - q * q));
            var size = new Vector3(x1 - x0, H, hz + .1f - zOut);
            ctx.Collider(new Vector3((x0 + x1) / 2f, H / 2f, zOut + size.z / 2f), size);
        }
        // The blocked square covers the corner to the arc's centre, plus 0.2 each side.
        ctx.Grid.Mark(Rect.MinMaxRect(hx - BeamY0 - .2f, hz - BeamY0 - .2f, hx + .2f, hz + .2f), Cell.Blocked);
        foreach (var f in plan.Faces)
            // Only the +x and +z walls are claimed.
            if (f.Perimeter && (f.N.x < -.9f || f.N.z < -.9f))
            {
                float cut = f.Lateral(new Vector3(hx, 0f, hz));     // the rect's far corner
                float far = f.Lateral(f.N.x < -.9f ? new Vector3(hx, 0f, hz - BeamY0 - TbSlab)
                                                    : new Vector3(hx - BeamY0 - TbSlab, 0f, hz));
                // The Lateral values of the true corner and of a point TbSlab past where the arc
                // meets this wall bound the claim. Min/Max make this hold whichever way the face
                // runs, and the claim is clamped to 0..f.Len.
                plan.ClaimWall(f, Mathf.Max(0f, Mathf.Min(cut, far)), Mathf.Min(f.Len, Mathf.Max(cut, far)), 0f, H);
            }
    }

    /// <summary>The columns: three corrugated trunks along the +x wall, each with two dark
    /// cuffs, a vent, a collider and a blocked cell.</summary>
    private static void DivingColumns(TileBuildContext ctx)
    {
        // The .32-radius trunk stands PanelLift off the wall line at HalfW - .1.
        float x = ctx.HalfW - .1f - .32f - PanelLift;
        var trunk = ctx.Mesh("pr_column"); var trim = ctx.Mesh(GapKey);
        // Trunks are .66 apart, just over the .64 collider width, so the colliders don't overlap.
        foreach (float z in new[] { 4.3f, 4.96f, 5.62f })
        {
            var p = new Vector3(x, 0f, z);
            CorrugatedColumn(trunk, p, ctx.H, .32f);
            foreach (float y in new[] { ctx.H - .9f, ctx.H - .75f })
                trim.Tube(p + Vector3.up * y, p + Vector3.up * (y + .05f), .34f, 14, true);
            ColumnVent(ctx, p, .32f, ctx.H - .55f);
            ctx.Collider(p + Vector3.up * (ctx.H / 2f), new Vector3(.64f, ctx.H, .64f));
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(p.x, p.z, .52f, .52f), Cell.Blocked);
        }
    }

    /// <summary>Each <see cref="Platform"/> gets a yellow-tile top and two table groups along
    /// its middle line.</summary>
    private static void DivingTerrace(TileBuildContext ctx)
    {
        foreach (var p in ctx.Spec.Platforms)
        {
            // Platform edges are clamped to .1 inside the room; the tile sits 4mm above the
            // platform.
            float px0 = Mathf.Max(p.X0, -ctx.HalfW + .1f), px1 = Mathf.Min(p.X1, ctx.HalfW - .1f);
            float pz0 = Mathf.Max(p.Z0, -ctx.HalfD + .1f), pz1 = Mathf.Min(p.Z1, ctx.HalfD - .1f);
            ctx.Mesh("pr_yellow_tile").FlatRect(px0, pz0, px1, pz1, p.Height + .004f, true, 2f);
            foreach (float z in new[] { .25f, .75f })
                TableGroupPieces(ctx, new Vector2(Mathf.Lerp(px0, px1, z), (pz0 + pz1) / 2f), p.Height);
        }
    }

    /// <summary>Tag-gated structure: the moat island, the bleacher deck, the statue plinth.</summary>
    private static void PoolroomsNewStructure(TileBuildContext ctx, WallPlan plan)
    {
        var tags = ctx.Spec.Tags;
        if (tags.Contains("moat")) MoatIsland(ctx, plan);
        if (tags.Contains("bleachers")) Bleachers(ctx);
        if (tags.Contains("statue")) StatuePlinth(ctx);
    }

    /// <summary>Tag-gated dressing: showers, a wet-floor sign, lockers with tiled benches, vines
    /// on colonnade blocks, a lifeguard chair and loungers by the pool.</summary>
    private static void PoolroomsNewDressing(TileBuildContext ctx, WallPlan plan)
    {
        var tags = ctx.Spec.Tags;
        if (tags.Contains("showers")) Showers(ctx, plan);
        // This is not tag-gated: every room reaching here rolls 50% for the sign.
        if (ctx.Chance(.5f)) WetFloorSign.Place(ctx);
        if (tags.Contains("lockers"))
        {
            PoolLockers(ctx, plan, ctx.RangeInt(2, 5));
            TiledBench(ctx, new Vector3(0f, 0f, -1.2f), ctx.Range(3f, PlatX), 0f);
            if (ctx.Chance(.6f)) TiledBench(ctx, new Vector3(0f, 0f, 1.8f), ctx.Range(2.5f, 4f), 0f);
        }
        if (tags.Contains("colonnade"))
            foreach (var col in ctx.Spec.Blocks)
                if (ctx.Chance(.35f))
                {
                    var wall = new Vector3(col.x, 0f, col.y - col.w / 2f);
                    Vines(ctx, wall, Vector3.right, Vector3.back, col.z, ctx.H - PanelLift, ctx.Range(.8f, 1.8f));
                }
        if (tags.Contains("pool"))
        {
            // && binds tighter than ||. A "lifeguard" tag always tries a chair; "large" tries one
            // half the time.
            if (tags.Contains("lifeguard") || tags.Contains("large") && ctx.Chance(.5f)) LifeguardChair(ctx);
            // 40% of the time there are no loungers; otherwise RangeInt(2, 4) of them.
            for (int i = ctx.Chance(.6f) ? ctx.RangeInt(2, 4) : 0; i > 0; i--)
                WallPiece(ctx, plan, PoolroomsPieces.Lounger(ctx), SkylightWell, 90f);
        }
    }

    /// <summary>Showers along the +z wall: five pipes bent down to heads on brackets, two wall
    /// plates each and a floor drain; the wall behind is claimed and a tiled bench set out.</summary>
    private static void Showers(TileBuildContext ctx, WallPlan plan)
    {
        float half = ctx.HalfD, zIn = half - .1f;
        var metal = ctx.Mesh(MetalKey);
        foreach (float x in new[] { -4.8f, -2.4f, 0f, 2.4f, 4.8f })
        {
            var tube = new List<Vector3> { new(x, 1.0f, zIn - .04f), new(x, 2.05f, zIn - .04f) };
            tube.AddRange(MeshBuilder.Bend(new Vector3(x, 2.05f, zIn - .04f), Vector3.up, Vector3.back, .08f, 6));
            tube.Add(new Vector3(x, 2.13f, zIn - .36f));
            metal.SweepTube(tube, .014f, 8, true, false);
            var shoulder = new Vector3(x, 2.1f, zIn - .4f);     // the shower head
            metal.Tube(shoulder + new Vector3(0, PanelLift, PanelLift), shoulder - new Vector3(0, PanelLift, PanelLift), .085f, 16, true);
            ctx.Mesh(GapKey).Disc(shoulder.x, shoulder.z - PanelLift, shoulder.y - .021f, .07f, 14, true);
            foreach (float dx in new[] { PoolSurface, .18f })   // the two wall plates with their taps
            {
                var plate = new Vector3(x + dx, 1.15f, zIn);
                metal.Tube(plate, plate + Vector3.back * .03f, .04f, 12, true);
                metal.Tube(plate + Vector3.back * .03f, plate + Vector3.back * .07f, .012f, 8, true);
                metal.Tube(plate + Vector3.back * .07f + Vector3.left * .04f, plate + Vector3.back * .07f + Vector3.right * .04f, .008f, 6, true);
            }
            ctx.Mesh(VoidKey).Disc(x, zIn - 1f, .004f, .06f, 12, false);
            metal.Ring(x, zIn - 1f, .005f, .06f, .08f, 12, false);
        }
        foreach (var f in plan.Faces)                                   // claim the shower wall
            if (Mathf.Min(f.Point(0, 0, 0).z, f.Point(f.Len, 0, 0).z) > half - 2.4f) plan.ClaimWall(f, 0, f.Len, 0, ctx.H);
        TiledBench(ctx, new Vector3(0f, 0f, -1.5f), ctx.Range(3f, PlatX), 0f);
    }

    /// <summary>A tiled bench: a 45cm wall-tiled block of the given length along x (turned by
    /// <paramref name="yaw"/>) with a trim cap, skipped unless its footprint is walkable.
    /// <paramref name="c"/> is the bench's foot.</summary>
    private static void TiledBench(TileBuildContext ctx, Vector3 c, float len, float yaw)
    {
        var size = new Vector3(len, DivingRimH, DivingRimH);
        var yc = c + Vector3.up * (size.y / 2f);
        var rot = Quaternion.Euler(0, yaw, 0);
        // The extents are the x and z spans of the turned length plus DivingRimH. At yaw 0, a 3m
        // bench needs 3 + DivingRimH by DivingRimH.
        var r = OccupancyGrid.RectFromCenter(c.x, c.z, Mathf.Abs((rot * Vector3.right).x) * len + DivingRimH,
            Mathf.Abs((rot * Vector3.right).z) * len + DivingRimH);
        // This is checked before anything is built, so a refused bench leaves no mesh, collider or
        // mark.
        if (!ctx.Grid.IsWalkable(r)) return;
        ctx.Mesh(ctx.WallKey).SolidBox(yc, size, yaw, 2f, true, false);
        ctx.Mesh("home_trim").SolidBox(yc + Vector3.up * (size.y / 2f + .01f), new Vector3(len + .04f, .03f, .49f), yaw, 1f, true, true);
        ctx.Collider(yc, size, yaw);
        ctx.Grid.Mark(r, Cell.Blocked);
    }

    /// <summary>Bleachers: four rising wall-tiled steps against the +z wall, each with a floor
    /// top, a trim nosing and a floor-tagged collider; a plastic chair faces them.</summary>
    private static void Bleachers(TileBuildContext ctx)
    {
        float hx = ctx.HalfW - 0.1f, hz = ctx.HalfD - 0.1f;
        // This leaves .6 clear at each x end.
        float band = 2 * hx - 1.2f;
        for (int i = 0; i < 4; i++)
        {
            // Each step runs from z0 back to the wall, so lower steps are deeper: (4 - i) treads
            // of L0SoffitDrop, with heights from BeamT to 4 BeamT.
            float z0 = hz - (4 - i) * L0SoffitDrop, h = (i + 1) * BeamT;
            var o = new Vector3(0f, h / 2f, (z0 + hz) / 2f);
            var sz = new Vector3(band, h, hz - z0);
            ctx.Mesh(ctx.WallKey).BoxSides(o, sz, ctx.WallV);
            // Only the exposed tread gets a top; the rest is under the next step.
            ctx.Mesh(ctx.FloorKey).FlatRect(-band / 2f, z0, band / 2f, z0 + L0SoffitDrop, h, true, 2f);
            ctx.Mesh("home_trim").SolidBox(new Vector3(0f, h + .012f, z0 + .03f), new Vector3(band, .025f, .06f), 0f, 1f, true, true);
            TileFactory.SafeTag(ctx.Collider(o, sz).gameObject, ctx.Biome.FloorTag);
        }
        ctx.Grid.Mark(Rect.MinMaxRect(-band / 2 - .2f, hz - 3.4f - TbSlab, band / 2 + .2f, ctx.HalfD), Cell.Blocked);
        FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.PlasticChair(ctx),
            new Vector2(ctx.Range(-1.5f, 1.5f), -ctx.HalfD * .35f), ctx.Range(-15f, 15f), 0f, true);
    }

    /// <summary>A hot tub on an island in a moat: a wall-tiled ring round a water-filled basin
    /// with coping, an up-light, three steps and a rail on one side, loungers either side and a
    /// towel bench; the surrounding pool is filled and coped too.</summary>
    private static void MoatIsland(TileBuildContext ctx, WallPlan plan)
    {
        var moat = Rect.MinMaxRect(-2.5f, -2f, 3.5f, 3f);
        var c = moat.center;
        var tub = new Rect(c.x - 1.3f, c.y - 1.3f, 2.6f, 2.6f);
        var pool = new Rect(tub.xMin + RiseH, tub.yMin + RiseH, 2.12f, 2.12f);
        var w = ctx.Mesh(ctx.WallKey);
        const float soft = 2f;
        // The z-edge walls run the full 2.6; the x-edge walls start RiseH in, so the four don't
        // overlap.
        foreach (var r in new[] { new Rect(tub.xMin, tub.yMin, 2.6f, RiseH),
                new Rect(tub.xMin, tub.yMax - RiseH, 2.6f, RiseH),
                new Rect(tub.xMin, tub.yMin + RiseH, RiseH, 2.12f),
                new Rect(tub.xMax - RiseH, tub.yMin + RiseH, RiseH, 2.12f) })
        {
            var s = new Vector3(r.center.x, OutpostWall, r.center.y);
            var size = new Vector3(r.width, .7f, r.height);
            w.SolidBox(s, size, 0f, soft, false, false);
            SafeCollider(ctx, s, size);
        }
        ctx.Mesh("pr_tile_floor").FlatRect(pool.xMin, pool.yMin, pool.xMax, pool.yMax, .02f, true, 2f);
        PoolWaterAt(ctx, pool, .68f, .6f);
        foreach (var r in new[] { tub, pool })
            CopingAlong(ctx, new List<Vector3>
                { new(r.xMin, .7f, r.yMin), new(r.xMax, .7f, r.yMin), new(r.xMax, .7f, r.yMax), new(r.xMin, .7f, r.yMax) });
        var glow = ctx.Child("PrPoolGlow", new Vector3(c.x, .25f, c.y));
        // This aims the light straight up from .25 inside the basin.
        glow.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
        var light = glow.AddComponent<PrLight>(); light.Kind = 1; light.Angle = 165f;
        light.Lumens = 520f; light.Range = ctx.H + 2f; light.Colour = new Color(.62f, .9f, 1f);
        // The steps go on one of the tub's z edges.
        bool east = ctx.Chance(.5f);
        // With east, the steps sit on the yMin edge and run out toward -z; otherwise they sit on
        // yMax toward +z.
        float zEdge = east ? tub.yMin : tub.yMax, sign = east ? -1f : 1f;
        var yellow = ctx.Mesh(ctx.WallKey);
        for (int i = 0; i < 3; i++)
        {
            // Heights are .175, .35 and .525 (quarters of the .7 rim), and depths are 3, 2 and 1
            // TbSlab, so the lowest step is deepest.
            float h = .7f * (i + 1) / 4, z0 = TbSlab * (3 - i);
            var o = new Vector3(c.x, h / 2f, zEdge + sign * z0 / 2f);
            var sz = new Vector3(1.1f, h, z0);
            yellow.SolidBox(o, sz, 0f, soft, false, false);
            SafeCollider(ctx, o, sz);
        }
        // one rail over the steps
        var metal = ctx.Mesh(MetalKey);
        float ladderEdge = c.x + .66f;
        // The rail rises .95 out, crosses the rim at 1.45 and drops inside to .7, .18 past the
        // edge.
        metal.SweepTube(new List<Vector3>{ new(ladderEdge, 0.00f, zEdge + sign * .95f), new(ladderEdge, 0.95f, zEdge + sign * .95f),
            new(ladderEdge, 1.45f, zEdge + sign * .05f), new(ladderEdge, 1.45f, zEdge - sign * .18f), new(ladderEdge, .7f, zEdge - sign * .18f) }, .022f, 10, false, true);
        ctx.Grid.Mark(new Rect(tub.xMin - Tread, Mathf.Min(zEdge, zEdge + sign * 1.3f) - .1f, 3.4f, 4.2f), Cell.Blocked);
        // Loungers sit halfway between the moat and tub x edges: -1.65 and 2.65 for this moat.
        FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Lounger(ctx), new Vector2((moat.xMin + tub.xMin) / 2, c.y), ctx.Chance(.5f) ? 0f : 180f, 0f, true);
        FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Lounger(ctx), new Vector2((moat.xMax + tub.xMax) / 2, c.y), ctx.Chance(.5f) ? 0f : 180f, 0f, true);
        // The towel bench goes on the z side opposite the steps.
        var facing = east ? (tub.yMax + moat.yMax) / 2 : (tub.yMin + moat.yMin) / 2;
        FurnitureFactory.PlaceFixed(ctx, PoolPieces.TowelBench(ctx), new Vector2(c.x, facing), east ? 180f : 0f, 0f, true);
        ctx.Grid.Mark(moat, Cell.Blocked);
        PoolWaterAt(ctx, Rect.MinMaxRect(-5.5f, -5f, 6f, 5.5f), 0f, .7f);
        // Coping at -.02 outlines both the outer pool and the moat.
        foreach (var r in new[] { Rect.MinMaxRect(-5.5f, -5f, 6f, 5.5f), moat })
            CopingAlong(ctx, new List<Vector3>
                { new(r.xMin, -.02f, r.yMin), new(r.xMax, -.02f, r.yMin), new(r.xMax, -.02f, r.yMax), new(r.xMin, -.02f, r.yMax) });
        Plugin.Log.LogInfo($"[Poolrooms] {ctx.Root.name}: moat island, a raised hot tub.");
    }

    /// <summary>A plinth under the statue: a 60cm wall-tiled block with a trim cap and a
    /// floor-tagged collider, and a ceiling can light just in front of it.</summary>
    private static void StatuePlinth(TileBuildContext ctx)
    {
        var c = Vector3.zero;
        var o = new Vector3(c.x, TbSlab, c.z);
        ctx.Mesh(ctx.WallKey).SolidBox(o, new Vector3(2f, .6f, 2f), 0f, 2f, false, false);
        ctx.Mesh("home_trim").SolidBox(new Vector3(c.x, .625f, c.z), new Vector3(2.1f, .05f, 2.1f), 0f, 1f, true, true);
        // At .65 tall, the collider covers the block and the cap (.625 + .025), where the statue
        // stands.
        SafeCollider(ctx, new Vector3(c.x, .325f, c.z), new Vector3(2.1f, .65f, 2.1f));
        ctx.Grid.Mark(OccupancyGrid.RectFromCenter(c.x, c.z, 3.4f, 3.4f), Cell.Blocked);
        ctx.Child(StatueName, new Vector3(c.x, .65f, c.z)).transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        // the statue's lamp: a can in the ceiling just in front of it
        float yLamp = ctx.H, zLamp = -1.1f;
        ctx.Mesh("pr_can").Disc(0f, zLamp, yLamp - .012f, .16f, 18, true);
        ctx.Mesh("home_trim").Ring(0f, zLamp, yLamp - .008f, .16f, .23f, 18, true);
        ctx.Child("LightAnchor_S_statue_lamp", new Vector3(0f, yLamp - .03f, zLamp));
    }

    /// <summary>A collider tagged as the biome's floor.</summary>
    private static void SafeCollider(TileBuildContext ctx, Vector3 c, Vector3 size)
    {
        TileFactory.SafeTag(ctx.Collider(c, size).gameObject, ctx.Biome.FloorTag);
    }

    /// <summary>A lifeguard chair beside the first hole, on whichever long side has room and a
    /// walkable lane out to the wall.</summary>
    private static void LifeguardChair(TileBuildContext ctx)
    {
        // Only the first hole is used; with no holes there is no chair.
        if (ctx.Spec.Holes.Count == 0) return;
        var hole = HoleRectOf(ctx, ctx.Spec.Holes[0]);
        foreach (float side in new[] { -1f, 1f })
        {
            float x = side < 0f ? hole.xMin - 1.1f : hole.xMax + 1.1f;
            float z = hole.center.y + ctx.Range(-1f, 1f);
            if (Mathf.Abs(x) > ctx.HalfW - 1f) continue;
            float edge = side < 0f ? hole.xMin : hole.xMax;
            // At least 3.1 is needed between the hole's edge and the wall line at HalfW - .1.
            if (ctx.HalfW - .1f - Mathf.Abs(edge) < 3.1f) continue;
            // This is used as the lane's x end, .5 short of the wall line on this side.
            float zOut = side < 0f ? -(ctx.HalfW - .1f - .5f) : ctx.HalfW - .1f - .5f;
            float foot = edge + side * DivingRimH;
            // The lane from the chair's foot to zOut, 1.6 deep in z, must be walkable. The first
            // side that passes wins.
            if (!ctx.Grid.IsWalkable(Rect.MinMaxRect(Mathf.Min(foot, zOut) + .05f, z - .8f, Mathf.Max(foot, zOut) - .05f, z + .8f))) continue;
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.LifeguardChair(ctx), new Vector2(x, z), side < 0f ? 90f : -90f, 0f, true);
            return;
        }
    }

    /// <summary>Rare dressing: a pair of potted palms at a corner of the pool rect
    /// <paramref name="r"/>, grouped under <see cref="FeatureFactory.PoolPalmsName"/>. Tries the
    /// four corners at four lane offsets; returns false when none is walkable and clear of
    /// doorways.</summary>
    private static bool PoolPalms(TileBuildContext ctx, Rect r)
    {
        float h = Mathf.Min(4.4f, ctx.H - 1.1f);
        // For example, H = 3 gives h = 1.9, and no palms.
        if (h < 2.2f) return false;
        int start = ctx.RangeInt(0, 4);
        int nCorner = 0, nDoor = 0;
        for (int k = 0; k < 16; k++)
        {
            int side = (start + k) % 4;
            // The lane grows .75, 1.05, 1.35, 1.65 after each round of four corners, which starts
            // at a random one.
            float lane = .75f + (k / 4) * .3f;
            // Side 0 is (+x, +z), 1 is (-x, +z), 2 is (+x, -z) and 3 is (-x, -z).
            float sx = side % 2 == 0 ? 1f : -1f, sz = side < 2 ? 1f : -1f;
            // The offset is lane on both axes, so the pair sits lane times √2 out on the diagonal;
            // .75 gives about 1.06.
            var p = new Vector3(sx > 0 ? r.xMax : r.xMin, 0f, sz > 0 ? r.yMax : r.yMin) + new Vector3(sx, 0f, sz) * lane;
            Rect foot = OccupancyGrid.RectFromCenter(p.x, p.z, .8f, .8f), child = foot;
            if (!ctx.Grid.IsWalkable(foot) || !ctx.Grid.IsWalkable(child)) { nCorner++; continue; }
            if (!TileFactory.DoorwaysClear(ctx.Spec, foot) || !TileFactory.DoorwaysClear(ctx.Spec, child)) { nDoor++; continue; }
            var g = ctx.Child(PoolPalmsName, Vector3.zero);
            var pool = new Vector3(r.center.x, 0f, r.center.y);
            var dir = pool - p; dir.y = 0; dir = dir.normalized;
            // The two trees lean 28 to 42 degrees either side of the line to the pool centre.
            float splay = ctx.Range(28f, 42f);
            foreach (float s in new[] { -1f, 1f })
            {
                var d = Quaternion.Euler(0, s * splay, 0) * dir;
                var tree = PalmTree(ctx, h * ctx.Range(.85f, 1f), d);
                FurnitureFactory.GroupMeshes(ctx, "palm", tree, Matrix4x4.Translate(p), false, g);
                // SoundClear is forced on only for the trunk collider and is restored after it.
                bool sc = ctx.SoundClear; ctx.SoundClear = true;
                if (s > 0) ctx.Collider(p + Vector3.up * 1f, new Vector3(.45f, 2f, .45f)).transform.SetParent(g.transform, true);  // one shared trunk collider for the pair
                ctx.SoundClear = sc;
            }
            ctx.Grid.Mark(foot, Cell.Blocked);
            Plugin.Log.LogInfo($"[Palms] {ctx.Root.name}: a pair of palms by a pool corner (switched per map).");
            ctx.Grid.Mark(child, Cell.Blocked);
            return true;
        }
        Plugin.Log.LogInfo($"[Palms] {ctx.Root.name}: no pool corner with room for the palms (pool {r.xMin:0.0},{r.yMin:0.0} .. {r.xMax:0.0},{r.yMax:0.0}; {nCorner} tries blocked, {nDoor} in a doorway).");
        return false;
    }
}
