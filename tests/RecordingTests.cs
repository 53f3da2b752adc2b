using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Streplay.Tests.HostFixture;

namespace Streplay.Tests;

/// <summary>Every round played is saved as .strp + .strp.json, with markers, sounds, the disk guard and retention.</summary>
[Collection("Host")]
public sealed class RecordingTests(HostFixture host)
{
    /// <summary>Runs body from the main menu with a fresh, empty replay folder; restores the folder and the settings after.</summary>
    void InFreshFolder(Action<string> body)
    {
        string saved = Plugin.ReplayFolder.Value, dir = Directory.CreateTempSubdirectory("streplay-rec-").FullName;
        bool rec = Plugin.RecordEnabled.Value;
        float limit = Plugin.MaxFolderSizeGB.Value;
        host.Run("menu");
        Plugin.ReplayFolder.Value = dir;
        try { body(dir); }
        finally
        {
            host.Run("menu");
            Disk.TestFree = -1;
            Plugin.RecordEnabled.Value = rec;
            Plugin.MaxFolderSizeGB.Value = limit;
            Until(() => !Retention.Running, "the retention pass");
            Plugin.ReplayFolder.Value = saved;
            Directory.Delete(dir, true);
        }
    }

    /// <summary>The rounds saved in dir, oldest first.</summary>
    static List<ReplayMeta> Rounds(string dir) =>
        Directory.GetFiles(dir, "*.strp.json").Select(ReplayMeta.Load).OrderBy(m => m.StartUtc).ToList();

    [Fact]
    public void PlayedRoundIsSavedAsReplayAndSidecar() => InFreshFolder(dir =>
    {
        host.Run("join Factory Alice Bob Carol", "wait 1");
        Assert.Contains("REC", host.Run("screen"));
        // Play on a networked source (the game's longer sounds) makes it a tracked source.
        var voice = UnityEngine.Object.FindObjectsOfType<PlayerValues>().Single(v => v.playerClient.PlayerName == "Alice").GetComponent<AudioSource>();
        voice.clip = Sounds.Clip("engine", 0.5f);
        voice.Play();
        host.Run("walk Alice 2 0 3", "aim Alice 20 -5", "shoot Alice", "sound Bob taunt", "sound Bob VOICE_7", "wait 1",
            "kill Alice Bob Bayshore head", "wait 1", "kill Carol Alice Shotgun", "wait 2");
        Assert.Single(Directory.GetFiles(dir, "*.strp"));
        host.Run("leave", "wait 1");
        Assert.DoesNotContain("REC", host.Run("screen"));

        var meta = Assert.Single(Rounds(dir));
        Assert.True(File.Exists(meta.ReplayPath));
        Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_Factory\.strp$", meta.ReplayFile);
        Assert.True(meta.Finished);
        Assert.InRange(meta.Duration, 5f, 6f);
        Assert.Equal((1, 1), (meta.Take, meta.Part));
        Assert.Equal(new[] { "Alice", "Bob", "Carol" }, meta.Players.OrderBy(p => p.PlayerId).Select(p => p.Name));
        Assert.Equal("Alice", Assert.Single(meta.Players, p => p.IsLocal).Name);
        Assert.Equal(new[] { "Kill: Bob", "Died" }, meta.Markers.Select(m => m.Label));

        var data = ReplayIO.Read(meta.ReplayPath);
        Assert.Equal("Factory", data.Header.Scene);
        Assert.InRange(data.Frames.Count, 250, 400);
        var alice = Assert.Single(data.Objects, o => o.Player?.Name == "Alice");
        Assert.True(alice.Player.IsLocal && alice.IsPlayer);
        Assert.Equal(new[] { "Alice", "Bob", "Carol" }, data.Objects.Where(o => o.IsPlayer).Select(o => o.Player.Name).OrderBy(n => n));
        Assert.Contains(data.Objects, o => o.Name == "Crate" && o.IsSceneObject);
        Assert.Equal(9, alice.BonePaths.Length);
        var pose = data.Frames[^1].Objects.Single(s => s.Obj == alice.Index);
        Assert.Equal(new Vector3(2f, 0f, 3f), pose.Pos);
        Assert.True(pose.HasPlayer && pose.VmPos.Length > 0 && pose.BoneRot.Length == 9);
        Assert.Equal(new[] { "ExplodeForAll", "RpcSendChatLineToAllObservers", "ShootObservers", "SpawnVFX" },
            data.Events.Select(e => e.Method).Distinct().OrderBy(m => m));
        var shot = Assert.Single(data.Sounds, s => s.Clip == "bayshore_shot");
        Assert.True(shot.InRpc);
        Assert.Equal("ShootObservers", shot.Rpc.Method);
        Assert.False(Assert.Single(data.Sounds, s => s.Clip == "taunt").InRpc);
        Assert.Contains(data.Sounds, s => s.Clip == "kill_confirm");
        Assert.DoesNotContain(data.Sounds, s => s.Clip.StartsWith("VOICE"));   // IgnoredSoundClips
        var tracked = Assert.Single(data.AudioSources.Values);
        Assert.Equal(alice.Index, tracked.Obj);
        Assert.Equal(new[] { (true, "engine"), (false, "engine") }, tracked.States.Select(st => (st.Playing, st.Clip)));
        Assert.Equal(new[] { "Kill", "Died" }, data.Markers.Select(m => m.Label));
        Assert.NotEmpty(data.ViewStates);
        Assert.NotEmpty(data.Ui);
    });

