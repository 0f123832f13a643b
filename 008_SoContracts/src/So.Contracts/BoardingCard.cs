
namespace So.Contracts;

/// <summary>
/// Server → Client: the boarding menu for one target.
/// </summary>
[Message(832)]
public sealed record BoardingCard
{
    /// <summary>
    /// Blocked defaults to BoardBlockCode.None, which is 0 and means boarding is open. A
    /// BoardStart's AbandonFleetId is meant to name one of the AbandonChoices below.
    /// </summary>
    [Field(1)] public uint TargetShipId { get; init; }

    /// <summary>One entry per boarding action, at most 4.</summary>
    [Field(2, MaxLength = 4)] public BoardOddsInfo[] Odds { get; init; } = [];

    /// <summary>Why boarding is closed; the default value when open.</summary>
    [Field(3)] public BoardBlockCode Blocked { get; init; }

    /// <summary>
    /// ActiveAction reads 0 when this is false, and 0 is also TakeFuel, so check Active before
    /// reading ActiveAction, Done or Needed.
    /// </summary>
    [Field(4)] public bool Active { get; init; }

    /// <summary>The action of the attempt in flight (0 when !Active).</summary>
    [Field(5)] public BoardActionCode ActiveAction { get; init; }

    /// <summary>How many steps of an active chained action have landed (Done of Needed);
    /// 0 otherwise.</summary>
    [Field(6)] public int Done { get; init; }

    /// <summary>Chain length for an active chained action (Done of Needed); 0 otherwise.</summary>
    [Field(7)] public int Needed { get; init; }

    /// <summary>Boarding attempts survived on the target.</summary>
    [Field(8)] public int Attempts { get; init; }

    /// <summary>Target was previously captured by the requesting captor's side.</summary>
    [Field(9)] public bool CapturedBefore { get; init; }

    /// <summary>Captor fleet is at its ship cap, so a new prize would be rejected.</summary>
    [Field(10)] public bool FleetFull { get; init; }

    /// <summary>
    /// Captor fleets present, ordered for the abandon step; at most 8.
    /// </summary>
    [Field(11, MaxLength = 8)] public AbandonChoiceInfo[] AbandonChoices { get; init; } = [];
}

/// <summary>
/// One captor fleet an Abandon can leave, as the boarding card lists it.
/// </summary>
[Message(1561)]
public sealed record AbandonChoiceInfo
{
    [Field(1)] public uint FleetId { get; init; }

    [Field(2, MaxLength = 32)] public string Name { get; init; } = "";

    [Field(3, MaxLength = 64)] public string Hull { get; init; } = "";

    /// <summary>The captor ship's value in credits.</summary>
    [Field(4)] public long Value { get; init; }

    [Field(5)] public int Modules { get; init; }

    [Field(6)] public double CargoTonnes { get; init; }

    /// <summary>Already bound to another prize.</summary>
    [Field(7)] public bool Bound { get; init; }
}
