using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using So.Sim.Fitting;
using So.Catalog;

namespace So.Sim.Skills;

/// <summary>
/// The skill tree, the curve, and what a level is worth at a tier.
/// </summary>
public sealed class SkillCatalog
{
	public static readonly CatalogPart<SkillCatalog> Part = new("skills", s => Load(s.Files.Text("skills.json")));

	public IReadOnlyList<SkillTree> Trees { get; }
	public IReadOnlyList<SkillDef> Skills { get; }
	public SkillCurve Curve { get; }
	public IReadOnlyDictionary<string, int> HullTiers { get; }
	public IReadOnlyList<int> OreTiers { get; }
	public IReadOnlyDictionary<string, double> Caps { get; }
	private readonly Dictionary<string, SkillDef> _byId;
	private readonly Dictionary<string, List<SkillDef>> _unlocks;
	private HashSet<string>? _classes;
	public const int RefundTier = 99;

	private SkillCatalog(
		IReadOnlyList<SkillTree> trees, IReadOnlyList<SkillDef> skills,
		SkillCurve curve, IReadOnlyDictionary<string, int> hullTiers,
		IReadOnlyList<int> oreTiers, IReadOnlyDictionary<string, double> caps)
	{
		Trees = trees;
		Skills = skills;
		Curve = curve;
		HullTiers = hullTiers;
		OreTiers = oreTiers;
		Caps = caps;
		_byId = skills.ToDictionary(s => s.Id, StringComparer.Ordinal);
		_unlocks = skills.ToDictionary(s => s.Id, _ => new List<SkillDef>(), StringComparer.Ordinal);
		// The Contains check lists a skill once, even when it names the same id in several
		// requirements or alternatives.
		foreach (var skill in skills)
			foreach (var need in skill.Needs)
				foreach (var (id, _) in need.AnyOf)
					if (!_unlocks[id].Contains(skill)) _unlocks[id].Add(skill);
	}

	/// <summary>The catalog of the catalog set in force.</summary>
	public static SkillCatalog Default => CatalogSet.Current.Get(Part);

	public SkillDef? Find(string id) => _byId.GetValueOrDefault(id);

	// Every class a cell's rank can key — the catalog's vocabulary, so every
	// reader asks it the same question instead of keeping its own list.
	public IReadOnlySet<string> Classes => _classes ??= Skills.Select(s => s.Class).Where(k => k.Length > 0).ToHashSet(StringComparer.Ordinal);

	// What a rank of one cell pays for one effect. Zero means the cell is not
	// there, not ranked, or has no such effect.
	public int CountAt(string skillId, string stat, int rank)
	{
		// Ranks past MaxRank pay as MaxRank. Rounding is away from zero, so 2.5 pays 3.
		if (rank <= 0 || Find(skillId) is not { } skill) return 0;
		foreach (var effect in skill.Effects)
			if (effect.Stat == stat)
				return (int)Math.Round(effect.At(Math.Min(rank, skill.MaxRank)), MidpointRounding.AwayFromZero);
		return 0;
	}

	public IEnumerable<SkillDef> InTree(string tree) => Skills.Where(s => s.Tree == tree);
	public IReadOnlyList<SkillDef> Unlocks(string id) =>
		_unlocks.TryGetValue(id, out var list) ? list : [];

	/// <summary>
	/// What reaching a rank costs, in the experience the character earns — each
	/// step growing from the last.
	/// </summary>
	public long Cost(SkillDef skill, int rank)
	{
		// With the default curve, a depth-2 cell at rank 3 costs 1000 × 6 × 1.6 × 1.6 = 15360. A
		// depth-1 cell at rank 6 costs 1000 × 1.6⁴ × (1.6 × 2.5) = 26214 once rounded.
		var curve = Curve;
		var step = curve.Base;
		// Depth 0 costs the same as depth 1.
		for (int depth = 1; depth < Math.Max(1, skill.Depth); depth++)
			step *= curve.DepthGrowth;
		// A rank class changes where it costs more: "veteran" ranks grow at the
		// veteran rate past the curve's high-rank point, "deep" ranks at the deep
		// rate from the skill's tail. Any cell that names no class grows as the
		// curve says.
		var above = skill.IsVeteran ? curve.VeteranGrowth
			: curve.RankGrowth * curve.HighRankGrowth;
		var steepFrom = skill.IsDeep ? skill.TailFrom : 0;
		// The deep rate is tested before the high-rank point, so for a deep cell it wins from
		// TailFrom on. A TailFrom of zero or less turns it off.
		for (int reached = 1; reached < rank; reached++)
			step *= steepFrom > 0 && reached + 1 >= steepFrom ? curve.DeepGrowth
				: reached + 1 >= curve.HighRankFrom ? above : curve.RankGrowth;
		return (long)Math.Round(step * skill.Factor, MidpointRounding.AwayFromZero);
	}

