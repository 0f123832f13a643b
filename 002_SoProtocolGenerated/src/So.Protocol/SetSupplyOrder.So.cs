/*
 * Encodes, decodes and validates SetSupplyOrder, a ten-field command. It carries two Guids, a
 * remove flag, an item name, a double target, three 64-bit amounts and a system and body pair.
 * Write sends the fields in number order and skips any zero, false, empty or Guid.Empty value.
 * ReadSetSupplyOrder starts each local at that same default and fills it from matching tags, so
 * omitted and default values read back the same. Validate checks only the length of the item name.
 */
using So.Contracts;
using System;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, SetSupplyOrder m)
    {
        if (m.CommandId != Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        // Id is a second Guid in field 2, separate from CommandId. Both are sent only when
        // non-empty.
        if (m.Id != Guid.Empty) { w.WriteGuid(2, m.Id); }
        if (m.Remove) { w.WriteBool(3, m.Remove); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(4, m.Item); }
        // Target goes out as a Fixed64 double, while fields 6–8 go out as varint int64s. The
        // reader's wire-type checks match this exactly and skip any field whose wire type differs.
        if (m.Target != 0) { w.WriteDouble(5, m.Target); }
        if (m.MaxPrice != 0) { w.WriteInt64(6, m.MaxPrice); }
        if (m.SecondPrice != 0) { w.WriteInt64(7, m.SecondPrice); }
        if (m.Allowance != 0) { w.WriteInt64(8, m.Allowance); }
        if (m.SystemId != 0) { w.WriteUInt32(9, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(10, m.BodyId); }
    }

    public static SetSupplyOrder ReadSetSupplyOrder(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        Guid f2 = default;
        bool f3 = false;
        string f4 = "";
        double f5 = 0;
        long f6 = 0;
        long f7 = 0;
        long f8 = 0;
        uint f9 = 0;
        uint f10 = 0;
        // With an empty buffer the loop never runs, and the result has every field at its default,
        // with Item as "".
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { f1 = r.ReadGuid(); break; }
                    r.Skip(wt);
                    break;
                case 2:
                    if (wt == WireType.Len) { f2 = r.ReadGuid(); break; }
                    r.Skip(wt);
                    break;
                case 3:
                    if (wt == WireType.Varint) { f3 = r.ReadBool(); break; }
                    r.Skip(wt);
                    break;
                case 4:
                    if (wt == WireType.Len) { f4 = r.ReadString(); break; }
                    r.Skip(wt);
                    break;
                case 5:
                    if (wt == WireType.Fixed64) { f5 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 6:
                    if (wt == WireType.Varint) { f6 = r.ReadInt64(); break; }
                    r.Skip(wt);
                    break;
                case 7:
                    if (wt == WireType.Varint) { f7 = r.ReadInt64(); break; }
                    r.Skip(wt);
                    break;
                case 8:
                    if (wt == WireType.Varint) { f8 = r.ReadInt64(); break; }
                    r.Skip(wt);
                    break;
                case 9:
                    if (wt == WireType.Varint) { f9 = r.ReadUInt32(); break; }
                    r.Skip(wt);
                    break;
                case 10:
                    if (wt == WireType.Varint) { f10 = r.ReadUInt32(); break; }
                    r.Skip(wt);
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }
        return new SetSupplyOrder { CommandId = f1, Id = f2, Remove = f3, Item = f4, Target = f5, MaxPrice = f6, SecondPrice = f7, Allowance = f8, SystemId = f9, BodyId = f10 };
    }

    public static ContractViolation? Validate(SetSupplyOrder m)
    {
        // Only Item is bounded, at 64 UTF-16 chars. Negative amounts and a zero Target both pass.
        if (m.Item != null && m.Item.Length > 64) { return new ContractViolation("SetSupplyOrder", "Item", "max_length"); }
        return null;
    }
}