    [Fact]
    public void TakesAndPartsChainShortTakesDropAndF9Toggles() => InFreshFolder(dir =>
    {
        string nonMap = Plugin.NonMapScenes.Value;
        try
        {
            // Non-map scenes are never recorded: the menu, the victory screen and a scene listed in NonMapScenes.
            Plugin.NonMapScenes.Value = nonMap + ",Rooftops";
            host.Run("join Rooftops Alice Bob", "wait 1", "leave");
            Assert.Empty(Directory.GetFiles(dir));

            // A new take after 3 s closes the file; F9 off and on within a take starts its next part.
            host.Run("join Factory Alice Bob", "wait 1", "take", "wait 2.2");
            Assert.Single(Directory.GetFiles(dir, "*.strp"));   // a take seen in the first 3 s doesn't split
            host.Run("take", "wait 3.2");
            Assert.Contains(host.Log, l => l.EndsWith("Take 3 started"));
            host.Run("key F9");
            Assert.False(Plugin.RecordEnabled.Value);
            Assert.Contains("Enabled = false", File.ReadAllText(host.CfgPath));   // kept for the next start
            string off = host.Run("screen");
            Assert.Contains("RECORDING OFF", off);
            Assert.Contains("F9 to turn it back on", off);
            Assert.DoesNotContain("REC\n", off);
            Assert.Equal(2, Rounds(dir).Count(m => m.Finished));   // turning it off saved the round so far
            host.Run("wait 0.5", "key F9");
            Assert.Contains("F9 to turn it off", host.Run("screen"));
            host.Run("wait 3.2", "leave");
            var rounds = Rounds(dir);
            Assert.Equal(new[] { (1, 1), (3, 1), (3, 2) }, rounds.Select(m => (m.Take, m.Part)));
            Assert.Equal(new[] { 0, 1, 2 }, rounds.Select(m => m.RoundIndex));
            Assert.Single(rounds.Select(m => m.SessionId).Distinct());
            Assert.All(rounds, m => Assert.True(m.Finished && File.Exists(m.ReplayPath)));

            // A take under 3 s with nothing marked is dropped; one with a marker is kept.
            host.Run("join Factory Alice Bob", "wait 1", "leave");
            Assert.Equal(3, Rounds(dir).Count);
            Assert.Equal(6, Directory.GetFiles(dir).Length);
            host.Run("join Factory Alice Bob", "wait 1", "key F8", "leave", "wait 1");
            var marked = Rounds(dir)[^1];
            Assert.Equal(4, Rounds(dir).Count);
            Assert.Equal((1, 1, "Marker"), (marked.Take, marked.Part, Assert.Single(marked.Markers).Label));
            Assert.NotEqual(rounds[0].SessionId, marked.SessionId);   // a new match
        }
        finally { Plugin.NonMapScenes.Value = nonMap; }
    });

