/*
 * Converts game messages to and from protobuf bytes and checks per-message size limits, one Write,
 * one Read and one Validate method per message type. Write methods emit only non-default values,
 * and Read methods start every field at its default, so omitted fields read back as zero, false,
 * an empty string or an empty array. Nested messages pass through the same class: a parent's Write
 * calls the child's Write inside WriteMessage, and a parent's Read hands the child's
 * length-delimited bytes to the child's Read. Read never calls Validate, so callers must validate
 * decoded messages themselves.
 */
#pragma warning disable CS0169, CS0414
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using So.Contracts;

namespace So.Protocol;

/// <summary>
/// Proto (de)serializers for the wire messages plus a <c>Validate(m)</c> per message.
/// </summary>
public static partial class Wire
{
        /// <summary>
        /// Returns the first limit broken, checking BodyName before Item, or null if both fit. A
        /// null string passes, because the property pattern fails on null. Length counts UTF-16
        /// chars, so a 64-char name passes and a 65-char name fails.
        /// </summary>
        public static ContractViolation? Validate(ColonyReport m)
        {
            if (m.BodyName is { Length: > 64 }) return new ContractViolation(nameof(ColonyReport), nameof(ColonyReport.BodyName), "max_length");
            if (m.Item is { Length: > 64 }) return new ContractViolation(nameof(ColonyReport), nameof(ColonyReport.Item), "max_length");
            return null;
        }
        /// <summary>
        /// Each colony is written as its own field-1 entry, so the count on the wire is the array
        /// length. A null array and an empty array both write nothing, and both read back as an
        /// empty array.
        /// </summary>
        public static void Write(ProtoWriter w, ColonyView m)
        {
            // The static lambda captures nothing, and it sends each element back to the ColonyInfo
            // overload of Write.
            if (m.Colonies is not null) foreach (var x in m.Colonies) { w.WriteMessage<ColonyInfo>(1, x, static (s, x) => Write(s, x)); }
            // All is written only when true, because a missing field reads back as false anyway.
            if (m.All) w.WriteBool(2, m.All);
        }
        /// <summary>
        /// Each field-1 entry adds one colony, in wire order. If All appears more than once, the
        /// last value read wins.
        /// </summary>
        public static ColonyView ReadColonyView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            // The list starts empty, not null, so Colonies is always a non-null array after a
            // read, even with no entries.
            var f_colonies = new List<ColonyInfo>();
            bool f_all = false;
            // The loop runs until TryReadTag reports no more tags. Each case consumes its own
            // payload so that the next tag lines up.
            while (r.TryReadTag(out int fn, out WireType wt))
            {
                switch (fn)
                {
                    // A nested colony is decoded from a span over its length-delimited bytes.
                    // Nesting deep enough would recurse through the matching Read methods.
                    case 1 when wt == WireType.Len: f_colonies.Add(ReadColonyInfo(r.ReadBytesSpan())); break;
                    case 2 when wt == WireType.Varint: f_all = r.ReadBool(); break;
                    // Unknown field numbers are skipped. So is a known number with the wrong wire
                    // type, which leaves that field at its default instead of failing.
                    default: r.Skip(wt); break;
                }
            }
            return new ColonyView{ Colonies = f_colonies.ToArray(), All = f_all };
        }
        /// <summary>
        /// The array length is checked before any element is, so a 65-entry array reports Colonies
        /// even when an element is also invalid. After that, the first failing ColonyInfo decides
        /// the result.
        /// </summary>
        public static ContractViolation? Validate(ColonyView m)
        {
            if (m.Colonies is { Length: > 64 }) return new ContractViolation(nameof(ColonyView), nameof(ColonyView.Colonies), "max_length");
            // Each element goes through the ColonyInfo overload of Validate, and the first
            // non-null result is returned at once.
            if (m.Colonies is not null) foreach (var x in m.Colonies) { var v = Validate(x); if (v is not null) return v; }
            return null;
        }
        /// <summary>
        /// Every field is written only when it differs from zero, false or empty. For example, a
        /// status with only Held = true and Latches = 3 emits just fields 6 and 17, and reading it
        /// back gives defaults for the other 26.
        /// </summary>
        public static void Write(ProtoWriter w, CombatStatus m)
        {
            // The tick fields are 64-bit varints. The reader expects WireType.Varint for these
            // numbers, so the writer and reader must keep the same numbers and types.
            if (m.EmpUntilTick != 0) w.WriteInt64(1, m.EmpUntilTick);
            if (m.EmpImmuneUntilTick != 0) w.WriteInt64(2, m.EmpImmuneUntilTick);
            // The enum goes out as its int value, so the enum member that equals zero is never
            // sent and reads back as the default.
            if (m.Bias != 0) w.WriteInt32(3, (int)m.Bias);
            // With doubles, -0.0 equals 0 and is skipped, so it reads back as +0.0. NaN is not
            // equal to 0, so NaN is written and read back as NaN.
            if (m.DampedTopSpeed != 0) w.WriteDouble(4, m.DampedTopSpeed);
            if (m.DampedThrust != 0) w.WriteDouble(5, m.DampedThrust);
            if (m.Held) w.WriteBool(6, m.Held);
            if (m.TackleTarget != 0) w.WriteUInt32(7, m.TackleTarget);
            if (m.FieldOnUntilTick != 0) w.WriteInt64(8, m.FieldOnUntilTick);
            if (m.FieldReadyTick != 0) w.WriteInt64(9, m.FieldReadyTick);
            if (m.ScreenUpUntilTick != 0) w.WriteInt64(10, m.ScreenUpUntilTick);
            if (m.ScreenLeft != 0) w.WriteDouble(11, m.ScreenLeft);
            if (m.ScreenReadyTick != 0) w.WriteInt64(12, m.ScreenReadyTick);
            if (m.FormationBonus != 0) w.WriteDouble(13, m.FormationBonus);
            if (m.BlindedUntilTick != 0) w.WriteInt64(14, m.BlindedUntilTick);
            if (m.BlindSight != 0) w.WriteDouble(15, m.BlindSight);
            if (m.CorrodedUntilTick != 0) w.WriteInt64(16, m.CorrodedUntilTick);
            if (m.Latches != 0) w.WriteInt32(17, m.Latches);
            if (m.BurningUntilTick != 0) w.WriteInt64(18, m.BurningUntilTick);
            if (m.BankStored != 0) w.WriteDouble(19, m.BankStored);
            if (m.BankMax != 0) w.WriteDouble(20, m.BankMax);
            if (m.VanePu != 0) w.WriteDouble(21, m.VanePu);
            if (m.HackedUntilTick != 0) w.WriteInt64(22, m.HackedUntilTick);
            if (m.HackedSystem != 0) w.WriteInt32(23, (int)m.HackedSystem);
            if (m.SlippedUntilTick != 0) w.WriteInt64(24, m.SlippedUntilTick);
            if (m.ColoursUntilTick != 0) w.WriteInt64(25, m.ColoursUntilTick);
            // Both null and empty strings are skipped, and the reader starts this field at "", so
            // a null here reads back as an empty string.
            if (!string.IsNullOrEmpty(m.ColoursPower)) w.WriteString(26, m.ColoursPower);
            if (m.ForgedBody != 0) w.WriteUInt32(27, m.ForgedBody);
            if (m.ForgedUntilTick != 0) w.WriteInt64(28, m.ForgedUntilTick);
        }
        /// <summary>
        /// Decodes all 28 fields in one pass. Each local keeps its default until its tag is seen,
        /// and a repeated scalar tag overwrites the value read before it.
        /// </summary>
        public static CombatStatus ReadCombatStatus(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            long f_empuntiltick = 0;
            long f_empimmuneuntiltick = 0;
            PowerBiasCode f_bias = default;
            double f_dampedtopspeed = 0;
            double f_damped_thrust = 0;
            bool f_held = false;
            uint f_tacklekick_target = 0;
            long f_fielduntiltick = 0;
            long f_fieldready = 0;
            long f_screenuntiltick = 0;
            double f_screenleft = 0;
            long f_screenready = 0;
            double f_formation_bonus = 0;
            long f_blinduntiltick = 0;
            double f_blindsight = 0;
            long f_corroduntiltick = 0;
            int f_latches = 0;
            long f_burninguntiltick = 0;
            double f_bank_stored = 0;
            double f_bank_max = 0;
            double f_vane_pu = 0;
            long f_hackeduntiltick = 0;
            HackSystemCode f_hackedsystem = default;
            long f_slippeduntiltick = 0;
            long f_coloursuntiltick = 0;
            // A string starts at "" so that ColoursPower is never null after a read.
            string f_coloursforeignpower = "";
            uint f_forgedbody = 0;
            long f_forgeduntiltick = 0;
            // The fields may arrive in any order. The switch picks each one by field number and
            // checks its wire type before reading.
            while (r.TryReadTag(out int fn, out WireType wt))
            {
                switch (fn)
                {
                    case 1 when wt == WireType.Varint: f_empuntiltick = r.ReadInt64(); break;
                    case 2 when wt == WireType.Varint: f_empimmuneuntiltick = r.ReadInt64(); break;
                    // The int is cast straight to the enum with no range check, so a value the
                    // enum does not define still passes through as that enum type.
                    case 3 when wt == WireType.Varint: f_bias = (PowerBiasCode)r.ReadInt32(); break;
                    case 4 when wt == WireType.Fixed64: f_dampedtopspeed = r.ReadDouble(); break;
                    case 5 when wt == WireType.Fixed64: f_damped_thrust = r.ReadDouble(); break;
                    case 6 when wt == WireType.Varint: f_held = r.ReadBool(); break;
                    case 7 when wt == WireType.Varint: f_tacklekick_target = r.ReadUInt32(); break;
                    case 8 when wt == WireType.Varint: f_fielduntiltick = r.ReadInt64(); break;
                    case 9 when wt == WireType.Varint: f_fieldready = r.ReadInt64(); break;
                    case 10 when wt == WireType.Varint: f_screenuntiltick = r.ReadInt64(); break;
                    case 11 when wt == WireType.Fixed64: f_screenleft = r.ReadDouble(); break;
                    case 12 when wt == WireType.Varint: f_screenready = r.ReadInt64(); break;
                    case 13 when wt == WireType.Fixed64: f_formation_bonus = r.ReadDouble(); break;
                    case 14 when wt == WireType.Varint: f_blinduntiltick = r.ReadInt64(); break;
                    case 15 when wt == WireType.Fixed64: f_blindsight = r.ReadDouble(); break;
                    case 16 when wt == WireType.Varint: f_corroduntiltick = r.ReadInt64(); break;
                    case 17 when wt == WireType.Varint: f_latches = r.ReadInt32(); break;
                    case 18 when wt == WireType.Varint: f_burninguntiltick = r.ReadInt64(); break;
                    case 19 when wt == WireType.Fixed64: f_bank_stored = r.ReadDouble(); break;
                    case 20 when wt == WireType.Fixed64: f_bank_max = r.ReadDouble(); break;
                    case 21 when wt == WireType.Fixed64: f_vane_pu = r.ReadDouble(); break;
                    case 22 when wt == WireType.Varint: f_hackeduntiltick = r.ReadInt64(); break;
                    case 23 when wt == WireType.Varint: f_hackedsystem = (HackSystemCode)r.ReadInt32(); break;
                    case 24 when wt == WireType.Varint: f_slippeduntiltick = r.ReadInt64(); break;
                    case 25 when wt == WireType.Varint: f_coloursuntiltick = r.ReadInt64(); break;
                    // The string is read as a length-delimited payload, and its length is not
                    // limited here. Only Validate applies the 64-char rule.
                    case 26 when wt == WireType.Len: f_coloursforeignpower = r.ReadString(); break;
                    case 27 when wt == WireType.Varint: f_forgedbody = r.ReadUInt32(); break;
                    case 28 when wt == WireType.Varint: f_forgeduntiltick = r.ReadInt64(); break;
                    // A reserved or unrecognised field is stepped over by its wire type, so older
                    // readers can take newer messages that carry extra fields.
                    default: r.Skip(wt); break;
                }
            }
            // The locals are copied into a new object in one initializer, so the result is never
            // partly filled.
            return new CombatStatus{ EmpUntilTick = f_empuntiltick, EmpImmuneUntilTick = f_empimmuneuntiltick, Bias = f_bias, DampedTopSpeed = f_dampedtopspeed, DampedThrust = f_damped_thrust, Held = f_held, TackleTarget = f_tacklekick_target, FieldOnUntilTick = f_fielduntiltick, FieldReadyTick = f_fieldready, ScreenUpUntilTick = f_screenuntiltick, ScreenLeft = f_screenleft, ScreenReadyTick = f_screenready, FormationBonus = f_formation_bonus, BlindedUntilTick = f_blinduntiltick, BlindSight = f_blindsight, CorrodedUntilTick = f_corroduntiltick, Latches = f_latches, BurningUntilTick = f_burninguntiltick, BankStored = f_bank_stored, BankMax = f_bank_max, VanePu = f_vane_pu, HackedUntilTick = f_hackeduntiltick, HackedSystem = f_hackedsystem, SlippedUntilTick = f_slippeduntiltick, ColoursUntilTick = f_coloursuntiltick, ColoursPower = f_coloursforeignpower, ForgedBody = f_forgedbody, ForgedUntilTick = f_forgeduntiltick };
        }
        /// <summary>
        /// Only ColoursPower has a limit. The numbers, ticks and enum values go through with no
        /// range checks.
        /// </summary>
        public static ContractViolation? Validate(CombatStatus m)
        {
            if (m.ColoursPower is { Length: > 64 }) return new ContractViolation(nameof(CombatStatus), nameof(CombatStatus.ColoursPower), "max_length");
            return null;
        }

        /// <summary>
        /// A Guid equal to default (all zero) is not written. ReasonParams are written as one
        /// field-4 entry per element, in array order.
        /// </summary>
        public static void Write(ProtoWriter w, CommandReceipt m)
        {
            // The reader expects this Guid under WireType.Len, so WriteGuid and ReadGuid must
            // agree on that encoding.
            if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
            if (m.Accepted) w.WriteBool(2, m.Accepted);
            if (m.Reason != 0) w.WriteInt32(3, (int)m.Reason);
            // Repeated strings get the same field number over and over. The reader adds them in
            // the order they arrive, which keeps the order of the parameters.
            if (m.ReasonParams is not null) foreach (var x in m.ReasonParams) w.WriteString(4, x);
        }
        /// <summary>
        /// The parameters gather in a list that starts empty, so ReasonParams is a non-null array,
        /// possibly of length zero.
        /// </summary>
        public static CommandReceipt ReadCommandReceipt(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid f_commandid = default;
            bool f_accepted = false;
            ReasonCode f_reason = default;
            var f_reasonparams = new List<string>();
            while (r.TryReadTag(out int fn, out WireType wt))
            {
                switch (fn)
                {
                    // A Guid that is missing leaves default, which matches the writer skipping a
                    // default Guid.
                    case 1 when wt == WireType.Len: f_commandid = r.ReadGuid(); break;
                    case 2 when wt == WireType.Varint: f_accepted = r.ReadBool(); break;
                    case 3 when wt == WireType.Varint: f_reason = (ReasonCode)r.ReadInt32(); break;
                    // Each field-4 entry adds one string, so nine entries decode without error,
                    // and only Validate rejects them.
                    case 4 when wt == WireType.Len: f_reasonparams.Add(r.ReadString()); break;
                    default: r.Skip(wt); break;
                }
            }
            // Builds the receipt, turning the list of parameters into an array.
            return new CommandReceipt{ CommandId = f_commandid, Accepted = f_accepted, Reason = f_reason, ReasonParams = f_reasonparams.ToArray() };
        }
        /// <summary>
        /// Only the number of reason parameters is limited: eight pass and nine fail. The length of
        /// each parameter string is not checked here.
        /// </summary>
        public static ContractViolation? Validate(CommandReceipt m)
        {
            if (m.ReasonParams is { Length: > 8 }) return new ContractViolation(nameof(CommandReceipt), nameof(CommandReceipt.ReasonParams), "max_length");
            return null;
        }
        /// <summary>
        /// Writes up to 21 fields. Pool is written as repeated field 17, and the three booleans
        /// only when true.
        /// </summary>
        public static void Write(ProtoWriter w, CompetitionInfo m)
        {
            // Id, Name, StartName, BestPilot, Loaner and BanCourse all skip null or empty values,
            // so each reads back as "".
            if (!string.IsNullOrEmpty(m.Id)) w.WriteString(1, m.Id);
            if (m.Kind != 0) w.WriteInt32(2, (int)m.Kind);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
            if (m.StartSystem != 0) w.WriteUInt32(4, m.StartSystem);
            if (m.StartBody != 0) w.WriteUInt32(5, m.StartBody);
            if (!string.IsNullOrEmpty(m.StartName)) w.WriteString(6, m.StartName);
            if (m.Checkpoints != 0) w.WriteInt32(7, m.Checkpoints);
            if (m.Open) w.WriteBool(8, m.Open);
            if (m.OpensUnixSeconds != 0) w.WriteInt64(9, m.OpensUnixSeconds);
            if (m.ClosesUnixSeconds != 0) w.WriteInt64(10, m.ClosesUnixSeconds);
            if (m.EnterHere) w.WriteBool(11, m.EnterHere);
            if (m.YourBest != 0) w.WriteInt64(12, m.YourBest);
            if (m.Best != 0) w.WriteInt64(13, m.Best);
            if (!string.IsNullOrEmpty(m.BestPilot)) w.WriteString(14, m.BestPilot);
            if (m.Fallen != 0) w.WriteInt32(15, m.Fallen);
            if (!string.IsNullOrEmpty(m.Loaner)) w.WriteString(16, m.Loaner);
            // Each Pool entry becomes its own field-17 string. An empty array and a null array
            // give the same bytes.
            if (m.Pool is not null) foreach (var x in m.Pool) w.WriteString(17, x);
            if (!string.IsNullOrEmpty(m.BanCourse)) w.WriteString(18, m.BanCourse);
            if (m.YourBan != 0) w.WriteInt32(19, m.YourBan);
            if (m.TeamTime != 0) w.WriteInt64(20, m.TeamTime);
            if (m.Entered) w.WriteBool(21, m.Entered);
        }
        /// <summary>
        /// Mirrors the writer field for field. Pool is the only repeated field, and the last value
        /// wins for every scalar that repeats.
        /// </summary>
        public static CompetitionInfo ReadCompetitionInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            string f_id = "";
            CompetitionKindCode f_kind = default;
            string f_name = "";
            uint f_startsystem = 0;
            uint f_startbody = 0;
            string f_startname = "";
            int f_checkpoints = 0;
            bool f_open = false;
            long f_opensunixseconds = 0;
            long f_closesunixseconds = 0;
            bool f_enterhere = false;
            long f_yourbest = 0;
            long f_best = 0;
            string f_bestpilot = "";
            int f_fallen = 0;
            string f_loaner = "";
            // Pool starts as an empty list, so the result always has a non-null Pool array.
            var f_pool = new List<string>();
            string f_bancourse = "";
            int f_yourban = 0;
            long f_teamtime = 0;
            bool f_entered = false;
            while (r.TryReadTag(out int fn, out WireType wt))
            {
                switch (fn)
                {
                    case 1 when wt == WireType.Len: f_id = r.ReadString(); break;
                    case 2 when wt == WireType.Varint: f_kind = (CompetitionKindCode)r.ReadInt32(); break;
                    case 3 when wt == WireType.Len: f_name = r.ReadString(); break;
                    case 4 when wt == WireType.Varint: f_startsystem = r.ReadUInt32(); break;
                    case 5 when wt == WireType.Varint: f_startbody = r.ReadUInt32(); break;
                    case 6 when wt == WireType.Len: f_startname = r.ReadString(); break;
                    case 7 when wt == WireType.Varint: f_checkpoints = r.ReadInt32(); break;
                    case 8 when wt == WireType.Varint: f_open = r.ReadBool(); break;
                    case 9 when wt == WireType.Varint: f_opensunixseconds = r.ReadInt64(); break;
                    case 10 when wt == WireType.Varint: f_closesunixseconds = r.ReadInt64(); break;
                    case 11 when wt == WireType.Varint: f_enterhere = r.ReadBool(); break;
                    case 12 when wt == WireType.Varint: f_yourbest = r.ReadInt64(); break;
                    case 13 when wt == WireType.Varint: f_best = r.ReadInt64(); break;
                    case 14 when wt == WireType.Len: f_bestpilot = r.ReadString(); break;
                    case 15 when wt == WireType.Varint: f_fallen = r.ReadInt32(); break;
                    case 16 when wt == WireType.Len: f_loaner = r.ReadString(); break;
                    // Each Pool string is added in wire order. The array can grow past four
                    // entries here, and Validate rejects that later.
                    case 17 when wt == WireType.Len: f_pool.Add(r.ReadString()); break;
                    case 18 when wt == WireType.Len: f_bancourse = r.ReadString(); break;
                    case 19 when wt == WireType.Varint: f_yourban = r.ReadInt32(); break;
                    case 20 when wt == WireType.Varint: f_teamtime = r.ReadInt64(); break;
                    case 21 when wt == WireType.Varint: f_entered = r.ReadBool(); break;
                    default: r.Skip(wt); break;
                }
            }
            // Builds the competition, turning the Pool list into an array.
            return new CompetitionInfo{ Id = f_id, Kind = f_kind, Name = f_name, StartSystem = f_startsystem, StartBody = f_startbody, StartName = f_startname, Checkpoints = f_checkpoints, Open = f_open, OpensUnixSeconds = f_opensunixseconds, ClosesUnixSeconds = f_closesunixseconds, EnterHere = f_enterhere, YourBest = f_yourbest, Best = f_best, BestPilot = f_bestpilot, Fallen = f_fallen, Loaner = f_loaner, Pool = f_pool.ToArray(), BanCourse = f_bancourse, YourBan = f_yourban, TeamTime = f_teamtime, Entered = f_entered };
        }
        /// <summary>
        /// The checks run in declared order and stop at the first failure. For example, a 49-char
        /// Id and a 5-entry Pool report only Id.
        /// </summary>
        public static ContractViolation? Validate(CompetitionInfo m)
        {
            // Id and Loaner have a 48-char limit, Name and BanCourse 96, and StartName and
            // BestPilot 64.
            if (m.Id is { Length: > 48 }) return new ContractViolation(nameof(CompetitionInfo), nameof(CompetitionInfo.Id), "max_length");
            if (m.Name is { Length: > 96 }) return new ContractViolation(nameof(CompetitionInfo), nameof(CompetitionInfo.Name), "max_length");
            if (m.StartName is { Length: > 64 }) return new ContractViolation(nameof(CompetitionInfo), nameof(CompetitionInfo.StartName), "max_length");
            if (m.BestPilot is { Length: > 64 }) return new ContractViolation(nameof(CompetitionInfo), nameof(CompetitionInfo.BestPilot), "max_length");
            if (m.Loaner is { Length: > 48 }) return new ContractViolation(nameof(CompetitionInfo), nameof(CompetitionInfo.Loaner), "max_length");
            // This check counts Pool entries, not characters, so at most four entries are allowed.
            if (m.Pool is { Length: > 4 }) return new ContractViolation(nameof(CompetitionInfo), nameof(CompetitionInfo.Pool), "max_length");
            if (m.BanCourse is { Length: > 96 }) return new ContractViolation(nameof(CompetitionInfo), nameof(CompetitionInfo.BanCourse), "max_length");
            return null;
        }
        /// <summary>
        /// Only the command id is carried. A default Guid writes zero bytes, so the whole message
        /// can be empty.
        /// </summary>
        public static void Write(ProtoWriter w, CompetitionsQuery m)
        {
            if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        }
        /// <summary>
        /// An empty buffer decodes to a query whose CommandId is default.
        /// </summary>
        public static CompetitionsQuery ReadCompetitionsQuery(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid f_commandid = default;
            while (r.TryReadTag(out int fn, out WireType wt))
            {
                switch (fn)
                {
                    // Decoded under WireType.Len to match WriteGuid. Any other wire type for field
                    // 1 is skipped.
                    case 1 when wt == WireType.Len: f_commandid = r.ReadGuid(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new CompetitionsQuery{ CommandId = f_commandid };
        }
        /// <summary>
        /// Has no constraints, so it always returns null.
        /// </summary>
        public static ContractViolation? Validate(CompetitionsQuery m)
        {
            return null;
        }
        /// <summary>
        /// Writes the three lists as repeated nested messages on fields 1 to 3, then the stake
        /// totals and the Running string.
        /// </summary>
        public static void Write(ProtoWriter w, CompetitionsView m)
        {
            // Each list writes its items through the Write overload for the element type, which
            // keeps the nested encoding the same as writing each message alone.
            if (m.Competitions is not null) foreach (var x in m.Competitions) { w.WriteMessage<CompetitionInfo>(1, x, static (s, x) => Write(s, x)); }
            if (m.Heat is not null) foreach (var x in m.Heat) { w.WriteMessage<HeatInfo>(2, x, static (s, x) => Write(s, x)); }
            if (m.Bets is not null) foreach (var x in m.Bets) { w.WriteMessage<BetInfo>(3, x, static (s, x) => Write(s, x)); }
            // The stake totals are 64-bit varints, and a zero total is left out.
            if (m.StakedToday != 0) w.WriteInt64(4, m.StakedToday);
            if (m.StakeCap != 0) w.WriteInt64(5, m.StakeCap);
            if (!string.IsNullOrEmpty(m.Running)) w.WriteString(6, m.Running);
        }
        /// <summary>
        /// Nested entries for fields 1 to 3 are decoded by the matching Read method from their own
        /// bytes. All three arrays come back non-null.
        /// </summary>
        public static CompetitionsView ReadCompetitionsView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var f_competitions = new List<CompetitionInfo>();
            var f_heat = new List<HeatInfo>();
            var f_bets = new List<BetInfo>();
            long f_stakedtoday = 0;
            long f_stakecap = 0;
            string f_running = "";
            while (r.TryReadTag(out int fn, out WireType wt))
            {
                switch (fn)
                {
                    // Each competition is decoded through the CompetitionInfo reader. Heat and bet
                    // entries follow the same pattern with their own readers.
                    case 1 when wt == WireType.Len: f_competitions.Add(ReadCompetitionInfo(r.ReadBytesSpan())); break;
                    case 2 when wt == WireType.Len: f_heat.Add(ReadHeatInfo(r.ReadBytesSpan())); break;
                    case 3 when wt == WireType.Len: f_bets.Add(ReadBetInfo(r.ReadBytesSpan())); break;
                    case 4 when wt == WireType.Varint: f_stakedtoday = r.ReadInt64(); break;
                    case 5 when wt == WireType.Varint: f_stakecap = r.ReadInt64(); break;
                    case 6 when wt == WireType.Len: f_running = r.ReadString(); break;
                    default: r.Skip(wt); break;
                }
            }
            // Builds the view, turning each list into an array.
            return new CompetitionsView{ Competitions = f_competitions.ToArray(), Heat = f_heat.ToArray(), Bets = f_bets.ToArray(), StakedToday = f_stakedtoday, StakeCap = f_stakecap, Running = f_running };
        }
        /// <summary>
        /// All four top-level limits are checked before any nested message. So a view with two Heat
        /// entries reports Heat even if a competition inside it breaks a rule.
        /// </summary>
        public static ContractViolation? Validate(CompetitionsView m)
        {
            if (m.Competitions is { Length: > 32 }) return new ContractViolation(nameof(CompetitionsView), nameof(CompetitionsView.Competitions), "max_length");
            // Heat allows at most one entry: an array of length 0 or 1 passes, and length 2 fails.
            if (m.Heat is { Length: > 1 }) return new ContractViolation(nameof(CompetitionsView), nameof(CompetitionsView.Heat), "max_length");
            if (m.Bets is { Length: > 16 }) return new ContractViolation(nameof(CompetitionsView), nameof(CompetitionsView.Bets), "max_length");
            if (m.Running is { Length: > 48 }) return new ContractViolation(nameof(CompetitionsView), nameof(CompetitionsView.Running), "max_length");
            // Nested checks go list by list, competitions, then heat, then bets, and return the
            // first violation found.
            if (m.Competitions is not null) foreach (var x in m.Competitions) { var v = Validate(x); if (v is not null) return v; }
            if (m.Heat is not null) foreach (var x in m.Heat) { var v = Validate(x); if (v is not null) return v; }
            if (m.Bets is not null) foreach (var x in m.Bets) { var v = Validate(x); if (v is not null) return v; }
            return null;
        }
        /// <summary>
        /// Carries a command id and a job id. Each is left out when it is default or empty.
        /// </summary>
        public static void Write(ProtoWriter w, CompleteJob m)
        {
            if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
            if (!string.IsNullOrEmpty(m.JobId)) w.WriteString(2, m.JobId);
        }
        /// <summary>
        /// Missing fields decode as a default Guid and an empty JobId.
        /// </summary>
        public static CompleteJob ReadCompleteJob(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid f_commandid = default;
            string f_jobid = "";
            while (r.TryReadTag(out int fn, out WireType wt))
            {
                switch (fn)
                {
                    case 1 when wt == WireType.Len: f_commandid = r.ReadGuid(); break;
                    case 2 when wt == WireType.Len: f_jobid = r.ReadString(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new CompleteJob{ CommandId = f_commandid, JobId = f_jobid };
        }
        /// <summary>
        /// JobId may be up to 64 chars. A null or empty JobId passes.
        /// </summary>
        public static ContractViolation? Validate(CompleteJob m)
        {
            if (m.JobId is { Length: > 64 }) return new ContractViolation(nameof(CompleteJob), nameof(CompleteJob.JobId), "max_length");
            return null;
        }
        /// <summary>
        /// The two enum fields are written as ints and left out at zero. The two doubles follow the
        /// same zero-skip rule as the other doubles.
        /// </summary>
        public static void Write(ProtoWriter w, ComprehensionGain m)
        {
            if (m.Language != 0) w.WriteUInt32(1, m.Language);
            if (m.Source != 0) w.WriteInt32(2, (int)m.Source);
            if (m.Points != 0) w.WriteDouble(3, m.Points);
            if (m.Effective != 0) w.WriteDouble(4, m.Effective);
            // BandUp is written only when true, and a missing BandUp reads back as false.
            if (m.Band != 0) w.WriteInt32(5, (int)m.Band);
            if (m.BandUp) w.WriteBool(6, m.BandUp);
            if (m.Balance != 0) w.WriteInt64(7, m.Balance);
        }
        /// <summary>
        /// Decodes the seven fields by number. Fields 3 and 4 must arrive as Fixed64 doubles, and
        /// all other fields as varints.
        /// </summary>
        public static ComprehensionGain ReadComprehensionGain(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint f_language = 0;
            ComprehensionSource f_source = default;
            double f_points = 0;
            double f_effective = 0;
            ComprehensionBand f_band = default;
            bool f_bandup = false;
            long f_balance = 0;
            while (r.TryReadTag(out int fn, out WireType wt))
            {
                switch (fn)
                {
                    case 1 when wt == WireType.Varint: f_language = r.ReadUInt32(); break;
                    // The int values for source and band are cast to their enums without checking
                    // that they are defined members.
                    case 2 when wt == WireType.Varint: f_source = (ComprehensionSource)r.ReadInt32(); break;
                    case 3 when wt == WireType.Fixed64: f_points = r.ReadDouble(); break;
                    case 4 when wt == WireType.Fixed64: f_effective = r.ReadDouble(); break;
                    case 5 when wt == WireType.Varint: f_band = (ComprehensionBand)r.ReadInt32(); break;
                    case 6 when wt == WireType.Varint: f_bandup = r.ReadBool(); break;
                    case 7 when wt == WireType.Varint: f_balance = r.ReadInt64(); break;
                    default: r.Skip(wt); break;
                }
            }
            // Builds the gain, with any field not seen left at its default.
            return new ComprehensionGain{ Language = f_language, Source = f_source, Points = f_points, Effective = f_effective, Band = f_band, BandUp = f_bandup, Balance = f_balance };
        }
        /// <summary>
        /// Has no limits, so any decoded gain is accepted and null is always returned.
        /// </summary>
        public static ContractViolation? Validate(ComprehensionGain m)
        {
            return null;
        }
}
