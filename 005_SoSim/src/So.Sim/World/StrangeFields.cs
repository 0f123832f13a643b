
namespace So.Sim.World;

internal static class StrangeFields
{
	/// <summary>Fields on top of SystemFields' own list, for the strange kinds that carry them.</summary>
	internal static void Build(StarSystem s, List<SpaceField> list)
	{
		var kind = StrangeKinds.Of(s);
		switch (kind)
		{
			// Only these four kinds carry extra fields. StarBlackHole is handled by the code after
			// the other kind checks.
			case StrangeKind.GiantNeutronPair or StrangeKind.StarBlackHole or StrangeKind.SleepingHole or StrangeKind.CometCloud: break;
			default: return;
		}
		// Purpose 241 keeps this stream apart from other draws for the same system and kind.
		var r = StrangeKinds.Stream(s.Id, kind, 241);
		if (kind == StrangeKind.CometCloud)
		{
			// The comet cloud's own shoals, merged onto the system's.
			int n = 4 + (int)(r.NextDouble() * 8);
			// Clamping keeps far at or beyond the inner edge, so in a small sector every tail sits
			// at keep-out + 6000. With keep-out 2000 and radius 20000, tails fall between 8000 and
			// 14000.
			double far = Math.Max(s.StarKeepOut + 6000, s.SectorRadius - 6000);
			// n runs from 4 to 11.
			for (int i = 0; i < n; i++)
			{
				double dist = s.StarKeepOut + 6000 + (far - s.StarKeepOut - 6000) * r.NextDouble();
				int a = r.NextAngle();
				list.Add(new("comet_tail", FieldKind.CometTail, new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)) * dist, Math.Round(3000 + 2000 * r.NextDouble()), (uint)(r.Next() & 0xFFFFFFFF))
				{
					// The cast truncates to whole hours first, so each period is 6 to 9 hours of
					// ticks; a draw of 0.9 gives 9.6, which becomes 9.
					Period = (long)(6 + 4 * r.NextDouble()) * 3600 * SimConstants.SimulationTickHz, Edge = 900,
				});
			}
			return;
		}
		if (kind == StrangeKind.SleepingHole)
		{
			var hole = s.Sites.FirstOrDefault(x => x.IsBlackHole);
			if (hole != null) list.Add(new("lens_ghost", FieldKind.LensGhost, hole.Position, 3500, (uint)(r.Next() & 0xFFFFFFFF)) { Edge = 500 });
			return;
		}
		if (kind == StrangeKind.GiantNeutronPair)
		{
			// The companion neutron star.
			var emitter = s.Stars.FirstOrDefault(x => x.Class == StarClass.NeutronStar && x.Companion);
			// With no companion neutron star, no belt is added.
			if (emitter == null) return;
			// A wide belt round the dead star.
			list.Add(new("radiation_belt", FieldKind.RadiationBelt, emitter.Centre, Math.Round(emitter.HeatRadius + 600), (uint)(r.Next() & 0xFFFFFFFF))
			{
				HalfWidth = 500, Dps = StrangePlaces.DevourRingDps, Edge = 800,
			});
			return;
		}
		// The leech: its stream and its lens both sit on the dormant hole.
		var leech = s.Sites.FirstOrDefault(x => x.IsBlackHole);
		// With no black-hole site, neither the stream nor the lens is added.
		if (leech == null) return;
		// Each field takes its seed from r in turn, so adding or moving a draw shifts every later
		// seed.
		list.Add(new("radiation_belt", FieldKind.RadiationBelt, leech.Position, 2400, (uint)(r.Next() & 0xFFFFFFFF))
		{
			HalfWidth = 450, Dps = StrangePlaces.LeechStreamDps, Edge = 700,
		});
		list.Add(new("lens_ghost", FieldKind.LensGhost, leech.Position, 3500, (uint)(r.Next() & 0xFFFFFFFF)) { Edge = 500 });
	}
}
