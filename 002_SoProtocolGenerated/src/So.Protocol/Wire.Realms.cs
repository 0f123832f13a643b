/*
 * Encodes, decodes and checks realm, record, recall, redeploy, refine and refuel messages in a
 * tag-based binary format, using ProtoWriter and ProtoReader. Each message has three static
 * members. Write emits only the scalar fields that differ from their default. A Read method walks
 * the tags and rebuilds the object. Validate returns the first length limit that is broken, or
 * null. Lists of nested messages are written as sub-messages and read back by passing each
 * sub-span to the matching Read method. Read never calls Validate, so a decoded object can exceed
 * the limits until Validate is run on it.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Writes each scalar field only when it differs from its default: Guid.Empty, zero, false, or
    /// a null or empty string. An all-default RealmInfo therefore produces no field writes at all.
    /// The tag numbers here must match the cases in ReadRealmInfo, or the reader sends the field to
    /// Skip.
    /// </summary>
    public static void Write(ProtoWriter w, RealmInfo m)
    {
        // ReadRealmInfo accepts tag 1 only with wire type Len, so WriteGuid and ReadGuid must
        // agree on that wire type.
        if (m.AllianceId != Guid.Empty) w.WriteGuid(1, m.AllianceId);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
        if (!string.IsNullOrEmpty(m.Tag)) w.WriteString(3, m.Tag);
        if (!string.IsNullOrEmpty(m.Faction)) w.WriteString(4, m.Faction);
        if (m.Colour != 0) w.WriteUInt32(5, m.Colour);
        if (!string.IsNullOrEmpty(m.Origin)) w.WriteString(6, m.Origin);
        if (m.CapitalSystem != 0) w.WriteUInt32(7, m.CapitalSystem);
        if (m.Systems != 0) w.WriteInt32(8, m.Systems);
        if (m.Citizens != 0) w.WriteInt32(9, m.Citizens);
        if (!string.IsNullOrEmpty(m.Sovereign)) w.WriteString(10, m.Sovereign);
        if (m.AgeDays != 0) w.WriteInt32(11, m.AgeDays);
        // Flags are emitted only when true. A false flag is absent from the bytes and decodes back
        // as false.
        if (m.Open) w.WriteBool(12, m.Open);
        if (m.TripOpen) w.WriteBool(13, m.TripOpen);
        if (m.Suspended) w.WriteBool(14, m.Suspended);
    }

    /// <summary>
    /// Starts every field at its default, then loops until TryReadTag reports no more tags. Each
    /// case assigns a field, so a tag repeated in the input keeps its last value. Strings start as
    /// "" rather than null, so a null Name passed to Write comes back as "".
    /// </summary>
    public static RealmInfo ReadRealmInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid allianceId = default;
        string name = "";
        string tag = "";
        string faction = "";
        uint colour = default;
        string origin = "";
        uint capitalSystem = default;
        int systems = default;
        int citizens = default;
        string sovereign = "";
        int ageDays = default;
        bool open = default;
        bool tripOpen = default;
        bool suspended = default;
        // Both the tag number and the wire type steer the switch. A known tag that arrives with an
        // unexpected wire type falls to default, exactly like an unknown tag.
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: allianceId = r.ReadGuid(); break;
                case 2 when wire_ == WireType.Len: name = r.ReadString(); break;
                case 3 when wire_ == WireType.Len: tag = r.ReadString(); break;
                case 4 when wire_ == WireType.Len: faction = r.ReadString(); break;
                case 5 when wire_ == WireType.Varint: colour = r.ReadUInt32(); break;
                case 6 when wire_ == WireType.Len: origin = r.ReadString(); break;
                case 7 when wire_ == WireType.Varint: capitalSystem = r.ReadUInt32(); break;
                case 8 when wire_ == WireType.Varint: systems = r.ReadInt32(); break;
                case 9 when wire_ == WireType.Varint: citizens = r.ReadInt32(); break;
                case 10 when wire_ == WireType.Len: sovereign = r.ReadString(); break;
                case 11 when wire_ == WireType.Varint: ageDays = r.ReadInt32(); break;
                case 12 when wire_ == WireType.Varint: open = r.ReadBool(); break;
                case 13 when wire_ == WireType.Varint: tripOpen = r.ReadBool(); break;
                case 14 when wire_ == WireType.Varint: suspended = r.ReadBool(); break;
                // Unknown tags, and known tags with the wrong wire type, are handed to Skip with
                // their wire type. The loop then carries on with the next tag instead of failing
                // the whole decode.
                default: r.Skip(wire_); break;
            }
        }
        return new RealmInfo
        {
            AllianceId = allianceId,
            Name = name,
            Tag = tag,
            Faction = faction,
            Colour = colour,
            Origin = origin,
            CapitalSystem = capitalSystem,
            Systems = systems,
            Citizens = citizens,
            Sovereign = sovereign,
            AgeDays = ageDays,
            Open = open,
            TripOpen = tripOpen,
            Suspended = suspended,
        };
    }

    /// <summary>
    /// Checks the string limits in field order and returns only the first breach, as a
    /// ContractViolation naming the message, the field and "max_length". Null strings pass. Lengths
    /// are string.Length, which counts UTF-16 code units, not bytes. Example: with a 40-character
    /// Name and Tag "ABCDEFGHI" (9 characters), only the Name violation is returned, because its
    /// check runs first.
    /// </summary>
    public static ContractViolation? Validate(RealmInfo m)
    {
        { var v = m.Name; if (v is not null && v.Length > 32) return new("RealmInfo", "Name", "max_length"); }
        { var v = m.Tag; if (v is not null && v.Length > 8) return new("RealmInfo", "Tag", "max_length"); }
        { var v = m.Faction; if (v is not null && v.Length > 16) return new("RealmInfo", "Faction", "max_length"); }
        { var v = m.Origin; if (v is not null && v.Length > 16) return new("RealmInfo", "Origin", "max_length"); }
        { var v = m.Sovereign; if (v is not null && v.Length > 32) return new("RealmInfo", "Sovereign", "max_length"); }
        // Null means every limit held. Colour, the counts and the flags have no checks.
        return null;
    }

    /// <summary>
    /// WriteMessage is called once per realm under tag 1, in array order. Unlike scalar fields, it
    /// is called even for an element whose fields are all default.
    /// </summary>
    public static void Write(ProtoWriter w, RealmList m)
    {
        // The static lambda captures nothing. It casts its argument x back to RealmInfo before
        // reusing the RealmInfo overload of Write.
        if (m.Realms is not null) foreach (var item in m.Realms)
            w.WriteMessage(1, item, static (s, x) => Write(s, (RealmInfo)x));
        if (m.TripRealm != Guid.Empty) w.WriteGuid(2, m.TripRealm);
        if (m.HomeFree) w.WriteBool(3, m.HomeFree);
        // The timestamp is Unix seconds written as a 64-bit integer. A value of 0 counts as unset
        // and is not written.
        if (m.HomeFreeUntilUnixSeconds != 0) w.WriteInt64(4, m.HomeFreeUntilUnixSeconds);
    }

    /// <summary>
    /// Each occurrence of tag 1 appends one RealmInfo, decoded from its own sub-span, so the list
    /// keeps wire order. A null or empty Realms on the writing side reads back as an empty array,
    /// never null.
    /// </summary>
    public static RealmList ReadRealmList(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        List<RealmInfo> realms = new();
        Guid tripRealm = default;
        bool homeFree = default;
        long homeFreeUntilUnixSeconds = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                // ReadBytesSpan hands ReadRealmInfo only that entry's bytes. Its loop therefore
                // ends at the sub-message boundary instead of running on into the later RealmList
                // fields.
                case 1 when wire_ == WireType.Len: realms.Add(ReadRealmInfo(r.ReadBytesSpan())); break;
                case 2 when wire_ == WireType.Len: tripRealm = r.ReadGuid(); break;
                case 3 when wire_ == WireType.Varint: homeFree = r.ReadBool(); break;
                case 4 when wire_ == WireType.Varint: homeFreeUntilUnixSeconds = r.ReadInt64(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RealmList
        {
            Realms = realms.ToArray(),
            TripRealm = tripRealm,
            HomeFree = homeFree,
            HomeFreeUntilUnixSeconds = homeFreeUntilUnixSeconds,
        };
    }

    /// <summary>
    /// First rejects more than 64 realms, before looking inside any of them. It then validates each
    /// realm in order and returns the first nested violation unchanged, so the reported message
    /// name is "RealmInfo", not "RealmList". Example: 65 realms give ("RealmList", "Realms",
    /// "max_length") even if realm 0 also has a 40-character Name.
    /// </summary>
    public static ContractViolation? Validate(RealmList m)
    {
        { var v = m.Realms; if (v is not null && v.Length > 64) return new("RealmList", "Realms", "max_length"); }
        if (m.Realms is not null) foreach (var c in m.Realms) { var v = Validate(c); if (v is not null) return v; }
        return null;
    }

    /// <summary>
    /// Carries only a command id. An empty Guid writes nothing, so nothing is written for an
    /// all-default query.
    /// </summary>
    public static void Write(ProtoWriter w, RealmQuery m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
    }

    public static RealmQuery ReadRealmQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: commandId = r.ReadGuid(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RealmQuery
        {
            CommandId = commandId,
        };
    }

    /// <summary>
    /// There is nothing to check: the only field is a Guid, and no limit applies to it.
    /// </summary>
    public static ContractViolation? Validate(RealmQuery m)
    {
        return null;
    }

    public static void Write(ProtoWriter w, RealmTrip m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.AllianceId != Guid.Empty) w.WriteGuid(2, m.AllianceId);
        if (m.Home) w.WriteBool(3, m.Home);
    }

    /// <summary>
    /// Fields missing from the input stay at their defaults: Guid.Empty for both ids and false for
    /// Home.
    /// </summary>
    public static RealmTrip ReadRealmTrip(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        Guid allianceId = default;
        bool home = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wire_ == WireType.Len: allianceId = r.ReadGuid(); break;
                case 3 when wire_ == WireType.Varint: home = r.ReadBool(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RealmTrip
        {
            CommandId = commandId,
            AllianceId = allianceId,
            Home = home,
        };
    }

    public static ContractViolation? Validate(RealmTrip m)
    {
        return null;
    }

    /// <summary>
    /// RecallShip and RedeployShip below use the same two fields, tags and wire types. Nothing in
    /// their bytes tells the two messages apart.
    /// </summary>
    public static void Write(ProtoWriter w, RecallShip m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        // A FleetId of 0 is not written, so on the wire it looks the same as an absent fleet.
        if (m.FleetId != 0) w.WriteUInt32(2, m.FleetId);
    }

    public static RecallShip ReadRecallShip(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        uint fleetId = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wire_ == WireType.Varint: fleetId = r.ReadUInt32(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RecallShip
        {
            CommandId = commandId,
            FleetId = fleetId,
        };
    }

    public static ContractViolation? Validate(RecallShip m)
    {
        return null;
    }

    /// <summary>
    /// Kind is written as its int value and is skipped when it equals the enum's default, zero.
    /// Example: a Kind whose underlying value is 3 goes out as 3 on tag 1.
    /// </summary>
    public static void Write(ProtoWriter w, RecordEntryInfo m)
    {
        if (m.Kind != default) w.WriteInt32(1, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Subject)) w.WriteString(2, m.Subject);
        if (!string.IsNullOrEmpty(m.Pilot)) w.WriteString(3, m.Pilot);
        if (m.AtUnixSeconds != 0) w.WriteInt64(4, m.AtUnixSeconds);
        if (m.Count != 0) w.WriteInt32(5, m.Count);
        if (m.YourNumber != 0) w.WriteInt32(6, m.YourNumber);
        if (m.Score != 0) w.WriteInt64(7, m.Score);
    }

    public static RecordEntryInfo ReadRecordEntryInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        RecordKindCode kind = default;
        string subject = "";
        string pilot = "";
        long atUnixSeconds = default;
        int count = default;
        int yourNumber = default;
        long score = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                // The int is cast straight to RecordKindCode with no range check. A number that no
                // enum member declares is kept as that number rather than rejected.
                case 1 when wire_ == WireType.Varint: kind = (RecordKindCode)r.ReadInt32(); break;
                case 2 when wire_ == WireType.Len: subject = r.ReadString(); break;
                case 3 when wire_ == WireType.Len: pilot = r.ReadString(); break;
                case 4 when wire_ == WireType.Varint: atUnixSeconds = r.ReadInt64(); break;
                case 5 when wire_ == WireType.Varint: count = r.ReadInt32(); break;
                case 6 when wire_ == WireType.Varint: yourNumber = r.ReadInt32(); break;
                case 7 when wire_ == WireType.Varint: score = r.ReadInt64(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RecordEntryInfo
        {
            Kind = kind,
            Subject = subject,
            Pilot = pilot,
            AtUnixSeconds = atUnixSeconds,
            Count = count,
            YourNumber = yourNumber,
            Score = score,
        };
    }

    /// <summary>
    /// Subject may hold up to 96 UTF-16 code units and Pilot up to 64. The first field over its
    /// limit is returned. Kind and the numeric fields are not checked.
    /// </summary>
    public static ContractViolation? Validate(RecordEntryInfo m)
    {
        { var v = m.Subject; if (v is not null && v.Length > 96) return new("RecordEntryInfo", "Subject", "max_length"); }
        { var v = m.Pilot; if (v is not null && v.Length > 64) return new("RecordEntryInfo", "Pilot", "max_length"); }
        return null;
    }

    /// <summary>
    /// Same one-field layout as RealmQuery: the command id on tag 1, read back only as Len.
    /// </summary>
    public static void Write(ProtoWriter w, RecordsQuery m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
    }

    public static RecordsQuery ReadRecordsQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: commandId = r.ReadGuid(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RecordsQuery
        {
            CommandId = commandId,
        };
    }

    public static ContractViolation? Validate(RecordsQuery m)
    {
        return null;
    }

    /// <summary>
    /// Entries go out first, one sub-message each under tag 1, followed by the chapter and tally
    /// fields. The reader matches fields by tag, so this order does not affect decoding.
    /// </summary>
    public static void Write(ProtoWriter w, RecordsView m)
    {
        if (m.Entries is not null) foreach (var item in m.Entries)
            w.WriteMessage(1, item, static (s, x) => Write(s, (RecordEntryInfo)x));
        if (m.Chapter != 0) w.WriteInt32(2, m.Chapter);
        if (m.ChapterEndsUnixSeconds != 0) w.WriteInt64(3, m.ChapterEndsUnixSeconds);
        if (m.Grade != 0) w.WriteInt32(4, m.Grade);
        // Negative zero compares equal to 0, so it is not written and decodes as +0.0. NaN
        // compares unequal to 0, so it is written.
        if (m.Points != 0) w.WriteDouble(5, m.Points);
        if (m.Kills != 0) w.WriteInt32(6, m.Kills);
        if (m.Captures != 0) w.WriteInt32(7, m.Captures);
    }

    /// <summary>
    /// Collects entries in wire order and turns them into an array at the end. An input with no tag
    /// 1 gives an empty array.
    /// </summary>
    public static RecordsView ReadRecordsView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        List<RecordEntryInfo> entries = new();
        int chapter = default;
        long chapterEndsUnixSeconds = default;
        int grade = default;
        double points = default;
        int kills = default;
        int captures = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: entries.Add(ReadRecordEntryInfo(r.ReadBytesSpan())); break;
                case 2 when wire_ == WireType.Varint: chapter = r.ReadInt32(); break;
                case 3 when wire_ == WireType.Varint: chapterEndsUnixSeconds = r.ReadInt64(); break;
                case 4 when wire_ == WireType.Varint: grade = r.ReadInt32(); break;
                // Points is accepted only as Fixed64, the eight-byte wire type used for doubles. A
                // varint on tag 5 goes to Skip, and Points stays 0.
                case 5 when wire_ == WireType.Fixed64: points = r.ReadDouble(); break;
                case 6 when wire_ == WireType.Varint: kills = r.ReadInt32(); break;
                case 7 when wire_ == WireType.Varint: captures = r.ReadInt32(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RecordsView
        {
            Entries = entries.ToArray(),
            Chapter = chapter,
            ChapterEndsUnixSeconds = chapterEndsUnixSeconds,
            Grade = grade,
            Points = points,
            Kills = kills,
            Captures = captures,
        };
    }

    /// <summary>
    /// Allows at most 200 entries, then checks each entry's Subject and Pilot in array order. The
    /// first violation found is returned.
    /// </summary>
    public static ContractViolation? Validate(RecordsView m)
    {
        { var v = m.Entries; if (v is not null && v.Length > 200) return new("RecordsView", "Entries", "max_length"); }
        if (m.Entries is not null) foreach (var c in m.Entries) { var v = Validate(c); if (v is not null) return v; }
        return null;
    }

    public static void Write(ProtoWriter w, RedeployShip m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.FleetId != 0) w.WriteUInt32(2, m.FleetId);
    }

    public static RedeployShip ReadRedeployShip(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        uint fleetId = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wire_ == WireType.Varint: fleetId = r.ReadUInt32(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RedeployShip
        {
            CommandId = commandId,
            FleetId = fleetId,
        };
    }

    public static ContractViolation? Validate(RedeployShip m)
    {
        return null;
    }

    /// <summary>
    /// WriteString is called for every item in Ores, empty strings included. This differs from
    /// single string fields, which are skipped when empty.
    /// </summary>
    public static void Write(ProtoWriter w, RefineOrderCommand m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.Ores is not null) foreach (var item in m.Ores) w.WriteString(2, item);
    }

    public static RefineOrderCommand ReadRefineOrderCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        List<string> ores = new();
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: commandId = r.ReadGuid(); break;
                // Each tag 2 value is appended, so repeated ores accumulate in wire order. By
                // contrast, a repeated single-valued field is overwritten.
                case 2 when wire_ == WireType.Len: ores.Add(r.ReadString()); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RefineOrderCommand
        {
            CommandId = commandId,
            Ores = ores.ToArray(),
        };
    }

    /// <summary>
    /// Limits the number of ores to 32. The length of each ore name is not checked.
    /// </summary>
    public static ContractViolation? Validate(RefineOrderCommand m)
    {
        { var v = m.Ores; if (v is not null && v.Length > 32) return new("RefineOrderCommand", "Ores", "max_length"); }
        return null;
    }

    public static void Write(ProtoWriter w, RefuelOrder m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        // Units is a double, written with WriteDouble on tag 2 and left out when it is zero. The
        // reader accepts it only as Fixed64.
        if (m.Units != 0) w.WriteDouble(2, m.Units);
    }

    public static RefuelOrder ReadRefuelOrder(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        double units = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wire_ == WireType.Fixed64: units = r.ReadDouble(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RefuelOrder
        {
            CommandId = commandId,
            Units = units,
        };
    }

    public static ContractViolation? Validate(RefuelOrder m)
    {
        return null;
    }

    /// <summary>
    /// Uses the same tags 1 and 2 as RefuelOrder. Reading these bytes with ReadRefuelOrder would
    /// skip Credits and Balance as unknown tags and return only the id and units.
    /// </summary>
    public static void Write(ProtoWriter w, RefuelResult m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.Units != 0) w.WriteDouble(2, m.Units);
        // Credits and Balance are signed 64-bit values. A zero in either is not written and reads
        // back as zero.
        if (m.Credits != 0) w.WriteInt64(3, m.Credits);
        if (m.Balance != 0) w.WriteInt64(4, m.Balance);
    }

    public static RefuelResult ReadRefuelResult(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        double units = default;
        long credits = default;
        long balance = default;
        while (r.TryReadTag(out int tag_, out WireType wire_))
        {
            switch (tag_)
            {
                case 1 when wire_ == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wire_ == WireType.Fixed64: units = r.ReadDouble(); break;
                case 3 when wire_ == WireType.Varint: credits = r.ReadInt64(); break;
                case 4 when wire_ == WireType.Varint: balance = r.ReadInt64(); break;
                default: r.Skip(wire_); break;
            }
        }
        return new RefuelResult
        {
            CommandId = commandId,
            Units = units,
            Credits = credits,
            Balance = balance,
        };
    }

    /// <summary>
    /// No limits apply, since all four fields are an id or numbers.
    /// </summary>
    public static ContractViolation? Validate(RefuelResult m)
    {
        return null;
    }
}
