using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Streplay;

/// <summary>
/// The storage limit (General.MaxFolderSizeGB). When the replays in the folder (the .strp files
/// ReplayIndex lists, with their .strp.json) take more than the limit, or the drive has less than
/// <see cref="Disk.Floor"/> free, the oldest rounds are deleted until they fit and the drive is back at
/// the floor. Rounds with a marker the player placed, the round named by keepMetaPath and the round
/// being recorded are kept; nothing else in the folder (renders, dumps, ...) is touched. 0 means never delete.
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
        // Free space is measured once; what the pass deletes counts towards the floor.
        long free = Disk.Free(dir);
        long need = free >= 0 && free < Disk.Floor ? Disk.Floor - free : 0;
        long freed = 0;
        if (limitGb > 0f)
        {
            long limit = (long)(limitGb * (double)(1L << 30));
            var rounds = ReplayIndex.Load(dir).List
                .Select(m => (Meta: m, Bytes: Size(m.ReplayPath) + Size(m.MetaPath)))
                .ToList();
            // Read after the listing: the next take may have opened since the pass started.
            var recording = Recorder.Instance != null ? Recorder.Instance.CurrentMetaPath : null;
            long total = rounds.Sum(r => r.Bytes);
            int deleted = 0;
            // Oldest first; rounds holding a marker the player placed, the kept round and the one recording stay.
            foreach (var (m, bytes) in rounds.OrderBy(r => r.Meta.StartUtc))
            {
                if (total <= limit && freed >= need) break;
                if (m.Markers.Any(k => !k.Auto)) continue;
                if (Same(m.MetaPath, keepMetaPath) || Same(m.MetaPath, recording)) continue;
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
        // This pass freed what it may; still under the floor, recording has to pause.
        Stuck = freed < need;
    }

    static bool Same(string metaPath, string other) =>
        !string.IsNullOrEmpty(other) && string.Equals(Path.GetFullPath(metaPath), Path.GetFullPath(other), StringComparison.OrdinalIgnoreCase);

    /// <summary>Bytes of a file, 0 when it's gone.</summary>
    static long Size(string path)
    {
        var f = new FileInfo(path);
        return f.Exists ? f.Length : 0;
    }
}
