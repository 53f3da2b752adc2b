// Host-side start of the loader stand-in: what BepInEx's preloader and chainloader do when the game starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.StandIn;

public static class Loader
{
    /// <summary>Every log line so far, in the LogOutput.log format.</summary>
    public static IReadOnlyList<string> LogLines => LogSink.Snapshot();

    /// <summary>
    /// Sets the paths under gameRoot, opens BepInEx/LogOutput.log, forwards the engine's log, then loads every
    /// dll under BepInEx/plugins and puts each [BepInPlugin] class on its own GameObject.
    /// </summary>
    public static void Start(string gameRoot)
    {
        Paths.BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
        Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        LogSink.Open(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        UnityEngine.StandIn.Engine.Log += (level, message) => LogSink.Write(level, "Unity Log", message);
        var bepin = new ManualLogSource("BepInEx");

        var dlls = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            string file = dlls.FirstOrDefault(d => Path.GetFileNameWithoutExtension(d) == new AssemblyName(e.Name).Name);
            return file == null ? null : Assembly.LoadFrom(file);
        };

        foreach (string dll in dlls)
        {
            Assembly asm;
            try
            {
                // An assembly of that name already known to the process is used as it is, as Mono does in the game.
                try { asm = Assembly.Load(AssemblyName.GetAssemblyName(dll)); }
                catch (FileNotFoundException) { asm = Assembly.LoadFrom(dll); }
            }
            catch (Exception e) { bepin.LogError($"Could not load {dll}: {e.Message}"); continue; }

            foreach (var type in asm.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                bepin.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta };
                Chainloader.PluginInfos[meta.GUID] = info;
                var host = new GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                // AddComponent<T>() is the engine's one way in; its Awake runs inside.
                var add = typeof(GameObject).GetMethods().First(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition);
                info.Instance = (BaseUnityPlugin)add.MakeGenericMethod(type).Invoke(host, null);
            }
        }
        bepin.LogInfo("Chainloader startup complete");
    }
}