    [Fact]
    public void MarkersCoalesceNameTheVictimAndF8FlagsTheLastKill() => InFreshFolder(dir =>
    {
        float grace = Plugin.MarkerKillGrace.Value;
        try
        {
            Plugin.MarkerKillGrace.Value = 1f;
            host.Run("join Factory Alice Bob Carol Dave", "wait 1");
            // Two kills within 0.15 s make one marker, named after the first victim by its kill-feed line.
            host.Run("kill Alice Bob Bayshore", "kill Alice Carol Revolver", "wait 0.5");
            // F8 within the grace flags the last kill (the coalesced one is added then); a second press adds a plain marker.
            Assert.Contains("your last kill\n", host.Run("key F8", "screen"));
            Assert.Contains("this moment", host.Run("key F8", "screen"));
            // Others' kills add no marker; a self-kill stays "Kill"; the local player's deaths coalesce into one "Died".
            host.Run("wait 1", "kill Dave Bob Shotgun", "kill Alice Alice Bayshore", "kill Dave Alice Shotgun", "wait 1.2");
            // Past the grace F8 adds a marker again.
            host.Run("key F8", "wait 1.5");
            var m = Assert.Single(Rounds(dir));
            Assert.Equal(new[] { ("Kill: Bob", true), ("Flagged kill: Carol", false), ("Marker", false), ("Kill", true), ("Died", true), ("Marker", false) },
                m.Markers.Select(k => (k.Label, k.Auto)));

            // The kill just before a new take is flagged in the previous round's file.
            host.Run("kill Alice Dave Bayshore", "take", "wait 0.5");
            Assert.Contains("your last kill, previous round", host.Run("key F8", "screen"));
            var rounds = Rounds(dir);
            Assert.Equal(2, rounds.Count);
            Assert.Equal("Flagged kill: Dave", rounds[0].Markers[^1].Label);
            Assert.Empty(rounds[1].Markers);

            // With recording off in a map F8 says so.
            host.Run("wait 2.5", "key F9");
            Assert.Contains("RECORDING IS OFF", host.Run("key F8", "screen"));
            Assert.Empty(Rounds(dir)[^1].Markers);
        }
        finally { Plugin.MarkerKillGrace.Value = grace; }
    });

    [Fact]
    public void LowDiskPausesRecordingAndSpaceResumesIt() => InFreshFolder(dir =>
    {
        host.Run("join Factory Alice Bob", "wait 3.5");
        Disk.TestFree = 1L << 30;
        // Below 2 GB retention runs first; once it is stuck recording pauses and saves the round.
        Until(() => Screen().Contains("RECORDING PAUSED"), "the pause");
        Assert.True(Retention.Stuck);
        Assert.Contains(host.Log, l => l.Contains("Recording paused: 1.0 GB free"));
        Assert.False(Recorder.Instance.IsRecording);
        Assert.True(Assert.Single(Rounds(dir)).Finished);
        // 2.2 GB is not enough to resume (it gives the one low-space notice); 2.5 GB is.
        Disk.TestFree = 2200L << 20;
        Until(() => host.Log.Any(l => l.Contains("Low disk space: 2.1 GB free")), "the low-space notice");
        Assert.False(Retention.Stuck || Recorder.Instance.IsRecording);
        Disk.TestFree = 3L << 30;
        Until(() => Screen().Contains("RECORDING RESUMED"), "the resume");
        Until(() => Recorder.Instance.IsRecording, "recording");
        host.Run("wait 5.5", "leave", "wait 1");
        Assert.Single(host.Log, l => l.Contains("Low disk space"));
        Assert.Equal(new[] { (1, 1), (1, 2) }, Rounds(dir).Select(m => (m.Take, m.Part)));
    });

