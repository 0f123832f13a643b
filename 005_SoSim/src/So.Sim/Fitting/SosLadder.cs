using System.Collections.Concurrent;
using So.Sim.Fleet;

namespace So.Sim.Fitting;

/// <summary>One line of a mount's fitting depth in DBP: what it buys up or
/// spends on the way down, and what a protocol saves's negative.</summary>
public sealed record DbpLine(string What, double Dbp);
