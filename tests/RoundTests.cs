// The round's set-up, the passes before and after the nav mesh bake, and the round's rules,
// looked at in the live round (the ship not yet gone).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BackroomsLevel0.Bacteria;
using DunGen;
using Example;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace BackroomsLevel0.Tests
{
    /// <summary>
    /// The "Round" collection shares one fixture: the plug-in is loaded and one round is played
    /// before any fact here runs. Facts that move the player, change the map seed or alter the
    /// level put them back in finally blocks, so later facts see the same round.
    /// </summary>
    [Collection("Round")]
    public class RoundTests
    {
        // Vanilla pieces borrowed into the templates
        [Fact]
        public void TemplatesArePatchedWithVanillaPieces()
        {
            // Single requires the patch message exactly once in the whole round's log, so a pass
            // that ran twice would fail here as surely as one that never ran.
            Assert.Single(Round.Log("The Complex templates patched with vanilla pieces."));
            // Every generated tile must have a direct child named "RadarMap".
            Assert.All(Round.Tiles, t => Assert.NotNull(t.transform.Find("RadarMap")));
            var anchors = Round.Named("LightAnchor_").ToList();
            // Anchors are searched with inactive children included, and more than half must hold a
            // Light: with 5 anchors, 5 / 2 is 2 in integer division, so at least 3 need one. With
            // no anchors, 0 > 0 fails.
            Assert.True(anchors.Count(a => a.GetComponentInChildren<Light>(true) != null) > anchors.Count / 2);
            // A copy of the game's own lit material keeps its normal and mask maps' keywords; the plug-in's plain HDRP/Lit fallback has neither.
            var wallpaper = MaterialLibrary.Get("l0_wallpaper");
            Assert.True(wallpaper.IsKeywordEnabled("_NORMALMAP") && wallpaper.IsKeywordEnabled("_MASKMAP"));
        }

        // Per-round biome sequence
        [Fact]
        public void SectionsTakeTheirBiomesFromTheMapSeed()
        {
            // The local function walks the flow's lines in order and keeps the text between the
            // first and second underscore of each line's first archetype name, so "A_B_C" gives
            // "B". The names are joined with " -> " to match the logged format.
            string Sequence() => string.Join(" -> ", Plugin.ExtendedFlow.DungeonFlow.Lines.Select(l => l.DungeonArchetypes[0].name.Split('_')[1]));
            // The log must hold exactly one sequence line, and the regex captures everything after
            // "round: " to the end of that line.
            string logged = Regex.Match(Round.Log("Biome sequence for this round: ").Single(), "round: (.*)$").Groups[1].Value;
            Assert.Equal(logged, Sequence());
            // Exactly five different biome names must appear in the sequence; a name may repeat as
            // long as there are five distinct ones.
            Assert.Equal(5, logged.Split(" -> ").Distinct().Count());
            // Each logged biome must have at least one tile whose name begins with that biome and
            // an underscore.
            Assert.All(logged.Split(" -> "), b => Assert.Contains(Round.Tiles, t => t.name.StartsWith(b + "_")));
            // Running the assignment again with the round's own seed must leave the flow's
            // sequence as logged, so the result depends on the seed alone and not on how often it
            // is called.
            FlowFactory.AssignSectionBiomes(Host.StartOfRound.randomMapSeed);
            Assert.Equal(logged, Sequence());
        }

        // DunGen proxies of inactive templates
        [Fact]
        public void TileProxyOfAnInactiveTemplateHasItsDoorways()
        {
            GameObject template = TileFactory.Templates["L0_Corner"];
            // The predicate gets each doorway and its index and disables only index 0, so the
            // first proxy doorway must be disabled and the second enabled.
            var proxy = new TileProxy(template, (d, i) => i != 0);
            // Doorways are counted with inactive children included, so the proxy must list every
            // doorway even though the template itself is inactive.
            Assert.Equal(template.GetComponentsInChildren<Doorway>(true).Length, proxy.Doorways.Count);
            Assert.True(proxy.Doorways[0].IsDisabled);
            Assert.False(proxy.Doorways[1].IsDisabled);
        }

        // Half-wall partitions
        [Fact]
        public void PartitionsAreSwitchedOnFromTheSeed()
        {
            // Number parses the integer after "[Partitions]" on the one log line that also holds
            // "half wall(s) switched on". It throws if no line, or more than one line, matches.
            int on = Round.Number("[Partitions]", "half wall(s) switched on");
            Assert.True(on > 0);
            // activeSelf checks each spot's own flag, not its parents', and the count must equal
            // the logged number exactly.
            Assert.Equal(on, Round.Named("PartitionSpot").Count(t => t.gameObject.activeSelf));
        }

        // Sub-biome repaints and trims
        [Fact]
        public void FloralRoomsArePaperedAndTrimmed()
        {
            // The capture is the comma-separated room list after "): " on the single "[Floral]"
            // line.
            string rooms = Regex.Match(Round.Log("[Floral]").Single(), @"\): (.*)$").Groups[1].Value;
            foreach (string room in rooms.Split(", "))
            {
                // The room name must be followed directly by "(", so "Room" does not match a tile
                // named "Room2(Clone)".
                Tile tile = Round.Tiles.First(t => t.name.StartsWith(room + "("));
                // Only active renderers are searched, and at least one of them must use a material
                // whose name contains "floral".
                Assert.Contains(tile.GetComponentsInChildren<MeshRenderer>(), r => r.sharedMaterial != null && r.sharedMaterial.name.Contains("floral"));
            }
            Assert.NotEmpty(Round.Named("BR_FloralBaseboard"));
        }

        // Elevation patches
        [Fact]
        public void RaisedAndLoweredRoomsGetStepLinks()
        {
            Assert.True(Round.Number("[Elevation]", "room(s) moved") > 0);
            // Only objects with the "BR_ElevLink_" prefix that carry a NavMeshLink count.
            Assert.NotEmpty(Round.Named("BR_ElevLink_").Where(t => t.GetComponent<NavMeshLink>() != null));
            Assert.True(Round.Number("[StepLinks]", "step link(s) re-registered") > 0);
        }

        // Doorway and opening rework
        [Fact]
        public void DoorwaysAreResizedDooredAndLinked()
        {
            Assert.NotEmpty(Round.Named("BR_DoorwaySize"));
            Assert.NotEmpty(Round.Named("BR_").Where(t => t.name.EndsWith("Door(Clone)")));
            Assert.True(Round.Number("[OfficeDoorLinks]", "office door(s) linked") > 0);
            // The text before the number is "[Doorways] removed", so the line reads like
            // "[Doorways] removed 4 blockers of connected doorways".
            Assert.True(Round.Number("[Doorways] removed", "blockers of connected doorways") > 0);
        }

        // Bridge corridors
        [Fact]
        public void BridgeCorridorsJoinSpareDoorways()
        {
            // The "(" belongs to the log text after "corridor(s) "; the count is the number
            // following "[Bridges]".
            int corridors = Round.Number("[Bridges]", "corridor(s) (");
            Assert.True(corridors > 0);
            var bridges = Round.Named("Bridge_").ToList();
            // Each logged corridor must match exactly one object named with "Bridge_", so any
            // other object with that prefix breaks the equality.
            Assert.Equal(corridors, bridges.Count);
            Assert.All(bridges, b => Assert.NotEmpty(b.GetComponentsInChildren<MeshFilter>()));
            // Both numbers come from BridgeCorridors.Built, so the line must say that every built
            // corridor is walkable, for example "3 of 3".
            Assert.Single(Round.Log($"[Bridges] navmesh: {BridgeCorridors.Built.Count} of {BridgeCorridors.Built.Count} corridor(s) walkable"));
        }

        // Culling through bridges and openings
        [Fact]
        public void CullingKeepsBothEndsOfABridgeVisible()
        {
            // Each span is a path with its two end tiles. The first span with both ends set is
            // used, and First throws if there is none.
            var (path, a, b) = BridgeCorridors.Spans.First(s => s.Item2 != null && s.Item3 != null);
            var eye = new GameObject("CullingEye").AddComponent<AdjacentRoomCullingModified>();
            eye.transform.position = path[0];
            try
            {
                // A new culling component placed at the start of the bridge path acts as the
                // viewer for this one frame.
                Engine.RunFrames(1);
                foreach (Tile end in new[] { a, b })
                    Assert.All(end.GetComponentsInChildren<MeshRenderer>(), r => Assert.True(r.enabled));
                // At least one tile somewhere must have a disabled renderer, which shows that
                // culling really ran rather than leaving everything on.
                Assert.Contains(Round.Tiles, t => t.GetComponentsInChildren<MeshRenderer>().Any(r => !r.enabled));
            }
            finally
            {
                // Destroy takes effect at the end of the frame, so a frame runs before every
                // dungeon renderer, inactive ones included, is switched back on for later facts.
                Object.Destroy(eye.gameObject);
                Engine.RunFrames(1);
                foreach (var r in Host.Dungeon.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = true;
            }
        }

        // Ceiling raise and stacked-room seal
        [Fact]
        public void CeilingsAreRaisedAndStackedRoomsSealed()
        {
            Assert.True(Round.Number("[CeilingRaise]", "given a taller ceiling") > 0);
            Assert.Single(Round.Log("[StackSeal]"));
        }

        // Seeded prop and variant switches
        [Fact]
        public void SeededSwitchesDistortAndShowProps()
        {
            // The text before the number includes "this map:", so the line reads like "[Distort]
            // this map: 7 furniture pieces distorted".
            int distorted = Round.Number("[Distort] this map:", "furniture pieces distorted");
            Assert.True(distorted > 0);
            Assert.NotEmpty(Round.Named("DistortOdd"));
            Assert.Single(Round.Log("[WetFloor]"));
        }

        // Post-generation dispatcher
        [Fact]
        public void PostGenerationPassesRunUnderTheGuard()
        {
            Assert.NotNull(Host.Dungeon.GetComponent<DungeonGuard>());
            Assert.Single(Round.Log("[Timing] post-generation passes took"));
            // No line containing "[Diagnostics] post-generation pass" may appear anywhere in the
            // round's log.
            Assert.Empty(Round.Log("[Diagnostics] post-generation pass"));
        }

        // Lighting moods and the ambient light floor
        [Fact]
        public void AmbientLightFloorStandsInEveryRoom()
        {
            int rooms = Round.Number("[Ambient] Level 0 light floor in", "room(s), strength");
            // The logged room count must equal the number of generated tiles.
            Assert.Equal(Round.Tiles.Count(), rooms);
            // The same number of "BR_AmbientFloor" objects must each hold a Volume on themselves
            // or a child.
            Assert.Equal(rooms, Round.Named("BR_AmbientFloor").Count(t => t.GetComponentInChildren<Volume>() != null));
        }

        // Wall speakers
        [Fact]
        public void WallSpeakersAreSwitchedOn()
        {
            int on = Round.Number("[Speakers]", "speaker(s) switched on");
            Assert.True(on > 0);
            // At least as many active speakers as were switched on must exist; more are allowed.
            Assert.True(Host.Dungeon.GetComponentsInChildren<MusicSpeaker>().Length >= on);
        }

        // Rare wall features
        [Fact]
        public void RareWallFeaturesAreApplied()
        {
            Assert.True(Round.Number("[RareWalls]", "with a rare wall feature") > 0);
            Assert.NotEmpty(Round.Named("BR_RareWall"));
        }

        // Null zones
        [Fact]
        public void NullZonesAreTapedOnWalls()
        {
            var zones = Host.Dungeon.GetComponentsInChildren<NullZone>();
            // InRange is inclusive at both ends, so a zone count equal to the configured minimum
            // or maximum passes.
            Assert.InRange(zones.Length, Plugin.CfgNullZonesMin.Value, Plugin.CfgNullZonesMax.Value);
            InteractTrigger trigger = zones[0].GetComponentInChildren<InteractTrigger>();
            // Only the first zone's trigger is checked for a hold interaction and its tip.
            Assert.True(trigger.holdInteraction);
            Assert.Equal("Step through : [E]", trigger.hoverTip);
        }

        [Fact]
        public void SteppingThroughANullZoneLeadsToASafeOutdoorSpot()
        {
            try
            {
                // Invoking the trigger's onInteract with the local player stands for stepping
                // through. Afterwards the player must be outside, within 0.1 m of one of the
                // round's outside AI nodes.
                Host.Dungeon.GetComponentInChildren<NullZone>().GetComponentInChildren<InteractTrigger>().onInteract.Invoke(Round.Player);
                Assert.False(Round.Player.isInsideFactory);
                Assert.Contains(Host.RoundManager.outsideAINodes, n => Vector3.Distance(n.transform.position, Round.Player.transform.position) < 0.1f);
                Assert.Single(Round.Log("[NullZone] stepped through to"));
            }
            finally { Round.PlayerInside(); }
        }

        // Fall rescue
        [Fact]
        public void FallBelowTheInteriorIsRescuedToTheEntrance()
        {
            // The player is put 40 m below the lowest tile origin, at x = z = 0, and marked as
            // inside.
            Round.PlayerInside(new Vector3(0f, Round.Tiles.Min(t => t.transform.position.y) - 40f, 0f));
            try
            {
                Engine.RunFrames(2);
                // If the lowest tile sits at y = -20, the player starts at -60 and must be above
                // -25 after the two frames.
                Assert.True(Round.Player.transform.position.y > Round.Tiles.Min(t => t.transform.position.y) - 5f);
                Assert.NotEmpty(Round.Log("DungeonGuard: player 0 fell to y="));
            }
            finally { Round.PlayerInside(); }
        }

        // Monitors on the guard
        [Fact]
        public void MonitorsReportPerformanceAndShadows()
        {
            // Prepare deletes this CSV before the round, so every line in it comes from this run.
            string[] csv = System.IO.File.ReadAllLines(System.IO.Path.Combine(Round.Game, "BepInEx", "TheComplex_perf.csv"));
            Assert.True(csv.Length > 1);
            // Every data row must have as many comma-separated fields as the header, so a field
            // that contained a comma would fail.
            Assert.All(csv.Skip(1), r => Assert.Equal(csv[0].Split(',').Length, r.Split(',').Length));
            Assert.NotEmpty(Round.Log("[Shadows]"));
        }

        // Sealed nav mesh islands
        [Fact]
        public void RandomPositionOnASealedIslandCountsAsAMiss()
        {
            var mesh = NavMesh.CalculateTriangulation();
            // Each triangle's centre is the mean of its three vertices, and there are
            // indices.Length / 3 triangles.
            var centres = Enumerable.Range(0, mesh.indices.Length / 3)
                .Select(t => (mesh.vertices[mesh.indices[3 * t]] + mesh.vertices[mesh.indices[3 * t + 1]] + mesh.vertices[mesh.indices[3 * t + 2]]) / 3f).ToList();
            // First throws unless the mesh has at least one centre on a sealed island and one
            // elsewhere.
            Vector3 sealedOff = centres.First(NavIslands.IsSealed), open = centres.First(c => !NavIslands.IsSealed(c));
            var rm = Host.RoundManager;
            // With a 0.01 radius and the same seeded Random, a sealed-island point comes back
            // unchanged with the result flag false, while the open point sets the flag true.
            Assert.Equal(sealedOff, rm.GetRandomNavMeshPositionInBoxPredictable(sealedOff, 0.01f, default, new System.Random(1)));
            Assert.False(rm.GotNavMeshPositionResult);
            rm.GetRandomNavMeshPositionInBoxPredictable(open, 0.01f, default, new System.Random(1));
            Assert.True(rm.GotNavMeshPositionResult);
        }

        // Bracken line of sight
        [Fact]
        public void BrackenWhoseBodyIsHiddenIsSeenFromItsEye()
        {
            Round.PlayerInside();
            var type = Host.RoundManager.currentLevel.Enemies.Select(e => e.enemyType).First(t => t.enemyName == "Flowerman");
            // The bracken is spawned 6 m ahead of the player and taken as the last entry in the
            // spawned list.
            Host.RoundManager.SpawnEnemyGameObject(Round.Player.transform.position + Round.Player.transform.forward * 6f, 0f, -1, type);
            var bracken = (FlowermanAI)Host.RoundManager.SpawnedEnemies.Last();
            // A 1.3 m crate just before it hides the body (1 m up) from the player's eyes, not its eye (1.8 m up).
            var crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            crate.transform.localScale = Vector3.one * 1.3f;
            // The crate sits 5/6 of the way along, 5 m from the player and 1 m short of the
            // bracken. Raising it 0.65 m makes the 1.3 m cube span 0 to 1.3 m.
            crate.transform.position = Vector3.Lerp(Round.Player.transform.position, bracken.transform.position, 5f / 6f) + Vector3.up * 0.65f;
            try
            {
                Assert.False(Round.Player.HasLineOfSightToPosition(bracken.transform.position + Vector3.up, 30f));
                bracken.Update();
                // After one Update with its body hidden, the bracken's behaviour state index must
                // be 1.
                Assert.Equal(1, bracken.currentBehaviourStateIndex);
            }
            finally { Object.Destroy(crate); Object.Destroy(bracken.gameObject); }
        }

        // Scrap x2
        [Fact]
        public void ScrapIsDoubledHereAndTheMultiplierRestored()
        {
            Assert.Single(Round.Log("[Scrap] this interior: scrap amount x2 (game multiplier 1 -> 2)"));
            // The log shows the multiplier raised to 2 for this interior, while the value read now
            // is back to 1.
            Assert.Equal(1f, Host.RoundManager.scrapAmountMultiplier);
        }

        // Captain Clark x3 for the vent roll
        [Fact]
        public void ClarksVentWeightIsTripledForTheRollOnly()
        {
            var level = Host.RoundManager.currentLevel;
            var enemies = level.Enemies;
            var clark = ScriptableObject.CreateInstance<EnemyType>();
            clark.enemyName = "Captain Clark";
            clark.MaxCount = 5;
            var entry = new SpawnableEnemyWithRarity(clark, 10);
            // The level's list is replaced by a single made-up Captain Clark entry with rarity 10,
            // and the real list is put back in finally.
            level.Enemies = new System.Collections.Generic.List<SpawnableEnemyWithRarity> { entry };
            try
            {
                Assert.True(Host.RoundManager.AssignRandomEnemyToVent(new GameObject("Vent").AddComponent<EnemyVent>(), 1f));
                // The entry's rarity is still 10 after the roll, while the log shows 10 -> 30, so
                // the tripling is applied only inside the roll.
                Assert.Equal(10, entry.rarity);
                Assert.Single(Round.Log("weight x3 in this interior (10 -> 30"));
            }
            finally { level.Enemies = enemies; }
        }

        // Entrance stinger
        [Fact]
        public void EnteringPlaysAStingerOnceASeedAboutAThirdOfTheTime()
        {
            // "before" counts stinger lines written earlier in the round, so only lines from this
            // loop are judged afterwards.
            int seed = Host.StartOfRound.randomMapSeed, before = Round.Log("[Stinger]").Count;
            try
            {
                for (int s = 1; s <= 60; s++)
                {
                    // The seed's one roll is on its first entry; entering again with the same seed plays nothing.
                    Host.StartOfRound.randomMapSeed = s;
                    Host.MainEntrance.TeleportPlayer();
                    int played = Round.Log("[Stinger]").Count;
                    Host.MainEntrance.TeleportPlayer();
                    // A second entry with the same seed must add no stinger line.
                    Assert.Equal(played, Round.Log("[Stinger]").Count);
                }
            }
            finally { Host.StartOfRound.randomMapSeed = seed; Round.PlayerInside(); }
            var stingers = Round.Log("[Stinger]").Skip(before).ToList();
            Assert.All(stingers, l => Assert.Contains("on entering", l));
            // Out of 60 seeds, between 8 and 36 stingers is a wide band around one third, which is
            // 20.
            Assert.InRange(stingers.Count, 8, 36);
        }

        // Distant groans
        [Fact]
        public void GroansPlayAtTheSeededTimeNearThePlayer()
        {
            // The first groan's time is taken as whole seconds from the one "[Groans]" line that
            // mentions "this round".
            float first = float.Parse(Regex.Match(Round.Log("[Groans]").Single(l => l.Contains("this round")), @"at (\d+) s").Groups[1].Value);
            Round.PlayerInside();
            GameObject groan = null;
            // Frames are run one call at a time, at most 200 calls, until an object named
            // "BR_Groan" appears; NotNull fails if none ever does.
            for (int i = 0; i < 200 && groan == null; i++)
            {
                Engine.RunFrames(1, 5f);
                groan = GameObject.Find("BR_Groan");
            }
            Assert.NotNull(groan);
            Assert.EndsWith("complex_groan1", groan.GetComponent<AudioSource>().clip.name);
            // The groan must lie 8.9 to 18.1 m from a point 1.2 m above the player's feet.
            Assert.InRange(Vector3.Distance(groan.transform.position, Round.Player.transform.position + Vector3.up * 1.2f), 8.9f, 18.1f);
            Assert.True(Time.time > first);
        }
    }
}
