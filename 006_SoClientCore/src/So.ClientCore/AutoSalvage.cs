using So.Sim;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>
/// Auto-salvage: the flying half. Engaged, it flies to wreck after wreck and
/// collects them, and ANY of these stops it with a line:
/// the pilot touches the controls, your ship takes fire, cargo is full,
/// no wreck is left in reach, you stop flying or dock.
/// </summary>
public sealed class AutoSalvage
{
    /// <summary>Old wrecks may have drifted apart: next-wreck range, metres.</summary>
    public const double NextWreckRange = 3000;

    /// <summary>Range around the last known position of the worked wreck in
    /// which a replacement is looked for, metres.</summary>
    public const double SameWreckRange = 450;

    private Vec2 _lastAt;
    /// <summary>
    /// -1 means no reading yet, so Apply cannot read a drop before Toggle has taken a baseline.
    /// </summary>
    private double _lastDefences = -1;

    public bool Engaged { get; private set; }
    public AutoSalvageStop LastStop { get; private set; }
    public uint Piece { get; private set; }

    /// <summary>Toggle. Engaging needs the upgrade and a wreck you can reach.</summary>
    public bool Toggle(GameClient c)
    {
        if (Engaged) { Stop(AutoSalvageStop.Off); return true; }
        if (!c.SalvageSkills.Auto) { LastStop = AutoSalvageStop.Locked; return false; }
        // Docked and no-wreck still return true: the toggle was handled and LastStop says why.
        // Only a missing upgrade returns false.
        if (c.DockedBody != null) { LastStop = AutoSalvageStop.Docked; return true; }
        var p = Pick(c, c.Predicted.Position, NextWreckRange);
        if (p == null) { LastStop = AutoSalvageStop.NoWreck; return true; }
        Engage(c, p.Value);
        LastStop = AutoSalvageStop.None;
        // The baseline is taken at engage, so damage taken earlier does not read as fire on the
        // first frame.
        _lastDefences = Total(c);
        return true;
    }

    private void Engage(GameClient c, ScrapView p)
    {
        Piece = p.Id;
        _lastAt = p.Position;
        Engaged = true;
        c.Collect(p.Id, stop: false);
    }

    /// <summary>The wreck nearest to <paramref name="at"/> within
    /// <paramref name="reach"/>, hulks skipped. With systems-first a system wreck
    /// counts 100 km nearer, and with salvage contracts at rank 2 a mission wreck
    /// counts 200 km nearer; ties go to the lowest id</summary>
    public static ScrapView? Pick(GameClient c, Vec2 at, double reach)
    {
        ScrapView? best = null;
        var bestScore = double.MaxValue;
        var systems = c.SalvageSkills.SystemsFirst;
        var ore = c.Skills.LiveRank("salvage.salvage_contracts") >= 2;
        foreach (var p in c.Scrap)
        {
            if (p.IsHulk) continue;
            var d = (p.Position - at).Length;
            if (d > reach) continue;
            // The reach filter runs first, so a bonus never pulls in a wreck out of reach. A
            // system wreck at 2500 m scores 2500 - 100000 = -97500 and beats a plain wreck at 100
            // m. Both bonuses together subtract 300000.
            var score = d - (systems && p.IsSystem ? 100000 : 0) - (ore && p.IsMission ? 200000 : 0);
            // Ties go to the lowest id, so the pick does not depend on the order of c.Scrap.
            if (score < bestScore || (score == bestScore && best is { } b && p.Id < b.Id))
            {
                bestScore = score;
                best = p;
            }
        }
        return best;
    }

