/*
 * Encodes, decodes and checks protobuf-format messages for labs, languages, law notices,
 * blueprints, ledgers and lexicon commands. Each message type has a Write that sends fields to
 * ProtoWriter by field number, a Read that walks tags with ProtoReader into locals and then builds
 * the contract object, and a Validate that returns the first length breach as a ContractViolation,
 * or null. LanguageSheet and LedgerSummary contain other messages, so their Write, Read and
 * Validate call the element type's own Write, Read and Validate. Reading never validates: callers
 * have to call Validate themselves on decoded or outgoing messages.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

/// <summary>
/// Codecs for the contract types. Writers only emit fields that differ from
/// their proto3 defaults; readers skip unknown fields.
/// </summary>
public static partial class Wire
{
    /// <summary>Bytes into a <see cref="LabInfo"/>.</summary>
    public static LabInfo ReadLabInfo(ReadOnlySpan<byte> data)
    {
        // Each local starts at its proto3 default, so a field missing from the bytes comes out as
        // zero. The local order does not matter, because the object initializer below assigns by
        // name.
        System.Int32 Level = 0;
        System.UInt32 BodyId = 0;
        System.Int64 ReadyAtMs = 0;
        System.UInt32 SystemId = 0;
        {
            // The inner block keeps the reader scoped to the parse loop. The loop ends when
            // TryReadTag returns false, and each pass reads one tag and then its value.
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                // A case only matches when both the field number and the expected wire type agree.
                // A field 1 sent as Fixed64, for example, falls through to Skip, and SystemId
                // stays 0. If a scalar field appears twice, the later value overwrites the earlier
                // one.
                switch (f)
                {
                    case 1 when wt == WireType.Varint: SystemId = r.ReadUInt32(); break;
                    case 2 when wt == WireType.Varint: BodyId = r.ReadUInt32(); break;
                    case 3 when wt == WireType.Varint: Level = r.ReadInt32(); break;
                    case 4 when wt == WireType.Varint: ReadyAtMs = r.ReadInt64(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        return new LabInfo
        {
            Level = Level,
            BodyId = BodyId,
            ReadyAtMs = ReadyAtMs,
            SystemId = SystemId,
        };
    }

    public static ContractViolation? Validate(LabInfo _)
        => null;  // plain scalars — no caps

    /// <summary>
    /// Fields are emitted in ascending number order. An all-default LabStudyInfo writes no bytes at
    /// all, and reading empty bytes gives back the same all-default object.
    /// </summary>
    public static void Write(ProtoWriter w, LabStudyInfo m)
    {
        if (m.Language != default) w.WriteUInt32(1, m.Language);
        // A null Label and an empty Label are both omitted. The reader starts Label at "", so a
        // null Label comes back as "" after a round trip.
        if (!string.IsNullOrEmpty(m.Label)) w.WriteString(2, m.Label);
        if (m.DoneMs != default) w.WriteInt64(3, m.DoneMs);
    }

    /// <summary>Bytes into a <see cref="LabStudyInfo"/>.</summary>
    public static LabStudyInfo ReadLabStudyInfo(ReadOnlySpan<byte> data)
    {
        uint Language = 0;
        string Label = "";
        System.Int64 DoneMs = 0;
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    case 1 when wt == WireType.Varint: Language = r.ReadUInt32(); break;
                    // Label is only taken from a Len field. A varint under number 2 is skipped,
                    // and Label stays "".
                    case 2 when wt == WireType.Len: Label = r.ReadString(); break;
                    case 3 when wt == WireType.Varint: DoneMs = r.ReadInt64(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        return new LabStudyInfo
        {
            Language = Language,
            Label = Label,
            DoneMs = DoneMs,
        };
    }

    /// <summary>
    /// A null Label counts as length 0. The cap is on string.Length, which counts UTF-16 code
    /// units, so a 64-unit label passes and a 65-unit label returns ("LabStudyInfo", "Label",
    /// "max_length").
    /// </summary>
    public static ContractViolation? Validate(LabStudyInfo m)
    {
        if ((m.Label ?? "").Length > 64) return new("LabStudyInfo", "Label", "max_length");
        return null;
    }

    /// <summary>
    /// Covers field numbers 1 through 40 in order. Enum properties go out as Int32 varints, doubles
    /// through WriteDouble, and bools only when true. Int32 and Int64 values are written with the
    /// signed writers, so a negative count is still emitted because it differs from 0.
    /// </summary>
    public static void Write(ProtoWriter w, LanguageInfo m)
    {
        if (m.Handle != default) w.WriteUInt32(1, m.Handle);
        // The enum is cast to its numeric value. The reader casts that number straight back, so a
        // number with no named member survives the round trip unchanged.
        if (m.State != default) w.WriteInt32(2, (System.Int32)m.State);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
        if (m.ScriptSeed != default) w.WriteUInt64(4, m.ScriptSeed);
        if (m.Script != default) w.WriteInt32(5, (System.Int32)m.Script);
        if (m.GlyphCount != default) w.WriteUInt32(6, m.GlyphCount);
        if (m.RightToLeft != default) w.WriteBool(7, m.RightToLeft);
        if (m.Modality != default) w.WriteInt32(8, (System.Int32)m.Modality);
        // For doubles the check is a numeric comparison with 0.0. Negative zero equals 0.0, so it
        // is not written and reads back as positive zero. NaN never equals 0.0, so it is always
        // written.
        if (m.Learned != default) w.WriteDouble(9, m.Learned);
        if (m.Researched != default) w.WriteDouble(10, m.Researched);
        if (m.Gear != default) w.WriteDouble(11, m.Gear);
        if (m.Derived != default) w.WriteDouble(12, m.Derived);
        if (m.Effective != default) w.WriteDouble(13, m.Effective);
        if (m.Band != default) w.WriteInt32(14, (System.Int32)m.Band);
        if (!string.IsNullOrEmpty(m.FirstHeardAt)) w.WriteString(15, m.FirstHeardAt);
        if (m.FirstHeardMs != default) w.WriteInt64(16, m.FirstHeardMs);
        if (!string.IsNullOrEmpty(m.NextUnlock)) w.WriteString(17, m.NextUnlock);
        if (m.TextsHeld != default) w.WriteInt32(18, m.TextsHeld);
        if (m.TextsStudied != default) w.WriteInt32(19, m.TextsStudied);
        if (!string.IsNullOrEmpty(m.Speakers)) w.WriteString(20, m.Speakers);
        if (m.TranslatorFitted != default) w.WriteBool(21, m.TranslatorFitted);
        if (m.LexiconSupport != default) w.WriteDouble(22, m.LexiconSupport);
        if (m.Recorded != default) w.WriteInt32(23, m.Recorded);
        if (!string.IsNullOrEmpty(m.Device)) w.WriteString(24, m.Device);
        if (m.DeviceCap != default) w.WriteDouble(25, m.DeviceCap);
        if (!string.IsNullOrEmpty(m.Family)) w.WriteString(26, m.Family);
        if (m.TranslatorOffline != default) w.WriteBool(27, m.TranslatorOffline);
        if (m.FamilyGroup != default) w.WriteUInt32(28, m.FamilyGroup);
        if (m.IsDialect != default) w.WriteBool(29, m.IsDialect);
        if (m.DialectOf != default) w.WriteUInt32(30, m.DialectOf);
        if (m.Registers != default) w.WriteInt32(31, m.Registers);
        if (m.CodeKeyUntilMs != default) w.WriteInt64(32, m.CodeKeyUntilMs);
        if (m.CodeKeyExpired != default) w.WriteBool(33, m.CodeKeyExpired);
        if (m.CaptainsRemember != default) w.WriteInt32(34, m.CaptainsRemember);
        if (m.BudgetHourLeft != default) w.WriteDouble(35, m.BudgetHourLeft);
        if (m.BudgetHourMax != default) w.WriteDouble(36, m.BudgetHourMax);
        if (m.BudgetDayLeft != default) w.WriteDouble(37, m.BudgetDayLeft);
        if (m.LexiconCoverage != default) w.WriteDouble(38, m.LexiconCoverage);
        if (!string.IsNullOrEmpty(m.ResearchLink)) w.WriteString(39, m.ResearchLink);
        if (m.TextsToStudy != default) w.WriteInt32(40, m.TextsToStudy);
    }

    /// <summary>Bytes into a <see cref="LanguageInfo"/>.</summary>
    public static LanguageInfo ReadLanguageInfo(ReadOnlySpan<byte> data)
    {
        // The enum locals start at 0, their numeric default, whether or not the enum names a
        // member for 0.
        uint Handle = 0;
        LanguageStateCode State = 0;
        string Name = "";
        ulong ScriptSeed = 0;
        ScriptSystemCode Script = 0;
        uint GlyphCount = 0;
        bool RightToLeft = false;
        ModalityCode Modality = 0;
        double Learned = 0;
        double Researched = 0;
        double Gear = 0;
        double Derived = 0;
        double Effective = 0;
        ComprehensionBand Band = 0;
        string FirstHeardAt = "";
        System.Int64 FirstHeardMs = 0;
        string NextUnlock = "";
        System.Int32 TextsHeld = 0;
        System.Int32 TextsStudied = 0;
        string Speakers = "";
        bool TranslatorFitted = false;
        double LexiconSupport = 0;
        System.Int32 Recorded = 0;
        string Device = "";
        double DeviceCap = 0;
        string Family = "";
        bool TranslatorOffline = false;
        uint FamilyGroup = 0;
        bool IsDialect = false;
        uint DialectOf = 0;
        System.Int32 Registers = 0;
        System.Int64 CodeKeyUntilMs = 0;
        bool CodeKeyExpired = false;
        System.Int32 CaptainsRemember = 0;
        double BudgetHourLeft = 0;
        double BudgetHourMax = 0;
        double BudgetDayLeft = 0;
        double LexiconCoverage = 0;
        string ResearchLink = "";
        System.Int32 TextsToStudy = 0;
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    case 1 when wt == WireType.Varint: Handle = r.ReadUInt32(); break;
                    // There is no range check on the cast. A wire value of 99 becomes
                    // (LanguageStateCode)99 rather than an error.
                    case 2 when wt == WireType.Varint: State = (LanguageStateCode)r.ReadInt32(); break;
                    case 3 when wt == WireType.Len: Name = r.ReadString(); break;
                    case 4 when wt == WireType.Varint: ScriptSeed = r.ReadUInt64(); break;
                    case 5 when wt == WireType.Varint: Script = (ScriptSystemCode)r.ReadInt32(); break;
                    case 6 when wt == WireType.Varint: GlyphCount = r.ReadUInt32(); break;
                    case 7 when wt == WireType.Varint: RightToLeft = r.ReadBool(); break;
                    case 8 when wt == WireType.Varint: Modality = (ModalityCode)r.ReadInt32(); break;
                    // Doubles are accepted only as Fixed64. A Learned value sent under another
                    // wire type is skipped and stays 0.
                    case 9 when wt == WireType.Fixed64: Learned = r.ReadDouble(); break;
                    case 10 when wt == WireType.Fixed64: Researched = r.ReadDouble(); break;
                    case 11 when wt == WireType.Fixed64: Gear = r.ReadDouble(); break;
                    case 12 when wt == WireType.Fixed64: Derived = r.ReadDouble(); break;
                    case 13 when wt == WireType.Fixed64: Effective = r.ReadDouble(); break;
                    case 14 when wt == WireType.Varint: Band = (ComprehensionBand)r.ReadInt32(); break;
                    case 15 when wt == WireType.Len: FirstHeardAt = r.ReadString(); break;
                    case 16 when wt == WireType.Varint: FirstHeardMs = r.ReadInt64(); break;
                    case 17 when wt == WireType.Len: NextUnlock = r.ReadString(); break;
                    case 18 when wt == WireType.Varint: TextsHeld = r.ReadInt32(); break;
                    case 19 when wt == WireType.Varint: TextsStudied = r.ReadInt32(); break;
                    case 20 when wt == WireType.Len: Speakers = r.ReadString(); break;
                    case 21 when wt == WireType.Varint: TranslatorFitted = r.ReadBool(); break;
                    case 22 when wt == WireType.Fixed64: LexiconSupport = r.ReadDouble(); break;
                    case 23 when wt == WireType.Varint: Recorded = r.ReadInt32(); break;
                    case 24 when wt == WireType.Len: Device = r.ReadString(); break;
                    case 25 when wt == WireType.Fixed64: DeviceCap = r.ReadDouble(); break;
                    case 26 when wt == WireType.Len: Family = r.ReadString(); break;
                    case 27 when wt == WireType.Varint: TranslatorOffline = r.ReadBool(); break;
                    case 28 when wt == WireType.Varint: FamilyGroup = r.ReadUInt32(); break;
                    case 29 when wt == WireType.Varint: IsDialect = r.ReadBool(); break;
                    case 30 when wt == WireType.Varint: DialectOf = r.ReadUInt32(); break;
                    case 31 when wt == WireType.Varint: Registers = r.ReadInt32(); break;
                    case 32 when wt == WireType.Varint: CodeKeyUntilMs = r.ReadInt64(); break;
                    case 33 when wt == WireType.Varint: CodeKeyExpired = r.ReadBool(); break;
                    case 34 when wt == WireType.Varint: CaptainsRemember = r.ReadInt32(); break;
                    case 35 when wt == WireType.Fixed64: BudgetHourLeft = r.ReadDouble(); break;
                    case 36 when wt == WireType.Fixed64: BudgetHourMax = r.ReadDouble(); break;
                    case 37 when wt == WireType.Fixed64: BudgetDayLeft = r.ReadDouble(); break;
                    case 38 when wt == WireType.Fixed64: LexiconCoverage = r.ReadDouble(); break;
                    case 39 when wt == WireType.Len: ResearchLink = r.ReadString(); break;
                    case 40 when wt == WireType.Varint: TextsToStudy = r.ReadInt32(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        // Every one of the 40 locals is copied into the result. Adding a field means changing the
        // writer, the local list, the switch and this initializer together.
        return new LanguageInfo
        {
            Handle = Handle,
            State = State,
            Name = Name,
            ScriptSeed = ScriptSeed,
            Script = Script,
            GlyphCount = GlyphCount,
            RightToLeft = RightToLeft,
            Modality = Modality,
            Learned = Learned,
            Researched = Researched,
            Gear = Gear,
            Derived = Derived,
            Effective = Effective,
            Band = Band,
            FirstHeardAt = FirstHeardAt,
            FirstHeardMs = FirstHeardMs,
            NextUnlock = NextUnlock,
            TextsHeld = TextsHeld,
            TextsStudied = TextsStudied,
            Speakers = Speakers,
            TranslatorFitted = TranslatorFitted,
            LexiconSupport = LexiconSupport,
            Recorded = Recorded,
            Device = Device,
            DeviceCap = DeviceCap,
            Family = Family,
            TranslatorOffline = TranslatorOffline,
            FamilyGroup = FamilyGroup,
            IsDialect = IsDialect,
            DialectOf = DialectOf,
            Registers = Registers,
            CodeKeyUntilMs = CodeKeyUntilMs,
            CodeKeyExpired = CodeKeyExpired,
            CaptainsRemember = CaptainsRemember,
            BudgetHourLeft = BudgetHourLeft,
            BudgetHourMax = BudgetHourMax,
            BudgetDayLeft = BudgetDayLeft,
            LexiconCoverage = LexiconCoverage,
            ResearchLink = ResearchLink,
            TextsToStudy = TextsToStudy,
        };
    }

    /// <summary>
    /// The string caps are checked in field order: Name, FirstHeardAt, NextUnlock, Speakers,
    /// Device, Family, ResearchLink. Only the first breach is reported, so a 70-character Name
    /// together with a 100-character Family reports only Name. NextUnlock allows 128, Family 96 and
    /// ResearchLink 48, while the others allow 64. Numeric fields are not checked.
    /// </summary>
    public static ContractViolation? Validate(LanguageInfo m)
    {
        if ((m.Name ?? "").Length > 64) return new("LanguageInfo", "Name", "max_length");
        if ((m.FirstHeardAt ?? "").Length > 64) return new("LanguageInfo", "FirstHeardAt", "max_length");
        if ((m.NextUnlock ?? "").Length > 128) return new("LanguageInfo", "NextUnlock", "max_length");
        if ((m.Speakers ?? "").Length > 64) return new("LanguageInfo", "Speakers", "max_length");
        if ((m.Device ?? "").Length > 64) return new("LanguageInfo", "Device", "max_length");
        if ((m.Family ?? "").Length > 96) return new("LanguageInfo", "Family", "max_length");
        if ((m.ResearchLink ?? "").Length > 48) return new("LanguageInfo", "ResearchLink", "max_length");
        return null;
    }

    /// <summary>
    /// LanguageQuery has no fields, so its encoding is always zero bytes.
    /// </summary>
    public static void Write(ProtoWriter w, LanguageQuery m) { }

    /// <summary>Bytes into a <see cref="LanguageQuery"/>; it has no fields.</summary>
    public static LanguageQuery ReadLanguageQuery(ReadOnlySpan<byte> data)
    {
        {
            // Every tag is skipped, so any fields present are consumed and dropped, and the result
            // is always a fresh, empty LanguageQuery.
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt)) r.Skip(wt);
        }
        return new LanguageQuery
        {
        };
    }

    public static ContractViolation? Validate(LanguageQuery _)
        => null;  // no fields

    /// <summary>
    /// Each language becomes its own field-1 entry, in array order. The static lambda resolves to
    /// the Write(ProtoWriter, LanguageInfo) overload by its element type and captures nothing.
    /// </summary>
    public static void Write(ProtoWriter w, LanguageSheet m)
    {
        // A null array and an empty array both write nothing here.
        if (m.Languages is not null)
            foreach (var item in m.Languages)
                w.WriteMessage(1, item, static (s, x) => Write(s, x));
        if (m.ServerTimeMs != default) w.WriteInt64(2, m.ServerTimeMs);
    }

    /// <summary>Bytes into a <see cref="LanguageSheet"/>.</summary>
    public static LanguageSheet ReadLanguageSheet(ReadOnlySpan<byte> data)
    {
        // The list stays null until the first field-1 entry arrives, so a sheet with no languages
        // never allocates one.
        List<LanguageInfo>? Languages = null;
        System.Int64 ServerTimeMs = 0;
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    // Every field-1 occurrence is appended rather than overwritten. ReadBytesSpan
                    // hands over the nested payload, and ReadLanguageInfo decodes it, so the wire
                    // order is kept.
                    case 1 when wt == WireType.Len: (Languages ??= new()).Add(ReadLanguageInfo(r.ReadBytesSpan())); break;
                    case 2 when wt == WireType.Varint: ServerTimeMs = r.ReadInt64(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        // When no language arrived, the result is an empty array rather than null. A sheet written
        // with a null or an empty Languages array reads back the same way.
        return new LanguageSheet
        {
            Languages = Languages?.ToArray() ?? [],
            ServerTimeMs = ServerTimeMs,
        };
    }

    /// <summary>
    /// The count cap of 256 is checked before any element. A sheet of 257 languages reports
    /// "Languages" even if an element is also bad.
    /// </summary>
    public static ContractViolation? Validate(LanguageSheet m)
    {
        if ((m.Languages?.Length ?? 0) > 256) return new("LanguageSheet", "Languages", "max_length");
        if (m.Languages is not null)
            foreach (var e in m.Languages)
            {
                // This calls Validate(LanguageInfo), so a bad element returns that element's own
                // violation, naming "LanguageInfo" and its field rather than "LanguageSheet". The
                // first bad element in array order wins.
                var v = Validate(e);
                if (v is not null) return v;
            }
        return null;
    }

    /// <summary>
    /// Kind is sent as an Int32 varint and Amount and UntilUnixSeconds as Int64 varints, while
    /// Points goes through WriteDouble, which the reader expects as Fixed64.
    /// </summary>
    public static void Write(ProtoWriter w, LawNotice m)
    {
        if (m.Kind != default) w.WriteInt32(1, (System.Int32)m.Kind);
        if (!string.IsNullOrEmpty(m.Faction)) w.WriteString(2, m.Faction);
        if (m.Amount != default) w.WriteInt64(3, m.Amount);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(4, m.Name);
        if (m.Points != default) w.WriteDouble(5, m.Points);
        if (m.UntilUnixSeconds != default) w.WriteInt64(6, m.UntilUnixSeconds);
    }

    /// <summary>Bytes into a <see cref="LawNotice"/>.</summary>
    public static LawNotice ReadLawNotice(ReadOnlySpan<byte> data)
    {
        LawNoticeCode Kind = 0;
        string Faction = "";
        System.Int64 Amount = 0;
        string Name = "";
        double Points = 0;
        System.Int64 UntilUnixSeconds = 0;
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    case 1 when wt == WireType.Varint: Kind = (LawNoticeCode)r.ReadInt32(); break;
                    case 2 when wt == WireType.Len: Faction = r.ReadString(); break;
                    case 3 when wt == WireType.Varint: Amount = r.ReadInt64(); break;
                    case 4 when wt == WireType.Len: Name = r.ReadString(); break;
                    case 5 when wt == WireType.Fixed64: Points = r.ReadDouble(); break;
                    case 6 when wt == WireType.Varint: UntilUnixSeconds = r.ReadInt64(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        return new LawNotice
        {
            Kind = Kind,
            Faction = Faction,
            Amount = Amount,
            Name = Name,
            Points = Points,
            UntilUnixSeconds = UntilUnixSeconds,
        };
    }

    /// <summary>
    /// Faction is capped at 16 and checked before Name, which is capped at 32. A null counts as
    /// empty.
    /// </summary>
    public static ContractViolation? Validate(LawNotice m)
    {
        if ((m.Faction ?? "").Length > 16) return new("LawNotice", "Faction", "max_length");
        if ((m.Name ?? "").Length > 32) return new("LawNotice", "Name", "max_length");
        return null;
    }

    /// <summary>
    /// The Guid goes out through WriteGuid, which the reader expects as a Len field. Guid.Empty is
    /// omitted, so an empty id and an absent id decode the same way.
    /// </summary>
    public static void Write(ProtoWriter w, LearnBlueprint m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2, m.Item);
    }

    /// <summary>Bytes into a <see cref="LearnBlueprint"/>.</summary>
    public static LearnBlueprint ReadLearnBlueprint(ReadOnlySpan<byte> data)
    {
        System.Guid CommandId = default;
        string Item = "";
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    // CommandId keeps its default, Guid.Empty, unless a Len field 1 is present.
                    case 1 when wt == WireType.Len: CommandId = r.ReadGuid(); break;
                    case 2 when wt == WireType.Len: Item = r.ReadString(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        return new LearnBlueprint
        {
            CommandId = CommandId,
            Item = Item,
        };
    }

    /// <summary>
    /// Only Item is checked, against 64 UTF-16 code units, with null counted as empty.
    /// </summary>
    public static ContractViolation? Validate(LearnBlueprint m)
    {
        if ((m.Item ?? "").Length > 64) return new("LearnBlueprint", "Item", "max_length");
        return null;
    }

    /// <summary>
    /// Kind is a string here, not an enum, so its values are free text limited only by Validate.
    /// </summary>
    public static void Write(ProtoWriter w, LedgerLine m)
    {
        if (!string.IsNullOrEmpty(m.Kind)) w.WriteString(1, m.Kind);
        if (m.Amount != default) w.WriteInt64(2, m.Amount);
        if (m.Count != default) w.WriteInt32(3, m.Count);
    }

    /// <summary>Bytes into a <see cref="LedgerLine"/>.</summary>
    public static LedgerLine ReadLedgerLine(ReadOnlySpan<byte> data)
    {
        string Kind = "";
        System.Int64 Amount = 0;
        System.Int32 Count = 0;
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    case 1 when wt == WireType.Len: Kind = r.ReadString(); break;
                    case 2 when wt == WireType.Varint: Amount = r.ReadInt64(); break;
                    case 3 when wt == WireType.Varint: Count = r.ReadInt32(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        return new LedgerLine
        {
            Kind = Kind,
            Amount = Amount,
            Count = Count,
        };
    }

    /// <summary>
    /// Kind is capped at 32. Amount and Count are not checked.
    /// </summary>
    public static ContractViolation? Validate(LedgerLine m)
    {
        if ((m.Kind ?? "").Length > 32) return new("LedgerLine", "Kind", "max_length");
        return null;
    }

    /// <summary>
    /// The only field is the command id, so a query with Guid.Empty encodes to zero bytes.
    /// </summary>
    public static void Write(ProtoWriter w, LedgerQuery m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
    }

    /// <summary>Bytes into a <see cref="LedgerQuery"/>.</summary>
    public static LedgerQuery ReadLedgerQuery(ReadOnlySpan<byte> data)
    {
        System.Guid CommandId = default;
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    case 1 when wt == WireType.Len: CommandId = r.ReadGuid(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        return new LedgerQuery
        {
            CommandId = CommandId,
        };
    }

    public static ContractViolation? Validate(LedgerQuery _)
        => null;  // plain scalars — no caps

    /// <summary>
    /// Week and Recent hold the same LedgerLine type and are told apart only by field number, 2
    /// versus 3. Each element is written as its own entry, in array order.
    /// </summary>
    public static void Write(ProtoWriter w, LedgerSummary m)
    {
        if (m.Balance != default) w.WriteInt64(1, m.Balance);
        if (m.Week is not null)
            foreach (var item in m.Week)
                w.WriteMessage(2, item, static (s, x) => Write(s, x));
        if (m.Recent is not null)
            foreach (var item in m.Recent)
                w.WriteMessage(3, item, static (s, x) => Write(s, x));
        // Saved is written only when true, so false and absent read back the same.
        if (m.Saved != default) w.WriteBool(4, m.Saved);
    }

    /// <summary>Bytes into a <see cref="LedgerSummary"/>.</summary>
    public static LedgerSummary ReadLedgerSummary(ReadOnlySpan<byte> data)
    {
        System.Int64 Balance = 0;
        // Both lists start as null and are created only when their first entry arrives.
        List<LedgerLine>? Week = null;
        List<LedgerLine>? Recent = null;
        System.Boolean Saved = false;
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    case 1 when wt == WireType.Varint: Balance = r.ReadInt64(); break;
                    // Entries for 2 and 3 may be interleaved on the wire. Each is added to its own
                    // list in arrival order, so the order within a list is kept.
                    case 2 when wt == WireType.Len: (Week ??= new()).Add(ReadLedgerLine(r.ReadBytesSpan())); break;
                    case 3 when wt == WireType.Len: (Recent ??= new()).Add(ReadLedgerLine(r.ReadBytesSpan())); break;
                    case 4 when wt == WireType.Varint: Saved = r.ReadBool(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        // Missing lists become empty arrays, so readers of LedgerSummary never see a null Week or
        // Recent.
        return new LedgerSummary
        {
            Balance = Balance,
            Week = Week?.ToArray() ?? [],
            Recent = Recent?.ToArray() ?? [],
            Saved = Saved,
        };
    }

    /// <summary>
    /// Both count caps, Week at 32 and Recent at 16, are checked before any element. After that,
    /// the Week elements are checked before the Recent ones, so a bad Recent line is reported only
    /// when every Week line passes.
    /// </summary>
    public static ContractViolation? Validate(LedgerSummary m)
    {
        if ((m.Week?.Length ?? 0) > 32) return new("LedgerSummary", "Week", "max_length");
        if ((m.Recent?.Length ?? 0) > 16) return new("LedgerSummary", "Recent", "max_length");
        if (m.Week is not null)
            foreach (var e in m.Week)
            {
                // This resolves to Validate(LedgerLine), so the returned violation names
                // "LedgerLine" and "Kind".
                var v = Validate(e);
                if (v is not null) return v;
            }
        if (m.Recent is not null)
            foreach (var e in m.Recent)
            {
                var v = Validate(e);
                if (v is not null) return v;
            }
        return null;
    }

    /// <summary>
    /// CommandId at 1 and Item at 3 are both Guids and are omitted when empty. Code is an enum sent
    /// as Int32, and Language and Index are UInt32 varints.
    /// </summary>
    public static void Write(ProtoWriter w, LexiconCommand m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.Code != default) w.WriteInt32(2, (System.Int32)m.Code);
        if (m.Item != default) w.WriteGuid(3, m.Item);
        if (m.Language != default) w.WriteUInt32(4, m.Language);
        if (!string.IsNullOrEmpty(m.Target)) w.WriteString(5, m.Target);
        if (m.Index != default) w.WriteUInt32(6, m.Index);
    }

    /// <summary>Bytes into a <see cref="LexiconCommand"/>.</summary>
    public static LexiconCommand ReadLexiconCommand(ReadOnlySpan<byte> data)
    {
        System.Guid CommandId = default;
        LexiconCommandCode Code = 0;
        System.Guid Item = default;
        System.UInt32 Language = 0;
        string Target = "";
        System.UInt32 Index = 0;
        {
            var r = new ProtoReader(data);
            while (r.TryReadTag(out var f, out var wt))
            {
                switch (f)
                {
                    case 1 when wt == WireType.Len: CommandId = r.ReadGuid(); break;
                    // An unknown numeric code is kept as an unnamed LexiconCommandCode value and
                    // not rejected.
                    case 2 when wt == WireType.Varint: Code = (LexiconCommandCode)r.ReadInt32(); break;
                    case 3 when wt == WireType.Len: Item = r.ReadGuid(); break;
                    case 4 when wt == WireType.Varint: Language = r.ReadUInt32(); break;
                    case 5 when wt == WireType.Len: Target = r.ReadString(); break;
                    case 6 when wt == WireType.Varint: Index = r.ReadUInt32(); break;
                    default: r.Skip(wt); break;
                }
            }
        }
        return new LexiconCommand
        {
            CommandId = CommandId,
            Code = Code,
            Item = Item,
            Language = Language,
            Target = Target,
            Index = Index,
        };
    }

    /// <summary>
    /// Only Target is capped, at 32. Code, the Guids and the numbers are not checked.
    /// </summary>
    public static ContractViolation? Validate(LexiconCommand m)
    {
        if ((m.Target ?? "").Length > 32) return new("LexiconCommand", "Target", "max_length");
        return null;
    }

    /// <summary>
    /// Covers fields 1 through 12 in order. ItemId is a Guid, the coverage and quality values are
    /// doubles, OfficeOffer is an Int64 varint, and null or empty Label, Region and OfficeNew are
    /// not written.
    /// </summary>
    public static void Write(ProtoWriter w, LexiconInfo m)
    {
        if (m.ItemId != default) w.WriteGuid(1, m.ItemId);
        if (!string.IsNullOrEmpty(m.Label)) w.WriteString(2, m.Label);
        if (m.Language != default) w.WriteUInt32(3, m.Language);
        if (m.Readable != default) w.WriteBool(4, m.Readable);
        if (m.Entries != default) w.WriteInt32(5, m.Entries);
        if (m.TopQuality != default) w.WriteDouble(6, m.TopQuality);
        if (!string.IsNullOrEmpty(m.Region)) w.WriteString(7, m.Region);
        if (m.NewEntries != default) w.WriteInt32(8, m.NewEntries);
        if (m.CoverageAfter != default) w.WriteDouble(9, m.CoverageAfter);
        if (m.CoverageNow != default) w.WriteDouble(10, m.CoverageNow);
        if (m.OfficeOffer != default) w.WriteInt64(11, m.OfficeOffer);
        if (!string.IsNullOrEmpty(m.OfficeNew)) w.WriteString(12, m.OfficeNew);
    }
}
