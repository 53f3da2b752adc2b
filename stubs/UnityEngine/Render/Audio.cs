// Stand-in for Unity's audio (AudioSource, AudioClip, AudioListener, AudioSettings, AudioMixerGroup): sources keep their state and mix nothing; the listener hears silence.
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public sealed class AudioClip : Object
    {
        internal float seconds;
        internal AudioClip() { }
        public float length => seconds;
    }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread, reverbZoneMix = 1f;
        public bool loop, playOnAwake = true, bypassEffects, bypassListenerEffects, bypassReverbZones;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        AnimationCurve rolloffCurve;
        bool playing;
        float position, delay;

        /// <summary>True while the clip started by Play runs (one-shots don't count).</summary>
        public bool isPlaying => playing;

        public float time
        {
            set => position = clip != null ? Math.Clamp(value, 0f, clip.length) : 0f;
        }

        // Harmony patches these four by exact signature (and the parameter names clip, volumeScale).
        [MethodImpl(MethodImplOptions.NoInlining)] public void Play() => Start(0f);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Play(ulong delay) => Start(delay / 44100f);
        [MethodImpl(MethodImplOptions.NoInlining)] public void PlayDelayed(float delay) => Start(delay);
        /// <summary>Fire and forget: nothing is mixed, so nothing is kept.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void PlayOneShot(AudioClip clip, float volumeScale) { }

        public void Stop() { playing = false; position = 0f; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloffCurve = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloffCurve;

        /// <summary>As in Unity, a disabled source or one without a clip doesn't start.</summary>
        void Start(float wait)
        {
            if (clip == null || !isActiveAndEnabled) return;
            playing = true;
            position = 0f;
            delay = wait;
        }

        /// <summary>Moves the play position on by dt (after any delay), at the pitch; stops at the clip's end unless looping.</summary>
        internal void Advance(float dt)
        {
            if (!playing) return;
            if (!isActiveAndEnabled || clip == null) { Stop(); return; }
            if (delay > 0f) { delay -= dt; if (delay > 0f) return; dt = -delay; delay = 0f; }
            position += dt * Math.Abs(pitch);
            if (position < clip.length) return;
            if (loop && clip.length > 0f) position %= clip.length; else Stop();
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause;

        /// <summary>
        /// One frame of the sound device: playing sources advance (not while paused), then the first enabled
        /// listener's MonoBehaviours get OnAudioFilterRead with round(dt*48000) stereo frames of silence.
        /// </summary>
        internal static void ProcessAudio(float dt)
        {
            if (!pause)
                foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>()) s.Advance(dt);
            int frames = (int)Math.Round(dt * AudioSettings.outputSampleRate);
            var listener = Resources.FindObjectsOfTypeAll<AudioListener>().FirstOrDefault(l => l.isActiveAndEnabled && l.gameObject.scene.IsValid());
            if (listener == null || frames <= 0) return;
            var data = new float[frames * 2];
            foreach (var mb in listener.GetComponents<MonoBehaviour>())
                if (mb.enabled) mb.CallMessage("OnAudioFilterRead", data, 2);
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Host API: audio clips for the game stand-in.</summary>
    public static class Sounds
    {
        /// <summary>A silent clip with this name and length, found by Resources.FindObjectsOfTypeAll like a loaded one.</summary>
        public static AudioClip Clip(string name, float seconds) => new() { name = name, seconds = seconds };
    }
}
