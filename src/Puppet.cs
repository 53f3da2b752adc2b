/*
 * Replay objects are rebuilt from recorded prefab info. PuppetFactory clones a networked prefab
 * while it is inactive, turns off its gameplay scripts, physics, cameras and listeners, and
 * dresses it with cosmetics and outline settings. Puppet then resolves the recorded child,
 * animator, viewmodel and bone paths on that clone to live components so playback can write into
 * them. Bind and ApplyCosmetics both read Info and Go, so those two fields must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;

namespace Streplay
{
    /// <summary>
    /// Each array that Bind fills is parallel to its recorded path list, so index i always refers
    /// to path i; a null entry means that path did not resolve on this clone.
    /// </summary>
    internal sealed class Puppet
    {
        public ObjectInfo Info;
        public GameObject Go;
        public bool Owned;

        public Transform[] Children;
        public Animator[] Anims;
        public AnimatorControllerParameter[][] AnimParams;
        /// <summary>
        /// Bind treats Vm[0] as the first-person root: it gathers VmDrivers under it and leaves
        /// animators inside it enabled.
        /// </summary>
        public Transform[] Vm = Array.Empty<Transform>();
        public Behaviour[] VmDrivers = Array.Empty<Behaviour>();
        public readonly List<GameObject> VmActivated = new List<GameObject>();
        public Transform[] Bones = Array.Empty<Transform>();
        public Rigidbody[] Bodies = Array.Empty<Rigidbody>();
        public PlayerHealth Health;
        public Quaternion PovRot = Quaternion.identity;
        public int HeldRight = -1;
        public int HeldLeft = -1;
        public PlayerPickup Pickup;
        public Transform[] HandPoints = Array.Empty<Transform>();
        public GameObject HatRoot;
        public GameObject HatPrefab;
        public bool Seen;
        public bool VmShown;
        public ObjState CurState, NextState;
        public float CurAlpha;
        public Vector3 PovPos;

        /// <summary>
        /// False when the object has no player info.
        /// </summary>
        public bool IsLocalPlayer => Info.Player != null && Info.Player.IsLocal;
        public string DisplayName
        {
            get
            {
                // The player name wins unless it is null or empty, in which case the object name
                // is used instead.
                string nm = Info.Player != null && !string.IsNullOrEmpty(Info.Player.Name) ? Info.Player.Name : Info.Name;
                // The lazy pattern strips every angle-bracket tag, so "<b>Ann</b>" becomes "Ann".
                return Regex.Replace(nm, "<.*?>", "");
            }
        }

        /// <summary>
        /// Reflection lookup by name; if the field does not exist this is null, and FindHandPoints
        /// then returns an empty array through its null-conditional access.
        /// </summary>
        private static readonly FieldInfo F_OnlinePositions = AccessTools.Field(typeof(PlayerPickup), "OnlinePositions");

        /// <summary>
        /// Resolves paths relative to the clone root, where an empty path means the root itself.
        /// Animators are frozen with speed 0 and set to always animate, so they neither advance on
        /// their own nor stop updating when off-screen. Root motion is turned off so they cannot
        /// move the transform.
        /// </summary>
        public void Bind()
        {
            var root = Go.transform;
            Children = Info.ChildPaths.Select(p => string.IsNullOrEmpty(p) ? root : root.Find(p)).ToArray();
            Anims = Info.AnimPaths.Select(p =>
            {
                var t = string.IsNullOrEmpty(p) ? root : root.Find(p);
                return t == null ? null : t.GetComponent<Animator>();
            }).ToArray();
            // Parameters are read only when a controller is assigned; otherwise the entry stays
            // null and keeps its index.
            AnimParams = Anims.Select(a => a != null && a.runtimeAnimatorController != null ? a.parameters : null).ToArray();
            foreach (var a in Anims)
            {
                if (a == null) continue;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                a.applyRootMotion = false;
                a.speed = 0f;
            }

            Vm = Info.VmPaths.Select(p => string.IsNullOrEmpty(p) ? root : root.Find(p)).ToArray();
            if (Vm.Length > 0 && Vm[0] != null)
            {
                // The search includes inactive children. It collects every Animator plus any
                // MonoBehaviour whose namespace starts with the Animation Rigging prefix, all as
                // Behaviours so they can be toggled together.
                VmDrivers = Vm[0].GetComponentsInChildren<Animator>(true).Cast<Behaviour>()
                    .Concat(Vm[0].GetComponentsInChildren<MonoBehaviour>(true)
                        .Where(m => m != null && m.GetType().Namespace != null && m.GetType().Namespace.StartsWith("UnityEngine.Animations.Rigging", StringComparison.Ordinal)))
                    .ToArray();
            }
            Bones = Info.BonePaths.Select(p => root.Find(p)).ToArray();

            // Only the first non-null bone is tested. Any animator that is an ancestor of it is
            // disabled so it cannot overwrite bone poses. Animators under the first-person root
            // are skipped and keep running.
            if (Bones.Length > 0)
            {
                var firstBone = Bones.FirstOrDefault(b => b != null);
                Transform firstPerson = Vm.Length > 0 ? Vm[0] : null;
                for (int i = 0; i < Anims.Length; i++)
                {
                    var a = Anims[i];
                    if (a == null || firstBone == null) continue;
                    if (firstBone.IsChildOf(a.transform))
                    {
                        if (firstPerson != null && a.transform.IsChildOf(firstPerson)) continue;
                        a.enabled = false;
                    }
                }
            }

            Health = Go.GetComponent<PlayerHealth>();
            Pickup = Go.GetComponent<PlayerPickup>();
            HandPoints = FindHandPoints(Pickup);
        }

        /// <summary>
        /// The public pickup array is used when it is non-empty. Otherwise it falls back to
        /// ItemPosition children of the private holder object, first searching only active children
        /// and then inactive ones if none are found. Each item maps to its SetItemPosition
        /// reference transform when that is set, or to its own transform.
        /// </summary>
        private static Transform[] FindHandPoints(PlayerPickup pickup)
        {
            if (pickup == null) return Array.Empty<Transform>();
            if (pickup.pickupPositionOnline != null && pickup.pickupPositionOnline.Length > 0)
                return pickup.pickupPositionOnline;
            var holder = F_OnlinePositions?.GetValue(pickup) as GameObject;
            if (holder == null) return Array.Empty<Transform>();
            var items = holder.GetComponentsInChildren<ItemPosition>();
            if (items.Length == 0) items = holder.GetComponentsInChildren<ItemPosition>(true);
            return items.Select(p =>
            {
                var sp = p.GetComponent<SetItemPosition>();
                return sp != null && sp.reference != null ? sp.reference.transform : p.transform;
            }).ToArray();
        }
    }

    internal static class PuppetFactory
    {
        /// <summary>
        /// Scripts from these assemblies count as gameplay logic, which Neutralize switches off.
        /// </summary>
        private static readonly HashSet<string> LogicAssemblies = new HashSet<string>
        {
            "Assembly-CSharp", "Assembly-CSharp-firstpass",
            "FishNet.Runtime", "Heathen.Core", "Heathen.Steamworks", "Heathen.PhysKit",
            "LambdaTheDev.NetworkAudioSync", "LambdaTheDev.NetworkAudioSync.FishNet",
            "GrabbitAssembly", "com.rlabrecque.steamworks.net"
        };
        private static readonly FieldInfo F_DisableForEnemy = AccessTools.Field(typeof(PlayerSetup), "componentsToDisableForEnemy");
        private static readonly FieldInfo F_GoDisableForEnemy = AccessTools.Field(typeof(PlayerSetup), "gameObjectToDisableForEnemy");
        private static readonly FieldInfo F_SetupGraphics = AccessTools.Field(typeof(PlayerSetup), "graphics");
        private static readonly FieldInfo F_SetupCameras = AccessTools.Field(typeof(PlayerSetup), "cameras");
        private static readonly FieldInfo F_KillCam = AccessTools.Field(typeof(PlayerHealth), "killCamScript");
        internal static readonly FieldInfo F_SpawnedRagdoll = AccessTools.Field(typeof(PlayerHealth), "spawnedRagdoll");
        /// <summary>
        /// Simple type names, compared without namespace. A prefab containing any of them is never
        /// cloned.
        /// </summary>
        private static readonly HashSet<string> SessionTypes = new HashSet<string>
        {
            "ClientInstance", "PlayerManager", "GameManager", "ScoreManager", "SceneMotor", "RoundManager",
            "SteamLobby", "LobbyController", "MatchLogs", "TimerManager", "SpawnerManager", "PauseManager",
            "CompetitiveScore", "ProgressManager", "MapsManager", "SoundManager"
        };

        internal static bool IsSessionObject(GameObject go)
        {
            // Scans every depth, including inactive children, and returns on the first match.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && SessionTypes.Contains(mb.GetType().Name)) return true;
            return false;
        }

        /// <summary>
        /// A script is logic only if all of these hold: its assembly is listed, its namespace is
        /// not UnityStandardAssets, and it is not named in the comma-separated keep setting. Each
        /// setting entry is trimmed, so "PlayerSetup, Foo" keeps both PlayerSetup and Foo enabled.
        /// </summary>
        internal static bool IsLogicScript(MonoBehaviour mb)
        {
            if (mb == null) return false;
            var t = mb.GetType();
            if (!LogicAssemblies.Contains(t.Assembly.GetName().Name)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("UnityStandardAssets", StringComparison.Ordinal))
                return false;
            string keep = Plugin.KeepEnabledScripts.Value;
            if (keep.Split(',').Any(s => s.Trim() == t.Name)) return false;
            return true;
        }

        /// <summary>
        /// Pass null for keepCamera to disable every AudioListener and every camera that lacks a
        /// render texture. Cameras that render into a texture stay enabled either way.
        /// </summary>
        internal static void Neutralize(GameObject go, Camera keepCamera)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (IsLogicScript(mb)) mb.enabled = false;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                // Kinematic bodies with no interpolation follow transforms written by playback
                // instead of simulating.
                rb.isKinematic = true;
                rb.interpolation = RigidbodyInterpolation.None;
            }
            foreach (var cc in go.GetComponentsInChildren<CharacterController>(true)) cc.enabled = false;
            foreach (var cam in go.GetComponentsInChildren<Camera>(true))
                if (cam != keepCamera && cam.targetTexture == null) cam.enabled = false;
            foreach (var l in go.GetComponentsInChildren<AudioListener>(true))
                if (keepCamera == null || l.gameObject != keepCamera.gameObject) l.enabled = false;
        }

        /// <summary>
        /// Applies the prefab's own enemy-view lists through reflection. Each list is skipped when
        /// its field is missing or holds a different type, and null entries are ignored.
        /// </summary>
        internal static void SetupAsRemotePlayer(GameObject go, KillCam sceneKillCam)
        {
            var ps = go.GetComponent<PlayerSetup>();
            if (ps != null)
            {
                var components = F_DisableForEnemy?.GetValue(ps) as Behaviour[];
                if (components != null) foreach (var b in components) if (b != null) b.enabled = false;
                var gos = F_GoDisableForEnemy?.GetValue(ps) as GameObject[];
                if (gos != null) foreach (var g in gos) if (g != null) g.SetActive(false);
                var cams = F_SetupCameras?.GetValue(ps) as Camera[];
                if (cams != null) foreach (var c in cams) if (c != null) c.enabled = false;
                var graphics = F_SetupGraphics?.GetValue(ps) as GameObject;
                if (graphics != null)
                    graphics.transform.localPosition = new Vector3(0f, -0.2f, 0f);
            }

            var ph = go.GetComponent<PlayerHealth>();
            // The scene kill cam is assigned only when the private field's type accepts that
            // instance, which prevents SetValue from throwing.
            if (ph != null && sceneKillCam != null && F_KillCam != null && F_KillCam.FieldType.IsInstanceOfType(sceneKillCam))
                F_KillCam.SetValue(ph, sceneKillCam);
        }

        private static readonly FieldInfo F_DisableForMe = AccessTools.Field(typeof(PlayerSetup), "gameObjectsToDisableForMe");
        private static readonly int P_OutlineWidth = Shader.PropertyToID("_ASEOutlineWidth");
        private static readonly int P_OutlineColor = Shader.PropertyToID("_ASEOutlineColor");
        private static MaterialPropertyBlock _block;
        internal static readonly HashSet<string> LoggedCosmetics = new HashSet<string>();

        /// <summary>
        /// Returns quietly when there is no cosmetics data or PlayerSetup, and logs a warning when
        /// the manager is missing. Each cosmetic index is range-checked against its manager array,
        /// so Mat = 3 with only two materials skips the suit.
        /// </summary>
        internal static void ApplyCosmetics(Puppet p)
        {
            var c = p.Info.Cosmetics;
            var ps = p.Go.GetComponent<PlayerSetup>();
            var cm = CosmeticsManager.Instance;
            if (c == null || ps == null) return;
            if (cm == null) { Plugin.Log.LogWarning("CosmeticsManager not available; player skins are skipped"); return; }
            var done = new List<string>();

            if (c.Mat >= 0 && cm.mats != null && c.Mat < cm.mats.Length && cm.mats[c.Mat] != null)
            {
                ps.mat = c.Mat;
                ps.normalMat = cm.mats[c.Mat];
                foreach (var go in ps.meshesToChange ?? Array.Empty<GameObject>())
                {
                    var smr = go != null ? go.GetComponent<SkinnedMeshRenderer>() : null;
                    if (smr != null) smr.material = cm.mats[c.Mat];
                }
                // First-person arm suits change only when the arms array has an entry at the same
                // index as the body material.
                if (cm.fparmsMats != null && c.Mat < cm.fparmsMats.Length && cm.fparmsMats[c.Mat] != null)
                    foreach (var go in ps.fpArmsSuits ?? Array.Empty<GameObject>())
                    {
                        var smr = go != null ? go.GetComponent<SkinnedMeshRenderer>() : null;
                        if (smr != null) smr.material = cm.fparmsMats[c.Mat];
                    }
                done.Add("suit " + cm.mats[c.Mat].name);
            }

            var anchor = ps.hatToWearPosition;
            // Without a hat anchor the method stops here, so no cigarette, hat or summary log is
            // produced.
            if (anchor == null) return;
            p.HatRoot = anchor.gameObject;

            if (c.Cig >= 0 && cm.cigs != null && c.Cig < cm.cigs.Length && cm.cigs[c.Cig] != null)
            {
                // A layer of -1 keeps the prefab's own layer, while hats are forced onto layer 18.
                Wear(cm.cigs[c.Cig], anchor, -1);
                done.Add("cig " + cm.cigs[c.Cig].name);
            }
            if (!string.IsNullOrEmpty(c.Hat))
            {
                var proto = cm.hats != null
                    ? cm.hats.FirstOrDefault(h => h != null && h.name == c.Hat)
                    : null;
                if (proto != null)
                {
                    Wear(proto, anchor, 18);
                    p.HatPrefab = proto;
                    done.Add("hat " + proto.name);
                }
                else
                    Plugin.Log.LogWarning($"Hat '{c.Hat}' not found in CosmeticsManager");
            }

            string msg = $"Cosmetics for {p.DisplayName}: " + (done.Count > 0 ? string.Join(", ", done) : "none");
            // Add returns false for a message already seen, so each distinct summary is logged
            // once. This set is never cleared here.
            if (LoggedCosmetics.Add(msg)) Plugin.Log.LogDebug(msg);
        }

        /// <summary>
        /// Writes width and color into a property block on sub-material 0 of each renderer, so
        /// shared materials are left unchanged. GetPropertyBlock first refills the shared block
        /// from that renderer, so values from the previous renderer do not carry over.
        /// </summary>
        internal static void ApplyOutline(Puppet p, bool on)
        {
            var ps = p.Go != null ? p.Go.GetComponent<PlayerSetup>() : null;
            if (ps == null || !(F_DisableForMe?.GetValue(ps) is GameObject[] holders)) return;
            // The stored multiplier is clamped to 0..1; without a stored value the handler default
            // is used.
            float mult = PlayerPrefs.HasKey("OutlineWidthMultiplier")
                ? Mathf.Clamp01(PlayerPrefs.GetFloat("OutlineWidthMultiplier"))
                : OutlineHandler.OutlineWidthMultiplier;
            // The local player gets the team color and everyone else gets the enemy color.
            var color = p.IsLocalPlayer
                ? PrefColor("TeamOutlineColor", OutlineHandler.TeamColor)
                : PrefColor("EnemyOutlineColor", OutlineHandler.EnemyColor);
            _block ??= new MaterialPropertyBlock();
            foreach (var go in holders)
            {
                var smr = go != null ? go.GetComponent<SkinnedMeshRenderer>() : null;
                if (smr == null) continue;
                smr.GetPropertyBlock(_block, 0);
                // The head mesh uses half the body width: with mult 0.5 the head gets 0.01 and
                // other meshes 0.02. When on is false the width is 0.
                _block.SetFloat(P_OutlineWidth, on ? (go.name == "SM_Aboubi_Head00" ? 0.02f : 0.04f) * mult : 0f);
                _block.SetColor(P_OutlineColor, color);
                smr.SetPropertyBlock(_block, 0);
            }
        }

        private static Color PrefColor(string key, Color fallback)
        {
            // The stored value is hex without '#', so "FF0000" is parsed as "#FF0000". A missing
            // key or an unparsable value gives the fallback.
            return PlayerPrefs.HasKey(key) && ColorUtility.TryParseHtmlString("#" + PlayerPrefs.GetString(key), out var c) ? c : fallback;
        }

        internal static GameObject Wear(GameObject prefab, Transform anchor, int layer)
        {
            // Parents to the anchor with worldPositionStays false, then zeroes the local pose so
            // the item sits exactly on the anchor.
            var inst = UnityEngine.Object.Instantiate(prefab, anchor, false);
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            if (layer >= 0) inst.layer = layer;
            // The item is neutralized before activation, with no camera kept, so its scripts,
            // physics, cameras and listeners are already off when it becomes active.
            Neutralize(inst, null);
            inst.SetActive(true);
            return inst;
        }

        /// <summary>
        /// Returns null when there is no NetworkManager, the prefab id is out of range, the lookup
        /// throws (the exception is logged), or the prefab is a session object. The clone comes
        /// back inactive, so the caller must activate it.
        /// </summary>
        internal static GameObject InstantiateInactive(ObjectInfo info)
        {
            var nm = InstanceFinder.NetworkManager;
            if (nm == null) return null;
            NetworkObject proto = null;
            try
            {
                var pool = nm.GetPrefabObjects<PrefabObjects>(info.CollectionId, false);
                if (pool != null && info.PrefabId < pool.GetObjectCount()) proto = pool.GetObject(false, info.PrefabId);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Prefab lookup failed for {info.Name} ({info.CollectionId}:{info.PrefabId}): {e.Message}"); }
            if (proto == null || IsSessionObject(proto.gameObject)) return null;
            var src = proto.gameObject;
            bool wasActive = src.activeSelf;
            // Deactivating the source first means the clone is created inactive, so its components
            // do not wake up before they are neutralized. The finally block restores the prefab's
            // original active flag even if Instantiate throws.
            src.SetActive(false);
            GameObject clone;
            try { clone = UnityEngine.Object.Instantiate(src); }
            finally { src.SetActive(wasActive); }
            clone.name = info.Name + " [replay]";
            return clone;
        }
    }
}
