using So.Sim.Traffic;

namespace So.Sim.Flight;

/// <summary>
/// Phase-2 assist modes (<c>DESIGN/SKILLS.md</c> "Flight" — the Flight Assist stance). Each is a
/// per-tick guidance hand-off computing a <see cref="ShipInput"/> from the ship and its target,
/// the way an AI does — so the pilot outsources mechanical attention; the skill decides how well
/// the assist performs.
/// </summary>
public enum AssistMode : byte
{
    /// <summary>No guidance.</summary>
    None,
    /// <summary>Close to the target, mass-aware: arrive at the stop distance at the ship's
    /// actual stopping speed.</summary>
    Approach,
    /// <summary>Commit to the target's velocity.</summary>
    MatchSpeed,
    /// <summary>Tangential orbit around the target.</summary>
    Orbit,
    /// <summary>Hold standoff distance.</summary>
    KeepAtRange,
    /// <summary>Lead the target at full speed.</summary>
    Pursuit,
    /// <summary>Hold a station near a carrier (Industrial Handling, Rank 2).</summary>
    HoldPosition,
    /// <summary>Hold a flank between a carrier and a threat (Escort Flying).</summary>
    Screen,
    /// <summary>Circle a carrier slowly (Carrier Handling).</summary>
    RecoveryCircle,
}

/// <summary>The guidance layer behind the assist modes — the per-tick hand-off that makes a flown
/// ship an AI does.</summary>
public static class FlightAssist
{
    public const double ApproachStop = 300.0;      // close in to here, mass-aware
    public const double DefaultOrbit = 1000.0;     // tangential orbit radius
    public const double DefaultRange = 2000.0;     // standoff target distance
    public const double MinRange = 500.0;          // standoff clamp bounds
    public const double MaxRange = 10000.0;
    public const double SettleGain = 0.25;         // not snapping to a target — a beat to settle
    /// <summary>The hold station's ceiling: the commanded hold distance is clamped to this.</summary>
    public const double HoldReach = 600.0;
    /// <summary>The Screen station's distance from the carrier, toward the threat.</summary>
    public const double ScreenDistance = 300.0;
    /// <summary>The recovery radius around a carrier (<c>DESIGN/MISC.md</c> §31.5).</summary>
    public const double RecoveryRadius = 1000.0;
    /// <summary>The cruise speed along the recovery circle (<c>DESIGN/MISC.md</c> §31.5).</summary>
    public const double RecoveryCruise = 75.0;
    /// <summary>Inside this velocity error <see cref="RetroSlows"/> holds still.</summary>
    public const double RetroDeadband = 2.0;

    /// <summary>The skill id and level that unlock an assist mode.</summary>
    public static (string Id, int Level) CellOf(AssistMode mode) => mode switch
    {
        AssistMode.Approach => ("flight.approach", 1), AssistMode.MatchSpeed => ("flight.speed_matching", 1),
        AssistMode.Orbit => ("flight.orbit", 1), AssistMode.KeepAtRange => ("flight.keep_at_range", 1),
        AssistMode.HoldPosition => ("flight.industrial_handling", 2), AssistMode.Screen => ("flight.escort_flying", 1),
        AssistMode.RecoveryCircle => ("flight.carrier_handling", 1), _ => ("flight.pursuit", 1),
    };

