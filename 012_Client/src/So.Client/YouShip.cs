namespace So.Client;

/// <summary>One ship in a Codex Ships list: its name, hull class and status.</summary>
internal readonly record struct YouShip(string Name, string Hull, string Status);
