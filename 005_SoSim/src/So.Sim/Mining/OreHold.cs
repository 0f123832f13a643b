/*
 * Holds a cargo of ore as 22 tonnages, one per ore type, which are read and added through OreType
 * switches. ToArray and FromArray map between the struct and an array whose slot index is the
 * OreType's numeric value, so both depend on that enum order. FitTo uses this round trip to scale
 * a cargo down to a mass limit.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System;

namespace So.Sim.Mining;

public readonly record struct OreHold(
	double Iron,
	double NickelIron,
	double Copper,
	double WaterIce = 0,
	double Scrap = 0,
	double Bauxite = 0,
	double SilicaSand = 0,
	double CarbonRock = 0,
	double NitrogenIce = 0,
	double Sulphur = 0,
	double PhosphateRock = 0,
	double Titanium = 0,
	double Cobalt = 0,
	double Tungsten = 0,
	double Uranium = 0,
	double LithiumSalt = 0,
	double Platinum = 0,
	double Iridium = 0,
	double RareEarth = 0,
	double SingingQuartz = 0,
	double ShiverRock = 0,
	double EmberSalt = 0)
{
	public double Total => Iron + NickelIron + Copper + WaterIce + Scrap + Bauxite + SilicaSand + CarbonRock +
		NitrogenIce + Sulphur + PhosphateRock + Titanium + Cobalt + Tungsten + Uranium + LithiumSalt + Platinum +
		Iridium + RareEarth + SingingQuartz + ShiverRock + EmberSalt;

	/// <summary>
	/// An OreType outside the listed cases reads as 0 rather than throwing.
	/// </summary>
	public double this[OreType ore] => ore switch
	{
		OreType.Iron => Iron,
		OreType.NickelIron => NickelIron,
		OreType.Copper => Copper,
		OreType.WaterIce => WaterIce,
		OreType.RepairScrap => Scrap,
		OreType.Bauxite => Bauxite,
		OreType.SilicaSand => SilicaSand,
		OreType.CarbonRock => CarbonRock,
		OreType.NitrogenIce => NitrogenIce,
		OreType.Sulphur => Sulphur,
		OreType.PhosphateRock => PhosphateRock,
		OreType.Titanium => Titanium,
		OreType.Cobalt => Cobalt,
		OreType.Tungsten => Tungsten,
		OreType.Uranium => Uranium,
		OreType.LithiumSalt => LithiumSalt,
		OreType.Platinum => Platinum,
		OreType.Iridium => Iridium,
		OreType.RareEarth => RareEarth,
		OreType.SingingQuartz => SingingQuartz,
		OreType.ShiverRock => ShiverRock,
		OreType.EmberSalt => EmberSalt,
		_ => 0,
	};

	/// <summary>
	/// Returns a changed copy and leaves this one as it is. An unlisted OreType returns the hold
	/// unchanged. Negative tonnes are added as given, without clamping.
	/// </summary>
	public OreHold Add(OreType ore, double tonnes) => ore switch
	{
		OreType.Iron => this with { Iron = Iron + tonnes },
		OreType.NickelIron => this with { NickelIron = NickelIron + tonnes },
		OreType.Copper => this with { Copper = Copper + tonnes },
		OreType.WaterIce => this with { WaterIce = WaterIce + tonnes },
		OreType.RepairScrap => this with { Scrap = Scrap + tonnes },
		OreType.Bauxite => this with { Bauxite = Bauxite + tonnes },
		OreType.SilicaSand => this with { SilicaSand = SilicaSand + tonnes },
		OreType.CarbonRock => this with { CarbonRock = CarbonRock + tonnes },
		OreType.NitrogenIce => this with { NitrogenIce = NitrogenIce + tonnes },
		OreType.Sulphur => this with { Sulphur = Sulphur + tonnes },
		OreType.PhosphateRock => this with { PhosphateRock = PhosphateRock + tonnes },
		OreType.Titanium => this with { Titanium = Titanium + tonnes },
		OreType.Cobalt => this with { Cobalt = Cobalt + tonnes },
		OreType.Tungsten => this with { Tungsten = Tungsten + tonnes },
		OreType.Uranium => this with { Uranium = Uranium + tonnes },
		OreType.LithiumSalt => this with { LithiumSalt = LithiumSalt + tonnes },
		OreType.Platinum => this with { Platinum = Platinum + tonnes },
		OreType.Iridium => this with { Iridium = Iridium + tonnes },
		OreType.RareEarth => this with { RareEarth = RareEarth + tonnes },
		OreType.SingingQuartz => this with { SingingQuartz = SingingQuartz + tonnes },
		OreType.ShiverRock => this with { ShiverRock = ShiverRock + tonnes },
		OreType.EmberSalt => this with { EmberSalt = EmberSalt + tonnes },
		_ => this,
	};

	/// <summary>
	/// Slot i holds this[(OreType)i], so slot 4 is Scrap, read through OreType.RepairScrap.
	/// </summary>
	public double[] ToArray()
	{
		var tonnes = new double[22];
		for (var i = 0; i < tonnes.Length; i++)
			tonnes[i] = this[(OreType)i];
		return tonnes;
	}

	/// <summary>
	/// A null list gives an empty hold, and entries past the 22nd are ignored. Zero and negative
	/// entries are skipped, so a round trip through ToArray drops any negative tonnage.
	/// </summary>
	public static OreHold FromArray(IReadOnlyList<double>? tonnes)
	{
		var hold = default(OreHold);
		if (tonnes is null) return hold;
		for (var i = 0; i < Math.Min(tonnes.Count, 22); i++)
			if (tonnes[i] > 0) hold = hold.Add((OreType)i, tonnes[i]);
		return hold;
	}

	public bool OnlyFirstFive
	{
		get
		{
			// The first five slots (indices 0 to 4) are skipped. The property is true only if
			// every later slot is exactly zero.
			for (var i = 5; i < 22; i++)
				if (this[(OreType)i] != 0) return false;
			return true;
		}
	}

	public OreHold FitTo(double cargoMass)
	{
		var total = Total;
		// A hold that already fits is returned as it is.
		if (total <= cargoMass) return this;
		// A limit of zero or less, or an empty or net-negative hold, gives an empty hold instead
		// of dividing.
		if (cargoMass <= 0 || total <= 0) return default;
		// Each slot is scaled by the same ratio, so the mix is kept. For example, 200 t against a
		// 50 t limit gives a scale of 0.25, and 80 t of iron becomes 20 t.
		var scale = cargoMass / total;
		var tonnes = ToArray();
		for (var i = 0; i < tonnes.Length; i++)
			tonnes[i] *= scale;
		return FromArray(tonnes);
	}
}
