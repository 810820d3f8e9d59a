using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0.Bacteria;

/// <summary>
/// The creature's skinned model. It is read from an embedded BRK1 file (bones with their rest poses, then vertices with
/// normals, uvs and bone weights, then triangles). It gets tiled box-projected uvs and is built into a bone rig under a
/// skinned renderer.
/// </summary>
internal static class BacteriaModel
{
    internal const string Resource = "bacteria.skin";

    /// <summary>The bone names, in the file's order.</summary>
    internal static string[] BoneNames { get; private set; }

    internal static float FileHeight { get; private set; } = 3.4f;

    private static int[] parents;
    private static Vector3[] restPos;
    private static Quaternion[] restRot;

    /// <summary>The mesh, shared by every rig.</summary>
    private static Mesh mesh;

    /// <summary>
    /// Once set, Load returns false without reading the file again.
    /// </summary>
    private static bool failed;

    /// <summary>The size of one texture tile in model units.</summary>
    private const float SkinTile = 0.9f;

    internal static bool Load()
    {
        // The mesh is built once and shared; later calls only report success.
        if (mesh != null)
        {
            return true;
        }
        if (failed)
        {
            return false;
        }
        try
        {
            byte[] blob = ModelLibrary.Bytes(Resource);
            if (blob == null)
            {
                failed = true;
                return false;
            }
            BinaryReader r = new BinaryReader(new MemoryStream(blob));
            if (new string(r.ReadChars(4)) != "BRK1")
            {
                throw new InvalidDataException("not a BRK1 skinned mesh");
            }
            // The file's height replaces the 3.4 default and is what Build scales against.
            FileHeight = r.ReadSingle();

            int bones = r.ReadInt32();
            BoneNames = new string[bones];
            parents = new int[bones];
            restPos = new Vector3[bones];
            restRot = new Quaternion[bones];
            Matrix4x4[] bindposes = new Matrix4x4[bones];
            for (int i = 0; i < bones; i++)
            {
                BoneNames[i] = r.ReadString();
                // A negative parent marks a bone that hangs directly under the model root.
                parents[i] = r.ReadInt32();
                restPos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                restRot[i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // The file stores each bone's world rest pose with no scale, so the bindpose is its inverse.
                bindposes[i] = Matrix4x4.TRS(restPos[i], restRot[i], Vector3.one).inverse;
            }

            int verts = r.ReadInt32();
            int tris = r.ReadInt32();
            Vector3[] v = new Vector3[verts], n = new Vector3[verts];
            Vector2[] uv = new Vector2[verts];
            BoneWeight[] w = new BoneWeight[verts];
            // Each vertex takes 56 bytes: eight floats, four 16-bit bone indices, four weight
            // floats.
            for (int i = 0; i < verts; i++)
            {
                v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                int b0 = r.ReadInt16(), b1 = r.ReadInt16(), b2 = r.ReadInt16(), b3 = r.ReadInt16();
                w[i] = new BoneWeight
                {
                    boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(),
                    weight3 = r.ReadSingle(),
                };
            }
            // The file gives a triangle count, so three indices are read per triangle.
            int[] t = new int[tris * 3];
            for (int i = 0; i < t.Length; i++)
            {
                t[i] = r.ReadInt32();
            }

            // The file's uvs are replaced here; the arrays come back as new, larger ones.
            BoxUv(ref v, ref n, ref uv, ref w, t);
            Mesh m = new Mesh
            {
                name = "BR_Bacteria",
                // A 32-bit index: past 65535 vertices a 16-bit index cannot address the rest of the mesh.
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = v,
                normals = n,
                uv = uv,
                boneWeights = w,
                bindposes = bindposes,
                triangles = t,
            };
            m.RecalculateBounds();
            m.RecalculateTangents();
            // The CPU copy is freed, so the mesh's data cannot be read back from script
            // afterwards.
            m.UploadMeshData(true);
            mesh = Plugin.Keep(m);
            return true;
        }
        catch (Exception e)
        {
            failed = true;
            Plugin.Log.LogError("[Bacteria] could not load the model: " + e);
            return false;
        }
    }

    /// <summary>
    /// Box-projected uvs: each triangle takes the axis plane its face mostly faces and is tiled on it. Vertices are
    /// split per plane; every copy keeps its normal and weights, so the split loses nothing.
    /// </summary>
    private static void BoxUv(ref Vector3[] v, ref Vector3[] n, ref Vector2[] uv, ref BoneWeight[] w, int[] t)
    {
        List<Vector3> oldV = new List<Vector3>(v.Length), oldN = new List<Vector3>(v.Length);
        List<Vector2> oldUv = new List<Vector2>(v.Length);
        List<BoneWeight> oldW = new List<BoneWeight>(v.Length);
        // One new vertex per original vertex and plane, shared by every triangle projected onto that plane.
        Dictionary<long, int> made = new Dictionary<long, int>(v.Length * 2);

        float tile = SkinTile;
        for (int base2 = 0; base2 < t.Length; base2 += 3)
        {
            Vector3 a0 = v[t[base2]], a1 = v[t[base2 + 1]], a2 = v[t[base2 + 2]];
            Vector3 face = Vector3.Cross(a1 - a0, a2 - a0);
            float ax = Mathf.Abs(face.x), ay = Mathf.Abs(face.y), az = Mathf.Abs(face.z);
            // Ties go to x, then to y.
            int plane = ax >= ay && ax >= az ? 0 : ay >= az ? 1 : 2;

            for (int k = 0; k < 3; k++)
            {
                int vi = t[base2 + k];
                // Planes are 0 to 2, so vi * 3 + plane is unique; vertex 5 on plane 2 gives key
                // 17. Long avoids overflow.
                long key = vi * 3L + plane;
                if (!made.TryGetValue(key, out int nv))
                {
                    Vector3 p = v[vi];
                    Vector2 q = plane == 0
                        ? new Vector2(p.z, p.y)
                        : plane == 1 ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y);
                    // A point 0.9 along the plane's first axis lands one tile over; planes 1 and 2
                    // shift by (0.31, 0.17) and (0.62, 0.34).
                    q = q / tile + new Vector2(0.31f * plane, 0.17f * plane);   // tiling, then the offset each plane takes
                    nv = oldV.Count;
                    oldV.Add(p);
                    oldN.Add(n[vi]);
                    oldUv.Add(q);
                    oldW.Add(w[vi]);
                    made[key] = nv;
                }
                t[base2 + k] = nv;
            }
        }
        // Only vertices used by a triangle are copied, so unused ones are dropped; each can appear
        // up to three times.
        v = oldV.ToArray();
        n = oldN.ToArray();
        uv = oldUv.ToArray();
        w = oldW.ToArray();
    }

