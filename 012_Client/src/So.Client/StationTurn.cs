/*
 * Gives each station id a slow spin angle that eases to a stop while held, with no spin for models
 * having a spinning part or for very large stations. Angle caches the part check per model, then
 * advances per-id state from successive times, and Held reads the same state.
 */
using So.Assets;

namespace So.Client;

internal sealed class StationTurn {
	public const double LaneReach = 450.0;
	public const double HugeFrom = 1500.0;
	public const double MediumFrom = 400.0;
	private const double Ease = 2.0;

	private readonly Dictionary<ShipModel, bool> _rings = new();

	// Whether a model has any spinning part.
	public static bool HasRingPart(ShipModel model) =>
		model.Meshes.Any(m => m.Anim is { Kind: PartAnimKind.Spin });

	/// <summary>
	/// Spin seconds grow with size, e.g. 200 m gives 135, 950 m gives 300, and from HugeFrom on the
	/// period is infinite.
	/// </summary>
	public static double Period(double metres) {
		if (metres >= HugeFrom) {
			return double.PositiveInfinity;
		}
		return metres >= MediumFrom
			? 180.0 + 240.0 * (metres - MediumFrom) / (HugeFrom - MediumFrom)
			: 90.0 + 90.0 * Math.Clamp(metres / MediumFrom, 0.0, 1.0);
	}

	private readonly Dictionary<uint, State> _states = new();

	public float Held(uint id)
	{
		// Smoothstep of Hold, e.g. 0.25 gives 0.15625.
		return _states.TryGetValue(id, out var s) ? (float)(s.Hold * s.Hold * (3.0 - 2.0 * s.Hold)) : 0f;
	}

	public float Angle(uint id, ShipModel model, double metres, double time, bool held) =>
		Angle(id, _rings.TryGetValue(model, out bool ring) ? ring : _rings[model] = HasRingPart(model),
			metres, time, held);

	public float Angle(uint id, bool ringPart, double metres, double time, bool held)
	{
		if (ringPart || metres >= HugeFrom) {
			return 0f;
		}

		if (!_states.TryGetValue(id, out var s)) {
			s = _states[id] = new State { Turned = time };
		}
		// The first call (Last NaN) and times that do not move forward leave the state unchanged.
		if (!double.IsNaN(s.Last) && time > s.Last) {
			double dt = Math.Min(time - s.Last, 1.0);
			// The step is capped at one second, so Hold takes Ease seconds to go fully on or off.
			s.Hold = Math.Clamp(s.Hold + (held ? dt : -dt) / Ease, 0.0, 1.0);
			s.Turned += dt * (1.0 - s.Hold);
		}
		s.Last = time;
		double sign = id % 2 == 0 ? 1.0 : -1.0;
		// Hashes the id to a phase fraction in [0,1).
		double offset = (id * 2654435769u >> 8) / (double)(1u << 24);
		return (float)(sign * 2 * Math.PI * ((s.Turned / Period(metres) + offset) % 1.0));
	}

	private sealed class State {
		public double Turned, Hold, Last = double.NaN;
	}
}
