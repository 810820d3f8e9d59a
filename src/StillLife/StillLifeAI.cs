/*
 * Harmony patches turn the masked enemy whose type matches StillLifeRegistry.Type into a separate
 * creature; other masked enemies pass through untouched because every patch checks Is. On each AI
 * interval the prefix may hold the enemy still, hand the tick to StillLifeDoors, or start a chase
 * on sight. The postfix then runs Investigate, Frustration and Stamina in that order. All
 * per-enemy state lives on the StillLifeBehaviour component. Noises from DetectNoise and from
 * farther away feed a decaying commotion score through Heard, and that score sends the enemy
 * walking or running to the sound; Update patches add a short stunned stare with fear spikes when
 * a chase begins, and Decapitate replaces the kill coroutine.
 */
using System.Collections;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine.AI;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace BackroomsLevel0.StillLife;

internal static class StillLifeAI
{
    /// <summary>
    /// Seconds spent walking to a noise while commotion is below CommotionDrawn; louder scenes get
    /// CommotionInvestigateSeconds instead.
    /// </summary>
    private const float HearInvestigateSeconds = 14f;
    private const float FearSpikeLead = 0.5f;
    private const float SightStunSeconds = 3f;
    private const float FrustrationToRun = 4f;
    /// <summary>
    /// Commotion thresholds. At 2.5 a noise overrides the hear cooldown and far noises are heard,
    /// at 4.5 the enemy may run to the sound, and the score is capped at 7.
    /// </summary>
    private const float CommotionDrawn = 2.5f;
    private const float CommotionRun = 4.5f;
    private const float CommotionMax = 7f;
    /// <summary>
    /// Commotion lost per second of AI time, so a full 7 falls below 2.5 after about (7 - 2.5) /
    /// 0.35 ≈ 12.9 seconds.
    /// </summary>
    private const float CommotionDrain = 0.35f;
    private const float CommotionInvestigateSeconds = 25f;
    /// <summary>
    /// Horizontal speed, in units per second, that a target must exceed to count as fleeing.
    /// </summary>
    private const float FleeSpeed = 6f;
    /// <summary>
    /// Seconds of continuous fleeing before frustration jumps to 5; Decapitate also uses it as the
    /// pause before the kill.
    /// </summary>
    private const float FleeReaction = 0.6f;
    /// <summary>
    /// Every 2 seconds the chase distance must have shrunk by at least 1 unit, or the enemy counts
    /// as not gaining.
    /// </summary>
    private const float ProgressWindow = 2f;
    private const float ProgressNeeded = 1f;

    /// <summary>
    /// Ref accessors to private MaskedPlayerEnemy fields, so the patches can read and overwrite
    /// that base state in place.
    /// </summary>
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, Ray> PlayerRay = AccessTools.FieldRefAccess<MaskedPlayerEnemy, Ray>("playerRay");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, System.Collections.Generic.List<int>> PlayersKilled = AccessTools.FieldRefAccess<MaskedPlayerEnemy, System.Collections.Generic.List<int>>("playersKilled");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, float> StopAndStareTimer = AccessTools.FieldRefAccess<MaskedPlayerEnemy, float>("stopAndStareTimer");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, float> LostLOSTimer = AccessTools.FieldRefAccess<MaskedPlayerEnemy, float>("lostLOSTimer");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> Running = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("running");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, float> StaminaTimer = AccessTools.FieldRefAccess<MaskedPlayerEnemy, float>("staminaTimer");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> RunningRandomly = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("runningRandomly");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> LostPlayerInChase = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("lostPlayerInChase");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> HandsOut = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("handsOut");

    /// <summary>
    /// False for null enemies and while the registry has no type yet, so every patch leaves
    /// ordinary masked enemies alone.
    /// </summary>
    internal static bool Is(EnemyAI ai)
    {
        return ai != null && StillLifeRegistry.Type != null && ai.enemyType == StillLifeRegistry.Type;
    }

