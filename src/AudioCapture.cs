using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Streplay;

/// <summary>
///     Patches UnityEngine.AudioSource with Harmony postfixes.
///     During recording every PlayOneShot/Play call is fed to the Recorder. During replay, game
///     sounds are counted instead; ReplayPlayer's own plays are marked with a flag and ignored.
/// </summary>
internal static class AudioCapture
{
    /// <summary>
    /// Clip names of game sounds heard during replay, capped at 64 entries so a long replay cannot
    /// grow it without bound.
    /// </summary>
    internal static readonly List<string> ReplayClips = new();

    /// <summary>> 0 while an RPC handler (TargetRpc etc.) is running on this thread.</summary>
    [System.ThreadStatic] internal static int RpcDepth;

    /// <summary>Game sounds started during replay playback.</summary>
    internal static int ReplayPlays;

    /// <summary>True while ReplayPlayer itself is starting a clip.</summary>
    internal static bool OwnPlay;

    public static void Install(Harmony harmony)
    {
        var t = typeof(AudioSource);
        // Each overload is looked up by exact parameter types; a missing one reaches Patch as null
        // and only that hook is skipped.
        Patch(harmony, t.GetMethod("PlayOneShot", [typeof(AudioClip), typeof(float)]), "PlayOneShotPostfix");
        Patch(harmony, t.GetMethod("Play", System.Type.EmptyTypes), "PlayPostfix");
        Patch(harmony, t.GetMethod("Play", [typeof(ulong)]), "PlayPostfix");
        Patch(harmony, t.GetMethod("PlayDelayed", [typeof(float)]), "PlayPostfix");
    }

    private static void Patch(Harmony harmony, System.Reflection.MethodInfo target, string postfix)
    {
        try
        {
            // Turns a missing overload into a logged warning instead of a null passed to Harmony.
            if (target == null) throw new System.MissingMethodException("AudioSource", postfix);
            harmony.Patch(target,
                postfix: new HarmonyMethod(typeof(AudioCapture).GetMethod(postfix,
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Could not hook AudioSource for sound capture: " + e.Message);
        }
    }

    private static void PlayOneShotPostfix(AudioSource __instance, AudioClip clip, float volumeScale) =>
        Observe(__instance, clip, volumeScale, false);

    /// <summary>
    /// Play, Play(ulong) and PlayDelayed share this postfix, which reads the clip from the source;
    /// volume is taken as 1.
    /// </summary>
    private static void PlayPostfix(AudioSource __instance) =>
        Observe(__instance, __instance != null ? __instance.clip : null, 1f, true);

    private static void Observe(AudioSource src, AudioClip clip, float volumeScale, bool fromPlay)
    {
        try
        {
            if (src == null || clip == null) return;

            // During replay nothing is forwarded to the Recorder, so replayed sounds are never
            // recorded again.
            if (ReplayPlayer.Active)
            {
                // Count game sounds played during replay (except our own) and remember their clip names.
                if (!OwnPlay && src.isActiveAndEnabled)
                {
                    ReplayPlays++;
                    if (ReplayClips.Count < 64) ReplayClips.Add(clip.name);
                }
                return;
            }

            var inst = Recorder.Instance;
            if (inst != null && inst.IsRecording)
                inst.OnSound(src, clip, volumeScale, fromPlay, RpcDepth > 0);
        }
        catch (System.Exception e)
        {
            // Logged at debug level because this runs on every sound; an exception must not escape
            // into the game's own Play call.
            Plugin.Log.LogDebug("Sound capture failed: " + e.Message);
        }
    }
}
