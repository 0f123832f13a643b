namespace So.Contracts;

/// <summary>Broadcast when a site first contacts a player and the
/// shell wants to surface a warning overlay — slot degradation,
/// pulse aftermath, etc. System-wide; <see cref="SiteId"/> identifies
/// the origin so the local handler can reason about distance.</summary>
[Message(6649)]
public sealed record ShelterNotice
{
    /// <summary>
    /// Selects how the shell reads Value, so Value has no fixed unit.
    /// </summary>
    [Field(1)] public ShelterNoticeCode Code { get; init; }
    [Field(2)] public uint SiteId { get; init; }
    /// <summary>
    /// System the broadcast covers; SiteId names the origin within it.
    /// </summary>
    [Field(3)] public uint SystemId { get; init; }
    /// <summary>Magnitude for the noticed effect (e.g. penalty +0.3
    /// for a slot degradation). Shell-side interpretation depends on
    /// <see cref="Code"/>.</summary>
    [Field(4)] public double Value { get; init; }
}
