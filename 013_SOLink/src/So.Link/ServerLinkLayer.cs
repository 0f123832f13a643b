using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using LiteNetLib.Layers;

namespace So.Link;

/// <summary>
/// Server side of the link. For each connecting client: wait for its Hello,
/// ECDH against whichever of the configured keypairs it named, answer.
/// A session is keyed per direction:
/// c2s and s2c, a forged packet fails at the tag without touching the engine.
/// </summary>
/// <remarks>
/// Nothing here is negotiated. The client names a KeyId and a public point, the server
/// either holds that keypair or the handshake dies, and the sid is chosen by the client.
/// Sessions are keyed by the sender's source endpoint, and there is no code path that
/// makes the server send to a destination it did not first receive a Hello from.
/// </remarks>
public sealed class ServerLinkLayer : PacketLayerBase
{
    // Wire layout.
    const int OverheadBytes = LinkCrypto.Overhead;
    const int HelloBytes = LinkCrypto.HelloOverhead;
    const int CounterOffset = 4;
    const int KindOffset = 4;
    const int KeyIdOffset = 5;
    const int SidOffset = 6;
    const int UnixOffset = 10;
    const int PointOffset = 18;
    const int PointBytes = LinkCrypto.PointSize;
    const int HelloCounterOffset = 83;
    const int TagBytes = LinkCrypto.TagSize;
    const byte KindHello = 1;
    const int PropertyMask = 0x1F;
    const byte ConnectRequest = LinkCrypto.ConnectRequestProperty;
    const uint ContextClientFrame = LinkCrypto.ClientToHost;
    const uint ContextHostFrame = LinkCrypto.HostToClient;
    const long MaxHelloSkewSeconds = LinkCrypto.HelloWindowSeconds;
    /// <summary>
    /// Two hours. A hello is accepted only within an hour of its timestamp, so its record outlives
    /// its acceptance. A hello stamped an hour ahead stays recorded until an hour after it stops
    /// being accepted.
    /// </summary>
    const long HelloLifetimeSeconds = 7200;

    readonly LinkKeyPair[] _keys;
    readonly ConcurrentDictionary<Peer, Session> _sessions = [];

    /// <summary>
    /// The source that first presented each client point, with the expiry of the Hello
    /// that recorded it.
    /// </summary>
    /// <remarks>
    /// A point recorded for one source is refused from any other until it expires.
    /// </remarks>
    readonly ConcurrentDictionary<string, (Peer Peer, long Expiry)> _hellos = [];

    /// <summary>
    /// How often one source address may make the server do ECDH work.
    /// </summary>
    /// <remarks>
    /// Each admitted Hello does a P-256 agreement. The UDP source is forgeable, so an
    /// unthrottled Hello flood from one disposable address is server CPU for nothing.
    /// </remarks>
    public const double HellosPerSecond = 20;

    /// <summary>How many come back to back before the refill rate applies.</summary>
    public const double HelloBurst = 60;

    /// <summary>Buckets untouched for this long are dropped.</summary>
    const long BudgetIdleMs = 60_000;

    /// <summary>
    /// Guarded by locking on itself, unlike the concurrent maps.
    /// </summary>
    readonly Dictionary<System.Net.IPAddress, (double Tokens, long Last)> _helloBudget = [];

    /// <summary>
    /// An established session heard from within this long is never replaced by a new
    /// handshake from the same source.
    /// </summary>
    public const long ReplaceAfterMs = 5_000;

    /// <summary>
    /// A session silent this long is dropped, so a port that handshook and stopped costs
    /// nothing.
    /// </summary>
    public const long IdleMs = 120_000;

    const long SweepMs = 10_000;
    /// <summary>
    /// There is no timer. Sweeps run only when inbound packets arrive.
    /// </summary>
    long _nextSweepMs = Environment.TickCount64 + SweepMs;
    long _dropped;

