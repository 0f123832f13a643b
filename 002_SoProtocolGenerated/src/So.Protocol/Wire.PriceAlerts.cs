/*
 * Encodes and decodes a group of contract messages in a tag-based binary wire format, and checks
 * them against length limits. Each Write emits only fields that differ from their default: a
 * non-zero number or enum, a non-empty Guid or string, a true bool, or a non-null list. Each Read
 * starts every field at that same default, so an omitted field reads back as the default. Read
 * loops accept a field only with its expected wire type and skip everything else. Nested messages
 * go out through WriteMessage and come back through the matching Read method. Validate returns the
 * first ContractViolation it finds, or null.
 */
#nullable disable

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
#region So.Contracts.PlaceNames

    /// <summary>
    /// Decodes PlaceNames. Fields 2 and 3 are repeated: each occurrence appends one element in wire
    /// order. A repeated scalar such as field 1 or 4 keeps its last occurrence. The result arrays
    /// are never null, only empty when no elements arrived.
    /// </summary>
    public static So.Contracts.PlaceNames ReadPlaceNames(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // These locals hold the values used for absent fields. SystemId stays 0, the lists stay
        // empty and Why stays "" rather than null.
        uint sy = 0;  var na = new System.Collections.Generic.List<So.Contracts.PlaceName>();  var la = new System.Collections.Generic.List<So.Contracts.NameLayer>();  var wh = "";
        // The loop runs until TryReadTag reports no further tag. Each iteration must consume the
        // field's payload, by reading it or by calling Skip, so that the next tag read starts at
        // the right byte.
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // The when guard means a field 1 that arrives with any other wire type is not read
                // here. It falls through to default, is skipped, and SystemId stays 0.
                case 1 when wt == WireType.Varint: sy = (uint)r.ReadUInt32(); break;
                // ReadBytesSpan yields the nested message's bytes, and ReadPlaceName decodes them
                // on their own.
                case 2 when wt == WireType.Len: na.Add(ReadPlaceName(r.ReadBytesSpan())); break;
                case 3 when wt == WireType.Len: la.Add(ReadNameLayer(r.ReadBytesSpan())); break;
                case 4 when wt == WireType.Len: wh = (string)r.ReadString(); break;
                // Unknown field numbers and known numbers with an unexpected wire type both land
                // here. Skip steps over their payload, so newer senders can add fields without
                // breaking this reader.
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PlaceNames {SystemId = sy, Names = na.ToArray(), Layers = la.ToArray(), Why = wh};
    }

    /// <summary>
    /// The list-length and string-length limits are checked before any element is validated. An
    /// oversized list is therefore reported as max_length on the list itself, even if its elements
    /// would also fail. Names allows up to 64 entries: 64 passes and 65 fails.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PlaceNames m)
    {
        if (m.Names != null && System.Linq.Enumerable.Count(m.Names) > 64) return new ContractViolation(nameof(So.Contracts.PlaceNames), nameof(So.Contracts.PlaceNames.Names), "max_length");
        if (m.Layers != null && System.Linq.Enumerable.Count(m.Layers) > 12) return new ContractViolation(nameof(So.Contracts.PlaceNames), nameof(So.Contracts.PlaceNames.Layers), "max_length");
        // Length counts UTF-16 code units. A Why of 200 chars passes and one of 201 fails. A null
        // Why is not checked.
        if (m.Why != null && m.Why.Length > 200) return new ContractViolation(nameof(So.Contracts.PlaceNames), nameof(So.Contracts.PlaceNames.Why), "max_length");
        // Each element goes to the Validate overload for its own type. The first failing element's
        // violation is returned, and later elements are not examined.
        if (m.Names != null) foreach (var x0 in m.Names) { var v0 = Wire.Validate(x0); if (v0 != null) return v0; }
        if (m.Layers != null) foreach (var x0 in m.Layers) { var v0 = Wire.Validate(x0); if (v0 != null) return v0; }
        return null;
    }

#endregion

