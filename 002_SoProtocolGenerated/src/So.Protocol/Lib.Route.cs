/*
 * Encodes, decodes and length-checks a family of message types in a protobuf-style format, with
 * one Write, Read and Validate method per type. Write emits a field only when it differs from its
 * default (zero, false, empty or null string, Guid.Empty, null collection), and each Read starts
 * its locals at those same defaults, so an omitted field reads back as its default. Read walks the
 * tags in order and accepts a field only when both its number and its wire type match; anything
 * else is skipped. Repeated nested messages travel as one length-delimited entry per element and
 * are decoded by the element type's own Read method. Validate returns the first exceeded maximum
 * length as a ContractViolation, or null; neither Write nor Read calls it.
 */
using So.Contracts;
using System;
using System.Collections.Generic;

namespace So.Protocol
{
    public static partial class Wire
    {
        /// <summary>
        /// Field numbers here must match the case labels in ReadRosterEntry. Because defaults are
        /// skipped, a ShipId of 0, a Grade of 0 and a Returned of false produce no bytes at all,
        /// and the reader cannot tell them from a missing field.
        /// </summary>
        public static void Write(ProtoWriter w, RosterEntry m)
        {
            if (m.ShipId != default) w.WriteUInt32(1, m.ShipId);
            // A null Name and an empty Name both write nothing and both read back as "", so a
            // round trip turns null into an empty string.
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
            if (!string.IsNullOrEmpty(m.Allegiance)) w.WriteString(3, m.Allegiance);
            if (!string.IsNullOrEmpty(m.AllianceTag)) w.WriteString(4, m.AllianceTag);
            if (!string.IsNullOrEmpty(m.Portrait)) w.WriteString(5, m.Portrait);
            if (!string.IsNullOrEmpty(m.Frame)) w.WriteString(6, m.Frame);
            if (!string.IsNullOrEmpty(m.PortraitBg)) w.WriteString(7, m.PortraitBg);
            if (m.Grade != default) w.WriteInt32(8, m.Grade);
            if (m.Returned) w.WriteBool(9, m.Returned);
        }

