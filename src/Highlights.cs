using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

namespace Streplay;

/// <summary>
/// Finds the parts of a recording worth watching again: kill streaks, standout kills, take-winning
/// kills and anything the player flagged. Kills are measured from tick data (aim during the kill,
/// scope state, height, speed, distance to the victim) and stored in meta.json, so scoring runs
/// without touching the replay file again.
/// </summary>
static class Highlights
{
    // scoring version: recordings scored with an older one are scanned again
    public const int Version = 6;

    /// <summary>
    /// Version of the stored per-kill measurements. Recordings measured with an older one are read
    /// from the replay again on the scan's worker thread; the others are only re-scored.
    /// </summary>
    public const int FeaturesVersion = 1;

    // weapon weights are read on every kill via Score()
    static Dictionary<string, float> _weights;
    static string _weightsFrom;

    // a weapon whose best zoom goes below this fov ratio counts as a scoped gun
    const float ScopeZoom = 0.35f;

    internal sealed class KillRec
    {
        public float T;               // moment of the kill
        public float ShotT;           // when the killing bullet left the gun (estimated when no shot was recorded)
        public string Victim = "";
        public string Weapon = "";    // what the kill feed said
        public string Held = "";      // what the killer was actually holding at that moment
        public bool Headshot;
        public bool Airborne;
        public bool Scoped;           // aim was down sights when the kill happened
        public bool QuickScope;
        public float Distance;        // to the victim, measured against where they were
        public float Speed;
        public int Health;
        // boresight motion in the 800 ms before the shot, around its fastest stretch
        public float FlickDeg;        // rotation from the start to the end of the fastest stretch
        public float FlickPeak;       // peak angular speed in degrees per second
        public float Straight = 1f;   // FlickDeg over the actual path rotated
        public int Corrections;       // changes of horizontal turn direction in the last 400 ms before the shot
        public float FlickGap;        // end of the motion to the shot: 0 = still turning at the moment
        public int Shots = -1;

        // not serialized: a flick clean enough to be tagged
        [JsonIgnore]
        public bool CleanFlick => FlickDeg >= Tuning.FlickMinDeg && FlickPeak >= Tuning.FlickMinPeak
            && Straight >= 0.85f && Corrections <= 1 && FlickGap <= 0.3f;

        float _score = -1;

        /// <summary>A kill without aiming down sights while holding a scoped gun.</summary>
        [JsonIgnore]
        public bool NoScope => !Scoped && IsScopeGun(Held);

        public float Score()
        {
            // The result is cached on first call, and -1 marks "not computed yet". The lowest s
            // can reach is 0.1 (1 − 0.3 − 0.6), and weights are clamped to 0..5, so a real score
            // is never negative. A weight of 0 therefore caches as 0.
            if (_score >= 0) return _score;
            var w = WeaponWeight(Weapon);
            var s = 1f;

            if (FlickDeg >= Tuning.FlickMinDeg && FlickPeak >= Tuning.FlickMinPeak)
            {
                // Cleanliness runs from 0 to 1. Straight 0.95 or more gives full credit, one
                // correction keeps 0.7, and a gap up to 0.3 s keeps full credit. Example: Straight
                // 0.95, 0 corrections, gap 0.2 gives clean = 1.
                var clean = Mathf.Clamp01((Straight - 0.6f) / 0.35f) * (Corrections == 0 ? 1 : Corrections == 1 ? 0.7f : 0.35f)
                          * (FlickGap <= 0.3f ? 1 : FlickGap <= 0.6f ? 0.5f : 0.2f);
                // Example: FlickDeg 95 and FlickPeak 1800 add 1 × (1.2 + 1.0 + 0.8) = 3.0; the
                // peak term is capped at 0.8.
                s += clean * (1.2f + Mathf.Clamp((FlickDeg - Tuning.FlickMinDeg) / 60f, 0, 1.6f) + Mathf.Clamp((FlickPeak - Tuning.FlickMinPeak) / 1200f, 0, 0.8f));
            }
            else if (Corrections >= 3) s -= 0.3f;
            if (Shots == 1) s += 0.6f;
            else if (Shots >= 5) s -= 0.6f;
            if (Headshot) s += 0.7f;
            // Distance credit is 0 up to 20 m and rises linearly to +1 at 50 m; 35 m gives +0.5.
            s += Mathf.Clamp((Distance - 20f) / 30f, 0, 1f);
            if (QuickScope) s += 1f;
            if (NoScope) s += 0.9f;
            // Health 0 means no reading, so it earns nothing.
            if (Health > 0 && Health <= 35) s += 0.5f;
            // Airborne and speed bonuses only apply when the weapon isn't down-weighted.
            if (w >= 1)
            {
                if (Airborne) s += 0.4f;
                // Speed 19 m/s adds (19 − 10) / 15 = 0.6, the cap.
                s += Mathf.Clamp((Speed - 10f) / 15f, 0, 0.6f);
            }
            // The weapon weight multiplies the whole score, so a weight of 0 buries every kill
            // made with that weapon.
            return _score = s * w;
        }
    }

