/*
 * Logs what stands in the upper part of each office tile (name starting "OFF_"). The ceiling
 * height comes from the matching template spec, the biome, or 4.6. One pass checks renderer bounds
 * from every tile against a box in the upper half of the room. A second sums the area of the
 * tile's own downward-facing triangles by key and rounded position. It logs the total count and at
 * most 60 rows.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>Diagnostic: logs what stands under each office tile's ceiling, read from the built
/// geometry (room-local).</summary>
static class CeilingAudit
{
    internal static void Run(Dungeon dungeon)
    {
        var rows = new List<string>();
        foreach (var ot in dungeon.AllTiles)
        {
            if (ot == null || !ot.name.StartsWith("OFF_")) continue;
            TileSpec spec = null;
            // The first template whose name begins the tile's name supplies the spec.
            foreach (var kv in TileFactory.TemplateSpec)
                if (ot.name.StartsWith(kv.Key.name)) { spec = kv.Value; break; }
            var biome = BiomeLibrary.Find("OFF");
            float H = spec != null && spec.Height > 0 ? spec.Height : biome != null ? biome.CeilingHeight : 4.6f;
            var t = ot.transform;
            float y0 = t.position.y;
            // The box is centred at 0.75 H and spans 0.5 H to H. For H = 4 that is 2 to 4 m. Its
            // footprint is the spec's W and D less 0.4, or 8 m without a spec.
            var under = new Bounds(t.position + Vector3.up * (H * .75f),
                new Vector3(spec != null ? spec.W - .4f : 8f, H * .5f, spec != null ? spec.D - .4f : 8f));
            // An odd count of quarter turns, such as yaw 90 or 270, swaps the box's x and z.
            if (Mathf.RoundToInt(t.eulerAngles.y / 90f) % 2 != 0) under.size = new Vector3(under.size.z, under.size.y, under.size.x);
            foreach (var other in dungeon.AllTiles)
            {
                if (other == null) continue;
                foreach (var mr in other.GetComponentsInChildren<MeshRenderer>())
                {
                    if (!mr.enabled || mr.name == "RadarMap") continue;
                    var p = Path(mr.transform, other.transform);
                    if (p.Contains("SpeakerUnit") || p.Contains("Doorway") || p.Contains("DoorSurround")) continue;
                    var b = mr.bounds;
                    if (!b.Intersects(under)) continue;
                    // Renderers of the tile itself are listed only when they lie between 0.45 H
                    // and just above H, are at least 0.15 m tall, and have a key other than the
                    // two listed.
                    if (other == ot)
                    {
                        var key = MaterialLibrary.KeyFromObjectName(mr.name) ?? mr.name;
                        bool own = key == "CEJL" || key == "INB2";
                        if (!own && b.min.y > y0 + H * .45f && b.max.y < y0 + H + .05f && b.size.y >= .15f)
                            rows.Add($"{ot.name}: own '{Path(mr.transform, t)}' [{key}] y {b.min.y - y0:0.00}..{b.max.y - y0:0.00} size {b.size:F2}");
                    }
                    else if (b.min.y < y0 + H - .05f)
                        rows.Add($"{ot.name}: from '{other.name}' '{Path(mr.transform, other.transform)}' reaches down to {b.min.y - y0:0.00} m (ceiling {H:0.0}) size {b.size:F2}");
                }
            }
            // Downward-facing triangles below the ceiling, room-local, summed by key and position.
            var bad = new Dictionary<string, float>();
            foreach (var mf in t.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = mf.sharedMesh;
                // Vertices can be read only from readable meshes.
                if (mesh == null || !mesh.isReadable || mf.name == "RadarMap") continue;
                var p = Path(mf.transform, t);
                if (p.Contains("SpeakerUnit") || p.Contains("Doorway")) continue;
                string key = MaterialLibrary.KeyFromObjectName(mf.name) ?? mf.name;
                var v = mesh.vertices;
                var tri = mesh.triangles;
                // Maps mesh-local points into the tile's local space, so heights are measured from
                // the tile's origin.
                var m = t.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    var a = m.MultiplyPoint3x4(v[tri[i]]);
                    var b = m.MultiplyPoint3x4(v[tri[i + 1]]);
                    var c = m.MultiplyPoint3x4(v[tri[i + 2]]);
                    var cross = Vector3.Cross(b - a, c - a);
                    float area = cross.magnitude / 2;
                    // Triangles under 0.02 m², and those whose normal by winding does not point
                    // mostly down (y above −0.9), are skipped.
                    if (area < .02f || cross.normalized.y > -.9f) continue;
                    float y = (a.y + b.y + c.y) / 3;
                    // Only centroids between 0.45 H and 0.05 below H are kept, apart from those
                    // within 0.06 of 3.6 or 3.3.
                    if (y < H * .45f || y > H - .05f || Mathf.Abs(y - 3.6f) < .06f || Mathf.Abs(y - 3.3f) < .06f) continue;
                    var ctr = (a + b + c) / 3;
                    // Triangles with the same key, height to 0.1 m and x, z rounded to whole
                    // metres share one row, and their areas add up.
                    var row = $"[{key}] y {y:0.0} near ({Mathf.Round(ctr.x):0}, {Mathf.Round(ctr.z):0})";
                    bad[row] = (bad.TryGetValue(row, out var s) ? s : 0f) + area;
                }
            }
            // Groups under 0.1 m² are not reported.
            foreach (var kv in bad)
                if (kv.Value >= .1f) rows.Add($"{ot.name}: underside {kv.Key}, {kv.Value:0.00} m2 (room-local)");
        }
        Plugin.Log.LogInfo($"[CeilingAudit] {rows.Count} thing(s) under office ceilings{(rows.Count > 0 ? ":" : ".")}");
        for (int i = 0; i < rows.Count && i < 60; i++) Plugin.Log.LogInfo("[CeilingAudit]   " + rows[i]);
    }

    /// <summary>
    /// Joins the names from t up to, but not including, root. If root is not an ancestor, the path
    /// goes to the top of the hierarchy.
    /// </summary>
    static string Path(Transform t, Transform root)
    {
        var s = t.name;
        for (var p = t.parent; p != null && p != root; p = p.parent) s = p.name + "/" + s;
        return s;
    }
}
