// What Plugin.Awake and the game's start-up leave behind, and the rules they rest on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DunGen;
using Example;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace BackroomsLevel0.Tests
{
    /// <summary>
    /// The xUnit "Round" collection keeps these tests from running in parallel with other classes
    /// in that collection. They read state held by Round and Host, and some of them change config
    /// values that other tests read.
    /// </summary>
    [Collection("Round")]
    public class StartupTests
    {
        /// <summary>
        /// File.ReadAllText throws when the file is missing, so a test that asks for an absent
        /// config fails instead of searching empty text.
        /// </summary>
        static string ConfigText(string guid) => File.ReadAllText(Path.Combine(Round.Config, guid + ".cfg"));

        // Plug-in bootstrap
        [Fact]
        public void AwakeWritesTheConfigLogsToItsFileAndPatchesTheGame()
        {
            string cfg = ConfigText(Plugin.Guid);
            // Only the opening bracket and the section name are matched, so any header that begins
            // with one of these names passes.
            foreach (var section in new[] { "Spawning", "Generation", "Atmosphere", "Shadows", "Diagnostics", "Textures", "Music", "TV", "Still Life", "Bacteria" })
                Assert.Contains("[" + section, cfg);
            // NotEmpty allows the registration line to repeat. Where exactly one line is expected,
            // the tests below use Single.
            Assert.NotEmpty(Round.Log("The Complex 3.0.0 registered"));
            // Harmony reports the owner IDs of every patch on a method. The plugin's GUID among
            // them shows that a Harmony instance under that ID patched FinishGeneratingLevel.
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))).Owners);
        }

        [Fact]
        public void SharedEntryChangedInTheFileIsResetToItsDefaultWithAWarning()
        {
            // The file holds 0.4 while the log reports a reset from 0.9, so the round must have
            // started with 0.9 in the file. Single requires exactly one warning.
            Assert.Contains("LoopConnectionChance = 0.4", ConfigText(Plugin.Guid));
            Assert.Single(Round.Log("[Config] Generation/LoopConnectionChance = 0.9 reset to 0.4"));
        }

        [Fact]
        public void OldPathLengthsAreMovedToTheNewDefaultsWithoutAWarning()
        {
            string cfg = ConfigText(Plugin.Guid);
            Assert.Contains("MainPathLengthMin = 11", cfg);
            Assert.Contains("MainPathLengthMax = 14", cfg);
            // The prefix covers both the Min and Max keys, so neither of the two moves may log
            // anything.
            Assert.Empty(Round.Log("[Config] Generation/MainPathLength"));
        }

        /// <summary>
        /// Traced through the rows: a weight that is not a number gives 0, blank entries and
        /// surrounding spaces are dropped, and a bare name gets 100.
        /// </summary>
        [Theory]
        [InlineData("Vanilla:abc", "Vanilla=0")]
        [InlineData(" , Custom:60,", "Custom=60")]
        [InlineData("Experimentation", "Experimentation=100")]
        public void LevelTagsAreParsedIntoWeights(string text, string expected)
        {
            // ParsePairs is private and static, so it is reached by reflection. The cast fails
            // unless it returns a List<StringWithRarity>.
            var pairs = (System.Collections.Generic.List<StringWithRarity>)typeof(Plugin)
                .GetMethod("ParsePairs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { text });
            // The pairs are joined in order with single spaces, so order counts as well as
            // content.
            Assert.Equal(expected, string.Join(" ", pairs.Select(p => p.Name + "=" + p.Rarity)));
        }

        [Fact]
        public void LethalLevelLoadersOldSectionIsRemoved()
        {
            string cfg = ConfigText(LethalLevelLoader.Plugin.ModGUID);
            // The old section must be gone while [General] stays, so the removal takes out only
            // that section.
            Assert.DoesNotContain("Backrooms Level 0", cfg);
            Assert.Contains("[General]", cfg);
            Assert.Single(Round.Log("Removed the old 'Backrooms Level 0' section"));
        }

        // External media
        [Fact]
        public void SongInTheMusicFolderIsFoundAndLoadedWithItsSamples()
        {
            AudioClip song = MusicLibrary.Clips.Single();
            // 33075 samples at 22050 Hz make 1.5 seconds of audio.
            Assert.Equal(("Still Life_lofi", 33075, 22050), (song.name, song.samples, song.frequency));
            var samples = new float[song.samples];
            Assert.True(song.GetData(samples, 0));
            // A peak above 0.3 shows the buffer holds sound and not silence.
            Assert.True(samples.Max() > 0.3f);
            Assert.NotNull(MusicLibrary.Slowed);
        }

        [Fact]
        public void MissingMediaFolderIsLoggedAndTheStartGoesOn()
        {
            // The missing folder must yield exactly one log line. The other checks in the round
            // show that start-up carried on past it.
            Assert.Single(Round.Log("[Media] Sounds (Speaker Room): not found"));
        }

        // Tile templates
        [Fact]
        public void TemplatesStandPerBiomeWithMeshesCollidersDoorwaysAndATile()
        {
            // Both sides are sorted, so the order of IDs does not matter. Every library biome
            // needs at least one template, and no template may carry an unknown biome.
            Assert.Equal(BiomeLibrary.All.Select(b => b.Id).OrderBy(id => id), TileFactory.TemplateBiome.Values.Select(b => b.Id).Distinct().OrderBy(id => id));
            foreach (GameObject t in TileFactory.Templates.Values)
            {
                // The true argument in the calls below includes inactive children. Without it,
                // these inactive templates would show no components.
                Assert.False(t.activeInHierarchy);
                Assert.Equal("BackroomsLevel0_Templates", t.transform.root.name);
                Assert.NotNull(t.GetComponent<Tile>());
                Assert.NotEmpty(t.GetComponentsInChildren<Doorway>(true));
                Assert.Contains(t.GetComponentsInChildren<MeshFilter>(true), m => m.name.StartsWith("Mesh_") && m.sharedMesh.vertexCount > 0);
                Assert.NotEmpty(t.GetComponentsInChildren<Collider>(true));
            }
        }

        // Room features and furniture
        [Fact]
        public void RoomsAreDressedWithFeaturesAndFurniture()
        {
            // The names of every transform in every template, inactive ones included, are gathered
            // into one list.
            var parts = TileFactory.Templates.Values.SelectMany(t => t.GetComponentsInChildren<Transform>(true)).Select(t => t.name).ToList();
            Assert.Contains(parts, n => n.StartsWith("Mesh_furn_"));
            Assert.Contains(parts, n => n.StartsWith("LightAnchor_"));
            Assert.Contains(parts, n => n.StartsWith("PartitionSpot"));
            Assert.Contains(parts, n => n.StartsWith("SpeakerUnitDormant"));
            // Each component type needs to appear in at least one template, not in all of them.
            foreach (var kind in new[] { typeof(HomeDoor), typeof(MusicSpeaker), typeof(TvScreen), typeof(RareWallFaces) })
                Assert.Contains(TileFactory.Templates.Values, t => t.GetComponentInChildren(kind, true) != null);
        }

        // Room features and furniture: a kids' table's chairs stand on their own legs
        [Fact]
        public void KidsTableChairsStandOnTheirLegs()
        {
            var ctx = new TileBuildContext(new TileSpec { Name = "kids", W = 16, D = 16, Height = 3.2f }, BiomeLibrary.Find("HOME"), new GameObject("kids"), 0, 7);
            // Vertices below 0.01 are taken as touching the floor.
            var feet = HomeExtras.KidsTable(ctx).Parts["furn_plastic"].Vertices.Where(v => v.y < 0.01f).ToList();
            Assert.Contains(feet, v => v.z > 0.5f);
            // Floor contact must exist both beyond z 0.5 and below z −0.5, so the chairs on each
            // side stand on their own legs.
            Assert.Contains(feet, v => v.z < -0.5f);
        }

        [Fact]
        public void UmbrellasFurlAroundTheirLeaningShafts()
        {
            var ctx = new TileBuildContext(new TileSpec { Name = "hall", W = 16, D = 16, Height = 3.2f }, BiomeLibrary.Find("HOME"), new GameObject("hall"), 0, 7);
            // The shaft direction is the up vector turned −8° about X and −4.8° about Z, so it
            // stays unit length.
            Vector3 butt = new Vector3(-0.04f, 0.05f, 0.02f), shaft = Quaternion.Euler(-8f, 0f, -4.8f) * Vector3.up;
            // With a unit shaft, the cross product's magnitude is the distance from the vertex to
            // the line through butt. Every red cloth vertex must lie within 0.05 of that line.
            Assert.All(EntryPieces.UmbrellaStand(ctx).Parts["furn_cloth_red"].Vertices, v => Assert.True(Vector3.Cross(v - butt, shaft).magnitude < 0.05f));
        }

        // Gameplay spawn points and slots
        [Fact]
        public void SpawnPointsAreLaidAndTheEntranceIsPinnedToItsSlot()
        {
            // Count / 2 uses integer division, so with 9 templates at least 5 must hold an AINode.
            Assert.True(TileFactory.Templates.Values.Count(t => t.GetComponentsInChildren<Transform>(true).Any(n => n.CompareTag("AINode"))) > TileFactory.Templates.Count / 2);
            Assert.Contains(TileFactory.Templates.Values, t => t.GetComponentInChildren<RandomScrapSpawn>(true) != null);
            Assert.Contains(TileFactory.Templates.Values, t => t.GetComponentInChildren<RandomMapObject>(true) != null);
            Transform slot = Round.Named("Slot_MainEntrance").Single();
            // Exactly one entrance may have id 0 and lead out of the building.
            var entrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Single(e => e.entranceId == 0 && !e.isEntranceToBuilding);
            Assert.True(Vector3.Distance(slot.position, entrance.entrancePoint.position) < 2.5f);
            // The expected text formats the position with F1 the same way, so it matches the
            // logged line character for character.
            Assert.Single(Round.Log($"EntranceAnchor: pinned {entrance.name} (id 0) at {entrance.entrancePoint.position:F1} for slot Slot_MainEntrance"));
        }

        // Per-tile audio beds
        [Fact]
        public void EachRoomHasItsHumAndFlickerAndNoAmbienceByDefault()
        {
            foreach (GameObject t in TileFactory.Templates.Values)
            {
                // If there is no "Hum" child, Find returns null and GetComponent throws, which
                // fails the test.
                var hum = t.transform.Find("Hum").GetComponent<AudioSource>();
                Assert.True(hum.loop && hum.clip.samples > 0);
                // The expected volume is the configured hum volume times the HumVolume of the
                // spec's Look when set, else of the template's biome. It is compared to 4 decimal
                // places.
                Assert.Equal(Plugin.CfgHumVolume.Value * (TileFactory.TemplateSpec[t].Look ?? TileFactory.TemplateBiome[t]).HumVolume, hum.volume, 4);
                Assert.Null(t.transform.Find("Ambient"));
            }
            // Tiles whose names start with "PR_" get a BulbFlicker, and all other tiles a
            // LightFlicker.
            Assert.All(Round.Tiles.Where(t => !t.name.StartsWith("PR_")), t => Assert.NotNull(t.GetComponent<LightFlicker>()));
            Assert.All(Round.Tiles.Where(t => t.name.StartsWith("PR_")), t => Assert.NotNull(t.GetComponent<BulbFlicker>()));
        }

        // Procedural textures and the cache
        [Fact]
        public void TexturesAreGeneratedWithVariedPixels()
        {
            Texture2D paper = MaterialLibrary.Spec("l0_wallpaper").Texture();
            Assert.Same(paper, MaterialLibrary.Get("l0_wallpaper").GetTexture("_BaseColorMap"));
            // Alpha is ignored. More than 50 distinct RGB colours rule out a flat fill.
            Assert.True(paper.GetPixels32().Select(c => (c.r, c.g, c.b)).Distinct().Count() > 50);
            Assert.Single(Round.Log("Generated textures for"));
        }

        [Fact]
        public void TextureCacheReturnsWhatWasStored()
        {
            Texture2D paper = MaterialLibrary.Spec("l0_wallpaper").Texture();
            Texture2D back = TexCache.LoadAll(new[] { "l0_wallpaper" })["l0_wallpaper"];
            Assert.Equal((paper.width, paper.height), (back.width, back.height));
            // Assert.Equal compares the arrays element by element, so the cached texture must
            // match pixel for pixel.
            Assert.Equal(paper.GetPixels32(), back.GetPixels32());
        }

        // The flow and its registration
        [Fact]
        public void FlowIsBuiltAndRegisteredWithTheConfiguredWeights()
        {
            var flow = Plugin.ExtendedFlow;
            Assert.Contains(flow, PatchedContent.ExtendedDungeonFlows);
            Assert.Equal("BackroomsLevel0Flow", flow.DungeonFlow.name);
            Assert.Equal(5, flow.DungeonFlow.Lines.Count);
            // Sorting by Position gives the labels in path order: a start, four transitions, and a
            // goal.
            Assert.Equal("Start Transition Transition Transition Transition Goal", string.Join(" ", flow.DungeonFlow.Nodes.OrderBy(n => n.Position).Select(n => n.Label)));
            // These are the default tag weights. The same parser rules are exercised in
            // LevelTagsAreParsedIntoWeights above.
            Assert.Equal("Vanilla=100 Custom=60", string.Join(" ", flow.LevelMatchingProperties.levelTags.Select(p => p.Name + "=" + p.Rarity)));
            Assert.Equal(new Vector2(0.8f, 2.1f), flow.DynamicDungeonSizeMinMax);
            Assert.Same(flow, Host.Picked);
        }

        // ForceAllMoons
        [Fact]
        public void ForceAllMoonsPutsTheFlowFirstOnAnyMoon()
        {
            var moon = ExtendedLevel.Create(Host.Moon.SelectableLevel, "Nothing");
            // A moon with only the tag "Nothing" matches no flow until the override is turned on.
            Assert.Empty(DungeonManager.GetValidExtendedDungeonFlows(moon, false));
            Plugin.CfgForceAllMoons.Value = true;
            try
            {
                var only = Assert.Single(DungeonManager.GetValidExtendedDungeonFlows(moon, false));
                // Under ForceAllMoons this flow is the only valid one, at rarity 9999.
                Assert.Equal((Plugin.ExtendedFlow, 9999), (only.extendedDungeonFlow, only.rarity));
            }
            finally { Plugin.CfgForceAllMoons.Value = false; }
        }

        // The tape store item (its use is in RuntimeTests)
        [Fact]
        public void TapeIsSoldInTheStoreAtItsPrice()
        {
            Item tape = Host.Terminal.buyableItemsList.Single(i => i.itemName == "Tape");
            Assert.Equal(40, tape.creditsWorth);
            // The prefab must be in the network prefab list to spawn across clients.
            Assert.Contains(Host.Network.NetworkConfig.Prefabs.Prefabs, p => p.Prefab == tape.spawnPrefab);
            Assert.NotNull(tape.spawnPrefab.GetComponent<TapeRollItem>());
        }

        // Mirrored road-sign scrap
        [Fact]
        public void MirroredSignsStandInForTheVanillaSignsHere()
        {
            Item pots = Host.StartOfRound.allItemsList.itemsList.Single(i => i.itemName == "POTS sign");
            Assert.Equal((60, 135), (pots.minValue, pots.maxValue));
            // A negative X texture scale shows the base colour map mirrored.
            Assert.True(pots.spawnPrefab.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.GetTextureScale("_BaseColorMap").x < 0f);
            Assert.Contains(Host.Network.NetworkConfig.Prefabs.Prefabs, p => p.Prefab == pots.spawnPrefab);
            Assert.Contains(Host.SpawnedScrap, s => s == "POTS sign" || s == "DLEIY sign");
            Assert.DoesNotContain(Host.SpawnedScrap, s => s == "Stop sign" || s == "Yield sign");
            // The moon's own spawnable list must still hold the Stop sign, so the replacement
            // shows only in what spawned.
            Assert.Contains(Host.RoundManager.currentLevel.spawnableScrap, s => s.spawnableItem.itemName == "Stop sign");
        }

        // 8-9. The configured weights against the moon's own interior, through the loader's draw
        [Fact]
        public void ConfiguredWeightsDecideHowOftenTheFlowIsDrawnOverTheMoonsOwnInterior()
        {
            var flow = Plugin.ExtendedFlow;
            var matching = flow.LevelMatchingProperties;
            // Both config strings are saved here and restored in finally, along with the flow's
            // matching properties.
            string tags = Plugin.CfgLevelTags.Value, names = Plugin.CfgPlanetNames.Value;
            int Ours(string levelTags, string planetNames)
            {
                Plugin.CfgLevelTags.Value = levelTags;
                Plugin.CfgPlanetNames.Value = planetNames;
                // BuildMatching is private, so it is reached by reflection. It is rebuilt after
                // each config change so the draw sees the new weights.
                flow.LevelMatchingProperties = (LevelMatchingProperties)typeof(Plugin)
                    .GetMethod("BuildMatching", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { flow });
                // The count is how often the flow wins over 1000 seeded draws.
                return Enumerable.Range(0, 1000).Count(seed => DungeonLoader.RollDungeon(Host.Moon, seed) == flow);
            }
            try
            {
                Assert.Equal(300, Host.Moon.SelectableLevel.dungeonFlowTypes.Single().rarity);
                // A weight of 1 against the interior's 300 comes to roughly 3 draws in 1000, well
                // inside 0 to 30.
                Assert.InRange(Ours("Vanilla:1", ""), 0, 30);
                // A planet weight of 99999 against 300 comes to roughly 997 draws in 1000, inside
                // 970 to 1000.
                Assert.InRange(Ours("Vanilla:1", "Experimentation:99999"), 970, 1000);
            }
            finally
            {
                Plugin.CfgLevelTags.Value = tags;
                Plugin.CfgPlanetNames.Value = names;
                flow.LevelMatchingProperties = matching;
            }
        }
    }
}
