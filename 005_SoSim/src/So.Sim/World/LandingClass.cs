namespace So.Sim.World;

/// <summary>Whether and how a ship may set down on a body.</summary>
public enum LandingClass : byte
{
    None, Port, Scenic, NoLanding,
}
