using System;

namespace So.Sim.Loss;

/// <summary>
/// A combat insurance policy (H72§C.2; indicators p012): insures the account's
/// hull set, so the policy follows the hulls, not a fleet pointer — none of
/// the three slip-causes can detach a set from its share.  Fractional by
/// holding: one policy for the set, so any decomposition holds the same units.
/// Units are the insurer's book of which (item,variant)s the pot holds; any
/// account joining later reads the one track.
///
/// Lapse-on-idle: the policy lapses if the account has not flown for a
/// no-reason-to-remain window (a diegetic per-period stamp); lapse releases
/// the units to the pot, no payout is due (H72§C.2).
/// </summary>
public sealed record ReserveShare(Guid Account, uint FleetId, int GateTier, double Units, long LastFlownUnix);
