using So.Sim;
using So.Sim.Flight;
using So.Sim.Net;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>Flight assist: one mode at a time, sent to nobody.
///
/// The client owns this mode and computes the same ShipInput the arrow keys
/// produce, so the box is still all this pilot has on the server and a second
/// client's no-assist flight is unchanged.</summary>
public sealed class FlightAssistPilot
{
    /// <summary>The assist mode engaged; None when the assist is off.</summary>
    public AssistMode Mode { get; private set; } = AssistMode.None;
    /// <summary>The ship or rock the assist aims at. Zero = fly to <see cref="Destination"/>
    /// or circle <see cref="Centre"/>.</summary>
    public uint Target { get; private set; }
    /// <summary>What the range drive reaches for: the flown range, zero meaning
    /// "land on it".</summary>
    public double Range { get; set; } = 0;
    /// <summary>Why the assist last stopped.</summary>
    public AssistStop LastStop { get; private set; } = AssistStop.None;
    /// <summary>The point the recovery circle is flown about: where the ship was when
    /// it was engaged.</summary>
    public Vec2 Centre { get; private set; }

    /// <summary>
    /// Mode is the single source of truth; None means off.
    /// </summary>
    public bool Engaged => Mode != AssistMode.None;

    /// <summary>
    /// The mode is allowed once the live rank meets the level of the skill cell that FlightAssist
    /// names for it.
    /// </summary>
    public static bool Unlocked(GameClient c, AssistMode mode)
    {
        var gate = So.Sim.Flight.FlightAssist.CellOf(mode);
        return c.Skills.LiveRank(gate.Id) >= gate.Level;
    }

    /// <summary>Same button, same mode: that is the kill switch, wherever the ship
    /// is. A mode this pilot has not learned refuses.</summary>
    public AssistStop Toggle(GameClient c, AssistMode mode)
    {
        // This runs before the lock and dock checks, so pressing the flying mode always turns it
        // off.
        if (Mode == mode) { Stop(AssistStop.Cancelled); return LastStop; }
        // The lock is checked before docking, so a docked pilot without the skill hears Locked.
        if (!Unlocked(c, mode)) return LastStop = AssistStop.Locked;
        if (c.DockedBody is not null) return LastStop = AssistStop.Docked;
        if (mode == AssistMode.RecoveryCircle)
        {
            // The circle needs no target. Its centre is fixed at the predicted position at the
            // moment it is engaged, and its range is zero.
            var own = c.Predicted;
            (Mode, Target, LastStop, Centre, Range, Destination) = (mode, 0u, AssistStop.None, own.Position, 0, null);
            return LastStop;
        }
        (Vec2 at, Vec2 vel) tgt;
        // Target 0, or a target no longer found, both give NoTarget.
        if (c.Target != 0 && TargetOf(c, c.Target) is { } found) tgt = found;
        else return LastStop = AssistStop.NoTarget;
        if (mode == AssistMode.HoldPosition)
        {
            // The range worth holding is the one the pilot is standing off at,
            // and the target must be within 600 m.
            var dist = (tgt.at - c.Predicted.Position).Length;
            // Beyond 600 m it refuses. Range is at least 1, so a ship sitting on the target at 0.3
            // m holds at 1 m rather than 0, since 0 means "land on it".
            if (dist > 600)
                return LastStop = AssistStop.TooFar;
            (Mode, Target, LastStop, Range, Destination)
                = (mode, c.Target, AssistStop.None, Math.Max(1, dist), null);
            return LastStop;
        }
        (Mode, Target, LastStop, Destination) = (mode, c.Target, AssistStop.None, null);
        return LastStop;
    }

    /// <summary>The fixed point the assist flies to, or null when it aims at a target.</summary>
    public Vec2? Destination { get; private set; }

    /// <summary>Engages a mode on the current target. Pressing the mode already flying
    /// at this very target leaves it running; otherwise the old flight is stopped and
    /// the mode engaged afresh.</summary>
    public AssistStop Engage(GameClient c, AssistMode mode)
    {
        // Only a target flight on the same live target is left alone. A destination flight in the
        // same mode is restarted.
        if (Mode == mode && Destination is null && Target == c.Target && c.Target != 0)
            return AssistStop.None;
        // Without this stop, Toggle would see the same mode and simply turn it off.
        if (Mode == mode) Stop(AssistStop.Cancelled);
        return Toggle(c, mode);
    }

    /// <summary>The travel assist for a fixed point, stopping at the given distance
    /// (at least 1 m).</summary>
    public AssistStop TravelTo(GameClient c, Vec2 at, double stop)
    {
        // Travel uses Approach's skill gate.
        if (!Unlocked(c, AssistMode.Approach)) return LastStop = AssistStop.Locked;
        if (c.DockedBody is not null) return LastStop = AssistStop.Docked;
        (Mode, Target, LastStop, Range, Destination) = (AssistMode.Approach, 0u, AssistStop.None, Math.Max(1, stop), at);
        return LastStop;
    }

    /// <summary>Targets the engaged assist names, in the same frame the
    /// flight reads: a remote ship's <see cref="So.Sim.Flight.ShipState"/>, the
    /// rock's position at rest. Null when the player has lost track of it, which
    /// ends the assist rather than flying at a memory.</summary>
    private static (Vec2 at, Vec2 vel)? TargetOf(GameClient c, uint id)
    {
        // Ships are searched before rocks, so a ship and a rock sharing an id resolve to the ship.
        foreach (var remote in c.Remotes)
            if (remote.Id == id) return (remote.Present.Position, remote.Present.Velocity);
        // A rock is treated as at rest.
        if (c.FindAsteroid(id) is { } rock) return (rock.Position, Vec2.Zero);
        return null;
    }

