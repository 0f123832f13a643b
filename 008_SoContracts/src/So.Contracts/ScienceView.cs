using System;

namespace So.Contracts;

/// <summary>
/// Record equality compares the array members by reference, so two views with equal array contents
/// still differ unless they share the same array instances. The string and array defaults are empty
/// rather than null.
/// </summary>
[Message(6605u)]
public sealed record ScienceView
{
    [Field(1)] public bool BenchHere { get; init; }    // the spec is aboard this hull
    [Field(2, MaxLength = 16)] public string ScienceKind { get; init; } = "";
    [Field(3)] public bool TakesLiving { get; init; }  // Bioprospecting
    [Field(4, MaxLength = 4)] public BenchJobInfo[] Benches { get; init; } = [];
    [Field(5, MaxLength = 256)] public string[] Catalogue { get; init; } = []; // what this bench can reach
    [Field(6, MaxLength = 256)] public string[] Sampled { get; init; } = [];   // this body's kinds in hand
    [Field(7)] public int FieldLab { get; init; }       // manned field-lab specimens in stock
    [Field(8)] public int FieldLabSlots { get; init; }
    [Field(9)] public double ColdTonnes { get; init; }
    [Field(10)] public int CaseSlots { get; init; }
    [Field(11)] public long ServerTimeMs { get; init; }
    /// <summary>The jobs' driving samples, by id — the job view has only the counts.</summary>
    [Field(12, MaxLength = 64)] public SampleLotInfo[] Samples { get; init; } = [];
    [Field(13)] public double RentPerHour { get; init; }    // the aboard spec's Science.Rate
    [Field(14)] public ScienceStationInfo Station { get; init; } = new(); // fleet-wide, not this hull
    [Field(15)] public LivingHullInfo Living { get; init; } = new();      // THIS hull's living compartment
    [Field(16, MaxLength = 8)] public string[] Contamination { get; init; } = []; // fresh contaminated kind ids
    [Field(17)] public long PurgeEndsMs { get; init; }       // the thaw clock (0 = purged)
    [Field(18)] public int SpecimenPlaces { get; init; }      // specimen slots
    [Field(19, MaxLength = 8)] public string[] Canisters { get; init; } = []; // sealed single cases
}

/// <summary>
/// Every member is a value type, so record equality compares each one by value, unlike
/// ScienceView's arrays.
/// </summary>
[Message(6609u)]
public sealed record BlightStatus
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    [Field(4)] public BlightOutcomeCode Outcome { get; init; }
    [Field(5)] public long EndTick { get; init; }
    [Field(6)] public double Cut { get; init; }
    [Field(7)] public double Hours { get; init; }
    [Field(8)] public bool Flagged { get; init; }
}
