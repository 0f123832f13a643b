using So.Sim.History;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Colonies;

/// <summary>
/// How well a world suits a people, in [0,1]: the base peoples "sol", "ai"
/// and "organic", and every habitat-raised class ("habitat:&lt;Habitat&gt;").
/// </summary>
public static class WorldFit
{
    /// <summary>The fit thresholds for the prime, fit and marginal words.</summary>
    public const double PrimeFrom = 0.75;
    /// <summary>
    /// Example: 0.6 reads as fit, 0.35 as marginal, 0.19 as hostile.
    /// </summary>
    public const double FitFrom = 0.50;
    public const double MarginalFrom = 0.20;

    /// <summary>The factor a fit takes off a world outside its comfortable
    /// thermal band.</summary>
    public const double SolOffMeso = 0.85;

    /// <summary>The base peoples tokens.</summary>
    public static readonly string[] Peoples = ["sol", "ai", "organic"];

    /// <summary>The prefix that names a habitat species class by value.</summary>
    public const string HabitatPrefix = "habitat:";

    /// <summary>The people a holder reads as: "ai" and "organic" stand for
    /// themselves; any other holder reads as its own people when that is
    /// "ai" or "organic", else as "sol".</summary>
    public static string PeopleOfHolder(string faction) =>
        faction is "ai" or "organic" ? faction
            : Holders.Of(faction)?.People switch { "ai" => "ai", "organic" => "organic", _ => "sol" };

    /// <summary>A habitat peoples token by value.</summary>
    public static string HabitatPeople(Habitat h) => HabitatPrefix + h;

    /// <summary>The habitat a peoples token names, or null — the inverse of
    /// <see cref="HabitatPeople"/>.</summary>
    public static Habitat? HabitatOf(string people)
    {
        // A null token, or one without the exact-case prefix, names no habitat.
        if (people is null || !people.StartsWith(HabitatPrefix, StringComparison.Ordinal)) return null;
        return Enum.TryParse<Habitat>(people.AsSpan(HabitatPrefix.Length), out var h) ? h : null;
    }

    /// <summary>The people a holder reads as when its habitat is known: the
    /// habitat class the lookup names, if any; otherwise the holder's own
    /// people.</summary>
    public static string PeopleOfHolder(string faction, Func<string, int> civHabitat)
    {
        // A null faction skips the lookup, and a null lookup gives null.
        int? h = faction is null ? null : civHabitat?.Invoke(faction);
        // Null and negative lookups both fall back to the holder's own people.
        return h is >= 0 ? HabitatPeople((Habitat)h.Value) : PeopleOfHolder(faction);
    }

    /// <summary>Fit of one world to one people, in [0,1]. Habitat classes are
    /// scored by <see cref="ForHabitat"/>; an unrecognised token scores as
    /// "sol".</summary>
    public static double For(string people, SystemBody b)
    {
        // Stations and unclassed bodies score 0 for every people, habitat classes included.
        if (b.Kind == BodyKind.Station || b.Class == PlanetClass.None) return 0;
        if (HabitatOf(people) is Habitat h) return ForHabitat(h, b);
        var thermal = ThermalOf(b);
        // CryoMeso counts as the comfortable band for ai rock and iron worlds: 0.85 there, 0.6
        // elsewhere.
        bool meso = thermal is ThermalClass.Meso or ThermalClass.CryoMeso;
        // For sol, any band other than Meso scales the score by 0.85: a HyperThermo garden gives
        // 0.765 and stays prime, while a HyperThermo ocean drops to 0.6375, a plain fit.
        return people switch
        {
            "ai" => b.Class switch
            {
                PlanetClass.Ice => 0.9,
                PlanetClass.Rock or PlanetClass.Iron => meso ? SolOffMeso : 0.6,
                PlanetClass.Shattered => 0.8,
                PlanetClass.Carbon => 0.6,
                PlanetClass.Desert => 0.35,
                _ => 0d,
            },
            "organic" => b.Class switch
            {
                PlanetClass.Ocean => 0.9,
                PlanetClass.Eyeball => 0.8,
                PlanetClass.ToxicGreenhouse => 0.6,
                PlanetClass.Garden => 0.35,
                _ => 0d,
            },
            _ => (b.Class switch
            {
                PlanetClass.Garden => 0.9,
                PlanetClass.Ocean => PrimeFrom,
                PlanetClass.Eyeball => 0.6,
                _ => 0d,
            }) * ((thermal is ThermalClass.Unknown or ThermalClass.Meso) ? 1d : SolOffMeso),
        };
    }

