/*
 * Runs a nest-dwelling creature enemy on top of the game's EnemyAI. Start builds its model, rig,
 * carry helper, audio copies and nest, then adds it to a static registry. Update runs on every
 * client and handles state-entry sounds, fear effects, touch checks and the timed kill. On the
 * owner, Update also steers the agent's speed, and DoAIInterval dispatches to one tick per state.
 * Those ticks and HearNoise share the locked player, a lead point, a breadcrumb trail and
 * timestamps such as lastContact and lastHeardLocked, and they change state through GoTo. Grabs
 * are requested through BacteriaNet; BeginKill starts a timeline that UpdateKill advances and
 * EndKill tears down.
 */
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BackroomsLevel0.Bacteria
{
    // A creature that sleeps in its nest, wakes to noise, and hunts players by sight, sound and touch.
    internal class BacteriaAI : EnemyAI
    {
        // Behaviour state indices.
        internal const int Dormant = 0;
        /// <summary>
        /// The numeric order matters. Asleep tests State &lt;= Waking, while Release and HitEnemy
        /// test State &gt;= Roaming. Dormant and Waking therefore have to stay below the three
        /// awake states.
        /// </summary>
        internal const int Waking = 1;
        internal const int Roaming = 2;
        internal const int Hunting = 3;
        internal const int Chasing = 4;

        /// <summary>
        /// Indexed by the state constants above, so its entries follow the same order as the
        /// numbers 0 to 4.
        /// </summary>
        internal static readonly string[] StateNames = { "Dormant", "Waking", "Roaming", "Hunting", "Chasing" };

        /// <summary>
        /// Static, so one list is shared by every instance. Start adds each creature and OnDestroy
        /// removes it.
        /// </summary>
        internal static readonly List<BacteriaAI> All = new List<BacteriaAI>();

        /// <summary>
        /// rig stays null when BacteriaModel.Build returns no bones, and carry is only created when
        /// a rig exists. nest stays null when BacteriaNest.Build returns null, and the creature
        /// then roams instead of sleeping.
        /// </summary>
        internal BacteriaRig rig;
        internal BacteriaCarry carry;
        internal BacteriaNest nest;

        /// <summary>
        /// Mirrors the base behaviour index, which only changes through SwitchToBehaviourState.
        /// Every state comparison in this class goes through it.
        /// </summary>
        internal int State => currentBehaviourStateIndex;

        /// <summary>
        /// True for Dormant and Waking. Grabs, the local reach check and hearing noises as an awake
        /// creature are all blocked while it holds, and TargetSpeed returns zero.
        /// </summary>
        internal bool Asleep => currentBehaviourStateIndex <= Waking;

        internal const float GrabReach = 0.75f;
        internal const float GrabHalfWidth = 0.55f;
        internal const float HomeRadius = 2.5f;
        private const float DoorBurstSpeed = 60f;

        public override void Start()
        {
            // Ratio of the configured height to the model's file height. For example, a configured
            // height twice the file height gives Scale 2, which doubles the eye's height offset
            // and the close-sense range used in Senses and SenseAnyone.
            Scale = BacteriaConfig.Height.Value / BacteriaModel.FileHeight;
            // Build also hands back the skinned renderer. When it returns no bones there is no
            // rig, so the carry helper is skipped as well.
            Transform[] bones = BacteriaModel.Build(transform, BacteriaConfig.Height.Value, BacteriaRegistry.BodyMaterial, out SkinnedMeshRenderer smr);
            if (bones != null)
            {
                rig = gameObject.AddComponent<BacteriaRig>().Init(this, smr.transform, bones);
            }

            if (rig != null)
            {
                carry = gameObject.AddComponent<BacteriaCarry>().Init(this, rig.GripR, rig.GripL);
            }

            // The eye is only moved when it is a separate transform, so the creature's own root is
            // never repositioned. Its height follows Scale.
            if (eye != null && eye != transform)
            {
                eye.localPosition = new Vector3(0f, 3.05f * Scale, 0.15f);
            }

            // The spawn point, captured before base.Start. RoamTick walks back here while
            // returningHome is set, which EndKill sets after a kill when a nest exists.
            Home = transform.position;

            openDoorSpeedMultiplier = 60;
            useSecondaryAudiosOnAnimatedObjects = true;
            // base.Start runs only after Home and Scale are set, and the creature joins All right
            // after it.
            base.Start();
            All.Add(this);

            // Has to run after the prefab's creatureVoice and creatureSFX fields exist, because it
            // clones one of them.
            MakeStepSource();
            BacteriaNet.EnsureHandlers();
            // The agent starts with speed 0. Update's owner block then ramps moveSpeed toward
            // TargetSpeed every frame and writes it to agent.speed.
            if (agent != null)
            {
                agent.radius = 0.55f;
                agent.acceleration = 30f;
                agent.angularSpeed = 540f;
                agent.speed = 0f;
            }

            nest = BacteriaNest.Build(this);
            // Without a nest, the owner skips the Dormant state entirely. DormantTick makes the
            // same switch, for the case where a nest is missing later.
            if (IsOwner && nest == null)
            {
                SwitchToBehaviourState(Roaming);
            }
        }

        // The source for steps, snaps and crackles, and the one for screams.
        internal AudioSource Sfx => stepSource != null ? stepSource : creatureSFX;

        /// <summary>
        /// Falls back to creatureVoice when MakeStepSource returned early. It is null only when
        /// neither source exists.
        /// </summary>
        internal AudioSource Voice => screamSource != null ? screamSource : creatureVoice;

        // The source that footsteps, snaps and crackles come from is a copy of the voice source,
        // placed low on its body.
        internal AudioSource stepSource;

        // The same copy again, so the thump coming up through the floor and the rest can overlap it.
        internal AudioSource bassSource;

        /// <summary>
        /// Reached only through Voice. Chase roars use it, so they are not cut off by groans
        /// playing on creatureVoice.
        /// </summary>
        private AudioSource screamSource;

        /// <summary>
        /// Volume handed to BacteriaSounds.Play for the chase roars on Voice.
        /// </summary>
        private const float ScreamVolume = 1.35f;

        /// <summary>
        /// Clones whichever of creatureVoice or creatureSFX exists into a step source. It then
        /// clones that step source twice more, for the bass and scream sources. When neither
        /// original exists, all three stay null, and Sfx and Voice fall back to the originals.
        /// </summary>
        private void MakeStepSource()
        {
            AudioSource original = creatureVoice != null ? creatureVoice : creatureSFX;
            if (original == null)
            {
                Plugin.Log.LogWarning("[Bacteria] no audio source to copy: it will be silent.");
                return;
            }

            // Instantiate copies the whole game object with all its components and settings. The
            // clone's children are then destroyed, so nothing nested under the original host is
            // duplicated.
            GameObject host = Instantiate(original.gameObject, transform);
            host.name = "BacteriaSteps";
            foreach (Transform child in host.transform)
            {
                Destroy(child.gameObject);
            }

            // 0.2 m above the root, so steps sound like they come from the floor.
            host.transform.localPosition = Vector3.up * 0.2f;
            stepSource = host.GetComponent<AudioSource>();
            // The clone may carry the original's clip, loop and playOnAwake state, so playback is
            // reset before anything uses it.
            stepSource.Stop();
            stepSource.clip = null;
            stepSource.loop = false;
            stepSource.playOnAwake = false;
            stepSource.enabled = true;
            stepSource.volume = 1f;
            // Max only ever widens the ranges. An original with min 2 and max 30 becomes min 4 and
            // max 45; one with min 6 and max 50 keeps both values.
            stepSource.minDistance = Mathf.Max(stepSource.minDistance, 4f);
            stepSource.maxDistance = Mathf.Max(stepSource.maxDistance, 45f);

            // The idle voice carries a little further.
            if (creatureVoice != null)
            {
                // Widens the original voice after it has been cloned, so the copies keep the
                // unwidened values. For example, min 3 and max 20 become 4.2 and max(28, 35) = 35.
                creatureVoice.minDistance *= 1.4f;
                creatureVoice.maxDistance = Mathf.Max(creatureVoice.maxDistance * 1.4f, 35f);
            }

            // Cloned from host after its settings were changed, so it inherits the step source's
            // 4/45 ranges and reset playback.
            bassSource = Instantiate(host, transform).GetComponent<AudioSource>();
            bassSource.name = "BacteriaStepBass";
            bassSource.transform.localPosition = Vector3.up * 0.2f;

            // A copy of its own, so the roar, and especially the kill, are not hostage to another
            // voice line that happens to be in mid word.
            screamSource = Instantiate(host, transform).GetComponent<AudioSource>();
            screamSource.name = "BacteriaScreams";
            // Placed at 85% of the configured height; a height of 4 puts it 3.4 m up.
            screamSource.transform.localPosition = Vector3.up * (BacteriaConfig.Height.Value * 0.85f);
            screamSource.minDistance = 10f;
            screamSource.maxDistance = 80f;

            // Falls off with distance and fades out toward the maximum distance.
            AnimationCurve curve = new AnimationCurve();
            // Each key's time is the distance divided by 80, the maximum distance. The volume is
            // the inverse-distance term 10/d times a fade that starts at 50 m. Traced values: d=10
            // gives (0.125, 1); d=40 gives (0.5, 0.25); d=60 gives (0.75, about 0.11); d=80 gives
            // (1, 0).
            for (float d = 10f; d <= 80f; d += 5f)
            {
                curve.AddKey(d / 80f, (10f / d) * Mathf.Clamp01((80f - d) / 30f));
            }

            // The extra key at time 0 covers distances inside the 10 m minimum at full volume.
            curve.AddKey(0f, 1f);
            screamSource.rolloffMode = AudioRolloffMode.Custom;
            screamSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
            // In Unity a lower priority number is more important (0 to 256), so this source is
            // less likely to be culled than one at the default 128.
            screamSource.priority = 32;
        }

        public override void OnDestroy()
        {
            // Keeps the static registry free of destroyed instances.
            All.Remove(this);
            base.OnDestroy();
        }

        // State advancement and sounds happen on every client, so the roar, the waking moan and the
        // idle groans are heard wherever the creature is, not just on the machine that drives it.
        public override void Update()
        {
            // seenState starts at -1, so the first Update always calls OnStateEntered(-1,
            // current). On clients that do not own the creature, state changes arrive through
            // currentBehaviourStateIndex, and this comparison is how they notice them.
            base.Update();
            if (seenState != currentBehaviourStateIndex)
            {
                OnStateEntered(seenState, currentBehaviourStateIndex);
            }

            // Runs before the dead check, so a kill in progress keeps advancing. KillEnemy ends it
            // first anyway.
            if (killVictim != null)
            {
                UpdateKill();
            }

            if (isEnemyDead)
            {
                return;
            }

            // Both checks look only at this machine's local player, so each client judges its own
            // player's contact and fear.
            LocalReachCheck();
            Fear();
            if (IsOwner)
            {
                // Only the owner rotates the body toward the noise while waking.
                WakeTurn();
            }

            // Speed control runs only on the owner, and only when the creature is neither in a
            // special animation nor missing an agent.
            if (IsOwner && !inSpecialAnimation && agent != null)
            {
                bool chasing = State == Chasing;
                float target = TargetSpeed();
                // Counts seconds spent ducking under the rig's threshold and resets to 0 the
                // moment it stops. TargetSpeed starts slowing the creature after one second of
                // this.
                duckingFor = rig != null && rig.Ducking > 0.5f ? duckingFor + Time.deltaTime : 0f;
                // Covers the stagger itself plus 1.2 s after it. Acceleration back up is 2.5 times
                // faster in that window.
                bool braking = Time.time < staggerUntil + 1.2f;

                // Speed rises gradually but drops at once, because a lower target is taken
                // directly. The rise rate is ChaseAcceleration per second, tripled when not
                // chasing. With ChaseAcceleration 4, a chase goes from 0 to 8 m/s in 2 s.
                moveSpeed = target > moveSpeed
                    ? Mathf.MoveTowards(moveSpeed, target, BacteriaConfig.ChaseAcceleration.Value * Time.deltaTime
                        * (chasing ? 1f : 3f) * (braking ? 2.5f : 1f))
                    : target;

                Vector3 actual = agent.velocity;
                Vector3 desired = agent.desiredVelocity;
                actual.y = 0f;
                desired.y = 0f;
                // A skid factor from flat speed: 0 at 5 m/s or less, 1 at 8.5 m/s or more, and 0.5
                // at 6.75 m/s.
                float skid = Mathf.InverseLerp(5f, 8.5f, actual.magnitude);
                if (skid > 0f && desired.sqrMagnitude > 0.1f)
                {
                    // A sharp turn at speed scrubs speed off. At 8.5 m/s (skid 1) and 90° off
                    // course, the inner term is 0.5 and the blend is (90-30)/120 = 0.5, so
                    // scrubbed is 0.75 and speed is capped at max(4, 6.375) = 6.375. At 150° the
                    // cap is 4.25. This cap never goes below 4.
                    float diverging = Vector3.Angle(actual, desired);
                    if (diverging > 30f)
                    {
                        float scrubbed = Mathf.Lerp(1f, Mathf.Lerp(1f, 0.5f, skid), (diverging - 30f) / 120f);
                        moveSpeed = Mathf.Min(moveSpeed, Mathf.Max(4f, actual.magnitude * scrubbed));
                    }
                }

                agent.speed = moveSpeed;
                // At full skid, turning drops from 540 to 230 deg/s while chasing (150 otherwise),
                // and acceleration drops from 30 to 9 (14 otherwise), so it swings wide. Unity's
                // autoBraking slows an agent approaching its destination; it is turned off during
                // a chase.
                agent.angularSpeed = Mathf.Lerp(540f, chasing ? 230f : 150f, skid);
                agent.acceleration = Mathf.Lerp(30f, chasing ? 9f : 14f, skid);
                agent.autoBraking = !chasing;
            }

            // Each client schedules its own roars with its own random gap: the clip length plus
            // 0.8 to 3.5 s.
            if (State == Chasing && Time.time > nextRoar)
            {
                AudioClip clip = BacteriaSounds.Roar(true);

                nextRoar = Time.time + Random.Range(0.8f, 3.5f) + (clip != null ? clip.length : 0f);
                BacteriaSounds.Play(Voice, clip, ScreamVolume, BacteriaSounds.RoarPitch(clip, 0.75f, 0.9f));
            }

            // Groans play only while roaming or hunting and never during a kill. They use
            // creatureVoice rather than Voice, so they cannot interrupt a roar on the scream
            // source.
            if (State == Roaming || State == Hunting)
            {
                if (Time.time > nextIdle && killVictim == null)
                {
                    AudioClip groan = BacteriaSounds.Groan();

                    nextIdle = Time.time + Random.Range(1.5f, 5f) + (groan != null ? groan.length : 0f);
                    BacteriaSounds.Play(creatureVoice, groan, 0.85f, BacteriaSounds.GroanPitch());
                }
            }
        }

        /// <summary>
        /// Fear rechecks distance and sight at most every 0.2 s and reuses the cached result in
        /// between.
        /// </summary>
        private float nextFearCheck;
        private bool fearSeen;
        private float fearDist;

        /// <summary>
        /// Static, so a spike from any creature holds off spikes from all of them for 25 s, except
        /// calls made with always set.
        /// </summary>
        private static float lastFearSpike = -999f;
        private const float FearSpikeCooldown = 25f;

        /// <summary>
        /// Per creature. After this creature causes a spike, Fear's gradual increase is paused for
        /// FearRest seconds.
        /// </summary>
        private float fearRestUntil;
        private const float FearRest = 6f;

        private void Fear()
        {
            // Acts only for a living local player inside the building, and only when an eye exists
            // to look at.
            PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp == null || lp.isPlayerDead || !lp.isInsideFactory || eye == null)
            {
                return;
            }

            if (Time.time >= nextFearCheck)
            {
                nextFearCheck = Time.time + 0.2f;
                fearDist = Vector3.Distance(lp.transform.position, transform.position);
                // Uses the player's own line-of-sight test toward the creature's eye, and only
                // within 30 m.
                fearSeen = fearDist < 30f && lp.HasLineOfSightToPosition(eye.position, 60f, 30, 1f);
            }

            if (!fearSeen || Time.time < fearRestUntil)
            {
                return;
            }

            // A chase or a kill in view raises fear harder and returns before the milder case
            // below.
            if (State == Chasing || killVictim != null)
            {
                lp.IncreaseFearLevelOverTime(0.5f, 0.8f);
                return;
            }

            // Close enough to him that the sight is the moment of realising.
            if ((State == Roaming || State == Hunting) && fearDist < ChaseMemory)
            {
                lp.IncreaseFearLevelOverTime(0.3f, 0.4f);
            }
        }

        // near is the level jumped to close by, or for its own target; far is the level for someone
        // further off, up to farRange.
        private void FearSpike(float near, float far, float nearRange, float farRange, bool always = false)
        {
            // Only the local player is affected, so each client reacts to the same state change
            // independently. With the waking values (0.85, 0.5, 14, 30), a player 10 m away jumps
            // to 0.85, one 20 m away to 0.5, and one 35 m away gets nothing unless they are its
            // targetPlayer.
            PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp == null || lp.isPlayerDead || !lp.isInsideFactory)
            {
                return;
            }

            // The shared 25 s cooldown, bypassed only when always is set, as at a grab.
            if (!always && Time.time - lastFearSpike < FearSpikeCooldown)
            {
                return;
            }

            float d = Vector3.Distance(lp.transform.position, transform.position);
            // Its own target is never filtered out by distance.
            if (d > farRange && targetPlayer != lp)
            {
                return;
            }

            // Both timestamps are set before the level is chosen, so the cooldown and the rest
            // period start even for the far level.
            lastFearSpike = Time.time;
            fearRestUntil = Time.time + FearRest;
            // Its target always gets the near level, however far away they are.
            if (d <= nearRange || targetPlayer == lp)
            {
                lp.JumpToFearLevel(near, true);
                return;
            }

            if (d <= farRange)
            {
                lp.JumpToFearLevel(far, true);
            }
        }

        /// <summary>
        /// When the waking clip is about to end: 0.8 s before its real end, or 0 when there was no
        /// clip.
        /// </summary>
        private float wakeSoundEnds;

        /// <summary>
        /// Runs on every client, from Update. Any state change resets the unreachable and stall
        /// timers, so one state's timing never carries into the next.
        /// </summary>
        private void OnStateEntered(int from, int to)
        {
            unreachableSince = -1f;
            stallSince = -1f;
            seenState = to;
            if (to == Waking)
            {
                // Spikes happen only on entering Waking, and on entering Chasing from another
                // state.
                FearSpike(0.85f, 0.5f, 14f, 30f);
            }
            else if (to == Chasing && from != Chasing)
            {
                FearSpike(1f, 0.75f, 25f, 45f);
            }

            if (to == Waking)
            {
                // Set here again because WakeBy and WakeByNoise set wakeStart only on the owner.
                // WakeProgress and the rig on other clients depend on it.
                wakeStart = Time.time;
                nest?.BeginWake();
                AudioClip wake = BacteriaSounds.Random(BacteriaSounds.WakeClips);
                BacteriaSounds.Play(creatureVoice, wake, 1f, 1.0f);

                // The snapping joints, so the very first moment is not only the voice.
                AudioClip crackle = BacteriaSounds.Random(BacteriaSounds.CrackleClips);
                if (crackle != null)
                {
                    // Uses the step source when one exists, so the crackle does not cut off the
                    // wake clip on creatureVoice.
                    BacteriaSounds.Play(Sfx != null ? Sfx : creatureVoice, crackle, 0.85f, Random.Range(0.8f, 0.98f));
                }

                // A 4 s wake clip starting at t=100 gives wakeSoundEnds = 103.2.
                wakeSoundEnds = wake != null ? Time.time + wake.length - 0.8f : 0f;
            }
            else if (to == Chasing && from != Chasing)
            {
                // Lets the waking clip finish before going for the roar.
                if (from == Waking && Time.time < wakeSoundEnds)
                {
                    // Continuing that example, a chase starting at t=101 gets its first roar
                    // somewhere between 103.7 and 105.2.
                    nextRoar = wakeSoundEnds + Random.Range(0.5f, 2f);
                }
                else
                {
                    AudioClip roar = BacteriaSounds.Roar(true);

                    nextRoar = Time.time + Random.Range(0.8f, 3.5f) + (roar != null ? roar.length : 0f);
                    BacteriaSounds.Play(Voice, roar, ScreamVolume, BacteriaSounds.RoarPitch(roar, 0.8f, 0.92f));
                }
            }

            if (from == Waking)
            {
                // No idle drawls yet; quiet in, quiet out.
                if (to == Roaming || to == Hunting)
                {
                    // The first groan after waking waits for the wake clip, then another 1 to 2.5
                    // s.
                    nextIdle = Mathf.Max(Time.time, wakeSoundEnds) + Random.Range(1f, 2.5f);
                }
            }
        }

        // How far through waking it is, 0 to 1.
        internal float WakeProgress =>
            State == Dormant ? 0f :
            (State == Waking && wakeStart >= 0f
                ? Mathf.Clamp01((Time.time - wakeStart) / Mathf.Max(0.5f, BacteriaConfig.WakeSeconds.Value))
                : 1f);

        // The top of its chase speed, scaled from the sprint speed of the player it is locked onto.
        private float ChaseTopSpeed()
        {
            // On the owner this is the locked player, or else the owner's own player.
            PlayerControllerB p = locked != null ? locked : (GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null);
            // A player reporting 0.5 or less, or no player at all, counts as a flat 10. Otherwise
            // the base movement speed is scaled by 2.25. A movementSpeed of 4 gives 9; with
            // ChaseSpeedOfSprint at 1.1 that is 9.9, capped at ChaseSpeed.
            float playerSpeed = p != null && p.movementSpeed > 0.5f ? p.movementSpeed * 2.25f : 10f;
            return Mathf.Min(BacteriaConfig.ChaseSpeed.Value, playerSpeed * BacteriaConfig.ChaseSpeedOfSprint.Value);
        }

        private float TargetSpeed()
        {
            // Stunned, asleep, in a listening pause or staggered: it stands still.
            if (stunNormalizedTimer > 0f || Asleep || Time.time < listenUntil || Time.time < staggerUntil)
            {
                return 0f;
            }

            // Slower while ducking, and building back up after a kill.
            float pace = Mathf.Lerp(1f, 0.55f, Mathf.Clamp01((duckingFor - 1f) / 0.5f));
            // After a kill the pace climbs from 0.15 to 1 over 1.4 s. At 0.7 s smoothstep gives
            // 0.5, so the pace is 0.575. killEndedAt starts at -10, so this factor is 1 from
            // spawn.
            pace *= Mathf.Lerp(0.15f, 1f, Mathf.SmoothStep(0f, 1f, (Time.time - killEndedAt) / 1.4f));
            switch (State)
            {
                case Chasing: return ChaseTopSpeed() * pace;
                // A hunt moves at roaming speed once the lead is reached, while investigating a
                // noise, or during the homing window. Otherwise it uses HuntSpeed.
                case Hunting: return ((leadReached || investigating || Time.time < homingUntil)
                    ? BacteriaConfig.RoamSpeed.Value : BacteriaConfig.HuntSpeed.Value) * pace;
                default: return BacteriaConfig.RoamSpeed.Value * pace;
            }
        }

        /// <summary>
        /// Set by the two wake methods; WakeTurn blends between the two rotations.
        /// </summary>
        private bool wakeTurns;
        private Quaternion wakeTurnFrom;
        private Quaternion wakeTurnTo;

        // Turns toward what woke it, slowly, as it wakes.
        private void WakeTurn()
        {
            // Only runs after a wake that knows a direction, and stops as soon as the state leaves
            // Waking.
            if (!wakeTurns)
            {
                return;
            }

            if (State != Waking)
            {
                wakeTurns = false;
                return;
            }

            // The turn happens between 10% and 95% of wake progress, eased at both ends.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.95f, WakeProgress));
            transform.rotation = Quaternion.Slerp(wakeTurnFrom, wakeTurnTo, t);
        }

        /// <summary>
        /// The kill timeline, in seconds after killStart: the lift ends at LiftedTime (0.75), when
        /// the roar plays if there was no kill scream. The victim bursts at PopTime (2.05), and
        /// EndKill runs at KillEndTime (3).
        /// </summary>
        internal PlayerControllerB killVictim;
        private Vector3 killFrom;
        internal float wakeStart = -1f;
        internal float killStart = -1f;
        private AudioClip killScream;
        internal bool killPopped;
        internal bool killRoared;
        internal const float GrabTime = 0.25f;

        // The victim being lifted.
        internal const float LiftedTime = 0.75f;

        internal const float RoarEndTime = 1.65f;

        internal const float PopTime = 2.05f;
        internal const float KillEndTime = 3f;

        /// <summary>
        /// Time of the next roar or groan; both are pushed forward by the clip length plus a random
        /// gap.
        /// </summary>
        private float nextRoar;
        private float nextIdle;

        // Asking the owner for a grab, so sustained contact is not a request per tick.
        private float nextKillRequest;

        // A chase re-targets as senses change; these remember who it was
        // hunting and when it last had the senses on them.
        private PlayerControllerB locked;
        /// <summary>
        /// lead is the point it is heading for, and hasLead says whether one exists. leadReached is
        /// set on arrival by MoveToLeadThenSearch. listenUntil stops it in place through
        /// TargetSpeed. investigateDone is when a hunt with nobody locked may drift back to
        /// roaming. lastContact and lastHeardLocked start at -999, so they read as long ago.
        /// </summary>
        private Vector3 lead;
        private bool hasLead;
        private bool leadReached;
        private float listenUntil;
        private float investigateDone;
        private float lastContact = -999f;
        private float lastHeardLocked = -999f;

        /// <summary>
        /// A wide search for roaming and a narrow one for looking around a lead or its own spot.
        /// </summary>
        private readonly AISearchRoutine roamSearch = new AISearchRoutine { searchWidth = 200f, searchPrecision = 12f };
        private readonly AISearchRoutine localSearch = new AISearchRoutine { searchWidth = 30f, searchPrecision = 6f };

        public override void DoAIInterval()
        {
            // Dead or mid-animation, it does nothing after the base call.
            base.DoAIInterval();
            if (isEnemyDead || inSpecialAnimation)
            {
                return;
            }

            // Runs first, so every SpeedOf call in this interval sees fresh speeds.
            TrackMotion();

            // A locked player who died, lost control or left the building is dropped before the
            // state tick runs.
            if (locked != null && !StillHuntable(locked))
            {
                Release("target gone");
            }

            switch (State)
            {
                case Dormant: DormantTick(); break;
                // Waking only ends after WakeSeconds, counted from wakeStart on this machine.
                case Waking when Time.time - wakeStart >= BacteriaConfig.WakeSeconds.Value: Awaken(); break;
                case Roaming: RoamTick(); break;
                case Hunting: HuntTick(); break;
                case Chasing: ChaseTick(); break;
            }
        }

        // On every client: the local player inside its body or under a hand asks the owner for a grab.
        private void LocalReachCheck()
        {
            // Throttled by nextKillRequest to one request a second, shared with
            // OnCollideWithPlayer.
            if (Asleep || inSpecialAnimation || killVictim != null || isEnemyDead || stunNormalizedTimer > 0f || Time.time < nextKillRequest)
            {
                return;
            }

            PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp == null || !PlayerIsTargetable(lp, false, false, true))
            {
                return;
            }

            // In the creature's local space, x is sideways, z is forward and y is up. The body box
            // is 1.1 m wide, runs from 0.3 m behind to 0.75 m ahead, and spans ±1.8 m vertically.
            // It does not scale with Scale.
            Vector3 off = transform.InverseTransformPoint(lp.transform.position);
            bool inBody = Mathf.Abs(off.x) <= 0.55f && off.z >= -0.3f && off.z <= 0.75f && Mathf.Abs(off.y) <= 1.8f;

            // The arm test is only tried within 4 m; the code compares squared lengths.
            bool inReach = !inBody && rig != null && off.sqrMagnitude < 4f * 4f
                && rig.ArmTouches(lp.transform.position);
            if (!inBody && !inReach)
            {
                return;
            }

            // A line from the eye to a point 1 m above the player's feet. Any blocking geometry
            // stops the grab, so it cannot reach through a wall.
            if (Physics.Linecast(eye.position, lp.transform.position + Vector3.up,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return;
            }

            // Set before the request is sent, so a request that never comes back still waits a
            // full second before the next one.
            nextKillRequest = Time.time + 1f;
            BacteriaNet.RequestKill(this, lp);
        }

        // ---- nesting and noise ----

        // What it comes back to when there is nothing to chase.
        internal Vector3 Home { get; private set; }

        /// <summary>
        /// 1 until Start computes it from the configured height.
        /// </summary>
        internal float Scale { get; private set; } = 1f;

        // A meter that drains steadily and fills with each noise heard while it is idle.
        private float hearMeter;
        /// <summary>
        /// When the meter was last drained. HearNoise drains it by the elapsed time at each fill.
        /// </summary>
        private float hearMeterAt;

        /// <summary>
        /// Per second. A meter at 0.5 drains to 0 within 1.7 s of silence, and 0 is the floor.
        /// </summary>
        private const float HearMeterDrain = 0.3f;

        /// <summary>
        /// The state this client last reacted to in OnStateEntered.
        /// </summary>
        private int seenState = -1;

        /// <summary>
        /// Stops it for DoorStagger seconds through TargetSpeed, and Update then accelerates harder
        /// for 1.2 s after. The rig flinches if one exists.
        /// </summary>
        internal void Staggered()
        {
            staggerUntil = Time.time + DoorStagger;
            rig?.Flinch();
        }

        private const float SelfWakeChance = 0.05f;
        private const float SelfWakeMin = 180f;
        private const float SelfWakeMax = 600f;
        private const int DoorNoise = 400;

        private void DormantTick()
        {
            // With no nest there is nothing to guard, so it goes straight to roaming.
            if (nest == null)
            {
                SwitchToBehaviourState(Roaming);
                return;
            }

            // -1 means the roll has not happened yet. This is the only place the field is written,
            // so each creature rolls once: a 5% chance of waking on its own 3 to 10 minutes later,
            // and otherwise never.
            if (selfWakeAt < 0f)
            {
                selfWakeAt = UnityEngine.Random.value < 0.05f
                    ? Time.time + Random.Range(3f * 60f, 10f * 60f)
                    : float.MaxValue;
            }

            if (Time.time >= selfWakeAt)
            {
                // A self-wake has no lock and no noise, so Awaken sends it to Roaming.
                locked = null;
                wakeStart = Time.time;
                SwitchToBehaviourState(Waking);
                return;
            }

            // Anything else moving through its nest sends it up the same way a noise would.
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                // Skips missing, dead or outdoor enemies, other creatures of this kind, and the
                // silent movers.
                if (e == null || e == this || e.isEnemyDead || e is BacteriaAI || SilentMover(e) || e.isOutside)
                {
                    continue;
                }

                Vector3 p = e.transform.position;
                if (!nest.Contains(p))
                {
                    continue;
                }

                // Only a creature moving through the nest fills the meter.
                if (((e.agent != null && e.agent.enabled ? e.agent.velocity.magnitude : 0f)) < 0.6f)
                {
                    continue;
                }

                // Fills 0.45 per second of movement, scaled to the interval. With the 0.12/s
                // drain, the net rate is about 0.33/s, so one creature pacing the room wakes it in
                // about three seconds. Several moving creatures each add their share.
                if (!Stir(MonsterFillPerSecond * AIIntervalTime))
                {
                    continue;
                }

                WakeByNoise(p, "a " + (e.enemyType != null ? e.enemyType.enemyName : e.name) + " in its room");
                return;
            }
        }

        private void WakeByNoise(Vector3 noiseAt, string why)
        {
            // Records where the noise came from, for Awaken to hunt toward, and sets up the turn
            // toward it.
            wokenFrom = noiseAt;
            Vector3 toward = noiseAt - transform.position;
            toward.y = 0f;
            wakeTurnFrom = transform.rotation;
            // A noise straight above or below leaves no flat direction, so it keeps its current
            // facing.
            wakeTurnTo = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : transform.rotation;
            wakeTurns = true;
            wokenByNoise = true;
            // No player is locked, so Awaken takes the noise branch and hunts the spot.
            locked = null;
            wakeStart = Time.time;
            SwitchToBehaviourState(Waking);
        }

        // Creatures that move without a sound never stir it.
        private static bool SilentMover(EnemyAI e)
        {
            // Enemies of these three types are never counted as noise in the nest.
            return e is FlowermanAI || e is DressGirlAI || e is CentipedeAI;
        }

        /// <summary>
        /// One meter shared by monster movement and noises. Starting at 0.6 at t=10, a noise adding
        /// 0.5 at t=15 leaves 0.5, and one adding 0.6 at t=16 leaves 0.98; neither wakes it. stirAt
        /// starts at 0, so the very first call drains everything that was there.
        /// </summary>
        private bool Stir(float amount)
        {
            // Drains for the time since it was touched, then fills by the amount.
            stir = Mathf.Max(0f, stir - StirDrain * (Time.time - stirAt)) + amount;
            stirAt = Time.time;
            if (stir < 1f)
            {
                return false;
            }

            // Reset on success, so the next wake needs a fresh full meter.
            stir = 0f;
            return true;
        }

        internal const float DoorStagger = 0.5f;
        private float staggerUntil;
        private float duckingFor;

        // Back to the nest when there is nothing to chase.
        private bool returningHome;

        /// <summary>
        /// Noises with the IDs 400, 546 and 675189, and anything outside the nest, never disturb
        /// it.
        /// </summary>
        private void DormantHear(Vector3 pos, float range, float loudness, int noiseID)
        {
            if (nest == null || noiseID == 400 || noiseID == 546 || noiseID == 675189)
            {
                return;
            }
            if (!nest.Contains(pos))
            {
                return;
            }

            PlayerControllerB maker = NoiseMaker(pos);
            // Noise IDs 6 and 7 are treated as scurrying. They count only when a player is right
            // at the sound and not crouching.
            bool scurrying = noiseID == 6 || noiseID == 7;
            if (scurrying && (maker == null || maker.isCrouching))
            {
                return;
            }

            // When the noise maker is not in the nest, the nearest player who is in it, or close to
            // the noise, is taken as the one who made it.
            if (maker == null || !nest.Contains(maker.transform.position))
            {
                float near = float.MaxValue;
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                {
                    // Keeps the nearest targetable player who is inside the nest or within 6 m of
                    // the noise. The pattern binds d only when the distance beats the current
                    // best, and the else branch is the one where d holds that distance.
                    if (!PlayerIsTargetable(p, false, false, true)
                        || !(Vector3.Distance(p.transform.position, pos) is float d && d < near))
                    {
                        continue;
                    }
                    else
                    {
                        if (nest.Contains(p.transform.position) || d < 6f)
                        {
                            near = d;
                            maker = p;
                        }
                    }
                }
            }

            // Nothing stirs unless a targetable player can be blamed.
            if (maker == null || !PlayerIsTargetable(maker, false, false, true))
            {
                return;
            }

            string why = scurrying ? "footsteps" : noiseID == 75 ? "voice" : "noise " + noiseID;
            // A range-22 noise at loudness 0.5 adds 0.295, so several are needed. Range 56 at
            // loudness 1 adds 1.07 and wakes it at once if the meter had drained.
            if (Stir(NoiseFill(range, loudness)))
            {
                WakeBy(maker, pos, why + ", sound meter full");
            }
        }

        // How much a single noise fills the meter: more for louder and longer-range noises.
        private static float NoiseFill(float range, float loudness)
        {
            return 0.12f + 0.35f * Mathf.Clamp01(loudness) + 0.6f * Mathf.Clamp01((range - 22f) / 34f);
        }

        /// <summary>
        /// Same turn setup as WakeByNoise, but it locks the player and counts as contact, so Awaken
        /// either chases them or homes on them.
        /// </summary>
        private void WakeBy(PlayerControllerB p, Vector3 noiseAt, string why)
        {
            wokenFrom = noiseAt;
            Vector3 toward = noiseAt - transform.position;
            toward.y = 0f;
            wakeTurnFrom = transform.rotation;
            wakeTurnTo = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : transform.rotation;
            wakeTurns = true;
            Lock(p, noiseAt);
            lastContact = Time.time;
            wakeStart = Time.time;
            SwitchToBehaviourState(Waking);
        }

        private float stir;
        private float stirAt;

        private const float StirDrain = 0.12f;
        private const float MonsterFillPerSecond = 0.45f;

        private void Awaken()
        {
            // Awaken checks in order: the locked player is sensed, so it chases; locked but
            // unsensed, so it homes toward the noise for 8 s; woken by a noise alone, so it hunts
            // that spot; otherwise, as after a self-wake, it roams.
            if (locked != null && Senses(locked))
            {
                lastContact = Time.time;
                GoTo(Chasing);
                return;
            }

            if (locked != null)
            {
                // Spotted the player at the same instant which woke it: it comes to wherever they are instead of turning away.
                lastContact = Time.time;
                lead = wokenFrom;
                hasLead = true;
                leadReached = false;
                // The homing window, matching WakeHoming. HuntTick keeps steering the lead onto
                // the locked player while it lasts.
                homingUntil = Time.time + 8f;
                GoTo(Hunting);
                return;
            }

            if (wokenByNoise)
            {
                // Goes through the ordinary look-around on arrival, and if that turns up nobody it
                // drifts off - exactly as it does for one it never got a line of sight on.
                wokenByNoise = false;
                // Cleared first, so a later wake that is not caused by a noise cannot reuse the
                // flag.
                lead = wokenFrom;
                hasLead = true;
                leadReached = false;
                GoTo(Hunting);
                return;
            }

            GoTo(Roaming);
        }

        // ---- awake states ----

        private Vector3 wokenFrom;

        /// <summary>
        /// CheckLinger is the 30 s that HuntTick spends at an investigated spot. checkFrom is where
        /// roaming left off when a hunt began, and goingBack walks back to it. checkArrived stamps
        /// each arrival. LoseDistance is 14 m. ChaseMemory is 12, read as seconds in ChaseTick and
        /// as metres in Fear, FearSpike and TurnToOpen.
        /// </summary>
        private const float CheckLinger = 30f;
        private Vector3 checkFrom;
        private bool goingBack;
        private float checkArrived;
        private const float WakeHoming = 8f;
        internal const float LoseDistance = 14f;
        private float homingUntil;
        private const float ChaseMemory = 12f;
        private Vector3 heading;
        private bool predicted;
        private float nextReachCheck;

        // Roaming: wanders, going back first to where it left off or to its nest, and watching for anyone.
        private void RoamTick()
        {
            // Priorities in order: walk back to checkFrom unless heading home, walk home, or run
            // the wide search. Sensing anyone then overrides all of these.
            movingTowardsTargetPlayer = false;
            if (goingBack && !returningHome)
            {
                // Arriving within 2.5 m ends the walk back.
                if (Vector3.Distance(transform.position, checkFrom) < 2.5f)
                {
                    goingBack = false;
                }
                else
                {
                    if (currentSearch.inProgress)
                    {
                        StopSearch(currentSearch, true);
                    }

                    // A spot it cannot set a path to is abandoned rather than retried forever.
                    if (!SetDestinationToPosition(checkFrom, true))
                    {
                        goingBack = false;
                    }
                }
            }

            if (returningHome)
            {
                if (Vector3.Distance(transform.position, Home) < 2.5f)
                {
                    returningHome = false;
                    // Arriving home makes it stand and listen for 1.5 s.
                    listenUntil = Time.time + 1.5f;
                }
                else
                {
                    if (currentSearch.inProgress)
                    {
                        StopSearch(currentSearch, true);
                    }

                    if (!SetDestinationToPosition(Home, true))
                    {
                        returningHome = false;
                    }
                }
            }

            if (!returningHome && !goingBack && !currentSearch.inProgress)
            {
                // The wide search starts from wherever it is standing.
                StartSearch(transform.position, roamSearch);
            }

            PlayerControllerB p = SenseAnyone();
            if (p != null)
            {
                goingBack = false;
            }

            if (p != null)
            {
                returningHome = false;
                // Any sensed player cancels both return walks and starts a chase at once.
                Lock(p, p.transform.position);
                lastContact = Time.time;
                GoTo(Chasing);
            }
        }

        private bool wokenByNoise;

        // Hunting a noise: investigates the source before settling back down.
        private void HuntTick()
        {
            // Just after waking, it homes on the player who woke it while they are near.
            if (Time.time < homingUntil && locked != null && StillHuntable(locked)
                && Vector3.Distance(transform.position, locked.transform.position) <= LoseDistance)
            {
                // During the homing window the lead follows the locked player each interval, as
                // long as they stay within 14 m. The search is stopped so MoveToLeadThenSearch
                // walks straight there.
                lead = locked.transform.position;
                hasLead = true;
                leadReached = false;
                if (currentSearch.inProgress)
                {
                    StopSearch(currentSearch, true);
                }
            }
            else if (Time.time < homingUntil)
            {
                // Homing ends for good once the player is out of range or no longer huntable.
                homingUntil = 0f;
            }

            // 30 s after arriving at an investigated spot, it gives up the noise. It releases a
            // locked player, or simply roams, and then sets goingBack so RoamTick returns to where
            // the hunt began. GoTo(Roaming) does not clear goingBack, so the flag survives.
            if (investigating && leadReached && Time.time - checkArrived > 30f)
            {
                if (locked != null)
                {
                    Release("noise check came to nothing");
                }
                else
                {
                    GoTo(Roaming);
                }

                goingBack = true;
                return;
            }

            if (locked != null && Senses(locked))
            {
                // Only chases when it can reach them.
                lastContact = Time.time;
                // A sensed player it cannot path to does not start a chase. The hunt carries on
                // toward the lead instead.
                if (CanReach(locked.transform.position))
                {
                    lead = locked.transform.position;
                    hasLead = true;
                    GoTo(Chasing);
                    return;
                }
            }

            // With a GiveUpSeconds of 20, a last sighting at 100 and a last sound at 110, it gives
            // up after t=130.
            if (locked != null && Time.time - Mathf.Max(lastContact, lastHeardLocked) > BacteriaConfig.GiveUpSeconds.Value)
            {
                GiveUp();
                return;
            }

            if (locked == null)
            {
                // With nobody locked, anyone sensed starts a chase. Otherwise it drifts back to
                // roaming 6 s after reaching the lead.
                PlayerControllerB p = SenseAnyone();
                if (p != null)
                {
                    Lock(p, p.transform.position);
                    lastContact = Time.time;
                    GoTo(Chasing);
                    return;
                }

                // Nobody found: look around, then drift off.
                if (leadReached && Time.time > investigateDone)
                {
                    GoTo(Roaming);
                    return;
                }
            }

            // After 10 s without sensing the locked player, a different visible player takes over
            // the chase.
            if (locked != null && Time.time - Mathf.Max(lastContact, lastHeardLocked) > 10f)
            {
                // Nothing caught up with the one it was going for: whoever is actually
                // visible now takes priority before it settles for the old trail.
                PlayerControllerB p = SenseAnyone();
                if (p != null && p != locked)
                {
                    Lock(p, p.transform.position);
                    lastContact = Time.time;
                    GoTo(Chasing);
                    return;
                }
            }

            // Otherwise it walks to the lead, then searches around it.
            MoveToLeadThenSearch();
        }

        // Chasing: runs at whoever it is locked onto while it senses them, then follows where they went.
        private void ChaseTick()
        {
            if (locked == null)
            {
                // A chase with nobody locked falls back to roaming.
                GoTo(Roaming);
                return;
            }

            // The chase variant of Senses: a wider close range, movement-based hearing and a
            // broader sight cone.
            bool sensed = Senses(locked, true);
            if (sensed)
            {
                Vector3 at = locked.transform.position;
                if (Time.time - lastContact < 0.5f)
                {
                    // Heading is a velocity in m/s, blended halfway toward the newest estimate,
                    // and only when the last contact was under 0.5 s ago. A player who moved 1 m
                    // in 0.2 s gives 5 m/s along that line.
                    heading = Vector3.Lerp(heading, (at - lead) / Mathf.Max(0.05f, Time.time - lastContact), 0.5f);
                }

                lead = at;
                hasLead = true;
                leadReached = false;
                lastContact = Time.time;
                predicted = false;
                // A fresh contact makes the trail stale, so it is cleared, and one prediction is
                // allowed again.
                trail.Clear();
            }

            // Whether the locked player is within LoseDistance, 14 m.
            bool near = Vector3.Distance(transform.position, locked.transform.position) <= LoseDistance;

            // Out of its senses but still close: it keeps a trail of where they go for a while.
            if (!sensed && near && Time.time - lastContact <= BacteriaConfig.ScentSeconds.Value)
            {
                Vector3 at = locked.transform.position;
                if (trail.Count == 0 || Vector3.Distance(trail[trail.Count - 1], at) > 1.5f)
                {
                    trail.Add(at);
                    if (trail.Count > 60)
                    {
                        trail.RemoveAt(0);
                    }
                }
            }

            // For 0.8 s after losing its senses, a player still within 14 m is run at directly, as
            // if still sensed.
            if (sensed || (near && Time.time - lastContact < 0.8f))
            {
                if (!CanReach(locked.transform.position))
                {
                    // The unreachable timer starts here, and any reachable check resets it to -1.
                    if (unreachableSince < 0f)
                    {
                        unreachableSince = Time.time;
                    }

                    // Out of reach for a while: it goes to the nearest node and looks around there.
                    if (Time.time - unreachableSince > 2.5f)
                    {
                        // After 2.5 s unreachable, it goes to hunt at the path node nearest the
                        // player instead.
                        unreachableSince = -1f;
                        movingTowardsTargetPlayer = false;
                        Transform node = ChooseClosestNodeToPosition(locked.transform.position);
                        lead = node != null ? node.position : transform.position;
                        hasLead = true;
                        leadReached = false;
                        GoTo(Hunting);
                        return;
                    }
                }
                else
                {
                    unreachableSince = -1f;
                }

                if (currentSearch.inProgress)
                {
                    StopSearch(currentSearch, true);
                }

                // Hands pursuit to the base class's move-toward-target behaviour, after any search
                // is stopped.
                SetMovingTowardsTargetPlayer(locked);
                return;
            }

            movingTowardsTargetPlayer = false;
            // The trail takes priority over predicting or searching.
            if (FollowTrail())
            {
                return;
            }

            // Lost them: once, it guesses on ahead the way they were heading.
            if (!predicted && Time.time - lastHeardLocked > 1f)
            {
                // Once per lost contact, and only after a second without hearing them, it guesses
                // ahead along heading: 2.5 s of travel, capped at 15 m. A heading of (4,0,0) puts
                // the guess 10 m on; (8,0,0) would be 20 m, capped to 15. The guess is kept when
                // the navmesh snap moved the point, or when the raw point samples onto the navmesh
                // within 1 m.
                predicted = true;
                Vector3 way = heading;
                way.y = 0f;
                Vector3 ahead = lead + Vector3.ClampMagnitude(way * 2.5f, 15f);
                Vector3 onMesh = RoundManager.Instance.GetNavMeshPosition(ahead, default, 4f);
                if (onMesh != ahead || NavMeshReachable(onMesh))
                {
                    lead = onMesh;
                    leadReached = false;
                }
            }

            // After ChaseMemory seconds without sight or sound, and only once the lead is reached,
            // the chase cools into a hunt.
            if (Time.time - Mathf.Max(lastContact, lastHeardLocked) > ChaseMemory && leadReached)
            {
                GoTo(Hunting);
                return;
            }

            MoveToLeadThenSearch();
        }

        // Walks the trail from the point nearest to it; false when there is none left to follow.
        private bool FollowTrail()
        {
            // Everything older than the point nearest the creature is dropped. The nearest point
            // itself goes once within 2.5 m. The lead becomes the newest point, and the agent
            // walks to the oldest remaining one. With 5 points and the nearest at index 2, points
            // 0 and 1 are removed and 3 remain.
            if (trail.Count == 0)
            {
                return false;
            }

            Vector3 from = transform.position;
            int nearest = 0;
            float nearestD = float.MaxValue;
            for (int i = 0; i < trail.Count; i++)
            {
                float d = Vector3.Distance(from, trail[i]);
                if (d < nearestD)
                {
                    nearestD = d;
                    nearest = i;
                }
            }

            if (nearest > 0)
            {
                trail.RemoveRange(0, nearest);
            }

            if (Vector3.Distance(from, trail[0]) < 2.5f)
            {
                trail.RemoveAt(0);
            }

            if (trail.Count == 0)
            {
                return false;
            }

            if (trail.Count >= 2)
            {
                // A nominal 5 m/s along the last trail segment, so a later prediction lands 12.5 m
                // past the lead.
                heading = (trail[trail.Count - 1] - trail[trail.Count - 2]).normalized * 5f;
            }

            lead = trail[trail.Count - 1];
            hasLead = true;
            leadReached = false;
            if (currentSearch.inProgress)
            {
                StopSearch(currentSearch, true);
            }

            // A point it cannot path to is dropped. It still reports success while points remain,
            // so the next interval tries the next one.
            if (!SetDestinationToPosition(trail[0], true))
            {
                trail.RemoveAt(0);
                return trail.Count > 0;
            }

            return true;
        }

        private bool NavMeshReachable(Vector3 p)
        {
            // Only checks that a navmesh point lies within 1 m; it does not look for a path.
            return NavMesh.SamplePosition(p, out NavMeshHit hit, 1f, NavMesh.AllAreas);
        }

        // Whether there is a full path to the spot, checked at most twice a second.
        private bool CanReach(Vector3 p)
        {
            // Between checks the cached answer comes back, whatever position is passed.
            if (Time.time < nextReachCheck)
            {
                return lastReach;
            }

            nextReachCheck = Time.time + 0.5f;
            // Without an agent on the navmesh, everything counts as reachable.
            if (agent == null || !agent.isOnNavMesh)
            {
                return lastReach = true;
            }

            // The target must snap within 1.5 m using the agent's own area mask, and the path must
            // be complete, not partial.
            if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 1.5f, agent.areaMask))
            {
                return lastReach = false;
            }

            return lastReach = agent.CalculatePath(hit.position, reachPath) && reachPath.status == NavMeshPathStatus.PathComplete;
        }

        // Each player's speed, from how far they moved since the last interval.
        private readonly Dictionary<PlayerControllerB, (Vector3 pos, float speed)> motion =
            new Dictionary<PlayerControllerB, (Vector3, float)>();

        /// <summary>
        /// Called once per AI interval, so speed is the distance moved divided by AIIntervalTime,
        /// never less than 0.02. 1 m in a 0.2 s interval is 5 m/s. A player's first sample reads 0.
        /// </summary>
        private void TrackMotion()
        {
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null)
                {
                    continue;
                }

                Vector3 at = p.transform.position;
                float speed = motion.TryGetValue(p, out (Vector3 pos, float speed) was)
                    ? Vector3.Distance(was.pos, at) / Mathf.Max(0.02f, AIIntervalTime)
                    : 0f;
                motion[p] = (at, speed);
            }
        }

        private float SpeedOf(PlayerControllerB p)
        {
            // A player never sampled counts as standing still.
            return motion.TryGetValue(p, out (Vector3 pos, float speed) v) ? v.speed : 0f;
        }

        private float selfWakeAt = -1f;

        private readonly List<Vector3> trail = new List<Vector3>();

        /// <summary>
        /// -1 means the unreachable timer is not running.
        /// </summary>
        private float unreachableSince = -1f;
        private bool lastReach = true;
        /// <summary>
        /// Reused for every CanReach path.
        /// </summary>
        private readonly NavMeshPath reachPath = new NavMeshPath();

        // How long it has been unable to move while still wanting to go somewhere - a lead it can
        // reach in a straight line but not along the floor, or the agent getting wedged.
        private float stallSince = -1f;
        private Vector3 stallFrom;

        private bool UpdateStall()
        {
            // A moving window: any move beyond 0.5 m from where the timing started restarts it. It
            // reports a stall only after 2 s within that radius. The first call just starts
            // timing.
            if (stallSince < 0f || Vector3.Distance(transform.position, stallFrom) > 0.5f)
            {
                stallSince = Time.time;
                stallFrom = transform.position;
                return false;
            }

            return Time.time - stallSince > 2f;
        }

        // Faces the direction with the most free space around it, rather than the wall it stopped against.
        private void TurnToOpen()
        {
            // Eight rays 45° apart in world directions, cast from 1.5 m up and up to 12 m long.
            // The longest free ray wins. Ties keep the earlier direction, starting at world
            // forward. The body then turns toward it by at most 120°.
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 eyes = transform.position + Vector3.up * 1.5f;
            float best = -1f;
            Vector3 bestDir = transform.forward;
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                float free = Physics.Raycast(eyes, d, out RaycastHit h, ChaseMemory, mask, QueryTriggerInteraction.Ignore)
                    ? h.distance
                    : ChaseMemory;
                if (free > best)
                {
                    best = free;
                    bestDir = d;
                }
            }

            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(bestDir), 120f);
        }

        // The closest node to a lead it cannot path to, kept for a moment.
        private Transform nearNode;
        /// <summary>
        /// The nearest node to an unwalkable lead is cached for 1.5 s, and recomputed sooner if the
        /// lead changes.
        /// </summary>
        private Vector3 nearFor;
        private float nearUntil;

        /// <summary>
        /// Three phases: with no lead, search around itself; with an unreached lead, walk there;
        /// once reached, search around the lead.
        /// </summary>
        private void MoveToLeadThenSearch()
        {
            // No lead to inspect: it looks around where it is rather than wandering off.
            if (!hasLead)
            {
                if (!currentSearch.inProgress)
                {
                    // Starts only if no search is running, so an ongoing one is not restarted each
                    // interval.
                    StartSearch(transform.position, localSearch);
                }

                return;
            }

            if (!leadReached)
            {
                // Getting stuck on the way there - or wedged and barely moving - counts as reaching
                // it: on the spot it looks around first, instead of pushing at a wall, same as
                // arriving at the spot itself.
                bool stalled = UpdateStall();
                // Being within 2 m of the lead, the agent having under 0.6 m of path left, or a 2
                // s stall all count as arriving.
                bool onTop = agent != null && !agent.pathPending && agent.hasPath && agent.remainingDistance < 0.6f;
                if (Vector3.Distance(transform.position, lead) < 2f || onTop || stalled)
                {
                    leadReached = true;
                    // On arrival it pauses 1.2 s to listen. investigateDone (6 s) lets HuntTick
                    // give up an empty spot, and checkArrived starts the 30 s linger.
                    listenUntil = Time.time + 1.2f;
                    investigateDone = Time.time + 6f;
                    checkArrived = Time.time;
                    stallSince = -1f;

                    // Face the open while it looks around.
                    TurnToOpen();
                }
                else
                {
                    if (currentSearch.inProgress)
                    {
                        StopSearch(currentSearch, true);
                    }

                    // A lead that can't be walked to is approached at the nearest node it can get to.
                    if (!SetDestinationToPosition(lead, true))
                    {
                        // The node search is skipped while the cached node still matches this
                        // lead.
                        if (nearFor != lead || Time.time > nearUntil)
                        {
                            nearNode = ChooseClosestNodeToPosition(lead);
                            nearFor = lead;
                            nearUntil = Time.time + 1.5f;
                        }

                        Transform n = nearNode;
                        if (n != null)
                        {
                            // Heads for the nearest node instead. With no node at all, the lead
                            // counts as reached, so it searches from where it is.
                            SetDestinationToPosition(n.position, false);
                        }
                        else
                        {
                            leadReached = true;
                            checkArrived = Time.time;
                        }

                        return;
                    }

                    return;
                }
            }

            if (!currentSearch.inProgress)
            {
                // The local search is centred on the lead, not on the creature.
                StartSearch(lead, localSearch);
            }
        }

        private void GoTo(int state)
        {
            // Re-entering the current state is a no-op, so none of the resets below run.
            if (State == state)
            {
                return;
            }

            // A hunt that starts from roaming records where it left off, so RoamTick can walk back
            // there later. If it was already walking back, the earlier spot is kept.
            if (state == Hunting && State == Roaming)
            {
                if (!goingBack)
                {
                    checkFrom = transform.position;
                }

                goingBack = false;
            }

            // Homing and investigating belong to a hunt, so any other state clears them.
            if (state != Hunting)
            {
                homingUntil = 0f;
            }

            if (state != Hunting)
            {
                investigating = false;
            }

            // Roaming never keeps a target.
            if (state == Roaming)
            {
                movingTowardsTargetPlayer = false;
                locked = null;
            }

            // Chasing and Roaming stop any search; a hunt keeps its current one.
            if (currentSearch.inProgress && (state == Chasing || state == Roaming))
            {
                StopSearch(currentSearch, true);
            }

            SwitchToBehaviourState(state);
        }

        // ---- locking on a target and releasing it ----

        private void Lock(PlayerControllerB p, Vector3 where)
        {
            // Switching to a different player clears the trail. It also sets the base
            // targetPlayer, which FearSpike compares against the local player.
            bool newTarget = locked != p;
            if (newTarget)
            {
                // A different player is a different trail.
                trail.Clear();
            }

            locked = p;
            targetPlayer = p;
            lead = where;
            hasLead = true;
            leadReached = false;
        }

        private void Release(string why)
        {
            // Clears the target and the lead. Only awake states fall back to roaming; Dormant and
            // Waking keep their state.
            locked = null;
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            hasLead = false;
            if (State >= Roaming)
            {
                GoTo(Roaming);
            }
        }

        // Lost them for good: it heads on a little the way they were going, else goes back to roaming.
        private void GiveUp()
        {
            // The direction is taken before Release, which clears hasLead. If the lead is 10 m
            // east with a heading of (3,0,0), momentum is 6 m further east, so the way is 16 m. It
            // then walks 7 to 13 m from itself, within 40° either side of that direction.
            PlayerControllerB lost = locked;
            Vector3 away = transform.position;

            // Losing the target, it heads the way they were going rather than the way they were.
            Vector3 momentum = hasLead ? lead + Vector3.ClampMagnitude(heading * 2f, 10f) : away;
            Vector3 way = lost != null ? momentum - away : Vector3.zero;
            way.y = 0f;

            Release("lost them for good");

            // With nothing to aim at, the old wander still covers it.
            if (way.sqrMagnitude < 1f || isEnemyDead)
            {
                return;
            }

            Vector3 dir = Quaternion.Euler(0f, Random.Range(-40f, 40f), 0f) * way.normalized;
            float len = Mathf.Min(way.magnitude, Random.Range(7f, 13f));
            // The spot is snapped to the navmesh within 5 m and must then sample within 1 m, or
            // the hunt is skipped.
            Vector3 spot = RoundManager.Instance.GetNavMeshPosition(away + dir * len, default, 5f);
            if (!NavMeshReachable(spot))
            {
                return;
            }

            lead = spot;
            hasLead = true;
            leadReached = false;
            GoTo(Hunting);
        }

        // A target is only worth the effort if they are still somewhere it can reach.
        private bool StillHuntable(PlayerControllerB p)
        {
            // Alive, under player control and inside the building.
            return p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory;
        }

        private void FaceTowards(Vector3 p)
        {
            Vector3 toward = p - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toward), 120f * AIIntervalTime);
            }
        }

        // ---- senses ----

        internal const bool BetterEyes = true;
        /// <summary>
        /// The sight ranges, rounded to whole numbers, that Noticed and the chase branch of Senses
        /// pass to CheckLineOfSightForPosition.
        /// </summary>
        private const float BetterSight = 30f;
        private const float BetterChaseSight = 35f;

        /// <summary>
        /// A per-player remembered sighting. A sighting sets it to 1.2, it decays by 0.5 per
        /// second, and it keeps counting while at 1 or above.
        /// </summary>
        private readonly Dictionary<PlayerControllerB, float> sightMeter = new Dictionary<PlayerControllerB, float>();

        // Close by, heard moving, or seen. A chase hears and sees further; otherwise a player who
        // holds still is not picked up.
        private bool Senses(PlayerControllerB p, bool chasing = false)
        {
            if (!PlayerIsTargetable(p, false, false, true))
            {
                return false;
            }

            Vector3 eyes = eye.position;
            // Falls back to 1.6 m above the feet when the player has no camera.
            Vector3 head = p.gameplayCamera != null ? p.gameplayCamera.transform.position
                : p.transform.position + Vector3.up * 1.6f;
            float d = Vector3.Distance(eyes, head);
            // Still means under 0.4 m/s. A crouching player under 2.5 m/s counts as sneaking.
            bool still = SpeedOf(p) < 0.4f;
            bool sneaking = p.isCrouching && (still || SpeedOf(p) < 2.5f);
            bool blocked = Physics.Linecast(eyes, head, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
            float close = BacteriaConfig.CloseSenseRange.Value * Scale;
            // A wall between them halves the track range. The close range grows with Scale.
            float track = BacteriaConfig.TrackRange.Value * (blocked ? 0.5f : 1f);

            if (chasing)
            {
                // In a chase, anyone within 1.4 times the close range is always sensed.
                if (d <= close * 1.4f)
                {
                    return true;
                }

                bool running = p.isSprinting || SpeedOf(p) > 4f;
                // Chase hearing is capped at 14 m, then scaled by movement and by walls. With
                // ChaseHearing 20, a runner is heard at 14 m, a walker at 8.4, a sneaker at 4.2
                // and a player standing still at 2.1. A walker behind a wall is heard at 5.88.
                float hearing = Mathf.Min(BacteriaConfig.ChaseHearing.Value, LoseDistance)
                    * (still ? 0.15f : sneaking ? 0.3f : running ? 1f : 0.6f) * (blocked ? 0.7f : 1f);
                if (d <= hearing)
                {
                    return true;
                }

                if (blocked)
                {
                    return false;
                }

                // With a clear line, anyone within 4 m, or inside a 130° sight cone out to 35, is
                // sensed.
                return d <= 4f || CheckLineOfSightForPosition(head, 130f, Mathf.RoundToInt(BetterChaseSight), 2f);
            }

            // Outside a chase, a player who has stopped completely is not sensed at all. Noticed
            // is called only to zero their sight meter.
            if (Frozen(p))
            {
                Noticed(p, head);
                return false;
            }

            if (d <= close)
            {
                return true;
            }

            // Non-sneaking players are heard within the track range if sprinting, or within its
            // WalkingAudible share if walking. With TrackRange 20, WalkingAudible 0.5 and a wall
            // between them, that is 10 m and 5 m.
            if (!sneaking && d <= track * (p.isSprinting ? 1f : BacteriaConfig.WalkingAudible.Value))
            {
                return true;
            }

            if (blocked)
            {
                // Behind a wall, Noticed still runs so the meter keeps decaying, but its answer is
                // ignored.
                Noticed(p, head);
                return false;
            }

            return Noticed(p, head);
        }

        private bool Frozen(PlayerControllerB p)
        {
            // Below 0.05 m/s counts as frozen, a stricter test than the 0.4 used for still.
            return SpeedOf(p) < 0.05f;
        }

        // Seen in its cone of sight, or standing right in front of it; a sighting is held for a moment after.
        private bool Noticed(PlayerControllerB p, Vector3 head)
        {
            sightMeter.TryGetValue(p, out float meter);
            if (Frozen(p))
            {
                sightMeter[p] = 0f;
                return false;
            }

            if (CheckLineOfSightForPosition(head, 75f, Mathf.RoundToInt(BetterSight), 1.5f))
            {
                // A direct sighting refills the meter to its 1.2 cap.
                sightMeter[p] = 1.2f;
                return true;
            }

            // Within 3 m, less than 100° off its facing and with a clear line, the player counts
            // as noticed without refilling the meter.
            if (Vector3.Distance(transform.position, p.transform.position) <= 3f
                && Vector3.Angle(transform.forward, p.transform.position - transform.position) < 100f
                && !Physics.Linecast(eye.position, head, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            // From 1.2, after 0.2 s intervals the meter reads 1.1 and then 1.0, both still
            // noticed, and then 0.9, which is not. So a sighting holds for about two intervals.
            meter -= 0.5f * AIIntervalTime;
            meter = Mathf.Clamp(meter, 0f, 1.2f);
            sightMeter[p] = meter;
            return meter >= 1f;
        }

        // The nearest player it picks up close by in the open, or notices.
        private PlayerControllerB SenseAnyone()
        {
            // Measures from the body, not the eye, and frozen players are skipped. The nearest
            // player who is either close with a clear line or noticed wins.
            PlayerControllerB best = null;
            float bestD = float.MaxValue;
            float close = BacteriaConfig.CloseSenseRange.Value * Scale;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!PlayerIsTargetable(p, false, false, true))
                {
                    continue;
                }

                float d = Vector3.Distance(transform.position, p.transform.position);
                if (Frozen(p))
                {
                    continue;
                }

                Vector3 head = p.gameplayCamera.transform.position;
                bool closeInView = d <= close && !Physics.Linecast(eye.position, head,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                if ((closeInView || Noticed(p, head)) && d < bestD)
                {
                    bestD = d;
                    best = p;
                }
            }

            return best;
        }

        // Whether a position is on another floor: well above or below it, and outside the tile it stands in.
        private bool OtherStorey(Vector3 pos)
        {
            // Within 2.6 m vertically always counts as the same floor. Beyond that, a position is
            // on another floor unless it sits in the same dungeon tile as the creature. With no
            // dungeon, or no tile containing the creature, it is always another floor.
            if (Mathf.Abs(pos.y - transform.position.y) < 2.6f)
            {
                return false;
            }

            Dungeon d = RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null
                ? RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon
                : null;
            if (d == null)
            {
                return true;
            }

            foreach (Tile t in d.AllTiles)
            {
                if (t == null)
                {
                    continue;
                }

                if (t.Bounds.Contains(transform.position + Vector3.up * 0.3f))
                {
                    return !t.Bounds.Contains(pos + Vector3.up * 0.3f);
                }
            }

            return true;
        }

        private const float LoudNoise = 0.75f;
        private const float LureMultiplier = 4f;
        private const float RunningReach = 30f;

        internal void HearNoise(Vector3 pos, float range, float loudness, int timesPlayedInOneSpot, int noiseID)
        {
            // Only the owner reacts to noises.
            if (!IsOwner || isEnemyDead)
            {
                return;
            }

            bool otherLevel = OtherStorey(pos);
            // A dormant creature hears only its own floor, through DormantHear.
            if (State == Dormant)
            {
                if (!otherLevel)
                {
                    DormantHear(pos, range, loudness, noiseID);
                }

                return;
            }

            // While waking, or during a special animation, noises are ignored.
            if (Asleep || inSpecialAnimation)
            {
                return;
            }

            // These two IDs are ignored once awake; DormantHear also ignores 400.
            if (noiseID is 546 or 675189)
            {
                return;
            }

            // A sound repeated over and over on one spot is ignored.
            if (timesPlayedInOneSpot > 12)
            {
                return;
            }

            Vector3 eyePos = eye.position;
            // How far the noise carries to it: the noise's range times HearingMultiplier.
            float carry = range * BacteriaConfig.HearingMultiplier.Value;
            float distance = Vector3.Distance(eyePos, pos);

            // Footsteps loud enough and near on the same floor always carry at least this far.
            bool tool = !otherLevel && (noiseID == 6 || noiseID == 7) && loudness >= 0.55f
                && Mathf.Abs(pos.y - transform.position.y) < 4f && distance <= 30f;
            // Footstep IDs at loudness 0.55 or more, within 4 m vertically and 30 m, on the same
            // floor, carry at least 30 m. They also skip the distance cut, the wall halving and
            // the loudness threshold below.
            if (tool)
            {
                carry = Mathf.Max(carry, 30f);
            }

            // Anything further than four times the raw range is dropped outright.
            if (distance > 4f * range && !tool)
            {
                return;
            }

            // The occlusion ray aims 0.3 m above the noise point.
            bool occluded = Physics.Linecast(eyePos, pos + Vector3.up * 0.3f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            // A noise from another floor can never be footsteps under the rule above, so it is
            // also halved below. It carries an eighth of the way: a range-20 noise at multiplier 1
            // reaches only 2.5 m.
            if (otherLevel)
            {
                // Only a little leaks through from another floor.
                carry *= 0.25f;
                occluded = true;
            }

            if (occluded && !tool)
            {
                carry *= 0.5f;
            }

            if (distance > carry)
            {
                // Heard but too faint to act on, it may still lure the creature over to look.
                Lure(pos, distance, range, occluded);
                return;
            }

            // Loudness fades linearly with distance. Loudness 0.8 at 10 m with a 20 m carry gives
            // a level of 0.4.
            float level = loudness * (1f - distance / carry);
            if (level < BacteriaConfig.HearingThreshold.Value && !tool)
            {
                return;
            }

            // The nearest player within 2.5 m of the noise, or null.
            PlayerControllerB maker = NoiseMaker(pos);

            // Beyond the track range a sound only points it the way, rather than starting a chase.
            bool trackable = distance > BacteriaConfig.TrackRange.Value;

            // A loud noise tells it exactly where it fell; anything quieter is guessed at.
            bool loud = loudness >= 0.75f;

            // A loud noise sends it to the exact point; anything else sends it to a guessed spot
            // nearby.
            Vector3 sent = loud ? pos : Guess(pos, distance);
            // A player-made noise within the anger range starts a chase at once if it is the
            // locked player, or if the last contact was over 1.5 s ago.
            if (maker != null && distance <= AngerRange(loudness, occluded))
            {
                if (maker == locked || Time.time - lastContact > 1.5f)
                {
                    Lock(maker, sent);
                    lastHeardLocked = Time.time;
                    lastContact = Time.time;
                    returningHome = false;
                    GoTo(Chasing);
                    return;
                }
            }

            // What it is heading for keeps being updated by whatever is audible of it, so it
            // closes in on where the sounds are coming from rather than where it last heard one.
            // Far off, a sustained sound still tells it where that is - just not continuously.
            if (maker != null && maker == locked)
            {
                // A quiet, far noise from the locked player updates the lead at most once per
                // FarHearingInterval.
                if (trackable && !loud && !tool && Time.time - lastHeardLocked < BacteriaConfig.FarHearingInterval.Value)
                {
                    return;
                }

                lead = sent;
                hasLead = true;
                leadReached = false;
                lastHeardLocked = Time.time;
                // Close, loud or footstep noises from the locked player turn into a chase. A far
                // quiet one turns roaming into an investigating hunt and leaves an existing hunt
                // alone.
                if (State != Chasing && (!trackable || loud || tool))
                {
                    GoTo(Chasing);
                }
                else if (State == Roaming)
                {
                    investigating = true;
                    GoTo(Hunting);
                }

                return;
            }

            // Idle means no lock, or no sight or sound of the locked player for 10 s (4 s for
            // footsteps).
            bool idle = locked == null || Time.time - Mathf.Max(lastContact, lastHeardLocked) > (tool ? 4f : 10f);
            // The meter fills only when a player made the noise, or when it is roaming or hunting
            // and not heading home (a loud noise overrides heading home). A loud noise fills it in
            // one go. Otherwise each noise adds 0.2 to 0.55 by level, topping out at a level of
            // 0.6, and footsteps add 1.6 times that. At level 0.3 each adds 0.375, so three close
            // together trigger.
            if (idle && (maker != null || ((!returningHome || loud) && (State == Roaming || State == Hunting))))
            {
                float dt = Time.time;
                hearMeter = Mathf.Max(0f, hearMeter - (dt - hearMeterAt) * HearMeterDrain);
                hearMeterAt = dt;

                hearMeter += loud ? 1f
                    : Mathf.Lerp(0.2f, 0.55f, Mathf.Clamp01(level / 0.6f)) * (tool ? 1.6f : 1f);
                if (hearMeter < 1f)
                {
                    return;
                }

                // A full meter clears the cooldown, so the lock just below is not held back by it.
                hearMeter = 0f;
                hearCooldown = 0f;
            }

            // Quiet, non-footstep noises are rate-limited to one lock every 1.5 s.
            if (maker != null && idle)
            {
                if (Time.time < hearCooldown && !loud && !tool)
                {
                    return;
                }

                hearCooldown = Time.time + 1.5f;
                Lock(maker, sent);
                lastHeardLocked = Time.time;
                returningHome = false;
                if (State == Roaming)
                {
                    // A roaming creature stops for 0.6 s before it reacts.
                    listenUntil = Time.time + 0.6f;
                }

                // Far and quiet means hunt the spot as an investigation; otherwise it chases.
                investigating = trackable && !loud;
                GoTo(trackable && !loud ? Hunting : Chasing);
                return;
            }

            // Nobody identifiable: investigate the nearest hearable spot, then give up once
            // there is nothing to find there.
            if (maker == null && (!returningHome || loud))
            {
                // With no player to blame, it only goes to look. Quiet sounds must clear a 2.5 s
                // cooldown and need 1.5 times the threshold. A quiet sound within 4 m of a lead
                // not yet reached is ignored.
                if (State == Roaming || (State == Hunting && idle))
                {
                    if (!loud)
                    {
                        if (Time.time < hearCooldown)
                        {
                            return;
                        }

                        if (hasLead && !leadReached && Vector3.Distance(lead, pos) < 4f)
                        {
                            return;
                        }

                        if (level < BacteriaConfig.HearingThreshold.Value * 1.5f)
                        {
                            return;
                        }
                    }

                    hearCooldown = Time.time + 2.5f;
                    returningHome = false;
                    lead = sent;
                    hasLead = true;
                    leadReached = false;
                    if (State == Roaming)
                    {
                        listenUntil = Time.time + (loud ? 0.3f : 0.8f);
                    }

                    investigating = true;
                    GoTo(Hunting);
                }
            }
        }

        // How close a noise has to be to set off a chase: further for louder ones, nearer behind a wall.
        private static float AngerRange(float loudness, bool occluded)
        {
            // Loudness 0.6 gives exactly AngerRange. The factor is clamped between 0.5 (loudness
            // 0.3 or less) and 2.2 (loudness 1.32 or more), and a wall halves it. With AngerRange
            // 10, loudness 0.9 in the open gives 15 m.
            return BacteriaConfig.AngerRange.Value * Mathf.Clamp(loudness / 0.6f, 0.5f, 2.2f) * (occluded ? 0.5f : 1f);
        }

        // A distraction, not a chase: it is far away and has a lead to follow, so it goes to look
        // rather than locking onto anyone near the sound.
        private bool investigating;
        /// <summary>
        /// The earliest time a quiet noise may redirect it again.
        /// </summary>
        private float hearCooldown;
        /// <summary>
        /// The speed Update commands this frame, ramped toward TargetSpeed.
        /// </summary>
        private float moveSpeed;

        private void Lure(Vector3 pos, float d, float range, bool occluded)
        {
            // A lure reaches up to four times the raw range, or three times behind a wall.
            if (d > 4f * range * (occluded ? 0.75f : 1f))
            {
                return;
            }

            if (NoiseMaker(pos) == null)
            {
                return;
            }

            if (State != Roaming && State != Hunting)
            {
                return;
            }

            // A hunt that had its locked player in senses within the last 10 s is not distracted.
            if (State == Hunting && locked != null && Time.time - Mathf.Max(lastContact, lastHeardLocked) < 10f)
            {
                return;
            }

            if (returningHome || Time.time < nextLure)
            {
                return;
            }

            // At most one lure every 4 s, and only when not heading home.
            nextLure = Time.time + 4f;
            Vector3 meant = Guess(pos, d);
            lead = meant;
            hasLead = true;
            leadReached = false;
            investigating = true;
            GoTo(Hunting);
        }

        private float nextLure;

        // A spot a few metres from where the noise fell, on the same floor and walkable from it,
        // to investigate instead of the exact point.
        private Vector3 Guess(Vector3 pos, float distance)
        {
            // Up to eight random spots 2 to 4 m around the noise are tried. Each must sit on the
            // navmesh within 0.6 m of the noise's height. When the noise point itself is on the
            // navmesh, the walk from it must also be complete and no longer than 1.6 times the
            // ring plus 1; a 3 m ring allows 5.8 m. If all eight fail, it falls back to the
            // snapped point, or to the raw point.
            bool sampled = NavMesh.SamplePosition(pos, out NavMeshHit near, 1.5f, NavMesh.AllAreas);

            NavMeshPath path = new NavMeshPath();
            for (int i = 0; i < 8; i++)
            {
                float ring = Random.Range(2f, 4f);
                Vector3 offset = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * ring;
                if (!NavMesh.SamplePosition(pos + offset, out NavMeshHit cand, 1f, NavMesh.AllAreas))
                {
                    continue;
                }

                if (Mathf.Abs(cand.position.y - (sampled ? near.position.y : pos.y)) > 0.6f)
                {
                    continue;
                }

                if (sampled && (!NavMesh.CalculatePath(near.position, cand.position, NavMesh.AllAreas, path)
                        || path.status != NavMeshPathStatus.PathComplete || PathLength(path) > ring * 1.6f + 1f))
                {
                    continue;
                }

                return cand.position;
            }

            return sampled ? near.position : pos;
        }

        private static float PathLength(NavMeshPath p)
        {
            // Sums the segments between corners; a path with fewer than two corners has length 0.
            float len = 0f;
            Vector3[] corners = p.corners;
            for (int i = 1; i < corners.Length; i++)
            {
                len += Vector3.Distance(corners[i - 1], corners[i]);
            }

            return len;
        }

        private static PlayerControllerB NoiseMaker(Vector3 pos)
        {
            PlayerControllerB closest = null;
            // Starts at 2.5 m, so only a player closer than that is ever returned.
            float closestD = 2.5f;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory)
                {
                    continue;
                }

                float d = Vector3.Distance(p.transform.position, pos);
                if (d < closestD)
                {
                    closestD = d;
                    closest = p;
                }
            }

            return closest;
        }

        // Noises reach it through HearNoise instead.
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
        }

        // ---- contact ----

        // A touch asks the owner for a grab.
        public override void OnCollideWithPlayer(Collider other)
        {
            // A touch sends at most one grab request a second through BacteriaNet, sharing the
            // throttle with LocalReachCheck.
            base.OnCollideWithPlayer(other);
            if (Asleep || inSpecialAnimation || killVictim != null || isEnemyDead || stunNormalizedTimer > 0f)
            {
                return;
            }

            PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
            if (player == null || Time.time < nextKillRequest)
            {
                return;
            }

            nextKillRequest = Time.time + 1f;
            BacteriaNet.RequestKill(this, player);
        }

        // Checked before a grab starts, so a player already held cannot be grabbed again.
        internal bool CanGrab(PlayerControllerB p)
        {
            // The creature must be awake, free and idle. The player must be alive, under control
            // and not already in an animation with any enemy.
            return !isEnemyDead && !Asleep && !inSpecialAnimation && killVictim == null
                && p != null && !p.isPlayerDead && p.isPlayerControlled && p.inAnimationWithEnemy == null;
        }

        // ---- the kill ----

        // Starts the grab on this machine; the lift, the roar and the pop follow off killStart in UpdateKill.
        internal void BeginKill(PlayerControllerB p)
        {
            // Runs on every client; a second call for the same victim changes nothing.
            if (p == null || killVictim == p)
            {
                return;
            }

            killVictim = p;
            // The grab point, which the body turns toward during the lift.
            killFrom = p.transform.position;
            killStart = Time.time;
            killPopped = false;
            killRoared = false;

            // Both sides are flagged as in the animation, and the victim is stood up out of any
            // crouch.
            inSpecialAnimation = true;
            inSpecialAnimationWithPlayer = p;
            p.inSpecialInteractAnimation = true;
            p.inAnimationWithEnemy = this;
            p.isCrouching = false;

            // The owner stops it moving.
            if (IsOwner)
            {
                // Only the owner moves the agent, so it clears the path, the velocity and
                // moveSpeed.
                movingTowardsTargetPlayer = false;
                if (currentSearch.inProgress)
                {
                    StopSearch(currentSearch, true);
                }

                if (agent != null && agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.velocity = Vector3.zero;
                }

                moveSpeed = 0f;
            }

            BacteriaSounds.Play(creatureVoice, BacteriaSounds.Random(BacteriaSounds.SnapClips), 0.6f, 0.55f);

            // The kill scream goes up at the grab itself; the roar in UpdateKill only plays when there is none.
            killScream = BacteriaSounds.Random(BacteriaSounds.KillScreamClips);
            // The kill scream goes on creatureVoice at 1.375 volume. UpdateKill checks killScream
            // later to decide whether a roar is still needed.
            if (killScream != null)
            {
                BacteriaSounds.Play(creatureVoice, killScream, 1.375f, 1f);
            }

            // It has you now, whoever was doing the looking.
            FearSpike(1f, 0.8f, ChaseMemory, 30f, true);
        }

        private void UpdateKill()
        {
            // t is the seconds since the grab on this machine; every step below is keyed to it.
            PlayerControllerB p = killVictim;
            float t = Time.time - killStart;

            // Turns toward where the victim was grabbed during the lift.
            Vector3 toward = killFrom - transform.position;
            toward.y = 0f;
            // Turns toward the grab point for the first 0.75 s, closing 6·dt of the angle each
            // frame.
            if (t < 0.75f && toward.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(toward), 6f * Time.deltaTime);
            }

            // If the victim dies or loses control before the burst, it ends early.
            if (!killPopped && t < PopTime && (p.isPlayerDead || !p.isPlayerControlled))
            {
                // Nothing left to tear: the victim died or left before the pop.
                EndKill();
                return;
            }

            // Once, at the end of the lift, it roars, but only if there was no kill scream.
            if (!killRoared && t >= LiftedTime)
            {
                killRoared = true;
                if (killScream == null)
                {
                    AudioClip roar = BacteriaSounds.Roar(false);
                    BacteriaSounds.Play(creatureVoice, roar, 1f, BacteriaSounds.RoarPitch(roar, 0.72f, 0.82f));
                }
            }

            // The burst, the carry tear and the sound happen on every client, and only the
            // victim's own machine actually kills them.
            if (!killPopped && t >= PopTime)
            {
                killPopped = true;
                Vector3 spot = p.transform.position + Vector3.up;
                BacteriaKillFx.Explode(p, spot, transform.forward, Sfx);

                carry?.OnTear(p);

                BacteriaSounds.Play(Sfx, BacteriaSounds.Random(BacteriaSounds.Pick("kill")), 1f, 1f);

                // Only the victim's own machine kills them.
                if (p == GameNetworkManager.Instance.localPlayerController && !p.isPlayerDead)
                {
                    p.KillPlayer(Vector3.down * 0.5f, true, CauseOfDeath.Mauling, 7);
                }
            }

            // Runs whether or not the burst happened.
            if (t >= KillEndTime)
            {
                EndKill();
            }
        }

        /// <summary>
        /// Starts 10 s in the past, so TargetSpeed's post-kill slowdown is already over at spawn.
        /// </summary>
        private float killEndedAt = -10f;

        private void EndKill()
        {
            // Clears the kill state first. It frees the player only if they are still bound to
            // this creature.
            PlayerControllerB p = killVictim;
            killVictim = null;
            killEndedAt = Time.time;
            killStart = -1f;
            if (p != null && p.inAnimationWithEnemy == this)
            {
                p.inSpecialInteractAnimation = false;
                p.inAnimationWithEnemy = null;
            }

            inSpecialAnimationWithPlayer = null;
            inSpecialAnimation = false;

            // On the owner, killing the locked player releases it and sends it home when a nest
            // exists. If it had locked someone else, it goes back to chasing them.
            if (IsOwner && !isEnemyDead)
            {
                if (locked == p)
                {
                    Release("killed them");
                    returningHome = nest != null;
                }
                else if (locked != null)
                {
                    GoTo(Chasing);
                }
            }
        }

        // Whenever the game ends a special animation with it, the kill is torn down too.
        public override void CancelSpecialAnimationWithPlayer()
        {
            // Tears the kill down before the base cancel runs.
            if (killVictim != null)
            {
                EndKill();
            }

            base.CancelSpecialAnimationWithPlayer();
        }

        // ---- health ----

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Every client subtracts the hit and flinches the rig; only the owner decides death
            // and reactions.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }

            enemyHP -= force;
            rig?.Flinch();
            if (!IsOwner)
            {
                return;
            }

            // At 0 HP or below, the owner kills it.
            if (enemyHP <= 0)
            {
                KillEnemyOnOwnerClient(false);
                return;
            }

            // A hit with no player attached causes no reaction.
            if (playerWhoHit == null)
            {
                return;
            }

            // A dormant creature wakes locked onto the hitter. An awake one chases them. One that
            // is still waking does neither.
            if (State == Dormant)
            {
                WakeBy(playerWhoHit, playerWhoHit != null ? playerWhoHit.transform.position : transform.position, "hit");
            }
            else if (State >= Roaming)
            {
                Lock(playerWhoHit, playerWhoHit.transform.position);
                lastContact = Time.time;
                GoTo(Chasing);
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            // Frees any victim before the base kill runs.
            if (killVictim != null)
            {
                EndKill();
            }

            base.KillEnemy(destroy);
            // Clears the agent's path after death when it is on the navmesh.
            if (agent != null && agent.isOnNavMesh)
            {
                agent.ResetPath();
            }
        }
    }
}