	public long CostBetween(SkillDef skill, int from, int to)
	{
		long total = 0;
		// A negative from counts as 0, and to ≤ from costs nothing. The sum runs over Cost for
		// ranks from + 1 to to.
		for (int rank = Math.Max(from, 0) + 1; rank <= to; rank++) total += Cost(skill, rank);
		return total;
	}

	public double RatePerHour(int tier)
	{
		double rate = Curve.RateBase;
		// A tier of zero or below returns RateBase. With the defaults, tier 2 gives 1500 × 1.75² =
		// 4593.75.
		for (int step = 0; step < tier; step++) rate *= Curve.RateGrowth;
		return rate;
	}

	/// <summary>A hull's tier, by its family's root — every variant trains what its root does.</summary>
	public int HullTier(string hullId) =>
		HullTiers.TryGetValue(WornHulls.RootId(hullId), out var tier) ? tier : Hulls.Find(hullId)?.Tier ?? 0;

	/// <summary>
	/// An ore outside the list has tier 0.
	/// </summary>
	public int OreTier(int ore) =>
		ore >= 0 && ore < OreTiers.Count ? OreTiers[ore] : 0;

	/// <summary>
	/// What one tonne is worth at a tier: the tier's hourly rate over the mining
	/// reference rate.
	/// </summary>
	public double MiningXpPerTonne(int tier) =>
		RatePerHour(tier) / Curve.MiningReferenceTonnesPerHour[Math.Clamp(tier, 0, Curve.MiningReferenceTonnesPerHour.Count - 1)];

	/// <summary>
	/// A salvaged tonne at a tier — the tier's hourly rate over the salvage
	/// reference rate, or nothing where no reference rates are given.
	/// </summary>
	public double SalvageXpPerTonne(int tier)
	{
		var reference = Curve.SalvageReferenceTonnesPerHour;
		if (reference.Count == 0) return 0;
		return RatePerHour(tier) / reference[Math.Clamp(tier, 0, reference.Count - 1)];
	}

	/// <summary>
	/// How much of a rank counts, at a tier — a rank deeper than the tier counts
	/// for a fraction per tier it stands above. Exact, not rounded.
	/// </summary>
	public double Weight(SkillDef skill, int rank, int tier)
	{
		// The depth it is counted at grows past the third rank, up to the curve's cap.
		int counted = Math.Min(Curve.RankDepthCap, skill.Depth + Math.Max(0, rank - 3));
		// A depth-2 cell at rank 5 counts at depth 4, so at tier 1 it gets 0.2 × 0.2 = 0.04.
		// Whenever tier + 1 reaches the counted depth, the weight stays 1.
		double w = 1.0;
		// One factor per step between the tier and the counted depth.
		for (int gap = tier + 1; gap < counted; gap++) w *= Curve.LowLevelPenalty;
		return w;
	}

	public static SkillCatalog LoadEmbedded() => Load(CatalogSet.Current.Files.Text("skills.json"));

