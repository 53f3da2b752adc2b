using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using FishNet;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Streplay;

// Replays window: lets you pick a take and watch it.
//
// List is fetched on a BelowNormal background thread and handed over to the main thread.
internal sealed class ReplayBrowser : MonoBehaviour
{
    static readonly Color MenuLime = new(0.9137255f, 1f, 0.5686275f);     // #E9FF91
    static readonly Color MenuLit = new(0.99607843f, 1f, 0.87058824f);      // #FEFFDE, hovered
    static readonly Color MenuMint = new(0.73333335f, 0.9529412f, 0.7529412f, 0.6f);  // #BBF3C0, dim
    static readonly Color MenuInk = new(0.04f, 0.07f, 0.05f, 0.92f);     // behind a lit slot
    static readonly Color MenuRec = new(0.86f, 0.28f, 0.22f);

    /// <summary>
    /// Round metadata from the last finished listing, newest first. TakeLoaded swaps in a new list
    /// instead of editing this one. Each swap bumps _listVersion so the cached groups and highlight
    /// lists rebuild.
    /// </summary>
    List<ReplayMeta> _list = new();
    bool _open;
    // Per match: first (most recent) open, the rest folded
    readonly HashSet<string> _collapsed = new();
    /// <summary>
    /// Fold state is kept by match key and survives a Refresh. The first group is open unless its
    /// key is in _collapsed; any later group is open only if its key is in _unfolded (see
    /// MatchOpen).
    /// </summary>
    readonly HashSet<string> _unfolded = new();
    // Summary is LINQ over the whole round list; cached, keyed on list version, Highlights
    // version and the flag that changes the output.
    List<MatchGroup> _groups = new();
    /// <summary>
    /// Starting at -1 means no real version matches, so the first call to Groups always builds.
    /// </summary>
    int _groupsVersion = -1;
    int _groupsHl = -1;
    /// <summary>
    /// Text shown in a band under the title bar. It comes from ReplayPlayer.MenuNotice or from
    /// LobbyFree, and Play clears it.
    /// </summary>
    string _notice;
    bool _markersOnly;
    /// <summary>
    /// Only the EventSystems this class disabled are kept here, so only they are switched back on
    /// and any the game turned off itself stay off.
    /// </summary>
    readonly List<EventSystem> _blocked = new();
    /// <summary>
    /// Unscaled time until which game UI stays blocked after the window stops being busy.
    /// </summary>
    float _blockUntil;
    int _tab;                                                // 0 Rounds, 1 Highlights, 2 Settings

    /// <summary>
    /// The selected index into this array is the case number tested in Matches, with 0 showing
    /// everything.
    /// </summary>
    static readonly string[] Filters = { "All", "Flicks", "Snipes", "Multi-kills", "Headshots" };
    bool _allMatches;                    // Highlights: latest match only, or every one
    static int _filter;
    /// <summary>
    /// Cached result of ShownHighlights. It is rebuilt only when the list version, the Highlights
    /// change count, the filter or the scope differs from the values stored below.
    /// </summary>
    List<(ReplayMeta, ReplayMeta.MetaHighlight)> _shown = new();
    int _shownVersion = -1;
    int _shownHl = -1;
    int _shownFilter = -1;
    bool _shownAll;
    /// <summary>
    /// Set by Groups to the number of rounds left after the Marked only filter. It feeds the header
    /// count and the empty-list check.
    /// </summary>
    int _itemCount;                                          // rounds behind the header count
    bool _groupsMarked;

    // Handed from the background thread
    volatile ReplayIndex.Snapshot _loaded;
    /// <summary>
    /// True from Refresh until TakeLoaded picks up the result, and touched only on the main thread.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Set when Refresh is called during a load, so one more load runs right after the current one
    /// lands.
    /// </summary>
    bool _reloadAfter;
    int _listVersion;
    Stopwatch _loadWatch;
    /// <summary>
    /// Total size and count from the last listing, shown on the Settings tab.
    /// </summary>
    long _usedBytes;
    int _usedRounds;
    // Recorded bytes per second per Hz: measured once enough has been recorded, this estimate
    // until then.
    const double DefaultBytesPerSecPerHz = 938.6666666666666;
    /// <summary>
    /// Used by the Settings storage estimate to turn a size cap into hours of recording.
    /// </summary>
    double _bytesPerSecPerHz = DefaultBytesPerSecPerHz;
    // Vertical scroll offsets of the round and highlight lists
    float _roundsScroll, _hlScrollY;
    /// <summary>
    /// -1 means free space is unknown, and every disk warning is skipped while it is negative.
    /// </summary>
    long _freeBytes = -1;

    bool InMenu
    {
        // The window and its button exist only on the main menu scene.
        get
        {
            // Never over a replay that is playing
            if (ReplayPlayer.Active) return false;
            return SceneManager.GetActiveScene().name == "MainMenu";
        }
    }

    void Start() => Refresh();

    internal static ReplayBrowser Instance;

