
namespace So.Sim.Creatures;

/// <summary>
/// A drift-herd: a swarm of grazers in a circle of open space around
/// Ground, stepped on the herd's own clock.
///
/// Moods run in a loop: graze -> drift -> graze, a scared member
/// flees -> graze, and a harassed member goes defend -> flee -> graze.
/// Each mood sets the member's wanted velocity, and the acceleration
/// toward it is capped.
///
/// _rng draws in member index order, so twinned herds step identically
/// and Hash covers the whole generator.
/// </summary>
public sealed class GrazerHerd
{
	readonly GrazerRules _rules;
	Grazer[] _members;

	SplitMix _rng;

	public uint SystemId { get; }
	/// <summary>The ground's center.</summary>
	public Vec2 Ground { get; set; }
	public double GroundRadius { get; }

	/// <summary>The herd's own frame count.</summary>
	public long Tick { get; private set; }
	/// <summary>The tick until which the herd stays skittish after a harassment.</summary>
	public long SkittishUntil { get; private set; }

	public bool Skittish => Tick < SkittishUntil;

	public ReadOnlySpan<Grazer> Members => _members;
	public int Count => _members.Length;

	public GrazerHerd(ulong seed, uint systemId, Vec2 ground,
					  double groundRadius, long startTick,
					  GrazerRules? rules = null)
	{
		_rules = rules ?? GrazerRules.Design;
		SystemId = systemId;
		Ground = ground;
		GroundRadius = groundRadius;
		Tick = startTick;
		_rng = new SplitMix(SplitMix.Mix(seed, systemId, 27182UL));
		var (lo, hi) = _rules.Members;
		// The count is uniform over lo through hi inclusive. For example, (4, 9) gives six
		// possible sizes.
		int n = lo + (int)(_rng.Next() % (ulong)(hi - lo + 1));
		_members = new Grazer[n];
		for (int i = 0; i < n; i++)
		{
			// Draw order per member is fixed: position, seed, two size factors, mood length,
			// target, fullness. Reordering changes every seeded herd.
			var p = PointInGround(0.8);
			_members[i] = new Grazer
			{
				Id = (uint)(i + 1), Seed = unchecked((uint)_rng.Next()),
				Position = p,
				Size = _rules.SizeMin
					   + _rules.SizeRange * _rng.NextDouble() * _rng.NextDouble(),
				Mood = GrazerMood.Graze,
				MoodUntil = startTick + RandomTicks(15, 60),
				Target = PointInGround(0.9),
				Fullness = 0.3 + 0.5 * _rng.NextDouble()
			};
		}
	}

	/// <summary>
	/// The radius and heart of the ground a seed gives a system.
	/// </summary>
	public static (Vec2 ground, double groundRadius)
		GroundFor(ulong seed,
		          uint systemId,
		          double sectorRadius,
		          double starKeepOut)
	{
		// This stream is separate from the herd's own, so placing the ground never consumes the
		// herd's draws.
		var rng = new SplitMix(SplitMix.Mix(
			seed, systemId, 27183UL));
		// A 50000 sector gives 3000. A 20000 sector gives 1200, which is raised to 2500.
		double groundRadius = Math.Clamp(
			sectorRadius * 0.06, 2500, 6000);
		double near = starKeepOut + groundRadius + 4000;
		// The floor keeps far above near when the sector is too small for the 0.7 rule.
		double far  = Math.Max(near + 1000,
			sectorRadius * 0.7 - groundRadius);
		double cx, cy, mag2;
		do
		{
			cx = rng.NextDouble() * 2 - 1;
			cy = rng.NextDouble() * 2 - 1;
			mag2 = cx * cx + cy * cy;
		}
		while (mag2 > 1 || mag2 < 1e-6);
		double mag = Math.Sqrt(mag2);
		double r = near + (far - near) * rng.NextDouble();
		return (new Vec2(cx / mag * r, cy / mag * r), groundRadius);
	}

