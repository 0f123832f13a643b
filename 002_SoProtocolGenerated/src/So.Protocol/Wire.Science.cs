/*
 * Converts the science, sector, skill, parcel, notice and services messages to and from the
 * protobuf wire format, and checks their size bounds. Each Write method emits only fields that
 * differ from their default value, so each matching Read method starts from those same defaults
 * and gets the same object back. Each reader walks the tag stream once, keeps the last value for
 * scalar fields and appends for repeated ones. Nested messages are encoded with the same Write
 * overloads and decoded from a sub-span by their own readers. The readers never call Validate, so
 * callers run the bound check themselves after decoding.
 */
using So.Contracts;

namespace So.Protocol;

/// <summary>Protobuf wire codecs + bound validation.</summary>
public static partial class Wire
{
    /// <summary>
    /// Decodes a ScienceCommand from a complete message buffer. Fields absent from the buffer keep
    /// the defaults set below: an empty Guid, code 0, empty strings, zero and false.
    /// </summary>
    public static ScienceCommand ReadScienceCommand(System.ReadOnlySpan<byte> data)
    {
        // The reader moves forward through the span, so every field must be read or skipped for
        // the loop to reach the end.
        var r = new ProtoReader(data);
        System.Guid p0 = default;
        var p1 = (ScienceCommandCode)0;
        var p2 = "";
        var p3 = 0;
        var p4 = "";
        var p5 = false;
        var p6 = false;
        var p7 = 0u;
        // TryReadTag yields the field number and wire type of the next field and returns false at
        // the end of the data. Fields may arrive in any order, and a repeated scalar field simply
        // overwrites the earlier value.
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                // The wire-type guard means a known field number with an unexpected encoding is
                // not decoded here; it drops to the default branch, and the property keeps its
                // default value.
                case 1 when wt == WireType.Len: p0 = r.ReadGuid(); break;
                // The varint is read as Int32 and then narrowed to its low byte before the enum
                // cast, so 258 arrives as code 2.
                case 2 when wt == WireType.Varint: p1 = (ScienceCommandCode)(byte)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: p2 = r.ReadString(); break;
                case 4 when wt == WireType.Varint: p3 = r.ReadInt32(); break;
                case 5 when wt == WireType.Len: p4 = r.ReadString(); break;
                case 6 when wt == WireType.Varint: p5 = r.ReadBool(); break;
                case 7 when wt == WireType.Varint: p6 = r.ReadBool(); break;
                case 8 when wt == WireType.Varint: p7 = r.ReadUInt32(); break;
                // Unknown field numbers and mismatched wire types are skipped by their encoded
                // size. This lets newer senders add fields without breaking this reader.
                default: r.Skip(wt); break;
            }
        }
        // Strings are "" rather than null after decoding, so the null guards in Validate only
        // matter for objects built in code.
        return new ScienceCommand
        {
            CommandId = p0, Kind = p1, Item = p2, Count = p3, Slot = p4, ToHold = p5, Aboard = p6, Body = p7,
        };
    }

    /// <summary>
    /// Returns the first bound that fails, or null if all pass. Length counts UTF-16 chars, so a
    /// 65-char Item yields (ScienceCommand, Item, max_length), and Slot passes only up to 8 chars.
    /// </summary>
    public static ContractViolation? Validate(ScienceCommand m)
    {
        if (m.Item is not null && m.Item.Length > 64) return new(nameof(ScienceCommand), nameof(m.Item), "max_length");
        if (m.Slot is not null && m.Slot.Length > 8) return new(nameof(ScienceCommand), nameof(m.Slot), "max_length");
        return null;
    }

    /// <summary>
    /// Serialises a ScienceStationInfo field by field. Zero, false, null and empty values are left
    /// out entirely, so the reader's defaults restore them.
    /// </summary>
    public static void Write(ProtoWriter w, ScienceStationInfo m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(2, m.BodyId);
        if (m.Owner) w.WriteBool(3, m.Owner);
        if (m.Stage != 0) w.WriteInt32(4, m.Stage);
        if (m.Building != 0) w.WriteInt32(5, m.Building);
        if (m.ReadyAtUnixSeconds != 0) w.WriteInt64(6, m.ReadyAtUnixSeconds);
        if (m.Benches != 0) w.WriteInt32(7, m.Benches);
        if (m.BenchesInUse != 0) w.WriteInt32(8, m.BenchesInUse);
        if (m.MedicalBay) w.WriteBool(9, m.MedicalBay);
        if (m.CloneBank) w.WriteBool(10, m.CloneBank);
        if (m.CloneFee != 0) w.WriteInt64(11, m.CloneFee);
        // Repeated strings go out as one tag-12 entry per element, in array order. A null array
        // and an empty array both produce no bytes and read back as an empty array.
        if (m.Buys is not null)
            foreach (var e in m.Buys) w.WriteString(12, e);
        if (m.Stock is not null)
            foreach (var e in m.Stock) w.WriteString(13, e);
        if (m.NextStage != 0) w.WriteInt32(14, m.NextStage);
        if (m.NextCredits != 0) w.WriteInt64(15, m.NextCredits);
        // The zero test also skips -0.0, which compares equal to 0. NaN is not equal to zero, so
        // it is written.
        if (m.NextDays != 0) w.WriteDouble(16, m.NextDays);
        if (!string.IsNullOrEmpty(m.Refusal)) w.WriteString(17, m.Refusal);
    }

    /// <summary>
    /// Reverse of the writer above: the field numbers and wire types must match it exactly.
    /// Anything else is skipped.
    /// </summary>
    public static ScienceStationInfo ReadScienceStationInfo(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = 0u;
        var p1 = 0u;
        var p2 = false;
        var p3 = 0;
        var p4 = 0;
        var p5 = 0L;
        var p6 = 0;
        var p7 = 0;
        var p8 = false;
        var p9 = false;
        var p10 = 0L;
        // The repeated fields collect into lists while the stream is read, because their count is
        // only known at the end.
        var p11 = new System.Collections.Generic.List<string>();
        var p12 = new System.Collections.Generic.List<string>();
        var p13 = 0;
        var p14 = 0L;
        var p15 = 0.0d;
        var p16 = "";
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Varint: p0 = r.ReadUInt32(); break;
                case 2 when wt == WireType.Varint: p1 = r.ReadUInt32(); break;
                case 3 when wt == WireType.Varint: p2 = r.ReadBool(); break;
                case 4 when wt == WireType.Varint: p3 = r.ReadInt32(); break;
                case 5 when wt == WireType.Varint: p4 = r.ReadInt32(); break;
                case 6 when wt == WireType.Varint: p5 = r.ReadInt64(); break;
                case 7 when wt == WireType.Varint: p6 = r.ReadInt32(); break;
                case 8 when wt == WireType.Varint: p7 = r.ReadInt32(); break;
                case 9 when wt == WireType.Varint: p8 = r.ReadBool(); break;
                case 10 when wt == WireType.Varint: p9 = r.ReadBool(); break;
                case 11 when wt == WireType.Varint: p10 = r.ReadInt64(); break;
                // Each tag-12 entry appends one string, so the order of Buys matches the order of
                // entries in the buffer.
                case 12 when wt == WireType.Len: p11.Add(r.ReadString()); break;
                case 13 when wt == WireType.Len: p12.Add(r.ReadString()); break;
                case 14 when wt == WireType.Varint: p13 = r.ReadInt32(); break;
                case 15 when wt == WireType.Varint: p14 = r.ReadInt64(); break;
                // Doubles use the Fixed64 wire type, which is eight little-endian bytes, not a
                // varint.
                case 16 when wt == WireType.Fixed64: p15 = r.ReadDouble(); break;
                case 17 when wt == WireType.Len: p16 = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        // ToArray means Buys and Stock are never null after decoding, even when no entries were
        // present.
        return new ScienceStationInfo
        {
            SystemId = p0, BodyId = p1, Owner = p2, Stage = p3, Building = p4, ReadyAtUnixSeconds = p5, Benches = p6,
            BenchesInUse = p7, MedicalBay = p8, CloneBank = p9, CloneFee = p10, Buys = p11.ToArray(),
            Stock = p12.ToArray(), NextStage = p13, NextCredits = p14, NextDays = p15, Refusal = p16,
        };
    }

    /// <summary>
    /// Checks, in order, at most 16 Buys entries, 64 Stock entries and 16 chars of Refusal. The
    /// lengths of the individual Buys and Stock strings are not bounded here.
    /// </summary>
    public static ContractViolation? Validate(ScienceStationInfo m)
    {
        if (m.Buys is not null && m.Buys.Length > 16) return new(nameof(ScienceStationInfo), nameof(m.Buys), "max_length");
        if (m.Stock is not null && m.Stock.Length > 64) return new(nameof(ScienceStationInfo), nameof(m.Stock), "max_length");
        if (m.Refusal is not null && m.Refusal.Length > 16) return new(nameof(ScienceStationInfo), nameof(m.Refusal), "max_length");
        return null;
    }

    /// <summary>
    /// Serialises a ScienceView. The repeated and single nested messages are written through
    /// WriteMessage, which encodes them with the Write overloads for their own types.
    /// </summary>
    public static void Write(ProtoWriter w, ScienceView m)
    {
        if (m.BenchHere) w.WriteBool(1, m.BenchHere);
        if (!string.IsNullOrEmpty(m.ScienceKind)) w.WriteString(2, m.ScienceKind);
        if (m.TakesLiving) w.WriteBool(3, m.TakesLiving);
        // The static lambda adapts the Write overload to the callback WriteMessage expects. Each
        // bench becomes its own tag-4 entry.
        if (m.Benches is not null)
            foreach (var e in m.Benches) w.WriteMessage(4, e, static (ProtoWriter s, BenchJobInfo x) => Write(s, x));
        if (m.Catalogue is not null)
            foreach (var e in m.Catalogue) w.WriteString(5, e);
        if (m.Sampled is not null)
            foreach (var e in m.Sampled) w.WriteString(6, e);
        if (m.FieldLab != 0) w.WriteInt32(7, m.FieldLab);
        if (m.FieldLabSlots != 0) w.WriteInt32(8, m.FieldLabSlots);
        if (m.ColdTonnes != 0) w.WriteDouble(9, m.ColdTonnes);
        if (m.CaseSlots != 0) w.WriteInt32(10, m.CaseSlots);
        if (m.ServerTimeMs != 0) w.WriteInt64(11, m.ServerTimeMs);
        if (m.Samples is not null)
            foreach (var e in m.Samples) w.WriteMessage(12, e, static (ProtoWriter s, SampleLotInfo x) => Write(s, x));
        if (m.RentPerHour != 0) w.WriteDouble(13, m.RentPerHour);
        // When Station or Living is null nothing is written for it. ReadScienceView then throws,
        // so a view sent this way cannot be decoded.
        if (m.Station is not null) w.WriteMessage(14, m.Station, static (ProtoWriter s, ScienceStationInfo x) => Write(s, x));
        if (m.Living is not null) w.WriteMessage(15, m.Living, static (ProtoWriter s, LivingHullInfo x) => Write(s, x));
        if (m.Contamination is not null)
            foreach (var e in m.Contamination) w.WriteString(16, e);
        if (m.PurgeEndsMs != 0) w.WriteInt64(17, m.PurgeEndsMs);
        if (m.SpecimenPlaces != 0) w.WriteInt32(18, m.SpecimenPlaces);
        if (m.Canisters is not null)
            foreach (var e in m.Canisters) w.WriteString(19, e);
    }

    /// <summary>
    /// Decodes a ScienceView, reading nested messages through the readers of their own types.
    /// Station and Living must both appear in the buffer, or decoding fails.
    /// </summary>
    public static ScienceView ReadScienceView(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = false;
        var p1 = "";
        var p2 = false;
        var p3 = new System.Collections.Generic.List<BenchJobInfo>();
        var p4 = new System.Collections.Generic.List<string>();
        var p5 = new System.Collections.Generic.List<string>();
        var p6 = 0;
        var p7 = 0;
        var p8 = 0.0d;
        var p9 = 0;
        var p10 = 0L;
        var p11 = new System.Collections.Generic.List<SampleLotInfo>();
        var p12 = 0.0d;
        // Nullable locals record whether the two required sub-messages were seen at all, which a
        // default instance could not show.
        ScienceStationInfo? p13 = null;
        LivingHullInfo? p14 = null;
        var p15 = new System.Collections.Generic.List<string>();
        var p16 = 0L;
        var p17 = 0;
        var p18 = new System.Collections.Generic.List<string>();
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Varint: p0 = r.ReadBool(); break;
                case 2 when wt == WireType.Len: p1 = r.ReadString(); break;
                case 3 when wt == WireType.Varint: p2 = r.ReadBool(); break;
                // ReadBytesSpan returns the length-prefixed bytes of one embedded message, which
                // the nested reader decodes on its own. Each occurrence adds one bench.
                case 4 when wt == WireType.Len: p3.Add(ReadBenchJobInfo(r.ReadBytesSpan())); break;
                case 5 when wt == WireType.Len: p4.Add(r.ReadString()); break;
                case 6 when wt == WireType.Len: p5.Add(r.ReadString()); break;
                case 7 when wt == WireType.Varint: p6 = r.ReadInt32(); break;
                case 8 when wt == WireType.Varint: p7 = r.ReadInt32(); break;
                case 9 when wt == WireType.Fixed64: p8 = r.ReadDouble(); break;
                case 10 when wt == WireType.Varint: p9 = r.ReadInt32(); break;
                case 11 when wt == WireType.Varint: p10 = r.ReadInt64(); break;
                case 12 when wt == WireType.Len: p11.Add(ReadSampleLotInfo(r.ReadBytesSpan())); break;
                case 13 when wt == WireType.Fixed64: p12 = r.ReadDouble(); break;
                // If field 14 appears twice, the second decoded station replaces the first
                // outright; the two are not merged.
                case 14 when wt == WireType.Len: p13 = ReadScienceStationInfo(r.ReadBytesSpan()); break;
                case 15 when wt == WireType.Len: p14 = ReadLivingHullInfo(r.ReadBytesSpan()); break;
                case 16 when wt == WireType.Len: p15.Add(r.ReadString()); break;
                case 17 when wt == WireType.Varint: p16 = r.ReadInt64(); break;
                case 18 when wt == WireType.Varint: p17 = r.ReadInt32(); break;
                case 19 when wt == WireType.Len: p18.Add(r.ReadString()); break;
                default: r.Skip(wt); break;
            }
        }
        // The throw expressions enforce the required sub-messages once the loop has ended, so
        // their position in the stream does not matter.
        return new ScienceView
        {
            BenchHere = p0, ScienceKind = p1, TakesLiving = p2, Benches = p3.ToArray(), Catalogue = p4.ToArray(),
            Sampled = p5.ToArray(), FieldLab = p6, FieldLabSlots = p7, ColdTonnes = p8, CaseSlots = p9, ServerTimeMs = p10,
            Samples = p11.ToArray(), RentPerHour = p12, Station = p13 ?? throw new ProtocolException("ScienceView.Station is required."), Living = p14 ?? throw new ProtocolException("ScienceView.Living is required."),
            Contamination = p15.ToArray(), PurgeEndsMs = p16, SpecimenPlaces = p17, Canisters = p18.ToArray(),
        };
    }

    /// <summary>
    /// Checks this message's own limits first, in the order written, then validates Station,
    /// Living, each bench and each sample in turn. The first failure found is returned and the rest
    /// are not checked. For example, five benches give (ScienceView, Benches, max_length) before
    /// any nested check runs.
    /// </summary>
    public static ContractViolation? Validate(ScienceView m)
    {
        if (m.ScienceKind is not null && m.ScienceKind.Length > 16) return new(nameof(ScienceView), nameof(m.ScienceKind), "max_length");
        if (m.Benches is not null && m.Benches.Length > 4) return new(nameof(ScienceView), nameof(m.Benches), "max_length");
        if (m.Catalogue is not null && m.Catalogue.Length > 256) return new(nameof(ScienceView), nameof(m.Catalogue), "max_length");
        if (m.Sampled is not null && m.Sampled.Length > 256) return new(nameof(ScienceView), nameof(m.Sampled), "max_length");
        if (m.Samples is not null && m.Samples.Length > 64) return new(nameof(ScienceView), nameof(m.Samples), "max_length");
        if (m.Contamination is not null && m.Contamination.Length > 8) return new(nameof(ScienceView), nameof(m.Contamination), "max_length");
        if (m.Canisters is not null && m.Canisters.Length > 8) return new(nameof(ScienceView), nameof(m.Canisters), "max_length");
        // A nested violation is returned as it stands, so it names the inner message type rather
        // than ScienceView.
        if (m.Station is not null) { var inner = Validate(m.Station); if (inner is not null) return inner; }
        if (m.Living is not null) { var inner = Validate(m.Living); if (inner is not null) return inner; }
        if (m.Benches is not null) foreach (var item in m.Benches) { var inner = Validate(item); if (inner is not null) return inner; }
        if (m.Samples is not null) foreach (var item in m.Samples) { var inner = Validate(item); if (inner is not null) return inner; }
        return null;
    }

    /// <summary>
    /// Each zone value is written as a separate tag-1 Fixed64 entry, not as one packed block.
    /// </summary>
    public static void Write(ProtoWriter w, SectorDarkness m)
    {
        if (m.Zones is not null)
            foreach (var e in m.Zones) w.WriteDouble(1, e);
    }

    public static SectorDarkness ReadSectorDarkness(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = new System.Collections.Generic.List<double>();
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                // Only unpacked Fixed64 entries are decoded. A packed Len block for field 1 goes
                // to Skip, so Zones reads back empty.
                case 1 when wt == WireType.Fixed64: p0.Add(r.ReadDouble()); break;
                default: r.Skip(wt); break;
            }
        }
        return new SectorDarkness
        {
            Zones = p0.ToArray(),
        };
    }

    public static ContractViolation? Validate(SectorDarkness m)
    {
        // At most 96 zones are allowed; the values themselves are not range-checked.
        if (m.Zones is not null && m.Zones.Length > 96) return new(nameof(SectorDarkness), nameof(m.Zones), "max_length");
        return null;
    }

    /// <summary>
    /// Serialises a SectorInfo, with each body written as a separate embedded tag-2 message.
    /// </summary>
    public static void Write(ProtoWriter w, SectorInfo m)
    {
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(1, m.Name);
        if (m.Bodies is not null)
            foreach (var e in m.Bodies) w.WriteMessage(2, e, static (ProtoWriter s, BodyInfo x) => Write(s, x));
        if (m.SystemId != 0) w.WriteUInt32(3, m.SystemId);
        if (m.Security != 0) w.WriteDouble(4, m.Security);
        if (!string.IsNullOrEmpty(m.Faction)) w.WriteString(5, m.Faction);
    }

    public static SectorInfo ReadSectorInfo(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = "";
        var p1 = new System.Collections.Generic.List<BodyInfo>();
        var p2 = 0u;
        var p3 = 0.0d;
        var p4 = "";
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len: p0 = r.ReadString(); break;
                // Bodies keep the order in which their entries appear in the buffer.
                case 2 when wt == WireType.Len: p1.Add(ReadBodyInfo(r.ReadBytesSpan())); break;
                case 3 when wt == WireType.Varint: p2 = r.ReadUInt32(); break;
                case 4 when wt == WireType.Fixed64: p3 = r.ReadDouble(); break;
                case 5 when wt == WireType.Len: p4 = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new SectorInfo
        {
            Name = p0, Bodies = p1.ToArray(), SystemId = p2, Security = p3, Faction = p4,
        };
    }

    /// <summary>
    /// Checks the Name, Bodies count and Faction limits first, then validates each body in array
    /// order. It stops at the first violation.
    /// </summary>
    public static ContractViolation? Validate(SectorInfo m)
    {
        if (m.Name is not null && m.Name.Length > 64) return new(nameof(SectorInfo), nameof(m.Name), "max_length");
        if (m.Bodies is not null && m.Bodies.Length > 256) return new(nameof(SectorInfo), nameof(m.Bodies), "max_length");
        if (m.Faction is not null && m.Faction.Length > 64) return new(nameof(SectorInfo), nameof(m.Faction), "max_length");
        if (m.Bodies is not null) foreach (var item in m.Bodies) { var inner = Validate(item); if (inner is not null) return inner; }
        return null;
    }

    /// <summary>
    /// Classes and ClassCounts, and likewise Neighbours and NeighbourCounts, go out as separate
    /// repeated fields. Any pairing by index relies on the element order, which both this writer
    /// and the reader keep.
    /// </summary>
    public static void Write(ProtoWriter w, SectorPicture m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (m.Ships != 0) w.WriteInt32(2, m.Ships);
        if (m.Classes is not null)
            foreach (var e in m.Classes) w.WriteString(3, e);
        if (m.ClassCounts is not null)
            foreach (var e in m.ClassCounts) w.WriteUInt32(4, e);
        if (m.Neighbours is not null)
            foreach (var e in m.Neighbours) w.WriteUInt32(5, e);
        if (m.NeighbourCounts is not null)
            foreach (var e in m.NeighbourCounts) w.WriteUInt32(6, e);
    }

    public static SectorPicture ReadSectorPicture(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = 0u;
        var p1 = 0;
        var p2 = new System.Collections.Generic.List<string>();
        var p3 = new System.Collections.Generic.List<uint>();
        var p4 = new System.Collections.Generic.List<uint>();
        var p5 = new System.Collections.Generic.List<uint>();
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Varint: p0 = r.ReadUInt32(); break;
                case 2 when wt == WireType.Varint: p1 = r.ReadInt32(); break;
                case 3 when wt == WireType.Len: p2.Add(r.ReadString()); break;
                // Count values are unpacked varints, one entry per element; a packed Len form for
                // fields 4 to 6 would be skipped.
                case 4 when wt == WireType.Varint: p3.Add(r.ReadUInt32()); break;
                case 5 when wt == WireType.Varint: p4.Add(r.ReadUInt32()); break;
                case 6 when wt == WireType.Varint: p5.Add(r.ReadUInt32()); break;
                default: r.Skip(wt); break;
            }
        }
        return new SectorPicture
        {
            SystemId = p0, Ships = p1, Classes = p2.ToArray(), ClassCounts = p3.ToArray(), Neighbours = p4.ToArray(),
            NeighbourCounts = p5.ToArray(),
        };
    }

    /// <summary>
    /// The paired arrays share a limit, 32 for classes and 16 for neighbours, but each array is
    /// checked on its own.
    /// </summary>
    public static ContractViolation? Validate(SectorPicture m)
    {
        if (m.Classes is not null && m.Classes.Length > 32) return new(nameof(SectorPicture), nameof(m.Classes), "max_length");
        if (m.ClassCounts is not null && m.ClassCounts.Length > 32) return new(nameof(SectorPicture), nameof(m.ClassCounts), "max_length");
        if (m.Neighbours is not null && m.Neighbours.Length > 16) return new(nameof(SectorPicture), nameof(m.Neighbours), "max_length");
        if (m.NeighbourCounts is not null && m.NeighbourCounts.Length > 16) return new(nameof(SectorPicture), nameof(m.NeighbourCounts), "max_length");
        return null;
    }

    public static void Write(ProtoWriter w, SelectSkill m)
    {
        // An empty Guid is not written, and the reader then leaves CommandId as default(Guid), so
        // it comes back empty.
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.Skill)) w.WriteString(2, m.Skill);
    }

    /// <summary>
    /// Decodes a SelectSkill, with both fields sent as length-delimited entries.
    /// </summary>
    public static SelectSkill ReadSelectSkill(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = default(System.Guid);
        var p1 = "";
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len: p0 = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: p1 = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new SelectSkill
        {
            CommandId = p0, Skill = p1,
        };
    }

    public static ContractViolation? Validate(SelectSkill m)
    {
        // The skill name may be up to 64 chars.
        if (m.Skill is not null && m.Skill.Length > 64) return new(nameof(SelectSkill), nameof(m.Skill), "max_length");
        return null;
    }

    public static void Write(ProtoWriter w, SendParcel m)
    {
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.ToPilot)) w.WriteString(2, m.ToPilot);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(3, m.Item);
        // Quantity is a double sent as Fixed64, while Money and Cod are 64-bit varints.
        if (m.Quantity != 0) w.WriteDouble(4, m.Quantity);
        if (m.Money != 0) w.WriteInt64(5, m.Money);
        if (m.Cod != 0) w.WriteInt64(6, m.Cod);
    }

    public static SendParcel ReadSendParcel(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = default(System.Guid);
        var p1 = "";
        var p2 = "";
        var p3 = 0.0d;
        var p4 = 0L;
        var p5 = 0L;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len: p0 = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: p1 = r.ReadString(); break;
                case 3 when wt == WireType.Len: p2 = r.ReadString(); break;
                case 4 when wt == WireType.Fixed64: p3 = r.ReadDouble(); break;
                case 5 when wt == WireType.Varint: p4 = r.ReadInt64(); break;
                case 6 when wt == WireType.Varint: p5 = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new SendParcel
        {
            CommandId = p0, ToPilot = p1, Item = p2, Quantity = p3, Money = p4, Cod = p5,
        };
    }

    /// <summary>
    /// Checks ToPilot and then Item, each at most 64 chars. Quantity, Money and Cod have no bounds
    /// here.
    /// </summary>
    public static ContractViolation? Validate(SendParcel m)
    {
        if (m.ToPilot is not null && m.ToPilot.Length > 64) return new(nameof(SendParcel), nameof(m.ToPilot), "max_length");
        if (m.Item is not null && m.Item.Length > 64) return new(nameof(SendParcel), nameof(m.Item), "max_length");
        return null;
    }

    public static void Write(ProtoWriter w, ServerNotice m)
    {
        // The enum is written as its full int value; the reader narrows it back through a byte.
        if (m.Kind != (ServerNoticeCode)0) w.WriteInt32(1, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Text)) w.WriteString(2, m.Text);
        if (m.ServerTick != 0) w.WriteInt64(3, m.ServerTick);
    }

    public static ServerNotice ReadServerNotice(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = (ServerNoticeCode)0;
        var p1 = "";
        var p2 = 0L;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                // Same byte narrowing as for ScienceCommandCode: only the low eight bits of the
                // varint select the code.
                case 1 when wt == WireType.Varint: p0 = (ServerNoticeCode)(byte)r.ReadInt32(); break;
                case 2 when wt == WireType.Len: p1 = r.ReadString(); break;
                case 3 when wt == WireType.Varint: p2 = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new ServerNotice
        {
            Kind = p0, Text = p1, ServerTick = p2,
        };
    }

    /// <summary>
    /// Notice text may be up to 200 chars, the largest string limit in this set.
    /// </summary>
    public static ContractViolation? Validate(ServerNotice m)
    {
        if (m.Text is not null && m.Text.Length > 200) return new(nameof(ServerNotice), nameof(m.Text), "max_length");
        return null;
    }

    public static void Write(ProtoWriter w, ServicesQuery m)
    {
        // A ServicesQuery has only a command id, so an empty Guid gives an empty message body.
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
    }

    public static ServicesQuery ReadServicesQuery(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var p0 = default(System.Guid);
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len: p0 = r.ReadGuid(); break;
                default: r.Skip(wt); break;
            }
        }
        return new ServicesQuery
        {
            CommandId = p0,
        };
    }

    /// <summary>
    /// ServicesQuery has no bounded fields, so it always passes.
    /// </summary>
    public static ContractViolation? Validate(ServicesQuery m)
    {
        return null;
    }
}
