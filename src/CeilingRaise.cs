/*
 * Each new dungeon gets a seeded random pass over rooms whose templates were registered. A chosen
 * room has its ceiling objects lifted and the meshes and box colliders that cross a cut line just
 * below the old ceiling stretched. Each room's extra height goes into Raised, which Extra,
 * CeilingOf and OpeningTop read. For that reason the doorway seals and passage caps are built only
 * after every room has been raised. Register must have filled Limits before Apply runs, or no room
 * qualifies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

// Randomly raises the ceilings of registered rooms each round, stretching the geometry and
// box colliders that reach the old ceiling, then closes the openings the raise leaves over
// doorways and between connected rooms of different heights.
internal static class CeilingRaise
{
    internal const string Tag = "ceilvary";
    /// <summary>
    /// Upper bound on the raise limit that Register computes.
    /// </summary>
    private const float MaxCeiling = 4.6f;
    /// <summary>
    /// A room is raised when its seeded draw falls below this, so roughly a third of eligible
    /// rooms.
    /// </summary>
    private const double RaiseChance = 0.32;
    /// <summary>
    /// Raise amounts are whole multiples of this, from one step up to the room's headroom.
    /// </summary>
    private const float Step = 0.05f;
    // Meshes whose lowest point is within this distance of the old ceiling are lifted whole.
    private const float Band = 0.15f;
    // Mesh-less objects within this distance of the old ceiling are lifted whole.
    private const float Hung = 0.6f;

    /// <summary>
    /// The dungeon last processed; Apply returns early when handed the same instance again, so its
    /// geometry is never stretched twice.
    /// </summary>
    private static Dungeon done;
    // Per room template: its ceiling height and the highest ceiling it may be raised to.
    private static readonly Dictionary<string, (float raise, float limit)> Limits = new();
    // Per-room extra height given this round.
    private static readonly Dictionary<Tile, float> Raised = new();

    /// <summary>
    /// The limit is H plus the headroom left below 4.62 by the taller of H and highestDrawn, capped
    /// at MaxCeiling; e.g. H 3.0 and highestDrawn 3.2 give headroom 1.42 and limit min(4.6, 4.42) =
    /// 4.42. A negative headroom counts as zero, so the limit equals H and the room is never
    /// raised. Registering a template again overwrites it.
    /// </summary>
    internal static void Register(string template, float H, float highestDrawn)
    {
        float headroom = 4.62f - Mathf.Max(H, highestDrawn);
        Limits[template] = (H, Mathf.Min(MaxCeiling, H + Mathf.Max(0f, headroom)));
    }

    // The extra raise at one of this mod's rooms (0 m outside the mod, or when not raised).
    internal static float Extra(Tile t) => t != null && Raised.TryGetValue(t, out var e) ? e : 0f;

    internal static void Apply(Dungeon dungeon)
    {
        if (dungeon == null || dungeon == done || StartOfRound.Instance == null)
            return;
        done = dungeon;
        Raised.Clear();

        var watch = Stopwatch.StartNew();
        int seed = StartOfRound.Instance.randomMapSeed;
        int eligible = 0, meshes = 0;
        var amounts = new SortedDictionary<float, int>();
        foreach (var tile in dungeon.AllTiles)
        {
            if (tile == null) continue;
            // Instantiated tiles carry a "(Clone)" suffix of seven characters; stripping it
            // recovers the template name used as the Limits key.
            string tp = tile.name.EndsWith("(Clone)") ? tile.name[..^7].Trim() : tile.name;
            if (!Limits.TryGetValue(tp, out var lim)) continue;
            eligible++;

            var p = tile.transform.position;
            // Seeded from the map seed and the room position rounded to 0.1 m, so the same seed
            // and layout give each room the same draw and amount; unchecked lets the product wrap
            // instead of throwing.
            var rng = new System.Random(unchecked(seed * 71 + MusicSpeaker.StableHash(
                "ceilraise" + Mathf.RoundToInt(p.x * 10) + "," + Mathf.RoundToInt(p.y * 10) + "," + Mathf.RoundToInt(p.z * 10))));
            if (rng.NextDouble() >= RaiseChance) continue;
            // E.g. raise 3.0 and limit 3.4 give 0.4 / 0.05 + 0.001 = 8.001, so 8 steps; the 0.001
            // keeps float error such as 7.9999 from flooring to 7.
            int steps = Mathf.FloorToInt((lim.limit - lim.raise) / Step + 0.001f);
            if (steps < 1) continue;
            // Uniform over 1..steps, so dh lies between 0.05 m and the full headroom.
            float dh = Step * (1 + rng.Next(steps));
            // Never reach into a room stacked above this one.
            float above = RoomAbove(dungeon, tile, p.y + lim.raise);
            // Rounded down to whole steps below the gap; e.g. a gap of 0.17 gives 0.15. With
            // nothing above, the gap is float.MaxValue and dh is kept.
            if (above < dh) dh = Mathf.Floor(above / Step + 0.001f) * Step;
            // A gap under one step, or a negative one, leaves the room as it is.
            if (dh < 0.049f) continue;
            // On an exception the room is left out of Raised, though objects already moved before
            // the failure stay moved.
            try { meshes += Raise(tile, lim.raise, dh); }
            catch (Exception e) { Plugin.Log.LogError($"[CeilingRaise] {tile.name}: {e}"); continue; }
            // Recorded only after Raise succeeds, so Extra reports only raises that were applied.
            Raised[tile] = dh;
            // Keyed by the final ceiling height for the summary log line.
            var total = lim.raise + dh;
            amounts.TryGetValue(total, out int c);
            amounts[total] = c + 1;
        }

        // Sealing needs at least one raised room, but passage caps always run because connected
        // rooms can differ in height even with no raise.
        int sealed_ = Raised.Count > 0 ? SealOpenings() : 0;
        int capped = 0;
        try { capped = CapPassages(dungeon); }
        catch (Exception e) { Plugin.Log.LogError("[CeilingRaise] passage caps failed: " + e); }
        if (capped > 0)
            Plugin.Log.LogInfo($"[CeilingRaise] {capped} doorway passage(s) between rooms of different heights closed over the opening.");

        // Pushes the moved transforms and resized colliders to the physics scene immediately.
        if (Raised.Count > 0) Physics.SyncTransforms();
        var sb = new StringBuilder();
        foreach (var kv in amounts) sb.Append($" {kv.Key:0.00} m x{kv.Value}");
        Plugin.Log.LogInfo($"[CeilingRaise] {Raised.Count} of {eligible} Level 0 room(s) given a taller ceiling this round ({meshes} mesh(es) reshaped, {sealed_} doorway top(s) sealed, {watch.Elapsed.TotalMilliseconds:0} ms):{sb}");
    }

    // The smallest gap between the ceiling and the floor of any overlapping tile above it.
    private static float RoomAbove(Dungeon dungeon, Tile t, float ceil)
    {
        // Footprints must overlap by more than 0.02 m in both x and z, so tiles that only touch
        // side by side are ignored.
        var bb = t.Bounds;
        float above = float.MaxValue;
        foreach (var o in dungeon.AllTiles)
        {
            if (o == null || o == t) continue;
            var ob = o.Bounds;
            if (ob.min.x >= bb.max.x - 0.02f || ob.max.x <= bb.min.x + 0.02f) continue;
            if (ob.min.z >= bb.max.z - 0.02f || ob.max.z <= bb.min.z + 0.02f) continue;
            // The other tile's origin height is taken as its floor.
            float y = o.transform.position.y;
            // Only tiles whose floor is no more than 0.5 m below this ceiling count; e.g. ceiling
            // 3.0 and a floor at 3.3 give a gap of 0.28.
            if (y >= ceil - 0.5f) above = Mathf.Min(above, y - 0.02f - ceil);
        }
        return above;
    }

    // Lifts what sits at the ceiling by dh and stretches meshes and box colliders that reach it.
    private static int Raise(Tile tile, float H, float dh)
    {
        var root = tile.transform;
        // Heights are in tile space: cut is 0.15 m below the old ceiling, and hang is 0.6 m below
        // it.
        float cut = H - Band;
        float top = H - 0.02f;
        float hang = H - Hung;
        // Multiplied by each object's localToWorld, this gives object-to-tile matrices, so every
        // height compares directly against H.
        var toTile = root.worldToLocalMatrix;
        // A world-space offset along the tile's up, applied to lifted objects.
        var up = root.up * dh;
        int meshes = 0;
        // Each shared mesh is stretched once per placement.
        var shared = new Dictionary<(Mesh src, Matrix4x4 to), Mesh>();

        // Depth-first walk over the whole hierarchy below the tile root.
        var stack = new Stack<Transform>();
        foreach (Transform c in root) stack.Push(c);
        while (stack.Count > 0)
        {
            var x = stack.Pop();
            // Doorway objects are neither lifted nor stretched, but their children are still
            // visited.
            if (x.GetComponent<Doorway>() != null) { foreach (Transform c in x) stack.Push(c); continue; }
            var m = toTile * x.localToWorldMatrix;
            float lo, hi;
            var mf = x.GetComponent<MeshFilter>();
            bool hasMesh = mf != null && mf.sharedMesh != null;
            // A mesh's height range comes from its bounds' corners; an object without a mesh is
            // measured by its origin alone.
            if (hasMesh) Span(mf.sharedMesh.bounds, m, out lo, out hi);
            else lo = hi = m.MultiplyPoint3x4(Vector3.zero).y;
            // Lifted whole: a mesh lying entirely above cut, or a mesh-less, collider-less object
            // at or above hang that is a leaf or carries a light, light anchor or audio source.
            bool bareModel = hasMesh ? lo >= cut : lo >= hang && x.GetComponent<Collider>() == null && (x.childCount == 0 || HasHanging(x));

            if (bareModel)
            {
                x.position += up;
                // The children move with their parent, so they are not visited and cannot be
                // lifted twice.
                continue;
            }

            if (hasMesh && hi > cut)
            {
                var src = mf.sharedMesh;
                // Stretch reads vertex data, so meshes that are not readable are left unstretched.
                if (src.isReadable)
                {
                    // The key includes the placement matrix because the stretch depends on it;
                    // identical placements of one mesh share a single stretched copy.
                    var key = (src, m);
                    if (!shared.TryGetValue(key, out var built))
                        shared[key] = built = OwnedMeshes.Own(tile.gameObject, Stretch(src, m, cut, dh));
                    mf.sharedMesh = built;
                    var mc = x.GetComponent<MeshCollider>();
                    // The collider switches to the stretched mesh only when it used the same
                    // source mesh as the renderer.
                    if (mc != null && mc.sharedMesh == src) mc.sharedMesh = mf.sharedMesh;
                    meshes++;
                }
            }

            // Box colliders are checked on every object that was not lifted, with or without a
            // mesh.
            foreach (var bc in x.GetComponents<BoxCollider>())
                Box(bc, toTile, cut, top, hang, dh);

            foreach (Transform c in x) stack.Push(c);
        }

        return meshes;
    }

    // Fills the wall above a doorway of a raised room up to its new top.
    private static int SealOpenings()
    {
        int n = 0;
        foreach (var kv in DoorwaySizes.Sized)
        {
            var d = kv.Key;
            var (lo, hi, trim, top, mat, mid, height) = kv.Value;
            Vector2 Uv(float x, float z) => new((mid + x) / 2f, z / height);
            // Only untrimmed openings (trim at full top height) in a raised room are sealed.
            if (d == null || trim < top - 0.001f || !Raised.TryGetValue(d.Tile, out float extra)) continue;
            var other = d.ConnectedDoorway;
            if (other == null || !DoorwaySizes.Sized.TryGetValue(other, out var o)) continue;

            // The connected opening's world top: its trim height if it is trimmed, otherwise its
            // top plus its own room's raise.
            float oTop = other.transform.position.y +
                (o.Item3 < o.Item4 - 0.001f ? o.Item3 : o.Item4 + Extra(other.Tile));
            // The wall starts at the higher of the other side's top and this opening's old top. If
            // the other room was raised as much or more, the height is zero or negative and the
            // doorway is skipped.
            float wBottom = Mathf.Max(oTop, d.transform.position.y + top) - d.transform.position.y;
            // E.g. top 2.2 and extra 0.3 beside an unraised neighbour give a wall from 2.2 to 2.5.
            float wTop = top + extra;
            if (wTop - wBottom < 0.005f) continue;

            var menu = MaterialLibrary.Get(mat);
            if (menu == null) continue;

            var b = new MeshBuilder();
            // The face sits 0.002 m in front of the doorway plane in its local space.
            b.Quad(new Vector3(lo, wBottom, -0.002f), new Vector3(hi, wBottom, -0.002f), new Vector3(hi, wTop, -0.002f), new Vector3(lo, wTop, -0.002f),
                   Vector3.back, Uv(lo, wBottom), Uv(hi, wBottom), Uv(hi, wTop), Uv(lo, wTop));
            // Local z of the connected doorway gives the depth of the underside.
            float c = d.transform.InverseTransformPoint(other.transform.position).z;
            // The underside runs from just in front of the face to the connected doorway's depth,
            // padded by 0.002 m at each end.
            float near = Mathf.Min(-0.002f, c) - 0.002f, far = Mathf.Max(-0.002f, c) + 0.002f;
            // The underside is built twice, once facing down and once facing up, so it renders
            // from either side.
            b.Quad(new Vector3(lo, wBottom, near), new Vector3(lo, wBottom, far), new Vector3(hi, wBottom, far), new Vector3(hi, wBottom, near),
                   Vector3.down, Uv(lo, near), Uv(lo, far), Uv(hi, far), Uv(hi, near));
            b.Quad(new Vector3(lo, wBottom, near), new Vector3(hi, wBottom, near), new Vector3(hi, wBottom, far), new Vector3(lo, wBottom, far),
                   Vector3.up, Uv(lo, near), Uv(hi, near), Uv(hi, far), Uv(lo, far));
            var go = new GameObject("Mesh_" + mat) { layer = d.Tile.gameObject.layer };
            go.name = "BR_RaisedDoorTop";
            // Parented without keeping world position, so the quads' local coordinates are in
            // doorway space.
            go.transform.SetParent(d.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, b.ToMesh("BR_RaisedDoorTop"));
            go.AddComponent<MeshRenderer>().sharedMaterial = menu;
            n++;
        }
        return n;
    }

    // Closes the wall above a passage between two connected rooms whose ceilings or floors differ.
    private static int CapPassages(Dungeon dungeon)
    {
        Vector2 Uv(float x, float z) => new(x / 2f, z / 4.2f);
        int n = 0;
        // Both ends of a connection are marked, so each pair is handled only once.
        var done_ = new HashSet<Doorway>();
        foreach (var tile in dungeon.AllTiles)
        {
            if (tile == null) continue;
            foreach (var d in tile.UsedDoorways)
            {
                var other = d?.ConnectedDoorway;
                if (other == null || other.Tile == null || done_.Contains(d) || done_.Contains(other)) continue;
                done_.Add(d); done_.Add(other);

                // Pairs whose doorway origins lie more than 0.3 m apart (0.09 is 0.3 squared) are
                // skipped.
                if ((d.transform.position - other.transform.position).sqrMagnitude > 0.09f) continue;
                // Both rooms must be registered templates.
                if (!CeilingOf(d.Tile, out float ceilA) || !CeilingOf(other.Tile, out float ceilB)) continue;
                float joinY = Mathf.Abs(d.transform.position.y - other.transform.position.y);
                if (Mathf.Abs(ceilA - ceilB) < 0.02f && joinY < 0.02f) continue;

                float topA = OpeningTop(d), topB = OpeningTop(other);
                // The cap runs from the lower opening top to the higher ceiling; e.g. tops 2.2 and
                // 2.5 with ceilings 3.0 and 3.4 give 2.2 to 3.4.
                float low = Mathf.Min(topA, topB), high = Mathf.Max(ceilA, ceilB);
                if (high - low < 0.02f) continue;

                // The slab spans both doorways' widths, measured in this doorway's space.
                float minX = -1.7f, maxX = 1.7f;
                // The width is at least 1.7 m to each side and widens to this doorway's sized
                // edges.
                if (DoorwaySizes.Sized.TryGetValue(d, out var sD)) { minX = Mathf.Min(minX, sD.lo); maxX = Mathf.Max(maxX, sD.hi); }
                if (DoorwaySizes.Sized.TryGetValue(other, out var sO))
                    foreach (float x in new[] { sO.lo, sO.hi })
                    {
                        // The other doorway's edges are converted into this doorway's local x.
                        float ox = d.transform.InverseTransformPoint(other.transform.TransformPoint(new Vector3(x, 0, 0))).x;
                        minX = Mathf.Min(minX, ox); maxX = Mathf.Max(maxX, ox);
                    }
                minX -= Step; maxX += Step;

                // The sized doorway's material key is used first, then the tile's biome wall key;
                // with neither, no cap is built.
                string mat = DoorwaySizes.Sized.TryGetValue(d, out var sW) ? sW.Item5 : TileFactory.BiomeOf(d.Tile.gameObject)?.WallKey;
                var menu = mat != null ? MaterialLibrary.Get(mat) : null;
                if (menu == null) continue;

                // Subtracting the doorway's height turns world heights into doorway-local ones;
                // the hole edge sits 0.004 m higher.
                float drop = d.transform.position.y;
                float hole = low - drop + 0.004f;
                float wall = high - drop;
                const float T = 0.09f;
                var b = new MeshBuilder();
                // The slab is 0.18 m thick, with a back face, a front face and an underside, but
                // no top face or ends.
                b.Quad(new Vector3(maxX, hole, -T), new Vector3(minX, hole, -T), new Vector3(minX, wall, -T), new Vector3(maxX, wall, -T),
                       Vector3.back, Uv(maxX, hole), Uv(minX, hole), Uv(minX, wall), Uv(maxX, wall));
                b.Quad(new Vector3(minX, hole, T), new Vector3(maxX, hole, T), new Vector3(maxX, wall, T), new Vector3(minX, wall, T),
                       Vector3.forward, Uv(minX, hole), Uv(maxX, hole), Uv(maxX, wall), Uv(minX, wall));
                b.Quad(new Vector3(minX, hole, -T), new Vector3(maxX, hole, -T), new Vector3(maxX, hole, T), new Vector3(minX, hole, T),
                       Vector3.down, Uv(minX, -T), Uv(maxX, -T), Uv(maxX, T), Uv(minX, T));

                var go = new GameObject("BR_PassageCap") { layer = d.Tile.gameObject.layer };
                go.transform.SetParent(d.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, b.ToMesh("BR_PassageCap"));
                go.AddComponent<MeshRenderer>().sharedMaterial = menu;
                n++;
            }
        }
        return n;
    }

    // A room's current ceiling plane (tile floor height + its ceiling height + raise this round).
    private static bool CeilingOf(Tile t, out float y)
    {
        // Stays 0 when the tile's template is not registered.
        y = 0f;
        string tp = t.name.EndsWith("(Clone)") ? t.name[..^7].Trim() : t.name;
        if (!Limits.TryGetValue(tp, out var lim)) return false;
        y = t.transform.position.y + lim.raise + Extra(t);
        return true;
    }

    // An opening's top in world space, after its own lift.
    private static float OpeningTop(Doorway d)
    {
        // 3.6 serves as the local top when the doorway has no size entry.
        float top = 3.6f;
        if (DoorwaySizes.Sized.TryGetValue(d, out var s))
            top = s.trim >= s.top - 0.001f ? s.top + Extra(d.Tile) : s.trim;
        // An arch entry can only raise the top, never lower it.
        if (DoorwaySizes.ArchShape.TryGetValue(d, out var a)) top = Mathf.Max(top, a.Item2);
        return d.transform.position.y + top;
    }

    // An object without a collider that carries a light anchor, a light or an audio source.
    private static bool HasHanging(Transform x)
    {
        if (x.GetComponent<Collider>() != null) return false;
        return x.name.StartsWith("LightAnchor_") ||
            x.GetComponentInChildren<Light>(true) != null ||
            x.GetComponentInChildren<AudioSource>(true) != null;
    }

    private static void Span(Bounds b, Matrix4x4 m, out float lo, out float hi)
    {
        lo = float.MaxValue; hi = float.MinValue;
        // Bits 0, 1 and 2 of i choose the sign for x, y and z, covering all eight bound corners;
        // e.g. i = 5 gives (+, -, +).
        for (int i = 0; i < 8; i++)
        {
            var c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            float y = m.MultiplyPoint3x4(c).y;
            lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
        }
    }

    // Vertices above the cut height (in tile space) are moved up by dh.
    private static Mesh Stretch(Mesh src, Matrix4x4 toTile, float cut, float dh)
    {
        var v = src.vertices;
        // dh along the tile's up, expressed in the mesh's own space so it can be added to
        // vertices.
        var delta = toTile.inverse.MultiplyVector(Vector3.up * dh);
        // Row 1 of the mesh-to-tile matrix dotted with (vertex, 1) gives the vertex's tile-space
        // height.
        var pl = toTile.GetRow(1);
        for (int i = 0; i < v.Length; i++)
            if (pl.x * v[i].x + pl.y * v[i].y + pl.z * v[i].z + pl.w > cut) v[i] += delta;
        // Instantiate copies the mesh, so the shared source and its other users stay unchanged.
        var m = UnityEngine.Object.Instantiate(src);
        m.name = src.name + "_Raised";
        m.vertices = v;
        m.RecalculateBounds();
        // Passing false keeps the vertex data readable after upload.
        m.UploadMeshData(false);
        return m;
    }

    // A box collider with an axis along the tile's up is lifted or extended along that axis
    // like the stretched meshes above.
    private static void Box(BoxCollider bc, Matrix4x4 toTile, float cut, float top, float hang, float dh)
    {
        var t = bc.transform;
        var m = toTile * t.localToWorldMatrix;
        // The tile's up in collider-local space; its length is local units per tile unit, so half
        // is converted into tile units.
        var un = m.inverse.MultiplyVector(Vector3.up);
        // The box is adjusted only when one local axis is nearly parallel to the tile's up; a
        // tilted box is left alone.
        int ax = Mathf.Abs(un.y) > 0.999f * un.magnitude ? 1
            : Mathf.Abs(un.x) > 0.999f * un.magnitude ? 0
            : Mathf.Abs(un.z) > 0.999f * un.magnitude ? 2 : -1;
        if (ax < 0) return;
        float len = un.magnitude;
        float sign = Mathf.Sign(un[ax]);
        float half = bc.size[ax] / 2f / len;
        float center = m.MultiplyPoint3x4(bc.center).y;
        float lo = center - half;
        // Boxes lying wholly below cut are untouched.
        if (center + half <= cut) return;

        var c = bc.center;
        var s = bc.size;
        // A box wholly above cut is shifted by dh. One that crosses cut grows by dh with its
        // centre moved half as far, so its bottom stays put.
        if (lo >= cut)
        {
            c[ax] += sign * dh * len;
        }
        else
        {
            c[ax] += sign * dh * len / 2f;
            s[ax] += dh * len;
        }
        bc.center = c;
        bc.size = s;
    }
}
