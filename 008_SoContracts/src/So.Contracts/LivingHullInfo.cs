namespace So.Contracts;

/// <summary>
/// One body's living hull.
/// </summary>
[Message(6607)]
public sealed record LivingHullInfo
{
    /// <summary>
    /// SetsRequiredMembers lets callers write `new LivingHullInfo()` without setting every required
    /// member; any member left unset keeps its default.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers] public LivingHullInfo() { }

    [Field(1)]
    public required bool Organic { get; init; }

    /// <summary>The remaining incubation, in minutes.</summary>
    [Field(2)]
    public required double Minutes { get; init; }

    [Field(3)]
    public required int Maturity { get; init; }

    [Field(4)]
    public required bool MaturityShown { get; init; }

    [Field(5)]
    public required int Slots { get; init; }

    /// <summary>The biohacks already added.</summary>
    [Field(6, MaxLength = 4)]
    public required string[] Biohacks { get; init; } = [];

    /// <summary>
    /// Scars may hold up to 64 entries, far more than the 4 allowed for Biohacks.
    /// </summary>
    [Field(7, MaxLength = 64)]
    public required string[] Scars { get; init; } = [];

    [Field(8)]
    public required bool ScarsShown { get; init; }

    /// <summary>Whether the grafting room's at this port.</summary>
    [Field(9)]
    public required bool GraftHere { get; init; }

    [Field(10)]
    public required bool Basin { get; init; }
}
