
/*
 * Holds one fort's state as an immutable record: where it is, who owns it, how far building or
 * repair has gone, what it costs, its parts and modules, and its combat and field toggles. The
 * record carries a Message number, and each property carries a Field number, through attributes.
 * Strings and arrays start out empty rather than null. Instances compare by value, but arrays
 * compare by reference, so two forts with equal array contents in separate arrays are unequal.
 */
namespace So.Contracts;

[Message( 6675u )]
public sealed record FortInfo
{
    [Field( 1 )] public uint FortId { get; init; }
    [Field( 2 )] public uint SystemId { get; init; }
    [Field( 3 )] public uint BodyId { get; init; }
    [Field( 4 )] public uint GateId { get; init; }
    [Field( 5 )] public double X { get; init; }
    [Field( 6 )] public double Y { get; init; }
    [Field( 7 )] public FortSizeCode Size { get; init; }
    [Field( 8 )] public FortLookCode Look { get; init; }
    [Field( 9 )] public FortStateCode State { get; init; }
    [Field( 10 )] public bool Dark { get; init; }
    [Field( 11, MaxLength = 64 )] public string Model { get; init; } = "";
    [Field( 12, MaxLength = 64 )] public string OwnerName { get; init; } = "";
    [Field( 13 )] public bool YouOwn { get; init; }
    [Field( 14 )] public bool YourSide { get; init; }
    /// <summary>
    /// Layers is nullable but defaults to an empty array, so readers must handle both an empty
    /// array and a null set explicitly by an initializer.
    /// </summary>
    [Field( 15, MaxLength = 3 )] public double[]? Layers { get; init; } = [];
    [Field( 16 )] public double SiteHealth { get; init; }
    [Field( 17 )] public double Done { get; init; }
    [Field( 18 )] public bool Attacking { get; init; }
    [Field( 19, MaxLength = 12 )] public FortPartLine[] Parts { get; init; } = [];
    [Field( 20 )] public int Builders { get; init; }
    [Field( 21 )] public double AssemblySeconds { get; init; }
    [Field( 22, MaxLength = 16 )] public GateLineInfo[] RestoreBill { get; init; } = [];
    [Field( 23 )] public long RestoreCredits { get; init; }
    [Field( 24, MaxLength = 16 )] public CargoLine[] RepairBill { get; init; } = [];
    [Field( 25 )] public long UpkeepPerWeek { get; init; }
    [Field( 26 )] public double ArrearsSeconds { get; init; }
    [Field( 27, MaxLength = 16 )] public GateContributionInfo[] Contributions { get; init; } = [];
    [Field( 28, MaxLength = 64 )] public string Function { get; init; } = "";
    [Field( 29, MaxLength = 6 )] public FortModuleLine[] Modules { get; init; } = [];
    [Field( 30 )] public int Slots { get; init; }
    [Field( 31 )] public FortTargetCode Target { get; init; }
    [Field( 32 )] public bool HoldFire { get; init; }
    [Field( 33 )] public bool RailOn { get; init; }
    [Field( 34 )] public int PlatformCap { get; init; }
    [Field( 35 )] public bool Covers { get; init; }
    [Field( 36 )] public bool Sensors { get; init; }
    [Field( 37 )] public int Attackers { get; init; }
    [Field( 38 )] public double AttackerDps { get; init; }
    [Field( 39 )] public bool HasField { get; init; }
    [Field( 40 )] public bool FieldOn { get; init; }
    /// <summary>
    /// Field numbers jump from 40 to 43 here because 41 and 42 are declared last, so declaration
    /// order does not follow field numbering.
    /// </summary>
    [Field( 43 )] public bool Npc { get; init; }
    [Field( 44 )] public bool Protected { get; init; }
    [Field( 45 )] public string Warlord { get; init; } = "";
    [Field( 46 )] public int AnchorsTotal { get; init; }
    [Field( 47 )] public int AnchorsCut { get; init; }
    /// <summary>
    /// Like Layers, HoldParts and RestoreHold are nullable with empty defaults, so an initializer
    /// can still set them to null.
    /// </summary>
    [Field( 41, MaxLength = 24 )] public string[]? HoldParts { get; init; } = [];
    [Field( 42, MaxLength = 16 )] public double[]? RestoreHold { get; init; } = [];
}
