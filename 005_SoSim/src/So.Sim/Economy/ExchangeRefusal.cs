using So.Sim.Net;

namespace So.Sim.Economy;

// Why an exchange act was refused. `None` is a success (kept 0 so a default value reads as
// "it worked").
public enum ExchangeRefusal : byte {
    /// <summary>
    /// Values follow declaration order, so inserting a member renumbers every later refusal's byte
    /// value.
    /// </summary>
    None, Invalid, NotEnoughCargo, NotEnoughCredits, StorageFull, NoSuchEntry,
    ListingLimit, BidTooLow, Closed, NotYours, HasBids,
}

// Read-side seam over holdings.
public interface IHoldings {
    double Has(Pocket p, string item);
}

// Holdings read that also reports stored tonnage per owner at a body.
public interface IStorageView : IHoldings {
    double StorageTonnes(System.Guid owner, uint system, uint body);
}
