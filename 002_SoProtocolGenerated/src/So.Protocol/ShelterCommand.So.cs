/*
 * Writes, reads and validates ShelterCommand, which holds a command id, an int kind code, an item
 * name, a double quantity and an all flag. Kind is a plain int, not an enum, so any value
 * round-trips and 0 can't be told apart from absent. Validate bounds only Item, at 64 characters.
 */
using So.Contracts;
using System;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, ShelterCommand m)
    {
        if (m.CommandId != Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != 0) { w.WriteInt32(2, m.Kind); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(3, m.Item); }
        // Quantity is compared with 0 as a double, so both 0.0 and -0.0 are omitted, while a value
        // such as 0.5 is written.
        if (m.Quantity != 0) { w.WriteDouble(4, m.Quantity); }
        if (m.All) { w.WriteBool(5, m.All); }
    }

    public static ShelterCommand ReadShelterCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        int f2 = 0;
        string f3 = "";
        double f4 = 0;
        bool f5 = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { f1 = r.ReadGuid(); break; }
                    r.Skip(wt);
                    break;
                case 2:
                    // Kind is read as a varint ReadInt32, and its value is not range-checked in
                    // this file.
                    if (wt == WireType.Varint) { f2 = r.ReadInt32(); break; }
                    r.Skip(wt);
                    break;
                case 3:
                    if (wt == WireType.Len) { f3 = r.ReadString(); break; }
                    r.Skip(wt);
                    break;
                case 4:
                    if (wt == WireType.Fixed64) { f4 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 5:
                    if (wt == WireType.Varint) { f5 = r.ReadBool(); break; }
                    r.Skip(wt);
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }
        // Item is "" and not null when field 3 is absent, so the null check in Validate never
        // fires for a record that was read.
        return new ShelterCommand { CommandId = f1, Kind = f2, Item = f3, Quantity = f4, All = f5 };
    }

    public static ContractViolation? Validate(ShelterCommand m)
    {
        if (m.Item != null && m.Item.Length > 64) { return new ContractViolation("ShelterCommand", "Item", "max_length"); }
        return null;
    }
}
