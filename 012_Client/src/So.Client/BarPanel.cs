/*
 * Draws a port bar as one full panel with a tab for each of its services: hiring hands, hiring
 * mercenaries, betting on the book, buying tips from the broker and taking back-room work. Show
 * resets the per-visit choices and sends the queries whose replies fill the panel. Each frame,
 * Draw reads the client's latest bar, crew, credits, board and receipt, and DrawView lays out the
 * header and tab row before handing the rest of the area to one section drawer. At most one Ask
 * comes back per frame, and Draw turns it into a client request. The panel keeps the id of that
 * request so a matching refused receipt can be shown under the sections.
 */
using So.Audio;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Crew;
using So.Sim.Fitting;
using So.Sim.Secrets;
using So.Sim.Social;
using So.UI;
using static So.ClientCore.ClientText;
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Client;

/// <summary>
/// The bar: hire a hand or a mercenary, place a bet on the book, buy a tip from the broker
/// and take work from the back room. One surface with a tab per section.
///
/// The odds are posted where the whole server reads them.
/// </summary>
internal sealed class BarPanel : IFullPanel
{
    /// <summary>
    /// The tabs of the bar. DrawView's switch sends Back, and any value it does not name, to
    /// DrawBack.
    /// </summary>
    public enum Section
    {
        Hire,
        Mercenaries,
        Book,
        Broker,
        Back
    }

    /// <summary>What the player asked for this frame. One kind, because the caller has
    /// one thing to do with it: send a request.</summary>
    internal abstract record Ask
    {
        /// <summary>
        /// The candidate key goes to CrewAction as the hire argument, with an empty second
        /// argument.
        /// </summary>
        internal sealed record Hire(string Key) : Ask;
        /// <summary>
        /// Pick is the entrant's slot on the card, 0 to 3. Round is the round the player was shown,
        /// so a bet on an older card can be refused with the "round" reason.
        /// </summary>
        internal sealed record Bet(int Pick, long Stake, long Round) : Ask;
        /// <summary>
        /// Grades 1 to 3 are the cheap, good and dear rumours, and 4 is the old story, as
        /// DrawBroker numbers them.
        /// </summary>
        internal sealed record Tip(int Grade) : Ask;
        /// <summary>
        /// The job id from the bar view's Jobs list.
        /// </summary>
        internal sealed record Take(string JobId) : Ask;
        /// <summary>
        /// The offer id of a mercenary listed on the local board.
        /// </summary>
        internal sealed record Mercenary(string OfferId) : Ask;
        /// <summary>
        /// Carries no data, because building takes no choice beyond the port the bar view
        /// describes.
        /// </summary>
        internal sealed record Build : Ask;
    }

    /// <summary>
    /// Neither Show nor Close resets this, so reopening the bar returns to the tab last used.
    /// ShowForSheet sets it directly.
    /// </summary>
    public Section Showing { get; private set; }
    public bool Open { get; private set; }
    /// <summary>
    /// Key of the hire candidate whose sheet is shown. DrawHire replaces it with the first
    /// candidate whenever it matches none of them.
    /// </summary>
    private string _selected = "";
    /// <summary>
    /// Slot of the picked entrant on the book, with -1 meaning no pick. Only Show resets it.
    /// </summary>
    private int _pick = -1;
    /// <summary>
    /// Row offset of the hire card grid. Switching tabs or calling Show resets it to zero.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// The chosen stake. DrawBook resets it to the first allowed stake when it is zero or no longer
    /// allowed, and to 0 when no stake is allowed.
    /// </summary>
    private long _stake;
    /// <summary>
    /// Command id of the last request sent. Guid.Empty means there is no request whose receipt
    /// could be shown as a refusal.
    /// </summary>
    private Guid _last;
    /// <summary>
    /// Recomputed at the start of every Draw, and read only by DrawView for the greeting.
    /// </summary>
    private bool _returned;

    /// <summary>
    /// The greetings for a returned ship. They are chosen by the same port hash as a skin's own
    /// greetings, so one port always gives the same line.
    /// </summary>
    private static readonly string[] ColdGreetings =
    {
        "The keeper pours without looking at you. \"Back already? We heard what you " +
        "left out there.\"",
        "Nobody makes room at the counter. Someone mutters \"oathbreaker\" into a glass.",
        "\"Crawled home, did you.\" The contact slides your drink to the end of the bar, " +
        "where the light is bad.",
    };

    /// <summary>
    /// Starts a visit and resets the pick, the hire selection, the scroll and the tracked command,
    /// so an older refusal is no longer shown. The tab and the stake carry over.
    /// </summary>
    public void Show(GameClient online)
    {
        Open = true;
        _selected = "";
        _pick = -1;
        _scroll = 0;
        _last = Guid.Empty;

        // Everything this panel shows is information, and this is what sends for it.
        online.QueryBar();
        // A crew query with empty arguments. Its reply fills the crew view, whose Board list
        // DrawView adds to the bar's own hands.
        online.CrewAction(CrewCommandCode.Query, "", "");
        online.QueryJobs();
    }

