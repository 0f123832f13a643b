using System;

namespace So.Contracts;

/// <summary>Event 2800 — a jump was witnessed; <see cref="WakeOnly"/> marks an entry that only
/// keeps the wake's last-known fix.</summary>
[Message(2800u)]
public sealed record JumpWitnessed
{
    [Field(1)] public uint TraceId { get; init; }
    [Field(2, MaxLength = 64)] public string ShipName { get; init; } = "";
    [Field(3)] public double X { get; init; }
    [Field(4)] public double Y { get; init; }
    [Field(5)] public long ExpiresTick { get; init; }
    /// <summary>Whether the jump's <c>ShipOperation.Traceable</c> was set.</summary>
    [Field(6)] public bool Traceable { get; init; }
    /// <summary>
    /// Unlike the name, HullClass is capped at 32 characters.
    /// </summary>
    [Field(7, MaxLength = 32)] public string HullClass { get; init; } = "";
    [Field(8)] public bool WakeOnly { get; init; }
}

/// <summary>Command 2801 — name an observed wake for tracking.</summary>
[Message(2801u)]
public sealed record TrackJump
{
    [Field(1)] public System.Guid CommandId { get; init; }
    [Field(2)] public uint TraceId { get; init; }
}

/// <summary>Event 2802 — the tracking result: <c>Outcome</c> tells whether the quarry was
/// cornered or escaped, <c>Legs</c> lists the systems of the followed legs.</summary>
[Message(2802u)]
public sealed record JumpTrackStatus
{
    [Field(1)] public System.Guid CommandId { get; init; }
    [Field(2)] public uint TraceId { get; init; }
    [Field(3)] public TrackOutcomeCode Outcome { get; init; }
    /// <summary>
    /// This uses the same 64-character cap as JumpWitnessed.ShipName, so a witnessed name fits here
    /// unchanged.
    /// </summary>
    [Field(4, MaxLength = 64)] public string ShipName { get; init; } = "";
    /// <summary>
    /// MaxLength allows at most three legs, and the empty-array default means an unset list reads
    /// as empty, never null.
    /// </summary>
    [Field(5, MaxLength = 3)] public uint[] Legs { get; init; } = System.Array.Empty<uint>();
    [Field(6)] public long EndTick { get; init; }
}

/// <summary>Event 2803 — feedback on a track request.</summary>
[Message(2803u)]
public sealed record TrackNotice
{
    [Field(1)] public TrackNoticeCode Code { get; init; }
}
