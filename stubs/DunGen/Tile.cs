// Stand-in for DunGen's Tile and its placement record (DunGen is not available here): a room prefab with
// its doorways, repeat rule, connection chance and bounds (an override box or the union of what it draws).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public enum TileRepeatMode
    {
        Allow,
        DisallowImmediate,
        Disallow,
    }

    public class Tile : MonoBehaviour
    {
        public bool AllowRotation = true;
        public TileRepeatMode RepeatMode = TileRepeatMode.Allow;
        public bool OverrideConnectionChance;
        public float ConnectionChance = 0.2f;
        public bool OverrideAutomaticTileBounds;
        public Bounds TileBoundsOverride = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>Doorways this tile may be entered through; empty means any.</summary>
        public List<Doorway> Entrances = new List<Doorway>();
        /// <summary>Doorways the main path may leave through; empty means any.</summary>
        public List<Doorway> Exits = new List<Doorway>();
        public List<Doorway> AllDoorways = new List<Doorway>();
        public List<Doorway> UsedDoorways = new List<Doorway>();
        public List<Doorway> UnusedDoorways = new List<Doorway>();
        public TilePlacementData Placement;

        [SerializeField] private Bounds localBounds;
        [SerializeField] private bool boundsKnown;

        /// <summary>The tile's bounds in its own space.</summary>
        internal Bounds LocalBounds
        {
            get
            {
                if (!boundsKnown) RecalculateBounds();
                return localBounds;
            }
        }

        /// <summary>The tile's bounds in world space.</summary>
        public Bounds Bounds => UnityUtil.TransformBounds(transform.localToWorldMatrix, LocalBounds);

        public void RecalculateBounds()
        {
            localBounds = OverrideAutomaticTileBounds ? TileBoundsOverride : UnityUtil.CalculateLocalBounds(gameObject);
            boundsKnown = true;
        }
    }

    /// <summary>Where a tile was placed in the layout.</summary>
    [Serializable]
    public sealed class TilePlacementData
    {
        public int PathDepth;
        public int BranchDepth;
        public float NormalizedPathDepth;
        public float NormalizedBranchDepth;
        public int BranchId = -1;
        public bool IsOnMainPath;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public Bounds LocalBounds;
        public Bounds Bounds;
        public DungeonArchetype Archetype;
        public TileSet TileSet;
        public Graph.GraphNode GraphNode;
        public Graph.GraphLine GraphLine;

        public TilePlacementData() { }

        public TilePlacementData(TilePlacementData copy)
        {
            PathDepth = copy.PathDepth;
            BranchDepth = copy.BranchDepth;
            NormalizedPathDepth = copy.NormalizedPathDepth;
            NormalizedBranchDepth = copy.NormalizedBranchDepth;
            BranchId = copy.BranchId;
            IsOnMainPath = copy.IsOnMainPath;
            Position = copy.Position;
            Rotation = copy.Rotation;
            LocalBounds = copy.LocalBounds;
            Bounds = copy.Bounds;
            Archetype = copy.Archetype;
            TileSet = copy.TileSet;
            GraphNode = copy.GraphNode;
            GraphLine = copy.GraphLine;
        }
    }
}
