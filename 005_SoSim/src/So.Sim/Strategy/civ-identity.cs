/*
 * Assigns each civilization its stage, faction book and five-weight personality from its lineage,
 * culture and history. Most lookups first walk to the civ's root, so offshoots inherit from their
 * ancestor while a breakaway stands as its own root. Fill sets only missing values for every civ
 * and computes war counts at most once for all of them. Birth does the same for a civ created
 * mid-run, but always overwrites its faction and personality. Register then hands live faction
 * books to Factions, retires books held only by dead civs, and attaches member blocs to pirate
 * offshoots.
 */
using So.Sim.History;
using So.Sim.Social;
using So.Sim.Strategy;

namespace So.Sim.Strategy;

public static class CivIdentity
{
	public const int Full = 10, GeneratedStage = 9;
	public const double AggressionFight = 0.05, PirateFight = 0.3, BreakawayFight = 0.2, BreakawayExpand = 0.1;

	/// <summary>
	/// Offsets to each weight, summed from several sources; Make adds each to 1 and clamps the
	/// result.
	/// </summary>
	private readonly record struct Lean(double Expand = 0, double Build = 0, double Explore = 0, double Fight = 0, double Trade = 0)
	{
		public static Lean operator +(Lean a, Lean b) =>
			new(a.Expand + b.Expand, a.Build + b.Build, a.Explore + b.Explore, a.Fight + b.Fight, a.Trade + b.Trade);
	}

	/// <summary>
	/// Unknown temperament or society names add nothing, since GetValueOrDefault yields a Lean of
	/// zeros.
	/// </summary>
	private static readonly Dictionary<string, Lean> Temperaments = new(StringComparer.Ordinal)
	{
		["wary"] = new(0.0, 0.2, -0.1, -0.2), ["bold"] = new(0.2, Fight: 0.2),
		["patient"] = new(-0.1, 0.3), ["proud"] = new(0.1, Fight: 0.2, Trade: -0.1),
		["curious"] = new(Explore: 0.4, Trade: 0.1), ["stoic"] = new(0, 0.2, 0, 0.1),
		["merry"] = new(Fight: -0.2, Trade: 0.3), ["grave"] = new(0, 0.1, 0, 0.1, -0.1)
	};

	private static readonly Dictionary<string, Lean> Societies = new(StringComparer.Ordinal)
	{
		["clan councils"] = new(Fight: 0.1), ["a merchant republic"] = new(Trade: 0.2),
		["a hive of castes"] = new(0.1, 0.2), ["an elected monarchy"] = new(0.1, Fight: 0.1),
		["village assemblies"] = new(0, 0.1, 0, -0.1), ["guild federations"] = new(0, 0.2, Trade: 0.1),
		["a priestly bureaucracy"] = new(0, 0.1, -0.1), ["itinerant bands"] = new(0, -0.2, 0.3)
	};

	/// <summary>
	/// Set personalities for whole books; PersonalityOf hands out a new copy of these values rather
	/// than the stored instance.
	/// </summary>
	private static readonly Dictionary<string, CivPersonality> Fixed = new(StringComparer.Ordinal)
	{
		["sol"] = new() { Expand = 1.2, Build = 1.1, Explore = 1.1, Fight = 1, Trade = 1.2 },
		["ai"] = new() { Expand = 1, Build = 1.6, Explore = 1.1, Fight = 1, Trade = 0.8 },
		["organic"] = new() { Expand = 1.5, Build = 0.9, Explore = 1, Fight = 1.1, Trade = 1.4 },
		["league"] = new() { Expand = 1, Build = 1.1, Explore = 1, Fight = 0.8, Trade = 1.4 },
		["tithers"] = new() { Expand = 0.9, Build = 0.7, Explore = 0.9, Fight = 1.5, Trade = 1.2 },
		["hush"] = new() { Expand = 0.8, Build = 0.8, Explore = 1, Fight = 1.2, Trade = 1.5 },
		["glints"] = new() { Expand = 0.9, Build = 0.7, Explore = 1.1, Fight = 1.6, Trade = 1 }
	};

