/*
 * Declares a shared set of numbered codes as enums for commands, states, notices and kinds, plus
 * two static classes of constants, all in one namespace. Every enum member is given an explicit
 * number, so a member keeps its value if lines are reordered, but editing a number changes how any
 * existing raw number converts back. Byte-backed enums hold 0 to 255, and int-backed ones use the
 * full int range. A cast from a number with no matching member gives an unnamed value rather than
 * an error. None of these types holds state or calls another.
 */
namespace So.Contracts;

/// <summary>
/// Backed by int. A default-initialized BodyKind field reads as Planet because Planet is 0.
/// </summary>
public enum BodyKind : int {
    Planet = 0,
    Moon = 1,
    Station = 2,
    DwarfPlanet = 3,
}

/// <summary>
/// Backed by byte, so only 0 to 255 fit. An unchecked cast of the int 256 first truncates to 0 and
/// reads as None. None being 0 also makes None the default value.
/// </summary>
public enum BodyMarkCode : byte {
    None = 0,
    Sealed = 1,
    Scorched = 2,
    Bloomed = 3,
    Grafted = 4,
    Overgrown = 5,
    Quarantined = 6,
}

/// <summary>
/// Backed by int, with members numbered 0 to 10 without gaps. The default value is Store, since no
/// member is reserved for "nothing".
/// </summary>
public enum BrokerCommandCode : int {
    Store = 0,
    List = 1,
    Cancel = 2,
    Buy = 3,
    Bid = 4,
    PlaceOrder = 5,
    Sell = 6,
    Reprice = 7,
    SplitSell = 8,
    CancelBuy = 9,
    SplitBids = 10,
}

/// <summary>
/// Byte-backed with members 0 to 6, so the default reads as Build.
/// </summary>
public enum BuildKindCode : byte {
    Build = 0,
    Copy = 1,
    Print = 2,
    Component = 3,
    CraftRecipe = 4,
    Module = 5,
    Report = 6,
}

/// <summary>
/// Members run 0 to 14 without gaps on a byte. A cast of 15 gives an unnamed value whose ToString
/// is "15".
/// </summary>
public enum BurstStyleCode : byte {
    Blast = 0,
    ScreenUp = 1,
    ScreenHit = 2,
    ProofSplit = 3,
    SporeCloud = 4,
    Latched = 5,
    Corroded = 6,
    Burning = 7,
    Capsule = 8,
    Cojam = 9,
    Cyclone = 10,
    Exchange = 11,
    Gga = 12,
    Husk = 13,
    Tempest = 14,
}

/// <summary>
/// Notices are numbered 0 to 9. Cleared is 0, so it is also what an unset field holds.
/// </summary>
public enum CampNoticeCode : int {
    Cleared = 0,
    Abandoned = 1,
    RaidPaid = 2,
    RaidEmpty = 3,
    CoronaBurn = 4,
    StormBurn = 5,
    VeilBurn = 6,
    ColdBurn = 7,
    CacheOpened = 8,
    LodeStruck = 9,
}

/// <summary>
/// None is 0, so an unset field reads as None. Live, Abandoned and Cleared hold 1 to 3.
/// </summary>
public enum CampStateCode : int {
    None = 0,
    Live = 1,
    Abandoned = 2,
    Cleared = 3,
}

/// <summary>
/// Commands are numbered 0 to 10 without gaps, and Query is the default.
/// </summary>
public enum ChartCommandCode : int {
    Query = 0,
    Copy = 1,
    Read = 2,
    Share = 3,
    File = 4,
    Withdraw = 5,
    ReadLibrary = 6,
    Sell = 7,
    Buy = 8,
    Report = 9,
    WriteReading = 10,
}

/// <summary>
/// Four kinds numbered 0 to 3, with Site as the default.
/// </summary>
public enum ChartKindCode : int {
    Site = 0,
    Throat = 1,
    Sector = 2,
    Lane = 3,
}

/// <summary>
/// Notices run 0 to 20 without gaps. Because the numbers are explicit, a new notice can take 21
/// without moving any existing value.
/// </summary>
public enum ChartNoticeCode : int {
    SharedWithYou = 0,
    Shared = 1,
    Filed = 2,
    Withdrawn = 3,
    Read = 4,
    Sold = 5,
    Bought = 6,
    Copied = 7,
    Reported = 8,
    ProbeLaunched = 9,
    ProbeLost = 10,
    ReadingWritten = 11,
    ThroatShifted = 12,
    EdgesCharted = 13,
    SectorRead = 14,
    LaneFound = 15,
    ThroatShifting = 16,
    ControlShifted = 17,
    HazardLane = 18,
    Learned = 19,
    SiteShifted = 20,
}

/// <summary>
/// Numbering here is independent of ChatKind. Whisper is 3 in this enum but 4 in ChatKind, and
/// Party is 1 here but 5 there, so a direct numeric cast between the two enums maps to different
/// names.
/// </summary>
public enum ChatChannel : int {
    Public = 0,
    Party = 1,
    Alliance = 2,
    Whisper = 3,
}

/// <summary>
/// Player is 0 and is the default. Whisper 4, Party 5 and Alliance 6 do not share numbers with the
/// same names in ChatChannel.
/// </summary>
public enum ChatKind : int {
    Player = 0,
    Joined = 1,
    Left = 2,
    Server = 3,
    Whisper = 4,
    Party = 5,
    Alliance = 6,
    Law = 7,
    Op = 8,
}