    /// <summary>Open the bar at one of its places.</summary>
    internal void ShowForSheet(Section section)
    {
        // Opens the panel without resetting choices or sending queries, so the panel shows
        // whatever the client already holds.
        Open = true;
        Showing = section;
    }

    public void Close() { Open = false; }

    /// <summary>
    /// The panel host closes the bar through this, and the UI context is not needed for that.
    /// </summary>
    void IFullPanel.Close(UiContext ui) => Close();

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online)
    {
        if (!Open)
            return;

        // The welcome can be null before the server has greeted the client, and then _returned is
        // false.
        var live = online.Welcome;
        // true only for your own ship: another ship's status does not make your own crime seen.
        _returned = live != null && online.IsReturned(live.YourShipId);
        // A refusal is shown only when the latest receipt answers this panel's own last command
        // and was not accepted. Receipts for other commands leave the line showing credits. The
        // wording of the reason comes from Refusal, which reads only the first reason parameter.
        var refusal = _last != Guid.Empty && online.LastReceipt is { } r && r.CommandId == _last && !r.Accepted
            ? Refusal(r)
            : "";

        // The mercenary pool is shown on the Mercenaries section but hiring one is a bar
        // request, so the ask rides back here.
        var ask = DrawView(ui, title, body, small, online.Bar, online.Crew, online.Credits, refusal,
            online.Board is { Remote: false } board ? board.Mercenaries : []);

        // With no ask, the default arm keeps _last, so a refusal already on screen stays until the
        // next request is sent.
        var sent = ask switch
        {
            Ask.Hire h => online.CrewAction(CrewCommandCode.Hire, h.Key, ""),
            Ask.Bet b => online.BetAtBar(b.Pick, b.Stake, b.Round),
            Ask.Tip t => online.BuyTip(t.Grade),
            Ask.Take t => online.AcceptJob(t.JobId),
            Ask.Mercenary m => online.HireMercenary(m.OfferId),
            Ask.Build => online.BuildBar(),
            _ => _last,
        };
        _last = sent;
        // A hire or a take changes the hands or the jobs the bar view lists, so the bar is queried
        // again. A mercenary hire sends a jobs query instead.
        if (ask is Ask.Hire or Ask.Take)
            online.QueryBar();
        if (ask is Ask.Mercenary)
            online.QueryJobs();
    }

    // --- the composed view -------------------------------------------------------

    internal Ask? DrawView(UiContext ui, UiFont title, UiFont body, UiFont small, BarView? v,
        CrewView? crew, long? credits, string refusal = "",
        MercenaryOfferInfo[]? mercenaries = null)
    {
        // Draws the panel from plain data rather than from the client, returning the one Ask
        // clicked this frame or null. It returns null when closed or when there is no bar view
        // yet. A port without a bar gets the build prompt. Otherwise it draws the header, the
        // remembered line, the greeting and the tab row, then the drawer for Showing.
        if (!Open)
            return null;

        var scale = ui.Scale;
        var pad = 18f * scale;
        var panel = HudChrome.FullPanel(ui, 1080f * scale, 760f * scale);
        // The window scope is disposed when the method returns, so every early return still closes
        // it.
        using var _ = PanelChrome.Window(ui, "bar", ref panel, title, pad);
        var kind = v == null ? default : v.Kind;
        var skin = PortBars.Skin((BarKind)kind);
        // The skin's name is the title only for a bar that exists; otherwise the title is just
        // "Bar".
        var head = PanelChrome.Begin(ui, panel, title, body,
            v != null && kind != BarKindCode.None ? T(skin.Name) : Loc.T("Bar"), "bar", pad, 10f);
        // Closing takes effect on the next frame; the rest of this frame is still drawn and can
        // still return an ask.
        if (head.Closed) Close();
        PanelChrome.Hint(ui, ref head, small, null);

        var x = panel.X + pad;
        var width = panel.W - pad * 2;
        var top = head.Below + 4f * scale;
        var bottom = panel.Bottom - pad;

        if (v == null)
        {
            ui.Label(body, x, top, Loc.T("The bar is quiet."), Theme.TextDim);
            return null;
        }

        // What is read out here is what the server would do with the same instruction,
        // because a bar that let you stake past the cap in the preview and was then
        // refused on the wire would have you pressing a button that never worked.
        var btn = MathF.Max(26f * scale, small.LineHeight + 10f * scale);
        Ask? ask = null;
        // Why, finally, in band instead of in the rail — so what you failed is already
        // beside what you can try next.
        var refusalText = refusal.Length > 0 ? refusal
            : credits is { } got ? Loc.F("Credits {0:N0}", got) : "";
        // The footer shows the refusal in the warning colour when there is one. Otherwise it shows
        // the credits when they are known, or nothing.
        ui.Label(small, x, bottom - small.LineHeight, Hud.Fit(small, refusalText, width),
            refusal.Length > 0 ? Theme.Warning : Theme.TextDim);
        // The footer line is taken out of the space below, so the section area ends above it.
        bottom -= small.LineHeight + 8f * scale;

        // With no bar built, the build prompt is all that is drawn and the tabs are skipped. While
        // BuildReadyUnixSeconds is zero or less, the prompt gives the cost. After that it counts
        // down with Wait: 90 seconds left gives (90 + 59) / 60 = 2 min, 0 or less gives 1 min, and
        // 9000 seconds gives (9000 + 1800) / 3600 = 3 h.
        if (kind == BarKindCode.None)
        {
            foreach (var line in (v.BuildReadyUnixSeconds <= 0
                ? new[] { Loc.T("There is no bar here yet. Build one and the hands, the book, the broker and the back room come to your port."),
                          Loc.F("A bar costs {0:N0} credits and opens in a day. It is lost with the holding.", v.BuildCredits) }
                : new[] { Loc.F("Your bar is being fitted out. It opens in {0}.", Wait(v.BuildReadyUnixSeconds - v.NowUnixSeconds)) })
                .SelectMany(l => body.Wrap(l, width)))
            {
                ui.Label(body, x, top, line, Theme.TextDim);
                top += body.LineHeight;
            }
            top += 10f * scale;
            // The button appears only when the view says the player can build. It is at least 200
            // scaled units wide, or the label plus 30 if that is wider.
            if (v.CanBuild && ui.Named(Loc.T("Build a bar here")).Button("bar.build",
                    new UiRect(x, top, MathF.Max(200f * scale, small.Measure(Loc.T("Build a bar")) + 30f * scale), btn),
                    Loc.T("Build a bar"), small, 4f * scale))
                ask = new Ask.Build();
            return ask;
        }

        // Kind codes without a named runner fall to the generic dock hands and pilots.
        var kindName = kind switch
        {
            BarKindCode.Calcine => Loc.T("Calcine"),
            BarKindCode.Ossari => Loc.T("Ossari"),
            BarKindCode.Hush => Loc.T("the Hush"),
            BarKindCode.Pit => Loc.T("the Tithers"),
            _ => Loc.T("dock hands and pilots"),
        };
        // A bar the player built adds the built-by-a-pilot note after the runner.
        ui.Label(small, x, top, Hud.Fit(small, v.Player ? Loc.F("Run by {0}  ·  built by a pilot", kindName)
                                                  : Loc.F("Run by {0}", kindName), width), Theme.Accent);
        top += small.LineHeight + 4f * scale;

        foreach (var line in body.Wrap(Remembered(v), width))
        {
            ui.Label(body, x, top, line, Theme.Warning);
            top += body.LineHeight;
        }
        // A returned ship drinks around a surface that does not want it there — the cold
        // greetings, and no skin's cordial line, which is about welcoming someone.
        var greeting = _returned
            ? T(ColdGreetings[(int)((v.SystemId * 31u + v.BodyId) % (uint)ColdGreetings.Length)])
            : skin.Greeting.Length > 0
                ? T(skin.Greeting[(int)((v.SystemId * 31u + v.BodyId) % (uint)skin.Greeting.Length)])
                : "";
        // The greeting index is (SystemId * 31 + BodyId) mod the list length. With SystemId 5 and
        // BodyId 2 that is 157 mod 3 = 1, so a returned ship gets the second cold greeting. A skin
        // with no greetings gives an empty line, which avoids taking a remainder by zero.
        foreach (var line in small.Wrap(greeting, width))
        {
            ui.Label(small, x, top, line, Theme.TextDim);
            top += small.LineHeight;
        }
        top += 8f * scale;

        // One tab row over every service the bar has, and the hands are the Hire tab of it
        // rather than a window of their own.
        var own = v.Hands;
        var remote = (crew?.Board ?? []);
        var hands = own.Concat(remote).ToList();

        var tx = x;
        // Each tab is as wide as its label plus 24 scaled units, and the active tab has the accent
        // edge. The Back label counts only jobs not yet taken.
        foreach (var (s, label) in new[] {
                    (Section.Hire, Loc.F("Hire ({0})", hands.Count)),
                    (Section.Mercenaries, Loc.F("Mercenaries ({0})", mercenaries?.Length ?? 0)),
                    (Section.Book, T(skin.BookName)),
                    (Section.Broker, v.Gantry ? Loc.T("Madam Gantry") : Loc.T("The broker")),
                    (Section.Back, Loc.F("Back room ({0})", v.Jobs.Count(j => !j.Taken))) })
        {
            var tw = small.Measure(label) + 24f * scale;
            if (ui.Button("bar.tab." + s.ToString().ToLowerInvariant(), new UiRect(tx, top, tw, btn),
                    label, small, 4f * scale,
                    edge: Showing == s ? Theme.Accent : null))
            {
                Showing = s;
                // The scroll belongs to the hire grid, so changing tabs starts it again from the
                // top.
                _scroll = 0;
            }
            tx += tw + 6f * scale;
        }
        top += btn + 12f * scale;

        // The section area runs from below the tab row down to just above the footer line.
        var area = new UiRect(x, top, width, bottom - top);
        return Showing switch
        {
            Section.Hire => DrawHire(ui, title, body, small, hands, area),
            Section.Mercenaries => DrawMercenaries(ui, small, mercenaries ?? [], credits, area),
            Section.Book => DrawBook(ui, title, body, small, v, skin, area),
            Section.Broker => DrawBroker(ui, body, small, v, area),
            _ => DrawBack(ui, body, small, v, skin, area),
        };
    }

    /// <summary>What the bar remembers of a pilot and where, or its quiet line when it
    /// remembers nobody.</summary>
    internal static string Remembered(BarView v)
    {
        // The line is picked by name length times 7, mod the number of lines. A 5-letter name with
        // 4 lines gives 35 mod 4 = 3. The placeholders are filled after T, so the pilot's name and
        // place are not passed through translation.
        var file = PortBars.Data;
        if (v.RememberedPilot.Length == 0)
            return T(file.Quiet);
        var line = file.Remembered[(int)((uint)(v.RememberedPilot.Length * 7) % (uint)file.Remembered.Length)];
        return T(line).Replace("{pilot}", v.RememberedPilot).Replace("{place}", v.RememberedPlace);
    }

    /// <summary>
    /// Shows the candidates as a card grid with the selected candidate's sheet to its right. It
    /// returns a hire ask only when that sheet issues a hire command.
    /// </summary>
    private Ask? DrawHire(UiContext ui, UiFont title, UiFont body, UiFont small,
        List<CrewCandidateInfo> hands, UiRect area)
    {
        var scale = ui.Scale;
        if (hands.Count == 0)
        {
            ui.Label(small, area.X, area.Y, Loc.T("Nobody here is looking for a berth tonight."), Theme.TextDim);
            return null;
        }
        // Keeps the selection valid for the First lookup below, which would throw if no candidate
        // matched.
        if (hands.All(h => h.Key != _selected))
            _selected = hands[0].Key;

        // On the same card grid as everyone else's, and selected by clicking a card.
        var sheetWide = Math.Clamp(area.W * 0.4f, 300f * scale, 460f * scale);
        // The sheet takes 40% of the width, held between 300 and 460 scaled units. At scale 1 and
        // a width of 1000 it is 400 wide, and the grid gets 1000 - 400 - 14 = 586.
        var gridRect = new UiRect(area.X, area.Y, area.W - sheetWide - 14f * scale, area.H);
        // The wheel scrolls only while the pointer is over the grid; a positive wheel value lowers
        // the offset.
        if (ui.Hovered(gridRect) && ui.Wheel != 0f)
            _scroll -= (int)MathF.Round(ui.Wheel);

        var cards = hands.Select(h => CrewCardInfo.Of(h, true)).ToList();
        var (picked, rows) = CrewCard.Grid(ui, body, small, cards, gridRect, _selected, _scroll, "bar.card");
        // The clamp uses the row count reported by the grid drawn this frame, so it holds from the
        // next frame on.
        _scroll = Math.Clamp(_scroll, 0, rows);
        if (picked != null)
            _selected = picked;

        var sel = hands.First(h => h.Key == _selected);
        var cmd = CrewPanel.CandidateSheet(ui, title, body, small, sel, hire: true,
            new UiRect(gridRect.Right + 14f * scale, area.Y, sheetWide, area.H));
        // Other kinds of command from the sheet are dropped here.
        return cmd is { Kind: CrewCommandCode.Hire } c ? new Ask.Hire(c.Key) : null;
    }

    /// <summary>
    /// Lists the mercenary offers one row each with a hire button. There is no scrolling: drawing
    /// stops at the first row that would pass the bottom of the area, and the rest are not shown.
    /// </summary>
    private static Ask? DrawMercenaries(UiContext ui, UiFont small, MercenaryOfferInfo[] mercs,
        long? credits, UiRect area)
    {
        var scale = ui.Scale;
        var y = area.Y;
        ui.Label(small, area.X, y, Hud.Fit(small, Loc.T(
            "A day's wage to sign, then daily from your bank. Stop paying and they leave at the next dock."), area.W), Theme.TextDim);
        y += small.LineHeight + 10f * scale;

        if (mercs.Length == 0)
        {
            ui.Label(small, area.X, y, Loc.T("No mercenary is drinking here tonight."), Theme.TextDim);
            return null;
        }

        Ask? ask = null;
        var rowH = MathF.Max(30f * scale, small.LineHeight + 14f * scale);
        foreach (var m in mercs)
        {
            if (y + rowH > area.Bottom)
                break;
            // An unknown hull shows its raw id.
            var hull = Hulls.Find(m.HullId)?.Name ?? m.HullId;
            var label = Loc.F("Hire {0:N0} Cr", m.Wage);
            var buttonW = MathF.Max(120f * scale, small.Measure(label) + 24f * scale);
            // The row notes an agent already in the system, and the lock text when the offer is
            // locked. A locked row is drawn dimmed and its button is disabled.
            var text = Loc.F("{0}  ·  {1}, T{2}", m.Name, hull, m.Tier)
                       + (m.Agent ? Loc.T("  ·  in this system now") : "")
                       + (m.Locked.Length > 0 ? "  ·  " + m.Locked : "");

            ui.Draw.Rect(new UiRect(area.X, y, area.W, rowH - 4f * scale), Theme.Well(90));
            ui.Label(small, area.X + 10f * scale, y + (rowH - 4f * scale - small.LineHeight) / 2f,
                Hud.Fit(small, text, area.W - buttonW - 30f * scale),
                m.Locked.Length > 0 ? Theme.TextDim : Theme.Text);

            // The wage is per day and charged from the bank, so a purse that cannot cover it
            // is the same refusal rather than a contract the next dock breaks.
            if (ui.Named(Loc.F("Hire {0}", m.Name)).Button("bar.merc." + m.OfferId,
                    new UiRect(area.Right - 6f * scale - buttonW, y + 3f * scale, buttonW, rowH - 10f * scale),
                    label, small, 5f * scale,
                    enabled: m.Locked.Length == 0 && credits is { } c && c >= m.Wage))
                ask = new Ask.Mercenary(m.OfferId);

            y += rowH;
        }
        return ask;
    }

    /// <summary>Odds are posted in thousandths, 1000 being one unit back for one staked;
    /// read out as the winnings on a stake of one.</summary>
    internal static string Odds(long milli) => Loc.F("{0:0.0} to 1", Math.Max(0, milli - 1000) / 1000.0);

    /// <summary>What may be staked: the table stakes, capped by what is left of today's
    /// allowance, so the panel never offers a bet the book would refuse.</summary>
    internal static long[] Stakes(BarView v)
    {
        // What is left of today's allowance, never below zero. With MinStake 100, StakeCap 5000
        // and StakedToday 3000, room is 2000 and the stakes are 100, 250 and 1000. Distinct drops
        // the repeat when MinStake equals a table stake, and the array is empty once room is below
        // MinStake.
        var room = Math.Max(0, v.StakeCap - v.StakedToday);
        return new long[] { v.MinStake, 250, 1_000, 5_000, 20_000 }
            .Where(x => x >= v.MinStake && x <= room)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Draws the card of up to four entrants with their odds, the stake buttons, the bet button,
    /// today's total staked and the last round's result. A pick and a stake must both be set before
    /// a bet ask can be returned.
    /// </summary>
    private Ask? DrawBook(UiContext ui, UiFont title, UiFont body, UiFont small,
        BarView v, PortBars.SkinData skin, UiRect area)
    {
        var scale = ui.Scale;
        var y = area.Y;
        // The skin's Book value is the key both for the book's data and for looking up entrants.
        var book = PortBars.Data.Books[skin.Book];

        // What is on offer, and when the card changes.
        var wait = Wait(v.RoundEndsUnixSeconds - v.NowUnixSeconds);
        ui.Label(body, area.X, y, Hud.Fit(body, Loc.F("{0}  ·  the card changes in {1}", T(book.Event), wait), area.W),
            Theme.Text);
        y += body.LineHeight + 6f * scale;

        var gap = 12f * scale;
        // Tiles are up to 200 scaled units wide, or a quarter of the width after three gaps if
        // that is narrower. A tile is a square picture plus a name line, an odds line and padding.
        var tileW = MathF.Min(200f * scale, (area.W - gap * 3) / 4f);
        var tileH = tileW + body.LineHeight + small.LineHeight + 14f * scale;
        // Entrants the book does not know are skipped, leaving their slot empty, and the slot
        // index stays the pick index.
        for (var i = 0; i < v.Entrants.Length && i < 4; i++)
        {
            var e = PortBars.EntrantOf(skin.Book, v.Entrants[i]);
            if (e == null) continue;

            var tile = new UiRect(area.X + i * (tileW + gap), y, tileW, tileH);
            ui.Panel(tile, 6f * scale, _pick == i ? Theme.Accent : null);
            var pictureRect = new UiRect(tile.X + 6f * scale, tile.Y + 6f * scale, tileW - 12f * scale, tileW - 12f * scale);
            // The seed key ties an entrant's picture to its book and entrant id, so it stays the
            // same between frames.
            Picture(ui, small, e.Picture, $"{skin.Book}.{v.Entrants[i]}", e.Name, pictureRect);
            var fighter = T(e.Name);
            ui.Label(body, tile.X + 8f * scale, pictureRect.Bottom + 4f * scale,
                Hud.Fit(body, fighter, tileW - 16f * scale), Theme.Text);
            ui.Label(small, tile.X + 8f * scale, pictureRect.Bottom + 4f * scale + body.LineHeight,
                i < v.OddsMilli.Length ? Odds(v.OddsMilli[i]) : "", Theme.Accent);

            if (ui.Named(Loc.F("Pick {0}", fighter)).ClickArea($"bar.pick.{i}", tile))
                _pick = i;
        }
        y += tileH + 12f * scale;

        // The stake, and the one button that sends it.
        var row = MathF.Max(26f * scale, small.LineHeight + 10f * scale);
        var stakes = Stakes(v);
        // With no allowed stake, FirstOrDefault gives 0, which keeps the bet button disabled.
        if (_stake == 0 || !stakes.Contains(_stake))
            _stake = stakes.FirstOrDefault();

        var sx = area.X;
        ui.Label(small, sx, y + (row - small.LineHeight) / 2f, Loc.T("Stake"), Theme.TextDim);
        sx += small.Measure(Loc.T("Stake")) + 10f * scale;
        foreach (var s in stakes)
        {
            var t = Loc.F("{0:N0}", s);
            var w = small.Measure(t) + 20f * scale;
            if (ui.Button($"bar.stake.{s}", new UiRect(sx, y, w, row), t, small, 4f * scale,
                    edge: _stake == s ? Theme.Accent : null))
                _stake = s;
            sx += w + 6f * scale;
        }

        Ask? ask = null;
        var pickLabel = _pick >= 0 && _stake > 0 && PortBars.EntrantOf(skin.Book, v.Entrants[_pick]) is { } p
            ? Loc.F("Bet {0:N0} on {1}", _stake, T(p.Name))
            : Loc.T("Pick one of the four");
        var bw = small.Measure(pickLabel) + 30f * scale;
        // The ask carries v.Round, the round on screen, together with the pick and the stake.
        if (ui.Named(pickLabel).Button("bar.bet", new UiRect(sx + 10f * scale, y, bw, row), pickLabel, small, 4f * scale,
                enabled: _pick >= 0 && _stake > 0, edge: Theme.Accent))
            ask = new Ask.Bet(_pick, _stake, v.Round);
        y += row + 8f * scale;

        ui.Label(small, area.X, y, Hud.Fit(small, Loc.F(
                "Staked today {0:N0} of {1:N0}  ·  the house keeps a tenth  ·  credits only",
                v.StakedToday, v.StakeCap), area.W), Theme.TextDim);
        y += small.LineHeight + 4f * scale;

        // A LastRound of zero means there is no earlier result to show. Otherwise a positive
        // LastPaid shows the win and anything else shows the stake as lost.
        if (v.LastRound > 0)
        {
            var winner = LastEntrant(v);
            var name = PortBars.EntrantOf(skin.Book, winner) is { } w ? T(w.Name) : "";
            var line = v.LastPaid > 0
                ? Loc.F("{0} won. You are paid {1:N0} credits.", name, v.LastPaid)
                : Loc.F("{0} won. Your {1:N0} credits are the house's now.", name, v.LastStake);
            ui.Label(body, area.X, y, Hud.Fit(body, line, area.W), v.LastPaid > 0 ? Theme.Good : Theme.Warning);
        }
        return ask;
    }

    /// <summary>
    /// Rebuilds the card of the last round from the bar's kind, port and round number, and turns
    /// the winner's slot into an entrant id. It gives -1 when there is no card or the slot is out
    /// of range.
    /// </summary>
    private static int LastEntrant(BarView v) =>
        PortBars.Card((BarKind)v.Kind, v.SystemId, v.BodyId, v.LastRound) is { } c
        && v.LastWinner >= 0 && v.LastWinner < c.Entrants.Length
            ? c.Entrants[v.LastWinner] : -1;

    /// <summary>
    /// Shows the broker's picture and greeting, one button per tip on sale, and then the rumours
    /// already bought, as far as they fit in the area.
    /// </summary>
    private static Ask? DrawBroker(UiContext ui, UiFont body, UiFont small, BarView v, UiRect area)
    {
        var scale = ui.Scale;

        // The broker's face, or the initials where there is no art for it.
        var size = 110f * scale;
        var pic = new UiRect(area.X, area.Y, size, size);
        // The seed key is the port, so a broker without a named portrait keeps the same pooled
        // face on every visit.
        Picture(ui, small, v.Gantry ? "character:madam_gantry" : "face:independent:trader",
            $"broker.{v.SystemId}.{v.BodyId}", v.Gantry ? "Madam Gantry" : "Broker", pic);

        var tx = pic.Right + 16f * scale;
        var tw = area.Right - tx;
        var greetings = PortBars.Data.Brokers[v.Gantry ? "gantry" : "plain"];
        // Picks the broker's greeting with (SystemId + BodyId) mod the number of lines, so each
        // port keeps its line.
        var greeting = T(greetings[(int)((v.SystemId + v.BodyId) % (uint)greetings.Length)]);
        var y = area.Y;
        foreach (var line in body.Wrap(greeting, tw))
        {
            ui.Label(body, tx, y, line, Theme.TextDim);
            y += body.LineHeight;
        }
        // The buttons start below whichever is lower, the greeting text or the picture.
        y = MathF.Max(y + 10f * scale, pic.Bottom + 10f * scale);

        Ask? ask = null;
        var row = MathF.Max(26f * scale, small.LineHeight + 10f * scale);
        var x = area.X;
        var sold = new List<(int Choice, string Label)>();
        var can = new[] { Loc.T("A cheap tip"), Loc.T("A good tip"), Loc.T("A dear tip") };
        // Only as many grades as there are posted prices are offered, up to three. The old story
        // is added as choice 4 only when it has a price.
        for (var step = 0; step < 3 && step < v.RumourPrices.Length; step++)
            sold.Add((step + 1, Loc.F("{0}  {1:N0} cr", can[step], v.RumourPrices[step])));
        if (v.StoryPrice > 0)
            sold.Add((4, Loc.F("An old story  {0:N0} cr", v.StoryPrice)));
        foreach (var (choice, label) in sold)
        {
            var w = small.Measure(label) + 24f * scale;
            // A button that would pass the right edge starts a new row.
            if (x + w > area.Right)
            {
                x = area.X;
                y += row + 6f * scale;
            }
            if (ui.Named(label).Button($"bar.tip.{choice}", new UiRect(x, y, w, row), label, small, 4f * scale))
                ask = new Ask.Tip(choice);
            x += w + 8f * scale;
        }
        y += row + 6f * scale;
        ui.Label(small, area.X, y, Hud.Fit(small, Loc.T(
            "Cheap: what, never where, often stale. Good: how far and how deep. Dear: the system, and fresh."), area.W),
            Theme.TextDim);
        y += small.LineHeight + 10f * scale;

        // The rumours are drawn last to first. A code Rumour.Line cannot read is skipped. When the
        // next line would pass the bottom, drawing stops and any tip clicked this frame is still
        // returned.
        foreach (var code in v.Rumours.AsEnumerable().Reverse())
        {
            var line = Rumour.Line(code, T);
            if (line == null)
                continue;
            foreach (var w in body.Wrap(line, area.W))
            {
                if (y + body.LineHeight > area.Bottom)
                    return ask;
                ui.Label(body, area.X, y, w, Theme.Text);
                y += body.LineHeight;
            }
            y += 6f * scale;
        }
        // The empty note shows only when nothing was bought; rumours that were all skipped leave
        // the space blank.
        if (v.Rumours.Length == 0)
            ui.Label(small, area.X, y, Loc.T("You have bought nothing here today."), Theme.TextDim);
        return ask;
    }

    /// <summary>
    /// Lists the back-room jobs, each with its giver's line, its contract line and a take button.
    /// Jobs already taken show "Taken" instead of the button.
    /// </summary>
    private static Ask? DrawBack(UiContext ui, UiFont body, UiFont small, BarView v,
        PortBars.SkinData skin, UiRect area)
    {
        var scale = ui.Scale;
        var y = area.Y;
        if (v.Jobs.Length == 0)
        {
            foreach (var line in body.Wrap(Loc.T("Nobody in the back room wants anything done tonight. Come back another night; the work here is rare and never posted."), area.W))
            {
                ui.Label(body, area.X, y, line, Theme.TextDim);
                y += body.LineHeight;
            }
            return null;
        }

        Ask? ask = null;
        var row = MathF.Max(26f * scale, small.LineHeight + 10f * scale);
        foreach (var j in v.Jobs)
        {
            // The giver's own word for the work — who it is for and what it asks of the
            // pilot — as a recognisable sentence above the contract line, rather than as
            // a telemetry string packed onto one line.
            var giver = skin.Givers.Length == 0 ? "" : T(skin.Givers[Math.Clamp(j.Giver, 0, skin.Givers.Length - 1)]);
            var top = y;
            var btnW = 110f * scale;
            foreach (var line in small.Wrap(giver, area.W - btnW - 20f * scale))
            {
                ui.Label(small, area.X, y, line, Theme.TextDim);
                y += small.LineHeight;
            }
            // The down payment is shown only when the job asks for one.
            var contract = j.Deposit > 0
                ? Loc.F("{0} to {1}  ·  T{2}  ·  pays {3:N0} cr  ·  {4:N0} cr down",
                        MissionJournal.KindName(j.Kind), j.TargetName, j.Tier, j.Reward, j.Deposit)
                : Loc.F("{0} to {1}  ·  T{2}  ·  pays {3:N0} cr",
                        MissionJournal.KindName(j.Kind), j.TargetName, j.Tier, j.Reward);
            ui.Label(body, area.X, y, Hud.Fit(body, contract, area.W - btnW - 20f * scale), Theme.Text);
            y += body.LineHeight;

            // The button sits level with the top of the job's text, in a column 110 scaled units
            // wide that the text keeps clear of.
            var btn = new UiRect(area.Right - btnW, top, btnW, row);
            if (j.Taken)
                ui.Label(small, btn.X, btn.Y + (row - small.LineHeight) / 2f, Loc.T("Taken"), Theme.Good);
            else if (ui.Named(Loc.F("Take the work: {0}", contract)).Button("bar.take." + j.Id, btn, Loc.T("Take it"), small, 4f * scale))
                ask = new Ask.Take(j.Id);
            // The next job starts below the taller of the text and the button, plus 12 scaled
            // units.
            y = MathF.Max(y, top + row) + 12f * scale;
        }
        return ask;
    }

    /// <summary>
    /// A port bar's picture: the art behind the key where there is one and art faces are on,
    /// otherwise the name's initials on a plain panel. Shared between the hands, the book and
    /// the broker.
    /// </summary>
    internal static void Picture(UiContext ui, UiFont small, string key, string seedKey, string name, UiRect r)
    {
        // The key's prefix before the first colon picks the art source. For
        // "face:independent:trader", the pool is "independent" and "trader", and the seed key and
        // the sex read from the name choose the face. Each source returns only when its art was
        // actually drawn. Otherwise, or with art faces off, the fallback below draws the initials.
        var p = key.Split(':');
        if (CrewCard.ArtFaces)
        {
            if (p[0] == "face" && p.Length == 3 &&
                GameArt.PoolFace(p[1], p[2], seedKey, So.Sim.Crew.CrewNames.SexOf(name)) is { } face
                && ArtImages.Cover(ui.Draw, "portraits", face, r, 256, 6f * ui.Scale))
            {
                return;
            }

            // A fauna encounter's photograph, by its species.
            if (p[0] == "fauna" && GameArt.FirstFound("pictures", "fauna_" + p[1]) is { } species
                && ArtImages.Cover(ui.Draw, "pictures", species, r, 1024, 6f * ui.Scale))
            {
                return;
            }
            if (p[0] == "species" && GameArt.SpeciesPortrait(p[1]) is { } sp
                && ArtImages.Cover(ui.Draw, "portraits", sp, r, 256, 6f * ui.Scale))
            {
                return;
            }
            if (p[0] == "character" && GameArt.CharacterPortrait(p[1]) is { } ch
                && ArtImages.Cover(ui.Draw, "portraits", ch, r, 256, 6f * ui.Scale))
            {
                return;
            }
        }

        // The fallback is a tinted panel with the name's initials centred in it.
        ui.Panel(r, 6f * ui.Scale, Theme.Rgba(110, 60, 60, 150));
        var initials = CrewCard.Initials(name);
        ui.Label(small, r.X + (r.W - small.Measure(initials)) / 2f,
            r.Y + (r.H - small.LineHeight) / 2f, initials, Theme.TextDim);
    }

    // --- small shared pieces -----------------------------------------------------

    internal static string Wait(long seconds) => seconds < 7200
        ? Loc.F("{0} min", Math.Max(1L, (seconds + 59) / 60))
        : Loc.F("{0} h", (seconds + 1800) / 3600);

    /// <summary>The one reason that was actually given, in words worth showing; what the
    /// bar has no words for goes to the general refusal.</summary>
    internal static string Refusal(CommandReceipt r) => r.ReasonParams.FirstOrDefault() switch
    {
        "round" => Loc.T("The card changed before your bet reached the book. Pick again."),
        "cap" => Loc.T("That is past what the house takes from you today."),
        "stake" => Loc.T("The book does not take a bet that small."),
        "none" => Loc.T("The broker has nothing of that grade left to sell you today."),
        "holding" => Loc.T("You can build a bar only at a holding of yours."),
        "here" => Loc.T("There is a bar here already."),
        _ => r.Reason == ReasonCode.ApproachedStranger ? Loc.T("The bar turns you away.")
             : LogisticsPanel.Refusal(r),
    };
}
