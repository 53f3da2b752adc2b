using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using ManualLogSource = BepInEx.Logging.ManualLogSource;
using Object = UnityEngine.Object;

namespace Streplay
{
    /// <summary>
    /// Plays a replay's recorded sounds: through the original source while it is live, otherwise
    /// through pooled stand-ins that copy its settings, and keeps the recorded looping sources
    /// following their own timeline. Clips come out of the loaded bank by name.
    /// </summary>
    sealed class ReplayAudio
    {
        internal static bool LogEach;
        Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        HashSet<string> _missing = new HashSet<string>();
        ReplayData _data;
        Puppet[] _puppets;
        Transform _listener;
        readonly List<AudioSource> _pool = new List<AudioSource>();
        /// <summary>The owned players' sources: whatever is still playing on them is stopped with the rest.</summary>
        readonly List<AudioSource> _puppetSources = new List<AudioSource>();
        readonly HashSet<AudioSource> _usedSources = new HashSet<AudioSource>();
        GameObject _root;
        int _poolNext;
        int _nextSound;
        /// <summary>
        /// PlayCount and StartT at -1 mean nothing is playing, so the next ApplySources restarts
        /// the loop.
        /// </summary>
        class LoopState { public AudioSource Src; public bool Resolved; public int PlayCount = -1; public float StartT = -1f; }
        readonly Dictionary<int, LoopState> _loops = new Dictionary<int, LoopState>();
        /// <summary>True for objects belonging to replayed effects: a sound anchored on one is left to the effect.</summary>
        public System.Func<GameObject, bool> IsEffectObject;
        public int PlayedStandalone, PlayedForRpc, LoopsStarted;

        public void Bind(ReplayData data, Puppet[] puppets, Transform listener)
        {
            Dispose();
            _data = data;
            _puppets = puppets;
            _listener = listener;
            _root = new GameObject("Streplay Audio");
            foreach (Puppet p in puppets)
                if (p?.Go != null && p.Owned)
                    _puppetSources.AddRange(p.Go.GetComponentsInChildren<AudioSource>(true));
            PlayedStandalone = PlayedForRpc = LoopsStarted = 0;
            Plugin.Log.LogDebug("Replay audio: " + data.Sounds.Count + " sounds (" + data.Sounds.Count(s => s.Rpc != null) + " tied to effect RPCs), " + data.AudioSources.Count + " tracked sources");
        }

        public void Dispose()
        {
            StopAll();
            if (_root != null) Object.Destroy(_root);
            _root = null; _pool.Clear(); _puppetSources.Clear(); _loops.Clear(); _clips.Clear(); _missing.Clear();
            // Never leave the game's own sound paused if the player closes the viewer with the clock stopped.
            AudioListener.pause = false;
        }

        /// <summary>One line: what the replay is sounding like.</summary>
        public string Stats
        {
            get { return "sounds played: " + PlayedStandalone + " standalone, " + PlayedForRpc + " for effect RPCs, " + LoopsStarted + " loop starts"
                     + (_missing.Count > 0 ? "; missing clips: " + string.Join(", ", _missing.Take(10)) : ""); }
        }

        /// <summary>Moves the cursor. Nothing before this time plays.</summary>
        public void Seek(float t)
        {
            if (_data == null) return;
            _nextSound = LowerBound(t);
            StopAll();
        }

        int LowerBound(float t)
        {
            var a = _data.Sounds; int lo = 0, hi = a.Count;
            // First sound strictly after t, so a sound exactly at the seek time does not play.
            while (lo < hi) { int m = (lo + hi) >> 1; if (a[m].T <= t) lo = m + 1; else hi = m; }
            return lo;
        }

        /// <summary>Plays each sound in the range that isn't tied to an effect RPC.</summary>
        public void Fire(float from, float to)
        {
            if (_data == null) return;
            var a = _data.Sounds;
            while (_nextSound < a.Count && a[_nextSound].T <= to)
            {
                SoundEvent s = a[_nextSound++];
                // Never before the start of the range (a seek or the first frame), and never a burst built
                // up behind a stall.
                if (s.T <= from || s.Rpc != null || to - s.T > 0.5f) continue;
                // A sound anchored on a replayed effect is left to the effect rather than played a second time.
                if ((s.Flags & SoundFlags.ScenePath) != 0 && IsEffectObject != null)
                {
                    Transform fromAnchor = ResolveAnchor(s.Obj, s.Path, s.Flags);
                    if (fromAnchor != null && IsEffectObject.Invoke(fromAnchor.root.gameObject))
                    {
                        if (LogEach) Plugin.Log.LogDebug("[sound] t=" + s.T.ToString("0.00") + " clip=" + s.Clip + " left to the replayed " + fromAnchor.root.name);
                        continue;
                    }
                }
                if (Play(s)) PlayedStandalone++;
            }
        }

