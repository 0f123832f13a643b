/*
 * Serializes a ShelterView into the shared tagged format, writing 24 fields in number order and
 * skipping each one that is zero, false, empty or its enum default. Size, Occupant and Hazard are
 * enums sent as their int values. Stash is repeated field 11, written as one nested ItemStack per
 * entry in array order.
 */
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, ShelterView m)
    {
        if (m.SiteId != 0) { w.WriteUInt32(1, m.SiteId); }
        if (m.SystemId != 0) { w.WriteUInt32(2, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(3, m.BodyId); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(4, m.Name); }
        if (m.Size != default) { w.WriteInt32(5, (int)m.Size); }
        if (m.Occupant != default) { w.WriteInt32(6, (int)m.Occupant); }
        // OccupantLive and the other flags in fields 13, 14, 16–18 and 24 are sent only when true,
        // so a false flag adds no bytes.
        if (m.OccupantLive) { w.WriteBool(7, m.OccupantLive); }
        if (m.Hazard != default) { w.WriteInt32(8, (int)m.Hazard); }
        if (m.StashTonnes != 0) { w.WriteDouble(9, m.StashTonnes); }
        if (m.StashCapacity != 0) { w.WriteDouble(10, m.StashCapacity); }
        if (m.Stash != null) {
            foreach (var item in m.Stash) { w.WriteMessage(11, item, (s, x) => Write(s, x)); }
        }
        if (m.KeepDaysLeft != 0) { w.WriteInt32(12, m.KeepDaysLeft); }
        if (m.Holdfast) { w.WriteBool(13, m.Holdfast); }
        if (m.YouOwn) { w.WriteBool(14, m.YouOwn); }
        if (!string.IsNullOrEmpty(m.OwnerName)) { w.WriteString(15, m.OwnerName); }
        if (m.Repairing) { w.WriteBool(16, m.Repairing); }
        if (m.Refuelling) { w.WriteBool(17, m.Refuelling); }
        if (m.Icy) { w.WriteBool(18, m.Icy); }
        // ClaimSteel is a double, while Bays, Platforms, Concealment and BaseConcealment are int32
        // counts. Concealment and BaseConcealment are separate fields, 22 and 23.
        if (m.ClaimSteel != 0) { w.WriteDouble(19, m.ClaimSteel); }
        if (m.Bays != 0) { w.WriteInt32(20, m.Bays); }
        if (m.Platforms != 0) { w.WriteInt32(21, m.Platforms); }
        if (m.Concealment != 0) { w.WriteInt32(22, m.Concealment); }
        if (m.BaseConcealment != 0) { w.WriteInt32(23, m.BaseConcealment); }
        if (m.Hangar) { w.WriteBool(24, m.Hangar); }
    }
}
