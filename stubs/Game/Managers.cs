// Stand-in for the game's session-wide managers (the game is not available here): GameNetworkManager,
// Terminal, HUDManager, SoundManager, TimeOfDay and IngamePlayerSettings.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class Terminal : NetworkBehaviour
{
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
}
