using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace BackroomsLevel0;

// A statue of a player's appearance, cast from the game's own body mesh. A copy
// of the player's SkinnedMeshRenderer is posed with an idle clip and baked with
// BakeMesh, which hands back the posed geometry with no skeleton behind it.
//
// The statue is scaled up past life size. A body whose baked height falls
// outside a sane range is rescaled first.
//
// The sunken mode (AttachSunk) reuses the same baked body, cut at a waterline
// and placed from the marker's matrix.
internal static class CrewmateStatue
{
    /// <summary>
    /// Multiplies the baked figure when it is shown. The baked data stays at life size, so the
    /// collider below scales its bounds by the same factor.
    /// </summary>
    private const float Enlarge = 2.4f;

    /// <summary>
    /// The sunk marker's name is read as prefix|name|uvScale. AttachSunk uses field 1 in the mesh
    /// object's name and parses field 2 as the UV scale.
    /// </summary>
    public const string SunkPrefix = "SunkCrewmate|";

    /// <summary>
    /// These are filled once, by the first call to Get, and shared by every statue after that.
    /// </summary>
    private static Mesh mesh;
    private static bool tried;
    private static float height;
    private static Vector3[] bodyV;
    private static Vector3[] bodyN;
    private static int[] bodyTris;

    public static void Attach(Transform marker)
    {
        Mesh m = Get();
        if (m == null) { return; }

        // The baked mesh is shared, not copied. Every plain statue draws the same Mesh at Enlarge
        // scale.
        var look = new GameObject("Mesh_pr_tile") { layer = marker.gameObject.layer };
        look.transform.SetParent(marker, false);
        look.transform.localScale = Vector3.one * Enlarge;
        look.AddComponent<MeshFilter>().sharedMesh = m;
        look.AddComponent<MeshRenderer>();

        // Sized off the baked figure: close enough for the player to stop
        // against, short enough to stand on.
        var col = new GameObject("StatueCollider") { layer = marker.gameObject.layer };
        col.transform.SetParent(marker, false);
        // The baked mesh has its feet at y=0, so the box centre sits at half its height. For
        // example, a 1.8 m body gives a 4.32 m box centred at 2.16.
        var size = m.bounds.size * Enlarge;
        var box = col.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f);
        box.size = new Vector3(size.x * 0.55f, size.y, size.z * 0.7f);
    }

    // The sunken variant. Reads the marker's name and matrix, places the saved
    // body and draws only what reaches the waterline.
    public static void AttachSunk(Transform marker, Transform tileRoot)
    {
        // If Make failed or found no player, bodyV stays null. Every sunk marker then places
        // nothing.
        Get(); // fills bodyV/bodyN/bodyTris the first time round
        if (bodyV is null) { return; }

        // A name with fewer than three fields, or a scale that does not parse, skips this marker
        // without an error.
        var parts = marker.name.Split('|');
        if (parts.Length < 3
            || !float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float uvScale))
        {
            return;
        }

        // Takes the marker's local space into tileRoot's space. The cut mesh is parented to
        // tileRoot, so its points are stored in that frame.
        Matrix4x4 m = tileRoot.worldToLocalMatrix * marker.localToWorldMatrix;
        // cut at 78% of the figure's height
        var pivot = Vector3.up * (height * 0.78f);
        var pts = new Vector3[bodyV.Length];
        var nrm = new Vector3[bodyV.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            pts[i] = m.MultiplyPoint3x4(bodyV[i] - pivot);
            nrm[i] = bodyN is null ? Vector3.up : m.MultiplyVector(bodyN[i]).normalized;
        }

        // keep only the triangles that reach the waterline
        var tris = new List<int>();
        // A triangle is kept when any corner rises above -0.08. Faces that cross the surface
        // therefore stay whole, and nothing shows a hole at the waterline.
        for (int i = 0; i + 2 < bodyTris.Length; i += 3)
        {
            float top = pts[bodyTris[i]].y;
            if (Mathf.Max(top, Mathf.Max(pts[bodyTris[i + 1]].y, pts[bodyTris[i + 2]].y)) > -0.08f)
            {
                tris.Add(bodyTris[i]);
                tris.Add(bodyTris[i + 1]);
                tris.Add(bodyTris[i + 2]);
            }
        }
        // The clamp runs after the triangle test, so it cannot change which triangles are kept.
        for (int i = 0; i < pts.Length; i++)
        {
            // Vertices deep below the waterline are clamped up.
            if (pts[i].y < -0.3f) { pts[i].y = -0.3f; }
        }

        var uv = new Vector2[pts.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            var nn = nrm[i];
            float ax = Mathf.Abs(nn.x), ay = Mathf.Abs(nn.y), az = Mathf.Abs(nn.z);
            // planar projection along the normal's dominant axis
            uv[i] = ay >= ax && ay >= az ? new Vector2(pts[i].x, pts[i].z) / uvScale
                   : ax >= az ? new Vector2(pts[i].z, pts[i].y) / uvScale
                              : new Vector2(pts[i].x, pts[i].y) / uvScale;
        }

        var cut = new Mesh { name = "BR_SunkCrewmate_" + marker.GetSiblingIndex() };
        // 16-bit indices only reach 65535 vertices.
        if (pts.Length > 65000) { cut.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
        cut.vertices = pts;
        cut.normals = nrm;
        cut.uv = uv;
        cut.SetTriangles(tris, 0);
        cut.RecalculateBounds();
        cut.RecalculateTangents();
        cut.UploadMeshData(false);

        // The cut mesh goes under tileRoot, while the collider goes under the marker. The collider
        // therefore follows the marker's own transform.
        var look = new GameObject("Mesh_" + parts[1]) { layer = tileRoot.gameObject.layer };
        look.transform.SetParent(tileRoot, false);
        look.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(cut);
        look.AddComponent<MeshRenderer>();

        // A low box at the marker for what stands above the water.
        var col = new GameObject("Col_Clear") { layer = tileRoot.gameObject.layer };
        col.transform.SetParent(marker, false);
        // This is the part above the cut: 22% of the height. For 2.0 m that gives fh 0.44 and a
        // 0.64 m tall box.
        float fh = height * (1f - 0.78f);
        var cbox = col.AddComponent<BoxCollider>();
        cbox.center = new Vector3(0f, fh / 2f, 0f);
        cbox.size = new Vector3(0.75f, fh + 0.2f, 0.55f);
    }

    private static Mesh Get()
    {
        // tried is set before Make runs. A failed or empty attempt is never retried, and later
        // calls return null.
        if (!tried)
        {
            tried = true;
            try { mesh = Make(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Statue] could not make the crewmate statue: {e.Message}"); }
        }
        return mesh;
    }

    private static Mesh Make()
    {
        // Take the first player with a body model and animator, and leave the
        // plinth empty if there is none.
        PlayerControllerB p = null;
        var allPlayers = StartOfRound.Instance?.allPlayerScripts;
        if (allPlayers is not null)
        {
            p = allPlayers.FirstOrDefault(x => x != null
                && x.thisPlayerModel != null && x.playerBodyAnimator != null);
        }
        if (p == null)
        {
            Plugin.Log.LogWarning("[Statue] no player model found: the plinth stays empty.");
            return null;
        }

        var body = p.thisPlayerModel;
        var anim = p.playerBodyAnimator;
        // Paths relative to the player, to find the same parts in the copy.
        string bodyPath = RelativePath(p.transform, body.transform);
        string animPath = RelativePath(p.transform, anim.transform);

        var idle = PickIdle(anim.runtimeAnimatorController);
        // The copy is spawned under an inactive parent, so its scripts do not start while it is
        // being stripped.
        var carrier = new GameObject("BR_StatueBake");
        carrier.SetActive(false);
        try
        {
            var copy = UnityEngine.Object.Instantiate(p.gameObject, carrier.transform, false);

            // Strip everything that animates or moves the mesh at runtime, so
            // the pose we sample is the pose we keep.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var c in copy.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is SkinnedMeshRenderer) { continue; }
                    try { UnityEngine.Object.DestroyImmediate(c); }
                    catch (Exception) { /* a dependency an earlier pass removed */ }
                }
            }

            // An empty path means the body is the player root itself. A null path means it is not
            // under the player.
            var rend = bodyPath is null ? null
                : bodyPath.Length == 0 ? copy.transform : copy.transform.Find(bodyPath);
            var smr = rend != null ? rend.GetComponent<SkinnedMeshRenderer>() : null;
            if (smr == null)
            {
                Plugin.Log.LogWarning($"[Statue] the body mesh was not found in the copy (path '{bodyPath}').");
                return null;
            }

            carrier.SetActive(true);                 // BakeMesh needs an active object
            var at = animPath is null ? null
                : animPath.Length == 0 ? copy.transform : copy.transform.Find(animPath);
            // Only the idle clip is sampled.
            if (idle != null && at != null)
            {
                idle.SampleAnimation(at.gameObject, 0f);
            }

            var mesh = new Mesh();
            smr.BakeMesh(mesh);

            // If the bake yields no vertices, v[0] throws below. Get then catches it and logs a
            // warning.
            var v = mesh.vertices;
            var n = mesh.normals;
            // Take the baked vertices and normals into the copy's own space.
            var back = Quaternion.Inverse(copy.transform.rotation);
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = back * (smr.transform.TransformPoint(v[i]) - copy.transform.position);
                if (n is not null && i < n.Length) { n[i] = (back * (smr.transform.rotation * n[i])).normalized; }
            }

            var b = new Bounds(v[0], Vector3.zero);
            foreach (var x in v) { b.Encapsulate(x); }
            height = b.size.y;

            // A body outside 1-5 m tall is rescaled to Enlarge metres.
            float k = (height < 1f || height > 5f) ? Enlarge / Mathf.Max(0.01f, height) : 1f;
            // Feet at y=0, centred in x/z.
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = new Vector3(v[i].x - b.center.x, v[i].y - b.min.y, v[i].z - b.center.z) * k;
            }
            height *= k;

            // Planar projection along the normal's dominant axis.
            const float uvScale = 0.3472222f;
            // These copies are taken before the mesh is built. AttachSunk works from these same
            // normalised, life-size arrays.
            bodyV = (Vector3[])v.Clone();
            bodyN = n is not null && n.Length == v.Length ? (Vector3[])n.Clone() : null;
            var uv = new Vector2[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                var nn = n is not null && i < n.Length ? n[i] : Vector3.up;
                float ax = Mathf.Abs(nn.x), ay = Mathf.Abs(nn.y), az = Mathf.Abs(nn.z);
                uv[i] = ay >= ax && ay >= az ? new Vector2(v[i].x, v[i].z) / uvScale
                       : ax >= az ? new Vector2(v[i].z, v[i].y) / uvScale
                                  : new Vector2(v[i].x, v[i].y) / uvScale;
            }

            // All submeshes are merged into one, so the statue draws with a single material.
            var tris = new System.Collections.Generic.List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                tris.AddRange(mesh.GetTriangles(s));
            }
            bodyTris = tris.ToArray();

            var m = new Mesh { name = "BR_CrewmateStatue" };
            // Large bodies need 32-bit indices.
            if (v.Length > 65000) { m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
            m.vertices = v;
            if (n is not null && n.Length == v.Length) { m.normals = n; } else { m.RecalculateNormals(); }
            m.uv = uv;
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            m.RecalculateTangents();
            m.UploadMeshData(false);
            // This frees the temporary baked mesh. Only the rebuilt copy is kept.
            UnityEngine.Object.Destroy(mesh);
            Plugin.Log.LogInfo($"[Statue] crewmate statue from '{body.name}' ({v.Length} vertices), pose '{(idle != null ? idle.name : "bind pose")}', "
                + $"{height:0.00} m tall x{Enlarge} = {height * Enlarge:0.00} m.");
            return Plugin.Keep(m);
        }
        finally
        {
            // This runs on every exit path, including the early null returns, and removes the
            // stripped copy.
            UnityEngine.Object.DestroyImmediate(carrier);
        }
    }

    // null if `t` is not under `root`.
    private static string RelativePath(Transform root, Transform t)
    {
        // This returns an empty string when t is root itself.
        var stack = new List<string>();
        for (Transform cur = t; cur != null; cur = cur.parent)
        {
            if (cur == root)
            {
                stack.Reverse();
                return string.Join("/", stack);
            }
            stack.Add(cur.name);
        }
        return null;
    }

    // The clip for standing still: the first one named "idle" that names no
    // crouch, hold, movement or injury state; failing that, any "idle" clip.
    private static AnimationClip PickIdle(RuntimeAnimatorController rac)
    {
        if (rac == null) { return null; }
        var clips = rac.animationClips;
        string[] avoid = { "crouch", "injur", "hold", "item", "walk", "run", "sprint",
                           "spec", "climb", "ladder", "jump", "fall", "death", "dead", "tired" };
        // Null clips are skipped. Matching is case-insensitive on substrings, so "run" also
        // matches any name containing it.
        var best = clips.FirstOrDefault(c => c != null
            && c.name.ToLowerInvariant().Contains("idle")
            && !avoid.Any(a => c.name.ToLowerInvariant().Contains(a)));
        best ??= clips.FirstOrDefault(c => c != null
            && c.name.ToLowerInvariant().Contains("idle"));
        return best;
    }
}
