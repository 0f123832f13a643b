/*
 * Encodes and decodes SetAuctionWatch, a command id Guid plus a list of filter strings in which
 * each filter is its own field-2 entry. Validate caps the list at 10 entries but sets no limit on
 * each string's length.
 */
using So.Contracts;
using System;
using System.Collections.Generic;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, SetAuctionWatch m)
    {
        // Guid.Empty counts as absent, so an empty id is not sent and reads back as default, which
        // equals Guid.Empty.
        if (m.CommandId != Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        if (m.Filters != null) {
            foreach (var item in m.Filters) { w.WriteString(2, item); }
        }
    }

    public static SetAuctionWatch ReadSetAuctionWatch(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        List<string> f2 = new();
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { f1 = r.ReadGuid(); break; }
                    r.Skip(wt);
                    break;
                case 2:
                    if (wt == WireType.Len)
                    {
                        // Filters build up in arrival order. Unlike the scalar string fields, each
                        // filter is written even when it is "", so an empty filter survives the
                        // round trip.
                        f2.Add(r.ReadString());
                        break;
                    }
                    r.Skip(wt);
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }
        return new SetAuctionWatch { CommandId = f1, Filters = f2.ToArray() };
    }

    public static ContractViolation? Validate(SetAuctionWatch m)
    {
        if (m.Filters != null && m.Filters.Length > 10) { return new ContractViolation("SetAuctionWatch", "Filters", "max_length"); }
        return null;
    }
}
