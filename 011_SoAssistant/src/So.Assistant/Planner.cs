/*
 * Turns a parsed intent and a snapshot of the player's situation into a Plan: a reply to show and,
 * for orders, one command object to propose. Make dispatches on the intent kind to one handler per
 * order family. Each handler checks the view for what it needs, such as being docked, a market
 * line, a known ship, room or credits. When a check fails it answers through Blocked, Clarify or
 * NotUnderstood, and otherwise through Preview with the command attached. Every reply also carries
 * a signature string naming the chosen case and its key values. WithCommandId later stamps an id
 * onto a proposed command by copying the record.
 */
using System.Globalization;
using So.Contracts;

namespace So.Assistant;

/// <summary>
/// Lowers an intent to a reply and, for orders only, the command that
/// carrying it out would be. Reads one immutable view and returns one
/// pure answer: no clock, no network, no writes. A command leaves
/// this class only as the payload of a proposal, and nothing here
/// sends, schedules or changes anything.
/// </summary>
public static class Planner
{
    /// <summary>Share by which the limit price may drift from the quoted one.</summary>
    public const double PriceTolerance = 0.05;

    /// <summary>Runs one order may ask for. Exposed so the reply can say so.</summary>
    public const int MaxRuns = 100;

    /// <summary>Orders the planner may return as proposals.</summary>
    public static readonly IReadOnlySet<Type> Proposable = new HashSet<Type>
    {
        typeof(TradeOrder), typeof(StartCraft), typeof(FitModule), typeof(LoadLayout),
        typeof(JumpRequest), typeof(RecallShip), typeof(SetFleetOrder), typeof(EscortCommand),
        typeof(RefuelOrder), typeof(RepairOrder), typeof(TerritoryCommand), typeof(ColonyCommand),
    };

    /// <summary>Answers one intent with the view the player is looking at.</summary>
    public static Plan Make(Intent intent, AssistantView view)
    {
        // Multi-kind arms send related intents to one handler, which then branches again on
        // intent.Kind. ClientCard and Colony therefore depend on receiving only the kinds listed
        // here. OpenPanel looks up the panel's display name under "panel." plus the panel value,
        // for both title and line.
        var plan = intent.Kind switch
        {
            IntentKind.Refuse =>
                Reply(AssistantReplyKind.Refused, Strings.CreateLine("title.refused"),
                      new[] { Strings.CreateLine("refused." + intent.Refusal) }, intent.Refusal,
                      sig: "refuse:" + intent.Refusal),
            IntentKind.None => NotUnderstood(intent, view),
            IntentKind.Buy => Trade(intent, view, sell: false),
            IntentKind.Sell => Trade(intent, view, sell: true),
            IntentKind.Craft => Craft(intent, view),
            IntentKind.Fit => Fit(intent, view),
            IntentKind.LoadLayout => Layout(intent, view),
            IntentKind.Jump => Jump(intent, view),
            IntentKind.Recall => Recall(intent, view),
            IntentKind.FleetJob => Job(intent, view),
            IntentKind.Refuel => Refuel(intent, view),
            IntentKind.Repair => Repair(intent, view),
            IntentKind.Claim or IntentKind.AttackHolding or IntentKind.StopAttack
                => Territory(intent, view),
            IntentKind.ColonySupply or IntentKind.ColonyCollect or IntentKind.ColonySettle
                or IntentKind.ColonyTerraform or IntentKind.ColonyTrade or IntentKind.Recruit
                => Colony(intent, view),
            IntentKind.OpenPanel => Reply(AssistantReplyKind.Preview,
                Strings.CreateLine("title.panel", Strings.EnglishText["panel." + intent.Panel]),
                new[] { Strings.CreateLine("line.panel", Strings.EnglishText["panel." + intent.Panel]) },
                action: "panel:" + intent.Panel, sig: "client:panel:" + intent.Panel),
            IntentKind.Tutorial => Reply(AssistantReplyKind.Help,
                Strings.CreateLine("title.tutorial"), Array.Empty<AssistantLine>(),
                help: new[] { "tutorial_again" },
                action: "open_tutorial", sig: "client:open_tutorial"),
            IntentKind.Status => Status(intent, view),
            IntentKind.Translate => Translate(view),
            IntentKind.Insure or IntentKind.PayFine or IntentKind.ReturnHome
              or IntentKind.PodStatus or IntentKind.CancelOrder => ClientCard(intent, view),
            _ => Reply(AssistantReplyKind.Help, Strings.CreateLine("title.not_understood"),
                       new[] { Strings.CreateLine("nu.examples") }, sig: "none"),
        };
        // Only Preview attaches a command; Reply always passes null, so refusals, help and
        // clarifications skip this check. A handler that built a command type missing from
        // Proposable fails here instead of reaching the caller.
        if (plan.Command is { } command && !Proposable.Contains(command.GetType()))
            throw new InvalidOperationException(command.GetType().Name + " is not proposable.");
        return plan;
    }

    // --- Orders ---------------------------------------------------

