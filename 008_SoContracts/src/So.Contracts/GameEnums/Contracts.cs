namespace So.Contracts;

public enum ReasonCode
{
    None = 0,
    Unknown = 1,
    Invalid = 2,
    NotEntitled = 3,
    RateLimited = 4,
    KillSwitched = 5,
    NotEnoughCredits = 6,
    OutOfRange = 7,
    NotDocked = 8,
    NoCargoSpace = 9,
    NotEnoughCargo = 10,
    NoMarket = 11,
    PriceMoved = 12,
    Busy = 13,
    NoFacility = 30,
    JobLimit = 40,
    NoCarrier = 41,
    NotHere = 42,
    Expired = 43,
    SocketMismatch = 60,
    SocketEmpty = 61,
    NoSuchLayout = 62,
    NotInternal = 63,
    OutfitFull = 64,
    FuelAboard = 65,
    NoHose = 66,
    NotQualified = 70,
    FleetLimit = 71,
    NoRoute = 72,
    RiskNotLearned = 73,
    ShipLost = 74,
    NotLost = 75,
    Muted = 760,
    ElevationRequired = 761,
    BadCode = 762,
    TargetProtected = 763,
    NotFound = 764,
    StaffAccount = 765,
    PilotNameUnavailable = 766,
    SameApprover = 767,
    Frozen = 768,
    NotEscort = 790,
    NoTarget = 791,
    NotClaimable = 800,
    DefencesUp = 801,
    NotOwner = 802,
    WindowOpen = 803,
    NoClaimKit = 804,
    NoAccess = 805,
    GateNotLinked = 806,
    GateDormant = 807,
    GateWarBan = 808,
    LegLength = 809,
    SiteNotClear = 810,
    NotControlled = 811,
    SkillTooLow = 812,
    BoardBlocked = 830,
    NotCoverable = 831,
    NoSuchLot = 832,
    LotClosed = 833,
    BidTooLow = 834,
    NotTerraformable = 860,
    NotHabitable = 861,
    MissingInputs = 862,
    NoLifeSupport = 863,
    NoColonists = 864,
    NotRecruiting = 865,
    NotMineable = 866,
    MiningNotSetUp = 867,
    MiningAlreadySetUp = 868,
    NoDeposit = 869,
    AlreadyClaimed = 870,
    ClaimLimit = 871,
    RigLimit = 872,
    RigTierTooLow = 873,
    MissingKit = 874,
    ClaimTaken = 875,
    NoSuchTransmission = 930,
    AlreadyStudied = 931,
    NoLab = 932,
    TextTooSimple = 933,
    NotOwned = 1000,
    StoreClosed = 1001,
    NoSuchOrder = 1002,
    ScanTooSoon = 1150,
    NoBay = 1200,
    BayFull = 1201,
    NoCraft = 1202,
    CannotLaunch = 1203,
    NoBrokerLink = 1400,
    OutOfReach = 1401,
    ListingLimit = 1402,
    NoSuchListing = 1403,
    ResaleBlocked = 1404,
    Contraband = 1405,
    StorageFull = 1406,
    NoSuchPlayer = 1407,
    NeedsSkill = 1408,
    NotLicensed = 1450,
    SlotsFull = 1451,
    NeedsAdapter = 1452,
    NotHolding = 1453,
    Damaged = 1454,
    StandingTooLow = 1500,
    AtWar = 1501,
    AllegianceCooldown = 1502,
    NotInParty = 1503,
    PartyFull = 1504,
    NotPermitted = 1505,
    NoCabins = 1506,
    NoDataSpace = 1507,
    NameTaken = 1508,
    AlreadyGrouped = 1509,
    Barred = 1510,
    NotWanted = 1511,
    NoProtectionHere = 1512,
    CarryLimit = 1513,
    NotReachable = 1514,
    LanguageTooLow = 2100,
    NothingRecorded = 2101,
    NoCartridge = 2102,
    NoSuchItem = 2103,
    Unreadable = 2104,
    NoContactOffice = 2105,
    OfficeNotBuying = 2106,
    OfficeLimit = 2107,
    RecordingForbidden = 2108,
    NoBackup = 2109,
    NoArchive = 2110,
    AlreadyOwned = 2111,
    NothingNew = 2112,
    NotDockedHere = 2113,
    NoSuchWorld = 2200,
    NotPrimitive = 2201,
    AlreadyDonated = 2202,
    NotNeeded = 2203,
    DonationTooSmall = 2204,
    WorldEnslaved = 2205,
    NotReceptive = 2206,
    NoBase = 2207,
    AlreadyRuler = 2208,
    WorldAbsorbed = 2209,
    NotRuler = 2210,
    NotRuled = 2211,
    KillOnSight = 2212,
    TooFarToObserve = 2213,
    NoTribute = 2214,
    NoSuchRuin = 2215,
    RuinSearched = 2216,
    RuinWorkedOut = 2217,
    InscriptionTaken = 2218,
    TooSoonToInteract = 2219,
    NoTechOwed = 2220,
    AlertsUnavailable = 2300,
    AlertPreferenceChanged = 2301,
    AlertTryLater = 2302,
    RecoveryTooLate = 2600,
    HangarBusy = 2601,
    InPod = 2602,
    OfferGone = 2700,
    StationHere = 2701,
    ServicesHere = 2702,
    PlanetOwned = 2703,
    AlreadyReported = 2900,
    NewAccountMessaging = 2901,
    NotSeen = 2902,
    NoBerth = 2910,
    WatchLimit = 2920,
    MarketNotVisited = 2921,
    NotRefinable = 3000,
    NoCrackingCharge = 3200,
    NotALode = 3201,
    LodeCracked = 3202,
    NeedsHeavyTool = 3203,
    NoSuchWreck = 3204,
    EncounterNotNow = 3400,
    EncounterStepExpired = 3401,
    EncounterRequirementMissing = 3402,
    EncounterNoHoldSpace = 3403,
    EncounterLocked = 3404,
    EncounterNotThere = 3405,
    OriginLanguageTooWeak = 3600,
    ForeignBody = 3601,
    Quarantined = 3700,
    SafeMode = 3701,
    NewAccountHold = 4100,
    StarterCreditsHeld = 4101,
    QueueFull = 4300,
    NotForSale = 4301,
    ShipNameRefused = 4500,
    DemandFilled = 6600,
    UnderSiege = 6611,
    FacilityLimit = 6612,
    ColonyTooSmall = 6613,
    MaterialsNotInGame = 6614,
    FacilityBusy = 6615,
    RouteTooLong = 6616,
    RouteNotHeld = 6617,
    GateDamaged = 6618,
    GateBuilding = 6619,
    ProjectLimit = 6620,
    NothingToDo = 6621,
    GateDead = 6622,
    RingLanguageTooLow = 6623,
    RingNeedsResearch = 6624,
    RingNeedsMaterials = 6625,
    RingNotHeld = 6626,
    FortExists = 6627,
    FortTooLarge = 6628,
    FortWrongPeople = 6629,
    FortNeedsAdapter = 6630,
    FortSlotFull = 6631,
    FortModuleUnfit = 6632,
    FortModuleTwice = 6633,
    BerthsFull = 6678,
    HeldForCapture = 6679,
}

