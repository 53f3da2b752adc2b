/*
 * Locates an ffmpeg executable and turns captured RGBA frames into output: either numbered PNG
 * files or a stream piped into an ffmpeg process. A caller rents a buffer from a sink, fills it,
 * and submits it with its frame index. Worker threads take frames off a shared queue, write them,
 * and return the buffers to a pool. Finish stops intake, waits on a background thread for the
 * workers to drain the queue, then closes the sink and runs the completion callback. The first
 * write or close error is kept in Error, and any frames after it are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Object = UnityEngine.Object;

namespace Streplay
{
    static class Ffmpeg
    {
        public static string DropFolder
        {
            get { return Path.Combine(Plugin.ReplayFolder.Value, "ffmpeg"); }
        }

        /// <summary>Finds an ffmpeg.exe to encode render jobs with. Anywhere counts; people don't all keep plugins in one folder.</summary>
        public static string Find()
        {
            // Without the companion there is nothing to run ffmpeg with, so no path is returned
            // even when an executable exists.
            if (!FfmpegBridge.Installed)
                return null;
            List<string> candidates = new List<string>();
            // The setting may name the file itself or a folder holding it; surrounding quotes from
            // a pasted path are removed. Path.Combine can throw on bad characters, so those
            // additions are guarded.
            string configured = Plugin.FfmpegPath.Value?.Trim().Trim('"');
            if (!string.IsNullOrEmpty(configured))
            {
                candidates.Add(configured);
                try { candidates.Add(Path.Combine(configured, "ffmpeg.exe")); candidates.Add(Path.Combine(configured, "bin", "ffmpeg.exe")); } catch { }
            }
            candidates.Add(Path.Combine(DropFolder, "ffmpeg.exe"));
            candidates.Add(Path.Combine(DropFolder, "bin", "ffmpeg.exe"));
            // Next to this dll.
            try { candidates.Add(Path.Combine(Path.GetDirectoryName(typeof(Ffmpeg).Assembly.Location) ?? "", "ffmpeg.exe")); } catch { }
            try
            {
                // Looks one and two levels below the BepInEx plugins folder.
                foreach (string pluginDir in Directory.GetDirectories(Paths.PluginPath))
                {
                    candidates.Add(Path.Combine(pluginDir, "ffmpeg.exe"));
                    foreach (string sub in Directory.GetDirectories(pluginDir))
                        candidates.Add(Path.Combine(sub, "ffmpeg.exe"));
                }
            }
            catch { }
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                try
                {
                    if (dir.Trim().Length > 0)
                        candidates.Add(Path.Combine(dir.Trim().Trim('"'), "ffmpeg.exe"));
                }
                catch { }
            foreach (string path in candidates)
                try
                {
                    // Only entries ending in .exe are tried, so a configured folder is skipped and
                    // only its combined variants can match. The first existing file in list order
                    // wins.
                    if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                        return Path.GetFullPath(path);
                }
                catch { }
            return null;
        }

        static string _cached;
        /// <summary>
        /// Starting at -100 makes the first read of Cached run Find.
        /// </summary>
        static float _checkedAt = -100f;

        public static string Cached
        {
            get
            {
                // Searches again only when more than 3 unscaled seconds have passed. Reads at 10.0
                // and 12.5 share one result; a read at 13.1 searches again.
                if (Time.unscaledTime - _checkedAt > 3f)
                {
                    _cached = Find();
                    _checkedAt = Time.unscaledTime;
                }
                return _cached;
            }
        }

        public static string NotFoundMessage
        {
            get
            {
                if (FfmpegBridge.Installed)
                    return "ffmpeg not found, so renders are PNG frames. Reinstall STREPLAY_FFMPEG, or put ffmpeg.exe in " + DropFolder + " (or set Render.FfmpegPath).";
                return "Renders are PNG frames. For MP4/MOV, install the STREPLAY_FFMPEG package (it has ffmpeg and what STREPLAY needs to run it).";
            }
        }
    }

    /// <summary>
    /// Base for frame writers: queue, buffer pool and worker threads are shared, and subclasses
    /// supply Write and Close.
    /// </summary>
    abstract class FrameSink
    {
        protected readonly int W;
        protected readonly int H;
        public int Workers { get; private set; }
        /// <summary>
        /// The frame index travels with the buffer, so several workers can write out of order and
        /// still name frames correctly.
        /// </summary>
        readonly BlockingCollection<(byte[] rgba, int index)> _queue = new BlockingCollection<(byte[] rgba, int index)>();
        readonly ConcurrentBag<byte[]> _pool = new ConcurrentBag<byte[]>();
        readonly List<Thread> _threads = new List<Thread>();
        protected FrameSink(int w, int h) { W = w; H = h; }

        protected void StartWorkers(int count)
        {
            Workers = count;
            for (int i = 0; i < count; i++)
            {
                Thread t = new Thread(Work) { IsBackground = true, Name = "Streplay render writer" };
                _threads.Add(t);
                t.Start();
            }
        }

        /// <summary>
        /// Every buffer is W×H×4 bytes, for example 1920×1080 gives 8,294,400. A pooled buffer
        /// keeps its old contents until the caller overwrites it.
        /// </summary>
        public byte[] Rent()
        {
            if (_pool.TryTake(out byte[] b)) return b;
            return new byte[W * H * 4];
        }

        public void Submit(byte[] rgba, int index)
        {
            // After an error the frame is dropped and its buffer goes straight back to the pool.
            // After Finish, CompleteAdding makes Add throw InvalidOperationException, so nothing
            // may be submitted then.
            if (_error != null) { _pool.Add(rgba); return; }
            // Counted before queuing, so Backlog never reports fewer frames than are actually
            // queued.
            Interlocked.Increment(ref _backlog);
            _queue.Add((rgba, index));
        }

        void Work()
        {
            // Blocks while the queue is empty, and ends once CompleteAdding was called and
            // everything queued has been taken.
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // Frames taken after an error are skipped but still drained, so the loop ends
                    // and their buffers are reused.
                    if (_error == null)
                    {
                        Write(item.rgba, item.index);
                        Interlocked.Increment(ref _written);
                    }
                }
                catch (Exception e) { if (_error == null) _error = e.Message; }
                _pool.Add(item.rgba);
                Interlocked.Decrement(ref _backlog);
            }
        }

        protected abstract void Write(byte[] rgba, int index);
        protected virtual void Close(bool cancelled) { }

        /// <summary>
        /// Written by worker and finish threads and read by the submitting thread.
        /// </summary>
        volatile string _error;
        int _written;
        int _backlog;
        public int Backlog { get { return Volatile.Read(ref _backlog); } }
        public string Error { get { return _error; } }
        public int Written { get { return _written; } }
        public string OutputPath { get; protected set; }
        public bool Finished { get; private set; }

        /// <summary>
        /// Intake is completed first so the workers can exit. Close runs only after every worker
        /// has joined, so every written frame precedes it. The done callback runs before Finished
        /// turns true, so a caller polling Finished knows done has returned.
        /// </summary>
        public void Finish(bool cancelled, Action<FrameSink> done)
        {
            _queue.CompleteAdding();
            new Thread(() =>
            {
                foreach (Thread t in _threads) t.Join();
                try { Close(cancelled); }
                catch (Exception e) { if (_error == null) _error = e.Message; }
                done?.Invoke(this);
                Finished = true;
            })
            { IsBackground = true, Name = "Streplay render finish" }.Start();
        }
    }

    sealed class PngSink : FrameSink
    {
        readonly string _dir;
        /// <summary>
        /// Worker count is half the processor count, kept between 1 and 4: 2 cores give 1, 6 give
        /// 3, 16 give 4.
        /// </summary>
        public PngSink(string dir, int w, int h) : base(w, h)
        {
            _dir = dir;
            OutputPath = dir;
            // PNG encoding is the whole cost; spread it over a few threads.
            StartWorkers(Math.Max(1, Math.Min(4, SystemInfo.processorCount / 2)));
        }

        /// <summary>
        /// Alpha is forced to 255 in the rented buffer itself, before it returns to the pool.
        /// </summary>
        protected override void Write(byte[] rgba, int index)
        {
            // Opaque video.
            for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
            byte[] png = ImageConversion.EncodeArrayToPNG(rgba, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)W, (uint)H);
            // The index is zero-padded to five digits, so frame 7 becomes frame_00007.png; indices
            // above 99999 just get longer names.
            File.WriteAllBytes(Path.Combine(_dir, "frame_" + index.ToString("00000") + ".png"), png);
        }
    }

    sealed class FfmpegSink : FrameSink
    {
        readonly object _enc;
        readonly Stream _stdin;
        readonly string _audio;

        /// <summary>The file ffmpeg writes for a format. ProRes goes in a .mov; the others are .mp4.</summary>
        public static string Extension(RenderFormat f)
        {
            return f == RenderFormat.ProRes4444 ? ".mov" : ".mp4";
        }

        /// <summary>
        /// Raw RGBA arrives on stdin at the given size and rate. The preset defaults to medium for
        /// H265 and slow for H264, and ProRes uses neither crf nor preset.
        /// </summary>
        public FfmpegSink(string ffmpeg, string output, RenderFormat format, int w, int h, int fps, int crf, string audio, string preset = null)
            : base(w, h)
        {
            OutputPath = output;
            _audio = audio;
            string vcodec;
            switch (format)
            {
                case RenderFormat.H265:
                    vcodec = "-c:v libx265 -preset " + (preset ?? "medium") + " -crf " + crf + " -pix_fmt yuv420p10le -tag:v hvc1 -x265-params log-level=error";
                    break;
                case RenderFormat.ProRes4444:
                    vcodec = "-c:v prores_ks -profile:v 4 -pix_fmt yuv444p10le -vendor apl0";
                    break;
                default: // H264
                    vcodec = "-c:v libx264 -preset " + (preset ?? "slow") + " -crf " + crf + " -pix_fmt yuv420p";
                    break;
            }
            bool hasAudio = audio != null;
            // Video comes from input 0 (stdin) and audio from input 1: PCM inside the ProRes .mov,
            // 320k AAC otherwise.
            string audioIn = hasAudio ? "-i \"" + audio + "\" -map 0:v -map 1:a " + (format == RenderFormat.ProRes4444 ? "-c:a pcm_s16le " : "-c:a aac -b:a 320k ") : "";
            // The capture stream is flipped (GL reads bottom-up) and full-range,
            // so the flip and the matrix tags are the encoder's job.
            string args = "-hide_banner -loglevel warning -y "
                + "-f rawvideo -pix_fmt rgba -s " + w + "x" + h + " -framerate " + fps + " -i - " + audioIn
                + "-vf \"vflip,scale=out_color_matrix=bt709:out_range=tv\" "
                + vcodec + " -colorspace bt709 -color_primaries bt709 -color_trc bt709 "
                + (format == RenderFormat.ProRes4444 ? "" : "-movflags +faststart ")
                + "\"" + output + "\"";
            Plugin.Log.LogDebug("[render] " + ffmpeg + " " + args);
            _enc = FfmpegBridge.Start(ffmpeg, args);
            _stdin = FfmpegBridge.Input(_enc);
            // A single writer keeps frames reaching stdin in index order.
            StartWorkers(1);
        }

        protected override void Write(byte[] rgba, int index)
        {

            // Checking first turns a dead encoder into an error carrying its last log, instead of
            // a bare pipe failure.
            if (FfmpegBridge.HasExited(_enc))
                throw new IOException("ffmpeg stopped: " + FfmpegBridge.LastLog(_enc));
            _stdin.Write(rgba, 0, rgba.Length);
        }

        protected override void Close(bool cancelled)
        {
            // A nonzero exit code throws, and the base Finish records that as Error.
            int code = FfmpegBridge.Finish(_enc);
            string log = FfmpegBridge.LastLog(_enc);
            if (code != 0)
                throw new IOException("ffmpeg exit code " + code + ": " + log);
            Plugin.Log.LogDebug("[render] ffmpeg finished " + OutputPath + (log.Length > 0 ? " (" + log + ")" : ""));
            // The audio file is deleted only after a successful, uncancelled encode; a delete that
            // fails with an IOException is ignored.
            if (!cancelled && _audio != null)
                try { File.Delete(_audio); } catch (IOException) { }
        }
    }
}
