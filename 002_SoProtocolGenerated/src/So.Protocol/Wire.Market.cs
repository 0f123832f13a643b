/*
 * Encodes, decodes and checks market, mail, logout and weapon messages in a protobuf-style wire
 * format, with Write, Read and Validate overloads per message type in this part of the Wire class.
 * Write emits fields in ascending field-number order through a ProtoWriter and leaves out any
 * field holding its default, so absent fields must be read as defaults. Each Read walks the tags
 * of a byte span with a ProtoReader, keeps values whose wire type matches, skips the rest, and
 * builds the message once after the loop. Nested messages travel as length-delimited records
 * decoded by handing the sub-span to the matching Read method, and Validate recurses into those
 * same nested lists to enforce length caps.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
  #region message So.Contracts.LockTargets

  /// <summary>
  /// Caps Ships at three entries; a null array passes, and four entries produce a max_length
  /// violation naming LockTargets and Ships. Returning null means the message is acceptable, the
  /// convention every Validate overload here follows.
  /// </summary>
  public static ContractViolation Validate(LockTargets m)
    {
        { uint[] _v = m.Ships; if (_v != null && _v.Length > 3) return new ContractViolation("LockTargets", "Ships", "max_length"); }
        return null;
    }


#endregion
  #region message So.Contracts.LogoutStatus

  /// <summary>
  /// Only true flags and a nonzero CalmAtTick are written, so an all-default status encodes to zero
  /// bytes and still reads back equal, because ReadLogoutStatus starts every field at the same
  /// default.
  /// </summary>
  public static void Write(ProtoWriter w, LogoutStatus m)
    {
        if (m.Stays) w!.WriteBool(1, m.Stays);
        if (m.CalmAtTick != 0L) w!.WriteInt64(2, m.CalmAtTick);
        if (m.Disabled) w!.WriteBool(3, m.Disabled);
        if (m.Rejoined) w!.WriteBool(4, m.Rejoined);
    }
    /// <summary>
    /// Fields are decoded into locals and the object is built only after the loop, so a repeated
    /// tag simply overwrites the earlier value: two field 2 records carrying 5 then 9 yield
    /// CalmAtTick 9.
    /// </summary>
    public static LogoutStatus ReadLogoutStatus(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        bool f1 = default;
        long f2 = 0L;
        bool f3 = default;
        bool f4 = default;
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                // A known field number with an unexpected wire type jumps to the default branch
                // and is skipped, leaving the local at its default instead of misreading the
                // payload.
                case 1: if (wt == WireType.Varint) { f1 = r.ReadBool(); break; } goto default;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadInt64(); break; } goto default;
                case 3: if (wt == WireType.Varint) { f3 = r.ReadBool(); break; } goto default;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadBool(); break; } goto default;
                // Field numbers with no case land here too and are skipped by wire type, so
                // records carrying extra field numbers still decode.
                default: r.Skip(wt); break;
            }
        }
        return new LogoutStatus { Stays = f1, CalmAtTick = f2, Disabled = f3, Rejoined = f4 };
    }


    /// <summary>
    /// LogoutStatus has no length-bounded fields, so this overload always returns null.
    /// </summary>
    public static ContractViolation Validate(LogoutStatus m)
    {
        return null;
    }


#endregion
  #region message So.Contracts.LogoutSummary

  /// <summary>
  /// Reports is written as one length-delimited field 5 record per element, in array order, with
  /// the static lambda selecting the FleetReport overload of Write; a null or empty array emits
  /// nothing.
  /// </summary>
  public static void Write(ProtoWriter w, LogoutSummary m)
    {
        if (m.SinceUnix != 0L) w!.WriteInt64(1, m.SinceUnix);
        if (m.Deliveries != 0) w!.WriteInt32(2, m.Deliveries);
        // Doubles are compared to zero, so both 0.0 and -0.0 are omitted and decode as 0.0, while
        // NaN is not equal to zero and is written.
        if (m.TonnesDelivered != 0d) w!.WriteDouble(3, m.TonnesDelivered);
        if (m.Losses != 0) w!.WriteInt32(4, m.Losses);
        { var _seq = m.Reports; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(5, _il, static (ProtoWriter _w, FleetReport _v) => Write(_w, _v)); }
    }
    public static LogoutSummary ReadLogoutSummary(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        long f1 = 0L;
        int f2 = 0;
        double f3 = 0d;
        int f4 = 0;
        // Repeated records accumulate here in arrival order; because the list exists from the
        // start, a summary with no field 5 records reads back with an empty Reports array, never
        // null.
        var f5 = new List<FleetReport>();
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                case 1: if (wt == WireType.Varint) { f1 = r.ReadInt64(); break; } goto default;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadInt32(); break; } goto default;
                case 3: if (wt == WireType.Fixed64) { f3 = r.ReadDouble(); break; } goto default;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadInt32(); break; } goto default;
                // ReadBytesSpan yields just this record's payload, so ReadFleetReport decodes only
                // that report's bytes and the outer loop resumes after it.
                case 5: if (wt == WireType.Len) { f5.Add(ReadFleetReport(r.ReadBytesSpan())); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        return new LogoutSummary { SinceUnix = f1, Deliveries = f2, TonnesDelivered = f3, Losses = f4, Reports = f5.ToArray() };
    }


    /// <summary>
    /// Reports is checked against the 64-entry cap before any single report is validated, and the
    /// first violation found is returned; a null Reports array passes both checks.
    /// </summary>
    public static ContractViolation Validate(LogoutSummary m)
    {
        { var _v = m.Reports; if (_v != null && _v.Length > 64) return new ContractViolation("LogoutSummary", "Reports", "max_length"); }
        if (m.Reports != null) foreach (var _e in m.Reports) { var _vio = Validate(_e); if (_vio != null) return _vio; }
        return null;
    }


#endregion
  #region message So.Contracts.LotItemInfo

  public static void Write(ProtoWriter w, LotItemInfo m)
    {
        // string.IsNullOrEmpty leaves out both null and empty strings, and the reader restores
        // either as an empty string, so a null Item comes back as "" after a round trip.
        if (!string.IsNullOrEmpty(m.Item)) w!.WriteString(1, m.Item);
        if (!string.IsNullOrEmpty(m.Name)) w!.WriteString(2, m.Name);
        if (m.Quantity != 0d) w!.WriteDouble(3, m.Quantity);
    }
    public static LotItemInfo ReadLotItemInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string f1 = "";
        string f2 = "";
        double f3 = 0d;
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadString(); break; } goto default;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); break; } goto default;
                case 3: if (wt == WireType.Fixed64) { f3 = r.ReadDouble(); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        return new LotItemInfo { Item = f1, Name = f2, Quantity = f3 };
    }


    /// <summary>
    /// Limits count string.Length in UTF-16 code units, not encoded bytes: a 64-character Item
    /// passes and 65 fails, and Item is checked before Name so only the Item violation is reported
    /// when both are too long.
    /// </summary>
    public static ContractViolation Validate(LotItemInfo m)
    {
        if (m.Item != null && m.Item.Length > 64) return new ContractViolation("LotItemInfo", "Item", "max_length");
        if (m.Name != null && m.Name.Length > 48) return new ContractViolation("LotItemInfo", "Name", "max_length");
        return null;
    }


#endregion
  #region message So.Contracts.MagazineInfo

  public static void Write(ProtoWriter w, MagazineInfo m)
    {
        if (m.Shots != 0) w!.WriteInt32(1, m.Shots);
        if (m.Full != 0) w!.WriteInt32(2, m.Full);
        if (m.Reserve != 0) w!.WriteInt32(3, m.Reserve);
        if (m.ReloadTicks != 0) w!.WriteInt32(4, m.ReloadTicks);
        if (!string.IsNullOrEmpty(m.Item)) w!.WriteString(5, m.Item);
        if (m.Grown) w!.WriteBool(6, m.Grown);
    }
    public static MagazineInfo ReadMagazineInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        int f1 = 0;
        int f2 = 0;
        int f3 = 0;
        int f4 = 0;
        string f5 = "";
        bool f6 = default;
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                case 1: if (wt == WireType.Varint) { f1 = r.ReadInt32(); break; } goto default;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadInt32(); break; } goto default;
                case 3: if (wt == WireType.Varint) { f3 = r.ReadInt32(); break; } goto default;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadInt32(); break; } goto default;
                case 5: if (wt == WireType.Len) { f5 = r.ReadString(); break; } goto default;
                case 6: if (wt == WireType.Varint) { f6 = r.ReadBool(); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        return new MagazineInfo { Shots = f1, Full = f2, Reserve = f3, ReloadTicks = f4, Item = f5, Grown = f6 };
    }


    /// <summary>
    /// Only Item is bounded, at 48 characters; the integer counters carry no range checks here, so
    /// negative Shots or Reserve values pass.
    /// </summary>
    public static ContractViolation Validate(MagazineInfo m)
    {
        if (m.Item != null && m.Item.Length > 48) return new ContractViolation("MagazineInfo", "Item", "max_length");
        return null;
    }


#endregion
  #region message So.Contracts.MagazineStatus

  /// <summary>
  /// Ship is written first, then each MagazineInfo as its own field 2 record; ReadMagazineStatus
  /// collects them back into an array in the same order.
  /// </summary>
  public static void Write(ProtoWriter w, MagazineStatus m)
    {
        if (m.Ship != 0u) w!.WriteUInt32(1, m.Ship);
        { var _seq = m.Weapons; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(2, _il, static (ProtoWriter _w, MagazineInfo _v) => Write(_w, _v)); }
    }
    public static MagazineStatus ReadMagazineStatus(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint f1 = 0u;
        var f2 = new List<MagazineInfo>();
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                case 1: if (wt == WireType.Varint) { f1 = r.ReadUInt32(); break; } goto default;
                case 2: if (wt == WireType.Len) { f2.Add(ReadMagazineInfo(r.ReadBytesSpan())); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        return new MagazineStatus { Ship = f1, Weapons = f2.ToArray() };
    }


    /// <summary>
    /// Weapons is capped at 64 entries, then each entry is validated through the MagazineInfo
    /// overload and the first failing entry's violation is returned.
    /// </summary>
    public static ContractViolation Validate(MagazineStatus m)
    {
        { var _v = m.Weapons; if (_v != null && _v.Length > 64) return new ContractViolation("MagazineStatus", "Weapons", "max_length"); }
        if (m.Weapons != null) foreach (var _e in m.Weapons) { var _vio = Validate(_e); if (_vio != null) return _vio; }
        return null;
    }


#endregion
  #region message So.Contracts.MailView

  /// <summary>
  /// Four repeated message lists and two counters are written in field-number order; each list
  /// element becomes its own length-delimited record and the static lambdas pick the element type's
  /// Write overload.
  /// </summary>
  public static void Write(ProtoWriter w, MailView m)
    {
        { var _seq = m.Parcels; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(1, _il, static (ProtoWriter _w, ParcelInfo _v) => Write(_w, _v)); }
        { var _seq = m.Custody; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(2, _il, static (ProtoWriter _w, CustodyInfo _v) => Write(_w, _v)); }
        { var _seq = m.SupplyOrders; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(3, _il, static (ProtoWriter _w, SupplyOrderInfo _v) => Write(_w, _v)); }
        if (m.SupplyLimit != 0) w!.WriteInt32(4, m.SupplyLimit);
        if (m.PlanetLimit != 0) w!.WriteInt32(5, m.PlanetLimit);
        { var _seq = m.Relocations; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(6, _il, static (ProtoWriter _w, RelocationInfo _v) => Write(_w, _v)); }
    }
    /// <summary>
    /// Records of different lists may arrive interleaved, and each list still keeps its own arrival
    /// order because every case appends only to its own list.
    /// </summary>
    public static MailView ReadMailView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var f1 = new List<ParcelInfo>();
        var f2 = new List<CustodyInfo>();
        var f3 = new List<SupplyOrderInfo>();
        int f4 = 0;
        int f5 = 0;
        var f6 = new List<RelocationInfo>();
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                case 1: if (wt == WireType.Len) { f1.Add(ReadParcelInfo(r.ReadBytesSpan())); break; } goto default;
                case 2: if (wt == WireType.Len) { f2.Add(ReadCustodyInfo(r.ReadBytesSpan())); break; } goto default;
                case 3: if (wt == WireType.Len) { f3.Add(ReadSupplyOrderInfo(r.ReadBytesSpan())); break; } goto default;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadInt32(); break; } goto default;
                case 5: if (wt == WireType.Varint) { f5 = r.ReadInt32(); break; } goto default;
                case 6: if (wt == WireType.Len) { f6.Add(ReadRelocationInfo(r.ReadBytesSpan())); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        // Every list becomes an array even when empty, so a MailView read from zero bytes has four
        // empty arrays and both limits at zero.
        return new MailView { Parcels = f1.ToArray(), Custody = f2.ToArray(), SupplyOrders = f3.ToArray(), SupplyLimit = f4, PlanetLimit = f5, Relocations = f6.ToArray() };
    }


    /// <summary>
    /// The caps differ, 64, 64, 32 and 16, and all are checked before any element, so a view with
    /// 17 relocations reports Relocations even if an earlier parcel is also invalid.
    /// </summary>
    public static ContractViolation Validate(MailView m)
    {
        { var _v = m.Parcels; if (_v != null && _v.Length > 64) return new ContractViolation("MailView", "Parcels", "max_length"); }
        { var _v = m.Custody; if (_v != null && _v.Length > 64) return new ContractViolation("MailView", "Custody", "max_length"); }
        { var _v = m.SupplyOrders; if (_v != null && _v.Length > 32) return new ContractViolation("MailView", "SupplyOrders", "max_length"); }
        { var _v = m.Relocations; if (_v != null && _v.Length > 16) return new ContractViolation("MailView", "Relocations", "max_length"); }
        // Element checks then run list by list in field order, stopping at the first violation
        // returned by the element's Validate overload.
        if (m.Parcels != null) foreach (var _e in m.Parcels) { var _vio = Validate(_e); if (_vio != null) return _vio; }
        if (m.Custody != null) foreach (var _e in m.Custody) { var _vio = Validate(_e); if (_vio != null) return _vio; }
        if (m.SupplyOrders != null) foreach (var _e in m.SupplyOrders) { var _vio = Validate(_e); if (_vio != null) return _vio; }
        if (m.Relocations != null) foreach (var _e in m.Relocations) { var _vio = Validate(_e); if (_vio != null) return _vio; }
        return null;
    }


#endregion
  #region message So.Contracts.MakerLine

  /// <summary>
  /// Price, BuyBack and GateCost go out as 64-bit varints and Hours as a fixed 64-bit double; each
  /// of the ten fields is omitted when it equals its type's default.
  /// </summary>
  public static void Write(ProtoWriter w, MakerLine m)
    {
        if (!string.IsNullOrEmpty(m.Module)) w!.WriteString(1, m.Module);
        if (!string.IsNullOrEmpty(m.Maker)) w!.WriteString(2, m.Maker);
        if (m.Tier != 0) w!.WriteInt32(3, m.Tier);
        if (m.Price != 0L) w!.WriteInt64(4, m.Price);
        if (m.BuyBack != 0L) w!.WriteInt64(5, m.BuyBack);
        if (m.Stock != 0) w!.WriteInt32(6, m.Stock);
        if (m.GateCost != 0L) w!.WriteInt64(7, m.GateCost);
        if (m.Hours != 0d) w!.WriteDouble(8, m.Hours);
        if (!string.IsNullOrEmpty(m.Locked)) w!.WriteString(9, m.Locked);
        if (!string.IsNullOrEmpty(m.FitGate)) w!.WriteString(10, m.FitGate);
    }
    public static MakerLine ReadMakerLine(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string f1 = "";
        string f2 = "";
        int f3 = 0;
        long f4 = 0L;
        long f5 = 0L;
        int f6 = 0;
        long f7 = 0L;
        double f8 = 0d;
        string f9 = "";
        string f10 = "";
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadString(); break; } goto default;
                case 2: if (wt == WireType.Len) { f2 = r.ReadString(); break; } goto default;
                // Tier, Stock and the long fields all expect Varint, so a Fixed64 record under
                // those numbers falls through to the skip branch and the field stays zero.
                case 3: if (wt == WireType.Varint) { f3 = r.ReadInt32(); break; } goto default;
                case 4: if (wt == WireType.Varint) { f4 = r.ReadInt64(); break; } goto default;
                case 5: if (wt == WireType.Varint) { f5 = r.ReadInt64(); break; } goto default;
                case 6: if (wt == WireType.Varint) { f6 = r.ReadInt32(); break; } goto default;
                case 7: if (wt == WireType.Varint) { f7 = r.ReadInt64(); break; } goto default;
                case 8: if (wt == WireType.Fixed64) { f8 = r.ReadDouble(); break; } goto default;
                case 9: if (wt == WireType.Len) { f9 = r.ReadString(); break; } goto default;
                case 10: if (wt == WireType.Len) { f10 = r.ReadString(); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        return new MakerLine { Module = f1, Maker = f2, Tier = f3, Price = f4, BuyBack = f5, Stock = f6, GateCost = f7, Hours = f8, Locked = f9, FitGate = f10 };
    }


    /// <summary>
    /// Module, Locked and FitGate share a 64-character cap and Maker has 48; checks run Module,
    /// Maker, Locked, FitGate, so only the first overlong field is reported.
    /// </summary>
    public static ContractViolation Validate(MakerLine m)
    {
        if (m.Module != null && m.Module.Length > 64) return new ContractViolation("MakerLine", "Module", "max_length");
        if (m.Maker != null && m.Maker.Length > 48) return new ContractViolation("MakerLine", "Maker", "max_length");
        if (m.Locked != null && m.Locked.Length > 64) return new ContractViolation("MakerLine", "Locked", "max_length");
        if (m.FitGate != null && m.FitGate.Length > 64) return new ContractViolation("MakerLine", "FitGate", "max_length");
        return null;
    }


#endregion
  #region message So.Contracts.MakerOrderInfo

  /// <summary>
  /// ReadyUnix is written as a varint and ShortUnits as a fixed 64-bit double, matching the
  /// wire-type checks in ReadMakerOrderInfo.
  /// </summary>
  public static void Write(ProtoWriter w, MakerOrderInfo m)
    {
        if (!string.IsNullOrEmpty(m.Module)) w!.WriteString(1, m.Module);
        if (m.ReadyUnix != 0L) w!.WriteInt64(2, m.ReadyUnix);
        if (m.ShortUnits != 0d) w!.WriteDouble(3, m.ShortUnits);
    }
    public static MakerOrderInfo ReadMakerOrderInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string f1 = "";
        long f2 = 0L;
        double f3 = 0d;
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadString(); break; } goto default;
                case 2: if (wt == WireType.Varint) { f2 = r.ReadInt64(); break; } goto default;
                case 3: if (wt == WireType.Fixed64) { f3 = r.ReadDouble(); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        return new MakerOrderInfo { Module = f1, ReadyUnix = f2, ShortUnits = f3 };
    }


    /// <summary>
    /// Only Module is bounded, at 64 characters.
    /// </summary>
    public static ContractViolation Validate(MakerOrderInfo m)
    {
        if (m.Module != null && m.Module.Length > 64) return new ContractViolation("MakerOrderInfo", "Module", "max_length");
        return null;
    }


#endregion
  #region message So.Contracts.MarketLine

  /// <summary>
  /// Most fields are doubles; a zero Ask, Bid or other double is omitted and read back as zero, so
  /// zero and absent look the same to the reader.
  /// </summary>
  public static void Write(ProtoWriter w, MarketLine m)
    {
        if (!string.IsNullOrEmpty(m.Commodity)) w!.WriteString(1, m.Commodity);
        if (m.Ask != 0d) w!.WriteDouble(2, m.Ask);
        if (m.Bid != 0d) w!.WriteDouble(3, m.Bid);
        if (m.Demand != 0d) w!.WriteDouble(4, m.Demand);
        if (m.Stock != 0d) w!.WriteDouble(5, m.Stock);
        if (m.Trend != 0) w!.WriteInt32(6, m.Trend);
        if (m.LoadPush != 0d) w!.WriteDouble(7, m.LoadPush);
        if (m.Room != 0d) w!.WriteDouble(8, m.Room);
        if (!string.IsNullOrEmpty(m.Variant)) w!.WriteString(9, m.Variant);
        if (!string.IsNullOrEmpty(m.Formation)) w!.WriteString(10, m.Formation);
        if (!string.IsNullOrEmpty(m.Standout)) w!.WriteString(11, m.Standout);
    }
    public static MarketLine ReadMarketLine(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string f1 = "";
        double f2 = 0d;
        double f3 = 0d;
        double f4 = 0d;
        double f5 = 0d;
        int f6 = 0;
        double f7 = 0d;
        double f8 = 0d;
        string f9 = "";
        string f10 = "";
        string f11 = "";
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                case 1: if (wt == WireType.Len) { f1 = r.ReadString(); break; } goto default;
                case 2: if (wt == WireType.Fixed64) { f2 = r.ReadDouble(); break; } goto default;
                case 3: if (wt == WireType.Fixed64) { f3 = r.ReadDouble(); break; } goto default;
                case 4: if (wt == WireType.Fixed64) { f4 = r.ReadDouble(); break; } goto default;
                case 5: if (wt == WireType.Fixed64) { f5 = r.ReadDouble(); break; } goto default;
                case 6: if (wt == WireType.Varint) { f6 = r.ReadInt32(); break; } goto default;
                case 7: if (wt == WireType.Fixed64) { f7 = r.ReadDouble(); break; } goto default;
                case 8: if (wt == WireType.Fixed64) { f8 = r.ReadDouble(); break; } goto default;
                case 9: if (wt == WireType.Len) { f9 = r.ReadString(); break; } goto default;
                case 10: if (wt == WireType.Len) { f10 = r.ReadString(); break; } goto default;
                case 11: if (wt == WireType.Len) { f11 = r.ReadString(); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        return new MarketLine { Commodity = f1, Ask = f2, Bid = f3, Demand = f4, Stock = f5, Trend = f6, LoadPush = f7, Room = f8, Variant = f9, Formation = f10, Standout = f11 };
    }


    /// <summary>
    /// String caps differ per field: 64 for Commodity, 96 for Variant and Standout, and 24 for
    /// Formation, checked in that order.
    /// </summary>
    public static ContractViolation Validate(MarketLine m)
    {
        if (m.Commodity != null && m.Commodity.Length > 64) return new ContractViolation("MarketLine", "Commodity", "max_length");
        if (m.Variant != null && m.Variant.Length > 96) return new ContractViolation("MarketLine", "Variant", "max_length");
        if (m.Formation != null && m.Formation.Length > 24) return new ContractViolation("MarketLine", "Formation", "max_length");
        if (m.Standout != null && m.Standout.Length > 96) return new ContractViolation("MarketLine", "Standout", "max_length");
        return null;
    }


#endregion
  #region message So.Contracts.MarketQuery

  /// <summary>
  /// CommandId is left out when it equals Guid.Empty, so a query with no command id encodes to zero
  /// bytes.
  /// </summary>
  public static void Write(ProtoWriter w, MarketQuery m)
    {
        if (m.CommandId != System.Guid.Empty) w!.WriteGuid(1, m.CommandId);
    }
    public static MarketQuery ReadMarketQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        System.Guid f1 = default;
        while (r.TryReadTag(out var fn, out var wt))
        {
            switch (fn)
            {
                // The Guid arrives as a length-delimited field; with no field 1 the id stays at
                // default, which is Guid.Empty.
                case 1: if (wt == WireType.Len) { f1 = r.ReadGuid(); break; } goto default;
                default: r.Skip(wt); break;
            }
        }
        return new MarketQuery { CommandId = f1 };
    }


    /// <summary>
    /// A single Guid carries no length limit, so this always returns null.
    /// </summary>
    public static ContractViolation Validate(MarketQuery m)
    {
        return null;
    }


#endregion
  #region message So.Contracts.MarketView

  /// <summary>
  /// Scalars and repeated lists are interleaved by field number: Lines is field 4, Hold field 5,
  /// Makers 11 and Orders 12, each element written as its own record between the scalar fields
  /// around it.
  /// </summary>
  public static void Write(ProtoWriter w, MarketView m)
    {
        if (m.SystemId != 0u) w!.WriteUInt32(1, m.SystemId);
        if (m.BodyId != 0u) w!.WriteUInt32(2, m.BodyId);
        // Class is compared to its enum default and written as its int value, so the default
        // member is never encoded and an absent field 3 stands for that default.
        if (m.Class != default) w!.WriteInt32(3, (int)m.Class);
        { var _seq = m.Lines; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(4, _il, static (ProtoWriter _w, MarketLine _v) => Write(_w, _v)); }
        { var _seq = m.Hold; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(5, _il, static (ProtoWriter _w, CargoLine _v) => Write(_w, _v)); }
        if (m.HoldCapacity != 0d) w!.WriteDouble(6, m.HoldCapacity);
        if (m.SaleFee != 0d) w!.WriteDouble(7, m.SaleFee);
        // BasicListOnly is written only when true; false is the absent case.
        if (m.BasicListOnly) w!.WriteBool(8, m.BasicListOnly);
        if (m.SpeakerDiscount != 0d) w!.WriteDouble(9, m.SpeakerDiscount);
        if (!string.IsNullOrEmpty(m.LockReason)) w!.WriteString(10, m.LockReason);
        { var _seq = m.Makers; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(11, _il, static (ProtoWriter _w, MakerLine _v) => Write(_w, _v)); }
        { var _seq = m.Orders; if (_seq != null) foreach (var _il in _seq) w!.WriteMessage(12, _il, static (ProtoWriter _w, MakerOrderInfo _v) => Write(_w, _v)); }
        if (!string.IsNullOrEmpty(m.ScienceKind)) w!.WriteString(13, m.ScienceKind);
        if (!string.IsNullOrEmpty(m.TraitLine)) w!.WriteString(14, m.TraitLine);
    }

#endregion
}
