using System.Buffers;

namespace So.Contracts;

/// <summary>One catalogue page: held discovered names keyed by SystemId.</summary>
[Message(1570)]
public sealed record HeldNameTable
{
    /// <summary>Page number.</summary>
    [Field(1)] public int Page { get; init; }
    /// <summary>Total page count.</summary>
    [Field(2)] public int Pages { get; init; }
    /// <summary>Alphabetical catalogue page.</summary>
    [Field(3, MaxLength = 400)] public HeldNameEntry[] Entries { get; init; } = [];
    /// <summary>Checksum of this catalogue page.</summary>
    [Field(4)] public ulong Hash { get; init; }
}