    /// <summary>
    /// The desired velocity for the active mode, as a thrust command. <paramref name="targetAt"/>
    /// and <paramref name="targetVelocity"/> are world-metres and m/s; the command is opaque to
    /// the owning AI (<see cref="ShipController"/>).
    /// </summary>
    /// <param name="range">The approach stop distance, the commanded keep-at-range distance for
    /// <see cref="AssistMode.KeepAtRange"/>, the station distance for the hold modes and the
    /// radius for the circling modes; 0 (default) keeps each mode's default.</param>
    /// <param name="settle">
    /// The experience tax: a higher value = a longer beat to settle = a looser lock, for
    /// approach/orbit/hold. Default 1 → unchanged.
    /// </param>
    public static ShipInput Steer(AssistMode mode, ShipState s, HullStats hull, Vec2 targetAt, Vec2 targetVelocity,
        double range = 0, double settle = 1.0, Vec2? threat = null)
    {
        // With no mode the ship gets no input at all, not even a brake.
        if (mode == AssistMode.None) return ShipInput.None;
        var toTarget = targetAt - s.Position;
        var dist = toTarget.Length;
        var face = NpcSteering.Unit(toTarget, s.Forward);
        var vmax = hull.MaxSpeed;
        // A newer pilot settles slower — never faster than precise (settle is floored at 0.1).
        var gain = SettleGain / Math.Max(0.1, settle);

        Vec2 desired;
        switch (mode)
        {
            case AssistMode.HoldPosition:  // close to the commanded station, matching the target
                {
                    // Without a range the station is the current distance clamped to HoldReach. At
                    // 900 m the station is 600 m, a 300 m miss.
                    var station = Math.Clamp(range > 0 ? range : dist, 0.0, HoldReach);
                    var miss = dist - station;
                    // Closing speed is the least of vmax, the speed that can still stop within the
                    // miss, and gain times the miss. A 300 m miss at gain 0.25 allows at most 75
                    // m/s.
                    var along = Math.Min(vmax, Math.Min(NpcSteering.StoppableSpeed(hull, s.CargoMass, Math.Abs(miss)), gain * Math.Abs(miss)));
                    // A positive miss closes on the target and a negative one backs away, both on
                    // top of the target's velocity.
                    desired = targetVelocity + face * (Math.Sign(miss) * along);
                    break;
                }
            case AssistMode.Screen:  // hold a flank beyond the carrier facing the threat
                {
                    // Without a threat the slot lies on the ship's own side of the carrier.
                    var threatDir = threat is { } th
                        ? NpcSteering.Unit(th - targetAt, NpcSteering.Unit(s.Position - targetAt, s.Forward))
                        : NpcSteering.Unit(s.Position - targetAt, s.Forward);
                    var slot = targetAt + threatDir * ScreenDistance;
                    var d = slot - s.Position;
                    var dMag = d.Length;
                    var along = Math.Min(vmax, Math.Min(NpcSteering.StoppableSpeed(hull, s.CargoMass, dMag), gain * dMag));
                    desired = targetVelocity + NpcSteering.Unit(d, s.Forward) * along;
                    break;
                }
            case AssistMode.RecoveryCircle:  // circle the carrier at standoff, slow
                {
                    var radius = range > 0 ? range : DefaultOrbit;
                    var tan = new Vec2(-face.Y, face.X);
                    // The circling direction follows the ship's absolute velocity, unlike Orbit,
                    // which uses the velocity relative to the target.
                    if ((s.Velocity.X * tan.X + s.Velocity.Y * tan.Y) < 0) tan *= -1;
                    // Radial correction is proportional to the radius error and bounded by ±vmax.
                    var drift = Math.Clamp((dist - radius) * gain, -vmax, vmax);
                    desired = targetVelocity + tan * Math.Min(vmax, RecoveryCruise) + face * drift;
                    break;
                }
            case AssistMode.Approach:  // mass-aware stop at the approach distance
                {
                    var stop = range > 0 ? range : ApproachStop;
                    // Approach has no gain term; only the stopping distance to the stop point
                    // limits the speed.
                    var along = NpcSteering.StoppableSpeed(hull, s.CargoMass, Math.Max(0, dist - stop));
                    desired = targetVelocity + face * Math.Min(vmax, along);
                    break;
                }
            case AssistMode.MatchSpeed: desired = targetVelocity; break;
            case AssistMode.Orbit:  // tangential circle; a tighter attitude hold takes the path cleanly (less drift outward)
                {
                    var radius = range > 0 ? range : DefaultOrbit;
                    var tangent = new Vec2(-face.Y, face.X);
                    var rel = s.Velocity - targetVelocity;  // orbit direction follows the relative velocity
                    if (rel.X * tangent.X + rel.Y * tangent.Y < 0) tangent *= -1;
                    // The tangential speed is 20% of vmax at the default radius and grows with
                    // radius. At radius 5000 it is capped at vmax.
                    var tangential = Math.Min(vmax, vmax * 0.20 * radius / DefaultOrbit);
                    // Orbit's radial gain is 0.5 rather than SettleGain, but settle still loosens
                    // it.
                    var drift = Math.Clamp((dist - radius) * 0.5 / Math.Max(0.1, settle), -vmax, vmax);
                    desired = targetVelocity + tangent * tangential + face * drift;
                    break;
                }
            case AssistMode.KeepAtRange:  // advance/retreat toward the standoff distance
                {
                    // The clamp also applies to an explicit range, so asking for 100 m holds 500
                    // m.
                    var standoff = Math.Clamp(range > 0 ? range : DefaultRange, MinRange, MaxRange);
                    var miss = dist - standoff;
                    var along = Math.Min(vmax, Math.Min(NpcSteering.StoppableSpeed(hull, s.CargoMass, Math.Abs(miss)), gain * Math.Abs(miss)));
                    desired = targetVelocity + face * (Math.Sign(miss) * along);
                    break;
                }
            default:  // Pursuit: lead the target at full speed
                {
                    // Speed is floored at 1 so the lead time dist/speed stays finite for a hull
                    // with no speed.
                    var speed = Math.Max(1.0, vmax);
                    // The aim is where the target will be after the time needed to cover the
                    // current distance.
                    desired = NpcSteering.Unit(targetAt + targetVelocity * (dist / speed) - s.Position, face) * vmax;
                    break;
                }
        }
        // A desired speed of 300 with vmax 200 is scaled by 2/3, keeping its direction.
        if (desired.Length > vmax) desired *= vmax / desired.Length;  // never ask past max speed
        // Only MatchSpeed and KeepAtRange may answer with a pure reverse-thrust brake.
        if (mode is AssistMode.MatchSpeed or AssistMode.KeepAtRange && RetroSlows(s, hull, desired))
            return new ShipInput(false, 0, Brake: true);
        return NpcSteering.Toward(s, hull, desired);
    }

    /// <summary>True when reverse thrust should close the velocity error: the hull has a
    /// reverse share, the ship moves mostly forward, and the wanted change points mostly
    /// backward by more than <see cref="RetroDeadband"/>.</summary>
    public static bool RetroSlows(ShipState s, HullStats hull, Vec2 wanted)
    {
        if (hull.ReverseShare <= 0) return false;
        var velocity = s.Velocity;
        var speed = velocity.Length;
        // Below 0.5 m/s reverse thrust is never used.
        if (speed <= 0.5) return false;
        var forward = s.Forward;
        // 0.7071 is cos 45°, so the velocity must lie within 45° of the nose.
        if (velocity.X * forward.X + velocity.Y * forward.Y < 0.7071 * speed) return false;
        var error = wanted - velocity;
        var errorMag = error.Length;
        // The wanted change must lie within 45° of straight astern.
        return errorMag > RetroDeadband && error.X * forward.X + error.Y * forward.Y <= -0.7071 * errorMag;
    }
}