    /// <summary>Its own model of the local one: the same HullStats medians, at
    /// the skills the Prediction carries.</summary>
    public double Settle(GameClient c)
        => So.Sim.Skills.HullClassSkills.From(c.Skills).Settle(
               c.OwnFit.Hull, Mode, Mode == AssistMode.HoldPosition)
           * (Mode == AssistMode.Approach && c.OwnFit.DockAssist
               ? 0.7
               : 1.0);

    /// <summary>What is harassing the one this pilot is screening, so the
    /// screened mode can keep clear of it: the nearest other ship whose target is
    /// the guarded one. Position now; velocity is their own concern.</summary>
    private static Vec2? ThreatOf(GameClient c, uint guarded, Vec2 at)
    {
        // The guarded ship itself is skipped. Squared distances avoid the root, and on a tie the
        // first ship found is kept.
        Vec2? nearest = null;
        var best = double.MaxValue;
        foreach (var remote in c.Remotes)
        {
            if (remote.Id == guarded) continue;
            if (remote.Combat.Target != guarded) continue;
            var d = (remote.Present.Position - at).LengthSquared;
            if (d < best) { best = d; nearest = remote.Present.Position; }
        }
        return nearest;
    }

    /// <summary>This frame's input under the assist. Any manual control stops it, and
    /// so does not flying or being docked; the pilot's own input then goes through.</summary>
    public ShipInput Apply(GameClient c, ShipInput manual)
    {
        // Manual input is checked before docking, so when both apply LastStop records
        // ManualControl.
        if (!Engaged) return manual;
        if (manual.Thrust || manual.Turn != 0 || manual.Brake) return Stop(AssistStop.ManualControl, manual);
        // Not flying stops the assist with Docked as the reason too.
        if (!(c.Flying && c.DockedBody is null)) return Stop(AssistStop.Docked, manual);
        ShipInput steer;
        if (Mode == AssistMode.RecoveryCircle)
        {
            steer = So.Sim.Flight.FlightAssist.Steer(Mode, c.Predicted, c.Hull, Centre, Vec2.Zero, Range, Settle(c));
            // Only thrust, turn and brake are replaced; every other field of the pilot's input
            // passes through.
            return manual with { Thrust = steer.Thrust, Turn = steer.Turn, Brake = steer.Brake };
        }
        // A destination asks whether the straight line crosses a star, and if it
        // does the assist flies a detour around it.
        if (Destination is { } end)
        {
            // The waypoint equals the end when no detour is needed. A detour leg is flown at range
            // 0, and the stop distance applies only on the final leg.
            var waypoint = StarDetour.Waypoint(c.Stars, c.Predicted.Position, end);
            steer = waypoint == end
                ? So.Sim.Flight.FlightAssist.Steer(Mode, c.Predicted, c.Hull, end, Vec2.Zero, Range, Settle(c))
                : So.Sim.Flight.FlightAssist.Steer(Mode, c.Predicted, c.Hull, waypoint, Vec2.Zero, 0, Settle(c));
            return manual with { Thrust = steer.Thrust, Turn = steer.Turn, Brake = steer.Brake };
        }
        // Retargeting cancels a target flight. Destination flights returned above, so they never
        // reach this check.
        if (c.Target != Target) return Stop(AssistStop.Cancelled, manual);
        if (TargetOf(c, Target) is not { } found) return Stop(AssistStop.TargetLost, manual);
        var (at, vel) = found;
        // Only Screen looks for a threat; other modes pass null.
        var threat = Mode == AssistMode.Screen ? ThreatOf(c, Target, at) : null;
        steer = So.Sim.Flight.FlightAssist.Steer(Mode, c.Predicted, c.Hull, at, vel, Range, Settle(c), threat);
        return manual with { Thrust = steer.Thrust, Turn = steer.Turn, Brake = steer.Brake };
    }

    private ShipInput Stop(AssistStop why, ShipInput manual)
    {
        Stop(why);
        return manual; // this frame's input goes to the sim as the pilot's own
    }

    private void Stop(AssistStop why)
    {
        (Mode, Target, LastStop, Destination) = (AssistMode.None, 0u, why, null);
    }

    /// <summary>
    /// When already off, LastStop is left as it was.
    /// </summary>
    public void Disengage()
    {
        if (Engaged) Stop(AssistStop.Cancelled);
    }

    /// <summary>The flight panel's name for the mode being flown.</summary>
    public static string? Describe(AssistMode mode) => mode switch
    {
        AssistMode.Approach => "Approach",
        AssistMode.MatchSpeed => "Matching speed",
        AssistMode.Orbit => "Orbiting",
        AssistMode.KeepAtRange => "Keeping at range",
        AssistMode.Pursuit => "Pursuing",
        AssistMode.HoldPosition => "Holding position",
        AssistMode.Screen => "Screening",
        AssistMode.RecoveryCircle => "Flying the recovery circle",
        _ => null
    };

    /// <summary>The flight panel's "why did it stop".</summary>
    public static string? Describe(AssistStop stop) => stop switch
    {
        AssistStop.NoTarget => "Target a ship or rock first.",
        AssistStop.TargetLost => "Assist off: the target is gone.",
        AssistStop.Locked => "This assist needs its flight skill.",
        AssistStop.Docked => "Launch first.",
        AssistStop.TooFar => "Hold position needs the rock or wreck within 600 m.",
        _ => null
    };
}
