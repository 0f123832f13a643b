/*
 * Builds a deterministic ship-design vocabulary for a species from a JSON library embedded in the
 * assembly, which is parsed on first access to File and then cached. Roll seeds one SplitMix
 * stream from the species' culture seed and Salt. It gathers a fact set and a list of part ids
 * from the library's per-dimension maps, then draws each table in a fixed order by weighted
 * sampling without replacement. Every tag or mapping match triples a part's weight. Page turns a
 * rolled vocabulary into prose, resolving ids to lower-cased part names.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace So.Sim.History;

/// <summary>
/// Deterministic Layer-3 ship-design vocabulary (SHIP_DESIGN_SPEC.md):
/// species facts → one ordered map per dimension (unordered fold) →
/// one stream in fixed order → themed rolls. Backend-independent;
/// replay-stable.
/// </summary>
public static class ShipDesignLibrary
{
	/// <summary>ASCII "shiplib"; stream domain, never changes.</summary>
	public const ulong Salt = 0x736869706C6962;

	/// <summary>"Three times more likely", per the record's own rule.</summary>
	public const double TagMultiplier = 3.0;

	/// <summary>
	/// Stays null until File is first read, then holds the parsed library.
	/// </summary>
	private static ShipDesignLibraryFile? _file;

	public static ShipDesignLibraryFile File => _file ??= Load();

	/// <summary>
	/// Throws when the resource is missing; a JSON document that is the literal null yields an
	/// empty library instead.
	/// </summary>
	private static ShipDesignLibraryFile Load()
	{
		using Stream s = Assembly.GetExecutingAssembly()
			.GetManifestResourceStream("So.Sim.History.ship_design_library.json")
			?? throw new InvalidOperationException("ship_design_library.json is not embedded");
		return JsonSerializer.Deserialize<ShipDesignLibraryFile>(s, new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true,
		}) ?? new ShipDesignLibraryFile();
	}

	/// <summary>
	/// Depends on the Stage enum's order: every stage before Spacefaring maps to S7 and every stage
	/// after it maps to S9.
	/// </summary>
	public static string StageCode(Stage s) => s switch
	{
		< Stage.Spacefaring => "S7",
		Stage.Spacefaring => "S8",
		_ => "S9",
	};

	/// <summary>Compound trait list → individual trait strings ("crude ferrous" → "crude").</summary>
	public static IEnumerable<string> Traits(HistorySpecies sp) =>
		sp.Dna.Trait.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(t => t.StartsWith("crude", StringComparison.Ordinal) ? "crude" : t);

	/// <summary>Fact set (spec §2.1).</summary>
	public static HashSet<string> Facts(HistorySpecies sp, int wars, int battles, bool ruled, bool collapsed)
	{
		// Facts take the form "dimension:value" and are compared ordinally, so case must match the
		// Tags and Never entries they are tested against.
		var f = new HashSet<string>(StringComparer.Ordinal)
		{
			$"biology:{sp.Biology}", $"habitat:{sp.Habitat}", $"temperament:{sp.Temperament}",
			$"society:{sp.Society}", $"sense:{sp.Sense}", $"naming_focus:{sp.NamingFocus}",
			$"stage:{StageCode(sp.Stage)}",
		};
		foreach (string t in Traits(sp)) f.Add("trait:" + t);
		if (wars > 0) f.Add("history:war");
		// Two battles add nothing; three or more add the single fact.
		if (battles >= 3) f.Add("history:battles_3_plus");
		if (ruled) f.Add("history:ruled_by_other");
		if (collapsed) f.Add("history:collapse");
		return f;
	}

	/// <summary>
	/// Example: a temperament base of 4, three wars and raiding gives 6, which is capped to 5; a
	/// temperament missing from AggressionBase starts at 2.
	/// </summary>
	public static int Aggression(HistorySpecies sp, int wars, bool raider) =>
		Math.Min(5, (File.AggressionBase.GetValueOrDefault(sp.Temperament, 2))
			+ (wars >= 3 ? 1 : 0) + (raider ? 1 : 0));

	/// <summary>Biologies that may use bio-tagged parts.</summary>
	private static readonly string[] BioPlans =
		["Rooted", "Colonial", "Floating", "Mantled", "Filtering"];

	public static ShipVocabulary Roll(HistorySpecies sp, int wars = 0, int battles = 0,
		bool raider = false, bool ruled = false, bool collapsed = false)
	{
		// The same culture seed always gives the same stream, and every draw below consumes it in
		// order, so inserting or moving a draw shifts all later results.
		var rng = new SplitMix(SplitMix.Mix(sp.CultureSeed, Salt, 0));
		var facts = Facts(sp, wars, battles, ruled, collapsed);

		// 3a — weighted fold, fixed dimension order, unordered-safe
		bool bioOk = BioPlans.Contains(sp.Biology.ToString()) || Traits(sp).Contains("regenerating hull");
		var mapped = new List<string>();
		// mapped is a list, so an id that several maps name counts once for each naming in Weight.
		foreach ((string key, Dictionary<string, string[]> map) in File.Maps)
		{
			string? fact = key switch
			{
				"biology" => sp.Biology.ToString(),
				"habitat" => sp.Habitat.ToString(),
				"temperament" => sp.Temperament,
				"society" => sp.Society,
				"sense" => sp.Sense,
				"naming_focus" => sp.NamingFocus,
				"stage" => StageCode(sp.Stage),
				_ => null,
			};
			if (key == "trait")
			{
				foreach (string t in Traits(sp))
				    if (map.TryGetValue(t, out string[]? m)) mapped.AddRange(m);
				continue;
			}
			if (key == "history")
			{
				foreach (string fx in facts.Where(x => x.StartsWith("history:", StringComparison.Ordinal)))
				    if (map.TryGetValue(fx[8..], out string[]? m)) mapped.AddRange(m);
				continue;
			}
			if (fact is not null && map.TryGetValue(fact, out string[]? fm)) mapped.AddRange(fm);
		}

		double Weight(ShipPart p)
		{
			// A part with no positive weight, or one that any fact forbids through Never, gets
			// zero weight and is dropped from every pool.
			if (p.Weight <= 0 || p.Never.Any(facts.Contains)) return 0;
			if (p.Tags.Contains("bio") && !bioOk) return 0;
			// Example: base weight 2, one tag present in facts and an id mapped twice gives 3
			// matches, so 2 × 27 = 54.
			int matches = p.Tags.Count(facts.Contains) + mapped.Count(c => c == p.Id);
			return p.Weight * Math.Pow(TagMultiplier, matches);
		}

		// 3b — sampling order is fixed, never reordered
		int extra = sp.Stage > Stage.Spacefaring ? 1 : 0;
		// Draws 3–5 hulls, or 4–6 once the stage is past Spacefaring.
		var hulls = Take("hull_archetypes", 3 + extra, 5 + extra);
		string[] materials = Take("materials", 2, 3);
		// an all-bio material set gets one conventional material, unless a floating or rooted people rolls to keep it pure
		bool pureBio = (sp.Biology is Biology.Floating or Biology.Rooted) && rng.Next() % 4 == 0;
		if (bioOk && !pureBio &&
			materials.All(m => Part("materials", m)?.Tags.Contains("bio") == true))
		{
			// Adds the heaviest permitted non-bio material, with ties broken by ordinal id, so the
			// set can grow to four entries.
			ShipPart? pick = (File.Tables.GetValueOrDefault("materials") ?? [])
				.Where(p => !p.Tags.Contains("bio") && Weight(p) > 0)
				.OrderByDescending(Weight).ThenBy(p => p.Id, StringComparer.Ordinal).FirstOrDefault();
			if (pick is not null) materials = [.. materials, pick.Id];
		}
		string[] propulsion = Take("propulsion", 2, 3);
		string[] weapon = Take("weapon_mounts", 3, 5);
		string[] utility = Take("utility", 3, 4);
		string[] surface = Take("surface_detail", 2, 3);
		string[] wear = Take("wear_and_story", 3, 5);
		string[] livery = Take("livery", 1, 3);
		string[] emblems = Take("emblems", 2, 3);

		// 3c — count = clamp(1, 5, base + wars≥3 + raider)
		int aggression = Math.Max(1, Aggression(sp, wars, raider));
		// Takes exactly as many signals as the aggression level, or fewer if the pool is smaller.
		string[] signals = Take("aggression_signals", aggression, aggression);
		return new ShipVocabulary(aggression, hulls, materials, propulsion, weapon, utility,
			surface, wear, livery, emblems, signals);

		// weighted draw without replacement, k in [min, max], deterministic
		string[] Take(string table, int min, int max)
		{
			var pool = (File.Tables.GetValueOrDefault(table) ?? [])
				.Select(p => (p, w: Weight(p))).Where(x => x.w > 0).ToList();
			// Example: min 2 and max 3 give 2 + Next % 2, so two or three picks. The draw is
			// consumed even when the pool is empty.
			int k = Math.Min(pool.Count, min + (int)(rng.Next() % (ulong)(max - min + 1)));
			var picked = new List<string>();
			for (int i = 0; i < k; i++)
			{
				// Example: weights 1 and 3 with a roll of 2.5 leave 1.5 after the first
				// subtraction, so index 1 is picked. The final-index bound guards against
				// rounding.
				double roll = rng.NextDouble() * pool.Sum(x => x.w);
				int idx = 0;
				while (idx < pool.Count - 1 && (roll -= pool[idx].w) >= 0) idx++;
				picked.Add(pool[idx].p.Id);
				// Removing the pick keeps a part from being chosen twice.
				pool.RemoveAt(idx);
			}
			return [.. picked];
		}
	}

	/// <summary>Resolve an id within one table, or null.</summary>
	public static ShipPart? Part(string table, string id) =>
		(File.Tables.GetValueOrDefault(table) ?? []).FirstOrDefault(p => p.Id == id);
    /// <summary>Resolve an id across all tables, or null.</summary>
	public static ShipPart? Part(string id) =>
		File.Tables.Values.SelectMany(t => t).FirstOrDefault(p => p.Id == id);
    /// <summary>
    /// Uses the first take ids; an id that resolves to no part is printed as is.
    /// </summary>
    private static string Names(IEnumerable<string> ids, int take) =>
        string.Join(", ", ids.Take(take).Select(id => Part(id)?.Name.ToLowerInvariant() ?? id));

    /// <summary>
	/// The recorded example page verbatim (authoring aid, not sim content):
	/// first two hulls, first three materials, etc. (spec §2.4).
	/// </summary>
	public static string Page(HistorySpecies sp, ShipVocabulary v)
	{
        var b = new StringBuilder();
        b.Append($"A {sp.Temperament} {sp.Biology.ToString().ToLowerInvariant()} people of {sp.Society}, " +
            $"building at stage {StageCode(sp.Stage)}. ");
        // The description's trailing period is trimmed so the sentence ends with only one; an
        // unresolved first hull yields an empty description.
        b.Append($"Their hulls follow {Names(v.Hulls, 2)}: {Part(v.Hulls[0])?.Desc.TrimEnd('.') ?? ""}. ");
        b.Append($"Built in {Names(v.Materials, 3)}, driven by {Names(v.Propulsion, 2)}, " +
            $"armed with {Names(v.Weapons, 2)}. Surfaces show {Names(v.Surface, 2)}; wear shows " +
            $"{Names(v.Wear, 2)}. Aggression {v.Aggression} of 5: {Names(v.Signals, 3)}, in {Names(v.Livery, 2)}, " +
            $"marked with {Names(v.Emblems, 2)}. ");
        b.Append("Thrust aft, guns forward, the role readable from the silhouette; never soft, round or " +
            "toy-like. It's an alien ship.");
        return b.ToString();
    }
}
