// Stand-in for the game's RoundManager (the game is not available here): the round's level, the dungeon it
// generates, its AI nodes, enemies and scrap, and the steps of one round in the game's order.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GameObject> spawnedSyncedObjects = new List<GameObject>();
    public float scrapAmountMultiplier = 1f;
    public bool powerOffPermanently;
    public bool GotNavMeshPositionResult;
    public Transform tempTransform;

    private void Awake()
    {
        Instance = this;
        tempTransform = new GameObject("tempTransform").transform;
    }
}
