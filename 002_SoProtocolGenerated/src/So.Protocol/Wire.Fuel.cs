/*
 * Converts protocol DTOs to and from a tag-based binary wire format, one Write, Read and Validate
 * method per message type. Write methods emit a field only when it differs from its default (zero,
 * false, empty string, Guid.Empty, null collection). The Read methods start every local at that
 * same default, so an omitted field comes back as the default. Each Read loops over tag/wire-type
 * pairs from a ProtoReader until the input is exhausted. Nested messages are written through
 * WriteMessage with a Write overload and read back by running the matching Read method on the
 * embedded bytes. Validate checks length limits and returns the first violation it finds, or null.
 */
using System;
using So.Contracts;

namespace So.Protocol;

/// <summary>
/// Field-level wire codecs for the protocol DTOs. The default arms in
/// <c>Read*</c> skip unknown fields, which is what lets a newer build add
/// one without breaking an older client.
/// </summary>
public static partial class Wire
{
    /// <summary>
    /// Decodes a FriendInfo from a complete message buffer, so the span must hold exactly one
    /// message with no length prefix.
    /// </summary>
    public static Contracts.FriendInfo ReadFriendInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // These starting values match what a writer leaves out, so a missing field reads as empty
        // string, false or 0. Strings start as "" rather than null, which means a null Name sent
        // as "omitted" arrives as "".
        string name = ""; bool mutual = false; bool online = false; uint systemId = 0; string dockedAt = "";
        // The loop stops once TryReadTag returns false. If a scalar field number appears more than
        // once, each later value overwrites the earlier one, so the last occurrence wins.
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // Each case matches both the field number and the expected wire type. A field 1
                // that arrives with any other wire type falls through to the default arm, and its
                // bytes are skipped rather than misread as a string.
                case 1 when wt == WireType.Len: name = r.ReadString(); break;
                case 2 when wt == WireType.Varint: mutual = r.ReadBool(); break;
                case 3 when wt == WireType.Varint: online = r.ReadBool(); break;
                case 4 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                case 5 when wt == WireType.Len: dockedAt = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new Contracts.FriendInfo
            { Name = name, Mutual = mutual, Online = online, SystemId = systemId, DockedAt = dockedAt };
    }

    /// <summary>
    /// Checks fields in declaration order and returns only the first failure. A null string passes.
    /// Length counts UTF-16 chars, so a 33-char Name yields ("FriendInfo", "Name", "max_length")
    /// and DockedAt is then not examined.
    /// </summary>
    public static ContractViolation? Validate(Contracts.FriendInfo m)
    {
        if (m.Name != null && m.Name.Length > 32) return new ContractViolation("FriendInfo", "Name", "max_length");
        if (m.DockedAt != null && m.DockedAt.Length > 64) return new ContractViolation("FriendInfo", "DockedAt", "max_length");
        return null;
    }

    /// <summary>
    /// Only non-default fields are written. Because -0.0 compares equal to 0, a negative-zero
    /// Demand is not written and is read back as +0.0.
    /// </summary>
    public static void Write(ProtoWriter w, FrontDemandInfo m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (m.Demand != 0) w.WriteDouble(2, m.Demand);
    }

    public static FrontDemandInfo ReadFrontDemandInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint systemId = 0; double demand = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                // Doubles travel as Fixed64, eight raw bytes. A Demand that arrives as a varint
                // fails this guard and is skipped, leaving demand at 0.
                case 2 when wt == WireType.Fixed64: demand = r.ReadDouble(); break;
                default: r.Skip(wt); break;
            }
        }
        return new FrontDemandInfo
        {
            SystemId = systemId, Demand = demand
        };
    }

    /// <summary>
    /// Nothing is constrained for this type, so every instance passes.
    /// </summary>
    public static ContractViolation? Validate(Contracts.FrontDemandInfo m)
    {
        return null;
    }

    /// <summary>
    /// Booleans are written only when true. A false flag and an absent flag look the same on the
    /// wire, and both read back as false.
    /// </summary>
    public static void Write(ProtoWriter w, FrontierContact m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (m.DetailHash != 0) w.WriteUInt64(2, m.DetailHash);
        if (m.First) w.WriteBool(3, m.First);
        if (m.Scan) w.WriteBool(4, m.Scan);
    }

    public static FrontierContact ReadFrontierContact(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint systemId = 0; ulong detailHash = 0; bool first = false; bool scan = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                // The 64-bit hash is a varint here, not Fixed64, so its encoded size depends on
                // the magnitude of the value.
                case 2 when wt == WireType.Varint: detailHash = r.ReadUInt64(); break;
                case 3 when wt == WireType.Varint: first = r.ReadBool(); break;
                case 4 when wt == WireType.Varint: scan = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new FrontierContact
        {
            SystemId = systemId, DetailHash = detailHash, First = first, Scan = scan
        };
    }

    public static ContractViolation? Validate(Contracts.FrontierContact m)
    {
        return null;
    }

    /// <summary>
    /// Fields 1–3 are doubles written as Fixed64, while the money and tick fields 4, 6 and 7 are
    /// signed 64-bit varints. The reader's guards must use the same wire types, or those fields are
    /// silently skipped.
    /// </summary>
    public static void Write(ProtoWriter w, FuelStatus m)
    {
        if (m.Fuel != 0) w.WriteDouble(1, m.Fuel);
        if (m.Capacity != 0) w.WriteDouble(2, m.Capacity);
        if (m.PerJump != 0) w.WriteDouble(3, m.PerJump);
        if (m.PricePerUnit != 0) w.WriteInt64(4, m.PricePerUnit);
        // The enum goes out as its underlying int, and a value of 0 is omitted like any other
        // default. ReadFuelStatus casts the int back to FuelChange.
        if (m.Change != 0) w.WriteInt32(5, (int)m.Change);
        if (m.RescueTick != 0) w.WriteInt64(6, m.RescueTick);
        if (m.RescueCost != 0) w.WriteInt64(7, m.RescueCost);
    }

    public static FuelStatus ReadFuelStatus(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        double fuel = 0; double capacity = 0; double perJump = 0; Int64 pricePerUnit = 0; FuelChange change = 0; Int64 rescueTick = 0; Int64 rescueCost = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Fixed64: fuel = r.ReadDouble(); break;
                case 2 when wt == WireType.Fixed64: capacity = r.ReadDouble(); break;
                case 3 when wt == WireType.Fixed64: perJump = r.ReadDouble(); break;
                case 4 when wt == WireType.Varint: pricePerUnit = r.ReadInt64(); break;
                // A C# cast to an enum does no range check, so a numeric code with no named member
                // is kept as that raw value rather than rejected.
                case 5 when wt == WireType.Varint: change = (FuelChange)r.ReadInt32(); break;
                case 6 when wt == WireType.Varint: rescueTick = r.ReadInt64(); break;
                case 7 when wt == WireType.Varint: rescueCost = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new FuelStatus
        {
            Fuel = fuel, Capacity = capacity, PerJump = perJump, PricePerUnit = pricePerUnit, Change = change, RescueTick = rescueTick, RescueCost = rescueCost
        };
    }

    public static ContractViolation? Validate(Contracts.FuelStatus m)
    {
        return null;
    }

    /// <summary>
    /// A CommandId equal to Guid.Empty is not sent. The reader's default for a Guid is also
    /// Guid.Empty, so such a command still round-trips unchanged.
    /// </summary>
    public static void Write(ProtoWriter w, FuelTransferOrder m)
    {
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.Ship != 0) w.WriteUInt32(2, m.Ship);
        if (m.Units != 0) w.WriteDouble(3, m.Units);
        if (m.Wreck) w.WriteBool(4, m.Wreck);
    }

    public static FuelTransferOrder ReadFuelTransferOrder(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid commandId = default; uint ship = 0; double units = 0; bool wreck = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // A Guid is carried length-delimited (wire type Len), not as a varint or
                // fixed-width field.
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: ship = r.ReadUInt32(); break;
                case 3 when wt == WireType.Fixed64: units = r.ReadDouble(); break;
                case 4 when wt == WireType.Varint: wreck = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new FuelTransferOrder
        {
            CommandId = commandId, Ship = ship, Units = units, Wreck = wreck
        };
    }

    public static ContractViolation? Validate(Contracts.FuelTransferOrder m)
    {
        return null;
    }

    /// <summary>
    /// SystemId 0 is never written, so on the wire an absent system and system 0 cannot be told
    /// apart. HasSystem is a separate flag that a reader can check to make that distinction.
    /// </summary>
    public static void Write(ProtoWriter w, GalaxyHeadline m)
    {
        if (m.Id != 0) w.WriteInt64(1, m.Id);
        if (m.StrategicTick != 0) w.WriteInt64(2, m.StrategicTick);
        if (m.Kind != 0) w.WriteInt32(3, (int)m.Kind);
        // Null and empty Text are treated alike and neither is written. The reader turns both into
        // "".
        if (!string.IsNullOrEmpty(m.Text)) w.WriteString(4, m.Text);
        if (m.SystemId != 0) w.WriteUInt32(5, m.SystemId);
        if (m.HasSystem) w.WriteBool(6, m.HasSystem);
    }

    public static GalaxyHeadline ReadGalaxyHeadline(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // The kind enum starts at 0, the same value the writer omits.
        Int64 id = 0; Int64 strategicTick = 0; NewsKindCode kind = 0; string text = ""; uint systemId = 0; bool hasSystem = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: id = r.ReadInt64(); break;
                case 2 when wt == WireType.Varint: strategicTick = r.ReadInt64(); break;
                case 3 when wt == WireType.Varint: kind = (NewsKindCode)r.ReadInt32(); break;
                case 4 when wt == WireType.Len: text = r.ReadString(); break;
                case 5 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                case 6 when wt == WireType.Varint: hasSystem = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new GalaxyHeadline
        {
            Id = id, StrategicTick = strategicTick, Kind = kind, Text = text, SystemId = systemId, HasSystem = hasSystem
        };
    }

    public static ContractViolation? Validate(Contracts.GalaxyHeadline m)
    {
        // Allows up to 200 chars of Text. A null Text passes.
        if (m.Text != null && m.Text.Length > 200) return new ContractViolation("GalaxyHeadline", "Text", "max_length");
        return null;
    }

    /// <summary>
    /// Each headline becomes its own field-1 record rather than a packed list. The method group
    /// Write resolves to the GalaxyHeadline overload for every element. A null Items array writes
    /// nothing.
    /// </summary>
    public static void Write(ProtoWriter w, GalaxyNews m)
    {
        if (m.Items != null) foreach (var it in m.Items) w.WriteMessage(1, it, Write);
        if (m.Fresh) w.WriteBool(2, m.Fresh);
    }

    public static GalaxyNews ReadGalaxyNews(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Headlines are collected in wire order, so Items keeps the order in which the writer
        // emitted them.
        var items = new System.Collections.Generic.List<Contracts.GalaxyHeadline>(); bool fresh = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // ReadBytesSpan yields the embedded message bytes, and ReadGalaxyHeadline decodes
                // them with a fresh reader. Unknown fields inside a headline are therefore skipped
                // at that level without affecting the outer loop.
                case 1 when wt == WireType.Len: items.Add(ReadGalaxyHeadline(r.ReadBytesSpan())); break;
                case 2 when wt == WireType.Varint: fresh = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        // Items is always a non-null array after reading, and it is empty when no field 1
        // appeared, even if the sender had null.
        return new GalaxyNews
        {
            Items = items.ToArray(), Fresh = fresh
        };
    }

    public static ContractViolation? Validate(Contracts.GalaxyNews m)
    {
        // The count limit is checked before any item. A 65-element array fails here on Items even
        // if every headline inside it is also invalid.
        if (m.Items != null && m.Items.Length > 64) return new ContractViolation("GalaxyNews", "Items", "max_length");
        // Items are validated in order and the first failing headline's violation is returned as
        // is. Its type name is "GalaxyHeadline", not "GalaxyNews".
        if (m.Items != null) foreach (var it in m.Items) { var v = Validate(it); if (v != null) return v; }
        return null;
    }

    /// <summary>
    /// Fields go out in ascending field-number order: tick, sector, then the two Fixed64
    /// coordinates.
    /// </summary>
    public static void Write(ProtoWriter w, GameContext m)
    {
        if (m.ServerTick != 0) w.WriteInt64(1, m.ServerTick);
        if (!string.IsNullOrEmpty(m.SectorId)) w.WriteString(2, m.SectorId);
        if (m.PositionX != 0) w.WriteDouble(3, m.PositionX);
        if (m.PositionY != 0) w.WriteDouble(4, m.PositionY);
    }

    public static GameContext ReadGameContext(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Int64 serverTick = 0; string sectorId = ""; double positionX = 0; double positionY = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: serverTick = r.ReadInt64(); break;
                case 2 when wt == WireType.Len: sectorId = r.ReadString(); break;
                case 3 when wt == WireType.Fixed64: positionX = r.ReadDouble(); break;
                case 4 when wt == WireType.Fixed64: positionY = r.ReadDouble(); break;
                default: r.Skip(wt); break;
            }
        }
        return new GameContext
        {
            ServerTick = serverTick, SectorId = sectorId, PositionX = positionX, PositionY = positionY
        };
    }

    public static ContractViolation? Validate(Contracts.GameContext m)
    {
        // Only SectorId length is limited, to 64 chars. The tick and coordinates are not
        // range-checked.
        if (m.SectorId != null && m.SectorId.Length > 64) return new ContractViolation("GameContext", "SectorId", "max_length");
        return null;
    }

    /// <summary>
    /// Sixteen fields, all written only when non-default. The four percentage fields and Tier are
    /// plain Int32 varints, and the two enums are written as their int values.
    /// </summary>
    public static void Write(ProtoWriter w, GateCommand m)
    {
        if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.Kind != 0) w.WriteInt32(2, (int)m.Kind);
        if (m.GateId != 0) w.WriteUInt32(3, m.GateId);
        if (m.TargetSystem != 0) w.WriteUInt32(4, m.TargetSystem);
        if (m.Toll != 0) w.WriteInt64(5, m.Toll);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(6, m.Item);
        if (m.Quantity != 0) w.WriteDouble(7, m.Quantity);
        if (m.FromFund) w.WriteBool(8, m.FromFund);
        if (m.Tier != 0) w.WriteInt32(9, m.Tier);
        if (m.OfficerPct != 0) w.WriteInt32(10, m.OfficerPct);
        if (m.MemberPct != 0) w.WriteInt32(11, m.MemberPct);
        if (m.AllyPct != 0) w.WriteInt32(12, m.AllyPct);
        if (m.StrangerPct != 0) w.WriteInt32(13, m.StrangerPct);
        if (m.HuntersFree) w.WriteBool(14, m.HuntersFree);
        if (m.Policy != 0) w.WriteInt32(15, (int)m.Policy);
        if (m.ViaPocket) w.WriteBool(16, m.ViaPocket);
    }

    public static GateCommand ReadGateCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Every field starts at its default, so a command carrying only CommandId and Kind reads
        // back with all the other fields at 0, false or "".
        System.Guid commandId = default; GateCommandCode kind = 0; uint gateId = 0; uint targetSystem = 0; Int64 toll = 0; string item = ""; double quantity = 0; bool fromFund = false; int tier = 0; int officerPct = 0; int memberPct = 0; int allyPct = 0; int strangerPct = 0; bool huntersFree = false; DefensePolicyCode policy = 0; bool viaPocket = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: kind = (GateCommandCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: gateId = r.ReadUInt32(); break;
                case 4 when wt == WireType.Varint: targetSystem = r.ReadUInt32(); break;
                case 5 when wt == WireType.Varint: toll = r.ReadInt64(); break;
                case 6 when wt == WireType.Len: item = r.ReadString(); break;
                case 7 when wt == WireType.Fixed64: quantity = r.ReadDouble(); break;
                case 8 when wt == WireType.Varint: fromFund = r.ReadBool(); break;
                case 9 when wt == WireType.Varint: tier = r.ReadInt32(); break;
                case 10 when wt == WireType.Varint: officerPct = r.ReadInt32(); break;
                case 11 when wt == WireType.Varint: memberPct = r.ReadInt32(); break;
                case 12 when wt == WireType.Varint: allyPct = r.ReadInt32(); break;
                case 13 when wt == WireType.Varint: strangerPct = r.ReadInt32(); break;
                case 14 when wt == WireType.Varint: huntersFree = r.ReadBool(); break;
                // Same unchecked enum cast as for kind, so undefined DefensePolicyCode values pass
                // through.
                case 15 when wt == WireType.Varint: policy = (DefensePolicyCode)r.ReadInt32(); break;
                case 16 when wt == WireType.Varint: viaPocket = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new GateCommand
        {
            CommandId = commandId, Kind = kind, GateId = gateId, TargetSystem = targetSystem, Toll = toll, Item = item, Quantity = quantity, FromFund = fromFund, Tier = tier, OfficerPct = officerPct, MemberPct = memberPct, AllyPct = allyPct, StrangerPct = strangerPct, HuntersFree = huntersFree, Policy = policy, ViaPocket = viaPocket
        };
    }

    /// <summary>
    /// Only Item length is checked. Toll, Quantity, Tier and the percentage fields are accepted
    /// with any value, including negatives.
    /// </summary>
    public static ContractViolation? Validate(Contracts.GateCommand m)
    {
        if (m.Item != null && m.Item.Length > 64) return new ContractViolation("GateCommand", "Item", "max_length");
        return null;
    }

    /// <summary>
    /// Both strings are omitted when null or empty, and Quantity when 0. A contribution with all
    /// three at their defaults therefore encodes to zero bytes.
    /// </summary>
    public static void Write(ProtoWriter w, GateContributionInfo m)
    {
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(1, m.Name);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2, m.Item);
        if (m.Quantity != 0) w.WriteDouble(3, m.Quantity);
    }

    public static GateContributionInfo ReadGateContributionInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string name = ""; string item = ""; double quantity = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: name = r.ReadString(); break;
                case 2 when wt == WireType.Len: item = r.ReadString(); break;
                case 3 when wt == WireType.Fixed64: quantity = r.ReadDouble(); break;
                default: r.Skip(wt); break;
            }
        }
        return new GateContributionInfo
        {
            Name = name, Item = item, Quantity = quantity
        };
    }

    public static ContractViolation? Validate(Contracts.GateContributionInfo m)
    {
        // Name is checked before Item, so if both exceed 64 chars only the Name violation is
        // reported.
        if (m.Name != null && m.Name.Length > 64) return new ContractViolation("GateContributionInfo", "Name", "max_length");
        if (m.Item != null && m.Item.Length > 64) return new ContractViolation("GateContributionInfo", "Item", "max_length");
        return null;
    }

    /// <summary>
    /// The largest encoder here, writing 46 numbered fields. It mixes scalars, enums written as
    /// ints, strings, repeated nested messages (fields 20, 26, 40) and repeated ints (27, 32).
    /// </summary>
    public static void Write(ProtoWriter w, GateInfo m)
    {
        if (m.GateId != 0) w.WriteUInt32(1, m.GateId);
        if (m.SystemId != 0) w.WriteUInt32(2, m.SystemId);
        if (m.X != 0) w.WriteDouble(3, m.X);
        if (m.Y != 0) w.WriteDouble(4, m.Y);
        if (!string.IsNullOrEmpty(m.OwnerName)) w.WriteString(5, m.OwnerName);
        if (m.YouOwn) w.WriteBool(6, m.YouOwn);
        if (m.Status != 0) w.WriteInt32(7, (int)m.Status);
        if (m.LinkGateId != 0) w.WriteUInt32(8, m.LinkGateId);
        if (m.LinkSystemId != 0) w.WriteUInt32(9, m.LinkSystemId);
        if (!string.IsNullOrEmpty(m.LinkSystemName)) w.WriteString(10, m.LinkSystemName);
        if (m.BaseToll != 0) w.WriteInt64(11, m.BaseToll);
        if (m.YourToll != 0) w.WriteInt64(12, m.YourToll);
        if (m.Refusal != 0) w.WriteInt32(13, (int)m.Refusal);
        if (m.ClaimCost != 0) w.WriteInt64(14, m.ClaimCost);
        if (m.LegJumps != 0) w.WriteInt32(15, m.LegJumps);
        if (m.Fund != 0) w.WriteInt64(16, m.Fund);
        if (m.MaintenanceOwed != 0) w.WriteInt64(17, m.MaintenanceOwed);
        if (m.Stage != 0) w.WriteInt32(18, m.Stage);
        if (m.StageProgress != 0) w.WriteDouble(19, m.StageProgress);
        // Each Needs element is written as its own field-20 record, using whichever Write overload
        // matches the element type. A null collection writes nothing.
        if (m.Needs != null) foreach (var it in m.Needs) w.WriteMessage(20, it, Write);
        if (m.Hp != 0) w.WriteDouble(21, m.Hp);
        if (m.MaxHp != 0) w.WriteDouble(22, m.MaxHp);
        if (m.Shield != 0) w.WriteDouble(23, m.Shield);
        if (m.MaxShield != 0) w.WriteDouble(24, m.MaxShield);
        if (m.RestoreSeconds != 0) w.WriteDouble(25, m.RestoreSeconds);
        if (m.Contributions != null) foreach (var it in m.Contributions) w.WriteMessage(26, it, Write);
        // Repeated ints are unpacked, with one field-27 tag per element. Zero elements inside the
        // collection are still written, because the zero-skip applies only to scalar fields.
        if (m.PlatformTiers != null) foreach (var it in m.PlatformTiers) w.WriteInt32(27, it);
        if (m.PlatformLimit != 0) w.WriteInt32(28, m.PlatformLimit);
        if (m.PlatformUpkeepPerWeek != 0) w.WriteInt64(29, m.PlatformUpkeepPerWeek);
        if (m.BuildTier != 0) w.WriteInt32(30, m.BuildTier);
        if (!string.IsNullOrEmpty(m.SecurityBand)) w.WriteString(31, m.SecurityBand);
        // FarPlatformTiers uses the same unpacked scheme under field 32, so its values stay
        // separate from field 27 on the wire.
        if (m.FarPlatformTiers != null) foreach (var it in m.FarPlatformTiers) w.WriteInt32(32, it);
        if (m.OfficerPct != 0) w.WriteInt32(33, m.OfficerPct);
        if (m.MemberPct != 0) w.WriteInt32(34, m.MemberPct);
        if (m.AllyPct != 0) w.WriteInt32(35, m.AllyPct);
        if (m.StrangerPct != 0) w.WriteInt32(36, m.StrangerPct);
        if (m.HuntersFree) w.WriteBool(37, m.HuntersFree);
        if (m.YourClass != 0) w.WriteInt32(38, m.YourClass);
        if (m.Attacking) w.WriteBool(39, m.Attacking);
        // RestoreBill entries are written as separate field-40 nested messages, in collection
        // order.
        if (m.RestoreBill != null) foreach (var it in m.RestoreBill) w.WriteMessage(40, it, Write);
        if (m.Policy != 0) w.WriteInt32(41, (int)m.Policy);
        if (m.Patrols != 0) w.WriteInt32(42, m.Patrols);
        if (m.QueuedPlatforms != 0) w.WriteInt32(43, m.QueuedPlatforms);
        if (m.Ring) w.WriteBool(44, m.Ring);
        if (m.Pocket != 0) w.WriteInt32(45, m.Pocket);
        // HackProgress is the last field, written as a Fixed64 double only when non-zero.
        if (m.HackProgress != 0) w.WriteDouble(46, m.HackProgress);
    }
}
