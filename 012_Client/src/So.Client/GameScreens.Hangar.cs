using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The hangar (its fit, fleet, yard, looks and crew tabs), the workshop and the jobs board: opened by
/// the Hangar row and its key, the crew key, the Workshop row where the dock has one, and the jobs
/// board; drawn each frame from the <see cref="GameClient"/>, and what each asks for sent the way the
/// panel's own code says (a fit, a module bought, a layout or plan, a skin worn, a ship named, a
/// recipe started or collected, a job taken). The fleet, yard, crew and board send their own
/// commands through the client they are drawn with.
/// </summary>
internal sealed partial class GameScreens
{
    /// <summary>
    /// The hangar panel keeps its tab, its fit, fleet, crew and skin views, and the area those
    /// views draw in from one frame to the next.
    /// </summary>
    private readonly HangarPanel _hangar = new();
    private readonly CraftingPanel _crafting = new();
    /// <summary>The jobs board: the journal's panel (<see cref="_journal"/>, drawn with the maps' screens) on its jobs tab.</summary>
    private LogisticsPanel _jobs => _journal;
    /// <summary>The last fit command the hangar sent, whose refusal its status line shows.</summary>
    private Guid _fitSent;
    /// <summary>The last command the workshop sent, whose refusal its status line shows.</summary>
    private Guid _craftSent;

    /// <summary>The ship pictures the fit stage draws (the flown ship, a plan's fit), from the fit models the start builds.</summary>
    public IStageArt? Art
    {
        get => ShipStage.Art;
        set => ShipStage.Art = value;
    }

    /// <summary>The flown ship as the fleet view lists it; null until a fleet view has come.</summary>
    internal static FleetShipInfo? Flown(GameClient online) =>
        online.Fleet?.Ships.FirstOrDefault(s => online.Welcome is { } w && s.LiveShipId == w.YourShipId);

    /// <summary>The hangar, opened on a tab with the flown ship's name.</summary>
    private void ShowHangar(GameClient online, HangarTab tab) => _hangar.Show(tab, Flown(online)?.Name ?? online.OwnName ?? "");

    /// <summary>The hangar, the workshop over it and the jobs board under it, each with what it asked for sent.</summary>
    private void DrawHangarScreens(GameClient online)
    {
        var (title, body, small, _) = _fonts;
        var docked = online.DockedBody;
        // Undocked, the jobs board is told so and the workshop is closed, so it never stays open
        // without a dock.
        if (docked is null)
        {
            _jobs.Undocked();
            _crafting.Close();
        }
        // The board is drawn before the hangar's Begin, so a hangar it opens or retabs draws in
        // this same frame.
        if (_jobs.Open)
            DrawJobs(online);
        if (_hangar.Begin(_ui, title, body, small, docked?.Name))
        {
            _hangar.AskFor(online, docked != null);
            switch (_hangar.Tab)
            {
                case HangarTab.Fit:
                // The guarded Yard case is tested before the plain one, so a yard with a plan open
                // in the fit view draws that fit, not the fleet.
                case HangarTab.Yard when _hangar.Fit.Open:
                    DrawFit(online, docked);
                    break;
                case HangarTab.Fleet:
                case HangarTab.Yard:
                    DrawFleet(online);
                    break;
                case HangarTab.Looks:
                    DrawLooks(online);
                    break;
                case HangarTab.Crew:
                    _hangar.Crew.Draw(_ui, title, body, small, online, _hangar.Area);
                    break;
            }
            _hangar.End(_ui);
        }
        if (docked is { } here && _crafting.Open)
            DrawWorkshop(online, here);
    }

