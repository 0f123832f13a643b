namespace So.Contracts;

/// <summary>Server broadcast emitted when a probe scan in
/// <see cref="SystemId"/> reads a signal field. Carries the source
/// identifier and, when present, the lead system the source points
/// to.</summary>
[Message(3950)]
public sealed record SignalReading
{
    /// <summary>Wire id of the star system being scanned.</summary>
    [Field(1)] public uint SystemId { get; init; }
    /// <summary>
    /// The source that the first-scan flag in First is tracked against, per player.
    /// </summary>
    [Field(2)] public SignalSourceCode Source { get; init; }
    /// <summary>Lead destination of the source. <c>0</c> when the
    /// source has no chained reveal.</summary>
    [Field(3)] public uint LeadSystem { get; init; }
    /// <summary>Forward hops from the current scan target to
    /// <see cref="LeadSystem"/>. <c>-1</c> when no lead.</summary>
    [Field(4)] public int LeadJumps { get; init; }
    /// <summary>True on the first scan event for this player + source.</summary>
    [Field(5)] public bool First { get; init; }
}
