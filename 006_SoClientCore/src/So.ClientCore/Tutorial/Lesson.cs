using System.Text.Json;

namespace So.ClientCore.Tutorial;

/// <summary>What a step waits for: a state of the world or the view, named by <see cref="Kind"/>
/// ("speed_above", "near", "docked", ...), about <see cref="Target"/> (a body, a drone, a place, a
/// number), and, where set, no faster than <see cref="SpeedBelow"/>.</summary>
public sealed record Condition(string Kind, string? Target = null, double SpeedBelow = 0);

/// <summary>One step of a lesson: the line said, the condition waited on, the ships it brings in
/// and the place it marks.</summary>
public sealed record Step(string Id, string Say, Condition Wait, SpawnDef[]? Spawn = null, MarkerDef? Marker = null);

/// <summary>One tutorial lesson, as written in lessons/*.json: where the ship starts, what is
/// around it, what the pilot holds and owns, and the steps in order.</summary>
public sealed record Lesson(
    string Id,
    string Title,
    Step[] Steps,
    int Number = 0,
    string? Summary = null,
    double ViewWidth = 0,
    string? System = null,
    StartDef? Start = null,
    BodyDef[]? Bodies = null,
    RockDef[]? Rocks = null,
    CargoDef[]? Cargo = null,
    FieldDef? Field = null,
    StockDef[]? Storage = null,
    FleetDef[]? Fleet = null,
    long Credits = 0,
    ColonyDef? Colony = null)
{
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Read one lesson file.</summary>
    public static Lesson Load(string file) =>
        JsonSerializer.Deserialize<Lesson>(File.ReadAllText(file), Options)
        ?? throw new InvalidDataException($"{file}: no lesson.");

    /// <summary>Every lesson in the folder, in lesson order (then by file name).</summary>
    public static List<Lesson> LoadAll(string folder) =>
        !Directory.Exists(folder) ? new List<Lesson>()
        : Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.Ordinal).Select(Load)
            .OrderBy(l => l.Number).ToList();

    /// <summary>The number a lesson is shown under: its own, or its place in the list.</summary>
    public static int Shown(IReadOnlyList<Lesson> lessons, int index) =>
        index >= 0 && index < lessons.Count && lessons[index].Number > 0 ? lessons[index].Number : index + 1;
}
