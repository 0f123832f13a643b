using So.Assistant;
using So.Contracts;
using So.Sim;
using So.Sim.Colonies;
using So.Sim.Combat;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.World;
using BodyKind = So.Sim.World.BodyKind;

namespace So.ClientCore.Tutorial;

/// <summary>
/// The pilot at the keyboard, the tutorial's headless client. It uses only
/// what a real client could see: the simulation, the view it reports and the
/// runner's own queries.
///
/// It is deliberately simple. On each poll it reads the facts the current
/// step needs and presses the keys that step teaches. Every fact is
/// level-triggered, so a dropped key or a late panel costs only a poll or two.
/// </summary>
public static class Autopilot
{
    /// <summary>
    /// Map steps set the view to this width so the whole system fits on the screen.
    /// </summary>
    public const double OverviewWidth = 17000.0;   // the sky, on the map a key away
    public const double FlightWidth = 260.0;       // back to the pilot's view

    /// <summary>
    /// One poll at the keyboard: decide which inputs are held, which lens is
    /// open, when to press the key(s) this step teaches, and what the player
    /// should have targeted. Purely reactive: a dropped key costs one poll.
    /// </summary>
    public static TutorialInput Decide(TutorialRunner r)
    {
        var wait = r.Step.Wait;
        var player = r.World.Get(r.Player);
        var hull = r.World.GetFit(r.Player).Stats;
        bool docked = r.World.GetPilot(r.Player).Docked;
        var target = r.PlayerTarget;
        // The boarding steps name an action (fuel, cargo, money) rather than a ship, so they keep
        // the current target. Other steps with a target aim at that lesson ship's id.
        var tid = wait.Target is not null && wait.Kind is not ("boarded" or "board_resolved") ? r.DroneId(wait.Target) : target;
        // Null when no ship is aimed at or it has left the world. Callers then fall back to the
        // pilot's own position, which leaves the pilot holding still.
        var tracked = tid != 0 && r.World.Contains(new ShipId(tid)) ? r.World.Get(new ShipId(tid)).Position : (Vec2?)null;
        var rock = r.World.FindAsteroid(target);
        // Keys that act on a press go down only on even ticks, so each press is followed by a
        // release.
        bool pulse = r.Ticks % 2 == 0;
        var view = r.View;

        var gas = double.MaxValue;
        // The approach cruises at 70% of the step's speed limit so the pilot arrives under it. A
        // limit of 100 gives 70. With no limit the cap is the step's own number (200 for "near").
        double cruise = wait.SpeedBelow > 0 ? wait.SpeedBelow * 0.7 : double.MaxValue;

        // ── The hand: what to hold this poll, and what to have targeted.
        (ShipInput, uint) decision = wait.Kind switch
        {
            "speed_above" => (ShipInput.None with { Thrust = true }, target),
            "turned" => (ShipInput.None with { Turn = 1 }, target),
            "speed_below" => (ShipInput.None with { Brake = true }, target),

            // Close on the named ship or place, no faster than 200 (or the
            // step's speed limit).
            "near" => (Steer(player, hull, r.PositionOf(wait.Target) ?? player.Position,
                Math.Min(Math.Min(200, cruise), gas)), target),
            "far" => (Steer(player, hull, player.Position + Away(player.Position, r.PositionOf(wait.Target) ?? player.Position) * 5000,
                Math.Min(300, gas)), target),
            "over_body" => (Steer(player, hull, r.Marker ?? r.World.Bodies[0].Position, 200), target),

            // Targeting steps only set the target; firing steps add the trigger.
            "targeted" => (ShipInput.None, tid),
            "target_shield_below" or "target_disabled" => (ShipInput.None with { Fire = true }, tid),
            "driver_hits" or "own_shield_below" => (Face(player, hull, tracked ?? player.Position) with { Fire = true }, tid),
            "docked" => (Dock(r, player, pulse), target),
            "launched" => (ShipInput.None with { Interact = docked && pulse }, target),
            "targeted_rock" => (ShipInput.None, r.NearestRock(wait.Target is null ? null : new RockDef(0, 0, 0, wait.Target).OreType)?.Id ?? 0u),
            "jump_clear" => (Steer(player, hull, r.Marker ?? player.Position + player.Forward * 5000, 300), target),

            // Close in on the rock while firing, and just face it once it is
            // near enough.
            "rock_blasted" => rock is { } r1 ?
                ((r1.Position - player.Position).Length > 650
                    ? Steer(player, hull, r1.Position, 120) with { Fire = true }
                    : Face(player, hull, r1.Position) with { Fire = true }, target) : (ShipInput.None, target),
            "in_mining_range" => rock is { } r2 ? (Steer(player, hull, r2.Position, 150), target) : (ShipInput.None, target),
            // Mine all the way: steer onto the rock until the laser's mount is
            // within 120 of its surface, then brake there.
            "ore_mined" => (rock is { } r3 && MiningLaser.SurfaceDistance(r.World.GetFit(r.Player).MiningLasers[0].Mount.At(player), r3) > 120
                ? Steer(player, hull, r3.Position, 100) with { Mine = true }
                : ShipInput.None with { Brake = player.Speed > 2, Mine = true }, target),

            // ── Escort and boarding steps: hold station beside the tracked ship.
            "alongside" or "boarded" or "board_resolved" => (Alongside(player, hull, tracked ?? player.Position), tid),

            // ── Escort command: fly to the marker and hold there.
            "escort_formed" => (r.Marker is { } fm && (fm - player.Position).Length > 200
                ? Steer(player, hull, fm, 70) : ShipInput.None with { Brake = player.Speed > 2 }, target),

            _ => (ShipInput.None, target),
        };

        // ── The lens. The map steps set a fresh view; the others open or
        // close one screen, the station screens only while docked.
        var set = wait.Kind switch
        {
            "map_open" => new TutorialView(OverviewWidth, true, 0, false, null, false, false, false, false, false, false),
            "map_selected" => new TutorialView(OverviewWidth, true,
                r.World.Bodies.FirstOrDefault(b => wait.Target is null ? b.Kind == BodyKind.Planet : b.Name == wait.Target).Id,
                false, null, false, false, false, false, false, false),
            "map_closed" => new TutorialView(FlightWidth, false, 0, false, null, false, false, false, false, false, false),
            "trade_open" when docked => view with { TradeOpen = true },
            "trade_closed" => view with { TradeOpen = false },
            "galaxy_open" => view with { GalaxyOpen = true },
            "galaxy_plotted" => view with
            {
                GalaxyOpen = true,
                Plotted = r.System is { } here
                    ? r.Lanes(here.Id).Cast<uint?>().FirstOrDefault(n => wait.Target is null || r.Galaxy.Find(n!.Value)?.Name == wait.Target)
                    : null,
            },
            "galaxy_closed" => view with { GalaxyOpen = false },
            "fit_open" when docked => view with { FitOpen = true },
            "fit_closed" => view with { FitOpen = false },
            "craft_open" when docked => view with { CraftOpen = true },
            "craft_closed" => view with { CraftOpen = false },
            "fleet_open" => view with { FleetOpen = true },
            "fleet_closed" => view with { FleetOpen = false },
            "colony_open" => view with { ColonyOpen = true },
            "colony_closed" => view with { ColonyOpen = false },
            "assistant_open" or "assistant_help" or "assistant_sent" or "assistant_preview" or "assistant_refused"
                => view with { AssistantOpen = true },
            _ => view,
        };

        // ── The knobs, paced while docked. Craft is an idempotent order
        // (re-sending the same goal is a no-op), so one send per beat is all
        // it takes.
        TutorialFit? fit = null;
        TutorialCraft? craft = null;
        // Station knobs go out at most once every 10 ticks, and only while docked.
        if (docked && r.Ticks % 10 == 0)
        {
            if (wait.Kind == "fitted")
            {
                // The target reads "socket=module". The limit of 2 keeps any later '=' inside the
                // module name. Nothing after the '=' sends a null module, and a target with no '='
                // sends no fit at all.
                var parts = (wait.Target ?? "").Split('=', 2);
                if (parts.Length == 2)
                    fit = new(parts[0], parts[1].Length > 0 ? parts[1] : null);
            }
            // With no target named, the craft step orders one refine.steel.
            craft = wait.Kind switch
            {
                "craft_started" => TutorialCraft.Craft(wait.Target ?? "refine.steel", 1),
                "collected" when r.CraftDone => TutorialCraft.Collect(true),
                "learned" => TutorialCraft.Learn(CraftingCatalog.BlueprintOf(wait.Target ?? "")),
                _ => null,
            };
        }

        // Selling aims at material the pilot actually holds. If the sell
        // missed, the step still holds and the next poll re-issues it.
        TutorialTrade? trade = null;
        if (wait.Kind == "sold" && docked && r.DockedMarket is { } market)
        {
            var ore = r.World.GetOre(r.Player);
            // Only lines the market bids on (BidRef > 0) for materials. With no target, the first
            // such line whose ore is in the hold wins.
            var held = market.Spec.Lines.FirstOrDefault(l =>
                l.BidRef > 0 && l.Commodity.IsMaterial &&
                (wait.Target is null ? ore[l.Commodity.OreType] > 1e-9 : l.Commodity.Id == wait.Target));
            // Checked again because a named commodity can match a line while the hold has none of
            // it. The whole held amount is offered.
            if (held is not null && ore[held.Commodity.OreType] > 1e-9)
                trade = new(held.Commodity.Id, ore[held.Commodity.OreType], true);
        }

        // The boarding answer, paced like the other knobs and only while no
        // boarding is in progress.
        BoardActionCode? help = wait.Kind is "boarded" or "board_resolved"
            && !r.Boarding && r.Ticks % 10 == 0
            ? wait.Target?.ToLowerInvariant() switch { "fuel" => BoardActionCode.TakeFuel, "cargo" => BoardActionCode.TakeCargo, "money" => BoardActionCode.TakeMoney, _ => BoardActionCode.Repair }
            : null;

        // ── Push. The jump key, on the pulse, during the jump steps.
        bool jumpArmed = wait.Kind is "jump_charging" or "arrived"
            && r.Jump is not { State: JumpState.Idle } && pulse;
        // Fleet and colony commands repeat every 15 ticks and assistant prompts every 30, so a
        // refused or dropped command is retried without flooding.
        return new(decision.Item1, decision.Item2, set, trade, jumpArmed, fit, craft,
            r.Ticks % 15 == 0 ? FleetCommand(r, wait) : null,
            help,
            r.Ticks % 15 == 0 ? ColonyCommand(r, wait) : null,
            r.Ticks % 30 == 0 ? AssistantAsk(wait) : null);
    }

