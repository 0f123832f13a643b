/*
 * Encodes, decodes and validates a group of message types in the protobuf wire format. Each Write
 * method emits fields in ascending field-number order and leaves out any field still at its
 * default, so an all-default message encodes to no bytes. Each Read method starts every field at
 * that same default, then reads tags one at a time and keeps a value only when its wire type
 * matches. Fields it does not recognise are skipped. Nested and repeated messages go through
 * WriteMessage on the way out and through the matching Read method on a Len payload on the way in.
 * Validate is separate from both: it checks length limits and then recurses into nested elements,
 * returning the first violation or null.
 */
using System;
using System.Collections.Generic;
using So.Contracts;
namespace So.Protocol;

/// <summary>So.Contracts wire codec.</summary>
public static partial class Wire
{
    /// <summary>
    /// Expects data to hold exactly one SupplyOrderInfo body with no outer tag or length prefix.
    /// Each local below starts at the value a writer would omit, so any field missing from the
    /// bytes decodes as zero, false, "" or an empty Guid.
    /// </summary>
    public static SupplyOrderInfo ReadSupplyOrderInfo(ReadOnlySpan<byte> data)
    {
        // The reader moves forward through data. TryReadTag returns false once the input is used
        // up, which ends the loop below.
        var r = new ProtoReader(data);
        var id = default(System.Guid);
        var item = "";
        double target = 0;
        long max_price = 0;
        long allowance = 0;
        long spent = 0;
        uint system_id = 0;
        uint body_id = 0;
        double stocked = 0;
        double on_the_way = 0;
        bool planet = false;
        // Every pass reads one tag, split into a field number and a wire type. If a scalar field
        // appears more than once, each read overwrites the local, so the last occurrence wins.
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                // Each case follows the same pattern. When the wire type matches, the value is
                // read and continue moves on to the next tag. When it does not match, break drops
                // out to Skip, so the payload is consumed without being read as the wrong type.
                // The Guid itself travels as a Len payload.
                case 1:    if (type == WireType.Len) { id = r.ReadGuid(); continue; }                 break;
                case 2:    if (type == WireType.Len) { item = r.ReadString(); continue; }             break;
                // Doubles are expected as Fixed64 (eight bytes). The integer fields that follow
                // are expected as varints.
                case 3:    if (type == WireType.Fixed64) { target = r.ReadDouble(); continue; }       break;
                case 4:    if (type == WireType.Varint) { max_price = r.ReadInt64(); continue; }      break;
                case 5:    if (type == WireType.Varint) { allowance = r.ReadInt64(); continue; }      break;
                case 6:    if (type == WireType.Varint) { spent = r.ReadInt64(); continue; }          break;
                case 7:    if (type == WireType.Varint) { system_id = r.ReadUInt32(); continue; }     break;
                case 8:    if (type == WireType.Varint) { body_id = r.ReadUInt32(); continue; }       break;
                case 9:    if (type == WireType.Fixed64) { stocked = r.ReadDouble(); continue; }      break;
                case 10:    if (type == WireType.Fixed64) { on_the_way = r.ReadDouble(); continue; }    break;
                case 11:    if (type == WireType.Varint) { planet = r.ReadBool(); continue; }           break;
            }
            // Reached for unknown field numbers and for known numbers carrying an unexpected wire
            // type. Skipping the whole payload keeps the reader aligned on the next tag, so a
            // message that carries extra fields still decodes.
            r.Skip(type);
        }
        // Item can never be null here because it starts as "". Callers therefore always get a
        // string, even when field 2 was never sent.
        return new SupplyOrderInfo { Id = id, Item = item, Target = target, MaxPrice = max_price, Allowance = allowance, Spent = spent, SystemId = system_id, BodyId = body_id, Stocked = stocked, OnTheWay = on_the_way, Planet = planet };
    }

    /// <summary>Checks <see cref="SupplyOrderInfo"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SupplyOrderInfo m)
    {
        { var _s = (m.Item); if (_s is not null && _s.Length > 64) return new ContractViolation("SupplyOrderInfo", "Item", "max_length"); }
        // Reached when Item is null or at most 64 characters long. For example, 64 characters pass
        // and 65 return ("SupplyOrderInfo", "Item", "max_length"). Length counts UTF-16 code
        // units, not encoded bytes.
        return null;
    }



    /// <summary>Write <see cref="SupplyQuery"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, SupplyQuery m)
    {
        // A default Guid is omitted, and ReadSupplyQuery restores it as default. An empty command
        // id and an absent one therefore look the same.
        if (m.CommandId != default(System.Guid)) { w.WriteGuid(1, m.CommandId); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(2, m.Item); }
        // The comparison uses floating-point equality. -0.0 equals 0, so it is omitted and decodes
        // as +0. NaN never equals 0, so it is written.
        if (m.Quantity != 0) { w.WriteDouble(3, m.Quantity); }
        // A bool is written only when true, because false is what the reader assumes when field 4
        // is absent.
        if (m.Exposed) { w.WriteBool(4, m.Exposed); }
    }

    /// <summary>
    /// Mirrors Write(ProtoWriter, SupplyQuery): same field numbers, same wire types, same defaults.
    /// Changing a number or type on one side means changing it on the other.
    /// </summary>
    public static SupplyQuery ReadSupplyQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var command_id = default(System.Guid);
        var item = "";
        double quantity = 0;
        bool exposed = false;
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Len) { command_id = r.ReadGuid(); continue; }         break;
                case 2:    if (type == WireType.Len) { item = r.ReadString(); continue; }             break;
                case 3:    if (type == WireType.Fixed64) { quantity = r.ReadDouble(); continue; }        break;
                case 4:    if (type == WireType.Varint) { exposed = r.ReadBool(); continue; }        break;
            }
            // Unknown fields, or field 1 to 4 with the wrong wire type, are skipped, and the
            // locals keep their defaults.
            r.Skip(type);
        }
        return new SupplyQuery { CommandId = command_id, Item = item, Quantity = quantity, Exposed = exposed };
    }

    /// <summary>Checks <see cref="SupplyQuery"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SupplyQuery m)
    {
        { var _s = (m.Item); if (_s is not null && _s.Length > 64) return new ContractViolation("SupplyQuery", "Item", "max_length"); }
        // Item is the only checked field. A null Item passes, though ReadSupplyQuery never
        // produces one.
        return null;
    }



    /// <summary>Write <see cref="SupplyQuote"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, SupplyQuote m)
    {
        // The fields are written in field-number order, 1 to 13, each only when it differs from
        // its default.
        if (m.CommandId != default(System.Guid)) { w.WriteGuid(1, m.CommandId); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(2, m.Item); }
        if (m.Quantity != 0) { w.WriteDouble(3, m.Quantity); }
        if (m.Available) { w.WriteBool(4, m.Available); }
        // The system and body ids go out as unsigned varints. A zero id is omitted, so it cannot
        // be told apart from a missing one after decoding.
        if (m.FromSystem != 0) { w.WriteUInt32(5, m.FromSystem); }
        if (m.FromBody != 0) { w.WriteUInt32(6, m.FromBody); }
        // string.IsNullOrEmpty means null and "" are both left out, and both decode as "".
        if (!string.IsNullOrEmpty(m.FromName)) { w.WriteString(7, m.FromName); }
        // Goods, Fee, Total and TopTotal are written as independent Int64 varints. No arithmetic
        // between them is done or checked here.
        if (m.Goods != 0) { w.WriteInt64(8, m.Goods); }
        if (m.Fee != 0) { w.WriteInt64(9, m.Fee); }
        if (m.Total != 0) { w.WriteInt64(10, m.Total); }
        if (m.TopTotal != 0) { w.WriteInt64(11, m.TopTotal); }
        if (m.ArrivesInSeconds != 0) { w.WriteDouble(12, m.ArrivesInSeconds); }
        if (m.Exposed) { w.WriteBool(13, m.Exposed); }
    }

    /// <summary>
    /// Thirteen fields are decoded into locals and then copied into one SupplyQuote. The field
    /// order in the bytes does not matter, because each tag is dispatched by its number.
    /// </summary>
    public static SupplyQuote ReadSupplyQuote(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var command_id = default(System.Guid);
        var item = "";
        double quantity = 0;
        bool available = false;
        uint from_system = 0;
        uint from_body = 0;
        var from_name = "";
        long goods = 0;
        long fee = 0;
        long total = 0;
        long top_total = 0;
        double arrives_in_seconds = 0;
        bool exposed = false;
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Len) { command_id = r.ReadGuid(); continue; }         break;
                case 2:    if (type == WireType.Len) { item = r.ReadString(); continue; }             break;
                case 3:    if (type == WireType.Fixed64) { quantity = r.ReadDouble(); continue; }        break;
                case 4:    if (type == WireType.Varint) { available = r.ReadBool(); continue; }        break;
                case 5:    if (type == WireType.Varint) { from_system = r.ReadUInt32(); continue; }    break;
                case 6:    if (type == WireType.Varint) { from_body = r.ReadUInt32(); continue; }    break;
                case 7:    if (type == WireType.Len) { from_name = r.ReadString(); continue; }        break;
                case 8:    if (type == WireType.Varint) { goods = r.ReadInt64(); continue; }          break;
                case 9:    if (type == WireType.Varint) { fee = r.ReadInt64(); continue; }            break;
                case 10:    if (type == WireType.Varint) { total = r.ReadInt64(); continue; }          break;
                case 11:    if (type == WireType.Varint) { top_total = r.ReadInt64(); continue; }      break;
                // Arrival time is a double, so it must arrive as Fixed64. A varint-encoded field
                // 12 is skipped and leaves the value at 0.
                case 12:    if (type == WireType.Fixed64) { arrives_in_seconds = r.ReadDouble(); continue; } break;
                case 13:    if (type == WireType.Varint) { exposed = r.ReadBool(); continue; }        break;
            }
            // Skipping here also covers tags above 13, so a quote with extra fields still decodes.
            r.Skip(type);
        }
        // Item and FromName are always non-null strings in the result, empty when absent.
        return new SupplyQuote { CommandId = command_id, Item = item, Quantity = quantity, Available = available, FromSystem = from_system, FromBody = from_body, FromName = from_name, Goods = goods, Fee = fee, Total = total, TopTotal = top_total, ArrivesInSeconds = arrives_in_seconds, Exposed = exposed };
    }

    /// <summary>Checks <see cref="SupplyQuote"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SupplyQuote m)
    {
        { var _s = (m.Item); if (_s is not null && _s.Length > 64) return new ContractViolation("SupplyQuote", "Item", "max_length"); }
        { var _s = (m.FromName); if (_s is not null && _s.Length > 64) return new ContractViolation("SupplyQuote", "FromName", "max_length"); }
        // Item is checked before FromName. If both exceed 64 characters, only the Item violation
        // is reported.
        return null;
    }



    /// <summary>Write <see cref="SurveyDataQuery"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, SurveyDataQuery m)
    {
        // CommandId, SystemId and Ore are each omitted when zero or empty. An all-default query
        // writes nothing.
        if (m.CommandId != default(System.Guid)) { w.WriteGuid(1, m.CommandId); }
        if (m.SystemId != 0) { w.WriteUInt32(2, m.SystemId); }
        if (m.Ore != 0) { w.WriteInt32(3, m.Ore); }
    }

    /// <summary>
    /// The Guid local is named id, but it is stored into CommandId in the result.
    /// </summary>
    public static SurveyDataQuery ReadSurveyDataQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var id = default(System.Guid);
        uint system_id = 0;
        int ore = 0;
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Len) { id = r.ReadGuid(); continue; }                 break;
                case 2:    if (type == WireType.Varint) { system_id = r.ReadUInt32(); continue; }     break;
                case 3:    if (type == WireType.Varint) { ore = r.ReadInt32(); continue; }            break;
            }
            r.Skip(type);
        }
        // Any field not present stays zero, and any field with the wrong wire type is skipped.
        return new SurveyDataQuery { CommandId = id, SystemId = system_id, Ore = ore };
    }

    /// <summary>Checks <see cref="SurveyDataQuery"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SurveyDataQuery m)
    {
        // No constraints are declared for this message, so every input returns null.
        return null;
    }



    /// <summary>Write <see cref="SurveyDataView"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, SurveyDataView m)
    {
        // A nested or repeated message is written as a Len payload built by WriteMessage. Scalars
        // follow the same omit-when-default rule as the other writers.
        if (m.CommandId != default(System.Guid)) { w.WriteGuid(1, m.CommandId); }
        if (m.SystemId != 0) { w.WriteUInt32(2, m.SystemId); }
        // Each element of Pools becomes its own field-3 entry. The static lambda captures nothing,
        // and it calls the Write overload chosen by the element type. A null array and an empty
        // array both produce no bytes, so the reader cannot tell them apart.
        if (m.Pools is not null) foreach (var _x in m.Pools) { w.WriteMessage(3, _x, static (ww, mm) => Write(ww, mm)); }
        if (m.Giants is not null) foreach (var _x in m.Giants) { w.WriteMessage(4, _x, static (ww, mm) => Write(ww, mm)); }
        if (m.Belts is not null) foreach (var _x in m.Belts) { w.WriteMessage(5, _x, static (ww, mm) => Write(ww, mm)); }
        // The suggestion fields come after the three repeated lists. Each is omitted at zero or
        // false.
        if (m.SuggestSystem != 0) { w.WriteUInt32(6, m.SuggestSystem); }
        if (m.SuggestBelt != 0) { w.WriteInt32(7, m.SuggestBelt); }
        if (m.SuggestJumps != 0) { w.WriteInt32(8, m.SuggestJumps); }
        if (m.SuggestShare != 0) { w.WriteDouble(9, m.SuggestShare); }
        if (m.Suggested) { w.WriteBool(10, m.Suggested); }
    }

    /// <summary>
    /// The three repeated fields are collected into lists in the order they arrive. Their entries
    /// may be interleaved in the bytes, because each tag is routed by its field number alone.
    /// </summary>
    public static SurveyDataView ReadSurveyDataView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var id = default(System.Guid);
        uint system_id = 0;
        // These lists start empty, so Pools, Giants and Belts in the result are never null, only
        // empty when no entries arrived.
        var pools = new List<PoolStockInfo>();
        var giants = new List<GiantStockInfo>();
        var belts = new List<BeltMapInfo>();
        uint suggest_system = 0;
        int suggest_belt = 0;
        int suggest_jumps = 0;
        double suggest_share = 0;
        bool suggested = false;
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Len) { id = r.ReadGuid(); continue; }                 break;
                case 2:    if (type == WireType.Varint) { system_id = r.ReadUInt32(); continue; }     break;
                // ReadBytesSpan returns the Len payload of one pool entry. ReadPoolStockInfo then
                // parses that payload as a standalone message and the result is appended.
                case 3:    if (type == WireType.Len) { pools.Add(ReadPoolStockInfo(r.ReadBytesSpan())); continue; } break;
                case 4:    if (type == WireType.Len) { giants.Add(ReadGiantStockInfo(r.ReadBytesSpan())); continue; } break;
                case 5:    if (type == WireType.Len) { belts.Add(ReadBeltMapInfo(r.ReadBytesSpan())); continue; } break;
                case 6:    if (type == WireType.Varint) { suggest_system = r.ReadUInt32(); continue; } break;
                case 7:    if (type == WireType.Varint) { suggest_belt = r.ReadInt32(); continue; }    break;
                case 8:    if (type == WireType.Varint) { suggest_jumps = r.ReadInt32(); continue; }    break;
                case 9:    if (type == WireType.Fixed64) { suggest_share = r.ReadDouble(); continue; } break;
                case 10:    if (type == WireType.Varint) { suggested = r.ReadBool(); continue; }        break;
            }
            r.Skip(type);
        }
        // ToArray copies each list into a new array, so the returned view shares no list with this
        // reader.
        return new SurveyDataView { CommandId = id, SystemId = system_id, Pools = pools.ToArray(), Giants = giants.ToArray(), Belts = belts.ToArray(), SuggestSystem = suggest_system, SuggestBelt = suggest_belt, SuggestJumps = suggest_jumps, SuggestShare = suggest_share, Suggested = suggested };
    }

    /// <summary>Checks <see cref="SurveyDataView"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SurveyDataView m)
    {
        { var _s = (m.Pools); if (_s is not null && _s.Length > 64) return new ContractViolation("SurveyDataView", "Pools", "max_length"); }
        { var _s = (m.Giants); if (_s is not null && _s.Length > 32) return new ContractViolation("SurveyDataView", "Giants", "max_length"); }
        { var _s = (m.Belts); if (_s is not null && _s.Length > 256) return new ContractViolation("SurveyDataView", "Belts", "max_length"); }
        // Element checks run only after all three length checks pass. For example, 65 pools report
        // Pools max_length even if a giant entry is also invalid. Otherwise the first element
        // violation, in Pools, Giants, Belts order, is returned.
        if (m.Pools is not null) foreach (var _e in m.Pools) { var _v = Validate(_e); if (_v is not null) return _v; }
        if (m.Giants is not null) foreach (var _e in m.Giants) { var _v = Validate(_e); if (_v is not null) return _v; }
        if (m.Belts is not null) foreach (var _e in m.Belts) { var _v = Validate(_e); if (_v is not null) return _v; }
        // Reached when Pools has at most 64 entries, Giants at most 32 and Belts at most 256, and
        // every element validates.
        return null;
    }



    /// <summary>Write <see cref="SystemNameLayers"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, SystemNameLayers m)
    {
        // Fields are emitted in the order SystemId, each Layers entry as field 2, then Why, each
        // omitted when default.
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        // Each NameLayer is written as a nested field-2 message through the NameLayer overload of
        // Write.
        if (m.Layers is not null) foreach (var _x in m.Layers) { w.WriteMessage(2, _x, static (ww, mm) => Write(ww, mm)); }
        if (!string.IsNullOrEmpty(m.Why)) { w.WriteString(3, m.Why); }
    }

    /// <summary>
    /// Used directly and also by ReadSystemNames on each field-1 payload, so it must accept a body
    /// with no outer framing.
    /// </summary>
    public static SystemNameLayers ReadSystemNameLayers(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint system_id = 0;
        var layers = new List<NameLayer>();
        var why = "";
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Varint) { system_id = r.ReadUInt32(); continue; }     break;
                // Every field-2 payload is parsed by ReadNameLayer and appended, preserving wire
                // order.
                case 2:    if (type == WireType.Len) { layers.Add(ReadNameLayer(r.ReadBytesSpan())); continue; } break;
                case 3:    if (type == WireType.Len) { why = r.ReadString(); continue; }              break;
            }
            r.Skip(type);
        }
        // Layers is never null and Why is never null in the result.
        return new SystemNameLayers { SystemId = system_id, Layers = layers.ToArray(), Why = why };
    }

    /// <summary>Checks <see cref="SystemNameLayers"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SystemNameLayers m)
    {
        { var _s = (m.Layers); if (_s is not null && _s.Length > 12) return new ContractViolation("SystemNameLayers", "Layers", "max_length"); }
        { var _s = (m.Why); if (_s is not null && _s.Length > 200) return new ContractViolation("SystemNameLayers", "Why", "max_length"); }
        // Runs after the Layers limit (12) and the Why limit (200) pass. The first layer that
        // fails its own validation wins.
        if (m.Layers is not null) foreach (var _e in m.Layers) { var _v = Validate(_e); if (_v is not null) return _v; }
        // For example, 12 layers and a 200-character Why pass; 13 layers fail on Layers.
        return null;
    }



    /// <summary>Write <see cref="SystemNames"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, SystemNames m)
    {
        // Each entry is a SystemNameLayers written as a field-1 message. That writer in turn nests
        // NameLayer messages, so encoding goes two levels deep.
        if (m.Entries is not null) foreach (var _x in m.Entries) { w.WriteMessage(1, _x, static (ww, mm) => Write(ww, mm)); }
    }

    /// <summary>
    /// Decodes a list of per-system layer sets, reusing ReadSystemNameLayers for each field-1
    /// payload.
    /// </summary>
    public static SystemNames ReadSystemNames(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var entries = new List<SystemNameLayers>();
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                // Entries keep their wire order. Nothing here merges or rejects two entries with
                // the same SystemId.
                case 1:    if (type == WireType.Len) { entries.Add(ReadSystemNameLayers(r.ReadBytesSpan())); continue; } break;
            }
            r.Skip(type);
        }
        // Entries is an empty array rather than null when the input has no field 1.
        return new SystemNames { Entries = entries.ToArray() };
    }

    /// <summary>Checks <see cref="SystemNames"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SystemNames m)
    {
        { var _s = (m.Entries); if (_s is not null && _s.Length > 32) return new ContractViolation("SystemNames", "Entries", "max_length"); }
        // Entries are capped at 32, and each entry is then checked through
        // Validate(SystemNameLayers). Up to 32 × 12 = 384 layers can pass in total.
        if (m.Entries is not null) foreach (var _e in m.Entries) { var _v = Validate(_e); if (_v is not null) return _v; }
        return null;
    }



    /// <summary>Write <see cref="SystemNamesQuery"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, SystemNamesQuery m)
    {
        // Each system id is written as its own field-1 tag plus varint, not packed. For example,
        // [5, 7] becomes two separate field-1 entries.
        if (m.Systems is not null) foreach (var _x in m.Systems) { w.WriteUInt32(1, _x); }
    }

    public static SystemNamesQuery ReadSystemNamesQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var systems = new List<uint>();
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                // Only Varint-typed field-1 entries are collected. A field 1 arriving as Len, as a
                // packed encoding would, goes to Skip, and none of its values are added.
                case 1:    if (type == WireType.Varint) { systems.Add(r.ReadUInt32()); continue; } break;
            }
            r.Skip(type);
        }
        // Systems keeps duplicates and wire order exactly as received.
        return new SystemNamesQuery { Systems = systems.ToArray() };
    }

    /// <summary>Checks <see cref="SystemNamesQuery"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SystemNamesQuery m)
    {
        { var _s = (m.Systems); if (_s is not null && _s.Length > 32) return new ContractViolation("SystemNamesQuery", "Systems", "max_length"); }
        // Up to 32 ids pass, and duplicates are not checked. 33 ids return ("SystemNamesQuery",
        // "Systems", "max_length").
        return null;
    }



    /// <summary>Write <see cref="SystemTerritory"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, SystemTerritory m)
    {
        // Ten fields are written in field-number order. The holdings counts are Int32 varints, the
        // flags are bools, and the name fields are strings, each omitted when default.
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        if (m.PlayerHoldings != 0) { w.WriteInt32(2, m.PlayerHoldings); }
        if (m.YourHoldings != 0) { w.WriteInt32(3, m.YourHoldings); }
        if (m.Contested) { w.WriteBool(4, m.Contested); }
        if (!string.IsNullOrEmpty(m.ControllerName)) { w.WriteString(5, m.ControllerName); }
        if (m.YouControl) { w.WriteBool(6, m.YouControl); }
        if (!string.IsNullOrEmpty(m.Tag)) { w.WriteString(7, m.Tag); }
        // Colour is an unsigned varint, and 0 is omitted. A zero colour therefore decodes the same
        // as an absent one.
        if (m.Colour != 0) { w.WriteUInt32(8, m.Colour); }
        if (!string.IsNullOrEmpty(m.Realm)) { w.WriteString(9, m.Realm); }
        if (m.Capital) { w.WriteBool(10, m.Capital); }
    }

    /// <summary>
    /// Each local starts at the default its writer omits, so a system with no holdings and no
    /// controller can arrive as just its SystemId.
    /// </summary>
    public static SystemTerritory ReadSystemTerritory(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint system_id = 0;
        int player_holdings = 0;
        int your_holdings = 0;
        bool contested = false;
        var controller_name = "";
        bool you_control = false;
        var tag = "";
        uint colour = 0;
        var realm = "";
        bool capital = false;
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Varint) { system_id = r.ReadUInt32(); continue; }     break;
                case 2:    if (type == WireType.Varint) { player_holdings = r.ReadInt32(); continue; } break;
                case 3:    if (type == WireType.Varint) { your_holdings = r.ReadInt32(); continue; }  break;
                case 4:    if (type == WireType.Varint) { contested = r.ReadBool(); continue; }       break;
                case 5:    if (type == WireType.Len) { controller_name = r.ReadString(); continue; }   break;
                case 6:    if (type == WireType.Varint) { you_control = r.ReadBool(); continue; }     break;
                case 7:    if (type == WireType.Len) { tag = r.ReadString(); continue; }               break;
                case 8:    if (type == WireType.Varint) { colour = r.ReadUInt32(); continue; }        break;
                case 9:    if (type == WireType.Len) { realm = r.ReadString(); continue; }             break;
                case 10:    if (type == WireType.Varint) { capital = r.ReadBool(); continue; }         break;
            }
            r.Skip(type);
        }
        // ControllerName, Tag and Realm are never null in the result; they default to "".
        return new SystemTerritory { SystemId = system_id, PlayerHoldings = player_holdings, YourHoldings = your_holdings, Contested = contested, ControllerName = controller_name, YouControl = you_control, Tag = tag, Colour = colour, Realm = realm, Capital = capital };
    }

    /// <summary>Checks <see cref="SystemTerritory"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(SystemTerritory m)
    {
        { var _s = (m.ControllerName); if (_s is not null && _s.Length > 64) return new ContractViolation("SystemTerritory", "ControllerName", "max_length"); }
        { var _s = (m.Tag); if (_s is not null && _s.Length > 8) return new ContractViolation("SystemTerritory", "Tag", "max_length"); }
        { var _s = (m.Realm); if (_s is not null && _s.Length > 40) return new ContractViolation("SystemTerritory", "Realm", "max_length"); }
        // Reached when ControllerName is at most 64, Tag at most 8 and Realm at most 40
        // characters. The checks run in that order, so for example a nine-character Tag fails only
        // if ControllerName passed.
        return null;
    }



    /// <summary>Write <see cref="TackleCommand"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, TackleCommand m)
    {
        // CommandId, Target and Stop are each omitted when default. A Stop of false is simply not
        // sent.
        if (m.CommandId != default(System.Guid)) { w.WriteGuid(1, m.CommandId); }
        if (m.Target != 0) { w.WriteUInt32(2, m.Target); }
        if (m.Stop) { w.WriteBool(3, m.Stop); }
    }

    /// <summary>
    /// A command with Stop absent decodes with stop false, the same as one that sent false
    /// explicitly.
    /// </summary>
    public static TackleCommand ReadTackleCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var command_id = default(System.Guid);
        uint target = 0;
        bool stop = false;
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Len) { command_id = r.ReadGuid(); continue; }         break;
                case 2:    if (type == WireType.Varint) { target = r.ReadUInt32(); continue; }        break;
                case 3:    if (type == WireType.Varint) { stop = r.ReadBool(); continue; }           break;
            }
            r.Skip(type);
        }
        return new TackleCommand { CommandId = command_id, Target = target, Stop = stop };
    }

    /// <summary>Checks <see cref="TackleCommand"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(TackleCommand m)
    {
        // TackleCommand has no declared constraints, so this always returns null.
        return null;
    }



    /// <summary>Write <see cref="TackleLinkInfo"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, TackleLinkInfo m)
    {
        if (m.By != 0) { w.WriteUInt32(1, m.By); }
        if (m.Target != 0) { w.WriteUInt32(2, m.Target); }
        // The enum is written as its int value. The member equal to zero is the default and is
        // omitted.
        if (m.Kind != default(TackleLinkKind)) { w.WriteInt32(3, (int)m.Kind); }
    }

    /// <summary>
    /// By, Target and Kind are each decoded independently. A missing Kind yields the zero member of
    /// TackleLinkKind.
    /// </summary>
    public static TackleLinkInfo ReadTackleLinkInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint by = 0;
        uint target = 0;
        var kind = default(TackleLinkKind);
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Varint) { by = r.ReadUInt32(); continue; }           break;
                case 2:    if (type == WireType.Varint) { target = r.ReadUInt32(); continue; }        break;
                // A C# cast from int does not check that the value is a defined member. An unknown
                // number therefore survives as an undefined TackleLinkKind value instead of being
                // rejected.
                case 3:    if (type == WireType.Varint) { kind = (TackleLinkKind)r.ReadInt32(); continue; } break;
            }
            r.Skip(type);
        }
        // Builds the result directly from the three locals.
        return new TackleLinkInfo { By = by, Target = target, Kind = kind };
    }

    /// <summary>Checks <see cref="TackleLinkInfo"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(TackleLinkInfo m)
    {
        // TackleLinkInfo has no declared constraints, so this always returns null.
        return null;
    }



    /// <summary>Write <see cref="TackleLinks"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, TackleLinks m)
    {
        // Each link is written as a nested field-1 message through Write(ProtoWriter,
        // TackleLinkInfo).
        if (m.Links is not null) foreach (var _x in m.Links) { w.WriteMessage(1, _x, static (ww, mm) => Write(ww, mm)); }
    }

    /// <summary>
    /// Each field-1 payload is decoded with ReadTackleLinkInfo and kept in wire order. Links is
    /// empty, not null, when none arrive.
    /// </summary>
    public static TackleLinks ReadTackleLinks(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var links = new List<TackleLinkInfo>();
        while (r.TryReadTag(out var field, out var type))
        {
            switch (field)
            {
                case 1:    if (type == WireType.Len) { links.Add(ReadTackleLinkInfo(r.ReadBytesSpan())); continue; } break;
            }
            r.Skip(type);
        }
        return new TackleLinks { Links = links.ToArray() };
    }

    /// <summary>Checks <see cref="TackleLinks"/> constraints — returns the first violation, or null.</summary>
    public static ContractViolation? Validate(TackleLinks m)
    {
        // There is no length limit on Links. Each element goes through Validate(TackleLinkInfo),
        // which returns null for every input, so this loop never produces a violation.
        if (m.Links is not null) foreach (var _e in m.Links) { var _v = Validate(_e); if (_v is not null) return _v; }
        // Null is returned both for a null Links array and for any populated one.
        return null;
    }



    /// <summary>Write <see cref="TacticalRead"/> fields in field order.</summary>
    public static void Write(ProtoWriter w, TacticalRead m)
    {
        // Current and maximum values for shield, armour and hull are written as independent
        // doubles. No ratio or ordering between them is checked, and each is omitted at zero.
        if (m.Target != 0) { w.WriteUInt32(1, m.Target); }
        if (m.Shield != 0) { w.WriteDouble(2, m.Shield); }
        if (m.ShieldMax != 0) { w.WriteDouble(3, m.ShieldMax); }
        if (m.Armour != 0) { w.WriteDouble(4, m.Armour); }
        if (m.ArmourMax != 0) { w.WriteDouble(5, m.ArmourMax); }
        if (m.Hull != 0) { w.WriteDouble(6, m.Hull); }
        if (m.HullMax != 0) { w.WriteDouble(7, m.HullMax); }
        if (m.GridLoad != 0) { w.WriteDouble(8, m.GridLoad); }
        if (m.Aiming != 0) { w.WriteUInt32(9, m.Aiming); }
        if (m.JumpCharging) { w.WriteBool(10, m.JumpCharging); }
        if (m.Cloaked) { w.WriteBool(11, m.Cloaked); }
        // Weakest is an Int32 varint written last, at field 12, and omitted when zero.
        if (m.Weakest != 0) { w.WriteInt32(12, m.Weakest); }
    }
}
