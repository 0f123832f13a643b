/*
 * Serialises a ModelPack to a flat binary stream and reads it back, checking every count it reads.
 * Write emits the sections in a fixed order, and WriteParts lays out each geometry list. Each part
 * is stored either as raw float and uint arrays or in a compact form: positions quantised to 16
 * bits within the part's bounds, normals packed octahedrally into two shorts, and the last two
 * vertex floats stored as bytes. ReadParts and ReadCompact reverse this, expanding compact parts
 * back to the eight-float layout and keeping their bounds for a later rewrite. Validate checks
 * material, texture and index references across the full level and every reduced level.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace So.Assets;

/// <summary>
/// A finished model on disk. Loading one is decoding texels and allocating
/// arrays; nothing is parsed and no graph is built.
///
/// Little-endian throughout. The header, then the texture table, then the
/// material table, then the parts, the sockets, the reduced levels and the
/// metadata.
/// </summary>
public static partial class PackFormat
{
    /// <summary>
    /// Four characters packed lowest byte first, so with a little-endian write they appear in this
    /// order at the start of the file.
    /// </summary>
    public const uint Magic = 'E' | 'V' << 8 | 'P' << 16 | 'K' << 24;
    /// <summary>
    /// ReadParts reads a per-part encoding byte only when the file's version is 2 or more; earlier
    /// versions are read as raw only.
    /// </summary>
    public const uint Version = 2;

    // A sanity cap, not a design limit: a corrupt or hostile file must not make
    // the reader allocate its way into the ground.
    private const int MaxCount = 1 << 24;

    /// <summary>Serialise to memory, for tests and for callers that hash it.</summary>
    public static byte[] ToBytes(ModelPack pack)
    {
        // Write disposes its BinaryWriter, which flushes it, before ToArray copies the buffer out;
        // leaveOpen keeps the MemoryStream usable until then.
        using var ms = new MemoryStream();
        Write(ms, pack);
        return ms.ToArray();
    }

    public static void Write(Stream stream, ModelPack pack)
    {
        // leaveOpen leaves the caller's stream open after the writer is disposed; strings are
        // written length-prefixed in UTF-8.
        using var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        w.Write(Magic);
        w.Write(Version);

        // Every table starts with its Int32 count, which the reader's Count check caps at
        // MaxCount.
        w.Write(pack.Textures.Count);
        foreach (var tex in pack.Textures)
        {
            w.Write(tex.Name);
            // The image bytes are stored as given, prefixed by their length.
            w.Write(tex.EncodedImage.Length);
            w.Write(tex.EncodedImage);
        }

        w.Write(pack.Materials.Count);
        foreach (var m in pack.Materials)
        {
            w.Write(m.Name);
            WriteVector4(w, m.BaseColorFactor);
            w.Write(m.EmissiveFactor.X);
            w.Write(m.EmissiveFactor.Y);
            w.Write(m.EmissiveFactor.Z);
            // An index into the texture table written above; Validate accepts -1 through
            // Textures.Count - 1.
            w.Write(m.BaseColorTexture);
        }

        // The full-detail parts come before the sockets, and each reduced level written later uses
        // this same part layout.
        WriteParts(w, pack.Parts);

        w.Write(pack.Sockets.Count);
        foreach (var s in pack.Sockets)
        {
            w.Write(s.Name);
            WriteMatrix(w, s.Transform);
            w.Write(s.ExtrasJson);
        }

        w.Write(pack.Lods.Count);
        foreach (var level in pack.Lods)
        {
            WriteParts(w, level);
        }

        w.Write(pack.Metadata.Count);
        foreach (var (key, value) in pack.Metadata)
        {
            w.Write(key);
            w.Write(value);
        }
    }

    private static void WriteParts(BinaryWriter w, IReadOnlyList<PackPart> parts)
    {
        w.Write(parts.Count);
        foreach (var p in parts)
        {
            w.Write(p.Name);
            WriteMatrix(w, p.Transform);
            w.Write(p.Material);
            w.Write(p.HasUv);
            // The encoding byte is written for every part, but the reader expects it only in files
            // of version 2 or later.
            w.Write((byte)p.Encoding);
            if (p.Encoding == PartEncoding.Compact)
            {
                WriteCompact(w, p);
            }
            else
            {
                // These lengths count elements, not bytes: the float count is eight per vertex,
                // the index count three per triangle, and each element takes four bytes.
                w.Write(p.Vertices.Length);
                w.Write(MemoryMarshal.AsBytes(p.Vertices.AsSpan()));
                w.Write(p.Indices.Length);
                w.Write(MemoryMarshal.AsBytes(p.Indices.AsSpan()));
            }
        }
    }

    /// <summary>
    /// A compact part: 16-bit positions against the part's own bounds, octahedral
    /// normals and quantised colour, 16-bit indices where they fit.
    /// </summary>
    private static void WriteCompact(BinaryWriter w, PackPart p)
    {
        int count = p.VertexCount;
        // Stored bounds are used before recomputed ones, so a part read back from a compact file
        // is requantised against the same box; for an empty part Bounds gives a zero box.
        var (min, max) = p.QuantBounds ?? Bounds(p.Vertices);

        w.Write(count);
        w.Write(min.X); w.Write(min.Y); w.Write(min.Z);
        w.Write(max.X); w.Write(max.Y); w.Write(max.Z);

        // Three separate arrays are written one after another, not interleaved per vertex.
        var positions = new ushort[count * 3];
        var normals = new short[count * 2];
        var colors = new byte[count * 2];
        for (int i = 0; i < count; i++)
        {
            var v = p.Vertices.AsSpan(i * PackPart.FloatsPerVertex, PackPart.FloatsPerVertex);
            positions[i * 3] = QuantizePosition(v[0], min.X, max.X);
            positions[i * 3 + 1] = QuantizePosition(v[1], min.Y, max.Y);
            positions[i * 3 + 2] = QuantizePosition(v[2], min.Z, max.Z);
            (normals[i * 2], normals[i * 2 + 1]) = EncodeOctahedral(v[3], v[4], v[5]);
            // The seventh and eighth floats are clamped to [0,1] and scaled to 0..255. For
            // example, 0.5 gives 127.5, which rounds to even as 128 and reads back as about 0.502.
            colors[i * 2] = (byte)Math.Round(Math.Clamp((double)v[6], 0, 1) * 255);
            colors[i * 2 + 1] = (byte)Math.Round(Math.Clamp((double)v[7], 0, 1) * 255);
        }
        w.Write(MemoryMarshal.AsBytes(positions.AsSpan()));
        w.Write(MemoryMarshal.AsBytes(normals.AsSpan()));
        w.Write(colors);

        // Every index is below count, so with at most 65536 vertices the largest index, 65535,
        // fits in a ushort.
        bool narrow = count <= 1 << 16;
        // This width byte tells ReadCompact whether to read 2-byte or 4-byte indices.
        w.Write((byte)(narrow ? 2 : 4));
        w.Write(p.Indices.Length);
        if (narrow)
        {
            var idx = p.Indices.Select(i => (ushort)i).ToArray();
            w.Write(MemoryMarshal.AsBytes(idx.AsSpan()));
        }
        else
        {
            w.Write(MemoryMarshal.AsBytes(p.Indices.AsSpan()));
        }
    }

    /// <summary>Read a pack from a file.</summary>
    public static ModelPack Read(string path)
    {
        // The file stream is disposed once the stream overload returns.
        using var fs = File.OpenRead(path);
        return Read(fs);
    }

    private static List<PackPart> ReadParts(BinaryReader r, uint version)
    {
        var parts = new List<PackPart>();
        for (int n = Count(r); n > 0; n--)
        {
            var name = r.ReadString();
            var transform = ReadMatrix(r);
            int material = r.ReadInt32();
            bool hasUv = r.ReadBoolean();
            // Older files have no encoding byte, so every part in them is raw.
            var encoding = version >= 2 ? (PartEncoding)r.ReadByte() : PartEncoding.Raw;
            switch (encoding)
            {
                case PartEncoding.Raw:
                {
                    // The stored count is in elements, so the byte length is count times four;
                    // checked makes an overflowing product throw instead of wrapping.
                    var vertices = MemoryMarshal.Cast<byte, float>(Bytes(r, checked(Count(r) * 4))).ToArray();
                    var indices = MemoryMarshal.Cast<byte, uint>(Bytes(r, checked(Count(r) * 4))).ToArray();
                    parts.Add(new PackPart(name, transform, material, hasUv, vertices, indices));
                    break;
                }
                case PartEncoding.Compact:
                    parts.Add(ReadCompact(r, name, transform, material, hasUv));
                    break;
                default:
                    throw new InvalidDataException($"Part {name} has unknown encoding {(byte)encoding}.");
            }
        }
        return parts;
    }

    /// <summary>Decode a compact part back into the raw 8-float layout (GPU-ready).</summary>
    private static PackPart ReadCompact(
        BinaryReader r, string name, Matrix4x4 transform, int material, bool hasUv)
    {
        // With MaxCount at 2^24, the products below stay within int range; checked would still
        // throw if they did not.
        int count = Count(r);
        var min = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var max = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        // A NaN or infinite value in any component makes the sum non-finite, so one test covers
        // all six.
        if (!(float.IsFinite(min.X + min.Y + min.Z + max.X + max.Y + max.Z)))
        {
            throw new InvalidDataException($"Part {name} has bad bounds.");
        }

        var positions = MemoryMarshal.Cast<byte, ushort>(Bytes(r, checked(count * 3 * 2)));
        var normals = MemoryMarshal.Cast<byte, short>(Bytes(r, checked(count * 2 * 2)));
        var colors = Bytes(r, checked(count * 2));
        // Compact parts come back in the same eight-float layout as raw ones, so callers do not
        // depend on how a part was stored.
        var vertices = new float[checked(count * PackPart.FloatsPerVertex)];
        for (int i = 0; i < count; i++)
        {
            var v = vertices.AsSpan(i * PackPart.FloatsPerVertex, PackPart.FloatsPerVertex);
            v[0] = DequantizePosition(positions[i * 3], min.X, max.X);
            v[1] = DequantizePosition(positions[i * 3 + 1], min.Y, max.Y);
            v[2] = DequantizePosition(positions[i * 3 + 2], min.Z, max.Z);
            (v[3], v[4], v[5]) = DecodeOctahedral(normals[i * 2], normals[i * 2 + 1]);
            v[6] = colors[i * 2] / 255f;
            v[7] = colors[i * 2 + 1] / 255f;
        }

        byte width = r.ReadByte();
        int idxCount = Count(r);
        // Any width other than 2 or 4 is rejected.
        uint[] indices = width switch
        {
            2 => MemoryMarshal.Cast<byte, ushort>(Bytes(r, checked(idxCount * 2)))
                .ToArray().Select(i => (uint)i).ToArray(),
            4 => MemoryMarshal.Cast<byte, uint>(Bytes(r, checked(idxCount * 4))).ToArray(),
            _ => throw new InvalidDataException($"Part {name} has index width {width}."),
        };

        // Keeping Encoding and the bounds means that writing this part again keeps it compact and
        // quantises it against the same box.
        return new PackPart(name, transform, material, hasUv, vertices, indices)
        {
            Encoding = PartEncoding.Compact,
            QuantBounds = (min, max),
        };
    }

    /// <summary>
    /// Rejects any reference past the end of a table: material and texture may be -1, and each
    /// index must be below its part's vertex count. Vertex and index arrays must also hold whole
    /// vertices and whole triangles.
    /// </summary>
    private static void Validate(ModelPack pack)
    {
        foreach (var m in pack.Materials)
        {
            if (m.BaseColorTexture < -1 || m.BaseColorTexture >= pack.Textures.Count)
            {
                throw new InvalidDataException(
                    $"Material {m.Name} points at a missing texture.");
            }
        }

        // Every level, finest first: a reduced copy carries the same references as
        // the part it came from, so checking it holds nothing extra back.
        var levels = pack.Parts
            .Concat(pack.Lods.SelectMany(l => l));
        foreach (var p in levels)
        {
            if (p.Vertices.Length % PackPart.FloatsPerVertex != 0
                || p.Indices.Length % 3 != 0)
            {
                throw new InvalidDataException($"Part {p.Name} has malformed geometry.");
            }
            if (p.Material < -1 || p.Material >= pack.Materials.Count)
            {
                throw new InvalidDataException($"Part {p.Name} points at a missing material.");
            }
            foreach (var i in p.Indices)
            {
                if (i >= p.VertexCount)
                {
                    throw new InvalidDataException($"Part {p.Name} has an index out of range.");
                }
            }
        }
    }

    private static (Vector3 Min, Vector3 Max) Bounds(float[] vertices)
    {
        if (vertices.Length == 0)
        {
            return (Vector3.Zero, Vector3.Zero);
        }
        // Seeding with the extreme values makes the first vertex set both corners.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (int i = 0; i < vertices.Length; i += PackPart.FloatsPerVertex)
        {
            var p = new Vector3(vertices[i], vertices[i + 1], vertices[i + 2]);
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        return (min, max);
    }

    /// <summary>
    /// Maps the value linearly so that min gives 0 and max gives 65535, clamping values outside the
    /// box; a flat or inverted axis gives 0, which decodes to min. For example, min 0, max 10 and
    /// value 5 give 32767.5, which rounds to even as 32768 and decodes to about 5.00008.
    /// </summary>
    private static ushort QuantizePosition(float value, float min, float max)
    {
        double span = (double)max - min;
        return span <= 0
            ? (ushort)0
            : (ushort)Math.Clamp(Math.Round(((double)value - min) / span * 65535), 0, 65535);
    }

    private static float DequantizePosition(ushort q, float min, float max) =>
        (float)(min + ((double)max - min) * q / 65535d);

    /// <summary>
    /// Octahedral encode a unit normal: project the sphere onto the octahedron,
    /// fold the lower hemisphere, quantise the signed square to 16 bits.
    /// </summary>
    internal static (short X, short Y) EncodeOctahedral(float nx, float ny, float nz)
    {
        double x = nx, y = ny, z = nz;
        double l1 = Math.Abs(x) + Math.Abs(y) + Math.Abs(z);
        // A zero-length normal has no direction, so it is stored as (0, 32767), which decodes to
        // (0, 1, 0).
        if (l1 <= 1e-20)
        {
            return (0, 32767);
        }
        // Dividing by the L1 norm moves the point onto the octahedron |x|+|y|+|z| = 1.
        x /= l1; y /= l1; z /= l1;

        // Points in the lower hemisphere are folded outward into the square's corners. For
        // example, (0, 0, -1) becomes x = y = 1, since Sign treats 0 as positive.
        if (z < 0)
        {
            double fx = (1 - Math.Abs(y)) * Sign(x);
            y = (1 - Math.Abs(x)) * Sign(y);
            x = fx;
        }

        // When |x| reaches the edge, decoding sets y to zero whatever the sign of qy, and the same
        // holds with x and y swapped. Making the other coordinate nonnegative therefore leaves one
        // bit pattern per direction without changing what decodes.
        short qx = (short)Math.Round(Math.Clamp(x, -1, 1) * 32767);
        short qy = (short)Math.Round(Math.Clamp(y, -1, 1) * 32767);
        // The two reserved corners get folded into themselves, costing nothing.
        if (Math.Abs(qx) == 32767) qy = (short)Math.Abs(qy);
        if (Math.Abs(qy) == 32767) qx = (short)Math.Abs(qx);
        return (qx, qy);
    }

    internal static (float X, float Y, float Z) DecodeOctahedral(short qx, short qy)
    {
        double x = Math.Clamp(qx / 32767d, -1, 1);
        double y = Math.Clamp(qy / 32767d, -1, 1);
        // Recovers z from the octahedron constraint. A negative z means the point was folded, and
        // the same fold undoes it: for (32767, 32767), z is -1 and the fold gives (0, 0, -1).
        double z = 1 - Math.Abs(x) - Math.Abs(y);
        if (z < 0)
        {
            double fx = (1 - Math.Abs(y)) * Sign(x);
            y = (1 - Math.Abs(x)) * Sign(y);
            x = fx;
        }
        // The unfolded point still satisfies |x|+|y|+|z| = 1, so its length is never zero here.
        double length = Math.Sqrt(x * x + y * y + z * z);
        return ((float)(x / length), (float)(y / length), (float)(z / length));
    }

    /// <summary>
    /// Zero counts as positive, so a fold never multiplies by zero.
    /// </summary>
    private static double Sign(double v) => v >= 0 ? 1 : -1;

    private static int Count(BinaryReader r)
    {
        // A negative or over-cap count is rejected before anything is allocated from it.
        int n = r.ReadInt32();
        if (n < 0 || n > MaxCount)
        {
            throw new InvalidDataException($"Bad count {n}.");
        }
        return n;
    }

    private static byte[] Bytes(BinaryReader r, int count)
    {
        // At the end of a stream, ReadBytes returns a shorter array instead of throwing, so a
        // truncated file is caught here.
        var b = r.ReadBytes(count);
        if (b.Length != count)
        {
            throw new EndOfStreamException();
        }
        return b;
    }

    private static void WriteVector4(BinaryWriter w, Vector4 v)
    {
        w.Write(v.X); w.Write(v.Y); w.Write(v.Z); w.Write(v.W);
    }

    private static Vector4 ReadVector4(BinaryReader r)
        => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static void WriteMatrix(BinaryWriter w, Matrix4x4 m)
    {
        // Writes sixteen floats in row-major order; ReadMatrix reads them back in the same order.
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                w.Write(m[row, col]);
            }
        }
    }

    private static Matrix4x4 ReadMatrix(BinaryReader r)
    {
        var m = new Matrix4x4();
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                m[row, col] = r.ReadSingle();
            }
        }
        return m;
    }
}