    /// <summary>
    /// A skinned rig under the parent: one transform per bone down the file's hierarchy, scaled to the given height,
    /// with the skinned renderer on the root carrying the given material.
    /// </summary>
    internal static Transform[] Build(Transform parent, float height, Material material, out SkinnedMeshRenderer renderer)
    {
        renderer = null;
        if (!Load())
        {
            return null;
        }
        GameObject root = new GameObject("BacteriaModel");
        root.layer = 19;
        root.transform.SetParent(parent, false);

        int bones = BoneNames.Length;
        Transform[] tr = new Transform[bones];
        for (int i = 0; i < bones; i++)
        {
            // All bones exist before parenting, so a parent may come after its child in the file.
            tr[i] = new GameObject(BoneNames[i]).transform;
        }
        for (int i = 0; i < bones; i++)
        {
            int p = parents[i];
            tr[i].SetParent(p >= 0 ? tr[p] : root.transform, false);
            if (p < 0)
            {
                // The file's world rest pose serves directly as the local pose under the unscaled
                // root.
                tr[i].localPosition = restPos[i];
                tr[i].localRotation = restRot[i];
            }
            else
            {
                // The rest pose in the parent's own terms: a rotated parent turns the offset the child sits from it.
                Quaternion d = Quaternion.Inverse(restRot[p]);
                tr[i].localPosition = d * (restPos[i] - restPos[p]);
                tr[i].localRotation = d * restRot[i];
            }
        }

        // Height 1.7 with a file height of 3.4 scales the rig by 0.5.
        root.transform.localScale = Vector3.one * (height / FileHeight);
        renderer = root.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = tr;
        renderer.rootBone = tr[0];
        // Four weights per vertex are read, so four bones per vertex are skinned.
        renderer.quality = SkinQuality.Bone4;
        renderer.updateWhenOffscreen = false;
        // The skin is moved by its bones, so its bounds cannot be left to the mesh's rest pose, which would let the
        // model be culled off a swinging limb. A fixed box covers whatever the rig does.
        renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 8f);
        renderer.sharedMaterial = material;
        return tr;
    }
}
