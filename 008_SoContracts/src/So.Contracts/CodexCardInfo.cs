/*
 * Declares message 5602, an immutable record whose eight numbered fields carry one codex card's
 * data.
 */
namespace So.Contracts;

/// <summary>Out, one codex card: kind, key, words, vars, leg, time and system.</summary>
[Message(5602u)]
public sealed record CodexCardInfo
{
    [Field(1)]
    public CodexCardCode Kind { get; init; }

    /// <summary>
    /// Key, Words and Vars start empty rather than null, so a card built without setting them still
    /// has values.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public string Key { get; init; } = "";

    [Field(3, MaxLength = 48)]
    public string Words { get; init; } = "";

    [Field(4, MaxLength = 16)]
    public string[] Vars { get; init; } = [];

    [Field(5)]
    public int Leg { get; init; }

    [Field(6)]
    public int Legs { get; init; }

    [Field(7)]
    public long AtUnixSeconds { get; init; }

    [Field(8)]
    public uint System { get; init; }
}
