namespace So.Sim.Territory;

using So.Sim.World;

/// <summary>
/// An offer to buy a system's charter: the buyer, the price, the number of platforms it
/// covers, when it was made and when it expires.
/// </summary>
public sealed record SaleOffer(Guid Id, Guid Buyer, long Price, int Platforms, double Made, double Expires)
{
    /// <summary>No offer: nobody buying, expired from the start.</summary>
    public static readonly SaleOffer None = new(Guid.Empty, Guid.Empty, 0, 0, 0, 0);
}
