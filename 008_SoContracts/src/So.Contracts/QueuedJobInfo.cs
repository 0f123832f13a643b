namespace So.Contracts;

/// <summary>
/// A body's industry: its slots, the jobs running and the queue behind them.
/// </summary>
[Message(4300)]
public sealed record IndustryView
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    [Field(3)] public bool Berth { get; init; }
    [Field(4)] public bool Upgraded { get; init; }
    [Field(5)] public long UpgradeReadyAtMs { get; init; }
    [Field(6)] public int Slots { get; init; }
    /// <summary>
    /// At most 64 running jobs and 128 queued rows travel in one view. Both default to empty arrays
    /// rather than null.
    /// </summary>
    [Field(7, MaxLength = 64)] public WorkJobInfo[] Jobs { get; init; } = [];
    [Field(8, MaxLength = 128)] public QueuedJobInfo[] Queue { get; init; } = [];
    [Field(9)] public int QueueOrders { get; init; }
    [Field(10)] public int QueueCap { get; init; }
    /// <summary>
    /// At most four hull facilities are listed.
    /// </summary>
    [Field(11, MaxLength = 4)] public HullFacilityCode[] HullFacilities { get; init; } = [];
    [Field(12)] public double CancelLoss { get; init; }
    /// <summary>
    /// This is on the same millisecond scale as UpgradeReadyAtMs, so a countdown is their
    /// difference. For example, 150000 - 120000 = 30000 ms, which is 30 seconds.
    /// </summary>
    [Field(13)] public long ServerTimeMs { get; init; }
}

/// <summary>
/// One job running in a slot.
/// </summary>
[Message(4301)]
public sealed record WorkJobInfo
{
    [Field(1, MaxLength = 8)] public string Slot { get; init; } = "";
    [Field(2, MaxLength = 64)] public string Job { get; init; } = "";
    [Field(3)] public int Runs { get; init; }
    [Field(4)] public uint SystemId { get; init; }
    [Field(5)] public uint BodyId { get; init; }
    [Field(6)] public long StartedAtMs { get; init; }
    /// <summary>
    /// This is on the same millisecond scale as StartedAtMs, so a run's length is FinishesAtMs -
    /// StartedAtMs. For example, 600000 - 540000 = 60000 ms.
    /// </summary>
    [Field(7)] public long FinishesAtMs { get; init; }
    [Field(8)] public Guid OrderId { get; init; }
    [Field(9)] public bool Final { get; init; }
    [Field(10)] public bool Xp { get; init; }
    [Field(11)] public int Repeats { get; init; }
}

/// <summary>
/// One row of the player's live job queue.
/// </summary>
[Message(4302)]
public sealed record QueuedJobInfo
{
    [Field(1)] public Guid Id { get; init; }
    [Field(2)] public Guid OrderId { get; init; }
    [Field(3)] public uint SystemId { get; init; }
    [Field(4)] public uint BodyId { get; init; }
    [Field(5)] public int Position { get; init; }
    // The item's class name; empty when the item is not known.
    [Field(6, MaxLength = 64)] public string Job { get; init; } = "";
    [Field(7)] public int Runs { get; init; }
    [Field(8)] public bool Final { get; init; }
    [Field(9)] public QueueWaitCode Waiting { get; init; }
    [Field(10)] public HullFacilityCode Facility { get; init; }
    [Field(11)] public int Repeats { get; init; }
}

/// <summary>
/// A request to preview a build plan.
/// </summary>
[Message(4303)]
public sealed record BuildPreviewQuery
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public BuildKindCode Kind { get; init; }
    /// <summary>
    /// Job and CargoRecipe share the 64-character cap that Job has in every message here.
    /// </summary>
    [Field(3, MaxLength = 64)] public string Job { get; init; } = "";
    [Field(4)] public int Runs { get; init; }
    [Field(5)] public HullFacilityCode Facility { get; init; }
    [Field(6, MaxLength = 64)] public string CargoRecipe { get; init; } = "";
    [Field(7)] public int CargoRuns { get; init; }
}

/// <summary>
/// One step of a build plan: the blueprint run, how many runs, the seconds
/// they take, and whether it is the final product.
/// </summary>
[Message(4304)]
public sealed record BuildStepInfo
{
    [Field(1, MaxLength = 64)] public string Job { get; init; } = "";
    [Field(2)] public int Runs { get; init; }
    [Field(3)] public long Seconds { get; init; }
    [Field(4)] public bool Final { get; init; }
}

/// <summary>
/// One missing input of a build plan: Quantity units at UnitPrice each.
/// </summary>
[Message(4305)]
public sealed record BuildMissingInfo
{
    [Field(1, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(2)] public double Quantity { get; init; }
    /// <summary>
    /// Quantity is fractional and UnitPrice is whole, so the cost is a double. For example, 2.5
    /// units at 40 each comes to 100.
    /// </summary>
    [Field(3)] public long UnitPrice { get; init; }
}
