// Stand-in for Unity Netcode's NetworkManager (the package is not available here): StartHost makes this
// machine the server, the host and the only connected client (id 0), with a new messaging manager and
// spawn manager for the session.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; internal set; }

        readonly List<ulong> connectedClientsIds = new List<ulong>();

        public bool IsServer { get; internal set; }
        public bool IsHost { get; internal set; }
        public bool IsClient { get; internal set; }
        public bool IsListening { get; internal set; }
        public ulong LocalClientId { get; internal set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;
        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public NetworkTime ServerTime => new NetworkTime(Time.timeAsDouble);

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        /// <summary>
        /// Starting here only sets the flags, the client list and fresh managers, with no
        /// transport, player object or server-started callback as in the package.
        /// </summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            connectedClientsIds.Clear();
            connectedClientsIds.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            return true;
        }

        /// <summary>
        /// This shutdown happens at once and ignores discardMessageQueue, where the package only
        /// marks the manager as shutting down and finishes later in the frame's update.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (SpawnManager != null)
                foreach (var no in new List<NetworkObject>(SpawnManager.SpawnedObjectsList)) no.Despawn(true);
            IsServer = IsHost = IsClient = IsListening = false;
            connectedClientsIds.Clear();
            CustomMessagingManager = null;
            SpawnManager = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            foreach (var p in NetworkConfig.Prefabs.Prefabs) if (p.Prefab == prefab) return;
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();

        // Nested here, so that its name does not clash with LethalLib.Modules.NetworkPrefabs in files that
        // use both namespaces.
        public class NetworkPrefabs
        {
            readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();
            public List<NetworkPrefabsList> NetworkPrefabsLists = new List<NetworkPrefabsList>();
            public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;
            public void Add(NetworkPrefab networkPrefab) => prefabs.Add(networkPrefab);
        }
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabsList : ScriptableObject
    {
        [SerializeField] internal List<NetworkPrefab> List = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> PrefabList => List;
        public void Add(NetworkPrefab prefab) => List.Add(prefab);
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }
}