	public static SkillCatalog Load(string json)
	{
		// Null comes back only for a literal JSON null.
		var file = JsonSerializer.Deserialize<FileModel>(json, Options)
			?? throw new FormatException("Empty skill file.");
		var trees = file.Trees.Select(t => new SkillTree(t.Id, t.Name)).ToArray();
		var treeIds = trees.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
		if (treeIds.Count != trees.Length) throw new FormatException("Duplicate tree id.");
		var skills = new List<SkillDef>();
		foreach (var s in file.Skills)
		{
			// The tree is the text before the first dot, and it must be a declared tree.
			int dot = s.Id.IndexOf('.');
			var tree = dot > 0 ? s.Id[..dot] : "";
			if (!treeIds.Contains(tree)) throw new FormatException($"Skill {s.Id}: unknown tree '{tree}'.");
			if (s.Depth < 0 || s.Factor <= 0) throw new FormatException($"Skill {s.Id}: bad depth or factor.");
			int maxRank = s.MaxRank ?? DefaultMaxRank;
			if (maxRank < 1) throw new FormatException($"Skill {s.Id}: bad maxRank.");
			// A granted cell is the whole thing — there is nothing to learn before
			// it (../../docs/skills.md, grants).
			if (s.Depth == 0 && s.Needs?.Count > 0)
				throw new FormatException($"Skill {s.Id}: a granted cell has prerequisites.");
			// `ranks` may answer for a shorter rank list than maxRank, for a skill
			// with a rank class whose tail of ranks is still to be designed: the tail
			// line then stands for the rest, filled from the effects' steps.
			bool hasTail = s.RankClass is "veteran" or "deep";
			int designed = maxRank;
			var ranks = s.Ranks;
			// A missing or empty rank list is not checked against maxRank.
			if (ranks is { Count: > 0 } && ranks.Count != maxRank)
			{
				if (!hasTail || ranks.Count > maxRank || string.IsNullOrWhiteSpace(s.TailLine))
					throw new FormatException($"Skill {s.Id}: {ranks.Count} rank lines for {maxRank} ranks.");
				designed = ranks.Count;
			}
			var needs = (s.Needs ?? []).Select(n => new Requirement(
				n.Split('|').Select(ParsePair).ToArray())).ToArray();
			var effects = (s.Effects ?? []).Select(e => Effect(s.Id, e, maxRank, designed)).ToArray();
			// A tail has to have something to be a tail of.
			if (designed < maxRank && !effects.Any(e => e.Tail != 0))
				throw new FormatException($"Skill {s.Id}: a tail of ranks with no effect tail.");
			// A V1 cell always arrives at 0, and a home is kept only with a later arrival.
			skills.Add(new SkillDef(s.Id, tree, s.Name, s.Depth, s.Factor, maxRank, needs, effects, s.Summary ?? "")
			{
				Ranks = s.Ranks ?? [], Starter = s.Starter,
				Branch = s.Branch ?? "", Gates = s.Gates ?? "", Basis = s.Basis ?? "",
				V1 = s.V1, Arrives = s.V1 ? 0 : Math.Max(0, s.Arrives),
				Home = (!s.V1 && s.Arrives > 0) ? (s.Home ?? "") : "",
			});
			skills[^1].Class = s.Class ?? "";
			skills[^1].HeadStart = HeadStartOf(s, maxRank);
			skills[^1].Level = s.Level ?? "";
			skills[^1].Capital = s.Capital;
			skills[^1].Gate = s.Gate ?? "";
			skills[^1].Line = s.Line ?? "";
			skills[^1].Unlock = s.Unlock ?? "";
			skills[^1].Retired = s.Retired;
			skills[^1].AlsoPiracy = s.AlsoPiracy;
			skills[^1].RankClass = s.RankClass ?? "";
			// The tail line is kept only when there are undesigned ranks to stand for.
			skills[^1].TailLine = designed >= maxRank ? "" : (s.TailLine ?? "");
			skills[^1].OriginNames = WordingOf(s);
		}
		// Duplicate ids are rejected here as a FormatException. Otherwise the constructor's
		// ToDictionary would throw a different exception.
		var byId = new Dictionary<string, SkillDef>(StringComparer.Ordinal);
		foreach (var s in skills)
			if (!byId.TryAdd(s.Id, s)) throw new FormatException($"Duplicate skill id {s.Id}.");
		// Beyond the message, this check keeps the constructor's _unlocks[id] and Visit's byId[id]
		// from throwing on an unknown id.
		foreach (var s in skills)
			foreach (var need in s.Needs)
				foreach (var (id, rank) in need.AnyOf)
					if (!byId.TryGetValue(id, out var req) || rank < 1 || rank > req.MaxRank)
						throw new FormatException($"Skill {s.Id}: requirement {id}:{rank} does not exist.");

		// Order must be a dependency order (saves and UI both want it), and a loop
		// has no one to push it — catch it here rather than recurse forever.
		var state = new Dictionary<string, int>(StringComparer.Ordinal);
		var order = new List<SkillDef>();
		// State 1 means the skill is on the current path and 2 means it is finished, so reaching a
		// 1 again is a loop. A skill is added only after all its alternatives, and recursion goes
		// as deep as the longest prerequisite chain.
		void Visit(SkillDef s)
		{
			if (state.GetValueOrDefault(s.Id) == 2) return;
			if (state.GetValueOrDefault(s.Id) == 1) throw new FormatException($"Skill prerequisites loop through {s.Id}.");
			state[s.Id] = 1;
			foreach (var need in s.Needs) foreach (var (id, _) in need.AnyOf) Visit(byId[id]);
			state[s.Id] = 2;
			order.Add(s);
		}
		foreach (var s in skills) Visit(s);

		// Arrival follows the dependency order: a cell arrives no earlier than its
		// latest requirement (each requirement arriving with its earliest
		// alternative), whether or not it names that arrival itself.
		var arrives = new Dictionary<string, (int arrives, string home)>(StringComparer.Ordinal);
		// Each requirement counts at its earliest alternative, and the cell takes the latest of
		// those only if it is later than its own. With needs "a:1|b:1" and "c:2", where a arrives
		// at 3, b at 5 and c at 4, the cell gets 4 and c's home. A tie keeps the cell's own
		// arrival and home. A V1 cell keeps its own. Walking in dependency order means every
		// requirement's entry is already in the map.
		foreach (var skill in order)
		{
			var best = (arrives: skill.Arrives, home: skill.Home);
			if (!skill.V1)
				foreach (var need in skill.Needs)
				{
					// AnyOf is never empty, since Split always yields at least one piece, so MinBy
					// always has a pick. On a tie it keeps the first alternative listed.
					var p = need.AnyOf.Select(x => arrives[x.Item1]).MinBy(x => x.arrives);
					if (p.arrives > best.arrives) best = p;
				}
			arrives[skill.Id] = best;
		}
		// Only changed cells are replaced, and the record copy keeps every property set after
		// construction. The list stays in file order, not visit order.
		for (var i = 0; i < skills.Count; i++)
			if (arrives[skills[i].Id].arrives != skills[i].Arrives)
				skills[i] = skills[i] with { Arrives = arrives[skills[i].Id].arrives, Home = arrives[skills[i].Id].home };
		var curveModel = file.Curve;
		var sourcesModel = file.Sources;
		var curve = new SkillCurve(
			curveModel.Base, curveModel.DepthGrowth, curveModel.RankGrowth,
			curveModel.HighRankGrowth, curveModel.HighRankFrom, curveModel.RateBase,
			curveModel.RateGrowth, curveModel.LowLevelPenalty,
			sourcesModel.MiningReferenceTonnesPerHour, sourcesModel.KillShare,
			sourcesModel.PvpAwardsPerVictimPerDay)
		{
			SalvageReferenceTonnesPerHour = sourcesModel.SalvageReferenceTonnesPerHour,
			SupportingShare = sourcesModel.SupportingShare,
			SurveyObjectShare = sourcesModel.SurveyObjectShare,
			SurveyVisitShare = sourcesModel.SurveyVisitShare,
			HazardShare = sourcesModel.HazardShare,
			VeteranGrowth = curveModel.VeteranGrowth ?? curveModel.RankGrowth * curveModel.HighRankGrowth,
			RankDepthCap = curveModel.RankDepthCap ?? int.MaxValue,
			DeepGrowth = curveModel.DeepGrowth ?? 1.5,
		};
		// This guarantees MiningXpPerTonne's clamp always lands on a real index. Tiers past the
		// list use the last rate.
		if (curve.MiningReferenceTonnesPerHour.Count == 0) throw new FormatException("No mining reference rates.");
		var caps = new Dictionary<string, double>(file.Caps ?? [], StringComparer.Ordinal);
		return new SkillCatalog(trees, skills, curve, file.Tiers.Hulls, file.Tiers.Ores, caps)
		{
			NumberUnits = new Dictionary<string, string>(file.NumberUnits ?? [], StringComparer.Ordinal),
			CapGroups = new Dictionary<string, string>(file.CapGroups ?? [], StringComparer.Ordinal),
			Limits = new Dictionary<string, double>(file.Limits ?? [], StringComparer.Ordinal),
			StartsFrom = StartsFromOf(file, byId),
			Wired = new HashSet<string>(file.Wired ?? [], StringComparer.Ordinal),
			BuiltByRank = BuiltOf(file, byId),
		};
	}

