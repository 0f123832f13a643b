namespace So.Sim.World;

/// <summary>The outline a generated nebula is drawn in.</summary>
public enum NebulaShapeClass : byte
{
    Round, Lobed, Elongated, Filament, Thin,
}
