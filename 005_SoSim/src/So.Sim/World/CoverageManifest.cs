using System.Text.Json.Serialization;

namespace So.Sim.World;

/// <summary>JSON shape of <c>coverage.json</c>.</summary>
public sealed class CoverageManifest
{
    public string? Comment { get; set; }
    /// <summary>
    /// A manifest with no groups key yields an empty list rather than null.
    /// </summary>
    public List<CoverageGroup> Groups { get; set; } = new();
}

/// <summary>One coverage group: an id, optional title and source, plus its entry list.</summary>
public sealed class CoverageGroup
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? Source { get; set; }
    public List<CoverageEntry> Entries { get; set; } = new();
}

/// <summary>One entry: id, status, optional bounds, owning slice and reason.</summary>
public sealed class CoverageEntry
{
    /// <summary>
    /// Defaults to an empty string, so an entry missing its id reads as "" rather than null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    public int? Min { get; set; }
    public double? Per100k { get; set; }
    /// <summary>
    /// Pins the JSON key to max100k whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("max100k")]
    public double? Max100k { get; set; }
    public string? Slice { get; set; }
    public string? Reason { get; set; }
}
