/*
 * Lists the developing worlds the client knows in the current system and turns button clicks into
 * development commands through GameClient. Send issues each command unconfirmed and records it in
 * _asked. FeedChat, polled each frame, watches the client's result counters and stores a preview
 * that matches _asked in _confirm. While _confirm is set, Draw shows only the confirm panel, whose
 * Confirm button resends the same command with confirm set and clears both fields. Non-preview
 * development results and ruin results go to the chat, and the receipt that matches _lastCommand
 * drives the status line at the bottom.
 */
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>"Peoples under your heel": every developing world known in this system, with its
/// stage, status and needs. The actions are observe, donate a needed good from the hold,
/// pose as god, freeze or let develop, collect tribute and blueprints, visit, and free a
/// ruled people or stop freeing it; ruins nearby can be searched and their inscriptions
/// scanned. A command the server answers with a preview opens a confirm panel before it
/// is sent again as confirmed.</summary>
sealed class PeoplesView
{
    /// <summary>
    /// Id returned by the latest sent command. Draw compares it with the last receipt's CommandId,
    /// so a receipt for any other command never shows in the status line.
    /// </summary>
    Guid _lastCommand;

    /// <summary>
    /// Upper-cased stage name followed by the world's markers, as shown in each world's title line.
    /// </summary>
    public static string Stage(CivWorldInfo w) => w.StageName.ToUpperInvariant() + " · " + w.Markers;

    /// <summary>
    /// Label for the status line; while it is empty, no status line is drawn.
    /// </summary>
    string _lastAction = "";
    /// <summary>
    /// Per-site counter advanced by the pick button. Draw reduces it modulo the number of donatable
    /// goods, so a stale count still indexes in range: a count of 5 with 2 goods picks index 1.
    /// </summary>
    readonly Dictionary<uint, int> _donatePick = [];
    (CivCommandCode C, uint Site, string Item, double Qty, string[] Lines)? _confirm;
    (CivCommandCode C, uint Site, string Item, double Qty)? _asked;
    /// <summary>
    /// Last seen value of the client's development-result counter. A change, not the value itself,
    /// signals a new result, and only the latest result is read.
    /// </summary>
    int _seenResults;
    /// <summary>
    /// Last seen value of the ruin-result counter, used the same way.
    /// </summary>
    int _seenRuins;

    /// <summary>Passes new development and ruin results to the chat. Call from the owner's
    /// per-frame chat pull.</summary>
    public void FeedChat(GameClient online, Action<string> add)
    {
        if (online.CivResults != _seenResults)
        {
            _seenResults = online.CivResults;
            var result = online.LastCivResult;
            // A preview that does not match the remembered request neither opens the panel nor
            // reaches the chat.
            if (result is not null)
            {
                // A preview of the command we asked for opens the confirm panel; other results
                // go to the chat.
                if (result.Preview && _asked is { } asked && asked.C == result.Code && asked.Site == result.SiteId)
                    _confirm = (asked.C, asked.Site, asked.Item, asked.Qty, result.Lines);
                else if (!result.Preview)
                    foreach (var line in result.Lines) add(line);
            }
        }
        if (online.RuinResults != _seenRuins)
        {
            _seenRuins = online.RuinResults;
            var ruin = online.LastRuinResult;
            if (ruin is not null)
            {
                // The salvage summary, such as "2.5 t" plus the item name per lot, joined with
                // commas, or the localized "nothing" when no lot was found.
                var got = ruin.Found.Length == 0
                    ? Loc.T("nothing")
                    : string.Join(", ", ruin.Found.Select(l => Loc.F("{0:0.#} t {1}", l.Tonnes, GameClient.ItemName(l.Commodity))));
                // A scan that found nothing reports only its own lines.
                if (!(ruin.Found.Length == 0 && !ruin.Cache && ruin.Lines.FirstOrDefault() is { } first && first.StartsWith("You scanned", StringComparison.Ordinal)))
                    add(Loc.F("{0}: you salvaged {1} ({2:P0} left).", ruin.Label, got, ruin.Left));
                // The ruin's own lines always follow, whether or not the summary line was added.
                foreach (var line in ruin.Lines) add(line);
            }
        }
    }

