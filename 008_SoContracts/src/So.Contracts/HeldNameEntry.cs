using System.Buffers;

namespace So.Contracts;

/// <summary>One held discovered name keyed by SystemId.</summary>
[Message(1571)]
public sealed record HeldNameEntry
{
    /// <summary>Global system id.</summary>
    [Field(1)] public uint SystemId { get; init; }
    /// <summary>First finder's pilot name.</summary>
    [Field(2, MaxLength = 16)] public string People { get; init; } = "";
    /// <summary>Discovered name.</summary>
    [Field(3, MaxLength = 64)] public string Name { get; init; } = "";
    /// <summary>Navigation code.</summary>
    [Field(4, MaxLength = 32)] public string Code { get; init; } = "";
    /// <summary>Held display nickname override.</summary>
    [Field(5, MaxLength = 48)] public string Nickname { get; init; } = "";
}
