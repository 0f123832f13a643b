/*
 * Encodes, decodes and checks a family of protobuf-style contract messages, with one Write, one
 * Read and one Validate method for most message types. Write emits each field under a fixed field
 * number only when its value differs from the default, and the matching Read starts every field at
 * that same default, so an omitted field and an encoded default decode alike. Read walks the
 * buffer tag by tag, keeps a field only when both its number and its wire type match, hands
 * anything else to Skip, and decodes nested messages by calling the reader for the element type on
 * that field's byte span. Validate returns the first length or count violation it finds, in a
 * fixed order, and recurses into nested elements, or returns null when nothing is wrong.
 */
using System;
using System.Collections.Generic;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Decodes one BayInfo from a buffer holding exactly its bytes, looping until TryReadTag
    /// reports no further tag. Each case needs both the field number and the expected wire type, so
    /// a known field number arriving with a different wire type falls to the default branch and is
    /// skipped, and that field keeps its initial value.
    /// </summary>
    public static global::So.Contracts.BayInfo ReadBayInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // The locals start at "" and 0, the same values that are left off the wire, so a message
        // with no fields decodes to empty strings and zeros.
        var v0 = "";
        var v1 = "";
        var v2 = 0;
        var v3 = 0;
        // Field 5 is repeated: each occurrence appends one element in wire order, whereas the
        // scalar cases overwrite, so the last occurrence of a scalar field wins.
        var acc4 = new List<global::So.Contracts.BayCraftCount>();
        var v5 = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len:
                    v0 = r.ReadString();
                    break;
                case 2 when wire == WireType.Len:
                    v1 = r.ReadString();
                    break;
                case 3 when wire == WireType.Varint:
                    v2 = r.ReadInt32();
                    break;
                case 4 when wire == WireType.Varint:
                    v3 = r.ReadInt32();
                    break;
                case 5 when wire == WireType.Len:
                    // The nested BayCraftCount is decoded from this field's own byte span by a
                    // separate reader; three field-5 entries on the wire give a Stored array of
                    // length 3.
                    acc4.Add(ReadBayCraftCount(r.ReadBytesSpan()));
                    break;
                case 6 when wire == WireType.Varint:
                    v5 = r.ReadInt32();
                    break;
                default:
                    // Unmatched fields are passed to Skip with their wire type, and the loop then
                    // continues with the next tag.
                    r.Skip(wire);
                    break;
            }
        }
        // ToArray makes Stored non-null after every read; a message with no field-5 entries yields
        // an empty array.
        return new global::So.Contracts.BayInfo { Socket = v0, Module = v1, Points = v2, Used = v3, Stored = acc4.ToArray(), Out = v5 };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. Lengths are string.Length in
    /// UTF-16 code units, so a 64-character Socket passes and a 65-character one returns
    /// ("BayInfo", "Socket", "max_length"). Null strings and a null Stored skip their checks.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BayInfo m)
    {
        if (m.Socket is not null && m.Socket.Length > 64) return new ContractViolation("BayInfo", "Socket", "max_length");
        if (m.Module is not null && m.Module.Length > 64) return new ContractViolation("BayInfo", "Module", "max_length");
        // The count cap is checked before any element, so a Stored array of 9 entries is reported
        // as max_length even when every entry would pass on its own.
        if (m.Stored is not null && m.Stored.Length > 8) return new ContractViolation("BayInfo", "Stored", "max_length");
        // Each element goes through the Validate overload for its type, and the loop returns at
        // the first non-null result.
        if (m.Stored is not null) for (int ei = 0; ei < m.Stored.Length; ei++) { var iv = Validate(m.Stored[ei]); if (iv is not null) return iv; }
        return null;
    }

    /// <summary>
    /// Writes each Bays element as its own field-1 entry through WriteMessage; the static lambda
    /// captures nothing and hands the element to the Write overload for its type. Scalars follow in
    /// field-number order, and each is written only when non-default.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BayView m)
    {
        // A null Bays writes no entries, just like an empty array, so either one reads back as an
        // empty array.
        if (m.Bays is not null)
        {
            foreach (var it in m.Bays)
                w.WriteMessage(1, it, static (ww, mm) => Write(ww, mm));
        }
        if (m.InFlight != 0) w.WriteInt32(2, m.InFlight);
        if (m.Deactivated != 0) w.WriteInt32(3, m.Deactivated);
        // The enum is compared with its zero value and sent as its int32 value.
        if (m.Order != default) w.WriteInt32(4, (int)m.Order);
        // A bool is written only when true; false is absent on the wire and reads back as false.
        if (m.JumpWaiting) w.WriteBool(5, m.JumpWaiting);
    }

    public static global::So.Contracts.BayView ReadBayView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var acc0 = new List<global::So.Contracts.BayInfo>();
        var v1 = 0;
        var v2 = 0;
        // default for the enum is its zero value, which matches the case Write omits.
        var v3 = default(global::So.Contracts.CraftStateCode);
        var v4 = false;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len:
                    acc0.Add(ReadBayInfo(r.ReadBytesSpan()));
                    break;
                case 2 when wire == WireType.Varint:
                    v1 = r.ReadInt32();
                    break;
                case 3 when wire == WireType.Varint:
                    v2 = r.ReadInt32();
                    break;
                case 4 when wire == WireType.Varint:
                    // The int32 is cast straight to the enum without a range check, so a value
                    // with no named member is kept as it is.
                    v3 = (global::So.Contracts.CraftStateCode)r.ReadInt32();
                    break;
                case 5 when wire == WireType.Varint:
                    v4 = r.ReadBool();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // Bays is never null after a read; with no field-1 entries it is empty.
        return new global::So.Contracts.BayView { Bays = acc0.ToArray(), InFlight = v1, Deactivated = v2, Order = v3, JumpWaiting = v4 };
    }

    /// <summary>
    /// Allows at most 8 bays, then validates each BayInfo with the overload above, which in turn
    /// checks that bay's Stored elements; a nested failure is returned with the inner message's
    /// name, such as "BayInfo", and not "BayView".
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BayView m)
    {
        // For example, 9 bays return ("BayView", "Bays", "max_length") before any bay is
        // inspected.
        if (m.Bays is not null && m.Bays.Length > 8) return new ContractViolation("BayView", "Bays", "max_length");
        if (m.Bays is not null) for (int ei = 0; ei < m.Bays.Length; ei++) { var iv = Validate(m.Bays[ei]); if (iv is not null) return iv; }
        return null;
    }

    /// <summary>
    /// The double fields are compared with 0, so -0.0, which equals 0, is omitted and reads back as
    /// +0.0, while NaN compares unequal to 0 and is written.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BeltMapInfo m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (m.Belt != 0) w.WriteInt32(2, m.Belt);
        if (m.Tonnes != 0) w.WriteDouble(3, m.Tonnes);
        if (m.Cap != 0) w.WriteDouble(4, m.Cap);
        // HalfSeconds is a long and is sent as an Int64 varint, only when non-zero.
        if (m.HalfSeconds != 0) w.WriteInt64(5, m.HalfSeconds);
    }

    public static global::So.Contracts.BeltMapInfo ReadBeltMapInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // SystemId is unsigned, so its local starts at 0u and is read with ReadUInt32.
        var v0 = 0u;
        var v1 = 0;
        var v2 = 0d;
        var v3 = 0d;
        var v4 = 0L;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint:
                    v0 = r.ReadUInt32();
                    break;
                case 2 when wire == WireType.Varint:
                    v1 = r.ReadInt32();
                    break;
                // Double fields expect the Fixed64 wire type; a varint arriving as field 3 is
                // skipped, and Tonnes stays 0.
                case 3 when wire == WireType.Fixed64:
                    v2 = r.ReadDouble();
                    break;
                case 4 when wire == WireType.Fixed64:
                    v3 = r.ReadDouble();
                    break;
                case 5 when wire == WireType.Varint:
                    v4 = r.ReadInt64();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new global::So.Contracts.BeltMapInfo { SystemId = v0, Belt = v1, Tonnes = v2, Cap = v3, HalfSeconds = v4 };
    }

    /// <summary>
    /// No field of BeltMapInfo has a limit here, so this overload always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BeltMapInfo m)
    {
        return null;
    }

    /// <summary>
    /// Writes nine scalar fields in field-number order; Lode is written only when true, and each
    /// number only when non-zero.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BeltStockInfo m)
    {
        if (m.Field != 0) w.WriteInt32(1, m.Field);
        if (m.Tonnes != 0) w.WriteDouble(2, m.Tonnes);
        if (m.StartTonnes != 0) w.WriteDouble(3, m.StartTonnes);
        if (m.RefillSeconds != 0) w.WriteInt32(4, m.RefillSeconds);
        if (m.Lode) w.WriteBool(5, m.Lode);
        if (m.Rocks != 0) w.WriteInt32(6, m.Rocks);
        if (m.CrackedSeconds != 0) w.WriteInt32(7, m.CrackedSeconds);
        if (m.TopTier != 0) w.WriteInt32(8, m.TopTier);
        if (m.Families != 0) w.WriteInt32(9, m.Families);
    }

    /// <summary>
    /// Decodes the nine BeltStockInfo fields: doubles from Fixed64, Lode as a varint bool, and
    /// every other field as an Int32 varint.
    /// </summary>
    public static global::So.Contracts.BeltStockInfo ReadBeltStockInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v0 = 0;
        var v1 = 0d;
        var v2 = 0d;
        var v3 = 0;
        var v4 = false;
        var v5 = 0;
        var v6 = 0;
        var v7 = 0;
        var v8 = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint:
                    v0 = r.ReadInt32();
                    break;
                // Both tonnage fields use the Fixed64 wire type, like every double in this class.
                case 2 when wire == WireType.Fixed64:
                    v1 = r.ReadDouble();
                    break;
                case 3 when wire == WireType.Fixed64:
                    v2 = r.ReadDouble();
                    break;
                case 4 when wire == WireType.Varint:
                    v3 = r.ReadInt32();
                    break;
                case 5 when wire == WireType.Varint:
                    v4 = r.ReadBool();
                    break;
                case 6 when wire == WireType.Varint:
                    v5 = r.ReadInt32();
                    break;
                case 7 when wire == WireType.Varint:
                    v6 = r.ReadInt32();
                    break;
                case 8 when wire == WireType.Varint:
                    v7 = r.ReadInt32();
                    break;
                case 9 when wire == WireType.Varint:
                    v8 = r.ReadInt32();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // Any field not present on the wire keeps its zero or false initial value.
        return new global::So.Contracts.BeltStockInfo { Field = v0, Tonnes = v1, StartTonnes = v2, RefillSeconds = v3, Lode = v4, Rocks = v5, CrackedSeconds = v6, TopTier = v7, Families = v8 };
    }

    /// <summary>
    /// BeltStockInfo has no limits here, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BeltStockInfo m)
    {
        return null;
    }

    /// <summary>
    /// Writes SystemId as field 1 and then each Fields element as a separate field-2 entry; a null
    /// Fields writes nothing for field 2.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BeltStockView m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (m.Fields is not null)
        {
            foreach (var it in m.Fields)
                w.WriteMessage(2, it, static (ww, mm) => Write(ww, mm));
        }
    }

    /// <summary>
    /// Collects every field-2 entry into a list in arrival order, decoding each one with
    /// ReadBeltStockInfo on that entry's byte span.
    /// </summary>
    public static global::So.Contracts.BeltStockView ReadBeltStockView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v0 = 0u;
        var acc1 = new List<global::So.Contracts.BeltStockInfo>();
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint:
                    v0 = r.ReadUInt32();
                    break;
                case 2 when wire == WireType.Len:
                    acc1.Add(ReadBeltStockInfo(r.ReadBytesSpan()));
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // Fields is never null after a read; with no field-2 entries it is an empty array.
        return new global::So.Contracts.BeltStockView { SystemId = v0, Fields = acc1.ToArray() };
    }

    /// <summary>
    /// Allows up to 64 elements, so 65 returns ("BeltStockView", "Fields", "max_length").
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BeltStockView m)
    {
        if (m.Fields is not null && m.Fields.Length > 64) return new ContractViolation("BeltStockView", "Fields", "max_length");
        // The element overload above always returns null, so in practice only the count cap can
        // fail.
        if (m.Fields is not null) for (int ei = 0; ei < m.Fields.Length; ei++) { var iv = Validate(m.Fields[ei]); if (iv is not null) return iv; }
        return null;
    }

    /// <summary>
    /// string.IsNullOrEmpty leaves out both null and "", and the reader starts strings at "", so a
    /// null Slot, Item or Output reads back as "".
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BenchJobInfo m)
    {
        if (!string.IsNullOrEmpty(m.Slot)) w.WriteString(1, m.Slot);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2, m.Item);
        if (m.Count != 0) w.WriteInt32(3, m.Count);
        if (!string.IsNullOrEmpty(m.Output)) w.WriteString(4, m.Output);
        if (m.Units != 0) w.WriteDouble(5, m.Units);
        // The millisecond timestamps and Fee are longs sent as Int64 varints, written only when
        // non-zero.
        if (m.StartedAtMs != 0) w.WriteInt64(6, m.StartedAtMs);
        if (m.FinishesAtMs != 0) w.WriteInt64(7, m.FinishesAtMs);
        if (m.Fee != 0) w.WriteInt64(8, m.Fee);
        // SystemId and BodyId are unsigned and use the UInt32 encoding.
        if (m.SystemId != 0) w.WriteUInt32(9, m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(10, m.BodyId);
        if (m.Aboard) w.WriteBool(11, m.Aboard);
    }

    /// <summary>
    /// Decodes all eleven BenchJobInfo fields, each one accepted only with the wire type its Write
    /// uses.
    /// </summary>
    public static global::So.Contracts.BenchJobInfo ReadBenchJobInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Strings start at "" rather than null, so an absent string field never produces null.
        var v0 = "";
        var v1 = "";
        var v2 = 0;
        var v3 = "";
        var v4 = 0d;
        var v5 = 0L;
        var v6 = 0L;
        var v7 = 0L;
        var v8 = 0u;
        var v9 = 0u;
        var v10 = false;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len:
                    v0 = r.ReadString();
                    break;
                case 2 when wire == WireType.Len:
                    v1 = r.ReadString();
                    break;
                case 3 when wire == WireType.Varint:
                    v2 = r.ReadInt32();
                    break;
                case 4 when wire == WireType.Len:
                    v3 = r.ReadString();
                    break;
                case 5 when wire == WireType.Fixed64:
                    v4 = r.ReadDouble();
                    break;
                case 6 when wire == WireType.Varint:
                    v5 = r.ReadInt64();
                    break;
                case 7 when wire == WireType.Varint:
                    v6 = r.ReadInt64();
                    break;
                case 8 when wire == WireType.Varint:
                    v7 = r.ReadInt64();
                    break;
                case 9 when wire == WireType.Varint:
                    v8 = r.ReadUInt32();
                    break;
                case 10 when wire == WireType.Varint:
                    v9 = r.ReadUInt32();
                    break;
                case 11 when wire == WireType.Varint:
                    v10 = r.ReadBool();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // Any absent field keeps its initial value from above.
        return new global::So.Contracts.BenchJobInfo { Slot = v0, Item = v1, Count = v2, Output = v3, Units = v4, StartedAtMs = v5, FinishesAtMs = v6, Fee = v7, SystemId = v8, BodyId = v9, Aboard = v10 };
    }

    /// <summary>
    /// Slot is checked first and is capped at 8 characters, while Item and Output are capped at 64.
    /// A 9-character Slot together with a 70-character Item reports only Slot.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BenchJobInfo m)
    {
        if (m.Slot is not null && m.Slot.Length > 8) return new ContractViolation("BenchJobInfo", "Slot", "max_length");
        if (m.Item is not null && m.Item.Length > 64) return new ContractViolation("BenchJobInfo", "Item", "max_length");
        if (m.Output is not null && m.Output.Length > 64) return new ContractViolation("BenchJobInfo", "Output", "max_length");
        return null;
    }

    /// <summary>
    /// Writes every BetInfo field as a varint: Heat, Stake, OddsMilli and Paid as Int64, Team as
    /// Int32, and the two flags as bools that are written only when true.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BetInfo m)
    {
        if (m.Heat != 0) w.WriteInt64(1, m.Heat);
        if (m.Team != 0) w.WriteInt32(2, m.Team);
        if (m.Stake != 0) w.WriteInt64(3, m.Stake);
        if (m.OddsMilli != 0) w.WriteInt64(4, m.OddsMilli);
        if (m.Settled) w.WriteBool(5, m.Settled);
        if (m.Paid != 0) w.WriteInt64(6, m.Paid);
        if (m.Void) w.WriteBool(7, m.Void);
    }

    /// <summary>
    /// Decodes BetInfo; all seven cases expect the Varint wire type.
    /// </summary>
    public static global::So.Contracts.BetInfo ReadBetInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v0 = 0L;
        var v1 = 0;
        var v2 = 0L;
        var v3 = 0L;
        var v4 = false;
        var v5 = 0L;
        var v6 = false;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint:
                    v0 = r.ReadInt64();
                    break;
                case 2 when wire == WireType.Varint:
                    v1 = r.ReadInt32();
                    break;
                case 3 when wire == WireType.Varint:
                    v2 = r.ReadInt64();
                    break;
                case 4 when wire == WireType.Varint:
                    v3 = r.ReadInt64();
                    break;
                case 5 when wire == WireType.Varint:
                    v4 = r.ReadBool();
                    break;
                case 6 when wire == WireType.Varint:
                    v5 = r.ReadInt64();
                    break;
                case 7 when wire == WireType.Varint:
                    v6 = r.ReadBool();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new global::So.Contracts.BetInfo { Heat = v0, Team = v1, Stake = v2, OddsMilli = v3, Settled = v4, Paid = v5, Void = v6 };
    }

    /// <summary>
    /// BetInfo has no limits here, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BetInfo m)
    {
        return null;
    }

    /// <summary>
    /// CommandId is compared with default(Guid), that is Guid.Empty, and written only when it
    /// differs; Outcome is sent as its int32 value.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BlightStatus m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.SystemId != 0) w.WriteUInt32(2, m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(3, m.BodyId);
        if (m.Outcome != default) w.WriteInt32(4, (int)m.Outcome);
        if (m.EndTick != 0) w.WriteInt64(5, m.EndTick);
        if (m.Cut != 0) w.WriteDouble(6, m.Cut);
        if (m.Hours != 0) w.WriteDouble(7, m.Hours);
        if (m.Flagged) w.WriteBool(8, m.Flagged);
    }

    public static global::So.Contracts.BlightStatus ReadBlightStatus(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // default(Guid) is Guid.Empty, which is the value Write leaves off the wire.
        var v0 = default(Guid);
        var v1 = 0u;
        var v2 = 0u;
        var v3 = default(global::So.Contracts.BlightOutcomeCode);
        var v4 = 0L;
        var v5 = 0d;
        var v6 = 0d;
        var v7 = false;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                // The Guid is carried as a length-delimited field, so only the Len wire type is
                // accepted.
                case 1 when wire == WireType.Len:
                    v0 = r.ReadGuid();
                    break;
                case 2 when wire == WireType.Varint:
                    v1 = r.ReadUInt32();
                    break;
                case 3 when wire == WireType.Varint:
                    v2 = r.ReadUInt32();
                    break;
                case 4 when wire == WireType.Varint:
                    // Like the other enum fields, any int32 on the wire is cast without a range
                    // check.
                    v3 = (global::So.Contracts.BlightOutcomeCode)r.ReadInt32();
                    break;
                case 5 when wire == WireType.Varint:
                    v4 = r.ReadInt64();
                    break;
                case 6 when wire == WireType.Fixed64:
                    v5 = r.ReadDouble();
                    break;
                case 7 when wire == WireType.Fixed64:
                    v6 = r.ReadDouble();
                    break;
                case 8 when wire == WireType.Varint:
                    v7 = r.ReadBool();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // Any absent field keeps its default, so a missing CommandId reads as Guid.Empty.
        return new global::So.Contracts.BlightStatus { CommandId = v0, SystemId = v1, BodyId = v2, Outcome = v3, EndTick = v4, Cut = v5, Hours = v6, Flagged = v7 };
    }

    /// <summary>
    /// BlightStatus has no limits here, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BlightStatus m)
    {
        return null;
    }

    /// <summary>
    /// BoardCancel has a single field; when CommandId is Guid.Empty nothing is written at all, and
    /// the empty message reads back as Guid.Empty.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BoardCancel m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    }

    /// <summary>
    /// Decodes the one CommandId field and skips everything else.
    /// </summary>
    public static global::So.Contracts.BoardCancel ReadBoardCancel(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v0 = default(Guid);
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len:
                    v0 = r.ReadGuid();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new global::So.Contracts.BoardCancel { CommandId = v0 };
    }

    /// <summary>
    /// Always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BoardCancel m)
    {
        return null;
    }

    /// <summary>
    /// Writes two repeated message fields, Odds as field 2 and AbandonChoices as field 11, with the
    /// scalars between them in field-number order; each element becomes its own entry.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BoardingCard m)
    {
        if (m.TargetShipId != 0) w.WriteUInt32(1, m.TargetShipId);
        if (m.Odds is not null)
        {
            foreach (var it in m.Odds)
                w.WriteMessage(2, it, static (ww, mm) => Write(ww, mm));
        }
        if (m.Blocked != default) w.WriteInt32(3, (int)m.Blocked);
        if (m.Active) w.WriteBool(4, m.Active);
        if (m.ActiveAction != default) w.WriteInt32(5, (int)m.ActiveAction);
        if (m.Done != 0) w.WriteInt32(6, m.Done);
        if (m.Needed != 0) w.WriteInt32(7, m.Needed);
        if (m.Attempts != 0) w.WriteInt32(8, m.Attempts);
        if (m.CapturedBefore) w.WriteBool(9, m.CapturedBefore);
        if (m.FleetFull) w.WriteBool(10, m.FleetFull);
        // A null AbandonChoices writes no field-11 entries, the same as an empty array.
        if (m.AbandonChoices is not null)
        {
            foreach (var it in m.AbandonChoices)
                w.WriteMessage(11, it, static (ww, mm) => Write(ww, mm));
        }
    }

    /// <summary>
    /// Fields 2 and 11 have separate accumulators, so their entries may interleave on the wire and
    /// each list keeps its own arrival order.
    /// </summary>
    public static global::So.Contracts.BoardingCard ReadBoardingCard(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v0 = 0u;
        var acc1 = new List<global::So.Contracts.BoardOddsInfo>();
        var v2 = default(global::So.Contracts.BoardBlockCode);
        var v3 = false;
        var v4 = default(global::So.Contracts.BoardActionCode);
        var v5 = 0;
        var v6 = 0;
        var v7 = 0;
        var v8 = false;
        var v9 = false;
        var acc10 = new List<global::So.Contracts.AbandonChoiceInfo>();
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint:
                    v0 = r.ReadUInt32();
                    break;
                case 2 when wire == WireType.Len:
                    // Each field-2 payload is decoded by ReadBoardOddsInfo below.
                    acc1.Add(ReadBoardOddsInfo(r.ReadBytesSpan()));
                    break;
                case 3 when wire == WireType.Varint:
                    v2 = (global::So.Contracts.BoardBlockCode)r.ReadInt32();
                    break;
                case 4 when wire == WireType.Varint:
                    v3 = r.ReadBool();
                    break;
                case 5 when wire == WireType.Varint:
                    v4 = (global::So.Contracts.BoardActionCode)r.ReadInt32();
                    break;
                case 6 when wire == WireType.Varint:
                    v5 = r.ReadInt32();
                    break;
                case 7 when wire == WireType.Varint:
                    v6 = r.ReadInt32();
                    break;
                case 8 when wire == WireType.Varint:
                    v7 = r.ReadInt32();
                    break;
                case 9 when wire == WireType.Varint:
                    v8 = r.ReadBool();
                    break;
                case 10 when wire == WireType.Varint:
                    v9 = r.ReadBool();
                    break;
                case 11 when wire == WireType.Len:
                    acc10.Add(ReadAbandonChoiceInfo(r.ReadBytesSpan()));
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // Both Odds and AbandonChoices are non-null after a read, and they are empty when their
        // fields are absent.
        return new global::So.Contracts.BoardingCard { TargetShipId = v0, Odds = acc1.ToArray(), Blocked = v2, Active = v3, ActiveAction = v4, Done = v5, Needed = v6, Attempts = v7, CapturedBefore = v8, FleetFull = v9, AbandonChoices = acc10.ToArray() };
    }

    /// <summary>
    /// Both count caps are checked before any element: at most 4 Odds and 8 AbandonChoices. With 5
    /// Odds and 9 AbandonChoices, only the Odds violation is returned.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BoardingCard m)
    {
        if (m.Odds is not null && m.Odds.Length > 4) return new ContractViolation("BoardingCard", "Odds", "max_length");
        if (m.AbandonChoices is not null && m.AbandonChoices.Length > 8) return new ContractViolation("BoardingCard", "AbandonChoices", "max_length");
        // The BoardOddsInfo overload below always returns null, so this loop never returns early;
        // only the AbandonChoices elements can fail after the caps.
        if (m.Odds is not null) for (int ei = 0; ei < m.Odds.Length; ei++) { var iv = Validate(m.Odds[ei]); if (iv is not null) return iv; }
        if (m.AbandonChoices is not null) for (int ei = 0; ei < m.AbandonChoices.Length; ei++) { var iv = Validate(m.AbandonChoices[ei]); if (iv is not null) return iv; }
        return null;
    }

    /// <summary>
    /// Writes the Action enum as int32, then five Int32 varints, each only when non-zero.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BoardOddsInfo m)
    {
        if (m.Action != default) w.WriteInt32(1, (int)m.Action);
        if (m.Percent != 0) w.WriteInt32(2, m.Percent);
        if (m.Base != 0) w.WriteInt32(3, m.Base);
        if (m.Skill != 0) w.WriteInt32(4, m.Skill);
        if (m.Size != 0) w.WriteInt32(5, m.Size);
        if (m.Risk != 0) w.WriteInt32(6, m.Risk);
    }

    /// <summary>
    /// Decodes BoardOddsInfo; every case expects the Varint wire type, and Action is cast from
    /// int32 without a range check.
    /// </summary>
    public static global::So.Contracts.BoardOddsInfo ReadBoardOddsInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v0 = default(global::So.Contracts.BoardActionCode);
        var v1 = 0;
        var v2 = 0;
        var v3 = 0;
        var v4 = 0;
        var v5 = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint:
                    v0 = (global::So.Contracts.BoardActionCode)r.ReadInt32();
                    break;
                case 2 when wire == WireType.Varint:
                    v1 = r.ReadInt32();
                    break;
                case 3 when wire == WireType.Varint:
                    v2 = r.ReadInt32();
                    break;
                case 4 when wire == WireType.Varint:
                    v3 = r.ReadInt32();
                    break;
                case 5 when wire == WireType.Varint:
                    v4 = r.ReadInt32();
                    break;
                case 6 when wire == WireType.Varint:
                    v5 = r.ReadInt32();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // Any absent field decodes as zero, or as the enum's zero value for Action.
        return new global::So.Contracts.BoardOddsInfo { Action = v0, Percent = v1, Base = v2, Skill = v3, Size = v4, Risk = v5 };
    }

    /// <summary>
    /// BoardOddsInfo has no limits here, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BoardOddsInfo m)
    {
        return null;
    }

    /// <summary>
    /// Writes CommandId as a Guid when it is not Guid.Empty, and TargetShipId as UInt32 when it is
    /// non-zero.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BoardQuery m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.TargetShipId != 0) w.WriteUInt32(2, m.TargetShipId);
    }

    /// <summary>
    /// Decodes BoardQuery; the Guid must arrive with the Len wire type and the ship id as a varint.
    /// </summary>
    public static global::So.Contracts.BoardQuery ReadBoardQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v0 = default(Guid);
        var v1 = 0u;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len:
                    v0 = r.ReadGuid();
                    break;
                case 2 when wire == WireType.Varint:
                    v1 = r.ReadUInt32();
                    break;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new global::So.Contracts.BoardQuery { CommandId = v0, TargetShipId = v1 };
    }

    /// <summary>
    /// Always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BoardQuery m)
    {
        return null;
    }

    /// <summary>
    /// Success, Cancelled and Destroyed are each written only when true, so a failed result that
    /// was neither cancelled nor destroyed carries none of the three flags; Amount is a double
    /// compared with 0, and PrizeFleetId is unsigned.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BoardResult m)
    {
        if (m.TargetShipId != 0) w.WriteUInt32(1, m.TargetShipId);
        if (m.Action != default) w.WriteInt32(2, (int)m.Action);
        if (m.Success) w.WriteBool(3, m.Success);
        if (m.Cancelled) w.WriteBool(4, m.Cancelled);
        if (m.Destroyed) w.WriteBool(5, m.Destroyed);
        if (m.Percent != 0) w.WriteInt32(6, m.Percent);
        if (m.Amount != 0) w.WriteDouble(7, m.Amount);
        if (m.PrizeFleetId != 0) w.WriteUInt32(8, m.PrizeFleetId);
    }
}
