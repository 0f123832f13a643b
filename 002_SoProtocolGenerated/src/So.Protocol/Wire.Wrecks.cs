/*
 * Encodes, decodes and checks a set of protocol messages in a tag-numbered wire format, read and
 * written through ProtoReader and ProtoWriter. Each message type has three parts. A Write emits a
 * field only when it differs from its default. A Read starts every field at that default and fills
 * it from whatever tags appear in the buffer. A Validate returns the first length limit broken, or
 * null. Because defaults are never written, a message whose fields are all default encodes to
 * nothing and reads back as the same defaults. Validate runs apart from Read and Write, and
 * neither of them calls it.
 */
using System;
using System.Collections.Generic;
using So.Contracts;
using So.Protocol;

namespace So.Protocol;

public static partial class Wire {
  /// <summary>
  /// Checks Text against its 96-character limit first, then checks Entry. A 97-character Text
  /// returns a violation naming WatchAlert and Text without looking at Entry. A null Text passes,
  /// because the property pattern never matches null.
  /// </summary>
  public static ContractViolation Validate(WatchAlert m) {
    {
      var __s = m.Text;
      if (__s is { Length: > 96 })
        return new ContractViolation("WatchAlert", "Text", "max_length");
    }
    // A null Entry is skipped. Otherwise the WatchEntry overload's result is returned as it is, so
    // any violation it reports keeps its own message and field names.
    if (m.Entry is not null) {
      var __v = Validate(m.Entry);
      if (__v is not null)
        return __v;
    }
    return null;
  }
  /// <summary>
  /// Zero values are left off the wire, so Channel 0 and Value 0 cost no bytes and come back as 0
  /// from ReadWatchEntry.
  /// </summary>
  public static void Write(ProtoWriter w, WatchEntry m) {
    if (m.Channel != 0)
      w.WriteInt32(1, m.Channel);
    if (m.Value != 0)
      w.WriteInt32(2, m.Value);
  }

  public static WatchEntry ReadWatchEntry(ReadOnlySpan<byte> data) {
    // Each Read or Skip call consumes the payload of the field just tagged, so the next TryReadTag
    // lands on the following tag.
    var r = new ProtoReader(data);
    var channel = 0;
    var value = 0;
    // Reads tags until TryReadTag reports no more. Fields may arrive in any order, and a repeated
    // scalar tag overwrites the earlier value, so the last one wins.
    while (r.TryReadTag(out var __tag, out var __wt)) {
      switch (__tag) {
        case 1 when __wt == WireType.Varint:
          channel = r.ReadInt32();
          continue;
        case 2 when __wt == WireType.Varint:
          value = r.ReadInt32();
          continue;
        // Unknown tags, and known tags with an unexpected wire type, are skipped by their wire
        // type so later fields still line up. Here break leaves only the switch, and the loop goes
        // on to the next tag.
        default:
          r.Skip(__wt);
          break;
      }
    }

    return new WatchEntry {
      Channel = channel,
      Value = value,
    };
  }

  /// <summary>
  /// WatchEntry carries only integers, so there is nothing to check and it always passes.
  /// </summary>
  public static ContractViolation Validate(WatchEntry m) => null;
  /// <summary>
  /// Guid.Empty, zero numbers and a null or empty Origin are all omitted.
  /// </summary>
  public static void Write(ProtoWriter w, Welcome m) {
    if (m.SessionId != Guid.Empty)
      w.WriteGuid(1, m.SessionId);
    if (m.ServerTick != 0)
      w.WriteInt64(2, m.ServerTick);
    if (m.TickRate != 0)
      w.WriteInt32(3, m.TickRate);
    if (m.YourShipId != 0)
      w.WriteUInt32(4, m.YourShipId);
    if (m.OrbitClock != 0)
      w.WriteInt64(5, m.OrbitClock);
    if (!string.IsNullOrEmpty(m.Origin))
      w.WriteString(6, m.Origin);
  }