/// <summary>
/// Commands are numbered 0 to 10, and Observe is the default.
/// </summary>
public enum CivCommandCode : int {
    Observe = 0,
    Donate = 1,
    Dominate = 2,
    Freeze = 3,
    Unfreeze = 4,
    CollectTribute = 5,
    Liberate = 6,
    CancelLiberate = 7,
    Interact = 8,
    CollectBlueprints = 9,
    Oppose = 10,
}

/// <summary>
/// Numeric comparisons rank stages by these numbers. For example, Nascent at 10 compares greater
/// than Spacefaring at 8, and None at 0 is below StoneAge.
/// </summary>
public enum CivStageCode : int {
    None = 0,
    StoneAge = 1,
    Farming = 2,
    PreIndustrial = 3,
    Industrial = 4,
    Electric = 5,
    Computing = 6,
    Orbital = 7,
    Spacefaring = 8,
    MinorPower = 9,
    Nascent = 10,
}

/// <summary>
/// Outcomes are numbered 0 to 8. On is 0, so an unset field reads as On.
/// </summary>
public enum CloakOutcomeCode : int {
    On = 0,
    Off = 1,
    Revealed = 2,
    NoCloak = 3,
    NoSkill = 4,
    TooBig = 5,
    NoPower = 6,
    Recloaking = 7,
    Unable = 8,
}

/// <summary>
/// None is 0 and is the default. The reveal causes run 1 to 8 without gaps.
/// </summary>
public enum CloakRevealCode : int {
    None = 0,
    Fired = 1,
    Damaged = 2,
    Mining = 3,
    Boarding = 4,
    Jumped = 5,
    IonStorm = 6,
    Lost = 7,
    Disrupted = 8,
}

/// <summary>
/// Byte-backed, with cards numbered 0 to 9.
/// </summary>
public enum CodexCardCode : byte {
    Rumour = 0,
    Clue = 1,
    Lead = 2,
    Done = 3,
    Thread = 4,
    Fact = 5,
    Hunt = 6,
    Incident = 7,
    SitePlacement = 8,
    Standing = 9,
}

/// <summary>
/// Idle is 0, so an unset status reads as Idle. The other states run 1 to 8.
/// </summary>
public enum CollectorStatusCode : int {
    Idle = 0,
    Collecting = 1,
    NoSkill = 2,
    WrongCollector = 3,
    TooFast = 4,
    HoldFull = 5,
    PoolEmpty = 6,
    SpinningUp = 7,
    Unpowered = 8,
}

/// <summary>
/// Commands are numbered 0 to 20 without gaps, and Supply is the default.
/// </summary>
public enum ColonyCommandCode : int {
    Supply = 0,
    Collect = 1,
    StartTerraform = 2,
    Settle = 3,
    SetTrade = 4,
    Recruit = 5,
    Offer = 6,
    StartMining = 7,
    SetPriority = 8,
    Claim = 9,
    MoveClaim = 10,
    PlaceRig = 11,
    Unload = 12,
    RepairRig = 13,
    RaiseMast = 14,
    UseTn2 = 15,
    UseAncestorSeed = 16,
    BuildStormShield = 17,
    SetTradeRadius = 18,
    RebuildRig = 19,
    BuildFacility = 20,
}

/// <summary>
/// Reports are numbered 0 to 22 without gaps.
/// </summary>
public enum ColonyReportCode : int {
    TerraformStarted = 0,
    StageDone = 1,
    Habitable = 2,
    EcosystemDone = 3,
    Settled = 4,
    ShortageStarted = 5,
    ShortageEnded = 6,
    TierChanged = 7,
    Captured = 8,
    MiningStarted = 9,
    RigDestroyed = 10,
    MastDestroyed = 11,
    Raided = 12,
    TradeBlocked = 13,
    TradeResumed = 14,
    Blockaded = 15,
    BlockadeLifted = 16,
    WarFront = 17,
    FrontEnded = 18,
    Arrival = 19,
    Fledged = 20,
    Founded = 21,
    Imports = 22,
}

/// <summary>
/// None is 0, and Outpost through Town rise from 1 to 4. A comparison such as tier &gt;= Settlement
/// therefore matches Settlement, Colony and Town.
/// </summary>
public enum ColonyTierCode : int {
    None = 0,
    Outpost = 1,
    Settlement = 2,
    Colony = 3,
    Town = 4,
}

/// <summary>
/// Byte-backed, with kinds numbered 0 to 9.
/// </summary>
public enum CompetitionKindCode : byte {
    SolLoop = 0,
    Regulation = 1,
    StopCount = 2,
    MawRun = 3,
    Marshal = 4,
    Gauntlet = 5,
    BanTable = 6,
    Broker = 7,
    PickTable = 8,
    Racing = 9,
}

/// <summary>
/// Numeric comparisons go by these numbers. Partial at 6 compares greater than Mastery at 5, and
/// Unintelligible at 0 is the default.
/// </summary>
public enum ComprehensionBand : int {
    Unintelligible = 0,
    Fragments = 1,
    Working = 2,
    Conversant = 3,
    Technical = 4,
    Mastery = 5,
    Partial = 6,
}

/// <summary>
/// Three sources numbered 0 to 2, with Contact as the default.
/// </summary>
public enum ComprehensionSource : int {
    Contact = 0,
    Research = 1,
    Calibration = 2,
}

/// <summary>
/// Byte-backed, with only three commands numbered 0 to 2.
/// </summary>
public enum ContractCommandCode : byte {
    Post = 0,
    Cancel = 1,
    List = 2,
}

