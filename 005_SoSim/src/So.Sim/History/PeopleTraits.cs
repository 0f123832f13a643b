using System.Text.Json.Serialization;

namespace So.Sim.History;

/// <summary>
/// A species' people-only traits.
/// </summary>
public sealed class PeopleTraits
{
    /// <summary>Fuel price multiplier; 1.0 means none.</summary>
    public double FuelPriceMult { get; set; } = 1.0;

    /// <summary>
    /// Exact-day premium fraction; 0 means none.
    /// </summary>
    public double ExactDayPremium { get; set; }

    public string[] BuysPremium { get; set; } = [];

    [JsonIgnore]
    public bool Any => FuelPriceMult != 1.0 || ExactDayPremium > 0 || BuysPremium.Length > 0;
}

/// <summary>
/// Draws a species' people traits from its already-chosen biology and habitat.
/// </summary>
public static class PeopleTraitRules
{
    public const double BuyPremium = 0.10;
    public const double FuelMin = 0.80, FuelMax = 0.90;
    public const double ExactMin = 0.20, ExactMax = 0.40;

    /// <summary>
    /// Only 16% of species carry a trait at all; the rest are traitless, which
    /// makes the trait the notable thing about those that have one.
    /// </summary>
    public static PeopleTraits Draw(Habitat hab, Biology bio, ulong cultureSeed)
    {
        var traits = new PeopleTraits();
        // Same cultureSeed always gives the same traits; the fixed tag keeps this stream apart
        // from other draws off that seed.
        var rng = new SplitMix(SplitMix.Mix(cultureSeed, 0x7A17, 0));
        // Values 0..15 of 0..99 pass, so about 16 in 100 species carry a trait.
        if (rng.Next() % 100 >= 16)
        {
            return traits;
        }

        // Gas-giant and floating peoples get a fuel trait; lithic, rooted and
        // filtering ones an exact-day premium; radial, burrowing and plated
        // ones a buy premium; the rest roll.
        bool setsExactDays =
            bio is Biology.Lithic or Biology.Rooted or Biology.Filtering;

        // GasGiant/Floating is tested first, so a gas-giant Lithic species gets fuel, not exact
        // days. The % 3 roll runs only when none matches.
        int kind = hab == Habitat.GasGiant || bio == Biology.Floating
            ? 0
            : setsExactDays
                ? 1
                : bio is Biology.Radial or Biology.Burrowing or Biology.Plated
                    ? 2
                    : (int)(rng.Next() % 3);

        // t steps 0.0..1.0 by tenths; t=0.5 gives fuel 0.85 or exact-day 0.30. The rounding strips
        // float noise.
        double t = (int)(rng.Next() % 11) / 10.0;
        switch (kind)
        {
            case 0:
                traits.FuelPriceMult = Math.Round(FuelMin + (FuelMax - FuelMin) * t, 2);
                break;

            case 1:
                traits.ExactDayPremium = Math.Round(ExactMin + (ExactMax - ExactMin) * t, 2);
                break;

            default:
                // R2 is always bought; half the time M3 too.
                traits.BuysPremium = rng.Next() % 2 == 0 ? new[] { "R2" } : new[] { "R2", "M3" };
                break;
        }
        return traits;
    }
}
