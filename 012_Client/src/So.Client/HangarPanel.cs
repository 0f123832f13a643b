using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// The hangar's tabs (Round 97): Fit, Fleet, Yard, Looks and Crew share one
/// board window; selecting a tab opens its panel and closes the others.
/// </summary>
internal sealed class HangarPanel : IFullPanel
{
    public FitPanel Fit { get; } = new();
    public FleetPanel Fleet { get; } = new();
    public LooksPanel Looks { get; } = new();
    public SkinPicker Skins { get; } = new();
    public CrewPanel Crew { get; } = new();

    private string _shipName = "";
    bool _window;

    public HangarTab Tab { get; private set; }
    /// <summary>Set when a tab is selected (the caller asks the server for
    /// that tab's data); cleared once <see cref="AskFor"/> has asked.</summary>
    public HangarTab? Opened { get; set; }

    // ---- IFullPanel (Round 116) ---------------------------------------------

    /// <summary>Whether the board is showing.</summary>
    public bool Open { get; private set; }
    public UiRect Area { get; private set; }

    public void Show(HangarTab tab, string shipName = "")
    {
        Open = true;
        Select(tab, shipName);
    }
    public void ToggleFleet()
    {
        // A second Fleet press closes the board; from any other tab it switches to Fleet.
        if (Open && Tab == HangarTab.Fleet) { Close(); return; }
        Show(HangarTab.Fleet);
    }
    /// <summary>Toggle the Crew tab (Round 136) — the K binding's open/close.</summary>
    public void ToggleCrew()
    {
        if (Open && Tab == HangarTab.Crew) { Close(); return; }
        Show(HangarTab.Crew);
    }

    /// <summary>Select a tab (Round 97): its window opens, the others close;
    /// the same tab again stays open. The caller asks the server for that
    /// tab's data via <see cref="Opened"/>.</summary>
    void Select(HangarTab tab, string? shipName = null)
    {
        // Null keeps the ship chosen earlier, so switching tabs leaves Looks on the same ship.
        if (shipName != null) _shipName = shipName;   // Show() opens a tab with its ship
        // Round 105: selecting the already-open tab doesn't close — stay and
        // re-ask the server for the tab's data.
        if ((Fit.Open || Fleet.Open || Looks.Open || (Open && Tab == HangarTab.Crew)) && tab == Tab)
        { Opened = tab; return; }
        // Skins closes as well. Crew has no case below, so only Tab and Opened change for it.
        Fit.Close(); Fleet.Close(); Looks.Close(); Skins.Close();
        Tab = tab;
        switch (tab)
        {
            case HangarTab.Fit: Fit.Show(); break;
            case HangarTab.Fleet: Fleet.Show(false); break;
            case HangarTab.Yard: Fleet.Show(true); break;   // the shipyard
            case HangarTab.Looks: Looks.Show(_shipName); break;
        }
        Opened = tab;
    }
    /// <summary>Round 138: take the plan view's open request (the picks were
    /// chosen with the simulated pilot's stats); <c>skills</c> is stamped.</summary>
    public string? TakePlanRequest(So.Sim.Skills.SkillSet? skills)
    {
        var request = Fleet.PlanRequest;
        if (request == null) return null;
        // Cleared before use so each plan request is taken only once.
        Fleet.PlanRequest = null;
        if (skills != null) Fit.Skills = skills;
        Fit.ShowPlan(request);
        return request;
    }

    /// <summary>Round 108: a hull's skin picker, opened from the fleet roster.</summary>
    public void ShowSkins(string hullType, string shipName)
    {
        Show(HangarTab.Looks);
        Skins.Show(hullType, shipName);
    }
    public void Close()
    {
        Open = false;
        Fit.Close(); Fleet.Close(); Looks.Close(); Skins.Close();
    }
    void IFullPanel.Close(UiContext ui) => Close();
    /// <summary>Round 165 — Airlock ESC ladder: innermost open panel closes
    /// first; the board shuts when none are open.</summary>
    public void Back(UiContext ui)
    {
        if (Tab == HangarTab.Looks && Skins.Open) { Skins.Close(); return; }
        if ((Tab is HangarTab.Fit or HangarTab.Yard) && Fit.Info.Open)
        { Fit.Info.Close(); return; }
        if (Tab == HangarTab.Yard && Fit.Planning) { Fit.EndPlan(); return; }
        // Round 179 (bug): the rename modal leaks the Esc backstop — a window
        // that owns the keyboard must own Esc; CancelNaming also drops focus.
        if (Tab == HangarTab.Fleet && Fleet.CancelNaming()) { ui.Focus(null); return; }
        Close();
    }

