/*
 * Builds a DunGen dungeon flow once and then reshapes it each round from a seed. Build groups the
 * tile templates from TileFactory by biome, turns them into tile sets and one archetype per biome,
 * and lays out Start, a fixed number of line sections with optional Transition nodes between them,
 * and Goal; it then records the base line and node layout. AssignSectionBiomes needs Build to have
 * run, since it reads the static fields Build fills. From the seed it gives each line one biome,
 * rescales the lines and flow length, fills the join nodes, limits the speaker and Christmas rooms
 * to one biome and toggles the injection rules. A Harmony postfix makes the plugin's flow the only
 * valid one when all moons are forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0
{
    /// <summary>
    /// Builds the interior: one archetype per biome, and a flow of several sections. Each round
    /// assigns a biome to every section, resizes the sections and sets up the joins between them.
    /// </summary>
    internal static class FlowFactory
    {
        // The apparatus room injection rule ("Outpost") is built, but switched off while it is redone.
        internal const bool ApparatusRoomEnabled = false;

        /// <summary>
        /// The configured lengths are scaled by Sections / BaseSections (5 / 4 = 1.25), so lengths
        /// set for four sections grow with the section count.
        /// </summary>
        private const int BaseSections = 4;

        /// <summary>
        /// Number of line sections; when entrance tiles exist, Build puts Sections - 1 Transition
        /// nodes between them.
        /// </summary>
        private static readonly int Sections = 5;

        /// <summary>
        /// Fraction used in AssignSectionBiomes to weight the ramp tiles at a join against the next
        /// biome's main tiles, so the ramps total about 30% of the combined weight.
        /// </summary>
        private const float RampJoinChance = 0.3f; // office ramp at a join next to the offices

        // References kept for the per-round layout below.
        private static DungeonFlow builtFlow;
        private static TileInjectionRule outpostRule;         // apparatus room in the main path
        private static TileInjectionRule homeChasmRule;       // the Chasm in Liminal Home's section
        private static TileInjectionRule chasmRule;           // the Chasm at a branch end
        /// <summary>
        /// biomeArchetypes and archetypeBiomes are parallel lists: the archetype at an index was
        /// built from the biome at the same index, and IndexOf on one is used to look up the other.
        /// </summary>
        private static readonly List<DungeonArchetype> biomeArchetypes = new List<DungeonArchetype>();
        private static readonly List<BiomeDef> archetypeBiomes = new List<BiomeDef>();
        /// <summary>
        /// One injection tile set per biome, holding that biome's tiles tagged "async".
        /// </summary>
        private static readonly Dictionary<BiomeDef, TileSet> outpostSets = new Dictionary<BiomeDef, TileSet>();
        /// <summary>
        /// The Transition nodes sorted by position, so entry t is the join in front of line t + 1.
        /// </summary>
        private static readonly List<GraphNode> transitions = new List<GraphNode>();
        /// <summary>
        /// Position and length of each line as Build left them; every round recomputes from these,
        /// so resizing does not compound from round to round.
        /// </summary>
        private static readonly List<(float, float)> baseLines = new List<(float, float)>();
        private static readonly List<float> baseTransitions = new List<float>();
        /// <summary>
        /// Office prefabs tagged "angledramp", used to fill the per-join ramp sets.
        /// </summary>
        private static readonly List<GameObject> officeRamps = new List<GameObject>();
        /// <summary>
        /// One ramp tile set per join index, created on first need and reused in later rounds with
        /// fresh weights.
        /// </summary>
        private static readonly List<TileSet> rampJoinSets = new List<TileSet>();
        /// <summary>
        /// Flow length from Build, the base that each round's mean share multiplies.
        /// </summary>
        private static IntRange baseLength;

        /// <summary>
        /// Compared with a draw from a Random seeded from the round seed, so the same seed always
        /// gives the same answer.
        /// </summary>
        internal const double ChasmRoundChance = 0.4; // 0-1: how often the Chasm is asked for this round.

        private static TileSet entranceSet; // HOME_Entrance_ - tried first in front of Liminal Home.
        private static TileSet poolEntranceSet; // tried first in front of the Poolrooms.
        /// <summary>
        /// Main and branch weight of every entrance tile, large next to the weight of 1 that most
        /// other sets give their tiles.
        /// </summary>
        private const float EntranceWeight = 1000f;
        /// <summary>
        /// Checked against the first draw of the round's Random, so this draw always happens before
        /// any biome is picked.
        /// </summary>
        private const double HomeSecondChance = 0.75; // how often the second section is Liminal Home.

        private const bool TestSpeakerRoomNearEntrance = false;
        private const bool TestChristmasRoom = false;
        /// <summary>
        /// Gates adding the Level 0 chasm tile to the chasm set; without that tile Build creates no
        /// chasm rule.
        /// </summary>
        internal const bool TestChasm = true;
        internal const bool TestHomeChasm = false;

        /// <summary>
        /// How much of the main path a biome's section gets, compared with the others.
        /// </summary>
        private static float Share(string biomeId) =>
            biomeId switch { "PR" => PoolroomsShare, "OFF" => 1.5f, "HOME" => PoolroomsShare, "L0" => 1.2f, _ => 1.1f };

        /// <summary>
        /// Used for both "PR" and "HOME" in Share.
        /// </summary>
        private const float PoolroomsShare = 1.6f;

        /// <summary>
        /// Extra multiplier on the configured length range, applied together with the section
        /// scale.
        /// </summary>
        internal const float SprawlFactor = 1.05f;

        // Each Christmas / speaker room tile, per biome, with its original weights.
        private static readonly List<ValueTuple<BiomeDef, GameObjectChance, float, float>> christmasRooms = new List<ValueTuple<BiomeDef, GameObjectChance, float, float>>();
        /// <summary>
        /// Each tuple holds the biome, the weight entry the tile got in that biome's main set, and
        /// its original main and branch weights, so a round can zero the entry and a later round
        /// can restore it.
        /// </summary>
        private static readonly List<ValueTuple<BiomeDef, GameObjectChance, float, float>> speakerRooms = new List<ValueTuple<BiomeDef, GameObjectChance, float, float>>();

        // ---- 1. Build the content: tile sets, one archetype per biome ----------------------

        public static DungeonFlow Build()
        {
            // Fills TileFactory.TemplateSet, TemplateBiome and TemplateSpec, which the grouping
            // below reads.
            TileFactory.BuildAll();

            // Groups each template with its spec under its biome; biomes without templates get no
            // entry and are skipped later.
            var tilesByBiome = new Dictionary<BiomeDef, List<(GameObject, TileSpec)>>();
            foreach (GameObject template in TileFactory.TemplateSet)
            {
                BiomeDef biome = TileFactory.TemplateBiome[template];
                if (!tilesByBiome.TryGetValue(biome, out var list))
                {
                    tilesByBiome[biome] = list = new List<(GameObject, TileSpec)>();
                }
                list.Add((template, TileFactory.TemplateSpec[template]));
            }

            // These sets collect tiles from every biome, not only one.
            TileSet startSet = NewTileSet("BR_Start");
            TileSet goalSet = NewTileSet("BR_Goal");
            // Per-build lists are emptied so the content of an earlier Build is not listed twice.
            outpostSets.Clear();
            speakerRooms.Clear();
            christmasRooms.Clear();
            officeRamps.Clear();
            rampJoinSets.Clear();
            TileSet christmasTestSet = NewTileSet("BR_ChristmasTest");
            TileSet chasmTestSet = NewTileSet("BR_ChasmTest");
            TileSet homeChasmTestSet = NewTileSet("BR_HomeChasmTest");
            TileSet speakerTestSet = NewTileSet("BR_SpeakerRoomTest");
            TileSet crtTvTestSet = NewTileSet("BR_CrtTvTest");
            // Kept in static fields because AssignSectionBiomes puts these sets on the join nodes.
            entranceSet = NewTileSet("BR_HomeEntrance");
            poolEntranceSet = NewTileSet("BR_PoolEntrance");

            var archetypes = new List<DungeonArchetype>();
            // Every archetype appears here once per weight copy; this weighted list is what each
            // line starts with in the built flow.
            var lineArchetypes = new List<DungeonArchetype>();
            (GameObject, TileSpec) chasmTile = (null, null);

            // chasmTile is kept across iterations, so the Level 0 chasm can be added to the "L0D"
            // cap set only if "L0" is listed before "L0D".
            foreach (BiomeDef biome in BiomeLibrary.All)
            {
                if (!tilesByBiome.TryGetValue(biome, out var tiles)) continue;

                TileSet mainSet = NewTileSet("BR_" + biome.Id + "_Main");
                TileSet capSet = NewTileSet("BR_" + biome.Id + "_Caps");

                // Sorting by prefab name fixes the order tiles are added, whatever order the
                // templates come in.
                foreach ((GameObject prefab, TileSpec spec) in tiles.OrderBy(x => x.Item1.name))
                {
                    // The entrance and "async" tags are exclusive: such tiles go only into their
                    // special set and never into start, main, cap or goal sets.
                    if (spec.Tags.Contains("homeentrance"))
                    {
                        entranceSet.AddTile(prefab, EntranceWeight, EntranceWeight);
                    }
                    else if (spec.Tags.Contains("poolentrance"))
                    {
                        poolEntranceSet.AddTile(prefab, EntranceWeight, EntranceWeight);
                    }
                    else if (spec.Tags.Contains("async"))
                    {
                        if (!outpostSets.TryGetValue(biome, out var outpostSet))
                        {
                            outpostSets[biome] = outpostSet = NewTileSet("BR_Outpost_" + biome.Id);
                        }
                        outpostSet.AddTile(prefab, 1f, 1f);
                    }
                    else
                    {
                        if (biome.Id == "OFF" && spec.Tags.Contains("angledramp"))
                        {
                            officeRamps.Add(prefab);
                        }
                        // Role is a set of flags, so one tile can go into the start, main, cap and
                        // goal sets at once.
                        if ((spec.Role & TileRole.Start) != 0)
                        {
                            startSet.AddTile(prefab, 1f, 1f);
                        }
                        if ((spec.Role & TileRole.Main) != 0)
                        {
                            // Tiles tagged "homechasm" keep their main path weight but get branch
                            // weight 0, so the main set offers them only on the main path.
                            mainSet.AddTile(prefab, spec.MainWeight, spec.Tags.Contains("homechasm") ? 0f : spec.BranchWeight);
                            if (spec.Tags.Contains("christmas"))
                            {
                                // The entry just added by AddTile is the last in the list; keeping
                                // it lets AssignSectionBiomes change this tile's weights in place.
                                christmasRooms.Add((biome, mainSet.TileWeights.Weights[mainSet.TileWeights.Weights.Count - 1], spec.MainWeight, spec.BranchWeight));
                            }
                            if (spec.Tags.Contains("speakerroom"))
                            {
                                speakerRooms.Add((biome, mainSet.TileWeights.Weights[mainSet.TileWeights.Weights.Count - 1], spec.MainWeight, spec.BranchWeight));
                            }
                        }
                        if ((spec.Role & TileRole.Cap) != 0)
                        {
                            capSet.AddTile(prefab, spec.MainWeight, spec.BranchWeight);
                        }
                        // If several Level 0 tiles carry "chasm", the last one by name is kept.
                        if (biome.Id == "L0" && spec.Tags.Contains("chasm"))
                        {
                            chasmTile = (prefab, spec);
                        }
                        if (TestChasm && biome.Id == "L0" && spec.Tags.Contains("chasm"))
                        {
                            chasmTestSet.AddTile(prefab, 1f, 1f);
                        }
                        if ((spec.Role & TileRole.Goal) != 0)
                        {
                            goalSet.AddTile(prefab, 1f, 1f);
                        }
                    }
                }

                // The Level 0 chasm room can also end a Level 0 dark branch.
                if (biome.Id == "L0D" && chasmTile.Item1 != null)
                {
                    // The chasm room is added as a branch cap of the dark Level 0 biome with its
                    // own weights.
                    capSet.AddTile(chasmTile.Item1, chasmTile.Item2.MainWeight, chasmTile.Item2.BranchWeight);
                }

                // A biome without Main tiles gets no archetype, so it can never be picked for a
                // section.
                if (mainSet.TileWeights.Weights.Count == 0)
                {
                    Plugin.Log.LogWarning("Biome " + biome.Id + " has no Main tiles; skipped.");
                    continue;
                }

                DungeonArchetype archetype = Plugin.Keep(ScriptableObject.CreateInstance<DungeonArchetype>());
                archetype.name = "BR_" + biome.Id + "_Archetype";
                archetype.TileSets.Add(mainSet);
                if (capSet.TileWeights.Weights.Count > 0)
                {
                    archetype.BranchCapTileSets.Add(capSet);
                }
                // AsWellAs lets cap tiles be used alongside the main tiles at branch ends.
                archetype.BranchCapType = BranchCapType.AsWellAs;
                archetype.BranchingDepth = new IntRange(2, 5);
                // Liminal Home asks for at least one branch; other biomes may have none.
                archetype.BranchCount = biome.Id == "HOME" ? new IntRange(1, 2) : new IntRange(0, 2);
                archetype.StraighteningSettings.OverrideStraightenChance = true;
                archetype.StraighteningSettings.StraightenChance = 0.15f;
                archetypes.Add(archetype);
                biomeArchetypes.Add(archetype);
                archetypeBiomes.Add(biome);

                // The biome's weight decides how often it is listed on a line.
                int copies = Mathf.Clamp(Mathf.RoundToInt(biome.Weight * 2f), 1, 10);
                // The copy count is the biome weight doubled, rounded and clamped to 1-10; for
                // example a weight of 1.3 gives 2.6, so 3 copies, and a weight of 0 still gives 1.
                for (int copy = 0; copy < copies; copy++)
                {
                    lineArchetypes.Add(archetype);
                }
            }

            // Only logs; the flow is still built.
            if (startSet.TileWeights.Weights.Count == 0)
            {
                Plugin.Log.LogError("No Start tile found - the interior cannot generate!");
            }
            // Without any Goal-role tile, the goal set is filled with the main set entries of
            // every archetype.
            if (goalSet.TileWeights.Weights.Count == 0)
            {
                foreach (DungeonArchetype archetype in archetypes)
                {
                    goalSet.TileWeights.Weights.AddRange(archetype.TileSets[0].TileWeights.Weights);
                }
            }

            DungeonFlow flow = Plugin.Keep(ScriptableObject.CreateInstance<DungeonFlow>());
            flow.name = "BackroomsLevel0Flow";
            // The minimum is at least 3 and the maximum at least the minimum. For example, min 10
            // and max 20 become 10 × 1.05 × 1.25 = 13.1 → 13 and 20 × 1.3125 = 26.25 → 26.
            int lengthMin = Mathf.Max(3, Plugin.CfgLengthMin.Value);
            int lengthMax = Mathf.Max(lengthMin, Plugin.CfgLengthMax.Value);
            float sectionScale = Sections / (float)BaseSections;
            flow.Length = new IntRange(Mathf.RoundToInt(lengthMin * SprawlFactor * sectionScale), Mathf.RoundToInt(lengthMax * SprawlFactor * sectionScale));
            // In Local mode DunGen takes branch counts from each archetype's BranchCount.
            flow.BranchMode = BranchMode.Local;
            flow.BranchCount = new IntRange(1, 4);
            flow.DoorwayConnectionChance = Mathf.Clamp01(Plugin.CfgLoopChance.Value);
            flow.RestrictConnectionToSameSection = false;
            flow.KeyManager = null;
            // Two global props with fixed ids, each asked for exactly once (range 1 to 1).
            flow.GlobalProps.Add(new DungeonFlow.GlobalPropSettings(1231, new IntRange(1, 1)));
            flow.GlobalProps.Add(new DungeonFlow.GlobalPropSettings(1640, new IntRange(1, 1)));

            // Built with the first biome's outpost set; AssignSectionBiomes later sets its tile
            // set and depth range and decides whether it stays on the flow.
            outpostRule = null;
            if (outpostSets.Count > 0)
            {
                outpostRule = new TileInjectionRule
                {
                    TileSet = outpostSets.Values.First(),
                    IsRequired = true,
                    CanAppearOnMainPath = true,
                    CanAppearOnBranchPath = false,
                    NormalizedPathDepth = new FloatRange(0.1f, 0.9f)
                };
                flow.TileInjectionRules.Add(outpostRule);
            }
            // The chasm rule exists only when the chasm test set got a tile. Branch depth 1 to 1
            // puts it at a branch end, and path depth 0 to 0.3 puts that branch in the first part
            // of the main path.
            if (chasmTestSet.TileWeights.Weights.Count > 0)
            {
                chasmRule = new TileInjectionRule
                {
                    TileSet = chasmTestSet,
                    IsRequired = false,
                    CanAppearOnMainPath = false,
                    CanAppearOnBranchPath = true,
                    NormalizedPathDepth = new FloatRange(0f, 0.3f),
                    NormalizedBranchDepth = new FloatRange(1f, 1f)
                };
                flow.TileInjectionRules.Add(chasmRule);
            }

            // The graph is Start, then each section's line, with a Transition node in front of
            // every section but the first, then Goal.
            DungeonFlowBuilder builder = new DungeonFlowBuilder(flow).AddNode(startSet, "Start", false, false, null, null);
            bool hasEntrance = entranceSet.TileWeights.Weights.Count > 0;
            for (int section = 0; section < Sections; section++)
            {
                // Without entrance tiles no Transition nodes are made, and the per-round join
                // setup then has nothing to fill.
                if (section > 0 && hasEntrance)
                {
                    builder.AddNode(entranceSet, "Transition", false, false, null, null);
                }
                // Each line starts with the full weighted list; AssignSectionBiomes replaces it
                // with a single archetype.
                builder.AddLine(lineArchetypes, 1f, null, null);
            }
            builder.AddNode(goalSet, "Goal", false, false, null, null).Complete();

            Plugin.Log.LogInfo(string.Format("Flow: {0} biome archetypes, {1} sections, ", archetypes.Count, Sections)
                + string.Format("{0} start / {1} goal tiles.", startSet.TileWeights.Weights.Count, goalSet.TileWeights.Weights.Count));

            // Stores what AssignSectionBiomes needs: the flow, its Transition nodes by position,
            // and the base line, node and length layout.
            builtFlow = flow;
            transitions.Clear();
            transitions.AddRange(flow.Nodes.Where(n => n.Label == "Transition").OrderBy(n => n.Position));
            baseLength = flow.Length;
            baseLines.Clear();
            foreach (GraphLine line in flow.Lines)
            {
                baseLines.Add((line.Position, line.Length));
            }
            baseTransitions.Clear();
            foreach (GraphNode node in transitions)
            {
                baseTransitions.Add(node.Position);
            }
            Plugin.Log.LogInfo("[Flow] base layout: lines "
                + string.Join(", ", baseLines.Select(l => string.Format("{0:0.000}+{1:0.000}", l.Item1, l.Item2)))
                + "; nodes "
                + string.Join(", ", flow.Nodes.Select(n => string.Format("{0}@{1:0.000}", n.Label, n.Position)))
                + string.Format("; length {0}-{1}", baseLength.Min, baseLength.Max));
            return flow;
        }

        // ---- 2. Per round: biome per section, section lengths, joins and special rooms -----

        public static void AssignSectionBiomes(int seed)
        {
            if (builtFlow == null || biomeArchetypes.Count == 0) return;

            // XOR with a constant gives this method its own seeded stream; the same seed always
            // gives the same biome sequence.
            var rng = new Random(seed ^ 24263);
            List<GraphLine> lines = builtFlow.Lines;
            var bag = new List<int>();
            // First biome that may start; -1 if none, in which case the first line is drawn from
            // the bag like the others.
            int startIndex = archetypeBiomes.FindIndex(b => b.CanStart);
            int secondIndex = -1;
            if (rng.NextDouble() < HomeSecondChance)
            {
                secondIndex = archetypeBiomes.FindIndex(b => b.Id == "HOME");
            }

            int prev = -1;
            bool firstFill = true;
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                int pick;
                if (lineIndex == 0 && startIndex >= 0)
                {
                    pick = startIndex;
                }
                else if (lineIndex == 1 && secondIndex >= 0 && secondIndex != prev)
                {
                    // Liminal Home becomes the second section only if it differs from the first.
                    // The bag is then refilled with every other archetype except the start biome
                    // and shuffled by swapping each slot with a random slot at or before it.
                    pick = secondIndex;
                    bag.Clear();
                    for (int index = 0; index < biomeArchetypes.Count; index++)
                    {
                        if (index != secondIndex && index != startIndex)
                        {
                            bag.Add(index);
                        }
                    }
                    // The next refill then may include the start biome again.
                    firstFill = false;
                    for (int n = bag.Count - 1; n > 0; n--)
                    {
                        int other = rng.Next(n + 1);
                        (bag[n], bag[other]) = (bag[other], bag[n]);
                    }
                }
                else
                {
                    // An empty bag is refilled and shuffled. Only the first fill leaves out the
                    // start biome, unless there is just one archetype; otherwise the bag would be
                    // empty.
                    if (bag.Count == 0)
                    {
                        for (int index = 0; index < biomeArchetypes.Count; index++)
                        {
                            if (!firstFill || index != startIndex || biomeArchetypes.Count <= 1)
                            {
                                bag.Add(index);
                            }
                        }
                        firstFill = false;
                        for (int n = bag.Count - 1; n > 0; n--)
                        {
                            int other = rng.Next(n + 1);
                            (bag[n], bag[other]) = (bag[other], bag[n]);
                        }
                    }
                    // The first bag entry that differs from the previous pick is taken, so two
                    // neighbouring sections differ when possible. If every entry equals the
                    // previous pick, entry 0 is taken and the biome repeats.
                    int bagIndex = bag.FindIndex(i => i != prev);
                    if (bagIndex < 0) bagIndex = 0;
                    pick = bag[bagIndex];
                    bag.RemoveAt(bagIndex);
                }
                // Each line keeps exactly one archetype, so each section is one biome.
                lines[lineIndex].DungeonArchetypes.Clear();
                lines[lineIndex].DungeonArchetypes.Add(biomeArchetypes[pick]);
                prev = pick;
            }

            var sequence = new List<string>();
            foreach (GraphLine line in lines)
            {
                sequence.Add(archetypeBiomes[biomeArchetypes.IndexOf(line.DungeonArchetypes[0])].Id);
            }
            Plugin.Log.LogInfo(string.Format("[Seed] round map seed {0}", StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0));
            Plugin.Log.LogInfo("Biome sequence for this round: " + string.Join(" -> ", sequence));

            // Section lengths by biome share; the flow length grows with the mean share.
            if (baseLines.Count == lines.Count && lines.Count > 0)
            {
                // Each line's weight is its biome's Share.
                float[] shares = new float[lines.Count];
                float shareSum = 0f;
                for (int i = 0; i < lines.Count; i++)
                {
                    shares[i] = Share(archetypeBiomes[biomeArchetypes.IndexOf(lines[i].DungeonArchetypes[0])].Id);
                    shareSum += shares[i];
                }
                // For example L0, HOME, OFF, PR and another biome give 1.2 + 1.6 + 1.5 + 1.6 + 1.1
                // = 7.0, mean 1.4; a base length of 13-26 becomes 18-36.
                float meanShare = shareSum / lines.Count;
                builtFlow.Length = new IntRange(Mathf.RoundToInt(baseLength.Min * meanShare), Mathf.RoundToInt(baseLength.Max * meanShare));

                // Normalized start of the first line and end of the last line in the base layout.
                float start = baseLines[0].Item1;
                float end = baseLines[lines.Count - 1].Item1 + baseLines[lines.Count - 1].Item2;
                float gaps = 0f;
                // Gaps are the spaces between lines where the Transition nodes sit; they keep
                // their base widths.
                for (int i = 1; i < lines.Count; i++)
                {
                    gaps += baseLines[i].Item1 - (baseLines[i - 1].Item1 + baseLines[i - 1].Item2);
                }
                // The span is the total line length, shared out below by share.
                float span = end - start - gaps;
                float position = start;
                for (int i = 0; i < lines.Count; i++)
                {
                    if (i > 0)
                    {
                        float prevEnd = baseLines[i - 1].Item1 + baseLines[i - 1].Item2;
                        float gap = baseLines[i].Item1 - prevEnd;
                        if (i - 1 < transitions.Count && i - 1 < baseTransitions.Count)
                        {
                            // At this point position is the new end of the previous line, so the
                            // join keeps the same offset past it as in the base layout.
                            transitions[i - 1].Position = position + (baseTransitions[i - 1] - prevEnd);
                        }
                        position += gap;
                    }
                    lines[i].Position = position;
                    // For example, with a span of 0.9 and the shares above, the L0 line gets 0.9 ×
                    // 1.2 / 7.0 ≈ 0.154.
                    lines[i].Length = span * shares[i] / shareSum;
                    position += lines[i].Length;
                }
                if (meanShare > 1.001f)
                {
                    Plugin.Log.LogInfo(string.Format("[Flow] larger Liminal Home / office sections: main path {0}-{1} rooms (base {2}-{3}), other sections unchanged.",
                        builtFlow.Length.Min, builtFlow.Length.Max, baseLength.Min, baseLength.Max));
                }
            }

            // The joins between sections.
            for (int t = 0; t < transitions.Count && t + 1 < lines.Count; t++)
            {
                // Join t sits in front of line t + 1, so its tiles follow the biome being entered.
                DungeonArchetype nextArchetype = lines[t + 1].DungeonArchetypes[0];
                bool toHome = archetypeBiomes[biomeArchetypes.IndexOf(nextArchetype)].Id == "HOME";
                // Cleared every round so sets from the previous round's biomes do not remain.
                transitions[t].TileSets.Clear();
                if (toHome)
                {
                    transitions[t].TileSets.Add(entranceSet);
                }
                // The pool entrance is only added when the Poolrooms come next and the set has
                // tiles.
                bool toPool = archetypeBiomes[biomeArchetypes.IndexOf(nextArchetype)].Id == "PR" && poolEntranceSet.TileWeights.Weights.Count > 0;
                if (toPool)
                {
                    transitions[t].TileSets.Add(poolEntranceSet);
                }
                // The next biome's main set is always added, so the join can still place a tile
                // when the entrance or ramp sets offer none.
                transitions[t].TileSets.Add(nextArchetype.TileSets[0]);

                string fromId = archetypeBiomes[biomeArchetypes.IndexOf(lines[t].DungeonArchetypes[0])].Id;
                string toId = archetypeBiomes[biomeArchetypes.IndexOf(nextArchetype)].Id;
                // Office ramps are offered only at a join into or out of the offices, and only
                // when no entrance set was added.
                if (!toHome && !toPool && officeRamps.Count > 0 && (fromId == "OFF" || toId == "OFF"))
                {
                    // Ramp sets are created up to index t, so each join has its own set and its
                    // own weights.
                    while (rampJoinSets.Count <= t)
                    {
                        TileSet rampSet = NewTileSet("BR_OfficeRampJoin" + rampJoinSets.Count);
                        foreach (GameObject ramp in officeRamps)
                        {
                            rampSet.AddTile(ramp, 1f, 1f);
                        }
                        rampJoinSets.Add(rampSet);
                    }
                    float mainTotal = 0f;
                    foreach (GameObjectChance chance in nextArchetype.TileSets[0].TileWeights.Weights)
                    {
                        mainTotal += chance.MainPathWeight;
                    }
                    // The ramps together get 0.3 / 0.7 of the main set's total main path weight.
                    // For example, a total of 70 with 2 ramps gives 70 × 0.3 / 0.7 / 2 = 15 each,
                    // so 30 out of a combined 100.
                    float rampWeight = mainTotal * RampJoinChance / 0.7f / officeRamps.Count;
                    foreach (GameObjectChance chance in rampJoinSets[t].TileWeights.Weights)
                    {
                        chance.MainPathWeight = rampWeight;
                        // Ramps at a join are offered only on the main path.
                        chance.BranchPathWeight = 0f;
                    }
                    transitions[t].TileSets.Add(rampJoinSets[t]);
                    Plugin.Log.LogInfo(string.Format("[Flow] join before section {0} ({1} -> {2}): an office ramp about {3:P0} of the time.", t + 2, fromId, toId, RampJoinChance));
                }
                if (toHome)
                {
                    Plugin.Log.LogInfo(string.Format("[HomeEntrance] the house room is tried first in front of Liminal Home (before section {0}).", t + 2));
                }
                if (toPool)
                {
                    Plugin.Log.LogInfo(string.Format("[PoolEntrance] the entrance box is tried first in front of the Poolrooms (before section {0}).", t + 2));
                }
            }

            // The speaker room: only in one section's biome (never the Poolrooms).
            if (speakerRooms.Count > 0 && lines.Count > 0)
            {
                // There is one entry per section, so a biome used in two sections is twice as
                // likely to be chosen; Poolrooms sections are left out.
                List<BiomeDef> candidates = lines
                    .Select(l => archetypeBiomes[biomeArchetypes.IndexOf(l.DungeonArchetypes[0])])
                    .Where(b => b.Id != "PR")
                    .ToList();
                // If every section is Poolrooms, chosen is null and every speaker room gets weight
                // 0.
                BiomeDef chosen = candidates.Count > 0 ? candidates[rng.Next(candidates.Count)] : null;
                foreach (var (biome, chance, mainWeight, branchWeight) in speakerRooms)
                {
                    // Restores the stored weights for the chosen biome and zeroes them elsewhere,
                    // so the room can appear only in that biome's sections.
                    chance.MainPathWeight = biome == chosen ? mainWeight : 0f;
                    chance.BranchPathWeight = biome == chosen ? branchWeight : 0f;
                }
            }

            // The Christmas room: only in one section's biome.
            if (christmasRooms.Count > 0 && lines.Count > 0)
            {
                List<BiomeDef> sectionBiomes = lines
                    .Select(l => archetypeBiomes[biomeArchetypes.IndexOf(l.DungeonArchetypes[0])])
                    .ToList();
                // Uses its own Random from the seed, so this choice does not depend on how many
                // draws the round's Random made before. Poolrooms sections are included here.
                BiomeDef chosen = sectionBiomes[new Random(seed ^ 1957).Next(sectionBiomes.Count)];
                foreach (var (biome, chance, mainWeight, branchWeight) in christmasRooms)
                {
                    chance.MainPathWeight = biome == chosen ? mainWeight : 0f;
                    chance.BranchPathWeight = biome == chosen ? branchWeight : 0f;
                }
            }

            if (homeChasmRule != null)
            {
                builtFlow.TileInjectionRules.Remove(homeChasmRule);
                for (int i = 0; i < lines.Count; i++)
                {
                    if (archetypeBiomes[biomeArchetypes.IndexOf(lines[i].DungeonArchetypes[0])].Id == "HOME")
                    {
                        float from = lines[i].Position;
                        float to = Mathf.Min(1f, lines[i].Position + lines[i].Length);
                        float margin = (to - from) * 0.25f;
                        homeChasmRule.NormalizedPathDepth = new FloatRange(from + margin, to - margin);
                        builtFlow.TileInjectionRules.Add(homeChasmRule);
                        Plugin.Log.LogWarning(string.Format("[HomeChasm] TEST: asked for at a branch end in Liminal Home's section (path depth {0:0.00}-{1:0.00}).",
                            homeChasmRule.NormalizedPathDepth.Min, homeChasmRule.NormalizedPathDepth.Max));
                        break;
                    }
                }
            }

            // The rule is removed before it is added again, so the list never holds it twice.
            if (chasmRule != null)
            {
                // Separate seeded Random; with ChasmRoundChance 0.4, about four rounds in ten ask
                // for the chasm.
                bool askChasm = new Random(seed ^ 50341).NextDouble() < ChasmRoundChance;
                builtFlow.TileInjectionRules.Remove(chasmRule);
                if (askChasm)
                {
                    builtFlow.TileInjectionRules.Add(chasmRule);
                }
                Plugin.Log.LogInfo(askChasm ? "[Chasm] asked for this round (at the end of a branch in Level 0, if it fits)." : "[Chasm] not asked for this round.");
            }

            if (outpostRule != null)
            {
                // The result also needs ApparatusRoomEnabled, which is false, so the rule is
                // removed each round and the message below is logged.
                bool enableOutpost = new Random(seed ^ 2714).NextDouble() < Mathf.Clamp01(Plugin.CfgApparatusChance.Value) && ApparatusRoomEnabled;
                builtFlow.TileInjectionRules.Remove(outpostRule);
                if (enableOutpost)
                {
                    builtFlow.TileInjectionRules.Add(outpostRule);
                }
                else
                {
                    Plugin.Log.LogInfo("[Outpost] the apparatus room is switched off (being redone).");
                }
            }

            // Only runs while the rule is on the flow.
            if (outpostRule != null && lines.Count > 0 && builtFlow.TileInjectionRules.Contains(outpostRule))
            {
                var eligible = new List<int>();
                for (int i = 0; i < lines.Count; i++)
                {
                    BiomeDef biome = archetypeBiomes[biomeArchetypes.IndexOf(lines[i].DungeonArchetypes[0])];
                    // A section is eligible if its biome has outpost tiles and it is not the
                    // Poolrooms.
                    if (outpostSets.ContainsKey(biome) && biome.Id != "PR")
                    {
                        eligible.Add(i);
                    }
                }
                if (eligible.Count > 0)
                {
                    // Picked with the round's Random, after every earlier draw in this method.
                    int section = eligible[rng.Next(eligible.Count)];
                    BiomeDef biome = archetypeBiomes[biomeArchetypes.IndexOf(lines[section].DungeonArchetypes[0])];
                    GraphLine line = lines[section];
                    outpostRule.TileSet = outpostSets[biome];
                    // The rule stays 0.04 inside the chosen line at both ends and no earlier than
                    // 0.08. For example, a line at 0.30 with length 0.20 gives 0.34-0.46.
                    outpostRule.NormalizedPathDepth = new FloatRange(Mathf.Max(0.08f, line.Position + 0.04f), line.Position + line.Length - 0.04f);
                    Plugin.Log.LogInfo(string.Format("[Outpost] apparatus room this round: section {0} ({1}), main path depth {2:0.00}-{3:0.00}",
                        section + 1, biome.Id, outpostRule.NormalizedPathDepth.Min, outpostRule.NormalizedPathDepth.Max));
                    // Returning here keeps the rule; the removal below runs only when no section
                    // is eligible.
                    return;
                }
                // With no eligible section the rule is taken off the flow for this round.
                builtFlow.TileInjectionRules.Remove(outpostRule);
                Plugin.Log.LogInfo("[Outpost] no section can hold the apparatus room this round (none of Level 0 / offices): none.");
            }
        }

        private static TileSet NewTileSet(string name)
        {
            // Every tile set in this class is made here and named for the logs.
            TileSet set = Plugin.Keep(ScriptableObject.CreateInstance<TileSet>());
            set.name = name;
            return set;
        }
    }

    /// <summary>
    /// Forces the dungeon to be this flow when all moons are forced.
    /// </summary>
    [HarmonyPatch(typeof(DungeonManager), "GetValidExtendedDungeonFlows")]
    internal static class ForceDungeonPatch
    {
        /// <summary>
        /// Runs after the game's method and may replace its result.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ref List<ExtendedDungeonFlowWithRarity> __result)
        {
            // The game's own result is kept unless all moons are forced and the extended flow
            // exists.
            if (!Plugin.ForceAllMoons || Plugin.ExtendedFlow == null) return;

            // The result becomes a single entry, so this flow is the only one that can be chosen.
            __result = new List<ExtendedDungeonFlowWithRarity>
            {
                new ExtendedDungeonFlowWithRarity(Plugin.ExtendedFlow, 9999)
            };
        }
    }
}
