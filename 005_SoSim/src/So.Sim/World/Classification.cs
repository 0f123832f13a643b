using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.World;

/// One star's classification in the MK system: ``{ K, 2, III }``.
public readonly record struct Spectral(
    char Letter,
    byte Subclass,
    LuminosityClass Luminosity,
    WhiteDwarfType Dwarf = WhiteDwarfType.None)
{
    public bool IsNone => Letter == '\0';

    /// <summary>
    /// Each field takes one byte, so a letter must fit in eight bits or it spills into the
    /// subclass.
    /// </summary>
    internal ulong Packed =>
        (ulong)Letter        |
        ((ulong)Subclass       << 8)  |
        ((ulong)Luminosity     << 16) |
        ((ulong)(byte)Dwarf    << 24);
}

/// All this file's classification passes. ``Draw`` draws a star's MK class; ``Esi`` the
/// Earth-similarity of a planet; ``SudarskyOf``/``ThermalOfBand`` read a planet's band and class;
/// ``Classify`` rewrites a system's bodies with theirs. ``StarWords`` and ``BodyWords`` spell
/// those out.
public static class Classification
{
    private const ulong SpectralSalt = 6003374458764673356UL;
    public const double SubterranBelow = 450d;
    public const double SuperterranAbove = 750d;
    public const double EsiRadiusWeight = 0.57;
    public const double EsiTemperatureWeight = 5.58;

    /// The Sun's MK class, G2 V.
    public static readonly Spectral Sun = new('G', 2, LuminosityClass.V);

    public static Spectral Draw(StarClass star, ulong seed, uint id)
    {
        // Adding 1 to id means id 0 still changes the seed; the salt keeps these draws apart from
        // other draws on the same seed.
        var rng = new SplitMix(seed ^ SpectralSalt ^ ((id + 1) * 0x9E3779B97F4A7C15UL));

        // The subclass is always 0 to 9; O stars are raised to at least 3 and white dwarfs to at
        // least 1.
        byte subclass = (byte)(rng.Next() % 10);
        // u is drawn for every class, so the stream advances the same way whatever the star.
        double u      = rng.NextDouble();

        return star switch
        {
            StarClass.O => new('O', Math.Max(subclass, (byte)3), LuminosityClass.V),
            StarClass.B => new('B', subclass, LuminosityClass.V),
            StarClass.A => new('A', subclass, LuminosityClass.V),
            StarClass.F => new('F', subclass, LuminosityClass.V),
            StarClass.G => new('G', subclass, LuminosityClass.V),
            StarClass.K => new('K', subclass, LuminosityClass.V),
            StarClass.M => new('M', subclass, LuminosityClass.V),

            // Giants: a quarter G, half K, a quarter M, all class III.
            StarClass.Giant
                => new(u < 0.25 ? 'G' : (u < 0.75 ? 'K' : 'M'), subclass, LuminosityClass.III),

            StarClass.WhiteDwarf => new('D',
                Math.Max(subclass, (byte)1),
                LuminosityClass.D,
                u < 0.7  ? WhiteDwarfType.DA :
                u < 0.82 ? WhiteDwarfType.DB :
                u < 0.88 ? WhiteDwarfType.DQ :
                u < 0.94 ? WhiteDwarfType.DZ :
                           WhiteDwarfType.DC),

            StarClass.BrownDwarf => new(u < 0.5 ? 'L' : (u < 0.9 ? 'T' : 'Y'),
                subclass, LuminosityClass.None),

            // Neutron stars, black holes and the rest have no spectral class.
            _ => default,
        };
    }

    /// Parses the codes ``StarCode`` writes, such as ``G2III``, ``L5`` or ``DA2``; the inverse of it.
    public static Spectral Parse(string code)
    {
        // A white dwarf code is two letters of type then one digit, so "DA2" gives type DA and
        // subclass 2; subclasses above 9 do not round-trip.
        if (code.StartsWith('D') && code.Length >= 3)
        {
            return new Spectral(
                'D',
                (byte)(code[^1] - '0'),
                LuminosityClass.D,
                Enum.Parse<WhiteDwarfType>(code[..2]));
        }
        // An empty code parses to a star with no class.
        if (code.Length == 0)
        {
            return default;
        }
        // Anything after letter and digit is the luminosity name: "G2III" gives III, "L5" gives
        // None.
        var luminosity = code.Length > 2 ? Enum.Parse<LuminosityClass>(code[2..]) : LuminosityClass.None;
        return new Spectral(code[0], (byte)(code[1] - '0'), luminosity);
    }

