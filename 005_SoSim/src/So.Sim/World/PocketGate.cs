namespace So.Sim.World;

/// <summary>A gate's place against a hidden pocket, as a gate's <c>Pocket</c> number carries it;
/// 0 for a gate with no pocket.</summary>
public static class PocketGate
{
    /// <summary>The dormant ring out in the pocket, leading back to the gate that holds its signal.</summary>
    public const int Inside = 1;

    /// <summary>A gate that holds a pocket's hidden signal: the way in.</summary>
    public const int Hidden = 2;

    /// <summary>A finished gate in range of a pocket whose signal nobody holds yet.</summary>
    public const int Available = 3;
}
