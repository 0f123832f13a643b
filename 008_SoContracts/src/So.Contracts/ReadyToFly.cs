using System;

namespace So.Contracts;

/// <summary>
/// One Science lab — its level and when its research timer runs out.
/// </summary>
[Message(1450)]
public sealed record LabInfo
{
    /// <summary>
    /// SystemId and BodyId together place the lab, as in StorageSite.
    /// </summary>
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    [Field(3)] public int Level { get; init; }
    /// <summary>`0` = idle. Otherwise the time the research finishes.</summary>
    [Field(4)] public long ReadyAtMs { get; init; }
}

/// <summary>
/// Queue a Science lab here.
/// </summary>
[Message(1451)]
public sealed record BuildLab
{
    [Field(1)] public Guid CommandId { get; init; }
}

/// <summary>
/// One requirement row of a hull's readiness, already collapsed to have /
/// need. Sent as enum + numbers rather than a pre-rendered string.
/// </summary>
[Message(1452)]
public sealed record ReadyRowInfo
{
    /// <summary>
    /// Kind selects which pair is filled in: Skill and Rank, or Family and Tier.
    /// </summary>
    [Field(1)] public ReadyRowCode Kind { get; init; }
    /// <summary>Whether this requirement is fulfilled.</summary>
    [Field(2)] public bool Met { get; init; }
    /// <summary>Kind == Skill.</summary>
    [Field(3, MaxLength = 64)] public string Skill { get; init; } = "";
    /// <summary>Kind == Skill.</summary>
    [Field(4)] public int Rank { get; init; }
    /// <summary>Kind == Hull.</summary>
    [Field(5)] public HullFamilyCode Family { get; init; }
    /// <summary>Kind == Hull.</summary>
    [Field(6)] public int Tier { get; init; }
    /// <summary>
    /// Have and Need apply to every kind, unlike the fields above. Met is sent as its own flag, so
    /// the screen reads it rather than comparing these two.
    /// </summary>
    [Field(7)] public long Have { get; init; }
    [Field(8)] public long Need { get; init; }
    [Field(9, MaxLength = 32)] public string Faction { get; init; } = "";
}

/// <summary>Asks whether the given hull is ready to fly.</summary>
[Message(1453)]
public sealed record ReadyToFlyQuery
{
    /// <summary>A caller-chosen ID so the reply can be matched to this ask.</summary>
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// At most 64, the same cap as the echoed HullId in ReadyToFlyView, so any accepted ID fits the
    /// reply.
    /// </summary>
    [Field(2, MaxLength = 64)] public string HullId { get; init; } = "";
}

/// <summary>
/// The shipyard screen's gating line, already evaluated — `Ready` is the
/// single flag the screen may trust.
/// </summary>
[Message(1454)]
public sealed record ReadyToFlyView
{
    /// <summary>Echo of the request so the screen can match it.</summary>
    [Field(1, MaxLength = 64)] public string HullId { get; init; } = "";
    /// <summary>Requirement rows, at most 12.</summary>
    [Field(2, MaxLength = 12)] public ReadyRowInfo[] Rows { get; init; } = [];
    /// <summary>The verdict.</summary>
    [Field(3)] public bool Ready { get; init; }
}

/// <summary>Board an idle ship.</summary>
[Message(1455)]
public sealed record TakeCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint FleetId { get; init; }
}
