/*
 * Draws a side panel describing a shelter, taken from the ShelterView passed in or else the
 * client's ShelterHere, and turns its buttons into commands sent through GameClient. Show resets
 * the panel's state; Draw lays out the picture, site line, occupant text, repair and refuel
 * status, the scrolling stash list with store and take buttons, and the claim and holdfast rows
 * kept at the bottom. Each command returns an id that is kept in _move. When the client's last
 * receipt carries that id and was refused, Draw prints a sentence for the reason.
 */
using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Survey;
using So.UI;
using So.Sim.World;

namespace So.Client;

/// <summary>Where you stand now: what the shelter you are landed on is, what it is keeping,
/// the stash you keep there, and how you claim it. Client state only; the place's
/// condition and invariants are the server's.</summary>
internal sealed class ShelterPanel : IFullPanel
{
    public bool Open { get; private set; }

    /// <summary>
    /// Id of the latest command this panel sent; Guid.Empty means none yet, so no receipt line is
    /// drawn.
    /// </summary>
    private Guid _move = Guid.Empty;
    /// <summary>
    /// Index of the first stash line drawn; Draw clamps it so the visible rows never run past the
    /// list's end.
    /// </summary>
    private int _scroll;

    /// <summary>
    /// Resetting both means a reopened panel starts at the top of the stash and shows no refusal
    /// left from an earlier command.
    /// </summary>
    public void Show(GameClient online)
    {
        Open = true;
        _move = Guid.Empty;
        _scroll = 0;
    }

    public void Close() => Open = false;

    /// <summary>
    /// The interface's close ignores the context and just clears Open.
    /// </summary>
    void IFullPanel.Close(UiContext ui) => Close();

    /// <summary>Some shelters are someone's already when you arrive. One sentence each.</summary>
    public static string OccupantLine(ShelterOccupantCode o, bool live) => !live
        ? (o == ShelterOccupantCode.Empty
            ? Loc.T("Nothing else lives here. It is yours to use.")
            : Loc.T("Whatever lived here is gone. For now."))
        : o switch
        {
            ShelterOccupantCode.Critter => Loc.T("Something nests in the cave behind the pad. It has not finished deciding about you."),
            ShelterOccupantCode.Outlaw => Loc.T("A rogue crew holds the cave mouth. They count your hold when you sleep."),
            ShelterOccupantCode.Vault => Loc.T("An old door waits at the back of the cave, and what guards it is awake."),
            ShelterOccupantCode.Wreck => Loc.T("The pad rings under your hull, and does not stop."),
            ShelterOccupantCode.Captives => Loc.T("The gang left its captives in the back of the cave. Some of them are still breathing."),
            ShelterOccupantCode.Settler => Loc.T("People live in the cave. They ask whether anyone is coming."),
            ShelterOccupantCode.Giant => Loc.T("One thing lives here. It is far too large, and it is facing you."),
            _ => Loc.T("Nothing else lives here. It is yours to use."),
        };

    /// <summary>
    /// Any code not matched here, unknown ones included, reads as "none".
    /// </summary>
    public static string HazardWord(ShelterHazardCode h) => h switch
    {
        ShelterHazardCode.Heat => Loc.T("heat"),
        ShelterHazardCode.Corrosion => Loc.T("corrosion"),
        ShelterHazardCode.Cold => Loc.T("cold"),
        ShelterHazardCode.Storm => Loc.T("storm"),
        _ => Loc.T("none"),
    };