    static readonly Regex Tag = new(@"<[^>]*>");

    /// <summary>Player references in a chat line: {PLAYER_NAME}:{n} is the player with id n.</summary>
    internal static readonly Regex Who = new(@"\{PLAYER_NAME\}:\{(\d+)\}");

    /// <summary>Best fov each weapon was seen at (ratio to the no-scope fov), shared by all recordings
    /// scanned in this session.</summary>
    static readonly Dictionary<string, float> Zoom = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Measures a replay into its meta and scores it. Slow: run it in the background.</summary>
    public static List<ReplayMeta.MetaHighlight> Analyze(ReplayData data, ReplayMeta meta)
    {
        Measure(data, meta);
        return Score(meta);
    }

    sealed class Context
    {
        readonly ReplayData _d;
        readonly int _local;
        readonly float _restFov;
        readonly UiElementInfo _speedHud, _healthHud;
        List<float> _shots;

        static readonly Regex SpeedRx = new(@"speed\s*:?\s*([0-9]+(?:[.,][0-9]+)?)", RegexOptions.IgnoreCase);
        static readonly Regex HealthRx = new(@"health\s*:?\s*([0-9]+)", RegexOptions.IgnoreCase);

        public readonly Dictionary<string, float> LocalZoom = new(StringComparer.OrdinalIgnoreCase);

        public Context(ReplayData d, int local)
        {
            _d = d;
            _local = local;
            // The median camera fov stands in for the unzoomed fov. Values of 1 or less are
            // ignored. With no frames it is 0, and then Scoped() is never true.
            _restFov = Median(d.Frames.Select(f => f.CamFov).Where(v => v > 1));

            // The speed readout and the player's own health panel (not the enemy's).
            foreach (var el in d.Ui.Values)
            {
                if (el.Kind != UiKind.Text || el.Dynamic) continue;
                var hasVal = (string t, Regex rx) => el.States.Any(s => s.Text != null && rx.IsMatch(s.Text));
                if (_speedHud == null && hasVal("", SpeedRx)) _speedHud = el;
                if (_healthHud == null && !el.Path.Contains("Enemy", StringComparison.OrdinalIgnoreCase) && hasVal("", HealthRx)) _healthHud = el;
            }

            foreach (var f in d.Frames)
                if (Scoped(f))
                {
                    var wpn = Held(f);
                    if (wpn != null)
                    {
                        // A ratio under 1 is zoomed in. The smallest ratio seen is the weapon's
                        // strongest zoom.
                        var ratio = f.CamFov / _restFov;
                        if (!LocalZoom.TryGetValue(wpn, out var best) || ratio < best) LocalZoom[wpn] = ratio;
                    }
                }

            MergeZoom(LocalZoom);
        }

