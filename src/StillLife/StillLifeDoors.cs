using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BackroomsLevel0.StillLife
{
    // Lets a masked enemy follow the player it was chasing through the entrance doors when that player
    // slips away to the other side (inside or outside the building).
    internal static class StillLifeDoors
    {
        // How long a lost combatant is worth chasing across doors.
        const float ChaseMemory = 12f;

        // Close enough, on its own legs, to walk through.
        const float UseDistance = 1.6f;

        // How long an errand may run before the thing gives up rather than pace at a door forever.
        const float GiveUpAfter = 30f;

        // The masked enemy's chase behaviour state.
        const int ChasingState = 1;

        // The masked enemy's own teleport and chase fields, private in the game.
        static readonly Action<MaskedPlayerEnemy, Vector3, bool> TeleportAndSync =
            AccessTools.MethodDelegate<Action<MaskedPlayerEnemy, Vector3, bool>>(
                AccessTools.Method(typeof(MaskedPlayerEnemy), "TeleportMaskedEnemyAndSync"));

        static readonly AccessTools.FieldRef<MaskedPlayerEnemy, float> LostLOSTimer =
            AccessTools.FieldRefAccess<MaskedPlayerEnemy, float>("lostLOSTimer");
        static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> LostPlayerInChase =
            AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("lostPlayerInChase");

        static bool OnSameSide(MaskedPlayerEnemy ai, PlayerControllerB p)
        {
            // Enemy inside the building is matched by a player inside the factory, and an enemy
            // outside by a player who is not.
            return p.isInsideFactory == !ai.isOutside;
        }

        /// <summary>
        /// Nearest door on the given side to a point, or null if there is none. Inside, only doors
        /// that are not the building entrance count; outside, only entrance doors.
        /// </summary>
        static EntranceTeleport NearestDoor(bool inside, Vector3 near)
        {
            EntranceTeleport best = null;
            var bestD = float.MaxValue;
            foreach (var d in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (d == null || d.isEntranceToBuilding == inside) continue;
                float dist = Vector3.Distance(near, d.transform.position);
                if (dist < bestD) { bestD = dist; best = d; }
            }
            return best;
        }

        /// <summary>
        /// First door with the same entranceId on the opposite side, or null if that end is
        /// missing.
        /// </summary>
        static EntranceTeleport OtherEnd(EntranceTeleport door)
        {
            foreach (var d in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (d == null || d.entranceId != door.entranceId || d.isEntranceToBuilding == door.isEntranceToBuilding) continue;
                return d;
            }
            return null;
        }

        /// <summary>
        /// Returns true only while an errand is steering the enemy to a door this tick; every other
        /// path returns false.
        /// </summary>
        internal static bool Step(MaskedPlayerEnemy ai, StillLifeBehaviour b)
        {
            var targ = ai.targetPlayer;

            // --- 1. Remember whoever it is chasing, while they are still on its own side.
            if (ai.currentBehaviourStateIndex == ChasingState && targ != null
                && OnSameSide(ai, targ) && !targ.isPlayerDead)
            {
                b.chaseTarget = targ;
                b.chaseLastPos = targ.transform.position;
                b.chaseTime = Time.time;
            }

            var chase = b.chaseTarget;

            // --- 2. Start a chase-led errand only if nothing else is already underway.
            if (b.followDoor == null)
            {
                // A lost quarry is worth following only if alive, still controlled, across the
                // doors, and last seen on this side within ChaseMemory seconds.
                if (chase == null || chase.isPlayerDead || !chase.isPlayerControlled || OnSameSide(ai, chase)
                    || Time.time - b.chaseTime > StillLifeDoors.ChaseMemory)
                    return false;

                // Picks the door nearest where the quarry was last seen, not the door nearest the
                // enemy.
                b.followDoor = NearestDoor(!ai.isOutside, b.chaseLastPos);
                // Forgetting the quarry stops the door lookup from being retried every tick until
                // the memory runs out.
                if (b.followDoor == null) { b.chaseTarget = null; return false; }
                // The deadline is set once per errand, so GiveUpAfter covers the whole walk.
                b.followUntil = Time.time + StillLifeDoors.GiveUpAfter;
            }

            // --- 3. An errand is underway. Abandon it if the quarry is gone or back on this side,
            //     or if the thing has spent too long trying to reach the door.
            if (chase == null || chase.isPlayerDead || !chase.isPlayerControlled || OnSameSide(ai, chase)
                || Time.time > b.followUntil)
            {
                b.followDoor = null;
                b.chaseTarget = null;
                return false;
            }

            // --- 4. Close enough to use the door: step through it, on the other side, and resume the chase.
            Vector3 doorPos = b.followDoor.entrancePoint != null ? b.followDoor.entrancePoint.position : b.followDoor.transform.position;
            if (Vector3.Distance(ai.transform.position, doorPos) <= StillLifeDoors.UseDistance)
            {
                var dest = StillLifeDoors.OtherEnd(b.followDoor);
                // Cleared before the far end is looked up, so a missing far end ends the errand.
                b.followDoor = null;
                if (dest == null) { b.chaseTarget = null; return false; }

                Vector3 dpos = dest.entrancePoint != null ? dest.entrancePoint.position : dest.transform.position;
                // The flag is the opposite of its current isOutside, so it is true when this
                // crossing takes it outside.
                StillLifeDoors.TeleportAndSync(ai, dpos, !ai.isOutside);

                // Carry the hunt over: same quarry, on the other side.
                b.chaseTime = Time.time;
                // Restarts the chase memory from the quarry's position at the moment of crossing.
                b.chaseLastPos = chase.transform.position;
                // Clears the lost-sight bookkeeping so the chase on the new side starts fresh.
                StillLifeDoors.LostLOSTimer(ai) = 0f;
                StillLifeDoors.LostPlayerInChase(ai) = false;
                if (ai.currentBehaviourStateIndex != ChasingState)
                    ai.SwitchToBehaviourState(ChasingState);
                ai.SetMovingTowardsTargetPlayer(chase);
                return false;
            }

            // --- 5. Walk to the door.
            ai.movingTowardsTargetPlayer = false;
            // Target following is off so the chase does not pull it away from the door.
            ai.SetDestinationToPosition(doorPos, false);
            // Only set directly on an active agent that is on the NavMesh; Unity reports an error
            // otherwise.
            if (ai.agent != null && ai.agent.enabled && ai.agent.isOnNavMesh)
                ai.agent.SetDestination(doorPos);

            ai.SyncPositionToClients();
            return true;
        }
    }
}
