// Stand-in for the game's StartOfRound (the game is not available here): the session's players, seed, levels
// and ship, the start of a round, the ship's landing and its leaving.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public int randomMapSeed;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public int connectedPlayersAmount;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public float fearLevel;
    public bool fearLevelIncreasing;
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public int collidersAndRoomMaskAndDefault = 1 | (1 << 8) | (1 << 11);
    public Transform elevatorTransform;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public Transform bloodObjectsContainer;
    public AudioListener audioListener;
    public Camera activeCamera;
    public ManualCameraRenderer mapScreen;
    public DissonanceComms voiceChatModule;
    public AudioClip[] creakOpenDoorWooden = new AudioClip[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (currentLevel == null && levels.Length > 0) currentLevel = levels[currentLevelID];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // Fear wears off while nothing is raising it.
        if (fearLevelIncreasing) fearLevelIncreasing = false;
        else if (fearLevel > 0f) fearLevel = Mathf.Max(0f, fearLevel - Time.deltaTime * 0.2f);
    }

    /// <summary>The lever is pulled: the ship leaves orbit and the chosen level is loaded from the map seed.</summary>
    public void StartGame()
    {
        inShipPhase = false;
        shipHasLanded = false;
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
    }

    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
    }

    /// <summary>The ship has landed on the level and its doors open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        shipHasLanded = true;
    }

    /// <summary>The ship is back in orbit: the round's props and enemies go and the ship phase starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = false;
        inShipPhase = true;
        RoundManager.Instance.DespawnPropsAtEndOfRound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }
}
