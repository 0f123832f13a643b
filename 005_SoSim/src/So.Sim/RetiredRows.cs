using System.Text;
using System.Text.Json;
using So.Catalog;

namespace So.Sim;

/// <summary>
/// The rows a pack lists in its own <c>retired.json</c>, per kind: hulls, modules,
/// items, recipes, projects or scenarios kept alive past the data files.
/// </summary>
public sealed class RetiredRows
{
    /// <summary>A file with no rows.</summary>
    public static readonly RetiredRows None = new(new Dictionary<CatalogKind, HashSet<string>>());

    /// <summary>
    /// Ordinal sets compare ids by exact code units, with no culture or case folding.
    /// </summary>
    private readonly IReadOnlyDictionary<CatalogKind, HashSet<string>> _ids;

    private RetiredRows(IReadOnlyDictionary<CatalogKind, HashSet<string>> ids) => _ids = ids;

    /// <summary>The rows of the catalog set in force.</summary>
    public static RetiredRows Current => CatalogSet.Current.Get(Part);

    /// <summary>True when some row stays alive past the data files.</summary>
    public bool Any => _ids.Values.Any(s => s.Count > 0);

    /// <summary>True when <paramref name="id"/> is kept alive past the data files.</summary>
    public bool Is(CatalogKind kind, string id) => _ids.TryGetValue(kind, out HashSet<string>? s) && s.Contains(id);

    /// <summary>The kept-alive ids of a kind (empty when none).</summary>
    public IReadOnlyCollection<string> Of(CatalogKind kind)
        => _ids.TryGetValue(kind, out HashSet<string>? s) ? s : [];

    /// <summary>Parses a file body, rejecting unknown lists rather than guessing.</summary>
    public static RetiredRows Load(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("retired.json: not an object");
        }
        // The value must be the JSON number 1; a string "1" is rejected.
        if (!root.TryGetProperty("schema", out JsonElement schema)
            || schema.ValueKind != JsonValueKind.Number || schema.GetInt32() != 1)
        {
            throw new FormatException("retired.json: schema must be 1");
        }
        Dictionary<CatalogKind, HashSet<string>> ids = [];
        foreach (JsonProperty p in root.EnumerateObject())
        {
            if (p.Name == "schema")
            {
                continue;
            }
            // A failed lookup yields the default pair, whose Value is null.
            KeyValuePair<CatalogKind, string> list = Lists.FirstOrDefault(kv => kv.Value == p.Name);
            if (list.Value is null)
            {
                throw new FormatException($"retired.json: unknown list \"{p.Name}\"");
            }
            if (p.Value.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException($"retired.json: \"{p.Name}\" is not a list");
            }
            // A list named twice keeps only its last occurrence, because the set is replaced.
            HashSet<string> set = ids[list.Key] = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonElement e in p.Value.EnumerateArray())
            {
                string? id = e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                // Ids must be strings of 1 to 64 UTF-16 code units. A repeated id within a list
                // collapses in the set.
                if (id is null || id.Length is 0 or > 64)
                {
                    throw new FormatException($"retired.json: a bad id in \"{p.Name}\"");
                }
                set.Add(id);
            }
        }
        return new RetiredRows(ids);
    }

    /// <summary>The spelling: keys in catalog order, ids ordinal-sorted and
    /// deduplicated, lists that would end up empty left out.</summary>
    public static string Write(IReadOnlyDictionary<CatalogKind, IEnumerable<string>> ids)
    {
        using MemoryStream buffer = new();
        // The writer is disposed in its own scope so it flushes into the buffer before ToArray
        // reads it.
        using (Utf8JsonWriter w = new(buffer, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("schema", 1);
            foreach ((CatalogKind kind, string name) in Lists)
            {
                // Kinds missing from the input are skipped, and kinds not in Lists are never
                // written.
                if (!ids.TryGetValue(kind, out IEnumerable<string>? source))
                {
                    continue;
                }
                // Deduplicating and ordinal sorting make the output depend only on the set of ids,
                // not on their input order.
                string[] sorted = source.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
                if (sorted.Length is 0)
                {
                    continue;
                }
                w.WriteStartArray(name);
                foreach (string id in sorted)
                {
                    w.WriteStringValue(id);
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();
        }
        // The text always ends with a newline.
        return Encoding.UTF8.GetString(buffer.ToArray()) + "\n";
    }

    /// <summary>The catalog kind and file list for every kept-alive kind, in catalog order.</summary>
    public static readonly IReadOnlyDictionary<CatalogKind, string> Lists = new Dictionary<CatalogKind, string>
    {
        [CatalogKind.Hull] = "hulls",
        [CatalogKind.Module] = "modules",
        [CatalogKind.Item] = "items",
        [CatalogKind.Recipe] = "recipes",
        [CatalogKind.Project] = "projects",
        [CatalogKind.Scenario] = "scenarios",
    };

    /// <summary>Reads <c>retired.json</c> from a catalog set, or <see cref="None"/> without one.</summary>
    public static readonly CatalogPart<RetiredRows> Part = new("retired",
        s => s.Files.Has("retired.json") ? Load(s.Files.Text("retired.json")) : None);
}
