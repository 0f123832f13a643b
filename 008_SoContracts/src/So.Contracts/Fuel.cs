using System;

namespace So.Contracts
{
    /* Foothold I.22 (Design/The Emergent Economy.md) — FUEL bridge wire
       types: jump-fuel status, the refuel order and its result. */

    /// <summary>The ship's jump fuel status.</summary>
    [Message(740)]
    public sealed record FuelStatus
    {
        [Field(1)]
        public double Fuel { get; init; }

        /// <summary>Full-tank capacity.</summary>
        [Field(2)]
        public double Capacity { get; init; }

        /// <summary>Units burned per jump.</summary>
        [Field(3)]
        public double PerJump { get; init; }

        /// <summary>
        /// Whole credits as a long, while fuel amounts are doubles, so price times a fractional
        /// unit count cannot land exactly in a long without rounding.
        /// </summary>
        [Field(4)]
        public long PricePerUnit { get; init; }

        /// <summary>Why the fuel changed (see <see cref="FuelChange"/>).</summary>
        [Field(5)]
        public FuelChange Change { get; init; }

        /// <summary>Next emergency-refund tick.</summary>
        [Field(6)]
        public long RescueTick { get; init; }

        /// <summary>The refund amount pending at RescueTick.</summary>
        [Field(7)]
        public long RescueCost { get; init; }
    }

    /// <summary>Buy fuel.</summary>
    [Message(741)]
    public sealed record RefuelOrder
    {
        [Field(1)]
        public Guid CommandId { get; init; }

        /// <summary>Units to buy.</summary>
        [Field(2)]
        public double Units { get; init; }
    }

    /// <summary>A refuel's outcome: units actually bought and the
    /// credits taken.</summary>
    [Message(742)]
    public sealed record RefuelResult
    {
        [Field(1)]
        public Guid CommandId { get; init; }

        /// <summary>
        /// Can be less than the order's Units, so read the amount actually bought from here.
        /// </summary>
        [Field(2)]
        public double Units { get; init; }

        /// <summary>
        /// Whole credits, like PricePerUnit, even though Units may be fractional.
        /// </summary>
        [Field(3)]
        public long Credits { get; init; }

        [Field(4)]
        public long Balance { get; init; }
    }
}
