using So.Catalog;

namespace So.Sim.Encounters;

public static partial class EncounterVocabulary
{
    /// Effect verbs. credits is PlayerRun.Pay, fuel is ShipStore.Fuel,
    /// damage is TakeDamage, spawn is the pack's ships, flag is the fact
    /// log, log is PlayerRun.Log. The four standing effects (rival, heist,
    /// recruit, crew) are run-only verbs for the minor @people stages.
    public static readonly string[] Effects = { "credits", "lose_credits",
        "cargo", "lose_cargo", "fuel", "damage", "rider", "spawn", "standing",
        "wanted", "bounty", "flag", "npc", "reveal", "knowledge", "language",
        "log", "mail", "job", "chain", "later", "news", "cosmetic", "hull",
        "record", "story", "hunt", "rival", "heist", "recruit", "crew", "sample" };
    /// <summary>
    /// Every entry here also appears in Effects. This list marks a subset of those verbs and adds
    /// none.
    /// </summary>
    public static readonly string[] RunOnly = { "job", "spawn", "reveal",
        "rider", "bounty", "language", "hull", "record", "story", "rival",
        "hunt", "heist" };
    /// <summary>
    /// The first four casts match the first four Wheres. border and frontier are gossip places
    /// only, not casts.
    /// </summary>
    public static readonly string[] Casts = { "any", "sol", "league",
        "independent", "tithers", "allocation", "tidemoot", "glints", "hush",
        "kepporan", "chime", "glasshouse", "bellows", "longpause", "unattended",
        "lodgers", "nightshift", "callers", "ploughshares", "people" };
    /// The origin scene's four standings. A @when may name one; the
    /// reach check refuses any other `origin.` name.
    public static readonly string[] OriginFlags = { "origin.exile_left",
        "origin.garden_kept", "origin.reef_ended", "origin.reef_bought_back" };

    /// Meeting's band counts and its authored alien sentence slots.
    /// sentence reaches the compiler as @line keyed by these names
    /// (greeting, offer, warning, plea, thanks, threat, truth: the
    /// order Alien.Line answers).
    public static readonly string[] Bands = { "Unintelligible", "Fragments",
        "Working", "Conversant", "Technical", "Mastery" };
    /// <summary>
    /// Keep this order. The comment above ties it to the order Alien.Line answers.
    /// </summary>
    public static readonly string[] AlienLines = { "greeting", "offer",
        "warning", "plea", "thanks", "threat", "truth" };

    /// The gossip selects, which run whether the player is there or
    /// not: who is where counts every run.
    public static readonly string[] Wheres = { "any", "sol", "league",
        "independent", "tithers", "border", "frontier" };
    /// <summary>
    /// These three take no object. board is left out on purpose and sits in Presence instead.
    /// survive and silent also get the 600-second cap in MaxSeconds.
    /// </summary>
    public static bool Objectless(string action) => action is "survive"
        or "witness" or "silent";

    /// The variable names a condition or text may read.
    public static readonly string[] Variables = { "captain", "player", "ship",
        "system", "station", "credits", "good", "t", "object", "port", "npc",
        "people", "who", "voice.greeting", "voice.thanks", "voice.threat",
        "voice.refusal", "voice.joke", "record", "registry", "undock_credits",
        "dock_hour", "other_registry", "race_place", "race_time", "job_place",
        "ran_place", "wins", "dead", "kind", "jumps", "star", "letter", "from",
        "leg", "legs", "bodies", "region", "keepsake", "solvers", "hunt",
        "mark", "target", "stop", "fence", "crew", "mate", "given",
        "lastport", "jobs", "voice", "seam",
        "name1", "name2", "name3", "asked", "said1", "said2", "said3",
        "crewname", "crewname2", "shipname", "days",
        "hulk", "witness",
        "oldname", "guest", "guestship", "day", "firstplace", "ago",
        "due", "keeper", "herd", "notes",
        "local_good", "old_foe", "old_war", "dead_people", "dead_tongue",
        "holder", "rumour" };
}