    private static Plan Trade(Intent i, AssistantView v, bool sell)
    {
        // An empty item means the parser did not settle on a commodity. An empty hold is reported
        // first, then any candidate names are offered, and otherwise the general not-understood
        // path runs.
        if (i.Item.Length == 0)
        {
            if (i.Blocker == "empty_hold") return Blocked("blocked.empty_hold");
            return i.Choices.Count > 0 ? Clarify(i.Choices) : NotUnderstood(i, v);
        }
        // The display name is resolved before the dock and market checks so every blocked message
        // below can name the item.
        var itemName = v.ItemName(i.Item);
        // A DockedBodyId of zero stands for not docked throughout this class; trading additionally
        // needs a non-empty market list.
        if (v.DockedBodyId == 0) return Blocked("blocked.not_docked");
        if (v.Market.Count == 0) return Blocked("blocked.no_market");
        // The first market line for the commodity decides the price; null here means the market
        // does not list it, which each branch reports in its own way.
        var line = v.Market.FirstOrDefault(l => l.Commodity == i.Item);
        if (sell)
        {
            // Selling checks the hold before the price, so "you have none" wins over "they don't
            // buy it".
            var hold = v.InHold(i.Item);
            if (hold <= 0) return Blocked("blocked.none_in_hold", itemName);
            if (line is null || line.Bid <= 0) return Blocked("blocked.not_bought", itemName);
            // Sell-all takes the whole hold; otherwise the asked quantity is capped at what is
            // held, and a missing quantity also means the whole hold. A zero or negative asked
            // quantity falls through to not-understood.
            var tonnes = i.All ? hold : Math.Min(i.Quantity ?? hold, hold);
            if (tonnes <= 0) return NotUnderstood(i, v);
            // Proceeds are the bid times tonnes less the sale fee, floored to whole credits. Bid
            // 100, 5 tonnes, fee 0.02 gives floor(490.0) = 490. The limit floors 100 × 0.95 = 95,
            // the lowest bid the order accepts.
            var proceeds = (long)Math.Floor(line.Bid * tonnes * (1 - v.SaleFee));
            var limit = Math.Floor(line.Bid * (1 - PriceTolerance));
            var command = new TradeOrder { Commodity = i.Item, Tonnes = tonnes, Sell = true, LimitPrice = limit };
            // The after line adds the proceeds to credits and the sold tonnes back to free hold
            // space. The cost is negative because the player is paid.
            return Preview(Strings.CreateLine("title.sell", T(tonnes), itemName),
                           new[]
                           {
                               Strings.CreateLine("line.sell_price", Cr(line.Bid), proceeds, Pct(v.SaleFee), limit),
                               Strings.CreateLine("line.after", v.Credits + proceeds, T(v.HoldFree + tonnes)),
                               Strings.CreateLine("line.server_checks"),
                           },
                           command: command, cost: -proceeds, risk: AssistantRisk.Commits,
                           sig: "TradeOrder sell " + i.Item + " " + T(tonnes));
        }
        // Buying needs a positive ask; a missing line and a zero ask both mean this market does
        // not sell the item.
        if (line is null || line.Ask <= 0) return Blocked("blocked.not_sold", itemName);
        // Without "all" and without a number there is no amount to buy, so the reply asks for one
        // instead of guessing.
        if (!i.All && i.Quantity is null)
            return Reply(AssistantReplyKind.Clarify, Strings.CreateLine("title.clarify"),
                         new AssistantLine[] { Strings.CreateLine("clarify.amount", itemName) },
                         sig: "clarify:amount");
        // Buy all takes what both the hold and the credits allow;
        // otherwise exactly what the player asked for.
        var wanted = i.All
            ? Math.Floor(Math.Min(v.HoldFree, Math.Max(0, v.Credits) / (line.Ask * 1.05)) * 10) / 10
            : i.Quantity ?? 0;
        // Reached when buy-all finds no room or no credits, or an explicit quantity is zero or
        // negative.
        if (wanted <= 0)
        {
            // A full hold is the first thing the player hits, and a hold
            // cannot be bought into having room: say so before the credits.
            return Blocked(v.HoldFree <= 0 ? "blocked.no_space" : "blocked.no_credits",
                           v.HoldFree <= 0 ? T(v.HoldFree) : Cr(line.Ask), v.Credits);
        }

        // Cost rounds up to whole credits, and the ceiling cap allows up to 5% above the ask. With
        // ask 50 and buy-all, 20 t free and 1000 credits: 1000 / 52.5 ≈ 19.05 t, floored to a
        // tenth gives 19.0 t. That costs ceil(950) = 950 with a cap of ceil(52.5) = 53.
        var cost = (long)Math.Ceiling(line.Ask * wanted);
        var maxPrice = Math.Ceiling(line.Ask * (1 + PriceTolerance));
        // A player-given limit can only lower the cap, never raise it above the tolerance.
        if (i.Limit is { } cap) maxPrice = Math.Min(maxPrice, cap);
        // The 1e-9 slack keeps floating-point rounding of free space from blocking a purchase that
        // exactly fills the hold. Explicit quantities are only bounded by space and credits here.
        if (wanted > v.HoldFree + 1e-9) return Blocked("blocked.no_space", T(v.HoldFree));
        // Credits are compared against the rounded-up cost, so a buy needing 950.2 credits is
        // refused at 950.
        if (cost > v.Credits) return Blocked("blocked.no_credits", cost, v.Credits);
        var buy = new TradeOrder { Commodity = i.Item, Tonnes = wanted, Sell = false, LimitPrice = maxPrice };
        return Preview(Strings.CreateLine("title.buy", T(wanted), itemName),
                       new[]
                       {
                           Strings.CreateLine("line.buy_price", Cr(line.Ask), cost, maxPrice),
                           Strings.CreateLine("line.after", v.Credits - cost, T(v.HoldFree - wanted)),
                           Strings.CreateLine("line.server_checks"),
                       },
                       command: buy, cost: cost, risk: AssistantRisk.Commits,
                       sig: "TradeOrder buy " + i.Item + " " + T(wanted));
    }

