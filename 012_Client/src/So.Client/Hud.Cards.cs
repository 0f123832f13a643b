/*
 * Draws the heads-up cards for a selected ship and for a planet, moon or station, and reports the
 * button clicked that frame as a HudAction. Each card first adds up its height from the rows it
 * will show, gets a rect from CardRect, then draws from the top down while advancing a running y.
 * Its buttons are placed upward from the bottom row, so optional rows stack above Next target or
 * Land. Drawing and click handling share one pass: the first clicked button returns at once, and
 * controls after it are not drawn that frame. Some clicks also set PickedAbandon or HackBody,
 * which the caller reads alongside the returned action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using So.ClientCore;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Net;
using So.Sim.Social;
using So.Sim.World;
using So.Contracts;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

/// <summary>The heads-up display: its readouts, and the cards for a selected ship or body.</summary>
internal sealed partial class Hud
{
    /// <summary>
    /// Draws the own-ship status and, when a target is named, a read-only ship card built from the
    /// target name and combat view.
    /// </summary>
    public void DrawCombat(
        UiContext ui,
        So.Sim.Combat.Defenses own,
        DefenseStats stats,
        ShipFlags flags,
        string? protectedBy,
        string? targetName,
        CombatView target,
        double targetDistance
    )
    {
        DrawStatus(ui, own, stats, flags, protectedBy, 1);
        // With withActions false, DrawShipCard draws no buttons and always returns None, so its
        // result is ignored here.
        if (targetName != null)
        {
            DrawShipCard(
                ui,
                new HudContact(0, targetName, default, default, target, true, null),
                targetDistance,
                withActions: false
            );
        }
    }

    /// <summary>
    /// Returns the action of the clicked button, else None. The height summed before drawing must
    /// match the rows drawn after it, so a new row needs adding in both places.
    /// </summary>
    private HudAction DrawShipCard(
        UiContext ui,
        HudContact t,
        double distance,
        bool withActions,
        BoardingCard? board = null,
        string? boardLine = null,
        uint abandonPick = 0,
        bool bars = true,
        IReadOnlyList<string>? scan = null,
        double? scanProgress = null,
        bool canScan = false,
        bool canLock = false,
        // An Intrusion Suite is fitted: the intrusion buttons show.
        bool canIntrude = false,
        // A field that changes what working against this ship does, worded whatever the source:
        // "No fire while on policy", "Reinforcement alerted", "disarmed". Already translated.
        string? caution = null,
        bool canHose = false,
        // This ship has already been scanned: the button reads Scan again.
        bool scanned = false
    )
    {
        float s = ui.Scale; // HUD sizes are authored at scale 1
        float pad = 10 * s;
        float thumb = 52 * s;
        float rowH = MathF.Round(_tiny.LineHeight + 3 * s);
        // The wrap width is the 300-unit card less padding, thumbnail and gap. At scale 1 that is
        // 300 − 20 − 52 − 10 = 218.
        List<string> notes = caution == null ? new() : _tiny.Wrap(caution, 300 * s - pad * 2 - thumb - 10 * s);
        if (t.Abandoned > 0)
        {
            notes.AddRange(_tiny.Wrap(GameClient.AbandonedLine(t.Abandoned), 300 * s - pad * 2 - thumb - 10 * s));
        }
        // With no actions the button height is zero, so every button row below adds nothing to the
        // height.
        float btnH = withActions ? MathF.Round(small.LineHeight + 10 * s) : 0;
        float rowSmall = small.LineHeight + 7 * s;
        // A destroyed or disabled ship dims its state text and gets no Hose fuel button.
        bool gone = (t.Combat.Flags & (ShipFlags.Destroyed | ShipFlags.Disabled)) != 0;
        uint chip = t.Hostile ? Theme.Hostile : Theme.Warning;
        // The boarding panel shows only for a ship that is disabled but not destroyed, and only
        // when the boarding data is for this ship's id.
        bool boarding = withActions && t.Combat is { Flags: var sf } &&
            (sf & ShipFlags.Destroyed) == 0 && (sf & ShipFlags.Disabled) != 0 && board?.TargetShipId == t.Id;
        // With the fleet full, the ships that could be abandoned to make room are listed.
        int pickRows = boarding && board is { FleetFull: true, Active: false } && board.AbandonChoices is { Length: > 0 }
            ? board.AbandonChoices.Length + 1 : 0; // the rows, plus their one line of explanation
        // Reserves two rows of buttons for the 2×2 odds grid, the status line, the result line and
        // any abandon rows.
        float boardPanel = boarding ? 2 * (btnH + 6 * s) + (2 + pickRows) * (_tiny.LineHeight + 4 * s) : 0;
        bool reporting = withActions && t.Pilot != null;
        float reportRow = reporting ? btnH + 6 * s : 0;
        float claimRow = withActions && t.Abandoned > 0 ? btnH + 6 * s : 0;
        // Claim is folded into reportRow, so Report and Hose sit above the Claim row and Scan sits
        // above both.
        reportRow += claimRow;
        // Counts every extra text row: the scan lines, the progress line and the wrapped cautions.
        int infoRows = (scan != null ? scan.Count : 0) + (scanProgress != null ? 1 : 0) + notes.Count;
        float scanRow = withActions && (canScan || canIntrude) ? btnH + 6 * s : 0;
        float intrudeRow = withActions && canIntrude ? btnH + 6 * s : 0;
        // The text column is at least as tall as the thumbnail. Three meter rows show with bars,
        // and one hint row without them.
        float h = pad * 2 + MathF.Max(thumb, rowSmall + rowH * (bars ? 3 : 1) + rowH * infoRows)
            + (withActions ? 10 * s + btnH : 0) + boardPanel + reportRow + scanRow + intrudeRow;
        UiRect r = CardRect(ui, h);
        ui.Panel(r, 5 * s);

        // The rendered portrait when the sim could send one, else the cover art of the ship's
        // class, else a generic silhouette.
        UiRect thumbRect = new(r.X + pad, r.Y + pad, thumb, thumb);
        ui.Draw.RoundRect(thumbRect, 4 * s, Theme.Rgba(4, 8, 14, 200));
        ui.Draw.RoundBorder(thumbRect, 4 * s, 1, Theme.ButtonEdge);
        // The portrait takes precedence, then class cover art, and the silhouette only when the
        // cover cannot be drawn.
        string? face = t.PilotFace;
        if (face != null)
        {
            PilotPortraits.Draw(ui.Draw, face, t.PilotLook, thumbRect, 4 * s);
        }
        else if (!ArtImages.Cover(ui.Draw, "portraits", t.Portrait, thumbRect, 256, 4 * s))
        {
            ShipSilhouette(ui.Draw, new Vector2(thumbRect.X + thumbRect.W / 2, thumbRect.Y + thumbRect.H / 2),
                thumb * 0.78f, chip);
        }
        float x = thumbRect.Right + 10 * s;
        float y = r.Y + pad;
        // The name, its state, whether it came back and its combat grade; the distance at the right.
        string state = (t.Combat.Flags & ShipFlags.Destroyed) != 0 ? Loc.T("DESTROYED")
            : (t.Combat.Flags & ShipFlags.Disabled) != 0 ? Loc.T("DISABLED")
            : t.Hostile ? Loc.T("HOSTILE") : Loc.T("NEUTRAL");
        string? returned = t.Returned ? "  ·  " + Loc.T("RETURNED") : null;
        // A grade of zero or less shows nothing. A grade of 3 or more is drawn in the hostile
        // colour.
        string? grade = t.Grade > 0 ? "  ·  " + Loc.T(CombatGrades.NameOf(t.Grade)).ToUpperInvariant() : null;
        string dist = FormatDistance(distance);
        float distW = _tiny.Measure(dist);
        float tail = small.Measure("  ·  ") + small.Measure(state) + (returned == null ? 0 : small.Measure(returned))
            + (grade == null ? 0 : small.Measure(grade));
        // The name gets whatever width is left after the distance and the state, returned and
        // grade tail, but never less than 40·s; Fit trims it to that. Each Label call returns its
        // width, which advances hx.
        float nameW = MathF.Max(40 * s, r.Right - pad - distW - 8 * s - x - tail);
        float hx = x + ui.Label(small, x, y, Fit(small, Upper(t.Name), nameW), Theme.Text);
        hx += ui.Label(small, hx, y, "  ·  ", Theme.Accent);
        hx += ui.Label(small, hx, y, state, gone ? Theme.TextDim : chip);
        if (returned != null)
        {
            hx += ui.Label(small, hx, y, returned, Theme.Warning);
        }
        if (grade != null)
        {
            ui.Label(small, hx, y, grade, t.Grade >= 3 ? Theme.Hostile : Theme.TextDim);
        }
        ui.Label(_tiny, r.Right - pad - distW, y + 2 * s, dist, Theme.Text);
        ui.Draw.Rect(new UiRect(x, y + small.LineHeight + 3 * s, r.Right - pad - x, 1), Theme.Track);
        y += rowSmall;
        foreach (string line in notes) { ui.Label(_tiny, x, y + (rowH - _tiny.LineHeight) / 2, line, Theme.Warning); y += rowH; }

        float labelW = 52 * s, pctW = 34 * s;
        // Captures y and moves it down one row per call. Share is a byte out of 255, so 128 reads
        // 128·100/255 = 50% in integer division.
        void Row(string label, byte share, uint fill)
        {
            ui.Label(_tiny, x, y + (rowH - _tiny.LineHeight) / 2, Loc.T(label), Theme.TextDim);
            ui.Meter(new UiRect(x + labelW, MathF.Round(y + rowH / 2 - 2.5f * s),
                r.Right - pad - pctW - x - labelW, MathF.Max(3, MathF.Round(5 * s))), share / 255.0, fill);
            string pct = $"{share * 100 / 255}%";
            ui.Label(_tiny, r.Right - pad - _tiny.Measure(pct), y + (rowH - _tiny.LineHeight) / 2, pct,
                Theme.Text);
            y += rowH;
        }
        if (bars)
        {
            Row("SHIELD", t.Combat.Shield, Theme.Shield);
            Row("ARMOUR", t.Combat.Armour, Theme.Armour);
            Row("HULL", t.Combat.Hull, Theme.Hostile);
        }
        else
        {
            ui.Label(_tiny, x, y + (rowH - _tiny.LineHeight) / 2, Fit(_tiny,
                Loc.T("Ship Scanning shows its shields, armour and hull"), r.Right - pad - x), Theme.TextDim);
            y += rowH;
        }
        if (scanProgress != null)
        {
            // scanProgress runs from 0 to 1 and is shown as a whole percent.
            ui.Label(_tiny, x, y + (rowH - _tiny.LineHeight) / 2,
                Loc.F("Scanning… {0:0}%", scanProgress.Value * 100), Theme.Accent);
            y += rowH;
        }
        if (scan != null)
        {
            foreach (string line in scan)
            {
                ui.Label(_tiny, x, y + (rowH - _tiny.LineHeight) / 2, Fit(_tiny, line, r.Right - pad - x),
                    Theme.Text);
                y += rowH;
            }
        }

        // A card without actions stops here, before any button is laid out.
        if (!withActions)
        {
            return HudAction.None;
        }
        // Two button columns with a 10·s gap. actTop is the bottom row, holding Next target and
        // Disengage.
        float halfW = (r.W - pad * 2 - 10 * s) / 2;
        float actTop = r.Bottom - pad - btnH;
        if (boarding && board is { } bc)
        {
            float ox = r.X + pad;
            // The boarding panel starts below whichever is lower, the text rows or the thumbnail.
            float oy = MathF.Max(y, thumbRect.Bottom) + 4 * s;
            // Why nothing can be done, else a caution, else how far the action under way has got.
            string status = !bc.Active
                ? bc.Blocked
                    != BoardBlockCode.None
                        ? GameClient.BlockText(bc.Blocked)
                        : bc is { FleetFull: true, AbandonChoices: { Length: 0 } }
                        ? GameClient.BlockText(BoardBlockCode.NoSpace)
                        : !bc.CapturedBefore
                        ? bc.Attempts <= 0
                            ? Loc.T("Boarding counts as an attack.")
                            : bc.Attempts != 1
                            ? Loc.F("{0} attempts so far: each raises the risk.", bc.Attempts)
                            : Loc.F("{0} attempt so far: each raises the risk.", bc.Attempts)
                        : Loc.T("Captured before: Capture 0%, and any take destroys it.")
                : Loc.F(
                    "{0}: {1:0.0} / {2:0} s  ·  stay alongside",
                    GameClient.ActionText(bc.ActiveAction),
                    bc.Done / 30.0,
                    bc.Needed / 30.0
                );
            // The warning colour is used only when the panel is idle and blocked.
            ui.Label(_tiny, ox, oy, status, bc.Blocked != BoardBlockCode.None && !bc.Active ? Theme.Warning
                : Theme.TextDim);
            if (bc.Active)
            {
                // The progress meter reads zero when Needed is zero, so nothing divides by zero.
                ui.Meter(new UiRect(ox, oy + _tiny.LineHeight + 1 * s, r.W - pad * 2, MathF.Max(3, MathF.Round(4 * s))),
                    bc.Needed > 0 ? (double)bc.Done / bc.Needed : 0, Theme.Accent);
            }
            // Both the status line and the result line are always stepped over, even when empty,
            // as counted in boardPanel.
            oy += _tiny.LineHeight + 4 * s;
            // The result of the last action, if any.
            if (boardLine != null && boardLine.Length > 0)
            {
                ui.Label(_tiny, ox, oy, boardLine, Theme.Text);
            }
            oy += _tiny.LineHeight + 4 * s;
            if (pickRows > 0)
            {
                ui.Label(_tiny, ox, oy, GameClient.AbandonHeader, Theme.Warning);
                oy += _tiny.LineHeight + 4 * s;
                // Each choice is a click area. Clicking it records the fleet id in PickedAbandon
                // and returns AbandonPick. The current pick is tinted and prefixed with "> ".
                foreach (AbandonChoiceInfo choice in bc.AbandonChoices)
                {
                    UiRect picked = new(ox, oy - 1 * s, r.W - pad * 2, _tiny.LineHeight + 2 * s);
                    bool chosen = choice.FleetId == abandonPick;
                    if (chosen)
                    {
                        ui.Draw.RoundRect(picked, 2 * s, Theme.Rgba(200, 60, 40, 70));
                    }
                    string text = Fit(_tiny, (chosen ? "> " : "") + GameClient.AbandonRowText(choice),
                        r.W - pad * 2 - 8 * s);
                    ui.Label(_tiny, ox + 4 * s, oy, text, choice.Bound ? Theme.Warning : Theme.Text);
                    if (ui.Named(Loc.T("Pick this ship to abandon")).ClickArea($"card-abandon-{choice.FleetId}", picked))
                    {
                        PickedAbandon = choice.FleetId;
                        return HudAction.AbandonPick;
                    }
                    oy += _tiny.LineHeight + 4 * s;
                }
            }
            // The returned action follows the slot index, not o.Action, so the odds must arrive in
            // fuel, cargo, money, capture order.
            HudAction[] acts = [HudAction.BoardFuel, HudAction.BoardCargo, HudAction.BoardMoney, HudAction.BoardCapture];
            for (int i = 0; i < 4 && i < bc.Odds.Length; i++)
            {
                BoardOddsInfo o = bc.Odds[i];
                // Slots 0 and 1 fill the top row, left then right, and slots 2 and 3 fill the row
                // below.
                UiRect slot = new(ox + (i % 2) * (halfW + 10 * s), oy + (i / 2) * (btnH + 6 * s), halfW, btnH);
                string label = $"{GameClient.ActionText(o.Action)} {o.Percent}%";
                // The slot of the running action becomes Cancel.
                if (bc.Active && bc.ActiveAction == o.Action)
                {
                    if (ui.Button($"card-board-{i}", slot, Loc.T("Cancel"), small, 4 * s, edge: Theme.Warning))
                    {
                        return HudAction.BoardCancel;
                    }
                }
                else if (ui.Button($"card-board-{i}", slot, label, small,
                             4 * s, !bc.Active && bc.Blocked == BoardBlockCode.None
                                 && (o.Action != BoardActionCode.Capture || GameClient.CaptureReady(bc, abandonPick)),
                             o.Action == BoardActionCode.Capture ? Theme.Hostile : Theme.Accent))
                {
                    return acts[i];
                }
            }
        }
        // Scan sits in the left column above the report and claim rows. It is disabled while a
        // scan is still in progress.
        if (canScan && ui.Named(Loc.T("Scan this ship")).Button("card-scan", new UiRect(r.X + pad, actTop - reportRow - scanRow, halfW,
                btnH), scanned ? Loc.T("Scan again") : Loc.T("Scan"), small, 4 * s, edge: null,
                enabled: scanProgress == null))
        {
            return HudAction.ScanShip;
        }
        // Lock is drawn only beside Scan, in the right column of the same row.
        if (canLock && canScan && ui.Named(Loc.T("Lock or unlock this ship as an extra target")).Button("card-lock",
                new UiRect(r.X + pad + halfW + 10 * s, actTop - reportRow - scanRow, halfW, btnH), Loc.T("Lock"), small, 4 * s))
        {
            return HudAction.Lock;
        }
        // The intrusion, then the system it is set on, side by side on their own row above Scan.
        if (canIntrude && ui.Named(Loc.T("Run the Intrusion Suite on this ship: one of its systems offline, if your "
                                           + "strength beats its security"))
                .Button("card-intrude", new UiRect(r.X + pad, actTop - reportRow - scanRow - intrudeRow, halfW, btnH),
                    _intrudeLabel?.Invoke(t.Id) ?? Loc.T("Intrude"), small, 4 * s, edge: Theme.Hostile))
        {
            return HudAction.Intrude;
        }
        // The system-pick button appears only when a pick label has been supplied.
        if (canIntrude && _hackPickLabel is { } pick
            && ui.Named(Loc.T("The system your next intrusion takes offline")).Button("card-hackpick",
                new UiRect(r.X + pad + halfW + 10 * s, actTop - reportRow - scanRow - intrudeRow, halfW, btnH),
                pick, small, 4 * s))
        {
            return HudAction.HackPick;
        }
        // Next target is always drawn, in the bottom-left slot.
        if (ui.Button("card-next",
            new UiRect(r.X + pad, actTop, halfW, btnH), Loc.F("Next target ({0})", KeyBindings.Key(GameAction.NextTarget)), small, 4 * s))
        {
            return HudAction.NextTarget;
        }
        // Hose needs a piloted ship (the reporting flag), hose capability and a ship not destroyed
        // or disabled. It shares the left column of the Report row.
        if (reporting && canHose && !gone
            && ui.Named(Loc.T("Pump one jump of fuel into this ship through your hose (within 300 m, 20 m/s)"))
                .Button("card-hose", new UiRect(r.X + pad, actTop - reportRow, halfW, btnH), Loc.T("Hose fuel"), small,
                    4 * s, edge: Theme.Good))
        {
            return HudAction.HoseFuel;
        }
        // Directly above Next target; only within 2 km.
        if (claimRow > 0 && ui.Named(Loc.T("Claim this abandoned ship: it becomes yours as it stands (within 2 km)"))
                .Button("card-claim", new UiRect(r.X + pad, actTop - claimRow, halfW, btnH), Loc.T("Claim"), small,
                    4 * s, edge: Theme.Good, enabled: distance <= 2000))
        {
            return HudAction.ClaimShip;
        }
        if (reporting && ui.Button("card-report",
                new UiRect(r.X + pad + halfW + 10 * s, actTop - reportRow, halfW, btnH), Loc.T("Report pilot"),
                small, 4 * s))
        {
            return HudAction.Report;
        }
        // Disengage always occupies the bottom-right slot.
        if (ui.Button("card-disengage", new UiRect(r.X + pad + halfW + 10 * s, actTop, halfW, btnH),
                Loc.T("Disengage"), small, 4 * s, edge: Theme.Hostile))
        {
            return HudAction.Disengage;
        }
        return HudAction.None;
    }

    /// <summary>The card for a planet, moon or station: what lies there and what the approach is
    /// doing, plus the actions it allows. Land is enabled only while the body is dockable.</summary>
    private HudAction DrawBodyCard(UiContext ui, HudFrame f, Body b)
    {
        float s = ui.Scale;
        float pad = 10 * s, thumb = 52 * s;
        float btnH = MathF.Round(small.LineHeight + 10 * s), rowSmall = small.LineHeight + 7 * s;
        // The body's extra lines come from the frame's delegate by body id, each wrapped at its
        // separators to the text column width.
        List<string> lines =
        [
            .. (f.BodyLines?.Invoke(b.Id) ?? []).SelectMany(l => WrapAtSeparators(_tiny, l,
                300 * s - pad * 2 - thumb - 10 * s)),
        ];
        // A hack row is reserved when either station action is available. A missing button leaves
        // its half of the row empty.
        float hackRow = f.CanHackStation || f.CanForge ? btnH + 6 * s : 0;
        // The tiny rows are the "what" line plus each extra line.
        float h = pad * 2 + MathF.Max(thumb, rowSmall + small.LineHeight + (_tiny.LineHeight + 2 * s) * (1 + lines.Count))
            + 10 * s + btnH + hackRow;
        UiRect r = CardRect(ui, h);
        ui.Panel(r, 5 * s);

        UiRect thumbRect = new(r.X + pad, r.Y + pad, thumb, thumb);
        // The thumbnail radius is 0.44 of its box, which leaves room for the outer ring drawn 4
        // units beyond it.
        BodyThumb(ui.Draw, new Vector2(thumbRect.X + thumbRect.W / 2, thumbRect.Y + thumbRect.H / 2),
            thumb * 0.44f, b.Kind);

        float x = thumbRect.Right + 10 * s, y = r.Y + pad;
        // Any kind other than moon or station is labelled a planet.
        string kind = b.Kind switch { BodyKind.Moon => Loc.T("MOON"), BodyKind.Station => Loc.T("STATION"), _ => Loc.T("PLANET") };
        string zone = b.KeepOut > 0 ? Loc.T("PROTECTED") : Loc.T("OPEN SPACE");
        float hx = x + ui.Label(small, x, y, kind, Theme.Text);
        hx += ui.Label(small, hx, y, "  ·  ", Theme.Accent);
        ui.Label(small, hx, y, zone, b.KeepOut > 0 ? Theme.Good : Theme.Warning);
        ui.Draw.Rect(new UiRect(x, y + small.LineHeight + 3 * s, r.Right - pad - x, 1), Theme.Track);
        y += rowSmall;
        // Within the body's radius, the ship reads as overhead.
        Vec2 fromIt = f.Position - b.Position;
        // Measured from the body's centre, so anywhere inside its radius counts as overhead.
        bool overhead = fromIt.Length <= b.Radius;
        // Takes the first named place in this sector tied to this body's name. Entries with an
        // empty body name never match.
        NamedPlace? namedAt = NamedPlaces.All.FirstOrDefault(p => p.System == f.Sector && p.Body.Length > 0 && p.Body == b.Name);
        string where = namedAt == null ? BodyShown(b.Name) : BodyShown(b.Name) + "  ·  " + Loc.F("also called {0}", namedAt.Nickname);
        if (f.Sector == "Sol" && b.Name == "Io")
        {
            where += " " + "·  " + Loc.T("the Io Penal Works (the Kiln) below");
        }
        ui.Label(small, x, y, $"{where}  ·  {(overhead ? Loc.T("overhead") : FormatDistance(Distance(f.Position, b)))}",
            Theme.Text);
        // Only the first matching case shows: dockable, then too fast, then scenic, then no
        // landing for non-stations, then no docking, then protected. The open-space default comes
        // last.
        string what = f.Dockable is { } d && d.Id == b.Id
            ? Loc.T("Ready to land: port with trade, ship, jobs")
            : f.TooFast is { } fast && fast.Id == b.Id
                ? Loc.F("Slow below {0:0} m/s to land", 30.0)
                : b.Landing == LandingClass.Scenic
                    ? Loc.T("Scenic world · survey and sampling from orbit · no port")
                : b.Landing == LandingClass.NoLanding && b.Kind != BodyKind.Station
                    ? Loc.T("No landing · orbit only: scan, sample, skim")
                : b.NoDock
                    ? Loc.T("Restricted · Compact Penal Board · no docking")
                : b.KeepOut > 0
                    ? Loc.T("No-weapons zone · land from overhead")
                    : Loc.F("Land from overhead below {0:0} m/s", 30.0);
        ui.Label(_tiny, x, y + small.LineHeight + 2 * s, what, Theme.TextDim);
        for (int i = 0; i < lines.Count; i++)
        {
            // The extra lines start one row below the "what" line.
            ui.Label(_tiny, x, y + small.LineHeight + 2 * s + (i + 1) * (_tiny.LineHeight + 2 * s), lines[i], Theme.TextDim);
        }

        float halfW = (r.W - pad * 2 - 10 * s) / 2;
        float btnY = r.Bottom - pad - btnH;
        // Uses the same test as the "Ready to land" text, so the button and the text agree.
        bool canLand = f.Dockable is { } dk && dk.Id == b.Id;
        if (hackRow > 0)
        {
            // Above Land and Target, never instead of them.
            float hackY = btnY - hackRow;
            if (f.CanHackStation && ui.Named(Loc.T("Station Intrusion: read its storage and departures; at rank 2, "
                    + "silence its guns (an attack)"))
                    .Button("card-hackstation", new UiRect(r.X + pad, hackY, halfW, btnH), Loc.T("Hack station"), small,
                        4 * s, edge: Theme.Hostile))
            {
                // HackBody is set before returning, so the caller knows which body the action
                // applies to.
                HackBody = b.Id;
                return HudAction.HackStation;
            }
            if (f.CanForge && ui.Named(Loc.T("Forged Clearance: a forged berth where this dock refuses you, "
                    + "services only"))
                    .Button("card-forge", new UiRect(r.X + pad + halfW + 10 * s, hackY, halfW, btnH), Loc.T("Forge berth"), small,
                        4 * s, edge: Theme.Hostile))
            {
                HackBody = b.Id;
                return HudAction.ForgeBerth;
            }
        }
        // Land is enabled only when this exact body is the frame's dockable one.
        if (ui.Button("card-land", new UiRect(r.X + pad, btnY, halfW, btnH), Loc.F("Land ({0})", KeyBindings.Key(GameAction.Interact)), small,
                4 * s, enabled: canLand))
        {
            return HudAction.Land;
        }
        // Target ship is enabled only in combat with at least one contact.
        if (ui.Button("card-target", new UiRect(r.X + pad + halfW + 10 * s, btnY, halfW, btnH),
                Loc.F("Target ship ({0})", KeyBindings.Key(GameAction.NextTarget)), small,
                4 * s, enabled: f.Combat && f.Contacts.Count > 0))
        {
            return HudAction.NextTarget;
        }
        return HudAction.None;
    }

    /// <summary>
    /// Draws a small symbolic body: a flat disc coloured by kind, then shading, a rim and an outer
    /// ring.
    /// </summary>
    private static void BodyThumb(DrawList d, Vector2 c, float r, BodyKind kind)
    {
        uint fill = kind switch { BodyKind.Moon => MoonFill, BodyKind.Station => StationFill, _ => PlanetFill };
        d.Circle(c, r, fill);
        /* A shaded half and a lit rim, so a thumbnail reads as a body rather than a disc; only a
           planet gets land masses. */
        d.ArcBetween(c, r * 0.82f, MathF.PI / 20, 0.95f * MathF.PI, r * 0.36f, Theme.Rgba(4, 8, 16, 110));
        d.ArcBetween(c, r - 1, MathF.PI * 1.05f, 1.8f * MathF.PI, 2, Theme.Rgba(190, 230, 255, 200));
        if (kind == BodyKind.Planet)
        {
            d.ConvexFill([c + new Vector2(-r * 0.4f, -r * 0.3f), c + new Vector2(r * 0.05f, -r * 0.5f),
                c + new Vector2(r * 0.15f, -r * 0.05f), c + new Vector2(-r * 0.25f, r * 0.15f)], Theme.Rgba(70, 130, 90, 170));
            d.ConvexFill([c + new Vector2(r * 0.25f, r * 0.1f), c + new Vector2(r * 0.55f, r * 0.15f),
                c + new Vector2(r * 0.4f, r * 0.45f)], Theme.Rgba(70, 130, 90, 150));
        }
        // The ring is drawn 4 units outside the disc, so it reads as a marker around the body.
        d.Ring(c, r + 4, 1.2f, AccentAt(110));
    }
}
