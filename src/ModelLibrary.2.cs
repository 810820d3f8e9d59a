/*
 * Registers four materials with MaterialLibrary and turns embedded resources into meshes and
 * textures on request. Register only stores lambdas, so each texture is decoded the first time its
 * lambda runs and is then held in a static field. Mesh parses a BRM1 block into a MeshBuilder and
 * caches the result per resource name. Both loaders read their data through Bytes, which returns
 * the whole manifest resource or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BackroomsLevel0
{
    /// Meshes arrive as small binary blocks; textures arrive as embedded
    /// images and are decoded into Texture2Ds on first use by their material
    internal static class ModelLibrary
    {
        public const string MowerKey = "ent_mower";
        public const string ChairWoodKey = "l0_chair_wood";
        public const string ChairFabricKey = "l0_chair_fabric";
        public const string BushMesh = "bush.mesh";
        public const string BushKey = "ent_bush";

        /// <summary>
        /// Failed loads are cached as null, so a broken or missing mesh is logged once and not
        /// parsed again.
        /// </summary>
        static readonly Dictionary<string, MeshBuilder> meshes = new Dictionary<string, MeshBuilder>();
        static Texture2D mowerColour, mowerNormal, mowerMask;
        static Texture2D chairWood, chairFabric;

        public static void Register()
        {
            // Each ?? assignment decodes its image on the first call and reuses the cached
            // Texture2D afterwards; the normal and mask maps pass linear true, the albedo false.
            MaterialLibrary.Register(new MaterialSpec {
                Key = MowerKey, Smoothness = 0.35f, Metallic = 0.2f,
                Texture = () => mowerColour ?? (mowerColour = Image("mower_albedo.jpg", "BR_mower_albedo", false)),
                NormalMap = () => mowerNormal ?? (mowerNormal = Image("mower_normal.png", "BR_mower_normal", true)),
                MaskMap = () => mowerMask ?? (mowerMask = Image("mower_mask.png", "BR_mower_mask", true))
            });

            MaterialLibrary.Register(BushKey,
                null, 0.15f, 0f, false, new Color(0.24f, 0.36f, 0.2f), 1f);

            MaterialLibrary.Register(new MaterialSpec { Key = ChairWoodKey, Smoothness = 0.3f,
                Tint = new Color(1.1f, 1f, 0.88f),
                Texture = () => chairWood ?? (chairWood = Image("chair_wood.png", "BR_chair_wood", false)) });
            MaterialLibrary.Register(new MaterialSpec { Key = ChairFabricKey, Smoothness = 0.12f,
                Texture = () => chairFabric ?? (chairFabric = Image("chair_fabric.png", "BR_chair_fabric", false)) });
        }

        /// A BRM1 mesh from the embedded resources, cached per resource name
        public static MeshBuilder Mesh(string resource)
        {
            if (meshes.TryGetValue(resource, out var b)) return b;
            b = null;
            try
            {
                byte[] data = Bytes(resource);
                if (data != null)
                {
                    var r = new BinaryReader(new MemoryStream(data));
                    // Layout: the four chars BRM1, vertex count n, triangle count t, then eight
                    // floats per vertex (position, normal, uv), then t*3 int indices; for n=3, t=1
                    // that is 4+8+96+12 = 120 bytes.
                    if (new string(r.ReadChars(4)) != "BRM1") throw new InvalidDataException("not a BRM1 mesh");
                    int n = r.ReadInt32(), t = r.ReadInt32();
                    var v = new Vector3[n]; var nm = new Vector3[n]; var uv = new Vector2[n];
                    for (int i = 0; i < n; i++) {
                        v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        nm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    var ix = new int[t * 3];
                    for (int i = 0; i < ix.Length; i++) ix[i] = r.ReadInt32();
                    b = new MeshBuilder(); b.AddTriangles(v, nm, uv, ix);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"[Model] {resource}: {ex.Message}"); b = null; }
            // A truncated block throws EndOfStreamException in the loops above, the catch logs it,
            // and the null result is cached here.
            meshes[resource] = b;
            return b;
        }

        static Texture2D Image(string resource, string name, bool linear)
        {
            // The 2x2 texture is only a placeholder: LoadImage resizes it to the decoded image,
            // and if decoding fails the placeholder itself is returned.
            var t = TextureFactory.NewTex(2, 2, name, linear);
            byte[] data = Bytes(resource);
            if (data == null || !ImageConversion.LoadImage(t, data, false))
                Plugin.Log.LogWarning($"[Model] could not decode {resource}");
            return Plugin.Keep(t);
        }

        static byte[] Bytes(string resource)
        {
            using var stream = typeof(ModelLibrary).Assembly.GetManifestResourceStream(resource);
            if (stream == null) { Plugin.Log.LogWarning($"[Model] missing embedded {resource}"); return null; }
            var data = new byte[stream.Length];
            // Stream.Read may return fewer bytes than requested, so reading resumes at offset n
            // until the buffer is full.
            for (int n = 0; n < data.Length;) n += stream.Read(data, n, data.Length - n);
            return data;
        }
    }
}
