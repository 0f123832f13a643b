using System.Runtime.CompilerServices;

namespace So.Sim.History;

// The stage ladder, lowest first.
public enum Stage : byte {
    /// <summary>
    /// Starts at 1, so default(Stage) is 0, which names no member.
    /// </summary>
    StoneAge = 1, Farming, PreIndustrial, Industrial, Electric,
    Computing, Orbital, Spacefaring, MinorPower,
}
