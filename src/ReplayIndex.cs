/*
 * Builds a snapshot of one replay directory by totalling every .strp file's size, then reading
 * each .strp.json sidecar and reusing a cached parse keyed by full path. Sidecars whose named
 * replay file isn't in the directory are left out. The static cache and current directory are
 * shared across calls, so all of Load runs under one lock. The list is returned newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Streplay;

// Directory scan for the library, with one-time metadata parse per replay.
// A sidecar is re-parsed only when its last write time changes; entries for vanished sidecars are dropped.
internal static class ReplayIndex {
    private static string _dir;

    public static Snapshot Load(string dir) {
        lock (Lock) {
            // Switching to another directory (compared case-insensitively) empties the cache, so
            // entries from the old folder are not kept.
            if (!string.Equals(dir, _dir, StringComparison.OrdinalIgnoreCase)) {
                Cache.Clear();
                _dir = dir;
            }
            var snap = new Snapshot();
            var di = new DirectoryInfo(dir);
            if (!di.Exists) return snap;

            var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in di.GetFiles("*.strp")) {
                sizes[f.Name] = f.Length;
                snap.Bytes += f.Length;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in di.GetFiles("*.strp.json")) {
                seen.Add(f.FullName);
                // A failed parse is still cached with null Meta, so a broken sidecar is retried
                // only after its write time changes.
                if (!Cache.TryGetValue(f.FullName, out var e) || e.Stamp != f.LastWriteTimeUtc) {
                    ReplayMeta meta = null;
                    try { meta = ReplayMeta.Load(f.FullName); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Skipping unreadable replay metadata " + f.Name + ": " + ex.Message); }
                    e = new Entry { Stamp = f.LastWriteTimeUtc, Meta = meta };
                    Cache[f.FullName] = e;
                }
                var m = e.Meta;
                // ReplayFile is matched by name only against the scanned .strp files; a null name
                // becomes "", which fails the lookup.
                if (m == null || !sizes.TryGetValue(m.ReplayFile ?? "", out var size)) continue;
                snap.List.Add(m);
                if (m.Finished && m.Duration > 5f) {
                    // For example, a finished 120 s replay with SampleRate 0 adds 120 × 60 = 7200.
                    snap.SecondsHz += m.Duration * (m.SampleRate > 0f ? m.SampleRate : 60f);
                    snap.SecondsHzBytes += size;
                }
            }

            // The keys are copied first, because removing from the dictionary while enumerating it
            // would throw.
            foreach (var key in Cache.Keys.Where(k => !seen.Contains(k)).ToList()) Cache.Remove(key);
            // Comparing b to a sorts by StartUtc descending.
            snap.List.Sort((a, b) => b.StartUtc.CompareTo(a.StartUtc));
            return snap;
        }
    }

    private static readonly Dictionary<string, Entry> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Lock = new();

    private sealed class Entry {
        public DateTime Stamp;
        public ReplayMeta Meta; // null = known-unreadable sidecar
    }

    internal sealed class Snapshot {
        public long Bytes;
        public double SecondsHz;
        public long SecondsHzBytes;
        public List<ReplayMeta> List = new();
    }
}
