using System.Collections.Generic;

namespace So.Sim.Crafting;

/// <summary>
/// A recipe: a facility works for <see cref="Seconds"/>, consuming the input goods and
/// producing the outputs. Inputs and outputs are (ItemId, units per batch).
/// </summary>
public sealed record RecipeDef(
    string Id,
    string Name,
    string Facility,
    int Tier,
    double Seconds,
    bool Starter,
    bool Module,
    IReadOnlyList<(string Item, double Qty)> Inputs,
    IReadOnlyList<(string Item, double Qty)> Outputs)
{
    /// <summary>
    /// The default −1 falls outside both combine checks in RefiningRules: ≤ 0 counts as no combine,
    /// and only 0 gets the batch factor.
    /// </summary>
    public int Combine { get; init; } = -1;
    /// <summary>
    /// An empty skill means no skill gate. The planner only compares ranks when Skill is non-empty.
    /// </summary>
    public string Skill { get; init; } = "";
    public int SkillRank { get; init; }
    public bool Recycle { get; init; }

    /// <summary>A packaged installable good.</summary>
    public bool Kit { get; init; }

    /// <summary>The hull this recipe lays down ("" for everything else).</summary>
    public string Hull { get; init; } = "";

    /// <summary>
    /// The planner refuses such a recipe as a goal and never picks it as a producer.
    /// </summary>
    public bool Original { get; init; }
}