    /// <summary>
    /// The assistant steps' typed prompts: a plain question, a plan that
    /// previews, the confirmation, and a request it must refuse.
    /// </summary>
    private static TutorialAsk? AssistantAsk(Condition c) => c.Kind switch
    {
        "assistant_help" => new("how do I find the tutorial again?", false, false),
        "assistant_preview" => new("sell all iron ore", false, false),
        "assistant_sent" => new(null, false, true),
        "assistant_refused" => new("give 100 credits to Mallory", false, false),
        _ => null,
    };

    /// <summary>
    /// The colony lesson's fixed sequence, one command per beat: declare the
    /// attack, claim, supply, terraform a fresh world, settle, then trade.
    /// </summary>
    private static TutorialColonyCommand? ColonyCommand(TutorialRunner r, Condition c)
    {
        if (!r.HasColony) return null;
        return c.Kind switch
        {
            "attack_declared" => new("attack", null, true),
            "claimed" => new("claim", null, true),
            "colony_supplied" => new("supply", c.Target, true),
            "colony_stage" when r.Colony is { Stage: TerraformStage.None } => new("terraform", null, true),
            "colony_settled" => new("settle", null, true),
            "colony_trade" => new("trade", null, true),
            _ => null,
        };
    }

    /// <summary>
    /// The fleet lesson's fixed sequence: buy the first hauler while docked,
    /// order the first ship to mine in this system, then order the last one
    /// to escort, fighting, at high risk.
    /// </summary>
    private static TutorialFleetCommand? FleetCommand(TutorialRunner r, Condition c)
    {
        if (!r.HasFleet || r.FleetView() is not { Ships.Length: > 0 } view || r.System is not { } sys)
            return null;
        var name = new Guid(r.Ticks, 0, 0, new byte[8]);
        return c.Kind switch
        {
            // The depot only sells while the pilot is docked.
            "fleet_bought" when r.World.GetPilot(r.Player).Docked => new("buy", name, 0, null, EscortCommandCode.None),
            "fleet_ordered" when string.Equals(c.Target, "mine", StringComparison.OrdinalIgnoreCase)
                => new("order", name, view.Ships[0].FleetId, view.Ships[0].Order with { Job = FleetJobCode.Mine, TargetSystem = sys.Id, Belt = 0 }, EscortCommandCode.None),
            // The last ship in the fleet becomes the escort.
            "fleet_ordered" when string.Equals(c.Target, "escort", StringComparison.OrdinalIgnoreCase)
                => new("order", name, view.Ships[^1].FleetId, view.Ships[^1].Order with { Job = FleetJobCode.Escort, Risk = AllowedRiskCode.HostilePermitted, Fight = true }, EscortCommandCode.None),
            _ => null,
        };
    }

