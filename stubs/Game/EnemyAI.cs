// Stand-in for the game's enemies (the game is not available here): EnemyAI's state, its interval loop (which
// hands its destination to its NavMeshAgent, which walks there each frame), searches and senses, and the enemy
// classes the plug-in names with the fields it reads.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public AudioClip dieSFX;
    public Transform eye;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public float AIIntervalTime = 0.2f;
    public float updateDestinationInterval;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public float stunNormalizedTimer;
    public float openDoorSpeedMultiplier = 1f;
    public bool useSecondaryAudiosOnAnimatedObjects;
    public float syncMovementSpeed = 0.22f;
    public float updatePositionThreshold = 1f;
    public Vector3 serverPosition;
    public GameObject[] allAINodes = new GameObject[0];
    public AISearchRoutine currentSearch = new AISearchRoutine();
    public NavMeshPath path1;
    private Coroutine searchCoroutine;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        if (creatureAnimator == null) creatureAnimator = GetComponentInChildren<Animator>();
        path1 = new NavMeshPath();
        serverPosition = transform.position;
        SetEnemyOutside(isOutside);
        if (enemyBehaviourStates.Length > 0) currentBehaviourState = enemyBehaviourStates[currentBehaviourStateIndex];
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this))
            RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    /// <summary>Counts down to the next AI interval, which sets the agent's destination (the agent walks to it each frame).</summary>
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime / Mathf.Max(0.01f, enemyType != null ? enemyType.stunTimeMultiplier : 1f));
        if (IsOwner)
        {
            serverPosition = transform.position;
            if (updateDestinationInterval >= 0f)
            {
                updateDestinationInterval -= Time.deltaTime;
            }
            else
            {
                DoAIInterval();
                updateDestinationInterval = AIIntervalTime;
            }
        }
    }

    public virtual void DoAIInterval()
    {
        if (inSpecialAnimation || agent == null || !agent.enabled || !agent.isOnNavMesh) return;
        if (movingTowardsTargetPlayer && targetPlayer != null)
            destination = RoundManager.Instance.GetNavMeshPosition(targetPlayer.transform.position, default, 2.7f);
        if (moveTowardsDestination) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    /// <summary>
    /// In this stub it only records the current position in serverPosition. Nothing goes over the
    /// network, unlike the game, which sends the enemy's position to the other clients.
    /// </summary>
    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        if (currentBehaviourStateIndex == stateIndex) return;
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        if (stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length) currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            position = RoundManager.Instance.GetNavMeshPosition(position, default, 1.75f);
            path1 = new NavMeshPath();
            if (agent == null || !agent.CalculatePath(position, path1)) return false;
            if (path1.status == NavMeshPathStatus.PathPartial || path1.status == NavMeshPathStatus.PathInvalid) return false;
        }
        movingTowardsTargetPlayer = false;
        destination = RoundManager.Instance.GetNavMeshPosition(position, default, 2.7f);
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        targetPlayer = playerScript;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        var round = RoundManager.Instance;
        allAINodes = round == null ? new GameObject[0] : outside ? round.outsideAINodes : round.insideAINodes;
    }

    /// <summary>Walks from node to node of the AI nodes nearest the start, visiting each once, until stopped.</summary>
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch, true);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.currentSearchStartPosition = startOfSearch;
        currentSearch.unsearchedNodes = allAINodes.Where(n => n != null && Vector3.Distance(n.transform.position, startOfSearch) <= currentSearch.searchWidth).ToList();
        currentSearch.inProgress = true;
        searchCoroutine = StartCoroutine(CurrentSearchCoroutine());
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        if (searchCoroutine != null && search == currentSearch) StopCoroutine(searchCoroutine);
        searchCoroutine = null;
        search.inProgress = false;
        if (clear)
        {
            search.unsearchedNodes.Clear();
            search.currentTargetNode = null;
            search.nodesEliminatedInCurrentSearch = 0;
        }
    }

    private IEnumerator CurrentSearchCoroutine()
    {
        var search = currentSearch;
        while (search.inProgress && search.unsearchedNodes.Count > 0)
        {
            var node = search.unsearchedNodes.OrderBy(n => n == null ? float.MaxValue : Vector3.Distance(transform.position, n.transform.position)).First();
            search.unsearchedNodes.Remove(node);
            search.nodesEliminatedInCurrentSearch++;
            if (node == null || !SetDestinationToPosition(node.transform.position, true)) continue;
            search.currentTargetNode = node;
            while (search.inProgress && Vector3.Distance(transform.position, destination) > search.searchPrecision)
                yield return new WaitForSeconds(AIIntervalTime);
        }
        search.inProgress = false;
        search.searchRoutineFinished = true;
    }

    public Transform ChooseClosestNodeToPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0)
    {
        var sorted = allAINodes.Where(n => n != null).OrderBy(n => Vector3.Distance(pos, n.transform.position)).ToList();
        for (int i = offset; i < sorted.Count; i++)
        {
            if (!SetDestinationToPosition(sorted[i].transform.position, true)) continue;
            return sorted[i].transform;
        }
        return null;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkBothInsideAndOutside = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead || playerScript.inAnimationWithEnemy != null) return false;
        if (!overrideInsideFactoryCheck && !checkBothInsideAndOutside && playerScript.isInsideFactory == isOutside) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return true;
    }

    /// <summary>True when the position is within range, inside the view cone (or within proximityAwareness) and not behind a wall.</summary>
    public bool CheckLineOfSightForPosition(Vector3 position, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        var from = overrideEye != null ? overrideEye : eye != null ? eye : transform;
        float distance = Vector3.Distance(from.position, position);
        if (distance >= range) return false;
        if (Physics.Linecast(from.position, position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
        return Vector3.Angle(from.forward, position - from.position) < width || distance < proximityAwareness;
    }

    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB closest = null;
        float best = float.MaxValue;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(player)) continue;
            Vector3 head = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.6f;
            if (!CheckLineOfSightForPosition(head, width, range, proximityAwareness)) continue;
            float d = Vector3.Distance(transform.position, head);
            if (d < best - bufferDistance)
            {
                best = d;
                closest = player;
            }
        }
        return closest;
    }

    /// <summary>The player a collider belongs to, when this enemy may touch them now.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f) return null;
        var player = other.GetComponent<PlayerControllerB>();
        if (player == null || player != GameNetworkManager.Instance.localPlayerController) return null;
        if (!PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck)) return null;
        return player;
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public virtual void CancelSpecialAnimationWithPlayer()
    {
        if (inSpecialAnimationWithPlayer != null)
        {
            inSpecialAnimationWithPlayer.inSpecialInteractAnimation = false;
            inSpecialAnimationWithPlayer.inAnimationWithEnemy = null;
            inSpecialAnimationWithPlayer = null;
        }
        inSpecialAnimation = false;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead) return;
        KillEnemy(overrideDestroy || (enemyType != null && !enemyType.canDie));
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        CancelSpecialAnimationWithPlayer();
        StopSearch(currentSearch, true);
        if (destroy)
        {
            RoundManager.Instance?.SpawnedEnemies.Remove(this);
            Destroy(gameObject);
            return;
        }
        isEnemyDead = true;
        if (creatureSFX != null && dieSFX != null) creatureSFX.PlayOneShot(dieSFX);
        if (creatureAnimator != null) creatureAnimator.SetBool("Stunned", false);
        if (agent != null) agent.enabled = false;
    }
}

