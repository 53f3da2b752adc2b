using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Streplay;

// Sidecar metadata for a replay file, JSON next to the .strp.
//
// Written via temp+replace; Save and UpdateFile share one lock.
internal sealed class ReplayMeta {
    public int Version = 1;
    public string ReplayFile = "";     // .strp file name, relative
    public DateTime StartUtc;
    public float Duration;
    public string Scene = "";
    public float SampleRate;
    public string SessionId = "";
    public string GameVersion = "";
    public int RoundIndex;
    public int Part;
    public int Take;
    public bool Finished;
    public List<MetaPlayer> Players = new();
    public List<MetaMarker> Markers = new();
    public List<MetaHighlight> Highlights = new();
    public int HighlightsVersion;
    public int FeaturesVersion;
    public List<Highlights.KillRec> KillRecs;
    public List<float> TakeWins;
    public Dictionary<string, float> WeaponZoom;

    // Path of the sidecar this instance was loaded from; not serialized.
    [JsonIgnore]
    public string MetaPath = "";

    // The replay file, resolved in the sidecar's own directory.
    [JsonIgnore]
    public string ReplayPath => Path.Combine(Path.GetDirectoryName(MetaPath) ?? "", ReplayFile);

    public sealed class MetaPlayer {
        public int PlayerId;
        public string Name = "";
        public ulong SteamId;
        public bool IsLocal;
    }

    public sealed class MetaMarker {
        public float T;
        public string Label = "";
        public bool Auto;
    }

    public sealed class MetaHighlight {
        public float T0;
        public float T1;
        public int Kills;
        public float Score;
        public List<float> KillT = new();
        public List<string> Tags = new();
        public string Detail = "";
    }

    private static readonly object SaveLock = new();

    public void Save() {
        lock (SaveLock) {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            // The random suffix keeps concurrent or leftover temp files for the same sidecar from
            // colliding.
            var tmp = MetaPath + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(tmp, json);
            try {
                // File.Replace needs an existing destination, so the first save uses a plain move.
                if (!File.Exists(MetaPath)) File.Move(tmp, MetaPath);
                else {
                    // A null backup path means no backup copy is kept of the replaced sidecar.
                    try { File.Replace(tmp, MetaPath, null); }
                    catch (PlatformNotSupportedException) {
                        // File.Replace is unavailable on some runtimes: fall back to delete + move.
                        File.Delete(MetaPath); File.Move(tmp, MetaPath);
                    }
                }
            } catch { try { File.Delete(tmp); } catch { } throw; }
        }
    }

    // Load → mutate → save under the save lock.
    public static void UpdateFile(string metaPath, Action<ReplayMeta> change) {
        // Holding SaveLock across the read and the write keeps two concurrent updates from losing
        // each other's changes. The lock is not reentrant-sensitive here, because Save re-enters
        // the same monitor on this thread.
        lock (SaveLock) {
            var m = Load(metaPath);
            // A sidecar that deserializes to null, such as JSON "null", is left untouched. A
            // missing file or invalid JSON throws instead.
            if (m == null) return;
            change(m);
            m.Save();
        }
    }

    public static ReplayMeta Load(string metaPath) {
        // Throws on a missing file or malformed JSON. Callers must catch this themselves.
        var m = Newtonsoft.Json.JsonConvert.DeserializeObject<ReplayMeta>(File.ReadAllText(metaPath));
        if (m != null) m.MetaPath = metaPath;
        return m;
    }
}