    /// <summary>
    /// Fly into the nearest body, slow down there, and press dock on the pulse.
    /// </summary>
    private static ShipInput Dock(TutorialRunner r, ShipState me, bool pulse)
    {
        var hull = r.World.GetFit(r.Player).Stats;
        // "Docked" is proximity (within 80% of a body's radius), not
        // velocity: the pilot navigates to the body's centre and only then
        // brakes and presses dock.
        var body = r.World.Bodies.OrderBy(b => (me.Position - b.Position).Length - b.Radius).FirstOrDefault();
        // Distance is to each body's surface (centre distance minus radius), so a large body can
        // be chosen over a smaller one whose centre is closer. With no bodies, the pilot only
        // brakes and presses.
        if (r.World.Bodies.Count > 0 && (me.Position - body.Position).Length > body.Radius * 0.8)
            return Steer(me, hull, body.Position, 25);
        if (me.Speed > 5)
            return ShipInput.None with { Brake = true };
        return ShipInput.None with { Interact = pulse };
    }

    /// <summary>
    /// Unit vector pointing from the threat to the pilot. The "far" step flies 5000 along it.
    /// </summary>
    private static Vec2 Away(Vec2 from, Vec2 threat)
    {
        var d = from - threat;
        // A threat exactly under the pilot has no escape vector by position,
        // so fall back to a fixed direction.
        return d.Length > 1e-6 ? d * (1.0 / d.Length) : new Vec2(0, -1);
    }

