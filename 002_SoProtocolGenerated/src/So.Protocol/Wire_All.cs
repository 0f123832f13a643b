/*
 * Encodes and decodes contract messages in a protobuf-style format of tagged fields and checks
 * their size limits. Each contract has a Write that emits only fields that differ from their
 * default, a Read that loops over (field, wire type) tags and skips anything it does not expect,
 * and a Validate that returns the first ContractViolation found or null. Nested messages are
 * written through WriteMessage with a static lambda that forwards to the matching Write overload.
 * They are read by taking the length-delimited bytes and passing them to the matching Read method.
 * Repeated fields carry one tag per element and are gathered into lists that become arrays. None
 * of the Read methods here call Validate, so limits are enforced only when Validate is called
 * separately.
 */
using So.Contracts;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace So.Protocol;

/// <summary>Encoders, decoders and <c>Validate()</c> for every contract.</summary>
public static partial class Wire
{
    /// <summary>
    /// Checks the element count first, then validates each element in order with the overload that
    /// matches its type, and returns the first violation. A null array passes.
    /// </summary>
    public static ContractViolation? Validate(FaunaView m)
    {
        // The property pattern never matches null, so a null array and arrays of up to 32 elements
        // pass, while 33 elements are rejected.
        if (m.Fauna is { Length: > 32 }) return new ContractViolation("FaunaView", "Fauna", "max_length");
        if (m.Fauna is not null) foreach (var x in m.Fauna) { var v = Validate(x); if (v is not null) return v; }
        return null;
    }