	public static Civ Root(Civ c, IReadOnlyList<Civ> civs)
	{
		// Follows parent links and stops at a breakaway, at an out-of-range parent, or after 32
		// hops, so a parent cycle cannot loop forever.
		for (var s = 0; c.Kind != CivKind.Breakaway && c.Parent >= 0 && c.Parent < civs.Count && s++ < 32; c = civs[c.Parent]) { }
		return c;
	}

	public static int StageWithoutHistory(Civ c, IReadOnlyList<Civ> civs)
	{
		// A breakaway takes its parent's current stage, or GeneratedStage if the parent index is
		// out of range.
		if (c.Kind == CivKind.Breakaway) return c.Parent >= 0 && c.Parent < civs.Count ? civs[c.Parent].Stage : GeneratedStage;
		var r = Root(c, civs);
		// Zero means the stage must come from history; that only happens for a non-major,
		// non-pirate, non-league root with a positive species id.
		return r.Kind is CivKind.Major or CivKind.Pirate || r.Style == "league" ? Full : r.SpeciesId <= 0 ? GeneratedStage : 0;
	}

	public static int StageOf(Civ c, IReadOnlyList<Civ> civs, HistoryRecord? history)
	{
		var s = StageWithoutHistory(c, civs);
		if (s > 0) return s;
		var r = Root(c, civs);
		// The species stage is clamped to 7..9, so a recorded stage of 4 becomes 7; with no
		// history or species record the result is GeneratedStage.
		return r.SpeciesId > 0 && history?.SpeciesOf(r.SpeciesId) is { } sp ? Math.Clamp((int)sp.Stage, 7, GeneratedStage) : GeneratedStage;
	}

	public static string BookOf(Civ c, IReadOnlyList<Civ> civs)
	{
		var r = Root(c, civs);
		// Tither pirates share one book, pirate-power roots whose hull family matches their style
		// use the power's book, and other pirates get their own id.
		if (r.Kind == CivKind.Pirate)
			if (r.Style == "tither") return "tithers";
			else if (r.PiratePower && PowerOf(r, civs) is { } p && p.HullFamily == r.Style) return p.Book;
			else return Factions.CivId(c.Id);
		// Breakaway roots, and roots matching none of these cases, fall through to a book of their
		// own.
		if (r.Kind != CivKind.Breakaway)
			if (r.SpeciesId > 0) return Factions.MinorPowerId(r.SpeciesId);
			else if (r.Kind == CivKind.Major) return r.Species is "ai" or "organic" ? r.Species : "sol";
			else if (r.Style == "league") return "league";
			else if (r.Style == "tither") return "tithers";
		return Factions.CivId(c.Id);
	}

	public static PiratePower? PowerOf(Civ pirate, IReadOnlyList<Civ> civs)
	{
		var o = pirate.OffshootOf >= 0 && pirate.OffshootOf < civs.Count ? civs[pirate.OffshootOf] : null;
		// Only offshoots of a major civ have a power, with humans mapped to the "sol" origin.
		return o is { Kind: CivKind.Major } ? PiratePowers.OfOrigin(o.Species == "human" ? "sol" : o.Species) : null;
	}

	public static bool IsCivBook(string book) => Factions.IsMinorPower(book) || Factions.IsCiv(book);

	/// <summary>
	/// The first matching phrase wins, so the order of checks matters; a trait with no match adds
	/// nothing.
	/// </summary>
	private static Lean TraitLean(string trait) => trait.Contains("volume builder", StringComparison.Ordinal) ? new Lean(0.1, 0.2)
		: trait.Contains("precision", StringComparison.Ordinal) ? new Lean(Build: 0.1)
		: trait.Contains("heavy armour", StringComparison.Ordinal) ? new Lean(Fight: 0.1)
		: trait.Contains("big holds", StringComparison.Ordinal) ? new Lean(Trade: 0.2)
		: trait.Contains("strong sensors", StringComparison.Ordinal) ? new Lean(Explore: 0.2)
		: trait.Contains("speed", StringComparison.Ordinal) ? new Lean(0, 0, 0.1, 0.1)
		: trait.Contains("energy-rich", StringComparison.Ordinal) ? new Lean(Build: 0.1)
		: trait.Contains("regenerating", StringComparison.Ordinal) ? new Lean(Expand: 0.1)
		: trait.Contains("builds smaller", StringComparison.Ordinal) ? new Lean(Explore: 0.1) : default;

