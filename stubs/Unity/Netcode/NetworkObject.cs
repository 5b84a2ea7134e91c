// Stand-in for Netcode's NetworkObject: ids, ownership, Spawn/Despawn in one process, calling
// OnNetworkSpawn/OnNetworkDespawn on the NetworkBehaviours it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        private NetworkManager _manager;
        private List<NetworkBehaviour> _behaviours = new List<NetworkBehaviour>();

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsPlayerObject { get; private set; }
        public bool IsOwner => IsSpawned && NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public NetworkManager NetworkManager => _manager != null ? _manager : NetworkManager.Singleton;

        // Placed in the scene (spawned by StartHost): despawned but kept at shutdown.
        internal bool IsSceneObject { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
            {
                // This stub throws InvalidOperationException here and for an object that is
                // already spawned, whereas Netcode throws NotServerException and
                // SpawnStateException. The destroyWithScene argument is ignored.
                throw new InvalidOperationException("NetworkObject.Spawn: only a running server can spawn objects.");
            }
            if (IsSpawned)
            {
                throw new InvalidOperationException("NetworkObject.Spawn: the object is already spawned.");
            }
            SpawnInternal(manager, NetworkManager.ServerClientId, false, false);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogError("[Netcode] Object is not spawned!");
                return;
            }
            if (!NetworkManager.IsServer)
            {
                // This stub throws InvalidOperationException when the caller is not the server,
                // whereas Netcode throws NotServerException.
                throw new InvalidOperationException("NetworkObject.Despawn: only the server can despawn objects.");
            }
            DespawnInternal(destroy);
        }

        internal void SpawnInternal(NetworkManager manager, ulong ownerClientId, bool sceneObject, bool playerObject)
        {
            _manager = manager;
            NetworkObjectId = manager.SpawnManager.NextId();
            OwnerClientId = ownerClientId;
            IsSceneObject = sceneObject;
            IsPlayerObject = playerObject;
            IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            if (playerObject && manager.ConnectedClients.TryGetValue(ownerClientId, out NetworkClient owner))
            {
                owner.PlayerObject = this;
            }
            // The behaviours below this object and not below a nested NetworkObject.
            _behaviours = GetComponentsInChildren<NetworkBehaviour>(true)
                .Where(b => ReferenceEquals(b.NetworkObject, this))
                .ToList();
            foreach (NetworkBehaviour behaviour in _behaviours)
            {
                Run(behaviour.OnNetworkSpawn);
            }
        }

        // OnNetworkDespawn runs while the object still counts as spawned, as in Netcode.
        internal void DespawnInternal(bool destroy)
        {
            foreach (NetworkBehaviour behaviour in _behaviours.ToList())
            {
                Run(behaviour.OnNetworkDespawn);
            }
            if (!ReferenceEquals(_manager, null))
            {
                _manager.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
            }
            if (IsPlayerObject && !ReferenceEquals(_manager, null)
                && _manager.ConnectedClients.TryGetValue(OwnerClientId, out NetworkClient owner)
                && ReferenceEquals(owner.PlayerObject, this))
            {
                owner.PlayerObject = null;
            }
            IsSpawned = false;
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        // Destroying a spawned object despawns it, as on a Netcode server.
        private void OnDestroy()
        {
            if (IsSpawned)
            {
                DespawnInternal(false);
            }
        }

        // As Netcode does, an exception in one behaviour is logged and the others still run.
        private static void Run(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
    }
}
