/*
 * Encodes and decodes gate, gate-view, gas-giant stock, grazer herd and related messages in
 * protobuf wire format, and checks them against per-field size caps. Each reader runs ProtoReader
 * over a byte span, keeps one local per field seeded with its default, and fills it as matching
 * tags arrive; at the end it builds the object, turning every list into an array. Writers emit a
 * field only when it differs from its default, so a skipped field reads back as that same default.
 * Nested messages are length-delimited in both directions: writers pass each element to
 * WriteMessage with the matching Write overload, and readers slice its bytes with ReadBytesSpan
 * and call the matching Read method. Each Validate overload returns the first ContractViolation it
 * finds, or null when every cap holds.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol {
    public static partial class Wire {
        /// <summary>
        /// Each tag must match both its field number and its expected wire type to be read. A known
        /// number arriving with another wire type falls through to the default branch and is
        /// skipped rather than misread. For scalar fields a repeated tag overwrites the earlier
        /// value, so the last one wins. For list fields each occurrence is appended, so element
        /// order follows the order on the wire.
        /// </summary>
        public static GateInfo ReadGateInfo(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            // Strings start as "" and lists start empty, so an absent field yields an empty string
            // or an empty array, never null. A GateInfo read here can therefore differ from the
            // one that was written when the writer held null.
            uint _gate_id = default; uint _system_id = default; double _x = default; double _y = default; string _owner_name = ""; bool _you_own = default; GateStatusCode _status = default; uint _link_gate_id = default; uint _link_system_id = default; string _link_system_name = ""; long _base_toll = default; long _your_toll = default; ReasonCode _refusal = default; long _claim_cost = default; int _leg_jumps = default; long _fund = default; long _maintenance_owed = default; int _stage = default; double _stage_progress = default; var _needs = new List<GateLineInfo>(); double _hp = default; double _max_hp = default; double _shield = default; double _max_shield = default; double _restore_seconds = default; var _contributions = new List<GateContributionInfo>(); var _platform_tiers = new List<int>(); int _platform_limit = default; long _platform_upkeep_per_week = default; int _build_tier = default; string _security_band = ""; var _far_platform_tiers = new List<int>(); int _officer_pct = default; int _member_pct = default; int _ally_pct = default; int _stranger_pct = default; bool _hunters_free = default; int _your_class = default; bool _attacking = default; var _restore_bill = new List<GateLineInfo>(); DefensePolicyCode _policy = default; int _patrols = default; int _queued_platforms = default; bool _ring = default; int _pocket = default; double _hack_progress = default;
            // The loop runs until TryReadTag returns false, and each branch consumes exactly its
            // own field's payload before the next tag is read.
            while (r.TryReadTag(out var f, out var wt)) {
                switch (f) {
                    case 1 when wt == WireType.Varint: _gate_id = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Varint: _system_id = r.ReadUInt32(); break;
                    case 3 when wt == WireType.Fixed64: _x = r.ReadDouble(); break;
                    case 4 when wt == WireType.Fixed64: _y = r.ReadDouble(); break;
                    case 5 when wt == WireType.Len: _owner_name = r.ReadString(); break;
                    case 6 when wt == WireType.Varint: _you_own = r.ReadBool(); break;
                    // The enum cast accepts any int32, including numbers that GateStatusCode does
                    // not declare, so callers may receive undefined enum values. The same holds
                    // for the ReasonCode and DefensePolicyCode casts below.
                    case 7 when wt == WireType.Varint: _status = (GateStatusCode)r.ReadInt32(); break;
                    case 8 when wt == WireType.Varint: _link_gate_id = r.ReadUInt32(); break;
                    case 9 when wt == WireType.Varint: _link_system_id = r.ReadUInt32(); break;
                    case 10 when wt == WireType.Len: _link_system_name = r.ReadString(); break;
                    case 11 when wt == WireType.Varint: _base_toll = r.ReadInt64(); break;
                    case 12 when wt == WireType.Varint: _your_toll = r.ReadInt64(); break;
                    case 13 when wt == WireType.Varint: _refusal = (ReasonCode)r.ReadInt32(); break;
                    case 14 when wt == WireType.Varint: _claim_cost = r.ReadInt64(); break;
                    case 15 when wt == WireType.Varint: _leg_jumps = r.ReadInt32(); break;
                    case 16 when wt == WireType.Varint: _fund = r.ReadInt64(); break;
                    case 17 when wt == WireType.Varint: _maintenance_owed = r.ReadInt64(); break;
                    case 18 when wt == WireType.Varint: _stage = r.ReadInt32(); break;
                    case 19 when wt == WireType.Fixed64: _stage_progress = r.ReadDouble(); break;
                    // Each field-20 tag carries one complete GateLineInfo. ReadBytesSpan returns
                    // just that element's bytes, and ReadGateLineInfo decodes them with a fresh
                    // reader.
                    case 20 when wt == WireType.Len: _needs.Add(ReadGateLineInfo(r.ReadBytesSpan())); break;
                    case 21 when wt == WireType.Fixed64: _hp = r.ReadDouble(); break;
                    case 22 when wt == WireType.Fixed64: _max_hp = r.ReadDouble(); break;
                    case 23 when wt == WireType.Fixed64: _shield = r.ReadDouble(); break;
                    case 24 when wt == WireType.Fixed64: _max_shield = r.ReadDouble(); break;
                    case 25 when wt == WireType.Fixed64: _restore_seconds = r.ReadDouble(); break;
                    case 26 when wt == WireType.Len: _contributions.Add(ReadGateContributionInfo(r.ReadBytesSpan())); break;
                    // Tier lists are read one varint per tag, so each tier adds one element. For
                    // example, three field-27 tags holding 1, 1 and 3 give PlatformTiers = [1, 1,
                    // 3].
                    case 27 when wt == WireType.Varint: _platform_tiers.Add(r.ReadInt32()); break;
                    case 28 when wt == WireType.Varint: _platform_limit = r.ReadInt32(); break;
                    case 29 when wt == WireType.Varint: _platform_upkeep_per_week = r.ReadInt64(); break;
                    case 30 when wt == WireType.Varint: _build_tier = r.ReadInt32(); break;
                    case 31 when wt == WireType.Len: _security_band = r.ReadString(); break;
                    case 32 when wt == WireType.Varint: _far_platform_tiers.Add(r.ReadInt32()); break;
                    case 33 when wt == WireType.Varint: _officer_pct = r.ReadInt32(); break;
                    case 34 when wt == WireType.Varint: _member_pct = r.ReadInt32(); break;
                    case 35 when wt == WireType.Varint: _ally_pct = r.ReadInt32(); break;
                    case 36 when wt == WireType.Varint: _stranger_pct = r.ReadInt32(); break;
                    case 37 when wt == WireType.Varint: _hunters_free = r.ReadBool(); break;
                    case 38 when wt == WireType.Varint: _your_class = r.ReadInt32(); break;
                    case 39 when wt == WireType.Varint: _attacking = r.ReadBool(); break;
                    case 40 when wt == WireType.Len: _restore_bill.Add(ReadGateLineInfo(r.ReadBytesSpan())); break;
                    case 41 when wt == WireType.Varint: _policy = (DefensePolicyCode)r.ReadInt32(); break;
                    case 42 when wt == WireType.Varint: _patrols = r.ReadInt32(); break;
                    case 43 when wt == WireType.Varint: _queued_platforms = r.ReadInt32(); break;
                    case 44 when wt == WireType.Varint: _ring = r.ReadBool(); break;
                    case 45 when wt == WireType.Varint: _pocket = r.ReadInt32(); break;
                    case 46 when wt == WireType.Fixed64: _hack_progress = r.ReadDouble(); break;
                    // Unknown field numbers and mismatched wire types are passed to Skip with
                    // their wire type so that decoding can continue with the next tag. This lets
                    // messages carry fields this reader does not know about.
                    default: r.Skip(wt); break;
                }
            }
            // ToArray copies each list into a new array, so the returned object shares no list
            // with the reader's locals.
            return new GateInfo { GateId = _gate_id, SystemId = _system_id, X = _x, Y = _y, OwnerName = _owner_name, YouOwn = _you_own, Status = _status, LinkGateId = _link_gate_id, LinkSystemId = _link_system_id, LinkSystemName = _link_system_name, BaseToll = _base_toll, YourToll = _your_toll, Refusal = _refusal, ClaimCost = _claim_cost, LegJumps = _leg_jumps, Fund = _fund, MaintenanceOwed = _maintenance_owed, Stage = _stage, StageProgress = _stage_progress, Needs = _needs.ToArray(), Hp = _hp, MaxHp = _max_hp, Shield = _shield, MaxShield = _max_shield, RestoreSeconds = _restore_seconds, Contributions = _contributions.ToArray(), PlatformTiers = _platform_tiers.ToArray(), PlatformLimit = _platform_limit, PlatformUpkeepPerWeek = _platform_upkeep_per_week, BuildTier = _build_tier, SecurityBand = _security_band, FarPlatformTiers = _far_platform_tiers.ToArray(), OfficerPct = _officer_pct, MemberPct = _member_pct, AllyPct = _ally_pct, StrangerPct = _stranger_pct, HuntersFree = _hunters_free, YourClass = _your_class, Attacking = _attacking, RestoreBill = _restore_bill.ToArray(), Policy = _policy, Patrols = _patrols, QueuedPlatforms = _queued_platforms, Ring = _ring, Pocket = _pocket, HackProgress = _hack_progress };
        }

        /// <summary>
        /// Every length cap is checked before any nested item, so a too-long RestoreBill is
        /// reported ahead of a bad entry inside Needs. A null string or array passes its check.
        /// String caps count UTF-16 chars via Length: an OwnerName of 65 chars returns ("GateInfo",
        /// "OwnerName", "max_length"), while one of exactly 64 passes.
        /// </summary>
        public static ContractViolation? Validate(GateInfo m) {
            if (m.OwnerName != null && m.OwnerName.Length > 64) return new ContractViolation("GateInfo", "OwnerName", "max_length");
            if (m.LinkSystemName != null && m.LinkSystemName.Length > 64) return new ContractViolation("GateInfo", "LinkSystemName", "max_length");
            if (m.Needs != null && m.Needs.Length > 8) return new ContractViolation("GateInfo", "Needs", "max_length");
            if (m.Contributions != null && m.Contributions.Length > 16) return new ContractViolation("GateInfo", "Contributions", "max_length");
            if (m.PlatformTiers != null && m.PlatformTiers.Length > 16) return new ContractViolation("GateInfo", "PlatformTiers", "max_length");
            if (m.SecurityBand != null && m.SecurityBand.Length > 24) return new ContractViolation("GateInfo", "SecurityBand", "max_length");
            if (m.FarPlatformTiers != null && m.FarPlatformTiers.Length > 16) return new ContractViolation("GateInfo", "FarPlatformTiers", "max_length");
            if (m.RestoreBill != null && m.RestoreBill.Length > 8) return new ContractViolation("GateInfo", "RestoreBill", "max_length");
            // A violation found inside an item is returned unchanged, so it names the nested type,
            // such as "GateLineInfo", rather than GateInfo.
            if (m.Needs != null) foreach (var item in m.Needs) { var __v = Validate(item); if (__v != null) return __v; }
            if (m.Contributions != null) foreach (var item in m.Contributions) { var __v = Validate(item); if (__v != null) return __v; }
            if (m.RestoreBill != null) foreach (var item in m.RestoreBill) { var __v = Validate(item); if (__v != null) return __v; }
            return null;
        }

        /// <summary>
        /// The field numbers and wire kinds here must stay in step with ReadGateLineInfo's cases 1
        /// to 4, or the reader will skip the fields. A null or empty string is not written at all,
        /// so both read back as "". Because -0.0 == 0 in C#, a negative zero is also not written
        /// and reads back as 0.
        /// </summary>
        public static void Write(ProtoWriter w, GateLineInfo m) {
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(1, m.Name);
            if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2, m.Item);
            if (m.Needed != 0) w.WriteDouble(3, m.Needed);
            if (m.Stock != 0) w.WriteDouble(4, m.Stock);
        }

        /// <summary>
        /// Used by ReadGateInfo and ReadGateView for their Needs, RestoreBill and BuildBill
        /// entries, each of which arrives as its own length-delimited slice.
        /// </summary>
        public static GateLineInfo ReadGateLineInfo(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            string _name = ""; string _item = ""; double _needed = default; double _stock = default;
            while (r.TryReadTag(out var f, out var wt)) {
                switch (f) {
                    case 1 when wt == WireType.Len: _name = r.ReadString(); break;
                    case 2 when wt == WireType.Len: _item = r.ReadString(); break;
                    case 3 when wt == WireType.Fixed64: _needed = r.ReadDouble(); break;
                    case 4 when wt == WireType.Fixed64: _stock = r.ReadDouble(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new GateLineInfo { Name = _name, Item = _item, Needed = _needed, Stock = _stock };
        }

        /// <summary>
        /// Name is capped at 32 chars and Item at 64; for example, a 33-char Name returns
        /// ("GateLineInfo", "Name", "max_length").
        /// </summary>
        public static ContractViolation? Validate(GateLineInfo m) {
            if (m.Name != null && m.Name.Length > 32) return new ContractViolation("GateLineInfo", "Name", "max_length");
            if (m.Item != null && m.Item.Length > 64) return new ContractViolation("GateLineInfo", "Item", "max_length");
            return null;
        }

        /// <summary>
        /// NoDock is written only when it is true, and the reader's default of false covers the
        /// absent case. Numeric fields equal to zero are likewise left out.
        /// </summary>
        public static void Write(ProtoWriter w, GateTarget m) {
            if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
            if (m.Jumps != 0) w.WriteInt32(3, m.Jumps);
            if (m.NoDock != false) w.WriteBool(4, m.NoDock);
            if (!string.IsNullOrEmpty(m.Band)) w.WriteString(5, m.Band);
            if (m.VoidJumps != 0) w.WriteInt32(6, m.VoidJumps);
            if (m.SurchargePercent != 0) w.WriteInt32(7, m.SurchargePercent);
        }

        /// <summary>
        /// Mirrors Write(GateTarget) field for field. Name and Band default to "", and the numeric
        /// fields default to zero.
        /// </summary>
        public static GateTarget ReadGateTarget(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            uint _system_id = default; string _name = ""; int _jumps = default; bool _no_dock = default; string _band = ""; int _void_jumps = default; int _surcharge_percent = default;
            while (r.TryReadTag(out var f, out var wt)) {
                switch (f) {
                    case 1 when wt == WireType.Varint: _system_id = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Len: _name = r.ReadString(); break;
                    case 3 when wt == WireType.Varint: _jumps = r.ReadInt32(); break;
                    case 4 when wt == WireType.Varint: _no_dock = r.ReadBool(); break;
                    case 5 when wt == WireType.Len: _band = r.ReadString(); break;
                    case 6 when wt == WireType.Varint: _void_jumps = r.ReadInt32(); break;
                    case 7 when wt == WireType.Varint: _surcharge_percent = r.ReadInt32(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new GateTarget { SystemId = _system_id, Name = _name, Jumps = _jumps, NoDock = _no_dock, Band = _band, VoidJumps = _void_jumps, SurchargePercent = _surcharge_percent };
        }

        /// <summary>
        /// Band shares the 24-char cap that GateInfo uses for SecurityBand, and Name shares the
        /// 64-char cap used for system names.
        /// </summary>
        public static ContractViolation? Validate(GateTarget m) {
            if (m.Name != null && m.Name.Length > 64) return new ContractViolation("GateTarget", "Name", "max_length");
            if (m.Band != null && m.Band.Length > 24) return new ContractViolation("GateTarget", "Band", "max_length");
            return null;
        }
        /// <summary>
        /// Each element of Gates, BuildTargets and BuildBill becomes its own tag under field 2, 3
        /// or 6. The element type selects the Write overload inside each static lambda. A null list
        /// and an empty list both write nothing, and ReadGateView returns an empty array for
        /// either.
        /// </summary>
        public static void Write(ProtoWriter w, GateView m) {
            if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
            if (m.Gates != null) foreach (var item in m.Gates) w.WriteMessage(2, item, static (s, x) => Write(s, x));
            if (m.BuildTargets != null) foreach (var item in m.BuildTargets) w.WriteMessage(3, item, static (s, x) => Write(s, x));
            if (m.BuildCost != 0) w.WriteInt64(4, m.BuildCost);
            if (m.YourGateEngineering != 0) w.WriteInt32(5, m.YourGateEngineering);
            if (m.BuildBill != null) foreach (var item in m.BuildBill) w.WriteMessage(6, item, static (s, x) => Write(s, x));
            if (m.Projects != 0) w.WriteInt32(7, m.Projects);
            if (m.SideProjects != 0) w.WriteInt32(8, m.SideProjects);
            if (m.CoveringPlatforms != 0) w.WriteInt32(9, m.CoveringPlatforms);
            if (m.EndCredits != 0) w.WriteInt64(10, m.EndCredits);
            if (m.SpendableFund != 0) w.WriteInt64(11, m.SpendableFund);
        }

        /// <summary>
        /// Gate entries are decoded through ReadGateInfo, so every gate is subject to the same
        /// defaulting and skipping rules described for that method.
        /// </summary>
        public static GateView ReadGateView(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            uint _system_id = default; var _gates = new List<GateInfo>(); var _build_targets = new List<GateTarget>(); long _build_cost = default; int _your_gate_engineering = default; var _build_bill = new List<GateLineInfo>(); int _projects = default; int _side_projects = default; int _covering_platforms = default; long _end_credits = default; long _spendable_fund = default;
            while (r.TryReadTag(out var f, out var wt)) {
                switch (f) {
                    case 1 when wt == WireType.Varint: _system_id = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Len: _gates.Add(ReadGateInfo(r.ReadBytesSpan())); break;
                    case 3 when wt == WireType.Len: _build_targets.Add(ReadGateTarget(r.ReadBytesSpan())); break;
                    case 4 when wt == WireType.Varint: _build_cost = r.ReadInt64(); break;
                    case 5 when wt == WireType.Varint: _your_gate_engineering = r.ReadInt32(); break;
                    case 6 when wt == WireType.Len: _build_bill.Add(ReadGateLineInfo(r.ReadBytesSpan())); break;
                    case 7 when wt == WireType.Varint: _projects = r.ReadInt32(); break;
                    case 8 when wt == WireType.Varint: _side_projects = r.ReadInt32(); break;
                    case 9 when wt == WireType.Varint: _covering_platforms = r.ReadInt32(); break;
                    case 10 when wt == WireType.Varint: _end_credits = r.ReadInt64(); break;
                    case 11 when wt == WireType.Varint: _spendable_fund = r.ReadInt64(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new GateView { SystemId = _system_id, Gates = _gates.ToArray(), BuildTargets = _build_targets.ToArray(), BuildCost = _build_cost, YourGateEngineering = _your_gate_engineering, BuildBill = _build_bill.ToArray(), Projects = _projects, SideProjects = _side_projects, CoveringPlatforms = _covering_platforms, EndCredits = _end_credits, SpendableFund = _spendable_fund };
        }

        /// <summary>
        /// Caps are 32 gates, 32 build targets and 8 bill lines, all checked before any element is
        /// examined. The check recurses through Validate(GateInfo), so a violation can come from
        /// two levels down. For example, a gate whose Needs holds a line with a 33-char Name makes
        /// this method return ("GateLineInfo", "Name", "max_length").
        /// </summary>
        public static ContractViolation? Validate(GateView m) {
            if (m.Gates != null && m.Gates.Length > 32) return new ContractViolation("GateView", "Gates", "max_length");
            if (m.BuildTargets != null && m.BuildTargets.Length > 32) return new ContractViolation("GateView", "BuildTargets", "max_length");
            if (m.BuildBill != null && m.BuildBill.Length > 8) return new ContractViolation("GateView", "BuildBill", "max_length");
            if (m.Gates != null) foreach (var item in m.Gates) { var __v = Validate(item); if (__v != null) return __v; }
            if (m.BuildTargets != null) foreach (var item in m.BuildTargets) { var __v = Validate(item); if (__v != null) return __v; }
            if (m.BuildBill != null) foreach (var item in m.BuildBill) { var __v = Validate(item); if (__v != null) return __v; }
            return null;
        }
        /// <summary>
        /// A BodyId of zero and a Helium3 of zero are both omitted from the output and read back as
        /// zero.
        /// </summary>
        public static void Write(ProtoWriter w, GiantStockInfo m) {
            if (m.BodyId != 0) w.WriteUInt32(1, m.BodyId);
            if (m.Helium3 != 0) w.WriteDouble(2, m.Helium3);
        }

        /// <summary>
        /// Mirrors Write(GiantStockInfo) by reading field 1 as a varint and field 2 as a Fixed64
        /// double.
        /// </summary>
        public static GiantStockInfo ReadGiantStockInfo(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            uint _body_id = default; double _helium3 = default;
            while (r.TryReadTag(out var f, out var wt)) {
                switch (f) {
                    case 1 when wt == WireType.Varint: _body_id = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Fixed64: _helium3 = r.ReadDouble(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new GiantStockInfo { BodyId = _body_id, Helium3 = _helium3 };
        }

        /// <summary>
        /// There are no caps on this type, so it returns null for every input.
        /// </summary>
        public static ContractViolation? Validate(GiantStockInfo m) {
            return null;
        }

        /// <summary>
        /// ServerTick is written as an int64 varint. Grazers are written as repeated
        /// length-delimited field-3 entries, each in the Write(GrazerInfo) layout. Skittish is
        /// written only when it is true.
        /// </summary>
        public static void Write(ProtoWriter w, GrazerHerdState m) {
            if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
            if (m.ServerTick != 0) w.WriteInt64(2, m.ServerTick);
            if (m.Grazers != null) foreach (var item in m.Grazers) w.WriteMessage(3, item, static (s, x) => Write(s, x));
            if (m.Skittish != false) w.WriteBool(4, m.Skittish);
            if (m.GroundX != 0) w.WriteDouble(5, m.GroundX);
            if (m.GroundY != 0) w.WriteDouble(6, m.GroundY);
            if (m.GroundRadius != 0) w.WriteDouble(7, m.GroundRadius);
        }

        /// <summary>
        /// Each field-3 slice is decoded by ReadGrazerInfo, and the grazers are kept in the order
        /// they arrived on the wire.
        /// </summary>
        public static GrazerHerdState ReadGrazerHerdState(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            uint _system_id = default; long _server_tick = default; var _grazers = new List<GrazerInfo>(); bool _skittish = default; double _ground_x = default; double _ground_y = default; double _ground_radius = default;
            while (r.TryReadTag(out var f, out var wt)) {
                switch (f) {
                    case 1 when wt == WireType.Varint: _system_id = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Varint: _server_tick = r.ReadInt64(); break;
                    case 3 when wt == WireType.Len: _grazers.Add(ReadGrazerInfo(r.ReadBytesSpan())); break;
                    case 4 when wt == WireType.Varint: _skittish = r.ReadBool(); break;
                    case 5 when wt == WireType.Fixed64: _ground_x = r.ReadDouble(); break;
                    case 6 when wt == WireType.Fixed64: _ground_y = r.ReadDouble(); break;
                    case 7 when wt == WireType.Fixed64: _ground_radius = r.ReadDouble(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new GrazerHerdState { SystemId = _system_id, ServerTick = _server_tick, Grazers = _grazers.ToArray(), Skittish = _skittish, GroundX = _ground_x, GroundY = _ground_y, GroundRadius = _ground_radius };
        }

        /// <summary>
        /// A herd holds at most 48 grazers. Validate(GrazerInfo) returns null for every grazer, so
        /// only this length cap can fail.
        /// </summary>
        public static ContractViolation? Validate(GrazerHerdState m) {
            if (m.Grazers != null && m.Grazers.Length > 48) return new ContractViolation("GrazerHerdState", "Grazers", "max_length");
            if (m.Grazers != null) foreach (var item in m.Grazers) { var __v = Validate(item); if (__v != null) return __v; }
            return null;
        }

        /// <summary>
        /// Positions, velocities, size and fullness are each written as a double under its own
        /// field number. Zero values are left out and come back as 0.
        /// </summary>
        public static void Write(ProtoWriter w, GrazerInfo m) {
            if (m.Id != 0) w.WriteUInt32(1, m.Id);
            if (m.X != 0) w.WriteDouble(2, m.X);
            if (m.Y != 0) w.WriteDouble(3, m.Y);
            if (m.VX != 0) w.WriteDouble(4, m.VX);
            if (m.VY != 0) w.WriteDouble(5, m.VY);
            if (m.Size != 0) w.WriteDouble(6, m.Size);
            // The mood is written as its int32 number only when it is not the enum's zero value.
            // The reader casts the number straight back, so a mood without a declared name still
            // survives the round trip.
            if (m.Mood != default) w.WriteInt32(7, (int)m.Mood);
            if (m.Fullness != 0) w.WriteDouble(8, m.Fullness);
            if (m.PulseTick != 0) w.WriteInt64(9, m.PulseTick);
            if (m.Seed != 0) w.WriteUInt32(10, m.Seed);
        }

        /// <summary>
        /// Field numbers and wire types must match Write(GrazerInfo); for example, VX is field 4 as
        /// Fixed64 and Seed is field 10 as a varint.
        /// </summary>
        public static GrazerInfo ReadGrazerInfo(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            uint _id = default; double _x = default; double _y = default; double _vx = default; double _vy = default; double _size = default; GrazerMood _mood = default; double _fullness = default; long _pulse_tick = default; uint _seed = default;
            while (r.TryReadTag(out var f, out var wt)) {
                switch (f) {
                    case 1 when wt == WireType.Varint: _id = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Fixed64: _x = r.ReadDouble(); break;
                    case 3 when wt == WireType.Fixed64: _y = r.ReadDouble(); break;
                    case 4 when wt == WireType.Fixed64: _vx = r.ReadDouble(); break;
                    case 5 when wt == WireType.Fixed64: _vy = r.ReadDouble(); break;
                    case 6 when wt == WireType.Fixed64: _size = r.ReadDouble(); break;
                    case 7 when wt == WireType.Varint: _mood = (GrazerMood)r.ReadInt32(); break;
                    case 8 when wt == WireType.Fixed64: _fullness = r.ReadDouble(); break;
                    case 9 when wt == WireType.Varint: _pulse_tick = r.ReadInt64(); break;
                    case 10 when wt == WireType.Varint: _seed = r.ReadUInt32(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new GrazerInfo { Id = _id, X = _x, Y = _y, VX = _vx, VY = _vy, Size = _size, Mood = _mood, Fullness = _fullness, PulseTick = _pulse_tick, Seed = _seed };
        }

        public static ContractViolation? Validate(GrazerInfo m) {
            return null;
        }

        /// <summary>
        /// Code goes out as an int32 only when it is non-default, and Tonnes only when it is
        /// non-zero. A notice holding both defaults therefore encodes to zero bytes.
        /// </summary>
        public static void Write(ProtoWriter w, GrazerNotice m) {
            if (m.Code != default) w.WriteInt32(1, (int)m.Code);
            if (m.Tonnes != 0) w.WriteDouble(2, m.Tonnes);
        }

        /// <summary>
        /// An empty span never yields a tag, so it produces a notice with the default code and 0
        /// tonnes.
        /// </summary>
        public static GrazerNotice ReadGrazerNotice(ReadOnlySpan<byte> data) {
            var r = new ProtoReader(data);
            GrazerNoticeCode _code = default; double _tonnes = default;
            while (r.TryReadTag(out var f, out var wt)) {
                switch (f) {
                    case 1 when wt == WireType.Varint: _code = (GrazerNoticeCode)r.ReadInt32(); break;
                    case 2 when wt == WireType.Fixed64: _tonnes = r.ReadDouble(); break;
                    default: r.Skip(wt); break;
                }
            }
            return new GrazerNotice { Code = _code, Tonnes = _tonnes };
        }

        public static ContractViolation? Validate(GrazerNotice m) {
            return null;
        }

        /// <summary>
        /// Rows are written as repeated length-delimited field-3 entries, each one encoded by the
        /// Write overload that matches the row's type. System and Body are each omitted when they
        /// are zero.
        /// </summary>
        public static void Write(ProtoWriter w, HackManifest m) {
            if (m.System != 0) w.WriteUInt32(1, m.System);
            if (m.Body != 0) w.WriteUInt32(2, m.Body);
            if (m.Rows != null) foreach (var item in m.Rows) w.WriteMessage(3, item, static (s, x) => Write(s, x));
        }

    }
}
