/*
 * Runs on the host and on every client to turn infected corpses inside the dungeon into new
 * Bacteria enemies. Every two seconds the host coroutine rolls each newly found dead player or
 * monster once, then applies each hit locally and broadcasts it as a named message. The handler on
 * each client applies it there, adding this component to the matching object. Each component then
 * waits for its corpse to lie still on a flat floor, builds eight hidden stages of vein meshes,
 * stalks and stain decals, and reveals them while darkening the corpse's materials. When progress
 * reaches one, only the host may spawn the enemy. The rolled sets and the registered messaging
 * manager are static and shared by all instances, and the handler must be registered before the
 * host's first message is sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace BackroomsLevel0.Bacteria
{
    // A dead player or monster left inside the dungeon may be infected. Once it has lain still on
    // the floor for RestSeconds, a web of veins grows out of it over GrowSeconds while its skin
    // darkens, and then a new Bacteria hatches there (host only). Moving it far enough breaks the
    // growth; a new stretch gets a fresh 25 seconds.
    internal sealed class BacteriaGrowth : MonoBehaviour
    {
        /// <summary>
        /// Compared against UnityEngine.Random.value, so about one rolled body in two becomes
        /// infected.
        /// </summary>
        internal const float PlayerChance = 0.5f;  // a player's body
        internal const float EnemyChance = 0.3f;   // a dead monster
        /// <summary>
        /// Measured by stillFor, which only counts frames in which the corpse neither slid nor was
        /// held.
        /// </summary>
        internal const float RestSeconds = 25f;

        /// <summary>
        /// progress rises by dt / 240 per still frame. Stage k appears once progress reaches (k +
        /// 0.5) / 8: stage 0 after 15 s, stage 7 after 225 s, and the hatch comes at 240 s.
        /// </summary>
        internal const float GrowSeconds = 240f;

        // At most this many living Bacteria at once for a body to hatch one.
        internal const int MaxBacteria = 3;

        // And no hatching once this many have been about in a round.
        internal const int MaxPerRound = 5;
        /// <summary>
        /// Only the player who is holding the body takes this damage, 2 points every 5 s.
        /// </summary>
        private const float CarryDamageEvery = 5f;
        private const int CarryDamage = 2;
        /// <summary>
        /// The number of mesh buckets. Vein distance from the body is split across all eight, and
        /// the stalks fall into stages 2 to 6.
        /// </summary>
        private const int Stages = 8;

        /// <summary>
        /// Only the RGB channels are used. Rot puts each material's own alpha back.
        /// </summary>
        private static readonly Color Grime = new Color(0.05f, 0.045f, 0.04f, 1f);

        private DeadBodyInfo body;                      // a player's dead body
        private EnemyAI enemy;                          // or a dead monster
        /// <summary>
        /// Derived from the message id and the map seed, so machines with equal values grow the
        /// same shape.
        /// </summary>
        private int seed;
        private Vector3 lastPos;
        /// <summary>
        /// The floor point where the current growth started. Moving the body more than 1.5 m from
        /// it breaks the growth.
        /// </summary>
        private Vector3 spot;
        private float stillFor;
        private float progress;
        private float nextDamage;
        private bool rotting;
        private bool growing;
        private bool spawned;
        /// <summary>
        /// skin and skinFrom are parallel lists: index i pairs a material with its untouched base
        /// colour.
        /// </summary>
        private readonly List<Material> skin = new List<Material>();
        private readonly List<Color> skinFrom = new List<Color>();
        /// <summary>
        /// Always holds eight entries after BuildGrowth, one per stage. shown counts how many of
        /// them have been switched on.
        /// </summary>
        private readonly List<GameObject> stageObjs = new List<GameObject>();
        private Transform growthRoot;
        private int shown;

        // ---- spawning: host ------------------------------------------------

        private static readonly HashSet<ulong> rolledEnemies = new HashSet<ulong>();
        /// <summary>
        /// Keyed by the body's instance id, while monsters are keyed by their network id. A key in
        /// either set is never rolled again until HostWatch clears the sets.
        /// </summary>
        private static readonly HashSet<int> rolledBodies = new HashSet<int>();

        /// <summary>
        /// Ends on its own once the dungeon object is destroyed. The checks come after the wait, so
        /// a skipped tick just waits another two seconds.
        /// </summary>
        internal static IEnumerator HostWatch(Dungeon d)
        {
            rolledEnemies.Clear();
            rolledBodies.Clear();
            // Registered here as well, so the host's own manager has the handler before Send is
            // first used.
            EnsureHandlers();
            WaitForSeconds tick = new WaitForSeconds(2f);
            while (d != null)
            {
                yield return tick;
                NetworkManager m = NetworkManager.Singleton;
                if (m == null || !m.IsServer || BacteriaRegistry.Type == null || !BacteriaConfig.Enabled.Value)
                    continue;
                try
                {
                    foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                    {
                        // Bodies in the ship are skipped before being marked, so they can still be
                        // rolled later. A body found outside the dungeon is marked and loses its
                        // chance.
                        if (p == null || !p.isPlayerDead || p.deadBody == null || p.deadBody.isInShip) continue;
                        int id = p.deadBody.GetInstanceID();
                        if (!rolledBodies.Add(id)) continue;
                        if (Inside(d, BodyCentre(p.deadBody)) && UnityEngine.Random.value < PlayerChance)
                            Send(0, p.playerClientId);
                    }
                    foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                    {
                        // Dead Bacteria and monsters outside are never rolled.
                        if (e == null || !e.isEnemyDead || e is BacteriaAI || e.isOutside) continue;
                        NetworkObject node = e.NetworkObject;
                        if (node == null || !rolledEnemies.Add(node.NetworkObjectId)) continue;
                        if (Inside(d, e.transform.position) && UnityEngine.Random.value < EnemyChance)
                            Send(1, node.NetworkObjectId);
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Bacteria] infection watch: " + ex.Message); }
            }
        }

        /// <summary>
        /// Bounds.Expand grows the total size by 4 m, which is 2 m on each side, so bodies lying at
        /// the edge still count.
        /// </summary>
        private static bool Inside(Dungeon d, Vector3 p)
        {
            Bounds b = d.Bounds;
            b.Expand(4f);
            return b.Contains(p);
        }

        /// <summary>
        /// The host attaches the growth locally first. The broadcast handler returns early on the
        /// server, so the host never applies the same infection twice.
        /// </summary>
        private static void Send(byte kind, ulong id)
        {
            NetworkManager m = NetworkManager.Singleton;
            Apply(kind, id);
            // One kind byte plus one 8-byte id is 9 bytes, which fits the 16-byte buffer.
            using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
            {
                w.WriteValueSafe(in kind);
                w.WriteValueSafe(in id);
                m.CustomMessagingManager.SendNamedMessageToAll(InfectMsg, w, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// registeredOn remembers which messaging manager already has the handler. Repeat calls do
        /// nothing, but a new manager gets registered again.
        /// </summary>
        internal static void EnsureHandlers()
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || m.CustomMessagingManager == null || registeredOn == m.CustomMessagingManager) return;
            registeredOn = m.CustomMessagingManager;
            registeredOn.RegisterNamedMessageHandler(InfectMsg, (sender, r) =>
            {
                r.ReadValueSafe(out byte kind);
                r.ReadValueSafe(out ulong id);
                // The host already applied this in Send.
                if (NetworkManager.Singleton.IsServer) return;
                Apply(kind, id);
            });
        }

        private static void Apply(byte kind, ulong id)
        {
            // The coroutine runs on the DungeonGuard. If none is found, the infection is dropped
            // on this machine.
            DungeonGuard guard = UnityEngine.Object.FindObjectOfType<DungeonGuard>();
            if (guard != null) guard.StartCoroutine(Attach(kind, id));
        }

        // The body or monster may not be there yet when the message arrives, so look for it
        // a few times, from the player's dead body or the network object.
        private static IEnumerator Attach(byte kind, ulong id)
        {
            // 20 tries half a second apart give the target about ten seconds to appear.
            for (int tries = 0; tries < 20; tries++)
            {
                GameObject root = null;
                DeadBodyInfo info = null;
                if (kind == 0)
                {
                    // Matches by client id. If several players matched, the last one would win.
                    foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                        if (p != null && p.playerClientId == id && p.deadBody != null)
                        {
                            info = p.deadBody;
                            root = info.gameObject;
                        }
                }
                else if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject node)
                         && node != null)
                    root = node.gameObject;
                if (root != null)
                {
                    // The GetComponent check keeps a second message from starting a second growth.
                    // A player body gets no EnemyAI, and a monster gets no DeadBodyInfo.
                    if (root.GetComponent<BacteriaGrowth>() == null)
                        root.AddComponent<BacteriaGrowth>().Init(info, kind == 1 ? root.GetComponent<EnemyAI>() : null, id);
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        // ---- the growth: every client ---------------------------------------

        private void Init(DeadBodyInfo b, EnemyAI e, ulong id)
        {
            body = b;
            enemy = e;
            // Multiplication binds tighter than XOR: ((int)id * 7349) ^ 27399 ^ mapSeed.
            seed = (int)id * 7349 ^ 27399 ^ (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);
            // Starting from the current centre keeps the first frame from counting as a slide.
            lastPos = Centre();
        }

        private Vector3 Centre()
        {
            if (body != null) return BodyCentre(body);
            // Falls back to this object's own position when neither the body nor the enemy is set.
            return enemy != null ? enemy.transform.position : transform.position;
        }

        // Player bodies are scattered ragdolls; their middle is the mean of the body part positions.
        internal static Vector3 BodyCentre(DeadBodyInfo b)
        {
            // Null parts are skipped. If all are null, the body's transform position is used.
            if (b.bodyParts == null || b.bodyParts.Length == 0) return b.transform.position;
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Rigidbody r in b.bodyParts)
                if (r != null) { sum += r.position; n++; }
            return n > 0 ? sum / n : b.transform.position;
        }

        private bool Held
        {
            get { return body != null && body.grabBodyObject != null && body.grabBodyObject.isHeld; }
        }

        // A rotting body held by the local player hurts them every now and then.
        private void Update()
        {
            // Once the body is gone or carried into the ship, this component stops updating for
            // good. Monster growths never take this path.
            if (body != null && (body.deactivated || body.isInShip))
            {
                enabled = false;
                return;
            }
            // After the hatch, only the damage check below still runs, with no further growth.
            if (spawned)
            {
                // Already hatched: a held body still carries its rot.
                PlayerControllerB local = GameNetworkManager.Instance != null
                                          ? GameNetworkManager.Instance.localPlayerController : null;
                if (rotting && Held && local != null && body.grabBodyObject.playerHeldBy == local
                    && Time.time >= nextDamage)
                {
                    nextDamage = Time.time + CarryDamageEvery;
                    local.DamagePlayer(CarryDamage);
                }
                return;
            }
            float dt = Time.deltaTime;
            Vector3 pos = Centre();
            // A body counts as sliding above 0.3 m/s. For example, 0.01 m
            // in a 0.02 s frame is 0.5 m/s. A zero dt, as when paused, never counts as movement.
            bool slid = dt > 0f ? (pos - lastPos).magnitude / dt > 0.3f : false;
            lastPos = pos;
            // rotting is only set by StartGrowth, so a body that is held before any growth began
            // does no harm.
            if (rotting && Held)
            {
                PlayerControllerB local = GameNetworkManager.Instance != null
                                          ? GameNetworkManager.Instance.localPlayerController : null;
                if (local != null && body.grabBodyObject.playerHeldBy == local && Time.time >= nextDamage)
                {
                    nextDamage = Time.time + CarryDamageEvery;
                    local.DamagePlayer(CarryDamage);
                }
            }
            // Being held counts as moving even when the carrier stands still.
            bool moved = Held || slid;
            if (moved)
            {
                stillFor = 0f;
                // A move within 1.5 m keeps progress. Because growing stays true, growth resumes
                // as soon as the body is still again, without a new 25 s rest.
                if (growing && Vector3.Distance(pos, spot) > 1.5f)
                {
                    growing = false;        // a new stretch gets a fresh 25 seconds
                    progress = 0f;
                }
                return;
            }

            // Reached only on still frames, so progress and stillFor both pause while the body
            // moves.
            stillFor += dt;
            if (!growing)
            {
                // Requires flat ground found by OnFloor, otherwise the body keeps waiting.
                if (stillFor < BacteriaGrowth.RestSeconds || !OnFloor(pos, out Vector3 floor)) return;
                if (BacteriaNest.InOpenPoolroom(floor))
                {
                    // Moving the body resets stillFor to zero, so it can still start growing
                    // somewhere else.
                    stillFor = -9999f;      // never grow in the open pool room
                    return;
                }
                StartGrowth(floor);
            }
            progress = Mathf.Min(1f, progress + dt / BacteriaGrowth.GrowSeconds);
            Rot(progress);
            // Rounds to the nearest stage. At progress 0.3, 0.3 * 8 + 0.5 = 2.9, so due is 2 and
            // stages 0 and 1 are shown.
            int due = Mathf.Min(BacteriaGrowth.Stages, Mathf.FloorToInt(progress * BacteriaGrowth.Stages + 0.5f));
            // Stage objects are switched on in order and never switched off here.
            while (shown < due && shown < stageObjs.Count)
            {
                if (stageObjs[shown] != null) stageObjs[shown].SetActive(true);
                shown++;
            }
            // The spawned flag makes Hatch run once.
            if (progress >= 1f && !spawned) Hatch();
        }

        private static bool OnFloor(Vector3 at, out Vector3 floor)
        {
            floor = at;
            // Casts from 0.5 m above down 2.5 m, so it finds a floor up to 2 m below the centre.
            if (!Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2.5f,
                DungeonDiagnostics.RoomMask(), QueryTriggerInteraction.Ignore))
                return false;
            // A normal with y below 0.7 is a slope steeper than about 45.6°, which does not count
            // as floor.
            if (hit.normal.y < 0.7f) return false;
            floor = hit.point;
            return true;
        }

        private void StartGrowth(Vector3 floor)
        {
            growing = true;
            spot = floor;
            // Skin is collected only on the first growth, so skinFrom keeps the colours from
            // before any darkening.
            if (!rotting)
            {
                rotting = true;
                CollectSkin();
            }
            BuildGrowth(floor);
        }

        // The meshes that actually draw the cadaver: every renderer of the thing that is not one
        // of our own, painted toward the grime. Materials are instances (renderer.materials), so
        // nothing is shared with the vanilla bodies or the other monsters on this map.
        private void CollectSkin()
        {
            Renderer[] rs = body != null ? body.GetComponentsInChildren<Renderer>(true)
                                         : enemy.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rs)
            {
                // Particle renderers and objects named with the BR_ prefix used for the growth and
                // stains are left untouched.
                if (r == null || r is ParticleSystemRenderer || r.name.StartsWith("BR_")) continue;
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    // Only materials with a _BaseColor property can be tinted. Others keep their
                    // look.
                    if (m == null || !m.HasProperty("_BaseColor")) continue;
                    skin.Add(m);
                    skinFrom.Add(m.GetColor("_BaseColor"));
                }
            }
        }

        private void Rot(float t)
        {
            // Worked values for k: t = 0 gives 0.15 and k ≈ 0.06; t = 0.21 gives k = 0.5; from t =
            // 0.51 (about 122 s) the colour is full grime.
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(0.15f + t / 0.6f));
            for (int i = 0; i < skin.Count; i++)
            {
                if (skin[i] == null) continue;
                Color c = Color.Lerp(skinFrom[i], Grime, k);
                c.a = skinFrom[i].a;
                skin[i].SetColor("_BaseColor", c);
                // This lerps the current smoothness, not a stored start value, so it drifts toward
                // 0.15 a little each frame.
                if (skin[i].HasProperty("_Smoothness"))
                    skin[i].SetFloat("_Smoothness", Mathf.Lerp(skin[i].GetFloat("_Smoothness"), 0.15f, k));
            }
        }

        private void BuildGrowth(Vector3 floor)
        {
            // An earlier growth that was broken off stays behind, shown whole.
            foreach (GameObject g in stageObjs)
                if (g != null) g.SetActive(true);
            // Objects from an earlier growth are no longer tracked, so later reveals never touch
            // them.
            stageObjs.Clear();
            shown = 0;

            // The anchor is not a child of the body, so the veins stay where they grew when the
            // body is moved.
            growthRoot = new GameObject("BR_CorpseGrowth").transform;
            growthRoot.position = floor;

            // Parent the anchor to the tile we are on, if any.
            Tile home = null;
            // Takes the first tile whose bounds hold a point 0.5 m above the floor. With no match,
            // the anchor stays at the scene root.
            foreach (Tile t in UnityEngine.Object.FindObjectsOfType<Tile>())
                if (t.Bounds.Contains(floor + Vector3.up * 0.5f)) { home = t; break; }
            if (home != null) growthRoot.SetParent(home.transform, true);

            // The floor position is rounded to 0.1 m and mixed into the seed, so a growth at
            // another spot gets another shape.
            System.Random rng = new System.Random(seed ^ Mathf.RoundToInt(floor.x * 10f)
                                                       ^ (Mathf.RoundToInt(floor.z * 10f) << 8));
            int mask = DungeonDiagnostics.RoomMask();
            MeshBuilder[] stages = new MeshBuilder[Stages];
            for (int i = 0; i < Stages; i++) stages[i] = new MeshBuilder();
            // Candidate stain points, each tagged with the stage of the vein stretch it lies on.
            List<(Vector3 at, Vector3 dir, int stage)> stains = new List<(Vector3, Vector3, int)>();

            // A vein reaches the last stage 4.5 m out from the body.
            const float edge = 4.5f;

            float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

            // Walks a vein in random steps along the floor. Each stretch of the walk goes into the
            // mesh of the stage that matches its distance from the body.
            void Crawl(Vector3 from, Vector3 dir, float length, float radius, int depth, float startDist)
            {
                // Distance is measured along the whole vein, including startDist. For example,
                // startDist 0 and d = 2.3 give 2.3 / 4.5 * 8 = 4.09, which is stage 4. Anything
                // past 4.5 m is clamped to stage 7.
                int StageOf(float d) { return Mathf.Clamp(Mathf.FloorToInt((startDist + d) / edge * Stages), 0, Stages - 1); }
                // Lifting by 0.7 of the radius rests the tube on the floor instead of half sunk
                // into it.
                List<Vector3> run = new List<Vector3> { from + Vector3.up * radius * 0.7f };
                float walked = 0f;
                float lastBranch = 0f;
                int stage = StageOf(0f);
                while (walked < length)
                {
                    float step = R(0.18f, 0.28f);
                    dir = (Quaternion.AngleAxis(R(-22f, 22f), Vector3.up) * dir).normalized;
                    Vector3 np = from + dir * step;
                    // On a wall the vein turns 100° either way and tries again without advancing.
                    if (Physics.Linecast(from + Vector3.up * 0.06f, np + Vector3.up * 0.06f, mask, QueryTriggerInteraction.Ignore))
                    {
                        dir = Quaternion.AngleAxis(rng.NextDouble() < 0.5 ? 100f : -100f, Vector3.up) * dir;
                        continue;
                    }
                    // The vein needs flat floor within 0.4 m above or below the next point,
                    // otherwise it ends there.
                    if (!Physics.Raycast(np + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 0.8f, mask, QueryTriggerInteraction.Ignore)
                        || hit.normal.y < 0.7f)
                        break;
                    from = hit.point;
                    walked += step;
                    // Tapers from full radius to 35% of it at the vein's full length.
                    float thin = Mathf.Lerp(1f, 0.35f, walked / length);
                    run.Add(from + Vector3.up * (radius * thin * 0.7f));
                    int s = StageOf(walked);
                    // On a stage change, the stretch so far goes to the old stage. The new run
                    // starts from its last point so the two tubes join. A run with fewer than
                    // three points is kept and carried on.
                    if (s != stage && run.Count >= 3)
                    {
                        // Each stage holds only its own stretch of the vein
                        stages[stage].SweepTube(run, Mathf.Max(0.005f, radius * thin), 5, false, false);
                        run = new List<Vector3> { run[run.Count - 1] };
                        stage = s;
                    }
                    // About 18% of the steps offer a stain spot.
                    if (rng.NextDouble() < 0.18)
                        stains.Add((from, dir, s));
                    // Now and then a thinner, shorter side branch
                    if (depth > 0 && walked > 0.5f && walked - lastBranch > 0.7f && rng.NextDouble() < 0.14)
                    {
                        // Branches need depth left, 0.5 m walked and 0.7 m since the last branch,
                        // then a 14% roll. With depth 2 this gives branches and sub-branches.
                        lastBranch = walked;
                        float side = (rng.NextDouble() < 0.5 ? -1f : 1f) * R(30f, 60f);
                        // A branch takes 40–80% of the remaining length and carries startDist +
                        // walked, so its stages continue from the parent's distance.
                        Crawl(from, Quaternion.AngleAxis(side, Vector3.up) * dir,
                              (length - walked) * R(0.4f, 0.8f), radius * thin * 0.7f, depth - 1,
                              startDist + walked);
                    }
                }
                // Whatever is left goes into the stage the walk ended in.
                if (run.Count >= 2)
                    stages[stage].SweepTube(run, Mathf.Max(0.005f, radius * 0.4f), 5, false, false);
            }

            // Seven veins roughly 51.4° apart, with the whole fan turned by a random a0 and each
            // vein jittered by up to 15°.
            int veins = 7;
            float a0 = R(0f, 360f);
            for (int v = 0; v < veins; v++)
            {
                Vector3 dir = Quaternion.Euler(0f, a0 + v * 360f / veins + R(-15f, 15f), 0f) * Vector3.forward;
                Crawl(floor, dir, R(2.5f, 4.5f), R(0.03f, 0.05f), 2, 0f);
            }

            // Six stalks rise near the body, the later ones in later stages, each with a short
            // shoot halfway up and another at its top.
            int stalks = 6;
            for (int q = 0; q < stalks; q++)
            {
                float ang = R(0f, 360f);
                float dist = R(0.3f, 1.4f);
                // A stalk root lies 0.3–1.4 m from the spot. With no floor under it, that stalk is
                // skipped.
                Vector3 root = floor + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * dist;
                if (!Physics.Raycast(root + Vector3.up * 0.4f, Vector3.down, out RaycastHit sh, 0.8f, mask,
                    QueryTriggerInteraction.Ignore))
                    continue;
                root = sh.point;
                // The integer division gives stages 2, 2, 3, 4, 5 and 6 for q = 0 to 5.
                int stage = Mathf.Clamp(2 + q * 5 / stalks, 0, Stages - 1);
                // Later stages grow taller: the scale factor is 0.7 at stage 2 and 0.9 at stage 6.
                float height = R(0.5f, 1.3f) * (0.6f + 0.4f * stage / Stages);
                Vector3 lean = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * R(0.15f, 0.5f);
                List<Vector3> stalk = new List<Vector3>();
                for (int i = 0; i <= 6; i++)
                {
                    float f = i / 6f;
                    // The lean grows with f², so the stalk bends most near its top.
                    stalk.Add(root + Vector3.up * (height * f) + lean * (f * f)
                              + new Vector3(R(-0.05f, 0.05f), 0f, R(-0.05f, 0.05f)) * f);
                }
                stages[stage].SweepTube(stalk, R(0.02f, 0.035f), 5, false, true);
                // Points 3 and 6 of the seven are the stalk's middle and its top.
                Vector3 mid = stalk[3];
                Vector3 top = stalk[6];
                stages[stage].SweepTube(new List<Vector3> { mid, mid + (Quaternion.Euler(0f, R(0f, 360f), 0f) * Vector3.forward * 0.25f + Vector3.up * 0.15f) }, 0.01f, 4, false, true);
                stages[stage].SweepTube(new List<Vector3> { top, top + (lean.normalized * 0.2f + Vector3.up * 0.1f) }, 0.008f, 4, false, true);
            }

            // Stage objects are made even without a material or mesh, so stageObjs always has
            // eight entries for Update and the stains to index.
            Material mat = BacteriaRegistry.BodyMaterial;
            for (int i = 0; i < Stages; i++)
            {
                GameObject g = new GameObject("BR_GrowthStage" + i);
                g.transform.SetParent(growthRoot, false);
                g.transform.position = floor;
                if (!stages[i].IsEmpty && mat != null)
                {
                    Mesh mesh = stages[i].ToMesh("BR_CorpseGrowth" + i);
                    Vector3[] vv = mesh.vertices;
                    // Vertices were built in world space and are moved into the stage object's
                    // local space, so the mesh stays in place under the anchor.
                    for (int v = 0; v < vv.Length; v++) vv[v] = g.transform.InverseTransformPoint(vv[v]);
                    mesh.vertices = vv;
                    mesh.RecalculateBounds();
                    g.AddComponent<MeshFilter>().sharedMesh = mesh;
                    Renderer r = g.AddComponent<MeshRenderer>();
                    r.sharedMaterial = mat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // Hidden until Update reveals this stage.
                g.SetActive(false);
                stageObjs.Add(g);
            }
            // Stains follow the veins that hatch the same step, directly underneath them
            Texture2D[] trails = BacteriaNest.Trails();
            Texture2D[] veinTex = BacteriaNest.Veins();
            if (VanillaBridge.DecalTemplate != null)
            {
                // One wide vein stain under the body, then up to thirty smaller ones along the
                // veins, kept apart from each other
                Stain(stageObjs[0].transform, floor, Vector3.forward, 2f, veinTex[rng.Next(veinTex.Length)]);
                int laid = 0;
                List<Vector3> spots = new List<Vector3>();
                // Candidates are taken in the order the veins were walked. Any spot within 0.8 m
                // of one already laid is skipped.
                foreach (var st in stains)
                {
                    if (laid >= 30) break;
                    bool clash = false;
                    foreach (Vector3 p in spots)
                        if ((p - st.at).sqrMagnitude < 0.8f * 0.8f) { clash = true; break; }
                    if (clash) continue;
                    spots.Add(st.at);
                    laid++;
                    // Parenting to the stage object hides the stain until that stage is switched
                    // on.
                    Stain(stageObjs[st.stage].transform, st.at, st.dir, R(0.9f, 1.4f), trails[rng.Next(trails.Length)]);
                }
            }
        }

        // One stain decal on the floor, projected straight down.
        private static void Stain(Transform parent, Vector3 at, Vector3 dir, float size, Texture2D tex)
        {
            GameObject g = new GameObject("BR_CorpseStain");
            g.transform.SetParent(parent, false);
            // The projector sits 0.3 m above the floor, facing down with
            // its depth of 0.8 m. For example, size 2 covers 0.8 × 2.4 m.
            g.transform.SetPositionAndRotation(at + Vector3.up * 0.3f, Quaternion.LookRotation(Vector3.down, dir));
            var p = g.AddComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>();
            p.material = BacteriaNest.DecalMaterial(tex);
            p.size = new Vector3(size * 0.4f, size * 1.2f, 0.8f);
            // With a zero pivot, the 0.8 m depth is centred on the object, reaching from 0.7 m
            // above the floor to 0.1 m below it.
            p.pivot = Vector3.zero;
            p.drawDistance = 35f;
        }

        // ---- hatch -----------------------------------------------------------

        // The growth is done: on the host a new Bacteria rises at the spot, unless this round
        // has already seen MaxPerRound of them or MaxBacteria are alive.
        private void Hatch()
        {
            // Set before the server check, so every client also stops growing here and only the
            // damage logic goes on.
            spawned = true;
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || !m.IsServer || BacteriaRegistry.Type == null)
                return;
            // Counts only living Bacteria, for the MaxBacteria cap.
            int lefty = 0;
            foreach (BacteriaAI b in BacteriaAI.All)
                if (b != null && !b.isEnemyDead) lefty++;
            // Counts every entry in BacteriaAI.All, whether dead or alive.
            if (BacteriaAI.All.Count >= MaxPerRound)
            {
                Plugin.Log.LogInfo($"[Bacteria] growth complete, but {BacteriaAI.All.Count} Bacteria have "
                                  + "already been about this round: nothing hatches.");
                return;
            }
            if (lefty >= MaxBacteria)
                return;
            Vector3 where = spot;
            // Snaps to the navmesh within 2 m when it can, otherwise spawns at the raw spot.
            if (NavMesh.SamplePosition(spot, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                where = hit.position;
            RoundManager r = RoundManager.Instance;
            r.SpawnEnemyGameObject(where, UnityEngine.Random.Range(0f, 360f), -1, BacteriaRegistry.Type);
            // The count on the enemy type is raised by hand after the spawn.
            BacteriaRegistry.Type.numberSpawned++;
            Plugin.Log.LogInfo($"[Bacteria] a new Bacteria has grown out of a body at {where:F1}.");
        }

        // The message that carries an infection: the kind as a byte, then the id.
        private const string InfectMsg = "BR_Bac_Infect";

        private static CustomMessagingManager registeredOn;

        // ---- handlers registered once the networking exists -------------------
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        private static class Register
        {
            /// <summary>
            /// Runs after StartOfRound.Start, so every machine has the handler in place before the
            /// host broadcasts an infection.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix() { BacteriaGrowth.EnsureHandlers(); }
        }
    }
}
