/*
 * Plans and starts offline renders of a stretch of the loaded replay, along with helpers for
 * markers, scene-path lookups and clearing spawned objects. StartRender builds a RenderJob from
 * the plugin settings and plans its frame times, adding a slow-motion ramp around local kills when
 * that option is on. When motion blur is adaptive, it also plans a sub-frame count for each frame.
 * If sound is wanted, it either reuses a cached wav whose AudioKey matches, or records one in real
 * time first. TickAudioPass drives that recording tick by tick and writes the wav. BeginVideo then
 * opens an ffmpeg or PNG sink, sets up the render targets, fixes Time.captureDeltaTime and starts
 * the RenderCapture coroutine. The _rendering, _audioPass and _encoding fields together decide
 * whether a new render may begin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using ComputerysModdingUtilities;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Streplay;

sealed partial class ReplayPlayer : MonoBehaviour
{
    /// <summary>
    /// Turns a transform into the requested type: the transform itself, its GameObject, or a
    /// component of that type. Any other type, or a null transform, gives null.
    /// </summary>
    static object FromTransform(Transform t, Type pt)
    {
        if (t == null) return null;
        if (pt == typeof(Transform)) return t;
        if (pt == typeof(GameObject)) return t.gameObject;
        if (typeof(Component).IsAssignableFrom(pt)) return t.GetComponent(pt);
        return null;
    }

    /// <summary>
    /// The first path segment is matched against root object names, and the rest goes to
    /// Transform.Find. Several roots can share a name, so each one is tried. For example,
    /// "Map/Props/Door" checks every root named "Map" for "Props/Door".
    /// </summary>
    static Transform FindScenePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        int slash = path.IndexOf('/');
        string root = slash < 0 ? path : path[..slash];
        foreach (var g in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            if (g.name != root) continue;
            var t = slash < 0 ? g.transform : g.transform.Find(path[(slash + 1)..]);
            if (t != null) return t;
        }
        return null;
    }

    void ClearEventSpawned()
    {
        // Entries already destroyed by Unity compare equal to null and are skipped before the list
        // is emptied.
        foreach (var g in _eventSpawned) if (g != null) Destroy(g);
        _eventSpawned.Clear();
    }

    void ClearRestored()
    {
        // Every list in the dictionary is destroyed object by object before the whole map is
        // cleared.
        foreach (var list in _restored.Values)
            foreach (var g in list) if (g != null) Destroy(g);
        _restored.Clear();
    }

    /// <summary>
    /// Markers saved in the meta win when there is at least one. Otherwise the replay data's
    /// markers are copied into a new list on each call, so changes to that copy are not kept. With
    /// no data the result is an empty list.
    /// </summary>
    List<ReplayMeta.MetaMarker> Markers
        => _meta is { Markers.Count: > 0 } ? _meta.Markers
         : _data?.Markers.Select(m => new ReplayMeta.MetaMarker { T = m.T, Label = m.Label, Auto = m.Auto }).ToList()
         ?? new();

    void AddMarkerHere()
    {
        if (_meta == null) return;
        _meta.Markers.Add(new ReplayMeta.MetaMarker { T = _t, Label = "Marker" });
        // The list is kept sorted by time after each insertion.
        _meta.Markers.Sort((x, y) => x.T.CompareTo(y.T));
        // A failed save only logs a warning, and the marker stays in memory.
        try { _meta.Save(); } catch (Exception e) { Plugin.Log.LogWarning($"Could not save marker: {e.Message}"); }
    }

    /// <summary>
    /// Seeks to a marker's time minus the preroll. The 0.05 s margin lets a repeated press move on.
    /// For example, with preroll 2 after jumping to a marker at 12, _t is 10; 10 is not more than
    /// 10.05, so the next marker is chosen.
    /// </summary>
    void JumpMarker(int dir)
    {
        var ms = Markers;
        if (ms.Count == 0) return;
        float pre = Plugin.MarkerPreroll.Value;
        if (dir > 0)
        {
            var next = ms.Where(m => m.T - pre > _t + 0.05f).OrderBy(m => m.T).FirstOrDefault();
            if (next != null) Seek(next.T - pre);
        }
        else
        {
            var prev = ms.Where(m => m.T - pre < _t - 0.05f).OrderByDescending(m => m.T).FirstOrDefault();
            // A backward jump is clamped so a marker near the start can't seek below zero.
            if (prev != null) Seek(Mathf.Max(0f, prev.T - pre));
        }
    }

    /// <summary>
    /// Returns frames+1 replay times; the extra entry closes the last frame, so a frame lasts
    /// ft[i+1]-ft[i]. Without a ramp, 10 s at 0.5x and 60 fps gives round(10/0.5*60) = 1200 frames
    /// spaced 0.5/60 s apart. With a ramp, each step is speed/fps scaled by ramp.Factor averaged
    /// over 8 sub-steps.
    /// </summary>
    static (float[] ft, int frames) PlanFrames(float start, float end, float speed, int fps, SlowMo ramp)
    {
        if (ramp == null || ramp.At.Count == 0)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt((end - start) / speed * fps));
            var ft = new float[frames + 1];
            for (int i = 0; i <= frames; i++) ft[i] = start + speed / fps * i;
            return (ft, frames);
        }
        var list = new List<float> { start };
        float pt = start;
        while (list.Count < 200000)
        {
            float used = 0f;
            const int steps = 8;
            for (int i = 0; i < steps; i++) used += speed * ramp.Factor(pt + used) / fps / steps;
            // Stops once the midpoint of the next step would reach the end. The list is also
            // capped at 200000 times.
            if (pt + used * 0.5f >= end) break;
            pt += used;
            list.Add(pt);
        }
        // A single entry still needs a closing time, so a plain step is added; otherwise the last
        // step uses the factor at the final time.
        if (list.Count < 2) list.Add(start + speed / fps);
        else list.Add(pt + speed * ramp.Factor(pt) / fps);
        return (list.ToArray(), list.Count - 1);
    }

    /// <summary>
    /// Returns null when the option is off or no kill falls in range. Kills up to 0.5 s outside the
    /// range still count, so a ramp already underway at the start is kept. The speed is clamped to
    /// 0.05–1.
    /// </summary>
    SlowMo RampFor(float start, float end)
    {
        if (!Plugin.SlowMoKills.Value) return null;
        var ramp = new SlowMo
        {
            Speed = Mathf.Clamp(Plugin.SlowMoSpeed.Value, 0.05f, 1f),
            Hold = Mathf.Max(0f, Plugin.SlowMoHold.Value),
            Ease = Mathf.Max(0.05f, Plugin.SlowMoEase.Value),
        };
        // a little early, so the slow motion has built up by the time it lands
        foreach (var (b, _) in _localKills)
            if (b >= start - 0.5f && b <= end + 0.5f) ramp.At.Add(b - 0.05f);
        return ramp.At.Count > 0 ? ramp : null;
    }

    /// <summary>
    /// For each frame, samples the recorded camera 8 times across the shutter window. It adds up
    /// the turn in radians and a third of the distance moved, then turns that into pixels with the
    /// focal length fx = H/2/tan(fov/2). The result gives one sub-frame per two pixels, clamped
    /// between Sub and max. Example: H 1080 and fov 90 give fx 540, so 0.1 rad of turn becomes 54
    /// px and 27 sub-frames.
    /// </summary>
    void PlanSubFrames(RenderJob job)
    {
        int min = job.Sub;
        // max comes from the job's own MaxSub when positive, otherwise from the setting, and is
        // never below Sub.
        int max = Mathf.Max(min, job.MaxSub > 0 ? job.MaxSub : Plugin.RenderMaxSubFrames.Value);
        var counts = new int[job.Frames];
        for (int i = 0; i < job.Frames; i++)
        {
            float frameDt = job.FrameT[i + 1] - job.FrameT[i];
            float a = job.FrameT[i] - frameDt * job.Shutter * 0.5f;
            float b = job.FrameT[i] + frameDt * job.Shutter * 0.5f;
            var (p0, r0, fov) = RecordedCamAt(a);
            var p = p0; var r = r0;
            float angNear = 0f, posNear = 0f;
            for (int s = 1; s <= 8; s++)
            {
                var (p1, r1, _) = RecordedCamAt(Mathf.Lerp(a, b, s / 8f));
                angNear += Quaternion.Angle(r, r1) * Mathf.Deg2Rad;
                posNear += Vector3.Distance(p, p1);
                p = p1; r = r1;
            }
            // A recorded field of view under 1 degree is replaced by the configured default before
            // the focal length is computed.
            if (fov < 1f) fov = Plugin.DefaultFov.Value;
            float fx = job.H * 0.5f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float centerNear = angNear + posNear / 3f;
            counts[i] = Mathf.Clamp(Mathf.CeilToInt(centerNear * fx / 2f), min, max);
        }
        job.SubN = counts;
    }

    (Vector3 p, Quaternion r, float fov) RecordedCamAt(float t)
    {
        // Blends the recorded frame at FrameAt(t) with the one after it. At the last frame, or
        // when the timestamps are equal, frame a is returned as is, and the clamp keeps f from
        // extrapolating.
        int i = FrameAt(t);
        var a = _data.Frames[i];
        var b = i + 1 < _data.Frames.Count ? _data.Frames[i + 1] : a;
        float f = b.T > a.T ? Mathf.Clamp01((t - a.T) / (b.T - a.T)) : 0f;
        return (Vector3.Lerp(a.CamPos, b.CamPos, f), Quaternion.Slerp(a.CamRot, b.CamRot, f),
            Mathf.Lerp(a.CamFov, b.CamFov, f));
    }

    internal void TestRender(float start, float end)
    { _in = start; _out = end; _startRender = true; }
    internal string TestRenderSummary => _renderSummary;
    /// <summary>
    /// An audio pass in progress is cancelled on its own; otherwise the video render is stopped.
    /// </summary>
    internal void TestCancelRender() { if (_audioPass != null) CancelAudioPass(); else StopRender(true, null); }
    internal void TestRenderPanel(bool on) => _renderPanel = on;
    /// <summary>
    /// Also busy while the previous sink is still encoding.
    /// </summary>
    internal bool RenderBusy => _rendering || _audioPass != null || _encoding is { Finished: false };

    void StartRender()
    {
        if (_rendering || _data == null) return;
        if (_encoding is { Finished: false }) { Toast("Still finishing the previous render", 4f); return; }
        // The in point defaults to the current time and the out point to the end. An out point not
        // after the in point falls back to the end, and if that is still empty the render is
        // refused.
        float start = _in ?? _t, end = _out ?? _data.Duration;
        if (end <= start) end = _data.Duration;
        if (end <= start) { Toast("Nothing to render: set an in point before the out point", 4f); return; }
        // Width and height are clamped to 16–8192 and rounded down to even (1281 becomes 1280).
        // Sub 1 means no blur. The shutter angle becomes a fraction of a frame, so 180° gives 0.5.
        var job = new RenderJob
        {
            Start = start, End = end, Speed = Speed,
            W = Mathf.Clamp(Plugin.RenderWidth.Value, 16, 8192) & ~1,
            H = Mathf.Clamp(Plugin.RenderHeight.Value, 16, 8192) & ~1,
            Fps = Mathf.Max(1, Plugin.RenderFps.Value),
            Sub = Plugin.RenderMotionBlur.Value ? Mathf.Clamp(Plugin.RenderSubFrames.Value, 2, 256) : 1,
            Shutter = Mathf.Clamp(Plugin.RenderShutter.Value, 1f, 360f) / 360f,
            Weighting = Plugin.RenderBlurWeighting.Value,
            Format = Plugin.RenderFormatSetting.Value,
            Began = System.DateTime.Now,
        };
        // The ramp is set before Plan, and PlanSubFrames, which reads FrameT and Frames, runs
        // after it.
        job.Ramp = RampFor(start, end);
        job.Plan();
        // adaptive only moves the sub-frames the shutter was going to cover
        // anyway, it can't broaden the blur, so it's safe to leave on
        if (job.Sub > 1 && Plugin.RenderAdaptiveSubFrames.Value && job.Adaptive) PlanSubFrames(job);
        // Counted as long so large sub-frame totals don't overflow.
        job.SubTotal = job.SubN != null ? job.SubN.Sum(n => (long)n) : (long)job.Sub * job.Frames;
        // Empty setting means a "renders" folder under the replay folder; otherwise the setting is
        // used with spaces and quotes trimmed.
        job.Root = string.IsNullOrWhiteSpace(Plugin.RenderFolder.Value)
            ? Path.Combine(Plugin.ReplayFolder.Value, "renders") : Plugin.RenderFolder.Value.Trim().Trim('"');
        // Colons in the start time are replaced because file names can't contain them.
        job.Name = $"{Path.GetFileNameWithoutExtension(_meta.ReplayFile)}_{Fmt(start).Replace(':', '-')}_{System.DateTime.Now:HHmmss}";
        _renderSummary = null; _renderDone = null;
        // a second pass just to record the sound
        if (Plugin.RenderAudio.Value && _cam != null)
        {
            // a sound does not need to be remade for every settings change
            var key = AudioKey(job);
            // On a cache hit the cached wav is copied to the output name and the video starts at
            // once. If the copy fails, the sound is recorded again.
            if (key == _audioCacheKey && File.Exists(AudioCachePath))
            {
                try
                {
                    Directory.CreateDirectory(job.Root);
                    var wav = Path.Combine(job.Root, job.Name + ".wav");
                    File.Copy(AudioCachePath, wav, true);
                    Plugin.Log.LogDebug("[render] reusing the sound recorded for this range");
                    BeginVideo(job, wav);
                    return;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[render] reusing the sound failed, recording it again: {e.Message}"); }
            }
            var tap = _cam.GetComponent<AudioTap>() ?? _cam.gameObject.AddComponent<AudioTap>();
            // Need is the sample count for the output length: 600 frames at 60 fps and 48000 Hz
            // gives 480000.
            _audioPass = new AudioPass { Job = job, Tap = tap, Wait = 3, Need = Mathf.RoundToInt(job.Frames / (float)job.Fps * AudioSettings.outputSampleRate) };
            Seek(start);
            // TickAudioPass waits Wait ticks before it starts the tap and playback together.
            _playing = false;  // the pass starts it from the top
            Plugin.Log.LogDebug($"[render] recording the sound of {Fmt(start)}-{Fmt(end)} in real time first");
            return;
        }
        BeginVideo(job, null);
    }

    /// <summary>
    /// Per-tick state machine. It counts down Wait, then records until the tap holds Need frames,
    /// playback has reached the end, or real time exceeds 1.5x the expected length plus 2 s (10 s
    /// of sound gives 17 s).
    /// </summary>
    void TickAudioPass()
    {
        var p = _audioPass;
        if (!p.Recording)
        {
            if (--p.Wait > 0) return;
            p.Recording = true; p.Began = Time.realtimeSinceStartup;
            p.Tap.Begin();
            _playing = true;
            return;
        }
        float need = p.Need / (float)Mathf.Max(1, AudioSettings.outputSampleRate);
        bool atEnd = !_playing && _t >= _data.Duration - 0.001f;
        bool stalled = Time.realtimeSinceStartup - p.Began > need * 1.5f + 2f;
        if (p.Tap.Frames < p.Need && !atEnd && !stalled) return;
        // The pass is cleared before writing, so a failed write still goes on to a video without
        // sound.
        p.Tap.Stop();
        _playing = false;
        _audioPass = null;
        string wav;
        try
        {
            Directory.CreateDirectory(p.Job.Root);
            wav = Path.Combine(p.Job.Root, p.Job.Name + ".wav");
            // Maps each output sample to a frame position v = rec*fps/rate, interpolates the
            // replay time inside that frame, subtracts Start and scales by rate. For example, at
            // 60 fps and 48000 Hz, rec 1200 gives v 1.5, halfway between FrameT[1] and FrameT[2].
            if (p.Mapped)
            {
                var j = p.Job; int rate = p.Tap.SampleRate;
                int total = Mathf.RoundToInt(j.Frames / (float)j.Fps * rate);
                p.Tap.WriteWavMapped(wav, total, rec =>
                {
                    double v = rec * (double)j.Fps / rate;
                    // Clamping to the last frame keeps i0+1 inside FrameT.
                    int i0 = (int)System.Math.Min(j.Frames - 1, v);
                    return (j.FrameT[i0] + (j.FrameT[i0 + 1] - j.FrameT[i0]) * System.Math.Min(1, v - i0) - j.Start) * rate;
                }, p.Gain);
            }
            else
                p.Tap.WriteWav(wav, p.Need);
            Plugin.Log.LogDebug($"[render] sound: {p.Need} samples x {p.Tap.Channels} ch @ {p.Tap.SampleRate} Hz -> {wav}");
            // The key is updated only after a successful copy, and cleared on failure so a stale
            // file isn't reused.
            try { File.Copy(wav, AudioCachePath, true); _audioCacheKey = AudioKey(p.Job); } catch { _audioCacheKey = null; }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[render] could not save the sound, rendering without it: {e.Message}");
            wav = null;
        }
        BeginVideo(p.Job, wav);
    }

    // the sound the rendered part makes, shared across renders since neither the
    // capture nor the encode touches it
    static string AudioCachePath => Path.Combine(Path.GetTempPath(), "streplay_render_sound.wav");

    /// <summary>
    /// Changes in range, speed, fps, frame count, ramp or frame times give a new key. Resolution,
    /// blur and format are not part of it, so changing only those reuses the sound.
    /// </summary>
    string AudioKey(RenderJob j)
        => $"{_meta?.ReplayFile}|{j.Start:0.000}|{j.End:0.000}|{j.Speed}|{j.Fps}|{j.Frames}|{j.Ramp?.Key}|{j.FrameT?.Sum(t => (double)t):0.0000}";

    void CancelAudioPass()
    {
        // Assumes a pass is running; callers check _audioPass first.
        _audioPass.Tap.Stop();
        _audioPass = null;
        _playing = false;
        _renderSummary = "Render cancelled";
        Toast(_renderSummary, 4f);
    }

    void BeginVideo(RenderJob job, string wav)
    {
        string root = job.Root, name = job.Name;
        job.Began = System.DateTime.Now;
        try
        {
            Directory.CreateDirectory(root);
            // Formats other than a PNG sequence need ffmpeg; without it the job falls back to PNG.
            // The CRF comes from the job when it is 0 or above, and the preset defaults to
            // "medium" only without blur.
            if (job.Format != RenderFormat.PngSequence)
            {
                var ff = Ffmpeg.Find();
                if (ff == null)
                {
                    Plugin.Log.LogWarning("[render] " + Ffmpeg.NotFoundMessage);
                    job.Format = RenderFormat.PngSequence;
                }
                else
                    job.Sink = new FfmpegSink(ff, Path.Combine(root, name + FfmpegSink.Extension(job.Format)), job.Format,
                        job.W, job.H, job.Fps, job.Crf >= 0 ? job.Crf : Plugin.RenderCrf.Value, wav,
                        job.Preset ?? (job.Sub <= 1 ? "medium" : null));
            }
            // PNG output goes into a folder named after the job. The wav is moved in as audio.wav,
            // replacing any earlier one.
            if (job.Sink == null)
            {
                string dir = Path.Combine(root, name);
                Directory.CreateDirectory(dir);
                job.Sink = new PngSink(dir, job.W, job.H);
                if (wav != null)
                {
                    var dest = Path.Combine(dir, "audio.wav");
                    File.Delete(dest);
                    File.Move(wav, dest);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[render] could not start the output: {e}");
            Toast("Render failed to start: " + e.Message, 4f);
            return;
        }
        try { SetupRenderTargets(job); }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[render] could not set up the render targets: {e}");
            Toast("Render failed to start: " + e.Message, 4f);
            // The sink opened above is finished and the targets torn down before giving up.
            job.Sink.Finish(true, null);
            TeardownRenderTargets();
            return;
        }

        // The job becomes current only once its output and targets exist. The vsync and frame-rate
        // settings are saved on it before being overridden.
        _job = job;
        _readbackErrors = 0;
        job.SavedVSync = QualitySettings.vSyncCount;
        job.SavedTargetFps = Application.targetFrameRate;

        // vsync and Application.targetFrameRate would throttle the main loop
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;

        _encoding = job.Sink;
        // Starts at the time of the first sub-frame of frame 0, clamped to the replay.
        Seek(Mathf.Clamp(job.TimeAt(0, 0), 0f, _data.Duration));
        _rendering = true; _playing = true; _renderStepped = false; _renderHold = false;
        AudioListener.pause = true;

        float frameDt = job.FrameT[1] - job.FrameT[0];
        int firstSub = job.SubOf(0);
        // Each rendered image advances the game by one sub-frame of the shutter, measured in
        // playback seconds. At 0.5x and 60 fps, frameDt is 1/120, which gives 1/60 s. With 8
        // sub-frames at 180°, that becomes 1/60*0.5/8 ≈ 0.00104 s.
        Time.captureDeltaTime = Mathf.Max(1e-5f, frameDt * (firstSub > 1 ? (job.Shutter / firstSub) : 1f) / job.SpeedAt(job.Start));
        StartCoroutine(RenderCapture());

        LogFrameCost();
        string blurNote = job.Sub <= 1 ? "no motion blur"
            : job.SubN != null ? $"motion blur {job.SubN.Min()}-{job.SubN.Max()} sub-frames (adaptive, {job.SubTotal} in all), {job.Shutter * 360f:0}° shutter, {job.Weighting} weighting"
            : $"motion blur {job.Sub} sub-frames, {job.Shutter * 360f:0}° shutter, {job.Weighting} weighting";
        Plugin.Log.LogDebug($"[render] {Fmt(job.Start)}-{Fmt(job.End)} at {job.Speed:0.##}x: {job.Frames} frames {job.W}x{job.H} @ {job.Fps}fps, " +
                  $"{blurNote}" + (job.Ramp != null ? $", slow-mo {job.Ramp.Speed:0.##}x at {job.Ramp.At.Count} kill(s)" : "") +
                  $", {job.Format} -> {job.Sink.OutputPath} (color space {QualitySettings.activeColorSpace}, " +
                  $"MSAA {_camRT.antiAliasing}, window {Screen.width}x{Screen.height}, far clip {_cam.farClipPlane})");
    }

    /// <summary>
    /// Debug-logs the cameras and the enabled behaviours grouped by assembly, showing the six most
    /// common types in each. Any failure only logs a warning.
    /// </summary>
    static void LogFrameCost()
    {
        try
        {
            var cams = Camera.allCameras.Select(c =>
                $"{c.name} (depth {c.depth}, {(c.targetTexture != null ? c.targetTexture.name : "screen")})");
            var behaviours = FindObjectsOfType<MonoBehaviour>()
                .Where(b => b.isActiveAndEnabled)
                .GroupBy(b => b.GetType().Assembly.GetName().Name)
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Key} {g.Count()} (" + string.Join(", ", g
                    .GroupBy(b => b.GetType().Name)
                    .OrderByDescending(t => t.Count())
                    .Take(6)
                    .Select(t => $"{t.Key} x{t.Count()}")) + ")");
            Plugin.Log.LogDebug("[render] cameras: " + string.Join("; ", cams));
            Plugin.Log.LogDebug("[render] enabled behaviours: " + string.Join(" | ", behaviours));
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[render] frame cost probe failed: {e.Message}"); }
    }

    void SetupRenderTargets(RenderJob job)
    {
        // The scene target has a 24-bit depth buffer and the MSAA level from the quality settings;
        // the final target has no depth.
        _camRT = new RenderTexture(job.W, job.H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
        {
            name = "Streplay render",
            antiAliasing = Mathf.Max(1, QualitySettings.antiAliasing),
        };
        _camRT.Create();
        _finalRT = new RenderTexture(job.W, job.H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { name = "Streplay render out" };
        _finalRT.Create();
        if (job.Sub > 1)
        {
            // Blur accumulation needs the post-processing texture2dLerp shader. Without it, the
            // job is reset to one sub-frame per frame.
            var res = _postFx.Resources ?? Resources.FindObjectsOfTypeAll<PostProcessResources>().FirstOrDefault();
            var shader = res != null ? res.shaders.texture2dLerp : null;
            if (shader == null || !shader.isSupported)
            {
                Plugin.Log.LogWarning("[render] the post-processing lerp shader isn't available; rendering without motion blur");
                job.Sub = 1;
                job.SubN = null;
                job.SubTotal = job.Frames;
            }
            else
            {
                // The accumulators are float textures, or half precision when float isn't
                // supported. They are cleared to transparent, and the active target is put back
                // afterwards.
                var fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)
                    ? RenderTextureFormat.ARGBFloat : RenderTextureFormat.ARGBHalf;
                _accA = new RenderTexture(job.W, job.H, 0, fmt, RenderTextureReadWrite.Linear) { name = "Streplay accum A" };
                _accB = new RenderTexture(job.W, job.H, 0, fmt, RenderTextureReadWrite.Linear) { name = "Streplay accum B" };
                _accA.Create();
                _accB.Create();
                var prev = RenderTexture.active;
                foreach (var rt in new[] { _accA, _accB })
                {
                    RenderTexture.active = rt;
                    GL.Clear(false, true, Color.clear);
                }
                RenderTexture.active = prev;
                _sheets = new PropertySheetFactory();
                _lerp = _sheets.Get(shader);
                _cmd = new CommandBuffer { name = "Streplay motion blur" };
            }
        }
        _cam.targetTexture = _camRT;
        _cam.ResetAspect();
        _targeted.Clear();
        float depth = _cam.depth;
        // Each non-null extra camera draws into the same target and is recorded in _targeted.
        // depth tracks the highest camera depth seen.
        foreach (var vm in _vmCams)
        {
            if (vm == null) continue;
            vm.targetTexture = _camRT;
            vm.ResetAspect();
            _targeted.Add(vm);
            depth = Mathf.Max(depth, vm.depth);
        }
        // The UI camera sits far below the scene and clears only depth, so it draws over the
        // finished image. Its depth of 10 above every scene camera makes it render last.
        var go = new GameObject("Streplay Render UI Camera");
        go.transform.SetPositionAndRotation(new Vector3(0f, -100000f, 0f), Quaternion.identity);
        _uiCam = go.AddComponent<Camera>();
        _uiCam.orthographic = true;
        _uiCam.orthographicSize = 500f;
        _uiCam.clearFlags = CameraClearFlags.Depth;
        _uiCam.cullingMask = -1;
        _uiCam.depth = depth + 10f;
        _uiCam.nearClipPlane = 1f;
        _uiCam.farClipPlane = 10000f;
        _uiCam.allowHDR = false;
        _uiCam.targetTexture = _camRT;
        _hud.SetRenderCamera(_uiCam);
        _postFx.SuppressMotionBlur(true);
    }
}
