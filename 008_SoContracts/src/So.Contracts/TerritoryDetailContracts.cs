/*
 * Declares four message records numbered 801 to 804, each property tagged with a field number: a
 * query keyed by a system id, a view returned for a system with its holdings, controller and found
 * details, a command carrying a kind code plus optional parameters, and a notice with a kind code
 * and many optional values. All properties are init-only, and every string and the array default
 * to empty rather than null.
 */
namespace So.Contracts;

[Message(801)]
public sealed record TerritoryQuery
{
    [Field(1)] public uint SystemId { get; init; }
}

[Message(802)]
public sealed record TerritoryView
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2, MaxLength = 64)] public HoldingInfo[] Holdings { get; init; } = System.Array.Empty<HoldingInfo>();
    [Field(3, MaxLength = 64)] public string ControllerName { get; init; } = "";
    [Field(4)] public bool YouControl { get; init; }
    [Field(5, MaxLength = 64)] public string FoundName { get; init; } = "";
    [Field(6)] public ReasonCode FoundRefusal { get; init; }
    [Field(7)] public double FoundSteel { get; init; }
}

[Message(803)]
public sealed record TerritoryCommand
{
    /// <summary>
    /// A distinct Guid per command keeps two otherwise identical commands unequal, since record
    /// equality compares every property.
    /// </summary>
    [Field(1)] public System.Guid CommandId { get; init; }
    [Field(2)] public TerritoryCommandCode Kind { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    [Field(4, MaxLength = 32)] public string Name { get; init; } = "";
    [Field(5, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(6)] public double Quantity { get; init; }
    [Field(7)] public DockRuleCode Dock { get; init; }
    [Field(8)] public DefensePolicyCode Policy { get; init; }
    [Field(9)] public int Tier { get; init; }
}

[Message(804)]
public sealed record TerritoryNotice
{
    [Field(1)] public TerritoryNoticeCode Kind { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    [Field(4, MaxLength = 64)] public string BodyName { get; init; } = "";
    [Field(5, MaxLength = 64)] public string OtherName { get; init; } = "";
    [Field(6)] public long AtUnix { get; init; }
    [Field(7)] public double Seconds { get; init; }
    [Field(8, MaxLength = 64)] public string ToName { get; init; } = "";
    [Field(9)] public int Lines { get; init; }
    [Field(10)] public double Tonnes { get; init; }
    [Field(11)] public int Jobs { get; init; }
    [Field(12)] public int Ships { get; init; }
    [Field(13)] public bool Old { get; init; }
    [Field(14)] public long Credits { get; init; }
}
