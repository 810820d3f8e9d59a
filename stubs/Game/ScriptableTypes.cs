// Stand-in for the game's own data assets (the game is not available here): plain ScriptableObjects and
// serializable records whose fields keep what is set.
using System.Collections.Generic;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public int creditsWorth;
    public int minValue, maxValue;
    public float weight = 1f;
    public bool isScrap;
    public bool twoHanded;
    public bool canBeGrabbedBeforeGameStart;
    public bool itemSpawnsOnGround = true;
    public bool holdButtonUse;
    public bool canBeInspected;
    public bool requiresBattery;
    public bool automaticallySetUsingPower = true;
    public bool syncUseFunction;
    public bool saveItemVariable;
    public int highestSalePercentage = 80;
    public float verticalOffset;
    public Vector3 restingRotation;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public string grabAnim;
    public string[] toolTips;
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public int numberSpawned;
    public bool hasSpawnedAtLeastOne;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public bool canBeStunned = true;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public bool disableAnimatorWhenFar;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string riskLevel;
    public bool spawnEnemiesAndScrap = true;
    public float factorySizeMultiplier = 1f;
    public int minScrap = 8, maxScrap = 12;
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

[System.Serializable]
public class IntWithRarity
{
    public int id;
    public int rarity;
}

[System.Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;

    public SpawnableEnemyWithRarity()
    {
    }

    public SpawnableEnemyWithRarity(EnemyType newEnemyType, int newIntRarity)
    {
        enemyType = newEnemyType;
        rarity = newIntRarity;
    }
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
    public DunGen.Graph.DungeonFlow dungeonFlow;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class ItemGroup : ScriptableObject
{
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public string creatureName;
    public int creatureFileID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalKeyword defaultVerb;
}

[System.Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun()
    {
    }

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class ReverbPreset : ScriptableObject
{
    public bool hasEcho;
    public bool changeRoom;
    public float room;
    public bool changeHighFreq;
    public float highFreq;
    public bool changeLowFreq;
    public float lowFreq;
    public bool changeDecayTime;
    public float decayTime;
    public bool changeDryLevel;
    public float dryLevel;
}

[System.Serializable]
public class switchToAudio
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
    public Material suitMaterial;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public enum CauseOfDeath { Unknown, Bludgeoning, Sinking, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped, Gravity, Blast, Strangulation, Scratching }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }
