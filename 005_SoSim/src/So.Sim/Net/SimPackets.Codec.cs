using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;

namespace So.Sim.Net;

/// <summary>
/// The unreliable wire: the client's input packets and the server's snapshots (Network.md §Input
/// packet, §Snapshots). Integers ride as varints (signed ones zigzagged). A snapshot is written
/// against the newest baseline the client acknowledged: each ship and shot the baseline also held
/// carries only the fields that changed, behind a bit mask; the first snapshot (or one whose
/// baseline has left the ring) carries everything. Both ends keep the quantized records in a
/// <see cref="SnapshotHistory"/>, so the deltas resolve against the same values.
/// </summary>
public static class SimPackets
{
    /// <summary>
    /// The leading kind byte lets each reader reject the other packet type.
    /// </summary>
    private const byte InputKind = 0x49;     // 'I'
    private const byte SnapshotKind = 0x53;  // 'S'

    // ---- quantization (the wire's resolutions) ----------------------------------------------------

    /// <summary>A coordinate at 1/16 m.</summary>
    public static int QuantizePosition(double metres) =>
        (int)Math.Clamp(Math.Round(metres * 16), int.MinValue, int.MaxValue);

    /// <summary>A velocity component at 1/8 m/s.</summary>
    public static short QuantizeVelocity(double metresPerSecond) =>
        (short)Math.Clamp(Math.Round(metresPerSecond * 8), short.MinValue, short.MaxValue);

    /// <summary>An engine level 0..1 on a byte.</summary>
    public static byte QuantizeLevel(double level) => (byte)Math.Round(Math.Clamp(level, 0, 1) * 255);

    /// <summary>A remote ship's last input on one byte: what moves it and whether it fires.</summary>
    public static byte PackInput(ShipInput input) => (byte)PackInputFrame(input);

    /// <summary>
    /// A byte holds only the low eight bits, so Interact and AutoMine always unpack false.
    /// </summary>
    public static ShipInput UnpackInput(byte packed) => UnpackInputFrame(packed);

    /// <summary>One input frame as the input packet carries it: the remote byte's eight bits, then
    /// interact and auto-mine.</summary>
    public static uint PackInputFrame(ShipInput input) =>
        (input.Thrust ? 1u : 0) | (input.Turn < 0 ? 2u : 0) | (input.Turn > 0 ? 4u : 0) | (input.Brake ? 8u : 0)
        | (input.Fire ? 16u : 0) | (input.Mine ? 32u : 0) | (input.Afterburner ? 64u : 0) | (input.Surge ? 128u : 0)
        | (input.Interact ? 256u : 0) | (input.AutoMine ? 512u : 0);

    /// <summary>
    /// The constructor's argument order differs from the bit order: Interact (256) comes fifth,
    /// before Mine (32). If both turn bits are set, left (2) wins.
    /// </summary>
    private static ShipInput UnpackInputFrame(uint p) => new(
        (p & 1) != 0, (p & 2) != 0 ? -1 : (p & 4) != 0 ? 1 : 0, (p & 8) != 0, (p & 16) != 0, (p & 256) != 0,
        (p & 32) != 0, (p & 512) != 0, (p & 64) != 0, (p & 128) != 0);

    // ---- input ----------------------------------------------------------------------------------

    /// <summary>Writes an input packet into <paramref name="buffer"/>; returns its length.</summary>
    public static int WriteInput(byte[] buffer, InputPacket packet)
    {
        // The frame count travels in one byte and must stay within the reader's limit.
        if (packet.Frames.Length > InputPacket.MaxFrames)
            throw new SimPacketException($"An input packet carries at most {InputPacket.MaxFrames} frames.");
        var w = new Writer(buffer);
        w.Byte(InputKind);
        w.Signed(packet.NewestTick);
        w.Byte((byte)packet.Frames.Length);
        foreach (var frame in packet.Frames) w.Unsigned(PackInputFrame(frame));
        w.Signed(packet.AckSnapshotTick);
        w.Unsigned(packet.Target);
        // A presence byte comes first; the four view fields follow only when it is 1.
        w.Byte(packet.View is null ? (byte)0 : (byte)1);
        if (packet.View is { } v)
        {
            w.Signed(v.CenterX);
            w.Signed(v.CenterY);
            w.Signed(v.HalfWidth);
            w.Signed(v.HalfHeight);
        }
        w.Unsigned(packet.AckMask);
        return w.Length;
    }

