/*
 * Declares the records exchanged for jobs and cargo. AcceptJob, CompleteJob and AbandonJob each
 * carry a CommandId and a JobId. JobResult carries a CommandId and JobId with an outcome, credits,
 * xp and balance. ActiveJobs lists JobInfo and StoryLineInfo entries, and ShipCargo names up to
 * three destinations. Each record has a Message number, each property a Field number, and strings
 * and arrays a MaxLength.
 */
using System;

namespace So.Contracts;

[Message(537)]
public sealed record AcceptJob
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string JobId { get; init; } = "";
    [Field(3)] public bool ForParty { get; init; }
}

/// <summary>Client request: hand in your accepted task. Rewards arrive in JobResult.</summary>
[Message(538)]
public sealed record CompleteJob
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string JobId { get; init; } = "";
}

[Message(539)]
public sealed record AbandonJob
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string JobId { get; init; } = "";
}

/// <summary>Server event: the player's jobs and story-line roster.</summary>
[Message(540)]
public sealed record ActiveJobs
{
    /// <summary>
    /// Both arrays start empty rather than null, so readers can iterate without null checks. The
    /// declared MaxLength caps are 64 jobs and 48 story lines.
    /// </summary>
    [Field(1, MaxLength = 64)] public JobInfo[] Jobs { get; init; } = Array.Empty<JobInfo>();
    [Field(2, MaxLength = 48)] public StoryLineInfo[] Stories { get; init; } = Array.Empty<StoryLineInfo>();
}

/// <summary>Wire form of a story-line chain's state.</summary>
[Message(1572)]
public sealed record StoryLineInfo
{
    /// <summary>
    /// Like the other string properties here, it defaults to "", so a record built without it never
    /// holds null.
    /// </summary>
    [Field(1, MaxLength = 64)] public string Line { get; init; } = "";
    [Field(2)] public int Done { get; init; }
    [Field(3)] public StoryLineStateCode State { get; init; }
    [Field(4)] public bool Main { get; init; }
    /// <summary>Unix seconds, UTC. 0 = was never set aside.</summary>
    [Field(5)] public long SetAsideUnixSeconds { get; init; }
}

[Message(541)]
public sealed record JobResult
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string JobId { get; init; } = "";
    [Field(3)] public JobStatusCode Outcome { get; init; }
    [Field(4)] public long Credits { get; init; }
    [Field(5)] public double Xp { get; init; }
    [Field(6)] public long Balance { get; init; }
}

[Message(542)]
public sealed record ShipCargo
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(3)] public double Quantity { get; init; }
    [Field(4)] public uint ToSystem { get; init; }
    [Field(5)] public uint ToBody { get; init; }
    [Field(6)] public bool Exposed { get; init; }
    /// <summary>
    /// The More arrays pair up by index with MoreQuantities, each capped at 2, giving at most three
    /// destinations. For example, MoreToSystems [4,9] with MoreQuantities [1.5,2] adds two legs.
    /// </summary>
    [Field(7, MaxLength = 2)] public uint[] MoreToSystems { get; init; } = Array.Empty<uint>();
    [Field(8, MaxLength = 2)] public uint[] MoreToBodies { get; init; } = Array.Empty<uint>();
    /// <summary>Index-aligned with MoreToSystems/MoreToBodies.</summary>
    [Field(9, MaxLength = 2)] public double[] MoreQuantities { get; init; } = Array.Empty<double>();
}
