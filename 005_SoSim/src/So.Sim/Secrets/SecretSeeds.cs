namespace So.Sim.Secrets;

/// <summary>Store keys and seed readings for the world's hidden, seed-deterministic secrets.</summary>
public static class SecretSeeds
{
	/// <summary>The only purpose text a secret ever hashes.</summary>
	public static string Purpose(string secret) => "secret." + secret;

	/// <summary>Resolve a tier to the shared store coordinates: player scope sits on the account with
	/// its chapter, chapter scope sits neutral with its chapter, and every other tier sits neutral on chapter zero.</summary>
	public static (string Purpose, Guid Account, long Chapter) Key(SecretTier tier, int chapter,
		string secret, Guid account) => tier switch
		{
			SecretTier.Player => (Purpose(secret), account, chapter),
			SecretTier.Chapter => (Purpose(secret), Guid.Empty, chapter),
			_ => (Purpose(secret), Guid.Empty, 0L),
		};

	/// <summary>The seed's unit-interval reading from its top 53 bits.</summary>
	public static double Unit(ulong seed) => (seed >> 11) * 1.1102230246251565e-16;

	/// <summary>A deterministic index under the seed, for ordered tables; zero for an empty table.</summary>
	public static int Index(ulong seed, int count) => count <= 0 ? 0 : (int)(seed % (ulong)count);
}