    /// <summary>
    /// A crafting order: the recipe id comes from the intent, the run count from its quantity. The
    /// only checks are docking and the run ceiling.
    /// </summary>
    private static Plan Craft(Intent i, AssistantView v)
    {
        // Unlike Trade, a missing recipe with no candidates reports the unmatched words instead of
        // the general not-understood reply.
        if (i.Item.Length == 0)
        {
            // Without a recipe, offer the choices there are or say none matched.
            return i.Choices.Count > 0 ? Clarify(i.Choices) : Blocked("blocked.no_recipe", i.Unmatched);
        }
        if (v.DockedBodyId == 0) return Blocked("blocked.not_docked");
        // Runs round to the nearest whole number and never drop below one. A missing quantity, 0
        // or a negative value all give 1. Math.Round rounds halves to even, so 2.5 becomes 2 and
        // 2.6 becomes 3. Anything above MaxRuns is refused, not clamped.
        var runs = (int)Math.Max(1, Math.Round(i.Quantity ?? 1));
        if (runs > MaxRuns) return Blocked("blocked.too_many_runs", MaxRuns);
        // If the recipe is not in the view's list, the raw id is shown as its name.
        var recipeName = v.Recipes.FirstOrDefault(r => r.Id == i.Item)?.Name ?? i.Item;
        var command = new StartCraft { Recipe = i.Item, Runs = runs };
        return Preview(Strings.CreateLine("title.craft", runs, recipeName),
                       new[] { Strings.CreateLine("line.craft", v.DockedName), Strings.CreateLine("line.server_checks") },
                       command: command, cost: 0, risk: AssistantRisk.Commits,
                       sig: $"StartCraft {i.Item} x{runs}");
    }

    /// <summary>
    /// Fitting needs the dock and a module id present in the view's module list; an unknown module
    /// goes to not-understood.
    /// </summary>
    private static Plan Fit(Intent i, AssistantView v)
    {
        if (v.DockedBodyId == 0) return Blocked("blocked.not_docked");
        var module = v.Modules.FirstOrDefault(m => m.Id == i.Item);
        if (module is null) return NotUnderstood(i, v);
        // A named socket is taken as is. Otherwise only sockets that fit are considered, and empty
        // or Outfit sockets sort before ones holding a module. OrderBy is stable, so within each
        // group the view's order decides.
        var socket = i.Socket.Length > 0
            ? v.Sockets.FirstOrDefault(s => s.Id == i.Socket)
            : v.Sockets.Where(s => s.Fits(module)).OrderBy(s => s.Module.Length == 0 || s.Outfit ? 0 : 1).FirstOrDefault();
        // A named socket is checked against the module here too, since the lookup above did not
        // filter by fit.
        if (socket is null || !socket.Fits(module)) return Blocked("blocked.no_socket", module.Name);
        var lines = new List<AssistantLine> { Strings.CreateLine("line.fit_socket", socket.Name) };
        // A replacement line appears only when an occupied, non-Outfit socket is chosen. The
        // replaced module's name comes from the module list, falling back to the item name.
        if (socket.Module.Length > 0 && !socket.Outfit)
            lines.Add(Strings.CreateLine("line.fit_replaces", v.Modules.FirstOrDefault(m => m.Id == socket.Module)?.Name ?? v.ItemName(socket.Module)));
        lines.Add(Strings.CreateLine("line.server_checks"));
        var command = new FitModule { Socket = socket.Id, Module = module.Id };
        return Preview(Strings.CreateLine("title.fit", module.Name), lines, command: command,
                       cost: 0, risk: AssistantRisk.Commits,
                       sig: "FitModule " + socket.Id + " " + module.Id);
    }

    /// <summary>
    /// Layouts are matched by comparing their string id with the slot number printed in invariant
    /// culture; the command carries the number.
    /// </summary>
    private static Plan Layout(Intent i, AssistantView v)
    {
        if (v.DockedBodyId == 0) return Blocked("blocked.not_docked");
        // Slot 3 matches a layout whose Id is "3".
        var layout = v.Layouts.FirstOrDefault(l => l.Id == i.Slot.ToString(CultureInfo.InvariantCulture));
        if (layout is null) return Blocked("blocked.no_layout", i.Slot);
        var command = new LoadLayout { Slot = i.Slot };
        return Preview(Strings.CreateLine("title.layout", layout.Name),
                       new[] { Strings.CreateLine("line.layout") }, command: command, cost: 0,
                       risk: AssistantRisk.Commits, sig: $"LoadLayout {i.Slot}");
    }

