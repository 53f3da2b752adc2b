// Stand-in for Unity's Camera, GL, Graphics, renderers, materials, shaders and particle systems (engine stand-in: a render clears its target).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Depth = 3 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender, onPostRender;
        static Texture screen;

        public RenderTexture targetTexture;
        public float fieldOfView = 60f, depth, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public bool orthographic, allowHDR = true;
        /// <summary>What a render clears its target to (Depth keeps the colour).</summary>
        internal Color backgroundColor = new(0.19f, 0.3f, 0.47f, 0f);
        Matrix4x4 customProjection;
        bool hasCustomProjection;

        /// <summary>First enabled camera tagged MainCamera.</summary>
        public static Camera main => Live().FirstOrDefault(c => c.tag == "MainCamera");
        public static Camera[] allCameras => Live().ToArray();

        /// <summary>Enabled cameras on active objects in loaded scenes, by depth.</summary>
        static IEnumerable<Camera> Live() =>
            Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.isActiveAndEnabled && c.gameObject.scene.IsValid()).OrderBy(c => c.depth);

        /// <summary>The screen's colour buffer, sized like Screen.</summary>
        internal static Texture ScreenTarget
        {
            get
            {
                if (screen == null || screen.width != Screen.width || screen.height != Screen.height)
                    screen = new Texture(Screen.width, Screen.height, false) { name = "Screen" };
                return screen;
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Matrix4x4 projectionMatrix
        {
            get => hasCustomProjection ? customProjection : Projection();
            set { customProjection = value; hasCustomProjection = true; }
        }

        public void ResetProjectionMatrix() => hasCustomProjection = false;

        /// <summary>The aspect always follows the target's size, so there is nothing to reset.</summary>
        public void ResetAspect() { }

        Matrix4x4 Projection()
        {
            float a = (float)pixelWidth / Math.Max(1, pixelHeight), n = nearClipPlane, f = farClipPlane;
            var m = new Matrix4x4();
            if (orthographic)
            {
                m.m00 = 1f / (orthographicSize * a); m.m11 = 1f / orthographicSize;
                m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
            }
            else
            {
                float t = 1f / MathF.Tan(fieldOfView * MathF.PI / 360f);
                m.m00 = t / a; m.m11 = t;
                m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n); m.m32 = -1f;
            }
            return m;
        }

        /// <summary>Through projectionMatrix: x, y in 0..1 across the view (y up), z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var m = projectionMatrix;
            float z = -p.z, cw = m.m30 * p.x + m.m31 * p.y + m.m32 * z + m.m33;
            float cx = m.m00 * p.x + m.m01 * p.y + m.m02 * z + m.m03, cy = m.m10 * p.x + m.m11 * p.y + m.m12 * z + m.m13;
            return new Vector3(cx / cw * 0.5f + 0.5f, cy / cw * 0.5f + 0.5f, p.z);
        }

        /// <summary>Every camera setting, the target texture included, then the other camera's pose and layer.</summary>
        public void CopyFrom(Camera other)
        {
            foreach (var f in typeof(Camera).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(this, f.GetValue(other));
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        public void Render()
        {
            Raise(onPreRender);
            if (clearFlags < CameraClearFlags.Depth) (targetTexture != null ? targetTexture : ScreenTarget).Fill(backgroundColor);
            Raise(onPostRender);
        }

        void Raise(CameraCallback callback)
        {
            try { callback?.Invoke(this); }
            catch (Exception e) { StandIn.Engine.ReportException(e); }
        }

        internal static void RenderAll()
        {
            foreach (var c in Live().ToList()) c.Render();
        }
    }

    public static class GL
    {
        public static bool invertCulling;

        /// <summary>Clears RenderTexture.active, or the screen.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor) (RenderTexture.active != null ? RenderTexture.active : Camera.ScreenTarget).Fill(backgroundColor);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest (the screen when null), scaled to its size; dest becomes active.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            Texture.Draw(source, dest != null ? dest : Camera.ScreenTarget);
            RenderTexture.active = dest;
        }

        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) => buffer.Run();
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        /// <summary>Property blocks by material index; replaced, never changed in place (clones share it).</summary>
        Dictionary<int, Dictionary<int, object>> blocks = new();

        /// <summary>A unit cube at the transform, scaled by its world scale.</summary>
        public Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.values = blocks.TryGetValue(materialIndex, out var v) ? new(v) : new();

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            blocks = new(blocks) { [materialIndex] = new(properties.values) };
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new();
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();

        Shader() { }

        public bool isSupported => true;

        public static int PropertyToID(string name) => Crc.Of(name);

        /// <summary>One shader per name, made on first use.</summary>
        internal static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Simulated time only; every system lives 2 s.</summary>
    public sealed class ParticleSystem : Component
    {
        const float Duration = 2f;
        float time;

        ParticleSystem[] With(bool children) => children ? GetComponentsInChildren<ParticleSystem>(true) : [this];

        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var p in With(withChildren)) p.time = restart ? t : p.time + t;
        }

        public bool IsAlive(bool withChildren) => With(withChildren).Any(p => p.time < Duration);

        /// <summary>A finished system starts over.</summary>
        public void Play(bool withChildren)
        {
            foreach (var p in With(withChildren)) if (p.time >= Duration) p.time = 0f;
        }
    }
}
