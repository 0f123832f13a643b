using So.Sim.Languages;
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// Multi-step story arcs keyed to the world rather than to play time,
/// hand-authored until quest data files exist (DE Parameters W0-8/W0-9, ported
/// verbatim from the prototype arc that proved them).
///
/// Each arc stages itself off real world state: the bead scenes and materials
/// come from the scenario's own snapshot, every standing requirement measures
/// a faction the scenario configured, and progress comes from the
/// registry-backed steps rather than kill counters. A steps set with no
/// matching text in the registry leaves the arc dormant.
/// </summary>
public static class WorldArcs
{
    /// <summary>
    /// The <see cref="LanguageGate"/> flag for The Known by the Reef: a
    /// player who can already <see cref="LanguageBand.Understood"/> a
    /// heard-designation's subject does not need the bead scene (brief 074
    /// path 2).
    /// </summary>
    public const string KnownFlag = "enc.reef.known";

    /// <summary>
    /// Uses the same enc.title. prefix as SunderedStandard's title keys.
    /// </summary>
    public const string KnownTitle = "enc.title.known_by_the_reef";

    public const int OssariStanding = 150;

    // ARC: Hollow Reef cartographers. Two bead finds steering through the
    // marker-player spine: cut out the reef's warm survey beads, then
    // trade the read-across for Ossari standing.
    public static readonly StoryLineDef HollowReefCartographers = new(
        Id: "hollow_reef_cartographers",
        Name: "Hollow Reef Cartographers",
        People: "organic",
        Who: StoryWho.AnyPlayer,
        Tier: 2,
        MinLevel: StandingLevel.Known,
        false,
        TimeSpan.Zero,
        Steps:
        [
            // Bead scenes moved to the bead's materials; the standing's own
            // scene says the rest in the voice that earned it (W0.5: no
            // scene describes what another record said).
            StoryLines.SalvageStep(
                1, StoryLines.SensedPrefix, "The First Bead",
                "An Ossari survey craft died in a graveyard of wrecks and its bead is still warm. A bead is a map the reef can taste. Cut it out before something else does.",
                "wreck", "survey bead",
                want: 1, min: 40, cr: 6000),

            StoryLines.SalvageStep(
                2, StoryLines.SensedPrefix, "The Second Bead",
                "The second bead lies further out, grown into a hull that is not Ossari. It has been tasting the wreck's crew for a long time.",
                "farwreck", "survey bead",
                want: 1, min: 40, cr: 7000),

            StoryLines.ScanStep(
                3, StoryLines.SensedPrefix, "What the Beads Map",
                "Hold the beads to a star's light and read them together. They are not charts of the frontier. They are charts of where you have been, every jump, from the day you first undocked.",
                "far", "star", min: 60, cr: 8000),
        ]);

    /// <summary>
    /// Holds only the arcs listed here, so a new arc must be added to this list as well as defined
    /// above.
    /// </summary>
    public static readonly IReadOnlyList<StoryLineDef> All =
    [
        HollowReefCartographers,
    ];
}