#region So.Contracts.PlansQuery

    /// <summary>
    /// With CommandId equal to Guid.Empty and HullId null or empty, this writes nothing, so the
    /// message encodes to zero bytes.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PlansQuery m)
    {
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, (System.Guid)m.CommandId);
        if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(2, (string)m.HullId);
    }

    /// <summary>
    /// A HullId that was null when written comes back as "", because "" is the read default and the
    /// writer omitted the field.
    /// </summary>
    public static So.Contracts.PlansQuery ReadPlansQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid cm = System.Guid.Empty;  var ha = "";
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // CommandId is accepted only under the Len wire type. Any other encoding of field
                // 1 is skipped and leaves Guid.Empty.
                case 1 when wt == WireType.Len: cm = (System.Guid)r.ReadGuid(); break;
                case 2 when wt == WireType.Len: ha = (string)r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PlansQuery {CommandId = cm, HullId = ha};
    }

    public static ContractViolation Validate(So.Contracts.PlansQuery m)
    {
        // A HullId of up to 64 chars passes. PlansView applies the same limit to its own HullId.
        if (m.HullId != null && m.HullId.Length > 64) return new ContractViolation(nameof(So.Contracts.PlansQuery), nameof(So.Contracts.PlansQuery.HullId), "max_length");
        return null;
    }

#endregion

#region So.Contracts.PlansView

    /// <summary>
    /// MaxPlans is written whenever it is non-zero, so negative values are sent too. Each Plans
    /// element is written as a separate field 3 entry, in array order.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PlansView m)
    {
        if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(1, (string)m.HullId);
        if (m.MaxPlans != 0) w.WriteInt32(2, m.MaxPlans);
        if (m.Plans != null) foreach (var x in m.Plans) w.WriteMessage(3, x, Write);
    }

    /// <summary>
    /// Repeated field 3 entries are decoded one by one with ReadNamedLayout and appended in the
    /// order received.
    /// </summary>
    public static So.Contracts.PlansView ReadPlansView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var ha = "";  int ma = 0;  var pl = new System.Collections.Generic.List<So.Contracts.NamedLayout>();
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: ha = (string)r.ReadString(); break;
                // The value comes from ReadInt32 and is cast to int. A missing field leaves
                // MaxPlans at 0.
                case 2 when wt == WireType.Varint: ma = (int)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: pl.Add(ReadNamedLayout(r.ReadBytesSpan())); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PlansView {HullId = ha, MaxPlans = ma, Plans = pl.ToArray()};
    }

    public static ContractViolation Validate(So.Contracts.PlansView m)
    {
        if (m.HullId != null && m.HullId.Length > 64) return new ContractViolation(nameof(So.Contracts.PlansView), nameof(So.Contracts.PlansView.HullId), "max_length");
        // The cap of 8 plans is fixed here. Validate does not compare the Plans count against
        // MaxPlans.
        if (m.Plans != null && System.Linq.Enumerable.Count(m.Plans) > 8) return new ContractViolation(nameof(So.Contracts.PlansView), nameof(So.Contracts.PlansView.Plans), "max_length");
        if (m.Plans != null) foreach (var x0 in m.Plans) { var v0 = Wire.Validate(x0); if (v0 != null) return v0; }
        return null;
    }

#endregion

