/*
 * Holds one holding's state as an immutable record that is filled once through init-only
 * properties. It is tagged as message 800, and each property carries a field number from 1 to 57
 * in order, each used once. Every string and array member declares a MaxLength and starts empty
 * rather than null, so an object initializer that leaves one out still yields an empty value.
 */
namespace So.Contracts;

/// <summary>
/// Everything the client knows about a holding, for the place
/// panel.
/// </summary>
[Message(800)]
public sealed record HoldingInfo
{
    /// <summary>
    /// SystemId and BodyId are unsigned, so neither can hold a negative value, unlike the signed
    /// int counts further down.
    /// </summary>
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    /// <summary>
    /// Empty by default, so code reading Name never meets null unless an initializer sets it
    /// explicitly.
    /// </summary>
    [Field(3, MaxLength = 64)] public string Name { get; init; } = "";

    [Field(4)] public bool Claimable { get; init; }

    [Field(5)] public bool Protected { get; init; }

    /// <summary>Who holds it now.</summary>
    [Field(6)] public HolderKindCode OwnerKind { get; init; }
    [Field(7, MaxLength = 64)] public string OwnerName { get; init; } = "";
    [Field(8)] public bool YouOwn { get; init; }

    [Field(9)] public HoldingPhaseCode Phase { get; init; }

    [Field(10)] public int Defenders { get; init; }

    /// <summary>The holding's own health now.</summary>
    [Field(11)] public double DefenceHp { get; init; }
    /// <summary>Its declared cap.</summary>
    [Field(12)] public double DefenceHpMax { get; init; }

    [Field(13)] public double ClaimCost { get; init; }
    [Field(14, MaxLength = 64)] public string CostItem { get; init; } = "";
    [Field(15, MaxLength = 64)] public string ConquerorName { get; init; } = "";

    /// <summary>
    /// Remaining times are kept as fractional seconds in doubles, while the two blight times
    /// further down are whole Unix seconds in longs.
    /// </summary>
    [Field(16)] public double WindowLeftSeconds { get; init; }

    [Field(17)] public double RealCapLeftSeconds { get; init; }

    [Field(18, MaxLength = 64)] public string OccupierName { get; init; } = "";
    [Field(19)] public double OccupyProgress { get; init; }

    [Field(20)] public bool YouHaveAccess { get; init; }

    [Field(21)] public bool YouAttack { get; init; }

    [Field(22)] public int Richness { get; init; }
    /// <summary>
    /// Here the MaxLength of 32 sits on a string array, and the array starts empty rather than
    /// null.
    /// </summary>
    [Field(23, MaxLength = 32)] public string[] Bans { get; init; } = [];

    /// <summary>
    /// Both cargo lists default to empty arrays and share a MaxLength of 64.
    /// </summary>
    [Field(24, MaxLength = 64)] public CargoLine[] YourStorage { get; init; } = [];
    [Field(25, MaxLength = 64)] public CargoLine[] YourLocked { get; init; } = [];

    [Field(26)] public DockRuleCode Dock { get; init; }

    [Field(27)] public int Allies { get; init; }
    [Field(28)] public bool YouAlly { get; init; }

    [Field(29)] public int DefenseGroups { get; init; }

    [Field(30)] public int Helpers { get; init; }

    [Field(31)] public double ThreatRatio { get; init; }

    /// <summary>
    /// Budget, UpkeepPerWeek and Arrears are whole-number longs, while ClaimCost above is a double.
    /// </summary>
    [Field(32)] public long Budget { get; init; }

    [Field(33)] public long UpkeepPerWeek { get; init; }

    [Field(34)] public long Arrears { get; init; }

    [Field(35)] public bool Reinforce { get; init; }

    [Field(36)] public int Queued { get; init; }

    [Field(37)] public int QueueLength { get; init; }

    [Field(38)] public long QueueCost { get; init; }
    [Field(39)] public QueueOrderCode QueueOrder { get; init; }

    [Field(40)] public double ColonyPeople { get; init; }

    [Field(41)] public ColonyTierCode ColonyTier { get; init; }
    [Field(42)] public DefensePolicyCode DefensePolicy { get; init; }

    [Field(43)] public bool HasMarket { get; init; }

    [Field(44)] public bool PirateBase { get; init; }

    [Field(45)] public int Platforms { get; init; }

    [Field(46)] public bool BlightShown { get; init; }

    [Field(47)] public double BlightCut { get; init; }

    [Field(48)] public long BlightEndsUnixSeconds { get; init; }

    [Field(49)] public long BlightLockoutUnixSeconds { get; init; }

    [Field(50)] public bool ScienceWorld { get; init; }

    /// <summary>
    /// Starts empty, with a MaxLength of 16 declared on the int array.
    /// </summary>
    [Field(51, MaxLength = 16)] public int[] PlatformTiers { get; init; } = [];

    [Field(52)] public double PlatformDps { get; init; }

    [Field(53)] public int PlatformLimit { get; init; }

    [Field(54)] public int BuildTier { get; init; }

    [Field(55)] public long PlatformUpkeepPerWeek { get; init; }

    /// <summary>
    /// The repair bill declares a MaxLength of 8, smaller than the 64 declared on the storage
    /// lists.
    /// </summary>
    [Field(56, MaxLength = 8)] public CargoLine[] RepairBill { get; init; } = [];

    /// <summary>
    /// This is field 57, the last in the unbroken run from 1.
    /// </summary>
    [Field(57)] public int Patrols { get; init; }
}
