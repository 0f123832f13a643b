using So.Client.Gfx;

namespace So.Client;

/// <summary>
/// Saves the current back buffer as a PNG, with every pixel's alpha set to fully
/// opaque so exported frames carry no translucent edges.
/// </summary>
internal static class ScreenCapture
{
    public static void SaveOpaque(Renderer renderer, string path)
    {
        var (w, h, rgba) = renderer.ReadBackBuffer();
        // Index 3 of each four-byte pixel is alpha; the colour bytes stay as read.
        for (var i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
        PngWriter.WriteRgba(path, w, h, rgba);
    }
}
