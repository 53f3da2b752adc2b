using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Streplay.Tests;

[Collection("Host")]
public sealed class StartupTests(HostFixture host)
{
    [Fact]
    public void PluginStartsAsTheGameStartsIt()
    {
        // Awake bound the settings: the values saved before are read back.
        Assert.Equal(20, Plugin.RenderCrf.Value);
        Assert.Equal(host.ReplayDir, Plugin.ReplayFolder.Value);
        Assert.True(Directory.Exists(host.ReplayDir));

        Assert.NotNull(Plugin.Host.GetComponent<Recorder>());
        Assert.NotNull(Plugin.Host.GetComponent<ReplayPlayer>());
        Assert.NotNull(Plugin.Host.GetComponent<ReplayBrowser>());
        Assert.NotNull(Plugin.Host.GetComponent<DebugDump>());

        // Every hook is in place, and the start logged no error.
        Assert.Contains(host.StartLog, l => l.Contains("STREPLAY 1.1.2 loaded"));
        Assert.DoesNotContain(host.StartLog, l => l.Contains("Could not hook") || l.StartsWith("[Error"));
    }

    [Fact]
    public void ReplayFolderThatCantBeUsedFallsBack()
    {
        var ensure = typeof(Plugin).GetMethod("EnsureReplayFolder", BindingFlags.NonPublic | BindingFlags.Static);
        string saved = Plugin.ReplayFolder.Value, xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string local = Path.Combine(host.GameDir, "localappdata");
        Directory.CreateDirectory(local);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local); // %LocalAppData% here
        try
        {
            // A quoted relative path is saved as the full path.
            Plugin.ReplayFolder.Value = " \"rel/replays\" ";
            ensure.Invoke(null, null);
            Assert.Equal(Path.Combine(host.GameDir, "rel", "replays"), Plugin.ReplayFolder.Value);

            // A folder that can't be created (below a file) falls back to %LocalAppData%/STREPLAY.
            string file = Path.Combine(host.GameDir, "a-file");
            File.WriteAllText(file, "");
            Plugin.ReplayFolder.Value = Path.Combine(file, "replays");
            ensure.Invoke(null, null);
            Assert.Equal(Path.Combine(local, "STREPLAY"), Plugin.ReplayFolder.Value);
            Assert.True(Directory.Exists(Plugin.ReplayFolder.Value));
            Assert.Contains(host.Log, l => l.StartsWith("[Error") && l.Contains("Can't use the replay folder"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            Plugin.ReplayFolder.Value = saved;
        }
    }
}
