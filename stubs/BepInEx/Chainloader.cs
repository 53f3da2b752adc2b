// Stand-in for BepInEx's chainloader registry of loaded plugins (loader stand-in).
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
}
