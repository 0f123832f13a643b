namespace So.Contracts;

/// <summary>
/// What an administrator can do.
/// </summary>
public enum AdminAction
{
    /// <summary>
    /// Every value is written out, so a new action needs an unused number. Shifting any existing
    /// value would change what a stored or sent number means.
    /// </summary>
    None = 0,
    Lookup = 1,
    Warn = 2,
    Kick = 3,
    Mute = 4,
    Unmute = 5,
    TempBan = 6,
    PermBan = 7,
    Unban = 8,
    TeleportToPlayer = 9,
    TeleportToZone = 10,
    Invisible = 11,
    Invulnerable = 12,
    SpawnItem = 13,
    SpawnShip = 14,
    ViewAudit = 15,
    RemoveShip = 16,
    StoreManage = 17,
    Summon = 18,
    Freeze = 19,
    ForceRename = 20,
    SafePortReset = 21,
    DeleteChat = 22,
    WordFilter = 23,
    GrantPropose = 24,
    GrantApprove = 25,
    GrantReject = 26,
    GrantList = 27,
    ReportQueue = 28,
    ReportResolve = 29,
    Appeals = 30,
    ArtRequests = 31,
    /// <summary>
    /// Numbers 32 to 39 are left unassigned.
    /// </summary>
    GrantRole = 40,
    RevokeRole = 41,
    EnrolTwoFactor = 42,
    ResetTwoFactor = 43,
    Elevate = 44,
    NotStaff = 45,
    Broadcast = 46,
    InviteAdd = 47,
    InviteRevoke = 48,
    Shutdown = 49,

    // ---- The three that move the world --------------------------------------
    KillSwitch = 3700,
    Quarantine = 3701,
    StrategyRebuild = 3702,

    // ---- The in-game authoring surfaces -------------------------------------
    Catalog = 4002,      // content-changing
    ClientCap = 4100,    // client-capability policy
    TestShip = 6200,     // test ships
    FaunaSpawn = 6201,   // fauna control
    EventRehearsal = 6400, // event rehearsal
    Empire = 6900,       // live content
}

/// <summary>
/// The administrator roles a person may be granted.
/// </summary>
public enum AdminRole
{
    /// <summary>
    /// None is zero, so an AdminRole left at its default value holds None.
    /// </summary>
    None = 0,
    Support = 1,
    Moderator = 2,
    GameMaster = 3,
    Admin = 4,
    Owner = 5,
}
