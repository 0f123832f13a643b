/*
 * Describes one progress step as an immutable record, with a composite key and a shared default
 * instance.
 */
using So.Contracts;

namespace So.ClientCore.Bot;

public sealed record ProgressStep(
    ProgressStepKind Kind,
    string Id = "",
    string Socket = "",
    uint FleetId = 0,
    long Cost = 0,
    string Note = "",
    int Count = 1)
{
    /// <summary>
    /// Cost, Note and Count are left out, so steps that differ only in those share a key.
    /// </summary>
    public string Key => $"{Kind}:{Id}:{Socket}:{FleetId}";

    public static readonly ProgressStep None = new ProgressStep(default(ProgressStepKind), "", "", 0, 0, "", 1);
}