/// <summary>
/// States are numbered 0 to 7. Launching is 0, so an unset field reads as Launching.
/// </summary>
public enum CraftStateCode : int {
    Launching = 0,
    Defending = 1,
    Attacking = 2,
    Returning = 3,
    Deactivated = 4,
    Working = 5,
    Probing = 6,
    Downed = 7,
}

/// <summary>
/// Byte-backed, with commands numbered 0 to 16 without gaps.
/// </summary>
public enum CrewCommandCode : byte {
    Query = 0,
    Hire = 1,
    Accept = 2,
    Decline = 3,
    Dismiss = 4,
    Aboard = 5,
    Ashore = 6,
    Clone = 7,
    Heal = 8,
    Train = 9,
    Second = 10,
    Ransom = 11,
    Seats = 12,
    Ask = 13,
    Implant = 14,
    RemoveImplant = 15,
    List = 16,
}

/// <summary>
/// Three sources numbered 0 to 2, with Overflow as the default.
/// </summary>
public enum CustodySourceCode : int {
    Overflow = 0,
    OriginFacility = 1,
    WonNoRoom = 2,
}

/// <summary>
/// Standard is 3, not 0. An unset field therefore reads as DefendOnly.
/// </summary>
public enum DefensePolicyCode : int {
    DefendOnly = 0,
    AttackHostiles = 1,
    AttackAllNonAllies = 2,
    Standard = 3,
}

/// <summary>
/// Rules are numbered 0 to 4, with Public as the default.
/// </summary>
public enum DockRuleCode : int {
    Public = 0,
    Members = 1,
    MembersAndTraders = 2,
    Citizens = 3,
    Allowed = 4,
}

public enum EncounterHookCode : int {
    Hail = 0,
    Beacon = 1,
    Reading = 2,
    Visual = 3,
    Dockside = 4,
}

/// <summary>
/// Line codes run 0 to 22 without gaps.
/// </summary>
public enum EncounterLineCode : int {
    Credits = 0,
    Cargo = 1,
    Fuel = 2,
    Standing = 3,
    Damage = 4,
    Wanted = 5,
    Later = 6,
    Flag = 7,
    NoRoom = 8,
    Job = 9,
    Hostiles = 10,
    NoJob = 11,
    Rider = 12,
    Npc = 13,
    Cosmetic = 14,
    Language = 15,
    Hull = 16,
    Knowledge = 17,
    Crew = 18,
    Recruit = 19,
    CabinOffer = 20,
    Signal = 21,
    Tell = 22,
}

/// <summary>
/// None is 0 and is the default. Hulk, Ship and Pod take 1 to 3.
/// </summary>
public enum EncounterObjectCode : int {
    None = 0,
    Hulk = 1,
    Ship = 2,
    Pod = 3,
}

/// <summary>
/// None is 0. LongShot through Easy rise from 1 to 6, so numeric comparisons order them from
/// LongShot up to Easy.
/// </summary>
public enum EncounterOddsCode : int {
    None = 0,
    LongShot = 1,
    Risky = 2,
    Fair = 3,
    Likely = 4,
    Prepared = 5,
    Easy = 6,
}

/// <summary>
/// Phases are numbered 0 to 4, with Open as the default.
/// </summary>
public enum EncounterPhaseCode : int {
    Open = 0,
    Result = 1,
    Expired = 2,
    Later = 3,
    Hail = 4,
}

/// <summary>
/// None is 0 and is the default. Results take 1 to 5.
/// </summary>
public enum EncounterResultCode : int {
    None = 0,
    Good = 1,
    Mixed = 2,
    Bad = 3,
    Destroyed = 4,
    Escaped = 5,
}

/// <summary>
/// No member is numbered 0, so default(EscapeCommandCode) is an unnamed value. Enum.IsDefined
/// returns false for it, and its ToString is "0". The named commands are 1 to 5.
/// </summary>
public enum EscapeCommandCode : byte {

    Play = 1,
    Continue = 2,
    Skip = 3,
    KnowThisGame = 4,
    Never = 5,
}

/// <summary>
/// Numbering starts at Ship = 0, so an unset field reads as Ship.
/// </summary>
public enum EscapeThingCode : byte {

    Ship = 0,
    Beacon = 1,
    Item = 2,
    Beam = 3,
    Hostile = 4,
    TriggerBody = 5,
    Wreck = 6,
}

/// <summary>
/// None is 10 rather than 0. An unset field therefore reads as Follow, not None.
/// </summary>
public enum EscortCommandCode : int {
    Follow = 0,
    AttackTarget = 1,
    Hold = 2,
    Retreat = 3,
    Collect = 4,
    Screen = 5,
    Focus = 6,
    HoldHere = 7,
    Guard = 8,
    DefendYou = 9,
    None = 10,
}

/// <summary>
/// Commands are numbered 0 to 8, with Join as the default.
/// </summary>
public enum FactionCommandCode : int {
    Join = 0,
    Leave = 1,
    SetPrimary = 2,
    PayFine = 3,
    BuyProtection = 4,
    Amnesty = 5,
    Surrender = 6,
    Flee = 7,
    Pay = 8,
}

public enum FamilyEdgeKind : int {
    Descent = 0,
    Pidgin = 1,
    Loan = 2,
    Dialect = 3,
}

/// <summary>
/// Unknown is 6, so the default value is Language at 0.
/// </summary>
public enum FamilyNodeKind : int {
    Language = 0,
    Proto = 1,
    Elder = 2,
    Dialect = 3,
    Ancestor = 4,
    Secretive = 5,
    Unknown = 6,
}

