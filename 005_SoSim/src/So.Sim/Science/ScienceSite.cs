namespace So.Sim.Science;

/// <summary>A player-owned science site: the stage it stands at, growth in flight, and the
/// owner's posted book.</summary>
public sealed record ScienceSite
{
    /// <summary>The stage built and live.</summary>
    public int Stage { get; init; }

    /// <summary>The stage growing, or 0.</summary>
    public int Building { get; init; }

    /// <summary>When the growing stage completes.</summary>
    public double ReadyAt { get; init; }

    /// <summary>Posted buy prices by rare-object kind.</summary>
    public Dictionary<string, long> Buys { get; init; } = new(StringComparer.Ordinal);

    public Dictionary<string, double> Stock { get; init; } = new(StringComparer.Ordinal);

    public long CloneFee { get; init; }

    /// <summary>Running jobs and when each frees its bench.</summary>
    public Dictionary<Guid, double> Benches { get; init; } = new();

    public int OwnerOps { get; init; }

    public int OwnerBank { get; init; }

    public string OwnerOrigin { get; init; } = "";
}
