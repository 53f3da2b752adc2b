/*
 * Renders a replay offline, frame by frame, and draws the progress panels. StepRender runs once
 * per engine update and moves playback time to the job's next sub-frame. The RenderCapture
 * coroutine runs at end of frame and blends the camera image into a running weighted average. It
 * also sends each finished frame to a GPU readback and then to the job's sink. The two share the
 * job's Frame/SubIndex cursor, _t and the _renderStepped flag, and they pace the engine through
 * Time.captureDeltaTime and Time.timeScale. StopRender restores the saved settings and frees the
 * targets, and PollRenderDone later shows the message the sink leaves when it closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace Streplay;

/// <summary>Plays a recorded clip back and renders it.</summary>
internal sealed partial class ReplayPlayer : MonoBehaviour
{
    // Drops the targetTexture and UI camera and returns everything else to GC. Safe to call twice.
    private void TeardownRenderTargets()
    {
        // Only detach _camRT if it is still the main camera's target, so a target set elsewhere is
        // left alone.
        if (_cam != null && _cam.targetTexture == _camRT) { _cam.targetTexture = null; _cam.ResetAspect(); }
        foreach (var c in _targeted)
            if (c != null) { c.targetTexture = null; c.ResetAspect(); }
        _targeted.Clear();
        _hud.SetRenderCamera(null);
        if (_uiCam != null) Destroy(_uiCam.gameObject);
        _uiCam = null;
        _postFx.SuppressMotionBlur(false);
        _cmd?.Release(); _cmd = null;
        _sheets?.Release(); _sheets = null; _lerp = null;
        // Each texture is released on the GPU and then destroyed, and the fields are nulled so a
        // second call finds nothing to free.
        foreach (var rt in new[] { _camRT, _accA, _accB, _finalRT })
            if (rt != null) { rt.Release(); Destroy(rt); }
        _camRT = _accA = _accB = _finalRT = null;
        if (_syncReadback != null) { Destroy(_syncReadback); _syncReadback = null; }
    }

    // When the writer falls too far behind, stop stepping the simulation until it catches up.
    private bool WritersBehind => _job.Sink.Backlog + _readbacks.Count > _job.Sink.Workers + 2;

    // ---------- sub-frame rendering ----------

    private void StepRender()
    {
        // While held, time stays frozen and nothing is stepped. Once the writers catch up,
        // timeScale goes back to the speed of the current sub-frame, and stepping resumes on the
        // next update.
        if (_renderHold)
        {
            if (!WritersBehind)
            {
                _renderHold = false;
                Time.timeScale = _job.SpeedAt(_job.TimeAt(_job.Frame, _job.SubIndex));
            }
            return;
        }
        // The sub-frame time is clamped to the clip, so the last sub-frames never ask for poses
        // past the end.
        float tNext = Mathf.Clamp(_job.TimeAt(_job.Frame, _job.SubIndex), 0f, _data.Duration);
        float speed = _job.SpeedAt(tNext);
        // Recorded time is divided by the speed. For example, a 0.02 s gap at speed 0.5 gives a
        // _renderDt of 0.04.
        _renderDt = Mathf.Max(0f, tNext - _t) / speed;
        _t = tNext;
        _engineT = tNext;
        Time.timeScale = speed;
        // Marks that an update really advanced, so the end-of-frame capture takes exactly one
        // image for it.
        _renderStepped = true;
    }

    private IEnumerator RenderCapture()
    {
        var eof = new WaitForEndOfFrame();
        while (_rendering)
        {
            yield return eof;
            // StopRender may have run during the frame, so the flag is checked again after the
            // wait.
            if (!_rendering) yield break;
            // Any exception ends the render with its message, instead of leaving the coroutine to
            // spin on a broken state.
            try { CaptureSubFrame(); }
            catch (Exception e) { Plugin.Log.LogError($"[render] failed: {e}"); StopRender(error: e.Message); }
        }
    }

    private void CaptureSubFrame()
    {
        long captureT0 = System.Diagnostics.Stopwatch.GetTimestamp();
        try { CaptureSubFrameInner(); }
        finally
        {
            var jb = _job;
            if (jb is not null)
            {
                long t = System.Diagnostics.Stopwatch.GetTimestamp();
                jb.TCapture += t - captureT0;
                // TWall0 is stamped only at the end of the first capture. The wall-clock span
                // therefore leaves out that first sub-frame, and StopRender divides by SubDone -
                // 1.
                if (jb.TWall0 == 0) jb.TWall0 = t;
                jb.TWall1 = t;
            }
        }
    }

    private void CaptureSubFrameInner()
    {
        // Non-blocking drain: it only waits when more than three readbacks are pending.
        DrainReadbacks(false);
        if (_job.Sink.Error != null) { StopRender(error: _job.Sink.Error); return; }
        // The engine ran no update since the last capture (for instance during a hold), so there
        // is nothing new in _camRT.
        if (!_renderStepped) return;
        _renderStepped = false;
        if (Accumulate()) return;       // the render has just stopped
        {
            var jb = _job;
            int perUpdate = Mathf.Max(1, Plugin.RenderSubFramesPerUpdate.Value);
            // Extra sub-frames are drawn by hand in the same engine frame. This stops at a frame
            // boundary (SubIndex back to 0), after a stop, or when the writers fall behind. The
            // next frame's first sub-frame always comes from a real engine update.
            for (int k = 0; k < perUpdate - 1 && _rendering && jb.SubIndex > 0 && !WritersBehind; k++)
            {
                ManualSubFrame();
                if (Accumulate()) return;
            }
            float next = jb.TimeAt(jb.Frame, jb.SubIndex);
            // The engine's next fixed step covers the gap from where the engine clock is to the
            // next sub-frame, divided by the speed there. It never drops below 1e-5 s, so a zero
            // or negative gap still advances the engine.
            Time.captureDeltaTime = Mathf.Max(1e-5f, (next - _engineT) / jb.SpeedAt(next));
        }
        if (WritersBehind)
        {
            // Freezes the simulation. StepRender then does nothing until WritersBehind turns
            // false.
            _renderHold = true;
            Time.timeScale = 0f;
        }
    }

    // Fold _camRT into the frame's accumulator (if there is one) and hand a finished frame to
    // the readback. Returns true when the last frame has been drawn and the render stopped.
    private bool Accumulate()
    {
        var jb = _job;
        int perFrame = jb.SubOf(jb.Frame);
        // SubDone counts every sub-frame, whether drawn by the engine or by hand, and drives the
        // progress bar and the timing log.
        jb.SubDone++;

        RenderTexture latest = _camRT;
        if (perFrame > 1)
        {
            // Two accumulators ping-pong, because a blit cannot read and write the same texture.
            RenderTexture from = _accOnB ? _accB : _accA, to = _accOnB ? _accA : _accB;
            if (jb.SubIndex == 0) jb.WeightSum = 0f;
            float w = jb.WeightOf(jb.Frame, jb.SubIndex);
            jb.WeightSum += w;
            _cmd.Clear();
            _lerp.properties.SetTexture(ToId, _camRT);
            // The first sub-frame starts the average; the rest mix in by their weight's share of
            // the running sum.
            _lerp.properties.SetFloat(InterpId, jb.SubIndex == 0 ? 1f : w / Mathf.Max(1e-6f, jb.WeightSum));
            // With equal weights the factors run 1, 1/2, 1/3…, so after three sub-frames each
            // holds one third of the blend. At SubIndex 0 the factor of 1 throws away whatever the
            // accumulator still held from the previous frame.
            RuntimeUtilities.BlitFullscreenTriangle(_cmd, from, to, _lerp, 0);
            Graphics.ExecuteCommandBuffer(_cmd);
            _accOnB = !_accOnB;
            latest = to;
        }
        // On the frame's last sub-frame the blend, or the raw image when there is one sub-frame,
        // is copied to _finalRT and read back. After that the cursor moves to the next frame.
        if (jb.SubIndex >= perFrame - 1)
        {
            Graphics.Blit(latest, _finalRT);
            RequestReadback(jb.Frame);
            jb.Frame++;
            jb.SubIndex = 0;
        }
        else jb.SubIndex++;
        RenderTexture.active = null;

        // Frame reaching Frames ends the render. Callers must then stop, because the render
        // targets are gone.
        if (jb.Frame >= jb.Frames) { StopRender(cancelled: false); return true; }
        return false;
    }

    // Draws one sub-frame by hand at its own moment: events, pose, camera and late update,
    // then the game camera, the targeted cameras and the UI camera.
    private void ManualSubFrame()
    {
        var jb = _job;
        long tManual0 = System.Diagnostics.Stopwatch.GetTimestamp();
        float prevT = _t;
        float tNext = Mathf.Clamp(jb.TimeAt(jb.Frame, jb.SubIndex), 0f, _data.Duration);
        _renderDt = Mathf.Max(0f, tNext - _t) / jb.SpeedAt(tNext);
        _t = tNext;
        // Events fire only when time moves forward, so a clamped or repeated time fires nothing
        // twice.
        if (_t > prevT) FireEvents(prevT, _t);
        Apply(_t);
        UpdateCamera();
        LateUpdateInner();
        _cam.Render();
        // Targeted cameras render after the game camera, and the UI camera renders last.
        foreach (var cam in _targeted)
            if (cam != null && cam.enabled) cam.Render();
        if (_uiCam != null) _uiCam.Render();
        jb.TManual += System.Diagnostics.Stopwatch.GetTimestamp() - tManual0; jb.ManualCount++;
    }

    // Queues the finished frame for an async readback, or reads it back at once where the
    // platform has no async readback.
    private void RequestReadback(int index)
    {
        if (SystemInfo.supportsAsyncGPUReadback)
            _readbacks.Enqueue((AsyncGPUReadback.Request(_finalRT, 0, TextureFormat.RGBA32, null), index));
        else
        {
            // The CPU texture is made once at _finalRT's size and reused until teardown.
            if (_syncReadback == null) _syncReadback = new Texture2D(_finalRT.width, _finalRT.height,
                TextureFormat.RGBA32, false);
            var prev = RenderTexture.active;
            RenderTexture.active = _finalRT;
            _syncReadback.ReadPixels(new Rect(0, 0, _finalRT.width, _finalRT.height), 0, 0, false);
            // The previous active target is restored, so the synchronous path leaves
            // RenderTexture.active as it was.
            RenderTexture.active = prev;
            var sbuf = _job.Sink.Rent();
            _syncReadback.GetRawTextureData<byte>().CopyTo(sbuf);
            _job.Sink.Submit(sbuf, index);
        }
    }

    private void DrainReadbacks(bool wait)
    {
        while (_readbacks.Count > 0)
        {
            // Only the head of the queue is examined, so frames go to the sink in the order they
            // were requested.
            var (req, idx) = _readbacks.Peek();
            if (!req.done)
            {
                // Unless waiting, leave a few frames in flight instead of stalling on them.
                if (!wait && _readbacks.Count <= 3) break;
                req.WaitForCompletion();
            }
            _readbacks.Dequeue();
            // A failed frame is dequeued and skipped, not resubmitted.
            if (req.hasError)
            {
                // Log enough for a normal render, not forever.
                if (_readbackErrors++ < 5) Plugin.Log.LogWarning($"[render] reading back frame {idx} failed");
                continue;
            }
            var buf = _job.Sink.Rent();
            req.GetData<byte>().CopyTo(buf);
            _job.Sink.Submit(buf, idx);
        }
    }

    private void StopRender(bool cancelled = true, string error = null)
    {
        // Guards against re-entry, since errors, cancel and the last frame can each call this.
        if (!_rendering) return;
        _rendering = false;
        _playing = false;
        var job = _job;
        // Pending GPU reads are finished and handed over before the targets are freed below. Any
        // failure only loses those frames.
        try { AsyncGPUReadback.WaitAllRequests(); DrainReadbacks(true); }
        catch (Exception e) { Plugin.Log.LogWarning($"[render] last frames lost: {e.Message}"); }
        _readbacks.Clear();
        Time.captureDeltaTime = 0f;     // back to wall-clock stepping
        // timeScale 0 leaves the replay paused once the render ends.
        Time.timeScale = 0f;
        QualitySettings.vSyncCount = job.SavedVSync;
        Application.targetFrameRate = job.SavedTargetFps;
        TeardownRenderTargets();
        if (job.SubDone > 1 && job.TWall1 > job.TWall0)
        {
            // Where the time went, per sub-frame.
            double pf = System.Diagnostics.Stopwatch.Frequency;
            double subs = job.SubDone - 1, wall = (job.TWall1 - job.TWall0) / pf;
            // Converts a tick total into average milliseconds per sub-frame.
            double ms(long t) => t / pf * 1000 / subs;
            Plugin.Log.LogDebug($"[render] speed: {subs:0} sub-frames in {wall:0.0}s = {subs / wall:0} per second; per sub-frame {wall * 1000 / subs:0.00} ms: "
                + $"replay update {ms(job.TUpdate):0.00}, late update/HUD {ms(job.TLate):0.00}, our UI {ms(job.TGui):0.00}, capture {ms(job.TCapture):0.00} ms, "
                + $"rest (engine, GPU, game scripts) {wall * 1000 / subs - ms(job.TUpdate) - ms(job.TLate) - ms(job.TGui) - ms(job.TCapture):0.00} ms "
                + $"(vsync was {job.SavedVSync}, frame cap was {job.SavedTargetFps}); {job.ManualCount} drawn by hand" + (job.ManualCount > 0
                    ? $" at {job.TManual / pf * 1000 / job.ManualCount:0.00} ms each" : ""));
        }
        // The render stops here; the video still has to come out of the pipe, which
        // takes a little while. The finished toast is raised when the sink closes.
        {
            int frames = job.Frame;
            var took = DateTime.Now - job.Began;
            string summary = error != null ? $"Render failed after {frames} frames: {error}"
                : cancelled ? $"Render cancelled after {frames}/{job.Frames} frames"
                : $"Rendered {frames} frames in {took.TotalSeconds:0}s";
            Plugin.Log.LogInfo($"[render] {summary} -> {job.Sink.OutputPath}");
            _renderSummary = summary + (job.Format == RenderFormat.PngSequence ? "" : ", finishing the video...");
            Toast(_renderSummary, 4f);
            // The callback only stores a message in _renderDone. PollRenderDone shows it on a
            // later update.
            job.Sink.Finish(cancelled || error != null, sink => _renderDone =
                sink.Error != null ? "Render output error: " + sink.Error
                : (cancelled || error != null) ? $"Saved the {frames} frames rendered before stopping: {sink.OutputPath}"
                : "Saved " + sink.OutputPath);
        }
    }

    // Picks up the message the sink left when it closed and shows it.
    private void PollRenderDone()
    {
        string msg = _renderDone;
        if (msg is null) return;
        // The field is cleared before showing, so each sink message is shown once.
        _renderDone = null;
        Plugin.Log.LogInfo($"[render] {msg}");
        _renderSummary = msg;
        Toast(msg, 8f);
    }

    private void Toast(string text, float seconds = 4f)
    {
        _toast = text;
        // Unscaled time is used because timeScale is 0 both while held and after a render, and
        // scaled time would keep the toast up forever.
        _toastUntil = Time.unscaledTime + seconds;
    }

    // ------------- panel drawing (legacy IMGUI) -------------

    private void DrawAudioPassProgress()
    {
        var ap = _audioPass;
        float rate = Mathf.Max(1, AudioSettings.outputSampleRate);
        // Sample frames become seconds. For example, Need 480000 at 48000 Hz is 10 s. The rate is
        // clamped to at least 1, so a zero rate never divides.
        float need = ap.Need / rate, got = ap.Recording ? ap.Tap.Frames / rate : 0f;
        var panel = new Rect(Ui.W / 2f - 330f, Ui.H - 140f, 660f, 104f);
        Ui.Panel(panel);
        Ui.Text(new Rect(panel.x + 24f, panel.y + 12f, 420f, 28f), "Recording the sound".ToUpperInvariant(),
            18, Ui.Bright, bold: true);
        Ui.Text(new Rect(panel.x + 24f, panel.y + 40f, panel.width - 48f, 20f),
            $"Plays the clip once in real time ({got:0.0} / {need:0.0} s), then the video renders.",
            12, Ui.Dim);
        EscChip(panel);
        Ui.Bar(new Rect(panel.x + 24f, panel.y + 72f, panel.width - 48f, 8f), got / Mathf.Max(0.01f, need), Ui.Accent);
    }

    private void DrawRenderProgress()
    {
        Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), Color.black, 0f);
        var job = _job;
        // The fraction uses sub-frames when their total is known, and whole frames otherwise.
        float done = job.SubTotal > 0 ? (float)job.SubDone / job.SubTotal : (float)job.Frame / job.Frames;
        var elapsed = DateTime.Now - job.Began;
        // The remaining time scales the elapsed time by what is left. With 25% done after 60 s,
        // that is 60 × 0.75 / 0.25 = 180 s, shown as "3:00". Below 1% no estimate is made.
        string eta = done > 0.01f ? $"about {TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - done) / done):m\\:ss} left" : "estimating…";

        if (_finalRT != null && job.Frame > 0)
        {
            // The preview fits the output's aspect into the screen height minus 200 px. If it is
            // then too wide, it is narrowed to the width minus 80 px and its height recomputed.
            float ar = (float)_finalRT.width / _finalRT.height;
            float h = Ui.H - 200f, w = h * ar;
            if (w > Ui.W - 80f) { w = Ui.W - 80f; h = w / ar; }
            var vr = new Rect((Ui.W - w) / 2f, 30f, w, h);
            // The texture is drawn only in the Repaint event, so layout and input passes do not
            // draw it.
            if (Event.current.type == EventType.Repaint)
                UnityEngine.GUI.DrawTexture(vr, _finalRT, ScaleMode.ScaleToFit, false);
            Ui.Border(vr, Ui.Wash(0.12f), 1f, 4f);
        }

        var card = new Rect(Ui.W / 2f - 380f, Ui.H - 140f, 760f, 112f);
        Ui.Panel(card);
        Ui.Text(new Rect(card.x + 24f, card.y + 12f, 420f, 28f), "Rendering".ToUpperInvariant(),
            18, Ui.Bright, bold: true);
        Ui.Text(new Rect(card.x + 24f, card.y + 40f, card.width - 48f, 20f),
            $"frame {job.Frame + 1} / {job.Frames}"
            + (job.SubOf(job.Frame) > 1 ? $"  ·  sub-frame {job.SubIndex + 1}/{job.SubOf(job.Frame)}" : "")
            + $"  ·  {job.W}×{job.H} @ {job.Fps} fps  ·  {job.Format}"
            + (job.Ramp != null ? "  ·  slow-mo" : ""), 12, Ui.Dim);
        EscChip(card);
        Ui.Bar(new Rect(card.x + 24f, card.y + 74f, card.width - 140f, 8f), done, Ui.Accent);
        Ui.Text(new Rect(card.xMax - 110f, card.y + 64f, 90f, 28f), $"{done * 100f:0}%", 20, Ui.Bright, true, TextAnchor.MiddleRight);
        Ui.Text(new Rect(card.x + 24f, card.y + 86f, 300f, 20f), eta, 11, Ui.Faint);
    }

    private static void EscChip(Rect card)
    {
        var chip = new Rect(card.xMax - 140f, card.y + 16f, 116f, 24f);
        Ui.Slant(chip, Ui.Wash(0.08f), Ui.SlantTan);
        Ui.Text(chip, "ESC CANCELS", 11, Ui.Dim, true, TextAnchor.MiddleCenter);
    }

    // TextField with a bound buffer: a bare "if parse" loses every keystroke that does not parse yet.
    private static string IntField(Rect r, ref string buf, ConfigEntry<int> e)
    {
        // The buffer is seeded from the config value only while it is null. It then keeps whatever
        // the user types.
        buf ??= e.Value.ToString();
        string t = Ui.Field(r, buf, 6);
        // Only positive whole numbers reach the config. Partial or invalid text stays in the field
        // without changing the value.
        if (t != buf) { buf = t; if (int.TryParse(t, out var v) && v > 0) e.Value = v; }
        return buf;
    }
}
