namespace So.ClientCore;

/// <summary>A tip panel's content, by stable ID: what the panel teaches, and whether it blocks.</summary>
public sealed record TipDef(string Id, string Text, bool Blocker = false);
