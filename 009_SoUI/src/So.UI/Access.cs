namespace So.UI;

/// <summary>Accessibility switches, shared by the shell and the world render.</summary>
public static class Access
{
    /// <summary>
    /// Reduce flashing and strobing. Everything flash-shaped in the UI reads
    /// this, so the toggle is actually one switch.
    /// </summary>
    public static bool ReduceFlashing { get; set; }

    /// <summary>How hard a flash is damped when reduced.</summary>
    public const float FlashDamp = 0.3f;

    /// <summary>
    /// A flash intensity: the value unchanged, or damped to
    /// <see cref="FlashDamp"/> when reducing flashing.
    /// </summary>
    public static float Flash(float intensity)
        => ReduceFlashing ? intensity * FlashDamp : intensity;

    /// <summary>
    /// An oscillation collapsed onto <paramref name="mean"/> when reducing
    /// flashing, the value itself otherwise.
    /// </summary>
    public static float Strobe(float level, float mean = 0.6f)
        => ReduceFlashing ? mean : level;
}
