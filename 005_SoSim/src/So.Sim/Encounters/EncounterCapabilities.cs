/*
 * Builds a chain of capability levels, each naming the effects, actions and triggers an engine
 * level accepts. Every static property copies its predecessor's three sets into new ordinal
 * HashSets, so name lookups are exact and case-sensitive, and then adds that level's new names.
 * Static property initializers run in textual order, so each level must be declared after the one
 * it copies from; otherwise the predecessor would still be null when read and type initialization
 * would throw. All is filled from EncounterVocabulary rather than from this chain.
 */
namespace So.Sim.Encounters;

/// <summary>The vocabulary an engine level speaks: the effects, actions and triggers
/// it understands. Each level's sets extend the previous level's.</summary>
public sealed record EncounterCapabilities(
    IReadOnlySet<string> Effects,
    IReadOnlySet<string> Actions,
    IReadOnlySet<string> Triggers)
{
    /// <summary>Engine level 1.</summary>
    public static EncounterCapabilities E1 { get; } = new(
        new HashSet<string>(StringComparer.Ordinal)
            { "credits", "lose_credits", "cargo", "lose_cargo", "fuel", "standing", "damage", "wanted", "flag", "log", "later" },
        new HashSet<string>(StringComparer.Ordinal) { "pay", "wait" },
        new HashSet<string>(StringComparer.Ordinal) { "jump_arrival", "undock", "transit", "dock" });

    /// <summary>Engine level 2.</summary>
    public static EncounterCapabilities E2 { get; } = new(
        new HashSet<string>(E1.Effects, StringComparer.Ordinal) { "job", "spawn", "reveal" },
        new HashSet<string>(E1.Actions, StringComparer.Ordinal) { "dock_alongside", "board", "search", "transfer_cargo", "pump_fuel", "escort", "fight" },
        new HashSet<string>(E1.Triggers, StringComparer.Ordinal));

    /// <summary>Engine level 3.</summary>
    public static EncounterCapabilities E3 { get; } = new(
        new HashSet<string>(E2.Effects, StringComparer.Ordinal) { "rider", "npc", "bounty", "chain", "cosmetic", "news" },
        new HashSet<string>(E2.Actions, StringComparer.Ordinal),
        new HashSet<string>(E2.Triggers, StringComparer.Ordinal));

    /// <summary>Engine level 4.</summary>
    public static EncounterCapabilities E4 { get; } = new(
        new HashSet<string>(E3.Effects, StringComparer.Ordinal) { "language" },
        new HashSet<string>(E3.Actions, StringComparer.Ordinal),
        new HashSet<string>(E3.Triggers, StringComparer.Ordinal));

    /// <summary>Engine level 5.</summary>
    public static EncounterCapabilities E5 { get; } = new(
        new HashSet<string>(E4.Effects, StringComparer.Ordinal) { "hull", "knowledge" },
        new HashSet<string>(E4.Actions, StringComparer.Ordinal) { "tow", "drift" },
        new HashSet<string>(E4.Triggers, StringComparer.Ordinal) { "scan", "near_body", "in_phenomenon", "at_ruin" });

    /// <summary>Engine level 6.</summary>
    public static EncounterCapabilities S31 { get; } = new(
        new HashSet<string>(E5.Effects, StringComparer.Ordinal) { "record", "story" },
        new HashSet<string>(E5.Actions, StringComparer.Ordinal),
        new HashSet<string>(E5.Triggers, StringComparer.Ordinal));

    /// <summary>
    /// Sits between S31 and S35 and adds only actions. "scan" is also a trigger from E5 onward.
    /// Actions and triggers are separate sets, so a name can belong to both, and membership in one
    /// says nothing about the other.
    /// </summary>
    public static EncounterCapabilities S32 { get; } = new(
        new HashSet<string>(S31.Effects, StringComparer.Ordinal),
        new HashSet<string>(S31.Actions, StringComparer.Ordinal)
            { "scan", "salvage", "survive", "witness", "silent" },
        new HashSet<string>(S31.Triggers, StringComparer.Ordinal));

    /// <summary>Engine level 8.</summary>
    public static EncounterCapabilities S35 { get; } = new(
        new HashSet<string>(S32.Effects, StringComparer.Ordinal) { "rival" },
        new HashSet<string>(S32.Actions, StringComparer.Ordinal),
        new HashSet<string>(S32.Triggers, StringComparer.Ordinal));

    /// <summary>
    /// Copies S35 and adds one effect, "hunt". Its actions and triggers are the same as S35's.
    /// </summary>
    public static EncounterCapabilities S36 { get; } = new(
        new HashSet<string>(S35.Effects, StringComparer.Ordinal) { "hunt" },
        new HashSet<string>(S35.Actions, StringComparer.Ordinal),
        new HashSet<string>(S35.Triggers, StringComparer.Ordinal));
    
    /// <summary>
    /// Copies S36 and adds one effect, "heist". Its actions and triggers stay unchanged.
    /// </summary>
    public static EncounterCapabilities S41 { get; } = new (
        new HashSet<string>(S36.Effects, StringComparer.Ordinal) { "heist" },
        new HashSet<string>(S36.Actions, StringComparer.Ordinal),
        new HashSet<string>(S36.Triggers, StringComparer.Ordinal));
    
    /// <summary>
    /// Copies S41 and adds two effects, "recruit" and "crew". The copy leaves S41's own sets
    /// unchanged.
    /// </summary>
    public static EncounterCapabilities S42 { get; } = new (
        new HashSet<string>(S41.Effects, StringComparer.Ordinal) { "recruit", "crew" },
        new HashSet<string>(S41.Actions, StringComparer.Ordinal),
        new HashSet<string>(S41.Triggers, StringComparer.Ordinal));
    
    /// <summary>
    /// This is the last level in the chain. It is S42 plus the effect "sample", so every name added
    /// from E1 through S42 is still present here.
    /// </summary>
    public static EncounterCapabilities S45 { get; } = new (
        new HashSet<string>(S42.Effects, StringComparer.Ordinal) { "sample" },
        new HashSet<string>(S42.Actions, StringComparer.Ordinal),
        new HashSet<string>(S42.Triggers, StringComparer.Ordinal));

    /// <summary>Everything the corpus ships.</summary>
    public static EncounterCapabilities All { get; } = new(
        new HashSet<string>(EncounterVocabulary.Effects, StringComparer.Ordinal),
        new HashSet<string>(EncounterVocabulary.Actions, StringComparer.Ordinal),
        new HashSet<string>(EncounterVocabulary.Triggers, StringComparer.Ordinal));
}
