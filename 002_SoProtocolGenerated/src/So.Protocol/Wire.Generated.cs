/*
 * Converts a group of game contract messages to and from a protobuf-style tagged wire format, and
 * checks them against size limits. Each message has a reader that decodes a span, and most also
 * have a writer that emits fields through a ProtoWriter; all but the scan report have a Validate
 * method. Writers leave out fields that hold their default value, and readers start every field at
 * that same default, so a message can make a round trip even when fields are missing. Nested
 * messages go through ReadBytesSpan into the matching reader on read, and through WriteMessage
 * with the overloaded Write on write. Validate returns the first violation it finds, or null.
 */
namespace So.Protocol;

public static partial class Wire
{
    #region ShelterView

    /// <summary>
    /// Decodes a ShelterView by reading tags until the span is used up. Each recognised field
    /// number, when paired with its expected wire type, overwrites its local. Fields that never
    /// appear keep their zero, false or "" starting value. Strings therefore come back as "" rather
    /// than null, and Stash comes back as an empty array rather than null.
    /// </summary>
    public static So.Contracts.ShelterView ReadShelterView(System.ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        uint siteId = 0, systemId = 0, bodyId = 0;
        string name = "";
        So.Contracts.ShelterSizeCode size = default;
        So.Contracts.ShelterOccupantCode occupant = default;
        bool occupantLive = false;
        So.Contracts.ShelterHazardCode hazard = default;
        double stashTonnes = 0, stashCapacity = 0;
        // Collects every field 11 occurrence in wire order. Repeated entries append rather than
        // replace, unlike the scalar locals, where the last occurrence wins.
        System.Collections.Generic.List<So.Contracts.CargoLine> stash = new();
        int keepDaysLeft = 0;
        bool holdfast = false, youOwn = false;
        string ownerName = "";
        bool repairing = false, refuelling = false, icy = false;
        double claimSteel = 0;
        int bays = 0, platforms = 0, concealment = 0, baseConcealment = 0;
        bool hangar = false;
        // Ends when TryReadTag reports no further tag. Each pass consumes exactly one field,
        // either by a typed read or by Skip.
        while (m.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                // The when guard means a known field number that arrives with an unexpected wire
                // type does not match this case. It drops to default and is skipped, so the local
                // keeps its earlier value.
                case 1 when wireType == WireType.Varint: siteId = m.ReadUInt32(); break;
                case 2 when wireType == WireType.Varint: systemId = m.ReadUInt32(); break;
                case 3 when wireType == WireType.Varint: bodyId = m.ReadUInt32(); break;
                case 4 when wireType == WireType.Len: name = m.ReadString(); break;
                // The enum casts take any integer read from the wire without a range check. An
                // unknown code such as 99 becomes an unnamed ShelterSizeCode value rather than an
                // error.
                case 5 when wireType == WireType.Varint: size = (So.Contracts.ShelterSizeCode)m.ReadInt32(); break;
                case 6 when wireType == WireType.Varint: occupant = (So.Contracts.ShelterOccupantCode)m.ReadInt32(); break;
                case 7 when wireType == WireType.Varint: occupantLive = m.ReadBool(); break;
                case 8 when wireType == WireType.Varint: hazard = (So.Contracts.ShelterHazardCode)m.ReadInt32(); break;
                // Doubles travel as Fixed64, that is 8 bytes, rather than as varints.
                case 9 when wireType == WireType.Fixed64: stashTonnes = m.ReadDouble(); break;
                case 10 when wireType == WireType.Fixed64: stashCapacity = m.ReadDouble(); break;
                // ReadBytesSpan yields one length-delimited payload. ReadCargoLine decodes it as a
                // separate message, so a malformed line affects only that nested read.
                case 11 when wireType == WireType.Len: stash.Add(ReadCargoLine(m.ReadBytesSpan())); break;
                case 12 when wireType == WireType.Varint: keepDaysLeft = m.ReadInt32(); break;
                case 13 when wireType == WireType.Varint: holdfast = m.ReadBool(); break;
                case 14 when wireType == WireType.Varint: youOwn = m.ReadBool(); break;
                case 15 when wireType == WireType.Len: ownerName = m.ReadString(); break;
                case 16 when wireType == WireType.Varint: repairing = m.ReadBool(); break;
                case 17 when wireType == WireType.Varint: refuelling = m.ReadBool(); break;
                case 18 when wireType == WireType.Varint: icy = m.ReadBool(); break;
                case 19 when wireType == WireType.Fixed64: claimSteel = m.ReadDouble(); break;
                case 20 when wireType == WireType.Varint: bays = m.ReadInt32(); break;
                case 21 when wireType == WireType.Varint: platforms = m.ReadInt32(); break;
                case 22 when wireType == WireType.Varint: concealment = m.ReadInt32(); break;
                case 23 when wireType == WireType.Varint: baseConcealment = m.ReadInt32(); break;
                case 24 when wireType == WireType.Varint: hangar = m.ReadBool(); break;
                // Unknown field numbers and mismatched wire types are stepped over with Skip, so
                // the loop keeps its place in the stream.
                default: m.Skip(wireType); break;
            }
        }
        // The lists are turned into arrays here, so the returned view does not share the working
        // list.
        return new So.Contracts.ShelterView
        {
            SiteId = siteId, SystemId = systemId, BodyId = bodyId, Name = name,
            Size = size, Occupant = occupant, OccupantLive = occupantLive, Hazard = hazard,
            StashTonnes = stashTonnes, StashCapacity = stashCapacity, Stash = stash.ToArray(),
            KeepDaysLeft = keepDaysLeft, Holdfast = holdfast, YouOwn = youOwn, OwnerName = ownerName,
            Repairing = repairing, Refuelling = refuelling, Icy = icy, ClaimSteel = claimSteel,
            Bays = bays, Platforms = platforms, Concealment = concealment, BaseConcealment = baseConcealment,
            Hangar = hangar,
        };
    }

    /// <summary>
    /// Checks the size limits in a fixed order (Name, Stash count, OwnerName) and returns the first
    /// breach. A null string or array counts as valid. String length is String.Length, so the
    /// limits count UTF-16 code units, not bytes.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.ShelterView m)
    {
        if (!(m.Name == null || m.Name.Length <= 96)) { return new ContractViolation("ShelterView", "Name", "max_length"); }
        // This length check runs before any element is checked. For example, 129 valid lines still
        // give Stash max_length, and a bad line inside an over-long stash is never reported.
        if (!(m.Stash == null || m.Stash.Length <= 128)) { return new ContractViolation("ShelterView", "Stash", "max_length"); }
        if (!(m.OwnerName == null || m.OwnerName.Length <= 64)) { return new ContractViolation("ShelterView", "OwnerName", "max_length"); }
        // Each cargo line goes to the Validate overload for its own type. The first element
        // violation is returned as is, naming the nested message, not ShelterView.
        if (m.Stash != null)
        {
            foreach (var x in m.Stash)
            {
                var e = Wire.Validate(x);
                if (e != null) { return e; }
            }
        }
        return null;
    }

    #endregion

    #region ShipCargo

    /// <summary>
    /// Emits ShipCargo fields in field-number order. A scalar whose value equals its default is not
    /// written at all, and reading that message back gives the same default.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.ShipCargo m)
    {
        // A Guid equal to default, which is all zero, is left out. On read, the Guid local starts
        // at that same value.
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(2, m.Item); }
        // -0.0 compares equal to 0.0 and is not written, so it reads back as 0. NaN is unequal to
        // 0.0 and is written.
        if (m.Quantity != 0.0) { w.WriteDouble(3, m.Quantity); }
        if (m.ToSystem != 0) { w.WriteUInt32(4, m.ToSystem); }
        if (m.ToBody != 0) { w.WriteUInt32(5, m.ToBody); }
        if (m.Exposed) { w.WriteBool(6, m.Exposed); }
        // Each element becomes its own field 7 entry with its own tag, one after another, rather
        // than one packed length-delimited block. Elements that are zero are still written, since
        // no default check applies inside the loop.
        if (m.MoreToSystems != null)
        {
            foreach (var x in m.MoreToSystems) { w.WriteUInt32(7, x); }
        }
        if (m.MoreToBodies != null)
        {
            foreach (var x in m.MoreToBodies) { w.WriteUInt32(8, x); }
        }
        if (m.MoreQuantities != null)
        {
            foreach (var x in m.MoreQuantities) { w.WriteDouble(9, x); }
        }
    }

    /// <summary>
    /// Decodes ShipCargo from a span. Fields 7, 8 and 9 are rebuilt from their repeated entries in
    /// the order they appear on the wire.
    /// </summary>
    public static So.Contracts.ShipCargo ReadShipCargo(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid commandId = default;
        string item = "";
        double quantity = 0;
        uint toSystem = 0, toBody = 0;
        bool exposed = false;
        System.Collections.Generic.List<uint> moreToSystems = new();
        System.Collections.Generic.List<uint> moreToBodies = new();
        System.Collections.Generic.List<double> moreQuantities = new();
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                // The Guid is read from a Len field, which matches the WriteGuid call in the
                // writer.
                case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wire == WireType.Len: item = r.ReadString(); break;
                case 3 when wire == WireType.Fixed64: quantity = r.ReadDouble(); break;
                case 4 when wire == WireType.Varint: toSystem = r.ReadUInt32(); break;
                case 5 when wire == WireType.Varint: toBody = r.ReadUInt32(); break;
                case 6 when wire == WireType.Varint: exposed = r.ReadBool(); break;
                // Only Varint entries are accepted here. A field 7 sent as a single Len (packed)
                // block fails the guard and is skipped, leaving MoreToSystems empty.
                case 7 when wire == WireType.Varint: moreToSystems.Add(r.ReadUInt32()); break;
                case 8 when wire == WireType.Varint: moreToBodies.Add(r.ReadUInt32()); break;
                case 9 when wire == WireType.Fixed64: moreQuantities.Add(r.ReadDouble()); break;
                default: r.Skip(wire); break;
            }
        }
        // The three More arrays are built separately. Nothing here makes their lengths match each
        // other.
        return new So.Contracts.ShipCargo
        {
            CommandId = commandId, Item = item, Quantity = quantity, ToSystem = toSystem, ToBody = toBody,
            Exposed = exposed, MoreToSystems = moreToSystems.ToArray(), MoreToBodies = moreToBodies.ToArray(),
            MoreQuantities = moreQuantities.ToArray(),
        };
    }

    /// <summary>
    /// Checks Item and the three repeated arrays, and returns the first one that breaks its limit.
    /// The arrays are checked only one by one, so arrays of lengths 2, 0 and 1 pass.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.ShipCargo m)
    {
        if (!(m.Item == null || m.Item.Length <= 64)) { return new ContractViolation("ShipCargo", "Item", "max_length"); }
        // A limit of 2 means, for example, that three extra destination systems give MoreToSystems
        // max_length.
        if (!(m.MoreToSystems == null || m.MoreToSystems.Length <= 2)) { return new ContractViolation("ShipCargo", "MoreToSystems", "max_length"); }
        if (!(m.MoreToBodies == null || m.MoreToBodies.Length <= 2)) { return new ContractViolation("ShipCargo", "MoreToBodies", "max_length"); }
        if (!(m.MoreQuantities == null || m.MoreQuantities.Length <= 2)) { return new ContractViolation("ShipCargo", "MoreQuantities", "max_length"); }
        return null;
    }

    #endregion

    #region ShipFit

    /// <summary>
    /// Writes the ship id, the hull id and then each fitted module as a nested message under field
    /// 3.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.ShipFit m)
    {
        if (m.ShipId != 0) { w.WriteUInt32(1, m.ShipId); }
        if (!string.IsNullOrEmpty(m.HullId)) { w.WriteString(2, m.HullId); }
        if (m.Modules != null)
        {
            // The method group Write is resolved by the element type, so each FittedModule goes
            // through its own Write overload inside WriteMessage.
            foreach (var x in m.Modules) { w.WriteMessage(3, x, Write); }
        }
    }

    /// <summary>
    /// Decodes ShipFit. Modules build up from each field 3 payload in wire order.
    /// </summary>
    public static So.Contracts.ShipFit ReadShipFit(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint shipId = 0;
        string hullId = "";
        System.Collections.Generic.List<So.Contracts.FittedModule> modules = new();
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint: shipId = r.ReadUInt32(); break;
                case 2 when wire == WireType.Len: hullId = r.ReadString(); break;
                // Each module payload is a separate span decoded by ReadFittedModule.
                case 3 when wire == WireType.Len: modules.Add(ReadFittedModule(r.ReadBytesSpan())); break;
                default: r.Skip(wire); break;
            }
        }
        return new So.Contracts.ShipFit { ShipId = shipId, HullId = hullId, Modules = modules.ToArray() };
    }

    /// <summary>
    /// Checks HullId and the module count first, then each module in order. It returns the first
    /// violation found, either ShipFit's own or a module's.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.ShipFit m)
    {
        if (!(m.HullId == null || m.HullId.Length <= 64)) { return new ContractViolation("ShipFit", "HullId", "max_length"); }
        if (!(m.Modules == null || m.Modules.Length <= 64)) { return new ContractViolation("ShipFit", "Modules", "max_length"); }
        if (m.Modules != null)
        {
            foreach (var x in m.Modules)
            {
                var e = Wire.Validate(x);
                if (e != null) { return e; }
            }
        }
        return null;
    }

    #endregion

    #region ShipListingInfo

    /// <summary>
    /// Writes a ship listing. The strings are written only when they are non-empty, and the numbers
    /// and flag only when they are non-zero or true.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.ShipListingInfo m)
    {
        if (m.FleetId != 0) { w.WriteUInt32(1, m.FleetId); }
        if (!string.IsNullOrEmpty(m.Seller)) { w.WriteString(2, m.Seller); }
        if (!string.IsNullOrEmpty(m.HullId)) { w.WriteString(3, m.HullId); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(4, m.Name); }
        // Price, Appraisal and CommissionDue are 64-bit values written with WriteInt64. A zero
        // price is left out and reads back as 0.
        if (m.Price != 0L) { w.WriteInt64(5, m.Price); }
        if (m.Appraisal != 0L) { w.WriteInt64(6, m.Appraisal); }
        if (!string.IsNullOrEmpty(m.Crafter)) { w.WriteString(7, m.Crafter); }
        if (m.CommissionDue != 0L) { w.WriteInt64(8, m.CommissionDue); }
        if (m.Yours) { w.WriteBool(9, m.Yours); }
        if (!string.IsNullOrEmpty(m.Void)) { w.WriteString(10, m.Void); }
    }

    /// <summary>
    /// Decodes ShipListingInfo, reading each field number under its expected wire type and skipping
    /// the rest.
    /// </summary>
    public static So.Contracts.ShipListingInfo ReadShipListingInfo(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint fleetId = 0;
        string seller = "", hullId = "", name = "";
        long price = 0, appraisal = 0;
        string crafter = "";
        long commissionDue = 0;
        bool yours = false;
        // The local for field 10 is named voidValue because void is a C# keyword. It maps to the
        // Void property.
        string voidValue = "";
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint: fleetId = r.ReadUInt32(); break;
                case 2 when wire == WireType.Len: seller = r.ReadString(); break;
                case 3 when wire == WireType.Len: hullId = r.ReadString(); break;
                case 4 when wire == WireType.Len: name = r.ReadString(); break;
                case 5 when wire == WireType.Varint: price = r.ReadInt64(); break;
                case 6 when wire == WireType.Varint: appraisal = r.ReadInt64(); break;
                case 7 when wire == WireType.Len: crafter = r.ReadString(); break;
                case 8 when wire == WireType.Varint: commissionDue = r.ReadInt64(); break;
                case 9 when wire == WireType.Varint: yours = r.ReadBool(); break;
                case 10 when wire == WireType.Len: voidValue = r.ReadString(); break;
                default: r.Skip(wire); break;
            }
        }
        return new So.Contracts.ShipListingInfo
        {
            FleetId = fleetId, Seller = seller, HullId = hullId, Name = name, Price = price,
            Appraisal = appraisal, Crafter = crafter, CommissionDue = commissionDue, Yours = yours, Void = voidValue,
        };
    }

    public static ContractViolation? Validate(So.Contracts.ShipListingInfo m)
    {
        // The checks run in order Seller, HullId, Name, Crafter, Void, and only the first breach
        // is reported.
        if (!(m.Seller == null || m.Seller.Length <= 32)) { return new ContractViolation("ShipListingInfo", "Seller", "max_length"); }
        if (!(m.HullId == null || m.HullId.Length <= 64)) { return new ContractViolation("ShipListingInfo", "HullId", "max_length"); }
        if (!(m.Name == null || m.Name.Length <= 32)) { return new ContractViolation("ShipListingInfo", "Name", "max_length"); }
        if (!(m.Crafter == null || m.Crafter.Length <= 32)) { return new ContractViolation("ShipListingInfo", "Crafter", "max_length"); }
        if (!(m.Void == null || m.Void.Length <= 16)) { return new ContractViolation("ShipListingInfo", "Void", "max_length"); }
        return null;
    }

    #endregion

    #region ShipLook

    /// <summary>
    /// Writes the three string fields of ShipLook, leaving out any that are null or empty.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.ShipLook m)
    {
        if (!string.IsNullOrEmpty(m.Slot)) { w.WriteString(1, m.Slot); }
        if (!string.IsNullOrEmpty(m.AssetRef)) { w.WriteString(2, m.AssetRef); }
        if (!string.IsNullOrEmpty(m.Target)) { w.WriteString(3, m.Target); }
    }

    /// <summary>
    /// Decodes ShipLook. Any field left out on the wire comes back as "".
    /// </summary>
    public static So.Contracts.ShipLook ReadShipLook(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string slot = "", assetRef = "", target = "";
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len: slot = r.ReadString(); break;
                case 2 when wire == WireType.Len: assetRef = r.ReadString(); break;
                case 3 when wire == WireType.Len: target = r.ReadString(); break;
                default: r.Skip(wire); break;
            }
        }
        return new So.Contracts.ShipLook { Slot = slot, AssetRef = assetRef, Target = target };
    }

    /// <summary>
    /// Slot is limited to 16 characters, and AssetRef and Target to 64 each. Checks stop at the
    /// first one that fails.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.ShipLook m)
    {
        if (!(m.Slot == null || m.Slot.Length <= 16)) { return new ContractViolation("ShipLook", "Slot", "max_length"); }
        if (!(m.AssetRef == null || m.AssetRef.Length <= 64)) { return new ContractViolation("ShipLook", "AssetRef", "max_length"); }
        if (!(m.Target == null || m.Target.Length <= 64)) { return new ContractViolation("ShipLook", "Target", "max_length"); }
        return null;
    }

    #endregion

    #region ShipmentInfo

    /// <summary>
    /// Writes a shipment record. The enum Status is sent as its int value, and the unix-seconds
    /// time and the fee as Int64.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.ShipmentInfo m)
    {
        if (m.Id != default) { w.WriteGuid(1, m.Id); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(2, m.Item); }
        if (m.Quantity != 0.0) { w.WriteDouble(3, m.Quantity); }
        if (m.FromSystem != 0) { w.WriteUInt32(4, m.FromSystem); }
        if (m.FromBody != 0) { w.WriteUInt32(5, m.FromBody); }
        if (m.ToSystem != 0) { w.WriteUInt32(6, m.ToSystem); }
        if (m.ToBody != 0) { w.WriteUInt32(7, m.ToBody); }
        if (m.Exposed) { w.WriteBool(8, m.Exposed); }
        // The default Status, which is the code whose value is 0, is left out. The reader starts
        // status at default, so that value still makes the round trip.
        if (m.Status != default) { w.WriteInt32(9, (int)m.Status); }
        // A timestamp of 0 is left out and reads back as 0, so a time of 0 cannot be told apart
        // from an unset one.
        if (m.ArrivesUnixSeconds != 0L) { w.WriteInt64(10, m.ArrivesUnixSeconds); }
        if (m.Fee != 0L) { w.WriteInt64(11, m.Fee); }
        if (m.Supply) { w.WriteBool(12, m.Supply); }
        if (!string.IsNullOrEmpty(m.ToName)) { w.WriteString(13, m.ToName); }
    }

    /// <summary>
    /// Decodes ShipmentInfo. For a repeated scalar field, the last occurrence on the wire wins.
    /// </summary>
    public static So.Contracts.ShipmentInfo ReadShipmentInfo(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid id = default;
        string item = "";
        double quantity = 0;
        uint fromSystem = 0, fromBody = 0, toSystem = 0, toBody = 0;
        bool exposed = false;
        So.Contracts.ShipmentStatusCode status = default;
        long arrivesUnixSeconds = 0, fee = 0;
        bool supply = false;
        string toName = "";
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len: id = r.ReadGuid(); break;
                case 2 when wire == WireType.Len: item = r.ReadString(); break;
                case 3 when wire == WireType.Fixed64: quantity = r.ReadDouble(); break;
                case 4 when wire == WireType.Varint: fromSystem = r.ReadUInt32(); break;
                case 5 when wire == WireType.Varint: fromBody = r.ReadUInt32(); break;
                case 6 when wire == WireType.Varint: toSystem = r.ReadUInt32(); break;
                case 7 when wire == WireType.Varint: toBody = r.ReadUInt32(); break;
                case 8 when wire == WireType.Varint: exposed = r.ReadBool(); break;
                // An unknown status number is cast without any check and is kept as an unnamed
                // ShipmentStatusCode value.
                case 9 when wire == WireType.Varint: status = (So.Contracts.ShipmentStatusCode)r.ReadInt32(); break;
                case 10 when wire == WireType.Varint: arrivesUnixSeconds = r.ReadInt64(); break;
                case 11 when wire == WireType.Varint: fee = r.ReadInt64(); break;
                case 12 when wire == WireType.Varint: supply = r.ReadBool(); break;
                case 13 when wire == WireType.Len: toName = r.ReadString(); break;
                default: r.Skip(wire); break;
            }
        }
        return new So.Contracts.ShipmentInfo
        {
            Id = id, Item = item, Quantity = quantity, FromSystem = fromSystem, FromBody = fromBody,
            ToSystem = toSystem, ToBody = toBody, Exposed = exposed, Status = status,
            ArrivesUnixSeconds = arrivesUnixSeconds, Fee = fee, Supply = supply, ToName = toName,
        };
    }

    /// <summary>
    /// Only Item and ToName carry limits here. The numbers, ids and status are not checked.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.ShipmentInfo m)
    {
        if (!(m.Item == null || m.Item.Length <= 64)) { return new ContractViolation("ShipmentInfo", "Item", "max_length"); }
        if (!(m.ToName == null || m.ToName.Length <= 64)) { return new ContractViolation("ShipmentInfo", "ToName", "max_length"); }
        return null;
    }

    #endregion

    #region Shipments

    /// <summary>
    /// Writes each shipment as a nested field 1 message. A null Lines writes nothing, and the
    /// reader turns that into an empty array.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.Shipments m)
    {
        if (m.Lines != null)
        {
            // Write resolves to the ShipmentInfo overload above, so every line is encoded the same
            // way as a stand-alone ShipmentInfo.
            foreach (var x in m.Lines) { w.WriteMessage(1, x, Write); }
        }
    }

    /// <summary>
    /// Decodes the list by passing each field 1 payload to ReadShipmentInfo, keeping the wire
    /// order.
    /// </summary>
    public static So.Contracts.Shipments ReadShipments(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Collections.Generic.List<So.Contracts.ShipmentInfo> lines = new();
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len: lines.Add(ReadShipmentInfo(r.ReadBytesSpan())); break;
                default: r.Skip(wire); break;
            }
        }
        return new So.Contracts.Shipments { Lines = lines.ToArray() };
    }

    /// <summary>
    /// Caps the list at 64 lines before checking each line. For example, 65 lines give Lines
    /// max_length even if one line has an over-long Item.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.Shipments m)
    {
        if (!(m.Lines == null || m.Lines.Length <= 64)) { return new ContractViolation("Shipments", "Lines", "max_length"); }
        if (m.Lines != null)
        {
            foreach (var x in m.Lines)
            {
                var e = Wire.Validate(x);
                if (e != null) { return e; }
            }
        }
        return null;
    }

    #endregion

    #region ShipSaleCommand

    /// <summary>
    /// Writes a sale command. A default Kind, a zero FleetId or a zero Price is left out of the
    /// output.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.ShipSaleCommand m)
    {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != default) { w.WriteInt32(2, (int)m.Kind); }
        if (m.FleetId != 0) { w.WriteUInt32(3, m.FleetId); }
        if (m.Price != 0L) { w.WriteInt64(4, m.Price); }
    }

    /// <summary>
    /// Decodes ShipSaleCommand. As in the other readers, Kind is cast from the wire int without a
    /// range check.
    /// </summary>
    public static So.Contracts.ShipSaleCommand ReadShipSaleCommand(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid commandId = default;
        So.Contracts.ShipSaleCode kind = default;
        uint fleetId = 0;
        long price = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wire == WireType.Varint: kind = (So.Contracts.ShipSaleCode)r.ReadInt32(); break;
                case 3 when wire == WireType.Varint: fleetId = r.ReadUInt32(); break;
                case 4 when wire == WireType.Varint: price = r.ReadInt64(); break;
                default: r.Skip(wire); break;
            }
        }
        return new So.Contracts.ShipSaleCommand { CommandId = commandId, Kind = kind, FleetId = fleetId, Price = price };
    }

    /// <summary>
    /// ShipSaleCommand has no limits, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.ShipSaleCommand m)
    {
        return null;
    }

    #endregion

    #region ShipScanReport

    /// <summary>
    /// Writes the scan report. It mixes single fields, which are skipped when at their default,
    /// with four repeated string fields (7, 9, 12 and 16), which write one entry per element.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.ShipScanReport m)
    {
        if (m.ShipId != 0) { w.WriteUInt32(1, m.ShipId); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(2, m.Name); }
        if (!string.IsNullOrEmpty(m.Faction)) { w.WriteString(3, m.Faction); }
        if (!string.IsNullOrEmpty(m.HullClass)) { w.WriteString(4, m.HullClass); }
        if (m.Tier != 0) { w.WriteInt32(5, m.Tier); }
        if (m.Rank != 0) { w.WriteInt32(6, m.Rank); }
        if (m.ModuleKinds != null)
        {
            // Each element gets its own WriteString call. There is no emptiness check here, unlike
            // the single string fields above.
            foreach (var x in m.ModuleKinds) { w.WriteString(7, x); }
        }
        if (m.HoldShare != 0.0) { w.WriteDouble(8, m.HoldShare); }
        if (m.Cargo != null)
        {
            foreach (var x in m.Cargo) { w.WriteString(9, x); }
        }
        if (m.CargoHidden) { w.WriteBool(10, m.CargoHidden); }
        if (m.GeneralGoods) { w.WriteBool(11, m.GeneralGoods); }
        if (m.Modules != null)
        {
            foreach (var x in m.Modules) { w.WriteString(12, x); }
        }
        if (m.Wanted) { w.WriteBool(13, m.Wanted); }
        if (m.Bounty != 0L) { w.WriteInt64(14, m.Bounty); }
        if (m.ContagionRead) { w.WriteBool(15, m.ContagionRead); }
        if (m.Contamination != null)
        {
            foreach (var x in m.Contamination) { w.WriteString(16, x); }
        }
        if (m.Biohazard) { w.WriteBool(17, m.Biohazard); }
        if (m.NoOutfitScanner) { w.WriteBool(18, m.NoOutfitScanner); }
        if (m.NoCargoScanner) { w.WriteBool(19, m.NoCargoScanner); }
    }

    /// <summary>
    /// Decodes ShipScanReport. The four repeated string lists append one entry for each matching
    /// tag and become arrays at the end.
    /// </summary>
    public static So.Contracts.ShipScanReport ReadShipScanReport(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint shipId = 0;
        string name = "", faction = "", hullClass = "";
        int tier = 0, rank = 0;
        System.Collections.Generic.List<string> moduleKinds = new();
        double holdShare = 0;
        System.Collections.Generic.List<string> cargo = new();
        bool cargoHidden = false, generalGoods = false;
        System.Collections.Generic.List<string> modules = new();
        bool wanted = false;
        long bounty = 0;
        bool contagionRead = false;
        System.Collections.Generic.List<string> contamination = new();
        bool biohazard = false, noOutfitScanner = false, noCargoScanner = false;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1 when wire == WireType.Varint: shipId = r.ReadUInt32(); break;
                case 2 when wire == WireType.Len: name = r.ReadString(); break;
                case 3 when wire == WireType.Len: faction = r.ReadString(); break;
                case 4 when wire == WireType.Len: hullClass = r.ReadString(); break;
                case 5 when wire == WireType.Varint: tier = r.ReadInt32(); break;
                case 6 when wire == WireType.Varint: rank = r.ReadInt32(); break;
                // Each field 7 occurrence adds one string. A field 7 that arrives with a non-Len
                // wire type is skipped.
                case 7 when wire == WireType.Len: moduleKinds.Add(r.ReadString()); break;
                case 8 when wire == WireType.Fixed64: holdShare = r.ReadDouble(); break;
                case 9 when wire == WireType.Len: cargo.Add(r.ReadString()); break;
                case 10 when wire == WireType.Varint: cargoHidden = r.ReadBool(); break;
                case 11 when wire == WireType.Varint: generalGoods = r.ReadBool(); break;
                case 12 when wire == WireType.Len: modules.Add(r.ReadString()); break;
                case 13 when wire == WireType.Varint: wanted = r.ReadBool(); break;
                case 14 when wire == WireType.Varint: bounty = r.ReadInt64(); break;
                case 15 when wire == WireType.Varint: contagionRead = r.ReadBool(); break;
                case 16 when wire == WireType.Len: contamination.Add(r.ReadString()); break;
                case 17 when wire == WireType.Varint: biohazard = r.ReadBool(); break;
                case 18 when wire == WireType.Varint: noOutfitScanner = r.ReadBool(); break;
                case 19 when wire == WireType.Varint: noCargoScanner = r.ReadBool(); break;
                default: r.Skip(wire); break;
            }
        }
        // Every list comes out as an array, empty when no matching entries were read, so the
        // report's array properties are never null after a read.
        return new So.Contracts.ShipScanReport
        {
            ShipId = shipId, Name = name, Faction = faction, HullClass = hullClass, Tier = tier, Rank = rank,
            ModuleKinds = moduleKinds.ToArray(), HoldShare = holdShare, Cargo = cargo.ToArray(),
            CargoHidden = cargoHidden, GeneralGoods = generalGoods, Modules = modules.ToArray(),
            Wanted = wanted, Bounty = bounty, ContagionRead = contagionRead, Contamination = contamination.ToArray(),
            Biohazard = biohazard, NoOutfitScanner = noOutfitScanner, NoCargoScanner = noCargoScanner,
        };
    }

    #endregion
}
