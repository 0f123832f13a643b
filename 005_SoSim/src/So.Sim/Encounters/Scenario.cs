using System.Text.Json.Serialization;

namespace So.Sim.Encounters;

/// <summary>A registered authored encounter: triggers, a seam, decision steps, and outcomes described as data,
/// not code.</summary>
public sealed class Scenario
{
    public string Id { get; set; } = "";
    /// <summary>A short human reference (e.g. "A07"); empty otherwise.</summary>
    public string Ref { get; set; } = "";
    public int Version { get; set; } = 1;
    /// <summary>The variant group (e.g. "drowned_glass").</summary>
    public string Group { get; set; } = "";
    public string Title { get; set; } = "";
    public string Rarity { get; set; } = "common";
    /// <summary>The seam: "dock" (on arrival) or "arrive" (after an arrival has settled).</summary>
    public string Schedule { get; set; } = "";
    public string Port { get; set; } = "nearest";
    public string Tone { get; set; } = "dry";
    /// <summary>
    /// Initialised defaults stand whenever the data omits the field.
    /// </summary>
    public double Minutes { get; set; } = 10;
    public double PayoutK { get; set; } = 1.2;
    public string[] Triggers { get; set; } = [];
    public string[] Regions { get; set; } = [];
    public string[] Places { get; set; } = [];
    public Requirement[] Conditions { get; set; } = [];
    public string Cast { get; set; } = "any";
    public string[] Casts { get; set; } = [];
    public string Where { get; set; } = "any";
    public string[] Tags { get; set; } = [];
    public string Rival { get; set; } = "";
    public string Hunt { get; set; } = "";
    public string Heist { get; set; } = "";
    public bool Mild { get; set; }
    public Dictionary<string, double> Weights { get; set; } = new();
    /// <summary>The outcome of leaving the scene, when offered.</summary>
    public OutcomeDef? Leave { get; set; }
    public HookDef Hook { get; set; } = new();
    public StepDef[] Steps { get; set; } = [];
    /// <summary>A drafted scenario's solution path.</summary>
    public SolutionDef? Solution { get; set; }
    /// <summary>A drafted scenario's cost chain.</summary>
    public ChainDef? Chain { get; set; }
    /// <summary>The scene happens in public, among witnesses.</summary>
    public bool Public { get; set; }
    /// <summary>The scene happens where no one can witness it.</summary>
    public bool Quiet { get; set; }
    /// <summary>The object the scene asks about before its decisions.</summary>
    public ObjectDef? Object { get; set; }
    /// <summary>The first encounter with the cast.</summary>
    public bool FirstMeeting { get; set; }
    /// <summary>The facts a cast scenario may mention.</summary>
    public TruthDef[] Truth { get; set; } = [];

    /// <summary>
    /// Not serialized; set at run time, with a weight of 1 until something changes it.
    /// </summary>
    [JsonIgnore] public WhoPart Who { get; set; }
    [JsonIgnore] public double GeneratedWeight { get; set; } = 1;
    public string Family { get; set; } = "";

    /// <summary>
    /// Filled on first access and never reset, so later edits to the text are not reflected.
    /// </summary>
    private HashSet<string>? _variables;
    private string[]? _localWords;
    /// <summary>The variables that occur in this scenario's text, computed once.</summary>
    [JsonIgnore] public IReadOnlySet<string> VariablesUsed => _variables ??= LocalWords.VariablesIn(this);
    /// <summary>The local words this scenario's text uses, computed once.</summary>
    [JsonIgnore] public string[] LocalWordsUsed => _localWords ??= So.Sim.LocalWords.Used(this);

    /// <summary>
    /// First step with an ordinal id match; a duplicate id stays unreachable, and a missing id
    /// gives null.
    /// </summary>
    public StepDef? Step(string id) => Steps.FirstOrDefault(s => s.Id == id);
}

/// <summary>A fact a named cast knows, with its weight.</summary>
public sealed class TruthDef
{
    public string Fact { get; set; } = "";
    public double Weight { get; set; } = 1;
}

public sealed class HookDef
{
    public string Kind { get; set; } = "hail";
    public string Speaker { get; set; } = "";
    public string Text { get; set; } = "";
    public string Alien { get; set; } = "";
    public string Character { get; set; } = "";
    public string Say { get; set; } = "";
}

/// <summary>A decision step: authored text and its choices.</summary>
public sealed class StepDef
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public ChoiceDef[] Choices { get; set; } = [];
}

/// <summary>A player choice: requires (gate), optional check, outcomes, seconds, follow-up, crew.</summary>
public sealed class ChoiceDef
{
    /// <summary>The gate the choice must pass to be available.</summary>
    public Requirement? Requires { get; set; }
    public CheckDef? Check { get; set; }
    public string Role { get; set; } = "";
    /// <summary>A scene action with no check.</summary>
    public string? Action { get; set; }
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>Without a check: the outcomes. With a check: fallback for ungated results.</summary>
    public OutcomeDef[] Outcomes { get; set; } = [];
    public OutcomeDef[] Success { get; set; } = [];
    public OutcomeDef[] Fail { get; set; } = [];
    /// <summary>
    /// Ordered Outcomes, then Success, then Fail, with no deduplication.
    /// </summary>
    [JsonIgnore] public IEnumerable<OutcomeDef> AllOutcomes => Outcomes.Concat(Success).Concat(Fail);
    public double Seconds { get; set; }
    public double After { get; set; }
    /// <summary>Deadline in seconds for follow-ups.</summary>
    public double Within { get; set; }
    public CrewDef? Crew { get; set; }
    public string? Consequence { get; set; }
}

/// <summary>A crew line: whether a member goes away or is rescued, the role, and the risk.</summary>
public sealed class CrewDef
{
    public bool Away { get; set; }
    public bool Rescue { get; set; }
    public string Role { get; set; } = "";
    /// <summary>
    /// Defaults to "hurt" when the crew line names no risk.
    /// </summary>
    public string Risk { get; set; } = "hurt";
}
