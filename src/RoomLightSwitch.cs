/*
 * Puts a clickable wall switch in a lit room and keeps its on/off state in step across the
 * network. Start waits, rejects unsuitable rooms, collects the room's light anchors, moves the
 * switch out of resized doorways and onto the wall, builds the model, then registers the switch in
 * a static dictionary keyed by a hash of its final position. A click calls Request, which applies
 * the change locally. A client then sends ReqMsg to the host, while the host broadcasts SetMsg,
 * and each receiver resolves the switch through that dictionary. On the host, Update also lets
 * nearby still-life enemies switch the lights off. The ship model, its clips and icons, the plate
 * material and the breaker box are cached in static fields and shared by every switch.
 */
using System.Collections;
using System.Collections.Generic;
using DunGen;
using Unity.Collections;
using BackroomsLevel0.StillLife;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using Unity.Netcode;

namespace BackroomsLevel0
{
    // A wall switch for a room's lights, built from the ship's own light switch model. Every player
    // can use it; the host relays the state to everyone.
    internal class RoomLightSwitch : MonoBehaviour
    {
        /// <summary>
        /// Looked up by both message handlers. A later switch whose position hashes to the same id
        /// replaces the earlier entry here.
        /// </summary>
        private static readonly Dictionary<int, RoomLightSwitch> all = new Dictionary<int, RoomLightSwitch>();

        internal const string MarkerName = "BR_RoomSwitch";
        /// <summary>
        /// PlateH is reused as the depth tolerance in the doorway check and as the trigger box
        /// width.
        /// </summary>
        internal const float PlateW = 0.19f, PlateH = 0.3f, CentreY = 1.5f;

        private const string ReqMsg = "BR_SwitchReq";
        private const string SetMsg = "BR_SwitchSet";
        private const string InteractName = "SwitchInteract";
        private const float RockerAngle = 14f;
        private const float FlickTime = 0.07f;

        /// <summary>
        /// The messaging manager the handlers were last registered on, compared in EnsureHandlers
        /// so that registration happens once per manager.
        /// </summary>
        private static CustomMessagingManager registeredOn;
        /// <summary>
        /// The ship's switch model, found by Source. It is cleared when stripping a copy fails, so
        /// the next room searches again.
        /// </summary>
        private static GameObject source;

        // Still-life enemies already near the switch: each gets one roll at switching it off.
        private readonly HashSet<EnemyAI> near = new HashSet<EnemyAI>();

        /// <summary>
        /// The lights are taken as lit at first. Apply ignores any value equal to this one.
        /// </summary>
        private bool on = true;
        private readonly List<GameObject> lights = new List<GameObject>();
        private int id;
        /// <summary>
        /// Set only as Start's last step. Update and Apply do nothing before it.
        /// </summary>
        private bool ready;
        private Transform rocker;
        private Quaternion rockerRest;
        private AudioSource src;
        private InteractTrigger trigger;
        private static bool logged;
        private static bool loggedLayers;
        /// <summary>
        /// The time of the next enemy check, limiting Update's work to once every 0.4 s.
        /// </summary>
        private float nextLook;
        private static BreakerBox breaker;