#region So.Contracts.PlayerReport

    /// <summary>
    /// Kind and Category are skipped when equal to the enum's zero value, so zero never appears on
    /// the wire. LineId is written as a 64-bit integer when non-zero.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PlayerReport m)
    {
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, (System.Guid)m.CommandId);
        if (m.Kind != (So.Contracts.ReportKindCode)0) w.WriteInt32(2, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Target)) w.WriteString(3, (string)m.Target);
        if (m.LineId != 0) w.WriteInt64(4, m.LineId);
        if (m.Category != (So.Contracts.ReportCategoryCode)0) w.WriteInt32(5, (int)m.Category);
        if (!string.IsNullOrEmpty(m.Note)) w.WriteString(6, (string)m.Note);
    }

    public static So.Contracts.PlayerReport ReadPlayerReport(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Defaults for absent fields: Guid.Empty, enum value 0, "" for both strings, and 0 for
        // LineId.
        System.Guid cm = System.Guid.Empty;  So.Contracts.ReportKindCode kd = (So.Contracts.ReportKindCode)0;  var ta = "";  long li = 0;  So.Contracts.ReportCategoryCode ct = (So.Contracts.ReportCategoryCode)0;  var no = "";
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: cm = (System.Guid)r.ReadGuid(); break;
                // The int goes straight into the enum type with no range check. A number with no
                // named member is kept as an undefined enum value rather than rejected.
                case 2 when wt == WireType.Varint: kd = (So.Contracts.ReportKindCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: ta = (string)r.ReadString(); break;
                // LineId is read as a Varint into a long, matching the WriteInt64 on the write
                // side.
                case 4 when wt == WireType.Varint: li = (long)r.ReadInt64(); break;
                case 5 when wt == WireType.Varint: ct = (So.Contracts.ReportCategoryCode)r.ReadInt32(); break;
                case 6 when wt == WireType.Len: no = (string)r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PlayerReport {CommandId = cm, Kind = kd, Target = ta, LineId = li, Category = ct, Note = no};
    }

    /// <summary>
    /// Only Target (64 chars) and Note (300 chars) are limited. The enum codes, LineId and
    /// CommandId are not checked.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PlayerReport m)
    {
        if (m.Target != null && m.Target.Length > 64) return new ContractViolation(nameof(So.Contracts.PlayerReport), nameof(So.Contracts.PlayerReport.Target), "max_length");
        if (m.Note != null && m.Note.Length > 300) return new ContractViolation(nameof(So.Contracts.PlayerReport), nameof(So.Contracts.PlayerReport.Note), "max_length");
        return null;
    }

#endregion

#region So.Contracts.PocketSignal

    /// <summary>
    /// Seconds is written only when non-zero. Because -0.0 equals 0, a negative zero is omitted and
    /// reads back as +0, while NaN compares unequal to zero and is written.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PocketSignal m)
    {
        if (m.Kind != (So.Contracts.PocketSignalKind)0) w.WriteInt32(1, (int)m.Kind);
        if (m.GateId != 0) w.WriteUInt32(2, (uint)m.GateId);
        if (m.SystemId != 0) w.WriteUInt32(3, (uint)m.SystemId);
        if (m.Seconds != 0) w.WriteDouble(4, m.Seconds);
        if (m.Level != 0) w.WriteInt32(5, m.Level);
    }

    public static So.Contracts.PocketSignal ReadPocketSignal(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        So.Contracts.PocketSignalKind kd = (So.Contracts.PocketSignalKind)0;  uint ga = 0;  uint sy = 0;  double se = 0;  int lv = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // Kind passes through a byte cast before the enum cast. In the default unchecked
                // context only the low 8 bits survive, so a wire value of 257 becomes kind 1. The
                // PlayerReport enums, by contrast, keep the full int.
                case 1 when wt == WireType.Varint: kd = (So.Contracts.PocketSignalKind)(byte)r.ReadInt32(); break;
                case 2 when wt == WireType.Varint: ga = (uint)r.ReadUInt32(); break;
                case 3 when wt == WireType.Varint: sy = (uint)r.ReadUInt32(); break;
                // Seconds is read only under the Fixed64 wire type. A varint field 4 is skipped
                // and leaves 0.
                case 4 when wt == WireType.Fixed64: se = (double)r.ReadDouble(); break;
                case 5 when wt == WireType.Varint: lv = (int)r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PocketSignal {Kind = kd, GateId = ga, SystemId = sy, Seconds = se, Level = lv};
    }

    /// <summary>
    /// PocketSignal has no constraints, so this always returns null.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PocketSignal m)
    {
        return null;
    }

#endregion

#region So.Contracts.PodNotice

    /// <summary>
    /// The four booleans are written only when true. A false flag is absent from the wire and reads
    /// back as false, so explicit false and missing cannot be told apart.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PodNotice m)
    {
        if (m.Kind != (So.Contracts.PodNoticeCode)0) w.WriteInt32(1, (int)m.Kind);
        if (m.SystemId != 0) w.WriteUInt32(2, (uint)m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(3, (uint)m.BodyId);
        if (m.Seconds != 0) w.WriteInt32(4, m.Seconds);
        if (m.StarterIssued != false) w.WriteBool(5, m.StarterIssued);
        if (!string.IsNullOrEmpty(m.Boarded)) w.WriteString(6, (string)m.Boarded);
        if (m.OfferReturnHome != false) w.WriteBool(7, m.OfferReturnHome);
        if (m.Replaced != false) w.WriteBool(8, m.Replaced);
        if (m.RareWreck != false) w.WriteBool(9, m.RareWreck);
    }

    public static So.Contracts.PodNotice ReadPodNotice(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // bo holds BodyId, so the Boarded string uses bo2. Boarded defaults to "".
        So.Contracts.PodNoticeCode kd = (So.Contracts.PodNoticeCode)0;  uint sy = 0;  uint bo = 0;  int se = 0;  bool si = false;  var bo2 = "";  bool oh = false;  bool re = false;  bool rw = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: kd = (So.Contracts.PodNoticeCode)r.ReadInt32(); break;
                case 2 when wt == WireType.Varint: sy = (uint)r.ReadUInt32(); break;
                case 3 when wt == WireType.Varint: bo = (uint)r.ReadUInt32(); break;
                case 4 when wt == WireType.Varint: se = (int)r.ReadInt32(); break;
                // Fields 5, 7, 8 and 9 each take a Varint bool. A repeated field keeps its last
                // value.
                case 5 when wt == WireType.Varint: si = (bool)r.ReadBool(); break;
                case 6 when wt == WireType.Len: bo2 = (string)r.ReadString(); break;
                case 7 when wt == WireType.Varint: oh = (bool)r.ReadBool(); break;
                case 8 when wt == WireType.Varint: re = (bool)r.ReadBool(); break;
                case 9 when wt == WireType.Varint: rw = (bool)r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PodNotice {Kind = kd, SystemId = sy, BodyId = bo, Seconds = se, StarterIssued = si, Boarded = bo2, OfferReturnHome = oh, Replaced = re, RareWreck = rw};
    }

    /// <summary>
    /// Boarded allows at most 32 chars, a tighter limit than the 64 used for most strings in this
    /// class.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PodNotice m)
    {
        if (m.Boarded != null && m.Boarded.Length > 32) return new ContractViolation(nameof(So.Contracts.PodNotice), nameof(So.Contracts.PodNotice.Boarded), "max_length");
        return null;
    }

#endregion

#region So.Contracts.Pong

    /// <summary>
    /// Both fields are 64-bit Varints omitted at zero, so a Pong with both values 0 encodes to zero
    /// bytes.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.Pong m)
    {
        if (m.ClientTimeMs != 0) w.WriteInt64(1, m.ClientTimeMs);
        if (m.ServerTick != 0) w.WriteInt64(2, m.ServerTick);
    }

    /// <summary>
    /// A missing field reads as 0, the same value that causes the writer to omit it.
    /// </summary>
    public static So.Contracts.Pong ReadPong(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        long cl = 0;  long se = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: cl = (long)r.ReadInt64(); break;
                case 2 when wt == WireType.Varint: se = (long)r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.Pong {ClientTimeMs = cl, ServerTick = se};
    }

    /// <summary>
    /// Pong carries no constrained fields, so this always returns null.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.Pong m)
    {
        return null;
    }

#endregion

#region So.Contracts.PoolStockInfo

    /// <summary>
    /// An Index or SiteId of 0 is not written, so an explicit zero cannot be told apart from an
    /// absent field. Stock and Cap are sent as doubles only when non-zero.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PoolStockInfo m)
    {
        if (m.Index != 0) w.WriteInt32(1, m.Index);
        if (!string.IsNullOrEmpty(m.Material)) w.WriteString(2, (string)m.Material);
        if (m.Stock != 0) w.WriteDouble(3, m.Stock);
        if (m.Cap != 0) w.WriteDouble(4, m.Cap);
        if (m.SiteId != 0) w.WriteInt32(5, m.SiteId);
    }

    public static So.Contracts.PoolStockInfo ReadPoolStockInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // s1 holds Stock, and ca holds Cap.
        int ix = 0;  var ma = "";  double s1 = 0;  double ca = 0;  int si = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: ix = (int)r.ReadInt32(); break;
                case 2 when wt == WireType.Len: ma = (string)r.ReadString(); break;
                // Stock and Cap are accepted only as Fixed64. Any other wire type is skipped and
                // leaves 0.
                case 3 when wt == WireType.Fixed64: s1 = (double)r.ReadDouble(); break;
                case 4 when wt == WireType.Fixed64: ca = (double)r.ReadDouble(); break;
                case 5 when wt == WireType.Varint: si = (int)r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PoolStockInfo {Index = ix, Material = ma, Stock = s1, Cap = ca, SiteId = si};
    }

    public static ContractViolation Validate(So.Contracts.PoolStockInfo m)
    {
        // Material is capped at 64 chars. Stock and Cap are not range-checked, so Stock may exceed
        // Cap.
        if (m.Material != null && m.Material.Length > 64) return new ContractViolation(nameof(So.Contracts.PoolStockInfo), nameof(So.Contracts.PoolStockInfo.Material), "max_length");
        return null;
    }

#endregion

#region So.Contracts.PowerBiasCommand

    /// <summary>
    /// Bias is written as an int only when it differs from the enum's zero value.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PowerBiasCommand m)
    {
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, (System.Guid)m.CommandId);
        if (m.Bias != (So.Contracts.PowerBiasCode)0) w.WriteInt32(2, (int)m.Bias);
    }

    public static So.Contracts.PowerBiasCommand ReadPowerBiasCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid cm = System.Guid.Empty;  So.Contracts.PowerBiasCode bi = (So.Contracts.PowerBiasCode)0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: cm = (System.Guid)r.ReadGuid(); break;
                // As with PocketSignal.Kind, the byte cast keeps only the low 8 bits of the
                // decoded int before it becomes a PowerBiasCode.
                case 2 when wt == WireType.Varint: bi = (So.Contracts.PowerBiasCode)(byte)r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PowerBiasCommand {CommandId = cm, Bias = bi};
    }

    /// <summary>
    /// PowerBiasCommand has no constraints, so this always returns null.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PowerBiasCommand m)
    {
        return null;
    }