	/// <summary>
	/// Harass, alarm, advance moods, then move 'em (Fixed.Dt) and skim.
	/// Ships not handed in exert nothing and get no pulse.
	/// </summary>
	public void Step(ReadOnlySpan<GrazerShip> ships, List<GrazerEvent> events)
	{
		// Tick advances first, so every event and deadline in this step uses the new tick.
		long now = ++Tick;
		var rules = _rules;
		double dt = 1.0 / SimConstants.SimulationTickHz;

		// 0 — a ship that's Firing: the first member within FireRange plus
		// its Size and in the ship's cone is enraged.
		foreach (var s in ships)
		{
			if (!s.Firing) continue;
			var nose = s.Nose;
			for (int i = 0; i < _members.Length; i++)
			{
				var to = _members[i].Position - s.Position;
				double d = to.Length;
				if (d > rules.FireRange + _members[i].Size || d < 1e-6) continue;
				// Dividing by the nose length turns the dot product into a cosine, compared
				// against FireCone.
				double dot = nose.Length;
				if (dot < 1e-6) continue;
				if ((to.X * nose.X + to.Y * nose.Y) / (d * dot) < rules.FireCone)
					continue;
				Enrage(i, s.Id, now);
				events.Add(new GrazerEvent(
					GrazerEventKind.Harassed, s.Id, _members[i].Id,
					Vec2.Zero, 0));
				break; // one shot, once
			}
		}

		// 1 — the threat each member can feel: any ship within
		// DisturbRadius and moving faster than CalmSpeed, or any ship
		// closer than 0.6× the member's Size + 40. The first such ship
		// scares it off, and calm members within AlarmRadius flee too.
		for (int i = 0; i < _members.Length; i++)
		{
			ref var g = ref _members[i];
			// Members enraged in phase 0 are already in Defend, so a ship that fired does not also
			// scare them off.
			if (g.Mood is GrazerMood.Defend or GrazerMood.Flee) continue;
			foreach (var s in ships)
			{
				var to = g.Position - s.Position;
				double d = to.Length;
				bool moving = s.Velocity.LengthSquared > rules.CalmSpeed * rules.CalmSpeed
							  && d < rules.DisturbRadius;
				bool close = d < g.Size * 0.6 + 40;
				if (!moving && !close) continue;
				Flee(i, s.Position, now);
				for (int j = 0; j < _members.Length; j++)
				{
					if (j == i) continue;
					// Members already fleeing keep their original escape target.
					if (_members[j].Mood is not (GrazerMood.Graze or GrazerMood.Drift))
						continue;
					if ((_members[j].Position - g.Position).Length
						< rules.AlarmRadius)
						Flee(j, s.Position, now);
				}
				break;
			}
		}

		// 2 — moods time out back along the loop.
		for (int i = 0; i < _members.Length; i++)
		{
			ref var g = ref _members[i];
			// Timeouts run after phases 0 and 1, so a mood set this step only lapses here if its
			// length is zero or less.
			if (now >= g.MoodUntil)
				switch (g.Mood)
				{
					case GrazerMood.Graze:
						g.Mood = GrazerMood.Drift;
						g.MoodUntil = now + RandomTicks(15, 40);
						g.Target = PointInGround(0.95);
						break;
					case GrazerMood.Defend:
						// Break off: run once, outward of its own bearing from
						// the ground, then calm.
						g.Mood = GrazerMood.Flee;
						g.MoodUntil = now + rules.FleeTicks;
						// This target is half the current offset from Ground farther out. A member
						// sitting on Ground gets no outward target.
						g.Target = g.Position + (g.Position - Ground) * 0.5;
						g.Threat = 0;
						break;
					default: // Drift or Flee → Graze
						g.Mood = GrazerMood.Graze;
						g.MoodUntil = now + RandomTicks(20, 60);
						g.Target = PointInGround(0.9);
						break;
				}
		}

		// 3 — steer.
		for (int i = 0; i < _members.Length; i++)
		{
			ref var g = ref _members[i];
			Vec2 want;
			double accel = rules.Accel;
			switch (g.Mood)
			{
				case GrazerMood.Graze:
					want = Toward(g.Position, g.Target, rules.GrazeSpeed, 40);
					if ((g.Target - g.Position).LengthSquared < 3600) // 60 u
						g.Target = PointInGround(0.9);
					g.Fullness = Math.Min(1, g.Fullness + rules.GrazeFill * dt);
					break;
				case GrazerMood.Drift:
					want = Toward(g.Position, g.Target, rules.DriftSpeed, 200);
					g.Fullness = Math.Max(0, g.Fullness - rules.DriftBurn * dt);
					break;
				case GrazerMood.Flee:
					want = Toward(g.Position, g.Target, rules.FleeSpeed, 100);
					accel = rules.AlarmAccel;
					break;
				default: // Defend — hold a standoff of the threat, pulse when near.
					accel = rules.AlarmAccel;
					var threat = Find(ships, g.Threat);
					if (threat is { } ts)
					{
						var from = g.Position - ts.Position;
						double d0 = from.Length;
						var away = d0 > 1e-6 ? from * (1 / d0) : new Vec2(1, 0);
						double err = d0 - (rules.StandOff + g.Size * 0.5);
						// Inside the standoff, the member backs off at twice DefendSpeed. Outside
						// it, it closes at 10% of the gap, capped at DefendSpeed. A 300 gap with
						// DefendSpeed 50 gives 30.
						want = away * (err < 0 ? rules.DefendSpeed * 2
										  : -Math.Min(rules.DefendSpeed, err * 0.1))
							   + ts.Velocity * 0.5; // side with it at a sane closing
						// Pulse while the threat is inside PulseRadius plus a
						// short margin.
						if (now - g.PulseTick >= rules.PulseTicks
							&& d0 < rules.PulseRadius + 200)
						{
							g.PulseTick = now;
							Pulse(g, ships, events);
						}
					}
					else want = Vec2.Zero; // the threat is gone; wait out Defend
					break;
			}
			// separation, and a weak pull home past 1.3 × GroundRadius
			// (not while fleeing).
			for (int j = 0; j < _members.Length; j++)
			{
				if (j == i) continue;
				var o = g.Position - _members[j].Position;
				double r = (g.Size + _members[j].Size) * 0.6;
				double d2 = o.LengthSquared;
				// Coincident members exert no separation until their positions differ.
				if (d2 < r * r && d2 > 1e-9)
				{
					double d = Math.Sqrt(d2);
					want += o * ((r - d) / d * 0.3);
				}
			}
			var home = g.Position - Ground;
			double homeD = home.Length;
			if (g.Mood != GrazerMood.Flee && homeD > GroundRadius * 1.3)
				want += home * (-(homeD - GroundRadius * 1.3) / homeD * 0.05);
			// accel-limited toward want.
			var dv = want - g.Velocity;
			double dvLen = dv.Length;
			double lim  = accel * dt;
			// Velocity can change by at most accel times dt per step.
			if (dvLen > lim) dv *= lim / dvLen;
			g.Velocity += dv;
			// Position moves with the already-updated velocity.
			g.Position += g.Velocity * dt;
		}

		// 4 — skimming, only while the herd isn't skittish: a ship no
		// faster than SkimSpeed inside a grazing member's wake skims it.
		// One event per ship per step, not per member per step.
		if (!Skittish)
			foreach (var s in ships)
			{
				if (s.Velocity.LengthSquared > rules.SkimSpeed * rules.SkimSpeed)
					continue;
				for (int i = 0; i < _members.Length; i++)
				{
					ref var g = ref _members[i];
					if (g.Mood != GrazerMood.Graze || g.Fullness < 0.2) continue;
					var wake = Wake(g);
					if ((s.Position - wake).LengthSquared
						> rules.WakeRadius * rules.WakeRadius)
						continue;
					// The event reports removed. Fullness itself drops by removed scaled by
					// FullnessPerTonne.
					double removed = rules.SkimRate * g.Fullness * dt;
					g.Fullness = Math.Max(0, g.Fullness - removed
											   * rules.FullnessPerTonne);
					events.Add(new GrazerEvent(GrazerEventKind.Skim, s.Id, g.Id,
											Vec2.Zero, removed));
					break; // one grazer per ship per step
				}
			}
	}

