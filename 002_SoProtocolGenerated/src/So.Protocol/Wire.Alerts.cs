/*
 * Serializes, parses and checks admin, alert, alien-transmission and alliance messages in a
 * protocol-buffer style wire format, as one slice of the partial static class Wire. Most message
 * types get three static methods. Write emits only fields that differ from their defaults. Read
 * walks tags from a byte span and rebuilds the object. Validate returns the first length-limit
 * breach as a ContractViolation, or null if none. Read never calls Validate, so callers that need
 * the limits must run Validate themselves on decoded data. Nested messages (AlienTransmission
 * holds AlienText, which holds AlienRun) reuse the same methods recursively for writing, reading
 * and validation.
 */
#nullable enable
using System;
using System.Buffers;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    // ------------------------------------------------------------
    // AdminSanctionEntry
    // ------------------------------------------------------------
    public static ContractViolation? Validate(AdminSanctionEntry m)
    {
        {
            // Reason is checked before IssuedBy, so when both are too long the returned violation
            // names Reason only; the inner braces just scope each reused local s.
            var s = m.Reason;
            // A null Reason passes; the limit counts UTF-16 chars, so 200 chars passes and 201
            // fails with rule max_length.
            if (s != null && s.Length > 200) return new ContractViolation("AdminSanctionEntry", "Reason", "max_length");
        }
        {
            var s = m.IssuedBy;
            if (s != null && s.Length > 64) return new ContractViolation("AdminSanctionEntry", "IssuedBy", "max_length");
        }
        // Null signals that no limit was broken.
        return null;
    }

    // ------------------------------------------------------------
    // AdminSessionEntry
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AdminSessionEntry m)
    {
        // Each field is written only when it differs from its default (zero or empty), so an
        // all-default entry writes no fields; the reader restores those defaults when a field is
        // absent. Field numbers 1 to 4 must match the cases in ReadAdminSessionEntry.
        if (m.StartedMs != 0) w.WriteInt64(1, m.StartedMs);
        if (m.EndedMs != 0) w.WriteInt64(2, m.EndedMs);
        // A null and an empty Address are both omitted, so after a round trip either comes back as
        // an empty string, never null.
        if (!string.IsNullOrEmpty(m.Address)) w.WriteString(3, m.Address);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(4, m.Name);
    }

    /// <summary>
    /// Parses one AdminSessionEntry from the whole span; the span must hold only this message's
    /// fields, since reading runs until TryReadTag reports no more tags.
    /// </summary>
    public static AdminSessionEntry ReadAdminSessionEntry(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Locals start at the same defaults that Write omits, so missing fields decode to 0 or an
        // empty string rather than null.
        long startedMs = 0;
        long endedMs = 0;
        string address = "";
        string name = "";
        // If a field number appears more than once, the later value overwrites the earlier one,
        // since each case simply assigns.
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // The wire-type guard means a field with the expected number but a different wire
                // type falls through to the default branch and is skipped instead of misread.
                case 1 when wt == WireType.Varint: startedMs = r.ReadInt64(); break;
                case 2 when wt == WireType.Varint: endedMs = r.ReadInt64(); break;
                case 3 when wt == WireType.Len: address = r.ReadString(); break;
                case 4 when wt == WireType.Len: name = r.ReadString(); break;
                // Unknown field numbers are skipped by wire type, so data carrying extra fields
                // still parses.
                default: r.Skip(wt); break;
            }
        }
        // The result is constructed once, after the tag loop ends.
        return new AdminSessionEntry
        {
            StartedMs = startedMs,
            EndedMs = endedMs,
            Address = address,
            Name = name,
        };
    }

    /// <summary>
    /// Address allows 64 chars and Name 32; Address is checked first, so only its violation is
    /// reported when both are too long.
    /// </summary>
    public static ContractViolation? Validate(AdminSessionEntry m)
    {
        {
            var s = m.Address;
            if (s != null && s.Length > 64) return new ContractViolation("AdminSessionEntry", "Address", "max_length");
        }
        {
            var s = m.Name;
            if (s != null && s.Length > 32) return new ContractViolation("AdminSessionEntry", "Name", "max_length");
        }
        return null;
    }

    // ------------------------------------------------------------
    // AdminStatus
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AdminStatus m)
    {
        // Role is omitted when it is AdminRole.None, which is also the reader's starting value, so
        // None and a missing field decode the same.
        if (m.Role != AdminRole.None) w.WriteInt32(1, (int)m.Role);
        // Bools are written only when true, so false never reaches the wire and decodes from the
        // reader's false default.
        if (m.Elevated) w.WriteBool(2, m.Elevated);
        if (m.ElevatedUntilMs != 0) w.WriteInt64(3, m.ElevatedUntilMs);
        if (m.Allowed != 0) w.WriteUInt32(4, m.Allowed);
        if (m.TwoFactorEnrolled) w.WriteBool(5, m.TwoFactorEnrolled);
        if (m.Invisible) w.WriteBool(6, m.Invisible);
        if (m.Invulnerable) w.WriteBool(7, m.Invulnerable);
        // Each More value is written as its own field-8 entry rather than one packed block; a null
        // More writes nothing.
        if (m.More is not null) foreach (var v in m.More) w.WriteUInt32(8, v);
        if (!string.IsNullOrEmpty(m.TestHull)) w.WriteString(9, m.TestHull);
    }

    /// <summary>
    /// Decodes AdminStatus; repeated field 8 is collected into a list and turned into an array at
    /// the end.
    /// </summary>
    public static AdminStatus ReadAdminStatus(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        AdminRole role = AdminRole.None;
        bool elevated = false;
        long elevatedUntilMs = 0;
        uint allowed = 0;
        bool twoFactorEnrolled = false;
        bool invisible = false;
        bool invulnerable = false;
        // A fresh list means More decodes as an empty array, not null, when field 8 is absent.
        var more = new List<uint>();
        string testHull = "";
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // The integer is cast to AdminRole without a range check, so an unlisted number
                // becomes an unnamed enum value.
                case 1 when wt == WireType.Varint: role = (AdminRole)r.ReadInt32(); break;
                case 2 when wt == WireType.Varint: elevated = r.ReadBool(); break;
                case 3 when wt == WireType.Varint: elevatedUntilMs = r.ReadInt64(); break;
                case 4 when wt == WireType.Varint: allowed = r.ReadUInt32(); break;
                case 5 when wt == WireType.Varint: twoFactorEnrolled = r.ReadBool(); break;
                case 6 when wt == WireType.Varint: invisible = r.ReadBool(); break;
                case 7 when wt == WireType.Varint: invulnerable = r.ReadBool(); break;
                // Every field-8 entry appends in wire order, so values written by Write come back
                // in the same order. Only Varint entries are accepted here; a field 8 sent with
                // the Len wire type is skipped.
                case 8 when wt == WireType.Varint: more.Add(r.ReadUInt32()); break;
                case 9 when wt == WireType.Len: testHull = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AdminStatus
        {
            Role = role,
            Elevated = elevated,
            ElevatedUntilMs = elevatedUntilMs,
            Allowed = allowed,
            TwoFactorEnrolled = twoFactorEnrolled,
            Invisible = invisible,
            Invulnerable = invulnerable,
            More = more.ToArray(),
            TestHull = testHull,
        };
    }

    public static ContractViolation? Validate(AdminStatus m)
    {
        // More is limited to 64 entries and is checked before TestHull; a null More passes because
        // the pattern needs a non-null array.
        if (m.More is { Length: > 64 }) return new ContractViolation("AdminStatus", "More", "max_length");
        {
            var s = m.TestHull;
            // TestHull over 64 chars fails; null passes.
            if (s != null && s.Length > 64) return new ContractViolation("AdminStatus", "TestHull", "max_length");
        }
        return null;
    }

    // ------------------------------------------------------------
    // AdminTextResult
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AdminTextResult m)
    {
        // CommandId is omitted when it equals Guid.Empty, and the reader starts from
        // default(Guid), which equals Guid.Empty, so an empty id round-trips.
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.Ok) w.WriteBool(2, m.Ok);
        if (!string.IsNullOrEmpty(m.Text)) w.WriteString(3, m.Text);
    }

    public static AdminTextResult ReadAdminTextResult(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        bool ok = false;
        string text = "";
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                // Guids are accepted only with the Len wire type; a field 1 arriving as Varint is
                // skipped and CommandId stays default.
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: ok = r.ReadBool(); break;
                case 3 when wt == WireType.Len: text = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AdminTextResult
        {
            CommandId = commandId,
            Ok = ok,
            Text = text,
        };
    }

    public static ContractViolation? Validate(AdminTextResult m)
    {
        {
            var s = m.Text;
            // Text may be up to 8000 chars, the largest string limit in this file.
            if (s != null && s.Length > 8000) return new ContractViolation("AdminTextResult", "Text", "max_length");
        }
        return null;
    }

    // ------------------------------------------------------------
    // AlertCommand
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AlertCommand m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        // Code is compared with default, the zero value of AlertCommandCode, so code 0 is never
        // sent and also decodes as default when absent.
        if (m.Code != default) w.WriteInt32(2, (int)m.Code);
        // Revision is a signed 64-bit value written only when nonzero.
        if (m.Revision != 0) w.WriteInt64(3, m.Revision);
    }

    public static AlertCommand ReadAlertCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        AlertCommandCode code = default;
        long revision = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                // Code is cast from the read int without checking that it names a defined
                // AlertCommandCode.
                case 2 when wt == WireType.Varint: code = (AlertCommandCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: revision = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AlertCommand
        {
            CommandId = commandId,
            Code = code,
            Revision = revision,
        };
    }

    /// <summary>
    /// No field of AlertCommand has a limit, so this returns null for every input; callers can
    /// still validate every message type the same way.
    /// </summary>
    public static ContractViolation? Validate(AlertCommand m)
    {
        return null;
    }

    // ------------------------------------------------------------
    // AlertQuery
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AlertQuery m)
    {
        // Only true is written; with Fresh false nothing is written, and ReadAlertQuery of an
        // empty span yields Fresh false.
        if (m.Fresh) w.WriteBool(1, m.Fresh);
    }

    public static AlertQuery ReadAlertQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        bool fresh = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: fresh = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AlertQuery
        {
            Fresh = fresh,
        };
    }

    /// <summary>
    /// Always null: AlertQuery has only a bool field, which needs no limit.
    /// </summary>
    public static ContractViolation? Validate(AlertQuery m)
    {
        return null;
    }

    // ------------------------------------------------------------
    // AlertSettings
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AlertSettings m)
    {
        // Ten optional fields, numbers 1 to 10, each skipped at its default; strings are omitted
        // when null or empty.
        if (!string.IsNullOrEmpty(m.PageUrl)) w.WriteString(1, m.PageUrl);
        if (m.PushAvailable) w.WriteBool(2, m.PushAvailable);
        if (m.PushDevices != 0) w.WriteInt32(3, m.PushDevices);
        if (m.EmailAvailable) w.WriteBool(4, m.EmailAvailable);
        if (m.EmailEnabled) w.WriteBool(5, m.EmailEnabled);
        if (m.EmailRevision != 0) w.WriteInt64(6, m.EmailRevision);
        if (!string.IsNullOrEmpty(m.Note)) w.WriteString(7, m.Note);
        if (m.QrSize != 0) w.WriteInt32(8, m.QrSize);
        if (!string.IsNullOrEmpty(m.QrModules)) w.WriteString(9, m.QrModules);
        if (m.EmailPerDay != 0) w.WriteInt32(10, m.EmailPerDay);
    }

    /// <summary>
    /// Decodes AlertSettings; fields may arrive in any order, since each tag is dispatched by
    /// number in the switch.
    /// </summary>
    public static AlertSettings ReadAlertSettings(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string pageUrl = "";
        bool pushAvailable = false;
        int pushDevices = 0;
        bool emailAvailable = false;
        bool emailEnabled = false;
        long emailRevision = 0;
        string note = "";
        int qrSize = 0;
        string qrModules = "";
        int emailPerDay = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: pageUrl = r.ReadString(); break;
                case 2 when wt == WireType.Varint: pushAvailable = r.ReadBool(); break;
                case 3 when wt == WireType.Varint: pushDevices = r.ReadInt32(); break;
                case 4 when wt == WireType.Varint: emailAvailable = r.ReadBool(); break;
                case 5 when wt == WireType.Varint: emailEnabled = r.ReadBool(); break;
                case 6 when wt == WireType.Varint: emailRevision = r.ReadInt64(); break;
                case 7 when wt == WireType.Len: note = r.ReadString(); break;
                // QrSize is read as an int32 with no range check here, and Validate does not bound
                // it either.
                case 8 when wt == WireType.Varint: qrSize = r.ReadInt32(); break;
                case 9 when wt == WireType.Len: qrModules = r.ReadString(); break;
                case 10 when wt == WireType.Varint: emailPerDay = r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AlertSettings
        {
            PageUrl = pageUrl,
            PushAvailable = pushAvailable,
            PushDevices = pushDevices,
            EmailAvailable = emailAvailable,
            EmailEnabled = emailEnabled,
            EmailRevision = emailRevision,
            Note = note,
            QrSize = qrSize,
            QrModules = qrModules,
            EmailPerDay = emailPerDay,
        };
    }

    /// <summary>
    /// PageUrl (128), Note (160) and QrModules (1024) are checked in that order, and the first one
    /// over its limit is returned; the integer fields are not bounded.
    /// </summary>
    public static ContractViolation? Validate(AlertSettings m)
    {
        {
            var s = m.PageUrl;
            if (s != null && s.Length > 128) return new ContractViolation("AlertSettings", "PageUrl", "max_length");
        }
        {
            var s = m.Note;
            if (s != null && s.Length > 160) return new ContractViolation("AlertSettings", "Note", "max_length");
        }
        {
            var s = m.QrModules;
            // QrModules at 1024 chars passes and at 1025 fails.
            if (s != null && s.Length > 1024) return new ContractViolation("AlertSettings", "QrModules", "max_length");
        }
        return null;
    }

    // ------------------------------------------------------------
    // AlienRun
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AlienRun m)
    {
        // Kind is omitted at its enum default. Glyphs is written only when it has at least one
        // byte, so a null and an empty array both decode back as an empty array.
        if (m.Kind != default) w.WriteInt32(1, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Text)) w.WriteString(2, m.Text);
        if (m.Glyphs is { Length: > 0 }) w.WriteBytes(3, m.Glyphs);
        if (m.Fresh) w.WriteBool(4, m.Fresh);
    }

    /// <summary>
    /// Decodes one AlienRun; ReadAlienText calls it for each nested run with a span covering just
    /// that run.
    /// </summary>
    public static AlienRun ReadAlienRun(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        AlienRunKind kind = default;
        string text = "";
        // Array.Empty keeps Glyphs non-null when field 3 is absent.
        byte[] glyphs = Array.Empty<byte>();
        bool fresh = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: kind = (AlienRunKind)r.ReadInt32(); break;
                case 2 when wt == WireType.Len: text = r.ReadString(); break;
                // Glyphs is accepted only as Len; a later field 3 replaces an earlier one rather
                // than appending to it.
                case 3 when wt == WireType.Len: glyphs = r.ReadBytes(); break;
                case 4 when wt == WireType.Varint: fresh = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AlienRun
        {
            Kind = kind,
            Text = text,
            Glyphs = glyphs,
            Fresh = fresh,
        };
    }

    public static ContractViolation? Validate(AlienRun m)
    {
        {
            var s = m.Text;
            // Text is capped at 64 chars, while Glyphs is capped separately at 32 bytes; the two
            // limits are independent.
            if (s != null && s.Length > 64) return new ContractViolation("AlienRun", "Text", "max_length");
        }
        // Glyphs with 33 bytes fails and 32 passes; null passes because the pattern needs a
        // non-null array.
        if (m.Glyphs is { Length: > 32 }) return new ContractViolation("AlienRun", "Glyphs", "max_length");
        return null;
    }

    // ------------------------------------------------------------
    // AlienText
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AlienText m)
    {
        // Language is written only when nonzero.
        if (m.Language != 0) w.WriteUInt32(1, m.Language);
        // Each run becomes its own field-2 entry holding a nested message written by the AlienRun
        // Write overload; the static lambda captures nothing and forwards to that overload. A null
        // Runs writes no entries.
        if (m.Runs is not null) foreach (var v in m.Runs) w.WriteMessage(2, v, static (s, x) => Write(s, x));
    }

    /// <summary>
    /// Decodes AlienText, collecting every field-2 entry as a run in wire order.
    /// </summary>
    public static AlienText ReadAlienText(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint language = 0;
        var runs = new List<AlienRun>();
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: language = r.ReadUInt32(); break;
                // ReadBytesSpan yields the bytes of one nested run, which ReadAlienRun parses as a
                // complete message, so run fields do not mix with the outer loop's fields.
                case 2 when wt == WireType.Len: runs.Add(ReadAlienRun(r.ReadBytesSpan())); break;
                default: r.Skip(wt); break;
            }
        }
        return new AlienText
        {
            Language = language,
            Runs = runs.ToArray(),
        };
    }

    public static ContractViolation? Validate(AlienText m)
    {
        // The run count limit of 96 is checked before any run is validated, so an over-long list
        // reports Runs even if runs inside are also bad.
        if (m.Runs is { Length: > 96 }) return new ContractViolation("AlienText", "Runs", "max_length");
        // Runs are validated in order, and the first failing run's violation is returned as is, so
        // it names AlienRun and the inner field, not AlienText.
        if (m.Runs is not null) foreach (var v in m.Runs) { var e = Validate(v); if (e is not null) return e; }
        return null;
    }

    // ------------------------------------------------------------
    // AlienTransmission
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AlienTransmission m)
    {
        // Text is sent as a nested message only when non-null; the reader leaves Text null when
        // field 4 is absent, so null round-trips.
        if (m.TransmissionId != 0) w.WriteUInt32(1, m.TransmissionId);
        if (m.SystemId != 0) w.WriteUInt32(2, m.SystemId);
        if (m.Intent != AlienIntent.None) w.WriteInt32(3, (int)m.Intent);
        if (m.Text is not null) w.WriteMessage(4, m.Text, static (s, x) => Write(s, x));
        if (m.ServerTimeMs != 0) w.WriteInt64(5, m.ServerTimeMs);
        if (m.CanReply) w.WriteBool(6, m.CanReply);
        if (m.Replied) w.WriteBool(7, m.Replied);
        if (m.Studied) w.WriteBool(8, m.Studied);
        // Each action is cast to byte and then written as an int32, one field-9 entry per action.
        if (m.Actions is not null) foreach (var v in m.Actions) w.WriteInt32(9, (byte)v);
        if (m.PassagePrice != 0) w.WriteInt64(10, m.PassagePrice);
    }

    /// <summary>
    /// Decodes AlienTransmission, recursing into ReadAlienText for field 4.
    /// </summary>
    public static AlienTransmission ReadAlienTransmission(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint transmissionId = 0;
        uint systemId = 0;
        AlienIntent intent = AlienIntent.None;
        // Text stays null unless field 4 appears, unlike Actions and the other fields, which
        // decode to empty or zero values.
        AlienText? text = null;
        long serverTimeMs = 0;
        bool canReply = false;
        bool replied = false;
        bool studied = false;
        var actions = new List<HailActionCode>();
        long passagePrice = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Varint: transmissionId = r.ReadUInt32(); break;
                case 2 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                case 3 when wt == WireType.Varint: intent = (AlienIntent)r.ReadInt32(); break;
                // If field 4 repeats, the later nested text replaces the earlier one rather than
                // merging with it.
                case 4 when wt == WireType.Len: text = ReadAlienText(r.ReadBytesSpan()); break;
                case 5 when wt == WireType.Varint: serverTimeMs = r.ReadInt64(); break;
                case 6 when wt == WireType.Varint: canReply = r.ReadBool(); break;
                case 7 when wt == WireType.Varint: replied = r.ReadBool(); break;
                case 8 when wt == WireType.Varint: studied = r.ReadBool(); break;
                // The read int is narrowed to byte before the enum cast, so only its low 8 bits
                // survive: a value of 300 becomes 44.
                case 9 when wt == WireType.Varint: actions.Add((HailActionCode)(byte)r.ReadInt32()); break;
                case 10 when wt == WireType.Varint: passagePrice = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AlienTransmission
        {
            TransmissionId = transmissionId,
            SystemId = systemId,
            Intent = intent,
            Text = text,
            ServerTimeMs = serverTimeMs,
            CanReply = canReply,
            Replied = replied,
            Studied = studied,
            Actions = actions.ToArray(),
            PassagePrice = passagePrice,
        };
    }

    /// <summary>
    /// Checks that Actions has at most 12 entries first, then recurses into Text; the nested result
    /// is returned unchanged, so it may name AlienText or AlienRun.
    /// </summary>
    public static ContractViolation? Validate(AlienTransmission m)
    {
        if (m.Actions is { Length: > 12 }) return new ContractViolation("AlienTransmission", "Actions", "max_length");
        if (m.Text is not null) { var e = Validate(m.Text); if (e is not null) return e; }
        return null;
    }

    // ------------------------------------------------------------
    // AllianceCommand
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AllianceCommand m)
    {
        // CommandId and AllianceId are both Guids written only when not Guid.Empty; Amount and
        // Flag are likewise written only when nonzero or true.
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.Kind != default) w.WriteInt32(2, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
        if (!string.IsNullOrEmpty(m.Tag)) w.WriteString(4, m.Tag);
        if (m.Amount != 0) w.WriteInt64(5, m.Amount);
        if (m.AllianceId != Guid.Empty) w.WriteGuid(6, m.AllianceId);
        if (m.Flag) w.WriteBool(7, m.Flag);
    }

    /// <summary>
    /// Decodes AllianceCommand; both Guid fields require the Len wire type.
    /// </summary>
    public static AllianceCommand ReadAllianceCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid commandId = default;
        AllianceCommandCode kind = default;
        string name = "";
        string tag = "";
        long amount = 0;
        Guid allianceId = default;
        bool flag = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: kind = (AllianceCommandCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: name = r.ReadString(); break;
                case 4 when wt == WireType.Len: tag = r.ReadString(); break;
                // Amount is a signed 64-bit value, so negative amounts are carried as they are;
                // nothing here bounds them.
                case 5 when wt == WireType.Varint: amount = r.ReadInt64(); break;
                case 6 when wt == WireType.Len: allianceId = r.ReadGuid(); break;
                case 7 when wt == WireType.Varint: flag = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AllianceCommand
        {
            CommandId = commandId,
            Kind = kind,
            Name = name,
            Tag = tag,
            Amount = amount,
            AllianceId = allianceId,
            Flag = flag,
        };
    }

    /// <summary>
    /// Name allows up to 32 chars and Tag up to 8, checked in that order; Amount and Kind are not
    /// validated.
    /// </summary>
    public static ContractViolation? Validate(AllianceCommand m)
    {
        {
            var s = m.Name;
            if (s != null && s.Length > 32) return new ContractViolation("AllianceCommand", "Name", "max_length");
        }
        {
            var s = m.Tag;
            if (s != null && s.Length > 8) return new ContractViolation("AllianceCommand", "Tag", "max_length");
        }
        return null;
    }

    // ------------------------------------------------------------
    // AllianceInviteInfo
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AllianceInviteInfo m)
    {
        // All four fields are optional on the wire; an invite with empty strings and Guid.Empty
        // writes no fields.
        if (m.AllianceId != Guid.Empty) w.WriteGuid(1, m.AllianceId);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(2, m.Name);
        if (!string.IsNullOrEmpty(m.Tag)) w.WriteString(3, m.Tag);
        if (!string.IsNullOrEmpty(m.From)) w.WriteString(4, m.From);
    }

    public static AllianceInviteInfo ReadAllianceInviteInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid allianceId = default;
        string name = "";
        string tag = "";
        string from = "";
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: allianceId = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: name = r.ReadString(); break;
                case 3 when wt == WireType.Len: tag = r.ReadString(); break;
                case 4 when wt == WireType.Len: from = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AllianceInviteInfo
        {
            AllianceId = allianceId,
            Name = name,
            Tag = tag,
            From = from,
        };
    }

    /// <summary>
    /// Same Name and Tag limits as AllianceCommand, plus From up to 32 chars; checks run Name, then
    /// Tag, then From.
    /// </summary>
    public static ContractViolation? Validate(AllianceInviteInfo m)
    {
        {
            var s = m.Name;
            if (s != null && s.Length > 32) return new ContractViolation("AllianceInviteInfo", "Name", "max_length");
        }
        {
            var s = m.Tag;
            if (s != null && s.Length > 8) return new ContractViolation("AllianceInviteInfo", "Tag", "max_length");
        }
        {
            var s = m.From;
            if (s != null && s.Length > 32) return new ContractViolation("AllianceInviteInfo", "From", "max_length");
        }
        return null;
    }

    // ------------------------------------------------------------
    // AllianceLogLine
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AllianceLogLine m)
    {
        // AtUnixSeconds is written as a signed 64-bit value only when nonzero, so a time of
        // exactly 0 decodes the same as an absent one.
        if (!string.IsNullOrEmpty(m.By)) w.WriteString(1, m.By);
        if (m.Amount != 0) w.WriteInt64(2, m.Amount);
        if (!string.IsNullOrEmpty(m.To)) w.WriteString(3, m.To);
        if (m.AtUnixSeconds != 0) w.WriteInt64(4, m.AtUnixSeconds);
    }

    public static AllianceLogLine ReadAllianceLogLine(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string by = "";
        long amount = 0;
        string to = "";
        long atUnixSeconds = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: by = r.ReadString(); break;
                case 2 when wt == WireType.Varint: amount = r.ReadInt64(); break;
                case 3 when wt == WireType.Len: to = r.ReadString(); break;
                case 4 when wt == WireType.Varint: atUnixSeconds = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        // By and To decode as empty strings when absent.
        return new AllianceLogLine
        {
            By = by,
            Amount = amount,
            To = to,
            AtUnixSeconds = atUnixSeconds,
        };
    }

    /// <summary>
    /// By and To are each limited to 32 chars; By is checked first.
    /// </summary>
    public static ContractViolation? Validate(AllianceLogLine m)
    {
        {
            var s = m.By;
            if (s != null && s.Length > 32) return new ContractViolation("AllianceLogLine", "By", "max_length");
        }
        {
            var s = m.To;
            if (s != null && s.Length > 32) return new ContractViolation("AllianceLogLine", "To", "max_length");
        }
        return null;
    }

    // ------------------------------------------------------------
    // AllianceMemberInfo
    // ------------------------------------------------------------
    public static void Write(ProtoWriter w, AllianceMemberInfo m)
    {
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(1, m.Name);
        // Role is omitted at the enum default; Online is written only when true.
        if (m.Role != default) w.WriteInt32(2, (int)m.Role);
        if (m.Online) w.WriteBool(3, m.Online);
    }

    public static AllianceMemberInfo ReadAllianceMemberInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string name = "";
        AllianceRoleCode role = default;
        bool online = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1 when wt == WireType.Len: name = r.ReadString(); break;
                // Role is cast without checking that it is a defined AllianceRoleCode.
                case 2 when wt == WireType.Varint: role = (AllianceRoleCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: online = r.ReadBool(); break;
                default: r.Skip(wt); break;
            }
        }
        return new AllianceMemberInfo
        {
            Name = name,
            Role = role,
            Online = online,
        };
    }

    /// <summary>
    /// Only Name has a limit here, 32 chars; Role and Online are unchecked.
    /// </summary>
    public static ContractViolation? Validate(AllianceMemberInfo m)
    {
        {
            var s = m.Name;
            if (s != null && s.Length > 32) return new ContractViolation("AllianceMemberInfo", "Name", "max_length");
        }
        return null;
    }
}
