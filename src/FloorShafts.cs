using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// EXPERIMENTAL: a hole straight through the floor between two of the big Level 0 rooms
/// that happen to line up one above the other, opening the lower room's ceiling and the
/// upper room's floor. Off until it is ready and looks good.
/// </summary>
internal static class FloorShafts
{
    /// <summary>Off on the real run.</summary>
    internal const bool Enabled = false;
    internal const bool ForceTest = false;
    /// <summary>Chance of a hole in a floor, and a cap on how many go in one run.</summary>
    private const double PairChance = 0.5;
    private const int MaxShafts = 2;
    /// <summary>How big a room has to be, and the gap between two stacked ones.</summary>
    private const float MinSide = 9f;
    private const float MinArea = 100f;
    private const float Margin = 2.4f;
    private const float MaxGap = 40f;
    internal const string Name = "BR_FloorShaft";

    private static DunGen.Dungeon done;

    // Room kinds that never get a shaft.
    private static readonly string[] SkipTags = {"l0vault", "balcony", "tall", "stairs", "ramp", "authored", "async", "speakerroom", "chasm", "homeentrance", "DeliveryShip", "christmas"};

    /// <summary>
    /// One candidate room in world terms. Foot is its x/z footprint, with world z stored in the
    /// Rect's y. Ceil includes any extra height added by CeilingRaise.
    /// </summary>
    private sealed class Room
    {
        public DunGen.Tile Tile;
        public TileSpec Spec;
        public BiomeDef Biome;
        public float Floor;
        public float Ceil;
        public Rect Foot;
    }

    internal static void Apply(DunGen.Dungeon dungeon)
    {
        // The dungeon is marked done before building, so a build that throws is not tried again
        // for the same dungeon.
        if (!Enabled || dungeon == null || done == dungeon) return;
        done = dungeon;
        // A failure is only logged. It never leaves this method, so the rest of the round carries
        // on with whatever was already cut.
        try { Build(dungeon); }
        catch (Exception e) { Plugin.Log.LogError($"[FloorShaft] (experimental) failed: {e.Message}\n{e.StackTrace}"); }
    }

    static readonly Dictionary<string, TileSpec> Specs = new Dictionary<string, TileSpec>();
    /// <summary>Reading a mesh back (for slicing it at the hole) is slow, so it is read once a round and kept in here.</summary>
    static readonly Dictionary<Mesh, MeshCut.Data> DataCache = new Dictionary<Mesh, MeshCut.Data>();

    private static void Build(DunGen.Dungeon dungeon)
    {
        // Both caches are rebuilt every build. Specs is keyed by template name because the placed
        // tiles are clones.
        Specs.Clear();
        DataCache.Clear();
        foreach (var kv in TileFactory.TemplateSpec) if (kv.Key != null) Specs[kv.Key.name] = kv.Value;
        var rooms = new List<Room>();
        var all = new List<DunGen.Tile>();
        foreach (var t in dungeon.AllTiles)
        {
            if (t == null) continue;
            all.Add(t);
            var r = Eligible(t);
            if (r != null) rooms.Add(r);
        }

        // Every (lower, higher, free space) the pair of them can make.
        var pairs = new List<(Room lo, Room hi, Rect area)>();
        foreach (var lo in rooms)
        foreach (var hi in rooms)
        {
            // Keeps only pairs where hi's floor is at or above lo's ceiling (2 cm slack) and the
            // gap is at most MaxGap. This also stops a pair from showing up a second time in
            // reverse.
            if (ReferenceEquals(lo, hi) || hi.Floor < lo.Ceil - 0.02f || hi.Floor - lo.Ceil > MaxGap) continue;
            // Each footprint loses Margin on every side. Two aligned 10 x 10 rooms give a 5.2 x
            // 5.2 shared area, which passes the 1.8 m minimum.
            var area = Overlap(Shrink(lo.Foot, Margin), Shrink(hi.Foot, Margin));
            if (area.width >= 1.8f && area.height >= 1.8f) pairs.Add((lo, hi, area));
        }

        // Seeded from the map seed, so the same seed picks the same pairs, sizes and spots.
        // unchecked lets the multiply wrap instead of throwing.
        var rng = new System.Random(unchecked(StartOfRound.Instance.randomMapSeed * 37 + 7717));
        var used = new HashSet<DunGen.Tile>();
        int done = 0, eligible = 0, noSpot = 0;
        if (pairs.Count == 0)
        {
            Plugin.Log.LogWarning($"[FloorShaft] (experimental) no stacked pair of {rooms.Count} big Level 0 room(s) this round.");
            return;
        }
        // Colliders have to match their transforms before the OverlapBox queries in Check run.
        Physics.SyncTransforms();
        foreach (var (lo, hi, area) in pairs)
        {
            if (done >= MaxShafts) break;
            // A tile takes part in at most one shaft. The roll only happens for pairs that are
            // still free, so the random sequence depends on pair order.
            if (used.Contains(lo.Tile) || used.Contains(hi.Tile) || rng.NextDouble() >= 0.5) continue;
            eligible++;
            // Base side is 1.6 to 2.2 m, and each axis is then varied by ±12%. For example, s = 2
            // and a factor of 1.12 give 2.24, which a 1.8 m wide area clamps to 1.8.
            float s = Mathf.Lerp(1.6f, 2.2f, (float)rng.NextDouble());
            float sx = s * Mathf.Lerp(0.88f, 1.12f, (float)rng.NextDouble());
            float sz = s * Mathf.Lerp(0.88f, 1.12f, (float)rng.NextDouble());
            sx = Mathf.Min(sx, area.width); sz = Mathf.Min(sz, area.height);
            if (!TryPair(lo, hi, area, sx, sz, rng, all, out string why))
            {
                noSpot++;
                Plugin.Log.LogInfo($"[FloorShaft]   {lo.Tile.name} -> {hi.Tile.name}: not used ({why}).");
                continue;
            }
            used.Add(lo.Tile); used.Add(hi.Tile); done++;
        }
        if (done > 0) OpeningCulling.Refresh(); // only now that the mesh has changed
        Plugin.Log.LogWarning($"[FloorShaft] (experimental) {done} shaft(s) cut this round; {pairs.Count} stacked pair(s) of {rooms.Count} big Level 0 room(s), {eligible} rolled, {noSpot} with no clear spot.");
    }

