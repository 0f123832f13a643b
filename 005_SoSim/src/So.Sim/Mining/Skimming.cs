/*
 * Decides where and how fast a ship can skim fuel and gas. At picks the band at a position: it
 * checks gas and ice giants first, then glowing nebula fields, then star glare, and returns a
 * default band when none applies. Allowed gates that band on skill ranks and the chosen mode.
 * FuelRate and GasRate turn scoop capacity, the band factor, skill stats and power into a rate.
 * Star factors come from the star letter, refined by spectral subclass for the system's primary
 * star.
 */
using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Mining;

public readonly record struct SkimBand(SkimSource Source, double Factor,
    uint Body, SudarskyClass Gas = SudarskyClass.None);

public static class Skimming
{
    public const string HydrogenId = "good.hydrogen";
    public const string Helium3Id = "good.helium_3";

    public const double GiantBand = 1.6;
    public const double HydrogenTonnesPerUnit = 0.5;
    public const double Helium3Share = 0.25;
    public const double Helium3Stock = 2000;
    public const double Helium3HalfLifeHours = 72.0;
    public const double StarBurnPerMinute = 0.01;

    public static double StarFactor(StarClass c) => LetterFactor(c);

    public static double StarFactor(StarClass c, Spectral s)
    {
        // White dwarfs of luminosity class D return a fixed factor: 0.3 for type DA and 0.1
        // otherwise.
        if (c == StarClass.WhiteDwarf && s.Luminosity == LuminosityClass.D)
            return s.Dwarf == WhiteDwarfType.DA ? 0.3 : 0.1;
        if (c > StarClass.M || s.IsNone) return LetterFactor(c);
        double whole = LetterFactor(c);
        int h = Math.Clamp((int)s.Subclass, 0, 9);
        // The subclass blends toward the neighbouring letter, and O and M stay put at the ends.
        // Example: G2 with neighbour F at 1.3 gives 1.0 + 0.3 × 3/10 = 1.09, and G7 with neighbour
        // K at 0.7 gives 1.0 − 0.3 × 2/10 = 0.94. Subclass 5 gives the plain letter value.
        double cool = h >= 5
            ? LetterFactor(c == StarClass.M ? StarClass.M : (StarClass)((int)c + 1))
            : LetterFactor(c == StarClass.O ? StarClass.O : (StarClass)((int)c - 1));
        return whole + (cool - whole) * Math.Abs(h - 5) / 10.0;
    }

    public static double Helium3Mult(SudarskyClass gas) =>
        gas is SudarskyClass.I or SudarskyClass.II ? 1.25 : 1.0;

    public static double GiantBurnPerMinute(SudarskyClass gas) => gas switch
    {
        SudarskyClass.IV => 0.005,
        SudarskyClass.V => StarBurnPerMinute,
        _ => 0,
    };

    static double LetterFactor(StarClass c) => c switch
    {
        StarClass.O or StarClass.B => GiantBand,
        StarClass.A or StarClass.F => 1.3,
        StarClass.G or StarClass.Giant => 1.0,
        StarClass.K or StarClass.BrownDwarf => 0.7,
        StarClass.M => 0.4,
        StarClass.WhiteDwarf => 0.2,
        _ => 0,
    };

    /// <summary>
    /// Only the first star, when it matches the system's star class, uses the system's spectral
    /// detail; other stars get the letter value.
    /// </summary>
    public static double StarFactorOf(StarSystem s,
        IReadOnlyList<StarBody> stars, StarBody star)
        => stars.Count > 0 && Equals(stars[0], star)
           && star.Class == s.Star
                ? StarFactor(star.Class, s.Spectral)
                : StarFactor(star.Class);

    public static bool IsGasGiant(PlanetClass c) => c is
        PlanetClass.HotGiant or PlanetClass.PuffyGiant or PlanetClass.WarmGiant
        or PlanetClass.Giant or PlanetClass.ColdGiant;

    public static bool IsIceGiant(PlanetClass c) => c is
        PlanetClass.MiniNeptune or PlanetClass.IceGiant;

