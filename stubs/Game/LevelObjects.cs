// Stand-in for the game's level objects (the game is not available here): entrances, vents, triggers, doors,
// scan nodes, audio zones, spawners, the ship's teleporter and the interior's room culling, with the fields the
// game gives them and the behaviour the plug-in relies on.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;

/// <summary>A door between outside and the interior; the one with the same entranceId on the other side is its exit.</summary>
public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public Transform exitPoint;
    public AudioSource entrancePointAudio;
    public AudioClip[] doorAudios = new AudioClip[0];

    public bool FindExitPoint()
    {
        var exit = FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        exitPoint = exit != null ? exit.entrancePoint : null;
        return exitPoint != null;
    }

    /// <summary>Takes the local player through the door to its exit on the other side.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        if (exitPoint == null && !FindExitPoint()) return;
        var player = GameNetworkManager.Instance.localPlayerController;
        if (player == null) return;
        player.TeleportPlayer(exitPoint.position);
        player.isInsideFactory = isEntranceToBuilding;
        if (entrancePointAudio != null && doorAudios.Length > 0)
            entrancePointAudio.PlayOneShot(doorAudios[Random.Range(0, doorAudios.Length)]);
    }
}

/// <summary>A vent an enemy is assigned to and crawls out of at its spawn time.</summary>
public class EnemyVent : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyTypeIndex;
    public bool occupied;
    public float spawnTime;
    public Transform floorNode;
    public AudioSource ventAudio;
    public AudioLowPassFilter lowPassFilter;
    public AudioClip ventCrawlSFX;
    private bool ventIsOpen;

    public void OpenVentClientRpc()
    {
        if (ventIsOpen) return;
        ventIsOpen = true;
        if (lowPassFilter != null) lowPassFilter.enabled = false;
        if (ventAudio != null && ventCrawlSFX != null) ventAudio.PlayOneShot(ventCrawlSFX);
    }
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
}

public class Turret : NetworkBehaviour
{
}

/// <summary>A spot whose prefab the round spawns as a network object (entrances, vents, ...).</summary>
public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public ItemGroup spawnableItems;
    public float itemSpawnRange;
    public bool spawnUsed;
    public bool spawnedItemsCopyPosition;
    public Transform spawnWithParent;
}

public class RandomMapObject : MonoBehaviour
{
    public List<GameObject> spawnablePrefabs = new List<GameObject>();
    public bool randomizePosition;
    public float spawnRange;
}

[System.Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

[System.Serializable]
public class InteractEventFloat : UnityEvent<float>
{
}

/// <summary>Something a player interacts with: its tips and icons, and the events an interaction fires.</summary>
public class InteractTrigger : NetworkBehaviour
{
    public Sprite hoverIcon;
    public string hoverTip = "Interact";
    public Sprite disabledHoverIcon;
    public string disabledHoverTip = "";
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public float currentCooldownValue;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    /// <summary>The local player interacts: the events fire unless it is disabled or cooling down.</summary>
    public void Interact(Transform playerTransform)
    {
        if (!interactable || (interactCooldown && currentCooldownValue > 0f)) return;
        var player = playerTransform.GetComponent<PlayerControllerB>();
        onInteractEarly?.Invoke(player);
        onInteract?.Invoke(player);
        if (interactCooldown) currentCooldownValue = cooldownTime;
    }

    private void Update()
    {
        if (currentCooldownValue > 0f) currentCooldownValue -= Time.deltaTime;
    }
}

/// <summary>An animated object (a door, a drawer) switched between two states, with a sound for each.</summary>
public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public bool boolValue;
    public string animationString = "open";
    public AudioSource thisAudioSource;
    public AudioClip[] boolTrueAudios = new AudioClip[0];
    public AudioClip[] boolFalseAudios = new AudioClip[0];

    public void SetBoolOnClientOnly(bool setTo)
    {
        boolValue = setTo;
        if (triggerAnimator != null) triggerAnimator.SetBool(animationString, setTo);
        var clips = setTo ? boolTrueAudios : boolFalseAudios;
        if (thisAudioSource != null && clips != null && clips.Length > 0)
            thisAudioSource.PlayOneShot(clips[Random.Range(0, clips.Length)]);
    }
}

