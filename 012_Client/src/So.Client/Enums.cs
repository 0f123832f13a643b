/*
 * Declares the client's enumerations, which carry no methods and are only named integer values.
 * All but two number their members by position from zero; MapOverlay and ModuleInfoButtons are bit
 * flags meant to be combined. Enums without a modifier are internal to the assembly, and ten are
 * narrowed to a byte.
 */
namespace So.Client;

/// <summary>
/// None is member 0, so an unset AssistantAction field reads as None. The same holds for every enum
/// here whose first member is None.
/// </summary>
public enum AssistantAction
{
    None,
    Ask,
    Confirm,
    Cancel,
    ClientAction,
    Report,
}

public enum CameraHudAction
{
    None,
    FreeLook,
    GalaxyMap,
    Jump,
    CancelJump,
}

/// <summary>
/// With no None member, default(DockChore) is Repair, so an unset value reads as a real chore.
/// </summary>
enum DockChore
{
    Repair,
    Refuel,
    Deposit,
    Fine,
    Restock,
    TopUp,
}

/// <summary>
/// Numbered 0 to 4 in declaration order, so inserting or reordering a phase shifts the number of
/// every phase after it.
/// </summary>
enum DockPhase
{
    Arriving,
    Settling,
    Berthed,
    Lifting,
    Leaving,
}

public enum FocusKind
{
    Ship,
    Station,
    Herd,
    Body,
    Field,
    Site,
    Fauna,
    Structure,
}

enum FrontEndStage
{
    Splash,
    Company,
    Menu,
    Credits,
    Servers,
    Connecting,
    OriginPick,
    Profile,
    Intro,
    Done,
}

enum GameMenuAction
{
    None,
    Resume,
    Settings,
    Looks,
    SwitchAccount,
    Quit,
    GalaxyMap,
    SectorMap,
    Skills,
    You,
    Fleet,
    Territory,
    Market,
    Store,
    Assistant,
    Notices,
    BugReport,
    Crew,
    Ship,
    Crafting,
    Jobs,
    Bot,
    Missions,
    Play,
    Server,
    Credits,
    StartOver,
}

enum HangarTab
{
    Fit,
    Fleet,
    Yard,
    Looks,
    Crew,
}

/// <summary>
/// There are 36 members, from None at 0 to ForgeBerth at 35, so a member added at the end takes 36.
/// </summary>
enum HudAction
{
    None,
    Goal,
    Land,
    NextTarget,
    Disengage,
    BoardFuel,
    BoardCargo,
    BoardMoney,
    BoardCapture,
    BoardCancel,
    LaunchCraft,
    RecallCraft,
    AutoMine,
    Report,
    TrackJump,
    ScanShip,
    Cloak,
    Lock,
    Intrude,
    Colonies,
    EdgeTravel,
    HandIn,
    HoseFuel,
    PreviousTrack,
    NextTrack,
    BanTrack,
    KeepTrack,
    OpenQuest,
    AddSong,
    DismissSong,
    AbandonPick,
    ClaimShip,
    Hack,
    HackPick,
    HackStation,
    ForgeBerth,
}

/// <summary>
/// Backed by a byte, so the values 0 to 3 take one byte each wherever this type is stored.
/// </summary>
enum IconClass : byte
{
    Small,
    Medium,
    Large,
    Capital,
}

/// <summary>
/// The order differs from MapStance: Own is 1 here but 0 there, so a cast between the two does not
/// keep the member's name and conversion has to go by name.
/// </summary>
enum IconFaction : byte
{
    Neutral,
    Own,
    Friendly,
    Hostile,
    Alien,
}

enum KitSource : byte
{
    Set,
    Neighbour,
    OtherBand,
    FallbackSet,
    Legacy,
}

enum LauncherAction
{
    None,
    Play,
    Update,
    CheckFiles,
    Quit,
    OpenLink,
    ToggleAutoUpdate,
    SignIn,
    SignOut,
}

enum LauncherExit
{
    Play,
    Quit,
    Stuck,
}