	// The cells whose ranks are built — every other rank is a placeholder
	// (../../docs/skill-tree.md, the one mechanism).
	private static HashSet<string> BuiltOf(FileModel file, Dictionary<string, SkillDef> byId)
	{
		// Repeated names collapse into one entry.
		var built = new HashSet<string>(file.BuiltByRank ?? [], StringComparer.Ordinal);
		foreach (var cell in built)
			if (!byId.ContainsKey(cell))
				throw new FormatException($"builtByRank names {cell}, which is not a skill.");
		return built;
	}

	// The technologies a cell may be worded for (../../docs/wording.md).
	public static readonly string[] WordingTechs = ["ai", "organic"];

	// What the technology careers may call the cell they point at.
	private static Dictionary<string, OriginWording> WordingOf(SkillModel s)
	{
		var wording = new Dictionary<string, OriginWording>(StringComparer.Ordinal);
		foreach (var (tech, word) in s.OriginNames ?? [])
		{
			if (Array.IndexOf(WordingTechs, tech) < 0)
				throw new FormatException($"Skill {s.Id}: wording for unknown technology '{tech}'.");
			if (string.IsNullOrWhiteSpace(word.Name))
				throw new FormatException($"Skill {s.Id}: wording for '{tech}' has no name.");
			wording[tech] = new OriginWording(word.Name, word.Summary ?? "");
		}
		return wording;
	}

