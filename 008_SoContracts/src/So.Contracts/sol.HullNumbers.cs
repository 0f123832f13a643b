namespace So.Contracts;

/// <summary>
/// The 4-digit number a hull is identity-numbered with: derived from the account for the
/// player's hull and from the ship id for everyone else, always in 1..9999.
/// </summary>
public static class HullNumbers
{
    /// <summary>The player's hull number, derived from the account.</summary>
    public static int Flown(Guid account)
    {
        // FNV-1a, a stable spelling of "derived from the account".
        var h = 2166136261u;
        // Guid bytes rather than GetHashCode keep the number the same across runs; the multiply
        // relies on uint wrap-around.
        foreach (var b in account.ToByteArray())
        {
            h ^= b;
            h *= 16777619u;
        }
        // h % 9999 is 0..9998, so the number is always 1..9999 and never 0.
        return (int)(h % 9999u) + 1;
    }

    /// <summary>An NPC gets a stable 4-digit number of its own.</summary>
    public static int Npc(uint shipId)
        => (int)(shipId * 2654435761u % 9999u) + 1;

    /// <summary>Formats a hull number per the style's own NumberFormat.</summary>
    public static string Format(MarkingStyle style, int number)
    {
        number = Math.Clamp(number, 0, 99999);
        try
        {
            // {1} and {2} split the number: 1234 gives 12 and 34.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, style.NumberFormat,
                number, number / 100, number % 100);
        }
        catch (FormatException)
        {
            return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>
/// The kill tally painted on the hull itself: at most <see cref="MaxMarks"/> marks; past
/// that no marks are drawn and the kill count is given instead.
/// </summary>
public static class KillTally
{
    public const int MaxMarks = 20;

    /// <summary>
    /// (named marks, unnamed marks, kills) the builder fits onto the hull. Named marks are
    /// the player's kills; kills is only set when there are too many to mark.
    /// </summary>
    public static (int named, int unnamed, int? kills) Marks(int kills, int playerKills)
    {
        kills = Math.Max(0, kills);
        playerKills = Math.Clamp(playerKills, 0, kills);
        // Exactly 20 kills are still marked; 21 returns (0, 0, 21).
        if (kills > MaxMarks) return (0, 0, kills);
        return (playerKills, kills - playerKills, null);
    }
}