	public static Vec2 Wake(in Grazer g)
	{
		// Opposite the member's own heading (a still member's wake is
		// "down") a fixed distance out from its own edge.
		var v = g.Velocity;
		double l = v.Length;
		var astern = l > 0.001 ? v * (-1 / l) : new Vec2(0, -1);
		return g.Position + astern * (g.Size * 0.6 + 80);
	}

	void Pulse(in Grazer g, ReadOnlySpan<GrazerShip> ships,
			   List<GrazerEvent> events)
	{
		var rules = _rules;
		foreach (var s in ships)
		{
			var to = s.Position - g.Position;
			double d = to.Length;
			if (d > rules.PulseRadius) continue;
			var push = (d > 1e-6 ? to * (1 / d) : new Vec2(1, 0))
					   * (rules.PulsePush * (1 - 0.5 * d / rules.PulseRadius));
			events.Add(new GrazerEvent(GrazerEventKind.Pulse, s.Id, g.Id,
									push, rules.PulseShieldDrain));
		}
	}

	/// <summary>
	/// Shooting in a herd's ground: the member nearest the shot is
	/// enraged, and with it every member within DefendRadius.
	/// </summary>
	public void TurnOn(uint ship, Vec2 at)
	{
		// An empty herd enrages no one. On ties, the lowest index wins.
		int best = -1; double bd = double.MaxValue;
		for (int i = 0; i < _members.Length; i++)
		{
			double d = (_members[i].Position - at).LengthSquared;
			if (d < bd) { bd = d; best = i; }
		}
		if (best >= 0) Enrage(best, ship, Tick);
	}

