/*
 * Draws the replay player's bottom timeline panel with Unity's immediate-mode GUI: a clock and
 * status chips, a zoomable track, a row of transport, speed, camera and clip controls, and a
 * shortcuts panel. The track shows a ruler, clip range, kill ticks, markers and the playhead.
 * DrawTimeline lays out the panel and hands sub-rectangles to DrawTrack and DrawControls. These
 * methods read and change shared player state: the time _t, _playing, the clip ends _in and _out,
 * the zoom window, the drag mode and the camera mode. DrawTrack does its own hit testing under one
 * control id held as hotControl, so a drag that starts on the track keeps following the pointer
 * after it leaves.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Streplay
{
    internal sealed partial class ReplayPlayer : MonoBehaviour
    {
        // ------------------------------------------------------------------ timeline

        void DrawTimeline()
        {
            // The panel is 150 px tall and sits 16 px in from the bottom, left and right edges of
            // the Ui.W by Ui.H area.
            var tr = new Rect(16f, Ui.H - 150f - 16f, Ui.W - 32f, 150f);
            Claim(tr);
            Ui.Panel(tr, 14f);

            float x = tr.x + 20f;
            float y = tr.y + 10f;

            // time, large
            string clock = Fmt(_t);
            Ui.Text(new Rect(x, y - 2f, 160f, 34f), clock, 26, Ui.Bright, true, TextAnchor.MiddleLeft);
            // The clock's measured width places the "/ duration" text 8 px after it, whatever the
            // clock's length. The chips then start 96 px past the clock.
            float clockW = Ui.Measure(clock, 26, true);
            Ui.Text(new Rect(x + clockW + 8f, y + 6f, 100f, 24f), "/ " + Fmt(_data.Duration), 13, Ui.Dim, true, TextAnchor.MiddleLeft);
            x += clockW + 96f;

            // what is playing
            x = HeaderChip(x, y + 4f, _data.Header.Scene + (_meta != null && _meta.Take > 0 ? $"  ·  take {_meta.Take}" : ""), Ui.Dim);
            // Each HeaderChip call returns the x where the next chip starts, so the chips chain
            // left to right.
            x = HeaderChip(x, y + 4f, CamLabel(), Ui.Accent);
            x = HeaderChip(x, y + 4f, $"{Speed:0.##}x", Speed < 1f ? Ui.Warn : Ui.Dim);   // always shown - it is part of pacing
            // This is the last chip, so its returned x is not needed.
            if (!_playing) HeaderChip(x, y + 4f, "paused", Ui.Faint);

            // clip range readout, only when there is one
            if (_in.HasValue || _out.HasValue)
            {
                // A missing end falls back to the replay's start or end. With only _in = 12 on a
                // 60 s replay, this reads 12 → 60 and 48.00S.
                float a = _in ?? 0f, b = _out ?? _data.Duration;
                string txt = $"{Fmt(a)}  →  {Fmt(b)}    {Mathf.Max(0f, b - a):0.00}S";
                // The 96 px added to the text width leaves room for the CLIP label at the left and
                // the close button at the right. The chip is right-aligned 20 px inside the panel.
                float w = Ui.Measure(txt, 13, true) + 96f;
                var chip = new Rect(tr.xMax - w - 20f, y + 2f, w, 28f);
                Ui.Slant(chip, Ui.AccentSoft, Ui.SlantTan);
                Ui.Text(new Rect(chip.x + 18f, chip.y, 40f, chip.height), "CLIP", 12, Ui.Accent, true, TextAnchor.MiddleLeft);
                Ui.Text(new Rect(chip.x + 58f, chip.y, w - 90f, chip.height), txt, 13, Ui.Bright, true, TextAnchor.MiddleLeft);
                // Clearing both ends makes the surrounding HasValue check false, so the chip and
                // the track's range vanish on the next pass.
                if (Ui.Button(new Rect(chip.xMax - 34f, chip.y + 2f, 26f, 24f), "", false, Ui.Kind.Ghost, Ui.IconClose, 12, "Clear the clip range"))
                { _in = null; _out = null; }
            }

            // the track
            DrawTrack(new Rect(tr.x + 20f, tr.y + 50f, tr.width - 40f, 40f));

            // transport + the rest of the controls
            DrawControls(new Rect(tr.x + 20f, tr.y + 104f, tr.width - 40f, 34f));
        }

        /// <summary>
        /// Sizes the chip from the uppercased text at size 12, plus padding and an allowance for
        /// the slanted edges. It fills the chip with the text colour at 16% alpha and returns the x
        /// just past it with a 6 px gap.
        /// </summary>
        float HeaderChip(float x, float y, string text, Color c)
        {
            text = text.ToUpperInvariant();
            float w = Ui.Measure(text, 12, true) + 24f + Ui.SlantTan * 22f;
            var r = new Rect(x, y, w, 22f);
            Ui.Slant(r, new Color(c.r, c.g, c.b, 0.16f), Ui.SlantTan);
            Ui.Text(r, text, 12, c, true, TextAnchor.MiddleCenter);
            return x + w + 6f;
        }

        /// <summary>
        /// Draws the track inside tr and handles its mouse input. Times map to pixels across the
        /// visible window v0..v1, which may be a zoomed part of the whole replay.
        /// </summary>
        void DrawTrack(Rect tr)
        {
            // The 0.01 s floor keeps the minimap and zoom maths from dividing by zero on an empty
            // replay.
            float dur = Mathf.Max(0.01f, _data.Duration);
            // Forcing v1 at least 0.5 s past v0 keeps the window from collapsing, so LocalX and
            // TimeAt never divide by zero.
            float v0 = ViewStart, v1 = Mathf.Max(v0 + 0.5f, ViewEnd);

            // Following the playhead across a zoomed-in view: keep it on screen.
            if (_zoomEnd >= 0f && _playing && _drag == Drag.None)
            {
                // The view is only moved once the playhead has actually left the window, not on
                // every frame.
                if (_t > v1 || _t < v0)
                {
                    float span = v1 - v0;
                    // Re-anchor the view so the playhead sits 10% in from the left edge, keeping
                    // the span. For example, a 20 s span with _t = 47 gives _zoomStart = 45, _zoomEnd = 65.
                    // The clamp keeps the window inside the replay.
                    _zoomStart = Mathf.Clamp(_t - span * 0.1f, 0f, dur - span);
                    _zoomEnd = _zoomStart + span;
                }
            }
            // GetControlID has to be called on every GUI event, in the same order, so that id
            // stays the same between the mouse-down and the later drag and up events.
            var ev = Event.current;
            int id = GUIUtility.GetControlID(FocusType.Passive);

            // The hit area reaches 8 px past each end, 14 px above and 8 px below the track. A
            // click on the playhead grip or on an end still lands on the track.
            var padded = new Rect(tr.x - 8f, tr.y - 14f, tr.width + 16f, tr.height + 22f);

            var markers = Markers;
            // Only kills inside the visible window are drawn or hovered. Item1 is the kill time,
            // and Item2 is the key given to VictimName.
            var kills = _localKills.Where(k => k.Item1 >= v0 && k.Item1 <= v1).ToList();

            Ui.Slant(tr, Ui.Wash(0.06f), 0.12f);
            // Everything on the track is drawn inside a local group and in local
            // coordinates, so none of it depends on where we happen to be in the layout.
            GUI.BeginGroup(new Rect(tr.x, tr.y - 16f, tr.width, tr.height + 32f));
            // The group starts 16 px above the track and is 32 px taller, so the playhead grip and
            // the handles are not clipped. Local y 16 lines up with the track's top.
            var local = new Rect(0, 16f, tr.width, tr.height);

            // ruler
            float step = new[] { 0.1f, 0.25f, 0.5f, 1f, 2f, 5f, 10f, 15f, 30f, 60f, 120f }
                .FirstOrDefault(s => (v1 - v0) / s <= 12) is var s0 && s0 > 0 ? s0 : 120f;
            // The step is the first size giving at most 12 intervals across the window. A 20 s
            // window picks 2 s, since 20 / 2 = 10. Past 1440 s nothing fits, FirstOrDefault yields
            // 0 and the step falls back to 120 s. The first tick is the first multiple of step at
            // or after v0.
            for (float t = Mathf.Ceil(v0 / step) * step; t <= v1; t += step)
            {
                float x = LocalX(t);
                Ui.Fill(new Rect(x, local.yMax - 9f, 1f, 9f), Ui.Wash(0.20f));
                // Sub-second steps print the raw seconds. Otherwise Fmt's text is cut at its first
                // '.'.
                Ui.Text(new Rect(x + 4f, local.y + 2f, 60f, 14f), step < 1f ? $"{t:0.0#}" : Fmt(t).Split('.')[0], 10, Ui.Faint, false, TextAnchor.MiddleLeft);
                // unlabelled minor ticks
                for (int i = 1; i < 5; i++)
                { float xm = LocalX(t + step * i / 5f); if (xm < local.width) Ui.Fill(new Rect(xm, local.yMax - 4f, 1f, 4f), Ui.Wash(0.10f)); }
            }
            // The part of the track before the playhead is shaded, clamped to the track width.
            float headX = LocalX(_t);
            Ui.Fill(new Rect(0, local.y, Mathf.Clamp(headX, 0, local.width), local.height), Ui.Wash(0.05f));

            // clip range
            if (_in != null || _out != null)
            {
                // An unset end uses 0 or the duration. The width is at least 1 px, so an empty
                // range still shows.
                float x0 = LocalX(_in ?? 0f), x1 = LocalX(_out ?? dur);
                var r = new Rect(x0, local.y, Mathf.Max(1f, x1 - x0), local.height);
                Ui.Fill(r, Ui.WithA(Ui.Accent, 0.22f));
                Ui.Fill(new Rect(r.x, r.y, r.width, 2f), Ui.Accent);
                Ui.Fill(new Rect(r.x, r.yMax - 2f, r.width, 2f), Ui.Accent);
            }

            // kills, as a row of flat slanted ticks
            foreach (var (kt, _) in kills)
                Ui.Slant(new Rect(LocalX(kt) - 3f, local.yMax - 14f, 6f, 14f), Ui.Kill, Ui.SlantTan);

            // markers
            foreach (var m in markers)
                Ui.Slant(new Rect(LocalX(m.T) - 5f, local.y + 2f, 10f, 10f), MarkerColor(m), Ui.SlantTan);

            // the clip handles
            if (_in.HasValue) Handle(LocalX(_in.Value), local, _drag == Drag.In);
            // A handle is drawn brighter while it is the one being dragged.
            if (_out.HasValue) Handle(LocalX(_out.Value), local, _drag == Drag.Out);

            // the playhead
            float hx = LocalX(_t);
            // The playhead is drawn only while it lies within 2 px of the visible track.
            if (hx >= -2f && hx <= local.width + 2f)
            {
                Ui.Fill(new Rect(hx - 1.5f, local.y - 2f, 3f, local.height + 4f), Ui.Bright);
                Ui.Slant(new Rect(hx - 9f, local.y - 14f, 18f, 12f), Ui.Bright, Ui.SlantTan);
                Ui.Slant(new Rect(hx - 4f, local.y - 11f, 8f, 6f), Ui.Accent, Ui.SlantTan);  // a deliberate grip
            }
            // After EndGroup, coordinates are back in screen space, so the code below uses TimeX
            // and tr, not LocalX and local.
            GUI.EndGroup();

            // a cursor line where the pointer is, so the timeline reads as a ruler
            var mp = ev.mousePosition;
            // The hover readout also runs during a drag, though the cursor line and popup are only
            // drawn when no drag is active.
            if (padded.Contains(mp) || _drag != Drag.None)
            {
                float raw = TimeAt(mp.x);
                if (_drag == Drag.None)
                {
                    Ui.Fill(new Rect(Mathf.Clamp(mp.x, tr.x, tr.xMax), tr.y, 1f, tr.height), Ui.Wash(0.35f));
                    // the row that is about to be clicked pops its own label, so
                    // there is no guessing which thing a click will land on
                    string pop = Fmt(raw);
                    // Markers match in the top 16 px band within 7 px, and kills in the bottom 16
                    // px band within 5 px. On a 40 px track the two bands never overlap. When
                    // several items match, the last one in the loop sets the label.
                    foreach (var m in markers)
                        if (Mathf.Abs(TimeX(m.T) - mp.x) < 7f && mp.y < tr.y + 16f)
                            pop = Fmt(m.T) + "   " + m.Label;
                    foreach (var (kt, v) in kills)
                        if (Mathf.Abs(TimeX(kt) - mp.x) < 5f && mp.y > tr.yMax - 16f)
                            pop = Fmt(kt) + "   Kill: " + VictimName(v);
                    // The popup is the text width plus 30 px, centred on the pointer and 42 px
                    // above the track. It is clamped so it overhangs the track's ends by at most
                    // 10 px.
                    float w = Ui.Measure(pop, 12, true) + 30f;
                    var r = new Rect(Mathf.Clamp(mp.x - w / 2f, tr.x - 10f, tr.xMax - w + 10f), tr.y - 42f, w, 24f);
                    Ui.Slant(r, new Color(0f, 0f, 0f, 0.97f), Ui.SlantTan);   // a plain slab
                    Ui.Fill(new Rect(r.x + 4f, r.yMax - 2f, r.width - 8f, 2f), Ui.Accent);
                    Ui.Text(r, pop, 12, Ui.Bright, true, TextAnchor.MiddleCenter);
                }
            }

            // a thin minimap under the track when zoomed
            if (_zoomEnd >= 0f)
            {
                // The minimap is a 4 px strip 6 px below the track. The window block is scaled to
                // v0..v1 over the whole duration and is at least 6 px wide.
                var mm = new Rect(tr.x, tr.yMax + 6f, tr.width, 4f);
                Ui.Fill(mm, Ui.Wash(0.07f));
                Ui.Fill(new Rect(mm.x + mm.width * v0 / dur, mm.y, Mathf.Max(6f, mm.width * (v1 - v0) / dur), mm.height), Ui.Wash(0.40f));
                Ui.Fill(new Rect(mm.x + mm.width * _t / dur - 1f, mm.y - 1f, 2f, 6f), Ui.Accent);
            }

            // ---------------------------------------------------------------- input
            // Our own hit testing rather than GUI.Button per tick: there can be
            // hundreds of markers, and the drag has to follow the pointer out of
            // the track, which controls don't do.
            switch (ev.GetTypeForControl(id))
            {
                // A left click inside the hit area is handled in priority order: the in handle
                // within 8 px, then the out handle, then Shift to start a new range, then a marker
                // in the top band, and otherwise a scrub.
                case EventType.MouseDown:
                    if (ev.button == 0 && padded.Contains(ev.mousePosition))
                    {
                        float mx = ev.mousePosition.x;
                        // A plain double-click clears the zoom and leaves before taking the hot
                        // control, so no drag starts.
                        if (ev.clickCount == 2 && !ev.shift) { _zoomEnd = -1f; ev.Use(); break; }
                        // Holding the hot control routes the following drag and up events to this
                        // id even outside the track. Keyboard focus is dropped from any text
                        // field.
                        GUIUtility.hotControl = id;
                        GUIUtility.keyboardControl = 0;
                        // For a Shift range, both ends start at the clicked time as the anchor. A
                        // marker click seeks to the marker minus the configured preroll, floored
                        // at 0, and releases the hot control. A scrub remembers whether playback
                        // was running, pauses it and seeks.
                        if (_in != null && Mathf.Abs(mx - TimeX(_in.Value)) <= 8f) _drag = Drag.In;
                        else if (_out != null && Mathf.Abs(mx - TimeX(_out.Value)) <= 8f) _drag = Drag.Out;
                        else if (ev.shift) { _drag = Drag.Range; _dragAnchor = TimeAt(mx); _out = _in = _dragAnchor; }
                        else if (ev.mousePosition.y < tr.y + 16f
                                && markers.FirstOrDefault(m => Mathf.Abs(TimeX(m.T) - mx) <= 4f) is ReplayMeta.MetaMarker hit)
                        { Seek(Mathf.Max(0f, hit.T - Plugin.MarkerPreroll.Value)); GUIUtility.hotControl = 0; ev.Use(); break; }
                        else { _drag = Drag.Scrub; _wasPlaying = _playing; _playing = false; Seek(TimeAt(mx)); }
                        ev.Use();
                    }
                    break;
                // Drag events are taken only while this control holds the hot control from its own
                // mouse-down.
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        float t = TimeAt(ev.mousePosition.x);
                        switch (_drag)
                        {
                            // The ends cannot cross and stay at least 0.05 s apart. With _out =
                            // 30, dragging the in handle to 40 gives 29.95.
                            case Drag.In: _in = Mathf.Min(t, (_out ?? dur) - 0.05f); break;
                            case Drag.Out: _out = Mathf.Max(t, (_in ?? 0f) + 0.05f); break;
                            // The range can be drawn in either direction from the anchor.
                            case Drag.Range: _in = Mathf.Min(_dragAnchor, t); _out = Mathf.Max(_dragAnchor, t); break;
                            case Drag.Scrub:
                                // seek once per frame, not once per mouse event - a fast
                                // drag generates many events in one frame and each seek is
                                // a real jump, so coalescing is what stops the jerk.
                                if (Time.frameCount != _lastScrubFrame && Mathf.Abs(t - _t) > 0.004f)
                                {
                                    // The 0.004 s threshold above also skips seeks for movements
                                    // too small to matter.
                                    _lastScrubFrame = Time.frameCount;
                                    Seek(t);
                                }
                                break;
                        }
                        ev.Use();
                    }
                    break;
                // Releasing a scrub does one final exact seek and restores the remembered play
                // state. A Shift range under 0.05 s, such as a plain Shift-click, is dropped.
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        if (_drag == Drag.Scrub) { Seek(TimeAt(ev.mousePosition.x)); _playing = _wasPlaying; }
                        if (_drag == Drag.Range && (_out - _in) < 0.05f) { _in = null; _out = null; }
                        _drag = Drag.None;
                        GUIUtility.hotControl = 0;
                        ev.Use();
                    }
                    break;
                // Scrolling down (delta.y > 0) widens the window by 25% and scrolling up narrows
                // it by 20%. The span stays between 1 s (or the whole replay, if shorter) and the
                // duration.
                case EventType.ScrollWheel:
                    if (padded.Contains(ev.mousePosition))
                    {
                        // zoom around the pointer
                        float span = v1 - v0;
                        float at = TimeAt(ev.mousePosition.x);
                        float factor = ev.delta.y > 0f ? 1.25f : 0.8f;
                        // The new start keeps the time under the pointer at the same fraction of
                        // the window. For a span of 20, v0 = 20 and a pointer at 30, scrolling
                        // down gives ns = 25 and a = 30 − 10 × 25 / 20 = 17.5. The window becomes
                        // 17.5–42.5, with 30 still in the middle.
                        float ns = Mathf.Clamp(span * factor, Mathf.Min(1f, dur), dur);
                        // Once zoomed out to the whole replay, drop back to "no zoom" (_zoomEnd < 0)
                        // rather than keep a window equal to the duration.
                        if (ns >= dur - 0.001f) { _zoomEnd = -1f; }
                        else { float a = Mathf.Clamp(at - (at - v0) * ns / span, 0f, dur - ns); _zoomStart = a; _zoomEnd = a + ns; }
                        ev.Use();
                    }
                    break;
            }

            // x of a time inside the track group, on screen, and the time under a screen x
            float LocalX(float time) => (time - v0) / (v1 - v0) * tr.width;
            float TimeX(float time) => tr.x + LocalX(time);
            // TimeAt clamps to 0..dur, so a pointer dragged past either end seeks only to the
            // replay's edge.
            float TimeAt(float px) => Mathf.Clamp(v0 + (px - tr.x) / tr.width * (v1 - v0), 0f, dur);
        }

        /// <summary>
        /// Draws a 10 px clip handle reaching 6 px above and below the track. Two dark one-pixel
        /// lines near its centre act as a grip.
        /// </summary>
        static void Handle(float x, Rect local, bool active)
        {
            var r = new Rect(x - 5f, local.y - 6f, 10f, local.height + 12f);
            Ui.Fill(r, active ? Ui.Bright : Ui.Accent);
            Ui.Fill(new Rect(x - 1.5f, r.center.y - 6f, 1f, 12f), new Color(0, 0, 0, 0.45f));
            Ui.Fill(new Rect(x + 0.5f, r.center.y - 6f, 1f, 12f), new Color(0, 0, 0, 0.45f));
        }

        /// <summary>
        /// Automatic markers are coloured by label: an ordinal "Kill" prefix gets the kill colour,
        /// and any other automatic label gets the death colour. All other markers use the accent.
        /// </summary>
        static Color MarkerColor(ReplayMeta.MetaMarker m)
        {
            if (m.Auto) return m.Label.StartsWith("Kill", StringComparison.Ordinal) ? Ui.Kill : Ui.Death;
            return Ui.Accent;
        }

        /// <summary>
        /// Looks the victim up through CurrentOf first. If that gives nothing, it takes the first
        /// recorded object whose player id matches, strips any angle-bracket tags from the name,
        /// and returns "?" if none matches.
        /// </summary>
        string VictimName(int key)
        {
            var c = CurrentOf(key);
            if (c != null) return c.DisplayName;
            var obj = _data.Objects.FirstOrDefault(o => o.Player != null && o.Player.PlayerId == key);
            return obj == null ? "?" : Regex.Replace(obj.Player.Name, "<[^>]*>", "");
        }

        /// <summary>
        /// Lays out the control row with two cursors: x moves right through Piece for the left
        /// group, and rx moves left through Right for the right group. A slot's width comes from
        /// the text passed to Piece, not the label shown. The Play/Pause button is always sized for
        /// "Pause" and the speed tag for "0.25x", so the row does not shift when they change.
        /// </summary>
        void DrawControls(Rect row)
        {
            // left
            float x = row.x, y = row.y, h = row.height;
            // Returning after Exit skips the rest of the row for this event.
            if (Ui.Button(Piece("Exit", null, 0f), "Exit", false, Ui.Kind.Danger, null, 13, "Back to the replay list (Esc)")) { Exit(); return; }
            x += 14f;
            if (Ui.Button(Piece("", Ui.IconPrev, 0f), "", false, Ui.Kind.Normal, Ui.IconPrev, 13, "Previous marker ( [ )")) JumpMarker(-1);
            // A frame step is 1/60 s and pauses playback first.
            if (Ui.Button(Piece("", Ui.IconStepBack, 0f), "", false, Ui.Kind.Normal, Ui.IconStepBack, 13, "Back one frame ( , )"))
            { _playing = false; Seek(_t - 1f / 60f); }
            if (Ui.Button(Piece("Pause", Ui.IconPause, 0f),
                          _playing ? "Pause" : "Play", false, Ui.Kind.Primary, _playing ? Ui.IconPause : Ui.IconPlay, 13, "Space")) TogglePlay();
            if (Ui.Button(Piece("", Ui.IconStepFwd, 0f), "", false, Ui.Kind.Normal, Ui.IconStepFwd, 13, "Forward one frame ( . )"))
            { _playing = false; Seek(_t + 1f / 60f); }
            if (Ui.Button(Piece("", Ui.IconNext, 0f), "", false, Ui.Kind.Normal, Ui.IconNext, 13, "Next marker ( ] )")) JumpMarker(1);
            x += 14f;

            // The speed index is clamped to the Speeds array here and at the "+" button.
            if (Ui.Button(Piece("-", null, 0f), "-", false, Ui.Kind.Normal, null, 15, "Slower ( - )")) _speedIndex = Mathf.Max(0, _speedIndex - 1);
            var tag = Piece("0.25x", null, 0f);
            Ui.Slant(tag, new Color(0, 0, 0, 0.6f), Ui.SlantTan);
            Ui.Text(tag, $"{Speed:0.##}X", 13, Speed < 1f ? Ui.Warn : Ui.Bright, true, TextAnchor.MiddleCenter);
            if (Ui.Button(Piece("+", null, 0f), "+", false, Ui.Kind.Normal, null, 15, "Faster ( = )")) _speedIndex = Mathf.Min(Speeds.Length - 1, _speedIndex + 1);
            x += 14f;

            // the POV as one joined, shaped group rather than five separate boxes
            string[] camNames = { "My view", "Free", "Chase", "Orbit", "Victim" };
            // Maps the camera mode to a segment index, or to −1 for a mode not among the five.
            int camIdx = _camMode == CamMode.Original ? 0 : _camMode == CamMode.Free ? 1 : _camMode == CamMode.Chase ? 2
                       : _camMode == CamMode.Orbit ? 3 : _camMode == CamMode.VictimCam ? 4 : -1;
            // The group's width is each label's measured width plus 32 px, with 3 px between the
            // five segments.
            float segW = camNames.Sum(n => Ui.Measure(n, 12, true) + 32f) + 3f * (camNames.Length - 1);
            var segR = new Rect(x, y, segW, h);
            x += segW + 4f;   // the group carries its own gaps; don't also step per button
            Ui.Tip(segR, "Camera: your recorded view, free cam (right mouse + WASD), chase, orbit, or over the victim's shoulder");
            int seg = Ui.Segmented(segR, camNames, camIdx, null, 12);
            // A changed selection sets the matching mode, and every change resets _tpT to negative
            // infinity.
            if (seg != camIdx)
            {
                switch (seg)
                {
                    case 0: _camMode = CamMode.Original; break;
                    case 1: SetFree(); break;
                    case 2: _camMode = CamMode.Chase; break;
                    case 3: _camMode = CamMode.Orbit; break;
                    case 4: _camMode = CamMode.VictimCam; break;
                }
                _tpT = float.NegativeInfinity;
            }

            // right
            float rx = row.xMax;
            // Right-side slots are taken right to left, so "?" ends up at the far right and Render
            // just left of it.
            if (Ui.Button(Right("?", null), "?", _help, Ui.Kind.Normal, null, 14, "Keyboard shortcuts")) _help = !_help;
            if (Ui.Button(Right("Render", Ui.IconFilm), "Render", _renderPanel, Ui.Kind.Accent, Ui.IconFilm, 13, "Render settings (R)")) _renderPanel = !_renderPanel;
            rx -= 10f;
            // Setting the out point uses the same 0.05 s minimum gap as dragging the out handle.
            if (Ui.Button(Right("Out", null), "Out", false, Ui.Kind.Normal, null, 13, "Set the clip end here (O)")) _out = Mathf.Max(_t, (_in ?? 0f) + 0.05f);
            if (Ui.Button(Right("In", null), "In", false, Ui.Kind.Normal, null, 13, "Set the clip start here (I)")) _in = Mathf.Min(_t, (_out ?? _data.Duration) - 0.05f);
            if (Ui.Button(Right("Clip ±2.5s", null), "Clip ±2.5s", false, Ui.Kind.Normal, null, 13, "Clip 2.5 s either side of now (C). Shift+drag on the timeline draws a range.")) ClipHere();
            if (Ui.Button(Right("Marker", Ui.IconFlag), "Marker", false, Ui.Kind.Normal, Ui.IconFlag, 13, "Add a marker here (M)")) AddMarkerHere();

            // a slot for one control: label width plus button padding, plus room for an icon,
            // so icon-only buttons and text buttons share one row cleanly
            float Width(string text, Texture icon, float extraPad)
            {
                // An icon-only control with empty text gets a fixed 32 px before any extra padding
                // and icon room.
                float w = (string.IsNullOrEmpty(text) ? 32f : Ui.Measure(text, 13, true) + Ui.PadX * 2 + 6f) + extraPad;
                if (icon != null) w += Ui.IconSize + 10f;
                return w;
            }

            Rect Piece(string text, Texture icon, float extraPad)
            {
                float w = Width(text, icon, extraPad);
                var r = new Rect(x, y, w, h);
                // Each left-side slot is followed by a 4 px gap.
                x += w + 4f;
                return r;
            }

            Rect Right(string text, Texture icon)
            {
                float w = Width(text, icon, 0f);
                // The cursor first moves left by the width to place the slot, then moves 4 px more
                // for the gap.
                rx -= w;
                var r = new Rect(rx, y, w, h);
                rx -= 4f;
                return r;
            }
        }

        // ------------------------------------------------------------------ help

        void DrawHelp()
        {
            var rows = new (string key, string what)[]
            {
                ("Space", "play / pause"),
                ("← / →", "5 s back / forward (Shift: 1 s)"),
                (", / .", "one frame"),
                ("[ / ]", "previous / next marker"),
                ("- / =", "slower / faster"),
                ("M", "add a marker"),
                ("I / O", "clip start / end"),
                ("C", "clip 2.5 s around now"),
                ("Shift+drag", "draw a clip range on the timeline"),
                ("Wheel", "zoom the timeline (double-click: show all)"),
                ("V / F", "my view / free camera"),
                ("Right mouse", "look; WASD QE fly, Shift fast, Ctrl slow, Z/X zoom"),
                ("1-9 / Tab", "a player's POV"),
                ("G", "smooth POV"),
                ("R", "render panel"),
                ("U", "game HUD on/off"),
                ("H", "hide all UI"),
                ("Esc", "back to the menu"),
            };
            // The panel is 44 px for the title and margins plus 22 px per row, which is 440 px for
            // these 18 rows.
            float w = 520f, h = 44f + rows.Length * 22f;
            // The panel is right-aligned 16 px from the edge, and its bottom sits 16 px above the
            // top of the timeline panel.
            var r = new Rect(Ui.W - w - 16f, Ui.H - 150f - 32f - h, w, h);
            Claim(r);
            Ui.Panel(r, 0f);
            Ui.Text(new Rect(r.x + 20f, r.y + 10f, 200f, 24f), "SHORTCUTS", 15, Ui.Bright, true, TextAnchor.MiddleLeft);
            for (int i = 0; i < rows.Length; i++)
            {
                // Rows start 40 px below the title. Keys fill a 110 px column and the descriptions
                // start at 136 px.
                float y = r.y + 40f + i * 22f;
                Ui.Text(new Rect(r.x + 20f, y, 110f, 20f), rows[i].key.ToUpperInvariant(), 12, Ui.Accent, true, TextAnchor.MiddleLeft);
                Ui.Text(new Rect(r.x + 136f, y, w - 150f, 20f), rows[i].what, 12, Ui.TextC, false, TextAnchor.MiddleLeft);
            }
        }
    }
}
