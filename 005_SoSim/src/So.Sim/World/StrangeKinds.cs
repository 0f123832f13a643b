
/*
 * Decides which strange kind, if any, a generated star system belongs to, and supplies the keys,
 * labels and random streams tied to that kind. Of returns None for system 0 and hand-built
 * systems; otherwise Pick checks eligibility, gives a dormant black hole tag priority, applies the
 * forced white-dwarf rule, and then walks Table's weighted candidates with one roll. The roll is
 * seeded only by Salt and the system id. The same system and inputs therefore always get the same
 * kind. Stream gives later builders, such as StrangeFields.Build, their own per-kind generators.
 */
namespace So.Sim.World;

/// <summary>
/// Values are explicit bytes. All lists every value except None, but Id and Signature name only the
/// kinds up to GraveyardDrift and return an empty string for None and the rest.
/// </summary>
public enum StrangeKind : byte
{
	None = 0,
	WideBinary = 1, Trinary = 2, Quad = 3, MixedPair = 4, Circumbinary = 5, GlobularCluster = 6, RemnantCentred = 7,
	GiantNeutronPair = 8, ContactBinary = 9, StarBlackHole = 10,
	Grinder = 11, Cinder = 12, RubbleSea = 13, CometCloud = 14,
	BlackShore = 15, OrphanMoons = 16, SleepingHole = 17, VoidCell = 18, GraveyardDrift = 19,
	OceanPlanet = 20, WaterWorlds = 21, WaterfallPlanet = 22, CoastalIsland = 23, FrozenOcean = 24, PeopleSystem = 25, RefugeeConvoy = 26,
	ImpactCrater = 27, LavaFountain = 28, CidStar = 29, FacFinger = 30, FlareStar = 31, DerelictCluster = 32, ShipGraveyard = 33, Boneyard = 34, DarkDrift = 35,
}

public static partial class StrangeKinds
{
	/// <summary>
	/// Base seed for Pick's roll and for Stream. Stream xors the kind into the top byte, so kind
	/// None with purpose 0 gives exactly Pick's seed.
	/// </summary>
	private const ulong Salt = 0x5354_5241_4E47_4538;

	public const double BelowSecurity = 0.7;
	/// <summary>
	/// Table's dangerSec cut: only below this security do the damaging and rubble kinds join the
	/// candidates.
	/// </summary>
	public const double DamageBelowSecurity = 0.55;
	/// <summary>
	/// Raw weights that Table hands to Pick's cumulative walk; each "OfX" name is the weight used
	/// under that star class or archetype, before the theme and rim multipliers.
	/// </summary>
	public const double WideBinaryRate = 0.058;
	public const double QuadOfCrowdedSky = 0.05;
	public const double QuadOfTwinSuns = 0.012;
	public const double CircumbinaryOfTwinSuns = 0.35;
	public const double TrinaryOfTwinSuns = 0.08;
	public const double GlobularRate = 0.009;
	public const double MixedOfWhiteDwarf = 0.11;
	public const double RemnantOfWhiteDwarf = 0.4;
	public const double RemnantOfNeutronStar = 0.6;
	public const double GiantPairOfGiant = 0.17;
	public const double ContactRate = 0.021;
	public const double StarBlackHoleRate = 0.0024;
	public const double GrinderRate = 0.021;
	public const double CinderRate = 0.012;
	public const double RubbleSeaRate = 0.014;
	public const double CometCloudOfScatter = 0.4;
	public const double GraveyardOfBrownDwarf = 0.08;
	public const double GraveyardOfWhiteDwarf = 0.05;
	public const double GraveyardOfDeepM = 0.003;
	public const double BlackShoreOfStarless = 0.48;
	public const double OrphanMoonsOfStarless = 0.12;
	public const double SleepingHoleOfStarless = 0.08;
	public const double VoidCellOfStarless = 0.32;

	public static readonly IReadOnlyList<StrangeKind> All = [.. Enum.GetValues<StrangeKind>().Where(k => k != StrangeKind.None)];

	private static readonly string[] BlackHoleTags = ["micro_black_hole", "the_undertow", "accreting_black_hole"];

	private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
	{
		"Clockface", "Coldstore", "Metronome", "Rounding Error", "Zipper", "Splitrock", "Tidepool", "[sour·sealed·silent]", "Lees", "Bonfire",
	};

	/// <summary>
	/// Snake-case key per kind; the default arm gives an empty string.
	/// </summary>
	public static string Id(StrangeKind k) => k switch
	{
		StrangeKind.WideBinary => "wide_binary",
		StrangeKind.Trinary => "trinary",
		StrangeKind.Quad => "quad",
		StrangeKind.MixedPair => "mixed_pair",
		StrangeKind.Circumbinary => "circumbinary",
		StrangeKind.GlobularCluster => "globular_cluster",
		StrangeKind.RemnantCentred => "remnant_centred",
		StrangeKind.GiantNeutronPair => "giant_neutron_pair",
		StrangeKind.ContactBinary => "contact_binary",
		StrangeKind.StarBlackHole => "star_black_hole",
		StrangeKind.Grinder => "grinder",
		StrangeKind.Cinder => "cinder",
		StrangeKind.RubbleSea => "rubble_sea",
		StrangeKind.CometCloud => "comet_cloud",
		StrangeKind.BlackShore => "black_shore",
		StrangeKind.OrphanMoons => "orphan_moons",
		StrangeKind.SleepingHole => "sleeping_hole",
		StrangeKind.VoidCell => "void_cell",
		StrangeKind.GraveyardDrift => "graveyard_drift",
		_ => "",
	};

