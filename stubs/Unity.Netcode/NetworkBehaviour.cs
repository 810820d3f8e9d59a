// Stand-in for Unity Netcode for GameObjects (the package is not available here): this machine is the host
// and the only client.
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
        public bool IsOwner => true;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public ulong NetworkObjectId { get; internal set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; internal set; }
        public bool IsServer { get; internal set; }
        public bool IsHost { get; internal set; }
        public bool IsClient { get; internal set; }
        public bool IsListening { get; internal set; }
        public ulong LocalClientId { get; internal set; }
        public const ulong ServerClientId = 0;
    }
}
