using So.Sim.Skills;

namespace So.ClientCore;

/// <summary>A skill and the reason this query found it.</summary>
public sealed record SkillMatch(SkillDef Skill, string Why, int Score);

/// <summary>The skill browser's search. Filler words are dropped from the query; a skill whose
/// name holds every remaining word ranks first (an exact name above a partial one), then one whose
/// requirement gates hold them, then one whose rank lines or summary hold them. Ties go to the
/// shallower skill, then by name.</summary>
public static class SkillSearch
{
	/// <summary>The most matches a query returns.</summary>
	public const int MaxResults = 8;

	public static IReadOnlyList<SkillMatch> Find(SkillSet set, string query, int max = MaxResults)
	{
		var words = Words(query);
		// With only filler or punctuation left, All would hold for every skill, so nothing is
		// returned instead.
		if (words.Count == 0) return [];

		var best = new List<SkillMatch>();
		foreach (var skill in set.Catalog.Skills)
		{
			// The skill's own name first.
			if (All(words, skill.Name) || All(words, set.NameOf(skill)))
			{
				// This compares the whole trimmed query, filler included, so "the jump drive" is
				// not an exact match for a skill named "jump drive".
				bool exact = skill.Name.Equals(query.Trim(), StringComparison.OrdinalIgnoreCase)
					|| set.NameOf(skill).Equals(query.Trim(), StringComparison.OrdinalIgnoreCase);
				// Scores run 0 exact name, 1 partial name, 2 gates, 3 rank line or summary. Lower
				// sorts first.
				best.Add(new SkillMatch(skill, ClientText.T("skill"), exact ? 0 : 1));
				// Each skill is added once, at its best score.
				continue;
			}
			if (skill.Gates.Length > 0 && All(words, skill.Gates))
			{
				best.Add(new SkillMatch(skill, skill.Gates, 2));
				continue;
			}
			// The matching line is shown as the reason: a rank's line, then the summary.
			var line = skill.Ranks.FirstOrDefault(r => All(words, r))
				?? (All(words, skill.Summary) ? skill.Summary : null);
			if (line != null)
				best.Add(new SkillMatch(skill, line, 3));
		}

		// The sort finishes before Take, so the best max results survive. The ordinal name
		// tiebreak keeps the order stable between calls.
		return best
			.OrderBy(m => m.Score)
			.ThenBy(m => m.Skill.Depth)
			.ThenBy(m => m.Skill.Name, StringComparer.Ordinal)
			.Take(max)
			.ToList();
	}

	private static List<string> Words(string query) =>
		query.Split([' ', ',', '.', '?', '!', '"', '\''], StringSplitOptions.RemoveEmptyEntries)
			.Where(w => !Filler.Contains(w))
			.ToList();

	/// <summary>
	/// This is a substring test in any order, so "jump" also matches "jumping".
	/// </summary>
	private static bool All(List<string> words, string text) =>
		words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

	/// <summary>Glue words that say nothing about the subject: strip them and "how can I fly a
	/// jump drive" is the search for "jump drive".</summary>
	private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
	{
		"what", "do", "i", "need", "for", "to", "a", "an", "the", "fly", "flying", "use",
		"using", "get", "how", "can", "my", "of",
	};
}
