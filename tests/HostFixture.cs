using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.StandIn;
using UnityEngine.StandIn;
using Xunit;

// One engine and one plugin per process: every test shares them, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Streplay.Tests;

/// <summary>
/// Starts the example host once per process in a fresh game folder under the temp dir, with a cfg written before
/// the start that points General.ReplayFolder at a temp folder (and changes Render.Crf to 20, read back by the startup test).
/// </summary>
public sealed class HostFixture
{
    static readonly Lazy<(string Game, string Replays, string[] StartLog)> Started = new(() =>
    {
        string game = Directory.CreateTempSubdirectory("streplay-tests-").FullName;
        string replays = Path.Combine(game, "replays");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "selvevel.streplay.cfg"),
            $"[General]\nReplayFolder = {replays}\n\n[Render]\nCrf = 20\n");
        Host.Start(game);
        return (game, replays, Loader.LogLines.ToArray());
    });

    public string GameDir => Started.Value.Game;
    public string ReplayDir => Started.Value.Replays;
    public string CfgPath => Path.Combine(GameDir, "BepInEx", "config", "selvevel.streplay.cfg");

    /// <summary>The log lines written while the host started.</summary>
    public IReadOnlyList<string> StartLog => Started.Value.StartLog;

    /// <summary>Every log line so far.</summary>
    public IReadOnlyList<string> Log => Loader.LogLines;

    public HostFixture() => _ = Started.Value;

    /// <summary>What the GUI drew in the last frame, a line per text.</summary>
    public static string Screen() => HostScreen.Print();

    /// <summary>Runs frames until cond holds (background threads are real), failing after a wall-clock timeout.</summary>
    public static void Until(Func<bool> cond, string what, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!cond())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, $"Timed out waiting for {what}; the screen:\n{HostScreen.Print()}");
            Engine.Frame();
        }
    }

    /// <summary>Runs script lines through the host; returns what they printed.</summary>
    public string Run(params string[] lines) => string.Concat(lines.Select(l => Host.Run(l) is { Length: > 0 } s ? s + "\n" : ""));
}

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
