using System;

namespace So.Contracts;

/// <summary>
/// 1549: the claim buoys in one system — one entry per claimant.
/// </summary>
[Message(1549)]
public sealed record ClaimBuoys
{
    [Field(1)] public uint SystemId { get; init; }

    /// <summary>
    /// X, Y and Claimant are parallel, so entry i of each describes one buoy. The three arrays must
    /// match in length, and each is capped at 16 entries.
    /// </summary>
    [Field(2, MaxLength = 16)] public double[] X { get; init; } = Array.Empty<double>();
    [Field(3, MaxLength = 16)] public double[] Y { get; init; } = Array.Empty<double>();

    /// <summary>Parallel to X/Y, the claimant at that spot.</summary>
    [Field(4, MaxLength = 16)] public string[] Claimant { get; init; } = Array.Empty<string>();

    [Field(5, MaxLength = 48)] public string Ore { get; init; } = "";
}
