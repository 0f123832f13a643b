using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using So.Catalog;

namespace So.Assets;

/// <summary>The craft art type vocabulary, read from <c>craft_art.json</c>: how an art file's name is built and parsed, and which names a craft's art may carry, best first.</summary>
public static partial class CraftNames
{
	/// <summary>The vocabulary's part, loaded from the catalogue set's files.</summary>
	private static readonly CatalogPart<Loaded> Part = new("craft_art", s => Load(s.Files));

	/// <summary>Loads the vocabulary into a catalogue set ahead of its first use.</summary>
	public static void Preload(CatalogSet set) => set.Get(Part);

	/// <summary>The loaded vocabulary.</summary>
	private static Loaded Data => CatalogSet.Current.Get(Part);

	/// <summary>All craft art types, in file order.</summary>
	public static IReadOnlyList<CraftArtType> Types => Data.Types;

	/// <summary>The primary peoples, in file order.</summary>
	public static IReadOnlyList<string> Peoples => Data.Peoples;

	/// <summary>A canonical art name: the number, the people, the type, and an optional lod suffix.</summary>
	[GeneratedRegex(@"^craft_(\d{2})_([a-z0-9_]+?)(?:_lod\d)?$")]
	private static partial Regex CanonicalPattern();

	/// <summary>The delivery shape: a people, then the craft's type.</summary>
	[GeneratedRegex(@"^([a-z]+)_craft_([a-z0-9_]+)$")]
	private static partial Regex DeliveryPattern();

	/// <summary>The type with this type key, or null.</summary>
	public static CraftArtType? Type(string type) => Types.FirstOrDefault(t => t.Type == type);

	/// <summary>The type dressing this craft, or null when the craft has no type.</summary>
	public static CraftArtType? ForCraft(string craftId) => Types.FirstOrDefault(t => t.Craft == craftId);

	/// <summary>The people a family's name points to, or the family name itself when it is a people; null otherwise.</summary>
	public static string? PeopleOf(string? family) =>
		family == null ? null : Data.FamilyPeople.GetValueOrDefault(family) ?? (Peoples.Contains(family) ? family : null);

	/// <summary>Whether a people is a human one, whose candidates fall back to Sol's names.</summary>
	public static bool IsHuman(string people) => Data.Human.Contains(people);

	/// <summary>The canonical name for a people and a type.</summary>
	public static string Canonical(string people, CraftArtType type) => $"craft_{type.Number:00}_{people}_{type.Type}";

	/// <summary>Parses an art file name (or a path ending in one): a canonical name, or an old name holding only the type, which means Sol; null otherwise.</summary>
	public static (string People, CraftArtType Type, bool Legacy)? Parse(string nameOrPath)
	{
		// Only the file name counts, without its extension, so "art/craft_03_sol_fighter.glb" is
		// read as "craft_03_sol_fighter".
		string name = Path.GetFileNameWithoutExtension(nameOrPath);
		// The lazy tail gives up a trailing "_lod<digit>", so "craft_03_sol_fighter_lod1" leaves
		// the tail "sol_fighter".
		Match m = CanonicalPattern().Match(name);
		if (!m.Success) return null;

		// Always exactly two digits, so the number is 0 to 99 and must equal a type's Number.
		int number = int.Parse(m.Groups[1].Value);
		string rest = m.Groups[2].Value;
		// Longer type keys are tried first, so the longest type key the tail ends with wins and
		// the shortest people prefix is left.
		foreach (CraftArtType t in Types.OrderByDescending(x => x.Type.Length))
			if (t.Number == number)
			{
				// Legacy wins over a people-plus-type reading of the same tail.
				if (rest == t.Type && t.Legacy != null) return ("sol", t, true);
				// The tail must be "<people>_<type>" with a listed primary people: for
				// "sol_fighter" and type "fighter" (seven characters), rest[..^8] is "sol".
				if (rest.EndsWith("_" + t.Type, StringComparison.Ordinal) && Peoples.Contains(rest[..^(t.Type.Length + 1)])) return (rest[..^(t.Type.Length + 1)], t, false);
			}
		// No type has this number, or the tail fits none of them.
		return null;
	}

