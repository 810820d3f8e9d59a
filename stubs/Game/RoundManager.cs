// Stand-in for the game's RoundManager (the game is not available here): the round's level, the dungeon it
// generates, its AI nodes, enemies and scrap, and the steps of one round in the game's order: LoadNewLevel ->
// GenerateNewFloor (DunGen) -> BakeDunGenNavMesh -> FinishGeneratingLevel; then the host's SpawnScrapInLevel,
// SpawnSyncedProps and GeneratedFloorPostProcessing; enemies come out of the vents while frames run.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public float mapSizeMultiplier = 1f;
    public float scrapAmountMultiplier = 1f;
    public float scrapValueMultiplier = 0.4f;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GameObject> spawnedSyncedObjects = new List<GameObject>();
    public List<GrabbableObject> spawnedScrap = new List<GrabbableObject>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public List<Light> allPoweredLights = new List<Light>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public bool powerOffPermanently;
    public bool dungeonCompletedGenerating;
    public bool GotNavMeshPositionResult;
    public int currentHour;
    public float timeScript;
    public Transform tempTransform;
    public System.Random LevelRandom;
    public System.Random EnemySpawnRandom;

    // The layers the dungeon's nav mesh is baked from: Room and Default.
    private int dungeonLayermask = (1 << 8) | 1;

    private void Awake()
    {
        Instance = this;
        tempTransform = new GameObject("tempRoundManagerTransform").transform;
    }

    /// <summary>Starts a round on the given level: seeds the round's randoms and generates the interior.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        dungeonCompletedGenerating = false;
        currentHour = 0;
        timeScript = 0f;
        SpawnedEnemies.Clear();
        spawnedSyncedObjects.Clear();
        spawnedScrap.Clear();
        LevelRandom = new System.Random(randomSeed);
        EnemySpawnRandom = new System.Random(randomSeed + 40);
        GenerateNewFloor();
    }

    /// <summary>Draws DunGen's seed from the map seed, picks the level's interior by rarity and has DunGen generate it.</summary>
    public void GenerateNewFloor()
    {
        var generator = dungeonGenerator.Generator;
        generator.ShouldRandomizeSeed = false;
        generator.Seed = LevelRandom.Next();
        int total = currentLevel.dungeonFlowTypes.Sum(f => f.rarity);
        if (total > 0)
        {
            int roll = LevelRandom.Next(total);
            foreach (var f in currentLevel.dungeonFlowTypes)
            {
                if (roll < f.rarity)
                {
                    generator.DungeonFlow = dungeonFlowTypes[f.id].dungeonFlow;
                    break;
                }
                roll -= f.rarity;
            }
        }
        generator.LengthMultiplier = currentLevel.factorySizeMultiplier * mapSizeMultiplier;
        generator.OnGenerationStatusChanged += Generator_OnGenerationStatusChanged;
        dungeonGenerator.Generate();
    }

    private void Generator_OnGenerationStatusChanged(DungeonGenerator generator, GenerationStatus status)
    {
        if (status != GenerationStatus.Complete && status != GenerationStatus.Failed) return;
        generator.OnGenerationStatusChanged -= Generator_OnGenerationStatusChanged;
        if (status == GenerationStatus.Failed)
        {
            Debug.LogError("Dungeon generation failed.");
            return;
        }
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        BakeDunGenNavMesh();
        FinishGeneratingLevel();
    }

    /// <summary>Bakes the nav mesh of the generated dungeon from its Room and Default layers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BakeDunGenNavMesh()
    {
        var root = dungeonGenerator.Root != null ? dungeonGenerator.Root : dungeonGenerator.gameObject;
        var surface = root.GetComponent<NavMeshSurface>();
        if (surface == null)
        {
            surface = root.AddComponent<NavMeshSurface>();
            surface.collectObjects = CollectObjects.Children;
            surface.layerMask = dungeonLayermask;
        }
        surface.BuildNavMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel()
    {
        dungeonCompletedGenerating = true;
        RefreshEnemyVents();
    }

    public void RefreshEnemyVents()
    {
        allEnemyVents = FindObjectsOfType<EnemyVent>();
    }

    /// <summary>Places the level's scrap on the interior's scrap spawns, by rarity, each worth a random value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed);
        int count = (int)(random.Next(currentLevel.minScrap, currentLevel.maxScrap) * scrapAmountMultiplier);
        var spawns = FindObjectsOfType<RandomScrapSpawn>().ToList();
        var items = currentLevel.spawnableScrap.Where(s => s.spawnableItem != null && s.rarity > 0).ToList();
        for (int i = 0; i < count && spawns.Count > 0 && items.Count > 0; i++)
        {
            var item = items[GetRandomWeightedIndex(items.Select(s => s.rarity).ToArray(), random)].spawnableItem;
            var fitting = spawns.Where(s => s.spawnableItems == null || item.spawnPositionTypes.Count == 0 || item.spawnPositionTypes.Contains(s.spawnableItems)).ToList();
            if (fitting.Count == 0) continue;
            var spawn = fitting[random.Next(fitting.Count)];
            Vector3 pos = spawn.transform.position;
            if (!spawn.spawnedItemsCopyPosition && spawn.itemSpawnRange > 0f)
                pos = GetRandomNavMeshPositionInBoxPredictable(pos, spawn.itemSpawnRange, default, random) + Vector3.up * item.verticalOffset;
            spawn.spawnUsed = true;
            spawns.Remove(spawn);
            var go = Instantiate(item.spawnPrefab, pos, Quaternion.identity, spawn.spawnWithParent != null ? spawn.spawnWithParent : null);
            var grabbable = go.GetComponent<GrabbableObject>();
            if (grabbable != null)
            {
                grabbable.SetScrapValue((int)(random.Next(item.minValue, item.maxValue) * scrapValueMultiplier));
                spawnedScrap.Add(grabbable);
            }
            go.GetComponent<NetworkObject>()?.Spawn();
        }
    }

    /// <summary>Puts an instance of each synced object's prefab where the object stands.</summary>
    public void SpawnSyncedProps()
    {
        foreach (var synced in FindObjectsOfType<SpawnSyncedObject>())
        {
            if (synced.spawnPrefab == null) continue;
            var go = Instantiate(synced.spawnPrefab, synced.transform.position, synced.transform.rotation, synced.transform);
            go.GetComponent<NetworkObject>()?.Spawn();
            spawnedSyncedObjects.Add(go);
        }
    }

    /// <summary>The last step of level generation, once every object of the floor stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratedFloorPostProcessing()
    {
        RefreshEnemyVents();
        foreach (var breaker in FindObjectsOfType<BreakerBox>())
            breaker.isPowerOn = !powerOffPermanently;
    }

    private void Update()
    {
        if (!dungeonCompletedGenerating || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) return;
        timeScript += Time.deltaTime;
        var tod = TimeOfDay.Instance;
        float hourLength = tod != null ? tod.lengthOfHours : 100f;
        if (timeScript >= hourLength * (currentHour + 1))
        {
            currentHour++;
            AdvanceHourAndSpawnNewBatchOfEnemies();
        }
        foreach (var vent in allEnemyVents)
        {
            if (vent != null && vent.occupied && timeScript >= vent.spawnTime)
                SpawnEnemyFromVent(vent);
        }
    }

    /// <summary>Each hour one free vent is given an enemy, weighted by rarity, to come out of later that hour.</summary>
    public void AdvanceHourAndSpawnNewBatchOfEnemies()
    {
        // Here one enemy is assigned per hour. The game spends the level's indoor power budget
        // along its spawn curves, so an hour there can bring several enemies or none.
        if (!currentLevel.spawnEnemiesAndScrap) return;
        var free = allEnemyVents.Where(v => v != null && !v.occupied).ToList();
        if (free.Count == 0) return;
        var vent = free[EnemySpawnRandom.Next(free.Count)];
        var tod = TimeOfDay.Instance;
        float hourLength = tod != null ? tod.lengthOfHours : 100f;
        AssignRandomEnemyToVent(vent, timeScript + (float)EnemySpawnRandom.NextDouble() * hourLength);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AssignRandomEnemyToVent(EnemyVent vent, float spawnTime)
    {
        var candidates = currentLevel.Enemies.Where(e => e.enemyType != null && e.enemyType.numberSpawned < e.enemyType.MaxCount).ToList();
        var weights = candidates.Select(e => e.rarity).ToArray();
        if (weights.Sum() <= 0) return false;
        var chosen = candidates[GetRandomWeightedIndex(weights, EnemySpawnRandom)];
        chosen.enemyType.numberSpawned++;
        chosen.enemyType.hasSpawnedAtLeastOne = true;
        vent.enemyType = chosen.enemyType;
        vent.enemyTypeIndex = currentLevel.Enemies.IndexOf(chosen);
        vent.occupied = true;
        vent.spawnTime = spawnTime;
        return true;
    }

    public void SpawnEnemyFromVent(EnemyVent vent)
    {
        Vector3 pos = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
        SpawnEnemyGameObject(pos, vent.floorNode != null ? vent.floorNode.eulerAngles.y : 0f, vent.enemyTypeIndex, vent.enemyType);
        vent.OpenVentClientRpc();
        vent.occupied = false;
    }

    /// <summary>Spawns an enemy of the given type, or the level's enemy at enemyNumber, facing yRot.</summary>
    public void SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var type = enemyType != null ? enemyType : currentLevel.Enemies[enemyNumber].enemyType;
        var go = Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var netObj = go.GetComponentInChildren<NetworkObject>();
        netObj?.Spawn(true);
        var enemy = go.GetComponent<EnemyAI>();
        if (enemy != null) SpawnedEnemies.Add(enemy);
    }

    /// <summary>Every enemy within the noise's range hears it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        // Only spawned enemies hear the noise here. The game finds its listeners with a physics
        // overlap around the noise.
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            if (Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10f, NavMeshHit navHit = default, System.Random randomSeed = null, int layerMask = -1, float verticalScale = 1f)
    {
        if (randomSeed == null) randomSeed = new System.Random();
        float x = (float)(randomSeed.NextDouble() * 2.0 - 1.0) * radius;
        float y = (float)(randomSeed.NextDouble() * 2.0 - 1.0) * radius * verticalScale;
        float z = (float)(randomSeed.NextDouble() * 2.0 - 1.0) * radius;
        Vector3 point = pos + new Vector3(x, y, z);
        if (NavMesh.SamplePosition(point, out navHit, radius, layerMask))
        {
            GotNavMeshPositionResult = true;
            return navHit.position;
        }
        GotNavMeshPositionResult = false;
        return pos;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        if (NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask))
        {
            GotNavMeshPositionResult = true;
            return navMeshHit.position;
        }
        GotNavMeshPositionResult = false;
        return pos;
    }

    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed = null)
    {
        // An empty array gives index 0 here, since its sum is zero and both Next(0) and
        // Random.Range(0, 0) return 0. The game's version returns -1 for an empty or null array.
        int total = weights.Sum();
        if (total <= 0) return randomSeed != null ? randomSeed.Next(weights.Length) : Random.Range(0, weights.Length);
        int roll = randomSeed != null ? randomSeed.Next(total) : Random.Range(0, total);
        for (int i = 0; i < weights.Length; i++)
        {
            if (roll < weights[i]) return i;
            roll -= weights[i];
        }
        return weights.Length - 1;
    }

    /// <summary>At the end of the round: the scrap, the enemies and the synced props go, and the interior with them.</summary>
    public void DespawnPropsAtEndOfRound()
    {
        foreach (var scrap in spawnedScrap)
            if (scrap != null && !scrap.isInShipRoom) Destroy(scrap.gameObject);
        foreach (var enemy in SpawnedEnemies)
            if (enemy != null) Destroy(enemy.gameObject);
        foreach (var synced in spawnedSyncedObjects)
            if (synced != null) Destroy(synced);
        spawnedScrap.Clear();
        SpawnedEnemies.Clear();
        spawnedSyncedObjects.Clear();
        var dungeon = dungeonGenerator != null ? dungeonGenerator.Generator.CurrentDungeon : null;
        if (dungeon != null) Destroy(dungeon.gameObject);
        dungeonCompletedGenerating = false;
        insideAINodes = new GameObject[0];
        allEnemyVents = new EnemyVent[0];
    }
}
