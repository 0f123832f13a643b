namespace So.Sim.Economy;

/// <summary>
/// Bank is 0, so a defaulted pocket kind is Bank; the other values follow declaration order.
/// </summary>
public enum PocketKind : byte {
    Bank,          // per-account credits
    Carried,       // items in your hand
    Hold,          // a ship's loose gear
    Storage,       // per station-body stockpile
    Listing,       // offered at a market; stock escrowed here
    Order,         // standing buy request; credits escrowed here
    Parcel,        // job goods in a carrier
    Custody,       // goods that could not be delivered, held until someone collects
    Npc,
    Sink,          // items destroyed, credits retired
    Auction,       // goods after a bid is accepted, escrowed for the winner
    Contract,
    Fund
}
