namespace So.Client;

/// <summary>The tones <see cref="So.ClientCore.CrewTexts.StatusTone"/> gives a crew member's
/// status chip (anything past them reads as lost).</summary>
internal static class StateTone
{
    /// <summary>
    /// Good is zero; each higher value reads worse, up to Warning.
    /// </summary>
    public const int Good = 0;
    public const int Neutral = 1;
    public const int Warning = 2;
}
