using So.Sim;

namespace So.Client;

/// <summary>
/// A contact on the sector map: its position, heading and stance.
/// </summary>
public readonly record struct MapShip(Vec2 Position, Vec2 Forward, MapStance Stance);

/// <summary>
/// A labelled group of contacts on the sector map, with an optional destination.
/// </summary>
public sealed record MapGroup(string Label, Vec2 Centre, double Radius, MapStance Stance, Vec2? Destination = null);
/// <summary>
/// A named jump route shown at a map position.
/// </summary>
public readonly record struct MapJumpRoute(string Name, Vec2 Position);
/// <summary>
/// A labelled point on the sector map.
/// </summary>
public readonly record struct MapMarker(string Label, Vec2 Position);
