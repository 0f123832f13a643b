using System.Buffers.Binary;
using So.Contracts;


namespace So.Protocol;
public enum WireType : byte
{
    Varint = 0,
    /// <summary>The value's 8 bytes in little-endian order.</summary>
    Fixed64 = 1,
    /// <summary>A length-delimited value: strings, bytes, and embedded messages.</summary>
    Len = 2,
    /// <summary>The value's 4 bytes in little-endian order.</summary>
    Fixed32 = 5
}
/// <summary>An input that does not match the expected shape.</summary>
public sealed class ProtocolException(string message) : Exception(message);
public ref struct ProtoReader(ReadOnlySpan<byte> data)
{
    private const int MaxFieldNumber = (1 << 29) - 1;

    private readonly ReadOnlySpan<byte> _data = data;
    private int _position = 0;

    /// <summary>Bytes not yet read.</summary>
    public readonly int Remaining => _data.Length - _position;

    /// <summary>
    /// True when another field follows. Unknown fields must still be consumed through Skip so the reader can
    /// step over them.
    /// </summary>
    public bool TryReadTag(out int field, out WireType wire)
    {
        if (_position >= _data.Length)
        {
            field = 0;
            wire = default;
            return false;
        }

        // Field 0 and fields above 536870911 are malformed, and so are the unimplemented group wire types 3 and 4 and the undefined types 6 and 7.
        var tag = ReadRawVarint();
        var number = tag >> 3;
        if (number is 0 or > MaxFieldNumber)
        {
            throw new ProtocolException($"Invalid field number {number}.");
        }

        wire = (WireType)(tag & 7);
        if (wire is not (WireType.Varint or WireType.Fixed64 or WireType.Len or WireType.Fixed32))
        {
            throw new ProtocolException($"Unknown wire type {(int)wire}.");
        }

        field = (int)number;
        return true;
    }

    public ulong ReadRawVarint()
    {
        ulong value = 0;
        // A uint64 is at most ten bytes, the last carrying only its bottom bit; the bound stops a crafted input walking the shift off the end.
        for (var shift = 0; shift < 64; shift += 7)
        {
            if (_position >= _data.Length)
            {
                throw Truncated();
            }

            var b = _data[_position++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                return value;
            }
        }

        throw new ProtocolException("Varint longer than 10 bytes.");
    }

    public ulong ReadUInt64() => ReadRawVarint();

    public uint ReadUInt32()
    {
        var value = ReadRawVarint();
        if (value > uint.MaxValue)
        {
            throw OutOfRange();
        }

        return (uint)value;
    }

    public long ReadInt64()
    {
        var raw = ReadRawVarint();
        return unchecked((long)(raw >> 1) ^ -(long)(raw & 1));
    }

    public int ReadInt32()
    {
        var value = ReadInt64();
        if (value is < int.MinValue or > int.MaxValue)
        {
            throw OutOfRange();
        }

        return (int)value;
    }

    public bool ReadBool() => ReadRawVarint() != 0;

    public float ReadFloat()
    {
        Need(4);
        var value = BinaryPrimitives.ReadSingleLittleEndian(_data[_position..]);
        _position += 4;
        return value;
    }

    public double ReadDouble()
    {
        Need(8);
        var value = BinaryPrimitives.ReadDoubleLittleEndian(_data[_position..]);
        _position += 8;
        return value;
    }

    public ReadOnlySpan<byte> ReadBytesSpan()
    {
        var length = ReadRawVarint();
        if (length > (ulong)(_data.Length - _position))
        {
            throw Truncated();
        }

        var value = _data.Slice(_position, (int)length);
        _position += (int)length;
        return value;
    }

    public byte[] ReadBytes() => ReadBytesSpan().ToArray();

    public string ReadString() => System.Text.Encoding.UTF8.GetString(ReadBytesSpan());

    public Guid ReadGuid()
    {
        var bytes = ReadBytesSpan();
        if (bytes.Length != 16)
        {
            throw new ProtocolException("A Guid must be 16 bytes.");
        }

        return new Guid(bytes);
    }

    public void Skip(WireType wire)
    {
        switch (wire)
        {
            case WireType.Varint:
                ReadRawVarint();
                break;
            case WireType.Fixed64:
                Need(8);
                _position += 8;
                break;
            case WireType.Fixed32:
                Need(4);
                _position += 4;
                break;
            case WireType.Len:
                ReadBytesSpan();
                break;
            default:
                throw new ProtocolException($"Unknown wire type {(int)wire}.");
        }
    }

    private readonly void Need(int count)
    {
        if (_data.Length - _position < count)
        {
            throw Truncated();
        }
    }

    private static ProtocolException Truncated() => new("Message is truncated.");

    private static ProtocolException OutOfRange() => new("Value is out of range for its field.");
}
public sealed record ContractViolation(string Message, string Field, string Rule);
public sealed class ProtoWriter
{
    private byte[] _buffer = new byte[256];
    private int _length;
    private ProtoWriter _nested;