    /// <summary>Reads an input packet; a malformed one throws <see cref="SimPacketException"/>.</summary>
    public static InputPacket ReadInput(ReadOnlySpan<byte> bytes)
    {
        var r = new Reader(bytes);
        if (r.Byte() != InputKind) throw new SimPacketException("Not an input packet.");
        long newest = r.Signed();
        int count = r.Byte();
        if (count > InputPacket.MaxFrames) throw new SimPacketException("Too many input frames.");
        var frames = new ShipInput[count];
        for (int i = 0; i < count; i++) frames[i] = UnpackInputFrame((uint)r.Unsigned());
        long ack = r.Signed();
        uint target = (uint)r.Unsigned();
        ViewRect? view = null;
        if (r.Byte() != 0)
        {
            // C# evaluates arguments left to right, so the fields are read in write order:
            // CenterX, CenterY, HalfWidth, HalfHeight.
            var rect = new ViewRect((int)r.Signed(), (int)r.Signed(), (int)r.Signed(), (int)r.Signed());
            // Only the half extents are bounded; the centre is accepted as sent.
            if (rect.HalfWidth < 0 || rect.HalfHeight < 0 || rect.HalfWidth > ViewRect.MaxHalfExtent
                || rect.HalfHeight > ViewRect.MaxHalfExtent)
                throw new SimPacketException("View rectangle out of bounds.");
            view = rect;
        }
        uint mask = (uint)r.Unsigned();
        // Trailing bytes make the whole packet invalid.
        r.End();
        return new InputPacket(newest, frames, ack, target, view, mask);
    }

    // ---- snapshots ------------------------------------------------------------------------------

