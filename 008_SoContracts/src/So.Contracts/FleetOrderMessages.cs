namespace So.Contracts;

/// <summary>
/// Resumes every owned fleet in one command.
/// Carries only the command ID.
/// </summary>
[Message(715)]
public sealed record ResumeAll
{
    [Field(1)]
    public Guid CommandId { get; init; }
}

/// <summary>
/// Issue a new per-fleet background order. Order is sent whole as one
/// FleetOrderInfo.
/// </summary>
[Message(704)]
public sealed record SetFleetOrder
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public uint FleetId { get; init; }

    [Field(3)]
    public FleetOrderInfo Order { get; init; }

    public SetFleetOrder()
    {
        // Sets Order to an empty FleetOrderInfo, so a message built without setting Order carries
        // an empty order rather than null.
        Order = new FleetOrderInfo();
    }
}

/// <summary>
/// Recall for one fleet.
/// </summary>
[Message(705)]
public sealed record RecallShip
{
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// This is the same uint fleet ID as SetFleetOrder.FleetId, and the recall targets only this
    /// one fleet.
    /// </summary>
    [Field(2)]
    public uint FleetId { get; init; }
}

/// <summary>
/// Ship-ownership view request — the Shipyard panel's data source.
/// Carries only the command ID.
/// </summary>
[Message(706)]
public sealed record ShipyardQuery
{
    [Field(1)]
    public Guid CommandId { get; init; }
}
