// Stand-in for the game's held items (the game is not available here): GrabbableObject with its holder, its
// scrap value, its fall to the floor found below it when spawned or dropped, and the hooks an item class
// overrides, and the item classes the plug-in names.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool isInShipRoom;
    public PlayerControllerB playerHeldBy;
    public MeshRenderer mainObjectRenderer;
    public int scrapValue;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public bool hasHitGround;

    public virtual void Start()
    {
        if (itemProperties != null && itemProperties.itemSpawnsOnGround) FallToGround();
        if (mainObjectRenderer == null) mainObjectRenderer = GetComponent<MeshRenderer>();
    }

    // Starts the fall from where it is to the floor below: the nearest surface a ray down meets (the level's
    // colliders, as the game's floor rays take them; its own left out), raised by the item's vertical offset.
    // Both ends are kept in the parent's space. With no floor below, it stays where it is.
    private void FallToGround()
    {
        startFallingPosition = transform.localPosition;
        var floor = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.AllLayers;
        float offset = itemProperties != null ? itemProperties.verticalOffset : 0f, nearest = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(transform.position + Vector3.up * 0.2f, Vector3.down, 80f, mask, QueryTriggerInteraction.Ignore))
            if (hit.distance < nearest && !hit.transform.IsChildOf(transform)) { nearest = hit.distance; floor = hit.point + Vector3.up * offset; }
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
        fallTime = 0f;
        hasHitGround = false;
    }

    /// <summary>Falls from where it was dropped to its floor position while nobody holds it.</summary>
    public virtual void Update()
    {
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 4f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = true;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public virtual void EquipItem()
    {
        isPocketed = false;
        if (mainObjectRenderer != null) mainObjectRenderer.enabled = true;
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
        if (mainObjectRenderer != null) mainObjectRenderer.enabled = false;
    }

    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        playerHeldBy = null;
        if (mainObjectRenderer != null) mainObjectRenderer.enabled = true;
        FallToGround();
    }

    public virtual int GetItemDataToSave()
    {
        return 0;
    }

    public virtual void LoadItemSaveData(int saveData)
    {
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null)
        {
            node.scrapValue = setValueTo;
            node.subText = "Value: $" + setValueTo;
        }
    }
}

/// <summary>The apparatus.</summary>
public class LungProp : GrabbableObject
{
}

public class WalkieTalkie : GrabbableObject
{
    public AudioClip[] stopTransmissionSFX = new AudioClip[0];
    public bool isBeingUsed;

    /// <summary>Plays a clip heard by a walkie-talkie in use on every other walkie-talkie in use.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        var all = FindObjectsOfType<WalkieTalkie>();
        foreach (var sender in all)
        {
            if (!sender.isBeingUsed || Vector3.Distance(sender.transform.position, audioSource.transform.position) > 2f) continue;
            foreach (var receiver in all)
            {
                var speaker = receiver.GetComponent<AudioSource>();
                if (receiver != sender && receiver.isBeingUsed && speaker != null) speaker.PlayOneShot(clip, vol);
            }
            return;
        }
    }
}
