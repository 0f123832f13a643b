/*
 * Defines message 1300, a request to scan one object, carrying a command id, scan kind, object id
 * and Deep flag.
 */
namespace So.Contracts;

/// <summary>Scan one object.</summary>
[Message(1300)]
public sealed record ScanObject
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public ScanKindCode Kind { get; init; }
    [Field(3)] public uint ObjectId { get; init; }
    [Field(4)] public bool Deep { get; init; }
}
