using System;
using UnityEngine;
using GameNetcodeStuff;
namespace BackroomsLevel0.StillLife
{
    // One StillLifeBehaviour per Still Life. The MaskedPlayerEnemy state
    // machine drives its movement and chase; this rolls its suit and height,
    // adds its other parts, plays the walkie-talkie end-of-transmission clicks
    // and makes nearby lights flicker while it chases.
    internal class StillLifeBehaviour : MonoBehaviour
    {
        private MaskedPlayerEnemy ai;

        internal float followUntil;

        internal EntranceTeleport followDoor;

        internal float knockHoldUntil;

        internal float noKnockUntil;

        private AudioSource voice;
        private AudioClip[] clicks;
        private System.Random voiceRng;
        private float nextClick;
        private bool wasPursuing;

        // Position last frame, for the smoothed ground speed.
        private Vector3 lastPos;
        private float groundSpeed;

        private const float BargeSpeed = 5f;

        private const double DefaultLookChance = 0.30;

        // While it is chasing, each period rolls whether the lights around it flicker.
        private const double FlickerPeriod = 9.0; // seconds of pursuit per chance roll
        private const double FlickerChance = 0.18;
        /// <summary>
        /// Stays 0 until Start runs.
        /// </summary>
        private int flickerSeed;
        /// <summary>
        /// -1 matches no real period, so the first pursuit period always gets its roll.
        /// </summary>
        private long flickerBucket = -1L;
        private const float FlickerRadius = 12f;

        internal float checkpointDistance = -1f;
        internal float chaseTime = -100f;

        internal int seenState = -1;

        /// <summary>
        /// Chasing and moving faster than 5 units per second on the ground, smoothed.
        /// </summary>
        internal bool Barging { get { return Pursuing && groundSpeed > BargeSpeed; } }

        internal bool fearSpiked;
        internal bool wasRunningAnim;

        internal float runFearReadyAt;

        internal PlayerControllerB chaseTarget;

        internal Vector3 chaseLastPos;

        internal float frustration;
        internal float fleeTime;
        internal Vector3 fleeLastPos;
        internal bool fleeHasPos;

        internal bool frustratedRun;
        internal float progressTimer;
        internal bool notGaining;
        internal float extraMoveTime;
        internal float runTime;
        internal float windedTime;
        internal Vector3 heardPos;
        internal float heardTime;
        internal float hearCooldown;
        internal float commotion;
        internal bool commotionRun;

        internal float sightStunUntil;

        private void Start()
        {
            ai = GetComponent<MaskedPlayerEnemy>();
            if (ai == null) { enabled = false; return; }
            // One base seed; the suit, height, held item, voice and flicker streams each XOR it
            // with their own constant to get separate sequences.
            int seed = (int) ai.NetworkObjectId * 7919
                + (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);
            flickerSeed = seed ^ 192796;
            lastPos = transform.position;
            // A Masked already copying a player keeps that look.
            if (ai.mimickingPlayer == null) ApplyRandomSuit(new System.Random(seed));
            ApplyRandomHeight(new System.Random(seed ^ 19990));
            gameObject.AddComponent<StillLifeArms>();
            gameObject.AddComponent<StillLifeExtras>();
            gameObject.AddComponent<StillLifeHeldItem>().Init(ai, new System.Random(seed ^ 6116));
            voiceRng = new System.Random(seed ^ 0x5EED);
            clicks = FindWalkieClicks();
            voice = MakeVoice();
            // The first click waits a full gap after spawning.
            nextClick = Time.time + NextGap();
        }

        /// <summary>
        /// Stretches the body along the stretch axis to a height rolled between the mod's base factor
        /// and the configured maximum.
        /// </summary>
        private void ApplyRandomHeight(System.Random rng)
        {
            float baseFactor = StillLifeRegistry.BaseFactor;
            // The Max raises a MaxStretch below the base factor up to it. E.g. base 1.2,
            // MaxStretch 1.309, roll 0.5: height 1.2545, axis scaled by about 1.045.
            float max = Math.Max(baseFactor, StillLifeConfig.MaxStretch.Value);
            float height = Mathf.Lerp(baseFactor, max, (float) rng.NextDouble());
            // A zero or negative base factor would divide by zero below.
            if (ai.animationContainer == null || baseFactor <= 0) {
                return;
            }
            Vector3 scale = ai.animationContainer.localScale;
            scale[StillLifeRegistry.StretchAxis] *= height / baseFactor;
            ai.animationContainer.localScale = scale;
        }

