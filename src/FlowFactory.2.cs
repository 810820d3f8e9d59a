using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Flow construction (early round) + per round biome assignment (late round).
/// </summary>
internal static class FlowFactory
{
    // The flow's base length is in sections. The minimum/maximum length also grows with the Level-0 sprawl factor, so
    // expanding Level 0 without changing `Sections` would mostly make each corridor longer. Increase `Sections` instead
    // when the whole main path should use more flow rooms.
    private const int BaseSections = 4;
    /// <summary>Set by <see cref="Build"/>; <see cref="AssignSectionBiomes"/> edits it per round.</summary>
    private static DungeonFlow builtFlow;

    /// <summary>"Apparatus Room" injection rule (chosen per round - see AssignSectionBiomes).</summary>
    private static TileInjectionRule outpostRule;

    /// <summary>"chasm" test injection rule, offered per round.</summary>
    private static TileInjectionRule chasmRule;

    /// <summary>Per-round chance for the Level-0 chasm test room.</summary>
    internal const double ChasmRoundChance = 0.4;

    /// <summary>Alternate entrance (hole/house) boxes: tile sets with the `homeentrance` / `poolentrance` tag - see
    /// <see cref="AssignSectionBiomes"/>.</summary>
    private static TileSet entranceSet;
    private static TileSet poolEntranceSet;
    /// <summary>High weight so the entrance box is tried first when its transition offers it.</summary>
    private const float EntranceWeight = 1000f;

    /// <summary>
    /// Chance of entering the Liminal Home right after the Start room. Checked here instead of in the flow asset:
    /// that way the flow does not need a dedicated first branch line with contradictory rules. If the chance fails, or
    /// the biome cannot actually appear as the first room, the round continues with the generated random selection.
    /// </summary>
    private const double HomeSecondChance = 0.75;

    /// <summary>Flow length factor for a considerably expanded Level 0. The value intentionally overshoots the area ratio a little.
    /// The minimum and maximum range values scale it separately.</summary>
    internal const float SprawlFactor = 1.05f;
    /// <summary>Pool sections are very long, in exchange for them there are fewer of them per round.</summary>
    private const float PoolroomsShare = 1.6f;

    /// <summary>Main road length range as built, before the per round biome shares.</summary>
    private static IntRange baseLength;

    /// <summary>Test flag for the Level-0 speaker room near the entrance.</summary>
    private const bool TestSpeakerRoomNearEntrance = false;
    private const bool TestChristmasRoom = false;

    private static readonly List<DungeonArchetype> biomeArchetypes = new();
    private static readonly List<BiomeDef> archetypeBiomes = new();
    private static readonly Dictionary<BiomeDef, TileSet> outpostSets = new();
    private static readonly List<GraphNode> transitions = new();
    private static readonly List<(float Position, float Length)> baseLines = new();
    private static readonly List<float> baseTransitions = new();
    /// <summary>The Office ramps used as a join between sections (placed in <see cref="AssignSectionBiomes"/>).</summary>
    private static readonly List<GameObject> officeRamps = new();
    private static readonly List<TileSet> rampJoinSets = new();
    /// <summary>Test flag for the Level-0 chasm room.</summary>
    internal const bool TestChasm = true;
    /// <summary>Chance of the join ramp before an Office section instead of a direct transition.</summary>
    private const float RampJoinChance = 0.3f;
    /// <summary>Per-biome christmas / speaker room entries with their base weights.</summary>
    private static readonly List<(BiomeDef Biome, GameObjectChance Entry, float BaseMain, float BaseBranch)> christmasRooms = new();
    private static readonly List<(BiomeDef Biome, GameObjectChance Entry, float BaseMain, float BaseBranch)> speakerRooms = new();
    private static readonly int Sections = 5;

    private static float Share(string biomeId) => biomeId switch
    {
        "HOME" => 1.7f,
        "OFF"  => 1.5f,
        "L0"   => 1f,
        "L0D" => 1.1f,
        "PR"   => PoolroomsShare,
        _      => 1.1f
    };