    /// <summary>The fit tab: the flown ship and its fit, or a plan; the change, purchase, layout or plan it asks for is sent.</summary>
    private void DrawFit(GameClient online, Body? docked)
    {
        var (title, body, small, _) = _fonts;
        var fit = _hangar.Fit;
        fit.Skills = online.Skills;
        fit.SkinsEnabled = online.Skins != null;
        var stock = docked is { } here ? StockAt(online, here) : null;
        // The status shows only while the latest receipt is a refusal of the command this tab
        // sent. Any later receipt, or a refusal of another screen's command, leaves the line
        // empty.
        var (status, colour) = online.LastReceipt is { Accepted: false } refused && refused.CommandId == _fitSent
            ? FitPanel.Status(refused.Reason, refused.ReasonParams) : ("", Theme.TextDim);
        // A change with a module fits it to the socket; one without empties the socket.
        if (fit.Draw(_ui, title, body, small, online.OwnFit, docked?.Name ?? "", status, colour, stock, _hangar.Area) is { } change)
            _fitSent = change.Module is { } module ? online.FitModule(change.Socket, module) : online.RemoveModule(change.Socket);
        // Saving keeps the name the slot already has in the stock; with no stock, or no layout in
        // that slot, it is named from its number, so slot 2 becomes "Layout 2".
        if (fit.LayoutRequest is { } layout)
            _fitSent = layout.Save
                ? online.SaveLayout(layout.Slot, stock?.Layouts.FirstOrDefault(l => l.Slot == layout.Slot).Name ?? Loc.F("Layout {0}", layout.Slot))
                : online.LoadLayout(layout.Slot);
        // Each request is cleared before its command goes, so it is sent once and not again next
        // frame.
        if (fit.BuyRequest is { } buy)
        {
            fit.BuyRequest = null;
            _fitSent = online.BuyModule(buy.Module, 1, buy.Socket, buy.Order);
        }
        if (fit.DeleteRequest is { } deleted)
        {
            fit.DeleteRequest = null;
            _fitSent = online.DeleteLayout(deleted);
        }
        // A plan save is cleared only when a plan hull and plan fit are both there; otherwise it
        // stays pending and is tried again next frame.
        if (fit.PlanSaveRequest is { } save && fit.PlanHull is { } hull && fit.PlanFit is { } planned)
        {
            fit.PlanSaveRequest = null;
            _fitSent = online.SavePlan(hull, save.Slot, save.Name, planned.Layout.Entries.Select(e => (e.Socket, e.Module)));
        }
        if (fit.PlanDeleteRequest is { } planDeleted && fit.PlanHull is { } planHull)
        {
            fit.PlanDeleteRequest = null;
            _fitSent = online.DeletePlan(planHull, planDeleted);
        }
        if (fit.PlanFitRequest is { } planFit)
        {
            fit.PlanFitRequest = null;
            _fitSent = online.FitPlan(planFit.Slot, planFit.Cap);
        }
        if (fit.MakeRequest is { } recipe)
        {
            fit.MakeRequest = null;
            // A make request opens the workshop's order for that recipe, and whatever that order
            // returns is sent as the workshop would send it.
            Craft(online, _crafting.ShowOrder(online.QueryCrafting(), recipe));
        }
        if (fit.SkinRequested)
        {
            fit.SkinRequested = false;
            _hangar.ShowSkins(SkinArt.Of(online.OwnFit.Hull.Id), Flown(online)?.Name ?? online.OwnName ?? "");
        }
    }

    /// <summary>What the fit tab offers at a dock: the fitting view's storage and layouts, the market's makers,
    /// the credits, where else a module is sold, the recipes known here and the hull's plans.</summary>
    private static FitStock? StockAt(GameClient online, Body docked)
    {
        // There is no stock until a fitting view has come.
        if (online.Fitting is not { } fitting)
            return null;
        // The market's makers count only when its view is for this same system and body, so a view
        // left over from another dock offers none.
        var market = online.Market is { } m && m.SystemId == online.SystemId && m.BodyId == docked.Id ? m : null;
        var stock = FitStock.From(fitting) with
        {
            Makers = market?.Makers ?? [],
            Credits = online.Credits,
            Elsewhere = KnownElsewhere.Modules(online.Galaxy, MarketBuilder.Cached(online.Galaxy, EconomyCatalog.Default),
                online.Known, online.SystemId, docked.Id),
            Recipes = Program.RecipesAt(online, docked.Id),
        };
        // Plans and their cap are added only when plans for the flown hull are known.
        return online.PlansFor(online.OwnFit.Hull.Id) is { } plans ? stock with { Plans = plans.Plans, MaxPlans = plans.MaxPlans } : stock;
    }

    /// <summary>The fleet and yard tabs: they send their own orders; a ship named, a skin or a plan asked for is taken here.</summary>
    private void DrawFleet(GameClient online)
    {
        var (title, body, small, _) = _fonts;
        var fleet = _hangar.Fleet;
        fleet.SkinsEnabled = online.Skins != null;
        fleet.Draw(_ui, title, body, small, online, _hangar.Area);
        if (fleet.NameRequest is { } named)
        {
            fleet.NameRequest = null;
            // The fleet panel keeps the command's id, so it can find the receipt that answers the
            // name.
            fleet.NameSent = online.NameShip(named.Id, named.Name);
        }
        if (fleet.SkinRequest is { } skin)
        {
            fleet.SkinRequest = null;
            _hangar.ShowSkins(skin.Ship, skin.Skin);
        }
        // A plan asked for from the fleet or yard is taken by the hangar, with the skills to check
        // it against.
        _hangar.TakePlanRequest(online.Skills);
    }

    /// <summary>The looks tab: every look owned, worn or taken off, and the flown ship named; or a hull's skin picker.</summary>
    private void DrawLooks(GameClient online)
    {
        var (title, body, small, _) = _fonts;
        // While the skin picker is open it replaces the looks list; a true return opens the store.
        if (_hangar.Skins.Open)
        {
            if (_hangar.Skins.Draw(_ui, body, small, online, _hangar.Area))
                Open(GameMenuAction.Store);
            return;
        }
        var flown = Flown(online);
        var rows = LooksPanel.Rows(online.Skins, LooksPanel.OwnedHulls(online), SkinArt.Of(online.OwnFit.Hull.Id));
        var face = online.Welcome is { } welcome ? online.ProfileLooksOf(welcome.YourShipId)?.Face : null;
        switch (_hangar.Looks.Draw(_ui, title, body, small, rows, face, ProfileLook.Own(online.Skins), flown != null, _hangar.Area))
        {
            case LooksAction.Wear wear:
                online.ApplySkin(wear.Target, wear.ItemId, wear.Slot);
                break;
            // A name with no flown ship in the fleet view is dropped.
            case LooksAction.Name name when flown != null:
                online.NameShip(flown.FleetId, name.Text);
                break;
        }
    }