        /// <summary>
        /// Picks one of the players in the round and, unless it keeps the default look, wears that
        /// player's suit and cosmetics.
        /// </summary>
        private void ApplyRandomSuit(System.Random rng)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            var everyone = new System.Collections.Generic.List<PlayerControllerB>();
            foreach (var p in sor.allPlayerScripts) {
                // Dead players count too, so a Still Life can wear a dead player's look.
                if (p != null && (p.isPlayerControlled || p.isPlayerDead)) everyone.Add(p);
            }
            if (everyone.Count == 0) return;
            PlayerControllerB victim = everyone[rng.Next(everyone.Count)];
            int suit = Mathf.Clamp(victim.currentSuitID, 0, sor.unlockablesList.unlockables.Count - 1);
            if (sor.unlockablesList.unlockables[suit].suitMaterial == null) return;
            // Rolled only once a usable suit is found; 30% of the time it keeps the default look.
            if (rng.NextDouble() < DefaultLookChance) return;
            ai.SetSuit(suit);
            // With MoreCompany loaded, the player's cosmetics are copied too.
            StillLifeCosmetics.Copy(ai, victim);
        }

        /// <summary>
        /// End-of-transmission click clips, same as the walkie-talkie plays.
        /// </summary>
        private static AudioClip[] cachedClicks;
        private static AudioClip[] FindWalkieClicks()
        {
            // Cached for every Still Life. A failed search isn't cached, so a later spawn searches
            // again.
            if (cachedClicks != null) {
                return cachedClicks;
            }
            var items = StartOfRound.Instance?.allItemsList?.itemsList;
            if (items == null) {
                return null;
            }
            foreach (var item in items) {
                var wt = item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<WalkieTalkie>() : null;
                if (wt != null && wt.stopTransmissionSFX != null && wt.stopTransmissionSFX.Length > 0) {
                    return cachedClicks = wt.stopTransmissionSFX;
                }
            }
            Plugin.Log.LogWarning("Walkie-talkie end-of-transmission clips not found: the Crewmate Still Life will be silent.");
            return null;
        }