/// <summary>
/// Byte-backed. Unknown takes 255, the largest byte, even though it is declared in the middle of
/// the list. Anchor, Drifter and Formation carry explicit numbers 11 to 13, so nothing collides
/// with Unknown. The default value is Lure.
/// </summary>
public enum FaunaKindCode : byte {
    Lure = 0,
    Swarm = 1,
    Graft = 2,
    Rider = 3,
    Moth = 4,
    Husk = 5,
    Biter = 6,
    Resonance = 7,
    Clutch = 8,
    Mimic = 9,
    Leviathan = 10,
    Unknown = 255,
    Anchor = 11,
    Drifter = 12,
    Formation = 13,
}

/// <summary>
/// Byte-backed notices numbered 0 to 27 without gaps.
/// </summary>
public enum FaunaNoticeCode : byte {
    Revealed = 0,
    Hunting = 1,
    Striking = 2,
    Hit = 3,
    Escaped = 4,
    Killed = 5,
    Infested = 6,
    Purged = 7,
    PurgeRefused = 8,
    Swept = 9,
    Shed = 10,
    Feeding = 11,
    Taken = 12,
    Stirring = 13,
    Woke = 14,
    Dormant = 15,
    Gnawing = 16,
    Scoured = 17,
    Singing = 18,
    Detuned = 19,
    Burst = 20,
    CrewTaken = 21,
    Remembered = 22,
    Forgotten = 23,
    Eating = 24,
    Fed = 25,
    Cracking = 26,
    LampDied = 27,
}

/// <summary>
/// Spawn is 0 and is the default. The states run 0 to 7.
/// </summary>
public enum FaunaStateCode : byte {
    Spawn = 0,
    Idle = 1,
    Hunt = 2,
    Flee = 3,
    Dead = 4,
    Attack = 5,
    Burst = 6,
    Entering = 7,
}

/// <summary>
/// Jobs are numbered 0 to 17, with Stay as the default.
/// </summary>
public enum FleetJobCode : int {
    Stay = 0,
    Guard = 1,
    Mine = 2,
    Haul = 3,
    Scout = 4,
    Escort = 5,
    Salvage = 6,
    Supply = 7,
    Convoy = 8,
    EscortYou = 9,
    GoToSystem = 10,
    PickUp = 11,
    Route = 12,
    SellTrack = 13,
    Sightseeing = 14,
    TrackBelt = 15,
    Watch = 16,
    WreckScrap = 17,
}

/// <summary>
/// Reports run 0 to 17 without gaps.
/// </summary>
public enum FleetReportCode : int {
    Delivered = 0,
    Lost = 1,
    Survey = 2,
    Waiting = 3,
    Attacked = 4,
    Sold = 5,
    PirateDown = 6,
    Replaced = 7,
    Arrivals = 8,
    PhenomenonLog = 9,
    Arrived = 10,
    ArrivedHere = 11,
    Destroyed_Anything = 12,
    Escaped = 13,
    EscortWatching = 14,
    EscortWatchingSquare = 15,
    Forced = 16,
    Held = 17,
}

/// <summary>
/// Statuses run 0 to 16, with Holding as the default.
/// </summary>
public enum FleetStatusCode : int {
    Holding = 0,
    Outbound = 1,
    Working = 2,
    Returning = 3,
    Waiting = 4,
    Lost = 5,
    Ready = 6,
    Attacking = 7,
    Damaged = 8,
    Disabled = 9,
    Following = 10,
    Idle = 11,
    PendingHandoverAccept = 12,
    PendingHandoverAcceptClearing = 13,
    Replacing = 14,
    Retreating = 15,
    RunningEscortSetting = 16,
}

/// <summary>
/// None is 0 and is the default. The wait reasons take 1 to 19 without gaps.
/// </summary>
public enum FleetWaitCode : int {
    None = 0,
    Done = 1,
    NothingToCarry = 2,
    NoRoute = 3,
    NotPermitted = 4,
    Recalled = 5,
    StorageFull = 6,
    NothingToMine = 7,
    NoFuel = 8,
    NoBudget = 9,
    LeaderAway = 10,
    LeftBehind = 11,
    Damaged = 12,
    LeaderLost = 13,
    NothingToSalvage = 14,
    LongAbsence = 15,
    ThreatClear = 16,
    OutsideWindow = 17,
    NoOrders = 18,
    PartsMissing = 19,
}

/// <summary>
/// Commands are numbered 0 to 9, with Place as the default.
/// </summary>
public enum FortCommandCode : int {
    Place = 0,
    Deposit = 1,
    Repair = 2,
    Restore = 3,
    Scuttle = 4,
    Attack = 5,
    StandDown = 6,
    FitModule = 7,
    SetOrders = 8,
    SetRail = 9,
}

public enum FortLookCode : int {
    Standard = 0,
    Protocol = 1,
    Grown = 2,
}

/// <summary>
/// Numeric comparisons go only by these numbers. For example, Outpost at 7 compares greater than
/// Citadel at 4, and None at 0 is the default.
/// </summary>
public enum FortSizeCode : int {
    None = 0,
    Watchpost = 1,
    Redoubt = 2,
    Bastion = 3,
    Citadel = 4,
    Epic = 5,
    Major = 6,
    Outpost = 7,
    Standard = 8,
}

public enum FortStateCode : int {
    Site = 0,
    Standing = 1,
    Wreck = 2,
    Restoring = 3,
}

/// <summary>
/// Target rules are numbered 0 to 6, with LowestId as the default.
/// </summary>
public enum FortTargetCode : int {
    LowestId = 0,
    Largest = 1,
    Smallest = 2,
    Weakest = 3,
    Economic = 4,
    HostileEnemy = 5,
    Marks = 6,
}

