using System.Numerics;

namespace So.Client;

/// <summary>What a marker says, as decisions rather than draw calls.</summary>
internal static class IconMarks
{
    /// <summary>The badges reach two digits.</summary>
    public const int MaxCount = 99;

    /// <summary>Tiers by model length.</summary>
    public static IconClass ClassOf(float lengthMetres) => lengthMetres switch
    {
        < 30f => IconClass.Small,
        < 90f => IconClass.Medium,
        < 250f => IconClass.Large,
        _ => IconClass.Capital,
    };

    /// <summary>
    /// Own beats hostile, and hostile or "pirate" beats the alien list. Alien ids match
    /// case-sensitively. A null faction is Neutral unless own or hostile, and Friendly is never
    /// returned here.
    /// </summary>
    public static IconFaction FactionOf(string? npcFaction, bool own, bool hostile) =>
        own ? IconFaction.Own
        : hostile || npcFaction == "pirate" ? IconFaction.Hostile
        : npcFaction is not null && Aliens.Contains(npcFaction) ? IconFaction.Alien
        : IconFaction.Neutral;

    /// <summary>The palette, so a player can learn one glance per reading.</summary>
    public static Vector3 Colour(IconFaction faction) => faction switch
    {
        IconFaction.Own => new(0.40f, 0.72f, 1.00f),
        IconFaction.Friendly => new(0.45f, 0.85f, 0.65f),
        IconFaction.Hostile => new(1.00f, 0.42f, 0.36f),
        IconFaction.Alien => new(0.80f, 0.62f, 1.00f),
        _ => new(0.78f, 0.82f, 0.88f),
    };

    /// <summary>Alien factions, by id.</summary>
    private static readonly HashSet<string> Aliens = new(StringComparer.Ordinal)
        { "hush", "glints", "raptor", "abyssal", "organic", "ai", "grazer" };

    /// <summary>3x5 glyphs, one per digit: five rows of three bits, top row in the highest bits.</summary>
    public static readonly int[] Digits =
        { 31599, 11415, 29671, 29647, 23497,
          31183, 31215, 29257, 31727, 31695 };
}
