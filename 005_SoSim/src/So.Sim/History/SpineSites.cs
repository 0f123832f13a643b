using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Encounters;
using So.Sim.World;

namespace So.Sim.History
{
	/// <summary>
	/// The main-thread sites of the path from a start out through its web.
	/// <see cref="SpinePlan.Place"/> takes, in order, sites in the start's open space: a signal
	/// buoy within three hops; the middle, a pinned fleet or wreck site in a placement region at
	/// least as far out as the signal, else the nearest open site beyond it; the far end, a
	/// pinned deep ruin or gate ring in the reckoned range, else one pinned farther out, else
	/// the nearest open site in range; the crossing into another web; and, near the crossing, a
	/// pinned elder beacon within the road jumps, else an open site close to the crossing.
	/// </summary>
	public static class SpineSites
	{
		/// <summary>
		/// The signal may be farther out than this only when every site within these hops is
		/// already taken.
		/// </summary>
		public const int SignalJumps = 3;

		/// <summary>The nearest hop count of the reckoned far-site range.</summary>
		public const int RuinMin = 4;

		/// <summary>
		/// The range RuinMin..RuinMax is inclusive at both ends, so hops 4 through 8 qualify. A
		/// pinned far site beyond 8 is only the second choice.
		/// </summary>
		public const int RuinMax = 8;

		/// <summary>The farthest hop count from the crossing at which a pinned elder beacon is taken.</summary>
		public const int RoadJumps = 6;

		/// <summary>
		/// Places the spine for one start: hop distances from the start, a site takeable only
		/// while it lies in this start's open space within its web, and the used-set each pick
		/// adds to — signal, then middle, then far end, then crossing, then the site behind it.
		/// </summary>
		public static SpinePlan Place(Galaxy g, HistoryRecord history, string origin, uint start)
		{
			// An unknown start yields no plan rather than an error.
			if (!g.Exists(start))
			{
				return null;
			}
			int web = g.WebOf(start);
			int[] hops = g.JumpHops(start);
			var used = new HashSet<uint>();
			// Systems past the end of the hop table read as -1. The filter Hop(s) > 0 therefore
			// drops the start itself (hop 0) along with anything reported as -1.
			int Hop(uint s) => s >= hops.Length ? -1 : hops[s];
			var component = g.OpenSpaceOf(web).Where(s => Hop(s) > 0).ToList();
			// With no reachable open site besides the start there is nothing to place, so there is
			// no plan.
			if (component.Count == 0)
			{
				return null;
			}
			// A pin counts only if its system index is valid, lies in the start's web, is open
			// space and is reached from the start. This keeps the later uint casts and hop lookups
			// in range.
			var pins = history.Sites.Where(p => p.System >= 0 && p.System < g.AllCount
				&& g.WebOf((uint)p.System) == web && g.IsOpenSpace((uint)p.System) && Hop((uint)p.System) > 0).ToList();

			IEnumerable<uint> Available(IEnumerable<uint> list) => list.Where(s => !used.Contains(s));
			// Ties on hop count go to the lower system number, so placement is deterministic.
			// First() throws on an empty list, which is why each fallback below ends in
			// DefaultIfEmpty.
			uint Nearest(IEnumerable<uint> list) => list.OrderBy(s => Hop(s)).ThenBy(s => s).First();
			// Every pick goes through here and is marked used, so no later step can take the same
			// site. An anchor of -1 marks a site that was not a pin; otherwise the anchor is the
			// pin's Id.
			SpineSpot Signal(uint s, int anchor) { used.Add(s); return new SpineSpot(s, anchor); }
			bool InRegion(uint s) => EncounterRegions.Placement(g, s) is EncounterRegion.Gravity or EncounterRegion.BoundaryReef;
			bool InRuinRange(int h) => h >= RuinMin && h <= RuinMax;
			// The nearest unused pin that passes the filter, if any.
			(uint System, int Id)? PinnedIn(Func<HistorySite, bool> where) => pins
				.Where(p => where(p) && !used.Contains((uint)p.System))
				.OrderBy(p => Hop((uint)p.System))
				.ThenBy(p => p.System)
				.ThenBy(p => p.Id)
				.Select(p => ((uint)p.System, p.Id))
				.Cast<(uint, int)?>()
				.FirstOrDefault();

			var signalCandidates = Available(component.Where(s => Hop(s) <= SignalJumps)).ToList();
			// Nothing is used yet and the component is non-empty, so this list is never empty.
			var signalList = signalCandidates.Count > 0 ? signalCandidates : Available(component);
			var signal = Signal(Nearest(signalList), -1);

			var midPin = PinnedIn(p => (p.Kind is SiteKind.Fleet or SiteKind.Wreck)
				&& Hop((uint)p.System) >= Hop(signal.System)
				&& InRegion((uint)p.System));
			SpineSpot mid;
			if (midPin != null)
			{
				mid = Signal(midPin.Value.System, midPin.Value.Id);
			}
			else
			{
				var fallback = Available(component.Where(s => Hop(s) > Hop(signal.System)));
				// The middle is taken in this order: the nearest unused site strictly beyond the
				// signal, then the nearest unused site anywhere, then the signal's own system when
				// nothing is left.
				mid = Signal(Nearest(fallback.DefaultIfEmpty(Nearest(Available(component).DefaultIfEmpty(signal.System)))), -1);
			}

			// A deep ruin pinned in the reckoned range wins; else one pinned farther out; else the
			// nearest open site in range.
			var ruinPin = PinnedIn(p => DeepRuinOrRing(p) && InRuinRange(Hop((uint)p.System)));
			SpineSpot far;
			if (ruinPin != null)
			{
				far = Signal(ruinPin.Value.System, ruinPin.Value.Id);
			}
			else
			{
				var farPin = PinnedIn(p => DeepRuinOrRing(p) && Hop((uint)p.System) > RuinMax);
				if (farPin != null)
				{
					far = Signal(farPin.Value.System, farPin.Value.Id);
				}
				else
				{
					var ruin = Available(component.Where(s => InRuinRange(Hop(s)))).ToList();
					// When nothing unused remains, the far end reuses the middle's system.
					far = Signal(Nearest(ruin.Count > 0 ? ruin : Available(component).DefaultIfEmpty(mid.System)), -1);
				}
			}

			// Only sites not yet taken by signal, middle or far end can become the crossing.
			var (gate, otherWeb) = Crossing(g, web, component.Where(s => !used.Contains(s)).ToList());
			var wreckSpot = Signal(gate, -1);
			// From here on, distances are counted from the crossing rather than from the start.
			var back = g.JumpHops(wreckSpot.System);
			int Back(uint s) => s >= back.Length ? -1 : back[s];
			var beacon = pins
				.Where(p => p.Kind == SiteKind.ElderBeacon && !used.Contains((uint)p.System) && Back((uint)p.System) > 0 && Back((uint)p.System) <= RoadJumps)
				.OrderBy(p => Back((uint)p.System))
				.ThenBy(p => p.System)
				.ThenBy(p => p.Id)
				.FirstOrDefault();
			SpineSpot wreck;
			if (beacon != null)
			{
				wreck = Signal((uint)beacon.System, beacon.Id);
			}
			else
			{
				// The preferred site is exactly two hops from the crossing, then one. Ties go to
				// the site nearer the start, then to the lower system number.
				var nearGate = Available(component.Where(s => Back(s) > 0 && Back(s) <= 2))
					.OrderByDescending(s => Back(s)).ThenBy(s => Hop(s)).ThenBy(s => s).ToList();
				// When nothing is unused, the site behind the crossing reuses the crossing's own
				// system.
				wreck = Signal(nearGate.Count > 0 ? nearGate[0] : Nearest(Available(component).DefaultIfEmpty(wreckSpot.System)), -1);
			}
			return new SpinePlan(
				origin, start, signal, mid, far, wreck, wreckSpot, otherWeb);
		}

