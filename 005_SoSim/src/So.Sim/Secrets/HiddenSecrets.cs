using System.Runtime.CompilerServices;
using So.Sim.Encounters;
using So.Sim.History;
using So.Sim.World;

namespace So.Sim.Secrets;

/// <summary>The hunts: vocabulary, the deterministic resolvers (which site is a leg's target, what
/// the notes say, what the chain's keepsake is), and their prizes.</summary>
public static class Hunts
{
	/// <summary>The notes a hunt leaves.</summary>
	public const string Notes = "hunt.notes";

	/// <summary>The good a chain recovers as its keepsake.</summary>
	public const string Keepsake = "keep.personal_effect";

	public const string Bite = "hunt.hunger_bite";

	public const string CacheWord = "cache";
	public const string BittenWord = "bitten";
	public const string ShrineWord = "shrine";
	public const string HintWord = "hint_inscribe";

	public const string NoRoomWord = "no_room";

	public const int MaxLegs = 12;

	public const int KeepClosed = 30;

	/// <summary>The note path for a word: notes/{word}/o/0.</summary>
	public static string Note(string word) => "notes/" + word + "/o/0";

	/// <summary>The word a hunt's clue leaves.</summary>
	public static string ClueWord(HuntDef def) => "clue_" + def.Clue;

	/// <summary>
	/// The found, solved and rumour words are keyed by the hunt id, but the clue word is keyed by
	/// def.Clue, so hunts that share a clue share its note.
	/// </summary>
	public static string FoundWord(HuntDef def) => "found_" + def.Id;

	public static string SolvedWord(HuntDef def) => "solved_" + def.Id;

	public static string RumourWord(HuntDef def) => "rumour_" + def.Id;

	/// <summary>The word a leg reads: the rumour word on the first leg of a rumour-started hunt,
	/// the clue word otherwise.</summary>
	public static string ClueFor(HuntDef def, int leg) => def.Start == "rumour" && leg <= 1 ? RumourWord(def) : ClueWord(def);

	/// <summary>The catalog spelling of a site kind.</summary>
	public static string KindName(SiteKind k) => k switch
	{
		SiteKind.DeadHomeworld => "dead_homeworld",
		SiteKind.AbandonedColony => "abandoned_colony",
		SiteKind.BattleWrecks => "battle_wrecks",
		SiteKind.LoneDerelict => "lone_derelict",
		SiteKind.ArchiveVault => "archive_vault",
		SiteKind.Monument => "monument",
		SiteKind.Probe => "probe",
		SiteKind.DebrisRing => "debris_ring",
		SiteKind.BuriedCity => "buried_city",
		_ => "",
	};

	/// <summary>A site kind, worded for a note.</summary>
	public static string KindWord(SiteKind k) => k switch
	{
		SiteKind.DeadHomeworld => "the ruins of a dead homeworld",
		SiteKind.AbandonedColony => "an abandoned colony",
		SiteKind.BattleWrecks => "a field of battle wrecks",
		SiteKind.LoneDerelict => "a lone derelict",
		SiteKind.ArchiveVault => "an archive vault",
		SiteKind.Probe => "a lost probe",
		SiteKind.DebrisRing => "a ring of orbital debris",
		SiteKind.BuriedCity => "a buried city",
		_ => "the remains of the old peoples",
	};

	/// <summary>A star class, worded for a note.</summary>
	public static string StarWord(StarClass c) => c switch
	{
		StarClass.O => "blue giant",
		StarClass.B => "blue-white",
		StarClass.A => "white",
		StarClass.F => "yellow-white",
		StarClass.G => "yellow",
		StarClass.K => "orange",
		StarClass.M => "red dwarf",
		StarClass.BrownDwarf => "brown dwarf",
		StarClass.WhiteDwarf => "white dwarf",
		StarClass.NeutronStar => "neutron",
		StarClass.Giant => "swollen giant",
		StarClass.BlackHole => "black hole",
		_ => "starless",
	};

