/*
 * Converts game contract messages to and from a tagged binary form, field by field, and checks
 * them against size limits. Each message type gets up to three static members that work as a set.
 * Write sends every non-default field through a ProtoWriter, and nested messages go through
 * WriteMessage with the matching Write overload. ReadX loops over the tags from a ProtoReader,
 * keeps a field only when its wire type matches, skips everything else and then builds the object.
 * Validate returns the first ContractViolation it finds, or null. Write leaves out defaults and
 * the readers start from those same defaults, so zero and empty values survive a round trip,
 * except that null strings come back as "" and null arrays come back empty.
 */
using System;
using System.Collections.Generic;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Checks all four collection counts first, in field order, and only then looks inside the
    /// elements. So 65 Lines entries are reported even when an element of Listings would also fail.
    /// A null collection fails the `{ Length: &gt; N }` pattern, so it passes the count check, and
    /// `?? []` turns it into an empty loop. The result is the first violation met, or null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BrokerView m)
    {
        if (m.Listings is { Length: > 128 }) return new ContractViolation("BrokerView", "Listings", "max_length");
        if (m.Orders is { Length: > 128 }) return new ContractViolation("BrokerView", "Orders", "max_length");
        if (m.Storage is { Length: > 128 }) return new ContractViolation("BrokerView", "Storage", "max_length");
        if (m.Lines is { Length: > 64 }) return new ContractViolation("BrokerView", "Lines", "max_length");
        // Each element is checked by the Validate overload for its own type. The first non-null
        // result ends the whole call, so at most one violation is ever returned.
        foreach (var nested in m.Listings ?? []) { var v = Validate(nested); if (v != null) return v; }
        foreach (var nested in m.Orders ?? []) { var v = Validate(nested); if (v != null) return v; }
        foreach (var nested in m.Storage ?? []) { var v = Validate(nested); if (v != null) return v; }
        foreach (var nested in m.Lines ?? []) { var v = Validate(nested); if (v != null) return v; }
        return null;
    }

    /// <summary>
    /// Writes the fields in ascending number order and leaves out each one that holds its default:
    /// null or empty strings, null or zero-length byte arrays, and a null Context. A reader sees
    /// such a field as absent and gives back the default. A null Description comes back as "" and
    /// an empty Screenshot comes back as Array.Empty&lt;byte&gt;().
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BugReport m)
    {
        if (!string.IsNullOrEmpty(m.Description)) w.WriteString(1, m.Description);
        if (m.Screenshot is { Length: > 0 }) w.WriteBytes(2, m.Screenshot);
        if (!string.IsNullOrEmpty(m.ClientBuild)) w.WriteString(3, m.ClientBuild);
        // Context is framed as a nested message. Passing Write as a method group lets overload
        // resolution pick the writer for the Context type. ReadBugReport decodes the same field 4
        // with ReadGameContext.
        if (m.Context != null) w.WriteMessage(4, m.Context, Write);
        if (!string.IsNullOrEmpty(m.Category)) w.WriteString(5, m.Category);
        if (m.Attachment is { Length: > 0 }) w.WriteBytes(6, m.Attachment);
        if (!string.IsNullOrEmpty(m.LogTail)) w.WriteString(7, m.LogTail);
        if (!string.IsNullOrEmpty(m.Hardware)) w.WriteString(8, m.Hardware);
        if (m.Replay is { Length: > 0 }) w.WriteBytes(9, m.Replay);
    }

    /// <summary>
    /// Every local starts at the value Write leaves out, so missing fields decode to "", an empty
    /// array, or a null Context. Each known field is kept only when it arrives with the Len wire
    /// type. A wrong wire type or an unknown field number is skipped rather than treated as an
    /// error. If a field number appears twice, the later value overwrites the earlier one. No
    /// limits are checked here, so Validate has to be run on the result separately.
    /// </summary>
    public static global::So.Contracts.BugReport ReadBugReport(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var description = "";
        var screenshot = Array.Empty<byte>();
        var clientBuild = "";
        global::So.Contracts.GameContext? context = null;
        var category = "";
        var attachment = Array.Empty<byte>();
        var logTail = "";
        var hardware = "";
        var replay = Array.Empty<byte>();
        // TryReadTag returns false when the input is used up, which ends the loop. The object is
        // built only after every tag has been consumed.
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                // The `break` inside the braces leaves the switch, so the Skip on the next line
                // runs only when the wire type differs from the expected one. Every case in every
                // reader here follows this pattern.
                case 1: if (wireType == WireType.Len) { description = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Len) { screenshot = r.ReadBytes(); break; }
                    r.Skip(wireType); break;
                case 3: if (wireType == WireType.Len) { clientBuild = r.ReadString(); break; }
                    r.Skip(wireType); break;
                // ReadBytesSpan hands over the length-prefixed payload, and ReadGameContext parses
                // it with its own ProtoReader. The outer loop then carries on with the next tag.
                case 4: if (wireType == WireType.Len) { context = ReadGameContext(r.ReadBytesSpan()); break; }
                    r.Skip(wireType); break;
                case 5: if (wireType == WireType.Len) { category = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 6: if (wireType == WireType.Len) { attachment = r.ReadBytes(); break; }
                    r.Skip(wireType); break;
                case 7: if (wireType == WireType.Len) { logTail = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 8: if (wireType == WireType.Len) { hardware = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 9: if (wireType == WireType.Len) { replay = r.ReadBytes(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        // Nothing here is null except Context. Strings and byte arrays are at least their empty
        // defaults.
        return new global::So.Contracts.BugReport
        {
            Description = description,
            Screenshot = screenshot,
            ClientBuild = clientBuild,
            Context = context,
            Category = category,
            Attachment = attachment,
            LogTail = logTail,
            Hardware = hardware,
            Replay = replay
        };
    }

    /// <summary>
    /// String limits count UTF-16 chars through string.Length, and byte-array limits count bytes.
    /// Screenshot is capped at 4194304 = 4 × 1024 × 1024 bytes, Attachment at 2097152 = 2 × 1024 ×
    /// 1024, and Replay at 32768 = 32 × 1024. Checks run in the order listed, and Context is
    /// checked last and only when non-null. So a 5000-char Description is reported even when
    /// Context would fail too.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BugReport m)
    {
        if (m.Description is { Length: > 4000 }) return new ContractViolation("BugReport", "Description", "max_length");
        // The test is strictly greater than. A 4194304-byte screenshot passes, and 4194305 bytes
        // fails.
        if (m.Screenshot is { Length: > 4194304 }) return new ContractViolation("BugReport", "Screenshot", "max_length");
        if (m.ClientBuild is { Length: > 64 }) return new ContractViolation("BugReport", "ClientBuild", "max_length");
        if (m.Category is { Length: > 16 }) return new ContractViolation("BugReport", "Category", "max_length");
        if (m.Attachment is { Length: > 2097152 }) return new ContractViolation("BugReport", "Attachment", "max_length");
        if (m.LogTail is { Length: > 16000 }) return new ContractViolation("BugReport", "LogTail", "max_length");
        if (m.Hardware is { Length: > 1000 }) return new ContractViolation("BugReport", "Hardware", "max_length");
        if (m.Replay is { Length: > 32768 }) return new ContractViolation("BugReport", "Replay", "max_length");
        if (m.Context != null) { var v = Validate(m.Context); if (v != null) return v; }
        return null;
    }

    /// <summary>
    /// The only field is the command id. Guid.Empty is not written, so a BuildLab with an empty id
    /// encodes to no fields and reads back as Guid.Empty.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuildLab m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
    }

    public static global::So.Contracts.BuildLab ReadBuildLab(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = Guid.Empty;
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                // Guids use the Len wire type, matching WriteGuid in Write. With any other wire
                // type the field is skipped and commandId stays Guid.Empty.
                case 1: if (wireType == WireType.Len) { commandId = r.ReadGuid(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.BuildLab
        {
            CommandId = commandId
        };
    }

    /// <summary>
    /// BuildLab has no string or collection field to limit, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BuildLab m)
    {
        return null;
    }

    /// <summary>
    /// Quantity is left out when it equals 0d. In C# -0.0 != 0d is false, so a negative zero is
    /// also left out and reads back as +0.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuildMissingInfo m)
    {
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(1, m.Item);
        if (m.Quantity != 0d) w.WriteDouble(2, m.Quantity);
        if (m.UnitPrice != 0L) w.WriteInt64(3, m.UnitPrice);
    }

    public static global::So.Contracts.BuildMissingInfo ReadBuildMissingInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var item = "";
        var quantity = 0d;
        var unitPrice = 0L;
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Len) { item = r.ReadString(); break; }
                    r.Skip(wireType); break;
                // Quantity must arrive as Fixed64 and UnitPrice as Varint. A double sent with the
                // Varint wire type is skipped and leaves quantity at 0.
                case 2: if (wireType == WireType.Fixed64) { quantity = r.ReadDouble(); break; }
                    r.Skip(wireType); break;
                case 3: if (wireType == WireType.Varint) { unitPrice = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.BuildMissingInfo
        {
            Item = item,
            Quantity = quantity,
            UnitPrice = unitPrice
        };
    }

    /// <summary>
    /// Only Item is limited, to 64 chars. Quantity and UnitPrice are not range-checked, so negative
    /// values pass.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BuildMissingInfo m)
    {
        if (m.Item is { Length: > 64 }) return new ContractViolation("BuildMissingInfo", "Item", "max_length");
        return null;
    }

    /// <summary>
    /// Enum fields go out as their int value through WriteInt32 and are left out when they equal
    /// the enum's zero value. Bools are written only when true. Steps and Missing are repeated:
    /// each element becomes its own field-6 or field-7 message, so a two-step list writes field 6
    /// twice. A null list writes nothing.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuildPreview m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.Kind != (global::So.Contracts.BuildKindCode)0) w.WriteInt32(2, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Job)) w.WriteString(3, m.Job);
        if (m.Runs != 0) w.WriteInt32(4, m.Runs);
        if (m.Refused != (global::So.Contracts.ReasonCode)0) w.WriteInt32(5, (int)m.Refused);
        if (m.Steps != null) foreach (var nested in m.Steps) w.WriteMessage(6, nested, Write);
        if (m.Missing != null) foreach (var nested in m.Missing) w.WriteMessage(7, nested, Write);
        if (m.Seconds != 0L) w.WriteInt64(8, m.Seconds);
        if (m.MaterialValue != 0d) w.WriteDouble(9, m.MaterialValue);
        if (m.ExpectedLoss != 0d) w.WriteDouble(10, m.ExpectedLoss);
        if (m.BuyCredits != 0L) w.WriteInt64(11, m.BuyCredits);
        if (m.AllBuyable) w.WriteBool(12, m.AllBuyable);
        if (m.SlipRent != 0L) w.WriteInt64(13, m.SlipRent);
        if (m.Fee != 0L) w.WriteInt64(14, m.Fee);
        if (m.CommissioningFee != 0L) w.WriteInt64(15, m.CommissioningFee);
        if (m.Facility != (global::So.Contracts.HullFacilityCode)0) w.WriteInt32(16, (int)m.Facility);
        if (m.AtBerth) w.WriteBool(17, m.AtBerth);
    }

    /// <summary>
    /// Repeated fields gather into lists over all their occurrences, in arrival order, and become
    /// arrays at the end. Absent lists give empty arrays, never null. Enum values are cast straight
    /// from the int that was read, with no range check, so a number the enum does not define is
    /// kept as an unnamed value.
    /// </summary>
    public static global::So.Contracts.BuildPreview ReadBuildPreview(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = Guid.Empty;
        var kind = (global::So.Contracts.BuildKindCode)0;
        var job = "";
        var runs = 0;
        var refused = (global::So.Contracts.ReasonCode)0;
        var steps = new List<global::So.Contracts.BuildStepInfo>();
        var missing = new List<global::So.Contracts.BuildMissingInfo>();
        var seconds = 0L;
        var materialValue = 0.0;
        var expectedLoss = 0.0;
        var buyCredits = 0L;
        var allBuyable = false;
        var slipRent = 0L;
        var fee = 0L;
        var commissioningFee = 0L;
        var facility = (global::So.Contracts.HullFacilityCode)0;
        var atBerth = false;
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Len) { commandId = r.ReadGuid(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Varint) { kind = (global::So.Contracts.BuildKindCode)r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                case 3: if (wireType == WireType.Len) { job = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 4: if (wireType == WireType.Varint) { runs = r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                case 5: if (wireType == WireType.Varint) { refused = (global::So.Contracts.ReasonCode)r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                // Occurrences need not be next to each other. Tags arriving as 6, 7, 6 give two
                // steps and one missing entry, each list in arrival order.
                case 6: if (wireType == WireType.Len) { steps.Add(ReadBuildStepInfo(r.ReadBytesSpan())); break; }
                    r.Skip(wireType); break;
                case 7: if (wireType == WireType.Len) { missing.Add(ReadBuildMissingInfo(r.ReadBytesSpan())); break; }
                    r.Skip(wireType); break;
                case 8: if (wireType == WireType.Varint) { seconds = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 9: if (wireType == WireType.Fixed64) { materialValue = r.ReadDouble(); break; }
                    r.Skip(wireType); break;
                case 10: if (wireType == WireType.Fixed64) { expectedLoss = r.ReadDouble(); break; }
                    r.Skip(wireType); break;
                case 11: if (wireType == WireType.Varint) { buyCredits = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 12: if (wireType == WireType.Varint) { allBuyable = r.ReadBool(); break; }
                    r.Skip(wireType); break;
                case 13: if (wireType == WireType.Varint) { slipRent = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 14: if (wireType == WireType.Varint) { fee = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 15: if (wireType == WireType.Varint) { commissioningFee = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 16: if (wireType == WireType.Varint) { facility = (global::So.Contracts.HullFacilityCode)r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                case 17: if (wireType == WireType.Varint) { atBerth = r.ReadBool(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        // ToArray turns the growing lists into the fixed-size arrays the contract holds.
        return new global::So.Contracts.BuildPreview
        {
            CommandId = commandId,
            Kind = kind,
            Job = job,
            Runs = runs,
            Refused = refused,
            Steps = steps.ToArray(),
            Missing = missing.ToArray(),
            Seconds = seconds,
            MaterialValue = materialValue,
            ExpectedLoss = expectedLoss,
            BuyCredits = buyCredits,
            AllBuyable = allBuyable,
            SlipRent = slipRent,
            Fee = fee,
            CommissioningFee = commissioningFee,
            Facility = facility,
            AtBerth = atBerth
        };
    }

    /// <summary>
    /// Counts are checked before element contents. So Steps with 65 entries fails on count before
    /// any step's Job is looked at. Seconds, the fees and the doubles are not checked.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BuildPreview m)
    {
        if (m.Job is { Length: > 64 }) return new ContractViolation("BuildPreview", "Job", "max_length");
        if (m.Steps is { Length: > 64 }) return new ContractViolation("BuildPreview", "Steps", "max_length");
        if (m.Missing is { Length: > 64 }) return new ContractViolation("BuildPreview", "Missing", "max_length");
        foreach (var nested in m.Steps ?? []) { var v = Validate(nested); if (v != null) return v; }
        foreach (var nested in m.Missing ?? []) { var v = Validate(nested); if (v != null) return v; }
        return null;
    }

    /// <summary>
    /// The field numbers here differ from BuildPreview's: Facility is 5 here but 16 there. So a
    /// query's bytes cannot be read as a preview, even for the fields they share.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuildPreviewQuery m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (m.Kind != (global::So.Contracts.BuildKindCode)0) w.WriteInt32(2, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Job)) w.WriteString(3, m.Job);
        if (m.Runs != 0) w.WriteInt32(4, m.Runs);
        if (m.Facility != (global::So.Contracts.HullFacilityCode)0) w.WriteInt32(5, (int)m.Facility);
        if (!string.IsNullOrEmpty(m.CargoRecipe)) w.WriteString(6, m.CargoRecipe);
        if (m.CargoRuns != 0) w.WriteInt32(7, m.CargoRuns);
    }

    public static global::So.Contracts.BuildPreviewQuery ReadBuildPreviewQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = Guid.Empty;
        var kind = (global::So.Contracts.BuildKindCode)0;
        var job = "";
        var runs = 0;
        var facility = (global::So.Contracts.HullFacilityCode)0;
        var cargoRecipe = "";
        var cargoRuns = 0;
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Len) { commandId = r.ReadGuid(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Varint) { kind = (global::So.Contracts.BuildKindCode)r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                case 3: if (wireType == WireType.Len) { job = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 4: if (wireType == WireType.Varint) { runs = r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                case 5: if (wireType == WireType.Varint) { facility = (global::So.Contracts.HullFacilityCode)r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                case 6: if (wireType == WireType.Len) { cargoRecipe = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 7: if (wireType == WireType.Varint) { cargoRuns = r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.BuildPreviewQuery
        {
            CommandId = commandId,
            Kind = kind,
            Job = job,
            Runs = runs,
            Facility = facility,
            CargoRecipe = cargoRecipe,
            CargoRuns = cargoRuns
        };
    }

    /// <summary>
    /// Only the two strings are limited. Runs and CargoRuns accept any int, including zero and
    /// negative values.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BuildPreviewQuery m)
    {
        if (m.Job is { Length: > 64 }) return new ContractViolation("BuildPreviewQuery", "Job", "max_length");
        if (m.CargoRecipe is { Length: > 64 }) return new ContractViolation("BuildPreviewQuery", "CargoRecipe", "max_length");
        return null;
    }

    /// <summary>
    /// Final is written only when true, so a step read back without field 4 has Final false.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuildStepInfo m)
    {
        if (!string.IsNullOrEmpty(m.Job)) w.WriteString(1, m.Job);
        if (m.Runs != 0) w.WriteInt32(2, m.Runs);
        if (m.Seconds != 0L) w.WriteInt64(3, m.Seconds);
        if (m.Final) w.WriteBool(4, m.Final);
    }

    public static global::So.Contracts.BuildStepInfo ReadBuildStepInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var job = "";
        var runs = 0;
        var seconds = 0L;
        var final = false;
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Len) { job = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Varint) { runs = r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                case 3: if (wireType == WireType.Varint) { seconds = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 4: if (wireType == WireType.Varint) { final = r.ReadBool(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.BuildStepInfo
        {
            Job = job,
            Runs = runs,
            Seconds = seconds,
            Final = final
        };
    }

    public static ContractViolation? Validate(global::So.Contracts.BuildStepInfo m)
    {
        if (m.Job is { Length: > 64 }) return new ContractViolation("BuildStepInfo", "Job", "max_length");
        return null;
    }

    /// <summary>
    /// Each float is written as a Fixed32 field when it is nonzero. NaN != 0f is true, so a NaN
    /// coordinate is written and read back as NaN.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BurstInfo m)
    {
        if (m.X != 0f) w.WriteFloat(1, m.X);
        if (m.Y != 0f) w.WriteFloat(2, m.Y);
        if (m.Radius != 0f) w.WriteFloat(3, m.Radius);
        if (m.Flak) w.WriteBool(4, m.Flak);
        if (m.Style != (global::So.Contracts.BurstStyleCode)0) w.WriteInt32(5, (int)m.Style);
    }

    public static global::So.Contracts.BurstInfo ReadBurstInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var x = 0f;
        var y = 0f;
        var radius = 0f;
        var flak = false;
        var style = (global::So.Contracts.BurstStyleCode)0;
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Fixed32) { x = r.ReadFloat(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Fixed32) { y = r.ReadFloat(); break; }
                    r.Skip(wireType); break;
                case 3: if (wireType == WireType.Fixed32) { radius = r.ReadFloat(); break; }
                    r.Skip(wireType); break;
                case 4: if (wireType == WireType.Varint) { flak = r.ReadBool(); break; }
                    r.Skip(wireType); break;
                case 5: if (wireType == WireType.Varint) { style = (global::So.Contracts.BurstStyleCode)r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.BurstInfo
        {
            X = x,
            Y = y,
            Radius = radius,
            Flak = flak,
            Style = style
        };
    }

    /// <summary>
    /// BurstInfo has no limits, so this always returns null. The per-item loop in the Bursts
    /// Validate therefore only fails on the item count.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BurstInfo m)
    {
        return null;
    }

    /// <summary>
    /// Tick goes out as a varint when nonzero. Each burst becomes a separate field-2 message, and a
    /// null Items writes nothing.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.Bursts m)
    {
        if (m.Tick != 0L) w.WriteInt64(1, m.Tick);
        if (m.Items != null) foreach (var nested in m.Items) w.WriteMessage(2, nested, Write);
    }

    /// <summary>
    /// Field-2 occurrences are appended in order. With none, Items is an empty array rather than
    /// null.
    /// </summary>
    public static global::So.Contracts.Bursts ReadBursts(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var tick = 0L;
        var items = new List<global::So.Contracts.BurstInfo>();
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Varint) { tick = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Len) { items.Add(ReadBurstInfo(r.ReadBytesSpan())); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.Bursts
        {
            Tick = tick,
            Items = items.ToArray()
        };
    }

    /// <summary>
    /// The limit is at most 64 items, so 65 fails. Each item is then checked by the BurstInfo
    /// Validate, which always returns null.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.Bursts m)
    {
        if (m.Items is { Length: > 64 }) return new ContractViolation("Bursts", "Items", "max_length");
        foreach (var nested in m.Items ?? []) { var v = Validate(nested); if (v != null) return v; }
        return null;
    }

    /// <summary>
    /// Count is left out when it is 0 and reads back as 0. Validate does not check its sign or
    /// range.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuyCraft m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.CraftId)) w.WriteString(2, m.CraftId);
        if (m.Count != 0) w.WriteInt32(3, m.Count);
    }

    public static global::So.Contracts.BuyCraft ReadBuyCraft(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = Guid.Empty;
        var craftId = "";
        var count = 0;
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Len) { commandId = r.ReadGuid(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Len) { craftId = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 3: if (wireType == WireType.Varint) { count = r.ReadInt32(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.BuyCraft
        {
            CommandId = commandId,
            CraftId = craftId,
            Count = count
        };
    }

    /// <summary>
    /// Only CraftId is bounded, to 64 chars. Count is not checked.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BuyCraft m)
    {
        if (m.CraftId is { Length: > 64 }) return new ContractViolation("BuyCraft", "CraftId", "max_length");
        return null;
    }

    /// <summary>
    /// HullId is left out when null or empty, and the reader restores it as "".
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuyHullPattern m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(2, m.HullId);
    }

    /// <summary>
    /// Field 2 is read as a string only with the Len wire type, and any other encoding leaves
    /// hullId at "".
    /// </summary>
    public static global::So.Contracts.BuyHullPattern ReadBuyHullPattern(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = Guid.Empty;
        var hullId = "";
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Len) { commandId = r.ReadGuid(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Len) { hullId = r.ReadString(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.BuyHullPattern
        {
            CommandId = commandId,
            HullId = hullId
        };
    }

    /// <summary>
    /// The 64-char bound counts UTF-16 chars, not encoded bytes.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BuyHullPattern m)
    {
        if (m.HullId is { Length: > 64 }) return new ContractViolation("BuyHullPattern", "HullId", "max_length");
        return null;
    }

    /// <summary>
    /// Fields 1 to 7 each keep to the default-omission rule: Guid.Empty, "", 0d, 0L and false are
    /// not written. Quantity is a double, while Price and EndsUnix are 64-bit integers.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuyOrderInfo m)
    {
        if (m.Id != Guid.Empty) w.WriteGuid(1, m.Id);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2, m.Item);
        if (m.Quantity != 0d) w.WriteDouble(3, m.Quantity);
        if (m.Price != 0L) w.WriteInt64(4, m.Price);
        if (m.EndsUnix != 0L) w.WriteInt64(5, m.EndsUnix);
        if (m.Yours) w.WriteBool(6, m.Yours);
        if (!string.IsNullOrEmpty(m.Label)) w.WriteString(7, m.Label);
    }

    /// <summary>
    /// Quantity must arrive as Fixed64, and Price and EndsUnix as Varint. A field with any other
    /// wire type keeps its zero default.
    /// </summary>
    public static global::So.Contracts.BuyOrderInfo ReadBuyOrderInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var id = Guid.Empty;
        var item = "";
        var quantity = 0d;
        var price = 0L;
        var endsUnix = 0L;
        var yours = false;
        var label = "";
        while (r.TryReadTag(out var field, out var wireType))
        {
            switch (field)
            {
                case 1: if (wireType == WireType.Len) { id = r.ReadGuid(); break; }
                    r.Skip(wireType); break;
                case 2: if (wireType == WireType.Len) { item = r.ReadString(); break; }
                    r.Skip(wireType); break;
                case 3: if (wireType == WireType.Fixed64) { quantity = r.ReadDouble(); break; }
                    r.Skip(wireType); break;
                case 4: if (wireType == WireType.Varint) { price = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 5: if (wireType == WireType.Varint) { endsUnix = r.ReadInt64(); break; }
                    r.Skip(wireType); break;
                case 6: if (wireType == WireType.Varint) { yours = r.ReadBool(); break; }
                    r.Skip(wireType); break;
                case 7: if (wireType == WireType.Len) { label = r.ReadString(); break; }
                    r.Skip(wireType); break;
                default: r.Skip(wireType); break;
            }
        }
        return new global::So.Contracts.BuyOrderInfo
        {
            Id = id,
            Item = item,
            Quantity = quantity,
            Price = price,
            EndsUnix = endsUnix,
            Yours = yours,
            Label = label
        };
    }

    /// <summary>
    /// Item and Label are each limited to 64 chars and checked in that order. Price, Quantity and
    /// EndsUnix are not range-checked.
    /// </summary>
    public static ContractViolation? Validate(global::So.Contracts.BuyOrderInfo m)
    {
        if (m.Item is { Length: > 64 }) return new ContractViolation("BuyOrderInfo", "Item", "max_length");
        if (m.Label is { Length: > 64 }) return new ContractViolation("BuyOrderInfo", "Label", "max_length");
        return null;
    }

    /// <summary>
    /// HullId and Name are left out when null or empty, and Consign is written only when true. So a
    /// BuyShip with just a CommandId encodes as a single field.
    /// </summary>
    public static void Write(ProtoWriter w, global::So.Contracts.BuyShip m)
    {
        if (m.CommandId != Guid.Empty) w.WriteGuid(1, m.CommandId);
        if (!string.IsNullOrEmpty(m.HullId)) w.WriteString(2, m.HullId);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
        if (m.Consign) w.WriteBool(4, m.Consign);
    }
}
