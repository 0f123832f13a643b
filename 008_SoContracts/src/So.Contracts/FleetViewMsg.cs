/*
 * Defines immutable message records, each with a numbered Message attribute and numbered Field
 * properties. A FleetQuery asks for one page by index, and FleetView answers with that page of
 * ships, a set of limits and shares, and YardOrderInfo entries. YardOrderCommand refers to one of
 * those entries by OrderId, and OverhaulShip names a fleet by FleetId. FleetQuery,
 * YardOrderCommand and OverhaulShip each carry a CommandId Guid.
 */
namespace So.Contracts
{
    using System;

    [Message(702)]
    public sealed record FleetQuery
    {
        [Field(1)] public Guid CommandId { get; init; }
        /// <summary>0-based page of 16 ships.</summary>
        [Field(2)] public int Page { get; init; }
    }

    /// <summary>
    /// Field number 9 is absent from the properties and is listed in Reserved, so a new field
    /// should take another number.
    /// </summary>
    [Message(703)]
    [Reserved(9)]
    public sealed record FleetView
    {
        /// <summary>
        /// This matches the MaxLength of 16 on Ships and the 16 ships per page in FleetQuery's Page
        /// comment, so all three should change together.
        /// </summary>
        public const int PageSize = 16;
        /// <summary>Page slice of the commanded fleet.</summary>
        [Field(1, MaxLength = 16)] public FleetShipInfo[] Ships { get; init; } = Array.Empty<FleetShipInfo>();
        [Field(2)] public int RangeJumps { get; init; }
        [Field(3)] public bool HostilePermitted { get; init; }
        [Field(4)] public int MinersAllowed { get; init; }
        [Field(5)] public int HaulersAllowed { get; init; }
        [Field(6)] public int ScoutsAllowed { get; init; }
        [Field(7)] public double MineCargoShare { get; init; }
        [Field(8)] public double HaulCargoShare { get; init; }
        // typeId 9 reserved
        [Field(10)] public int EscortsAllowed { get; init; }
        [Field(11)] public int SalvagersAllowed { get; init; }
        [Field(12)] public int GuardsPerGroup { get; init; }
        [Field(13)] public int GroupSize { get; init; }
        [Field(14)] public int WorkerTier { get; init; }
        [Field(15)] public bool ResumePending { get; init; }
        /// <summary>
        /// Orders has its own cap of 16 entries and is not split by Page.
        /// </summary>
        [Field(16, MaxLength = 16)] public YardOrderInfo[] Orders { get; init; } = Array.Empty<YardOrderInfo>();
        [Field(17)] public int Page { get; init; }
        /// <summary>Total ships in the command set.</summary>
        [Field(18)] public int Total { get; init; }
        /// <summary>
        /// Ceiling division with a floor of one page: a Total of 0 gives (0+15)/16 = 0, which is
        /// raised to 1, a Total of 16 gives 31/16 = 1, and a Total of 17 gives 32/16 = 2.
        /// </summary>
        public int Pages => Math.Max(1, (Total + PageSize - 1) / PageSize);
    }

    /// <summary>A shipyard order decorated for the fleet-management screen.</summary>
    [Message(6666)]
    public sealed record YardOrderInfo
    {
        [Field(1)] public Guid OrderId { get; init; }
        [Field(2, MaxLength = 64)] public string HullId { get; init; } = "";
        [Field(3)] public uint SystemId { get; init; }
        [Field(4)] public uint BodyId { get; init; }
        [Field(5)] public bool Claim { get; init; }
        [Field(6)] public double ShortUnits { get; init; }
        [Field(7, MaxLength = 8)] public string Material { get; init; } = "";
        [Field(8)] public long ReadyUnix { get; init; }
    }

    [Message(6667)]
    public sealed record YardOrderCommand
    {
        [Field(1)] public Guid CommandId { get; init; }
        [Field(2)] public Guid OrderId { get; init; }
        /// <summary>
        /// The Code value tells what to do with the order named by OrderId.
        /// </summary>
        [Field(3)] public YardOrderCode Code { get; init; }
    }

    /// <summary>One-shot overhaul of a single fleet.</summary>
    [Message(6668)]
    public sealed record OverhaulShip
    {
        [Field(1)] public Guid CommandId { get; init; }
        [Field(2)] public uint FleetId { get; init; }
    }
}
