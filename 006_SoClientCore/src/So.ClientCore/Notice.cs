using So.Contracts;

namespace So.ClientCore;

// One notification entry: its severity, its subject, its text, its merge group and tally.
public sealed class Notice
{
    public long Id { get; init; }                          // the dismissal handle
    /// <summary>
    /// The members with internal setters can only be changed inside this assembly. Id, Group,
    /// FirstAt and the init flags are fixed once the notice is built.
    /// </summary>
    public NoticeLevel Level { get; internal set; }
    public NoticeSubject Subject { get; internal set; }    // what the notice is about
    public uint SubjectId { get; internal set; }           // its world id, 0 when unknown
    public string SubjectKey { get; internal set; }        // the drawn name it tracks to
    public string Text { get; internal set; } = "";
    public string Group { get; init; }                     // merge key, null = never merged
    public double FirstAt { get; init; }
    public double LastAt { get; internal set; }
    public bool Completion { get; init; }
    public bool Merged { get; internal set; }
    public bool Recap { get; init; }
    public bool ResumeAll { get; init; }
    public bool Sticky { get; init; }
    public bool Dismissed { get; internal set; }
    public List<string> Members { get; } = new();          // distinct-count mechanism
    // One tally behind every group.
    internal Dictionary<string, int> Tally { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Render rebuilds Text from the whole tally, not from the latest entry.
    /// </summary>
    internal Func<IReadOnlyDictionary<string, int>, string> Render { get; set; }   // tally → text
}
