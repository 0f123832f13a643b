/*
 * Converts a set of contract, courier, rock-cracking and crafting messages to and from a tagged
 * binary format in the protobuf style, and checks some of them against size limits. Each message
 * type has a Write overload that emits only non-default fields under fixed field numbers, and a
 * Read method that walks the tags in a span, keeps a value only when both the field number and the
 * wire type match, and skips everything else. Most types also have a Validate overload that
 * returns the first ContractViolation it finds, or null. ContractView and CraftingView handle
 * their nested elements by calling the per-type overloads, so each type's Write and Read must use
 * the same field numbers and wire types.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol
{
    public static partial class Wire
    {
        /// <summary>
        /// Any field equal to its default is left out (a zero id, an enum value of 0, 0.0, false,
        /// or a null or empty string). Read starts from those same defaults, so leaving them out
        /// loses nothing, except that a null Item or Target comes back as "".
        /// </summary>
        public static void Write(ProtoWriter w, ContractCommand m)
        {
            if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
            // The enum is written as a full Int32, but ReadContractCommand narrows it through a
            // byte. Only values from 0 to 255 therefore survive a round trip.
            if (m.Kind != default) { w.WriteInt32(2, (int)m.Kind); }
            if (m.ContractId != default) { w.WriteGuid(3, m.ContractId); }
            if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(4, m.Item); }
            // Doubles use Fixed64 on the read side, so writer and reader must agree on WriteDouble
            // for Quantity, Hours and NpcAfterHours.
            if (m.Quantity != default) { w.WriteDouble(5, m.Quantity); }
            if (m.ToSystem != default) { w.WriteUInt32(6, m.ToSystem); }
            if (m.ToBody != default) { w.WriteUInt32(7, m.ToBody); }
            if (m.Reward != default) { w.WriteInt64(8, m.Reward); }
            if (m.Hours != default) { w.WriteDouble(9, m.Hours); }
            if (m.ContractKind != default) { w.WriteInt32(10, (int)m.ContractKind); }
            if (!string.IsNullOrEmpty(m.Target)) { w.WriteString(11, m.Target); }
            // Bools are written only when true. An absent tag reads back as false.
            if (m.OpenCargo) { w.WriteBool(12, m.OpenCargo); }
            if (m.FromSystem != default) { w.WriteUInt32(13, m.FromSystem); }
            if (m.FromBody != default) { w.WriteUInt32(14, m.FromBody); }
            if (m.NpcAfterHours != default) { w.WriteDouble(15, m.NpcAfterHours); }
        }
        /// <summary>
        /// Each local starts at the default Write would omit, so a missing tag leaves that default
        /// in the result. When a scalar tag appears twice, the later value overwrites the earlier.
        /// An empty span returns a command with every field at its default.
        /// </summary>
        public static ContractCommand ReadContractCommand(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_CommandId = default(Guid);
            var m_Kind = (ContractCommandCode)default;
            var m_ContractId = default(Guid);
            var m_Item = "";
            var m_Quantity = 0.0;
            var m_ToSystem = 0u;
            var m_ToBody = 0u;
            var m_Reward = 0L;
            var m_Hours = 0.0;
            var m_ContractKind = (PlayerContractKindCode)default;
            var m_Target = "";
            var m_OpenCargo = false;
            var m_FromSystem = 0u;
            var m_FromBody = 0u;
            var m_NpcAfterHours = 0.0;
            // TryReadTag yields each field number with its wire type. The loop ends when it
            // returns false, which is taken here as the end of the input.
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    // A tag with the expected field number but a different wire type is skipped,
                    // not misread. The field then keeps its default. Guids arrive
                    // length-delimited.
                    case 1: if (wire == WireType.Len) { m_CommandId = r.ReadGuid(); break; } r.Skip(wire); break;
                    // In an unchecked context the byte cast keeps only the low eight bits. For
                    // example, 258 reads as 2.
                    case 2: if (wire == WireType.Varint) { m_Kind = (ContractCommandCode)(byte)r.ReadInt32(); break; } r.Skip(wire); break;
                    case 3: if (wire == WireType.Len) { m_ContractId = r.ReadGuid(); break; } r.Skip(wire); break;
                    case 4: if (wire == WireType.Len) { m_Item = r.ReadString(); break; } r.Skip(wire); break;
                    case 5: if (wire == WireType.Fixed64) { m_Quantity = r.ReadDouble(); break; } r.Skip(wire); break;
                    case 6: if (wire == WireType.Varint) { m_ToSystem = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 7: if (wire == WireType.Varint) { m_ToBody = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 8: if (wire == WireType.Varint) { m_Reward = r.ReadInt64(); break; } r.Skip(wire); break;
                    case 9: if (wire == WireType.Fixed64) { m_Hours = r.ReadDouble(); break; } r.Skip(wire); break;
                    case 10: if (wire == WireType.Varint) { m_ContractKind = (PlayerContractKindCode)(byte)r.ReadInt32(); break; } r.Skip(wire); break;
                    case 11: if (wire == WireType.Len) { m_Target = r.ReadString(); break; } r.Skip(wire); break;
                    case 12: if (wire == WireType.Varint) { m_OpenCargo = r.ReadBool(); break; } r.Skip(wire); break;
                    case 13: if (wire == WireType.Varint) { m_FromSystem = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 14: if (wire == WireType.Varint) { m_FromBody = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 15: if (wire == WireType.Fixed64) { m_NpcAfterHours = r.ReadDouble(); break; } r.Skip(wire); break;
                    // Field numbers outside 1 to 15 are skipped. Input carrying extra fields still
                    // parses, and the extra fields are dropped.
                    default: r.Skip(wire); break;
                }
            }
            return new ContractCommand { CommandId = m_CommandId, Kind = m_Kind, ContractId = m_ContractId, Item = m_Item, Quantity = m_Quantity, ToSystem = m_ToSystem, ToBody = m_ToBody, Reward = m_Reward, Hours = m_Hours, ContractKind = m_ContractKind, Target = m_Target, OpenCargo = m_OpenCargo, FromSystem = m_FromSystem, FromBody = m_FromBody, NpcAfterHours = m_NpcAfterHours };
        }
        /// <summary>
        /// Only the two string lengths are checked, in order: Item up to 64 and Target up to 32
        /// UTF-16 code units. Only the first failure is returned. For example, a 65-character Item
        /// returns ("ContractCommand", "Item", "max_length") without looking at Target. Null
        /// strings pass, and numeric fields are not checked.
        /// </summary>
        public static ContractViolation Validate(ContractCommand m)
        {
            {
                // Each check sits in its own block so that the same local name __s can be reused.
                var __s = m.Item;
                if (__s is not null && __s.Length > 64) { return new ContractViolation("ContractCommand", "Item", "max_length"); }
            }
            {
                var __s = m.Target;
                if (__s is not null && __s.Length > 32) { return new ContractViolation("ContractCommand", "Target", "max_length"); }
            }
            return null;
        }

        /// <summary>
        /// Same omit-defaults rule as ContractCommand. Here the times are Int64 varints
        /// (EndsUnixSeconds, NpcAtUnixSeconds), not the Fixed64 doubles that ContractCommand uses
        /// for hours.
        /// </summary>
        public static void Write(ProtoWriter w, ContractInfo m)
        {
            if (m.Id != default) { w.WriteGuid(1, m.Id); }
            if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(2, m.Item); }
            if (m.Quantity != default) { w.WriteDouble(3, m.Quantity); }
            if (m.FromSystem != default) { w.WriteUInt32(4, m.FromSystem); }
            if (m.FromBody != default) { w.WriteUInt32(5, m.FromBody); }
            if (m.ToSystem != default) { w.WriteUInt32(6, m.ToSystem); }
            if (m.ToBody != default) { w.WriteUInt32(7, m.ToBody); }
            if (m.Reward != default) { w.WriteInt64(8, m.Reward); }
            if (m.EndsUnixSeconds != default) { w.WriteInt64(9, m.EndsUnixSeconds); }
            if (m.Taken) { w.WriteBool(10, m.Taken); }
            if (!string.IsNullOrEmpty(m.Carrier)) { w.WriteString(11, m.Carrier); }
            if (!string.IsNullOrEmpty(m.FromName)) { w.WriteString(12, m.FromName); }
            if (!string.IsNullOrEmpty(m.ToName)) { w.WriteString(13, m.ToName); }
            if (m.Kind != default) { w.WriteInt32(14, (int)m.Kind); }
            if (!string.IsNullOrEmpty(m.TargetName)) { w.WriteString(15, m.TargetName); }
            if (m.OpenCargo) { w.WriteBool(16, m.OpenCargo); }
            if (m.Deposit != default) { w.WriteInt64(17, m.Deposit); }
            if (m.NpcAtUnixSeconds != default) { w.WriteInt64(18, m.NpcAtUnixSeconds); }
        }
        /// <summary>
        /// ReadContractView also calls this for each nested contract payload, so any change to
        /// these field numbers affects both top-level and nested reading.
        /// </summary>
        public static ContractInfo ReadContractInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_Id = default(Guid);
            var m_Item = "";
            var m_Quantity = 0.0;
            var m_FromSystem = 0u;
            var m_FromBody = 0u;
            var m_ToSystem = 0u;
            var m_ToBody = 0u;
            var m_Reward = 0L;
            var m_EndsUnixSeconds = 0L;
            var m_Taken = false;
            var m_Carrier = "";
            var m_FromName = "";
            var m_ToName = "";
            var m_Kind = (PlayerContractKindCode)default;
            var m_TargetName = "";
            var m_OpenCargo = false;
            var m_Deposit = 0L;
            var m_NpcAtUnixSeconds = 0L;
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    case 1: if (wire == WireType.Len) { m_Id = r.ReadGuid(); break; } r.Skip(wire); break;
                    case 2: if (wire == WireType.Len) { m_Item = r.ReadString(); break; } r.Skip(wire); break;
                    case 3: if (wire == WireType.Fixed64) { m_Quantity = r.ReadDouble(); break; } r.Skip(wire); break;
                    case 4: if (wire == WireType.Varint) { m_FromSystem = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 5: if (wire == WireType.Varint) { m_FromBody = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 6: if (wire == WireType.Varint) { m_ToSystem = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 7: if (wire == WireType.Varint) { m_ToBody = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 8: if (wire == WireType.Varint) { m_Reward = r.ReadInt64(); break; } r.Skip(wire); break;
                    // EndsUnixSeconds must arrive as a varint. A Fixed64 tag on field 9 would be
                    // skipped and the value left at 0.
                    case 9: if (wire == WireType.Varint) { m_EndsUnixSeconds = r.ReadInt64(); break; } r.Skip(wire); break;
                    case 10: if (wire == WireType.Varint) { m_Taken = r.ReadBool(); break; } r.Skip(wire); break;
                    case 11: if (wire == WireType.Len) { m_Carrier = r.ReadString(); break; } r.Skip(wire); break;
                    case 12: if (wire == WireType.Len) { m_FromName = r.ReadString(); break; } r.Skip(wire); break;
                    case 13: if (wire == WireType.Len) { m_ToName = r.ReadString(); break; } r.Skip(wire); break;
                    // As with ContractCommand, the kind passes through a byte, so values above 255
                    // keep only their low eight bits.
                    case 14: if (wire == WireType.Varint) { m_Kind = (PlayerContractKindCode)(byte)r.ReadInt32(); break; } r.Skip(wire); break;
                    case 15: if (wire == WireType.Len) { m_TargetName = r.ReadString(); break; } r.Skip(wire); break;
                    case 16: if (wire == WireType.Varint) { m_OpenCargo = r.ReadBool(); break; } r.Skip(wire); break;
                    case 17: if (wire == WireType.Varint) { m_Deposit = r.ReadInt64(); break; } r.Skip(wire); break;
                    case 18: if (wire == WireType.Varint) { m_NpcAtUnixSeconds = r.ReadInt64(); break; } r.Skip(wire); break;
                    default: r.Skip(wire); break;
                }
            }
            return new ContractInfo { Id = m_Id, Item = m_Item, Quantity = m_Quantity, FromSystem = m_FromSystem, FromBody = m_FromBody, ToSystem = m_ToSystem, ToBody = m_ToBody, Reward = m_Reward, EndsUnixSeconds = m_EndsUnixSeconds, Taken = m_Taken, Carrier = m_Carrier, FromName = m_FromName, ToName = m_ToName, Kind = m_Kind, TargetName = m_TargetName, OpenCargo = m_OpenCargo, Deposit = m_Deposit, NpcAtUnixSeconds = m_NpcAtUnixSeconds };
        }
        /// <summary>
        /// Five strings are checked in this order: Item (64), Carrier (32), FromName (64), ToName
        /// (64), TargetName (32). If both Carrier and ToName are too long, only Carrier is
        /// reported. Null strings pass.
        /// </summary>
        public static ContractViolation Validate(ContractInfo m)
        {
            {
                var __s = m.Item;
                if (__s is not null && __s.Length > 64) { return new ContractViolation("ContractInfo", "Item", "max_length"); }
            }
            {
                var __s = m.Carrier;
                if (__s is not null && __s.Length > 32) { return new ContractViolation("ContractInfo", "Carrier", "max_length"); }
            }
            {
                var __s = m.FromName;
                if (__s is not null && __s.Length > 64) { return new ContractViolation("ContractInfo", "FromName", "max_length"); }
            }
            {
                var __s = m.ToName;
                if (__s is not null && __s.Length > 64) { return new ContractViolation("ContractInfo", "ToName", "max_length"); }
            }
            {
                var __s = m.TargetName;
                if (__s is not null && __s.Length > 32) { return new ContractViolation("ContractInfo", "TargetName", "max_length"); }
            }
            return null;
        }

        /// <summary>
        /// Each array element becomes its own length-delimited entry under the same field number: 1
        /// for contracts, 3 for storage sites. A null array and an empty array both write nothing,
        /// and ReadContractView returns an empty array for either.
        /// </summary>
        public static void Write(ProtoWriter w, ContractView m)
        {
            // The static lambda has no captures. Its Wire.Write call is bound at compile time to
            // the overload for the element type, here ContractInfo.
            if (m.Contracts is not null) { foreach (var __e in m.Contracts) { w.WriteMessage(1, __e, static (w, v) => Wire.Write(w, v)); } }
            if (m.Limit != default) { w.WriteInt32(2, m.Limit); }
            // Storage elements go through the StorageSite overload of Wire.Write, and their
            // payload is read back with ReadStorageSite.
            if (m.Storage is not null) { foreach (var __e in m.Storage) { w.WriteMessage(3, __e, static (w, v) => Wire.Write(w, v)); } }
        }
        /// <summary>
        /// Repeated entries are gathered in arrival order into lists, then turned into arrays.
        /// Entries for fields 1 and 3 may be interleaved without affecting either list. Limit keeps
        /// the last value seen.
        /// </summary>
        public static ContractView ReadContractView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_Contracts = new List<ContractInfo>();
            var m_Limit = 0;
            var m_Storage = new List<StorageSite>();
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    // ReadBytesSpan returns only this entry's length-delimited payload, and
                    // ReadContractInfo parses it with a fresh reader. Tags inside the payload
                    // therefore cannot disturb the outer loop.
                    case 1: if (wire == WireType.Len) { m_Contracts.Add(ReadContractInfo(r.ReadBytesSpan())); break; } r.Skip(wire); break;
                    case 2: if (wire == WireType.Varint) { m_Limit = r.ReadInt32(); break; } r.Skip(wire); break;
                    case 3: if (wire == WireType.Len) { m_Storage.Add(ReadStorageSite(r.ReadBytesSpan())); break; } r.Skip(wire); break;
                    default: r.Skip(wire); break;
                }
            }
            return new ContractView { Contracts = m_Contracts.ToArray(), Limit = m_Limit, Storage = m_Storage.ToArray() };
        }
        /// <summary>
        /// Array counts are checked first: Contracts up to 96 and Storage up to 32. Then each
        /// element is validated, contracts before storage sites. A count violation is returned
        /// before any element is looked at. For example, 97 contracts return ("ContractView",
        /// "Contracts", "max_length") even if one of them also has a too-long Item.
        /// </summary>
        public static ContractViolation Validate(ContractView m)
        {
            {
                var __arr = m.Contracts;
                if (__arr is not null && __arr.Length > 96) { return new ContractViolation("ContractView", "Contracts", "max_length"); }
            }
            {
                var __arr = m.Storage;
                if (__arr is not null && __arr.Length > 32) { return new ContractViolation("ContractView", "Storage", "max_length"); }
            }
            // Each element goes through Validate(ContractInfo), and the first inner violation is
            // returned as is, so it names ContractInfo rather than ContractView.
            if (m.Contracts is not null) { foreach (var __e in m.Contracts) { var __v = Validate(__e); if (__v is not null) { return __v; } } }
            // Validate(__e) is bound here to the StorageSite overload by the element type.
            if (m.Storage is not null) { foreach (var __e in m.Storage) { var __v = Validate(__e); if (__v is not null) { return __v; } } }
            return null;
        }

        /// <summary>
        /// Same omit-defaults scheme, with four fields: command id, pod count as Int32, and target
        /// system and body as UInt32.
        /// </summary>
        public static void Write(ProtoWriter w, CourierColonists m)
        {
            if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
            if (m.Pods != default) { w.WriteInt32(2, m.Pods); }
            if (m.ToSystem != default) { w.WriteUInt32(3, m.ToSystem); }
            if (m.ToBody != default) { w.WriteUInt32(4, m.ToBody); }
        }
        /// <summary>
        /// An absent tag leaves Pods at 0 and ToSystem and ToBody at 0u, the same values Write
        /// omits.
        /// </summary>
        public static CourierColonists ReadCourierColonists(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_CommandId = default(Guid);
            var m_Pods = 0;
            var m_ToSystem = 0u;
            var m_ToBody = 0u;
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    case 1: if (wire == WireType.Len) { m_CommandId = r.ReadGuid(); break; } r.Skip(wire); break;
                    case 2: if (wire == WireType.Varint) { m_Pods = r.ReadInt32(); break; } r.Skip(wire); break;
                    case 3: if (wire == WireType.Varint) { m_ToSystem = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 4: if (wire == WireType.Varint) { m_ToBody = r.ReadUInt32(); break; } r.Skip(wire); break;
                    default: r.Skip(wire); break;
                }
            }
            return new CourierColonists { CommandId = m_CommandId, Pods = m_Pods, ToSystem = m_ToSystem, ToBody = m_ToBody };
        }
        /// <summary>
        /// No field here has a limit, so this overload always returns null.
        /// </summary>
        public static ContractViolation Validate(CourierColonists m)
        {
            return null;
        }

        /// <summary>
        /// Per-pod shipping is an Int64 varint, and Seconds is a double read back as Fixed64.
        /// </summary>
        public static void Write(ProtoWriter w, CourierTarget m)
        {
            if (m.SystemId != default) { w.WriteUInt32(1, m.SystemId); }
            if (m.BodyId != default) { w.WriteUInt32(2, m.BodyId); }
            if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(3, m.Name); }
            if (m.Jumps != default) { w.WriteInt32(4, m.Jumps); }
            if (m.ShippingPerPod != default) { w.WriteInt64(5, m.ShippingPerPod); }
            if (m.Seconds != default) { w.WriteDouble(6, m.Seconds); }
        }
        /// <summary>
        /// Parsed field by field, as elsewhere. Name comes back as "" when absent, never null.
        /// </summary>
        public static CourierTarget ReadCourierTarget(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_SystemId = 0u;
            var m_BodyId = 0u;
            var m_Name = "";
            var m_Jumps = 0;
            var m_ShippingPerPod = 0L;
            var m_Seconds = 0.0;
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    case 1: if (wire == WireType.Varint) { m_SystemId = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 2: if (wire == WireType.Varint) { m_BodyId = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 3: if (wire == WireType.Len) { m_Name = r.ReadString(); break; } r.Skip(wire); break;
                    case 4: if (wire == WireType.Varint) { m_Jumps = r.ReadInt32(); break; } r.Skip(wire); break;
                    case 5: if (wire == WireType.Varint) { m_ShippingPerPod = r.ReadInt64(); break; } r.Skip(wire); break;
                    case 6: if (wire == WireType.Fixed64) { m_Seconds = r.ReadDouble(); break; } r.Skip(wire); break;
                    default: r.Skip(wire); break;
                }
            }
            return new CourierTarget { SystemId = m_SystemId, BodyId = m_BodyId, Name = m_Name, Jumps = m_Jumps, ShippingPerPod = m_ShippingPerPod, Seconds = m_Seconds };
        }
        /// <summary>
        /// Only Name is limited, to 64 code units. A null Name passes.
        /// </summary>
        public static ContractViolation Validate(CourierTarget m)
        {
            {
                var __s = m.Name;
                if (__s is not null && __s.Length > 64) { return new ContractViolation("CourierTarget", "Name", "max_length"); }
            }
            return null;
        }

        /// <summary>
        /// Two fields: the command id and the rock id. A rock id of 0 is omitted and reads back as
        /// 0.
        /// </summary>
        public static void Write(ProtoWriter w, CrackCommand m)
        {
            if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
            if (m.Rock != default) { w.WriteUInt32(2, m.Rock); }
        }
        public static CrackCommand ReadCrackCommand(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_CommandId = default(Guid);
            var m_Rock = 0u;
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    case 1: if (wire == WireType.Len) { m_CommandId = r.ReadGuid(); break; } r.Skip(wire); break;
                    case 2: if (wire == WireType.Varint) { m_Rock = r.ReadUInt32(); break; } r.Skip(wire); break;
                    default: r.Skip(wire); break;
                }
            }
            return new CrackCommand { CommandId = m_CommandId, Rock = m_Rock };
        }
        /// <summary>
        /// No field here has a limit, so this overload always returns null.
        /// </summary>
        public static ContractViolation Validate(CrackCommand m)
        {
            return null;
        }

        /// <summary>
        /// State is written as an Int32, and Claimable and Yours only when true.
        /// </summary>
        public static void Write(ProtoWriter w, CraftEntry m)
        {
            if (m.ShipId != default) { w.WriteUInt32(1, m.ShipId); }
            if (!string.IsNullOrEmpty(m.CraftId)) { w.WriteString(2, m.CraftId); }
            if (m.CarrierShipId != default) { w.WriteUInt32(3, m.CarrierShipId); }
            if (m.State != default) { w.WriteInt32(4, (int)m.State); }
            if (m.UntilTick != default) { w.WriteInt64(5, m.UntilTick); }
            if (m.Claimable) { w.WriteBool(6, m.Claimable); }
            if (m.Yours) { w.WriteBool(7, m.Yours); }
        }
        public static CraftEntry ReadCraftEntry(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_ShipId = 0u;
            var m_CraftId = "";
            var m_CarrierShipId = 0u;
            var m_State = (CraftStateCode)default;
            var m_UntilTick = 0L;
            var m_Claimable = false;
            var m_Yours = false;
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    case 1: if (wire == WireType.Varint) { m_ShipId = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 2: if (wire == WireType.Len) { m_CraftId = r.ReadString(); break; } r.Skip(wire); break;
                    case 3: if (wire == WireType.Varint) { m_CarrierShipId = r.ReadUInt32(); break; } r.Skip(wire); break;
                    // Unlike the contract enums, State is cast straight from the Int32 with no
                    // byte narrowing, so its full value is kept.
                    case 4: if (wire == WireType.Varint) { m_State = (CraftStateCode)r.ReadInt32(); break; } r.Skip(wire); break;
                    case 5: if (wire == WireType.Varint) { m_UntilTick = r.ReadInt64(); break; } r.Skip(wire); break;
                    case 6: if (wire == WireType.Varint) { m_Claimable = r.ReadBool(); break; } r.Skip(wire); break;
                    case 7: if (wire == WireType.Varint) { m_Yours = r.ReadBool(); break; } r.Skip(wire); break;
                    default: r.Skip(wire); break;
                }
            }
            return new CraftEntry { ShipId = m_ShipId, CraftId = m_CraftId, CarrierShipId = m_CarrierShipId, State = m_State, UntilTick = m_UntilTick, Claimable = m_Claimable, Yours = m_Yours };
        }
        /// <summary>
        /// Only CraftId is limited, to 64 code units. A null CraftId passes.
        /// </summary>
        public static ContractViolation Validate(CraftEntry m)
        {
            {
                var __s = m.CraftId;
                if (__s is not null && __s.Length > 64) { return new ContractViolation("CraftEntry", "CraftId", "max_length"); }
            }
            return null;
        }

        /// <summary>
        /// The query has only a command id. With a default id, Write emits no bytes, and reading an
        /// empty span gives back an equal query.
        /// </summary>
        public static void Write(ProtoWriter w, CraftingQuery m)
        {
            if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        }
        /// <summary>
        /// Only field 1 is read, and any other tag is skipped.
        /// </summary>
        public static CraftingQuery ReadCraftingQuery(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_CommandId = default(Guid);
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    case 1: if (wire == WireType.Len) { m_CommandId = r.ReadGuid(); break; } r.Skip(wire); break;
                    default: r.Skip(wire); break;
                }
            }
            return new CraftingQuery { CommandId = m_CommandId };
        }
        /// <summary>
        /// No field here has a limit, so this overload always returns null.
        /// </summary>
        public static ContractViolation Validate(CraftingQuery m)
        {
            return null;
        }

        /// <summary>
        /// Repeated strings use fields 3, 4, 5, 13 and 14, and repeated messages use 6, 7, 8 and
        /// 12, with one entry per element in array order. Storage and Hold both hold ItemStack
        /// values and are told apart only by field numbers 7 and 8.
        /// </summary>
        public static void Write(ProtoWriter w, CraftingView m)
        {
            if (m.SystemId != default) { w.WriteUInt32(1, m.SystemId); }
            if (m.BodyId != default) { w.WriteUInt32(2, m.BodyId); }
            // List elements are written without the empty-string check used for single string
            // fields, so an empty element still produces an entry and the list length round-trips.
            if (m.Facilities is not null) { foreach (var __e in m.Facilities) { w.WriteString(3, __e); } }
            if (m.Known is not null) { foreach (var __e in m.Known) { w.WriteString(4, __e); } }
            if (m.ResearchDone is not null) { foreach (var __e in m.ResearchDone) { w.WriteString(5, __e); } }
            if (m.Jobs is not null) { foreach (var __e in m.Jobs) { w.WriteMessage(6, __e, static (w, v) => Wire.Write(w, v)); } }
            if (m.Storage is not null) { foreach (var __e in m.Storage) { w.WriteMessage(7, __e, static (w, v) => Wire.Write(w, v)); } }
            // Hold uses field 8 and Storage uses field 7. ReadCraftingView relies on that number
            // to put each ItemStack into the right list.
            if (m.Hold is not null) { foreach (var __e in m.Hold) { w.WriteMessage(8, __e, static (w, v) => Wire.Write(w, v)); } }
            // HoldCapacity is a double and is read back only from a Fixed64 tag.
            if (m.HoldCapacity != default) { w.WriteDouble(9, m.HoldCapacity); }
            // ServerTimeMs is an Int64 varint and is omitted when 0.
            if (m.ServerTimeMs != default) { w.WriteInt64(10, m.ServerTimeMs); }
            if (m.NpcLabTier != default) { w.WriteInt32(11, m.NpcLabTier); }
            // Lab entries go through the LabInfo overload of Wire.Write, and their payload is read
            // back with ReadLabInfo.
            if (m.OwnLabs is not null) { foreach (var __e in m.OwnLabs) { w.WriteMessage(12, __e, static (w, v) => Wire.Write(w, v)); } }
            if (m.Rumours is not null) { foreach (var __e in m.Rumours) { w.WriteString(13, __e); } }
            if (m.RefineOrder is not null) { foreach (var __e in m.RefineOrder) { w.WriteString(14, __e); } }
        }
        /// <summary>
        /// Scalars keep the last value seen. Each repeated field appends to its own list, so
        /// entries for different fields may arrive interleaved and still land in the right list in
        /// arrival order.
        /// </summary>
        public static CraftingView ReadCraftingView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var m_SystemId = 0u;
            var m_BodyId = 0u;
            var m_Facilities = new List<string>();
            var m_Known = new List<string>();
            var m_ResearchDone = new List<string>();
            var m_Jobs = new List<CraftJob>();
            var m_Storage = new List<ItemStack>();
            var m_Hold = new List<ItemStack>();
            var m_HoldCapacity = 0.0;
            var m_ServerTimeMs = 0L;
            var m_NpcLabTier = 0;
            var m_OwnLabs = new List<LabInfo>();
            var m_Rumours = new List<string>();
            var m_RefineOrder = new List<string>();
            while (r.TryReadTag(out int field, out WireType wire))
            {
                switch (field)
                {
                    case 1: if (wire == WireType.Varint) { m_SystemId = r.ReadUInt32(); break; } r.Skip(wire); break;
                    case 2: if (wire == WireType.Varint) { m_BodyId = r.ReadUInt32(); break; } r.Skip(wire); break;
                    // Each length-delimited tag on field 3 adds one string. The same pattern fills
                    // Known, ResearchDone, Rumours and RefineOrder.
                    case 3: if (wire == WireType.Len) { m_Facilities.Add(r.ReadString()); break; } r.Skip(wire); break;
                    case 4: if (wire == WireType.Len) { m_Known.Add(r.ReadString()); break; } r.Skip(wire); break;
                    case 5: if (wire == WireType.Len) { m_ResearchDone.Add(r.ReadString()); break; } r.Skip(wire); break;
                    // Each job entry's payload is handed to ReadCraftJob on its own span, so a
                    // damaged job entry is read in isolation from the rest of the view.
                    case 6: if (wire == WireType.Len) { m_Jobs.Add(ReadCraftJob(r.ReadBytesSpan())); break; } r.Skip(wire); break;
                    case 7: if (wire == WireType.Len) { m_Storage.Add(ReadItemStack(r.ReadBytesSpan())); break; } r.Skip(wire); break;
                    // The same ReadItemStack serves both Hold and Storage, and the field number
                    // alone picks the list.
                    case 8: if (wire == WireType.Len) { m_Hold.Add(ReadItemStack(r.ReadBytesSpan())); break; } r.Skip(wire); break;
                    case 9: if (wire == WireType.Fixed64) { m_HoldCapacity = r.ReadDouble(); break; } r.Skip(wire); break;
                    case 10: if (wire == WireType.Varint) { m_ServerTimeMs = r.ReadInt64(); break; } r.Skip(wire); break;
                    case 11: if (wire == WireType.Varint) { m_NpcLabTier = r.ReadInt32(); break; } r.Skip(wire); break;
                    case 12: if (wire == WireType.Len) { m_OwnLabs.Add(ReadLabInfo(r.ReadBytesSpan())); break; } r.Skip(wire); break;
                    case 13: if (wire == WireType.Len) { m_Rumours.Add(r.ReadString()); break; } r.Skip(wire); break;
                    case 14: if (wire == WireType.Len) { m_RefineOrder.Add(r.ReadString()); break; } r.Skip(wire); break;
                    default: r.Skip(wire); break;
                }
            }
            // Every list becomes an array even when no entries arrived, so the returned view never
            // holds null arrays.
            return new CraftingView { SystemId = m_SystemId, BodyId = m_BodyId, Facilities = m_Facilities.ToArray(), Known = m_Known.ToArray(), ResearchDone = m_ResearchDone.ToArray(), Jobs = m_Jobs.ToArray(), Storage = m_Storage.ToArray(), Hold = m_Hold.ToArray(), HoldCapacity = m_HoldCapacity, ServerTimeMs = m_ServerTimeMs, NpcLabTier = m_NpcLabTier, OwnLabs = m_OwnLabs.ToArray(), Rumours = m_Rumours.ToArray(), RefineOrder = m_RefineOrder.ToArray() };
        }
    }
}
