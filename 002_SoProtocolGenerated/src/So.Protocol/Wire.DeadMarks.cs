/*
 * Turns a set of message types into a tag-based wire format and back, and checks their size
 * limits. Each Write method emits only the fields that differ from their defaults, tagging each
 * with a fixed field number. The matching Read method walks the tags in a byte span and rebuilds
 * the message from them. Nested messages go out through WriteMessage with a callback to the
 * element type's Write overload, and come back through ReadBytesSpan into that type's Read method.
 * Validate runs apart from Write and Read and reports the first field over its limit, recursing
 * into nested elements. No state is shared: each Read builds its own ProtoReader over the span it
 * is given.
 */
#nullable enable
#pragma warning disable CS0219

using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol
{
    public static partial class Wire
    {
        /// <summary>
        /// Checks the three array caps (Members 48, Board 8, Offers 8) before looking at any
        /// element, then validates the elements list by list in that same order. For example, with
        /// 49 members and a faulty Board entry, the Members max_length violation is returned and
        /// the Board entry is never examined. A null array passes both its cap and its element
        /// scan.
        /// </summary>
        public static ContractViolation? Validate(CrewView m)
        {
            if (m.Members is not null && m.Members.Length > 48)
                return new ContractViolation("CrewView", "Members", "max_length");
            if (m.Board is not null && m.Board.Length > 8)
                return new ContractViolation("CrewView", "Board", "max_length");
            if (m.Offers is not null && m.Offers.Length > 8)
                return new ContractViolation("CrewView", "Offers", "max_length");
            if (m.Members is not null)
            {
                // Each element goes to the Validate overload for its own type, and the first
                // non-null result ends the whole method, so later elements and later lists stay
                // unchecked.
                foreach (var __v in m.Members)
                {
                    var __c = Validate(__v);
                    if (__c is not null) return __c;
                }
            }
            if (m.Board is not null)
            {
                foreach (var __v in m.Board)
                {
                    var __c = Validate(__v);
                    if (__c is not null) return __c;
                }
            }
            if (m.Offers is not null)
            {
                foreach (var __v in m.Offers)
                {
                    var __c = Validate(__v);
                    if (__c is not null) return __c;
                }
            }
            // Reached only when every cap and every element check returned null.
            return null;
        }

        /// <summary>
        /// Emits fields 1 to 7 of CustodyInfo and skips each one holding its default (Guid.Empty,
        /// zero, the zero enum value, or a null Items). The matching reader restores those same
        /// defaults, so a skipped field and a default field decode identically.
        /// </summary>
        public static void Write(ProtoWriter w, CustodyInfo m)
        {
            if (m.Id != System.Guid.Empty) w.WriteGuid(1, m.Id);
            if (m.SystemId != 0U) w.WriteUInt32(2, m.SystemId);
            if (m.BodyId != 0U) w.WriteUInt32(3, m.BodyId);
            // A null Items and an empty Items both write nothing for field 4, and both read back
            // as an empty array.
            if (m.Items is not null)
            {
                // Each stack becomes its own field-4 entry in array order. The callback hands the
                // nested writer to the ItemStack Write overload, and ReadCustodyInfo expects these
                // entries as length-delimited.
                foreach (var __x in m.Items)
                    w.WriteMessage(4, __x, (s, x) => Write(s, x));
            }
            // The enum is compared with its zero value and sent as its underlying int, so only
            // non-zero codes reach the wire.
            if (m.Source != (CustodySourceCode)0) w.WriteInt32(5, (int)m.Source);
            if (m.DeadlineUnix != 0L) w.WriteInt64(6, m.DeadlineUnix);
            if (m.FeeDue != 0L) w.WriteInt64(7, m.FeeDue);
        }

        /// <summary>
        /// Decodes a CustodyInfo from a span. Each local starts at the default Write omits, so an
        /// absent field decodes to that default, and Items is never null after a read.
        /// </summary>
        public static CustodyInfo ReadCustodyInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid v_id = default;
            uint v_system_id = 0U;
            uint v_body_id = 0U;
            var v_items = new List<ItemStack>();
            CustodySourceCode v_source = (CustodySourceCode)0;
            long v_deadline_unix = 0L;
            long v_fee_due = 0L;
            // Runs until TryReadTag reports no further tag. Each pass dispatches on the field
            // number, then accepts the value only if the wire type matches what Write uses for
            // that field; any other wire type is skipped, which leaves the local at its default or
            // at an earlier value.
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        // The Guid is expected as length-delimited, the same wire type the nested
                        // Items use.
                        if (__wt == WireType.Len) { v_id = r.ReadGuid(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Varint) { v_system_id = r.ReadUInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 3:
                        if (__wt == WireType.Varint) { v_body_id = r.ReadUInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 4:
                        // ReadBytesSpan yields one embedded message's bytes, which ReadItemStack
                        // parses with its own reader. Every field-4 entry appends, so the stacks
                        // come back in the order they were written.
                        if (__wt == WireType.Len) { v_items.Add(ReadItemStack(r.ReadBytesSpan())); break; }
                        r.Skip(__wt);
                        break;
                    case 5:
                        // Any integer read here is cast to the enum, including values that match
                        // no named member.
                        if (__wt == WireType.Varint) { v_source = (CustodySourceCode)r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 6:
                        if (__wt == WireType.Varint) { v_deadline_unix = r.ReadInt64(); break; }
                        r.Skip(__wt);
                        break;
                    case 7:
                        if (__wt == WireType.Varint) { v_fee_due = r.ReadInt64(); break; }
                        r.Skip(__wt);
                        break;
                    // Field numbers this method does not handle are skipped, so a message carrying
                    // extra fields still decodes.
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            // For a scalar field that appears more than once, the last value read wins, because
            // each case overwrites its local.
            return new CustodyInfo { Id = v_id, SystemId = v_system_id, BodyId = v_body_id, Items = v_items.ToArray(), Source = v_source, DeadlineUnix = v_deadline_unix, FeeDue = v_fee_due };
        }

        /// <summary>
        /// Rejects more than 32 Items, then validates each stack through its own overload and
        /// returns the first violation. A null Items passes.
        /// </summary>
        public static ContractViolation? Validate(CustodyInfo m)
        {
            if (m.Items is not null && m.Items.Length > 32)
                return new ContractViolation("CustodyInfo", "Items", "max_length");
            if (m.Items is not null)
            {
                foreach (var __v in m.Items)
                {
                    var __c = Validate(__v);
                    if (__c is not null) return __c;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the ten DeadMarkInfo fields, omitting zeros and a false Yours. X and Y are
        /// compared with 0d: -0.0 equals 0d, so it is omitted and reads back as +0.0, while NaN is
        /// not equal to 0d and is written.
        /// </summary>
        public static void Write(ProtoWriter w, DeadMarkInfo m)
        {
            if (m.Id != 0L) w.WriteInt64(1, m.Id);
            if (m.X != 0d) w.WriteDouble(2, m.X);
            if (m.Y != 0d) w.WriteDouble(3, m.Y);
            if (m.Template1 != 0) w.WriteInt32(4, m.Template1);
            if (m.Word1 != 0) w.WriteInt32(5, m.Word1);
            if (m.Conj != 0) w.WriteInt32(6, m.Conj);
            if (m.Template2 != 0) w.WriteInt32(7, m.Template2);
            if (m.Word2 != 0) w.WriteInt32(8, m.Word2);
            if (m.PlacedUnixSeconds != 0L) w.WriteInt64(9, m.PlacedUnixSeconds);
            if (m.Yours) w.WriteBool(10, m.Yours);
        }

        /// <summary>
        /// Decodes a DeadMarkInfo from a span. X and Y are taken only with the Fixed64 wire type,
        /// so a coordinate sent as a varint is skipped and stays 0. The other integer fields and
        /// Yours are taken only as varints.
        /// </summary>
        public static DeadMarkInfo ReadDeadMarkInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            long v_id = 0L;
            double v_x = 0d;
            double v_y = 0d;
            int v_template_1 = 0;
            int v_word_1 = 0;
            int v_conj = 0;
            int v_template_2 = 0;
            int v_word_2 = 0;
            long v_placed_unix_seconds = 0L;
            bool v_yours = false;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Varint) { v_id = r.ReadInt64(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Fixed64) { v_x = r.ReadDouble(); break; }
                        r.Skip(__wt);
                        break;
                    case 3:
                        if (__wt == WireType.Fixed64) { v_y = r.ReadDouble(); break; }
                        r.Skip(__wt);
                        break;
                    case 4:
                        if (__wt == WireType.Varint) { v_template_1 = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 5:
                        if (__wt == WireType.Varint) { v_word_1 = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 6:
                        if (__wt == WireType.Varint) { v_conj = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 7:
                        if (__wt == WireType.Varint) { v_template_2 = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 8:
                        if (__wt == WireType.Varint) { v_word_2 = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 9:
                        if (__wt == WireType.Varint) { v_placed_unix_seconds = r.ReadInt64(); break; }
                        r.Skip(__wt);
                        break;
                    case 10:
                        if (__wt == WireType.Varint) { v_yours = r.ReadBool(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            // Every field of the result is set, with defaults for any field that did not appear on
            // the wire.
            return new DeadMarkInfo { Id = v_id, X = v_x, Y = v_y, Template1 = v_template_1, Word1 = v_word_1, Conj = v_conj, Template2 = v_template_2, Word2 = v_word_2, PlacedUnixSeconds = v_placed_unix_seconds, Yours = v_yours };
        }

        /// <summary>
        /// Always returns null because DeadMarkInfo has no limits. It still gives the loop in the
        /// DeadMarksView validator an overload to call.
        /// </summary>
        public static ContractViolation? Validate(DeadMarkInfo m)
        {
            return null;
        }

        /// <summary>
        /// Writes SystemId as field 2's sibling field 1, then one field-2 embedded message per mark
        /// in array order. A null Marks writes nothing.
        /// </summary>
        public static void Write(ProtoWriter w, DeadMarksView m)
        {
            if (m.SystemId != 0U) w.WriteUInt32(1, m.SystemId);
            if (m.Marks is not null)
            {
                foreach (var __x in m.Marks)
                    w.WriteMessage(2, __x, (s, x) => Write(s, x));
            }
        }

        /// <summary>
        /// Decodes a DeadMarksView from a span. Each length-delimited field-2 entry is parsed by
        /// ReadDeadMarkInfo and appended, so Marks keeps wire order and is an empty array when no
        /// entries appear.
        /// </summary>
        public static DeadMarksView ReadDeadMarksView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint v_system_id = 0U;
            var v_marks = new List<DeadMarkInfo>();
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Varint) { v_system_id = r.ReadUInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Len) { v_marks.Add(ReadDeadMarkInfo(r.ReadBytesSpan())); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new DeadMarksView { SystemId = v_system_id, Marks = v_marks.ToArray() };
        }

        /// <summary>
        /// Rejects more than 16 Marks. Since every element check returns null, this cap is the only
        /// way the method can fail.
        /// </summary>
        public static ContractViolation? Validate(DeadMarksView m)
        {
            if (m.Marks is not null && m.Marks.Length > 16)
                return new ContractViolation("DeadMarksView", "Marks", "max_length");
            if (m.Marks is not null)
            {
                foreach (var __v in m.Marks)
                {
                    var __c = Validate(__v);
                    if (__c is not null) return __c;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes CommandId and Slot only when they differ from Guid.Empty and 0. A Slot of 0 is
        /// therefore never sent, and on read it cannot be told apart from an absent slot.
        /// </summary>
        public static void Write(ProtoWriter w, DeleteLayout m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Slot != 0) w.WriteInt32(2, m.Slot);
        }

        /// <summary>
        /// Decodes a DeleteLayout from a span. The Guid needs the Len wire type and Slot needs a
        /// varint; a mismatch on either leaves that field at its default.
        /// </summary>
        public static DeleteLayout ReadDeleteLayout(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid v_command_id = default;
            int v_slot = 0;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Len) { v_command_id = r.ReadGuid(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Varint) { v_slot = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new DeleteLayout { CommandId = v_command_id, Slot = v_slot };
        }

        /// <summary>
        /// Always returns null; DeleteLayout carries no limits.
        /// </summary>
        public static ContractViolation? Validate(DeleteLayout m)
        {
            return null;
        }

        /// <summary>
        /// Writes CommandId, HullId and Plan. A HullId that is null or empty is omitted in both
        /// cases.
        /// </summary>
        public static void Write(ProtoWriter w, DeletePlan m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(2, m.HullId);
            if (m.Plan != 0) w.WriteInt32(3, m.Plan);
        }

        /// <summary>
        /// Decodes a DeletePlan from a span. HullId starts as "" rather than null, so a decoded
        /// message never has a null HullId even when field 2 was absent.
        /// </summary>
        public static DeletePlan ReadDeletePlan(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid v_command_id = default;
            string v_hull_id = "";
            int v_plan = 0;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Len) { v_command_id = r.ReadGuid(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Len) { v_hull_id = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 3:
                        if (__wt == WireType.Varint) { v_plan = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new DeletePlan { CommandId = v_command_id, HullId = v_hull_id, Plan = v_plan };
        }

        /// <summary>
        /// Returns a violation when HullId exceeds 64 characters. string.Length counts UTF-16 code
        /// units, so the cap is on those rather than on encoded bytes: a 65-character id fails, a
        /// 64-character id passes. A null HullId passes.
        /// </summary>
        public static ContractViolation? Validate(DeletePlan m)
        {
            if (m.HullId is not null && m.HullId.Length > 64)
                return new ContractViolation("DeletePlan", "HullId", "max_length");
            return null;
        }

        /// <summary>
        /// Writes CommandId and Amount. Only zero is treated as a default, so a negative Amount is
        /// still written.
        /// </summary>
        public static void Write(ProtoWriter w, DepositCarried m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Amount != 0L) w.WriteInt64(2, m.Amount);
        }

        /// <summary>
        /// Decodes a DepositCarried from a span. Amount is read as a 64-bit value from a varint,
        /// and an absent Amount comes back as 0.
        /// </summary>
        public static DepositCarried ReadDepositCarried(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid v_command_id = default;
            long v_amount = 0L;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Len) { v_command_id = r.ReadGuid(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Varint) { v_amount = r.ReadInt64(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new DepositCarried { CommandId = v_command_id, Amount = v_amount };
        }

        /// <summary>
        /// Always returns null; DepositCarried carries no limits.
        /// </summary>
        public static ContractViolation? Validate(DepositCarried m)
        {
            return null;
        }

        /// <summary>
        /// Writes the seven DepositInfo fields. Deep and Claimed go out only when true, and the
        /// three strings only when non-empty.
        /// </summary>
        public static void Write(ProtoWriter w, DepositInfo m)
        {
            if (m.Index != 0) w.WriteInt32(1, m.Index);
            if (!string.IsNullOrEmpty(m.Kind)) w.WriteString(2, m.Kind);
            if (!string.IsNullOrEmpty(m.Size)) w.WriteString(3, m.Size);
            if (m.Deep) w.WriteBool(4, m.Deep);
            if (!string.IsNullOrEmpty(m.Hazard)) w.WriteString(5, m.Hazard);
            if (m.TierNeeded != 0) w.WriteInt32(6, m.TierNeeded);
            if (m.Claimed) w.WriteBool(7, m.Claimed);
        }

        /// <summary>
        /// Decodes a DepositInfo from a span. Kind, Size and Hazard start as "" and the two flags
        /// start false, matching exactly what Write leaves out.
        /// </summary>
        public static DepositInfo ReadDepositInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            int v_index = 0;
            string v_kind = "";
            string v_size = "";
            bool v_deep = false;
            string v_hazard = "";
            int v_tier_needed = 0;
            bool v_claimed = false;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Varint) { v_index = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Len) { v_kind = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 3:
                        if (__wt == WireType.Len) { v_size = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 4:
                        if (__wt == WireType.Varint) { v_deep = r.ReadBool(); break; }
                        r.Skip(__wt);
                        break;
                    case 5:
                        if (__wt == WireType.Len) { v_hazard = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 6:
                        if (__wt == WireType.Varint) { v_tier_needed = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 7:
                        if (__wt == WireType.Varint) { v_claimed = r.ReadBool(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new DepositInfo { Index = v_index, Kind = v_kind, Size = v_size, Deep = v_deep, Hazard = v_hazard, TierNeeded = v_tier_needed, Claimed = v_claimed };
        }

        /// <summary>
        /// Checks Kind, Size and Hazard against a 16-character cap in that order and reports the
        /// first one that fails. If both Kind and Hazard are too long, only the Kind violation is
        /// returned.
        /// </summary>
        public static ContractViolation? Validate(DepositInfo m)
        {
            if (m.Kind is not null && m.Kind.Length > 16)
                return new ContractViolation("DepositInfo", "Kind", "max_length");
            if (m.Size is not null && m.Size.Length > 16)
                return new ContractViolation("DepositInfo", "Size", "max_length");
            if (m.Hazard is not null && m.Hazard.Length > 16)
                return new ContractViolation("DepositInfo", "Hazard", "max_length");
            return null;
        }

        /// <summary>
        /// Writes CommandId and FleetId, omitting Guid.Empty and a FleetId of 0U.
        /// </summary>
        public static void Write(ProtoWriter w, DismissMercenary m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.FleetId != 0U) w.WriteUInt32(2, m.FleetId);
        }

        /// <summary>
        /// Decodes a DismissMercenary from a span. FleetId is accepted only as a varint; any other
        /// wire type is skipped and leaves it at 0U.
        /// </summary>
        public static DismissMercenary ReadDismissMercenary(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid v_command_id = default;
            uint v_fleet_id = 0U;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Len) { v_command_id = r.ReadGuid(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Varint) { v_fleet_id = r.ReadUInt32(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new DismissMercenary { CommandId = v_command_id, FleetId = v_fleet_id };
        }

        /// <summary>
        /// Always returns null; DismissMercenary carries no limits.
        /// </summary>
        public static ContractViolation? Validate(DismissMercenary m)
        {
            return null;
        }

        /// <summary>
        /// Writes CommandId and BodyId, omitting Guid.Empty and a BodyId of 0U.
        /// </summary>
        public static void Write(ProtoWriter w, DockRequest m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.BodyId != 0U) w.WriteUInt32(2, m.BodyId);
        }

        /// <summary>
        /// Decodes a DockRequest from a span by the same tag walk as the other readers, keeping the
        /// last value seen for each field.
        /// </summary>
        public static DockRequest ReadDockRequest(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid v_command_id = default;
            uint v_body_id = 0U;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Len) { v_command_id = r.ReadGuid(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Varint) { v_body_id = r.ReadUInt32(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new DockRequest { CommandId = v_command_id, BodyId = v_body_id };
        }

        /// <summary>
        /// Always returns null; DockRequest carries no limits.
        /// </summary>
        public static ContractViolation? Validate(DockRequest m)
        {
            return null;
        }

        /// <summary>
        /// Writes the twelve EncounterChoiceInfo fields. Odds and CrewOdds are both
        /// EncounterOddsCode values sent as ints, and each is omitted when it holds the zero code.
        /// </summary>
        public static void Write(ProtoWriter w, EncounterChoiceInfo m)
        {
            if (m.Index != 0) w.WriteInt32(1, m.Index);
            if (m.Odds != (EncounterOddsCode)0) w.WriteInt32(2, (int)m.Odds);
            if (!string.IsNullOrEmpty(m.Skill)) w.WriteString(3, m.Skill);
            if (m.Rank != 0) w.WriteInt32(4, m.Rank);
            if (!string.IsNullOrEmpty(m.Item)) w.WriteString(5, m.Item);
            if (!string.IsNullOrEmpty(m.CrewRole)) w.WriteString(6, m.CrewRole);
            if (!string.IsNullOrEmpty(m.CrewRisk)) w.WriteString(7, m.CrewRisk);
            // Each Crew string becomes its own field-8 entry in array order, so the reader
            // rebuilds the list by appending.
            if (m.Crew is not null)
            {
                foreach (var __x in m.Crew)
                    w.WriteString(8, __x);
            }
            if (m.CrewOdds != (EncounterOddsCode)0) w.WriteInt32(9, (int)m.CrewOdds);
            if (m.CrewPoints != 0) w.WriteInt32(10, m.CrewPoints);
            if (m.CrewNeeded) w.WriteBool(11, m.CrewNeeded);
            if (m.CrewAway) w.WriteBool(12, m.CrewAway);
        }

        /// <summary>
        /// Decodes an EncounterChoiceInfo from a span. Scalars keep the last value read, while
        /// field 8 accumulates into v_crew, which becomes a non-null array.
        /// </summary>
        public static EncounterChoiceInfo ReadEncounterChoiceInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            int v_index = 0;
            var v_odds = (EncounterOddsCode)0;
            string v_skill = "";
            int v_rank = 0;
            string v_item = "";
            string v_crew_role = "";
            string v_crew_risk = "";
            var v_crew = new List<string>();
            EncounterOddsCode v_crew_odds = (EncounterOddsCode)0;
            int v_crew_points = 0;
            bool v_crew_needed = false;
            bool v_crew_away = false;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Varint) { v_index = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Varint) { v_odds = (EncounterOddsCode)r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 3:
                        if (__wt == WireType.Len) { v_skill = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 4:
                        if (__wt == WireType.Varint) { v_rank = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 5:
                        if (__wt == WireType.Len) { v_item = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 6:
                        if (__wt == WireType.Len) { v_crew_role = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 7:
                        if (__wt == WireType.Len) { v_crew_risk = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 8:
                        // Nothing limits how many entries are read. Three field-8 entries produce
                        // a Crew of length 3, which the Validate overload below then rejects
                        // because its cap is 2.
                        if (__wt == WireType.Len) { v_crew.Add(r.ReadString()); break; }
                        r.Skip(__wt);
                        break;
                    case 9:
                        if (__wt == WireType.Varint) { v_crew_odds = (EncounterOddsCode)r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 10:
                        if (__wt == WireType.Varint) { v_crew_points = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 11:
                        if (__wt == WireType.Varint) { v_crew_needed = r.ReadBool(); break; }
                        r.Skip(__wt);
                        break;
                    case 12:
                        if (__wt == WireType.Varint) { v_crew_away = r.ReadBool(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new EncounterChoiceInfo { Index = v_index, Odds = v_odds, Skill = v_skill, Rank = v_rank, Item = v_item, CrewRole = v_crew_role, CrewRisk = v_crew_risk, Crew = v_crew.ToArray(), CrewOdds = v_crew_odds, CrewPoints = v_crew_points, CrewNeeded = v_crew_needed, CrewAway = v_crew_away };
        }

        /// <summary>
        /// Caps Skill and Item at 48 characters, CrewRole at 16, CrewRisk at 8, and Crew at 2
        /// entries, checked in that order. The individual Crew strings have no length check.
        /// </summary>
        public static ContractViolation? Validate(EncounterChoiceInfo m)
        {
            if (m.Skill is not null && m.Skill.Length > 48)
                return new ContractViolation("EncounterChoiceInfo", "Skill", "max_length");
            if (m.Item is not null && m.Item.Length > 48)
                return new ContractViolation("EncounterChoiceInfo", "Item", "max_length");
            if (m.CrewRole is not null && m.CrewRole.Length > 16)
                return new ContractViolation("EncounterChoiceInfo", "CrewRole", "max_length");
            if (m.CrewRisk is not null && m.CrewRisk.Length > 8)
                return new ContractViolation("EncounterChoiceInfo", "CrewRisk", "max_length");
            if (m.Crew is not null && m.Crew.Length > 2)
                return new ContractViolation("EncounterChoiceInfo", "Crew", "max_length");
            return null;
        }

        /// <summary>
        /// Writes CommandId, Instance, Step and Choice when non-default, then one field-5 string
        /// per Crew entry. A null Crew writes nothing.
        /// </summary>
        public static void Write(ProtoWriter w, EncounterChoose m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Instance != 0L) w.WriteInt64(2, m.Instance);
            if (!string.IsNullOrEmpty(m.Step)) w.WriteString(3, m.Step);
            if (m.Choice != 0) w.WriteInt32(4, m.Choice);
            if (m.Crew is not null)
            {
                foreach (var __x in m.Crew)
                    w.WriteString(5, __x);
            }
        }

        /// <summary>
        /// Decodes an EncounterChoose from a span. Crew grows by one entry per length-delimited
        /// field-5 tag, and Step is "" when absent.
        /// </summary>
        public static EncounterChoose ReadEncounterChoose(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid v_command_id = default;
            long v_instance = 0L;
            string v_step = "";
            int v_choice = 0;
            var v_crew = new List<string>();
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Len) { v_command_id = r.ReadGuid(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Varint) { v_instance = r.ReadInt64(); break; }
                        r.Skip(__wt);
                        break;
                    case 3:
                        if (__wt == WireType.Len) { v_step = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 4:
                        if (__wt == WireType.Varint) { v_choice = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 5:
                        if (__wt == WireType.Len) { v_crew.Add(r.ReadString()); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new EncounterChoose { CommandId = v_command_id, Instance = v_instance, Step = v_step, Choice = v_choice, Crew = v_crew.ToArray() };
        }

        /// <summary>
        /// Caps Step at 32 characters and Crew at 2 entries. For example, a Step of 33 characters
        /// is reported even when Crew is also too long, because Step is checked first.
        /// </summary>
        public static ContractViolation? Validate(EncounterChoose m)
        {
            if (m.Step is not null && m.Step.Length > 32)
                return new ContractViolation("EncounterChoose", "Step", "max_length");
            if (m.Crew is not null && m.Crew.Length > 2)
                return new ContractViolation("EncounterChoose", "Crew", "max_length");
            return null;
        }

        /// <summary>
        /// Writes Kind as an int, Item as a string and Amount as a double, each only when
        /// non-default. As with the other doubles, -0.0 is omitted.
        /// </summary>
        public static void Write(ProtoWriter w, EncounterLineInfo m)
        {
            if (m.Kind != (EncounterLineCode)0) w.WriteInt32(1, (int)m.Kind);
            if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2, m.Item);
            if (m.Amount != 0d) w.WriteDouble(3, m.Amount);
        }

        /// <summary>
        /// Decodes an EncounterLineInfo from a span. Amount is taken only with the Fixed64 wire
        /// type, matching WriteDouble on the sending side.
        /// </summary>
        public static EncounterLineInfo ReadEncounterLineInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            EncounterLineCode v_kind = (EncounterLineCode)0;
            string v_item = "";
            double v_amount = 0d;
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Varint) { v_kind = (EncounterLineCode)r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Len) { v_item = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 3:
                        if (__wt == WireType.Fixed64) { v_amount = r.ReadDouble(); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            return new EncounterLineInfo { Kind = v_kind, Item = v_item, Amount = v_amount };
        }

        /// <summary>
        /// Caps Item at 48 characters; a null or shorter Item passes.
        /// </summary>
        public static ContractViolation? Validate(EncounterLineInfo m)
        {
            if (m.Item is not null && m.Item.Length > 48)
                return new ContractViolation("EncounterLineInfo", "Item", "max_length");
            return null;
        }

        /// <summary>
        /// Writes EncounterLog. Recent and Npcs go out as embedded messages through the Write
        /// overloads for their element types, and Threads and Solved go out as repeated strings.
        /// Each collection is skipped when null.
        /// </summary>
        public static void Write(ProtoWriter w, EncounterLog m)
        {
            if (m.OpenInstance != 0L) w.WriteInt64(1, m.OpenInstance);
            if (!string.IsNullOrEmpty(m.OpenScenario)) w.WriteString(2, m.OpenScenario);
            if (m.Recent is not null)
            {
                foreach (var __x in m.Recent)
                    w.WriteMessage(3, __x, (s, x) => Write(s, x));
            }
            if (m.Pending != 0) w.WriteInt32(4, m.Pending);
            if (m.Total != 0) w.WriteInt32(5, m.Total);
            if (m.Npcs is not null)
            {
                foreach (var __x in m.Npcs)
                    w.WriteMessage(6, __x, (s, x) => Write(s, x));
            }
            if (m.Threads is not null)
            {
                foreach (var __x in m.Threads)
                    w.WriteString(7, __x);
            }
            if (m.Solved is not null)
            {
                foreach (var __x in m.Solved)
                    w.WriteString(8, __x);
            }
        }

        /// <summary>
        /// Decodes an EncounterLog from a span. It keeps four separate lists so that entries for
        /// fields 3, 6, 7 and 8 can arrive interleaved and still land in the right collection in
        /// wire order.
        /// </summary>
        public static EncounterLog ReadEncounterLog(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            long v_open_instance = 0L;
            string v_open_scenario = "";
            var v_recent = new List<EncounterLogInfo>();
            int v_pending = 0;
            int v_total = 0;
            var v_npcs = new List<EncounterNpcInfo>();
            var v_threads = new List<string>();
            var v_solved = new List<string>();
            while (r.TryReadTag(out int __f, out WireType __wt))
            {
                switch (__f)
                {
                    case 1:
                        if (__wt == WireType.Varint) { v_open_instance = r.ReadInt64(); break; }
                        r.Skip(__wt);
                        break;
                    case 2:
                        if (__wt == WireType.Len) { v_open_scenario = r.ReadString(); break; }
                        r.Skip(__wt);
                        break;
                    case 3:
                        // Each field-3 entry is parsed by ReadEncounterLogInfo from its own byte
                        // span, and each field-6 entry below by ReadEncounterNpcInfo, so a faulty
                        // entry affects only its own nested reader.
                        if (__wt == WireType.Len) { v_recent.Add(ReadEncounterLogInfo(r.ReadBytesSpan())); break; }
                        r.Skip(__wt);
                        break;
                    case 4:
                        if (__wt == WireType.Varint) { v_pending = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 5:
                        if (__wt == WireType.Varint) { v_total = r.ReadInt32(); break; }
                        r.Skip(__wt);
                        break;
                    case 6:
                        if (__wt == WireType.Len) { v_npcs.Add(ReadEncounterNpcInfo(r.ReadBytesSpan())); break; }
                        r.Skip(__wt);
                        break;
                    case 7:
                        if (__wt == WireType.Len) { v_threads.Add(r.ReadString()); break; }
                        r.Skip(__wt);
                        break;
                    case 8:
                        if (__wt == WireType.Len) { v_solved.Add(r.ReadString()); break; }
                        r.Skip(__wt);
                        break;
                    default:
                        r.Skip(__wt);
                        break;
                }
            }
            // All four collections are converted to arrays, so a decoded EncounterLog never has a
            // null collection even when none of those fields appeared.
            return new EncounterLog { OpenInstance = v_open_instance, OpenScenario = v_open_scenario, Recent = v_recent.ToArray(), Pending = v_pending, Total = v_total, Npcs = v_npcs.ToArray(), Threads = v_threads.ToArray(), Solved = v_solved.ToArray() };
        }
    }
}
