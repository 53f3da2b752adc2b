using System;
using System.Linq;
using System.Reflection;
using FishNet.Object;
using HarmonyLib;

namespace Streplay;

/// <summary>
///     Patches the game's RPC logic methods (FishNet's generated <c>RpcLogic___&lt;Name&gt;_&lt;hash&gt;</c>)
///     so every RPC that runs is recorded, and sounds played inside one carry the in-RPC flag.
///     The allow and deny lists only filter playback; every RPC is recorded here.
/// </summary>
internal static class RpcCapture
{
    private const string Prefix = "RpcLogic___";

    public static void Install(Harmony harmony)
    {
        var pre = new HarmonyMethod(typeof(RpcCapture).GetMethod(nameof(Enter), BindingFlags.Static | BindingFlags.NonPublic));
        var post = new HarmonyMethod(typeof(RpcCapture).GetMethod(nameof(Ran), BindingFlags.Static | BindingFlags.NonPublic));
        var fin = new HarmonyMethod(typeof(RpcCapture).GetMethod(nameof(Leave), BindingFlags.Static | BindingFlags.NonPublic));

        var asm = typeof(FirstPersonController).Assembly;
        Type[] types;
        // If some types fail to load, the ones that did load are still scanned.
        try { types = asm.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

        int n = 0;
        foreach (var t in types.Where(t => typeof(NetworkBehaviour).IsAssignableFrom(t)))
        {
            // DeclaredOnly, so a logic method inherited by a subclass is patched once, on its base.
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (!m.Name.StartsWith(Prefix, StringComparison.Ordinal) || m.IsAbstract || m.ContainsGenericParameters) continue;
                // One failing hook is logged and skipped, so the others stay in place.
                try { harmony.Patch(m, prefix: pre, postfix: post, finalizer: fin); n++; }
                catch (Exception e) { Plugin.Log.LogWarning($"Effect capture: couldn't hook {t.Name}.{m.Name}: {e.Message}"); }
            }
        }
        Plugin.Log.LogInfo($"Effect capture on {n} RPCs");
    }

    /// <summary>"RpcLogic___ExplodeForAll_2932883" gives "ExplodeForAll": the part between the prefix and the last '_'.</summary>
    private static string RpcName(string method)
    {
        int end = method.LastIndexOf('_');
        return end > Prefix.Length ? method.Substring(Prefix.Length, end - Prefix.Length) : method.Substring(Prefix.Length);
    }

    private static void Enter() => AudioCapture.RpcDepth++;

    /// <summary>
    /// Runs only when the handler returned normally, still inside it as far as RpcDepth goes, so the
    /// record is written after the sounds the handler played.
    /// </summary>
    private static void Ran(object __instance, object[] __args, MethodBase __originalMethod)
    {
        try
        {
            Recorder.Instance?.OnRpc(__instance as NetworkBehaviour, RpcName(__originalMethod.Name), __args);
        }
        catch (Exception e)
        {
            // Logged at debug level because this runs on every RPC; an exception must not escape
            // into the game's own handler.
            Plugin.Log.LogDebug("RPC capture failed: " + e.Message);
        }
    }

    /// <summary>Runs whether or not the handler threw, so RpcDepth stays balanced; the exception goes on as it was.</summary>
    private static void Leave() => AudioCapture.RpcDepth--;
}
