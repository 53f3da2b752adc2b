using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;
using static Streplay.Tests.HostFixture;

namespace Streplay.Tests;

/// <summary>The replay browser in the main menu, its rounds, highlights and settings.</summary>
[Collection("Host")]
public sealed class BrowserTests(HostFixture host)
{
    static bool Shows(string text) => HostScreen.Texts.Any(t => t.Text.Contains(text));

    /// <summary>Clicks the middle of the text drawn exactly as given (a button's label).</summary>
    void Click(string text)
    {
        var r = HostScreen.Texts.First(t => t.Text == text).Rect;
        host.Run($"click {r.center.x} {r.center.y}");
    }

    /// <summary>The main menu with the browser shut, a fresh replay folder and the settings saved; all restored after.</summary>
    void InMenu(Action<string> body)
    {
        var entries = new ConfigEntryBase[] { Plugin.ReplayFolder, Plugin.RecordEnabled, Plugin.BrowserKey, Plugin.MarkerKey,
            Plugin.MaxFolderSizeGB, Plugin.SampleRate, Plugin.FreeCamSpeed, Plugin.PlayerOutlines, Plugin.MarkerPreroll,
            Plugin.HighlightChain, Plugin.HighlightWeaponWeights };
        var saved = entries.Select(e => e.BoxedValue).ToArray();
        string dir = Directory.CreateTempSubdirectory("streplay-browser-").FullName;
        host.Run("menu", "frames 5");
        Shut();
        Plugin.ReplayFolder.Value = dir;
        try { body(dir); }
        finally
        {
            host.Run("lobby off");
            GUIUtility.keyboardControl = 0; // the folder field's focus would take the player's first Esc
            if (ReplayPlayer.Active) host.Run("key Escape", "frames 5");
            host.Run("menu", "frames 5");
            Shut();
            for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = saved[i];
            Until(() => !Highlights.Scanning, "the highlight scan");
            Directory.Delete(dir, true);
        }
    }

    void Shut()
    {
        for (int i = 0; i < 3 && Shows("MARKED ONLY") | Shows("REFRESH"); i++) host.Run("key Escape", "frames 2");
    }

    void Open(string tab)
    {
        host.Run("key F10");
        Until(() => Shows("REFRESH"), "the browser");
        Click(tab);
    }

    static ReplayMeta Meta(string dir, string name, DateTime start, bool strp = true)
    {
        var m = new ReplayMeta { ReplayFile = name + ".strp", StartUtc = start, Scene = "Factory", Take = 1, Part = 1, Finished = true,
            Duration = 10, SessionId = "s", HighlightsVersion = Highlights.Version, MetaPath = Path.Combine(dir, name + ".strp.json") };
        if (strp) File.WriteAllText(Path.Combine(dir, m.ReplayFile), "x");
        m.Save();
        return m;
    }

    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    [Fact]
    public void F10InTheMenuListsTheRoundsAndWatchPlaysOne() => InMenu(dir =>
    {
        // An empty folder, then recording off: their texts.
        Open("ROUNDS");
        Until(() => Shows("No replays yet."), "the empty-state text");
        Plugin.RecordEnabled.Value = false;
        host.Run("frames 2");
        Assert.True(Shows("Recording is off: F9 in a match"));
        Plugin.RecordEnabled.Value = true;
        Assert.False(Assert.Single(UnityEngine.Object.FindObjectsOfType<EventSystem>()).enabled);
        Shut();

        // A round: a headshot kill, then the take won (played on until the kill feed's lines are gone, 8 s).
        host.Run("join Factory Alice Bob Carol", "frames 30", "kill Alice Bob Revolver head", "frames 30", "win Alice",
            "frames 500", "leave", "menu", "frames 5");
        var json = Directory.GetFiles(dir, "*.strp.json").Single();
        Open("ROUNDS");
        Until(() => Shows("1 ROUND  ·  1 MATCH") && Shows("Factory"), "the round listed");

        // The listing's scan measured it and wrote the highlight into the sidecar.
        Until(() => ReplayMeta.Load(json).HighlightsVersion == Highlights.Version, "the scan");
        var meta = ReplayMeta.Load(json);
        Assert.Equal("Bob", Assert.Single(meta.KillRecs).Victim);
        Assert.True(meta.KillRecs[0].Headshot);
        Assert.Single(meta.TakeWins);
        Assert.Contains("take winner", Assert.Single(meta.Highlights).Tags);

        // In a lobby or a quick-match search, Watch refuses.
        foreach (string lobby in new[] { "lobby on", "lobby search" })
        {
            host.Run(lobby);
            Click("WATCH");
            Assert.True(Shows("Leave your lobby (or stop the quick match search) first"));
            Assert.False(ReplayPlayer.Active);
            host.Run("lobby off");
        }

        Click("WATCH");
        Until(() => ReplayPlayer.Active && Shows("EXIT"), "the player");
        Assert.Equal(meta.ReplayFile, Field<ReplayMeta>(ReplayPlayer.Instance, "_meta").ReplayFile);
        Assert.True(Field<float>(ReplayPlayer.Instance, "_t") < 0.5f);

        // Esc leaves the replay, back in the menu with the browser open again.
        host.Run("key Escape");
        Until(() => !ReplayPlayer.Active && Shows("MARKED ONLY"), "the browser back");

        // Folder opens the folder; Refresh lists what came in since.
        Click("FOLDER");
        Assert.Equal(new Uri(dir).AbsoluteUri, Engine.OpenedUrls[^1]);
        Meta(dir, "later", DateTime.UtcNow);
        Click("REFRESH");
        Until(() => Shows("2 ROUNDS  ·  2 MATCHES"), "the refreshed list");

        // A highlight's Watch opens its clip: ClipBefore (3 s) before the kill to ClipAfter (2 s) after it.
        Click("HIGHLIGHTS");
        Click("ALL MATCHES");
        Click("WATCH");
        Until(() => ReplayPlayer.Active && Shows("EXIT"), "the clip");
        var hl = meta.Highlights[0];
        Assert.Equal(Mathf.Max(0, hl.T0 - 3), Field<float?>(ReplayPlayer.Instance, "_in"));
        Assert.Equal(Mathf.Min(hl.T1 + 2, meta.Duration), Field<float?>(ReplayPlayer.Instance, "_out"));
    });

