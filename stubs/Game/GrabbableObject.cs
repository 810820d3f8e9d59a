// Stand-in for the game's held items (the game is not available here): GrabbableObject and the item classes
// the plug-in names.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isPocketed;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
}

public class LungProp : GrabbableObject
{
}

public class WalkieTalkie : GrabbableObject
{
}