    /// <summary>
    /// Writes a snapshot into <paramref name="buffer"/> (returns its length) and files its quantized
    /// record in <paramref name="sent"/>. It is coded against the record of
    /// <paramref name="baselineTick"/> when <paramref name="sent"/> still holds it; otherwise whole.
    /// </summary>
    public static int WriteSnapshot(byte[] buffer, Snapshot snapshot, SnapshotHistory sent, long baselineTick)
    {
        // A baseline is used only when it is strictly older than this tick and newer than Size
        // ticks back. Otherwise the snapshot goes whole.
        var basis = baselineTick > 0 && baselineTick < snapshot.Tick && baselineTick > snapshot.Tick - SnapshotHistory.Size
            ? sent.Find(baselineTick) : null;
        // The record is filed before any writing, so a later delta against this tick resolves to
        // exactly these quantized values.
        var record = sent.Slot(snapshot.Tick);
        record.Begin();
        if (snapshot.Own is { } own)
        {
            record.HasOwn = true;
            record.Own = OwnFields.Of(own, snapshot.OwnDefenses, snapshot.OwnFlags, snapshot.OwnTarget,
                snapshot.OwnDockedBody, snapshot.OwnOre);
        }
        foreach (var ship in snapshot.Others) record.AddShip(ship.Id, RemoteFields.Of(ship));
        foreach (var shot in snapshot.Projectiles ?? []) record.AddShot(shot.Id, ShotFields.Of(shot));
        record.End(snapshot.Tick);

        var w = new Writer(buffer);
        w.Byte(SnapshotKind);
        w.Unsigned((ulong)snapshot.Tick);
        // 0 means the snapshot is whole; otherwise this is the distance back to the baseline tick.
        w.Unsigned(basis is null ? 0 : (ulong)(snapshot.Tick - basis.Tick));
        w.Signed(snapshot.Slack);
        w.Unsigned(snapshot.OwnShipId);
        w.Byte(record.HasOwn ? (byte)1 : (byte)0);
        // Own fields are coded as a delta only when the baseline held them.
        if (record.HasOwn) WriteOwn(ref w, record.Own, basis is { HasOwn: true } ? basis.Own : null);

        // Ids go out ascending, each as the gap from the previous one. For example, ids 3, 7, 20
        // are written as 3, 4, 13, and sorting keeps every gap non-negative.
        var ids = new uint[record.ShipCount];
        int n = 0;
        foreach (var ship in snapshot.Others.OrderBy(s => s.Id)) ids[n++] = ship.Id;
        w.Unsigned((ulong)n);
        uint last = 0;
        foreach (uint id in ids)
        {
            w.Unsigned(id - last);
            last = id;
            record.TryShip(id, out var q);
            WriteShip(ref w, q, basis is not null && basis.TryShip(id, out var was) ? was : null);
        }

        var shots = (snapshot.Projectiles ?? []).Select(p => p.Id).OrderBy(x => x).ToArray();
        w.Unsigned((ulong)shots.Length);
        last = 0;
        foreach (uint id in shots)
        {
            w.Unsigned(id - last);
            last = id;
            record.TryShot(id, out var q);
            WriteShot(ref w, q, basis is not null && basis.TryShot(id, out var was) ? was : null);
        }

        // Asteroids, gone ids, scrap and coarse ships are sent whole on every snapshot, with raw
        // doubles and no delta.
        WriteList(ref w, snapshot.Asteroids, static (ref Writer w, AsteroidView a) =>
        {
            w.Unsigned(a.Id); w.Double(a.Position.X); w.Double(a.Position.Y); w.Double(a.Radius);
            w.Byte((byte)a.Ore); w.Double(a.Tonnes); w.Double(a.StartTonnes);
            w.Byte((byte)((a.OreKnown ? 1 : 0) | (a.SizeKnown ? 2 : 0)));
            w.Byte((byte)a.SweepTier); w.Byte((byte)a.SweepFamily); w.Byte(a.FractureSteps);
        });
        WriteList(ref w, snapshot.GoneAsteroids, static (ref Writer w, uint id) => w.Unsigned(id));
        WriteList(ref w, snapshot.Scrap, static (ref Writer w, ScrapView s) =>
        {
            w.Unsigned(s.Id); w.Double(s.Position.X); w.Double(s.Position.Y); w.Double(s.Velocity.X); w.Double(s.Velocity.Y);
            w.Double(s.Tonnes); w.Byte(s.Kind); w.Byte(s.Marks);
        });
        WriteList(ref w, snapshot.Coarse, static (ref Writer w, CoarseShip c) =>
        {
            w.Unsigned(c.Id); w.Double(c.Position.X); w.Double(c.Position.Y); w.Double(c.Velocity.X); w.Double(c.Velocity.Y);
            w.Signed(c.Heading); w.Unsigned((uint)c.Flags);
        });
        w.Double(snapshot.CoarseOrigin.X);
        w.Double(snapshot.CoarseOrigin.Y);
        return w.Length;
    }

