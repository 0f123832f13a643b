namespace So.Contracts
{
    /* Foothold I.28 (Design/The Emergent Economy.md) — FRONTIER bridge
       wire types: system visits and discovery findings. */

    /// <summary>A visit to a system by the player.</summary>
    [Message(743)]
    public sealed record ScanSystem
    {
        [Field(1)]
        public uint SystemId { get; init; }
    }

    /// <summary>A discovery finding: First = a fresh discovery.</summary>
    [Message(744)]
    public sealed record FrontierContact
    {
        [Field(1)]
        public uint SystemId { get; init; }

        [Field(2)]
        public ulong DetailHash { get; init; }

        [Field(3)]
        public bool First { get; init; }

        /// <summary>
        /// Independent of First: the two flags combine freely, so neither can be inferred from the
        /// other.
        /// </summary>
        [Field(4)]
        public bool Scan { get; init; }
    }
}
