using System.Linq;

namespace So.Sim.Survey;

/// <summary>The Sector chart's count-the-features richness rule (§18.3.2 F1).</summary>
public static class SectorCharts
{
    /// <summary>A system's worth: a floor, a per-body step, a per-phenomenon step, capped.</summary>
    public const double BaseRichness = 0.25;

    /// <summary>Richness per surveyed body.</summary>
    public const double PerBody = 0.05;

    /// <summary>Richness per named phenomenon.</summary>
    public const double PerPhenomenon = 0.1;

    /// <summary>The cap.</summary>
    public const double MaxRichness = 1.0;

    /// <summary>A system on an edge is worth more.</summary>
    public const double EdgeBonus = 1.25;

    /// <summary>Stations do not count as bodies; a system on an edge gets the edge bonus after the cap.</summary>
    public static double Richness(World.StarSystem system, bool edges)
    {
        // Stations are not counted. Three bodies and two phenomena give 0.25 + 0.15 + 0.2 = 0.6,
        // or 0.75 with the edge bonus. The bonus follows the cap, so the top is 1.25.
        var bodies = system.Bodies.Count(b => b.Kind != World.BodyKind.Station);
        var score = System.Math.Min(MaxRichness,
            BaseRichness + PerBody * bodies + PerPhenomenon * system.Phenomena.Count);
        return score * (edges ? EdgeBonus : 1.0);
    }
}
