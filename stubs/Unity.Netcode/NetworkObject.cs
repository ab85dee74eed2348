// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): network objects, behaviours, clients, spawn manager, time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public struct NetworkTime
    {
        /// <summary>
        /// Unlike Unity, tickRate is ignored here; only the time in seconds is kept, so there is no
        /// tick count.
        /// </summary>
        public NetworkTime(uint tickRate, double timeSec) { Time = timeSec; }
        public double Time { get; }
    }

    public class NetworkClient { }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextId;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager && OwnerClientId == NetworkManager.LocalClientId;

        static NetworkSpawnManager Spawns => NetworkManager.Singleton ? NetworkManager.Singleton.SpawnManager : throw new InvalidOperationException("No NetworkManager");
        public void Spawn(bool destroyWithScene = false)
        {
            // Unlike Unity, which throws when a client calls Spawn, any peer can spawn here.
            // destroyWithScene is ignored, and the id is the next one not yet in SpawnedObjects.
            var s = Spawns;
            do s.NextId++; while (s.SpawnedObjects.ContainsKey(s.NextId));
            SpawnAs(s.NextId, NetworkManager.ServerClientId);
        }
        // Stand-in only: registers under an id chosen elsewhere (a client mirroring the host's objects).
        public void SpawnAs(ulong networkObjectId, ulong ownerClientId)
        {
            if (IsSpawned) Despawn(false);
            Spawns.SpawnedObjects[networkObjectId] = this;
            NetworkObjectId = networkObjectId; OwnerClientId = ownerClientId; IsSpawned = true;
        }
        public void Despawn(bool destroy = true)
        {
            if (IsSpawned && NetworkManager.Singleton && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && o == this)
                NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
        internal void Unspawned() => IsSpawned = false;
        void OnDestroy() { if (IsSpawned) Despawn(false); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject is var o && o && o.IsOwner;
        public bool IsSpawned => NetworkObject is var o && o && o.IsSpawned;
        public ulong NetworkObjectId => NetworkObject is var o && o ? o.NetworkObjectId : 0;
    }
}
