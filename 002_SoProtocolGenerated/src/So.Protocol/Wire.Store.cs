/*
 * Encodes, decodes and bounds-checks a set of So.Contracts message types in protobuf wire format,
 * as one part of the static Wire class. For each type, Write emits only fields whose value differs
 * from its default, under a fixed field number. The matching Read loops over tags and keeps a
 * field only when both its number and its wire type match, skipping everything else. Nested and
 * repeated messages are written through ProtoWriter.WriteMessage and read back by passing a
 * length-delimited span to the nested type's Read method. Validate overloads return the first
 * ContractViolation found, or null; Read never calls them, so a decoded message can exceed its
 * limits until it is validated.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

/// <summary>Protobuf serialisation for the So wire types.</summary>
public static partial class Wire
{
    /// <summary>
    /// Checks the lengths of all six StandingView arrays first, in declaration order, and then
    /// recurses into the items of Factions, Wanted, Protection and Peoples, returning the first
    /// violation. Because every length check runs before any item check, a 17-element Factions
    /// array reports Factions/max_length even when an item in Peoples would also fail.
    /// </summary>
    public static ContractViolation? Validate(StandingView m)
    {
        // The pattern `is { } x` binds only non-null arrays, so a null array passes. The limit is
        // inclusive: 16 elements pass and 17 fail.
        if (m.Factions is { } __f_Factions && __f_Factions.Length > 16) { return new ContractViolation("StandingView", "Factions", "max_length"); }
        if (m.Primary is { } __f_Primary && __f_Primary.Length > 16) { return new ContractViolation("StandingView", "Primary", "max_length"); }
        if (m.Wanted is { } __f_Wanted && __f_Wanted.Length > 16) { return new ContractViolation("StandingView", "Wanted", "max_length"); }
        if (m.Protection is { } __f_Protection && __f_Protection.Length > 8) { return new ContractViolation("StandingView", "Protection", "max_length"); }
        if (m.Peoples is { } __f_Peoples && __f_Peoples.Length > 96) { return new ContractViolation("StandingView", "Peoples", "max_length"); }
        if (m.CivWars is { } __f_CivWars && __f_CivWars.Length > 32) { return new ContractViolation("StandingView", "CivWars", "max_length"); }
        // Each item is checked by its own type's Validate overload, and the first non-null result
        // is returned unchanged. The caller therefore sees the nested type's name in the
        // violation, not StandingView.
        if (m.Factions != null) { foreach (var __item in m.Factions) { var __s = Validate(__item); if (__s != null) return __s; } }
        if (m.Wanted != null) { foreach (var __item in m.Wanted) { var __s = Validate(__item); if (__s != null) return __s; } }
        if (m.Protection != null) { foreach (var __item in m.Protection) { var __s = Validate(__item); if (__s != null) return __s; } }
        if (m.Peoples != null) { foreach (var __item in m.Peoples) { var __s = Validate(__item); if (__s != null) return __s; } }
        // Null means that every check above passed.
        return null;
    }

    /// <summary>
    /// A field at its default is omitted: a zero number, or an Id that is null or empty. A row
    /// whose fields are all defaults therefore encodes to zero bytes.
    /// </summary>
    public static void Write(ProtoWriter w, StarOverlayRow m)
    {
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        if (!string.IsNullOrEmpty(m.Id)) { w.WriteString(2, m.Id); }
        if (m.Pin != 0) { w.WriteInt32(3, m.Pin); }
        if (m.Hint != 0) { w.WriteUInt32(4, m.Hint); }
    }
    /// <summary>
    /// Decodes one row from its own span. The locals start at the same defaults that Write omits,
    /// so a missing field reads back as 0 or "". A row written with a null Id therefore returns
    /// with Id "".
    /// </summary>
    public static StarOverlayRow ReadStarOverlayRow(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint f1 = 0;
        string f2 = "";
        int f3 = 0;
        uint f4 = 0;
        // Each pass reads one tag. A scalar field that appears more than once is overwritten, so
        // the last occurrence wins.
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                // If a known field arrives with the wrong wire type, `break` falls through to Skip
                // instead of reading it. For example, a Len-encoded field 1 is discarded and
                // SystemId stays 0.
                case 1: if (wt == WireType.Varint) { f1 = r.ReadUInt32(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); continue; } break;
                case 3: if (wt == WireType.Varint) { f3 = r.ReadInt32(); continue; } break;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadUInt32(); continue; } break;
            }
            // Reached for unknown field numbers and for mismatched wire types. Skip(wt) moves past
            // the value so that decoding continues with the next tag.
            r.Skip(wt);
        }
        return new StarOverlayRow { SystemId = f1, Id = f2, Pin = f3, Hint = f4 };
    }

    /// <summary>
    /// Only Id is bounded, at 32 UTF-16 chars as counted by string.Length. A null Id passes.
    /// </summary>
    public static ContractViolation? Validate(StarOverlayRow m)
    {
        if (m.Id is { } __f_Id && __f_Id.Length > 32) { return new ContractViolation("StarOverlayRow", "Id", "max_length"); }
        return null;
    }

    /// <summary>
    /// Each row becomes its own length-delimited field 1 entry, written by Write(StarOverlayRow)
    /// through a static lambda. A null or empty Rows array writes nothing.
    /// </summary>
    public static void Write(ProtoWriter w, StarOverlayTable m)
    {
        if (m.Rows != null) { foreach (var __item in m.Rows) { w.WriteMessage<StarOverlayRow>(1, __item, static (ww, x) => Write(ww, x)); } }
        // Hash is written as an unsigned 64-bit varint, and only when it is non-zero.
        if (m.Hash != 0) { w.WriteUInt64(2, m.Hash); }
    }
    /// <summary>
    /// Field 1 entries are appended in wire order, so row order survives a round trip. A table with
    /// no rows decodes to an empty array, never to null.
    /// </summary>
    public static StarOverlayTable ReadStarOverlayTable(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var f1 = new List<StarOverlayRow>();
        ulong f2 = 0;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                // ReadBytesSpan yields only the nested message's bytes, which ReadStarOverlayRow
                // decodes on its own. Any field number reused inside the row cannot leak into the
                // table's fields.
                case 1: if (wt == WireType.Len) { f1.Add(ReadStarOverlayRow(r.ReadBytesSpan())); continue; } break;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadUInt64(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StarOverlayTable { Rows = f1.ToArray(), Hash = f2 };
    }

    /// <summary>
    /// Example: 4097 rows fail with StarOverlayTable/Rows before any row is inspected. With 2 rows
    /// whose second Id has 33 chars, the result is StarOverlayRow/Id instead.
    /// </summary>
    public static ContractViolation? Validate(StarOverlayTable m)
    {
        if (m.Rows is { } __f_Rows && __f_Rows.Length > 4096) { return new ContractViolation("StarOverlayTable", "Rows", "max_length"); }
        if (m.Rows != null) { foreach (var __item in m.Rows) { var __s = Validate(__item); if (__s != null) return __s; } }
        return null;
    }

    /// <summary>
    /// CommandId is compared with default(Guid), so Guid.Empty is not sent. On decode it comes back
    /// as Guid.Empty because the reader starts from default.
    /// </summary>
    public static void Write(ProtoWriter w, StartCraft m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (!string.IsNullOrEmpty(m.Recipe)) { w.WriteString(2, m.Recipe); }
        if (m.Runs != 0) { w.WriteInt32(3, m.Runs); }
    }
    /// <summary>
    /// Field 1 is read only when it is tagged Len. A Guid under any other wire type is skipped and
    /// CommandId stays Guid.Empty.
    /// </summary>
    public static StartCraft ReadStartCraft(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        string f2 = "";
        int f3 = 0;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); continue; } break;
                case 3: if (wt == WireType.Varint) { f3 = r.ReadInt32(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StartCraft { CommandId = f1, Recipe = f2, Runs = f3 };
    }

    /// <summary>
    /// Only Recipe is bounded, at 64 chars. Runs gets no range check here, so zero or negative
    /// values pass.
    /// </summary>
    public static ContractViolation? Validate(StartCraft m)
    {
        if (m.Recipe is { } __f_Recipe && __f_Recipe.Length > 64) { return new ContractViolation("StartCraft", "Recipe", "max_length"); }
        return null;
    }

    /// <summary>
    /// Writes thirteen fields, each omitted at its default. The bool InFight is written only when
    /// true, so false costs no bytes.
    /// </summary>
    public static void Write(ProtoWriter w, StartOverManifest m)
    {
        if (m.Stamp != 0) { w.WriteInt64(1, m.Stamp); }
        if (!string.IsNullOrEmpty(m.Origin)) { w.WriteString(2, m.Origin); }
        if (m.Ships != 0) { w.WriteInt32(3, m.Ships); }
        if (m.Bank != 0) { w.WriteInt64(4, m.Bank); }
        if (m.Carried != 0) { w.WriteInt64(5, m.Carried); }
        if (m.Skills != 0) { w.WriteInt32(6, m.Skills); }
        if (m.SkillXp != 0) { w.WriteInt64(7, m.SkillXp); }
        if (m.Standings != 0) { w.WriteInt32(8, m.Standings); }
        // Memberships is repeated, so each string is written as its own field 9 entry. The
        // empty-string test used for single strings does not apply here, so an empty entry is
        // still sent and reads back as "".
        if (m.Memberships != null) { foreach (var __item in m.Memberships) { w.WriteString(9, __item); } }
        if (!string.IsNullOrEmpty(m.Alliance)) { w.WriteString(10, m.Alliance); }
        if (m.Holdings != 0) { w.WriteInt32(11, m.Holdings); }
        if (m.Jobs != 0) { w.WriteInt32(12, m.Jobs); }
        if (m.InFight) { w.WriteBool(13, m.InFight); }
    }
    /// <summary>
    /// Uses the same tag loop as the other readers. Field 9 entries accumulate in wire order, while
    /// every other field keeps its last value.
    /// </summary>
    public static StartOverManifest ReadStartOverManifest(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        long f1 = 0;
        string f2 = "";
        int f3 = 0;
        long f4 = 0;
        long f5 = 0;
        int f6 = 0;
        long f7 = 0;
        int f8 = 0;
        var f9 = new List<string>();
        string f10 = "";
        int f11 = 0;
        int f12 = 0;
        bool f13 = false;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Varint) { f1 = r.ReadInt64(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); continue; } break;
                case 3: if (wt == WireType.Varint) { f3 = r.ReadInt32(); continue; } break;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadInt64(); continue; } break;
                case 5: if (wt == WireType.Varint) { f5 = r.ReadInt64(); continue; } break;
                case 6: if (wt == WireType.Varint) { f6 = r.ReadInt32(); continue; } break;
                case 7: if (wt == WireType.Varint) { f7 = r.ReadInt64(); continue; } break;
                case 8: if (wt == WireType.Varint) { f8 = r.ReadInt32(); continue; } break;
                // Each Len entry for field 9 appends one string, so three field 9 entries give a
                // three-element Memberships array.
                case 9: if (wt == WireType.Len) { f9.Add(r.ReadString()); continue; } break;
                case 10: if (wt == WireType.Len) { f10 = r.ReadString(); continue; } break;
                case 11: if (wt == WireType.Varint) { f11 = r.ReadInt32(); continue; } break;
                case 12: if (wt == WireType.Varint) { f12 = r.ReadInt32(); continue; } break;
                case 13: if (wt == WireType.Varint) { f13 = r.ReadBool(); continue; } break;
            }
            r.Skip(wt);
        }
        // Memberships is always a non-null array after decoding, even when no field 9 was present.
        return new StartOverManifest { Stamp = f1, Origin = f2, Ships = f3, Bank = f4, Carried = f5, Skills = f6, SkillXp = f7, Standings = f8, Memberships = f9.ToArray(), Alliance = f10, Holdings = f11, Jobs = f12, InFight = f13 };
    }

    /// <summary>
    /// Origin is capped at 16 chars, Memberships at 16 entries and Alliance at 32 chars. The
    /// individual membership strings have no length limit here.
    /// </summary>
    public static ContractViolation? Validate(StartOverManifest m)
    {
        if (m.Origin is { } __f_Origin && __f_Origin.Length > 16) { return new ContractViolation("StartOverManifest", "Origin", "max_length"); }
        if (m.Memberships is { } __f_Memberships && __f_Memberships.Length > 16) { return new ContractViolation("StartOverManifest", "Memberships", "max_length"); }
        if (m.Alliance is { } __f_Alliance && __f_Alliance.Length > 32) { return new ContractViolation("StartOverManifest", "Alliance", "max_length"); }
        return null;
    }

    /// <summary>
    /// A zero Stamp together with an empty CommandId produces an empty message body.
    /// </summary>
    public static void Write(ProtoWriter w, StartOverRequest m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Stamp != 0) { w.WriteInt64(2, m.Stamp); }
    }
    /// <summary>
    /// Stamp is read as a signed 64-bit varint and must arrive as Varint. Any other wire type is
    /// skipped and Stamp stays 0.
    /// </summary>
    public static StartOverRequest ReadStartOverRequest(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        long f2 = 0;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadInt64(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StartOverRequest { CommandId = f1, Stamp = f2 };
    }

    /// <summary>
    /// There are no constraints for this type, so every StartOverRequest passes.
    /// </summary>
    public static ContractViolation? Validate(StartOverRequest m)
    {
        return null;
    }

    /// <summary>
    /// NpcLab is written as field 4 only when true. A false value reads back as false because the
    /// reader starts from false.
    /// </summary>
    public static void Write(ProtoWriter w, StartResearch m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (!string.IsNullOrEmpty(m.Project)) { w.WriteString(2, m.Project); }
        if (m.Labs != 0) { w.WriteInt32(3, m.Labs); }
        if (m.NpcLab) { w.WriteBool(4, m.NpcLab); }
    }
    /// <summary>
    /// Project must arrive as Len and Labs as Varint. Anything else is skipped, leaving "" and 0.
    /// </summary>
    public static StartResearch ReadStartResearch(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        string f2 = "";
        int f3 = 0;
        bool f4 = false;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); continue; } break;
                case 3: if (wt == WireType.Varint) { f3 = r.ReadInt32(); continue; } break;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadBool(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StartResearch { CommandId = f1, Project = f2, Labs = f3, NpcLab = f4 };
    }

    /// <summary>
    /// Only Project is bounded, at 64 chars. Labs is not range-checked.
    /// </summary>
    public static ContractViolation? Validate(StartResearch m)
    {
        if (m.Project is { } __f_Project && __f_Project.Length > 64) { return new ContractViolation("StartResearch", "Project", "max_length"); }
        return null;
    }

    /// <summary>
    /// Quantity is a double written as field 3. Because the test is `!= 0`, -0.0 counts as zero and
    /// is omitted, while NaN compares unequal to 0 and is written.
    /// </summary>
    public static void Write(ProtoWriter w, StartSupplying m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(2, m.Item); }
        if (m.Quantity != 0) { w.WriteDouble(3, m.Quantity); }
        if (m.Exposed) { w.WriteBool(4, m.Exposed); }
        if (m.MaxTotal != 0) { w.WriteInt64(5, m.MaxTotal); }
    }
    /// <summary>
    /// Field 3 must arrive as Fixed64, the protobuf wire type for doubles. A varint-encoded field 3
    /// is skipped and Quantity stays 0.
    /// </summary>
    public static StartSupplying ReadStartSupplying(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        string f2 = "";
        double f3 = 0;
        bool f4 = false;
        long f5 = 0;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); continue; } break;
                case 3: if (wt == WireType.Fixed64) { f3 = r.ReadDouble(); continue; } break;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadBool(); continue; } break;
                case 5: if (wt == WireType.Varint) { f5 = r.ReadInt64(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StartSupplying { CommandId = f1, Item = f2, Quantity = f3, Exposed = f4, MaxTotal = f5 };
    }

    /// <summary>
    /// Only Item is bounded, at 64 chars. Quantity and MaxTotal have no range check here, so
    /// negative values pass.
    /// </summary>
    public static ContractViolation? Validate(StartSupplying m)
    {
        if (m.Item is { } __f_Item && __f_Item.Length > 64) { return new ContractViolation("StartSupplying", "Item", "max_length"); }
        return null;
    }

    /// <summary>
    /// Looks are repeated nested ShipLook messages under field 3, each encoded by the ShipLook
    /// Write overload.
    /// </summary>
    public static void Write(ProtoWriter w, StationSkin m)
    {
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(2, m.BodyId); }
        if (m.Looks != null) { foreach (var __item in m.Looks) { w.WriteMessage<ShipLook>(3, __item, static (ww, x) => Write(ww, x)); } }
        if (m.Seed != 0) { w.WriteInt32(4, m.Seed); }
    }
    /// <summary>
    /// Looks are decoded in wire order by ReadShipLook, one span per entry. No entries give an
    /// empty array.
    /// </summary>
    public static StationSkin ReadStationSkin(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint f1 = 0;
        uint f2 = 0;
        var f3 = new List<ShipLook>();
        int f4 = 0;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Varint) { f1 = r.ReadUInt32(); continue; } break;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadUInt32(); continue; } break;
                case 3: if (wt == WireType.Len) { f3.Add(ReadShipLook(r.ReadBytesSpan())); continue; } break;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadInt32(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StationSkin { SystemId = f1, BodyId = f2, Looks = f3.ToArray(), Seed = f4 };
    }

    /// <summary>
    /// Up to 16 looks are allowed, and each one is then checked by the ShipLook Validate overload.
    /// </summary>
    public static ContractViolation? Validate(StationSkin m)
    {
        if (m.Looks is { } __f_Looks && __f_Looks.Length > 16) { return new ContractViolation("StationSkin", "Looks", "max_length"); }
        if (m.Looks != null) { foreach (var __item in m.Looks) { var __s = Validate(__item); if (__s != null) return __s; } }
        return null;
    }

    /// <summary>
    /// StationSkins nests StationSkin, which in turn nests ShipLook. One WriteMessage call here
    /// therefore writes two levels of length-delimited messages.
    /// </summary>
    public static void Write(ProtoWriter w, StationSkins m)
    {
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        if (m.Stations != null) { foreach (var __item in m.Stations) { w.WriteMessage<StationSkin>(2, __item, static (ww, x) => Write(ww, x)); } }
    }
    /// <summary>
    /// Field 1 keeps its last occurrence, while field 2 entries accumulate as stations in wire
    /// order.
    /// </summary>
    public static StationSkins ReadStationSkins(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint f1 = 0;
        var f2 = new List<StationSkin>();
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Varint) { f1 = r.ReadUInt32(); continue; } break;
                case 2: if (wt == WireType.Len) { f2.Add(ReadStationSkin(r.ReadBytesSpan())); continue; } break;
            }
            r.Skip(wt);
        }
        return new StationSkins { SystemId = f1, Stations = f2.ToArray() };
    }

    /// <summary>
    /// Example: 64 stations pass the count check, and then each station is validated in turn. A
    /// station with 17 looks yields StationSkin/Looks, and one with 65 stations fails here first.
    /// </summary>
    public static ContractViolation? Validate(StationSkins m)
    {
        if (m.Stations is { } __f_Stations && __f_Stations.Length > 64) { return new ContractViolation("StationSkins", "Stations", "max_length"); }
        if (m.Stations != null) { foreach (var __item in m.Stations) { var __s = Validate(__item); if (__s != null) return __s; } }
        return null;
    }

    /// <summary>
    /// Items are written as repeated nested ItemStack messages under field 5. Remote is written
    /// only when true.
    /// </summary>
    public static void Write(ProtoWriter w, StorageSite m)
    {
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(2, m.BodyId); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(3, m.Name); }
        if (m.Remote) { w.WriteBool(4, m.Remote); }
        if (m.Items != null) { foreach (var __item in m.Items) { w.WriteMessage<ItemStack>(5, __item, static (ww, x) => Write(ww, x)); } }
    }
    /// <summary>
    /// Name defaults to "" and Items to an empty array when absent from the data.
    /// </summary>
    public static StorageSite ReadStorageSite(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint f1 = 0;
        uint f2 = 0;
        string f3 = "";
        bool f4 = false;
        var f5 = new List<ItemStack>();
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Varint) { f1 = r.ReadUInt32(); continue; } break;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadUInt32(); continue; } break;
                case 3: if (wt == WireType.Len) { f3 = r.ReadString(); continue; } break;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadBool(); continue; } break;
                case 5: if (wt == WireType.Len) { f5.Add(ReadItemStack(r.ReadBytesSpan())); continue; } break;
            }
            r.Skip(wt);
        }
        return new StorageSite { SystemId = f1, BodyId = f2, Name = f3, Remote = f4, Items = f5.ToArray() };
    }

    /// <summary>
    /// Name is capped at 64 chars and Items at 128 entries. The count is checked before any item is
    /// passed to the ItemStack overload.
    /// </summary>
    public static ContractViolation? Validate(StorageSite m)
    {
        if (m.Name is { } __f_Name && __f_Name.Length > 64) { return new ContractViolation("StorageSite", "Name", "max_length"); }
        if (m.Items is { } __f_Items && __f_Items.Length > 128) { return new ContractViolation("StorageSite", "Items", "max_length"); }
        if (m.Items != null) { foreach (var __item in m.Items) { var __s = Validate(__item); if (__s != null) return __s; } }
        return null;
    }

    /// <summary>
    /// Ok is written only when true, so a failure result carries no field 2 and decodes with Ok
    /// false. Text is omitted when null or empty.
    /// </summary>
    public static void Write(ProtoWriter w, StoreAdminResult m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Ok) { w.WriteBool(2, m.Ok); }
        if (!string.IsNullOrEmpty(m.Text)) { w.WriteString(3, m.Text); }
    }
    /// <summary>
    /// A message with no fields decodes to Guid.Empty, false and "".
    /// </summary>
    public static StoreAdminResult ReadStoreAdminResult(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        bool f2 = false;
        string f3 = "";
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadBool(); continue; } break;
                case 3: if (wt == WireType.Len) { f3 = r.ReadString(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StoreAdminResult { CommandId = f1, Ok = f2, Text = f3 };
    }

    /// <summary>
    /// Text may hold up to 16000 chars, the largest string limit in this file.
    /// </summary>
    public static ContractViolation? Validate(StoreAdminResult m)
    {
        if (m.Text is { } __f_Text && __f_Text.Length > 16000) { return new ContractViolation("StoreAdminResult", "Text", "max_length"); }
        return null;
    }

    /// <summary>
    /// Carries two Guids and Approved. Approved false is omitted, so on the wire a denial differs
    /// from an approval only by the absence of field 3.
    /// </summary>
    public static void Write(ProtoWriter w, StoreAuthorize m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.OrderId != default) { w.WriteGuid(2, m.OrderId); }
        if (m.Approved) { w.WriteBool(3, m.Approved); }
    }
    /// <summary>
    /// Both Guid fields must be tagged Len. Under any other wire type they are skipped and left as
    /// Guid.Empty.
    /// </summary>
    public static StoreAuthorize ReadStoreAuthorize(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        Guid f2 = default;
        bool f3 = false;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadGuid(); continue; } break;
                case 3: if (wt == WireType.Varint) { f3 = r.ReadBool(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StoreAuthorize { CommandId = f1, OrderId = f2, Approved = f3 };
    }

    /// <summary>
    /// There are no constraints, so every StoreAuthorize passes, even with an empty OrderId.
    /// </summary>
    public static ContractViolation? Validate(StoreAuthorize m)
    {
        return null;
    }

    /// <summary>
    /// Either Guid is omitted when it equals default(Guid).
    /// </summary>
    public static void Write(ProtoWriter w, StoreCancel m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.OrderId != default) { w.WriteGuid(2, m.OrderId); }
    }
    /// <summary>
    /// The decode rules match ReadStoreAuthorize without the bool field.
    /// </summary>
    public static StoreCancel ReadStoreCancel(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        Guid f2 = default;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadGuid(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StoreCancel { CommandId = f1, OrderId = f2 };
    }

    /// <summary>
    /// There are no constraints, so every StoreCancel passes.
    /// </summary>
    public static ContractViolation? Validate(StoreCancel m)
    {
        return null;
    }

    /// <summary>
    /// ItemId is omitted when null or empty and reads back as "".
    /// </summary>
    public static void Write(ProtoWriter w, StoreCheckout m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (!string.IsNullOrEmpty(m.ItemId)) { w.WriteString(2, m.ItemId); }
    }
    /// <summary>
    /// Field 2 must be Len. Under any other wire type it is skipped and ItemId stays "".
    /// </summary>
    public static StoreCheckout ReadStoreCheckout(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        string f2 = "";
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StoreCheckout { CommandId = f1, ItemId = f2 };
    }

    /// <summary>
    /// Only ItemId is bounded, at 64 chars.
    /// </summary>
    public static ContractViolation? Validate(StoreCheckout m)
    {
        if (m.ItemId is { } __f_ItemId && __f_ItemId.Length > 64) { return new ContractViolation("StoreCheckout", "ItemId", "max_length"); }
        return null;
    }

    /// <summary>
    /// Quantity follows the same zero and NaN rule as StartSupplying. All is written only when
    /// true.
    /// </summary>
    public static void Write(ProtoWriter w, StoreInStorage m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(2, m.Item); }
        if (m.Quantity != 0) { w.WriteDouble(3, m.Quantity); }
        if (m.All) { w.WriteBool(4, m.All); }
    }
    /// <summary>
    /// Quantity is read only from a Fixed64 field 3, and All only from a Varint field 4.
    /// </summary>
    public static StoreInStorage ReadStoreInStorage(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        string f2 = "";
        double f3 = 0;
        bool f4 = false;
        while (r.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); continue; } break;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); continue; } break;
                case 3: if (wt == WireType.Fixed64) { f3 = r.ReadDouble(); continue; } break;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadBool(); continue; } break;
            }
            r.Skip(wt);
        }
        return new StoreInStorage { CommandId = f1, Item = f2, Quantity = f3, All = f4 };
    }

    /// <summary>
    /// Only Item is bounded, at 64 chars. Quantity and All are not checked against each other.
    /// </summary>
    public static ContractViolation? Validate(StoreInStorage m)
    {
        if (m.Item is { } __f_Item && __f_Item.Length > 64) { return new ContractViolation("StoreInStorage", "Item", "max_length"); }
        return null;
    }
}
