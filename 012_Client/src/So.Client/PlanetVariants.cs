using System;
using System.Collections.Generic;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// Catalog of alternate planet appearances, picked by deterministic dice so the
/// same body in the same system shows the same twist for everyone, every launch.
/// </summary>
internal static class PlanetVariants
{
	/// <summary>How often each variant shows, for tuning and the panel tooltip.</summary>
	public enum Tier
	{
		/// <summary>~4–8 % of eligible planets.</summary>
		Uncommon,
		/// <summary>~1–2 %.</summary>
		Rare,
		/// <summary>~0.3–0.5 %.</summary>
		VeryRare,
	}

	/// <summary>
	/// One entry. <see cref="Chance"/> is the share of ELIGIBLE planets that
	/// roll it, so it is independent of how common a planet class happens to be.
	/// </summary>
	public sealed record Variant(
		int Id,
		string Name,
		Tier Tier,
		float Chance,
		Func<PlanetClass, BodyKind, bool> Eligible,
		bool NeedsRings = false);

	/// <summary>
	/// The chosen twist for one body. <see cref="Intensity"/> is a per-planet
	/// spread (0.6–1.0) so two planets wearing the same trick are not
	/// carbon-copies of each other.
	/// </summary>
	public readonly record struct Pick(
		int Id, float Intensity, float Aux1, float Aux2)
	{
		/// <summary>No variant: the body renders exactly as it always did.</summary>
		public static readonly Pick None = default;
		/// <summary>True when a twist was picked.</summary>
		public bool Any => Id > 0;
		/// <summary>The catalog entry behind <see cref="Id"/>, or null.</summary>
		public Variant Variant => Any ? All[Id - 1] : null;
	}

	/// <summary>All variants, in roll order (the order only decides ties).</summary>
	public static readonly IReadOnlyList<Variant> All =
	[
		new(1, "Broken ring (gap and arc)", Tier.Uncommon, 0.06f,
			(c, _) => Giant(c) || c == PlanetClass.Ocean || c == PlanetClass.Rock,
			NeedsRings: true),
		new(2, "Dark dust ring", Tier.Uncommon, 0.04f,
			(c, _) => Giant(c) || c == PlanetClass.Rock,
			NeedsRings: true),
		new(3, "Double thin rings", Tier.Rare, 0.015f,
			(c, _) => Giant(c), NeedsRings: true),
		new(4, "Tilted bright ice ring", Tier.Rare, 0.01f,
			(c, _) => c == PlanetClass.Ocean || c == PlanetClass.Cryo,
			NeedsRings: true),

		new(5, "Glowing cracks", Tier.Uncommon, 0.05f,
			(c, _) => Airless(c)),
		new(6, "Glowing seas", Tier.Rare, 0.02f,
			(c, k) => c == PlanetClass.Lava || c == PlanetClass.ToxicGreenhouse
				|| (c == PlanetClass.Ice && k == BodyKind.Planet)),

		new(7, "Polar aurora ring", Tier.Uncommon, 0.06f,
			Atmosphere),
		new(8, "Extra storm set", Tier.Uncommon, 0.08f,
			(c, _) => GasGiant(c)),

		new(9, "Tar seas", Tier.Rare, 0.015f, (c, _) => c == PlanetClass.Carbon),
		new(10, "Salt flats", Tier.Uncommon, 0.05f,
			(c, _) => c == PlanetClass.Desert || c == PlanetClass.Cryo),
		new(11, "Canyon scar", Tier.Uncommon, 0.05f,
			(c, _) => c is PlanetClass.Rock or PlanetClass.Iron
				or PlanetClass.Desert),

		new(12, "Impact basin", Tier.Uncommon, 0.06f,
			(c, k) => c is PlanetClass.Rock or PlanetClass.Iron
				|| IceMoon(c, k)),
		new(13, "Ice fractures (dark lineae)", Tier.Uncommon, 0.06f,
			(c, k) => c == PlanetClass.Cryo || IceMoon(c, k)),
		new(14, "Cryo-plumes", Tier.Rare, 0.015f, IceMoon),
		new(15, "Mottled hemispheres", Tier.Rare, 0.01f,
			(c, k) => k == BodyKind.Moon && (c == PlanetClass.Rock
				|| IceMoon(c, k))),

		new(16, "Glass-bright crystal", Tier.VeryRare, 0.003f,
			(c, _) => c == PlanetClass.Cryo || c == PlanetClass.Barren),
		new(17, "Tide-locked terminator glow", Tier.Rare, 0.015f,
			(c, _) => c == PlanetClass.Lava || c == PlanetClass.Eyeball),
		new(18, "Bruised palette", Tier.Rare, 0.01f,
			(c, _) => c == PlanetClass.Steam || c == PlanetClass.Ocean),
		new(19, "Dust ocean", Tier.Rare, 0.015f,
			(c, _) => c == PlanetClass.Desert),
		new(20, "Ghost ring", Tier.VeryRare, 0.005f,
			(c, _) => c == PlanetClass.Barren),
	];