[System.Serializable]
public class AISearchRoutine
{
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
    public Vector3 currentSearchStartPosition;
    public int nodesEliminatedInCurrentSearch;
    public bool inProgress;
    public bool searchRoutineFinished;
    public float searchWidth = 200f;
    public float searchPrecision = 5f;
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;

    private void OnTriggerStay(Collider other)
    {
        if (mainScript != null && other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
    }
}

/// <summary>The masked: roams searching for players, chases the one it sees, and kills on contact.</summary>
public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public Transform animationContainer;
    public AISearchRoutine searchForPlayers = new AISearchRoutine();
    private Ray playerRay;
    private List<int> playersKilled = new List<int>();
    private float stopAndStareTimer;
    private float lostLOSTimer;
    private bool running;
    private float staminaTimer;
    private bool runningRandomly;
    private bool lostPlayerInChase;
    private bool handsOut;

    public override void Start()
    {
        base.Start();
        skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        if (creatureAnimator != null) creatureAnimator.SetBool("Running", running);
        stopAndStareTimer -= Time.deltaTime;
        if (running || runningRandomly)
        {
            staminaTimer -= Time.deltaTime * 0.05f;
            if (staminaTimer <= 0f) { running = false; runningRandomly = false; staminaTimer = 0f; }
        }
        else if (staminaTimer < 5f) staminaTimer += Time.deltaTime * 0.2f;
        if (agent != null) agent.speed = inSpecialAnimation ? 0f : stopAndStareTimer >= 0f ? 0f : running || runningRandomly ? 7f : 3.8f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead) return;
        switch (currentBehaviourStateIndex)
        {
            case 0:
                // Having lost its target, it searches from where it last saw them.
                if (!searchForPlayers.inProgress)
                    StartSearch(lostPlayerInChase && targetPlayer != null ? targetPlayer.transform.position : transform.position, searchForPlayers);
                var seen = CheckLineOfSightForClosestPlayer();
                if (seen != null)
                {
                    LookAtPlayerServerRpc((int)seen.playerClientId);
                    SetMovingTowardsTargetPlayer(seen);
                    SwitchToBehaviourState(1);
                }
                break;
            case 1:
                if (searchForPlayers.inProgress) StopSearch(searchForPlayers);
                if (!PlayerIsTargetable(targetPlayer))
                {
                    LosePlayer();
                    break;
                }
                if (CheckLineOfSightForPosition(targetPlayer.transform.position + Vector3.up * 1.6f, 60f, 60, 3f))
                {
                    lostLOSTimer = 0f;
                    lostPlayerInChase = false;
                    runningRandomly = false;
                    if (!running && staminaTimer >= 5f && Vector3.Distance(transform.position, targetPlayer.transform.position) > 8f)
                        SetRunningServerRpc(true);
                }
                else
                {
                    lostLOSTimer += AIIntervalTime;
                    if (lostLOSTimer > 10f) LosePlayer();
                }
                break;
        }
    }

    // A chase lost while running goes on at a run, searching.
    private void LosePlayer()
    {
        lostPlayerInChase = true;
        runningRandomly = running;
        movingTowardsTargetPlayer = false;
        SwitchToBehaviourState(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        if (currentBehaviourStateIndex == 0 && noiseLoudness > 0.5f && !inSpecialAnimation)
            SetDestinationToPosition(noisePosition, true);
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        var player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
        if (player == null) return;
        inSpecialAnimation = true;
        inSpecialAnimationWithPlayer = player;
        player.inSpecialInteractAnimation = true;
        player.inAnimationWithEnemy = this;
        playerRay = new Ray(player.transform.position + Vector3.up * 0.6f, player.transform.forward);
        StartCoroutine(killAnimation());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator killAnimation()
    {
        var victim = inSpecialAnimationWithPlayer;
        if (victim == null)
        {
            FinishKillAnimation(false);
            yield break;
        }
        transform.position = playerRay.GetPoint(0.7f);
        yield return new WaitForSeconds(1f);
        victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation, 4);
        if (IsServer) playersKilled.Add((int)victim.playerClientId);
        FinishKillAnimation(true);
    }

    public void FinishKillAnimation(bool killedPlayer = false)
    {
        if (inSpecialAnimationWithPlayer != null)
        {
            inSpecialAnimationWithPlayer.inSpecialInteractAnimation = false;
            inSpecialAnimationWithPlayer.inAnimationWithEnemy = null;
            inSpecialAnimationWithPlayer.disableSyncInAnimation = false;
            inSpecialAnimationWithPlayer.disableLookInput = false;
        }
        inSpecialAnimationWithPlayer = null;
        inSpecialAnimation = false;
        if (killedPlayer)
        {
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            SwitchToBehaviourState(0);
        }
        if (creatureAnimator != null) creatureAnimator.SetBool("killing", false);
    }

    /// <summary>
    /// Unlike the game, where this is a server RPC, this stub has no ServerRpc attribute, so
    /// Netcode for GameObjects sends nothing to the server. It runs at once on whichever peer calls
    /// it. Only that peer starts the two-second stare and turns to face the player.
    /// </summary>
    public void LookAtPlayerServerRpc(int playerId)
    {
        var player = StartOfRound.Instance.allPlayerScripts[playerId];
        stopAndStareTimer = 2f;
        transform.LookAt(player.transform.position);
        transform.eulerAngles = new Vector3(0f, transform.eulerAngles.y, 0f);
    }

    /// <summary>
    /// Unlike the game, where this is a server RPC, this stub has no ServerRpc attribute, so it
    /// runs only on the caller. The running flag and the animator change on that peer alone and are
    /// not sent to other peers.
    /// </summary>
    public void SetRunningServerRpc(bool running)
    {
        this.running = running;
        runningRandomly = false;
        if (creatureAnimator != null) creatureAnimator.SetBool("Running", running);
    }

    /// <summary>Dresses the body in the suit of the unlockable at suitId.</summary>
    public void SetSuit(int suitId)
    {
        var suit = StartOfRound.Instance.unlockablesList.unlockables[suitId].suitMaterial;
        skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (var r in skinnedMeshRenderers) r.material = suit;
    }

    /// <summary>Moves the masked to a position (through an entrance) and sets which side of it it is on.</summary>
    private void TeleportMaskedEnemyAndSync(Vector3 pos, bool setOutside)
    {
        if (agent != null && agent.isOnNavMesh) agent.Warp(pos);
        else transform.position = pos;
        serverPosition = pos;
        SetEnemyOutside(setOutside);
    }
}

/// <summary>The Bracken: its rig, eye and sounds, which the plug-in borrows; seen by the local player while it hunts, it evades.</summary>
public class FlowermanAI : EnemyAI
{
    public Transform animationContainer;
    public AudioClip crackNeckSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (isEnemyDead || currentBehaviourStateIndex != 0) return;
        var local = GameNetworkManager.Instance.localPlayerController;
        if (local != null && local.HasLineOfSightToPosition(transform.position + Vector3.up * 1f, 30f))
            SwitchToBehaviourState(1);
    }
}

/// <summary>The Thumper, whose sounds the plug-in borrows.</summary>
public class CrawlerAI : EnemyAI
{
    public AudioClip[] hitWallSFX = new AudioClip[0];
    public AudioClip[] longRoarSFX = new AudioClip[0];
}

/// <summary>The giant kiwi, whose footsteps the plug-in borrows.</summary>
public class GiantKiwiAI : EnemyAI
{
    public AudioClip[] footstepBassSFX = new AudioClip[0];
}

public class JesterAI : EnemyAI
{
}

public class DressGirlAI : EnemyAI
{
}

public class CentipedeAI : EnemyAI
{
}
