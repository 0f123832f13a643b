using So.Sim.Combat;
using So.Sim.Fitting;

namespace So.Sim.Net;

/// <summary>
/// what a client is handed of a shot in flight: where it is and heading (so the
/// viewer can draw it), who fired it, and how long it has left.
/// <para>
/// the optional <see cref="Kind"/>, <see cref="Tier"/>, <see cref="Family"/> and
/// <see cref="Flak"/> default to a plain slug with no tier, no guidance family and
/// no flak flag.
/// </para>
/// </summary>
public readonly record struct ProjectileView(uint Id, uint Owner, Vec2 Position, Vec2 Velocity, int TicksLeft)
{
	/// <summary>what this shot is.</summary>
	public ShotKind Kind { get; init; } = ShotKind.Slug;

	/// <summary>the mount's weapon tier (0: untiered).</summary>
	public byte Tier { get; init; } = 0;

	/// <summary>a beam's guidance family (<see cref="GuidanceFamily.None"/> when none).</summary>
	public GuidanceFamily Family { get; init; } = GuidanceFamily.None;

	/// <summary>a flak-class shot.</summary>
	public bool Flak { get; init; } = false;
}