    /// <summary>
    /// Every code other than Small or Medium, unknown ones included, reads as "large".
    /// </summary>
    public static string SizeWord(ShelterSizeCode z) => z switch
    {
        ShelterSizeCode.Small => Loc.T("small"),
        ShelterSizeCode.Medium => Loc.T("medium"),
        _ => Loc.T("large"),
    };

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online,
                     So.Contracts.ShelterView? sheet = null)
    {
        if (!Open) return;
        float scale = ui.Scale, margin = 16f * scale;
        // 620 scaled units, capped at half the screen: at scale 1 on a 1000-wide UI the panel is
        // 500 wide.
        float width = MathF.Min(620f * scale, ui.Width * 0.5f);
        var panel = HudChrome.SidePanel(ui, width);
        using var paneWindow = PanelChrome.Window(ui, "shelter", ref panel, title, margin);

        // A sheet handed in takes precedence over the client's current shelter.
        var view = sheet ?? online.ShelterHere;
        var page = PanelChrome.Begin(ui, panel, title, body,
            view?.Holdfast == true ? Loc.T("Holdfast") : Loc.T("Shelter"), "shelter", margin);
        // Closing from the header only clears Open; the rest of this frame is still drawn.
        if (page.Closed) Close();
        PanelChrome.Hint(ui, ref page, small);

        float x = panel.X + margin, y = page.Below + 2 * scale;
        // Without a view only this notice is drawn and nothing below runs.
        if (view is null)
        {
            ui.Label(body, x, y, Loc.T("You are not landed on a shelter."), Theme.TextDim);
            return;
        }
        float cw = panel.W - margin * 2;
        // The picture is 9/32 of the content width: 576 wide gives 162 high.
        float ph = MathF.Round(cw * 9f / 32f);
        // A live occupant picks its own art; otherwise the art is the holdfast or plain shelter
        // picture.
        var ambient = view.OccupantLive ? GameArt.ShelterOccupantKey(view.Occupant)
            : view.Holdfast ? "holdfast" : "shelter";
        // y moves down only when Cover reports true, so a missing picture leaves no gap.
        if (ArtImages.Cover(ui.Draw, "pictures", GameArt.ShelterPicture(ambient),
            new(x, y, cw, ph), 1024, 4f * scale)) y += ph + 8f * scale;

        ui.Label(small, x, y, Hud.Fit(small, Loc.F("{0}  ·  {1} site  ·  hazard: {2}",
            view.Name, SizeWord(view.Size), HazardWord(view.Hazard)), cw), Theme.Accent);
        y += small.LineHeight + 6f * scale;
        foreach (var line in body.Wrap(OccupantLine(view.Occupant, view.OccupantLive), cw))
        {
            ui.Label(body, x, y, line, view.OccupantLive ? Theme.Warning : Theme.TextDim);
            y += body.LineHeight;
        }

        y += 6f * scale;
        ui.Label(small, x, y, view.Repairing
            ? Loc.T("Field repair running: 1% a minute from your Repair Scrap.")
            : Loc.T("Field repair needs Repair Scrap in the hold and a damaged ship."),
            view.Repairing ? Theme.Good : Theme.TextDim);
        y += small.LineHeight + 2 * scale;
        ui.Label(small, x, y, view.Refuelling
            ? Loc.T("Drawing the ice into fuel.")
            : view.Icy ? Loc.T("Icy site: Fuel Refining draws its ice into fuel.")
                       : Loc.T("No ice here to refuel from."),
            view.Refuelling ? Theme.Good : Theme.TextDim);
        y += small.LineHeight + 8f * scale;

        // The stash: what you keep here, waiting on the next visit you make.
        ui.Label(body, x, y, Loc.F("Stash  {0:0.#} / {1:0} t",
            view.StashTonnes, view.StashCapacity), Theme.Text);
        // A negative KeepDaysLeft means no countdown; then an owner sees the never-lapses note,
        // and anyone else gets an empty string, which the check below skips.
        string kept = view.KeepDaysLeft >= 0 ? Loc.F("kept {0} days after your last visit", view.KeepDaysLeft)
            : view.YouOwn ? Loc.T("a holdfast stash never lapses") : "";
        if (kept.Length > 0)
            ui.Label(small, panel.Right - margin - small.Measure(kept),
                y + (body.LineHeight - small.LineHeight) / 2, kept, Theme.TextDim);
        y += body.LineHeight + 4 * scale;
        float rowH = MathF.Round(body.LineHeight + 10f * scale);
        float btnH = rowH - 2f * scale;
        float storeW = Em.ButtonW(ui, body, Loc.T("Store hold"), 130f, 20f);
        // Storing the whole hold sends an empty commodity, zero amount and all set.
        if (ui.Named(Loc.T("Put the hold in the stash")).Button("shelter.store_all",
            new UiRect(x, y, storeW, btnH), Loc.T("Store hold"), body, 4 * scale))
            _move = online.ShelterMove(store: true, "", 0, all: true);
        // Take all appears only when the stash has lines, placed just right of the store button.
        if (view.Stash.Length > 0)
        {
            float takeAllW = Em.ButtonW(ui, body, Loc.T("Take all"), 110f, 20f);
            if (ui.Named(Loc.T("Take everything out of the stash")).Button("shelter.take_all",
                new UiRect(x + storeW + 8f * scale, y, takeAllW, btnH), Loc.T("Take all"), body, 4 * scale))
                _move = online.ShelterMove(store: false, "", 0, all: true);
        }
        y += rowH + 2 * scale;

        // The bottom rows: claim (when there is steel here), and the holdfast.
        float claimY = panel.Bottom - margin - small.LineHeight * 3 - 12 * scale
            - (view.ClaimSteel > 0 || view.Holdfast ? rowH + 4 * scale : 0);
        // Number of stash rows that fit above claimY, at least one: 200 units of space with a
        // 30-unit row gives 6.
        int rows = Math.Max(1, (int)((claimY - y) / rowH));
        // Scrolling only counts while the pointer is over the list, three rows per wheel unit; a
        // positive wheel value moves toward earlier rows.
        if (ui.Hovered(new(x, y, cw, claimY - y)) && ui.Wheel != 0)
            _scroll -= (int)MathF.Round(ui.Wheel * 3f);
        // With 10 stash lines and 6 rows the scroll stops at 4; a stash shorter than the visible
        // rows forces it to 0.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, view.Stash.Length - rows));
        for (int i = _scroll; i < view.Stash.Length && i < _scroll + rows; i++)
        {
            var line = view.Stash[i];
            // The 84-unit Take button sits at the right edge; the amount is placed left of it and
            // the commodity name is fitted into what remains.
            var take = new UiRect(panel.Right - margin - 84f * scale, y, 84f * scale, rowH - 2f * scale);
            string amount = Loc.F("{0:0.#} t", line.Tonnes);
            ui.Label(body, x, y + (rowH - body.LineHeight) / 2,
                Hud.Fit(body, line.Commodity, take.X - x - body.Measure(amount) - 20f * scale), Theme.Text);
            ui.Label(body, take.X - 10f * scale - body.Measure(amount), y + (rowH - body.LineHeight) / 2,
                amount, Theme.TextDim);
            // The commodity is part of the button id so each row's button is distinct.
            if (ui.Named(Loc.F("Take {0}", line.Commodity)).Button("shelter.take." + line.Commodity,
                take, Loc.T("Take"), body, 4 * scale))
                _move = online.ShelterMove(store: false, line.Commodity, 0, all: false);
            y += rowH;
        }
        // Drawn at the list's top, since the loop ran no rows and y did not move.
        if (view.Stash.Length == 0)
            ui.Label(small, x, y, Loc.T("The stash is empty."), Theme.TextDim);

        // The bottom rows always start at claimY, however many stash rows were drawn.
        y = claimY + 4 * scale;
        if (view.ClaimSteel > 0)
        {
            string claim = Loc.F("Claim as a holdfast  ({0:0} t steel, 1 claim kit)", view.ClaimSteel);
            float claimW = Em.ButtonW(ui, body, claim, 260f, 24f);
            if (ui.Named(Loc.T("Claim this shelter as a holdfast")).Button("shelter.claim",
                new UiRect(x, y, claimW, btnH), claim, body, 4 * scale, edge: Theme.Accent))
                _move = online.Territory(TerritoryCommandCode.Claim, Shelters.BodyIdOf(view.SiteId));
            y += rowH + 4 * scale;
        }
        if (view.Holdfast)
        {
            // An owned holdfast points the player to the Territory panel; another holder's is
            // named in the warning colour.
            ui.Label(small, x, y, view.YouOwn
                ? Loc.T("Yours. Build the Outpost, a Bay and platforms from the Territory panel.")
                : Loc.F("Held by {0}.", view.OwnerName),
                view.YouOwn ? Theme.Good : Theme.Warning);
            y += small.LineHeight + 2 * scale;
            ui.Label(small, x, y, Loc.F("Bays {0}  ·  platforms {1}  ·  signature C{2} (hidden at C{3}){4}",
                view.Bays, view.Platforms, view.Concealment, view.BaseConcealment,
                view.Hangar ? Loc.T("  ·  hangar: your escape pod heads here when it is nearest") : ""),
                Theme.TextDim);
            y += small.LineHeight + 2 * scale;
        }
        // The receipt is shown only when it answers this panel's latest command; an accepted one
        // prints an empty string, so only refusals show text.
        if (_move != Guid.Empty && online.LastReceipt is { } r && r.CommandId == _move)
            ui.Label(small, x, panel.Bottom - margin - small.LineHeight,
                r.Accepted ? "" : Refusal(r.Reason), r.Accepted ? Theme.Good : Theme.Warning);
    }

    /// <summary>
    /// Any reason not listed falls back to a general refusal sentence.
    /// </summary>
    private static string Refusal(ReasonCode reason) => reason switch
    {
        ReasonCode.DockIsBusy => Loc.T("Busy; try again."),
        ReasonCode.NotLanded => Loc.T("Land first."),
        ReasonCode.TerritoryHeld => Loc.T("Someone else holds this place; their stash is theirs."),
        ReasonCode.TerritoryNoKit => Loc.T("You need a claim kit."),
        ReasonCode.NoCargo => Loc.T("Nothing to move."),
        ReasonCode.NoCapacity => Loc.T("No room in the hold."),
        ReasonCode.ShelterStashFull => Loc.T("The stash is full."),
        _ => Loc.T("The shelter will not take that."),
    };
}
