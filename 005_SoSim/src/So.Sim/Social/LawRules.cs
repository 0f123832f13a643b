using So.Sim.World;

namespace So.Sim.Social;

/// <summary>A system's customs picket: where it stands, whose law it keeps, and how hard its manifest roll is
/// (on the scale a ship's hold points are read on).</summary>
public sealed record CustomsPicket(PicketPlace Place, string Origin, string ModuleName, double Strength);

/// <summary>
/// The law's numbers: what a kill's bounty and a contraband fine come to (in hours of a tier's hourly rate),
/// which contraband classes are confiscated, how long an attack or a flight from customs leaves a pilot Wanted,
/// and where in a web's protected core its pickets stand.
/// </summary>
public static class LawRules
{
    /// <summary>How long an attack on a lawful ship leaves the attacker Wanted.</summary>
    public static readonly TimeSpan WantedFor = TimeSpan.FromMinutes(15);

    /// <summary>How long fleeing a customs hail leaves the pilot Wanted.</summary>
    public static readonly TimeSpan FledFor = TimeSpan.FromMinutes(60);

    /// <summary>A kill's bounty, in hours of the tier's hourly rate, at a risk of one.</summary>
    public const double BountyHours = 0.25;

    /// <summary>A contraband fine, in minutes of the tier's hourly rate.</summary>
    public const double FineMinutes = 10;

    /// <summary>The lowest contraband class the law confiscates: B (classes number A 1, B 2, C 3).</summary>
    public const int ConfiscatedFrom = 2;

    /// <summary>The core depth up to which a system is inner core.</summary>
    public const int InnerDepth = 2;

    /// <summary>A kill's bounty in a system of this tier, scaled by its risk.</summary>
    public static long Bounty(int tier, double kRisk) =>
        (long)Math.Round(BountyHours * Rates.Nph[Math.Clamp(tier, 0, Rates.Nph.Length - 1)] * Math.Max(0, kRisk));

    /// <summary>The credits a patrol fines a pilot caught with contraband at this tier.</summary>
    public static long Fine(int tier) =>
        (long)Math.Round(FineMinutes / 60 * Rates.Nph[Math.Clamp(tier, 0, Rates.Nph.Length - 1)]);

    /// <summary>Whether the law takes goods of a contraband class off the ship: class B and C, not A.</summary>
    public static bool Confiscated(int contrabandClass) => contrabandClass >= ConfiscatedFrom;

    /// <summary>A smuggling run's pay factor by contraband class: a quarter more per class above A.</summary>
    public static double ClassK(int grade) => 1 + 0.25 * (Math.Clamp(grade, 1, 3) - 1);

    /// <summary>Where a system stands for the law: none outside a protected core, the web's capital, inner core
    /// up to <see cref="InnerDepth"/>, outer core beyond.</summary>
    public static PicketPlace PlaceOf(Galaxy galaxy, uint system)
    {
        if (!galaxy.Exists(system) || !galaxy.IsProtectedCore(system)) return PicketPlace.None;
        if (galaxy.IsWebCapital(system)) return PicketPlace.Capital;
        return (galaxy.Find(system)?.CoreDepth ?? 0) <= InnerDepth ? PicketPlace.InnerCore : PicketPlace.OuterCore;
    }

    /// <summary>The picket strength by place: the outer core's, raised half again in the inner core and doubled at a capital.</summary>
    public static double Strength(PicketPlace place) => place switch
    {
        PicketPlace.OuterCore => 40,
        PicketPlace.InnerCore => 60,
        PicketPlace.Capital => 80,
        _ => 0,
    };

    /// <summary>This system's picket, or null where no law asks about manifests.</summary>
    public static CustomsPicket? Picket(Galaxy galaxy, uint system)
    {
        var place = PlaceOf(galaxy, system);
        return place == PicketPlace.None ? null
            : new CustomsPicket(place, galaxy.WebOrigin(galaxy.WebOf(system)), "customs scanner", Strength(place));
    }
}