    private static Room Eligible(DunGen.Tile t)
    {
        var biome = TileFactory.BiomeOf(t.gameObject);
        if (biome == null || (biome.Id != "L0" && biome.Id != "L0D")) return null;
        var spec = SpecOf(t);
        if (spec == null || spec.Drop > 0f || spec.Holes.Count > 0 || spec.Look != null) return null;
        foreach (var tag in SkipTags) if (spec.Tags.Contains(tag)) return null;
        // Both sides must be at least 9 m and the area at least 100 m². A 9 x 11 room (99 m²)
        // fails, while a 10 x 10 room passes.
        if (Mathf.Min(spec.W, spec.D) < MinSide || spec.W * spec.D < MinArea) return null;
        var fwd = t.transform.right;
        // Only turns of a multiple of 90° about y are allowed, so the footprint stays axis-aligned
        // in world space.
        if (Mathf.Abs(fwd.y) > 0.01f || (Mathf.Abs(fwd.x) > 0.01f && Mathf.Abs(fwd.z) > 0.01f)) return null;
        // A non-positive spec height falls back to the biome's ceiling height.
        float height = spec.Height > 0f ? spec.Height : biome.CeilingHeight;
        // Min/max is taken because a 90° or 180° turn can swap or flip the corners.
        var a = t.transform.TransformPoint(new Vector3(-spec.W / 2f, 0f, -spec.D / 2f));
        var b = t.transform.TransformPoint(new Vector3(spec.W / 2f, 0f, spec.D / 2f));
        return new Room { Tile = t, Spec = spec, Biome = biome, Floor = t.transform.position.y,
            Ceil = t.transform.position.y + height + CeilingRaise.Extra(t), Foot = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z)) };
    }

    private static TileSpec SpecOf(DunGen.Tile t)
    {
        // Drops the 7-character "(Clone)" suffix and any spaces left before it.
        string name = t.name.EndsWith("(Clone)") ? t.name.Substring(0, t.name.Length - 7).Trim() : t.name;
        return Specs.TryGetValue(name, out var spec) ? spec : null;
    }

    /// <summary>Belongs to the room's own shell: the tile itself or a partition spot on it.</summary>
    private static bool Shell(Transform x, DunGen.Tile t)
    {
        var up = x.parent;
        if (up == t.transform) return true;
        // A partition spot counts only while it is active, so switched-off partitions stay out.
        return up != null && up.parent == t.transform && up.name.StartsWith("PartitionSpot") && up.gameObject.activeInHierarchy;
    }

    /// <summary>Not angled or scaled: pieces like this have a straight edge to cut.</summary>
    private static bool Aligned(Transform x)
    {
        var fwd = x.right;
        // True only for a right vector along world x or z and a world scale within about 0.01 of
        // one. Both are needed for cuts made along world axes to land straight.
        bool flat = Mathf.Abs(fwd.y) < 0.01f && (Mathf.Abs(fwd.x) < 0.01f || Mathf.Abs(fwd.z) < 0.01f);
        return flat && (x.lossyScale - Vector3.one).sqrMagnitude < 0.0001f;
    }

    /// <summary>
    /// Tries one hole size at up to twelve places in this pair's own space, nearest to the
    /// lower room's middle first, and cuts the first one that is clear (see <see cref="Check"/>
    /// and <see cref="Cut"/>).
    /// </summary>
    private static bool TryPair(Room lo, Room hi, Rect area, float sx, float sz, System.Random rng, List<DunGen.Tile> allTiles, out string why)
    {
        why = "";
        // The shell meshes of both rooms (to be sliced at the hole), and every other renderer.
        var parts = new List<Part>();
        var others = new List<Renderer>();
        foreach (var room in new[] { lo, hi })
        foreach (var r in room.Tile.GetComponentsInChildren<Renderer>(false))
        {
            if (!r.enabled) continue;
            // Only readable meshes can be read back and sliced. Every other renderer goes to
            // others, where it can block a spot.
            if (r is MeshRenderer mr && Shell(r.transform, room.Tile) && r.name.StartsWith("Mesh_") && Aligned(r.transform))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable)
                {
                    parts.Add(new Part { Mf = mf, R = mr, Room = room });
                    continue;
                }
            }
            others.Add(r);
        }
        // Starts from the lower room's centre, clamped so a hole of this size still fits inside
        // the shared area.
        var mid = new Vector2(Mathf.Clamp(lo.Tile.transform.position.x, area.xMin + sx / 2f, area.xMax - sx / 2f),
                              Mathf.Clamp(lo.Tile.transform.position.z, area.yMin + sz / 2f, area.yMax - sz / 2f));
        var spots = new List<Vector2>();
        for (int ix = -2; ix <= 2; ix++)
        for (int iz = -2; iz <= 2; iz++)
        {
            // A 5 x 5 grid at 1.1 m steps, each point jittered by up to ±0.2 m. Points whose hole
            // would leave the area are dropped.
            var p = mid + new Vector2(ix * 1.1f, iz * 1.1f) + new Vector2((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * 0.4f;
            if (p.x - sx / 2f < area.xMin || p.x + sx / 2f > area.xMax || p.y - sz / 2f < area.yMin || p.y + sz / 2f > area.yMax) continue;
            spots.Add(p);
        }
        spots.Sort((a, b) => ((a - mid).sqrMagnitude).CompareTo((b - mid).sqrMagnitude));
        // Only the 12 spots nearest the centre are kept, and they are tried in that order.
        if (spots.Count > 12) spots.RemoveRange(12, spots.Count - 12);
        if (spots.Count == 0) { why = "no spot inside both rooms"; return false; }
        // Union of every candidate hole. Triangles are filtered once against it instead of once
        // per spot.
        var best = new Rect(spots[0].x, spots[0].y, 0, 0);
        foreach (var q in spots) best = Rect.MinMaxRect(Mathf.Min(best.xMin, q.x - sx / 2f), Mathf.Min(best.yMin, q.y - sz / 2f), Mathf.Max(best.xMax, q.x + sx / 2f), Mathf.Max(best.yMax, q.y + sz / 2f));
        // The shell triangles near the spots, in world space.
        foreach (var p in parts)
        {
            var b = p.R.bounds;
            if (b.max.x <= best.xMin || b.min.x >= best.xMax || b.max.z <= best.yMin || b.min.z >= best.yMax) continue;
            // A shell mesh's bounds cover the whole room, so its real triangles are kept instead.
            var md = p.Mf.sharedMesh;
            // D is only filled for parts near the spots. Cut skips parts whose D stays null.
            if (!DataCache.TryGetValue(md, out p.D)) DataCache[md] = p.D = new MeshCut.Data(md);
            p.Near = new List<Vector3>();
            var m = p.Mf.transform.localToWorldMatrix;
            foreach (var sub in p.D.Sub)
            for (int i = 0; i + 2 < sub.Length; i += 3)
            {
                var ta = m.MultiplyPoint3x4(p.D.P[sub[i]]); var tb = m.MultiplyPoint3x4(p.D.P[sub[i + 1]]); var tc = m.MultiplyPoint3x4(p.D.P[sub[i + 2]]);
                if (Mathf.Max(ta.x, Mathf.Max(tb.x, tc.x)) <= best.xMin || Mathf.Min(ta.x, Mathf.Min(tb.x, tc.x)) >= best.xMax
                    || Mathf.Max(ta.z, Mathf.Max(tb.z, tc.z)) <= best.yMin || Mathf.Min(ta.z, Mathf.Min(tb.z, tc.z)) >= best.yMax) continue;
                p.Near.Add(ta); p.Near.Add(tb); p.Near.Add(tc);
            }
        }
        string reason = "no spot inside both rooms";
        foreach (var c in spots)
        {
            var area2 = new Rect(c.x - sx / 2f, c.y - sz / 2f, sx, sz);
            if (Check(lo, hi, area2, parts, others, allTiles, out var cuts, out var slabs, out var owner, out reason))
            {
                Cut(lo, hi, area2, parts, cuts, slabs, owner);
                why = "";
                Plugin.Log.LogWarning($"[FloorShaft] EXPERIMENTAL: {sx:0.0} x {sz:0.0} m shaft from {lo.Tile.name} (ceiling {lo.Ceil:0.0}) up to {hi.Tile.name} (floor {hi.Floor:0.0}) at ({c.x:0.0}, {c.y:0.0}); {cuts.Count} pillar/half wall cut(s).");
                return true;
            }
        }
        why = reason;
        return false;
    }

    /// <summary>A shell mesh of one of the two rooms, to be sliced at the hole.</summary>
    private sealed class Part
    {
        public MeshFilter Mf;
        public MeshRenderer R;
        public MeshCut.Data D;
        public Room Room;
        // The part's triangles near the spots, in world space.
        public List<Vector3> Near;
    }

    private static bool Check(Room lo, Room hi, Rect hole, List<Part> parts, List<Renderer> others, List<DunGen.Tile> allTiles, out List<BoxCollider> cuts, out List<BoxCollider> slabs, out Dictionary<BoxCollider, MeshRenderer> owner, out string why)
    {
        cuts = new List<BoxCollider>();
        slabs = new List<BoxCollider>();
        owner = new Dictionary<BoxCollider, MeshRenderer>();
        why = "";
        // Lights are looked for 0.5 m beyond the hole's edge.
        var ren = Grow(hole, 0.5f);

        // No light in the spot.
        foreach (Transform a in lo.Tile.transform)
            if (a.name.StartsWith("LightAnchor_") && ren.Contains(new Vector2(a.position.x, a.position.z)))
            { why = "a light at the spot"; return false; }

        // No other room in the gap between the lower ceiling and the upper floor.
        var mainBounds = new Bounds(new Vector3(hole.center.x, (lo.Ceil + hi.Floor) / 2f, hole.center.y), new Vector3(hole.width, Mathf.Max(0.01f, hi.Floor - lo.Ceil), hole.height));
        // Only gaps over 0.3 m are checked. Tile bounds shrink by 0.2 m so neighbours that merely
        // touch the column do not count.
        if (hi.Floor - lo.Ceil > 0.3f)
        foreach (var t in allTiles)
        {
            if (t == lo.Tile || t == hi.Tile) continue;
            var b2 = t.Bounds; b2.Expand(-0.2f);
            if (b2.Intersects(mainBounds)) { why = "another room in between"; return false; }
        }

        // Gameplay colliders in the column from the lower floor up to the upper ceiling.
        var college = new Bounds(new Vector3(hole.center.x, (lo.Floor + hi.Ceil) / 2f, hole.center.y), new Vector3(hole.width, hi.Ceil - lo.Floor, hole.height));
        // The box is 1 cm narrower on x and z so colliders that only touch the hole's edge are not
        // hit. Triggers are ignored.
        var hits = Physics.OverlapBox(college.center, college.extents - new Vector3(0.01f, 0f, 0.01f), Quaternion.identity, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        foreach (var k in hits)
        {
            if (k == null || !k.enabled || k.name == "RadarMap") continue;
            var b = k.bounds;
            bool inLow = k.transform.IsChildOf(lo.Tile.transform);
            bool inHi = k.transform.IsChildOf(hi.Tile.transform);
            var room = inLow ? lo : inHi ? hi : null;
            bool shell = room != null && k is BoxCollider && Aligned(k.transform) && (InColliders(k.transform, room.Tile) || Shell(k.transform, room.Tile));
            // A pillar or half wall of the room's own shell is cut along with the hole.
            if (shell && k.name == "Col_Clear" && Tall(k, room)) { cuts.Add((BoxCollider)k); continue; }
            // Pieces low in the lower room or high in the upper room are not in the way.
            if (inLow && b.max.y < lo.Ceil - 0.5f) continue;
            if (inHi && b.min.y >= hi.Ceil - 0.15f) continue;
            // The shell's own ceiling slab (lower room) or floor slab (upper room) gets a gap
            // cut in it; anything else blocks the spot.
            if (shell && inLow && b.min.y >= lo.Ceil - 0.2f) { slabs.Add((BoxCollider)k); continue; }
            if (shell && inHi && b.max.y <= hi.Floor + 0.02f) { slabs.Add((BoxCollider)k); continue; }
            why = $"something in the way ({k.name} in {(inLow ? "lower" : inHi ? "upper" : "other")} room, y {b.min.y:0.00}-{b.max.y:0.00}, size {b.size.x:0.0}x{b.size.z:0.0}; lower {lo.Floor:0.00}-{lo.Ceil:0.00}, upper {hi.Floor:0.00}-{hi.Ceil:0.00}, box {k is BoxCollider}, aligned {Aligned(k.transform)})";
            return false;
        }

        // The lower room's ceiling slabs and the upper room's floor slabs over the spot are split around the hole too.
        foreach (var room in new[] { lo, hi })
        {
            var holder = room.Tile.transform.Find("Colliders");
            if (holder == null) continue;
            foreach (var c in holder.GetComponentsInChildren<BoxCollider>(false))
            {
                if (!c.enabled || slabs.Contains(c) || cuts.Contains(c)) continue;
                var b = c.bounds;
                if (b.max.x <= hole.xMin || b.min.x >= hole.xMax || b.max.z <= hole.yMin || b.min.z >= hole.yMax) continue;
                // The lower room's ceiling slab, or the upper room's floor slab.
                bool isFloorSlab = room == lo ? (b.min.y >= lo.Ceil - 0.2f && b.max.y <= lo.Ceil + 0.05f) : (b.max.y <= hi.Floor + 0.02f && b.min.y >= hi.Floor - 0.6f);
                if (!isFloorSlab) continue;
                // A turned slab cannot be split along world axes, so the whole spot is given up.
                if (!Aligned(c.transform)) { why = "a turned floor or ceiling piece"; return false; }
                slabs.Add(c);
            }
        }

        // Other mesh bits (not shell meshes) in the spot.
        foreach (var r in others)
        {
            if (r == null) continue;
            var b = r.bounds;
            if (b.max.x <= hole.xMin || b.min.x >= hole.xMax || b.max.z <= hole.yMin || b.min.z >= hole.yMax) continue;
            bool inLowR = r.transform.IsChildOf(lo.Tile.transform);
            if (inLowR && b.max.y < lo.Ceil - 0.5f) continue;
            // Any renderer not under the lower tile is judged against the upper room's ceiling.
            if (!inLowR && b.min.y >= hi.Ceil - 0.15f) continue;
            why = "something in the way (" + r.name + ")";
            return false;
        }

        // Every shell triangle that crosses the spot has to belong to a pillar or half wall
        // being cut, or lie low in the lower room; anything else blocks it. Triangles lying
        // flat on the ceiling or floor line are skipped.
        var tall = new List<Bounds>();
        // Grown by 16 cm so mesh faces lying on a pillar's surface still count as inside it.
        foreach (var c in cuts) { var b = c.bounds; b.Expand(0.16f); tall.Add(b); }
        var near = new Dictionary<BoxCollider, Dictionary<MeshRenderer, int>>();
        foreach (var p in parts)
        {
            if (p.Near == null) continue;
            bool low = p.Room == lo;
            for (int i = 0; i + 2 < p.Near.Count; i += 3)
            {
                var a = p.Near[i]; var b2 = p.Near[i + 1]; var c = p.Near[i + 2];
                // The 1e-4 margin skips triangles that only touch the hole's edge.
                if (Mathf.Max(a.x, Mathf.Max(b2.x, c.x)) <= hole.xMin + 1e-4f || Mathf.Min(a.x, Mathf.Min(b2.x, c.x)) >= hole.xMax - 1e-4f
                     || Mathf.Max(a.z, Mathf.Max(b2.z, c.z)) <= hole.yMin + 1e-4f || Mathf.Min(a.z, Mathf.Min(b2.z, c.z)) >= hole.yMax - 1e-4f) continue;
                var mid = (a + b2 + c) / 3f;
                // The lower room's floor and the upper room's ceiling stay whole, so triangles on
                // them never block.
                if (low ? mid.y <= lo.Floor + 0.03f : mid.y >= hi.Ceil - 0.03f) continue;
                if (Mathf.Abs(mid.y - (low ? lo.Ceil : hi.Floor)) < 0.1f
                    && Mathf.Abs(Vector3.Cross(b2 - a, c - a).normalized.y) > 0.9f) continue; // coplanar top face a touch off
                int t = InTall(tall, mid);
                if (t >= 0)
                {
                    if (!near.TryGetValue(cuts[t], out var d)) near[cuts[t]] = d = new Dictionary<MeshRenderer, int>();
                    d.TryGetValue(p.R, out int n);
                    d[p.R] = n + 1;
                }
                else if (!low || Mathf.Max(a.y, Mathf.Max(b2.y, c.y)) >= lo.Ceil - 0.5f)
                {
                    why = "part of the room in the way (" + p.Mf.name + " at " + mid.ToString("F1") + ")";
                    return false;
                }
            }
        }
        // Each pillar or half wall belongs to the shell mesh with the most triangles inside it,
        // so that mesh is the one that gets the cap.
        foreach (var kv in near)
        {
            MeshRenderer best = null; int bestN = -1;
            // Strict > means that on a tie, the first renderer found keeps the pillar.
            foreach (var kv2 in kv.Value) if (kv2.Value > bestN) { bestN = kv2.Value; best = kv2.Key; }
            owner[kv.Key] = best;
        }
        return true;
    }

    private static int InTall(List<Bounds> tall, Vector3 g)
    {
        for (int i = 0; i < tall.Count; i++) if (tall[i].Contains(g)) return i;
        return -1;
    }

    // ------------------------------------------------------------- cutting

    /// <summary>Straight from a tile's "Colliders" holder (not a decoration made in code).</summary>
    private static bool InColliders(Transform x, DunGen.Tile t) => x.parent != null && x.parent.name == "Colliders" && x.parent.parent == t.transform;

    /// <summary>Stands on the room's floor, at least 0.9 m tall, and stays under its ceiling: the pillar and half-wall pieces.</summary>
    private static bool Tall(Collider k, Room room)
    {
        var b = k.bounds;
        return b.min.y <= room.Floor + 0.15f && b.size.y >= 0.9f && b.max.y <= room.Ceil + 0.05f;
    }

    private static void Cut(Room lo, Room hi, Rect hole, List<Part> parts, List<BoxCollider> cuts, List<BoxCollider> slabs, Dictionary<BoxCollider, MeshRenderer> owner)
    {
        // Shell meshes: the triangles over the hole are taken out; in the lower room only
        // those near its ceiling or on a pillar or half wall being cut.
        var tall = new List<Bounds>();
        foreach (var c in cuts) { var b = c.bounds; b.Expand(0.16f); tall.Add(b); }
        foreach (var p in parts)
        {
            if (p.D == null) continue;
            var t = p.Mf.transform;
            var m = t.localToWorldMatrix;
            // Hole corners in the mesh's own space. Min/max is needed because a 90° turn can swap
            // or flip the axes. y is ignored because the cut is in x/z only.
            var p0 = t.InverseTransformPoint(new Vector3(hole.xMin, 0, hole.yMin));
            var p1 = t.InverseTransformPoint(new Vector3(hole.xMax, 0, hole.yMax));
            float xa = Mathf.Min(p0.x, p1.x), xb = Mathf.Max(p0.x, p1.x), za = Mathf.Min(p0.z, p1.z), zb = Mathf.Max(p0.z, p1.z);
            bool isLo = p.Room == lo;
            // In the lower room, only triangles above the floor that are either within 0.5 m of
            // the ceiling or inside a cut pillar are removed. In the upper room, everything below
            // its ceiling over the hole goes, which keeps the lower floor and the upper ceiling.
            var mesh = MeshCut.Cut(p.D, p.Mf.sharedMesh.name + "_Shaft", xa, xb, za, zb, local =>
            {
                var w = m.MultiplyPoint3x4(local);
                if (isLo)
                    return w.y > lo.Floor + 0.03f && (w.y > lo.Ceil - 0.5f || InTall(tall, w) >= 0);
                return w.y < hi.Ceil - 0.03f;
            });
            // A null result leaves the shared mesh as it was.
            if (mesh != null) p.Mf.sharedMesh = OwnedMeshes.Own(p.Mf.gameObject, mesh);
        }

        // End caps for each cut pillar or half wall, in the shell mesh that owns it (or else the room's wall mesh), so they share its look.
        // One cap for the whole hole per shell mesh (a new mesh object for every pillar would stack flickery faces on the surfaces already there).
        var capOf = new Dictionary<MeshRenderer, (MeshBuilder mb, Room room)>();
        var caps = capOf;
        foreach (var c in cuts)
        {
            // With no owner, the room's wall mesh (name "Mesh_" plus the biome's wall key)
            // supplies the look.
            if (!owner.TryGetValue(c, out var sMR) || sMR == null)
                foreach (var p in parts)
                    if (p.Room.Tile.transform == (c.transform.IsChildOf(lo.Tile.transform) ? lo.Tile.transform : hi.Tile.transform) && p.R.name.StartsWith("Mesh_" + p.Room.Biome.WallKey)) { sMR = p.R; break; }
            if (sMR == null) continue;
            var which = c.transform.IsChildOf(lo.Tile.transform) ? lo : hi;
            if (!caps.TryGetValue(sMR, out var capMb)) caps[sMR] = capMb = (new MeshBuilder(), which);
            Caps(capMb.mb, c.bounds, hole, which);
        }
        foreach (var kv in capOf) Piece(kv.Value.room.Tile.transform, kv.Key, kv.Value.mb, "Cap");

        // The pillar and half-wall colliders are split around the hole.
        foreach (var c in cuts) Split(c, hole);

        // Floor slabs and ceiling slabs of whole tiles are split too, where the hole crosses them.
        foreach (var c in slabs) Split(c, hole);

        // Walls lining the gap between the lower room's ceiling and the upper room's floor.
        if (hi.Floor - lo.Ceil > 0.005f)
        {
            MeshRenderer look = null;
            foreach (var p in parts)
                if (p.Room == lo && p.R.name.StartsWith("Mesh_" + lo.Biome.WallKey)) { look = p.R; break; }
            var onto = new MeshBuilder();
            // The lining reaches 2 mm into the ceiling and the floor so no seam shows at either
            // edge.
            float t0 = lo.Ceil - 0.002f, t1 = hi.Floor + 0.002f;
            // Each side's normal points into the hole, with corners ordered to match.
            Wall(onto, new Vector3(hole.xMin, 0f, hole.yMin), new Vector3(hole.xMax, 0f, hole.yMin), Vector3.forward, t0, t1, lo);
            Wall(onto, new Vector3(hole.xMax, 0f, hole.yMax), new Vector3(hole.xMin, 0f, hole.yMax), Vector3.back, t0, t1, lo);
            Wall(onto, new Vector3(hole.xMin, 0f, hole.yMax), new Vector3(hole.xMin, 0f, hole.yMin), Vector3.right, t0, t1, lo);
            Wall(onto, new Vector3(hole.xMax, 0f, hole.yMin), new Vector3(hole.xMax, 0f, hole.yMax), Vector3.left, t0, t1, lo);
            if (look != null) Piece(lo.Tile.transform, look, onto, "Walls");
            else { var mat = MaterialLibrary.Get(lo.Biome.WallKey); if (mat != null) Piece(lo.Tile.transform, null, onto, "Walls", mat); }
        }

        // The upper room's AI nodes over the hole are switched off and dropped from the list.
        if (RoundManager.Instance != null && RoundManager.Instance.insideAINodes != null)
        {
            var keep = new List<GameObject>();
            // AI nodes up to 0.6 m past the hole's edge are treated as over it.
            var cover = Grow(hole, 0.6f);
            int hid = 0;
            foreach (var n in RoundManager.Instance.insideAINodes)
            {
                if (n != null && n.transform.IsChildOf(hi.Tile.transform) && cover.Contains(new Vector2(n.transform.position.x, n.transform.position.z)))
                { n.tag = "Untagged"; n.SetActive(false); hid++; }
                else keep.Add(n);
            }
            // The array is replaced only when a node was actually hidden.
            if (hid > 0) RoundManager.Instance.insideAINodes = keep.ToArray();
        }

        // Each side sees the other so culling keeps both levels up while the monster is on the other one.
        Link(lo.Tile, hi.Tile);
        Link(hi.Tile, lo.Tile);
        // The new split colliders are picked up by physics queries straight away.
        Physics.SyncTransforms();
    }

    /// <summary>Links one tile to another for culling.</summary>
    private static void Link(DunGen.Tile from, DunGen.Tile to)
    {
        if (!NeighbourOpenings.Links.TryGetValue(from, out var list)) NeighbourOpenings.Links[from] = list = new List<DunGen.Tile>();
        // A link is added once, however often a pair is cut.
        if (!list.Contains(to)) list.Add(to);
    }

    /// <summary>End faces of a cut tall piece, where the sides of the hole cross it.</summary>
    private static void Caps(MeshBuilder mb, Bounds b, Rect hole, Room room)
    {
        float h = room.Ceil - room.Floor;
        // v runs 0 to 1 over the room's height, and u is the world coordinate halved, so the
        // texture repeats every 2 m. A cap edge at z = 3 gets u = 1.5.
        Vector2 V(float y) => new Vector2(0f, (y - room.Floor) / h);
        float y0 = b.min.y, y1 = b.max.y;
        foreach (var (x, nx) in new[] { (hole.xMin, 1f), (hole.xMax, -1f) })
        {
            // A cap is made only where this hole side passes through the box's inside, with 1 mm
            // slack. Each cap faces into the hole.
            if (b.min.x >= x - 0.001f || b.max.x <= x + 0.001f) continue;
            float az = Mathf.Max(b.min.z, hole.yMin), bz = Mathf.Min(b.max.z, hole.yMax);
            if (bz - az < 0.005f) continue;
            mb.Quad(new Vector3(x, y0, az), new Vector3(x, y0, bz), new Vector3(x, y1, bz), new Vector3(x, y1, az),
                new Vector3(nx, 0, 0), V(y0) + new Vector2(az / 2f, 0), V(y0) + new Vector2(bz / 2f, 0), V(y1) + new Vector2(bz / 2f, 0), V(y1) + new Vector2(az / 2f, 0));
        }
        foreach (var (z, nz) in new[] { (hole.yMin, 1f), (hole.yMax, -1f) })
        {
            if (b.min.z >= z - 0.001f || b.max.z <= z + 0.001f) continue;
            float ax = Mathf.Max(b.min.x, hole.xMin), cx2 = Mathf.Min(b.max.x, hole.xMax);
            if (cx2 - ax < 0.005f) continue;
            mb.Quad(new Vector3(ax, y0, z), new Vector3(cx2, y0, z), new Vector3(cx2, y1, z), new Vector3(ax, y1, z),
                new Vector3(0, 0, nz), V(y0) + new Vector2(ax / 2f, 0), V(y0) + new Vector2(cx2 / 2f, 0), V(y1) + new Vector2(cx2 / 2f, 0), V(y1) + new Vector2(ax / 2f, 0));
        }
    }

    /// <summary>A wall piece from a to b with its normal; one side of the lining of the gap.</summary>
    private static void Wall(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 n, float y0, float y1, Room lo)
    {
        float h = lo.Ceil - lo.Floor, len = Vector3.Distance(a, b);
        mb.Quad(new Vector3(a.x, y0, a.z), new Vector3(b.x, y0, b.z), new Vector3(b.x, y1, b.z), new Vector3(a.x, y1, a.z),
            n, new Vector2(0, y0 / h), new Vector2(len / 2f, y0 / h), new Vector2(len / 2f, y1 / h), new Vector2(0, y1 / h));
    }

    /// <summary>New render piece in a tile, made the same way as the level's own pieces.</summary>
    private static void Piece(Transform tile, MeshRenderer like, MeshBuilder mb, string what, Material mat = null)
    {
        // An empty builder creates no object.
        if (mb.IsEmpty) return;
        var go = new GameObject("BR_FloorShaft_" + what) { layer = like != null ? like.gameObject.layer : tile.gameObject.layer };
        go.transform.SetParent(tile, true);
        // Vertices are built in world coordinates, so the piece sits at the world origin with no
        // rotation.
        go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh("BR_FloorShaft_" + what));
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = like != null ? like.sharedMaterial : mat;
        // The property block and shadow mode are copied so the piece renders like the mesh it
        // copies.
        if (like != null) { var mp = new MaterialPropertyBlock(); like.GetPropertyBlock(mp); mr.SetPropertyBlock(mp); mr.shadowCastingMode = like.shadowCastingMode; }
    }

    /// <summary>
    /// Splits a box collider into up to four pieces around the hole, each a new axis-aligned
    /// box in world space under the same parent as the original, which is then removed.
    /// </summary>
    private static void Split(BoxCollider bc, Rect hole)
    {
        var b = bc.bounds;
        var boxes = new List<Bounds>();
        void Add(float x0, float x1, float z0, float z1)
        {
            // Slivers under 1 cm are not made.
            if (x1 - x0 < 0.01f || z1 - z0 < 0.01f) return;
            boxes.Add(new Bounds(new Vector3((x0 + x1) / 2f, b.center.y, (z0 + z1) / 2f), new Vector3(x1 - x0, b.size.y, z1 - z0)));
        }
        // The x strips run the full z depth, and the z strips only span the hole's x range, so no
        // pieces overlap. A 0–10 box with a 4–6 hole gives x 0–4, x 6–10, and 4–6 pieces for z 0–4
        // and z 6–10.
        Add(b.min.x, Mathf.Min(b.max.x, hole.xMin), b.min.z, b.max.z);
        Add(Mathf.Max(b.min.x, hole.xMax), b.max.x, b.min.z, b.max.z);
        float ix0 = Mathf.Max(b.min.x, hole.xMin), ix1 = Mathf.Min(b.max.x, hole.xMax);
        Add(ix0, ix1, b.min.z, Mathf.Min(b.max.z, hole.yMin));
        Add(ix0, ix1, Mathf.Max(b.min.z, hole.yMax), b.max.z);

        var src = bc.gameObject;
        foreach (var box in boxes)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.transform.SetParent(src.transform.parent, true);
            go.transform.SetPositionAndRotation(box.center, Quaternion.identity);
            var col = go.AddComponent<BoxCollider>();
            col.size = box.size;
            col.isTrigger = bc.isTrigger;
            col.sharedMaterial = bc.sharedMaterial;
        }
        // Destroy is deferred to the end of the frame, so disabling first takes the collider out
        // of physics now.
        bc.enabled = false;
        UnityEngine.Object.Destroy(bc);
    }

    private static Rect Shrink(Rect r, float m) => Rect.MinMaxRect(r.xMin + m, r.yMin + m, r.xMax - m, r.yMax - m);
    private static Rect Grow(Rect r, float m) => Rect.MinMaxRect(r.xMin - m, r.yMin - m, r.xMax + m, r.yMax + m);
    /// <summary>
    /// Each max is clamped to its min, so disjoint rects give zero size rather than a negative one,
    /// and then fail the 1.8 m test.
    /// </summary>
    private static Rect Overlap(Rect a, Rect b) => Rect.MinMaxRect(
        Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin),
        Mathf.Max(Mathf.Max(a.xMin, b.xMin), Mathf.Min(a.xMax, b.xMax)),
        Mathf.Max(Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.yMax, b.yMax)));
}
