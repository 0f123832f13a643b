/*
 * Converts fleet and ship messages to and from a protobuf-style wire format: each Read method
 * turns a byte span into a contract object, each Write method emits an object's non-default
 * fields, and each Validate method checks decoded sizes. Readers and writers share one
 * field-number and wire-type table per message, so a change on one side must be mirrored on the
 * other. Nested messages link the methods: a fleet view carries ship infos and yard orders, and a
 * ship info carries an order. Validation is a separate call after decoding, because the readers
 * accept any length.
 */
#nullable enable
#pragma warning disable CS8073, CS8602, CS8604

using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol
{
    public static partial class Wire
    {
        /// <summary>Decode a <see cref="So.Contracts.FleetReport"/> from <paramref name="data"/>.</summary>
        public static So.Contracts.FleetReport ReadFleetReport(ReadOnlySpan<byte> data)
        {
            // One reader walks the whole span from start to end; nested messages are decoded from
            // sub-spans it hands out, not from this reader.
            var r = new ProtoReader(data);
            // Every local starts at the value a writer omits (zero, false, empty string, default
            // enum), so a field missing from the bytes decodes to that value.
            var kind = default(So.Contracts.FleetReportCode);
            uint fleetId = 0u;
            string shipName = "";
            uint systemId = 0u;
            uint bodyId = 0u;
            string item = "";
            double tonnes = 0d;
            var reason = default(So.Contracts.FleetWaitCode);
            string cause = "";
            bool live = false;
            int pirates = 0;
            int patrols = 0;
            int traders = 0;
            int pilots = 0;
            int belts = 0;
            int stations = 0;
            long atUnix = 0L;
            // A list because field 18 can appear many times; it becomes an array only once the
            // loop has finished.
            var depositTonnes = new List<double>();
            // Starts as an empty array rather than null, so a report without field 19 still has a
            // non-null DepositGrades.
            byte[] depositGrades = Array.Empty<byte>();
            int pools = 0;
            int deepSites = 0;
            int hiddenSites = 0;
            int count = 0;
            // Tags are read in byte order, not field order, so fields may arrive in any sequence;
            // for a scalar field seen twice, the later value overwrites the earlier one.
            while (r.TryReadTag(out var field, out var wire))
            {
                // A case matches only when both the field number and the expected wire type agree;
                // a known number arriving with another wire type falls to the default branch and
                // is skipped.
                switch (field)
                {
                    // Casting an int to an enum never throws in C#, so an unknown code such as 99
                    // is kept as the numeric value 99 rather than rejected.
                    case 1 when wire == WireType.Varint: kind = (So.Contracts.FleetReportCode)r.ReadInt32(); break;
                    case 2 when wire == WireType.Varint: fleetId = r.ReadUInt32(); break;
                    case 3 when wire == WireType.Len: shipName = r.ReadString(); break;
                    case 4 when wire == WireType.Varint: systemId = r.ReadUInt32(); break;
                    case 5 when wire == WireType.Varint: bodyId = r.ReadUInt32(); break;
                    case 6 when wire == WireType.Len: item = r.ReadString(); break;
                    case 7 when wire == WireType.Fixed64: tonnes = r.ReadDouble(); break;
                    case 8 when wire == WireType.Varint: reason = (So.Contracts.FleetWaitCode)r.ReadInt32(); break;
                    case 9 when wire == WireType.Len: cause = r.ReadString(); break;
                    case 10 when wire == WireType.Varint: live = r.ReadBool(); break;
                    case 11 when wire == WireType.Varint: pirates = r.ReadInt32(); break;
                    case 12 when wire == WireType.Varint: patrols = r.ReadInt32(); break;
                    case 13 when wire == WireType.Varint: traders = r.ReadInt32(); break;
                    case 14 when wire == WireType.Varint: pilots = r.ReadInt32(); break;
                    case 15 when wire == WireType.Varint: belts = r.ReadInt32(); break;
                    case 16 when wire == WireType.Varint: stations = r.ReadInt32(); break;
                    case 17 when wire == WireType.Varint: atUnix = r.ReadInt64(); break;
                    // Each Fixed64 occurrence of field 18 appends one double, so three such tags
                    // give a three-element DepositTonnes; a length-delimited field 18 does not
                    // match this case and is skipped.
                    case 18 when wire == WireType.Fixed64: depositTonnes.Add(r.ReadDouble()); break;
                    // Unlike field 18, a repeated field 19 is not concatenated: the last
                    // occurrence's bytes replace any earlier ones.
                    case 19 when wire == WireType.Len: depositGrades = r.ReadBytes(); break;
                    case 20 when wire == WireType.Varint: pools = r.ReadInt32(); break;
                    case 21 when wire == WireType.Varint: deepSites = r.ReadInt32(); break;
                    case 22 when wire == WireType.Varint: hiddenSites = r.ReadInt32(); break;
                    case 23 when wire == WireType.Varint: count = r.ReadInt32(); break;
                    // Unknown field numbers and wire-type mismatches are stepped over, so newer
                    // senders with extra fields do not break this decoder.
                    default: r.Skip(wire); break;
                }
            }

            // ToArray gives an empty, not null, DepositTonnes when no field 18 was seen, which
            // keeps the null checks in Validate from ever being the reason a decoded report
            // passes.
            return new So.Contracts.FleetReport
            {
                Kind = kind,
                FleetId = fleetId,
                ShipName = shipName,
                SystemId = systemId,
                BodyId = bodyId,
                Item = item,
                Tonnes = tonnes,
                Reason = reason,
                Cause = cause,
                Live = live,
                Pirates = pirates,
                Patrols = patrols,
                Traders = traders,
                Pilots = pilots,
                Belts = belts,
                Stations = stations,
                AtUnix = atUnix,
                DepositTonnes = depositTonnes.ToArray(),
                DepositGrades = depositGrades,
                Pools = pools,
                DeepSites = deepSites,
                HiddenSites = hiddenSites,
                Count = count
            };
        }

        /// <summary>Shape validation for a decoded <see cref="So.Contracts.FleetReport"/>; null when valid.</summary>
        public static ContractViolation? Validate(So.Contracts.FleetReport m)
        {
            { var v = m.ShipName; if (v is not null && v.Length > 32) return new ContractViolation("FleetReport", "ShipName",
                "max_length"); }

            { var v = m.Item; if (v is not null && v.Length > 64) return new ContractViolation("FleetReport", "Item",
                "max_length"); }

            { var v = m.Cause; if (v is not null && v.Length > 96) return new ContractViolation("FleetReport", "Cause",
                "max_length"); }

            { var v = m.DepositTonnes; if (v is not null && v.Length > 32) return new ContractViolation("FleetReport",
                "DepositTonnes", "max_length"); }

            { var v = m.DepositGrades; if (v is not null && v.Length > 32) return new ContractViolation("FleetReport",
                "DepositGrades", "max_length"); }

            // Reached only after all five length checks pass; the checks run in order and stop at
            // the first failure, so a report with a 40-character ShipName and a 100-character
            // Cause reports only ShipName.
            return null;
        }

        /// <summary>
        /// Fields are written in ascending number order, and each is written only when it differs
        /// from its default, mirroring the defaults ReadFleetShipInfo uses, so a value that
        /// round-trips as its default produces no bytes.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.FleetShipInfo m)
        {
            // A FleetId of 0 is omitted and decodes back as 0, so zero cannot be told apart from
            // an absent id.
            if (m.FleetId != 0u) w.WriteUInt32(1, m.FleetId);
            // Null and empty names are both omitted, and both read back as an empty string.
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
            if (!string.IsNullOrEmpty(m.Hull)) w.WriteString(3, m.Hull);
            // Enums are compared with the value 0 and sent as their int value; a status of 0 is
            // never emitted.
            if (m.Status != (So.Contracts.FleetStatusCode)0) w.WriteInt32(4, (int)m.Status);
            if (m.Waiting != (So.Contracts.FleetWaitCode)0) w.WriteInt32(5, (int)m.Waiting);
            if (m.SystemId != 0u) w.WriteUInt32(6, m.SystemId);
            if (m.BodyId != 0u) w.WriteUInt32(7, m.BodyId);
            // The test uses double equality, so negative zero equals 0d and is omitted (it decodes
            // as positive zero), while NaN is unequal to everything and is written.
            if (m.X != 0d) w.WriteDouble(8, m.X);
            if (m.Y != 0d) w.WriteDouble(9, m.Y);
            if (m.Destination != 0u) w.WriteUInt32(10, m.Destination);
            // The static lambda captures nothing; it casts its first argument back to ProtoWriter
            // and lets overload resolution pick the Write method for the order's type.
            if (m.Order is not null) w.WriteMessage(11, m.Order, static (s, x) => Write((ProtoWriter)s, x));
            if (m.ShieldShare != 0d) w.WriteDouble(12, m.ShieldShare);
            if (m.ArmourShare != 0d) w.WriteDouble(13, m.ArmourShare);
            if (m.HullShare != 0d) w.WriteDouble(14, m.HullShare);
            if (m.CargoTonnes != 0d) w.WriteDouble(15, m.CargoTonnes);
            if (m.UsableCargo != 0d) w.WriteDouble(16, m.UsableCargo);
            if (m.Delivered != 0d) w.WriteDouble(17, m.Delivered);
            if (m.LiveShipId != 0u) w.WriteUInt32(18, m.LiveShipId);
            if (!string.IsNullOrEmpty(m.LostCause)) w.WriteString(19, m.LostCause);
            if (m.ReplacePrice != 0L) w.WriteInt64(20, m.ReplacePrice);
            // Bools are emitted only when true, so a false flag costs no bytes.
            if (m.Fighting) w.WriteBool(21, m.Fighting);
            if (m.HasLastOrder) w.WriteBool(22, m.HasLastOrder);
            if (m.Fuel != 0d) w.WriteDouble(23, m.Fuel);
            if (m.FuelCapacity != 0d) w.WriteDouble(24, m.FuelCapacity);
            if (m.BudgetLeft != 0L) w.WriteInt64(25, m.BudgetLeft);
            if (m.KeepInsured) w.WriteBool(26, m.KeepInsured);
            if (m.PvpCover) w.WriteBool(27, m.PvpCover);
            if (m.ReplaceIfUninsured) w.WriteBool(28, m.ReplaceIfUninsured);
            if (m.Units != 0) w.WriteInt32(29, m.Units);
            if (m.PvpUnits != 0) w.WriteInt32(30, m.PvpUnits);
            if (m.UnitPrice != 0L) w.WriteInt64(31, m.UnitPrice);
            if (m.PvpUnitPrice != 0L) w.WriteInt64(32, m.PvpUnitPrice);
            if (m.Captured) w.WriteBool(33, m.Captured);
            if (!string.IsNullOrEmpty(m.Crafter)) w.WriteString(34, m.Crafter);
            if (m.CommissionDue != 0L) w.WriteInt64(35, m.CommissionDue);
            if (m.ListedPrice != 0L) w.WriteInt64(36, m.ListedPrice);
            if (m.Kills != 0) w.WriteInt32(37, m.Kills);
            if (m.PlayerKills != 0) w.WriteInt32(38, m.PlayerKills);
            if (m.OverhaulPrice != 0L) w.WriteInt64(39, m.OverhaulPrice);
            if (m.Wage != 0L) w.WriteInt64(40, m.Wage);
            if (m.PaidUntilUnix != 0L) w.WriteInt64(41, m.PaidUntilUnix);
            if (m.Unpaid) w.WriteBool(42, m.Unpaid);
            // Strings longer than the limits in Validate are still written; the writer does no
            // length checks of its own.
            if (!string.IsNullOrEmpty(m.Void)) w.WriteString(43, m.Void);
            if (m.InsuredValue != 0L) w.WriteInt64(44, m.InsuredValue);
        }

        /// <summary>Decode a <see cref="So.Contracts.FleetShipInfo"/> from <paramref name="data"/>.</summary>
        public static So.Contracts.FleetShipInfo ReadFleetShipInfo(ReadOnlySpan<byte> data)
        {
            // Same pattern as ReadFleetReport: defaults first, then one pass over the tags, then
            // one object initializer.
            var r = new ProtoReader(data);
            uint fleetId = 0u;
            string name = "";
            string hull = "";
            var status = default(So.Contracts.FleetStatusCode);
            var waiting = default(So.Contracts.FleetWaitCode);
            uint systemId = 0u;
            uint bodyId = 0u;
            double x = 0d;
            double y = 0d;
            uint destination = 0u;
            // Nullable so the loop can tell whether field 11 was seen; the null is replaced when
            // the result is built.
            So.Contracts.FleetOrderInfo? order = null;
            double shieldShare = 0d;
            double armourShare = 0d;
            double hullShare = 0d;
            double cargoTonnes = 0d;
            double usableCargo = 0d;
            double delivered = 0d;
            uint liveShipId = 0u;
            string lostCause = "";
            long replacePrice = 0L;
            bool fighting = false;
            bool hasLastOrder = false;
            double fuel = 0d;
            double fuelCapacity = 0d;
            long budgetLeft = 0L;
            bool keepInsured = false;
            bool pvpCover = false;
            bool replaceIfUninsured = false;
            int units = 0;
            int pvpUnits = 0;
            long unitPrice = 0L;
            long pvpUnitPrice = 0L;
            bool captured = false;
            string crafter = "";
            long commissionDue = 0L;
            long listedPrice = 0L;
            int kills = 0;
            int playerKills = 0;
            long overhaulPrice = 0L;
            long wage = 0L;
            long paidUntilUnix = 0L;
            bool unpaid = false;
            // The verbatim identifier is needed because void is a C# keyword.
            string @void = "";
            long insuredValue = 0L;
            // A field repeated on the wire overwrites earlier values here too; no case in this
            // method accumulates.
            while (r.TryReadTag(out var field, out var wire))
            {
                switch (field)
                {
                    case 1 when wire == WireType.Varint: fleetId = r.ReadUInt32(); break;
                    case 2 when wire == WireType.Len: name = r.ReadString(); break;
                    case 3 when wire == WireType.Len: hull = r.ReadString(); break;
                    case 4 when wire == WireType.Varint: status = (So.Contracts.FleetStatusCode)r.ReadInt32(); break;
                    case 5 when wire == WireType.Varint: waiting = (So.Contracts.FleetWaitCode)r.ReadInt32(); break;
                    case 6 when wire == WireType.Varint: systemId = r.ReadUInt32(); break;
                    case 7 when wire == WireType.Varint: bodyId = r.ReadUInt32(); break;
                    case 8 when wire == WireType.Fixed64: x = r.ReadDouble(); break;
                    case 9 when wire == WireType.Fixed64: y = r.ReadDouble(); break;
                    case 10 when wire == WireType.Varint: destination = r.ReadUInt32(); break;
                    // The nested order is decoded from its own length-delimited sub-span; if field
                    // 11 appears twice, the second order replaces the first rather than being
                    // merged with it.
                    case 11 when wire == WireType.Len: order = ReadFleetOrderInfo(r.ReadBytesSpan()); break;
                    case 12 when wire == WireType.Fixed64: shieldShare = r.ReadDouble(); break;
                    case 13 when wire == WireType.Fixed64: armourShare = r.ReadDouble(); break;
                    case 14 when wire == WireType.Fixed64: hullShare = r.ReadDouble(); break;
                    case 15 when wire == WireType.Fixed64: cargoTonnes = r.ReadDouble(); break;
                    case 16 when wire == WireType.Fixed64: usableCargo = r.ReadDouble(); break;
                    case 17 when wire == WireType.Fixed64: delivered = r.ReadDouble(); break;
                    case 18 when wire == WireType.Varint: liveShipId = r.ReadUInt32(); break;
                    case 19 when wire == WireType.Len: lostCause = r.ReadString(); break;
                    case 20 when wire == WireType.Varint: replacePrice = r.ReadInt64(); break;
                    case 21 when wire == WireType.Varint: fighting = r.ReadBool(); break;
                    case 22 when wire == WireType.Varint: hasLastOrder = r.ReadBool(); break;
                    case 23 when wire == WireType.Fixed64: fuel = r.ReadDouble(); break;
                    case 24 when wire == WireType.Fixed64: fuelCapacity = r.ReadDouble(); break;
                    case 25 when wire == WireType.Varint: budgetLeft = r.ReadInt64(); break;
                    case 26 when wire == WireType.Varint: keepInsured = r.ReadBool(); break;
                    case 27 when wire == WireType.Varint: pvpCover = r.ReadBool(); break;
                    case 28 when wire == WireType.Varint: replaceIfUninsured = r.ReadBool(); break;
                    case 29 when wire == WireType.Varint: units = r.ReadInt32(); break;
                    case 30 when wire == WireType.Varint: pvpUnits = r.ReadInt32(); break;
                    case 31 when wire == WireType.Varint: unitPrice = r.ReadInt64(); break;
                    case 32 when wire == WireType.Varint: pvpUnitPrice = r.ReadInt64(); break;
                    case 33 when wire == WireType.Varint: captured = r.ReadBool(); break;
                    case 34 when wire == WireType.Len: crafter = r.ReadString(); break;
                    case 35 when wire == WireType.Varint: commissionDue = r.ReadInt64(); break;
                    case 36 when wire == WireType.Varint: listedPrice = r.ReadInt64(); break;
                    case 37 when wire == WireType.Varint: kills = r.ReadInt32(); break;
                    case 38 when wire == WireType.Varint: playerKills = r.ReadInt32(); break;
                    case 39 when wire == WireType.Varint: overhaulPrice = r.ReadInt64(); break;
                    case 40 when wire == WireType.Varint: wage = r.ReadInt64(); break;
                    case 41 when wire == WireType.Varint: paidUntilUnix = r.ReadInt64(); break;
                    case 42 when wire == WireType.Varint: unpaid = r.ReadBool(); break;
                    case 43 when wire == WireType.Len: @void = r.ReadString(); break;
                    case 44 when wire == WireType.Varint: insuredValue = r.ReadInt64(); break;
                    // Both unknown numbers and known numbers with an unexpected wire type end up
                    // here and are skipped, not treated as errors.
                    default: r.Skip(wire); break;
                }
            }

            // Order is never null in the result: when field 11 is absent, a new empty
            // FleetOrderInfo stands in for it.
            return new So.Contracts.FleetShipInfo
            {
                FleetId = fleetId,
                Name = name,
                Hull = hull,
                Status = status,
                Waiting = waiting,
                SystemId = systemId,
                BodyId = bodyId,
                X = x,
                Y = y,
                Destination = destination,
                Order = order ?? new So.Contracts.FleetOrderInfo(),
                ShieldShare = shieldShare,
                ArmourShare = armourShare,
                HullShare = hullShare,
                CargoTonnes = cargoTonnes,
                UsableCargo = usableCargo,
                Delivered = delivered,
                LiveShipId = liveShipId,
                LostCause = lostCause,
                ReplacePrice = replacePrice,
                Fighting = fighting,
                HasLastOrder = hasLastOrder,
                Fuel = fuel,
                FuelCapacity = fuelCapacity,
                BudgetLeft = budgetLeft,
                KeepInsured = keepInsured,
                PvpCover = pvpCover,
                ReplaceIfUninsured = replaceIfUninsured,
                Units = units,
                PvpUnits = pvpUnits,
                UnitPrice = unitPrice,
                PvpUnitPrice = pvpUnitPrice,
                Captured = captured,
                Crafter = crafter,
                CommissionDue = commissionDue,
                ListedPrice = listedPrice,
                Kills = kills,
                PlayerKills = playerKills,
                OverhaulPrice = overhaulPrice,
                Wage = wage,
                PaidUntilUnix = paidUntilUnix,
                Unpaid = unpaid,
                Void = @void,
                InsuredValue = insuredValue
            };
        }

        /// <summary>Shape validation for a decoded <see cref="So.Contracts.FleetShipInfo"/>; null when valid.</summary>
        public static ContractViolation? Validate(So.Contracts.FleetShipInfo m)
        {
            { var v = m.Name; if (v is not null && v.Length > 32) return new ContractViolation("FleetShipInfo", "Name",
                "max_length"); }

            { var v = m.Hull; if (v is not null && v.Length > 64) return new ContractViolation("FleetShipInfo", "Hull",
                "max_length"); }

            { var v = m.LostCause; if (v is not null && v.Length > 96) return new ContractViolation("FleetShipInfo",
                "LostCause", "max_length"); }

            { var v = m.Crafter; if (v is not null && v.Length > 32) return new ContractViolation("FleetShipInfo",
                "Crafter", "max_length"); }

            { var v = m.Void; if (v is not null && v.Length > 16) return new ContractViolation("FleetShipInfo", "Void",
                "max_length"); }

            // Nested validation runs only after this message's five string checks, so a bad Name
            // is reported ahead of any fault inside the order.
            if (m.Order is not null)
            {
                // Calls the Validate overload for the order's type and passes its violation
                // straight up unchanged.
                var v = Validate(m.Order);
                if (v is not null) return v;
            }

            // Null means every string was within its limit and the nested order, if any, also
            // passed.
            return null;
        }

        /// <summary>
        /// Each element of a repeated message field is written as its own tag-and-length entry
        /// under the same field number, in list order; a null list writes nothing.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.FleetView m)
        {
            // An empty Ships array writes nothing, the same as null, and both decode as an empty
            // array.
            if (m.Ships != null) foreach (var item in m.Ships) w.WriteMessage(1, item, static (s, x) => Write((ProtoWriter)s, x));
            if (m.RangeJumps != 0) w.WriteInt32(2, m.RangeJumps);
            if (m.HostilePermitted) w.WriteBool(3, m.HostilePermitted);
            if (m.MinersAllowed != 0) w.WriteInt32(4, m.MinersAllowed);
            if (m.HaulersAllowed != 0) w.WriteInt32(5, m.HaulersAllowed);
            if (m.ScoutsAllowed != 0) w.WriteInt32(6, m.ScoutsAllowed);
            if (m.MineCargoShare != 0d) w.WriteDouble(7, m.MineCargoShare);
            if (m.HaulCargoShare != 0d) w.WriteDouble(8, m.HaulCargoShare);
            // The numbering jumps from 8 to 10; field 9 is neither written here nor read in
            // ReadFleetView.
            if (m.EscortsAllowed != 0) w.WriteInt32(10, m.EscortsAllowed);
            if (m.SalvagersAllowed != 0) w.WriteInt32(11, m.SalvagersAllowed);
            if (m.GuardsPerGroup != 0) w.WriteInt32(12, m.GuardsPerGroup);
            if (m.GroupSize != 0) w.WriteInt32(13, m.GroupSize);
            if (m.WorkerTier != 0) w.WriteInt32(14, m.WorkerTier);
            if (m.ResumePending) w.WriteBool(15, m.ResumePending);
            // Orders share the same repeated pattern as Ships, with each element passed to the
            // Write overload for its type.
            if (m.Orders != null) foreach (var item in m.Orders) w.WriteMessage(16, item, static (s, x) => Write((ProtoWriter)s, x));
            if (m.Page != 0) w.WriteInt32(17, m.Page);
            if (m.Total != 0) w.WriteInt32(18, m.Total);
        }

        /// <summary>Decode a <see cref="So.Contracts.FleetView"/> from <paramref name="data"/>.</summary>
        public static So.Contracts.FleetView ReadFleetView(ReadOnlySpan<byte> data)
        {
            // The reader collects repeated elements into lists and returns arrays, so an empty
            // list becomes an empty array, not null.
            var r = new ProtoReader(data);
            // Ships are gathered in wire order, which is the order Write emits them.
            var ships = new List<So.Contracts.FleetShipInfo>();
            int rangeJumps = 0;
            bool hostilePermitted = false;
            int minersAllowed = 0;
            int haulersAllowed = 0;
            int scoutsAllowed = 0;
            double mineCargoShare = 0d;
            double haulCargoShare = 0d;
            int escortsAllowed = 0;
            int salvagersAllowed = 0;
            int guardsPerGroup = 0;
            int groupSize = 0;
            int workerTier = 0;
            bool resumePending = false;
            var orders = new List<So.Contracts.YardOrderInfo>();
            int page = 0;
            int total = 0;
            while (r.TryReadTag(out var field, out var wire))
            {
                switch (field)
                {
                    // Each field 1 entry is decoded into its own FleetShipInfo and appended, so
                    // four entries give four ships.
                    case 1 when wire == WireType.Len: ships.Add(ReadFleetShipInfo(r.ReadBytesSpan())); break;
                    case 2 when wire == WireType.Varint: rangeJumps = r.ReadInt32(); break;
                    case 3 when wire == WireType.Varint: hostilePermitted = r.ReadBool(); break;
                    case 4 when wire == WireType.Varint: minersAllowed = r.ReadInt32(); break;
                    case 5 when wire == WireType.Varint: haulersAllowed = r.ReadInt32(); break;
                    case 6 when wire == WireType.Varint: scoutsAllowed = r.ReadInt32(); break;
                    case 7 when wire == WireType.Fixed64: mineCargoShare = r.ReadDouble(); break;
                    case 8 when wire == WireType.Fixed64: haulCargoShare = r.ReadDouble(); break;
                    // With no case for 9, a field 9 on the wire goes to the default branch and is
                    // skipped.
                    case 10 when wire == WireType.Varint: escortsAllowed = r.ReadInt32(); break;
                    case 11 when wire == WireType.Varint: salvagersAllowed = r.ReadInt32(); break;
                    case 12 when wire == WireType.Varint: guardsPerGroup = r.ReadInt32(); break;
                    case 13 when wire == WireType.Varint: groupSize = r.ReadInt32(); break;
                    case 14 when wire == WireType.Varint: workerTier = r.ReadInt32(); break;
                    case 15 when wire == WireType.Varint: resumePending = r.ReadBool(); break;
                    // Yard orders are appended the same way; their decoding is done by
                    // ReadYardOrderInfo.
                    case 16 when wire == WireType.Len: orders.Add(ReadYardOrderInfo(r.ReadBytesSpan())); break;
                    case 17 when wire == WireType.Varint: page = r.ReadInt32(); break;
                    case 18 when wire == WireType.Varint: total = r.ReadInt32(); break;
                    // Skip also absorbs a Ships or Orders entry that arrives with a non-Len wire
                    // type, so such an element is dropped silently.
                    default: r.Skip(wire); break;
                }
            }

            // Page and Total are taken as sent; nothing here checks them against the number of
            // ships or orders decoded.
            return new So.Contracts.FleetView
            {
                Ships = ships.ToArray(),
                RangeJumps = rangeJumps,
                HostilePermitted = hostilePermitted,
                MinersAllowed = minersAllowed,
                HaulersAllowed = haulersAllowed,
                ScoutsAllowed = scoutsAllowed,
                MineCargoShare = mineCargoShare,
                HaulCargoShare = haulCargoShare,
                EscortsAllowed = escortsAllowed,
                SalvagersAllowed = salvagersAllowed,
                GuardsPerGroup = guardsPerGroup,
                GroupSize = groupSize,
                WorkerTier = workerTier,
                ResumePending = resumePending,
                Orders = orders.ToArray(),
                Page = page,
                Total = total
            };
        }

        /// <summary>Shape validation for a decoded <see cref="So.Contracts.FleetView"/>; null when valid.</summary>
        public static ContractViolation? Validate(So.Contracts.FleetView m)
        {
            { var v = m.Ships; if (v is not null && v.Length > 16) return new ContractViolation("FleetView", "Ships",
                "max_length"); }

            { var v = m.Orders; if (v is not null && v.Length > 16) return new ContractViolation("FleetView", "Orders",
                "max_length"); }

            // Both count checks run before any element is examined, so a view with 17 ships
            // reports Ships max_length without validating a single ship.
            if (m.Ships is not null)
            {
                foreach (var item in m.Ships)
                {
                    // Elements are checked in array order and the first failing ship's violation
                    // is returned, so later ships are not checked.
                    var v = Validate(item);
                    if (v is not null) return v;
                }
            }

            if (m.Orders is not null)
            {
                // Order validation runs only when every ship has passed, so a ship fault hides any
                // order fault.
                foreach (var item in m.Orders)
                {
                    // Resolves to the Validate overload for the order element type; its result is
                    // returned as is.
                    var v = Validate(item);
                    if (v is not null) return v;
                }
            }

            // Null only when both counts are within 16 and every nested ship and order passed.
            return null;
        }

        /// <summary>
        /// Same default-omission rule as the other writers: empty strings, false flags and zero
        /// numbers are left out.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.FlownInsuranceView m)
        {
            // A null or empty HullId is omitted and reads back as an empty string.
            if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(1, m.HullId);
            if (m.KeepInsured) w.WriteBool(2, m.KeepInsured);
            if (m.PvpCover) w.WriteBool(3, m.PvpCover);
            if (m.ReplaceIfUninsured) w.WriteBool(4, m.ReplaceIfUninsured);
            if (m.Units != 0) w.WriteInt32(5, m.Units);
            if (m.PvpUnits != 0) w.WriteInt32(6, m.PvpUnits);
            if (m.UnitPrice != 0L) w.WriteInt64(7, m.UnitPrice);
            if (m.PvpUnitPrice != 0L) w.WriteInt64(8, m.PvpUnitPrice);
            if (m.InsuredValue != 0L) w.WriteInt64(9, m.InsuredValue);
            // Prices and values are sent as varint int64s; a zero amount is indistinguishable from
            // an absent one after decoding.
            if (m.Appraisal != 0L) w.WriteInt64(10, m.Appraisal);
            if (m.Coverable) w.WriteBool(11, m.Coverable);
            if (m.Limited) w.WriteBool(12, m.Limited);
            if (m.OverhaulPrice != 0L) w.WriteInt64(13, m.OverhaulPrice);
        }

        /// <summary>Decode a <see cref="So.Contracts.FlownInsuranceView"/> from <paramref name="data"/>.</summary>
        public static So.Contracts.FlownInsuranceView ReadFlownInsuranceView(ReadOnlySpan<byte> data)
        {
            // All thirteen fields are scalars, so decoding needs no lists or nested readers.
            var r = new ProtoReader(data);
            string hullId = "";
            bool keepInsured = false;
            bool pvpCover = false;
            bool replaceIfUninsured = false;
            int units = 0;
            int pvpUnits = 0;
            long unitPrice = 0L;
            long pvpUnitPrice = 0L;
            long insuredValue = 0L;
            long appraisal = 0L;
            bool coverable = false;
            bool limited = false;
            long overhaulPrice = 0L;
            // A field that appears twice keeps the later value, as in the other readers.
            while (r.TryReadTag(out var field, out var wire))
            {
                switch (field)
                {
                    // Only field 1 is length-delimited; any other number arriving as Len fails its
                    // case and is skipped.
                    case 1 when wire == WireType.Len: hullId = r.ReadString(); break;
                    case 2 when wire == WireType.Varint: keepInsured = r.ReadBool(); break;
                    case 3 when wire == WireType.Varint: pvpCover = r.ReadBool(); break;
                    case 4 when wire == WireType.Varint: replaceIfUninsured = r.ReadBool(); break;
                    case 5 when wire == WireType.Varint: units = r.ReadInt32(); break;
                    case 6 when wire == WireType.Varint: pvpUnits = r.ReadInt32(); break;
                    case 7 when wire == WireType.Varint: unitPrice = r.ReadInt64(); break;
                    case 8 when wire == WireType.Varint: pvpUnitPrice = r.ReadInt64(); break;
                    case 9 when wire == WireType.Varint: insuredValue = r.ReadInt64(); break;
                    case 10 when wire == WireType.Varint: appraisal = r.ReadInt64(); break;
                    case 11 when wire == WireType.Varint: coverable = r.ReadBool(); break;
                    case 12 when wire == WireType.Varint: limited = r.ReadBool(); break;
                    case 13 when wire == WireType.Varint: overhaulPrice = r.ReadInt64(); break;
                    // Unknown or mistyped fields are skipped rather than rejected.
                    default: r.Skip(wire); break;
                }
            }

            // The result holds only what the loop saw; absent fields keep their defaults.
            return new So.Contracts.FlownInsuranceView
            {
                HullId = hullId,
                KeepInsured = keepInsured,
                PvpCover = pvpCover,
                ReplaceIfUninsured = replaceIfUninsured,
                Units = units,
                PvpUnits = pvpUnits,
                UnitPrice = unitPrice,
                PvpUnitPrice = pvpUnitPrice,
                InsuredValue = insuredValue,
                Appraisal = appraisal,
                Coverable = coverable,
                Limited = limited,
                OverhaulPrice = overhaulPrice
            };
        }

        /// <summary>Shape validation for a decoded <see cref="So.Contracts.FlownInsuranceView"/>; null when valid.</summary>
        public static ContractViolation? Validate(So.Contracts.FlownInsuranceView m)
        {
            { var v = m.HullId; if (v is not null && v.Length > 64) return new ContractViolation("FlownInsuranceView",
                "HullId", "max_length"); }

            // HullId over 64 characters is the only shape rule for this message; the numeric
            // fields are not range-checked.
            return null;
        }

        /// <summary>
        /// Writes ship marks with the same omission rules as the other writers; VoidGuns is a
        /// repeated string field.
        /// </summary>
        public static void Write(ProtoWriter w, So.Contracts.FlownShipMarks m)
        {
            // A null or empty Name produces no bytes.
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(1, m.Name);
            if (m.Number != 0) w.WriteInt32(2, m.Number);
            if (m.Kills != 0) w.WriteInt32(3, m.Kills);
            if (m.PlayerKills != 0) w.WriteInt32(4, m.PlayerKills);
            // The single Void string goes in field 5, apart from the repeated field 6 list below.
            if (!string.IsNullOrEmpty(m.Void)) w.WriteString(5, m.Void);
            // Each element is written as its own field 6 entry in list order, with no emptiness
            // check, so an empty string inside the list is still emitted, unlike the scalar
            // strings above.
            if (m.VoidGuns != null) foreach (var item in m.VoidGuns) w.WriteString(6, item);
        }
    }
}