    [Fact]
    public void HighlightScoring()
    {
        float chain = Plugin.HighlightChain.Value;
        string weights = Plugin.HighlightWeaponWeights.Value;
        ReplayMeta Round() => new()
        {
            KillRecs = [new() { T = 10, Weapon = "Revolver", Headshot = true }, new() { T = 12, Weapon = "Revolver" },
                        new() { T = 17, Weapon = "Bayshore" }],
            TakeWins = [18],
            Markers = [new() { T = 11, Label = "Marker" }, new() { T = 17, Label = "Kill: Bob", Auto = true }, new() { T = 30, Label = "Marker" }],
        };
        try
        {
            // Kills up to MultiKillWindow (4 s) apart are one highlight; a flag by it adds 3; a take won
            // within 3 s after a kill adds 0.3; Bayshore weighs 0.5; a lone flag is a moment of its own.
            var h = Highlights.Score(Round());
            Assert.Equal(3, h.Count);
            Assert.Equal((2, 5.5f), (h[0].Kills, h[0].Score)); // 1.7 + 0.3 x 1 + 0.35 + 0.15 + 3
            Assert.Equal(new[] { "2K", "headshot", "flagged" }, h[0].Tags);
            Assert.Equal((1, 0.8f), (h[1].Kills, h[1].Score));
            Assert.Equal(new[] { "take winner" }, h[1].Tags);
            Assert.Equal((0, 3f, "Marker"), (h[2].Kills, h[2].Score, h[2].Detail));

            // A shorter window splits the streak; other weights weigh the kills again.
            Plugin.HighlightChain.Value = 1.5f;
            Plugin.HighlightWeaponWeights.Value = "Revolver=2";
            h = Highlights.Score(Round());
            Assert.Equal(new[] { 1, 1, 1, 0 }, h.Select(x => x.Kills));
            // (1.7 x 2) + 3, (1 x 2) + 3 (the flag between them goes to both), Bayshore back to 1, + 0.3
            Assert.Equal(new[] { 6.4f, 5f, 1.3f, 3f }, h.Select(x => x.Score));
        }
        finally
        {
            Plugin.HighlightChain.Value = chain;
            Plugin.HighlightWeaponWeights.Value = weights;
        }

        // The scan scores again only the rounds scored by an older version, and writes them back.
        string dir = Directory.CreateTempSubdirectory("streplay-scan-").FullName;
        var old = Meta(dir, "old", DateTime.UtcNow);
        var current = Meta(dir, "current", DateTime.UtcNow);
        foreach (var m in new[] { old, current })
        {
            m.FeaturesVersion = Highlights.FeaturesVersion;
            m.KillRecs = [new() { T = 2, Weapon = "Revolver" }];
        }
        old.HighlightsVersion = Highlights.Version - 1;
        old.Save();
        current.Save();
        Until(() => !Highlights.Scanning, "an earlier scan");
        Highlights.Scan([old, current]);
        Until(() => !Highlights.Scanning, "the scan");
        Assert.Equal(Highlights.Version, ReplayMeta.Load(old.MetaPath).HighlightsVersion);
        Assert.Equal(1f, Assert.Single(ReplayMeta.Load(old.MetaPath).Highlights).Score);
        Assert.Empty(ReplayMeta.Load(current.MetaPath).Highlights);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ListingSkipsUnreadableAndOrphanSidecarsNewestFirst()
    {
        string dir = Directory.CreateTempSubdirectory("streplay-index-").FullName;
        Meta(dir, "older", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Meta(dir, "newer", new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
        Meta(dir, "orphan", new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), strp: false);
        File.WriteAllText(Path.Combine(dir, "bad.strp"), "x");
        File.WriteAllText(Path.Combine(dir, "bad.strp.json"), "{ not json");

        var list = ReplayIndex.Load(dir).List;
        Assert.Equal(new[] { "newer.strp", "older.strp" }, list.Select(m => m.ReplayFile));
        Assert.Contains(host.Log, l => l.Contains("Skipping unreadable replay metadata bad.strp.json"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FolderFieldRefusesWhatItCantUseAndListsANewFolder() => InMenu(dir =>
    {
        string file = Path.Combine(dir, "a-file"), next = Path.Combine(dir, "next");
        File.WriteAllText(file, "");
        Directory.CreateDirectory(next);
        Meta(next, "round", DateTime.UtcNow);
        Open("SETTINGS");
        var field = HostScreen.Texts.First(t => t.Rect.width > 400 && t.Rect.height == 30).Rect; // the path field
        foreach (var (path, note) in new[] { ("rel/replays", "Paste a full folder path"),
                     (Path.Combine(file, "sub"), "Can't save replays there: ") })
        {
            host.Run($"click {field.center.x} {field.center.y}", "type " + path);
            Click("USE");
            Assert.True(Shows(note), path);
            Assert.Equal(dir, Plugin.ReplayFolder.Value);
        }

        host.Run($"click {field.center.x} {field.center.y}", "type " + next);
        Click("USE");
        Assert.True(Shows("New rounds are saved here. Replays already recorded stay in " + dir));
        Assert.Equal(next, Plugin.ReplayFolder.Value);
        Click("ROUNDS");
        Until(() => Shows("1 ROUND  ·  1 MATCH"), "the new folder listed");
    });

    [Fact]
    public void KeyCaptureTakesTheNextKey() => InMenu(dir =>
    {
        bool rec = Plugin.RecordEnabled.Value;
        Open("SETTINGS");
        // Esc cancels (the window stays open), Backspace clears.
        Click("F8");
        Assert.True(Shows("PRESS A KEY…"));
        host.Run("key Escape");
        Assert.Equal(KeyCode.F8, Plugin.MarkerKey.Value.MainKey);
        Assert.True(Shows("REFRESH"));
        Click("F8");
        host.Run("key Backspace");
        Assert.Equal(KeyCode.None, Plugin.MarkerKey.Value.MainKey);

        // F9 and F10 only bind while capturing: recording isn't toggled and the window stays.
        Click("NONE");
        host.Run("key F9");
        Assert.Equal(KeyCode.F9, Plugin.MarkerKey.Value.MainKey);
        Click("F10");
        host.Run("key F10");
        Assert.Equal(KeyCode.F10, Plugin.BrowserKey.Value.MainKey);
        Assert.Equal(rec, Plugin.RecordEnabled.Value);
        Assert.True(Shows("REFRESH"));

        // With a modifier held: the page shows both.
        Click("F9");
        host.Run("down LeftControl", "key K", "up LeftControl");
        Assert.Equal(KeyCode.K, Plugin.MarkerKey.Value.MainKey);
        Assert.True(Shows("LEFTCONTROL + K"));
    });

    [Fact]
    public void ResetPutsThePageBackToDefaults() => InMenu(dir =>
    {
        Plugin.MaxFolderSizeGB.Value = 5;
        Plugin.RecordEnabled.Value = false;
        Plugin.SampleRate.Value = 30;
        Plugin.BrowserKey.Value = new KeyboardShortcut(KeyCode.F7);
        Plugin.FreeCamSpeed.Value = 20;
        Plugin.PlayerOutlines.Value = true;
        Plugin.MarkerPreroll.Value = 2;
        host.Run("key F7");
        Until(() => Shows("REFRESH"), "the browser");
        Click("SETTINGS");
        Click("RESET TO DEFAULTS");

        Assert.Equal((20f, true, 60f, KeyCode.F10, 8f, false),
            (Plugin.MaxFolderSizeGB.Value, Plugin.RecordEnabled.Value, Plugin.SampleRate.Value, Plugin.BrowserKey.Value.MainKey,
             Plugin.FreeCamSpeed.Value, Plugin.PlayerOutlines.Value));
        // Not on the page: the folder and the preroll keep theirs.
        Assert.Equal((dir, 2f), (Plugin.ReplayFolder.Value, Plugin.MarkerPreroll.Value));
    });
}
