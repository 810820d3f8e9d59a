// Stand-in for DunGen's weighted tables, tile sets, archetypes, injection rules and global props (DunGen
// is not available here): plain data the generator reads.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public enum BranchCapType
    {
        InsteadOf,
        AsWellAs,
    }

    public enum BranchMode
    {
        Local,
        Global,
    }

    [Serializable]
    public class GameObjectChance
    {
        public GameObject Value;
        public float MainPathWeight;
        public float BranchPathWeight;
        public AnimationCurve DepthWeightScale;
        public TileSet TileSet;

        public GameObjectChance() { }
        public GameObjectChance(GameObject value, float mainPathWeight, float branchPathWeight, TileSet tileSet)
        {
            Value = value;
            MainPathWeight = mainPathWeight;
            BranchPathWeight = branchPathWeight;
            TileSet = tileSet;
        }

        /// <summary>The weight on the main path or on a branch, scaled by the depth curve when there is one.</summary>
        public float GetWeight(bool isOnMainPath, float normalizedDepth)
        {
            float weight = isOnMainPath ? MainPathWeight : BranchPathWeight;
            if (DepthWeightScale != null) weight *= DepthWeightScale.Evaluate(normalizedDepth);
            return weight;
        }
    }

    [Serializable]
    public class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new List<GameObjectChance>();
    }

    public class TileSet : ScriptableObject
    {
        public GameObjectChanceTable TileWeights = new GameObjectChanceTable();

        public void AddTile(GameObject tilePrefab, float mainPathWeight = 1f, float branchPathWeight = 1f)
        {
            TileWeights.Weights.Add(new GameObjectChance(tilePrefab, mainPathWeight, branchPathWeight, this));
        }
    }

    [Serializable]
    public class PathStraighteningSettings
    {
        public bool OverrideStraightenChance;
        public float StraightenChance;
    }

    public class DungeonArchetype : ScriptableObject
    {
        public List<TileSet> TileSets = new List<TileSet>();
        public List<TileSet> BranchCapTileSets = new List<TileSet>();
        public BranchCapType BranchCapType = BranchCapType.AsWellAs;
        public IntRange BranchingDepth = new IntRange(2, 4);
        public IntRange BranchCount = new IntRange(0, 2);
        public PathStraighteningSettings StraighteningSettings = new PathStraighteningSettings();
    }

    [Serializable]
    public class TileInjectionRule
    {
        public TileSet TileSet;
        public FloatRange NormalizedPathDepth = new FloatRange(0f, 1f);
        public FloatRange NormalizedBranchDepth = new FloatRange(0f, 1f);
        public bool CanAppearOnMainPath = true;
        public bool CanAppearOnBranchPath;
        public bool IsRequired;
    }

    /// <summary>A prop of which the generator keeps only as many per group as the flow asks for.</summary>
    public class GlobalProp : MonoBehaviour
    {
        public int PropGroupID;
        public float MainPathWeight = 1f;
        public float BranchPathWeight = 1f;
        public AnimationCurve DepthWeightScale = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    }
}
