using System;
using SDL;

namespace So.Client;

/// <summary>
/// The watching session's two shared controls: low detail and a frame cap.
/// </summary>
internal readonly record struct WatchSettings(bool Low, int FpsCap)
{
	/// <summary>Dedicated video memory below which a bot watch defaults to low.</summary>
	public const long BudgetCardMb = 3000;

	/// <summary>The frame cap of a low or bot watch when --fps is not given.</summary>
	public const int WatchFps = 30;

	/// <summary>
	/// Low on budget cards when a bot is watching; --low forces it and --high keeps it off, and
	/// --fps sets the cap (10..240).
	/// </summary>
	public static WatchSettings From(string[] args, bool bot, long dedicatedVideoMb)
	{
		// --low wins over --high. A video memory of zero or less never makes a watch low.
		bool low = args.Contains("--low", StringComparer.OrdinalIgnoreCase)
			|| (!args.Contains("--high", StringComparer.OrdinalIgnoreCase)
				&& (bot && dedicatedVideoMb is > 0 && dedicatedVideoMb < BudgetCardMb));
		// Zero leaves the frame rate uncapped when neither a bot nor low applies.
		int cap = 0;
		int idx = Array.FindIndex(args, a => a.Equals("--fps", StringComparison.OrdinalIgnoreCase));
		// NumberStyles.None rejects a sign, so a negative --fps falls through to the default.
		if (idx >= 0 && idx + 1 < args.Length
			&& int.TryParse(args[idx + 1], System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out int n))
		{
			// For example, --fps 5 becomes 10 and --fps 500 becomes 240.
			cap = Math.Clamp(n, 10, 240);
		}
		else if (low || bot)
		{
			cap = WatchFps;
		}
		return new(low, cap);
	}
}
