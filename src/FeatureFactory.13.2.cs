/*
 * Procedurally builds the pool-room dressing for a tile. It also synthesizes a looping 12-second
 * water ambience clip from seeded noise. PoolroomsStructure is the driver: it builds the room
 * shell, lights and ambient anchors, then walks the spec's floor holes, turning each into a basin
 * or a pool. A pool gets skirts, a rim, steps, water, a sign, a ladder and at most one spout.
 * Geometry goes into MeshBuilders keyed by material name. Placement is checked against and
 * recorded in ctx.Grid, and wall use is claimed through the WallPlan, so later placers see what
 * earlier calls occupied.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class FeatureFactory
{
    private static AudioClip MakeLapClip()
    {
        // n is 12 seconds at the 22050 Hz rate used below. The extra loop samples (0.5 s) are
        // rendered past the end only so they can be cross-faded into the start.
        const int n = 44100 * 6, loop = 11025;
        float[] x = new float[n + loop];
        // The fixed seed makes every build produce the identical clip.
        System.Random rng = new System.Random(4242);
        float raw = 0, lp = 0;
        for (int i = 0; i < x.Length; i++)
        {
            float t = i / 22050f;
            float w = (float)rng.NextDouble() * 2 - 1;
            // Two cascaded one-pole low-pass filters (0.035, then 0.2) turn white noise into a
            // dull rumble.
            raw += (w - raw) * 0.035f; lp += (raw - lp) * 0.2f;
            // Two slow sines at 0.25 Hz and 5/12 Hz make the level swell, keeping env between 0.1
            // and 1.0.
            float env = 0.55f + 0.25f * Mathf.Sin(2 * Mathf.PI * t * 0.25f) + 0.2f * Mathf.Sin(2 * Mathf.PI * t * (5f / 12f) + 1.3f);
            x[i] = lp * 2.2f * env;
        }

        for (int e = 0; e < 4; e++)
        {
            // There are four short chirps, roughly 2.9 s apart. For example, e = 0 lands between
            // 1.2 and 2.2 s, and e = 3 between 9.9 and 10.9 s.
            int at = (int)(22050f * (1.2f + e * 2.9f + (float)rng.NextDouble()));
            float f0 = 900f + (float)rng.NextDouble() * 600f;
            // Each chirp lasts 5512 samples (about 0.25 s) and is clipped at the buffer end. It
            // starts at 900–1500 Hz, sweeps upward and decays with exp(-28t).
            for (int i = 0; i < 5512 && at + i < x.Length; i++)
            {
                float t = i / 22050f;
                x[at + i] += Mathf.Sin(2 * Mathf.PI * (f0 + 900 * t) * t) * Mathf.Exp(-t * 28f) * 0.12f;
            }
        }

        float[] y = new float[n];
        for (int i = 0; i < n; i++) y[i] = x[i];
        // This cross-fade makes the loop seamless. At i = 0, y takes x[n], which directly follows
        // y[n-1] = x[n-1], so the wrap from the last sample to the first is continuous. The fade
        // then reaches x[i] alone by i = loop.
        for (int i = 0; i < loop; i++)
        {
            float f = (float)i / loop;
            y[i] = x[i] * f + x[n + i] * (1 - f);
        }
        AudioClip c = AudioClip.Create("BR_PoolWater", n, 1, 22050, false);
        c.SetData(y, 0);
        // This flag keeps the generated clip from being released by an unused-asset unload while
        // no scene object references it.
        c.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    /// <summary>
    /// Dresses the entrance wall: a header bar with brackets and a green roller below a height
    /// capped at 3.72, plus two light anchors, plants, vines and a grille box. It then claims every
    /// wall face whose normal points to -z over its full length and height, and finishes with a
    /// lifebuoy.
    /// </summary>
    private static void PoolEntrance(TileBuildContext ctx, WallPlan plan)
    {
        float hw = ctx.HalfW, hd = ctx.HalfD, H = ctx.H;
        float faceZ = hd - 0.1f;
        float hb = Mathf.Min(H - 0.28f, 3.7199998f);
        MeshBuilder m = ctx.Mesh(PlateKey), roller = ctx.Mesh("pr_lens_green"), mg = ctx.Mesh(MetalKey);
        m.SolidBox(new Vector3(0, hb, faceZ - SlabD), new Vector3(1.7f, 0.13f, 0.1f), 0, 1f, true, true);
        foreach (float s in new[] { -1f, 1f })
            mg.SolidBox(new Vector3(s * 0.83f, hb - PanelLift, faceZ - 0.11f), new Vector3(SlabD, 0.12f, 0.12f), 0, 1f, true, true);
        roller.Tube(new Vector3(-0.8f, hb - 0.03f, faceZ - 0.13f), new Vector3(0.8f, hb - 0.03f, faceZ - 0.13f), 0.035f, 12, true);
        ctx.Child("LightAnchor_S_bar_lamp", new Vector3(0, hb - WallBand, faceZ - 0.45f));
        ctx.Child("LightAnchor_S_box_fill", new Vector3(0, H - 0.3f, -hd * 0.3f));
        FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(-hw + ColumnW, hd - 0.7f), ctx.Range(0, 360), 0);
        FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(hw - ColumnW, hd - 0.75f), ctx.Range(0, 360), 0);
        // A third plant appears 60% of the time, on a random side near the opposite (-z) end.
        if (ctx.Chance(0.6f))
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(ctx.Chance(0.5f) ? -hw + ColumnW : hw - ColumnW, -hd + 2.2f), ctx.Range(0, 360), 0);
        foreach (float s in new[] { -1f, 1f })
            Vines(ctx, new Vector3(s * (hw - 0.6f), 0, faceZ), Vector3.right, Vector3.back, 0.9f, H - PanelLift, ctx.Range(BrickUv, 2f));
        ctx.Mesh(GapKey).SolidBox(new Vector3(1.3f, 1.75f, faceZ - 0.01f), new Vector3(CurbH, CurbH, PanelLift), 0, 1f, true, true);
        foreach (var f in plan.Faces) if (f.N.z < -0.5f) plan.ClaimWall(f, 0, f.Len, 0, H);

        Lifebuoy(ctx, plan);
    }

    private static void PoolroomsStructure(TileBuildContext ctx, WallPlan plan)
    {
        RoundedRoom(ctx, plan);
        PoolroomsNewStructure(ctx, plan);
        if (ctx.Spec.Tags.Contains("alcove")) AlcoveShelf(ctx, plan);
        if (ctx.Spec.Tags.Contains("soffit")) Soffit(ctx);
        if (ctx.Biome.NoCeilingLights) WallLights(ctx, plan);
        AmbientFill(ctx);

        // The spout is decided once per tile. It is only built at the first wet hole reached while
        // this flag is still set.
        bool ladderPending = ctx.Spec.Tags.Contains("pool") && ctx.Chance(Tread);
        // anyPool is true only for the first non-basin hole, so the first pool alone can get the
        // oval/round shape flags and the matching ladder position.
        bool anyPool = true; bool nodivingDone = false;
        foreach (var h in ctx.Spec.Holes)
        {
            Rect r = HoleRectOf(ctx, h);
            PillarSkirts(ctx, r, h.Depth);
            // The basin tag belongs to the whole spec, so when it is present every hole becomes a
            // basin and none of the pool steps below run.
            if (ctx.Spec.Tags.Contains("basin"))
            {
                Basin(ctx, r, h.Depth);
                continue;
            }

            var rim = PoolShape(ctx, r, h.Depth, anyPool);
            bool ovalPool = anyPool && ctx.Spec.Tags.Contains("poolL");
            bool roundPool = anyPool && (ctx.Spec.Tags.Contains("poolRound") || ctx.Spec.Tags.Contains("poolRounded"));
            anyPool = false;
            CopingAlong(ctx, rim);
            // Steps are built for dry holes and for holes deeper than BrickUv, even when the pool
            // is dry.
            if (h.Dry || h.Depth > BrickUv) PoolSteps(ctx, r, h.Depth);
            if (!h.Dry)
            {
                PoolWater(ctx, r, h.Depth);
                // After one sign is placed, the remaining holes skip the attempt.
                if (!nodivingDone) nodivingDone = NoDivingSign(ctx, r);
                // Ladder position: oval pools place it 27% along the z extent from yMin, round
                // pools at the centre z, and otherwise NaN lets PoolLadder pick a random z.
                PoolLadder(ctx, r, ovalPool ? r.yMin + r.height * 0.27f : roundPool ? r.center.y : float.NaN);
                if (ladderPending)
                {
                    Spout(ctx, r);
                    ladderPending = false;
                }
            }
        }
    }

    /// <summary>
    /// Tries the four rect edges in shuffled order and lays a floor decal beside the first edge
    /// that passes the length, tile-border and walkability checks. Returns whether one was placed.
    /// </summary>
    private static bool NoDivingSign(TileBuildContext ctx, Rect r)
    {
        var sides = new List<(Vector2 at, Vector2 inward, float len)>
        {
            (new Vector2(r.center.x, r.yMax), Vector2.up, r.width),
            (new Vector2(r.center.x, r.yMin), Vector2.down, r.width),
            (new Vector2(r.xMax, r.center.y), Vector2.right, r.height),
            (new Vector2(r.xMin, r.center.y), Vector2.left, r.height),
        };
        // An in-place swap shuffle over the four candidates, so the chosen edge varies from tile
        // to tile.
        for (int i = sides.Count - 1; i > 0; i--)
        {
            int j = ctx.RangeInt(0, i + 1);
            (sides[i], sides[j]) = (sides[j], sides[i]);
        }
        foreach ((Vector2 at, Vector2 inward, float len) in sides)
        {
            if (len < 1.5f) continue;
            Vector2 along = new Vector2(inward.y, -inward.x);
            // For example, an edge of length 4 lets the decal slide up to ±0.93 along it. It sits
            // 0.525 beyond the edge in the inward direction.
            Vector2 c = at + along * ctx.Range(-0.3f, 0.3f) * (len - 0.9f) + inward * 0.525f;
            // Positions closer than 1 m to the tile border are rejected.
            if (Mathf.Abs(c.x) > ctx.HalfW - 1f || Mathf.Abs(c.y) > ctx.HalfD - 1f) continue;
            Vector2 normal = c + inward * WallBand;
            Rect fp = OccupancyGrid.RectFromCenter(normal.x, normal.y,
                Mathf.Abs(along.x) * 0.9f + Mathf.Abs(inward.x) * 0.3f + SlabD,
                Mathf.Abs(along.y) * 0.9f + Mathf.Abs(inward.y) * 0.3f + SlabD);
            // The clearance box is shifted WallBand further along inward. It measures 0.9 along
            // the edge and 0.3 across, each plus SlabD, and must be entirely walkable.
            if (!ctx.Grid.IsWalkable(fp)) continue;
            // The decal is raised 0.004 above the floor so it does not z-fight with it.
            Vector3 p = new Vector3(c.x, 0.004f, c.y);
            // n faces back against inward. u and v are half-extents, giving a 0.9 by 0.45 quad.
            Vector3 n = new Vector3(-inward.x, 0f, -inward.y), u = Vector3.Cross(Vector3.up, n) * 0.45f, v = n * 0.225f;
            ctx.Mesh("pr_nodiving").Quad(p - u - v, p - u + v, p + u + v, p + u - v, Vector3.up, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
            return true;
        }
        return false;
    }

    private static void PoolWater(TileBuildContext ctx, Rect r, float depth)
    {
        PoolWaterAt(ctx, r, 0f, depth);
    }

    /// <summary>
    /// Spreads ambient-fill light anchors over an up-to-2×2 grid of cell centres just below the
    /// ceiling.
    /// </summary>
    private static void AmbientFill(TileBuildContext ctx)
    {
        // Each axis gets one anchor per 9 m, clamped to 1–2. For example, W = 20 gives ceil(2.22)
        // = 3, clamped to 2, while W = 8 gives 1.
        int nx = Mathf.Clamp(Mathf.CeilToInt(ctx.Spec.W / 9f), 1, 2);
        int nz = Mathf.Clamp(Mathf.CeilToInt(ctx.Spec.D / 9f), 1, 2);
        for (int i = 0; i < nx; i++)
            for (int q = 0; q < nz; q++)
                ctx.Child($"LightAnchor_S_amb{i * nz + q}_fill",
                    new Vector3(-ctx.HalfW + (i + 0.5f) * ctx.Spec.W / nx, ctx.H - WallBand,
                                -ctx.HalfD + (q + 0.5f) * ctx.Spec.D / nz));
    }

    /// <summary>
    /// Converts a hole's centre and size into a rect kept 0.6 inside the tile bounds.
    /// </summary>
    private static Rect HoleRectOf(TileBuildContext ctx, FloorHole h)
    {
        float x0 = Mathf.Max(h.X - h.SX * 0.5f, -ctx.HalfW + 0.6f);
        float x1 = Mathf.Min(h.X + h.SX * 0.5f, ctx.HalfW - 0.6f);
        float z0 = Mathf.Max(h.Z - h.SZ * 0.5f, -ctx.HalfD + 0.6f);
        float z1 = Mathf.Min(h.Z + h.SZ * 0.5f, ctx.HalfD - 0.6f);
        // A hole pushed fully outside still yields a 0.2 × 0.2 rect, so later geometry never gets
        // a negative size. For example, HalfW 5 with X 4 and SX 3 clamps x1 from 5.5 to 4.4.
        return Rect.MinMaxRect(x0, z0, Mathf.Max(x0 + 0.2f, x1), Mathf.Max(z0 + 0.2f, z1));
    }

    private static void PillarSkirts(TileBuildContext ctx, Rect hole, float depth)
    {
        // Blocks are read as (x, z, size x, size z). Only blocks whose centre lies inside the hole
        // get wall sides extended down to the pool floor.
        foreach (Vector4 b in ctx.Spec.Blocks)
            if (hole.Contains(new Vector2(b.x, b.y)))
                ctx.Mesh(ctx.WallKey).BoxSides(new Vector3(b.x, -depth / 2, b.y), new Vector3(b.z, depth, b.w), ctx.WallV);
    }

    private static void PoolSteps(TileBuildContext ctx, Rect r, float d)
    {
        float deckW = Mathf.Min(DeckD, r.width - Tread);
        float cx = r.center.x;
        // The step count n is at least 2, and rise splits the depth into n + 1 parts, so the top
        // step stays one rise below floor level. For example, d = 1.5 gives n = 4, rise 0.3 and
        // tops at -1.2, -0.9, -0.6 and -0.3.
        int n = Mathf.Max(2, Mathf.CeilToInt(d / 0.3f) - 1);
        float rise = d / (n + 1);
        // The run shrinks so that all steps together use at most 60% of the pool's z length.
        float run = Mathf.Min(0.45f, r.height * 0.6f / n);
        MeshBuilder m = ctx.Mesh(ctx.FloorKey);
        for (int i = 0; i < n; i++)
        {
            float top = -d + rise * (i + 1);
            // Every box starts at yMin and rests on the pool floor. Lower steps are longer, so the
            // overlapping boxes form a staircase.
            float depth = run * (n - i);
            var at = new Vector3(cx, (-d + top) / 2, r.yMin + depth / 2);
            var size = new Vector3(deckW, top + d, depth);
            m.SolidBox(at, size, 0, 2f, true, false);
            var slab = ctx.Collider(at, size);
            // Each step gets a collider tagged as floor so it is walkable like the deck.
            TileFactory.SafeTag(slab.gameObject, ctx.Biome.FloorTag);
        }
        FloorStain(ctx, new Vector3(r.center.x + ctx.Range(-1, 1), -d, r.center.y + ctx.Range(-1, 1)),
            ctx.Range(0.6f, 1.2f), -1);
        // A small dark disc sits just above the pool floor, offset in z from the centre by height
        // × WallBand.
        ctx.Mesh(VoidKey).Disc(r.center.x, r.center.y + r.height * WallBand, -d + 0.004f, 0.09f, 12, false);
    }

    /// <summary>
    /// Outlines the rect with four tubes just below floor level, one per edge, closing back to
    /// corner 0.
    /// </summary>
    private static void Coping(TileBuildContext ctx, Rect r)
    {
        MeshBuilder m = ctx.Mesh(PlateKey);
        Vector3[] corners =
        {
            new Vector3(r.xMin, -0.02f, r.yMin), new Vector3(r.xMax, -0.02f, r.yMin),
            new Vector3(r.xMax, -0.02f, r.yMax), new Vector3(r.xMin, -0.02f, r.yMax),
        };
        for (int i = 0; i < 4; i++) m.Tube(corners[i], corners[(i + 1) % 4], 0.055f, 10, true);
    }

    /// <summary>
    /// Builds a two-rail ladder over the xMax edge and blocks a 0.6 × 1.0 deck strip beside it in
    /// the grid.
    /// </summary>
    private static void PoolLadder(TileBuildContext ctx, Rect r, float atZ = float.NaN)
    {
        MeshBuilder m = ctx.Mesh(MetalKey);
        float wx = r.xMax, wz = float.IsNaN(atZ) ? r.center.y + ctx.Range(-r.height * WallBand, r.height * WallBand) : atZ;
        foreach (float off in new[] { -0.3f, 0.3f })
        {
            Vector3 foot = new Vector3(wx + 0.3f, 0, wz + off), upright = new Vector3(wx + 0.3f, 0.75f, wz + off);
            // Each rail goes up from the deck 0.3 outside the edge, arches over the rim to crest
            // at 0.9, then drops past the lip to 0.6 below floor.
            Vector3 crest = new Vector3(wx - SlabD, 0.9f, wz + off), lip = new Vector3(wx - 0.2f, ColumnW, wz + off);
            Vector3 bottom = new Vector3(wx - 0.2f, -0.6f, wz + off);
            m.Tube(foot, upright, 0.025f, 8, true); m.Tube(upright, crest, 0.025f, 8, true); m.Tube(crest, lip, 0.025f, 8, true); m.Tube(lip, bottom, 0.025f, 8, true);
        }
        ctx.Grid.Mark(Rect.MinMaxRect(wx, wz - 0.5f, wx + 0.6f, wz + 0.5f), Cell.Blocked);
    }

    /// <summary>
    /// Builds one of two pipe spouts near the xMin side: a floor-fed riser (chosen with chance
    /// OutpostWall) or a ceiling drop. Both end in a nozzle that carries the water-fall component
    /// and a looping 3D audio source.
    /// </summary>
    private static void Spout(TileBuildContext ctx, Rect r)
    {
        MeshBuilder pipe = ctx.Mesh("pr_pipe"), metal = ctx.Mesh(MetalKey), wheel = ctx.Mesh("pr_valve");
        float wz = r.center.y + ctx.Range(-1f, 1f), H = ctx.H;
        bool outpost = ctx.Chance(OutpostWall);
        float rad;
        Vector3 mouth;
        if (outpost)
        {
            rad = CurbH;
            float inner = r.xMin - ColumnW;
            // armX sets the riser height and ceil sets the horizontal run length.
            float armX = ctx.Range(1.5f, HallHW), ceil = ctx.Range(0.9f, BrickUv);
            var path = new List<Vector3>
            {
                new Vector3(inner, 0, wz),
                new Vector3(inner, armX - Tread, wz),
            };
            path.AddRange(MeshBuilder.Bend(new Vector3(inner, armX - Tread, wz), Vector3.up, Vector3.right, Tread));
            Vector3 run = new Vector3(inner + ceil, armX, wz);
            path.Add(run);
            path.AddRange(MeshBuilder.Bend(run, Vector3.right, Vector3.down, Tread));
            mouth = new Vector3(inner + ceil + Tread, armX - Tread - WallBand, wz);
            path.Add(mouth);
            pipe.SweepTube(path, rad, 18, false);
            FloorFlange(pipe, metal, new Vector3(inner, 0, wz), rad);
            Coupling(pipe, new Vector3(inner, FeatureFactory.OutpostWall, wz), Vector3.up, rad);
            Vector3 wv = new Vector3(inner, 0.95f, wz);
            pipe.Tube(wv - Vector3.up * 0.12f, wv + Vector3.up * 0.12f, rad + 0.045f, 16, true);
            metal.Tube(wv, wv + Vector3.back * 0.3f, 0.018f, 6, true);
            ValveWheel(wheel, wv + Vector3.back * 0.3f, Vector3.back, 0.17f);
            Coupling(pipe, run - Vector3.right * ceil * 0.5f, Vector3.right, rad);
            // The riser gets a collider and a blocked 1 × 1 grid cell. The ceiling variant has
            // neither.
            ctx.Collider(new Vector3(inner, armX / 2, wz), new Vector3(rad * 2 + 0.1f, armX, rad * 2 + 0.1f));
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(inner, wz, 1f, 1f), Cell.Blocked);
        }
        else
        {
            rad = 0.085f;
            float inner = r.xMin + ColumnW;
            float armY = ctx.Range(1.7f, 2.3f);
            // The drop hangs 1.1 outside inner. deckY keeps the horizontal run 0.6 above armY, and
            // the mouth ends up 0.54 below the run.
            float sparX = inner - 1.1f;
            float deckY = armY + 0.6f;
            var path = new List<Vector3>
            {
                new Vector3(sparX, H, wz),
                new Vector3(sparX, deckY + 0.3f, wz),
            };
            path.AddRange(MeshBuilder.Bend(new Vector3(sparX, deckY + 0.3f, wz), Vector3.down, Vector3.right, 0.3f));
            Vector3 run = new Vector3(inner - 0.3f, deckY, wz);
            path.Add(run);
            path.AddRange(MeshBuilder.Bend(run, Vector3.right, Vector3.down, 0.3f));
            mouth = new Vector3(inner, armY + 0.06f, wz);
            path.Add(mouth);
            pipe.SweepTube(path, rad, 16, false);
            pipe.Tube(new Vector3(sparX, H, wz), new Vector3(sparX, H - 0.04f, wz), 0.17f, 16, true);
            // Six short bolts at 60° intervals ring the ceiling plate.
            for (int i = 0; i < 6; i++)
            {
                float th = i * (Mathf.PI / 3f);
                Vector3 li = new Vector3(sparX + Mathf.Cos(th) * 0.13f, H - 0.04f, wz + Mathf.Sin(th) * 0.13f);
                metal.Tube(li, li + Vector3.down * 0.025f, 0.012f, 6, true);
            }
            Vector3 spar = new Vector3(sparX, H, wz), deck = new Vector3(sparX, deckY + 0.3f, wz);
            Coupling(pipe, Vector3.Lerp(spar, deck, 0.3f), Vector3.down, rad);
            Vector3 hub = Vector3.Lerp(spar, deck, 0.65f);
            pipe.Tube(hub - Vector3.up * 0.09f, hub + Vector3.up * 0.09f, rad + 0.035f, 14, true);
            metal.Tube(hub, hub + Vector3.right * FeatureFactory.RiseH, 0.014f, 6, true);
            ValveWheel(wheel, hub + Vector3.right * FeatureFactory.RiseH, Vector3.right, 0.13f);
            // a is where the horizontal run begins after the first 0.3 bend. The coupling sits
            // midway to run.
            Vector3 a = new Vector3(sparX + 0.3f, deckY, wz), b = run;
            Coupling(pipe, Vector3.Lerp(a, b, 0.5f), Vector3.right, rad);
            Vector3 elbow = Vector3.Lerp(a, b, WallBand);
            // A thin hanger rod goes from the ceiling down to a collar on the run at fraction
            // WallBand.
            metal.Tube(new Vector3(elbow.x, H, elbow.z), elbow + Vector3.up * (rad + 0.02f), 0.01f, 6, true);
            metal.Tube(elbow - Vector3.right * 0.03f, elbow + Vector3.right * 0.03f, rad + 0.018f, 14, true);
        }
        metal.Tube(mouth, mouth - Vector3.up * 0.06f, rad * 0.65f, 14, true);
        metal.Tube(mouth - Vector3.up * 0.05f, mouth - Vector3.up * 0.075f, rad * 0.8f, 14, true);
        GameObject anchor = ctx.Child("PrSpout", mouth - Vector3.up * 0.08f, null, 0);
        // Fall is the drop from the anchor height down to PoolSurface.
        anchor.AddComponent<PoolSpout>().Fall = mouth.y - 0.08f - PoolSurface;
        var au = anchor.AddComponent<AudioSource>();
        au.clip = PoolSpout.PourClip; au.loop = true; au.playOnAwake = true;
        // Linear rolloff makes the pour inaudible beyond 11 m, and a doppler level of 0 avoids
        // pitch shifts as the listener moves.
        au.spatialBlend = 1; au.rolloffMode = AudioRolloffMode.Linear; au.minDistance = 1; au.maxDistance = 11;
        au.volume = 0.16f; au.dopplerLevel = 0;
        AudioCull.Add(anchor, 210); AudioOcclusion.Add(anchor, false);
    }

    /// <summary>
    /// Draws a flat collar 0.05 tall around the pipe base, topped by eight bolts at 45° on radius r
    /// + 0.06.
    /// </summary>
    private static void FloorFlange(MeshBuilder pipe, MeshBuilder metal, Vector3 at, float r)
    {
        pipe.Tube(at, at + Vector3.up * 0.05f, r + 0.09f, 18, true);
        for (int i = 0; i < 8; i++)
        {
            float th = i * (Mathf.PI / 4);
            Vector3 bolt = at + new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th)) * (r + 0.06f) + Vector3.up * 0.05f;
            metal.Tube(bolt, bolt + Vector3.up * 0.03f, 0.014f, 6, true);
        }
    }

    /// <summary>
    /// A 0.1-long sleeve, 0.018 wider than the pipe and centred on c along dir.
    /// </summary>
    private static void Coupling(MeshBuilder mb, Vector3 c, Vector3 dir, float r)
    {
        mb.Tube(c - dir * 0.05f, c + dir * 0.05f, r + 0.018f, 14, true);
    }

    /// <summary>
    /// Approximates a quarter-circle turn with eight straight tube segments. The turn starts at
    /// start heading along from and ends at start + (from + to) × radius heading along to.
    /// </summary>
    private static void Elbow(MeshBuilder mb, Vector3 start, Vector3 from, Vector3 to, float radius, float r)
    {
        Vector3 center = start + to * radius, p = start;
        for (int i = 1; i <= 8; i++)
        {
            float a = i / 8f * Mathf.PI / 2;
            Vector3 q = center - to * (Mathf.Cos(a) * radius) + from * (Mathf.Sin(a) * radius);
            mb.Tube(p, q, r, 14);
            p = q;
        }
    }
}