    /// <summary>Round 150 — adopts Round 148's StationChrome desktop header:
    /// Airlock + one tab row at the card edge; sub-windows (skins / info /
    /// naming / plan) get a back cap. Returns false when the board is closed.</summary>
    public bool Begin(UiContext ui, UiFont title, UiFont body, UiFont small,
        string? station = null)
    {
        if (!Open) return false;
        var s = ui.Scale;
        var pad = 18 * s;
        // Round 168 (fix 104): full-panel size, 1180x720 px at scale 1.0
        var w = 1180 * s;
        var h = 720 * s;
        var card = HudChrome.FullPanel(ui, w, h, 0);
        PanelChrome.BeginWindow(ui, "hangar", ref card, title, pad);
        _window = true;
        var crumb = station is { Length: > 0 }
            ? Loc.F("Hangar  ·  {0}", station) : Loc.T("Hangar");
        var hasBack = (Tab == HangarTab.Looks && Skins.Open)
            || (Tab == HangarTab.Fleet && Fleet.Naming)
            || (Tab == HangarTab.Yard && Fit.Planning)
            || ((Tab is HangarTab.Fit or HangarTab.Yard) && Fit.Info.Open);
        var head = StationChrome.BackBar(ui, card, title, body, small, [crumb], "hangar",
            pad, hasBack, null, 10, false);
        // Every early false return must call End first to balance BeginWindow.
        if (head.Closed) { Close(); End(ui); return false; }
        if (head.Back)
        {
            Back(ui);
            // Back falls through to Close when no sub-window is open, so the board may be gone
            // here.
            if (!Open) { End(ui); return false; }   // Back shut the whole board.
        }
        // Tab row sits on the chrome row, right of the title.
        var tabX = head.TitleRight + 24 * s;
        // Round 205: Em.Row keeps the tab row tall enough for the body font.
        var tabH = MathF.Max(28 * s, Em.Row(ui, body, 28, 1));
        var tabWidths = TabNames.Select(n => body.Measure(Loc.T(n)) + 28 * s).ToArray();
        var rowW = tabWidths.Sum() + 6 * s * (tabWidths.Length - 1);
        var tabY = head.Top;
        var searchY = head.Below;
        // Round 204 (fix 21): a starved chrome row keeps the five tabs together
        // on a row of their own below it instead of overrunning the tools.
        if (tabX + rowW > head.ToolsRight) { tabX = card.X + pad; tabY = head.Below + 6 * s; searchY = tabY + tabH; }
        // Round 207 (bug 23): the open tab shows a lit accent — pass the tab
        // colour explicitly so the button never falls back to a dim default.
        for (var i = 0; i < TabNames.Length; i++)
        {
            // The cast relies on TabNames being in the same order as the HangarTab values.
            var tab = (HangarTab)i;
            var is_open = tab == Tab;
            if (ui.Named(Loc.F("Hangar tab: {0}", Loc.T(TabNames[i]))).Button(
                    $"hangar.tab.{TabNames[i].ToLowerInvariant()}",
                    new UiRect(tabX, tabY, tabWidths[i], tabH), Loc.T(TabNames[i]), body,
                    4 * s, edge: is_open ? Theme.Accent : null) && !is_open) Select(tab);
            tabX += tabWidths[i] + 6 * s;
        }
        // Round 169: the pilot hint only paints when the tabs share the
        // chrome row.
        if (tabY == head.Top)
            PanelChrome.Hint(ui, ref head, small,
                Tab == HangarTab.Crew ? GameAction.Crew : GameAction.Fleet, tabX);
        // The content area starts 8*s below whichever row ends lowest.
        Area = new UiRect(card.X, searchY + 8 * s, card.W, card.Bottom - searchY - 8 * s);
        return true;
    }
    public void End(UiContext ui)
    {
        // End may follow a Begin that returned false; it only ends a window Begin opened.
        if (!_window) return;
        _window = false;
        ui.EndWindow();
    }
    public void AskFor(GameClient online, bool docked)
    {
        if (Opened is not { } tab) return;
        // Cleared even when nothing is sent, so an undocked Fit selection is not retried on
        // docking.
        Opened = null;
        switch (tab)
        {
            case HangarTab.Fit:
                if (docked) { online.QueryFitting(); online.QueryMarket(); online.QueryCrafting(); online.QueryPlans(online.OwnFit.Hull.Id); }
                break;
            case HangarTab.Fleet: online.QueryFleet(); break;
            case HangarTab.Yard:
                online.QueryFleet();
                if (docked) online.QueryShipyard();
                break;
            case HangarTab.Crew: online.CrewAction(CrewCommandCode.List, "", "", false); break;   // Round 136 — pure reads
            case HangarTab.Looks: break;                      // client-side catalogue work
        }
    }
    public void DockFirst(UiContext ui, UiFont body, string text)
        => ui.Label(body, Area.X + 18 * ui.Scale, Area.Y + 20 * ui.Scale, text, Theme.TextDim);

    /// <summary>Tab names, in the Airlock's order (Round 136: Crew joined).</summary>
    public static readonly string[] TabNames = ["Fit", "Fleet", "Yard", "Looks", "Crew"];
}