    /// <summary>
    /// Keep station beside the named ship: cruise in while farther than 30,
    /// then just brake there.
    /// </summary>
    private static ShipInput Alongside(ShipState me, HullStats hull, Vec2 at)
    {
        // Closing speed is a third of the range, clamped to 4..80. At 300 away that is 80, at 60
        // away it is 20, and just over 30 away it is about 10.
        var range = (at - me.Position).Length;
        if (range > 30)
            return Steer(me, hull, at, Math.Clamp(range / 3.0, 4, 80));
        return ShipInput.None with { Brake = me.Speed > 2 };
    }

    /// <summary>Turn onto the heading of a goal.</summary>
    private static ShipInput Face(ShipState me, HullStats hull, Vec2 goal)
    {
        var delta = goal - me.Position;
        // Face only turns, with a 3° tolerance, and never thrusts, so the position is left alone
        // while the guns aim.
        var heading = FixedAngle.HeadingOf(delta.X, delta.Y);
        int headError = FixedAngle.Delta(me.Heading, heading);
        int step = FlightModel.TurnToward(me, hull, me.Heading + headError, FixedAngle.FromDegrees(3));
        return ShipInput.None with { Turn = step };
    }

    internal static ShipInput Steer(ShipState me, HullStats hull, Vec2 goal, double maxSpeed)
    {
        var delta = goal - me.Position;
        var dist = delta.Length;
        // Desired change of velocity is the velocity to the goal at maxSpeed minus the current
        // velocity. The goal at 1000 east, maxSpeed 200 and at rest gives (200, 0), so the pilot
        // burns. Already moving at (250, 0) gives (-50, 0): turn back, then burn. Math.Max keeps a
        // goal under 1 away from dividing by zero.
        var desired = delta * (maxSpeed / Math.Max(dist, 1)) - me.Velocity;
        int heading = FixedAngle.HeadingOf(desired.X, desired.Y);
        int headError = FixedAngle.Delta(me.Heading, heading);
        int step = FlightModel.TurnToward(me, hull, heading, FixedAngle.FromDegrees(4));
        // Thrust only when the nose is within 25° of the needed correction and the correction is
        // worth more than 5. Otherwise the pilot only turns.
        bool burn = Math.Abs(headError) < FixedAngle.FromDegrees(25) && desired.Length > 5;
        return ShipInput.None with { Thrust = burn, Turn = step };
    }
}
