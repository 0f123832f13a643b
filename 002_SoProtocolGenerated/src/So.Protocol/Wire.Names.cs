/*
 * Encodes, decodes and bounds-checks a set of protobuf-style messages as overloads on the shared
 * static Wire class. Most types here have three members: a Write that emits each non-default field
 * under a fixed tag, a Read that loops over tags and fills locals before building the object, and
 * a Validate that enforces size limits and recurses into nested messages. Read accepts a field
 * only when its wire type matches what the writer uses. It skips any other wire type or unknown
 * tag, so the field keeps its default. Defaults written by Write are left out, and Read restores
 * them from its initial local values, so such fields round-trip unchanged.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol
{
    public static partial class Wire
    {
        /// <summary>
        /// Builds a MarketView from one encoded message. Each field starts at its wire default, and
        /// the loop overwrites it as tags arrive. Repeated fields collect every occurrence in
        /// arrival order. Nested entries are decoded through the matching Read overload on their
        /// own byte slice.
        /// </summary>
        public static MarketView ReadMarketView(ReadOnlySpan<byte> data)
        {
            // The reader only sees this span, so decoding stops at the end of this message's bytes
            // even when it is nested inside a larger buffer.
            var r = new ProtoReader(data);
            // These starting values are what the result carries for any field that never appears.
            // Strings start as "" rather than null, and lists start empty, so the returned arrays
            // are never null.
            var systemId = 0u;
            var bodyId = 0u;
            var klass = (MarketClassCode)0;
            // Lists grow as repeated tags arrive and are turned into arrays only once, when the
            // result is built.
            var lines = new List<MarketLine>();
            var hold = new List<CargoLine>();
            var holdCapacity = (double)0;
            var saleFee = (double)0;
            var basicListOnly = false;
            var speakerDiscount = (double)0;
            var lockReason = "";
            var makers = new List<MakerLine>();
            var orders = new List<MakerOrderInfo>();
            var scienceKind = "";
            var traitLine = "";
            // Each pass consumes exactly one field: a matching case reads the value, and every
            // other path calls Skip. The loop ends when TryReadTag finds no further tag in the
            // span.
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        // For a single-valued field, a later occurrence of the same tag overwrites
                        // an earlier one, so the last value wins.
                        if (wire == WireType.Varint) { systemId = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Varint) { bodyId = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 3:
                        // The cast keeps any integer, including one that matches no named member
                        // of MarketClassCode; nothing here checks the range.
                        if (wire == WireType.Varint) { klass = (MarketClassCode)r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 4:
                        // ReadBytesSpan yields the length-prefixed payload, which ReadMarketLine
                        // parses as its own message. Three tag-4 records in the input give a Lines
                        // array of three entries, in the same order.
                        if (wire == WireType.Len) { lines.Add(ReadMarketLine(r.ReadBytesSpan())); }
                        else { r.Skip(wire); }
                        break;
                    case 5:
                        if (wire == WireType.Len) { hold.Add(ReadCargoLine(r.ReadBytesSpan())); }
                        else { r.Skip(wire); }
                        break;
                    case 6:
                        // Doubles arrive as fixed 8-byte values, so only the Fixed64 wire type is
                        // accepted. A varint under tag 6 would be skipped, and HoldCapacity would
                        // stay 0.
                        if (wire == WireType.Fixed64) { holdCapacity = r.ReadDouble(); }
                        else { r.Skip(wire); }
                        break;
                    case 7:
                        if (wire == WireType.Fixed64) { saleFee = r.ReadDouble(); }
                        else { r.Skip(wire); }
                        break;
                    case 8:
                        // Booleans travel as varints; ReadBool turns the decoded number into true
                        // or false.
                        if (wire == WireType.Varint) { basicListOnly = r.ReadBool(); }
                        else { r.Skip(wire); }
                        break;
                    case 9:
                        if (wire == WireType.Fixed64) { speakerDiscount = r.ReadDouble(); }
                        else { r.Skip(wire); }
                        break;
                    case 10:
                        // A length-delimited string replaces any earlier tag-10 value. An absent
                        // tag leaves "" in place.
                        if (wire == WireType.Len) { lockReason = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 11:
                        if (wire == WireType.Len) { makers.Add(ReadMakerLine(r.ReadBytesSpan())); }
                        else { r.Skip(wire); }
                        break;
                    case 12:
                        if (wire == WireType.Len) { orders.Add(ReadMakerOrderInfo(r.ReadBytesSpan())); }
                        else { r.Skip(wire); }
                        break;
                    case 13:
                        if (wire == WireType.Len) { scienceKind = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 14:
                        if (wire == WireType.Len) { traitLine = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    // Unknown tags are skipped by wire type rather than rejected, so input
                    // carrying extra fields still parses into the known ones.
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            // Arrays are created here from the lists, so the object receives fixed-size copies of
            // everything collected.
            return new MarketView
            {
                SystemId = systemId,
                BodyId = bodyId,
                Class = klass,
                Lines = lines.ToArray(),
                Hold = hold.ToArray(),
                HoldCapacity = holdCapacity,
                SaleFee = saleFee,
                BasicListOnly = basicListOnly,
                SpeakerDiscount = speakerDiscount,
                LockReason = lockReason,
                Makers = makers.ToArray(),
                Orders = orders.ToArray(),
                ScienceKind = scienceKind,
                TraitLine = traitLine,
            };
        }

        /// <summary>
        /// Returns the first broken limit, or null when every check passes. Own-field limits are
        /// checked first, in declaration order, and only then are nested entries validated in
        /// Lines, Hold, Makers, Orders order. With 65 lines and an oversized LockReason, the result
        /// names Lines, because that check runs earlier.
        /// </summary>
        public static ContractViolation? Validate(MarketView m)
        {
            // The property pattern matches only a non-null array longer than 64, so a null Lines
            // passes this check and is also skipped by the child loop below.
            if (m.Lines is { Length: > 64 })
                return new ContractViolation(nameof(MarketView), nameof(m.Lines), "max_length");
            if (m.Hold is { Length: > 64 })
                return new ContractViolation(nameof(MarketView), nameof(m.Hold), "max_length");
            // For strings, Length counts UTF-16 code units, not bytes on the wire. A 96-character
            // reason passes and a 97-character one fails.
            if (m.LockReason is { Length: > 96 })
                return new ContractViolation(nameof(MarketView), nameof(m.LockReason), "max_length");
            if (m.Makers is { Length: > 160 })
                return new ContractViolation(nameof(MarketView), nameof(m.Makers), "max_length");
            if (m.Orders is { Length: > 16 })
                return new ContractViolation(nameof(MarketView), nameof(m.Orders), "max_length");
            if (m.ScienceKind is { Length: > 16 })
                return new ContractViolation(nameof(MarketView), nameof(m.ScienceKind), "max_length");
            if (m.TraitLine is { Length: > 160 })
                return new ContractViolation(nameof(MarketView), nameof(m.TraitLine), "max_length");
            // Children are checked only after all of the message's own limits, and the first child
            // violation is returned without looking at later children.
            if (m.Lines is not null)
            {
                foreach (var child in m.Lines)
                {
                    var v = Validate(child);
                    if (v is not null) return v;
                }
            }
            if (m.Hold is not null)
            {
                foreach (var child in m.Hold)
                {
                    var v = Validate(child);
                    if (v is not null) return v;
                }
            }
            if (m.Makers is not null)
            {
                foreach (var child in m.Makers)
                {
                    var v = Validate(child);
                    if (v is not null) return v;
                }
            }
            if (m.Orders is not null)
            {
                foreach (var child in m.Orders)
                {
                    var v = Validate(child);
                    if (v is not null) return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Emits only non-default fields. An empty Guid and a null Systems array produce no bytes
        /// at all.
        /// </summary>
        public static void Write(ProtoWriter w, MarshalCourse m)
        {
            if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
            // Each system ID goes out as its own tag-2 varint record, one after another in array
            // order. A null or empty array writes nothing.
            if (m.Systems is not null)
            {
                foreach (var item in m.Systems)
                    w.WriteUInt32(2, item);
            }
        }

        /// <summary>
        /// Decodes a MarshalCourse; a message without tag 1 yields an empty Guid, and a message
        /// without tag 2 yields an empty Systems array.
        /// </summary>
        public static MarshalCourse ReadMarshalCourse(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var commandId = new Guid();
            var systems = new List<uint>();
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        // The Guid is carried as a length-delimited field, so only the Len wire
                        // type is read here.
                        if (wire == WireType.Len) { commandId = r.ReadGuid(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        // Takes one system per tag occurrence and appends it, keeping wire order.
                        // A tag-2 record with the Len wire type is skipped rather than unpacked.
                        if (wire == WireType.Varint) { systems.Add(r.ReadUInt32()); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new MarshalCourse
            {
                CommandId = commandId,
                Systems = systems.ToArray(),
            };
        }

        /// <summary>
        /// Allows at most six systems: [1,2,3,4,5,6] passes, and a seventh entry returns a Systems
        /// max_length violation. A null array passes.
        /// </summary>
        public static ContractViolation? Validate(MarshalCourse m)
        {
            if (m.Systems is { Length: > 6 })
                return new ContractViolation(nameof(MarshalCourse), nameof(m.Systems), "max_length");
            return null;
        }

        /// <summary>
        /// Writes tags 1 through 7 in order, skipping null or empty strings, zero numbers and
        /// false. A null OfferId and "" therefore encode identically, and both read back as "".
        /// </summary>
        public static void Write(ProtoWriter w, MercenaryOfferInfo m)
        {
            if (!string.IsNullOrEmpty(m.OfferId)) w.WriteString(1, m.OfferId);
            if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(2, m.HullId);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
            // A zero Tier is left off the wire, and Read restores it as its default of 0.
            if (m.Tier != 0) w.WriteInt32(4, m.Tier);
            if (m.Wage != 0) w.WriteInt64(5, m.Wage);
            // Only true is written, because Read already treats a missing tag 6 as false.
            if (m.Agent) w.WriteBool(6, m.Agent);
            if (!string.IsNullOrEmpty(m.Locked)) w.WriteString(7, m.Locked);
        }

        /// <summary>
        /// Decodes a MercenaryOfferInfo from its own span. String fields default to "", so a
        /// decoded offer never has null strings.
        /// </summary>
        public static MercenaryOfferInfo ReadMercenaryOfferInfo(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var offerId = "";
            var hullId = "";
            var name = "";
            var tier = 0;
            // Wage is 64-bit, matching the WriteInt64 used for tag 5.
            var wage = 0L;
            var agent = false;
            var locked = "";
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Len) { offerId = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Len) { hullId = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 3:
                        if (wire == WireType.Len) { name = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 4:
                        if (wire == WireType.Varint) { tier = r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 5:
                        // Reads the wage as a 64-bit varint, so values beyond the Int32 range
                        // survive the round trip.
                        if (wire == WireType.Varint) { wage = r.ReadInt64(); }
                        else { r.Skip(wire); }
                        break;
                    case 6:
                        if (wire == WireType.Varint) { agent = r.ReadBool(); }
                        else { r.Skip(wire); }
                        break;
                    case 7:
                        if (wire == WireType.Len) { locked = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            // Every field is assigned, whether or not its tag appeared, so absent fields carry the
            // defaults set above.
            return new MercenaryOfferInfo
            {
                OfferId = offerId,
                HullId = hullId,
                Name = name,
                Tier = tier,
                Wage = wage,
                Agent = agent,
                Locked = locked,
            };
        }

        /// <summary>
        /// Checks string limits in order OfferId, HullId, Name, Locked and stops at the first
        /// failure. A 33-character Name fails even though the other strings may be up to 64
        /// characters long. Tier, Wage and Agent have no limits.
        /// </summary>
        public static ContractViolation? Validate(MercenaryOfferInfo m)
        {
            if (m.OfferId is { Length: > 64 })
                return new ContractViolation(nameof(MercenaryOfferInfo), nameof(m.OfferId), "max_length");
            if (m.HullId is { Length: > 64 })
                return new ContractViolation(nameof(MercenaryOfferInfo), nameof(m.HullId), "max_length");
            if (m.Name is { Length: > 32 })
                return new ContractViolation(nameof(MercenaryOfferInfo), nameof(m.Name), "max_length");
            if (m.Locked is { Length: > 64 })
                return new ContractViolation(nameof(MercenaryOfferInfo), nameof(m.Locked), "max_length");
            return null;
        }

        /// <summary>
        /// Writes the two-field cue; a cue with the zero kind and zero strength writes nothing.
        /// </summary>
        public static void Write(ProtoWriter w, MusicCue m)
        {
            // The enum is sent as its integer value, and the member whose value is 0 is omitted
            // because that is also what Read starts with.
            if (m.Kind != default) w.WriteInt32(1, (int)m.Kind);
            if (m.Strength != 0) w.WriteInt32(2, m.Strength);
        }

        /// <summary>
        /// Decodes a MusicCue; both fields are varints, and any other wire type under tags 1 or 2
        /// is skipped.
        /// </summary>
        public static MusicCue ReadMusicCue(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var kind = (MusicCueKind)0;
            var strength = 0;
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Varint) { kind = (MusicCueKind)r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Varint) { strength = r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new MusicCue
            {
                Kind = kind,
                Strength = strength,
            };
        }

        /// <summary>
        /// MusicCue has no limits to check, so this always returns null.
        /// </summary>
        public static ContractViolation? Validate(MusicCue m)
        {
            return null;
        }

        /// <summary>
        /// Writes the slot number and name, then each fitted module as a nested message under tag
        /// 3, in array order.
        /// </summary>
        public static void Write(ProtoWriter w, NamedLayout m)
        {
            if (m.Slot != 0) w.WriteInt32(1, m.Slot);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
            if (m.Modules is not null)
            {
                // The static lambda captures nothing. It casts its first argument back to
                // ProtoWriter and lets overload resolution pick the Write for FittedModule.
                foreach (var item in m.Modules)
                    w.WriteMessage(3, item, static (s, v) => Write((ProtoWriter)s!, v));
            }
        }

        /// <summary>
        /// Decodes a NamedLayout. Each tag-3 payload is parsed by ReadFittedModule and appended, so
        /// module order matches wire order.
        /// </summary>
        public static NamedLayout ReadNamedLayout(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var slot = 0;
            var name = "";
            var modules = new List<FittedModule>();
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Varint) { slot = r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Len) { name = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 3:
                        // A module slice is parsed independently, so an unknown tag inside a
                        // module is skipped there and does not affect the outer loop.
                        if (wire == WireType.Len) { modules.Add(ReadFittedModule(r.ReadBytesSpan())); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new NamedLayout
            {
                Slot = slot,
                Name = name,
                Modules = modules.ToArray(),
            };
        }

        /// <summary>
        /// Rejects a Name over 64 characters or more than 64 modules, then validates each module in
        /// order and returns the first module violation.
        /// </summary>
        public static ContractViolation? Validate(NamedLayout m)
        {
            if (m.Name is { Length: > 64 })
                return new ContractViolation(nameof(NamedLayout), nameof(m.Name), "max_length");
            if (m.Modules is { Length: > 64 })
                return new ContractViolation(nameof(NamedLayout), nameof(m.Modules), "max_length");
            if (m.Modules is not null)
            {
                foreach (var child in m.Modules)
                {
                    var v = Validate(child);
                    if (v is not null) return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the language number, the historic flag and, when present, the native text as a
        /// nested message.
        /// </summary>
        public static void Write(ProtoWriter w, NameLayer m)
        {
            if (m.Language != 0) w.WriteUInt32(1, m.Language);
            if (m.Historic) w.WriteBool(2, m.Historic);
            // A null Native writes no tag 3, which Read turns back into null rather than an empty
            // object.
            if (m.Native is not null) w.WriteMessage(3, m.Native, static (s, v) => Write((ProtoWriter)s!, v));
        }

        /// <summary>
        /// Decodes a NameLayer; Native stays null unless a tag-3 Len record appears.
        /// </summary>
        public static NameLayer ReadNameLayer(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var language = 0u;
            var historic = false;
            // Declared nullable so that an absent field can be told apart from an empty nested
            // message.
            AlienText? native = null;
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Varint) { language = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Varint) { historic = r.ReadBool(); }
                        else { r.Skip(wire); }
                        break;
                    case 3:
                        // A repeated tag 3 replaces the earlier text with the newly decoded one;
                        // the two are not combined.
                        if (wire == WireType.Len) { native = ReadAlienText(r.ReadBytesSpan()); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new NameLayer
            {
                Language = language,
                Historic = historic,
                Native = native,
            };
        }

        /// <summary>
        /// NameLayer has no limits of its own; only a present Native is validated, and its
        /// violation is passed straight back.
        /// </summary>
        public static ContractViolation? Validate(NameLayer m)
        {
            if (m.Native is not null)
            {
                var v = Validate(m.Native);
                if (v is not null) return v;
            }
            return null;
        }

        /// <summary>
        /// Writes the rename command. An empty Guid, a zero fleet ID and an empty name are each
        /// omitted.
        /// </summary>
        public static void Write(ProtoWriter w, NameShip m)
        {
            if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
            if (m.FleetId != 0) w.WriteUInt32(2, m.FleetId);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
        }

        /// <summary>
        /// Decodes a NameShip, taking the Guid from a Len record and the fleet ID from a varint.
        /// </summary>
        public static NameShip ReadNameShip(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var commandId = new Guid();
            var fleetId = 0u;
            var name = "";
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Len) { commandId = r.ReadGuid(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Varint) { fleetId = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 3:
                        if (wire == WireType.Len) { name = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new NameShip
            {
                CommandId = commandId,
                FleetId = fleetId,
                Name = name,
            };
        }

        /// <summary>
        /// Limits the new name to 64 UTF-16 characters; a null name passes.
        /// </summary>
        public static ContractViolation? Validate(NameShip m)
        {
            if (m.Name is { Length: > 64 })
                return new ContractViolation(nameof(NameShip), nameof(m.Name), "max_length");
            return null;
        }

        /// <summary>
        /// Writes up to 18 fields under tags 1 through 18, each only when it differs from its
        /// default. An entry with only ShipId set encodes a single varint record.
        /// </summary>
        public static void Write(ProtoWriter w, NpcShipEntry m)
        {
            if (m.ShipId != 0) w.WriteUInt32(1, m.ShipId);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
            if (!string.IsNullOrEmpty(m.Faction)) w.WriteString(3, m.Faction);
            if (m.Role != default) w.WriteInt32(4, (int)m.Role);
            if (!string.IsNullOrEmpty(m.Hull)) w.WriteString(5, m.Hull);
            if (!string.IsNullOrEmpty(m.Speaks)) w.WriteString(6, m.Speaks);
            if (m.Language != 0) w.WriteUInt32(7, m.Language);
            if (m.Number != 0) w.WriteInt32(8, m.Number);
            if (m.Kills != 0) w.WriteInt32(9, m.Kills);
            if (m.PlayerKills != 0) w.WriteInt32(10, m.PlayerKills);
            if (m.Grade != 0) w.WriteInt32(11, m.Grade);
            if (!string.IsNullOrEmpty(m.Clue)) w.WriteString(12, m.Clue);
            if (!string.IsNullOrEmpty(m.Book)) w.WriteString(13, m.Book);
            // Both colour values are unsigned, so every 32-bit pattern can be stored. Zero is
            // omitted and read back as 0.
            if (m.ColourA != 0) w.WriteUInt32(14, m.ColourA);
            if (m.ColourB != 0) w.WriteUInt32(15, m.ColourB);
            // The two flags are written only when true, matching the false defaults in Read.
            if (m.Rebel) w.WriteBool(16, m.Rebel);
            if (m.Abandoned) w.WriteBool(17, m.Abandoned);
            if (m.AbandonedSeconds != 0) w.WriteInt32(18, m.AbandonedSeconds);
        }

        /// <summary>
        /// Decodes an NpcShipEntry. Each of the 18 locals starts at the default Write omits, so a
        /// sparse message fills the remaining properties with those defaults.
        /// </summary>
        public static NpcShipEntry ReadNpcShipEntry(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var shipId = 0u;
            var name = "";
            var faction = "";
            var role = (NpcRoleCode)0;
            var hull = "";
            var speaks = "";
            var language = 0u;
            var number = 0;
            var kills = 0;
            var playerKills = 0;
            var grade = 0;
            var clue = "";
            var book = "";
            var colourA = 0u;
            var colourB = 0u;
            var rebel = false;
            var abandoned = false;
            var abandonedSeconds = 0;
            // Same tag loop as the other readers: a wire-type mismatch or an unknown tag is
            // skipped, and the field keeps its starting value.
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Varint) { shipId = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Len) { name = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 3:
                        if (wire == WireType.Len) { faction = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 4:
                        // The role number is cast without a range check, so an unrecognised value
                        // comes through as an unnamed NpcRoleCode.
                        if (wire == WireType.Varint) { role = (NpcRoleCode)r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 5:
                        if (wire == WireType.Len) { hull = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 6:
                        if (wire == WireType.Len) { speaks = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 7:
                        if (wire == WireType.Varint) { language = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 8:
                        if (wire == WireType.Varint) { number = r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 9:
                        if (wire == WireType.Varint) { kills = r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 10:
                        if (wire == WireType.Varint) { playerKills = r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 11:
                        if (wire == WireType.Varint) { grade = r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 12:
                        if (wire == WireType.Len) { clue = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 13:
                        if (wire == WireType.Len) { book = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 14:
                        if (wire == WireType.Varint) { colourA = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 15:
                        if (wire == WireType.Varint) { colourB = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 16:
                        if (wire == WireType.Varint) { rebel = r.ReadBool(); }
                        else { r.Skip(wire); }
                        break;
                    case 17:
                        if (wire == WireType.Varint) { abandoned = r.ReadBool(); }
                        else { r.Skip(wire); }
                        break;
                    case 18:
                        if (wire == WireType.Varint) { abandonedSeconds = r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            // Assigns all 18 properties, present or not, from the locals.
            return new NpcShipEntry
            {
                ShipId = shipId,
                Name = name,
                Faction = faction,
                Role = role,
                Hull = hull,
                Speaks = speaks,
                Language = language,
                Number = number,
                Kills = kills,
                PlayerKills = playerKills,
                Grade = grade,
                Clue = clue,
                Book = book,
                ColourA = colourA,
                ColourB = colourB,
                Rebel = rebel,
                Abandoned = abandoned,
                AbandonedSeconds = abandonedSeconds,
            };
        }

        /// <summary>
        /// Checks six string limits in order: Name 32, Faction 16, Hull 32, Speaks 64, Clue 32,
        /// Book 16. A 17-character Faction returns a Faction violation before Hull is looked at.
        /// The numeric fields and flags are not limited.
        /// </summary>
        public static ContractViolation? Validate(NpcShipEntry m)
        {
            if (m.Name is { Length: > 32 })
                return new ContractViolation(nameof(NpcShipEntry), nameof(m.Name), "max_length");
            if (m.Faction is { Length: > 16 })
                return new ContractViolation(nameof(NpcShipEntry), nameof(m.Faction), "max_length");
            if (m.Hull is { Length: > 32 })
                return new ContractViolation(nameof(NpcShipEntry), nameof(m.Hull), "max_length");
            if (m.Speaks is { Length: > 64 })
                return new ContractViolation(nameof(NpcShipEntry), nameof(m.Speaks), "max_length");
            if (m.Clue is { Length: > 32 })
                return new ContractViolation(nameof(NpcShipEntry), nameof(m.Clue), "max_length");
            if (m.Book is { Length: > 16 })
                return new ContractViolation(nameof(NpcShipEntry), nameof(m.Book), "max_length");
            return null;
        }

        /// <summary>
        /// Writes each ship as a nested tag-1 message; a null Ships array writes nothing.
        /// </summary>
        public static void Write(ProtoWriter w, NpcShips m)
        {
            if (m.Ships is not null)
            {
                foreach (var item in m.Ships)
                    w.WriteMessage(1, item, static (s, v) => Write((ProtoWriter)s!, v));
            }
        }

        /// <summary>
        /// Decodes the ship list, appending one entry per tag-1 payload in wire order.
        /// </summary>
        public static NpcShips ReadNpcShips(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var ships = new List<NpcShipEntry>();
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Len) { ships.Add(ReadNpcShipEntry(r.ReadBytesSpan())); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new NpcShips
            {
                Ships = ships.ToArray(),
            };
        }

        /// <summary>
        /// Allows up to 256 ships. With 257 ships the count check fails before any entry is
        /// inspected. Otherwise each entry is validated in order, and the first entry violation is
        /// returned.
        /// </summary>
        public static ContractViolation? Validate(NpcShips m)
        {
            if (m.Ships is { Length: > 256 })
                return new ContractViolation(nameof(NpcShips), nameof(m.Ships), "max_length");
            if (m.Ships is not null)
            {
                foreach (var child in m.Ships)
                {
                    var v = Validate(child);
                    if (v is not null) return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the notice kind as an integer, then the text and the two IDs, omitting zero
        /// values and null or empty text.
        /// </summary>
        public static void Write(ProtoWriter w, OriginNotice m)
        {
            if (m.Kind != default) w.WriteInt32(1, (int)m.Kind);
            if (!string.IsNullOrEmpty(m.Text)) w.WriteString(2, m.Text);
            if (m.SystemId != 0) w.WriteUInt32(3, m.SystemId);
            if (m.BodyId != 0) w.WriteUInt32(4, m.BodyId);
        }

        /// <summary>
        /// Decodes an OriginNotice; an absent Text comes back as "" and absent IDs as 0.
        /// </summary>
        public static OriginNotice ReadOriginNotice(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var kind = (OriginNoticeCode)0;
            var text = "";
            var systemId = 0u;
            var bodyId = 0u;
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Varint) { kind = (OriginNoticeCode)r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Len) { text = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 3:
                        if (wire == WireType.Varint) { systemId = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 4:
                        if (wire == WireType.Varint) { bodyId = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new OriginNotice
            {
                Kind = kind,
                Text = text,
                SystemId = systemId,
                BodyId = bodyId,
            };
        }

        /// <summary>
        /// Text may be up to 256 UTF-16 characters; the kind and IDs are not limited.
        /// </summary>
        public static ContractViolation? Validate(OriginNotice m)
        {
            if (m.Text is { Length: > 256 })
                return new ContractViolation(nameof(OriginNotice), nameof(m.Text), "max_length");
            return null;
        }

        /// <summary>
        /// Writes the command Guid and fleet ID, each only when non-default.
        /// </summary>
        public static void Write(ProtoWriter w, OverhaulShip m)
        {
            if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
            if (m.FleetId != 0) w.WriteUInt32(2, m.FleetId);
        }

        /// <summary>
        /// Decodes an OverhaulShip, taking the Guid from a Len record and the fleet ID from a
        /// varint.
        /// </summary>
        public static OverhaulShip ReadOverhaulShip(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var commandId = new Guid();
            var fleetId = 0u;
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Len) { commandId = r.ReadGuid(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Varint) { fleetId = r.ReadUInt32(); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new OverhaulShip
            {
                CommandId = commandId,
                FleetId = fleetId,
            };
        }

        /// <summary>
        /// OverhaulShip has no limits to check, so this always returns null.
        /// </summary>
        public static ContractViolation? Validate(OverhaulShip m)
        {
            return null;
        }

        /// <summary>
        /// Writes the skin record under tags 1 through 7, omitting empty strings, a zero AcquiredMs
        /// and the zero-valued kind.
        /// </summary>
        public static void Write(ProtoWriter w, OwnedSkin m)
        {
            if (!string.IsNullOrEmpty(m.ItemId)) w.WriteString(1, m.ItemId);
            if (m.Kind != default) w.WriteInt32(2, (int)m.Kind);
            if (!string.IsNullOrEmpty(m.HullType)) w.WriteString(3, m.HullType);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(4, m.Name);
            if (!string.IsNullOrEmpty(m.AssetRef)) w.WriteString(5, m.AssetRef);
            // AcquiredMs is 64-bit and goes out as an Int64 varint, matching ReadInt64 on the way
            // in.
            if (m.AcquiredMs != 0) w.WriteInt64(6, m.AcquiredMs);
            if (!string.IsNullOrEmpty(m.Slot)) w.WriteString(7, m.Slot);
        }

        /// <summary>
        /// Decodes an OwnedSkin. The kind is cast from the raw integer, and strings default to ""
        /// when absent.
        /// </summary>
        public static OwnedSkin ReadOwnedSkin(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var itemId = "";
            var kind = (SkinKindCode)0;
            var hullType = "";
            var name = "";
            var assetRef = "";
            var acquiredMs = 0L;
            var slot = "";
            while (r.TryReadTag(out var tag, out var wire))
            {
                switch (tag)
                {
                    case 1:
                        if (wire == WireType.Len) { itemId = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 2:
                        if (wire == WireType.Varint) { kind = (SkinKindCode)r.ReadInt32(); }
                        else { r.Skip(wire); }
                        break;
                    case 3:
                        if (wire == WireType.Len) { hullType = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 4:
                        if (wire == WireType.Len) { name = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 5:
                        if (wire == WireType.Len) { assetRef = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    case 6:
                        if (wire == WireType.Varint) { acquiredMs = r.ReadInt64(); }
                        else { r.Skip(wire); }
                        break;
                    case 7:
                        if (wire == WireType.Len) { slot = r.ReadString(); }
                        else { r.Skip(wire); }
                        break;
                    default:
                        r.Skip(wire);
                        break;
                }
            }
            return new OwnedSkin
            {
                ItemId = itemId,
                Kind = kind,
                HullType = hullType,
                Name = name,
                AssetRef = assetRef,
                AcquiredMs = acquiredMs,
                Slot = slot,
            };
        }

        /// <summary>
        /// Checks ItemId, HullType, Name and AssetRef against 64 characters and Slot against 16, in
        /// that order, returning the first failure. A 17-character Slot fails only when the four
        /// earlier strings pass.
        /// </summary>
        public static ContractViolation? Validate(OwnedSkin m)
        {
            if (m.ItemId is { Length: > 64 })
                return new ContractViolation(nameof(OwnedSkin), nameof(m.ItemId), "max_length");
            if (m.HullType is { Length: > 64 })
                return new ContractViolation(nameof(OwnedSkin), nameof(m.HullType), "max_length");
            if (m.Name is { Length: > 64 })
                return new ContractViolation(nameof(OwnedSkin), nameof(m.Name), "max_length");
            if (m.AssetRef is { Length: > 64 })
                return new ContractViolation(nameof(OwnedSkin), nameof(m.AssetRef), "max_length");
            if (m.Slot is { Length: > 16 })
                return new ContractViolation(nameof(OwnedSkin), nameof(m.Slot), "max_length");
            return null;
        }
    }
}