        /// <summary>A replayed effect RPC: the sounds that went with it play now.</summary>
        public void PlayForRpc(ReplayEvent ev, List<string> madeByReplay)
        {
            if (ev.Sounds == null) return;
            foreach (SoundEvent s in ev.Sounds)
                // One that went with the effect we created has already played; don't add a second.
                if (!madeByReplay.Remove(s.Clip) && Play(s)) PlayedForRpc++;
        }

        void StopAll()
        {
            foreach (AudioSource s in _pool) if (s != null) s.Stop();
            foreach (AudioSource s in _puppetSources) if (s != null && s.isPlaying) s.Stop();
            foreach (AudioSource s in _usedSources) if (s != null) s.Stop();
            _usedSources.Clear();
            // Forget what each loop was playing, so ApplySources starts it again at the right position.
            foreach (LoopState l in _loops.Values) { l.PlayCount = -1; l.StartT = -1f; }
        }

        bool Play(SoundEvent s)
        {
            // Returns false whenever nothing played, so callers count only real playback.
            if (!Plugin.ReplaySounds.Value) return false;
            AudioClip clip = Clip(s.Clip);
            if (clip == null) return false;
            Transform a = ResolveAnchor(s.Obj, s.Path, s.Flags);
            // Heard from the original source while it is active and enabled; otherwise a pooled
            // stand-in plays it, with the original's settings where there is one.
            AudioSource src = null;
            if (a != null)
            {
                AudioSource[] all = a.GetComponents<AudioSource>();
                // An out-of-range index falls back to the first source, or null if there is none.
                src = s.SourceIndex < all.Length ? all[s.SourceIndex] : all.FirstOrDefault();
            }
            AudioSource voice;
            // Scene sources (Obj < 0) are remembered so StopAll can silence them; a puppet's
            // sources are already in _puppetSources.
            if (src != null && src.isActiveAndEnabled) { voice = src; if (s.Obj < 0) _usedSources.Add(src); }
            else
            {
                voice = Take();
                if (src != null)
                    CopySettings(src, voice);
                else
                {
                    voice.outputAudioMixerGroup = null;
                    voice.spatialBlend = s.SpatialBlend;
                    // Rolloff values 0 and 1 map straight onto the enum.
                    voice.rolloffMode = s.Rolloff == 2 ? AudioRolloffMode.Logarithmic : (AudioRolloffMode)s.Rolloff; // 2 is Custom: fall back
                    voice.minDistance = s.MinDistance; voice.maxDistance = s.MaxDistance;
                    voice.dopplerLevel = 0f;
                }
                Vector3 p = a != null ? a.position : s.Pos;
                // 2D sounds are placed on the listener.
                if (voice.spatialBlend < 0.01f && _listener != null) p = _listener.position;
                voice.transform.position = p;
            }
            voice.pitch = s.Pitch;
            voice.volume = s.SourceVolume;
            AudioCapture.OwnPlay = true; // this playback is ours; only the game's own PlayOneShot calls are captured
            // The finally clears the flag even if PlayOneShot throws, so later game sounds are
            // still captured.
            try { voice.PlayOneShot(clip, s.VolumeScale); } finally { AudioCapture.OwnPlay = false; }
            if (LogEach) Plugin.Log.LogDebug("[sound] t=" + s.T.ToString("0.00") + " clip=" + s.Clip + " via=" + (voice == src ? "source" : "standin") + " anchor=" + (s.Obj >= 0 ? _data.Objects[s.Obj].Name + "/" + s.Path : s.Path) + " 2d=" + (s.SpatialBlend < 0.01f) + " rpc=" + (s.Rpc?.Method ?? "-"));
            return true;
        }

        Transform ResolveAnchor(int obj, string path, byte flags)
        {
            if (obj >= 0)
            {
                Puppet po = _puppets != null && obj < _puppets.Length ? _puppets[obj] : null;
                if (po?.Go == null) return null;
                return !string.IsNullOrEmpty(path) ? po.Go.transform.Find(path) : po.Go.transform;
            }
            if ((flags & SoundFlags.Ddol) != 0)
            {
                SoundManager manager = SoundManager.Instance;
                return manager != null ? FindScenePath(manager.gameObject.scene, path) : null;
            }
            // A live scene object, found by its path in the active scene.
            return (flags & SoundFlags.ScenePath) != 0 ? FindScenePath(SceneManager.GetActiveScene(), path) : null;
        }

        internal static Transform FindScenePath(Scene scene, string path)
        {
            if (string.IsNullOrEmpty(path) || !scene.IsValid()) return null;
            int slash = path.IndexOf('/');
            string head = slash < 0 ? path : path.Substring(0, slash);
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (root.name != head) continue;
                Transform t = slash < 0 ? root.transform : root.transform.Find(path.Substring(slash + 1));
                if (t != null) return t;
            }
            return null;
        }

        AudioSource Take()
        {
            if (_pool.Count < 32)
            {
                var go = new GameObject("Streplay Sound");
                go.transform.SetParent(_root.transform, false);
                var s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                _pool.Add(s);
                return s;
            }
            // Once 32 exist, the next slot is reused round-robin and its current sound cut off.
            _poolNext = (_poolNext + 1) % _pool.Count;
            AudioSource r = _pool[_poolNext]; r.Stop(); return r;
        }