    public static SkimBand At(StarSystem s, IReadOnlyList<StarBody> stars,
        IReadOnlyList<Body> bodies, Vec2 p, long tick, double global = 1)
    {
        foreach (var sb in s.Bodies)
        {
            if (sb.Kind != BodyKind.Planet) continue;
            bool gas = IsGasGiant(sb.Class), ice = IsIceGiant(sb.Class);
            if (!gas && !ice) continue;
            var pos = sb.Position;
            // A live body with the same id overrides the catalogue position, so moving planets are
            // tracked.
            foreach (var b in bodies) if (b.Id == sb.Id) { pos = b.Position; break; }
            var d = p - pos;
            double dist = d.Length;
            // The skim band is the shell from the planet's radius out to 1.6 times that radius.
            if (dist >= sb.Radius && dist <= sb.Radius * GiantBand)
                return new(gas ? SkimSource.GasGiant : SkimSource.IceGiant, 1.0, sb.Id, sb.Sudarsky);
        }
        foreach (var f in s.Fields)
        {
            if (f.Phenomenon != "glowing_nebula") continue;
            var v = f.Variant;
            // A nebula counts only if it has no variant, an authored variant, or the Ember family.
            if (v is not null && !v.Authored && v.Family != NebulaFamily.Ember) continue;
            var (layer, _) = f.DepthAt(p, tick, out _);
            if (layer >= FieldZone.Inside)
                return new(SkimSource.Nebula, 0.5, 0, SudarskyClass.None);
        }
        var (zone, star, prox) = StarBody.Worst(stars, p);
        if (zone == HeatZone.Glare && star is not null && StarFactor(star.Class) > 0)
            return new(SkimSource.Star, StarFactorOf(s, stars, star) * StarLight.Dimming(s, p, global, tick), 0, SudarskyClass.None);
        return default;
    }

    public static bool Allowed(SkillSet set, SkimBand band, SkimMode mode)
    {
        if (band.Source == SkimSource.None) return false;
        if (set.LiveRank("mining.fuel_scooping") < 1) return false;
        int gs = set.LiveRank("mining.gas_skimming");
        if (band.Source == SkimSource.IceGiant && gs < 4) return false;
        // Ice giants need gas skimming rank 4 for any mode. Hydrogen needs rank 1 anywhere except
        // a star, and other modes need rank 2 at a gas or ice giant.
        return mode switch
        {
            SkimMode.Fuel => true,
            SkimMode.Hydrogen => gs >= 1 && band.Source != SkimSource.Star,
            _ => gs >= 2 && band.Source is SkimSource.GasGiant
                 or SkimSource.IceGiant,
        };
    }

    public static double RibSkim(Fit fit, SkimBand band) =>
        fit.Hull.Special.HasFlag(FrameSpecial.RibSkimming)
        && band.Source is SkimSource.GasGiant or SkimSource.IceGiant
            ? FrameSpecials.RibSkimRate(fit.Hull.Tier)
            : 0;

    public static double FuelRate(Fit fit, SkillSet? set, SkimBand band)
    {
        double scoop = RibSkim(fit, band);
        foreach (var m in fit.Modules) scoop += m.Module.FuelScoop;
        if (scoop <= 0) return 0;
        double scoops = scoop * band.Factor
            * (1 + (set?.Stat("scoop_rate") ?? 0)) * fit.PowerFactor;
        return scoops;
    }

    public static double GasRate(Fit fit, SkillSet? set, SkimBand band, SkimMode mode)
    {
        double scoops = RibSkim(fit, band);
        foreach (var m in fit.Modules) scoops += m.Module.FuelScoop;
        double units = scoops * band.Factor * HydrogenTonnesPerUnit
            * (1 + (set?.Stat("skim_rate") ?? 0)) * fit.PowerFactor;
        return mode == SkimMode.Helium3
            ? units * Helium3Share * Helium3Mult(band.Gas)
            : units;
    }

    /// <summary>
    /// Stock moves toward 2000 with a 72-hour half-life: 1000 becomes 2000 − 1000 × 0.5 = 1500
    /// after 72 hours. A stock above 2000 falls toward it the same way, and zero or negative hours
    /// leave it unchanged.
    /// </summary>
    public static double Helium3After(double stock, double hours) =>
        hours <= 0
            ? stock
            : Helium3Stock - (Helium3Stock - stock)
                * Math.Pow(2, -hours / Helium3HalfLifeHours);
}
