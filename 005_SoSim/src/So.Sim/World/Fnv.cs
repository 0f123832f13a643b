/*
 * Folds a star system's fields, bodies, belts, phenomena and sites into a 64-bit FNV-1a hash in a
 * fixed order. Create it with new Fnv(), call Walk, then read Value. Every helper ends in Mix,
 * which feeds a value as eight bytes, low byte first.
 */
using System;

namespace So.Sim.World;

/// <summary>
/// An FNV-1a style hash over the data of a star system.
/// </summary>
internal struct Fnv
{
	public ulong Value;

	/// <summary>
	/// Starts from the FNV-1a 64-bit offset basis; default(Fnv) would start at zero instead.
	/// </summary>
	public Fnv() => this.Value = 1469598103934665603UL;

	public void Mix(ulong v)
	{
		for (var i = 0; i < 8; i++)
		{
			// XOR before multiplying by the FNV prime is the FNV-1a order.
			this.Value = (this.Value ^ (v & 0xFF)) * 1099511628211UL;
			v >>= 8;
		}
	}

	/// <summary>
	/// Hashes the bit pattern, so 0.0 and -0.0 give different results.
	/// </summary>
	public void D(double v) => this.Mix((ulong)BitConverter.DoubleToInt64Bits(v));

	public void S( string s)
	{
		// The length prefix separates adjacent strings: "ab","c" and "a","bc" hash differently.
		this.Mix((ulong)s.Length);
		foreach (var c in s) this.Mix(c);
	}

	public void Walk( StarSystem s)
	{
		this.Mix(s.Id); this.S(s.Name); this.D(s.MapPosition.X); this.D(s.MapPosition.Y);
		this.Mix((byte)s.Star); this.Mix((byte)s.Archetype);
		this.D(s.SectorRadius); this.D(s.StarKeepOut);
		this.Mix((ulong)s.CoreDepth);
		this.D(s.Security); this.S(s.Faction); this.S(s.Signature);
		this.Mix(s.HandBuilt ? 1UL : 0UL);
		foreach (var b in s.Bodies)
		{
			this.Mix(b.Id); this.S(b.Name); this.Mix((ulong)b.Kind); this.Mix((byte)b.Class);
			this.D(b.Position.X); this.D(b.Position.Y); this.D(b.Radius);
			this.Mix(b.Protected ? 1UL : 0UL); this.Mix(b.Parent); this.Mix(b.Rings ? 1UL : 0UL);
			if (b.Restricted) this.Mix(0x29B2_0002UL);
			// Packs Thermal into bits 0–7, Size into 8–15 and Sudarsky into 16–23; it is skipped
			// when all three are zero.
			if ((byte)b.Thermal != 0 || (byte)b.Size != 0 || (byte)b.Sudarsky != 0)
				this.Mix((byte)b.Thermal | ((ulong)(byte)b.Size << 8) | ((ulong)(byte)b.Sudarsky << 16));
		}
		if (!s.Spectral.IsNone) this.Mix(s.Spectral.Packed);
		foreach (var f in s.Belts)
		{
			this.Mix(f.Seed); this.D(f.Centre.X); this.D(f.Centre.Y);
			this.D(f.RadiusAlong); this.D(f.RadiusAcross); this.Mix((ulong)f.AngleDegrees);
			this.Mix((ulong)f.Count); this.D(f.MinTonnes); this.D(f.MaxTonnes);
			for (var i = 0; i < f.Mix.Length; i++)
			{
				// Entries 0–10 are always mixed; later entries only when nonzero.
				if (i < 11 || f.Mix[i] != 0) this.D(f.Mix[i]);
			}
			if (f.Arc is { } a)
			{
				this.D(a.Centre.X); this.D(a.Centre.Y); this.D(a.Radius);
				this.Mix((ulong)a.From); this.Mix((ulong)a.Span); this.D(a.HalfWidth); this.D(a.ClearOfStar);
			}
			if (f.Tailings) this.Mix(0x7A11_1265UL);
		}
		foreach (var b in s.Phenomena) this.S(b);
		foreach (var p in s.Sites) { this.S(p.Phenomenon); this.D(p.Position.X); this.D(p.Position.Y); }
	}
}
