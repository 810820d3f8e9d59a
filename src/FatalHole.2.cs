/*
 * Keeps every enabled hole in one shared static list and answers point queries against it: whether
 * a point is over an opening, and which hole a point has dropped into. Once a dungeon exists,
 * TrimAll measures how far each shaft can go before it meets another tile, then rebuilds that
 * shaft's meshes and colliders at the shorter depth. The queries work in each hole's local space,
 * so the transform places the opening at local y 0 with the shaft below it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.AI.Navigation;
using GameNetcodeStuff;
using DunGen;
using DunGen.Graph;

namespace BackroomsLevel0
{
    internal sealed class FatalHole : MonoBehaviour
    {
        /// <summary>
        /// Registry read by all the static methods; OnEnable and OnDisable limit it to enabled
        /// components, so a disabled hole is never matched.
        /// </summary>
        static readonly List<FatalHole> all = new List<FatalHole>();
        /// <summary>
        /// Opening width along local x and length along local z, centred on the transform.
        /// </summary>
        public Vector2 Size;
        public float Depth = 45f;
        public float WallV = 4f;
        public Transform Shaft;
        public bool Trimmed;
        public bool NoTeleport;
        void OnEnable() { all.Add(this); }
        void OnDisable() { all.Remove(this); }

        // Shortens every shaft of this dungeon that reaches down into another tile, so it ends just above that tile.
        public static void TrimAll(Dungeon dungeon)
        {
            if (dungeon == null) return;
            int done = 0;
            // Iterates a copy, so a component that is enabled or disabled during a rebuild cannot
            // change the list mid-loop.
            foreach (FatalHole h in all.ToArray())
            {
                if (h == null || h.Shaft == null) continue;
                if (!h.transform.IsChildOf(dungeon.transform)) continue;
                Tile own = h.GetComponentInParent<Tile>();
                float top = h.transform.position.y;
                Vector3 a = h.transform.TransformPoint(new Vector3(-h.Size.x / 2f, 0, -h.Size.y / 2f));
                Vector3 b = h.transform.TransformPoint(new Vector3(h.Size.x / 2f, 0, h.Size.y / 2f));
                // World-space footprint padded by 0.45 on each side, so a tile that only nearly
                // touches the shaft still counts.
                float x0 = Mathf.Min(a.x, b.x) - 0.45f, x1 = Mathf.Max(a.x, b.x) + 0.45f;
                float z0 = Mathf.Min(a.z, b.z) - 0.45f, z1 = Mathf.Max(a.z, b.z) + 0.45f;
                float d = h.Depth;
                foreach (Tile t in dungeon.AllTiles)
                {
                    if (t == null || t == own) continue;
                    Bounds bb = t.Bounds;
                    // Only tiles that reach below the opening can block the shaft.
                    if (bb.min.y >= top - 0.01f) continue;
                    if (bb.max.x <= x0 || bb.min.x >= x1 || bb.max.z <= z0 || bb.min.z >= z1) continue;
                    // Distance from the opening down to the tile's top, clamped at zero. For
                    // example, a top of 10 over a tile topping out at -20 gives 30, so a 45 m
                    // shaft becomes 29.95 m.
                    d = Mathf.Min(d, top - Mathf.Min(bb.max.y, top));
                }
                // Nothing shallower than the current depth was found, so the shaft stays as it is.
                if (d >= h.Depth - 0.01f) continue;
                float keep = Mathf.Max(0.05f, d - 0.05f);
                TileFactory.ShaftGeometry(h.Size.x, h.Size.y, keep, h.WallV, out var wall, out var bottom);
                foreach (MeshFilter mf in h.Shaft.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Children whose names end in feat_void get the floor mesh, and all others get
                    // the walls.
                    bool isBottom = mf.name.EndsWith("feat_void");
                    mf.sharedMesh = OwnedMeshes.Own(mf.gameObject,
                        (isBottom ? bottom : wall).ToMesh(h.Shaft.name + (isBottom ? "_bottom_" : "_walls_") + keep.ToString("0.00")));
                }
                TileFactory.ShaftColliders(h.Shaft, h.Size.x, h.Size.y, keep);
                Physics.SyncTransforms();
                h.Depth = keep;
                h.Trimmed = true;
                done++;
                Plugin.Log.LogInfo($"[Pits] shaft in {(own != null ? own.name : "?")} cut short to {keep:0.00} m (a room lies under it).");
            }
            if (done == 0) Plugin.Log.LogInfo("[Pits] no shaft has a room under it this map.");
        }

        // Whether a world point lies over a hole's opening.
        public static bool Contains(Vector3 world)
        {
            foreach (FatalHole h in all)
            {
                if (h == null) continue;
                Vector3 q = h.transform.InverseTransformPoint(world);
                // The 0.6 margin widens the opening, and q.y < 1 also accepts points up to 1 unit
                // above it.
                if (Mathf.Abs(q.x) <= h.Size.x / 2f + 0.6f && Mathf.Abs(q.z) <= h.Size.y / 2f + 0.6f && q.y < 1f) return true;
            }
            return false;
        }

        // The hole a world point has fallen into deeper than the given depth (capped at half the shaft), or null.
        public static FatalHole FallenInto(Vector3 world, float depth)
        {
            foreach (FatalHole h in all)
            {
                if (h == null) continue;
                Vector3 q = h.transform.InverseTransformPoint(world);
                // A point has fallen in once it is below the given depth or half the shaft,
                // whichever is shallower. With Depth 45 and depth 30, the threshold is local y
                // -22.5.
                if (Mathf.Abs(q.x) <= h.Size.x / 2f + 0.6f && Mathf.Abs(q.z) <= h.Size.y / 2f + 0.6f
                    && q.y < -Mathf.Min(depth, h.Depth * 0.5f)) return h;
            }
            return null;
        }
    }
}
