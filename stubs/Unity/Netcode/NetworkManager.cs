// Stand-in for Netcode's NetworkManager (with NetworkConfig, NetworkClient, NetworkTransport, NetworkSpawnManager):
// one process. StartHost makes it server and client 0; StartClient finds no host and never connects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;

        // Set by the host (the scene builder), as the inspector sets it in Unity.
        public GameObject PlayerPrefab;
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract bool StartClient();
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        private readonly NetworkManager _manager;
        private ulong _lastId;

        internal NetworkSpawnManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public NetworkObject GetLocalPlayerObject()
        {
            return _manager.LocalClient.PlayerObject;
        }

        internal ulong NextId()
        {
            return ++_lastId;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        internal const ulong ServerClientId = 0;

        private readonly Dictionary<ulong, NetworkClient> _clients = new Dictionary<ulong, NetworkClient>();
        private readonly List<NetworkClient> _clientList = new List<NetworkClient>();
        private readonly List<ulong> _clientIds = new List<ulong>();

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkClient LocalClient { get; private set; } = new NetworkClient();

        // Filled on the server only; empty elsewhere.
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => _clientList;
        public IReadOnlyList<ulong> ConnectedClientsIds => _clientIds;

        // Both exist only while a session runs, as in Netcode.
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        internal bool IsRunning => IsServer || IsClient;

        private void Awake()
        {
            Singleton = this;
        }

        private void OnEnable()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (IsRunning)
            {
                Shutdown();
            }
            if (ReferenceEquals(Singleton, this))
            {
                Singleton = null;
            }
        }

        public bool StartHost()
        {
            if (!CanStart())
            {
                return false;
            }
            // No transport is started for a host in this stub, whereas Netcode's StartHost starts
            // the transport as a server; here the transport only has to be set.
            BeginSession();
            IsServer = true;
            IsClient = true;
            IsConnectedClient = true;
            var client = new NetworkClient { ClientId = ServerClientId };
            _clients[client.ClientId] = client;
            _clientList.Add(client);
            _clientIds.Add(client.ClientId);
            LocalClient = client;

            // The scene's NetworkObjects first (those spawned meanwhile are skipped), then the player.
            foreach (NetworkObject sceneObject in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
            {
                if (sceneObject != null && !sceneObject.IsSpawned)
                {
                    sceneObject.SpawnInternal(this, ServerClientId, true, false);
                }
            }
            // Connection approval is skipped in this stub: a host spawns the configured player
            // prefab directly, with no approval callback.
            if (NetworkConfig.PlayerPrefab != null)
            {
                NetworkObject player = Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>();
                if (player == null)
                {
                    Debug.LogError("[Netcode] The player prefab has no NetworkObject.");
                }
                else
                {
                    player.SpawnInternal(this, ServerClientId, false, true);
                }
            }
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        // No host listens in this process: the client waits and never connects. As in Netcode, a
        // transport that fails to start (an address it rejects) makes this return false.
        public bool StartClient()
        {
            if (!CanStart())
            {
                return false;
            }
            if (!NetworkConfig.NetworkTransport.StartClient())
            {
                Debug.LogError("[Netcode] Client is shutting down due to network transport start failure of " + NetworkConfig.NetworkTransport.GetType().Name + "!");
                return false;
            }
            BeginSession();
            IsClient = true;
            return true;
        }

        // Despawns what is spawned (the scene's objects stay, the others are destroyed), tells the
        // local client it disconnected and clears the session.
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsRunning || ShutdownInProgress)
            {
                return;
            }
            // This stub shuts down at once, inside this call, so ShutdownInProgress is true only
            // while this method runs; Netcode's Shutdown only flags the shutdown and finishes it
            // later in the frame. The discardMessageQueue argument is ignored here.
            ShutdownInProgress = true;
            try
            {
                foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values.ToList())
                {
                    if (!ReferenceEquals(spawned, null) && spawned.IsSpawned)
                    {
                        spawned.DespawnInternal(!spawned.IsSceneObject);
                    }
                }
                OnClientDisconnectCallback?.Invoke(LocalClientId);
            }
            finally
            {
                IsServer = false;
                IsClient = false;
                IsConnectedClient = false;
                _clients.Clear();
                _clientList.Clear();
                _clientIds.Clear();
                LocalClientId = ServerClientId;
                LocalClient = new NetworkClient();
                SpawnManager = null;
                CustomMessagingManager = null;
                ShutdownInProgress = false;
            }
        }

        private bool CanStart()
        {
            if (IsRunning || ShutdownInProgress)
            {
                Debug.Log("[Netcode] Cannot start: a session is already running.");
                return false;
            }
            if (NetworkConfig.NetworkTransport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            return true;
        }

        private void BeginSession()
        {
            LocalClientId = ServerClientId;
            LocalClient = new NetworkClient { ClientId = ServerClientId };
            SpawnManager = new NetworkSpawnManager(this);
            CustomMessagingManager = new CustomMessagingManager(this);
        }
    }
}
