using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Streplay;

/// <summary>
/// The storage limit (General.MaxFolderSizeGB). When the replays in the folder (the .strp files
/// ReplayIndex lists, with their .strp.json) take more than the limit, the oldest rounds are deleted
/// until they fit. Rounds with a marker the player placed and the round named by keepMetaPath are
/// kept; nothing else in the folder (renders, dumps, ...) is touched. 0 means never delete.
/// </summary>
internal static class Retention
{
    static Thread _thread;
    static volatile bool _stuck;

    /// <summary>A thread that has finished no longer counts, so a new pass can start.</summary>
    public static bool Running => _thread != null && _thread.IsAlive;

    /// <summary>
    /// Set when a pass has freed all it may while the drive still has less than
    /// <see cref="Disk.Floor"/> free; Recorder.CheckDisk clears it once there's room again.
    /// </summary>
    public static bool Stuck { get => _stuck; set => _stuck = value; }

    /// <summary>Runs one pass on a background thread; a call while a pass runs is ignored.</summary>
    public static void EnforceAsync(string keepMetaPath)
    {
        if (Running) return;
        // Settings are read here, on the main thread, before the pass starts.
        string dir = Plugin.ReplayFolder.Value;
        float limitGb = Plugin.MaxFolderSizeGB.Value;
        _thread = new Thread(() =>
        {
            try { Enforce(dir, limitGb, keepMetaPath); }
            catch (Exception e) { Plugin.Log.LogWarning("Storage limit check failed: " + e.Message); }
        }) { IsBackground = true, Name = "Streplay retention", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    static void Enforce(string dir, float limitGb, string keepMetaPath)
    {
        if (limitGb > 0f)
        {
            long limit = (long)(limitGb * (double)(1L << 30));
            var rounds = ReplayIndex.Load(dir).List
                .Select(m => (Meta: m, Bytes: Size(m.ReplayPath) + Size(m.MetaPath)))
                .ToList();
            long total = rounds.Sum(r => r.Bytes);
            int deleted = 0;
            long freed = 0;
            // Oldest first; rounds holding a marker the player placed, and the kept round, stay.
            foreach (var (m, bytes) in rounds.OrderBy(r => r.Meta.StartUtc))
            {
                if (total <= limit) break;
                if (m.Markers.Any(k => !k.Auto)) continue;
                if (!string.IsNullOrEmpty(keepMetaPath) && string.Equals(Path.GetFullPath(m.MetaPath), Path.GetFullPath(keepMetaPath), StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    File.Delete(m.ReplayPath);
                    File.Delete(m.MetaPath);
                }
                catch (Exception e)
                {
                    // A file that can't be deleted (open elsewhere, say) is skipped; the next
                    // oldest round is tried instead.
                    Plugin.Log.LogWarning("Storage limit: couldn't delete " + m.ReplayFile + ": " + e.Message);
                    continue;
                }
                total -= bytes;
                freed += bytes;
                deleted++;
                Plugin.Log.LogInfo($"Storage limit: deleted {m.ReplayFile} ({m.StartUtc:yyyy-MM-dd HH:mm} UTC, {bytes / (1024 * 1024)} MB)");
            }
            if (deleted > 0)
                Plugin.Log.LogInfo($"Storage limit {Disk.Gb(limit)}: deleted {deleted} round(s), freed {Disk.Gb(freed)}; the replays now take {Disk.Gb(total)}");
        }
        // This pass freed what it may; under the floor recording has to pause.
        long free = Disk.Free(dir);
        Stuck = free >= 0 && free < Disk.Floor;
    }

    /// <summary>Bytes of a file, 0 when it's gone.</summary>
    static long Size(string path)
    {
        var f = new FileInfo(path);
        return f.Exists ? f.Length : 0;
    }
}
