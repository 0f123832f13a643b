using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Sim;
using So.Sim.Encounters;
using So.Sim.World;

namespace So.Client;


/// <summary>
/// Big sky events as things to see: a shell, a comet with a tail, a bright
/// runaway star, a beam, rings spreading out, a flash, a lone signal point.
/// Everything is computed from the same state the simulation reads.
/// </summary>
internal static class SkyEventVisuals
{
	/// <summary>
	/// Shared across every call. chirpLast at 0 means no frame has been drawn yet, so the first
	/// frame advances the rings by nothing.
	/// </summary>
	private static double chirpPhase, chirpLast;

	public static void Draw(FxBatch fx, GameClient online)
	{
		if (!online.Flying) return;

		var system = online.Galaxy.Find(online.SystemId);
		double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

		// Used as the reach of beams and rings; 60000 stands in when the system is not found.
		double size = system?.SectorRadius ?? 60000;
		Vec2 centre = online.Stars.Count > 0 ? online.Stars[0].Centre : Vec2.Zero;

		// a shift front makes the sun pulse with a glow
		if (system != null)
			foreach (var f in system.Fields)
				if (f.Kind == FieldKind.Pulse)
				{
					float p = (float)f.PulseFactor(online.Tick);
					fx.Sprite(P(centre), 1800 + 2600 * p,
						new Vector4(2.2f, 1.7f, 0.9f, 1) * (0.1f + 0.35f * p));
				}

		// The event and its phase are looked up at whole seconds, while the drawing below uses the
		// fractional time.
		var ev = RegionalEvents.At(online.Galaxy, online.SystemId, (long)now);
		if (ev == null) return;
		RegionalPhase? phase = ev.PhaseAt((long)now);

		switch (ev.Def.Kind)
		{
			case "kilonova": case "comet_shower": case "runaway_star":
			case "cold_wanderer": case "supernova":
				// Drawn only while the current phase is marked Witness; a phase without a Def
				// counts as unseen.
				if (phase is not { } ph || ph.Def?.Witness != true) break;
				foreach (var s in LaterPhenomena.Shapes(ev.Def.Kind, ev.Key, ph.Start, ph.End, now, size))
					DrawShape(fx, s, P, Dir);
				break;

			case "gamma_ray_burst":
				if (phase is not { } gp || gp.Def?.Witness != true) break;
				var beam = HaloBurst.BeamAt(ev.Key, gp.Start, now);
				if (beam.Phase == HaloPhase.Quiet) break;
				Vector3 src = P(centre);
				Vector4 hot = new(0.9f, 1.5f, 3.2f, 1);  // blue-white, the way GRBs look

				if (beam.Phase == HaloPhase.Warning)
				{
					// f grows as the countdown runs out: at 30 s left, f = 0.5, so the glow is
					// 3600 wide at brightness 0.5.
					float f = 1 - (float)(beam.SecondsLeft / 60);
					fx.Sprite(src + Dir(beam.Angle) * 2500, 2200 + 2800 * f, hot * (0.25f + 0.5f * f));
					break;
				}

				double[] offsets = [-HaloBurst.BeamHalfAngle, HaloBurst.BeamHalfAngle];
				foreach (double off in offsets)
					fx.Streak(src, src + Dir(beam.Angle + off) * (float)size, 50, 300, hot, hot * 0.3f);
				for (int k = 1; k < 8; k++)
				{
					// k runs 1..7, filling the cone at eighths; the edges at 0 and 8 are the
					// brighter streaks above.
					double a = beam.Angle - HaloBurst.BeamHalfAngle + 2 * HaloBurst.BeamHalfAngle * k / 8;
					fx.Streak(src, src + Dir(a) * (float)size, 25, 700, hot * 0.14f, hot * 0.03f);
				}
				break;

			case "gw_chirp":
				float rip = (float)SkyEvents.Ripple(ev, now);
				if (rip <= 0) break;
				double speed = 0.4 + 1.6 * rip;
				// Clamped at 0 so a clock stepping back never runs the rings backwards.
				double dt = chirpLast > 0 ? Math.Max(0, now - chirpLast) : 0;
				chirpLast = now;
				// Speed is in ring spans per minute: at rip = 1 speed is 2, a full sweep in 30 s;
				// near rip = 0 it is 0.4, a sweep in 150 s.
				chirpPhase = (chirpPhase + dt * speed / 60) % 1;
				for (int k = 0; k < 5; k++)
				{
					// Five rings spaced 0.2 apart, each fading to nothing as it reaches the full
					// size.
					double t = (chirpPhase + k / (double)5) % 1;
					float rad = (float)(t * size);
					Vector4 c = new Vector4(0.5f, 0.8f, 1.6f, 1) * (0.05f + 0.25f * rip) * (float)(1 - t);
					RingAt(fx, P(centre), rad, c, 30);
				}

				// the flash phase is seen only in its first seconds
				if (phase is not { } fp || fp.Def?.Id != "flash" || now - fp.Start >= 20) break;
				// Shrinks from 18000 at the start of the flash to 6000 at 20 s.
				fx.Sprite(P(centre), 6000 + 12000 * (float)(1 - (now - fp.Start) / 20.0),
					new Vector4(1.8f, 2f, 3f, 1) * 0.6f);
				break;

			case "lone_signal":
				// a point of light in the signal's direction, bright at first
				// and fading to a steady glow
				if (!SkyEvents.SignalLive(ev, now)) break;
				// Brightness is 1.0 at age 0 and settles at 0.2 from 6 s on.
				float age = (float)(now - SkyEvents.SignalStart(ev));
				double a0 = SkyEvents.SkyAngle(ev);
				fx.Sprite(P(centre) + Dir(a0) * (float)(size * 1.2), 700,
					new Vector4(1.6f, 2.2f, 2.6f, 1) * (0.2f + 0.8f * MathF.Max(0, 1 - age / 6)));
				break;
		}

		// map a galaxy point onto the system disc
		Vector3 P(Vec2 o) => new((float)o.X, 0, (float)-o.Y);
		// Y is negated as in P, so angles turn the same way on the disc as in the galaxy.
		Vector3 Dir(double ch) => new((float)Math.Cos(ch), 0, (float)-Math.Sin(ch));
	}

