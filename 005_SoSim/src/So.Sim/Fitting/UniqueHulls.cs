using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Fitting;

/// <summary>
/// The three game-wide uniques: variants derived off a base hull, sold by no
/// one and needing no standing. The bases stay buyable. Restores cost 60% of
/// the base hull's price.
/// </summary>
public static class UniqueHulls
{
    /// <summary>
    /// Ids are matched exactly by IsUnique and RestoreCost. VariantOf below repeats each base id
    /// without its "core:hull/" prefix, so the two must change together.
    /// </summary>
    public const string NinefoldReturn = "core:hull/sol_ninefold_return";
    public const string NinefoldReturnName = "Ninefold Return";
    public const string NinefoldBase = "core:hull/sol_bi96_bulk_carrier";

    public const string SunderedStandard = "core:hull/sol_sundered_standard";
    public const string SunderedStandardName = "Sundered Standard";
    public const string SunderedBase = "core:hull/sol_ow21_destroyer";

    public const string CrownBreaker = "core:hull/crown_breaker";
    public const string CrownBreakerName = "Crown Breaker";
    public const string CrownBreakerBase = "core:hull/pir_hollis_foreclosure";

    /// <summary>60% of the base hull's price.</summary>
    public const double RestoreShare = 0.6;

    /// <summary>The model the Ninefold Return uses instead of its base's.</summary>
    public const string ReturnedHaulerModel = "model_wreck_returned_hauler";

    /// <summary>Derived uniques; each only when its base is present in <paramref name="defs"/>.</summary>
    public static IEnumerable<HullDef> Derive(IReadOnlyList<HullDef> defs)
    {
        // With duplicate base ids only the first is copied. The with-copy keeps every field not
        // overridden, including price, sockets and stats, so a unique follows its base. If the
        // base is missing, nothing is yielded for that unique.
        var bulk = defs.FirstOrDefault(h => h.Id == NinefoldBase);
        if (bulk is not null)
            yield return bulk with
            {
                Id = NinefoldReturn,
                Name = NinefoldReturnName,
                Sellers = [],
                MinStanding = "",
                VariantOf = "sol_bi96_bulk_carrier",
                Model = ReturnedHaulerModel,
            };

        // Unlike the Ninefold Return, this unique keeps its base's model.
        var destroyer = defs.FirstOrDefault(h => h.Id == SunderedBase);
        if (destroyer is not null)
            yield return destroyer with
            {
                Id = SunderedStandard,
                Name = SunderedStandardName,
                Sellers = [],
                MinStanding = "",
                VariantOf = "sol_ow21_destroyer",
            };

        var pirate = defs.FirstOrDefault(h => h.Id == CrownBreakerBase);
        if (pirate is not null)
            yield return pirate with
            {
                Id = CrownBreaker,
                Name = CrownBreakerName,
                Sellers = [],
                MinStanding = "",
                VariantOf = "pir_hollis_foreclosure",
            };
    }

    /// <summary>
    /// This is an exact, ordinal match, so a unique id with the "~worn" suffix is not counted as
    /// unique here.
    /// </summary>
    public static bool IsUnique(string hullId)
        => hullId is NinefoldReturn or SunderedStandard or CrownBreaker;

    /// <summary>Backup-ledger restore cost: 60% of the class's standard hull.</summary>
    public static long? RestoreCost(HullDef hull) => hull.Id switch
    {
        NinefoldReturn => (long)System.Math.Round(
            RestoreShare * (Hulls.Find(NinefoldBase)?.Price ?? hull.Price)),
        SunderedStandard => (long)System.Math.Round(
            RestoreShare * (Hulls.Find(SunderedBase)?.Price ?? hull.Price)),
        CrownBreaker => (long)System.Math.Round(
            RestoreShare * (Hulls.Find(CrownBreakerBase)?.Price ?? hull.Price)),
        _ => null,
    };
}
