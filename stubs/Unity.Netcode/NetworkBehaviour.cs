// Stand-in for Unity Netcode for GameObjects (the package is not available here): this machine is the host
// and the only client. NetworkBehaviour and NetworkObject (spawned through the spawn manager); RPC methods
// are plain calls. Each NetworkObject added gets its own GlobalObjectIdHash, which Instantiate copies, so a
// copy is known by its prefab's hash; one whose prefab is not in the NetworkManager's prefab list is not
// spawned (an error is logged).
using System;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsOwner => NetworkObject == null || NetworkObject.OwnerClientId == (NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0);
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        [SerializeField] internal uint GlobalObjectIdHash = ++lastHash;
        static uint lastHash;
        static ulong nextId = 1;

        // Spawned means listed by the running spawn manager, so a copy made by Instantiate starts unspawned.
        public bool IsSpawned => NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager != null
            && NetworkManager.Singleton.SpawnManager.SpawnedObjectsList.Contains(this);
        public ulong OwnerClientId { get; internal set; }
        public ulong NetworkObjectId { get; internal set; }

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("Spawn needs a running host or server.");
            if (IsSpawned) throw new InvalidOperationException(name + " is spawned already.");
            var prefabs = nm.NetworkConfig.Prefabs;
            if (!prefabs.Prefabs.Concat(prefabs.NetworkPrefabsLists.Where(l => l != null).SelectMany(l => l.PrefabList))
                    .Any(p => p.Prefab != null && p.Prefab.GetComponent<NetworkObject>()?.GlobalObjectIdHash == GlobalObjectIdHash))
            {
                Debug.LogError(name + " was not spawned: no prefab of its hash " + GlobalObjectIdHash + " is in the NetworkManager's prefab list.");
                return;
            }
            NetworkObjectId = nextId++;
            OwnerClientId = NetworkManager.ServerClientId;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            nm.SpawnManager.SpawnedObjectsList.Add(this);
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            Unlist();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }

        void Unlist()
        {
            var sm = NetworkManager.Singleton.SpawnManager;
            sm.SpawnedObjects.Remove(NetworkObjectId);
            sm.SpawnedObjectsList.Remove(this);
        }

        void OnDestroy()
        {
            if (IsSpawned)
            {
                Unlist();
                foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            }
        }
    }
}