/// <summary>
/// Byte-backed shapes numbered 0 to 8, with Line as the default.
/// </summary>
public enum FrameShape : byte {
    Line = 0,
    Double = 1,
    Brackets = 2,
    Notched = 3,
    Studded = 4,
    Teeth = 5,
    Etched = 6,
    Drip = 7,
    Gawk = 8,
}

/// <summary>
/// All members are const, so their values are compiled into every assembly that reads them. A
/// changed value reaches another assembly only after that assembly is rebuilt. HoldHours and
/// PriceBand are doubles, ClientsPerInstall is an int, and ClientCapRefusal is a string.
/// </summary>
public static class FreeToPlayRules {
    public const double HoldHours = 10d;
    public const double PriceBand = 0.2;
    public const int ClientsPerInstall = 3;
    public const string ClientCapRefusal = "client_cap";
}

/// <summary>
/// None is 0 and is the default. The kinds of change take 1 to 6.
/// </summary>
public enum FuelChange : int {
    None = 0,
    Jump = 1,
    Refuel = 2,
    Depot = 3,
    Rescue = 4,
    Scooped = 5,
    Hose = 6,
}

/// <summary>
/// Commands run 0 to 14 without gaps.
/// </summary>
public enum GateCommandCode : int {
    Build = 0,
    Jump = 1,
    SetToll = 2,
    Release = 3,
    Claim = 4,
    Deposit = 5,
    Restore = 6,
    PlaceDefence = 7,
    Attack = 8,
    StandDown = 9,
    SetSchedule = 10,
    SetPolicy = 11,
    PocketConnect = 12,
    PocketDecline = 13,
    ThroatAnchor = 14,
}

/// <summary>
/// Active is 0, so an unset status reads as Active.
/// </summary>
public enum GateStatusCode : int {
    Active = 0,
    Dormant = 1,
    Abandoned = 2,
    Building = 3,
    Damaged = 4,
    Dead = 5,
    Open = 6,
    Rebel = 7,
    Site = 8,
}

public enum GrazerMood : int {
    Drift = 0,
    Graze = 1,
    Flee = 2,
    Defend = 3,
    Calling = 4,
}

/// <summary>
/// No member is numbered 5. A cast of 5 gives an unnamed value whose ToString is "5", and the
/// members after the gap continue at 6 and 7.
/// </summary>
public enum GrazerNoticeCode : int {
    Skimmed = 0,
    Pulsed = 1,
    Harassed = 2,
    HoldFull = 3,
    Sampled = 4,
    Hit = 6,
    Hostile = 7,
}

/// <summary>
/// Byte-backed kinds numbered 0 to 12, with Ship as the default.
/// </summary>
public enum HackKindCode : byte {
    Ship = 0,
    Station = 1,
    Dock = 2,
    Site = 3,
    Self = 4,
    Implant = 5,
    Port = 6,
    Colours = 7,
    DataLift = 8,
    FalseColours = 9,
    ImplantOverdrive = 10,
    Overclock = 11,
    VaultCrack = 12,
}

/// <summary>
/// All is 0, so an unset field reads as All. The individual systems take 1 to 14.
/// </summary>
public enum HackSystemCode : byte {
    All = 0,
    Tackle = 1,
    Missiles = 2,
    Beams = 3,
    Guns = 4,
    Cloak = 5,
    Comms = 6,
    Random = 7,
    Cargo = 8,
    Distress = 9,
    Engines = 10,
    Sensors = 11,
    Shields = 12,
    Startup = 13,
    Weapons = 14,
}

public enum HailActionCode : byte {
    Acknowledge = 0,
    Comply = 1,
    Pay = 2,
    Refuse = 3,
    Yield = 4,
    RequestDocking = 5,
    RequestAid = 6,
    OfferTrade = 7,
    Negotiate = 8,
    Listen = 9,
}

/// <summary>
/// Notices run 0 to 36 without gaps.
/// </summary>
public enum HazardNoticeCode : int {
    Ejected = 0,
    Misjumped = 1,
    ThroughThroat = 2,
    ThroatTooBig = 3,
    StrangerInbound = 4,
    ThroatNotLearned = 5,
    ThroatNotIdentified = 6,
    HaloRising = 7,
    HaloBurning = 8,
    ChorusCharging = 9,
    ChorusArc = 10,
    SlowHour = 11,
    GateThrough = 12,
    GateCollapsed = 13,
    GateTooBig = 14,
    KilonovaFire = 15,
    CometDebris = 16,
    BowShock = 17,
    ColdShadow = 18,
    ThreadShifted = 19,
    RibCut = 20,
    SupernovaLight = 21,
    BeamRising = 22,
    BeamBurning = 23,
    ChirpRipples = 24,
    ChirpFlash = 25,
    SignalSounding = 26,
    TitanDetected = 27,
    TitanRaise = 28,
    TitanSnap = 29,
    TitanGone = 30,
    StarDimmed = 31,
    VoidTouched = 32,
    AlienHail = 33,
    OneAiMoved = 34,
    OneAiStasis = 35,
    OneAiVanish = 36,
}

/// <summary>
/// Byte-backed commands numbered 0 to 4.
/// </summary>
public enum HeistCommandCode : byte {
    Query = 0,
    Open = 1,
    Role = 2,
    Launch = 3,
    Abandon = 4,
}