	/// <summary>The canonical name a delivered art forces, when the file name is a delivery shape.</summary>
	public static string? FromDelivery(string name) =>
		DeliveryPattern().Match(name) is { Success: true } d && Peoples.Contains(d.Groups[1].Value) && Type(d.Groups[2].Value) is CraftArtType type
			? Canonical(d.Groups[1].Value, type) : null;

	/// <summary>The candidate names for a craft and a ship's family, best first: the people's own names down the type ladder; for a human people then Sol's, the first old name down the ladder and the stand-ins.</summary>
	public static IReadOnlyList<string> Candidates(string craftId, string? family)
	{
		// A craft no type dresses has no candidates at all.
		CraftArtType? type = ForCraft(craftId);
		if (type == null) return [];
		// A missing family, or one naming no people, falls back to Sol.
		string people = PeopleOf(family) ?? "sol";

		var names = new List<string>();
		void Own(string p)
		{
			// Walks down the Smaller ladder from the craft's own type; a Smaller key naming no
			// type ends the walk.
			for (CraftArtType? t = type; t != null; t = t.Smaller == null ? null : Type(t.Smaller))
				names.Add(Canonical(p, t));
		}

		Own(people);
		if (!IsHuman(people)) return names;
		// Sol's own names were already added when the people is Sol.
		if (people != "sol") Own("sol");
		// Only the first old name found down the ladder is added.
		for (CraftArtType? t = type; t != null; t = t.Smaller == null ? null : Type(t.Smaller))
			if (t.Legacy is { } legacy) { names.Add(legacy); break; }
		names.AddRange(type.StandIns);
		return names.Distinct().ToArray();
	}

	/// <summary>Every forceable name, for indexing library art regardless of people.</summary>
	public static IEnumerable<string> AllNames() =>
		Types.Where(t => t.Legacy != null).Select(t => t.Legacy!)
			.Concat(Peoples.SelectMany(p => Types.Select(t => Canonical(p, t))));

	/// <summary>Reads the vocabulary from its file.</summary>
	private static Loaded Load(CatalogFiles files)
	{
		using Stream stream = files.Open("craft_art.json");
		using JsonDocument doc = JsonDocument.Parse(stream);
		JsonElement root = doc.RootElement;
		// "smaller" and "legacy" are optional; a missing "number", "length" or "standIns" makes
		// GetProperty throw.
		CraftArtType[] types = root.GetProperty("types").EnumerateArray().Select(t => new CraftArtType(
			t.Str("type")!, t.Str("craft")!, t.Str("hull")!, t.GetProperty("number").GetInt32(), t.GetProperty("length").GetSingle(),
			t.Str("smaller"), t.Str("legacy"), t.GetProperty("standIns").EnumerateArray().Select(x => x.GetString()!).ToArray())).ToArray();
		string[] peoples = root.GetProperty("peoples").EnumerateArray().Select(x => x.GetString()!).ToArray();
		// Family keys are matched ordinally, so case matters.
		var familyPeople = root.GetProperty("familyPeople").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal);
		var human = root.GetProperty("humanPeoples").EnumerateArray().Select(x => x.GetString()!).ToHashSet(StringComparer.Ordinal);
		return new Loaded(types, peoples, familyPeople, human);
	}

	/// <summary>A string property, absent when the property is missing or not a string.</summary>
	internal static string? Str(this JsonElement e, string p) => e.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	/// <summary>The vocabulary as read.</summary>
	/// <param name="Types">Every type, in file order.</param>
	/// <param name="Peoples">The primary peoples, in file order.</param>
	/// <param name="FamilyPeople">Each family's people.</param>
	/// <param name="Human">The human peoples.</param>
	private sealed record Loaded(CraftArtType[] Types, string[] Peoples, Dictionary<string, string> FamilyPeople, HashSet<string> Human);
}