	void Enrage(int i, uint ship, long tick)
	{
		var rules = _rules;
		// Each enrage resets the window from its own tick rather than adding to it.
		SkittishUntil = tick + rules.SkittishTicks;
		var at = _members[i].Position;
		for (int j = 0; j < _members.Length; j++)
		{
			ref var g = ref _members[j];
			// Member i is always enraged, whatever DefendRadius is.
			if (j != i && (g.Position - at).Length > rules.DefendRadius)
				continue;
			// A member already in Defend keeps its own pulse clock; a newly
			// enraged one starts half a PulseTicks in, so its first pulse
			// comes half a stretch after the alarm.
			if (g.Mood != GrazerMood.Defend)
				g.PulseTick = tick - rules.PulseTicks / 2;
			g.Mood = GrazerMood.Defend;
			g.MoodUntil = tick + rules.DefendTicks;
			g.Threat = ship;
		}
	}

	void Flee(int i, Vec2 from, long tick)
	{
		ref var g = ref _members[i];
		var away = g.Position - from;
		double d = away.Length;
		var dir = d > 1e-6 ? away * (1 / d) : new Vec2(0, 1);
		g.Mood = GrazerMood.Flee;
		g.MoodUntil = tick + _rules.FleeTicks;
		// The target lies as far as FleeSpeed carries in FleeTicks. For example, 150 for 120 ticks
		// at 60 Hz is 300 units.
		g.Target = g.Position + dir * (_rules.FleeSpeed
									 * _rules.FleeTicks * (1.0 / SimConstants.SimulationTickHz));
	}

	static GrazerShip? Find(ReadOnlySpan<GrazerShip> ships, uint id)
	{
		foreach (var s in ships)
		{
			if (s.Id == id) return s;
		}
		return null;
	}

	static Vec2 Toward(Vec2 from, Vec2 to, double speed, double slowRadius)
	{
		var d = to - from;
		double dist = d.Length;
		if (dist < 1e-6) return Vec2.Zero;
		// Full speed beyond slowRadius, scaling down inside it.
		return d * (Math.Min(speed, speed * dist / slowRadius) / dist);
	}

	Vec2 PointInGround(double share)
	{
		double x, y;
		// The number of draws varies per call, so any added or removed call shifts all later
		// draws.
		do { x = _rng.NextDouble() * 2 - 1; y = _rng.NextDouble() * 2 - 1; }
		while (x * x + y * y > 1);
		return Ground + new Vec2(x, y) * (GroundRadius * share);
	}

	long RandomTicks(int minSeconds, int maxSeconds)
		=> (long)((minSeconds + (maxSeconds - minSeconds) * _rng.NextDouble())
				  * SimConstants.SimulationTickHz);

	public ulong Hash()
	{
		// The whole swarm: Tick, SkittishUntil and _rng, then the members
		// in index order, since twinned herds must hash equal.
		ulong h = SplitMix.Mix((ulong)Tick, (ulong)SkittishUntil, _rng.State);
		foreach (var g in _members)
		{
			h = SplitMix.Mix(h, (ulong)BitConverter.DoubleToInt64Bits(g.Position.X),
						   (ulong)BitConverter.DoubleToInt64Bits(g.Position.Y));
			h = SplitMix.Mix(h, (ulong)BitConverter.DoubleToInt64Bits(g.Velocity.X),
						   (ulong)BitConverter.DoubleToInt64Bits(g.Velocity.Y));
			h = SplitMix.Mix(h,
				(ulong)BitConverter.DoubleToInt64Bits(g.Fullness),
				((ulong)g.Mood << 32) ^ (ulong)g.MoodUntil ^ ((ulong)g.Threat << 40));
		}
		return h;
	}
}
