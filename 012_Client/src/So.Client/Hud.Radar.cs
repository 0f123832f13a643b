using System.Numerics;
using So;
using So.UI;
using So.Sim;
using So.Sim.Net;
using So.Sim.Survey;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Client;

internal sealed partial class Hud
{
    /// <summary>The <c>SongOffer</c> overlay: the offered title and "Add to playlist?" below the
    /// track row; clicking the text dismisses it, the thumbs-up adds it.</summary>
    private HudAction DrawSongOffer(UiContext ui, HudFrame f, float left, float right)
    {
        // Cleared first so a frame with no offer leaves no stale hit area from the previous frame.
        SongOfferRect = null;
        var offered = f.SongOffer;
        if (offered is null) return HudAction.None;
        float s = ui.Scale, btn = 16 * s;
        float y = 5 * s + 22 * s + 2 * s; // just below the track row
        var lbl = Loc.T("Add to playlist?");
        // The separator, the label, the button and its 6px gap, plus at least 40px kept for the
        // title.
        float minWidth = _tiny.Measure("  ·  ") + _tiny.Measure(lbl) + btn + 6 * s + 40 * s;
        // Moves the overlay left so that its minimum width still ends 16px short of the screen's
        // right edge.
        left = MathF.Min(left, ui.Width - 16 * s - minWidth);
        right = MathF.Max(right, left + minWidth);
        // The overlay widens to show the whole title, but this widening never pushes the right
        // edge past the middle of the screen.
        float titleA = _tiny.Measure(offered) + minWidth - 40 * s;
        right = MathF.Max(right, MathF.Min(left + titleA, ui.Width / 2));
        // The natural width of the title, separator, label and button, capped to the space between
        // left and right.
        float fullTitle = MathF.Min(_tiny.Measure(offered) + _tiny.Measure("  ·  ") + _tiny.Measure(lbl)
            + 6 * s + btn, right - left);
        // What is left for the title once the fixed parts are taken out; Fit cuts the title to
        // this.
        float titleW = fullTitle - _tiny.Measure("  ·  ") - _tiny.Measure(lbl) - 6 * s - btn;
        // Clicking the text dismisses; this area stops 6px short of the thumbs-up so the two never
        // overlap.
        var dismissRect = new UiRect(left, y, fullTitle - btn - 6 * s, btn);
        var addRect = new UiRect(left + fullTitle - btn, y, btn, btn);
        SongOfferRect = new UiRect(left, y, fullTitle, btn);
        HudAction action = HudAction.None;
        if (ui.Named(Loc.F("Dismiss {0}", offered)).ClickArea("hud.song.dismiss", dismissRect))
            action = HudAction.DismissSong;
        if (ui.Named(Loc.F("Add {0} to playlist", offered)).Button("hud.song.add", addRect, "", small, 4 * s))
            action = HudAction.AddSong;
        DrawThumbUp(ui, addRect, ui.Hovered(addRect) ? Theme.Accent : Theme.Text);
        float textY = y + (btn - _tiny.LineHeight) / 2;
        // ShadowLabel returns the width it drew, and each call adds that width to textX.
        float textX = left + ui.ShadowLabel(_tiny, left, textY, Fit(_tiny, offered, titleW), Theme.Text);
        textX += ui.ShadowLabel(_tiny, textX, textY, "  ·  ", Theme.Accent);
        ui.ShadowLabel(_tiny, textX, textY, lbl, Theme.TextDim);
        return action;
    }

