using System.Text;

namespace So.Sim.Secrets;

/// <summary>One reported find: its kind, its key, where, the reporting pilot, and when.</summary>
public sealed record RumourFind(RumourKind Kind, string Key, uint System, string Pilot, long At);

/// <summary>Retold frontier talk: recent finds drawn in a keyed order, with jump distances
/// fuzzed to the nearest 25.</summary>
public static class Rumour
{
	public const int WindowDays = 30;
	public const int MaxCards = 3;
	public const int Round = 25;

	/// <summary>The five reportable kinds.</summary>
	public static string KindWord(RumourKind k) => k switch
	{
		RumourKind.Charted => "charted",
		RumourKind.Phenomenon => "phenomenon",
		RumourKind.Remains => "remains",
		RumourKind.Deposit => "deposit",
		_ => "contact",
	};

	/// <summary>Jumps to the nearest 25; any negative count reads as -1.</summary>
	public static int Fuzz(int jumps) => jumps < 0 ? -1 : (int)Math.Round(jumps / 25.0,
		MidpointRounding.AwayFromZero) * Round;

	/// <summary>Up to <paramref name="count"/> finds from the last 30 days that
	/// <paramref name="allowed"/> passes, in a keyed order that is stable for the same seed.</summary>
	public static IReadOnlyList<RumourFind> Choose(IEnumerable<RumourFind> finds, long now,
		ulong seed, Func<RumourFind, bool> allowed, int count = MaxCards)
	{
		// 2592000 seconds is WindowDays times 86400. Both bounds are inclusive, and finds stamped
		// after now are dropped.
		var from = now - 2592000;
		// Each key hashes to a fixed mix under the seed, so the order is repeatable. The ordinal
		// key breaks ties between mixes.
		return finds.Where(f => f.At >= from && f.At <= now && allowed(f))
			.OrderBy(f => SplitMix.Mix(seed, Fnv(f.Key), 0UL)).ThenBy(f => f.Key, StringComparer.Ordinal)
			.Take(count).ToArray();
	}

	/// <summary>A line's wire form: kind word, jumps, band word and pilot, separated by bars.</summary>
	public static string Encode(RumourKind kind, int jumps, string band, string pilot)
		=> $"{KindWord(kind)}|{jumps.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{band}|{pilot.Replace('|', ' ')}";

	/// <summary>Renders an encoded line in English, or through <paramref name="content"/> when given;
	/// null when the line cannot be read.</summary>
	public static string? Line(string value, Func<string, string>? content = null)
	{
		// A content callback that returns null falls back to the English text.
		string C(string english) => content?.Invoke(english) ?? english;
		var f = value.Split('|');
		if (f.Length < 4 || !int.TryParse(f[1],
			System.Globalization.NumberStyles.Integer,
			System.Globalization.CultureInfo.InvariantCulture, out var j)) return null;
		// A non-empty fifth field (the system name from the best grade) replaces the distance.
		// Otherwise the -1 that cheap lines carry reads as unknown. Fuzzed counts are multiples of
		// 25, so only 0 falls under 12; that covers raw jumps 0 to 12, since 13 fuzzes to 25.
		var from = f.Length > 4 && f[4].Length > 0 ? C("at {0}").Replace("{0}", f[4])
			: j < 0 ? C("somewhere past the lanes you know")
			: j < 12 ? C("close to home")
			: C("about {0} jumps out, in {1}")
				.Replace("{0}", j.ToString(System.Globalization.CultureInfo.InvariantCulture))
				.Replace("{1}", C(BandWord(f[2])));
		// An unknown kind word makes the whole line unreadable.
		var line = f[0] switch
		{
			"charted" => C("Someone charted a system {0}, and sold the chart before the ink dried."),
			"phenomenon" => C("A scan came back from {0}: something the charts have no word for."),
			"remains" => C("A survey of a dead people's remains came back from {0}, and the surveyors will not say what was in the hold."),
			"contact" => C("A crew says a people they had never heard spoke to them {0}, and that they answered."),
			"deposit" => C("Fresh Driftmetal was reported {0}: a seam nobody has stripped yet, and whatever guards it."),
			_ => null,
		};
		if (line is null) return null;
		var text = line.Replace("{0}", from);
		// Cheap lines carry an empty pilot, so they name no one.
		return f[3].Length > 0 ? text + " " + C("They say it was {0}.").Replace("{0}", f[3]) : text;
	}

	/// <summary>The rumour trade's latency: the full 30-day window on the cheap grade, 14 days
	/// on the mid grade, 3 days on the good one.</summary>
	public static int MaxAgeDays(RumourGrade g) => g switch
	{
		RumourGrade.Cheap => WindowDays,
		RumourGrade.Mid => 14,
		_ => 3,
	};

	/// <summary>The age-gated live set a grade draws from, ordered like <see cref="Choose"/> but
	/// with the grade mixed into the key.</summary>
	public static IReadOnlyList<RumourFind> ForGrade(IEnumerable<RumourFind> finds, RumourGrade grade,
		long now, ulong seed, Func<RumourFind, bool> allowed)
	{
		var from = now - MaxAgeDays(grade) * 86400L;
		// Mixing the grade byte gives each grade its own order over the same finds.
		return finds.Where(f => f.At >= from && f.At <= now && allowed(f))
			.OrderBy(f => SplitMix.Mix(seed, Fnv(f.Key), (byte)grade)).ThenBy(f => f.Key, StringComparer.Ordinal)
			.ToArray();
	}

	/// <summary>Encodes one find for a grade: cheap keeps only the kind, mid adds fuzzed jumps,
	/// band and pilot, and the best grade also names the system, except for deposits.</summary>
	public static string Graded(RumourFind f, RumourGrade grade, int jumps, string band, string systemName)
	{
		// Pipes in the system name become spaces, so the field count that Line splits on stays
		// intact.
		return grade switch
		{
			RumourGrade.Cheap => Encode(f.Kind, -1, "", ""),
			RumourGrade.Mid => Encode(f.Kind, Fuzz(jumps), band, f.Pilot),
			_ => f.Kind == RumourKind.Deposit ? Encode(f.Kind, Fuzz(jumps), band, f.Pilot)
				: Encode(f.Kind, Fuzz(jumps), band, f.Pilot) + "|" + systemName.Replace('|', ' '),
		};
	}

	/// <summary>
	/// Any other band, including empty, reads as the cores.
	/// </summary>
	public static string BandWord(string band) => band switch
	{
		"near" => "the near frontier",
		"middle" => "the middle frontier",
		"deep" => "the deep frontier",
		"graveyard" => "the Graveyard",
		_ => "the cores",
	};

	/// <summary>
	/// This is 64-bit FNV-1a over the UTF-8 bytes; unchecked lets the multiply wrap.
	/// </summary>
	static ulong Fnv(string s)
	{
		unchecked
		{
			ulong h = 14695981039346656037UL;
			foreach (var b in Encoding.UTF8.GetBytes(s)) { h ^= b; h *= 1099511628211UL; }
			return h;
		}
	}
}
