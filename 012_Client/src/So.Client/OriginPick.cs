using System.Text.Json;

namespace So.Client;

// One page of the opening frame read from assets/tutorial/framing/origin_
// pick.json: one page per origin, with its people, start, port and ship,
// its good and bad sides, language and law.
internal sealed record OriginPage(
    string Id, string Name, string People, string Who, string Start,
    string Port, string Ship,
    IReadOnlyList<string> Good, IReadOnlyList<string> Bad,
    string Language, string Law);

internal sealed record OriginPickText(
    string Title, string Subtitle, string Shared,
    IReadOnlyList<OriginPage> Origins, string Locked,
    string RealmLine, string RealmNote, string Pick)
{
    public static string PathFor(string assetRoot) => Path.Combine(
        assetRoot, "assets", "tutorial", "framing", "origin_pick.json");

    // Null when the file cannot be read or parsed.
    public static OriginPickText? Load(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // ToArray runs the lazy Select while the document is still open. Reading the elements
            // after the using block has disposed it would throw. A missing "origins" throws
            // KeyNotFoundException, and a non-array one throws InvalidOperationException; both are
            // caught below.
            var origins = root.GetProperty("origins").EnumerateArray()
                .Select(o => new OriginPage(
                    Str(o, "id"), Str(o, "name"), Str(o, "people"),
                    Str(o, "who"), Str(o, "start"), Str(o, "port"),
                    Str(o, "ship"), List(o, "good"), List(o, "bad"),
                    Str(o, "language"), Str(o, "law")))
                .ToArray();
            return new OriginPickText(
                Str(root, "title"), Str(root, "subtitle"),
                Str(root, "shared"), origins, Str(root, "locked"),
                Str(root, "realm_line"), Str(root, "realm_note"),
                Str(root, "pick"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                               or JsonException or KeyNotFoundException
                               or InvalidOperationException)
        {
            // Exception types outside the filter are not caught and reach the caller.
            Console.Error.WriteLine(
                $"Origin page: {path} unreadable ({e.Message}).");
            return null;
        }
    }

    /// <summary>
    /// A missing or non-string field yields an empty string, so only "origins" can make the load
    /// fail.
    /// </summary>
    internal static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";

    /// <summary>
    /// Non-string items are dropped, and a missing or non-array field gives an empty list; ["a", 3]
    /// yields ["a"].
    /// </summary>
    internal static IReadOnlyList<string> List(JsonElement e, string name)
        => e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!).ToArray()
            : Array.Empty<string>();
}

// What the player chose: one of the origins and the realm, with its
// name, it opens in.
internal readonly record struct OriginPicked(
    string Origin, Guid Realm, string RealmName = "");