    /// <summary>A thumbs-up glyph laid out on a <see cref="ThumbW"/>-unit grid; <paramref name="down"/> flips it.</summary>
    private static void DrawThumbUp(UiContext ui, UiRect r, uint colour, bool down = false)
    {
        float u = r.W / ThumbW;
        // Grid units scale by the rect's width; down mirrors y about ThumbW, so the thumb points
        // down.
        Vector2 P(float x, float y) => new(r.X + x * u, r.Y + (down ? ThumbW - y : y) * u);
        ui.Draw.ConvexFill([P(4, 9.5f), P(6.5f, 9.5f), P(6.5f, 16), P(4, 16)], colour); // cuff
        ui.Draw.ConvexFill([P(7.5f, 9.5f), P(15.5f, 9.5f), P(16, 10.5f), P(15, 16), P(7.5f, 16)], colour); // fist
        ui.Draw.ConvexFill([P(7.5f, 9.5f), P(10, 4), P(11.5f, 4), P(12.2f, 5.2f), P(11.5f, 9.5f)], colour); // thumb
    }

    public UiRect? TrackPlayerRect { get; private set; }
    internal void AskToBan(string title) => _banAsk = title;

    /// <summary>The now-playing row: previous / next, thumbs down / up, then the title and artist.
    /// A thumbs-down first asks "never play this song again?" with No / Yes in its place.</summary>
    private HudAction DrawTrackPlayer(UiContext ui, HudFrame f, float left, float right)
    {
        TrackPlayerRect = null;
        // Nothing playing also drops a pending ban question, so it can't resurface on a later
        // song.
        if (f.NowPlaying is not { } song) { _banAsk = null; return HudAction.None; }
        var (artist, title) = song;
        float s = ui.Scale, btn = 22 * s;
        float titleX = left + TrackButtonsWidth * s, titleEnd = right;
        // Too narrow for the buttons plus a readable title: draw nothing and drop the question.
        if (titleEnd - titleX < MinTitleRoom * s) { _banAsk = null; return HudAction.None; }
        TrackPlayerRect = new UiRect(left, 5 * s, right - left, btn);
        var action = HudAction.None;
        // A question asked about a title that is no longer playing is dropped, so Yes can't ban
        // the next track.
        if (_banAsk is not null && _banAsk != title) _banAsk = null;
        float textY = 5 * s + (btn - _tiny.LineHeight) / 2;
        if (_banAsk is null)
        {
            if (ui.Named(Loc.T("Previous track")).Button("hud.track.prev", new UiRect(left, 5 * s, btn, btn), "<", small, 4 * s))
                action = HudAction.PreviousTrack;
            if (ui.Named(Loc.T("Next track")).Button("hud.track.next", new UiRect(left + btn + 2 * s, 5 * s, btn, btn), ">", small, 4 * s))
                action = HudAction.NextTrack;
            var banRect = new UiRect(left + 2 * (btn + 2 * s), 5 * s, ThumbW * s, btn);
            var keepRect = new UiRect(banRect.Right + 2 * s, 5 * s, ThumbW * s, btn);
            if (ui.Named(Loc.F("Thumbs down: never play {0} again", title)).Button("hud.track.ban", banRect, "", small, 4 * s))
                _banAsk = title;
            DrawThumbUp(ui, banRect, ui.Hovered(banRect) ? Theme.Hostile : Theme.Text, down: true);
            bool kept = f.NowPlayingKept;
            // Once kept, the button still draws with a Good edge, but a click returns no action.
            if (ui.Named(kept ? Loc.F("Kept: {0}", title) : Loc.F("Thumbs up: keep {0}", title))
                    .Button("hud.track.keep", keepRect, "", small, 4 * s, edge: kept ? Theme.Good : null) && !kept)
                action = HudAction.KeepTrack;
            DrawThumbUp(ui, keepRect, kept ? Theme.Good : ui.Hovered(keepRect) ? Theme.Accent : Theme.Text);
            string shown = Fit(_tiny, title, titleEnd - titleX);
            float textX = titleX + ui.ShadowLabel(_tiny, titleX, textY, shown, Theme.Text);
            // the artist only when the whole title fits and there's still room after it
            if (artist.Length > 0 && shown == title && titleEnd - textX - _tiny.Measure("  ·  ") >= 40 * s)
            {
                textX += ui.ShadowLabel(_tiny, textX, textY, "  ·  ", Theme.Accent);
                ui.ShadowLabel(_tiny, textX, textY, Fit(_tiny, artist, titleEnd - textX), Theme.TextDim);
            }
            return action;
        }
        string no = Loc.T("No"), yes = Loc.T("Yes");
        float noW = small.Measure(no) + 14 * s, yesW = small.Measure(yes) + 14 * s;
        float y = 5 * s;
        // No sits flush right, and Yes sits 4px to its left; the question gets what remains.
        var noRect = new UiRect(right - noW, y, noW, btn);
        var yesRect = new UiRect(noRect.X - 4 * s - yesW, y, yesW, btn);
        if (ui.Named(Loc.F("No, keep playing {0}", title)).Button("hud.track.ban.no", noRect, no, small, 4 * s))
            _banAsk = null;
        if (ui.Named(Loc.F("Yes, never play {0} again", title)).Button("hud.track.ban.yes", yesRect, yes, small, 4 * s, edge: Theme.Hostile))
        {
            _banAsk = null;
            action = HudAction.BanTrack;
        }
        ui.ShadowLabel(_tiny, left, textY, Fit(_tiny, Loc.T("Never play this song again?"), yesRect.X - 8 * s - left), Theme.Warning);
        return action;
    }

