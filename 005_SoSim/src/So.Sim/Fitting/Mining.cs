// A ship's mining package - lasers to throw ore off asteroids, a tractor beam
// to drag ore the rest of the way into the hold, a repair beam for less
// friendly work, a survey scanner, and a bay the size of a small roomful of
// drones.

using So.Sim.Mining;

namespace So.Sim.Fitting;

// one mining laser - how fast the beam cuts ore and how far out it reaches
public sealed record MiningStats(double TonnesPerMinute, double Range)
{
    /// <summary>Yield per ore type, indexed by OreType - null reads as 1 for all.
    /// Asteroid modules push fractions of a percent; a Jaspet's Spodumene is a
    /// whole 25%.</summary>
    public IReadOnlyList<double>? OreFactors { get; init; }
    /// <summary>
    /// The ore's byte value indexes the list. With a null list, or an ore past its end, the factor
    /// is 1: a 3-entry list gives 1 for ore value 5.
    /// </summary>
    public double FactorFor(OreType ore) =>
        OreFactors is { } fs && (byte)ore < fs.Count ? fs[(byte)ore] : 1;

    /// <summary>How many tiers above raw you can open - 0 null, 1 base, 2 mercury.</summary>
    public int Grade { get; init; }
    /// <summary>Yield kept when the rock is one tier above your grade.</summary>
    public double UnderGrade { get; init; } = 0.5;
    /// <summary>The same, for titanium and tungsten - 0 refuses them outright.</summary>
    public double HardMetalUnderGrade { get; init; } = 0.5;

    /// <summary>Beatus's Heat Absorption: Ferroalloy kept past the base grade.</summary>
    public double HeatKeep { get; init; } = 0.8;
    /// <summary>Agon's Sulphur: Sulfanic yield and cooler rocks.</summary>
    public bool SulphurCool { get; init; }
    /// <summary>Mendar: ice behaves as at hardness 1.</summary>
    public double SoftRock { get; init; } = 1;
    /// <summary>Tyrian: Halide Salt counts as soft.</summary>
    public bool SaltIsSoft { get; init; }
    /// <summary>A drill laser - cuts at 0.9 to a breach.</summary>
    public bool Drill { get; init; }
    /// <summary>Intaki's Laser Focusing: Radioactive's 0.5 breach, all magnitudes.</summary>
    public double RareEarthFracture { get; init; } = 0.1;
    /// <summary>Iridescence: Absorbs' 0.5 breach, all magnitudes.</summary>
    public double QuartzFracture { get; init; } = 0.1;

    /// <summary>How far up the grade ladder the head opens - tier, and above it replicates.
    /// int.MaxValue (the default) won't open out at all; ReplicatesOres contributes one during the fit.</summary>
    public int OreAccess { get; init; } = int.MaxValue;
    /// <summary>Does this head open the ore at all? Tier&lt;=grade, or a tier above while it replicates.</summary>
    public bool Opens(OreType ore) => Ores.Tier(ore) <= OreAccess;
    /// <summary>The yield multiplier grade and replication give - kept or nothing.</summary>
    public double GradeFactor(OreType ore)
    {
        // At the default int.MaxValue no access limit applies and only the grade gap counts. A set
        // limit zeroes any ore whose tier is above it, before the grade is looked at.
        if (OreAccess < int.MaxValue && !Opens(ore))
            return 0;
        // Tier minus grade. With Grade 1, a tier-2 rock gives diff 1 and keeps UnderGrade (0.5 by
        // default); a tier-3 rock gives diff 2 and yields 0. Any tier at or below the grade yields
        // 1.
        int diff = Ores.Tier(ore) - Grade;
        // Titanium and Tungsten use HardMetalUnderGrade only at exactly one tier above the grade.
        // Two or more tiers above yields 0 for every ore.
        return diff <= 0 ? 1 : diff >= 2 ? 0
            : ore is OreType.Titanium or OreType.Tungsten ? HardMetalUnderGrade : UnderGrade;
    }
    /// <summary>Magnitude is the floor - and burn strength only cuts rock, never the creature.</summary>
    public double FractureFor(OreType ore) => ore switch
    {
        OreType.RareEarth => RareEarthFracture,
        OreType.SingingQuartz => QuartzFracture,
        _ => 0
    };

    /// <summary>
    /// With SaltIsSoft, LithiumSalt counts as soft whatever its hardness.
    /// </summary>
    public bool IsSoft(OreType ore) =>
        Ores.Hardness(ore) > 1 || (SaltIsSoft && ore == OreType.LithiumSalt);
}

// the Ventures and the Nereus - bigger scoops that also work on ore
public sealed record ScoopStats(double TonnesPerMinute, double Range)
{
    public bool Ore { get; init; }
}

// a tractor beam - how hard it pulls on a locked target, how long the
// lock holds, and how many targets it will keep at once
public sealed record TractorStats(double PullKn, double Range, int Holds = 1)
{
    /// <summary>How close an existing lock has to be to break.</summary>
    public double LockRange { get; init; } = 1;
}

// remote repair beam
public sealed record RepairBeamStats(double PointsPerSecond, double Range);

// probe launcher / analyser / scan booster - different module, same idea
public sealed record ScannerStats(ScannerKind Kind, double Strength, double Range, double Seconds);

// craft bay - the limit is points not bay space (Fitting.cs)
public sealed record BayStats(int CraftPoints);
