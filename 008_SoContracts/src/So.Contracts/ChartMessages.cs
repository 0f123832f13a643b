/*
 * A command record, 6650, picks its action by code and carries target ids, while an entry record,
 * 6651, describes one entry.
 */
namespace So.Contracts;

[Message(6650)]
public sealed record ChartCommand
{
    /// <summary>
    /// Left unset, this is Guid.Empty, as are ChartId and EntryId.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }


    [Field(2)]
    public ChartCommandCode Kind { get; init; }


    [Field(3)]
    public uint SiteId { get; init; }

    [Field(4)]
    public Guid ChartId { get; init; }

    [Field(5)]
    public Guid EntryId { get; init; }

    [Field(6)]
    public bool Confirm { get; init; }

    [Field(7)]
    public ChartKindCode Chart { get; init; }

    [Field(8)]
    public uint SystemId { get; init; }
}

[Message(6651)]
public sealed record ChartEntryInfo
{
    [Field(1)]
    public Guid EntryId { get; init; }

    [Field(2)]
    public HiddenKindCode Kind { get; init; }

    /// <summary>
    /// Limited to 32 by its attribute; empty rather than null when unset.
    /// </summary>
    [Field(3, MaxLength = 32)]
    public string Filer { get; init; } = "";

    [Field(4)]
    public bool Mine { get; init; }

    [Field(5)]
    public long Price { get; init; }

    [Field(6)]
    public uint AgeSeconds { get; init; }

    [Field(7)]
    public bool Throat { get; init; }

    [Field(8)]
    public bool Sealed { get; init; }

    /// <summary>
    /// Signed, unlike AgeSeconds, so it can hold values below zero.
    /// </summary>
    [Field(9)]
    public long SecondsLeft { get; init; }

    [Field(10)]
    public ChartKindCode Chart { get; init; }

    [Field(11)]
    public uint SystemId { get; init; }

    [Field(12)]
    public int Edges { get; init; }

    [Field(13)]
    public uint OtherSystemId { get; init; }
}
