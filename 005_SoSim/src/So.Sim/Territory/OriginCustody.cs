using So.Sim.Loss;
using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>
/// §16.9: a killmail-origin field box is held with the body, not expired or returned by
/// preservation. After 30 days it becomes an ownerless public lot - every item logged
/// without exception, value the cost the dead client total - so ordinary buyers, faction
/// funds and other salvage interests compete on the same taxed rails.
/// </summary>
/// <remarks>
/// The 30 days start at delivery here since the owner is gone; if a later amendment
/// counts from the original loss time instead (optimisation/design-amendments.md, open
/// question) the caller passes that time as the arrival.
/// </remarks>
public static class OriginCustody
{
    /// <summary>
    /// Thirty days in milliseconds is 2,592,000,000, which is above int.MaxValue. The 30L makes the
    /// whole product long, so it cannot wrap. A box is due once exactly this much has passed since
    /// arrival.
    /// </summary>
    public const long HoldMs = 30L * 24 * 3600 * 1000;

    /// <summary>Whether a held box is due to open as a lot.</summary>
    public static bool Due(long arrivedMs, long nowMs) => nowMs - arrivedMs >= HoldMs;

    /// <summary>
    /// The lot to open, or null when not due or there is nothing left to sell. The
    /// carried-proof id is the lot's own id - public buyers carry no escrow slot.
    /// </summary>
    public static AuctionLot? Lot(Guid id, string title, uint system, uint body,
        IReadOnlyList<LotItem> items, long value, long arrivedMs, long nowMs)
        => Due(arrivedMs, nowMs) && items.Count > 0
            ? AuctionRules.Open(id, title, system, body, items, value, nowMs, "custody")
            : null;
}
