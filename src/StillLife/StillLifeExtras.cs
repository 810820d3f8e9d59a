/*
 * Rolls, per masked enemy, whether to grow a second copy of the head region and a third arm, then
 * builds each one in Start from the body's largest skinned mesh. Make keeps only the triangles
 * bound to one bone subtree, copies that subtree's bones and records the source-to-copy pairs in
 * ghosts. LateUpdate reads ghosts every frame, copying each source bone's local pose onto its copy
 * and adding the fixed offset at the copied root. When nothing gets built, the component disables
 * itself and the per-frame work stops.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BackroomsLevel0.StillLife
{
    // Rare extras on a masked enemy: a second helmet, or a third arm, each made from a copy of the part
    // of its own body mesh, driven by a copied bone chain with a small fixed offset.
    [DefaultExecutionOrder(-90)]
    class StillLifeExtras : MonoBehaviour
    {
        // Gives every masked enemy both extras.
        internal static bool ForceForTesting = false;

        /// <summary>
        /// Compared against NextDouble in [0,1), so 0.15 is about 15 enemies in 100, before the
        /// test override and the NearNormal check.
        /// </summary>
        const double DoubleHelmetChance = 0.15, ThirdArmChance = 0.12;

        // A triangle is copied only when each of its vertices is bound at least this much to the part.
        const float PartBindThreshold = 0.5f;

        void Start()
        {
            var ai = GetComponent<MaskedPlayerEnemy>();
            ulong id = ai != null ? ai.NetworkObjectId : 0;
            // The seed depends only on the network object id and the map seed, so the rolls match
            // wherever those match; the unchecked cast keeps the low 32 bits of the product.
            var rng = new System.Random(unchecked((int)(id * 49157) ^ 237854 ^ (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0)));
            // Maps NextDouble into [a,b): R(18,32) yields a value from 18 up to just under 32.
            float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

            // Every value is drawn in a fixed order even when a part isn't wanted, so adding,
            // removing or reordering a draw changes every later roll for the same seed.
            bool wantHelmet = rng.NextDouble() < DoubleHelmetChance;
            // A yaw of 18 to 32 degrees, to the left or right with equal odds.
            float helmetTurn = R(18f, 32f) * (rng.NextDouble() < 0.5 ? -1f : 1f);
            Vector3 helmetPos = new Vector3(R(-0.02f, 0.02f), R(0.008f, 0.025f), R(-0.02f, 0.02f));
            Quaternion helmetRot = Quaternion.Euler(0f, helmetTurn, 0f);

            bool wantThirdArm = rng.NextDouble() < ThirdArmChance;
            string side = rng.NextDouble() < 0.5 ? "L" : "R";
            Vector3 armPos = new Vector3(R(-0.03f, 0.03f), R(-0.06f, -0.02f), R(-0.05f, 0.02f));
            Quaternion armRot = Quaternion.Euler(R(-22f, 22f), R(-15f, 15f), R(-18f, 18f));

            // NearNormal is checked after this, so it still overrides the testing flag.
            if (ForceForTesting) { wantHelmet = true; wantThirdArm = true; }

            // Normal-looking variants get neither.
            if (StillLifeArms.NearNormal(id)) { wantHelmet = false; wantThirdArm = false; }

            var body = Body();
            // Make reads vertices, weights and triangles from sharedMesh, which needs a readable
            // mesh.
            if (body == null || !body.sharedMesh.isReadable) { enabled = false; return; }

            if (wantHelmet)
                Make(body, Bone(body, "spine.004", "head"), helmetPos, helmetRot, "SecondHelmet", id);
            if (wantThirdArm)
                Make(body, Bone(body, "shoulder." + side), armPos, armRot, "ThirdArm_" + side, id);

            if (ghosts.Count == 0) enabled = false;
        }

        SkinnedMeshRenderer Body()
        {
            SkinnedMeshRenderer best = null;
            // Includes inactive children and picks the renderer with the most vertices as the
            // body.
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.sharedMesh == null || r.bones == null || r.bones.Length == 0) continue;
                if (r.name.StartsWith("BR_")) continue;        // this script's own
                if (best == null || r.sharedMesh.vertexCount > best.sharedMesh.vertexCount) best = r;
            }
            return best;
        }

        // The first bone found by any of the names, tried in order.
        static Transform Bone(SkinnedMeshRenderer r, params string[] names)
        {
            // Names take priority over bone order: "spine.004" anywhere wins over an earlier
            // "head".
            foreach (var name in names)
                foreach (var b in r.bones)
                    if (b != null && b.name == name)
                        return b;
            return null;
        }

        // Copies the triangles of the body's mesh that are bound to this bone or its children onto a new
        // renderer, whose copied bones follow the originals with the given offset at the root.
        void Make(SkinnedMeshRenderer body, Transform root, Vector3 offPos, Quaternion offRot, string label, ulong id)
        {
            if (root == null) return;
            var srcBones = body.bones;
            var src = body.sharedMesh;

            var isPart = new bool[srcBones.Length];
            for (int i = 0; i < srcBones.Length; i++)
                isPart[i] = srcBones[i] != null && (srcBones[i] == root || srcBones[i].IsChildOf(root));

            // Every vertex needs its own weight entry, or the indices below would run past the
            // array.
            var w = src.boneWeights;
            if (w == null || w.Length != src.vertexCount) return;

            // How much of each vertex belongs to this part.
            var partWeight = new float[w.Length];
            for (int i = 0; i < w.Length; i++)
            {
                BoneWeight bw = w[i];
                // Sums the influences that fall on part bones; 0.7 on a part bone and 0.3
                // elsewhere gives 0.7 and the vertex counts, while 0.4 drops every triangle using
                // it.
                partWeight[i] = (isPart[bw.boneIndex0] ? bw.weight0 : 0f) + (isPart[bw.boneIndex1] ? bw.weight1 : 0f)
                              + (isPart[bw.boneIndex2] ? bw.weight2 : 0f) + (isPart[bw.boneIndex3] ? bw.weight3 : 0f);
            }

            var copy = new Mesh { name = "BR_" + label, indexFormat = src.indexFormat };
            // All vertices and weights are copied whole and only triangles are filtered, so the
            // original indices stay valid without remapping.
            copy.vertices = src.vertices;
            copy.normals = src.normals;
            if (src.tangents != null && src.tangents.Length == src.vertexCount) copy.tangents = src.tangents;
            copy.uv = src.uv;
            copy.boneWeights = w;
            copy.bindposes = src.bindposes;

            copy.subMeshCount = src.subMeshCount;
            int kept = 0;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var triangles = src.GetTriangles(sm);
                var kept3 = new List<int>();
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    int a = triangles[t], b = triangles[t + 1], d = triangles[t + 2];
                    if (partWeight[a] >= PartBindThreshold && partWeight[b] >= PartBindThreshold && partWeight[d] >= PartBindThreshold)
                    { kept3.Add(a); kept3.Add(b); kept3.Add(d); }
                }
                // Empty submeshes are still set, so submesh indices keep lining up with the body's
                // materials copied below.
                copy.SetTriangles(kept3, sm);
                kept += kept3.Count / 3;
            }
            // Nothing has been added to the scene yet, so returning here leaves no bone copies
            // behind.
            if (kept == 0) return;

            copy.RecalculateBounds();

            // Copy the bone tree from the part's root down, keeping only branches that hold skinning bones.
            var map = new Dictionary<Transform, Transform>();
            // Places each copy at the same parent depth as its source, so copied local values mean
            // the same thing; branches without any skinning bone are skipped.
            Transform CopyBone(Transform b, Transform parent)
            {
                var c = new GameObject("BR_" + b.name).transform;
                c.SetParent(parent, false);
                c.localPosition = b.localPosition;
                c.localRotation = b.localRotation;
                c.localScale = b.localScale;
                map[b] = c;
                foreach (Transform child in b)
                    if (Array.IndexOf(srcBones, child) >= 0 || HasBoneBelow(child, srcBones))
                        CopyBone(child, c);
                return c;
            }
            // The copied root hangs from the original root's parent, beside the original.
            CopyBone(root, root.parent);

            var bones = new Transform[srcBones.Length];
            for (int i = 0; i < srcBones.Length; i++)
                bones[i] = srcBones[i] != null && map.TryGetValue(srcBones[i], out Transform m) ? m : srcBones[i];

            var go = new GameObject("BR_" + label) { layer = body.gameObject.layer };
            // Sits beside the body with the same local transform, so its bind poses line up.
            go.transform.SetParent(body.transform.parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = copy;
            r.bones = bones;
            r.rootBone = body.rootBone;
            r.sharedMaterials = body.sharedMaterials;
            r.updateWhenOffscreen = true;
            r.shadowCastingMode = body.shadowCastingMode;
            r.renderingLayerMask = body.renderingLayerMask;

            var order = new List<Transform>(map.Keys);
            var copies = new List<Transform>();
            // Dictionary order is not relied on; the root is moved to index 0 because LateUpdate
            // applies the offset at index 0.
            order.Remove(root); order.Insert(0, root);
            foreach (var b in order) copies.Add(map[b]);
            ghosts.Add(new Ghost { Source = body, Copy = r, From = order.ToArray(), To = copies.ToArray(),
                                   OffsetPos = offPos, OffsetRot = offRot });
        }

        static bool HasBoneBelow(Transform t, Transform[] bones)
        {
            // GetComponentsInChildren includes t itself, so a bone that is itself skinned also
            // counts.
            foreach (var c in t.GetComponentsInChildren<Transform>(true))
                if (Array.IndexOf(bones, c) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Runs after animation has posed the source bones this frame.
        /// </summary>
        void LateUpdate()
        {
            foreach (var g in ghosts)
            {
                if (g.Copy == null || g.Source == null) { continue; }
                g.Copy.enabled = g.Source.enabled && g.Source.gameObject.activeInHierarchy;
                // Only the first material is compared; any difference copies the whole array.
                if (g.Copy.sharedMaterial != g.Source.sharedMaterial) g.Copy.sharedMaterials = g.Source.sharedMaterials;
                for (int i = 0; i < g.From.Length; i++)
                    if (g.From[i] != null)
                    {
                        g.To[i].localPosition = g.From[i].localPosition;
                        g.To[i].localRotation = g.From[i].localRotation;
                        g.To[i].localScale = g.From[i].localScale;
                    }
                // Overrides the plain copy of the root; the rotation is multiplied on the right,
                // so the offset turns about the bone's own axes.
                g.To[0].localPosition = g.From[0].localPosition + g.OffsetPos;
                g.To[0].localRotation = g.From[0].localRotation * g.OffsetRot;
            }
        }

        /// <summary>
        /// Pairs a source renderer and its copy, with From[i] driving To[i] and index 0 being the
        /// root.
        /// </summary>
        class Ghost
        {
            public SkinnedMeshRenderer Source, Copy;
            public Transform[] From, To;
            public Vector3 OffsetPos;
            public Quaternion OffsetRot;
        }
        /// <summary>
        /// Filled by Make during Start and walked on every LateUpdate.
        /// </summary>
        readonly List<Ghost> ghosts = new List<Ghost>();
    }
}
