namespace So.Contracts;

/// <summary>UI-063: authoritative herd events. `Returned` when the herd crosses
/// west over the texture boundary, `Skittish` when something alien landed
/// in view.</summary>
[Message(952)]
public sealed record GrazerNotice
{
    /// <summary>
    /// Code decides how to read the rest: only Returned gives Tonnes a meaning, so check Code
    /// before using it.
    /// </summary>
    [Field(1)] public Contracts.GrazerNoticeCode Code { get; init; }
    /// <summary>Pastured biomass at the crossing tick — a real observation,
    /// not an estimate. Meaningful for `Returned` only.</summary>
    [Field(2)] public double Tonnes { get; init; }
}
