using System;

namespace So.Contracts
{
    /* Foothold I.29 (Design/The Emergent Economy.md). */

    /// <summary>
    /// Fuel transfer order: names a ship hull and the units to move.
    /// </summary>
    [Message(6610)]
    public sealed record FuelTransferOrder
    {
        [Field(1)]
        public Guid CommandId { get; init; }

        /// <summary>
        /// A uint id, the same width as BodyId and SystemId in the other contracts.
        /// </summary>
        [Field(2)]
        public uint Ship { get; init; }

        /// <summary>The agreed amount.</summary>
        [Field(3)]
        public double Units { get; init; }

        [Field(4)]
        public bool Wreck { get; init; }
    }
}
