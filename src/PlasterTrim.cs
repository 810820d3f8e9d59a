/*
 * Builds wall trim for the rooms in PlasterSubBiome.Region once a dungeon exists: floor planks
 * under upright plaster faces, casings around ceiling-capped openings, and jamb-and-head casings
 * with short baseboard returns at each usable doorway. Apply first gathers each room's doorway
 * points and door-leaf extents. Room then reads the room's plaster wall meshes in tile-local space
 * and sorts their triangles into upright and downward-facing sets. It passes those sets to
 * Baseboard and Casings and adds the doorway casings itself. Every plank goes through Board into
 * one MeshBuilder per room, and that builder becomes a single child object. The static done field
 * turns a repeat call for the same dungeon into a no-op.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The plaster sub-biome's wall trim: one plank along the foot of each
    /// generated wall, and a casing around each doorway or opening on it.
    ///
    /// Every room gets a single mesh with one shared material. It adds no
    /// components and no lights.
    /// </summary>
    internal static class PlasterTrim
    {
        /// <summary>
        /// Names each generated trim object; Room also skips renderers whose name starts with it,
        /// so trim from an earlier pass is never read back as wall.
        /// </summary>
        internal const string Name = "BR_PlasterTrim";

        private const float BaseH = 0.13f;      // plank height
        private const float BaseProud = 0.018f; // how far the plank stands off the wall
        private const float CaseW = 0.1f;       // casing stock width
        private const float CaseProud = 0.024f;
        /// <summary>
        /// Vertices within 1.2 cm of tile-local y = 0 count as standing on the floor.
        /// </summary>
        private const float FloorTol = 0.012f;
        /// <summary>
        /// Shared 0.4 m threshold: the lowest face top that gets a baseboard, and the narrowest
        /// door span that MeasureSlab and DoorCasing accept.
        /// </summary>
        private const float MinFace = 0.4f;

        /// <summary>
        /// The last dungeon processed; a repeat Apply for the same instance returns at once, while
        /// a different dungeon is processed again. Being static, only one dungeon is remembered at
        /// a time.
        /// </summary>
        private static Dungeon done;

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null || dungeon == done || PlasterSubBiome.Region.Count == 0) { return; }
            done = dungeon;

            var sw = Stopwatch.StartNew();
            var mat = MaterialLibrary.Get("plaster_trim");
            int runs = 0, openings = 0;

            foreach (var tile in PlasterSubBiome.Region)
            {
                if (tile == null) { continue; }

                var seam = new List<Vector3>();    // tile-local doorway points, with or without a connection
                var doorSides = new List<(Transform at, float left, float right, float lo, float hi)>();
                foreach (var door in tile.GetComponentsInChildren<Doorway>(true))
                {
                    var other = door.ConnectedDoorway;
                    // Unconnected doorways still record a seam point, so Casings will not case an
                    // opening there, but they get no casing of their own.
                    if (other == null) { seam.Add(tile.transform.InverseTransformPoint(door.transform.position)); continue; }

                    // The door prefab may sit on either side of the connection; this side's
                    // instance wins, otherwise the partner's is used.
                    var used = door.UsedDoorPrefabInstance != null ? door.UsedDoorPrefabInstance : other.UsedDoorPrefabInstance;
                    // Connected doorways whose door is missing, inactive or unsized are dropped
                    // entirely: no seam point and no casing.
                    if (used == null || !used.activeInHierarchy || !DoorwayFixup.DoorSize(used, out float w, out float h)) { continue; }

                    seam.Add(tile.transform.InverseTransformPoint(door.transform.position));
                    float half = w / 2;
                    float left = -half, right = half;
                    // The leaf span is measured from the doorway origin's height: a door placed
                    // 0.02 above the doorway with h of 2.1 gives lo 0.02 and hi 2.12. Left and
                    // right default to a span of width w centred on the doorway.
                    float leafLo = used.transform.position.y - door.transform.position.y, leafHi = leafLo + h;
                    // Prefer the door slab's own measured extent over the recorded size.
                    if (MeasureSlab(used, door.transform, out var left2, out var right2, out var lo2, out var hi2))
                    {
                        // All four values are replaced together, so recorded and measured numbers
                        // are never mixed.
                        left = left2; right = right2; leafLo = lo2; leafHi = hi2;
                    }

                    doorSides.Add((door.transform, left, right, leafLo, leafHi));
                }

                // Each room is built inside its own try, so a failure in one room is logged and
                // the remaining rooms still get trim.
                try
                {
                    var (boards, casings) = Room(tile, mat, doorSides, seam);
                    runs += boards;
                    openings += casings;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[PlasterTrim] {tile.name}: {e}");
                }
            }

            Plugin.Log.LogInfo($"[PlasterTrim] {runs} baseboard run(s), {openings} doorway casing(s) in {PlasterSubBiome.Region.Count} plaster room(s) ({sw.Elapsed.TotalMilliseconds:0} ms).");
        }

        /// <summary>
        /// The door slab's extent in the doorway's local space, from the door meshes
        /// themselves (trim, wall and stop pieces excluded). False when the result does
        /// not look like a door.
        /// </summary>
        private static bool MeasureSlab(GameObject door, Transform at, out float left, out float right, out float lo, out float hi)
        {
            // The min and max are seeded so that any vertex narrows them; with no qualifying mesh,
            // right minus left stays negative and the final check fails.
            left = lo = float.MaxValue;
            right = hi = float.MinValue;
            // Measures in the doorway's local frame, so x runs across the opening and y is height
            // relative to the doorway origin.
            Matrix4x4 m = at.worldToLocalMatrix;
            foreach (var target in door.GetComponentsInChildren<MeshRenderer>(false))
            {
                string k = MaterialLibrary.KeyFromObjectName(target.gameObject.name);
                // Only meshes whose key contains "door" count, minus trim, wall and stop pieces;
                // objects without a key are ignored.
                if (k == null || !k.Contains("door") || k.Contains("trim") || k.Contains("wall") || k.Contains("stop")) { continue; }
                var filter = target.GetComponent<MeshFilter>();
                // Meshes that are not readable on the CPU are skipped rather than read.
                if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable) { continue; }
                Matrix4x4 l = m * filter.transform.localToWorldMatrix;
                foreach (var vertex in filter.sharedMesh.vertices)
                {
                    Vector3 q = l.MultiplyPoint3x4(vertex);
                    left = Mathf.Min(left, q.x);
                    right = Mathf.Max(right, q.x);
                    lo = Mathf.Min(lo, q.y);
                    hi = Mathf.Max(hi, q.y);
                }
            }
            // Accepts only a slab between 0.4 m and 3 m wide and over 1.5 m tall; otherwise Apply
            // keeps the recorded size.
            return right - left > MinFace && right - left < 3f && hi - lo > 1.5f;
        }

        /// <summary>
        /// Builds the trim mesh for one room: baseboards on upright plaster faces, casings
        /// under openings, and casings plus short baseboard returns at each doorway.
        /// </summary>
        private static (int, int) Room(Tile tile, Material mat, List<(Transform at, float left, float right, float lo, float hi)> doorSides, List<Vector3> unused)
        {
            var root = tile.transform;
            // All geometry below is in tile-local space, so the finished mesh can be parented to
            // the tile with no offset.
            Matrix4x4 toTile = root.worldToLocalMatrix;
            var upright = new List<Tri>();
            var under = new List<Tri>();
            var doorFill = new List<Vector3>();
            int layer = root.gameObject.layer;
            // Only active renderers are scanned.
            var renderers = new List<MeshRenderer>(root.GetComponentsInChildren<MeshRenderer>(false));
            int own = renderers.Count;

            for (int r = 0; r < renderers.Count; r++)
            {
                var target = renderers[r];
                bool added = r >= own;
                // Only plaster wall renderers are used; those without a material or already named
                // as trim are skipped.
                if (target.sharedMaterial == null || target.name.StartsWith(Name) || !PlasterSubBiome.IsPlasterWall(MaterialLibrary.KeyFromObjectName(target.gameObject.name))) { continue; }
                var filter = target.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable) { continue; }

                // The trim object ends up on the layer of the last matching wall renderer, or on
                // the tile's layer if none matched.
                layer = target.gameObject.layer;
                var verts = filter.sharedMesh.vertices;
                Matrix4x4 m = toTile * filter.transform.localToWorldMatrix;
                var local = new Vector3[verts.Length];
                for (int v = 0; v < verts.Length; v++) { local[v] = m.MultiplyPoint3x4(verts[v]); }

                for (int sub = 0; sub < filter.sharedMesh.subMeshCount; sub++)
                {
                    var tris = filter.sharedMesh.GetTriangles(sub);
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        var a = local[tris[i]];
                        var b = local[tris[i + 1]];
                        var c = local[tris[i + 2]];
                        // The unnormalised cross product follows the winding, so the normal points
                        // out of the visible face; near-zero-area triangles are dropped before
                        // normalising.
                        var n = Vector3.Cross(b - a, c - a);
                        if (n.sqrMagnitude < 1e-10f) { continue; }
                        n.Normalize();
                        // A normal within about 3 degrees of horizontal marks a wall face, and one
                        // pointing nearly straight down (an opening's ceiling) goes to under.
                        // Everything else, floors included, is ignored.
                        if (Mathf.Abs(n.y) < 0.05f)
                        {
                            upright.Add(new Tri { a = a, b = b, c = c, n = n });
                            if (added) { doorFill.Add((a + b + c) / 3f); }
                        }
                        else if (n.y < -0.95f)
                        {
                            under.Add(new Tri { a = a, b = b, c = c, n = n });
                        }
                    }
                }
            }

            // A room with no upright plaster faces gets nothing, not even doorway casings.
            if (upright.Count == 0) { return (0, 0); }

            var mb = new MeshBuilder();
            int runs = 0;
            foreach (var t in upright)
            {
                // Each upright triangle is tried on its own, so a wall split into several
                // triangles gets one plank per triangle that has a floor edge.
                if (Baseboard(mb, t)) { runs++; }
            }
            int openings = Casings(mb, upright, under, doorFill, unused);

            foreach (var side in doorSides)
            {
                // Maps doorway-local points into tile space.
                Matrix4x4 m = toTile * side.at.localToWorldMatrix;
                // P gives the point at lateral offset s, 0.1 m behind the doorway plane along its
                // local -z.
                Vector3 P(float s) => m.MultiplyPoint3x4(new Vector3(s, 0f, -0.1f));
                // Planks on this side stand off along the doorway's back direction, the same side
                // P is pushed to.
                Vector3 n = m.MultiplyVector(Vector3.back).normalized;
                float floorY = m.MultiplyPoint3x4(Vector3.zero).y;
                // The leaf bottom is clamped to the doorway floor. Heights are absolute because
                // Board keeps only the x and z of P.
                float lo = floorY + Mathf.Max(0f, side.lo);
                float hi = floorY + side.hi;
                // Left jamb, right jamb, then a head spanning both jambs; the jambs rise CaseW
                // past the leaf top to meet the head's top edge.
                Board(mb, P(side.left - CaseW), P(side.left), n, lo, hi + CaseW, CaseProud);
                Board(mb, P(side.right), P(side.right + CaseW), n, lo, hi + CaseW, CaseProud);
                Board(mb, P(side.left - CaseW), P(side.right + CaseW), n, hi, hi + CaseW, CaseProud);
                // Baseboard returns from the casing out to the doorway's wall span.
                float run = 1.7f;
                // A return runs from 1.7 m out to the casing's outer edge and is skipped when it
                // would be under 2 cm: left = -0.45 puts the edge at -0.55, giving a 1.15 m
                // return.
                if (side.left - CaseW > -run + 0.02f)
                {
                    Board(mb, P(-run), P(side.left - CaseW), n, floorY, floorY + BaseH, BaseProud);
                }
                if (side.right + CaseW < run - 0.02f)
                {
                    Board(mb, P(side.right + CaseW), P(run), n, floorY, floorY + BaseH, BaseProud);
                }
                // Counts one opening per recorded doorway side.
                openings++;
            }

            if (!mb.IsEmpty)
            {
                // One child object per room carries the whole trim mesh with the shared material.
                // SetParent with false keeps an identity local transform, so the tile-local
                // vertices line up.
                var go = new GameObject(Name) { layer = layer };
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh(Name));
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
            return (runs, openings);
        }

        /// <summary>
        /// Base plank along an upright wall triangle whose bottom edge lies on the floor.
        /// </summary>
        private static bool Baseboard(MeshBuilder mb, Tri t)
        {
            var v = new[] { t.a, t.b, t.c };
            // Faces whose top stays under 0.4 m are too low to carry a plank.
            var top = Mathf.Max(t.a.y, Mathf.Max(t.b.y, t.c.y));
            if (top < MinFace) { return false; }

            // The bottom edge of the face: both ends on the floor.
            int bottom = -1;
            for (int i = 0; i < 3; i++)
            {
                var p = v[i]; var q = v[(i + 1) % 3];
                // The edge needs both ends within FloorTol of y = 0 and a length over 1 cm; the
                // first such edge in a, b, c order wins.
                if (Mathf.Abs(p.y) < FloorTol && Mathf.Abs(q.y) < FloorTol && (p - q).sqrMagnitude > 1e-4f)
                { bottom = i; break; }
            }
            if (bottom < 0) { return false; }
            var a = v[bottom]; var b = v[(bottom + 1) % 3];
            a.y = b.y = 0f;
            var length = Vector3.Distance(a, b);
            // Floor edges shorter than 0.7 m are skipped unless the face rises to 3.9 m or more.
            if (length < 0.7f && top < 3.9f) { return false; }
            // A hair taller on x-facing walls so planks meeting at a corner do not z-fight.
            float z = BaseH + (Mathf.Abs(t.n.x) > Mathf.Abs(t.n.z) ? 6E-4f : 0f);
            var dir = (b - a) / length;
            // Each end is stretched by the stand-off depth so planks meeting at an outside corner
            // close the gap; a 2 m edge gives a 2.036 m plank.
            Board(mb, a - dir * BaseProud, b + dir * BaseProud, t.n, 0f, z, BaseProud);
            return true;
        }

        /// <summary>
        /// Casings around openings: level ceiling quads between 2.1m and 4m whose corners
        /// sit on the wall feet, cased on each long side that has a wall face.
        /// </summary>
        private static int Casings(MeshBuilder mb, List<Tri> upright, List<Tri> under, List<Vector3> doorFill, List<Vector3> unused)
        {
            (int, int) Q(Vector3 p) => (Mathf.RoundToInt(p.x * 100f), Mathf.RoundToInt(p.z * 100f));
            // Q snaps x and z to whole centimetres; OnFloor accepts a point whose cell, or any of
            // its eight neighbours, holds a wall foot.
            var floor = new HashSet<(int, int)>();
            bool OnFloor(Vector3 p)
            {
                var (x, z) = Q(p);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (floor.Contains((x + dx, z + dz))) { return true; }
                    }
                }
                return false;
            }

            // Every floor-level vertex of an upright face is recorded as a wall foot.
            foreach (var t in upright)
            {
                foreach (var p in new[] { t.a, t.b, t.c })
                {
                    if (Mathf.Abs(p.y) < FloorTol) { floor.Add(Q(p)); }
                }
            }

            // Pair level downward-facing triangles that share an edge into quads.
            var quads = new List<Vector3[]>();
            var paired = new bool[under.Count];
            for (int i = 0; i < under.Count; i++)
            {
                if (paired[i]) { continue; }
                var t = under[i];
                float y = t.a.y;
                // A candidate must be flat (all corners within 1 cm of a's height) and between 2.1
                // m and 4 m up.
                if (y < 2.1f || y > 4f || Mathf.Abs(t.b.y - y) > 0.01f || Mathf.Abs(t.c.y - y) > 0.01f) { continue; }
                for (int j = i + 1; j < under.Count; j++)
                {
                    if (paired[j]) { continue; }
                    var u = under[j];
                    // corners starts as t's three points; a vertex of u within 1 cm of one of them
                    // counts as shared, otherwise it is appended.
                    var corners = new List<Vector3> { t.a, t.b, t.c };
                    int shared = 0;
                    foreach (var p in new[] { u.a, u.b, u.c })
                    {
                        bool found = false;
                        foreach (var q in corners)
                        {
                            if ((q - p).sqrMagnitude < 0.0001f) { found = true; break; }
                        }
                        if (found) { shared++; } else { corners.Add(p); }
                    }
                    // Two shared corners plus one new one mean the pair covers a quad. The first
                    // such partner is taken, and both are marked so neither pairs again. corners
                    // is in pairing order, not ring order.
                    if (shared == 2 && corners.Count == 4 && Mathf.Abs(u.a.y - y) <= 0.01f)
                    {
                        paired[i] = paired[j] = true;
                        quads.Add(corners.ToArray());
                        break;
                    }
                }
            }

            int count = 0;
            var cased = new List<(Vector3, Vector3)>();
            foreach (var quad in quads)
            {
                int onFloor = 0;
                foreach (var p in quad)
                {
                    if (OnFloor(p)) { onFloor++; }
                }
                // At least three corners must stand over wall feet, so the quad bridges between
                // walls the way the top of an opening does.
                if (onFloor < 3) { continue; }

                var centre = (quad[0] + quad[1] + quad[2] + quad[3]) / 4f;
                // Doorways already get their own casing.
                bool nearDoor = false;
                foreach (var s in unused)
                {
                    // Quads whose centre lies within 1.2 m horizontally of a recorded doorway
                    // point are skipped, since Room cases doorways from doorSides.
                    if (new Vector2(s.x - centre.x, s.z - centre.z).magnitude < 1.2f) { nearDoor = true; break; }
                }
                if (nearDoor) { continue; }

                // Footprint bounds shrunk by 5 cm on each side, used to test fill points.
                float minX = Mathf.Min(Mathf.Min(quad[0].x, quad[1].x), Mathf.Min(quad[2].x, quad[3].x)) + 0.05f;
                float maxX = Mathf.Max(Mathf.Max(quad[0].x, quad[1].x), Mathf.Max(quad[2].x, quad[3].x)) - 0.05f;
                float minZ = Mathf.Min(Mathf.Min(quad[0].z, quad[1].z), Mathf.Min(quad[2].z, quad[3].z)) + 0.05f;
                float maxZ = Mathf.Max(Mathf.Max(quad[0].z, quad[1].z), Mathf.Max(quad[2].z, quad[3].z)) - 0.05f;
                bool filled = false;
                foreach (var f in doorFill)
                {
                    // A fill point below the head and inside the footprint marks the opening as
                    // filled, so it is not cased.
                    if (f.y < centre.y - 0.05f && f.x > minX && f.x < maxX && f.z > minZ && f.z < maxZ) { filled = true; break; }
                }
                if (filled) { continue; }

                var ring = new List<Vector3>(quad);
                // Sorting by angle around the centre puts the four corners in ring order, so
                // ring[k] to ring[k+1] is one side.
                ring.Sort((lhs, rhs) => Mathf.Atan2(lhs.z - centre.z, lhs.x - centre.x).CompareTo(Mathf.Atan2(rhs.z - centre.z, rhs.x - centre.x)));
                float first = Vector3.Distance(ring[0], ring[1]);
                float second = Vector3.Distance(ring[1], ring[2]);
                // Picks the longer pair of opposite sides: for a 1.0 by 0.3 m quad whose
                // ring[0]–ring[1] side is 1.0, start is 0, and sides 0–1 and 2–3 are cased.
                int start = first >= second ? 0 : 1;
                foreach (int k in new[] { start, start + 2 })
                {
                    var p0 = ring[k % 4];
                    var p1 = ring[(k + 1) % 4];
                    var mid = (p0 + p1) / 2f;
                    var outward = mid - centre; outward.y = 0f;
                    var along = p1 - p0; along.y = 0f;
                    float len = along.magnitude;
                    if (len < 0.6f) { continue; }
                    along /= len;
                    // outward is made horizontal and perpendicular to the side, pointing away from
                    // the centre.
                    outward = Vector3.ProjectOnPlane(outward, along).normalized;
                    // Sides under 0.6 m are skipped. A side is cased only if a wall face with a
                    // matching normal exists 0.15 m above its midpoint, in the wall over the
                    // opening.
                    if (outward.sqrMagnitude < 0.5f || !FaceAt(upright, mid + Vector3.up * 0.15f, outward)) { continue; }

                    bool seen = false;
                    foreach (var (e0, e1) in cased)
                    {
                        // A side that matches an already cased one, in either direction and within
                        // about 3 cm, is not cased twice.
                        if ((e0 - p0).sqrMagnitude < 0.001f && (e1 - p1).sqrMagnitude < 0.001f
                            || (e0 - p1).sqrMagnitude < 0.001f && (e1 - p0).sqrMagnitude < 0.001f)
                        {
                            seen = true;
                        }
                    }
                    if (seen) { continue; }

                    cased.Add((p0, p1));
                    float head = mid.y;
                    var foot0 = p0; var foot1 = p1;
                    foot0.y = 0f; foot1.y = 0f;
                    // The jambs sit just outside each end of the side, from floor to head. The
                    // head spans both and stands 0.028 m off, so it covers the tops of the 0.024 m
                    // jambs.
                    Board(mb, foot0 - along * CaseW, foot0, outward, 0f, head, CaseProud);
                    Board(mb, foot1, foot1 + along * CaseW, outward, 0f, head, CaseProud);
                    Board(mb, foot0 - along * CaseW, foot1 + along * CaseW, outward, head, head + CaseW, 0.028f);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Casing around a doorway from its exported geometry: the door meshes give the
        /// opening's lateral span and head height, the plaster wall faces give the planes
        /// to case on. Only the outermost plane on each side is cased.
        /// </summary>
        private static int DoorCasing(MeshBuilder mb, Matrix4x4 toTile, GameObject door, Transform at)
        {
            // who is the doorway origin; right and fwd are its lateral and through-wall axes,
            // flattened to horizontal.
            var who = toTile.MultiplyPoint3x4(at.position);
            var right = toTile.MultiplyVector(at.right); right.y = 0f;
            right.Normalize();
            var fwd = toTile.MultiplyVector(at.forward); fwd.y = 0f;
            fwd.Normalize();
            // A near-zero axis after flattening means the doorway is tipped on end, and nothing is
            // built.
            if (right.sqrMagnitude < 0.5f || fwd.sqrMagnitude < 0.5f) { return 0; }

            float lo = float.MaxValue, hi = float.MinValue, headY = float.MinValue;
            var column = new List<(Vector3 n, float off)>();
            foreach (var target in door.GetComponentsInChildren<MeshRenderer>(false))
            {
                string kind = MaterialLibrary.KeyFromObjectName(target.gameObject.name);
                var filter = target.GetComponent<MeshFilter>();
                if (kind == null || filter == null || filter.sharedMesh == null) { continue; }
                Matrix4x4 m = toTile * filter.transform.localToWorldMatrix;

                if (kind.Contains("door") && !kind.Contains("stop"))
                {
                    var bounds = filter.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // Bits 0, 1 and 2 of corner choose the x, y and z sign, visiting all eight
                        // bounding-box corners in tile space.
                        Vector3 q = m.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                        // s is each corner's lateral offset from the doorway origin and widens
                        // lo..hi; headY keeps the highest point.
                        float s = Vector3.Dot(q - who, right);
                        lo = Mathf.Min(lo, s); hi = Mathf.Max(hi, s);
                        headY = Mathf.Max(headY, q.y);
                    }
                }
                else if (PlasterSubBiome.IsPlasterWall(kind) && filter.sharedMesh.isReadable)
                {
                    var verts = filter.sharedMesh.vertices;
                    var tris = filter.sharedMesh.triangles;
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        var a = m.MultiplyPoint3x4(verts[tris[i]]);
                        var b = m.MultiplyPoint3x4(verts[tris[i + 1]]);
                        var c = m.MultiplyPoint3x4(verts[tris[i + 2]]);
                        var n = Vector3.Cross(b - a, c - a);
                        if (n.sqrMagnitude < 1e-10f) { continue; }
                        n.Normalize();
                        float dot = Vector3.Dot(n, fwd);
                        if (Mathf.Abs(dot) < 0.95f) { continue; }   // wall faces across the doorway only
                        var facing = dot > 0 ? fwd : -fwd;
                        // off is the plane's distance from the doorway origin along fwd; planes
                        // facing the same way within 2 cm are merged.
                        float off = Vector3.Dot(a - who, fwd);
                        if (column.Exists(e => Vector3.Dot(e.n, facing) > 0 && Mathf.Abs(e.off - off) < 0.02f)) { continue; }
                        column.Add((facing, off));
                    }
                }
            }
            // Nothing is built without a lateral span of at least 0.4 m, at least one wall plane,
            // and a head over 1 m.
            if (lo > hi || column.Count == 0 || hi - lo < MinFace || headY < 1f)
            {
                return 0;
            }

            int count = 0;
            foreach (var (n, off) in column)
            {
                bool outermost = true;
                foreach (var (n2, off2) in column)
                {
                    // A plane is dropped if another plane facing the same way lies more than 1 cm
                    // further out along its normal: fwd-facing planes at 0.05 and 0.15 keep only
                    // 0.15.
                    if (Vector3.Dot(n2, n) > 0f && Vector3.Dot(n, fwd) * (off2 - off) > 0.01f) { outermost = false; }
                }
                if (!outermost) { continue; }

                // Col places a point at lateral offset s on the plane; its height does not matter
                // because Board uses only x and z.
                Vector3 Col(float s)
                {
                    var p = who + right * s + fwd * off;
                    p.y = 0f;
                    return p;
                }
                Board(mb, Col(lo - CaseW), Col(lo), n, 0f, headY, CaseProud);
                Board(mb, Col(hi), Col(hi + CaseW), n, 0f, headY, CaseProud);
                Board(mb, Col(lo - CaseW), Col(hi + CaseW), n, headY, headY + CaseW, 0.028f);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Whether some upright face with normal <paramref name="n"/> contains <paramref name="pt"/>.
        /// </summary>
        private static bool FaceAt(List<Tri> upright, Vector3 pt, Vector3 n)
        {
            foreach (var t in upright)
            {
                // The face must point within about 18 degrees of n and lie within 2 cm of pt along
                // its normal.
                if (Vector3.Dot(t.n, n) < 0.95f || Mathf.Abs(Vector3.Dot(pt - t.a, t.n)) > 0.02f) { continue; }
                float e0 = Vector3.Dot(Vector3.Cross(t.b - t.a, pt - t.a), t.n);
                float e1 = Vector3.Dot(Vector3.Cross(t.c - t.b, pt - t.b), t.n);
                float e2 = Vector3.Dot(Vector3.Cross(t.a - t.c, pt - t.c), t.n);
                // Edge tests of a single sign mean pt lies inside the triangle whichever way it is
                // wound; the 1e-4 slack keeps points that sit on an edge.
                if (e0 >= -0.0001f && e1 >= -0.0001f && e2 >= -0.0001f || e0 <= 0.0001f && e1 <= 0.0001f && e2 <= 0.0001f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A plank from A to B (on the floor plane), between heights y0 and y1, standing
        /// <paramref name="proud"/> off the wall along <paramref name="n"/>.
        /// </summary>
        private static void Board(MeshBuilder mb, Vector3 A, Vector3 B, Vector3 n, float y0, float y1, float proud)
        {
            // Only the horizontal run from A to B is used; the heights come from y0 and y1.
            var dir = B - A;
            dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.0001f || y1 - y0 < 0.0001f) { return; }
            dir /= len;

            Vector3 out_ = n * proud;
            Vector3 bottom = Vector3.up * y0;
            Vector3 top = Vector3.up * y1;
            var g = new Vector3(A.x, 0f, A.z);
            var h = g + dir * len;
            // s0 is the start's position along the run direction, so UVs carry on across collinear
            // planks; the 0.5 factor repeats the texture every 2 m.
            float s0 = Vector3.Dot(g, dir);
            float s1 = s0 + len;
            // When a plank is taller than it is long, as a 0.1 by 2.1 m jamb is, the UV axes swap
            // so the texture runs along its length.
            bool tall = y1 - y0 > len;
            Vector2 Uv(float s, float y) => tall ? new Vector2(y * 0.5f, s * 0.5f) : new Vector2(s * 0.5f, y * 0.5f);

            // Front face at the stand-off, then the top cap; no back face is built on the wall
            // side.
            mb.Quad(g + out_ + bottom, h + out_ + bottom, h + out_ + top, g + out_ + top, n, Uv(s0, y0), Uv(s1, y0), Uv(s1, y1), Uv(s0, y1));
            mb.Quad(g + top, h + top, h + out_ + top, g + out_ + top, Vector3.up, Uv(s0, y1), Uv(s1, y1), Uv(s1, y1 + proud), Uv(s0, y1 + proud));
            // The underside is built only for planks raised off the floor, such as casing heads.
            if (y0 > 0.01f)
            {
                mb.Quad(g + out_ + bottom, g + bottom, h + bottom, h + out_ + bottom, Vector3.down, Uv(s0, y0), Uv(s0, y0 - proud), Uv(s1, y0 - proud), Uv(s1, y0));
            }
            // End caps close both ends of the plank.
            mb.Quad(g + bottom, g + out_ + bottom, g + out_ + top, g + top, -dir, Uv(s0 - proud, y0), Uv(s0, y0), Uv(s0, y1), Uv(s0 - proud, y1));
            mb.Quad(h + out_ + bottom, h + bottom, h + top, h + out_ + top, dir, Uv(s1, y0), Uv(s1 + proud, y0), Uv(s1 + proud, y1), Uv(s1, y1));
        }

        /// <summary>
        /// A triangle in tile-local space with its unit normal taken from the winding.
        /// </summary>
        private struct Tri
        {
            public Vector3 a;
            public Vector3 b;
            public Vector3 c;
            public Vector3 n;
        }
    }
}
