// The host's part, in the game's order: what BepInEx does to load the plug-in, then what the game does in
// one round. The game's own content (its interiors, enemies, items and moon) stands here as plain
// placeholders carrying what the plug-in looks for; what the game does with it is in stubs/Game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackroomsLevel0;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using LethalLevelLoader;
using Plugin = BackroomsLevel0.Plugin;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;

namespace Example
{
    /// <summary>
    /// Static state shared by LoadPlugin, StartGame, PlayRound and ShipLeaves, which run in that
    /// order: each later step reads fields an earlier one set, such as StartOfRound and
    /// RoundManager from StartGame, or Moon and Dungeon from PlayRound.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Holds only entries whose log source name equals the plug-in's name, formatted as
        /// "[level] text" by the handler that LoadPlugin subscribes.
        /// </summary>
        public static readonly List<string> PluginLog = new List<string>();
        /// <summary>
        /// Counts per message name; the MessageSeen handler adds to this dictionary when the
        /// handled flag is false and to MessagesHandled when it is true.
        /// </summary>
        public static readonly Dictionary<string, int> MessagesSent = new Dictionary<string, int>();
        public static readonly Dictionary<string, int> MessagesHandled = new Dictionary<string, int>();
        /// <summary>
        /// Set in LoadPlugin when the plug-in component is added, before its object is activated.
        /// </summary>
        public static Plugin Plugin;
        public static NetworkManager Network;
        public static StartOfRound StartOfRound;
        public static RoundManager RoundManager;
        public static Terminal Terminal;
        public static ExtendedLevel Moon;
        /// <summary>
        /// The interior returned by DungeonLoader.PrepareDungeon. It can be null, which Program
        /// prints as "none".
        /// </summary>
        public static ExtendedDungeonFlow Picked;
        public static EntranceTeleport MainEntrance;
        /// <summary>
        /// Read right after StartOfRound.StartGame generates the interior; PlayRound counts its
        /// tiles only if it is not null.
        /// </summary>
        public static Dungeon Dungeon;
        /// <summary>
        /// Keyed by the part of a tile's name before its first underscore, so tiles named "Hall_1"
        /// and "Hall_2" both count under "Hall".
        /// </summary>
        public static readonly Dictionary<string, int> TilesByBiome = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by component type name over each tile's whole hierarchy, inactive children and
        /// Transforms included.
        /// </summary>
        public static readonly Dictionary<string, int> ComponentsByKind = new Dictionary<string, int>();
        /// <summary>
        /// Filled at the end of PlayRound, before ShipLeaves removes the round's objects.
        /// </summary>
        public static readonly List<string> SpawnedEnemies = new List<string>();
        public static readonly List<string> SpawnedScrap = new List<string>();

        // The game's loaded assets, held as the game's data holds them.
        static readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();

        // ---- BepInEx ----

