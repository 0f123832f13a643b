/*
 * Declares immutable message records, each tagged with a distinct message number from 934 to 941,
 * whose properties carry field numbers starting at 1 within each record. String and array
 * properties default to empty values rather than null, and most of them carry a MaxLength
 * argument. Several records nest others, such as PlaceName inside PlaceNames and AlienTransmission
 * inside TransmissionLog.
 */
using System;

namespace So.Contracts;

/// <summary>
/// The record has no properties, so the message number is its only content.
/// </summary>
[Message(934)]
public sealed record LanguageQuery();

[Message(935)]
public sealed record PlaceName
{
    [Field(1)]
    public uint BodyId { get; init; }

    [Field(2, MaxLength = 64)]
    public string Nickname { get; init; } = "";

    /// <summary>
    /// This property is nullable, so a PlaceName may be built without it, unlike Text in
    /// AlienTransmission.
    /// </summary>
    [Field(3)]
    public AlienText? Native { get; init; }
}

[Message(936)]
public sealed record PlaceNames
{
    [Field(1)]
    public uint SystemId { get; init; }

    [Field(2, MaxLength = 64)]
    public PlaceName[] Names { get; init; } = Array.Empty<PlaceName>();

    [Field(3, MaxLength = 12)]
    public NameLayer[] Layers { get; init; } = Array.Empty<NameLayer>();

    [Field(4, MaxLength = 200)]
    public string Why { get; init; } = "";
}

[Message(937)]
public sealed record AlienTransmission
{
    [Field(1)]
    public uint TransmissionId { get; init; }

    [Field(2)]
    public uint SystemId { get; init; }

    [Field(3)]
    public AlienIntent Intent { get; init; }

    /// <summary>
    /// The null! initializer only silences the nullable warning, so the property stays null unless
    /// a value is set in the initializer.
    /// </summary>
    [Field(4)]
    public AlienText Text { get; init; } = null!;

    [Field(5)]
    public long ServerTimeMs { get; init; }

    [Field(6)]
    public bool CanReply { get; init; }

    [Field(7)]
    public bool Replied { get; init; }

    [Field(8)]
    public bool Studied { get; init; }

    [Field(9, MaxLength = 12)]
    public HailActionCode[] Actions { get; init; } = Array.Empty<HailActionCode>();

    [Field(10)]
    public long PassagePrice { get; init; }
}

[Message(938)]
public sealed record TransmissionLog
{
    [Field(1, MaxLength = 64)]
    public AlienTransmission[] Lines { get; init; } = Array.Empty<AlienTransmission>();
}

[Message(939)]
public sealed record HailReply
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public uint TransmissionId { get; init; }

    [Field(3)]
    public HailActionCode Action { get; init; }
}

[Message(940)]
public sealed record StudyText
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public uint TransmissionId { get; init; }
}

[Message(941)]
public sealed record ComprehensionGain
{
    [Field(1)]
    public uint Language { get; init; }

    [Field(2)]
    public ComprehensionSource Source { get; init; }

    [Field(3)]
    public double Points { get; init; }

    [Field(4)]
    public double Effective { get; init; }

    [Field(5)]
    public ComprehensionBand Band { get; init; }

    [Field(6)]
    public bool BandUp { get; init; }

    [Field(7)]
    public long Balance { get; init; }
}