/// <summary>
/// None is 255, not 0. default(HeistPhaseCode) therefore reads as Scope. The remaining phases run 0
/// to 15.
/// </summary>
public enum HeistPhaseCode : byte {
    None = 255,
    Scope = 0,
    Prep = 1,
    Finale = 2,
    Getaway = 3,
    Done = 4,
    Blown = 5,
    Walked = 6,
    Failed = 7,
    Announced = 8,
    Assembling = 9,
    Briefing = 10,
    Held = 11,
    Idle = 12,
    Moving = 13,
    Succeeded = 14,
    Working = 15,
}

/// <summary>
/// Kinds are numbered 0 to 16 without gaps.
/// </summary>
public enum HiddenKindCode : int {
    Vein = 0,
    LatentLode = 1,
    Buried = 2,
    Shelter = 3,
    Camp = 4,
    HiddenPeople = 5,
    HiddenColony = 6,
    Corona = 7,
    DeepCloud = 8,
    Veiled = 9,
    DarkBody = 10,
    Colony = 11,
    LatentMotherlode = 12,
    Outpost = 13,
    UnderIce = 14,
    Vault = 15,
    Wreck = 16,
}

/// <summary>
/// The numbering runs 0 to 12, then resumes at 20 through 30. Values 13 to 19 have no member, so a
/// cast of any of them gives an unnamed value.
/// </summary>
public enum HistorySiteKindCode : int {
    DeadHomeworld = 0,
    AbandonedColony = 1,
    BattleWrecks = 2,
    LoneDerelict = 3,
    ArchiveVault = 4,
    Monument = 5,
    Probe = 6,
    DebrisRing = 7,
    BuriedCity = 8,
    ElderMegasite = 9,
    ElderWork = 10,
    ElderBeacon = 11,
    GateRing = 12,
    LivingColony = 20,
    Homeworld = 21,
    PeopleStation = 22,
    AlienSite = 23,
    Battlefield = 24,
    Beacon = 25,
    CivWorld = 26,
    DerelictStation = 27,
    FourthSocietyArchive = 28,
    GrazerBoneyard = 29,
    Ruins = 30,
}

/// <summary>
/// None is 0 and is the default. Faction, Player and Npc take 1 to 3.
/// </summary>
public enum HolderKindCode : int {
    None = 0,
    Faction = 1,
    Player = 2,
    Npc = 3,
}

/// <summary>
/// Four codes numbered 0 to 3, with SetBudget as the default.
/// </summary>
public enum HoldingBudgetCode : int{
    SetBudget = 0,
    TopUp = 1,
    SetReinforce = 2,
    SetQueueOrder = 3,
}

public enum HoldingPhaseCode : int {
    Open = 0,
    Held = 1,
    Contested = 2,
    Colony = 3,
}

/// <summary>
/// Byte-backed, with None at 0 as the default and facilities at 1 to 9.
/// </summary>
public enum HullFacilityCode : byte {
    None = 0,
    Berth = 1,
    Upgraded = 2,
    Slip = 3,
    PlanetBay = 4,
    PlanetBay2 = 5,
    Drydock = 6,
    GreatSlip = 7,
    MobileYard = 8,
    Hangar = 9,
}

public enum HullFamilyCode : byte {
    None = 0,
    Warship = 1,
    Industrial = 2,
    Freight = 3,
    Explorer = 4,
}

/// <summary>
/// Done is 0, so an unset outcome reads as Done. The other outcomes run 1 to 15.
/// </summary>
public enum IntrusionOutcomeCode : int {
    Done = 0,
    NoSuite = 1,
    NoSkill = 2,
    OutOfRange = 3,
    NotSeen = 4,
    Cooling = 5,
    Immune = 6,
    Unable = 7,
    Failed = 8,
    Traced = 9,
    BeyondGear = 10,
    NotNeeded = 11,
    NoChip = 12,
    BadSystem = 13,
    NoShip = 14,
    WentOffline = 15,
}

/// <summary>
/// Kinds run 0 to 66 without gaps, 67 members in all. The numbers would fit a byte, but the enum is
/// declared as int.
/// </summary>
public enum JobKindCode : int {
    Delivery = 0,
    Supply = 1,
    Hunt = 2,
    Mining = 3,
    DataCourier = 4,
    Passenger = 5,
    Escort = 6,
    Bounty = 7,
    Patrol = 8,
    Survey = 9,
    Salvage = 10,
    Rescue = 11,
    FuelRelief = 12,
    ColonyRun = 13,
    HazardData = 14,
    Smuggling = 15,
    Training = 16,
    StoryStep = 17,
    Evacuation = 18,
    BlockadeRun = 19,
    Resurvey = 20,
    ExpeditionLeg = 21,
    Archaeology = 22,
    EncounterStep = 23,
    Tow = 24,
    Escape = 25,
    Sell = 26,
    Craft = 27,
    Mission = 28,
    BringMineral = 29,
    Commission = 30,
    CompleteCargo = 31,
    Defense = 32,
    DeliverRelief = 33,
    FabricationOrder = 34,
    Ferry = 35,
    Float = 36,
    Freight = 37,
    Haul = 38,
    HaulOrder = 39,
    Hauling = 40,
    HazardStudy = 41,
    Humanitarian = 42,
    HuntPirate = 43,
    Investigate = 44,
    JobChain = 45,
    MapTrading = 46,
    MeetRequest = 47,
    MinePhase = 48,
    Move = 49,
    PhenomenonHold = 50,
    Pickup = 51,
    PlayerCraft = 52,
    Posted = 53,
    Procurement = 54,
    Relief = 55,
    ReliefFuel = 56,
    Retrieve = 57,
    Science = 58,
    Settlers = 59,
    Shuttle = 60,
    StoryMission = 61,
    TradeRun = 62,
    TransferHaul = 63,
    Transport = 64,
    Tutorial = 65,
    Wanted = 66,
}