  public static Welcome ReadWelcome(ReadOnlySpan<byte> data) {
    var r = new ProtoReader(data);
    // new Guid() equals Guid.Empty, the same value Write leaves out, so an absent tag 1 and an
    // empty id read the same.
    var sessionId = new Guid();
    long serverTick = 0;
    var tickRate = 0;
    uint yourShipId = 0;
    long orbitClock = 0;
    // Origin starts as an empty string, so a null Origin that Write skipped reads back as empty,
    // not null.
    var origin = "";
    while (r.TryReadTag(out var __tag, out var __wt)) {
      switch (__tag) {
        // The Guid is accepted only with the length-delimited wire type. Under any other wire
        // type, tag 1 falls to default and sessionId stays Guid.Empty.
        case 1 when __wt == WireType.Len:
          sessionId = r.ReadGuid();
          continue;
        case 2 when __wt == WireType.Varint:
          serverTick = r.ReadInt64();
          continue;
        case 3 when __wt == WireType.Varint:
          tickRate = r.ReadInt32();
          continue;
        case 4 when __wt == WireType.Varint:
          yourShipId = r.ReadUInt32();
          continue;
        case 5 when __wt == WireType.Varint:
          orbitClock = r.ReadInt64();
          continue;
        case 6 when __wt == WireType.Len:
          origin = r.ReadString();
          continue;
        default:
          r.Skip(__wt);
          break;
      }
    }

    return new Welcome {
      SessionId = sessionId,
      ServerTick = serverTick,
      TickRate = tickRate,
      YourShipId = yourShipId,
      OrbitClock = orbitClock,
      Origin = origin,
    };
  }

  /// <summary>
  /// Origin may be at most 16 characters. A null or shorter Origin passes.
  /// </summary>
  public static ContractViolation Validate(Welcome m) {
    {
      var __s = m.Origin;
      if (__s is { Length: > 16 })
        return new ContractViolation("Welcome", "Origin", "max_length");
    }
    return null;
  }
  public static void Write(ProtoWriter w, WorkJobInfo m) {
    if (!string.IsNullOrEmpty(m.Slot))
      w.WriteString(1, m.Slot);
    if (!string.IsNullOrEmpty(m.Job))
      w.WriteString(2, m.Job);
    if (m.Runs != 0)
      w.WriteInt32(3, m.Runs);
    if (m.SystemId != 0)
      w.WriteUInt32(4, m.SystemId);
    if (m.BodyId != 0)
      w.WriteUInt32(5, m.BodyId);
    if (m.StartedAtMs != 0)
      w.WriteInt64(6, m.StartedAtMs);
    if (m.FinishesAtMs != 0)
      w.WriteInt64(7, m.FinishesAtMs);
    if (m.OrderId != Guid.Empty)
      w.WriteGuid(8, m.OrderId);
    // Final and Xp are written only when true, so false is what a reader sees when the tag is
    // absent.
    if (m.Final)
      w.WriteBool(9, m.Final);
    if (m.Xp)
      w.WriteBool(10, m.Xp);
    if (m.Repeats != 0)
      w.WriteInt32(11, m.Repeats);
  }