    /// <summary>The bytes written so far.</summary>
    public ReadOnlySpan<byte> Written => _buffer.AsSpan(0, _length);

    public void Clear() => _length = 0;

    public byte[] ToArray() => Written.ToArray();

    private void Ensure(int extra)
    {
        if (_length + extra > _buffer.Length)
        {
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + extra));
        }
    }

    public void RawVarint(ulong value)
    {
        Ensure(10);
        while (value >= 0x80)
        {
            _buffer[_length++] = (byte)((value & 0x7F) | 0x80);
            value >>= 7;
        }

        _buffer[_length++] = (byte)value;
    }

    private void Tag(int field, WireType wire) => RawVarint(((uint)field << 3) | (byte)wire);

    public void WriteUInt64(int field, ulong value)
    {
        Tag(field, WireType.Varint);
        RawVarint(value);
    }

    public void WriteUInt32(int field, uint value) => WriteUInt64(field, value);

    public void WriteInt64(int field, long value)
    {
        Tag(field, WireType.Varint);
        RawVarint(unchecked((ulong)((value << 1) ^ (value >> 63))));
    }

    public void WriteInt32(int field, int value) => WriteInt64(field, value);

    public void WriteBool(int field, bool value)
    {
        Tag(field, WireType.Varint);
        RawVarint(value ? 1UL : 0UL);
    }

    public void WriteFloat(int field, float value)
    {
        Tag(field, WireType.Fixed32);
        Ensure(4);
        BinaryPrimitives.WriteSingleLittleEndian(_buffer.AsSpan(_length), value);
        _length += 4;
    }

    public void WriteDouble(int field, double value)
    {
        Tag(field, WireType.Fixed64);
        Ensure(8);
        BinaryPrimitives.WriteDoubleLittleEndian(_buffer.AsSpan(_length), value);
        _length += 8;
    }

    public void WriteBytes(int field, ReadOnlySpan<byte> value)
    {
        Tag(field, WireType.Len);
        RawVarint((ulong)value.Length);
        Ensure(value.Length);
        value.CopyTo(_buffer.AsSpan(_length));
        _length += value.Length;
    }

    public void WriteString(int field, string value)
    {
        var length = System.Text.Encoding.UTF8.GetByteCount(value);
        Tag(field, WireType.Len);
        RawVarint((ulong)length);
        Ensure(length);
        _length += System.Text.Encoding.UTF8.GetBytes(value.AsSpan(), _buffer.AsSpan(_length));
    }

    public void WriteGuid(int field, Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        value.TryWriteBytes(bytes);
        WriteBytes(field, bytes);
    }

    /// <summary>A length-delimited embedded message.</summary>
    public void WriteMessage<T>(int field, T value, Action<ProtoWriter, T> write)
    {
        // One scratch writer reused rather than allocated per embedded message. _nested is null while a message is being written, which is what makes the reuse recursion-safe.
        var scratch = _nested ?? new ProtoWriter();
        _nested = null;
        scratch.Clear();
        write(scratch, value);
        WriteBytes(field, scratch.Written);
        _nested = scratch;
    }
}
