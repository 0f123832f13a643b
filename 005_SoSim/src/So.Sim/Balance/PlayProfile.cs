namespace So.Sim.Balance;

/// <summary>How much a simulated player plays; <c>FleetConfig.HoursPerWeek</c> and <c>FleetConfig.ProfileShare</c>
/// are read in this order (25, 12, 5 and 40 hours a week).</summary>
public enum PlayProfile : byte
{
    Regular,
    Casual,
    Light,
    Hardcore,
}
