/*
 * Represents a mineable rock as an immutable value. Its grade and spin come from hashing its id,
 * and WithTonnes recomputes its radius from the tonnes left.
 */
using System.Runtime.CompilerServices;
using System;

namespace So.Sim.Mining;

public readonly record struct Asteroid(
	uint Id,
	Vec2 Position,
	double Radius,
	OreType Ore,
	double Tonnes,
	double StartTonnes)
{
	public const uint FirstId = 16_777_216;

	public const double MinRadius = 0.5;

	public static bool IsAsteroidId(uint id) => id >= FirstId;

	/// <summary>
	/// Tiers below 2 get grade 1. Higher tiers hash the id to a grade between 0.3 and 0.7, rounded
	/// to two places.
	/// </summary>
	public static double GradeOf(uint id, OreType ore)
	{
		if (Ores.Tier(ore) < 2) return 1;
		var value = id * 2654435761u;
		value ^= value >> 16;
		value *= 0x85EBCA6B;
		value ^= value >> 13;
		return Math.Round(0.3 + 0.4 * (value & 0xFFFF) / 65535.0, 2);
	}

	public double Grade => GradeOf(Id, Ore);

	public bool Depleted => Tonnes <= 0;

	public static double RadiusFor(double tonnes) => Snap(2.5 * Math.Sqrt(tonnes));

	public static double SizeFor(double tonnes, double startTonnes)
	{
		// If nothing has been taken, the radius is the full one; for example, 100 t gives 2.5 ×
		// √100 = 25. A partly mined rock scales that radius by DetMath.CbrtUnit of the fraction
		// left and never goes below MinRadius.
		if (startTonnes <= 0 || tonnes >= startTonnes) return RadiusFor(Math.Max(0, startTonnes));
		var remaining = Math.Max(0, tonnes) / startTonnes;
		return Math.Max(MinRadius, Snap(2.5 * Math.Sqrt(startTonnes) * DetMath.CbrtUnit(remaining)));
	}

	/// <summary>
	/// A depleted rock keeps its last radius rather than being resized.
	/// </summary>
	public Asteroid WithTonnes(double tonnes) => this with
	{
		Tonnes = tonnes, Radius = tonnes <= 0 ? Radius : SizeFor(tonnes, StartTonnes),
	};

	public static double SpinFor(uint id)
	{
		var value = id * 2654435761u;
		value ^= value >> 15;
		value *= 0x2C1B3C6D;
		value ^= value >> 12;
		// The top hash byte sets a magnitude between 0.04 and 0.16, and bit 3 sets the sign.
		var magnitude = 0.04 + 0.12 * ((value >> 24) & 0xFF) / 255.0;
		return (value >> 3 & 1) != 0 ? -magnitude : magnitude;
	}

	public static double Snap(double metres) => Math.Round(metres * 16) / 16;
}
