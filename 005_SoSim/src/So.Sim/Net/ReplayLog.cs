using System.IO.Compression;
using So.Sim.Combat;
using So.Sim.Flight;

namespace So.Sim.Net;

/// <summary>One keyframe: the authoritative state the client held at a client tick.</summary>
public readonly record struct ReplayKey(
    long Tick,
    long ServerTick,
    string Sector,
    ShipState State,
    Defenses Defenses);

/// <summary>Decoded replay history: the input frames from the first tick on, and the keyframes.</summary>
public sealed record ReplayData(
    long FirstTick,
    IReadOnlyList<(ShipInput Input, uint Target)> Frames,
    IReadOnlyList<ReplayKey> Keys)
{
    /// <summary>Compact text: one line per keyframe and one per change of input.</summary>
    public string Describe()
    {
        var lines = new List<string>
        {
            $"Replay: {Frames.Count} ticks ({Frames.Count / 30.0:0.0} s) from client tick {FirstTick}, {Keys.Count} keyframes.",
        };
        var keyIndex = 0;
        (ShipInput Input, uint Target)? last = null;
        for (var i = 0; i < Frames.Count; i++)
        {
            var tick = FirstTick + i;
            // Keys are read in ascending tick order. Any key before FirstTick prints with the
            // first frame, and a key after the last frame never prints.
            while (keyIndex < Keys.Count && Keys[keyIndex].Tick <= tick)
            {
                var key = Keys[keyIndex++];
                lines.Add(FormattableString.Invariant($"{key.Tick,8} key  server {key.ServerTick} {key.Sector} at ({key.State.Position.X:0.0}, {key.State.Position.Y:0.0}) v ({key.State.Velocity.X:0.0}, {key.State.Velocity.Y:0.0}) heading {key.State.Heading} cargo {key.State.CargoMass:0.0} t  shield {key.Defenses.Shield:0} armour {key.Defenses.Armour:0} hull {key.Defenses.Hull:0}"));
            }
            // Only the first frame and each change of input or target produce a line.
            if (last is not { } previous || !(previous.Input == Frames[i].Input && previous.Target == Frames[i].Target))
            {
                last = Frames[i];
                var next = Frames[i].Input;
                var nextTarget = Frames[i].Target;
                lines.Add(FormattableString.Invariant($"{tick,8} input thrust {(next.Thrust ? 1 : 0)} turn {next.Turn} brake {(next.Brake ? 1 : 0)} fire {(next.Fire ? 1 : 0)} interact {(next.Interact ? 1 : 0)} mine {(next.Mine ? 1 : 0)} auto {(next.AutoMine ? 1 : 0)} afterburner {(next.Afterburner ? 1 : 0)} target {nextTarget}"));
            }
        }
        return string.Join("\n", lines);
    }
}

/// <summary>
/// The client's 60-second rolling input-and-keyframe history. Frames record the input each client
/// tick applied; keyframes, one every <see cref="KeyEvery"/> ticks, record the authoritative state
/// the client had at that tick. Encoded compactly — input frames as run-length varints — then
/// DEFLATE-compressed (see <see cref="MaxBytes"/>).
/// </summary>
public sealed class ReplayLog
{
    public const int Seconds = 60;
    public const int Frames = 1800;                                           // one input per client tick
    public const int KeyEvery = 30;                                           // ticks between keyframes
    /// <summary>Ceiling on the encoded (compressed) size; a larger log encodes as empty.</summary>
    public const int MaxBytes = 32 * 1024;

    private const uint Magic = 0x5052_4F53;                   // format-identifying bytes
    private const byte Version = 1;                           // encoding format version

    private readonly (long Tick, uint Packed, uint TargetPlusOne)[] _frames = new (long, uint, uint)[Frames];
    /// <summary>
    /// 1800 ticks hold 60 multiples of 30, plus one slot for the first recorded tick, which is
    /// keyed whatever its alignment.
    /// </summary>
    private readonly ReplayKey[] _keys = new ReplayKey[Frames / KeyEvery + 1];
    private int _count;
    private int _head;                                        // next frame write slot
    private int _keyCount;
    private int _keyHead;                                     // next keyframe write slot

    /// <summary>Number of frames currently held.</summary>
    public int Count => _count;

