
namespace So.Contracts;

/// <summary>
/// The protocol's server→client voice (271.2, messageIdBands: 1500s notices).
/// Kind rides as an enum and the client localizes from it. ServerTick makes
/// the match log time-co-sited and keeps the record non-empty: an empty
/// record raises a false unknown_message_id.
/// </summary>
[Message(1563)]
public sealed record ServerNotice
{
    [Field(1)] public ServerNoticeCode Kind { get; init; }
    /// <summary>
    /// Uses the same ChatText.MaxLength cap as chat text.
    /// </summary>
    [Field(2, MaxLength = ChatText.MaxLength)] public string Text { get; init; } = "";
    [Field(3)] public long ServerTick { get; init; }
}
