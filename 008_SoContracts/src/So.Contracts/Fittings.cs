
namespace So.Contracts;

/// <summary>
/// One module socketed to one point on a hull.
/// </summary>
[Message(41)]
public sealed record FittedModule
{
    /// <summary>
    /// Both 64-character caps match FitModule.Socket and FitModule.Module, so a fitted pair can be
    /// sent back in a command unchanged.
    /// </summary>
    [Field(1, MaxLength = 64)]
    public string Socket { get; init; } = "";
    [Field(2, MaxLength = 64)]
    public string Module { get; init; } = "";
}

/// <summary>
/// A whole ship's furniture: the hull and its modules, by id.
/// </summary>
[Message(40)]
public sealed record ShipFit
{
    [Field(1)] public uint ShipId { get; init; }
    [Field(2, MaxLength = 64)]
    public string HullId { get; init; } = "";
    /// <summary>
    /// At most 64 entries, the same cap as NamedLayout.Modules and SavePlan.Modules.
    /// </summary>
    [Field(3, MaxLength = 64)]
    public FittedModule[] Modules { get; init; } = [];
}

/// <summary>
/// "What am I standing in and what am I flying?" Carries only the command id;
/// the answer is a FittingView.
/// </summary>
[Message(600)]
public sealed record FittingQuery
{
    [Field(1)] public Guid CommandId { get; init; }
}

/// <summary>
/// The whole of a fitting in the state it is actually in NOW: what it is
/// fitted with, what it is carrying here, and where it carries it.
/// </summary>
[Message(601)]
public sealed record FittingView
{
    /// <summary>
    /// 0 = docked, else the body's system id.
    /// </summary>
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }

    /// <summary>
    /// null! only quiets the non-nullable warning; a view built without setting Fit still holds
    /// null.
    /// </summary>
    [Field(3)] public ShipFit Fit { get; init; } = null!;

    /// <summary>What is carried while NOT in a drive frame.</summary>
    [Field(4, MaxLength = 64)]
    public ItemStack[] Storage { get; init; } = [];

    /// <summary>What is carried while IN one. Empty when you are not.</summary>
    [Field(5, MaxLength = 64)]
    public ItemStack[] Hold { get; init; } = [];

    /// <summary>
    /// At most 16 layouts on the wire, whatever MaxLayouts says, while PlansView caps plans at 8.
    /// </summary>
    [Field(6, MaxLength = 16)]
    public NamedLayout[] Layouts { get; init; } = [];

    /// <summary>How many layouts the caller may save.</summary>
    [Field(7)] public int MaxLayouts { get; init; }

    /// <summary>
    /// Storage plus Hold, in cargo-space units.
    /// </summary>
    [Field(8)] public double CargoUsed { get; init; }

    /// <summary>
    /// Every notable the caller still holds.
    /// </summary>
    [Field(9, MaxLength = 32)]
    public UniqueInfo[] Uniques { get; init; } = [];
}

/// <summary>
/// A notable a node has claimed, in the shape it is shown to the person
/// who holds it.
/// </summary>
[Message(5700)]
public sealed record UniqueInfo
{
    /// <summary>Content id of the module.</summary>
    [Field(1, MaxLength = 128)]
    public string Module { get; init; } = "";
    /// <summary>
    /// A plain int, unlike the 128-character Module id above.
    /// </summary>
    [Field(2)] public int Number { get; init; }
    [Field(3)] public int Run { get; init; }
    [Field(4, MaxLength = 64)]
    public string Finder { get; init; } = "";
    [Field(5)] public long FoundUnix { get; init; }
    /// <summary>The arc it came from.</summary>
    [Field(6, MaxLength = 64)]
    public string Arc { get; init; } = "";
    [Field(7)] public int Kills { get; init; }
    [Field(8)] public bool Damaged { get; init; }
    [Field(9)] public long RepairCost { get; init; }
    /// <summary>
    /// Every prior holder, newest last.
    /// </summary>
    [Field(10, MaxLength = 8)]
    public string[] History { get; init; } = [];
}
