/*
 * Draws the crew screen inside a given rectangle each frame and turns button presses into crew
 * commands. The outer Draw reads the client's crew view and last receipt, passes them to the inner
 * Draw, and sends whatever command comes back. It remembers that command's id so a later refusal
 * of it can be shown in the footer. The inner Draw lays out a summary row, three tab buttons, a
 * card grid on the left and a detail sheet on the right; MemberSheet and CandidateSheet build the
 * sheets from Head and Block. The open tab, scroll position, selected key and armed confirmation
 * persist in instance fields between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>All the crew screens in one tabbed panel (roster, hiring board, offers).</summary>
internal sealed class CrewPanel
{
    /// <summary>
    /// Which list the panel shows: Roster lists v.Members, Hiring lists the port's v.Board, and
    /// Offers lists v.Offers.
    /// </summary>
    public enum Section { Roster, Hiring, Offers }

    public Section Showing { get; private set; } = Section.Roster;
    /// <summary>
    /// Scroll offset handed to CrewCard.Grid; after each frame's grid is drawn it is clamped to the
    /// maximum the grid reports.
    /// </summary>
    private int _scroll;
    private string _selected = "";
    /// <summary>
    /// Key of the member whose confirm-guarded button is armed, or "" for none; it is a single
    /// string, so at most one member is armed at a time.
    /// </summary>
    private string _voidAsk = "";
    private Guid _last = Guid.Empty;   // command id of the last crew command we sent

    public void Show(Section section)
    {
        // Picking the tab already open keeps its scroll and selection; switching resets both, and
        // the empty selection then falls back to the new list's first card.
        if (section == Showing) return;
        Showing = section;
        _scroll = 0;
        _selected = "";
    }

    /// <summary>The member or candidate the panel has open right now, or "" for none.</summary>
    public void Select(string key) => _selected = key;
    public string Selected => _selected;

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
                     GameClient online, UiRect area)
    {
        var receipt = online.LastReceipt;
        // A refusal shows only while the newest receipt answers this panel's own last command and
        // was not accepted; its first reason parameter, or "" if there is none, goes to
        // CrewTexts.Refusal.
        string refusal = _last != Guid.Empty && receipt != null && receipt.CommandId == _last && !receipt.Accepted
            ? CrewTexts.Refusal(receipt.ReasonParams.FirstOrDefault() ?? "") : "";
        // The bar hint is on only when the client reports a bar whose kind is anything but Lounge;
        // a null Bar gives false.
        var ask = Draw(ui, title, body, small, online.Crew, area, refusal, online.Bar is { Kind: not BarKindCode.Lounge });
        // At most one command is sent per frame, and its returned id replaces _last, which hides
        // any earlier refusal until a receipt for the new command arrives.
        if (ask is { } c) _last = online.CrewAction(c.Kind, c.Key, "", c.Flag);
    }

    /// <summary>What the panel wants the client to send.</summary>
    internal readonly record struct Command(CrewCommandCode Kind, string Key = "", bool Flag = false);

    /// <summary>
    /// Layout and input pass for a given crew view, with no client needed; returns the command
    /// pressed this frame, or null if none was.
    /// </summary>
    internal Command? Draw(UiContext ui, UiFont title, UiFont body, UiFont small, Contracts.CrewView v,
                           UiRect area, string refusal = "", bool bar = false)
    {
        float sc = ui.Scale;
        // All sizes are design pixels times ui.Scale, so with Scale 1.5 the 18 px padding becomes
        // 27.
        float pad = 18f * sc;
        float x = area.X + pad;
        float w = area.W - pad * 2f;
        float y = area.Y + 4f * sc;
        float bottom = area.Bottom - pad;

        // A null view means no crew data is available yet, so only the waiting label is drawn.
        if (v == null)
        {
            ui.Label(body, x, y, Loc.T("Reading the roster..."), Theme.TextDim);
            return null;
        }
        Command? asked = null;
        long now = v.NowUnixSeconds;
        // Members aboard count against Seats, while those ashore or training both count against
        // the Reserve limit.
        int aboard = v.Members.Count(m => m.Status == "aboard");
        int reserve = v.Members.Count(m => m.Status is "ashore" or "training");

        // ---- the bottom line: who is, and who is waiting ----
        string line = v.Berths > 0
            ? Loc.F("Seats {0} of {1} (hull {2}, cabins {3})  ·  reserve {4} of {5}",
                    aboard, v.Seats, v.HullSeats, v.CabinsForCrew ? v.Berths : 0, reserve, v.Reserve)
            : Loc.F("Seats {0} of {1}  ·  reserve {2} of {3}", aboard, v.Seats, reserve, v.Reserve);
        // Sickbay beds are appended to the summary only when the ship has some.
        if (v.Beds > 0)
            line = Loc.F("{0}  ·  sickbay beds {1}", line, v.Beds);
        // Row height is 24 px scaled or the small font's line height plus 8, whichever is larger;
        // at Scale 1 with a 20 px line height that gives 28.
        float rowH = Math.Max(24f * sc, small.LineHeight + 8f * sc);
        string medical = v.Medical > 0 ? CrewTexts.Medical(v.Medical) : "";
        // The cabin switch appears only while docked on a ship that has berths.
        float switchW = v.Docked && v.Berths > 0 ? 190f * sc : 0f;
        // The summary text is fitted into the width left after reserving room at the right for the
        // medical label (plus a 12 px gap) and the switch (plus 8).
        float right = x + w - (medical.Length > 0 ? small.Measure(medical.AsSpan()) + 12f * sc : 0f)
            - (switchW > 0f ? switchW + 8f * sc : 0f);
        ui.Label(small, x, y + (rowH - small.LineHeight) / 2f, Hud.Fit(small, line, right - x),
                 Theme.Text);
        if (switchW > 0f)
        {
            string switchLabel = v.CabinsForCrew ? Loc.T("Cabins: crew seats") : Loc.T("Cabins: passengers");
            // The switch asks for the opposite of the current cabin use: while CabinsForCrew is
            // true it sends Seats with Flag false.
            if (ui.Named(Loc.T("Switch the cabins between crew seats and passengers"))
                  .Button("crew.seats", new UiRect(right, y, switchW, rowH), switchLabel, small, 4f * sc, true))
                asked = new Command(CrewCommandCode.Seats, "", !v.CabinsForCrew);
        }
        // The medical label is right-aligned to the inner edge, to the right of the switch.
        if (medical.Length > 0)
            ui.Label(small, x + w - small.Measure(medical.AsSpan()), y + (rowH - small.LineHeight) / 2f, medical, Theme.Good);
        y += rowH + 8f * sc;
        float tabX = x;
        // The Roster tab count leaves out dead members, but the roster cards built below include
        // every member.
        foreach (var (tab, tabLabel) in new[] {
            (Section.Roster, Loc.F("Roster ({0})", v.Members.Count(m => m.Status != "dead"))),
            (Section.Hiring, Loc.F("Hiring board ({0})", v.Board.Length)),
            (Section.Offers, Loc.F("Offers ({0})", v.Offers.Length))})
        {
            float tw = small.Measure(tabLabel.AsSpan()) + 24f * sc;
            // Each button id is built from the lower-cased section name, such as
            // "crew.tab.hiring", and the open tab is tinted Accent.
            if (ui.Button("crew.tab." + tab.ToString().ToLowerInvariant(),
                          new UiRect(tabX, y, tw, rowH), tabLabel, small, 4f * sc, true,
                          Showing == tab ? Theme.Accent : null))
                Show(tab);
            tabX += tw + 6f * sc;
        }
        y += rowH + 10f * sc;

        // Footer priority: a refusal (in Warning colour) comes first, then the bar hint, which
        // shows only on the Hiring tab while docked near a non-lounge bar, and otherwise the
        // standing note.
        string ask = refusal.Length > 0 ? refusal
            : bar && v.Docked && Showing == Section.Hiring ? Loc.T("More hands are drinking at the bar here.")
            : Loc.T("Crew are never required: a ship with no crew flies normally.");
        ui.Label(small, x, bottom - small.LineHeight, Hud.Fit(small, ask, w),
                 refusal.Length > 0 ? Theme.Warning : Theme.TextDim);
        // The grid and sheet stop 8 px above the footer line.
        float listBottom = bottom - small.LineHeight - 8f * sc;

        List<CrewCardInfo> cards = Showing switch
        {
            Section.Roster => v.Members.Select(m => CrewCardInfo.Of(m, now)).ToList(),
            Section.Hiring => v.Board.Select(c => CrewCardInfo.Of(c, true)).ToList(),
            _ => v.Offers.Select(c => CrewCardInfo.Of(c, false)).ToList()
        };
        // An empty list draws a wrapped hint no wider than 640 px scaled, then returns any
        // cabin-switch press made above.
        if (cards.Count == 0)
        {
            string empty = Showing switch
            {
                Section.Roster => Loc.T("No crew yet. Hire at a port's hiring board, rescue people out there, or pick up survivors from disabled ships and pods. Crew raise your odds in crises and boardings, and you may lose them."),
                Section.Hiring => v.Docked ? Loc.T("Nobody is looking for a berth here today.") : Loc.T("Dock at a port to see its hiring board."),
                _ => Loc.T("No one is waiting for a seat. Rescues and survivors ask here.")
            };
            foreach (var line2 in small.Wrap(empty, Math.Min(w, 640f * sc)))
            { ui.Label(small, x, y, line2, Theme.TextDim); y += small.LineHeight; }
            return asked;
        }
        // Keeps the selection valid: any key not in the current list, including "", falls back to
        // the first card.
        if (cards.All(c => c.Key != _selected)) _selected = cards[0].Key;

        // The sheet takes 40% of the width, held between 300 and 480 px scaled; at Scale 1 a 1000
        // px width gives 400, leaving the grid 586 after the 14 px gap.
        float sheetW = Math.Clamp(w * 0.4f, 300f * sc, 480f * sc);
        var gridArea = new UiRect(x, y, w - sheetW - 14f * sc, listBottom - y);
        // The wheel scrolls only while the pointer is over the grid, and a positive wheel value
        // lowers the offset by its rounded amount.
        if (ui.Hovered(gridArea) && ui.Wheel != 0f) _scroll -= (int)MathF.Round(ui.Wheel);
        var (picked, maxScroll) = CrewCard.Grid(
            ui, body, small, cards, gridArea, _selected, _scroll, "crew.card");
        // Clamping happens after Grid reports maxScroll, so the stored offset is back in range for
        // the next frame.
        _scroll = Math.Clamp(_scroll, 0, maxScroll);
        if (picked != null) _selected = picked;

        var sheet = new UiRect(gridArea.Right + 14f * sc, y, sheetW, listBottom - y);
        // The sheet is looked up in the model lists by key; if nothing matches, no sheet is drawn
        // and only the cabin-switch command can be returned.
        if (Showing != Section.Roster)
        {
            var candidate = (Showing == Section.Hiring ? v.Board : v.Offers)
                .FirstOrDefault(c => c.Key == _selected);
            // A command from the sheet wins over a cabin-switch press made in the same frame.
            if (candidate != null)
                return CandidateSheet(ui, title, body, small, candidate, Showing == Section.Hiring, sheet) ?? asked;
        }
        else
        {
            var member = v.Members.FirstOrDefault(m => m.Key == _selected);
            if (member != null)
                return MemberSheet(ui, title, body, small, v, member, sheet, now) ?? asked;
        }
        return asked;
    }

    /// <summary>Portrait and the two or three lines under the name, on both sheets.</summary>
    private static float Head(UiContext ui, UiFont title, UiFont small, CrewCardInfo c, string roleLine, UiRect r)
    {
        // Places a 96 px portrait at the top left of the sheet, with the name, role line and
        // people line to its right, each trimmed to the column width. It returns the top plus 114
        // px scaled, where the sheet body starts, however much the text took.
        float sc = ui.Scale;
        float px = 96f * sc;
        CrewCard.Face(ui, small, c, new UiRect(r.X + 10f * sc, r.Y + 10f * sc, px, px));
        float x = r.X + px + 20f * sc;
        float w = r.Right - x - 10f * sc;
        float y = r.Y + 12f * sc;
        ui.Label(title, x, y, Hud.Fit(title, c.Name, w), Theme.Text);
        y += title.LineHeight + 2f * sc;
        ui.Label(small, x, y, Hud.Fit(small, roleLine, w), Theme.Text);
        y += small.LineHeight;
        ui.Label(small, x, y, Hud.Fit(small, CrewTexts.People(c.People), w), Theme.TextDim);
        return r.Y + px + 18f * sc;
    }

    private static void Block(UiContext ui, UiFont small, string header, IEnumerable<string> lines,
                              float x, ref float y, float w, float bottom, uint colour)
    {
        float sc = ui.Scale;
        // The whole block is skipped unless the header and at least one line fit above bottom.
        // Lines that would cross bottom are dropped, leaving y near the bottom so any later blocks
        // skip as well.
        if (y + small.LineHeight * 2f > bottom) return;
        y += 4f * sc;
        ui.Label(small, x, y, header, Theme.Accent);
        y += small.LineHeight + 2f * sc;
        foreach (var line in lines.SelectMany(l => small.Wrap(l, w)))
        {
            if (y + small.LineHeight > bottom) return;
            ui.Label(small, x, y, line, colour);
            y += small.LineHeight;
        }
    }

    /// <summary>
    /// Member detail sheet: head, status lines, the command buttons that apply, then text blocks
    /// until the height runs out; returns the pressed command or null.
    /// </summary>
    private Command? MemberSheet(UiContext ui, UiFont title, UiFont body, UiFont small,
                                 Contracts.CrewView v, Contracts.CrewMemberInfo m, UiRect r, long now)
    {
        float sc = ui.Scale;
        ui.Panel(r, 6f * sc);
        var c = CrewCardInfo.Of(m, now);
        // A second role replaces the card's own role line with both roles and the level.
        string roleLine = m.Second.Length > 0
            ? Loc.F("{0} {1} (and {2})", CrewTexts.Role(m.Role), m.Level, CrewTexts.Role(m.Second))
            : c.RoleLine;
        if (m.Implant.Length > 0) roleLine = Loc.F("{0} +1 implant", roleLine);
        // The void count is level plus one, plus one more with an implant, capped at 6; level 4
        // with an implant gives 6, and level 5 with one is still 6.
        if (m.Morph.Length > 0) roleLine = Loc.F("{0} +1 void (counts {1})", roleLine, Math.Min(6, m.Level + (m.Implant.Length > 0 ? 1 : 0) + 1));
        float y = Head(ui, title, small, c, roleLine, r);

        // Status, level, and the clone, as plain lines under the roles.
        float x = r.X + 12f * sc;
        float w = r.W - 24f * sc;
        float bottom = r.Bottom - 10f * sc;
        ui.Label(small, x, y, Hud.Fit(small, CrewTexts.Status(m, now), w), CrewCard.Colour(c));
        y += small.LineHeight;
        // From level 5 on, the XP progress is left out.
        string levelLine = m.Level >= 5
            ? Loc.F("Level {0} (the most)", m.Level)
            : Loc.F("Level {0}  ·  {1:0} of {2:0} to the next", m.Level, m.Xp, m.XpNext);
        ui.Label(small, x, y, Hud.Fit(small,
            Loc.F("{0}  ·  crises {1}  ·  boardings {2}", levelLine, m.Crises, m.Boardings), w), Theme.TextDim);
        y += small.LineHeight;
        // A clone time of zero means no clone; otherwise the date is taken in UTC from the Unix
        // seconds.
        string cloneLine = m.CloneUnixSeconds > 0
            ? Loc.F("Clone: {0:yyyy-MM-dd}, level {1}", DateTimeOffset.FromUnixTimeSeconds(m.CloneUnixSeconds), m.CloneLevel)
            : Loc.T("No clone");
        ui.Label(small, x, y, Hud.Fit(small, cloneLine, w), Theme.TextDim);
        y += small.LineHeight + 6f * sc;

        // Commands: the ones that make sense, in a row of small buttons.
        Command? asked = null;
        float bh = Math.Max(24f * sc, small.LineHeight + 8f * sc);
        float bx = x;
        // Local function that shares bx, y and asked with the sheet; it places buttons left to
        // right and starts a new row when a button would pass the right margin.
        void addButton(string id, string label, Command cmd, bool confirm = false)
        {
            float bw = small.Measure(label.AsSpan()) + 20f * sc;
            if (confirm) bw = Math.Max(bw, ui.ConfirmWidth(small, 12f));
            if (bx + bw > r.Right - 12f * sc) { bx = x; y += bh + 4f * sc; }
            var br = new UiRect(bx, y, bw, bh);
            // Plain buttons send on press; confirm buttons arm first, then send on yes or clear on
            // no, keeping the armed member's key in _voidAsk across frames.
            if (!confirm)
            { if (ui.Named(Loc.F("{0} {1}", label, m.Name)).Button("crew." + id + "." + m.Key, br, label, small, 4f * sc, true)) asked = cmd; }
            else switch (ui.Named(Loc.F("{0} {1}", label, m.Name)).ConfirmButton("crew." + id + "." + m.Key, br, label, _voidAsk == m.Key, small, 4f * sc, Theme.Hostile, true))
            {
                case ConfirmPress.Arm: _voidAsk = m.Key; break;
                case ConfirmPress.Yes: asked = cmd; break;
                case ConfirmPress.No: _voidAsk = ""; break;
            }
            bx += bw + 6f * sc;
        }
        // The helpers below choose the first and second actions; for a bound member, letting go is
        // relabelled and needs confirming because it kills them.
        var (primary, primaryLabel) = PrimaryAction(m, v, now);
        if (primary is { } kind) addButton("a1", primaryLabel, new Command(kind, m.Key));
        var (secondary, secondaryLabel) = SecondAction(m, v);
        if (secondary is { } secondKind)
            addButton("a2", secondKind == CrewCommandCode.Dismiss && m.Bound ? Loc.T("Let go: they die") : secondaryLabel,
                new Command(secondKind, m.Key), secondKind == CrewCommandCode.Dismiss && m.Bound);
        // The implant button needs medical capacity or sickbay beds and a member aboard, ashore or
        // waiting; it switches between fitting and removing an implant.
        if ((v.Medical > 0 || v.Beds > 0)
            && m.Status is "aboard" or "ashore" or "waiting")
            addButton("implant", m.Implant.Length > 0 ? Loc.T("Take out implant") : Loc.T("Fit an implant"),
                new Command(m.Implant.Length > 0 ? CrewCommandCode.RemoveImplant : CrewCommandCode.Implant, m.Key));
        // Moves below the last button row only if at least one button was placed.
        if (bx > x) y += bh + 6f * sc;

        if (m.Bound)
            Block(ui, small, Loc.T("Changed by a black hole"),
                   new[] { Loc.T("Bound to their ship: they serve aboard it only, and go with it if it is sold. Let go, they die; no clone wakes.") },
                   x, ref y, w, bottom, VoidCard.Edge);
        Block(ui, small, Loc.T("Bonuses"), CrewTexts.Bonuses(m.Role, m.Second, m.Level, m.Implant.Length > 0, c.Wounded, m.Status), x, ref y, w, bottom, Theme.Text);
        string quirk = CrewTexts.Quirk(m.Quirk);
        if (quirk != null && quirk.Length > 0)
            Block(ui, small, Loc.T("Known for"), new[] { quirk }, x, ref y, w, bottom, Theme.Text);
        // The back story uses the member's key, name, people and role, plus the source
        // CrewBackstory.SourceOf reads from the service record.
        Block(ui, small, Loc.T("Back story"), new[] { CrewBackstory.For(m.Key, m.Name, m.People, m.Role, CrewBackstory.SourceOf(m.Service)) }, x, ref y, w, bottom, Theme.TextDim);
        // Service entries are listed in reverse of their stored order.
        if (m.Service.Length > 0)
            Block(ui, small, Loc.T("Service record"), m.Service.Reverse().Select(CrewTexts.Service), x, ref y, w, bottom, Theme.TextDim);
        return asked;
    }

    /// <summary>The hire or accept sheet for a board or offer card.</summary>
    internal static Command? CandidateSheet(UiContext ui, UiFont title, UiFont body, UiFont small,
                                            Contracts.CrewCandidateInfo c, bool hire, UiRect r)
    {
        // Hire mode shows the fee and a single Hire button; offer mode shows where the person was
        // found, with Accept and Turn away side by side as 120 px buttons with a 6 px gap.
        float sc = ui.Scale;
        ui.Panel(r, 6f * sc);
        var info = CrewCardInfo.Of(c, hire);
        float y = Head(ui, title, small, info, info.RoleLine, r);

        float x = r.X + 12f * sc;
        float w = r.W - 24f * sc;
        float bottom = r.Bottom - 10f * sc;
        ui.Label(small, x, y, Hud.Fit(small,
            hire ? Loc.F("Hiring fee {0:N0} cr", c.Fee) : Loc.F("Found: {0}", CrewTexts.Source(c.Source)), w),
            Theme.Text);
        y += small.LineHeight + 6f * sc;

        Command? asked = null;
        float bh = Math.Max(24f * sc, small.LineHeight + 8f * sc);
        if (hire)
        {
            if (ui.Named(Loc.F("Hire {0}", c.Name))
                  .Button("crew.hire." + c.Key, new UiRect(x, y, 120f * sc, bh), Loc.T("Hire"), small, 4f * sc, true))
                asked = new Command(CrewCommandCode.Hire, c.Key);
        }
        else
        {
            if (ui.Named(Loc.F("Accept {0}", c.Name))
                  .Button("crew.accept." + c.Key, new UiRect(x, y, 120f * sc, bh), Loc.T("Accept"), small, 4f * sc, true))
                asked = new Command(CrewCommandCode.Accept, c.Key);
            if (ui.Named(Loc.F("Turn away {0}", c.Name))
                  .Button("crew.decline." + c.Key, new UiRect(x + 126f * sc, y, 120f * sc, bh), Loc.T("Turn away"), small, 4f * sc, true))
                asked = new Command(CrewCommandCode.Decline, c.Key);
        }
        y += bh + 6f * sc;

        // Bonuses are previewed as if the candidate were aboard, with no second role, no implant
        // and no wound.
        Block(ui, small, Loc.T("Bonuses aboard"), CrewTexts.Bonuses(c.Role, "", c.Level, false, false, "aboard"), x, ref y, w, bottom, Theme.Text);
        string quirk = CrewTexts.Quirk(c.Quirk);
        if (quirk != null && quirk.Length > 0)
            Block(ui, small, Loc.T("Known for"), new[] { quirk }, x, ref y, w, bottom, Theme.Text);
        Block(ui, small, Loc.T("Back story"), new[] { CrewBackstory.For(c.Key, c.Name, c.People, c.Role, c.Source) }, x, ref y, w, bottom, Theme.TextDim);
        return asked;
    }

    // The command a member's card offers first, and the second it hides behind.

    private static (CrewCommandCode? Kind, string Label) PrimaryAction(Contracts.CrewMemberInfo m,
                                                      Contracts.CrewView v, long now)
    {
        // The first match wins: ransom, clone, remote clone update, heal, then seat. Ransom and
        // clone fees grow with level, so a per-level fee of 500 at level 3 shows 1,500.
        if (m.Status == "taken" && v.Docked)
            return (CrewCommandCode.Ransom, Loc.F("Ransom {0:N0}", v.RansomFeePerLevel * m.Level));
        if (m.CanClone && m.Status is "aboard" or "ashore" or "waiting")
            return (CrewCommandCode.Clone, v.CloneFreeHere ? Loc.T("Clone (free)") : Loc.F("Clone {0:N0}", v.CloneFeePerLevel * m.Level));
        // Away from port, a ship with remote cloning can refresh an existing clone for a member
        // aboard or ashore.
        if (!v.Docked && v.RemoteClone && m.CloneUnixSeconds > 0
            && m.Status is "aboard" or "ashore")
            return (CrewCommandCode.Clone, Loc.T("Update clone"));
        // Healing needs medical capacity and a wound that has not yet expired at the view's
        // current time.
        if (v.Medical > 0 && m.WoundedUntilUnixSeconds > now && m.Status is "aboard" or "ashore")
            return (CrewCommandCode.Heal, Loc.F("Heal {0:N0}", v.HealFee));
        if (v.Docked && m.Status == "ashore")
            return (CrewCommandCode.Aboard, Loc.T("Seat"));
        return (null, "");
    }

    private static (CrewCommandCode? Kind, string Label) SecondAction(Contracts.CrewMemberInfo m, Contracts.CrewView v)
    {
        // A member aboard a docked ship can move to reserve. Anyone else aboard, ashore or waiting
        // can be let go, so a member aboard away from port gets only Let go.
        if (v.Docked && m.Status == "aboard") return (CrewCommandCode.Ashore, Loc.T("To reserve"));
        return m.Status is "aboard" or "ashore" or "waiting"
            ? (CrewCommandCode.Dismiss, Loc.T("Let go"))
            : (null, "");
    }
}
