using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace So.Assets;

/// <summary>
/// The decal layout: each printable piece as a box on the surface, and the surface area
/// it is measured against. Written beside the <c>.glb</c> as <c>decals.json</c>, and read
/// back by <see cref="FromJson"/> or <see cref="Beside"/>.
/// </summary>
/// <param name="Decals">
/// One per printable piece. <see cref="DecalBox.Slot"/> names the part it belongs to.
/// </param>
/// <param name="TopArea">
/// The mesh's total surface area, for <see cref="Coverage"/>. Zero means unknown.
/// </param>
public sealed record DecalLayout(
    string Source, IReadOnlyList<DecalBox> Decals, float TopArea)
{
    /// <summary>No decals and no measurement.</summary>
    public static readonly DecalLayout Empty = new("none", [], 0f);

    /// <summary>The file, beside the mesh it lays decals on.</summary>
    public const string FileName = "decals.json";

    /// <summary>The document version; files with another version are not read.</summary>
    public const int Version = 1;

    /// <summary>Every decal aimed at one slot.</summary>
    public IEnumerable<DecalBox> Of(string slot) => Decals.Where(d => d.Slot == slot);

    /// <summary>
    /// The same layout, grown or shrunk: box centres and half-sizes scale linearly,
    /// the surface area by the square.
    /// </summary>
    public DecalLayout Scaled(float scale) => scale == 1f ? this : this with
    {
        Decals = [.. Decals.Select(d => d with
        {
            Centre = d.Centre * scale,
            HalfU = d.HalfU * scale,
            HalfV = d.HalfV * scale,
            HalfN = d.HalfN * scale,
        })],
        TopArea = TopArea * scale * scale,
    };

    /// <summary>
    /// What fraction of the surface area the decals cover; zero when the area is unknown.
    /// </summary>
    public float Coverage => TopArea > 0 ? Decals.Sum(d => d.Area) / TopArea : 0f;

    // ------------------------------------------------------------ json

    public string ToJson() => new JsonObject
    {
        ["version"] = Version,
        ["source"] = Source,
        ["top_area"] = Math.Round(TopArea, 3),
        ["decals"] = new JsonArray([.. Decals.Select(d => (JsonNode)new JsonObject
        {
            ["slot"] = d.Slot,
            ["centre"] = V(d.Centre),
            ["u"] = V(d.U),
            ["v"] = V(d.V),
            ["n"] = V(d.N),
            ["size"] = new JsonArray(
                Math.Round(d.HalfU * 2, 4), Math.Round(d.HalfV * 2, 4), Math.Round(d.HalfN * 2, 4)),
        })]),
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Back from a file, or <see langword="null"/> when it is not a readable layout:
    /// another <see cref="Version"/>, or malformed JSON.
    /// </summary>
    public static DecalLayout? FromJson(string json)
    {
        // A value of the wrong JSON type throws from GetValue, which the filter below turns into
        // null.
        try
        {
            // A file with no version compares null against Version and is rejected like any other
            // version.
            if (JsonNode.Parse(json) is not JsonObject o || o["version"]?.GetValue<int>() != Version)
                return null;
            var decals = new List<DecalBox>();
            foreach (var n in o["decals"]?.AsArray() ?? [])
            {
                // An entry without a slot name or without a three-number size is skipped, and the
                // rest of the file still loads.
                if (n is not JsonObject d || d["slot"]?.GetValue<string>() is not { } slot)
                    continue;
                if (d["size"] is not JsonArray s || s.Count != 3) continue;
                // The file stores full box lengths and the record keeps half-sizes, so each is
                // halved on the way back in: a size of 0.3 reads as a half-size of 0.15.
                decals.Add(new DecalBox(slot, Vec(d["centre"]), Vec(d["u"]), Vec(d["v"]), Vec(d["n"]),
                    s[0]!.GetValue<float>() / 2, s[1]!.GetValue<float>() / 2, s[2]!.GetValue<float>() / 2));
            }
            // A missing top_area leaves the area unknown, so Coverage reports zero.
            return new DecalLayout(
                o["source"]?.GetValue<string>() ?? "file", decals, o["top_area"]?.GetValue<float>() ?? 0f);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>The layout saved beside a mesh, or <see langword="null"/> when there is none.</summary>
    public static DecalLayout? Beside(string glb)
    {
        // A bare file name gives an empty directory, so the file is looked for in the current
        // directory.
        var path = Path.Combine(Path.GetDirectoryName(glb) ?? ".", FileName);
        try { return File.Exists(path) ? FromJson(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Rounding to four places means a round trip is not exact: 0.123456 comes back as 0.1235.
    /// </summary>
    internal static JsonArray V(Vector3 v) => new() { Math.Round(v.X, 4), Math.Round(v.Y, 4), Math.Round(v.Z, 4) };
    /// <summary>
    /// A missing or wrong-length vector reads as zero instead of failing the whole layout.
    /// </summary>
    internal static Vector3 Vec(JsonNode? n) => n is JsonArray a && a.Count == 3
        ? new(a[0]!.GetValue<float>(), a[1]!.GetValue<float>(), a[2]!.GetValue<float>())
        : Vector3.Zero;
}
