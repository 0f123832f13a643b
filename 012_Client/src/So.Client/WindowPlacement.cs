namespace So.Client;

/// <summary>
/// Where the game window opens, how big its interface starts, and why that
/// combination is the whole of the display's sizing.
/// </summary>
/// <remarks>
/// The interface is authored in logical pixels: every surface in the client
/// computes "margins and type at 1 on a bare window, times the scale" against
/// SDL's display scale, and that figure is everything draws use (SDL.cs
/// UiScale). The display scale is the laptop reference, the point density
/// Windows, macOS and Linux each report themselves, which is the only density
/// yardstick any of them agree on: measured against the main laptop the
/// interface reads what it always has there; against a personal 27 inch,
/// 1080 line desk screen the same display reports 4/3 in Windows' own
/// advanced sizing (the Settings app only offers 1.25 and 1.5 there, an
/// owned, documented choice).
///
/// On top of that reference the interface carries a second factor, the auto
/// scale below: the display height over the design height in whole quarters,
/// never below the display's own scale, and never above the width cap so the
/// logical width stays at least what a reference sized window of the same
/// width gets.
/// </remarks>
internal static class WindowPlacement
{
    /// <summary>The fraction of a work area each interface opens at.</summary>
    public const float Share = 0.8f;

    /// <summary>The interface's authored design height, in pixels.</summary>
    public const int DesignHeight = 1200;

    /// <summary>
    /// The width below which the play surfaces lay out narrow (Ux.Narrow in
    /// Glass.cs).
    /// </summary>
    public const int NarrowLayoutWidth = 1080;

    /// <summary>
    /// A starting size of up to <see cref="Share"/> of each dimension of a
    /// work area, its shape always the 16:9 start screen's: a 16:9 area is
    /// used as is, a taller one gets the width the shape asks for, a wider
    /// one the height. Small areas keep the old 960-by-540 floor as long as
    /// they can hold it (never above the area).
    /// </summary>
    public static (int Width, int Height) InitialSize(int usableW, int usableH)
    {
        // A zero or negative work area means no usable display figure, so a fixed 16:9 size of
        // 1600 by 900 is returned instead.
        if (usableW <= 0 || usableH <= 0) return (1600, 900);
        float w = usableW * Share, h = usableH * Share;
        // Trim the longer side to keep 16:9. A 1920 by 1040 area gives 1536 by 832, which is wider
        // than 16:9, so the width becomes 832 × 16/9 ≈ 1479.
        if (w / h > 16f / 9f) w = h * 16f / 9f;
        else h = w * 9f / 16f;
        // The 960 by 540 floor is held only up to the area's own size, so a 800 pixel wide area
        // gets 800, not 960.
        w = Math.Max(w, Math.Min(960, usableW));
        h = Math.Max(h, Math.Min(540, usableH));
        // The final clamp to the area wins over the floor, so the result never exceeds the usable
        // area.
        return ((int)MathF.Round(Math.Min(w, usableW)), (int)MathF.Round(Math.Min(h, usableH)));
    }

    /// <summary>
    /// A window's origin centred in its display's usable area (the display
    /// bounds inset for the taskbar and the notch, SDL.cs DisplayUsableBounds).
    /// </summary>
    public static (int X, int Y) Centred(
        int usableX, int usableY, int usableW, int usableH, int w, int h) =>
        (usableX + Math.Max(0, (usableW - w) / 2), usableY + Math.Max(0, (usableH - h) / 2));

    /// <summary>
    /// The interface's automatic scale factor: the display height over the
    /// design height in whole quarters, never below the display's own scale,
    /// and, given a window width, never above <see cref="WidthCap"/>.
    /// </summary>
    public static float AutoScale(float displayScale, int displayPixelHeight, int windowPixelWidth = 0)
    {
        // Written as !(x > 0) so NaN falls back to 1 as well as zero and negatives.
        if (!(displayScale > 0)) displayScale = 1f;
        // Whole quarters, rounded down. A 2160 line display gives 2160/1200 × 4 = 7.2, floored to
        // 7, so 1.75.
        float steps = MathF.Floor(displayPixelHeight / (float)DesignHeight * 4f) / 4f;
        float scale = Math.Max(displayScale, steps);
        // A width of 0 or less skips the cap, which is the default when no window exists yet.
        if (windowPixelWidth > 0) scale = Math.Min(scale, WidthCap(windowPixelWidth));
        return scale;
    }

    /// <summary>
    /// The most a pixel width allows: the widest pixel width at which every
    /// play surface still lays out wide, in steps of a quarter, never below
    /// the reference scale 1 this sits above (a bottom window already honours
    /// the floor).
    /// </summary>
    public static float WidthCap(int windowPixelWidth) =>
        Math.Max(1f, MathF.Floor(windowPixelWidth / (float)NarrowLayoutWidth * 4f) / 4f);

    /// <summary>
    /// The factor the interface uses: the automatic factor times the player's
    /// font size preference, and the width cap applied after both, so a
    /// player's much larger type still draws its surfaces wide. The cap never
    /// strips below the reference scale 1: the reference's own surfaces are
    /// the narrow layout, and a window too small to draw them is what the
    /// bottom window's 960-by-540 floor is sized against.
    /// </summary>
    public static float Effective(float autoScale, float playerScale, int windowPixelWidth)
    {
        float scale = autoScale * playerScale;
        if (windowPixelWidth <= 0) return scale;
        // The cap applies after the player factor. At 2560 pixels wide the cap is floor(2560/1080
        // × 4)/4 = 2.25, whatever the product was.
        return Math.Min(scale, WidthCap(windowPixelWidth));
    }

    /// <summary>
    /// The automatic text scale multiplied into the player's text scale:
    /// screen text is undersampled on any display, and the same screen pixel
    /// count reached by a magnified interface is the same undersampling
    /// scaled (a 1080 bottom window is smaller in screen pixels than the
    /// laptop whose magnitudes the type magnitudes are tuned to, which a
    /// window-height reference cannot see), so the type grows on a window
    /// short enough that its screen pixels are smaller. The saturation steps
    /// are identical screen pixels at every UI scale (UI_SCALE_INCREMENT in
    /// SDL.cs apart), and nothing shrinks below the author's intent.
    /// </summary>
    public static float AutoText(int windowPixelHeight, float uiScale)
    {
        // A missing height or a non-positive or NaN scale leaves the type as authored.
        if (windowPixelHeight <= 0 || !(uiScale > 0)) return 1f;
        float screenPixels = windowPixelHeight / uiScale;
        // A 1080 line window at scale 1.5 is 720 logical lines, below 900, so text grows by 1.2.
        return screenPixels < 900 ? 1.2f : screenPixels < 1300 ? 1.1f : 1f;
    }
}