    /// <summary>Apply auto-salvage over the manual input; fire and interact
    /// always stay the pilot's</summary>
    public ShipInput Apply(GameClient c, ShipInput manual)
    {
        if (!Engaged) return manual;
        var defences = Total(c);
        // Losing any defence layer means a ship is shooting at you: stop at once
        var firedOn = _lastDefences >= 0 && defences < _lastDefences - 1e-6;
        // The baseline updates every engaged frame, so only a drop since the previous frame
        // counts.
        _lastDefences = defences;
        // Only thrust, turn and brake count as taking the controls. Fire and interact never stop
        // the autopilot.
        if (manual.Thrust || manual.Turn != 0 || manual.Brake)
            return Stop(AutoSalvageStop.Controls, manual);
        if (!c.Flying || c.DockedBody != null)
            return Stop(AutoSalvageStop.Docked, manual);
        if (firedOn) return Stop(AutoSalvageStop.Attacked, manual);
        var hold = c.Hull.CargoCapacity;
        // Less than 1e-6 of free capacity counts as full.
        if (hold - c.Predicted.CargoMass <= 1e-6)
            return Stop(AutoSalvageStop.HoldFull, manual);
        // Find the wreck being worked. When it is gone, take the nearest wreck
        // around where it was, then, if unlocked, the next wreck near the ship.
        var held = (ScrapView?)null;
        foreach (var p in c.Scrap)
            if (p.Id == Piece) { held = p; break; }
        if (held == null)
        {
            // The search first looks near where the worked wreck was last seen. It widens to the
            // ship's surroundings only when NextWreck is unlocked.
            held = Pick(c, _lastAt, SameWreckRange)
                ?? (c.SalvageSkills.NextWreck ? Pick(c, c.Predicted.Position, NextWreckRange) : null);
            if (held == null) return Stop(AutoSalvageStop.Done, manual);
            Engage(c, held.Value);
        }
        // This follows the wreck every frame, so a replacement search centres on where it last
        // drifted to.
        _lastAt = held.Value.Position;
        var input = Control(c, held.Value);
        input.Fire = manual.Fire;
        input.Interact = manual.Interact;
        return input;
    }

    /// <summary>Flight toward a wreck to a standoff beside it, matching its
    /// drift; once close and slow relative to it, the ship holds still</summary>
    public static ShipInput Control(GameClient c, ScrapView piece)
    {
        var ship = c.Predicted;
        var fit = c.OwnFit;
        var stats = fit.Stats;
        var hit = fit.Hull.Defenses.HitRadius;
        // The reach is the longest scoop range on the fit
        var reach = 0.0;
        foreach (var m in fit.Scoops) reach = Math.Max(reach, m.Module.Scoop.Range);
        // The standoff keeps clear of the ship's own radius and sits well inside
        // the scoop's reach.
        var standoff = Math.Max(hit + 15, reach > 0 ? reach * 0.4 : 40);
        var away = ship.Position - piece.Position;
        // If the ship sits exactly on the wreck, +X is used, which avoids dividing by zero.
        var dir = away.Length > 1e-6 ? away * (1 / away.Length) : new Vec2(1, 0);
        var hold = piece.Position + dir * standoff;
        var toPiece = ship.Velocity - piece.Velocity;
        if ((hold - ship.Position).Length < 30 && toPiece.Length < 6)
            return toPiece.Length <= 1.5 ? ShipInput.None : NpcSteering.Toward(ship, stats, piece.Velocity);
        var tracked = piece.Velocity;
        // Steering is worked out in the wreck's frame using relative velocity. The wreck's own
        // velocity is then added back, so the ship ends up matching its drift.
        var seeking = ship with { Velocity = toPiece };
        var speed = Math.Min(160, stats.MaxSpeed * 0.7);
        var point = tracked + NpcSteering.Wanted(seeking, stats, hold, speed);
        point = MiningPilot.Avoid(ship, stats, hit, point, c.Rocks, hold);
        return MiningPilot.Guard(NpcSteering.Toward(ship, stats, point), ship, stats, hit, c.Rocks);
    }

    private ShipInput Stop(AutoSalvageStop stop, ShipInput manual)
    {
        // The pilot's input is returned, so it applies on the same frame the autopilot lets go.
        Stop(stop);
        return manual;
    }

    private void Stop(AutoSalvageStop stop)
    {
        Engaged = false;
        Piece = 0;
        LastStop = stop;
    }

    /// <summary>Total shield + armour + structure points</summary>
    private static double Total(GameClient c) => c.OwnDefenses.Shield + c.OwnDefenses.Armour + c.OwnDefenses.Hull;

    /// <summary>The line a stop says, for the caller to show</summary>
    public static string? Describe(AutoSalvageStop stop) => stop switch
    {
        AutoSalvageStop.Controls => "Auto-salvage off: you took the controls",
        AutoSalvageStop.HoldFull => "Auto-salvage done: hold full",
        AutoSalvageStop.Done => "Auto-salvage done: nothing left to collect here",
        AutoSalvageStop.NoWreck => "Auto-salvage: no wreck in reach",
        AutoSalvageStop.Docked => "Auto-salvage off: docked",
        AutoSalvageStop.Attacked => "Auto-salvage stopped: HOSTILE fire, you are under attack",
        AutoSalvageStop.Off => "Auto-salvage off",
        _ => null,
    };

}
