using System.Buffers.Binary;

namespace So.Assets;

/// <summary>The pieces of the paint-mask import the partial looks share: the block compressor it hands
/// its maps to, and the plain TGA the maps are written as first.</summary>
public static class PaintMaskImport
{
    /// <summary>Compresses one image file into a DDS in the given DXGI format name (texconv's, e.g. <c>BC5_UNORM</c>).</summary>
    /// <param name="source">The image to compress.</param>
    /// <param name="target">The DDS to write.</param>
    /// <param name="format">The format name.</param>
    /// <param name="srgb">Whether the texels are sRGB colour.</param>
    /// <param name="maxSize">The largest side the result may have.</param>
    /// <param name="mipmaps">Whether to write the mip chain.</param>
    public delegate void Compressor(string source, string target, string format, bool srgb, int maxSize, bool mipmaps);

    /// <summary>An uncompressed 32-bit TGA of an RGBA raster, top row first.</summary>
    public static byte[] Tga(int width, int height, byte[] rgba)
    {
        // An 18-byte header, then four bytes per pixel: a 2x2 image takes 34 bytes.
        var tga = new byte[18 + width * height * 4];
        tga[2] = 2;                                   // uncompressed true-colour
        BinaryPrimitives.WriteUInt16LittleEndian(tga.AsSpan(12), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(tga.AsSpan(14), (ushort)height);
        // 32 bits per pixel.
        tga[16] = 32;
        tga[17] = 8 | 0x20;                           // eight alpha bits, origin top-left
        for (var i = 0; i < width * height; i++)
        {
            // TGA stores pixels as BGRA, so red and blue are swapped from the RGBA input.
            var o = 18 + i * 4;
            (tga[o], tga[o + 1], tga[o + 2], tga[o + 3]) = (rgba[i * 4 + 2], rgba[i * 4 + 1], rgba[i * 4], rgba[i * 4 + 3]);
        }
        return tga;
    }
}
