using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The shaft under a fatal floor hole.  TrimAll shortens every shaft that
    /// has another tile below it so that it ends above that tile.
    /// </summary>
    sealed class FatalHole : MonoBehaviour
    {
        public Vector2 Size;        // the footprint of the opening
        public float Depth = 45.0f;
        const float ShaftReach = 1.5f;   // margin around the footprint for FallenInto

        public TileFactory.ShaftLook Look;    // for the geometry rebuild after a trim
        public Transform Shaft;
        public bool Trimmed;            // already cut short by TrimAll
        public bool NoTeleport;

        /// <summary>
        /// Holes register while enabled; every static query walks this list.
        /// </summary>
        static readonly List<FatalHole> all = new List<FatalHole>();
        void OnEnable() { all.Add(this); }
        void OnDisable() { all.Remove(this); }

        /// <summary>
        /// Cuts short every shaft of the dungeon that has another tile below it
        /// and rebuilds its geometry and colliders at the new depth.
        /// </summary>
        public static void TrimAll(DunGen.Dungeon dungeon)
        {
            if (dungeon == null) return;
            int changed = 0;
            // The loop runs over a copy, so holes enabled or disabled during it do not break the
            // iteration.
            foreach (var h in all.ToArray())
            {
                if (h == null || h.Shaft == null) continue;
                // Only holes inside the given dungeon are trimmed.
                if (!h.transform.IsChildOf(dungeon.transform)) continue;
                var tile = h.GetComponentInParent<DunGen.Tile>();
                float holeY = h.transform.position.y;
                // Two opposite corners in world space; min and max are taken below because
                // rotation can swap them.
                Vector3 cn = h.transform.TransformPoint(new Vector3(-h.Size.x / 2f, 0f, -h.Size.y / 2f));
                Vector3 cx = h.transform.TransformPoint(new Vector3(h.Size.x / 2f, 0f, h.Size.y / 2f));
                // The nearest other tile below the footprint (with a 0.45 m margin).
                float floor = h.Depth;
                float minX = Mathf.Min(cn.x, cx.x) - 0.45f, maxX = Mathf.Max(cn.x, cx.x) + 0.45f;
                float minZ = Mathf.Min(cn.z, cx.z) - 0.45f, maxZ = Mathf.Max(cn.z, cx.z) + 0.45f;

                foreach (var t in dungeon.AllTiles)
                {
                    if (t == null || t == tile) continue;
                    var b = t.Bounds;
                    // Tiles whose bottom is at or above the hole, within 1 cm, cannot lie under
                    // the shaft.
                    if (b.min.y >= holeY - 0.01f) continue;                    // above the shaft
                    if (b.max.x <= minX || b.min.x >= maxX || b.max.z <= minZ || b.min.z >= maxZ) continue;
                    // This is the distance down to the top of the tile below, and 0 if that top
                    // reaches the hole. A hole at y 0 over a tile topping at -12 gives 12.
                    floor = Mathf.Min(floor, holeY - Mathf.Min(b.max.y, holeY));
                }
                // Shafts are only shortened, never lengthened. A trimmed shaft sits 5 cm above its
                // limit, so running this again changes nothing.
                if (floor < h.Depth - 0.01f)
                {
                    // This leaves a 5 cm gap above the tile below, with a floor of 5 cm: 12
                    // becomes 11.95 and 0 becomes 0.05.
                    float trimmed = Mathf.Max(0.05f, floor - 0.05f);
                    TileFactory.ShaftGeometry(h.Size.x, h.Size.y, trimmed, h.Look, out var wallMesh, out var voidMesh);
                    foreach (var mf in h.Shaft.GetComponentsInChildren<MeshFilter>(true))
                    {
                        // The mesh whose name ends in "feat_void" gets the bottom plate; every
                        // other mesh gets the walls.
                        bool floorPlate = mf.name.EndsWith("feat_void");
                        mf.sharedMesh = OwnedMeshes.Own(mf.gameObject,
                            (floorPlate ? voidMesh : wallMesh).ToMesh(h.Shaft.name + (floorPlate ? "_bottom_" : "_walls_") + trimmed.ToString("0.00")));
                        if (!floorPlate && mf.TryGetComponent<MeshCollider>(out var mc)) mc.sharedMesh = mf.sharedMesh;
                    }
                    TileFactory.ShaftColliders(h.Shaft, h.Size.x, h.Size.y, trimmed);
                    // Physics queries see the moved colliders right away instead of after the next
                    // simulation step.
                    Physics.SyncTransforms();
                    h.Depth = trimmed;
                    h.Trimmed = true;
                    changed++;
                    Plugin.Log.LogInfo(
                        $"[Pits] shaft in {(tile != null ? tile.name : "?")} cut short to {trimmed:0.00} m " +
                        $"(a room lies under it).");
                }
            }
            if (changed == 0) Plugin.Log.LogInfo("[Pits] no shaft has a room under it this map.");
        }

        /// <summary>True if the world point lies over a hole's footprint (with a
        /// 0.6 m margin) and less than 1 m above it.</summary>
        public static bool Contains(Vector3 world)
        {
            foreach (var h in all)
            {
                if (h == null) continue;
                Vector3 l = h.transform.InverseTransformPoint(world);
                // The test is in hole-local units, and Size.y is the extent along Z. Every point
                // below the hole also passes the height test.
                if (Mathf.Abs(l.x) <= h.Size.x / 2f + 0.6f
                    && Mathf.Abs(l.z) <= h.Size.y / 2f + 0.6f && l.y < 1f) return true;
            }
            return false;
        }

        /// <summary>The hole whose shaft holds the point below the given depth
        /// (at most half the hole's own depth), or null.</summary>
        public static FatalHole FallenInto(Vector3 world, float depth)
        {
            foreach (var h in all)
            {
                if (h == null) continue;
                Vector3 l = h.transform.InverseTransformPoint(world);
                if (Mathf.Abs(l.x) <= h.Size.x / 2f + ShaftReach && Mathf.Abs(l.z) <= h.Size.y / 2f + ShaftReach
                    && l.y < -Mathf.Min(depth, h.Depth * 0.5f)) return h;
            }
            return null;
        }
    }
}