    /// <summary>
    /// Plans one jump toward a system. The route lists the systems to pass through after the
    /// current one, and only its first hop becomes the command.
    /// </summary>
    private static Plan Jump(Intent i, AssistantView v)
    {
        var name = v.SystemNameOf(i.System);
        // Asking for the current system is blocked before any route lookup.
        if (i.System == v.SystemId) return Blocked("blocked.here", name);
        var route = v.RouteTo(i.System);
        // Both a null route and an empty route mean the destination cannot be reached.
        if (route is null || route.Count == 0) return Blocked("blocked.no_route", name);
        // The shown route starts with the current system's name, then each hop's name joined by "
        // > ".
        var lines = new List<AssistantLine>
        {
            Strings.CreateLine("line.route", string.Join(" > ", new[] { v.SystemName }.Concat(route.Select(v.SystemNameOf)))),
        };
        // Fuel lines appear only when the view reports fuel. The warning compares the tank with
        // hops × fuel per jump. With 5 fuel, 2 per jump and 3 hops, 6 exceeds 5 and the line is
        // added. The 1e-9 lets an exactly sufficient tank pass.
        if (v.Fuel is { } fuel)
        {
            lines.Add(Strings.CreateLine("line.jumps", route.Count, Num(fuel.PerJump), Num(fuel.Fuel)));
            if (fuel.Fuel + 1e-9 < route.Count * fuel.PerJump) lines.Add(Strings.CreateLine("line.low_fuel"));
        }
        // On multi-hop routes the reply names the first stop so the player knows the command goes
        // only that far.
        if (route.Count > 1) lines.Add(Strings.CreateLine("line.first_jump", v.SystemNameOf(route[0])));
        var command = new JumpRequest { DestinationSystemId = route[0] };
        // The signature adds the whole route only when there is more than one hop.
        return Preview(Strings.CreateLine("title.jump", name), lines, command: command, cost: 0,
                       risk: AssistantRisk.Navigation,
                       sig: $"JumpRequest {route[0]}" + (route.Count > 1 ? " route " + string.Join(',', route) : ""));
    }

    /// <summary>
    /// Fleet zero with "all" is read as recalling escorts. It becomes an EscortCommand retreat for
    /// FleetId 0, not a RecallShip, and is marked reversible.
    /// </summary>
    private static Plan Recall(Intent i, AssistantView v)
    {
        if (i.Fleet == 0 && i.All)
        {
            return Preview(Strings.CreateLine("title.recall_escorts"),
                           new[] { Strings.CreateLine("line.escorts_recall"), Strings.CreateLine("line.reversible") },
                           new EscortCommand { FleetId = 0, Command = EscortCommandCode.Retreat },
                           cost: 0, risk: AssistantRisk.Navigation, sig: "EscortCommand 0 Retreat");
        }
        // Ship only finds a match for a non-zero fleet id; no match turns into "no fleet" or
        // not-understood via Fleetless.
        var ship = Ship(i, v);
        if (ship is null) return Fleetless(i, v);
        var command = new RecallShip { FleetId = ship.FleetId };
        return Preview(Strings.CreateLine("title.recall", ship.Name), new[] { Strings.CreateLine("line.recall", ship.Name) },
                       command: command, cost: 0, risk: AssistantRisk.Commits,
                       sig: $"RecallShip {ship.FleetId}");
    }

    /// <summary>
    /// Sets a fleet ship's standing order from the ship's current order, changing only what the
    /// intent names.
    /// </summary>
    private static Plan Job(Intent i, AssistantView v)
    {
        var ship = Ship(i, v);
        if (ship is null) return Fleetless(i, v);
        var current = ship.Order;
        // A risk missing from the intent keeps the current one.
        var risk = i.Risk ?? current.Risk;
        // The risk-only path needs a new risk, either "keep job" or the same job, and no system or
        // body named. Any named place takes the full path below.
        if (i.Risk is not null && (i.KeepJob || i.Job == current.Job) && i.System == 0 && i.Body == 0)
        {
            // The same job at a different risk changes nothing but the
            // risk; carrying the rest over is what keeps it safe.
            var keep = current with { Risk = risk };
            // The risk display text is looked up under "risk." plus the value; the signature names
            // the unchanged job.
            return Preview(Strings.CreateLine("title.risk", ship.Name, Strings.EnglishText["risk." + risk]),
                           new[] { Strings.CreateLine("line.job_keeps"), Strings.CreateLine("line.server_checks") },
                           command: new SetFleetOrder { FleetId = ship.FleetId, Order = keep },
                           cost: 0, risk: AssistantRisk.Commits, sig: $"SetFleetOrder {ship.FleetId} {current.Job} risk {risk}");
        }
        // Where the job runs: where the player is standing, or the
        // asked-for place; and where the ship comes home to, which
        // keeps whatever it already came home to.
        var next = current with { Job = i.Job, Risk = risk,
        TargetSystem = i.System == 0 ? v.SystemId : i.System,
        TargetBody = i.Body,
        Belt = 0,
        HomeSystem = current.HomeSystem == 0 ? v.SystemId : current.HomeSystem,
        HomeBody = current.HomeBody != 0 ? current.HomeBody
                      : v.DockedBodyId != 0 ? v.DockedBodyId
                      : v.Bodies.FirstOrDefault(b => b.HasMarket)?.Id ?? 0 };
        // The place text is "Body, System" when a body is named and just the system otherwise.
        var where = (i.Body != 0 ? v.Bodies.FirstOrDefault(b => b.Id == i.Body)?.Name + ", " : "") + v.SystemNameOf(next.TargetSystem);
        // Belt is reset to 0 on every full change. HomeBody falls back from the current home to
        // the docked body, then to the first body with a market, and finally 0.
        return Preview(Strings.CreateLine("title.job", ship.Name, Strings.EnglishText["job." + i.Job]),
                       new[] { Strings.CreateLine("line.job_where", where, Strings.EnglishText["risk." + risk]),
                               Strings.CreateLine("line.job_keeps"), Strings.CreateLine("line.server_checks") },
                       command: new SetFleetOrder { FleetId = ship.FleetId, Order = next },
                       cost: 0, risk: AssistantRisk.Commits,
                       sig: $"SetFleetOrder {ship.FleetId} {i.Job} at {next.TargetSystem}/{next.TargetBody} risk {risk}");
    }

