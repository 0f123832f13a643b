/*
 * Encodes and decodes ShelterNotice, an enum code plus a site id, a system id and a double value,
 * in the shared tag format. The code is carried as its int value, and the enum's default is
 * omitted just like a zero number. Validate has no constraints and returns null.
 */
using So.Contracts;
using System;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, ShelterNotice m)
    {
        if (m.Code != default) { w.WriteInt32(1, (int)m.Code); }
        if (m.SiteId != 0) { w.WriteUInt32(2, m.SiteId); }
        if (m.SystemId != 0) { w.WriteUInt32(3, m.SystemId); }
        if (m.Value != 0) { w.WriteDouble(4, m.Value); }
    }

    public static ShelterNotice ReadShelterNotice(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        ShelterNoticeCode f1 = default;
        uint f2 = 0;
        uint f3 = 0;
        double f4 = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    // An out-of-range int is cast into ShelterNoticeCode unchanged, so callers can
                    // see values that have no named member.
                    if (wt == WireType.Varint) { f1 = (ShelterNoticeCode)r.ReadInt32(); break; }
                    r.Skip(wt);
                    break;
                case 2:
                    if (wt == WireType.Varint) { f2 = r.ReadUInt32(); break; }
                    r.Skip(wt);
                    break;
                case 3:
                    if (wt == WireType.Varint) { f3 = r.ReadUInt32(); break; }
                    r.Skip(wt);
                    break;
                case 4:
                    if (wt == WireType.Fixed64) { f4 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }
        // Fields that were not sent come back as the default code, 0 ids and a 0.0 value.
        return new ShelterNotice { Code = f1, SiteId = f2, SystemId = f3, Value = f4 };
    }

    public static ContractViolation? Validate(ShelterNotice m)
    {
        return null;
    }
}
