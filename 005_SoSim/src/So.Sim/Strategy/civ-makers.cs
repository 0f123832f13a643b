/*
 * Tracks whether a civ receives rare and exotic inputs steadily and caps the tier it can make. Day
 * pushes each day's intake into a 14-day bit history, resets the counters, decays exotic stock and
 * stores Cap in MakerCap.
 */
using So.Sim.Crafting;
using So.Sim.Strategy;

namespace So.Sim.Strategy;

public static class CivMakers
{
	public const int WindowDays = 14, AccessDays = 10;
	public const double RareFloor = 5.0, ExoticFloor = 1.0, ExoticHalfLifeDays = 30.0;
	public const int OpenTier = 3, R2Tier = 4, M3Tier = 5;
	public const double ExoticOrderUnits = 2;
	private const int Mask = (1 << WindowDays) - 1;

	/// <summary>
	/// Access requires intake on at least 10 of the last 14 days.
	/// </summary>
	public static bool Access(int days) => System.Numerics.BitOperations.PopCount((uint)(days & Mask)) >= AccessDays;

	public static int PeopleCap(Civ c) => c.Kind == CivKind.Major ? 6 : CivHulls.StageCapOf(c.Stage) ?? 6;

	/// <summary>
	/// Without rare access the cap is tier 3; rare access alone allows tier 4; exotic access lifts
	/// the cap to 6.
	/// </summary>
	public static int AccessCap(Civ c) => c.Kind == CivKind.Major ? 6 : !Access(c.RareDays) ? OpenTier : Access(c.ExoticDays) ? 6 : R2Tier;

	public static int Cap(Civ c) => Math.Min(PeopleCap(c), AccessCap(c));

	public static bool WantsExotic(Civ c) => c.Kind != CivKind.Major && c.Kind != CivKind.Pirate && PeopleCap(c) >= M3Tier && !Access(c.ExoticDays);

	public static string ExoticItem => TierLines.RawOf(3).First(i => i != "exotic.green_amber");

	public static void Day(Civ c)
	{
		c.RareDays = ((c.RareDays << 1) | (c.RareIn >= RareFloor - 1e-9 ? 1 : 0)) & Mask;
		c.ExoticDays = ((c.ExoticDays << 1) | (c.ExoticIn >= ExoticFloor - 1e-9 ? 1 : 0)) & Mask;
		c.RareIn = c.ExoticIn = 0;
		// A 30-day half-life; tiny remainders snap to zero.
		c.Exotic *= Math.Pow(0.5, 1.0 / ExoticHalfLifeDays);
		if (c.Exotic < 1e-6) c.Exotic = 0;
		c.MakerCap = Cap(c);
	}
}
