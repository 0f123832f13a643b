using So.Sim.Economy;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Science;

/// <summary>What kind of science work a station body conducts, and its market tags.</summary>
public static class ScienceStations
{
    /// <summary>The kind of a civil research institute.</summary>
    public const string Research = "research";
    /// <summary>The kind of an organics / medical lab.</summary>
    public const string Medical = "medical";
    /// <summary>The kind of a frontier xeno lab.</summary>
    public const string XenoLab = "xeno_lab";
    /// <summary>The kind of an AI holding's archive lab.</summary>
    public const string ArchiveLab = "archive_lab";
    /// <summary>The kind of an organic holding's growing basin.</summary>
    public const string GrowingBasin = "growing_basin";
    /// <summary>Jump radius that earns a Research station near a phenomenon.</summary>
    public const int ResearchJumps = 3;

    /// <summary>
    /// The science station a generated station body conducts, or empty. Deterministic by
    /// market class, distance from phenomena, holding and a chance keyed on the body.
    /// </summary>
    public static string KindOf(
        StarSystem system,
        SystemBody body,
        MarketClass cls,
        int phenomenonJumps,
        IReadOnlySet<string> tags)
    {
        // Only station bodies can host a science station.
        if (body.Kind != BodyKind.Station) return "";
        // The top 53 bits become a double in [0, 1), fixed for each system and body pair.
        double chance = (SplitMix.Mix(1545493534UL, system.Id, body.Id) >> 11) * (1.0 / (1UL << 53));
        string? holding = Origins.Holding(system)?.Id;
        if (holding == "ai")
        {
            // AI and organic holdings offer only their own kind, at Port class or above, with a
            // chance under 0.5 / 1.5 ≈ 0.333.
            if (cls < MarketClass.Port || chance >= .5 / 1.5) return "";
            return ArchiveLab;
        }
        if (holding == "organic")
        {
            if (cls < MarketClass.Port || chance >= .5 / 1.5) return "";
            return GrowingBasin;
        }
        // Research is checked first with the same chance value, so a station that qualifies for
        // Research never reaches the later kinds.
        if (cls > 0 && phenomenonJumps <= ResearchJumps && chance < .4) return Research;
        // && binds tighter than ||: a Hub is always Medical, while a Port needs security of at
        // least 0.7 and a chance under 0.25.
        if (cls is MarketClass.Hub || cls == MarketClass.Port && system.Security >= .7 && chance < .25)
            return Medical;
        // Frontier systems get a XenoLab under the same one-third threshold.
        if (tags.Contains("frontier") && chance < .5 / 1.5) return XenoLab;
        return "";
    }

    /// <summary>The work tags a station kind stocks at its markets.</summary>
    public static IEnumerable<string> Tags(ScienceCatalog science, string kind) =>
        science.Station(kind)?.Buys.Select(d => "science_" + d) ?? [];

    /// <summary>
    /// Whether a market conducts analysis: any science station does, and so does
    /// any market of Port class or above.
    /// </summary>
    public static bool HasBench(MarketSpec spec) =>
        spec.ScienceKind.Length > 0 || spec.Class >= MarketClass.Port;

    /// <summary>
    /// Whether this market takes living work: markets without a station kind do,
    /// and a station kind does unless it says otherwise.
    /// </summary>
    public static bool TakesLiving(ScienceCatalog science, MarketSpec spec) =>
        spec.ScienceKind.Length == 0 || science.Station(spec.ScienceKind)?.Living != false;

    /// <summary>
    /// Jumps from each system to the nearest trading system with phenomena or sites;
    /// <see cref="int.MaxValue"/> where none is reachable.
    /// </summary>
    public static int[] PhenomenonJumps(Galaxy galaxy) => Array.ConvertAll(galaxy.HopsFrom(
        Economy.MarketBuilder.Trading(galaxy).Where(s => s.Phenomena.Count > 0 || s.Sites.Count > 0).Select(s => s.Id),
        LaneSet.Own,
        int.MaxValue), h => h < 0 ? int.MaxValue : h);

    /// <summary>The published carried-tonnage cap for one item: kind cap x one unit's tonnes.</summary>
    public static double CapTonnes(ScienceCatalog science, MarketClass cls, string item) =>
        science.Rules.CapUnits(cls, ScienceCatalog.IsFirstData(item))
        * science.Rules.DataUnitTonnes;
}
