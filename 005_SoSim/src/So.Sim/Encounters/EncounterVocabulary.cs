using So.Sim.Loss;

namespace So.Sim.Encounters;

public static partial class EncounterVocabulary
{
    /// <summary>
    /// This is drift's reach, against 150 m for most actions and 3000 m for scan.
    /// </summary>
    public const double DriftMetres = 5000d;
    public const string FaunaRolePrefix = "fauna.";
    public const string FaunaSeenFact = "fauna_seen";

    /// <summary>
    /// A trigger's position here is its EncounterTrigger value, since TriggerOf and Name both index
    /// this array. Reordering or inserting an entry renumbers every trigger after it.
    /// </summary>
    public static readonly string[] Triggers = { "jump_arrival", "undock",
        "transit", "scan", "dock", "near_body", "in_phenomenon", "at_ruin",
        "delayed" };
    /// <summary>
    /// Position is the EncounterRegion value through RegionOf and Name, so the same ordering rule
    /// holds.
    /// </summary>
    public static readonly string[] Regions = { "protected", "core",
        "near", "middle", "deep", "graveyard" };
    /// hail is the greeting; the other four are the scene.
    public static readonly string[] Hooks = { "hail", "beacon", "reading",
        "visual", "dockside" };
    /// none is the parked row: the encounter neither paid nor answers
    /// an action the player took.
    public static readonly string[] Results = { "good", "mixed", "bad", "none" };
    /// <summary>
    /// RarityWeight gives common 1.0, uncommon 0.40, and rare and legendary 0.12. A rare entry is
    /// picked about an eighth as often as an otherwise equal common one.
    /// </summary>
    public static readonly string[] Rarities = { "common", "uncommon", "rare",
        "legendary" };
    public static readonly string[] Tones = { "dry", "dark", "sinister",
        "comic", "warm" };

    /// The option's nineteen verbs. survive, silent and drift are held to
    /// the longer cap.
    public static readonly string[] Actions = { "dock_alongside", "board",
        "search", "scan", "tow", "transfer_cargo", "pump_fuel", "hail",
        "jettison", "fight", "flee", "pay", "wait", "escort", "drift",
        "salvage", "survive", "witness", "silent" };

    /// The verbs a presence timer and reach govern. `board` is here
    /// rather than in Objectless: its time is the boarding rules' time
    /// to take cargo. Fight and flee are not.
    public static readonly string[] Presence = { "dock_alongside", "board",
        "search", "transfer_cargo", "pump_fuel", "tow", "drift", "scan",
        "salvage", "survive", "witness", "silent" };
    /// none means the encounter stays at its place.
    /// hulk is a wreck, ship is a living craft; a yacht counts as a ship.
    public static readonly string[] ObjectKinds = { "hulk", "ship", "pod",
        "yacht" };
    /// pacing holds formation near the player. holding keeps bearing (a
    /// course peer) but abandons formation and counts as drifting.
    public static readonly string[] ObjectStates = { "disabled", "pacing",
        "holding" };
    public static readonly string[] ObjectRoles = { "hauler", "miner",
        "patrol", "pirate", "salvager" };
    public static readonly string[] JobKinds = { "delivery", "rescue",
        "salvage", "passenger", "escort", "bounty", "tow" };
    public static readonly string[] SpawnRoles = { "pirate", "object",
        "accomplice" };
    /// honest delivers and leaves; the other five are the authored typology.
    public static readonly string[] Natures = { "honest", "thief", "saboteur",
        "fugitive", "sick", "spy" };
    public static readonly string[] RiderPay = { "none", "passenger", "rescue" };
    public static readonly string[] NpcStatus = { "", "friend", "thief",
        "enemy", "rival", "partner", "dead", "debtor" };
    /// nearest, or any port in the pack's `lead` reach band.
    public static readonly string[] Ports = { "nearest", "neighbour" };

    /// The body kinds the site number names, for `at: near <kind>` and
    /// the location playing choices offer. A concealed phenomenon is NOT
    /// here: it does not appear among bodies.
    /// `homeworld`, `stone_age` and `nearing_orbit` flag the three
    /// exterior sites. `patron` carries the patron and the minor
    /// invitation to the top; `colony` the minor invitation to a
    /// civilisation-founded place (colony or megastructure).
    public static readonly string[] BodyPlaces = { "planet", "moon", "giant",
        "ice", "ringed", "homeworld", "stone_age", "nearing_orbit", "patron",
        "colony", "station" };
    /// <summary>
    /// These are accepted after near:, site: and ruin: in IsPlace.
    /// </summary>
    public static readonly string[] SiteKinds = { "dead_homeworld",
        "abandoned_colony", "battle_wrecks", "lone_derelict", "archive_vault",
        "monument", "probe", "debris_ring", "buried_city" };
    /// <summary>
    /// These two lists are the only values IsPlace accepts after pocket: and hidden_lane:.
    /// </summary>
    public static readonly string[] PocketPlaces = { "signal", "colony", "out" };
    public static readonly string[] HiddenLanePlaces = { "busy" };

