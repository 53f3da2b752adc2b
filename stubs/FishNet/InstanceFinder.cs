// Stand-in for FishNet's InstanceFinder, plus placeholder types for the FishNet namespaces the plugin imports.
using System.Runtime.CompilerServices;
using FishNet.Managing;
using FishNet.Managing.Client;

// The game stand-in drives the client and the spawner through internal members.
[assembly: InternalsVisibleTo("Assembly-CSharp")]

namespace FishNet
{
    /// <summary>Finds the network manager and its client side.</summary>
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instance != null ? NetworkManager.Instance : null;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
    }
}

// Namespaces the plugin imports without using anything from them.
namespace FishNet.Broadcast { public static class BroadcastMarker { } }
namespace FishNet.Connection { public static class ConnectionMarker { } }
namespace FishNet.Transporting { public static class TransportMarker { } }
namespace FishNet.Component.Animating { public static class AnimatingMarker { } }
