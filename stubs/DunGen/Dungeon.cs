// Stand-in for DunGen's Dungeon and RuntimeDungeon components (DunGen is not available here): the
// generated dungeon's root with its tiles and bounds, and the scene component that holds the generator.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DunGen.Graph;
using UnityEngine;

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        private readonly List<Tile> allTiles = new List<Tile>();
        private readonly List<Tile> mainPathTiles = new List<Tile>();
        private readonly List<Tile> branchPathTiles = new List<Tile>();

        public DungeonFlow DungeonFlow { get; internal set; }
        public Bounds Bounds { get; internal set; }
        public ReadOnlyCollection<Tile> AllTiles => allTiles.AsReadOnly();
        public ReadOnlyCollection<Tile> MainPathTiles => mainPathTiles.AsReadOnly();

        internal void AddTile(Tile tile)
        {
            allTiles.Add(tile);
            (tile.Placement.IsOnMainPath ? mainPathTiles : branchPathTiles).Add(tile);
            if (allTiles.Count == 1) Bounds = tile.Bounds;
            else
            {
                var bounds = Bounds;
                bounds.Encapsulate(tile.Bounds);
                Bounds = bounds;
            }
        }
    }

    /// <summary>The scene's dungeon generator: generates under Root (or under this object when Root is unset).</summary>
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public GameObject Root;

        public void Generate()
        {
            if (Root != null) Generator.Root = Root;
            else if (Generator.Root == null) Generator.Root = gameObject;
            Generator.Generate();
        }
    }
}
