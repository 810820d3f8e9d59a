using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using DunGen;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Cuts extra openings between neighbouring rooms that face each other without a shared doorway.
/// Each candidate spot is checked first: wall meshes and colliders in the way are collected,
/// doorways, wall fixtures and protected surfaces refuse the spot, and both floors must be level
/// with the opening. Only then are the walls carved, the opening dressed and, where the rooms sit
/// apart, a short passage built between them.
/// </summary>
internal static class NeighbourOpenings
{
    private const float Touch = 0.06f;
    private const float MaxGap = 2f;
    private const float CornerClear = 1.2f;
    /// <summary>How far into a room the opening's clearance is checked.</summary>
    private const float PassDepth = 1.6f;
    private const float RoomSide = 0.15f, MinTop = 2.9f;
    private const int MaxPerTile = 2;
    private const int Tries = 6;
    /// <summary>The carve starts this far above the floor.</summary>
    private const float FloorGap = 0.002f;

    private static readonly string[] SkipTags =
    {
        "authored", "async", "speakerroom", "stairs", "ramp", "balcony", "homeentrance",
        "prspiral", "prflooded", "poolentrance", "fixeddoors", "rounded",
    };

    private static readonly string[] ProtectedKeys =
    {
        "paint", "glass", "window", "door", "screen", "led", "sign", "sun",
    };

