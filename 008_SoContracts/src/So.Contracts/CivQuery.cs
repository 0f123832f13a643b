
namespace So.Contracts;

/// <summary>
/// "Who lives here?" (271.6): per-station civilian demand the survey gauge
/// cannot show. Query/answer CorpSnapshot-style: the whole refreshed native
/// presence wholly supersedes the client's list (invariant 6) and the policy
/// runs server-side (invariant 7).
/// </summary>
[Message(2200)]
public sealed record CivQuery
{
    /// <summary>
    /// SystemId is the only input. It names the system whose stations are asked about.
    /// </summary>
    [Field(1)] public uint SystemId { get; init; }

    public CivQuery() { }
}
