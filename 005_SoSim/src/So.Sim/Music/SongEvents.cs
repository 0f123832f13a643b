using System.Text.RegularExpressions;

namespace So.Sim.Music;

/// <summary>
/// Musical events: the small, ordered alphabet a track authors against, such as
/// <c>encounter:pirate_hail</c> or <c>story:c3:4:alt</c>.
///
/// They are NOT <see cref="Fact"/>s. A fact HOLDS; an event PASSES. These helpers only
/// build the event keys and tell an event key from a fact key.
/// </summary>
public static partial class SongEvents
{
    // ---------------------------------------------------------------- Vocabulary

    public const string EncounterPrefix = "encounter:";
    /// <summary>
    /// These prefixes are written out again inside EventPattern, so changing one here changes the
    /// keys built without changing what IsEvent accepts.
    /// </summary>
    public const string StoryPrefix = "story:";
    public const string CreaturePrefix = "creature:";
    public const string PeoplePrefix = "people:";
    public const string StandingPrefix = "standing:";
    public const string FlagPrefix = "flag:";

    /// <summary>
    /// "standing:confederacy:2" — a faction's standing band with the commander.
    /// </summary>
    public static string Standing(string faction, int level) =>
        $"{StandingPrefix}{faction}:{level}";

    /// <summary>"encounter:pirate_hail" — a scenario, after it resolves.</summary>
    public static string Encounter(string scenario) => EncounterPrefix + scenario;

    /// <summary>
    /// "story:c7:4" for step four of storyline c7, or "story:c7:4:alt" for its
    /// alternative step.
    /// </summary>
    public static string StoryStep(string line, int step, bool alternative) =>
        $"{StoryPrefix}{line}:{step}{(alternative ? ":alt" : "")}";

    /// <summary>"story:c7:done" — the line itself resolved.</summary>
    public static string StoryDone(string line) => StoryPrefix + line + ":done";

    /// <summary>"creature:&lt;species&gt;" — a creature first met.</summary>
    public static string Creature(string species) => CreaturePrefix + species;

    /// <summary>"people:&lt;showcaseId&gt;" — a people first met.</summary>
    public static string People(string showcaseId) => PeoplePrefix + showcaseId;

    /// <summary>"flag:&lt;flag&gt;" — a named flag a rule may react to.</summary>
    public static string Flag(string flag) => FlagPrefix + flag;

    /// <summary>True when <paramref name="key"/> names an event rather than a fact.</summary>
    public static bool IsEvent(string key) => EventPattern().IsMatch(key);

    /// <summary>
    /// Anchored at both ends, so the whole key must fit one branch. Standing levels must be 1 to 9,
    /// so Standing(f, 0) or Standing(f, 10) builds a key this rejects. Story steps allow at most
    /// two digits. Only flags beginning "enc." count as events.
    /// </summary>
    [GeneratedRegex(
        @"^(encounter:[a-z0-9_.]{1,48}|story:[a-z0-9_]{1,32}:(\d{1,2}(:alt)?|done)|creature:[a-z0-9_]{1,32}|people:[a-z0-9_]{1,32}|standing:[a-z]{2,16}:[1-9]|flag:enc\.[a-z0-9_.]{1,58})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex EventPattern();

    // ---------------------------------------------------------------- Bands

    /// <summary>"band:&lt;n&gt;" — the band a rule is conditioned on, or -1.</summary>
    public static int BandOf(string rule)
    {
        // The span skips the five characters of "band:". A suffix that fails to parse, such as
        // "band:" or "band:x", returns -1, the same as a rule with no band.
        return rule.StartsWith("band:", StringComparison.Ordinal)
            && int.TryParse(rule.AsSpan(5), out int b) ? b : -1;
    }

    /// <summary>"theme:&lt;t&gt;" — a system theme a rule may be conditioned being IN.</summary>
    public static string? ThemeOf(string rule)
        => rule.StartsWith("theme:", StringComparison.Ordinal) ? rule[6..] : null;

    /// <summary>True for a place key that names reaching somewhere rather than holding there.</summary>
    public static bool IsArrival(string key) => ArrivalPattern().IsMatch(key);

    /// <summary>
    /// Stricter than BandOf and ThemeOf. "band:" needs one to three digits, and "theme:" needs 2 to
    /// 16 lowercase letters, so "theme:deep_1" is not an arrival even though ThemeOf returns
    /// "deep_1".
    /// </summary>
    [GeneratedRegex(@"^(band:[0-9]{1,3}|unheld|undertow|return_core|graveyard|theme:[a-z]{2,16})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ArrivalPattern();
}

/// <summary>
/// What a theme WORD means for a star system.
///
/// When a real region classification is active it decides; otherwise each theme falls
/// back to a stand-in that reads a fact the game already holds about the system
/// (a phenomenon it carries or its archetype).
/// </summary>
public static class SongThemes
{
    /// <summary>The stand-in test for each theme word.</summary>
    static readonly Dictionary<string, Func<World.StarSystem, bool>> StandIns =
        new(StringComparer.Ordinal)
        {
            ["dusty"]      = s => s.Phenomena.Contains("dark_nebula"),
            ["quiet"]      = s => s.Phenomena.Contains("null_zone"),
            ["rookery"]    = s => s.Phenomena.Contains("herbig_spears"),
            ["orchard"]    = s => s.Archetype == World.Archetype.LivingWorld,
            ["saltflats"]  = s => s.Archetype == World.Archetype.ColdDark,
            ["tidewater"]  = s => s.Phenomena.Contains("eclipsing_binary"),
            ["furnace"]    = s => s.Phenomena.Contains("magnetar"),
            ["cinderfield"]= s => s.Phenomena.Contains("supernova_shock"),
            ["strongbox"]  = s => s.Archetype == World.Archetype.Motherlode,
            ["lantern"]    = s => s.Phenomena.Contains("pulsar"),
            ["crowd"]      = s => s.Archetype == World.Archetype.CrowdedSky,
            ["weave"]      = s => s.Phenomena.Contains("spatial_seam"),
        };

    /// <summary>The theme words that have a stand-in.</summary>
    public static IEnumerable<string> Known => StandIns.Keys;

    /// <summary>True when the system IS that theme — the real classification if it exists,
    /// else the stand-in.</summary>
    public static bool Matches(string theme, World.StarSystem system)
    {
        if (World.RegionTag.Active)
            return World.RegionTag.ThemeOf(system.Id) == theme;
        return StandIns.TryGetValue(theme, out var standIn) && standIn(system);
    }
}
