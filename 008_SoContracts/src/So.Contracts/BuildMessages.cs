
/*
 * Declares five immutable message records, each tagged with its own Message number from 4306 to
 * 4310 and each carrying a Guid CommandId as Field 1. Properties are init-only, so a message
 * cannot change once built. String and array properties default to empty values rather than null,
 * and each is marked with a MaxLength of 64.
 */
namespace So.Contracts;

[Message(4306)]
public sealed record BuildPreview
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public BuildKindCode Kind { get; init; }
    [Field(3, MaxLength = 64)] public string Job { get; init; } = "";
    [Field(4)] public int Runs { get; init; }
    [Field(5)] public ReasonCode Refused { get; init; }
    [Field(6, MaxLength = 64)] public BuildStepInfo[] Steps { get; init; } = Array.Empty<BuildStepInfo>();
    [Field(7, MaxLength = 64)] public BuildMissingInfo[] Missing { get; init; } = Array.Empty<BuildMissingInfo>();
    [Field(8)] public long Seconds { get; init; }
    [Field(9)] public double MaterialValue { get; init; }
    [Field(10)] public double ExpectedLoss { get; init; }
    [Field(11)] public long BuyCredits { get; init; }
    [Field(12)] public bool AllBuyable { get; init; }
    [Field(13)] public long SlipRent { get; init; }
    [Field(14)] public long Fee { get; init; }
    [Field(15)] public long CommissioningFee { get; init; }
    [Field(16)] public HullFacilityCode Facility { get; init; }
    [Field(17)] public bool AtBerth { get; init; }
}

/// <summary>
/// Shares Kind, Job, Runs and Facility with BuildPreview, but under different Field numbers:
/// Facility is 16 there and 5 here.
/// </summary>
[Message(4307)]
public sealed record PlaceBuildOrder
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public BuildKindCode Kind { get; init; }
    [Field(3, MaxLength = 64)] public string Job { get; init; } = "";
    [Field(4)] public int Runs { get; init; }
    [Field(5)] public HullFacilityCode Facility { get; init; }
    [Field(6)] public bool BuyMissing { get; init; }
    [Field(7)] public int Repeat { get; init; }
    [Field(8)] public bool Reserve { get; init; }
    [Field(9)] public bool Split { get; init; }
    /// <summary>
    /// CargoRecipe defaults to empty, and CargoRuns is a separate count placed right after it.
    /// </summary>
    [Field(10, MaxLength = 64)] public string CargoRecipe { get; init; } = "";
    [Field(11)] public int CargoRuns { get; init; }
}

[Message(4308)]
public sealed record QueueCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public QueueCommandCode Kind { get; init; }
    [Field(3)] public Guid OrderId { get; init; }
}

/// <summary>
/// Holds nothing but its CommandId.
/// </summary>
[Message(4309)]
public sealed record HangarUpgradeCommand
{
    [Field(1)] public Guid CommandId { get; init; }
}

[Message(4310)]
public sealed record BuyHullPattern
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string HullId { get; init; } = "";
}
