// Stand-in for the game's player (the game is not available here): GameNetcodeStuff.PlayerControllerB with its
// state, sight, fear, damage, death and dead body, and DeadBodyInfo, the body it leaves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel;
        public Animator playerBodyAnimator;
        public AudioSource movementAudio;
        public AudioSource itemAudio;
        public AudioSource currentVoiceChatAudioSource;
        public List<GameObject> playerBloodPooledObjects = new List<GameObject>();
        public EnemyAI inAnimationWithEnemy;
        public bool inSpecialInteractAnimation;
        public bool inTerminalMenu;
        public bool isClimbingLadder;
        public bool disableSyncInAnimation;
        public bool disableLookInput;
        public bool snapToServerPosition;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public int currentSuitID;
        public bool isCrouching;
        public bool isSprinting;
        public float movementSpeed = 4.6f;
        private int currentBloodIndex;

        /// <summary>Makes this the local player of this machine.</summary>
        public void ConnectClientToPlayerObject()
        {
            isPlayerControlled = true;
            GameNetworkManager.Instance.localPlayerController = this;
            StartOfRound.Instance.localPlayerController = this;
        }

        /// <summary>True when pos is within range, inside the camera's view cone (or within proximityAwareness) and not behind a wall.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            if (layerMask == -1) layerMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            var eye = gameplayCamera != null ? gameplayCamera.transform : transform;
            float distance = Vector3.Distance(eye.position, pos);
            if (distance >= range) return false;
            if (Vector3.Angle(eye.forward, pos - eye.position) >= width && distance >= proximityAwareness) return false;
            return !Physics.Linecast(eye.position, pos, layerMask, QueryTriggerInteraction.Ignore);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            fallValue = 0f;
            fallValueUncapped = 0f;
            takingFallDamage = false;
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            // Only health changes here: hasDamageSFX, callRPC and fallDamage are ignored, while
            // the game uses them for the hurt sound, for syncing the damage to other clients and
            // for fall-damage handling.
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            // Death in this stub only sets state and spawns the body, and setOverrideDropItems is
            // ignored; the game also drops the held items and tells the other clients.
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            inSpecialInteractAnimation = false;
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation, null, positionOffset);
        }

        /// <summary>Drops the ragdoll of the given death animation where the player died.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default)
        {
            var ragdolls = StartOfRound.Instance.playerRagdolls;
            if (ragdolls.Count == 0) return;
            Vector3 at = (overridePosition != null ? overridePosition.position : deadPlayerController.transform.position) + positionOffset;
            var body = Instantiate(ragdolls[Mathf.Clamp(deathAnimation, 0, ragdolls.Count - 1)], at, deadPlayerController.transform.rotation);
            var info = body.GetComponent<DeadBodyInfo>();
            deadPlayerController.deadBody = info;
            if (info == null) return;
            info.playerScript = deadPlayerController;
            info.playerObjectId = playerId;
            info.causeOfDeath = (CauseOfDeath)causeOfDeath;
            foreach (var part in info.bodyParts)
                if (part != null) part.velocity = bodyVelocity;
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            var round = StartOfRound.Instance;
            if (onlyGoUp && targetFearLevel < round.fearLevel) return;
            round.fearLevel = targetFearLevel;
            round.fearLevelIncreasing = true;
        }

        public void IncreaseFearLevelOverTime(float amountMultiplier = 1f, float cap = 1f)
        {
            var round = StartOfRound.Instance;
            round.fearLevelIncreasing = true;
            if (round.fearLevel <= cap) round.fearLevel = Mathf.Min(cap, round.fearLevel + Time.deltaTime * amountMultiplier);
        }
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public bool deactivated;
    public bool isInShip;
    public GrabbableObject grabBodyObject;
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public bool matchPositionExactly;
    public bool bodyBleedingHeavily;
    public GameObject[] bodyBloodDecals = new GameObject[0];
    public ParticleSystem bloodSplashParticle;
    public AudioSource playAudioOnDeath;

    private void LateUpdate()
    {
        // A body held by something follows what holds it, by the attached limb.
        if (attachedTo == null || attachedLimb == null) return;
        // Without matchPositionExactly the stub leaves the limb where physics puts it, whereas the
        // game still pulls it toward attachedTo.
        if (matchPositionExactly)
            attachedLimb.transform.position = attachedTo.position;
    }
}
