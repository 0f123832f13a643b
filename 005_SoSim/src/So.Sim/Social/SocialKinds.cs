namespace So.Sim.Social;

/// <summary>
/// The nine standing levels a book ranks a pilot at, worst first (<see cref="StandingRules.Level"/>).
/// The ordinals are read: a level's word is <c>LevelWords[level - 1]</c>, its rank <c>level - 4</c> (Listed 0 to Chartered 5).
/// </summary>
public enum StandingLevel : byte { Wanted = 1, Barred, Unwelcome, Listed, Known, Trusted, Bonded, Sworn, Chartered }

/// <summary>A pact's terms; a pact may carry several. <see cref="Unknown"/> marks a word that named no term.</summary>
[Flags]
public enum PactTerms
{
    None = 0,
    Tribute = 1,
    NonAggression = 2,
    Access = 4,
    Standing = 8,
    All = Tribute | NonAggression | Access | Standing,
    Unknown = 16,
}

/// <summary>Who a pact is with: another empire's crown, or the Peoples.</summary>
public enum PactParty { Crown, Peoples }

/// <summary>How dangerous a system is to one pilot, least first.</summary>
public enum Danger { Safe, Caution, Dangerous, Hostile }

/// <summary>One reason behind a <see cref="DangerReading"/>.</summary>
public enum DangerReason
{
    HolderWanted, HolderBarred, HolderUnwelcome, HolderTrusted, HolderWarned, HolderNeutral, AtWarWithYours,
    WantedByPirates, PiratesFriendly, PiratesWardTravel, PirateSpace, PiratesLooking, LowSecurity, BlackHole, Sovereign,
}

/// <summary>Hazards the danger read is told about from outside the map.</summary>
[Flags]
public enum DangerHazards { None = 0, Sovereign = 1, SovereignWarned = 2 }

/// <summary>A member's role in an alliance, least first (the values are So.Contracts' AllianceRoleCode's).</summary>
public enum AllianceRole { Member, Officer, Leader }

/// <summary>The portfolios an alliance's leader hands to members.</summary>
[Flags]
public enum Portfolio { Treasury = 1 }

/// <summary>Whose people an empire is: its founders' origin.</summary>
public enum EmpireIdentity { None, Human, Machine, Living }

/// <summary>Where an alliance stands on the road to empire.</summary>
public enum EmpireStatus { None, Claimant, Empire, Suspended, Fallen }

/// <summary>What one step of the empire law did.</summary>
public enum EmpireEvent { None, Claimed, Promoted, ClaimLost, ClaimPaused, Suspended, Restored, Fallen }

/// <summary>Where a customs picket stands, none outside the core.</summary>
public enum PicketPlace { None, OuterCore, InnerCore, Capital }

/// <summary>A port bar's kind: its people's, or a pirate pit (the values are So.Contracts' BarKindCode's).</summary>
public enum BarKind { Sol = 1, Calcine, Ossari, Hush, Pit }