        static void CopySettings(AudioSource from, AudioSource to)
        {
            to.outputAudioMixerGroup = from.outputAudioMixerGroup;
            to.spatialBlend = from.spatialBlend;
            to.rolloffMode = from.rolloffMode;
            to.minDistance = from.minDistance;
            to.maxDistance = from.maxDistance;
            to.dopplerLevel = from.dopplerLevel;
            to.spread = from.spread;
            to.priority = from.priority; // the pool is 32 deep and steals silently; the sound that mattered should win that steal
            to.reverbZoneMix = from.reverbZoneMix;
            to.bypassEffects = from.bypassEffects;
            to.bypassListenerEffects = from.bypassListenerEffects;
            to.bypassReverbZones = from.bypassReverbZones;
            if (from.rolloffMode == AudioRolloffMode.Custom)
                to.SetCustomCurve(AudioSourceCurveType.CustomRolloff, from.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }

        AudioClip Clip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_clips.TryGetValue(name, out AudioClip c) && c != null) return c;
            // Names already found missing skip the costly scan of every loaded clip.
            if (_missing.Contains(name)) return null;
            // Pick up clips that loaded since the last look.
            foreach (AudioClip loaded in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (loaded != null && (!_clips.TryGetValue(loaded.name, out var had) || had == null)) _clips[loaded.name] = loaded;
            if (_clips.TryGetValue(name, out c) && c != null) return c;
            _missing.Add(name);
            Plugin.Log.LogWarning("Replay sound clip '" + name + "' isn't loaded; it will be silent");
            return null;
        }

        /// <summary>The loops: every frame, following the recorded AudioSource's own timeline.</summary>
        public void ApplySources(int frame, float t)
        {
            if (_data == null || _data.AudioSources.Count == 0 || !Plugin.ReplaySounds.Value) return;
            foreach (AudioSrcInfo info in _data.AudioSources.Values)
            {
                if (!_loops.TryGetValue(info.Id, out LoopState state)) _loops[info.Id] = state = new LoopState();
                // Each anchor is looked up once; a null result stays null for the rest of the
                // binding.
                if (!state.Resolved)
                {
                    // Flags 0 means only puppet anchors resolve here, never scene paths.
                    Transform a = ResolveAnchor(info.Obj, info.Path, 0);
                    if (a != null)
                    {
                        AudioSource[] all = a.GetComponents<AudioSource>();
                        state.Src = info.SourceIndex < all.Length ? all[info.SourceIndex] : all.FirstOrDefault();
                    }
                    state.Resolved = true;
                }
                AudioSource src = state.Src;
                if (src == null) continue;
                int i = StateAt(info, frame);
                if (i < 0 || !info.States[i].Playing || !src.gameObject.activeInHierarchy)
                {
                    if (state.PlayCount >= 0 && src.isPlaying) src.Stop();
                    state.PlayCount = -1;
                    continue;
                }
                AudioSrcState s = info.States[i];
                AudioClip clip = Clip(s.Clip);
                if (clip == null) continue;
                if (!src.enabled) src.enabled = true;
                src.loop = s.Loop;
                src.volume = s.Volume;
                src.pitch = s.Pitch;
                // A new play when the recorded play or the clip changed: start it where it would be by now.
                if (state.PlayCount == s.PlayCount && state.StartT == s.StartT && src.clip == clip) continue;
                // Example: started at 10 s with pitch 1.5, at t=12 it is 3 s in; on a 2 s loop
                // that wraps to 1 s.
                float at = (t - s.StartT) * Mathf.Abs(s.Pitch);
                if (s.Loop && clip.length > 0f) at %= clip.length;
                else if (at >= clip.length - 0.02f) { state.PlayCount = s.PlayCount; state.StartT = s.StartT; continue; }
                src.clip = clip;
                AudioCapture.OwnPlay = true;
                // time is set after Play, since that is when the new clip is playing.
                try { src.Play(); src.time = Mathf.Max(0f, at); } finally { AudioCapture.OwnPlay = false; }
                state.PlayCount = s.PlayCount;
                state.StartT = s.StartT;
                LoopsStarted++;
                if (LogEach) Plugin.Log.LogDebug("[sound] t=" + t.ToString("0.00") + " loop=" + s.Clip + " at " + at.ToString("0.00") + "s vol=" + s.Volume.ToString("0.00") + " anchor=" + _data.Objects[info.Obj].Name + "/" + info.Path);
            }
        }

        /// <summary>
        /// Index of the last recorded state at or before the frame, or -1 if the frame comes before
        /// the first one.
        /// </summary>
        static int StateAt(AudioSrcInfo info, int frame)
        {
            var a = info.Frames; int lo = 0, hi = a.Count - 1, r = -1;
            while (lo <= hi) { int m = (lo + hi) >> 1; if (a[m] <= frame) { r = m; lo = m + 1; } else hi = m - 1; }
            return r;
        }
    }
}
