namespace So.Sim.Territory;

// Where So.Contracts carries one of these on the wire (FortLookCode, FortSizeCode, FortStateCode, FortTargetCode,
// GateStatusCode, HolderKindCode, HoldingPhaseCode, DockRuleCode, DefensePolicyCode), the values are the codes'.

/// <summary>A star fort's size, smallest first; <see cref="StarForts.Def"/> reads the ordinal, a DefenceUnit's tier carries it.</summary>
public enum FortSize { None, Watchpost, Redoubt, Bastion, Citadel }

/// <summary>Whose colours a fort and its parts are in: standard, printed (AI origins) or grown (organic origins).</summary>
public enum FortLook { Standard, Protocol, Grown }

/// <summary>Where a fort's assembly stands.</summary>
public enum FortState { Building = 0, Restoring = 3 }

/// <summary>The order a fort's guns take attackers in.</summary>
public enum FortTarget { First, Largest, Smallest, Nearest }

/// <summary>A fort bay piece's kind (<c>mod_&lt;kind&gt;</c>), a sensor array, or a firewall node (Core).</summary>
public enum FortModuleKind { None, Gun, Shield, Armour, Dock, Field, Sensor, Depot, Core }

/// <summary>The function a fort's function part adds.</summary>
public enum FortFunction { None, Refinery, Depot, Rail }

/// <summary>Why a part cannot go into a fort, or None when it can.</summary>
public enum FortPartRefusal { None, NotAPart, WrongSize, WrongLook, WrongPeople, NeedsAdapter, NoRoom }

/// <summary>What a holding's defence unit is.</summary>
public enum DefenceKind { Garrison, Patrol, Platform, Fort }

/// <summary>A holding's phase: nobody's title on it, held, or contested in a window.</summary>
public enum HoldingPhase { Open, Held, Contested }

/// <summary>Why the territory rules refuse an event, or None.</summary>
public enum TerritoryRefusal { None, Invalid, NotPresent, NotOwner, NotClaimable, AlreadyHeld, Protected, DefencesUp, WindowOpen, Limit }

/// <summary>Why a jump gate refuses a build, a link or a passage, or None.</summary>
public enum GateRefusal
{
    None, Skill, NotControlled, LegLength, TooClose, NotLinked, Building, Damaged, Dormant, Abandoned, NotAbandoned,
    WarBan, Anonymous, WrongSide,
}

/// <summary>A jump gate's state.</summary>
public enum GateStatus { Active, Dormant, Abandoned, Building, Damaged }

/// <summary>The answer to a gate restoration order: refused for a reason, or Done.</summary>
public enum GateWorkRefusal { Done, NoGate, NotEngineered, NoDamage, Busy }

/// <summary>How rich a body is, poorest first.</summary>
public enum Richness { Barren, Moderate, Rich }

/// <summary>What kind of holder a <see cref="Holder"/> is.</summary>
public enum HolderKind { None, Faction, Player }

/// <summary>Why an NPC fort stands where it stands.</summary>
public enum NpcFortRule { OriginHome, PirateCapital, MinorPower, InnerGate, OuterRich, PirateStronghold, Gate, Civilian }

/// <summary>Who may dock at a holding.</summary>
public enum DockRule { Public = 0, MembersAndTraders = 2, Citizens = 3 }

/// <summary>What a holding's defences do.</summary>
public enum DefensePolicy { DefendOnly }

/// <summary>What happened to a pocket gate tie.</summary>
public enum PocketEventKind { Connected, Displaced, Warn, Lost, AttemptFailed }

/// <summary>One movement a settlement enacts on stock.</summary>
public enum MoveKind { Lock, Unlock, Seize, Forward }
