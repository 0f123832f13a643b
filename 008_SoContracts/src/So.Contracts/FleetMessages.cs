
/*
 * Defines the message records for a player's fleet: a status snapshot per ship, a command to
 * redeploy one ship, an event report, a notice that wraps one report, and a summary that collects
 * reports since a given time. Each record carries a number in its Message attribute. Every stored
 * property carries a Field number that is unique within its record, and every string and array
 * also sets a MaxLength. FleetNotice and LogoutSummary embed FleetReport instead of repeating its
 * fields, so any change to FleetReport reaches all three messages.
 */
namespace So.Contracts;

/// <summary>
/// Strings default to empty and Order defaults to a new FleetOrderInfo, so a record built with no
/// initializers has no null reference members.
/// </summary>
[Message(701u)]
public sealed record FleetShipInfo
{
    [Field(1)] public uint FleetId { get; init; }
    [Field(2, MaxLength = 32)] public string Name { get; init; } = "";
    [Field(3, MaxLength = 64)] public string Hull { get; init; } = "";
    [Field(4)] public FleetStatusCode Status { get; init; }
    [Field(5)] public FleetWaitCode Waiting { get; init; }
    [Field(6)] public uint SystemId { get; init; }
    [Field(7)] public uint BodyId { get; init; }
    [Field(8)] public double X { get; init; }
    [Field(9)] public double Y { get; init; }
    [Field(10)] public uint Destination { get; init; }
    /// <summary>
    /// The AssignedGroup property below reads Group from this value and maps 0 to null: Group 7
    /// gives 7, and Group 0 gives null. AssignedGroup has no Field number of its own.
    /// </summary>
    [Field(11)] public FleetOrderInfo Order { get; init; } = new();
    [Field(12)] public double ShieldShare { get; init; }
    [Field(13)] public double ArmourShare { get; init; }
    [Field(14)] public double HullShare { get; init; }
    [Field(15)] public double CargoTonnes { get; init; }
    [Field(16)] public double UsableCargo { get; init; }
    [Field(17)] public double Delivered { get; init; }
    [Field(18)] public uint LiveShipId { get; init; }
    [Field(19, MaxLength = 96)] public string LostCause { get; init; } = "";
    [Field(20)] public long ReplacePrice { get; init; }
    [Field(21)] public bool Fighting { get; init; }
    [Field(22)] public bool HasLastOrder { get; init; }
    [Field(23)] public double Fuel { get; init; }
    [Field(24)] public double FuelCapacity { get; init; }
    [Field(25)] public long BudgetLeft { get; init; }
    [Field(26)] public bool KeepInsured { get; init; }
    [Field(27)] public bool PvpCover { get; init; }
    [Field(28)] public bool ReplaceIfUninsured { get; init; }
    [Field(29)] public int Units { get; init; }
    [Field(30)] public int PvpUnits { get; init; }
    [Field(31)] public long UnitPrice { get; init; }
    [Field(32)] public long PvpUnitPrice { get; init; }
    [Field(33)] public bool Captured { get; init; }
    [Field(34, MaxLength = 32)] public string Crafter { get; init; } = "";
    [Field(35)] public long CommissionDue { get; init; }
    [Field(36)] public long ListedPrice { get; init; }
    [Field(37)] public int Kills { get; init; }
    [Field(38)] public int PlayerKills { get; init; }
    [Field(39)] public long OverhaulPrice { get; init; }
    [Field(40)] public long Wage { get; init; }
    [Field(41)] public long PaidUntilUnix { get; init; }
    [Field(42)] public bool Unpaid { get; init; }
    [Field(43, MaxLength = 16)] public string Void { get; init; } = "";
    [Field(44)] public long InsuredValue { get; init; }

    // The working group the ship's order puts it in, null when none.
    public uint? AssignedGroup => Order.Group != 0 ? Order.Group : null;
}

/// <summary>
/// The Guid CommandId sits beside FleetId, which has the same uint type as FleetId in FleetShipInfo
/// and FleetReport.
/// </summary>
[Message(711)]
public sealed record RedeployShip
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint FleetId { get; init; }
}

[Message(712)]
public sealed record FleetReport
{
    [Field(1)] public FleetReportCode Kind { get; init; }
    [Field(2)] public uint FleetId { get; init; }
    [Field(3, MaxLength = 32)] public string ShipName { get; init; } = "";
    [Field(4)] public uint SystemId { get; init; }
    [Field(5)] public uint BodyId { get; init; }
    [Field(6, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(7)] public double Tonnes { get; init; }
    [Field(8)] public FleetWaitCode Reason { get; init; }
    [Field(9, MaxLength = 96)] public string Cause { get; init; } = "";
    [Field(10)] public bool Live { get; init; }
    [Field(11)] public int Pirates { get; init; }
    [Field(12)] public int Patrols { get; init; }
    [Field(13)] public int Traders { get; init; }
    [Field(14)] public int Pilots { get; init; }
    [Field(15)] public int Belts { get; init; }
    [Field(16)] public int Stations { get; init; }
    [Field(17)] public long AtUnix { get; init; }
    /// <summary>
    /// DepositTonnes and DepositGrades share a MaxLength of 32, and both default to empty arrays
    /// rather than null.
    /// </summary>
    [Field(18, MaxLength = 32)] public double[] DepositTonnes { get; init; } = [];
    [Field(19, MaxLength = 32)] public byte[] DepositGrades { get; init; } = [];
    [Field(20)] public int Pools { get; init; }
    [Field(21)] public int DeepSites { get; init; }
    [Field(22)] public int HiddenSites { get; init; }
    [Field(23)] public int Count { get; init; }
}

[Message(713)]
public sealed record FleetNotice
{
    /// <summary>
    /// Because Report is marked required and has a setter, an object initializer must assign it,
    /// and it can still be reassigned after construction. This differs from the init-only
    /// properties elsewhere in these records.
    /// </summary>
    [Field(1)] public required FleetReport Report { get; set; }
}

[Message(714)]
public sealed record LogoutSummary
{
    [Field(1)] public long SinceUnix { get; init; }
    [Field(2)] public int Deliveries { get; init; }
    [Field(3)] public double TonnesDelivered { get; init; }
    [Field(4)] public int Losses { get; init; }
    /// <summary>
    /// Each nested FleetReport keeps its own length limits on strings and arrays. MaxLength here
    /// gives 64 for the array as a whole, which defaults to empty.
    /// </summary>
    [Field(5, MaxLength = 64)] public FleetReport[] Reports { get; init; } = [];
}
