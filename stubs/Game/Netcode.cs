// Stand-in for Unity's Netcode: a NetworkObject is spawned with an id, and a NetworkObjectReference
// finds the spawned object again by that id. Only what the plug-in and the example call.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : Component
    {
        private static readonly Dictionary<ulong, NetworkObject> spawnedObjects = new Dictionary<ulong, NetworkObject>();

        public ulong NetworkObjectId { get; private set; }

        public void Spawn()
        {
            NetworkObjectId = (ulong)spawnedObjects.Count + 1;
            spawnedObjects[NetworkObjectId] = this;
        }

        internal static bool TryGetSpawned(ulong networkObjectId, out NetworkObject networkObject)
        {
            return spawnedObjects.TryGetValue(networkObjectId, out networkObject);
        }
    }

    public struct NetworkObjectReference
    {
        public NetworkObjectReference(NetworkObject networkObject)
        {
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public ulong NetworkObjectId { get; }

        // Answers false for an object that is not spawned (its id is 0).
        public bool TryGet(out NetworkObject networkObject)
        {
            return NetworkObject.TryGetSpawned(NetworkObjectId, out networkObject);
        }
    }
}
