namespace So.Sim.History;

/// <summary>One entry of the world library.</summary>
public sealed record LibraryEntry(string Id, string Side, string Text, Habitat[] Env, Biology[] Body, string[] Sense, int Stage, bool Locked, int Showcase = 0);
