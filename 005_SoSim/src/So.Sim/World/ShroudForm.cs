namespace So.Sim.World;

/// <summary>How a nebula shroud lies over a sector.</summary>
public enum ShroudForm : byte
{
    None, Full, Core, Bank,
}