    /// <summary>
    /// Refuelling needs the dock and a fuel counter with a positive unit price.
    /// </summary>
    private static Plan Refuel(Intent i, AssistantView v)
    {
        if (v.DockedBodyId == 0) return Blocked("blocked.not_docked");
        var fuel = v.Fuel;
        if (fuel is null || fuel.PricePerUnit <= 0) return Blocked("blocked.no_fuel_counter");
        // Room is capacity minus current fuel, never negative; under 1e-9 counts as full.
        var room = Math.Max(0, fuel.Capacity - fuel.Fuel);
        if (room <= 1e-9) return Blocked("blocked.tank_full");
        // "All", or no quantity, fills the tank; a larger quantity is cut to the room. Capacity
        // 100 with 40 aboard gives 60 units, and at 2.5 per unit costs ceil(150) = 150.
        var units = i.All ? room : Math.Min(i.Quantity ?? room, room);
        var cost = (long)Math.Ceiling(units * fuel.PricePerUnit);
        if (cost > v.Credits) return Blocked("blocked.no_credits", cost, v.Credits);
        var command = new RefuelOrder { Units = units };
        return Preview(Strings.CreateLine("title.refuel", Num(units)),
                       new[] { Strings.CreateLine("line.refuel", Num(units), fuel.PricePerUnit, cost) },
                       command: command, cost: cost, risk: AssistantRisk.Commits,
                       sig: "RefuelOrder " + Num(units));
    }

    /// <summary>
    /// Repair needs the dock, a yard and a positive quoted cost; the cost is taken from the view as
    /// quoted.
    /// </summary>
    private static Plan Repair(Intent i, AssistantView v)
    {
        if (v.DockedBodyId == 0) return Blocked("blocked.not_docked");
        if (!v.HasRepairYard) return Blocked("blocked.no_yard");
        if (v.RepairCost <= 0) return Blocked("blocked.no_repair");
        // Scrap is used when the intent asks for it or when any "scrap.repair" is in the hold, so
        // holding scrap switches it on without being asked.
        var useScrap = i.On || v.InHold("scrap.repair") > 0;
        var lines = new List<AssistantLine> { Strings.CreateLine("line.repair", v.RepairCost) };
        if (useScrap) lines.Add(Strings.CreateLine("line.repair_scrap"));
        var command = new RepairOrder { UseScrap = useScrap };
        return Preview(Strings.CreateLine("title.repair"), lines, command: command, cost: v.RepairCost,
                       risk: AssistantRisk.Commits, sig: "RepairOrder" + (useScrap ? " scrap" : ""));
    }

    /// <summary>
    /// StopAttack is checked first and needs no body lookup or holdable check, taking whatever body
    /// id the intent carries.
    /// </summary>
    private static Plan Territory(Intent i, AssistantView v)
    {
        if (i.Kind == IntentKind.StopAttack)
        {
            var command = new TerritoryCommand { Kind = TerritoryCommandCode.StopAttack, BodyId = i.Body };
            return Preview(Strings.CreateLine("title.stop_attack"),
                           new[] { Strings.CreateLine("line.stop_attack"), Strings.CreateLine("line.reversible") },
                           command: command, cost: 0, risk: AssistantRisk.Navigation, sig: $"TerritoryCommand StopAttack {i.Body}");
        }
        // Claim and attack need the body in the view and Holdable; an unknown body goes to
        // not-understood.
        var body = v.Bodies.FirstOrDefault(b => b.Id == i.Body);
        if (body is null) return NotUnderstood(i, v);
        if (!body.Holdable) return Blocked("blocked.not_holdable", body.Name);
        // Anything other than Claim reaching this point is treated as an attack.
        var claim = i.Kind == IntentKind.Claim;
        var claimOrAttack = new TerritoryCommand { Kind = claim ? TerritoryCommandCode.Claim : TerritoryCommandCode.Attack, BodyId = body.Id };
        return Preview(Strings.CreateLine(claim ? "title.claim" : "title.attack", body.Name),
                       new[] { Strings.CreateLine(claim ? "line.claim" : "line.attack"), Strings.CreateLine("line.server_checks") },
                       command: claimOrAttack, cost: 0, risk: AssistantRisk.Commits,
                       sig: $"TerritoryCommand {(claim ? "Claim" : "Attack")} {body.Id}");
    }

