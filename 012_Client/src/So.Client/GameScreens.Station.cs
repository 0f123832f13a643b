using So.ClientCore;
using So.Contracts;
using So.Sim.Social;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The station's screens: the market and broker, the store, and at a dock the port with what it
/// has (the bar, the tasting hall, the shelter's stash), the chores the docking prompt settles,
/// and in flight the prompt to dock where a dock is in reach.
/// </summary>
internal sealed partial class GameScreens
{
    private readonly MarketPanel _market = new();
    private readonly StorePanel _store = new();
    private readonly BarPanel _bar = new();
    private readonly TastingHallPanel _hall = new();
    private readonly ShelterPanel _shelter = new();
    private readonly DockingPrompt _dockPrompt = new() { Prefs = StationPrefs.Load(StationPrefs.DefaultPath) };
    /// <summary>
    /// The (system, body) of the dock the ship is at; it is null while the ship is not docked.
    /// </summary>
    private (uint System, uint Body)? _portAt;

    /// <summary>The market on the tab it leads with: buy and sell at a dock, the broker away from one.</summary>
    private void ShowMarket(GameClient online) =>
        _market.Show(online, online.DockedBody.HasValue ? MarketPanel.Tab.Trade : MarketPanel.Tab.Broker);

    /// <summary>The station's screens this frame, each with what it reads from the connection, and
    /// what they ask sent.</summary>
    private void DrawStation(GameClient online)
    {
        var (title, body, small, _) = _fonts;
        // A docked body counts only while flying.
        var docked = online.Flying ? online.DockedBody : null;
        Arrive(online, docked);
        // The port and docking prompt are drawn only while no host screen is open.
        if (online.Flying && !_host.AnyOpen)
            DrawPort(online, docked);

        // The market uses the dock prompt's prefs when it has none of its own.
        _market.Prefs ??= _dockPrompt.Prefs;
        if (_market.Draw(_ui, title, body, small, TradeScreen.For(online), Hud.BodyShown(docked?.Name), online, docked.HasValue) is { } trade)
            online.Trade(trade.Commodity, trade.Tonnes, trade.Sell);
        if (_market.TakeHangarRequest())
            Open(GameMenuAction.Ship);
        _store.Draw(_ui, title, body, small, online);
        _bar.Draw(_ui, title, body, small, online);
        if (_hall.Open)
            _hall.Draw(_ui, title, body, small, online);
        _shelter.Draw(_ui, title, body, small, online);
    }

    /// <summary>A new dock: its bar and tasting hall are asked after. Leaving one forgets them, and
    /// the screens of its services close.</summary>
    private void Arrive(GameClient online, Body? docked)
    {
        (uint, uint)? at = docked is { } b ? (online.SystemId, b.Id) : null;
        // The same dock, or staying undocked, changes nothing; the bar and hall are asked after
        // once per arrival.
        if (_portAt == at)
            return;
        // Moving from one dock straight to another, such as from body 7 to body 9, forgets the old
        // bar and hall and closes their screens before the new ones are probed.
        if (_portAt != null)
        {
            online.ForgetBar();
            online.ForgetTastingHall();
            _market.Undocked();
            _bar.Close();
            _hall.Close();
            _shelter.Close();
        }
        _portAt = at;
        if (at is var (system, body))
        {
            online.ProbeBar(system, body);
            online.ProbeTastingHall(system, body);
        }
    }

    /// <summary>The body the ship is inside but too fast to land on, when it is neither docked nor in reach of a dock.</summary>
    internal static Body? TooFast(GameClient online, Body? docked, Body? dockable)
    {
        Body? tooFast = null;
        // Only bodies that allow docking count, and only when the ship is neither docked nor in
        // reach of a dock. Inside means a distance of no more than the body's radius; where bodies
        // overlap, the last one listed wins.
        if (docked is null && dockable is null)
            foreach (var candidate in online.Bodies)
                if (!candidate.NoDock && (online.Predicted.Position - candidate.Position).Length <= candidate.Radius)
                    tooFast = candidate;
        return tooFast;
    }

    /// <summary>In flight the prompt to dock; at a dock the port with the tiles of what it has,
    /// each opening its screen, and above it the chores to settle.</summary>
    private void DrawPort(GameClient online, Body? docked)
    {
        var own = online.Predicted;
        // A dock in reach is sought only while undocked, within the hull's dock speed.
        Body? dockable = docked is null ? Piloting.DockableBody(own, online.Bodies, null, online.Hull.DockSpeed) : null;
        Body? tooFast = TooFast(online, docked, dockable);
        uint system = online.SystemId;
        var bar = docked is { } here ? online.BarHere(system, here.Id) : null;
        var shelter = online.ShelterHere;
        // The docking prompt's button holds the interact key, as the sector map's Dock does.
        if (_hud.DrawDocking(_ui, docked, dockable, tooFast, online.SectorName,
                docked is { } port && online.PlacedStation(system, port.Id) != null, out var tile,
                crafting: online.Connected, store: true,
                faction: Factions.OfSystem(online.Galaxy.Find(system)),
                hall: docked is { } hall ? TastingHallPanel.ButtonFor(online, system, hall.Id) : null,
                craftingTile: online.CraftingHere, shelter: shelter != null,
                bar: bar is { Kind: not BarKindCode.None } b ? ClientText.T(PortBars.Skin((BarKind)b.Kind).Name) : null,
                barBuild: bar?.CanBuild == true))
            HoldInteract();
        switch (tile)
        {
            case "Trade": Open(GameMenuAction.Market); break;
            case "Store": Open(GameMenuAction.Store); break;
            case "Ship": Open(GameMenuAction.Ship); break;
            case "Crafting": Open(GameMenuAction.Crafting); break;
            case "Jobs": Open(GameMenuAction.Jobs); break;
            case "Bar": _bar.Show(online); break;
            case "Hall": _hall.Show(online); break;
            // A shelter takes the Services tile when there is one here; otherwise the next case
            // opens the journal's storage section.
            case "Services" when shelter != null: _shelter.Show(online); break;
            case "Services": _jobs.ShowServices(online, LogisticsPanel.ServicesSection.Storage); break;
        }
        if (docked != null && _hud.PortPanel is { } panel)
            _dockPrompt.Draw(_ui, _fonts.Text, _fonts.Small, online, panel);
    }

    /// <summary>QA's steps at the port: the Services screen, on the section a step names.</summary>
    private Func<bool>? StationStep(string id)
    {
        if (Online is not { } online)
            return null;
        switch (id.Split('.'))
        {
            // The step is done once the journal shows its Services tab.
            case ["port", "services"]:
                _jobs.ShowServices(online, LogisticsPanel.ServicesSection.Storage);
                return () => _jobs.Open && _jobs.Showing == LogisticsPanel.Tab.Services;
            case ["services", "section", var name] when Enum.TryParse(name, true, out LogisticsPanel.ServicesSection section):
                _jobs.ShowServices(online, section);
                return () => _jobs.Open && _jobs.Showing == LogisticsPanel.Tab.Services && _jobs.Section == section;
            default:
                return null;
        }
    }

    /// <summary>QA's chores of the docking prompt (<c>port.repair</c>, <c>port.refuel</c>), done as its
    /// button does them: the command sent; null when the step names no chore or the ship is not docked.</summary>
    private Guid? PortChore(string id) =>
        Online is { DockedBody: not null } online && id.Split('.') is ["port", var chore] && Enum.TryParse(chore, true, out DockChore kind)
            ? _dockPrompt.Do(online, new DockChoreItem(kind, 0), Factions.OfSystem(online.Galaxy.Find(online.SystemId)) ?? "independent")
            : null;
}
