/*
 * Encodes, decodes and checks a ServicesView record in a protobuf-style tag and wire-type format,
 * as one piece of the shared Wire class. Write emits fields 1–17 in number order and leaves out
 * any that hold zero or null. ReadServicesView starts every field at zero and overwrites it from
 * whichever tags arrive, so omitted fields come back as zero. Storage and Hold are repeated nested
 * ItemStack messages. Validate is a separate step, and neither Write nor the reader checks its
 * 128-item limits.
 */
using So.Contracts;
using System;
using System.Collections.Generic;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Scalars use a != 0 test, so a double of -0.0 also equals zero and is left out, and the
    /// reader then returns 0.0. NaN is not equal to zero, so it is written.
    /// </summary>
    public static void Write(ProtoWriter w, ServicesView m)
    {
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(2, m.BodyId); }
        if (m.Tier != 0) { w.WriteInt32(3, m.Tier); }
        if (m.Shield != 0) { w.WriteDouble(4, m.Shield); }
        if (m.ShieldMax != 0) { w.WriteDouble(5, m.ShieldMax); }
        if (m.Armour != 0) { w.WriteDouble(6, m.Armour); }
        if (m.ArmourMax != 0) { w.WriteDouble(7, m.ArmourMax); }
        if (m.Hull != 0) { w.WriteDouble(8, m.Hull); }
        if (m.HullMax != 0) { w.WriteDouble(9, m.HullMax); }
        if (m.DamagePercent != 0) { w.WriteDouble(10, m.DamagePercent); }
        if (m.RepairCost != 0) { w.WriteInt64(11, m.RepairCost); }
        if (m.ScrapTonnes != 0) { w.WriteDouble(12, m.ScrapTonnes); }
        if (m.ScrapCreditPerTonne != 0) { w.WriteDouble(13, m.ScrapCreditPerTonne); }
        // Each Storage entry becomes its own field-14 record holding the ItemStack encoding, so
        // order is kept. An empty array writes nothing, the same as null.
        if (m.Storage != null) {
            foreach (var item in m.Storage) { w.WriteMessage(14, item, (s, x) => Write(s, x)); }
        }
        if (m.Hold != null) {
            foreach (var item in m.Hold) { w.WriteMessage(15, item, (s, x) => Write(s, x)); }
        }
        if (m.StorageTonnes != 0) { w.WriteDouble(16, m.StorageTonnes); }
        if (m.StorageCapacity != 0) { w.WriteDouble(17, m.StorageCapacity); }
    }

    /// <summary>
    /// Reads tags until the span is used up. A scalar tag seen twice keeps the last value, while
    /// repeated fields append in arrival order.
    /// </summary>
    public static ServicesView ReadServicesView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint f1 = 0;
        uint f2 = 0;
        int f3 = 0;
        double f4 = 0;
        double f5 = 0;
        double f6 = 0;
        double f7 = 0;
        double f8 = 0;
        double f9 = 0;
        double f10 = 0;
        long f11 = 0;
        double f12 = 0;
        double f13 = 0;
        List<ItemStack> f14 = new();
        List<ItemStack> f15 = new();
        double f16 = 0;
        double f17 = 0;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    // A known field number with an unexpected wire type is skipped instead of
                    // failing, so the field stays at its default.
                    if (wt == WireType.Varint) { f1 = r.ReadUInt32(); break; }
                    r.Skip(wt);
                    break;
                case 2:
                    if (wt == WireType.Varint) { f2 = r.ReadUInt32(); break; }
                    r.Skip(wt);
                    break;
                case 3:
                    if (wt == WireType.Varint) { f3 = r.ReadInt32(); break; }
                    r.Skip(wt);
                    break;
                case 4:
                    if (wt == WireType.Fixed64) { f4 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 5:
                    if (wt == WireType.Fixed64) { f5 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 6:
                    if (wt == WireType.Fixed64) { f6 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 7:
                    if (wt == WireType.Fixed64) { f7 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 8:
                    if (wt == WireType.Fixed64) { f8 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 9:
                    if (wt == WireType.Fixed64) { f9 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 10:
                    if (wt == WireType.Fixed64) { f10 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 11:
                    if (wt == WireType.Varint) { f11 = r.ReadInt64(); break; }
                    r.Skip(wt);
                    break;
                case 12:
                    if (wt == WireType.Fixed64) { f12 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 13:
                    if (wt == WireType.Fixed64) { f13 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 14:
                    if (wt == WireType.Len)
                    {
                        // ReadBytesSpan yields the length-delimited body, which ReadItemStack
                        // decodes. Storage and Hold share this path and differ only by field
                        // number, 14 versus 15.
                        f14.Add(ReadItemStack(r.ReadBytesSpan()));
                        break;
                    }
                    r.Skip(wt);
                    break;
                case 15:
                    if (wt == WireType.Len)
                    {
                        f15.Add(ReadItemStack(r.ReadBytesSpan()));
                        break;
                    }
                    r.Skip(wt);
                    break;
                case 16:
                    if (wt == WireType.Fixed64) { f16 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                case 17:
                    if (wt == WireType.Fixed64) { f17 = r.ReadDouble(); break; }
                    r.Skip(wt);
                    break;
                // Unknown field numbers are skipped, so extra fields from a sender don't stop the
                // read.
                default:
                    r.Skip(wt);
                    break;
            }
        }
        // After reading, Storage and Hold are always non-null arrays, empty when no tags arrived.
        // Write treats an empty array and null alike.
        return new ServicesView { SystemId = f1, BodyId = f2, Tier = f3, Shield = f4, ShieldMax = f5, Armour = f6, ArmourMax = f7, Hull = f8, HullMax = f9, DamagePercent = f10, RepairCost = f11, ScrapTonnes = f12, ScrapCreditPerTonne = f13, Storage = f14.ToArray(), Hold = f15.ToArray(), StorageTonnes = f16, StorageCapacity = f17 };
    }

    /// <summary>
    /// Returns the first violation found, or null. Both 128-item length limits are checked before
    /// any nested item, so a record with 200 Storage items and a bad Hold item reports Storage
    /// max_length. Items are then checked through the ItemStack overload, Storage first and Hold
    /// second, stopping at the first failure.
    /// </summary>
    public static ContractViolation? Validate(ServicesView m)
    {
        if (m.Storage != null && m.Storage.Length > 128) { return new ContractViolation("ServicesView", "Storage", "max_length"); }
        if (m.Hold != null && m.Hold.Length > 128) { return new ContractViolation("ServicesView", "Hold", "max_length"); }
        if (m.Storage != null)
        {
            foreach (var item in m.Storage)
            {
                var nested = Validate(item);
                if (nested != null) { return nested; }
            }
        }
        if (m.Hold != null)
        {
            foreach (var item in m.Hold)
            {
                var nested = Validate(item);
                if (nested != null) { return nested; }
            }
        }
        return null;
    }
}
