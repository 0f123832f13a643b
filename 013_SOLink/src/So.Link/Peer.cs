using System.Buffers.Binary;
using System.Net;

namespace So.Link;

/// <summary>
/// Sessions and the replay cache are keyed by this rather than the IPEndPoint itself.
/// </summary>
/// <remarks>
/// IPEndPoint is mutable, which makes it a poor dictionary key. The same peer may also
/// arrive as an IPv4-mapped IPv6 endpoint or as a plain IPv4 one; both fold into one key.
/// </remarks>
readonly record struct Peer(UInt128 Address, int Port)
{
    public static Peer Of(IPEndPoint ep)
    {
        // Otherwise a mapped address would take the IPv6 branch and get a different key from the
        // same peer seen over IPv4.
        IPAddress a = ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address;
        Span<byte> bytes = stackalloc byte[16];
        a.TryWriteBytes(bytes, out int written);
        // IPv4 is stored as its 32 bits; IPv6 has its top bit flipped to keep it apart
        // from IPv4.
        return new(written == 4
            ? BinaryPrimitives.ReadUInt32BigEndian(bytes)
            : BinaryPrimitives.ReadUInt128BigEndian(bytes) ^ (UInt128)1 << 127, ep.Port);
    }
}
