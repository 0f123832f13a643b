using So.Catalog;

namespace So.Sim.Fitting;

/// <summary>
/// The calcine module is a fiction told in numbers, and so is the shard
/// set that follows it. A weapon or a screen can move several stats at
/// once, so its field costs the sum of the DBP shift on every stat it
/// actually moves — parts, free edges and spends against the same
/// per-unit prices — and, bought free or paid for, the line must stay
/// inside the envelope the ladder uses for everything else. There is no
/// separate "limit" column to drift away from the price: the line that
/// is sold is the line that is audited, and two that moved oppositely
/// could not both have passed.
/// </summary>
public static class ModuleBudget
{
	// The SOS ladder's per-unit price and its envelope, restated for the
	// trend check. Kept in step with SosLadder.DbpClamp and LimitTolerance.
	public const double DamagePer10 = 10;      // damage: 1% = 1.0 DBP
	/// <summary>
	/// Each *Per10 constant prices a 10% move. For example, sighting_lance's range +30% costs 3 * 6
	/// = 18 DBP.
	/// </summary>
	public const double RangePer10 = 6;        // range: 1% = 0.6 DBP
	public const double TrackingPer10 = 3;     // tracking: 1% = 0.3 DBP
	/// <summary>
	/// A draw cut earns credit at this rate, so AiDrawMove is 0.7 * 6 = 4.2 DBP.
	/// </summary>
	public const double DrawPer10 = 6;         // draw: -1% = +0.6 DBP
	public const double DampenerCutPerPoint = 2;      // shield/armor damage: 1.0 pt = 2 DBP
	public const double DampenerThrustPerPoint = 0.5; // shield/armor thrust: 1% = 0.5 DBP
	public const double DampenerReachDbp = 30;        // optimal and falloff: 0.1 mult = 3 DBP
	/// <summary>
	/// A range cut is refunded at 5 per 10%, below the 6 that a range gain costs. corroding_lance's
	/// -30% therefore frees 3 * 5 = 15 DBP.
	/// </summary>
	public const double RangeRefundPer10 = 5;         // range refund on a burn or corroders: 1% = 0.5 DBP

	// The dampener edges, restated. `StatLimits.json` carries them too,
	// and the `calcine-stat-limits` expectation reads the file and pins
	// that it still says 1.05/0.015; the constructs cite the literal.
	public const double ProtocolDampenerReach = 1.05;
	public const double ProtocolDampenerCut = 0.015;
	/// <summary>
	/// The grown cut is negative, so it runs the opposite way to the protocol cut.
	/// </summary>
	public const double GrownDampenerReach = 0.85;
	public const double GrownDampenerCut = -0.0375;

	public const double Envelope = 0.05;

	/// <summary>The price of an AI module's 10% draw cut.</summary>
	public const double AiDrawMove = 0.7 * DrawPer10;

	/// <summary>One free line of a protocol weapon, exactly.</summary>
	public static double ProtocolWeaponOverspend() =>
		3.200000000000008; // 3.2, to floating point

	/// <summary>
	/// Whether a shift's whole stat block sits where the line's price
	/// allows: no stat above 1.5 times its reference, and a main
	/// weapon's damage no lower than 0.6 times it.
	/// </summary>
	public static bool WithinStatLimits(double ratio, bool main) =>
		ratio <= 1.500000001 && (!main || ratio >= 0.599999999);

	/// <summary>
	/// A ledger, priced leg by leg in the ladder's own DBP per unit.
	/// Frees cost what they save; spends cost what they sell — and a
	/// module only prices a statement its species can make, so a rider is
	/// never bought on a hull whose people do not know it exists.
	/// </summary>
	public sealed record Ledger(
		string Family,
		(string What, double Dbp)[] Frees,
		(string What, double Dbp)[] Spends)
	{
		/// <summary>
		/// A positive Net is an overspend and a negative one is a saving. An empty side sums to 0.
		/// sighting_lance frees 10 + 5 + 10.2 = 25.2 and spends 18 + 3 + 4.2 = 25.2, so it nets to
		/// about 0. interval_battery frees 15 and spends 15 + 4.2, so it nets 4.2.
		/// </summary>
		public double Net =>
			Spends.Sum(s => s.Dbp) - Frees.Sum(f => f.Dbp);
	}

	/// <summary>
	/// The calcine module's got. The constructs shift a standard weapon's
	/// block on top of the module's own, so a field that moves damage and
	/// tracking and draw and range at once has to be able to pay for all
	/// of it, and to say what each part is.
	/// </summary>
	public static readonly Ledger[] CalcineLedgers =
	[
		new("sighting_lance",
			[("damage -10%", DamagePer10),
			 ("0.5 s warm-up", 5),
			 ("x0.6 inside 40% of reach", 10.2)],
			[("range +30%", 3 * RangePer10),
			 ("tracking +10%", TrackingPer10),
			 ("draw -10%", AiDrawMove)]),
		new("interval_battery",
			[("damage -10%", DamagePer10),
			 ("range -10%", RangeRefundPer10)],
			[("formation +5% to +15%", 10 + 5),
			 ("draw -10%", AiDrawMove)]),
		new("proof_missile",
			[("range -20%", 2 * RangeRefundPer10),
			 ("lock +0.5 s", 6)],
			[("split into three", 16),
			 ("draw -10%", AiDrawMove)]),
		new("shard_screen",
			[("capacity", 60),
			 ("regeneration", 40)],
			[("90 points for 5 s, 20 s cooldown", 100),
			 ("draw -10%", AiDrawMove)]),
		new("census_designator",
			[("damage to the 0.6 floor", 4 * DamagePer10)],
			[("range +33%", 20),
			 ("tracking +10%", TrackingPer10),
			 ("draw -10%", AiDrawMove),
			 ("the mark", 12.8)]),
	];

	/// <summary>
	/// The organic got. The worst of it is where it lands in the range —
	/// the tendril's is nearly half — and the rest is the ladder's own
	/// bill for a blinding cloud or a re-selection, since a cloud carrier
	/// may be refused but a module must be fittable.
	/// </summary>
	public static readonly Ledger[] OssariLedgers =
	[
		new("barbed_tendril",
			[("damage to the 0.6 floor", 4 * DamagePer10),
			 ("range -47%", 7 * RangeRefundPer10 * 2 / 3)],
			[("the tether", 40),
			 ("regrowing magazine", 7 * RangeRefundPer10 * 2 / 3)]),
		new("blinding_spore_pod",
			[("damage to the 0.6 floor", 4 * DamagePer10)],
			[("the blinding cloud", 40)]),
		new("swarm_launcher",
			[("range -25%", 2.5 * RangeRefundPer10)],
			[("re-targeting", 12.5)]),
		new("corroding_lance",
			[("damage to the 0.6 floor", 4 * DamagePer10),
			 ("range -30%", 3 * RangeRefundPer10)],
			[("corroded armour", 55)]),
		new("maw_crusher",
			[("damage at the short-range rate", 13.599999999999994),
			 ("range to 180 m", 25)],
			[("40% past shields", 19.3),
			 ("10% regrows armour", 19.3)]),
	];
}