    /// <summary>Draws the confirm panel while one is pending; otherwise the people list, the
    /// sites strip and the status of the last action, and handles the actions.</summary>
    public void Draw(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect area,
        IReadOnlyDictionary<string, double> hold)
    {
        float s = ui.Scale;
        float x0 = area.X, y = area.Y;
        // Returning here hides the list and all its buttons, so no other command can be sent while
        // a confirmation is pending.
        if (_confirm is { } pending)
        {
            DrawConfirm(ui, body, small, online, area, pending);
            return;
        }
        // Both buttons sit at the right edge, 160 px apart at scale 1; the hint label is fitted to
        // the width minus 330 px, so it stops short of them.
        if (ui.Button("civ-ruins", new UiRect(area.Right - 150 * s, y, 150 * s, 26 * s), Loc.T("Search ruins"), small))
        { _lastCommand = online.SearchRuin(); _lastAction = Loc.T("Search ruins"); }
        if (ui.Button("civ-inscribe", new UiRect(area.Right - 310 * s, y, 150 * s, 26 * s), Loc.T("Scan inscriptions"), small))
        { _lastCommand = online.ScanInscription(); _lastAction = Loc.T("Scan inscriptions"); }
        ui.Label(small, x0, y + 5 * s, Hud.Fit(small,
            Loc.T("Developing worlds here (survey to find more). Ruins you found: search or scan their inscriptions within 1.5 km."), area.W - 330 * s), Theme.TextDim);
        y += 34 * s;
        // A system with no entry yields an empty world list, which shows the "none known" line.
        var sys = online.CivViews.TryGetValue(online.SystemId, out var among) ? among : null;
        var worlds = sys?.Worlds ?? [];
        if (worlds.Length == 0)
            ui.Label(body, x0, y, Loc.T("No developing world known in this system."), Theme.TextDim);
        // Each world's panel holds a title line, two detail lines and a row of buttons.
        float rowH = body.LineHeight + small.LineHeight * 3 + 46 * s;
        foreach (var w in worlds)
        {
            // Stops at the first panel that would cross into the 30 px kept for the status line;
            // worlds after it are not drawn.
            if (y + rowH > area.Bottom - 30 * s) break;
            var p = new UiRect(x0, y, area.W, rowH - 6 * s);
            ui.Draw.Rect(p, DrawList.WithAlpha(Theme.Panel, 0.6f));
            // The stage picture at the left, the text after it.
            float ih = p.H - 12 * s;
            // A 16:9 picture as tall as the panel minus margins; for example, a height of 90 gives
            // a width of 160.
            var art = new UiRect(p.X + 6 * s, p.Y + 6 * s, MathF.Round(ih * 16f / 9f), ih);
            // The text moves right of the picture only when the picture was actually drawn;
            // otherwise it starts at the panel's left edge.
            if (ArtImages.Cover(ui.Draw, "pictures", GameArt.StagePicture(w.Stage), art, 1024, 4 * s))
                p = new UiRect(art.Right + 4 * s, p.Y, p.Right - art.Right - 4 * s, p.H);
            uint gold = Theme.Rgba(230, 196, 110, 255);
            ui.Label(body, p.X + 10 * s, p.Y + 6 * s,
                $"{w.BodyName}  ·  {w.People}  ·  {Stage(w)}", w.YouRule ? Theme.Warning : gold);
            // A ruler decides first (you or another, plus frozen), then absorbed; otherwise the
            // world is free, shown with patron places and any defenders of its own.
            string status = w.Ruler.Length > 0
                ? (w.YouRule ? Loc.T("You rule it as its god") : Loc.F("Enslaved by {0}", w.Ruler))
                  + (w.Frozen ? " " + Loc.T("(frozen)") : "")
                : w.Absorbed ? Loc.T("Absorbed into a power")
                : Loc.F("Free  ·  patrons {0}/{1}", w.Patrons, w.PatronPlaces)
                  + (w.OwnDefences > 0 ? "  ·  " + Loc.F("{0} defenders of their own", w.OwnDefences) : "");
            // Exactly one of the awakened and untouched notes is always appended.
            status += w.Awakened ? "  ·  " + Loc.T("awakened")
                : "  ·  " + Loc.T("untouched (develops at a tenth of the pace until contact)");
            string dev = w.Observed
                ? Loc.F("Development {0:P0}  ·  prosperity {1:P0}  ·  {2}", w.Progress, w.Prosperity,
                    w.Receptive ? Loc.T("primitive and receptive") : Loc.T("past the receptive stages"))
                : Loc.T("Not observed yet: come within 3 km of the world and Observe.");
            ui.Label(small, p.X + 10 * s, p.Y + 8 * s + body.LineHeight, Hud.Fit(small, $"{status}  ·  {dev}", p.W - 20 * s), Theme.TextDim);
            // Independent parts are concatenated, each empty when its condition is false. The gift
            // timer is converted from seconds to hours, so 7200 shows as 2 h.
            string goods = (w.YouPatron ? Loc.F("Your patron place lapses in {0:0} days without a visit", w.LapseDays)
                    + (w.GiftInSeconds > 0 ? "; " + Loc.F("next gift in {0:0} h", w.GiftInSeconds / 3600) : "; " + Loc.T("a gift awaits your return"))
                : w.YouDonated ? Loc.T("You donated here") : "")
              + (w.YouRule ? Loc.F("Tribute waiting: {0:0.#} t {1}", w.Tribute, GameClient.ItemName(w.TributeItem))
                  + (w.TechOwed > 0 ? "  ·  " + Loc.F("{0} stage(s) of technology owed (blueprints need Working comprehension)", w.TechOwed) : "") : "")
              + (w.KillOnSight ? Loc.T("You are KILL-ON-SIGHT in this system for good.") : "")
              + (w.YouLiberating ? Loc.T("You declared Free population here.") : "")
              + (w.YouLiberator ? Loc.T("You freed them: their favor brings gifts on return visits.") : "")
              + (w.Discount > 0 ? "  " + Loc.F("Your discount at this system's stations: {0:P0}.", w.Discount) : "")
              + (w.Observed && w.Needs.Length > 0 ? "   " + Loc.F("Needs: {0}", string.Join(", ", w.Needs.Select(GameClient.ItemName))) : "");
            ui.Label(small, p.X + 10 * s, p.Y + 8 * s + body.LineHeight + small.LineHeight, Hud.Fit(small, goods, p.W - 20 * s),
                w.KillOnSight ? Theme.Hostile : Theme.TextDim);
            // Buttons in a row, left to right.
            float bw = 120 * s, bh = 26 * s, bx = p.X + 10 * s;
            // The button row sits below the title and the two detail lines.
            float by = p.Y + 14 * s + body.LineHeight + 2 * small.LineHeight;
            // Each drawn button takes the next slot and advances bx, so hidden buttons leave no
            // gap. The id includes the site, so the same button in different panels stays
            // distinct.
            bool RowButton(string id, string label, bool enabled = true, float width = 0)
            {
                float wv = width > 0 ? width : bw;
                bool r = ui.Button($"civ-{id}-{w.SiteId}", new UiRect(bx, by, wv, bh), label, small, enabled);
                bx += wv + 6 * s;
                return r;
            }
            // Observe stays disabled, showing its countdown, while the cooldown is positive.
            if (RowButton("observe", w.ObserveInSeconds > 0 ? Loc.F("Observe ({0:0} s)", w.ObserveInSeconds) : Loc.T("Observe"), w.ObserveInSeconds <= 0))
                Send(online, CivCommandCode.Observe, w, "Observe");
            // Donating is offered only to a free, not absorbed world you have not yet donated to.
            if (w.Ruler.Length == 0 && !w.YouDonated && !w.Absorbed)
            {
                // Only needed goods that are in the hold can be donated.
                string[] billed = [.. w.Needs.Where(i => (hold.GetValueOrDefault(i)) > 1e-6)];
                // With no donatable goods the pick is 0 and is never used as an index.
                int pick = billed.Length == 0 ? 0 : _donatePick.GetValueOrDefault(w.SiteId) % billed.Length;
                string pickLabel = billed.Length == 0 ? Loc.T("Hold: none needed")
                    : Hud.Fit(small, $"{GameClient.ItemName(billed[pick])} {hold[billed[pick]]:0.#}", ItemIcons.ButtonTextWidth(bw * 1.3f, bh, s));
                var pickRect = new UiRect(bx, by, bw * 1.3f, bh);
                // Cycling is enabled only when there are at least two goods to choose between.
                if (RowButton("pick", pickLabel, billed.Length > 1, bw * 1.3f))
                    _donatePick[w.SiteId] = pick + 1; // the next needed good shows on the next draw
                // The item icon is drawn over the same rectangle after the pick button.
                if (billed.Length > 0) ItemIcons.OnButton(ui.Draw, pickRect, billed[pick], s);
                // The whole hold quantity of the picked good is sent.
                if (RowButton("donate", Loc.T("Donate all…"), billed.Length > 0))
                    Send(online, CivCommandCode.Donate, w, "Donate", billed[pick], hold[billed[pick]]);
            }
            // Shown for free, receptive, not absorbed worlds, but enabled only when you hold a
            // base there.
            if (w.Ruler.Length == 0 && w.Receptive && !w.Absorbed && RowButton("dominate", Loc.T("Pose as god…"), w.YouHoldBase))
                Send(online, CivCommandCode.Dominate, w, "Pose as god");
            if (w.YouRule)
            {
                if (RowButton("freeze", w.Frozen ? Loc.T("Let them develop") : Loc.T("Freeze")))
                    Send(online, w.Frozen ? CivCommandCode.Unfreeze : CivCommandCode.Freeze, w, w.Frozen ? "Unfreeze" : "Freeze");
                if (RowButton("tribute", Loc.T("Collect tribute"), w.Tribute >= 0.1))
                    Send(online, CivCommandCode.CollectTribute, w, "Collect tribute");
                if (w.TechOwed > 0 && RowButton("blueprints", Loc.T("Collect blueprints")))
                    Send(online, CivCommandCode.CollectBlueprints, w, "Collect blueprints");
            }
            // Visit requires a base; the label turns the cooldown seconds into minutes.
            if (w.YouHoldBase && RowButton("interact", w.InteractInSeconds > 0 ? Loc.F("Visit ({0:0} min)", w.InteractInSeconds / 60) : Loc.T("Visit the people"), w.InteractInSeconds <= 0))
                Send(online, CivCommandCode.Interact, w, "Visit the people");
            else if (w.Ruler.Length > 0)
            {
                // A ruled people can be set free, or its freeing stopped.
                if (w.YouLiberating)
                {
                    if (RowButton("unfree", Loc.T("Stop freeing")))
                        Send(online, CivCommandCode.Oppose, w, "Stop freeing");
                }
                else if (RowButton("free", Loc.T("Free population…")))
                    Send(online, CivCommandCode.Liberate, w, "Free population");
            }
            // The hint appears only when at least 220 px remain in the row after the buttons.
            if (!w.YouHoldBase && w.Ruler.Length == 0 && w.Receptive && !w.Absorbed && bx < p.Right - 220 * s)
                ui.Label(small, bx + 4 * s, by + (bh - small.LineHeight) / 2, Loc.T("A god needs a base: claim the world on the Holdings page."), Theme.TextDim);
            y += rowH;
        }
        // The sites strip gets the space between the last drawn panel and the strip reserved for
        // the status line.
        DrawSites(ui, small, online, new UiRect(x0, y + 6 * s, area.W, area.Bottom - 30 * s - y - 6 * s));

        // The status of the last action: pending, done, or refused with the reason.
        if (_lastAction.Length > 0)
        {
            // Until a matching receipt arrives, the line shows the action followed by an ellipsis.
            var reply = online.LastReceipt?.CommandId == _lastCommand ? online.LastReceipt : null;
            string line = reply is null ? Loc.F("{0}…", _lastAction)
                : reply.Accepted ? Loc.F("{0}: done", _lastAction)
                : Loc.F("{0}: refused ({1})", _lastAction, Refusal(reply));
            ui.Label(small, x0, area.Bottom - small.LineHeight, line,
                reply is not null && !reply.Accepted ? Theme.Warning : Theme.TextDim);
        }
    }

