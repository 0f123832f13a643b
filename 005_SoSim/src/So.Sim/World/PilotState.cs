using So.Sim.Flight;

namespace So.Sim.World;

/// <summary>
/// What a ship is doing about flight, below the cause layer. The ledger's
/// <c>PlayerFlight</c> is this plus the ship (ADR 0027). Docked while
/// <c>DockedBody</c> is non-zero; ticks are the canonical <c>SpaceState.Tick</c>.
/// </summary>
public readonly record struct PilotState(
    uint DockedBody,
    bool LastInteract,
    Vec2 Landing = default,
    long ClampUntil = 0,
    bool LaunchQueued = false)
{
    public bool Docked => DockedBody != 0;

    /// <summary>Compares only the docked body and the interact latch.</summary>
    public bool Equals(PilotState o) => DockedBody == o.DockedBody && LastInteract == o.LastInteract;

    /// <summary>
    /// The hash uses the same two fields as Equals, so states differing only in Landing, ClampUntil
    /// or LaunchQueued compare equal and hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(DockedBody, LastInteract);
}

/// <summary>
/// Where a ship may dock on a body (docking-fees's pads, refereed server-side:
/// ADR 0027). Orbit over the pad's position itself may dock, with no polar
/// shell ban over the pad; the world keeps the ban against docking at any
/// other spot over the body (it lands on the pad otherwise).
/// </summary>
public readonly record struct DockPad(uint Id, uint Parent, Vec2 Offset, double Radius, string Name);

/// <summary>
/// Docking and undocking, the server-authoritative owner (ADR 0027). A ship
/// that holds still inside a dockable body's radius below an arrival-speed
/// cap, and presses interact, docks: frozen, pinned to the body's surface.
/// Interact again to undock: away from the polar lines (the launch clamp),
/// then free flight with the remainder. Engines over the polar shell off the
/// pad are instead a landing attempt; the world asserts their outcome.
/// </summary>
public static class Piloting
{
    /// <summary>Arrival speed cap (u/s): docking while faster just passes through them.</summary>
    public const double MaxDockSpeed = 30.0;

    /// <summary>How far clear of the surface an undocking ship clears before free thrust (u).</summary>
    public const double LaunchClearance = 25.0;

    /// <summary>Initial outward speed (u/s) at launch, beyond the body's rotation.</summary>
    public const double UndockPush = 20.0;

    /// <summary>Ticks of the launch clamp (tight/capped polar turning, ADR 0030).</summary>
    public const int ClampTicks = 60;

    /// <summary>
    /// The body a ship could dock with this tick (within its radius, dock
    /// speed), preferring the largest: docking-fees's pads refine where on its
    /// surface. <paramref name="mayDock"/> refuses own-bodies' moons (ADR 0037).
    /// <paramref name="dockSpeed"/> overrides <see cref="MaxDockSpeed"/> per hull
    /// (hull doctrine: a barge's largest speed).
    /// </summary>
    public static Body? DockableBody(ShipState s, IReadOnlyList<Body> bodies, Func<uint, bool>? mayDock = null, double dockSpeed = 0.0)
    {
        // A dockSpeed of zero or below falls back to MaxDockSpeed. The test is strict, so a ship
        // at exactly the cap may still dock.
        if (s.Speed > (dockSpeed > 0.0 ? dockSpeed : MaxDockSpeed))
        {
            return null;
        }
        // The first qualifying body in list order wins, so the order of bodies decides where
        // bodies overlap.
        foreach (var b in bodies)
        {
            if (b.NoDock)
            {
                continue;
            }
            if ((s.Position - b.Position).Length <= b.Radius && (mayDock is null || mayDock(b.Id)))
            {
                return b;
            }
        }
        return null;
    }

