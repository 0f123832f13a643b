/*
 * Holds the mutable state of one running encounter, such as its scenario, current step, variables,
 * facts, party, object and port, and turns it into JSON and back with default System.Text.Json
 * settings. Library is excluded from the JSON, so a run read back through FromJson has no catalog
 * until the caller sets one.
 */
using System.Text.Json;

namespace So.Sim.Encounters;

public sealed class EncounterRun
{
    public long Instance { get; set; }
    public ulong Seed { get; set; }
    public long Created { get; set; }
    public int Await { get; set; }
    public string Scenario { get; set; } = "";
    public string Step { get; set; } = "";
    public string Trigger { get; set; } = "";
    public Dictionary<string, string> Vars { get; set; } = new(StringComparer.Ordinal);
    public List<string> Facts { get; set; } = [];
    public List<uint> Ships { get; set; } = [];
    public List<string> Party { get; set; } = [];
    public string Chooser { get; set; } = "";
    public string Rider { get; set; } = "";
    public string Nature { get; set; } = "";
    public List<string> Crew { get; set; } = [];
    public double Held { get; set; }
    public double Elapsed { get; set; }
    public string Alien { get; set; } = "";
    public EncounterObject? Object { get; set; }
    public uint ObjectId { get; set; }
    public uint ObjectSystem { get; set; }
    public double ObjectX { get; set; }
    public double ObjectY { get; set; }
    public uint PortSystem { get; set; }
    public uint PortBody { get; set; }
    public int JobsIssued { get; set; }
    public bool Chained { get; set; }
    public bool Public { get; set; }
    public uint People { get; set; }
    /// Transient, never serialised.
    [System.Text.Json.Serialization.JsonIgnore]
    public EncounterCatalog? Library { get; set; }

    /// Opaque JSON for the host.
    public string Json() => JsonSerializer.Serialize(this);
    /// Parse a run's JSON; null for unset or unreadable data.
    public static EncounterRun? FromJson(string? json)
    {
        // Null or empty input returns null without trying to parse.
        if (string.IsNullOrEmpty(json)) { return null; }
        // Malformed JSON is caught and yields null, as does the literal null.
        try { return JsonSerializer.Deserialize<EncounterRun>(json); }
        catch (JsonException) { return null; }
    }
}