  public static WorkJobInfo ReadWorkJobInfo(ReadOnlySpan<byte> data) {
    var r = new ProtoReader(data);
    var slot = "";
    var job = "";
    var runs = 0;
    uint systemId = 0;
    uint bodyId = 0;
    long startedAtMs = 0;
    long finishesAtMs = 0;
    var orderId = new Guid();
    var @final = false;
    var xp = false;
    var repeats = 0;
    // Eleven tags are recognised. Strings and the Guid need the length-delimited wire type, and
    // every other field needs a varint.
    while (r.TryReadTag(out var __tag, out var __wt)) {
      switch (__tag) {
        case 1 when __wt == WireType.Len:
          slot = r.ReadString();
          continue;
        case 2 when __wt == WireType.Len:
          job = r.ReadString();
          continue;
        case 3 when __wt == WireType.Varint:
          runs = r.ReadInt32();
          continue;
        case 4 when __wt == WireType.Varint:
          systemId = r.ReadUInt32();
          continue;
        case 5 when __wt == WireType.Varint:
          bodyId = r.ReadUInt32();
          continue;
        case 6 when __wt == WireType.Varint:
          startedAtMs = r.ReadInt64();
          continue;
        case 7 when __wt == WireType.Varint:
          finishesAtMs = r.ReadInt64();
          continue;
        case 8 when __wt == WireType.Len:
          orderId = r.ReadGuid();
          continue;
        case 9 when __wt == WireType.Varint:
          @final = r.ReadBool();
          continue;
        case 10 when __wt == WireType.Varint:
          xp = r.ReadBool();
          continue;
        case 11 when __wt == WireType.Varint:
          repeats = r.ReadInt32();
          continue;
        default:
          r.Skip(__wt);
          break;
      }
    }

    return new WorkJobInfo {
      Slot = slot,
      Job = job,
      Runs = runs,
      SystemId = systemId,
      BodyId = bodyId,
      StartedAtMs = startedAtMs,
      FinishesAtMs = finishesAtMs,
      OrderId = orderId,
      Final = @final,
      Xp = xp,
      Repeats = repeats,
    };
  }

  /// <summary>
  /// Slot is capped at 8 characters and Job at 64. Slot is checked first, so when both are too long
  /// only the Slot violation comes back.
  /// </summary>
  public static ContractViolation Validate(WorkJobInfo m) {
    {
      var __s = m.Slot;
      if (__s is { Length: > 8 })
        return new ContractViolation("WorkJobInfo", "Slot", "max_length");
    }
    {
      var __s = m.Job;
      if (__s is { Length: > 64 })
        return new ContractViolation("WorkJobInfo", "Job", "max_length");
    }
    return null;
  }
  public static void Write(ProtoWriter w, WreckQuery m) {
    if (m.CommandId != Guid.Empty)
      w.WriteGuid(1, m.CommandId);
    if (m.Piece != 0)
      w.WriteUInt32(2, m.Piece);
  }

  /// <summary>
  /// Piece is decoded as an unsigned varint. A missing tag 2 leaves it 0, the same value Write
  /// omits.
  /// </summary>
  public static WreckQuery ReadWreckQuery(ReadOnlySpan<byte> data) {
    var r = new ProtoReader(data);
    var commandId = new Guid();
    uint piece = 0;
    while (r.TryReadTag(out var __tag, out var __wt)) {
      switch (__tag) {
        case 1 when __wt == WireType.Len:
          commandId = r.ReadGuid();
          continue;
        case 2 when __wt == WireType.Varint:
          piece = r.ReadUInt32();
          continue;
        default:
          r.Skip(__wt);
          break;
      }
    }

    return new WreckQuery {
      CommandId = commandId,
      Piece = piece,
    };
  }

