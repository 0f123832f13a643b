/*
 * Encodes, decodes and length-checks a set of crafting and crew messages in a protobuf-style
 * binary format, as overloads on one static partial class. For each message, Write emits only the
 * fields that differ from their default. Read walks the tags of a byte span and rebuilds the
 * message. Validate returns the first exceeded length limit, or null. Nested messages are written
 * through ProtoWriter.WriteMessage and decoded by passing their length-delimited sub-span to the
 * matching Read method, so Write and Read for a type must agree on field numbers and wire types.
 * No state is shared between calls, and each Read creates its own ProtoReader.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;
public static partial class Wire
{

    // Checks the length limits of a CraftingView and of its nested messages.
    public static ContractViolation? Validate(CraftingView m)
    {
        // Checks run top to bottom and the first hit is returned, so a message with several
        // oversized fields reports only the earliest one. The property pattern never matches null,
        // so a null field passes every limit.
        if (m.Facilities is { Length: > 8 }) { return new ContractViolation(nameof(CraftingView), "Facilities", "max_length"); }
        if (m.Known is { Length: > 256 }) { return new ContractViolation(nameof(CraftingView), "Known", "max_length"); }
        if (m.ResearchDone is { Length: > 128 }) { return new ContractViolation(nameof(CraftingView), "ResearchDone", "max_length"); }
        // Jobs has the tightest cap, two entries. A three-element Jobs fails here before any of
        // its elements is inspected.
        if (m.Jobs is { Length: > 2 }) { return new ContractViolation(nameof(CraftingView), "Jobs", "max_length"); }
        if (m.Storage is { Length: > 128 }) { return new ContractViolation(nameof(CraftingView), "Storage", "max_length"); }
        if (m.Hold is { Length: > 128 }) { return new ContractViolation(nameof(CraftingView), "Hold", "max_length"); }
        if (m.OwnLabs is { Length: > 16 }) { return new ContractViolation(nameof(CraftingView), "OwnLabs", "max_length"); }
        if (m.Rumours is { Length: > 128 }) { return new ContractViolation(nameof(CraftingView), "Rumours", "max_length"); }
        // All own-length checks finish before any element check starts. An oversized list is
        // therefore reported ahead of a bad element in a shorter list listed earlier.
        if (m.RefineOrder is { Length: > 32 }) { return new ContractViolation(nameof(CraftingView), "RefineOrder", "max_length"); }
        // Overload resolution picks the Validate that matches each element's type. The loop
        // returns the first element violation it meets, so later elements and later lists are not
        // examined.
        if (m.Jobs is not null) { foreach (var x in m.Jobs) { var v = Validate(x); if (v is not null) { return v; } } }
        if (m.Storage is not null) { foreach (var x in m.Storage) { var v = Validate(x); if (v is not null) { return v; } } }
        if (m.Hold is not null) { foreach (var x in m.Hold) { var v = Validate(x); if (v is not null) { return v; } } }
        if (m.OwnLabs is not null) { foreach (var x in m.OwnLabs) { var v = Validate(x); if (v is not null) { return v; } } }
        // Facilities, Known, ResearchDone, Rumours and RefineOrder get only the count checks
        // above. Reaching this point means every check passed.
        return null;
    }


    // Exact binary CraftJob layout:
    //   field 1 bool tag 8 wire 0
    //   field 2 string tag 18 wire 2
    //   field 3 int32 tag 24 wire 0
    //   field 4 uint32 tag 32 wire 0
    //   field 5 uint32 tag 40 wire 0
    //   field 6 int64 tag 48 wire 0
    //   field 7 int64 tag 56 wire 0
    //   field 8 int32 tag 64 wire 0
    //   field 9 bool tag 72 wire 0
    //   field 10 int64 tag 80 wire 0
    public static void Write(ProtoWriter w, CraftJob m)
    {
        // Each tag is the field number shifted left three bits, ORed with the wire type. For
        // example, field 6 int64 gives 6 << 3 | 0 = 48, and field 2 string gives 2 << 3 | 2 = 18.
        // Fields equal to their default (false, zero, null or empty string) are not written, so an
        // all-default CraftJob encodes to zero bytes.
        if (m.Research) { w.WriteBool(1, m.Research); }
        // IsNullOrEmpty treats null and "" alike, so both are omitted, and after a round trip Job
        // is "" in either case.
        if (!string.IsNullOrEmpty(m.Job)) { w.WriteString(2, m.Job); }
        if (m.Runs != 0) { w.WriteInt32(3, m.Runs); }
        if (m.SystemId != 0) { w.WriteUInt32(4, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(5, m.BodyId); }
        if (m.StartedAtMs != 0L) { w.WriteInt64(6, m.StartedAtMs); }
        if (m.FinishesAtMs != 0L) { w.WriteInt64(7, m.FinishesAtMs); }
        if (m.Labs != 0) { w.WriteInt32(8, m.Labs); }
        if (m.OwnLab) { w.WriteBool(9, m.OwnLab); }
        // Credits of zero is omitted and reads back as zero, so a job that costs nothing and one
        // whose cost was never set look the same on the wire.
        if (m.Credits != 0L) { w.WriteInt64(10, m.Credits); }
    }
    /// <summary>
    /// Expects a span holding exactly one CraftJob's bytes, such as the payload a parent passes
    /// after its length prefix. Reading stops at the end of that span.
    /// </summary>
    public static CraftJob ReadCraftJob(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Each local starts at the value that Write omits. An absent field therefore decodes back
        // to the same value that caused it to be skipped.
        var v1 = false;
        var v2 = "";
        var v3 = 0;
        uint v4 = 0;
        uint v5 = 0;
        long v6 = 0L;
        long v7 = 0L;
        int v8 = 0;
        var v9 = false;
        long v10 = 0L;
        // Loops until TryReadTag reports no further tag. Fields may arrive in any order. If a
        // scalar field appears twice, the later value overwrites the earlier one, so the last
        // occurrence wins.
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    // A field whose wire type does not match the expected one is skipped rather
                    // than misread. For example, field 1 sent as Len is passed over, and Research
                    // stays false or keeps an earlier value.
                    if (wt == WireType.Varint) { v1 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                case 2:
                    // Only a Len-typed field 2 is read as the job string, and any other wire type
                    // for it is skipped.
                    if (wt == WireType.Len) { v2 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 3:
                    if (wt == WireType.Varint) { v3 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 4:
                    if (wt == WireType.Varint) { v4 = r.ReadUInt32(); break; }
                    r.Skip(wt); break;
                case 5:
                    if (wt == WireType.Varint) { v5 = r.ReadUInt32(); break; }
                    r.Skip(wt); break;
                case 6:
                    if (wt == WireType.Varint) { v6 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 7:
                    if (wt == WireType.Varint) { v7 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 8:
                    if (wt == WireType.Varint) { v8 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 9:
                    if (wt == WireType.Varint) { v9 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                case 10:
                    if (wt == WireType.Varint) { v10 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                // Unknown field numbers are skipped by their wire type. Data that carries extra
                // fields still decodes, and those fields are dropped.
                default: r.Skip(wt); break;
            }
        }

        // Read does not call Validate. A Job longer than 64 characters decodes without complaint
        // and is rejected only if the caller validates the result.
        return new CraftJob
        {
            Research = v1,
            Job = v2,
            Runs = v3,
            SystemId = v4,
            BodyId = v5,
            StartedAtMs = v6,
            FinishesAtMs = v7,
            Labs = v8,
            OwnLab = v9,
            Credits = v10,
        };
    }
    public static ContractViolation? Validate(CraftJob m)
    {
        // Length counts UTF-16 code units, not encoded bytes, so the 64 limit applies to
        // characters as .NET stores them. A null Job passes.
        if (m.Job is { Length: > 64 }) { return new ContractViolation(nameof(CraftJob), "Job", "max_length"); }
        return null;
    }


    // Exact binary CraftShips layout:
    //   field 1 List<Entries> tag 10 wire 2
    //   field 2 List<Removed> tag 16 wire 0
    //   field 3 bool tag 24 wire 0
    public static void Write(ProtoWriter w, CraftShips m)
    {
        // Each entry goes out as its own field-1 record (tag 1 << 3 | 2 = 10) through
        // WriteMessage. The static lambda receives the writer and entry as arguments instead of
        // capturing them. A null or empty Entries writes nothing, so the reader cannot tell the
        // two apart.
        if (m.Entries is not null) { foreach (var x in m.Entries) { w.WriteMessage(1, x, static (ProtoWriter s, CraftEntry x) => Write(s, x)); } }
        // Each removed id becomes a separate field-2 varint (tag 16), one tag per value. Unlike
        // scalar fields, elements have no default check, so an id of 0 is still written.
        if (m.Removed is not null) { foreach (var x in m.Removed) { w.WriteUInt32(2, x); } }
        // Full is written only when true, and absence reads back as false.
        if (m.Full) { w.WriteBool(3, m.Full); }
    }
    public static CraftShips ReadCraftShips(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // The lists gather repeated records in arrival order and are turned into arrays at the
        // end. Absent repeated fields therefore decode to empty arrays, never null.
        var v1 = new List<CraftEntry>();
        var v2 = new List<uint>();
        var v3 = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    // ReadBytesSpan yields the payload of one length-delimited entry, and
                    // ReadCraftEntry parses it as a standalone message. Field numbers inside that
                    // payload are scoped to the entry. Each record appends, so three field-1
                    // records produce a three-element Entries in wire order.
                    if (wt == WireType.Len) { v1.Add(ReadCraftEntry(r.ReadBytesSpan())); break; }
                    r.Skip(wt); break;
                case 2:
                    // Each Varint-typed field-2 record adds one id. A field-2 record with any
                    // other wire type is skipped whole and adds nothing.
                    if (wt == WireType.Varint) { v2.Add(r.ReadUInt32()); break; }
                    r.Skip(wt); break;
                case 3:
                    if (wt == WireType.Varint) { v3 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                default: r.Skip(wt); break;
            }
        }

        // ToArray copies the gathered items into fresh arrays. The returned CraftShips holds no
        // reference to the lists used during parsing.
        return new CraftShips
        {
            Entries = v1.ToArray(),
            Removed = v2.ToArray(),
            Full = v3,
        };
    }
    public static ContractViolation? Validate(CraftShips m)
    {
        // Both lists share a cap of 4096. Removed holds plain numbers and has no per-element
        // check.
        if (m.Entries is { Length: > 4096 }) { return new ContractViolation(nameof(CraftShips), "Entries", "max_length"); }
        if (m.Removed is { Length: > 4096 }) { return new ContractViolation(nameof(CraftShips), "Removed", "max_length"); }
        // Entries elements are validated only after both counts pass. The first element violation
        // is returned as is, naming the element's type rather than CraftShips.
        if (m.Entries is not null) { foreach (var x in m.Entries) { var v = Validate(x); if (v is not null) { return v; } } }
        return null;
    }


    // Exact binary CrewCandidateInfo layout:
    //   field 1 string tag 10 wire 2
    //   field 2 string tag 18 wire 2
    //   field 3 string tag 26 wire 2
    //   field 4 string tag 34 wire 2
    //   field 5 string tag 42 wire 2
    //   field 6 int32 tag 48 wire 0
    //   field 7 int64 tag 56 wire 0
    //   field 8 string tag 66 wire 2
    //   field 9 string tag 74 wire 2
    //   field 10 int64 tag 80 wire 0
    public static void Write(ProtoWriter w, CrewCandidateInfo m)
    {
        // Seven string fields and three numeric fields are written in ascending field order. The
        // reader accepts them in any order, so this order matters only for the exact bytes
        // produced.
        if (!string.IsNullOrEmpty(m.Key)) { w.WriteString(1, m.Key); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(2, m.Name); }
        if (!string.IsNullOrEmpty(m.Portrait)) { w.WriteString(3, m.Portrait); }
        if (!string.IsNullOrEmpty(m.Role)) { w.WriteString(4, m.Role); }
        if (!string.IsNullOrEmpty(m.People)) { w.WriteString(5, m.People); }
        if (m.Level != 0) { w.WriteInt32(6, m.Level); }
        if (m.Fee != 0L) { w.WriteInt64(7, m.Fee); }
        if (!string.IsNullOrEmpty(m.Quirk)) { w.WriteString(8, m.Quirk); }
        if (!string.IsNullOrEmpty(m.Source)) { w.WriteString(9, m.Source); }
        // An ExpiresUnixSeconds of zero is omitted. A candidate with no expiry set and one
        // expiring at Unix second 0 therefore encode identically.
        if (m.ExpiresUnixSeconds != 0L) { w.WriteInt64(10, m.ExpiresUnixSeconds); }
    }
    /// <summary>
    /// Mirrors the Write above field for field: strings need Len, numbers need Varint, and
    /// mismatches and unknown fields are skipped.
    /// </summary>
    public static CrewCandidateInfo ReadCrewCandidateInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v1 = "";
        var v2 = "";
        var v3 = "";
        var v4 = "";
        var v5 = "";
        var v6 = 0;
        long v7 = 0L;
        var v8 = "";
        var v9 = "";
        long v10 = 0L;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { v1 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 2:
                    if (wt == WireType.Len) { v2 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 3:
                    if (wt == WireType.Len) { v3 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 4:
                    if (wt == WireType.Len) { v4 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 5:
                    if (wt == WireType.Len) { v5 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 6:
                    if (wt == WireType.Varint) { v6 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 7:
                    if (wt == WireType.Varint) { v7 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 8:
                    if (wt == WireType.Len) { v8 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 9:
                    if (wt == WireType.Len) { v9 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 10:
                    if (wt == WireType.Varint) { v10 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                default: r.Skip(wt); break;
            }
        }

        // Absent strings come back as "", never null, because every string local starts at "".
        return new CrewCandidateInfo
        {
            Key = v1,
            Name = v2,
            Portrait = v3,
            Role = v4,
            People = v5,
            Level = v6,
            Fee = v7,
            Quirk = v8,
            Source = v9,
            ExpiresUnixSeconds = v10,
        };
    }
    public static ContractViolation? Validate(CrewCandidateInfo m)
    {
        // Limits differ by field: 48 for Key, Name and Portrait, 16 for Role and People, 12 for
        // Source and 8 for Quirk. A 10-character value fails as Quirk but passes as Source. Checks
        // stop at the first failure, so Quirk is reported before Source.
        if (m.Key is { Length: > 48 }) { return new ContractViolation(nameof(CrewCandidateInfo), "Key", "max_length"); }
        if (m.Name is { Length: > 48 }) { return new ContractViolation(nameof(CrewCandidateInfo), "Name", "max_length"); }
        if (m.Portrait is { Length: > 48 }) { return new ContractViolation(nameof(CrewCandidateInfo), "Portrait", "max_length"); }
        if (m.Role is { Length: > 16 }) { return new ContractViolation(nameof(CrewCandidateInfo), "Role", "max_length"); }
        if (m.People is { Length: > 16 }) { return new ContractViolation(nameof(CrewCandidateInfo), "People", "max_length"); }
        if (m.Quirk is { Length: > 8 }) { return new ContractViolation(nameof(CrewCandidateInfo), "Quirk", "max_length"); }
        if (m.Source is { Length: > 12 }) { return new ContractViolation(nameof(CrewCandidateInfo), "Source", "max_length"); }
        return null;
    }


    // Exact binary CrewCommand layout:
    //   field 1 Guid tag 10 wire 2
    //   field 2 CrewCommandCode tag 16 wire 0
    //   field 3 string tag 26 wire 2
    //   field 4 string tag 34 wire 2
    //   field 5 bool tag 40 wire 0
    public static void Write(ProtoWriter w, CrewCommand m)
    {
        // Guid.Empty counts as absent. A command built without an id writes no field 1 and reads
        // back with CommandId equal to Guid.Empty. The tag 10 marks the Guid as a length-delimited
        // value.
        if (m.CommandId != Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        // Compared with default, the enum member whose numeric value is 0 is never written. Any
        // other member is sent as its int value in field 2 (tag 16).
        if (m.Kind != default) { w.WriteInt32(2, (int)m.Kind); }
        if (!string.IsNullOrEmpty(m.Key)) { w.WriteString(3, m.Key); }
        if (!string.IsNullOrEmpty(m.Role)) { w.WriteString(4, m.Role); }
        if (m.Flag) { w.WriteBool(5, m.Flag); }
    }
    public static CrewCommand ReadCrewCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // default(Guid) equals Guid.Empty, which matches what Write omits.
        var v1 = default(Guid);
        var v2 = default(CrewCommandCode);
        var v3 = "";
        var v4 = "";
        var v5 = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    // The Guid is read only from a Len-typed field 1, and any other wire type
                    // leaves CommandId at Guid.Empty.
                    if (wt == WireType.Len) { v1 = r.ReadGuid(); break; }
                    r.Skip(wt); break;
                case 2:
                    // The varint is cast straight to CrewCommandCode with no range check. A number
                    // with no named member still yields an enum value holding that number, so code
                    // switching on Kind needs a default branch.
                    if (wt == WireType.Varint) { v2 = (CrewCommandCode)r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 3:
                    if (wt == WireType.Len) { v3 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 4:
                    if (wt == WireType.Len) { v4 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 5:
                    if (wt == WireType.Varint) { v5 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                default: r.Skip(wt); break;
            }
        }

        return new CrewCommand
        {
            CommandId = v1,
            Kind = v2,
            Key = v3,
            Role = v4,
            Flag = v5,
        };
    }
    public static ContractViolation? Validate(CrewCommand m)
    {
        // These limits match the Key and Role limits in CrewCandidateInfo and CrewMemberInfo (48
        // and 16). CommandId, Kind and Flag are not checked.
        if (m.Key is { Length: > 48 }) { return new ContractViolation(nameof(CrewCommand), "Key", "max_length"); }
        if (m.Role is { Length: > 16 }) { return new ContractViolation(nameof(CrewCommand), "Role", "max_length"); }
        return null;
    }


    // Exact binary CrewMemberInfo layout:
    //   field 1 string tag 10 wire 2
    //   field 2 string tag 18 wire 2
    //   field 3 string tag 26 wire 2
    //   field 4 string tag 34 wire 2
    //   field 5 string tag 42 wire 2
    //   field 6 string tag 50 wire 2
    //   field 7 int32 tag 56 wire 0
    //   field 8 double tag 65 wire 1
    //   field 9 double tag 73 wire 1
    //   field 10 string tag 82 wire 2
    //   field 11 int64 tag 88 wire 0
    //   field 12 int64 tag 96 wire 0
    //   field 13 uint32 tag 104 wire 0
    //   field 14 uint32 tag 112 wire 0
    //   field 15 int32 tag 120 wire 0
    //   field 16 int32 tag 128 wire 0
    //   field 17 int64 tag 136 wire 0
    //   field 18 List<Service> tag 146 wire 2
    //   field 19 int64 tag 152 wire 0
    //   field 20 int32 tag 160 wire 0
    //   field 21 string tag 170 wire 2
    //   field 22 string tag 178 wire 2
    //   field 23 bool tag 184 wire 0
    //   field 24 string tag 194 wire 2
    //   field 25 int64 tag 200 wire 0
    //   field 26 uint32 tag 208 wire 0
    //   field 27 string tag 218 wire 2
    //   field 28 bool tag 224 wire 0
    public static void Write(ProtoWriter w, CrewMemberInfo m)
    {
        // CrewMemberInfo carries 28 fields. Fields 16 and above have tags of 128 or more (16 << 3
        // = 128), which take two bytes under protobuf varint encoding, while tags up to 120 take
        // one.
        if (!string.IsNullOrEmpty(m.Key)) { w.WriteString(1, m.Key); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(2, m.Name); }
        if (!string.IsNullOrEmpty(m.Portrait)) { w.WriteString(3, m.Portrait); }
        if (!string.IsNullOrEmpty(m.Role)) { w.WriteString(4, m.Role); }
        if (!string.IsNullOrEmpty(m.Second)) { w.WriteString(5, m.Second); }
        if (!string.IsNullOrEmpty(m.People)) { w.WriteString(6, m.People); }
        if (m.Level != 0) { w.WriteInt32(7, m.Level); }
        // Xp and XpNext use Fixed64 (wire type 1, tag 8 << 3 | 1 = 65), eight bytes each. Because
        // -0.0 == 0d, negative zero is dropped and reads back as +0.0. NaN compares unequal to 0d,
        // so it is written.
        if (m.Xp != 0d) { w.WriteDouble(8, m.Xp); }
        if (m.XpNext != 0d) { w.WriteDouble(9, m.XpNext); }
        if (!string.IsNullOrEmpty(m.Status)) { w.WriteString(10, m.Status); }
        if (m.WoundedUntilUnixSeconds != 0L) { w.WriteInt64(11, m.WoundedUntilUnixSeconds); }
        if (m.UntilUnixSeconds != 0L) { w.WriteInt64(12, m.UntilUnixSeconds); }
        if (m.System != 0) { w.WriteUInt32(13, m.System); }
        if (m.Body != 0) { w.WriteUInt32(14, m.Body); }
        if (m.Crises != 0) { w.WriteInt32(15, m.Crises); }
        if (m.Boardings != 0) { w.WriteInt32(16, m.Boardings); }
        if (m.JoinedUnixSeconds != 0L) { w.WriteInt64(17, m.JoinedUnixSeconds); }
        // Each service string becomes its own field-18 record (tag 146), including empty strings,
        // since only the array itself is null-checked. A null array and an empty one both write
        // nothing.
        if (m.Service is not null) { foreach (var x in m.Service) { w.WriteString(18, x); } }
        if (m.CloneUnixSeconds != 0L) { w.WriteInt64(19, m.CloneUnixSeconds); }
        if (m.CloneLevel != 0) { w.WriteInt32(20, m.CloneLevel); }
        if (!string.IsNullOrEmpty(m.CloneKind)) { w.WriteString(21, m.CloneKind); }
        if (!string.IsNullOrEmpty(m.Quirk)) { w.WriteString(22, m.Quirk); }
        // CanClone and Bound are written only when true, with tags 184 and 224.
        if (m.CanClone) { w.WriteBool(23, m.CanClone); }
        if (!string.IsNullOrEmpty(m.Implant)) { w.WriteString(24, m.Implant); }
        if (m.Clone2UnixSeconds != 0L) { w.WriteInt64(25, m.Clone2UnixSeconds); }
        if (m.Clone2System != 0) { w.WriteUInt32(26, m.Clone2System); }
        if (!string.IsNullOrEmpty(m.Morph)) { w.WriteString(27, m.Morph); }
        if (m.Bound) { w.WriteBool(28, m.Bound); }
    }
    /// <summary>
    /// Each record is parsed into locals that start at Write's omitted defaults. The only repeated
    /// field, Service, gathers its strings into a list.
    /// </summary>
    public static CrewMemberInfo ReadCrewMemberInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v1 = "";
        var v2 = "";
        var v3 = "";
        var v4 = "";
        var v5 = "";
        var v6 = "";
        var v7 = 0;
        double v8 = 0d;
        double v9 = 0d;
        var v10 = "";
        long v11 = 0L;
        long v12 = 0L;
        uint v13 = 0;
        uint v14 = 0;
        int v15 = 0;
        int v16 = 0;
        long v17 = 0L;
        var v18 = new List<string>();
        long v19 = 0L;
        int v20 = 0;
        var v21 = "";
        var v22 = "";
        var v23 = false;
        var v24 = "";
        long v25 = 0L;
        uint v26 = 0;
        var v27 = "";
        var v28 = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { v1 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 2:
                    if (wt == WireType.Len) { v2 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 3:
                    if (wt == WireType.Len) { v3 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 4:
                    if (wt == WireType.Len) { v4 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 5:
                    if (wt == WireType.Len) { v5 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 6:
                    if (wt == WireType.Len) { v6 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 7:
                    if (wt == WireType.Varint) { v7 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 8:
                    // Fields 8 and 9 are read only from Fixed64 records. A varint-typed field 8 is
                    // skipped, and Xp stays at 0.
                    if (wt == WireType.Fixed64) { v8 = r.ReadDouble(); break; }
                    r.Skip(wt); break;
                case 9:
                    if (wt == WireType.Fixed64) { v9 = r.ReadDouble(); break; }
                    r.Skip(wt); break;
                case 10:
                    if (wt == WireType.Len) { v10 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 11:
                    if (wt == WireType.Varint) { v11 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 12:
                    if (wt == WireType.Varint) { v12 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 13:
                    if (wt == WireType.Varint) { v13 = r.ReadUInt32(); break; }
                    r.Skip(wt); break;
                case 14:
                    if (wt == WireType.Varint) { v14 = r.ReadUInt32(); break; }
                    r.Skip(wt); break;
                case 15:
                    if (wt == WireType.Varint) { v15 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 16:
                    if (wt == WireType.Varint) { v16 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 17:
                    if (wt == WireType.Varint) { v17 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 18:
                    // Each Len-typed field-18 record appends one string, so the service order on
                    // the wire is kept in the resulting array.
                    if (wt == WireType.Len) { v18.Add(r.ReadString()); break; }
                    r.Skip(wt); break;
                case 19:
                    if (wt == WireType.Varint) { v19 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 20:
                    if (wt == WireType.Varint) { v20 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 21:
                    if (wt == WireType.Len) { v21 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 22:
                    if (wt == WireType.Len) { v22 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 23:
                    if (wt == WireType.Varint) { v23 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                case 24:
                    if (wt == WireType.Len) { v24 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 25:
                    if (wt == WireType.Varint) { v25 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 26:
                    if (wt == WireType.Varint) { v26 = r.ReadUInt32(); break; }
                    r.Skip(wt); break;
                case 27:
                    if (wt == WireType.Len) { v27 = r.ReadString(); break; }
                    r.Skip(wt); break;
                case 28:
                    if (wt == WireType.Varint) { v28 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                default: r.Skip(wt); break;
            }
        }

        // Service comes back as an empty array, not null, when no field-18 record was present.
        return new CrewMemberInfo
        {
            Key = v1,
            Name = v2,
            Portrait = v3,
            Role = v4,
            Second = v5,
            People = v6,
            Level = v7,
            Xp = v8,
            XpNext = v9,
            Status = v10,
            WoundedUntilUnixSeconds = v11,
            UntilUnixSeconds = v12,
            System = v13,
            Body = v14,
            Crises = v15,
            Boardings = v16,
            JoinedUnixSeconds = v17,
            Service = v18.ToArray(),
            CloneUnixSeconds = v19,
            CloneLevel = v20,
            CloneKind = v21,
            Quirk = v22,
            CanClone = v23,
            Implant = v24,
            Clone2UnixSeconds = v25,
            Clone2System = v26,
            Morph = v27,
            Bound = v28,
        };
    }
    public static ContractViolation? Validate(CrewMemberInfo m)
    {
        // Each string limit is checked in field order, and the first one exceeded is returned.
        if (m.Key is { Length: > 48 }) { return new ContractViolation(nameof(CrewMemberInfo), "Key", "max_length"); }
        if (m.Name is { Length: > 48 }) { return new ContractViolation(nameof(CrewMemberInfo), "Name", "max_length"); }
        if (m.Portrait is { Length: > 48 }) { return new ContractViolation(nameof(CrewMemberInfo), "Portrait", "max_length"); }
        if (m.Role is { Length: > 16 }) { return new ContractViolation(nameof(CrewMemberInfo), "Role", "max_length"); }
        if (m.Second is { Length: > 16 }) { return new ContractViolation(nameof(CrewMemberInfo), "Second", "max_length"); }
        if (m.People is { Length: > 16 }) { return new ContractViolation(nameof(CrewMemberInfo), "People", "max_length"); }
        if (m.Status is { Length: > 12 }) { return new ContractViolation(nameof(CrewMemberInfo), "Status", "max_length"); }
        // Service is limited by array count (at most 12 strings), not by the length of each
        // string.
        if (m.Service is { Length: > 12 }) { return new ContractViolation(nameof(CrewMemberInfo), "Service", "max_length"); }
        if (m.CloneKind is { Length: > 12 }) { return new ContractViolation(nameof(CrewMemberInfo), "CloneKind", "max_length"); }
        if (m.Quirk is { Length: > 8 }) { return new ContractViolation(nameof(CrewMemberInfo), "Quirk", "max_length"); }
        if (m.Implant is { Length: > 32 }) { return new ContractViolation(nameof(CrewMemberInfo), "Implant", "max_length"); }
        if (m.Morph is { Length: > 8 }) { return new ContractViolation(nameof(CrewMemberInfo), "Morph", "max_length"); }
        // The numeric and boolean fields have no limits here.
        return null;
    }


    // Exact binary CrewView layout:
    //   field 1 int32 tag 8 wire 0
    //   field 2 int32 tag 16 wire 0
    //   field 3 int32 tag 24 wire 0
    //   field 4 bool tag 32 wire 0
    //   field 5 int32 tag 40 wire 0
    //   field 6 List<Members> tag 50 wire 2
    //   field 7 List<Board> tag 58 wire 2
    //   field 8 List<Offers> tag 66 wire 2
    //   field 9 bool tag 72 wire 0
    //   field 10 int32 tag 80 wire 0
    //   field 11 int64 tag 88 wire 0
    //   field 12 int64 tag 96 wire 0
    //   field 13 int64 tag 104 wire 0
    //   field 14 int64 tag 112 wire 0
    //   field 15 int64 tag 120 wire 0
    //   field 16 int32 tag 128 wire 0
    //   field 17 bool tag 136 wire 0
    //   field 18 bool tag 144 wire 0
    public static void Write(ProtoWriter w, CrewView m)
    {
        // Seats, HullSeats, Berths, Reserve, Medical and Beds are int32 varints written only when
        // non-zero. A count of zero and an unset count look alike.
        if (m.Seats != 0) { w.WriteInt32(1, m.Seats); }
        if (m.HullSeats != 0) { w.WriteInt32(2, m.HullSeats); }
        if (m.Berths != 0) { w.WriteInt32(3, m.Berths); }
        if (m.CabinsForCrew) { w.WriteBool(4, m.CabinsForCrew); }
        if (m.Reserve != 0) { w.WriteInt32(5, m.Reserve); }
        // Members, Board and Offers are each written as repeated nested records. Members use
        // CrewMemberInfo's Write, and Board and Offers share CrewCandidateInfo's Write.
        if (m.Members is not null) { foreach (var x in m.Members) { w.WriteMessage(6, x, static (ProtoWriter s, CrewMemberInfo x) => Write(s, x)); } }
        if (m.Board is not null) { foreach (var x in m.Board) { w.WriteMessage(7, x, static (ProtoWriter s, CrewCandidateInfo x) => Write(s, x)); } }
        // Board and Offers differ on the wire only by field number, 7 versus 8. Swapping the
        // numbers here without swapping them in the reader would move candidates between the two
        // lists.
        if (m.Offers is not null) { foreach (var x in m.Offers) { w.WriteMessage(8, x, static (ProtoWriter s, CrewCandidateInfo x) => Write(s, x)); } }
        if (m.Docked) { w.WriteBool(9, m.Docked); }
        if (m.Medical != 0) { w.WriteInt32(10, m.Medical); }
        // The fee fields are int64 varints written only when non-zero, so a fee of 0 is
        // indistinguishable from a fee that was never set.
        if (m.CloneFeePerLevel != 0L) { w.WriteInt64(11, m.CloneFeePerLevel); }
        if (m.HealFee != 0L) { w.WriteInt64(12, m.HealFee); }
        if (m.TrainFeePerLevel != 0L) { w.WriteInt64(13, m.TrainFeePerLevel); }
        if (m.RansomFeePerLevel != 0L) { w.WriteInt64(14, m.RansomFeePerLevel); }
        if (m.NowUnixSeconds != 0L) { w.WriteInt64(15, m.NowUnixSeconds); }
        if (m.Beds != 0) { w.WriteInt32(16, m.Beds); }
        if (m.RemoteClone) { w.WriteBool(17, m.RemoteClone); }
        if (m.CloneFreeHere) { w.WriteBool(18, m.CloneFreeHere); }
    }
    /// <summary>
    /// Uses the same tag loop as the other readers. The three repeated nested fields are each
    /// decoded by their own Read method from a sub-span.
    /// </summary>
    public static CrewView ReadCrewView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var v1 = 0;
        var v2 = 0;
        var v3 = 0;
        var v4 = false;
        var v5 = 0;
        // Board and Offers use separate lists of the same element type, filled from fields 7 and 8
        // respectively.
        var v6 = new List<CrewMemberInfo>();
        var v7 = new List<CrewCandidateInfo>();
        var v8 = new List<CrewCandidateInfo>();
        var v9 = false;
        var v10 = 0;
        long v11 = 0L;
        long v12 = 0L;
        long v13 = 0L;
        long v14 = 0L;
        long v15 = 0L;
        var v16 = 0;
        var v17 = false;
        var v18 = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Varint) { v1 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 2:
                    if (wt == WireType.Varint) { v2 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 3:
                    if (wt == WireType.Varint) { v3 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 4:
                    if (wt == WireType.Varint) { v4 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                case 5:
                    if (wt == WireType.Varint) { v5 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 6:
                    // ReadCrewMemberInfo sees only this record's bytes. Its own skipping of
                    // unknown fields and last-value-wins rule apply inside the member and do not
                    // affect the outer view.
                    if (wt == WireType.Len) { v6.Add(ReadCrewMemberInfo(r.ReadBytesSpan())); break; }
                    r.Skip(wt); break;
                case 7:
                    // Field 7 records feed Board and field 8 records feed Offers, even though both
                    // decode as CrewCandidateInfo.
                    if (wt == WireType.Len) { v7.Add(ReadCrewCandidateInfo(r.ReadBytesSpan())); break; }
                    r.Skip(wt); break;
                case 8:
                    if (wt == WireType.Len) { v8.Add(ReadCrewCandidateInfo(r.ReadBytesSpan())); break; }
                    r.Skip(wt); break;
                case 9:
                    if (wt == WireType.Varint) { v9 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                case 10:
                    if (wt == WireType.Varint) { v10 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 11:
                    if (wt == WireType.Varint) { v11 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 12:
                    if (wt == WireType.Varint) { v12 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 13:
                    if (wt == WireType.Varint) { v13 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 14:
                    if (wt == WireType.Varint) { v14 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 15:
                    if (wt == WireType.Varint) { v15 = r.ReadInt64(); break; }
                    r.Skip(wt); break;
                case 16:
                    // Beds uses field 16, whose tag is 128, the first tag in this message past the
                    // one-byte range.
                    if (wt == WireType.Varint) { v16 = r.ReadInt32(); break; }
                    r.Skip(wt); break;
                case 17:
                    if (wt == WireType.Varint) { v17 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                case 18:
                    if (wt == WireType.Varint) { v18 = r.ReadBool(); break; }
                    r.Skip(wt); break;
                default: r.Skip(wt); break;
            }
        }

        // The decoded view is returned without any length checks. Members, Board and Offers are
        // empty arrays when no matching records were present.
        return new CrewView
        {
            Seats = v1,
            HullSeats = v2,
            Berths = v3,
            CabinsForCrew = v4,
            Reserve = v5,
            Members = v6.ToArray(),
            Board = v7.ToArray(),
            Offers = v8.ToArray(),
            Docked = v9,
            Medical = v10,
            CloneFeePerLevel = v11,
            HealFee = v12,
            TrainFeePerLevel = v13,
            RansomFeePerLevel = v14,
            NowUnixSeconds = v15,
            Beds = v16,
            RemoteClone = v17,
            CloneFreeHere = v18,
        };
    }
}