    /// <summary>
    /// Runs in place of the base killAnimation coroutine: the enemy slides onto a point along its
    /// playerRay while the victim is turned to face that point, then the victim dies after a short
    /// pause.
    /// </summary>
    private static IEnumerator Decapitate(MaskedPlayerEnemy ai)
    {
        var victim = ai.inSpecialAnimationWithPlayer;
        // With no victim in the animation the kill is finished as a failure and nothing else runs.
        if (victim == null)
        {
            ai.FinishKillAnimation(false);
            yield break;
        }

        ai.GetComponent<StillLifeBehaviour>()?.ClickNow(0.55f);
        Ray playerRay = PlayerRay(ai);
        // The end point is 0.7 units along the stored ray, and the y = -80 split decides whether
        // the enemy is flagged as outside or inside at that spot.
        var endPosition = playerRay.GetPoint(0.7f);
        if (ai.isOutside && endPosition.y < -80f) ai.SetEnemyOutside(false);
        else if (!ai.isOutside && endPosition.y > -80f) ai.SetEnemyOutside(true);

        victim.disableSyncInAnimation = true;
        victim.disableLookInput = true;
        // The shared tempTransform is placed at the victim and aimed at the end point only to get
        // the facing rotation.
        var temp = RoundManager.Instance.tempTransform;
        temp.position = victim.transform.position;
        temp.LookAt(endPosition);
        var startRot = victim.transform.rotation;
        var targetRot = temp.rotation;

        var startPos = ai.transform.position;
        // Eight frames of interpolation at t = 0, 1/8 … 7/8; the lines after the loop snap to t =
        // 1. Pitch and roll are zeroed each frame so both bodies turn only about the vertical
        // axis.
        for (int i = 0; i < 8; i++)
        {
            if (i > 0)
            {
                ai.transform.LookAt(victim.transform.position);
                ai.transform.eulerAngles = new Vector3(0f, ai.transform.eulerAngles.y, 0f);
            }
            ai.transform.position = Vector3.Lerp(startPos, endPosition, i / 8f);
            victim.transform.rotation = Quaternion.Lerp(startRot, targetRot, i / 8f);
            victim.transform.eulerAngles = new Vector3(0f, victim.transform.eulerAngles.y, 0f);
            yield return null;
        }
        ai.transform.position = endPosition;
        victim.transform.rotation = targetRot;
        victim.transform.eulerAngles = new Vector3(0f, victim.transform.eulerAngles.y, 0f);
        yield return new WaitForSeconds(FleeReaction);
        victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 1, default(Vector3), false);
        victim.snapToServerPosition = false;
        // Only the server adds the victim to the base playersKilled list.
        if (ai.IsServer)
        {
            PlayersKilled(ai).Add((int)victim.playerClientId);
        }
        ai.FinishKillAnimation(true);
    }

    /// <summary>
    /// Turns a heard noise into commotion and, when allowed, a position to investigate. It acts
    /// only on the owner, while the enemy is idle in state 0 and not in the hands-out pose.
    /// </summary>
    private static void Heard(MaskedPlayerEnemy ai, Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot, int noiseID)
    {
        if (!Is(ai) || !ai.IsOwner || ai.isEnemyDead || ai.inSpecialAnimation || ai.currentBehaviourStateIndex != 0) return;
        // Three noise IDs, any sound repeated more than 15 times in one spot and the hands-out
        // pose are ignored.
        if (noiseID == 675189 || noiseID == 7 || noiseID == 546 || timesPlayedInOneSpot > 15 || HandsOut(ai)) return;
        var behaviour = ai.GetComponent<StillLifeBehaviour>();
        if (behaviour == null) return;
        if (Vector3.Distance(ai.transform.position, noisePosition) < 1.5f) return;
        // A blocked line on layer mask 256 halves the loudness. For example, 0.6 behind a wall
        // becomes 0.3, and anything under 0.12 is dropped.
        if (Physics.Linecast(ai.transform.position + Vector3.up, noisePosition, 256, QueryTriggerInteraction.Ignore))
            noiseLoudness *= 0.5f;
        if (noiseLoudness < 0.12f) return;

        // Loudness adds straight into commotion. For example, 2.0 + 0.3 = 2.3 is not yet drawn, so
        // an active 1.5 s cooldown would discard it, while reaching 2.5 or more always overrides
        // the cooldown and extends the search to 25 seconds.
        behaviour.commotion = Mathf.Min(CommotionMax, behaviour.commotion + noiseLoudness);
        bool drawn = behaviour.commotion >= CommotionDrawn;
        if (behaviour.hearCooldown > 0f && !drawn) return;
        behaviour.heardPos = noisePosition;
        behaviour.heardTime = drawn ? CommotionInvestigateSeconds : HearInvestigateSeconds;
        behaviour.hearCooldown = 1.5f;
    }

    /// <summary>
    /// Runs each AI interval from the DoAIInterval postfix. It ticks the hear cooldown and
    /// commotion drain, ends a commotion run when it no longer applies, and steers toward heardPos
    /// while heardTime lasts.
    /// </summary>
    private static void Investigate(MaskedPlayerEnemy ai, StillLifeBehaviour b)
    {
        float dt = ai.AIIntervalTime;
        if (b.hearCooldown > 0f) b.hearCooldown -= dt;
        b.commotion = Mathf.Max(0f, b.commotion - dt * CommotionDrain);
        if (b.commotionRun)
        {
            if (b.heardTime <= 0f || ai.currentBehaviourStateIndex != 0 || b.commotion < CommotionDrawn || b.windedTime > 0f)
            {
                b.commotionRun = false;
                // Only a run this code started is cancelled; a base random run is left alone.
                if (ai.currentBehaviourStateIndex == 0 && Running(ai) && !RunningRandomly(ai) && !ai.isEnemyDead)
                {
                    Running(ai) = false;
                    ai.creatureAnimator.SetBool("Running", false);
                    ai.SetRunningServerRpc(false);
                }
            }
        }
        if (b.heardTime <= 0f) return;
        if (ai.currentBehaviourStateIndex != 0 || ai.isEnemyDead)
        {
            b.heardTime = 0f;
            return;
        }

        b.heardTime -= dt;
        var offset = ai.transform.position - b.heardPos;
        // Height counts half, so arriving within 1.8 units on a different floor level still ends
        // the search.
        offset.y *= 0.5f;
        if (b.heardTime <= 0f || offset.magnitude < 1.8f)
        {
            b.heardTime = 0f;
            return;
        }

        // An active player search is stopped so it does not pull the enemy off the noise
        // destination.
        if (ai.searchForPlayers != null && ai.searchForPlayers.inProgress) ai.StopSearch(ai.searchForPlayers);
        ai.movingTowardsTargetPlayer = false;
        ai.SetDestinationToPosition(b.heardPos);

        // The run starts only on loud commotion (4.5+), when not winded, and when more than 8
        // units remain.
        if (!b.commotionRun && b.commotion >= CommotionRun && b.windedTime <= 0f && offset.magnitude > 8f && !Running(ai))
        {
            b.commotionRun = true;
            Running(ai) = true;
            ai.creatureAnimator.SetBool("Running", true);
            ai.SetRunningServerRpc(true);
        }
    }

    /// <summary>
    /// Counts running time and forces a winded walking period once RunSeconds (minimum 0.5) is used
    /// up. After the winded period ends, runTime restarts from zero.
    /// </summary>
    private static void Stamina(MaskedPlayerEnemy ai, StillLifeBehaviour b)
    {
        float dt = ai.AIIntervalTime;
        float runMax = Mathf.Max(0.5f, StillLifeConfig.RunSeconds.Value);
        float winded = Mathf.Max(0f, StillLifeConfig.WindedSeconds.Value);
        if (b.windedTime > 0f)
        {
            b.windedTime -= dt;
            if (b.windedTime <= 0f)
            {
                b.windedTime = 0f;
                b.runTime = 0f;
            }
            // While winded, any run from any source is cancelled on every interval.
            if (Running(ai) && !ai.isEnemyDead) ForceWalk(ai, b);
        }
        else if (Running(ai) && !ai.isEnemyDead && !ai.inSpecialAnimation)
        {
            b.runTime += dt;
            if (b.runTime >= runMax)
            {
                b.windedTime = winded;
                ForceWalk(ai, b);
            }
        }
        else if (b.runTime > 0f)
        {
            // When not running, runTime recovers at runMax / winded per second, so a full bar
            // clears in about WindedSeconds. For example, RunSeconds 6 and WindedSeconds 3 give 2
            // per second, and 6 seconds of running clears in 3.
            b.runTime = Mathf.Max(0f, b.runTime - dt * runMax / Mathf.Max(0.5f, winded));
        }
    }

    /// <summary>
    /// Clears every running flag, this file's and the base class's, and updates the animator and
    /// the network run state.
    /// </summary>
    private static void ForceWalk(MaskedPlayerEnemy ai, StillLifeBehaviour b)
    {
        b.frustratedRun = false;
        RunningRandomly(ai) = false;
        StaminaTimer(ai) = 0f;
        Running(ai) = false;
        ai.creatureAnimator.SetBool("Running", false);
        ai.SetRunningServerRpc(false);
    }

    /// <summary>
    /// Builds frustration while chasing a target it cannot close on, and starts a run at 4 that
    /// lasts until frustration drains to 0. Leaving the chase resets all of it.
    /// </summary>
    private static void Frustration(MaskedPlayerEnemy ai, StillLifeBehaviour b)
    {
        float dt = ai.AIIntervalTime;
        bool engaged = !ai.isEnemyDead && !ai.inSpecialAnimation && ai.currentBehaviourStateIndex == 1 &&
                       ai.targetPlayer != null && !LostPlayerInChase(ai);
        if (!engaged)
        {
            b.frustration = 0f;
            b.progressTimer = 0f;
            b.checkpointDistance = -1f;
            b.fleeTime = 0f;
            b.fleeHasPos = false;
            if (b.frustratedRun) StopFrustratedRun(ai, b);
            return;
        }

        // While the stare timer is non-negative, frustration is frozen.
        if (StopAndStareTimer(ai) >= 0f) return;

        float distance = Vector3.Distance(ai.transform.position, ai.targetPlayer.transform.position);
        bool partialPath = ai.agent != null && ai.agent.enabled && ai.agent.hasPath && ai.agent.pathStatus != NavMeshPathStatus.PathComplete;

        if (b.checkpointDistance < 0f) b.checkpointDistance = distance;
        b.progressTimer += dt;
        if (b.progressTimer >= ProgressWindow)
        {
            // For example, a checkpoint of 10 and a distance of 9.5 two seconds later gives 9.5 >
            // 9, which counts as not gaining.
            b.notGaining = distance > b.checkpointDistance - ProgressNeeded;
            b.checkpointDistance = distance;
            b.progressTimer = 0f;
        }

        var target = ai.targetPlayer.transform.position;
        // Target speed is its horizontal travel since the previous interval divided by the
        // interval. It is zero on the first engaged tick because no previous position exists yet.
        float targetSpeed = b.fleeHasPos && dt > 0f ? Vector3.Distance(new Vector3(target.x, 0f, target.z), new Vector3(b.fleeLastPos.x, 0f, b.fleeLastPos.z)) / dt : 0f;
        bool fleeing = b.fleeHasPos && Vector3.Distance(ai.transform.position, target) > Vector3.Distance(ai.transform.position, b.fleeLastPos) + 0.05f;
        b.fleeLastPos = target;
        b.fleeHasPos = true;
        // Flee time grows only while the target is fast and moving away, and it decays at double
        // rate otherwise. After 0.6 s it lifts frustration to 5, which is past the run threshold.
        b.fleeTime = targetSpeed > FleeSpeed && fleeing ? b.fleeTime + dt : Mathf.Max(0f, b.fleeTime - dt * 2f);
        if (b.fleeTime >= FleeReaction && b.frustration < 5f)
        {
            b.frustration = 5f;
        }

        // Within 4 units frustration drains at 2 per second. A partial path or lack of progress
        // adds 1 per second up to 8, so a run starts after 4 seconds from zero.
        if (distance < 4f) b.frustration = Mathf.Max(0f, b.frustration - dt * 2f);
        else if (partialPath || b.notGaining) b.frustration = Mathf.Min(8f, b.frustration + dt);
        else b.frustration = Mathf.Max(0f, b.frustration - dt);

        if (!b.frustratedRun && b.frustration >= FrustrationToRun && b.windedTime <= 0f)
        {
            b.frustratedRun = true;
            if (!Running(ai))
            {
                Running(ai) = true;
                ai.creatureAnimator.SetBool("Running", true);
                ai.SetRunningServerRpc(true);
            }
        }
        else if (b.frustratedRun && b.frustration <= 0f)
        {
            StopFrustratedRun(ai, b);
        }
    }

    /// <summary>
    /// Ends a frustration run without touching a base random run.
    /// </summary>
    private static void StopFrustratedRun(MaskedPlayerEnemy ai, StillLifeBehaviour b)
    {
        b.frustratedRun = false;
        if (Running(ai) && !RunningRandomly(ai) && !ai.isEnemyDead)
        {
            Running(ai) = false;
            ai.creatureAnimator.SetBool("Running", false);
            ai.SetRunningServerRpc(false);
        }
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), "killAnimation")]
    private static class KillAnimationPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MaskedPlayerEnemy __instance, ref IEnumerator __result)
        {
            if (!Is(__instance)) return true;
            __result = Decapitate(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.DoAIInterval))]
    private static class DoAIIntervalPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MaskedPlayerEnemy __instance, out int __state)
        {
            __state = 0;
            if (!Is(__instance) || __instance.isEnemyDead || __instance.inSpecialAnimation) return true;
            var ai = __instance;
            var behaviour = ai.GetComponent<StillLifeBehaviour>();
            // During a knock hold the enemy clears its path, stays where it is and syncs that
            // position. The base method is skipped, but Harmony still runs the postfix.
            if (behaviour != null && Time.time < behaviour.knockHoldUntil)
            {
                ai.movingTowardsTargetPlayer = false;
                ai.SetDestinationToPosition(ai.transform.position, false);
                if (ai.agent != null && ai.agent.enabled && ai.agent.isOnNavMesh) ai.agent.ResetPath();
                ai.SyncPositionToClients();
                return false;
            }
            // When the door logic takes this tick, the base AI is skipped.
            if (behaviour != null && StillLifeDoors.Step(ai, behaviour)) return false;
            if (behaviour != null && behaviour.windedTime > 0f) StaminaTimer(ai) = 0f;
            if (ai.currentBehaviourStateIndex == 0)
            {
                // While idle, the enemy runs its own line-of-sight check, turns to face the first
                // player it finds and switches to the chase state. The base method still runs
                // afterward.
                var seen = ai.CheckLineOfSightForClosestPlayer(80f, 60, 12);
                if (seen != null)
                {
                    ai.LookAtPlayerServerRpc((int)seen.playerClientId);
                    ai.SetMovingTowardsTargetPlayer(seen);
                    ai.SwitchToBehaviourState(1);
                }
                return true;
            }
            if (ai.currentBehaviourStateIndex != 1) return true;
            ref float lostLOS = ref LostLOSTimer(ai);
            // In chase, the lost-sight timer is lowered by half an interval before the base method
            // runs.
            if (lostLOS > 0f) lostLOS -= ai.AIIntervalTime * 0.5f;
            if (behaviour == null) return true;
            if (behaviour.windedTime > 0f)
            {
                // A winded enemy more than 12 units from its target is marked as running only for
                // the base method's duration.
                if (!Running(ai) && ai.targetPlayer != null && Vector3.Distance(ai.transform.position, ai.targetPlayer.transform.position) > 12f)
                {
                    Running(ai) = true;
                    __state = 2;
                }
            }
            else if (behaviour.frustratedRun && Running(ai) && !RunningRandomly(ai))
            {
                Running(ai) = false;
                __state = 1;
            }
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(MaskedPlayerEnemy __instance, int __state)
        {
            if (!Is(__instance)) return;
            var ai = __instance;
            if (__state == 1) Running(ai) = true;
            else if (__state == 2) Running(ai) = false;
            var behaviour = ai.GetComponent<StillLifeBehaviour>();
            if (behaviour == null) return;
            // Investigate, Frustration and Stamina run in this order, so Stamina can cancel a run
            // the other two just started.
            Investigate(ai, behaviour);
            Frustration(ai, behaviour);
            Stamina(ai, behaviour);
        }
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.DetectNoise))]
    private static class DetectNoisePatch
    {
        [HarmonyPostfix]
        private static void Postfix(MaskedPlayerEnemy __instance, Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot, int noiseID)
        {
            Heard(__instance, noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise))]
    private static class FarNoisePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 noisePosition, float noiseRange, float noiseLoudness, int timesPlayedInSameSpot, bool noiseIsInsideClosedShip, int noiseID)
        {
            // Noises inside the closed ship and those quieter than 0.4 are ignored.
            if (noiseIsInsideClosedShip || noiseLoudness < 0.4f || RoundManager.Instance == null) return;
            foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy is not MaskedPlayerEnemy ai || !Is(ai) || !ai.IsOwner) continue;
                var behaviour = ai.GetComponent<StillLifeBehaviour>();
                if (behaviour == null || behaviour.commotion < CommotionDrawn) continue;
                float distance = Vector3.Distance(ai.transform.position, noisePosition);
                // A drawn enemy hears beyond the noise's range. For example, commotion 4.75 gives
                // 1 + 2.25 / 4.5 = 1.5 times the range, and commotion 7 doubles it. Only the band
                // beyond noiseRange is handled here, at 70% loudness.
                float hearRange = noiseRange * (1f + Mathf.Clamp01((behaviour.commotion - CommotionDrawn) / CommotionRun));
                if (distance <= noiseRange || distance > hearRange) continue;
                Heard(ai, noisePosition, noiseLoudness * 0.7f, timesPlayedInSameSpot, noiseID);
            }
        }
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.Update))]
    private static class UpdatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(MaskedPlayerEnemy __instance)
        {
            if (!Is(__instance) || !__instance.IsOwner) return;
            var behaviour = __instance.GetComponent<StillLifeBehaviour>();
            if (behaviour == null) return;
            ref float sightTimer = ref StopAndStareTimer(__instance);
            if (sightTimer >= 0f)
            {
                behaviour.extraMoveTime = UnityEngine.Random.Range(8f, 16f);
                return;
            }
            if (sightTimer < -4.5f && (behaviour.extraMoveTime > 0f || behaviour.frustratedRun))
            {
                behaviour.extraMoveTime -= Time.deltaTime;
                sightTimer = -4.5f;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(MaskedPlayerEnemy __instance)
        {
            if (!Is(__instance)) return;
            var ai = __instance;
            var behaviour = ai.GetComponent<StillLifeBehaviour>();
            if (behaviour == null) return;
            int state = ai.currentBehaviourStateIndex;
            if (behaviour.seenState == 0 && state == 1 && !ai.isEnemyDead)
            {
                behaviour.sightStunUntil = Time.time + SightStunSeconds;
                behaviour.fearSpiked = false;
                // Only the owner writes the stare timer, which makes the enemy stand for the
                // 3-second sight stun.
                if (ai.IsOwner) StopAndStareTimer(ai) = SightStunSeconds;
            }
            behaviour.seenState = state;
            bool running = ai.creatureAnimator != null && ai.creatureAnimator.GetBool("Running");
            // When the running animation starts, a local player who can see chest height within
            // range 20 gets fear 0.85, at most once per 8 seconds.
            if (running && !behaviour.wasRunningAnim && state == 1 && !ai.isEnemyDead && Time.time >= behaviour.runFearReadyAt)
            {
                var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (local != null && !local.isPlayerDead && local.isPlayerControlled &&
                    local.HasLineOfSightToPosition(ai.transform.position + Vector3.up * 1.2f, 60f, 20, CommotionDrawn))
                {
                    local.JumpToFearLevel(0.85f);
                    behaviour.runFearReadyAt = Time.time + 8f;
                }
            }
            behaviour.wasRunningAnim = running;
            // Half a second before the sight stun ends, fear jumps to 1 for the targeted player
            // and to 0.7 for others within 30 units who can see the head.
            if (!behaviour.fearSpiked && behaviour.sightStunUntil > 0f && Time.time >= behaviour.sightStunUntil - FearSpikeLead)
            {
                behaviour.fearSpiked = true;
                var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (local != null && !local.isPlayerDead && local.isPlayerControlled)
                {
                    var headPos = ai.transform.position + Vector3.up * 1.6f;
                    bool locked = ai.targetPlayer == local;
                    bool nearby = Vector3.Distance(local.gameplayCamera.transform.position, headPos) < 30f &&
                                  local.HasLineOfSightToPosition(headPos, 60f, 30);
                    if (locked || nearby) local.JumpToFearLevel(locked ? 1f : 0.7f);
                }
            }
            // A real stun owns the Stunned animator flag, so the sight stun sets or clears it only
            // when no real stun is running.
            bool stunned = ai.stunNormalizedTimer >= 0f;
            if (Time.time < behaviour.sightStunUntil)
            {
                // Dying, a special animation or leaving the chase cancels the stare early.
                if (ai.isEnemyDead || ai.inSpecialAnimation || state != 1)
                {
                    behaviour.sightStunUntil = 0f;
                    if (!stunned && !ai.isEnemyDead) ai.creatureAnimator.SetBool("Stunned", false);
                    return;
                }
                if (!stunned) ai.creatureAnimator.SetBool("Stunned", true);
            }
            else if (behaviour.sightStunUntil > 0f)
            {
                behaviour.sightStunUntil = 0f;
                if (!stunned && !ai.isEnemyDead) ai.creatureAnimator.SetBool("Stunned", false);
            }
        }
    }
}
