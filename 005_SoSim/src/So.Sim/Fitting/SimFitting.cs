namespace So.Sim.Fitting;

/// <summary>The per-shot statistics of one build's damaging beam. <c>Dps</c> is the per-target delivered rate;
/// <c>VsShield</c>/<c>VsArmour</c>/<c>VsHull</c> give the damage against each layer; <c>HalfArc</c> is the bearing
/// cone the round fires inside, <c>TrackPerTick</c> the bearing it holds, and <c>OnTarget</c> the ticks a burst
/// keeps fire for.</summary>
/// <param name="Dps">The beam's damage per second, per target.</param>
/// <param name="Range">The metre range the beam reads its fall-off over.</param>
/// <param name="VsShield">The beam's damage against shields.</param>
/// <param name="VsArmour">The beam's damage against armour.</param>
/// <param name="VsHull">The beam's damage against the hull.</param>
/// <param name="HalfArc">The bearing cone, in whole degrees either side of the turret's heading, the round fires inside.</param>
/// <param name="TrackPerTick">The bearing, in whole degrees, the turret holds in a tick in which it fires.</param>
/// <param name="OnTarget">The ticks of a burst a shot in it keeps fire for.</param>
public sealed record BeamStats(double Dps, double Range, double VsShield, double VsArmour, double VsHull,
    int HalfArc, int TrackPerTick, int OnTarget)
{
    /// <summary>The ticks of the round's warm-up.</summary>
    public int WarmupTicks { get; init; }

    /// <summary>The share of <see cref="Range"/> within which <see cref="NearFactor"/> applies; 0 where it never applies.</summary>
    public double NearShare { get; init; }

    /// <summary>The factor the damage is scaled by within the near share of the range.</summary>
    public double NearFactor { get; init; }

    /// <summary>The marking exposure, in ticks.</summary>
    public int MarkTicks { get; init; }

    /// <summary>The corroding exposure, in ticks.</summary>
    public int CorrodeTicks { get; init; }

    /// <summary>The per-second rate at which shields are removed.</summary>
    public double PastShields { get; init; }

    /// <summary>The feed share.</summary>
    public double FeedShare { get; init; }

    /// <summary>The extra burn rate.</summary>
    public double BurnDps { get; init; }

    /// <summary>The ticks the extra burn is kept up.</summary>
    public int BurnTicks { get; init; }

    /// <summary>The fuel jumps per second.</summary>
    public double FuelJumpsPerSecond { get; init; }

    /// <summary>Returns <see cref="NearFactor"/> when <see cref="NearShare"/> is positive and <paramref name="metres"/>
    /// is within <see cref="Range"/> times <see cref="NearShare"/>; otherwise 1.</summary>
    public double NearOutput(double metres) => NearShare > 0 && metres < Range * NearShare ? NearFactor : 1d;
}
