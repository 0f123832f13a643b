/*
 * Encodes, decodes and checks shipyard, ship-skin, skill and storm messages in protobuf binary
 * form, as further overloads of the partial Wire class. Each message gets three methods. A Write
 * overload emits only non-default fields, by field number. A ReadX method loops over tags from a
 * ProtoReader and fills locals that start at the decoded defaults. A Validate overload returns the
 * first ContractViolation it finds, or null. Nested and repeated message fields chain these
 * together: Write hands each element to WriteMessage with a lambda that calls the matching Write
 * overload, and ReadX passes each length-delimited payload span to the element's ReadX. Validate
 * runs the element Validate calls only after its own count checks, and neither Write nor ReadX
 * calls Validate, so callers must run it themselves.
 */
#nullable disable
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol
{
    /// <summary>Binary protobuf codec over the So.Contracts primitives (generated).</summary>
    public static partial class Wire
    {
        /// <summary>
        /// Checks seven caps in a fixed order and returns on the first one exceeded, so a report
        /// that breaks several rules names only the earliest field, starting with Name. A null
        /// member is skipped. The test is strictly greater-than: a 64-character Name passes, while
        /// 65 yields a ContractViolation for ShipScanReport, Name, max_length. For string members,
        /// Length counts UTF-16 code units, not encoded bytes. No nested element checks are made
        /// here.
        /// </summary>
        public static ContractViolation Validate(ShipScanReport m)
        {
            { var _s = m.Name; const int _even = 64; if (_s != null && _s.Length > _even) return new ContractViolation("ShipScanReport", "Name", "max_length"); }
            { var _s = m.Faction; const int _even = 32; if (_s != null && _s.Length > _even) return new ContractViolation("ShipScanReport", "Faction", "max_length"); }
            { var _s = m.HullClass; const int _even = 32; if (_s != null && _s.Length > _even) return new ContractViolation("ShipScanReport", "HullClass", "max_length"); }
            { var _s = m.ModuleKinds; const int _even = 8; if (_s != null && _s.Length > _even) return new ContractViolation("ShipScanReport", "ModuleKinds", "max_length"); }
            { var _s = m.Cargo; const int _even = 16; if (_s != null && _s.Length > _even) return new ContractViolation("ShipScanReport", "Cargo", "max_length"); }
            { var _s = m.Modules; const int _even = 32; if (_s != null && _s.Length > _even) return new ContractViolation("ShipScanReport", "Modules", "max_length"); }
            { var _s = m.Contamination; const int _even = 8; if (_s != null && _s.Length > _even) return new ContractViolation("ShipScanReport", "Contamination", "max_length"); }
            // Null means every checked member is within its cap or absent.
            return null;
        }
        /// <summary>
        /// Writes fields in ascending field-number order and leaves out any field that holds its
        /// default, so a skin with only ShipId set to 7 produces a single varint field 1. Strings
        /// are dropped when null or empty, so null and an empty string cannot be told apart once
        /// read back.
        /// </summary>
        public static void Write(ProtoWriter w, ShipSkin m)
        {
            if (m.ShipId != 0u) w.WriteUInt32(1, m.ShipId);
            if (!string.IsNullOrEmpty(m.HullType)) w.WriteString(2, m.HullType);
            if (!string.IsNullOrEmpty(m.AssetRef)) w.WriteString(3, m.AssetRef);
            // Each look becomes its own length-delimited field 4 entry, in array order, and the
            // lambda binds to the ShipLook overload of Write because x is typed ShipLook. A null
            // Looks array writes nothing, the same as an empty one.
            if (m.Looks != null) foreach (var v in m.Looks) w.WriteMessage<ShipLook>(4, v, (ww, x) => Write(ww, x));
            if (m.Seed != 0) w.WriteInt32(5, m.Seed);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(6, m.Name);
            if (m.Number != 0) w.WriteInt32(7, m.Number);
            if (m.Kills != 0) w.WriteInt32(8, m.Kills);
            if (m.PlayerKills != 0) w.WriteInt32(9, m.PlayerKills);
        }

        /// <summary>
        /// The locals start at the same defaults that Write omits, so any absent field reads back
        /// as 0 or an empty string, never as null.
        /// </summary>
        public static ShipSkin ReadShipSkin(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint _shipId = 0u;
            string _hullType = "";
            string _assetRef = "";
            // Collects repeated field 4 in arrival order. It is turned into an array at the end,
            // so Looks on a decoded skin is never null, only empty.
            List<ShipLook> _rep_Looks = new List<ShipLook>();
            int _seed = 0;
            string _name = "";
            int _number = 0;
            int _kills = 0;
            int _playerKills = 0;
            // Each pass reads one tag. A matched field is assigned, and continue bypasses the Skip
            // call below. An unknown field number, or a wire type other than the expected one,
            // breaks out of the switch and falls through to Skip.
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    // For scalar fields a later occurrence overwrites an earlier one, so if field
                    // 1 appears twice the last value wins.
                    case 1: if (_wt == WireType.Varint) { _shipId = r.ReadUInt32(); continue; } break;
                    case 2: if (_wt == WireType.Len) { _hullType = r.ReadString(); continue; } break;
                    case 3: if (_wt == WireType.Len) { _assetRef = r.ReadString(); continue; } break;
                    // ReadBytesSpan yields the nested payload as a span, and ReadShipLook decodes
                    // it with its own reader; each occurrence appends one element.
                    case 4: if (_wt == WireType.Len) { _rep_Looks.Add(ReadShipLook(r.ReadBytesSpan())); continue; } break;
                    case 5: if (_wt == WireType.Varint) { _seed = r.ReadInt32(); continue; } break;
                    case 6: if (_wt == WireType.Len) { _name = r.ReadString(); continue; } break;
                    case 7: if (_wt == WireType.Varint) { _number = r.ReadInt32(); continue; } break;
                    case 8: if (_wt == WireType.Varint) { _kills = r.ReadInt32(); continue; } break;
                    case 9: if (_wt == WireType.Varint) { _playerKills = r.ReadInt32(); continue; } break;
                    default: break;
                }
                // Reached only when the field was not consumed above. For example, a field 5 sent
                // with the Len wire type is skipped, and Seed stays 0.
                r.Skip(_wt);
            }
            return new ShipSkin { ShipId = _shipId, HullType = _hullType, AssetRef = _assetRef, Looks = _rep_Looks.ToArray(), Seed = _seed, Name = _name, Number = _number, Kills = _kills, PlayerKills = _playerKills };
        }

        /// <summary>
        /// Runs the four own-member caps first and only then each look's own Validate, so an
        /// overlong Name is reported before any fault inside Looks. Looks is capped at 16 elements,
        /// and a 17-element array fails before any element is inspected.
        /// </summary>
        public static ContractViolation Validate(ShipSkin m)
        {
            { var _s = m.HullType; const int _even = 64; if (_s != null && _s.Length > _even) return new ContractViolation("ShipSkin", "HullType", "max_length"); }
            { var _s = m.AssetRef; const int _even = 64; if (_s != null && _s.Length > _even) return new ContractViolation("ShipSkin", "AssetRef", "max_length"); }
            { var _s = m.Looks; const int _even = 16; if (_s != null && _s.Length > _even) return new ContractViolation("ShipSkin", "Looks", "max_length"); }
            { var _s = m.Name; const int _even = 32; if (_s != null && _s.Length > _even) return new ContractViolation("ShipSkin", "Name", "max_length"); }
            // The first non-null result from a look is passed up unchanged, and the remaining
            // looks are not checked.
            if (m.Looks != null) foreach (var _item in m.Looks) { var _v = Validate(_item); if (_v != null) return _v; }
            return null;
        }
        /// <summary>
        /// Each skin is emitted as a separate field 1 entry with no count prefix; the reader
        /// recovers the list length from how many entries arrive.
        /// </summary>
        public static void Write(ProtoWriter w, ShipSkins m)
        {
            if (m.Ships != null) foreach (var v in m.Ships) w.WriteMessage<ShipSkin>(1, v, (ww, x) => Write(ww, x));
        }

        /// <summary>
        /// Builds a fresh reader over the given span. Each field 1 entry with the Len wire type
        /// becomes one decoded skin, and any other tag is skipped.
        /// </summary>
        public static ShipSkins ReadShipSkins(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            List<ShipSkin> _ships = new List<ShipSkin>();
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    case 1: if (_wt == WireType.Len) { _ships.Add(ReadShipSkin(r.ReadBytesSpan())); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            return new ShipSkins { Ships = _ships.ToArray() };
        }

        /// <summary>
        /// The 512 cap is checked before any element, so a 513-element list fails on the count
        /// alone. Otherwise each skin is validated in order until the first failure.
        /// </summary>
        public static ContractViolation Validate(ShipSkins m)
        {
            { var _s = m.Ships; const int _even = 512; if (_s != null && _s.Length > _even) return new ContractViolation("ShipSkins", "Ships", "max_length"); }
            if (m.Ships != null) foreach (var _item in m.Ships) { var _v = Validate(_item); if (_v != null) return _v; }
            return null;
        }
        /// <summary>
        /// Price, PapersFee, PatternPrice, GateCost and BuildSeconds go out as int64 varints, the
        /// four double fields as fixed64, and booleans only when true. For doubles the test is
        /// inequality with 0.0, so -0.0 counts as zero, is left out and reads back as +0.0. NaN
        /// compares unequal to zero and is written.
        /// </summary>
        public static void Write(ProtoWriter w, ShipyardOffer m)
        {
            if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(1, m.HullId);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
            if (m.Price != 0L) w.WriteInt64(3, m.Price);
            if (m.Cargo != 0.0) w.WriteDouble(4, m.Cargo);
            if (!string.IsNullOrEmpty(m.Summary)) w.WriteString(5, m.Summary);
            if (m.Tier != 0) w.WriteInt32(6, m.Tier);
            if (!string.IsNullOrEmpty(m.ClassName)) w.WriteString(7, m.ClassName);
            // Only a true flag is written; false is the reader's default, so leaving it out still
            // round-trips.
            if (m.Ready) w.WriteBool(8, m.Ready);
            if (m.PapersFee != 0L) w.WriteInt64(9, m.PapersFee);
            if (m.StandingOk) w.WriteBool(10, m.StandingOk);
            if (!string.IsNullOrEmpty(m.Maker)) w.WriteString(11, m.Maker);
            if (!string.IsNullOrEmpty(m.Model)) w.WriteString(12, m.Model);
            if (m.PatternPrice != 0L) w.WriteInt64(13, m.PatternPrice);
            if (m.PatternKnown) w.WriteBool(14, m.PatternKnown);
            if (m.Worn) w.WriteBool(15, m.Worn);
            if (m.UsedStock != 0) w.WriteInt32(16, m.UsedStock);
            if (m.BuiltToOrder) w.WriteBool(17, m.BuiltToOrder);
            if (!string.IsNullOrEmpty(m.GateLabel)) w.WriteString(18, m.GateLabel);
            if (m.GateUnits != 0.0) w.WriteDouble(19, m.GateUnits);
            if (m.GateHeld != 0.0) w.WriteDouble(20, m.GateHeld);
            if (m.GateListed != 0.0) w.WriteDouble(21, m.GateListed);
            if (m.GateCost != 0L) w.WriteInt64(22, m.GateCost);
            if (m.BuildSeconds != 0L) w.WriteInt64(23, m.BuildSeconds);
            if (m.Equipped) w.WriteBool(24, m.Equipped);
        }

        /// <summary>
        /// Mirrors the Write field table. The wire type expected for each field must match what
        /// Write uses, Fixed64 for doubles and Varint for integers and bools; otherwise the value
        /// is skipped and its default kept.
        /// </summary>
        public static ShipyardOffer ReadShipyardOffer(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            string _hullId = "";
            string _name = "";
            long _price = 0L;
            double _cargo = 0.0;
            string _summary = "";
            int _tier = 0;
            string _className = "";
            bool _ready = false;
            long _papersFee = 0L;
            bool _standingOk = false;
            string _maker = "";
            string _model = "";
            long _patternPrice = 0L;
            bool _patternKnown = false;
            bool _worn = false;
            int _usedStock = 0;
            bool _builtToOrder = false;
            string _gateLabel = "";
            double _gateUnits = 0.0;
            double _gateHeld = 0.0;
            double _gateListed = 0.0;
            long _gateCost = 0L;
            long _buildSeconds = 0L;
            bool _equipped = false;
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    case 1: if (_wt == WireType.Len) { _hullId = r.ReadString(); continue; } break;
                    case 2: if (_wt == WireType.Len) { _name = r.ReadString(); continue; } break;
                    case 3: if (_wt == WireType.Varint) { _price = r.ReadInt64(); continue; } break;
                    // A field 4 that arrives as a Varint rather than Fixed64 does not match, so it
                    // is skipped and Cargo stays 0.0.
                    case 4: if (_wt == WireType.Fixed64) { _cargo = r.ReadDouble(); continue; } break;
                    case 5: if (_wt == WireType.Len) { _summary = r.ReadString(); continue; } break;
                    case 6: if (_wt == WireType.Varint) { _tier = r.ReadInt32(); continue; } break;
                    case 7: if (_wt == WireType.Len) { _className = r.ReadString(); continue; } break;
                    case 8: if (_wt == WireType.Varint) { _ready = r.ReadBool(); continue; } break;
                    case 9: if (_wt == WireType.Varint) { _papersFee = r.ReadInt64(); continue; } break;
                    case 10: if (_wt == WireType.Varint) { _standingOk = r.ReadBool(); continue; } break;
                    case 11: if (_wt == WireType.Len) { _maker = r.ReadString(); continue; } break;
                    case 12: if (_wt == WireType.Len) { _model = r.ReadString(); continue; } break;
                    case 13: if (_wt == WireType.Varint) { _patternPrice = r.ReadInt64(); continue; } break;
                    case 14: if (_wt == WireType.Varint) { _patternKnown = r.ReadBool(); continue; } break;
                    case 15: if (_wt == WireType.Varint) { _worn = r.ReadBool(); continue; } break;
                    case 16: if (_wt == WireType.Varint) { _usedStock = r.ReadInt32(); continue; } break;
                    case 17: if (_wt == WireType.Varint) { _builtToOrder = r.ReadBool(); continue; } break;
                    case 18: if (_wt == WireType.Len) { _gateLabel = r.ReadString(); continue; } break;
                    case 19: if (_wt == WireType.Fixed64) { _gateUnits = r.ReadDouble(); continue; } break;
                    case 20: if (_wt == WireType.Fixed64) { _gateHeld = r.ReadDouble(); continue; } break;
                    case 21: if (_wt == WireType.Fixed64) { _gateListed = r.ReadDouble(); continue; } break;
                    case 22: if (_wt == WireType.Varint) { _gateCost = r.ReadInt64(); continue; } break;
                    case 23: if (_wt == WireType.Varint) { _buildSeconds = r.ReadInt64(); continue; } break;
                    case 24: if (_wt == WireType.Varint) { _equipped = r.ReadBool(); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            // All 24 members are assigned from the locals, so any field absent from the payload
            // takes its local's starting value.
            return new ShipyardOffer
            {
                HullId = _hullId, Name = _name, Price = _price, Cargo = _cargo, Summary = _summary, Tier = _tier,
                ClassName = _className, Ready = _ready, PapersFee = _papersFee, StandingOk = _standingOk,
                Maker = _maker, Model = _model, PatternPrice = _patternPrice, PatternKnown = _patternKnown,
                Worn = _worn, UsedStock = _usedStock, BuiltToOrder = _builtToOrder, GateLabel = _gateLabel,
                GateUnits = _gateUnits, GateHeld = _gateHeld, GateListed = _gateListed, GateCost = _gateCost,
                BuildSeconds = _buildSeconds, Equipped = _equipped
            };
        }

        /// <summary>
        /// Only the seven string members have caps; numeric and bool members are not range-checked,
        /// so a negative Price or UsedStock passes. Checks run in the order shown and stop at the
        /// first exceeded cap. For example, a 49-character Name fails, while a 160-character
        /// Summary passes.
        /// </summary>
        public static ContractViolation Validate(ShipyardOffer m)
        {
            { var _s = m.HullId; const int _even = 64; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardOffer", "HullId", "max_length"); }
            { var _s = m.Name; const int _even = 48; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardOffer", "Name", "max_length"); }
            { var _s = m.Summary; const int _even = 160; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardOffer", "Summary", "max_length"); }
            { var _s = m.ClassName; const int _even = 32; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardOffer", "ClassName", "max_length"); }
            { var _s = m.Maker; const int _even = 32; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardOffer", "Maker", "max_length"); }
            { var _s = m.Model; const int _even = 48; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardOffer", "Model", "max_length"); }
            { var _s = m.GateLabel; const int _even = 8; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardOffer", "GateLabel", "max_length"); }
            return null;
        }
        /// <summary>
        /// A Guid.Empty CommandId is omitted entirely, so that query encodes to zero bytes and
        /// reads back with Guid.Empty.
        /// </summary>
        public static void Write(ProtoWriter w, ShipyardQuery m)
        {
            if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        }

        /// <summary>
        /// Reads only field 1; if the bytes contain no field 1, the result has Guid.Empty.
        /// </summary>
        public static ShipyardQuery ReadShipyardQuery(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            Guid _commandId = Guid.Empty;
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    // The guid is expected as a length-delimited field. Its byte layout inside the
                    // payload is left to ReadGuid, which must agree with WriteGuid.
                    case 1: if (_wt == WireType.Len) { _commandId = r.ReadGuid(); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            return new ShipyardQuery { CommandId = _commandId };
        }

        /// <summary>
        /// The query has no capped members, so this returns null for every query.
        /// </summary>
        public static ContractViolation Validate(ShipyardQuery m)
        {
            return null;
        }
        /// <summary>
        /// Offers go out as repeated field 3 and listings as field 6. Field number 5 is not
        /// emitted, and the reader sends any incoming tag 5 through its default case to Skip.
        /// </summary>
        public static void Write(ProtoWriter w, ShipyardView m)
        {
            if (m.SystemId != 0u) w.WriteUInt32(1, m.SystemId);
            if (m.BodyId != 0u) w.WriteUInt32(2, m.BodyId);
            if (m.Offers != null) foreach (var v in m.Offers) w.WriteMessage<ShipyardOffer>(3, v, (ww, x) => Write(ww, x));
            if (m.Owned != 0) w.WriteInt32(4, m.Owned);
            // The lambda binds to the ShipListingInfo overload of Write through the element type.
            if (m.Listings != null) foreach (var v in m.Listings) w.WriteMessage<ShipListingInfo>(6, v, (ww, x) => Write(ww, x));
            if (!string.IsNullOrEmpty(m.LockReason)) w.WriteString(7, m.LockReason);
        }

        /// <summary>
        /// SystemId, BodyId, Owned and LockReason keep their last occurrence, while Offers and
        /// Listings accumulate.
        /// </summary>
        public static ShipyardView ReadShipyardView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint _systemId = 0u;
            uint _bodyId = 0u;
            List<ShipyardOffer> _offers = new List<ShipyardOffer>();
            int _owned = 0;
            List<ShipListingInfo> _listings = new List<ShipListingInfo>();
            string _lockReason = "";
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    case 1: if (_wt == WireType.Varint) { _systemId = r.ReadUInt32(); continue; } break;
                    case 2: if (_wt == WireType.Varint) { _bodyId = r.ReadUInt32(); continue; } break;
                    // Offers and listings may interleave on the wire, and each list keeps its own
                    // arrival order.
                    case 3: if (_wt == WireType.Len) { _offers.Add(ReadShipyardOffer(r.ReadBytesSpan())); continue; } break;
                    case 4: if (_wt == WireType.Varint) { _owned = r.ReadInt32(); continue; } break;
                    case 6: if (_wt == WireType.Len) { _listings.Add(ReadShipListingInfo(r.ReadBytesSpan())); continue; } break;
                    case 7: if (_wt == WireType.Len) { _lockReason = r.ReadString(); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            return new ShipyardView { SystemId = _systemId, BodyId = _bodyId, Offers = _offers.ToArray(), Owned = _owned, Listings = _listings.ToArray(), LockReason = _lockReason };
        }

        /// <summary>
        /// The caps on Offers, Listings and LockReason are all checked before any element, then
        /// every offer, then every listing. So an overlong LockReason is reported ahead of a faulty
        /// offer. More than 96 offers or 32 listings fails without inspecting elements.
        /// </summary>
        public static ContractViolation Validate(ShipyardView m)
        {
            { var _s = m.Offers; const int _even = 96; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardView", "Offers", "max_length"); }
            { var _s = m.Listings; const int _even = 32; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardView", "Listings", "max_length"); }
            { var _s = m.LockReason; const int _even = 96; if (_s != null && _s.Length > _even) return new ContractViolation("ShipyardView", "LockReason", "max_length"); }
            if (m.Offers != null) foreach (var _item in m.Offers) { var _v = Validate(_item); if (_v != null) return _v; }
            if (m.Listings != null) foreach (var _item in m.Listings) { var _v = Validate(_item); if (_v != null) return _v; }
            return null;
        }
        /// <summary>
        /// The phase enum is cast to int and written as an int32 varint, and its default, numeric
        /// value 0, is omitted. The three tick fields are int64 varints, also omitted when 0.
        /// </summary>
        public static void Write(ProtoWriter w, ShreddingNotice m)
        {
            if (m.Phase != default(ShreddingPhaseCode)) w.WriteInt32(1, (int)m.Phase);
            if (m.SystemId != 0u) w.WriteUInt32(2, m.SystemId);
            if (!string.IsNullOrEmpty(m.SystemName)) w.WriteString(3, m.SystemName);
            if (m.FlareOrbitTick != 0L) w.WriteInt64(4, m.FlareOrbitTick);
            if (m.FlareEndOrbitTick != 0L) w.WriteInt64(5, m.FlareEndOrbitTick);
            if (m.DebrisEndOrbitTick != 0L) w.WriteInt64(6, m.DebrisEndOrbitTick);
        }

        /// <summary>
        /// Ticks default to 0 when absent, so a notice without FlareEndOrbitTick cannot be told
        /// apart from one that set it to 0.
        /// </summary>
        public static ShreddingNotice ReadShreddingNotice(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            ShreddingPhaseCode _phase = default(ShreddingPhaseCode);
            uint _systemId = 0u;
            string _systemName = "";
            long _flareOrbitTick = 0L;
            long _flareEndOrbitTick = 0L;
            long _debrisEndOrbitTick = 0L;
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    // The decoded int is cast straight to ShreddingPhaseCode with no range check,
                    // so a number that matches no declared member is kept as that raw value, not
                    // rejected.
                    case 1: if (_wt == WireType.Varint) { _phase = (ShreddingPhaseCode)r.ReadInt32(); continue; } break;
                    case 2: if (_wt == WireType.Varint) { _systemId = r.ReadUInt32(); continue; } break;
                    case 3: if (_wt == WireType.Len) { _systemName = r.ReadString(); continue; } break;
                    case 4: if (_wt == WireType.Varint) { _flareOrbitTick = r.ReadInt64(); continue; } break;
                    case 5: if (_wt == WireType.Varint) { _flareEndOrbitTick = r.ReadInt64(); continue; } break;
                    case 6: if (_wt == WireType.Varint) { _debrisEndOrbitTick = r.ReadInt64(); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            return new ShreddingNotice { Phase = _phase, SystemId = _systemId, SystemName = _systemName, FlareOrbitTick = _flareOrbitTick, FlareEndOrbitTick = _flareEndOrbitTick, DebrisEndOrbitTick = _debrisEndOrbitTick };
        }

        /// <summary>
        /// Only SystemName has a cap; the tick fields are not checked, either alone or against each
        /// other.
        /// </summary>
        public static ContractViolation Validate(ShreddingNotice m)
        {
            { var _s = m.SystemName; const int _even = 64; if (_s != null && _s.Length > _even) return new ContractViolation("ShreddingNotice", "SystemName", "max_length"); }
            return null;
        }
        /// <summary>
        /// Source follows the same enum-as-int32 rule as the phase in ShreddingNotice, and First is
        /// written only when true.
        /// </summary>
        public static void Write(ProtoWriter w, SignalReading m)
        {
            if (m.SystemId != 0u) w.WriteUInt32(1, m.SystemId);
            if (m.Source != default(SignalSourceCode)) w.WriteInt32(2, (int)m.Source);
            if (m.LeadSystem != 0u) w.WriteUInt32(3, m.LeadSystem);
            if (m.LeadJumps != 0) w.WriteInt32(4, m.LeadJumps);
            if (m.First) w.WriteBool(5, m.First);
        }

        /// <summary>
        /// Fields 1 to 5 map one-to-one to the members, and anything else is skipped.
        /// </summary>
        public static SignalReading ReadSignalReading(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint _systemId = 0u;
            SignalSourceCode _source = default(SignalSourceCode);
            uint _leadSystem = 0u;
            int _leadJumps = 0;
            bool _first = false;
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    case 1: if (_wt == WireType.Varint) { _systemId = r.ReadUInt32(); continue; } break;
                    // As with the phase, any int is accepted and cast to SignalSourceCode.
                    case 2: if (_wt == WireType.Varint) { _source = (SignalSourceCode)r.ReadInt32(); continue; } break;
                    case 3: if (_wt == WireType.Varint) { _leadSystem = r.ReadUInt32(); continue; } break;
                    case 4: if (_wt == WireType.Varint) { _leadJumps = r.ReadInt32(); continue; } break;
                    case 5: if (_wt == WireType.Varint) { _first = r.ReadBool(); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            return new SignalReading { SystemId = _systemId, Source = _source, LeadSystem = _leadSystem, LeadJumps = _leadJumps, First = _first };
        }

        /// <summary>
        /// No member of SignalReading is checked, so this returns null for every reading.
        /// </summary>
        public static ContractViolation Validate(SignalReading m)
        {
            return null;
        }
        /// <summary>
        /// X, Y and Radius are doubles written as fixed64 only when they differ from 0.0. A storm
        /// at the origin with radius 0 and Active false writes only SystemId and Seed, and only
        /// those that are non-zero.
        /// </summary>
        public static void Write(ProtoWriter w, SiteStorm m)
        {
            if (m.SystemId != 0u) w.WriteUInt32(1, m.SystemId);
            if (m.Seed != 0u) w.WriteUInt32(2, m.Seed);
            if (m.X != 0.0) w.WriteDouble(3, m.X);
            if (m.Y != 0.0) w.WriteDouble(4, m.Y);
            if (m.Radius != 0.0) w.WriteDouble(5, m.Radius);
            if (m.Active) w.WriteBool(6, m.Active);
        }

        /// <summary>
        /// Doubles are accepted only with the Fixed64 wire type and integers only as Varint; any
        /// mismatch leaves the default.
        /// </summary>
        public static SiteStorm ReadSiteStorm(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            uint _systemId = 0u;
            uint _seed = 0u;
            double _x = 0.0;
            double _y = 0.0;
            double _radius = 0.0;
            bool _active = false;
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    case 1: if (_wt == WireType.Varint) { _systemId = r.ReadUInt32(); continue; } break;
                    case 2: if (_wt == WireType.Varint) { _seed = r.ReadUInt32(); continue; } break;
                    case 3: if (_wt == WireType.Fixed64) { _x = r.ReadDouble(); continue; } break;
                    case 4: if (_wt == WireType.Fixed64) { _y = r.ReadDouble(); continue; } break;
                    case 5: if (_wt == WireType.Fixed64) { _radius = r.ReadDouble(); continue; } break;
                    case 6: if (_wt == WireType.Varint) { _active = r.ReadBool(); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            return new SiteStorm { SystemId = _systemId, Seed = _seed, X = _x, Y = _y, Radius = _radius, Active = _active };
        }

        /// <summary>
        /// Nothing is range-checked, including a negative Radius, so this returns null for every
        /// storm.
        /// </summary>
        public static ContractViolation Validate(SiteStorm m)
        {
            return null;
        }
        /// <summary>
        /// Skill is omitted when null or empty, and Rank and Xp are omitted at 0, with Xp going out
        /// as an int64 varint.
        /// </summary>
        public static void Write(ProtoWriter w, SkillEntry m)
        {
            if (!string.IsNullOrEmpty(m.Skill)) w.WriteString(1, m.Skill);
            if (m.Rank != 0) w.WriteInt32(2, m.Rank);
            if (m.Xp != 0L) w.WriteInt64(3, m.Xp);
        }

        /// <summary>
        /// Skill defaults to an empty string, and Rank and Xp to 0, when their fields are absent.
        /// </summary>
        public static SkillEntry ReadSkillEntry(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            string _skill = "";
            int _rank = 0;
            long _xp = 0L;
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    case 1: if (_wt == WireType.Len) { _skill = r.ReadString(); continue; } break;
                    case 2: if (_wt == WireType.Varint) { _rank = r.ReadInt32(); continue; } break;
                    case 3: if (_wt == WireType.Varint) { _xp = r.ReadInt64(); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            return new SkillEntry { Skill = _skill, Rank = _rank, Xp = _xp };
        }

        /// <summary>
        /// Only the length of the Skill name is capped, at 64.
        /// </summary>
        public static ContractViolation Validate(SkillEntry m)
        {
            { var _s = m.Skill; const int _even = 64; if (_s != null && _s.Length > _even) return new ContractViolation("SkillEntry", "Skill", "max_length"); }
            return null;
        }
        /// <summary>
        /// Skills and selections go out as repeated nested messages under fields 1 and 2.
        /// </summary>
        public static void Write(ProtoWriter w, SkillSheet m)
        {
            if (m.Skills != null) foreach (var v in m.Skills) w.WriteMessage<SkillEntry>(1, v, (ww, x) => Write(ww, x));
            if (m.Selected != null) foreach (var v in m.Selected) w.WriteMessage<TreeSelection>(2, v, (ww, x) => Write(ww, x));
            // Unlike single string fields, each Encountered element is written with no
            // empty-string test, so empty entries are still emitted and keep their position in the
            // list.
            if (m.Encountered != null) foreach (var s in m.Encountered) w.WriteString(3, s);
        }

        /// <summary>
        /// Three independent lists are filled as their field numbers arrive; each becomes a
        /// non-null array, empty when no entries were seen.
        /// </summary>
        public static SkillSheet ReadSkillSheet(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            List<SkillEntry> _skills = new List<SkillEntry>();
            List<TreeSelection> _selected = new List<TreeSelection>();
            List<string> _encountered = new List<string>();
            while (r.TryReadTag(out int _f, out var _wt))
            {
                switch (_f)
                {
                    case 1: if (_wt == WireType.Len) { _skills.Add(ReadSkillEntry(r.ReadBytesSpan())); continue; } break;
                    case 2: if (_wt == WireType.Len) { _selected.Add(ReadTreeSelection(r.ReadBytesSpan())); continue; } break;
                    // Each field 3 occurrence appends one string, so duplicates are kept.
                    case 3: if (_wt == WireType.Len) { _encountered.Add(r.ReadString()); continue; } break;
                    default: break;
                }
                r.Skip(_wt);
            }
            return new SkillSheet { Skills = _skills.ToArray(), Selected = _selected.ToArray(), Encountered = _encountered.ToArray() };
        }

        /// <summary>
        /// Caps the three list counts at 256, 32 and 1024 before any element check. Then it
        /// validates each skill entry and each tree selection in turn. Encountered is only counted
        /// here, with no per-item length check.
        /// </summary>
        public static ContractViolation Validate(SkillSheet m)
        {
            { var _s = m.Skills; const int _even = 256; if (_s != null && _s.Length > _even) return new ContractViolation("SkillSheet", "Skills", "max_length"); }
            { var _s = m.Selected; const int _even = 32; if (_s != null && _s.Length > _even) return new ContractViolation("SkillSheet", "Selected", "max_length"); }
            { var _s = m.Encountered; const int _even = 1024; if (_s != null && _s.Length > _even) return new ContractViolation("SkillSheet", "Encountered", "max_length"); }
            if (m.Skills != null) foreach (var _item in m.Skills) { var _v = Validate(_item); if (_v != null) return _v; }
            if (m.Selected != null) foreach (var _item in m.Selected) { var _v = Validate(_item); if (_v != null) return _v; }
            return null;
        }
        /// <summary>
        /// Mode is the only field. At its default, numeric value 0, nothing is written, so that
        /// command encodes to an empty payload.
        /// </summary>
        public static void Write(ProtoWriter w, SkimCommand m)
        {
            if (m.Mode != default(SkimModeCode)) w.WriteInt32(1, (int)m.Mode);
        }
    }
}
