using So.Catalog;
using So.Sim.Fleet;

namespace So.Sim.Fitting;

/// <summary>
/// The three peoples and their ladders. The diplomacy ablation and the
/// ship-performance matrix enumerate what the game defines; what a
/// harness actually scores is what it was taught to run, and the two
/// are not the same set — a people whose hulls have since risen to
/// class 2 is a ladder its catalogue marks x on that row, a tier
/// landed after a harness's list still has a rung its matrix never
/// fits, and a weapon a people now wields is a cell it never buys.
///
/// Three of these ids are born unrun. The diplomacy smoke runs eight
/// ladders, and `organic.frigate` is not one of them — no suite
/// definition binds it. The <c>organic.dreadnought</c>, a rung a patch
/// later rose, is no suite's top either (the last two holdout organic
/// hulls were bound to combat ids that do not exist) and is swept by the
/// unbound half instead. The p9-squadrons harness does not run it at
/// all: its own AI and organic class-1 corvettes are two and three
/// weapons, and a 3-vs-3 meeting of them is an overmatch whose winner
/// is the bigger corvette, not the balance the design is auditing.
/// </summary>
public static class PeopleCoverage
{
	/// <summary>
	/// The order here fixes the order of LadderIds and WeaponRoleIds, people first. These strings
	/// are also compared against hull species in LadderSeen and written by WeaponRolesSeen, so all
	/// three must keep the same spelling.
	/// </summary>
	public static readonly IReadOnlyList<string> Peoples = ["sol", "ai", "organic"];

	/// <summary>Every ladder the game defines, one per class rung.</summary>
	public static IReadOnlyList<string> LadderIds() =>
		[.. Peoples.SelectMany(p => HullCatalog.Classes.Keys.Select(c => p + "." + c))];

	/// <summary>
	/// Every weapon role the game defines, a hull of each people that
	/// mounts it. The Sol turret and scatter are one class in two
	/// positions, and only the turret enters the matrix.
	/// </summary>
	public static IReadOnlyList<string> WeaponRoleIds() =>
		[.. Peoples.SelectMany(p => Roles.Select(r => p + "." + r.Id))];

	/// <summary>
	/// Each row is a role id plus, for each people, the module families filed under it. A family
	/// may sit under several roles: laser_turret is in long_beam and anti_shield, and mass_driver
	/// is in sustained_kinetic and anti_armour.
	/// </summary>
	static readonly (string Id, string[] Sol, string[] Ai, string[] Organic)[] Roles =
	[
		("long_beam", ["laser_turret"],
			["arc_projector", "sighting_lance"],
			["seeker_spore_launcher", "seeker_spore_launcher_compact"]),
		("sustained_kinetic", ["mass_driver"],
			["protocol_mass_driver"], ["thorn_spitter"]),
		("short_brutal", ["shard_cannon", "cinder_thrower"],
			["protocol_shard_cannon", "protocol_cinder_thrower"],
			["thorn_scatter", "vent_spitter", "maw_crusher"]),
		("anti_shield", ["laser_turret"], ["arc_projector"], ["stinger_battery"]),
		("anti_armour", ["mass_driver", "rocket_rack"],
			["protocol_mass_driver"], ["acid_lance", "corroding_lance"]),
		("guided", ["guided_missile_launcher", "guided_missile_launcher_compact", "torpedo_tube"],
			["protocol_guided_missile_launcher", "protocol_guided_missile_launcher_compact",
			 "proof_missile", "protocol_torpedo_tube"],
			["seeker_spore_launcher", "seeker_spore_launcher_compact", "swarm_launcher"]),
		("area", ["rocket_rack", "airburst_launcher"],
			["protocol_rocket_rack", "protocol_airburst_launcher"],
			["spore_mine_layer", "spore_burst_pod", "blinding_spore_pod"]),
		("control", ["emp_projector", "emp_projector_compact", "tractor_beam"],
			["protocol_emp_projector", "protocol_emp_projector_compact", "census_designator"],
			["paralysis_spore_projector", "paralysis_spore_projector_compact", "barbed_tendril"]),
		("point_defence", ["point_defence_turret"],
			["protocol_point_defence_turret", "shard_screen"], ["nettle_curtain"]),
		("support", ["remote_repair_beam"],
			["protocol_remote_repair_beam", "interval_battery"], ["mending_spitter"]),
	];

	/// <summary>
	/// Every ladder rung a buildable hull stands on, as a harness names
	/// it — <c>sol.corvette</c>, or <c>starter</c> in place of the class
	/// for the workboat, which the ladder must fight on and never buys.
	/// </summary>
	public static IEnumerable<string> LadderSeen() =>
		Hulls.All
			.Where(h => !h.IsCraft && Peoples.Contains(h.Species))
			.Select(h => h.Species + "." + (h == HullDef.Starter ? "starter" : h.ClassName));

	/// <summary>
	/// Every weapon role a standard module that can be fitted to a walkable
	/// hull is filed under, exactly as the matrix states it — the altered
	/// weapons of the two protocols, because their rows are the matrix's
	/// and a module a people could never buy is not one of its cells.
	/// </summary>
	public static IEnumerable<string> WeaponRolesSeen()
	{
		// A module yields one id for every role that lists its family, possibly none. Modules of
		// the same family and standard yield the same ids again, and nothing here removes
		// duplicates.
		foreach (var m in Modules.All)
		{
			// Modules with an AdaptedFrom are skipped, so only unadapted modules count.
			if (m.AdaptedFrom is not null) continue;
			// Only the first element of FamilyOf is used. It is the name searched for in the
			// per-people lists below.
			var (role, _) = OriginModules.FamilyOf(m.Id);
			foreach (var r in Roles)
			{
				// Any standard other than Ai or Organic is searched in the Sol list.
				var ids = m.Standard switch
				{
					SocketStandard.Ai => r.Ai,
					SocketStandard.Organic => r.Organic,
					_ => r.Sol,
				};
				if (!ids.Contains(role)) continue;
				// This mapping must match the one above it, so that the emitted people is the one
				// whose list held the match.
				var people = m.Standard switch
				{
					SocketStandard.Ai => "ai",
					SocketStandard.Organic => "organic",
					_ => "sol",
				};
				// A family filed under two roles yields two ids from the same module.
				yield return people + "." + r.Id;
			}
		}
	}

	/// <summary>
	/// Every defined hull a buildable ladder rung never buys — the list a
	/// harness's coverage test reads against what it enumerates. A hull is
	/// unbought when its faction's yards do not sell it, and it ships
	/// anyway through a faction no people flies: the machine yards of
	/// Rivet anchorage, the station faction the anchorage reads colony
	/// rep from. Competitive hulls cover the unbought veteran rosters —
	/// an ascendant's, or a protocol loadout's rungs, on hulls the
	/// yards do not sell — and craft are flagships
	/// (<c>sim/Fleet/Squadrons.cs</c>), so neither is a fitting matrix's
	/// business. A tier-6 named prototype no ladder ever fights is not
	/// this survey's business either: §47's standing note asks what a
	/// design slot needs, and the place a qa:useless measurement lives
	/// is the shared coverage report that filters tier 6 from its
	/// shipped side — the same rule the patch-notes cross-check applies.
	/// </summary>
	public static IReadOnlyList<string> Unsold() => [..
		Hulls.All
			.Where(h => h.Faction is "ai" or "organic" && !h.IsCraft && !h.NpcOnly
				&& h.Tier is >= 1 and <= 5 && !h.Id.EndsWith("royal_barge", StringComparison.Ordinal)
				&& !Shipyards.Buyable(h))
			.Select(h => h.Id),
	];
}
