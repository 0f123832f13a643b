namespace So.Sim.World;

/// <summary>A body's size class, off its radius and class.</summary>
public enum SizeClass : byte
{
    None, Subterran, Terran, Superterran, Neptunian, Jovian,
}
