namespace So.Sim.World;

/// <summary>Where a halo burst's pulse stands: quiet, warning, or the cone firing.</summary>
public enum HaloPhase : byte
{
    Quiet, Warning, Cone,
}
