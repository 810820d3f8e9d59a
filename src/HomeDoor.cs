/*
 * Runs the level's openable doors, cabinets, lockers, drawers and bifold doors, and keeps their
 * open state in step for every player over Netcode named messages. Start reads the object's name
 * to pick the kind, builds an audio source and one InteractTrigger per interact child, and files
 * the door in a static table under an id hashed from its world position, so every machine finds
 * the same door from a message. A press or a nearby enemy goes through Request, which applies the
 * change locally and then either broadcasts it (host) or asks the host, whose handler runs Request
 * again to broadcast. Update eases the hinge toward the target and, on the host or offline, scans
 * for enemies that open, knock on or barge through a closed door. Open and close sounds are
 * borrowed from the game's own door triggers by static searches whose results every door shares.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BackroomsLevel0
{
    // A door you can open by hand: press E on it, and every player sees it swing at once.
    //
    // The request goes to the host, who sets it for everyone.
    internal sealed class HomeDoor : MonoBehaviour
    {
        /// <summary>
        /// The child that turns or, for a drawer, slides; Update does nothing at all without it,
        /// not even the enemy scan.
        /// </summary>
        public const string HingeName = "Hinge";
        // Bifold doors: the second leaf.
        public const string Leaf2Name = "Leaf2Pivot";
        /// <summary>
        /// Update scales this by the eased 0..1 progress: leaf 1 turns by minus that angle and leaf
        /// 2 by twice it.
        /// </summary>
        const float BifoldAngle = 84f;     // each bifold leaf stops here, folded back
        // The object (empty child) carrying the InteractTrigger that opens it.
        public const string InteractName = "DoorInteract";
        // The frame lever children.
        public const string LeverName = "Lever";
        // Cabinet doors carry this name prefix.
        public const string CabinetPrefix = "CabinetDoor";
        // A locker door swings faster and plays the vanilla locker sounds.
        public const string LockerPrefix = "CabinetDoorLocker";
        // A dresser drawer slides out and clunks open and shut.
        public const string DrawerPrefix = "CabinetDoorDrawer";
        /// <summary>
        /// Apply multiplies this by swingSign, so a left-handed door's open target is -95 and a
        /// right-handed one's +95.
        /// </summary>
        const float OpenAngle = 95f;
        const float CabinetAngle = 105f;
        const float Speed = 220f;          // degrees per second
        const float EnemyReach = 2.4f;     // a door opens when an enemy comes this close
        /// <summary>
        /// These names must match on every machine; EnsureHandlers registers them. The request and
        /// set payloads are id, open and side; the knock payload is id, enemy id and take.
        /// </summary>
        const string ReqMsg = "BR_DoorReq";
        const string SetMsg = "BR_DoorSet";
        const string KnockMsg = "BR_DoorKnock";
        const float KnockChance = 0.45f;   // the enemy taps players out first 45% of the time
        const float KnockSeconds = 2.6f;   // two knocks, then it opens

        /// <summary>
        /// Static and shared by every door: position id to door. The message handlers look doors up
        /// here and ignore any id they don't find.
        /// </summary>
        static readonly Dictionary<int, HomeDoor> doors = new Dictionary<int, HomeDoor>();
        Transform hinge;
        AudioSource src;
        InteractTrigger trigger;
        readonly List<InteractTrigger> triggers = new List<InteractTrigger>();
        /// <summary>
        /// Current and goal position: degrees for a swinging door, 0..1 progress for a drawer or
        /// bifold. A target of 0 means closed.
        /// </summary>
        float angle;
        float target;
        bool slam;                  // the door is slamming open (a barge), not opening normally
        float knockOpenAt = -1f;    // an enemy knocked and didn't run off: open when this passes
        /// <summary>
        /// The next time the enemy scan may run; Start offsets it randomly so that doors don't all
        /// scan on the same frame.
        /// </summary>
        float nextScan;
        int id;
        /// <summary>
        /// Counts sounds played by this door and feeds the random seeds, so back-to-back sounds
        /// pick different pitches and clips.
        /// </summary>
        int sounds;
        bool cabinet;
        bool locker;
        bool drawer;
        readonly static AudioClip[] knockClips = new AudioClip[KnockTakes];
        float swingSign = -1f;   // a right-handed door's leaves swing from the other pivot
        Transform leaf2;
        bool steel;
        bool gate;               // a barred gate: snappier than a steel door
        float leverT = 1f;       // progress of the frame lever's flip (>=1: idle)
        /// <summary>
        /// A door is bifold exactly when Start found a Leaf2Pivot child.
        /// </summary>
        bool Bifold => leaf2 != null;
        /// <summary>
        /// The hinge's closed local position; a drawer's slide is added to it.
        /// </summary>
        Vector3 hingeBase;
        Transform[] levers;

        // How far a drawer slides out, in metres.
        public float Travel = 0.45f;

        // The game's own hover arrow and its disabled-state icon - borrowed once from any
        // existing InteractTrigger, reused by every door we make.
        static Sprite hoverIcon, disabledHoverIcon;

        // Hooks set elsewhere: whether an enemy always barges through doors, and a callback
        // whenever a barge slams a door open.
        internal static Func<EnemyAI, bool> AlwaysBarges;
        /// <summary>
        /// Called with the door position and its audio source; Apply catches and logs anything it
        /// throws, so the door still finishes opening.
        /// </summary>
        internal static Action<Vector3, AudioSource> Barged;
        /// <summary>
        /// Used instead of EnemyReach for enemies that barge, so they act from farther away.
        /// </summary>
        const float BargeReach = 3.6f;

        /// <summary>
        /// Sizes the clip cache and the random take range; take n loads knock_(n+1).wav.
        /// </summary>
        const int KnockTakes = 8;

        // Sounds borrowed from the vanilla game's own doors.
        static AudioClip[] openClips, closeClips;
        /// <summary>
        /// Each clip array stays null until its search finds one, and PlaySound checks for that
        /// before using it.
        /// </summary>
        static AudioClip[] steelOpen, steelClose;
        static AudioClip[] drawerOpen, drawerClose;
        /// <summary>
        /// Once set, FindDrawerSounds returns at once, even if its one search found nothing.
        /// </summary>
        static bool drawerSearched;

        // The vanilla Manor dresser, if known - its sounds and slide speed are used for our drawers.
        internal static AnimatedObjectTrigger MansionDrawer;
        static AudioClip[] lockerOpen, lockerClose;
        static bool lockerSearched;
        /// <summary>
        /// Defaults, overwritten by the volume and range of whichever game audio source the sounds
        /// came from.
        /// </summary>
        static float vanillaVolume = 1f, vanillaMax = 20f;
        static float steelVolume = 1f, steelMax = 20f;
        static float drawerVolume = 0.8f, drawerMax = 10f, drawerRate = 2.6f;
        static float lockerVolume = 0.8f;

        /// <summary>
        /// The manager that the handlers were last registered on. Comparing against it lets a new
        /// manager get the handlers again.
        /// </summary>
        static CustomMessagingManager registeredOn;

        void Start()
        {
            hinge = transform.Find(HingeName);
            // Each right-handed prefix is listed on its own: "CabinetDoorR" doesn't match
            // "CabinetDoorLockerR", whose twelfth letter is L.
            if (name.StartsWith("SteelDoorR") || name.StartsWith("CabinetDoorR") || name.StartsWith("CabinetDoorLockerR"))
                // A right-handed door swings the other way.
                swingSign = 1f;
            // The prefixes overlap. A locker or a drawer also starts with CabinetDoor, so it is a
            // cabinet too: low audio, short range, the cabinet angle and no enemy opening.
            cabinet = name.StartsWith(CabinetPrefix);
            locker = name.StartsWith(LockerPrefix);
            drawer = name.StartsWith(DrawerPrefix);
            // Includes inactive children and keeps only the first match.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == Leaf2Name) { leaf2 = t; break; }
            steel = name.StartsWith("SteelDoor") || name.Contains("BlastDoor");
            gate = name.StartsWith("BR_Gate");
            // Drawers slide relative to this stored position, so it is taken before any movement.
            if (hinge != null) hingeBase = hinge.localPosition;
            var lv = new List<Transform>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == LeverName) lv.Add(t);
            levers = lv.ToArray();

            // Created as a child so that sounds follow the door and can be placed by height.
            GameObject audioGo = new GameObject("DoorAudio") { layer = 0 };
            audioGo.transform.SetParent(transform, false);
            // A cabinet's sounds come from low down, a door's from standing height.
            audioGo.transform.localPosition = new Vector3(0f, cabinet ? 0.6f : 1.6f, 0f);
            src = audioGo.AddComponent<AudioSource>();
            // Fully 3D with no doppler shift. PlaySound and PlayKnock later change the range and
            // volume for each sound.
            src.spatialBlend = 1f;
            src.minDistance = 2f;
            src.maxDistance = cabinet ? 9f : 18f;
            src.volume = 0.7f;
            src.priority = 150;
            src.dopplerLevel = 0f;
            // Let walls muffle the door.
            AudioOcclusion.Add(audioGo, false, false);

            // Match the tile's hum mixer group.
            DunGen.Tile tile = GetComponentInParent<DunGen.Tile>();
            // The mixer group is copied only when the enclosing tile has a "Hum" child carrying an
            // AudioSource; otherwise the default output stays.
            Transform hum = tile != null ? tile.transform.Find("Hum") : null;
            AudioSource vanilla;
            if (hum != null && hum.TryGetComponent(out vanilla))
                src.outputAudioMixerGroup = vanilla.outputAudioMixerGroup;

            // Computed once, here. Host and clients get the same id only if the door stands at the
            // same position on each when Start runs.
            id = Id(transform.position);
            nextScan = Time.time + UnityEngine.Random.Range(0f, 0.25f);
            // A second door whose position hashes to the same id replaces the first in the table.
            doors[id] = this;

            SetupTrigger();
            EnsureHandlers();
        }

        /// <summary>
        /// The identity check keeps a door whose entry was taken over from removing the newer
        /// door's entry.
        /// </summary>
        void OnDestroy()
        {
            if (doors.TryGetValue(id, out HomeDoor d) && d == this) doors.Remove(id);
        }

        /// <summary>
        /// Snaps each axis to a 5 cm grid, scales it by a large constant and XORs the three; int
        /// multiplication wraps silently. For example, x = 1.02 gives round(20.4) = 20, and so does
        /// 1.01, so doors within about 2.5 cm per axis collide.
        /// </summary>
        static int Id(Vector3 p)
            => Mathf.RoundToInt(p.x * 20f) * 73856093 ^ Mathf.RoundToInt(p.y * 20f) * 19349663
               ^ Mathf.RoundToInt(p.z * 20f) * 83492791;

        /// <summary>
        /// A door with several interact zones, such as one on each face, gets a trigger on every
        /// one.
        /// </summary>
        void SetupTrigger()
        {
            // Every DoorInteract child gets its own trigger.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == InteractName) SetupTrigger(t);
        }

        void SetupTrigger(Transform zone)
        {
            // The trigger field ends up holding the last trigger made; the list holds all of them,
            // and it is the list that Apply updates.
            trigger = zone.gameObject.AddComponent<InteractTrigger>();
            triggers.Add(trigger);

            // The game-wide search runs only until an icon has been found; after that the static
            // copy is reused.
            if (hoverIcon == null)
                foreach (InteractTrigger it in Object.FindObjectsOfType<InteractTrigger>())
                    if (it != trigger && it.hoverIcon != null) { hoverIcon = it.hoverIcon; disabledHoverIcon = it.disabledHoverIcon; break; }
            if (hoverIcon != null)
            {
                trigger.hoverIcon = hoverIcon;
                trigger.disabledHoverIcon = disabledHoverIcon;
            }
            trigger.hoverTip = cabinet ? "Open : [E]" : "Open door : [E]";
            trigger.disabledHoverTip = "";
            trigger.interactable = true;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = false;
            // Presses closer together than 0.35 s are ignored by the trigger.
            trigger.interactCooldown = true;
            trigger.cooldownTime = 0.35f;

            // Fresh events for the trigger added at runtime.
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();

            // Only onInteract gets a listener; the other events are instances with nothing
            // attached.
            trigger.onInteract.AddListener(OnPlayerInteract);
        }

        /// <summary>
        /// Toggles the door. side is +1 when the player stands on the door's forward side and -1
        /// otherwise, but Apply only looks at its size, so a press never counts as a barge.
        /// </summary>
        void OnPlayerInteract(PlayerControllerB player)
        {
            float dot = Vector3.Dot(player.transform.position - transform.position, transform.forward);
            float side = dot >= 0f ? 1f : -1f;
            Request(!IsOpen, side);
        }

        /// <summary>
        /// Drawers and bifolds open to 1 and swinging doors to ±95 or ±105, so any non-zero target
        /// means open.
        /// </summary>
        bool IsOpen => !Mathf.Approximately(target, 0f);

        /// <summary>
        /// Applies first so the presser sees the door move at once. A host then broadcasts the set;
        /// a client asks the host, whose OnRequest calls Request there, which applies and
        /// broadcasts in turn. When that broadcast returns to the client, Apply finds the target
        /// unchanged and returns.
        /// </summary>
        void Request(bool open, float side)
        {
            Apply(open, side);

            NetworkManager nm = NetworkManager.Singleton;
            // With no running network, as offline, the change stays local.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;

            // 16 bytes is room for the 9-byte payload (4 for the id, 1 for open, 4 for side).
            using (FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(open);
                w.WriteValueSafe(side);
                if (nm.IsServer)
                    nm.CustomMessagingManager.SendNamedMessageToAll(SetMsg, w);
                else
                    nm.CustomMessagingManager.SendNamedMessage(ReqMsg, NetworkManager.ServerClientId, w);
            }
        }

        /// <summary>
        /// Picks the goal. A left wooden door gives -1 × 95 = -95, a right cabinet +105, and a
        /// drawer or bifold 1; closing gives 0.
        /// </summary>
        void Apply(bool open, float side)
        {
            // A side beyond 1.5 marks a barge: the door slams open. A drawer or bifold runs
            // from 0 to 1; a swinging door to its open angle.
            bool bargeSlam = open && Mathf.Abs(side) > 1.5f;
            float t = open
                ? (drawer || Bifold ? 1f : swingSign * (cabinet ? CabinetAngle : OpenAngle))
                : 0f;
            // Repeating the current goal plays no sound, restarts no lever and fires no hook.
            if (Mathf.Approximately(t, target)) return;
            bool wasOpen = IsOpen;
            target = t;
            if (open != wasOpen)
            {
                // slam is chosen only when the state flips; closing always clears it, because
                // bargeSlam needs open.
                slam = bargeSlam;
                PlaySound(open);
                // Restarts the frame lever's flip, which Update runs.
                leverT = 0f;
                // Tell the barge hook where a door was slammed open.
                if (bargeSlam && Barged != null)
                {
                    try { Barged(transform.position, src); }
                    catch (Exception ex) { Plugin.Log.LogError("door barge hook: " + ex); }
                }
            }
            // Every trigger's prompt follows the new state, Close when open and Open when closed.
            foreach (InteractTrigger r in triggers)
                r.hoverTip = cabinet
                    ? (open ? "Close : [E]" : "Open : [E]")
                    : (open ? "Close door : [E]" : "Open door : [E]");
        }

        // Registered once per messaging manager (a new one each session).
        static void EnsureHandlers()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            if (registeredOn == nm.CustomMessagingManager) return;
            registeredOn = nm.CustomMessagingManager;
            registeredOn.RegisterNamedMessageHandler(ReqMsg, OnRequest);
            registeredOn.RegisterNamedMessageHandler(SetMsg, OnSet);
            registeredOn.RegisterNamedMessageHandler(KnockMsg, OnKnock);
        }

        // A client asked the host to open or close a door.
        static void OnRequest(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int did);
            r.ReadValueSafe(out bool open);
            r.ReadValueSafe(out float side);
            if (doors.TryGetValue(did, out HomeDoor door))
                door.Request(open, side);
        }

        // The host set a door for everyone.
        static void OnSet(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int did);
            r.ReadValueSafe(out bool open);
            r.ReadValueSafe(out float side);
            if (doors.TryGetValue(did, out HomeDoor door))
                door.Apply(open, side);
        }

        // The server tells every client an enemy is knocking: it holds still while every
        // client plays the same knock take.
        void Knock(ulong enemy, int take)
        {
            PlayKnock(enemy, take);
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
            using (FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(enemy);
                w.WriteValueSafe(take);
                nm.CustomMessagingManager.SendNamedMessageToAll(KnockMsg, w);
            }
        }

        /// <summary>
        /// The host returns early because Knock already played the take there.
        /// </summary>
        static void OnKnock(ulong sender, FastBufferReader r)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer) return;
            r.ReadValueSafe(out int did);
            r.ReadValueSafe(out ulong enemy);
            r.ReadValueSafe(out int take);
            if (doors.TryGetValue(did, out HomeDoor door))
                door.PlayKnock(enemy, take);
        }

        /// <summary>
        /// Finds the enemy by network id on this machine and holds a still-life enemy for the clip
        /// plus 0.3 s; for example, a 2 s take holds it 2.3 s, and with no clip the hold is 2.6 +
        /// 0.3 = 2.9 s. A steel door's pitch lands at 0.8 × 0.95..1.05, so 0.76..0.84.
        /// </summary>
        void PlayKnock(ulong enemy, int take)
        {
            NetworkManager nm = NetworkManager.Singleton;
            StillLife.StillLifeBehaviour beh = null;
            if (nm != null && nm.SpawnManager != null
                && nm.SpawnManager.SpawnedObjects.TryGetValue(enemy, out NetworkObject no) && no != null)
                beh = no.GetComponent<StillLife.StillLifeBehaviour>();
            AudioClip clip = KnockClip(take);
            if (beh != null)
                beh.knockHoldUntil = Time.time + (clip != null ? clip.length : KnockSeconds) + 0.3f;
            if (src == null || clip == null) return;
            System.Random rng = new System.Random(id * 17 + sounds++);
            src.pitch = (steel ? 0.8f : 1f) * (0.95f + (float)rng.NextDouble() * 0.1f);
            // These settings stay on the shared source until the next sound changes them.
            src.volume = 1f;
            src.maxDistance = 20f;
            src.PlayOneShot(clip, 1f);
        }

        // The knock takes, decoded from the bundled wav files once each.
        static AudioClip KnockClip(int take)
        {
            take = Mathf.Clamp(take, 0, KnockTakes - 1);
            if (knockClips[take] != null) return knockClips[take];
            string file = $"knock_{take + 1}.wav";
            try
            {
                byte[] data = ModelLibrary.Bytes(file);
                if (data == null) return null;
                // The wav's own header says how to read it - our published files are 44.1kHz
                // mono, but decode by the header rather than assume.
                int ch = 1, rate = 44100, bits = 16, data0 = -1, dataLen = 0;
                // Skips the 12-byte RIFF/WAVE header and walks the chunks after it.
                int at = 12;
                while (at + 8 <= data.Length)
                {
                    string tag = System.Text.Encoding.ASCII.GetString(data, at, 4);
                    int size = BitConverter.ToInt32(data, at + 4);
                    // In the fmt chunk, channels sit 10 bytes in from the chunk tag, the sample
                    // rate 12 and the bits per sample 22.
                    if (tag == "fmt ") { ch = BitConverter.ToInt16(data, at + 10); rate = BitConverter.ToInt32(data, at + 12); bits = BitConverter.ToInt16(data, at + 22); }
                    else if (tag == "data") { data0 = at + 8; dataLen = Mathf.Min(size, data.Length - data0); break; }
                    // Chunks are padded to an even size; a 17-byte chunk moves on 8 + 17 + 1 = 26
                    // bytes.
                    at += 8 + size + (size & 1);
                }
                // Only 16-bit samples are decoded; anything else is logged and gives no clip.
                if (data0 < 0 || bits != 16) { Plugin.Log.LogWarning($"[Knock] {file}: not 16-bit PCM"); return null; }
                int n = dataLen / 2;
                float[] s = new float[n];
                for (int i = 0; i < n; i++)
                    s[i] = BitConverter.ToInt16(data, data0 + i * 2) / 32768f;
                // The length is counted per channel over the interleaved samples: 88200 stereo
                // samples make 44100 frames, one second at 44.1 kHz.
                AudioClip clip = AudioClip.Create(KnockMsg + (take + 1), n / ch, ch, rate, false);
                clip.SetData(s, 0);
                return knockClips[take] = Plugin.Keep(clip);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Knock] {file}: {ex.Message}"); return null; }
        }

        void Update()
        {
            // Without a hinge the door neither animates nor scans for enemies.
            if (hinge == null) return;

            // The frame lever flips when the door moves: out, held, then back.
            if (leverT < 1f && levers != null && levers.Length > 0)
            {
                // The flip lasts 0.5 s in all: the lever eases out to 38° about local Z for 0.15
                // s, holds for 0.125 s, then eases back over 0.225 s.
                leverT = Mathf.Min(1f, leverT + Time.deltaTime / 0.5f);
                float a = leverT < 0.3f ? Mathf.SmoothStep(0f, 1f, leverT / 0.3f)
                    : leverT < 0.55f ? 1f
                    : 1f - Mathf.SmoothStep(0f, 1f, (leverT - 0.55f) / 0.45f);
                foreach (Transform lv in levers) lv.localRotation = Quaternion.AngleAxis(38f * a, Vector3.forward);
            }

            // Drawers return here, before the enemy scan.
            if (drawer)
            {
                // A drawer slides out of its slot at the vanilla dresser's rate, easing in and out.
                if (!Mathf.Approximately(angle, target))
                {
                    // drawerRate is progress per second; the default 2.6 gives a full slide in
                    // about 0.38 s.
                    angle = Mathf.MoveTowards(angle, target, drawerRate * Time.deltaTime);
                    // The eased progress times Travel along local forward; halfway through,
                    // SmoothStep gives 0.5, so the drawer is out 0.225 m.
                    hinge.localPosition = hingeBase + Vector3.forward * (Mathf.SmoothStep(0f, 1f, angle) * Travel);
                }
                return;
            }

            if (Bifold)
            {
                if (!Mathf.Approximately(angle, target))
                {
                    // At 2.4 progress per second a bifold takes about 0.42 s to fold or unfold.
                    angle = Mathf.MoveTowards(angle, target, 2.4f * Time.deltaTime);
                    float e = BifoldAngle * Mathf.SmoothStep(0f, 1f, angle);
                    // Leaf 1 folds toward the opening's other side; the meeting stiles stay aligned.
                    hinge.localRotation = Quaternion.Euler(0f, -e, 0f);
                    leaf2.localRotation = Quaternion.Euler(0f, 2f * e, 0f);
                }
            }
            else if (!Mathf.Approximately(angle, target))
            {
                // The first match wins, so a slam outranks every kind. Speed falls as the door
                // nears its goal: while 70° or more remain it runs at the top rate, and an
                // ordinary door with 35° left moves at 100 + 0.5 × 260 = 230°/s.
                float speed = slam
                    ? Mathf.Lerp(260f, 900f, Mathf.Clamp01(Mathf.Abs(target - angle) / 70f))
                    : locker
                        ? Mathf.Lerp(160f, 650f, Mathf.Clamp01(Mathf.Abs(target - angle) / 70f))
                        : gate ? Mathf.Lerp(38f, 85f, Mathf.Clamp01(Mathf.Abs(target - angle) / 70f))
                        : steel ? Mathf.Lerp(35f, 170f, Mathf.Clamp01(Mathf.Abs(target - angle) / 70f))
                        : Mathf.Lerp(100f, 360f, Mathf.Clamp01(Mathf.Abs(target - angle) / 70f));
                angle = Mathf.MoveTowards(angle, target, speed * Time.deltaTime);
                hinge.localRotation = Quaternion.Euler(0f, angle, 0f);
            }

            // Enemies open doors, decided on the server. A barging enemy slams the door open;
            // a still-life one may knock first, then opens; any other opens it. Cabinets are
            // never opened by enemies. After a knock chance, that enemy doesn't knock again for
            // 15 seconds.
            if (cabinet || Time.time < nextScan || IsOpen) return;
            // Scans four times a second, and only while the door is closed and not a cabinet.
            nextScan = Time.time + 0.25f;
            NetworkManager nm = NetworkManager.Singleton;
            // A client leaves the decision to the host; offline, the door decides for itself.
            if (nm != null && nm.IsListening && !nm.IsServer) return; // the server decides for everyone
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return;
            // Distance is measured flat from a point 1.5 m above the door's origin, and enemies
            // more than 3 m above or below the door are skipped.
            Vector3 here = transform.position + Vector3.up * 1.5f;
            bool sawNearEnemy = false;
            foreach (EnemyAI ai in rm.SpawnedEnemies)
            {
                if (ai == null || ai.isEnemyDead) continue;
                Vector3 ep = ai.transform.position;
                if (Mathf.Abs(ep.y - transform.position.y) > 3f) continue;
                Vector3 flat = ep - here;
                flat.y = 0;
                bool barging = AlwaysBarges != null && AlwaysBarges(ai);
                // For example, an enemy 3 m away counts if it barges (3.6 m reach) but not
                // otherwise (2.4 m).
                if (flat.magnitude > (barging ? BargeReach : EnemyReach)) continue;
                // Every path after this point returns, so only the first near enemy in the list is
                // acted on each scan.
                sawNearEnemy = true;
                // The side the enemy is on.
                float side = Vector3.Dot(ep - transform.position, transform.forward) >= 0f ? 1f : -1f;
                // side × 2 marks the request as a barge, and the doubled side travels in the
                // messages, so every machine slams the door.
                if (barging) { knockOpenAt = -1f; Request(true, side * 2f); return; }
                StillLife.StillLifeBehaviour st = ai.GetComponent<StillLife.StillLifeBehaviour>();
                if (st != null)
                {
                    // A barging one slams the door open.
                    if (st.Barging)
                    {
                        knockOpenAt = -1f;
                        Request(true, side * 2f);
                        return;
                    }
                    // Already knocking: open once the knocks are done.
                    if (knockOpenAt > 0f)
                    {
                        // knockOpenAt belongs to the door, not the enemy; the door opens on the
                        // first scan after it passes while any still-life enemy is near.
                        if (Time.time >= knockOpenAt) { knockOpenAt = -1f; Request(true, side); }
                        return;
                    }
                    // Starting knocks: a random take, and the door opens once it has played.
                    if (Time.time >= st.noKnockUntil && UnityEngine.Random.value < KnockChance)
                    {
                        st.noKnockUntil = Time.time + 15f;
                        int take = UnityEngine.Random.Range(0, KnockTakes);
                        AudioClip clip = KnockClip(take);
                        // Opens 0.2 s after the take ends; for example, a 2.0 s take opens the
                        // door 2.2 s later, at the next scan that still finds the enemy near.
                        knockOpenAt = Time.time + (clip != null ? clip.length : KnockSeconds) + 0.2f;
                        // The network object id lets clients find the same enemy to hold still.
                        Knock(ai.NetworkObjectId, take);
                        return;
                    }
                    // A failed roll still starts the cooldown, so the enemy isn't rolled again
                    // every quarter second; the door opens right away below.
                    st.noKnockUntil = Time.time + 15f;
                }
                knockOpenAt = -1f;
                Request(true, side);
                return;
            }
            // No enemy near: forget any pending knock.
            if (!sawNearEnemy) knockOpenAt = -1f;
        }

        /// <summary>
        /// Picks one sound set in this order: gate, locker, drawer, steel, the game's own door
        /// sounds, then stock creaks. The seed mixes the id with the sound count, so pitch and clip
        /// vary each time.
        /// </summary>
        void PlaySound(bool open)
        {
            if (src == null) return;
            System.Random rng = new System.Random(id * 31 + sounds++);
            float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            // A barred gate: the stock wooden creaks, pitched down.
            if (gate && StartOfRound.Instance != null && StartOfRound.Instance.creakOpenDoorWooden is { Length: > 0 } gw)
            {
                // An opening gate plays at 0.82 × 0.95..1.05, about 0.78..0.86; closing is pitched
                // lower still.
                src.pitch = (open ? 0.82f : 0.72f) * Range(0.95f, 1.05f);
                src.volume = vanillaVolume;
                src.maxDistance = Mathf.Max(12f, vanillaMax);
                src.PlayOneShot(gw[rng.Next(gw.Length)]);
                return;
            }
            // The locker search runs on the first locker sound. If it finds nothing, the locker
            // falls through to the cabinet branch below, since lockers are cabinets too.
            if (locker && FindLockerSounds())
            {
                src.pitch = Range(0.97f, 1.03f);
                src.volume = lockerVolume;
                src.maxDistance = 12f;
                src.PlayOneShot((open ? lockerOpen : lockerClose)[rng.Next((open ? lockerOpen : lockerClose).Length)]);
                return;
            }
            // drawerClose is set together with drawerOpen, falling back to the open clips.
            if (drawer && drawerOpen != null)
            {
                src.pitch = Range(0.97f, 1.03f);
                src.volume = drawerVolume;
                src.maxDistance = drawerMax;
                src.PlayOneShot((open ? drawerOpen : drawerClose)[rng.Next((open ? drawerOpen : drawerClose).Length)]);
                return;
            }
            // steelClose is always set together with steelOpen.
            if (steel && steelOpen != null)
            {
                src.pitch = Range(0.97f, 1.03f);
                src.volume = steelVolume;
                src.maxDistance = Mathf.Max(12f, steelMax);
                var c = open ? steelOpen : steelClose;
                src.PlayOneShot(c[rng.Next(c.Length)]);
                return;
            }
            AudioClip[] clips = open ? openClips : closeClips;
            if (clips != null && clips.Length > 0)
            {
                // A cabinet plays at 1.3 × 0.96..1.04, about 1.25..1.35, and at 45% volume over a
                // 9 m range.
                src.pitch = Range(0.96f, 1.04f) * (cabinet ? 1.3f : 1f); // cabinets are small
                src.volume = vanillaVolume * (cabinet ? 0.45f : 1f);
                src.maxDistance = cabinet ? 9f : Mathf.Max(12f, vanillaMax);
                src.PlayOneShot(clips[rng.Next(clips.Length)]);
                return;
            }

            // Fallback: the stock wooden creaks.
            AudioClip[] creaks = StartOfRound.Instance != null ? StartOfRound.Instance.creakOpenDoorWooden : null;
            // Here volume and range are left as the last sound set them.
            if (creaks == null || creaks.Length == 0) return;
            src.pitch = (open ? 1f : 0.85f) * Range(0.94f, 1.06f);
            src.PlayOneShot(creaks[rng.Next(creaks.Length)]);
        }

        // The steel door sounds - re-run each round until found.
        static void FindSteelSounds(RoundManager rm)
        {
            // Joins clip names for the logs, writing "null" for empty slots and "-" for a missing
            // array.
            static string Clips(AudioClip[] aw) => aw != null
                ? string.Join(",", System.Linq.Enumerable.Select(aw, ax => ax != null ? ax.name : "null"))
                : "-";
            if (steelOpen != null || rm == null || rm.dungeonFlowTypes == null) return;

            // First choice: the Cruiser back door's trigger, found by its clip names.
            foreach (AnimatedObjectTrigger aot in Resources.FindObjectsOfTypeAll<AnimatedObjectTrigger>())
            {
                if (aot == null) continue;
                // Only each array's first clip is checked, either array may fill either role, and
                // both roles must be found.
                AudioClip[] trueArr = null, falseArr = null;
                foreach (AudioClip[] arr in new[] { aot.boolTrueAudios, aot.boolFalseAudios })
                {
                    if (arr == null || arr.Length == 0 || arr[0] == null) continue;
                    string n = arr[0].name.ToLowerInvariant();
                    if (n.StartsWith("backdooropen")) trueArr = arr;
                    else if (n.StartsWith("backdoorclose")) falseArr = arr;
                }
                if (trueArr == null || falseArr == null) continue;
                steelOpen = trueArr;
                steelClose = falseArr;
                if (aot.thisAudioSource != null) { steelVolume = aot.thisAudioSource.volume; steelMax = aot.thisAudioSource.maxDistance; }
                Plugin.Log.LogInfo($"[SteelDoor] using the Cruiser back door sounds on " +
                    $"'{aot.transform.root.name}/{aot.name}': open '{trueArr[0].name}', close '{falseArr[0].name}'.");
                return;
            }

            // Fallback: a small facility door's own trigger (never a 'big' one).
            foreach (IndoorMapType im in rm.dungeonFlowTypes)
            {
                // Only flows whose name contains Level1 are searched, and spawn prefabs whose
                // names contain "big" are skipped.
                DunGen.Graph.DungeonFlow flow = im?.dungeonFlow;
                if (flow == null || !flow.name.Contains("Level1")) continue;
                foreach (DunGen.TileSet set in flow.GetUsedTileSets())
                {
                    if (set == null) continue;
                    foreach (DunGen.GameObjectChance tile in set.TileWeights.Weights)
                    {
                        if (tile?.Value == null) continue;
                        foreach (DunGen.Doorway dw in tile.Value.GetComponentsInChildren<DunGen.Doorway>(true))
                        {
                            foreach (DunGen.GameObjectWeight connector in dw.ConnectorPrefabWeights)
                            {
                                if (connector?.GameObject == null) continue;
                                foreach (SpawnSyncedObject ssync in connector.GameObject.GetComponentsInChildren<SpawnSyncedObject>(true))
                                {
                                    if (ssync.spawnPrefab == null || ssync.spawnPrefab.name.ToLowerInvariant().Contains("big")) continue;
                                    AnimatedObjectTrigger aot = ssync.spawnPrefab.GetComponentInChildren<AnimatedObjectTrigger>(true);
                                    if (aot == null || aot.boolTrueAudios == null || aot.boolTrueAudios.Length == 0
                                        || aot.boolTrueAudios[0] == null) continue;
                                    steelOpen = aot.boolTrueAudios;
                                    // With no close clips, the open clips are used for closing
                                    // too.
                                    steelClose = aot.boolFalseAudios != null && aot.boolFalseAudios.Length > 0
                                        ? aot.boolFalseAudios : aot.boolTrueAudios;
                                    if (aot.thisAudioSource != null) { steelVolume = aot.thisAudioSource.volume; steelMax = aot.thisAudioSource.maxDistance; }
                                    Plugin.Log.LogInfo($"[SteelDoor] using door sounds from {ssync.spawnPrefab.name} ({flow.name}): " +
                                        $"open '{steelOpen[0].name}', close '{steelClose[0].name}'.");
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            // Still nothing: score every door-looking trigger the game has loaded, and log them.
            var seen = new List<string>();
            // Scoring example: a trigger named ".../steeldoor" with clips "dooropen|doorclose"
            // gets 2 for the name (the two door tests share one +2), 2 for "door" in the clips,
            // and 1 each for open and close, 6 in all. Triggers whose name or clips contain any
            // excluded word are skipped.
            AnimatedObjectTrigger best = null;
            int bestScore = 0;
            foreach (AnimatedObjectTrigger aot in Resources.FindObjectsOfTypeAll<AnimatedObjectTrigger>())
            {
                if (aot == null || aot.boolTrueAudios == null || aot.boolTrueAudios.Length == 0 || aot.boolTrueAudios[0] == null) continue;
                string name = $"{aot.transform.root.name}/{aot.name}".ToLowerInvariant();
                string clipNames = $"{Clips(aot.boolTrueAudios)}|{Clips(aot.boolFalseAudios)}".ToLowerInvariant();
                seen.Add($"{name} [{clipNames}]");
                if (name.Contains("big") || name.Contains("glass") || name.Contains("locker")
                    || name.Contains("closet") || name.Contains("cube")
                    || clipNames.Contains("cupboard") || clipNames.Contains("slam") || clipNames.Contains("shut")) continue;
                int score = 0;
                if (name.Contains("steeldoor") || name.Contains("door")) score += 2;
                if (name.Contains("mapmodel") || name.Contains("mapspawn")) score += 1;
                if (clipNames.Contains("door")) score += 2;
                if (clipNames.Contains("open")) score += 1;
                if (clipNames.Contains("close")) score += 1;
                if (name.Contains("fancy") || name.Contains("mansion") || name.Contains("wood")) score -= 3;
                // The comparison is strict, so among equal scores the first trigger found wins.
                if (score > bestScore) { best = aot; bestScore = score; }
            }

            Plugin.Log.LogInfo($"[SteelDoor] door triggers loaded: {string.Join("; ", seen)}");
            // Below 4 points nothing is taken.
            if (best != null && bestScore >= 4)
            {
                steelOpen = best.boolTrueAudios;
                steelClose = best.boolFalseAudios is { Length: > 0 } && best.boolFalseAudios[0] != null
                    ? best.boolFalseAudios : best.boolTrueAudios;
                if (best.thisAudioSource != null) { steelVolume = best.thisAudioSource.volume; steelMax = best.thisAudioSource.maxDistance; }
                Plugin.Log.LogInfo($"[SteelDoor] using '{best.transform.root.name}/{best.name}': " +
                    $"open '{Clips(steelOpen)}', close '{Clips(steelClose)}'.");
                return;
            }

            // steelOpen stays null, so the next call searches again, and until then PlaySound
            // skips the steel branch for the shared door sounds.
            Plugin.Log.LogWarning($"[SteelDoor] door triggers seen: {string.Join("; ", seen)}");
            var flows = new List<string>();
            foreach (IndoorMapType im in rm.dungeonFlowTypes)
                if (im?.dungeonFlow != null) flows.Add(im.dungeonFlow.name);
            Plugin.Log.LogWarning($"[SteelDoor] flows: {string.Join(", ", flows)}");
            Plugin.Log.LogWarning("[SteelDoor] no facility door sounds found; steel doors keep the mansion door sounds.");
        }


        // The Manor's dresser drawer sounds and slide speed (a bedroom tile of a Level2 flow
        // first, else any loaded drawer) - searched once.
        static void FindDrawerSounds(RoundManager rm)
        {
            static string Clips(AudioClip[] z) => z != null
                ? string.Join(",", System.Linq.Enumerable.Select(z, e => e != null ? e.name : "null"))
                : "-";
            // Matches "drawer" or "dresser" anywhere in the root name, the trigger name or the
            // clip names.
            bool IsDrawer(AnimatedObjectTrigger aot)
            {
                if (aot == null || aot.boolTrueAudios == null || aot.boolTrueAudios.Length == 0 ||
                    aot.boolTrueAudios[0] == null) return false;
                string blob = $"{aot.transform.root.name}/{aot.name}/{Clips(aot.boolTrueAudios)}/{Clips(aot.boolFalseAudios)}".ToLowerInvariant();
                return blob.Contains("drawer") || blob.Contains("dresser");
            }
            if (drawerSearched) return;
            // The flag is set before searching, so a search that finds nothing is not repeated.
            drawerSearched = true;
            AnimatedObjectTrigger mansion = MansionDrawer;
            if (mansion == null && rm != null && rm.dungeonFlowTypes != null)
                foreach (IndoorMapType im in rm.dungeonFlowTypes)
                {
                    DunGen.Graph.DungeonFlow flow = im?.dungeonFlow;
                    // The mansion checks turn every outer loop into a quick skip once a drawer is
                    // found.
                    if (mansion != null || flow == null || !flow.name.Contains("Level2")) continue;
                    foreach (DunGen.TileSet set in flow.GetUsedTileSets())
                    {
                        if (mansion != null || set == null) continue;
                        foreach (DunGen.GameObjectChance tile in set.TileWeights.Weights)
                        {
                            if (mansion != null || tile?.Value == null || !tile.Value.name.ToLowerInvariant().Contains("bedroom")) continue;
                            foreach (AnimatedObjectTrigger aot in tile.Value.GetComponentsInChildren<AnimatedObjectTrigger>(true))
                                if (IsDrawer(aot)) { mansion = aot; break; }
                            if (mansion != null) break;
                            // Spawned prefabs are checked only when the tile itself holds no
                            // drawer trigger.
                            foreach (SpawnSyncedObject ssync in tile.Value.GetComponentsInChildren<SpawnSyncedObject>(true))
                            {
                                if (ssync.spawnPrefab == null) continue;
                                foreach (AnimatedObjectTrigger aot in ssync.spawnPrefab.GetComponentsInChildren<AnimatedObjectTrigger>(true))
                                    if (IsDrawer(aot)) { mansion = aot; break; }
                                if (mansion != null) break;
                            }
                        }
                    }
                }
            if (mansion == null)
                foreach (AnimatedObjectTrigger aot in Resources.FindObjectsOfTypeAll<AnimatedObjectTrigger>())
                    if (IsDrawer(aot)) { mansion = aot; break; }
            if (mansion == null)
            {
                Plugin.Log.LogWarning("[Drawers] no mansion drawer found; our drawers keep the cupboard sound and their own speed.");
                return;
            }
            drawerOpen = mansion.boolTrueAudios;
            drawerClose = mansion.boolFalseAudios is { Length: > 0 } && mansion.boolFalseAudios[0] != null
                ? mansion.boolFalseAudios : mansion.boolTrueAudios;
            if (mansion.thisAudioSource != null)
            {
                // The borrowed volume and range are clamped to 0.3..1 and 6..20 m.
                drawerVolume = Mathf.Clamp(mansion.thisAudioSource.volume, 0.3f, 1f);
                drawerMax = Mathf.Clamp(mansion.thisAudioSource.maxDistance, 6f, 20f);
            }
            // The slide's pace comes from the dresser's own animation: find its open clip (or
            // the first non-idle one) and derive a slides-per-second rate from its length.
            Animator anim = mansion.triggerAnimator != null ? mansion.triggerAnimator : mansion.GetComponentInChildren<Animator>(true);
            string clips = "-";
            if (anim != null && anim.runtimeAnimatorController != null)
            {
                AnimationClip open = null;
                var report = new List<string>();
                foreach (AnimationClip c in anim.runtimeAnimatorController.animationClips)
                {
                    if (c == null) continue;
                    report.Add($"{c.name} {c.length:0.00}s");
                    string n = c.name.ToLowerInvariant();
                    // The opening clip: one named 'open' wins, else the first non-idle clip.
                    if (open == null || !open.name.ToLowerInvariant().Contains("open"))
                    {
                        if (n.Contains("open")) { open = c; continue; }
                        if (open == null && !n.Contains("idle") && c.length > 0.05f) open = c;
                    }
                }
                clips = string.Join(", ", report);
                // The animator's speed scales the slide as it scales the dresser's open clip.
                if (open != null && open.length > 0.05f)
                {
                    float speed = Mathf.Max(0.05f, Mathf.Abs(anim.speed));
                    // Rate = animator speed ÷ clip length, so a full slide takes as long as the
                    // dresser's open clip; speed 1 and a 0.8 s clip give 1.25/s, clamped to
                    // 0.4..8.
                    drawerRate = Mathf.Clamp(speed / open.length, 0.4f, 8f);
                }
            }
            Plugin.Log.LogWarning($"[Drawers] using '{mansion.transform.root.name}/{mansion.name}': " +
                $"open '{Clips(drawerOpen)}', close '{Clips(drawerClose)}', animations [{clips}], slide rate {drawerRate:0.00}/s.");
        }

        // The vanilla locker door clips, searched once.
        static bool FindLockerSounds()
        {
            if (lockerSearched) return lockerOpen != null;
            lockerSearched = true;
            AnimatedObjectTrigger best = null;
            int bestScore = 0;
            var seen = new List<string>();
            foreach (AnimatedObjectTrigger aot in Resources.FindObjectsOfTypeAll<AnimatedObjectTrigger>())
            {
                if (aot == null || aot.boolTrueAudios == null || aot.boolTrueAudios.Length == 0
                    || aot.boolTrueAudios[0] == null) continue;
                string n = $"{aot.transform.root.name}/{aot.name}/{aot.boolTrueAudios[0].name}".ToLowerInvariant();
                // Only the first 12 names go into the log.
                if (seen.Count < 12) seen.Add(n);
                int s = n.Contains("locker") ? 3 : n.Contains("closet") || n.Contains("storage") ? 2 : n.Contains("cabinet") ? 1 : 0;
                if (s > bestScore) { best = aot; bestScore = s; }
            }
            if (best == null)
            {
                Plugin.Log.LogWarning($"[Lockers] no vanilla locker sounds found (seen: {string.Join("; ", seen)}); using the cupboard sounds.");
                return false;
            }
            lockerOpen = best.boolTrueAudios;
            lockerClose = best.boolFalseAudios is { Length: > 0 } && best.boolFalseAudios[0] != null
                ? best.boolFalseAudios : best.boolTrueAudios;
            if (best.thisAudioSource != null)
                lockerVolume = Mathf.Clamp(best.thisAudioSource.volume, 0.3f, 1f);
            Plugin.Log.LogInfo($"[Lockers] using the sounds of '{best.transform.root.name}/{best.name}' " +
                $"(open '{lockerOpen[0].name}', close '{lockerClose[0].name}').");
            return true;
        }

        // Grab the vanilla open/close sounds from a door anywhere in the game's other
        // levels. This is re-run each round until it has the clips. Manor (Level2) flows
        // come first.
        public static void FindVanillaSounds(RoundManager rm)
        {
            FindSteelSounds(rm);
            FindDrawerSounds(rm);
            if (openClips != null || rm == null || rm.dungeonFlowTypes == null) return;
            var flows = new List<DunGen.Graph.DungeonFlow>();
            foreach (IndoorMapType im in rm.dungeonFlowTypes)
                if (im?.dungeonFlow != null && im.dungeonFlow != Plugin.ExtendedFlow.DungeonFlow) flows.Add(im.dungeonFlow);
            // Level2 flows sort to the front. List.Sort is not stable, so the other flows' order
            // isn't kept.
            flows.Sort((a, b) => (b.name.Contains("Level2") ? 1 : 0).CompareTo(a.name.Contains("Level2") ? 1 : 0));
            foreach (DunGen.Graph.DungeonFlow flow in flows)
                foreach (DunGen.TileSet set in flow.GetUsedTileSets())
                {
                    if (set == null) continue;
                    foreach (DunGen.GameObjectChance tile in set.TileWeights.Weights)
                    {
                        if (tile?.Value == null) continue;
                        foreach (DunGen.Doorway dw in tile.Value.GetComponentsInChildren<DunGen.Doorway>(true))
                            foreach (DunGen.GameObjectWeight connector in dw.ConnectorPrefabWeights)
                            {
                                if (connector?.GameObject == null) continue;
                                foreach (SpawnSyncedObject ssync in connector.GameObject.GetComponentsInChildren<SpawnSyncedObject>(true))
                                {
                                    // The first spawn prefab with an AnimatedObjectTrigger that
                                    // has open clips wins, and its close clips fall back to the
                                    // open ones.
                                    AnimatedObjectTrigger aot = ssync.spawnPrefab != null ? ssync.spawnPrefab.GetComponentInChildren<AnimatedObjectTrigger>(true) : null;
                                    if (aot == null || aot.boolTrueAudios == null || aot.boolTrueAudios.Length == 0) continue;
                                    openClips = aot.boolTrueAudios;
                                    closeClips = aot.boolFalseAudios != null && aot.boolFalseAudios.Length > 0 ? aot.boolFalseAudios : aot.boolTrueAudios;
                                    if (aot.thisAudioSource != null)
                                    {
                                        vanillaVolume = aot.thisAudioSource.volume;
                                        vanillaMax = aot.thisAudioSource.maxDistance;
                                    }
                                    Plugin.Log.LogInfo($"HomeDoor: using door sounds from {ssync.spawnPrefab.name} ({flow.name}).");
                                    return;
                                }
                            }
                    }
                }
            // openClips stays null, so PlaySound falls back to the creaks until a later round
            // finds sounds.
            Plugin.Log.LogWarning("HomeDoor: no vanilla door sounds found; using wooden creaks.");
        }
    }
}