	/// <summary>
	/// True when the variant suits the body: ring variants need a ringed body,
	/// all others only need the class and kind to match.
	/// </summary>
	public static bool IsEligible(Variant v, PlanetClass cls, BodyKind kind, bool rings)
		=> (!v.NeedsRings || rings) && v.Eligible(cls, kind);

	/// <summary>
	/// Picks a body's variant (or <see cref="Pick.None"/>) with one dice roll
	/// keyed by system + body id; the chances of the eligible entries are
	/// stacked in catalog order against that roll.
	/// </summary>
	public static Pick For(
		uint systemId, uint bodyId, PlanetClass cls, BodyKind kind, bool rings)
	{
		// The key holds only the system and body ids. The class, kind and rings change which
		// entries count, never the roll.
		string key = $"planet:{systemId}:{bodyId}";
		float r = SkyMixer.U(key + ":variant");
		float acc = 0f;
		foreach (Variant v in All)
		{
			if (!IsEligible(v, cls, kind, rings))
				continue;
			// Chances stack over eligible entries only. For a ringed Rock planet: r < 0.06 gives
			// 1, < 0.10 gives 2, < 0.15 gives 5, < 0.20 gives 11, < 0.26 gives 12, else none.
			acc += v.Chance;
			// Ids are catalog positions plus one, and Pick.Variant reads All[Id - 1], so ids must
			// stay in step with the list order.
			if (r < acc)
				return Make(v.Id, key);
		}
		// Reached when r is at or above the sum of all eligible chances.
		return Pick.None;
	}

	/// <summary>
	/// Builds a pick by id using the SAME key
	/// <see cref="For(uint, uint, PlanetClass, BodyKind, bool)"/> rolls with, so a
	/// specific variant can be forced by id and render identically to the one a
	/// real body would roll.
	/// </summary>
	public static Pick Make(int id, string key)
		=> new(id, 0.6f + 0.4f * SkyMixer.U(key + ":int"),
			SkyMixer.U(key + ":a1"), SkyMixer.U(key + ":a2"));

	static bool Is(PlanetClass c, params PlanetClass[] set)
		=> Array.IndexOf(set, c) >= 0;

	/// <summary>Any giant, gas or ice.</summary>
	static bool Giant(PlanetClass c)
		=> Is(c, PlanetClass.IceGiant, PlanetClass.Giant, PlanetClass.HotGiant, PlanetClass.PuffyGiant, PlanetClass.WarmGiant, PlanetClass.ColdGiant);

	/// <summary>
	/// Adds Eyeball and Methane to the giants, so both get storms and count as Atmosphere.
	/// </summary>
	static bool GasGiant(PlanetClass c)
		=> Giant(c) || Is(c, PlanetClass.Eyeball, PlanetClass.Methane);

	/// <summary>Ice moons specifically: icy classes on a moon.</summary>
	static bool IceMoon(PlanetClass c, BodyKind k)
		=> k == BodyKind.Moon && Is(c, PlanetClass.Cryo, PlanetClass.Ice);

	/// <summary>Rocky bodies without an atmosphere.</summary>
	static bool Airless(PlanetClass c)
		=> Is(c, PlanetClass.Rock, PlanetClass.Iron,
			PlanetClass.Carbon, PlanetClass.Barren);

	/// <summary>Worlds that wear an atmosphere, including icy planets (not moons).</summary>
	static bool Atmosphere(PlanetClass c, BodyKind k)
		=> GasGiant(c)
			|| Is(c, PlanetClass.Ocean, PlanetClass.Garden, PlanetClass.Steam,
				PlanetClass.Lava, PlanetClass.Desert,
				PlanetClass.ToxicGreenhouse)
			|| (Is(c, PlanetClass.Cryo, PlanetClass.Ice) && k == BodyKind.Planet);
}
