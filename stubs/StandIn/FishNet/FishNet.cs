// Stand-in for FishNet, the networking library the game runs on (IL2CPP names Il2CppFishNet.*); not
// FishNet's code. The game always runs here as host: the server and the local client are one
// process, so spawning a NetworkObject initializes it for both at once and runs OnStartServer, then
// OnStartClient, on every NetworkBehaviour under it. A spawned object must come from a registered
// prefab collection, as FishNet requires before it lets clients instantiate it.
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppFishNet
{
    /// <summary>
    /// Mimics FishNet's host-side object lifecycle. InstanceFinder reaches the one NetworkManager
    /// set in Awake, whose ServerManager must be started before Spawn. Spawn accepts a non-scene
    /// object only when its SpawnableCollectionId and PrefabId, stamped by InitializePrefabRange,
    /// point into a collection made through GetPrefabObjects.
    /// </summary>
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instance;

        public static ServerManager ServerManager => NetworkManager.Instance?.ServerManager;
    }
}

namespace Il2CppFishNet.Connection
{
    public sealed class NetworkConnection : Il2CppSystem.Object
    {
    }
}

namespace Il2CppFishNet.Object
{
    public enum DespawnType : byte
    {
        Destroy,
        Pool,
    }

    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private bool spawned, serverInitialized, clientInitialized;
        internal bool IsSceneObject = true, IsNetworked = true, IsGlobal;
        internal DespawnType DefaultDespawnType;
        internal int PrefabId = -1;

        public bool IsSpawned => spawned;
        public bool IsServerInitialized => serverInitialized;
        public bool IsClientInitialized => clientInitialized;
        public NetworkObject ParentNetworkObject { get; set; }
        public NetworkObject RuntimeParentNetworkObject { get; set; }
        public Transform RuntimeParentTransform { get; set; }
        public bool IsNested { get; set; }
        public byte ComponentIndex { get; set; }
        public ushort SpawnableCollectionId { get; internal set; }

        public void ClearRuntimeSceneObject() => IsSceneObject = false;

        public void SetIsNetworked(bool value) => IsNetworked = value;

        public void SetIsGlobal(bool value) => IsGlobal = value;

        public void SetDefaultDespawnType(DespawnType despawnType) => DefaultDespawnType = despawnType;

        internal void Start()
        {
            spawned = serverInitialized = true;
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnStartServer();
            clientInitialized = true;
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnStartClient();
        }

        internal void Stop()
        {
            spawned = serverInitialized = clientInitialized = false;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        public bool IsServerInitialized => NetworkObject is { IsServerInitialized: true };

        public bool IsClientInitialized => NetworkObject is { IsClientInitialized: true };

        internal protected virtual void OnStartServer() { }

        internal protected virtual void OnStartClient() { }
    }
}

namespace Il2CppFishNet.Managing
{
    public sealed class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Instance;

        public readonly Il2CppSystem.Collections.Generic.Dictionary<ushort, PrefabObjects> _runtimeSpawnablePrefabs = new();

        public ServerManager ServerManager { get; private set; }

        internal protected override void Awake()
        {
            Instance = this;
            ServerManager = new ServerManager(this);
        }

        internal protected override void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>The collection registered under the id, created and registered first when asked.</summary>
        public PrefabObjects GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects, new()
        {
            if (_runtimeSpawnablePrefabs.TryGetValue(spawnableCollectionId, out var existing)) return existing;
            if (!createIfMissing) return null;
            var created = ScriptableObject.CreateInstance<T>();
            created.CollectionId = spawnableCollectionId;
            _runtimeSpawnablePrefabs[spawnableCollectionId] = created;
            return created;
        }

        public void RemoveSpawnableCollection(ushort spawnableCollectionId) => _runtimeSpawnablePrefabs.Remove(spawnableCollectionId);
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public sealed class ServerManager : Il2CppSystem.Object
    {
        private readonly NetworkManager manager;

        internal ServerManager(NetworkManager manager) => this.manager = manager;

        public bool Started { get; private set; }

        public void StartConnection() => Started = true;

        public void StopConnection() => Started = false;

        /// <summary>
        /// Spawns a scene object, or an instance of a prefab registered in a spawnable collection.
        /// Example: an instance whose SpawnableCollectionId names no registered collection is refused.
        /// </summary>
        public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection = null)
        {
            // This stub throws when the server is not started or the object is already spawned,
            // unlike FishNet, which logs a warning and returns.
            if (!Started) throw new InvalidOperationException("The server is not started.");
            if (networkObject == null || networkObject.IsSpawned) throw new InvalidOperationException("Only an unspawned NetworkObject can be spawned.");
            if (!networkObject.IsSceneObject &&
                (!manager._runtimeSpawnablePrefabs.TryGetValue(networkObject.SpawnableCollectionId, out var collection) ||
                 !collection.Contains(networkObject.PrefabId)))
                throw new InvalidOperationException($"{networkObject.name} is not a registered prefab.");
            // The owner connection is ignored in this stub, whereas FishNet makes that connection
            // the spawned object's owner.
            networkObject.Start();
        }

        public void Despawn(NetworkObject networkObject, Il2CppSystem.Nullable<DespawnType> despawnType)
        {
            if (networkObject == null || !networkObject.IsSpawned) return;
            networkObject.Stop();
            var type = despawnType.HasValue ? despawnType.Value : networkObject.DefaultDespawnType;
            if (type == DespawnType.Destroy) UnityEngine.Object.Destroy(networkObject.gameObject);
            else networkObject.gameObject.SetActive(false);
        }
    }
}

namespace Il2CppFishNet.Managing.Object
{
    public abstract class PrefabObjects : ScriptableObject
    {
        internal ushort CollectionId;

        internal abstract bool Contains(int prefabId);
    }

    public sealed class SinglePrefabObjects : PrefabObjects
    {
        private readonly List<NetworkObject> prefabs = new();

        public void AddObject(NetworkObject networkObject, bool checkForDuplicates)
        {
            if (networkObject == null || (checkForDuplicates && prefabs.Contains(networkObject))) return;
            prefabs.Add(networkObject);
        }

        /// <summary>Numbers the prefabs from startIndex on and stamps them with this collection's id.</summary>
        public void InitializePrefabRange(int startIndex)
        {
            for (var index = startIndex; index < prefabs.Count; index++)
            {
                prefabs[index].PrefabId = index;
                prefabs[index].SpawnableCollectionId = CollectionId;
            }
        }

        public int GetObjectCount() => prefabs.Count;

        internal override bool Contains(int prefabId) => prefabId >= 0 && prefabId < prefabs.Count && prefabs[prefabId] != null;
    }
}