    /// <summary>The sites of this system that have a picture, as many tiles as fit in the
    /// room. Nothing is drawn where no site has a picture.</summary>
    static void DrawSites(UiContext ui, UiFont small, GameClient online, UiRect room)
    {
        float s = ui.Scale;
        // Tiles are 200 px wide and 16:9; at scale 1, 200 × 9/16 = 112.5, which MathF.Round takes
        // to even, 112.
        float w = 200 * s, h = MathF.Round(w * 9f / 16);
        // There must be room for the heading, one tile and its caption, and the area must be at
        // least one tile wide.
        if (room.H < small.LineHeight * 2 + h + 8 * s || room.W < w) return;
        // Only sites whose picture file is found are kept.
        var shown = online.HistoryIn(online.SystemId)
            .Select(h => (h, Pic: GameArt.FirstFound("pictures", [GameArt.SitePicture(h.Kind, h.Model)])))
            .Where(p => p.Pic is not null).ToList();
        if (shown.Count == 0) return;
        ui.Label(small, room.X, room.Y, Loc.T("SITES HERE"), Theme.Accent);
        float x = room.X, yS = room.Y + small.LineHeight + 4 * s;
        foreach (var (hs, pic) in shown)
        {
            // Tiles that would pass the right edge are dropped.
            if (x + w > room.Right) break;
            var tile = new UiRect(x, yS, w, h);
            // When the picture cannot be drawn, a plain rounded panel takes its place.
            if (!ArtImages.Cover(ui.Draw, "pictures", pic, tile, 1024, 4 * s))
                ui.Draw.RoundRect(tile, 4 * s, DrawList.WithAlpha(Theme.Panel, 0.6f));
            ui.Label(small, x, tile.Bottom + 3 * s, Hud.Fit(small, hs.Label, w), Theme.TextDim);
            x += w + 10 * s;
        }
    }