	public static CivPersonality FromCulture(string temperament, string society, string trait, int wars, bool pirate)
	{
		var l = Temperaments.GetValueOrDefault(temperament) + Societies.GetValueOrDefault(society) + TraitLean(trait);
		// Base aggression by temperament defaults to 2, gains 1 for three or more wars and 1 for
		// pirates, and is capped at 5.
		var baseAggression = Math.Min(5, ShipDesignLibrary.File.AggressionBase.GetValueOrDefault(temperament, 2) + (wars >= 3 ? 1 : 0) + (pirate ? 1 : 0));
		// Fight gains 0.05 per aggression point above 2, plus 0.3 for pirates; a pirate whose base
		// is 2 and that has 3 wars reaches 4, which gives 0.1 + 0.3 = 0.4 extra Fight.
		return Make(l + new Lean(Fight: AggressionFight * (baseAggression - 2) + (pirate ? PirateFight : 0.0)));
	}

	private static CivPersonality Make(Lean l) => new()
	{ Expand = W(1 + l.Expand), Build = W(1 + l.Build), Explore = W(1 + l.Explore), Fight = W(1 + l.Fight), Trade = W(1 + l.Trade) };

	/// <summary>
	/// Keeps each weight within 0..2, rounded to two decimals.
	/// </summary>
	private static double W(double v) => Math.Round(Math.Clamp(v, 0, 2), 2, MidpointRounding.AwayFromZero);

	public static CivPersonality PersonalityOf(Civ c, IReadOnlyList<Civ> civs, HistoryRecord? history, ulong seed,
		IReadOnlyDictionary<int, int>? wars = null)
	{
		if (c.Kind == CivKind.Breakaway && c.Parent >= 0 && c.Parent < civs.Count)
		{
			// The parent's stored personality is used if present, otherwise it is computed
			// recursively; the breakaway then gets +0.1 Expand and +0.2 Fight.
			var p = civs[c.Parent].Personality ?? PersonalityOf(civs[c.Parent], civs, history, seed, wars);
			return new() { Expand = W(p.Expand + BreakawayExpand), Build = p.Build,
				Explore = p.Explore, Fight = W(p.Fight + BreakawayFight), Trade = p.Trade };
		}
		var b = BookOf(c, civs);
		if (Fixed.TryGetValue(b, out var f)) return new() { Expand = f.Expand, Build = f.Build, Explore = f.Explore, Fight = f.Fight, Trade = f.Trade };
		// A pirate split from a non-pirate civ inherits that civ's weights with 0.2 less Build and
		// 0.3 more Fight.
		if (c is { Kind: CivKind.Pirate, OffshootOf: >= 0 and var o } && o < civs.Count && civs[o].Kind != CivKind.Pirate)
		{
			var p = civs[o].Personality ?? PersonalityOf(civs[o], civs, history, seed, wars);
			return new() { Expand = p.Expand, Build = W(p.Build - 0.2), Explore = p.Explore, Fight = W(p.Fight + PirateFight), Trade = p.Trade };
		}
		var r = Root(c, civs);
		var pirate = r.Kind == CivKind.Pirate;
		// Species with a history record get their culture-based personality, using the war count
		// stored under the species id.
		if (r.SpeciesId > 0 && history?.SpeciesOf(r.SpeciesId) is { } s)
			return FromCulture(s.Temperament, s.Society, s.Dna.Trait,
				wars is not null ? wars.GetValueOrDefault(s.Id) : 0, pirate);
		var t = CultureLibrary.Temperaments;
		var soc = CultureLibrary.Societies;
		// Otherwise the culture is picked deterministically from the seed and root id: the
		// temperament from h modulo the list size, and the society from h/8 modulo its list size.
		var h = SplitMix.Mix(seed, (ulong)r.Id, 0xC1FE2A1ul);
		return FromCulture(t[(int)(h % (ulong)t.Count)], soc[(int)(h / 8 % (ulong)soc.Count)], "", 0, pirate);
	}

