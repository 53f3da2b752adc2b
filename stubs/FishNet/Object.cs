// Stand-in for FishNet's NetworkObject, NetworkBehaviour and NetworkTransform.
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>A networked object: its id, owner, prefab or scene identity.</summary>
    public class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; internal set; } = -1;
        public bool IsOwner { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public ushort PrefabId { get; internal set; }
        public ushort SpawnableCollectionId { get; internal set; }
        /// <summary>Identity of an object placed in a scene; 0 for prefab instances.</summary>
        internal ulong SceneId { get; set; }
        public bool IsSceneObject => SceneId != 0;
        /// <summary>The network object this one is nested under, if any.</summary>
        public NetworkObject ParentNetworkObject => transform.parent != null ? transform.parent.GetComponentInParent<NetworkObject>() : null;
    }

    /// <summary>A script on a networked object. Its RPCs end in generated RpcLogic___Name_hash methods.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        internal bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    }
}

namespace FishNet.Component.Transforming
{
    /// <summary>Marks a transform whose pose FishNet keeps in sync.</summary>
    public class NetworkTransform : MonoBehaviour { }
}