        private IEnumerator Start()
        {
            // HomeDarkRooms.Dark and DoorwaySizes.Sized are only read after this three-second
            // wait.
            yield return new WaitForSeconds(3f);
            var tile = GetComponentInParent<Tile>();
            var name = tile != null ? tile.name : "(no tile)";
            if (tile == null || HomeDarkRooms.Dark.Contains(tile))
            {
                Plugin.Log.LogInfo("[RoomSwitch] " + name + ": dark room, no switch.");
                Destroy(gameObject);
                yield break;
            }

            // The lights it switches: the room's own light anchors (no fire lights, no Xmas ones).
            foreach (var light in tile.GetComponentsInChildren<Light>(true))
            {
                // Lights under a FireFlicker are skipped.
                if (light.GetComponentInParent<FireFlicker>(true) != null) continue;
                var chip = light.transform;
                while (chip != null && chip != tile.transform && !chip.name.StartsWith("LightAnchor_")) chip = chip.parent;
                if (chip == null || chip == tile.transform) continue;
                // One anchor named like "LightAnchor_2_dz" removes the switch, even if other
                // anchors in the room qualified.
                if (chip.name.EndsWith("_dz") || chip.name.EndsWith("_cz"))
                {
                    // A room split into several light zones gets no switch.
                    Plugin.Log.LogInfo("[RoomSwitch] " + name + ": split light zone, no switch.");
                    Destroy(gameObject);
                    yield break;
                }
                // An anchor holding several Lights is added once.
                if (!chip.name.Contains("Xmas") && !lights.Contains(chip.gameObject)) lights.Add(chip.gameObject);
            }
            if (lights.Count == 0)
            {
                Plugin.Log.LogInfo("[RoomSwitch] " + name + ": no lights, no switch.");
                Destroy(gameObject);
                yield break;
            }

            // A switch standing in a resized doorway of its room steps to the left or right of the opening.
            foreach (var entry in DoorwaySizes.Sized)
            {
                // Each matching doorway is tested in turn, so one can move the switch after
                // another has.
                var dw = entry.Key;
                if (dw == null || dw.GetComponentInParent<Tile>() != tile) continue;
                Vector3 local = dw.transform.InverseTransformPoint(transform.position);
                // In doorway space the switch only counts when its z lies within 0.3 m of -0.1.
                if (Mathf.Abs(local.z + 0.1f) > PlateH) continue;
                float lo = entry.Value.Item1, hi = entry.Value.Item2;
                const float margin = 0.235f;
                if (local.x < lo - margin || local.x > hi + margin) continue;
                // The switch goes to whichever side of the opening is nearer, 0.255 m beyond it.
                // Example: lo=-0.6, hi=0.6, x=0.3 is 0.9 from lo and 0.3 from hi, so x becomes
                // 0.855.
                float x = local.x - lo < hi - local.x ? lo - margin - 0.02f : hi + margin + 0.02f;
                transform.position = dw.transform.TransformPoint(new Vector3(x, local.y, local.z));
                Plugin.Log.LogInfo("[RoomSwitch] " + name + ": stepped aside for a resized doorway.");
            }

            // Moved onto the wall behind it; with no wall there, no switch.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            // The ray starts 0.6 m in front and runs 0.9 m back, so it finds walls from 0.6 m in
            // front to 0.3 m behind the switch. The wall must face forward within roughly 45° (dot
            // above 0.7).
            if (Physics.Raycast(transform.position + transform.forward * 0.6f, -transform.forward,
                    out var hit, 0.9f, mask, QueryTriggerInteraction.Ignore) && Vector3.Dot(hit.normal, transform.forward) > 0.7f)
            {
                // The signed distance from the switch to the hit along its forward axis. A wall
                // 0.1 m behind gives -0.1, and the switch moves back 10 cm onto it.
                float along = Vector3.Dot(hit.point - transform.position, transform.forward);
                if (Mathf.Abs(along) > 0.005f)
                    Plugin.Log.LogInfo("[RoomSwitch] " + name + ": moved " + (along * 100f).ToString("0.0") + " cm onto " + hit.collider.name + ".");
                transform.position += transform.forward * along;
            }
            else
            {
                Plugin.Log.LogInfo("[RoomSwitch] " + name + ": no wall behind the switch at " + transform.position + ": none.");
                Destroy(gameObject);
                yield break;
            }

            // The model is a copy of the ship's own light switch.
            if (!BuildVisual())
            {
                Plugin.Log.LogInfo("[RoomSwitch] " + name + ": the switch model could not be made.");
                Destroy(gameObject);
                yield break;
            }
            Plugin.Log.LogInfo("[RoomSwitch] " + name + ": switch working (" + lights.Count + " lights).");
            src = gameObject.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            // Clicks fade linearly to silence at 12 m.
            src.maxDistance = 12f;
            src.playOnAwake = false;
            // The clicks go through the mixer group of the room's Hum.
            var tileHum = tile.transform.Find("Hum");
            if (tileHum != null && tileHum.TryGetComponent<AudioSource>(out var humSource))
                src.outputAudioMixerGroup = humSource.outputAudioMixerGroup;
            // Peers find this switch by the id, so it is taken only after the doorway and wall
            // moves.
            id = Id(transform.position);
            all[id] = this;
            SetupTrigger();
            // Every switch calls this, but handlers are registered once per messaging manager.
            EnsureHandlers();
            ready = true;
        }