/// <summary>A door enemies open when they stand at it long enough (faster for those with a higher openDoorSpeedMultiplier).</summary>
public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isDoorOpened;
    public float enemyDoorMeter;

    private void Update()
    {
        var round = RoundManager.Instance;
        if (round == null || isLocked || isDoorOpened) return;
        foreach (var enemy in round.SpawnedEnemies)
        {
            if (enemy == null || enemy.isEnemyDead || Vector3.Distance(enemy.transform.position, transform.position) > 1.5f) continue;
            enemyDoorMeter += Time.deltaTime * (enemy.enemyType != null ? enemy.enemyType.doorSpeedMultiplier : 1f) * enemy.openDoorSpeedMultiplier;
            if (enemyDoorMeter > 1f)
            {
                enemyDoorMeter = 0f;
                OpenDoorAsEnemy(true);
            }
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenDoorAsEnemy(bool setOpen)
    {
        if (isLocked) return;
        isDoorOpened = setOpen;
        var trigger = GetComponent<AnimatedObjectTrigger>();
        if (trigger != null) trigger.SetBoolOnClientOnly(setOpen);
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
    public int creatureScanID = -1;
}

/// <summary>The clips an animation event plays.</summary>
public class PlayAudioAnimationEvent : MonoBehaviour
{
    public AudioClip[] randomClips = new AudioClip[0];
    public AudioClip[] randomClips2 = new AudioClip[0];
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
    public bool overridingLowPass;
}

/// <summary>A zone that changes the listener's reverb, audio and fog while the player is in it.</summary>
public class AudioReverbTrigger : NetworkBehaviour
{
    public ReverbPreset reverbPreset;
    public int usePreset = -1;
    public switchToAudio[] audioChanges = new switchToAudio[0];
    public bool elevatorTriggerForProps;
    public bool isShipRoom;
    public bool toggleLocalFog;
    public LocalVolumetricFog localFog;
}

public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
    public bool isInsideWater;
    public int audioClipIndex;
    public float movementHinderance = 1.6f;
    public float sinkingSpeedMultiplier = 0.15f;
}

/// <summary>The ship's teleporter; the inverse one sends players to a random spot inside.</summary>
public class ShipTeleporter : NetworkBehaviour
{
    public System.Random shipTeleporterSeed = new System.Random();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetInverseTelePosition()
    {
        var nodes = RoundManager.Instance.insideAINodes;
        if (nodes.Length == 0) return transform.position;
        var node = nodes[shipTeleporterSeed.Next(nodes.Length)];
        return RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(node.transform.position, 10f, default, shipTeleporterSeed);
    }
}

public class ItemDropship : NetworkBehaviour
{
}

/// <summary>
/// The interior's room culling: the tile the target (the camera) stands in and the tiles up to
/// AdjacentTileDepth doorways away are drawn, the rest are not.
/// </summary>
public class AdjacentRoomCullingModified : MonoBehaviour
{
    public int AdjacentTileDepth = 1;
    public Transform TargetOverride;
    private List<Tile> allTiles = new List<Tile>();
    private List<Tile> visibleTiles = new List<Tile>();
    private Tile currentTile;
    private bool dirty;

    protected Transform targetTransform => TargetOverride != null ? TargetOverride : transform;

    private void LateUpdate()
    {
        var dungeon = RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null ? RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon : null;
        if (dungeon == null) return;
        if (!allTiles.SequenceEqual(dungeon.AllTiles))
        {
            allTiles = new List<Tile>(dungeon.AllTiles);
            currentTile = null;
            dirty = true;
        }
        if (currentTile == null || !currentTile.Bounds.Contains(targetTransform.position))
        {
            var found = SearchForNewCurrentTile();
            if (found != null && found != currentTile)
            {
                currentTile = found;
                dirty = true;
            }
        }
        if (!dirty) return;
        dirty = false;
        UpdateVisibleTiles();
        foreach (var tile in allTiles)
        {
            if (tile == null) continue;
            bool visible = currentTile == null || visibleTiles.Contains(tile);
            foreach (var r in tile.GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Tile SearchForNewCurrentTile()
    {
        return allTiles.FirstOrDefault(t => t != null && t.Bounds.Contains(targetTransform.position));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisibleTiles()
    {
        visibleTiles.Clear();
        if (currentTile != null) visibleTiles.Add(currentTile);
        var frontier = new List<Tile>(visibleTiles);
        for (int depth = 0; depth < AdjacentTileDepth; depth++)
        {
            var next = new List<Tile>();
            foreach (var tile in frontier)
                foreach (var door in tile.UsedDoorways)
                {
                    var other = door != null && door.ConnectedDoorway != null ? door.ConnectedDoorway.Tile : null;
                    if (other != null && !visibleTiles.Contains(other) && !next.Contains(other)) next.Add(other);
                }
            visibleTiles.AddRange(next);
            frontier = next;
        }
    }
}
