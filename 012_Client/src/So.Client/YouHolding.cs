namespace So.Client;

/// <summary>One worked holding in You's Holdings list: its display text, tinted by its colour.</summary>
internal readonly record struct YouHolding(string Text, uint Colour);
