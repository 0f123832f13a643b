using So.Sim.Encounters;
using So.Sim.Net;

namespace So.Sim.Logistics;

// What an escape contact is: a ship, a placed beacon, a pickup, or a mining beam's far end.
public enum EscapeThing : byte { Ship, Beacon, Item, Beam }