    /// <summary>
    /// Replace to change the clock used for Hello freshness.
    /// </summary>
    public Func<long> UnixNow { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Datagrams this refused.</summary>
    public long Dropped => Interlocked.Read(in _dropped);

    /// <summary>Handshaken or handshaking clients.</summary>
    public int Sessions => _sessions.Count;

    public ServerLinkLayer(params LinkKeyPair[] keys)
        : base(OverheadBytes)
    {
        if (keys.Length == 0)
            throw new ArgumentException("The link needs a key.", nameof(keys));
        _keys = keys;
    }

    public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
    {
        long now = Environment.TickCount64;
        if (now >= _nextSweepMs) Sweep(now);
        // At least 29 bytes: overhead plus one byte of body.
        if (length < OverheadBytes + 1) { Drop(ref length); return; }

        uint sid = BinaryPrimitives.ReadUInt32LittleEndian(data);

        if (sid == 0)
        {
            Hello(endPoint, data, ref length, now);
            return;
        }

        // Sessions are looked up by source endpoint, and the session id must also match.
        if (!_sessions.TryGetValue(Peer.Of(endPoint), out Session? s) || s.Id != sid)
        {
            Drop(ref length);
            return;
        }

        ulong counter = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(CounterOffset));
        int body = length - OverheadBytes;
        byte[] scratch = LinkCrypto.Scratch(body);

        lock (s.InLock)
        {
            if (s.Closed || !s.Window.Fresh(counter)
                || !LinkCrypto.OpenFrame(s.In, ContextClientFrame, sid, counter,
                    data.AsSpan(0, length), scratch))
            {
                Drop(ref length);
                return;
            }
            s.Window.Mark(counter);
            s.LastInMs = now;
            // Only a verified data frame marks a session established. A hello alone does not.
            s.Established = true;
        }

        Buffer.BlockCopy(scratch, 0, data, 0, body);
        length = body;
    }

