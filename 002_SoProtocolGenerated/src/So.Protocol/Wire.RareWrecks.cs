/*
 * Converts price history, probe, protection, queue job, rare wreck and ready-to-fly contract
 * messages between their object form and a tagged binary wire encoding, and checks objects against
 * length limits. Each Write method emits only fields that differ from their default, tagging each
 * with a fixed field number. The matching Read method walks the tags, keeps a field only when its
 * wire type matches, and skips everything else, so writer and reader must agree on numbers and
 * wire types. A nested list is encoded as one length-delimited entry per element, and each entry
 * is decoded by the element's Read method. Validate methods return the first ContractViolation
 * found, or null, and check a list's own length before recursing into its elements.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using So.Contracts;

namespace So.Protocol
{
    /// <summary>Serializers and boundary validators for the contract messages.</summary>
    public static partial class Wire
    {
        /// <summary>
        /// Decodes a PriceHistory. The locals start at the values a missing field should produce:
        /// zero, false, an empty string or an empty list. A field absent on the wire keeps that
        /// default in the result. When a scalar field number appears twice, the later value
        /// overwrites the earlier one.
        /// </summary>
        public static So.Contracts.PriceHistory ReadPriceHistory(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            uint f1 = 0;
            uint f2 = 0;
            string f3 = "";
            int f4 = 0;
            bool f5 = false;
            var f6 = new System.Collections.Generic.List<So.Contracts.PricePoint>();
            // Reads tag by tag until the buffer is exhausted. A case that reads its field
            // continues the loop directly. A known field number with an unexpected wire type
            // breaks out of the switch and falls through to Skip, just like an unknown field
            // number, so it is ignored rather than misread.
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Varint) { f1 = m.ReadUInt32(); continue; } break;
                    case 2: if (__wire == WireType.Varint) { f2 = m.ReadUInt32(); continue; } break;
                    case 3: if (__wire == WireType.Len) { f3 = m.ReadString(); continue; } break;
                    case 4: if (__wire == WireType.Varint) { f4 = m.ReadInt32(); continue; } break;
                    case 5: if (__wire == WireType.Varint) { f5 = m.ReadBool(); continue; } break;
                    // Points is repeated. Each length-delimited field 6 entry holds one encoded
                    // PricePoint, which is decoded from just that slice and appended. Three
                    // entries give a three-element array in wire order.
                    case 6: if (__wire == WireType.Len) { f6.Add(So.Protocol.Wire.ReadPricePoint(m.ReadBytesSpan())); continue; } break;
                }
                // Reached only for unknown fields or wire-type mismatches. Skip advances past the
                // value according to its wire type, so the next tag read starts at the right byte.
                m.Skip(__wire);
            }
            // Because of ToArray, Points is never null after reading; with no field 6 entries it
            // is an empty array.
            return new So.Contracts.PriceHistory
            {
                SystemId = f1,
                BodyId = f2,
                Commodity = f3,
                Days = f4,
                HasVolume = f5,
                Points = f6.ToArray(),
            };
        }

        /// <summary>Boundary check: max_length 64 on PriceHistory.Commodity; max_length 720 on PriceHistory.Points</summary>
        public static ContractViolation Validate(So.Contracts.PriceHistory m)
        {
            {
                // Length counts UTF-16 characters, not encoded bytes. A null string passes, and so
                // does a 64-character commodity. A 65-character one returns a violation naming the
                // type, the field and the rule.
                var s = m.Commodity;
                if (s != null && s.Length > 64) return new ContractViolation("PriceHistory", "Commodity", "max_length");
            }
            {
                // The count check runs before the element loop. An oversized list of 721 points is
                // reported as a single Points violation, and no element is validated.
                var a = m.Points;
                if (a != null && a.Length > 720) return new ContractViolation("PriceHistory", "Points", "max_length");
            }
            // Each point is validated in order, and the first non-null result is returned
            // unchanged. The caller therefore sees the element's own type and field, not
            // PriceHistory.
            if (m.Points != null) for (int __i = 0; __i < m.Points.Length; __i++)
            {
                {
                    var v = So.Protocol.Wire.Validate(m.Points[__i]);
                    if (v != null) return v;
                }
            }
            // Null means every check passed.
            return null;
        }


        /// <summary>
        /// Writes a field only when it holds a non-default value. An empty Guid, zero ids and a
        /// null or empty Commodity are left out, and the reader restores them as Guid.Empty, 0 and
        /// an empty string.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.PriceHistoryQuery m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.SystemId != 0) w.WriteUInt32(2, m.SystemId);
            if (m.BodyId != 0) w.WriteUInt32(3, m.BodyId);
            // Null and empty are both omitted, so a null Commodity comes back from the reader as
            // an empty string, not null.
            if (!string.IsNullOrEmpty(m.Commodity)) w.WriteString(4, m.Commodity);
        }

        /// <summary>
        /// Mirrors the writer above. CommandId comes from a length-delimited field, the two ids
        /// from varints, and Commodity from a length-delimited string.
        /// </summary>
        public static So.Contracts.PriceHistoryQuery ReadPriceHistoryQuery(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            System.Guid f1 = default;
            uint f2 = 0;
            uint f3 = 0;
            string f4 = "";
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    // Only a length-delimited field 1 is taken as the Guid. A field 1 with any
                    // other wire type is skipped, and CommandId stays Guid.Empty.
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadGuid(); continue; } break;
                    case 2: if (__wire == WireType.Varint) { f2 = m.ReadUInt32(); continue; } break;
                    case 3: if (__wire == WireType.Varint) { f3 = m.ReadUInt32(); continue; } break;
                    case 4: if (__wire == WireType.Len) { f4 = m.ReadString(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.PriceHistoryQuery
            {
                CommandId = f1,
                SystemId = f2,
                BodyId = f3,
                Commodity = f4,
            };
        }

        /// <summary>Boundary check: max_length 64 on PriceHistoryQuery.Commodity</summary>
        public static ContractViolation Validate(So.Contracts.PriceHistoryQuery m)
        {
            {
                var s = m.Commodity;
                // Same 64-character limit as PriceHistory.Commodity; null passes.
                if (s != null && s.Length > 64) return new ContractViolation("PriceHistoryQuery", "Commodity", "max_length");
            }
            return null;
        }


        /// <summary>
        /// HourUnix is a varint. Bid, Ask and Volume are written as doubles, which the reader
        /// accepts only as fixed 64-bit values. The != 0 test also omits negative zero, since -0.0
        /// equals 0, so it reads back as positive zero. NaN is not equal to 0, so it is written.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.PricePoint m)
        {
            if (m.HourUnix != 0) w.WriteInt64(1, m.HourUnix);
            if (m.Bid != 0) w.WriteDouble(2, m.Bid);
            if (m.Ask != 0) w.WriteDouble(3, m.Ask);
            if (m.Volume != 0) w.WriteDouble(4, m.Volume);
        }

        /// <summary>
        /// Called directly and also for each nested point inside ReadPriceHistory. Any field
        /// missing from the slice reads as zero.
        /// </summary>
        public static So.Contracts.PricePoint ReadPricePoint(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            long f1 = 0;
            double f2 = 0;
            double f3 = 0;
            double f4 = 0;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Varint) { f1 = m.ReadInt64(); continue; } break;
                    case 2: if (__wire == WireType.Fixed64) { f2 = m.ReadDouble(); continue; } break;
                    case 3: if (__wire == WireType.Fixed64) { f3 = m.ReadDouble(); continue; } break;
                    case 4: if (__wire == WireType.Fixed64) { f4 = m.ReadDouble(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.PricePoint
            {
                HourUnix = f1,
                Bid = f2,
                Ask = f3,
                Volume = f4,
            };
        }

        /// <summary>
        /// PricePoint has no constraints, so this always returns null. The element loop in
        /// PriceHistory's Validate still calls it for every point.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.PricePoint m)
        {
            return null;
        }


        /// <summary>
        /// Only CommandId is carried. An empty Guid produces no bytes at all, and reading zero
        /// bytes yields a ProbeCommand whose CommandId is Guid.Empty.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.ProbeCommand m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
        }

        /// <summary>
        /// Everything other than a length-delimited field 1 is skipped.
        /// </summary>
        public static So.Contracts.ProbeCommand ReadProbeCommand(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            System.Guid f1 = default;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadGuid(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.ProbeCommand
            {
                CommandId = f1,
            };
        }

        /// <summary>
        /// ProbeCommand has no constraints; always null.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.ProbeCommand m)
        {
            return null;
        }


        /// <summary>
        /// Group is a string field, while SystemId, UntilUnixSeconds and PriceHere are varints.
        /// Zero values are omitted, so a PriceHere of 0 and an absent PriceHere read back
        /// identically.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.ProtectionInfo m)
        {
            if (!string.IsNullOrEmpty(m.Group)) w.WriteString(1, m.Group);
            if (m.SystemId != 0) w.WriteUInt32(2, m.SystemId);
            if (m.UntilUnixSeconds != 0) w.WriteInt64(3, m.UntilUnixSeconds);
            if (m.PriceHere != 0) w.WriteInt64(4, m.PriceHere);
        }

        /// <summary>
        /// The two 64-bit fields are read with ReadInt64, pairing with the writer's WriteInt64
        /// calls. A field whose wire type does not match the writer's is skipped and keeps its zero
        /// default.
        /// </summary>
        public static So.Contracts.ProtectionInfo ReadProtectionInfo(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            string f1 = "";
            uint f2 = 0;
            long f3 = 0;
            long f4 = 0;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadString(); continue; } break;
                    case 2: if (__wire == WireType.Varint) { f2 = m.ReadUInt32(); continue; } break;
                    case 3: if (__wire == WireType.Varint) { f3 = m.ReadInt64(); continue; } break;
                    case 4: if (__wire == WireType.Varint) { f4 = m.ReadInt64(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.ProtectionInfo
            {
                Group = f1,
                SystemId = f2,
                UntilUnixSeconds = f3,
                PriceHere = f4,
            };
        }

        /// <summary>Boundary check: max_length 16 on ProtectionInfo.Group</summary>
        public static ContractViolation Validate(So.Contracts.ProtectionInfo m)
        {
            {
                var s = m.Group;
                // Group is limited to 16 characters: 16 passes and 17 fails.
                if (s != null && s.Length > 16) return new ContractViolation("ProtectionInfo", "Group", "max_length");
            }
            return null;
        }


        /// <summary>
        /// Kind is sent as the integer value of its enum and omitted when it equals the enum's
        /// default. OrderId is a second Guid field, independent of CommandId.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.QueueCommand m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Kind != default) w.WriteInt32(2, (int)m.Kind);
            if (m.OrderId != System.Guid.Empty) w.WriteGuid(3, m.OrderId);
        }

        public static So.Contracts.QueueCommand ReadQueueCommand(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            System.Guid f1 = default;
            So.Contracts.QueueCommandCode f2 = default;
            System.Guid f3 = default;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadGuid(); continue; } break;
                    // The integer is cast straight to QueueCommandCode without checking that it
                    // names a defined member. An unrecognised number from the wire survives as an
                    // undefined enum value.
                    case 2: if (__wire == WireType.Varint) { f2 = (So.Contracts.QueueCommandCode)m.ReadInt32(); continue; } break;
                    case 3: if (__wire == WireType.Len) { f3 = m.ReadGuid(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.QueueCommand
            {
                CommandId = f1,
                Kind = f2,
                OrderId = f3,
            };
        }

        /// <summary>
        /// QueueCommand has no constraints; always null.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.QueueCommand m)
        {
            return null;
        }


        /// <summary>
        /// Eleven fields are emitted in field-number order, each skipped at its default. Facility
        /// is compared with HullFacilityCode.None rather than default. The reader initializes it to
        /// None, so an omitted field 10 reads back as None.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.QueuedJobInfo m)
        {
            if (m.Id != System.Guid.Empty) w.WriteGuid(1, m.Id);
            if (m.OrderId != System.Guid.Empty) w.WriteGuid(2, m.OrderId);
            if (m.SystemId != 0) w.WriteUInt32(3, m.SystemId);
            if (m.BodyId != 0) w.WriteUInt32(4, m.BodyId);
            if (m.Position != 0) w.WriteInt32(5, m.Position);
            if (!string.IsNullOrEmpty(m.Job)) w.WriteString(6, m.Job);
            if (m.Runs != 0) w.WriteInt32(7, m.Runs);
            // A bool is written only when true; false is simply the absence of field 8.
            if (m.Final) w.WriteBool(8, m.Final);
            if (m.Waiting != default) w.WriteInt32(9, (int)m.Waiting);
            if (m.Facility != So.Contracts.HullFacilityCode.None) w.WriteInt32(10, (int)m.Facility);
            if (m.Repeats != 0) w.WriteInt32(11, m.Repeats);
        }

        public static So.Contracts.QueuedJobInfo ReadQueuedJobInfo(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            System.Guid f1 = default;
            System.Guid f2 = default;
            uint f3 = 0;
            uint f4 = 0;
            int f5 = 0;
            string f6 = "";
            int f7 = 0;
            bool f8 = false;
            So.Contracts.QueueWaitCode f9 = default;
            // Starts at None to match the writer's omission rule for Facility.
            So.Contracts.HullFacilityCode f10 = So.Contracts.HullFacilityCode.None;
            int f11 = 0;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadGuid(); continue; } break;
                    case 2: if (__wire == WireType.Len) { f2 = m.ReadGuid(); continue; } break;
                    case 3: if (__wire == WireType.Varint) { f3 = m.ReadUInt32(); continue; } break;
                    case 4: if (__wire == WireType.Varint) { f4 = m.ReadUInt32(); continue; } break;
                    case 5: if (__wire == WireType.Varint) { f5 = m.ReadInt32(); continue; } break;
                    case 6: if (__wire == WireType.Len) { f6 = m.ReadString(); continue; } break;
                    case 7: if (__wire == WireType.Varint) { f7 = m.ReadInt32(); continue; } break;
                    case 8: if (__wire == WireType.Varint) { f8 = m.ReadBool(); continue; } break;
                    // Waiting and Facility are cast from raw integers with no range check, as with
                    // the other enum fields in this file.
                    case 9: if (__wire == WireType.Varint) { f9 = (So.Contracts.QueueWaitCode)m.ReadInt32(); continue; } break;
                    case 10: if (__wire == WireType.Varint) { f10 = (So.Contracts.HullFacilityCode)m.ReadInt32(); continue; } break;
                    case 11: if (__wire == WireType.Varint) { f11 = m.ReadInt32(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.QueuedJobInfo
            {
                Id = f1,
                OrderId = f2,
                SystemId = f3,
                BodyId = f4,
                Position = f5,
                Job = f6,
                Runs = f7,
                Final = f8,
                Waiting = f9,
                Facility = f10,
                Repeats = f11,
            };
        }

        /// <summary>Boundary check: max_length 64 on QueuedJobInfo.Job</summary>
        public static ContractViolation Validate(So.Contracts.QueuedJobInfo m)
        {
            {
                var s = m.Job;
                // Job is capped at 64 characters; no other QueuedJobInfo field is checked.
                if (s != null && s.Length > 64) return new ContractViolation("QueuedJobInfo", "Job", "max_length");
            }
            return null;
        }


        /// <summary>
        /// CommandId and WreckId are separate Guid fields. Code is written as an integer and left
        /// out when it equals the enum default, which is also the reader's starting value.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.RareWreckCommand m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.WreckId != System.Guid.Empty) w.WriteGuid(2, m.WreckId);
            if (m.Code != default) w.WriteInt32(3, (int)m.Code);
        }

        public static So.Contracts.RareWreckCommand ReadRareWreckCommand(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            System.Guid f1 = default;
            System.Guid f2 = default;
            So.Contracts.RareWreckCommandCode f3 = default;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadGuid(); continue; } break;
                    case 2: if (__wire == WireType.Len) { f2 = m.ReadGuid(); continue; } break;
                    // When field 3 is missing, Code keeps the enum's default; any integer present
                    // is cast without a range check.
                    case 3: if (__wire == WireType.Varint) { f3 = (So.Contracts.RareWreckCommandCode)m.ReadInt32(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.RareWreckCommand
            {
                CommandId = f1,
                WreckId = f2,
                Code = f3,
            };
        }

        /// <summary>
        /// RareWreckCommand has no constraints; always null.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.RareWreckCommand m)
        {
            return null;
        }


        /// <summary>
        /// Writes eighteen fields. X and Y are doubles sent as fixed 64-bit values, QuoteInTime is
        /// written only when true, and State is an enum sent as its integer. Every other numeric
        /// field is a varint, skipped at zero.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.RareWreckInfo m)
        {
            if (m.WreckId != System.Guid.Empty) w.WriteGuid(1, m.WreckId);
            if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(2, m.HullId);
            if (!string.IsNullOrEmpty(m.HullName)) w.WriteString(3, m.HullName);
            if (!string.IsNullOrEmpty(m.ShipName)) w.WriteString(4, m.ShipName);
            if (m.SystemId != 0) w.WriteUInt32(5, m.SystemId);
            // A coordinate of exactly 0 or -0.0 is not written and reads back as 0. The reader
            // accepts these two fields only as Fixed64.
            if (m.X != 0) w.WriteDouble(6, m.X);
            if (m.Y != 0) w.WriteDouble(7, m.Y);
            if (m.Sections != 0) w.WriteInt32(8, m.Sections);
            if (m.DeadlineUnix != 0) w.WriteInt64(9, m.DeadlineUnix);
            if (m.State != default) w.WriteInt32(10, (int)m.State);
            if (m.HangarSystem != 0) w.WriteUInt32(11, m.HangarSystem);
            if (m.HangarBody != 0) w.WriteUInt32(12, m.HangarBody);
            if (m.ReadyUnix != 0) w.WriteInt64(13, m.ReadyUnix);
            if (m.QuoteCost != 0) w.WriteInt64(14, m.QuoteCost);
            if (m.QuoteArrivesUnix != 0) w.WriteInt64(15, m.QuoteArrivesUnix);
            if (m.QuoteInTime) w.WriteBool(16, m.QuoteInTime);
            if (m.RebuildCost != 0) w.WriteInt64(17, m.RebuildCost);
            if (m.RebuildSeconds != 0) w.WriteInt32(18, m.RebuildSeconds);
        }

        /// <summary>
        /// Called on its own and once per nested entry by ReadRareWreckView. Field numbers 1
        /// through 18 map one-to-one onto the locals f1 to f18, which are copied into the result in
        /// the same order.
        /// </summary>
        public static So.Contracts.RareWreckInfo ReadRareWreckInfo(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            System.Guid f1 = default;
            string f2 = "";
            string f3 = "";
            string f4 = "";
            uint f5 = 0;
            double f6 = 0;
            double f7 = 0;
            int f8 = 0;
            long f9 = 0;
            So.Contracts.RareWreckStateCode f10 = default;
            uint f11 = 0;
            uint f12 = 0;
            long f13 = 0;
            long f14 = 0;
            long f15 = 0;
            bool f16 = false;
            long f17 = 0;
            int f18 = 0;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadGuid(); continue; } break;
                    case 2: if (__wire == WireType.Len) { f2 = m.ReadString(); continue; } break;
                    case 3: if (__wire == WireType.Len) { f3 = m.ReadString(); continue; } break;
                    case 4: if (__wire == WireType.Len) { f4 = m.ReadString(); continue; } break;
                    case 5: if (__wire == WireType.Varint) { f5 = m.ReadUInt32(); continue; } break;
                    case 6: if (__wire == WireType.Fixed64) { f6 = m.ReadDouble(); continue; } break;
                    case 7: if (__wire == WireType.Fixed64) { f7 = m.ReadDouble(); continue; } break;
                    case 8: if (__wire == WireType.Varint) { f8 = m.ReadInt32(); continue; } break;
                    case 9: if (__wire == WireType.Varint) { f9 = m.ReadInt64(); continue; } break;
                    // State is cast from the raw integer with no range check, so an unrecognised
                    // code is kept as an undefined enum value.
                    case 10: if (__wire == WireType.Varint) { f10 = (So.Contracts.RareWreckStateCode)m.ReadInt32(); continue; } break;
                    case 11: if (__wire == WireType.Varint) { f11 = m.ReadUInt32(); continue; } break;
                    case 12: if (__wire == WireType.Varint) { f12 = m.ReadUInt32(); continue; } break;
                    case 13: if (__wire == WireType.Varint) { f13 = m.ReadInt64(); continue; } break;
                    case 14: if (__wire == WireType.Varint) { f14 = m.ReadInt64(); continue; } break;
                    case 15: if (__wire == WireType.Varint) { f15 = m.ReadInt64(); continue; } break;
                    case 16: if (__wire == WireType.Varint) { f16 = m.ReadBool(); continue; } break;
                    case 17: if (__wire == WireType.Varint) { f17 = m.ReadInt64(); continue; } break;
                    case 18: if (__wire == WireType.Varint) { f18 = m.ReadInt32(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.RareWreckInfo
            {
                WreckId = f1,
                HullId = f2,
                HullName = f3,
                ShipName = f4,
                SystemId = f5,
                X = f6,
                Y = f7,
                Sections = f8,
                DeadlineUnix = f9,
                State = f10,
                HangarSystem = f11,
                HangarBody = f12,
                ReadyUnix = f13,
                QuoteCost = f14,
                QuoteArrivesUnix = f15,
                QuoteInTime = f16,
                RebuildCost = f17,
                RebuildSeconds = f18,
            };
        }

        /// <summary>Boundary check: max_length 64 on RareWreckInfo.HullId; max_length 48 on RareWreckInfo.HullName; max_length 32 on RareWreckInfo.ShipName</summary>
        public static ContractViolation Validate(So.Contracts.RareWreckInfo m)
        {
            {
                // Checks run in field order: HullId (64), then HullName (48), then ShipName (32).
                // When several are too long, only the first, HullId, is reported.
                var s = m.HullId;
                if (s != null && s.Length > 64) return new ContractViolation("RareWreckInfo", "HullId", "max_length");
            }
            {
                var s = m.HullName;
                if (s != null && s.Length > 48) return new ContractViolation("RareWreckInfo", "HullName", "max_length");
            }
            {
                var s = m.ShipName;
                if (s != null && s.Length > 32) return new ContractViolation("RareWreckInfo", "ShipName", "max_length");
            }
            return null;
        }


        /// <summary>
        /// Only CommandId is sent, and it is omitted when empty.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.RareWreckQuery m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
        }

        public static So.Contracts.RareWreckQuery ReadRareWreckQuery(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            System.Guid f1 = default;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadGuid(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.RareWreckQuery
            {
                CommandId = f1,
            };
        }

        /// <summary>
        /// RareWreckQuery has no constraints; always null.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.RareWreckQuery m)
        {
            return null;
        }


        /// <summary>
        /// Each wreck is written as its own field 1 entry through WriteMessage, with the
        /// RareWreckInfo writer as the callback. The reader turns each such entry back into one
        /// element. A null Wrecks array writes nothing and reads back as an empty array.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.RareWreckView m)
        {
            if (m.Wrecks != null)
            {
                for (int __i = 0; __i < m.Wrecks.Length; __i++)
                {
                    // Elements are written in array order, and ReadRareWreckView appends them in
                    // wire order, so the order survives a round trip.
                    w.WriteMessage(1, m.Wrecks[__i], (sw, x) => So.Protocol.Wire.Write(sw, x));
                }
            }
        }

        public static So.Contracts.RareWreckView ReadRareWreckView(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            var f1 = new System.Collections.Generic.List<So.Contracts.RareWreckInfo>();
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    // ReadBytesSpan hands the nested decoder only this entry's bytes. A field
                    // number inside a wreck therefore cannot be confused with the view's own field
                    // 1.
                    case 1: if (__wire == WireType.Len) { f1.Add(So.Protocol.Wire.ReadRareWreckInfo(m.ReadBytesSpan())); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.RareWreckView
            {
                Wrecks = f1.ToArray(),
            };
        }

        /// <summary>Boundary check: max_length 16 on RareWreckView.Wrecks</summary>
        public static ContractViolation Validate(So.Contracts.RareWreckView m)
        {
            {
                var a = m.Wrecks;
                // At most 16 wrecks are allowed. A 17th fails here, before any wreck is checked.
                if (a != null && a.Length > 16) return new ContractViolation("RareWreckView", "Wrecks", "max_length");
            }
            if (m.Wrecks != null) for (int __i = 0; __i < m.Wrecks.Length; __i++)
            {
                {
                    // A violation inside a wreck is returned as RareWreckInfo's Validate reports
                    // it, naming RareWreckInfo and its field rather than RareWreckView.
                    var v = So.Protocol.Wire.Validate(m.Wrecks[__i]);
                    if (v != null) return v;
                }
            }
            return null;
        }


        /// <summary>
        /// Kind and Family are enums sent as integers, Skill and Faction are strings, Have and Need
        /// are 64-bit varints, and Met is written only when true.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.ReadyRowInfo m)
        {
            if (m.Kind != default) w.WriteInt32(1, (int)m.Kind);
            if (m.Met) w.WriteBool(2, m.Met);
            if (!string.IsNullOrEmpty(m.Skill)) w.WriteString(3, m.Skill);
            if (m.Rank != 0) w.WriteInt32(4, m.Rank);
            if (m.Family != default) w.WriteInt32(5, (int)m.Family);
            if (m.Tier != 0) w.WriteInt32(6, m.Tier);
            if (m.Have != 0) w.WriteInt64(7, m.Have);
            if (m.Need != 0) w.WriteInt64(8, m.Need);
            if (!string.IsNullOrEmpty(m.Faction)) w.WriteString(9, m.Faction);
        }

        /// <summary>
        /// Kind and Family are cast from raw integers without a range check, like the other enum
        /// fields in this file. Missing fields read as their defaults.
        /// </summary>
        public static So.Contracts.ReadyRowInfo ReadReadyRowInfo(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            So.Contracts.ReadyRowCode f1 = default;
            bool f2 = false;
            string f3 = "";
            int f4 = 0;
            So.Contracts.HullFamilyCode f5 = default;
            int f6 = 0;
            long f7 = 0;
            long f8 = 0;
            string f9 = "";
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Varint) { f1 = (So.Contracts.ReadyRowCode)m.ReadInt32(); continue; } break;
                    case 2: if (__wire == WireType.Varint) { f2 = m.ReadBool(); continue; } break;
                    case 3: if (__wire == WireType.Len) { f3 = m.ReadString(); continue; } break;
                    case 4: if (__wire == WireType.Varint) { f4 = m.ReadInt32(); continue; } break;
                    case 5: if (__wire == WireType.Varint) { f5 = (So.Contracts.HullFamilyCode)m.ReadInt32(); continue; } break;
                    case 6: if (__wire == WireType.Varint) { f6 = m.ReadInt32(); continue; } break;
                    case 7: if (__wire == WireType.Varint) { f7 = m.ReadInt64(); continue; } break;
                    case 8: if (__wire == WireType.Varint) { f8 = m.ReadInt64(); continue; } break;
                    case 9: if (__wire == WireType.Len) { f9 = m.ReadString(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.ReadyRowInfo
            {
                Kind = f1,
                Met = f2,
                Skill = f3,
                Rank = f4,
                Family = f5,
                Tier = f6,
                Have = f7,
                Need = f8,
                Faction = f9,
            };
        }

        /// <summary>Boundary check: max_length 64 on ReadyRowInfo.Skill; max_length 32 on ReadyRowInfo.Faction</summary>
        public static ContractViolation Validate(So.Contracts.ReadyRowInfo m)
        {
            {
                // Skill allows 64 characters and Faction 32; Skill is checked first, so when both
                // are too long, Skill is the one reported.
                var s = m.Skill;
                if (s != null && s.Length > 64) return new ContractViolation("ReadyRowInfo", "Skill", "max_length");
            }
            {
                var s = m.Faction;
                if (s != null && s.Length > 32) return new ContractViolation("ReadyRowInfo", "Faction", "max_length");
            }
            return null;
        }


        /// <summary>
        /// CommandId is written as a Guid field and HullId as a string, each omitted at its
        /// default.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.ReadyToFlyQuery m)
        {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(2, m.HullId);
        }

        public static So.Contracts.ReadyToFlyQuery ReadReadyToFlyQuery(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            System.Guid f1 = default;
            string f2 = "";
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadGuid(); continue; } break;
                    case 2: if (__wire == WireType.Len) { f2 = m.ReadString(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.ReadyToFlyQuery
            {
                CommandId = f1,
                HullId = f2,
            };
        }

        /// <summary>Boundary check: max_length 64 on ReadyToFlyQuery.HullId</summary>
        public static ContractViolation Validate(So.Contracts.ReadyToFlyQuery m)
        {
            {
                var s = m.HullId;
                // HullId allows 64 characters, the same limit RareWreckInfo.HullId uses.
                if (s != null && s.Length > 64) return new ContractViolation("ReadyToFlyQuery", "HullId", "max_length");
            }
            return null;
        }


        /// <summary>
        /// Writes HullId, then one field 2 entry per row, then Ready. The reader dispatches on
        /// field number and appends every field 2 entry it finds, so it decodes the rows even if
        /// they are interleaved with the other fields.
        /// </summary>
        public static void Write(So.Protocol.ProtoWriter w, So.Contracts.ReadyToFlyView m)
        {
            if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(1, m.HullId);
            if (m.Rows != null)
            {
                for (int __i = 0; __i < m.Rows.Length; __i++)
                {
                    w.WriteMessage(2, m.Rows[__i], (sw, x) => So.Protocol.Wire.Write(sw, x));
                }
            }
            // Ready is written only when true; an absent field 3 reads as false.
            if (m.Ready) w.WriteBool(3, m.Ready);
        }

        /// <summary>
        /// Rows are collected in wire order from every length-delimited field 2 entry. Each entry
        /// is decoded from its own slice by ReadReadyRowInfo.
        /// </summary>
        public static So.Contracts.ReadyToFlyView ReadReadyToFlyView(System.ReadOnlySpan<byte> data)
        {
            var m = new ProtoReader(data);
            string f1 = "";
            var f2 = new System.Collections.Generic.List<So.Contracts.ReadyRowInfo>();
            bool f3 = false;
            while (m.TryReadTag(out int __field, out WireType __wire))
            {
                switch (__field)
                {
                    case 1: if (__wire == WireType.Len) { f1 = m.ReadString(); continue; } break;
                    case 2: if (__wire == WireType.Len) { f2.Add(So.Protocol.Wire.ReadReadyRowInfo(m.ReadBytesSpan())); continue; } break;
                    case 3: if (__wire == WireType.Varint) { f3 = m.ReadBool(); continue; } break;
                }
                m.Skip(__wire);
            }
            return new So.Contracts.ReadyToFlyView
            {
                HullId = f1,
                Rows = f2.ToArray(),
                Ready = f3,
            };
        }

        /// <summary>Boundary check: max_length 64 on ReadyToFlyView.HullId; max_length 12 on ReadyToFlyView.Rows</summary>
        public static ContractViolation Validate(So.Contracts.ReadyToFlyView m)
        {
            {
                // Checks HullId, then the row count (at most 12), then each row in order; the
                // first failure ends the check.
                var s = m.HullId;
                if (s != null && s.Length > 64) return new ContractViolation("ReadyToFlyView", "HullId", "max_length");
            }
            {
                var a = m.Rows;
                if (a != null && a.Length > 12) return new ContractViolation("ReadyToFlyView", "Rows", "max_length");
            }
            // Runs ReadyRowInfo's Validate on each row, so an overlong Skill or Faction in any row
            // fails the whole view.
            if (m.Rows != null) for (int __i = 0; __i < m.Rows.Length; __i++)
            {
                {
                    var v = So.Protocol.Wire.Validate(m.Rows[__i]);
                    if (v != null) return v;
                }
            }
            return null;
        }
    }
}
