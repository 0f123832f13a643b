using So.Catalog;

namespace So.Sim.Colonies;

/// <summary>A discrete mining-survey cell on a body.</summary>
/// <param name="Index">Position in the body's survey (0..N-1).</param>
/// <param name="Kind">What it carries.</param>
/// <param name="Size">How large the deposit is.</param>
/// <param name="Deep">Whether the deposit lies deep.</param>
/// <param name="Hazard">The kind of hazard on the ground, if any.</param>
public sealed record Deposit(int Index, DepositKind Kind, DepositSize Size, bool Deep,
    DepositHazard Hazard)
{
    /// <summary>Deep, or carrying any hazard.</summary>
    public bool Hazardous => Deep || Hazard != DepositHazard.None;

    /// <summary>Uranium/Regolith — M1-only content.</summary>
    public bool M1Only => Kind is DepositKind.Uranium or DepositKind.Regolith;
}
