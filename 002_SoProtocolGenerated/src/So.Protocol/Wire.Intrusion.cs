/*
 * Encodes, decodes and checks a set of message types in a protobuf-style tag/value format, with
 * one Write, Read and Validate overload per message where all three exist. Each Write method
 * writes only fields that differ from their default, and the matching Read method starts from
 * those same defaults, so an omitted field reads back unchanged. Read methods loop over tags from
 * a ProtoReader and accept a field only when both its number and its wire type match. Any other
 * tag is skipped. Validate methods enforce length caps on strings and arrays, recurse into nested
 * messages, and return the first ContractViolation found, or null when everything passes.
 */
namespace So.Protocol {
    using global::System;
    using global::System.Collections.Generic;

    public static partial class Wire {
        /// <summary>
        /// Writes each field only when it differs from its type's default (0, false, null or empty
        /// string), so an all-default claim produces no bytes; field numbers 1 to 11 and their
        /// encodings must stay in step with the cases in ReadInsuranceClaim.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.InsuranceClaim m) {
            if (m.FleetId != 0u) w.WriteUInt32(1, m.FleetId);
            if (!string.IsNullOrEmpty(m.ShipName)) w.WriteString(2, m.ShipName);
            if (m.Pvp != false) w.WriteBool(3, m.Pvp);
            if (m.Paid != false) w.WriteBool(4, m.Paid);
            if (m.Payout != 0L) w.WriteInt64(5, m.Payout);
            if (m.Captured != false) w.WriteBool(6, m.Captured);
            if (m.Replaced != false) w.WriteBool(7, m.Replaced);
            if (m.Queued != false) w.WriteBool(8, m.Queued);
            if (m.ReadyUnix != 0L) w.WriteInt64(9, m.ReadyUnix);
            // Because -0.0 compares equal to 0d it is omitted and reads back as +0.0, while NaN is
            // not equal to 0d and is therefore written.
            if (m.ShortUnits != 0d) w.WriteDouble(10, m.ShortUnits);
            if (!string.IsNullOrEmpty(m.Material)) w.WriteString(11, m.Material);
        }
        /// <summary>
        /// Each local starts at the value the writer omits, so an absent field decodes to that
        /// default; absent strings come back as "" rather than null, and a scalar field that
        /// appears twice keeps its last value because each tag simply overwrites the local.
        /// </summary>
        public static So.Contracts.InsuranceClaim ReadInsuranceClaim(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            uint fleetId = 0u;
            string shipName = "";
            bool pvp = false;
            bool paid = false;
            long payout = 0L;
            bool captured = false;
            bool replaced = false;
            bool queued = false;
            long readyUnix = 0L;
            double shortUnits = 0d;
            string material = "";
            // Loops until TryReadTag reports no further tag; a case fires only when the wire type
            // also matches, e.g. field 1 arriving as Len falls through to the default arm and
            // fleetId stays 0.
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Varint: fleetId = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Len: shipName = r.ReadString(); break;
                    case 3 when wt == WireType.Varint: pvp = r.ReadBool(); break;
                    case 4 when wt == WireType.Varint: paid = r.ReadBool(); break;
                    case 5 when wt == WireType.Varint: payout = r.ReadInt64(); break;
                    case 6 when wt == WireType.Varint: captured = r.ReadBool(); break;
                    case 7 when wt == WireType.Varint: replaced = r.ReadBool(); break;
                    case 8 when wt == WireType.Varint: queued = r.ReadBool(); break;
                    case 9 when wt == WireType.Varint: readyUnix = r.ReadInt64(); break;
                    // The double is read only as Fixed64, the same wire type the other readers in
                    // this class expect for every WriteDouble field.
                    case 10 when wt == WireType.Fixed64: shortUnits = r.ReadDouble(); break;
                    case 11 when wt == WireType.Len: material = r.ReadString(); break;
                    // Unknown field numbers, and known numbers with an unexpected wire type, are
                    // consumed by Skip so that parsing continues with the next tag instead of
                    // stopping.
                    default: r.Skip(wt); break;
                }
            }
            return new So.Contracts.InsuranceClaim {
                FleetId = fleetId,
                ShipName = shipName,
                Pvp = pvp,
                Paid = paid,
                Payout = payout,
                Captured = captured,
                Replaced = replaced,
                Queued = queued,
                ReadyUnix = readyUnix,
                ShortUnits = shortUnits,
                Material = material,
            };
        }
        /// <summary>
        /// Checks only the two string caps, in declaration order, and returns as soon as one fails;
        /// a 33-character ShipName yields ("InsuranceClaim", "ShipName", "max_length") without
        /// Material being checked. Null strings pass, and Length counts UTF-16 code units.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.InsuranceClaim m) {
            { string __s = m.ShipName; if (__s is not null && __s.Length > 32) return new ContractViolation("InsuranceClaim", "ShipName", "max_length"); }
            { string __s = m.Material; if (__s is not null && __s.Length > 8) return new ContractViolation("InsuranceClaim", "Material", "max_length"); }
            // Null signals that every constraint held.
            return null;
        }
        /// <summary>
        /// Order is written as an int32 whenever it is nonzero, so negative values are encoded too;
        /// only 0 is treated as absent.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.IntroHail m) {
            if (m.Open != false) w.WriteBool(1, m.Open);
            if (!string.IsNullOrEmpty(m.Scenario)) w.WriteString(2, m.Scenario);
            if (m.Order != 0) w.WriteInt32(3, m.Order);
        }
        /// <summary>
        /// Same pattern as the other readers: defaults first, then one overwrite per matching tag,
        /// with mismatched tags skipped.
        /// </summary>
        public static So.Contracts.IntroHail ReadIntroHail(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            bool open = false;
            string scenario = "";
            int order = 0;
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Varint: open = r.ReadBool(); break;
                    case 2 when wt == WireType.Len: scenario = r.ReadString(); break;
                    case 3 when wt == WireType.Varint: order = r.ReadInt32(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new So.Contracts.IntroHail {
                Open = open,
                Scenario = scenario,
                Order = order,
            };
        }
        /// <summary>
        /// Scenario is the only constrained field; 25 or more characters fail with "max_length",
        /// and null passes.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.IntroHail m) {
            { string __s = m.Scenario; if (__s is not null && __s.Length > 24) return new ContractViolation("IntroHail", "Scenario", "max_length"); }
            return null;
        }
        /// <summary>
        /// Guid.Empty counts as absent; a non-empty CommandId is written with WriteGuid, and the
        /// reader expects that field as Len.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.IntroHailAnswer m) {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Accept != false) w.WriteBool(2, m.Accept);
        }
        public static So.Contracts.IntroHailAnswer ReadIntroHailAnswer(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            // default(Guid) equals Guid.Empty, so a missing CommandId and an explicitly empty one
            // decode the same way.
            System.Guid commandId = default(System.Guid);
            bool accept = false;
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                    case 2 when wt == WireType.Varint: accept = r.ReadBool(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new So.Contracts.IntroHailAnswer {
                CommandId = commandId,
                Accept = accept,
            };
        }
        /// <summary>
        /// This message has no length-limited fields, so validation always succeeds.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.IntroHailAnswer m) {
            return null;
        }
        /// <summary>
        /// Four int32 counters, a flag and a double are each omitted at zero or false; a Standing
        /// of exactly 0.0 therefore never appears on the wire.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.IntroNotice m) {
            if (m.Step != 0) w.WriteInt32(1, m.Step);
            if (m.Steps != 0) w.WriteInt32(2, m.Steps);
            if (m.Finished != false) w.WriteBool(3, m.Finished);
            if (m.Standing != 0d) w.WriteDouble(4, m.Standing);
            if (m.Done != 0) w.WriteInt32(5, m.Done);
            if (m.Lessons != 0) w.WriteInt32(6, m.Lessons);
        }
        public static So.Contracts.IntroNotice ReadIntroNotice(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            int step = 0;
            int steps = 0;
            bool finished = false;
            double standing = 0d;
            int done = 0;
            int lessons = 0;
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Varint: step = r.ReadInt32(); break;
                    case 2 when wt == WireType.Varint: steps = r.ReadInt32(); break;
                    case 3 when wt == WireType.Varint: finished = r.ReadBool(); break;
                    case 4 when wt == WireType.Fixed64: standing = r.ReadDouble(); break;
                    case 5 when wt == WireType.Varint: done = r.ReadInt32(); break;
                    case 6 when wt == WireType.Varint: lessons = r.ReadInt32(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new So.Contracts.IntroNotice {
                Step = step,
                Steps = steps,
                Finished = finished,
                Standing = standing,
                Done = done,
                Lessons = lessons,
            };
        }
        /// <summary>
        /// No field of this notice carries a constraint, so the result is always null.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.IntroNotice m) {
            return null;
        }
        /// <summary>
        /// Enum fields are written as their int value and skipped when equal to default, i.e. the
        /// member whose value is 0; Module and Power strings have field numbers 7 and 9, which must
        /// match the reader.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.IntrudeCommand m) {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.ShipId != 0u) w.WriteUInt32(2, m.ShipId);
            if (m.Kind != default) w.WriteInt32(3, (int)m.Kind);
            if (m.System != default) w.WriteInt32(4, (int)m.System);
            if (m.Body != 0u) w.WriteUInt32(5, m.Body);
            if (m.Site != 0u) w.WriteUInt32(6, m.Site);
            if (!string.IsNullOrEmpty(m.Module)) w.WriteString(7, m.Module);
            if (m.Chip != 0) w.WriteInt32(8, m.Chip);
            if (!string.IsNullOrEmpty(m.Power)) w.WriteString(9, m.Power);
        }
        /// <summary>
        /// Decodes the command field by field; ShipId, Body and Site use ReadUInt32, matching the
        /// WriteUInt32 calls in the writer.
        /// </summary>
        public static So.Contracts.IntrudeCommand ReadIntrudeCommand(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            System.Guid commandId = default(System.Guid);
            uint shipId = 0u;
            So.Contracts.HackKindCode kind = default(So.Contracts.HackKindCode);
            So.Contracts.HackSystemCode system = default(So.Contracts.HackSystemCode);
            uint body = 0u;
            uint site = 0u;
            string module = "";
            int chip = 0;
            string power = "";
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                    case 2 when wt == WireType.Varint: shipId = r.ReadUInt32(); break;
                    // The int is narrowed through byte before conversion to the enum, which keeps
                    // only its low eight bits: a wire value of 260 becomes 4, while 0 to 255 pass
                    // through unchanged.
                    case 3 when wt == WireType.Varint: kind = (So.Contracts.HackKindCode)(byte)r.ReadInt32(); break;
                    case 4 when wt == WireType.Varint: system = (So.Contracts.HackSystemCode)(byte)r.ReadInt32(); break;
                    case 5 when wt == WireType.Varint: body = r.ReadUInt32(); break;
                    case 6 when wt == WireType.Varint: site = r.ReadUInt32(); break;
                    case 7 when wt == WireType.Len: module = r.ReadString(); break;
                    case 8 when wt == WireType.Varint: chip = r.ReadInt32(); break;
                    case 9 when wt == WireType.Len: power = r.ReadString(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new So.Contracts.IntrudeCommand {
                CommandId = commandId,
                ShipId = shipId,
                Kind = kind,
                System = system,
                Body = body,
                Site = site,
                Module = module,
                Chip = chip,
                Power = power,
            };
        }
        /// <summary>
        /// Module is checked before Power, each capped at 64 characters; only the first failing
        /// field is reported.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.IntrudeCommand m) {
            { string __s = m.Module; if (__s is not null && __s.Length > 64) return new ContractViolation("IntrudeCommand", "Module", "max_length"); }
            { string __s = m.Power; if (__s is not null && __s.Length > 64) return new ContractViolation("IntrudeCommand", "Power", "max_length"); }
            return null;
        }
        /// <summary>
        /// Coordinates X and Y go out as doubles and System as an int; each is left out when it
        /// equals zero or its default.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.IntrusionNotice m) {
            if (m.DisruptedUntilTick != 0L) w.WriteInt64(1, m.DisruptedUntilTick);
            if (m.Identified != false) w.WriteBool(2, m.Identified);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
            if (m.X != 0d) w.WriteDouble(4, m.X);
            if (m.Y != 0d) w.WriteDouble(5, m.Y);
            if (m.System != default) w.WriteInt32(6, (int)m.System);
            if (m.Failed != false) w.WriteBool(7, m.Failed);
        }
        public static So.Contracts.IntrusionNotice ReadIntrusionNotice(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            long disruptedUntilTick = 0L;
            bool identified = false;
            string name = "";
            double x = 0d;
            double y = 0d;
            So.Contracts.HackSystemCode system = default(So.Contracts.HackSystemCode);
            bool failed = false;
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Varint: disruptedUntilTick = r.ReadInt64(); break;
                    case 2 when wt == WireType.Varint: identified = r.ReadBool(); break;
                    case 3 when wt == WireType.Len: name = r.ReadString(); break;
                    case 4 when wt == WireType.Fixed64: x = r.ReadDouble(); break;
                    case 5 when wt == WireType.Fixed64: y = r.ReadDouble(); break;
                    // The same low-eight-bit narrowing applies here as in ReadIntrudeCommand, so
                    // System decodes identically in both messages.
                    case 6 when wt == WireType.Varint: system = (So.Contracts.HackSystemCode)(byte)r.ReadInt32(); break;
                    case 7 when wt == WireType.Varint: failed = r.ReadBool(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new So.Contracts.IntrusionNotice {
                DisruptedUntilTick = disruptedUntilTick,
                Identified = identified,
                Name = name,
                X = x,
                Y = y,
                System = system,
                Failed = failed,
            };
        }
        /// <summary>
        /// Name is capped at 64 characters; a null Name passes.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.IntrusionNotice m) {
            { string __s = m.Name; if (__s is not null && __s.Length > 64) return new ContractViolation("IntrusionNotice", "Name", "max_length"); }
            return null;
        }
        /// <summary>
        /// Mixes scalars, a nested message and a repeated string field; the field order on the wire
        /// follows the statement order below, with Kind written last as field 9.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.IntrusionResult m) {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
            if (m.Outcome != default) w.WriteInt32(2, (int)m.Outcome);
            if (m.ShipId != 0u) w.WriteUInt32(3, m.ShipId);
            if (m.DisruptedUntilTick != 0L) w.WriteInt64(4, m.DisruptedUntilTick);
            // The nested report is written as a length-delimited field 5; the static lambda passes
            // each value to the Write overload that matches its type.
            if (m.Report is not null) w.WriteMessage(5, m.Report, static (s, x) => Write(s, x));
            if (m.System != default) w.WriteInt32(6, (int)m.System);
            if (m.Chance != 0d) w.WriteDouble(7, m.Chance);
            // Writes one field-8 entry per element with no empty-string check, so an empty string
            // still adds an entry; the reader appends one string per field-8 tag.
            if (m.Lines is not null) foreach (var __element in m.Lines) {
                w.WriteString(8, __element);
            }
            if (m.Kind != default) w.WriteInt32(9, (int)m.Kind);
        }
        /// <summary>
        /// Builds the repeated Lines field in a list and converts it to an array at the end; a
        /// nested Report is decoded from the sub-span returned by ReadBytesSpan.
        /// </summary>
        public static So.Contracts.IntrusionResult ReadIntrusionResult(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            System.Guid commandId = default(System.Guid);
            So.Contracts.IntrusionOutcomeCode outcome = default(So.Contracts.IntrusionOutcomeCode);
            uint shipId = 0u;
            long disruptedUntilTick = 0L;
            So.Contracts.ShipScanReport report = default(So.Contracts.ShipScanReport);
            So.Contracts.HackSystemCode system = default(So.Contracts.HackSystemCode);
            double chance = 0d;
            List<string> lines = new List<string>();
            So.Contracts.HackKindCode kind = default(So.Contracts.HackKindCode);
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                    // Outcome is converted straight from the int without the byte narrowing used
                    // for System and Kind, so its full 32-bit value is kept.
                    case 2 when wt == WireType.Varint: outcome = (So.Contracts.IntrusionOutcomeCode)r.ReadInt32(); break;
                    case 3 when wt == WireType.Varint: shipId = r.ReadUInt32(); break;
                    case 4 when wt == WireType.Varint: disruptedUntilTick = r.ReadInt64(); break;
                    // If field 5 appears twice, the second report replaces the first; no merging
                    // of the two is done.
                    case 5 when wt == WireType.Len: report = ReadShipScanReport(r.ReadBytesSpan()); break;
                    case 6 when wt == WireType.Varint: system = (So.Contracts.HackSystemCode)(byte)r.ReadInt32(); break;
                    case 7 when wt == WireType.Fixed64: chance = r.ReadDouble(); break;
                    // Each field-8 tag appends in wire order, so the array keeps the sender's
                    // order and length.
                    case 8 when wt == WireType.Len: lines.Add(r.ReadString()); break;
                    case 9 when wt == WireType.Varint: kind = (So.Contracts.HackKindCode)(byte)r.ReadInt32(); break;
                    default: r.Skip(wt); break;
                }
            }
            // Lines is always a non-null array, empty when no field-8 tag was seen; Report stays
            // null when field 5 was absent.
            return new So.Contracts.IntrusionResult {
                CommandId = commandId,
                Outcome = outcome,
                ShipId = shipId,
                DisruptedUntilTick = disruptedUntilTick,
                Report = report,
                System = system,
                Chance = chance,
                Lines = lines.ToArray(),
                Kind = kind,
            };
        }
        /// <summary>
        /// Caps Lines at 24 entries before looking at Report, whose check is delegated to the
        /// ShipScanReport overload and whose violation is returned unchanged; the length of each
        /// individual line is not checked here.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.IntrusionResult m) {
            { string[] __arr = m.Lines; if (__arr is not null && __arr.Length > 24) return new ContractViolation("IntrusionResult", "Lines", "max_length"); }
            if (m.Report is not null) {
                var __cv = Validate(m.Report);
                if (__cv is not null) return __cv;
            }
            return null;
        }
        /// <summary>
        /// Item and Label are strings and Quantity is a double; a Quantity of zero is omitted and
        /// reads back as 0.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.ItemStack m) {
            if (!string.IsNullOrEmpty(m.Item)) w.WriteString(1, m.Item);
            if (m.Quantity != 0d) w.WriteDouble(2, m.Quantity);
            if (!string.IsNullOrEmpty(m.Label)) w.WriteString(3, m.Label);
        }
        public static So.Contracts.ItemStack ReadItemStack(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            string item = "";
            double quantity = 0d;
            string label = "";
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Len: item = r.ReadString(); break;
                    case 2 when wt == WireType.Fixed64: quantity = r.ReadDouble(); break;
                    case 3 when wt == WireType.Len: label = r.ReadString(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new So.Contracts.ItemStack {
                Item = item,
                Quantity = quantity,
                Label = label,
            };
        }
        /// <summary>
        /// Item is checked before Label, both with a 64-character cap.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.ItemStack m) {
            { string __s = m.Item; if (__s is not null && __s.Length > 64) return new ContractViolation("ItemStack", "Item", "max_length"); }
            { string __s = m.Label; if (__s is not null && __s.Length > 64) return new ContractViolation("ItemStack", "Label", "max_length"); }
            return null;
        }
        /// <summary>
        /// Offers (field 3) and Mercenaries (field 11) are repeated nested messages, one
        /// length-delimited entry per array element, written through the matching Write overloads;
        /// the remaining scalars are omitted at zero or false.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.JobBoard m) {
            if (m.SystemId != 0u) w.WriteUInt32(1, m.SystemId);
            if (m.BodyId != 0u) w.WriteUInt32(2, m.BodyId);
            if (m.Offers is not null) foreach (var __element in m.Offers) {
                w.WriteMessage(3, __element, static (s, x) => Write(s, x));
            }
            if (m.MaxActive != 0) w.WriteInt32(4, m.MaxActive);
            if (m.Exhausted != false) w.WriteBool(5, m.Exhausted);
            if (m.TryInsteadSystem != 0u) w.WriteUInt32(6, m.TryInsteadSystem);
            if (m.TryInsteadBody != 0u) w.WriteUInt32(7, m.TryInsteadBody);
            if (m.TryInsteadClass != 0) w.WriteInt32(8, m.TryInsteadClass);
            if (m.RollEndsUnixSeconds != 0L) w.WriteInt64(9, m.RollEndsUnixSeconds);
            if (m.Remote != false) w.WriteBool(10, m.Remote);
            if (m.Mercenaries is not null) foreach (var __element in m.Mercenaries) {
                w.WriteMessage(11, __element, static (s, x) => Write(s, x));
            }
        }
        /// <summary>
        /// Each nested entry is decoded from its own sub-span by ReadJobInfo or
        /// ReadMercenaryOfferInfo and appended in wire order, so entries of the two repeated fields
        /// may arrive interleaved without mixing up.
        /// </summary>
        public static So.Contracts.JobBoard ReadJobBoard(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            uint systemId = 0u;
            uint bodyId = 0u;
            List<So.Contracts.JobInfo> offers = new List<So.Contracts.JobInfo>();
            int maxActive = 0;
            bool exhausted = false;
            uint tryInsteadSystem = 0u;
            uint tryInsteadBody = 0u;
            int tryInsteadClass = 0;
            long rollEndsUnixSeconds = 0L;
            bool remote = false;
            List<So.Contracts.MercenaryOfferInfo> mercenaries = new List<So.Contracts.MercenaryOfferInfo>();
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Varint: bodyId = r.ReadUInt32(); break;
                    case 3 when wt == WireType.Len: offers.Add(ReadJobInfo(r.ReadBytesSpan())); break;
                    case 4 when wt == WireType.Varint: maxActive = r.ReadInt32(); break;
                    case 5 when wt == WireType.Varint: exhausted = r.ReadBool(); break;
                    case 6 when wt == WireType.Varint: tryInsteadSystem = r.ReadUInt32(); break;
                    case 7 when wt == WireType.Varint: tryInsteadBody = r.ReadUInt32(); break;
                    case 8 when wt == WireType.Varint: tryInsteadClass = r.ReadInt32(); break;
                    case 9 when wt == WireType.Varint: rollEndsUnixSeconds = r.ReadInt64(); break;
                    case 10 when wt == WireType.Varint: remote = r.ReadBool(); break;
                    case 11 when wt == WireType.Len: mercenaries.Add(ReadMercenaryOfferInfo(r.ReadBytesSpan())); break;
                    default: r.Skip(wt); break;
                }
            }
            // Both arrays are non-null on return, even when the message held no entries for them.
            return new So.Contracts.JobBoard {
                SystemId = systemId,
                BodyId = bodyId,
                Offers = offers.ToArray(),
                MaxActive = maxActive,
                Exhausted = exhausted,
                TryInsteadSystem = tryInsteadSystem,
                TryInsteadBody = tryInsteadBody,
                TryInsteadClass = tryInsteadClass,
                RollEndsUnixSeconds = rollEndsUnixSeconds,
                Remote = remote,
                Mercenaries = mercenaries.ToArray(),
            };
        }
        /// <summary>
        /// Both array counts are checked before any element: 33 offers fail on Offers without
        /// inspecting a single JobInfo. Then each offer is validated, followed by each mercenary,
        /// and the first violation found anywhere is returned. Null arrays skip both the count
        /// check and the element checks.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.JobBoard m) {
            { So.Contracts.JobInfo[] __arr = m.Offers; if (__arr is not null && __arr.Length > 32) return new ContractViolation("JobBoard", "Offers", "max_length"); }
            { So.Contracts.MercenaryOfferInfo[] __arr = m.Mercenaries; if (__arr is not null && __arr.Length > 8) return new ContractViolation("JobBoard", "Mercenaries", "max_length"); }
            if (m.Offers is not null) foreach (var __e in m.Offers) {
                var __cv = Validate(__e);
                if (__cv is not null) return __cv;
            }
            if (m.Mercenaries is not null) foreach (var __e in m.Mercenaries) {
                var __cv = Validate(__e);
                if (__cv is not null) return __cv;
            }
            return null;
        }
        /// <summary>
        /// CommandId is the only field, so a query with Guid.Empty encodes as an empty message.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.JobBoardQuery m) {
            if (m.CommandId != System.Guid.Empty) w.WriteGuid(1, m.CommandId);
        }
        /// <summary>
        /// An empty buffer yields a query whose CommandId is Guid.Empty.
        /// </summary>
        public static So.Contracts.JobBoardQuery ReadJobBoardQuery(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            System.Guid commandId = default(System.Guid);
            while (r.TryReadTag(out int fn, out WireType wt)) {
                switch (fn) {
                    case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new So.Contracts.JobBoardQuery {
                CommandId = commandId,
            };
        }
        /// <summary>
        /// The query has no constraints, so the result is always null.
        /// </summary>
        public static ContractViolation Validate(So.Contracts.JobBoardQuery m) {
            return null;
        }
        /// <summary>
        /// Writes 43 fields numbered 1 to 43 in order, each omitted when it equals its default; a
        /// decoder must use the same numbers, with doubles as Fixed64, strings and the nested Text
        /// as Len, and the ints, bools and enums as Varint, as in the readers in this class.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.JobInfo m) {
            if (!string.IsNullOrEmpty(m.Id)) w.WriteString(1, m.Id);
            if (m.Kind != default) w.WriteInt32(2, (int)m.Kind);
            if (m.IssuerSystem != 0u) w.WriteUInt32(3, m.IssuerSystem);
            if (m.IssuerBody != 0u) w.WriteUInt32(4, m.IssuerBody);
            if (m.TargetSystem != 0u) w.WriteUInt32(5, m.TargetSystem);
            if (m.TargetBody != 0u) w.WriteUInt32(6, m.TargetBody);
            if (!string.IsNullOrEmpty(m.Item)) w.WriteString(7, m.Item);
            if (m.Quantity != 0d) w.WriteDouble(8, m.Quantity);
            if (m.Progress != 0d) w.WriteDouble(9, m.Progress);
            if (m.Reward != 0L) w.WriteInt64(10, m.Reward);
            if (m.Deposit != 0L) w.WriteInt64(11, m.Deposit);
            if (m.UntilUnixSeconds != 0L) w.WriteInt64(12, m.UntilUnixSeconds);
            if (m.DeadlineMinutes != 0d) w.WriteDouble(13, m.DeadlineMinutes);
            if (m.Tier != 0) w.WriteInt32(14, m.Tier);
            if (m.Danger != 0d) w.WriteDouble(15, m.Danger);
            // Kind, Status and ContractKind are enums written as their int value; each is left out
            // when it holds its zero-valued member.
            if (m.Status != default) w.WriteInt32(16, (int)m.Status);
            if (!string.IsNullOrEmpty(m.TargetName)) w.WriteString(17, m.TargetName);
            if (!string.IsNullOrEmpty(m.Faction)) w.WriteString(18, m.Faction);
            if (m.SiteX != 0d) w.WriteDouble(19, m.SiteX);
            if (m.SiteY != 0d) w.WriteDouble(20, m.SiteY);
            if (m.Grade != 0) w.WriteInt32(21, m.Grade);
            if (m.PartySize != 0) w.WriteInt32(22, m.PartySize);
            if (m.CargoTonnes != 0d) w.WriteDouble(23, m.CargoTonnes);
            if (m.Cabins != 0) w.WriteInt32(24, m.Cabins);
            if (m.DataUnits != 0) w.WriteInt32(25, m.DataUnits);
            if (m.MaxTierForYou != 0) w.WriteInt32(26, m.MaxTierForYou);
            if (m.Shared != false) w.WriteBool(27, m.Shared);
            if (!string.IsNullOrEmpty(m.Holder)) w.WriteString(28, m.Holder);
            if (m.Stage != 0) w.WriteInt32(29, m.Stage);
            if (m.Replacements != 0) w.WriteInt32(30, m.Replacements);
            // Text is the only nested message in JobInfo; it is written as a length-delimited
            // field 31 through its own Write overload, and skipped entirely when null.
            if (m.Text is not null) w.WriteMessage(31, m.Text, static (s, x) => Write(s, x));
            if (m.LanguageLocked != false) w.WriteBool(32, m.LanguageLocked);
            if (!string.IsNullOrEmpty(m.LockReason)) w.WriteString(33, m.LockReason);
            if (m.Reading != 0d) w.WriteDouble(34, m.Reading);
            if (m.Ready != false) w.WriteBool(35, m.Ready);
            if (m.ReadyAtSystem != 0u) w.WriteUInt32(36, m.ReadyAtSystem);
            if (m.ReadyAtBody != 0u) w.WriteUInt32(37, m.ReadyAtBody);
            if (!string.IsNullOrEmpty(m.Poster)) w.WriteString(38, m.Poster);
            if (m.ContractKind != default) w.WriteInt32(39, (int)m.ContractKind);
            if (m.OpenCargo != false) w.WriteBool(40, m.OpenCargo);
            if (m.HaulFee != 0L) w.WriteInt64(41, m.HaulFee);
            if (m.BidPremium != 0d) w.WriteDouble(42, m.BidPremium);
            if (m.PlannerMinutes != 0d) w.WriteDouble(43, m.PlannerMinutes);
        }
    }
}
