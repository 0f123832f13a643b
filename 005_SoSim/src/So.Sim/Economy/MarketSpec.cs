namespace So.Sim.Economy;

/// <summary>
/// One market line as built: the commodity, the ask and the reference bid per tonne, the
/// stock quota (<paramref name="Qh"/>), the price floor and the diminishing-returns beta, and
/// the stock a lot restocks to (<paramref name="StockMax"/>, 0 for a standing buffer).
/// </summary>
public sealed record MarketLineSpec(
    Commodity Commodity, double Ask, double BidRef, double Qh, double Floor, double Beta, double StockMax)
{
    /// <summary>What the line absorbs at most, in tonnes; 0 for no cap.</summary>
    public double Cap { get; init; }
    /// <summary>A fence's back-room line.</summary>
    public bool Fence { get; init; }
    /// <summary>The people's variant the line sells as; empty for the frame's own.</summary>
    public string Variant { get; init; } = "";
}

/// <summary>
/// A market's spec, derived (not read from JSON) by <see cref="MarketBuilder"/> and
/// <see cref="MarketChain"/>: where it is, its class, the stock half-life in market steps,
/// its lines and its maker lines.
/// </summary>
public sealed record MarketSpec(
    uint SystemId, uint BodyId, string Name, MarketClass Class, long HalfLifeSteps,
    IReadOnlyList<MarketLineSpec> Lines)
{
    /// <summary>
    /// Empty when no maker list reaches the market.
    /// </summary>
    public IReadOnlyList<MakerLineSpec> Makers { get; init; } = [];
    /// <summary>The science station kind co-located here; empty for none.</summary>
    public string ScienceKind { get; init; } = "";
    /// <summary>
    /// Both premiums are copied from the catalogue for every market MarketBuilder builds.
    /// </summary>
    public double ShortagePremium { get; init; }
    public double CrisisPremium { get; init; }
    /// <summary>The people whose trade the lines carry; -1 for the frame's own.</summary>
    public int PeopleId { get; init; } = -1;
    public double ExactDayPremium { get; init; }

    /// <summary>The line of a commodity, -1 when the market has none.</summary>
    public int IndexOf(string commodityId)
    {
        // Linear scan, first match wins. A duplicated commodity id would hide the later line.
        for (int i = 0; i < Lines.Count; i++)
            if (Lines[i].Commodity.Id == commodityId) return i;
        return -1;
    }

    /// <summary>The maker line of a module, -1 when the market has none.</summary>
    public int MakerIndexOf(string module)
    {
        // Linear scan over maker lines. Each module appears at most once, because LinesFor skips
        // repeats.
        for (int i = 0; i < Makers.Count; i++)
            if (Makers[i].Module == module) return i;
        return -1;
    }
}
