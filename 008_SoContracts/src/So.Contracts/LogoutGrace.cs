using System;

namespace So.Contracts;

/// <summary>The logout grace verdict, server-sent: one verdict per logout/rejoin.
/// <see cref="Stays"/> true = your fleet stays behind and stands guard until
/// <see cref="CalmAtTick"/>. <see cref="Disabled"/> true = a disabled member stays instead.
/// <see cref="Rejoined"/> true = a server-side rejoin.</summary>
[Message(3700u)]
public sealed record LogoutStatus
{
    /// <summary>
    /// When true, CalmAtTick gives the absolute tick the guard ends.
    /// </summary>
    [Field(1)] public bool Stays { get; init; }
    /// <remarks>Default 0: a plain <c>new LogoutStatus()</c> means "nothing owes a calm tell".</remarks>
    [Field(2)] public long CalmAtTick { get; init; }
    [Field(3)] public bool Disabled { get; init; }
    [Field(4)] public bool Rejoined { get; init; }
}

/// <summary>Arrival protection, server-sent: <see cref="UntilTick"/> is the absolute tick at which
/// the protection ends.</summary>
[Message(3701u)]
public sealed record ArrivalProtection
{
    /// <remarks>Default 0: a plain <c>new ArrivalProtection()</c> means "already over".</remarks>
    [Field(1)] public long UntilTick { get; init; }
}

/// <summary>Voice: one run of alien-language speech — the run's kind and its text; <c>Glyphs</c>
/// (OPTIONAL, empty = none) holds the run's glyph ids, one per code point; <c>Fresh</c> is a flag
/// carried with the run.</summary>
[Message(930u)]
public sealed record AlienRun
{
    [Field(1)] public AlienRunKind Kind { get; init; }
    [Field(2, MaxLength = 64)] public string Text { get; init; } = "";
    /// <summary>
    /// Each glyph id is one byte, so ids run 0 to 255; the array holds at most 32 ids, and an empty
    /// array means the run has no glyphs.
    /// </summary>
    [Field(3, MaxLength = 32)] public byte[] Glyphs { get; init; } = Array.Empty<byte>();
    [Field(4)] public bool Fresh { get; init; }
}

/// <summary>Voice: a message in alien language — the language id and the runs
/// (<see cref="AlienRun"/>).</summary>
[Message(931u)]
public sealed record AlienText
{
    /// <summary>
    /// A shared default with language 0 and no runs; a with-expression on it yields a new record
    /// and leaves this one as it is.
    /// </summary>
    public static readonly AlienText Unknown = new();
    [Field(1)] public uint Language { get; init; }
    /// <summary>
    /// At most 96 runs per message.
    /// </summary>
    [Field(2, MaxLength = 96)] public AlienRun[] Runs { get; init; } = Array.Empty<AlienRun>();
}
