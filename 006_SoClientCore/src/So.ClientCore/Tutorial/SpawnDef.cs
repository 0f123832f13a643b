/*
 * Immutable positional records define spawned entities, a marker, bodies and a field, each placed
 * by X and Y; omitted optional values default to zero, null, false or "planet".
 */
namespace So.ClientCore.Tutorial;
#pragma warning disable SO0005

public sealed record SpawnDef(string Name, string Kind, double X = 0, double Y = 0, double Radius = 0, int FireEvery = 0, double Shield = 0, double Armour = 0, double Hull = 0, string? Label = null, double Cargo = 0, string? Item = null, double Quantity = 0, bool Hostile = false);

public sealed record MarkerDef(string? Target = null, double X = 0, double Y = 0);

public sealed record BodyDef(uint Id, string Name, double X, double Y, double Radius, string Kind = "planet");

/// <summary>
/// No check here ties MinTonnes to MaxTonnes or fixes the length of Mix.
/// </summary>
public sealed record FieldDef(ulong Seed, double X, double Y, double RadiusAlong, double RadiusAcross, int Angle, int Count, double MinTonnes, double MaxTonnes, double[]? Mix = null);