        /// <summary>
        /// Each local starts at the value Write treats as "absent", so omitted fields come back as
        /// 0, "" or false. A scalar field that appears twice is overwritten, so the last occurrence
        /// wins.
        /// </summary>
        public static RosterEntry ReadRosterEntry(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint shipId = 0;
            string name = "";
            string allegiance = "";
            string allianceTag = "";
            string portrait = "";
            string frame = "";
            string portraitBg = "";
            int grade = 0;
            bool returned = false;
            // The loop keeps going until TryReadTag reports no further tag; field order in the
            // input does not matter because each case only assigns its own local.
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    // The `when` guard requires the expected wire type; a field 1 arriving as Len,
                    // for example, falls through to the default branch instead of being misread as
                    // a varint.
                    case 1 when wire == WireType.Varint: shipId = r.ReadUInt32(); break;
                    case 2 when wire == WireType.Len: name = r.ReadString(); break;
                    case 3 when wire == WireType.Len: allegiance = r.ReadString(); break;
                    case 4 when wire == WireType.Len: allianceTag = r.ReadString(); break;
                    case 5 when wire == WireType.Len: portrait = r.ReadString(); break;
                    case 6 when wire == WireType.Len: frame = r.ReadString(); break;
                    case 7 when wire == WireType.Len: portraitBg = r.ReadString(); break;
                    case 8 when wire == WireType.Varint: grade = r.ReadInt32(); break;
                    case 9 when wire == WireType.Varint: returned = r.ReadBool(); break;
                    // Skip is given the wire type so it can step over exactly that field's bytes,
                    // which covers both unknown field numbers and known numbers with the wrong
                    // wire type.
                    default: r.Skip(wire); break;
                }
            }
            return new RosterEntry { ShipId = shipId, Name = name, Allegiance = allegiance, AllianceTag = allianceTag, Portrait = portrait, Frame = frame, PortraitBg = portraitBg, Grade = grade, Returned = returned };
        }

        /// <summary>
        /// Lengths are string.Length, i.e. UTF-16 code units. With a null string, `?.Length` yields
        /// null and the comparison is false, so null passes. Checks run in field order and stop at
        /// the first failure: a 33-character Name returns the Name violation and Allegiance is
        /// never looked at.
        /// </summary>
        public static ContractViolation? Validate(RosterEntry m)
        {
            if (m.Name?.Length > 32) return new ContractViolation("RosterEntry", "Name", "max_length");
            if (m.Allegiance?.Length > 16) return new ContractViolation("RosterEntry", "Allegiance", "max_length");
            if (m.AllianceTag?.Length > 8) return new ContractViolation("RosterEntry", "AllianceTag", "max_length");
            if (m.Portrait?.Length > 64) return new ContractViolation("RosterEntry", "Portrait", "max_length");
            if (m.Frame?.Length > 64) return new ContractViolation("RosterEntry", "Frame", "max_length");
            if (m.PortraitBg?.Length > 64) return new ContractViolation("RosterEntry", "PortraitBg", "max_length");
            return null;
        }

        /// <summary>
        /// ProtectionQuote is a long and goes out as an Int64 varint under field 4; Picket is
        /// written only when true.
        /// </summary>
        public static void Write(ProtoWriter w, RouteSystemInfo m)
        {
            if (m.SystemId != default) w.WriteUInt32(1, m.SystemId);
            if (m.RaidsLastHour != default) w.WriteInt32(2, m.RaidsLastHour);
            if (m.Picket) w.WriteBool(3, m.Picket);
            if (m.ProtectionQuote != default) w.WriteInt64(4, m.ProtectionQuote);
        }

        /// <summary>
        /// Field 4 is read back with ReadInt64 to match the Int64 write; any other wire type on it
        /// is skipped and the quote stays 0.
        /// </summary>
        public static RouteSystemInfo ReadRouteSystemInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint systemId = 0;
            int raidsLastHour = 0;
            bool picket = false;
            long protectionQuote = 0;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Varint: systemId = r.ReadUInt32(); break;
                    case 2 when wire == WireType.Varint: raidsLastHour = r.ReadInt32(); break;
                    case 3 when wire == WireType.Varint: picket = r.ReadBool(); break;
                    case 4 when wire == WireType.Varint: protectionQuote = r.ReadInt64(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new RouteSystemInfo { SystemId = systemId, RaidsLastHour = raidsLastHour, Picket = picket, ProtectionQuote = protectionQuote };
        }

        /// <summary>
        /// No RouteSystemInfo field has a limit, so this returns null for any input.
        /// </summary>
        public static ContractViolation? Validate(RouteSystemInfo m)
        {
            return null;
        }

        /// <summary>
        /// The Guid goes out with WriteGuid and is read back under the Len wire type. The enum Code
        /// is sent as its int value, so the member whose value is 0 is never written.
        /// </summary>
        public static void Write(ProtoWriter w, RuinCommand m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Code != default) w.WriteInt32(2, (int)m.Code);
            if (m.SiteId != default) w.WriteUInt32(3, m.SiteId);
        }

        public static RuinCommand ReadRuinCommand(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid commandId = default;
            RuinCommandCode code = default;
            uint siteId = 0;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                    // The int-to-enum cast in C# does not check the value, so a number with no
                    // matching RuinCommandCode member comes through unchanged.
                    case 2 when wire == WireType.Varint: code = (RuinCommandCode)r.ReadInt32(); break;
                    case 3 when wire == WireType.Varint: siteId = r.ReadUInt32(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new RuinCommand { CommandId = commandId, Code = code, SiteId = siteId };
        }

        /// <summary>
        /// RuinCommand has no constrained fields; this returns null for every input.
        /// </summary>
        public static ContractViolation? Validate(RuinCommand m)
        {
            return null;
        }

        /// <summary>
        /// Found and Lines are repeated: each element becomes its own field-4 or field-7 entry, in
        /// array order. Unlike the scalar Label, individual Lines entries are written even when
        /// empty, because only the array itself is null-checked.
        /// </summary>
        public static void Write(ProtoWriter w, RuinResult m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.SiteId != default) w.WriteUInt32(2, m.SiteId);
            if (!string.IsNullOrEmpty(m.Label)) w.WriteString(3, m.Label);
            // The lambda's overload resolution picks the Write for the element type, which
            // WriteMessage uses to fill the nested length-delimited body.
            if (m.Found != null) foreach (var v in m.Found) w.WriteMessage(4, v, (s, x) => Write(s, x));
            if (m.Cache) w.WriteBool(5, m.Cache);
            // Left is a double; it is read back under the Fixed64 wire type in ReadRuinResult. A
            // value equal to 0.0 (including -0.0, which compares equal) is not written.
            if (m.Left != default) w.WriteDouble(6, m.Left);
            if (m.Lines != null) foreach (var v in m.Lines) w.WriteString(7, v);
        }

        /// <summary>
        /// Repeated fields collect into lists created only when their first element arrives, then
        /// become arrays at the end, preserving the order in which elements appeared on the wire.
        /// </summary>
        public static RuinResult ReadRuinResult(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid commandId = default;
            uint siteId = 0;
            string label = "";
            bool cache = false;
            double left = 0;
            List<CargoLine>? found = null;
            List<string>? lines = null;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                    case 2 when wire == WireType.Varint: siteId = r.ReadUInt32(); break;
                    case 3 when wire == WireType.Len: label = r.ReadString(); break;
                    case 4 when wire == WireType.Len:
                        (found ??= []).Add(ReadCargoLine(r.ReadBytesSpan()));
                        break;
                    case 5 when wire == WireType.Varint: cache = r.ReadBool(); break;
                    case 6 when wire == WireType.Fixed64: left = r.ReadDouble(); break;
                    case 7 when wire == WireType.Len:
                        (lines ??= []).Add(r.ReadString());
                        break;
                    default: r.Skip(wire); break;
                }
            }
            // Absent repeated fields become empty arrays, never null: input with no field 4 or 7
            // gives Found = [] and Lines = [].
            return new RuinResult { CommandId = commandId, SiteId = siteId, Label = label, Found = found?.ToArray() ?? [], Cache = cache, Left = left, Lines = lines?.ToArray() ?? [] };
        }

        /// <summary>
        /// Array length limits are checked before any element: 9 Found entries return the Found
        /// violation even if every entry is valid. Lines is limited to 4 entries, but the strings
        /// inside it are not length-checked here.
        /// </summary>
        public static ContractViolation? Validate(RuinResult m)
        {
            if (m.Label?.Length > 64) return new ContractViolation("RuinResult", "Label", "max_length");
            if (m.Found?.Length > 8) return new ContractViolation("RuinResult", "Found", "max_length");
            if (m.Lines?.Length > 4) return new ContractViolation("RuinResult", "Lines", "max_length");
            // Each Found element goes through the CargoLine Validate overload; the first element
            // error is returned as-is, so its type and field names are the element's, not
            // RuinResult's.
            if (m.Found != null) foreach (var v in m.Found) { var e = Validate(v); if (e is not null) return e; }
            return null;
        }

        /// <summary>
        /// All four numeric fields are doubles written as Fixed64, each omitted when equal to 0.0;
        /// a NaN is not equal to 0.0 and is therefore written.
        /// </summary>
        public static void Write(ProtoWriter w, SampleLotInfo m)
        {
            if (!string.IsNullOrEmpty(m.Item)) w.WriteString(1, m.Item);
            if (m.Units != default) w.WriteDouble(2, m.Units);
            if (m.Kept != default) w.WriteDouble(3, m.Kept);
            if (m.Cold != default) w.WriteDouble(4, m.Cold);
            if (m.HoursToNextGrade != default) w.WriteDouble(5, m.HoursToNextGrade);
        }

        /// <summary>
        /// Doubles are accepted only under Fixed64; the same field numbers arriving as varints are
        /// skipped and the value stays 0.
        /// </summary>
        public static SampleLotInfo ReadSampleLotInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            string item = "";
            double units = 0;
            double kept = 0;
            double cold = 0;
            double hoursToNextGrade = 0;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len: item = r.ReadString(); break;
                    case 2 when wire == WireType.Fixed64: units = r.ReadDouble(); break;
                    case 3 when wire == WireType.Fixed64: kept = r.ReadDouble(); break;
                    case 4 when wire == WireType.Fixed64: cold = r.ReadDouble(); break;
                    case 5 when wire == WireType.Fixed64: hoursToNextGrade = r.ReadDouble(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new SampleLotInfo { Item = item, Units = units, Kept = kept, Cold = cold, HoursToNextGrade = hoursToNextGrade };
        }

        /// <summary>
        /// Only Item is limited (64 code units); the numeric fields have no range checks.
        /// </summary>
        public static ContractViolation? Validate(SampleLotInfo m)
        {
            if (m.Item?.Length > 64) return new ContractViolation("SampleLotInfo", "Item", "max_length");
            return null;
        }

        /// <summary>
        /// Source and Outcome are enums sent as int values, while StartTick and EndTick are longs
        /// sent with WriteInt64; each of them is omitted at its zero value.
        /// </summary>
        public static void Write(ProtoWriter w, SampleStatus m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Source != default) w.WriteInt32(2, (int)m.Source);
            if (m.ObjectId != default) w.WriteUInt32(3, m.ObjectId);
            if (m.Outcome != default) w.WriteInt32(4, (int)m.Outcome);
            if (m.StartTick != default) w.WriteInt64(5, m.StartTick);
            if (m.EndTick != default) w.WriteInt64(6, m.EndTick);
            if (!string.IsNullOrEmpty(m.Item)) w.WriteString(7, m.Item);
            if (!string.IsNullOrEmpty(m.Need)) w.WriteString(8, m.Need);
            if (m.NewSubject) w.WriteBool(9, m.NewSubject);
            if (m.Catalogued) w.WriteBool(10, m.Catalogued);
        }

        /// <summary>
        /// Enum fields come back through an unchecked cast from ReadInt32, so any integer value is
        /// accepted; ticks are read back with ReadInt64 to match the writer.
        /// </summary>
        public static SampleStatus ReadSampleStatus(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid commandId = default;
            SampleSourceCode source = default;
            uint objectId = 0;
            SampleOutcomeCode outcome = default;
            long startTick = 0;
            long endTick = 0;
            string item = "";
            string need = "";
            bool newSubject = false;
            bool catalogued = false;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                    case 2 when wire == WireType.Varint: source = (SampleSourceCode)r.ReadInt32(); break;
                    case 3 when wire == WireType.Varint: objectId = r.ReadUInt32(); break;
                    case 4 when wire == WireType.Varint: outcome = (SampleOutcomeCode)r.ReadInt32(); break;
                    case 5 when wire == WireType.Varint: startTick = r.ReadInt64(); break;
                    case 6 when wire == WireType.Varint: endTick = r.ReadInt64(); break;
                    case 7 when wire == WireType.Len: item = r.ReadString(); break;
                    case 8 when wire == WireType.Len: need = r.ReadString(); break;
                    case 9 when wire == WireType.Varint: newSubject = r.ReadBool(); break;
                    case 10 when wire == WireType.Varint: catalogued = r.ReadBool(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new SampleStatus { CommandId = commandId, Source = source, ObjectId = objectId, Outcome = outcome, StartTick = startTick, EndTick = endTick, Item = item, Need = need, NewSubject = newSubject, Catalogued = catalogued };
        }

        /// <summary>
        /// Item and Need are each limited to 64 code units; Item is checked first.
        /// </summary>
        public static ContractViolation? Validate(SampleStatus m)
        {
            if (m.Item?.Length > 64) return new ContractViolation("SampleStatus", "Item", "max_length");
            if (m.Need?.Length > 64) return new ContractViolation("SampleStatus", "Need", "max_length");
            return null;
        }

        /// <summary>
        /// A Slot of 0 is omitted and reads back as 0, the same value as a missing field.
        /// </summary>
        public static void Write(ProtoWriter w, SaveLayout m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Slot != default) w.WriteInt32(2, m.Slot);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
        }

        public static SaveLayout ReadSaveLayout(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid commandId = default;
            int slot = 0;
            string name = "";
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                    case 2 when wire == WireType.Varint: slot = r.ReadInt32(); break;
                    case 3 when wire == WireType.Len: name = r.ReadString(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new SaveLayout { CommandId = commandId, Slot = slot, Name = name };
        }

        /// <summary>
        /// Only Name is limited, to 64 code units; Slot may be any int.
        /// </summary>
        public static ContractViolation? Validate(SaveLayout m)
        {
            if (m.Name?.Length > 64) return new ContractViolation("SaveLayout", "Name", "max_length");
            return null;
        }

        /// <summary>
        /// Modules is repeated: each FittedModule is written as its own field-5 length-delimited
        /// entry through the FittedModule Write overload.
        /// </summary>
        public static void Write(ProtoWriter w, SavePlan m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(2, m.HullId);
            if (m.Plan != default) w.WriteInt32(3, m.Plan);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(4, m.Name);
            if (m.Modules != null) foreach (var v in m.Modules) w.WriteMessage(5, v, (s, x) => Write(s, x));
        }

        /// <summary>
        /// Modules accumulates in arrival order and ends up as an empty array when no field 5 is
        /// present.
        /// </summary>
        public static SavePlan ReadSavePlan(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid commandId = default;
            string hullId = "";
            int plan = 0;
            string name = "";
            List<FittedModule>? modules = null;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                    case 2 when wire == WireType.Len: hullId = r.ReadString(); break;
                    case 3 when wire == WireType.Varint: plan = r.ReadInt32(); break;
                    case 4 when wire == WireType.Len: name = r.ReadString(); break;
                    case 5 when wire == WireType.Len:
                        (modules ??= []).Add(ReadFittedModule(r.ReadBytesSpan()));
                        break;
                    default: r.Skip(wire); break;
                }
            }
            return new SavePlan { CommandId = commandId, HullId = hullId, Plan = plan, Name = name, Modules = modules?.ToArray() ?? [] };
        }

        /// <summary>
        /// The module count (at most 64) is checked before the modules themselves; then each module
        /// is validated in order and the first error is returned.
        /// </summary>
        public static ContractViolation? Validate(SavePlan m)
        {
            if (m.HullId?.Length > 64) return new ContractViolation("SavePlan", "HullId", "max_length");
            if (m.Name?.Length > 64) return new ContractViolation("SavePlan", "Name", "max_length");
            if (m.Modules?.Length > 64) return new ContractViolation("SavePlan", "Modules", "max_length");
            if (m.Modules != null) foreach (var v in m.Modules) { var e = Validate(v); if (e is not null) return e; }
            return null;
        }

        /// <summary>
        /// Fields 1 to 4 use the same numbers and encodings as fields 1 to 4 of ScanStatus.
        /// </summary>
        public static void Write(ProtoWriter w, ScanObject m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Kind != default) w.WriteInt32(2, (int)m.Kind);
            if (m.ObjectId != default) w.WriteUInt32(3, m.ObjectId);
            if (m.Deep) w.WriteBool(4, m.Deep);
        }

        /// <summary>
        /// Kind comes back through an unchecked cast, so unknown ScanKindCode values pass through.
        /// </summary>
        public static ScanObject ReadScanObject(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid commandId = default;
            ScanKindCode kind = default;
            uint objectId = 0;
            bool deep = false;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                    case 2 when wire == WireType.Varint: kind = (ScanKindCode)r.ReadInt32(); break;
                    case 3 when wire == WireType.Varint: objectId = r.ReadUInt32(); break;
                    case 4 when wire == WireType.Varint: deep = r.ReadBool(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new ScanObject { CommandId = commandId, Kind = kind, ObjectId = objectId, Deep = deep };
        }

        /// <summary>
        /// ScanObject has no constrained fields; this returns null for every input.
        /// </summary>
        public static ContractViolation? Validate(ScanObject m)
        {
            return null;
        }

        /// <summary>
        /// AgeSeconds is a uint written with WriteUInt32, while Depth is a signed int written with
        /// WriteInt32; each is omitted at 0.
        /// </summary>
        public static void Write(ProtoWriter w, ScanRecordInfo m)
        {
            if (m.Kind != default) w.WriteInt32(1, (int)m.Kind);
            if (m.SystemId != default) w.WriteUInt32(2, m.SystemId);
            if (m.ObjectId != default) w.WriteUInt32(3, m.ObjectId);
            if (m.Depth != default) w.WriteInt32(4, m.Depth);
            if (m.AgeSeconds != default) w.WriteUInt32(5, m.AgeSeconds);
            if (m.Remote) w.WriteBool(6, m.Remote);
            if (!string.IsNullOrEmpty(m.FirstChartedBy)) w.WriteString(7, m.FirstChartedBy);
        }

        /// <summary>
        /// Read methods match the writer's types field for field, for example AgeSeconds with
        /// ReadUInt32 and Depth with ReadInt32.
        /// </summary>
        public static ScanRecordInfo ReadScanRecordInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            ScanKindCode kind = default;
            uint systemId = 0;
            uint objectId = 0;
            int depth = 0;
            uint ageSeconds = 0;
            bool remote = false;
            string firstChartedBy = "";
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Varint: kind = (ScanKindCode)r.ReadInt32(); break;
                    case 2 when wire == WireType.Varint: systemId = r.ReadUInt32(); break;
                    case 3 when wire == WireType.Varint: objectId = r.ReadUInt32(); break;
                    case 4 when wire == WireType.Varint: depth = r.ReadInt32(); break;
                    case 5 when wire == WireType.Varint: ageSeconds = r.ReadUInt32(); break;
                    case 6 when wire == WireType.Varint: remote = r.ReadBool(); break;
                    case 7 when wire == WireType.Len: firstChartedBy = r.ReadString(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new ScanRecordInfo { Kind = kind, SystemId = systemId, ObjectId = objectId, Depth = depth, AgeSeconds = ageSeconds, Remote = remote, FirstChartedBy = firstChartedBy };
        }

        /// <summary>
        /// FirstChartedBy is limited to 32 code units, the same limit RosterEntry uses for Name.
        /// </summary>
        public static ContractViolation? Validate(ScanRecordInfo m)
        {
            if (m.FirstChartedBy?.Length > 32) return new ContractViolation("ScanRecordInfo", "FirstChartedBy", "max_length");
            return null;
        }

        /// <summary>
        /// The message consists only of repeated field 1; an empty or null Records array produces
        /// an empty body.
        /// </summary>
        public static void Write(ProtoWriter w, ScanRecords m)
        {
            if (m.Records != null) foreach (var v in m.Records) w.WriteMessage(1, v, (s, x) => Write(s, x));
        }

        /// <summary>
        /// Reading puts no cap on the number of records; the 4096 limit is applied only in
        /// Validate.
        /// </summary>
        public static ScanRecords ReadScanRecords(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            List<ScanRecordInfo>? records = null;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len:
                        (records ??= []).Add(ReadScanRecordInfo(r.ReadBytesSpan()));
                        break;
                    default: r.Skip(wire); break;
                }
            }
            return new ScanRecords { Records = records?.ToArray() ?? [] };
        }

        /// <summary>
        /// The count is checked first (4097 records fail on Records); after that each record's
        /// FirstChartedBy is checked, and the first failure found is returned.
        /// </summary>
        public static ContractViolation? Validate(ScanRecords m)
        {
            if (m.Records?.Length > 4096) return new ContractViolation("ScanRecords", "Records", "max_length");
            if (m.Records != null) foreach (var v in m.Records) { var e = Validate(v); if (e is not null) return e; }
            return null;
        }

        /// <summary>
        /// Adds Outcome and the two ticks after ScanObject's four fields, using the numbers 5 to 7.
        /// </summary>
        public static void Write(ProtoWriter w, ScanStatus m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Kind != default) w.WriteInt32(2, (int)m.Kind);
            if (m.ObjectId != default) w.WriteUInt32(3, m.ObjectId);
            if (m.Deep) w.WriteBool(4, m.Deep);
            if (m.Outcome != default) w.WriteInt32(5, (int)m.Outcome);
            if (m.StartTick != default) w.WriteInt64(6, m.StartTick);
            if (m.EndTick != default) w.WriteInt64(7, m.EndTick);
        }

        /// <summary>
        /// Field numbers 1 to 4 decode exactly as in ReadScanObject; ticks are read with ReadInt64.
        /// </summary>
        public static ScanStatus ReadScanStatus(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid commandId = default;
            ScanKindCode kind = default;
            uint objectId = 0;
            bool deep = false;
            ScanOutcomeCode outcome = default;
            long startTick = 0;
            long endTick = 0;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Len: commandId = r.ReadGuid(); break;
                    case 2 when wire == WireType.Varint: kind = (ScanKindCode)r.ReadInt32(); break;
                    case 3 when wire == WireType.Varint: objectId = r.ReadUInt32(); break;
                    case 4 when wire == WireType.Varint: deep = r.ReadBool(); break;
                    case 5 when wire == WireType.Varint: outcome = (ScanOutcomeCode)r.ReadInt32(); break;
                    case 6 when wire == WireType.Varint: startTick = r.ReadInt64(); break;
                    case 7 when wire == WireType.Varint: endTick = r.ReadInt64(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new ScanStatus { CommandId = commandId, Kind = kind, ObjectId = objectId, Deep = deep, Outcome = outcome, StartTick = startTick, EndTick = endTick };
        }

        /// <summary>
        /// ScanStatus has no constrained fields; this returns null for every input.
        /// </summary>
        public static ContractViolation? Validate(ScanStatus m)
        {
            return null;
        }

        /// <summary>
        /// With SystemId 0 nothing is written, so the encoded message is empty.
        /// </summary>
        public static void Write(ProtoWriter w, ScanSystem m)
        {
            if (m.SystemId != default) w.WriteUInt32(1, m.SystemId);
        }

        /// <summary>
        /// Empty input leaves systemId at 0, matching what Write produces for SystemId 0.
        /// </summary>
        public static ScanSystem ReadScanSystem(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint systemId = 0;
            while (r.TryReadTag(out int number, out WireType wire))
            {
                switch (number)
                {
                    case 1 when wire == WireType.Varint: systemId = r.ReadUInt32(); break;
                    default: r.Skip(wire); break;
                }
            }
            return new ScanSystem { SystemId = systemId };
        }

        /// <summary>
        /// ScanSystem has no constrained fields; this returns null for every input.
        /// </summary>
        public static ContractViolation? Validate(ScanSystem m)
        {
            return null;
        }

        /// <summary>
        /// Item and Slot are strings and are skipped when null or empty; Kind is an enum sent as
        /// its int value; Count is an int and Body a uint, each omitted at 0; ToHold and Aboard are
        /// written only when true.
        /// </summary>
        public static void Write(ProtoWriter w, ScienceCommand m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Kind != default) w.WriteInt32(2, (int)m.Kind);
            if (!string.IsNullOrEmpty(m.Item)) w.WriteString(3, m.Item);
            if (m.Count != default) w.WriteInt32(4, m.Count);
            if (!string.IsNullOrEmpty(m.Slot)) w.WriteString(5, m.Slot);
            if (m.ToHold) w.WriteBool(6, m.ToHold);
            if (m.Aboard) w.WriteBool(7, m.Aboard);
            if (m.Body != default) w.WriteUInt32(8, m.Body);
        }
    }
}