    /// <summary>Fit of one world to one habitat-raised class, in [0,1].</summary>
    public static double ForHabitat(Habitat h, SystemBody b)
    {
        if (b.Kind == BodyKind.Station || b.Class == PlanetClass.None) return 0;
        // Derived thermal class lets tundra and volcanic scoring work on bodies that store none.
        var thermal = ThermalOf(b);
        return h switch
        {
            Habitat.Ocean => b.Class == PlanetClass.Ocean ? 0.9 : 0d,
            Habitat.UnderIce => b.Class == PlanetClass.Ice ? SolOffMeso : 0d,
            Habitat.Desert => b.Class == PlanetClass.Desert ? SolOffMeso : 0d,
            Habitat.Garden => b.Class == PlanetClass.Garden ? 0.9 : 0d,
            Habitat.Tundra => (b.Class == PlanetClass.Ice
                || b.Class == PlanetClass.Rock && (thermal is ThermalClass.Meso or ThermalClass.CryoMeso)) ? 0.8 : 0d,
            Habitat.Twilight => b.Class == PlanetClass.Eyeball ? SolOffMeso : 0d,
            Habitat.HighGravity => (b.Class is PlanetClass.Rock or PlanetClass.Iron)
                && SizeOf(b) == SizeClass.Superterran ? 0.8 : 0d,
            Habitat.Caverns => (b.Class is PlanetClass.Rock or PlanetClass.Iron or PlanetClass.Carbon) ? PrimeFrom : 0d,
            Habitat.Volcanic => b.Class == PlanetClass.Rock && thermal == ThermalClass.HyperThermo ? 0.8 : 0d,
            Habitat.GasGiant => Classification.IsHydrogenGiant(b.Class) ? 0.8 : 0d,
            _ => 0d,
        };
    }

    /// <summary>The verdict word for a fit.</summary>
    public static FitWord WordOf(double fit) =>
        fit >= PrimeFrom ? FitWord.Prime
        : fit >= FitFrom ? FitWord.Fit
        : fit >= MarginalFrom ? FitWord.Marginal
        : FitWord.Hostile;

    /// <summary>The fit when it reaches the fit threshold, else 0.</summary>
    public static double NaturalQuality(string people, SystemBody b)
    {
        // Marginal worlds give 0 here: a fit of 0.35 yields nothing, while 0.5 yields 0.5.
        double fit = For(people, b);
        return fit >= FitFrom ? fit : 0d;
    }

    /// <summary>The body's thermal class, derived from its planet class when
    /// the body carries none.</summary>
    public static ThermalClass ThermalOf(SystemBody b) =>
        b.Thermal != ThermalClass.Unknown ? b.Thermal : b.Class switch
        {
            PlanetClass.Lava or PlanetClass.ToxicGreenhouse or PlanetClass.HotGiant or PlanetClass.PuffyGiant
                => ThermalClass.HyperThermo,
            PlanetClass.Ice or PlanetClass.Snowball or PlanetClass.IceGiant or PlanetClass.ColdGiant
                => ThermalClass.HypoPsychro,
            _ => ThermalClass.Meso,
        };

    /// <summary>
    /// Size is worked out from class and radius only when the body stores none.
    /// </summary>
    private static SizeClass SizeOf(SystemBody b) =>
        b.Size == SizeClass.None ? Classification.SizeOf(b.Class, b.Radius) : b.Size;

    /// <summary>The verdict word as text.</summary>
    public static string Word(FitWord w) => w switch
    {
        FitWord.Prime => "prime",
        FitWord.Fit => "fit",
        FitWord.Marginal => "marginal",
        _ => "hostile",
    };
}