    /// <summary>Cuts <paramref name="text"/> to fit <paramref name="width"/>, ending it in an ellipsis;
    /// results are memoised per thread by (font, text, whole-pixel width).</summary>
    internal static string Fit(UiFont font, string text, float width)
    {
        text ??= "";
        // Text that already fits comes back unchanged and is never memoised.
        if (font.Measure(text) <= width) return text;
        // Quantize to whole pixels for the table key and the measure below.
        int quantized = (int)MathF.Floor(width);
        var key = (font, text, quantized);
        if ((_fitMemo ??= new()).TryGetValue(key, out var cached)) return cached;
        // After a full clear of the cap, the previous generation still answers once.
        if (_fitMemoOld?.TryGetValue(key, out var recent) == true) return Remember(key, recent);
        // At least one character stays before the ellipsis. If even that is too wide, best stays
        // "" and an empty string is cached.
        int lo = 1, hi = text.Length - 1;
        var best = "";
        while (lo <= hi)
        {
            // The binary search relies on a longer prefix never measuring narrower.
            int mid = (lo + hi) / 2;
            // Text that cuts off before its end has to end in U+2026, never three dots
            var fitted = text[..mid].TrimEnd() + "…";
            // This compares against the floored width, so any width from 99.0 to 99.9 gives the
            // same cut as width 99 and shares its memo entry.
            if (font.Measure(fitted) <= quantized) { best = fitted; lo = mid + 1; }
            else                              hi = mid - 1;
        }
        // A fresh result, or one served from the old generation, always lands in the current memo.
        return Remember(key, best);
    }

    /// <summary>Stores a fitted string; a full memo becomes the old generation and the
    /// previous old one is cleared and reused.</summary>
    private static string Remember((UiFont, string, int) key, string fitted)
    {
        // Only Fit calls this, after it has created _fitMemo.
        var memo = _fitMemo!;
        // At the cap the full memo becomes the old generation, and the older one is cleared and
        // reused. This holds at most two tables and allocates nothing after the first swap.
        if (memo.Count >= FitMemoSize)
        {
            var reused = _fitMemoOld ?? new();
            _fitMemoOld = memo; // one-generation retention
            _fitMemo = reused;
            _fitMemo.Clear();
            memo = _fitMemo;
        }
        return memo[key] = fitted;
    }

    /// <summary>Upper-cases with a small memo: HUD labels are few and repeat every frame,
    /// so the dictionary plateaus; a freak burst just clears it.</summary>
    internal static string Upper(string text)
    {
        // A null text throws, because the dictionary rejects null keys.
        var memo = _upperMemo ??= new(StringComparer.Ordinal);
        if (memo.TryGetValue(text, out var up)) return up;
        // Past the cap everything is dropped; the labels seen each frame refill it straight away.
        if (memo.Count >= FitMemoSize) memo.Clear();
        return memo[text] = text.ToUpperInvariant();
    }

