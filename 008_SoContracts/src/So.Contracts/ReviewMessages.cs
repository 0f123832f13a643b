using System;

namespace So.Contracts;

/// <summary>The codex view. Counts come as plain ints, followed by the cards.</summary>
[Message(5601)]
public sealed record CodexView
{
    [Field(1)] public int SystemsVisited { get; init; }
    [Field(2)] public int SystemsCharted { get; init; }
    [Field(3)] public int PhenomenaSeen { get; init; }
    [Field(4)] public int PhenomenaScanned { get; init; }
    [Field(5)] public int PhenomenaUnderstood { get; init; }
    [Field(6)] public int SitesFound { get; init; }
    [Field(7)] public int SitesSearched { get; init; }
    [Field(8)] public int SitesRead { get; init; }
    [Field(9)] public int LanguagesHeard { get; init; }
    [Field(10)] public int LanguagesNamed { get; init; }
    [Field(11)] public int LanguagesUnderstood { get; init; }
    [Field(12)] public int MysteriesMet { get; init; }
    [Field(13)] public int MysteriesSolved { get; init; }
    [Field(14)] public int HuntsOpen { get; init; }
    [Field(15)] public int HuntsSolved { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a view built without cards holds no null. MaxLength limits
    /// the list to 40 cards.
    /// </summary>
    [Field(16, MaxLength = 40)] public CodexCardInfo[] Cards { get; init; } = [];

    /// <summary>The current chapter.</summary>
    [Field(17)] public int Chapter { get; init; }
    /// <summary>Unix time the chapter ends.</summary>
    [Field(18)] public long ChapterEndsUnixSeconds { get; init; }
}

/// <summary>A placed dead mark: two template words, when it was placed, and whether it is yours.</summary>
[Message(5603)]
public sealed record DeadMarkInfo
{
    [Field(1)] public long Id { get; init; }
    [Field(2)] public double X { get; init; }
    [Field(3)] public double Y { get; init; }
    [Field(4)] public int Template1 { get; init; }
    [Field(5)] public int Word1 { get; init; }
    [Field(6)] public int Conj { get; init; }
    [Field(7)] public int Template2 { get; init; }
    [Field(8)] public int Word2 { get; init; }
    /// <summary>
    /// Kept as long because Unix seconds outgrow a 32-bit int.
    /// </summary>
    [Field(9)] public long PlacedUnixSeconds { get; init; }
    [Field(10)] public bool Yours { get; init; }
}

/// <summary>Every mark left in one system.</summary>
[Message(5604)]
public sealed record DeadMarksView
{
    [Field(1)] public uint SystemId { get; init; }
    /// <summary>
    /// Same empty-array default as the codex cards. MaxLength limits one system to 16 marks.
    /// </summary>
    [Field(2, MaxLength = 16)] public DeadMarkInfo[] Marks { get; init; } = [];
}

/// <summary>Place a dead mark. The words are template indices.</summary>
[Message(5605)]
public sealed record PlaceDeadMark
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Carries the same five template, word and Conj fields as DeadMarkInfo, without the id,
    /// position, time or ownership flag.
    /// </summary>
    [Field(2)] public int Template1 { get; init; }
    [Field(3)] public int Word1 { get; init; }
    [Field(4)] public int Conj { get; init; }
    [Field(5)] public int Template2 { get; init; }
    [Field(6)] public int Word2 { get; init; }
}
