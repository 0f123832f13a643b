namespace So.Contracts;

// A report of another ship's hull, outfit and cargo as read by a scan.
[Message(3100)]
public sealed record ShipScanReport
{
    // The scanned ship's id.
    [Field(1)] public required uint ShipId { get; init; }
    // The hull's display name.
    [Field(2, MaxLength = 64)] public required string Name { get; init; }
    // The owning faction's key. Empty when the ship has no known faction.
    [Field(3, MaxLength = 32)] public required string Faction { get; init; }
    // The hull's class key ("transport", "battlecruiser", ...).
    [Field(4, MaxLength = 32)] public required string HullClass { get; init; }
    // The hull's base power tier.
    [Field(5)] public required int Tier { get; init; }
    // The owning faction's power rank among all factions (0 = the strongest).
    [Field(6)] public required int Rank { get; init; }
    // The installed modules' kinds, lower-cased ("engine", "weapon", ...).
    [Field(7, MaxLength = 8)] public required string[] ModuleKinds { get; init; }
    // The hold's size relative to the baseline hold.
    [Field(8)] public required double HoldShare { get; init; }
    // The cargo contents, each element "<name> xN" (e.g. "Ore x3").
    [Field(9, MaxLength = 16)] public required string[] Cargo { get; init; }
    // True when the hold could not be read.
    [Field(10)] public required bool CargoHidden { get; init; }
    // True when the hold carries goods not assigned to any faction.
    [Field(11)] public required bool GeneralGoods { get; init; }
    /// <summary>
    /// Separate from ModuleKinds: field 12 allows up to 32 entries against 8 there, so the two
    /// lists need not match entry for entry.
    /// </summary>
    [Field(12, MaxLength = 32)] public required string[] Modules { get; init; }
    /// <summary>
    /// Set independently of Bounty in this record; read each field on its own.
    /// </summary>
    [Field(13)] public required bool Wanted { get; init; }
    /// <summary>
    /// Held as a long rather than an int, so bounty values beyond the 32-bit range still fit.
    /// </summary>
    [Field(14)] public required long Bounty { get; init; }
    // True when the scan read the ship's contagion state.
    [Field(15)] public required bool ContagionRead { get; init; }
    // The contamination kinds read off the hull.
    [Field(16, MaxLength = 8)] public required string[] Contamination { get; init; }
    // True when the hull carries a biohazard.
    [Field(17)] public required bool Biohazard { get; init; }
    // True when the scanning ship has no outfit scanner.
    [Field(18)] public required bool NoOutfitScanner { get; init; }
    // True when the scanning ship has no cargo scanner.
    [Field(19)] public required bool NoCargoScanner { get; init; }
}
