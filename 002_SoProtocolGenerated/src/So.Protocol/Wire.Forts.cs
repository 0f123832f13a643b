/*
 * Converts fort-related contract objects to and from a tag-and-wire-type binary encoding, and
 * checks them against fixed length limits. Each Write method emits fields in field-number order
 * and skips any field that holds its default value. Each Read method starts every field at that
 * same default and overwrites it as tags arrive, so omitted fields read back as zero, false, empty
 * string or empty array. Nested messages are written with WriteMessage and read by passing the
 * length-delimited slice to the matching Read method. Each Validate method returns the first
 * ContractViolation it finds, checking its own limits before those of nested elements.
 */
using So.Contracts;
#nullable enable
#pragma warning disable CS1591

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Decodes one FlownShipMarks payload. Fields may arrive in any order, and a field that is
    /// absent keeps its initial value here. A repeated scalar field keeps its last value.
    /// </summary>
    public static So.Contracts.FlownShipMarks ReadFlownShipMarks(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string v_Name = "";
        int v_Number = 0;
        int v_Kills = 0;
        int v_PlayerKills = 0;
        string v_Void = "";
        var v_VoidGuns = new System.Collections.Generic.List<string>();
        // Each pass reads a field number and wire type. A known field number with an unexpected
        // wire type matches no guarded case and is skipped like an unknown field, so its value
        // stays at the default.
        while (r.TryReadTag(out var __f, out var __wt)) {
            switch (__f) {
                case 1 when __wt == WireType.Len:
                    v_Name = r.ReadString();
                    break;
                case 2 when __wt == WireType.Varint:
                    v_Number = r.ReadInt32();
                    break;
                case 3 when __wt == WireType.Varint:
                    v_Kills = r.ReadInt32();
                    break;
                case 4 when __wt == WireType.Varint:
                    v_PlayerKills = r.ReadInt32();
                    break;
                case 5 when __wt == WireType.Len:
                    v_Void = r.ReadString();
                    break;
                case 6 when __wt == WireType.Len:
                    // VoidGuns is repeated: each field-6 entry appends one string, in wire order,
                    // rather than replacing the previous one.
                    v_VoidGuns.Add(r.ReadString());
                    break;
                default:
                    r.Skip(__wt);
                    break;
            }
        }
        // ToArray gives an empty array when no field-6 entry arrived, so VoidGuns on the result is
        // never null.
        return new So.Contracts.FlownShipMarks { Name = v_Name, Number = v_Number, Kills = v_Kills, PlayerKills = v_PlayerKills, Void = v_Void, VoidGuns = v_VoidGuns.ToArray() };
    }

    /// <summary>
    /// The checks run in the order shown, and only the first failure is returned. A null string or
    /// array does not match the property pattern, so null passes. For example, a 33-character Name
    /// returns ("FlownShipMarks", "Name", "max_length") even if Void is also too long.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.FlownShipMarks m)
    {
        if (m.Name is { Length: > 32 }) return new ContractViolation(nameof(So.Contracts.FlownShipMarks), "Name", "max_length");
        if (m.Void is { Length: > 16 }) return new ContractViolation(nameof(So.Contracts.FlownShipMarks), "Void", "max_length");
        if (m.VoidGuns is { Length: > 32 }) return new ContractViolation(nameof(So.Contracts.FlownShipMarks), "VoidGuns", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes a FortCommand. A field equal to its default is left out entirely, so an all-default
    /// command produces an empty payload.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.FortCommand m)
    {
        // Guid.Empty is treated as "no id" and is not written. ReadFortCommand then leaves
        // CommandId at default, which is Guid.Empty again.
        if (m.CommandId != System.Guid.Empty)
            w.WriteGuid(1, m.CommandId);
        // Enum fields are compared against the enum's zero value and written as their underlying
        // int.
        if (m.Kind != default(So.Contracts.FortCommandCode))
            w.WriteInt32(2, (int)m.Kind);
        if (m.FortId != 0U)
            w.WriteUInt32(3, m.FortId);
        if (m.BodyId != 0U)
            w.WriteUInt32(4, m.BodyId);
        if (m.GateId != 0U)
            w.WriteUInt32(5, m.GateId);
        if (m.Size != default(So.Contracts.FortSizeCode))
            w.WriteInt32(6, (int)m.Size);
        // Null and "" are both omitted, so a null Item reads back as "" rather than null.
        if (!string.IsNullOrEmpty(m.Item))
            w.WriteString(7, m.Item);
        // In C#, -0.0 compares equal to 0d, so a negative zero is omitted and reads back as +0.
        // NaN compares unequal and is written.
        if (m.Quantity != 0d)
            w.WriteDouble(8, m.Quantity);
        if (m.FromFund)
            w.WriteBool(9, m.FromFund);
        if (m.Slot != 0)
            w.WriteInt32(10, m.Slot);
        if (m.Target != default(So.Contracts.FortTargetCode))
            w.WriteInt32(11, (int)m.Target);
        if (m.HoldFire)
            w.WriteBool(12, m.HoldFire);
        if (m.On)
            w.WriteBool(13, m.On);
    }

    /// <summary>
    /// Decodes a FortCommand. Every local starts at the same default that Write skips, so a
    /// Write-then-Read round trip restores each value, except that null strings come back as "".
    /// </summary>
    public static So.Contracts.FortCommand ReadFortCommand(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid v_CommandId = default;
        var v_Kind = default(So.Contracts.FortCommandCode);
        uint v_FortId = 0U;
        uint v_BodyId = 0U;
        uint v_GateId = 0U;
        var v_Size = default(So.Contracts.FortSizeCode);
        string v_Item = "";
        double v_Quantity = 0d;
        bool v_FromFund = false;
        int v_Slot = 0;
        var v_Target = default(So.Contracts.FortTargetCode);
        bool v_HoldFire = false;
        bool v_On = false;
        // A field repeated on the wire simply overwrites the earlier value: the last occurrence
        // wins for every scalar here.
        while (r.TryReadTag(out var __f, out var __wt)) {
            switch (__f) {
                case 1 when __wt == WireType.Len:
                    v_CommandId = r.ReadGuid();
                    break;
                case 2 when __wt == WireType.Varint:
                    // The int is cast to the enum without a range check, so an undefined numeric
                    // code is kept as-is.
                    v_Kind = (So.Contracts.FortCommandCode)r.ReadInt32();
                    break;
                case 3 when __wt == WireType.Varint:
                    v_FortId = r.ReadUInt32();
                    break;
                case 4 when __wt == WireType.Varint:
                    v_BodyId = r.ReadUInt32();
                    break;
                case 5 when __wt == WireType.Varint:
                    v_GateId = r.ReadUInt32();
                    break;
                case 6 when __wt == WireType.Varint:
                    v_Size = (So.Contracts.FortSizeCode)r.ReadInt32();
                    break;
                case 7 when __wt == WireType.Len:
                    v_Item = r.ReadString();
                    break;
                // Quantity must arrive as an 8-byte Fixed64 value. A varint-encoded field 8 is
                // skipped and Quantity stays 0.
                case 8 when __wt == WireType.Fixed64:
                    v_Quantity = r.ReadDouble();
                    break;
                case 9 when __wt == WireType.Varint:
                    v_FromFund = r.ReadBool();
                    break;
                case 10 when __wt == WireType.Varint:
                    v_Slot = r.ReadInt32();
                    break;
                case 11 when __wt == WireType.Varint:
                    v_Target = (So.Contracts.FortTargetCode)r.ReadInt32();
                    break;
                case 12 when __wt == WireType.Varint:
                    v_HoldFire = r.ReadBool();
                    break;
                case 13 when __wt == WireType.Varint:
                    v_On = r.ReadBool();
                    break;
                default:
                    r.Skip(__wt);
                    break;
            }
        }
        // All thirteen fields are copied into the result in one initializer, including those that
        // never appeared on the wire.
        return new So.Contracts.FortCommand { CommandId = v_CommandId, Kind = v_Kind, FortId = v_FortId, BodyId = v_BodyId, GateId = v_GateId, Size = v_Size, Item = v_Item, Quantity = v_Quantity, FromFund = v_FromFund, Slot = v_Slot, Target = v_Target, HoldFire = v_HoldFire, On = v_On };
    }

    /// <summary>
    /// Only Item has a limit. A 65-character Item fails, while 64 characters or a null Item passes.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.FortCommand m)
    {
        if (m.Item is { Length: > 64 }) return new ContractViolation(nameof(So.Contracts.FortCommand), "Item", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes a FortInfo across fields 1 to 47. Scalars are skipped at their defaults. Arrays that
    /// are null or empty write nothing, and each remaining element gets its own tag.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.FortInfo m)
    {
        if (m.FortId != 0U)
            w.WriteUInt32(1, m.FortId);
        if (m.SystemId != 0U)
            w.WriteUInt32(2, m.SystemId);
        if (m.BodyId != 0U)
            w.WriteUInt32(3, m.BodyId);
        if (m.GateId != 0U)
            w.WriteUInt32(4, m.GateId);
        if (m.X != 0d)
            w.WriteDouble(5, m.X);
        if (m.Y != 0d)
            w.WriteDouble(6, m.Y);
        if (m.Size != default(So.Contracts.FortSizeCode))
            w.WriteInt32(7, (int)m.Size);
        if (m.Look != default(So.Contracts.FortLookCode))
            w.WriteInt32(8, (int)m.Look);
        if (m.State != default(So.Contracts.FortStateCode))
            w.WriteInt32(9, (int)m.State);
        if (m.Dark)
            w.WriteBool(10, m.Dark);
        if (!string.IsNullOrEmpty(m.Model))
            w.WriteString(11, m.Model);
        if (!string.IsNullOrEmpty(m.OwnerName))
            w.WriteString(12, m.OwnerName);
        if (m.YouOwn)
            w.WriteBool(13, m.YouOwn);
        if (m.YourSide)
            w.WriteBool(14, m.YourSide);
        // Each Layers entry is written as a separate field-15 double, not as one packed
        // length-delimited block. Three layers therefore produce three tagged Fixed64 values.
        if (m.Layers is { Length: > 0 })
            for (int __i = 0; __i < m.Layers.Length; __i++)
                w.WriteDouble(15, m.Layers[__i]);
        if (m.SiteHealth != 0d)
            w.WriteDouble(16, m.SiteHealth);
        if (m.Done != 0d)
            w.WriteDouble(17, m.Done);
        if (m.Attacking)
            w.WriteBool(18, m.Attacking);
        // For each part, WriteMessage is given a lambda that calls the Write overload selected at
        // compile time for FortPartLine. The same pattern for later message arrays selects the
        // overload for each element type.
        if (m.Parts is { Length: > 0 })
            for (int __i = 0; __i < m.Parts.Length; __i++)
                w.WriteMessage(19, m.Parts[__i], static (s, x) => Wire.Write(s, x));
        if (m.Builders != 0)
            w.WriteInt32(20, m.Builders);
        if (m.AssemblySeconds != 0d)
            w.WriteDouble(21, m.AssemblySeconds);
        if (m.RestoreBill is { Length: > 0 })
            for (int __i = 0; __i < m.RestoreBill.Length; __i++)
                w.WriteMessage(22, m.RestoreBill[__i], static (s, x) => Wire.Write(s, x));
        // RestoreCredits is written as a 64-bit varint, so the full long range survives. A zero
        // value is omitted.
        if (m.RestoreCredits != 0L)
            w.WriteInt64(23, m.RestoreCredits);
        if (m.RepairBill is { Length: > 0 })
            for (int __i = 0; __i < m.RepairBill.Length; __i++)
                w.WriteMessage(24, m.RepairBill[__i], static (s, x) => Wire.Write(s, x));
        if (m.UpkeepPerWeek != 0L)
            w.WriteInt64(25, m.UpkeepPerWeek);
        if (m.ArrearsSeconds != 0d)
            w.WriteDouble(26, m.ArrearsSeconds);
        if (m.Contributions is { Length: > 0 })
            for (int __i = 0; __i < m.Contributions.Length; __i++)
                w.WriteMessage(27, m.Contributions[__i], static (s, x) => Wire.Write(s, x));
        if (!string.IsNullOrEmpty(m.Function))
            w.WriteString(28, m.Function);
        if (m.Modules is { Length: > 0 })
            for (int __i = 0; __i < m.Modules.Length; __i++)
                w.WriteMessage(29, m.Modules[__i], static (s, x) => Wire.Write(s, x));
        if (m.Slots != 0)
            w.WriteInt32(30, m.Slots);
        if (m.Target != default(So.Contracts.FortTargetCode))
            w.WriteInt32(31, (int)m.Target);
        if (m.HoldFire)
            w.WriteBool(32, m.HoldFire);
        if (m.RailOn)
            w.WriteBool(33, m.RailOn);
        if (m.PlatformCap != 0)
            w.WriteInt32(34, m.PlatformCap);
        if (m.Covers)
            w.WriteBool(35, m.Covers);
        if (m.Sensors)
            w.WriteBool(36, m.Sensors);
        if (m.Attackers != 0)
            w.WriteInt32(37, m.Attackers);
        if (m.AttackerDps != 0d)
            w.WriteDouble(38, m.AttackerDps);
        if (m.HasField)
            w.WriteBool(39, m.HasField);
        if (m.FieldOn)
            w.WriteBool(40, m.FieldOn);
        // HoldParts entries are written one string per field-41 tag, in array order. ReadFortInfo
        // appends them back in that order.
        if (m.HoldParts is { Length: > 0 })
            for (int __i = 0; __i < m.HoldParts.Length; __i++)
                w.WriteString(41, m.HoldParts[__i]);
        if (m.RestoreHold is { Length: > 0 })
            for (int __i = 0; __i < m.RestoreHold.Length; __i++)
                w.WriteDouble(42, m.RestoreHold[__i]);
        if (m.Npc)
            w.WriteBool(43, m.Npc);
        if (m.Protected)
            w.WriteBool(44, m.Protected);
        if (!string.IsNullOrEmpty(m.Warlord))
            w.WriteString(45, m.Warlord);
        if (m.AnchorsTotal != 0)
            w.WriteInt32(46, m.AnchorsTotal);
        if (m.AnchorsCut != 0)
            w.WriteInt32(47, m.AnchorsCut);
    }

    /// <summary>
    /// Decodes a FortInfo. Repeated fields collect into lists that become arrays at the end. Nested
    /// message fields are decoded by their own Read methods.
    /// </summary>
    public static So.Contracts.FortInfo ReadFortInfo(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint v_FortId = 0U;
        uint v_SystemId = 0U;
        uint v_BodyId = 0U;
        uint v_GateId = 0U;
        double v_X = 0d;
        double v_Y = 0d;
        var v_Size = default(So.Contracts.FortSizeCode);
        var v_Look = default(So.Contracts.FortLookCode);
        var v_State = default(So.Contracts.FortStateCode);
        bool v_Dark = false;
        string v_Model = "";
        string v_OwnerName = "";
        bool v_YouOwn = false;
        bool v_YourSide = false;
        // One list per repeated field. Elements are appended as their tags are met, so interleaved
        // fields of different numbers still keep each list's own order.
        var v_Layers = new System.Collections.Generic.List<double>();
        double v_SiteHealth = 0d;
        double v_Done = 0d;
        bool v_Attacking = false;
        var v_Parts = new System.Collections.Generic.List<So.Contracts.FortPartLine>();
        int v_Builders = 0;
        double v_AssemblySeconds = 0d;
        var v_RestoreBill = new System.Collections.Generic.List<So.Contracts.GateLineInfo>();
        long v_RestoreCredits = 0L;
        var v_RepairBill = new System.Collections.Generic.List<So.Contracts.CargoLine>();
        long v_UpkeepPerWeek = 0L;
        double v_ArrearsSeconds = 0d;
        var v_Contributions = new System.Collections.Generic.List<So.Contracts.GateContributionInfo>();
        string v_Function = "";
        var v_Modules = new System.Collections.Generic.List<So.Contracts.FortModuleLine>();
        int v_Slots = 0;
        var v_Target = default(So.Contracts.FortTargetCode);
        bool v_HoldFire = false;
        bool v_RailOn = false;
        int v_PlatformCap = 0;
        bool v_Covers = false;
        bool v_Sensors = false;
        int v_Attackers = 0;
        double v_AttackerDps = 0d;
        bool v_HasField = false;
        bool v_FieldOn = false;
        var v_HoldParts = new System.Collections.Generic.List<string>();
        var v_RestoreHold = new System.Collections.Generic.List<double>();
        bool v_Npc = false;
        bool v_Protected = false;
        string v_Warlord = "";
        int v_AnchorsTotal = 0;
        int v_AnchorsCut = 0;
        while (r.TryReadTag(out var __f, out var __wt)) {
            switch (__f) {
                case 1 when __wt == WireType.Varint:
                    v_FortId = r.ReadUInt32();
                    break;
                case 2 when __wt == WireType.Varint:
                    v_SystemId = r.ReadUInt32();
                    break;
                case 3 when __wt == WireType.Varint:
                    v_BodyId = r.ReadUInt32();
                    break;
                case 4 when __wt == WireType.Varint:
                    v_GateId = r.ReadUInt32();
                    break;
                case 5 when __wt == WireType.Fixed64:
                    v_X = r.ReadDouble();
                    break;
                case 6 when __wt == WireType.Fixed64:
                    v_Y = r.ReadDouble();
                    break;
                case 7 when __wt == WireType.Varint:
                    v_Size = (So.Contracts.FortSizeCode)r.ReadInt32();
                    break;
                case 8 when __wt == WireType.Varint:
                    v_Look = (So.Contracts.FortLookCode)r.ReadInt32();
                    break;
                case 9 when __wt == WireType.Varint:
                    v_State = (So.Contracts.FortStateCode)r.ReadInt32();
                    break;
                case 10 when __wt == WireType.Varint:
                    v_Dark = r.ReadBool();
                    break;
                case 11 when __wt == WireType.Len:
                    v_Model = r.ReadString();
                    break;
                case 12 when __wt == WireType.Len:
                    v_OwnerName = r.ReadString();
                    break;
                case 13 when __wt == WireType.Varint:
                    v_YouOwn = r.ReadBool();
                    break;
                case 14 when __wt == WireType.Varint:
                    v_YourSide = r.ReadBool();
                    break;
                // Only Fixed64 entries are accepted for field 15. A length-delimited field 15
                // falls to the default branch and is skipped, leaving Layers empty.
                case 15 when __wt == WireType.Fixed64:
                    v_Layers.Add(r.ReadDouble());
                    break;
                case 16 when __wt == WireType.Fixed64:
                    v_SiteHealth = r.ReadDouble();
                    break;
                case 17 when __wt == WireType.Fixed64:
                    v_Done = r.ReadDouble();
                    break;
                case 18 when __wt == WireType.Varint:
                    v_Attacking = r.ReadBool();
                    break;
                case 19 when __wt == WireType.Len:
                    // ReadBytesSpan yields just this field's payload. ReadFortPartLine runs its
                    // own reader over that slice, so unknown fields inside a part are skipped
                    // without affecting this outer loop.
                    v_Parts.Add(Wire.ReadFortPartLine(r.ReadBytesSpan()));
                    break;
                case 20 when __wt == WireType.Varint:
                    v_Builders = r.ReadInt32();
                    break;
                case 21 when __wt == WireType.Fixed64:
                    v_AssemblySeconds = r.ReadDouble();
                    break;
                case 22 when __wt == WireType.Len:
                    // Restore bill lines are decoded by ReadGateLineInfo, and repair bill lines by
                    // ReadCargoLine, so these two bills use different element types.
                    v_RestoreBill.Add(Wire.ReadGateLineInfo(r.ReadBytesSpan()));
                    break;
                case 23 when __wt == WireType.Varint:
                    v_RestoreCredits = r.ReadInt64();
                    break;
                case 24 when __wt == WireType.Len:
                    v_RepairBill.Add(Wire.ReadCargoLine(r.ReadBytesSpan()));
                    break;
                case 25 when __wt == WireType.Varint:
                    v_UpkeepPerWeek = r.ReadInt64();
                    break;
                case 26 when __wt == WireType.Fixed64:
                    v_ArrearsSeconds = r.ReadDouble();
                    break;
                case 27 when __wt == WireType.Len:
                    v_Contributions.Add(Wire.ReadGateContributionInfo(r.ReadBytesSpan()));
                    break;
                case 28 when __wt == WireType.Len:
                    v_Function = r.ReadString();
                    break;
                case 29 when __wt == WireType.Len:
                    v_Modules.Add(Wire.ReadFortModuleLine(r.ReadBytesSpan()));
                    break;
                case 30 when __wt == WireType.Varint:
                    v_Slots = r.ReadInt32();
                    break;
                case 31 when __wt == WireType.Varint:
                    v_Target = (So.Contracts.FortTargetCode)r.ReadInt32();
                    break;
                case 32 when __wt == WireType.Varint:
                    v_HoldFire = r.ReadBool();
                    break;
                case 33 when __wt == WireType.Varint:
                    v_RailOn = r.ReadBool();
                    break;
                case 34 when __wt == WireType.Varint:
                    v_PlatformCap = r.ReadInt32();
                    break;
                case 35 when __wt == WireType.Varint:
                    v_Covers = r.ReadBool();
                    break;
                case 36 when __wt == WireType.Varint:
                    v_Sensors = r.ReadBool();
                    break;
                case 37 when __wt == WireType.Varint:
                    v_Attackers = r.ReadInt32();
                    break;
                case 38 when __wt == WireType.Fixed64:
                    v_AttackerDps = r.ReadDouble();
                    break;
                case 39 when __wt == WireType.Varint:
                    v_HasField = r.ReadBool();
                    break;
                case 40 when __wt == WireType.Varint:
                    v_FieldOn = r.ReadBool();
                    break;
                case 41 when __wt == WireType.Len:
                    v_HoldParts.Add(r.ReadString());
                    break;
                case 42 when __wt == WireType.Fixed64:
                    v_RestoreHold.Add(r.ReadDouble());
                    break;
                case 43 when __wt == WireType.Varint:
                    v_Npc = r.ReadBool();
                    break;
                case 44 when __wt == WireType.Varint:
                    v_Protected = r.ReadBool();
                    break;
                case 45 when __wt == WireType.Len:
                    v_Warlord = r.ReadString();
                    break;
                case 46 when __wt == WireType.Varint:
                    v_AnchorsTotal = r.ReadInt32();
                    break;
                case 47 when __wt == WireType.Varint:
                    v_AnchorsCut = r.ReadInt32();
                    break;
                default:
                    r.Skip(__wt);
                    break;
            }
        }
        // Every array property of the result is built with ToArray and is therefore non-null, even
        // when its field never appeared.
        return new So.Contracts.FortInfo { FortId = v_FortId, SystemId = v_SystemId, BodyId = v_BodyId, GateId = v_GateId, X = v_X, Y = v_Y, Size = v_Size, Look = v_Look, State = v_State, Dark = v_Dark, Model = v_Model, OwnerName = v_OwnerName, YouOwn = v_YouOwn, YourSide = v_YourSide, Layers = v_Layers.ToArray(), SiteHealth = v_SiteHealth, Done = v_Done, Attacking = v_Attacking, Parts = v_Parts.ToArray(), Builders = v_Builders, AssemblySeconds = v_AssemblySeconds, RestoreBill = v_RestoreBill.ToArray(), RestoreCredits = v_RestoreCredits, RepairBill = v_RepairBill.ToArray(), UpkeepPerWeek = v_UpkeepPerWeek, ArrearsSeconds = v_ArrearsSeconds, Contributions = v_Contributions.ToArray(), Function = v_Function, Modules = v_Modules.ToArray(), Slots = v_Slots, Target = v_Target, HoldFire = v_HoldFire, RailOn = v_RailOn, PlatformCap = v_PlatformCap, Covers = v_Covers, Sensors = v_Sensors, Attackers = v_Attackers, AttackerDps = v_AttackerDps, HasField = v_HasField, FieldOn = v_FieldOn, HoldParts = v_HoldParts.ToArray(), RestoreHold = v_RestoreHold.ToArray(), Npc = v_Npc, Protected = v_Protected, Warlord = v_Warlord, AnchorsTotal = v_AnchorsTotal, AnchorsCut = v_AnchorsCut };
    }

    /// <summary>
    /// Runs all eleven length limits first, then validates each element of the five message arrays.
    /// An over-long Parts array is therefore reported before any fault inside a part.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.FortInfo m)
    {
        if (m.Model is { Length: > 64 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "Model", "max_length");
        if (m.OwnerName is { Length: > 64 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "OwnerName", "max_length");
        // For example, four Layers entries exceed the limit of 3 and return ("FortInfo", "Layers",
        // "max_length").
        if (m.Layers is { Length: > 3 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "Layers", "max_length");
        if (m.Parts is { Length: > 12 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "Parts", "max_length");
        if (m.RestoreBill is { Length: > 16 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "RestoreBill", "max_length");
        if (m.RepairBill is { Length: > 16 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "RepairBill", "max_length");
        if (m.Contributions is { Length: > 16 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "Contributions", "max_length");
        if (m.Function is { Length: > 64 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "Function", "max_length");
        if (m.Modules is { Length: > 6 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "Modules", "max_length");
        if (m.HoldParts is { Length: > 24 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "HoldParts", "max_length");
        if (m.RestoreHold is { Length: > 16 }) return new ContractViolation(nameof(So.Contracts.FortInfo), "RestoreHold", "max_length");
        // Element checks call the matching Validate overload and pass its violation straight
        // through. A 33-character Role in a part returns ("FortPartLine", "Role", "max_length"),
        // naming the inner type rather than FortInfo.
        if (m.Parts is not null)
            foreach (var __x in m.Parts)
                { var __v = Validate(__x); if (__v is not null) return __v; }
        if (m.RestoreBill is not null)
            foreach (var __x in m.RestoreBill)
                { var __v = Validate(__x); if (__v is not null) return __v; }
        if (m.RepairBill is not null)
            foreach (var __x in m.RepairBill)
                { var __v = Validate(__x); if (__v is not null) return __v; }
        if (m.Contributions is not null)
            foreach (var __x in m.Contributions)
                { var __v = Validate(__x); if (__v is not null) return __v; }
        if (m.Modules is not null)
            foreach (var __x in m.Modules)
                { var __v = Validate(__x); if (__v is not null) return __v; }
        return null;
    }

    /// <summary>
    /// Encodes one module line. Slot 0 and a null or empty Item are both omitted.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.FortModuleLine m)
    {
        if (m.Slot != 0)
            w.WriteInt32(1, m.Slot);
        if (!string.IsNullOrEmpty(m.Item))
            w.WriteString(2, m.Item);
    }

    /// <summary>
    /// Decodes one module line. It is called by ReadFortInfo on each field-29 slice, and a missing
    /// Slot reads as 0.
    /// </summary>
    public static So.Contracts.FortModuleLine ReadFortModuleLine(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        int v_Slot = 0;
        string v_Item = "";
        while (r.TryReadTag(out var __f, out var __wt)) {
            switch (__f) {
                case 1 when __wt == WireType.Varint:
                    v_Slot = r.ReadInt32();
                    break;
                case 2 when __wt == WireType.Len:
                    v_Item = r.ReadString();
                    break;
                default:
                    r.Skip(__wt);
                    break;
            }
        }
        return new So.Contracts.FortModuleLine { Slot = v_Slot, Item = v_Item };
    }

    /// <summary>
    /// An Item over 64 characters fails, while null passes. FortInfo reaches this check for each
    /// entry of Modules.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.FortModuleLine m)
    {
        if (m.Item is { Length: > 64 }) return new ContractViolation(nameof(So.Contracts.FortModuleLine), "Item", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes one part line. The two flags are written only when true, so an undelivered, unfitted
    /// part carries just its strings.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.FortPartLine m)
    {
        if (!string.IsNullOrEmpty(m.Role))
            w.WriteString(1, m.Role);
        if (!string.IsNullOrEmpty(m.Item))
            w.WriteString(2, m.Item);
        if (m.Delivered)
            w.WriteBool(3, m.Delivered);
        if (m.Fitted)
            w.WriteBool(4, m.Fitted);
    }

    /// <summary>
    /// Decodes one part line from a field-19 slice of FortInfo. Absent flags read as false, and
    /// absent strings read as "".
    /// </summary>
    public static So.Contracts.FortPartLine ReadFortPartLine(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string v_Role = "";
        string v_Item = "";
        bool v_Delivered = false;
        bool v_Fitted = false;
        while (r.TryReadTag(out var __f, out var __wt)) {
            switch (__f) {
                case 1 when __wt == WireType.Len:
                    v_Role = r.ReadString();
                    break;
                case 2 when __wt == WireType.Len:
                    v_Item = r.ReadString();
                    break;
                case 3 when __wt == WireType.Varint:
                    v_Delivered = r.ReadBool();
                    break;
                case 4 when __wt == WireType.Varint:
                    v_Fitted = r.ReadBool();
                    break;
                default:
                    r.Skip(__wt);
                    break;
            }
        }
        return new So.Contracts.FortPartLine { Role = v_Role, Item = v_Item, Delivered = v_Delivered, Fitted = v_Fitted };
    }

    /// <summary>
    /// Role is capped at 32 characters and Item at 64. Role is checked first, so a part with both
    /// too long reports Role.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.FortPartLine m)
    {
        if (m.Role is { Length: > 32 }) return new ContractViolation(nameof(So.Contracts.FortPartLine), "Role", "max_length");
        if (m.Item is { Length: > 64 }) return new ContractViolation(nameof(So.Contracts.FortPartLine), "Item", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes a FortView: the system id, then each FortInfo as its own length-delimited field 2,
    /// written through the FortInfo overload above.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.FortView m)
    {
        if (m.SystemId != 0U)
            w.WriteUInt32(1, m.SystemId);
        if (m.Forts is { Length: > 0 })
            for (int __i = 0; __i < m.Forts.Length; __i++)
                w.WriteMessage(2, m.Forts[__i], static (s, x) => Wire.Write(s, x));
    }

    /// <summary>
    /// Decodes a FortView. Each field-2 slice becomes one FortInfo, and Forts is an empty array
    /// when none arrived.
    /// </summary>
    public static So.Contracts.FortView ReadFortView(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint v_SystemId = 0U;
        var v_Forts = new System.Collections.Generic.List<So.Contracts.FortInfo>();
        while (r.TryReadTag(out var __f, out var __wt)) {
            switch (__f) {
                case 1 when __wt == WireType.Varint:
                    v_SystemId = r.ReadUInt32();
                    break;
                case 2 when __wt == WireType.Len:
                    // ReadFortInfo receives only this fort's bytes, so its nested lists and skips
                    // stay inside that slice.
                    v_Forts.Add(Wire.ReadFortInfo(r.ReadBytesSpan()));
                    break;
                default:
                    r.Skip(__wt);
                    break;
            }
        }
        return new So.Contracts.FortView { SystemId = v_SystemId, Forts = v_Forts.ToArray() };
    }

    /// <summary>
    /// Validation runs in three levels. The fort count is checked first (over 32 fails), then each
    /// FortInfo, which in turn checks its parts, bills, contributions and modules. The first
    /// violation at any depth is returned unchanged.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.FortView m)
    {
        if (m.Forts is { Length: > 32 }) return new ContractViolation(nameof(So.Contracts.FortView), "Forts", "max_length");
        if (m.Forts is not null)
            foreach (var __x in m.Forts)
                { var __v = Validate(__x); if (__v is not null) return __v; }
        return null;
    }

    /// <summary>
    /// CommandId is the only field. A Guid.Empty id writes nothing, so the encoded message is
    /// empty.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.FoundStation m)
    {
        if (m.CommandId != System.Guid.Empty)
            w.WriteGuid(1, m.CommandId);
    }

    /// <summary>
    /// Decodes a FoundStation. An empty payload or one without field 1 yields Guid.Empty as the
    /// CommandId.
    /// </summary>
    public static So.Contracts.FoundStation ReadFoundStation(System.ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid v_CommandId = default;
        // The Guid is read only from a length-delimited field 1. Any other tag, including field 1
        // with another wire type, is skipped.
        while (r.TryReadTag(out var __f, out var __wt)) {
            switch (__f) {
                case 1 when __wt == WireType.Len:
                    v_CommandId = r.ReadGuid();
                    break;
                default:
                    r.Skip(__wt);
                    break;
            }
        }
        return new So.Contracts.FoundStation { CommandId = v_CommandId };
    }

    /// <summary>
    /// FoundStation has no limited fields, so this returns null for every input. It still lets
    /// callers validate every message type the same way.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.FoundStation m)
    {
        return null;
    }

    /// <summary>
    /// Encodes a FriendInfo using the same rule as the other Write methods: null or empty strings,
    /// false flags and a zero SystemId are omitted.
    /// </summary>
    public static void Write(ProtoWriter w, So.Contracts.FriendInfo m)
    {
        if (!string.IsNullOrEmpty(m.Name))
            w.WriteString(1, m.Name);
        if (m.Mutual)
            w.WriteBool(2, m.Mutual);
        if (m.Online)
            w.WriteBool(3, m.Online);
        if (m.SystemId != 0U)
            w.WriteUInt32(4, m.SystemId);
        // DockedAt is field 5. It is written last and only when it holds at least one character.
        if (!string.IsNullOrEmpty(m.DockedAt))
            w.WriteString(5, m.DockedAt);
    }
}
