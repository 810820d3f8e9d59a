using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace BackroomsLevel0
{
    // A roll of tape that lays mesh strips on floors and walls inside the
    // building. Replication rides a named message and the strips are
    // cosmetic.
    internal class TapeRollItem : GrabbableObject
    {
        internal const string ItemName = "Tape";
        internal const string Msg = "TheComplex.Tape";
        internal const int Strips = 25;
        internal const int Price = 40;

        internal static Item ItemDef;
        internal static GameObject Prefab;
        /// <summary>
        /// A new roll starts full; a loaded roll takes its saved count in LoadItemSaveData.
        /// </summary>
        private int left = Strips;
        private bool placing;
        private Vector3 startPoint;
        private Vector3 startNormal;
        /// <summary>
        /// Starts at -1 so no real frame counts as already finished.
        /// </summary>
        private int finishFrame = -1;
        private GameObject preview;
        private MeshFilter previewMesh;
        // The click that starts a strip must not be the same one that ends it.
        private int startFrame;
        private const float Reach = 5f;    // metres, how far aiming reaches
        private const float EndReach = 5f; // metres, how far the end may be from the player
        private const float MaxLength = 40f;
        private const float Width = 0.1f;
        private const float Lift = 0.006f; // raised a hair so it clears z-fighting
        private const float ArrowRepeat = 2.5f;

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        private static class Register
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Registered on every round start, because the network manager can change between
                // sessions.
                EnsureHandler();
            }
        }

        // Borrow the grab, drop and pocket sounds and the grab animation from
        // a stock item. Prefab references are shared, not copies, so this
        // costs nothing.
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        private static class Sounds
        {
            [HarmonyPostfix]
            private static void Postfix(StartOfRound __instance)
            {
                // Before Create has run there is no item to fill in.
                if (ItemDef == null || __instance.allItemsList == null) return;
                foreach (Item it in __instance.allItemsList.itemsList)
                {
                    if (it == null) continue;
                    if (it.itemName != "Spray paint" && it.itemName != "Flashlight") continue;
                    // Only empty fields are filled, from the first stock item that matches.
                    if (ItemDef.grabSFX == null) ItemDef.grabSFX = it.grabSFX;
                    if (ItemDef.dropSFX == null) ItemDef.dropSFX = it.dropSFX;
                    if (ItemDef.pocketSFX == null) ItemDef.pocketSFX = it.pocketSFX;
                    if (string.IsNullOrEmpty(ItemDef.grabAnim)) ItemDef.grabAnim = it.grabAnim;
                    break;
                }
            }
        }

        private class Loader : MonoBehaviour { }

        private static Material tape, core, holo, strip;
        private static Texture2D arrows;

        // A white base with the direction arrows printed into it: every strip
        // shares one material and one batch.
        private static Material TapeMat()
        {
            if (tape != null) return tape;
            tape = Make(Color.white, Color.black);
            tape.SetTexture("_BaseColorMap", ArrowTexture());
            return tape;
        }

        private static Texture2D ArrowTexture()
        {
            if (arrows != null) return arrows;
            arrows = new Texture2D(256, 256, TextureFormat.RGBA32, true)
            {
                name = "BR_TapeArrows", wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            var px = new Color32[256 * 256];
            Color dark = new Color(0.04f, 0.42f, 0.24f);  // dark green
            Color card = new Color(0.90f, 0.93f, 0.88f);  // a touch cooler than clean white
            for (int row = 0; row < 256; row++)
            {
                for (int col = 0; col < 256; col++)
                {
                    float across = (col + 0.5f) / 256f;
                    // Arrow points travel along the tape, bent into a chevron
                    // by the distance from the middle of its width.
                    float rel = Mathf.Repeat((row + 0.5f) / 256f + 0.4f * Mathf.Abs(across - 0.5f), 1f);
                    // Distance to the nearest edge between the two colours.
                    float cl = Mathf.Min(Mathf.Abs(rel - 0f), Mathf.Abs(rel - 0.5f), Mathf.Abs(rel - 1f)) * 256f;
                    Color c = rel < 0.5f ? dark : card;
                    // Within one texel of an edge the two colours blend: half and half right on
                    // the edge, and pure colour one texel away.
                    if (cl < 1f) c = Color.Lerp(dark, card, 0.5f + (rel < 0.5f ? -0.5f : 0.5f) * cl);
                    px[row * 256 + col] = c;
                }
            }
            arrows.SetPixels32(px);
            // Builds the mipmaps and then drops the CPU copy, so the pixels cannot be rewritten
            // afterwards.
            arrows.Apply(true, true);
            return arrows;
        }

        // The placing sound, loaded from the media folder.
        private static AudioClip placeClip;

        private static void LoadSound()
        {
            string dir = MediaLocator.Find("Sounds (Tape)", "Sounds",
                f => Path.GetFileName(f).StartsWith("tape_", StringComparison.OrdinalIgnoreCase));
            if (dir == null) return;
            string file = Path.Combine(dir, "tape_place.wav");
            if (!File.Exists(file)) return;
            // Static code cannot run a coroutine, so a hidden, persistent object hosts one through
            // the empty Loader.
            var host = new GameObject("BR_TapeSoundLoader") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Loader>().StartCoroutine(Load(file));
        }

        private static IEnumerator Load(string file)
        {
            // UnityWebRequest takes a URI, so the file path is turned into a file URI.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType.WAV))
            {
                var dh = req.downloadHandler as DownloadHandlerAudioClip;
                // The whole clip is decoded up front rather than streamed.
                if (dh != null) { dh.streamAudio = false; dh.compressed = false; }
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("[Tape] could not load " + file + ": " + req.error);
                    yield break;
                }
                placeClip = Plugin.Keep(DownloadHandlerAudioClip.GetContent(req));
                if (placeClip != null) placeClip.name = "BR_tape_place";
                Plugin.Log.LogInfo("[Tape] placing sound loaded.");
            }
        }

        // A one-shot 3D sound where the strip was laid, slightly different in
        // pitch each time so a run of taping does not buzz alike.
        private static void PlaceSound(Vector3 at, Vector3 a, Vector3 b)
        {
            if (placeClip == null) return;
            // A hash of the two ends, not a random number: every machine laying the same strip
            // gets the same pitch.
            float wobble = Mathf.Abs(Mathf.Sin(a.x * 12.9898f + a.z * 78.233f + b.x * 37.719f + b.z * 4.581f) * 43758.547f) % 1f;
            var go = new GameObject("TapeSound") { transform = { position = at } };
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 18f;
            // Pitch runs from 0.85 to 1.18.
            src.pitch = Mathf.Lerp(0.85f, 1.18f, wobble);
            src.PlayOneShot(placeClip, 0.9f);
            // A lower pitch plays the clip longer. A 1 s clip at pitch 0.85 lasts about 1.18 s,
            // and 0.2 s is added before the object goes.
            UnityEngine.Object.Destroy(go, placeClip.length / src.pitch + 0.2f);
        }

        private static Material StripMat()
        {
            if (strip != null) return strip;
            // Any opaque unlit HDRP material already loaded in the game;
            // failing that, a fresh one made from the shader.
            var donor = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(
                m => m != null && m.shader != null && m.shader.name == "HDRP/Unlit"
                     && !m.IsKeywordEnabled("_ALPHATEST_ON")
                     && !m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"));
            if (donor == null)
            {
                Shader unlit = Shader.Find("HDRP/Unlit");
                if (unlit != null) donor = new Material(unlit);
            }
            // Without any unlit shader, the preview falls back to the tape's own material.
            if (donor == null) return strip = TapeMat(); // last resort: the tape itself
            strip = new Material(donor) { name = "BR_TapeStrip" };
            // Any texture copied from the donor is cleared, so the colour shows plain.
            if (strip.HasProperty("_UnlitColorMap")) strip.SetTexture("_UnlitColorMap", null);
            if (strip.HasProperty("_UnlitColor")) strip.SetColor("_UnlitColor", new Color(0.95f, 0.78f, 0.06f));
            if (strip.HasProperty("_EmissiveColor")) strip.SetColor("_EmissiveColor", Color.black);
            Plugin.Log.LogInfo("[Tape] strip material from " + donor.name + " (" + donor.shader.name + ").");
            return strip;
        }

        // The cardboard core.
        private static Material CoreMat()
        {
            return core != null ? core : core = Make(new Color(0.55f, 0.42f, 0.27f), Color.black);
        }

        private void Cancel() { placing = false; ShowPreview(false); }

        private static Material HoloMat()
        {
            // The strip material, repainted: the preview then looks exactly
            // like what will be taped down, just in cyan.
            if (holo != null) return holo;
            holo = new Material(StripMat()) { name = "BR_TapePreview" };
            // Donors without an unlit colour take the colour through _BaseColor.
            if (holo.HasProperty("_UnlitColor")) holo.SetColor("_UnlitColor", new Color(0.3f, 0.9f, 1f));
            else holo.SetColor("_BaseColor", new Color(0.3f, 0.9f, 1f));
            return holo;
        }
        public override void Start()
        {
            base.Start();
            // Give the tape one material and the core the other, so it reads
            // as tape on a cardboard core.
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
                r.sharedMaterials = new Material[] { TapeMat(), CoreMat() };
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            Plugin.Log.LogInfo($"[Tape] click (down {buttonDown}, local {LocalHolder()}, placing {placing}, left {left}).");
            // Only the press, and only on the holder's own machine; other players get the strip by
            // message.
            if (!buttonDown || !LocalHolder()) return;
            if (left <= 0) { Tip("The roll is empty."); return; }
            if (placing) { Finish(); return; }
            if (!Aim(out RaycastHit hit)) { Tip("Tape only sticks to floors and walls inside the building."); return; }
            startPoint = hit.point;
            startNormal = hit.normal;
            placing = true;
            startFrame = Time.frameCount;
            Plugin.Log.LogInfo($"[Tape] started at {hit.point} on {hit.collider.name} (normal {hit.normal}).");
            ShowPreview(true);
        }

        private void Finish()
        {
            // Both ItemActivate and the input read in Update can call this in the same frame. The
            // start frame stops the opening click from also ending the strip, and finishFrame
            // stops the second click from laying two strips.
            if (!placing || Time.frameCount == startFrame || Time.frameCount == finishFrame) return;
            finishFrame = Time.frameCount;
            EndPoint(out Vector3 end);
            // A second click with nowhere new to look has nowhere to put it:
            // keep the strip and keep aiming rather than charging for a nub.
            if ((end - startPoint).magnitude < Width) { Plugin.Log.LogInfo("[Tape] too short."); Tip("Too short."); return; }
            placing = false;
            ShowPreview(false);
            // The count drops before Send, so the message carries the count after this strip.
            left--;
            Lay(startPoint, end, startNormal);
            Plugin.Log.LogInfo($"[Tape] laid {(end - startPoint).magnitude:0.00} m, {left} left.");
            Send(startPoint, end, startNormal, NetworkObjectId, left);
            UpdateTips();
        }

        // While placing, the preview follows the aim and the second click is
        // also read straight from the input action each frame.
        public override void Update()
        {
            base.Update();
            if (!placing) return;
            // Losing the roll or pocketing it mid-strip drops the strip.
            if (!LocalHolder() || isPocketed) { placing = false; ShowPreview(false); return; }
            EndPoint(out Vector3 end);
            // The preview rebuilds into its existing mesh every frame.
            previewMesh.sharedMesh = StripMesh(startPoint, end, startNormal, previewMesh.sharedMesh);
            // If the input lookup throws, only this extra read is skipped; the ItemActivate path
            // still works.
            try
            {
                var a = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("ActivateItem", false);
                if (a != null && a.WasPressedThisFrame()) Finish();
            }
            catch { }
        }

        /// <summary>
        /// Putting the roll away or dropping it ends any strip in progress.
        /// </summary>
        public override void PocketItem() { Cancel(); base.PocketItem(); }
        public override void DiscardItem() { Cancel(); base.DiscardItem(); }
        public override void EquipItem()
        {
            base.EquipItem();
            UpdateTips();
        }

        public override void OnDestroy()
        {
            if (preview != null) Destroy(preview);
            base.OnDestroy();
        }

        public override int GetItemDataToSave() => left;

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            // A saved value outside 0 to 25 is pulled back into range.
            left = Mathf.Clamp(saveData, 0, Strips);
        }

        // --- placing ----------------------------------------------------------

        private bool LocalHolder()
            => playerHeldBy != null && GameNetworkManager.Instance != null
               && playerHeldBy == GameNetworkManager.Instance.localPlayerController;

        // Aims from the carrier's camera, and only at the inside of the
        // building: tape does not stick to the air or to the sky.
        private bool Aim(out RaycastHit hit)
        {
            Transform cam = playerHeldBy.gameplayCamera.transform;
            // Outside the building, or with nothing within 5 m, there is nothing to start on.
            if (!playerHeldBy.isInsideFactory || !Physics.Raycast(cam.position, cam.forward, out hit,
                    Reach, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            { hit = default; return false; }
            // The strip runs on the surface it was laid on, which only works on
            // walls and floors: anything between steeply off vertical is a slope.
            if (hit.normal.y < 0.7f && Mathf.Abs(hit.normal.y) > 0.3f) return false;
            // Ceiling and overhang surfaces: nothing to tape to.
            if (hit.normal.y <= -0.3f) return false;
            return true;
        }

        // Where the end of the strip goes: out along the surface from the
        // start by where the player is looking, clipped to the reach and to
        // anything in the way.
        private bool EndPoint(out Vector3 end)
        {
            Transform cam = playerHeldBy.gameplayCamera.transform;
            var plane = new Plane(startNormal, startPoint);
            var ray = new Ray(cam.position, cam.forward);
            // enter must be positive so the plane is hit in front of the camera, not behind it.
            if (plane.Raycast(ray, out float enter) && enter > 0f)
                end = ray.GetPoint(enter);
            else // looking away from the surface: run along the view, flattened onto it
            {
                Vector3 along = Vector3.ProjectOnPlane(cam.forward, startNormal);
                // Looking straight along the normal leaves no direction on the surface. The end
                // then stays on the start point and Finish refuses it.
                end = startPoint + (along.sqrMagnitude > 0.0001f ? along.normalized : Vector3.zero) * MaxLength;
            }
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // End where the aim runs into something before the surface would.
            Vector3 ep = end - cam.position;
            if (Physics.Raycast(cam.position, ep.normalized, out RaycastHit blocked,
                    ep.magnitude - 0.05f, mask, QueryTriggerInteraction.Ignore))
                end = plane.ClosestPointOnPlane(blocked.point);
            if ((end - startPoint).magnitude > MaxLength)
                end = startPoint + (end - startPoint).normalized * MaxLength;
            // A strip has to end within reach of where the player is standing
            // now, not of where they are aiming.
            Vector3 s = playerHeldBy.transform.position;
            Vector3 cp = plane.ClosestPointOnPlane(s);
            float perp = Vector3.Distance(s, cp);
            // Of the points on the strip's plane, only those within a circle can be within
            // EndReach of the player. For example, standing 3 m off the plane leaves sqrt(25 - 9)
            // = 4 m. At 5 m or more the radius is 0, the end falls on the foot point, and Finish
            // usually turns it away as too short.
            float reach = Mathf.Sqrt(Mathf.Max(0f, EndReach * EndReach - perp * perp));
            Vector3 fromCp = end - cp;
            if (fromCp.magnitude > reach)
                end = cp + (fromCp.sqrMagnitude > 0.000001f ? fromCp.normalized : Vector3.zero) * reach;
            // Clamp the length once more.
            if ((end - startPoint).magnitude > MaxLength)
                end = startPoint + (end - startPoint).normalized * MaxLength;
            // And in a straight line between the two ends: clearing the wall
            // next door must not earn a strip that ends in it or lifts through
            // what lies between. Stop the end short of whatever that ray hits.
            Vector3 walk = end - startPoint;
            if (walk.sqrMagnitude > 0.0001f
                && Physics.Raycast(startPoint + startNormal * 0.15f, walk.normalized,
                        out RaycastHit between, walk.magnitude, mask, QueryTriggerInteraction.Ignore))
                end = startPoint + walk.normalized * Mathf.Max(0f, between.distance - 0.05f);
            return true;
        }

        private void ShowPreview(bool on)
        {
            if (on && preview == null)
            {
                preview = new GameObject("TapePreview");
                previewMesh = preview.AddComponent<MeshFilter>();
                preview.AddComponent<MeshRenderer>().sharedMaterial = HoloMat();
            }
            if (preview != null) preview.SetActive(on);
        }

        private void UpdateTips()
        {
            if (!LocalHolder()) return;
            try { HUDManager.Instance.ChangeControlTipMultiple(new[] {
                left > 0 ? $"Place tape ({left} left) : [LMB]" : "Roll empty"}, true, itemProperties); }
            catch { }
        }

        // Short messages go through the HUD tip.
        private static void Tip(string text)
        {
            try { HUDManager.Instance.DisplayTip(ItemName, text, false, false, "LC_Tip1"); }
            catch { }
        }

        // --- the mesh ---------------------------------------------------------

        // "reuse" recycles the preview's mesh while the player is aiming, so
        // the preview reallocates nothing; a placed strip gets a fresh mesh.
        private static Mesh StripMesh(Vector3 a, Vector3 b, Vector3 n, Mesh reuse = null)
        {
            // side runs across the strip, u along it: the arrows on the tape
            // then all point one way, down the tape towards where it is going.
            Vector3 U = (b - a).sqrMagnitude > 0.000001f ? (b - a).normalized
                      : Vector3.Cross(n, Vector3.right).normalized;
            // Half the width to each side: 0.05 m either way for a 0.1 m strip.
            Vector3 v = Vector3.Cross(n, U).normalized * (Width * 0.5f);
            Vector3 lift = n * Lift;
            float len = (b - a).magnitude;
            Mesh m;
            if (reuse != null) m = reuse;
            else { m = new Mesh(); m.name = "BR_Tape"; }
            m.Clear();
            m.vertices = new[] { a - v + lift, a + v + lift, b + v + lift, b - v + lift };
            m.normals = new[] { n, n, n, n };
            // Arrows repeat every quarter metre down the strip.
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0),
                           new Vector2(1, len / 0.25f), new Vector2(0, len / 0.25f) };
            // Wind the triangles so they face along the surface normal.
            Vector3 planeN = Vector3.Cross(m.vertices[1] - m.vertices[0], m.vertices[2] - m.vertices[0]);
            // Whichever way U and side point, the visible face must be on the normal's side, or
            // the strip culls away.
            m.triangles = Vector3.Dot(planeN, n) > 0f ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            return m;
        }

        private static void Lay(Vector3 a, Vector3 b, Vector3 n)
        {
            var go = new GameObject("TapeStrip");
            // The strips are spawned into the dungeon root so they clear with
            // the rest of the level.
            Transform root = RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null
                             && RoundManager.Instance.dungeonGenerator.Generator != null
                ? RoundManager.Instance.dungeonGenerator.Generator.Root?.transform : null;
            // The strip's vertices are in world coordinates, with the object at the world origin.
            // Keeping the world position on reparenting leaves it there, so the strip stays where
            // it was aimed.
            if (root != null) go.transform.SetParent(root, true);
            Mesh mesh = StripMesh(a, b, n);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = TapeMat();
            OwnedMeshes.Own(go, mesh);
            PlaceSound((a + b) / 2f, a, b);
        }

        // --- networking -------------------------------------------------------

        private static CustomMessagingManager registeredOn;

        private static void Send(Vector3 a, Vector3 b, Vector3 n, ulong roll, int left)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) return;
            // a, b and n take 36 bytes, roll 8, left 4 and the sender 8: 56 bytes, within the 64
            // reserved.
            using (var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(a); w.WriteValueSafe(b); w.WriteValueSafe(n);
                w.WriteValueSafe(roll); w.WriteValueSafe(left);
                ulong me = nm.LocalClientId;
                w.WriteValueSafe(me);
                // A host is the server itself, so it relays straight to the others. A client sends
                // only to the server, which lays the strip and relays it on.
                if (nm.IsServer) Relay(nm, w, nm.LocalClientId);
                else nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void Relay(NetworkManager nm, FastBufferWriter w, ulong placer)
        {
            var others = new List<ulong>();
            foreach (ulong cid in nm.ConnectedClientsIds)
                if (cid != placer && cid != NetworkManager.ServerClientId) others.Add(cid);
            if (others.Count > 0)
                nm.CustomMessagingManager.SendNamedMessage(Msg, others, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void EnsureHandler()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // A new session brings a new messaging manager. Registering again per manager keeps
            // one handler on each, however often StartOfRound starts.
            if (registeredOn == nm.CustomMessagingManager) return;
            registeredOn = nm.CustomMessagingManager;
            registeredOn.RegisterNamedMessageHandler(Msg, (sender, r) =>
            {
                // Reads must match the write order in Send and in the relay below.
                r.ReadValueSafe(out Vector3 a); r.ReadValueSafe(out Vector3 b); r.ReadValueSafe(out Vector3 n);
                r.ReadValueSafe(out ulong roll); r.ReadValueSafe(out int left); r.ReadValueSafe(out ulong placer);
                NetworkManager m = NetworkManager.Singleton;
                // The server knows who sent a strip; a client's own word on it is not used.
                if (m.IsServer && sender != NetworkManager.ServerClientId) placer = sender;
                // The placer already laid the strip and played its sound in Finish; laying it
                // again here would double it.
                if (placer == m.LocalClientId) return;
                // Non-finite or zero-length normals would break the mesh, so the message is
                // dropped before anything is laid.
                if (!Finite(a) || !Finite(b) || !Finite(n) || n.sqrMagnitude < 0.000001f) return;
                // Finish clamps length to MaxLength, so anything longer did not come from Finish.
                // The 0.01 m margin allows for float rounding in that clamp.
                if ((b - a).magnitude > MaxLength + 0.01f) return;
                n = n.normalized;
                // Keeps a received count within what a roll can hold.
                left = Mathf.Clamp(left, 0, Strips);
                Lay(a, b, n);
                // Brings the roll's count up to date on this machine if the roll is spawned here,
                // so whoever picks it up next sees the right number.
                if (m.SpawnManager != null && m.SpawnManager.SpawnedObjects.TryGetValue(roll, out NetworkObject obj)
                    && obj.TryGetComponent<TapeRollItem>(out var tr)) tr.left = left;
                if (m.IsServer)
                {
                    using (var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
                    {
                        w.WriteValueSafe(a); w.WriteValueSafe(b); w.WriteValueSafe(n);
                        // The relayed copy carries the normalised normal, the clamped count and
                        // the placer as the server saw it.
                        w.WriteValueSafe(roll); w.WriteValueSafe(left); w.WriteValueSafe(placer);
                        Relay(m, w, placer);
                    }
                }
            });
        }

        private static bool Finite(Vector3 v)
            => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        // --- build ------------------------------------------------------------

        private static Material Make(Color c, Color glow)
        {
            Material donor = MaterialLibrary.Get("furn_plastic");
            var m = donor != null ? new Material(donor) : new Material(Shader.Find("HDRP/Lit"));
            m.SetColor("_BaseColor", c);
            m.SetColor("_EmissiveColor", glow);
            m.SetTexture("_BaseColorMap", null);
            return m;
        }

        internal static void Create()
        {
            // An inactive holder keeps the prefab's components from waking up. It also survives
            // scene loads and stays out of the hierarchy.
            var holder = new GameObject("BR_TapeHolder");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);

            var go = new GameObject("TapeRoll") { layer = 6, tag = "PhysicsProp" };
            go.transform.SetParent(holder.transform, false);
            var core = new MeshBuilder();
            core.LatheOpen(Vector3.zero, new[] {
                new Vector2(0.054f, 0.003f), new Vector2(0.060f, 0.003f),
                new Vector2(0.060f, 0.078f), new Vector2(0.054f, 0.078f), new Vector2(0.054f, 0.003f) }, 32);
            Mesh mesh = Combine(RollTape(0.064f, Width, 0.075f), core.ToMesh("BR_TapeRoll_Core"));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var col = go.AddComponent<BoxCollider>();
            // The centre sits at half the roll's 0.075 m height. The 0.2 m width is twice the
            // tape's 0.1 m outer radius.
            col.center = new Vector3(0f, 0.0375f, 0f);
            col.size = new Vector3(0.2f, 0.075f, 0.2f);
            var no = go.AddComponent<NetworkObject>();
            // The prefab is built in code, so nothing assigns it a network id. A hash of a fixed
            // string gives every machine the same GlobalObjectIdHash, so spawns of this prefab
            // match up across the session.
            typeof(NetworkObject).GetField("GlobalObjectIdHash",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(no, Fnv("BackroomsLevel0.Item.TapeRoll"));
            // An audio source for the item's own sounds.
            var au = go.AddComponent<AudioSource>();
            au.playOnAwake = false;
            au.spatialBlend = 1f;
            au.rolloffMode = AudioRolloffMode.Linear;
            au.maxDistance = 15f;
            var tr = go.AddComponent<TapeRollItem>();
            tr.grabbable = true;
            tr.mainObjectRenderer = mr;

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "TapeRollItem";
            item.itemName = ItemName;
            item.spawnPrefab = go;
            item.creditsWorth = Price;
            item.weight = 1.01f;
            item.isScrap = false;
            item.canBeGrabbedBeforeGameStart = true;
            item.itemSpawnsOnGround = true;
            item.twoHanded = false;
            item.holdButtonUse = false;
            item.canBeInspected = false;
            item.requiresBattery = false;
            item.automaticallySetUsingPower = false;
            item.syncUseFunction = false;
            // Keeps the count that GetItemDataToSave returns.
            item.saveItemVariable = true;
            item.highestSalePercentage = 80;
            item.verticalOffset = 0.04f;
            item.restingRotation = Vector3.zero;
            item.positionOffset = new Vector3(0f, 0.06f, -0.05f);
            item.rotationOffset = new Vector3(90f, 0f, 0f);
            // UpdateTips replaces this with the running count once the roll is held.
            item.toolTips = new[] { "Place tape : [LMB]" };
            item.itemIcon = Icon();

            tr.itemProperties = item;
            ItemDef = item;
            Prefab = go;

            // The store entry with its info page.
            var shop = ScriptableObject.CreateInstance<TerminalNode>();
            shop.name = "TapeInfo";
            shop.clearPreviousText = true;
            shop.maxCharactersToType = 35;
            shop.displayText = $"A roll of bright yellow tape, {Strips} strips to a roll.\n"
                               + "\nClick once on a floor or wall inside the building, look where the strip should end"
                               + " and click again to lay it. Mark your way back out.\n\n";
            // The prefab is registered before the store entry that spawns it.
            NetworkPrefabs.RegisterNetworkPrefab(go);
            Items.RegisterShopItem(item, null, null, shop, Price);
            LoadSound();
            Plugin.Log.LogInfo($"[Tape] tape roll registered in the store ({Price} credits, {Strips} strips).");
        }

        private static Mesh Combine(Mesh a, Mesh b)
        {
            var m = new Mesh { name = "BR_TapeRoll" };
            var parts = new[]
            {
                new CombineInstance { mesh = a, transform = Matrix4x4.identity },
                new CombineInstance { mesh = b, transform = Matrix4x4.identity },
            };
            // Submeshes are not merged, so the tape becomes submesh 0 and the core submesh 1.
            // Start's material array relies on that order.
            m.CombineMeshes(parts, false, false);
            return m;
        }

        // The tape on the roll: an outer band carrying the arrows, top and
        // bottom caps and the wall of the hole.
        private static Mesh RollTape(float ri, float ro, float h)
        {
            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n,
                Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 nb, Vector3 nc)
            {
                int s = v.Count;
                v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                nrm.Add(n); nrm.Add(nb); nrm.Add(nc); nrm.Add(n);
                uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
                // Winding follows the declared normal so nothing can cull.
                Vector3 pn = Vector3.Cross(b - a, c - a);
                Vector3 mean = (n + nb + nc) / 3f;
                // Comparing against the mean of the declared normals keeps each face showing on
                // its normal's side.
                if (Vector3.Dot(pn, mean) > 0f) tri.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                else tri.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
            }
            int seg = 48;
            // A whole number of arrows around the ring, at least one.
            float arrowsU = Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * ro / (h * ArrowRepeat)));
            // Caps and the hole all sample one fixed texel, so they come out a flat colour.
            Vector2 capUV = new Vector2(0.02f, 0.75f);
            for (int i = 0; i < seg; i++)
            {
                float t0 = i / (float)seg, t1 = (i + 1) / (float)seg;
                Vector3 d0 = new Vector3(Mathf.Cos(t0 * 2f * Mathf.PI), 0f, Mathf.Sin(t0 * 2f * Mathf.PI));
                Vector3 d1 = new Vector3(Mathf.Cos(t1 * 2f * Mathf.PI), 0f, Mathf.Sin(t1 * 2f * Mathf.PI));
                float u0 = t0 * arrowsU, u1 = t1 * arrowsU;
                // Outer face.
                Quad(d0 * ro, d0 * ro + Vector3.up * h, d1 * ro + Vector3.up * h, d1 * ro,
                     d0, new Vector2(0, u0), new Vector2(1, u0), new Vector2(1, u1), new Vector2(0, u1), d0, d1);
                // Top cap (ring between hole and outer edge).
                Quad(d0 * ri + Vector3.up * h, d0 * ro + Vector3.up * h, d1 * ro + Vector3.up * h, d1 * ri + Vector3.up * h,
                     Vector3.up, capUV, capUV, capUV, capUV, Vector3.up, Vector3.up);
                // Bottom cap.
                Quad(d0 * ri, d1 * ri, d1 * ro, d0 * ro,
                     Vector3.down, capUV, capUV, capUV, capUV, Vector3.down, Vector3.down);
                // Hole wall, drawn too so the roll reads as a roll from below.
                Quad(d0 * ri, d1 * ri, d1 * ri + Vector3.up * h, d0 * ri + Vector3.up * h,
                     -d0, capUV, capUV, capUV, capUV, -d1, -d1);
            }
            var m = new Mesh { name = "BR_TapeRoll_Tape" };
            m.SetVertices(v);
            m.SetNormals(nrm);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }

        private static Color ArrowAt(float u, float v)
        {
            float rel = Mathf.Repeat(v + 0.4f * Mathf.Abs(u - 0.5f), 1f);
            return rel < 0.5f ? new Color(0.040f, 0.42f, 0.24f) : new Color(0.90f, 0.93f, 0.88f);
        }

        // The icon: the roll seen at a slant, arrows on the band, a cardboard
        // core and the hole.
        private static Sprite Icon()
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "BR_TapeIcon", filterMode = FilterMode.Bilinear };
            Color32[] px = new Color32[128 * 128];
            float cx = 64f, y0 = 52f, rw = 54f, rx = 22f, rt = 36f, rc = 14.7f, rh = 31f, rhh = 12.6f;
            Color band = new Color(0.55f, 0.40f, 0.24f);
            Color core = new Color(0.30f, 0.21f, 0.12f);
            Color arrow = new Color(0.88f, 0.90f, 0.85f);
            for (int yy = 0; yy < 128; yy++)
                for (int xx = 0; xx < 128; xx++)
                {
                    float x = xx + 0.5f - cx;
                    float yRaw = 127 - yy + 0.5f;
                    Color col = new Color(0f, 0f, 0f, 0f);
                    // Outward-facing edge of the band, shades by longitude.
                    float nz = x / rw;
                    if (Mathf.Abs(nz) < 1f)
                    {
                        float off = rx * Mathf.Sqrt(1f - nz * nz);
                        float ys = y0 + off, yw = ys + rt;
                        if (yRaw >= ys && yRaw <= yw)
                        {
                            float lon = Mathf.Asin(nz);
                            float v = (yRaw - ys) / rt;
                            float u = lon / (2f * Mathf.PI) * 3f + 0.25f;
                            col = ArrowAt(v, u) * Mathf.Lerp(1f, 0.6f, Mathf.Abs(nz) * Mathf.Abs(nz));
                            col.a = 1f;
                        }
                        // cap and hole
                        float dy = yRaw - y0;
                        if ((x * x) / (rw * rw) + (dy * dy) / (rx * rx) <= 1f)
                        {
                            float hole = (x * x) / (rt * rt) + (dy * dy) / (rc * rc);
                            if ((x * x) / (rh * rh) + (dy * dy) / (rhh * rhh) <= 1f) col = dy < 0
                                ? new Color(core.r, core.g, core.b, 1f)
                                : new Color(0f, 0f, 0f, 0f);
                            else if (hole <= 1f) col = new Color(band.r, band.g, band.b, 1f);
                            else
                            {
                                col = arrow * (0.92f + 0.08f * Mathf.Sin(Mathf.Sqrt(hole) * 40f));
                                col.a = 1f;
                            }
                        }
                    }
                    px[yy * 128 + xx] = col;
                }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }

        private static uint Fnv(string s)
        {
            // FNV-1a, 32-bit: XOR in each UTF-16 char, then multiply by the FNV prime, wrapping on
            // overflow. The same string always gives the same id.
            unchecked { uint h = 2166136261u; foreach (char c in s) { h ^= c; h *= 16777619u; } return h; }
        }
    }
}