	// The rows a class's entry story places the character at, read against the
	// catalog's cells: a row naming a cell that does not exist, or a rank past
	// the cell's own, is rejected.
	private static Dictionary<string, IReadOnlyList<(string SkillId, int Rank)>> StartsFromOf(FileModel file, Dictionary<string, SkillDef> byId)
	{
		var rows = new Dictionary<string, IReadOnlyList<(string, int)>>(StringComparer.Ordinal);
		foreach (var (row, rawPairs) in file.StartsFrom ?? [])
		{
			var pairs = rawPairs.Select(ParsePair).ToArray();
			foreach (var (id, rank) in pairs)
				if (!byId.TryGetValue(id, out var skill) || rank < 1 || rank > skill.MaxRank)
					throw new FormatException($"Row {row}: starts from {id}:{rank}, which does not exist.");
			rows[row] = pairs;
		}
		return rows;
	}

	/// <summary>Ranks a cell has unless it says otherwise.</summary>
	public const int DefaultMaxRank = 5;

	/// <summary>The ceiling a stat is capped at — its group's limit, else its group's cap, else none.</summary>
	public (string Group, double Cap)? CapOf(string stat)
	{
		// A stat with no group entry is its own group. A limit takes precedence over a cap.
		var group = CapGroups.GetValueOrDefault(stat, stat);
		return Limits.TryGetValue(group, out var cap) || Caps.TryGetValue(group, out cap)
			? (group, cap) : null;
	}

	/// <summary>
	/// Not every value is a fraction: the stats listed here are shown as plain
	/// numbers in their own units rather than as percentages.
	/// </summary>
	public IReadOnlyDictionary<string, string> NumberUnits { get; private init; } = new Dictionary<string, string>(StringComparer.Ordinal);
	public IReadOnlyDictionary<string, string> CapGroups { get; private init; } = new Dictionary<string, string>(StringComparer.Ordinal);
	public IReadOnlyDictionary<string, double> Limits { get; private init; } = new Dictionary<string, double>(StringComparer.Ordinal);
	public IReadOnlyDictionary<string, IReadOnlyList<(string SkillId, int Rank)>> StartsFrom { get; private init; } = new Dictionary<string, IReadOnlyList<(string, int)>>(StringComparer.Ordinal);
	public IReadOnlySet<string> Wired { get; private init; } = new HashSet<string>(StringComparer.Ordinal);
	public IReadOnlySet<string> BuiltByRank { get; private init; } = new HashSet<string>(StringComparer.Ordinal);

	public string Format(string stat, double value)
	{
		var invariant = System.Globalization.CultureInfo.InvariantCulture;
		// The sign is dropped, so -0.05 and 0.05 print alike.
		var size = Math.Abs(value);
		if (NumberUnits.ContainsKey(stat))
			return Math.Round(size, 2, MidpointRounding.AwayFromZero).ToString("0.##", invariant);
		// Whole values from 1 up print bare, with no percent sign, so 1.0 prints "1" rather than
		// "100%".
		if (size >= 1 && Math.Abs(size - Math.Round(size)) < 1e-9)
			return Math.Round(size).ToString(invariant);
		// Other values print as a percentage to one place, rounded away from zero: 0.0345 becomes
		// "3.5%".
		return (Math.Round(size * 1000, MidpointRounding.AwayFromZero) / 10).ToString("0.#", invariant) + "%";
	}

