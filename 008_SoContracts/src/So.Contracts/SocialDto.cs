
/*
 * Declares the records for the buddies and ignores page and the local chat log. SocialCommand
 * carries a Kind and a Name, SocialView is built from FriendInfo entries and ignored names, and
 * ChatHistoryQuery and ChatHistory form a query and reply pair. The command and the query each
 * carry a CommandId Guid.
 */
namespace So.Contracts;

/// <summary>Buddies / ignores page action.</summary>
[Message(1530)]
public sealed record SocialCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public SocialCommandCode Kind { get; init; }
    [Field(3, MaxLength = 32)] public string Name { get; init; } = "";
    [Field(4)] public bool Flag { get; init; }
}

/// <summary>The Buddies &amp; Ignores page read.</summary>
[Message(1531)]
public sealed record SocialView
{
    /// <summary>
    /// Both arrays default to empty, so a view with no buddies or ignores is not null; each has a
    /// MaxLength of 200.
    /// </summary>
    [Field(1, MaxLength = 200)] public FriendInfo[] Friends { get; init; } = Array.Empty<FriendInfo>();
    [Field(2, MaxLength = 200)] public string[] Ignored { get; init; } = Array.Empty<string>();
    [Field(3)] public bool Hidden { get; init; }
    [Field(4)] public bool NewsAnonymous { get; init; }
}

/// <summary>One entry in the viewer's buddy list.</summary>
[Message(1532)]
public sealed record FriendInfo
{
    [Field(1, MaxLength = 32)] public string Name { get; init; } = "";
    [Field(2)] public bool Mutual { get; init; }
    [Field(3)] public bool Online { get; init; }
    [Field(4)] public uint SystemId { get; init; }
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    [Field(5, MaxLength = 64)] public string DockedAt { get; init; } = "";
}

/// <summary>The local chat log read.</summary>
[Message(1533)]
public sealed record ChatHistoryQuery
{
    [Field(1)] public Guid CommandId { get; init; }
}

/// <summary>The reply.</summary>
[Message(1534)]
public sealed record ChatHistory
{
    /// <summary>
    /// Defaults to an empty array, with a MaxLength of 100.
    /// </summary>
    [Field(1, MaxLength = 100)] public ChatLine[] Lines { get; init; } = Array.Empty<ChatLine>();
}
