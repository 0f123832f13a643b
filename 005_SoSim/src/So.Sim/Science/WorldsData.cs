/*
 * Defines three records of plain data whose properties can be set only at initialization: one
 * stage of a player's station development, plus default tuning for world generation and for exotic
 * research, specimens and purges. They contain no logic and call nothing.
 */
using System.Collections.Generic;

namespace So.Sim.Science;

/// <summary>The player's full development at one stage of progression.</summary>
public sealed record PlayerStationStage
{
    public int Stage { get; init; }
    public string Name { get; init; } = "";
    public int Benches { get; init; }
    public long Credits { get; init; }
    public double Days { get; init; }
    /// <summary>
    /// Each new instance gets its own empty dictionary, but a with-expression copies only the
    /// reference, so copies share and can mutate one map.
    /// </summary>
    public Dictionary<string, double> Materials { get; init; } = new();
    public bool MedicalBay { get; init; }
    public bool CloneBank { get; init; }
}

/// <summary>World generation tuning.</summary>
public sealed record ScienceWorldNumbers
{
    public int MinBand { get; init; } = 4;
    public int MinSpacing { get; init; } = 4;
    public double Share { get; init; } = 0.05;
    public double DeepWeight { get; init; } = 2;
    /// <summary>
    /// The initializer builds a fresh array per instance, yet with-copies share it, as they share
    /// the other array properties.
    /// </summary>
    public int[] Sites { get; init; } = { 2, 5 };
    public double RangeMetres { get; init; } = 20000;
    public int[] SwoSites { get; init; } = { 0, 2, 3, 4 };
    public double SwoExtra { get; init; } = 0.15;
}

/// <summary>Exotic research bonuses, specimen timings and purge costs.</summary>
public sealed record ExoticNumbers
{
    public double ExoticTheoryBonus { get; init; } = 0.1;
    public double ExoticMatterBonus { get; init; } = 0.15;
    public double UnifiedBonus { get; init; } = 0.1;
    public double SpecimenPodHours { get; init; } = 8;
    public double SpecimenOpenHours { get; init; } = 1;
    public double SpecimenFactor { get; init; } = 3;
    /// <summary>
    /// The default holds four durations in seconds, the first being zero.
    /// </summary>
    public double[] PurgeSeconds { get; init; } = { 0, 60, 30, 30 };
    public double DisciplinedMarkHours { get; init; } = 12;
    public long ScreenPurgeFee { get; init; } = 500;
}
