namespace So.Client;

/// <summary>Per-module visual variant pins, keyed by module asset.</summary>
internal sealed record ModuleLooks(
    string Key,
    IReadOnlyDictionary<string, string> Sets,
    IReadOnlyDictionary<string, string> Alternates)
{
    /// <summary>No pins at all, so the module's authored look stands untouched.</summary>
    public bool IsEmpty => Sets.Count == 0 && Alternates.Count == 0;
}