    [Fact]
    public void RetentionDeletesTheOldestUnmarkedRoundsToFitTheLimit() => InFreshFolder(dir =>
    {
        // Four old rounds of 1 MB each (the second holds a marker the player placed, the third only a kill marker),
        // and files that aren't rounds.
        string Old(int day, params ReplayMeta.MetaMarker[] markers)
        {
            string strp = Path.Combine(dir, $"2024-01-0{day}_10-00-00_Factory.strp");
            File.WriteAllBytes(strp, new byte[1 << 20]);
            new ReplayMeta { MetaPath = strp + ".json", ReplayFile = Path.GetFileName(strp), StartUtc = new DateTime(2024, 1, day, 10, 0, 0, DateTimeKind.Utc),
                Scene = "Factory", Duration = 60f, Finished = true, Markers = markers.ToList() }.Save();
            return strp;
        }
        string[] old = { Old(1), Old(2, new ReplayMeta.MetaMarker { T = 5f, Label = "Marker" }), Old(3, new ReplayMeta.MetaMarker { T = 5f, Label = "Kill", Auto = true }), Old(4) };
        string[] others = { "clip.mp4", "dump_20240101_100000.txt", "orphan.strp", Path.Combine("clip", "frame_00000.png") };
        foreach (string f in others)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f)));
            File.WriteAllBytes(Path.Combine(dir, f), new byte[1 << 20]);
        }
        string[] Kept() => Rounds(dir).Select(m => m.ReplayPath).ToArray();

        // Limit 0 never deletes.
        Plugin.MaxFolderSizeGB.Value = 0f;
        host.Run("join Factory Alice Bob", "wait 3.5", "take");
        Until(() => !Retention.Running, "the retention pass");
        Assert.Equal(6, Kept().Length);   // with the round now recording

        // Under the limit but 1.5 MB short of the drive's floor, the oldest unmarked rounds go until that much is freed.
        Plugin.MaxFolderSizeGB.Value = (float)Plugin.MaxFolderSizeGB.DefaultValue;
        host.Run("wait 3.5");
        Disk.TestFree = Disk.Floor - (3L << 19);
        host.Run("take");
        Until(() => !Retention.Running, "the retention pass");
        Disk.TestFree = -1;
        Assert.False(Retention.Stuck);
        var recorded = Rounds(dir).Where(m => m.StartUtc.Year > 2024).Select(m => m.ReplayPath).ToArray();
        Assert.Equal(new[] { old[1], old[3] }.Concat(recorded), Kept());
        var deleted = host.Log.Where(l => l.Contains("Storage limit: deleted 2024")).TakeLast(2).ToArray();
        Assert.Contains("2024-01-01", deleted[0]);
        Assert.Contains("2024-01-03", deleted[1]);
        Assert.Contains(host.Log, l => l.Contains(": deleted 2 round(s)"));

        // Over the limit the oldest unmarked rounds go until they fit.
        Plugin.MaxFolderSizeGB.Value = 1.5f / 1024f;
        host.Run("wait 3.5", "take");
        Until(() => !Retention.Running, "the retention pass");
        recorded = Rounds(dir).Where(m => m.StartUtc.Year > 2024).Select(m => m.ReplayPath).ToArray();
        Assert.Equal(new[] { old[1] }.Concat(recorded), Kept());

        // With room for nothing, the marked round, the round just saved and the take that began right after it stay.
        // The pass is held on the index's lock (as a busy machine or the browser's listing would hold it) until the next take opened.
        Plugin.MaxFolderSizeGB.Value = 1e-9f;
        host.Run("wait 3.5");
        lock (typeof(ReplayIndex).GetField("Lock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)) host.Run("take", "frames 1");
        Until(() => !Retention.Running, "the retention pass");
        Assert.Equal(new[] { old[1], recorded[^1], Path.ChangeExtension(Recorder.Instance.CurrentMetaPath, null) }, Kept());
        Assert.All(others, f => Assert.True(File.Exists(Path.Combine(dir, f))));
    });
}
