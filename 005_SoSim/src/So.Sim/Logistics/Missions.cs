using System.Text.Json.Serialization;

namespace So.Sim.Logistics;

/// <summary>Value: what pays on close. Credits, not khalon: a private
/// contract belongs to nobody else's name (invariant I7). When a faction's
/// mission wants khalon, give that mission its own kind then, not before.</summary>
public sealed record MissionReward
{
    /// <summary>The service time a mission is bound against: the gate's
    /// compensation clock, and the patron's waiting.</summary>
    public double BaseMinutes { get; init; } = 4.0;
    /// <summary>Held per tonne, so the owner is held longer by a longer haul.</summary>
    public double PerUnitMinutes { get; init; }
    /// <summary>Per jump out from the mission's first world.</summary>
    public double PerJump { get; init; } = 3.0;
    public double Deposit { get; init; }
    /// <summary>
    /// Defaults to true, in keeping with the credits-only rule on this record.
    /// </summary>
    public bool Credits { get; init; } = true;
}

/// <summary>The cargo a mission is to <em>move</em>. Item and size; the party
/// carries the TOTAL. NEVER a snapshot of the stowage that took it on.</summary>
public sealed record MissionCargo
{
    /// <summary>An index into Items — an address, not free text.</summary>
    public string Item { get; init; } = "";
    public double Tonnes { get; init; }
}

/// <summary>Template truth. Every segment an entry names by word is an
/// address resolving at boot.</summary>
public sealed record MissionTemplate
{
    public string Id { get; init; } = "";
    /// <summary>"keeper"| "courier"| "liberator"| "escort"| "patron"
    /// | "finder" | "guardian" — symbolic, validated at LOAD (invariant
    /// R4).</summary>
    public string Kind { get; init; } = "";
    public string Desk { get; init; } = "";
    public string Line { get; init; } = "";
    /// <summary>The spot the card is filled at — a Places address.</summary>
    public MissionPlace Place { get; init; } = new();
    public double Share { get; init; } = 0.20;
    /// <summary>
    /// Left unset, the tier bounds are 0 and 6.
    /// </summary>
    public int TierMin { get; init; }
    public int TierMax { get; init; } = 6;
    /// <summary>
    /// Defaults to a two-element array of ones.
    /// </summary>
    public int[] Qty { get; init; } = [1, 1];
    public string[] Pool { get; init; } = [];

    /// <summary>
    /// With no steps, CountVerb is empty and SpendsFreight and Fetches are both false. A template
    /// whose steps are only deliver or pickup also has an empty CountVerb, since neither verb
    /// counts.
    /// </summary>
    public MissionStepDef[] Steps { get; init; } = [];
    public StepRules Rules { get; init; } = StepRules.None;

    public MissionReward Reward { get; init; } = new();
    /// <summary>
    /// Null when the template moves nothing. Read the size through CargoTonnes to get zero in that
    /// case without a null check.
    /// </summary>
    public MissionCargo? Cargo { get; init; }
    /// <summary>What drops in the plant — an address; "none" is the default.</summary>
    public string Target { get; init; } = "none";
    /// <summary>How many cargo owners a card takes. >1 is a GROUP: the party
    /// shares the wait and splits the haul.</summary>
    public int PartySize { get; init; } = 1;
    /// <summary>Cap on cards of this template open AT ONCE.</summary>
    public int MaxOpen { get; init; }
    /// <summary>Supply below this and the card leaves the bulletin.</summary>
    public int MinRecord { get; init; }
    /// <summary>
    /// Null when the template carries no loan terms.
    /// </summary>
    public MissionLesson? Lesson { get; init; }

    public bool Sealed { get; init; }

    /// <summary>The verb of the first step that counts toward completion, or
    /// empty when no step counts.</summary>
    public string CountVerb => Steps.FirstOrDefault(s => MissionCapabilities.Counts(s.Verb))?.Verb ?? "";
    /// <summary>
    /// A template without cargo reads as zero tonnes instead of failing on null.
    /// </summary>
    public double CargoTonnes => Cargo?.Tonnes ?? 0;
    /// <summary>
    /// The lookup is ordinal, so a target is live only on an exact, case-sensitive match. The
    /// default "none" is never live, and neither is "law", which hijack and lawman name.
    /// </summary>
    public bool Live => MissionCapabilities.LiveTargets.Contains(Target);
    /// <summary>Buys materials at tile 0 instead of fetching them. The BUILD
    /// verb spends freight and nothing else.</summary>
    public bool SpendsFreight => Steps.Any(s => s.Verb is "build");
    /// <summary>The one verb that goes and gets the Cargo — ends at tile 0 and
    /// moves the freight, where DELIVER takes it away.</summary>
    public bool Fetches => Steps.Any(s => s.Verb is "pickup");
}

/// <summary>Loan terms carried on the template, never the instance.</summary>
public sealed record MissionLesson
{
    /// <summary>The world the loan is FROM — its faction keeps the books.</summary>
    public string Origin { get; init; } = "sol";
    /// <summary>The year the loan falls due. Zero is "no clock yet".</summary>
    public int After { get; init; }
    /// <summary>What the debt stands as.</summary>
    public long Credits { get; init; }
}

/// <summary>The closed set of behaviours a mission verb may declare: which
/// verbs count toward completion, which targets are live, and which
/// attribute each verb names. A verb that needs behaviour gets a row HERE
/// and a test, not a free-text flag.</summary>
public static class MissionCapabilities
{
    /// <summary>The closed set of verbs a mission step may declare.</summary>
    public static readonly IReadOnlySet<string> Verbs = new HashSet<string>(StringComparer.Ordinal) { "craft", "hail", "deliver", "pickup", "build", "deposit", "liberate", "front", "strike", "accompany", "train", "fitted", "lit", "found", "hijack", "lawman", "visitor" };

    /// <summary>Which verbs count toward a card's completion.</summary>
    public static bool Counts(string verb) => verb switch
    {
        "craft" or "build" or "front" or "found" or "train" or "hail" or "deposit" or "visitor"
            or "liberate" or "strike" or "fitted" or "hijack" or "lawman" or "accompany" or "lit" => true,
        _ => false,
    };

    /// <summary>The targets whose drop is live.</summary>
    public static readonly IReadOnlySet<string> LiveTargets = new HashSet<string>(StringComparer.Ordinal) { "gate", "gap", "front", "world", "fort", "visitor" };

    /// <summary>Which attribute each verb NAMES. deliver, pickup, accompany,
    /// train and the other verbs without a row name nothing.</summary>
    public static string? TargetOf(string verb) => verb switch
    {
        "build" => "gap",
        "deposit" => "gate",
        "liberate" => "world",
        "front" or "strike" => "front",
        "hijack" or "lawman" => "law",
        "visitor" => "visitor",
        _ => null,
    };
}
