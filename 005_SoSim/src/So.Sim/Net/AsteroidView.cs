using So.Sim.Mining;

namespace So.Sim.Net;

/// <summary>
/// what a client is handed of a deposit: where it is, how wide it looks, its ore
/// and how much is left of how much it started with, whether the ore
/// (<see cref="OreKnown"/>) and the size (<see cref="SizeKnown"/>) are known,
/// the sweep reveal (<see cref="SweepTier"/>/<see cref="SweepFamily"/>, -1 when
/// none) and the fracture count (<see cref="FractureSteps"/>, 0 when not fractured).
/// </summary>
public readonly record struct AsteroidView(uint Id, Vec2 Position, double Radius,
	OreType Ore, double Tonnes, double StartTonnes, bool OreKnown = true, bool SizeKnown = true,
	sbyte SweepTier = -1, sbyte SweepFamily = -1, byte FractureSteps = 0)
{
	/// <summary>the per-step second count the fracture overlay ticks down by.</summary>
	public const int FractureStep = 5;

	/// <summary>the body is fractured.</summary>
	public bool Fractured => FractureSteps > 0;

	/// <summary>the seconds the fracture count stands for.</summary>
	public int FractureSeconds => FractureSteps * FractureStep;

	/// <summary>
	/// the wire count for <paramref name="ticksLeft"/>: one step per started 150
	/// ticks, clamped to 1..255, and 0 when no ticks are left.
	/// </summary>
	public static byte StepsFor(long ticksLeft)
		=> ticksLeft <= 0 ? (byte)0 : (byte)Math.Clamp((ticksLeft + 150 - 1) / 150, 1L, 255L);

	/// <summary>the sweep reveal is live.</summary>
	public bool Swept => SweepTier >= 0;

	/// <summary>
	/// the deposit's remaining ore share: <see cref="Tonnes"/>/<see cref="StartTonnes"/>
	/// clamped to 0..1, and 0 where <see cref="StartTonnes"/> is not above 0.
	/// </summary>
	public double Share => StartTonnes > 0 ? Math.Clamp(Tonnes / StartTonnes, 0, 1) : 0;
}
