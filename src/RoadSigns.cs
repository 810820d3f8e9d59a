/*
 * Loads the road-sign bundle once into a cached list and draws weighted picks from it without
 * repeats. All parses the binary bundle on first access and builds a mesh, overall height, board
 * box and weight for each sign. A missing bundle yields an empty list, and a parse error is logged
 * and also leaves an empty list; either result is cached, so the bundle is not read again.
 * RegisterMaterial registers one material whose texture loads on first request and is then reused.
 * Pick works on a copy of All, so picking never changes the cache.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0 {
    /// <summary>
    /// The road-sign bundle: standalone meshes sharing one icon atlas, picked with a weight
    /// toward the common signs.
    /// </summary>
    internal static class RoadSigns {
        public const string Key = "road_sign";
        const string Bundle = "road_signs.signs";
        const string Texture = "road_signs.jpg";
        /// <summary>
        /// Stop weighs 4, the other common signs 3, and any other sign 1. With stop, seven more
        /// common signs and two others, the total is 4 + 21 + 2 = 27, so the first pick is stop
        /// about 4 times in 27.
        /// </summary>
        const float CommonWeight = 3f;
        const float StopWeight = 4f; // the Stop sign reads as the set's signature

        /// <summary>
        /// Names must match exactly. "stop" is in this set, but the weight rule tests for it first,
        /// so it gets StopWeight.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> Common = new() {
            "stop", "yield", "do_not_enter", "no_left_turn", "no_right_turn", "no_u_turn", "dead_end", "left_turn_only",
        };

        internal sealed class Sign {
            public string Name = "";
            public MeshBuilder? Mesh;
            public float Height;
            public Vector3 BoardCenter;
            public Vector3 BoardSize;
            public float Weight;
        }

        public static void RegisterMaterial() {
            MaterialLibrary.Register(new MaterialSpec {
                Key = Key,
                Smoothness = 0.42f,
                Metallic = 0.1f,
                Texture = () => atlas ??= ModelLibrary.Image(Texture, "BR_road_signs", false),
            });
        }

        /// <summary>
        /// Stays null until All first runs. After that it is returned as it is, even when empty.
        /// </summary>
        static List<Sign>? signs;
        static Texture2D? atlas;

        public static List<Sign> All {
            get {
                if (signs != null) {
                    return signs;
                }
                // The list is assigned before parsing starts, so a failure still caches a list,
                // which the catch empties.
                signs = new List<Sign>();
                try {
                    var bytes = ModelLibrary.Bytes(Bundle);
                    if (bytes == null) {
                        return signs;
                    }
                    // Layout: the 4-char tag, an int32 sign count, then for each sign a
                    // length-prefixed name, an int32 vertex count, an int32 triangle count, eight
                    // floats per vertex (position, normal, uv) and three int32 indices per
                    // triangle.
                    var r = new BinaryReader(new MemoryStream(bytes));
                    if (new string(r.ReadChars(4)) != "BRS1") {
                        throw new InvalidDataException("not a BRS1 bundle");
                    }
                    var count = r.ReadInt32();
                    for (var i = 0; i < count; i++) {
                        var name = r.ReadString();
                        var vc = r.ReadInt32();
                        var tc = r.ReadInt32();
                        var pos = new Vector3[vc];
                        var nrm = new Vector3[vc];
                        var uv = new Vector2[vc];
                        for (var v = 0; v < vc; v++) {
                            pos[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            nrm[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                        }
                        var tri = new int[tc * 3];
                        for (var t = 0; t < tri.Length; t++) {
                            tri[t] = r.ReadInt32();
                        }
                        var mesh = new MeshBuilder();
                        mesh.AddTriangles(pos, nrm, uv, tri);
                        // Both boxes start from their first qualifying vertex instead of a zero
                        // box, so the origin is not pulled into the bounds.
                        var bounds = default(Bounds);
                        var full = new Bounds();
                        var hasBoard = false;
                        for (var v = 0; v < vc; v++) {
                            if (v == 0) {
                                full = new Bounds(pos[v], Vector3.zero);
                            } else {
                                full.Encapsulate(pos[v]);
                            }
                            // the board is made of the vertices facing -z that sit at or past z 0.01
                            if (nrm[v].z > -0.9f || pos[v].z < 0.01f) {
                                continue;
                            }
                            if (!hasBoard) {
                                bounds = new Bounds(pos[v], Vector3.zero);
                                hasBoard = true;
                            } else {
                                bounds.Encapsulate(pos[v]);
                            }
                        }
                        if (!hasBoard) {
                            // no board found: a square near the top of the sign stands in for it
                            bounds = new Bounds(new Vector3(0f, full.max.y * 0.8f, 0.02f), new Vector3(0.6f, 0.6f, 0.01f));
                        }
                        // Height is the top of the whole mesh. The board keeps its measured x/y
                        // centre and size, but its z is fixed at 0.022 and its depth at 0.05.
                        signs.Add(new Sign {
                            Name = name,
                            Mesh = mesh,
                            Height = full.max.y,
                            BoardCenter = new Vector3(bounds.center.x, bounds.center.y, 0.022f),
                            BoardSize = new Vector3(bounds.size.x, bounds.size.y, 0.05f),
                            Weight = name == "stop" ? StopWeight : Common.Contains(name) ? CommonWeight : 1f,
                        });
                    }
                    Plugin.Log.LogInfo($"[Signs] {signs.Count} road signs loaded.");
                } catch (Exception ex) {
                    // Any read error, such as a wrong tag or a truncated stream, throws away every
                    // sign parsed so far.
                    Plugin.Log.LogError($"[Signs] road sign bundle: {ex.Message}");
                    signs.Clear();
                }
                return signs;
            }
        }

        /// <summary>count distinct signs, weighted toward the common set.</summary>
        public static List<Sign> Pick(TileBuildContext ctx, int count) {
            var pool = new List<Sign>(All);
            var picked = new List<Sign>();
            // Stops once count signs are chosen or the pool runs out, so fewer than count may come
            // back. A count of zero or less returns an empty list.
            while (picked.Count < count && pool.Count > 0) {
                var total = 0f;
                foreach (var s in pool) {
                    total += s.Weight;
                }
                // Walks the pool subtracting weights and takes the first entry that brings the
                // roll to zero or below. With weights 4, 3, 1 and a roll of 5.5, the roll goes
                // 1.5, then -1.5, so index 1 is chosen.
                var roll = ctx.Range(0f, total);
                // The last entry is the default in case rounding leaves the roll slightly above
                // zero after the whole walk.
                var pick = pool.Count - 1;
                for (var i = 0; i < pool.Count; i++) {
                    roll -= pool[i].Weight;
                    if (roll <= 0f) {
                        pick = i;
                        break;
                    }
                }
                picked.Add(pool[pick]);
                pool.RemoveAt(pick);
            }
            return picked;
        }
    }
}
