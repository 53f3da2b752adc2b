using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using static Streplay.Tests.HostFixture;

namespace Streplay.Tests;

/// <summary>A recorded round plays back in its map with puppets, timeline, cameras, markers, clip range and effects.</summary>
[Collection("Host")]
public sealed class PlaybackTests(HostFixture host)
{
    static ReplayPlayer P => ReplayPlayer.Instance;
    static T Get<T>(string field) => (T)typeof(ReplayPlayer).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(P);
    static float T => Get<float>("_t");
    static ReplayData Data => Get<ReplayData>("_data");
    static string Cam => Get<object>("_camMode").ToString();


    /// <summary>Records one round in a fresh replay folder and runs body from the main menu; restores the folder after.</summary>
    void WithRound(Action<ReplayMeta> body, Action midRound = null)
    {
        string saved = Plugin.ReplayFolder.Value, dir = Directory.CreateTempSubdirectory("streplay-play-").FullName;
        host.Run("menu");
        Plugin.ReplayFolder.Value = dir;
        try
        {
            // me (Bayshore) shoots at ~0.6 s (impact: SpawnVFX), anna moves, me kills anna at ~1.7 s (ExplodeForAll).
            host.Run("join Factory me anna ben", "wait 0.5");
            midRound?.Invoke();
            host.Run("walk me 2 0 3", "aim me 30 0", "shoot me", "wait 1", "walk anna 5 0 5", "aim anna 90 10", "kill me anna Revolver", "wait 2", "leave", "menu", "wait 0.5");
            body(ReplayMeta.Load(Directory.GetFiles(dir, "*.strp.json").Single()));
        }
        finally
        {
            if (ReplayPlayer.Active) P.Exit();
            host.Run("menu", "wait 0.5");
            Plugin.ReplayFolder.Value = saved;
            Directory.Delete(dir, true);
        }
    }

    /// <summary>Opens the replay straight from its meta and waits until it plays.</summary>
    static void Open(ReplayMeta meta)
    {
        P.Open(meta, 0f);
        Until(() => P.TestIsReady, "the replay to open");
    }