    /// <summary>
    /// Handshake. During tunnel setup, an unknown source can only send a Hello: one whose
    /// KeyId and point select a keypair this server holds, whose MAC verifies under a key
    /// nobody else can compute, and whose timestamp is within an hour of now. Everything
    /// else is dropped.
    /// </summary>
    void Hello(IPEndPoint from, byte[] data, ref int length, long nowMs)
    {
        // Needs at least 108 bytes. Admit comes last, so only packets that pass the cheap checks
        // spend a token.
        if (length < HelloBytes + 1
            || data[KindOffset] != KindHello
            || !Admit(from.Address, nowMs))
        {
            Drop(ref length);
            return;
        }

        uint sid = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(SidOffset));
        long unix = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(UnixOffset));
        long now = UnixNow();
        // Session id 0 would collide with the hello marker. The timestamp must be within 3600
        // seconds either side of now.
        if (sid == 0 || Math.Abs(now - unix) > MaxHelloSkewSeconds)
        {
            Drop(ref length);
            return;
        }

        ReadOnlySpan<byte> point = data.AsSpan(PointOffset, PointBytes);
        ulong counter = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(HelloCounterOffset));
        string replayKey = Convert.ToHexString(point);

        // A point recorded for a different source is dropped, never clocked.
        if (_hellos.TryGetValue(replayKey, out var remembered) && remembered.Peer != Peer.Of(from))
        {
            Drop(ref length);
            return;
        }

        _sessions.TryGetValue(Peer.Of(from), out Session? current);

        // The same sid and point from the same source belongs to the session already held.
        Session? s = current != null && current.Id == sid
            && current.ClientPoint.AsSpan().SequenceEqual(point) ? current : null;
        if (s == null)
        {
            // A live session is not replaced by a new handshake.
            if (current != null && current.Established && nowMs - current.LastInMs < ReplaceAfterMs)
            {
                Drop(ref length);
                return;
            }
            // This does the ECDH agreement before any tag check, which is the work Admit
            // throttles.
            s = NewSession(data[KeyIdOffset], sid, point.ToArray());
            if (s == null)
            {
                Drop(ref length);
                return;
            }
        }

        int body = length - HelloBytes;
        byte[] scratch = LinkCrypto.Scratch(body);
        lock (s.InLock)
        {
            if (s.Closed || !s.Window.Fresh(counter)
                || !LinkCrypto.OpenHello(s.In, counter, data.AsSpan(0, length), scratch)
                || (scratch[0] & PropertyMask) != ConnectRequest)
            {
                Drop(ref length);
                return;
            }
            s.Window.Mark(counter);
            s.LastInMs = nowMs;
        }
        // Only a tag-verified Hello may move a source's session, so a stranger spoofing
        // this address cannot take it over without holding a keypair slot.
        if (!ReferenceEquals(s, current))
        {
            Peer moved = Peer.Of(from);
            _sessions[moved] = s;
            _hellos[replayKey] = (moved, unix + HelloLifetimeSeconds);
        }
        Buffer.BlockCopy(scratch, 0, data, 0, body);
        length = body;
    }

    Session? NewSession(byte keyId, uint sid, byte[] clientPoint)
    {
        foreach (LinkKeyPair k in _keys)
        {
            // A one-byte id can repeat across keys. The first matching key decides, and later ones
            // are never tried.
            if (k.Public.KeyId != keyId) continue;
            try
            {
                using var client = LinkCrypto.FromPoint(clientPoint);
                byte[] shared = k.Key.DeriveRawSecretAgreement(client.PublicKey);
                (byte[] c2s, byte[] s2c) = LinkCrypto.DeriveKeys(shared, clientPoint, k.Public.Point);
                return new Session(sid, clientPoint, c2s, s2c);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
        return null;
    }

    public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
    {
        // With no session for the endpoint, nothing is sent.
        if (!_sessions.TryGetValue(Peer.Of(endPoint), out Session? s)) { length = 0; return; } // no Hello, no frame

        int body = length;
        // A separate buffer means writing the output cannot clobber bytes the encryption
        // step still has to read.
        byte[] scratch = LinkCrypto.Scratch(body);
        Buffer.BlockCopy(data, offset, scratch, 0, body);

        int size = body + OverheadBytes;
        if (data.Length < size) data = new byte[size];

        lock (s.OutLock)
        {
            if (s.Closed) { length = 0; return; }
            // Incremented under OutLock so no two frames share a nonce.
            LinkCrypto.SealFrame(s.Out, ContextHostFrame, s.Id, s.SendCounter++,
                scratch.AsSpan(0, body), data.AsSpan(0, size));
        }
        offset = 0;
        length = size;
    }

    /// <summary>
    /// Drops a client's session; its next Hello starts a new one.
    /// </summary>
    public void Forget(IPEndPoint endPoint)
    {
        if (_sessions.TryRemove(Peer.Of(endPoint), out Session? s)) Dispose(s);
    }

    /// <summary>
    /// Per-source Hello rate. Loopback is exempt.
    /// </summary>
    bool Admit(System.Net.IPAddress address, long nowMs)
    {
        if (System.Net.IPAddress.IsLoopback(address)) return true;

        lock (_helloBudget)
        {
            // A new address starts with 60 tokens.
            if (!_helloBudget.TryGetValue(address, out var b)) b = (HelloBurst, nowMs);
            // For example, 0.5 tokens plus 100 ms of refill at 20 per second gives 2.5. That is
            // admitted and leaves 1.5.
            double tokens = Math.Min(HelloBurst, b.Tokens + (nowMs - b.Last) / 1000.0 * HellosPerSecond);
            if (tokens < 1)
            {
                _helloBudget[address] = (tokens, nowMs);
                return false;
            }
            _helloBudget[address] = (tokens - 1, nowMs);
            return true;
        }
    }

    void Sweep(long nowMs)
    {
        _nextSweepMs = nowMs + SweepMs;
        foreach (var (peer, s) in _sessions)
        {
            // Removes only this exact session, so one a hello put in its place meanwhile is kept.
            if (nowMs - Volatile.Read(ref s.LastInMs) > IdleMs
                && _sessions.TryRemove(new(peer, s)))
                Dispose(s);
        }
        // Bounds the replay cache, which otherwise grows with every point ever presented.
        long unix = UnixNow();
        // Expiries are Unix seconds from UnixNow, not tick milliseconds.
        foreach (var (h, e) in _hellos)
            if (e.Expiry < unix) _hellos.TryRemove(h, out _);

        lock (_helloBudget)
            foreach (var (h, b) in _helloBudget.ToArray())
                if (nowMs - b.Last > BudgetIdleMs) _helloBudget.Remove(h);
    }

    static void Dispose(Session s)
    {
        // Closed is set under InLock, so an open in progress finishes before In is disposed.
        // Outbound checks Closed under OutLock before using Out.
        lock (s.InLock) { s.Closed = true; s.In.Dispose(); }
        lock (s.OutLock) s.Out.Dispose();
    }

    void Drop(ref int length)
    {
        Interlocked.Increment(ref _dropped);
        length = 0;
    }

    sealed class Session
    {
        public Session(uint id, byte[] clientPoint, byte[] c2s, byte[] s2c)
        {
            Id = id;
            ClientPoint = clientPoint;
            In = new(c2s, TagBytes);
            Out = new(s2c, TagBytes);
        }

        public uint Id { get; }

        /// <summary>The client point this was handshaken against, for replay detection.</summary>
        public byte[] ClientPoint { get; }
        public AesGcm In { get; }
        public AesGcm Out { get; }
        public ReplayWindow Window { get; } = new();
        public ulong SendCounter;
        /// <summary>
        /// Starts at creation time so a fresh session is not swept straight away.
        /// </summary>
        public long LastInMs = Environment.TickCount64;
        public bool Established;
        public bool Closed;

        public object InLock { get; } = new();
        public object OutLock { get; } = new();
    }
}
