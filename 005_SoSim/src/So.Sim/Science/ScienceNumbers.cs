/*
 * Holds science tuning values as an immutable record whose init-only properties carry defaults, so
 * any value left out at construction keeps its default. Two lookups turn a sample grade or market
 * class into a number by its enum name, and fall back to fixed values when a dictionary lacks that
 * key.
 */
using System.Collections.Generic;
using System.Linq;
using So.Sim.Economy;

namespace So.Sim.Science;

/// <summary>Data-driven science constants read from ScienceNumbers.json.</summary>
public sealed record ScienceNumbers
{
    public double SampleTonnes { get; init; } = 0.1;
    public double SampleSeconds { get; init; } = 20;
    public double SampleSecondsSkilled { get; init; } = 15;
    public double RangeMetres { get; init; } = 1000;
    public double BodyRangeMetres { get; init; } = 20_000;
    public double HoldSpeed { get; init; } = 60;
    public double ObjectCooldownHours { get; init; } = 24;
    /// <summary>
    /// An init that supplies its own dictionary replaces these entries rather than merging with
    /// them; UnitsOf covers any grade it leaves out.
    /// </summary>
    public Dictionary<string, int> Grades { get; init; } = new()
    { ["C"] = 1, ["B"] = 2, ["A"] = 4 };
    public int[] TierUnits { get; init; } = { 1, 2, 3, 5, 8, 12 };
    public double BaseA { get; init; } = 0.05;
    public double BaseB { get; init; } = 0.35;
    public double CellA { get; init; } = 0.05;
    public double UncappedB { get; init; } = 0.45;
    public double FirstOfKind { get; init; } = 3;
    public double GradeLossHours { get; init; } = 48;
    public double ColdFactor { get; init; } = 10;
    public double DataUnitTonnes { get; init; } = 0.01;
    public double BenchMinutes { get; init; } = 6;
    public double BenchRentPerHour { get; init; } = 150;
    public double BenchSkilledCut { get; init; } = 0.2;
    public int BenchMaxBatch { get; init; } = 50;
    public double[] FieldLabSpeed { get; init; } = { 0.0, 0.5, 1.0, 1.0 };
    public int[] FieldLabSlots { get; init; } = { 0, 1, 1, 2 };
    public int[] CaseSlots { get; init; } = { 0, 0, 4, 8 };
    public int PocketCaseSlots { get; init; } = 2;
    /// <summary>
    /// Empty by default, so CapUnits returns its fallback for every class until entries are
    /// supplied.
    /// </summary>
    public Dictionary<string, double> DailyCapUnits { get; init; } = new();
    public Dictionary<string, double> FirstOfKindDailyCapUnits { get; init; } = new();
    public double BrokeringFirstBonus { get; init; } = 0.1;
    /// <summary>Samples per error-rung.</summary>
    public int[] JobSamples { get; init; } = { 2, 5 };
    /// <summary>Solo job SP cap (math-coupled).</summary>
    public int JobScienceCap { get; init; } = 1;
    public double XpSampleShare { get; init; } = 0.03;
    public double XpFirstSampleShare { get; init; } = 0.09;
    public double XpAnalysisShare { get; init; } = 0.02;
    public double XpFirstSaleShare { get; init; } = 0.10;

    /// <summary>
    /// Keys on the grade's enum name; a missing key falls back to A=4, B=2 and anything else 1, so
    /// with Grades = {"A": 5}, grade B yields 2.
    /// </summary>
    public int UnitsOf(SampleGrade g) =>
        Grades.GetValueOrDefault(g.ToString(), g == SampleGrade.A ? 4 : g == SampleGrade.B ? 2 : 1);

    /// <summary>
    /// With both maps empty, a first-of-kind cap is 30 units and any other cap is 60.
    /// </summary>
    public double CapUnits(MarketClass cls, bool first) =>
        (first ? FirstOfKindDailyCapUnits : DailyCapUnits)
            .GetValueOrDefault(cls.ToString(), first ? 30 : 60);
}
