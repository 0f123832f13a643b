/*
 * Handles SetFleetOrder, made of a command id, a fleet number and a nested FleetOrderInfo. Write
 * omits a null Order, but ReadSetFleetOrder requires field 3 and throws ProtocolException when it
 * never arrives, so every record sent to this reader must carry an Order. Validate passes the work
 * to the FleetOrderInfo overload.
 */
using So.Contracts;
using System;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, SetFleetOrder m)
    {
        if (m.CommandId != Guid.Empty) { w.WriteGuid(1, m.CommandId); }
        if (m.FleetId != 0) { w.WriteUInt32(2, m.FleetId); }
        if (m.Order != null) { w.WriteMessage(3, m.Order, (s, x) => Write(s, x)); }
    }

    public static SetFleetOrder ReadSetFleetOrder(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        uint f2 = 0;
        FleetOrderInfo? f3 = null;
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
                    if (wt == WireType.Len)
                    {
                        // If field 3 appears more than once, the last copy replaces the earlier
                        // ones and is not merged with them.
                        f3 = ReadFleetOrderInfo(r.ReadBytesSpan());
                        break;
                    }
                    r.Skip(wt);
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }
        // The ?? throw runs only after the whole buffer is read, so an Order that arrives as the
        // last tag still counts.
        return new SetFleetOrder { CommandId = f1, FleetId = f2, Order = f3 ?? throw new ProtocolException("SetFleetOrder.Order is required.") };
    }

    public static ContractViolation? Validate(SetFleetOrder m)
    {
        if (m.Order != null) {
            var nested = Validate(m.Order);
            if (nested != null) { return nested; }
        }
        return null;
    }
}