    /// <summary>
    /// Colony orders share one lookup: the named body, or the docked one, must be in the view and
    /// owned by the player.
    /// </summary>
    private static Plan Colony(Intent i, AssistantView v)
    {
        // Recruiting never names a settlement; it only needs the dock.
        if (i.Kind == IntentKind.Recruit)
        {
            // Recruiting rounds its quantity like craft runs, with a minimum of one person.
            if (v.DockedBodyId == 0) return Blocked("blocked.not_docked");
            var people = (int)Math.Max(1, Math.Round(i.Quantity ?? 1));
            return Preview(
                Strings.CreateLine("title.recruit", people),
                new[] { Strings.CreateLine("line.recruit"), Strings.CreateLine("line.server_checks") },
                command: new ColonyCommand { Kind = ColonyCommandCode.Recruit, Quantity = people },
                cost: 0, risk: AssistantRisk.Commits, sig: $"ColonyCommand Recruit {people}");
        }

        // Without a named body, "here" is the body the ship is docked at.
        var bodyId = i.Body != 0 ? i.Body : v.DockedBodyId;
        // When not docked and no body is named, the id is 0 and the lookup finds nothing unless a
        // body has that id, giving "no colony".
        var body = v.Bodies.FirstOrDefault(b => b.Id == bodyId);
        // Settle, terraform and trade need only ownership; supply and collect additionally need
        // the ship docked at that same body.
        if (body is null || !body.YouOwn) return Blocked("blocked.no_colony");
        var place = body.Name;
        switch (i.Kind)
        {
            case IntentKind.ColonySupply:
            case IntentKind.ColonyCollect:
                var supply = i.Kind == IntentKind.ColonySupply;
                if (v.DockedBodyId != body.Id) return Blocked("blocked.not_docked");
                // "All" names nothing; with exactly one thing aboard the
                // answer is that thing, and two things ask which.
                var item = i.Item;
                if (item.Length == 0 && supply)
                {
                    // Entries whose commodity starts with "pod." are not counted as cargo when
                    // guessing what to supply.
                    var cargo = v.Hold.Where(h => h.Tonnes > 0 && !h.Commodity.StartsWith("pod.", StringComparison.Ordinal)).ToList();
                    if (cargo.Count == 0) return Blocked("blocked.empty_hold");
                    // With two or more goods aboard, their display names are offered as choices;
                    // Clarify shows at most four.
                    if (cargo.Count > 1) return Clarify(cargo.Select(g => v.ItemName(g.Commodity)).ToList());
                    item = cargo[0].Commodity;
                }
                // Collect never guesses an item, so an empty item falls to offered choices or
                // not-understood.
                if (item.Length == 0) return i.Choices.Count > 0 ? Clarify(i.Choices) : NotUnderstood(i, v);
                if (supply && v.InHold(item) <= 0) return Blocked("blocked.none_in_hold", v.ItemName(item));
                // A quantity of 0 means everything. Supply shows it as the tonnes held, collect as
                // "all", and the signature writes "all".
                var tonnes = i.All || i.Quantity is null ? 0 : i.Quantity.Value;
                var asked = tonnes == 0 ? supply ? T(v.InHold(item)) : "all" : T(tonnes);
                return Preview(
                    Strings.CreateLine(supply ? "title.supply" : "title.collect", place, v.ItemName(item)),
                    new[] { Strings.CreateLine(supply ? "line.supply" : "line.collect", asked, v.ItemName(item)), Strings.CreateLine("line.server_checks") },
                    command: new ColonyCommand { Kind = supply ? ColonyCommandCode.Supply : ColonyCommandCode.Collect,
                                                 BodyId = body.Id, Item = item, Quantity = tonnes },
                    cost: 0, risk: AssistantRisk.Commits,
                    sig: $"ColonyCommand {(supply ? "Supply" : "Collect")} {body.Id} {item} {(tonnes == 0 ? "all" : T(tonnes))}");
            // Settle and terraform only carry the body id; what they require is not checked here.
            case IntentKind.ColonySettle:
                return Preview(Strings.CreateLine("title.settle"),
                               new[] { Strings.CreateLine("line.settle"), Strings.CreateLine("line.server_checks") },
                               command: new ColonyCommand { Kind = ColonyCommandCode.Settle, BodyId = body.Id },
                               cost: 0, risk: AssistantRisk.Commits, sig: $"ColonyCommand Settle {body.Id}");
            case IntentKind.ColonyTerraform:
                return Preview(Strings.CreateLine("title.terraform", place),
                               new[] { Strings.CreateLine("line.terraform"), Strings.CreateLine("line.server_checks") },
                               command: new ColonyCommand { Kind = ColonyCommandCode.StartTerraform, BodyId = body.Id },
                               cost: 0, risk: AssistantRisk.Commits, sig: $"ColonyCommand StartTerraform {body.Id}");
            // Only ColonyTrade reaches here, since Make sends Colony no other kinds and the cases
            // above take the rest.
            default:
                // The current settings are read from the colony on this body in the current
                // system. A reserve of 7 days is used when none is found.
                var colony = v.Colonies.FirstOrDefault(c => c.BodyId == body.Id && c.SystemId == v.SystemId);
                var allowance = colony?.AllowancePerWeek ?? 0;
                // Turning trade off still sends the existing allowance and reserve.
                var reserve = colony?.ReserveDays ?? 7;
                if (allowance <= 0 && i.On) allowance = 10000; // The standing default when the player names none.
                return Preview(Strings.CreateLine(i.On ? "title.trade_on" : "title.trade_off", place),
                               new[] { i.On ? Strings.CreateLine("line.trade_on", allowance) : Strings.CreateLine("line.trade_off"), Strings.CreateLine("line.reversible") },
                               command: new ColonyCommand { Kind = ColonyCommandCode.SetTrade, BodyId = body.Id,
                                                            TradeOn = i.On, AllowancePerWeek = allowance, ReserveDays = reserve },
                               cost: 0, risk: AssistantRisk.Navigation, sig: $"ColonyCommand SetTrade {body.Id} {(i.On ? "on" : "off")}");
        }
    }