    void Update()
    {
        // A finished background listing is picked up first, so the rest of this frame and OnGUI
        // already use the new list.
        TakeLoaded();
        // While the window is open or about to be, the game's own UI takes no clicks.
        var busy = _open || ReplayPlayer.SuspendGame || ReplayPlayer.BackToBrowser;
        if (busy) _blockUntil = Time.unscaledTime + 0.35f; // holds the click across the last frame
        // Blocking also stays on while a mouse button is still held after something was blocked,
        // so the release does not reach the game UI.
        var clicking = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2);
        // This runs before the menu check, so blocking still applies while a replay suspends the
        // game or hands back to the browser.
        BlockGameUi(busy || Time.unscaledTime < _blockUntil || (_blocked.Count > 0 && clicking));
        // Outside the main menu the window is closed and any key capture is dropped.
        if (!InMenu) { _open = false; _capture = null; return; }
        // A notice handed over by ReplayPlayer is consumed so it shows once, and it reopens the
        // window with a fresh listing.
        if (ReplayPlayer.MenuNotice != null)
        {
            _notice = ReplayPlayer.MenuNotice;
            ReplayPlayer.MenuNotice = null;
            _open = true;
            Refresh();
        }
        if (ReplayPlayer.BackToBrowser)
        {
            ReplayPlayer.BackToBrowser = false;
            // A refresh happens only when the window was closed, so an already open window is not
            // listed twice.
            if (!_open) { _open = true; Refresh(); }
        }
        // During key capture in Settings, keys belong to HandleKeyCapture, so the browser key and
        // Escape neither toggle nor close the window.
        if (Capturing) return;
        if (Plugin.BrowserKey.Value.IsDown()) Toggle();
        else if (_open && Input.GetKeyDown(KeyCode.Escape)) _open = false;
    }

    // Disabling the EventSystems keeps clicks from reaching the game's UI beneath the window.
    void BlockGameUi(bool block)
    {
        if (block)
        {
            // Called every frame while blocking, so EventSystems created later are caught as well.
            foreach (var es in FindObjectsOfType<EventSystem>())
                if (es.enabled) { es.enabled = false; _blocked.Add(es); }
            return;
        }
        if (_blocked.Count == 0) return;
        // Destroyed Unity objects compare equal to null, so EventSystems gone since they were
        // blocked are skipped.
        foreach (var e in _blocked) if (e != null) e.enabled = true;
        _blocked.Clear();
    }

    void Awake() => Instance = this;

    internal static bool TestHideButton;
    internal static bool TestHover;

    /// <summary>
    /// Pairs each highlight with its round. The scope is only the newest match unless allMatches is
    /// set. Results are sorted by score, highest first, with newer rounds first on equal scores. A
    /// round whose Highlights is null adds nothing.
    /// </summary>
    List<(ReplayMeta, ReplayMeta.MetaHighlight)> AllHighlights(bool allMatches)
    {
        // Rounds are already newest first, so the first one names the latest match without
        // another pass over the list.
        var latest = _list.Count > 0 ? MatchId(_list[0]) : null;
        return _list.Where(m => allMatches || MatchId(m) == latest)
            .SelectMany(m => (m.Highlights ?? new()).Select(h => (m, h)))
            .OrderByDescending(x => x.h.Score).ThenByDescending(x => x.m.StartUtc).ToList();
    }

    /// <summary>
    /// Toggling either way cancels a key capture, and opening starts a fresh listing.
    /// </summary>
    void Toggle() { _open = !_open; _capture = null; if (_open) Refresh(); }

    void Refresh()
    {
        // A second Toggle while the thread is still reading would race _list against it; ask again
        // once it's done.
        if (_loading) { _reloadAfter = true; return; }
        // The stopwatch times the whole load for the debug line in TakeLoaded.
        _loading = true;
        _loadWatch = Stopwatch.StartNew();
        // The folder setting is read here on the main thread and captured by the thread, so the
        // thread never reads the config itself.
        var folder = Plugin.ReplayFolder.Value;
        var t = new Thread(() =>
        {
            ReplayIndex.Snapshot snap;
            try { snap = ReplayIndex.Load(folder); }
            catch (Exception e) { Plugin.Log.LogError($"Could not list replays: {e.Message}"); snap = new(); }
            // Publishing the reference is the thread's last step, so the snapshot is complete
            // before the main thread can see it.
            _loaded = snap;
        });
        // As a background thread it does not keep the process alive at exit.
        t.IsBackground = true;
        t.Name = "Streplay list";
        t.Priority = ThreadPriority.BelowNormal;
        t.Start();
    }

    // Main thread only: the GUI state below is walked by OnGUI
    void TakeLoaded()
    {
        var snap = _loaded;
        if (snap == null) return;
        // Cleared at once so the same snapshot is taken only once.
        _loaded = null;
        _loading = false;
        _list = snap.List;
        _listVersion++;
        _usedBytes = snap.Bytes;
        // Free space is queried once per listing, not every frame.
        _freeBytes = Disk.Free(Plugin.ReplayFolder.Value);
        _usedRounds = snap.List.Count;
        // The measured rate is used only once the snapshot covers at least 36,000 Hz-seconds, such
        // as ten minutes at 60 Hz. This also keeps the division away from zero. For example,
        // 36,000 Hz-seconds totalling 36,000,000 bytes gives 1000 bytes per second per Hz.
        _bytesPerSecPerHz = snap.SecondsHz >= 60 * 600 ? snap.SecondsHzBytes / snap.SecondsHz : DefaultBytesPerSecPerHz;
        // After the list publishes: the thread above is finished with _list by then.
        Highlights.Scan(_list);
        Plugin.Log.LogDebug($"Listed {_list.Count} rounds in {_loadWatch?.ElapsedMilliseconds ?? 0} ms");
        // Serves a Refresh requested while this load was running.
        if (_reloadAfter) { _reloadAfter = false; Refresh(); }
    }

    void OnGUI()
    {
        if (!InMenu) return;
        Ui.Begin();
        Ui.EnsureIcons();
        // A lower GUI.depth draws on top of OnGUI calls with higher depth.
        GUI.depth = -1000;

        // The try/finally makes Ui.End always pair with Ui.Begin, including on the early return
        // below.
        try
        {
            if (!_open)
            {
                DrawMenuButton();
                return;
            }

            // A full-screen dark wash behind the window.
            Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0f, 0f, 0f, 0.72f));
            // The window is at most 1040 by 860 and keeps at least 30 units on every side. For
            // example, a 1280 by 720 Ui area gives a centred 1040 by 660 window.
            var w = Mathf.Min(1040f, Ui.W - 60f);
            var h = Mathf.Min(860f, Ui.H - 60f);
            var win = new Rect((Ui.W - w) / 2, (Ui.H - h) / 2, w, h);
            Ui.Panel(win, 16);
            DrawContents(win);
        }
        finally
        {
            Ui.End();
        }
    }

    static bool OnTitleScreen { get { var m = MenuController.Instance; return m != null && m.startMenu != null && m.startMenu.activeInHierarchy; } }
    static bool InLobby => SteamLobby.Instance != null && SteamLobby.Instance.inSteamLobby;

    void DrawMenuButton()
    {
        // No button on the title screen or inside a lobby.
        if (TestHideButton || OnTitleScreen || InLobby) return;
        // Drawn in the menu's own slot when one is found, otherwise as a plate in the top left
        // corner.
        var lit = MenuSlot.ScreenRect();
        if (lit != null)
        {
            var l = lit.Value;
            // MenuSlot reports screen pixels; dividing by Ui.Scale converts them to the scaled
            // units Ui draws in.
            if (DrawSlotButton(new Rect(l.x / Ui.Scale, l.y / Ui.Scale, l.width / Ui.Scale, l.height / Ui.Scale))) Toggle();
            return;
        }

        // The fallback plate is drawn with the same ink and mint colours as the slot look.
        var r = new Rect(18, 18, 196, 40);
        Ui.Fill(r, MenuInk, 20); Ui.Border(r, new Color(MenuMint.r, MenuMint.g, MenuMint.b, 0.35f), 1.5f, 20);
        if (DrawSlotButton(r)) Toggle();
    }

    // A pulsing rec dot, the word REPLAYS and the window's key; lit on hover.
    bool DrawSlotButton(Rect r)
    {
        var hover = Ui.Hover(r) || TestHover;

        // A soft lime glow on hover
        var pad = r.height;
        if (hover)
        {
            var glowR = new Rect(r.x + pad * 0.12f, r.y + pad * 0.14f, r.width - pad * 0.24f, pad * 0.72f);
            Ui.Fill(glowR, new Color(MenuLime.r, MenuLime.g, MenuLime.b, 0.10f), glowR.height / 2);
        }

        // The font is 60% of the height, clamped to 11–44. For example, a 40-unit button gives 24.
        var font = Mathf.Clamp(Mathf.RoundToInt(pad * 0.60f), 11, 44);
        var x = r.x + pad * 0.5f;
        var mark = Mathf.Max(3f, pad * 0.11f);
        // When not hovered, the dot's alpha factor swings between 0.3 and 1.0 at 2.4 radians per
        // second; on hover it holds at 1.
        var pulse = hover ? 1f : 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 2.4f);
        var c = new Vector2(x + mark, r.center.y);
        Ui.Circle(c, mark * 1.9f, new Color(MenuRec.r, MenuRec.g, MenuRec.b, 0.18f * pulse));
        Ui.Circle(c, mark, new Color(MenuRec.r, MenuRec.g, MenuRec.b, 0.55f + 0.45f * pulse));
        x += mark * 2 + pad * 0.28f;
        // The label's width comes from the measured bold text plus 8, so the key hint can be
        // placed after it.
        var label = new Rect(x, r.y, Ui.Measure("REPLAYS", font, true) + 8, pad);
        // Short offset passes in ink give the label a dark outline.
        var o = Mathf.Max(1f, pad * 0.035f);
        // Five text copies shifted by o in ink go under the coloured label to make the outline.
        foreach (var e in new Vector2[] { new(-o, 0), new(o, 0), new(0, -o), new(0, o), new(o, o) })
            Ui.Text(new Rect(label.x + e.x, label.y + e.y, label.width, label.height), "REPLAYS", font, MenuInk, bold: true);
        Ui.Text(label, "REPLAYS", font, hover ? MenuLit : MenuLime, bold: true);

        // The window's key, right-aligned when it fits.
        var key = Plugin.BrowserKey.Value.ToString();
        var kfont = Mathf.Clamp(Mathf.RoundToInt(pad * 0.30f), 9, 22);
        var kw = Ui.Measure(key, kfont, true) + 6;
        // kx is where the key hint would end if it followed the label. The hint is drawn only when
        // that stays left of the right padding.
        var kx = x + label.width + kw + pad * 0.30f;
        if (kx < r.xMax - pad * 0.35f)
            Ui.Text(new Rect(r.xMax - pad * 0.45f - kw, r.y, kw, pad), key, kfont, MenuMint, bold: true, anchor: TextAnchor.MiddleRight);
        if (hover) Ui.Tip(r, "Your recorded rounds, markers and highlights");
        // An invisible button drawn last covers the whole rect and reports the click.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    void DrawContents(Rect win)
    {
        var x = win.x + 26;
        var right = win.xMax - 26;
        var y = win.y + 20;

        Ui.Text(new Rect(x, y - 2, 220, 40), "REPLAYS", 30, Ui.Bright, bold: true);

        var tabs = new[] { "Rounds", "Highlights", "Settings" };
        // The tab strip width is the sum of each label's auto width plus 3 units between segments.
        var tabsW = tabs.Sum(t => Ui.AutoW(t, null, 32, 13)) + 3 * (tabs.Length - 1);
        var t = Ui.Segmented(new Rect(x + 180, y + 3, tabsW, 32), tabs, _tab, size: 13);
        // Changing tabs cancels any key capture started in Settings.
        if (t != _tab) { _tab = t; _capture = null; }

        // Right edge first
        var rx = right;
        // RBtn lays out buttons right to left. Each call returns a rect ending at rx, then moves
        // rx left by its width plus a 4-unit gap.
        Rect RBtn(string label) { var width = Ui.AutoW(label, null, 32, 12); rx -= width; var r = new Rect(rx, y + 3, width, 32); rx -= 4; return r; }
        if (Ui.Button(new Rect(right - 34, y + 3, 34, 32), "", false, Ui.Kind.Ghost, Ui.IconClose, 12, "Close (Esc)"))
        { _open = false; _capture = null; }
        // This skips the 34-unit close button and its gap.
        rx -= 42;
        if (Ui.Button(RBtn("Folder"), "Folder", false, Ui.Kind.Normal, null, 12, "Open the replay folder")) Ui.OpenFolder(Plugin.ReplayFolder.Value);
        if (Ui.Button(RBtn("Refresh"), "Refresh", false, Ui.Kind.Normal, null, 12, null)) Refresh();

        y += 50;

        if (_notice != null)
        {
            var nr = new Rect(x, y, right - x, 34);
            Ui.Slant(nr, new Color(1f, 0.75f, 0.3f, 0.14f));
            Ui.Text(new Rect(nr.x + 14, nr.y, nr.width - 28, nr.height), _notice, 13, Ui.Warn, bold: true);
            y += 44;
        }

        // The body takes the rest of the window below the header and notice, leaving 20 units at
        // the bottom.
        var body = new Rect(x, y, right - x, win.yMax - y - 20);
        if (_tab == 1) DrawHighlights(body);
        else if (_tab == 2) DrawSettings(body);
        else DrawRounds(body);
    }

    // "1 ROUND" / "12 ROUNDS", "2 MATCHES"
    static string Plural(int n, string word)
        => n == 1 ? $"1 {word}" : $"{n} {word}" + (word.EndsWith("CH") ? "ES" : word.EndsWith("ch") ? "es" : char.IsUpper(word[^1]) ? "S" : "s");

    // Everything round-related: the summary is LINQ over the whole list
    List<MatchGroup> Groups()
    {
        // Depends on the kill marks as well as the round list: a tag arriving in the highlight
        // scan changes a group's summary, and it should not have to wait for the user to
        // interact with Rounds.
        int hl = Highlights.Changes;
        // This rebuilds only when the list version, the Marked only flag or the highlight change
        // count differs from the last build.
        if (_groupsVersion == _listVersion && _groupsMarked == _markersOnly && _groupsHl == hl) return _groups;
        _groupsVersion = _listVersion;
        _groupsMarked = _markersOnly;
        _groupsHl = hl;

        // Without the Marked only filter, the full list is used directly and is not copied.
        var rounds = _markersOnly ? _list.Where(m => m.Markers.Count > 0).ToList() : _list;
        _itemCount = rounds.Count;
        // GroupBy keeps groups in order of first appearance. Since the list is newest first, the
        // newest match comes first and becomes the group that opens by default.
        _groups = rounds.GroupBy(MatchId).Select(g =>
        {
            var matchRounds = g.Reverse().ToList();  // oldest round first
            // Opponent names only: your own name is the same on every take and says nothing.
            var rivals = matchRounds.SelectMany(m => m.Players).Where(p => !p.IsLocal)
                .Select(p => Strip(p.Name)).Distinct().Take(5).ToList();
            var kills = matchRounds.Sum(m => (m.Highlights ?? new()).Sum(h => h.Kills));
            // Only hand-placed markers count as flagged; automatic ones are left out.
            var flagged = matchRounds.Sum(m => m.Markers.Count(k => !k.Auto));
            return new MatchGroup
            {
                Key = g.Key,
                Rounds = matchRounds,
                Title = $"{matchRounds[0].StartUtc.ToLocalTime():ddd MMM d  ·  HH:mm}".ToUpperInvariant(),
                Summary = Plural(matchRounds.Count, "round")
                    + (kills > 0 ? "  ·  " + Plural(kills, "kill") : "")
                    + (flagged > 0 ? $"  ·  {flagged} flagged" : "")
                    + (rivals.Count > 0 ? "  ·  vs " + string.Join(", ", rivals) : ""),
                OpenHeight = matchRounds.Sum(RoundHeight),
            };
        }).ToList();
        return _groups;
    }

    void DrawRounds(Rect body)
    {
        var groups = Groups();
        var items = _itemCount;

        if (Ui.Chip(new Rect(body.x, body.y, 150, 28), "Marked only", _markersOnly, "Only rounds with markers"))
            _markersOnly = !_markersOnly;
        Ui.Text(new Rect(body.x + 166, body.y, 400, 28), Plural(items, "ROUND") + "  ·  " + Plural(groups.Count, "MATCH"), 12, Ui.Dim, bold: true);

        // Recording switched off, or a nearly full disk, shows beside the count.
        var notice = !Plugin.RecordEnabled.Value
            ? $"Recording is off: {Plugin.RecordToggleKey.Value} in a match or the Settings tab turns it on"
            : _freeBytes >= 0 && _freeBytes < Disk.Floor
                ? $"Disk almost full ({Disk.Gb(_freeBytes)} free on {Disk.Drive(Plugin.ReplayFolder.Value)}): " +
                  "recording pauses until there's " + Disk.Gb(Disk.Floor) + " free"
                : _freeBytes >= 0 && _freeBytes < Disk.Low
                    ? $"Low disk space: {Disk.Gb(_freeBytes)} free on {Disk.Drive(Plugin.ReplayFolder.Value)}"
                    : null;
        if (notice != null)
            Ui.Text(new Rect(body.x + 420, body.y, body.width - 420, 28),
                notice, 12, Ui.Warn, bold: true, anchor: TextAnchor.MiddleRight);

        var list = new Rect(body.x, body.y + 40, body.width, body.height - 40);
        float content = 0;
        // Total scroll height is 48 per match header, plus the rounds of every open match.
        for (int i = 0; i < groups.Count; i++)
        {
            content += 48;
            if (MatchOpen(groups[i].Key, i)) content += groups[i].OpenHeight;
        }
        // The empty list still needs room for its message.
        if (items == 0) content = 60;  // room for the empty-list text
        _roundsScroll = Scroll(list, content, _roundsScroll);

        // BeginGroup makes drawing relative to the list's top left and clips to it, so y starts at
        // minus the scroll offset.
        GUI.BeginGroup(list);
        float y = -_roundsScroll;
        // 12 units on the right are kept for the scroll thumb when the content overflows.
        var w = list.width - (content > list.height ? 12 : 0);

        if (items == 0)
            Ui.Text(new Rect(0, 0, w, 60),
                _loading ? "Loading your replays…"
                : _markersOnly ? "No marked rounds yet."
                : $"No replays yet. Play a match and every take is recorded. Press {Plugin.MarkerKey.Value} during a round to mark a moment, or right after a kill to flag it.",
                13, Ui.Dim, anchor: TextAnchor.UpperLeft, wrap: true);

        for (int i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            var open = MatchOpen(g.Key, i);
            var gh = 48 + (open ? g.OpenHeight : 0);
            // Groups wholly above or below the view are skipped, but y still advances so later
            // groups land in place.
            if (y + gh < 0 || y > list.height) { y += gh; continue; }

            // Match header, click to fold
            var head = new Rect(0, y + 6, w, 38);
            if (Ui.Hover(head)) Ui.Slant(head, Ui.Wash(0.05f));
            Ui.Icon(new Rect(12, head.center.y - 6, 12, 12), open ? Ui.IconDown : Ui.IconPlay, Ui.Accent);
            Ui.Text(new Rect(32, head.y, 260, head.height), g.Title, 16, Ui.Bright, bold: true);
            Ui.Text(new Rect(260, head.y, w - 270, head.height), g.Summary, 12, Ui.Dim);
            if (GUI.Button(head, GUIContent.none, GUIStyle.none))
            {
                // Remove returns false when the key was absent, so each click flips membership.
                // For the first group that means closing or reopening; for the rest, opening or
                // closing.
                if (i == 0) { if (!_collapsed.Remove(g.Key)) _collapsed.Add(g.Key); }
                else if (!_unfolded.Remove(g.Key)) _unfolded.Add(g.Key);
            }
            y += 48;
            if (!open) continue;

            int idx = 0;
            foreach (var m in g.Rounds)
            {
                var rh = RoundHeight(m);
                // Each round is culled on its own, so a long open match draws only its visible
                // rows.
                if (y + rh > 0 && y < list.height)
                    DrawRound(new Rect(0, y, w, rh - 4), m, idx);
                y += rh;
                idx++;
            }
        }

        GUI.EndGroup();
    }

    bool MatchOpen(string key, int index)
        => index == 0 ? !_collapsed.Contains(key) : _unfolded.Contains(key);

    /// <summary>
    /// Rounds with markers get an extra chip row. The drawn row is 4 units shorter than this, which
    /// leaves the gap between rows.
    /// </summary>
    static float RoundHeight(ReplayMeta m) => m.Markers.Count > 0 ? 82 : 50;

    void DrawRound(Rect r, ReplayMeta m, int index)
    {
        bool hover = Ui.Hover(r);
        // Stripes alternate by the round's position within its match, and hover overrides them.
        Ui.Fill(r, hover ? Ui.Wash(0.07f) : index % 2 == 0 ? Ui.Wash(0.03f) : new Color(0, 0, 0, 0));
        if (hover) Ui.Fill(new Rect(r.x, r.y, 3, r.height), Ui.Accent);

        float y = r.y + 4;
        // RoundIndex is zero-based, so it is shown plus one.
        Ui.Text(new Rect(r.x + 14, y, 30, 38), $"{m.RoundIndex + 1}", 13, Ui.Faint, bold: true);
        Ui.Text(new Rect(r.x + 46, y, 320, 38), m.Scene, 16, Ui.Bright, bold: true);
        // The take badge starts after the scene name, with the name's width capped at its 320-unit
        // box.
        float takeX = r.x + 46 + Mathf.Min(320, Ui.Measure(m.Scene, 16, true)) + 12;
        // The badge shows only for a take above zero, and the part only from part 2 on.
        if (m.Take > 0)
        {
            var takeLabel = m.Part >= 2 ? $"TAKE {m.Take} · PART {m.Part}" : $"TAKE {m.Take}";
            var tr = new Rect(takeX, y + 9, Mathf.Max(66, Ui.Measure(takeLabel, 11, true) + 22), 20);
            Ui.Slant(tr, Ui.AccentSoft);
            Ui.Text(tr, takeLabel, 11, Ui.Accent, bold: true, anchor: TextAnchor.MiddleCenter);
        }
        Ui.Text(new Rect(r.x + 420, y, 90, 38), ReplayPlayer.Fmt(m.Duration) + (m.Finished ? "" : " (incomplete)"), 12, Ui.Dim);

        // A null Highlights counts as zero kills.
        var kills = m.Highlights?.Sum(h => h.Kills) ?? 0;
        if (kills > 0)
            Ui.Text(new Rect(r.x + 520, y, 90, 38),
                kills == 1 ? "1 KILL" : $"{kills} KILLS", 12, Ui.Kill, bold: true);

        var bw = Ui.AutoW("Watch", Ui.IconPlay, 30, 12);
        if (Ui.Button(new Rect(r.xMax - bw - 10, y + 4, bw, 30), "Watch", false,
            hover ? Ui.Kind.NormalHover : Ui.Kind.Normal, Ui.IconPlay, 12))
            Play(m, 0);

        if (m.Markers.Count > 0)
        {
            // The chip row starts under the title line. It shows at most 8 chips and stops early
            // when the next chip would pass 110 units from the right edge. For example, 10 markers
            // that all fit show 8 chips and "+2 more".
            float mx = r.x + 46, my = r.y + 46, shown = 0;
            foreach (var k in m.Markers)
            {
                // The text after the first '.' in the formatted time is dropped, so chips show
                // whole time only.
                var text = (ReplayPlayer.Fmt(k.T).Split('.')[0] + "  " + k.Label).ToUpperInvariant();
                var tw = Ui.Measure(text, 11, true) + 34;
                if (mx + tw > r.xMax - 110 || shown == 8)
                {
                    Ui.Text(new Rect(mx, my, 120, 24), $"+{m.Markers.Count - shown} more", 11, Ui.Faint);
                    break;
                }
                // Your own markers in the accent; automatic ones coloured as kill or death
                var mr = new Rect(mx, my, tw, 24);
                // Automatic markers are coloured by whether the label starts with "Kill"; any
                // other automatic label gets the death colour.
                var color = !k.Auto ? Ui.Accent : k.Label.StartsWith("Kill") ? Ui.Kill : Ui.Death;
                bool mh = Ui.Hover(mr);
                Ui.Slant(mr, new Color(color.r, color.g, color.b, mh ? 0.32f : 0.16f));
                Ui.Slant(new Rect(mr.x + 7, mr.y + 6, 5, mr.height - 12), color);
                Ui.Text(new Rect(mr.x + 18, mr.y, tw - 20, mr.height), text, 11, mh ? Ui.Bright : Ui.TextC, bold: true, anchor: TextAnchor.MiddleLeft);
                if (GUI.Button(mr, GUIContent.none, GUIStyle.none))
                    Play(m, Mathf.Max(0, k.T - Plugin.MarkerPreroll.Value)); // a little before the mark
                mx += tw + 6;
                shown++;
            }
        }
    }

    static float Scroll(Rect area, float content, float offset)
    {
        // The largest offset is how far the content overflows the area, and zero when it fits.
        float max = Mathf.Max(0, content - area.height);
        var e = Event.current;
        if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
        {
            // Each wheel unit scrolls 24 units. Use consumes the event so nothing else handles the
            // same wheel turn.
            offset += e.delta.y * 24;
            e.Use();
        }
        offset = Mathf.Clamp(offset, 0, max);

        if (max > 0)
        {
            // Thumb length is proportional to the visible share. For example, a 400-unit area over
            // 1000 units of content gives a 160-unit thumb; at offset 300 of max 600 its top sits
            // 120 units down.
            var thumb = area.height * area.height / content;
            Ui.Fill(new Rect(area.xMax - 5, area.y + (area.height - thumb) * (offset / max), 5, thumb), Ui.Wash(0.20f), 2.5f);
        }
        return offset;
    }

    /// <summary>
    /// Removes anything between '&lt;' and '&gt;', such as rich-text tags in player names; null
    /// becomes an empty string.
    /// </summary>
    static string Strip(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");

    internal static Color TagColor(string t)
    {
        // Checks run in order and the first match wins. Kill-style tags get the kill colour before
        // the flagged, winner and low-hp checks are reached.
        if (t.EndsWith("K") || t.Contains("K fast") || t.Contains("headshot") || t == "quickscope" || t == "no-scope") return Ui.Kill;
        if (t == "flagged") return Ui.Accent;
        if (t == "take winner") return Ui.Good;
        if (t.StartsWith("low hp")) return Ui.Danger;
        return Ui.Dim;
    }

    // "Latest match / All matches" decides the scope; the tag chips filter what's shown within it
    void DrawHighlights(Rect body)
    {
        var y = body.y;
        var scopeW = Ui.AutoW("Latest match", null, 28, 12) + Ui.AutoW("All matches", null, 28, 12) + 3;
        // Segmented returns the selected index, and index 1 means all matches.
        _allMatches = Ui.Segmented(new Rect(body.x, y, scopeW, 28), new[] { "Latest match", "All matches" }, _allMatches ? 1 : 0, size: 12) == 1;
        var filterW = Filters.Sum(s => Ui.AutoW(s, null, 28, 12) + 3);
        _filter = Ui.Segmented(new Rect(body.xMax - filterW, y, filterW, 28), Filters, _filter, size: 12);
        var shown = ShownHighlights();
        Ui.Text(new Rect(body.x + scopeW + 16, y, body.width - scopeW - filterW - 28, 28),
            Highlights.Progress ?? $"{shown.Count} moments, best first",
            12, Ui.Dim);

        // 34 units are kept at the bottom for the footer hint.
        var list = new Rect(body.x, y + 40, body.width, body.height - 40 - 34);
        // Each row takes 60 units, with at least 60 kept for the empty message.
        float content = Mathf.Max(60, shown.Count * 60);
        _hlScrollY = Scroll(list, content, _hlScrollY);

        GUI.BeginGroup(list);
        float ty = -_hlScrollY;
        var w = list.width - (content > list.height ? 12 : 0);

        if (shown.Count == 0)
            Ui.Text(new Rect(0, 0, w, 60),
                Highlights.Scanning || _loading ? "Looking through your replays…"
                : "No kills found yet. Every kill you make in a recorded round shows up here, best moments first.",
                13, Ui.Dim, anchor: TextAnchor.UpperLeft, wrap: true);

        // ty advances in the for header, so rows skipped by the cull check below still move later
        // rows down.
        for (int i = 0; i < shown.Count; i++, ty += 60)
        {
            if (ty + 56 < 0 || ty > list.height) continue;
            var (m, h) = shown[i];
            DrawHighlightRow(new Rect(0, ty, w, 56), m, h);
        }
        GUI.EndGroup();
        Ui.Text(new Rect(body.x, body.yMax - 34 + 8, body.width, 22),
            $"Watch opens the replay with the clip's in and out points set: press R to render it.  ·  {Plugin.MarkerKey.Value} right after a kill pushes it to the top.",
            11, Ui.Faint);
    }

    List<(ReplayMeta, ReplayMeta.MetaHighlight)> ShownHighlights()
    {
        int hl = Highlights.Changes;
        // This rebuilds on a new list, a highlight scan change, a different filter chip or a
        // different scope.
        if (_shownVersion == _listVersion && _shownHl == hl && _shownFilter == _filter && _shownAll == _allMatches) return _shown;
        _shownVersion = _listVersion;
        _shownHl = hl;
        _shownFilter = _filter;
        _shownAll = _allMatches;
        _shown = AllHighlights(_allMatches).Where(x => Matches(x.Item2, _filter)).ToList();
        return _shown;
    }

    /// <summary>
    /// Maps a Filters index to a test on one highlight; any other index shows everything.
    /// </summary>
    static bool Matches(ReplayMeta.MetaHighlight h, int filter) => filter switch
    {
        1 => h.Tags.Any(t => t.StartsWith("flick ", StringComparison.Ordinal)),
        2 => h.Tags.Any(t => t is "quickscope" or "no-scope") || (h.Detail ?? "").IndexOf("M2000", StringComparison.OrdinalIgnoreCase) >= 0,
        3 => h.Kills > 1,
        4 => h.Tags.Any(t => t.Contains("headshot")),
        _ => true,
    };

    void DrawHighlightRow(Rect r, ReplayMeta m, ReplayMeta.MetaHighlight h)
    {
        bool hover = Ui.Hover(r);
        Ui.Fill(r, hover ? Ui.Wash(0.07f) : Ui.Wash(0.03f));
        if (hover) Ui.Fill(new Rect(r.x, r.y, 3, r.height), Ui.Accent);

        // Top: the score badge and the tags it's made of
        var badge = new Rect(r.x + 14, r.center.y - 20, 54, 40);
        // The badge colour steps at scores 3 and 6. For example, 4.5 uses the accent and 6.0 uses
        // the kill colour.
        var bc = h.Score >= 6 ? Ui.Kill : h.Score >= 3 ? Ui.Accent : Ui.Dim;
        Ui.Slant(badge, new Color(bc.r, bc.g, bc.b, 0.18f));
        Ui.Text(badge, h.Score.ToString("0.0"), 20, bc, bold: true, anchor: TextAnchor.MiddleCenter);

        float tx = r.x + 84, ty = r.y + 6;
        // A highlight with no tags still shows a single "kill" chip.
        foreach (var tag in h.Tags.Count > 0 ? h.Tags : new List<string> { "kill" })
        {
            var col = TagColor(tag);
            var tw = Ui.Measure(tag.ToUpperInvariant(), 11, true) + 26;
            // Tags stop before the 120 units kept for the Watch button.
            if (tx + tw > r.xMax - 120) break;
            var tr = new Rect(tx, ty, tw, 22);
            Ui.Slant(tr, new Color(col.r, col.g, col.b, 0.20f));
            Ui.Text(tr, tag.ToUpperInvariant(), 11, Color.Lerp(col, Ui.Bright, 0.3f), bold: true, anchor: TextAnchor.MiddleCenter);
            tx += tw + 6;
        }
        Ui.Text(new Rect(r.x + 84, r.y + 30, r.width - 200, 22),
            $"{h.Detail}     {m.Scene}{(m.Take > 0 ? $" take {m.Take}" : "")} at {ReplayPlayer.Fmt(h.T0).Split('.')[0]}  ·  {m.StartUtc.ToLocalTime():ddd HH:mm}",
            12, Ui.Dim);

        var bw = Ui.AutoW("Watch", Ui.IconPlay, 32, 12);
        if (Ui.Button(new Rect(r.xMax - bw - 10, r.center.y - 16, bw, 32), "Watch", false,
            hover ? Ui.Kind.NormalHover : Ui.Kind.Normal, Ui.IconPlay, 12, "Open the replay at this moment with the clip range set"))
            WatchHighlight(m, h);
    }

    // Opens the replay at the moment, with in/out set to the clip's range so R renders just it
    void WatchHighlight(ReplayMeta m, ReplayMeta.MetaHighlight h)
    {
        // The replay opens preroll seconds before the moment, never before zero, and that start is
        // also the in point. For example, T0 12, preroll 3, T1 15, postroll 2 and a 16-second
        // round give start 9, in 9 and out 16.
        var t = Mathf.Max(0, h.T0 - Plugin.HighlightPreroll.Value);
        var post = h.T1 + Plugin.HighlightPostroll.Value;
        // Clamped to the round's end when its length is known.
        if (m.Duration > 0) post = Mathf.Min(post, m.Duration);
        Play(m, t, t, post);
    }

    // No replay while in a lobby, searching for a quick match, or connected.
    bool LobbyFree()
    {
        var cm = InstanceFinder.ClientManager;
        // Any Steam lobby, a quick-match search, or a started FishNet client blocks playback.
        if ((SteamLobby.Instance != null && (SteamLobby.Instance.inSteamLobby || SteamLobby.Instance.findingQuickMatchLobby))
            || (cm != null && cm.Started))
        { _notice = "Leave your lobby (or stop the quick match search) first: a match starting would load over the replay."; return false; }
        return true;
    }

    // Games sharing a session share a MatchId and group together; without one, by local day
    static string MatchId(ReplayMeta m)
        => !string.IsNullOrEmpty(m.SessionId) ? m.SessionId : m.StartUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    void Play(ReplayMeta m, float t, float? inPoint = null, float? outPoint = null)
    {
        // The lobby check comes first, so a refused Play keeps the window open with its notice.
        if (!LobbyFree()) return;
        _notice = null;
        _open = false;
        ReplayPlayer.Instance.Open(m, t, inPoint, outPoint);
    }

    /// <summary>
    /// One match's rows for the Rounds tab. Key is the MatchId, Rounds are oldest first, and
    /// OpenHeight is the summed height of its rows.
    /// </summary>
    sealed class MatchGroup
    {
        public string Key, Title, Summary;
        public List<ReplayMeta> Rounds;
        public float OpenHeight;
    }

    // ---------------------------------------------------------------- settings

    static ConfigEntry<KeyboardShortcut> _capture;
    /// <summary>
    /// Text in the folder field. It is seeded from the current folder the first time Settings draws
    /// and updated to the cleaned path after a successful UseFolder.
    /// </summary>
    string _folderEdit;
    string _folderNote;
    /// <summary>
    /// Says whether _folderNote reports a failure, which draws it in the warning colour.
    /// </summary>
    bool _folderBad;

    internal static bool Capturing => _capture != null;

    void DrawSettings(Rect body)
    {
        // Key capture runs first, so a pressed key is consumed before any widget on the page sees
        // it.
        HandleKeyCapture();
        // Two equal columns with a 48-unit gap; kx is the right column's left edge.
        var w = (body.width - 48) / 2;
        var kx = body.x + w + 48;

        // Left: storage and layout
        var y = body.y + 4;
        y = Section(body.x, y, w, "Storage");
        var gb = Plugin.MaxFolderSizeGB.Value;
        // A cap of zero or less maps to the last stop, no limit; otherwise the nearest stop is
        // used. For example, 12 GB shows as the 10 GB stop.
        var maxSlot = gb <= 0 ? SizeStops.Length - 1 : NearestStop(gb);
        Label(body.x, y, "Max replay storage");
        var newSlot = Ui.Slider(new Rect(body.x + 190, y + 4, w - 190 - 92, 28), maxSlot, SizeStops.Length,
            "Older rounds are deleted to stay under this");
        Ui.Text(new Rect(body.x + w - 84, y, 84, 36),
            SizeStops[newSlot] <= 0 ? "NO LIMIT" : $"{SizeStops[newSlot]:0} GB", 14, Ui.Bright, bold: true, anchor: TextAnchor.MiddleRight);
        // The config is written only when the slider moved, so a stored value between stops stays
        // until the user changes it.
        if (newSlot != maxSlot) Plugin.MaxFolderSizeGB.Value = SizeStops[newSlot];
        y += 42;
        // Estimated from the bytes per second per Hz measured on what's been recorded
        var hz = Mathf.Max(1f, Plugin.SampleRate.Value);
        var summary = SizeStops[newSlot] <= 0
            ? "No limit: old rounds are never deleted"
            : $"About {Hours(SizeStops[newSlot] * 1024.0 * 1024 * 1024 / (_bytesPerSecPerHz * hz))} of rounds at {hz:0} Hz";
        Ui.Text(new Rect(body.x + 190, y, w - 190, 20), summary, 13, Ui.TextC, bold: true);
        y += 22;
        Ui.Text(new Rect(body.x + 190, y, w - 190, 18), $"Using {Size(_usedBytes)} · {Plural(_usedRounds, "round")}", 11, Ui.Dim);
        y += 18;
        Ui.Text(new Rect(body.x + 190, y, w - 190, 18), "Rounds with your own markers are always kept", 11, Ui.Faint);
        y += 20;
        // The budget shrinks with the disk rather than the disk with the budget: older rounds go
        // early, so 2 GB always stays free.
        if (_freeBytes >= 0)
        {
            // With no limit the cap becomes long.MaxValue, so the comparison below needs no
            // special case.
            var cap = SizeStops[newSlot] <= 0 ? long.MaxValue : (long)(SizeStops[newSlot] * 1024d * 1024 * 1024);
            var drive = Disk.Drive(Plugin.ReplayFolder.Value);
            var diskNote = _freeBytes < Disk.Floor
                ? $"Disk almost full ({Disk.Gb(_freeBytes)} free on {drive}): recording pauses until there's {Disk.Gb(Disk.Floor)} free"
                : cap - _usedBytes > _freeBytes - Disk.Floor
                    ? $"Only {Disk.Gb(_freeBytes)} free on {drive}, less than this limit needs  ·  old rounds go early so {Disk.Gb(Disk.Floor)} always stays free"
                    : null;
            if (diskNote != null)
            {
                Ui.Text(new Rect(body.x + 190, y, w - 190, 34), diskNote, 11, Ui.Warn, anchor: TextAnchor.UpperLeft, wrap: true);
                y += 34;
            }
        }
        // Warns when current usage is already above the chosen cap.
        if (SizeStops[newSlot] > 0 && _usedBytes > SizeStops[newSlot] * 1024.0 * 1024 * 1024)
        {
            Ui.Text(new Rect(body.x + 190, y, w - 190, 34),
                "Less than what's used now: the oldest unmarked rounds are deleted after your next round",
                11, Ui.Warn, anchor: TextAnchor.UpperLeft, wrap: true);
            y += 34;
        }
        y += 8;
        Label(body.x, y, "Folder");
        // Seeded only while null, so typed edits are not overwritten each frame.
        _folderEdit ??= Plugin.ReplayFolder.Value;
        var openW = Ui.AutoW("Open", null, 30, 12);
        var useW = Ui.AutoW("Use", null, 30, 12);
        Ui.Text(new Rect(body.x + 190, y, w - 190 - openW - useW - 12, 36),
            "Paste a path to change it", 11, Ui.Faint);
        _folderEdit = Ui.Field(new Rect(body.x, y + 40, w, 30), _folderEdit, 260);
        // Comparison ignores surrounding spaces and quotes, trailing backslashes and letter case.
        // For example, "D:\Replays\" in quotes counts as the same as D:\Replays.
        var changed = !string.Equals((_folderEdit ?? "").Trim().Trim('"').TrimEnd('\\'),
            Plugin.ReplayFolder.Value.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        // Greyed out until the path differs from the current folder
        GUI.enabled = changed;
        if (Ui.Button(new Rect(body.x + w - openW - useW - 6, y + 3, useW, 30), "Use", false,
            changed ? Ui.Kind.NormalHover : Ui.Kind.Normal, size: 12, tip: "Save new rounds in this folder")) UseFolder();
        GUI.enabled = true;
        if (Ui.Button(new Rect(body.x + w - openW, y + 3, openW, 30), "Open", false, Ui.Kind.Normal, size: 12,
            tip: "Open the replay folder")) Ui.OpenFolder(Plugin.ReplayFolder.Value);
        y += 78;
        if (_folderNote != null)
        {
            Ui.Text(new Rect(body.x, y, w, 34), _folderNote, 11, _folderBad ? Ui.Warn : Ui.Dim, anchor: TextAnchor.UpperLeft, wrap: true);
            y += 34;
        }
        y += 14;

        y = Section(body.x, y, w, "Recording");
        // One Off / On control shows the state; the key is shown as a hint beside it.
        Label(body.x, y, "Record rounds");
        Toggle(new Rect(body.x + 190, y + 2, 150, 32), Plugin.RecordEnabled);
        Ui.Text(new Rect(body.x + 352, y, w - 352, 36), $"{Plugin.RecordToggleKey.Value} in game", 11, Ui.Faint);
        y += 44;
        // How many times per second the round's positions are recorded, one of 30 to 120.
        Label(body.x, y, "Update rate");
        // IndexOf gives -1 when the stored rate is not one of Rates, which selects no segment. The
        // rateNew >= 0 check below keeps -1 from being written back.
        var rateSlot = System.Array.IndexOf(Rates, Mathf.RoundToInt(hz));
        var rateNew = Ui.Segmented(new Rect(body.x + 190, y + 2, w - 190, 32), Rates.Select(r => $"{r} Hz").ToArray(), rateSlot, size: 12);
        if (rateNew != rateSlot && rateNew >= 0) Plugin.SampleRate.Value = Rates[rateNew];
        y += 40;
        // The note depends on whether the rate is above, below or at 60 Hz.
        var rateNote = hz > 60
            ? $"Smoother slow-mo, about {hz / 60f:0.#}x the disk and recording work. Never more than one per frame: at 80 fps, {hz:0} Hz records 80."
            : hz < 60 ? "Lighter on disk and CPU; fast flicks look less smooth in slow-mo." : "Smooth at normal speed and in slow-mo. The default.";
        Ui.Text(new Rect(body.x + 190, y, w - 190, 34), rateNote, 11, Ui.Faint, anchor: TextAnchor.UpperLeft, wrap: true);
        y += 40;
        Label(body.x, y, "REC indicator");
        Toggle(new Rect(body.x + 190, y + 2, 150, 32), Plugin.ShowRecIndicator);
        y += 44;
        Label(body.x, y, "Automatic markers");

        // Each chip flips its own setting when clicked.
        if (Ui.Chip(new Rect(body.x + 190, y + 3, 130, 30), "Your kills", Plugin.AutoMarkKills.Value))
            Plugin.AutoMarkKills.Value = !Plugin.AutoMarkKills.Value;
        if (Ui.Chip(new Rect(body.x + 330, y + 3, 130, 30), "Your deaths", Plugin.AutoMarkDeaths.Value))
            Plugin.AutoMarkDeaths.Value = !Plugin.AutoMarkDeaths.Value;

        // Right: keys and free camera
        var ky = body.y + 4;
        ky = Section(kx, ky, w, "Keys");
        ky = KeyRow(kx, ky, w, "Replays window", Plugin.BrowserKey);
        ky = KeyRow(kx, ky, w, "Mark / flag last kill", Plugin.MarkerKey);
        ky = KeyRow(kx, ky, w, "Recording on / off", Plugin.RecordToggleKey);
        Ui.Text(new Rect(kx + 190, ky - 4, w - 190, 18),
            Capturing ? "Press a key (hold Ctrl / Shift / Alt to combine). Esc cancels, Backspace clears."
                      : "Click a key to change it", 11, Capturing ? Ui.Accent : Ui.Faint);
        ky += 34;

        ky = Section(kx, ky, w, "Free camera");
        ky = Stepped(kx, ky, w, "Speed", Plugin.FreeCamSpeed, 1f, 40f, 1f, "0");
        ky = Stepped(kx, ky, w, "Mouse sensitivity", Plugin.MouseSensitivity, 0.2f, 6f, 0.1f, "0.0");
        ky = Stepped(kx, ky, w, "Field of view", Plugin.DefaultFov, 50f, 120f, 1f, "0");
        ky += 14;
        ky = Section(kx, ky, w, "Replays and renders");
        Label(kx, ky, "Player outlines");
        Toggle(new Rect(kx + 190, ky + 2, 150, 32), Plugin.PlayerOutlines);
        Ui.Text(new Rect(kx + 352, ky, w - 352, 36), "Your outline colours", 11, Ui.Faint);
        ky += 44;
        Label(kx, ky, "Viewmodel");
        // When the viewmodel add-on is not installed, the control is disabled and shows Default,
        // and the stored setting is not written.
        var kestrel = KestrelViewmodels.Installed;
        GUI.enabled = kestrel;
        var vmSeg = Ui.Segmented(new Rect(kx + 190, ky + 2, 200, 32), new[] { "Default", "Marlow" },
            kestrel && Plugin.Viewmodel.Value == ViewmodelStyle.Kestrel ? 1 : 0, size: 12);
        GUI.enabled = true;
        if (kestrel) Plugin.Viewmodel.Value = vmSeg == 1 ? ViewmodelStyle.Kestrel : ViewmodelStyle.Default;
        ky += 40;
        Ui.Text(new Rect(kx + 190, ky, w - 190, 34),
            kestrel ? "Marlow: your arms and weapon as set in Minimal Viewmodels Reborn (offset, FOV, mirror, hidden arms)"
                    : "Marlow uses the viewmodel set in Marlow's Minimal Viewmodels Reborn, which isn't installed",
            11, Ui.Faint, anchor: TextAnchor.UpperLeft, wrap: true);

        // At the foot of the right column
        var resetW = Ui.AutoW("Reset to defaults", null, 32, 12);
        // Anchored to the body's bottom-right corner, independent of how tall the columns grew.
        if (Ui.Button(new Rect(kx + w - resetW, body.yMax - 34, resetW, 32), "Reset to defaults", false,
            Ui.Kind.Danger, null, 12, "Puts every setting on this page back"))
            ResetSettings();
    }

    void UseFolder()
    {
        // Environment variables in the path are expanded before checking, so %USERPROFILE%-style
        // paths work.
        var path = Environment.ExpandEnvironmentVariables((_folderEdit ?? "").Trim().Trim('"'));
        // Set up front so every early return below shows its note as a warning.
        _folderBad = true;
        try
        {
            // Relative paths are refused, since they would resolve against the process's working
            // directory.
            if (path.Length == 0 || !Path.IsPathRooted(path))
            {
                _folderNote = "Paste a full folder path, like D:\\Replays";
                return;
            }
            path = Path.GetFullPath(path);
            // Trailing backslashes are trimmed except on a drive root, so C:\ stays C:\ but
            // D:\Replays\ becomes D:\Replays.
            if (path != Path.GetPathRoot(path)) path = path.TrimEnd('\\');
            Directory.CreateDirectory(path);
            // Writing and deleting an empty probe file checks write access; any exception along
            // the way ends up in the catch below.
            var probe = Path.Combine(path, ".streplay-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception e) { _folderNote = "Can't save replays there: " + e.Message; return; }

        // The old folder's contents are not moved, only named in the note.
        var old = Plugin.ReplayFolder.Value;
        Plugin.ReplayFolder.Value = path;
        _folderEdit = path;
        _folderBad = false;
        _folderNote = $"New rounds are saved here. Replays already recorded stay in {old}"
            + (Plugin.InOneDrive(path) ? "  ·  this folder syncs to OneDrive, so replays will upload to it" : "");
        // Lists the new folder right away.
        Refresh();
    }

    static float Section(float x, float y, float w, string title)
    {
        Ui.Heading(new Rect(x, y, w, 20), title);
        Ui.Fill(new Rect(x, y + 22, w, 1), Ui.Line);
        // Returns the y where content under the heading and its rule begins.
        return y + 34;
    }

    static void Label(float x, float y, string text)
        => Ui.Text(new Rect(x, y, 186, 36), text, 13, Ui.Dim, bold: true, anchor: TextAnchor.MiddleLeft);

    static void Toggle(Rect r, ConfigEntry<bool> e)
    {
        var idx = Ui.Segmented(r, new[] { "Off", "On" }, e.Value ? 1 : 0, size: 12);
        // The config is written only when the choice differs from the current value.
        if ((idx == 1) != e.Value) e.Value = idx == 1;
    }

    float KeyRow(float x, float y, float w, string label, ConfigEntry<KeyboardShortcut> e)
    {
        Label(x, y, label);
        // Reference comparison: only the row whose entry is being captured shows the prompt.
        bool capturing = _capture == e;
        var text = capturing ? "Press a key…" : e.Value.MainKey == KeyCode.None ? "None" : e.Value.ToString();
        if (Ui.Button(new Rect(x + 190, y + 2, Mathf.Min(220, w - 190), 32), text, capturing, size: 12))
            _capture = capturing ? null : e;
        return y + 42;
    }

    static float Stepped(float x, float y, float w, string label, ConfigEntry<float> e, float min, float max, float step, string fmt)
    {
        Label(x, y, label);
        // The range becomes slider steps. For example, 50–120 by 1 gives 71 steps, so 90 is index
        // 40; 0.2–6 by 0.1 gives 59 steps.
        var nSteps = Mathf.RoundToInt((max - min) / step) + 1;
        // Values outside the range are clamped to the nearest end of the slider.
        var cur = Mathf.Clamp(Mathf.RoundToInt((e.Value - min) / step), 0, nSteps - 1);
        var next = Ui.Slider(new Rect(x + 190, y + 4, w - 190 - 64, 28), cur, nSteps);
        // Rounding to 3 decimals removes float noise from min plus step times index, so values
        // come out like 1.2 and not 1.2000001.
        if (next != cur) e.Value = (float)Math.Round(min + next * step, 3);
        Ui.Text(new Rect(x + w - 56, y, 56, 36), e.Value.ToString(fmt, CultureInfo.InvariantCulture),
            14, Ui.Bright, bold: true, anchor: TextAnchor.MiddleRight);
        return y + 42;
    }

    void HandleKeyCapture()
    {
        var e = Event.current;
        if (_capture == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
        var k = e.keyCode;
        // Modifier-only presses keep the capture open until a real key arrives
        if (k is KeyCode.LeftControl or KeyCode.RightControl or KeyCode.LeftShift or KeyCode.RightShift
            or KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.LeftCommand or KeyCode.RightCommand) return;
        // Backspace or Delete clears the binding, and Escape leaves it unchanged. Either way the
        // capture ends below.
        if (k == KeyCode.Backspace || k == KeyCode.Delete) _capture.Value = KeyboardShortcut.Empty;
        else if (k != KeyCode.Escape)
        {
            var mods = new List<KeyCode>();
            // Held modifiers are always stored as their left-hand key, whichever side was pressed.
            if (e.control) mods.Add(KeyCode.LeftControl);
            if (e.shift) mods.Add(KeyCode.LeftShift);
            if (e.alt) mods.Add(KeyCode.LeftAlt);
            _capture.Value = new KeyboardShortcut(k, mods.ToArray());
        }
        _capture = null;
        // Use consumes the key event so the same press does nothing else this frame.
        e.Use();
    }

    static void ResetSettings()
    {
        _capture = null;
        // ReplayFolder is not in this list, so resetting keeps the current folder.
        foreach (var entry in new ConfigEntryBase[]
        {
            Plugin.MaxFolderSizeGB, Plugin.RecordEnabled, Plugin.SampleRate,
            Plugin.ShowRecIndicator, Plugin.AutoMarkKills, Plugin.AutoMarkDeaths,
            Plugin.BrowserKey, Plugin.MarkerKey, Plugin.RecordToggleKey,
            Plugin.FreeCamSpeed, Plugin.MouseSensitivity, Plugin.DefaultFov,
            Plugin.PlayerOutlines, Plugin.Viewmodel,
        }) entry.BoxedValue = entry.DefaultValue;
    }

    // Steps: 1 to 200 GB, then 0 for no limit
    static readonly float[] SizeStops = { 1f, 2f, 5f, 10f, 15f, 20f, 25f, 30f, 40f, 50f, 75f, 100f, 150f, 200f, 0f };
    /// <summary>
    /// The only rates offered on the Update rate control.
    /// </summary>
    static readonly int[] Rates = { 30, 60, 90, 120 };

    static int NearestStop(float gb)
    {
        int best = 0;
        // The last stop (0, no limit) is left out of the search. A strict comparison keeps the
        // lower stop on ties, so 12.5 gives 10.
        for (int i = 0; i < SizeStops.Length - 1; i++)
            if (Mathf.Abs(SizeStops[i] - gb) < Mathf.Abs(SizeStops[best] - gb)) best = i;
        return best;
    }

    static string Hours(double seconds)
    {
        var h = seconds / 3600;
        // Ten hours or more show as whole hours, one to ten with one decimal, and under an hour as
        // minutes. For example, 5400 seconds gives "1.5 hours" and 1800 gives "30 minutes".
        return h >= 10 ? $"{h:0} hours" : h >= 1 ? $"{h:0.#} hours" : $"{seconds / 60:0} minutes";
    }

    static string Size(long bytes)
        => bytes < 1024L * 1024 * 1024
            ? $"{bytes / (1024.0 * 1024):0} MB"
            : $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
}