        /// <summary>
        /// A source that plays through the same route as the masked enemy's own voice (its
        /// audio mixer group, spatial blend, rolloff and distance curve).
        /// </summary>
        private AudioSource MakeVoice()
        {
            AudioSource template = ai.creatureVoice != null ? ai.creatureVoice : ai.creatureSFX;
            var go = new GameObject("StillLifeVoice");
            // Parented to the template, so the clicks come from where the Masked's voice does.
            go.transform.SetParent(template != null ? template.transform : transform, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            if (template != null) {
                src.outputAudioMixerGroup = template.outputAudioMixerGroup;
                src.spatialBlend = template.spatialBlend;
                src.rolloffMode = template.rolloffMode;
                src.minDistance = template.minDistance;
                src.maxDistance = template.maxDistance;
                src.dopplerLevel = template.dopplerLevel;
                src.spread = template.spread;
                src.priority = template.priority;
                if (template.rolloffMode == AudioRolloffMode.Custom) {
                    src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }
            } else {
                // Without a template: fully 3D, heard out to 30 units.
                src.spatialBlend = 1f;
                src.maxDistance = 30f;
            }
            return src;
        }

        // Behaviour state 1 is the Masked's chase.
        private bool Pursuing =>
            ai != null && ai.currentBehaviourStateIndex == 1;

        private float NextGap()
        {
            // Shorter gaps only while actually chasing someone.
            bool chasing = Pursuing;
            float min = chasing ? StillLifeConfig.VoiceIntervalMin.Value : StillLifeConfig.IdleIntervalMin.Value;
            // A max below the min is raised to it, giving a fixed gap. E.g. chase defaults 5–14 s
            // and a roll of 0.5 give 9.5 s.
            float max = Mathf.Max(min, chasing ? StillLifeConfig.VoiceIntervalMax.Value : StillLifeConfig.IdleIntervalMax.Value);
            return min + (float) voiceRng.NextDouble() * (max - min);
        }

        /// <summary>
        /// When the Still Life starts chasing, the next click comes within a chase-length gap
        /// instead of waiting out a whole roaming-length one.
        /// </summary>
        private void CheckPursuit()
        {
            bool chasing = Pursuing;
            if (chasing == wasPursuing) {
                return;
            }
            wasPursuing = chasing;
            float gap = NextGap();
            // On starting a chase the sooner of the pending and new times is kept. On stopping,
            // the idle gap always replaces the pending time.
            nextClick = chasing ? Mathf.Min(nextClick, Time.time + gap) : Time.time + gap;
        }

        /// <summary>
        /// One click out of the Still Life, at the given pitch.
        /// </summary>
        internal void ClickNow(float pitch)
        {
            if (voice == null || clicks == null) return;
            // Always the first clip, never stretched or reversed.
            AudioClip clip = clicks[0];
            voice.pitch = pitch;
            float clicking = StillLifeConfig.VoiceVolume.Value;
            voice.PlayOneShot(clip, clicking);
            // Also sent over the walkie-talkie channel.
            WalkieTalkie.TransmitOneShotAudio(voice, clip, clicking);
        }

        /// <summary>
        /// Smooths how fast it moves on the ground and, while chasing, rolls once per flicker period
        /// whether the lights near it flicker.
        /// </summary>
        private void Track()
        {
            if (ai == null) return;

            float dt = Time.deltaTime;
            if (dt > 0) {
                Vector3 step = transform.position - lastPos;
                step.y = 0;
                // Horizontal speed with exponential smoothing of rate 4/s; at 60 fps each frame
                // moves 1 − e^(−4/60) ≈ 6.5% toward the new value.
                groundSpeed = Mathf.Lerp(groundSpeed, step.magnitude / dt, 1f - Mathf.Exp(-dt * 4f));
            }
            lastPos = transform.position;

            if (!Pursuing || ai.isEnemyDead || ai.inSpecialAnimation) return;
            // 9-second periods: clock 20 s is period 2. The roll depends only on the seed and the
            // period, so re-entering a chase within the same period never rolls again.
            long bucket = (long)(MusicSpeaker.Clock / FlickerPeriod);
            if (bucket == flickerBucket) return;
            flickerBucket = bucket;
            var roll = new System.Random(unchecked(flickerSeed ^ (int) bucket * 486187739));
            if (roll.NextDouble() >= FlickerChance) return;
            // The start of the period, so every call for this period passes the same time.
            double now = bucket * FlickerPeriod;
            LightFlicker.NearStillLife(transform.position, FlickerRadius, now, (int) bucket ^ flickerSeed);
        }

        private void Update()
        {
            Track();
            if (voice == null || clicks == null) return;
            CheckPursuit();
            if (Time.time < nextClick) return;

            // A normal click gets a random pitch; some come out stretched and pitched
            // down, some play backwards.
            float pitch = Mathf.Lerp(StillLifeConfig.VoicePitchMin.Value,
                StillLifeConfig.VoicePitchMax.Value, (float) voiceRng.NextDouble());
            // All the rolls are drawn every time, even if the click then stays silent, so the
            // sequence doesn't shift.
            AudioClip clip = clicks[voiceRng.Next(clicks.Length)];

            bool stretch = voiceRng.NextDouble() < StillLifeConfig.StretchChance.Value;
            float by = Mathf.Lerp(StillLifeConfig.StretchMin.Value, StillLifeConfig.StretchMax.Value, (float) voiceRng.NextDouble());
            float stretchedPitch = Mathf.Lerp(StillLifeConfig.StretchPitchMin.Value, StillLifeConfig.StretchPitchMax.Value, (float) voiceRng.NextDouble());

            bool backwards = voiceRng.NextDouble() < StillLifeConfig.ReversedChance.Value;

            // Scheduled before the checks below, so a silenced click still waits out a full gap.
            nextClick = Time.time + NextGap();
            if (stretch) {
                pitch = stretchedPitch;
                clip = AudioStretch.Get(clip, by) ?? clip;
            }
            if (backwards) {
                clip = AudioStretch.Reversed(clip) ?? clip;
            }
            // Silent while dead or in a special animation, and when it mimics no one and isn't
            // allowed to spawn without a player.
            if (ai.isEnemyDead || ai.inSpecialAnimation || (!ai.allowSpawningWithoutPlayer && ai.mimickingPlayer == null)) {
                return;
            }
            voice.pitch = pitch;
            float clicking = StillLifeConfig.VoiceVolume.Value;
            voice.PlayOneShot(clip, clicking);
            WalkieTalkie.TransmitOneShotAudio(voice, clip, clicking);
        }
    }
}