	/// <summary>
	/// Every region not listed here, the cores included, reads as "the cores".
	/// </summary>
	public static string RegionWord(EncounterRegion r) => r switch
	{
		EncounterRegion.Near => "the near frontier",
		EncounterRegion.Middle => "the middle frontier",
		EncounterRegion.Deep => "the deep frontier",
		EncounterRegion.Graveyard => "the Graveyard",
		_ => "the cores",
	};

	/// <summary>Placement weight by region: the far regions dominate, the cores get none.</summary>
	public static double Weight(EncounterRegion r) => r switch
	{
		EncounterRegion.Deep or EncounterRegion.Graveyard => 3.0,
		EncounterRegion.Middle => 2.0,
		EncounterRegion.Near => 1.0,
		_ => 0.0,
	};

	/// <summary>Candidate pools, cached per history record and keyed by the hunt's site kinds.</summary>
	static readonly ConditionalWeakTable<HistoryRecord, Dictionary<string, HistorySite[]>> Pools = new();

	public static readonly string[] PrizeGoods = new[]
	{
		"ore.platinum", "ore.iridium", "ore.singing_quartz", "ore.rare_earth",
		"mat.platinum_foil", "mat.iridium_bar", "mat.rare_earth_magnet",
		"mat.tuned_quartz", "mat.shiver_coolant", "mat.ember_charge",
		"exotic.radiation_belt_isotopes",
	};
	public static readonly string[] Tiers = new[] { "player", "chapter", "myth" };
	public static readonly string[] Starts = new[] { "search", "rumour", "effect" };
	public static readonly string[] Anchors = new[] { "start", "previous", "galaxy", "decoy" };
	public static readonly string[] NeedsWords = new[] { "", "inscribed" };

	/// <summary>The variables a note may name.</summary>
	public static readonly string[] Variables = new[] { "dead", "kind", "jumps", "star", "letter", "from", "leg", "legs", "bodies", "region", "keepsake", "solvers", "hunt" };

	/// <summary>The site kinds a hunt may name.</summary>
	public static readonly string[] CacheKinds = new[] { "dead_homeworld", "abandoned_colony", "battle_wrecks", "lone_derelict", "archive_vault", "probe", "debris_ring", "buried_city" };

	/// <summary>The history sites of the hunt's kinds on placeable open space, less those the
	/// dead-before story already places, ordered by id.</summary>
	public static IReadOnlyList<HistorySite> Candidates(Galaxy galaxy, HistoryRecord history, HuntDef def)
	{
		// Build ignores the record it is given. The ConditionalWeakTable ties each pool dictionary
		// to its history record, so the pools go when the record does.
		static Dictionary<string, HistorySite[]> Build(HistoryRecord _) => new(StringComparer.Ordinal);
		var pools = Pools.GetValue(history, Build);
		// Sorting the kinds ordinally lets two hunts that name the same kinds in a different order
		// share one pool.
		var key = string.Join(',', def.Sites.OrderBy(s => s, StringComparer.Ordinal));
		// Every caller for this record shares one dictionary, so the lookup and the fill happen
		// under one lock. The cached array is handed out as is.
		lock (pools)
		{
			if (pools.TryGetValue(key, out var hit)) return hit;
			// Sites the dead-before story already places are left out, so a hunt never targets one
			// of them.
			var story = DeadBefore.Place(history, galaxy).Select(d => d.SiteId).ToHashSet();
			var list = history.Sites
				.Where(s => def.Sites.Contains(KindName(s.Kind)) && Placeable(galaxy, (uint)s.System) && !story.Contains(s.Id))
				.OrderBy(s => s.Id).ToArray();
			return pools[key] = list;
		}
	}

	/// <summary>
	/// Only open space in a region with positive weight qualifies, so the cores, which weigh 0,
	/// never take a hunt.
	/// </summary>
	public static bool Placeable(Galaxy galaxy, uint system)
		=> galaxy.IsOpenSpace(system) && Weight(EncounterRegions.Placement(galaxy, system)) > 0;

