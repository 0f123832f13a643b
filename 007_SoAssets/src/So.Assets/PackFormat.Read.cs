using System.Numerics;
using System.Text;

namespace So.Assets;

public static partial class PackFormat
{
    /// <summary>Read a pack from a stream, in the order <see cref="Write"/> lays it down, and check its references.</summary>
    public static ModelPack Read(Stream stream)
    {
        // leaveOpen leaves the stream with the caller. Strings are read as UTF-8 with a length
        // prefix.
        using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (r.ReadUInt32() != Magic)
        {
            throw new InvalidDataException("Not a model pack.");
        }
        uint version = r.ReadUInt32();
        // Version 0 and versions newer than this build are refused. Older versions are read, with
        // the version handed to ReadParts.
        if (version is 0 or > Version)
        {
            throw new InvalidDataException($"Model pack version {version} is not read by this build.");
        }

        var pack = new ModelPack();
        for (int n = Count(r); n > 0; n--)
        {
            var name = r.ReadString();
            pack.Textures.Add(new PackTexture(name, Bytes(r, Count(r))));
        }

        for (int n = Count(r); n > 0; n--)
        {
            var name = r.ReadString();
            var baseColor = ReadVector4(r);
            var emissive = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            pack.Materials.Add(new PackMaterial(name, baseColor, emissive, r.ReadInt32()));
        }

        // Parts sit between materials and sockets, and LOD part lists follow the sockets; this
        // order must match Write.
        pack.Parts.AddRange(ReadParts(r, version));

        for (int n = Count(r); n > 0; n--)
        {
            var name = r.ReadString();
            var transform = ReadMatrix(r);
            pack.Sockets.Add(new PackSocket(name, transform, r.ReadString()));
        }

        for (int n = Count(r); n > 0; n--)
        {
            pack.Lods.Add(ReadParts(r, version));
        }

        for (int n = Count(r); n > 0; n--)
        {
            var key = r.ReadString();
            pack.Metadata[key] = r.ReadString();
        }

        // References are checked only once everything has been read.
        Validate(pack);
        return pack;
    }
}