    /// <summary>The security band and its figure; pirate at or below the pirate line.</summary>
    internal static (string Label, string Figure, bool Pirate) SecurityReadout(double security, bool lawSpace)
    {
        // The 1e-9 slack lets a value meant to equal the line count as at or below it.
        bool law = security <= PirateLine + 1e-9;
        // In law space the split is at PirateLine; outside it, 0.2 (with the same slack) divides
        // Contested from Lawless.
        var label = lawSpace ? law ? "Patrolled" : "Secure" : security >= 0.2 - 1e-9 ? "Contested" : "Lawless";
        // Negative security reads 0.00, and the invariant culture keeps the dot; 0.456 reads
        // "0.46".
        var figure = Math.Max(0, security).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        return (label, figure, law);
    }

    /// <summary>The security figure's colour: hostile (lawless), warning (contested), good (law).</summary>
    private static uint SecurityColour(double security)
        => security >= 0.5 ? Theme.Good : security > 0 ? Theme.Warning : Theme.Hostile;

    /// <summary>Right to left: a count, its icon behind it. Returns the x the next group ends at.</summary>
    private float Counter(UiContext ui, float right, float y, int count, uint colour,
        Action<Vector2, float> icon)
    {
        float u = ui.Scale;
        string n = count.ToString();
        float nw = small.Measure(n);
        ui.Label(small, right - nw, y, n, colour);
        float r = 6 * u;
        icon(new Vector2(right - nw - 6 * u - r, y + small.LineHeight / 2), r);
        // For example, with u = 1 and a 10px count, the next group ends at right − 10 − 6 − 12 −
        // 14 = right − 42.
        return right - nw - 6 * u - 2 * r - 14 * u; // past the count, the icon and a 14px gap
    }

