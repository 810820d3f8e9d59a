// Stand-in for the game's own data assets (the game is not available here): plain ScriptableObjects and
// serializable records whose fields keep what is set.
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

[System.Serializable]
public class IndoorMapType
{
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class ItemGroup : ScriptableObject
{
    public int itemSpawnTypeID;
}

public class TerminalNode : ScriptableObject
{
}

public class TerminalKeyword : ScriptableObject
{
}

[System.Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class ReverbPreset : ScriptableObject
{
}

[System.Serializable]
public class EnemyBehaviourState
{
    public string name;
}

[System.Serializable]
public class UnlockableItem
{
    public string unlockableName;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public enum CauseOfDeath { Unknown, Bludgeoning, Sinking, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped, Gravity, Blast, Strangulation, Scratching }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }
