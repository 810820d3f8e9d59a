// Stand-in for the game's level objects (the game is not available here): entrances, vents, triggers, doors,
// scan nodes, audio zones, spawners and the interior culling, with the fields the game gives them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

public class EnemyVent : NetworkBehaviour
{
    public Transform floorNode;
    private bool ventIsOpen;
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
}

public class Turret : NetworkBehaviour
{
}

public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public int spawnableItems;
    public float itemSpawnRange;
    public bool spawnedItemsCopyPosition;
    public bool spawnWithParent;
}

public class RandomMapObject : MonoBehaviour
{
    public List<GameObject> spawnablePrefabs = new List<GameObject>();
}

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Interact";
    public string disabledHoverTip = "";
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
}

public class DoorLock : NetworkBehaviour
{
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int creatureScanID = -1;
}

public class PlayAudioAnimationEvent : MonoBehaviour
{
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
    public bool overridingLowPass;
}

public class AudioReverbTrigger : NetworkBehaviour
{
    public ReverbPreset reverbPreset;
    public int usePreset = -1;
    public bool elevatorTriggerForProps;
    public bool isShipRoom;
    public bool toggleLocalFog;
}

public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
    public bool isInsideWater;
}

public class ShipTeleporter : NetworkBehaviour
{
}

public class ItemDropship : NetworkBehaviour
{
}

public class AdjacentRoomCullingModified : MonoBehaviour
{
    private bool dirty;
}

public class ManualCameraRenderer : NetworkBehaviour
{
}
