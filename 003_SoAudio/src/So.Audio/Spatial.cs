using System;

namespace So.Audio;

/// <summary>
/// Where a sound sits for the listener: left/right gains from its offset to
/// the camera. The pan follows the screen (the view's half-width is hard
/// left or right); the level falls off with distance and is gone at the
/// hearing distance.
/// </summary>
public static class Spatial
{
    /// <summary>
    /// Stereo gains for a sound <paramref name="dx"/>, <paramref name="dy"/>
    /// world units from the listener, with <paramref name="viewWidth"/> of
    /// world on screen and sound carrying <paramref name="hearingWidth"/>.
    /// </summary>
    public static (float Left, float Right) Place(double dx, double dy, double viewWidth, double hearingWidth)
    {
        double pan = viewWidth > 0 ? Math.Clamp(dx / (viewWidth / 2), -1, 1) : 0;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        double level = hearingWidth > 0 ? Math.Clamp(1 - distance / hearingWidth, 0, 1) : 0;
        // Balance, not constant power: a sound at the centre is as loud as an unplaced one.
        return ((float)(level * Math.Min(1, 1 - pan)), (float)(level * Math.Min(1, 1 + pan)));
    }
}