    static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.01f, $"{want} != {got}");
    static float TrackX(float t) => 36f + t / Data.Duration * 1848f;   // the timeline's track, not zoomed

    [Fact]
    public void RecordedRoundPlaysToItsEndAndExitsToTheBrowser() => WithRound(meta =>
    {
        host.Run("key F10");
        Until(() => Screen().Contains("WATCH"), "the browser's list");
        var watch = HostScreen.Texts.First(x => x.Text == "WATCH").Rect;
        host.Run($"click {watch.center.x} {watch.center.y}");
        Until(() => P.TestIsReady, "the replay to open");
        Assert.Equal("Factory", SceneManager.GetActiveScene().name);
        Assert.Contains(host.Log, l => l.Contains($"Playing {meta.ReplayFile}"));

        // Puppets for the three players, wearing their cosmetics, with the game's scripts off.
        var puppets = Get<Puppet[]>("_puppets").Where(p => p != null && p.Info.IsPlayer).ToList();
        Assert.Equal(new[] { "anna", "ben", "me" }, puppets.Select(p => p.DisplayName).OrderBy(n => n));
        Assert.All(puppets, p => Assert.False(p.Go.GetComponent<FirstPersonController>().enabled));
        Assert.Equal("Crown", puppets.Single(p => p.DisplayName == "ben").HatPrefab.name);

        // It plays to its end, the puppets at their recorded poses there.
        Until(() => !Get<bool>("_playing"), "the end", 30);
        Assert.Equal(Data.Duration, T);
        var last = Data.Frames[^1];
        foreach (var p in puppets)
            Near(last.Objects.Single(s => s.Obj == p.Info.Index).Pos, p.Go.transform.position);
        Assert.Equal(new Vector3(5f, 0f, 5f), puppets.Single(p => p.DisplayName == "anna").Go.transform.position);
        Assert.Matches(@"sounds played: \d+ standalone, [1-9]\d* for effect RPCs", P.TestAudioStats);   // the explosion's sound

        // Esc closes it: back in the main menu with the browser open again.
        host.Run("key Escape");
        Until(() => SceneManager.GetActiveScene().name == "MainMenu" && Screen().Contains("REPLAYS"), "the browser");
        Assert.False(ReplayPlayer.Active);
        Assert.Contains(host.Log, l => l.Contains("Replay closed"));
    });

    [Fact]
    public void SeekRebuildsLastingEffectsWithinTheirMaxAge()
    {
        string rules = Plugin.SeekRestoreEffects.Value;
        Plugin.SeekRestoreEffects.Value = "ExplodeForAll,SpawnVFX:0.5";
        try
        {
            WithRound(meta =>
            {
                Open(meta);
                P.TestSetPlaying(false);
                var evs = Data.Events;
                float shot = evs.First(e => e.Method == "SpawnVFX").T, boom = evs.First(e => e.Method == "ExplodeForAll").T;
                string[] Restored() => Get<Dictionary<int, List<GameObject>>>("_restored").Keys.Select(i => evs[i].Method).OrderBy(m => m).ToArray();
                bool Ragdolled(string name) => (bool)PuppetFactory.F_SpawnedRagdoll.GetValue(
                    Get<Puppet[]>("_puppets").Single(p => p != null && p.Info.IsPlayer && p.DisplayName == name).Health);

                // Just after the shot: the impact (0.2 s old) is rebuilt, the explosion is still to come.
                P.Seek(shot + 0.2f);
                Assert.Equal(new[] { "SpawnVFX" }, Restored());
                Assert.False(Ragdolled("anna"));
                // Past the impact's max age: only the explosion (no max age) is rebuilt.
                P.Seek(boom + 1f);
                Assert.Equal(new[] { "ExplodeForAll" }, Restored());
                Assert.True(Ragdolled("anna"));
                // Back before both: nothing is left, and playing on fires them again once each.
                P.Seek(0f);
                Assert.Empty(Restored());
                Assert.False(Ragdolled("anna"));
                P.TestSetPlaying(true);
                Until(() => T > boom + 0.1f, "the explosion");
                Assert.Equal(new[] { "ExplodeForAll", "SpawnVFX" }, Restored());
                Assert.True(Ragdolled("anna"));
            });
        }
        finally { Plugin.SeekRestoreEffects.Value = rules; }
    }

    [Fact]
    public void EffectsPassTheAllowlistAndNotTheDenylist()
    {
        string allow = Plugin.EffectAllowlist.Value, deny = Plugin.EffectDenylist.Value;
        try
        {
            WithRound(meta =>
            {
                Open(meta);
                float shot = Data.Events.First(e => e.Method == "SpawnVFX").T;
                int Impacts() => SceneManager.GetActiveScene().GetRootGameObjects().Count(g => g.name == "BulletImpact");
                int PlayPastShot()
                {
                    P.TestSetPlaying(false);
                    P.Seek(0f);
                    host.Run("frames 2");
                    P.TestSetPlaying(true);
                    Until(() => T > shot + 0.1f, "the shot");
                    return Impacts();
                }
                Assert.Equal(1, PlayPastShot());                  // SpawnVFX holds "FX": replayed
                Plugin.EffectDenylist.Value = deny + ",VFX";
                Assert.Equal(0, PlayPastShot());                  // ... unless the denylist names it too
                Plugin.EffectDenylist.Value = deny;
                Plugin.EffectAllowlist.Value = "Explode";
                Assert.Equal(0, PlayPastShot());                  // not allowlisted: never replayed
            });
        }
        finally { Plugin.EffectAllowlist.Value = allow; Plugin.EffectDenylist.Value = deny; }
    }

    [Fact]
    public void DamagedNewerOrForeignFilesAndMissingMapsGiveTheirNotice() => WithRound(meta =>
    {
        string dir = Path.GetDirectoryName(meta.MetaPath);
        byte[] good = File.ReadAllBytes(meta.ReplayPath);
        ReplayMeta Variant(string name, byte[] bytes)
        {
            string path = Path.Combine(dir, name + ".strp");
            File.WriteAllBytes(path, bytes);
            var m = ReplayMeta.Load(meta.MetaPath);
            m.ReplayFile = name + ".strp";
            return m;
        }
        byte[] newer = (byte[])good.Clone();
        BitConverter.GetBytes(ReplayHeader.CurrentVersion + 1).CopyTo(newer, 4);
        var cases = new (ReplayMeta Meta, string Notice)[]
        {
            (Variant("foreign", "PK\u0003\u0004 not a replay"u8.ToArray()), "Not a STREPLAY file"),
            (Variant("newer", newer), $"Replay version {ReplayHeader.CurrentVersion + 1} is newer than this plugin supports"),
            (Variant("empty", good[..8].Concat(Deflate(HeaderOf(good, null).Head)).ToArray()), "Replay has no frames"),
            (Variant("nomap", good[..8].Concat(Deflate(HeaderOf(good, "Nowhere").Head.Concat(HeaderOf(good, null).Tail).ToArray())).ToArray()),
                "Map 'Nowhere' isn't available in this version of the game."),
        };
        foreach (var (m, notice) in cases)
        {
            P.Open(m, 0f);
            Until(() => !ReplayPlayer.Active && Screen().Contains(notice), notice);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            host.Run("key Escape");
        }
    });

    [Fact]
    public void AFrameHoldingADespawnedObjectReadsInFullAndPlaysWithNoLocalPlayer()
    {
        // A player with a root bone (position and rotation) and a child bone (rotation) despawns; the next frame still holds it.
        string path = Path.Combine(host.GameDir, "despawned.strp");
        using (var w = ReplayIO.OpenWrite(path, new ReplayHeader { Scene = "Factory" }))
        {
            w.Write((byte)1); w.Write(0f); w.Write(7); w.Write(false); w.Write(0UL); w.Write((ushort)0); w.Write((ushort)0);
            w.Write("Player(Clone)"); w.Write(true); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0);
            w.Write((ushort)2); w.Write("Hips"); w.Write(true); w.Write("Hips/Spine"); w.Write(false);
            w.Write((byte)3); w.Write(0.5f); w.Write(7);
            foreach (int n in new[] { 1, 0 })
            {
                w.Write((byte)2); w.Write(1.5f - n); w.Write(Vector3.zero); w.Write(Quaternion.identity); w.Write(60f); w.Write((ushort)n);
                if (n == 0) continue;
                w.Write(7); w.Write(true); w.Write(Vector3.zero); w.Write(Quaternion.identity); w.Write(Vector3.one); w.Write((byte)0); w.Write((byte)0);
                w.Write(true); w.Write(true); w.Write(Vector3.up); w.Write(Quaternion.identity); w.Write(-1); w.Write(-1); w.Write((byte)0);
                w.Write((ushort)2); w.WriteQuatPacked(Quaternion.identity); w.Write(Vector3.up); w.WriteQuatPacked(Quaternion.identity);
            }
            w.Write((byte)0xFF); w.Write(1.5f);
        }
        var data = ReplayIO.Read(path);
        Assert.False(data.Truncated);
        Assert.Equal(new[] { 0.5f, 1.5f }, data.Frames.Select(f => f.T));
        Assert.All(data.Frames, f => Assert.Empty(f.Objects));

        // Played, it has no puppet of the local player: post effects are left unset, with no error.
        host.Run("menu");
        int logged = host.Log.Count;
        try
        {
            Open(new ReplayMeta { MetaPath = path + ".json", ReplayFile = "despawned.strp" });
            Assert.DoesNotContain(host.Log.Skip(logged), l => l.Contains("Post-processing setup failed"));
        }
        finally { if (ReplayPlayer.Active) P.Exit(); host.Run("menu", "wait 0.5"); }
    }

    /// <summary>The inflated header of a replay file (scene replaced when given) and the rest of the stream.</summary>
    static (byte[] Head, byte[] Tail) HeaderOf(byte[] file, string scene)
    {
        using var r = new BinaryReader(new InflaterInputStream(new MemoryStream(file, 8, file.Length - 8)));
        var head = new MemoryStream();
        using (var w = new BinaryWriter(head, System.Text.Encoding.UTF8, true))
        {
            w.Write(r.ReadString()); w.Write(r.ReadString());
            string s = r.ReadString(); w.Write(scene ?? s);
            w.Write(r.ReadInt64()); w.Write(r.ReadString()); w.Write(r.ReadInt32()); w.Write(r.ReadSingle());
        }
        var rest = new MemoryStream();
        r.BaseStream.CopyTo(rest);
        return (head.ToArray(), rest.ToArray());
    }

    static byte[] Deflate(byte[] data)
    {
        var ms = new MemoryStream();
        using (var d = new DeflaterOutputStream(ms) { IsStreamOwner = false }) d.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    [Fact]
    public void MarkerAndClipRangeFromKeysButtonsAndTimeline() => WithRound(meta =>
    {
        Open(meta);
        P.TestSetPlaying(false);
        float dur = Data.Duration;
        float? In() => Get<float?>("_in");
        float? Out() => Get<float?>("_out");

        // M adds a marker at the playhead to the .json; so does the Marker button.
        P.Seek(1.25f);
        host.Run("key M");
        P.Seek(2.5f);
        host.Run("click 1445 1035");
        var saved = ReplayMeta.Load(meta.MetaPath).Markers.Where(m => m.Label == "Marker").Select(m => m.T).ToArray();
        Assert.Equal(new[] { 1.25f, 2.5f }, saved);

        // I and O set the ends at the playhead; C sets ±2.5 s around it, clamped to the replay.
        P.Seek(1f);
        host.Run("key I");
        P.Seek(2f);
        host.Run("key O");
        Assert.Equal((1f, 2f), (In().Value, Out().Value));
        Assert.Contains("0:01.00  →  0:02.00    1.00S", Screen());
        P.Seek(1f);
        host.Run("key C");
        Assert.Equal((0f, 3.5f), (In().Value, Out().Value));
        P.Seek(dur - 1f);
        host.Run("click 1545 1035");   // the Clip button
        Assert.Equal((dur - 3.5f, dur), (In().Value, Out().Value));

        // The handles drag each end, never past the other one.
        host.Run($"mousedown {TrackX(dur - 3.5f)} 990", $"move-mouse {TrackX(1f)} 990", $"mouseup {TrackX(1f)} 990");
        Assert.Equal(1f, In().Value, 0.02f);
        host.Run($"mousedown {TrackX(dur)} 990", $"move-mouse {TrackX(0.5f)} 990", $"mouseup {TrackX(0.5f)} 990");
        Assert.Equal(In().Value + 0.05f, Out().Value, 0.001f);

        // The chip's clear drops the range; the In and Out buttons set it again.
        var chip = HostScreen.Texts.First(x => x.Text.StartsWith("0:01.00  →")).Rect;
        host.Run($"click {chip.xMax + 19f} {chip.center.y}");
        Assert.Null(In());
        Assert.Null(Out());
        P.Seek(0.5f);
        host.Run("click 1624 1035");
        P.Seek(1.5f);
        host.Run("click 1683 1035");
        Assert.Equal((0.5f, 1.5f), (In().Value, Out().Value));

        // Shift-drag draws a range either way round; a Shift-click alone leaves none.
        host.Run("down LeftShift", $"mousedown {TrackX(3f)} 990", $"move-mouse {TrackX(2f)} 990", $"mouseup {TrackX(2f)} 990");
        Assert.Equal(2f, In().Value, 0.02f);
        Assert.Equal(3f, Out().Value, 0.02f);
        host.Run($"mousedown {TrackX(0.3f)} 990", $"mouseup {TrackX(0.3f)} 990", "up LeftShift");
        Assert.Null(In());
        Assert.Null(Out());

        // A kill in the side panel clips around it and seeks to its start.
        float kill = Get<List<(float t, int victim)>>("_localKills").Single().t;
        var row = HostScreen.Texts.Last(x => x.Text == "CLIP").Rect;
        host.Run($"click {row.center.x} {row.center.y}");
        float a = Mathf.Max(0f, kill - Plugin.HighlightPreroll.Value), b = Mathf.Min(dur, kill + Plugin.HighlightPostroll.Value);
        Assert.Equal((a, b, a), (In().Value, Out().Value, T));
    });

    [Fact]
    public void CamerasAndPlayerViewsSwitch()
    {
        // The players share one post-processing profile: the round is recorded with a saturation (the game sets the lens from the speed).
        var fpc = Resources.FindObjectsOfTypeAll<FirstPersonController>().First(f => f.lensDistortion != null);
        var (lens, grading) = (fpc.lensDistortion, fpc.colorGrading);
        float lens0 = lens.intensity.value, sat0 = grading.saturation.value;
        try
        {
            WithRound(meta => Cameras(lens, grading, lens0), () => { grading.saturation.value = -40f; host.Run("wait 0.2"); });
        }
        finally { lens.intensity.value = lens0; grading.saturation.value = sat0; }
    }

    void Cameras(LensDistortion lens, ColorGrading grading, float lens0)
    {
        lens.intensity.value = lens0;
        grading.saturation.value = 0f;
        Open(ReplayMeta.Load(Directory.GetFiles(Plugin.ReplayFolder.Value, "*.strp.json").Single()));
        P.TestSetPlaying(false);
        P.Seek(1f);
        var cam = Get<Camera>("_cam");
        Puppet Of(string name) => Get<Puppet[]>("_puppets").Single(p => p != null && p.Info.IsPlayer && p.DisplayName == name);
        host.Run("frames 2");
        Assert.Equal("Original", Cam);
        Assert.Contains("MY VIEW", Screen());
        Near(Get<Vector3>("_origPos"), cam.transform.position);
        // The replay camera has its native twin's post-processing layer; the recorded lens shows in my view.
        var layer = cam.GetComponent<PostProcessLayer>();
        Assert.Equal((1, cam.transform), (layer.volumeLayer.value, layer.volumeTrigger));
        var view = (ViewState)typeof(ReplayPlayer).GetMethod("ViewAt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(P, new object[] { Get<int>("_curFrameIndex") });
        Assert.True(view.Lens < -0.1f);   // the game set it from the walk
        Assert.Equal((view.Lens, -40f), (lens.intensity.value, grading.saturation.value));

        // 1-9 and Tab pick a player's view in the side panel's order; the camera sits at that player's eyes.
        string Row(int n)
        {
            var lead = HostScreen.Texts.First(x => x.Text == n.ToString() && x.Rect.x > 1600f).Rect;
            return HostScreen.Texts.First(x => x.Rect.x > lead.x + 40f && Mathf.Abs(x.Rect.y - lead.y) < 1f).Text;
        }
        string second = Row(2), third = Row(3);
        host.Run("key Alpha2");
        Assert.Equal("Pov", Cam);
        Assert.Contains($"POV {second.ToUpperInvariant()}", Screen());
        Near(Of(second).PovPos, cam.transform.position);
        Assert.Equal((0f, 0f), (lens.intensity.value, grading.saturation.value));   // neutral in another's view
        host.Run("key Tab");
        Assert.Contains($"POV {third.ToUpperInvariant()}", Screen());
        Near(Of(third).PovPos, cam.transform.position);

        // F: free camera from here; W flies forward, Z narrows the field of view.
        host.Run("key F");
        Assert.Equal("Free", Cam);
        Assert.Equal((0f, 0f), (lens.intensity.value, grading.saturation.value));
        Vector3 from = cam.transform.position, fwd = cam.transform.rotation * Vector3.forward;
        float fov = cam.fieldOfView;
        host.Run("down W", "frames 30", "up W", "down Z", "frames 30", "up Z");
        Assert.True(Vector3.Dot(cam.transform.position - from, fwd) > 1f);
        Assert.True(cam.fieldOfView < fov - 5f);
        // Right mouse held: the mouse turns the view.
        float yaw = cam.transform.rotation.eulerAngles.y;
        host.Run("move-mouse 900 540", "down Mouse1", "move-mouse 1100 540", "up Mouse1");
        Assert.InRange(Mathf.DeltaAngle(yaw, cam.transform.rotation.eulerAngles.y), 10f, 80f);

        // The Orbit segment, then V back to the recorded view.
        host.Run("click 920 1035");
        Assert.Contains("ORBIT", Screen());
        host.Run("key V", "frames 60");
        Assert.Equal("Original", Cam);
        Near(Get<Vector3>("_origPos"), cam.transform.position);
        Assert.Equal(view.Lens, lens.intensity.value);
        P.Exit();
        host.Run("frames 3");
        Assert.Equal((lens0, 0f), (lens.intensity.value, grading.saturation.value));   // Dispose put them back
    }

    [Fact]
    public void WhileOpenTheGameStaysSuspended() => WithRound(meta =>
    {
        var ui = Resources.FindObjectsOfTypeAll<Canvas>().Single(c => c.name == "UI" && c.gameObject.scene.IsValid());
        var pauseMenu = (GameObject)typeof(PauseManager).GetField("pauseMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PauseManager.Instance);
        Open(meta);
        // The game's UI stays hidden, but for the recorded HUD drawn in its canvas; U hides that too.
        host.Run("frames 30");
        Assert.True(ui.enabled && Get<HudReplay>("_hud").UsesCanvas(ui));
        // The recorded kill feed line shows after the kill, unless its HUD part is switched off.
        TMPro.TMP_Text[] Feed() => ui.GetComponentsInChildren<TMPro.TMP_Text>(true).Where(x => x.enabled && x.gameObject.activeInHierarchy && x.text.Contains("was killed")).ToArray();
        P.TestSetPlaying(false);
        host.Run("frames 5");
        int before = Feed().Length;   // lines of earlier rounds still in the game's feed when this one started
        P.Seek(Data.Duration);
        host.Run("frames 5");
        Assert.Equal(before + 1, Feed().Length);
        Plugin.HudShow[2].Value = false;
        try { host.Run("frames 5"); Assert.Empty(Feed()); }
        finally { Plugin.HudShow[2].Value = true; }
        host.Run("key U", "frames 30");
        Assert.False(ui.enabled);
        host.Run("key U");

        // A quick-match search started behind the replay is cancelled, with a toast.
        host.Run("lobby search", "frames 2");
        Assert.False(SteamLobby.Instance.findingQuickMatchLobby);
        Assert.Contains("Quick match search cancelled (a replay is open)", Screen());

        // The kill cam's exception is swallowed while the replay is open (not after).
        var noisy = new GameObject("noisy kill cam").AddComponent<KillCam>();
        int errors = host.Log.Count(l => l.StartsWith("[Error"));
        noisy.enabled = false;
        Assert.Equal(errors, host.Log.Count(l => l.StartsWith("[Error")));

        // Esc closes the replay; the pause menu stays shut, the game's UI comes back.
        host.Run("key Escape", "wait 1");
        Assert.False(pauseMenu.activeSelf);
        Assert.True(ui.enabled);
        noisy = new GameObject("noisy kill cam").AddComponent<KillCam>();
        noisy.enabled = false;
        Assert.Contains(host.Log.Skip(errors), l => l.StartsWith("[Error") && l.Contains("NullReference"));
        UnityEngine.Object.Destroy(noisy.gameObject);

        // A lobby joined behind the replay closes it with its notice in the browser, and is left.
        Open(meta);
        host.Run("lobby on");
        Until(() => SceneManager.GetActiveScene().name == "MainMenu" && Screen().Contains("a lobby was joined behind it"), "the lobby notice");
        Assert.False(ReplayPlayer.Active);
        Until(() => !SteamLobby.Instance.inSteamLobby, "leaving the lobby");
    });
}
