/*
 * Converts a set of message records to and from a protobuf-style stream of numbered, wire-typed
 * fields, and checks their size limits. The Write methods emit only fields that differ from their
 * default, so an all-default record produces no bytes. The Read methods start every field at that
 * same default, then loop over the tags: a field is kept only when its wire type matches, and
 * anything else is skipped. Nested records go out through WriteMessage with a lambda that picks
 * the matching Write overload, and come back through ReadBytesSpan and the matching Read method.
 * Validate returns the first ContractViolation it finds, or null.
 */
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Builds a HeistCrewInfo from the field stream. Every field starts at its default (empty
    /// string, no roles, false). A scalar field that appears more than once keeps its last value,
    /// while field 2 gathers every occurrence. A field with a mismatched wire type is skipped and
    /// keeps its default. An empty span yields an all-default record with an empty Roles array.
    /// </summary>
    public static So.Contracts.HeistCrewInfo ReadHeistCrewInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_Name = "";
        // Field 2 is repeated, so each occurrence is appended in arrival order rather than
        // replacing earlier ones.
        var m_Roles = new System.Collections.Generic.List<string>();
        var m_Leader = false;
        var m_Here = false;
        var m_You = false;
        // The loop ends when TryReadTag finds no further tag. Each pass handles exactly one field,
        // so the reader's position always moves past that field before the next tag is read.
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    // The wire-type check comes before the read so that a field sent with an
                    // unexpected encoding is stepped over rather than misparsed; Name then stays
                    // "".
                    if (m_wt == WireType.Len) { m_Name = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Len) { m_Roles.Add(r.ReadString()); break; }
                    r.Skip(m_wt); break;
                case 3:
                    if (m_wt == WireType.Varint) { m_Leader = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                case 4:
                    if (m_wt == WireType.Varint) { m_Here = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                case 5:
                    if (m_wt == WireType.Varint) { m_You = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                // Unknown field numbers are skipped using their wire type, so extra fields in the
                // input do not stop the rest from being read.
                default: r.Skip(m_wt); break;
            }
        }
        // Converting the list means Roles is always a real array, empty rather than null when no
        // field 2 arrived.
        return new So.Contracts.HeistCrewInfo { Name = m_Name, Roles = m_Roles.ToArray(), Leader = m_Leader, Here = m_Here, You = m_You };
    }
    /// <summary>
    /// Checks run in field order and the first failure is returned. Name of 33 characters gives
    /// ("HeistCrewInfo", "Name", "max_length"), while 32 passes. Five roles fail, and four pass.
    /// Null values pass both checks, and the length of each role string is not checked here. Length
    /// is string.Length, so it counts UTF-16 code units, not bytes.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HeistCrewInfo m)
    {
        if (m.Name != null && m.Name.Length > 32) return new ContractViolation("HeistCrewInfo", "Name", "max_length");
        if (m.Roles != null && m.Roles.Length > 4) return new ContractViolation("HeistCrewInfo", "Roles", "max_length");
        return null;
    }
    /// <summary>
    /// Zero or false fields are omitted, and the reader's defaults restore them. For example,
    /// System 0, Finale false and both times set writes only fields 2 and 3. Times are written as
    /// signed 64-bit varints, so a negative value is still written because it is nonzero.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HeistStopInfo m)
    {
        if (m.System != 0) w.WriteUInt32(1, m.System);
        if (m.StartsUnixSeconds != 0) w.WriteInt64(2, m.StartsUnixSeconds);
        if (m.EndsUnixSeconds != 0) w.WriteInt64(3, m.EndsUnixSeconds);
        if (m.Finale) w.WriteBool(4, m.Finale);
    }
    /// <summary>
    /// Field numbers and encodings mirror Write(HeistStopInfo): field 1 as uint32 varint, fields 2
    /// and 3 as int64 varint, and field 4 as bool. A field with another wire type is skipped and
    /// reads back as zero or false.
    /// </summary>
    public static So.Contracts.HeistStopInfo ReadHeistStopInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_System = 0u;
        var m_StartsUnixSeconds = 0L;
        var m_EndsUnixSeconds = 0L;
        var m_Finale = false;
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Varint) { m_System = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Varint) { m_StartsUnixSeconds = r.ReadInt64(); break; }
                    r.Skip(m_wt); break;
                case 3:
                    if (m_wt == WireType.Varint) { m_EndsUnixSeconds = r.ReadInt64(); break; }
                    r.Skip(m_wt); break;
                case 4:
                    if (m_wt == WireType.Varint) { m_Finale = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HeistStopInfo { System = m_System, StartsUnixSeconds = m_StartsUnixSeconds, EndsUnixSeconds = m_EndsUnixSeconds, Finale = m_Finale };
    }
    /// <summary>
    /// No field of HeistStopInfo is constrained, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HeistStopInfo m)
    {
        return null;
    }
    /// <summary>
    /// Held and Needed are compared with != 0. Because -0.0 == 0 is true, a negative zero is not
    /// written and reads back as +0.0. A NaN compares unequal to 0, so it is written. A null or
    /// empty Key or Who is omitted either way, and the reader returns "" for both.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HeistTaskInfo m)
    {
        if (!string.IsNullOrEmpty(m.Key)) w.WriteString(1, m.Key);
        if (m.Done) w.WriteBool(2, m.Done);
        if (m.Held != 0) w.WriteDouble(3, m.Held);
        if (m.Needed != 0) w.WriteDouble(4, m.Needed);
        if (m.System != 0) w.WriteUInt32(5, m.System);
        if (m.Body != 0) w.WriteUInt32(6, m.Body);
        if (!string.IsNullOrEmpty(m.Who)) w.WriteString(7, m.Who);
        if (m.Now) w.WriteBool(8, m.Now);
        if (m.Placed) w.WriteBool(9, m.Placed);
    }
    /// <summary>
    /// Fields 3 and 4 are doubles and are accepted only as Fixed64. If the same field number
    /// arrives as a varint, it is skipped and the value stays 0.0. The other fields follow the
    /// encodings used by Write(HeistTaskInfo).
    /// </summary>
    public static So.Contracts.HeistTaskInfo ReadHeistTaskInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_Key = "";
        var m_Done = false;
        var m_Held = 0.0;
        var m_Needed = 0.0;
        var m_System = 0u;
        var m_Body = 0u;
        var m_Who = "";
        var m_Now = false;
        var m_Placed = false;
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Len) { m_Key = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Varint) { m_Done = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                case 3:
                    if (m_wt == WireType.Fixed64) { m_Held = r.ReadDouble(); break; }
                    r.Skip(m_wt); break;
                case 4:
                    if (m_wt == WireType.Fixed64) { m_Needed = r.ReadDouble(); break; }
                    r.Skip(m_wt); break;
                case 5:
                    if (m_wt == WireType.Varint) { m_System = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 6:
                    if (m_wt == WireType.Varint) { m_Body = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 7:
                    if (m_wt == WireType.Len) { m_Who = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 8:
                    if (m_wt == WireType.Varint) { m_Now = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                case 9:
                    if (m_wt == WireType.Varint) { m_Placed = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HeistTaskInfo { Key = m_Key, Done = m_Done, Held = m_Held, Needed = m_Needed, System = m_System, Body = m_Body, Who = m_Who, Now = m_Now, Placed = m_Placed };
    }
    /// <summary>
    /// Key is checked before Who, each with a limit of 32. If both are too long, only the Key
    /// violation is reported.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HeistTaskInfo m)
    {
        if (m.Key != null && m.Key.Length > 32) return new ContractViolation("HeistTaskInfo", "Key", "max_length");
        if (m.Who != null && m.Who.Length > 32) return new ContractViolation("HeistTaskInfo", "Who", "max_length");
        return null;
    }
    /// <summary>
    /// SystemId goes out as a uint32 varint, and the four strings as length-delimited fields 2–5. A
    /// null or empty string is not written, so a null value comes back from ReadHeldNameEntry as
    /// "".
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HeldNameEntry m)
    {
        if (m.SystemId != 0) w.WriteUInt32(1, m.SystemId);
        if (!string.IsNullOrEmpty(m.People)) w.WriteString(2, m.People);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
        if (!string.IsNullOrEmpty(m.Code)) w.WriteString(4, m.Code);
        if (!string.IsNullOrEmpty(m.Nickname)) w.WriteString(5, m.Nickname);
    }
    /// <summary>
    /// Also used by ReadHeldNameTable for each nested entry. In that case, data is only that
    /// entry's length-delimited payload, so the loop stops at the entry's end rather than reading
    /// on into the table.
    /// </summary>
    public static So.Contracts.HeldNameEntry ReadHeldNameEntry(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_SystemId = 0u;
        var m_People = "";
        var m_Name = "";
        var m_Code = "";
        var m_Nickname = "";
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Varint) { m_SystemId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Len) { m_People = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 3:
                    if (m_wt == WireType.Len) { m_Name = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 4:
                    if (m_wt == WireType.Len) { m_Code = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 5:
                    if (m_wt == WireType.Len) { m_Nickname = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HeldNameEntry { SystemId = m_SystemId, People = m_People, Name = m_Name, Code = m_Code, Nickname = m_Nickname };
    }
    /// <summary>
    /// Each string has its own limit (People 16, Name 64, Code 32, Nickname 48), checked in field
    /// order. A 49-character Nickname with everything else in range returns ("HeldNameEntry",
    /// "Nickname", "max_length").
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HeldNameEntry m)
    {
        if (m.People != null && m.People.Length > 16) return new ContractViolation("HeldNameEntry", "People", "max_length");
        if (m.Name != null && m.Name.Length > 64) return new ContractViolation("HeldNameEntry", "Name", "max_length");
        if (m.Code != null && m.Code.Length > 32) return new ContractViolation("HeldNameEntry", "Code", "max_length");
        if (m.Nickname != null && m.Nickname.Length > 48) return new ContractViolation("HeldNameEntry", "Nickname", "max_length");
        return null;
    }
    /// <summary>
    /// Page and Pages are int32 varints, and Hash is a uint64 varint. A null Entries writes nothing
    /// for field 3. Otherwise each entry becomes its own field-3 record in array order, which lets
    /// the reader rebuild the array in the same order.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HeldNameTable m)
    {
        if (m.Page != 0) w.WriteInt32(1, m.Page);
        if (m.Pages != 0) w.WriteInt32(2, m.Pages);
        // The lambda's parameter types select the Write(ProtoWriter, HeldNameEntry) overload, so
        // each entry is serialized by the method above.
        if (m.Entries != null) foreach (var __e in m.Entries) w.WriteMessage(3, __e, (s, x) => Write(s, x));
        if (m.Hash != 0) w.WriteUInt64(4, m.Hash);
    }
    /// <summary>
    /// Rebuilds a table by parsing each field-3 record separately and appending it, preserving
    /// order. A table with Page 2, Pages 5 and three entries reads back with Entries.Length 3. The
    /// entry count is not limited here; the 400 limit is checked only by Validate.
    /// </summary>
    public static So.Contracts.HeldNameTable ReadHeldNameTable(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_Page = 0;
        var m_Pages = 0;
        var m_Entries = new System.Collections.Generic.List<So.Contracts.HeldNameEntry>();
        var m_Hash = 0UL;
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Varint) { m_Page = r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Varint) { m_Pages = r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 3:
                    // ReadBytesSpan returns only the length-prefixed payload, so the nested parse
                    // cannot consume bytes that belong to later table fields.
                    if (m_wt == WireType.Len) { m_Entries.Add(ReadHeldNameEntry(r.ReadBytesSpan())); break; }
                    r.Skip(m_wt); break;
                case 4:
                    if (m_wt == WireType.Varint) { m_Hash = r.ReadUInt64(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HeldNameTable { Page = m_Page, Pages = m_Pages, Entries = m_Entries.ToArray(), Hash = m_Hash };
    }
    /// <summary>
    /// The count is checked first, so 401 entries fail as ("HeldNameTable", "Entries",
    /// "max_length") before any entry is looked at. Otherwise entries are validated in order, and
    /// the first failing entry's violation is returned unchanged, naming HeldNameEntry rather than
    /// the table.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HeldNameTable m)
    {
        if (m.Entries != null && m.Entries.Length > 400) return new ContractViolation("HeldNameTable", "Entries", "max_length");
        if (m.Entries != null) foreach (var e in m.Entries) { var v = Validate(e); if (v is not null) return v; }
        return null;
    }
    /// <summary>
    /// A Guid is omitted when it equals Guid.Empty, which is also the reader's default(Guid), so
    /// both sides agree on the unset value. WriteGuid's output is read back as a length-delimited
    /// field by ReadHello.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.Hello m)
    {
        if (m.ProtocolVersion != 0) w.WriteUInt32(1, m.ProtocolVersion);
        if (!string.IsNullOrEmpty(m.ClientBuild)) w.WriteString(2, m.ClientBuild);
        if (m.InstallId != Guid.Empty) w.WriteGuid(3, m.InstallId);
        if (!string.IsNullOrEmpty(m.Origin)) w.WriteString(4, m.Origin);
        if (!string.IsNullOrEmpty(m.SimBuild)) w.WriteString(5, m.SimBuild);
        if (!string.IsNullOrEmpty(m.ContentHash)) w.WriteString(6, m.ContentHash);
        if (m.CatalogSerial != 0) w.WriteInt64(7, m.CatalogSerial);
        if (!string.IsNullOrEmpty(m.WorldHash)) w.WriteString(8, m.WorldHash);
        if (m.RealmStart != Guid.Empty) w.WriteGuid(9, m.RealmStart);
    }
    /// <summary>
    /// Field 7 is an int64 varint, and fields 3 and 9 hold Guids, accepted only with the Len wire
    /// type. Any field missing from the data is left at "", 0 or default(Guid), matching what
    /// Write(Hello) omits.
    /// </summary>
    public static So.Contracts.Hello ReadHello(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_ProtocolVersion = 0u;
        var m_ClientBuild = "";
        var m_InstallId = default(Guid);
        var m_Origin = "";
        var m_SimBuild = "";
        var m_ContentHash = "";
        var m_CatalogSerial = 0L;
        var m_WorldHash = "";
        var m_RealmStart = default(Guid);
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Varint) { m_ProtocolVersion = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Len) { m_ClientBuild = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 3:
                    // A Guid sent with any wire type other than Len is skipped, and InstallId
                    // stays default(Guid).
                    if (m_wt == WireType.Len) { m_InstallId = r.ReadGuid(); break; }
                    r.Skip(m_wt); break;
                case 4:
                    if (m_wt == WireType.Len) { m_Origin = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 5:
                    if (m_wt == WireType.Len) { m_SimBuild = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 6:
                    if (m_wt == WireType.Len) { m_ContentHash = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 7:
                    if (m_wt == WireType.Varint) { m_CatalogSerial = r.ReadInt64(); break; }
                    r.Skip(m_wt); break;
                case 8:
                    if (m_wt == WireType.Len) { m_WorldHash = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 9:
                    if (m_wt == WireType.Len) { m_RealmStart = r.ReadGuid(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.Hello { ProtocolVersion = m_ProtocolVersion, ClientBuild = m_ClientBuild, InstallId = m_InstallId, Origin = m_Origin, SimBuild = m_SimBuild, ContentHash = m_ContentHash, CatalogSerial = m_CatalogSerial, WorldHash = m_WorldHash, RealmStart = m_RealmStart };
    }
    /// <summary>
    /// Only the five strings are limited (ClientBuild 64, Origin 16, SimBuild 32, ContentHash 64,
    /// WorldHash 32), checked in that order. ProtocolVersion, CatalogSerial and the Guids accept
    /// any value.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.Hello m)
    {
        if (m.ClientBuild != null && m.ClientBuild.Length > 64) return new ContractViolation("Hello", "ClientBuild", "max_length");
        if (m.Origin != null && m.Origin.Length > 16) return new ContractViolation("Hello", "Origin", "max_length");
        if (m.SimBuild != null && m.SimBuild.Length > 32) return new ContractViolation("Hello", "SimBuild", "max_length");
        if (m.ContentHash != null && m.ContentHash.Length > 64) return new ContractViolation("Hello", "ContentHash", "max_length");
        if (m.WorldHash != null && m.WorldHash.Length > 32) return new ContractViolation("Hello", "WorldHash", "max_length");
        return null;
    }
    /// <summary>
    /// Enum fields are compared against the enum's zero value and written as int32 varints through
    /// a cast. An enum set to zero is omitted and reads back as zero. X and Y are doubles, so, as
    /// in HeistTaskInfo, -0.0 is omitted and read back as +0.0.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HiddenSiteInfo m)
    {
        if (m.SiteId != 0) w.WriteUInt32(1, m.SiteId);
        if (m.SystemId != 0) w.WriteUInt32(2, m.SystemId);
        if (m.BodyId != 0) w.WriteUInt32(3, m.BodyId);
        if (m.Kind != (HiddenKindCode)0) w.WriteInt32(4, (int)m.Kind);
        if (m.X != 0) w.WriteDouble(5, m.X);
        if (m.Y != 0) w.WriteDouble(6, m.Y);
        if (m.Concealment != 0) w.WriteInt32(7, m.Concealment);
        if (m.HistorySiteId != 0) w.WriteUInt32(8, m.HistorySiteId);
        if (m.Remote) w.WriteBool(9, m.Remote);
        if (m.Size != (ShelterSizeCode)0) w.WriteInt32(10, (int)m.Size);
        if (m.YouHold) w.WriteBool(11, m.YouHold);
        if (m.Learned != (SiteLearnedCode)0) w.WriteInt32(12, (int)m.Learned);
        if (m.Camp != (CampStateCode)0) w.WriteInt32(13, (int)m.Camp);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(14, m.Name);
        if (m.Opened) w.WriteBool(15, m.Opened);
    }
    /// <summary>
    /// Enum fields are read as int32 and cast directly, with no range check. A number with no named
    /// member, say 7, comes through as (HiddenKindCode)7. Fields 5 and 6 need the Fixed64 wire
    /// type, and the rest follow Write(HiddenSiteInfo).
    /// </summary>
    public static So.Contracts.HiddenSiteInfo ReadHiddenSiteInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_SiteId = 0u;
        var m_SystemId = 0u;
        var m_BodyId = 0u;
        var m_Kind = (HiddenKindCode)0;
        var m_X = 0.0;
        var m_Y = 0.0;
        var m_Concealment = 0;
        var m_HistorySiteId = 0u;
        var m_Remote = false;
        var m_Size = (ShelterSizeCode)0;
        var m_YouHold = false;
        var m_Learned = (SiteLearnedCode)0;
        var m_Camp = (CampStateCode)0;
        var m_Name = "";
        var m_Opened = false;
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Varint) { m_SiteId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Varint) { m_SystemId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 3:
                    if (m_wt == WireType.Varint) { m_BodyId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 4:
                    // The cast accepts any int32, including negative values, so callers get
                    // whatever number was sent.
                    if (m_wt == WireType.Varint) { m_Kind = (HiddenKindCode)r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 5:
                    if (m_wt == WireType.Fixed64) { m_X = r.ReadDouble(); break; }
                    r.Skip(m_wt); break;
                case 6:
                    if (m_wt == WireType.Fixed64) { m_Y = r.ReadDouble(); break; }
                    r.Skip(m_wt); break;
                case 7:
                    if (m_wt == WireType.Varint) { m_Concealment = r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 8:
                    if (m_wt == WireType.Varint) { m_HistorySiteId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 9:
                    if (m_wt == WireType.Varint) { m_Remote = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                case 10:
                    if (m_wt == WireType.Varint) { m_Size = (ShelterSizeCode)r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 11:
                    if (m_wt == WireType.Varint) { m_YouHold = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                case 12:
                    if (m_wt == WireType.Varint) { m_Learned = (SiteLearnedCode)r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 13:
                    if (m_wt == WireType.Varint) { m_Camp = (CampStateCode)r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 14:
                    if (m_wt == WireType.Len) { m_Name = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 15:
                    if (m_wt == WireType.Varint) { m_Opened = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HiddenSiteInfo { SiteId = m_SiteId, SystemId = m_SystemId, BodyId = m_BodyId, Kind = m_Kind, X = m_X, Y = m_Y, Concealment = m_Concealment, HistorySiteId = m_HistorySiteId, Remote = m_Remote, Size = m_Size, YouHold = m_YouHold, Learned = m_Learned, Camp = m_Camp, Name = m_Name, Opened = m_Opened };
    }
    /// <summary>
    /// Only Name is limited (32 characters). The numeric, enum and bool fields accept any value.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HiddenSiteInfo m)
    {
        if (m.Name != null && m.Name.Length > 32) return new ContractViolation("HiddenSiteInfo", "Name", "max_length");
        return null;
    }
    /// <summary>
    /// Each site is written as its own field-1 record through Write(ProtoWriter, HiddenSiteInfo). A
    /// null Sites writes nothing, and an empty array also writes nothing for field 1.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HiddenSiteList m)
    {
        if (m.Sites != null) foreach (var __e in m.Sites) w.WriteMessage(1, __e, (s, x) => Write(s, x));
        if (m.Fresh) w.WriteBool(2, m.Fresh);
    }
    /// <summary>
    /// Sites are parsed one field-1 record at a time and kept in arrival order. When no site
    /// arrives, Sites is an empty array, not null.
    /// </summary>
    public static So.Contracts.HiddenSiteList ReadHiddenSiteList(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_Sites = new System.Collections.Generic.List<So.Contracts.HiddenSiteInfo>();
        var m_Fresh = false;
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Len) { m_Sites.Add(ReadHiddenSiteInfo(r.ReadBytesSpan())); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Varint) { m_Fresh = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HiddenSiteList { Sites = m_Sites.ToArray(), Fresh = m_Fresh };
    }
    /// <summary>
    /// More than 1024 sites fails as a list violation before any site is checked. Otherwise the
    /// first site whose Name exceeds 32 characters is reported, under the name HiddenSiteInfo.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HiddenSiteList m)
    {
        if (m.Sites != null && m.Sites.Length > 1024) return new ContractViolation("HiddenSiteList", "Sites", "max_length");
        if (m.Sites != null) foreach (var e in m.Sites) { var v = Validate(e); if (v is not null) return v; }
        return null;
    }
    /// <summary>
    /// CommandId is written only when it is not Guid.Empty. OfferId is written only when it is
    /// non-empty.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HireMercenary m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.OfferId)) w.WriteString(2, m.OfferId);
    }
    public static So.Contracts.HireMercenary ReadHireMercenary(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_CommandId = default(Guid);
        var m_OfferId = "";
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Len) { m_CommandId = r.ReadGuid(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Len) { m_OfferId = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HireMercenary { CommandId = m_CommandId, OfferId = m_OfferId };
    }
    /// <summary>
    /// OfferId is limited to 64 characters, and CommandId is not checked.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HireMercenary m)
    {
        if (m.OfferId != null && m.OfferId.Length > 64) return new ContractViolation("HireMercenary", "OfferId", "max_length");
        return null;
    }
    /// <summary>
    /// Sites use Write(ProtoWriter, HistorySiteInfo), one field-1 record each. Found is an int32
    /// varint, so it is written whenever it is nonzero, including negative values.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HistoryNotes m)
    {
        if (m.Sites != null) foreach (var __e in m.Sites) w.WriteMessage(1, __e, (s, x) => Write(s, x));
        if (m.Scanned) w.WriteBool(2, m.Scanned);
        if (m.SystemId != 0) w.WriteUInt32(3, m.SystemId);
        if (m.Found != 0) w.WriteInt32(4, m.Found);
    }
    /// <summary>
    /// Each field-1 record is handed to ReadHistorySiteInfo, and the results are appended in order.
    /// The scalar fields keep their last value if repeated.
    /// </summary>
    public static So.Contracts.HistoryNotes ReadHistoryNotes(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_Sites = new System.Collections.Generic.List<So.Contracts.HistorySiteInfo>();
        var m_Scanned = false;
        var m_SystemId = 0u;
        var m_Found = 0;
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Len) { m_Sites.Add(ReadHistorySiteInfo(r.ReadBytesSpan())); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Varint) { m_Scanned = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                case 3:
                    if (m_wt == WireType.Varint) { m_SystemId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 4:
                    if (m_wt == WireType.Varint) { m_Found = r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HistoryNotes { Sites = m_Sites.ToArray(), Scanned = m_Scanned, SystemId = m_SystemId, Found = m_Found };
    }
    /// <summary>
    /// Up to 1024 sites are allowed. Above that, the list violation is returned at once; otherwise
    /// each site goes through the HistorySiteInfo overload of Validate, and the first failure is
    /// returned.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HistoryNotes m)
    {
        if (m.Sites != null && m.Sites.Length > 1024) return new ContractViolation("HistoryNotes", "Sites", "max_length");
        if (m.Sites != null) foreach (var e in m.Sites) { var v = Validate(e); if (v is not null) return v; }
        return null;
    }
    /// <summary>
    /// Only CommandId exists, so a command with Guid.Empty serializes to zero bytes and reads back
    /// as Guid.Empty.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HistoryScan m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
    }
    /// <summary>
    /// Any field other than 1, or field 1 with a non-Len wire type, is skipped, so unrelated data
    /// still yields a HistoryScan.
    /// </summary>
    public static So.Contracts.HistoryScan ReadHistoryScan(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_CommandId = default(Guid);
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Len) { m_CommandId = r.ReadGuid(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        return new So.Contracts.HistoryScan { CommandId = m_CommandId };
    }
    /// <summary>
    /// HistoryScan has no constrained fields, so any value passes.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HistoryScan m)
    {
        return null;
    }
    /// <summary>
    /// Native is written as a nested field-9 record only when it is not null. Its lambda resolves
    /// to the Write overload for AlienText. Kind follows the enum rule: zero is omitted. Label,
    /// Snippet and Model are omitted when null or empty.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.HistorySiteInfo m)
    {
        if (m.SiteId != 0) w.WriteUInt32(1, m.SiteId);
        if (m.SystemId != 0) w.WriteUInt32(2, m.SystemId);
        if (m.Kind != (HistorySiteKindCode)0) w.WriteInt32(3, (int)m.Kind);
        if (m.X != 0) w.WriteDouble(4, m.X);
        if (m.Y != 0) w.WriteDouble(5, m.Y);
        if (m.BodyId != 0) w.WriteUInt32(6, m.BodyId);
        if (!string.IsNullOrEmpty(m.Label)) w.WriteString(7, m.Label);
        if (!string.IsNullOrEmpty(m.Snippet)) w.WriteString(8, m.Snippet);
        if (m.Native != null) w.WriteMessage(9, m.Native, (s, x) => Write(s, x));
        if (m.YearsAgo != 0) w.WriteInt32(10, m.YearsAgo);
        if (m.FirstFinder) w.WriteBool(11, m.FirstFinder);
        if (!string.IsNullOrEmpty(m.Model)) w.WriteString(12, m.Model);
        if (m.Inscribed) w.WriteBool(13, m.Inscribed);
    }
    /// <summary>
    /// Native starts as null and stays null unless a field 9 with the Len wire type arrives. In
    /// that case its payload is parsed by ReadAlienText. If field 9 appears twice, the second parse
    /// replaces the first and nothing is merged.
    /// </summary>
    public static So.Contracts.HistorySiteInfo ReadHistorySiteInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var m_SiteId = 0u;
        var m_SystemId = 0u;
        var m_Kind = (HistorySiteKindCode)0;
        var m_X = 0.0;
        var m_Y = 0.0;
        var m_BodyId = 0u;
        var m_Label = "";
        var m_Snippet = "";
        var m_Native = null as So.Contracts.AlienText;
        var m_YearsAgo = 0;
        var m_FirstFinder = false;
        var m_Model = "";
        var m_Inscribed = false;
        while (r.TryReadTag(out int m_f, out var m_wt))
        {
            switch (m_f)
            {
                case 1:
                    if (m_wt == WireType.Varint) { m_SiteId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 2:
                    if (m_wt == WireType.Varint) { m_SystemId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 3:
                    if (m_wt == WireType.Varint) { m_Kind = (HistorySiteKindCode)r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 4:
                    if (m_wt == WireType.Fixed64) { m_X = r.ReadDouble(); break; }
                    r.Skip(m_wt); break;
                case 5:
                    if (m_wt == WireType.Fixed64) { m_Y = r.ReadDouble(); break; }
                    r.Skip(m_wt); break;
                case 6:
                    if (m_wt == WireType.Varint) { m_BodyId = r.ReadUInt32(); break; }
                    r.Skip(m_wt); break;
                case 7:
                    if (m_wt == WireType.Len) { m_Label = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 8:
                    if (m_wt == WireType.Len) { m_Snippet = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 9:
                    // ReadBytesSpan limits the nested parse to field 9's own payload, so fields
                    // 10–13 that follow are still read by this loop.
                    if (m_wt == WireType.Len) { m_Native = ReadAlienText(r.ReadBytesSpan()); break; }
                    r.Skip(m_wt); break;
                case 10:
                    if (m_wt == WireType.Varint) { m_YearsAgo = r.ReadInt32(); break; }
                    r.Skip(m_wt); break;
                case 11:
                    if (m_wt == WireType.Varint) { m_FirstFinder = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                case 12:
                    if (m_wt == WireType.Len) { m_Model = r.ReadString(); break; }
                    r.Skip(m_wt); break;
                case 13:
                    if (m_wt == WireType.Varint) { m_Inscribed = r.ReadBool(); break; }
                    r.Skip(m_wt); break;
                default: r.Skip(m_wt); break;
            }
        }
        // Native is passed through as parsed, so it may be null, whereas every string field is at
        // least "".
        return new So.Contracts.HistorySiteInfo { SiteId = m_SiteId, SystemId = m_SystemId, Kind = m_Kind, X = m_X, Y = m_Y, BodyId = m_BodyId, Label = m_Label, Snippet = m_Snippet, Native = m_Native, YearsAgo = m_YearsAgo, FirstFinder = m_FirstFinder, Model = m_Model, Inscribed = m_Inscribed };
    }
}