    /// <summary>
    /// Reads a snapshot and files its quantized record in <paramref name="history"/>. Null when it
    /// was coded against a baseline this end no longer holds (or never had): the caller waits for
    /// the next. A delta snapshot's <see cref="Snapshot.BaselineTick"/> names its baseline.
    /// </summary>
    public static Snapshot? ReadSnapshot(ReadOnlySpan<byte> bytes, SnapshotHistory history)
    {
        var r = new Reader(bytes);
        if (r.Byte() != SnapshotKind) throw new SimPacketException("Not a snapshot.");
        long tick = (long)r.Unsigned();
        // A non-zero back value marks a delta snapshot.
        long back = (long)r.Unsigned();
        SnapshotRecord? basis = null;
        if (back > 0)
        {
            basis = history.Find(tick - back);
            // A baseline that is missing or too old drops the snapshot rather than guessing the
            // fields.
            if (basis is null || back >= SnapshotHistory.Size) return null;
        }
        int slack = (int)r.Signed();
        uint ownId = (uint)r.Unsigned();
        bool hasOwn = r.Byte() != 0;
        // Own fields start from the baseline's values, and only the masked fields overwrite them.
        var own = hasOwn ? ReadOwn(ref r, basis is { HasOwn: true } ? basis.Own : null) : default;

        ulong shipWire = r.Unsigned();
        // Every entry takes at least one byte, so a count above the bytes left cannot be honest.
        // The check runs before the array is allocated.
        if (shipWire > (ulong)r.Left) throw new SimPacketException("Ship list longer than the packet.");
        int shipCount = (int)shipWire;
        var ships = new (uint Id, RemoteFields Q)[shipCount];
        uint last = 0;
        for (int i = 0; i < shipCount; i++)
        {
            // Ids are rebuilt by summing the gaps.
            last += (uint)r.Unsigned();
            ships[i] = (last, ReadShip(ref r, basis is not null && basis.TryShip(last, out var was) ? was : null));
        }
        ulong shotWire = r.Unsigned();
        if (shotWire > (ulong)r.Left) throw new SimPacketException("Shot list longer than the packet.");
        int shotCount = (int)shotWire;
        var shots = new (uint Id, ShotFields Q)[shotCount];
        last = 0;
        for (int i = 0; i < shotCount; i++)
        {
            last += (uint)r.Unsigned();
            shots[i] = (last, ReadShot(ref r, basis is not null && basis.TryShot(last, out var was) ? was : null));
        }

        var asteroids = ReadList(ref r, static (ref Reader r) =>
        {
            uint id = (uint)r.Unsigned();
            var at = new Vec2(r.Double(), r.Double());
            double radius = r.Double();
            var ore = (OreType)r.Byte();
            double tonnes = r.Double(), start = r.Double();
            byte known = r.Byte();
            // Sweep tier and family come back as sbyte, so negative values survive the byte round
            // trip.
            return new AsteroidView(id, at, radius, ore, tonnes, start, (known & 1) != 0, (known & 2) != 0,
                (sbyte)r.Byte(), (sbyte)r.Byte(), r.Byte());
        });
        var gone = ReadList(ref r, static (ref Reader r) => (uint)r.Unsigned());
        var scrap = ReadList(ref r, static (ref Reader r) =>
        {
            uint id = (uint)r.Unsigned();
            var at = new Vec2(r.Double(), r.Double());
            var v = new Vec2(r.Double(), r.Double());
            double tonnes = r.Double();
            byte kind = r.Byte();
            // Marks is read after Kind, matching the write order.
            return new ScrapView(id, at, v, tonnes, kind) { Marks = r.Byte() };
        });
        var coarse = ReadList(ref r, static (ref Reader r) =>
        {
            uint id = (uint)r.Unsigned();
            var at = new Vec2(r.Double(), r.Double());
            var v = new Vec2(r.Double(), r.Double());
            return new CoarseShip(id, at, v, (int)r.Signed(), (ShipFlags)(uint)r.Unsigned());
        });
        var origin = new Vec2(r.Double(), r.Double());
        r.End();

        // The history is touched only after the whole packet has parsed and End has passed, so a
        // malformed packet leaves it unchanged.
        var record = history.Slot(tick);
        record.Begin();
        record.HasOwn = hasOwn;
        record.Own = own;
        foreach (var (id, q) in ships) record.AddShip(id, q);
        foreach (var (id, q) in shots) record.AddShot(id, q);
        record.End(tick);

        ShipState? state = hasOwn
            ? new ShipState(new Vec2(own.Px, own.Py), new Vec2(own.Vx, own.Vy), own.Heading, own.Cargo)
            {
                ThrustLevel = own.Level,
                Spin = own.Spin,
                Afterburn = own.Afterburn,
                Surge = own.Surge,
            }
            : null;
        return new Snapshot(tick, slack, ownId, state,
            ships.Select(s => s.Q.ToRemote(s.Id)).ToArray(),
            hasOwn ? new Defenses(own.Shield, own.Armour, own.Hull, 0) : default,
            hasOwn ? (ShipFlags)own.Flags : ShipFlags.None,
            hasOwn ? own.Target : 0,
            shots.Select(s => ViewOf(s.Id, s.Q)).ToArray(),
            hasOwn ? own.Docked : 0,
            hasOwn ? own.Ore : default,
            asteroids, gone, scrap, coarse, origin,
            basis?.Tick ?? 0);
    }

