// Stand-in for two namespaces the plugin imports without using anything from them (a graphics add-on and a modding library).
namespace Goodgulf.Graphics { public static class GraphicsAddOnMarker { } }
namespace ComputerysModdingUtilities { public static class ModdingUtilitiesMarker { } }
