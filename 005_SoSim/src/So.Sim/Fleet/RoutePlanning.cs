using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Fleet;

/// <summary>G50/G65/M62 - gate routing. Most of the map is reachable only through gates, and
/// every gate transit carries a toll payable to the holding faction. The planner is a small pure
/// core: Dijkstra over the jump mesh, gate legs weighted by toll where the caller wants that.
/// The world keeps the network and the per-gate holders; a trip's realised cost is then simply
/// the tolls of the gates it actually used.</summary>
public readonly record struct RouteGate(uint GateId, uint From, uint To, double Toll,
    string Holder = "");

/// <summary>
/// A Gate of 0 marks a lane jump rather than a gate transit; GateLegs and LaneJumps both rely on
/// that.
/// </summary>
public readonly record struct RouteStep(uint System, uint Gate);

public sealed record RouteRequest
{
    public required uint From { get; init; }
    public required uint To { get; init; }
    /// <summary>Ordered stops the route must pass through in sequence before the destination:
    /// the only way to put a toll-route check between leg N and leg N+1.</summary>
    public IReadOnlyList<uint> Waypoints { get; init; } = Array.Empty<uint>();
    public RouteMode Mode { get; init; }
    /// <summary>Whether a lane occupant can afford to leave the star for method-travel.</summary>
    public Func<uint, bool>? Passable { get; init; }
    public IReadOnlyList<RouteGate> Gates { get; init; } = Array.Empty<RouteGate>();
    /// <summary>Real-space pairings, ORDERED: gates[i] and lanes[i] both end at the same star,
    /// where the hop between them is walked rather than warped.</summary>
    public IReadOnlyList<(uint Gate, uint Lane)> Lanes { get; init; } =
        Array.Empty<(uint, uint)>();
    /// <summary>Whether a star is UNSAFE (lawless, or hostile toward the ship) and therefore
    /// unusable for anything but dock-to-dock travel: a trip that has to cross one is refused.</summary>
    public Func<uint, bool>? Unsafe { get; init; }
    /// <summary>The tank, in jumps. Every fleet carries synthetic stand-in hulls with no real
    /// tank model, so the default is effectively unlimited: only a caller that knows a hull's
    /// jump_drive range asks the planner to make refuelling stops. Taking fuel on is a dock
    /// operation, so stops are always systems with a port where the ship can safely dock.</summary>
    public int TankJumps { get; init; } = int.MaxValue;
    public int FullTankJumps { get; init; } = int.MaxValue;
    /// <summary>Whether a system has a port the ship could dock at to take on fuel.</summary>
    public Func<uint, bool>? Port { get; init; }
    /// <summary>The typical token payment for one drive jump: it sets the real-space pairing's
    /// price.</summary>
    public double CreditsPerJump { get; init; } = 1000;
}

/// <summary>
/// Steps hold only the systems arrived at, so the start is carried separately in From.
/// </summary>
public sealed record PlannedRoute(uint From, IReadOnlyList<RouteStep> Steps,
    IReadOnlyList<uint> FuelStops, double Tolls, bool FuelShort)
{
    public int Jumps => Steps.Count;
    public int GateLegs => Steps.Count(s => s.Gate != 0);
    /// <summary>
    /// Every step that is not a gate leg counts as a lane jump: 5 steps with 2 non-zero gates give
    /// 3.
    /// </summary>
    public int LaneJumps => Steps.Count - GateLegs;
    /// <summary>
    /// Builds a new list on each call, with From first and then one entry per step. An empty route
    /// yields just [From], and 3 steps yield 4 systems.
    /// </summary>
    public List<uint> Systems()
    {
        List<uint> systems = [From];
        systems.AddRange(Steps.Select(s => s.System));
        return systems;
    }
}
