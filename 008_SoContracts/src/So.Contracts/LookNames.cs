/*
 * Builds and parses look names, which pack colours as hex: a civ look holds two six-digit colours
 * and an optional rebel suffix, and an own look holds four colours and a two-digit wear.
 * LookRefusal chains IsLookWord, CivColours and Own into one check that returns a message or null.
 */
namespace So.Contracts;

public static class LookNames
{
    public const string MaskPrefix = "mask_";
    public const string CivPrefix = "civ_";
    public const string OwnPrefix = "own_";
    public const string RebelSuffix = "_r";
    public const int MaxLook = 34;

    /// <summary>
    /// Checks every character first because the HexNumber style would also accept surrounding
    /// whitespace.
    /// </summary>
    private static bool Hex(ReadOnlySpan<char> s, out uint value)
    {
        value = 0;
        foreach (var c in s)
            if (!char.IsAsciiHexDigit(c)) return false;
        return uint.TryParse(s, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    public readonly record struct OwnColours(uint Base, uint Primary, uint Secondary, uint Trim, int WearPercent);

    /// <summary>
    /// Only mask_ references split, at the last dot: mask_fox.red gives (mask_fox, red), while
    /// mask_fox. keeps the whole string with no look.
    /// </summary>
    public static (string Body, string? Look) Split(string assetRef)
    {
        var dot = assetRef.LastIndexOf('.');
        return dot > 0 && assetRef.StartsWith(MaskPrefix, StringComparison.Ordinal) && dot < assetRef.Length - 1
            ? (assetRef[..dot], assetRef[(dot+1)..])
            : (assetRef, null);
    }

    /// <summary>A look name: lower-case; 1 to MaxLook letters, digits and underscore.</summary>
    public static bool IsLookWord(string look) => look.Length is > 0 and <= MaxLook
        && look.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_');

    public static (uint Hair, uint Skin)? CivColours(string look)
    {
        // Accepts 17 characters, or 19 ending in _r; the rebel flag is not returned.
        if (look.Length != CivPrefix.Length + 13
            && (look.Length != CivPrefix.Length + 13 + RebelSuffix.Length
                || !look.EndsWith(RebelSuffix, StringComparison.Ordinal))) return null;
        return look.StartsWith(CivPrefix, StringComparison.Ordinal)
            && look[CivPrefix.Length + 6] == '_'
            && Hex(look.AsSpan(CivPrefix.Length, 6), out var hair)
            && Hex(look.AsSpan(CivPrefix.Length + 7, 6), out var skin)
            ? (hair, skin) : null;
    }

    /// <summary>
    /// Keeps the low 24 bits of each colour as six lower-case hex digits, so 0x12abcdef becomes
    /// abcdef.
    /// </summary>
    public static string CivLook(uint colourA, uint colourB, bool rebel = false)
        => FormattableString.Invariant($"{CivPrefix}{colourA & 0xffffff:x6}_{colourB & 0xffffff:x6}{(rebel ? RebelSuffix : "")}");

    /// <summary>
    /// Wear is clamped to 0-99, so 150 writes 99, and the result is always 34 characters, which is
    /// MaxLook.
    /// </summary>
    public static string OwnLook(OwnColours c)
        => FormattableString.Invariant($"{OwnPrefix}{c.Base & 0xffffff:x6}_{c.Primary & 0xffffff:x6}_{c.Secondary & 0xffffff:x6}_{c.Trim & 0xffffff:x6}_{Math.Clamp(c.WearPercent, 0, 99):00}");

    public static OwnColours? Own(string look)
    {
        if (look.Length != OwnPrefix.Length + 28 + 2
            || !look.StartsWith(OwnPrefix, StringComparison.Ordinal)) return null;
        var c = new uint[4];
        for (var i = 0; i < 4; i++)
        {
            // Groups start at 4, 11, 18 and 25, and each is followed by an underscore, so the last
            // underscore comes just before the wear.
            var at = OwnPrefix.Length + i * (6 + 1);
            if (look[at+6] != '_' || !Hex(look.AsSpan(at, 6), out c[i])) return null;
        }
        var wear = look.AsSpan(look.Length - 2);
        return char.IsAsciiDigit(wear[0]) && char.IsAsciiDigit(wear[1])
            ? new OwnColours(c[0], c[1], c[2], c[3], (wear[0]-'0')*10+wear[1]-'0') : null;
    }

    /// <summary>
    /// Words with neither prefix pass once they are look words.
    /// </summary>
    public static string? LookRefusal(string look)
    {
        if (!IsLookWord(look)) return $"look {look} is not a look name (1 to {MaxLook} of a-z, 0-9 and _).";
        if (look.StartsWith(CivPrefix, StringComparison.Ordinal) && CivColours(look) is null)
            return $"look {look} is not a civ look (civ_<rrggbb>_<rrggbb>).";
        if (look.StartsWith(OwnPrefix, StringComparison.Ordinal) && Own(look) is null)
            return $"look {look} is not an own look (own_<base>_<primary>_<secondary>_<trim>_<wear>: four lower-case rrggbb colours and the wear 00-99).";
        return null;
    }

    /// <summary>
    /// Checks only the prefix, so a malformed civ_ name still counts.
    /// </summary>
    public static bool IsNpcLook(string look) => look.StartsWith(CivPrefix, StringComparison.Ordinal);

}
