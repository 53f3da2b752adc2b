// Stand-in for Unity's Animator and its controller types (engine stand-in: parameters and per-layer state times, no poses).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public class AnimatorControllerParameter
    {
        public AnimatorControllerParameterType type { get; internal set; }
        public int nameHash { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    /// <summary>A controller: its parameters and, per layer, the full-path hashes of its states (the first is the default).</summary>
    public class RuntimeAnimatorController : Object
    {
        internal AnimatorControllerParameter[] parameters = [];
        internal int[][] layers = [];
        internal RuntimeAnimatorController() { }
    }

    /// <summary>Every state lasts one second: normalizedTime grows by dt * speed.</summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode;
        public bool applyRootMotion;
        public float speed = 1f;
        Values values;

        /// <summary>Parameter values and layer states; a copy left by Instantiate (another owner) is duplicated on first use.</summary>
        sealed class Values
        {
            public Animator Owner;
            public RuntimeAnimatorController Controller;
            public float[] Param, Time, Weight;
            public int[] State;

            public Values For(Animator a)
            {
                var v = (Values)MemberwiseClone();
                v.Owner = a;
                v.Param = (float[])Param.Clone(); v.Time = (float[])Time.Clone(); v.Weight = (float[])Weight.Clone(); v.State = (int[])State.Clone();
                return v;
            }
        }

        Values V
        {
            get
            {
                var c = runtimeAnimatorController;
                if (values != null && values.Controller == c) return values.Owner == this ? values : values = values.For(this);
                int n = c != null ? c.layers.Length : 0;
                return values = new Values
                {
                    Owner = this, Controller = c,
                    Param = new float[c != null ? c.parameters.Length : 0],
                    Time = new float[n],
                    Weight = Enumerable.Range(0, n).Select(i => i == 0 ? 1f : 0f).ToArray(),
                    State = Enumerable.Range(0, n).Select(i => c.layers[i].FirstOrDefault()).ToArray(),
                };
            }
        }

        /// <summary>Empty unless enabled on an active object with a controller.</summary>
        public AnimatorControllerParameter[] parameters =>
            isActiveAndEnabled && runtimeAnimatorController != null ? (AnimatorControllerParameter[])runtimeAnimatorController.parameters.Clone() : [];

        public bool isInitialized => runtimeAnimatorController != null && gameObject.activeInHierarchy;
        public int layerCount => V.State.Length;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new() { fullPathHash = V.State[layerIndex], normalizedTime = V.Time[layerIndex] };

        public float GetLayerWeight(int layerIndex) => V.Weight[layerIndex];
        public void SetLayerWeight(int layerIndex, float weight) => V.Weight[layerIndex] = weight;

        public float GetFloat(int id) => Get(id);
        public int GetInteger(int id) => (int)Get(id);
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetFloat(int id, float value) => Set(id, value);
        public void SetInteger(int id, int value) => Set(id, value);
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);

        int Index(int id) => runtimeAnimatorController != null ? Array.FindIndex(runtimeAnimatorController.parameters, p => p.nameHash == id) : -1;
        float Get(int id) { int i = Index(id); return i >= 0 ? V.Param[i] : 0f; }
        void Set(int id, float value) { int i = Index(id); if (i >= 0) V.Param[i] = value; }

        public bool HasState(int layerIndex, int stateID) =>
            runtimeAnimatorController != null && layerIndex >= 0 && layerIndex < runtimeAnimatorController.layers.Length
            && Array.IndexOf(runtimeAnimatorController.layers[layerIndex], stateID) >= 0;

        /// <summary>Layer -1: the first layer holding the state. Unknown states are ignored.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (layer < 0 && runtimeAnimatorController != null)
                layer = Array.FindIndex(runtimeAnimatorController.layers, l => Array.IndexOf(l, stateNameHash) >= 0);
            if (!HasState(layer, stateNameHash)) return;
            V.State[layer] = stateNameHash;
            V.Time[layer] = normalizedTime;
        }

        public void Update(float deltaTime)
        {
            var t = V.Time;
            for (int i = 0; i < t.Length; i++) t[i] += deltaTime * speed;
        }

        public static int StringToHash(string name) => Crc.Of(name);

        /// <summary>Advances every enabled animator with a controller in a loaded scene.</summary>
        internal static void UpdateAll(float dt)
        {
            foreach (var a in Resources.FindObjectsOfTypeAll<Animator>())
                if (a.isActiveAndEnabled && a.runtimeAnimatorController != null && a.gameObject.scene.IsValid()) a.Update(dt);
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Host API: animators for the game stand-in.</summary>
    public static class Animators
    {
        /// <summary>
        /// Gives the animator a new controller with these parameters and one layer whose only state is
        /// "Base Layer.Idle"; returns it so other animators can share it.
        /// </summary>
        public static RuntimeAnimatorController Setup(Animator a, params (string name, AnimatorControllerParameterType type)[] parameters)
        {
            var c = new RuntimeAnimatorController
            {
                name = a.name,
                parameters = parameters.Select(p => new AnimatorControllerParameter { type = p.type, nameHash = Animator.StringToHash(p.name) }).ToArray(),
                layers = [[Animator.StringToHash("Base Layer.Idle")]],
            };
            a.runtimeAnimatorController = c;
            return c;
        }
    }
}