/// <summary>
/// Each member is its own bit, so overlays combine: Gates | Hazards is 5, and None means no overlay
/// is set. A new member needs the next power of two, 32.
/// </summary>
[Flags]
public enum MapOverlay
{
    None = 0,
    Gates = 1,
    Void = 2,
    Hazards = 4,
    Charts = 8,
    Territory = 16,
}

public enum MapStance
{
    Own,
    Friendly,
    Neutral,
    Hostile,
}

/// <summary>
/// There are 24 members, from Kinetic at 0 to Hangar at 23, all within the byte backing.
/// </summary>
enum ModuleClass : byte
{
    Kinetic,
    Energy,
    Missile,
    Beam,
    Mining,
    Collector,
    Scoop,
    Tractor,
    Sensor,
    Field,
    Engine,
    Cargo,
    Bay,
    Counter,
    Armour,
    Internal,
    CraftOnly,
    Airframe,
    DroneGear,
    Weapon,
    Battery,
    Shield,
    ShieldBooster,
    Hangar,
}

/// <summary>
/// These are bit flags like MapOverlay: Buy | Fit is 5, so testing for one button needs a mask
/// rather than equality.
/// </summary>
[Flags]
enum ModuleInfoButtons
{
    None = 0,
    Buy = 1,
    BuyFit = 2,
    Fit = 4,
    Equip = 8,
    OpenInFit = 16,
}

public enum ObjectVerb
{
    TravelTo,
    Dock,
    Mine,
    Scan,
    Target,
    Follow,
    Hail,
    Sample,
}

enum PocketPress
{
    None,
    Connect,
    Decline,
    Enter,
}

enum ProfileCardAction
{
    None,
    Back,
    Begin,
    AccountPage,
}

enum QaWhere : byte
{
    Flight,
    Docked,
}

public enum ReportType
{
    Bug,
    Player,
}

enum RunFix : byte
{
    None,
    ResumeAll,
    Replace,
    Redeploy,
    EditOrder,
    AddAllowance,
    ShowOnMap,
    OpenWorkshop,
    OpenDeliveries,
    AutoOff,
    Dismiss,
}

enum RunKind : byte
{
    Fleet,
    Supply,
    Colony,
    Shipment,
    Workshop,
    Docking,
}

public enum SectorMapRequest
{
    None,
    Dock,
    Galaxy,
}

enum SettingsTab
{
    General,
    Sound,
    Controls,
    Accessibility,
    Account,
}

enum Sfx
{
    Laser,
    Shot,
    Explosion,
    ShieldHit,
    ArmourHit,
    HullAlarm,
    DockingClamp,
    Launch,
    TargetLock,
    UiClick,
    Jump,
    RockImpact,
    HazardCaution,
    HazardDanger,
    HazardLethal,
    RockChip,
    IceSteam,
    Pickup,
    PulsarTick,
    ChoirHail,
    BellChime,
    Charge,
}

enum ShipTier : byte
{
    Mesh,
    Impostor,
    Icon,
}

enum SkillLink
{
    None,
    HangarReady,
    HangarFit,
    HangarYard,
    Crafting,
    Market,
    MarketBroker,
    Jobs,
    Missions,
    YouLanguages,
    YouStanding,
    Crew,
    Fleet,
    Territory,
    MapSector,
    MapGalaxy,
    SettingsControls,
    YouCharts,
}

enum SpotVerdict : byte
{
    Ok,
    Needs,
    Never,
}

enum StartScreenAction
{
    None,
    Retry,
    SignIn,
    Quit,
}

enum StoreShow
{
    All,
    Mine,
    Ship,
}

enum TextSize
{
    Small,
    Normal,
    Large,
}

enum WeaponPeople : byte
{
    Sol,
    Calcine,
    Ossari,
    Hush,
    Glints,
    Vhar,
    Abyssal,
}

enum WorkshopSection
{
    Make,
    Orders,
    Hand,
    Research,
    Bench,
    Rig,
    Refine,
    Modules,
    Ammo,
}