public enum RecordKindCode { Charted, Scanned, Decoded, Named, Solved, Contact, Line, Heard, Honour, Event, Lap, Stops }

public enum ReportCategoryCode { Harassment, Spam, Offensive, Cheating, RealMoneyTrading, Other }

public enum ReportKindCode
{
    ChatLine = 0,
    PilotName = 1,
    ShipName = 2,
    AllianceName = 3,
    Mail = 4,
    Conduct = 5,
    FlagSharedAddress = 20,
    FlagSynchronizedInput = 21,
    FlagRegularTiming = 22,
    FlagFeeder = 23,
}

public enum RuinCommandCode { Search, Inscribe }

public enum SampleOutcomeCode : byte
{
    Started, Done, NoSkill, NeedsCell, Extreme, Nothing, Sampled, NeedsRuinSurvey, OutOfRange,
    NotScanned, TooFast, NoRoom, Docked, Cancelled, NoSuchObject, SiteClosed, NoPod
}

public enum SampleSourceCode : byte { Rock, Body, Phenomenon, Fauna, Herd, Wreck, Site, ScienceSite }

public enum SanctionKind { None, Warning, Mute, Ban, Caution, Warn = Warning }

public enum ScanKindCode { Rock, Body, Phenomenon, System, Ship, Fauna, HazardEdge, None }

public enum ScanOutcomeCode { Started, Done, NoScanner, OutOfRange, NoDeepScan, NoSuchObject, Cancelled, NothingDeeper, Docked, None }

public enum ScienceCommandCode : byte
{
    Query, Analyse, Collect, BuildStation, SetBuy, SellSamples, TakeStock, SetCloneFee,
    InstallBiohack, RemoveBiohack, Purge, ReleaseBlight, CancelRelease
}

