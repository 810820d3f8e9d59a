// Stand-in for the game's player (the game is not available here): GameNetcodeStuff.PlayerControllerB and the
// dead body it leaves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public int currentSuitID;
        public bool isCrouching;
        public bool isSprinting;
        public float movementSpeed = 4.6f;
        private int currentBloodIndex;
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public bool deactivated;
    public bool isInShip;
}
