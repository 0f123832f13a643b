/*
 * Decides whether a crewed ship may take on a proposed fleet order, and answers with an
 * OrderRefusal reason or None. Check runs a fixed chain of gates in this order: enum and number
 * bounds, standing-order skills (with any follow-on order checked by recursion), colony and lode
 * rules, home markets or a holding pool, combat settings, extra homes, per-kind target checks,
 * then role rank, hull tier, worker counts, groups, risk and range. Convoy and Escort orders
 * return from inside the switch, so none of the later gates apply to them. The seat helpers count
 * other live workers on Escort orders, split by whether each sits in a prize seat. Range is
 * measured by HomeHops from the nearest of the order's homes.
 */
namespace So.Sim.Fleet;

/// <summary>The engine's half of offering a fleet order: whether the ship may take it on (range, quals, places, risk).</summary>
public static class FleetOrderCheck {
	/// <summary>Crewed ships others have out ESCORTING outside a prize seat — each takes one of the player's seats.</summary>
	public static int EscortsUsed(IEnumerable<Worker> others)
		=> others.Count(x => x.Phase != WorkerPhase.Lost && x.Order.Kind == FleetOrderKind.Escort && !x.PrizeSlot);
	/// <summary>
	/// With Escorts at 2 and two live non-prize escorts already out, the count is 2, which is not
	/// below 2, so no seat is free.
	/// </summary>
	public static bool EscortSlotFree(FleetSkills skills, IEnumerable<Worker> others) => EscortsUsed(others) < skills.Escorts;

	/// <summary>Room for one more escort: a free escort seat, else a free prize seat.</summary>
	public static bool PrizeRoom(FleetSkills skills, IEnumerable<Worker> others) {
		// The sequence is read twice, once here and once in the prize count, so it is turned into
		// a list unless it is already a collection.
		var os = others as IReadOnlyCollection<Worker> ?? others.ToList();
		if (EscortSlotFree(skills, os)) return true;
		return os.Count(x => x.Phase != WorkerPhase.Lost && x.Order.Kind == FleetOrderKind.Escort && x.PrizeSlot) < skills.PrizeSlots;
	}
	public static bool UsesPrizeSlot(FleetSkills skills, Worker w, IEnumerable<Worker> others) {
		// Only a captured ship can hold a prize seat, and only when the skills grant at least one.
		if (!w.Captured || skills.PrizeSlots <= 0) return false;
		// The ship herself is left out, so an escort order she already holds does not count
		// against her own seat.
		var os = others.Where(x => !ReferenceEquals(x, w)).ToList();
		// While an ordinary escort seat is free she takes that one, and the prize seats stay open.
		if (EscortSlotFree(skills, os)) return false;
		return os.Count(x => x.Phase != WorkerPhase.Lost && x.Order.Kind == FleetOrderKind.Escort && x.PrizeSlot) < skills.PrizeSlots;
	}
	// Jumps to each system from the NEAREST of the order's home systems.
	public static int[] HomeHops(So.Sim.World.Galaxy galaxy, FleetOrder o)
		=> FleetOrder.NearestHops(o.Homes().Select(h => h.System).Distinct().Select(galaxy.JumpHops).ToArray());