        private void OnDestroy()
        {
            // Removes the entry only while it still points at this instance, so a switch that
            // later took the same id keeps its entry.
            if (all.TryGetValue(id, out var me) && me == this) all.Remove(id);
        }

        // --- the model ---

        // The ship switch's click clips and hover icons, kept once found.
        private static AudioClip[] onClips, offClips;
        private static Sprite hoverIcon, disabledHoverIcon;

        private static GameObject Source()
        {
            // A null result is not cached, so each call searches again until the model is found.
            if (source != null) return source;
            source = GameObject.Find("Environment/HangarShip/LightSwitchContainer/LightSwitch");
            if (source == null)
                // Elsewhere in the scene: the switch is the one model with a "Fixture" mesh.
                foreach (var mesh in Object.FindObjectsOfType<MeshFilter>())
                    if (mesh.name == "LightSwitch" && mesh.sharedMesh != null && mesh.sharedMesh.name.StartsWith("Fixture"))
                    {
                        source = mesh.gameObject;
                        break;
                    }
            if (source == null)
            {
                Plugin.Log.LogWarning("[RoomSwitch] the ship's light switch was not found: no room switches this round.");
                return null; // not found yet, try again next room
            }
            // If several triggers carry clips, the last one found wins.
            foreach (var anim in source.GetComponentsInChildren<AnimatedObjectTrigger>(true))
            {
                if (anim.boolTrueAudios != null && anim.boolTrueAudios.Length > 0) onClips = anim.boolTrueAudios;
                if (anim.boolFalseAudios != null && anim.boolFalseAudios.Length > 0) offClips = anim.boolFalseAudios;
            }
            if (onClips == null)
            {
                var hum = source.GetComponentInChildren<AudioSource>(true);
                if (hum != null && hum.clip != null) onClips = new[] { hum.clip };
            }
            // Off clicks fall back to the on clips. If neither exists, Apply plays nothing.
            offClips = offClips ?? onClips;
            var trig = source.GetComponentInChildren<InteractTrigger>(true)
                       ?? source.transform.parent?.GetComponentInChildren<InteractTrigger>(true);
            if (trig != null)
            {
                hoverIcon = trig.hoverIcon;
                disabledHoverIcon = trig.disabledHoverIcon;
            }
            Plugin.Log.LogInfo("[RoomSwitch] ship light switch found (" + source.transform.lossyScale.x.ToString("0.###") +
                               " scale), click clips: " + (onClips != null ? onClips.Length : 0) + ".");
            return source;
        }

