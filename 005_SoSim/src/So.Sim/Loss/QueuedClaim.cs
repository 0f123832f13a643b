using System;

namespace So.Sim.Loss;

/// <summary>
/// A loss-to-date past its deadline: the recycle team queued it and the pot
/// had no surplus (p010, p011 redirect 2).  Resolution funds it first.
/// </summary>
public sealed record QueuedClaim(Guid Id, Guid Account, uint FleetId, string Name,
    string HullId, string[] Layout, uint System, uint Body, long Price,
    int GateTier, double ShortUnits, long ReadyUnix, long QueuedUnix);