    /// <summary>
    /// 0.0625 and 0.125 undo the 1/16 m and 1/8 m/s quantization. The low four bits of Kind hold
    /// the shot kind, and bit 0x40 holds flak.
    /// </summary>
    private static ProjectileView ViewOf(uint id, in ShotFields q) =>
        new(id, q.Owner, new Vec2(q.Px * 0.0625, q.Py * 0.0625), new Vec2(q.Vx * 0.125, q.Vy * 0.125), q.Ticks)
        {
            Kind = (ShotKind)(q.Kind & 0x0F),
            Family = (GuidanceFamily)((q.Kind >> 4) & 0x0B),
            Flak = (q.Kind & 0x40) != 0,
            Tier = q.Tier,
        };

    // ---- field sets: a mask of what differs from the baseline, then those fields -----------------

    private static bool Same(double a, double b) => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);

    private static void WriteOwn(ref Writer w, in OwnFields q, OwnFields? was)
    {
        // With no baseline, `all` forces every bit, and the defaults are only there to compare
        // against.
        var b = was ?? default;
        bool all = was is null;
        uint mask = 0;
        // Same compares bit patterns, so a change between 0 and -0 is sent, and a NaN equals
        // itself.
        if (all || !Same(q.Px, b.Px)) mask |= 1;
        if (all || !Same(q.Py, b.Py)) mask |= 2;
        if (all || !Same(q.Vx, b.Vx)) mask |= 4;
        if (all || !Same(q.Vy, b.Vy)) mask |= 8;
        if (all || q.Heading != b.Heading) mask |= 16;
        if (all || !Same(q.Cargo, b.Cargo)) mask |= 32;
        if (all || !Same(q.Level, b.Level)) mask |= 64;
        if (all || q.Spin != b.Spin) mask |= 128;
        if (all || q.Afterburn != b.Afterburn) mask |= 256;
        if (all || !Same(q.Shield, b.Shield)) mask |= 512;
        if (all || !Same(q.Armour, b.Armour)) mask |= 1024;
        if (all || !Same(q.Hull, b.Hull)) mask |= 2048;
        if (all || q.Flags != b.Flags) mask |= 4096;
        if (all || q.Target != b.Target) mask |= 8192;
        if (all || q.Docked != b.Docked) mask |= 16384;
        if (all || q.Ore != b.Ore) mask |= 32768;
        if (all || q.Surge != b.Surge) mask |= 65536;
        w.Unsigned(mask);
        if ((mask & 1) != 0) w.Double(q.Px);
        if ((mask & 2) != 0) w.Double(q.Py);
        if ((mask & 4) != 0) w.Double(q.Vx);
        if ((mask & 8) != 0) w.Double(q.Vy);
        if ((mask & 16) != 0) w.Signed(q.Heading);
        if ((mask & 32) != 0) w.Double(q.Cargo);
        if ((mask & 64) != 0) w.Double(q.Level);
        if ((mask & 128) != 0) w.Signed(q.Spin);
        if ((mask & 256) != 0) w.Signed(q.Afterburn);
        if ((mask & 512) != 0) w.Double(q.Shield);
        if ((mask & 1024) != 0) w.Double(q.Armour);
        if ((mask & 2048) != 0) w.Double(q.Hull);
        if ((mask & 4096) != 0) w.Unsigned(q.Flags);
        if ((mask & 8192) != 0) w.Unsigned(q.Target);
        if ((mask & 16384) != 0) w.Unsigned(q.Docked);
        if ((mask & 32768) != 0)
        {
            int count = 0;
            // Only non-zero entries go out: a count byte, then pairs of ore index byte and tonnes.
            for (int k = 0; k < Ores.Count; k++) if (q.Ore[(OreType)k] != 0) count++;
            w.Byte((byte)count);
            for (int k = 0; k < Ores.Count; k++)
                if (q.Ore[(OreType)k] != 0) { w.Byte((byte)k); w.Double(q.Ore[(OreType)k]); }
        }
        if ((mask & 65536) != 0) w.Signed(q.Surge);
    }

    private static OwnFields ReadOwn(ref Reader r, OwnFields? was)
    {
        var q = was ?? default;
        uint mask = (uint)r.Unsigned();
        if ((mask & 1) != 0) q.Px = r.Double();
        if ((mask & 2) != 0) q.Py = r.Double();
        if ((mask & 4) != 0) q.Vx = r.Double();
        if ((mask & 8) != 0) q.Vy = r.Double();
        if ((mask & 16) != 0) q.Heading = (int)r.Signed();
        if ((mask & 32) != 0) q.Cargo = r.Double();
        if ((mask & 64) != 0) q.Level = r.Double();
        if ((mask & 128) != 0) q.Spin = (short)r.Signed();
        if ((mask & 256) != 0) q.Afterburn = (short)r.Signed();
        if ((mask & 512) != 0) q.Shield = r.Double();
        if ((mask & 1024) != 0) q.Armour = r.Double();
        if ((mask & 2048) != 0) q.Hull = r.Double();
        if ((mask & 4096) != 0) q.Flags = (uint)r.Unsigned();
        if ((mask & 8192) != 0) q.Target = (uint)r.Unsigned();
        if ((mask & 16384) != 0) q.Docked = (uint)r.Unsigned();
        if ((mask & 32768) != 0)
        {
            // A fresh zeroed array is used, so ores absent from the list read as 0 rather than
            // keeping their baseline values.
            var tonnes = new double[Ores.Count];
            int count = r.Byte();
            for (int k = 0; k < count; k++)
            {
                int ore = r.Byte();
                // An index beyond the ore table is rejected before it can touch the array.
                if (ore >= Ores.Count) throw new SimPacketException("Unknown ore in the hold.");
                tonnes[ore] = r.Double();
            }
            q.Ore = OreHold.FromArray(tonnes);
        }
        if ((mask & 65536) != 0) q.Surge = (short)r.Signed();
        return q;
    }

    private static void WriteShip(ref Writer w, in RemoteFields q, RemoteFields? was)
    {
        var b = was ?? default;
        bool all = was is null;
        uint mask = (all || q.Px != b.Px ? 1u : 0) | (all || q.Py != b.Py ? 2u : 0) | (all || q.Vx != b.Vx ? 4u : 0)
            | (all || q.Vy != b.Vy ? 8u : 0) | (all || q.Heading != b.Heading ? 16u : 0) | (all || q.Spin != b.Spin ? 32u : 0)
            | (all || q.Level != b.Level ? 64u : 0) | (all || q.Input != b.Input ? 128u : 0)
            | (all || q.Shield != b.Shield ? 256u : 0) | (all || q.Armour != b.Armour ? 512u : 0)
            | (all || q.Hull != b.Hull ? 1024u : 0) | (all || q.Flags != b.Flags ? 2048u : 0)
            | (all || q.Target != b.Target ? 4096u : 0);
        w.Unsigned(mask);
        // Position goes out as an offset from the baseline; velocity is always sent whole.
        // Example: baseline Px 1600 and now 1616 sends 16.
        if ((mask & 1) != 0) w.Signed(q.Px - (all ? 0 : b.Px));
        if ((mask & 2) != 0) w.Signed(q.Py - (all ? 0 : b.Py));
        if ((mask & 4) != 0) w.Signed(q.Vx);
        if ((mask & 8) != 0) w.Signed(q.Vy);
        if ((mask & 16) != 0) w.Unsigned(q.Heading);
        if ((mask & 32) != 0) w.Signed(q.Spin);
        if ((mask & 64) != 0) w.Byte(q.Level);
        if ((mask & 128) != 0) w.Byte(q.Input);
        if ((mask & 256) != 0) w.Byte(q.Shield);
        if ((mask & 512) != 0) w.Byte(q.Armour);
        if ((mask & 1024) != 0) w.Byte(q.Hull);
        if ((mask & 2048) != 0) w.Unsigned(q.Flags);
        if ((mask & 4096) != 0) w.Unsigned(q.Target);
    }

    private static RemoteFields ReadShip(ref Reader r, RemoteFields? was)
    {
        var q = was ?? default;
        bool all = was is null;
        uint mask = (uint)r.Unsigned();
        // With no baseline the offset is from 0, mirroring the writer.
        if ((mask & 1) != 0) q.Px = (int)((all ? 0 : q.Px) + r.Signed());
        if ((mask & 2) != 0) q.Py = (int)((all ? 0 : q.Py) + r.Signed());
        if ((mask & 4) != 0) q.Vx = (short)r.Signed();
        if ((mask & 8) != 0) q.Vy = (short)r.Signed();
        if ((mask & 16) != 0) q.Heading = (ushort)r.Unsigned();
        if ((mask & 32) != 0) q.Spin = (short)r.Signed();
        if ((mask & 64) != 0) q.Level = r.Byte();
        if ((mask & 128) != 0) q.Input = r.Byte();
        if ((mask & 256) != 0) q.Shield = r.Byte();
        if ((mask & 512) != 0) q.Armour = r.Byte();
        if ((mask & 1024) != 0) q.Hull = r.Byte();
        if ((mask & 2048) != 0) q.Flags = (uint)r.Unsigned();
        if ((mask & 4096) != 0) q.Target = (uint)r.Unsigned();
        return q;
    }

    private static void WriteShot(ref Writer w, in ShotFields q, ShotFields? was)
    {
        var b = was ?? default;
        bool all = was is null;
        uint mask = (all || q.Owner != b.Owner ? 1u : 0) | (all || q.Px != b.Px ? 2u : 0) | (all || q.Py != b.Py ? 4u : 0)
            | (all || q.Vx != b.Vx ? 8u : 0) | (all || q.Vy != b.Vy ? 16u : 0) | (all || q.Ticks != b.Ticks ? 32u : 0)
            | (all || q.Kind != b.Kind ? 64u : 0) | (all || q.Tier != b.Tier ? 128u : 0);
        // Shots have eight fields, so their mask fits in one byte.
        w.Byte((byte)mask);
        if ((mask & 1) != 0) w.Unsigned(q.Owner);
        if ((mask & 2) != 0) w.Signed(q.Px - (all ? 0 : b.Px));
        if ((mask & 4) != 0) w.Signed(q.Py - (all ? 0 : b.Py));
        if ((mask & 8) != 0) w.Signed(q.Vx);
        if ((mask & 16) != 0) w.Signed(q.Vy);
        if ((mask & 32) != 0) w.Byte(q.Ticks);
        if ((mask & 64) != 0) w.Byte(q.Kind);
        if ((mask & 128) != 0) w.Byte(q.Tier);
    }

    private static ShotFields ReadShot(ref Reader r, ShotFields? was)
    {
        var q = was ?? default;
        bool all = was is null;
        int mask = r.Byte();
        if ((mask & 1) != 0) q.Owner = (uint)r.Unsigned();
        if ((mask & 2) != 0) q.Px = (int)((all ? 0 : q.Px) + r.Signed());
        if ((mask & 4) != 0) q.Py = (int)((all ? 0 : q.Py) + r.Signed());
        if ((mask & 8) != 0) q.Vx = (short)r.Signed();
        if ((mask & 16) != 0) q.Vy = (short)r.Signed();
        if ((mask & 32) != 0) q.Ticks = r.Byte();
        if ((mask & 64) != 0) q.Kind = r.Byte();
        if ((mask & 128) != 0) q.Tier = r.Byte();
        return q;
    }

    private delegate void Put<T>(ref Writer w, T item);

    private delegate T Take<T>(ref Reader r);

    /// <summary>A list that may be absent: its length plus one, zero for none, then the items.</summary>
    private static void WriteList<T>(ref Writer w, T[]? items, Put<T> put)
    {
        // The length is sent plus one, so 0 means null and 1 means empty. Three items are written
        // as 4.
        w.Unsigned(items is null ? 0 : (ulong)items.Length + 1);
        if (items is null) return;
        foreach (var item in items) put(ref w, item);
    }

    private static T[]? ReadList<T>(ref Reader r, Take<T> take)
    {
        ulong count = r.Unsigned();
        if (count == 0) return null;
        // Every item takes at least one byte, so a longer list cannot fit in the bytes left.
        if (count - 1 > (ulong)r.Left) throw new SimPacketException("List longer than the packet.");
        var items = new T[count - 1];
        for (int i = 0; i < items.Length; i++) items[i] = take(ref r);
        return items;
    }

    private ref struct Writer(byte[] buffer)
    {
        private readonly Span<byte> _buffer = buffer;
        public int Length { get; private set; }

        public void Byte(byte b)
        {
            // Running past the buffer throws instead of truncating the packet.
            if (Length >= _buffer.Length) throw new SimPacketException("The packet does not fit its buffer.");
            _buffer[Length++] = b;
        }

        public void Unsigned(ulong v)
        {
            // Seven bits per byte, low bits first, with the high bit meaning more follows. For
            // example, 300 is written as 0xAC 0x02.
            while (v >= 0x80)
            {
                Byte((byte)(v | 0x80));
                v >>= 7;
            }
            Byte((byte)v);
        }

        /// <summary>
        /// Zigzag maps 0, -1, 1, -2 to 0, 1, 2, 3, so small negative numbers stay short.
        /// </summary>
        public void Signed(long v) => Unsigned((ulong)((v << 1) ^ (v >> 63)));

        public void Double(double d)
        {
            // Little-endian byte order, whatever the host's order.
            ulong bits = (ulong)BitConverter.DoubleToInt64Bits(d);
            for (int k = 0; k < 8; k++) Byte((byte)(bits >> (8 * k)));
        }
    }

    private ref struct Reader(ReadOnlySpan<byte> bytes)
    {
        private readonly ReadOnlySpan<byte> _bytes = bytes;
        private int _at;

        public int Left => _bytes.Length - _at;

        public byte Byte()
        {
            if (_at >= _bytes.Length) throw new SimPacketException("The packet ends early.");
            return _bytes[_at++];
        }

        public ulong Unsigned()
        {
            ulong v = 0;
            // At most ten bytes are read (shifts 0 to 63); a longer varint throws.
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = Byte();
                v |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return v;
            }
            throw new SimPacketException("A varint runs too long.");
        }

        public long Signed()
        {
            ulong v = Unsigned();
            // This undoes the zigzag: even values are non-negative, and odd values are negative.
            return (long)(v >> 1) ^ -(long)(v & 1);
        }

        public double Double()
        {
            ulong bits = 0;
            for (int k = 0; k < 8; k++) bits |= (ulong)Byte() << (8 * k);
            return BitConverter.Int64BitsToDouble((long)bits);
        }

        public void End()
        {
            if (_at != _bytes.Length) throw new SimPacketException("Bytes left over after the packet.");
        }
    }
}
