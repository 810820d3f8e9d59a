/*
 * Builds floor openings for a tile: a shallow basin with rim walls, a floor pan and colliders, or,
 * for fatal holes, an enclosed shaft. BuildHole chooses between the two, adds water, an optional
 * railing and grid and panel exclusions, and for fatal holes adds a FatalHole marker that finds
 * its shaft by name. Exposed trims rim walls where a neighbouring non-fatal hole continues the
 * opening. ShaftGeometry and ShaftColliders hold the shaft sizing, so BuildShaft must create the
 * named collider children before ShaftColliders runs.
 */
using System.Collections.Generic;
using BepInEx;
using DunGen;
using UnityEngine;
using static BackroomsLevel0.TileFactory;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
    // --- hole (rim walls + floor pan, or a shaft for fatal pits) -----------

    static List<Rect> Subtract(List<Rect> rects, Rect h)
    {
        // Splits every rect that overlaps h into up to four pieces that cover r minus h without
        // overlapping each other. For example, r (0,0)-(4,4) minus h (1,1)-(2,2) gives left
        // (0,0)-(1,4), right (2,0)-(4,4), then bottom (1,0)-(2,1) and top (1,2)-(2,4).
        var result = new List<Rect>();
        foreach (var r in rects)
        {
            if (!r.Overlaps(h))
            {
                result.Add(r);
                continue;
            }
            if (h.xMin > r.xMin) result.Add(Rect.MinMaxRect(r.xMin, r.yMin, h.xMin, r.yMax));
            if (h.xMax < r.xMax) result.Add(Rect.MinMaxRect(h.xMax, r.yMin, r.xMax, r.yMax));
            // These bound the x range shared by r and h, so the bottom and top strips fill only
            // the gap between the left and right pieces.
            float yLo = Mathf.Max(r.xMin, h.xMin), yHi = Mathf.Min(r.xMax, h.xMax);
            if (h.yMin > r.yMin) result.Add(Rect.MinMaxRect(yLo, r.yMin, yHi, h.yMin));
            if (h.yMax < r.yMax) result.Add(Rect.MinMaxRect(yLo, h.yMax, yHi, r.yMax));
        }
        return result;
    }

    static void BuildHole(TileBuildContext ctx, FloorHole h)
    {
        var r = HoleRect(ctx, h);
        // Clamped so that a zero or negative hole depth still produces a thin basin.
        float depth = Mathf.Max(0.05f, h.Depth);
        // Basins deeper than NarrowRampHalf use the wall material on their sides, and shallower
        // ones use the floor material.
        string basinWall = depth > NarrowRampHalf ? ctx.WallKey : ctx.FloorKey;

        float cx = r.center.x, cz = r.center.y;
        if (h.Fatal)
        {
            // fatal pit -> enclosed shaft
            BuildShaft(ctx, new Vector3(cx, 0, cz), r.width, r.height, depth, basinWall);
        }
        else
        {
            var w = ctx.Mesh(basinWall);
            // Only expose faces not backed by an adjacent hole.
            foreach (var (a,b) in Exposed(ctx, h, r, true, r.yMax, 1))
            {
                // The wall faces back, into the hole, and spans only this exposed segment,
                // measured from the hole centre. Its collider sits outside the edge, offset by
                // HbFrontEndZ and 0.8 wider than the segment.
                w.WallRect(new Vector3(cx, 0, r.yMax), Vector3.back, a - cx, b - cx, -depth, 0, 0, 2, 2);
                ctx.Collider(new Vector3((a+b)/2, -depth/2, r.yMax + HbFrontEndZ),
                             new Vector3(b - a + 0.8f, depth, FloodSlab), 0);
            }
            foreach (var (a,b) in Exposed(ctx, h, r, true, r.yMin, -1))
            {
                // Faces forward, so the segment ends are negated and swapped compared with the
                // north wall.
                w.WallRect(new Vector3(cx, 0, r.yMin), Vector3.forward, cx - b, cx - a, -depth, 0, 0, 2, 2);
                ctx.Collider(new Vector3((a+b)/2, -depth/2, r.yMin - HbFrontEndZ),
                             new Vector3(b - a + 0.8f, depth, FloodSlab), 0);
            }
            foreach (var (a,b) in Exposed(ctx, h, r, false, r.xMax, 1))
            {
                w.WallRect(new Vector3(r.xMax, 0, cz), Vector3.left, cz - b, cz - a, -depth, 0, 0, 2, 2);
                ctx.Collider(new Vector3(r.xMax + HbFrontEndZ, -depth/2, (a+b)/2),
                             new Vector3(FloodSlab, depth, b - a), 0);
            }
            foreach (var (a,b) in Exposed(ctx, h, r, false, r.xMin, -1))
            {
                w.WallRect(new Vector3(r.xMin, 0, cz), Vector3.right, a - cz, b - cz, -depth, 0, 0, 2, 2);
                ctx.Collider(new Vector3(r.xMin - HbFrontEndZ, -depth/2, (a+b)/2),
                             new Vector3(FloodSlab, depth, b - a), 0);
            }
            // floor pan
            ctx.Mesh(ctx.FloorKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, -depth, true, 2);
            // pan collider
            var pan = ctx.Collider(new Vector3(cx, -depth - 0.25f, cz), new Vector3(r.width, 0.5f, r.height), 0);
            SafeTag(pan.gameObject, ctx.Biome.FloorTag);
        }

        // water surface
        if (!string.IsNullOrEmpty(ctx.Biome.WaterKey) && !h.Dry)
        {
            string wk = h.Fatal && !string.IsNullOrEmpty(ctx.Biome.DeepWaterKey) ? ctx.Biome.DeepWaterKey : ctx.Biome.WaterKey;
            // Fatal holes get a fixed level of -0.3. Others sit 35% of the depth down, capped at
            // 0.18: depth 0.4 gives -0.14, and depth 1 gives -0.18.
            float wy = h.Fatal ? -0.3f : -Mathf.Min(0.18f, depth * 0.35f);
            ctx.Mesh(wk).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, wy, true, 3);
            ctx.Mesh(wk).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, wy - 0.01f, false, 3); // visible from below
        }
        if (ctx.Spec.Tags.Contains("railed"))                       // railing around the hole
        {
            float o = 0.14f;                                       // just outside the hole, which stays open
            FeatureFactory.Railing(ctx, Rect.MinMaxRect(r.xMin - o, r.yMin - o, r.xMax + o, r.yMax + o));
        }
        // Blocks the grid cells over the hole plus a FloodSlab margin and keeps panels out of an
        // Inset margin, so later placement avoids the opening.
        var mask = Rect.MinMaxRect(r.xMin - FloodSlab, r.yMin - FloodSlab, r.xMax + FloodSlab, r.yMax + FloodSlab);
        ctx.Grid.Mark(mask, Cell.Blocked);
        ctx.NoPanelZones.Add(Rect.MinMaxRect(r.xMin - Inset, r.yMin - Inset, r.xMax + Inset, r.yMax + Inset));
        if (h.Fatal)
        {
            var go = ctx.Child("FatalHole", new Vector3(cx, 0, cz), null, 0);
            var fh = go.AddComponent<FatalHole>();
            fh.Size = new Vector2(r.width, r.height);
            fh.Depth = depth;
            // Matches the wall height that BuildShaft passes to ShaftGeometry.
            fh.WallV = ctx.WallV * 3;
            // Shaft names share the rounded position suffix given in BuildShaft.
            fh.Shaft = ctx.Root.transform.Find(
                "PitShaft_" + Mathf.RoundToInt(cx * 10) + "_" + Mathf.RoundToInt(cz * 10));
        }
    }


    // --- shaft -------------------------------------------------------------

    // Returns the segments of an edge that are not covered by a neighbouring non-fatal hole.
    internal static List<(float, float)> Exposed(TileBuildContext ctx, FloorHole h, Rect r,
        bool alongX, float at, float outward)
    {
        // Starts with the whole edge and cuts out the span of each other non-fatal hole that lies
        // just beyond it. Example: an edge running x 0..4 with a neighbour over x 1..3 leaves
        // (0,1) and (3,4).
        var segs = new List<(float, float)> { alongX ? (r.xMin, r.xMax) : (r.yMin, r.yMax) };
        foreach (var o in ctx.Spec.Holes)
        {
            if (o.Fatal) continue;
            // Skips the hole itself by comparing position and size, not by reference.
            if (o.X == h.X && o.Z == h.Z && o.SX == h.SX && o.SZ == h.SZ) continue;
            var orc = HoleRect(ctx, o);
            // Probes 0.02 past the edge, so a neighbour counts only if it strictly contains that
            // point across the edge.
            var probe = at + outward * 0.02f;
            if (alongX ? (probe <= orc.yMin || probe >= orc.yMax) : (probe <= orc.xMin || probe >= orc.xMax)) continue;
            float lo = alongX ? orc.xMin : orc.yMin, hi = alongX ? orc.xMax : orc.yMax;
            var next = new List<(float, float)>();
            foreach (var (a,b) in segs)
            {
                if (hi <= a || lo >= b) { next.Add((a,b)); continue; }
                if (lo > a) next.Add((a, lo));
                if (hi < b) next.Add((hi, b));
            }
            segs = next;
        }
        // Drops slivers shorter than 0.01 that are left when edges nearly coincide.
        segs.RemoveAll(s => s.Item2 - s.Item1 < 0.01f);
        return segs;
    }


    static void BuildShaft(TileBuildContext ctx, Vector3 centre, float w, float dz, float d, string wallKey)
    {
        // The name encodes the centre rounded to tenths, for example x 3.26 gives 33. BuildHole
        // rebuilds the same name to find this shaft.
        var shaft = ctx.Child($"PitShaft_{Mathf.RoundToInt(centre.x * 10)}_{Mathf.RoundToInt(centre.z * 10)}", centre);
        ShaftGeometry(w, dz, d, ctx.WallV * 3, out var walls, out var bottom);
        // Builds one child per material, the wall mesh and the void-textured bottom. Shadows are
        // off on both.
        foreach (var (key, mb) in new[] { (wallKey, walls), ("feat_void", bottom) })
        {
            var go = ctx.Child("Mesh_" + key, Vector3.zero, shaft);
            go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh($"{ctx.Root.name}_{shaft.name}_{key}"));
            go.AddComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // colliders, sized by ShaftColliders
        foreach (var n in new[] { "Col_ShaftN", "Col_ShaftS", "Col_ShaftE", "Col_ShaftW", "Col_ShaftBottom" })
            ctx.Child(n, Vector3.zero, shaft).AddComponent<BoxCollider>();
        // Only the bottom collider takes the biome floor tag.
        SafeTag(shaft.transform.Find("Col_ShaftBottom").gameObject, ctx.Biome.FloorTag);
        ShaftColliders(shaft.transform, w, dz, d);
    }

    // Pure geometry for the shaft: four walls from -d up to wallV and a bottom at -d.
    internal static void ShaftGeometry(float w, float dz, float d, float wallV,
        out MeshBuilder walls, out MeshBuilder bottom)
    {
        float hw = w / 2, hz = dz / 2;
        walls = new MeshBuilder();
        walls.WallRect(new Vector3(0,0,hz), Vector3.back,    -hw, hw, -d, 0, 0, 2, wallV);
        walls.WallRect(new Vector3(0,0,-hz), Vector3.forward, -hw, hw, -d, 0, 0, 2, wallV);
        walls.WallRect(new Vector3(hw,0,0),  Vector3.left,   -hz, hz, -d, 0, 0, 2, wallV);
        walls.WallRect(new Vector3(-hw,0,0), Vector3.right,  -hz, hz, -d, 0, 0, 2, wallV);
        bottom = new MeshBuilder();
        bottom.FlatRect(-hw, -hz, hw, hz, -d, true, 2);
    }

    internal static void ShaftColliders(Transform shaft, float w, float dz, float d)
    {
        void Set(string n, Vector3 c, Vector3 s)
        {
            var t = shaft.Find(n);
            // Missing children or colliders are skipped silently, so this can run on any
            // transform. Calling it again on the same shaft resizes it.
            if (t == null || !t.TryGetComponent<BoxCollider>(out var col)) return;
            t.localPosition = c;
            col.size = s;
        }
        // The north and south slabs extend 0.8 past the shaft width, so they overlap the east and
        // west slabs at the corners.
        Set("Col_ShaftN", new Vector3(0, -d / 2, dz / 2 + HbFrontEndZ), new Vector3(w + 0.8f, d, FloodSlab));
        Set("Col_ShaftS", new Vector3(0, -d / 2, -dz / 2 - HbFrontEndZ), new Vector3(w + 0.8f, d, FloodSlab));
        Set("Col_ShaftE", new Vector3(w / 2 + HbFrontEndZ, -d / 2, 0), new Vector3(FloodSlab, d, dz));
        Set("Col_ShaftW", new Vector3(-w / 2 - HbFrontEndZ, -d / 2, 0), new Vector3(FloodSlab, d, dz));
        // Dropped below -d by L0PillarChance, with a thickness of 0.5.
        Set("Col_ShaftBottom", new Vector3(0, -d - L0PillarChance, 0), new Vector3(w, 0.5f, dz));
    }
}