	/// <summary>One honest noun per kind, shown at dock, on arrival and as the tooltip prefix.</summary>
	public static string Signature(StrangeKind k) => k switch
	{
		StrangeKind.WideBinary => "far sun",
		StrangeKind.Trinary => "three suns",
		StrangeKind.Quad => "four suns",
		StrangeKind.MixedPair => "dead sun and live sun",
		StrangeKind.Circumbinary => "worlds round a pair",
		StrangeKind.GlobularCluster => "star knot",
		StrangeKind.RemnantCentred => "the survivors",
		StrangeKind.GiantNeutronPair => "devouring pair",
		StrangeKind.ContactBinary => "bridge of fire",
		StrangeKind.StarBlackHole => "the leech",
		StrangeKind.Grinder => "the grinder",
		StrangeKind.Cinder => "cinder system",
		StrangeKind.RubbleSea => "rubble sea",
		StrangeKind.CometCloud => "the long fall",
		StrangeKind.BlackShore => "the black shore",
		StrangeKind.OrphanMoons => "the strays",
		StrangeKind.SleepingHole => "the sleeping hole",
		StrangeKind.VoidCell => "the nothing",
		StrangeKind.GraveyardDrift => "the quiet fleet",
		_ => "",
	};

	/// <summary>Hazard kinds that can damage.</summary>
	public static bool IsDamaging(StrangeKind k) => k is StrangeKind.GiantNeutronPair or StrangeKind.ContactBinary or StrangeKind.StarBlackHole
		or StrangeKind.Grinder or StrangeKind.Cinder;

	/// <summary>Secondary-site kinds: the one extra body, which may be read out.</summary>
	public static bool HasFarSite(StrangeKind k) => k is StrangeKind.WideBinary or StrangeKind.Trinary or StrangeKind.Quad;

	/// <summary>The pure forecaster.</summary>
	public static StrangeKind Of(StarSystem s) => s.Id == 0 || s.HandBuilt ? StrangeKind.None
		: Pick(s.Id, s.Name, s.Star, s.Archetype, s.Phenomena, s.Security);

	/// <summary>The legal predicate shared by Pick.</summary>
	public static bool Eligible(StarSystem s) => s.Id != 0 && !s.HandBuilt
		&& Eligible(s.Name, s.Star, s.Archetype, s.Phenomena, s.Security);

	public static StrangeKind Pick(uint id, string name, StarClass star, Archetype archetype,
		IReadOnlyCollection<string> tags, double security)
	{
		// Eligibility comes first, so neither a tag nor the forced rule can give a kind to an
		// ineligible system.
		if (!Eligible(name, star, archetype, tags, security)) return StrangeKind.None;
		// A dormant hole belongs to no other table.
		if (tags.Contains("dormant_black_hole")) return star == StarClass.Starless ? StrangeKind.SleepingHole : StrangeKind.StarBlackHole;
		// Forced yields only MixedPair; when it does, Table would return an empty list anyway, so
		// the roll is skipped.
		if (Forced(star, archetype, tags) is var f && f != StrangeKind.None) return f;
		// Seeded by Salt and id alone, so each system's roll is fixed; editing weights, tags or
		// multipliers changes which kind that same roll lands on.
		double roll = new SplitMix(SplitMix.Mix(Salt, id, 0)).NextDouble();
		double acc = 0;
		string? theme = RegionTag.ThemeOf(id);
		// Systems at rim depth 800 or more get every weight scaled by 1.5; a missing depth leaves
		// the factor at 1.
		double rim = RegionTag.RimDepthOf(id) is { } rd && rd >= 800 ? 1.5 : 1;
		// Cumulative walk: a starless system with multipliers of 1 has thresholds 0.48, 0.60, 0.68
		// and 1.00, so a roll of 0.65 gives SleepingHole. Earlier entries claim the lower rolls,
		// and a roll at or past the final total falls through to None.
		foreach (var (k, w) in Table(star, archetype, tags, security))
		{
			acc += w * PlanSketch.StrangeMul(theme, k) * rim;
			if (roll < acc) return k;
		}
		return StrangeKind.None;
	}

	/// <summary>A white dwarf under a partner sky or with a recurrent nova is always a Mixed Pair.</summary>
	private static StrangeKind Forced(StarClass star, Archetype archetype, IReadOnlyCollection<string> tags)
	{
		if (star == StarClass.WhiteDwarf && (archetype is Archetype.TwinSuns or Archetype.CrowdedSky
			|| tags.Contains("recurrent_nova")))
			return StrangeKind.MixedPair;
		return StrangeKind.None;
	}