        /// <summary>
        /// A frame counts as scoped when the fov is below 80 % of the resting fov.
        /// </summary>
        bool Scoped(Frame f) => f.CamFov > 1 && _restFov > 1 && f.CamFov < _restFov * 0.8f;

        ObjState Me(Frame f)
        {
            foreach (var s in f.Objects)
            {
                var o = _d.Objects[s.Obj];
                if (o.Player is { } p && p.PlayerId == _local && s.Active) return s;
            }
            return null;
        }

        string Held(Frame f)
        {
            var me = Me(f);
            // HeldRight is an object index; anything outside the object list means nothing is
            // held.
            if (me is null || me.HeldRight < 0 || me.HeldRight >= _d.Objects.Count) return null;
            var n = _d.Objects[me.HeldRight].Name;
            var i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            // The "(Clone)" suffix is cut so that instances share one weapon name. A name that
            // starts with it, or lacks it, is kept whole.
            return i <= 0 ? n : n[..i].Trim();
        }

        /// <summary>The boresight's angular speed over the 800 ms before the shot. The fastest
        /// stretch of it is the flick; the turn direction changes just before the shot are the
        /// corrections.</summary>
        void MeasureAim(Highlights.KillRec k)
        {
            var frames = _d.Frames;
            var i0 = FrameAt(frames, k.ShotT);
            var i1 = FrameAt(frames, k.ShotT - 0.8f);
            // At least 4 frame steps are needed in the 800 ms window. Otherwise the aim fields
            // keep their defaults: FlickDeg 0, Straight 1, Corrections 0.
            if (i0 - i1 < 4) return;

            var segs = i0 - i1;
            var speed = new float[segs];
            var yawVel = new float[segs];
            for (var i = 0; i < segs; i++)
            {
                var p = frames[i1 + i];
                var q = frames[i1 + i + 1];
                var dt = q.T - p.T;
                if (dt <= 0.0001f) continue;
                var deg = Quaternion.Angle(p.CamRot, q.CamRot);
                // Bailing out here leaves every aim field at its default, so a jump in the
                // recording never scores as a flick.
                if (deg / dt > 6000) return; // recording teleport, not a movement
                speed[i] = deg / dt;
                yawVel[i] = Mathf.DeltaAngle(Yaw(p.CamRot * Vector3.forward), Yaw(q.CamRot * Vector3.forward)) / dt;
            }

            var peak = 0;
            for (var i = 1; i < segs; i++)
                if (speed[i] > speed[peak]) peak = i;
            var top = speed[peak];

            // Expand from the fastest sample while the speed stays above 0.3× the peak.
            var from = peak;
            while (from > 0 && speed[from - 1] > 0.3f * top) from--;
            var to = peak;
            while (to < segs - 1 && speed[to + 1] > 0.3f * top) to++;

            var movement = 0f;
            for (var i = from; i <= to; i++)
                movement += Quaternion.Angle(frames[i1 + i].CamRot, frames[i1 + i + 1].CamRot);
            // moved is the straight-line rotation between the ends and movement is the path
            // length. Their ratio is 1 for a clean arc and drops for a zig-zag.
            var moved = Quaternion.Angle(frames[i1 + from].CamRot, frames[i1 + to + 1].CamRot);

            k.FlickPeak = top;
            k.FlickDeg = moved;
            k.Straight = movement > 0.001f ? moved / movement : 1f;
            // time from the end of the motion to the shot
            k.FlickGap = Mathf.Max(0, k.ShotT - frames[i1 + to + 1].T);

            var corrections = 0;
            var lastSign = 0;
            for (var i = 0; i < segs; i++) // only the 400 ms before the bullet left the gun
            {
                if (frames[i1 + i].T < k.ShotT - 0.4f) continue;
                // Yaw speed within ±40 °/s counts as no direction. Such samples don't reset
                // lastSign, so a pause between two opposite turns still counts as one correction.
                var sign = yawVel[i] > 40f ? 1 : yawVel[i] < -40f ? -1 : 0;
                if (sign != 0 && lastSign != 0 && sign != lastSign) corrections++;
                if (sign != 0) lastSign = sign;
            }
            k.Corrections = corrections;
        }