	public static IReadOnlyDictionary<int, int> WarCounts(HistoryRecord? history)
	{
		var n = new Dictionary<int, int>();
		if (history is null) return n;
		// Each war counts once for each side with a non-negative id.
		foreach (var e in history.Events) if (e.Kind == EventKind.War) { if (e.A >= 0) n[e.A] = n.GetValueOrDefault(e.A) + 1; if (e.B >= 0) n[e.B] = n.GetValueOrDefault(e.B) + 1; }
		return n;
	}

	public static void Fill(StrategicSim sim, HistoryRecord history)
	{
		// War counts are computed lazily, the first time a civ still lacks a personality.
		IReadOnlyDictionary<int, int>? wars = null;
		foreach (var c in sim.Civs)
		{
			if (c.Stage == 0) c.Stage = StageOf(c, sim.Civs, history);
			if (c.Faction.Length == 0) c.Faction = BookOf(c, sim.Civs);
			c.Personality ??= PersonalityOf(c, sim.Civs, history, sim.State.Seed, wars ??= WarCounts(history));
		}
	}

	/// <summary>Stage/faction/profile for a civ generated mid-run.</summary>
	public static void Birth(StrategicSim sim, Civ c)
	{
		if (c.Stage == 0) c.Stage = StageOf(c, sim.Civs, sim.History);
		c.Faction = BookOf(c, sim.Civs);
		// War counts are only computed for civs with a species.
		c.Personality = PersonalityOf(c, sim.Civs, sim.History, sim.State.Seed, c.SpeciesId > 0 && sim.History is { } h ? WarCounts(h) : null);
	}

	public static IReadOnlyList<string> Register(IReadOnlyList<Civ> civs, HistoryRecord? history)
	{
		var n = new Dictionary<string, Civ>(StringComparer.Ordinal);
		// The first live civ holding a book becomes its representative.
		foreach (var c in civs) if (c.Alive && IsCivBook(c.Faction)) n.TryAdd(c.Faction, c);
		// Books whose every holder is dead are retired.
		foreach (var c in civs) if (!c.Alive && IsCivBook(c.Faction) && !n.ContainsKey(c.Faction)) Factions.Retire(c.Faction);
		Dictionary<int, List<string>>? blocs = null;
		foreach (var (book, c) in n)
		{
			var r = Root(c, civs);
			// Breakaways never take the species nickname, so they register under their own name.
			var s = r.SpeciesId > 0 && c.Kind != CivKind.Breakaway ? history?.SpeciesOf(r.SpeciesId) : null;
			// Pirate offshoots list the books in their origin civ's bloc; the bloc table is built
			// once, on first need.
			var members = r.Kind == CivKind.Pirate && r.OffshootOf >= 0 && r.OffshootOf < civs.Count
				? ((blocs ??= Blocs(civs)).TryGetValue(r.OffshootOf, out var m) ? m.ToArray() : []) : null;
			Factions.RegisterCiv(book, s?.Nickname is { Length: > 0 } ? s.Nickname : c.Name, c.Name,
				Factions.IsMinorPower(book) ? FactionKind.MinorPower : r.Kind == CivKind.Pirate ? FactionKind.Pirate : FactionKind.Civ, members);
		}
		return [.. n.Keys.Order(StringComparer.Ordinal)];
	}

	/// <summary>
	/// Maps each live non-pirate civ id to a sorted, distinct list of books: its own and those of
	/// civs aligned with it.
	/// </summary>
	private static Dictionary<int, List<string>> Blocs(IReadOnlyList<Civ> civs)
	{
		var m = new Dictionary<int, List<string>>();
		void Add(int people, string book)
		{
			if (book.Length == 0) return;
			if (!m.TryGetValue(people, out var l)) m[people] = l = [];
			if (!l.Contains(book)) { l.Add(book); l.Sort(StringComparer.Ordinal); }
		}
		foreach (var c in civs) if (c.Alive && c.Kind != CivKind.Pirate)
		{
			Add(c.Id, c.Faction);
			if (c.AlignedWith >= 0) Add(c.AlignedWith, c.Faction);
		}
		return m;
	}
}
