namespace So.Contracts;


/// <summary>
/// Say something to a chat channel. To is a character name for a DIRECT line and unused
/// otherwise ("" on the wire).
/// </summary>
[Message(70)]
public sealed record ChatSay
{
    [Field(order: 1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// Text is capped at 200, the same cap as ChatLine.Text, so any accepted line fits the
    /// delivered record.
    /// </summary>
    [Field(order: 2, MaxLength = 200)]
    public string Text { get; init; } = "";

    [Field(order: 3)]
    public ChatChannel Channel { get; init; }

    // The DIRECT target's name; empty for every other channel.
    [Field(order: 4, MaxLength = 32)]
    public string To { get; init; } = "";
}

/// <summary>
/// One delivered line. LineId is the server-minted line id the REDACT addressing rides on.
/// </summary>
[Message(71)]
public sealed record ChatLine
{
    [Field(order: 1)]
    public ChatKind Kind { get; init; }

    /// <summary>
    /// Sender shares the 32 cap with ChatSay.To and Recipient, so any name that can be sent can be
    /// addressed.
    /// </summary>
    [Field(order: 2, MaxLength = 32)]
    public string Sender { get; init; } = "";

    [Field(order: 3, MaxLength = 200)]
    public string Text { get; init; } = "";

    [Field(order: 4)]
    public long ServerTick { get; init; }

    // The sending ship's id; 0 where there is none.
    [Field(order: 5)]
    public uint SenderShipId { get; init; }

    // DIRECT recipient's name; empty otherwise.
    [Field(order: 6, MaxLength = 32)]
    public string Recipient { get; init; } = "";

    /// <summary>
    /// ChatRedact.LineIds uses these ids to name which lines to strip.
    /// </summary>
    [Field(order: 7)]
    public long LineId { get; init; }
}

/// <summary>
/// "Delete these messages" request: the chosen lines are stripped from this character's
/// session log and this session's push buffer only. Best-effort, not a guaranteed
/// deletion of already-recorded server state.
/// </summary>
[Message(74)]
public sealed record ChatRedact
{
    /// <summary>
    /// One redact request names at most 300 lines.
    /// </summary>
    [Field(order: 1, MaxLength = 300)]
    public long[] LineIds { get; init; } = [];
}

/// <summary>
/// The chat-name directory: the names of every character sharing a system with the
/// pilot's ship.
/// </summary>
[Message(72)]
public sealed record Roster
{
    /// <summary>
    /// A roster carries at most 1000 pilots.
    /// </summary>
    [Field(order: 1, MaxLength = 1000)]
    public RosterEntry[] Pilots { get; init; } = [];
}
