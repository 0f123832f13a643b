using So.Sim.Languages;
using So.Sim.World;

namespace So.Sim.Fitting;

/// <summary>
/// A fittable ship module: what it draws, what it weighs, and the stats it gives (or
/// draws).
/// </summary>
public sealed record ModuleDef(
    string Id, string Name, ModuleType Type, double DrawPu, double MassTonnes)
{
    /// <summary>Weapon stats, if the module has any.</summary>
    public BeamStats? Beam { get; init; }

    /// <summary>Propulsion stats, if the module has any.</summary>
    public DriverStats? Driver { get; init; }

    /// <summary>Mining stats, if the module has any.</summary>
    public MiningStats? Mining { get; init; }

    /// <summary>Cargo-bay stats, if the module has any.</summary>
    public BayStats? Bay { get; init; }

    /// <summary>Lighting stats, if the module has any.</summary>
    public LightStats? Light { get; init; }

    /// <summary>Scoop stats, if the module has any.</summary>
    public ScoopStats? Scoop { get; init; }

    /// <summary>Tractor stats, if the module has any.</summary>
    public TractorStats? Tractor { get; init; }

    /// <summary>Sustained force, in kN.</summary>
    public double ThrustKn { get; init; }

    /// <summary>The module's own spool timing.</summary>
    public EngineSpool Spool { get; init; }

    /// <summary>Hold capacity, in tonnes.</summary>
    public double CargoTonnes { get; init; }

    /// <summary>Passenger service berths.</summary>
    public int Berths { get; init; }

    /// <summary>Refrigerated-hold capacity, in tonnes.</summary>
    public double ColdTonnes { get; init; }

    /// <summary>Labs added by a lab module.</summary>
    public int LabSize { get; init; }

    /// <summary>Medical-ward beds.</summary>
    public int Beds { get; init; }

    /// <summary>Specimen storage capacity.</summary>
    public int Specimens { get; init; }

    /// <summary>Contact-sensor radius in km.</summary>
    public double DetectionKm { get; init; }

    /// <summary>Biggest language pack a translator module accepts.</summary>
    public double TranslatorCap { get; init; }

    /// <summary>The form of language a translator module handles.</summary>
    public TranslatorForm TranslatorForm { get; init; }

    /// <summary>The standing rank an unknown tongue must already be met at before this
    /// translator can reach past it.</summary>
    public int TranslatorGateRank { get; init; }

    /// <summary>How many gates a jump charger can skip beyond a standard gate-to-gate leap.
    /// <c>0</c> on every other kind.</summary>
    public int LongJumpSkip { get; init; }

    /// <summary>A jump charger's chain-jump rating. <c>0</c> on every other kind.</summary>
    public int ChainJumps { get; init; }

    /// <summary>Bid-price multiplier contributed by a market-intel module. 0 on every other kind.</summary>
    public double ValueF { get; init; }

    /// <summary>The socket standard this module fits.</summary>
    public SocketStandard Standard { get; init; }

    /// <summary>Whether this driver can use its extra envelope.</summary>
    public bool Afterburner { get; init; }

    /// <summary>Per-pair turn-rate multiplier a light-port driver adds.</summary>
    public double TurnShare { get; init; }

    /// <summary>Acceleration multiplier applied when this driver runs in reverse.</summary>
    public double ReverseShare { get; init; }

    /// <summary>Whether this driver can surge past its envelope.</summary>
    public bool Surge { get; init; }

    /// <summary>How many field-refinery modules an adapter can carry. 0 on every other kind.</summary>
    public int AdapterModules { get; init; }

    /// <summary>Ore a field refinery processes. 0 on every other kind.</summary>
    public double FieldRefineryTph { get; init; }

    /// <summary>Largest module size an adapter fits.</summary>
    public ModuleSize AdapterMaxSize { get; init; }

    /// <summary>How hard this module hides the hull from observers.</summary>
    public double Concealment { get; init; }

    /// <summary>How hard this module's cloak holds against another hull's tracker.</summary>
    public double CloakStrength { get; init; }

    /// <summary>How hard this module's tracker reads a cloaked hull.</summary>
    public double TrackerStrength { get; init; }

    /// <summary>How much this module's jammer worsens comms bandwidth.</summary>
    public double JammerStrength { get; init; }

    /// <summary>The radius inside which a network intruder can confront a contact.</summary>
    public double IntrusionRange { get; init; }

    /// <summary>The firewall threshold a network intruder's probes must exceed.</summary>
    public double FirewallPoints { get; init; }

    /// <summary>Whether this module hardens cargo against raiders.</summary>
    public bool Hardened { get; init; }

    /// <summary>Collection stats, if the module has any.</summary>
    public CollectorStats? Collector { get; init; }

    /// <summary>The hazard class this module is built to resist; <see langword="null"/> if none.</summary>
    public HazardResist? Counter { get; init; }

    /// <summary>Fuel-scoop intake rate.</summary>
    public double FuelScoop { get; init; }

    /// <summary>The id of the module this one derives from, if any.</summary>
    public string? BaseId { get; init; }

    /// <summary>The socket standard this module was adapted from, if any.</summary>
    public SocketStandard? AdaptedFrom { get; init; }

    /// <summary>Sensor factor; <c>1.0</c> unless set.</summary>
    public double SensorFactor { get; init; } = 1.0;

    /// <summary><see cref="BaseId"/> when set, otherwise <see cref="Id"/>.</summary>
    public string RootId => BaseId ?? Id;

    /// <summary>The original <see cref="ModuleKind"/> a jump charger was charged from, if any.</summary>
    public ModuleKind? AltKind { get; init; }

    /// <summary>Whether this module is a compact unit.</summary>
    public bool Compact { get; init; }
    /// <summary>
    /// Like the stat blocks above, each of these stays null unless the definition sets it, so
    /// readers must check for null before using one.
    /// </summary>
    public PointDefenceStats? PointDefence { get; init; }
    public DecoyStats? Decoy { get; init; }
    public EmpStats? Emp { get; init; }
    public InterdictionStats? Interdiction { get; init; }
    public DampenerStats? Dampener { get; init; }
    /// <summary>
    /// Scalars without an initialiser default to 0, and flags default to false, so a module
    /// contributes only what its definition sets.
    /// </summary>
    public double DampenerResist { get; init; }
    public ShardScreenStats? Screen { get; init; }
    public double ShieldBoost { get; init; }
    public double ShieldRegenBoost { get; init; }
    /// <summary>
    /// Defaults to false; only definitions that set it are EMP rated.
    /// </summary>
    public bool EmpRated { get; init; }
    public double ArmourBoost { get; init; }
    public double HullBoost { get; init; }
    public double ArmourRegrowth { get; init; }
    public double PoolRegrowth { get; init; }
    public double EmpProtection { get; init; }
    public int BoardingPoints { get; init; }
    public int CapturePoints { get; init; }
    /// <summary>
    /// Null unless the module carries unique stats.
    /// </summary>
    public UniqueStats? Unique { get; init; }
    /// <summary>
    /// Defaults to false when the definition leaves it unset.
    /// </summary>
    public bool InternalOk { get; init; }

    /// <summary>Fuel units this module holds or uses.</summary>
    public double FuelUnits { get; init; }
    /// <summary>
    /// Kept apart from the positional DrawPu; it stays 0 unless the definition sets it.
    /// </summary>
    public double GridPu { get; init; }
    public bool OreOnly { get; init; }
    public bool AmmoOnly { get; init; }
    public bool RegrowOrgan { get; init; }
    public double HoseRate { get; init; }
    /// <summary>
    /// Any positive count makes the module a hold through HoldType.
    /// </summary>
    public int ColonistPods { get; init; }
    public int EscortUnits { get; init; }
    /// <summary>
    /// Both capacitor figures default to 0, so a module without them adds no capacitor.
    /// </summary>
    public double CapacitorPuS { get; init; }
    public double CapacitorRatePu { get; init; }
    public double SunVanePu { get; init; }
    public double MenderRate { get; init; }
    /// <summary>
    /// Null unless the module carries a repair beam; Scanner below follows the same rule.
    /// </summary>
    public RepairBeamStats? RepairBeam { get; init; }
    /// <summary>
    /// Defaults to 0 when the definition leaves it unset.
    /// </summary>
    public int HatchGuard { get; init; }
    public ScannerStats? Scanner { get; init; }
    /// <summary>
    /// Any positive count makes the module a hold through HoldType.
    /// </summary>
    public int Prisoners { get; init; }
    /// <summary>
    /// Not part of HoldType, so a module carrying only hidden tonnage is not treated as a hold.
    /// </summary>
    public double HiddenTonnes { get; init; }

    /// <summary>Whether this driver auto-assists dockings.</summary>
    public bool DockAssist { get; init; }
    /// <summary>
    /// True when any of the six storage figures is above zero. Example: a module with only
    /// FuelUnits = 5 counts as a hold, while one with Beds = 4, Specimens = 10 or HiddenTonnes = 2
    /// and nothing else does not, since those are left out of the test. Negative values count the
    /// same as zero.
    /// </summary>
    public bool HoldType => CargoTonnes > 0 || ColdTonnes > 0 || Berths > 0
        || FuelUnits > 0 || ColonistPods > 0 || Prisoners > 0;
}
