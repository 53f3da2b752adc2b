using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Streplay.Tests.HostFixture;

namespace Streplay.Tests;

/// <summary>A clip of a replay renders to PNG frames or, through the companion, to MP4/MOV, with its sound.</summary>
[Collection("Host")]
public sealed class RenderTests(HostFixture host)
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static ReplayPlayer P => ReplayPlayer.Instance;
    static T Get<T>(string field) => (T)typeof(ReplayPlayer).GetField(field, Any).GetValue(P);
    static float Duration => Get<ReplayData>("_data").Duration;

    // One round, recorded once for every test here (Alice turns at ~0.5 s and kills Bob at ~1.5 s).
    static string _round;
    string Round()
    {
        if (_round != null) return _round;
        string saved = Plugin.ReplayFolder.Value, dir = Directory.CreateTempSubdirectory("streplay-render-round-").FullName;
        Plugin.ReplayFolder.Value = dir;
        try
        {
            host.Run("menu", "join Factory Alice Bob Carol", "wait 0.5", "walk Alice 2 0 3", "aim Alice 30 0",
                "sound Alice Gunshot", "shoot Alice", "wait 1", "kill Alice Bob Revolver head", "wait 2", "leave", "menu", "wait 0.5");
        }
        finally { Plugin.ReplayFolder.Value = saved; }
        return _round = dir;
    }

    /// <summary>Runs body in the recorded round's folder with tiny renders into a fresh output folder; restores every render setting after.</summary>
    void WithRound(Action<string> body)
    {
        var entries = typeof(Plugin).GetFields(Any).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)
            && (f.Name.StartsWith("Render") || f.Name.StartsWith("SlowMo") || f.Name == "FfmpegPath"))
            .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
        var saved = entries.Select(e => e.BoxedValue).ToList();
        string folder = Plugin.ReplayFolder.Value, round = Round(), output = Directory.CreateTempSubdirectory("streplay-renders-").FullName;
        host.Run("menu");
        Plugin.ReplayFolder.Value = round;
        (Plugin.RenderWidth.Value, Plugin.RenderHeight.Value, Plugin.RenderFps.Value) = (64, 36, 60);
        Plugin.RenderFolder.Value = output;
        Plugin.SlowMoKills.Value = false;
        try { body(output); }
        finally
        {
            if (ReplayPlayer.Active)
            {
                if (P.RenderBusy) P.TestCancelRender();
                Until(() => !P.RenderBusy, "the render to stop", 20);
                P.Exit();
            }
            host.Run("menu", "wait 0.2");
            for (int i = 0; i < entries.Count; i++) entries[i].BoxedValue = saved[i];
            Plugin.ReplayFolder.Value = folder;
            typeof(Ffmpeg).GetField("_checkedAt", Any).SetValue(null, -100f);   // the panel looks for ffmpeg again
        }
    }

    static void Open()
    {
        P.Open(ReplayMeta.Load(Directory.GetFiles(Plugin.ReplayFolder.Value, "*.strp.json").Single()), 0f);
        Until(() => P.TestIsReady, "the replay to open", 20);
        P.TestSetPlaying(false);
        P.TestRenderPanel(false);
    }

    /// <summary>Sets the clip with the I and O keys: In at a, Out three frame steps later (0.05 s: 3 frames at 60 fps).</summary>
    void ClipWithKeys(float a)
    {
        P.Seek(a);
        host.Run("key I", "key Period", "key Period", "key Period", "key O");
    }

    void ClickStart()
    {
        P.TestRenderPanel(true);
        host.Run("frames 2");
        var b = HostScreen.Texts.First(x => x.Text == "START RENDER").Rect;
        host.Run($"click {b.center.x} {b.center.y}", "frames 1");
    }

    /// <summary>Waits for the render and its output to finish and the closing message to be shown; returns it.</summary>
    static string Done()
    {
        Until(() => !Get<bool>("_startRender") && !P.RenderBusy && Get<string>("_renderDone") == null, "the render", 20);
        return P.TestRenderSummary;
    }

    static string FakeFfmpeg(string dir, string body)
    {
        string exe = Path.Combine(dir, "ffmpeg.exe");
        File.WriteAllText(exe, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return exe;
    }

    [Fact]
    public void WithoutFfmpegAClipRendersToPngFramesWithItsSoundAndASecondRenderReusesIt() => WithRound(output =>
    {
        // The companion is there but its ffmpeg is not: renders fall back to PNG frames, and the panel says why.
        string link = Path.Combine(host.GameDir, "BepInEx", "plugins", "StreplayFfmpeg", "ffmpeg.exe"), away = link + ".away";
        File.Move(link, away);
        try
        {
            Plugin.RenderFormatSetting.Value = RenderFormat.H264;
            Plugin.RenderSubFrames.Value = 8;
            if (!Screen().Contains("REPLAYS")) host.Run("key F10");   // it is open already after a replay was closed
            Until(() => Screen().Contains("WATCH"), "the browser's list", 20);
            var watch = HostScreen.Texts.First(x => x.Text == "WATCH").Rect;
            host.Run($"click {watch.center.x} {watch.center.y}");
            Until(() => P.TestIsReady, "the replay to open", 20);
            P.TestSetPlaying(false);
            P.TestRenderPanel(false);
            ClipWithKeys(1.25f);   // a range no other test renders, so its sound is not cached yet
            host.Run("key R", "wait 3.1");   // the panel's ffmpeg lookup is cached for 3 s
            Assert.Contains("0:01.25 → 0:01.30  ·  0.05 s of video  ·  3 frames", Screen());
            Assert.Contains(Ffmpeg.NotFoundMessage, Screen());
            Assert.StartsWith("ffmpeg not found", Ffmpeg.NotFoundMessage);

            int n = host.Log.Count;
            ClickStart();
            Assert.Contains("RECORDING THE SOUND", Screen());
            string saved = Done();
            var log = host.Log.Skip(n).ToList();
            Assert.Contains(log, l => l.Contains("[render] sound: 2400 samples x 2 ch @ 48000 Hz"));
            Assert.Contains(log, l => l.Contains("3 frames 64x36 @ 60fps, motion blur") && l.Contains("PngSequence"));
            string dir = Directory.GetDirectories(output).Single();
            Assert.Equal("Saved " + dir, saved);
            Assert.Contains(saved, Screen());
            Assert.Equal(new[] { "audio.wav", "frame_00000.png", "frame_00001.png", "frame_00002.png" },
                Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            byte[] png = File.ReadAllBytes(Path.Combine(dir, "frame_00001.png"));
            Assert.Equal((64, 36), (ReadBE(png, 16), ReadBE(png, 20)));
            Assert.Equal(44 + 2400 * 4, new FileInfo(Path.Combine(dir, "audio.wav")).Length);

            // The same range again: the sound is not recorded a second time.
            n = host.Log.Count;
            host.Run("wait 1");   // a new name (it carries the time of day)
            ClickStart();
            Assert.DoesNotContain("RECORDING THE SOUND", Screen());
            Assert.StartsWith("Saved ", Done());
            Assert.Contains(host.Log.Skip(n), l => l.Contains("reusing the sound recorded for this range"));
            Assert.All(Directory.GetDirectories(output), d => Assert.True(File.Exists(Path.Combine(d, "audio.wav"))));
        }
        finally
        {
            File.Move(away, link);
        }
    });

    static int ReadBE(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    [Fact]
    public void ThroughTheCompanionAClipRendersToAnMp4WithItsSound() => WithRound(output =>
    {
        Plugin.RenderFormatSetting.Value = RenderFormat.H264;
        Plugin.RenderMotionBlur.Value = false;
        Open();
        ClipWithKeys(1f);
        host.Run("key R", "frames 2");
        Assert.Contains("ffmpeg: " + Path.Combine(host.GameDir, "BepInEx", "plugins", "StreplayFfmpeg", "ffmpeg.exe"), Screen());
        // The fields show the stored size, and keep what doesn't parse as a size out of the setting.
        var height = HostScreen.Texts.Single(x => x.Text == "36").Rect;
        host.Run($"click {height.center.x} {height.center.y}", "type abc", "type 0", "frames 1");
        Assert.Equal((64, 36), (Plugin.RenderWidth.Value, Plugin.RenderHeight.Value));
        host.Run("type 36", "key Return");
        ClickStart();
        string saved = Done(), mp4 = Directory.GetFiles(output, "*.mp4").Single();
        Assert.Equal("Saved " + mp4, saved);
        Assert.Empty(Directory.GetFiles(output, "*.wav"));   // muxed in, then removed

        var psi = new ProcessStartInfo("ffprobe", $"-v error -count_frames -show_entries stream=codec_type,codec_name,width,height,nb_read_frames -of compact \"{mp4}\"")
        { RedirectStandardOutput = true };
        using var probe = Process.Start(psi);
        var streams = probe.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('|').Skip(1).Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => kv[1])).ToList();
        probe.WaitForExit();
        var video = streams.Single(s => s["codec_type"] == "video");
        Assert.Equal(("h264", "64", "36", "3"), (video["codec_name"], video["width"], video["height"], video["nb_read_frames"]));
        Assert.Equal("aac", streams.Single(s => s["codec_type"] == "audio")["codec_name"]);
    });

    [Fact]
    public void PlanFramesSlowMoAndPlanSubFrames()
    {
        var plan = typeof(ReplayPlayer).GetMethod("PlanFrames", Any);
        (float[] ft, int frames) Plan(float a, float b, float speed, ReplayPlayer.SlowMo ramp)
            => ((float[], int))plan.Invoke(null, new object[] { a, b, speed, 60, ramp });

        // Without a ramp: one frame per 1/60 s of replay, at least one.
        var (ft, frames) = Plan(1f, 2f, 1f, null);
        Assert.Equal((60, 61), (frames, ft.Length));
        Assert.Equal(1f + 30f / 60f, ft[30], 4);
        Assert.Equal(2f, ft[60], 4);
        Assert.Equal(1, Plan(1f, 1f, 1f, null).frames);

        // The ramp: full slow motion within Hold/2 of a kill, eased back to 1 over Ease, the slowest of overlapping kills.
        var ramp = new ReplayPlayer.SlowMo { Speed = 0.5f, Hold = 1f, Ease = 0.2f, At = { 5f } };
        Assert.Equal(0.5f, ramp.Factor(5.4f));
        Assert.Equal(0.75f, ramp.Factor(5.6f), 3);
        Assert.Equal(1f, ramp.Factor(5.8f));
        ramp.At.Add(6f);
        Assert.Equal(0.5f, ramp.Factor(5.6f), 3);
        ramp.At.RemoveAt(1);

        // 4-6 s: 0.6 s at full speed, two 0.2 s eases (about 0.28 s each) and 1 s at half speed (2 s): about 3.15 s of video.
        (ft, frames) = Plan(4f, 6f, 1f, ramp);
        Assert.InRange(frames, 186, 194);
        Assert.Equal(1f / 60f, ft[10] - ft[9], 4);
        int atKill = Array.FindIndex(ft, t => t >= 5f);
        Assert.Equal(0.5f / 60f, ft[atKill + 1] - ft[atKill], 4);
        Assert.InRange(ft[frames - 1], 6f - 0.51f / 60f, 6f + 0.5f / 60f);

        // Adaptive sub-frames: the minimum where the camera is still, more (up to the cap) where it turns.
        WithRound(_ =>
        {
            Open();
            var jobType = typeof(ReplayPlayer).GetNestedType("RenderJob", Any);
            var job = Activator.CreateInstance(jobType, true);
            void Set(string f, object v) => jobType.GetField(f).SetValue(job, v);
            (ft, frames) = Plan(0f, Duration, 1f, null);
            Set("FrameT", ft); Set("Frames", frames); Set("H", 1080); Set("Sub", 4); Set("MaxSub", 24); Set("Shutter", 1f);
            typeof(ReplayPlayer).GetMethod("PlanSubFrames", Any).Invoke(P, new[] { job });
            var subs = (int[])jobType.GetField("SubN").GetValue(job);
            Assert.Equal(frames, subs.Length);
            Assert.Equal(4, subs.Min());
            Assert.Equal(24, subs.Max());
            Assert.True(subs.Count(s => s == 4) > frames / 2);
        });
    }

    [Fact]
    public void TheRangeRulesAndTheirMessages() => WithRound(output =>
    {
        Plugin.RenderAudio.Value = true;
        Plugin.RenderFormatSetting.Value = RenderFormat.H264;
        Open();
        string dur = ReplayPlayer.Fmt(Duration);
        void StartsSound(string range)
        {
            int n = host.Log.Count;
            ClickStart();
            Assert.Contains(host.Log.Skip(n), l => l.Contains($"recording the sound of {range} in real time first"));
            P.TestCancelRender();
        }
        // No In or Out: the playhead to the end.
        P.Seek(1.5f);
        StartsSound("0:01.50-" + dur);
        // An Out before the In: the In to the end.
        P.Seek(2f);
        host.Run("key I");
        P.Seek(1f);
        host.Run("key O");
        StartsSound("0:02.00-" + dur);
        // Nothing after the In.
        P.Seek(Duration);
        host.Run("key I");
        ClickStart();
        Assert.False(P.RenderBusy);
        Assert.Contains("Nothing to render: set an in point before the out point", Screen());

        // While the video of the last render is still being finished, a new one waits.
        Plugin.RenderAudio.Value = false;
        Plugin.RenderMotionBlur.Value = false;
        Plugin.FfmpegPath.Value = FakeFfmpeg(output, "cat > /dev/null\nsleep 1");
        P.TestRender(1f, 1.05f);
        Until(() => P.TestRenderSummary?.Contains("finishing the video") == true, "the frames", 20);
        ClickStart();
        Assert.Contains("Still finishing the previous render", Screen());
        Assert.StartsWith("Saved ", Done());
    });

    [Fact]
    public void EscCancelsTheSoundPassAndTheFramesKeepingWhatWasRendered() => WithRound(output =>
    {
        Plugin.RenderFormatSetting.Value = RenderFormat.PngSequence;
        Plugin.RenderAudio.Value = true;
        Plugin.RenderMotionBlur.Value = true;
        Open();
        ClickStart();
        Assert.Contains("RECORDING THE SOUND", Screen());
        host.Run("key Escape");
        Assert.False(P.RenderBusy);
        Assert.Equal("Render cancelled", P.TestRenderSummary);
        Assert.True(ReplayPlayer.Active);

        // The frames: the progress card, then Esc; the frames written so far stay.
        Plugin.RenderAudio.Value = false;
        P.Seek(0f);
        ClickStart();
        host.Run("frames 20");
        string card = Screen();
        Assert.Contains("RENDERING", card);
        Assert.Contains("ESC CANCELS", card);
        Assert.Matches(@"frame \d+ / \d+  ·  sub-frame \d+/\d+  ·  64×36 @ 60 fps  ·  PngSequence", card);
        // The game's own motion blur is off while the render draws its own, and back on after.
        var blurs = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.MotionBlur>();
        Assert.NotEmpty(blurs);
        Assert.All(blurs, b => Assert.False(b.enabled.value));
        int n = host.Log.Count;
        host.Run("key Escape");
        Assert.All(blurs, b => Assert.True(b.enabled.value));
        var m = host.Log.Skip(n).Select(l => System.Text.RegularExpressions.Regex.Match(l, @"\[render\] Render cancelled after (\d+)/(\d+) frames -> ")).Single(x => x.Success);
        int kept = int.Parse(m.Groups[1].Value);
        Assert.InRange(kept, 1, int.Parse(m.Groups[2].Value) - 1);
        string dir = Directory.GetDirectories(output).Single();
        Assert.Equal($"Saved the {kept} frames rendered before stopping: {dir}", Done());
        Assert.Equal(kept, Directory.GetFiles(dir, "frame_*.png").Length);
        Assert.True(ReplayPlayer.Active);
    });

    [Fact]
    public void AnFfmpegThatFailsIsReportedWithItsMessage() => WithRound(output =>
    {
        Plugin.RenderAudio.Value = false;
        Plugin.RenderMotionBlur.Value = false;
        Plugin.RenderFormatSetting.Value = RenderFormat.H264;
        Plugin.FfmpegPath.Value = FakeFfmpeg(output, "echo \"Unknown encoder 'libx264'\" >&2\nexit 1");
        Open();
        P.TestRender(1f, 1.05f);
        string msg = Done();
        Assert.StartsWith("Render output error: ffmpeg ", msg);
        Assert.EndsWith("Unknown encoder 'libx264'", msg);
    });

    [Fact]
    public void TheWavWriterWritesTheTapsSoundAsIsOrRemapped()
    {
        var go = new GameObject("wav test");
        bool mute = Plugin.RenderMuteSoundPass.Value;
        string path = Path.Combine(Path.GetTempPath(), $"streplay-wav-{Guid.NewGuid():N}.wav");
        try
        {
            Plugin.RenderMuteSoundPass.Value = true;
            var tap = go.AddComponent<AudioTap>();
            var feed = typeof(AudioTap).GetMethod("OnAudioFilterRead", Any);
            float[] data = { 0.5f, -0.5f, 1.5f, -2f, 0.25f, 0.25f };
            feed.Invoke(tap, new object[] { data.ToArray(), 2 });   // before Begin: not kept
            tap.Begin();
            feed.Invoke(tap, new object[] { data, 2 });
            Assert.All(data, v => Assert.Equal(0f, v));   // the speakers get silence
            Assert.Equal(3, tap.Frames);

            // As is: 16-bit PCM clamped to ±1, padded with silence to the length asked for.
            tap.WriteWav(path, 4);
            var (head, s) = ReadWav(path);
            Assert.Equal(("RIFF", 36 + 16, "WAVEfmt ", 2, 48000, 48000 * 4, "data", 16), head);
            Assert.Equal(new[] { 16384, -16384, 32767, -32768, 8192, 8192, 0, 0 }, s);

            // Remapped: each output frame reads an interpolated captured frame (the last one held, silence beyond), times the gain.
            double[] src = { 0.5, 1.5, 2.5, 5 };
            tap.WriteWavMapped(path, 4, f => src[f], 0.5f);
            (head, s) = ReadWav(path);
            Assert.Equal(16, head.Item8);
            int[] want = { 16384, -20479, 14336, -14336, 4096, 4096, 0, 0 };
            for (int i = 0; i < want.Length; i++) Assert.InRange(s[i], want[i] - 1, want[i] + 1);
        }
        finally
        {
            Plugin.RenderMuteSoundPass.Value = mute;
            UnityEngine.Object.Destroy(go);
            File.Delete(path);
        }
    }

    static ((string, int, string, int, int, int, string, int), int[]) ReadWav(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        string Tag(int n) => new string(r.ReadChars(n));
        string riff = Tag(4); int size = r.ReadInt32(); string wave = Tag(8); r.ReadInt32(); r.ReadInt16();
        int ch = r.ReadInt16(); int rate = r.ReadInt32(), bps = r.ReadInt32(); r.ReadInt16(); r.ReadInt16();
        string data = Tag(4); int len = r.ReadInt32();
        var samples = new List<int>();
        for (int i = 0; i < len / 2; i++) samples.Add(r.ReadInt16());
        return ((riff, size, wave, ch, rate, bps, data, len), samples.ToArray());
    }
}