        // The switch, made of the ship's own model: copied, stripped down to meshes, given the plate
        // material and the room's rendering layer, scaled to the ship's size and centred on the wall.
        private bool BuildVisual()
        {
            // Builds under an inactive holder, so the copy's scripts don't wake while it is
            // stripped.
            var source = Source();
            if (source == null) return false;
            var holder = new GameObject("BR_SwitchHolder");
            holder.SetActive(false);
            var copy = Object.Instantiate(source, holder.transform, false);
            // Bounds of the copy's meshes (or of one of them) in this object's space, corner by corner.
            Bounds Measure(Transform only)
            {
                // With no matching mesh the result stays default, a zero-size box that fails the
                // size check below.
                bool any = false;
                Bounds box = default;
                foreach (var mesh in copy.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mesh.sharedMesh == null) continue;
                    if (only != null && mesh.transform != only) continue;
                    Bounds b = mesh.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The bits of i choose min or max per axis. For example, i=5 (binary 101)
                        // gives max.x, min.y, max.z.
                        Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                        Vector3 atSwitchFront = transform.InverseTransformPoint(mesh.transform.TransformPoint(corner));
                        if (!any) { box = new Bounds(atSwitchFront, Vector3.zero); any = true; }
                        else box.Encapsulate(atSwitchFront);
                    }
                }
                return box;
            }
            copy.name = "ShipSwitch";
            foreach (var t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
            // Three passes: a component may only go once another that needs it is gone.
            for (int pass = 0; pass < 3; pass++)
            {
                // DestroyImmediate, so the check after the loop sees the components gone.
                foreach (var relic in copy.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(relic);
                foreach (var relic in copy.GetComponentsInChildren<Component>(true))
                    if (!(relic is Transform) && !(relic is MeshFilter) && !(relic is MeshRenderer))
                        Object.DestroyImmediate(relic);
            }
            if (copy.GetComponentsInChildren<InteractTrigger>(true).Length > 0 || copy.GetComponentsInChildren<Collider>(true).Length > 0)
            {
                Plugin.Log.LogError("[RoomSwitch] the ship switch's trigger survived stripping: no room switches.");
                Object.Destroy(holder);
                RoomLightSwitch.source = null;
                return false;
            }
            // Moved onto the switch before the holder is destroyed, so the copy survives.
            copy.transform.SetParent(transform, false);
            Object.Destroy(holder);
            // The room's rendering layer, read from its wall meshes.
            uint roomLayer = 0;
            var roomTile = GetComponentInParent<Tile>();
            if (roomTile != null)
                foreach (var wall in roomTile.GetComponentsInChildren<MeshRenderer>(true))
                    if (wall.name.StartsWith("Mesh_")) { roomLayer = wall.renderingLayerMask; break; }
            foreach (var mr in copy.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (roomLayer != 0) mr.renderingLayerMask = roomLayer;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Every material slot gets the plate material.
                var shared = new Material[mr.sharedMaterials.Length];
                // Every switch shares this one material instance.
                for (int i = 0; i < shared.Length; i++) shared[i] = PlateMat();
                mr.sharedMaterials = shared;
            }
            if (!loggedLayers)
            {
                loggedLayers = true;
                Plugin.Log.LogInfo("[RoomSwitch] ship switch light layers " + source.GetComponent<MeshRenderer>()?.renderingLayerMask + ", room's " + roomLayer + ".");
            }
            copy.SetActive(true);
            // Same absolute scale, measured through the two objects' own lossy scales.
            copy.transform.localRotation = source.transform.localRotation;
            var sourceScale = source.transform.lossyScale;
            var hostScale = transform.lossyScale;
            // Matches world size. Example: a ship scale of 0.5 under a host scale of 2 gives a
            // local scale of 0.25.
            copy.transform.localScale = new Vector3(sourceScale.x / hostScale.x, sourceScale.y / hostScale.y, sourceScale.z / hostScale.z);
            copy.transform.localPosition = Vector3.zero;
            // The child "Switch" is the part that tilts. Without it the model stays still.
            rocker = copy.transform.Find("Switch");

            var box = Measure(null);
            // Both width and height must lie between 5 cm and 1 m.
            if (box.size.x < 0.05f || box.size.y < 0.05f || box.size.x > 1f || box.size.y > 1f)
            {
                Plugin.Log.LogWarning("[RoomSwitch] odd switch size " + box.size + ": none placed.");
                Object.Destroy(copy);
                return false;
            }
            // The rocker's centre shows which way round the model hangs; turned when it's the wrong way.
            if (rocker != null && Measure(rocker).center.z < box.center.z) copy.transform.localRotation = Quaternion.Euler(0, 180, 0) * copy.transform.localRotation;
            // Centred on this object, its back just off the wall.
            var after = Measure(null);
            // The box was measured with the copy at zero offset, so this centres it in x and y and
            // puts its back face 2 mm in front of the wall. Example: min.z=-0.01 gives z=0.012.
            copy.transform.localPosition = new Vector3(-after.center.x, -after.center.y, 0.002f - after.min.z);
            // The model's own pose. SetRocker tilts 14° either way about x from it.
            if (rocker != null) rockerRest = rocker.localRotation;
            SetRocker(on, instant: true);
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo("[RoomSwitch] switch on the wall: " + after.size.x.ToString("0.000") + " x " +
                                   after.size.y.ToString("0.000") + " m, " + after.size.z.ToString("0.000") + " m deep.");
            }
            return true;
        }

