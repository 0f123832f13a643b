using System.Text.Json;
using System.Text.Json.Serialization;
using So.Sim.Encounters;
using So.Sim.World;

namespace So.Sim.Creatures;

/// <summary>What the fauna's part of the world shows a flying simulation each step (spec 11.2.2;
/// no two domains read each other's internals: the client places what this says — a creature is
/// never a CombatRole.Boss (rules 2/8/10)).</summary>
public readonly record struct FaunaShip(uint Id, Vec2 Position, Vec2 Velocity, Vec2 Nose,
    double Emission, bool Thrusting, bool Firing, double FireDps, double FireRange,
    bool Marked, bool Hidden = false, double Ore = 0, bool Grudge = false, double TurretDps = 0,
    // A godnet burn (FD3): a ship above its own hull ceiling — not visible emission, a
    // forced fact the Scan keens alone (rule 3), and never in the fog.
    bool HardBurn = false);

/// <summary>A fauna thing that happened this step (T3 rule 9: the adventures, and later rumour).
/// Drone events carry the drone's own registry id (<see cref="FaunaCatalog.Bound"/>); natives ride the pooled
/// bodies' ids — the two never collide (drone(n) lives below the pool, native cooldowns above it).</summary>
public readonly record struct FaunaEvent(FaunaEventKind Kind, uint Body, uint Ship, double Amount);
