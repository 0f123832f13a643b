/*
 * Holds the player-facing text for each strange kind. Short gives a one-line headline, and Long
 * gives a list whose first entry is that headline, followed by one detail sentence for most kinds.
 * The two damage rates are shared with StrangeFields.Build, which sets them as the Dps of the
 * radiation belts it places. The same constants are formatted into the headlines, so the text
 * follows any change to the damage.
 */
namespace So.Sim.World;

/// <summary>The player-facing prose for every kind. Nothing hashed, nothing gated.</summary>
public static class StrangePlaces
{
	/// <summary>
	/// DevourRingDps is used for the GiantNeutronPair belt and LeechStreamDps for the StarBlackHole
	/// stream. The headlines format them with "0", so a fractional rate would appear rounded to a
	/// whole number.
	/// </summary>
	public const double DevourRingDps = 6,
		LeechStreamDps = 4;

	/// <summary>
	/// Headline per kind, prefixed with the upper-case form of the kind's Signature noun. The
	/// default arm gives an empty string.
	/// </summary>
	public static string Short(StrangeKind k) => k switch
	{
		StrangeKind.WideBinary =>
			"FAR SUN: a second star at the sector's rim, with worlds of its own",
		StrangeKind.Trinary =>
			"THREE SUNS: a tight pair here, a third at the far rim with worlds",
		StrangeKind.Quad =>
			"FOUR SUNS: a tight pair here, a far pair at the rim with worlds",
		StrangeKind.MixedPair =>
			"DEAD SUN AND LIVE SUN: a white dwarf feeding on a red dwarf",
		StrangeKind.Circumbinary =>
			"WORLDS ROUND A PAIR: two suns share the centre, glare doubles",
		StrangeKind.GlobularCluster =>
			"STAR KNOT: a ring of faint stars, a sky of glare",
		StrangeKind.RemnantCentred =>
			"THE SURVIVORS: frozen worlds round a dead star, tailings belts",
		StrangeKind.GiantNeutronPair =>
			$"DEVOURING PAIR: a giant and a neutron star; the stripped ring burns {DevourRingDps:0}/s",
		StrangeKind.ContactBinary =>
			$"BRIDGE OF FIRE: two stars share a neck; both heats lie on it",
		StrangeKind.StarBlackHole =>
			$"THE LEECH: a dormant black hole beside the star; its stream burns {LeechStreamDps:0}/s, contacts doubled",
		StrangeKind.Grinder =>
			"THE GRINDER: no worlds, 400 to 800 rocks turning in the middle",
		StrangeKind.Cinder =>
			"CINDER SYSTEM: every world is shattered, rubble rings the star",
		StrangeKind.RubbleSea =>
			"RUBBLE SEA: small ice and gravel rocks, a dust-lane drag current",
		StrangeKind.CometCloud =>
			"THE LONG FALL: a dozen comet tails on slow orbits",
		StrangeKind.BlackShore =>
			"THE BLACK SHORE: no star, a few cold rogue worlds",
		StrangeKind.OrphanMoons =>
			"THE STRAYS: no star, a giant with a ring of captured moons",
		StrangeKind.SleepingHole =>
			"THE SLEEPING HOLE: no star, a dormant black hole, dead rock, a lens",
		StrangeKind.VoidCell =>
			"THE NOTHING: no star, no body, nothing on the scanners",
		StrangeKind.GraveyardDrift =>
			"THE QUIET FLEET: a dead star, no live station, a drift of wreck plate",
		_ => "",
	};

	/// <summary>
	/// None gives an empty list. Kinds grouped in one arm share the same detail sentence, while
	/// each still opens with its own Short line. Any unlisted kind falls back to a one-item list
	/// holding Short's result.
	/// </summary>
	public static IReadOnlyList<string> Long(StrangeKind k) => k switch
	{
		StrangeKind.None => [],
		StrangeKind.WideBinary or StrangeKind.Trinary or StrangeKind.Quad =>
			[Short(k), "The far worlds are lit by their own sun and hold still. Drawn only: no second gravity well."],
		StrangeKind.MixedPair =>
			[Short(k), "A ribbon of stolen gas runs between the pair. Both stars' glare and heat count."],
		StrangeKind.Circumbinary =>
			[Short(k), "The worlds circle the pair's centre; each star's glare and heat counts where you fly."],
		StrangeKind.GlobularCluster =>
			[Short(k), "Few worlds. Each faint star has its own glare and heat disc."],
		StrangeKind.RemnantCentred =>
			[Short(k), "Worlds are frozen and broken. The tailings belts mine a quarter faster."],
		StrangeKind.GiantNeutronPair =>
			[Short(k), "Shields first, then armour. Keep out of the ring round the dead star."],
		StrangeKind.ContactBinary =>
			[Short(k), "A ship in the neck takes the sum of both stars' heat. Traffic keeps off the pair."],
		StrangeKind.StarBlackHole =>
			[Short(k), "The hole pulls, shears and drags frames; a deep scan resolves what the lens hides."],
		StrangeKind.Grinder or StrangeKind.Cinder or StrangeKind.RubbleSea =>
			[Short(k), "Rocks hit hull and shield. Fly slow, or mine them."],
		StrangeKind.CometCloud =>
			[Short(k), "Inside a tail: drag up to 0.35/s, sensors down to 64%."],
		StrangeKind.BlackShore or StrangeKind.OrphanMoons =>
			[Short(k), "Dark: no star light, no heat. Worlds show by ship light and scan."],
		StrangeKind.SleepingHole =>
			[Short(k), "Dark: the hole's pull and frame drag are the ordinary well's. Stay outside its ring."],
		StrangeKind.VoidCell =>
			[Short(k), "Nothing to find. A jump away is the only way out."],
		StrangeKind.GraveyardDrift =>
			[Short(k), "No port. The wreck plate belts are tailings you can mine."],
		_ => [Short(k)],
	};
}
