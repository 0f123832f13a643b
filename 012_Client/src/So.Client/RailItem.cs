namespace So.Client;

/// <summary>One rail row: the pane it opens, its label, and its standing — whether it is on at
/// all for the bound player, a glowing tip dot, and an optional count badge.</summary>
internal readonly record struct RailItem(
    string Id,
    string Label,
    bool Shown = true,
    bool Dot = false,
    string Badge = null);
