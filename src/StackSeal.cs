using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using UnityEngine;
namespace BackroomsLevel0;

// Where one room rests on another, with a gap of at most MaxGap between them, the meshes of both are trimmed
// at the middle of that gap. Only the part inside the overlap of their footprints is cut. A room that reaches
// into the one above it is logged as an overlap and left alone.
// Meshes that are not readable are skipped.
internal static class StackSeal
{
    // Rooms with a gap of at most this between them rest on one another.
    private const float MaxGap = 0.35f;

    /// <summary>
    /// The last dungeon trimmed, so Apply does not run twice for one dungeon.
    /// </summary>
    private static Dungeon done;

    internal static void Apply(Dungeon dungeon)
    {
        // A second pass would cut meshes that are already trimmed.
        if (dungeon == null || dungeon == done) return;
        done = dungeon;
        var watch = Stopwatch.StartNew();

        // Keyed by template name. Templates with no biome entry are left out, so their tiles are
        // never trimmed.
        var specs = new Dictionary<string, (TileSpec spec, BiomeDef biome)>();
        foreach (var kvp in TileFactory.TemplateSpec)
            if (kvp.Key != null && TileFactory.TemplateBiome.TryGetValue(kvp.Key, out var b))
                specs[kvp.Key.name] = (kvp.Value, b);
        var rooms = new List<Room>();
        foreach (var tile in dungeon.AllTiles)
        {
            if (tile == null) continue;
            // "(Clone)" is 7 characters: "Hall(Clone)" becomes "Hall". Tiles with no matching
            // template are skipped.
            string name = tile.name.EndsWith("(Clone)") ? tile.name.Substring(0, tile.name.Length - 7).Trim() : tile.name;
            if (!specs.TryGetValue(name, out var pair)) continue;
            var s = pair.spec;
            // A Height of zero or less falls back to the biome's ceiling height.
            float height = s.Height > 0f ? s.Height : pair.biome.CeilingHeight;
            float y = tile.transform.position.y;
            // Footprint corners in world space. A rotation can swap them, so the rect is built
            // from their min and max.
            var p = tile.transform.TransformPoint(-s.W / 2f, 0f, -s.D / 2f);
            var q = tile.transform.TransformPoint(s.W / 2f, 0f, s.D / 2f);
            // Bottom is lowered by the sunken drop, and Top is raised by the ceiling raise of this
            // tile.
            rooms.Add(new Room
            {
                Tile = tile, Bottom = y - s.Drop, Top = y + height + CeilingRaise.Extra(tile),
                Foot = Rect.MinMaxRect(Mathf.Min(p.x, q.x), Mathf.Min(p.z, q.z), Mathf.Max(p.x, q.x), Mathf.Max(p.z, q.z)),
            });
        }

        int stacked = 0, trimmed = 0;
        foreach (var lower in rooms)
        foreach (var upper in rooms)
        {
            if (ReferenceEquals(lower, upper)) continue;
            float gap = upper.Bottom - lower.Top;
            // The upper room has to start strictly higher, so each pair is handled once. Example:
            // lower Top 3.0 and upper Bottom 3.2 give a gap of 0.2, which is at most 0.35, so the
            // rooms are stacked.
            if (upper.Bottom <= lower.Bottom || gap > MaxGap) continue;
            var overlap = Rect.MinMaxRect(Mathf.Max(lower.Foot.xMin, upper.Foot.xMin), Mathf.Max(lower.Foot.yMin, upper.Foot.yMin),
                Mathf.Min(lower.Foot.xMax, upper.Foot.xMax), Mathf.Min(lower.Foot.yMax, upper.Foot.yMax));
            // A footprint overlap under 0.05 m on either axis (negative when the rooms miss) is
            // ignored.
            if (overlap.width < 0.05f || overlap.height < 0.05f) continue;
            // A gap between -0.05 and 0 still counts as resting. Anything deeper is only logged.
            if (gap < -0.05f)
            {
                Plugin.Log.LogWarning($"[StackSeal] OVERLAP: {lower.Tile.name} (y {lower.Bottom:0.00}-{lower.Top:0.00}, " +
                    $"raised {CeilingRaise.Extra(lower.Tile):0.00}) reaches {-gap:0.00} m into {upper.Tile.name} (y {upper.Bottom:0.00}-{upper.Top:0.00}) " +
                    $"over {overlap.width:0.0} x {overlap.height:0.0} m at ({overlap.center.x:0.0}, {overlap.center.y:0.0}).");
                continue;
            }

            stacked++;
            // Example: 3.0 and 3.2 give a cut at 3.1.
            float mid = (lower.Top + upper.Bottom) / 2f;
            trimmed += Trim(upper.Tile, overlap, mid, true, upper.Bottom);
            trimmed += Trim(lower.Tile, overlap, mid, false, 0f);
        }

        if (stacked > 0) Plugin.Log.LogInfo($"[StackSeal] {stacked} room(s) resting on another: {trimmed} mesh(es) trimmed at the gap between them ({watch.Elapsed.TotalMilliseconds:0} ms).");
    }

