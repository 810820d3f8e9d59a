namespace BackroomsLevel0;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// The hollow's featured statue: a standing crewmate, in the stock suit, holding still.
/// </summary>
/// <remarks>
/// The crewmate model is copied once, posed to its bind pose with the arms lowered, and
/// baked into a single rigid mesh which is cached. Sunk tiles get their own mesh built
/// from the cached body, cut at the floor. No Animator is kept on any statue.
/// </remarks>
internal static class CrewmateStatue
{
    /// <summary>Every hollow statue is 2.4x the player model.</summary>
    private const float Enlarge = 2.4f;

    /// <summary>
    /// A sunk marker name splits on '|' into this prefix, a mesh name and a UV scale.
    /// </summary>
    public const string SunkPrefix = "SunkCrewmate|";

    /// <summary>
    /// The mesh is null whenever the first bake failed. Attach and RefreshLive then do nothing.
    /// </summary>
    private static Mesh mesh;
    private static bool tried;

    /// <summary>Standing height of the baked mesh, in metres (before the enlargement).</summary>
    private static float height;

    // The baked body, kept so sunk tiles can build their own cut copies of it.
    private static Vector3[] bodyV;
    private static Vector3[] bodyN;
    private static int[] bodyTris;

    /// <summary>
    /// Puts the full, enlarged statue under the marker, with a box collider round it.
    /// </summary>
    public static void Attach(Transform marker)
    {
        Mesh source = Get();
        if (source == null)
        {
            return;
        }

        GameObject go = new GameObject("Mesh_pr_tile")
        {
            layer = marker.gameObject.layer
        };
        go.transform.SetParent(marker, false);
        // Only the mesh object is scaled, so the collider sizes are multiplied by hand.
        go.transform.localScale = Vector3.one * Enlarge;
        go.AddComponent<MeshFilter>().sharedMesh = source;
        go.AddComponent<MeshRenderer>();

        // One box collider: feet at 0, the full enlarged height, narrower than the
        // mesh bounds so the outstretched parts do not block.
        GameObject col = new GameObject("StatueCollider")
        {
            layer = marker.gameObject.layer
        };
        col.transform.SetParent(marker, false);
        // The mesh bounds start at the feet, since Make subtracts the lowest y. A 2.2 m body gives
        // a 5.28 m box centred at 2.64.
        Vector3 size = source.bounds.size * Enlarge;
        BoxCollider box = col.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f);
        box.size = new Vector3(size.x * 0.55f, size.y, size.z * 0.7f);
    }

    /// <summary>
    /// Every crewmate statue that is not featured: the baked body, lowered and cut at the
    /// floor, built as its own mesh under the tile. The marker name carries the mesh's
    /// name and the UV scale, separated by '|'.
    /// </summary>
    public static void AttachSunk(Transform marker, Transform tileRoot)
    {
        Get(); // the body is built (and height measured) the first time
        // The body arrays are filled only by a default bake, so they stay null after a failed
        // first bake and every sunk tile is skipped.
        if (bodyV == null)
        {
            return;
        }

        // parts[0] is the prefix, parts[1] names the new object and parts[2] is the UV scale.
        // Fewer than three parts or an unparsable scale adds nothing.
        string[] parts = marker.name.Split('|');
        if (parts.Length < 3
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float uvScale))
        {
            return;
        }

        // The vertices come out already in the tile's frame: the marker's pose applied
        // once, with the body lowered so most of it sits below the floor.
        Matrix4x4 q = tileRoot.worldToLocalMatrix * marker.localToWorldMatrix;

        // Make always leaves the height at 2.2, so the body drops 1.716 and 0.484 stays above the
        // floor.
        Vector3 kneel = Vector3.up * (height * 0.78f);
        Vector3[] vs = new Vector3[bodyV.Length];
        Vector3[] ns = new Vector3[bodyV.Length];
        for (int i = 0; i < vs.Length; i++)
        {
            vs[i] = q.MultiplyPoint3x4(bodyV[i] - kneel);
            ns[i] = bodyN != null ? q.MultiplyVector(bodyN[i]).normalized : Vector3.up;
        }

        List<int> tris = new List<int>();
        for (int i = 0; i + 2 < bodyTris.Length; i += 3)
        {
            // A triangle stays if any corner is above -0.08 in the tile's frame. Dropped triangles
            // leave their vertices in the arrays, unreferenced.
            if (Mathf.Max(vs[bodyTris[i]].y, Mathf.Max(vs[bodyTris[i + 1]].y, vs[bodyTris[i + 2]].y)) > -0.08f)
            {
                tris.Add(bodyTris[i]);
                tris.Add(bodyTris[i + 1]);
                tris.Add(bodyTris[i + 2]);
            }
        }

        // Flatten what is left far below the floor, so the kept triangles end just under it.
        for (int i = 0; i < vs.Length; i++)
        {
            // The clamp comes after the cut, so the cut sees true depths and kept triangles that
            // cross the floor reach at most 0.3 below it.
            if (vs[i].y < -0.3f)
            {
                vs[i].y = -0.3f;
            }
        }

        // Axis-aligned planar UVs, picked by the normal's dominant axis.
        Vector2[] uv = new Vector2[vs.Length];
        for (int i = 0; i < vs.Length; i++)
        {
            Vector3 n = ns[i];
            float ax = Mathf.Abs(n.x);
            float ay = Mathf.Abs(n.y);
            float az = Mathf.Abs(n.z);
            // Ties go to the y projection, then x over z. The UVs use the clamped positions.
            uv[i] = (ay >= ax && ay >= az ? new Vector2(vs[i].x, vs[i].z) :
                ax >= az ? new Vector2(vs[i].z, vs[i].y) :
                new Vector2(vs[i].x, vs[i].y)) / uvScale;
        }

        Mesh shaped = new Mesh { name = "BR_SunkCrewmate_" + marker.GetSiblingIndex() };
        if (vs.Length > 65000)
        {
            shaped.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        shaped.vertices = vs;
        shaped.normals = ns;
        shaped.uv = uv;
        shaped.SetTriangles(tris, 0);
        shaped.RecalculateBounds();
        shaped.RecalculateTangents();
        shaped.UploadMeshData(false);

        GameObject mine = new GameObject("Mesh_" + parts[1])
        {
            layer = tileRoot.gameObject.layer
        };
        mine.transform.SetParent(tileRoot, false);
        mine.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(shaped);
        mine.AddComponent<MeshRenderer>();

        // One box for the part of the body still above the floor.
        GameObject col = new GameObject("Col_Clear")
        {
            layer = tileRoot.gameObject.layer
        };
        // The collider hangs under the marker, not the tile, so it follows the marker's own pose
        // and scale. The mesh is built in the tile's frame instead.
        col.transform.SetParent(marker, false);
        // The sunk body is not enlarged. At the usual height of 2.2 the part above the floor is
        // 0.484, so the box runs from -0.1 to 0.584 about its centre at 0.242.
        float kneeling = height * (1f - 0.78f);
        BoxCollider foot = col.AddComponent<BoxCollider>();
        foot.center = new Vector3(0f, kneeling / 2f, 0f);
        foot.size = new Vector3(0.75f, kneeling + 0.2f, 0.55f);
    }

    /// <summary>
    /// Rebakes the statue from a live, standing player into the SAME mesh, only when the
    /// vertex count still matches (no topology change). Anything else keeps the default pose.
    /// </summary>
    public static void RefreshLive()
    {
        if (mesh == null)
        {
            return;
        }

        Mesh another = null;
        try
        {
            another = Make(true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Statue] live pose failed: " + e.Message);
        }
        if (another == null)
        {
            return;
        }
        // The cached mesh keeps its triangles, so only a copy with the same vertex count can
        // replace its vertex data. Indices would otherwise point out of range.
        if (another.vertexCount == mesh.vertexCount)
        {
            // The body arrays are not updated here, so sunk tiles built later still use the
            // default pose.
            mesh.vertices = another.vertices;
            mesh.normals = another.normals;
            mesh.uv = another.uv;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            mesh.UploadMeshData(false);
        }
        // The fresh mesh is destroyed whether or not it was used.
        UnityEngine.Object.Destroy(another);
    }

    private static Mesh Get()
    {
        if (tried)
        {
            return mesh;
        }
        // This is set before Make, so a bake that throws is never retried.
        tried = true;
        try
        {
            mesh = Make();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Statue] could not make the crewmate statue: " + e.Message);
        }
        return mesh;
    }

    /// <summary>
    /// Copies a crewmate model and bakes it down to ONE static mesh.
    /// </summary>
    /// <param name="live">
    /// False: bake from the bind pose, arms lowered, and keep the body for sunk tiles.
    /// True: bake from a controlled, living, standing player's current pose.
    /// </param>
    private static Mesh Make(bool live = false)
    {
        // Any player model, preferably one standing upright.
        StartOfRound round = StartOfRound.Instance;
        List<PlayerControllerB> crew = round?.allPlayerScripts
            ?.Where(x => x != null && x.thisPlayerModel != null && x.playerBodyAnimator != null
                && (!live || (x.isPlayerControlled && !x.isPlayerDead)))
            .ToList();
        PlayerControllerB model = crew?.FirstOrDefault(x => !x.inSpecialInteractAnimation
            && !x.isCrouching && !x.inTerminalMenu && !x.isClimbingLadder);
        if (model == null && live)
        {
            return null; // no one is upright: keep the current pose
        }
        if (model == null)
        {
            model = crew?.FirstOrDefault();
        }
        if (model == null)
        {
            Plugin.Log.LogWarning("[Statue] no player model found: the plinth stays empty.");
            return null;
        }

        SkinnedMeshRenderer body = model.thisPlayerModel;
        Animator anim = model.playerBodyAnimator;
        string bodyPath = RelativePath(model.transform, body.transform);
        string animPath = RelativePath(model.transform, anim.transform);
        AnimationClip pose = PickIdle(anim.runtimeAnimatorController);

        // Bake a scratch copy under an inactive parent, never the live player.
        GameObject scratch = new GameObject("BR_StatueBake");
        scratch.SetActive(false);
        try
        {
            GameObject copy = UnityEngine.Object.Instantiate(model.gameObject, scratch.transform, false);

            // Strip every component but transforms and skinned renderers, in several
            // passes so components required by others go once their dependents are gone.
            for (int pass = 0; pass < 3; pass++)
            {
                // A component that another requires cannot be destroyed first, so the exception is
                // swallowed and a later pass removes it. Chains deeper than three passes may
                // remain.
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                {
                    if (c != null && c is not Transform && c is not SkinnedMeshRenderer)
                    {
                        try { UnityEngine.Object.DestroyImmediate(c); } catch (Exception) { }
                    }
                }
            }

            Transform suitRoot = bodyPath == null ? null
                : bodyPath.Length == 0 ? copy.transform : copy.transform.Find(bodyPath);
            SkinnedMeshRenderer suit = suitRoot != null
                ? suitRoot.GetComponent<SkinnedMeshRenderer>()
                : null;
            if (suit == null)
            {
                Plugin.Log.LogWarning("[Statue] the body mesh was not found in the copy (path '"
                    + bodyPath + "').");
                return null;
            }

            scratch.SetActive(true);
            Transform animRoot = animPath == null ? null
                : animPath.Length == 0 ? copy.transform : copy.transform.Find(animPath);
            Transform[] bones = suit.bones;
            Matrix4x4[] bindPoses = suit.sharedMesh != null ? suit.sharedMesh.bindposes : null;

            // Default bake: put every bone back to its bind pose.
            if (!live && bones != null && bindPoses != null && bindPoses.Length == bones.Length)
            {
                // parents first, so a child's local transform is set after its parent's
                List<int> order = new List<int>();
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] != null)
                    {
                        order.Add(i);
                    }
                }
                // The parents come first because placing a parent afterwards would drag its
                // already-placed children along.
                order.Sort((x, y) => Depth(bones[x]).CompareTo(Depth(bones[y])));
                foreach (int i in order)
                {
                    // The inverse bind pose maps bone space to mesh space. Combined with the
                    // renderer's matrix, it gives the bone's world matrix at bind time.
                    Matrix4x4 m = suit.transform.localToWorldMatrix * bindPoses[i].inverse;
                    bones[i].SetPositionAndRotation(
                        m.GetColumn(3), Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1)));

                    // World scale from the matrix, made local through the parent's scale.
                    Vector3 wantScale = new Vector3(((Vector3)m.GetColumn(0)).magnitude,
                        ((Vector3)m.GetColumn(1)).magnitude, ((Vector3)m.GetColumn(2)).magnitude);
                    Vector3 parentScale = bones[i].parent != null ? bones[i].parent.lossyScale : Vector3.one;
                    bones[i].localScale = new Vector3(wantScale.x / Mathf.Max(1e-5f, parentScale.x),
                        wantScale.y / Mathf.Max(1e-5f, parentScale.y),
                        wantScale.z / Mathf.Max(1e-5f, parentScale.z));
                }
            }

            // The bind pose leaves the upper arms out to the side. Rotate them to hang
            // mostly down, a little outwards along their former direction.
            if (!live && bones != null)
            {
                foreach (Transform arm in bones)
                {
                    if (arm == null || arm.childCount == 0)
                    {
                        continue;
                    }
                    string name = arm.name.ToLowerInvariant();
                    if (!name.Contains("arm") || (!name.Contains("upper") && !name.Contains("upperarm")))
                    {
                        continue;
                    }
                    Vector3 now = (arm.GetChild(0).position - arm.position).normalized;

                    // An arm already pointing straight down has no horizontal part. Side becomes
                    // zero and the arm is set straight down.
                    Vector3 side = new Vector3(now.x, 0f, now.z).normalized;
                    // The result leans about 17.5 degrees from vertical, since atan(0.30/0.95) is
                    // about 17.5.
                    Vector3 want = (Vector3.down * 0.95f + side * 0.30f).normalized;
                    // This is applied in world space, and the children turn with the arm.
                    arm.rotation = Quaternion.FromToRotation(now, want) * arm.rotation;
                }
            }

            // When an idle clip exists, its first frame replaces the pose copied from the live
            // player.
            if (live && pose != null && animRoot != null)
            {
                pose.SampleAnimation(animRoot.gameObject, 0f);
            }

            Mesh baked = new Mesh();
            suit.BakeMesh(baked);
            Vector3[] vertices = baked.vertices;
            Vector3[] normals = baked.normals;

            // Into the copy's own space, upright.
            Quaternion back = Quaternion.Inverse(copy.transform.rotation);
            for (int i = 0; i < vertices.Length; i++)
            {
                // BakeMesh gives renderer-local points. They are moved to world space, then to the
                // copy's position with its rotation removed.
                vertices[i] = back * (suit.transform.TransformPoint(vertices[i]) - copy.transform.position);
                if (normals != null && i < normals.Length)
                {
                    normals[i] = (back * (suit.transform.rotation * normals[i])).normalized;
                }
            }

            // An empty bake throws here. The callers catch it and log it.
            Bounds box = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices)
            {
                box.Encapsulate(v);
            }
            if (live)
            {
                // A crouched or lying body falls outside 1.4 to 6 m and is refused.
                if (box.size.y < 1.4f || box.size.y > 6f)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "[Statue] live pose rejected ({0:0.00} m tall: not standing); the statue keeps its default pose.",
                        box.size.y));
                    return null;
                }
            }
            height = box.size.y;

            // Centred on the feet, on its axis, scaled to 2.2 m before the enlargement.
            float scale = 2.2f / Mathf.Max(0.01f, height);
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vector3(vertices[i].x - box.center.x, vertices[i].y - box.min.y,
                    vertices[i].z - box.center.z) * scale;
            }
            height *= scale;

            // Axis-aligned planar UVs, picked by the normal's dominant axis.
            float uvScale = 0.3472222f;
            Vector2[] uv = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 dir;
                if (normals == null || i >= normals.Length)
                {
                    dir = Vector3.up;
                }
                else
                {
                    dir = normals[i];
                }
                float ax = Mathf.Abs(dir.x);
                float ay = Mathf.Abs(dir.y);
                float az = Mathf.Abs(dir.z);
                uv[i] = ay >= ax && ay >= az ? new Vector2(vertices[i].x, vertices[i].z) / uvScale :
                    ax >= az ? new Vector2(vertices[i].z, vertices[i].y) / uvScale :
                    new Vector2(vertices[i].x, vertices[i].y) / uvScale;
            }

            List<int> triangles = new List<int>();
            for (int s = 0; s < baked.subMeshCount; s++)
            {
                triangles.AddRange(baked.GetTriangles(s));
            }

            // The default bake alone supplies the sunk body, so sunk tiles never take a live pose.
            if (!live)
            {
                bodyV = (Vector3[])vertices.Clone();
            }
            if (!live)
            {
                // Missing or mismatched normals leave this null, and sunk tiles then use up for
                // every normal.
                bodyN = normals != null && normals.Length == vertices.Length
                    ? (Vector3[])normals.Clone() : null;
            }
            if (!live)
            {
                bodyTris = triangles.ToArray();
            }
            Mesh done = new Mesh { name = "BR_CrewmateStatue" };
            // This stays under the 65535 limit of 16-bit indices.
            if (vertices.Length > 65000)
            {
                done.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            done.vertices = vertices;
            if (normals != null && normals.Length == vertices.Length)
            {
                done.normals = normals;
            }
            else
            {
                done.RecalculateNormals();
            }
            done.uv = uv;
            // All submeshes merge into one.
            done.SetTriangles(triangles, 0);
            done.RecalculateBounds();
            done.RecalculateTangents();
            done.UploadMeshData(false);

            UnityEngine.Object.Destroy(baked);

            Plugin.Log.LogInfo($"[Statue] crewmate statue from '{body.name}' ({vertices.Length} vertices), " +
                $"pose '{(pose != null ? pose.name : "bind pose")}', {height:0.00} m tall x{Enlarge} = {height * Enlarge:0.00} m.");

            return Plugin.Keep(done);
        }
        finally
        {
            // This also runs on the early null returns, so no scratch copy outlives a bake.
            UnityEngine.Object.DestroyImmediate(scratch);
        }
    }

    private static int Depth(Transform t)
    {
        int depth = 0;
        while (t != null)
        {
            depth++;
            t = t.parent;
        }
        return depth;
    }

    private static string RelativePath(Transform root, Transform t)
    {
        List<string> path = new List<string>();
        for (Transform c = t; c != null; c = c.parent)
        {
            if (c == root)
            {
                path.Reverse();
                return string.Join("/", path);
            }
            path.Add(c.name);
        }
        return null;
    }

    private static AnimationClip PickIdle(RuntimeAnimatorController rac)
    {
        if (rac == null)
        {
            return null;
        }
        AnimationClip[] clips = rac.animationClips;

        // A plain standing idle first; any idle clip if none is left after the exclusions.
        string[] avoid = { "crouch", "injur", "hold", "item", "walk", "run", "sprint", "spec",
            "climb", "ladder", "jump", "fall", "death", "dead", "tired" };
        AnimationClip idle = clips.FirstOrDefault(c => c != null
            && c.name.ToLowerInvariant().Contains("idle")
            && !avoid.Any(a => c.name.ToLowerInvariant().Contains(a)));
        // This is null when no idle clip exists. The live bake then keeps the copied pose, and the
        // log says bind pose.
        idle ??= clips.FirstOrDefault(c => c != null && c.name.ToLowerInvariant().Contains("idle"));
        return idle;
    }
}