	/// <summary>
	/// Shape kinds differ from event kinds ("comet", not "comet_shower"); an unlisted kind draws
	/// nothing.
	/// </summary>
	private static void DrawShape(FxBatch fx, LaterPhenomena.BigShape s,
		Func<Vec2, Vector3> P, Func<double, Vector3> Dir)
	{
		Vector3 at = P(s.At);
		switch (s.Kind)
		{
			case "kilonova":
				// an orange-white glow with a bright shell around it
				fx.Sprite(at, (float)s.Radius,
					new Vector4(2.6f, 1.2f, 0.5f, 1) * 0.35f);
				RingAt(fx, at, (float)s.Radius,
					new Vector4(3f, 1.6f, 0.6f, 1) * 0.5f, 80);
				break;

			case "comet":
				// a bright head with a tail trailing back along its heading
				Vec2 heading = s.Heading;
				fx.Sprite(at, (float)s.Radius,
					new Vector4(1.4f, 2f, 3f, 1) * 0.8f);
				Vector3 tailEnd = P(s.At - heading * 6000);
				fx.Streak(at, tailEnd, 360, 900,
					new Vector4(1.2f, 1.8f, 2.8f, 1) * 0.4f,
					new Vector4(0.4f, 0.7f, 1.2f, 1) * 0.04f);
				break;

			case "runaway":
				// a bright star with a ring around it
				fx.Sprite(at, 900, new Vector4(2.4f, 2f, 1.6f, 1) * 0.9f);
				RingAt(fx, at, (float)s.Radius,
					new Vector4(2f, 1.6f, 1.2f, 1) * 0.45f, 120);
				break;

			case "wanderer":
				// no star, just a faint ring as the only mark
				RingAt(fx, at, (float)s.Radius,
					new Vector4(0.4f, 0.8f, 1.6f, 1) * 0.25f, 100);
				break;

			case "flash":
				fx.Sprite(at, (float)s.Radius,
					new Vector4(3.2f, 3f, 2.8f, 1) * 0.7f);
				break;

			case "supernova":
				// the remnant: a hot ring with a fainter one inside it
				RingAt(fx, at, (float)s.Radius,
					new Vector4(3f, 1.4f, 0.8f, 1) * 0.7f, 600);
				// RingAt skips radii under 10, so a remnant smaller than 910 shows only its outer
				// ring.
				RingAt(fx, at, (float)(s.Radius - 900),
					new Vector4(1.8f, 0.9f, 0.5f, 1) * 0.25f, 40);
				break;
		}
	}

	private static void RingAt(FxBatch fx, Vector3 at, float radius, Vector4 colour, float width)
	{
		// Also rejects negative radii.
		if (radius < 10) return;
		// Each segment is a chord of 1/64 of the circle; at radius 10000 that is about 982 units.
		const int seg = 64;
		for (int i = 0; i < seg; i++)
		{
			float a0 = i / (float)seg * MathF.Tau, a1 = (i + 1) / (float)seg * MathF.Tau;
			fx.Streak(at + new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0)) * radius,
					  at + new Vector3(MathF.Cos(a1), 0, MathF.Sin(a1)) * radius, width, width, colour, colour);
		}
	}
}
