using So.Contracts;

namespace So.Assistant;

/// <summary>
/// The one shape every resolution path produces — host-side text matching and the model alike.
/// One record, not a hierarchy, because hosts and the planner must be able to read any intent's
/// fields without knowing which way it came about. Which fields are filled depends on
/// <see cref="Kind"/>; the rest stay null. <see cref="Unmatched"/> carries the words a pattern
/// could not place, so "mine iron" stays distinguishable from "mine" at the same confidence.
/// </summary>
public sealed record Intent(IntentKind Kind)
{
    public string Item { get; init; } = "";
    /// <summary>
    /// Nullable so that an utterance with no number stays distinct from an explicit zero.
    /// </summary>
    public double? Quantity { get; init; }
    public double? Limit { get; init; }
    public string Blocker { get; init; } = "";
    /// <summary>"every" / "all of" — a question's full answer set, not a first match.</summary>
    public bool All { get; init; }
    /// <summary>Where. "here" / "there" resolve to the solar system the body is in.</summary>
    public uint System { get; init; }
    public uint Body { get; init; }
    public uint Fleet { get; init; }
    public string Socket { get; init; } = "";
    public int Slot { get; init; }
    public FleetJobCode Job { get; init; }
    /// <summary>
    /// Null means no risk was stated, which is different from any particular risk code.
    /// </summary>
    public AllowedRiskCode? Risk { get; init; }
    public bool KeepJob { get; init; }
    public bool On { get; init; }
    public string Panel { get; init; } = "";
    public string Question { get; init; } = "";
    public AssistantRefusal Refusal { get; init; }
    public IReadOnlyList<string> Choices { get; init; } = [];
    public string Unmatched { get; init; } = "";

    /// <summary>
    /// One shared instance is enough because every field is init-only. Variants come from a
    /// with-expression.
    /// </summary>
    public static readonly Intent Nothing = new(IntentKind.None);

    /// <summary>
    /// Only Refusal is set; every other field keeps its default.
    /// </summary>
    public static Intent Refused(AssistantRefusal why) => new(IntentKind.Refuse) { Refusal = why };
}
