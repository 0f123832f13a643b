/*
 * Draws the editor for one fleet ship's order card row by row, and hands the finished order to
 * SetFleetOrder on the online control when Start is pressed. The card is an immutable record.
 * Every click builds a changed copy with `with` and stores it in two places: the local o, so rows
 * drawn later in the same frame already see it, and the _card field, so the edit carries over to
 * the next frame. Which rows appear and which values are allowed depend on the chosen job and on
 * live skill ranks read through the online control. Values that a rank or situation no longer
 * permits are reset while drawing. Each row helper takes the current y and returns the y to draw
 * the next row at, so rows stack from top to bottom.
 */
using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Fleet;
using So.Sim.Mining;
using So.Sim.World;
using So.UI;

namespace So.Client;

internal sealed partial class FleetPanel : IFullPanel
{
    /// <summary>
    /// Draws the job-specific rows, then the risk row, the optional "More" section, a status line
    /// and the Start button for card o. Nothing is returned. Each edit is written into _card as
    /// well as o, which is how an edit outlives this call.
    /// </summary>
    private void DrawOrder(UiContext ui, UiFont body, UiFont small,
        IFleetControl online, FleetView fleet, FleetShipInfo ship, UiRect r, float y, uint[] known, FleetOrderInfo o)
    {
        float scale = ui.Scale;
        y = Row(ui, small, r, y, "Job", out float x);
        // A ship drawing a wage (Wage above zero) is offered only travel and coming along. Every
        // other job is reserved for ships with no wage.
        FleetJobCode[] jobs = ship.Wage > 0
            ? [FleetJobCode.GoToSystem, FleetJobCode.Sightseeing]
            : [FleetJobCode.GoToSystem, FleetJobCode.Guard, FleetJobCode.TrackBelt, FleetJobCode.PickUp,
               FleetJobCode.Watch, FleetJobCode.WreckScrap, FleetJobCode.SellTrack, FleetJobCode.Sightseeing];
        for (int j = 0; j < jobs.Length; j++)
        {
            FleetJobCode job = jobs[j];
            // Exactly one job shows selected, the one equal to o.Job. Picking another job keeps
            // all other card fields, so targets chosen for the old job stay in the record.
            if (Toggle(ui, small, $"card.job.{job}", ref x, y, Loc.T(job.ToString()), o.Job == job, true))
            {
                // Coming along with you starts out cleared for hostile space and ready to fight.
                o = _card = (job != FleetJobCode.Sightseeing || o.Job == job)
                    ? o with { Job = job }
                    : o with { Job = job, Risk = AllowedRiskCode.HostilePermitted, Fight = true };
            }
        }
        // Each row takes 32 units at scale 1, so at a UI scale of 1.5 the next row starts 48
        // pixels lower.
        y += 32 * scale;

        // Only the chosen job's rows are drawn. Fields used by other jobs are not touched here
        // unless a branch below clears them.
        switch (o.Job)
        {
            case FleetJobCode.GoToSystem:
            case FleetJobCode.Guard:
                // Pick the system, then the body there.
                y = PickSystem(ui, small, r, y, "Where", known, o.TargetSystem,
                    s => o = _card = o with { TargetSystem = s });
                y = PickBody(ui, small, r, y, "At", o.TargetSystem, o.TargetBody, false,
                    b => o = _card = o with { TargetBody = b });
                break;
            // The braces give this case its own scope, so locals such as belts, lodes and rank do
            // not clash with the names used in other cases.
            case FleetJobCode.TrackBelt:
                {
                    // A shorter list of systems with belts, or every known system when there is none.
                    uint[] belts = [.. known.Where(s => Galaxy.Launch.Find(s) is { Belts.Count: > 0 })];
                    // When the filter finds no system with belts, the full known list is offered
                    // instead. This way the picker is not handed an empty list while known has
                    // entries.
                    y = PickSystem(ui, small, r, y, "Belt in", belts.Length > 0 ? belts : known, o.TargetSystem,
                        s => o = _card = o with { TargetSystem = s });

                    // The belts of the chosen system, by number.
                    int belts_ = Galaxy.Launch.Find(o.TargetSystem)?.Belts.Count ?? 0;
                    y = Row(ui, small, r, y, "Belt", out x);
                    // belts_ is zero when the chosen system is unset or not in the launch galaxy,
                    // and then no belt toggles appear.
                    for (int b = 0; b < belts_; b++)
                    {
                        // A belt shows selected only while no lode is chosen. Picking a belt
                        // clears both lodes, so a belt choice overrides any lode.
                        if (Toggle(ui, small, $"card.belt.{b}", ref x, y, Loc.F("Belt {0}", b + 1), o.Lode == 0 && o.Belt == b, true))
                            o = _card = o with { Belt = b, Lode = 0, Lode2 = 0 };
                    }
                    y += 32 * scale;

                    // Lodes are listed only from rank one of this skill. Below it the list is
                    // empty, and the clearing branch below resets any lode left on the card.
                    int rank = online.LiveRank("remote.lode_workers");
                    IReadOnlyList<LodeSite> lodes = rank >= 1 ? online.LodesIn(o.TargetSystem) : [];
                    if (lodes.Count == 0)
                    {
                        // No lode to send it to (or no rank to send it): clear a lode choice that no
                        // longer applies.
                        if (o.Lode != 0 || o.Lode2 != 0) o = _card = o with { Lode = 0, Lode2 = 0 };
                    }

                    if (lodes.Count > 0)
                    {
                        y = Row(ui, small, r, y, "Lode", out x);
                        // At most the first four lodes of the system are offered. A lode chosen
                        // earlier that is not among these four stays on the card but shows no
                        // selected toggle.
                        foreach (LodeSite site in lodes.Take(4))
                        {
                            if (Toggle(ui, small, $"card.lode.{site.Number}", ref x, y, Loc.F("Lode {0}", site.Number), o.Lode == site.Number, true))
                                o = _card = o with
                                {
                                    Lode = site.Number,
                                    // The same lode cannot be both the first and the second.
                                    Lode2 = o.Lode2 == site.Number ? 0 : o.Lode2
                                };
                        }
                        y += 32 * scale;

                        // A second lode, from rank three.
                        if (rank >= 3 && o.Lode != 0)
                        {
                            y = Row(ui, small, r, y, "Then lode", out x);
                            if (Toggle(ui, small, "card.lode2.none", ref x, y, Loc.T("None"), o.Lode2 == 0, true))
                                o = _card = o with { Lode2 = 0 };
                            // The first lode is left out, then up to three remain. For example,
                            // with lodes 1 to 5 and Lode = 2, the choices are 1, 3 and 4.
                            foreach (LodeSite site in lodes.Where(l => l.Number != o.Lode).Take(3))
                            {
                                if (Toggle(ui, small, $"card.lode2.{site.Number}", ref x, y, Loc.F("Lode {0}", site.Number), o.Lode2 == site.Number, true))
                                    o = _card = o with { Lode2 = site.Number };
                            }
                            y += 32 * scale;
                        }
                    }

                    // Where the haul ends at home: the hold, or the home market.
                    y = Row(ui, small, r, y, "Unload", out x);
                    // SellAtMarket is a single flag, so these two toggles act as a pair and
                    // exactly one of them shows selected.
                    if (Toggle(ui, small, "card.unload.storage", ref x, y, Loc.T("Home storage"),
                        !o.SellAtMarket, true)) o = _card = o with { SellAtMarket = false };
                    if (Toggle(ui, small, "card.unload.market", ref x, y, Loc.T("Sell at home market"),
                        o.SellAtMarket, true)) o = _card = o with { SellAtMarket = true };
                    y += 32 * scale;

                    // And where the ice goes: with the rest, or to one of your colonies once the
                    // rank allows it. A choice that no longer applies is cleared.
                    ColonyInfo[] coloniesNow = online.YourColonies?.Colonies
                        .Where(c => c.ColonyKind == ColonyKindCode.Colony && c.LaunchRampComplete).ToArray() ?? [];
                    // Ice to a colony needs ice-workers rank two and at least one colony whose
                    // launch ramp is complete. Failing either, a set ToColony is turned off so a
                    // destination that can no longer be chosen does not stay on the card.
                    if (online.LiveRank("remote.ice_workers") < 2 || coloniesNow.Length == 0)
                    {
                        if (o.ToColony) o = _card = o with { ToColony = false };
                    }
                    else
                    {
                        y = Row(ui, small, r, y, "Ice", out x);
                        if (Toggle(ui, small, "card.ice.home", ref x, y, Loc.T("With the rest"), !o.ToColony, true))
                            o = _card = o with { ToColony = false };
                        // Only the first three such colonies get a toggle. A colony toggle shows
                        // selected only when ToColony is on and both DestSystem and DestBody match
                        // that colony.
                        foreach (ColonyInfo c in coloniesNow.Take(3))
                        {
                            if (Toggle(ui, small, $"card.ice.{c.SystemId}.{c.BodyId}", ref x, y, Loc.F("To {0}", c.Name),
                                o.ToColony && o.DestSystem == c.SystemId && o.DestBody == c.BodyId, true))
                                o = _card = o with { ToColony = true, DestSystem = c.SystemId, DestBody = c.BodyId };
                        }
                        y += 32 * scale;
                    }
                    break;
                }
            case FleetJobCode.WreckScrap:
                // Where to collect wrecks; the take is brought home.
                y = PickSystem(ui, small, r, y, "Wrecks in", known, o.TargetSystem,
                    s => o = _card = o with { TargetSystem = s });
                // An unlabelled row is used only to get the x where the explanatory text starts.
                y = Row(ui, small, r, y, "", out x);
                ui.Label(small, x, y + 4 * scale, Hud.Fit(small, Loc.T("Collects ordinary wrecks there (needs a scoop or a tractor fitted), unloads at home."), r.Right - x), Theme.TextDim);
                y += 32 * scale;
                break;

            case FleetJobCode.PickUp:
            case FleetJobCode.SellTrack:
                // Pickup and sale both draw from known systems whose launch-galaxy entry passes
                // JumpFuel.AnyStation. Systems missing from the launch galaxy are dropped. The
                // same list also serves the destination picker further down.
                uint[] hauled = [.. known.Where(s => Galaxy.Launch.Find(s) is { } sys && JumpFuel.AnyStation(sys))];
                y = PickSystem(ui, small, r, y, "From", hauled, o.TargetSystem,
                    s => o = _card = o with { TargetSystem = s });
                y = PickBody(ui, small, r, y, "Pick up at", o.TargetSystem, o.TargetBody, true,
                    b => o = _card = o with { TargetBody = b });

                // Delivering to a colony that is gathering supplies needs one of the supply ranks.
                int carrySupply = online.LiveRank("remote.colony_supply");
                int terraSupply = online.LiveRank("remote.terraform_supply");
                int runs = online.LiveRank("remote.colonist_runs");
                int rigRank = online.LiveRank("mining.rig_automation");
                ColonyInfo[] gathering = [.. online.YourColonies?.Colonies.Where(c =>
                    c.ColonyKind == ColonyKindCode.Colony && c.SupplyIncentiveActive) ?? []];
                // deliverTo needs both a colony with an active supply incentive and any one of
                // four ranks above zero. A rank alone, with no gathering colony, is not enough.
                bool deliverTo = gathering.Length > 0 && (carrySupply > 0 || terraSupply > 0 || runs > 0 || rigRank > 0);

                // Without a colony to deliver to, a colony delivery is cleared back to a station.
                if (!deliverTo)
                {
                    // Setting Goods to 0 drops any colony goods bundle chosen earlier, together
                    // with the colony and any-world flags.
                    if (o.ToColony || o.AnyWorld || o.Goods != 0)
                        o = _card = o with { ToColony = false, AnyWorld = false, Goods = 0 };
                }

                if (deliverTo)
                {
                    y = Row(ui, small, r, y, "Deliver", out x);
                    // Going back to a station sets the destination to the pickup system with no
                    // body and clears every colony field.
                    if (Toggle(ui, small, "card.to.station", ref x, y, Loc.T("To a station"), !o.ToColony, true))
                        o = _card = o with { ToColony = false, AnyWorld = false, Goods = 0, DestSystem = o.TargetSystem, DestBody = 0 };
                    // "To a colony" shows selected only outside the any-world mode. Choosing it
                    // aims at the first gathering colony, which the arrows below can then change.
                    if (Toggle(ui, small, "card.to.colony", ref x, y, Loc.T("To a colony"), o.ToColony && !o.AnyWorld, true))
                        o = _card = o with { ToColony = true, AnyWorld = false, DestSystem = gathering[0].SystemId, DestBody = gathering[0].BodyId };
                    // Any-world leaves DestSystem and DestBody at 0 because no fixed colony is
                    // named. The toggle exists only from terraform-supply rank one.
                    if (terraSupply >= 1 && Toggle(ui, small, "card.to.anyworld", ref x, y, Loc.T("Lowest runway"), o.AnyWorld, true))
                        o = _card = o with { ToColony = true, AnyWorld = true, DestSystem = 0, DestBody = 0 };
                    y += 32 * scale;
                }

                // Station delivery picks system and body from the same station list used for
                // pickup. The colony cases draw their own rows below.
                if (!o.ToColony)
                {
                    y = PickSystem(ui, small, r, y, "To", hauled, o.DestSystem,
                        s => o = _card = o with { DestSystem = s });
                    y = PickBody(ui, small, r, y, "Deliver to", o.DestSystem, o.DestBody, true,
                        b => o = _card = o with { DestBody = b });
                }
                else if (!o.AnyWorld)
                {
                    y = Row(ui, small, r, y, "Colony", out x);
                    // ToColony can still be set here only if deliverTo held, since the reset above
                    // clears it otherwise. So gathering has at least one entry and the modulo
                    // below never divides by zero. A destination not found among the gathering
                    // colonies (FindIndex gives -1) is shown as the first one.
                    int pick = Math.Max(0, Array.FindIndex(gathering, c => c.SystemId == o.DestSystem && c.BodyId == o.DestBody));
                    if (ui.Named(Loc.T("Previous colony")).Button("card.colony.prev", new UiRect(x, y, 26 * scale, 24 * scale), "<", small, 5 * scale))
                    {
                        // Stepping back wraps around. With three colonies, index 0 moves to (0 + 3
                        // - 1) % 3 = 2, the last one. The length is added first because C# % keeps
                        // the sign of the left operand.
                        pick = (pick + gathering.Length - 1) % gathering.Length;
                        o = _card = o with { DestSystem = gathering[pick].SystemId, DestBody = gathering[pick].BodyId };
                    }
                    ui.Label(small, x + 34 * scale, y + 4 * scale, Loc.F("{0}, {1}", gathering[pick].Name, gathering[pick].SystemName), Theme.Text);
                    if (ui.Named(Loc.T("Next colony")).Button("card.colony.next", new UiRect(x + 230 * scale, y, 26 * scale, 24 * scale), ">", small, 5 * scale))
                    {
                        pick = (pick + 1) % gathering.Length;
                        o = _card = o with { DestSystem = gathering[pick].SystemId, DestBody = gathering[pick].BodyId };
                    }
                    y += 32 * scale;
                }

                // Station runs choose from the panel's Goods list. Colony runs choose from the
                // upkeep and terraform lists plus the colonist pod, with rig goods added from
                // rig-automation rank one. Distinct drops a good that appears in more than one
                // list, so the arrows never land on it twice.
                string[] from = !o.ToColony ? Goods
                    : [.. ColonyRuns.Upkeep.Concat(ColonyRuns.Terraform).Append("pod.colonists")
                        .Concat(rigRank >= 1 ? ColonyRuns.RigGoods : []).Distinct()];
                y = Row(ui, small, r, y, "Goods", out x);
                // Only pickup runs to a colony offer bundles. Goods 1 is upkeep, 2 is the stage
                // list, 3 is rig parts, and 0 is a single item. Each bundle clears Item, which is
                // how the rows below tell a bundle from a single good.
                if (o.ToColony && o.Job == FleetJobCode.PickUp)
                {
                    // The colony's goods: the upkeep stock, the stage's stock, a rig's own parts, or
                    // one good by name.
                    if (carrySupply >= 2 && !o.AnyWorld
                        && Toggle(ui, small, "card.goods.upkeep", ref x, y, Loc.T("Upkeep, 7 days"),
                            o.Item.Length == 0 && o.Goods == 1, true))
                        o = _card = o with { Item = "", Goods = 1 };
                    // The stage list is still offered in any-world mode, unlike the upkeep and rig
                    // bundles.
                    if (terraSupply >= 2 && Toggle(ui, small, "card.goods.stage", ref x, y, Loc.T("The stage list"),
                        o.Item.Length == 0 && o.Goods == 2, true))
                        o = _card = o with { Item = "", Goods = 2 };
                    if (rigRank >= 1 && !o.AnyWorld
                        && Toggle(ui, small, "card.goods.rigs", ref x, y, Loc.T("Rig parts, 7 days"),
                            o.Item.Length == 0 && o.Goods == 3, true))
                        o = _card = o with { Item = "", Goods = 3 };
                    // "One good" starts at the first entry of from, and it shows selected whenever
                    // any item name is set.
                    if (Toggle(ui, small, "card.goods.one", ref x, y, Loc.T("One good"),
                        o.Item.Length > 0, true))
                        o = _card = o with { Item = from[0], Goods = 0 };
                    y += 32 * scale;
                    y = Row(ui, small, r, y, "", out x); // carry a selector into its own row
                }
                // The selector appears for every station run, but for a colony run only when a
                // single good is chosen.
                if (o.Item.Length > 0 || !o.ToColony)
                {
                    // The selector steps only through goods the run takes, with the good's own
                    // picture beside the name.
                    int at = Math.Max(0, Array.IndexOf(from, o.Item));
                    // An item that is empty or not in from resets to from[0], because at falls
                    // back to 0 through Math.Max. This keeps the shown name inside whichever list
                    // applies after switching between station and colony.
                    if (o.Item.Length == 0 || at < 0 || Array.IndexOf(from, o.Item) < 0)
                        o = _card = o with { Item = from[at], Goods = 0 };
                    // The arrows wrap around. With five goods, stepping back from index 0 lands on
                    // (0 + 5 - 1) % 5 = 4.
                    if (ui.Named(Loc.T("Previous goods")).Button("card.goods.prev", new UiRect(x, y, 26 * scale, 24 * scale), "<", small, 5 * scale))
                        o = _card = o with { Item = from[(at + from.Length - 1) % from.Length] };
                    // The name is fitted into 190 scaled units less the icon's indent, which keeps
                    // it between the two arrow buttons.
                    ItemIcons.Label(ui, small, x + 34 * scale, y + 4 * scale, o.Item, Hud.Fit(small, GameClient.ItemName(o.Item), 190 * scale - ItemIcons.Indent(ui, small)), Theme.Text);
                    if (ui.Named(Loc.T("Next goods")).Button("card.goods.next", new UiRect(x + 230 * scale, y, 26 * scale, 24 * scale), ">", small, 5 * scale))
                        o = _card = o with { Item = from[(at + 1) % from.Length] };
                }
                y += 32 * scale;

                // How much: "All" is offered only where it is not a purchase at a price.
                y = Row(ui, small, r, y, "Tonnes", out x);
                // A tonnage of 0 stands for All. SellTrack buys at a price, so it gets no All
                // option.
                double[] amounts = o.Job == FleetJobCode.SellTrack ? [10, 25, 50, 100] : [0, 10, 25, 50, 100];
                for (int i = 0; i < amounts.Length; i++)
                {
                    double tons = amounts[i];
                    // Selection compares within 1e-6 rather than with == because Tonnes is a
                    // double.
                    if (Toggle(ui, small, $"card.t.{tons}", ref x, y, tons == 0 ? Loc.T("All") : Loc.F("{0:0} t", tons),
                        Math.Abs(o.Tonnes - tons) < 1e-6, true))
                        o = _card = o with { Tonnes = tons };
                }
                y += 32 * scale;

                if (o.Job == FleetJobCode.SellTrack)
                {
                    // A sale card still holding All (0) or less is moved to 10 t, the smallest
                    // amount offered for a sale.
                    if (o.Tonnes <= 0) o = _card = o with { Tonnes = 10 };

                    y = Row(ui, small, r, y, "Top price", out x);
                    // An unset MaxPrice shows as 100 Cr/t. The minus button floors at 10, so from
                    // 15 it goes to 10. The plus button adds 10 with no upper bound.
                    long cap = o.MaxPrice > 0 ? o.MaxPrice : 100;
                    if (ui.Named(Loc.T("Lower the price")).Button("card.price.down", new UiRect(x, y, 26 * scale, 24 * scale), "-", small, 5 * scale))
                        o = _card = o with { MaxPrice = Math.Max(10, cap - 10) };
                    // The total is the price times the tonnes. For example, 100 Cr/t for 25 t
                    // shows at most 2,500 Cr.
                    ui.Label(small, x + 34 * scale, y + 4 * scale, Loc.F("{0:N0} Cr/t  (at most {1:N0} Cr)", cap, cap * o.Tonnes), Theme.Text);
                    if (ui.Named(Loc.T("Raise the price")).Button("card.price.up", new UiRect(x + 230 * scale, y, 26 * scale, 24 * scale), "+", small, 5 * scale))
                        o = _card = o with { MaxPrice = cap + 10 };
                    // An unset price is written back as the shown default, so the card carries 100
                    // rather than 0.
                    if (o.MaxPrice <= 0) o = _card = o with { MaxPrice = cap };
                    y += 32 * scale;
                }
                break;

            case FleetJobCode.Watch:
                {
                    // Two jobs: a tour through systems, or a watch posted at one of them.
                    int scout = online.PilotSkills?.LiveRank("remote.scout_watch") ?? 0;
                    // Both ranks are read from PilotSkills. With no pilot skills they count as 0,
                    // the tour/watch switch is not drawn, and Watch keeps its current value.
                    int watches = online.PilotSkills?.LiveRank("remote.phenomenon_watch") ?? 0;
                    if (scout >= 1 || watches >= 1)
                    {
                        y = Row(ui, small, r, y, "Job", out x);
                        // The selected button is passed Theme.Accent and the other is passed null.
                        if (ui.Button("card.scout.tour", new UiRect(x, y, 90 * scale, 24 * scale), Loc.T("Tour"), small, 5 * scale, true,
                            o.Watch ? null : Theme.Accent)) o = _card = o with { Watch = false };
                        // Switching to a watch trims the system list to the watch limit, keeping
                        // the earliest picks. The limit is one system, or two from rank three of
                        // either skill.
                        if (ui.Button("card.scout.watch", new UiRect(x + 96 * scale, y, 90 * scale, 24 * scale), Loc.T("Watch"), small, 5 * scale, true,
                            o.Watch ? Theme.Accent : null))
                            o = _card = o with { Watch = true, Systems = o.Systems.Take(scout >= 3 || watches >= 3 ? 2 : 1).ToArray() };
                        y += 32 * scale;
                    }

                    // The pattern: where the ship goes and in what order. A watch takes one system,
                    // or two at the higher ranks.
                    y = Row(ui, small, r, y, o.Watch ? "Post" : "Survey", out x);
                    // The chosen route reads in visiting order, for example "A → B → C", with
                    // names from online.SystemName.
                    ui.Label(small, x, y + 4 * scale, Hud.Fit(small,
                        o.Systems.Length == 0 ? Loc.T("(click systems below)")
                            : string.Join(" → ", o.Systems.Select(online.SystemName)), r.Right - x), Theme.Text);
                    y += 28 * scale;
                    // System buttons start 110 scaled units in from the card's left edge, after
                    // the row label.
                    x = r.X + 110 * scale;
                    // At most 18 known systems that the launch galaxy holds are offered.
                    foreach (uint id in known.Where(KnownSystemPickable).Take(18))
                    {
                        string name = online.SystemName(id);
                        float width = small.Measure(name) + 16 * scale;
                        if (x + width > r.Right) { x = r.X + 110 * scale; y += 28 * scale; }
                        bool on = o.Systems.Contains(id);
                        // A button is enabled while it is selected, so it can still be removed. It
                        // is also enabled while the list is under its limit: 1 or 2 for a watch, 8
                        // for a tour.
                        if (ui.Button($"card.scout.{id}", new UiRect(x, y, width, 24 * scale), name, small, 5 * scale,
                            on || o.Systems.Length < (o.Watch ? (scout >= 3 || watches >= 3 ? 2 : 1) : 8),
                            on ? Theme.Accent : null))
                        {
                            // A click toggles membership. A selected system is removed and an
                            // unselected one is appended, so the order of clicks becomes the
                            // visiting order.
                            o = _card = o with
                            {
                                Systems = on
                                    ? o.Systems.Where(s => s != id).ToArray()
                                    : [.. o.Systems, id]
                            };
                        }
                        x += width + 6 * scale;
                    }
                    y += 32 * scale;
                    break;
                }

            case FleetJobCode.Sightseeing:
                y = Row(ui, small, r, y, "Where", out x);
                ui.Label(small, x, y + 4 * scale, Hud.Fit(small, Loc.T("With you: docks, launches and jumps with you, and defends you."), r.Right - x), Theme.Text);
                y += 24 * scale;
                ui.Label(small, x, y + 4 * scale, Hud.Fit(small, Loc.T("It stays behind where its Allowed risk does not permit."), r.Right - x), Theme.TextDim);
                y += 32 * scale;
                break;
        }

        // How deep. Hostile space is offered only where the fleet permits it, or when the ship
        // comes along with you.
        y = Row(ui, small, r, y, "Allowed risk", out x);
        (AllowedRiskCode risk, string name)[] risks =
        [
            (AllowedRiskCode.SafeOnly, "Safe only"),
            (AllowedRiskCode.AlliedSpace, "Allied space"),
            (AllowedRiskCode.HostilePermitted, "Hostile permitted")
        ];
        for (int i = 0; i < risks.Length; i++)
        {
            (AllowedRiskCode risk, string name) = risks[i];
            // Hostile permitted is offered only when the fleet allows hostile space or the job is
            // coming along. A card that already holds it is not reset here.
            if (Toggle(ui, small, $"card.risk.{risk}", ref x, y, Loc.T(name), o.Risk == risk,
                risk != AllowedRiskCode.HostilePermitted || fleet.HostilePermitted || o.Job == FleetJobCode.Sightseeing))
                o = _card = o with { Risk = risk };
        }
        y += 32 * scale;
        // The warning shows whenever the card names any system the launch galaxy holds: target,
        // destination, help system or a listed system. Zero and unknown ids do not count.
        if (new[] { o.TargetSystem, o.DestSystem, o.HelpSystem }.Concat(o.Systems).Any(KnownSystemPickable))
        {
            ui.Label(small, r.X + 90 * scale, y, Loc.T("Not covered: loss to a black hole."), Theme.Warning);
            y += small.LineHeight + 8 * scale;
        }

        // _more is a field, so the expanded section stays open across frames until the button is
        // pressed again.
        if (ui.Button("card.more", new UiRect(r.X, y, 90 * scale, 24 * scale), _more ? Loc.T("Less") : Loc.T("More"), small, 5 * scale))
            _more = !_more;
        y += 32 * scale;

        if (_more)
        {
            // A card with no home yet starts from the one the ship is based at.
            if (o.HomeSystem == 0 && o.HomeBody == 0)
                o = _card = o with { HomeSystem = ship.Order.HomeSystem, HomeBody = ship.Order.HomeBody };

            // Home systems come from every pickable known system, not only those with stations.
            uint[] returns = [.. known.Where(KnownSystemPickable)];
            // Working jobs may run from one of your holdings instead of a hangar.
            bool hops = o.Job is FleetJobCode.TrackBelt or FleetJobCode.PickUp or FleetJobCode.Watch
                or FleetJobCode.WreckScrap or FleetJobCode.SellTrack;
            // Holdings here are any of your colonies, with no launch-ramp or supply condition, and
            // they are offered only for working jobs.
            ColonyInfo[] holdings = hops
                ? online.YourColonies?.Colonies.Where(c => c.ColonyKind == ColonyKindCode.Colony).ToArray() ?? []
                : [];
            // If no holding is available any more, the card falls back to the ship's current home.
            if (holdings.Length == 0 && o.HoldingHome)
                o = _card = o with { HoldingHome = false, HomeSystem = ship.Order.HomeSystem, HomeBody = ship.Order.HomeBody };
            if (holdings.Length > 0)
            {
                y = Row(ui, small, r, y, "Runs from", out x);
                // Each home toggle acts only when it switches the mode, so clicking the
                // already-selected one changes nothing. Going back to a hangar takes the first
                // pickable system and FirstMarket of it. With no such system, FirstOrDefault gives
                // 0.
                if (Toggle(ui, small, "card.home.hangar", ref x, y, Loc.T("A hangar"), !o.HoldingHome, true)
                    && o.HoldingHome)
                    o = _card = o with { HoldingHome = false, HomeSystem = returns.FirstOrDefault(), HomeBody = FirstMarket(returns.FirstOrDefault()) };
                // Switching to a holding takes the first one and drops any extra homes.
                if (Toggle(ui, small, "card.home.holding", ref x, y, Loc.T("Your holding"),
                    o.HoldingHome, true) && !o.HoldingHome)
                    o = _card = o with
                    {
                        HoldingHome = true, HomeSystem = holdings[0].SystemId, HomeBody = holdings[0].BodyId,
                        MoreHomeSystems = [], MoreHomeBodies = []
                    };
                y += 32 * scale;
            }
            if (o.HoldingHome)
            {
                // The holding is stepped through by its button; its planet budget pays.
                int at = Array.FindIndex(holdings, c => c.SystemId == o.HomeSystem && c.BodyId == o.HomeBody);
                y = Row(ui, small, r, y, "Holding", out x);
                string name = at >= 0 ? holdings[at].Name : Loc.T("Pick a holding");
                // One button steps through the holdings from index at to at + 1, wrapping around.
                // A home not found among them (at = -1) steps to the first, since (-1 + 1) % n =
                // 0. holdings is non-empty here because HoldingHome was cleared above when it was
                // empty.
                if (ui.Named(Loc.T("Next holding")).Button("card.home.holding.next", new UiRect(x, y, 230 * scale, 24 * scale), name, small, 5 * scale))
                {
                    ColonyInfo pick = holdings[(at + 1) % holdings.Length];
                    o = _card = o with { HomeSystem = pick.SystemId, HomeBody = pick.BodyId };
                }
                ui.Label(small, x + 240 * scale, y + 4 * scale, Loc.T("its planet budget pays"), Theme.TextDim);
                y += 32 * scale;
            }
            else
            {
                y = PickSystem(ui, small, r, y, "Home", returns, o.HomeSystem,
                    s => o = _card = o with { HomeSystem = s });
                y = PickBody(ui, small, r, y, "Hangar", o.HomeSystem, o.HomeBody, true,
                    b => o = _card = o with { HomeBody = b });
            }

            // Further homes for a working job, one or two by rank; none from a holding.
            int homes = online.LiveRank("remote.home_hangars");
            // Home-hangars rank 0 gives no extra homes, rank 1 gives one, and rank 2 or more gives
            // two.
            int homeMax = homes >= 2 ? 2 : homes >= 1 ? 1 : 0;
            if (!hops || homeMax == 0 || o.HoldingHome)
            {
                // Extra homes are cleared once the job, rank or holding mode no longer allows
                // them. MoreHomeSystems and MoreHomeBodies are always cleared together.
                if (o.MoreHomeSystems.Length > 0)
                    o = _card = o with { MoreHomeSystems = [], MoreHomeBodies = [] };
            }
            else
            {
                y = Row(ui, small, r, y, "More homes", out x);
                // A new home starts as a copy of the main home. Both arrays grow together, so
                // index p names the same home in each.
                if (o.MoreHomeSystems.Length < homeMax
                    && Toggle(ui, small, "card.homes.add", ref x, y, Loc.T("Add a home"), false, true))
                    o = _card = o with { MoreHomeSystems = [.. o.MoreHomeSystems, o.HomeSystem], MoreHomeBodies = [.. o.MoreHomeBodies, o.HomeBody] };
                if (o.MoreHomeSystems.Length > 0
                    && Toggle(ui, small, "card.homes.clear", ref x, y, Loc.T("Clear"), false, true))
                    o = _card = o with { MoreHomeSystems = [], MoreHomeBodies = [] };
                y += 32 * scale;
                for (int p = 0; p < o.MoreHomeSystems.Length; p++)
                {
                    // p is copied into at so each callback keeps its own index. A for-loop
                    // variable is one variable shared by all closures made in the loop, so a
                    // callback run after the loop would otherwise see the final count.
                    int at = p;
                    // With at most two extra homes, only the labels Home 2 and Home 3 are needed.
                    y = PickSystem(ui, small, r, y, p == 0 ? "Home 2" : "Home 3", returns, o.MoreHomeSystems[p],
                        s => o = _card = o with { MoreHomeSystems = o.MoreHomeSystems.With(at, s) });
                    y = PickBody(ui, small, r, y, p == 0 ? "Hangar 2" : "Hangar 3", o.MoreHomeSystems[p], o.MoreHomeBodies[p], true,
                        b => o = _card = o with { MoreHomeBodies = o.MoreHomeBodies.With(at, b) });
                }
            }

            y = Row(ui, small, r, y, "Budget", out x);
            // An unset budget shows as 5,000 Cr. Minus floors at 1,000 and plus adds 1,000. Unlike
            // the price, the default is not written into the card, so an untouched card keeps
            // Budget 0.
            long budget = o.Budget > 0 ? o.Budget : 5_000;
            if (ui.Named(Loc.T("Lower the budget")).Button("card.budget.down", new UiRect(x, y, 26 * scale, 24 * scale), "-", small, 5 * scale))
                o = _card = o with { Budget = Math.Max(1_000, budget - 1_000) };
            // What is left under it is reported by the server.
            ui.Label(small, x + 34 * scale, y + 4 * scale, Loc.F("{0:N0} Cr  ({1:N0} left)", budget, ship.BudgetLeft), Theme.Text);
            if (ui.Named(Loc.T("Raise the budget")).Button("card.budget.up", new UiRect(x + 230 * scale, y, 26 * scale, 24 * scale), "+", small, 5 * scale))
                o = _card = o with { Budget = budget + 1_000 };
            y += 32 * scale;

            // What happens when the job is done; repeating a working job needs the standing-orders rank.
            y = Row(ui, small, r, y, "When done", out x);
            // The standing-orders rank gates three things: Repeat for working jobs at rank 1, the
            // work window at rank 2, and a follow-up job at rank 3.
            int orders = online.LiveRank("remote.standing_orders");
            bool work = o.Job is FleetJobCode.TrackBelt or FleetJobCode.PickUp or FleetJobCode.Watch
                or FleetJobCode.WreckScrap or FleetJobCode.SellTrack;
            // A working ship that cannot repeat goes home and waits.
            if (work && orders < 1 && !o.ReturnAndWait) o = _card = o with { ReturnAndWait = true };
            // Jobs that are not work can always choose Repeat. Working jobs need rank one.
            if (!work || orders >= 1)
            {
                if (Toggle(ui, small, "card.repeat", ref x, y, Loc.T("Repeat"), !o.ReturnAndWait, true))
                    o = _card = o with { ReturnAndWait = false };
            }
            // Repeat and Return and wait share one flag, ReturnAndWait, so exactly one of the two
            // shows selected when both are drawn.
            if (Toggle(ui, small, "card.wait", ref x, y, Loc.T("Return and wait"), o.ReturnAndWait, true))
                o = _card = o with { ReturnAndWait = true };
            y += 32 * scale;
            // When it works: always (0), while you are online (1), or while you are away (2).
            if (work && orders >= 2)
            {
                y = Row(ui, small, r, y, "Works", out x);
                if (Toggle(ui, small, "card.window.always", ref x, y, Loc.T("Always"), o.Window == 0, true)) o = _card = o with { Window = 0 };
                if (Toggle(ui, small, "card.window.online", ref x, y, Loc.T("While I am online"), o.Window == 1, true)) o = _card = o with { Window = 1 };
                if (Toggle(ui, small, "card.window.offline", ref x, y, Loc.T("While I am offline"), o.Window == 2, true)) o = _card = o with { Window = 2 };
                y += 32 * scale;
            }
            // What the ship takes up next: nothing, or a copy of its current job.
            if (work && orders >= 3 && !o.ReturnAndWait)
            {
                y = Row(ui, small, r, y, "Then", out x);
                // Only a working job that has no follow-up of its own and differs from this card is
                // offered for copying.
                FleetOrderInfo current = ship.Order;
                // The pattern's or-list binds before &&. So the current job must be a working job,
                // must have no follow-up, and must differ from this card by record value.
                bool copiable = current.Job is FleetJobCode.TrackBelt or FleetJobCode.PickUp or FleetJobCode.Watch
                        or FleetJobCode.WreckScrap or FleetJobCode.SellTrack
                    && current.Then.Length == 0 && current != o;
                if (Toggle(ui, small, "card.then.none", ref x, y, Loc.T("Nothing"), o.Then.Length == 0, true))
                    o = _card = o with { Then = [] };
                // "Its current job" shows selected whenever any follow-up is set. The copy carries
                // the job, targets, belt, destination, item, tonnes, systems, market flag and
                // price. Lodes, risk, homes and the other settings are not copied.
                if (copiable && Toggle(ui, small, "card.then.current", ref x, y,
                    Loc.F("Its current job ({0})", current.Job), o.Then.Length > 0, true))
                    o = _card = o with { Then = [new ChainedJobInfo
                    {
                        Job = current.Job, TargetSystem = current.TargetSystem, TargetBody = current.TargetBody,
                        Belt = current.Belt, DestSystem = current.DestSystem, DestBody = current.DestBody,
                        Item = current.Item, Tonnes = current.Tonnes, Systems = current.Systems,
                        SellAtMarket = current.SellAtMarket, MaxPrice = current.MaxPrice
                    }] };
                y += 32 * scale;
            }

            y = Row(ui, small, r, y, "If attacked", out x);
            // Flee shows selected whenever Fight is off, and it needs no rank.
            if (Toggle(ui, small, "card.flee", ref x, y, Loc.T("Flee"), !o.Fight, true))
                o = _card = o with { Fight = false };
            // Below armed-workers rank one a working ship cannot keep Fight, and its flee level is
            // cleared along with it.
            int armed = online.LiveRank("remote.armed_workers");
            // A working ship fights only with the armed-workers rank.
            if (work && armed < 1 && o.Fight)
                o = _card = o with { Fight = false, FleeAt = 0 };
            if (!work || armed >= 1)
            {
                // The label reads Defend for working jobs and Fight otherwise, but it sets the
                // same flag.
                if (Toggle(ui, small, "card.fight", ref x, y, work ? Loc.T("Defend") : Loc.T("Fight"), o.Fight, true))
                    o = _card = o with { Fight = true };
            }
            // A flee level is kept only while Fight is on, so it is zeroed otherwise.
            if (!o.Fight && o.FleeAt != 0) o = _card = o with { FleeAt = 0 };
            // The hull level it flees at, stepped by 0.05 between 0.05 and 0.95; unset reads as 0.25.
            if (work && armed >= 3 && o.Fight)
            {
                // Each step is rounded to two decimals so repeated clicks stay on exact
                // hundredths. Subtracting 0.05 from 0.25 in doubles can land just off 0.2, and
                // Math.Round brings it back.
                double at = o.FleeAt > 0 ? o.FleeAt : 0.25;
                if (ui.Named(Loc.T("Flee at a lower hull level")).Button("card.fleeat.down",
                    new UiRect(x, y, 26 * scale, 24 * scale), "-", small, 5 * scale))
                    o = _card = o with { FleeAt = Math.Max(0.05, Math.Round(at - 0.05, 2)) };
                // P0 shows the fraction as a whole percent, so 0.25 reads as about 25 %.
                ui.Label(small, x + 34 * scale, y + 4 * scale, Loc.F("Flee at {0:P0} hull", at), Theme.Text);
                if (ui.Named(Loc.T("Flee at a higher hull level")).Button("card.fleeat.up",
                    new UiRect(x + 200 * scale, y, 26 * scale, 24 * scale), "+", small, 5 * scale))
                    o = _card = o with { FleeAt = Math.Min(0.95, Math.Round(at + 0.05, 2)) };
            }
            y += 32 * scale;
            // A guard may be kept from helping others nearby.
            if (o.Job == FleetJobCode.Guard)
            {
                y = Row(ui, small, r, y, "May help nearby", out x);
                // NoHelp is one flag, so On and Off act as a pair.
                if (Toggle(ui, small, "card.help.on", ref x, y, Loc.T("On"), !o.NoHelp, true))
                    o = _card = o with { NoHelp = false };
                if (Toggle(ui, small, "card.help.off", ref x, y, Loc.T("Off"), o.NoHelp, true))
                    o = _card = o with { NoHelp = true };
                y += 32 * scale;

                // A patrol route instead of one post: up to three points at rank one, five above.
                int patrol = online.LiveRank("leadership.patrol_routes");
                // Patrol rank 0 allows no route, rank 1 allows three points, and rank 2 or more
                // allows five.
                int routeMax = patrol <= 0 ? 0 : patrol == 1 ? 3 : 5;
                if (routeMax == 0)
                {
                    if (o.RouteSystems.Length > 0)
                        o = _card = o with { RouteSystems = [], RouteBodies = [] };
                }
                else
                {
                    y = Row(ui, small, r, y, "Patrol route", out x);
                    // A new point starts at the guard's post, TargetSystem and TargetBody.
                    // RouteSystems and RouteBodies always grow and shrink together.
                    if (o.RouteSystems.Length < routeMax
                        && Toggle(ui, small, "card.route.add", ref x, y, Loc.T("Add a point"), false, true))
                        o = _card = o with { RouteSystems = [.. o.RouteSystems, o.TargetSystem], RouteBodies = [.. o.RouteBodies, o.TargetBody] };
                    if (o.RouteSystems.Length > 0
                        && Toggle(ui, small, "card.route.clear", ref x, y, Loc.T("Hold the post"), false, true))
                        o = _card = o with { RouteSystems = [], RouteBodies = [] };
                    y += 32 * scale;
                    for (int p = 0; p < o.RouteSystems.Length; p++)
                    {
                        int at = p;
                        // Labels start at Point 2. With routeMax 5, indices 0 to 4 read Point 2 to
                        // Point 6.
                        string sub = at switch { 0 => "Point 2", 1 => "Point 3", 2 => "Point 4", 3 => "Point 5", _ => "Point 6" };
                        // Below patrol rank three every point is limited to the post's own system.
                        // From rank three, any known system may be chosen.
                        y = PickSystem(ui, small, r, y, sub, patrol >= 3 ? known : [o.TargetSystem],
                            o.RouteSystems[at], s => o = _card = o with { RouteSystems = o.RouteSystems.With(at, s) });
                        y = PickBody(ui, small, r, y, "At", o.RouteSystems[at], o.RouteBodies[at], false,
                            b => o = _card = o with { RouteBodies = o.RouteBodies.With(at, b) });
                    }
                }
            }

            // Working jobs may take guards along, and choose whether they come home together.
            if (o.Job is FleetJobCode.TrackBelt or FleetJobCode.PickUp or FleetJobCode.Watch
                or FleetJobCode.WreckScrap or FleetJobCode.SellTrack
                && fleet.GuardsPerGroup > 0)
            {
                // As with copiable, the or-list binds before &&. Guards are therefore offered only
                // for working jobs, in a fleet with GuardsPerGroup above zero.
                y = Row(ui, small, r, y, "Guards", out x);
                // Candidates are the first six ships with no assigned group. A ship not yet
                // selected is offered only while fewer than GuardsPerGroup guards are chosen.
                foreach (FleetShipInfo g in fleet.Ships.Where(g => g.AssignedGroup == null).Take(6))
                {
                    bool on = o.Guards.Contains(g.FleetId);
                    if (Toggle(ui, small, $"card.guard.{g.FleetId}", ref x, y, g.Name, on,
                        on || o.Guards.Length < fleet.GuardsPerGroup))
                    {
                        o = _card = o with
                        {
                            Guards = on
                                ? o.Guards.Where(id => id != g.FleetId).ToArray()
                                : [.. o.Guards, g.FleetId]
                        };
                    }
                }
                y += 32 * scale;
                // The together/split row is shown only with two or more guards. SplitGuards is not
                // reset when fewer remain.
                if (o.Guards.Length > 1)
                {
                    y = Row(ui, small, r, y, "Guards home", out x);
                    if (Toggle(ui, small, "card.together", ref x, y, Loc.T("Stay together"),
                        !o.SplitGuards, true)) o = _card = o with { SplitGuards = false };
                    if (Toggle(ui, small, "card.split", ref x, y, Loc.T("Split"),
                        o.SplitGuards, true)) o = _card = o with { SplitGuards = true };
                    y += 32 * scale;
                }
            }
        }

        // The status line shows the ship's live values, not the card's, fitted to the card width.
        ui.Label(small, r.X, y, Hud.Fit(small, Loc.F("Fuel {0:0.#}/{1:0} u   ·   hold {2:0.#}/{3:0.#} t   ·   delivered {4:0.#} t",
            ship.Fuel, ship.FuelCapacity, ship.CargoTonnes, ship.UsableCargo, ship.Delivered), r.W), Theme.TextDim);
        // Start sits at the bottom-right of r, however far the rows above reached.
        if (ui.Button("card.start", new UiRect(r.Right - 140 * scale, r.Bottom - 34 * scale, 140 * scale, 32 * scale), Loc.T("Start"), body, 6 * scale))
        {
            // A ship that never chose a home keeps the one it is based at.
            if (o.HomeSystem == 0 && o.HomeBody == 0)
                o = o with { HomeSystem = ship.Order.HomeSystem, HomeBody = ship.Order.HomeBody };

            // Without a body, the order holds where the ship already is.
            if (o.Job == FleetJobCode.GoToSystem && o.TargetBody == 0)
                o = o with { TargetSystem = ship.SystemId };

            // The home and target fix-ups above change only the local o. The card in _card keeps
            // its unset values while the sent order carries the filled ones. Act receives the
            // SetFleetOrder result together with the message text.
            Act(online, online.SetFleetOrder(ship.FleetId, o), "order sent");
        }
    }

    /// <summary>A system a card may name: set, and one the launch galaxy holds.</summary>
    private static bool KnownSystemPickable(uint id) => id != 0 && Galaxy.Launch.Find(id) is not null;
}