#endregion

#region So.Contracts.PriceAlertCommand

    /// <summary>
    /// Remove and Above are written only when true, and AlertId only when not Guid.Empty. With
    /// Remove true and every other field at its default, the output is field 1 (if CommandId is
    /// set) and field 2.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PriceAlertCommand m)
    {
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, (System.Guid)m.CommandId);
        if (m.Remove != false) w.WriteBool(2, m.Remove);
        if (m.AlertId != System.Guid.Empty) w.WriteGuid(3, (System.Guid)m.AlertId);
        if (m.SystemId != 0) w.WriteUInt32(4, (uint)m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(5, (uint)m.BodyId);
        if (!string.IsNullOrEmpty(m.Commodity)) w.WriteString(6, (string)m.Commodity);
        if (m.Above != false) w.WriteBool(7, m.Above);
        // A Price of 0 is omitted and reads back as 0, so a zero threshold is indistinguishable
        // from no price.
        if (m.Price != 0) w.WriteDouble(8, m.Price);
    }

    public static So.Contracts.PriceAlertCommand ReadPriceAlertCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Defaults: Guid.Empty for both ids, false for both flags, 0 for the ids and Price, and ""
        // for Commodity.
        System.Guid cm = System.Guid.Empty;  bool rm = false;  System.Guid al = System.Guid.Empty;  uint sy = 0;  uint bo = 0;  var co = "";  bool ab = false;  double pr = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: cm = (System.Guid)r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: rm = (bool)r.ReadBool(); break;
                case 3 when wt == WireType.Len: al = (System.Guid)r.ReadGuid(); break;
                case 4 when wt == WireType.Varint: sy = (uint)r.ReadUInt32(); break;
                case 5 when wt == WireType.Varint: bo = (uint)r.ReadUInt32(); break;
                case 6 when wt == WireType.Len: co = (string)r.ReadString(); break;
                case 7 when wt == WireType.Varint: ab = (bool)r.ReadBool(); break;
                // Price is accepted only as Fixed64, matching WriteDouble on the write side.
                case 8 when wt == WireType.Fixed64: pr = (double)r.ReadDouble(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PriceAlertCommand {CommandId = cm, Remove = rm, AlertId = al, SystemId = sy, BodyId = bo, Commodity = co, Above = ab, Price = pr};
    }

    /// <summary>
    /// Only Commodity is checked, at 64 chars. Price, ids and the flag combination are not
    /// validated.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PriceAlertCommand m)
    {
        if (m.Commodity != null && m.Commodity.Length > 64) return new ContractViolation(nameof(So.Contracts.PriceAlertCommand), nameof(So.Contracts.PriceAlertCommand.Commodity), "max_length");
        return null;
    }