	/// <summary>Draws a candidate site within the hunt's hop band from the anchor, widening the band
	/// by three until it opens to every candidate. Null when no candidate qualifies.</summary>
	public static HistorySite? Pick(Galaxy galaxy, HistoryRecord history, HuntDef def, uint? anchor, ulong seed, int not = 0)
	{
		// Returns before any hop table is built when nothing could qualify.
		var cands = Candidates(galaxy, history, def);
		if (cands.Count == 0) return null;
		// Without an anchor there is no hop table, so the band is open from the first pass.
		var hops = anchor is { } a ? galaxy.JumpHops(a) : null;
		for (var widen = 0; ; widen += 3)
		{
			var max = def.Max + widen;
			// The band opens once widen exceeds max(6, 2 × Max). With Max 4 the threshold is 8, so
			// widen runs 0, 3, 6 and then opens at 9.
			var open = hops is null || widen > Math.Max(6, def.Max * 2);
			var ok = cands.Where(s => s.Id != not && (open
				|| (hops![s.System] >= def.Min && hops[s.System] <= max))).ToArray();
			if (ok.Length > 0) return Weighted(galaxy, ok, seed);
			// An open band has already tried every candidate, so widening further cannot find
			// more.
			if (open) return null;                // the anchor reaches nothing else, ever
		}
	}

	/// <summary>A deterministic draw over the placeable deep-frontier and Graveyard systems; null
	/// when there are none.</summary>
	public static uint? PickSystem(Galaxy galaxy, ulong seed)
	{
		// Every system gets weight 1.0, so the draw through SecretSeeds.Index is uniform over the
		// pool.
		var pool = new List<(uint System, double Weight)>();
		foreach (var sys in galaxy.OpenSpace)
		{
			if (!Placeable(galaxy, sys)) continue;
			var r = EncounterRegions.Placement(galaxy, sys);
			// Placeable already drops the cores; this narrows the pool further to deep and
			// Graveyard systems.
			if (r is not (EncounterRegion.Deep or EncounterRegion.Graveyard)) continue;
			pool.Add((sys, 1.0));
		}
		if (pool.Count == 0) return null;
		return pool[SecretSeeds.Index(seed, pool.Count)].System;
	}

	/// <summary>
	/// A uniform draw over every placeable system in any weighted region, or null when there is
	/// none. The result depends on the order of galaxy.OpenSpace.
	/// </summary>
	public static uint? PickAnySystem(Galaxy galaxy, ulong seed)
	{
		var pool = new List<uint>();
		foreach (var sys in galaxy.OpenSpace) if (Placeable(galaxy, sys)) pool.Add(sys);
		if (pool.Count == 0) return null;
		return pool[SecretSeeds.Index(seed, pool.Count)];
	}

	/// <summary>
	/// A roulette draw by region weight. For Near, Middle and Deep sites the weights are 1, 2 and
	/// 3, total 6. Unit(seed) 0.5 gives r = 3, which falls to 2, then 0 (not yet below zero), then
	/// -3, so the Deep site is picked. The caller passes a non-empty list.
	/// </summary>
	static HistorySite Weighted(Galaxy galaxy, HistorySite[] list, ulong seed)
	{
		var total = 0.0;
		foreach (var s in list) total += Weight(EncounterRegions.Placement(galaxy, (uint)s.System));
		var r = SecretSeeds.Unit(seed) * total;
		foreach (var s in list)
		{
			r -= Weight(EncounterRegions.Placement(galaxy, (uint)s.System));
			if (r < 0) return s;
		}
		// Reached only when rounding leaves r at or just above zero after the last subtraction.
		return list[^1];                          // float dust at the far edge only
	}

	// ---- ids ---------------------------------------------------------------

	/// <summary>The per-leg secret id. Tier code zero carries the mission serial so two starts
	/// do not share one.</summary>
	public static string LegSecret(HuntDef def, long serial, int leg)
		=> def.TierCode != 0 ? $"{def.Id}.leg{leg}" : $"{def.Id}.{serial}.leg{leg}";

	/// <summary>The secret id of a find at one site.</summary>
	public static string FindSecret(HuntDef def, int site) => $"{def.Id}.find.{site}";

