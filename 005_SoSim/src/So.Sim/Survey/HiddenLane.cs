namespace So.Sim.Survey;
/// <summary>A lane between two systems. <paramref name="SideA"/>/<paramref name="SideB"/> name
/// which side of the lane is kept: 1 yes, 0 no, -1 unmarked.</summary>
public sealed record HiddenLane(int Index, uint A, uint B, int ClusterA, int ClusterB,
    byte WebA, byte WebB, int MapJumps, bool Crossing = false, sbyte SideA = -1,
    sbyte SideB = -1)
{
    public bool CrossWeb => WebA != WebB;
    public bool Touches(uint system) => A == system || B == system;
    /// <summary>
    /// A system that is not on the lane comes back as itself.
    /// </summary>
    public uint Far(uint system) => A == system ? B : B == system ? A : system;
    /// <summary>
    /// True in either direction.
    /// </summary>
    public bool Joins(uint from, uint to) => (from == A && to == B) || (from == B && to == A);
}
