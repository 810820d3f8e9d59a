// Stand-in for the game's StartOfRound (the game is not available here): the session's players, seed and
// ship, and the ship's landing and leaving.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public int randomMapSeed;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public bool inShipPhase = true;
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public int connectedPlayersAmount;
    public int collidersAndRoomMaskAndDefault = 1 | (1 << 8) | (1 << 11);
    public Transform elevatorTransform;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public Transform bloodObjectsContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }
}