    /// <summary>
    /// A null action returns false rather than reaching Contains.
    /// </summary>
    public static bool IsPresence(string action) =>
        action != null && Presence.Contains(action);

    /// How long the player must stay at the object for the action.
    public static double PresenceSeconds(string action) => action switch
    {
        "board" => BoardingRules.DurationTicks(BoardAction.TakeCargo) / 30d,
        "search" => 45d,
        "transfer_cargo" => 30d,
        "tow" => 10d,
        "drift" => 600d,
        "scan" => 30d,
        "salvage" => 45d,
        "survive" => 60d,
        "silent" => 60d,
        "witness" => 1d,
        _ => 20d,
    };

    /// How near the object the player must stay, in metres.
    public static double PresenceReach(string action) => action switch
    {
        "board" => 40d,
        "drift" => DriftMetres,
        "scan" => 3000d,
        _ => 150d,
    };

    /// <summary>
    /// drift's 600-second presence equals its cap here. survive and silent need 60 s under a 600 s
    /// cap, and every other action is capped at 120.
    /// </summary>
    public static double MaxSeconds(string action) =>
        action is "drift" or "survive" or "silent" ? 600 : 120;

    /// <summary>
    /// A fauna role needs both the "fauna." prefix and a catalog entry for the rest. "fauna.x" with
    /// no x in FaunaCatalog is false. The prefix check is ordinal.
    /// </summary>
    public static bool IsFaunaRole(string role) =>
        role != null && role.StartsWith(FaunaRolePrefix, StringComparison.Ordinal) &&
        Creatures.FaunaCatalog.Find(role[FaunaRolePrefix.Length..]) is not null;

    /// <summary>
    /// yacht maps to Ship, as ObjectKinds says. "none" and unknown kinds give None.
    /// </summary>
    public static EncounterObject ObjectOf(string kind) => kind switch
    {
        "hulk" => EncounterObject.Hulk,
        "ship" or "yacht" => EncounterObject.Ship,
        "pod" => EncounterObject.Pod,
        _ => EncounterObject.None,
    };

    /// <summary>
    /// A bare "ruin" counts, and so does "ruin:&lt;site kind&gt;". "named:" is cut as six
    /// characters. Other tags split at the first colon, which must not be the first character, so
    /// ":planet" is false and the value may hold further colons. carrying accepts only "far".
    /// </summary>
    public static bool IsPlace(string tag) =>
        tag switch { "ruin" or "celebrity" or "hushport" => true,
            _ when tag.StartsWith("named:", StringComparison.Ordinal) =>
                World.NamedPlaces.Find(tag[6..]) != null,
            _ when tag.IndexOf(':') is > 0 and var i =>
                tag[..i] switch
                {
                    "phenomenon" or "in" => World.Phenomena.Find(tag[(i + 1)..]) != null,
                    "near" => BodyPlaces.Contains(tag[(i + 1)..]) ||
                              SiteKinds.Contains(tag[(i + 1)..]),
                    "site" or "ruin" => SiteKinds.Contains(tag[(i + 1)..]),
                    "dead" => History.DeadBefore.Find(tag[(i + 1)..]) != null,
                    "nebula" => World.NebulaContents.PlaceValues.Contains(tag[(i + 1)..]),
                    "pocket" => PocketPlaces.Contains(tag[(i + 1)..]),
                    "hidden_lane" => HiddenLanePlaces.Contains(tag[(i + 1)..]),
                    "thread" => History.HistoryThreads.ByKey(tag[(i + 1)..]) != null,
                    "carrying" => tag[(i + 1)..] == "far",
                    _ => false,
                },
            _ => false,
        };
    /// <summary>
    /// An id not in Triggers makes IndexOf return -1, which the byte cast turns into 255.
    /// </summary>
    public static EncounterTrigger TriggerOf(string id) =>
        (EncounterTrigger)(byte)Array.IndexOf(Triggers, id);
    public static EncounterRegion RegionOf(string id) =>
        (EncounterRegion)(byte)Array.IndexOf(Regions, id);

    /// <summary>
    /// Unlike triggers and regions, an unknown hook is clamped to index 0, so it reads as hail.
    /// </summary>
    public static EncounterHook HookOf(string id) =>
        (EncounterHook)(byte)Math.Max(0, Array.IndexOf(Hooks, id));

    public static string Name(EncounterTrigger t) => Triggers[(byte)t];
    public static string Name(EncounterRegion r) => Regions[(byte)r];
    /// <summary>
    /// "none" and any unknown id both give None.
    /// </summary>
    public static EncounterResult ResultOf(this string id) => id switch
    {
        "good" => EncounterResult.Good,
        "mixed" => EncounterResult.Mixed,
        "bad" => EncounterResult.Bad,
        _ => EncounterResult.None,
    };

    /// The pick's weight for a rarity. legendary shares rare's.
    public static double RarityWeight(string rarity) => rarity switch
    {
        "uncommon" => 0.40,
        "rare" or "legendary" => 0.12,
        _ => 1.00,
    };
}