    /// <summary>
    /// Status is read-only: it replies with help and a fleet panel action, never a command.
    /// </summary>
    private static Plan Status(Intent i, AssistantView v)
    {
        var ship = Ship(i, v);
        if (ship is null) return Fleetless(i, v);
        // The line key is "status." plus the ship's status, with name and lost cause as arguments;
        // a waiting reason adds a second line.
        var lines = new List<AssistantLine> { Strings.CreateLine("status." + ship.Status, ship.Name, ship.LostCause) };
        if (ship.Waiting != FleetWaitCode.None) lines.Add(Strings.CreateLine("wait." + ship.Waiting));
        return Reply(AssistantReplyKind.Help, Strings.CreateLine("title.status", ship.Name), lines,
                     help: new[] { "fleet_orders" }, action: "panel:fleet",
                     sig: $"status {ship.FleetId} {ship.Status} {ship.Waiting}");
    }

    /// <summary>
    /// Only the last element of Transmissions is used, so the view is expected to hold them oldest
    /// first.
    /// </summary>
    private static Plan Translate(AssistantView v)
    {
        if (v.Transmissions.Count == 0)
            return Reply(AssistantReplyKind.Help, Strings.CreateLine("title.help"),
                         new[] { Strings.CreateLine("line.translate_none") }, sig: "translate:none");
        // Only the newest transmission is read out; answering it stays
        // with the player.
        var latest = v.Transmissions[^1];
        // The signature ends with the intent text, so replies for different readings differ.
        return Reply(AssistantReplyKind.Help, Strings.CreateLine("title.translate", latest.Language),
            new[] { Strings.CreateLine("line.translate_intent", latest.Intent), Strings.CreateLine("line.translate_reads", latest.Reading),
                    Strings.CreateLine("line.translate_limit"), Strings.CreateLine("line.translate_more") },
            sig: "translate:" + latest.Intent);
    }

    /// <summary>Insurance, fines, the way home, the pod and the order ledger are answered with a client action, not a command.</summary>
    private static Plan ClientCard(Intent i, AssistantView v) => i.Kind switch
    {
        IntentKind.Insure => Reply(AssistantReplyKind.Help, Strings.CreateLine("title.insure"),
            new[] { Strings.CreateLine("line.insure"), Strings.CreateLine("line.client_confirm") },
            risk: AssistantRisk.Commits, action: "insure", sig: "client:insure"),
        IntentKind.PayFine => v.DockedBodyId == 0 ? Blocked("blocked.fine_not_docked") : Reply(AssistantReplyKind.Help,
            Strings.CreateLine("title.pay_fine"), new[] { Strings.CreateLine("line.pay_fine"), Strings.CreateLine("line.client_confirm") },
            risk: AssistantRisk.Commits, action: "pay_fine", sig: "client:pay_fine"),
        IntentKind.ReturnHome => Reply(AssistantReplyKind.Help, Strings.CreateLine("title.return_home"),
            new[] { Strings.CreateLine("line.return_home") }, action: "return_home", sig: "client:return_home"),
        IntentKind.PodStatus => Reply(AssistantReplyKind.Help, Strings.CreateLine("title.pod"),
            new[] { Strings.CreateLine("line.pod") }, action: "pod_status", sig: "client:pod_status"),
        _ => CancelOrder(i, v),
    };

    /// <summary>
    /// These replies never carry a command; they name a client action with the item id, possibly
    /// empty, after the colon.
    /// </summary>
    private static Plan CancelOrder(Intent i, AssistantView v)
    {
        // The display name is resolved only for a non-empty item; an empty one picks the generic
        // title.
        var item = i.Item.Length > 0 ? v.ItemName(i.Item) : "";
        // The On flag selects supply-order cancellation, which is answered even when undocked.
        if (i.On)
            return Reply(AssistantReplyKind.Help, Strings.CreateLine("title.cancel_supply"),
                new[] { Strings.CreateLine("line.cancel_supply"), Strings.CreateLine("line.client_confirm") },
                risk: AssistantRisk.Navigation, action: "cancel_supply:" + i.Item, sig: "client:cancel_supply:" + i.Item);
        // Without an item, candidate choices are offered before the dock check.
        if (i.Item.Length == 0 && i.Choices.Count > 0) return Clarify(i.Choices);
        if (v.DockedBodyId == 0) return Blocked("blocked.order_not_docked");
        return Reply(AssistantReplyKind.Help,
            item.Length > 0 ? Strings.CreateLine("title.cancel_order_item", item) : Strings.CreateLine("title.cancel_order"),
            new[] { Strings.CreateLine("line.cancel_order"), Strings.CreateLine("line.client_confirm") },
            risk: AssistantRisk.Navigation, action: "cancel_order:" + i.Item, sig: "client:cancel_order:" + i.Item);
    }

