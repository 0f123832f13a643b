using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace So.Sim.World;

// The hand-authored bootstrap answer set, deserialised from the embedded resource
// (ADR-0074).
internal static class SolData
{
    /// <summary>
    /// Reads and parses the embedded resource afresh on every call; nothing is cached. Throws if
    /// the resource is missing or the JSON is the literal null.
    /// </summary>
    public static File Load()
    {
        using Stream? source = typeof(SolData).Assembly
            .GetManifestResourceStream("So.Sim.Galaxy.sol_core.json")
            ?? throw new InvalidOperationException("sol_core.json is not embedded.");
        // Lets camelCase JSON keys bind to the PascalCase record parameters.
        JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
        // Enum fields such as Kind, Class and Star are written as names in the JSON, not numbers.
        options.Converters.Add(new JsonStringEnumConverter());
        return JsonSerializer.Deserialize<File>(source, options)
            ?? throw new InvalidOperationException("sol_core.json is empty.");
    }

    /// <summary>
    /// Rings and Restricted fall back to false when the JSON omits them.
    /// </summary>
    public sealed record BodyData(
        uint Id, string Name, BodyKind Kind, PlanetClass Class,
        double X, double Y, double Radius, bool Protected, uint Parent,
        bool Rings = false, bool Restricted = false);

    // The optional arc shapes an asteroid field around a body as its skirt (ADR-0040)
    // rather than as a wrap-around ring: a hand-seeded band between two bearings,
    // swept under presence like any other fine field (ADR-0023). The angles are
    // off-axis bearings, ADR-0028's convention.
    public sealed record BeltData(
        ulong Seed, double X, double Y, double RadiusAlong, double RadiusAcross,
        int AngleDegrees, int Count, double MinTonnes, double MaxTonnes, double[] Mix,
        ArcData Arc = null!);

    public sealed record ArcData(
        double X, double Y, double Radius, int FromDegrees, int SpanDegrees,
        double HalfWidth, double ClearOfStar);

    public sealed record SystemData(
        string Name, StarClass Star, double SectorRadius, double StarKeepOut,
        BodyData[] Bodies, BeltData[] Belts);

    // A core-gazetteer system besides the capital: its distance from Sol in light years,
    // its phenomena rolled up the same way on demand (ADR-0075), and optionally a pinned
    // planet or two that the roll leaves out.
    public sealed record SiteData(string Phenomenon, double Distance, double BearingDegrees);

    public sealed record PinnedPlanet(int Order, PlanetClass Class);

    /// <summary>
    /// Sites and Planets are declared non-nullable but are null when omitted, so readers must
    /// check. MapX and MapY are also null when absent.
    /// </summary>
    public sealed record CoreStar(
        string Name, StarClass Star, double Ly, string[] Tags,
        SiteData[] Sites = null!, double? MapX = null, double? MapY = null,
        PinnedPlanet[] Planets = null!);

    // A hand-placed, instantly recognisable place (ADR-0079): what a player might
    // call it -- a nickname, or its official name if it has no common one -- bound
    // to the body that anchors it. Zero generation cost; the broker resolves the
    // name beside the official catalogue names. `System` duplicates the gazetteer
    // name it lives in (Sol for the capital's bodies); `Body` null marks a named
    // point in the system -- a lane mouth -- rather than a body.
    public sealed record PlaceData(
        string Id, string Nickname, string Official, string Kind,
        string System, string Body);

    /// <summary>
    /// Places is null, not empty, when the JSON has no places.
    /// </summary>
    public sealed record File(SystemData Sol, List<CoreStar> Core, List<PlaceData> Places = null!);
}
