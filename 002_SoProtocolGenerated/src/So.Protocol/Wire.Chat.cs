/*
 * Encodes, decodes and length-checks the chat, civ and claim-buoy messages in a protobuf-style tag
 * and wire-type format. Each message has up to three static methods. Write emits only non-default
 * fields through ProtoWriter. Read loops over tags from ProtoReader, keeps the fields whose number
 * and wire type match, and skips the rest. Validate returns the first ContractViolation or null.
 * Nested messages are linked by calls between these methods: Write passes a lambda back to the
 * matching Write overload, Read hands the nested bytes to the matching Read, and Validate recurses
 * into each element. No Read method calls Validate, so the limits apply only where a caller runs
 * Validate on the decoded value.
 */
namespace So.Protocol;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using So.Contracts;

public static partial class Wire
{
    /// <summary>
    /// Checks all array lengths first, in declaration order, and only then validates elements,
    /// returning the first failure found. For example, if Sales has 1025 entries, the result is
    /// ("ChartView", "Sales", "max_length"), even when an element of Offers would also fail.
    /// Network has its length checked, but its items are not passed to an element Validate.
    /// </summary>
    public static ContractViolation? Validate(ChartView m)
    {
        // The property pattern is false for null, so an absent array passes every length check
        // here and is skipped by the element loops below.
        if (m.Network is { Length: > 24 }) return new ContractViolation("ChartView", "Network", "max_length");
        if (m.Offers is { Length: > 64 }) return new ContractViolation("ChartView", "Offers", "max_length");
        if (m.Sales is { Length: > 1024 }) return new ContractViolation("ChartView", "Sales", "max_length");
        if (m.Library is { Length: > 64 }) return new ContractViolation("ChartView", "Library", "max_length");
        if (m.Held is { Length: > 64 }) return new ContractViolation("ChartView", "Held", "max_length");
        if (m.Readings is { Length: > 16 }) return new ContractViolation("ChartView", "Readings", "max_length");
        // Element validation reuses the overloads in this class, so a nested failure reports the
        // inner message's type and field name, not ChartView.
        if (m.Offers != null) foreach (ChartEntryInfo _x in m.Offers) { var _s = Validate(_x); if (_s is not null) return _s; }
        if (m.Sales != null) foreach (ChartSaleInfo _x in m.Sales) { var _s = Validate(_x); if (_s is not null) return _s; }
        if (m.Library != null) foreach (ChartEntryInfo _x in m.Library) { var _s = Validate(_x); if (_s is not null) return _s; }
        if (m.Held != null) foreach (ChartEntryInfo _x in m.Held) { var _s = Validate(_x); if (_s is not null) return _s; }
        if (m.Readings != null) foreach (ChartEntryInfo _x in m.Readings) { var _s = Validate(_x); if (_s is not null) return _s; }
        return null;
    }

    /// <summary>
    /// Each line is written as its own length-delimited field 1 record, and the nested bytes come
    /// from the ChatLine Write overload. A null array and an empty array both produce no bytes, so
    /// the reader cannot tell them apart.
    /// </summary>
    public static void Write(ProtoWriter w, ChatHistory m)
    {
        if (m.Lines is not null)
            foreach (ChatLine _v in m.Lines) w.WriteMessage(1, _v, (s, x) => Write(s, x));
    }

