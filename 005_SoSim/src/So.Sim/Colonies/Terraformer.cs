namespace So.Sim.Colonies;

/// <summary>
/// One terraforming stage.
/// </summary>
/// <param name="Name">Stage name.</param>
/// <param name="Days">Duration in days.</param>
public sealed record StageSpec(
    TerraformStage Stage,
    string Name,
    double Days,
    double Q0,
    double Q1,
    IReadOnlyList<(string Part, double Qty)> Upfront,
    IReadOnlyList<(string Part, double Rate)> Inputs);