        private static Material plateMat;

        /// <summary>
        /// Copies the "furn_plastic" library material, or makes a fresh HDRP/Lit one, then forces
        /// an off-white colour with no texture, no emission and smoothness 0.45.
        /// </summary>
        private static Material PlateMat()
        {
            if (plateMat != null) return plateMat;
            var g = MaterialLibrary.Get("furn_plastic");
            plateMat = g != null ? new Material(g) : new Material(Shader.Find("HDRP/Lit"));
            plateMat.name = "BR_SwitchPlate";
            plateMat.SetColor("_BaseColor", new Color(0.88f, 0.86f, 0.81f));
            plateMat.SetTexture("_BaseColorMap", null);
            if (plateMat.HasProperty("_EmissiveColor")) plateMat.SetColor("_EmissiveColor", Color.black);
            if (plateMat.HasProperty("_Smoothness")) plateMat.SetFloat("_Smoothness", 0.45f);
            return plateMat;
        }

        // --- being watched ---

        private void Update()
        {
            if (!ready || Time.time < nextLook) return;
            nextLook = Time.time + 0.4f;
            // Host only: a still-life enemy coming within 2 m gets one roll at switching the lights off.
            var net = NetworkManager.Singleton;
            // Only the host rolls for enemies. The resulting Request broadcasts to everyone.
            if (net == null || !net.IsServer || RoundManager.Instance == null) return;
            Vector3 here = transform.position;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead || !StillLifeAI.Is(e)) continue;
                // A squared distance of 4 is 2 m. Leaving drops the enemy from near, so it gets a
                // fresh roll when it comes back.
                if ((e.transform.position - here).sqrMagnitude >= 4f) { near.Remove(e); continue; }
                if (!near.Add(e)) continue; // already there, already had its roll
                // A 40% chance, only while the lights are on. An enemy that arrives while they are
                // off uses up its roll anyway.
                if (on && Random.value < 0.4f) Request(false);
            }
        }

        /// <summary>
        /// Quantises each coordinate to 5 cm, multiplies by a prime and XORs the three. Example:
        /// (1,0,0) gives 20*73856093 = 1477121860. Larger products wrap around in int.
        /// </summary>
        static int Id(Vector3 p)
            => Mathf.RoundToInt(p.x * 20f) * 73856093 ^ Mathf.RoundToInt(p.y * 20f) * 19349663 ^ Mathf.RoundToInt(p.z * 20f) * 83492791;

        // --- interaction ---

        private void SetupTrigger()
        {
            var layer = LayerMask.NameToLayer("InteractableObject");
            // Uses layer 9 when "InteractableObject" is not defined.
            var host = new GameObject(InteractName) { layer = layer >= 0 ? layer : 9 };
            host.transform.SetParent(transform, false);
            host.transform.localPosition = new Vector3(0f, 0f, 0.06f); // just off the plate
            try
            { host.tag = "InteractTrigger"; }
            catch (UnityException) { } // tag not defined in this build
            var box = host.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The trigger is 0.3 m wide, 0.4 m tall and 0.12 m deep, its centre 6 cm out from the
            // wall.
            box.size = new Vector3(PlateH, 0.4f, 0.12f);
            trigger = host.AddComponent<InteractTrigger>();
            // Without ship icons, the icons are borrowed from the first other trigger in the scene
            // that has one.
            if (hoverIcon == null)
                foreach (var other in Object.FindObjectsOfType<InteractTrigger>())
                    if (other != trigger && other.hoverIcon != null)
                    {
                        hoverIcon = other.hoverIcon;
                        disabledHoverIcon = other.disabledHoverIcon;
                        break;
                    }
            trigger.hoverIcon = hoverIcon;
            trigger.disabledHoverIcon = disabledHoverIcon;
            trigger.hoverTip = "Switch lights : [E]";
            trigger.disabledHoverTip = "";
            trigger.interactable = true;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = false;
            trigger.interactCooldown = true;
            trigger.cooldownTime = 0.3f;
            // A trigger added in code starts with null events: every one is constructed.
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();
            // Each interaction asks for the opposite of the current state.
            trigger.onInteract.AddListener((_) => Request(!on));
        }

        // Switches the lamps, turns the rocker and clicks.
        private void Apply(bool value)
        {
            // Repeated values return here, so the SetMsg echo reaching a peer that already applied
            // the change does nothing.
            if (!ready || value == on) return;
            on = value;
            foreach (var l in lights)
                if (l != null) l.SetActive(on);
            // Relit anchors have their animators set to the power state, so lamps switched on
            // during a power cut stay dark.
            if (on)
            {
                bool power = PowerOn();
                foreach (var l in lights)
                    if (l != null)
                        foreach (var animator in l.GetComponentsInChildren<Animator>(true))
                            animator.SetBool("on", power);
            }
            SetRocker(on, instant: false);
            var clips = on ? onClips : offClips;
            if (clips != null && clips.Length > 0 && src != null) src.PlayOneShot(clips[Random.Range(0, clips.Length)]);
        }

        // Power is on unless it's off for good or the breaker box is switched off.
        private static bool PowerOn()
        {
            var round = RoundManager.Instance;
            if (round != null && round.powerOffPermanently) return false;
            // When no breaker exists, the search repeats on every call and power counts as on.
            if (breaker == null) breaker = Object.FindObjectOfType<BreakerBox>();
            return breaker == null || breaker.isPowerOn;
        }

        private void SetRocker(bool up, bool instant)
        {
            if (rocker == null) return;
            var target = rockerRest * Quaternion.Euler(up ? RockerAngle : -RockerAngle, 0f, 0f);
            if (instant) { rocker.localRotation = target; return; }
            // Stops any running Flick so two don't fight over the rocker. Start has already ended
            // by then, because Apply needs ready.
            StopAllCoroutines();
            StartCoroutine(Flick(target));
        }

        private IEnumerator Flick(Quaternion to)
        {
            var from = rocker.localRotation;
            // Turns the rocker over 0.07 s, then snaps it exactly to the target.
            for (float t = 0; t < FlickTime; t += Time.deltaTime)
            {
                rocker.localRotation = Quaternion.Slerp(from, to, t / FlickTime);
                yield return null;
            }
            rocker.localRotation = to;
        }

        private void Request(bool value)
        {
            // The change shows at once for whoever clicked, before any message goes out.
            Apply(value); // instant, for whoever clicked
            var net = NetworkManager.Singleton;
            // Without a listening network manager the change stays local.
            if (net == null || !net.IsListening || net.CustomMessagingManager == null) return;
            // The 8-byte buffer holds the int id and the bool.
            using (var w = new FastBufferWriter(8, Allocator.Temp))
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(value);
                if (net.IsServer) net.CustomMessagingManager.SendNamedMessageToAll(SetMsg, w);
                else net.CustomMessagingManager.SendNamedMessage(ReqMsg, NetworkManager.ServerClientId, w);
            }
        }

        private static void EnsureHandlers()
        {
            var net = NetworkManager.Singleton;
            if (net == null || net.CustomMessagingManager == null || registeredOn == net.CustomMessagingManager) return;
            registeredOn = net.CustomMessagingManager; // per manager: a new game's is a new one
            registeredOn.RegisterNamedMessageHandler(ReqMsg, (sender, r) =>
            {
                r.ReadValueSafe(out int rid);
                r.ReadValueSafe(out bool value);
                // A host receiving a request runs Request, which applies the change and then
                // broadcasts SetMsg.
                if (all.TryGetValue(rid, out var room)) room.Request(value);
            });
            registeredOn.RegisterNamedMessageHandler(SetMsg, (sender, r) =>
            {
                r.ReadValueSafe(out int rid);
                r.ReadValueSafe(out bool value);
                // SetMsg only applies the change and never resends it. Unknown ids are ignored.
                if (all.TryGetValue(rid, out var room)) room.Apply(value);
            });
        }
    }
}