    /// <summary>
    /// One flight tick for one ship: dock/undock logic, else the flight model
    /// under the gravity field. <paramref name="hazard"/> (the server's star state)
    /// layers the cascade's surges (gravity scaling) and current (extra push) on
    /// the internal wells; plain gravity is unchanged when it is absent.
    /// </summary>
    public static (ShipState Ship, PilotState Pilot) Step(
        ShipState s,
        PilotState p,
        ShipInput input,
        HullStats hull,
        IReadOnlyList<Body> bodies,
        IReadOnlyList<GravityWell>? wells = null,
        Func<uint, bool>? mayDock = null,
        IReadOnlyList<SpaceField>? fields = null,
        long tick = 0,
        HazardResist? hazard = null,
        double edge = 0.0)
    {
        // Only the press edge counts: holding interact acts once, since LastInteract is stored on
        // every path.
        bool edge_in = input.Interact && !p.LastInteract;

        if (p.Docked)
        {
            // Only the sign of Turn matters. Each tick turns MaxTurnDegrees * 0.1 / 3, e.g. 90
            // gives 3 degrees per tick.
            if (hull.LaunchHeadingShare > 0.0 && input.Turn != 0)
            {
                // A barge departs with its bow first: a slow turn while docked
                // (30 s for the half-turn) sets the heading it launches on.
                s = s with
                {
                    Heading = FixedAngle.Normalize(
                        s.Heading + Math.Sign(input.Turn) * FixedAngle.FromDegrees(hull.MaxTurnDegrees * 0.1 / 3.0)),
                };
            }

            // A launch clamp still running holds the ship: the interact that
            // asked is remembered (LaunchQueued) and goes out when the clamp
            // lapses, never discarded by re-docking (ADR 0030).
            bool clamped = tick < p.ClampUntil;
            // The ship stays docked with no new press and nothing queued, or while the clamp runs.
            // A queued launch fires on the first tick the clamp has lapsed, with no new press.
            if (!edge_in && (!p.LaunchQueued || clamped))
            {
                return (s, p with { LastInteract = input.Interact });
            }
            // A press during the clamp is stored in LaunchQueued rather than dropped.
            if (clamped)
            {
                return (s, p with { LastInteract = input.Interact, LaunchQueued = true });
            }

            // Undock: frozen at the body, straddling the polar lines. A barge
            // launches along its heading, bow first and under its own thrust
            // (the carry is already cut: the undock is the decision to never
            // dock again). Anything else goes outward with a small push.
            var at_rest = s.AtRest() with { Velocity = Vec2.Zero };
            Body? body = null;
            foreach (var b in bodies)
            {
                if (b.Id == p.DockedBody)
                {
                    body = b;
                    break;
                }
            }
            // If the docked body is missing from the list, the ship is released where it sits, at
            // rest and with no push.
            if (body is { } docked)
            {
                if (hull.LaunchHeadingShare > 0.0)
                {
                    // The bow sets the launch point, Radius + LaunchClearance out from the centre:
                    // radius 100 puts the ship 125 out.
                    var fwd = new Vec2(FixedAngle.Cos(s.Heading), FixedAngle.Sin(s.Heading));
                    at_rest = at_rest with
                    {
                        Position = docked.Position + fwd * (docked.Radius + LaunchClearance),
                        Velocity = fwd * (hull.MaxSpeed * hull.LaunchHeadingShare),
                    };
                }
                else if (p.Landing.Length >= 1.0)
                {
                    // Off the pad's own spot: back along the point you took off
                    // from (Vec2 is the launching module's, no cross-module type).
                    var dir = p.Landing * (1.0 / p.Landing.Length);
                    // Landing is only normalised at length 1 or more, so it is never divided by a
                    // near-zero length. A shorter offset leaves the ship at the body centre with
                    // zero velocity.
                    at_rest = at_rest with
                    {
                        Position = docked.Position + dir * (docked.Radius + LaunchClearance),
                        Heading = FixedAngle.HeadingOf(dir.X, dir.Y),
                        Velocity = dir * (UndockPush * hull.UndockPushFactor),
                    };
                }
            }
            // ClampUntil and Landing are left as they are; only the dock, latch and queue are
            // cleared.
            return (at_rest, p with { DockedBody = 0, LastInteract = input.Interact, LaunchQueued = false });
        }

        if (edge_in && DockableBody(s, bodies, mayDock, hull.DockSpeed) is { } dock)
        {
            // The ship is pinned at the body centre. The offset from the centre is kept in Landing
            // for the undock direction.
            var at_rest = s.AtRest() with { Position = dock.Position, Velocity = Vec2.Zero };
            // The clamp ends at tick + round(60 * ClampFactor), e.g. factor 1.5 gives tick + 90.
            // LaunchQueued starts false.
            return (
                at_rest,
                new PilotState(dock.Id, input.Interact, s.Position - dock.Position,
                    tick + (long)Math.Round(ClampTicks * hull.ClampFactor)));
        }

        var pull = GravityWell.PullOf(wells, s.Position);
        if (hazard is { } h)
        {
            // The star cascade, server-side physics: current scales the star's
            // pull (outflow pushes praxis-ward), surge multiplies gravity.
            if (wells is { Count: > 0 })
            {
                // A gain of 1 adds nothing, and a gain of 2 adds the current once more.
                if (h.CurrentGain != 1.0)
                {
                    pull += GravityWell.CurrentOf(wells, s.Position) * (h.CurrentGain - 1.0);
                }
                // Surge scales the well pull, current included. Fields are added later, so surge
                // does not scale them.
                if (h.Gravity != 1.0)
                {
                    pull *= h.Gravity;
                }
            }
        }
        if (fields is { Count: > 0 })
        {
            pull += SpaceFields.Acceleration(fields, s.Position, s.Velocity, tick, hazard);
        }
        var fired = FlightModel.Step(s, input, hull, pull, edge);
        return (fired, p with { LastInteract = input.Interact });
    }
}
