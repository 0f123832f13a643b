using System.Linq;
using So.Contracts;
using So.Sim.Science;

namespace So.ClientCore;

/// <summary>
/// The sampling kit and the subject log in the player's words: kind names, the one-line outcome of
/// each attempt, assay units from the catalog's setting. Keys without a name read as themselves.
/// </summary>
public static class ScienceTexts
{
    /// <summary>
    /// As a property it reads ScienceCatalog.Default on every call rather than holding one
    /// instance.
    /// </summary>
    private static ScienceCatalog Cat => ScienceCatalog.Default;

    /// <summary>Cargo tonnes as assayable records, by the catalog's own setting.</summary>
    public static double? Units(string item, double tonnes) =>
        ScienceCatalog.IsData(item) ? tonnes / Cat.Rules.DataUnitTonnes : null;

    /// <summary>A subject: its name, or its id.</summary>
    public static string Subject(string id) => Cat.Subject(id)?.Name is { } n ? ClientText.T(n) : id;

    /// <summary>A specimen: subject, kind, and grade.</summary>
    public static string Sample(string item) => Cat.Sample(item) is var (s, g)
        ? ClientText.F("{0} · {1} · grade {2}",
            ClientText.T(s.Name), ClientText.T(Cat.KindOf(s)?.Name ?? s.Kind), g)
        : item;

    /// <summary>A station kind's name.</summary>
    public static string StationKind(string kind) =>
        kind.Length == 0 ? ""
        : Cat.Station(kind)?.Name is { } n ? ClientText.T(n)
        : kind;

    /// <summary>
    /// One step of a sample service, player-facing: "Bring N &lt;kind&gt; samples to the issuer".
    /// Null for a job item that is not a sample.
    /// </summary>
    public static string? Step(string jobItem, double quantity)
    {
        // Ordinal matching keeps the prefix test free of culture rules. Any item that is not a
        // sample gives null, so callers can render it their own way.
        if (!jobItem.StartsWith("sample:", StringComparison.Ordinal)) return null;
        // 7 is the length of "sample:", so "sample:x" yields kind "x".
        var kind = jobItem[7..];
        // A kind the catalog does not know shows as its raw id.
        var name = Cat.Kind(kind)?.Name ?? kind;
        // Math.Round rounds halves to even, so 2.5 shows as 2 and 3.5 as 4. The translated name is
        // lowercased with invariant rules because it sits mid-sentence.
        return ClientText.F("Bring {0} {1} samples to the issuer",
            (int)Math.Round(quantity), ClientText.T(name).ToLowerInvariant());
    }

    /// <summary>A sampling attempt's outcome, one line, the naturalist's tone.</summary>
    public static string Outcome(SampleStatus s) => s.Outcome switch
    {
        SampleOutcomeCode.Started => ClientText.F("Sampling {0}: hold still", Subject(s.Item)),
        SampleOutcomeCode.Sampled => s.NewSubject
            ? ClientText.F("Sample taken: {0}. A new subject for you.", Sample(s.Item))
            : ClientText.F("Sample taken: {0}", Sample(s.Item)),
        SampleOutcomeCode.NoRequirement => ClientText.T("The sample kit needs Field Sampling (Science and medicine)."),
        SampleOutcomeCode.NoSkill => ClientText.F("This needs {0}.", NeedText(s.Need)),
        SampleOutcomeCode.Extreme => ClientText.T("An extreme site: only Deep Field Sampling can work it."),
        SampleOutcomeCode.Nothing => ClientText.T("Nothing here the kit can sample."),
        SampleOutcomeCode.Held => ClientText.T("You have sampled this within the last day."),
        SampleOutcomeCode.NeedsRuinSurvey => ClientText.T("Read the remains first: relic fragments need Ruin Survey 1."),
        SampleOutcomeCode.OutOfRange => ClientText.T("Too far: the kit works within 1 km (20 km of a world's surface)."),
        SampleOutcomeCode.NotScanned => ClientText.T("Scan it first."),
        SampleOutcomeCode.SiteClosed => ClientText.T("This site is closed: its holder works it, as Science World Operations opens it."),
        SampleOutcomeCode.NeedsCell => ClientText.T("A live specimen needs a free place in a fitted Containment Pod."),
        SampleOutcomeCode.TooFast => ClientText.T("Hold still: the kit needs the ship below 60 m/s."),
        SampleOutcomeCode.NoRoom => ClientText.T("No room in the hold for the sample."),
        SampleOutcomeCode.Docked => ClientText.T("Undock to use the sample kit."),
        SampleOutcomeCode.Cancelled => ClientText.T("Sampling broken off."),
        _ => ClientText.T("Nothing to sample there."),
    };

    /// <summary>A sample site's kind in its catalog word.</summary>
    public static string SiteKind(WorldSiteKind kind) => kind switch
    {
        WorldSiteKind.Grid => ClientText.T("Sampling grid"),
        WorldSiteKind.Preserve => ClientText.T("Preserve"),
        WorldSiteKind.Dig => ClientText.T("Dig site"),
        WorldSiteKind.Anomaly => ClientText.T("Anomaly field"),
        _ => ClientText.T("Sealed site"),
    };

    /// <summary>A blight release's outcome, one line.</summary>
    public static string Blight(BlightStatus b) => b.Outcome switch
    {
        BlightOutcomeCode.Started => b.Flagged
            ? ClientText.T("Releasing: flagged by the holding's screening posts. Hold 30 s under its fire.")
            : ClientText.T("Releasing: hold 30 s within 10 km."),
        BlightOutcomeCode.Done => ClientText.F("Released: production −{0:0}% for {1:0.#} h. Sol posts a bounty on you.", b.Cut * 100, b.Hours),
        BlightOutcomeCode.Protected => ClientText.T("Protected space: never a target."),
        BlightOutcomeCode.Refuge => ClientText.T("A refuge: never a target."),
        BlightOutcomeCode.NotAHolding => ClientText.T("Only a player's holding in wartime can be targeted."),
        BlightOutcomeCode.OwnSide => ClientText.T("That holding is your own side's."),
        BlightOutcomeCode.NotWartime => ClientText.T("Not wartime: it needs a conquest window or your side's siege."),
        BlightOutcomeCode.LockedOut => ClientText.T("That holding is locked out after its last debuff."),
        BlightOutcomeCode.Weaker => ClientText.T("A debuff at least as strong is on it now."),
        BlightOutcomeCode.NoSkill => ClientText.T("Using one needs Blight Deployment."),
        BlightOutcomeCode.NoCanister => ClientText.T("No canister aboard."),
        BlightOutcomeCode.OutOfRange => ClientText.T("Too far: within 10 km of the holding."),
        BlightOutcomeCode.Lost => ClientText.T("The carrier was destroyed: the canister is lost."),
        BlightOutcomeCode.Docked => ClientText.T("Undock to release it."),
        _ => ClientText.T("Release broken off."),
    };

    // "skill:level" renders as the skill's name and the level, never the code.
    private static string NeedText(string need)
    {
        // The last colon splits the text, so "a:b:3" reads as skill "a:b" at level "3".
        var colon = need.LastIndexOf(':');
        // With no colon (-1) or a leading colon (0) there is no skill part, so the raw text is
        // shown.
        if (colon <= 0) return need;
        // An unknown skill shows its id. The level after the colon is appended as written,
        // untranslated.
        var skill = So.Sim.Skills.SkillCatalog.Default.Find(need[..colon])?.Name ?? need[..colon];
        return ClientText.T(skill) + " " + need[(colon + 1)..];
    }
}
