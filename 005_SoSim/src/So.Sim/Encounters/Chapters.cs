using So.Sim.World;

namespace So.Sim.Encounters;

/// <summary>Numbered chapters of fixed length, counted from the simulation epoch.</summary>
public static class Chapters
{
    /// <summary>Seconds a chapter stands: ninety-one days.</summary>
    public const long LengthSeconds = 60L * 60 * 24 * 91;

    /// <summary>The day the simulation dates from; chapter one opens there and
    /// anything earlier is chapter zero.</summary>
    public static readonly DateTimeOffset Epoch = Orbits.Epoch;

    /// <summary>
    /// Chapter n covers EpochUnix + (n-1)·LengthSeconds up to, but not including, EpochUnix +
    /// n·LengthSeconds. The epoch second itself is chapter 1, and one second before it is chapter
    /// 0.
    /// </summary>
    public static long EpochUnix => Epoch.ToUnixTimeSeconds();

    /// <summary>The chapter a given moment falls in.</summary>
    public static int Of(long unix) =>
        unix < EpochUnix ? 0 : (int)((unix - EpochUnix) / LengthSeconds) + 1;

    /// <summary>Opens and closes as Unix seconds.</summary>
    public static (long Opens, long Closes) Span(int chapter) =>
        (EpochUnix + (chapter - 1) * LengthSeconds, EpochUnix + chapter * LengthSeconds);
}