    /// <summary>
    /// Flow construction (early round).
    /// </summary>
    public static DungeonFlow Build()
    {
        TileFactory.BuildAll();

        // Tiles per biome.
        var byBiome = new Dictionary<BiomeDef, List<(GameObject Go, TileSpec Spec)>>();
        foreach (var go in TileFactory.TemplateSet)
        {
            var biome = TileFactory.TemplateBiome[go];
            if (!byBiome.TryGetValue(biome, out var list)) byBiome[biome] = list = new List<(GameObject, TileSpec)>();
            list.Add((go, TileFactory.TemplateSpec[go]));
        }

        var startSet = NewTileSet("BR_Start");
        var goalSet = NewTileSet("BR_Goal");

        outpostSets.Clear();
        speakerRooms.Clear();
        christmasRooms.Clear();
        officeRamps.Clear();
        rampJoinSets.Clear();
        biomeArchetypes.Clear();
        archetypeBiomes.Clear();
        // Test room sets.
        var christmasTestSet = NewTileSet("BR_ChristmasTest");
        // The chasm pieces from Level 0, used by the "chasm" injection rule.
        var chasmSets = NewTileSet("BR_ChasmTest");
        var speakerTestSet = NewTileSet("BR_SpeakerRoomTest");
        var crtTvSet = NewTileSet("BR_CrtTvTest");

        // Liminal Home entrance photo box (a tile set with the `homeentrance` tag), see AssignSectionBiomes.
        entranceSet = NewTileSet("BR_HomeEntrance");
        // Poolrooms entrance box, see AssignSectionBiomes.
        poolEntranceSet = NewTileSet("BR_PoolEntrance");

        var archetypes = new List<DungeonArchetype>();
        var interior = new List<DungeonArchetype>(); // archetypes for the flow lines, each listed by its biome weight.

        foreach (var biome in BiomeLibrary.All)
        {
            if (!byBiome.TryGetValue(biome, out var groups)) continue;

            var main = NewTileSet("BR_" + biome.Id + "_Main");
            var caps = NewTileSet("BR_" + biome.Id + "_Caps");
            foreach (var (go, spec) in groups.OrderBy(x => x.Go.name))
            {
                // Entrance tiles are taken out of the biome's own sets. They only appear when a
                // transition adds the entrance set.
                if (spec.Tags.Contains("homeentrance")) { entranceSet.AddTile(go, EntranceWeight, EntranceWeight); continue; }
                if (spec.Tags.Contains("poolentrance")) { poolEntranceSet.AddTile(go, EntranceWeight, EntranceWeight); continue; }
                if (spec.Tags.Contains("async"))  // the biome's room apparatus (rotating plastic labyrinth / glass enclosure): an apparatus room candidate
                {
                    if (!outpostSets.TryGetValue(biome, out var outpost)) outpostSets[biome] = outpost = NewTileSet("BR_Outpost_" + biome.Id);
                    outpost.AddTile(go);
                    continue;
                }

                // The Office ramps, gathered here and used as joins between sections.
                if (biome.Id == "OFF" && spec.Tags.Contains("angledramp")) officeRamps.Add(go);

                if ((spec.Role & TileRole.Start) != 0) startSet.AddTile(go);
                if ((spec.Role & TileRole.Main) != 0)
                {
                    main.AddTile(go, spec.MainWeight, spec.BranchWeight);
                    if (spec.Tags.Contains("christmas"))
                    {
                        // The base weight comes back in AssignSectionBiomes, the roll zeroes the other biomes' rooms.
                        christmasRooms.Add((biome, main.TileWeights.Weights[^1], spec.MainWeight, spec.BranchWeight));
                    }
                    if (spec.Tags.Contains("speakerroom"))
                    {
                        speakerRooms.Add((biome, main.TileWeights.Weights[^1], spec.MainWeight, spec.BranchWeight));
                    }
                }
                if ((spec.Role & TileRole.Cap) != 0) caps.AddTile(go, spec.MainWeight, spec.BranchWeight);

                // Only Level 0 tiles tagged "chasm" go into the chasm test set.
                if (biome.Id == "L0" && spec.Tags.Contains("chasm"))
                {
                    chasmSets.AddTile(go);
                }
                if ((spec.Role & TileRole.Goal) != 0) goalSet.AddTile(go);
            }

            // A biome without main tiles gets no archetype, so it can never be dealt to a line.
            if (main.TileWeights.Weights.Count == 0) { Plugin.Log.LogWarning($"Biome {biome.Id} has no Main tiles; skipped."); continue; }

            var arch = Plugin.Keep(ScriptableObject.CreateInstance<DungeonArchetype>());
            arch.name = "BR_" + biome.Id + "_Archetype";
            arch.TileSets.Add(main);
            if (caps.TileWeights.Weights.Count > 0) arch.BranchCapTileSets.Add(caps);
            arch.BranchCapType = BranchCapType.AsWellAs; // cap tiles are used as well as the regular ones

            // Gentler branching:
            arch.BranchingDepth = biome.Id == "HOME" ? new IntRange(3, 5) : new IntRange(2, 5);
            arch.BranchCount = biome.Id == "HOME" ? new IntRange(1, 3) : new IntRange(0, 2);

            // Low straighten chance.
            arch.StraighteningSettings.OverrideStraightenChance = true;
            arch.StraighteningSettings.StraightenChance = 0.15f;

            archetypes.Add(arch);
            biomeArchetypes.Add(arch);   // index in parallel with archetypeBiomes
            // biomeArchetypes and archetypeBiomes stay index-aligned. AssignSectionBiomes maps an
            // archetype back to its biome through IndexOf on this order.
            archetypeBiomes.Add(biome);  // in the same order
            {
                // The biome weight decides how often its archetype is listed.
                var weight = Mathf.Clamp(Mathf.RoundToInt(biome.Weight * 2f), 1, 10);
                for (var w = 0; w < weight; w++) interior.Add(arch);
            }
        }

        if (startSet.TileWeights.Weights.Count == 0)
            Plugin.Log.LogError("No Start tile found - the interior cannot generate!");

        if (goalSet.TileWeights.Weights.Count == 0)
        {
            // No Goal tile: fall back to every biome's main tiles.
            foreach (var arch in archetypes)
                goalSet.TileWeights.Weights.AddRange(arch.TileSets[0].TileWeights.Weights);
        }

        // === Flow ===
        var flow = Plugin.Keep(ScriptableObject.CreateInstance<DungeonFlow>());
        flow.name = "BackroomsLevel0Flow";
        // The configured length range scales with SprawlFactor and the section count.
        int minLength = Mathf.Max(3, Plugin.CfgLengthMin.Value);
        int maxLength = Mathf.Max(minLength, Plugin.CfgLengthMax.Value);
        var sectionRatio = Sections / (float)BaseSections; // add 1 to Sections above to get a longer map compared to other moons.
        flow.Length = new IntRange(
            Mathf.RoundToInt(minLength * SprawlFactor * sectionRatio),
            Mathf.RoundToInt(maxLength * SprawlFactor * sectionRatio));
        flow.BranchMode = BranchMode.Local;
        flow.BranchCount = new IntRange(1, 4);
        flow.DoorwayConnectionChance = Mathf.Clamp01(Plugin.CfgLoopChance.Value);
        flow.RestrictConnectionToSameSection = false;
        flow.KeyManager = null;

        flow.GlobalProps.Add(new DungeonFlow.GlobalPropSettings(1231, new IntRange(1, 1)));
        flow.GlobalProps.Add(new DungeonFlow.GlobalPropSettings(1640, new IntRange(1, 1)));

        // Apparatus Rooms: a single injection rule for all of the biomes; its tile set and depth are chosen per round.
        outpostRule = null;
        if (outpostSets.Count > 0)
        {
            outpostRule = new TileInjectionRule
            {
                TileSet = outpostSets.Values.First(),
                IsRequired = true,
                CanAppearOnMainPath = true,
                CanAppearOnBranchPath = false,
                NormalizedPathDepth = new FloatRange(0.1f, 0.9f) // reset per round in AssignSectionBiomes.
            };
            flow.TileInjectionRules.Add(outpostRule);
        }

        // Test chasm: only if the pieces have been built.
        if (chasmSets.TileWeights.Weights.Count > 0)
        {
            chasmRule = new TileInjectionRule
            {
                TileSet = chasmSets,
                IsRequired = false,
                CanAppearOnMainPath = false,
                CanAppearOnBranchPath = true,
                // Put the room at the far end of a branch (branch depth 1).
                NormalizedPathDepth = new FloatRange(0f, RampJoinChance),
                NormalizedBranchDepth = new FloatRange(1f, 1f)
            };
            flow.TileInjectionRules.Add(chasmRule);
        }

        var builder = new DungeonFlowBuilder(flow);
        builder.AddNode(startSet, "Start", false, false, null, null);

        // Start node, then Sections lines with a Transition node between them, then the Goal node.
        bool haveEntranceBoxes = entranceSet.TileWeights.Weights.Count > 0;
        for (var i = 0; i < Sections; i++)
        {
            // A Transition node between sections, only when entrance boxes exist.
            if (i > 0 & haveEntranceBoxes) builder.AddNode(entranceSet, "Transition");
            builder.AddLine(interior, 1f);
        }

        builder.AddNode(goalSet, "Goal");
        builder.Complete();

        Plugin.Log.LogInfo($"Flow: {archetypes.Count} biome archetypes, {Sections} sections, "
                          + $"{startSet.TileWeights.Weights.Count} start / {goalSet.TileWeights.Weights.Count} goal tiles.");

        builtFlow = flow;

        // Transition rooms: geometry + flow topology per round in AssignSectionBiomes.
        transitions.Clear();
        // The Transition nodes are ordered by position, so index t sits between line t and line
        // t+1.
        transitions.AddRange(flow.Nodes.Where(n => n.Label == "Transition").OrderBy(n => n.Position));
        baseLength = flow.Length;
        // Base snapshots that AssignSectionBiomes rescales from each round.
        baseLines.Clear(); foreach (var l in flow.Lines) baseLines.Add((l.Position, l.Length));
        baseTransitions.Clear(); foreach (var t in transitions) baseTransitions.Add(t.Position);
        Plugin.Log.LogInfo("[Flow] base layout: lines " + string.Join(", ", baseLines.Select(l => $"{l.Position:0.000}+{l.Length:0.000}"))
                  + "; nodes " + string.Join(", ", flow.Nodes.Select(n => $"{n.Label}@{n.Position:0.000}"))
                  + $"; length {baseLength.Min}-{baseLength.Max}");
        return flow;
    }

