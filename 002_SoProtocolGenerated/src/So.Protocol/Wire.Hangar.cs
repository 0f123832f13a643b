/*
 * Encodes, decodes and checks hack manifests and the hail, hangar, hazard, headline, heat and
 * heist messages on a protobuf-style wire format, with a Write, Read and Validate method for each
 * message type shown. Each Write sends only non-default fields, in ascending field-number order,
 * through ProtoWriter. Nested and repeated members become one tagged entry per element. Each Read
 * walks tags with ProtoReader, takes a field only when both its number and wire type match, skips
 * everything else, and builds the object from locals. Reading and writing never enforce limits;
 * Validate is a separate step that returns the first length violation found, or null.
 */
using System.Buffers;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Decodes a manifest from the bytes of one message. Fields 1 and 2 are read as unsigned
    /// varints, and each field 3 is decoded as an embedded row by ReadHackManifestRow. No row-count
    /// limit applies here, so a 40-row payload decodes fully and only Validate rejects it.
    /// </summary>
    public static HackManifest ReadHackManifest(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Absent fields stay 0, and the writer side omits zero values, so a missing field and an
        // explicit zero decode the same.
        uint s = default;
        uint b = default;
        // Rows accumulate in wire order. An input with no field 3 yields an empty array, never
        // null.
        var rows = new List<HackManifestRow>();
        // Loops until TryReadTag reports no further tag. Fields may arrive in any order, and a
        // repeated scalar field overwrites the earlier one: field 1 sent as 5 and then as 7 leaves
        // s at 7.
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                // The when guard ties each field number to one wire type. A field 1 sent with any
                // other wire type drops to the default branch and is skipped rather than misread.
                case 1 when wt == WireType.Varint:
                    s = r.ReadUInt32();
                    break;
                case 2 when wt == WireType.Varint:
                    b = r.ReadUInt32();
                    break;
                case 3 when wt == WireType.Len:
                    // ReadBytesSpan yields the length-delimited payload, which is parsed as a
                    // separate row message with its own reader.
                    rows.Add(Wire.ReadHackManifestRow(r.ReadBytesSpan()));
                    break;
                default:
                    // Skip consumes unknown fields and wire-type mismatches, so the reader stays
                    // aligned on the next tag.
                    r.Skip(wt);
                    break;
            }
        }

        return new HackManifest
        {
            System = s,
            Body = b,
            Rows = rows.ToArray(),
        };
    }
    /// <summary>
    /// Checks the row count first, then each row in order, and returns the first violation; a null
    /// Rows array passes. For 33 rows the result names Rows on HackManifest, and no row is
    /// inspected.
    /// </summary>
    public static ContractViolation? Validate(HackManifest m)
    {
        // The property pattern is false for null, so only a non-null array longer than 32 counts.
        if (m.Rows is { Length: > 32 }) return new ContractViolation("HackManifest", "Rows", "max_length");
        if (m.Rows != null)
        {
            foreach (var e in m.Rows)
            {
                // A failing row reports HackManifestRow and the field name, not the row's index,
                // so the violation alone does not say which row broke the limit.
                var v = Validate(e);
                if (v is not null) return v;
            }
        }

        return null;
    }
    /// <summary>
    /// Writes a manifest row as fields 1 to 6 in order, leaving out null or empty strings and zero
    /// numbers. A row with Tonnes 0 and Value 0 therefore carries only its strings, and reading it
    /// back restores those zeros.
    /// </summary>
    public static void Write(ProtoWriter w, HackManifestRow m)
    {
        if (!string.IsNullOrEmpty(m.Ship)) w.WriteString(1, m.Ship);
        if (!string.IsNullOrEmpty(m.Hull)) w.WriteString(2, m.Hull);
        if (!string.IsNullOrEmpty(m.Good)) w.WriteString(3, m.Good);
        // The comparison with 0 is true for NaN, so NaN is written. Negative zero equals 0, so it
        // is dropped and decodes back as positive zero.
        if (m.Tonnes != 0) w.WriteDouble(4, m.Tonnes);
        if (m.Value != 0) w.WriteInt64(5, m.Value);
        if (m.NextSystem != 0) w.WriteUInt32(6, m.NextSystem);
    }
        /// <summary>
        /// Decodes one row. The strings start as empty strings, so an absent text field comes back
        /// as "" rather than null.
        /// </summary>
        public static HackManifestRow ReadHackManifestRow(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string ship = "";
        string hull = "";
        string good = "";
        double tonnes = default;
        long value = default;
        uint nextSystem = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len:
                    ship = r.ReadString();
                    break;
                case 2 when wt == WireType.Len:
                    hull = r.ReadString();
                    break;
                case 3 when wt == WireType.Len:
                    good = r.ReadString();
                    break;
                // Tonnes must arrive as a fixed 64-bit field to match WriteDouble. Any other wire
                // type for field 4 is skipped, and tonnes stays 0.
                case 4 when wt == WireType.Fixed64:
                    tonnes = r.ReadDouble();
                    break;
                case 5 when wt == WireType.Varint:
                    value = r.ReadInt64();
                    break;
                case 6 when wt == WireType.Varint:
                    nextSystem = r.ReadUInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HackManifestRow
        {
            Ship = ship,
            Hull = hull,
            Good = good,
            Tonnes = tonnes,
            Value = value,
            NextSystem = nextSystem,
        };
    }
    /// <summary>
    /// Applies 64-character caps to Ship, Hull and Good in that order and stops at the first
    /// breach. Length counts the string's UTF-16 code units, not bytes on the wire. Tonnes, Value
    /// and NextSystem are not checked.
    /// </summary>
    public static ContractViolation? Validate(HackManifestRow m)
    {
        if (m.Ship is { Length: > 64 }) return new ContractViolation("HackManifestRow", "Ship", "max_length");
        if (m.Hull is { Length: > 64 }) return new ContractViolation("HackManifestRow", "Hull", "max_length");
        if (m.Good is { Length: > 64 }) return new ContractViolation("HackManifestRow", "Good", "max_length");
        return null;
    }
    /// <summary>
    /// Writes the reply's command id, transmission id and action code, each only when non-default.
    /// An all-zero Guid is treated as absent.
    /// </summary>
    public static void Write(ProtoWriter w, HailReply m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.TransmissionId != 0) w.WriteUInt32(2, m.TransmissionId);
        // The enum travels as its int value, so an action code of 0 is never sent and reads back
        // as the enum's default.
        if (m.Action != 0) w.WriteInt32(3, (int)m.Action);
    }
        /// <summary>
        /// Decodes a reply. The Guid is expected as a length-delimited field, and the action is
        /// cast from whatever int arrives, so values outside the declared enum members are kept as
        /// they are.
        /// </summary>
        public static HailReply ReadHailReply(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        uint transmissionId = default;
        HailActionCode action = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len:
                    commandId = r.ReadGuid();
                    break;
                case 2 when wt == WireType.Varint:
                    transmissionId = r.ReadUInt32();
                    break;
                case 3 when wt == WireType.Varint:
                    action = (HailActionCode)r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HailReply
        {
            CommandId = commandId,
            TransmissionId = transmissionId,
            Action = action,
        };
    }
    /// <summary>
    /// Always returns null, because none of the reply's fields has a declared limit.
    /// </summary>
    public static ContractViolation? Validate(HailReply m)
    {
        return null;
    }
    /// <summary>
    /// Writes a berth. The Starter flag is sent only when true, so false and absent look the same
    /// on the wire.
    /// </summary>
    public static void Write(ProtoWriter w, HangarBerthInfo m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(2, m.BodyId);
        if (!string.IsNullOrEmpty(m.Station)) w.WriteString(3, m.Station);
        if (m.Step != 0) w.WriteInt32(4, m.Step);
        if (m.MaxTier != 0) w.WriteInt32(5, m.MaxTier);
        if (m.Starter) w.WriteBool(6, m.Starter);
    }
        /// <summary>
        /// Decodes one berth; ReadHangarView calls this for each field 1 entry. Absent numbers
        /// decode as 0, Station as "" and Starter as false.
        /// </summary>
        public static HangarBerthInfo ReadHangarBerthInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint systemId = default;
        uint bodyId = default;
        string station = "";
        int step = default;
        int maxTier = default;
        bool starter = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Varint:
                    systemId = r.ReadUInt32();
                    break;
                case 2 when wt == WireType.Varint:
                    bodyId = r.ReadUInt32();
                    break;
                case 3 when wt == WireType.Len:
                    station = r.ReadString();
                    break;
                case 4 when wt == WireType.Varint:
                    step = r.ReadInt32();
                    break;
                case 5 when wt == WireType.Varint:
                    maxTier = r.ReadInt32();
                    break;
                case 6 when wt == WireType.Varint:
                    starter = r.ReadBool();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HangarBerthInfo
        {
            SystemId = systemId,
            BodyId = bodyId,
            Station = station,
            Step = step,
            MaxTier = maxTier,
            Starter = starter,
        };
    }
    /// <summary>
    /// Only Station has a cap, of 64 characters. Numeric fields such as Step and MaxTier are not
    /// range-checked.
    /// </summary>
    public static ContractViolation? Validate(HangarBerthInfo m)
    {
        if (m.Station is { Length: > 64 }) return new ContractViolation("HangarBerthInfo", "Station", "max_length");
        return null;
    }
    /// <summary>
    /// Writes a hangar command as its Guid and a step, leaving out each one when it is default.
    /// </summary>
    public static void Write(ProtoWriter w, HangarCommand m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.Step != 0) w.WriteInt32(2, m.Step);
    }
        /// <summary>
        /// Decodes a command. A payload without field 2 yields step 0, the same as an explicit
        /// zero.
        /// </summary>
        public static HangarCommand ReadHangarCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        int step = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len:
                    commandId = r.ReadGuid();
                    break;
                case 2 when wt == WireType.Varint:
                    step = r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HangarCommand
        {
            CommandId = commandId,
            Step = step,
        };
    }
    /// <summary>
    /// No limits apply, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(HangarCommand m)
    {
        return null;
    }
    /// <summary>
    /// A query carries only its command id, written as field 1 unless it is the empty Guid.
    /// </summary>
    public static void Write(ProtoWriter w, HangarQuery m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    }
        /// <summary>
        /// Uses a single if instead of a switch, with the same effect: only field 1 with the
        /// length-delimited wire type is read, and anything else is skipped.
        /// </summary>
        public static HangarQuery ReadHangarQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            if (f == 1 && wt == WireType.Len) commandId = r.ReadGuid();
            else r.Skip(wt);
        }

        return new HangarQuery
        {
            CommandId = commandId,
        };
    }
    /// <summary>
    /// No limits apply, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(HangarQuery m)
    {
        return null;
    }
    /// <summary>
    /// Same shape as HangarQuery: one Guid field, left out when empty.
    /// </summary>
    public static void Write(ProtoWriter w, HangarUpgradeCommand m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    }
        /// <summary>
        /// Decodes the upgrade command exactly as ReadHangarQuery decodes a query. The two payloads
        /// share one wire layout, so only the caller's choice of reader tells them apart.
        /// </summary>
        public static HangarUpgradeCommand ReadHangarUpgradeCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            if (f == 1 && wt == WireType.Len) commandId = r.ReadGuid();
            else r.Skip(wt);
        }

        return new HangarUpgradeCommand
        {
            CommandId = commandId,
        };
    }
    /// <summary>
    /// No limits apply, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(HangarUpgradeCommand m)
    {
        return null;
    }
    /// <summary>
    /// Writes the hangar view in this order: each berth as its own field 1 sub-message, then the
    /// here-scalars, then one field 6 varint per price, then the owned flag. Null and empty arrays
    /// both write nothing.
    /// </summary>
    public static void Write(ProtoWriter w, HangarView m)
    {
        if (m.Berths is { Length: > 0 })
        {
            // The static lambda sends each element to the HangarBerthInfo overload of Write.
            // ReadHangarView expects each berth as a length-delimited field 1.
            foreach (var e in m.Berths)
                w.WriteMessage(1, e, static (ws, x) => Wire.Write(ws, x));
        }

        if (m.HereSystem != 0) w.WriteUInt32(2, m.HereSystem);
        if (m.HereBody != 0) w.WriteUInt32(3, m.HereBody);
        if (m.HereStep != 0) w.WriteInt32(4, m.HereStep);
        if (m.HereMaxStep != 0) w.WriteInt32(5, m.HereMaxStep);
        if (m.HerePrices is { Length: > 0 })
        {
            // Prices are written unpacked, one tag per value, which matches the reader's
            // Varint-only case 6.
            foreach (var e in m.HerePrices)
                w.WriteInt64(6, e);
        }

        if (m.HereOwned) w.WriteBool(7, m.HereOwned);
    }
        /// <summary>
        /// Decodes a view, adding every field 1 berth and every field 6 price in arrival order.
        /// Both arrays come back empty rather than null when absent.
        /// </summary>
        public static HangarView ReadHangarView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var berths = new List<HangarBerthInfo>();
        uint hereSystem = default;
        uint hereBody = default;
        int hereStep = default;
        int hereMaxStep = default;
        var herePrices = new List<long>();
        bool hereOwned = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len:
                    berths.Add(Wire.ReadHangarBerthInfo(r.ReadBytesSpan()));
                    break;
                case 2 when wt == WireType.Varint:
                    hereSystem = r.ReadUInt32();
                    break;
                case 3 when wt == WireType.Varint:
                    hereBody = r.ReadUInt32();
                    break;
                case 4 when wt == WireType.Varint:
                    hereStep = r.ReadInt32();
                    break;
                case 5 when wt == WireType.Varint:
                    hereMaxStep = r.ReadInt32();
                    break;
                // Only unpacked prices are read. A field 6 sent length-delimited falls to Skip and
                // contributes no prices.
                case 6 when wt == WireType.Varint:
                    herePrices.Add(r.ReadInt64());
                    break;
                case 7 when wt == WireType.Varint:
                    hereOwned = r.ReadBool();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HangarView
        {
            Berths = berths.ToArray(),
            HereSystem = hereSystem,
            HereBody = hereBody,
            HereStep = hereStep,
            HereMaxStep = hereMaxStep,
            HerePrices = herePrices.ToArray(),
            HereOwned = hereOwned,
        };
    }
    /// <summary>
    /// Checks both array caps before looking into the berths. 201 berths or 7 prices fail at once,
    /// while 3 berths whose second has a 65-character Station return the HangarBerthInfo Station
    /// violation. Prices are only counted.
    /// </summary>
    public static ContractViolation? Validate(HangarView m)
    {
        if (m.Berths is { Length: > 200 }) return new ContractViolation("HangarView", "Berths", "max_length");
        if (m.HerePrices is { Length: > 6 }) return new ContractViolation("HangarView", "HerePrices", "max_length");
        if (m.Berths != null)
        {
            foreach (var e in m.Berths)
            {
                var v = Validate(e);
                if (v is not null) return v;
            }
        }

        return null;
    }
    /// <summary>
    /// Writes a hazard notice. Code is sent as its int value and Share as a double, and each is
    /// skipped at zero.
    /// </summary>
    public static void Write(ProtoWriter w, HazardNotice m)
    {
        if (m.Code != 0) w.WriteInt32(1, (int)m.Code);
        if (m.SystemId != 0) w.WriteUInt32(2, m.SystemId);
        if (m.Share != 0) w.WriteDouble(3, m.Share);
        if (!string.IsNullOrEmpty(m.Detail)) w.WriteString(4, m.Detail);
    }
        /// <summary>
        /// Decodes a notice. Share must come as a fixed 64-bit field, matching WriteDouble; with
        /// any other wire type it is skipped and stays 0.
        /// </summary>
        public static HazardNotice ReadHazardNotice(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        HazardNoticeCode code = default;
        uint systemId = default;
        double share = default;
        string detail = "";
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Varint:
                    code = (HazardNoticeCode)r.ReadInt32();
                    break;
                case 2 when wt == WireType.Varint:
                    systemId = r.ReadUInt32();
                    break;
                case 3 when wt == WireType.Fixed64:
                    share = r.ReadDouble();
                    break;
                case 4 when wt == WireType.Len:
                    detail = r.ReadString();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HazardNotice
        {
            Code = code,
            SystemId = systemId,
            Share = share,
            Detail = detail,
        };
    }
    /// <summary>
    /// Detail is the only capped field, at 64 characters. Share is not range-checked.
    /// </summary>
    public static ContractViolation? Validate(HazardNotice m)
    {
        if (m.Detail is { Length: > 64 }) return new ContractViolation("HazardNotice", "Detail", "max_length");
        return null;
    }
    /// <summary>
    /// Writes a headline entry. Direction is a plain int, not an enum, and is left out at 0.
    /// </summary>
    public static void Write(ProtoWriter w, HeadlineGoodsInfo m)
    {
        if (m.HeadlineId != 0) w.WriteInt64(1, m.HeadlineId);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2, m.Item);
        if (m.Direction != 0) w.WriteInt32(3, m.Direction);
    }
        /// <summary>
        /// Decodes a headline entry. An absent Item comes back as "" and absent numbers as 0.
        /// </summary>
        public static HeadlineGoodsInfo ReadHeadlineGoodsInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        long headlineId = default;
        string item = "";
        int direction = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Varint:
                    headlineId = r.ReadInt64();
                    break;
                case 2 when wt == WireType.Len:
                    item = r.ReadString();
                    break;
                case 3 when wt == WireType.Varint:
                    direction = r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HeadlineGoodsInfo
        {
            HeadlineId = headlineId,
            Item = item,
            Direction = direction,
        };
    }
    /// <summary>
    /// Only Item is capped, at 64 characters.
    /// </summary>
    public static ContractViolation? Validate(HeadlineGoodsInfo m)
    {
        if (m.Item is { Length: > 64 }) return new ContractViolation("HeadlineGoodsInfo", "Item", "max_length");
        return null;
    }
    /// <summary>
    /// Writes heat data: three int64 scalars, then every team name as field 4, every odds value as
    /// field 5 and every lap value as field 6, then the last winner. Empty strings inside Teams are
    /// still written, because the element loop has no emptiness check, unlike the single string
    /// fields.
    /// </summary>
    public static void Write(ProtoWriter w, HeatInfo m)
    {
        if (m.Heat != 0) w.WriteInt64(1, m.Heat);
        if (m.StartsUnixSeconds != 0) w.WriteInt64(2, m.StartsUnixSeconds);
        if (m.EndsUnixSeconds != 0) w.WriteInt64(3, m.EndsUnixSeconds);
        if (m.Teams is { Length: > 0 })
        {
            foreach (var e in m.Teams)
                w.WriteString(4, e);
        }

        if (m.OddsMilli is { Length: > 0 })
        {
            foreach (var e in m.OddsMilli)
                w.WriteInt64(5, e);
        }

        if (m.LastLaps is { Length: > 0 })
        {
            foreach (var e in m.LastLaps)
                w.WriteInt64(6, e);
        }

        if (m.LastWinner != 0) w.WriteInt32(7, m.LastWinner);
    }
        /// <summary>
        /// Decodes heat data. Repeated strings and numbers are added in wire order, so positions in
        /// Teams, OddsMilli and LastLaps follow the sender's order.
        /// </summary>
        public static HeatInfo ReadHeatInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        long heat = default;
        long startsUnixSeconds = default;
        long endsUnixSeconds = default;
        var teams = new List<string>();
        var oddsMilli = new List<long>();
        var lastLaps = new List<long>();
        int lastWinner = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Varint:
                    heat = r.ReadInt64();
                    break;
                case 2 when wt == WireType.Varint:
                    startsUnixSeconds = r.ReadInt64();
                    break;
                case 3 when wt == WireType.Varint:
                    endsUnixSeconds = r.ReadInt64();
                    break;
                case 4 when wt == WireType.Len:
                    teams.Add(r.ReadString());
                    break;
                case 5 when wt == WireType.Varint:
                    oddsMilli.Add(r.ReadInt64());
                    break;
                case 6 when wt == WireType.Varint:
                    lastLaps.Add(r.ReadInt64());
                    break;
                case 7 when wt == WireType.Varint:
                    lastWinner = r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HeatInfo
        {
            Heat = heat,
            StartsUnixSeconds = startsUnixSeconds,
            EndsUnixSeconds = endsUnixSeconds,
            Teams = teams.ToArray(),
            OddsMilli = oddsMilli.ToArray(),
            LastLaps = lastLaps.ToArray(),
            LastWinner = lastWinner,
        };
    }
    /// <summary>
    /// Each of the three arrays is capped at two elements, checked in the order Teams, OddsMilli,
    /// LastLaps. The arrays need not match in length, and the lengths of the strings in Teams are
    /// not checked.
    /// </summary>
    public static ContractViolation? Validate(HeatInfo m)
    {
        if (m.Teams is { Length: > 2 }) return new ContractViolation("HeatInfo", "Teams", "max_length");
        if (m.OddsMilli is { Length: > 2 }) return new ContractViolation("HeatInfo", "OddsMilli", "max_length");
        if (m.LastLaps is { Length: > 2 }) return new ContractViolation("HeatInfo", "LastLaps", "max_length");
        return null;
    }
    /// <summary>
    /// Writes the heist board: the heist name and phase, then crew, tasks and schedule as nested
    /// messages on fields 3 to 5, then offers and vars as repeated strings, then the money,
    /// wanted-minutes and leader scalars.
    /// </summary>
    public static void Write(ProtoWriter w, HeistBoardView m)
    {
        if (!string.IsNullOrEmpty(m.Heist)) w.WriteString(1, m.Heist);
        if (m.Phase != 0) w.WriteInt32(2, (int)m.Phase);
        if (m.Crew is { Length: > 0 })
        {
            // Each crew entry goes through the Write overload for its element type. The task and
            // schedule loops below are chosen by their own element types in the same way.
            foreach (var e in m.Crew)
                w.WriteMessage(3, e, static (ws, x) => Wire.Write(ws, x));
        }

        if (m.Tasks is { Length: > 0 })
        {
            foreach (var e in m.Tasks)
                w.WriteMessage(4, e, static (ws, x) => Wire.Write(ws, x));
        }

        if (m.Schedule is { Length: > 0 })
        {
            foreach (var e in m.Schedule)
                w.WriteMessage(5, e, static (ws, x) => Wire.Write(ws, x));
        }

        if (m.Offers is { Length: > 0 })
        {
            foreach (var e in m.Offers)
                w.WriteString(6, e);
        }

        if (m.Vars is { Length: > 0 })
        {
            foreach (var e in m.Vars)
                w.WriteString(7, e);
        }

        if (m.Paid != 0) w.WriteInt64(8, m.Paid);
        if (m.Pool != 0) w.WriteInt64(9, m.Pool);
        if (m.WantedMinutes != 0) w.WriteDouble(10, m.WantedMinutes);
        if (m.Leader) w.WriteBool(11, m.Leader);
    }
        /// <summary>
        /// Decodes the board by passing each nested field's payload to the matching reader for
        /// crew, task or stop info. Scalars keep the last value seen.
        /// </summary>
        public static HeistBoardView ReadHeistBoardView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string heist = "";
        HeistPhaseCode phase = default;
        var crew = new List<HeistCrewInfo>();
        var tasks = new List<HeistTaskInfo>();
        var schedule = new List<HeistStopInfo>();
        var offers = new List<string>();
        var vars = new List<string>();
        long paid = default;
        long pool = default;
        double wantedMinutes = default;
        bool leader = default;
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len:
                    heist = r.ReadString();
                    break;
                case 2 when wt == WireType.Varint:
                    phase = (HeistPhaseCode)r.ReadInt32();
                    break;
                case 3 when wt == WireType.Len:
                    crew.Add(Wire.ReadHeistCrewInfo(r.ReadBytesSpan()));
                    break;
                case 4 when wt == WireType.Len:
                    tasks.Add(Wire.ReadHeistTaskInfo(r.ReadBytesSpan()));
                    break;
                case 5 when wt == WireType.Len:
                    schedule.Add(Wire.ReadHeistStopInfo(r.ReadBytesSpan()));
                    break;
                case 6 when wt == WireType.Len:
                    offers.Add(r.ReadString());
                    break;
                case 7 when wt == WireType.Len:
                    vars.Add(r.ReadString());
                    break;
                case 8 when wt == WireType.Varint:
                    paid = r.ReadInt64();
                    break;
                case 9 when wt == WireType.Varint:
                    pool = r.ReadInt64();
                    break;
                // WantedMinutes, like the other doubles here, is read only with the fixed 64-bit
                // wire type.
                case 10 when wt == WireType.Fixed64:
                    wantedMinutes = r.ReadDouble();
                    break;
                case 11 when wt == WireType.Varint:
                    leader = r.ReadBool();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HeistBoardView
        {
            Heist = heist,
            Phase = phase,
            Crew = crew.ToArray(),
            Tasks = tasks.ToArray(),
            Schedule = schedule.ToArray(),
            Offers = offers.ToArray(),
            Vars = vars.ToArray(),
            Paid = paid,
            Pool = pool,
            WantedMinutes = wantedMinutes,
            Leader = leader,
        };
    }
    /// <summary>
    /// Checks all six array and string caps first, then validates crew, task and schedule elements
    /// in that order, and returns the first violation. For example, 5 crew fail on Crew before any
    /// element is examined. Offers and Vars are only counted; their strings are never checked one
    /// by one.
    /// </summary>
    public static ContractViolation? Validate(HeistBoardView m)
    {
        if (m.Heist is { Length: > 32 }) return new ContractViolation("HeistBoardView", "Heist", "max_length");
        if (m.Crew is { Length: > 4 }) return new ContractViolation("HeistBoardView", "Crew", "max_length");
        if (m.Tasks is { Length: > 16 }) return new ContractViolation("HeistBoardView", "Tasks", "max_length");
        if (m.Schedule is { Length: > 8 }) return new ContractViolation("HeistBoardView", "Schedule", "max_length");
        if (m.Offers is { Length: > 16 }) return new ContractViolation("HeistBoardView", "Offers", "max_length");
        if (m.Vars is { Length: > 12 }) return new ContractViolation("HeistBoardView", "Vars", "max_length");
        if (m.Crew != null)
        {
            foreach (var e in m.Crew)
            {
                var v = Validate(e);
                if (v is not null) return v;
            }
        }

        if (m.Tasks != null)
        {
            foreach (var e in m.Tasks)
            {
                var v = Validate(e);
                if (v is not null) return v;
            }
        }

        if (m.Schedule != null)
        {
            foreach (var e in m.Schedule)
            {
                var v = Validate(e);
                if (v is not null) return v;
            }
        }

        return null;
    }
    /// <summary>
    /// Writes a heist command. Kind is sent as its int value, and the strings only when non-empty.
    /// </summary>
    public static void Write(ProtoWriter w, HeistCommand m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.Kind != 0) w.WriteInt32(2, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Heist)) w.WriteString(3, m.Heist);
        if (!string.IsNullOrEmpty(m.Role)) w.WriteString(4, m.Role);
    }
        /// <summary>
        /// Decodes a heist command. As elsewhere, the cast keeps enum values not declared on
        /// HeistCommandCode.
        /// </summary>
        public static HeistCommand ReadHeistCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        HeistCommandCode kind = default;
        string heist = "";
        string role = "";
        while (r.TryReadTag(out int f, out var wt))
        {
            switch (f)
            {
                case 1 when wt == WireType.Len:
                    commandId = r.ReadGuid();
                    break;
                case 2 when wt == WireType.Varint:
                    kind = (HeistCommandCode)r.ReadInt32();
                    break;
                case 3 when wt == WireType.Len:
                    heist = r.ReadString();
                    break;
                case 4 when wt == WireType.Len:
                    role = r.ReadString();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }

        return new HeistCommand
        {
            CommandId = commandId,
            Kind = kind,
            Heist = heist,
            Role = role,
        };
    }
    /// <summary>
    /// Caps Heist at 32 and Role at 16 characters; the Heist cap matches the one on HeistBoardView.
    /// </summary>
    public static ContractViolation? Validate(HeistCommand m)
    {
        if (m.Heist is { Length: > 32 }) return new ContractViolation("HeistCommand", "Heist", "max_length");
        if (m.Role is { Length: > 16 }) return new ContractViolation("HeistCommand", "Role", "max_length");
        return null;
    }
    /// <summary>
    /// Writes one crew entry: the name, each role as a separate field 2 string, and three flags,
    /// each sent only when true. HeistBoardView's writer embeds these entries as its field 3
    /// sub-messages.
    /// </summary>
    public static void Write(ProtoWriter w, HeistCrewInfo m)
    {
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(1, m.Name);
        if (m.Roles is { Length: > 0 })
        {
            foreach (var e in m.Roles)
                w.WriteString(2, e);
        }

        if (m.Leader) w.WriteBool(3, m.Leader);
        if (m.Here) w.WriteBool(4, m.Here);
        if (m.You) w.WriteBool(5, m.You);
    }
}
