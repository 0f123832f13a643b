namespace So.Sim.Colonies;

/// <summary>One line of a colony's report: what happened, at which step, to which item and by how much.</summary>
public sealed record ColonyNote(ColonyReportKind Kind, long Step, string Item = "", double Value = 0)
{
    /// <summary>Position in the ledger.</summary>
    public long Seq { get; set; }
}
