using So.Sim.Flight;

namespace So.Sim.Net;

/// <summary>
/// what a client is handed of another ship: its identity, where it is and is pointed,
/// the last input it flew under (<see cref="LastInput"/>), and the compact
/// <see cref="Combat"/> status, which defaults to zero when none is given.
/// </summary>
public readonly record struct RemoteShip(uint Id, ShipState State, ShipInput LastInput, CombatView Combat = default);