    // Cuts each mesh of this tile at `mid` inside the area: the upper room keeps what is above, the lower
    // room what is below. The plane is found per mesh, in its own local space, because tiles carry rotations.
    // For the upper room, vertices more than 0.1 m below its floor are not kept, and its sunken floor is not cut.
    private static int Trim(Tile tile, Rect area, float mid, bool keepAbove, float floor)
    {
        int n = 0;
        foreach (var r in tile.GetComponentsInChildren<MeshRenderer>(false))
        {
            var b = r.bounds; // world, so a rotated tile's part still overlaps the area
            if (keepAbove ? b.min.y >= mid : b.max.y <= mid) continue; // wholly on the kept side
            // The rect's y axis holds world z.
            if (b.max.x <= area.xMin || b.min.x >= area.xMax || b.max.z <= area.yMin || b.min.z >= area.yMax) continue;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
            if (keepAbove && Sunken(r.transform, tile.transform)) continue;

            var t = mf.transform;
            if (Vector3.Dot(t.up, Vector3.up) < 0.999f) continue; // tipped off vertical: cuts are assumed flat
            var l2w = t.localToWorldMatrix;
            // The transform is upright, so a plane of one local y is level in the world, and one
            // value holds for the whole mesh.
            float lm = t.InverseTransformPoint(new Vector3(t.position.x, mid, t.position.z)).y;

            // local space: the matrix maps local to world
            var mesh = MeshCut.CutPlane(new MeshCut.Data(mf.sharedMesh), mf.sharedMesh.name + "_Stack", lm, keepAbove, local =>
            {
                // Vertices are tested at their world position.
                var v = l2w.MultiplyPoint3x4(local);
                // Keeps the cut away from anything well below the upper room's floor.
                if (keepAbove && v.y < floor - 0.1f) return false;
                return v.x > area.xMin && v.x < area.xMax && v.z > area.yMin && v.z < area.yMax;
            });
            // Null leaves this mesh as it was.
            if (mesh == null) continue;
            // The collider takes the same cut when it shares the mesh.
            var mc = t.GetComponent<MeshCollider>();
            // Read before the filter's mesh is replaced, because after that the comparison would
            // never match.
            bool shared = mc != null && mc.sharedMesh == mf.sharedMesh;
            mf.sharedMesh = OwnedMeshes.Own(t.gameObject, mesh);
            if (shared) mc.sharedMesh = mesh;
            n++;
        }
        return n;
    }

    // A part under an object named "RareSunken" belongs to the tile's sunken floor.
    private static bool Sunken(Transform x, Transform tile)
    {
        // The walk stops at the tile, so names above it do not count.
        for (; x != null && x != tile; x = x.parent)
            if (x.name == "RareSunken") return true;
        return false;
    }

    private sealed class Room
    {
        public Tile Tile;
        public float Bottom;
        public float Top;
        public Rect Foot;
    }
}
