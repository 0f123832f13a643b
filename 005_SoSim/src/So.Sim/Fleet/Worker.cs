namespace So.Sim.Fleet;

using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Loss;
using So.Sim.Traffic;

/// <summary>A hired ship in the living fleet: moves as its own Npc vessel, carries Fit, Delivered, UsableCargo and Fuel,
/// follows its FleetOrder, and may be seized under Captured. Every Order or Contract write notifies the vessel's model.</summary>
public sealed class Worker
{
    /// <summary>The hiring owner. Setting a different owner notifies the vessel's model with the previous owner.</summary>
    public required Guid Owner { get => _owner; set
        { if (_owner == value) return; var was = _owner; _owner = value; Ship?.Model?.OwnerChanged(Ship, was); } }
    /// <summary>
    /// The Owner setter compares first, so reassigning the same owner sends no OwnerChanged.
    /// </summary>
    private Guid _owner;
    /// <summary>One instance = one hired ship. Name is captain, not class; Fit is the ship; The order is intent; Phase is execution.
    /// Its <see cref="Npc"/> vessel carries the ship's course and position from Model, so the traffic browser reads the hired ship on its route.</summary>
    public required uint FleetId { get; init; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Fit and most fields here notify nothing. Only Owner, Order, Contract and Revision reach the
    /// model.
    /// </summary>
    public required Fit Fit { get; set; }
    /// <summary>The standing order (GDD §8.2): a captain's single job at a time. Every write notifies the vessel's model.</summary>
    public FleetOrder Order { get => _order; set { _order = value; Ship?.Model?.OrderChanged(Ship); } }
    /// <summary>
    /// Unlike Owner, Order notifies on every write, even when the value is unchanged.
    /// </summary>
    private FleetOrder _order = new();
    /// <summary>
    /// LastOrder is a plain property, so writing it sends no notification.
    /// </summary>
    public FleetOrder LastOrder { get; set; }
    public WorkerPhase Phase { get; set; }
    public WaitReason Waiting { get; set; } = WaitReason.None;
    public bool Recalled { get; set; }
    public int ScoutIndex { get; set; }
    public double Delivered { get; set; }
    public int RangeJumps { get; set; } = int.MaxValue;
    public double UsableCargo { get; set; }
    public double Fuel { get; set; }
    public long Spent { get; set; }
    public Encounter? Fight { get; set; }
    public bool Replacement { get; set; }
    public bool EscortHold { get; set; }
    /// <summary>GDD §8.3 Escort: the guarded ship (0 = none) and its share of the blast this tick.</summary>
    public uint EscortAttack { get; set; }
    /// <summary>
    /// Both shares start at 1.0, the full share.
    /// </summary>
    public double ShieldShare { get; set; } = 1.0;
    public double ArmourShare { get; set; } = 1.0;
    public EscortSituation? Situation { get; set; }
    /// <summary>
    /// Each write calls Changed(this), with no equality check.
    /// </summary>
    public long Revision { get => _revision; set { _revision = value; Ship?.Model?.Changed(this); } }
    private long _revision;
    /// <summary>
    /// Ship is null until attached, so writes made before then send no notifications at all.
    /// </summary>
    internal Npc? Ship { get; set; }
    /// <summary>Who pays, and for how long the contract holds the crew (GDD §8.5, §16.10 — a wage, or credits on≈delivery).
    /// Every write notifies the vessel's model.</summary>
    public MercenaryContract? Contract { get => _contract; set { _contract = value; Ship?.Model?.OrderChanged(Ship); } }
    /// <summary>
    /// Contract reports through OrderChanged, the same hook as Order.
    /// </summary>
    private MercenaryContract? _contract;
    public long CommissionDue { get; set; }
    /// <summary>The escort tally (GDD §8.3): every combat frame this ship is in adds its per-tick NPC kills — the mission's kills stat.</summary>
    public int Kills { get; set; }
    public int PlayerKills { get; set; }
    /// <summary>Why the contract became non-runnable (GDD §8.7).</summary>
    public string LostCause { get; set; } = "";
    public bool Captured { get; set; }
    /// <summary>Owner-deliberate leave-behind on a lost convoy (GDD §9.3): until <see cref="AbandonedUntilUnix"/> the crew SKIPS
    /// the mission.</summary>
    public Guid AbandonedBy { get; set; }
    public long AbandonedUntilUnix { get; set; }
    /// <summary>Interdicted mid-escort (GDD §8.3 break-off), repairs possible: hold on the captain's repair order until the
    /// guarded ship arrives, then re-attach. Never handed back as broke on a contract that pays on acceptance.</summary>
    public bool RejoinWhenRepaired { get; set; }
    /// <summary>The guarded ship's recent combat-frame mean bearing (deg) the crew observed — read during
    /// an engagement but FROZEN when the frame clears, so the bearing at the attacking arc's end
    /// stays the intercept's and the trailing turn back out is not re-observed as an attacker's.</summary>
    public double EscortTracking { get; set; }
    /// <summary>Hold at the gate with Boarding (GDD §9.1): the ship boards nothing; drop the hold to board next tick.</summary>
    public bool HoldOnBoarding { get; set; }
    public bool Volley { get; set; }
    public double BreakOff { get; set; } = 0.25;
    /// <summary>The depot a depot-visit round trip stopped at (GDD §8.1): the ship idled there on its way out so its SENT date
    /// reads past the visit it is answering — cleared when the leg report returns.</summary>
    public uint? DepotVisit { get; set; }
    public int RetreatJumps { get; set; } = 6;
    /// <summary>Embarked on a carrier (GDD §7.5 Ride the Boat): the worker rides along instead of flying itself — no course of its
    /// own; the embarkation pins its vessel to the carrier's position each tick.</summary>
    public bool Riding { get; set; }
    public bool EscortCollect { get; set; }
    public bool Fled { get; set; }
    /// <summary>An escort traveller watching a lode group (GDD §8.3 Group Escort): which system the group counts as one hull in (0 = alone) and
    /// when its wait began (-1 = not waiting) — after the group deadline the laggard leaves on its own leg.</summary>
    public uint HoldSystem { get; set; }
    /// <summary>
    /// Not waiting is marked by -1, not 0.
    /// </summary>
    public long GroupWaitSince { get; set; } = -1;
    public string Crafter { get; set; } = "";
    public string Living { get; set; } = "";
    /// <summary>Write-off insurance (GDD §13.4): the owner's cover payable when the crew is lost — none by default.
    /// Appraisal = the hull's cost plus every fitted module at <see cref="Shipyards.ModuleValue"/>.</summary>
    public InsurancePolicy Insurance { get; set; } = new();
    public int LaunchTicks { get; set; } = 30;
    /// <summary>The recent systems, newest first.</summary>
    public List<uint> Trail { get; } = new();
    /// <summary>The mining-yield stat (GDD §7.1): ore tonnes this hull's mining lasers pull per second.</summary>
    public double MiningRate => Fit.MiningLasers.Sum(m => m.Module.Mining.TonnesPerMinute) / 60.0;
    public bool PrizeSlot { get; set; }
    public bool PrizeJumps { get; set; }
    public HomePlace? TripDest { get; set; }
    /// <summary>The expected-haul lode's id; 0 = nothing found the game can name.</summary>
    public int TripLode { get; set; }
    public double PassStart { get; set; }
    public uint GuardShip { get; set; }              // escort: the attacker raking a threatened message ship
    public int TripBelt { get; set; } = -1;
    public bool SearchedEmpty { get; set; }          // ore search (GDD §8.1) found no fix
    public bool EscortScreen { get; set; }           // dispatched to SCREEN a freighter's pickup rather than guard one already there
    public bool EscortFocus { get; set; }
    public long CoverUntil { get; set; }
    /// <summary>The system center this worker holds at between trips (GDD §12.5) — plugged-in PLACE, not a named-group membership; a deep-space standing order the new-group button materialises into a group. Null = a plain worker.</summary>
    public Vec2? HoldPoint { get; set; }
}
