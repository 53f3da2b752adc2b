// Engine stand-in for Time, Screen, Application, PlayerPrefs, SystemInfo, QualitySettings, Physics, colliders, AnimationCurve, Profiling.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    // The loop's own clock: each frame is Engine.Step of real time; game time steps by
    // captureDeltaTime when set, scaled by timeScale.
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1;
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate
        {
            set => captureDeltaTime = value > 0 ? 1f / value : 0;
        }
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Reset()
        {
            frameCount = 0; deltaTime = unscaledDeltaTime = unscaledTime = realtimeSinceStartup = 0;
            timeScale = 1; captureDeltaTime = 0; fixedDeltaTime = 0.02f;
        }

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = captureDeltaTime > 0 ? captureDeltaTime : Engine.Step;
            deltaTime = unscaledDeltaTime * timeScale;
            unscaledTime += unscaledDeltaTime;
            realtimeSinceStartup += Engine.Step;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, whereas Unity reports the real window or display resolution.
        /// </summary>
        internal static int w = 1920, h = 1080;
        public static int width => w;
        public static int height => h;
    }

    public static class Application
    {
        /// <summary>
        /// The value is fixed here, whereas Unity returns the version set in the project's player
        /// settings.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.builders.ContainsKey(levelName);
        /// <summary>Where the OS would open it, the stand-in prints it.</summary>
        public static void OpenURL(string url) { Engine.OpenedUrls.Add(url); Console.WriteLine("OpenURL " + url); }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// The values are held only in memory and are gone when the process ends, whereas Unity
        /// stores PlayerPrefs on disk.
        /// </summary>
        internal static readonly Dictionary<string, object> values = new();
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static float GetFloat(string key) => values.TryGetValue(key, out var v) && v is float f ? f : 0;
        public static string GetString(string key) => values.TryGetValue(key, out var v) && v is string s ? s : "";
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        public static bool supportsAsyncGPUReadback => true;
        /// <summary>
        /// This returns true for every format here, whereas Unity answers for the running hardware.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public enum ColorSpace { Linear = 1 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing => 0;
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    // No colliders: raycasts hit nothing and a simulation step moves nothing.
    public static class Physics
    {
        public static bool autoSimulation { get; set; } = true;
        public static void Simulate(float step) { }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => 0;
    }

    public struct RaycastHit
    {
        public Collider collider { get; }
        public float distance { get; }
    }

    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class CharacterController : Collider { }

    public enum RigidbodyInterpolation { None = 0 }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
    }

    public class AnimationCurve { }
}

namespace UnityEngine.Profiling
{
    // Only makes the namespace exist for the plugin's `using UnityEngine.Profiling;`.
    public static class ProfilerStandInMarker { }
}
