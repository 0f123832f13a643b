using System.Buffers.Binary;

namespace So.Assets;

/// <summary>
/// One mip level of a <see cref="DdsFile"/>. <see cref="Width"/> and
/// <see cref="Height"/> are the mip's own (halved per level, floors at 1).
/// </summary>
public readonly record struct DdsMip(int Width, int Height, int Offset, int Length, int RowPitch);

/// <summary>A parsed DDS texture.</summary>
/// <remarks>
/// The format handling reads only the DX10 container and the block-compressed formats
/// BC5 and BC7. A legacy four-character format is refused rather than guessed at.
/// </remarks>
public sealed class DdsFile
{
    public const int Bc5Unorm = 83;
    public const int Bc7Unorm = 98;   // sRGB is 99 — who decodes it is the consumer's business
    public const int Bc7UnormSrgb = 99;

    /// <summary>The DXGI format (83, 98 or 99).</summary>
    public required int Format { get; init; }
    /// <summary>The base level's width in texels — <see cref="Mips"/>[0].Width.</summary>
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>One entry per level, base first. A header count of 0 reads as one level.</summary>
    public required DdsMip[] Mips { get; init; }
    /// <summary><b>The whole file</b> — headers included. Every slice addresses it with its offset <i>added</i>.</summary>
    public required byte[] Data { get; init; }

    /// <summary>The bytes every level occupies — the headers' own accounting, not the file's.</summary>
    public long ByteSize => Mips.Sum(m => (long)m.Length);

    public static DdsFile Read(byte[] bytes)
    {
        // Reads a little-endian uint at an absolute file offset, so the offsets below count from
        // the magic rather than from the header.
        uint U(int at) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at));

        // The 148 bytes are the magic, the 124-byte header and the 20-byte DX10 header, so every
        // fixed-offset read below stays in range.
        if (bytes.Length < 148 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x20534444u)
        {
            throw new InvalidDataException("Not a DDS file.");
        }

        // The header stores height before width.
        var height = (int)U(12);
        var width = (int)U(16);
        var levels = Math.Max(1, (int)U(28));

        if (U(84) != 0x30315844u)   // "DX10" — the only container we read
        {
            throw new InvalidDataException($"DDS without a DX10 header (write it with texconv -dx10).");
        }

        var format = (int)U(128);
        if (format is not (Bc5Unorm or Bc7Unorm or Bc7UnormSrgb))
        {
            throw new InvalidDataException($"DDS format {format} is not BC5 or BC7.");
        }

        // An array size of 0 is read as a single texture.
        if (U(140) is not (1 or 0))
        {
            throw new InvalidDataException("DDS texture arrays are not supported.");
        }

        // Every level takes at least one 16-byte block, so the file's size bounds the count.
        if (levels > (bytes.Length - 148) / 16)
        {
            throw new InvalidDataException("DDS file is truncated.");
        }

        var mips = new DdsMip[levels];
        var at_ = 148;
        long w = U(16);
        long h = U(12);

        for (var m = 0; m < levels; m++)
        {
            // BC compresses 4x4 texels into a 16-byte block, so these round UP.
            var rowPitch = Math.Max(1L, (w + 3) / 4) * 16;
            // Bounding the row pitch by the remaining bytes first keeps the product below within a
            // long.
            if (rowPitch > bytes.Length - at_)
            {
                throw new InvalidDataException("DDS file is truncated.");
            }

            // A 10x6 level has 3 blocks x 16 = 48-byte rows and 2 block rows, so it takes 96
            // bytes.
            var len = rowPitch * Math.Max(1L, (h + 3) / 4);

            if (at_ + len > bytes.Length)
            {
                throw new InvalidDataException("DDS file is truncated.");
            }

            mips[m] = new DdsMip((int)w, (int)h, at_, (int)len, (int)rowPitch);
            at_ += (int)len;
            // Halving truncates and floors at 1, so a width of 10 goes 10, 5, 2, 1, 1.
            w = Math.Max(1, w / 2);
            h = Math.Max(1, h / 2);
        }

        // Mip offsets are absolute, so the whole array is kept, headers included.
        return new DdsFile { Format = format, Width = width, Height = height, Mips = mips, Data = bytes };
    }
}
