namespace So.Client;

/// <summary>
/// The in-game frame-rate limit. At 0 the display's refresh rate decides the rate.
/// A positive value caps the rate at that many frames per second.
/// </summary>
internal static class FrameCap
{
    /// <summary>
    /// The choices the limit can take. 0 is the default.
    /// </summary>
    public static readonly int[] Choices = [0, 60, 30];

    /// <summary>
    /// 0 means the display's refresh rate decides; any positive value is a cap.
    /// </summary>
    public static int Current { get; set; }

    /// <summary>
    /// A value that is not one of Choices, such as one from a hand-edited save file,
    /// is treated as the default.
    /// </summary>
    public static int Sanitise(int fps) => Array.IndexOf(Choices, fps) < 0 ? Choices[0] : fps;

    /// <summary>
    /// Any value at or below zero, not just 0, reads as display refresh, so a negative value needs
    /// no Sanitise call first.
    /// </summary>
    public static string Describe(int fps) => fps <= 0 ? "display refresh" : $"{fps} fps";
}
