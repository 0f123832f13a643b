using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using So.Catalog;

namespace So.Sim;

/// <summary>
/// Content rollback: taking the shipped catalog files back to an older version.
/// A file only one side has is taken whole, a file both have is merged row by
/// row with the target's rows winning, and <c>retired.json</c> is rebuilt from
/// the target's retired rows plus the ids the newer build has and the target
/// lacks (<see cref="RetiredRows"/>).
/// </summary>
public static class CatalogRollback
{
    /// <summary>
    /// Files of the target merged with the newer build's: every file named in
    /// either set, taken whole where only one side has it and merged where both
    /// do (file name ascending).
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, byte[]>> Merge(CatalogFiles target, CatalogFiles newer)
    {
        // Ordinal sorting fixes the result order, so the same two builds always give the same file
        // list.
        SortedDictionary<string, byte[]> files = new(StringComparer.Ordinal);
        foreach (string name in target.Names.Union(newer.Names, StringComparer.Ordinal))
        {
            // The retired file is never merged row by row; it is rebuilt after the loop from both
            // sides' ids.
            if (name == "retired.json")
            {
                continue;
            }
            if (!newer.Has(name))
            {
                files[name] = target.Bytes(name).ToArray();
            }
            else if (!target.Has(name))
            {
                files[name] = newer.Bytes(name).ToArray();
            }
            else
            {
                files[name] = MergeFile(target.Bytes(name).ToArray(), newer.Bytes(name).ToArray());
            }
        }
        // The target's retired rows, and the ids only the newer build has,
        // are written as the retired rows of the result.
        CatalogIds older = CatalogIds.Of(CatalogSet.From(target));
        CatalogIds newest = CatalogIds.Of(CatalogSet.From(newer));
        RetiredRows kept = CatalogSet.From(target).Get(RetiredRows.Part);
        // Per kind, the target's retired ids come first, then the newer build's ids the target
        // lacks. Write removes ids that appear on both sides.
        Dictionary<CatalogKind, IEnumerable<string>> rejoin = RetiredRows.Lists.Keys
            .ToDictionary(k => k, k => kept.Of(k).Concat(newest.Of(k).Where(id => !older.Of(k).Contains(id))));
        // With no id in any kind, the result has no retired.json at all, even if the target
        // shipped an empty one.
        if (rejoin.Values.Any(v => v.Any()))
        {
            files["retired.json"] = Encoding.UTF8.GetBytes(RetiredRows.Write(rejoin));
        }
        return files.ToList();
    }

    /// <summary>
    /// Merges one file: the target's rows (by id or by <c>model</c>) win and the
    /// missing ones come along from the newer file. Whatever is not an object
    /// tree of rows keeps the target's bytes.
    /// </summary>
    private static byte[] MergeFile(byte[] target, byte[] newer)
    {
        if (Parse(target) is not JsonObject onto || Parse(newer) is not JsonObject extra)
        {
            return target;
        }
        bool changed = false;
        // Only fields both files have are merged; a top-level field that only the newer file has
        // is left out.
        foreach (KeyValuePair<string, JsonNode?> field in extra)
        {
            // The key comes from the newer array's first row. An empty array, or one whose first
            // row has neither id nor model, is not merged, and the target's array stays.
            if (field.Value is JsonArray newRows && onto.TryGetPropertyValue(field.Key, out JsonNode? n)
                && n is JsonArray oldRows && KeyOf(newRows) is string key)
            {
                HashSet<string> had = oldRows.OfType<JsonObject>().Select(o => (string?)o[key]).ToHashSet(StringComparer.Ordinal);
                foreach (JsonObject row in newRows.OfType<JsonObject>())
                {
                    string? id = (string?)row[key];
                    // Rows without the key are skipped, and had.Add also drops a newer row that
                    // repeats an id already appended.
                    if (id is not null && had.Add(id))
                    {
                        // Cloned because a node can have only one parent, so the newer tree's row
                        // cannot be added as it is.
                        oldRows.Add(row.DeepClone());
                        changed = true;
                    }
                }
            }
            else if (field.Value is JsonObject newKeys && onto.TryGetPropertyValue(field.Key, out JsonNode? m)
                && m is JsonObject oldKeys)
            {
                // Keyed maps merge key by key, the target winning.
                foreach (KeyValuePair<string, JsonNode?> pair in newKeys)
                {
                    // Only one level deep: a key both maps have keeps the target's value whole,
                    // and its nested contents are not merged.
                    if (!oldKeys.ContainsKey(pair.Key))
                    {
                        oldKeys[pair.Key] = pair.Value?.DeepClone();
                        changed = true;
                    }
                }
            }
        }
        // With nothing added, the original bytes come back unchanged, comments and BOM included.
        // Any change rewrites the file indented and without them.
        return changed ? Encoding.UTF8.GetBytes(onto.ToJsonString(new JsonSerializerOptions { WriteIndented = true })) : target;
    }

    /// <summary>Parses a file's bytes, or null when they are not JSON.</summary>
    private static JsonNode? Parse(byte[] bytes)
    {
        // A leading BOM is stripped; comments and trailing commas are tolerated.
        ReadOnlySpan<byte> span = bytes;
        if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            span = span[3..];
        }
        JsonDocumentOptions options = new()
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        // Only malformed JSON is turned into null; other exceptions propagate.
        try
        {
            return JsonNode.Parse(span, documentOptions: options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A field's row key: <c>id</c> when it has one, else <c>model</c>. The whole
    /// array is keyed by whatever its first object row has.
    /// </summary>
    private static string? KeyOf(JsonArray rows)
        => rows.FirstOrDefault() is not JsonObject first
            ? null
            : first.ContainsKey("id") ? "id" : first.ContainsKey("model") ? "model" : null;
}
