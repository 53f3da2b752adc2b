// Engine stand-in for Unity's SceneManagement (SceneManager, Scene, LoadSceneMode) and UnityAction.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    internal sealed class SceneData
    {
        internal readonly string name;
        internal readonly List<GameObject> roots = new();
        internal bool loaded = true;
        internal SceneData(string name) => this.name = name;
    }

    // default(Scene) is invalid; a scene stops being valid once unloaded.
    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) => this.data = data;
        public string name => data?.name;
        public bool IsValid() => data is { loaded: true };
        public int rootCount => data?.roots.Count ?? 0;
        /// <summary>
        /// The roots are returned here even for an unloaded scene, whereas Unity throws an
        /// ArgumentException when the scene is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? Array.Empty<GameObject>();
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new(Engine.active);

        // Applied at the end of the current frame.
        public static void LoadScene(string sceneName) => Engine.QueueLoad(sceneName);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            return Engine.QueueLoad(sceneName, op) ? op : null;
        }

        internal static void Clear() => sceneLoaded = null;

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode)
        {
            if (sceneLoaded == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in sceneLoaded.GetInvocationList())
                try { h(scene, mode); } catch (Exception e) { Engine.ReportException(e); }
        }
    }
}
