using So.Sim.Social;

namespace So.Sim.Economy;

/// <summary>One fence site: a body's sanctioned PicketPlace, restated in a sim vocabulary. (D-26, D-24)</summary>
public sealed record FenceSite(uint System, uint Body, PicketPlace Place, string Origin, string Rule);

/// <summary>System+body → FenceSite, plus the per-site fence-spawn rate.</summary>
public sealed class FenceMap
{
    //----------------------------------------------------------------------------

    internal FenceMap(IReadOnlyList<FenceSite> all, Dictionary<(uint System, uint Body), double> chance)
    {
        // The caller's dictionary is kept by reference, so later edits to it show up in ChanceAt.
        _chance = chance;
        All = all;
        // A duplicate system+body pair also throws here.
        _at = all.ToDictionary(f => (f.System, f.Body));
        // ToDictionary throws ArgumentException if two sites share a system, so a map can hold at
        // most one site per system. InSystem depends on that.
        _bySystem = all.ToDictionary(f => f.System);
    }

    //============================================================================

    public IReadOnlyList<FenceSite> All { get; }

    //----------------------------------------------------------------------------

    public FenceSite? At(uint system, uint body) => _at.GetValueOrDefault((system, body));

    public FenceSite? InSystem(uint system) => _bySystem.GetValueOrDefault(system);

    public bool Has(uint system, uint body) => _at.ContainsKey((system, body));

    /// <summary>The fence-spawn chance at the body; 0 where no site has a row.</summary>
    public double ChanceAt(uint system, uint body) => _chance.GetValueOrDefault((system, body));

    //============================================================================

    private readonly Dictionary<(uint System, uint Body), FenceSite> _at;
    private readonly Dictionary<uint, FenceSite> _bySystem;
    private readonly Dictionary<(uint System, uint Body), double> _chance;
}
