using So.Sim.Crafting;

namespace So.Sim.Crafting;

/// <summary>An original's elements as an item names them: its row, whether it is a copy, and the sheet's
/// uses, copies and wear.</summary>
public readonly record struct OriginalPattern(OriginalRow Row, bool Copy, int Uses, int Copies, int Wear);