	/// <summary>Candidate weights given the sky above.</summary>
	public static IReadOnlyList<(StrangeKind k, double w)> Table(StarClass star, Archetype archetype,
		IReadOnlyCollection<string> tags, double security)
	{
		// tw and cr cannot both be true; second marks any partner-star sky, and thin marks Passage
		// or Hub systems, which lose most candidates below.
		bool tw = archetype is Archetype.TwinSuns, cr = archetype is Archetype.CrowdedSky;
		bool second = tw || cr;
		bool thin = archetype is Archetype.Passage or Archetype.Hub;
		bool dangerSec = security < DamageBelowSecurity;
		// Depends on StarClass ordering; only read after the branches for Starless, BrownDwarf,
		// WhiteDwarf, NeutronStar and Giant have been ruled out.
		bool companion = star <= StarClass.M;
		var t = new List<( StrangeKind, double)>(4);
		// Empty when Forced applies, so Table agrees with Pick for forced white dwarfs.
		if (Forced(star, archetype, tags) != StrangeKind.None) return t;
		if (star == StarClass.Starless)
		{
			t.Add((StrangeKind.BlackShore, BlackShoreOfStarless));
			t.Add((StrangeKind.OrphanMoons, OrphanMoonsOfStarless));
			t.Add((StrangeKind.SleepingHole, SleepingHoleOfStarless));
			t.Add((StrangeKind.VoidCell, VoidCellOfStarless));
		}
		else if (star == StarClass.BrownDwarf)
		{
			if (!thin) t.Add((StrangeKind.GraveyardDrift, GraveyardOfBrownDwarf));
		}
		else if (star == StarClass.WhiteDwarf)
		{
			t.Add((StrangeKind.MixedPair, MixedOfWhiteDwarf));
			t.Add((StrangeKind.RemnantCentred, RemnantOfWhiteDwarf));
			if (!thin) t.Add((StrangeKind.GraveyardDrift, GraveyardOfWhiteDwarf));
		}
		else if (star == StarClass.NeutronStar)
		{
			// A neutron star under a partner sky or carrying any of these tags gets no candidate
			// at all.
			if (!second && !tags.Contains("pulsar") && !tags.Contains("magnetar")
				&& !tags.Contains("microquasar") && !tags.Contains("black_widow"))
				t.Add((StrangeKind.RemnantCentred, RemnantOfNeutronStar));
		}
		else if (star == StarClass.Giant)
		{
			// GiantNeutronPair is offered only in dangerous systems with a single-star sky.
			if (!second && dangerSec) t.Add((StrangeKind.GiantNeutronPair, GiantPairOfGiant));
		}
		else if (companion)
		{
			if (cr)
			{
				// With multipliers of 1, a roll below 0.05 gives Quad, and one below 1.0 gives
				// Trinary.
				if (!thin) { t.Add((StrangeKind.Quad, QuadOfCrowdedSky)); t.Add((StrangeKind.Trinary, 0.95)); }
			}
			else if (tw)
			{
				// An eclipsing binary loses only Circumbinary; it can still roll Quad or Trinary.
				if (!tags.Contains("eclipsing_binary")) t.Add((StrangeKind.Circumbinary, CircumbinaryOfTwinSuns));
				if (!thin) { t.Add((StrangeKind.Quad, QuadOfTwinSuns)); t.Add((StrangeKind.Trinary, TrinaryOfTwinSuns)); }
			}
			else
			{
				if (!thin) t.Add((StrangeKind.WideBinary, WideBinaryRate));
				if (!thin && star is StarClass.K or StarClass.M) t.Add((StrangeKind.GlobularCluster, GlobularRate));
				// ContactBinary needs both danger security and a star from A through K by
				// StarClass ordering.
				if (dangerSec && star is >= StarClass.A and <= StarClass.K) t.Add((StrangeKind.ContactBinary, ContactRate));
				if (dangerSec) t.Add((StrangeKind.StarBlackHole, StarBlackHoleRate));
				if (!thin && dangerSec)
				{
					t.Add((StrangeKind.Grinder, GrinderRate)); t.Add((StrangeKind.Cinder, CinderRate)); t.Add((StrangeKind.RubbleSea, RubbleSeaRate));
					if (star == StarClass.M) t.Add((StrangeKind.GraveyardDrift, GraveyardOfDeepM));
				}
				// CometCloud is added last, so it only catches rolls above the sum of every
				// earlier entry.
				if (!thin && archetype == Archetype.Scatter) t.Add((StrangeKind.CometCloud, CometCloudOfScatter));
			}
		}
		return t;
	}

	/// <summary>
	/// Per-kind generator for builders: the kind sits in the seed's top byte and purpose separates
	/// uses; StrangeFields.Build passes 241. Draws for one purpose therefore never shift another
	/// purpose's sequence.
	/// </summary>
	internal static SplitMix Stream(uint id, StrangeKind kind, ulong purpose) =>
		new SplitMix(SplitMix.Mix(Salt ^ ((ulong)kind << 56), id, purpose));
}
