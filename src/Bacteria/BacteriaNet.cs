/*
 * Carries Bacteria events between machines as three named messages: a client's grab request, the
 * host's kill broadcast and a client's forwarded noise. Handlers are registered once per
 * CustomMessagingManager. Grabs are decided on the host: RequestKill asks it, HostGrab checks
 * CanGrab, starts the kill and broadcasts it, and clients replay it by object id and player index.
 * Forwarded noise ends in BacteriaHearing.Deliver on the host.
 */
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0.Bacteria
{
    // Net plumbing for the Bacteria, kept apart from the AI script.
    // The message handlers are registered on StartOfRound.Start.
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class BacteriaNet
    {
        private const string ReqMsg = "BR_Bac_KillReq";
        private const string KillMsg = "BR_Bac_Kill";
        private const string NoiseMsg = "BR_Bac_Noise";
        /// <summary>
        /// Comparing against this keeps repeat calls from registering twice on one manager; a
        /// different manager gets its own registration.
        /// </summary>
        private static CustomMessagingManager registeredOn;

        [HarmonyPostfix]
        private static void Postfix() { EnsureHandlers(); }

        internal static void EnsureHandlers()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || ReferenceEquals(registeredOn, nm.CustomMessagingManager)) return;
            registeredOn = nm.CustomMessagingManager;

            registeredOn.RegisterNamedMessageHandler(ReqMsg, (sender, r) =>
            {
                r.ReadValueSafe(out ulong target);
                r.ReadValueSafe(out int who);
                if (!NetworkManager.Singleton.IsServer) return;
                var player = Player(who);
                var ai = Find(target);
                if (player == null || ai == null) return;
                // The asking client is whoever sent the message; the body it names is trusted nothing.
                if (sender != NetworkManager.ServerClientId && sender != player.actualClientId) return;
                // Reject a body that is not near the ghost.
                if (Vector3.Distance(ai.transform.position, player.transform.position) > 6f) return;
                HostGrab(ai, player);
            });
            registeredOn.RegisterNamedMessageHandler(KillMsg, (sender, r) =>
            {
                r.ReadValueSafe(out ulong target);
                r.ReadValueSafe(out int who);
                if (NetworkManager.Singleton.IsServer) return;    // the host already did it
                // A kill for an object not spawned here is ignored; a bad player index still calls
                // BeginKill, with null.
                Find(target)?.BeginKill(Player(who));
            });
            registeredOn.RegisterNamedMessageHandler(NoiseMsg, (sender, r) =>
            {
                r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out float range);
                r.ReadValueSafe(out float loudness);
                r.ReadValueSafe(out int id);
                if (!NetworkManager.Singleton.IsServer) return;
                // Forwarded noise carries no repeat count, so 0 is passed.
                BacteriaHearing.Deliver(pos, range, loudness, 0, id);
            });
        }

        // Relays a client's noise to the host, where the real detection runs.
        internal static void ForwardNoise(Vector3 pos, float range, float loudness, int id)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.IsServer) return;
            // Only relay a noise that some living Bacteria could be in reach of.
            float reach = range * BacteriaConfig.HearingMultiplier.Value;
            bool near = false;
            foreach (var ai in BacteriaAI.All)
                if (ai != null && !ai.isEnemyDead && Vector3.Distance(ai.transform.position, pos) <= reach + 3f)
                { near = true; break; }
            if (!near) return;
            // Registers the handlers here too if the Start postfix has not done so yet.
            EnsureHandlers();
            // A Vector3, two floats and an int make 24 bytes, within the 32-byte buffer; the host
            // reads them back in this order.
            using (var w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(ref pos);
                w.WriteValueSafe(ref range);
                w.WriteValueSafe(ref loudness);
                w.WriteValueSafe(ref id);
                nm.CustomMessagingManager.SendNamedMessage(NoiseMsg, NetworkManager.ServerClientId, w);
            }
        }

        // Grabbing is server-authoritative: a client asks the host, which has the real distance check.
        internal static void RequestKill(BacteriaAI ai, PlayerControllerB p)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            EnsureHandlers();
            // On the host no message is sent; HostGrab runs directly, without the sender and
            // 6-unit distance tests that a client request goes through.
            if (nm.IsServer) { HostGrab(ai, p); return; }
            using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                ulong id = ai.NetworkObjectId;
                // playerClientId goes out as an index into allPlayerScripts; the id and index fill
                // 12 of the 16 bytes.
                int who = (int)p.playerClientId;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref who);
                nm.CustomMessagingManager.SendNamedMessage(ReqMsg, NetworkManager.ServerClientId, w);
            }
        }

        private static void HostGrab(BacteriaAI ai, PlayerControllerB p)
        {
            // Host-side gate: nothing starts or is broadcast unless CanGrab passes.
            if (ai == null || p == null || !ai.CanGrab(p)) return;
            ai.BeginKill(p);
            var nm = NetworkManager.Singleton;
            using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                ulong id = ai.NetworkObjectId;
                int who = (int)p.playerClientId;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref who);
                // Clients start the kill from this message, finding the Bacteria by id and the
                // player by index.
                nm.CustomMessagingManager.SendNamedMessageToAll(KillMsg, w);
            }
        }

        private static BacteriaAI Find(ulong id)
        {
            var nm = NetworkManager.Singleton;
            // Null when the network is down or the id is not spawned here; GetComponent gives null
            // for an object that is not a Bacteria.
            if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)) return null;
            return obj.GetComponent<BacteriaAI>();
        }

        private static PlayerControllerB Player(int index)
        {
            var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            // Null when there is no StartOfRound or the index is outside 0 to
            // allPlayerScripts.Length - 1.
            return all != null && index >= 0 && index < all.Length ? all[index] : null;
        }
    }
}
