/*
 * Declares message 2206, an immutable record of seven numbered fields giving one site's rummage
 * state, tied to its command identifier and site number.
 */
namespace So.Contracts;

/// <summary>Out, full rummage state: label, cache, remaining, every found row.</summary>
[Message(2206u)]
public sealed record RuinResult
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public uint SiteId { get; init; }

    [Field(3, MaxLength = 64)]
    public string Label { get; init; } = "";

    /// <summary>
    /// Found and Lines start as empty arrays, not null.
    /// </summary>
    [Field(4, MaxLength = 8)]
    public CargoLine[] Found { get; init; } = [];

    [Field(5)]
    public bool Cache { get; init; }

    [Field(6)]
    public double Left { get; init; }

    [Field(7, MaxLength = 4)]
    public string[] Lines { get; init; } = [];
}