  /// <summary>
  /// WreckQuery has no limits and always passes.
  /// </summary>
  public static ContractViolation Validate(WreckQuery m) => null;
  public static void Write(ProtoWriter w, WreckReport m) {
    if (m.CommandId != Guid.Empty)
      w.WriteGuid(1, m.CommandId);
    if (m.Piece != 0)
      w.WriteUInt32(2, m.Piece);
    if (m.Wreck != 0)
      w.WriteUInt32(3, m.Wreck);
    if (!string.IsNullOrEmpty(m.Hull))
      w.WriteString(4, m.Hull);
    if (m.Tier != 0)
      w.WriteInt32(5, m.Tier);
    // Each Ores element goes out as a separate tag-6 double, in list order. A null list writes
    // nothing, and so does an empty one. Elements are written even when they are zero.
    if (m.Ores is not null)
      foreach (var e in m.Ores)
        w.WriteDouble(6, e);
    if (m.Value != 0)
      w.WriteInt64(7, m.Value);
    // WriteString is called for every element, with no empty-string check like the one on the
    // single string fields. An empty element is therefore still passed to the writer.
    if (m.Systems is not null)
      foreach (var e in m.Systems)
        w.WriteString(8, e);
    if (m.Aboard is not null)
      foreach (var e in m.Aboard)
        w.WriteString(9, e);
    if (m.HasHulk)
      w.WriteBool(10, m.HasHulk);
    if (m.UnreadContents)
      w.WriteBool(11, m.UnreadContents);
    // Zero doubles are omitted. Negative zero also compares equal to 0, so it is dropped as well.
    if (m.Fuel != 0)
      w.WriteDouble(12, m.Fuel);
    if (m.Amber != 0)
      w.WriteDouble(13, m.Amber);
    if (m.Resin != 0)
      w.WriteDouble(14, m.Resin);
  }

  public static WreckReport ReadWreckReport(ReadOnlySpan<byte> data) {
    var r = new ProtoReader(data);
    var commandId = new Guid();
    uint piece = 0;
    uint wreck = 0;
    var hull = "";
    var tier = 0;
    // Repeated fields collect into lists in arrival order. A message without tag 6 yields an empty
    // Ores array, never null.
    var ores = new List<double>();
    long value = 0;
    var systems = new List<string>();
    var aboard = new List<string>();
    var hasHulk = false;
    var unreadContents = false;
    double fuel = 0;
    double amber = 0;
    double resin = 0;
    while (r.TryReadTag(out var __tag, out var __wt)) {
      switch (__tag) {
        case 1 when __wt == WireType.Len:
          commandId = r.ReadGuid();
          continue;
        case 2 when __wt == WireType.Varint:
          piece = r.ReadUInt32();
          continue;
        case 3 when __wt == WireType.Varint:
          wreck = r.ReadUInt32();
          continue;
        case 4 when __wt == WireType.Len:
          hull = r.ReadString();
          continue;
        case 5 when __wt == WireType.Varint:
          tier = r.ReadInt32();
          continue;
        // Each tag-6 field adds one double. With tag-6 values 1.5, 2.0 and 0.0 on the wire, Ores
        // comes back as [1.5, 2.0, 0.0].
        case 6 when __wt == WireType.Fixed64:
          ores.Add(r.ReadDouble());
          continue;
        case 7 when __wt == WireType.Varint:
          value = r.ReadInt64();
          continue;
        // Systems and Aboard each take one string per tag. Interleaved tags 8 and 9 are sorted
        // into their own lists without affecting each other's order.
        case 8 when __wt == WireType.Len:
          systems.Add(r.ReadString());
          continue;
        case 9 when __wt == WireType.Len:
          aboard.Add(r.ReadString());
          continue;
        case 10 when __wt == WireType.Varint:
          hasHulk = r.ReadBool();
          continue;
        case 11 when __wt == WireType.Varint:
          unreadContents = r.ReadBool();
          continue;
        // Fuel, Amber and Resin need the Fixed64 wire type. A double sent any other way is skipped
        // and stays 0.
        case 12 when __wt == WireType.Fixed64:
          fuel = r.ReadDouble();
          continue;
        case 13 when __wt == WireType.Fixed64:
          amber = r.ReadDouble();
          continue;
        case 14 when __wt == WireType.Fixed64:
          resin = r.ReadDouble();
          continue;
        default:
          r.Skip(__wt);
          break;
      }
    }

    // ToArray turns each list into the array the message holds, so the lists built during the read
    // are not shared with the result.
    return new WreckReport {
      CommandId = commandId,
      Piece = piece,
      Wreck = wreck,
      Hull = hull,
      Tier = tier,
      Ores = ores.ToArray(),
      Value = value,
      Systems = systems.ToArray(),
      Aboard = aboard.ToArray(),
      HasHulk = hasHulk,
      UnreadContents = unreadContents,
      Fuel = fuel,
      Amber = amber,
      Resin = resin,
    };
  }

