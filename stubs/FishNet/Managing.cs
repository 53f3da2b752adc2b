// Stand-in for FishNet's NetworkManager, prefab collections and client side: start/stop, spawning, the Spawned registry.
using System.Collections.Generic;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Managing
{
    /// <summary>The network manager: the prefab collections and the client.</summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Instance;
        /// <summary>Collection 0 holds every registered prefab; filled before any manager exists.</summary>
        internal static readonly List<PrefabObjects> Collections = new() { new PrefabObjects() };
        internal readonly ClientManager ClientManager = new();

        private void Awake()
        {
            Instance = this;
            SceneManager.sceneLoaded += (scene, _) => { if (ClientManager.Started) ClientManager.Objects.SpawnScene(scene); };
        }

        /// <summary>Adds a prefab to collection 0 and gives it its prefab id.</summary>
        internal static void Register(NetworkObject prefab)
        {
            var list = Collections[0].Prefabs;
            prefab.PrefabId = (ushort)list.Count;
            prefab.SpawnableCollectionId = 0;
            list.Add(prefab);
        }

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects =>
            spawnableCollectionId < Collections.Count ? Collections[spawnableCollectionId] as T : null;
    }
}

namespace FishNet.Managing.Object
{
    /// <summary>A collection of spawnable prefabs, indexed by prefab id.</summary>
    public class PrefabObjects
    {
        internal readonly List<NetworkObject> Prefabs = new();
        internal PrefabObjects() { }
        public int GetObjectCount() => Prefabs.Count;
        public NetworkObject GetObject(bool asServer, int id) => Prefabs[id];
    }
}

namespace FishNet.Managing.Client
{
    /// <summary>The client connection: started or not, and the objects it sees.</summary>
    public sealed class ClientManager
    {
        public bool Started { get; private set; }
        public ClientObjects Objects { get; } = new();

        /// <summary>Connects: the scene objects of the active scene spawn (and those of scenes loaded later).</summary>
        internal void StartConnection()
        {
            if (Started) return;
            Started = true;
            Objects.SpawnScene(SceneManager.GetActiveScene());
        }

        /// <summary>Disconnects: everything spawned is despawned, prefab instances destroyed.</summary>
        internal void StopConnection()
        {
            if (!Started) return;
            Started = false;
            foreach (var nob in new List<NetworkObject>(Objects.Spawned.Values)) Objects.Despawn(nob);
        }
    }

    /// <summary>The objects spawned on this client, by object id.</summary>
    public sealed class ClientObjects
    {
        private readonly Dictionary<int, NetworkObject> _spawned = new();
        private int _nextId;

        /// <summary>Spawned objects; ones destroyed with their scene drop out.</summary>
        public Dictionary<int, NetworkObject> Spawned
        {
            get
            {
                List<int> dead = null;
                foreach (var kv in _spawned) if (kv.Value == null) (dead ??= new()).Add(kv.Key);
                if (dead != null) foreach (int id in dead) _spawned.Remove(id);
                return _spawned;
            }
        }

        private void Add(NetworkObject nob, bool owner)
        {
            nob.ObjectId = _nextId++;
            nob.IsOwner = owner;
            nob.IsSpawned = true;
            _spawned[nob.ObjectId] = nob;
        }

        /// <summary>Instantiates a registered prefab in the active scene and spawns it.</summary>
        internal NetworkObject Spawn(NetworkObject prefab, bool owner, Vector3 pos, Quaternion rot)
        {
            var go = UnityEngine.Object.Instantiate(prefab.gameObject);
            go.transform.SetPositionAndRotation(pos, rot);
            var nob = go.GetComponent<NetworkObject>();
            Add(nob, owner);
            return nob;
        }

        /// <summary>Spawns the scene objects (those with a scene id) of a loaded scene.</summary>
        internal void SpawnScene(Scene scene)
        {
            if (!scene.IsValid()) return;
            foreach (var root in scene.GetRootGameObjects())
                foreach (var nob in root.GetComponentsInChildren<NetworkObject>(true))
                    if (nob.IsSceneObject && !nob.IsSpawned) Add(nob, false);
        }

        /// <summary>Despawns an object: a prefab instance is destroyed, a scene object stays in its scene.</summary>
        internal void Despawn(NetworkObject nob)
        {
            if (nob == null) return;
            _spawned.Remove(nob.ObjectId);
            nob.IsSpawned = false;
            nob.IsOwner = false;
            if (nob.IsSceneObject) nob.ObjectId = -1;
            else UnityEngine.Object.Destroy(nob.gameObject);
        }
    }
}