	/// <summary>The tail ranks of a skill, sentenced — "+2% per rank" from each effect's tail numbers, or nothing where there is no tail to say.</summary>
	public string TailSteps(SkillDef skill)
	{
		var stats = System.Text.RegularExpressions.Regex.Matches(skill.TailLine, @"{([a-z0-9_]+)}")
			.Select(m => m.Groups[1].Value).Distinct();
		// Tokens with no matching effect, or with a zero tail, are dropped. When none remain, the
		// result is an empty string.
		var steps = stats.Select(stat => skill.Effects.FirstOrDefault(e => e.Stat == stat))
			.Where(e => e is not null && e.Tail != 0)
			.Select(e => Format(e!.Stat, e.Tail) + NumberUnits.GetValueOrDefault(e.Stat, ""));
		return string.Join(" and ", steps);
	}

	/// <summary>Fills the tokens of a rank's text with the effect values at that rank, so the prose can never disagree with what the skill computes.</summary>
	public static string FillTokens(string text, SkillDef skill, int rank, SkillCatalog? catalog = null) =>
		System.Text.RegularExpressions.Regex.Replace(text, @"{([a-z0-9_]+)}", m =>
			skill.Effects.FirstOrDefault(e => e.Stat == m.Groups[1].Value) is { } effect
				? (catalog ?? Default).Format(effect.Stat, effect.At(rank))
				: m.Value);

	// The ranks a skill is given at. Only a root that is not granted may give
	// them — a head start into a branch would skip the climb its prerequisites
	// stand for (../../docs/skill-tree.md, heading start).
	private static Dictionary<string, int> HeadStartOf(SkillModel s, int maxRank)
	{
		var result = new Dictionary<string, int>(StringComparer.Ordinal);
		foreach (var (id, rank) in s.HeadStart ?? [])
		{
			// Every entry's rank is checked before the depth and root rules are applied.
			if (rank < 1 || rank > maxRank)
				throw new FormatException($"Skill {s.Id}: head start {id}:{rank} outside ranks 1-{maxRank}.");
			if (s.Depth == 0) throw new FormatException($"Skill {s.Id}: a granted cell needs no head start.");
			if (s.Needs?.Count > 0) throw new FormatException($"Skill {s.Id}: a head-start cell must be a root (no prerequisite).");
			result[id] = rank;
		}
		return result;
	}

	// Every rank's value from whichever form the catalog used, checked against
	// the rank count — a stale values list would otherwise pay the wrong amount
	// quietly (../../docs/skill-tree.md, validation).
	private static SkillEffect Effect(string skill, EffectModel e, int maxRank, int designed)
	{
		if (string.IsNullOrWhiteSpace(e.Stat)) throw new FormatException($"Skill {skill}: effect without a stat.");
		var per = new double[maxRank];
		if (e.Values is { } values)
		{
			if (values.Count != designed)
				throw new FormatException($"Skill {skill}: effect {e.Stat} has {values.Count} values for {designed} ranks.");
			for (int rank = 1; rank <= designed; rank++) per[rank - 1] = values[rank - 1];
		}
		else
		{
			double step = e.PerRank ?? throw new FormatException($"Skill {skill}: effect {e.Stat} has neither values nor perRank.");
			int from = Math.Max(1, e.FromRank);
			// Ranks before fromRank are worth 0. With perRank 2 and fromRank 3, five ranks give 0,
			// 0, 2, 4, 6.
			for (int rank = 1; rank <= designed; rank++) per[rank - 1] = step * Math.Max(0, rank - from + 1);
		}
		// Ranks past the designed ones continue at the tail's step — an effect
		// with no tail is flat past its designed ranks.
		double tail = designed < maxRank ? e.Tail : 0;
		// Designed values [1, 2, 3] with tail 0.5 and maxRank 5 give 3.5 and 4 for ranks 4 and 5.
		// Designed is always at least 1, so per[designed - 1] exists.
		for (int rank = designed + 1; rank <= maxRank; rank++)
			per[rank - 1] = per[designed - 1] + tail * (rank - designed);
		return new SkillEffect(e.Stat, per) { Tail = tail };
	}

