using So.Contracts;
using System;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Writes, reads and validates SetInsurance, which holds a command id, a fleet number and three
    /// boolean options. Each flag is sent only when true, so a record with all three flags false
    /// carries just the id and the fleet. The reader restores missing flags as false, so on the
    /// wire false can't be told apart from not sent. Validate has nothing to check and always
    /// returns null.
    /// </summary>
    public static void Write(ProtoWriter w, SetInsurance m)
    {
        if (m.CommandId != Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        if (m.FleetId != 0) { w.WriteUInt32(2, m.FleetId); }
        if (m.KeepInsured) { w.WriteBool(3, m.KeepInsured); }
        if (m.PvpCover) { w.WriteBool(4, m.PvpCover); }
        if (m.ReplaceIfUninsured) { w.WriteBool(5, m.ReplaceIfUninsured); }
    }

    public static SetInsurance ReadSetInsurance(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        uint f2 = 0;
        bool f3 = false;
        bool f4 = false;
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
                    if (wt == WireType.Varint) { f2 = r.ReadUInt32(); break; }
                    r.Skip(wt);
                    break;
                case 3:
                    // ReadBool is used only for varint tags. A flag sent under another wire type
                    // is skipped and stays false.
                    if (wt == WireType.Varint) { f3 = r.ReadBool(); break; }
                    r.Skip(wt);
                    break;
                case 4:
                    if (wt == WireType.Varint) { f4 = r.ReadBool(); break; }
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
        return new SetInsurance { CommandId = f1, FleetId = f2, KeepInsured = f3, PvpCover = f4, ReplaceIfUninsured = f5 };
    }

    public static ContractViolation? Validate(SetInsurance m)
    {
        return null;
    }
}