    /// <summary>
    /// Fields are skipped when they equal their default: Guid.Empty for CommandId, and null or ""
    /// for the strings. A reader therefore gets "" back for both a null and an empty string.
    /// </summary>
    public static void Write(ProtoWriter w, FitModule m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.Socket)) w.WriteString(2, m.Socket);
        if (!string.IsNullOrEmpty(m.Module)) w.WriteString(3, m.Module);
    }

    /// <summary>
    /// The locals start at the values Write omits, so an absent field reads back as Guid.Empty or
    /// "". If a field number appears twice, the later value overwrites the earlier one.
    /// </summary>
    public static FitModule ReadFitModule(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        string socket = "";
        string module = "";
        // TryReadTag returns the next field number and wire type. The loop ends when it reports
        // false.
        while (r.TryReadTag(out var f, out var wt))
        {
            // Matching on the (field, wire type) pair means a known field number with an
            // unexpected wire type goes to default and is skipped, not misread. For example, field
            // 2 arriving as Varint leaves socket as "".
            switch ((f, wt))
            {
                // The Guid is matched only as a length-delimited field.
                case (1, WireType.Len): commandId = r.ReadGuid(); break;
                case (2, WireType.Len): socket = r.ReadString(); break;
                case (3, WireType.Len): module = r.ReadString(); break;
                // Unknown fields are skipped by their wire type, so extra fields in a message do
                // not stop decoding.
                default: r.Skip(wt); break;
            }
        }
        return new FitModule { CommandId = commandId, Socket = socket, Module = module };
    }

    /// <summary>
    /// Length counts UTF-16 chars, not encoded bytes. Socket is checked before Module, so when both
    /// exceed 64 only Socket is reported.
    /// </summary>
    public static ContractViolation? Validate(FitModule m)
    {
        if (m.Socket is { Length: > 64 }) return new ContractViolation("FitModule", "Socket", "max_length");
        if (m.Module is { Length: > 64 }) return new ContractViolation("FitModule", "Module", "max_length");
        return null;
    }

    /// <summary>
    /// Zero Plan and zero ExpectedCost are omitted and read back as 0.
    /// </summary>
    public static void Write(ProtoWriter w, FitPlan m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.Plan != default) w.WriteInt32(2, m.Plan);
        if (m.ExpectedCost != default) w.WriteInt64(3, m.ExpectedCost);
    }

    public static FitPlan ReadFitPlan(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        int plan = default;
        long expectedCost = default;
        while (r.TryReadTag(out var f, out var wt))
        {
            switch ((f, wt))
            {
                case (1, WireType.Len): commandId = r.ReadGuid(); break;
                case (2, WireType.Varint): plan = r.ReadInt32(); break;
                case (3, WireType.Varint): expectedCost = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new FitPlan { CommandId = commandId, Plan = plan, ExpectedCost = expectedCost };
    }

    /// <summary>
    /// FitPlan has no constraints, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(FitPlan m)
    {
        return null;
    }

    /// <summary>
    /// Socket and Module use fields 1 and 2 here, while FitModule uses 2 and 3 because its field 1
    /// is CommandId. Bytes written for one type therefore do not decode as the other.
    /// </summary>
    public static void Write(ProtoWriter w, FittedModule m)
    {
        if (!string.IsNullOrEmpty(m.Socket)) w.WriteString(1, m.Socket);
        if (!string.IsNullOrEmpty(m.Module)) w.WriteString(2, m.Module);
    }

    public static FittedModule ReadFittedModule(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string socket = "";
        string module = "";
        while (r.TryReadTag(out var f, out var wt))
        {
            switch ((f, wt))
            {
                case (1, WireType.Len): socket = r.ReadString(); break;
                case (2, WireType.Len): module = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new FittedModule { Socket = socket, Module = module };
    }

    public static ContractViolation? Validate(FittedModule m)
    {
        if (m.Socket is { Length: > 64 }) return new ContractViolation("FittedModule", "Socket", "max_length");
        if (m.Module is { Length: > 64 }) return new ContractViolation("FittedModule", "Module", "max_length");
        return null;
    }

    public static void Write(ProtoWriter w, FittingQuery m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    }

    public static FittingQuery ReadFittingQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        while (r.TryReadTag(out var f, out var wt))
        {
            switch ((f, wt))
            {
                case (1, WireType.Len): commandId = r.ReadGuid(); break;
                default: r.Skip(wt); break;
            }
        }
        return new FittingQuery { CommandId = commandId };
    }

    /// <summary>
    /// FittingQuery has no constraints, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(FittingQuery m)
    {
        return null;
    }

    /// <summary>
    /// Fit is written as one nested message. Each element of Storage, Hold, Layouts and Uniques is
    /// written as its own field entry. Inside repeated fields no element is skipped for being a
    /// default value.
    /// </summary>
    public static void Write(ProtoWriter w, FittingView m)
    {
        if (m.SystemId != default) w.WriteUInt32(1, m.SystemId);
        if (m.BodyId != default) w.WriteUInt32(2, m.BodyId);
        if (m.Fit is not null) w.WriteMessage(3, m.Fit, static (ww, x) => Write(ww, x));
        if (m.Storage is not null) foreach (var it in m.Storage) w.WriteMessage(4, it, static (ww, x) => Write(ww, x));
        if (m.Hold is not null) foreach (var it in m.Hold) w.WriteMessage(5, it, static (ww, x) => Write(ww, x));
        if (m.Layouts is not null) foreach (var it in m.Layouts) w.WriteMessage(6, it, static (ww, x) => Write(ww, x));
        if (m.MaxLayouts != default) w.WriteInt32(7, m.MaxLayouts);
        // Negative zero compares equal to default 0.0, so it is omitted too and reads back as
        // positive zero.
        if (m.CargoUsed != default) w.WriteDouble(8, m.CargoUsed);
        if (m.Uniques is not null) foreach (var it in m.Uniques) w.WriteMessage(9, it, static (ww, x) => Write(ww, x));
    }

    /// <summary>
    /// Fit stays null when field 3 is absent. Repeated fields always come back as arrays, and they
    /// are empty rather than null when no element arrived.
    /// </summary>
    public static FittingView ReadFittingView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint systemId = default;
        uint bodyId = default;
        ShipFit? fit = null;
        int maxLayouts = default;
        double cargoUsed = default;
        var l_Storage = new List<ItemStack>();
        var l_Hold = new List<ItemStack>();
        var l_Layouts = new List<NamedLayout>();
        var l_Uniques = new List<UniqueInfo>();
        while (r.TryReadTag(out var f, out var wt))
        {
            switch ((f, wt))
            {
                case (1, WireType.Varint): systemId = r.ReadUInt32(); break;
                case (2, WireType.Varint): bodyId = r.ReadUInt32(); break;
                // ReadBytesSpan yields the payload of the nested message, which ReadShipFit parses
                // on its own. A second field 3 replaces the first.
                case (3, WireType.Len): fit = ReadShipFit(r.ReadBytesSpan()); break;
                // Each field-4 entry appends one ItemStack, so the array keeps arrival order and
                // keeps duplicates.
                case (4, WireType.Len): l_Storage.Add(ReadItemStack(r.ReadBytesSpan())); break;
                case (5, WireType.Len): l_Hold.Add(ReadItemStack(r.ReadBytesSpan())); break;
                case (6, WireType.Len): l_Layouts.Add(ReadNamedLayout(r.ReadBytesSpan())); break;
                case (7, WireType.Varint): maxLayouts = r.ReadInt32(); break;
                // Field 8 is accepted only as Fixed64, which matches the 8-byte double written by
                // WriteDouble.
                case (8, WireType.Fixed64): cargoUsed = r.ReadDouble(); break;
                case (9, WireType.Len): l_Uniques.Add(ReadUniqueInfo(r.ReadBytesSpan())); break;
                default: r.Skip(wt); break;
            }
        }
        return new FittingView { SystemId = systemId, BodyId = bodyId, Fit = fit, Storage = l_Storage.ToArray(), Hold = l_Hold.ToArray(), Layouts = l_Layouts.ToArray(), MaxLayouts = maxLayouts, CargoUsed = cargoUsed, Uniques = l_Uniques.ToArray() };
    }

    /// <summary>
    /// All four count caps are checked before any nested element is validated. A Hold of 65 items
    /// is therefore reported even if an earlier Storage element is itself invalid.
    /// </summary>
    public static ContractViolation? Validate(FittingView m)
    {
        if (m.Storage is { Length: > 64 }) return new ContractViolation("FittingView", "Storage", "max_length");
        if (m.Hold is { Length: > 64 }) return new ContractViolation("FittingView", "Hold", "max_length");
        if (m.Layouts is { Length: > 16 }) return new ContractViolation("FittingView", "Layouts", "max_length");
        if (m.Uniques is { Length: > 32 }) return new ContractViolation("FittingView", "Uniques", "max_length");
        // Fit is validated before the collections, in the same order they are written.
        if (m.Fit is not null) { var v = Validate(m.Fit); if (v is not null) return v; }
        if (m.Storage is not null) foreach (var x in m.Storage) { var v = Validate(x); if (v is not null) return v; }
        if (m.Hold is not null) foreach (var x in m.Hold) { var v = Validate(x); if (v is not null) return v; }
        if (m.Layouts is not null) foreach (var x in m.Layouts) { var v = Validate(x); if (v is not null) return v; }
        if (m.Uniques is not null) foreach (var x in m.Uniques) { var v = Validate(x); if (v is not null) return v; }
        return null;
    }

    public static void Write(ProtoWriter w, FleetNotice m)
    {
        // Report is written only when not null. Read rejects a message that lacks it, so a notice
        // written with a null Report cannot be read back.
        if (m.Report is not null) w.WriteMessage(1, m.Report, static (ww, x) => Write(ww, x));
    }

    public static FleetNotice ReadFleetNotice(ReadOnlySpan<byte> data)
    {
        // Report starts as null! so the object can be built before field 1 is seen. The null check
        // after the loop then decides whether it was present.
        var r = new ProtoReader(data); var o = new FleetNotice { Report = null! };
        while (r.TryReadTag(out var f, out var wt))
        {
            switch ((f, wt))
            {
                case (1, WireType.Len): o.Report = ReadFleetReport(r.ReadBytesSpan()); break;
                default: r.Skip(wt); break;
            }
        }
        // Unlike the other readers, a missing field 1 throws ProtocolException instead of
        // returning a default. A present but zero-length field 1 still counts as present and
        // decodes to a default FleetReport.
        if (o.Report is null) throw new ProtocolException("FleetNotice.Report is required.");
        return o;
    }

    public static ContractViolation? Validate(FleetNotice m)
    {
        // Validate accepts a null Report even though reading requires one. Only a non-null Report
        // is checked further.
        if (m.Report is not null) { var v = Validate(m.Report); if (v is not null) return v; }
        return null;
    }

    /// <summary>
    /// Enums are cast to int and written as varints, so an enum whose value is 0 is omitted. Bools
    /// are written only when true.
    /// </summary>
    public static void Write(ProtoWriter w, FleetOrderInfo m)
    {
        if (m.Job != default) w.WriteInt32(1, (int)m.Job);
        if (m.Risk != default) w.WriteInt32(2, (int)m.Risk);
        if (m.Fight != default) w.WriteBool(3, m.Fight);
        if (m.ReturnAndWait != default) w.WriteBool(4, m.ReturnAndWait);
        if (m.HomeSystem != default) w.WriteUInt32(5, m.HomeSystem);
        if (m.HomeBody != default) w.WriteUInt32(6, m.HomeBody);
        if (m.TargetSystem != default) w.WriteUInt32(7, m.TargetSystem);
        if (m.TargetBody != default) w.WriteUInt32(8, m.TargetBody);
        if (m.Belt != default) w.WriteInt32(9, m.Belt);
        if (m.DestSystem != default) w.WriteUInt32(10, m.DestSystem);
        if (m.DestBody != default) w.WriteUInt32(11, m.DestBody);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(12, m.Item);
        if (m.Tonnes != default) w.WriteDouble(13, m.Tonnes);
        // Each uint in Systems gets its own field-14 tag, and zero elements are still written. The
        // reader accepts field 14 only as Varint, so a packed, length-delimited field 14 would be
        // skipped.
        if (m.Systems is not null) foreach (var it in m.Systems) w.WriteUInt32(14, it);
        if (m.SellAtMarket != default) w.WriteBool(15, m.SellAtMarket);
        if (m.Budget != default) w.WriteInt64(16, m.Budget);
        if (m.Group != default) w.WriteUInt32(17, m.Group);
        if (m.Guards is not null) foreach (var it in m.Guards) w.WriteUInt32(18, it);
        if (m.SplitGuards != default) w.WriteBool(19, m.SplitGuards);
        if (m.MaxPrice != default) w.WriteInt64(20, m.MaxPrice);
        if (m.NoHelp != default) w.WriteBool(21, m.NoHelp);
        if (m.HelpSystem != default) w.WriteUInt32(22, m.HelpSystem);
        if (m.HelpBody != default) w.WriteUInt32(23, m.HelpBody);
        if (m.Window != default) w.WriteInt32(24, m.Window);
        // Each chained job is a nested message under field 25. Validate allows at most one.
        if (m.Then is not null) foreach (var it in m.Then) w.WriteMessage(25, it, static (ww, x) => Write(ww, x));
        if (m.MoreHomeSystems is not null) foreach (var it in m.MoreHomeSystems) w.WriteUInt32(26, it);
        if (m.MoreHomeBodies is not null) foreach (var it in m.MoreHomeBodies) w.WriteUInt32(27, it);
        if (m.FleeAt != default) w.WriteDouble(28, m.FleeAt);
        if (m.ToColony != default) w.WriteBool(29, m.ToColony);
        if (m.AnyWorld != default) w.WriteBool(30, m.AnyWorld);
        if (m.Goods != default) w.WriteInt32(31, m.Goods);
        if (m.Lode != default) w.WriteInt32(32, m.Lode);
        if (m.Lode2 != default) w.WriteInt32(33, m.Lode2);
        if (m.RouteSystems is not null) foreach (var it in m.RouteSystems) w.WriteUInt32(34, it);
        if (m.RouteBodies is not null) foreach (var it in m.RouteBodies) w.WriteUInt32(35, it);
        if (m.Watch != default) w.WriteBool(36, m.Watch);
        if (m.HoldingHome != default) w.WriteBool(37, m.HoldingHome);
    }

    public static FleetOrderInfo ReadFleetOrderInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        FleetJobCode job = default;
        // The enum locals default to the value 0, which matches what Write omits.
        AllowedRiskCode risk = default;
        bool fight = default;
        bool returnAndWait = default;
        uint homeSystem = default;
        uint homeBody = default;
        uint targetSystem = default;
        uint targetBody = default;
        int belt = default;
        uint destSystem = default;
        uint destBody = default;
        string item = "";
        double tonnes = default;
        bool sellAtMarket = default;
        long budget = default;
        uint group = default;
        bool splitGuards = default;
        long maxPrice = default;
        bool noHelp = default;
        uint helpSystem = default;
        uint helpBody = default;
        int window = default;
        double fleeAt = default;
        bool toColony = default;
        bool anyWorld = default;
        int goods = default;
        int lode = default;
        int lode2 = default;
        bool watch = default;
        bool holdingHome = default;
        var l_Systems = new List<uint>();
        var l_Guards = new List<uint>();
        var l_Then = new List<ChainedJobInfo>();
        var l_MoreHomeSystems = new List<uint>();
        var l_MoreHomeBodies = new List<uint>();
        var l_RouteSystems = new List<uint>();
        var l_RouteBodies = new List<uint>();
        // There are 37 known fields. Anything else, or a known field with the wrong wire type,
        // falls through to Skip.
        while (r.TryReadTag(out var f, out var wt))
        {
            switch ((f, wt))
            {
                // The cast keeps any numeric value, including ones the enum does not name. Such a
                // value reaches the FleetOrderInfo unchanged.
                case (1, WireType.Varint): job = (FleetJobCode)r.ReadInt32(); break;
                case (2, WireType.Varint): risk = (AllowedRiskCode)r.ReadInt32(); break;
                case (3, WireType.Varint): fight = r.ReadBool(); break;
                case (4, WireType.Varint): returnAndWait = r.ReadBool(); break;
                case (5, WireType.Varint): homeSystem = r.ReadUInt32(); break;
                case (6, WireType.Varint): homeBody = r.ReadUInt32(); break;
                case (7, WireType.Varint): targetSystem = r.ReadUInt32(); break;
                case (8, WireType.Varint): targetBody = r.ReadUInt32(); break;
                case (9, WireType.Varint): belt = r.ReadInt32(); break;
                case (10, WireType.Varint): destSystem = r.ReadUInt32(); break;
                case (11, WireType.Varint): destBody = r.ReadUInt32(); break;
                case (12, WireType.Len): item = r.ReadString(); break;
                case (13, WireType.Fixed64): tonnes = r.ReadDouble(); break;
                // Repeated uints are appended in arrival order. Field 14 entries interleaved with
                // other fields still end up together in Systems.
                case (14, WireType.Varint): l_Systems.Add(r.ReadUInt32()); break;
                case (15, WireType.Varint): sellAtMarket = r.ReadBool(); break;
                case (16, WireType.Varint): budget = r.ReadInt64(); break;
                case (17, WireType.Varint): group = r.ReadUInt32(); break;
                case (18, WireType.Varint): l_Guards.Add(r.ReadUInt32()); break;
                case (19, WireType.Varint): splitGuards = r.ReadBool(); break;
                case (20, WireType.Varint): maxPrice = r.ReadInt64(); break;
                case (21, WireType.Varint): noHelp = r.ReadBool(); break;
                case (22, WireType.Varint): helpSystem = r.ReadUInt32(); break;
                case (23, WireType.Varint): helpBody = r.ReadUInt32(); break;
                case (24, WireType.Varint): window = r.ReadInt32(); break;
                // Each field-25 payload is parsed by ReadChainedJobInfo. Decoding keeps any number
                // of entries, and Validate enforces the cap of one.
                case (25, WireType.Len): l_Then.Add(ReadChainedJobInfo(r.ReadBytesSpan())); break;
                case (26, WireType.Varint): l_MoreHomeSystems.Add(r.ReadUInt32()); break;
                case (27, WireType.Varint): l_MoreHomeBodies.Add(r.ReadUInt32()); break;
                case (28, WireType.Fixed64): fleeAt = r.ReadDouble(); break;
                case (29, WireType.Varint): toColony = r.ReadBool(); break;
                case (30, WireType.Varint): anyWorld = r.ReadBool(); break;
                case (31, WireType.Varint): goods = r.ReadInt32(); break;
                case (32, WireType.Varint): lode = r.ReadInt32(); break;
                case (33, WireType.Varint): lode2 = r.ReadInt32(); break;
                case (34, WireType.Varint): l_RouteSystems.Add(r.ReadUInt32()); break;
                case (35, WireType.Varint): l_RouteBodies.Add(r.ReadUInt32()); break;
                case (36, WireType.Varint): watch = r.ReadBool(); break;
                case (37, WireType.Varint): holdingHome = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        // Every list becomes an array, possibly empty, so the decoded Systems, Guards, Then and
        // route arrays are never null.
        return new FleetOrderInfo { Job = job, Risk = risk, Fight = fight, ReturnAndWait = returnAndWait, HomeSystem = homeSystem, HomeBody = homeBody, TargetSystem = targetSystem, TargetBody = targetBody, Belt = belt, DestSystem = destSystem, DestBody = destBody, Item = item, Tonnes = tonnes, Systems = l_Systems.ToArray(), SellAtMarket = sellAtMarket, Budget = budget, Group = group, Guards = l_Guards.ToArray(), SplitGuards = splitGuards, MaxPrice = maxPrice, NoHelp = noHelp, HelpSystem = helpSystem, HelpBody = helpBody, Window = window, Then = l_Then.ToArray(), MoreHomeSystems = l_MoreHomeSystems.ToArray(), MoreHomeBodies = l_MoreHomeBodies.ToArray(), FleeAt = fleeAt, ToColony = toColony, AnyWorld = anyWorld, Goods = goods, Lode = lode, Lode2 = lode2, RouteSystems = l_RouteSystems.ToArray(), RouteBodies = l_RouteBodies.ToArray(), Watch = watch, HoldingHome = holdingHome };
    }

    /// <summary>
    /// The string and count caps are checked in declaration order and the first failure is
    /// returned. Only Then is validated recursively, after all caps pass.
    /// </summary>
    public static ContractViolation? Validate(FleetOrderInfo m)
    {
        if (m.Item is { Length: > 64 }) return new ContractViolation("FleetOrderInfo", "Item", "max_length");
        if (m.Systems is { Length: > 8 }) return new ContractViolation("FleetOrderInfo", "Systems", "max_length");
        if (m.Guards is { Length: > 6 }) return new ContractViolation("FleetOrderInfo", "Guards", "max_length");
        // Then may hold at most one chained job. An array of two yields a violation naming "Then".
        if (m.Then is { Length: > 1 }) return new ContractViolation("FleetOrderInfo", "Then", "max_length");
        if (m.MoreHomeSystems is { Length: > 2 }) return new ContractViolation("FleetOrderInfo", "MoreHomeSystems", "max_length");
        if (m.MoreHomeBodies is { Length: > 2 }) return new ContractViolation("FleetOrderInfo", "MoreHomeBodies", "max_length");
        // Each list is capped on its own. Nothing here requires RouteSystems and RouteBodies, or
        // MoreHomeSystems and MoreHomeBodies, to have equal lengths.
        if (m.RouteSystems is { Length: > 5 }) return new ContractViolation("FleetOrderInfo", "RouteSystems", "max_length");
        if (m.RouteBodies is { Length: > 5 }) return new ContractViolation("FleetOrderInfo", "RouteBodies", "max_length");
        if (m.Then is not null) foreach (var x in m.Then) { var v = Validate(x); if (v is not null) return v; }
        return null;
    }

    /// <summary>
    /// A zero Page is omitted and reads back as 0. Page 0 and an absent page cannot be told apart
    /// on the wire.
    /// </summary>
    public static void Write(ProtoWriter w, FleetQuery m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.Page != default) w.WriteInt32(2, m.Page);
    }

    public static FleetQuery ReadFleetQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        int page = default;
        while (r.TryReadTag(out var f, out var wt))
        {
            switch ((f, wt))
            {
                case (1, WireType.Len): commandId = r.ReadGuid(); break;
                case (2, WireType.Varint): page = r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        // An absent CommandId yields Guid.Empty, the same value Write omits.
        return new FleetQuery { CommandId = commandId, Page = page };
    }

    public static ContractViolation? Validate(FleetQuery m)
    {
        return null;
    }

    /// <summary>
    /// Kind and Reason are cast enums written as varints, so value 0 is omitted. Strings are
    /// omitted when null or empty, and numeric fields when zero.
    /// </summary>
    public static void Write(ProtoWriter w, FleetReport m)
    {
        if (m.Kind != default) w.WriteInt32(1, (int)m.Kind);
        if (m.FleetId != default) w.WriteUInt32(2, m.FleetId);
        if (!string.IsNullOrEmpty(m.ShipName)) w.WriteString(3, m.ShipName);
        if (m.SystemId != default) w.WriteUInt32(4, m.SystemId);
        if (m.BodyId != default) w.WriteUInt32(5, m.BodyId);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(6, m.Item);
        if (m.Tonnes != default) w.WriteDouble(7, m.Tonnes);
        if (m.Reason != default) w.WriteInt32(8, (int)m.Reason);
        if (!string.IsNullOrEmpty(m.Cause)) w.WriteString(9, m.Cause);
        if (m.Live != default) w.WriteBool(10, m.Live);
        if (m.Pirates != default) w.WriteInt32(11, m.Pirates);
        if (m.Patrols != default) w.WriteInt32(12, m.Patrols);
        if (m.Traders != default) w.WriteInt32(13, m.Traders);
        if (m.Pilots != default) w.WriteInt32(14, m.Pilots);
        if (m.Belts != default) w.WriteInt32(15, m.Belts);
        if (m.Stations != default) w.WriteInt32(16, m.Stations);
        // AtUnix is written as a signed 64-bit varint and omitted when it is 0.
        if (m.AtUnix != default) w.WriteInt64(17, m.AtUnix);
        // Each double gets its own field-18 entry as a fixed 64-bit value, and 0.0 elements inside
        // the array are still written.
        if (m.DepositTonnes is not null) foreach (var it in m.DepositTonnes) w.WriteDouble(18, it);
        // DepositGrades is written as one length-delimited byte field. Null and empty arrays are
        // both omitted, so a reader cannot tell them apart.
        if (m.DepositGrades is { Length: > 0 }) w.WriteBytes(19, m.DepositGrades);
        if (m.Pools != default) w.WriteInt32(20, m.Pools);
        if (m.DeepSites != default) w.WriteInt32(21, m.DeepSites);
        if (m.HiddenSites != default) w.WriteInt32(22, m.HiddenSites);
        // Count is the last field, number 23. Any field numbers added later must not reuse numbers
        // 1 to 23, or older data would decode into the wrong property.
        if (m.Count != default) w.WriteInt32(23, m.Count);
    }
}
