/*
 * Builds floor-level trim for the floral region. Apply walks each tile in FloralSubBiome.Region
 * once per dungeon. For each tile, Room gathers the enabled, readable floral wall meshes in
 * tile-local space, and Strip turns every upright triangle resting on the floor into a small box
 * of quads added to a per-material MeshBuilder. Each non-empty builder becomes one child object of
 * the tile, using the shared material and the layer and property block of the first renderer seen
 * with that material. FloralSubBiome.Apply must have filled Region first, or Apply returns without
 * doing anything.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Baseboard strips along the floor edge of every floral wallpaper face in the floral region,
    // one mesh per wallpaper material, each carrying the source renderer's property block.
    internal static class FloralBaseboard
    {
        /// <summary>
        /// Strip height above the floor, in tile-local units.
        /// </summary>
        private const float Height = 0.1f;
        /// <summary>
        /// How far the strip stands out from the wall face; also the overhang past each end of the
        /// floor edge and the UV depth of the top face.
        /// </summary>
        private const float Proud = 0.022f;
        /// <summary>
        /// A vertex counts as on the floor when its tile-local y is within this distance of zero.
        /// </summary>
        private const float FloorTol = 0.012f;
        /// <summary>
        /// Triangles whose highest vertex is below this height are skipped.
        /// </summary>
        private const float MinFace = 0.4f;
        internal const string Name = "BR_FloralBaseboard";

        /// <summary>
        /// The last dungeon processed; a repeat call for the same dungeon does nothing, while a new
        /// dungeon replaces it.
        /// </summary>
        private static Dungeon done;

        internal static void Apply(Dungeon dungeon)
        {
            // Returning before done is set means an empty region does not block a later call for
            // the same dungeon.
            if (dungeon == null || dungeon == done || FloralSubBiome.Region.Count == 0) return;
            done = dungeon;
            Stopwatch sw = Stopwatch.StartNew();
            int rooms = 0, runs = 0;
            foreach (Tile tile in FloralSubBiome.Region)
            {
                if (tile == null) continue;
                // A failure in one tile is logged and the loop moves on; that tile adds nothing to
                // rooms or runs.
                try
                {
                    runs += Room(tile);
                    rooms++;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError(string.Format("[FloralBase] {0}: {1}", tile.name, ex));
                }
            }
            Plugin.Log.LogInfo(string.Format("[FloralBase] {0} baseboard run(s) along the floral paper in {1} room(s) ({2:0} ms).",
                runs, rooms, sw.Elapsed.TotalMilliseconds));
        }

        /// <summary>
        /// Returns the number of floor-touching triangles turned into strips in one tile, which
        /// Apply reports as runs.
        /// </summary>
        private static int Room(Tile tile)
        {
            Transform root = tile.transform;
            // Vertices are brought into the tile root's space, so y = 0 there is taken as the
            // floor for every mesh in the tile.
            Matrix4x4 toRoom = root.worldToLocalMatrix;
            Dictionary<Material, (MeshBuilder Builder, Renderer Source)> byMaterial = new Dictionary<Material, (MeshBuilder Builder, Renderer Source)>();
            int strips = 0;
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                // Objects named with the Name prefix are baseboards made by this class; skipping
                // them keeps trim from growing trim of its own.
                if (!mr.enabled || mr.sharedMaterial == null || mr.name.StartsWith(Name)) continue;
                // Only renderers whose object name yields one of the floral keys take part;
                // FloralSubBiome.Apply renames swapped walls so their names carry that key.
                if (!FloralSubBiome.IsFloral(MaterialLibrary.KeyFromObjectName(mr.gameObject.name))) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                // Vertex data can be read back only from readable meshes, so other meshes are
                // passed over.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                Mesh mesh = mf.sharedMesh;
                Vector3[] verts = mesh.vertices;
                Vector2[] uv = mesh.uv;
                // Strip extends the face's own UVs, so every vertex needs a matching UV.
                if (uv == null || uv.Length != verts.Length) continue;
                // Mesh-local to world, then world to tile-local.
                Matrix4x4 toLocal = toRoom * mf.transform.localToWorldMatrix;
                Vector3[] local = new Vector3[verts.Length];
                for (int v = 0; v < verts.Length; v++) local[v] = toLocal.MultiplyPoint3x4(verts[v]);
                // The first renderer seen with a material supplies the layer and property block
                // for that material's combined strip mesh.
                if (!byMaterial.TryGetValue(mr.sharedMaterial, out (MeshBuilder Builder, Renderer Source) entry))
                {
                    entry = (new MeshBuilder(), mr);
                    byMaterial[mr.sharedMaterial] = entry;
                }
                // Triangles from every submesh feed the same builder, since grouping is by the
                // renderer's shared material only.
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    int[] tris = mesh.GetTriangles(s);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                        if (Strip(entry.Builder, local, uv, tris[t], tris[t + 1], tris[t + 2])) strips++;
                }
            }
            foreach (KeyValuePair<Material, (MeshBuilder Builder, Renderer Source)> kv in byMaterial)
            {
                // Materials whose walls produced no qualifying triangle get no object.
                if (kv.Value.Builder.IsEmpty) continue;
                GameObject go = new GameObject(Name) { layer = kv.Value.Source.gameObject.layer };
                // Passing false keeps the builder's tile-local coordinates as the child's local
                // coordinates.
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, kv.Value.Builder.ToMesh(Name));
                Renderer rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = kv.Key;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // Copying the source renderer's property block gives the strip the same
                // per-renderer overrides as the wall it came from.
                kv.Value.Source.GetPropertyBlock(block);
                rend.SetPropertyBlock(block);
            }
            return strips;
        }

        // one strip per upright triangle with an edge on the floor: front, top and both end caps,
        // textured by extending the triangle's own UV mapping
        private static bool Strip(MeshBuilder mb, Vector3[] p, Vector2[] uv, int i0, int i1, int i2)
        {
            Vector3 a = p[i0], b = p[i1], c = p[i2];
            Vector3 normal = Vector3.Cross(b - a, c - a);
            // Degenerate triangles have no usable normal.
            if (normal.sqrMagnitude < 1e-10f) return false;
            normal.Normalize();
            // Only near-vertical faces pass: the unit normal may lean at most 0.05 in y.
            if (Mathf.Abs(normal.y) > 0.05f) return false;
            if (Mathf.Max(a.y, Mathf.Max(b.y, c.y)) < MinFace) return false;

            int[] idx = { i0, i1, i2 };
            int e0 = -1, e1 = -1;
            // The first edge in winding order with both ends on the floor and a length over 0.01
            // becomes the base of the strip; a triangle with no such edge gets none.
            for (int s = 0; s < 3; s++)
            {
                Vector3 pa = p[idx[s]], pb = p[idx[(s + 1) % 3]];
                if (Mathf.Abs(pa.y) < FloorTol && Mathf.Abs(pb.y) < FloorTol && (pa - pb).sqrMagnitude > 0.0001f)
                {
                    e0 = idx[s];
                    e1 = idx[(s + 1) % 3];
                    break;
                }
            }
            if (e0 < 0) return false;

            Vector3 start = p[e0], end = p[e1];
            // Flattening to y = 0 puts the strip exactly on the floor even when the vertices sit
            // up to FloorTol off it.
            start.y = 0f;
            end.y = 0f;
            Vector3 dir = (end - start).normalized;
            float len = Vector3.Distance(start, end);

            // Each corner is expressed as (distance along the edge, height), a 2D frame in which
            // the face's UVs are linear.
            Vector2 ta = new Vector2(Vector3.Dot(a - start, dir), a.y);
            Vector2 tb = new Vector2(Vector3.Dot(b - start, dir), b.y);
            Vector2 tc = new Vector2(Vector3.Dot(c - start, dir), c.y);
            Vector2 eb = tb - ta, ec = tc - ta;
            // dS and dY, the UV change per unit along the edge and per unit of height, are solved
            // by Cramer's rule. Example: corners (0,0), (2,0), (0,2.4) with UVs (0,0), (1,0),
            // (0,1) give det 4.8, dS (0.5,0), dY (0,0.4167) and baseUv (0,0).
            float det = eb.x * ec.y - eb.y * ec.x;
            if (Mathf.Abs(det) < 1e-08f) return false;
            Vector2 du1 = uv[i1] - uv[i0], du2 = uv[i2] - uv[i0];
            Vector2 dS = (du1 * ec.y - du2 * eb.y) / det;
            Vector2 dY = (du2 * eb.x - du1 * ec.x) / det;
            // baseUv is the UV at the edge start on the floor, so Uv(along, upward) reproduces the
            // face's mapping anywhere in the strip's plane.
            Vector2 baseUv = uv[i0] - dS * ta.x - dY * ta.y;
            Vector2 Uv(float along, float upward) => baseUv + dS * along + dY * upward;

            // The strip reaches Proud beyond both ends of the floor edge.
            float s0 = -Proud, s1 = len + Proud;
            // Faces whose normal points more along x than z get an extra 0.0006 of height, so
            // their tops sit slightly off those of z-facing strips.
            float rise = Height + (Mathf.Abs(normal.x) > Mathf.Abs(normal.z) ? 0.0006f : 0f);
            Vector3 x0 = start + dir * s0, x1 = start + dir * s1;
            Vector3 outward = normal * Proud;
            Vector3 up = Vector3.up * rise;
            // The end caps sit 0.0015 inside the strip ends rather than flush with them.
            Vector3 cap0 = start + dir * (s0 + 0.0015f), cap1 = start + dir * (s1 - 0.0015f);

            // The front face is offset along the face normal, so the sign the triangle winding
            // gives that normal decides which side of the wall the strip lies on.
            mb.Quad(x0 + outward, x1 + outward, x1 + outward + up, x0 + outward + up, normal,
                Uv(s0, 0f), Uv(s1, 0f), Uv(s1, rise), Uv(s0, rise));
            // The top face spans from the wall plane out to the front; its UVs continue upward
            // from rise by Proud.
            mb.Quad(x0 + up, x1 + up, x1 + outward + up, x0 + outward + up, Vector3.up,
                Uv(s0, rise), Uv(s1, rise), Uv(s1, rise + Proud), Uv(s0, rise + Proud));
            // The end caps face -dir and dir; their UVs run Proud beyond the strip ends along the
            // edge.
            mb.Quad(cap0, cap0 + outward, cap0 + outward + up, cap0 + up, -dir,
                Uv(s0 - Proud, 0f), Uv(s0, 0f), Uv(s0, Height), Uv(s0 - Proud, Height));
            mb.Quad(cap1 + outward, cap1, cap1 + up, cap1 + outward + up, dir,
                Uv(s1, 0f), Uv(s1 + Proud, 0f), Uv(s1 + Proud, Height), Uv(s1, Height));
            return true;
        }
    }
}
