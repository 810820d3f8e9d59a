// Stand-in for the game's session-wide managers (the game is not available here): GameNetworkManager,
// Terminal, HUDManager, SoundManager, TimeOfDay, IngamePlayerSettings and the ship's map screen.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public bool isHostingGame;
    public bool isDisconnecting;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        isHostingGame = NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
    }

    /// <summary>Leaves the session: the network stops and the session's objects are torn down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        if (isDisconnecting) return;
        isDisconnecting = true;
        if (StartOfRound.Instance != null) Destroy(StartOfRound.Instance.gameObject);
        if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
        isDisconnecting = false;
    }
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
    public Item[] buyableItemsList = new Item[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (terminalNodes == null) terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public AudioSource UIAudio;
    public string[] controlTipLines = new string[0];
    public string tipHeaderText;
    public string tipBodyText;
    public float cameraShake;
    [SerializeField] private AudioClip[] tipsSFX = new AudioClip[0];
    [SerializeField] private AudioClip[] warningSFX = new AudioClip[0];
    private readonly HashSet<string> shownTips = new HashSet<string>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Shows a tip on the HUD with its sound; a saved tip (useSave) is shown once per prefsKey this session.</summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // Shown keys are kept in memory only, so a saved tip shows again after a restart; the game
        // keeps them in its save data across sessions.
        if (useSave && !shownTips.Add(prefsKey)) return;
        tipHeaderText = headerText;
        tipBodyText = bodyText;
        var sounds = isWarning ? warningSFX : tipsSFX;
        if (UIAudio != null && sounds != null && sounds.Length > 0)
            UIAudio.PlayOneShot(sounds[Random.Range(0, sounds.Length)], 1f);
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        // holdingItem and itemProperties are ignored in this stub; in the game a held item puts
        // its own drop line at the top of the tips.
        controlTipLines = allLines ?? new string[0];
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        switch (shakeType)
        {
            case ScreenShakeType.Small: cameraShake = 0.25f; break;
            case ScreenShakeType.Big: cameraShake = 0.5f; break;
            case ScreenShakeType.Long: cameraShake = 0.75f; break;
            case ScreenShakeType.VeryStrong: cameraShake = 1f; break;
        }
    }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }

    public AudioSource ambienceAudio;

    private void Awake()
    {
        Instance = this;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public float lengthOfHours = 100f;
    public ParticleSystem waterSplashParticle;
    public ParticleSystem waterSplashParticleSmall;

    private void Awake()
    {
        Instance = this;
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }

    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera mapCamera;
}
