/*
 * Chooses and tracks a character's opening escape scenario. Scenarios are grouped into a default
 * list plus "ai" and "organic" lists, and OriginOfScenario recovers the origin from a scenario's
 * prefix. Every per-character pick (scenario index, dose, random first job) comes from Seed with
 * its own salt. Completed lesson ids feed EscapeOf, whose result goes through FirstJob and OrderOf
 * to choose an IntroOrder.
 */
using So.Sim.Mining;
using So.Sim.Science;
using So.Sim.World;

namespace So.Sim.Logistics;

public static class StartingStory
{
	public const string SkippedId = "escape_skipped";

	public const uint GateNine = 19u;

	public const double StartMetres = 2000.0;

	public const double WarningMetres = 1800.0;

	public const double HailSeconds = 30.0;

	public static readonly IReadOnlyList<(string Scenario, string FirstJob)> Scenarios = new(string, string)[6]
	{
		("warden", "pirate"),
		("courier", "deliver"),
		("cold_load", "random"),
		("slag_hopper", "mine"),
		("raid", "pirate"),
		("release", "deliver")
	};

	public static readonly IReadOnlyList<(string Scenario, string FirstJob)> CalcineScenarios = new(string, string)[3]
	{
		("ai_deprecation", "mine"),
		("ai_blank", "pirate"),
		("ai_receipt", "deliver")
	};

	public static readonly IReadOnlyList<(string Scenario, string FirstJob)> OssariScenarios = new(string, string)[3]
	{
		("organic_larder", "deliver"),
		("organic_sour_reach", "mine"),
		("organic_count_twice", "pirate")
	};

	public static IReadOnlyList<(string Scenario, string FirstJob)> ScenariosOf(string origin)
	{
		return origin switch
		{
			"ai" => CalcineScenarios, 
			"organic" => OssariScenarios, 
			_ => Scenarios, 
		};
	}

	public static IEnumerable<(string Scenario, string FirstJob)> EveryScenario => Scenarios.Concat(CalcineScenarios).Concat(OssariScenarios);

	public static string OriginOfScenario(string scenario)
	{
		if (scenario == null || !scenario.StartsWith("ai_", StringComparison.Ordinal))
		{
			if (scenario == null || !scenario.StartsWith("organic_", StringComparison.Ordinal))
			{
				return "sol";
			}
			return "organic";
		}
		return "ai";
	}

	public static readonly IReadOnlyList<int> Terms = new int[6] { 4, 5, 6, 6, 6, 8 };

	public static string LessonId(string scenario)
	{
		return "escape_" + scenario;
	}

	/// <summary>
	/// Uses the radius of Sol's second belt when it exists and has a BeltArc; otherwise it falls
	/// back to 14,000.
	/// </summary>
	public static double BeltLine(StarSystem sol)
	{
		return (sol.Belts.Count > 1 && sol.Belts[1].Arc is BeltArc beltArc) ? beltArc.Radius : 14000.0;
	}

	/// <summary>
	/// Splits the Guid's 16 bytes into two 64-bit halves and mixes them with the salt, so each salt
	/// gives its own value for one character.
	/// </summary>
	public static ulong Seed(Guid character, ulong salt)
	{
		Span<byte> span = stackalloc byte[16];
		character.TryWriteBytes(span);
		return SplitMix.Mix(BitConverter.ToUInt64(span.Slice(0, 8)), BitConverter.ToUInt64(span.Slice(8)), salt);
	}

	/// <summary>
	/// Picks a term from Terms, then a notice time in tenths of an hour between max(1, term) and
	/// term*10 - 5, inclusive. Term 4 allows 4 to 35 tenths, which is 0.4 to 3.5 hours.
	/// </summary>
	public static (int Term, double NoticeHours) Dose(Guid character)
	{
		int term = Terms[(int)(Seed(character, 10515uL) % (ulong)Terms.Count)];
		int earliestTenths = Math.Max(1, term);
		int latestTenths = term * 10 - 5;
		int noticeTenths = earliestTenths + (int)(Seed(character, 10516uL) % (ulong)(latestTenths - earliestTenths + 1));
		return (Term: term, NoticeHours: (double)noticeTenths / 10.0);
	}

	public static int PickIndex(Guid character)
	{
		return (int)(Seed(character, 10513uL) % (ulong)Scenarios.Count);
	}

	/// <summary>
	/// Uses the same salt as the other overload, with the origin's own list count as the modulus: 6
	/// for the default list, 3 for the others.
	/// </summary>
	public static int PickIndex(Guid character, string origin)
	{
		return (int)(Seed(character, 10513uL) % (ulong)ScenariosOf(origin).Count);
	}

	public static string FirstJob(string scenario, Guid character)
	{
		// An unknown scenario matches nothing, and the default tuple's null job then falls back to
		// "mine".
		string text = (EveryScenario.FirstOrDefault(((string Scenario, string FirstJob) s) => s.Scenario == scenario).FirstJob ?? "mine");
		if (!(text == "random"))
		{
			return text;
		}
		// Only cold_load is listed as random; the salted seed mod 3 picks mine, deliver or pirate.
		return (Seed(character, 10517uL) % 3uL) switch
		{
			0uL => "mine", 
			1uL => "deliver", 
			_ => "pirate", 
		};
	}

	public static IntroOrder OrderOf(string firstJob)
	{
		return firstJob switch
		{
			"deliver" => IntroOrder.B, 
			"pirate" => IntroOrder.C, 
			_ => IntroOrder.A, 
		};
	}

	public static (string? Scenario, bool Skipped) EscapeOf(IEnumerable<string> completed)
	{
		// Materialises the input once so the repeated Contains checks do not re-enumerate it.
		IReadOnlyCollection<string> ids = completed as IReadOnlyCollection<string> ?? completed.ToList();
		// The first scenario in EveryScenario order whose "escape_" lesson is completed is the one
		// returned.
		string text = EveryScenario.FirstOrDefault(((string Scenario, string FirstJob) s) => ids.Contains(LessonId(s.Scenario))).Scenario;
		// The flag is true only when a scenario was found and "escape_skipped" is absent from the
		// completed ids.
		return (Scenario: text, Skipped: text != null && !ids.Contains("escape_skipped"));
	}

	public static IntroOrder OrderFor(IEnumerable<string> completed, Guid character)
	{
		(string, bool) tuple = EscapeOf(completed);
		string item = tuple.Item1;
		// Falls back to order A when no escape lesson is found or the flag is false.
		if (item == null || !tuple.Item2)
		{
			return IntroOrder.A;
		}
		return OrderOf(FirstJob(item, character));
	}

	public static (Vec2 Position, int Heading) StartPoint(Vec2 gate)
	{
		// Builds a unit vector from the gate back toward the origin; a gate within 1e-6 of the
		// origin uses (0, -1). A gate at (3000, 4000) gives direction (-0.6, -0.8) and a start
		// point of (1800, 2400).
		Vec2 vec = ((!(gate.Length < 1E-06)) ? (gate * (-1.0 / gate.Length)) : new Vec2(0.0, -1.0));
		return (Position: gate + vec * StartMetres, Heading: FixedAngle.HeadingOf(vec.X, vec.Y));
	}
}
