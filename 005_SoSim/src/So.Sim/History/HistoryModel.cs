using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace So.Sim.History;

public sealed class HistoryElder
{
    /// <summary>The base of the elders' language ids.</summary>
    public const uint ElderLanguageBase = 4000;

    public int Id { get; set; }
    public ElderTemplate Template { get; set; }
    public ushort[] Name { get; set; } = Array.Empty<ushort>();
    public int RoseYearsAgo { get; set; }
    public int FellYearsAgo { get; set; }
    public int[] Megasites { get; set; } = Array.Empty<int>();
    public int[] Works { get; set; } = Array.Empty<int>();
    public bool Lodgers { get; set; }

    /// <summary>
    /// For Id 7 on the default base, the language is 4007. LanguageBase is not stored, so a loaded
    /// elder takes the default base.
    /// </summary>
    public uint Language => LanguageBase + (uint)Id;

    [JsonIgnore]
    public uint LanguageBase { get; set; } = ElderLanguageBase;
}

/// <summary>An object in the sky at a system: its kind, its age, and whether it burst.</summary>
public readonly record struct SkyObject(int System, SkyKind Kind, int AgeYears, bool Burst);

public sealed class HistorySkyObject
{
    public int System { get; set; }
    public SkyKind Kind { get; set; }
    public int AgeYears { get; set; }
    public bool Burst { get; set; }
    /// <summary>
    /// The value -1 marks an object with no recorded event, or no recorded burst.
    /// </summary>
    public int Event { get; set; } = -1;
    public int BurstEvent { get; set; } = -1;
}
