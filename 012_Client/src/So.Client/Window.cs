using System;
using SDL;

namespace So.Client;

/// <summary>
/// Where you asked for the window.
/// </summary>
internal readonly record struct WindowArg(int X, int Y, int W, int H)
{
	/// <summary>The smallest side accepted.</summary>
	public const int MinSide = 320;

	/// <summary>
	/// Four integers: "x,y,w,h". Anything else is refused rather than guessed at; off-screen
	/// positions pass the parse.
	/// </summary>
	public static WindowArg? Parse(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}
		// Spaces around each number are trimmed; an empty field fails the parse below.
		string[] parts = text.Split(',', StringSplitOptions.TrimEntries);
		if (parts.Length != 4)
		{
			return null;
		}
		var v = new int[4];
		for (int i = 0; i < 4; i++)
		{
			// A leading sign is allowed, so negative positions parse; a negative side still fails
			// the range check.
			if (!int.TryParse(parts[i], System.Globalization.NumberStyles.AllowLeadingSign,
				System.Globalization.CultureInfo.InvariantCulture, out v[i]))
			{
				return null;
			}
		}
		// Sides outside MinSide..16384 are refused
		return v[2] is >= MinSide and <= 16384 && v[3] is >= MinSide and <= 16384
			? new(v[0], v[1], v[2], v[3])
			: null;
	}
}
