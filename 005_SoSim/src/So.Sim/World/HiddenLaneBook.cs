namespace So.Sim.World;

/// <summary>The hidden lanes laid over a plan. The dev salt is the one a development
/// build places them with (ASCII "devlanes").</summary>
public sealed class HiddenLaneBook
{
    public const ulong DevSalt = 0x6465766C616E6573;
}