        /// <summary>Latest observed value of a text panel at time t (HUDs don't say every second).</summary>
        float? Hud(UiElementInfo el, Regex rx, float t)
        {
            if (el == null) return null;
            var i = FrameAt(_d.Frames, t);
            var s = -1;
            // This picks the last recorded state whose frame index is at or before t's frame. When
            // the panel hadn't changed by then there is none, and the result is null.
            for (var j = 0; j < el.Frames.Count && el.Frames[j] <= i; j++) s = j;
            if (s < 0 || el.States[s].Text == null) return null;
            var m = rx.Match(el.States[s].Text);
            // A comma decimal is turned into a point so that "12,5" parses with the invariant
            // culture.
            return m.Success && float.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        List<float> Shots()
        {
            if (_shots != null) return _shots;
            _shots = [];
            foreach (var ev in _d.Events)
                if (ev.Method.StartsWith("Shoot", StringComparison.Ordinal) && Me(_d.Frames[FrameAt(_d.Frames, ev.T)]) is { } me && (ev.Obj == me.HeldRight || ev.Obj == me.HeldLeft))
                    _shots.Add(ev.T);
            return _shots;
        }

        public void Measure(KillRec k, int victimId)
        {
            var frames = _d.Frames;
            var shots = Shots();
            // The killing shot is the latest one from 0.6 s before the kill to 20 ms after it. -1
            // marks no match, and then a shot 30 ms before the kill is assumed.
            var shotT = shots.Where(x => x <= k.T + 0.02f && x >= k.T - 0.6f).DefaultIfEmpty(-1).Max();
            k.ShotT = shotT >= 0 ? shotT : k.T - 0.03f;
            // Shots counts the shots in the 1.2 s before the kill. -1 means unknown, either
            // because no shots were recorded at all or because none fell in the window. Scoring
            // ignores -1.
            k.Shots = shots.Count > 0 ? shots.Count(x => x <= k.T + 0.02f && x >= k.T - 1.2f) : -1;
            if (k.Shots == 0) k.Shots = -1;
            MeasureAim(k);

            var i = FrameAt(frames, k.T);
            var f = frames[i];
            k.Scoped = Scoped(f);
            if (k.Scoped)
            {
                var quick = false;
                // A quickscope is a kill while scoped where the sight was still unscoped at some
                // frame between 0.45 s and 0.08 s before the kill.
                for (var j = FrameAt(frames, k.T - 0.45f); j < FrameAt(frames, k.T - 0.08f); j++)
                    if (!Scoped(frames[j])) { quick = true; break; }
                k.QuickScope = quick;
            }
            // If nothing is held at the kill frame, the frame 0.1 s earlier is tried.
            k.Held = Held(f) ?? Held(frames[FrameAt(frames, k.T - 0.1f)]) ?? "";
            // where the victim was as the bullet arrived
            foreach (var s in frames[FrameAt(frames, k.T - 0.05f)].Objects)
            {
                var o = _d.Objects[s.Obj];
                if (o.Player is { } p && s.Active && p.PlayerId == victimId)
                    k.Distance = Mathf.Max(k.Distance, Vector3.Distance(f.CamPos, s.Pos + Vector3.up * 1.2f));
            }

            // launching off something without jumping still moves the player up like a jump
            var prev = frames[FrameAt(frames, k.T - 0.15f)];
            var me0 = Me(prev);
            var me1 = Me(f);
            // The two samples must be more than 50 ms apart, or the speed estimate is too noisy to
            // use.
            if (me0 != null && me1 != null && f.T - prev.T > 0.05f)
            {
                var vy = (me1.Pos.y - me0.Pos.y) / (f.T - prev.T);
                // Ground is the lowest height the player reached in the 1.5 s before the kill.
                var ground = float.MaxValue;
                for (var j = FrameAt(frames, k.T - 1.5f); j <= i; j++)
                    if (Me(frames[j]) is { } me) ground = Mathf.Min(ground, me.Pos.y);
                // Example: standing 2 m above the lowest point of the last 1.5 s counts as
                // airborne even with no vertical speed.
                k.Airborne = Mathf.Abs(vy) > 2.5f || me1.Pos.y - ground > 1.5f;
                // the HUD's speed readout, else the horizontal speed from positions
                var flatSpeed = new Vector2(me1.Pos.x - me0.Pos.x, me1.Pos.z - me0.Pos.z).magnitude / (f.T - prev.T);
                k.Speed = Hud(_speedHud, SpeedRx, k.T) ?? flatSpeed;
            }
            // A missing health reading becomes 0, which scoring treats as unknown.
            k.Health = Mathf.RoundToInt(Hud(_healthHud, HealthRx, k.T - 0.05f) ?? 0);
        }
    }

