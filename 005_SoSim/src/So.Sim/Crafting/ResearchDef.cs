/*
 * Holds a research entry's tier and complexity, its prerequisite ids, its item inputs as (item,
 * quantity) pairs, and the ids it unlocks.
 */
using System;
using System.Collections.Generic;

namespace So.Sim.Crafting;

public sealed record ResearchDef(
    string Id,
    string Name,
    int Tier,
    double Complexity,
    IReadOnlyList<string> Needs,
    IReadOnlyList<(string Item, double Qty)> Inputs,
    IReadOnlyList<string> Unlocks)
{
    /// <summary>Research track; "industry" unless set.</summary>
    public string Domain { get; init; } = "industry";
    /// <summary>
    /// Defaults to an empty array, so an unset value reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Grants { get; init; } = Array.Empty<string>();
}
