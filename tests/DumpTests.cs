/*
 * Joins a two-player Factory match, presses F11 and checks the text dump it writes into a
 * temporary replay folder: the file name, the log line announcing it, and the contents (a scene
 * header, the root canvases, the local player's cameras, one block per player network object with
 * its components and ownership, and the Bayshore object). The shared replay folder setting is
 * swapped for the test and put back in finally, where the temp folder is also deleted.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Streplay.Tests;

[Collection("Host")]
public sealed class DumpTests(HostFixture host)
{
    [Fact]
    public void F11InAMatchWritesTheDump()
    {
        string saved = Plugin.ReplayFolder.Value;
        string dir = Directory.CreateTempSubdirectory("streplay-dump-").FullName;
        try
        {
            host.Run("menu");
            Plugin.ReplayFolder.Value = dir;
            host.Run("join Factory Alice Bob", "wait 1");
            // The log count before the key lets the later check look only at lines logged after
            // F11.
            int logged = host.Log.Count;
            host.Run("key F11");

            // One file, dump_yyyyMMdd_HHmmss.txt in the replay folder, and the log says so.
            string file = Assert.Single(Directory.GetFiles(dir, "dump_*.txt"));
            // Eight digits then six, the yyyyMMdd_HHmmss stamp.
            Assert.Matches(@"^dump_\d{8}_\d{6}\.txt$", Path.GetFileName(file));
            Assert.Contains(host.Log.Skip(logged), l => l.Contains("Wrote " + file));

            string[] lines = File.ReadAllLines(file);
            Assert.StartsWith("Scene: Factory  replay=False", lines[0]);
            // The root canvases (the local HUD among them) and the local player's cameras.
            Assert.Contains(lines, l => l.StartsWith("canvas Player(Clone)/---USER INTERFACE--- scene=Factory active=True"));
            Assert.Contains(lines, l => l.StartsWith("player camera[0] Camera enabled=True") && l.EndsWith("path=Player(Clone)/Camera"));
            Assert.Contains(lines, l => l.StartsWith("player camera[1] ViewmodelCamera"));
            // Each player is a top network object, with its tree and components; the local one owned.
            var players = lines.Select((l, i) => (l, i)).Where(x => Regex.IsMatch(x.l, @"^=== #\d+ Player\(Clone\) ")).ToList();
            Assert.Equal(2, players.Count);
            // The ownership flag is the header's last space-separated word; the local player's
            // header is expected first.
            Assert.Equal(new[] { "owner=True", "owner=False" }, players.Select(p => p.l.Split(' ').Last()));
            foreach (var (_, i) in players)
            {
                Assert.Contains("NetworkObject", lines[i + 1]);
                Assert.Contains("PlayerHealth", lines[i + 1]);
                Assert.Contains("PlayerSetup", lines[i + 1]);
            }
            Assert.Contains(lines, l => l.Trim().StartsWith("Camera layer=0  Camera, PostProcessVolume"));
            Assert.Contains(lines, l => l.StartsWith("=== ") && l.Contains(" Bayshore(Clone) "));
        }
        finally
        {
            host.Run("menu", "frames 5");
            Plugin.ReplayFolder.Value = saved;
            Directory.Delete(dir, true);
        }
    }
}