#endregion

#region So.Contracts.PriceAlertInfo

    /// <summary>
    /// The field numbers differ from PriceAlertCommand: here Above is 6 and Price 7, while there
    /// they are 7 and 8. Each message must be decoded with its own reader.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PriceAlertInfo m)
    {
        if (m.AlertId != System.Guid.Empty) w.WriteGuid(1, (System.Guid)m.AlertId);
        if (m.SystemId != 0) w.WriteUInt32(2, (uint)m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(3, (uint)m.BodyId);
        if (!string.IsNullOrEmpty(m.Station)) w.WriteString(4, (string)m.Station);
        if (!string.IsNullOrEmpty(m.Commodity)) w.WriteString(5, (string)m.Commodity);
        if (m.Above != false) w.WriteBool(6, m.Above);
        if (m.Price != 0) w.WriteDouble(7, m.Price);
        if (m.Current != 0) w.WriteDouble(8, m.Current);
        if (m.Triggered != false) w.WriteBool(9, m.Triggered);
    }

    public static So.Contracts.PriceAlertInfo ReadPriceAlertInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // st holds Station and cu holds Current. Both strings default to "" and both doubles to 0.
        System.Guid al = System.Guid.Empty;  uint sy = 0;  uint bo = 0;  var st = "";  var co = "";  bool ab = false;  double pr = 0;  double cu = 0;  bool tr = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: al = (System.Guid)r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: sy = (uint)r.ReadUInt32(); break;
                case 3 when wt == WireType.Varint: bo = (uint)r.ReadUInt32(); break;
                case 4 when wt == WireType.Len: st = (string)r.ReadString(); break;
                case 5 when wt == WireType.Len: co = (string)r.ReadString(); break;
                case 6 when wt == WireType.Varint: ab = (bool)r.ReadBool(); break;
                case 7 when wt == WireType.Fixed64: pr = (double)r.ReadDouble(); break;
                // Current, like Price, is read only under Fixed64.
                case 8 when wt == WireType.Fixed64: cu = (double)r.ReadDouble(); break;
                case 9 when wt == WireType.Varint: tr = (bool)r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PriceAlertInfo {AlertId = al, SystemId = sy, BodyId = bo, Station = st, Commodity = co, Above = ab, Price = pr, Current = cu, Triggered = tr};
    }

    /// <summary>
    /// Station and Commodity are each capped at 64 chars. Station is checked first, so it is
    /// reported when both are too long.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PriceAlertInfo m)
    {
        if (m.Station != null && m.Station.Length > 64) return new ContractViolation(nameof(So.Contracts.PriceAlertInfo), nameof(So.Contracts.PriceAlertInfo.Station), "max_length");
        if (m.Commodity != null && m.Commodity.Length > 64) return new ContractViolation(nameof(So.Contracts.PriceAlertInfo), nameof(So.Contracts.PriceAlertInfo.Commodity), "max_length");
        return null;
    }

