using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Net;
using LiteNetLib.Layers;

namespace So.Link;

/// <summary>
/// Client side of the link. Takes the host's public point, generates an ephemeral
/// keypair, and passes no packet until it has been keyed.
/// </summary>
public sealed class ClientLinkLayer : PacketLayerBase, IDisposable
{
    // Wire layout.
    const int OverheadBytes = LinkCrypto.Overhead;
    const int HelloBytes = LinkCrypto.HelloOverhead;
    const int CounterOffset = 4;
    const int TagBytes = LinkCrypto.TagSize;
    const int PropertyMask = 0x1F;
    const byte ConnectRequest = LinkCrypto.ConnectRequestProperty;
    const uint ContextClientFrame = LinkCrypto.ClientToHost;
    const uint ContextHostFrame = LinkCrypto.HostToClient;

    volatile Keys? _keys;
    ReplayWindow _window = new();
    readonly object _outLock = new();
    readonly object _inLock = new();
    ulong _sendCounter;
    long _dropped;
    bool _disposed;

    /// <summary>Unauthenticated datagrams this refused.</summary>
    public long Dropped => Interlocked.Read(in _dropped);

    public ClientLinkLayer() : base(OverheadBytes) { }

    /// <summary>
    /// Keyed at construction against the given host.
    /// </summary>
    public ClientLinkLayer(LinkPublicKey host) : this() => SetHost(host);

    /// <summary>
    /// Generates the ephemeral and keys the tunnel from it against the given host,
    /// with a fresh session id.
    /// </summary>
    public void SetHost(LinkPublicKey host)
    {
        // The ephemeral and the shared secret are both transient; neither needs to
        // outlive the derivation beyond what these two keys carry.
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var server = LinkCrypto.FromPoint(host.Point);
        byte[] point = LinkCrypto.Point(eph);
        (byte[] c2s, byte[] s2c) = LinkCrypto.DeriveKeys(
            eph.DeriveRawSecretAgreement(server.PublicKey), point, host.Point);

        // Zero is never used as a session id, because a word of zero at offset 0 is how the host
        // tells a hello from a frame.
        uint sid = 0;
        while (sid == 0) sid = BinaryPrimitives.ReadUInt32LittleEndian(RandomNumberGenerator.GetBytes(4));

        lock (_inLock)
        {
            // The window is replaced together with the keys, so the new key's counters are never
            // judged against counters marked under the old one.
            _window = new ReplayWindow();
            _keys = new Keys(host, point, sid,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), new AesGcm(c2s, TagBytes), new AesGcm(s2c, TagBytes));
        }
        // The raw key bytes are cleared once both ciphers are built from them.
        CryptographicOperations.ZeroMemory(c2s);
        CryptographicOperations.ZeroMemory(s2c);
    }

    public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
    {
        Keys? k = _keys;
        // Before SetHost, every outbound packet is swallowed, so nothing leaves unsealed.
        if (k is null) { length = 0; return; }

        int body = length;
        // Only a connect request goes out as a hello. That is the packet carrying the client point
        // the host needs to derive keys. An empty body is never a hello.
        bool hello = body > 0 && (data[offset] & PropertyMask) == ConnectRequest;
        // For a 100-byte body, a hello is 100 + 107 = 207 bytes and a frame is 100 + 28 = 128.
        int size = body + (hello ? HelloBytes : OverheadBytes);
        byte[] scratch = LinkCrypto.Scratch(body);
        // A separate buffer: the output is larger than the input and writing in place
        // would clobber bytes the encryption step reads.
        Buffer.BlockCopy(data, offset, scratch, 0, body);
        // The caller may get a new array back through the ref, and the output always starts at
        // offset 0.
        if (data.Length < size) data = new byte[size];

        lock (_outLock)
        {
            if (_disposed) { length = 0; return; }

            // Hellos and frames share this counter, key and direction, so taking it under the lock
            // keeps every nonce unique.
            ulong counter = _sendCounter++;
            if (hello)
                LinkCrypto.SealHello(k.Out, k.Host.KeyId, k.Sid, k.Unix, k.Point, counter,
                    scratch.AsSpan(0, body), data.AsSpan(0, size));
            else
                LinkCrypto.SealFrame(k.Out, ContextClientFrame, k.Sid, counter,
                    scratch.AsSpan(0, body), data.AsSpan(0, size));
        }
        offset = 0;
        length = size;
    }

    public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
    {
        Keys? k = _keys;
        // An empty body is refused. A wrong session id is refused before any decryption work.
        if (k is null || length < OverheadBytes + 1
            || BinaryPrimitives.ReadUInt32LittleEndian(data) != k.Sid)
        {
            Drop(ref length);
            return;
        }

        ulong counter = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(CounterOffset));
        int body = length - OverheadBytes;
        byte[] scratch = LinkCrypto.Scratch(body);
        lock (_inLock)
        {
            if (_disposed || !_window.Fresh(counter)
                || !LinkCrypto.OpenFrame(k.In, ContextHostFrame, k.Sid, counter,
                    data.AsSpan(0, length), scratch))
            {
                Drop(ref length);
                return;
            }
            // The counter is marked only after the tag verifies, so a forged packet cannot use up
            // a counter.
            _window.Mark(counter);
        }

        Buffer.BlockCopy(scratch, 0, data, 0, body);
        length = body;
    }

    void Drop(ref int length)
    {
        Interlocked.Increment(ref _dropped);
        length = 0;
    }

    public void Dispose()
    {
        // Holding both locks means no seal or open is running while the ciphers are disposed.
        lock (_outLock)
        lock (_inLock)
        {
            _disposed = true;
            _keys?.Out.Dispose();
            _keys?.In.Dispose();
        }
    }

    sealed class Keys
    {
        public Keys(LinkPublicKey host, byte[] point, uint sid, long unix, AesGcm @out, AesGcm @in)
        { Host = host; Point = point; Sid = sid; Unix = unix; Out = @out; In = @in; }

        public LinkPublicKey Host { get; }
        public byte[] Point { get; }
        public uint Sid { get; }
        public long Unix { get; }
        public AesGcm Out { get; }
        public AesGcm In { get; }
    }
}
