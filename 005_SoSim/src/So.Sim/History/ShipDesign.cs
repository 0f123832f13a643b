/*
 * Types for reading a ship design library with System.Text.Json: named tables of weighted parts
 * with tags and exclusions, nested string maps and per-key base aggression. ShipVocabulary carries
 * an aggression value plus code arrays for each visual category.
 */
namespace So.Sim.History;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using So.Catalog;

/// One entry of a ship design parts table.
public sealed class ShipPart
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public double Weight { get; set; } = 1.0;
    public string[] Tags { get; set; } = [];
    public string[] Never { get; set; } = [];
}

/// The ship design library: parts tables, maps and base aggression values.
public sealed class ShipDesignLibraryFile
{
    public int Version { get; set; }
    public Dictionary<string, ShipPart[]> Tables { get; set; } = [];
    public Dictionary<string, Dictionary<string, string[]>> Maps { get; set; } = [];
    /// <summary>
    /// Binds this property to the snake-case "aggression_base" key, which would not match the
    /// property name by default.
    /// </summary>
    [JsonPropertyName("aggression_base")]
    public Dictionary<string, int> AggressionBase { get; set; } = [];
}

public sealed record ShipVocabulary(
    int Aggression, string[] Hulls, string[] Materials, string[] Propulsion, string[] Weapons,
    string[] Utility, string[] Surface, string[] Wear, string[] Livery, string[] Emblems,
    string[] Signals)
{
    /// <summary>
    /// Yields every code from hulls through signals in that order, keeping duplicates; the chain is
    /// rebuilt on each read.
    /// </summary>
    public IEnumerable<string> Codes => Hulls.Concat(Materials).Concat(Propulsion)
        .Concat(Weapons).Concat(Utility).Concat(Surface).Concat(Wear)
        .Concat(Livery).Concat(Emblems).Concat(Signals);
}