public enum ScriptSystemCode { Alphabet, Syllabary, Logographic, Signal }

public enum ServerNoticeCode : byte
{
    Routine, Loss, Boarded, Captured, Law, LawCheck, Money, Fleet, Done, Staff, Danger, Story, Catalog, World
}

public enum SessionRenewOutcome { Started, Renewed, Refused, WrongIdentity, Unavailable }

public enum ShelterHazardCode { None, Heat, Corrosion, Cold, Storm }

public enum ShelterNoticeCode { Burn, Lapsed, Surveyed, Cleared }

public enum ShelterOccupantCode { Empty, Nest, Squatters, OldGuard, Hunger, Survivors, Predator, Captives }

public enum ShelterSizeCode { Small, Medium, Large }

public enum ShipSaleCode : byte { List, Cancel, Buy, SellToYard }

public enum ShipmentStatusCode { InTransit, Delivered, Lost }

public enum ShreddingPhaseCode { Quiet, Warned, Flaring, Debris }

public enum SignalSourceCode { Ruin, Wreck, Living }

public enum SiteLearnedCode { Found, Scout, Chart, Shared, Library, Public }

public enum SkimModeCode { Fuel, Hydrogen, Helium3 }

public enum SkimSourceCode { None, Star, GasGiant, IceGiant, Nebula }

public enum SkimStatusCode { Idle, Skimming, NoSkill, TooFast, TanksFull, HoldFull, NoStock }

public enum SkinKindCode { Ship, Station, Drone, Light, Module, Marking, Profile, Backdrop, Theme }

public enum SocialCommandCode { AddFriend, RemoveFriend, Ignore, Unignore, Hide, NewsAnonymous }

public enum SongVerdict : byte { Ban, Keep, Restore }

public enum SovereignNoticeCode : byte { Targeted, Fired, VaultTaken, VaultEmpty, Escaped, CacheLost, Stripped }

public enum StandingLevelCode
{
    Wanted = 1,
    Barred = 2,
    Unwelcome = 3,
    Listed = 4,
    Known = 5,
    Trusted = 6,
    Bonded = 7,
    Sworn = 8,
    Chartered = 9,
}

public enum StoreChannelCode { Game, Web }

public enum StoreOrderStatus { Held, Paid, Failed, Cancelled, Expired, SoldOut, AlreadyOwned, NotAvailable, Unavailable }

public enum StoryLineStateCode : byte { Open, Active, SetAside, Done, Closed, Waiting }

[System.Flags]
public enum TackleLinkKind : byte
{
    None = 0,
    Dampener = 1,
    Pin = 2,
    Field = 4,
    Mark = 8,
    Tether = 16,
    Repair = 32,
}

public enum TerraformStageCode { None, Seed, Atmosphere, Biosphere, Done }

public enum TerritoryCommandCode
{
    Claim, Attack, StopAttack, BuildPlatform, Ban, Unban, Deposit, Withdraw, SetDock, SetDefensePolicy, RepairPlatforms
}

public enum TerritoryNoticeCode
{
    Claimed, UnderAttack, DefenceFell, DefencesDown, WindowOpened, Retaken, Captured, Evacuated,
    AccessLost, Readdressed, SaleOffered, Sold, SaleDeclined, SaleWithdrawn, BudgetLow, Reinforced,
    UpkeepArrears, CustodyHeld, CustodyWarning, DefencesFiring, ResearchMoved, Blighted, BlightFlagged,
    PlatformsRepaired, FacilityBuilt, FortUnderFire, FortLayerFell, FortWrecked, FortSiteAttacked,
    FortSiteDestroyed, FortFinished, FortDark, FortWoke, PicketLogged
}

// second copy of TitleSaleCommandCode; the build uses So.Contracts/500-Title.cs
// public enum TitleSaleCommandCode { Offer, Cancel, Accept, Decline }

public enum TrackNoticeCode { Jammed }

public enum TrackOutcomeCode { Started, Tracked, Jammed, Scrambled, Expired, NotWitnessed, NoSkill, Busy, LegAdded, Cancelled }

public enum TradeDeskKind { Routes, RouteRisk, ShipQuote, Intel }

public enum WatchSourceCode { Own, Scout, Picket }

public enum XpSource
{
    Unknown = 0,
    Mining = 1,
    Combat = 2,
    Trade = 3,
    Crafting = 10,
    Mission = 11,
    Language = 12,
    Survey = 13,
    Hazard = 14,
    Science = 15,
}

public enum YardOrderCode : byte { Cancel }