    /// <summary>Readable words for the refusals of development commands; any other reason
    /// falls back to the general text.</summary>
    static string Refusal(CommandReceipt r) => r.Reason switch
    {
        ReasonCode.CivBeyondEndowment => Loc.F("not on their stage bill: {0}", string.Join(", ", r.ReasonParams.Select(Loc.Name))),
        ReasonCode.CivLowInfluence => Loc.F("too small (at least {0} cr)", string.Concat(r.ReasonParams)),
        ReasonCode.CivSalvageLocked => Loc.F("searched recently; again in {0} h", string.Concat(r.ReasonParams)),
        ReasonCode.CivTooFarAway => Loc.T("come within 3 km of the world"),
        ReasonCode.CivAlreadyKnown => Loc.T("you already hold or studied that inscription"),
        ReasonCode.NoFreeDataSlot => Loc.T("no free data units (inscription records take 2 each)"),
        ReasonCode.CivVisitLocked => Loc.F("you visited them recently; again in {0} min", string.Concat(r.ReasonParams)),
        ReasonCode.CivNoOwing => Loc.T("they owe you no technology yet"),
        ReasonCode.CivUnderstanding => r.ReasonParams.Length > 0 ? r.ReasonParams[0] : Loc.T("needs Working comprehension"),
        _ => ReasonText.Of(r),
    };

