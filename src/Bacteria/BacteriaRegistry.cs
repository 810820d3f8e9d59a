/*
 * Builds the Bacteria enemy on GameNetworkManager.Start; a build that stops early leaves Prefab
 * null, so a later Start tries again. Build gathers vanilla prefabs through AllPrefabs and copies
 * sound clips and the skin material with CollectVanilla. It then clones the Bracken with
 * TemplateCopy under a fixed Fnv hash. The clone loses its FlowermanAI, rig, animators and
 * renderers, gains BacteriaAI and one new trigger collider, and is registered as a network prefab
 * with a copied EnemyType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0.Bacteria
{
    // Builds the Bacteria enemy prefab and registers it as a network prefab once, on GameNetworkManager.Start.
    // The body is a hollowed-out copy of the vanilla Bracken; sounds are borrowed from the Bracken,
    // the Thumper (CrawlerAI) and the kiwi (GiantKiwiAI).
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    internal static class BacteriaRegistry
    {
        internal static EnemyType Type;
        /// <summary>
        /// Non-null only once Build has reached its end; Postfix uses it as the built-once flag.
        /// </summary>
        internal static GameObject Prefab;
        /// <summary>
        /// Double-sided copy of the Bracken's largest skinned material, or null when none was
        /// found.
        /// </summary>
        internal static Material BodyMaterial;

        [HarmonyPostfix]
        private static void Postfix(GameNetworkManager __instance)
        {
            if (Prefab != null) return;
            try { Build(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"[Bacteria] could not build the enemy: {e}"); }
        }

        private static void Build(GameNetworkManager gnm)
        {
            if (!BacteriaModel.Load()) { Plugin.Log.LogError("[Bacteria] no model: the Bacteria is disabled."); return; }

            // Falls back to the NetworkManager on the GameNetworkManager object when the singleton
            // is not set yet.
            var nm = NetworkManager.Singleton != null ? NetworkManager.Singleton : gnm.GetComponent<NetworkManager>();
            var prefabs = AllPrefabs(nm);
            var bracken = prefabs.FirstOrDefault(p => p != null && p.GetComponent<FlowermanAI>() != null);
            var crawler = prefabs.FirstOrDefault(p => p != null && p.GetComponent<CrawlerAI>() != null);    // Thumper only
            if (bracken == null) { Plugin.Log.LogError("[Bacteria] vanilla Bracken prefab not found: the Bacteria is disabled."); return; }
            var flower = bracken.GetComponent<FlowermanAI>();
            // The kiwi and Thumper are optional: CollectVanilla skips their sounds when they are
            // null, while a missing Bracken stops the build above.
            var kiwiObj = prefabs.FirstOrDefault(p => p != null && p.GetComponent<GiantKiwiAI>() != null);
            CollectVanilla(bracken, flower, crawler != null ? crawler.GetComponent<CrawlerAI>() : null,
                           kiwiObj != null ? kiwiObj.GetComponent<GiantKiwiAI>() : null);

            // Hollow out a copy of the Bracken prefab, then hand the logic to BacteriaAI.
            var pf = TemplateCopy(bracken, "Bacteria", PrefabHash);

            // Everything later needed from the FlowermanAI is read here, because the component is
            // destroyed further down.
            var fl = pf.GetComponent<FlowermanAI>();
            var rig = fl.animationContainer;
            var eye = fl.eye;
            var sfx = fl.creatureSFX;
            var voice = fl.creatureVoice;
            float smv = fl.syncMovementSpeed, upt = fl.updatePositionThreshold;

            // A copy, so the shared vanilla EnemyType stays untouched.
            Type = UnityEngine.Object.Instantiate(fl.enemyType);
            Type.name = "BacteriaType";
            Type.enemyName = "Bacteria";
            Type.enemyPrefab = pf;
            Type.numberSpawned = 0;
            Type.PowerLevel = 3f;
            Type.MaxCount = 1;
            Type.canDie = true;
            Type.canBeStunned = true;
            Type.stunTimeMultiplier = 1.5f;
            Type.doorSpeedMultiplier = 60f;
            Type.isOutsideEnemy = false;
            Type.isDaytimeEnemy = false;
            Type.disableAnimatorWhenFar = false;

            // Detach the body from its animation rig.
            var keep = new List<Transform> { eye, sfx != null ? sfx.transform : null, voice != null ? voice.transform : null };
            keep.AddRange(pf.GetComponentsInChildren<EnemyAICollisionDetect>(true).Select(c => c.transform));
            keep.AddRange(pf.GetComponentsInChildren<ScanNodeProperties>(true).Select(c => c.transform));
            keep.AddRange(pf.GetComponentsInChildren<AudioSource>(true).Select(c => c.transform));
            // Anything kept that sits under the rig moves to the root, keeping its world pose,
            // because destroying the rig below also destroys its children.
            if (rig != null && rig != pf.transform)
                foreach (var t in keep)
                    if (t != null && t.IsChildOf(rig)) t.SetParent(pf.transform, true);
            UnityEngine.Object.DestroyImmediate(fl);
            if (rig != null && rig != pf.transform) UnityEngine.Object.DestroyImmediate(rig.gameObject);

            foreach (var e in pf.GetComponentsInChildren<PlayAudioAnimationEvent>(true)) UnityEngine.Object.DestroyImmediate(e);
            foreach (var an in pf.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(an);
            // With animation events, animators and every renderer gone, the copy keeps no visible
            // body or animation of its own.
            foreach (var mr in pf.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(mr);

            var ai = pf.AddComponent<BacteriaAI>();
            ai.enemyType = Type;
            ai.agent = pf.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true);
            ai.eye = eye != null ? eye : pf.transform;
            ai.creatureSFX = sfx;
            ai.creatureVoice = voice;
            ai.dieSFX = BacteriaSounds.Die;
            // Health below 1 is raised to 1, so a config of 0 still gives 1 HP.
            ai.enemyHP = Mathf.Max(1, BacteriaConfig.Health.Value);
            ai.AIIntervalTime = 0.2f;
            ai.syncMovementSpeed = smv;
            ai.updatePositionThreshold = upt;
            // One behaviour state per name in BacteriaAI.StateNames, in the same order, holding
            // only the name.
            ai.enemyBehaviourStates = BacteriaAI.StateNames.Select(n => new EnemyBehaviourState { name = n }).ToArray();

            // The old collision detectors go; a single new one takes over their layer, tag and settings.
            int layer = 19; string tag = "Enemy"; bool canCollide = false;
            // The defaults 19 and Enemy stand only if no detector exists; otherwise the last
            // detector's layer and tag win, and canCollide is true if any detector could collide
            // with enemies.
            foreach (var c in pf.GetComponentsInChildren<EnemyAICollisionDetect>(true))
            {
                layer = c.gameObject.layer; tag = c.gameObject.tag; canCollide |= c.canCollideWithEnemies;
                // The old detectors' own colliders are removed with them, leaving the new box as
                // the detector's collider.
                foreach (var col in c.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);
                UnityEngine.Object.DestroyImmediate(c);
            }
            var coll = new GameObject("BacteriaCollision") { layer = layer, tag = tag };
            // Parented without keeping world position, so it sits at the prefab root's origin.
            coll.transform.SetParent(pf.transform, false);
            var box = coll.AddComponent<BoxCollider>();
            box.isTrigger = true;
            FitCollider(box);
            // A kinematic, gravity-free Rigidbody lets the trigger box raise trigger events
            // without physics moving it.
            var rb = coll.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
            var det = coll.AddComponent<EnemyAICollisionDetect>();
            // mainScript points the detector at the new BacteriaAI instead of the destroyed
            // FlowermanAI.
            det.mainScript = ai;
            det.canCollideWithEnemies = canCollide;

            foreach (var s in pf.GetComponentsInChildren<ScanNodeProperties>(true))
            {
                s.headerText = "Bacteria";
                s.subText = "";
                s.creatureScanID = BacteriaBestiary.FileId;
                // Each scan node now names the Bacteria, points at its bestiary entry and sits 2.2
                // units above the root.
                s.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            }

            // Because the hash is the same on every machine, registering the prefab lets spawns of
            // it resolve on clients.
            nm.AddNetworkPrefab(pf);
            Prefab = pf;
            Plugin.Log.LogInfo($"[Bacteria] enemy built from '{bracken.name}' (hash {PrefabHash}); sounds: {BacteriaSounds.Steps.Length} steps, " +
                               $"{BacteriaSounds.Roars.Length} roars, material '{(BodyMaterial != null ? BodyMaterial.name : "none")}'.");
        }

        // Sizes the collider to the configured height.
        private static void FitCollider(Collider c)
        {
            // Example: Height 2.5 gives a box 2.0 tall centred at 1.0, so it spans 0 to 2.0; it is
            // 1.2 wide, 0.7 deep and set 0.1 forward.
            float h = BacteriaConfig.Height.Value;
            if (c is BoxCollider b)
            {
                b.center = new Vector3(0f, h * 0.40f, 0.10f);
                b.size = new Vector3(1.2f, h * 0.80f, 0.7f);
            }
            else if (c is CapsuleCollider cap)
            {
                cap.center = new Vector3(0f, h * 0.40f, 0.10f);
                cap.height = h * 0.80f; cap.radius = 0.7f; cap.direction = 1;
            }
        }

        // Borrows vanilla clips: the Bracken's steps, neck crack and death sound, the Thumper's roars and
        // wall hits, and the kiwi's footstep bass.
        private static void CollectVanilla(GameObject bracken, FlowermanAI fl, CrawlerAI thumper, GiantKiwiAI kiwi)
        {
            AudioClip[] steps = null;
            // Steps come from the first list that is not null, empty or all null, and are replaced
            // once by a later list holding a clip whose name contains step in any case. Example:
            // lists [swing], [step1, step2], [step3] end with [step1, step2].
            foreach (var ev in bracken.GetComponentsInChildren<PlayAudioAnimationEvent>(true))
                foreach (var list in new[] { ev.randomClips, ev.randomClips2 })
                {
                    if (list == null || list.Length == 0 || list.All(c => c == null)) continue;
                    bool hasStep = list.Any(c => c != null && c.name.ToLowerInvariant().Contains("step"));
                    if (steps != null && (!hasStep || steps.Any(c => c != null && c.name.ToLowerInvariant().Contains("step")))) continue;
                    steps = list;                                // prefer a list with step clips
                }
            // Null clips are stripped, and with no list at all Steps is empty rather than null.
            BacteriaSounds.Steps = steps != null ? steps.Where(c => c != null).ToArray() : new AudioClip[0];

            if (thumper != null && thumper.longRoarSFX != null)
                BacteriaSounds.Roars = thumper.longRoarSFX.Where(c => c != null).ToArray();
            if (thumper != null && thumper.hitWallSFX != null)
                BacteriaSounds.DoorBash = thumper.hitWallSFX.Where(c => c != null).ToArray();

            // StepBass prefers the kiwi's bass footsteps when any of them is non-null, and
            // otherwise falls back to the Thumper's wall hits; with neither, BacteriaSounds keeps
            // what it had.
            if (kiwi != null && kiwi.footstepBassSFX != null && kiwi.footstepBassSFX.Any(c => c != null))
                BacteriaSounds.StepBass = kiwi.footstepBassSFX.Where(c => c != null).ToArray();
            else if (thumper != null && thumper.hitWallSFX != null)
                BacteriaSounds.StepBass = thumper.hitWallSFX.Where(c => c != null).ToArray();

            // Snaps and Kill change only when the Bracken has a neck-crack clip, while Die is
            // copied even when null.
            if (fl.crackNeckSFX != null) { BacteriaSounds.Snaps = new[] { fl.crackNeckSFX }; BacteriaSounds.Kill = fl.crackNeckSFX; }
            BacteriaSounds.Die = fl.dieSFX;

            // The skin source is the skinned renderer with the most vertices among those that have
            // both a mesh and a material.
            var skin = bracken.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh != null && r.sharedMaterial != null)
                .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
            if (skin != null)
            {
                // Own copy of the Bracken's skin material, made double-sided.
                BodyMaterial = Plugin.Keep(new Material(skin.sharedMaterial) { name = "BR_BacteriaSkin" });
                MakeDoubleSided(BodyMaterial);
            }
            else Plugin.Log.LogWarning("[Bacteria] the Bracken's skin material was not found; using plain lit.");
        }

        private static void MakeDoubleSided(Material m)
        {
            // Each shader property is set only if the material's shader has it; a cull mode of 0
            // is CullMode.Off.
            if (m.HasProperty("_DoubleSidedEnable"))     m.SetFloat("_DoubleSidedEnable", 1f);
            if (m.HasProperty("_DoubleSidedNormalMode")) m.SetFloat("_DoubleSidedNormalMode", 0f);
            if (m.HasProperty("_DoubleSidedConstants"))  m.SetVector("_DoubleSidedConstants", new Vector4(-1, -1, -1, 0));
            if (m.HasProperty("_CullMode"))              m.SetFloat("_CullMode", 0f);
            if (m.HasProperty("_CullModeForward"))       m.SetFloat("_CullModeForward", 0f);
            m.EnableKeyword("_DOUBLESIDED_ON");
            m.doubleSidedGI = true;
        }

        // Registered network prefabs plus enemy assets that are not part of any scene.
        internal static List<GameObject> AllPrefabs(NetworkManager nm)
        {
            // The list can hold nulls and duplicates, one entry per registered prefab and per list
            // entry; Build skips the nulls.
            var list = new List<GameObject>();
            if (nm != null)
            {
                if (nm.NetworkConfig?.Prefabs != null)
                {
                    foreach (var np in nm.NetworkConfig.Prefabs.Prefabs) list.Add(np.Prefab);
                    if (nm.NetworkConfig.Prefabs.NetworkPrefabsLists != null)
                        foreach (var l in nm.NetworkConfig.Prefabs.NetworkPrefabsLists)
                            if (l != null) foreach (var np in l.PrefabList) list.Add(np.Prefab);
                }
            }
            // FindObjectsOfTypeAll also returns loaded assets; an object whose scene is not valid
            // is an asset rather than a scene instance, so only those are added.
            foreach (var e in Resources.FindObjectsOfTypeAll<EnemyAI>())
                if (!e.gameObject.scene.IsValid()) list.Add(e.gameObject);
            return list;
        }

        // A copy of a vanilla prefab, named name, under its own holder. The holder is inactive, so the
        // copy instantiated under it stays inactive and the vanilla scripts on it never wake.
        // HideAndDontSave and DontDestroyOnLoad keep the template alive across scene loads.
        internal static GameObject TemplateCopy(GameObject source, string name, uint hash)
        {
            var holder = new GameObject(name + "_Templates");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var pf = UnityEngine.Object.Instantiate(source, holder.transform);
            pf.name = name;

            // Give every machine the same prefab id.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
                       .SetValue(pf.GetComponent<NetworkObject>(), hash);
            return pf;
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's chars: each char is XORed into the hash, which is then
        /// multiplied by the FNV prime and wraps modulo 2^32. The same string gives the same hash
        /// on every machine.
        /// </summary>
        internal static uint Fnv(string s)
        {
            uint h = 2166136261u;
            foreach (char c in s) { h ^= c; h *= 16777619u; }
            return h;
        }

        /// <summary>
        /// The input string is fixed, so host and clients compute the same GlobalObjectIdHash for
        /// the template.
        /// </summary>
        private static readonly uint PrefabHash = Fnv("BackroomsLevel0.Bacteria.Enemy");
    }
}
