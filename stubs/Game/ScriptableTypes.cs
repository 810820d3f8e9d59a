// Stand-in for the game's own data assets (the game is not available here): plain ScriptableObjects whose
// fields keep what is set.
using System.Collections.Generic;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public int creditsWorth;
    public int minValue, maxValue;
    public float weight = 1f;
    public bool isScrap;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public string sceneName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

[System.Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

[System.Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}