    /// <summary>Sends a development command unconfirmed and remembers it, so a preview in
    /// reply can open the confirm panel.</summary>
    void Send(GameClient online, CivCommandCode code, CivWorldInfo w, string label, string item = "", double quantity = 0)
    {
        // Overwritten by every send, so only a preview for the latest command can open the panel.
        _asked = (code, w.SiteId, item, quantity);
        _lastCommand = online.Civ(code, w.SiteId, item, quantity);
        // The status label names the action and the world's body.
        _lastAction = Loc.F("{0} ({1})", Loc.T(label), w.BodyName);
    }

    /// <summary>
    /// Shows the server's preview lines under a title chosen by the command, with Confirm and
    /// Cancel buttons.
    /// </summary>
    void DrawConfirm(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect area,
        (CivCommandCode C, uint Site, string Item, double Qty, string[] Lines) c)
    {
        float s = ui.Scale;
        // Any command other than posing as god or freeing gets the donate title.
        string title = c.C == CivCommandCode.Dominate ? Loc.T("Before you pose as god")
            : c.C == CivCommandCode.Liberate ? Loc.T("Free population")
            : Loc.T("Before you donate");
        ui.Label(body, area.X, area.Y, title, c.C == CivCommandCode.Dominate ? Theme.Warning : Theme.Text);
        float yy = area.Y + body.LineHeight + 10 * s;
        foreach (var line in c.Lines)
        {
            // Each preview line is wrapped separately, with 4 px extra between lines.
            foreach (var wrapped in Wrap(small, line, area.W - 20 * s))
            {
                ui.Label(small, area.X + 10 * s, yy, wrapped, Theme.Text);
                yy += small.LineHeight + 2 * s;
            }
            yy += 4 * s;
        }
        yy += 8 * s;
        if (ui.Button("civ-confirm", new UiRect(area.X, yy, 160 * s, 28 * s),
            c.C == CivCommandCode.Dominate ? Loc.T("I understand: rule") : Loc.T("Confirm"), small))
        {
            // Resends the stored code, site, item and quantity, this time with confirm set.
            _lastCommand = online.Civ(c.C, c.Site, c.Item, c.Qty, confirm: true);
            // The status line then reports under the panel's title.
            _lastAction = title;
            (_confirm, _asked) = (null, null);
        }
        // Cancel only clears the pending state; nothing is sent.
        if (ui.Button("civ-cancel", new UiRect(area.X + 170 * s, yy, 120 * s, 28 * s), Loc.T("Cancel"), small))
            (_confirm, _asked) = (null, null);
    }

    /// <summary>
    /// Greedy word wrap on single spaces: words are added while the measured line fits. A word
    /// wider than the limit still gets a line of its own, and empty text yields no lines.
    /// </summary>
    static IEnumerable<string> Wrap(UiFont font, string text, float width)
    {
        string line = "";
        foreach (var word in text.Split(' '))
        {
            string test = line.Length == 0 ? word : line + " " + word;
            // The length check keeps an overlong first word from producing an empty line before
            // it.
            if (font.Measure(test) > width && line.Length > 0) { yield return line; line = word; }
            else line = test;
        }
        // Emits the last partial line, which is always non-empty when any word was added.
        if (line.Length > 0) yield return line;
    }
}
