namespace So.Client;

/// <summary>One card in You's Codex panel, shaped like <see cref="YouShip"/> / <see cref="YouHolding"/>: a kind, the row's title,
/// its state and a text.</summary>
internal readonly record struct YouCodexCard(So.Contracts.CodexCardCode Kind, string Title, string State, string Text);
