using System;
using System.Collections.Generic;

namespace So.ClientCore.Bot;

/// <summary>The agent's read of the game: the current control, position, sensed contacts, the
/// ship's condition and cargo, the open dockside screen and its controls, and the UI's notices
/// and chat. One bounded snapshot per decision. <see cref="Panel"/> is which dockside screen is
/// open; when it is set, the panel controls live in <see cref="Controls"/> and are operated with
/// <see cref="AgentSession.Press"/>. <see cref="ScreenKey"/> identifies the UI the snapshot was
/// taken from, so a caller can wait for a screen change by re-reading.</summary>
public sealed record AgentState
{
	/// <summary>The controlled object's name, or "agent" before one exists.</summary>
	public string Control { get; init; } = "agent";

	/// <summary>
	/// Empty when unknown; Summary then shows "-" in its place.
	/// </summary>
	public string System { get; init; } = "";

	/// <summary>
	/// Null means in space; Summary reports "docked at" plus this value otherwise.
	/// </summary>
	public string? Docked { get; init; }

	/// <summary>Sensed contacts.</summary>
	public IReadOnlyList<AgentNear> Near { get; init; } = Array.Empty<AgentNear>();

	/// <summary>The control's type.</summary>
	public string Hull { get; init; } = "";

	/// <summary>Percent of full hull.</summary>
	public int HullPct { get; init; } = 100;

	/// <summary>Percent of full shields.</summary>
	public int ShieldPct { get; init; } = 100;

	/// <summary>Tons of cargo aboard.</summary>
	public double CargoUsed { get; init; }

	/// <summary>The control's cargo capacity.</summary>
	public double CargoCapacity { get; init; }

	/// <summary>The cargo's contents, by name.</summary>
	public IReadOnlyList<string> Cargo { get; init; } = Array.Empty<string>();

	/// <summary>The player's bank, or null before a player exists.</summary>
	public long? Credits { get; init; }

	public string Fuel { get; init; } = "";

	public double Speed { get; init; }

	/// <summary>The queued command, null when idle.</summary>
	public string? Order { get; init; }

	/// <summary>The open dockside screen's caption, or null when none is open.</summary>
	public string? Panel { get; init; }

	/// <summary>The open dockside screen's actionable buttons; press one with
	/// <see cref="AgentSession.Press"/>.</summary>
	public IReadOnlyList<AgentControl> Controls { get; init; } = Array.Empty<AgentControl>();

	public IReadOnlyList<string> Missions { get; init; } = Array.Empty<string>();

	/// <summary>Every notice the UI holds, in the order it holds them.</summary>
	public IReadOnlyList<string> Notices { get; init; } = Array.Empty<string>();

	public IReadOnlyList<string> Chat { get; init; } = Array.Empty<string>();

	public IReadOnlyList<string> Threats { get; init; } = Array.Empty<string>();

	public IReadOnlyList<string> Pod { get; init; } = Array.Empty<string>();

	public IReadOnlyList<string> Jumps { get; init; } = Array.Empty<string>();

	/// <summary>Fingerprint of the UI the snapshot was taken from.</summary>
	public string ScreenKey { get; init; } = "";

	/// <summary>
	/// The global:: prefix is needed because the System property shadows the System namespace
	/// inside this record. With System "Sol", not docked, Credits 12345 and no panel or order, this
	/// reads "Sol,in space, 12,345 cr". Credits use the invariant culture so the grouping does not
	/// depend on the machine's locale.
	/// </summary>
	public string Summary =>
		$"{(System.Length > 0 ? System : "-")}," +
		$"{(Docked is not null ? $"docked at {Docked}" : "in space")}, " +
		$"{Credits?.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture) ?? "?"} cr" +
		$"{(Panel is not null ? $", panel {Panel}" : "")}" +
		$"{(Order is not null ? ", " + Order : "")}";
}

/// <summary>An act's outcome, the tool's honest answer ("refused: the ship is in flight").</summary>
public sealed record AgentResult(string Action, bool Ok, string Text)
{
	/// <summary>
	/// The reason goes into Text and Ok is false, so a caller reads the refusal the same way it
	/// reads a success message.
	/// </summary>
	public static AgentResult Refused(string action, string why) => new(action, false, why);
	/// <summary>
	/// Text defaults to "ok" when the act has nothing more to report.
	/// </summary>
	public static AgentResult Done(string action, string text = "ok") => new(action, true, text);
}

/// <summary>What a caller reads per screenshot call: whether a new frame was taken, its size and
/// its number.</summary>
public readonly record struct AgentShot(bool New, int Width, int Height, int Number);
