namespace So.Sim.World;

/// <summary>The ring of a gravity well a point stands in, outermost first; <see cref="None"/> outside it.</summary>
public enum WellZone : byte
{
    None, Well, Proximity, Tidal, NoReturn, Horizon,
}
