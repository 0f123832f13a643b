
/*
 * Message contracts for a pilot's song collection. A collection message carries up to 512 owned
 * entries, each with an id, a Where text and a rotation flag. Unlock and heard messages name a
 * single song, a rotation request switches one song on or off, and a music cue carries a kind and
 * a strength.
 */
namespace So.Contracts;

/// <summary>
/// One track in a pilot's personal collection. InRotation marks
/// whether the track is in rotation.
/// </summary>
[Message(0x1A01 /* 6657 */)]
public sealed record SongOwned
{
    [Field(1, MaxLength = 48)]
    public required string SongId { get; init; } = "";

    [Field(2, MaxLength = 64)]
    public required string Where { get; init; } = "";

    [Field(3)]
    public bool InRotation { get; init; }
}

[Message(0x1A02 /* 6658 */)]
public sealed record SongUnlocked
{
    [Field(1, MaxLength = 48)]
    public required string SongId { get; init; } = "";

    [Field(2, MaxLength = 64)]
    public required string Where { get; init; } = "";
}

[Message(0x1A03 /* 6659 */)]
public sealed record SongCollection
{
    [Field(1, MaxLength = 512)]
    public required SongOwned[] Songs { get; init; } = [];
}

[Message(0x1A1B /* 6683 */)]
public sealed record SongHeard
{
    [Field(1, MaxLength = 48)]
    public required string SongId { get; init; } = "";
}

[Message(0x1A04 /* 6660 */)]
public sealed record SetSongRotation
{
    [Field(1, MaxLength = 48)]
    public required string SongId { get; init; } = "";

    /// <summary>
    /// Unlike InRotation, this flag is required, so every initializer must set On explicitly.
    /// </summary>
    [Field(2)]
    public required bool On { get; init; }
}

[Message(0x60F /* 1551 */)]
public sealed record MusicCue
{
    [Field(1)]
    public required MusicCueKind Kind { get; init; }

    [Field(2)]
    public required int Strength { get; init; }
}