#endregion

#region So.Contracts.PriceAlertNotice

    /// <summary>
    /// This has no AlertId or CommandId, so SystemId starts at field 1, and its numbering differs
    /// from both PriceAlertInfo and PriceAlertCommand.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PriceAlertNotice m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, (uint)m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(2, (uint)m.BodyId);
        if (!string.IsNullOrEmpty(m.Station)) w.WriteString(3, (string)m.Station);
        if (!string.IsNullOrEmpty(m.Commodity)) w.WriteString(4, (string)m.Commodity);
        if (m.Above != false) w.WriteBool(5, m.Above);
        if (m.Price != 0) w.WriteDouble(6, m.Price);
        if (m.Current != 0) w.WriteDouble(7, m.Current);
        if (m.Undercut != false) w.WriteBool(8, m.Undercut);
    }

    public static So.Contracts.PriceAlertNotice ReadPriceAlertNotice(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // un holds Undercut, which defaults to false when field 8 is absent.
        uint sy = 0;  uint bo = 0;  var st = "";  var co = "";  bool ab = false;  double pr = 0;  double cu = 0;  bool un = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: sy = (uint)r.ReadUInt32(); break;
                case 2 when wt == WireType.Varint: bo = (uint)r.ReadUInt32(); break;
                case 3 when wt == WireType.Len: st = (string)r.ReadString(); break;
                case 4 when wt == WireType.Len: co = (string)r.ReadString(); break;
                case 5 when wt == WireType.Varint: ab = (bool)r.ReadBool(); break;
                case 6 when wt == WireType.Fixed64: pr = (double)r.ReadDouble(); break;
                case 7 when wt == WireType.Fixed64: cu = (double)r.ReadDouble(); break;
                case 8 when wt == WireType.Varint: un = (bool)r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PriceAlertNotice {SystemId = sy, BodyId = bo, Station = st, Commodity = co, Above = ab, Price = pr, Current = cu, Undercut = un};
    }

    /// <summary>
    /// The same two 64-char limits as PriceAlertInfo, with Station again checked first.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PriceAlertNotice m)
    {
        if (m.Station != null && m.Station.Length > 64) return new ContractViolation(nameof(So.Contracts.PriceAlertNotice), nameof(So.Contracts.PriceAlertNotice.Station), "max_length");
        if (m.Commodity != null && m.Commodity.Length > 64) return new ContractViolation(nameof(So.Contracts.PriceAlertNotice), nameof(So.Contracts.PriceAlertNotice.Commodity), "max_length");
        return null;
    }