/// <summary>
/// Offered is 0 and is the default. The statuses run 0 to 6.
/// </summary>
public enum JobStatusCode : int {
    Offered = 0,
    Active = 1,
    Done = 2,
    Failed = 3,
    Available = 4,
    Reserved = 5,
    View = 6,
}

/// <summary>
/// None is 0 and is the default. The refusal reasons run 1 to 18 without gaps.
/// </summary>
public enum JumpRefusal : int {
    None = 0,
    NoLane = 1,
    UnknownSystem = 2,
    NotClear = 3,
    Docked = 4,
    Disabled = 5,
    ByPilot = 6,
    NoFuel = 7,
    NoLongJump = 8,
    NotVisited = 9,
    EscortsLeftBehind = 10,
    Emp = 11,
    Interdicted = 12,
    Surging = 13,
    ConfirmLongJump = 14,
    LinkChanged = 15,
    NotDocked = 16,
    SecurityHop = 17,
    Unsurveyed = 18,
}

/// <summary>
/// Charging is 0, so an unset state reads as Charging rather than Idle, which is 7.
/// </summary>
public enum JumpState : int {
    Charging = 0,
    Arrived = 1,
    Cancelled = 2,
    Refused = 3,
    WaitingForCraft = 4,
    Departed = 5,
    Failed = 6,
    Idle = 7,
    Interdicted = 8,
}

public enum LandingCode : int {
    Port = 0,
    Scenic = 1,
    NoLanding = 2,
}

public enum LanguageStateCode : int {
    Unheard = 0,
    Heard = 1,
    Named = 2,
}

/// <summary>
/// Not marked [Flags]. Combining Drones | Interceptors gives 3, which is an unnamed value.
/// </summary>
public enum LaunchOnlyCode : byte {
    All = 0,
    Drones = 1,
    Interceptors = 2,
}

public enum LawNoticeCode : int {
    Wanted = 0,
    Cleared = 1,
    BountyPaid = 2,
    ContrabandFound = 3,
    ProtectionBought = 4,
    ProtectionLost = 5,
    Standing = 6,
    DockingRefused = 7,
    CustomsStop = 8,
    Surrendered = 9,
    Fled = 10,
    TrespassWarning = 11,
    TrespassAttack = 12,
    BarredWarning = 13,
    BarredAttack = 14,
    TrespassComplied = 15,
    PassageBought = 16,
    Ambushed = 17,
    Arrested = 18,
    BoardPolicy = 19,
    Decreed = 20,
    JuratSeated = 21,
    LegionCamped = 22,
    LegionDeparted = 23,
    Path = 24,
}

/// <summary>
/// Commands run 0 to 11 without gaps.
/// </summary>
public enum LexiconCommandCode : int {
    StartRecording = 0,
    StopRecording = 1,
    Compile = 2,
    Study = 3,
    SellToOffice = 4,
    Give = 5,
    BuyArchive = 6,
    StudyText = 7,
    Backup = 8,
    Restore = 9,
    Shelve = 10,
    Collect = 11,
}

public enum LightPeopleCode : byte {
    Sol = 0,
    Calcine = 1,
    Ossari = 2,
    Everyone = 3,
    Faulted = 4,
    Labour = 5,
}

public enum MarkMode : byte {
    Paint = 0,
    Etch = 1,
    Scar = 2,
    Glow = 3,
}

/// <summary>
/// Byte-backed shapes numbered 0 to 60 without gaps, 61 members in all, with None as the default.
/// </summary>
public enum MarkShape : byte {
    None = 0,
    Roundel = 1,
    Chevron = 2,
    Band = 3,
    Gem = 4,
    TrophyPlate = 5,
    Sigil = 6,
    Teeth = 7,
    KillSigil = 8,
    Hash = 9,
    Silhouette = 10,
    Skull = 11,
    Scar = 12,
    BoneSpine = 13,
    LightLine = 14,
    Photophore = 15,
    Notch = 16,
    Ring = 17,
    EyeRing = 18,
    Seal = 19,
    Flag = 20,
    Mirror = 21,
    Eye = 22,
    Brand = 23,
    Streamer = 24,
    Tick = 25,
    Pip = 26,
    Barb = 27,
    Lure = 28,
    Slash = 29,
    Disc = 30,
    PlayerRing = 31,
    PlayerChevron = 32,
    Arrow = 33,
    Arrowhead = 34,
    Bar = 35,
    Bars = 36,
    Blank = 37,
    Bullseye = 38,
    Burst = 39,
    Check = 40,
    Clash = 41,
    Cross = 42,
    Dart = 43,
    Diamond = 44,
    FactionDisc = 45,
    Grin = 46,
    Insignia = 47,
    Lance = 48,
    Octagon = 49,
    Pillar = 50,
    Pole = 51,
    Ports = 52,
    Signal = 53,
    Spear = 54,
    Stripes = 55,
    Talons = 56,
    Tangent = 57,
    Ticket = 58,
    Twin = 59,
    Wafer = 60,
}

/// <summary>
/// Classes are numbered 0 to 5. Numeric comparisons rank Outpost lowest and Crossroads highest.
/// </summary>
public enum MarketClassCode : int {
    Outpost = 0,
    Colony = 1,
    Port = 2,
    Hub = 3,
    Capital = 4,
    Crossroads = 5,
}