		/// <summary>The crossing from the start's web: a planned bridge when one fits, else the candidate nearest another web.</summary>
		private static (uint System, string OtherWeb) Crossing(Galaxy g, int web, IReadOnlyList<uint> candidates)
		{
			// With no candidates the web's capital stands in. The other web is simply web 1, or
			// web 0 when the start is in web 1.
			if (candidates.Count == 0)
			{
				return (g.WebCapital(web), g.WebOrigin(web == 0 ? 1 : 0));
			}
			if (g.Plan != null)
			{
				// The first bridge whose near side lies in this web and is still a candidate.
				foreach (var b in g.Plan.Bridges.OrderBy(b => Math.Min(b.From, b.To)))
				{
					uint near, far;
					if (g.WebOf(b.From) == web && g.WebOf(b.To) != web)
					{
						near = b.From;
						far = b.To;
					}
					else if (g.WebOf(b.To) == web && g.WebOf(b.From) != web)
					{
						near = b.To;
						far = b.From;
					}
					else
					{
						continue;
					}
					// A far side with a negative web is skipped. The near side must still be an
					// unused open-space candidate.
					if (g.WebOf(far) != web && g.WebOf(far) >= 0 && candidates.Contains(near))
					{
						return (near, g.WebOrigin(g.WebOf(far)));
					}
				}
				// No fitting bridge — the candidate nearest another web's capital; ties toward the lower system.
				var best = candidates
					.SelectMany(s => Enumerable.Range(0, g.Webs).Where(w => w != web)
						.Select(w => (System: s, Web: w, D: (Map(g, g.WebCapital(w)) - Map(g, s)).LengthSquared)))
					.OrderBy(x => x.D).ThenBy(x => x.System)
					.First();
				return (best.System, g.WebOrigin(best.Web));
			}
			// Without a plan, the crossing is the candidate closest to any open site in another
			// web.
			var otherOpen = Enumerable.Range(0, g.Webs).Where(w => w != web)
				.SelectMany(w => g.OpenSpaceOf(w).Select(s => (Pos: Map(g, s), Web: w))).ToList();
			if (otherOpen.Count == 0)
			{
				// When no other web has open space, the first candidate is kept and the other web
				// defaults as in the empty case.
				return (candidates[0], g.WebOrigin(web == 0 ? 1 : 0));
			}
			uint bestSys = candidates[0];
			int bestWeb = otherOpen[0].Web;
			double bestScore = double.MaxValue;
			foreach (uint c in candidates)
			{
				var p = Map(g, c);
				foreach (var o in otherOpen)
				{
					var dist = (o.Pos - p).LengthSquared;
					// A strict comparison keeps the first web found at a given distance for the
					// same candidate. Equal distances across candidates go to the lower system
					// number.
					if (dist < bestScore || (dist == bestScore && c < bestSys))
					{
						bestScore = dist;
						bestSys = c;
						bestWeb = o.Web;
					}
				}
			}
			return (bestSys, g.WebOrigin(bestWeb));
		}

		private static Vec2 Map(Galaxy g, uint s) =>
			g.Locate(s)?.Item2 ?? Vec2.Zero;

		internal static bool DeepRuinOrRing(HistorySite p) =>
			p.Kind is SiteKind.DeepRuinA or SiteKind.DeepRuinB or SiteKind.GateRing;
	}
}