    /// <summary>The radar: you at the centre, north up, your detection range at the rim and a
    /// zoomable inner ring; rocks, wrecks, bodies, mission markers and contacts on it.</summary>
    private void DrawRadar(UiContext ui, HudFrame f)
    {
        float s = ui.Scale;
        float r = RadarRadius * s;
        // The scope hugs the right edge 16px in, and its top leaves room for the N label above it.
        var c = new Vector2(ui.Width - 16 * s - r, 48 * s + _tiny.LineHeight + r);
        var dl = ui.Draw;
        ui.Block(new UiRect(c.X - r, c.Y - r, 2 * r, 2 * r)); // the scope keeps the mouse
        dl.Circle(c, r, Theme.Rgba(6, 10, 18, 175));
        // Grid lines are at least 1px and whole pixels at any scale.
        float th = MathF.Max(1, MathF.Round(s));
        dl.Ring(c, r * 0.5f, th, Theme.Track);
        dl.Line(c - new Vector2(r, 0), c + new Vector2(r, 0), th, Theme.Track);
        dl.Line(c - new Vector2(0, r), c + new Vector2(0, r), th, Theme.Track);
        dl.Ring(c, r, 1.5f * s, Theme.PanelEdge);
        dl.Triangle(c + new Vector2(-4 * s, -r + 1), c + new Vector2(4 * s, -r + 1),
            c + new Vector2(0, -r + 8 * s), Theme.Accent);
        string n = Loc.T("N");
        ui.Label(_tiny, c.X - _tiny.Measure(n) / 2, c.Y - r - _tiny.LineHeight - 1 * s, n, Theme.Text);

        // The 1000 floor keeps a zero or missing detection range from collapsing the scale.
        double outer = Math.Max(f.DetectionRange, 1000);
        // The wheel over the scope zooms its inner ring; a manual zoom holds until reset.
        if (f.Zoom is { } zoom && Vector2.Distance(ui.Mouse, c) <= r && ui.Wheel != 0)
            zoom.Zoom(Math.Sign(ui.Wheel), f.ViewWidth, outer);
        // A manual zoom at or beyond the outer range puts the inner ring at exactly half the
        // range, so the rim is the range itself.
        bool manual = f.Zoom is { Auto: false };
        double inner = f.Zoom?.Inner(f.ViewWidth, outer) ?? f.RadarRange;
        bool edgeOn = manual && inner >= outer - 1e-6;  // zoomed all the way out
        // Otherwise the inner ring is held below the rim's reach: at most 0.999 of the range when
        // manual, 0.6 when automatic. With an outer range of 10000 and an automatic inner of 8000,
        // the span is 6000.
        double span = edgeOn ? outer / 2 : Math.Min(inner, manual ? outer * 0.999 : outer * 0.6);
        string lt = FormatDistance(edgeOn ? outer / 2 : span);
        ui.Label(_tiny, c.X - _tiny.Measure(lt) / 2, c.Y + r * 0.5f + 2 * s, lt, Theme.TextDim);
        string ot = FormatDistance(outer);
        ui.Label(_tiny, c.X - _tiny.Measure(ot) / 2, c.Y + r + 3 * s, ot, Theme.TextDim);
        // AUTO: lit while automatic, a click puts a manual zoom back to automatic.
        if (f.Zoom is { } rz)
        {
            string auto = Loc.T("AUTO");
            float aw = _tiny.Measure(auto);
            var ab = new UiRect(c.X - aw / 2 - 2 * s, c.Y + r * 0.5f + 2 * s + _tiny.LineHeight, aw + 4 * s, _tiny.LineHeight);
            ui.Label(_tiny, ab.X + 2 * s, ab.Y, auto, rz.Auto ? Theme.Accent : DrawList.WithAlpha(Theme.TextDim, 0.6f));
            // The click only resets a manual zoom; it does nothing while automatic.
            if (!rz.Auto && ui.MousePressed && ab.Contains(ui.Mouse)) rz.Reset();
        }

        DrawFilterStrip(ui, f, c, r);
        var fil = f.Filters is { Any: true } ft ? ft : null; // an empty selection = the unfiltered scope
        // Pixels per world unit, chosen so that span lands on the inner ring at half the radius.
        // The rim sits 5px inside the edge.
        float rim = r - 5 * s, ppm = r * 0.5f / (float)span;
        // A world point on the scope, north up; past the rim it sits on the rim, out of range.
        Vector2 PointOnCircle(Vec2 at, out bool inRange)
        {
            var d = at - f.Position;
            // World Y is up and screen Y is down, hence the negation.
            var v = new Vector2((float)d.X, -(float)d.Y) * ppm;
            inRange = v.Length() <= rim;
            // A zero offset is in range whenever rim ≥ 0, so Normalize only sees points off the
            // scope.
            return inRange ? c + v : c + Vector2.Normalize(v) * rim;
        }
        // The ping lives for 3 time units, growing from 4 to 34px and fading; at wt = 1.5 it is
        // 19px at half alpha.
        if (f.WatchPing is { } ping && ping.Item2 < 3)
        {
            var (ws, wt) = ping;
            dl.Ring(PointOnCircle(ws, out _), (4 + 10 * wt) * s, 1.5f * s, DrawList.WithAlpha(SensorMarks.Halo, 1 - wt / 3));
        }
        // Rocks: plain dots without a sensor band, scan marks with one; the locked rock on top.
        uint selRed = Theme.Rgba(150, 150, 150, 170);
        AsteroidView? locked = null;
        var rockI = fil?.RockChannel ?? false;
        // Empty rocks are skipped. The locked rock is held back and drawn after the others so it
        // sits on top.
        foreach (var e in f.Rocks) if (e.Tonnes > 0)
        {
            if (e.Id == f.RockTarget) locked = e;
            else { var p = PointOnCircle(e.Position, out var inRange);
                if (inRange)
                {
                    bool hi = rockI && fil!.Matches(e);
                    if (hi) dl.Ring(p, 4 * s, th, SensorMarks.Halo);
                    // Without a sensor band every rock is a plain grey dot. With one, rocks
                    // outside an active rock filter are dimmed to 0.55.
                    if (f.Band == default) dl.Circle(p, 1.3f * s, selRed);
                    else SensorMarks.Rock(dl, p, e, s, rockI && !hi ? 0.55f : 1);
                } }
        }
        // Wrecks appear only while the wreck filter is on.
        if (fil?.Wrecks == true) foreach (var e in f.Wrecks)
            if (PointOnCircle(e, out var inRange) is var p && inRange)
            { dl.Circle(p, 1.6f * s, So.Client.Mining.WreckReadouts.WreckColour); dl.Ring(p, 4 * s, th, SensorMarks.Halo); }
        if (locked is { } lk) // the one you asked for: the world's marker, same language
        {
            var p = PointOnCircle(lk.Position, out var lockIn);
            if (lockIn)
            {
                uint col = ScanText.OreColour(lk);
                dl.Circle(p, 2.3f * s, col);
                dl.Ring(p, 6 * s, 1.2f * s, col);
            }
        }
        foreach (var o in f.Bodies) // bodies: a dot off the scope, a disc grown from their true radius on it
        {
            var p = PointOnCircle(o.Position, out var inRange);
            uint colour = o.Kind == BodyKind.Planet ? Theme.Rgba(150, 148, 144, 190) : Theme.Rgba(60, 120, 180, 210);
            if (!inRange) dl.Circle(p, 3.5f * s, colour);
            else
            {
                // the true size while it's inside the scope's span, else a small floor; never past the rim.
                bool inSys = (o.Position - f.Position).Length <= span;
                // True size within the span, with a 3px floor otherwise. The disc is capped 2px
                // inside the scope's edge, and that cap is itself never under 3px.
                float rp = MathF.Min(MathF.Max(3 * s, inSys ? (float)o.Radius * ppm : 3 * s), MathF.Max(3 * s, r - 2 * s - Vector2.Distance(p, c)));
                dl.Circle(p, rp, colour);
                dl.Ring(p, rp, th, Theme.Rgba(160, 210, 250, 150));
            }
        }
        foreach (MissionMarker x in f.MissionMarks)
        {
            var p = PointOnCircle(x.Position, out var inRange);
            const float markerOutsideRim = 3; // an off-scope marker's pointer sits just past the rim
            // A marker dead centre has no bearing, so it falls back to pointing up.
            Vector2 d = p - c, unit = d.LengthSquared() > 1e-3f ? Vector2.Normalize(d) : -Vector2.UnitY;
            if (inRange)
            {
                if (fil?.Missions == true) dl.Ring(p, 7 * s, th, SensorMarks.Halo);
                MissionMarks.Draw(dl, p, 3.6f * s, x.Category, x.Urgent, f.Time, s);
                MissionMarks.Pointer(dl, p, 3.6f * s, s); // a mission always reads, whatever is filtered
            }
            else // off-scope: a pointer at its bearing, the marker just inside the rim
            {
                Vector2 tip = c + unit * (r + markerOutsideRim * s);
                So.UI.Icons.Arrowhead(dl, tip, 7 * s, MathF.Atan2(unit.Y, unit.X), MissionMarks.PointerColour);
                MissionMarks.Draw(dl, c + unit * (r - 8 * s), 3 * s, x.Category, x.Urgent, f.Time, s);
            }
        }
        // Contacts: hostile or neutral arrows (or their scan marks), dimmed off the scope.
        foreach (var x in f.Contacts) if ((x.Combat.Flags & ShipFlags.Missions) == 0)
        {
            var p = PointOnCircle(x.Position, out var inRange);
            uint colour = x.Hostile ? Theme.Hostile : Theme.Neutral;
            // Off the scope the contact keeps its colour but its alpha drops to 0x90.
            if (!inRange) colour = colour & 0x00FFFFFF | 0x90000000;
            if (f.Ghost?.Invoke(x) is { } ship)
            {
                var (ghost, rimmed) = ship;
                var g = PointOnCircle(ghost, out var gIn);
                if (x.Marks is { } m) SensorMarks.Contact(dl, g, x.Forward, 5 * s, m, s, f.Time, gIn ? 1 : 0.56f);
                else Arrow(dl, g, x.Forward, 5 * s, gIn ? colour : colour & 0x00FFFFFF | 0x90000000);
                // The normal glyph and the target ring are then skipped for that ship.
                if (rimmed) continue; // the ghost already names that ship; no double glyph
            }
            if (x.Marks is { } cm)
            {
                bool inFilter = fil?.ContactChannel == true && fil.Matches(cm);
                if (inFilter && inRange) dl.Ring(p, 10 * s, th, SensorMarks.Halo);
                // Alpha is 0.56 off the scope, multiplied by 0.7 when a contact filter is on and
                // this contact misses it.
                SensorMarks.Contact(dl, p, x.Forward, 5 * s, cm, s, f.Time, (inRange ? 1 : 0.56f) * (fil?.ContactChannel == true && !inFilter ? 0.7f : 1));
            }
            else Arrow(dl, p, x.Forward, 5 * s, colour);
            if (x.Id == f.Target) dl.Ring(p, 8 * s, 1.5f * s, x.Hostile ? Theme.Hostile : Theme.Warning);
        }
        // You, at the centre.
        Arrow(dl, c, f.Forward, 6.5f * s, Theme.Friendly);
    }

