using So.Sim.Strategy;

namespace So.Sim.Balance;

/// <summary>
/// <c>LIVING_GALAXY</c> §9.5: the monitors that judge the fleet layer. They measure; they do not
/// steer. Pure functions over published state.
/// </summary>
public static class FleetMonitors
{
    /// <summary>Green, amber, red, or shown but not judged yet.</summary>
    public static MonitorReading SinkSource(double sinks, double faucets)
    {
        // With no faucets the ratio is NaN and reads NotYet, rather than dividing by zero.
        double r = faucets <= 0 ? double.NaN : sinks / faucets;
        // Green is 0.90 to 1.00. Amber is 0.85 to 0.90 and 1.00 to 1.05, and red is anything
        // beyond. For example, 0.87 is amber, 0.85 exactly is amber, and 1.06 is red.
        MonitorState state = double.IsNaN(r) ? MonitorState.NotYet
            : r is >= 0.9 and <= 1.0 ? MonitorState.Green
            : r < 0.85 || r > 1.05 ? MonitorState.Red : MonitorState.Amber;
        return new("sink/source (30 days)", r, state,
            "green 0.90-1.00; alarm < 0.85 or > 1.05", "sinks: fees, upkeep, fuel, insurance; faucets: bounties and mission pay");
    }

    public static MonitorReading MoneyPerHour(double growth, int month)
    {
        // Before month 6 every growth reads NotYet. From month 6 on, 0.05 reads amber and 0.09
        // reads red.
        MonitorState state = month < 6 || double.IsNaN(growth) ? MonitorState.NotYet
            : growth <= 0.04 ? MonitorState.Green : growth > 0.08 ? MonitorState.Red : MonitorState.Amber;
        return new("money per active player-hour, growth a month", growth, state,
            "green <= 4%; alarm > 8% from month 6", "inflation: raise sinks or cut faucets");
    }

    /// <summary>Credits held by the top 1% of merchants, as a share of all credits.</summary>
    public static MonitorReading TopShare(double share) =>
        new("top 1% share of credits", share, double.IsNaN(share) ? MonitorState.NotYet
            : share <= 0.25 ? MonitorState.Green : share > 0.30 ? MonitorState.Red : MonitorState.Amber,
            "green <= 25%; alarm > 30% for 60 days", "wealth concentration: progressive upkeep, hoarding sinks");

    /// <summary>
    /// This monitor has no NotYet state: a NaN share fails both tests and reads Amber.
    /// </summary>
    public static MonitorReading AllianceShare(double share) =>
        new("largest bloc's share of claimable space", share,
            share <= 0.35 ? MonitorState.Green : share > 0.50 ? MonitorState.Red : MonitorState.Amber,
            "green <= 35%; alarm > 50% for 60 days", "domination: upkeep 0.15 a jump, unrest (LIVING_GALAXY §5); never a cap");

    /// <summary>Dominance: a share of claimable systems; the limit is one third up to month 3, half after.</summary>
    public static MonitorReading Domination(string who, double share, int month)
    {
        // The limit is one third through month 3 inclusive and one half from month 4. Amber starts
        // at 70% of the limit: above 0.233 early, above 0.35 later.
        double limit = month <= 3 ? 1.0 / 3 : 0.50;
        MonitorState state = share > limit ? MonitorState.Red : share > limit * 0.7 ? MonitorState.Amber : MonitorState.Green;
        return new($"domination: {who}", share, state,
            month <= 3 ? "no civ over 1/3 within 3 months" : "no civ, species or alliance over 50% in 2 years (owner default)",
            "upkeep a jump, unrest, rebellion thresholds");
    }

    /// <summary>
    /// The claimable systems counted in all, per owning civilization, per people and per bloc.
    /// Protected systems are not claimable.
    /// </summary>
    public static (int Claimable, Dictionary<int, int> ByBlock, Dictionary<string, int> BySpecies, Dictionary<int, int> ByOwnerCiv)
        Territory(StrategicSim sim)
    {
        var byOwner = new Dictionary<int, int>();
        var bySpecies = new Dictionary<string, int>(StringComparer.Ordinal);
        var byBlock = new Dictionary<int, int>();
        int total = 0;
        for (int i = 0; i < sim.Map.Count; i++)
        {
            // Protected systems are left out of the total as well as out of every breakdown.
            if (sim.Map.Protected[i]) continue;
            total++;
            int civ = sim.OwnerOf(i);
            // Unowned systems count toward Claimable but toward no breakdown, so each breakdown
            // can sum to less than Claimable.
            if (civ < 0) continue;
            byOwner[civ] = byOwner.GetValueOrDefault(civ) + 1;
            var owner = sim.Civs[civ];
            // The label falls back from the species name to "people N" for a positive id, then to
            // "civ N". Two nameless civs with no species id therefore never share a row.
            string species = owner.Species.Length > 0 ? owner.Species : owner.SpeciesId > 0 ? $"people {owner.SpeciesId}" : $"civ {owner.Id}";
            bySpecies[species] = bySpecies.GetValueOrDefault(species) + 1;
            int block = BlocOf(sim, civ);
            byBlock[block] = byBlock.GetValueOrDefault(block) + 1;
        }
        return (total, byBlock, bySpecies, byOwner);
    }

    /// <summary>The bloc a civilization counts for: up its parents until a breakaway, then whom it is aligned with.</summary>
    public static int BlocOf(StrategicSim sim, int civ)
    {
        var c = sim.Civs[civ];
        while (c.Parent >= 0 && c.Kind != CivKind.Breakaway) c = sim.Civs[c.Parent];
        return c.AlignedWith >= 0 ? c.AlignedWith : c.Id;
    }

    /// <summary>The pilots' one-hour ladder (<c>PILOTS</c> §11): the dedicated tier of each rung, in hours.</summary>
    public static readonly double[] DedicatedTierHours = { 0d, 1.8, 13.3, 55.7, 211, 655, 1446 };

    /// <summary>
    /// The richest 1% of merchants' share of all purses. A population too small for a distinct one percent
    /// reports the largest holder on its own.
    /// </summary>
    public static double TopOnePercent(IReadOnlyList<long> purses)
    {
        // An empty list, or one with no positive purse, gives NaN, which TopShare reads as NotYet.
        if (purses.Count == 0) return double.NaN;
        // Negative purses count as zero in both the total and the top sum.
        double total = purses.Sum(p => (double)Math.Max(0L, p));
        if (total <= 0) return double.NaN;
        // There is always at least one holder. For example, 250 purses give the top 2, and 50
        // purses give the single largest.
        int cut = Math.Max(1, purses.Count / 100);
        return purses.OrderByDescending(p => p).Take(cut).Sum(p => (double)Math.Max(0L, p)) / total;
    }
}

/// <summary>One siege, fully argued (<c>LIVING_GALAXY</c> §5.10).</summary>
public sealed record SiegeSpec(SiegeSite Site, string People, int SolAttackers, SkillLevel Level, string Class = "cruiser");
