using So.Sim;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// One hull as the ship picker lists it.
/// </summary>
/// <param name="Hull">The hull.</param>
/// <param name="Group">The group the hull is listed under.</param>
/// <param name="ClassRank">The hull's ordinal within its group.</param>
/// <param name="Name">The owner's name for the class.</param>
/// <param name="Detail">One line of what it is for.</param>
internal sealed record PickerHull(HullDef Hull, int Group, int ClassRank, string Name, string Detail);
