using So.Sim;

namespace So.ClientCore;

/// <summary>One other ship as Blast mode sees it: an id to tell apart, a name,
/// where it IS, whether it is friendly, and whether shooting it is fair (a
/// pirate NPC or a locked target)</summary>
public readonly record struct BlastContact(uint Id, string Name, Vec2 Position, bool Friendly, bool Fair = false);