	// ---- content: what a note reads ------------------------------------

	/// <summary>The note variables for a system: star, initial letter, region and leg counts, the
	/// site's kind when given, and the hop distance from and name of the anchor when given.</summary>
	public static Dictionary<string, string> Facts(Galaxy galaxy, HistorySite site, uint system,
		uint? anchor, int leg, int legs)
	{
		// Invariant culture keeps the numbers in a note the same under every machine locale.
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		var f = new Dictionary<string, string>(StringComparer.Ordinal);
		// A system that cannot be located gives an empty name, and the letter becomes "?".
		var name = galaxy.Locate(system)?.Item1 ?? "";
		// The star comes from the frontier node, then from the system, then defaults to class G.
		var star = galaxy.Frontier.Node(system)?.Star ?? galaxy.Find(system)?.Star ?? StarClass.G;
		f["star"] = StarWord(star);
		f["letter"] = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
		f["region"] = RegionWord(EncounterRegions.Placement(galaxy, system));
		f["leg"] = leg.ToString(inv);
		f["legs"] = legs.ToString(inv);
		// "kind" is set only when a site is given, and "jumps" and "from" only when an anchor is
		// given.
		if (site is not null) f["kind"] = KindWord(site.Kind);
		if (anchor is not null)
		{
			var hops = galaxy.JumpHops(anchor.Value);
			// A negative hop count reads as 0 jumps.
			f["jumps"] = Math.Max(0, hops[(int)system]).ToString(inv);
			f["from"] = galaxy.Locate(anchor.Value)?.Item1 ?? "";
		}
		return f;
	}

	/// <summary>How many planets the system has; zero when it is unknown.</summary>
	public static int Worlds(Galaxy galaxy, uint system)
	{
		// Only bodies of kind Planet count.
		return galaxy.Find(system)?.Bodies.Count(b => b.Kind == BodyKind.Planet) ?? 0;
	}

	/// <summary>
	/// Each line holds one {dead} placeholder, which KeepsakeOf replaces.
	/// </summary>
	public static readonly string[] Keepsakes = new[]
	{
		"a pressed-tin locket with {dead} scratched inside the lid",
		"a child's tooth on a wire, tagged {dead}",
		"a ration card stamped {dead}, never used",
		"a wedding band too small for any hand aboard, engraved {dead}",
		"a recorder that plays {dead} counting, and stops at nine",
		"a folded crew photograph with one face cut out, signed {dead}",
		"a sealed letter addressed to {dead}, still sealed",
		"a pilot's wings, bent double, that belonged to {dead}",
	};

	/// <summary>The prize's contents, drawn from the mission's seed: up to Picks distinct goods, each
	/// amount between its minimum and maximum, to one decimal.</summary>
	public static IReadOnlyList<(string Good, double Qty)> Prize(HuntDef def, ulong seed)
	{
		// A copy, so drawn goods can be removed without touching def.Goods. No good is drawn
		// twice.
		var pool = def.Goods.ToList();
		var list = new List<(string, double)>();
		var rng = new SplitMix(seed);
		// Stops at Picks or when the goods run out, so a hunt with fewer goods than Picks gives
		// fewer lines. Picks of zero or less gives an empty prize.
		for (var n = 0; n < def.Picks && pool.Count > 0; n++)
		{
			var g = pool[(int)(rng.Next() % (ulong)pool.Count)];
			pool.Remove(g);
			// The top 53 bits of the draw, scaled by 2^-53, give a uniform double in [0, 1). With
			// Min 2, Max 5 and f 0.5 the amount is 3.5.
			var f = (rng.Next() >> 11) * (1.0 / (1UL << 53));
			list.Add((g.Good, Math.Round(g.Min + (g.Max - g.Min) * f, 1)));
		}
		return list;
	}

	/// <summary>
	/// The same seed always yields the same keepsake line for a given name.
	/// </summary>
	public static string KeepsakeOf(string dead, ulong seed)
		=> Keepsakes[SecretSeeds.Index(seed, Keepsakes.Length)].Replace("{dead}", dead);
}
