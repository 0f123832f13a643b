/*
 * Declares a sealed, init-only record, tagged with message number 807, that holds what one pilot
 * is told about one gate. Each property carries a Field attribute with a distinct number from 1 to
 * 46 in declaration order. The strings and arrays also declare a MaxLength.
 */
namespace So.Contracts;

/// <summary>
/// What a pilot is told about one gate they can see.
/// </summary>
[Message(807)]
public sealed record GateInfo
{
    [Field(1)] public uint GateId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public double X { get; init; }
    [Field(4)] public double Y { get; init; }
    /// <summary>
    /// Strings default to empty rather than null, so an instance built without setting this
    /// property still holds a non-null value. Nothing in the record itself checks the 64 limit.
    /// </summary>
    [Field(5, MaxLength = 64)] public string OwnerName { get; init; } = "";
    [Field(6)] public bool YouOwn { get; init; }
    [Field(7)] public GateStatusCode Status { get; init; }
    [Field(8)] public uint LinkGateId { get; init; }
    [Field(9)] public uint LinkSystemId { get; init; }
    [Field(10, MaxLength = 64)] public string LinkSystemName { get; init; } = "";
    [Field(11)] public long BaseToll { get; init; }
    [Field(12)] public long YourToll { get; init; }
    [Field(13)] public ReasonCode Refusal { get; init; }
    [Field(14)] public long ClaimCost { get; init; }
    [Field(15)] public int LegJumps { get; init; }
    [Field(16)] public long Fund { get; init; }
    [Field(17)] public long MaintenanceOwed { get; init; }
    [Field(18)] public int Stage { get; init; }
    [Field(19)] public double StageProgress { get; init; }
    /// <summary>
    /// Arrays default to empty. This list and RestoreBill declare a MaxLength of 8, while
    /// Contributions and both tier arrays declare 16.
    /// </summary>
    [Field(20, MaxLength = 8)] public GateLineInfo[] Needs { get; init; } = [];
    [Field(21)] public double Hp { get; init; }
    [Field(22)] public double MaxHp { get; init; }
    [Field(23)] public double Shield { get; init; }
    [Field(24)] public double MaxShield { get; init; }
    [Field(25)] public double RestoreSeconds { get; init; }
    [Field(26, MaxLength = 16)] public GateContributionInfo[] Contributions { get; init; } = [];
    [Field(27, MaxLength = 16)] public int[] PlatformTiers { get; init; } = [];
    [Field(28)] public int PlatformLimit { get; init; }
    [Field(29)] public long PlatformUpkeepPerWeek { get; init; }
    [Field(30)] public int BuildTier { get; init; }
    [Field(31, MaxLength = 24)] public string SecurityBand { get; init; } = "";
    [Field(32, MaxLength = 16)] public int[] FarPlatformTiers { get; init; } = [];
    /// <summary>
    /// The four percentage fields are plain ints, and this record sets no range on them.
    /// </summary>
    [Field(33)] public int OfficerPct { get; init; }
    [Field(34)] public int MemberPct { get; init; }
    [Field(35)] public int AllyPct { get; init; }
    [Field(36)] public int StrangerPct { get; init; }
    [Field(37)] public bool HuntersFree { get; init; }
    [Field(38)] public int YourClass { get; init; }
    [Field(39)] public bool Attacking { get; init; }
    [Field(40, MaxLength = 8)] public GateLineInfo[] RestoreBill { get; init; } = [];
    [Field(41)] public DefensePolicyCode Policy { get; init; }
    [Field(42)] public int Patrols { get; init; }
    [Field(43)] public int QueuedPlatforms { get; init; }
    [Field(44)] public bool Ring { get; init; }
    [Field(45)] public int Pocket { get; init; }
    /// <summary>
    /// Field numbers are unique within the record, so a new property needs an unused number such as
    /// 47.
    /// </summary>
    [Field(46)] public double HackProgress { get; init; }
}
