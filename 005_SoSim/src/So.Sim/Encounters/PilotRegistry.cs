namespace So.Sim.Encounters;

/// <summary>Short display names for pilot accounts.</summary>
public static class PilotRegistry
{
    /// <summary>
    /// There are 18 letters, so names come from 18·18·10000 = 3,240,000 combinations. Two accounts
    /// can share a name.
    /// </summary>
    private const string Letters = "ACDEFHJKLMNPRTVWXY";

    /// <summary>A short name derived from the account id: two letters and a
    /// four-digit number, such as "KR-0471".</summary>
    public static string Of(Guid account)
    {
        Span<byte> b = stackalloc byte[16];
        account.TryWriteBytes(b);
        var v = SplitMix.Mix(BitConverter.ToUInt64(b[..8]), BitConverter.ToUInt64(b[8..]), 0x5245_4749);
        // The first letter is v mod 18, the second is (v/31) mod 18, and the digits are (v/977)
        // mod 10000, zero-padded to four places.
        return $"{Letters[(int)(v % (ulong)Letters.Length)]}{Letters[(int)(v / 31 % (ulong)Letters.Length)]}-{v / 977 % 10000:0000}";
    }

    /// <summary>
    /// All 64 seed bits reach the Guid and the other fields are fixed, so a seed always maps to the
    /// same name.
    /// </summary>
    public static string OfSeed(ulong seed) =>
        Of(new Guid((int)seed, (short)(seed >> 32), (short)(seed >> 48), 1, 2, 3, 4, 5, 6, 7, 8));
}
