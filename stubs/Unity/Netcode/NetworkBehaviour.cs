// Stand-in for Netcode's NetworkBehaviour: network state read from its NetworkObject and the
// NetworkManager; OnNetworkSpawn/OnNetworkDespawn are called by NetworkObject.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;

        // The NetworkObject on this object or the nearest parent.
        public NetworkObject NetworkObject
        {
            get
            {
                if (ReferenceEquals(_networkObject, null))
                {
                    for (Transform t = transform; t != null && ReferenceEquals(_networkObject, null); t = t.parent)
                    {
                        _networkObject = t.GetComponent<NetworkObject>();
                    }
                }
                return _networkObject;
            }
        }

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsLocalPlayer => IsOwner && NetworkObject.IsPlayerObject;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        // Called by the engine loop (by reflection) when the object is destroyed.
        public virtual void OnDestroy()
        {
        }
    }
}
