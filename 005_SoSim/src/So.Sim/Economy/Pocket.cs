/*
 * Pockets name the places an item quantity can sit, keyed by a kind plus an owner, a star location
 * or a referenced record id, and a Transfer pairs two pockets with an item name, a quantity and a
 * reason string. As record structs, two pockets built from the same fields compare equal, so
 * calling a factory again rebuilds the key of an existing pocket.
 */
namespace So.Sim.Economy;
public enum PocketKind : byte
{
    Bank,
    Carried,
    Hold,
    Storage,
    Listing,
    Order,
    Parcel,
    Custody,
    /// <summary>
    /// The explicit values keep every kind distinct: Custody is 7, Npc 8, Sink 9, AuctionHouse 10,
    /// Contract 11 and Fund 12.
    /// </summary>
    Contract = 11,
    Npc = 8,
    Sink,
    AuctionHouse,
    /// <summary>An alliance's own treasury.</summary>
    Fund = 12
}
public readonly record struct Pocket(PocketKind Kind, Guid Owner, uint System = 0, uint Body = 0, Guid Ref = default)
{
    public static Pocket Bank(Guid a)
    {
        return new(PocketKind.Bank, a);
    }
    public static Pocket Carried(Guid a)
    {
        return new(PocketKind.Carried, a);
    }
    public static Pocket Hold(Guid a)
    {
        return new(PocketKind.Hold, a);
    }
    public static Pocket Storage(Guid a, uint system, uint body)
    {
        return new(PocketKind.Storage, a, system, body);
    }
    public static Pocket Listing(Guid id)
    {
        // Record-bound pockets leave Owner as Guid.Empty and carry the record's id in Ref, so two
        // listings differ only by Ref.
        return new(PocketKind.Listing, Guid.Empty, 0, 0, id);
    }
    public static Pocket Order(Guid id)
    {
        return new(PocketKind.Order, Guid.Empty, 0, 0, id);
    }
    public static Pocket Parcel(Guid id)
    {
        return new(PocketKind.Parcel, Guid.Empty, 0, 0, id);
    }
    public static Pocket Custody(Guid id)
    {
        return new(PocketKind.Custody, Guid.Empty, 0, 0, id);
    }
    public static Pocket Contract(Guid id)
    {
        return new(PocketKind.Contract, Guid.Empty, 0, 0, id);
    }
    public static Pocket Npc(uint system, uint body)
    {
        return new(PocketKind.Npc, Guid.Empty, system, body);
    }
    /// <summary>An alliance's treasury. Its Owner is the alliance's Id (not a character's);
    /// System/Body are unused for this pocket kind.</summary>
    public static Pocket Fund(Guid alliance)
    {
        return new(PocketKind.Fund, alliance);
    }
    public static readonly Pocket Sink = new(PocketKind.Sink, Guid.Empty);
    public static readonly Pocket AuctionHouse = new(PocketKind.AuctionHouse, Guid.Empty);
    /// <summary>
    /// True only for the kinds whose pockets carry neither an Owner nor a Ref.
    /// </summary>
    public bool IsEdge => Kind == PocketKind.Npc || Kind == PocketKind.Sink
        || Kind == PocketKind.AuctionHouse;
}
public readonly record struct Transfer(Pocket From, Pocket To, string Item, double Quantity, string Why);