#endregion

#region So.Contracts.PriceAlertQuery

    /// <summary>
    /// CommandId is the only field. At Guid.Empty the message encodes to zero bytes.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PriceAlertQuery m)
    {
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, (System.Guid)m.CommandId);
    }

    public static So.Contracts.PriceAlertQuery ReadPriceAlertQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid cm = System.Guid.Empty;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // Field 1 must arrive with the Len wire type. Anything else is skipped, leaving
                // Guid.Empty.
                case 1 when wt == WireType.Len: cm = (System.Guid)r.ReadGuid(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PriceAlertQuery {CommandId = cm};
    }

    /// <summary>
    /// PriceAlertQuery has no constraints, so this always returns null.
    /// </summary>
    public static ContractViolation Validate(So.Contracts.PriceAlertQuery m)
    {
        return null;
    }

#endregion

#region So.Contracts.PriceAlertView

    /// <summary>
    /// Each alert is written as its own field 1 entry through the PriceAlertInfo Write overload.
    /// Max is sent only when non-zero and Undercut only when true.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PriceAlertView m)
    {
        if (m.Alerts != null) foreach (var x in m.Alerts) w.WriteMessage(1, x, Write);
        if (m.Max != 0) w.WriteInt32(2, m.Max);
        if (m.Undercut != false) w.WriteBool(3, m.Undercut);
    }

    /// <summary>
    /// Each field 1 entry is decoded with ReadPriceAlertInfo and appended, so the alert order
    /// matches the sender's array order.
    /// </summary>
    public static So.Contracts.PriceAlertView ReadPriceAlertView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var al = new System.Collections.Generic.List<So.Contracts.PriceAlertInfo>();  int ma = 0;  bool un = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: al.Add(ReadPriceAlertInfo(r.ReadBytesSpan())); break;
                case 2 when wt == WireType.Varint: ma = (int)r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: un = (bool)r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new So.Contracts.PriceAlertView {Alerts = al.ToArray(), Max = ma, Undercut = un};
    }

    public static ContractViolation Validate(So.Contracts.PriceAlertView m)
    {
        // At most 6 alerts pass and 7 fail. The count is not compared with Max, and after it
        // passes each alert is checked with the PriceAlertInfo limits.
        if (m.Alerts != null && System.Linq.Enumerable.Count(m.Alerts) > 6) return new ContractViolation(nameof(So.Contracts.PriceAlertView), nameof(So.Contracts.PriceAlertView.Alerts), "max_length");
        if (m.Alerts != null) foreach (var x0 in m.Alerts) { var v0 = Wire.Validate(x0); if (v0 != null) return v0; }
        return null;
    }

#endregion

#region So.Contracts.PriceHistory

    /// <summary>
    /// Days and HasVolume follow the same omit-when-default rule. Each Points element is written as
    /// a separate field 6 entry, in array order, through the Write overload for its element type.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.PriceHistory m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, (uint)m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(2, (uint)m.BodyId);
        if (!string.IsNullOrEmpty(m.Commodity)) w.WriteString(3, (string)m.Commodity);
        if (m.Days != 0) w.WriteInt32(4, m.Days);
        if (m.HasVolume != false) w.WriteBool(5, m.HasVolume);
        if (m.Points != null) foreach (var x in m.Points) w.WriteMessage(6, x, Write);
    }
#endregion
}
