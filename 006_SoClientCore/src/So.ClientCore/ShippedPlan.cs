using So.Sim.World;

namespace So.ClientCore;

/// <summary>Which galaxy plan a game flies: reading the plan a server requires from its refusal,
/// pinning a self-hosted world to one plan, and loading a shipped plan that hashes back to the
/// hash asked for.</summary>
public static class ShippedPlan
{
	/// <summary>The file a self-hosted world's owner pins: one line, the 16-hex hash of the plan
	/// that instance must fly.</summary>
	public const string PinFile = "galaxy_plan.txt";

	/// <summary>The plan hash a refusal reason asks for, or null when it names none.</summary>
	public static string HashFromRefusal(string reason)
	{
		// The hash is the word right after the marker. Anything before the marker is ignored, so
		// the reason can carry other text first.
		int at = reason.IndexOf("plan_required", StringComparison.Ordinal);
		if (at < 0) return null;
		var words = reason[at..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// words[0] is the marker itself. A missing or malformed next word gives null rather than a
		// bad hash.
		return words.Length > 1 && IsHash(words[1]) ? words[1] : null;
	}

	/// <summary>A well-formed plan hash: 16 lowercase hex digits.</summary>
	public static bool IsHash(string hash) =>
		hash.Length == 16 && hash.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

	/// <summary>The owner's pin in their user folder, or null when there is none.</summary>
	public static string Pinned(string userFolder)
	{
		try
		{
			var file = Path.Combine(userFolder, PinFile);
			// Trim drops the trailing newline an editor may add, so a one-line file still passes
			// IsHash. Any other content counts as no pin.
			string hash = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
			return hash != null && IsHash(hash) ? hash : null;
		}
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
	}

	/// <summary>Pin a self-hosted world to one plan, creating the folder if it is missing.</summary>
	public static void Pin(string userFolder, string hash)
	{
		// An ill-formed hash is dropped without a write, so Pin never leaves a file that Pinned
		// would reject.
		if (!IsHash(hash)) return;
		Directory.CreateDirectory(userFolder);
		File.WriteAllText(Path.Combine(userFolder, PinFile), hash);
	}

	/// <summary>Remove the pin. Idempotent.</summary>
	public static void Unpin(string userFolder)
	{
		// Deleting a file that is not there does not throw, so repeat calls are harmless.
		try { File.Delete(Path.Combine(userFolder, PinFile)); }
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}

	/// <summary>The shipped map at <paramref name="path"/>, as long as its bytes hash back to
	/// <paramref name="hash"/>: a map is accepted by what it is, not by its file name.
	/// Null when the file is gone, unreadable, corrupt, or a different map.</summary>
	public static GalaxyPlan Load(string path, string hash)
	{
		if (path == null || !File.Exists(path)) return null;
		try
		{
			var plan = GalaxyPlan.FromBytes(File.ReadAllBytes(path));
			// "x16" gives 16 lowercase hex digits, the same form IsHash accepts. The ordinal
			// compare means an uppercase hash never matches.
			return plan.Hash().ToString("x16") == hash ? plan : null;
		}
		catch (Exception e) when (e is not OutOfMemoryException) { return null; }
	}

	/// <summary>The line a refusal shows, in words a player uses.</summary>
	public static string RefusalText(bool alreadyLoaded) => alreadyLoaded
		? "This version of the game is out of date for the server. Restart it so the launcher can update it."
		: "The server runs a new galaxy map. It is downloading now: restart the game once it is here, then join again.";
}
