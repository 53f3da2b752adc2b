/*
 * Finds out whether the STREPLAY_FFMPEG companion can be reached, and wraps its Encoder so that
 * callers pass it around only as an object. Installed must be checked first: the other methods
 * touch Encoder directly and will fail if the companion is absent.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using StreplayFfmpeg;

namespace Streplay
{
    /// <summary>Reaches STREPLAY_FFMPEG behind an uninlinable boundary, so it can be missing.</summary>
    internal static class FfmpegBridge
    {
        /// <summary>
        /// Null until Installed is first read, so the lookup and its log line happen only once.
        /// </summary>
        static bool? _installed;

        /// <summary>True when the STREPLAY_FFMPEG companion is loaded.</summary>
        public static bool Installed
        {
            get
            {
                if (!_installed.HasValue)
                {
                    // If the companion assembly cannot be loaded, calling BridgeVersion throws,
                    // and that counts as not installed, just as a version below 1 does.
                    try { _installed = BridgeVersion() >= 1; }
                    catch (Exception) { _installed = false; }
                    Plugin.Log.LogInfo(_installed.Value
                        ? "STREPLAY_FFMPEG found: renders go to video files"
                        : "STREPLAY_FFMPEG not installed: renders are PNG frames");
                }
                return _installed.Value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int BridgeVersion() { return Bridge.Version; }

        /// <summary>
        /// Callers hold the encoder as an object, so their own code never names the Encoder type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object Start(string exe, string args) { return new Encoder(exe, args); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Stream Input(object e) { return ((Encoder)e).Input; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasExited(object e) { return ((Encoder)e).HasExited; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LastLog(object e) { return ((Encoder)e).LastLog; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Finish(object e)
        {
            Encoder enc = (Encoder)e;
            // The encoder is disposed even when Finish throws.
            try { return enc.Finish(); }
            finally { enc.Dispose(); }
        }
    }
}
