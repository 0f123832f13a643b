namespace So.Sim.History;

/// <summary>One fixed plate on a dead site.</summary>
public sealed class PlateDef
{
    public string Ring { get; set; } = "";
    public string Needs { get; set; } = "";
    public string[] Lines { get; set; } = System.Array.Empty<string>();
}

/// <summary>The danger map a dead site carries: its kinds, how many, and the spread in jumps.</summary>
public sealed class DangerMapDef
{
    public string[] Kinds { get; set; } = System.Array.Empty<string>();
    /// <summary>
    /// These defaults apply when the JSON omits the field. The Jumps default of 12 matches
    /// SpreadJumps but is a separate value.
    /// </summary>
    public int Count { get; set; } = 6;
    public int Jumps { get; set; } = 12;
}

/// <summary>One dead site's volume pass.</summary>
public sealed class VolumesDef
{
    public int Count { get; set; } = 9;
    public int HazardFrom { get; set; } = 4;
    public double Share { get; set; } = 0.06;
}
