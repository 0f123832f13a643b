/*
 * Defines two immutable message records tagged with the ids 2202 and 2203: CivWorldInfo describes
 * one world with flags, counters, names and timings, and CivView groups an array of those records
 * under one SystemId. Each property carries a Field number, running 1 to 36 and 1 to 2 without
 * gaps, and the string and array properties also carry a MaxLength. Properties are init-only, so
 * values are set in an object initializer or copied into a new instance with a with expression.
 */
using System;

namespace So.Contracts;

[Message(2202u)]
public sealed record CivWorldInfo
{
    [Field(01)] public uint        SiteId          { get; init; }
    [Field(02)] public uint        SystemId        { get; init; }
    [Field(03)] public uint        BodyId          { get; init; }
    /// <summary>
    /// Text properties start as "", so an instance built without setting them holds an empty string
    /// rather than null.
    /// </summary>
    [Field(04, MaxLength = 64)] public string  BodyName        { get; init; } = "";
    [Field(05, MaxLength = 64)] public string  People          { get; init; } = "";
    [Field(06)] public CivStageCode Stage           { get; init; }
    [Field(07, MaxLength = 64)] public string  StageName       { get; init; } = "";
    [Field(08, MaxLength = 64)] public string  Markers         { get; init; } = "";
    [Field(09)] public bool        Observed        { get; init; }
    [Field(10)] public double      Progress        { get; init; }
    [Field(11)] public bool        Receptive       { get; init; }
    /// <summary>
    /// When Needs is left unset it holds the shared empty array from Array.Empty, not null.
    /// </summary>
    [Field(12, MaxLength = 8)] public string[] Needs           { get; init; } = Array.Empty<string>();
    [Field(13)] public double      Prosperity      { get; init; }
    [Field(14)] public int         Patrons         { get; init; }
    [Field(15)] public int         PatronPlaces    { get; init; }
    [Field(16)] public bool        YouPatron       { get; init; }
    [Field(17)] public bool        YouDonated      { get; init; }
    [Field(18)] public double      LapseDays       { get; init; }
    [Field(19)] public double      GiftInSeconds   { get; init; }
    [Field(20, MaxLength = 32)] public string  Ruler           { get; init; } = "";
    [Field(21)] public bool        YouRule         { get; init; }
    [Field(22)] public bool        Frozen          { get; init; }
    [Field(23)] public double      Tribute         { get; init; }
    [Field(24, MaxLength = 48)] public string  TributeItem     { get; init; } = "";
    [Field(25)] public int         TechOwed        { get; init; }
    [Field(26)] public bool        YouHoldBase     { get; init; }
    [Field(27)] public bool        KillOnSight     { get; init; }
    [Field(28)] public bool        YouLiberating   { get; init; }
    [Field(29)] public bool        Absorbed        { get; init; }
    [Field(30)] public int         Liberations     { get; init; }
    [Field(31)] public double      ObserveInSeconds { get; init; }
    [Field(32)] public bool        Awakened        { get; init; }
    [Field(33)] public bool        YouLiberator    { get; init; }
    [Field(34)] public double      InteractInSeconds { get; init; }
    [Field(35)] public int         OwnDefences     { get; init; }
    [Field(36)] public double      Discount        { get; init; }
}

[Message(2203u)]
public sealed record CivView
{
    [Field(01)] public uint SystemId { get; init; }
    /// <summary>
    /// Worlds nests CivWorldInfo records and likewise starts as an empty array when unset.
    /// </summary>
    [Field(02, MaxLength = 32)] public CivWorldInfo[] Worlds { get; init; } = Array.Empty<CivWorldInfo>();
}
