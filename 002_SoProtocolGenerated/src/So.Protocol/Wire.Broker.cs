/*
 * Encodes, decodes and checks the BoardResult, BoardsQuery, BoardStart, BoardsView, BodyInfo,
 * BodyMarks and Broker* messages in a protobuf-style tag and wire-type format, as one part of the
 * static Wire class. Each Write overload emits only the fields whose value differs from the type
 * default, each under its own field number and in ascending tag order. Each Read method walks the
 * tags of a byte span with a ProtoReader, keeps the fields whose number and wire type both match,
 * and skips the rest. It then builds the message from locals that start at those same defaults, so
 * a field the writer left out reads back as its default. Nested messages are written through
 * WriteMessage and read back by slicing out their bytes and calling the matching Read method. The
 * Validate overloads check length limits and return the first ContractViolation found, or null.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using So.Contracts;
namespace So.Protocol;
public static partial class Wire
{
/// <summary>
/// Decodes a BoardResult by reading tag and wire-type pairs until TryReadTag reports the span is
/// used up. A field is taken only when both its number and its wire type match. A known number that
/// arrives with another wire type falls to the default branch and is skipped like an unknown tag.
/// If a number repeats, the later value overwrites the earlier one.
/// </summary>
public static BoardResult ReadBoardResult(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    // These locals start at the values a writer omits, so any absent field decodes as zero, false
    // or the zero enum member.
    uint targetShipId = 0;
    BoardActionCode action = 0;
    bool success = false;
    bool cancelled = false;
    bool destroyed = false;
    int percent = 0;
    double amount = 0;
    uint prizeFleetId = 0;
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Varint:
                targetShipId = r.ReadUInt32();
                break;
            case 2 when wt == WireType.Varint:
                // The integer is cast to the enum without a range check, so a number with no named
                // member is kept as it is.
                action = (BoardActionCode)r.ReadInt32();
                break;
            case 3 when wt == WireType.Varint:
                success = r.ReadBool();
                break;
            case 4 when wt == WireType.Varint:
                cancelled = r.ReadBool();
                break;
            case 5 when wt == WireType.Varint:
                destroyed = r.ReadBool();
                break;
            case 6 when wt == WireType.Varint:
                percent = r.ReadInt32();
                break;
            // Amount is the only field here sent as an 8-byte Fixed64 double; the other fields are
            // varints.
            case 7 when wt == WireType.Fixed64:
                amount = r.ReadDouble();
                break;
            case 8 when wt == WireType.Varint:
                prizeFleetId = r.ReadUInt32();
                break;
            // Skip consumes the payload in the way its wire type dictates, so the next TryReadTag
            // starts on a tag boundary.
            default:
                r.Skip(wt);
                break;
        }
    }
    // The result is built only after the whole span is read, so field order on the wire does not
    // matter.
    return new BoardResult
    {
        TargetShipId = targetShipId,
        Action = action,
        Success = success,
        Cancelled = cancelled,
        Destroyed = destroyed,
        Percent = percent,
        Amount = amount,
        PrizeFleetId = prizeFleetId,
    };
}

/// <summary>
/// No BoardResult field has a constraint here, so every instance passes.
/// </summary>
public static ContractViolation? Validate(BoardResult m)
{
    return null;
}

/// <summary>
/// Writes field 1 only when CommandId is not Guid.Empty, so for an empty Guid this method writes
/// nothing and ReadBoardsQuery yields Guid.Empty again.
/// </summary>
public static void Write(ProtoWriter w, BoardsQuery m)
{
    if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
}
public static BoardsQuery ReadBoardsQuery(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    Guid commandId = default;
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            // Guid fields are accepted only with the length-delimited wire type; any other wire
            // type for tag 1 is skipped and CommandId stays empty.
            case 1 when wt == WireType.Len:
                commandId = r.ReadGuid();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    return new BoardsQuery { CommandId = commandId };
}
public static ContractViolation? Validate(BoardsQuery m)
{
    return null;
}

/// <summary>
/// Emits tags 1 to 4, each only when it is non-default. Action is compared with 0 and sent as its
/// int value, so the zero enum member is never on the wire.
/// </summary>
public static void Write(ProtoWriter w, BoardStart m)
{
    if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    if (m.TargetShipId != default) w.WriteUInt32(2, m.TargetShipId);
    if (m.Action != 0) w.WriteInt32(3, (int)m.Action);
    if (m.AbandonFleetId != default) w.WriteUInt32(4, m.AbandonFleetId);
}
/// <summary>
/// Mirrors the BoardStart writer. Tag 1 is read as a length-delimited Guid and tags 2 to 4 as
/// varints, and each maps back to the property it was written from.
/// </summary>
public static BoardStart ReadBoardStart(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    Guid commandId = default;
    uint targetShipId = 0;
    BoardActionCode action = 0;
    uint abandonFleetId = 0;
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Len:
                commandId = r.ReadGuid();
                break;
            case 2 when wt == WireType.Varint:
                targetShipId = r.ReadUInt32();
                break;
            case 3 when wt == WireType.Varint:
                action = (BoardActionCode)r.ReadInt32();
                break;
            case 4 when wt == WireType.Varint:
                abandonFleetId = r.ReadUInt32();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    return new BoardStart
    {
        CommandId = commandId,
        TargetShipId = targetShipId,
        Action = action,
        AbandonFleetId = abandonFleetId,
    };
}
public static ContractViolation? Validate(BoardStart m)
{
    return null;
}

/// <summary>
/// Writes each board as its own tag-3 nested message, in array order. The lambda lets overload
/// resolution pick the Write overload for the element type. A null Boards array writes nothing,
/// exactly as an empty one does.
/// </summary>
public static void Write(ProtoWriter w, BoardsView m)
{
    if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    if (m.SystemId != default) w.WriteUInt32(2, m.SystemId);
    if (m.Boards != null) foreach (var it in m.Boards) w.WriteMessage(3, it, (s, x) => Write(s, x));
    if (m.AtUnixSeconds != default) w.WriteInt64(4, m.AtUnixSeconds);
}
public static BoardsView ReadBoardsView(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    Guid commandId = default;
    uint systemId = 0;
    // Collects every tag-3 occurrence in arrival order. The list exists even when no board
    // arrives.
    var list_3 = new System.Collections.Generic.List<JobBoard>();
    long atUnixSeconds = 0;
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Len:
                commandId = r.ReadGuid();
                break;
            case 2 when wt == WireType.Varint:
                systemId = r.ReadUInt32();
                break;
            case 3 when wt == WireType.Len:
                // ReadBytesSpan yields the nested message's bytes, and ReadJobBoard parses them
                // with a reader of its own, apart from the outer loop's position.
                list_3.Add(ReadJobBoard(r.ReadBytesSpan()));
                break;
            case 4 when wt == WireType.Varint:
                atUnixSeconds = r.ReadInt64();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    // Boards is always a non-null array here, empty when no tag 3 was seen. A null Boards on the
    // writing side therefore comes back as an empty array.
    return new BoardsView
    {
        CommandId = commandId,
        SystemId = systemId,
        Boards = list_3.ToArray(),
        AtUnixSeconds = atUnixSeconds,
    };
}
/// <summary>
/// Checks the count first, then validates each board in order and stops at the first violation. For
/// example, 17 boards fail on max_length before any single board is inspected. With 3 boards, the
/// second board's violation is returned and the third is never checked.
/// </summary>
public static ContractViolation? Validate(BoardsView m)
{
    if (m.Boards is { Length: > 16 }) return new ContractViolation("BoardsView", "Boards", "max_length");
    if (m.Boards != null) foreach (var it in m.Boards) { var e = Validate(it); if (e != null) return e; }
    return null;
}

/// <summary>
/// Strings are skipped when null or empty, and doubles are skipped when they equal zero. Because
/// -0.0 equals 0.0, a negative zero is not written and reads back as positive zero, while NaN
/// compares unequal to zero and is written.
/// </summary>
public static void Write(ProtoWriter w, BodyInfo m)
{
    if (m.Id != default) w.WriteUInt32(1, m.Id);
    if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
    if (m.X != default) w.WriteDouble(3, m.X);
    if (m.Y != default) w.WriteDouble(4, m.Y);
    if (m.Radius != default) w.WriteDouble(5, m.Radius);
    // Kind and Landing are compared with 0 and sent as their int values, so their zero members are
    // never written.
    if (m.Kind != 0) w.WriteInt32(6, (int)m.Kind);
    if (m.ProtectedRadius != default) w.WriteDouble(7, m.ProtectedRadius);
    if (m.NoDock != default) w.WriteBool(8, m.NoDock);
    if (m.Landing != 0) w.WriteInt32(9, (int)m.Landing);
    if (m.BeltWidth != default) w.WriteDouble(10, m.BeltWidth);
    if (!string.IsNullOrEmpty(m.Tag)) w.WriteString(11, m.Tag);
}
/// <summary>
/// Decodes BodyInfo. Name and the tag-11 string start as empty strings, so a null string on the
/// writing side reads back as "", not null.
/// </summary>
public static BodyInfo ReadBodyInfo(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    uint id = 0;
    string name = "";
    double x = 0;
    double y = 0;
    double radius = 0;
    BodyKind kind = 0;
    double protectedRadius = 0;
    bool noDock = false;
    LandingCode landing = 0;
    double beltWidth = 0;
    // Named bodyTag because tag is already the loop's out variable that holds the field number.
    string bodyTag = "";
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Varint:
                id = r.ReadUInt32();
                break;
            case 2 when wt == WireType.Len:
                name = r.ReadString();
                break;
            case 3 when wt == WireType.Fixed64:
                x = r.ReadDouble();
                break;
            case 4 when wt == WireType.Fixed64:
                y = r.ReadDouble();
                break;
            case 5 when wt == WireType.Fixed64:
                radius = r.ReadDouble();
                break;
            case 6 when wt == WireType.Varint:
                kind = (BodyKind)r.ReadInt32();
                break;
            case 7 when wt == WireType.Fixed64:
                protectedRadius = r.ReadDouble();
                break;
            case 8 when wt == WireType.Varint:
                noDock = r.ReadBool();
                break;
            case 9 when wt == WireType.Varint:
                landing = (LandingCode)r.ReadInt32();
                break;
            case 10 when wt == WireType.Fixed64:
                beltWidth = r.ReadDouble();
                break;
            case 11 when wt == WireType.Len:
                bodyTag = r.ReadString();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    return new BodyInfo
    {
        Id = id,
        Name = name,
        X = x,
        Y = y,
        Radius = radius,
        Kind = kind,
        ProtectedRadius = protectedRadius,
        NoDock = noDock,
        Landing = landing,
        BeltWidth = beltWidth,
        Tag = bodyTag,
    };
}
/// <summary>
/// The limits count UTF-16 chars through Length: Name may have up to 64 and Tag up to 32. Name is
/// checked first, so when both are too long only the Name violation is returned. A null string
/// passes.
/// </summary>
public static ContractViolation? Validate(BodyInfo m)
{
    if (m.Name is { Length: > 64 }) return new ContractViolation("BodyInfo", "Name", "max_length");
    if (m.Tag is { Length: > 32 }) return new ContractViolation("BodyInfo", "Tag", "max_length");
    return null;
}

/// <summary>
/// Writes each element of each array as its own varint field under the array's tag, one tag per
/// value rather than one packed block. The three arrays are written independently, and nothing here
/// ties their lengths together.
/// </summary>
public static void Write(ProtoWriter w, BodyMarks m)
{
    if (m.SystemIds != null) foreach (var it in m.SystemIds) w.WriteUInt32(1, it);
    if (m.BodyIds != null) foreach (var it in m.BodyIds) w.WriteUInt32(2, it);
    if (m.Marks != null) foreach (var it in m.Marks) w.WriteInt32(3, it);
}
/// <summary>
/// Appends every occurrence of tags 1, 2 and 3 to its own list in arrival order. Only the Varint
/// wire type is accepted, so a packed length-delimited run for these tags goes to the default
/// branch and is skipped.
/// </summary>
public static BodyMarks ReadBodyMarks(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    var list_0 = new System.Collections.Generic.List<uint>();
    var list_1 = new System.Collections.Generic.List<uint>();
    var list_2 = new System.Collections.Generic.List<int>();
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Varint:
                list_0.Add(r.ReadUInt32());
                break;
            case 2 when wt == WireType.Varint:
                list_1.Add(r.ReadUInt32());
                break;
            case 3 when wt == WireType.Varint:
                list_2.Add(r.ReadInt32());
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    // Each array is non-null after reading, empty when its tag never appeared.
    return new BodyMarks
    {
        SystemIds = list_0.ToArray(),
        BodyIds = list_1.ToArray(),
        Marks = list_2.ToArray(),
    };
}
/// <summary>
/// Each array is limited to 32 entries on its own, and they are checked in field order. Arrays of
/// unequal lengths pass.
/// </summary>
public static ContractViolation? Validate(BodyMarks m)
{
    if (m.SystemIds is { Length: > 32 }) return new ContractViolation("BodyMarks", "SystemIds", "max_length");
    if (m.BodyIds is { Length: > 32 }) return new ContractViolation("BodyMarks", "BodyIds", "max_length");
    if (m.Marks is { Length: > 32 }) return new ContractViolation("BodyMarks", "Marks", "max_length");
    return null;
}

/// <summary>
/// Writes up to thirteen fields in tag order. CommandId and TargetId go out as Guids, Quantity as a
/// double, Price and Reserve as Int64 varints, and the rest as varints. A false Auction, a zero
/// Days or a zero Price is omitted and reads back as the same default.
/// </summary>
public static void Write(ProtoWriter w, BrokerCommand m)
{
    if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    if (m.Kind != 0) w.WriteInt32(2, (int)m.Kind);
    if (m.SystemId != default) w.WriteUInt32(3, m.SystemId);
    if (m.BodyId != default) w.WriteUInt32(4, m.BodyId);
    if (!string.IsNullOrEmpty(m.Item)) w.WriteString(5, m.Item);
    if (m.Quantity != default) w.WriteDouble(6, m.Quantity);
    if (m.Price != default) w.WriteInt64(7, m.Price);
    if (m.Days != default) w.WriteInt32(8, m.Days);
    if (m.Auction != default) w.WriteBool(9, m.Auction);
    if (m.Reserve != default) w.WriteInt64(10, m.Reserve);
    if (m.TargetId != default) w.WriteGuid(11, m.TargetId);
    if (m.DeliverSystem != default) w.WriteUInt32(12, m.DeliverSystem);
    if (m.DeliverBody != default) w.WriteUInt32(13, m.DeliverBody);
}
/// <summary>
/// Decodes every field the BrokerCommand writer emits, with the same tag and wire type. A mismatch
/// on either leaves that field at its default, and a repeated tag keeps its last value.
/// </summary>
public static BrokerCommand ReadBrokerCommand(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    Guid commandId = default;
    BrokerCommandCode kind = 0;
    uint systemId = 0;
    uint bodyId = 0;
    string item = "";
    double quantity = 0;
    long price = 0;
    int days = 0;
    bool auction = false;
    long reserve = 0;
    Guid targetId = default;
    uint deliverSystem = 0;
    uint deliverBody = 0;
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Len:
                commandId = r.ReadGuid();
                break;
            case 2 when wt == WireType.Varint:
                // Kind is cast from the raw int without checking it names a BrokerCommandCode
                // member.
                kind = (BrokerCommandCode)r.ReadInt32();
                break;
            case 3 when wt == WireType.Varint:
                systemId = r.ReadUInt32();
                break;
            case 4 when wt == WireType.Varint:
                bodyId = r.ReadUInt32();
                break;
            case 5 when wt == WireType.Len:
                item = r.ReadString();
                break;
            case 6 when wt == WireType.Fixed64:
                quantity = r.ReadDouble();
                break;
            case 7 when wt == WireType.Varint:
                price = r.ReadInt64();
                break;
            case 8 when wt == WireType.Varint:
                days = r.ReadInt32();
                break;
            case 9 when wt == WireType.Varint:
                auction = r.ReadBool();
                break;
            case 10 when wt == WireType.Varint:
                reserve = r.ReadInt64();
                break;
            case 11 when wt == WireType.Len:
                targetId = r.ReadGuid();
                break;
            case 12 when wt == WireType.Varint:
                deliverSystem = r.ReadUInt32();
                break;
            case 13 when wt == WireType.Varint:
                deliverBody = r.ReadUInt32();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    return new BrokerCommand
    {
        CommandId = commandId,
        Kind = kind,
        SystemId = systemId,
        BodyId = bodyId,
        Item = item,
        Quantity = quantity,
        Price = price,
        Days = days,
        Auction = auction,
        Reserve = reserve,
        TargetId = targetId,
        DeliverSystem = deliverSystem,
        DeliverBody = deliverBody,
    };
}
/// <summary>
/// Only Item is bounded, at 64 chars. Quantity, Price, Days and Reserve are not range-checked here.
/// </summary>
public static ContractViolation? Validate(BrokerCommand m)
{
    if (m.Item is { Length: > 64 }) return new ContractViolation("BrokerCommand", "Item", "max_length");
    return null;
}

/// <summary>
/// Fields 5 and 10 to 12 are flags, and each is sent only when true. TopBid, NextBid and Bids are
/// omitted when zero, so a listing with no bids carries none of them.
/// </summary>
public static void Write(ProtoWriter w, BrokerListingInfo m)
{
    if (m.Id != default) w.WriteGuid(1, m.Id);
    if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2, m.Item);
    if (m.Quantity != default) w.WriteDouble(3, m.Quantity);
    if (m.Price != default) w.WriteInt64(4, m.Price);
    if (m.Auction != default) w.WriteBool(5, m.Auction);
    if (m.TopBid != default) w.WriteInt64(6, m.TopBid);
    if (m.NextBid != default) w.WriteInt64(7, m.NextBid);
    if (m.Bids != default) w.WriteInt32(8, m.Bids);
    if (m.EndsUnix != default) w.WriteInt64(9, m.EndsUnix);
    if (m.Yours != default) w.WriteBool(10, m.Yours);
    if (m.YouLead != default) w.WriteBool(11, m.YouLead);
    if (m.HasReserve != default) w.WriteBool(12, m.HasReserve);
    if (!string.IsNullOrEmpty(m.Label)) w.WriteString(13, m.Label);
}
/// <summary>
/// Decodes one listing. ReadBrokerView calls it for each tag-4 entry, on that entry's own bytes.
/// </summary>
public static BrokerListingInfo ReadBrokerListingInfo(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    Guid id = default;
    string item = "";
    double quantity = 0;
    long price = 0;
    bool auction = false;
    long topBid = 0;
    long nextBid = 0;
    int bids = 0;
    long endsUnix = 0;
    bool yours = false;
    bool youLead = false;
    bool hasReserve = false;
    // Label and item default to "", matching the writer, which skips null and empty strings alike.
    string label = "";
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Len:
                id = r.ReadGuid();
                break;
            case 2 when wt == WireType.Len:
                item = r.ReadString();
                break;
            case 3 when wt == WireType.Fixed64:
                quantity = r.ReadDouble();
                break;
            case 4 when wt == WireType.Varint:
                price = r.ReadInt64();
                break;
            case 5 when wt == WireType.Varint:
                auction = r.ReadBool();
                break;
            case 6 when wt == WireType.Varint:
                topBid = r.ReadInt64();
                break;
            case 7 when wt == WireType.Varint:
                nextBid = r.ReadInt64();
                break;
            case 8 when wt == WireType.Varint:
                bids = r.ReadInt32();
                break;
            case 9 when wt == WireType.Varint:
                endsUnix = r.ReadInt64();
                break;
            case 10 when wt == WireType.Varint:
                yours = r.ReadBool();
                break;
            case 11 when wt == WireType.Varint:
                youLead = r.ReadBool();
                break;
            case 12 when wt == WireType.Varint:
                hasReserve = r.ReadBool();
                break;
            case 13 when wt == WireType.Len:
                label = r.ReadString();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    return new BrokerListingInfo
    {
        Id = id,
        Item = item,
        Quantity = quantity,
        Price = price,
        Auction = auction,
        TopBid = topBid,
        NextBid = nextBid,
        Bids = bids,
        EndsUnix = endsUnix,
        Yours = yours,
        YouLead = youLead,
        HasReserve = hasReserve,
        Label = label,
    };
}
/// <summary>
/// Item and Label are each limited to 64 chars, and Item is checked first.
/// </summary>
public static ContractViolation? Validate(BrokerListingInfo m)
{
    if (m.Item is { Length: > 64 }) return new ContractViolation("BrokerListingInfo", "Item", "max_length");
    if (m.Label is { Length: > 64 }) return new ContractViolation("BrokerListingInfo", "Label", "max_length");
    return null;
}

/// <summary>
/// A query writes at most three fields. A zero SystemId or BodyId is left out and decodes back to
/// zero.
/// </summary>
public static void Write(ProtoWriter w, BrokerQuery m)
{
    if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    if (m.SystemId != default) w.WriteUInt32(2, m.SystemId);
    if (m.BodyId != default) w.WriteUInt32(3, m.BodyId);
}
public static BrokerQuery ReadBrokerQuery(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    Guid commandId = default;
    uint systemId = 0;
    uint bodyId = 0;
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Len:
                commandId = r.ReadGuid();
                break;
            case 2 when wt == WireType.Varint:
                systemId = r.ReadUInt32();
                break;
            case 3 when wt == WireType.Varint:
                bodyId = r.ReadUInt32();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    return new BrokerQuery
    {
        CommandId = commandId,
        SystemId = systemId,
        BodyId = bodyId,
    };
}
public static ContractViolation? Validate(BrokerQuery m)
{
    return null;
}

/// <summary>
/// Kind uses BrokerCommandCode, the same enum BrokerCommand carries. Credits, Fee and Balance go
/// out as Int64 varints and Quantity as a double, each only when non-zero.
/// </summary>
public static void Write(ProtoWriter w, BrokerResult m)
{
    if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    if (m.Kind != 0) w.WriteInt32(2, (int)m.Kind);
    if (m.Credits != default) w.WriteInt64(3, m.Credits);
    if (m.Fee != default) w.WriteInt64(4, m.Fee);
    if (m.Quantity != default) w.WriteDouble(5, m.Quantity);
    if (m.Balance != default) w.WriteInt64(6, m.Balance);
}
/// <summary>
/// Reads back the six BrokerResult fields with the tags and wire types the writer used. Anything
/// else is skipped.
/// </summary>
public static BrokerResult ReadBrokerResult(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    Guid commandId = default;
    BrokerCommandCode kind = 0;
    long credits = 0;
    long fee = 0;
    double quantity = 0;
    long balance = 0;
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Len:
                commandId = r.ReadGuid();
                break;
            case 2 when wt == WireType.Varint:
                kind = (BrokerCommandCode)r.ReadInt32();
                break;
            case 3 when wt == WireType.Varint:
                credits = r.ReadInt64();
                break;
            case 4 when wt == WireType.Varint:
                fee = r.ReadInt64();
                break;
            case 5 when wt == WireType.Fixed64:
                quantity = r.ReadDouble();
                break;
            case 6 when wt == WireType.Varint:
                balance = r.ReadInt64();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    return new BrokerResult
    {
        CommandId = commandId,
        Kind = kind,
        Credits = credits,
        Fee = fee,
        Quantity = quantity,
        Balance = balance,
    };
}
/// <summary>
/// Any BrokerResult passes, because no field is bounded here.
/// </summary>
public static ContractViolation? Validate(BrokerResult m)
{
    return null;
}

/// <summary>
/// Writes four arrays as repeated nested messages under tags 4, 5, 6 and 13, between the scalar
/// fields in tag order. Elements keep their array order. Each lambda resolves to the Write overload
/// for its element type. A null array writes nothing.
/// </summary>
public static void Write(ProtoWriter w, BrokerView m)
{
    if (m.SystemId != default) w.WriteUInt32(1, m.SystemId);
    if (m.BodyId != default) w.WriteUInt32(2, m.BodyId);
    if (m.Remote != default) w.WriteBool(3, m.Remote);
    if (m.Listings != null) foreach (var it in m.Listings) w.WriteMessage(4, it, (s, x) => Write(s, x));
    if (m.Orders != null) foreach (var it in m.Orders) w.WriteMessage(5, it, (s, x) => Write(s, x));
    if (m.Storage != null) foreach (var it in m.Storage) w.WriteMessage(6, it, (s, x) => Write(s, x));
    if (m.StorageTonnes != default) w.WriteDouble(7, m.StorageTonnes);
    if (m.StorageCapacity != default) w.WriteDouble(8, m.StorageCapacity);
    if (m.OrdersUsed != default) w.WriteInt32(9, m.OrdersUsed);
    if (m.OrdersLimit != default) w.WriteInt32(10, m.OrdersLimit);
    if (m.RemoteUsed != default) w.WriteInt32(11, m.RemoteUsed);
    if (m.RemoteLimit != default) w.WriteInt32(12, m.RemoteLimit);
    if (m.Lines != null) foreach (var it in m.Lines) w.WriteMessage(13, it, (s, x) => Write(s, x));
    if (m.SaleFee != default) w.WriteDouble(14, m.SaleFee);
    if (m.ServerTimeUnix != default) w.WriteInt64(15, m.ServerTimeUnix);
}
/// <summary>
/// The lists for tags 4, 5, 6 and 13 grow as entries arrive. Tags need not be contiguous on the
/// wire, so an entry of one list may arrive between two of another and still lands in its own list,
/// in arrival order.
/// </summary>
public static BrokerView ReadBrokerView(ReadOnlySpan<byte> data)
{
    var r = new ProtoReader(data);
    uint systemId = 0;
    uint bodyId = 0;
    bool remote = false;
    var list_4 = new System.Collections.Generic.List<BrokerListingInfo>();
    var list_5 = new System.Collections.Generic.List<BuyOrderInfo>();
    var list_6 = new System.Collections.Generic.List<ItemStack>();
    double storageTonnes = 0;
    double storageCapacity = 0;
    int ordersUsed = 0;
    int ordersLimit = 0;
    int remoteUsed = 0;
    int remoteLimit = 0;
    var list_13 = new System.Collections.Generic.List<MarketLine>();
    double saleFee = 0;
    long serverTimeUnix = 0;
    while (r.TryReadTag(out var tag, out var wt))
    {
        switch (tag)
        {
            case 1 when wt == WireType.Varint:
                systemId = r.ReadUInt32();
                break;
            case 2 when wt == WireType.Varint:
                bodyId = r.ReadUInt32();
                break;
            case 3 when wt == WireType.Varint:
                remote = r.ReadBool();
                break;
            case 4 when wt == WireType.Len:
                // Each nested entry is parsed from its own slice of the input by the Read method
                // for that element type.
                list_4.Add(ReadBrokerListingInfo(r.ReadBytesSpan()));
                break;
            case 5 when wt == WireType.Len:
                list_5.Add(ReadBuyOrderInfo(r.ReadBytesSpan()));
                break;
            case 6 when wt == WireType.Len:
                list_6.Add(ReadItemStack(r.ReadBytesSpan()));
                break;
            case 7 when wt == WireType.Fixed64:
                storageTonnes = r.ReadDouble();
                break;
            case 8 when wt == WireType.Fixed64:
                storageCapacity = r.ReadDouble();
                break;
            case 9 when wt == WireType.Varint:
                ordersUsed = r.ReadInt32();
                break;
            case 10 when wt == WireType.Varint:
                ordersLimit = r.ReadInt32();
                break;
            case 11 when wt == WireType.Varint:
                remoteUsed = r.ReadInt32();
                break;
            case 12 when wt == WireType.Varint:
                remoteLimit = r.ReadInt32();
                break;
            case 13 when wt == WireType.Len:
                list_13.Add(ReadMarketLine(r.ReadBytesSpan()));
                break;
            case 14 when wt == WireType.Fixed64:
                saleFee = r.ReadDouble();
                break;
            case 15 when wt == WireType.Varint:
                serverTimeUnix = r.ReadInt64();
                break;
            default:
                r.Skip(wt);
                break;
        }
    }
    // All four arrays come back non-null, empty when their tag never appeared. No limits are
    // checked while decoding; that is left to the Validate overloads.
    return new BrokerView
    {
        SystemId = systemId,
        BodyId = bodyId,
        Remote = remote,
        Listings = list_4.ToArray(),
        Orders = list_5.ToArray(),
        Storage = list_6.ToArray(),
        StorageTonnes = storageTonnes,
        StorageCapacity = storageCapacity,
        OrdersUsed = ordersUsed,
        OrdersLimit = ordersLimit,
        RemoteUsed = remoteUsed,
        RemoteLimit = remoteLimit,
        Lines = list_13.ToArray(),
        SaleFee = saleFee,
        ServerTimeUnix = serverTimeUnix,
    };
}
}
