using System.Buffers.Binary;
using So.Assets;

namespace So.Tests.Assets;

public sealed class DdsFileTests
{
    /// <summary>A DX10 DDS the way texconv writes one: the legacy header, the DX10 header, then the blocks.</summary>
    private static byte[] Dds(int format, int width, int height, int levels, int blockBytes, int arraySize = 1)
    {
        // The blocks start at byte 148, the offset the first mip reports.
        var bytes = new byte[148 + blockBytes];
        void Put(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(at), v);
        Put(0, 0x20534444u);           // "DDS "
        Put(4, 124);
        Put(12, (uint)height);
        Put(16, (uint)width);
        Put(28, (uint)levels);
        Put(76, 32);
        Put(80, 4);                     // DDPF_FOURCC
        Put(84, 0x30315844u);          // "DX10"
        Put(128, (uint)format);
        Put(132, 3);                    // TEXTURE2D
        Put(140, (uint)arraySize);
        // Only the block bytes' count is checked, so any values do; this counter wraps at 256.
        for (var i = 148; i < bytes.Length; i++) bytes[i] = (byte)i;
        return bytes;
    }

    [Fact]
    public void ASmallBc7DdsReadsWithEveryMipLaidOut()
    {
        // 8x8 is 2x2 blocks of 16 bytes; its 4x4 mip is one block.
        var dds = DdsFile.Read(Dds(DdsFile.Bc7UnormSrgb, 8, 8, 2, 64 + 16));

        Assert.Equal(DdsFile.Bc7UnormSrgb, dds.Format);
        Assert.Equal((8, 8), (dds.Width, dds.Height));
        // The second mip starts after the first: 148 + 64 = 212. The last figure is one row of
        // blocks: 2 x 16 = 32, then 1 x 16.
        Assert.Equal([new DdsMip(8, 8, 148, 64, 32), new DdsMip(4, 4, 212, 16, 16)], dds.Mips);
        // 64 + 16 bytes of blocks, the header not counted.
        Assert.Equal(80, dds.ByteSize);
    }

    [Fact]
    public void AnotherFormatAnArrayOrMissingBlocksAreRefused()
    {
        const int R8G8B8A8Unorm = 28;
        // An uncompressed format is refused even with enough bytes.
        Assert.Throws<InvalidDataException>(() => DdsFile.Read(Dds(R8G8B8A8Unorm, 4, 4, 1, 64)));
        // A texture array is refused though its one mip's 32 bytes are all present.
        Assert.Throws<InvalidDataException>(() => DdsFile.Read(Dds(DdsFile.Bc7Unorm, 4, 4, 1, 32, arraySize: 2)));
        // 8x8 BC5 needs four 16-byte blocks, 64 bytes; 48 fall short.
        Assert.Throws<InvalidDataException>(() => DdsFile.Read(Dds(DdsFile.Bc5Unorm, 8, 8, 1, 48)));
    }
}
