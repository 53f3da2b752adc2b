/*
 * Records the game's mixed audio output and writes it out as 16-bit PCM WAV files. Begin reads the
 * output sample rate and starts a fresh buffer. From then on, OnAudioFilterRead runs on the audio
 * thread and appends every interleaved block until Stop is called. The writer methods copy the
 * buffer under the same lock the audio thread uses. WriteWav writes the samples in order.
 * WriteWavMapped reads them through a caller-supplied frame-to-frame mapping. Begin must run
 * first, because the header's sample rate comes from SampleRate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Streplay;

internal sealed class AudioTap : MonoBehaviour
{
    private readonly object _lock = new();
    /// <summary>
    /// Volatile, so the audio thread sees Begin and Stop without taking the lock.
    /// </summary>
    private volatile bool _on;
    private List<float> _samples = new();

    public int SampleRate { get; private set; }
    public int Channels { get { lock (_lock) return _channels; } }
    private int _channels = 2;
    /// <summary>
    /// Samples are interleaved, so a frame is one sample per channel. For example, 96000 floats in
    /// stereo make 48000 frames.
    /// </summary>
    public int Frames { get { lock (_lock) return _samples.Count / Math.Max(1, _channels); } }
    public void Begin()
    {
        SampleRate = AudioSettings.outputSampleRate;
        // Room for ~30s of stereo.
        lock (_lock)
            _samples = new List<float>(SampleRate * 2 * 30);
        _on = true;
    }

    public void Stop() => _on = false;

    /// <summary>
    /// Audio-thread callback. The channel count reported on the latest call is the one stored.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (!_on) return;
        lock (_lock)
        {
            _channels = channels;
            _samples.AddRange(data);
        }
        // Optionally mute the game's own mix once it has been captured.
        if (Plugin.RenderMuteSoundPass.Value) Array.Clear(data, 0, data.Length);
    }

    /// <summary>
    /// Writes a 16-bit WAV where 'srcFrame(i)' (a float, interpolated) selects which captured frame
    /// goes to output frame i, so the written audio can follow a remapped timeline.
    /// </summary>
    public void WriteWavMapped(string path, int frames, Func<int, double> srcFrame, float gain)
    {
        float[] s;
        int ch;
        // The snapshot lets the slow file write run without blocking the audio thread.
        lock (_lock) { s = _samples.ToArray(); ch = Math.Max(1, _channels); }
        int capturedFrames = s.Length / ch;
        using var w = new BinaryWriter(File.Create(path));
        WriteHeader(w, frames, ch);
        for (int f = 0; f < frames; f++)
        {
            double src = srcFrame(f);
            int f0 = (int)Math.Floor(src);
            float a = (float)(src - f0);
            for (int c = 0; c < ch; c++)
            {
                // Linear interpolation. For src = 10.25, f0 = 10 and a = 0.25, so v = s[10] + 0.25
                // × (s[11] − s[10]). Frames before the capture read as silence, and a missing next
                // frame reuses s0.
                float s0 = f0 >= 0 && f0 < capturedFrames ? s[f0 * ch + c] : 0f;
                int i1 = f0 + 1;
                float s1 = i1 >= 0 && i1 < capturedFrames ? s[i1 * ch + c] : s0;
                float v = (s0 + (s1 - s0) * a) * gain;
                // The clamp stops gain above 1 from wrapping around the 16-bit range.
                w.Write((short)Mathf.Clamp(Mathf.RoundToInt(v * 32767f), -32768, 32767));
            }
        }
    }

    private void WriteHeader(BinaryWriter w, int frames, int ch)
    {
        // Two bytes per sample, so 48000 stereo frames give 192000 bytes.
        int dataSize = frames * ch * 2;
        w.Write(new char[] { 'R', 'I', 'F', 'F' });
        // The RIFF chunk size counts the 36 header bytes after this field plus the data.
        w.Write(36 + dataSize);
        w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
        w.Write(16);
        w.Write((short)1);
        w.Write((short)ch);
        w.Write(SampleRate);
        w.Write(SampleRate * ch * 2);
        w.Write((short)(ch * 2));
        w.Write((short)16);
        w.Write(new char[] { 'd', 'a', 't', 'a' });
        w.Write(dataSize);
    }

    public void WriteWav(string path, int frames)
    {
        float[] s;
        int channels;
        lock (_lock) { s = _samples.ToArray(); channels = Math.Max(1, _channels); }
        using var w = new BinaryWriter(File.Create(path));
        int dataSize = frames * channels * 2;
        w.Write(new char[] { 'R', 'I', 'F', 'F' });
        w.Write(36 + dataSize);
        w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
        w.Write(16); w.Write((short)1); w.Write((short)channels);
        w.Write(SampleRate); w.Write(SampleRate * channels * 2);
        w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write(new char[] { 'd', 'a', 't', 'a' }); w.Write(dataSize);
        int n = frames * channels;
        for (int i = 0; i < n; i++)
            w.Write(i < s.Length ? (short)Mathf.Clamp(Mathf.RoundToInt(s[i] * 32767f), -32768, 32767) : (short)0);
    }
}