	/// <summary>Is this ship a candidate for this order? <paramref name="usable"/> is her usable tonnage
	/// (hull capacity × the cargo skill, capped at the hull); <paramref name="range"/> her reach in jumps.</summary>
	public static OrderRefusal Check(FleetOrderContext c, Worker w, uint shipSystem, FleetOrder o, out double usable, out int range) {
		var skills = c.Skills;
		// With a capacity of 400 t, a skill factor of 0.5 gives 200 t, while a factor of 1.5 gives
		// 600, which is capped back to 400.
		usable = Math.Min(w.Fit.Stats.CargoCapacity, skills.UsableCargo(o.Kind) * w.Fit.Stats.CargoCapacity);
		range = o.Kind is FleetOrderKind.Stay or FleetOrderKind.Escort ? int.MaxValue : skills.RangeJumps;
		if (o.Kind == FleetOrderKind.Convoy) usable = 0; // she never carries cargo
		if (!Enum.IsDefined(o.Kind) || !Enum.IsDefined(o.Risk) || !Enum.IsDefined(o.IfAttacked) || !Enum.IsDefined(o.WhenDone) || !Enum.IsDefined(o.Goods)) return OrderRefusal.Invalid;
		// NaN or infinite tonnes fail the IsFinite test. A ship may not be listed among her own
		// guards.
		if (!double.IsFinite(o.Tonnes) || o.Tonnes < 0 || o.Tonnes > 1_000_000 || o.Budget < 0 || o.Budget > 1_000_000_000 || o.MaxPrice < 0 || o.MaxPrice > 10_000_000 ||
			o.Guards.Count > 6 || o.Guards.Contains(w.FleetId)) return OrderRefusal.Invalid;
		if (!Enum.IsDefined(o.Window)) return OrderRefusal.Invalid;
		// A trip-making order may use a window other than Always only with StandingOrders of at
		// least 2. Any other kind must keep Always and may have no follow-on order.
		if (FleetOrder.MakesTrips(o.Kind)) { if (o.Window != WorkWindow.Always && skills.StandingOrders < 2) return OrderRefusal.NotQualified; }
		else if (o.Window != WorkWindow.Always || o.Then is not null) return OrderRefusal.Invalid;
		var then = o.Then;
		// A follow-on order is checked as a repeating order of its own, under this order's window, risk and budget.
		if (then is not null) {
			// A follow-on order needs StandingOrders of at least 3.
			if (skills.StandingOrders < 3) return OrderRefusal.NotQualified;
			// Only one level is allowed: the follow-on order may not have one of its own, it must
			// make trips, and the parent must go idle when done and be ungrouped.
			if (then.Then is not null || !FleetOrder.MakesTrips(then.Kind) || o.WhenDone != WhenDone.RemainIdle || o.Group != 0) return OrderRefusal.Invalid;
			// Because then.Then is null here, the recursion goes one level deep at most. Its out
			// values are thrown away.
			var tr = Check(c, w, shipSystem, then with {
				WhenDone = WhenDone.Repeat, Window = o.Window, Risk = o.Risk, Budget = o.Budget,
			}, out _, out _);
			if (tr != OrderRefusal.None) return tr;
		}
		// When no colony lookup is supplied, every lookup gives null.
		if (ColonyRuns.Check(o, skills, c.Colony ?? ((_, _) => null)) is var rejectShip and not OrderRefusal.None) return rejectShip;
		if (LodeRuns.Check(c.Galaxy, o, skills, c.WorkedLode ?? ((_, _) => false), c.LodeSiteOf) is var rejectLode and not OrderRefusal.None) return rejectLode;
		var known = c.Known;
		var galaxy = c.Galaxy;
		bool MarketOk(uint sys, uint body) => known.Contains(sys) && c.HasMarket(sys, body);
		bool PlaceOk(uint sys, uint body) => known.Contains(sys) && galaxy.Find(sys) is { } place && place.Bodies.Any(b => b.Id == body);
		// A holding home must belong to a trip order, be the only home and be a real body. A
		// missing or zero pool gives UnknownPlace. With a pool of 3 and three others already in
		// it, the answer is TooMany.
		if (o.HoldingHome) {
			if (!FleetOrder.MakesTrips(o.Kind) || o.MoreHomes.Count > 0 || !PlaceOk(o.HomeSystem, o.HomeBody)) return OrderRefusal.Invalid;
			var pool = c.HoldingPool?.Invoke(o.HomeSystem, o.HomeBody) ?? 0;
			if (pool <= 0) return OrderRefusal.UnknownPlace;
			if (c.Others.Count(x => HoldingWorkers.InPool(x, o.HomeSystem, o.HomeBody)) >= pool) return OrderRefusal.TooMany;
		} else if (!MarketOk(o.HomeSystem, o.HomeBody)) return OrderRefusal.NoMarket;
		// Fighting on a trip needs at least one rank of ArmedWorkers.
		if (FleetOrder.MakesTrips(o.Kind) && o.IfAttacked == IfAttacked.Fight && skills.ArmedWorkers < 1) return OrderRefusal.NotQualified;
		// A FleeAt of zero means no flee point. Any other value must be a finite fraction from
		// 0.05 to 0.95, on a trip order that fights, and it needs ArmedWorkers of 3.
		if (o.FleeAt != 0) {
			if (!double.IsFinite(o.FleeAt) || o.FleeAt < 0.05 || o.FleeAt > 0.95 || o.IfAttacked != IfAttacked.Fight || !FleetOrder.MakesTrips(o.Kind)) return OrderRefusal.Invalid;
			if (skills.ArmedWorkers < 3) return OrderRefusal.NotQualified;
		}
		if (o.MoreHomes.Count > 0) {
			// The distinct homes must number exactly MoreHomes.Count + 1.
			if (!FleetOrder.MakesTrips(o.Kind) || o.Homes().Distinct().Count() != o.MoreHomes.Count + 1) return OrderRefusal.Invalid;
			if (o.MoreHomes.Count > skills.MoreHomes) return OrderRefusal.NotQualified;
			if (o.MoreHomes.Any(h => !MarketOk(h.System, h.Body))) return OrderRefusal.NoMarket;
		}
		switch (o.Kind) {
			// A Stay with a body must name a real known place. Without a body it must be the
			// system the ship is in now.
			case FleetOrderKind.Stay when o.TargetBody != 0 ? !PlaceOk(o.TargetSystem, o.TargetBody) : o.TargetSystem != shipSystem: return OrderRefusal.Invalid;
			case FleetOrderKind.Guard when !PlaceOk(o.TargetSystem, o.TargetBody): return OrderRefusal.Invalid;
			case FleetOrderKind.Mine:
				// A mining target needs a known system and either a lode id or a belt index within
				// that system's belts.
				if (!(known.Contains(o.TargetSystem) && galaxy.Find(o.TargetSystem) is { } msys && (o.Lode != 0 || (o.Belt >= 0 && o.Belt < msys.Belts.Count)))) return OrderRefusal.Invalid;
				if (w.Fit.MiningLasers.Count == 0) return OrderRefusal.NotQualified; // no laser, no rock
				break;
			case FleetOrderKind.Haul: case FleetOrderKind.Supply:
				// An empty item is valid only for colony deliveries. A named item must be in the
				// economy catalog, and a colony delivery may also name the colonists pod or a
				// crafting item.
				var good = o.Item.Length == 0 ? o.ToColony : Economy.EconomyCatalog.Default.Find(o.Item) is not null || (o.ToColony && (o.Item == "pod.colonists" || So.Sim.Crafting.CraftingCatalog.Default.Item(o.Item) is not null));
				// Colonists may be loaded at a place that has no market.
				var colonyPeople = o.Kind == FleetOrderKind.Supply && o.ToColony && o.Item == "pod.colonists";
				// A colony destination needs a real place unless AnyWorld is set, and any other
				// destination needs a market. A trip to the same system and body it starts from is
				// refused unless AnyWorld is set.
				if (!good || (!MarketOk(o.TargetSystem, o.TargetBody) && (!colonyPeople || !PlaceOk(o.TargetSystem, o.TargetBody)))
				      || (!o.ToColony && !MarketOk(o.DestSystem, o.DestBody)) || (o.ToColony && !o.AnyWorld && !PlaceOk(o.DestSystem, o.DestBody))
				      || (!o.AnyWorld && o.TargetSystem == o.DestSystem && o.TargetBody == o.DestBody))
					return OrderRefusal.Invalid;
				if (o.Kind == FleetOrderKind.Supply) {
					if (o.Tonnes <= 0 || o.MaxPrice <= 0) return OrderRefusal.Invalid;
				}
				if (w.Fit.Stats.CargoCapacity <= 0) return OrderRefusal.NotQualified; // nothing to carry it in
				break;
			case FleetOrderKind.Salvage:
				if (!(known.Contains(o.TargetSystem) && galaxy.Find(o.TargetSystem) is not null)) return OrderRefusal.Invalid;
				if (w.Fit.Scoops.Count == 0 && w.Fit.Tractors.Count == 0) return OrderRefusal.NotQualified; // nothing to take it up with
				break;
			case FleetOrderKind.Convoy: {
				// Shepherding: a living ward on a trip of her own, side arms, and room among that ward's guards.
				var ward = c.Others.FirstOrDefault(x => x.FleetId == o.Group && x.Phase != WorkerPhase.Lost);
				// The ward is the live worker whose FleetId equals Group, and she must be on a
				// trip order of her own.
				if (ward is null || ward.Order.Kind is FleetOrderKind.Convoy or FleetOrderKind.Stay or FleetOrderKind.Guard or FleetOrderKind.Escort) return OrderRefusal.Invalid;
				if (skills.Convoy == 0 || (w.Fit.Lasers.Count == 0 && w.Fit.Drivers.Count == 0)) return OrderRefusal.NotQualified;
				// Other live convoy guards on the same ward are counted against GuardsPerGroup.
				if (c.Others.Count(x => x.Phase != WorkerPhase.Lost && x.Order.Kind == FleetOrderKind.Convoy && x.Order.Group == o.Group) >= skills.GuardsPerGroup) return OrderRefusal.TooMany;
				if (o.SplitGuards && !skills.MaySplitGuards) return OrderRefusal.NotQualified;
				if (o.Risk == AllowedRisk.HostilePermitted && !skills.HostilePermitted) return OrderRefusal.RiskNotLearned;
				// Reach is measured from the ward's homes to the ward's target, against this
				// ship's RangeJumps.
				var cHops = HomeHops(galaxy, ward.Order);
				var target = ward.Order.TargetSystem;
				if (cHops[target] < 0 || cHops[target] > range) return OrderRefusal.OutOfRange;
				return OrderRefusal.None;
			}
			case FleetOrderKind.Scout:
				// A scout order needs at least one system and no more than the hull allows, and
				// every system must be known and in the galaxy.
				if (o.Systems.Count == 0 || o.Systems.Count > skills.ScoutSystems(w.Fit.Hull) || o.Systems.Any(s => !known.Contains(s) || galaxy.Find(s) is null)) return OrderRefusal.Invalid;
				if (o.Watch) {
					if (skills.ScoutWatch < 1 && skills.PhenomenonWatch < 1) return OrderRefusal.NotQualified;
					// Watch posts are capped by WatchPosts, and no system may appear twice.
					if (o.Systems.Count > skills.WatchPosts || o.Systems.Distinct().Count() != o.Systems.Count) return OrderRefusal.Invalid;
				}
				if (o.Watch && o.Systems.Any(s => !skills.MayWatch(galaxy.Find(s)))) return OrderRefusal.NotQualified;
				break;
			case FleetOrderKind.Escort: {
				uint leader;
				if (!(c.LeaderSystem is { } ls && galaxy.Find(ls) is not null)) return OrderRefusal.Invalid; // the player not in a system
				leader = ls;
				// A ship in a prize seat skips both the escort seat count and the hull tier limit.
				var prizeSlot = UsesPrizeSlot(skills, w, c.Others);
				if (!prizeSlot) { if (!EscortSlotFree(skills, c.Others)) return OrderRefusal.TooMany; if (So.Sim.Skills.SkillCatalog.Default.HullTier(w.Fit.Hull.Id) > skills.EscortHullTier) return OrderRefusal.NotQualified; }
				// No route is needed when the ship is already in the leader's system.
				if (shipSystem != leader && RoutePlanner.Plan(galaxy, c.View, o.Risk, shipSystem, leader, c.Tick) is null) return OrderRefusal.NoRoute;
				return OrderRefusal.None;
			}
		}
		if (skills.RoleRank(o.Kind) == 0) return OrderRefusal.NotQualified;
		// Stay and Guard orders accept any hull. For the others, a hull above WorkerTier passes
		// only if ClassQualifies accepts it for this kind.
		if (o.Kind is not FleetOrderKind.Stay and not FleetOrderKind.Guard) {
			var tier = So.Sim.Skills.SkillCatalog.Default.HullTier(w.Fit.Hull.Id);
			if (tier > skills.WorkerTier && !skills.ClassQualifies(o.Kind, w.Fit.Hull, tier)) return OrderRefusal.NotQualified;
		}
		// How many she is trained to run, counted over the live workers of the same role; a holding home's
		// only ceiling is the shared world pool read above.
		var role = FleetSkills.Role(o.Kind);
		// Holding-home orders are limited only by their pool, so they are left out of the role
		// count and do not count here.
		var liveForRole = o.HoldingHome ? 0 : c.Others.Count(x => x.Phase != WorkerPhase.Lost && !x.Order.HoldingHome && FleetSkills.Role(x.Order.Kind) == role);
		if (!o.HoldingHome) {
			var reserved = skills.Reserved(galaxy, o.Kind);
			var jobs = c.Others.Where(x => x.Phase != WorkerPhase.Lost && !x.Order.HoldingHome && FleetSkills.Role(x.Order.Kind) == role)
				.Select(x => (x.Order, x.Fit.Hull)).Append((o, w.Fit.Hull)).ToList();
			// With Workers at 2 and one reserved slot, a third live worker in the role gives
			// TooMany. Fits also gets the new job added to the list, so it can refuse a mix that
			// does not fit even under that count.
			if (liveForRole >= skills.Workers(o.Kind) + reserved.Count || !FleetSkills.Fits(skills.Workers(o.Kind), reserved, jobs))
				return OrderRefusal.TooMany;
		}
		if (o.Group != 0 && o.Group != w.FleetId) {
			var lead = c.Others.FirstOrDefault(x => x.FleetId == o.Group && x.Phase != WorkerPhase.Lost);
			// The leader of a group is the worker whose own order carries her FleetId as its
			// Group, and she must be on the same kind of order.
			if (lead is null || lead.Order.Kind != o.Kind || lead.Order.Group != o.Group) return OrderRefusal.Invalid; // not a group of this kind
			// The count is the leader plus her other live members. With a GroupSize of 3, a leader
			// with two members already gives 3 and is full.
			if (1 + c.Others.Count(x => x.Phase != WorkerPhase.Lost && x.FleetId != o.Group && x.Order.Group == o.Group && x.Order.Kind == o.Kind) >= skills.GroupSize) return OrderRefusal.TooMany;
		}
		if (o.Guards.Count > skills.GuardsPerGroup) return OrderRefusal.TooMany;
		// Stay orders do not need the hostile-risk skill.
		if (o.Risk == AllowedRisk.HostilePermitted && !skills.HostilePermitted && o.Kind != FleetOrderKind.Stay) return OrderRefusal.RiskNotLearned;
		// Range: every system the trip goes to, counted from the nearest home (`HomeHops`).
		if (o.Kind != FleetOrderKind.Stay) {
			// The hops array is indexed by system id. A negative entry means the system cannot be
			// reached from any home.
			var hops = HomeHops(galaxy, o);
			// A scout checks every listed system. Hauls and supplies check both ends unless
			// AnyWorld is set, colony mining checks both ends, and every other kind checks only
			// its target.
			uint[] dests = o.Kind switch { FleetOrderKind.Scout => o.Systems.ToArray(), FleetOrderKind.Haul or FleetOrderKind.Supply => o.AnyWorld ? [o.TargetSystem] : (uint[])[o.TargetSystem, o.DestSystem], FleetOrderKind.Mine when o.ToColony => [o.TargetSystem, o.DestSystem], _ => [o.TargetSystem] };
			// The out parameter range cannot be used inside a lambda, so it is copied to a local
			// first.
			var reach = range;
			if (dests.Any(s => hops[s] < 0 || hops[s] > reach)) return OrderRefusal.OutOfRange;
			var land = o.Kind == FleetOrderKind.Scout ? o.Systems[0] : o.TargetSystem;
			// Scouts get no route check. For every other kind, a route must exist from the ship to
			// the target under the order's risk, within range.
			if (o.Kind != FleetOrderKind.Scout && RoutePlanner.Plan(galaxy, c.View, o.Risk, shipSystem, land, c.Tick, hops, range) is null) return OrderRefusal.NoRoute;
		}
		return OrderRefusal.None;
	}
}