    /// <summary>The sensor filter toggles: an "x/y" slot button at the radar's lower left opens a
    /// column of one button per filter, lit when on; a new one can be turned on only while a slot is free.</summary>
    private void DrawFilterStrip(UiContext ui, HudFrame f, Vector2 c, float r)
    {
        // No slots means no filter button at all.
        var fil = f.Filters; if (fil is not { Slots: > 0 }) return;
        float s = ui.Scale;
        // The count is clamped so the button never reads more active filters than slots.
        string head = $"{Math.Min(fil.Active.Count, fil.Slots)}/{fil.Slots}";
        float hw = _tiny.Measure(head) + 10 * s, hh = _tiny.LineHeight + 4 * s;
        var top = new UiRect(c.X - r - hw - 4 * s, c.Y + r - hh, hw, hh);
        if (ui.Named(Loc.T("Scanner filters")).Button("hud.radar.filters", top, head, _tiny, 3 * s, edge: fil.Open || fil.Any ? Theme.Accent : null)) fil.Open = !fil.Open;
        if (!fil.Open) return;
        float w = 0; foreach (var (label, _) in f.FilterOptions) w = MathF.Max(w, _tiny.Measure(label));
        w += 14 * s;
        float x = top.X - w - 4 * s, y = c.Y - r, h = _tiny.LineHeight + 4 * s;
        var hint = Loc.T("Highlight (only what you already know)");
        // The hint is pulled left when needed so it never ends past the button's right edge.
        ui.ShadowLabel(_tiny, MathF.Min(x, top.Right - _tiny.Measure(hint)), y - h, hint, Theme.TextDim);
        int i = 0;
        foreach (var (label, fl) in f.FilterOptions)
        {
            if (y + h > ui.Height - 8 * s) return; // off the bottom: stop rather than draw where you can't click
            bool on = fil.Has(fl);
            if (ui.Button($"hud.radar.filter.{i++}",
                new UiRect(x, y, w, h - 2 * s), label, _tiny, 3 * s, enabled: on || fil.Active.Count < fil.Slots, edge: on ? Theme.Accent : null)) fil.Toggle(fl);
            y += h;
        }
    }
}