    /// The thermal bands measured up: closest ⇒ hottest.
    public static ThermalClass ThermalOfBand(int band) => band switch
    {
        <= 0 => ThermalClass.HyperThermo,
        1 => ThermalClass.Thermo,
        2 => ThermalClass.Meso,
        3 => ThermalClass.Psychro,
        _ => ThermalClass.HypoPsychro,
    };

    /// A body's size, off its radius; a gas giant is jovian, a mini-Neptune or ice giant neptunian.
    public static SizeClass SizeOf(PlanetClass c, double radius) => c switch
    {
        PlanetClass.None                            => SizeClass.None,
        PlanetClass.MiniNeptune or PlanetClass.IceGiant => SizeClass.Neptunian,
        _ when IsHydrogenGiant(c)                  => SizeClass.Jovian,
        _                                          => radius < SubterranBelow ? SizeClass.Subterran
                                                       : radius > SuperterranAbove ? SizeClass.Superterran
                                                       : SizeClass.Terran,
    };

    public static bool IsHydrogenGiant(PlanetClass c) => c is PlanetClass.HotGiant
        or PlanetClass.PuffyGiant or PlanetClass.WarmGiant or PlanetClass.Giant or PlanetClass.ColdGiant;

    /// A gas giant's Sudarsky class: hottest band first, the bloated ``PuffyGiant`` a class higher
    /// in the hottest band.
    public static SudarskyClass SudarskyOf(PlanetClass c, int band)
    {
        if (!IsHydrogenGiant(c)) return SudarskyClass.None;
        return band switch
        {
            <= 0 => c == PlanetClass.PuffyGiant ? SudarskyClass.V : SudarskyClass.IV,
            1 => SudarskyClass.III,
            2 => SudarskyClass.II,
            _ => SudarskyClass.I,
        };
    }

    /// Classifies one system's bodies in place: each gets its thermal band off its distance from the
    /// star and the star's luminosity, a ``SizeOf`` off its radius, and a planet its Sudarsky class.
    public static void Classify(IList<SystemBody> bodies, double luminosity)
    {
        for (int i = 0; i < bodies.Count; i++)
        {
            var b = bodies[i];
            if (b.Kind == BodyKind.Station || b.Class == PlanetClass.None)
            {
                continue;
            }
            // A moon's band is its primary's: measure from the parent body's position.
            double barycenter = b.Position.Length;
            if (b.Parent != 0)
            {
                foreach (var p in bodies)
                {
                    if (p.Id == b.Parent) { barycenter = p.Position.Length; break; }
                }
            }
            int band = StarLight.Band(barycenter, luminosity);
            bodies[i] = b with
            {
                Thermal = ThermalOfBand(band),
                Size = SizeOf(b.Class, b.Radius),
                // A moon is never Sudarsky-classed.
                Sudarsky = b.Kind == BodyKind.Planet ? SudarskyOf(b.Class, band) : SudarskyClass.None,
            };
        }
    }

    /// A representative temperature, in kelvin, for a thermal band.
    public static double TemperatureOf(ThermalClass t) => t switch
    {
        ThermalClass.HypoPsychro => 213,
        ThermalClass.Psychro => 248,
        ThermalClass.Meso => 288,
        ThermalClass.Thermo => 348,
        ThermalClass.HyperThermo => 423,
        _ => 0,
    };

