/*
 * Encodes, decodes and checks several message records in a protobuf-style format of field numbers
 * and wire types, using the shared ProtoWriter and ProtoReader. Each message has a Write overload
 * that emits only fields holding non-default values, a Read method that walks the tags and fills
 * locals starting from defaults, and a Validate overload that returns the first length-limit
 * breach or null. Nested messages are written through WriteMessage with a callback to the matching
 * Write overload. They are read by handing the length-delimited payload span to that message's own
 * Read method. Read and Validate are separate steps, so decoding alone enforces no limits.
 */
using System;
using So.Contracts;
namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Decodes a TextItemInfo from its payload bytes; fields missing from the input keep the
    /// defaults set below, so Label comes back as "" and Text as null when fields 2 and 6 are
    /// absent.
    /// </summary>
    public static TextItemInfo ReadTextItemInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid itemId = default;
        string label = "";
        uint language = 0;
        bool readable = false;
        bool studied = false;
        AlienText? text = null;
        // Runs until TryReadTag reports no further tag; each tag yields the field number and the
        // wire type that decide how the value after it is read.
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                // The when guard also checks the wire type, so a field 1 sent with any type other
                // than Len fails the guard, falls to default and is skipped instead of being
                // misread.
                case 1 when wt == WireType.Len: itemId = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: label = r.ReadString(); break;
                case 3 when wt == WireType.Varint: language = r.ReadUInt32(); break;
                case 4 when wt == WireType.Varint: readable = r.ReadBool(); break;
                case 5 when wt == WireType.Varint: studied = r.ReadBool(); break;
                // ReadBytesSpan returns the length-delimited payload, which ReadAlienText parses
                // on its own; if field 6 appears twice, the later one replaces the earlier.
                case 6 when wt == WireType.Len: text = ReadAlienText(r.ReadBytesSpan()); break;
                // Unknown field numbers and wrong wire types are both skipped by Skip, so extra
                // fields from a sender do not stop the rest of the message from decoding.
                default: r.Skip(wt); break;
            }
        }
        return new TextItemInfo { ItemId = itemId, Label = label, Language = language, Readable = readable, Studied = studied, Text = text };
    }

    /// <summary>
    /// Returns the first breach found, or null. Label is checked first, and Text is checked through
    /// its own Validate overload only when Label passes; a 65-character Label therefore reports
    /// Label even if Text is also invalid.
    /// </summary>
    public static ContractViolation? Validate(TextItemInfo m)
    {
        if (m.Label != null && m.Label.Length > 64) return new ContractViolation("TextItemInfo", "Label", "max_length");
        if (m.Text != null)
        {
            var nested = Validate(m.Text);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Writes each field only when it differs from its default, so zero, false, empty or null
    /// values take no bytes and read back as the same defaults. A double of -0.0 compares equal to
    /// 0 and is omitted, so it reads back as 0; NaN compares unequal and is written.
    /// </summary>
    public static void Write(ProtoWriter w, ThroatReadingInfo m)
    {
        if (m.ReadingId != System.Guid.Empty) { w.WriteGuid(1, m.ReadingId); }
        if (m.ExitSystem != 0) { w.WriteUInt32(2, m.ExitSystem); }
        if (m.ExitX != 0) { w.WriteDouble(3, m.ExitX); }
        if (m.ExitY != 0) { w.WriteDouble(4, m.ExitY); }
        if (m.ClosesTick != 0) { w.WriteInt64(5, m.ClosesTick); }
        if (m.SecondsLeft != 0) { w.WriteInt64(6, m.SecondsLeft); }
        if (m.Exact) { w.WriteBool(7, m.Exact); }
        if (m.MassLimit != 0) { w.WriteDouble(8, m.MassLimit); }
        // Each hazard string becomes its own field 9 entry, in array order; a null array writes
        // nothing, and reading gives an empty array.
        if (m.Hazards != null) { foreach (var _x in m.Hazards) { w.WriteString(9, _x); } }
        if (m.Second) { w.WriteBool(10, m.Second); }
        // Null and empty are treated alike and omitted, so a null From reads back as "".
        if (!string.IsNullOrEmpty(m.From)) { w.WriteString(11, m.From); }
        if (m.MouthSystem != 0) { w.WriteUInt32(12, m.MouthSystem); }
        if (m.Low != 0) { w.WriteInt64(13, m.Low); }
        if (m.High != 0) { w.WriteInt64(14, m.High); }
        if (m.AreaX != 0) { w.WriteDouble(15, m.AreaX); }
        if (m.AreaY != 0) { w.WriteDouble(16, m.AreaY); }
        if (m.AreaRadius != 0) { w.WriteDouble(17, m.AreaRadius); }
        if (m.Danger != 0) { w.WriteInt32(18, m.Danger); }
        if (m.Kind != 0) { w.WriteInt32(19, m.Kind); }
        if (m.FromScan) { w.WriteBool(20, m.FromScan); }
    }

    /// <summary>
    /// Decodes a ThroatReadingInfo; scalar fields that repeat keep the last value read, while field
    /// 9 gathers every occurrence.
    /// </summary>
    public static ThroatReadingInfo ReadThroatReadingInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid readingId = default;
        uint exitSystem = 0;
        double exitX = 0;
        double exitY = 0;
        long closesTick = 0;
        long secondsLeft = 0;
        bool exact = false;
        double massLimit = 0;
        // Collects field 9 values in arrival order; with no field 9 the result is an empty array,
        // never null.
        var _hazards = new System.Collections.Generic.List<string>();
        bool second = false;
        string from = "";
        uint mouthSystem = 0;
        long low = 0;
        long high = 0;
        double areaX = 0;
        double areaY = 0;
        double areaRadius = 0;
        int danger = 0;
        int kind = 0;
        bool fromScan = false;
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                case 1 when wt == WireType.Len: readingId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: exitSystem = r.ReadUInt32(); break;
                // Double fields are accepted only as Fixed64, the eight-byte form WriteDouble is
                // paired with here; the same wire type then appears with a different number and
                // any other encoding is skipped.
                case 3 when wt == WireType.Fixed64: exitX = r.ReadDouble(); break;
                case 4 when wt == WireType.Fixed64: exitY = r.ReadDouble(); break;
                case 5 when wt == WireType.Varint: closesTick = r.ReadInt64(); break;
                case 6 when wt == WireType.Varint: secondsLeft = r.ReadInt64(); break;
                case 7 when wt == WireType.Varint: exact = r.ReadBool(); break;
                case 8 when wt == WireType.Fixed64: massLimit = r.ReadDouble(); break;
                // No count cap is applied while reading, so more than eight hazards decode fine
                // and are only caught later by Validate.
                case 9 when wt == WireType.Len: _hazards.Add(r.ReadString()); break;
                case 10 when wt == WireType.Varint: second = r.ReadBool(); break;
                case 11 when wt == WireType.Len: from = r.ReadString(); break;
                case 12 when wt == WireType.Varint: mouthSystem = r.ReadUInt32(); break;
                case 13 when wt == WireType.Varint: low = r.ReadInt64(); break;
                case 14 when wt == WireType.Varint: high = r.ReadInt64(); break;
                case 15 when wt == WireType.Fixed64: areaX = r.ReadDouble(); break;
                case 16 when wt == WireType.Fixed64: areaY = r.ReadDouble(); break;
                case 17 when wt == WireType.Fixed64: areaRadius = r.ReadDouble(); break;
                case 18 when wt == WireType.Varint: danger = r.ReadInt32(); break;
                case 19 when wt == WireType.Varint: kind = r.ReadInt32(); break;
                case 20 when wt == WireType.Varint: fromScan = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new ThroatReadingInfo
        {
            ReadingId = readingId,
            ExitSystem = exitSystem,
            ExitX = exitX,
            ExitY = exitY,
            ClosesTick = closesTick,
            SecondsLeft = secondsLeft,
            Exact = exact,
            MassLimit = massLimit,
            Hazards = _hazards.ToArray(),
            Second = second,
            From = from,
            MouthSystem = mouthSystem,
            Low = low,
            High = high,
            AreaX = areaX,
            AreaY = areaY,
            AreaRadius = areaRadius,
            Danger = danger,
            Kind = kind,
            FromScan = fromScan,
        };
    }

    /// <summary>
    /// Checks Hazards before From and returns at the first breach: at most 8 hazard entries and a
    /// From of at most 32 characters. The single hazard strings have no length check.
    /// </summary>
    public static ContractViolation? Validate(ThroatReadingInfo m)
    {
        if (m.Hazards != null && m.Hazards.Length > 8) return new ContractViolation("ThroatReadingInfo", "Hazards", "max_length");
        if (m.From != null && m.From.Length > 32) return new ContractViolation("ThroatReadingInfo", "From", "max_length");
        return null;
    }

    /// <summary>
    /// Writes a TitleOfferInfo with the same omit-if-default rule; the four name strings are
    /// skipped when null or empty, and YouSell is written only when true.
    /// </summary>
    public static void Write(ProtoWriter w, TitleOfferInfo m)
    {
        if (m.OfferId != System.Guid.Empty) { w.WriteGuid(1, m.OfferId); }
        if (m.SystemId != 0) { w.WriteUInt32(2, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(3, m.BodyId); }
        if (!string.IsNullOrEmpty(m.BodyName)) { w.WriteString(4, m.BodyName); }
        if (!string.IsNullOrEmpty(m.SystemName)) { w.WriteString(5, m.SystemName); }
        if (!string.IsNullOrEmpty(m.SellerName)) { w.WriteString(6, m.SellerName); }
        if (!string.IsNullOrEmpty(m.BuyerName)) { w.WriteString(7, m.BuyerName); }
        if (m.Price != 0) { w.WriteInt64(8, m.Price); }
        if (m.Platforms != 0) { w.WriteInt32(9, m.Platforms); }
        if (m.PlatformsKept != 0) { w.WriteInt32(10, m.PlatformsKept); }
        if (m.ExpiresUnix != 0) { w.WriteInt64(11, m.ExpiresUnix); }
        if (m.YouSell) { w.WriteBool(12, m.YouSell); }
    }

    /// <summary>
    /// Decodes a TitleOfferInfo; string fields default to "" and numeric ones to 0 when absent,
    /// matching what Write leaves out.
    /// </summary>
    public static TitleOfferInfo ReadTitleOfferInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid offerId = default;
        uint systemId = 0;
        uint bodyId = 0;
        string bodyName = "";
        string systemName = "";
        string sellerName = "";
        string buyerName = "";
        long price = 0;
        int platforms = 0;
        int platformsKept = 0;
        long expiresUnix = 0;
        bool youSell = false;
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                case 1 when wt == WireType.Len: offerId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                case 3 when wt == WireType.Varint: bodyId = r.ReadUInt32(); break;
                case 4 when wt == WireType.Len: bodyName = r.ReadString(); break;
                case 5 when wt == WireType.Len: systemName = r.ReadString(); break;
                case 6 when wt == WireType.Len: sellerName = r.ReadString(); break;
                case 7 when wt == WireType.Len: buyerName = r.ReadString(); break;
                case 8 when wt == WireType.Varint: price = r.ReadInt64(); break;
                case 9 when wt == WireType.Varint: platforms = r.ReadInt32(); break;
                case 10 when wt == WireType.Varint: platformsKept = r.ReadInt32(); break;
                case 11 when wt == WireType.Varint: expiresUnix = r.ReadInt64(); break;
                case 12 when wt == WireType.Varint: youSell = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new TitleOfferInfo
        {
            OfferId = offerId,
            SystemId = systemId,
            BodyId = bodyId,
            BodyName = bodyName,
            SystemName = systemName,
            SellerName = sellerName,
            BuyerName = buyerName,
            Price = price,
            Platforms = platforms,
            PlatformsKept = platformsKept,
            ExpiresUnix = expiresUnix,
            YouSell = youSell,
        };
    }

    /// <summary>
    /// Each name may be at most 64 characters, and the checks run in field order, so only the first
    /// breach is reported; with SellerName and BuyerName both too long, the result names
    /// SellerName.
    /// </summary>
    public static ContractViolation? Validate(TitleOfferInfo m)
    {
        if (m.BodyName != null && m.BodyName.Length > 64) return new ContractViolation("TitleOfferInfo", "BodyName", "max_length");
        if (m.SystemName != null && m.SystemName.Length > 64) return new ContractViolation("TitleOfferInfo", "SystemName", "max_length");
        if (m.SellerName != null && m.SellerName.Length > 64) return new ContractViolation("TitleOfferInfo", "SellerName", "max_length");
        if (m.BuyerName != null && m.BuyerName.Length > 64) return new ContractViolation("TitleOfferInfo", "BuyerName", "max_length");
        return null;
    }

    /// <summary>
    /// Writes a TitleOffers as one nested field 1 entry per offer; the lambda's element type
    /// selects the TitleOfferInfo Write overload.
    /// </summary>
    public static void Write(ProtoWriter w, TitleOffers m)
    {
        // The order of the array is kept on the wire, and ReadTitleOffers rebuilds it in that same
        // order.
        if (m.Offers != null) { foreach (var _x in m.Offers) { w.WriteMessage(1, _x, (s, x) => Write(s, x)); } }
    }

    public static TitleOffers ReadTitleOffers(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var _offers = new System.Collections.Generic.List<TitleOfferInfo>();
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                // Each field 1 payload is decoded on its own by ReadTitleOfferInfo, so one offer's
                // fields cannot leak into another.
                case 1 when wt == WireType.Len: _offers.Add(ReadTitleOfferInfo(r.ReadBytesSpan())); break;
                default: r.Skip(wt); break;
            }
        }
        return new TitleOffers { Offers = _offers.ToArray() };
    }

    /// <summary>
    /// The count limit of 32 is checked before any item, so 33 valid offers still report Offers;
    /// under the limit, items are checked in order and the first failing item's breach is returned.
    /// </summary>
    public static ContractViolation? Validate(TitleOffers m)
    {
        if (m.Offers != null && m.Offers.Length > 32) return new ContractViolation("TitleOffers", "Offers", "max_length");
        if (m.Offers != null)
        {
            foreach (var item in m.Offers)
            {
                var nested = Validate(item);
                if (nested != null) return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Refresh is written only when true, so a query with Refresh false encodes to an empty payload
    /// and decodes back to false.
    /// </summary>
    public static void Write(ProtoWriter w, TitleOffersQuery m)
    {
        if (m.Refresh) { w.WriteBool(1, m.Refresh); }
    }

    public static TitleOffersQuery ReadTitleOffersQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        bool refresh = false;
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                case 1 when wt == WireType.Varint: refresh = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new TitleOffersQuery { Refresh = refresh };
    }

    /// <summary>
    /// No rules apply to this message; it always returns null.
    /// </summary>
    public static ContractViolation? Validate(TitleOffersQuery m)
    {
        return null;
    }

    /// <summary>
    /// Writes a TitleSaleCommand; Kind goes out as its int value, and an enum value of zero is
    /// omitted like any other default.
    /// </summary>
    public static void Write(ProtoWriter w, TitleSaleCommand m)
    {
        if (m.CommandId != System.Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != 0) { w.WriteInt32(2, (int)m.Kind); }
        if (m.SystemId != 0) { w.WriteUInt32(3, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(4, m.BodyId); }
        if (!string.IsNullOrEmpty(m.Buyer)) { w.WriteString(5, m.Buyer); }
        if (m.Price != 0) { w.WriteInt64(6, m.Price); }
        if (m.Platforms != 0) { w.WriteInt32(7, m.Platforms); }
        if (m.OfferId != System.Guid.Empty) { w.WriteGuid(8, m.OfferId); }
    }

    public static TitleSaleCommand ReadTitleSaleCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid commandId = default;
        // Starts Kind at the enum's zero value, which is also what an omitted field 2 means.
        TitleSaleCommandCode kind = 0;
        uint systemId = 0;
        uint bodyId = 0;
        string buyer = "";
        long price = 0;
        int platforms = 0;
        System.Guid offerId = default;
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                // The int read is cast straight to the enum with no range check, so a number with
                // no named member comes through as-is.
                case 2 when wt == WireType.Varint: kind = (TitleSaleCommandCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                case 4 when wt == WireType.Varint: bodyId = r.ReadUInt32(); break;
                case 5 when wt == WireType.Len: buyer = r.ReadString(); break;
                case 6 when wt == WireType.Varint: price = r.ReadInt64(); break;
                case 7 when wt == WireType.Varint: platforms = r.ReadInt32(); break;
                // OfferId is a Guid sent as a Len field, read the same way as CommandId under
                // field 1.
                case 8 when wt == WireType.Len: offerId = r.ReadGuid(); break;
                default: r.Skip(wt); break;
            }
        }
        return new TitleSaleCommand
        {
            CommandId = commandId,
            Kind = kind,
            SystemId = systemId,
            BodyId = bodyId,
            Buyer = buyer,
            Price = price,
            Platforms = platforms,
            OfferId = offerId,
        };
    }

    /// <summary>
    /// Buyer may be at most 32 characters; all other fields carry no limit.
    /// </summary>
    public static ContractViolation? Validate(TitleSaleCommand m)
    {
        if (m.Buyer != null && m.Buyer.Length > 32) return new ContractViolation("TitleSaleCommand", "Buyer", "max_length");
        return null;
    }

    /// <summary>
    /// Writes a TrackJump; an empty CommandId and a zero TraceId are both omitted, so a default
    /// instance gives an empty payload.
    /// </summary>
    public static void Write(ProtoWriter w, TrackJump m)
    {
        if (m.CommandId != System.Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        if (m.TraceId != 0) { w.WriteUInt32(2, m.TraceId); }
    }

    public static TrackJump ReadTrackJump(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid commandId = default;
        uint traceId = 0;
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: traceId = r.ReadUInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new TrackJump { CommandId = commandId, TraceId = traceId };
    }

    /// <summary>
    /// No rules apply to this message; it always returns null.
    /// </summary>
    public static ContractViolation? Validate(TrackJump m)
    {
        return null;
    }

    /// <summary>
    /// A zero Code writes nothing at all, and ReadTrackNotice turns an empty payload back into code
    /// 0.
    /// </summary>
    public static void Write(ProtoWriter w, TrackNotice m)
    {
        if (m.Code != 0) { w.WriteInt32(1, (int)m.Code); }
    }

    public static TrackNotice ReadTrackNotice(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        TrackNoticeCode code = 0;
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                // Casts without checking that the value is a named TrackNoticeCode member.
                case 1 when wt == WireType.Varint: code = (TrackNoticeCode)r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new TrackNotice { Code = code };
    }

    public static ContractViolation? Validate(TrackNotice m)
    {
        return null;
    }

    /// <summary>
    /// Writes a TradeDeskQuery; Quantity is a double, so a quantity of 0 or -0.0 is omitted and
    /// reads back as 0.
    /// </summary>
    public static void Write(ProtoWriter w, TradeDeskQuery m)
    {
        if (m.CommandId != System.Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != 0) { w.WriteInt32(2, (int)m.Kind); }
        if (m.ToSystem != 0) { w.WriteUInt32(3, m.ToSystem); }
        if (m.ToBody != 0) { w.WriteUInt32(4, m.ToBody); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(5, m.Item); }
        if (m.Quantity != 0) { w.WriteDouble(6, m.Quantity); }
    }

    public static TradeDeskQuery ReadTradeDeskQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid commandId = default;
        TradeDeskKind kind = 0;
        uint toSystem = 0;
        uint toBody = 0;
        string item = "";
        double quantity = 0;
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                // Like the other enum fields, Kind is cast from the raw int with no range check.
                case 2 when wt == WireType.Varint: kind = (TradeDeskKind)r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: toSystem = r.ReadUInt32(); break;
                case 4 when wt == WireType.Varint: toBody = r.ReadUInt32(); break;
                case 5 when wt == WireType.Len: item = r.ReadString(); break;
                case 6 when wt == WireType.Fixed64: quantity = r.ReadDouble(); break;
                default: r.Skip(wt); break;
            }
        }
        return new TradeDeskQuery
        {
            CommandId = commandId,
            Kind = kind,
            ToSystem = toSystem,
            ToBody = toBody,
            Item = item,
            Quantity = quantity,
        };
    }

    /// <summary>
    /// Item may be at most 64 characters; the other fields are not checked.
    /// </summary>
    public static ContractViolation? Validate(TradeDeskQuery m)
    {
        if (m.Item != null && m.Item.Length > 64) return new ContractViolation("TradeDeskQuery", "Item", "max_length");
        return null;
    }

    /// <summary>
    /// Writes a TradeDeskView: scalar totals use the omit-if-default rule, and each list element
    /// becomes a separate entry under its own field number, in array order. Each lambda picks the
    /// Write overload from the element type of its list.
    /// </summary>
    public static void Write(ProtoWriter w, TradeDeskView m)
    {
        if (m.CommandId != System.Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != 0) { w.WriteInt32(2, (int)m.Kind); }
        if (m.Legs != null) { foreach (var _x in m.Legs) { w.WriteMessage(3, _x, (s, x) => Write(s, x)); } }
        if (m.Route != null) { foreach (var _x in m.Route) { w.WriteMessage(4, _x, (s, x) => Write(s, x)); } }
        // SafeRoute values are written one varint entry per element rather than as one packed
        // block, which is the form the Read side accepts for field 5.
        if (m.SafeRoute != null) { foreach (var _x in m.SafeRoute) { w.WriteUInt32(5, _x); } }
        if (m.SafeExtraJumps != 0) { w.WriteInt32(6, m.SafeExtraJumps); }
        if (m.SafeExtraFuel != 0) { w.WriteDouble(7, m.SafeExtraFuel); }
        if (m.ProtectedFee != 0) { w.WriteInt64(8, m.ProtectedFee); }
        if (m.ProtectedSeconds != 0) { w.WriteDouble(9, m.ProtectedSeconds); }
        if (m.CarryFuel != 0) { w.WriteDouble(10, m.CarryFuel); }
        if (m.CarryFuelCost != 0) { w.WriteInt64(11, m.CarryFuelCost); }
        if (m.CarrySeconds != 0) { w.WriteDouble(12, m.CarrySeconds); }
        if (m.CarryDanger != 0) { w.WriteInt32(13, m.CarryDanger); }
        if (m.Jumps != 0) { w.WriteInt32(14, m.Jumps); }
        if (m.Headlines != null) { foreach (var _x in m.Headlines) { w.WriteMessage(15, _x, (s, x) => Write(s, x)); } }
        if (m.Fronts != null) { foreach (var _x in m.Fronts) { w.WriteMessage(16, _x, (s, x) => Write(s, x)); } }
        if (m.Trends != null) { foreach (var _x in m.Trends) { w.WriteMessage(17, _x, (s, x) => Write(s, x)); } }
    }

    /// <summary>
    /// Decodes a TradeDeskView; the five repeated fields gather every matching entry in arrival
    /// order, and nested entries are parsed by their own Read methods from each payload span.
    /// </summary>
    public static TradeDeskView ReadTradeDeskView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid commandId = default;
        TradeDeskKind kind = 0;
        var _legs = new System.Collections.Generic.List<TradeLegInfo>();
        var _route = new System.Collections.Generic.List<RouteSystemInfo>();
        var _safeRoute = new System.Collections.Generic.List<uint>();
        int safeExtraJumps = 0;
        double safeExtraFuel = 0;
        long protectedFee = 0;
        double protectedSeconds = 0;
        double carryFuel = 0;
        long carryFuelCost = 0;
        double carrySeconds = 0;
        int carryDanger = 0;
        int jumps = 0;
        var _headlines = new System.Collections.Generic.List<HeadlineGoodsInfo>();
        var _fronts = new System.Collections.Generic.List<FrontDemandInfo>();
        var _trends = new System.Collections.Generic.List<TrendInfo>();
        while (r.TryReadTag(out int fn, out WireType wt))
        {
            switch (fn)
            {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: kind = (TradeDeskKind)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: _legs.Add(ReadTradeLegInfo(r.ReadBytesSpan())); break;
                case 4 when wt == WireType.Len: _route.Add(ReadRouteSystemInfo(r.ReadBytesSpan())); break;
                // Only the Varint form is accepted for field 5, so an entry for field 5 sent as
                // one Len block would be skipped by default instead of being unpacked.
                case 5 when wt == WireType.Varint: _safeRoute.Add(r.ReadUInt32()); break;
                case 6 when wt == WireType.Varint: safeExtraJumps = r.ReadInt32(); break;
                case 7 when wt == WireType.Fixed64: safeExtraFuel = r.ReadDouble(); break;
                case 8 when wt == WireType.Varint: protectedFee = r.ReadInt64(); break;
                case 9 when wt == WireType.Fixed64: protectedSeconds = r.ReadDouble(); break;
                case 10 when wt == WireType.Fixed64: carryFuel = r.ReadDouble(); break;
                case 11 when wt == WireType.Varint: carryFuelCost = r.ReadInt64(); break;
                case 12 when wt == WireType.Fixed64: carrySeconds = r.ReadDouble(); break;
                case 13 when wt == WireType.Varint: carryDanger = r.ReadInt32(); break;
                case 14 when wt == WireType.Varint: jumps = r.ReadInt32(); break;
                case 15 when wt == WireType.Len: _headlines.Add(ReadHeadlineGoodsInfo(r.ReadBytesSpan())); break;
                case 16 when wt == WireType.Len: _fronts.Add(ReadFrontDemandInfo(r.ReadBytesSpan())); break;
                case 17 when wt == WireType.Len: _trends.Add(ReadTrendInfo(r.ReadBytesSpan())); break;
                default: r.Skip(wt); break;
            }
        }
        // Each list is turned into an array, so a repeated field with no entries yields an empty
        // array rather than null.
        return new TradeDeskView
        {
            CommandId = commandId,
            Kind = kind,
            Legs = _legs.ToArray(),
            Route = _route.ToArray(),
            SafeRoute = _safeRoute.ToArray(),
            SafeExtraJumps = safeExtraJumps,
            SafeExtraFuel = safeExtraFuel,
            ProtectedFee = protectedFee,
            ProtectedSeconds = protectedSeconds,
            CarryFuel = carryFuel,
            CarryFuelCost = carryFuelCost,
            CarrySeconds = carrySeconds,
            CarryDanger = carryDanger,
            Jumps = jumps,
            Headlines = _headlines.ToArray(),
            Fronts = _fronts.ToArray(),
            Trends = _trends.ToArray(),
        };
    }
}