    internal static void Apply(Dungeon dungeon)
    {
        float opening = Plugin.CfgNeighbourOpenings != null ? Plugin.CfgNeighbourOpenings.Value : 0f;
        // Links is cleared before the early returns, so a disabled or failed run leaves no links
        // from an earlier dungeon.
        Links.Clear();
        if (dungeon == null || opening <= 0f) return;
        try
        {
            // The physics queries below need the freshly placed layout.
            Physics.SyncTransforms();
            Dictionary<string, (TileSpec, BiomeDef)> by = new();
            foreach (var kv in TileFactory.TemplateSpec)
                if (kv.Key != null)
                    by[kv.Key.name] = (kv.Value, TileFactory.TemplateBiome.TryGetValue(kv.Key, out var b) ? b : null);

            List<Room> rooms = new();
            foreach (Tile t in dungeon.AllTiles)
            {
                if (t == null) continue;
                // Instances are matched to their template by name, with the Unity "(Clone)" suffix
                // removed.
                if (!by.TryGetValue(t.name.Replace("(Clone)", "").Trim(), out var sb)) continue;
                TileSpec s = sb.Item1;
                // Drop tiles are skipped unless they are a plain balcony, which counts as an upper level.
                bool high = s.Tags.Contains("balcony") && !s.Tags.Contains("homebalcony") && !s.Tags.Contains("l0balcony");
                if (s.Drop > 0f && !high) continue;
                if ((s.Role & TileRole.Start) != 0 || s.MainEntrance) continue;
                bool skip = false;
                foreach (var bad in SkipTags)
                    if (s.Tags.Contains(bad) && (!high || bad != "balcony")) { skip = true; break; }
                if (skip || sb.Item2 == null || sb.Item2.Id == "POOL") continue;
                BiomeDef look = s.Look ?? sb.Item2;
                float ceil = s.Height > 0f ? s.Height : look.CeilingHeight;
                // Bounds off the tile's actual transform, so a rotated tile is measured right.
                Vector3 right = t.transform.right, fwd = t.transform.forward, ct = t.transform.position;
                // These are the half-extents of the rotated W × D footprint on world X and Z. A
                // 90° turn swaps them; for example, W = 8 and D = 6 gives hx = 3 and hz = 4.
                float hx = Mathf.Abs(right.x) * s.W / 2f + Mathf.Abs(fwd.x) * s.D / 2f;
                float hz = Mathf.Abs(right.z) * s.W / 2f + Mathf.Abs(fwd.z) * s.D / 2f;
                rooms.Add(new Room
                {
                    Tile = t, Spec = s, Look = look, High = high,
                    // Kept under the ceiling.
                    Top = Mathf.Min(3.6f, ceil - 0.35f),
                    Min = new Vector3(ct.x - hx, ct.y, ct.z - hz),
                    Max = new Vector3(ct.x + hx, ct.y, ct.z + hz),
                });
            }

            // The seed comes from the round's map seed, so every client cuts the same openings in
            // the same order. The fixed offset keeps this stream apart from other users of the
            // seed.
            System.Random rng = new(
                (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 7717);
            int tried = 0, cut = 0, links = 0;
            for (int i = 0; i < rooms.Count; i++)
            for (int j = i + 1; j < rooms.Count; j++)
            {
                Room A = rooms[i], B = rooms[j];
                // Both rooms' bases must be within 0.05 m in height. The carve centres use A's
                // height for both rooms.
                if (Mathf.Abs(A.Min.y - B.Min.y) > 0.05f) continue;
                if (!Facing(A, B, out int nAxis, out bool aLow, out float pLow, out float pHigh, out float lo, out float hi)) continue;
                float w = 3.4f;
                float half = w / 2f + CornerClear;
                // The shared stretch must fit the opening plus CornerClear on each side: 3.4 + 2 ×
                // 1.2 = 5.8 m. This also keeps the Lerp range for the random spots from lo + half
                // to hi - half valid.
                if (hi - lo < 2f * half) continue;
                if (Joined(A, B)) continue;
                tried++;
                // opening is a probability per facing pair. Values of 1 or more cut every pair
                // that passes the other checks.
                if (rng.NextDouble() >= opening) continue;
                // An upper-level room takes at most two openings, which matches its two eligible
                // walls.
                if (A.Cut >= (A.High ? 2 : MaxPerTile)) continue;
                if (B.Cut >= (B.High ? 2 : MaxPerTile)) continue;

                float top = Mathf.Min(A.Top, B.Top);
                if (top < MinTop) continue;

                // The room on the lower side of the axis comes first.
                Room low = aLow ? A : B, high = aLow ? B : A;
                Vector3 n = nAxis == 0 ? Vector3.right : Vector3.forward;
                Vector3 u = nAxis == 0 ? Vector3.forward : Vector3.right;
                // Two upper-level rooms are never joined, and an upper-level room only opens
                // through a side wall that has no opening yet.
                if (A.High && B.High) continue;
                int hw = low.High ? HighWall(low, n) : 0, bw = high.High ? HighWall(high, -n) : 0;
                // HighWall returns 0 for a wall other than -Z or +X, so an upper-level room only
                // opens through one of those two walls, and each only once.
                if (low.High && (hw == 0 || (low.HighWalls & hw) != 0)) continue;
                if (high.High && (bw == 0 || (high.HighWalls & bw) != 0)) continue;

                // Centre first, then random spots along the shared stretch.
                for (int k = 0; k < Tries; k++)
                {
                    // Attempt 0 uses the centre of the shared stretch. Later attempts pick random
                    // points that keep CornerClear from both ends.
                    float along = k == 0 ? (lo + hi) / 2f : Mathf.Lerp(lo + half, hi - half, (float)rng.NextDouble());
                    Vector3 cLow = n * pLow + u * along + Vector3.up * A.Min.y;
                    Vector3 cHigh = n * pHigh + u * along + Vector3.up * A.Min.y;
                    if (!Plan(low, high, cLow, cHigh, n, u, w, top, out var pl)) continue;
                    Carve(low, high, cLow, cHigh, n, u, w, top, pl);
                    low.Cut++; high.Cut++; cut++;
                    // Links is recorded in both directions, and duplicates are ignored, so a pair
                    // cut again is not listed twice.
                    Link(low.Tile, high.Tile); Link(high.Tile, low.Tile);
                    low.HighWalls |= hw; high.HighWalls |= bw;
                    // A passage is only built when the wall planes are more than 2 cm apart;
                    // closer walls are cut straight through.
                    if (pHigh - pLow > 0.02f) links++;
                    break;
                }
            }
            if (cut > 0) OpeningCulling.Refresh();
            Plugin.Log.LogInfo($"[Openings] {cut} opening(s) cut between neighbouring rooms, {links} through a short passage " +
                               $"({tried} facing pairs within {2f:0.#} m without a shared doorway, chance {opening:0.##}).");
        }
        catch (Exception e) { Plugin.Log.LogError("[Openings] failed: " + e); }
    }

    // ------------------------------------------------------------ detection

    private sealed class Room
    {
        public Tile Tile;
        public TileSpec Spec;
        public BiomeDef Look;
        public float Top;
        public Vector3 Min, Max;
        public int Cut;
        /// <summary>A balcony room, opened as an upper level.</summary>
        public bool High;
        /// <summary>Bit flags of the side walls that already carry an opening.</summary>
        public int HighWalls;
    }

    /// <param name="pLow">Wall plane of the room on the lower side of the axis.</param>
    private static bool Facing(Room a, Room b, out int nAxis, out bool aLow, out float pLow, out float pHigh, out float lo, out float hi)
    {
        nAxis = 0; aLow = true; pLow = pHigh = lo = hi = 0;
        for (int axis = 0; axis <= 2; axis += 2)      // 0 = X, 2 = Z
        {
            float aMin = a.Min[axis], aMax = a.Max[axis];
            float bMin = b.Min[axis], bMax = b.Max[axis];
            int other = axis == 0 ? 2 : 0;
            float olo = Mathf.Max(a.Min[other], b.Min[other]);
            float ohi = Mathf.Min(a.Max[other], b.Max[other]);
            // The rooms must overlap along the other horizontal axis; lo and hi are the ends of
            // that shared stretch.
            if (ohi <= olo) continue;

            // b lies on the high side of a if its near face is within MaxGap (2 m) of a's far
            // face. A negative gap down to Touch (-0.06 m) is allowed, so walls that slightly
            // overlap still count as facing.
            if (bMin - aMax >= -Touch && bMin - aMax <= MaxGap) { aLow = true; pLow = aMax; pHigh = bMin; }
            else if (aMin - bMax >= -Touch && aMin - bMax <= MaxGap) { aLow = false; pLow = bMax; pHigh = aMin; }
            else continue;
            // For example, pLow = 5.03 and pHigh = 5.00 become a single plane at 5.015.
            if (pHigh < pLow) pLow = pHigh = (pLow + pHigh) / 2f;    // slight overlap along the axis
            nAxis = axis; lo = olo; hi = ohi;
            return true;
        }
        return false;
    }

    /// <summary>Which wall of <paramref name="r"/> faces <paramref name="toward"/>: 1 = -Z, 2 = +X, 0 = any other.</summary>
    private static int HighWall(Room r, Vector3 toward)
    {
        // The wall is found in the tile's own frame, so the bit stays the same however the tile is
        // rotated.
        Vector3 ln = r.Tile.transform.InverseTransformDirection(toward);
        if (ln.z < -0.5f) return 1;
        if (ln.x > 0.5f) return 2;
        return 0;
    }

    // ------------------------------------------------------------ reachability

    /// <summary>Tiles joined by a cut opening, recorded both ways.</summary>
    internal static readonly Dictionary<Tile, List<Tile>> Links = new();

    private static void Link(Tile from, Tile to)
    {
        if (!Links.TryGetValue(from, out var list)) Links[from] = list = new List<Tile>();
        if (!list.Contains(to)) list.Add(to);
    }

    private static bool Joined(Room a, Room b)
    {
        foreach (Doorway dw in a.Tile.UsedDoorways)
            if (dw != null && dw.ConnectedDoorway != null && dw.ConnectedDoorway.Tile == b.Tile) return true;
        return false;
    }

    // ------------------------------------------------------------ geometry

    private struct V
    {
        public Vector3 P, N;
        public Vector2 Uv;
        public static V Lerp(V a, V b, float k) => new()
        {
            P = Vector3.Lerp(a.P, b.P, k),
            N = Vector3.Lerp(a.N, b.N, k).normalized,
            Uv = Vector2.Lerp(a.Uv, b.Uv, k),
        };
    }

    internal static Vector3 AbsSize(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

    /// <summary>
    /// Builds the short passage between two openings whose walls stand apart.
    /// </summary>
    private sealed class PassageBuilder
    {
        public GameObject root;
        public Room A;
        public Vector3 L, U, Y, u;
        public float w, len, top, v;
        // --------------------------- MESHES
        internal void AddMesh(string key, Material mat, Action<MeshBuilder> build)
        {
            if (mat == null) return;
            MeshBuilder mb = new MeshBuilder();
            build(mb);
            GameObject go = new GameObject("Mesh_" + key) { layer = root.layer };
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go,
                mb.ToMesh(A.Tile.name + "_Passage_" + key));
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        // ----------------------- COLLIDERS

        internal void AddCollider(Vector3 centre, Vector3 size, string tag = null)
        {
            GameObject aa = new GameObject("PassageCollider") { layer = root.layer };
            aa.transform.SetParent(root.transform, false);
            aa.transform.localPosition = centre;
            aa.AddComponent<BoxCollider>().size = AbsSize(size);
            if (tag != null) { try { aa.tag = tag; } catch (Exception) { } }
        }
        // --------------------------- MESHES
        internal void BuildFloor(MeshBuilder mb)
        {
            // floor
            mb.Quad(-L - U, -L + U, L + U, L - U, Vector3.up, Vector2.zero,
                new Vector2(w / 2, 0), new Vector2(w / 2, len / 2), new Vector2(0, len / 2));
        }
        internal void BuildCeiling(MeshBuilder mb)
        {
            // ceiling
            mb.Quad(-L - U + Y, -L + U + Y, L + U + Y, L - U + Y, Vector3.down, Vector2.zero,
                new Vector2(w / 2, 0), new Vector2(w / 2, len / 2), new Vector2(0, len / 2));
        }
        internal void BuildJambs(MeshBuilder mb)
        {
            // jambs
            foreach (float s in new[] { -1f, 1f })
            {
                Vector3 o = U * s;
                mb.Quad(-L + o, -L + o + Y, L + o + Y, L + o, -u * s, Vector2.zero,
                    new Vector2(0, top / v), new Vector2(len / 2, top / v), new Vector2(len / 2, 0));
            }
        }
    }

    /// <summary>
    /// Wall meshes and colliders to carve for one opening, collected before anything is changed.
    /// The two rooms are checked as one pair — either the opening is there or it is not.
    /// </summary>
    private sealed class Work
    {
        public readonly List<(MeshFilter, Bounds)> Meshes = new();
        public readonly List<(BoxCollider, Bounds)> Colliders = new();
    }

    private static Bounds CarveBox(Vector3 c, Vector3 toward, Vector3 u, float w, float top)
    {
        const float depth = 0.25f;
        // The box reaches 0.25 m into the room behind the wall face and 0.05 m out past it. It
        // runs the full width and goes from just above the floor up to top.
        return Box(c, toward, u, -depth, 0.05f, -w / 2f, w / 2f, FloorGap, top);
    }

    private static bool Plan(Room A, Room B, Vector3 cA, Vector3 cB, Vector3 n, Vector3 u,
        float w, float top, out Work work)
    {
        work = new Work();
        const float depth = 0.25f;
        foreach (var (r, c, outward) in new[] { (A, cA, n), (B, cB, -n) })
        {
            Bounds planBox = CarveBox(c, outward, u, w, top);
            // The clearance box reaches PassDepth further into the room. It is 0.1 m wider on each
            // side, starts at RoomSide above the floor and stops 0.1 m below top.
            Bounds passBox = Box(c, outward, u, -depth - PassDepth, 0.05f, -w / 2f - 0.1f, w / 2f + 0.1f, RoomSide, top - 0.1f);

            Transform root = r.Tile.transform;
            // No opening right beside one of the room's own doorways.
            foreach (var dw in r.Tile.GetComponentsInChildren<Doorway>(true))
            {
                Vector3 o = dw.transform.position - c;
                // The doorway must sit within 0.6 m of the wall plane, within w + 0.5 m along it,
                // and within 2 m in height to block the spot. With w = 3.4, that is 3.9 m either
                // side of the centre.
                if (Mathf.Abs(Vector3.Dot(o, outward)) < 0.6f && Mathf.Abs(Vector3.Dot(o, u)) < w + 0.5f
                    && Mathf.Abs(o.y) < 2f) return false;
            }
            // Wall slots and breaker boxes in the way refuse the spot.
            foreach (Transform t in root)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                if (!(t.name.StartsWith("Slot_") || t.name.StartsWith("BreakerBox"))) continue;
                // Only direct children of the tile are checked for wall slots and breaker boxes.
                if (passBox.Contains(t.position) || planBox.Contains(t.position)) return false;
            }

            foreach (var renderer in r.Tile.GetComponentsInChildren<Renderer>(false))
            {
                // Renderers under a NetworkObject belong to networked props and are never carved
                // or used to refuse a spot.
                if (renderer.GetComponentInParent<NetworkObject>() != null) continue;
                if (renderer.transform.parent == root && renderer.name.StartsWith("Mesh_"))
                {
                    MeshFilter mf = renderer.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    if (!renderer.bounds.Intersects(planBox)) continue;
                    // A mesh that can't be read can't be cut.
                    if (!mf.sharedMesh.isReadable) return false;
                    // Protected surfaces refuse the spot rather than get cut.
                    string key = MaterialLibrary.KeyFromObjectName(renderer.name) ?? "";
                    bool protectedMesh = false;
                    foreach (var pk in ProtectedKeys)
                        if (key.Contains(pk)) { protectedMesh = true; break; }
                    // A protected surface refuses the spot only if one of its triangles actually
                    // reaches into the carve box; bounds overlap alone is not enough.
                    if (protectedMesh && AnyTriangleIn(mf, planBox)) return false;
                    if (!protectedMesh) work.Meshes.Add((mf, planBox));
                }
                else if (renderer.bounds.Intersects(passBox) || renderer.bounds.Intersects(planBox)) return false;
            }
            foreach (var col in r.Tile.GetComponentsInChildren<BoxCollider>(false))
            {
                if (!col.enabled || col.isTrigger) continue;
                if (col.GetComponentInParent<NetworkObject>() != null) continue;
                Bounds b = col.bounds;
                if (b.Intersects(planBox))
                {
                    // The collider's local right axis must lie along the tile's X or Z within
                    // about 2.6°. A rotated box cannot be split into axis-aligned pieces, so the
                    // spot is refused.
                    if (!AxisAligned(col.transform, root)) return false;
                    work.Colliders.Add((col, planBox));
                }
                else if (b.Intersects(passBox)) return false;
            }
        }
        // len is the gap between the two wall planes along n. It is zero when the walls touch,
        // because Facing merges a slight overlap into a single plane.
        float len = Vector3.Dot(cB - cA, n);
        // The space between the two walls must be empty.
        if (len > 0.04f)
        {
            Vector3 mid = (cA + cB) / 2f + Vector3.up * (top / 2f);
            // OverlapBox takes half-extents. Each extent is shrunk by 0.02 m along n and 0.1 m
            // vertically so the walls' own surfaces do not count as a hit.
            Vector3 sz = n * (len / 2f - 0.02f) + u * (w / 2f + RoomSide) + Vector3.up * (top / 2f - 0.1f);
            sz = new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z));
            if (Physics.OverlapBox(mid, sz, Quaternion.identity, -1, QueryTriggerInteraction.Ignore).Length > 0)
                return false;
        }
        // The floor just inside each room must be found and level with the opening.
        int cm = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        foreach (var (rr, c, toward) in new[] { (A, cA, -n), (B, cB, n) })
        {
            // An upper-level side is not checked for floor.
            if (rr.High) continue;
            // The ray starts 0.9 m inside the room and 1 m above the opening's base, then looks
            // down PassDepth (1.6 m). A floor up to 0.6 m below the base is found; the next check
            // then demands it be within 0.12 m.
            if (!Physics.Raycast(c + toward * 0.9f + Vector3.up, Vector3.down, out var hit, PassDepth, cm, QueryTriggerInteraction.Ignore))
                return false;
            if (Mathf.Abs(hit.point.y - c.y) > 0.12f) return false;
        }
        return true;
    }

    private static Bounds Box(Vector3 c, Vector3 n, Vector3 u, float d0, float d1, float s0, float s1, float y0, float y1)
    {
        Vector3 a = c + n * d0 + u * s0 + Vector3.up * y0;
        Vector3 b = c + n * d1 + u * s1 + Vector3.up * y1;
        Bounds bd = new(a, Vector3.zero);
        bd.Encapsulate(b);
        return bd;
    }

    private static bool AxisAligned(Transform t, Transform root)
    {
        Vector3 s = root.InverseTransformDirection(t.right);
        return Mathf.Abs(s.x) > 0.999f || Mathf.Abs(s.z) > 0.999f;
    }

    private static bool AnyTriangleIn(MeshFilter mf, Bounds world)
    {
        // A triangle counts when its local bounds overlap the carve box, the same test the
        // carve itself uses, so a large face spanning the box is caught.
        Bounds lb = ToLocal(world, mf.transform);
        Vector3[] p = mf.sharedMesh.vertices;
        int[] tr = mf.sharedMesh.triangles;
        Vector3 mn = lb.min, mx = lb.max;
        for (int t = 0; t + 2 < tr.Length; t += 3)
        {
            Vector3 a = p[tr[t]], b = p[tr[t + 1]], c = p[tr[t + 2]];
            Vector3 tmin = Vector3.Min(a, Vector3.Min(b, c)), tmax = Vector3.Max(a, Vector3.Max(b, c));
            // Strict, as in CarveArrays: a face only touching the box is not cut, so it doesn't refuse.
            if (tmax.x > mn.x && tmin.x < mx.x && tmax.y > mn.y && tmin.y < mx.y && tmax.z > mn.z && tmin.z < mx.z) return true;
        }
        return false;
    }

    // ------------------------------------------------------------ carving

    private static Bounds ToLocal(Bounds world, Transform t)
    {
        Vector3 mn = world.min, mx = world.max;
        Bounds b = new(t.InverseTransformPoint(mn), Vector3.zero);
        for (int k = 1; k < 8; k++)
            b.Encapsulate(t.InverseTransformPoint(new Vector3(
                (k & 1) != 0 ? mx.x : mn.x, (k & 2) != 0 ? mx.y : mn.y, (k & 4) != 0 ? mx.z : mn.z)));
        return b;
    }

    private static void Carve(Room A, Room B, Vector3 cA, Vector3 cB, Vector3 n, Vector3 u, float w, float top, Work work)
    {
        foreach (var (mf, world) in work.Meshes)
        {
            Mesh cut = CarveMesh(mf.sharedMesh, ToLocal(world, mf.transform));
            if (cut != null) mf.sharedMesh = OwnedMeshes.Own(mf.gameObject, cut);
        }
        foreach (var (col, world) in work.Colliders)
        {
            Transform pr = col.transform.parent;
            // Both boxes are brought into the parent's space before subtracting. The replacement
            // colliders are parented there with no rotation, which is why Plan only accepts
            // colliders that are axis-aligned with the tile.
            Bounds wb = ToLocal(col.bounds, pr), cb = ToLocal(world, pr);
            foreach (Bounds rest in Subtract(wb, cb))
            {
                // A thin slab lying wholly below the carve box is skipped. The carve starts
                // FloorGap above the floor, and without this a flat collider would be left across
                // the doorway's threshold.
                if (rest.max.y <= cb.min.y + 0.001f && rest.size.y < 0.05f) continue;
                GameObject g = new GameObject(col.gameObject.name) { layer = col.gameObject.layer, tag = col.gameObject.tag };
                g.transform.SetParent(pr, false);
                g.transform.localPosition = rest.center;
                var bc = g.AddComponent<BoxCollider>();
                bc.size = rest.size;
            }
            col.enabled = false;
            // The collider is disabled as well as destroyed, because Destroy only takes effect at
            // the end of the frame and physics queries made before then would still hit it.
            UnityEngine.Object.Destroy(col);
        }

        Dress(A, cA, n, u, w, top);
        Dress(B, cB, -n, u, w, top);
        if (Vector3.Dot(cB - cA, n) > 0.02f) Passage(A, cA, cB, n, u, w, top);
    }

    private static string WallKey(Transform root, out float vScale)
    {
        vScale = 2f;
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith("DoorInfo|"))
            {
                string[] p = t.name.Substring("DoorInfo|".Length).Split('|');
                // If parsing fails, TryParse sets vScale to 0. That value then becomes the 0.5
                // floor where it is used.
                if (p.Length > 2) float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out vScale);
                return p[0];
            }
        return null;
    }

    /// <summary>
    /// Dresses one room's side of an opening, in the tile's own coordinates and wall material:
    /// jambs, the lintel's underside and thin caps along the opening's edge.
    /// </summary>
    private static void Dress(Room r, Vector3 c, Vector3 outward, Vector3 u, float w, float top)
    {
        Transform root = r.Tile.transform;
        Material wall = MaterialLibrary.Get(WallKey(root, out float vScale));
        if (wall == null) return;

        Vector3 org = root.InverseTransformPoint(c);
        Vector3 nl = root.InverseTransformDirection(outward);
        Vector3 ul = root.InverseTransformDirection(u);
        // Directions are rounded to the tile's grid axes, so the dressing is built square to the
        // tile's walls. org.y is set to 0, which puts the dressing at the tile's own floor level.
        nl = new Vector3(Mathf.Round(nl.x), 0, Mathf.Round(nl.z));
        ul = new Vector3(Mathf.Round(ul.x), 0, Mathf.Round(ul.z));
        org.y = 0;
        Vector3 io = org - nl * 0.1f;
        float w2 = w / 2f;
        // vScale is the vertical UV repeat read from the DoorInfo name; it is clamped to at least
        // 0.5 to avoid stretched or divided-by-small UVs.
        float v = Mathf.Max(0.5f, vScale);
        // Jambs on both sides and the lintel's underside, from the wall face 0.1 m back.
        MeshBuilder mb = new MeshBuilder();
        foreach (float s in new[] { -1f, 1f })
        {
            Vector3 end = org + ul * s * w2, fin = io + ul * s * w2;
            mb.Quad(end, end + Vector3.up * top, fin + Vector3.up * top, fin,
                -ul * s, new Vector2(0, 0), new Vector2(0, top / v), new Vector2(0.1f, top / v), new Vector2(0.1f, 0));
        }

        Vector3 ftop = org + Vector3.up * top, ftopIn = io + Vector3.up * top;
        mb.Quad(ftop - ul * w2, ftop + ul * w2, ftopIn + ul * w2, ftopIn - ul * w2,
            Vector3.down, Vector2.zero, new Vector2(w / 2, 0), new Vector2(w / 2, 0.1f), new Vector2(0, 0.1f));

        // Thin caps along both sides and the top of the opening close the seam to the old wall.
        float Touch = NeighbourOpenings.Touch;
        float thick = 0.02f;
        Vector3 Size(float along, float height) =>
            new Vector3(Mathf.Abs(ul.x) * along + Mathf.Abs(nl.x) * thick, height,
                        Mathf.Abs(ul.z) * along + Mathf.Abs(nl.z) * thick);
        Vector3 inner = io - nl * (thick / 2f - 0.01f);
        foreach (float s in new[] { -1f, 1f })
            mb.SolidBox(inner + ul * s * (w2 + Touch / 2f) + Vector3.up * ((top + Touch) / 2f),
                Size(Touch, top + Touch), 0f, 2f, true, false);
        mb.SolidBox(inner + Vector3.up * (top + Touch / 2f),
            Size(w + 2 * Touch, Touch), 0f, 2f, true, false);

        GameObject go = new GameObject("NeighbourOpening") { layer = root.gameObject.layer };
        go.transform.SetParent(root, false);
        go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh(root.name + "_Opening"));
        go.AddComponent<MeshRenderer>().sharedMaterial = wall;
    }

    /// <summary>Builds the short passage between two openings whose walls stand apart: floor, ceiling
    /// and side walls, each with its collider.</summary>
    private static void Passage(Room A, Vector3 cA, Vector3 cB, Vector3 n, Vector3 u, float w, float top)
    {
        // The passage is 4 cm longer than the gap, so it overlaps 2 cm into each opening and
        // leaves no seam.
        PassageBuilder pb = new PassageBuilder { A = A, w = w, u = u, top = top, len = Vector3.Dot(cB - cA, n) + 0.04f };
        float w2 = pb.w / 2f;
        Vector3 mid = (cA + cB) / 2f;
        pb.root = new GameObject("NeighbourPassage") { layer = pb.A.Tile.gameObject.layer };
        // The passage is parented to A's tile and then placed in world space with no rotation. Its
        // geometry is therefore built along world n and u.
        pb.root.transform.SetParent(pb.A.Tile.transform, true);
        pb.root.transform.SetPositionAndRotation(mid, Quaternion.identity);
        pb.L = n * (pb.len / 2f);
        pb.U = pb.u * w2;
        pb.Y = Vector3.up * pb.top;

        string wall = WallKey(pb.A.Tile.transform, out float vScale);
        Material mat = MaterialLibrary.Get(wall);
        pb.v = Mathf.Max(0.5f, vScale);
        pb.AddMesh(pb.A.Look.FloorKey, MaterialLibrary.Get(pb.A.Look.FloorKey), pb.BuildFloor);
        pb.AddMesh(pb.A.Look.CeilingKey, MaterialLibrary.Get(pb.A.Look.CeilingKey), pb.BuildCeiling);
        pb.AddMesh(wall, mat, pb.BuildJambs);
        // Floor collider.
        pb.AddCollider(Vector3.down * RoomSide, n * pb.len + Vector3.up * 0.3f + pb.u * (pb.w + 0.4f), pb.A.Look.FloorTag);
        // Ceiling collider.
        pb.AddCollider(pb.Y + Vector3.up * 0.1f, n * pb.len + Vector3.up * 0.2f + pb.u * (pb.w + 0.4f));
        foreach (float s in new[] { -1f, 1f })
            pb.AddCollider(pb.u * s * (w2 + 0.1f) + pb.Y / 2f, n * pb.len + pb.Y + pb.u * 0.2f);
    }

    // ------------------------------------------------------------ builders / utility

    private static IEnumerable<Bounds> Subtract(Bounds a, Bounds b)
    {
        // Splits box a minus box b into up to six non-overlapping boxes, using the same slab order
        // as Regions. ib and ie clamp b to a, so a b that reaches past a still gives valid pieces.
        Vector3 lo = a.min, hi = a.max;
        Vector3 ib = Vector3.Max(b.min, lo), ie = Vector3.Min(b.max, hi);
        for (int k = 0; k < 6; k++)
        {
            Vector3 mn = lo, mx = hi;
            if (k == 0) mx.x = ib.x;
            else if (k == 1) mn.x = ie.x;
            else if (k == 2) { mn.x = ib.x; mx.x = ie.x; mx.y = ib.y; }
            else if (k == 3) { mn.x = ib.x; mx.x = ie.x; mn.y = ie.y; }
            else if (k == 4) { mn.x = ib.x; mx.x = ie.x; mn.y = ib.y; mx.y = ie.y; mn.z = lo.z; mx.z = ib.z; }
            else { mn.x = ib.x; mx.x = ie.x; mn.y = ib.y; mx.y = ie.y; mn.z = ie.z; mx.z = hi.z; }
            // Slabs thinner than 5 mm on any axis are dropped, so no sliver colliders are made.
            if (mx.x - mn.x <= 0.005f || mx.y - mn.y <= 0.005f || mx.z - mn.z <= 0.005f) continue;
            yield return new Bounds((mn + mx) / 2f, mx - mn);
        }
    }

    internal static Mesh CarveMesh(Mesh src, Bounds box)
    {
        List<Vector2> uvs = new();
        src.GetUVs(0, uvs);
        int[][] tris = new int[src.subMeshCount][];
        for (int i = 0; i < tris.Length; i++) tris[i] = src.GetTriangles(i);
        if (!CarveArrays(src.vertices, src.normals, uvs, tris, box,
                out var pos, out var nrm, out var oUv, out var subs)) return null;

        Mesh m = new Mesh { name = src.name + "_cut" };
        // A 16-bit index format tops out at 65535 vertices, so larger cut meshes switch to 32-bit
        // indices.
        if (pos.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.SetVertices(pos);
        m.SetNormals(nrm);
        m.SetUVs(0, oUv);
        m.subMeshCount = subs.Count;
        for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i], i);
        m.RecalculateBounds();
        m.RecalculateTangents();
        // Passing false keeps the mesh readable, so this opening's mesh can be carved again by a
        // later opening.
        m.UploadMeshData(false);
        return m;
    }

    /// <summary>Convex clip of each triangle against the six regions around the box; indices into the
    /// source vertex arrays pass through unchanged, clipped triangles get their own vertices.
    /// Returns false when no triangle touched the box.
    /// </summary>
    internal static bool CarveArrays(Vector3[] pos, Vector3[] nrm, List<Vector2> uv, int[][] subTris, Bounds box,
        out List<Vector3> outPos, out List<Vector3> outN, out List<Vector2> outUv,
        out List<List<int>> subs)
    {
        bool hasN = nrm != null && nrm.Length == pos.Length;
        bool hasUv = uv != null && uv.Count == pos.Length;
        V Get(int i) => new V { P = pos[i], N = hasN ? nrm[i] : Vector3.up, Uv = hasUv ? uv[i] : Vector2.zero };

        outPos = new List<Vector3>(pos);
        outN = new List<Vector3>(hasN ? nrm : new Vector3[pos.Length]);
        outUv = new List<Vector2>(hasUv ? uv : new List<Vector2>(new Vector2[pos.Length]));
        subs = new List<List<int>>();
        Vector3 mn = box.min, mx = box.max;
        bool any = false;

        var regions = Regions(mn, mx);
        for (int s = 0; s < subTris.Length; s++)
        {
            var src = subTris[s];
            var dst = new List<int>(src.Length);
            for (int t = 0; t < src.Length; t += 3)
            {
                int a = src[t], b = src[t + 1], c = src[t + 2];
                Vector3 ta = pos[a], tb = pos[b], tc = pos[c];
                Vector3 tmin = Vector3.Min(ta, Vector3.Min(tb, tc)), tmax = Vector3.Max(ta, Vector3.Max(tb, tc));
                // Triangles clear of the box are kept as they are.
                if (tmax.x <= mn.x || tmin.x >= mx.x || tmax.y <= mn.y || tmin.y >= mx.y || tmax.z <= mn.z || tmin.z >= mx.z)
                {
                    // Triangles clear of the box keep their original indices, so the unchanged
                    // parts of the mesh cost no new vertices.
                    dst.Add(a); dst.Add(b); dst.Add(c);
                    continue;
                }
                any = true;
                // Triangles wholly inside the box are dropped; the rest are clipped to what lies outside it.
                bool inside = tmin.x >= mn.x && tmax.x <= mx.x && tmin.y >= mn.y
                              && tmax.y <= mx.y && tmin.z >= mn.z && tmax.z <= mx.z;
                if (!inside)
                {
                    List<V> poly = new List<V> { Get(a), Get(b), Get(c) };
                    foreach (var clip in regions)
                    {
                        var p2 = poly;
                        foreach (var (axis, val, keepLess) in clip)
                        {
                            p2 = Clip(p2, axis, val, keepLess);
                            // With fewer than three points left, the polygon has no area in this
                            // region, so the remaining planes are not applied.
                            if (p2.Count < 3) break;
                        }
                        if (p2.Count < 3) continue;
                        int baseIdx = outPos.Count;
                        foreach (var v in p2) { outPos.Add(v.P); outN.Add(v.N); outUv.Add(v.Uv); }
                        for (int k = 1; k + 1 < p2.Count; k++)
                        {
                            // Fan triangles with near-zero area, left over from clipping along an
                            // edge, are skipped rather than emitted as slivers.
                            if (Vector3.Cross(p2[k].P - p2[0].P, p2[k + 1].P - p2[0].P).sqrMagnitude < 1e-12f) continue;
                            dst.Add(baseIdx); dst.Add(baseIdx + k); dst.Add(baseIdx + k + 1);
                        }
                    }
                }
            }
            subs.Add(dst);
        }
        return any;
    }

    /// <summary>Six regions beyond the carved box: -X, +X, -Y, +Y, -Z, +Z.</summary>
    private static List<List<(int axis, float value, bool keepLess)>> Regions(Vector3 mn, Vector3 mx)
    {
        // The six regions do not overlap. ±X take the full slabs, ±Y only the part between the X
        // planes, and ±Z only the part inside both the X and Y ranges. Each piece of a triangle
        // outside the box therefore lands in exactly one region, and no surface is drawn twice.
        var down = new List<(int, float, bool)> { (0, mn.x, false), (0, mx.x, true) };
        var both = new List<(int, float, bool)>(down) { (1, mn.y, false), (1, mx.y, true) };
        return new List<List<(int, float, bool)>>
        {
            new() { (0, mn.x, true) },
            new() { (0, mx.x, false) },
            new(down) { (1, mn.y, true) },
            new(down) { (1, mx.y, false) },
            new(both) { (2, mn.z, true) },
            new(both) { (2, mx.z, false) },
        };
    }

    /// <summary>
    /// One Sutherland–Hodgman pass: keeps the part of the polygon on one side of the plane axis =
    /// value. Points on the plane count as kept. An edge that crosses the plane adds the crossing
    /// point, with normal and UV interpolated.
    /// </summary>
    private static List<V> Clip(List<V> poly, int axis, float value, bool keepLess)
    {
        var outv = new List<V>(poly.Count + 2);
        for (int i = 0; i < poly.Count; i++)
        {
            V a = poly[i], b = poly[(i + 1) % poly.Count];
            float da = a.P[axis] - value, db = b.P[axis] - value;
            if (!keepLess) { da = -da; db = -db; }
            bool ina = da <= 0, inb = db <= 0;
            if (ina) outv.Add(a);
            // da and db have opposite signs here, so da / (da - db) lies between 0 and 1. For
            // example, da = -0.2 and db = 0.6 give k = 0.25.
            if (ina != inb) outv.Add(V.Lerp(a, b, da / (da - db)));
        }
        return outv;
    }
}