    /// <summary>
    /// Repeated field 1 records are appended in arrival order. A field 1 record whose wire type is
    /// not Len falls through to the default case and is skipped rather than rejected, and so is any
    /// unknown field.
    /// </summary>
    public static ChatHistory ReadChatHistory(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _Lines = new List<ChatLine>();
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                // ReadBytesSpan yields the nested message bytes, which ReadChatLine parses with
                // its own fresh ProtoReader.
                case 1 when wire == WireType.Len: _Lines.Add(ReadChatLine(reader.ReadBytesSpan())); break;
                default: reader.Skip(wire); break;
            }
        }
        // Spreads the collected list into Lines, so a decoded history has an empty collection,
        // never null, when no field 1 record was present.
        return new ChatHistory { Lines = [.. _Lines] };
    }

    public static ContractViolation? Validate(ChatHistory m)
    {
        // A history may carry at most 100 lines. Each line must then pass its own Sender, Text and
        // Recipient limits.
        if (m.Lines is { Length: > 100 }) return new ContractViolation("ChatHistory", "Lines", "max_length");
        if (m.Lines != null) foreach (ChatLine _x in m.Lines) { var _s = Validate(_x); if (_s is not null) return _s; }
        return null;
    }

    /// <summary>
    /// A Guid equal to default is omitted, and the reader starts from default(Guid), so an empty id
    /// survives a round trip unchanged.
    /// </summary>
    public static void Write(ProtoWriter w, ChatHistoryQuery m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    }

    public static ChatHistoryQuery ReadChatHistoryQuery(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _CommandId = default(Guid);
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                // The Guid is only accepted with the Len wire type; a field 1 record of any other
                // type is skipped, and the id stays default.
                case 1 when wire == WireType.Len: _CommandId = reader.ReadGuid(); break;
                default: reader.Skip(wire); break;
            }
        }
        return new ChatHistoryQuery { CommandId = _CommandId };
    }

    /// <summary>
    /// This message has no constraints, so it always passes.
    /// </summary>
    public static ContractViolation? Validate(ChatHistoryQuery m)
    {
        return null;
    }

    /// <summary>
    /// Default values are omitted: a Kind whose numeric value is 0, null or empty strings, and zero
    /// numbers. Because the reader restores "" for strings, a null Sender comes back as "" after a
    /// round trip. Kind is cast to int and written with WriteInt32.
    /// </summary>
    public static void Write(ProtoWriter w, ChatLine m)
    {
        if (m.Kind != default) w.WriteInt32(1, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Sender)) w.WriteString(2, m.Sender);
        if (!string.IsNullOrEmpty(m.Text)) w.WriteString(3, m.Text);
        if (m.ServerTick != default) w.WriteInt64(4, m.ServerTick);
        if (m.SenderShipId != 0u) w.WriteUInt32(5, m.SenderShipId);
        if (!string.IsNullOrEmpty(m.Recipient)) w.WriteString(6, m.Recipient);
        if (m.LineId != 0L) w.WriteInt64(7, m.LineId);
    }

    /// <summary>
    /// The locals start at the same defaults that Write omits, so every omitted field decodes to
    /// the value it had. A field that appears twice keeps its last value: two field 3 records "a"
    /// then "b" give Text "b".
    /// </summary>
    public static ChatLine ReadChatLine(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _Kind = default(ChatKind);
        var _Sender = "";
        var _Text = "";
        var _ServerTick = 0L;
        var _SenderShipId = 0u;
        var _Recipient = "";
        var _LineId = 0L;
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                // The int is cast straight to ChatKind without a range check, so an undefined
                // number such as 9 decodes as (ChatKind)9.
                case 1 when wire == WireType.Varint: _Kind = (ChatKind)reader.ReadInt32(); break;
                case 2 when wire == WireType.Len: _Sender = reader.ReadString(); break;
                case 3 when wire == WireType.Len: _Text = reader.ReadString(); break;
                case 4 when wire == WireType.Varint: _ServerTick = reader.ReadInt64(); break;
                case 5 when wire == WireType.Varint: _SenderShipId = reader.ReadUInt32(); break;
                case 6 when wire == WireType.Len: _Recipient = reader.ReadString(); break;
                case 7 when wire == WireType.Varint: _LineId = reader.ReadInt64(); break;
                default: reader.Skip(wire); break;
            }
        }
        return new ChatLine { Kind = _Kind, Sender = _Sender, Text = _Text, ServerTick = _ServerTick, SenderShipId = _SenderShipId, Recipient = _Recipient, LineId = _LineId };
    }

    /// <summary>
    /// Lengths are string.Length, which counts UTF-16 code units, not bytes on the wire. A 201-unit
    /// Text fails, and a 200-unit one passes.
    /// </summary>
    public static ContractViolation? Validate(ChatLine m)
    {
        if (m.Sender is { Length: > 32 }) return new ContractViolation("ChatLine", "Sender", "max_length");
        if (m.Text is { Length: > 200 }) return new ContractViolation("ChatLine", "Text", "max_length");
        if (m.Recipient is { Length: > 32 }) return new ContractViolation("ChatLine", "Recipient", "max_length");
        return null;
    }

    /// <summary>
    /// Each id is written as a separate varint record under field 1, not as one packed block.
    /// </summary>
    public static void Write(ProtoWriter w, ChatRedact m)
    {
        if (m.LineIds is not null)
            foreach (long _v in m.LineIds) w.WriteInt64(1, _v);
    }

    public static ChatRedact ReadChatRedact(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _LineIds = new List<long>();
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                // Only the varint form is accepted for field 1, so a packed Len-encoded list of
                // ids would fall to the default case and be skipped.
                case 1 when wire == WireType.Varint: _LineIds.Add(reader.ReadInt64()); break;
                default: reader.Skip(wire); break;
            }
        }
        return new ChatRedact { LineIds = [.. _LineIds] };
    }

    public static ContractViolation? Validate(ChatRedact m)
    {
        // Up to 300 ids are allowed. The individual id values are not checked.
        if (m.LineIds is { Length: > 300 }) return new ContractViolation("ChatRedact", "LineIds", "max_length");
        return null;
    }

    /// <summary>
    /// CommandId, Channel and To are omitted when default or empty, so a message with no recipient
    /// carries only its CommandId and Text.
    /// </summary>
    public static void Write(ProtoWriter w, ChatSay m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.Text)) w.WriteString(2, m.Text);
        if (m.Channel != default) w.WriteInt32(3, (int)m.Channel);
        if (!string.IsNullOrEmpty(m.To)) w.WriteString(4, m.To);
    }

    public static ChatSay ReadChatSay(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _CommandId = default(Guid);
        var _Text = "";
        var _Channel = default(ChatChannel);
        var _To = "";
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len: _CommandId = reader.ReadGuid(); break;
                case 2 when wire == WireType.Len: _Text = reader.ReadString(); break;
                // As with ChatKind, the channel number is cast without checking that it names a
                // defined ChatChannel value.
                case 3 when wire == WireType.Varint: _Channel = (ChatChannel)reader.ReadInt32(); break;
                case 4 when wire == WireType.Len: _To = reader.ReadString(); break;
                default: reader.Skip(wire); break;
            }
        }
        return new ChatSay { CommandId = _CommandId, Text = _Text, Channel = _Channel, To = _To };
    }

    /// <summary>
    /// Text and To use the same 200 and 32 limits that ChatLine applies to Text and Recipient.
    /// </summary>
    public static ContractViolation? Validate(ChatSay m)
    {
        if (m.Text is { Length: > 200 }) return new ContractViolation("ChatSay", "Text", "max_length");
        if (m.To is { Length: > 32 }) return new ContractViolation("ChatSay", "To", "max_length");
        return null;
    }

    /// <summary>
    /// Quantity is written as a fixed64 double only when it differs from 0.0. Negative zero
    /// compares equal to 0.0, so it is omitted and reads back as positive zero, while NaN compares
    /// unequal and is written. Confirm is written only when true.
    /// </summary>
    public static void Write(ProtoWriter w, CivCommand m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.Code != default) w.WriteInt32(2, (int)m.Code);
        if (m.SiteId != 0u) w.WriteUInt32(3, m.SiteId);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(4, m.Item);
        if (m.Quantity != default) w.WriteDouble(5, m.Quantity);
        if (m.Confirm) w.WriteBool(6, m.Confirm);
    }

    /// <summary>
    /// Each field is accepted only with its expected wire type. Quantity, for example, must arrive
    /// as Fixed64, and a varint field 5 is skipped, leaving 0.0.
    /// </summary>
    public static CivCommand ReadCivCommand(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _CommandId = default(Guid);
        var _Code = default(CivCommandCode);
        var _SiteId = 0u;
        var _Item = "";
        var _Quantity = default(double);
        var _Confirm = false;
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len: _CommandId = reader.ReadGuid(); break;
                case 2 when wire == WireType.Varint: _Code = (CivCommandCode)reader.ReadInt32(); break;
                case 3 when wire == WireType.Varint: _SiteId = reader.ReadUInt32(); break;
                case 4 when wire == WireType.Len: _Item = reader.ReadString(); break;
                case 5 when wire == WireType.Fixed64: _Quantity = reader.ReadDouble(); break;
                case 6 when wire == WireType.Varint: _Confirm = reader.ReadBool(); break;
                default: reader.Skip(wire); break;
            }
        }
        return new CivCommand { CommandId = _CommandId, Code = _Code, SiteId = _SiteId, Item = _Item, Quantity = _Quantity, Confirm = _Confirm };
    }

    /// <summary>
    /// Only the Item length (48) is checked; Code, SiteId and Quantity are accepted with any value.
    /// </summary>
    public static ContractViolation? Validate(CivCommand m)
    {
        if (m.Item is { Length: > 48 }) return new ContractViolation("CivCommand", "Item", "max_length");
        return null;
    }

    /// <summary>
    /// A SystemId of 0 is omitted and decodes back to 0, so zero cannot be told apart from absent.
    /// </summary>
    public static void Write(ProtoWriter w, CivQuery m)
    {
        if (m.SystemId != 0u) w.WriteUInt32(1, m.SystemId);
    }

    /// <summary>
    /// The single field 1 must be a varint. Anything else, including a field 1 with another wire
    /// type, is skipped.
    /// </summary>
    public static CivQuery ReadCivQuery(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _SystemId = 0u;
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint: _SystemId = reader.ReadUInt32(); break;
                default: reader.Skip(wire); break;
            }
        }
        return new CivQuery { SystemId = _SystemId };
    }

    /// <summary>
    /// This message has no constraints, so it always passes.
    /// </summary>
    public static ContractViolation? Validate(CivQuery m)
    {
        return null;
    }

    /// <summary>
    /// Unlike the scalar strings, each element of Lines is written even when empty, so "" entries
    /// keep their place and the count survives a round trip. Preview is written only when true.
    /// </summary>
    public static void Write(ProtoWriter w, CivResult m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.Code != default) w.WriteInt32(2, (int)m.Code);
        if (m.Preview) w.WriteBool(3, m.Preview);
        if (m.SiteId != 0u) w.WriteUInt32(4, m.SiteId);
        if (m.Lines is not null)
            foreach (string _v in m.Lines) w.WriteString(5, _v);
    }

    public static CivResult ReadCivResult(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _CommandId = default(Guid);
        var _Code = default(CivCommandCode);
        var _Preview = false;
        var _SiteId = 0u;
        var _Lines = new List<string>();
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len: _CommandId = reader.ReadGuid(); break;
                case 2 when wire == WireType.Varint: _Code = (CivCommandCode)reader.ReadInt32(); break;
                case 3 when wire == WireType.Varint: _Preview = reader.ReadBool(); break;
                case 4 when wire == WireType.Varint: _SiteId = reader.ReadUInt32(); break;
                // Each field 5 record appends one string, preserving order.
                case 5 when wire == WireType.Len: _Lines.Add(reader.ReadString()); break;
                default: reader.Skip(wire); break;
            }
        }
        return new CivResult { CommandId = _CommandId, Code = _Code, Preview = _Preview, SiteId = _SiteId, Lines = [.. _Lines] };
    }

    public static ContractViolation? Validate(CivResult m)
    {
        // At most 8 lines are allowed. The length of each line string is not limited here.
        if (m.Lines is { Length: > 8 }) return new ContractViolation("CivResult", "Lines", "max_length");
        return null;
    }

    /// <summary>
    /// Each world is written as its own length-delimited field 2 record, encoded by the
    /// CivWorldInfo Write overload.
    /// </summary>
    public static void Write(ProtoWriter w, CivView m)
    {
        if (m.SystemId != 0u) w.WriteUInt32(1, m.SystemId);
        if (m.Worlds is not null)
            foreach (CivWorldInfo _v in m.Worlds) w.WriteMessage(2, _v, (s, x) => Write(s, x));
    }

    /// <summary>
    /// Worlds accumulate from repeated field 2 records, and each is decoded by ReadCivWorldInfo
    /// from its own byte span.
    /// </summary>
    public static CivView ReadCivView(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _SystemId = 0u;
        var _Worlds = new List<CivWorldInfo>();
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint: _SystemId = reader.ReadUInt32(); break;
                case 2 when wire == WireType.Len: _Worlds.Add(ReadCivWorldInfo(reader.ReadBytesSpan())); break;
                default: reader.Skip(wire); break;
            }
        }
        return new CivView { SystemId = _SystemId, Worlds = [.. _Worlds] };
    }

    /// <summary>
    /// The world count limit of 32 is checked before any world's own string and Needs limits.
    /// </summary>
    public static ContractViolation? Validate(CivView m)
    {
        if (m.Worlds is { Length: > 32 }) return new ContractViolation("CivView", "Worlds", "max_length");
        if (m.Worlds != null) foreach (CivWorldInfo _x in m.Worlds) { var _s = Validate(_x); if (_s is not null) return _s; }
        return null;
    }

    /// <summary>
    /// Fields are written in ascending number order from 1 to 36. The repeated Needs entries go out
    /// as field 12 between fields 11 and 13. Doubles use fixed64, ints and uints use varint, and
    /// bools and strings are omitted when false or empty.
    /// </summary>
    public static void Write(ProtoWriter w, CivWorldInfo m)
    {
        if (m.SiteId != 0u) w.WriteUInt32(1, m.SiteId);
        if (m.SystemId != 0u) w.WriteUInt32(2, m.SystemId);
        if (m.BodyId != 0u) w.WriteUInt32(3, m.BodyId);
        if (!string.IsNullOrEmpty(m.BodyName)) w.WriteString(4, m.BodyName);
        if (!string.IsNullOrEmpty(m.People)) w.WriteString(5, m.People);
        if (m.Stage != default) w.WriteInt32(6, (int)m.Stage);
        if (!string.IsNullOrEmpty(m.StageName)) w.WriteString(7, m.StageName);
        if (!string.IsNullOrEmpty(m.Markers)) w.WriteString(8, m.Markers);
        if (m.Observed) w.WriteBool(9, m.Observed);
        if (m.Progress != default) w.WriteDouble(10, m.Progress);
        if (m.Receptive) w.WriteBool(11, m.Receptive);
        if (m.Needs is not null)
            foreach (string _v in m.Needs) w.WriteString(12, _v);
        if (m.Prosperity != default) w.WriteDouble(13, m.Prosperity);
        if (m.Patrons != default) w.WriteInt32(14, m.Patrons);
        if (m.PatronPlaces != default) w.WriteInt32(15, m.PatronPlaces);
        if (m.YouPatron) w.WriteBool(16, m.YouPatron);
        if (m.YouDonated) w.WriteBool(17, m.YouDonated);
        if (m.LapseDays != default) w.WriteDouble(18, m.LapseDays);
        if (m.GiftInSeconds != default) w.WriteDouble(19, m.GiftInSeconds);
        if (!string.IsNullOrEmpty(m.Ruler)) w.WriteString(20, m.Ruler);
        if (m.YouRule) w.WriteBool(21, m.YouRule);
        if (m.Frozen) w.WriteBool(22, m.Frozen);
        if (m.Tribute != default) w.WriteDouble(23, m.Tribute);
        if (!string.IsNullOrEmpty(m.TributeItem)) w.WriteString(24, m.TributeItem);
        if (m.TechOwed != default) w.WriteInt32(25, m.TechOwed);
        if (m.YouHoldBase) w.WriteBool(26, m.YouHoldBase);
        if (m.KillOnSight) w.WriteBool(27, m.KillOnSight);
        if (m.YouLiberating) w.WriteBool(28, m.YouLiberating);
        if (m.Absorbed) w.WriteBool(29, m.Absorbed);
        if (m.Liberations != default) w.WriteInt32(30, m.Liberations);
        if (m.ObserveInSeconds != default) w.WriteDouble(31, m.ObserveInSeconds);
        if (m.Awakened) w.WriteBool(32, m.Awakened);
        if (m.YouLiberator) w.WriteBool(33, m.YouLiberator);
        if (m.InteractInSeconds != default) w.WriteDouble(34, m.InteractInSeconds);
        if (m.OwnDefences != default) w.WriteInt32(35, m.OwnDefences);
        if (m.Discount != default) w.WriteDouble(36, m.Discount);
    }

    /// <summary>
    /// The field numbers and wire types here must stay paired with those in the Write overload. If
    /// one side changes a number or type without the other, that field falls into the default case,
    /// is skipped, and silently decodes as its default.
    /// </summary>
    public static CivWorldInfo ReadCivWorldInfo(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _SiteId = 0u;
        var _SystemId = 0u;
        var _BodyId = 0u;
        var _BodyName = "";
        var _People = "";
        var _Stage = default(CivStageCode);
        var _StageName = "";
        var _Markers = "";
        var _Observed = false;
        var _Progress = default(double);
        var _Receptive = false;
        var _Needs = new List<string>();
        var _Prosperity = default(double);
        var _Patrons = default(int);
        var _PatronPlaces = default(int);
        var _YouPatron = false;
        var _YouDonated = false;
        var _LapseDays = default(double);
        var _GiftInSeconds = default(double);
        var _Ruler = "";
        var _YouRule = false;
        var _Frozen = false;
        var _Tribute = default(double);
        var _TributeItem = "";
        var _TechOwed = default(int);
        var _YouHoldBase = false;
        var _KillOnSight = false;
        var _YouLiberating = false;
        var _Absorbed = false;
        var _Liberations = default(int);
        var _ObserveInSeconds = default(double);
        var _Awakened = false;
        var _YouLiberator = false;
        var _InteractInSeconds = default(double);
        var _OwnDefences = default(int);
        var _Discount = default(double);
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint: _SiteId = reader.ReadUInt32(); break;
                case 2 when wire == WireType.Varint: _SystemId = reader.ReadUInt32(); break;
                case 3 when wire == WireType.Varint: _BodyId = reader.ReadUInt32(); break;
                case 4 when wire == WireType.Len: _BodyName = reader.ReadString(); break;
                case 5 when wire == WireType.Len: _People = reader.ReadString(); break;
                case 6 when wire == WireType.Varint: _Stage = (CivStageCode)reader.ReadInt32(); break;
                case 7 when wire == WireType.Len: _StageName = reader.ReadString(); break;
                case 8 when wire == WireType.Len: _Markers = reader.ReadString(); break;
                case 9 when wire == WireType.Varint: _Observed = reader.ReadBool(); break;
                case 10 when wire == WireType.Fixed64: _Progress = reader.ReadDouble(); break;
                case 11 when wire == WireType.Varint: _Receptive = reader.ReadBool(); break;
                // Each field 12 record appends one need in arrival order, so Needs keeps the order
                // in which they were written.
                case 12 when wire == WireType.Len: _Needs.Add(reader.ReadString()); break;
                case 13 when wire == WireType.Fixed64: _Prosperity = reader.ReadDouble(); break;
                case 14 when wire == WireType.Varint: _Patrons = reader.ReadInt32(); break;
                case 15 when wire == WireType.Varint: _PatronPlaces = reader.ReadInt32(); break;
                case 16 when wire == WireType.Varint: _YouPatron = reader.ReadBool(); break;
                case 17 when wire == WireType.Varint: _YouDonated = reader.ReadBool(); break;
                case 18 when wire == WireType.Fixed64: _LapseDays = reader.ReadDouble(); break;
                case 19 when wire == WireType.Fixed64: _GiftInSeconds = reader.ReadDouble(); break;
                case 20 when wire == WireType.Len: _Ruler = reader.ReadString(); break;
                case 21 when wire == WireType.Varint: _YouRule = reader.ReadBool(); break;
                case 22 when wire == WireType.Varint: _Frozen = reader.ReadBool(); break;
                case 23 when wire == WireType.Fixed64: _Tribute = reader.ReadDouble(); break;
                case 24 when wire == WireType.Len: _TributeItem = reader.ReadString(); break;
                case 25 when wire == WireType.Varint: _TechOwed = reader.ReadInt32(); break;
                case 26 when wire == WireType.Varint: _YouHoldBase = reader.ReadBool(); break;
                case 27 when wire == WireType.Varint: _KillOnSight = reader.ReadBool(); break;
                case 28 when wire == WireType.Varint: _YouLiberating = reader.ReadBool(); break;
                case 29 when wire == WireType.Varint: _Absorbed = reader.ReadBool(); break;
                case 30 when wire == WireType.Varint: _Liberations = reader.ReadInt32(); break;
                case 31 when wire == WireType.Fixed64: _ObserveInSeconds = reader.ReadDouble(); break;
                case 32 when wire == WireType.Varint: _Awakened = reader.ReadBool(); break;
                case 33 when wire == WireType.Varint: _YouLiberator = reader.ReadBool(); break;
                case 34 when wire == WireType.Fixed64: _InteractInSeconds = reader.ReadDouble(); break;
                case 35 when wire == WireType.Varint: _OwnDefences = reader.ReadInt32(); break;
                case 36 when wire == WireType.Fixed64: _Discount = reader.ReadDouble(); break;
                default: reader.Skip(wire); break;
            }
        }
        // Needs is spread into a fresh collection, so it is empty rather than null when no field
        // 12 record arrived.
        return new CivWorldInfo { SiteId = _SiteId, SystemId = _SystemId, BodyId = _BodyId, BodyName = _BodyName, People = _People, Stage = _Stage, StageName = _StageName, Markers = _Markers, Observed = _Observed, Progress = _Progress, Receptive = _Receptive, Needs = [.. _Needs], Prosperity = _Prosperity, Patrons = _Patrons, PatronPlaces = _PatronPlaces, YouPatron = _YouPatron, YouDonated = _YouDonated, LapseDays = _LapseDays, GiftInSeconds = _GiftInSeconds, Ruler = _Ruler, YouRule = _YouRule, Frozen = _Frozen, Tribute = _Tribute, TributeItem = _TributeItem, TechOwed = _TechOwed, YouHoldBase = _YouHoldBase, KillOnSight = _KillOnSight, YouLiberating = _YouLiberating, Absorbed = _Absorbed, Liberations = _Liberations, ObserveInSeconds = _ObserveInSeconds, Awakened = _Awakened, YouLiberator = _YouLiberator, InteractInSeconds = _InteractInSeconds, OwnDefences = _OwnDefences, Discount = _Discount };
    }

    /// <summary>
    /// Only the string lengths and the Needs count (8) are limited. Numeric fields and the length
    /// of each individual need are not checked.
    /// </summary>
    public static ContractViolation? Validate(CivWorldInfo m)
    {
        if (m.BodyName is { Length: > 64 }) return new ContractViolation("CivWorldInfo", "BodyName", "max_length");
        if (m.People is { Length: > 64 }) return new ContractViolation("CivWorldInfo", "People", "max_length");
        if (m.StageName is { Length: > 64 }) return new ContractViolation("CivWorldInfo", "StageName", "max_length");
        if (m.Markers is { Length: > 64 }) return new ContractViolation("CivWorldInfo", "Markers", "max_length");
        if (m.Needs is { Length: > 8 }) return new ContractViolation("CivWorldInfo", "Needs", "max_length");
        if (m.Ruler is { Length: > 32 }) return new ContractViolation("CivWorldInfo", "Ruler", "max_length");
        if (m.TributeItem is { Length: > 48 }) return new ContractViolation("CivWorldInfo", "TributeItem", "max_length");
        return null;
    }

    /// <summary>
    /// X, Y and Claimant are three independent repeated fields, written one record per element.
    /// Nothing here checks that the three arrays have the same length.
    /// </summary>
    public static void Write(ProtoWriter w, ClaimBuoys m)
    {
        if (m.SystemId != 0u) w.WriteUInt32(1, m.SystemId);
        if (m.X is not null)
            foreach (double _v in m.X) w.WriteDouble(2, _v);
        if (m.Y is not null)
            foreach (double _v in m.Y) w.WriteDouble(3, _v);
        if (m.Claimant is not null)
            foreach (string _v in m.Claimant) w.WriteString(4, _v);
        if (!string.IsNullOrEmpty(m.Ore)) w.WriteString(5, m.Ore);
    }

    /// <summary>
    /// Each repeated field is appended separately in arrival order, so the three lists are filled
    /// independently and may end up with different counts.
    /// </summary>
    public static ClaimBuoys ReadClaimBuoys(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        var _SystemId = 0u;
        var _X = new List<double>();
        var _Y = new List<double>();
        var _Claimant = new List<string>();
        var _Ore = "";
        while (reader.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint: _SystemId = reader.ReadUInt32(); break;
                // X and Y values are accepted only as Fixed64 records, matching the WriteDouble
                // calls in the Write overload.
                case 2 when wire == WireType.Fixed64: _X.Add(reader.ReadDouble()); break;
                case 3 when wire == WireType.Fixed64: _Y.Add(reader.ReadDouble()); break;
                case 4 when wire == WireType.Len: _Claimant.Add(reader.ReadString()); break;
                case 5 when wire == WireType.Len: _Ore = reader.ReadString(); break;
                default: reader.Skip(wire); break;
            }
        }
        // The lists are spread into collections that are empty, not null, when their fields are
        // absent. Ore decodes to "" when omitted.
        return new ClaimBuoys { SystemId = _SystemId, X = [.. _X], Y = [.. _Y], Claimant = [.. _Claimant], Ore = _Ore };
    }
}
