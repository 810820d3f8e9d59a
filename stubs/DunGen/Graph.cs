// Stand-in for DunGen's flow graph (DunGen is not available here): a dungeon flow is a row of nodes
// (start, any labelled nodes, goal) and lines between them, laid out along the normalised main path
// (0 at the start, 1 at the goal), plus the flow-wide length, branching, global props and injection rules.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DunGen
{
    /// <summary>DunGen's key and lock set; the generator places no keys or locks.</summary>
    public class KeyManager : ScriptableObject
    {
    }

    /// <summary>A key or lock placement rule of a node or line; the generator places no keys or locks.</summary>
    public class KeyLockPlacement
    {
    }
}

namespace DunGen.Graph
{
    public enum NodeType
    {
        Normal,
        Start,
        Goal,
    }

    public class GraphNode
    {
        public DungeonFlow Graph;
        public List<TileSet> TileSets = new List<TileSet>();
        public NodeType NodeType;
        public float Position;
        public string Label;

        public GraphNode(DungeonFlow graph) { Graph = graph; }
    }

    public class GraphLine
    {
        public DungeonFlow Graph;
        public List<DungeonArchetype> DungeonArchetypes = new List<DungeonArchetype>();
        public float Position;
        public float Length;

        public GraphLine(DungeonFlow graph) { Graph = graph; }
    }

    public class DungeonFlow : ScriptableObject
    {
        [System.Serializable]
        public sealed class GlobalPropSettings
        {
            public int ID;
            public IntRange Count;

            public GlobalPropSettings() { }
            public GlobalPropSettings(int id, IntRange count)
            {
                ID = id;
                Count = count;
            }
        }

        public IntRange Length = new IntRange(5, 10);
        public BranchMode BranchMode = BranchMode.Local;
        public IntRange BranchCount = new IntRange(1, 5);
        public List<GlobalPropSettings> GlobalProps = new List<GlobalPropSettings>();
        public KeyManager KeyManager;
        public float DoorwayConnectionChance;
        public bool RestrictConnectionToSameSection;
        public List<TileInjectionRule> TileInjectionRules = new List<TileInjectionRule>();
        public List<GraphNode> Nodes = new List<GraphNode>();
        public List<GraphLine> Lines = new List<GraphLine>();

        /// <summary>Every tile set that a node or an archetype of a line names, each once.</summary>
        public List<TileSet> GetUsedTileSets()
        {
            var sets = new List<TileSet>();
            foreach (var node in Nodes)
                sets.AddRange(node.TileSets);
            foreach (var line in Lines)
                foreach (var archetype in line.DungeonArchetypes)
                {
                    if (archetype == null) continue;
                    sets.AddRange(archetype.TileSets);
                    sets.AddRange(archetype.BranchCapTileSets);
                }
            return sets.Where(s => s != null).Distinct().ToList();
        }

        /// <summary>The line that covers the given normalised depth of the main path.</summary>
        internal GraphLine GetLineAtDepth(float normalizedDepth)
        {
            normalizedDepth = Mathf.Clamp01(normalizedDepth);
            GraphLine found = null;
            foreach (var line in Lines.OrderBy(l => l.Position))
                if (normalizedDepth >= line.Position) found = line;
            return found;
        }
    }

    /// <summary>Builds a flow node by node and line by line; Complete lays them out from 0 to 1.</summary>
    public class DungeonFlowBuilder
    {
        private readonly DungeonFlow flow;
        private readonly List<object> parts = new List<object>();

        public DungeonFlowBuilder(DungeonFlow flow) { this.flow = flow; }

        public DungeonFlowBuilder AddNode(TileSet tileSet, string label = null, bool allowLocksOnEntrance = false, bool allowLocksOnExit = false,
            List<KeyLockPlacement> locks = null, List<KeyLockPlacement> keys = null)
        {
            var node = new GraphNode(flow) { Label = label };
            if (tileSet != null) node.TileSets.Add(tileSet);
            parts.Add(node);
            return this;
        }

        public DungeonFlowBuilder AddLine(IEnumerable<DungeonArchetype> archetypes, float length = 1f,
            List<KeyLockPlacement> locks = null, List<KeyLockPlacement> keys = null)
        {
            var line = new GraphLine(flow) { Length = length };
            line.DungeonArchetypes.AddRange(archetypes);
            parts.Add(line);
            return this;
        }

        /// <summary>Gives each line its share of the path and each node the position where it stands.</summary>
        public DungeonFlow Complete()
        {
            float total = parts.OfType<GraphLine>().Sum(l => l.Length);
            if (total <= 0f) total = 1f;
            var nodes = parts.OfType<GraphNode>().ToList();
            float position = 0f;
            flow.Nodes.Clear();
            flow.Lines.Clear();
            foreach (var part in parts)
            {
                if (part is GraphLine line)
                {
                    line.Position = position;
                    line.Length /= total;
                    position += line.Length;
                    flow.Lines.Add(line);
                }
                else if (part is GraphNode node)
                {
                    node.Position = Mathf.Clamp01(position);
                    node.NodeType = node == nodes[0] ? NodeType.Start : node == nodes[nodes.Count - 1] ? NodeType.Goal : NodeType.Normal;
                    flow.Nodes.Add(node);
                }
            }
            return flow;
        }
    }
}

namespace DunGen.Adapters
{
    // src/ names this namespace in its usings; DunGen keeps its generator adapters here.
    public abstract class BaseAdapter : UnityEngine.MonoBehaviour
    {
    }
}