	private static (string Id, int Rank) ParsePair(string text)
	{
		// Everything before the last colon is the id. A colon at the start, which means an empty
		// id, is rejected. The rank's range is checked by callers.
		int colon = text.LastIndexOf(':');
		if (colon <= 0 || !int.TryParse(text[(colon + 1)..], out int rank))
			throw new FormatException($"Bad requirement '{text}'.");
		return (text[..colon].Trim(), rank);
	}

	// Keys match regardless of case, comments in the file are allowed, and keys
	// this reader does not know are skipped.
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
	};

	private sealed class FileModel
	{
		public CurveModel Curve { get; set; } = new();
		public SourcesModel Sources { get; set; } = new();
		public TiersModel Tiers { get; set; } = new();
		public List<TreeModel> Trees { get; set; } = [];
		public List<SkillModel> Skills { get; set; } = [];
		public Dictionary<string, double>? Caps { get; set; }
		public Dictionary<string, string>? NumberUnits { get; set; }
		public Dictionary<string, string>? CapGroups { get; set; }
		public Dictionary<string, double>? Limits { get; set; }
		public Dictionary<string, List<string>>? StartsFrom { get; set; }
		public List<string>? Wired { get; set; }
		public List<string>? BuiltByRank { get; set; }
	}
	private sealed class CurveModel
	{
		public double Base { get; set; } = 1000;
		public double DepthGrowth { get; set; } = 6;
		public double RankGrowth { get; set; } = 1.6;
		public double HighRankGrowth { get; set; } = 2.5;
		public double? VeteranGrowth { get; set; }
		public int HighRankFrom { get; set; } = 6;
		public int? RankDepthCap { get; set; }
		public double RateBase { get; set; } = 1500;
		public double RateGrowth { get; set; } = 1.75;
		public double LowLevelPenalty { get; set; } = 0.2;
		public double? DeepGrowth { get; set; }
	}
	private sealed class SourcesModel
	{
		public List<double> MiningReferenceTonnesPerHour { get; set; } = [];
		public List<double> SalvageReferenceTonnesPerHour { get; set; } = [];
		public double KillShare { get; set; } = 0.1;
		public int PvpAwardsPerVictimPerDay { get; set; } = 3;
		public double SupportingShare { get; set; } = 0.35;
		public double SurveyObjectShare { get; set; } = 0.04;
		public double SurveyVisitShare { get; set; } = 0.15;
		public double HazardShare { get; set; } = 0.25;
	}
	private sealed class TiersModel
	{
		public Dictionary<string, int> Hulls { get; set; } = [];
		public List<int> Ores { get; set; } = [];
	}
	private sealed class TreeModel { public string Id { get; set; } = ""; public string Name { get; set; } = ""; }
	private sealed class SkillModel
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public int Depth { get; set; }
		public double Factor { get; set; } = 1;
		public int? MaxRank { get; set; }
		public List<string>? Needs { get; set; }
		public List<EffectModel>? Effects { get; set; }
		public string? Summary { get; set; }
		public List<string>? Ranks { get; set; }
		public bool Starter { get; set; }
		public string? Branch { get; set; }
		public string? Gates { get; set; }
		public string? Basis { get; set; }
		public bool V1 { get; set; }
		public int Arrives { get; set; }
		public string? Home { get; set; }
		public string? Class { get; set; }
		public Dictionary<string, int>? HeadStart { get; set; }
		public string? Level { get; set; }
		public bool Capital { get; set; }
		public string? Gate { get; set; }
		public string? Line { get; set; }
		public string? Unlock { get; set; }
		public bool Retired { get; set; }
		public bool AlsoPiracy { get; set; }
		public string? RankClass { get; set; }
		public string? TailLine { get; set; }
		public Dictionary<string, WordingModel>? OriginNames { get; set; }
	}
	private sealed class WordingModel { public string Name { get; set; } = ""; public string? Summary { get; set; } }
	private sealed class EffectModel
	{
		public string Stat { get; set; } = "";
		public double? PerRank { get; set; }
		public int FromRank { get; set; } = 1;
		public List<double>? Values { get; set; }
		public double Tail { get; set; }
	}
}
