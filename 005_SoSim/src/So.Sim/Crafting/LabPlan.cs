/*
 * Two immutable records: a lab plan, and one lab level with its costs, materials and days.
 */
using System.Collections.Generic;

namespace So.Sim.Crafting;

public sealed record LabPlan(
    LabKind Kind,
    int Labs,
    long Seconds,
    long Credits,
    double Complexity,
    bool Rumour);

/// <summary>
/// Lines defaults to null when omitted, so readers must handle a missing list.
/// </summary>
public sealed record LabLevel(
    int Level,
    int Labs,
    int TierCap,
    long Credits,
    IReadOnlyList<(string Good, double Amount)> Materials,
    int Days,
    IReadOnlyList<(int, double)> Lines = null);
