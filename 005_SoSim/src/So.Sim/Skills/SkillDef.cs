namespace So.Sim.Skills;

/// <summary>
/// One skill cell, as skills.json authors it (<see cref="SkillCatalog.Load"/>): its tree and
/// depth, the cost factor, the ranks, the prerequisites (any one pair of each requirement),
/// the effects per rank and the summary; the rest is set while the catalog loads.
/// </summary>
public sealed record SkillDef(
    string Id, string Tree, string Name, int Depth, double Factor, int MaxRank,
    IReadOnlyList<Requirement> Needs, IReadOnlyList<SkillEffect> Effects, string Summary)
{
    /// <summary>The authored text per rank.</summary>
    public IReadOnlyList<string> Ranks { get; init; } = [];
    public bool Starter { get; init; }
    public string Branch { get; init; } = "";
    public string Gates { get; init; } = "";
    public string Basis { get; init; } = "";
    /// <summary>Part of the first release: arrives with the game.</summary>
    public bool V1 { get; init; }
    /// <summary>The release the cell arrives in; 0 for one already here.</summary>
    public int Arrives { get; init; }
    public string Home { get; init; } = "";

    /// <summary>
    /// The settable properties from here on are filled in while the catalog loads, after the record
    /// is constructed.
    /// </summary>
    public string Class { get; set; } = "";
    /// <summary>The ranks an origin starts with in this cell.</summary>
    public IReadOnlyDictionary<string, int> HeadStart { get; set; } = new Dictionary<string, int>();
    public string Level { get; set; } = "";
    public bool Capital { get; set; }
    public string Gate { get; set; } = "";
    /// <summary>The line the cell belongs to across trees (piracy, ...); empty for none.</summary>
    public string Line { get; set; } = "";
    public string Unlock { get; set; } = "";
    /// <summary>
    /// A retired cell drops out of the listing even when live. On restore, SkillSet banks a retired
    /// cell's ranks above its base as over-max XP.
    /// </summary>
    public bool Retired { get; set; }
    /// <summary>
    /// Puts a cell in the piracy line through IsPiracy without changing its Line.
    /// </summary>
    public bool AlsoPiracy { get; set; }
    /// <summary>"veteran", "deep" or empty: how the cost of the high ranks grows.</summary>
    public string RankClass { get; set; } = "";
    /// <summary>The line that stands for the ranks past the designed ones; empty when all are designed.</summary>
    public string TailLine { get; set; } = "";
    /// <summary>What the technology careers call the cell.</summary>
    public IReadOnlyDictionary<string, OriginWording> OriginNames { get; set; } = new Dictionary<string, OriginWording>();

    /// <summary>A granted cell: depth zero, held from the start.</summary>
    public bool Granted => Depth == 0;
    /// <summary>Arrived in the game: trainable now.</summary>
    public bool Live => Arrives == 0;
    /// <summary>Shown in the tree whether held or not.</summary>
    public bool Listed => Live && !Retired;
    /// <summary>
    /// The match is ordinal and case-sensitive; any other RankClass value is neither veteran nor
    /// deep.
    /// </summary>
    public bool IsVeteran => RankClass == "veteran";
    public bool IsDeep => RankClass == "deep";
    /// <summary>The first rank of the tail (past the designed rank lines); 0 without a tail.</summary>
    public int TailFrom => TailLine.Length > 0 ? Ranks.Count + 1 : 0;
    /// <summary>A cell of the piracy line, by its line or by the flag that adds it there.</summary>
    public bool IsPiracy => Line == "piracy" || AlsoPiracy;

    /// <summary>The cell's name for a technology: its career's wording, else the authored name.</summary>
    public string NameFor(string tech) => OriginNames.TryGetValue(tech, out var w) ? w.Name : Name;

    /// <summary>The cell's summary for a technology: its career's wording, else the authored summary.</summary>
    public string SummaryFor(string tech) =>
        OriginNames.TryGetValue(tech, out var w) && w.Summary.Length > 0 ? w.Summary : Summary;
}
