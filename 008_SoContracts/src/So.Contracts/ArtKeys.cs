
namespace So.Contracts;

// Login-time delivery of the keys unlocking the caller's visible art packs.
[Message(3750)]
public sealed record ArtKeys
{
    /// <summary>
    /// Capped at 64 entries per message; defaults to an empty array.
    /// </summary>
    [Field(1, MaxLength = 64)] public ArtKey[] Keys { get; init; } = [];
}

[Message(3751)]
public sealed record ArtKey
{
    [Field(1, MaxLength = 16)] public string PackId { get; init; } = "";
    [Field(2, MaxLength = 32)] public byte[] Key { get; init; } = [];
}
