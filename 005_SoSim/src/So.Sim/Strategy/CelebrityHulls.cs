using So.Sim.Fitting;
using So.Sim.Traffic;

namespace So.Sim.Strategy;

/// <summary>
/// The fleets that show up for someone the player cared about.
/// </summary>
/// <remarks>
/// The pages note each appearance; the hull is this table's. Stand-ins are `FirstOfClasses`, the
/// same call every other fleet builder uses. A species' barge is looked up by its family's prefix,
/// so there is no name here that is not `HullCatalog`'s.
/// </remarks>
public static class CelebrityHulls
{
    /// <summary>The Sol yacht. The racer is Sol's too, the jet rather than a command ship.</summary>
    public const string Yacht = "sol_39_yacht", YachtEscort = "sol_10_frigate", Racer = "sol_38_racer";

    /// <summary>The family's royal barge when the catalog has one, else its first medium freighter; `""` for no family.</summary>
    public static string Barge(string family) => family.Length == 0 ? ""
        : HullCatalog.SpecForModel(family + "_40_royal_barge") != null ? family + "_40_royal_barge"
        : CivHulls.FirstOfClasses(family, ["medium_freighter"]);

    /// <summary>
    /// The family's first gunship on the full ladder, set pieces left out. It is `""` when the
    /// family flies none, so a royal barge can appear unescorted, as the racer always does.
    /// </summary>
    public static string BargeEscort(string family) => CivHulls.FirstOfClasses(family, ["gunship"]);

    /// <summary>
    /// Flagship and escort for a kind, or `""`s for a kind with no appearance.
    /// </summary>
    /// <remarks>
    /// `""` is returned rather than a stand-in so that a kind with no appearance stays silent.
    /// </remarks>
    public static (string Flagship, string Escort) Of(CelebrityKind kind, string family) => kind switch
    {
        CelebrityKind.Yacht      => (Yacht, YachtEscort),
        CelebrityKind.Procession => ("ai_09_colony", "ai_10_frigate"),
        CelebrityKind.Delegation => ("organic_07_medium", "organic_51_mandible_gunship"),
        CelebrityKind.Racer      => (Racer, ""),
        CelebrityKind.RoyalBarge => (Barge(family), BargeEscort(family)),
        _                        => ("", ""),
    };
}
