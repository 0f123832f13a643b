using System;

namespace So.Sim.Net;

// Ship snapshot flag bits.
[Flags]
public enum ShipFlags : byte {
    None = 0,
    Beaming = 1 << 0,
    Disabled = 1 << 1,
    Destroyed = 1 << 2,
    Docked = 1 << 3,
    LastInteract = 1 << 4,
    Mining = 1 << 5,
    Firing = 1 << 6,
    Cloaked = 1 << 7,
    Towing = 1 << 6,
}
