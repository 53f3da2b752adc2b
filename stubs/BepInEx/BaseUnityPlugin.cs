// Stand-in for BepInEx's plugin base class, plugin attribute, plugin info and Paths (loader stand-in).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.Parse(Version);
    }

    internal string GUID { get; }
    internal string Name { get; }
    public Version Version { get; }
}

public sealed class PluginInfo
{
    public BaseUnityPlugin Instance { get; internal set; }
    public BepInPlugin Metadata { get; internal set; }
}

public static class Paths
{
    public static string PluginPath { get; internal set; }
    internal static string BepInExRootPath, ConfigPath;
}