public enum ModalityCode : int {
    Vocal = 0,
    Written = 1,
    EmProtocol = 2,
    Chemical = 3,
    Chromatic = 4,
    Mixed = 5,
}

public enum MusicCueKind : byte {
    None = 0,
    SiegeWindow = 1,
    CapitalInbound = 2,
    AfterTheFire = 3,
    SpringTide = 4,
    ThreatSix = 5,
}

/// <summary>
/// News kinds run 0 to 54 without gaps.
/// </summary>
public enum NewsKindCode : int {
    WarDeclared = 0,
    Peace = 1,
    FrontShifted = 2,
    Uprising = 3,
    Crushed = 4,
    Breakaway = 5,
    Concessions = 6,
    Fallen = 7,
    Superpower = 8,
    Celebrity = 9,
    Colony = 10,
    Discovery = 11,
    FirstContact = 12,
    Awakening = 13,
    Liberation = 14,
    Encounter = 15,
    HistoryEvent = 16,
    StageAdvance = 17,
    Settled = 18,
    PortOpened = 19,
    YardOpened = 20,
    PactSigned = 21,
    AllianceJoins = 22,
    Abandoned = 23,
    Famine = 24,
    Muster = 25,
    Allegiance = 26,
    AnomalyForming = 27,
    Battle = 28,
    Bereavement = 29,
    Blockade = 30,
    Claimed = 31,
    Disorder = 32,
    Election = 33,
    FirstHostile = 34,
    FirstTimer = 35,
    HostileMoved = 36,
    HostileSealForming = 37,
    KeeperDistress = 38,
    KeeperNeed = 39,
    KeeperOutreach = 40,
    KeeperRefusal = 41,
    Named = 42,
    Pursued = 43,
    Recognition = 44,
    Record = 45,
    Relief = 46,
    SealHeartened = 47,
    SealSwell = 48,
    Sealed = 49,
    Skirmish = 50,
    SleeperDetected = 51,
    SleeperWoke = 52,
    TiesWrongPresence = 53,
    Tribunal = 54,
}

public enum NpcRoleCode : int {
    Hauler = 0,
    Miner = 1,
    Patrol = 2,
    Pirate = 3,
    Worker = 4,
    Salvager = 5,
    Freighter = 6,
    Navy = 7,
}

/// <summary>
/// Numbering starts at 1, so default(OriginNoticeCode) is the unnamed value 0.
/// </summary>
public enum OriginNoticeCode : byte {
    ScentMark = 1,
    ScentMarkLost = 2,
    StoryStep = 3,
    StoryDone = 4,
    Papers = 5,
    UnsharedGrowth = 6,
    AwaitingReply = 7,
    BeatReceived = 8,
}

public enum ParcelStateCode : int {
    InTransit = 0,
    Waiting = 1,
    Returning = 2,
}

public enum PartyCommandCode : int {
    Invite = 0,
    Accept = 1,
    Decline = 2,
    Leave = 3,
    Kick = 4,
    MakeLeader = 5,
}

public enum PlayerContractKindCode : byte {
    Delivery = 0,
    Supply = 1,
    Hunter = 2,
    Bounty = 3,
    Escort = 4,
    HireWork = 5,
    Offered = 6,
}

public enum PocketSignalKind : byte {
    Prompt = 0,
    Connecting = 1,
    Connected = 2,
    Warning = 3,
    Lost = 4,
    Revealed = 5,
    GateConnect = 6,
    GateNear = 7,
    GateProgress = 8,
    GateRested = 9,
    HackEnded = 10,
    HackProgress = 11,
    Opened = 12,
}

public enum PodNoticeCode : int {
    Ejected = 0,
    Arrived = 1,
    Refuge = 2,
    Diverted = 3,
    HomeAdvised = 4,
    Impounded = 5,
}

public enum PowerBiasCode : byte {
    Auto = 0,
    Weapons = 1,
    Shields = 2,
    Engines = 3,
}

/// <summary>
/// Version is a uint const set to 193. Each assembly that reads it keeps the number it was compiled
/// against.
/// </summary>
public static class ProtocolInfo {
    public const uint Version = 193;
}

public enum QueueCommandCode : byte {
    Up = 0,
    Down = 1,
    Cancel = 2,
}

public enum QueueOrderCode : int {
    AsLost = 0,
    PlatformsFirst = 1,
    ShipsFirst = 2,
}

/// <summary>
/// Byte-backed. None is 0 and is the default, and the wait reasons take 1 to 6.
/// </summary>
public enum QueueWaitCode : byte {
    None = 0,
    Slot = 1,
    Inputs = 2,
    Earlier = 3,
    Credits = 4,
    NoFunds = 5,
    NoInput = 6,
}

public enum RareWreckCommandCode : int {
    RecoverAll = 0,
    Rebuild = 1,
    Noop = 2,
}

/// <summary>
/// No member is numbered 6. The states jump from Expired at 5 to AtWreck at 7, so a cast of 6 gives
/// an unnamed value.
/// </summary>
public enum RareWreckStateCode : int {
    Waiting = 0,
    Booked = 1,
    Arrived = 2,
    Rebuilding = 3,
    Rebuilt = 4,
    Expired = 5,
    AtWreck = 7,
    Found = 8,
    Hauling = 9,
    Recovered = 10,
}

/// <summary>
/// Byte-backed rows numbered 0 to 5, with Piloting as the default.
/// </summary>
public enum ReadyRowCode : byte {
    Piloting = 0,
    Training = 1,
    Skill = 2,
    OtherSkill = 3,
    Papers = 4,
    Language = 5,
}
