namespace So.Contracts;

/// <summary>
/// One craft type and how many of it a module bay holds.
/// </summary>
[Message(1201)]
public sealed record BayCraftCount
{
    /// <summary>
    /// Wire id of the craft type (a cargo item id).
    /// </summary>
    [Field(1, MaxLength = 64)]
    public string CraftId { get; init; } = "";

    /// <summary>
    /// How many of that craft the bay holds.
    /// </summary>
    [Field(2)]
    public int Count { get; init; }
}

/// <summary>
/// One bay on a dock: what fits it and what it holds.
/// </summary>
[Message(1202)]
public sealed record BayInfo
{
    /// <summary>
    /// Socket id of the bay.
    /// </summary>
    [Field(1, MaxLength = 64)]
    public string Socket { get; init; } = "";

    /// <summary>
    /// Id of the installed module, so a client can name what fits it.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public string Module { get; init; } = "";

    /// <summary>
    /// Capacity in points.
    /// </summary>
    [Field(3)]
    public int Points { get; init; }

    /// <summary>
    /// Points currently in use.
    /// </summary>
    [Field(4)]
    public int Used { get; init; }

    /// <summary>
    /// What the bay holds.
    /// </summary>
    [Field(5, MaxLength = 8)]
    public BayCraftCount[] Stored { get; init; } = Array.Empty<BayCraftCount>();

    /// <summary>
    /// Crafts launched and still away.
    /// </summary>
    [Field(6)]
    public int Out { get; init; }
}

/// <summary>
/// The piloted ship's dock.
/// </summary>
[Message(1203)]
public sealed record BayView
{
    /// <summary>
    /// Every bay the ship carries.
    /// </summary>
    [Field(1, MaxLength = 8)]
    public BayInfo[] Bays { get; init; } = Array.Empty<BayInfo>();

    /// <summary>
    /// Crafts launched and not yet recovered or destroyed.
    /// </summary>
    [Field(2)]
    public int InFlight { get; init; }

    /// <summary>
    /// Crafts waiting to be cleared back to ready.
    /// </summary>
    [Field(3)]
    public int Deactivated { get; init; }

    /// <summary>
    /// The standing order for the ship's crafts.
    /// </summary>
    [Field(4)]
    public CraftStateCode Order { get; init; }

    /// <summary>
    /// Whether a jump is waiting.
    /// </summary>
    [Field(5)]
    public bool JumpWaiting { get; init; }
}

/// <summary>
/// One craft of the piloted ship's ordnance stock as a client sees it.
/// </summary>
[Message(1204)]
public sealed record CraftEntry
{
    /// <summary>
    /// Every craft carries its own ship id.
    /// </summary>
    [Field(1)]
    public uint ShipId { get; init; }

    /// <summary>
    /// The craft type.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public string CraftId { get; init; } = "";

    /// <summary>
    /// Which ship carries it.
    /// </summary>
    [Field(3)]
    public uint CarrierShipId { get; init; }

    /// <summary>
    /// Ready, in flight or deactivated.
    /// </summary>
    [Field(4)]
    public CraftStateCode State { get; init; }

    /// <summary>
    /// Craft step (if nonzero) at which it becomes ready if not destroyed.
    /// </summary>
    [Field(5)]
    public long UntilTick { get; init; }

    /// <summary>
    /// Whether the craft can be claimed.
    /// </summary>
    [Field(6)]
    public bool Claimable { get; init; }

    /// <summary>
    /// Whether the craft belongs to the piloted ship.
    /// </summary>
    [Field(7)]
    public bool Yours { get; init; }
}

/// <summary>
/// A delta of the stock: only what changed since it was last sent, so a
/// mission jump does not resend 4096 craft. The client applies the removals
/// first and then the entries, which add a new craft or replace one wholesale.
/// </summary>
[Message(1205)]
public sealed record CraftShips
{
    /// <summary>
    /// New or changed craft, whole.
    /// </summary>
    [Field(1, MaxLength = 4096)]
    public CraftEntry[] Entries { get; init; } = Array.Empty<CraftEntry>();

    /// <summary>
    /// Ship ids that no longer exist.
    /// </summary>
    [Field(2, MaxLength = 4096)]
    public uint[] Removed { get; init; } = Array.Empty<uint>();

    /// <summary>
    /// Set only on the answer to a request for the whole inventory: a client
    /// whose stock holds a craft absent from <see cref="Entries"/> drops it.
    /// </summary>
    [Field(3)]
    public bool Full { get; init; }
}

/// <summary>
/// Buy up to <see cref="Count"/> of a craft at the station and load it.
/// </summary>
[Message(1206)]
public sealed record BuyCraft
{
    /// <summary>
    /// Idempotency key.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// Wire id of the craft type.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public string CraftId { get; init; } = "";

    /// <summary>
    /// How many to buy and load.
    /// </summary>
    [Field(3)]
    public int Count { get; init; }
}

/// <summary>
/// Load <see cref="Count"/> of a craft type into the ship's bays, or unload them.
/// </summary>
[Message(1207)]
public sealed record LoadCraft
{
    /// <summary>
    /// Idempotency key.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// Wire id of the craft type.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public string CraftId { get; init; } = "";

    /// <summary>
    /// How many to load or unload.
    /// </summary>
    [Field(3)]
    public int Count { get; init; }

    /// <summary>
    /// False to load the craft, true to take it out.
    /// </summary>
    [Field(4)]
    public bool Unload { get; init; }
}
