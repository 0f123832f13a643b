
namespace So.Sim.World;

public static class RollIn
{
	/// <summary>Founding year per phenomenon; 0 = the founding episode.</summary>
	public static int YearOf(string phenomenon) => phenomenon switch
	{
		"dyson_fragment" => 1,
		"ringworld_arc" or "cosmic_string" => 2,
		"white_hole" or "quark_star" => 3,
		_ => 0,
	};

	/// <summary>Tokens are phenomenon ids; "year:N" adds every elder phenomenon founded
	/// after year N.</summary>
	public static IReadOnlySet<string> Parse(string? csv)
	{
		var a = new HashSet<string>(StringComparer.Ordinal);
		// A null or empty list yields an empty set; blank tokens are dropped and the rest are
		// trimmed.
		foreach (var t in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			// A "year:" token whose number fails to parse is kept as a plain id. Founding-episode
			// phenomena (year 0) are added only when N is negative.
			if (t.StartsWith("year:", StringComparison.Ordinal) && int.TryParse(t.AsSpan(5), out var year))
				foreach (var c in Phenomena.Catalogue.Where(c => c.Elder && YearOf(c.Id) > year))
					a.Add(c.Id);
			else a.Add(t);
		}
		return a;
	}
}