    /// <summary>Record one applied tick's input and authoritative state. Call on every client tick, in order.</summary>
    public void Record(long tick, ShipInput input, uint target, ShipState state, Defenses defenses, string sector, long serverTick)
    {
        _frames[_head] = (tick, SimPackets.PackInputFrame(input), target);   // SimPackets' exact wire form (Network.md §Input packet)
        _head = (_head + 1) % Frames;
        _count = Math.Min(_count + 1, Frames);
        // The first tick recorded always gets a keyframe, so a replay has a starting state even
        // when it begins off a multiple of KeyEvery.
        if (tick % KeyEvery != 0 && _keyCount > 0)
            return;
        _keys[_keyHead] = new ReplayKey(tick, serverTick, sector, state, defenses);
        _keyHead = (_keyHead + 1) % _keys.Length;
        _keyCount = Math.Min(_keyCount + 1, _keys.Length);
    }

    /// <summary>The log's contents as self-contained bytes in execution order, identified by a format magic; empty when nothing is recorded or the result exceeds MaxBytes.</summary>
    public byte[] Encode()
    {
        if (_count == 0)
            return Array.Empty<byte>();
        using var raw = new MemoryStream();
        using var w = new BinaryWriter(raw);
        w.Write(Magic);
        w.Write(Version);
        // This is the oldest held frame. With _head 10 and _count 10 it is 0; with _count 1800 it
        // equals _head.
        var start = (_head - _count + Frames) % Frames;
        var firstTick = _frames[start].Tick;
        w.Write(firstTick);
        // Only the first tick is written. Record is called once per tick in order, so frame k is
        // firstTick + k.
        Varint(w, (ulong)_count);
        // Runs of identical input and target collapse to one (run, packed, target) triple; 1800
        // unchanged frames encode as a single triple.
        for (var i = 0; i < _count;)
        {
            var run = 1;
            var current = _frames[(start + i) % Frames];
            while (i + run < _count)
            {
                var next = _frames[(start + i + run) % Frames];
                if (next.Packed != current.Packed || next.TargetPlusOne != current.TargetPlusOne)
                    break;
                run++;
            }
            Varint(w, (ulong)run);
            Varint(w, current.Packed);
            Varint(w, current.TargetPlusOne);
            i += run;
        }
        // Keys older than the oldest frame are dropped. Their offset from firstTick would be
        // negative and would wrap when cast to ulong.
        var keys = Enumerable.Range(0, _keyCount)
            .Select(k => _keys[(_keyHead - _keyCount + k + _keys.Length) % _keys.Length])
            .Where(k => k.Tick >= firstTick)
            .ToList();
        Varint(w, (ulong)keys.Count);
        foreach (var key in keys)
        {
            Varint(w, (ulong)(key.Tick - firstTick));
            w.Write(key.ServerTick);
            // BinaryWriter writes a length-prefixed string, and the cap keeps each keyframe's size
            // bounded.
            w.Write(key.Sector.Length > 64 ? key.Sector[..64] : key.Sector);
            w.Write(key.State.Position.X);
            w.Write(key.State.Position.Y);
            w.Write((float)key.State.Velocity.X);                 // float precision is plenty for a diagnostic
            w.Write((float)key.State.Velocity.Y);
            w.Write(key.State.Heading);
            w.Write((float)key.State.CargoMass);
            w.Write((float)key.Defenses.Shield);
            w.Write((float)key.Defenses.Armour);
            w.Write((float)key.Defenses.Hull);
        }
        // This ensures every written byte is in raw before it is copied.
        w.Flush();
        using var out_ = new MemoryStream();
        // leaveOpen keeps out_ usable after the using block. Disposing the DeflateStream first
        // writes the final block, so ToArray must come after it.
        using (var deflate = new DeflateStream(out_, CompressionLevel.SmallestSize, true))
            raw.WriteTo(deflate);
        var bytes = out_.ToArray();
        // An oversized log returns the same empty result as an empty log.
        return bytes.Length <= MaxBytes ? bytes : Array.Empty<byte>();
    }

    /// <summary>
    /// Low 7 bits come first, and a set high bit means more bytes follow: 300 encodes as 0xAC 0x02.
    /// </summary>
    private static void Varint(BinaryWriter w, ulong v)
    {
        while (v >= 0x80)
        {
            w.Write((byte)(v | 0x80));
            v >>= 7;
        }
        w.Write((byte)v);
    }

    private static ulong ReadVarint(BinaryReader r)
    {
        ulong v = 0;
        // At most ten bytes are read (shifts 0 to 63); one more continuation byte throws.
        for (var shift = 0; shift < 64; shift += 7)
        {
            var b = r.ReadByte();
            v |= ((ulong)(b & 0x7f)) << shift;
            if (b < 0x80)
                return v;
        }
        throw new FormatException("varint too long");
    }
}
