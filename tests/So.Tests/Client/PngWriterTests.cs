using So.Client.Gfx;
using StbImageSharp;

namespace So.Tests.Client;

public class PngWriterTests
{
    [Fact]
    public void WrittenPngDecodesBackToItsPixels()
    {
        const int w = 5, h = 3;
        var rgba = new byte[w * h * 4];
        // Each byte differs from its neighbours, including alpha, so a swapped channel, row or
        // lost alpha changes the decoded data.
        for (int i = 0; i < rgba.Length; i++) rgba[i] = (byte)(i * 37 + 11);
        // A fresh name per run keeps runs from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), $"so-png-{Guid.NewGuid():N}.png");
        try
        {
            PngWriter.WriteRgba(path, w, h, rgba);
            // Decoded as RGBA whatever the file holds, so the bytes compare one for one.
            var image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
            Assert.Equal((w, h), (image.Width, image.Height));
            Assert.Equal(rgba, image.Data);
        }
        finally
        {
            // The file is deleted whether or not the checks pass.
            File.Delete(path);
        }
    }
}
