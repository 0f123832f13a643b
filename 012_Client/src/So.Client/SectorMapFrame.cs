/*
 * Immutable per-frame snapshot of ship, bodies, client and docking state used to draw the sector
 * map.
 */
using So.ClientCore;
using So.Sim;
using So.Sim.World;

namespace So.Client;

public readonly record struct SectorMapFrame(Vec2 ShipPosition, double HeadingRadians, Vec2 Velocity,
    IReadOnlyList<Body> Bodies, GameClient Online, Body? Dockable, Body? Docked, string SectorName);
