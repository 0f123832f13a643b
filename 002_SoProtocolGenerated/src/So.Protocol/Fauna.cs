/*
 * Encodes and decodes the fauna state of one system. FaunaView holds a system id, a server tick, a
 * pack count and a list of FaunaInfo records. Each record is written as a nested field 3 message
 * and decoded by ReadFaunaInfo. FaunaNotice is a separate message with a code and optional
 * species, amount, seconds, credits, count and good fields. All writers leave out defaults and all
 * readers start from those defaults, so a missing field and a zero field look the same after
 * decoding.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, FaunaInfo m)
    {
        // Id zero is never sent, so a record with Id 0 reads back as 0 just as if the field were
        // absent.
        if (m.Id != 0) w.WriteUInt32(1, m.Id);
        if (!string.IsNullOrEmpty(m.Species)) w.WriteString(2, m.Species);
        if (m.Kind != 0) w.WriteInt32(3, (int)m.Kind);
        // Position, velocity, facing, size, health and reach all go out as Fixed64 doubles, and
        // each is dropped when exactly zero. A creature at the origin therefore carries no X or Y
        // field.
        if (m.X != 0) w.WriteDouble(4, m.X);
        if (m.Y != 0) w.WriteDouble(5, m.Y);
        if (m.VX != 0) w.WriteDouble(6, m.VX);
        if (m.VY != 0) w.WriteDouble(7, m.VY);
        if (m.Facing != 0) w.WriteDouble(8, m.Facing);
        if (m.Size != 0) w.WriteDouble(9, m.Size);
        // State is an enum sent as its integer value, and the reader casts any integer back to it.
        if (m.State != 0) w.WriteInt32(10, (int)m.State);
        // Since is a long varint, the same encoding ServerTick uses in FaunaView.
        if (m.Since != 0) w.WriteInt64(11, m.Since);
        if (m.Health != 0) w.WriteDouble(12, m.Health);
        if (m.Members != 0) w.WriteInt32(13, m.Members);
        if (m.Reach != 0) w.WriteDouble(14, m.Reach);
        // Seed and Prey are unsigned varints and are not sent when zero.
        if (m.Seed != 0) w.WriteUInt32(15, m.Seed);
        if (m.Prey != 0) w.WriteUInt32(16, m.Prey);
        // Lamp and Mimic are sent only when true.
        if (m.Lamp) w.WriteBool(17, m.Lamp);
        if (m.Mimic) w.WriteBool(18, m.Mimic);
        // MimicName is written regardless of Mimic, so a name can arrive while Mimic is false.
        if (!string.IsNullOrEmpty(m.MimicName)) w.WriteString(19, m.MimicName);
    }

    public static FaunaInfo ReadFaunaInfo(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        uint id = 0;
        var species = "";
        FaunaKindCode kind = 0;
        double x = 0;
        double y = 0;
        double vx = 0;
        double vy = 0;
        double facing = 0;
        double size = 0;
        FaunaStateCode state = 0;
        long since = 0;
        double health = 0;
        int members = 0;
        double reach = 0;
        uint seed = 0;
        uint prey = 0;
        bool lamp = false;
        bool mimic = false;
        var mimicName = "";
        // Fields are matched by number, not by position. A repeated number keeps its last value,
        // and a known number with the wrong wire type is skipped.
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Varint) { id = m.ReadUInt32(); continue; }
                    break;
                case 2:
                    if (wt == WireType.Len) { species = m.ReadString(); continue; }
                    break;
                case 3:
                    if (wt == WireType.Varint) { kind = (FaunaKindCode)m.ReadInt32(); continue; }
                    break;
                case 4:
                    if (wt == WireType.Fixed64) { x = m.ReadDouble(); continue; }
                    break;
                case 5:
                    if (wt == WireType.Fixed64) { y = m.ReadDouble(); continue; }
                    break;
                case 6:
                    if (wt == WireType.Fixed64) { vx = m.ReadDouble(); continue; }
                    break;
                case 7:
                    if (wt == WireType.Fixed64) { vy = m.ReadDouble(); continue; }
                    break;
                case 8:
                    if (wt == WireType.Fixed64) { facing = m.ReadDouble(); continue; }
                    break;
                case 9:
                    if (wt == WireType.Fixed64) { size = m.ReadDouble(); continue; }
                    break;
                case 10:
                    if (wt == WireType.Varint) { state = (FaunaStateCode)m.ReadInt32(); continue; }
                    break;
                case 11:
                    if (wt == WireType.Varint) { since = m.ReadInt64(); continue; }
                    break;
                case 12:
                    if (wt == WireType.Fixed64) { health = m.ReadDouble(); continue; }
                    break;
                case 13:
                    if (wt == WireType.Varint) { members = m.ReadInt32(); continue; }
                    break;
                case 14:
                    if (wt == WireType.Fixed64) { reach = m.ReadDouble(); continue; }
                    break;
                case 15:
                    if (wt == WireType.Varint) { seed = m.ReadUInt32(); continue; }
                    break;
                case 16:
                    if (wt == WireType.Varint) { prey = m.ReadUInt32(); continue; }
                    break;
                case 17:
                    if (wt == WireType.Varint) { lamp = m.ReadBool(); continue; }
                    break;
                case 18:
                    if (wt == WireType.Varint) { mimic = m.ReadBool(); continue; }
                    break;
                case 19:
                    if (wt == WireType.Len) { mimicName = m.ReadString(); continue; }
                    break;
            }
            // Skipping by wire type keeps the reader aligned on the next tag when a field number
            // has no case in the switch.
            m.Skip(wt);
        }
        return new FaunaInfo
        {
            Id = id,
            Species = species,
            Kind = kind,
            X = x,
            Y = y,
            VX = vx,
            VY = vy,
            Facing = facing,
            Size = size,
            State = state,
            Since = since,
            Health = health,
            Members = members,
            Reach = reach,
            Seed = seed,
            Prey = prey,
            Lamp = lamp,
            Mimic = mimic,
            MimicName = mimicName,
        };
    }

    /// <summary>
    /// Species may hold 32 characters and MimicName 48, and Species is checked first. Numeric
    /// ranges such as Health or Size are not checked.
    /// </summary>
    public static ContractViolation? Validate(FaunaInfo m)
    {
        { var s0 = m.Species; if (s0 != null) { if (s0.Length > 32) return new ContractViolation("FaunaInfo", "Species", "max_length"); } }
        { var s0 = m.MimicName; if (s0 != null) { if (s0.Length > 48) return new ContractViolation("FaunaInfo", "MimicName", "max_length"); } }
        return null;
    }

    public static void Write(ProtoWriter w, FaunaNotice m)
    {
        if (m.Code != 0) w.WriteInt32(1, (int)m.Code);
        if (!string.IsNullOrEmpty(m.Species)) w.WriteString(2, m.Species);
        if (m.FaunaId != 0) w.WriteUInt32(3, m.FaunaId);
        // Amount and Seconds are doubles, Credits is a long and Count is an int. Each is left out
        // at zero.
        if (m.Amount != 0) w.WriteDouble(4, m.Amount);
        if (m.Seconds != 0) w.WriteDouble(5, m.Seconds);
        if (m.Credits != 0) w.WriteInt64(6, m.Credits);
        if (m.Count != 0) w.WriteInt32(7, m.Count);
        // Good is omitted when null or empty and reads back as an empty string.
        if (!string.IsNullOrEmpty(m.Good)) w.WriteString(8, m.Good);
    }

    public static FaunaNotice ReadFaunaNotice(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        FaunaNoticeCode code = 0;
        var species = "";
        uint faunaId = 0;
        double amount = 0;
        double seconds = 0;
        long credits = 0;
        int count = 0;
        var good = "";
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Varint) { code = (FaunaNoticeCode)m.ReadInt32(); continue; }
                    break;
                case 2:
                    if (wt == WireType.Len) { species = m.ReadString(); continue; }
                    break;
                case 3:
                    if (wt == WireType.Varint) { faunaId = m.ReadUInt32(); continue; }
                    break;
                case 4:
                    if (wt == WireType.Fixed64) { amount = m.ReadDouble(); continue; }
                    break;
                case 5:
                    if (wt == WireType.Fixed64) { seconds = m.ReadDouble(); continue; }
                    break;
                case 6:
                    if (wt == WireType.Varint) { credits = m.ReadInt64(); continue; }
                    break;
                case 7:
                    if (wt == WireType.Varint) { count = m.ReadInt32(); continue; }
                    break;
                case 8:
                    if (wt == WireType.Len) { good = m.ReadString(); continue; }
                    break;
            }
            // Unmatched fields are discarded and leave the defaults above.
            m.Skip(wt);
        }
        return new FaunaNotice
        {
            Code = code,
            Species = species,
            FaunaId = faunaId,
            Amount = amount,
            Seconds = seconds,
            Credits = credits,
            Count = count,
            Good = good,
        };
    }

    /// <summary>
    /// A Species of up to 32 characters and a Good of up to 48 pass. A 33-character Species is
    /// reported before Good is examined.
    /// </summary>
    public static ContractViolation? Validate(FaunaNotice m)
    {
        { var s0 = m.Species; if (s0 != null) { if (s0.Length > 32) return new ContractViolation("FaunaNotice", "Species", "max_length"); } }
        { var s0 = m.Good; if (s0 != null) { if (s0.Length > 48) return new ContractViolation("FaunaNotice", "Good", "max_length"); } }
        return null;
    }

    public static void Write(ProtoWriter w, FaunaView m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (m.ServerTick != 0) w.WriteInt64(2, m.ServerTick);
        // A null Fauna array writes no field 3 entries, and that reads back as an empty array, not
        // null.
        if (m.Fauna != null)
        {
            foreach (var e in m.Fauna)
            {
                // Each record is nested as its own length-delimited field 3 entry through the
                // FaunaInfo overload of Write.
                w.WriteMessage(3, e, (wr, x) => Write(wr, x));
            }
        }
        // Pack is written after the records, but because it is matched by field number 4 the
        // reader accepts it in any position.
        if (m.Pack != 0) w.WriteInt32(4, m.Pack);
    }

    public static FaunaView ReadFaunaView(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        uint systemId = 0;
        long serverTick = 0;
        List<FaunaInfo> fauna = new List<FaunaInfo>();
        int pack = 0;
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Varint) { systemId = m.ReadUInt32(); continue; }
                    break;
                case 2:
                    if (wt == WireType.Varint) { serverTick = m.ReadInt64(); continue; }
                    break;
                case 3:
                    // Each field 3 payload decodes on its own and is added to the list, so the
                    // array keeps the sender's order.
                    if (wt == WireType.Len) { fauna.Add(ReadFaunaInfo(m.ReadBytesSpan())); continue; }
                    break;
                case 4:
                    if (wt == WireType.Varint) { pack = m.ReadInt32(); continue; }
                    break;
            }
            m.Skip(wt);
        }
        // ToArray gives Fauna a fresh array even when no records arrived.
        return new FaunaView
        {
            SystemId = systemId,
            ServerTick = serverTick,
            Fauna = fauna.ToArray(),
            Pack = pack,
        };
    }
}
