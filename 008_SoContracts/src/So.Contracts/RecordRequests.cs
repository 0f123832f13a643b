using System;

namespace So.Contracts;

[Message(5102)]
public sealed record RecordEntryInfo
{
    [Field(1)] public RecordKindCode Kind { get; init; }
    [Field(2, MaxLength = 96)] public string Subject { get; init; } = "";
    [Field(3, MaxLength = 64)] public string Pilot { get; init; } = "";
    /// <summary>
    /// This is in Unix seconds, unlike the millisecond fields in the job messages.
    /// </summary>
    [Field(4)] public long AtUnixSeconds { get; init; }
    [Field(5)] public int Count { get; init; }
    [Field(6)] public int YourNumber { get; init; }
    [Field(7)] public long Score { get; init; }
}
[Message(5100)]
public sealed record RecordsQuery
{
    [Field(1)] public Guid CommandId { get; init; }
}

[Message(5101)]
public sealed record RecordsView
{
    /// <summary>
    /// At most 200 entries. Defaults to an empty array, not null.
    /// </summary>
    [Field(1, MaxLength = 200)] public RecordEntryInfo[] Entries { get; init; } = Array.Empty<RecordEntryInfo>();
    /// The standing chapter (0 = none) and its end moment in Unix
    /// seconds, 0 if none — the client counts this down toward the
    /// server's scored rollover instead of guessing.
    [Field(2)] public int Chapter { get; init; }
    [Field(3)] public long ChapterEndsUnixSeconds { get; init; }
    [Field(4)] public int Grade { get; init; }
    [Field(5)] public double Points { get; init; }
    [Field(6)] public int Kills { get; init; }
    [Field(7)] public int Captures { get; init; }
}


/// <summary>
/// PlayerKind relies on the declared order of ReportKindCode. Only kinds from ChatLine to Conduct
/// inclusive count, so a new player kind has to be declared inside that range.
/// </summary>
public static class ReportRules
{
    public const int MaxNote = 300;
    public const int PerHour = 10;
    public const double NewAccountHours = 3;

    /// Kinds a CLIENT may file — world kinds come server-witnessed and
    /// never arrive over this wire.
    public static bool PlayerKind(ReportKindCode k) =>
        k >= ReportKindCode.ChatLine && k <= ReportKindCode.Conduct;
}