  /// <summary>
  /// Hull is capped at 64 characters and each of the three lists at 32 elements, checked in that
  /// order. A 33-entry Ores returns the Ores violation before Systems or Aboard is looked at. Only
  /// the list counts are checked, not the length of the strings inside Systems or Aboard.
  /// </summary>
  public static ContractViolation Validate(WreckReport m) {
    {
      var __s = m.Hull;
      if (__s is { Length: > 64 })
        return new ContractViolation("WreckReport", "Hull", "max_length");
    }
    {
      var __s = m.Ores;
      if (__s is { Length: > 32 })
        return new ContractViolation("WreckReport", "Ores", "max_length");
    }
    {
      var __s = m.Systems;
      if (__s is { Length: > 32 })
        return new ContractViolation("WreckReport", "Systems", "max_length");
    }
    {
      var __s = m.Aboard;
      if (__s is { Length: > 32 })
        return new ContractViolation("WreckReport", "Aboard", "max_length");
    }
    return null;
  }
  /// <summary>
  /// Source is written as its underlying int, and only when it is not the zero value.
  /// </summary>
  public static void Write(ProtoWriter w, XpGain m) {
    if (m.Source != 0)
      w.WriteInt32(1, (int)m.Source);
    if (!string.IsNullOrEmpty(m.Skill))
      w.WriteString(2, m.Skill);
    if (m.Xp != 0)
      w.WriteInt64(3, m.Xp);
    if (m.NewRank != 0)
      w.WriteInt32(4, m.NewRank);
  }

  public static XpGain ReadXpGain(ReadOnlySpan<byte> data) {
    var r = new ProtoReader(data);
    var source = (XpSource)0;
    var skill = "";
    long xp = 0;
    var newRank = 0;
    while (r.TryReadTag(out var __tag, out var __wt)) {
      switch (__tag) {
        case 1 when __wt == WireType.Varint:
          // The int is cast straight to XpSource. A number with no named member still arrives as
          // that raw value.
          source = (XpSource)r.ReadInt32();
          continue;
        case 2 when __wt == WireType.Len:
          skill = r.ReadString();
          continue;
        case 3 when __wt == WireType.Varint:
          xp = r.ReadInt64();
          continue;
        case 4 when __wt == WireType.Varint:
          newRank = r.ReadInt32();
          continue;
        default:
          r.Skip(__wt);
          break;
      }
    }

    return new XpGain {
      Source = source,
      Skill = skill,
      Xp = xp,
      NewRank = newRank,
    };
  }

  /// <summary>
  /// Skill may be at most 64 characters. A null Skill passes.
  /// </summary>
  public static ContractViolation Validate(XpGain m) {
    {
      var __s = m.Skill;
      if (__s is { Length: > 64 })
        return new ContractViolation("XpGain", "Skill", "max_length");
    }
    return null;
  }
  /// <summary>
  /// Both Guids are omitted when empty. Code is written as its int value unless it is the zero
  /// value.
  /// </summary>
  public static void Write(ProtoWriter w, YardOrderCommand m) {
    if (m.CommandId != Guid.Empty)
      w.WriteGuid(1, m.CommandId);
    if (m.OrderId != Guid.Empty)
      w.WriteGuid(2, m.OrderId);
    if (m.Code != 0)
      w.WriteInt32(3, (int)m.Code);
  }

