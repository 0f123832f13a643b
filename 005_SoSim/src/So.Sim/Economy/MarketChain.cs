using So.Sim.History;
using So.Sim.World;

namespace So.Sim.Economy;

/// <summary>
/// The static chain's assembly: the built markets, each given its people's
/// trade and then the fences' lines, keyed by system and body.
/// </summary>
public static class MarketChain
{
    /// <summary>
    /// Fences see each market after its people's trade is applied. ToDictionary throws if two built
    /// markets share a system and body, so that pair must be unique.
    /// </summary>
    public static Dictionary<(uint System, uint Body), MarketSpec> Build(
        Galaxy galaxy, EconomyCatalog economy, HistoryRecord history) =>
        MarketBuilder.Build(galaxy, economy).Select(m => WithPeople(m, history))
            .Select(m => Fences.WithLines(galaxy, economy, m))
            .ToDictionary(m => (m.SystemId, m.BodyId));

    // A market in a separated people's own space carries that people's trade
    // (sec. 16.2.4).
    public static MarketSpec WithPeople(MarketSpec spec, HistoryRecord history) =>
        PeopleMarkets.Apply(spec, history.PeopleAt((int)spec.SystemId));
}