    /// <summary>
    /// Late round: choose one Level 0 biome for each generated section (the Lines accept several archetypes and
    /// pick one at random, so this is the only reliable place for the biome mix).
    /// </summary>
    public static void AssignSectionBiomes(int seed)
    {
        // The method returns early if Build has not run or produced no archetypes.
        if (builtFlow == null || biomeArchetypes.Count == 0) return;

        // Every per-round choice comes from the seed, so all players given the same seed get the
        // same layout. The separate XOR constants below keep the christmas, chasm and apparatus
        // rolls independent of how many draws the main rng made.
        var rng = new System.Random(seed ^ 24263);
        var lines = builtFlow.Lines;

        // Shuffled biome deck, dealt out in a cycle with no repeat across line boundaries.
        var deck = new List<int>();
        // The biome that holds the start room - calculated from tile role, not from the prefab name.
        int startIndex = archetypeBiomes.FindIndex(b => b.CanStart);
        var firstId = (string)null;
        // firstId is always null here, so firstIndex comes only from the HOME roll below.
        int firstIndex = string.IsNullOrEmpty(firstId) ? -1 : archetypeBiomes.FindIndex(b => b.Id.Equals(firstId, StringComparison.OrdinalIgnoreCase));
        // The HomeSecondChance roll uses the shared rng before any shuffle. Changing the order of
        // rng calls changes every later pick for the same seed.
        if (firstIndex < 0 && rng.NextDouble() < HomeSecondChance)
            firstIndex = archetypeBiomes.FindIndex(b => b.Id == "HOME");

        int prev = -1;
        bool fresh = true;
        for (int i = 0; i < lines.Count; i++)
        {
            int biome;
            if (i == 0 && startIndex >= 0)
            {
                // The first line takes the biome that holds the Start room.
                biome = startIndex;
            }
            else if (i == 1 && firstIndex >= 0 && firstIndex != prev)
            {
                biome = firstIndex;
                deck.Clear();
                // When line 1 is forced, the deck leaves out both the forced biome and the start
                // biome. That way neither repeats until the deck is dealt out.
                for (int b = 0; b < biomeArchetypes.Count; b++) if (b != biome && b != startIndex) deck.Add(b);
                fresh = false;
                for (int j = deck.Count - 1; j > 0; j--) { int k = rng.Next(j + 1); (deck[j], deck[k]) = (deck[k], deck[j]); }
            }
            else
            {
                if (deck.Count == 0)
                {
                    // The first deck leaves out the start biome, unless it is the only one.
                    for (int b = 0; b < biomeArchetypes.Count; b++)
                        if (!fresh || b != startIndex || biomeArchetypes.Count <= 1) deck.Add(b);
                    fresh = false;
                    for (int j = deck.Count - 1; j > 0; j--) { int k = rng.Next(j + 1); (deck[j], deck[k]) = (deck[k], deck[j]); }
                }
                // Takes the first card that differs from the previous line's biome, so two
                // neighbouring lines never share a biome when the deck allows it. If every card
                // left equals prev (e.g. only one biome), the first card is used anyway.
                var pickIndex = deck.FindIndex(b => b != prev);
                if (pickIndex < 0) pickIndex = 0;
                biome = deck[pickIndex];
                deck.RemoveAt(pickIndex);
            }
            lines[i].DungeonArchetypes.Clear();
            lines[i].DungeonArchetypes.Add(biomeArchetypes[biome]);
            prev = biome;
        }

        var sequence = new List<string>();
        // Every line holds exactly one archetype after the loop above, so [0] identifies its
        // biome. The same holds for the lookups below.
        foreach (var line in lines) sequence.Add(archetypeBiomes[biomeArchetypes.IndexOf(line.DungeonArchetypes[0])].Id);
        Plugin.Log.LogInfo("Biome sequence for this round: " + string.Join(" -> ", sequence));

        // Shares: each line's length follows its biome's share, and the flow length follows the average share.
        if (baseLines.Count == lines.Count && lines.Count > 0)
        {
            var shares = new float[lines.Count];
            float totalShare = 0f;
            for (int i = 0; i < lines.Count; i++)
            {
                shares[i] = Share(archetypeBiomes[biomeArchetypes.IndexOf(lines[i].DungeonArchetypes[0])].Id);
                totalShare += shares[i];
            }
            var average = totalShare / lines.Count;
            // The room count scales with the mean share. For example, base 20-30 with an average
            // of 1.38 becomes 28-41, so longer biomes add rooms instead of only stretching the
            // other sections.
            builtFlow.Length = new IntRange(Mathf.RoundToInt(baseLength.Min * average), Mathf.RoundToInt(baseLength.Max * average));

            float rangeStart = baseLines[0].Position;
            float lineEnd = baseLines[^1].Position + baseLines[^1].Length;
            float remainingGapTotal = 0f;
            // Sums the space between consecutive base lines, e.g. lines at 0.1+0.2 and 0.35+0.3
            // leave a gap of 0.05. Those gaps are kept as they were, and only the rest of the
            // range is shared out.
            for (int i = 1; i < lines.Count; i++) remainingGapTotal += baseLines[i].Position - (baseLines[i - 1].Position + baseLines[i - 1].Length);
            // This is the span the lines may take in total. It is split in proportion to each
            // line's share, so the last line still ends where the base layout's last line ended.
            float newTotal = lineEnd - rangeStart - remainingGapTotal;

            float p = rangeStart;
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0)
                {
                    float gap = baseLines[i - 1].Position + baseLines[i - 1].Length;   // the old gap before this line (and the old transition position).
                    float gapLength = baseLines[i].Position - gap;
                    if (i - 1 < transitions.Count && i - 1 < baseTransitions.Count)
                        transitions[i - 1].Position = p + (baseTransitions[i - 1] - gap);  // every transition keeps its relative position.
                    p += gapLength;
                }

                lines[i].Position = p;
                // For example, newTotal 0.8 and shares 1.7, 1, 1.1, 1.5, 1.6 (total 6.9) give the
                // HOME line 0.8 * 1.7 / 6.9 ≈ 0.197.
                lines[i].Length = newTotal * shares[i] / totalShare;
                p += lines[i].Length;
            }