  public static YardOrderCommand ReadYardOrderCommand(ReadOnlySpan<byte> data) {
    var r = new ProtoReader(data);
    var commandId = new Guid();
    var orderId = new Guid();
    var code = (YardOrderCode)0;
    while (r.TryReadTag(out var __tag, out var __wt)) {
      switch (__tag) {
        case 1 when __wt == WireType.Len:
          commandId = r.ReadGuid();
          continue;
        case 2 when __wt == WireType.Len:
          orderId = r.ReadGuid();
          continue;
        case 3 when __wt == WireType.Varint:
          // As with XpSource, the raw int becomes a YardOrderCode with no range check.
          code = (YardOrderCode)r.ReadInt32();
          continue;
        default:
          r.Skip(__wt);
          break;
      }
    }

    return new YardOrderCommand {
      CommandId = commandId,
      OrderId = orderId,
      Code = code,
    };
  }

  /// <summary>
  /// YardOrderCommand has no limits and always passes.
  /// </summary>
  public static ContractViolation Validate(YardOrderCommand m) => null;
  public static void Write(ProtoWriter w, YardOrderInfo m) {
    if (m.OrderId != Guid.Empty)
      w.WriteGuid(1, m.OrderId);
    if (!string.IsNullOrEmpty(m.HullId))
      w.WriteString(2, m.HullId);
    if (m.SystemId != 0)
      w.WriteUInt32(3, m.SystemId);
    if (m.BodyId != 0)
      w.WriteUInt32(4, m.BodyId);
    // Claim is written only when true, and ShortUnits only when it is not 0.
    if (m.Claim)
      w.WriteBool(5, m.Claim);
    if (m.ShortUnits != 0)
      w.WriteDouble(6, m.ShortUnits);
    if (!string.IsNullOrEmpty(m.Material))
      w.WriteString(7, m.Material);
    if (m.ReadyUnix != 0)
      w.WriteInt64(8, m.ReadyUnix);
  }

  public static YardOrderInfo ReadYardOrderInfo(ReadOnlySpan<byte> data) {
    var r = new ProtoReader(data);
    var orderId = new Guid();
    var hullId = "";
    uint systemId = 0;
    uint bodyId = 0;
    var claim = false;
    double shortUnits = 0;
    var material = "";
    long readyUnix = 0;
    while (r.TryReadTag(out var __tag, out var __wt)) {
      switch (__tag) {
        case 1 when __wt == WireType.Len:
          orderId = r.ReadGuid();
          continue;
        case 2 when __wt == WireType.Len:
          hullId = r.ReadString();
          continue;
        case 3 when __wt == WireType.Varint:
          systemId = r.ReadUInt32();
          continue;
        case 4 when __wt == WireType.Varint:
          bodyId = r.ReadUInt32();
          continue;
        case 5 when __wt == WireType.Varint:
          claim = r.ReadBool();
          continue;
        // ShortUnits is read only as Fixed64. A varint on tag 6 is skipped and leaves 0.
        case 6 when __wt == WireType.Fixed64:
          shortUnits = r.ReadDouble();
          continue;
        case 7 when __wt == WireType.Len:
          material = r.ReadString();
          continue;
        case 8 when __wt == WireType.Varint:
          readyUnix = r.ReadInt64();
          continue;
        default:
          r.Skip(__wt);
          break;
      }
    }

    return new YardOrderInfo {
      OrderId = orderId,
      HullId = hullId,
      SystemId = systemId,
      BodyId = bodyId,
      Claim = claim,
      ShortUnits = shortUnits,
      Material = material,
      ReadyUnix = readyUnix,
    };
  }

  /// <summary>
  /// HullId may be at most 64 characters and Material at most 8. HullId is checked first, so it
  /// wins when both are too long.
  /// </summary>
  public static ContractViolation Validate(YardOrderInfo m) {
    {
      var __s = m.HullId;
      if (__s is { Length: > 64 })
        return new ContractViolation("YardOrderInfo", "HullId", "max_length");
    }
    {
      var __s = m.Material;
      if (__s is { Length: > 8 })
        return new ContractViolation("YardOrderInfo", "Material", "max_length");
    }
    return null;
  }
}
