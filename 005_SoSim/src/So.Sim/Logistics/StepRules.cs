/*
 * Holds the flags and timings that modify one story step. The derived properties group them, and
 * Watches also holds whenever a step carries cargo.
 */
namespace So.Sim.Logistics;

public sealed record StepRules(bool NoFire = false, double SilentUnder = 0.0, bool KeepCargo = false, double DeadlineMinutes = 0.0, double Tolerance = 0.0, double RipenMinutes = 0.0, bool AtTide = false, double ReopenMinutes = 0.0, bool RestartLine = false)
{
	/// <summary>
	/// Every field keeps its default here, so Waits, CarriesCargo and Watches are all false.
	/// </summary>
	public static readonly StepRules None = new StepRules();

	public bool Waits
	{
		get
		{
			if (!(RipenMinutes > 0.0))
			{
				return AtTide;
			}
			return true;
		}
	}

	public bool CarriesCargo
	{
		get
		{
			if (!KeepCargo)
			{
				return Tolerance > 0.0;
			}
			return true;
		}
	}

	public bool Watches
	{
		get
		{
			if (!NoFire && !(SilentUnder > 0.0))
			{
				return CarriesCargo;
			}
			return true;
		}
	}
}