    // --- Shared ---------------------------------------------------

    private static FleetShipInfo? Ship(Intent i, AssistantView v) =>
        v.Fleet.FirstOrDefault(s => s.FleetId == i.Fleet && i.Fleet != 0);

    /// <summary>No ship to answer for: offering the commands there are is the useful reply.</summary>
    private static Plan Fleetless(Intent i, AssistantView v)
    {
        // An empty fleet is reported as such; otherwise a missing or unmatched fleet id falls to
        // the usual not-understood handling.
        if (v.Fleet.Count == 0) return Blocked("blocked.no_fleet");
        return NotUnderstood(i, v);
    }

    /// <summary>
    /// The shared fallback: a parser blocker wins, then candidate choices, then a help reply with
    /// examples.
    /// </summary>
    private static Plan NotUnderstood(Intent i, AssistantView v)
    {
        if (i.Blocker.Length > 0) return Blocked("blocked." + i.Blocker);
        if (i.Choices.Count > 0) return Clarify(i.Choices);
        // A short unmatched phrase is repeated back once, so
        // "navigate to foo" is not silence.
        var lines = new List<AssistantLine>();
        var said = i.Unmatched;
        // The phrase is echoed only for intents of kind None, 1 to 40 characters long and at most
        // four space-separated words. "navigate to foo" qualifies; a longer sentence gets only the
        // examples.
        if (said.Length is > 0 and <= 40 && i.Kind == IntentKind.None &&
            said.Split(' ').Length <= 4) lines.Add(Strings.CreateLine("nu.name", said));
        lines.Add(Strings.CreateLine("nu.examples"));
        return Reply(AssistantReplyKind.Help, Strings.CreateLine("title.not_understood"), lines, sig: "none");
    }

    /// <summary>A short list to choose from.</summary>
    private static Plan Clarify(IReadOnlyList<string> choices) => Reply(
        AssistantReplyKind.Clarify, Strings.CreateLine("title.clarify"),
        choices.Take(4).Select(c => Strings.CreateLine("clarify.choice", c)).Append(Strings.CreateLine("clarify.hint")).ToList(),
        sig: "clarify:" + string.Join('|', choices.Take(4)));

    /// <summary>
    /// key[8..] drops the 8-character "blocked." prefix, so "blocked.not_docked" signs as
    /// "blocked:not_docked". Every key passed here starts with that prefix.
    /// </summary>
    private static Plan Blocked(string key, params object[] args) =>
        Reply(AssistantReplyKind.Blocked, Strings.CreateLine("title.blocked"),
              new[] { Strings.CreateLine(key, args) }, sig: "blocked:" + key[8..]);

    /// <summary>A proposal: the reply that must be shown before anything sends.</summary>
    private static Plan Preview(AssistantLine title, IReadOnlyList<AssistantLine> lines,
                                object command, long cost, AssistantRisk risk, string sig) =>
        new(new AssistantReply
        {
            Kind = AssistantReplyKind.Preview, Title = title, Lines = lines.ToArray(),
            Cost = cost, Risk = risk, Signature = sig,
        }, command);

    /// <summary>
    /// Builds every non-proposal reply and always leaves the command null, which is why Make's
    /// Proposable check only bites on Preview.
    /// </summary>
    private static Plan Reply(AssistantReplyKind kind, AssistantLine title,
                              IReadOnlyList<AssistantLine> lines,
                              AssistantRefusal refusal = AssistantRefusal.None, string[]? help = null,
                              AssistantRisk risk = AssistantRisk.None, string action = "",
                              string sig = "") =>
        new(new AssistantReply
        {
            Kind = kind, Title = title, Lines = lines.ToArray(), Refusal = refusal,
            HelpIds = help ?? Array.Empty<string>(), Risk = risk, ClientAction = action,
            Signature = sig,
        }, null);

    /// <summary>Creation attaches the id the stable json carries.</summary>
    public static object WithCommandId(object command, Guid id) => command switch
    {
        TradeOrder c => c with { CommandId = id },
        StartCraft c => c with { CommandId = id },
        FitModule c => c with { CommandId = id },
        LoadLayout c => c with { CommandId = id },
        RecallShip c => c with { CommandId = id },
        SetFleetOrder c => c with { CommandId = id },
        EscortCommand c => c with { CommandId = id },
        RefuelOrder c => c with { CommandId = id },
        RepairOrder c => c with { CommandId = id },
        TerritoryCommand c => c with { CommandId = id },
        ColonyCommand c => c with { CommandId = id },
        JumpRequest c => c,
        _ => throw new InvalidOperationException(command.GetType().Name + " is not proposable."),
    };

    // --- Wording --------------------------------------------------

    private static string T(double tonnes) => Math.Round(tonnes, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Num and Cr round to one decimal and drop a trailing zero, so 12.34 prints as "12.3" and 12.0
    /// as "12". T keeps up to two decimals.
    /// </summary>
    private static string Num(double x) => Math.Round(x, 1).ToString("0.#", CultureInfo.InvariantCulture);

    private static string Cr(double x) => Math.Round(x, 1).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts a share to a whole percentage; 0.05 prints "5". Math.Round rounds halves to even.
    /// </summary>
    private static string Pct(double share) => Math.Round(share * 100).ToString(CultureInfo.InvariantCulture);
}