    /// <summary>The workshop at the dock, and the request it makes sent.</summary>
    private void DrawWorkshop(GameClient online, Body docked)
    {
        var (title, body, small, _) = _fonts;
        _crafting.OwnFit = online.OwnFit;
        var receipt = online.LastReceipt;
        var (status, colour) = receipt is { Accepted: false } && receipt.CommandId == _craftSent
            ? CraftingPanel.Status(receipt.Reason, receipt.ReasonParams) : ("", Theme.TextDim);
        Craft(online, _crafting.Draw(_ui, title, body, small, online.Crafting, online.CraftingNowMs, docked.Name, status, colour,
            online.Skills, online.Industry, online.Preview, receipt, (online.SystemId, docked.Id), online.Origin, online.Science));
        if (_crafting.MarketRequested)
        {
            _crafting.MarketRequested = false;
            Open(GameMenuAction.Market);
        }
    }

    /// <summary>What the workshop asked for, sent as the client's command of the same name.</summary>
    private void Craft(GameClient online, CraftingRequest? request)
    {
        // Reload and Preview return before the id is stored, so a refusal of either never shows on
        // the workshop's status line.
        switch (request)
        {
            case CraftingRequest.Reload:
                _crafting.Asked(online.QueryCrafting());
                return;
            case CraftingRequest.Preview p:
                online.PreviewBuild(p.Kind, p.Job, p.Runs, p.Facility, p.CargoRecipe, p.CargoRuns);
                return;
        }
        // A request of no listed kind, including none at all, keeps the last command's id, so its
        // refusal stays shown.
        _craftSent = request switch
        {
            CraftingRequest.Craft c => online.StartCraft(c.Recipe, c.Runs),
            CraftingRequest.Research r => online.StartResearch(r.Project, r.Labs),
            CraftingRequest.Install i => online.InstallAugment(i.Item),
            CraftingRequest.BuildLab => online.BuildLab(),
            CraftingRequest.Collect c => online.Collect(c.IsResearch, c.ToHold),
            CraftingRequest.Learn l => online.LearnBlueprint(l.Item),
            CraftingRequest.RefineOrder r => online.SetRefineOrder(r.Ores),
            CraftingRequest.Place p => online.PlaceBuild(p.Kind, p.Job, p.Runs, p.Facility, p.BuyMissing, p.Repeat, p.Reserve, p.Split, p.CargoRecipe, p.CargoRuns),
            CraftingRequest.Queue q => online.CommandQueue(q.Kind, q.Order),
            CraftingRequest.UpgradeHangar => online.UpgradeHangar(),
            CraftingRequest.Analyse a => online.Analyse(a.Item, a.Count, a.Aboard),
            CraftingRequest.CollectBench b => online.CollectBench(b.Slot, b.ToHold),
            CraftingRequest.ScienceRefresh => online.ScienceQuery(),
            CraftingRequest.Purge => online.Purge(),
            CraftingRequest.BuildStation => online.BuildScienceStation(),
            CraftingRequest.StationBuy b => online.SetStationBuy(b.Kind, b.Price),
            CraftingRequest.SellSamples s => online.SellSamplesToStation(s.Item, s.Count),
            CraftingRequest.TakeStock => online.TakeStationStock(),
            CraftingRequest.CloneFee f => online.SetCloneFee(f.PerLevel),
            CraftingRequest.InstallBiohack b => online.InstallBiohack(b.Item),
            CraftingRequest.RemoveBiohack b => online.RemoveBiohack(b.Biohack),
            _ => _craftSent,
        };
    }

    /// <summary>The hangar, fitting and workshop hand-offs the jobs board makes (it sends its own commands).</summary>
    private void DrawJobs(GameClient online)
    {
        _jobs.Notices = Notices;
        if (_jobs.HangarRequest)
        {
            _jobs.HangarRequest = false;
            ShowHangar(online, HangarTab.Fleet);
        }
        if (_jobs.EditFleetRequest is { } fleetId)
        {
            _jobs.EditFleetRequest = null;
            ShowHangar(online, HangarTab.Fleet);
            _hangar.Fleet.SelectFleetId(fleetId);
        }
        if (_jobs.FitRequest is { } module)
        {
            _jobs.FitRequest = null;
            ShowHangar(online, HangarTab.Fit);
            _hangar.Fit.ShowFor(online.OwnFit, module);
        }
        if (_jobs.WorkshopRequest)
        {
            _jobs.WorkshopRequest = false;
            Open(GameMenuAction.Crafting);
        }
    }
}