    static float WeaponWeight(string weapon)
    {
        // re-read the config string each call (a settings change applies to the next scan)
        var from = Plugin.HighlightWeaponWeights?.Value ?? "";
        // The parsed table is rebuilt only when the setting string changes.
        if (_weights == null || _weightsFrom != from)
        {
            var w = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in from.Split(','))
            {
                var i = pair.IndexOf('=');
                if (i > 0 && float.TryParse(pair[(i + 1)..].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
                    w[pair[..i].Trim()] = Mathf.Clamp(v, 0, 5);
            }
            _weights = w;
            _weightsFrom = from;
        }
        if (string.IsNullOrEmpty(weapon)) return 1;
        foreach (var (k, v) in _weights)
            if (weapon.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return v;
        return 1;
    }

    static bool IsScopeGun(string weapon)
    {
        // Zoom is shared by the main thread and the scan thread, so every access takes the lock.
        lock (Zoom) return weapon != null && Zoom.TryGetValue(weapon, out var z) && z < ScopeZoom;
    }

    static void MergeZoom(Dictionary<string, float> zoom)
    {
        if (zoom == null) return;
        lock (Zoom)
            foreach (var (weapon, ratio) in zoom)
                if (!Zoom.TryGetValue(weapon, out var best) || ratio < best) Zoom[weapon] = ratio;
    }

    /// <summary>The current weapon zoom memory, for the background scan's log.</summary>
    internal static string ZoomSummary()
    {
        lock (Zoom) return string.Join(", ", Zoom.OrderBy(z => z.Value).Select(z => $"{z.Key} {z.Value:0.00}"));
    }

    /// <summary>Every kill the recording player scored, read from the kill feed: time and victim id.</summary>
    public static List<(float T, int Victim)> LocalKills(ReplayData data, ReplayMeta meta)
    {
        var out_ = new List<(float T, int Victim)>();
        // The local player comes from the replay objects first, then from the meta. -1 means none
        // was found, and no kills are returned.
        var local = data.Objects.FirstOrDefault(o => o.Player is { IsLocal: true })?.Player?.PlayerId
            ?? meta?.Players.FirstOrDefault(p => p.IsLocal)?.PlayerId ?? -1;
        if (local < 0) return out_;
        foreach (var ev in data.Events)
        {
            if (ev.Method != "RpcSendChatLineToAllObservers" || ev.Args.Length == 0 || ev.Args[0] is not string key) continue;
            var text = Tag.Replace(key, "");
            var who = Who.Matches(text).Cast<Match>().Select(x => int.Parse(x.Groups[1].Value)).ToList();
            // In a kill line the first player id is the victim and the second is the killer.
            if (who.Count == 2 && text.Contains(" was ") && text.Contains(" by ") && who[1] == local && who[0] != local)
                out_.Add((ev.T, who[0]));
        }
        return out_;
    }

    /// <summary>Take wins and kill measurements from a replay, stored on the meta.</summary>
    static void Measure(ReplayData data, ReplayMeta meta)
    {
        var players = data.Objects.Where(o => o.Player != null).ToList();
        var localId = players.FirstOrDefault(o => o.Player.IsLocal)?.Player.PlayerId
            ?? meta.Players.FirstOrDefault(p => p.IsLocal)?.PlayerId ?? -1;
        var ctx = new Context(data, localId);
        var recs = new List<KillRec>();
        var wins = new List<float>();

        if (localId >= 0)
            foreach (var ev in data.Events)
            {
                if (ev.Method != "RpcSendChatLineToAllObservers" || ev.Args.Length == 0 || ev.Args[0] is not string key) continue;
                var text = Tag.Replace(key, "").Trim();
                var who = Who.Matches(text).Cast<Match>().Select(x => int.Parse(x.Groups[1].Value)).ToList();
                // Take-win lines are checked first, and are never parsed as kills.
                if (text.EndsWith(" won the take", StringComparison.Ordinal)) { if (who.Contains(localId)) wins.Add(ev.T); continue; }
                // The last " by " is used, so a weapon name that contains " by " stays whole.
                var by = text.LastIndexOf(" by ", StringComparison.Ordinal);
                if (who.Count != 2 || by < 0 || !text.Contains(" was ") || who[1] != localId || who[0] == localId) continue;
                var k = new KillRec
                {
                    T = ev.T,
                    Victim = Name(who[0]),
                    Headshot = text.Contains(" headshot "),
                };
                // weapon: the words after " with a"/" with an" up to " by "
                var with = text.IndexOf(" with a", StringComparison.Ordinal);
                if (with >= 0)
                {
                    // with + 6 points at the "a" of " with a"/" with an". The next space marks
                    // where the weapon name starts.
                    var space = text.IndexOf(' ', with + 6) + 1;
                    if (space > 0 && space < by) k.Weapon = text.Substring(space, by - space).Trim();
                }
                ctx.Measure(k, who[0]);
                recs.Add(k);
            }

        meta.KillRecs = recs;
        meta.TakeWins = wins;
        meta.WeaponZoom = ctx.LocalZoom;
        meta.FeaturesVersion = FeaturesVersion;

        string Name(int id)
        {
            var n = players.FirstOrDefault(o => o.Player.PlayerId == id)?.Player.Name;
            if (!string.IsNullOrEmpty(n)) return Tag.Replace(n, "");
            var m = meta.Players.FirstOrDefault(p => p.PlayerId == id)?.Name;
            return m == null ? $"player {id}" : Tag.Replace(m, "");
        }
    }

    /// <summary>Scores the stored kill measurements into highlights: kill streaks and flagged moments.
    /// Weapon weights and the streak gap come from the settings, so a settings change only needs
    /// a re-score.</summary>
    public static List<ReplayMeta.MetaHighlight> Score(ReplayMeta meta)
    {
        var recs = meta.KillRecs ?? [];
        var wins = meta.TakeWins ?? [];
        var out_ = new List<ReplayMeta.MetaHighlight>();
        var chain = Plugin.HighlightChain.Value;
        // Only player-placed markers count as flags; automatic markers are ignored.
        var flags = meta.Markers.Where(m => !m.Auto).ToList();
        var used = new HashSet<ReplayMeta.MetaMarker>();

        for (var i = 0; i < recs.Count;)
        {
            var j = i + 1;
            while (j < recs.Count && recs[j].T - recs[j - 1].T <= chain) j++;
            var streak = recs.GetRange(i, j - i); // kills no more than the streak gap apart, in order
            i = j;

            var t0 = streak[0].T;
            var t1 = streak[^1].T;
            var span = t1 - t0;
            // Flags up to 1.5 s outside the streak attach to it and are not listed again on their
            // own.
            var near = flags.Where(f => f.T >= t0 - 1.5f && f.T <= t1 + 1.5f).ToList();
            foreach (var f in near) used.Add(f);

            // The streak counts as a take winner when a take win comes within 3 s after its last
            // kill.
            var lastsUp = wins.Any(w => w >= t1 && w - t1 < 3);
            var best = streak.Select(k => k.Score()).OrderByDescending(s => s).ToList();
            // Example: kill scores 3, 2 and 1 within 2 s give 3 + 0.3 × 3 + 0.35 × 2 + 0.3 × 0.5 =
            // 4.75. A flag adds another 3.
            var score = best[0] + 0.3f * best.Skip(1).Sum() + (streak.Count > 1 ? 0.35f * (streak.Count - 1) + 0.3f * Mathf.Clamp01((4f - span) / 4f) : 0) + (lastsUp ? 0.3f : 0) + (near.Count > 0 ? 3f : 0);

            var tags = new List<string>();
            if (streak.Count > 1) tags.Add($"{streak.Count}K" + (span < 2f ? " fast" : ""));
            var flick = streak.Where(k => k.CleanFlick).OrderByDescending(k => k.FlickDeg).FirstOrDefault();
            if (flick != null) tags.Add($"flick {flick.FlickDeg:0}°");
            var hs = streak.Count(k => k.Headshot);
            if (hs > 0) tags.Add(hs > 1 ? $"{hs} headshots" : "headshot");
            if (streak.Any(k => k.QuickScope)) tags.Add("quickscope");
            if (streak.Any(k => k.NoScope)) tags.Add("no-scope");
            if (streak.All(k => k.Shots == 1)) tags.Add(streak.Count > 1 ? "one-taps" : "one-tap");
            else if (streak.Any(k => k.Shots >= 5)) tags.Add("spray");
            var far = streak.Max(k => k.Distance);
            if (far >= 25) tags.Add($"{far:0} m");
            if (streak.Any(k => k.Airborne)) tags.Add("airborne");
            var spd = streak.Max(k => k.Speed);
            if (spd >= 12) tags.Add($"fast {spd:0} m/s");
            var low = streak.Where(k => k.Health > 0 && k.Health <= 35).Select(k => k.Health).DefaultIfEmpty(0).Min();
            if (low > 0) tags.Add($"low hp {low}");
            if (lastsUp) tags.Add("take winner");
            if (near.Count > 0) tags.Add("flagged");

            out_.Add(new ReplayMeta.MetaHighlight
            {
                T0 = t0,
                T1 = t1,
                Kills = streak.Count,
                Score = (float)Math.Round(score, 1),
                KillT = streak.Select(k => k.T).ToList(),
                Tags = tags,
                Detail = string.Join(", ", streak.Select(k => k.Victim).Distinct())
                    + (streak.Select(k => k.Weapon).Where(w => w.Length > 0).Distinct().Any() ? " · " + string.Join(", ", streak.Select(k => k.Weapon).Where(w => w.Length > 0).Distinct()) : ""),
            });
        }

        // A flag with no streak nearby becomes a highlight of its own, with a fixed score of 3.
        foreach (var f in flags.Where(f => !used.Contains(f)))
            out_.Add(new ReplayMeta.MetaHighlight { T0 = f.T, T1 = f.T, Kills = 0, Score = 3f, Tags = ["flagged"], Detail = f.Label });

        return out_.OrderBy(h => h.T0).ToList();
    }

    static float Yaw(Vector3 f) => Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;

    static int FrameAt(List<Frame> frames, float t)
    {
        // last frame at or before t
        int lo = 0, hi = frames.Count - 1;
        // The binary search rounds mid up, so it ends on the last frame with T ≤ t. A time before
        // the first frame gives index 0.
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (frames[mid].T <= t) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    static float Median(IEnumerable<float> values)
    {
        var v = values.OrderBy(x => x).ToList();
        // This returns the upper median for an even count, and 0 when there are no values.
        return v.Count > 0 ? v[v.Count / 2] : 0;
    }

    // ---- background scan across all recordings -------------------------------------------------

    /// <summary>Thresholds for a kill's aim to count as a flick.</summary>
    static class Tuning
    {
        public const float FlickMinDeg = 35f;
        public const float FlickMinPeak = 600f;
    }

    static Thread _thread;
    static volatile int _done, _total;
    internal static int Changes;

    /// <summary>
    /// A thread that has finished no longer counts, so a new scan can start.
    /// </summary>
    public static bool Scanning => _thread != null && _thread.IsAlive;
    public static string Progress => Scanning ? $"Finding highlights {_done}/{_total}…" : null;

    /// <summary>Measure and score every recording that doesn't have data yet or has data from an older
    /// scoring version. Updates each ReplayMeta in place and writes it back to its sidecar.</summary>
    public static void Scan(List<ReplayMeta> metas)
    {
        if (Scanning) return;
        var recording = Recorder.Instance != null ? Recorder.Instance.CurrentMetaPath : null;
        // The recording that is currently being written is skipped unless it is already finished.
        var todo = metas.Where(m => m.HighlightsVersion < Version && (m.Finished || !string.Equals(m.MetaPath, recording, StringComparison.OrdinalIgnoreCase))).ToList();
        if (todo.Count == 0) return;
        // fold every recording's stored weapon zoom in first
        foreach (var m in metas) MergeZoom(m.WeaponZoom);
        _done = 0;
        _total = todo.Count;
        _thread = new Thread(() =>
        {
            // Reading a replay is the expensive part: it's only read when the stored measurements
            // are missing or older than FeaturesVersion, or the recording was never finished.
            // Scoring alone is cheap.
            var measured = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var m in todo)
            {
                try
                {
                    var work = ReplayMeta.Load(m.MetaPath);
                    // A meta that can no longer be loaded is marked current, so it isn't tried
                    // again.
                    if (work == null) { m.HighlightsVersion = Version; _done++; continue; }
                    var measurementsCurrent = work.FeaturesVersion == FeaturesVersion && work.KillRecs != null;
                    // An unfinished recording is read even when its measurements are current, to
                    // fill in the duration.
                    if (!measurementsCurrent || !work.Finished)
                    {
                        var data = ReplayIO.Read(work.ReplayPath);
                        if (!measurementsCurrent) { Measure(data, work); measured++; }
                        if (!work.Finished) { work.Duration = data.Duration; work.Finished = true; }
                    }
                    var found = Score(work);
                    // update only our fields on disk: the recorder may have renamed/marked it since we read
                    ReplayMeta.UpdateFile(m.MetaPath, f =>
                    {
                        f.Highlights = found;
                        f.HighlightsVersion = Version;
                        // The fields are copied from work rather than from m, because the
                        // measurements were written only there.
                        f.KillRecs = work.KillRecs; f.TakeWins = work.TakeWins; f.WeaponZoom = work.WeaponZoom;
                        f.FeaturesVersion = work.FeaturesVersion;
                        if (!f.Finished) { f.Duration = work.Duration; f.Finished = true; }
                    });
                    m.Highlights = found;
                    m.HighlightsVersion = Version;
                    if (!m.Finished) { m.Duration = work.Duration; m.Finished = true; }
                }
                catch (ThreadAbortException) { throw; }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Finding highlights in " + m.ReplayFile + " failed: " + e.Message);
                    // A failed recording is marked current as well, so one bad file isn't retried
                    // on every scan.
                    m.HighlightsVersion = Version;
                }
                _done++;
                // Changes is incremented atomically because it is read from another thread.
                Interlocked.Increment(ref Changes);
            }
            Plugin.Log.LogInfo($"Highlights: scored {_total} recordings in {sw.Elapsed.TotalSeconds:0}s ({measured} read from disk, the rest from stored measurements); weapon zoom: {ZoomSummary()}");
        }) { IsBackground = true, Name = "Streplay highlights", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }
}