        /// <summary>Lays out the game folder, lists the loaded plug-ins and creates this plug-in, which runs Awake.</summary>
        public static void LoadPlugin(string gameFolder)
        {
            // Runs first, because the next lines read Paths.ConfigPath and Paths.PluginPath.
            Paths.SetGameRoot(gameFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            // These folders are made before the plug-in is created at the end of this method, so
            // they already exist when its Awake runs.
            Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "BackroomsLevel0", "Music"));
            Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "BackroomsLevel0", "Sounds"));
            // Subscribed before any plug-in exists, so lines the plug-in logs during its own Awake
            // are captured too.
            BepInEx.Logging.Logger.LogWritten += (source, level, data) =>
            {
                if (source.SourceName == Plugin.Name) PluginLog.Add($"[{level}] {data}");
            };
            // The handled flag decides which of the two dictionaries this name is counted in.
            CustomMessagingManager.MessageSeen += (name, handled) => Count(handled ? MessagesHandled : MessagesSent, name);

            // LethalLevelLoader's component is created and entered in Chainloader.PluginInfos
            // under its GUID, so a lookup of loaded plug-ins by that GUID finds it.
            var lll = new GameObject("LethalLevelLoader").AddComponent<LethalLevelLoader.Plugin>();
            Chainloader.PluginInfos[LethalLevelLoader.Plugin.ModGUID] = Info(lll, LethalLevelLoader.Plugin.ModGUID, "LethalLevelLoader");
            lll.Config.Save();
            // LethalLib gets an entry with a null instance: only its GUID is present in the table.
            Chainloader.PluginInfos["evaisa.lethallib"] = Info(null, "evaisa.lethallib", "LethalLib");
            var go = new GameObject(Plugin.Guid);
            // The object stays inactive while the component is added, so Unity holds back the
            // plug-in's Awake.
            go.SetActive(false);
            // The Plugin field and the PluginInfos entry are both set before activation, so Awake
            // can already find its own entry.
            Chainloader.PluginInfos[Plugin.Guid] = Info(Plugin = go.AddComponent<Plugin>(), Plugin.Guid, Plugin.Name);
            // Activation runs the plug-in's Awake now.
            go.SetActive(true);
        }

        /// <summary>
        /// Adds one to the key's count, starting at 1 for a new key; a name seen three times ends
        /// at 3.
        /// </summary>
        static void Count(Dictionary<string, int> counts, string key) => counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;

        /// <summary>
        /// Every entry gets version "1.0.0" and a location of PluginPath/name/name.dll, for example
        /// PluginPath/LethalLevelLoader/LethalLevelLoader.dll.
        /// </summary>
        static PluginInfo Info(BaseUnityPlugin instance, string guid, string name) => new PluginInfo
        {
            Instance = instance,
            Metadata = new BepInPlugin(guid, name, "1.0.0"),
            Location = Path.Combine(Paths.PluginPath, name, name + ".dll"),
        };

        // ---- the game: start-up ----

        /// <summary>The menu's network objects, the host started, then the round scene's objects awake and started.</summary>
        public static void StartGame()
        {
            var menu = new GameObject("NetworkManager");
            // Inactive until every prefab is registered and GameNetworkManager is added, so their
            // Awake calls run together on the finished object.
            menu.SetActive(false);
            Network = menu.AddComponent<NetworkManager>();
            // VanillaPrefabs also fills items, flows, enemies and doorPrefabs. StartGame reads
            // items and flows further down, and PlayRound reads enemies, so this call has to come
            // first.
            foreach (var prefab in VanillaPrefabs()) Network.AddNetworkPrefab(prefab);
            menu.AddComponent<GameNetworkManager>();
            menu.SetActive(true);
            // One frame passes between activation and StartHost.
            Engine.RunFrames(1);
            Network.StartHost();

            var systems = new GameObject("Systems");
            // Stays inactive until every component below has its fields, and is then activated in
            // one step, so no Awake sees a half-set object.
            systems.SetActive(false);
            StartOfRound = systems.AddComponent<StartOfRound>();
            StartOfRound.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            // The item list is taken from the items dictionary that VanillaPrefabs filled.
            StartOfRound.allItemsList.itemsList.AddRange(items.Values);
            // The seed is the same on every run. PlayRound passes it to
            // DungeonLoader.PrepareDungeon.
            StartOfRound.randomMapSeed = 1234567;
            StartOfRound.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            // A single unlockable, carrying only a suit material.
            StartOfRound.unlockablesList.unlockables.Add(new UnlockableItem { suitMaterial = Lit("ScavengerSuitOrange") });
            // The ship sits at the origin under an Environment object. The player is parented to
            // it further down, so the round starts inside the ship.
            StartOfRound.elevatorTransform = Part(new GameObject("Environment"), "HangarShip", Vector3.zero).transform;
            // The switch sits in a container 1 m right, 1.4 m up and 3 m forward in the ship. It
            // has the audio, animation and interact components that the two audio arrays below
            // fill.
            var lightSwitch = Part(Part(StartOfRound.elevatorTransform.gameObject, "LightSwitchContainer", new Vector3(1f, 1.4f, 3f)), "LightSwitch", Vector3.zero, typeof(AudioSource), typeof(AnimatedObjectTrigger), typeof(InteractTrigger));
            Box(lightSwitch, "Rocker", Vector3.zero, new Vector3(0.08f, 0.12f, 0.03f), Lit("LightSwitchMat"));
            lightSwitch.GetComponent<AnimatedObjectTrigger>().boolTrueAudios = new[] { Clip("LightSwitchOn") };
            lightSwitch.GetComponent<AnimatedObjectTrigger>().boolFalseAudios = new[] { Clip("LightSwitchOff") };
            StartOfRound.mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
            StartOfRound.mapScreen.mapCamera = StartOfRound.mapScreen.gameObject.AddComponent<Camera>();
            RoundManager = systems.AddComponent<RoundManager>();
            // One map type per flow, in the order VanillaPrefabs added them: index 0 is Level1Flow
            // and index 1 is Level2Flow.
            RoundManager.dungeonFlowTypes = flows.Select(f => new IndoorMapType { dungeonFlow = f }).ToArray();
            RoundManager.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
            RoundManager.dungeonGenerator.transform.position = new Vector3(0f, -200f, 0f); // the interior lies well below the moon's ground
            Terminal = systems.AddComponent<Terminal>();
            var hud = systems.AddComponent<HUDManager>();
            hud.UIAudio = systems.AddComponent<AudioSource>();
            // The sound manager's ambience source is another AudioSource on Systems, separate from
            // the HUD's UIAudio.
            systems.AddComponent<SoundManager>().ambienceAudio = systems.AddComponent<AudioSource>();
            var time = systems.AddComponent<TimeOfDay>();
            time.lengthOfHours = 8f; // a short day, so that the vents open within the run
            // The splash particle is a child of Systems, with its renderer's material set on the
            // next line.
            time.waterSplashParticle = Part(systems, "WaterSplash", Vector3.zero, typeof(ParticleSystem), typeof(ParticleSystemRenderer)).GetComponent<ParticleSystem>();
            time.waterSplashParticle.GetComponent<ParticleSystemRenderer>().sharedMaterial = Lit("WaterSplashMat");
            systems.AddComponent<IngamePlayerSettings>().playerInput = systems.AddComponent<UnityEngine.InputSystem.PlayerInput>();

            var player = new GameObject("Player");
            player.tag = "Player";
            player.layer = 3; // the game's player layer, which the level's rays leave out
            // The controller's centre is 1 m up, so its capsule rises from the object's origin at
            // the feet.
            player.AddComponent<CharacterController>().center = new Vector3(0f, 1f, 0f);
            var controller = player.AddComponent<PlayerControllerB>();
            controller.gameplayCamera = new GameObject("PlayerCamera").AddComponent<Camera>();
            controller.gameplayCamera.transform.SetParent(player.transform, false);
            // The camera is a child 1.6 m above the player's origin, and the audio listener goes
            // on the same object.
            controller.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var model = Part(player, "ScavengerModel", Vector3.zero, typeof(SkinnedMeshRenderer), typeof(Animator));
            controller.thisPlayerModel = model.GetComponent<SkinnedMeshRenderer>();
            // The model borrows the mesh of a capsule primitive made for the purpose; that
            // primitive's own object is left in the scene.
            controller.thisPlayerModel.sharedMesh = GameObject.CreatePrimitive(PrimitiveType.Capsule).GetComponent<MeshFilter>().sharedMesh;
            controller.playerBodyAnimator = model.GetComponent<Animator>();
            StartOfRound.audioListener = controller.gameplayCamera.gameObject.AddComponent<AudioListener>();
            StartOfRound.activeCamera = controller.gameplayCamera;
            // Exactly one player script, matching the connected-player count of 1 on the next
            // line.
            StartOfRound.allPlayerScripts = new[] { controller };
            StartOfRound.connectedPlayersAmount = 1;
            // With worldPositionStays false, the player lands at the ship's origin.
            player.transform.SetParent(StartOfRound.elevatorTransform, false);

            // Activation runs Awake on every Systems component, after the player and its camera
            // already exist.
            systems.SetActive(true);
            // LethalLib's start-up step runs only after Systems is active, with the network
            // manager, round and terminal it needs.
            LethalLib.Modules.GameStart.Apply(Network, StartOfRound, Terminal);
            // The player is tied to the local client after the host started and the round objects
            // woke.
            controller.ConnectClientToPlayerObject();
            Engine.RunFrames(1);
        }

        // ---- the game: one round ----

        /// <summary>The moon (with these content tags) chosen and landed on, the interior generated and played for some seconds.</summary>
        public static void PlayRound(float seconds, params string[] tags)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = level.PlanetName = "41 Experimentation";
            level.riskLevel = "B";
            level.dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 300 } }; // the moon's own interior, the facility
            // Every enemy from VanillaPrefabs is offered on the moon at rarity 30.
            level.Enemies.AddRange(enemies.Select(e => new SpawnableEnemyWithRarity(e.GetComponent<EnemyAI>().enemyType, 30)));
            // Only items flagged as scrap spawn, each at rarity 40: Stop sign, Yield sign and
            // Large axle. The flashlight, spray paint and walkie-talkie are not scrap.
            level.spawnableScrap.AddRange(items.Values.Where(i => i.isScrap).Select(i => new SpawnableItemWithRarity { spawnableItem = i, rarity = 40 }));
            StartOfRound.levels = new[] { level };
            // The single level is index 0, so ChangeLevel(0) selects it.
            StartOfRound.ChangeLevel(0);
            // The moon is wrapped for LethalLevelLoader with the tags the caller passes; Program
            // passes "Vanilla" and "Wasteland".
            Moon = ExtendedLevel.Create(level, tags);

            // The moon's scene: its ground with its baked nav mesh, the outside of the main entrance and the outside AI nodes.
            var scene = new GameObject("Moon");
            // A 200 × 200 m slab 1 m thick, centred half a metre down, so its top lies at y = 0.
            Box(scene, "Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), Lit("GroundMat")).layer = 8;
            // The outside main entrance stands 40 m forward, and its entrance point is 1.5 m back
            // toward the origin.
            MainEntrance = Part(scene, "EntranceTeleportA", new Vector3(0f, 0f, 40f)).AddComponent<EntranceTeleport>();
            MainEntrance.isEntranceToBuilding = true;
            MainEntrance.entrancePoint = Part(MainEntrance.gameObject, "EntrancePoint", new Vector3(0f, 0f, -1.5f)).transform;
            // Eight nodes on a 30 m circle, 45° apart. For i = 2 the vector (0, 0, 30) turns 90°
            // about y to (30, 0, 0).
            for (int i = 0; i < 8; i++) Part(scene, "OutsideAINode", Quaternion.Euler(0f, i * 45f, 0f) * new Vector3(0f, 0f, 30f)).tag = "OutsideAINode";
            var ground = scene.AddComponent<NavMeshSurface>();
            ground.collectObjects = CollectObjects.Children;
            // The mesh is baked only from the Moon object's children, after the ground, entrance
            // and nodes have been added.
            ground.BuildNavMesh();

            // LethalLevelLoader picks the interior as the lever is pulled, before the game generates it.
            Picked = DungeonLoader.PrepareDungeon(RoundManager, Moon, StartOfRound.randomMapSeed);
            StartOfRound.StartGame();
            Dungeon = RoundManager.dungeonGenerator.Generator.CurrentDungeon;
            // Scrap, synced props and floor post-processing come after generation, because their
            // spawners sit on the generated tiles.
            RoundManager.SpawnScrapInLevel();
            RoundManager.SpawnSyncedProps();
            RoundManager.GeneratedFloorPostProcessing();
            StartOfRound.OnShipLandedMiscEvents();

            // The player walks in through the moon's main entrance.
            MainEntrance.TeleportPlayer();
            // Frames are run at 30 per second: 20 seconds gives 600 frames, before and again after
            // the presses, so 1200 in all.
            Engine.RunFrames(Mathf.RoundToInt(seconds * 30f));
            // The player presses E on the nearest thing of each kind it can use (a hold, as on a taped exit, is not pressed).
            var at = StartOfRound.localPlayerController.transform;
            // Usable, non-hold triggers are grouped by hover text. Within each group only the one
            // nearest the player is pressed; each group has at least one trigger, so First always
            // finds one.
            foreach (var kind in UnityEngine.Object.FindObjectsOfType<InteractTrigger>().Where(t => t.interactable && !t.holdInteraction).GroupBy(t => t.hoverTip))
                kind.OrderBy(t => Vector3.Distance(t.transform.position, at.position)).First().Interact(at);
            Engine.RunFrames(Mathf.RoundToInt(seconds * 30f));

            // What came out, counted before the ship leaves and the round's objects go.
            foreach (var tile in Dungeon != null ? Dungeon.AllTiles : Enumerable.Empty<Tile>())
            {
                // A name with no underscore counts under the whole name.
                Count(TilesByBiome, tile.name.Split('_')[0]);
                foreach (var c in tile.GetComponentsInChildren<Component>(true)) Count(ComponentsByKind, c.GetType().Name);
            }
            // Entries already destroyed are dropped before names are read.
            SpawnedEnemies.AddRange(RoundManager.SpawnedEnemies.Where(e => e != null).Select(e => e.enemyType.enemyName));
            SpawnedScrap.AddRange(RoundManager.spawnedScrap.Where(s => s != null).Select(s => s.itemProperties.itemName));
        }

        /// <summary>The ship leaves: the round's scrap, enemies and interior go.</summary>
        public static void ShipLeaves()
        {
            // One frame after the departure lets the round's removals run before anything reads
            // the scene again.
            StartOfRound.ShipHasLeft();
            Engine.RunFrames(1);
        }

        // ---- the game's own content, as placeholders ----

        static readonly List<DungeonFlow> flows = new List<DungeonFlow>();
        /// <summary>
        /// Enemy prefabs, in the order VanillaPrefabs adds them. PlayRound offers every one on the
        /// moon.
        /// </summary>
        static readonly List<GameObject> enemies = new List<GameObject>();
        /// <summary>
        /// Keyed by item name. Its values feed the round's item list and the moon's scrap.
        /// </summary>
        static readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        /// <summary>
        /// Every door prefab made by Door, added to the returned network prefabs.
        /// </summary>
        static readonly List<GameObject> doorPrefabs = new List<GameObject>();

        /// <summary>
        /// Builds the round's content and returns the prefabs the network registers: enemies, item
        /// prefabs, entrances, the vent, apparatus, breaker, mine, turret and doors. It fills
        /// items, enemies, flows and doorPrefabs along the way.
        /// </summary>
        static IEnumerable<GameObject> VanillaPrefabs()
        {
            var general = Asset<ItemGroup>("GeneralItemClass");
            var tabletop = Asset<ItemGroup>("TabletopItems");
            var small = Asset<ItemGroup>("SmallItems");
            // Five plain grabbable items share the general spawn group; the three signs and the
            // axle part are scrap.
            foreach (var (name, scrap) in new[] { ("Spray paint", false), ("Flashlight", false), ("Stop sign", true), ("Yield sign", true), ("Large axle", true) })
                items[name] = Item<GrabbableObject>(name, scrap, general);
            // The walkie-talkie is built on its own because it needs the WalkieTalkie component
            // and its stop-transmission clips.
            items["Walkie-talkie"] = Item<WalkieTalkie>("Walkie-talkie", false, general);
            items["Walkie-talkie"].spawnPrefab.GetComponent<WalkieTalkie>().stopTransmissionSFX = new[] { Clip("WalkieStop1"), Clip("WalkieStop2") };
            // The first argument names the prefab and the second the enemy type, for example
            // prefab "JesterEnemy" with enemy name "Jester".
            enemies.Add(Enemy<FlowermanAI>("Flowerman", "Flowerman"));
            enemies.Add(Enemy<MaskedPlayerEnemy>("MaskedPlayerEnemy", "Masked"));
            enemies.Add(Enemy<CrawlerAI>("Crawler", "Crawler"));
            enemies.Add(Enemy<JesterAI>("JesterEnemy", "Jester"));
            enemies.Add(Enemy<GiantKiwiAI>("GiantKiwi", "GiantKiwi"));

            // This material is shared by most of the facility's boxes and also by the bedroom
            // window and bed frame.
            var lit = Lit("FactoryWallMat", "_NORMALMAP", "_MASKMAP");
            lit.SetColor("_EmissiveColor", new Color(6f, 6f, 5.5f));
            var mapMat = new Material(Shader.Find("HDRP/Unlit")) { name = "MapWhite" };
            var mixer = Asset<AudioMixerGroup>("SFX");
            var reverb = Asset<ReverbPreset>("HallwayReverb");
            // The inside of the main entrance has the default entrance id; the fire exit below is
            // set to id 1.
            var entrance = Prefab("EntranceTeleportA", typeof(NetworkObject));
            var inside = entrance.AddComponent<EntranceTeleport>();
            // Both inside entrance points sit 1.5 m forward of their teleports.
            inside.entrancePoint = Part(entrance, "EntrancePoint", new Vector3(0f, 0f, 1.5f)).transform;
            var fireExit = Prefab("EntranceTeleportB", typeof(NetworkObject));
            var exit = fireExit.AddComponent<EntranceTeleport>();
            exit.entranceId = 1;
            exit.entrancePoint = Part(fireExit, "EntrancePoint", new Vector3(0f, 0f, 1.5f)).transform;
            var vent = Prefab("VentEntrance", typeof(NetworkObject), typeof(EnemyVent), typeof(AudioSource));
            // The vent's floor node sits 1 m in front of it, and its audio source and crawl clip
            // are wired on the next lines.
            vent.GetComponent<EnemyVent>().floorNode = Part(vent, "floorNode", new Vector3(0f, 0f, 1f)).transform;
            vent.GetComponent<EnemyVent>().ventAudio = vent.GetComponent<AudioSource>();
            vent.GetComponent<EnemyVent>().ventCrawlSFX = Clip("VentCrawl");
            var apparatus = Prefab("LungApparatus", typeof(NetworkObject), typeof(LungProp));
            var breaker = Prefab("BreakerBox", typeof(NetworkObject), typeof(BreakerBox));
            var mine = Prefab("Landmine", typeof(NetworkObject));
            var turret = Prefab("TurretContainer", typeof(NetworkObject), typeof(Turret));

            // The facility tile is a 20 × 4 × 20 m room whose box is centred 2 m up.
            var facility = Prefab("Level1Tile", typeof(Tile));
            facility.GetComponent<Tile>().OverrideAutomaticTileBounds = true; // the room's box, so the window in its doorway wall stays inside
            facility.GetComponent<Tile>().TileBoundsOverride = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(20f, 4f, 20f));
            Box(facility, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(20f, 0.2f, 20f), lit).layer = 8;
            // The map mesh covers the floor with the unlit white material.
            Box(facility, "MapMesh", Vector3.zero, new Vector3(20f, 0.1f, 20f), mapMat).layer = 14;
            Box(facility, "Window", new Vector3(0f, 2f, 10f), new Vector3(2f, 1f, 0.05f), Lit("GlassMat", "_SURFACE_TYPE_TRANSPARENT"));
            Box(facility, "Fence", new Vector3(5f, 1f, 10f), new Vector3(2f, 2f, 0.05f), Lit("ChainlinkFenceMat", "_ALPHATEST_ON", "_DOUBLESIDED_ON"));
            Box(facility, "Container", new Vector3(-6f, 1f, 6f), new Vector3(2f, 2f, 4f), lit);
            Box(facility, "ServerRack5", new Vector3(-8f, 1f, 6f), new Vector3(1f, 2f, 1f), lit);
            // The reverb trigger carries the hallway preset.
            var trigger = Part(facility, "ReverbTrigger", Vector3.zero, typeof(BoxCollider), typeof(AudioReverbTrigger));
            trigger.GetComponent<AudioReverbTrigger>().reverbPreset = reverb;
            var lamp = Part(facility, "Lamp", new Vector3(0f, 3.5f, 0f), typeof(Animator));
            // The lamp is tagged PoweredLight and has a point light as its child.
            lamp.tag = "PoweredLight";
            Part(lamp, "Light", Vector3.zero, typeof(Light)).GetComponent<Light>().type = LightType.Point;
            var hum = Part(facility, "Machinery", Vector3.zero, typeof(AudioSource)).GetComponent<AudioSource>();
            hum.outputAudioMixerGroup = mixer;
            hum.clip = Clip("MachineryHum");
            // The entrance spawner sits 9 m back from the centre, just in front of the visual
            // doors at -9.5 m.
            Spawner(facility, "EntranceSpawner", new Vector3(0f, 0f, -9f), entrance);
            var doors = Part(Part(facility, "EntranceDoors", new Vector3(0f, 0f, -9.5f)), "FactoryEntranceTeleVisualDoors", Vector3.zero, typeof(Animator));
            Box(doors, "DoorLeft", new Vector3(-0.75f, 1.5f, 0f), new Vector3(1.5f, 3f, 0.1f), lit);
            Box(doors, "DoorRight", new Vector3(0.75f, 1.5f, 0f), new Vector3(1.5f, 3f, 0.1f), lit);
            // The tile's doorway gets the steel door connector, which spawns the door between
            // tiles.
            Doorway(facility, Door("SteelDoorMapSpawn", "SteelDoorOpen", "SteelDoorClose"));
            Box(facility, "Crate", new Vector3(6f, 0.5f, -6f), Vector3.one, Lit("CardboardBox"));
            Box(facility, "PlainCrate", new Vector3(7f, 0.5f, -6f), Vector3.one, Lit("CardboardBoxNoText"));
            // The fire exit is spawned through a child of a GlobalProp with this group id, 9 m to
            // the side of the centre.
            var exitProp = Part(facility, "FireExitProp", new Vector3(9f, 0f, 0f), typeof(GlobalProp));
            exitProp.GetComponent<GlobalProp>().PropGroupID = 1231;
            Spawner(exitProp, "FireExitSpawner", Vector3.zero, fireExit);
            Box(facility, "FireExitSign", new Vector3(9f, 2.5f, 0f), new Vector3(0.6f, 0.3f, 0.05f), lit);
            Spawner(facility, "VentSpawner", new Vector3(-9f, 0f, 0f), vent);
            Spawner(facility, "ApparatusSpawner", new Vector3(0f, 0f, 8f), apparatus);
            Box(facility, "BreakerWall", new Vector3(-3f, 1.5f, -10f), new Vector3(4f, 3f, 0.2f), lit);
            Spawner(facility, "BreakerSpawner", new Vector3(-3f, 1.5f, -9.8f), breaker);
            // Each spawn point is tied to its own item group: general, tabletop or small.
            foreach (var (spot, group) in new[] { ("ScrapSpawn", general), ("TabletopSpawn", tabletop), ("SmallSpawn", small) })
                Part(facility, spot, Vector3.zero, typeof(RandomScrapSpawn)).GetComponent<RandomScrapSpawn>().spawnableItems = group;
            // One random map object picks from the mine and the turret.
            Part(facility, "Hazards", Vector3.zero, typeof(RandomMapObject)).GetComponent<RandomMapObject>().spawnablePrefabs.AddRange(new[] { mine, turret });
            Part(facility, "Grime", new Vector3(0f, 2f, 9.9f), typeof(DecalProjector)).GetComponent<DecalProjector>().material = new Material(Shader.Find("HDRP/Decal")) { name = "DirtDecalMat" };
            // Level1Flow holds only the facility tile, so its start and goal rooms are both
            // facility rooms.
            flows.Add(Flow("Level1Flow", facility));

            var bedroom = Prefab("BedroomTile", typeof(Tile));
            Box(bedroom, "Floor", Vector3.zero, new Vector3(10f, 0.2f, 10f), Lit("MansionFloorMat"));
            Box(bedroom, "BedroomWindow", new Vector3(0f, 2f, 5f), new Vector3(1.5f, 1.5f, 0.1f), lit);
            Box(bedroom, "BedroomBedFrame (1)", new Vector3(2f, 0.4f, 2f), new Vector3(2f, 0.8f, 2.4f), lit);
            Box(bedroom, "Television", new Vector3(-2f, 1f, 4f), new Vector3(0.8f, 0.6f, 0.5f), Lit("TelevisionMat"));
            Box(bedroom, "Painting", new Vector3(0f, 2f, -5f), new Vector3(1f, 0.8f, 0.05f), Lit("PaintingMat"));
            Box(bedroom, "FallenPainting", new Vector3(3f, 2f, -5f), new Vector3(1.2f, 0.9f, 0.05f), Lit("WallFallingDownPainting"));
            var dresser = Part(bedroom, "Dresser", new Vector3(-4f, 0f, 0f), typeof(AudioSource), typeof(AnimatedObjectTrigger)).GetComponent<AnimatedObjectTrigger>();
            dresser.thisAudioSource = dresser.GetComponent<AudioSource>();
            dresser.boolTrueAudios = new[] { Clip("DrawerOpen") };
            dresser.boolFalseAudios = new[] { Clip("DrawerClose") };
            var fire = Part(bedroom, "Fireplace", new Vector3(4f, 0f, 0f), typeof(AudioSource)).GetComponent<AudioSource>();
            fire.clip = Clip("FireCrackle");
            fire.outputAudioMixerGroup = mixer;
            Box(bedroom, "Bath", new Vector3(-4f, 0.3f, -4f), new Vector3(1.5f, 0.6f, 0.8f), Lit("PoolTiles"));
            Doorway(bedroom, Door("FancyDoorMapSpawn", "WoodenDoorOpen", "WoodenDoorClose"));
            var library = Prefab("LibraryTile", typeof(Tile));
            Box(library, "Bookshelf", new Vector3(0f, 1.5f, 4f), new Vector3(3f, 3f, 0.5f), Lit("BookShelfTex"));
            // Level2Flow holds the bedroom and the library. The library has no Doorway part,
            // unlike the bedroom.
            flows.Add(Flow("Level2Flow", bedroom, library));

            // These clips are made only so that they sit in the loaded assets; nothing here uses
            // their return values.
            foreach (var clip in new[] { "Stinger_EnterDefaultMaze", "Stinger_EnterManor", "Stinger_EnterMineshaft", "Clock1", "Clock2", "LightFlicker", "NeonLightFlicker", "LeverPull" }) Clip(clip);
            // Only the door prefabs go into the returned list; their connectors are not
            // registered.
            return enemies.Concat(items.Values.Select(i => i.spawnPrefab)).Concat(new[] { entrance, fireExit, vent, apparatus, breaker, mine, turret }).Concat(doorPrefabs);
        }

        static T Asset<T>(string name) where T : UnityEngine.Object
        {
            // ScriptableObject types are made through CreateInstance and others through their
            // constructor. Either way the result is named and kept in the assets list.
            var asset = typeof(ScriptableObject).IsAssignableFrom(typeof(T)) ? (T)(UnityEngine.Object)ScriptableObject.CreateInstance(typeof(T)) : (T)Activator.CreateInstance(typeof(T));
            asset.name = name;
            assets.Add(asset);
            return asset;
        }

        static AudioClip Clip(string name)
        {
            // 4410 samples at 44100 Hz on one channel: a silent tenth of a second.
            var clip = AudioClip.Create(name, 4410, 1, 44100, false);
            assets.Add(clip);
            return clip;
        }

        static Material Lit(string name, params string[] keywords)
        {
            var m = new Material(Shader.Find("HDRP/Lit")) { name = name };
            foreach (var k in keywords) m.EnableKeyword(k);
            // Transparent materials go to render queue 3000, Unity's transparent queue.
            if (keywords.Contains("_SURFACE_TYPE_TRANSPARENT")) m.renderQueue = 3000;
            assets.Add(m);
            return m;
        }

        static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            // The object is made a prefab before its components are added.
            Engine.MakePrefab(go);
            foreach (var c in components) go.AddComponent(c);
            return go;
        }

        static GameObject Part(GameObject parent, string name, Vector3 position, params Type[] components)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, the position passed is the local offset from the
            // parent.
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            foreach (var c in components) go.AddComponent(c);
            return go;
        }

        static GameObject Box(GameObject parent, string name, Vector3 position, Vector3 size, Material material)
        {
            // A unit cube scaled by size, so size is in metres; the primitive keeps its own
            // collider.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// A child that spawns the given prefab when the game spawns synced objects.
        /// </summary>
        static void Spawner(GameObject parent, string name, Vector3 position, GameObject prefab) =>
            Part(parent, name, position, typeof(SpawnSyncedObject)).GetComponent<SpawnSyncedObject>().spawnPrefab = prefab;

        // A door the game spawns in a doorway between two tiles: its connector holds the door's spawner.
        static GameObject Door(string name, string open, string close)
        {
            // The door prefab gets a lock and animated open and close sounds. It is added to
            // doorPrefabs, so it is registered as a network prefab.
            var door = Prefab(name, typeof(NetworkObject), typeof(AudioSource), typeof(AnimatedObjectTrigger), typeof(DoorLock));
            var trigger = door.GetComponent<AnimatedObjectTrigger>();
            trigger.thisAudioSource = door.GetComponent<AudioSource>();
            trigger.boolTrueAudios = new[] { Clip(open) };
            trigger.boolFalseAudios = new[] { Clip(close) };
            doorPrefabs.Add(door);
            // The connector's name comes from the door's, for example "SteelDoorMapSpawn" becomes
            // "SteelDoorConnector". The connector holds only the door's spawner.
            var connector = Prefab(name.Replace("MapSpawn", "Connector"));
            Spawner(connector, "DoorSpawner", Vector3.zero, door);
            return connector;
        }

        /// <summary>
        /// The doorway sits 10 m forward, at the facility's edge, and offers the one connector at
        /// weight 1.
        /// </summary>
        static void Doorway(GameObject tile, GameObject connector) =>
            Part(tile, "Doorway", new Vector3(0f, 0f, 10f), typeof(Doorway)).GetComponent<Doorway>().ConnectorPrefabWeights.Add(new GameObjectWeight(connector, 1f));

        static DungeonFlow Flow(string name, params GameObject[] tiles)
        {
            var flow = Asset<DungeonFlow>(name);
            // A single tile set, named after the flow plus "Tiles", serves both nodes.
            var set = Asset<TileSet>(name + "Tiles");
            foreach (var tile in tiles) set.AddTile(tile);
            flow.Nodes.Add(new GraphNode(flow) { TileSets = { set }, Label = "Start", NodeType = NodeType.Start });
            // The goal node sits at the end of the graph, at position 1, while the start node
            // keeps the default position.
            flow.Nodes.Add(new GraphNode(flow) { TileSets = { set }, Label = "Goal", NodeType = NodeType.Goal, Position = 1f });
            flow.Length = new IntRange(2, 2); // the start room and the goal room joined at their doorways
            return flow;
        }

        static Item Item<T>(string name, bool scrap, ItemGroup group) where T : GrabbableObject
        {
            // Every item is worth 40 to 90 and has grab, drop and pocket clips named after it.
            var item = Asset<Item>(name);
            item.itemName = name;
            item.isScrap = scrap;
            item.minValue = 40;
            item.maxValue = 90;
            item.grabSFX = Clip(name + "Grab");
            item.dropSFX = Clip(name + "Drop");
            item.pocketSFX = Clip(name + "Pocket");
            item.spawnPositionTypes.Add(group);
            // The prefab's name drops the spaces, so "Stop sign" becomes "Stopsign".
            item.spawnPrefab = Prefab(name.Replace(" ", ""), typeof(NetworkObject), typeof(ScanNodeProperties));
            var grabbable = item.spawnPrefab.AddComponent<T>();
            grabbable.itemProperties = item;
            // The model is a 0.5 × 0.8 × 0.05 m box with its own material, which gets an 8 × 8
            // colour texture on the next line.
            grabbable.mainObjectRenderer = Box(item.spawnPrefab, "Model", Vector3.zero, new Vector3(0.5f, 0.8f, 0.05f), Lit(name + "Mat")).GetComponent<MeshRenderer>();
            grabbable.mainObjectRenderer.sharedMaterial.SetTexture("_BaseColorMap", new Texture2D(8, 8));
            return item;
        }

        static GameObject Enemy<T>(string name, string enemyName) where T : EnemyAI
        {
            var go = Prefab(name, typeof(NetworkObject), typeof(NavMeshAgent));
            var ai = go.AddComponent<T>();
            ai.enemyType = Asset<EnemyType>(enemyName);
            ai.enemyType.enemyName = enemyName;
            ai.enemyType.enemyPrefab = go;
            // At most two of each enemy type.
            ai.enemyType.MaxCount = 2;
            // The animator and the body with its two step clips go under AnimContainer. The eye
            // sits 1.8 m up in that container.
            var rig = Part(go, "AnimContainer", Vector3.zero, typeof(Animator));
            Part(rig, "Body", Vector3.zero, typeof(SkinnedMeshRenderer), typeof(PlayAudioAnimationEvent))
                .GetComponent<PlayAudioAnimationEvent>().randomClips = new[] { Clip(enemyName + "Step1"), Clip(enemyName + "Step2") };
            ai.eye = Part(rig, "Eye", new Vector3(0f, 1.8f, 0f)).transform;
            ai.creatureSFX = Part(go, "CreatureSFX", Vector3.zero, typeof(AudioSource)).GetComponent<AudioSource>();
            ai.creatureVoice = Part(go, "CreatureVoice", Vector3.zero, typeof(AudioSource)).GetComponent<AudioSource>();
            ai.dieSFX = Clip(enemyName + "Die");
            var collision = Part(go, "Collision", Vector3.zero, typeof(BoxCollider), typeof(EnemyAICollisionDetect));
            collision.GetComponent<EnemyAICollisionDetect>().mainScript = ai;
            var box = collision.GetComponent<BoxCollider>();
            box.isTrigger = true; // the touch that reaches OnCollideWithPlayer
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(1f, 2f, 1f);
            // The scan node shows the enemy's name.
            Part(go, "ScanNode", Vector3.zero, typeof(ScanNodeProperties)).GetComponent<ScanNodeProperties>().headerText = enemyName;
            // Only these four types get extra fields, such as the animation container or their own
            // clips; the jester gets none.
            if (ai is FlowermanAI bracken) { bracken.animationContainer = rig.transform; bracken.crackNeckSFX = Clip("CrackNeck"); }
            if (ai is MaskedPlayerEnemy masked) masked.animationContainer = rig.transform;
            if (ai is CrawlerAI thumper) thumper.hitWallSFX = new[] { Clip("HitWall1") };
            if (ai is GiantKiwiAI kiwi) kiwi.footstepBassSFX = new[] { Clip("KiwiBass") };
            return go;
        }
    }
}
