using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Xunit;

namespace Streplay.Tests;

[Collection("Host")]
public sealed class StartupTests(HostFixture host)
{
    [Fact]
    public void PluginStartsAsTheGameStartsIt()
    {
        // The chainloader loaded Streplay.dll from BepInEx/plugins and put the plugin on its object.
        Assert.True(File.Exists(Path.Combine(host.GameDir, "BepInEx", "plugins", "Streplay", "Streplay.dll")));
        Assert.Same(Plugin.Instance, Chainloader.PluginInfos[Plugin.Guid].Instance);

        // Awake bound the settings: the cfg holds the entries, and the values saved before are read back.
        string cfg = File.ReadAllText(host.CfgPath);
        Assert.Contains("[Recording]", cfg);
        Assert.Contains("ToggleKey = F9", cfg);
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
        Assert.Contains("[Info   :STREPLAY]", File.ReadAllText(Path.Combine(host.GameDir, "BepInEx", "LogOutput.log")));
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
            Assert.Contains($"ReplayFolder = {Plugin.ReplayFolder.Value}\n", File.ReadAllText(host.CfgPath));

            // A folder that can't be created (below a file), or an empty setting, falls back to %LocalAppData%/STREPLAY.
            string file = Path.Combine(host.GameDir, "a-file");
            File.WriteAllText(file, "");
            foreach (string bad in new[] { Path.Combine(file, "replays"), "  " })
            {
                Plugin.ReplayFolder.Value = bad;
                ensure.Invoke(null, null);
                Assert.Equal(Path.Combine(local, "STREPLAY"), Plugin.ReplayFolder.Value);
                Assert.True(Directory.Exists(Plugin.ReplayFolder.Value));
            }
            Assert.Contains(host.Log, l => l.StartsWith("[Error") && l.Contains("Can't use the replay folder"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            Plugin.ReplayFolder.Value = saved;
        }
    }
}