            if (average > 1.001f)
                Plugin.Log.LogInfo($"[Flow] larger Liminal Home / office sections: main path {builtFlow.Length.Min}-{builtFlow.Length.Max} rooms (base {baseLength.Min}-{baseLength.Max}), other sections unchanged.");
        }

        // Transition rooms: the entrance box of the incoming biome (if any) is tried first, then the incoming biome's own tiles.
        for (int t = 0; t < transitions.Count && t + 1 < lines.Count; t++)
        {
            var incoming = lines[t + 1].DungeonArchetypes[0];
            bool forHome = archetypeBiomes[biomeArchetypes.IndexOf(incoming)].Id == "HOME";
            transitions[t].TileSets.Clear();
            if (forHome) transitions[t].TileSets.Add(entranceSet);
            // The Poolrooms entrance box, when the next section is the Poolrooms.
            bool forPool = archetypeBiomes[biomeArchetypes.IndexOf(incoming)].Id == "PR" && poolEntranceSet.TileWeights.Weights.Count > 0;
            if (forPool) transitions[t].TileSets.Add(poolEntranceSet);
            // The incoming biome's own main tiles are always added as the fallback, in case the
            // entrance box does not fit.
            transitions[t].TileSets.Add(incoming.TileSets[0]);

            string _outOffice = archetypeBiomes[biomeArchetypes.IndexOf(lines[t].DungeonArchetypes[0])].Id;
            string _inOffice = archetypeBiomes[biomeArchetypes.IndexOf(incoming)].Id;
            // The Office ramp as a join, only where the Office is on either side of the transition.
            if (!forHome && !forPool && officeRamps.Count > 0 && (_outOffice == "OFF" || _inOffice == "OFF"))
            {
                // Grows the per-transition join sets lazily, one per transition index, and reuses
                // them in later rounds. Only their weights are rewritten each round.
                while (rampJoinSets.Count <= t)
                {
                    var joinSet = NewTileSet("BR_OfficeRampJoin" + rampJoinSets.Count);
                    foreach (var r in officeRamps) joinSet.AddTile(r);
                    rampJoinSets.Add(joinSet);
                }
                // The ramps together get RampJoinChance of the combined weight next to the incoming tiles.
                float incomingWeight = 0f;
                foreach (var chance in incoming.TileSets[0].TileWeights.Weights) incomingWeight += chance.MainPathWeight;
                // Dividing by 0.7 makes the ramps about 30% of the combined weight. For example,
                // incoming weight 7 with RampJoinChance 0.3 gives 3 in total against 7, which is
                // 30%. That 3 is split evenly across the ramps.
                float rampWeight = incomingWeight * RampJoinChance / 0.7f / officeRamps.Count;
                foreach (var chance in rampJoinSets[t].TileWeights.Weights)
                {
                    chance.MainPathWeight = rampWeight;
                    // A ramp join is only wanted on the main path, so its branch weight stays
                    // zero.
                    chance.BranchPathWeight = 0f;
                }
                transitions[t].TileSets.Add(rampJoinSets[t]);
                Plugin.Log.LogInfo($"[Flow] join before section {t + 2} ({_outOffice} -> {_inOffice}): " +
                    $"an office ramp about {RampJoinChance:P0} of the time.");
            }

            if (forHome) Plugin.Log.LogInfo($"[HomeEntrance] the house room is tried first in front of Liminal Home (before section {t + 2}).");
            if (forPool) Plugin.Log.LogInfo($"[PoolEntrance] the entrance box is tried first in front of the Poolrooms (before section {t + 2}).");
        }

        // Speaker room: one biome of this round's mix (not the Poolrooms) keeps its speaker room weight, the others are zeroed.
        if (speakerRooms.Count > 0 && lines.Count > 0)
        {
            // The Poolrooms are left out of the speaker pick. If only Poolrooms appear, bbPick is
            // null and every speaker room is zeroed.
            var bbBiomes = lines.Select(l => archetypeBiomes[biomeArchetypes.IndexOf(l.DungeonArchetypes[0])]).Where(b => b.Id != "PR").ToList(); // Poolrooms skip: the tile does not exist there

            BiomeDef bbPick = bbBiomes.Count > 0 ? bbBiomes[rng.Next(bbBiomes.Count)] : null;

            // Only the picked biome's room keeps its weight.
            foreach (var (biome, entry, baseMain, baseBranch) in speakerRooms)
            {
                entry.MainPathWeight = ReferenceEquals(biome, bbPick) ? baseMain : 0f;
                entry.BranchPathWeight = ReferenceEquals(biome, bbPick) ? baseBranch : 0f;
            }
        }

        if (christmasRooms.Count > 0 && lines.Count > 0)
        {
            var lists = lines.Select(l => archetypeBiomes[biomeArchetypes.IndexOf(l.DungeonArchetypes[0])]).ToList(); // only the biomes in this round's mix.
            // The pick is weighted by line count, so a biome that fills two sections is twice as
            // likely to get the christmas room.
            var bbPick = lists[new System.Random(seed ^ 1957).Next(lists.Count)];  // a separate roll from the round seed.
            foreach (var (biome, entry, baseMain, baseBranch) in christmasRooms)
            {
                entry.MainPathWeight = ReferenceEquals(biome, bbPick) ? baseMain : 0f;
                entry.BranchPathWeight = ReferenceEquals(biome, bbPick) ? baseBranch : 0f;
            }
        }

        // Chasm: offered in about ChasmRoundChance of the rounds.
        if (chasmRule != null)
        {
            bool offer = new System.Random(seed ^ 50341).NextDouble() < ChasmRoundChance;
            // The rule is removed first so it is never listed twice across rounds. It is then
            // re-added only when offered.
            builtFlow.TileInjectionRules.Remove(chasmRule);
            if (offer) builtFlow.TileInjectionRules.Add(chasmRule);
            Plugin.Log.LogInfo(offer
                ? "[Chasm] asked for this round (at the end of a branch in Level 0, if it fits)."
                : "[Chasm] not asked for this round.");
        }

        // Apparatus Room: offered per round with the configured chance.
        if (outpostRule != null)
        {
            bool offer = new System.Random(seed ^ 2714).NextDouble() < Mathf.Clamp01(Plugin.CfgApparatusChance.Value);
            builtFlow.TileInjectionRules.Remove(outpostRule);
            if (offer) builtFlow.TileInjectionRules.Add(outpostRule);
            else Plugin.Log.LogInfo($"[Outpost] no apparatus room this round (chance {Plugin.CfgApparatusChance.Value:0.##}).");
        }

        // The rule is still listed only if this round's roll offered it.
        if (outpostRule != null && lines.Count > 0 && builtFlow.TileInjectionRules.Contains(outpostRule))
        {
            // Pick one section whose biome has an apparatus room (not the Poolrooms) and place the room within that section's depth.
            var mixes = new List<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                var biome = archetypeBiomes[biomeArchetypes.IndexOf(lines[i].DungeonArchetypes[0])];
                if (outpostSets.ContainsKey(biome) && biome.Id != "PR") mixes.Add(i);
            }
            if (mixes.Count > 0)
            {
                int pick = mixes[rng.Next(mixes.Count)];
                var biome = archetypeBiomes[biomeArchetypes.IndexOf(lines[pick].DungeonArchetypes[0])];
                var line = lines[pick];
                outpostRule.TileSet = outpostSets[biome];
                // Keep the room away from the start doorway and the section's ends.
                outpostRule.NormalizedPathDepth = new FloatRange(Mathf.Max(0.08f, line.Position + 0.04f), line.Position + line.Length - 0.04f);
                Plugin.Log.LogInfo($"[Outpost] apparatus room this round: section {pick + 1} ({biome.Id}), " +
                    $"main path depth {outpostRule.NormalizedPathDepth.Min:0.00}-{outpostRule.NormalizedPathDepth.Max:0.00}");
            }
        }
    }

    private static TileSet NewTileSet(string name)
    {
        var set = Plugin.Keep(ScriptableObject.CreateInstance<TileSet>());
        set.name = name;
        return set;
    }
}

/// <summary>
/// Early round: LethalLevelLoader.DungeonManager picks the valid dungeon list via
/// GetValidExtendedDungeonFlows - if "Pick only my flow" is on, set that to only ours.
/// </summary>
[HarmonyPatch(typeof(DungeonManager), nameof(DungeonManager.GetValidExtendedDungeonFlows))]
internal static class ForceDungeonPatch
{
    [HarmonyPostfix]
    private static void Postfix(ref List<ExtendedDungeonFlowWithRarity> __result)
    {
        if (!Plugin.ForceAllMoons || Plugin.ExtendedFlow == null) return;
        // Replaces the valid flow list with only this flow whenever ForceAllMoons is on. The
        // rarity value only matters as the sole entry's weight.
        __result = new List<ExtendedDungeonFlowWithRarity>
            { new(Plugin.ExtendedFlow, 9999) };
    }
}
