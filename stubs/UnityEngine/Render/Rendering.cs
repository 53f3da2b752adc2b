// Stand-in for UnityEngine.Rendering (CommandBuffer, AsyncGPUReadback) and Post-processing v2 (engine stand-in: blits run on the CPU pixel buffers).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    /// <summary>Recorded commands, run by Graphics.ExecuteCommandBuffer.</summary>
    public class CommandBuffer
    {
        internal readonly List<Action> commands = new();
        public string name { get; set; }
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        internal void Run() { foreach (var c in commands) c(); }
    }

    public struct RenderTargetIdentifier
    {
        internal Texture texture;
        public static implicit operator RenderTargetIdentifier(Texture tex) => new() { texture = tex };
    }

    /// <summary>A finished readback: 8-bit RGBA, rows from the bottom.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        /// <summary>
        /// Always true here, because Request reads the pixels at once; in Unity a request completes
        /// on a later frame, and done stays false until then.
        /// </summary>
        public bool done => true;
        public bool hasError => data == null;
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>() where T : struct => NativeArray<T>.Over(data);
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Reads the pixels at once (RGBA32 whatever the format asked).</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var r = new AsyncGPUReadbackRequest { data = src != null ? src.Rgba() : null };
            // The callback runs before Request returns, with the finished request, whereas Unity
            // calls it later, once the GPU readback completes.
            callback?.Invoke(r);
            return r;
        }

        /// <summary>
        /// Empty: no request is ever left pending here, while Unity's call blocks until all
        /// outstanding readbacks finish.
        /// </summary>
        public static void WaitAllRequests() { }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class FloatParameter { public float value; }
    public sealed class BoolParameter { public bool value; }

    public class PostProcessEffectSettings : Object
    {
        public BoolParameter enabled = new() { value = true };
    }

    public sealed class LensDistortion : PostProcessEffectSettings { public FloatParameter intensity = new(); }
    public sealed class ColorGrading : PostProcessEffectSettings { public FloatParameter saturation = new(); }
    public sealed class MotionBlur : PostProcessEffectSettings { }

    public sealed class PostProcessProfile : Object
    {
        internal readonly List<PostProcessEffectSettings> settings = new();

        public T AddSettings<T>() where T : PostProcessEffectSettings, new()
        {
            var s = new T { name = typeof(T).Name };
            settings.Add(s);
            return s;
        }

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = settings.OfType<T>().FirstOrDefault();
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority, weight = 1f;
        public PostProcessProfile sharedProfile;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None }
        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode;
        /// <summary>The package's resources, as a layer set up in the editor has them.</summary>
        internal PostProcessResources m_Resources = PostProcessResources.Shared;
        public void Init(PostProcessResources resources) => m_Resources = resources;
    }

    public sealed class PostProcessResources : Object
    {
        static PostProcessResources shared;
        internal static PostProcessResources Shared => shared != null ? shared : shared = new() { name = "PostProcessResources" };
        public sealed class Shaders { public Shader texture2dLerp = Shader.Find("Hidden/PostProcessing/Texture2DLerp"); }
        public Shaders shaders = new();
    }

    public sealed class PropertySheet
    {
        internal PropertySheet() { }
        public MaterialPropertyBlock properties { get; } = new();
    }

    public sealed class PropertySheetFactory
    {
        readonly Dictionary<Shader, PropertySheet> sheets = new();

        public PropertySheet Get(Shader shader)
        {
            if (!sheets.TryGetValue(shader, out var s)) sheets[shader] = s = new PropertySheet();
            return s;
        }

        public void Release() => sheets.Clear();
    }

    public static class RuntimeUtilities
    {
        static readonly int ToId = Shader.PropertyToID("_To"), InterpId = Shader.PropertyToID("_Interp");

        /// <summary>
        /// Records a pass that writes lerp(source, _To, _Interp) to destination when the sheet sets _To
        /// (the texture lerp shader), else a copy of source. Properties are taken when recorded.
        /// </summary>
        public static void BlitFullscreenTriangle(CommandBuffer cmd, RenderTargetIdentifier source, RenderTargetIdentifier destination, PropertySheet propertySheet, int pass)
        {
            var p = propertySheet.properties.values;
            var to = p.TryGetValue(ToId, out var t) ? t as Texture : null;
            float k = p.TryGetValue(InterpId, out var f) && f is float v ? v : 1f;
            cmd.commands.Add(() => Texture.Draw(source.texture, destination.texture, to, k));
        }
    }
}
