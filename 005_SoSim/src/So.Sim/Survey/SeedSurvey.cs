using So.Sim.Mining;

namespace So.Sim.Survey;

/// <summary>
/// One mineable lode, a member of a web's latent pool (§4.2.3).
/// </summary>
/// <param name="Site">The hidden site it occupies.</param>
/// <param name="Lode">The deposit itself: its quality, size and
/// tonnage (§9.3).</param>
/// <param name="Web">The web this lode belongs to.</param>
/// <param name="Order">Which of the web's hexes this lode lies in (§9.3).</param>
public sealed record LatentLode(HiddenSite Site, LodeSite Lode, int Web, int Order);

/// <summary>A web's initial seeding over the long system (§4.2.3).</summary>
/// <remarks>
/// Built once at init and never mutated (§4.1, §9.1.1). `Visible` is the
/// web's visible roll of lodes. `Pool` is the web's candidate latent lodes.
/// `PoolCap` is `1.5 × LaunchTonnes`; `PoolTonnes` is the tonnage actually
/// held in `Pool`.
/// </remarks>
public sealed record LatentWeb(
    int Web,
    double LaunchTonnes,
    IReadOnlyList<LodeSite> Visible,
    IReadOnlyList<LatentLode> Pool)
{
    /// <summary>§5.1: <c>1.5 × LaunchTonnes</c>.</summary>
    public double PoolCap => 1.5 * LaunchTonnes;

    /// <summary>Sum of <c>Lode.StartTonnes</c> over <c>Pool</c>.</summary>
    public double PoolTonnes => Pool.Sum(l => l.Lode.StartTonnes);

    /// <summary>§5.3: the launch tonnage of the web's reserved Middle
    /// Shallows hexes.</summary>
    public double MiddleLaunchTonnes { get; init; }

    /// <summary>The Middle visible roll, kept alongside <c>Middle</c> the
    /// same way <c>Visible</c> sits alongside <c>Pool</c>.</summary>
    public IReadOnlyList<LodeSite> MiddleVisible { get; init; } = Array.Empty<LodeSite>();

    /// <summary>§5.3: every lode in the web's reserved Middle Shallows
    /// hexes.</summary>
    public IReadOnlyList<LatentLode> Middle { get; init; } = Array.Empty<LatentLode>();

    /// <summary>§5.1: <c>1.5 × MiddleLaunchTonnes</c>.</summary>
    public double MiddleCap => 1.5 * MiddleLaunchTonnes;

    /// <summary>The lodes of <c>Pool</c> followed by those of <c>Middle</c>.</summary>
    public IEnumerable<LatentLode> All => Pool.Concat(Middle);
}
