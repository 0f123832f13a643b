namespace So.Sim.Territory;

/// Selling a holding: the deed changes hands. This is the offer's shape —
/// one open buyer, a week to take it.
public static class TitleSale
{
    /// A standing asking lasts a week; after that the listing quietly lapses.
    public const double OfferSeconds = 7 * 24 * 3600.0;

    /// The ledger's ceiling for any price; one ceiling, every bound.
    public const long MaxPrice = 10_000_000_000;

    /// Why the band refuses a sale. None when the deed can change hands:
    /// the seller holds it outright, the buyer is someone else, the price fits.
    public static TerritoryRefusal Refusal(
        Holding h, Guid seller, Guid buyer, long price, int platforms)
    {
        // Checks run in order and the first match wins, so a protected holding reads Protected
        // even while contested or held by someone else.
        if (h.Protected) return TerritoryRefusal.Protected;
        if (h.Phase == HoldingPhase.Contested) return TerritoryRefusal.WindowOpen;
        // Any phase other than Held or Contested, or another holder, reads as NotOwner.
        if (h.Phase != HoldingPhase.Held || h.Owner != Holder.Player(seller))
            return TerritoryRefusal.NotOwner;
        // A zero price is accepted. Platforms may range from none to every one the holding has.
        if (buyer == Guid.Empty || buyer == seller || price < 0 || price > MaxPrice
            || platforms < 0 || platforms > h.Platforms)
            return TerritoryRefusal.Invalid;
        return TerritoryRefusal.None;
    }

    /// Whether `o` is still good against the holding as the seller just
    /// found it: the week not closed, and the deed still the seller's to
    /// sell, held outright.
    public static bool Stands(SaleOffer o, Holding h, Guid seller, double now) =>
        now < o.Expires && h.Phase == HoldingPhase.Held && h.Owner == Holder.Player(seller);

    /// What the deed carries: the asking's platform figure, but never more
    /// facilities than the holding still has at this instant.
    public static int Included(SaleOffer o, Holding h) =>
        Math.Min(o.Platforms, h.Platforms);
}

/// A ban on a side, standing until the given moment.
public readonly record struct GateWarBan(Guid Side, double Until);
