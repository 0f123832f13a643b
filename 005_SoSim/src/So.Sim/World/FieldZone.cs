namespace So.Sim.World;

/// <summary>Where a point stands against a space field, outermost first: clear of it, near
/// enough to be warned, at its edge, inside it, or in its core.</summary>
public enum FieldZone : byte
{
    None, Near, Edge, Inside, Core,
}
