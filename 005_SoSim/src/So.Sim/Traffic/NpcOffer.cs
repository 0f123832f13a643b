namespace So.Sim.Traffic;

/// <summary>
/// A captain's order in the open: one item, one price, one body,
/// open until <see cref="Expires"/>.
/// </summary>
public sealed class NpcOffer
{
    const int Marker = 0x4E50434F;             // "NPCO"

    /// <summary>The order's id; <see cref="Guid"/> carries it after the marker.</summary>
    public long Id { get; init; }
    public uint Captain { get; init; }         // who ordered it
    /// <summary>The item ordered.</summary>
    public string Item { get; init; } = "";
    public uint System { get; init; }          // where it was ordered
    public uint Body { get; init; }            // the station or warehouse
    public bool Buy { get; init; }             // it wants goods
    public double Tonnes { get; set; }         // asked, less what has closed
    public double Filled { get; set; }         // delivered so far
    public long FilledPaid { get; set; }       // what the filled part was paid
    public long Price { get; init; }           // the price per unit
    public long Escrow { get; set; }           // credits held for the order
    public long Expires { get; init; }         // the tick it lapses

    public Guid Guid => GuidOf(Id);

    /// <summary>
    /// The last eight bytes carry the whole id; the two shorts repeat its top 32 bits, so TryIdOf
    /// can check that the halves agree.
    /// </summary>
    public static Guid GuidOf(long id) => new(Marker,
        (short)(id >> 48), (short)(id >> 32), BitConverter.GetBytes(id));

    /// <summary>The inverse: false unless this Guid is one of this kind and round-trips.</summary>
    public static bool TryIdOf(Guid g, out long id)
    {
        var b = g.ToByteArray();
        // ToByteArray puts the eight-byte tail at offsets 8 to 15, the same bytes GetBytes wrote.
        id = BitConverter.ToInt64(b, 8);
        // Rebuilding rejects a Guid that has the marker but whose middle shorts disagree with the
        // id.
        return BitConverter.ToInt32(b, 0) == Marker && GuidOf(id) == g;
    }
}