    /// The Earth-similarity index of a planet: 1 at a radius of 700 and a temperature of 288 K,
    /// falling off with distance from either; 0 for a body with no thermal band or no radius.
    public static double Esi(double radius, ThermalClass thermal)
    {
        static double Term(double x, double x0, double w) => Math.Pow(1.0 - Math.Abs(x - x0) / (x + x0), w);
        // Bodies without a thermal band or with no positive radius score 0, checked before any
        // term is taken.
        double t = TemperatureOf(thermal);
        if (thermal == default || radius <= 0)
        {
            return 0;
        }
        // Radius is scaled so 700 counts as 1: radius 350 gives (1 − 0.5/1.5)^0.57 ≈ 0.79, and at
        // 288 K the index is √0.79 ≈ 0.89.
        double radiusTerm = Term(radius / 700.0, 1.0, EsiRadiusWeight);
        double temperatureTerm = Term(t, 288.0, EsiTemperatureWeight);
        // The geometric mean of the two terms, so either term at zero gives zero.
        return Math.Sqrt(radiusTerm * temperatureTerm);
    }

    /// The canonical code for a star: ``G2III``, ``L5`` or ``DA2``; ``""`` for a star with no
    /// spectral class at all.
    public static string StarCode(Spectral s) => s.IsNone
        ? ""
        : s.Luminosity == LuminosityClass.D
            ? $"{s.Dwarf}{s.Subclass}"
            : $"{s.Letter}{s.Subclass}{(s.Luminosity == LuminosityClass.None ? "" : s.Luminosity.ToString())}";

    /// A star's descriptive words, off its luminosity class and spectral code.
    public static string StarWords(StarClass star, Spectral s)
    {
        if (s.IsNone)
        {
            return star switch
            {
                StarClass.NeutronStar => "neutron star",
                StarClass.BlackHole => "black hole",
                StarClass.Starless => "no star",
                _ => "unclassified star",
            };
        }
        if (s.Luminosity == LuminosityClass.D)// White dwarfs have no colour words.
        {
            return "white dwarf";
        }

        bool cool = s.Letter is 'L' or 'T' or 'Y';// L, T and Y are brown dwarfs.
        if (cool)
        {
            return "brown dwarf";
        }

        // M and any other letter fall to red.
        string words = s.Letter switch
        {
            'O' => "blue", 'B' => "blue-white", 'A' => "white", 'F' => "yellow-white",
            'G' => "yellow", 'K' => "orange", _ => "red",
        };
        // Classes other than supergiant or giant read as main-sequence for O, B and A, and as
        // dwarf for the rest.
        words = s.Luminosity switch
        {
            LuminosityClass.Ia or LuminosityClass.Iab => words + " supergiant",
            LuminosityClass.III => words + " giant",
            _ => words + (s.Letter is 'A' or 'B' or 'O' ? " main-sequence star" : " dwarf"),
        };
        return words;
    }

    /// A body's descriptive words: Sudarsky class, size, thermal band.
    public static IReadOnlyList<string> BodyWords(SystemBody b)
    {
        var parts = new List<string>(3);
        if (b.Sudarsky != SudarskyClass.None) parts.Add($"Sudarsky {b.Sudarsky}");
        string size = b.Size switch
        {
            SizeClass.Subterran => "sub-Earth",
            SizeClass.Terran => "Earth-size",
            SizeClass.Superterran => "super-Earth",
            SizeClass.Neptunian => b.Class == PlanetClass.MiniNeptune ? "mini-Neptune" : "neptunian",
            SizeClass.Jovian => "jovian",
            _ => "",
        };
        if (size.Length > 0) parts.Add(size);
        string thermal = b.Thermal switch
        {
            ThermalClass.HypoPsychro => "hypopsychroplanet",
            ThermalClass.Psychro => "psychroplanet",
            ThermalClass.Meso => "mesoplanet",
            ThermalClass.Thermo => "thermoplanet",
            ThermalClass.HyperThermo => "hyperthermoplanet",
            _ => "",
        };
        if (thermal.Length > 0) parts.Add(thermal);
        return parts;
    }

    /// The star's classification line: ``DA2 white dwarf``.
    public static string StarText(StarClass star, Spectral s) => (StarCode(s) + " " + StarWords(star, s)).Trim();

    /// The body's classification string: ``sub-Earth, psychroplanet``.
    public static string BodyText(SystemBody b) => string.Join(", ", BodyWords(b));
}
