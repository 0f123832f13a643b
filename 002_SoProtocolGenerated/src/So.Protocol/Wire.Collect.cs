/*
 * Encodes and decodes a group of messages to and from a protobuf-style tagged binary format, and
 * checks some of them against size limits. Each message has up to three static members: a Validate
 * overload that returns the first ContractViolation found or null, a Write that emits non-default
 * fields in field-number order through a ProtoWriter, and a Read that loops over tags with a
 * ProtoReader and assigns fields by number and wire type. Nested messages are written through
 * WriteMessage with a Write callback. They are read by taking the length-delimited payload and
 * passing it to the matching Read. Repeated fields are gathered into lists and returned as arrays.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Always returns null: no CollectWreck field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(CollectWreck m) => null;

    /// <summary>
    /// A field equal to its default (empty Guid, 0, false) is not written, so an all-default
    /// message writes zero bytes. The reader restores those same defaults, so the round trip still
    /// gives back equal values.
    /// </summary>
    public static void Write(ProtoWriter w, CollectWreck m)
    {
        if (m.CommandId != Guid.Empty)
            w.WriteGuid(1, m.CommandId);
        if (m.PieceId != 0)
            w.WriteUInt32(2, m.PieceId);
        if (m.Stop)
            w.WriteBool(3, m.Stop);
        if (m.Mark)
            w.WriteBool(4, m.Mark);
        if (m.Pin)
            w.WriteBool(5, m.Pin);
    }

    /// <summary>
    /// Reads tags until TryReadTag returns false. A field is taken only when both its number and
    /// its wire type match. Anything else goes to the default case and is skipped. If a field
    /// number appears twice, the later value overwrites the earlier one.
    /// </summary>
    public static CollectWreck ReadCollectWreck(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Locals start at the same defaults that Write omits, so absent fields decode to the
        // values that caused them to be dropped.
        Guid sCommandId = default;
        uint sPieceId = 0;
        bool sStop = false;
        bool sMark = false;
        bool sPin = false;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            // The Guid is expected as a length-delimited field, matching how WriteGuid is paired
            // with it throughout this class.
            case 1 when wt == WireType.Len: sCommandId = r.ReadGuid(); break;
            case 2 when wt == WireType.Varint: sPieceId = r.ReadUInt32(); break;
            case 3 when wt == WireType.Varint: sStop = r.ReadBool(); break;
            case 4 when wt == WireType.Varint: sMark = r.ReadBool(); break;
            case 5 when wt == WireType.Varint: sPin = r.ReadBool(); break;
            // Unknown field numbers and known numbers with an unexpected wire type are both passed
            // to Skip, so they are consumed rather than misread.
            default: r.Skip(wt); break;
          }
        return new CollectWreck
        {
          CommandId = sCommandId,
          PieceId = sPieceId,
          Stop = sStop,
          Mark = sMark,
          Pin = sPin,
        };
    }

    /// <summary>
    /// Always returns null: no CollectParcel field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(CollectParcel m) => null;

    /// <summary>
    /// Decline is written only when true. A false value is carried by the field being absent.
    /// </summary>
    public static void Write(ProtoWriter w, CollectParcel m)
    {
        if (m.CommandId != Guid.Empty)
            w.WriteGuid(1, m.CommandId);
        if (m.ParcelId != Guid.Empty)
            w.WriteGuid(2, m.ParcelId);
        if (m.Decline)
            w.WriteBool(3, m.Decline);
    }

    /// <summary>
    /// Same tag loop as the other readers. CommandId and ParcelId both use the Len wire type.
    /// </summary>
    public static CollectParcel ReadCollectParcel(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid sCommandId = default;
        Guid sParcelId = default;
        bool sDecline = false;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Len: sCommandId = r.ReadGuid(); break;
            case 2 when wt == WireType.Len: sParcelId = r.ReadGuid(); break;
            case 3 when wt == WireType.Varint: sDecline = r.ReadBool(); break;
            default: r.Skip(wt); break;
          }
        return new CollectParcel
        {
          CommandId = sCommandId,
          ParcelId = sParcelId,
          Decline = sDecline,
        };
    }

    /// <summary>
    /// Always returns null: no CollectJob field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(CollectJob m) => null;

    /// <summary>
    /// Each of the two flags is written only when true, as field 2 or field 3.
    /// </summary>
    public static void Write(ProtoWriter w, CollectJob m)
    {
        if (m.CommandId != Guid.Empty)
            w.WriteGuid(1, m.CommandId);
        if (m.Research)
            w.WriteBool(2, m.Research);
        if (m.ToHold)
            w.WriteBool(3, m.ToHold);
    }

    /// <summary>
    /// An absent flag decodes as false, and an absent CommandId decodes as Guid.Empty.
    /// </summary>
    public static CollectJob ReadCollectJob(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid sCommandId = default;
        bool sResearch = false;
        bool sToHold = false;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Len: sCommandId = r.ReadGuid(); break;
            case 2 when wt == WireType.Varint: sResearch = r.ReadBool(); break;
            case 3 when wt == WireType.Varint: sToHold = r.ReadBool(); break;
            default: r.Skip(wt); break;
          }
        return new CollectJob
        {
          CommandId = sCommandId,
          Research = sResearch,
          ToHold = sToHold,
        };
    }

    /// <summary>
    /// Always returns null: no CollectCustody field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(CollectCustody m) => null;

    /// <summary>
    /// Both Guids are omitted when empty. ToHold is omitted when false.
    /// </summary>
    public static void Write(ProtoWriter w, CollectCustody m)
    {
        if (m.CommandId != Guid.Empty)
            w.WriteGuid(1, m.CommandId);
        if (m.LotId != Guid.Empty)
            w.WriteGuid(2, m.LotId);
        if (m.ToHold)
            w.WriteBool(3, m.ToHold);
    }

    /// <summary>
    /// Has the same field layout as CollectParcel: two Len Guids followed by a Varint bool as field
    /// 3.
    /// </summary>
    public static CollectCustody ReadCollectCustody(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid sCommandId = default;
        Guid sLotId = default;
        bool sToHold = false;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Len: sCommandId = r.ReadGuid(); break;
            case 2 when wt == WireType.Len: sLotId = r.ReadGuid(); break;
            case 3 when wt == WireType.Varint: sToHold = r.ReadBool(); break;
            default: r.Skip(wt); break;
          }
        return new CollectCustody
        {
          CommandId = sCommandId,
          LotId = sLotId,
          ToHold = sToHold,
        };
    }

    /// <summary>
    /// Returns a violation only when Material is longer than 48 characters.
    /// </summary>
    public static ContractViolation? Validate(CollectorStatus m)
    {
        // With a null Material, the lifted comparison null > 48 is false, so null passes. A length
        // of 48 passes and 49 fails.
        if (m.Material?.Length > 48) return new ContractViolation("CollectorStatus", "Material", "max_length");
        return null;
    }

    public static void Write(ProtoWriter w, CollectorStatus m)
    {
        // The enum is sent as its underlying int. A zero code is left out.
        if (m.Code != 0)
            w.WriteInt32(1, (int)m.Code);
        // Both null and empty Material are omitted. The reader then produces an empty string, so a
        // null Material comes back as "".
        if (!string.IsNullOrEmpty(m.Material))
            w.WriteString(2, m.Material!);
        // Doubles are skipped only when exactly 0. The reader pairs them with the Fixed64 wire
        // type.
        if (m.Stock != 0)
            w.WriteDouble(3, m.Stock);
        if (m.Cap != 0)
            w.WriteDouble(4, m.Cap);
        if (m.RegrowPerDay != 0)
            w.WriteDouble(5, m.RegrowPerDay);
        if (m.UnitsPerHour != 0)
            w.WriteDouble(6, m.UnitsPerHour);
        if (m.Collected != 0)
            w.WriteDouble(7, m.Collected);
        // The tick is a long written as a varint, matching ReadInt64 under the Varint wire type in
        // the reader.
        if (m.NextGlitchOrbitTick != 0)
            w.WriteInt64(8, m.NextGlitchOrbitTick);
        if (m.Running)
            w.WriteBool(9, m.Running);
    }

    public static CollectorStatus ReadCollectorStatus(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        CollectorStatusCode sCode = 0;
        // sMaterial starts as "" instead of null, so a message without field 2 decodes Material as
        // an empty string.
        string? sMaterial = ""; double sStock = 0; double sCap = 0; double sRegrowPerDay = 0; double sUnitsPerHour = 0; double sCollected = 0; long sNextGlitchOrbitTick = 0; bool sRunning = false;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            // The int is cast straight to CollectorStatusCode, so a number that is not a named
            // member passes through unchanged.
            case 1 when wt == WireType.Varint: sCode = (CollectorStatusCode)r.ReadInt32(); break;
            case 2 when wt == WireType.Len: sMaterial = r.ReadString(); break;
            case 3 when wt == WireType.Fixed64: sStock = r.ReadDouble(); break;
            case 4 when wt == WireType.Fixed64: sCap = r.ReadDouble(); break;
            case 5 when wt == WireType.Fixed64: sRegrowPerDay = r.ReadDouble(); break;
            case 6 when wt == WireType.Fixed64: sUnitsPerHour = r.ReadDouble(); break;
            case 7 when wt == WireType.Fixed64: sCollected = r.ReadDouble(); break;
            case 8 when wt == WireType.Varint: sNextGlitchOrbitTick = r.ReadInt64(); break;
            case 9 when wt == WireType.Varint: sRunning = r.ReadBool(); break;
            default: r.Skip(wt); break;
          }
        return new CollectorStatus
        {
          Code = sCode,
          Material = sMaterial,
          Stock = sStock,
          Cap = sCap,
          RegrowPerDay = sRegrowPerDay,
          UnitsPerHour = sUnitsPerHour,
          Collected = sCollected,
          NextGlitchOrbitTick = sNextGlitchOrbitTick,
          Running = sRunning,
        };
    }

    /// <summary>
    /// Always returns null: no ClaimInfo field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(ClaimInfo m) => null;

    /// <summary>
    /// Deposit is an int written as a varint. ReadyHours is a double. HasRig is a flag written only
    /// when true.
    /// </summary>
    public static void Write(ProtoWriter w, ClaimInfo m)
    {
        if (m.Deposit != 0)
            w.WriteInt32(1, m.Deposit);
        if (m.ReadyHours != 0)
            w.WriteDouble(2, m.ReadyHours);
        if (m.HasRig)
            w.WriteBool(3, m.HasRig);
    }

    /// <summary>
    /// A Deposit field with a wire type other than Varint is skipped, and Deposit stays 0.
    /// </summary>
    public static ClaimInfo ReadClaimInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        int sDeposit = 0; double sReadyHours = 0; bool sHasRig = false;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Varint: sDeposit = r.ReadInt32(); break;
            case 2 when wt == WireType.Fixed64: sReadyHours = r.ReadDouble(); break;
            case 3 when wt == WireType.Varint: sHasRig = r.ReadBool(); break;
            default: r.Skip(wt); break;
          }
        return new ClaimInfo { Deposit = sDeposit, ReadyHours = sReadyHours, HasRig = sHasRig };
    }

    /// <summary>
    /// Always returns null: no ClaimShip field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(ClaimShip m) => null;

    /// <summary>
    /// ShipId is a uint sent only when non-zero.
    /// </summary>
    public static void Write(ProtoWriter w, ClaimShip m)
    {
        if (m.CommandId != Guid.Empty)
            w.WriteGuid(1, m.CommandId);
        if (m.ShipId != 0)
            w.WriteUInt32(2, m.ShipId);
    }

    /// <summary>
    /// An empty payload decodes to Guid.Empty and ShipId 0.
    /// </summary>
    public static ClaimShip ReadClaimShip(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid sCommandId = default; uint sShipId = 0;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Len: sCommandId = r.ReadGuid(); break;
            case 2 when wt == WireType.Varint: sShipId = r.ReadUInt32(); break;
            default: r.Skip(wt); break;
          }
        return new ClaimShip { CommandId = sCommandId, ShipId = sShipId };
    }

    /// <summary>
    /// Checks run in order X, Y, Claimant, Ore, and the first failure is returned. For example, X
    /// with 17 entries and Ore with 60 reports X only. X, Y and Claimant allow 16 and Ore allows
    /// 48.
    /// </summary>
    public static ContractViolation? Validate(ClaimBuoys m)
    {
        // These three use explicit null checks. Ore uses the lifted ?. comparison. Both forms let
        // null pass.
        if (m.X != null && m.X.Length > 16) return new ContractViolation("ClaimBuoys", "X", "max_length");
        if (m.Y != null && m.Y.Length > 16) return new ContractViolation("ClaimBuoys", "Y", "max_length");
        if (m.Claimant != null && m.Claimant.Length > 16) return new ContractViolation("ClaimBuoys", "Claimant", "max_length");
        if (m.Ore?.Length > 48) return new ContractViolation("ClaimBuoys", "Ore", "max_length");
        return null;
    }

    /// <summary>
    /// Always returns null: no CloakCommand field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(CloakCommand m) => null;

    /// <summary>
    /// On is written only when true, so an off command is carried by the field being absent.
    /// </summary>
    public static void Write(ProtoWriter w, CloakCommand m)
    {
        if (m.CommandId != Guid.Empty)
            w.WriteGuid(1, m.CommandId);
        if (m.On)
            w.WriteBool(2, m.On);
    }

    /// <summary>
    /// A missing field 2 decodes On as false.
    /// </summary>
    public static CloakCommand ReadCloakCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid sCommandId = default; bool sOn = false;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Len: sCommandId = r.ReadGuid(); break;
            case 2 when wt == WireType.Varint: sOn = r.ReadBool(); break;
            default: r.Skip(wt); break;
          }
        return new CloakCommand { CommandId = sCommandId, On = sOn };
    }

    /// <summary>
    /// Always returns null: no CloakStatus field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(CloakStatus m) => null;

    /// <summary>
    /// The two enums, Outcome and Reveal, are written as ints and omitted when 0. RecloakTick is a
    /// varint long. Strength is a double.
    /// </summary>
    public static void Write(ProtoWriter w, CloakStatus m)
    {
        if (m.CommandId != Guid.Empty)
            w.WriteGuid(1, m.CommandId);
        if (m.Outcome != 0)
            w.WriteInt32(2, (int)m.Outcome);
        if (m.Cloaked)
            w.WriteBool(3, m.Cloaked);
        if (m.Reveal != 0)
            w.WriteInt32(4, (int)m.Reveal);
        if (m.RecloakTick != 0)
            w.WriteInt64(5, m.RecloakTick);
        if (m.Strength != 0)
            w.WriteDouble(6, m.Strength);
    }

    /// <summary>
    /// Both enum fields are read with ReadInt32 and cast without range checks.
    /// </summary>
    public static CloakStatus ReadCloakStatus(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid sCommandId = default; CloakOutcomeCode sOutcome = 0; bool sCloaked = false; CloakRevealCode sReveal = 0; long sRecloakTick = 0; double sStrength = 0;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Len: sCommandId = r.ReadGuid(); break;
            case 2 when wt == WireType.Varint: sOutcome = (CloakOutcomeCode)r.ReadInt32(); break;
            case 3 when wt == WireType.Varint: sCloaked = r.ReadBool(); break;
            case 4 when wt == WireType.Varint: sReveal = (CloakRevealCode)r.ReadInt32(); break;
            case 5 when wt == WireType.Varint: sRecloakTick = r.ReadInt64(); break;
            case 6 when wt == WireType.Fixed64: sStrength = r.ReadDouble(); break;
            default: r.Skip(wt); break;
          }
        return new CloakStatus { CommandId = sCommandId, Outcome = sOutcome, Cloaked = sCloaked, Reveal = sReveal, RecloakTick = sRecloakTick, Strength = sStrength };
    }

    /// <summary>
    /// Always returns null: no CodexQuery field has a limit to check.
    /// </summary>
    public static ContractViolation? Validate(CodexQuery m) => null;

    /// <summary>
    /// The only field is CommandId. An empty Guid produces zero bytes.
    /// </summary>
    public static void Write(ProtoWriter w, CodexQuery m)
    {
        if (m.CommandId != Guid.Empty)
            w.WriteGuid(1, m.CommandId);
    }

    /// <summary>
    /// Any field other than a Len field 1 is skipped.
    /// </summary>
    public static CodexQuery ReadCodexQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid sCommandId = default;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Len: sCommandId = r.ReadGuid(); break;
            default: r.Skip(wt); break;
          }
        return new CodexQuery { CommandId = sCommandId };
    }

    /// <summary>
    /// Rejects more than 40 cards before looking at any card. It then validates each card with the
    /// CodexCardInfo overload and returns the first violation.
    /// </summary>
    public static ContractViolation? Validate(CodexView m)
    {
        // The count check comes first, so an oversized list is reported even if a card inside it
        // is also invalid.
        if (m.Cards != null && m.Cards.Length > 40) return new ContractViolation("CodexView", "Cards", "max_length");
        if (m.Cards != null)
            foreach (var x in m.Cards)
            {
                // Resolves to Validate(CodexCardInfo) below.
                var v = Validate(x);
                if (v is not null) return v;
            }
        return null;
    }

    /// <summary>
    /// Fields 1 to 15 are int counters written only when non-zero. Field 16 repeats once per card,
    /// and fields 17 and 18 follow it.
    /// </summary>
    public static void Write(ProtoWriter w, CodexView m)
    {
        if (m.SystemsVisited != 0)
            w.WriteInt32(1, m.SystemsVisited);
        if (m.SystemsCharted != 0)
            w.WriteInt32(2, m.SystemsCharted);
        if (m.PhenomenaSeen != 0)
            w.WriteInt32(3, m.PhenomenaSeen);
        if (m.PhenomenaScanned != 0)
            w.WriteInt32(4, m.PhenomenaScanned);
        if (m.PhenomenaUnderstood != 0)
            w.WriteInt32(5, m.PhenomenaUnderstood);
        if (m.SitesFound != 0)
            w.WriteInt32(6, m.SitesFound);
        if (m.SitesSearched != 0)
            w.WriteInt32(7, m.SitesSearched);
        if (m.SitesRead != 0)
            w.WriteInt32(8, m.SitesRead);
        if (m.LanguagesHeard != 0)
            w.WriteInt32(9, m.LanguagesHeard);
        if (m.LanguagesNamed != 0)
            w.WriteInt32(10, m.LanguagesNamed);
        if (m.LanguagesUnderstood != 0)
            w.WriteInt32(11, m.LanguagesUnderstood);
        if (m.MysteriesMet != 0)
            w.WriteInt32(12, m.MysteriesMet);
        if (m.MysteriesSolved != 0)
            w.WriteInt32(13, m.MysteriesSolved);
        if (m.HuntsOpen != 0)
            w.WriteInt32(14, m.HuntsOpen);
        if (m.HuntsSolved != 0)
            w.WriteInt32(15, m.HuntsSolved);
        // Each card becomes its own length-delimited field 16 in list order. A null or empty array
        // writes nothing.
        if (m.Cards != null)
            foreach (var k in m.Cards)
                w.WriteMessage(16, k, static (ww, x) => Write(ww, x));
        if (m.Chapter != 0)
            w.WriteInt32(17, m.Chapter);
        if (m.ChapterEndsUnixSeconds != 0)
            w.WriteInt64(18, m.ChapterEndsUnixSeconds);
    }

    public static CodexView ReadCodexView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // The cards list is created up front, so Cards decodes to an empty array, never null, when
        // field 16 is absent.
        int sSystemsVisited = 0; int sSystemsCharted = 0; int sPhenomenaSeen = 0; int sPhenomenaScanned = 0; int sPhenomenaUnderstood = 0; int sSitesFound = 0; int sSitesSearched = 0; int sSitesRead = 0; int sLanguagesHeard = 0; int sLanguagesNamed = 0; int sLanguagesUnderstood = 0; int sMysteriesMet = 0; int sMysteriesSolved = 0; int sHuntsOpen = 0; int sHuntsSolved = 0; List<CodexCardInfo>? cards = new(); int sChapter = 0; long sChapterEndsUnixSeconds = 0;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Varint: sSystemsVisited = r.ReadInt32(); break;
            case 2 when wt == WireType.Varint: sSystemsCharted = r.ReadInt32(); break;
            case 3 when wt == WireType.Varint: sPhenomenaSeen = r.ReadInt32(); break;
            case 4 when wt == WireType.Varint: sPhenomenaScanned = r.ReadInt32(); break;
            case 5 when wt == WireType.Varint: sPhenomenaUnderstood = r.ReadInt32(); break;
            case 6 when wt == WireType.Varint: sSitesFound = r.ReadInt32(); break;
            case 7 when wt == WireType.Varint: sSitesSearched = r.ReadInt32(); break;
            case 8 when wt == WireType.Varint: sSitesRead = r.ReadInt32(); break;
            case 9 when wt == WireType.Varint: sLanguagesHeard = r.ReadInt32(); break;
            case 10 when wt == WireType.Varint: sLanguagesNamed = r.ReadInt32(); break;
            case 11 when wt == WireType.Varint: sLanguagesUnderstood = r.ReadInt32(); break;
            case 12 when wt == WireType.Varint: sMysteriesMet = r.ReadInt32(); break;
            case 13 when wt == WireType.Varint: sMysteriesSolved = r.ReadInt32(); break;
            case 14 when wt == WireType.Varint: sHuntsOpen = r.ReadInt32(); break;
            case 15 when wt == WireType.Varint: sHuntsSolved = r.ReadInt32(); break;
            // ReadBytesSpan yields the payload of this field, and ReadCodexCardInfo parses it with
            // a separate reader. Each occurrence appends one card, so the order on the wire is
            // kept.
            case 16 when wt == WireType.Len: cards.Add(ReadCodexCardInfo(r.ReadBytesSpan())); break;
            case 17 when wt == WireType.Varint: sChapter = r.ReadInt32(); break;
            case 18 when wt == WireType.Varint: sChapterEndsUnixSeconds = r.ReadInt64(); break;
            default: r.Skip(wt); break;
          }
        // cards.ToArray() fixes the list into the array the message holds.
        return new CodexView { SystemsVisited = sSystemsVisited, SystemsCharted = sSystemsCharted, PhenomenaSeen = sPhenomenaSeen, PhenomenaScanned = sPhenomenaScanned, PhenomenaUnderstood = sPhenomenaUnderstood, SitesFound = sSitesFound, SitesSearched = sSitesSearched, SitesRead = sSitesRead, LanguagesHeard = sLanguagesHeard, LanguagesNamed = sLanguagesNamed, LanguagesUnderstood = sLanguagesUnderstood, MysteriesMet = sMysteriesMet, MysteriesSolved = sMysteriesSolved, HuntsOpen = sHuntsOpen, HuntsSolved = sHuntsSolved, Cards = cards.ToArray(), Chapter = sChapter, ChapterEndsUnixSeconds = sChapterEndsUnixSeconds };
    }

    /// <summary>
    /// Key allows 64 characters, Words allows 48 characters, and Vars allows 16 entries. Null
    /// passes every check because the lifted comparison is false.
    /// </summary>
    public static ContractViolation? Validate(CodexCardInfo m)
    {
        if (m.Key?.Length > 64) return new ContractViolation("CodexCardInfo", "Key", "max_length");
        if (m.Words?.Length > 48) return new ContractViolation("CodexCardInfo", "Words", "max_length");
        // The Vars check counts entries, not the length of any one string.
        if (m.Vars?.Length > 16) return new ContractViolation("CodexCardInfo", "Vars", "max_length");
        return null;
    }

    /// <summary>
    /// Kind is an enum written as an int. Key and Words are dropped when null or empty.
    /// </summary>
    public static void Write(ProtoWriter w, CodexCardInfo m)
    {
        if (m.Kind != 0)
            w.WriteInt32(1, (int)m.Kind);
        if (!string.IsNullOrEmpty(m.Key))
            w.WriteString(2, m.Key!);
        if (!string.IsNullOrEmpty(m.Words))
            w.WriteString(3, m.Words!);
        // Each Vars entry is written as a separate field 4 with no emptiness check. An empty
        // string is still sent and will be read back as an entry.
        if (m.Vars != null)
            foreach (var k in m.Vars)
                w.WriteString(4, k);
        if (m.Leg != 0)
            w.WriteInt32(5, m.Leg);
        if (m.Legs != 0)
            w.WriteInt32(6, m.Legs);
        if (m.AtUnixSeconds != 0)
            w.WriteInt64(7, m.AtUnixSeconds);
        // System is a uint, unlike the other numeric fields here, which are ints or longs.
        if (m.System != 0)
            w.WriteUInt32(8, m.System);
    }

    public static CodexCardInfo ReadCodexCardInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Key and Words start as "", and vars starts as an empty list, so absent fields decode to
        // empty values rather than null.
        CodexCardCode sKind = 0; string? sKey = ""; string? sWords = ""; List<string>? vars = new(); int sLeg = 0; int sLegs = 0; long sAtUnixSeconds = 0; uint sSystem = 0;
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Varint: sKind = (CodexCardCode)r.ReadInt32(); break;
            case 2 when wt == WireType.Len: sKey = r.ReadString(); break;
            case 3 when wt == WireType.Len: sWords = r.ReadString(); break;
            // Each field 4 occurrence appends one string, so Vars keeps the order and count seen
            // on the wire.
            case 4 when wt == WireType.Len: vars.Add(r.ReadString()); break;
            case 5 when wt == WireType.Varint: sLeg = r.ReadInt32(); break;
            case 6 when wt == WireType.Varint: sLegs = r.ReadInt32(); break;
            case 7 when wt == WireType.Varint: sAtUnixSeconds = r.ReadInt64(); break;
            case 8 when wt == WireType.Varint: sSystem = r.ReadUInt32(); break;
            default: r.Skip(wt); break;
          }
        return new CodexCardInfo { Kind = sKind, Key = sKey, Words = sWords, Vars = vars.ToArray(), Leg = sLeg, Legs = sLegs, AtUnixSeconds = sAtUnixSeconds, System = sSystem };
    }

    /// <summary>
    /// Allows at most 16 couriers. It then validates each one with the CourierTarget overload and
    /// returns the first violation found.
    /// </summary>
    public static ContractViolation? Validate(ColonistOffer m)
    {
        if (m.Couriers != null && m.Couriers.Length > 16) return new ContractViolation("ColonistOffer", "Couriers", "max_length");
        if (m.Couriers != null)
            foreach (var x in m.Couriers)
            {
                var v = Validate(x);
                if (v is not null) return v;
            }
        return null;
    }

    /// <summary>
    /// Field 10 repeats once per courier. The scalar fields 1 to 9 are written only when non-zero
    /// or true.
    /// </summary>
    public static void Write(ProtoWriter w, ColonistOffer m)
    {
        if (m.SystemId != 0)
            w.WriteUInt32(1, m.SystemId);
        if (m.BodyId != 0)
            w.WriteUInt32(2, m.BodyId);
        if (m.Recruiting)
            w.WriteBool(3, m.Recruiting);
        if (m.PodsAvailable != 0)
            w.WriteInt32(4, m.PodsAvailable);
        // FeePerColonist is a long sent as a varint. PodTonnes (field 7) is the only double and
        // uses Fixed64.
        if (m.FeePerColonist != 0)
            w.WriteInt64(5, m.FeePerColonist);
        if (m.PodPeople != 0)
            w.WriteInt32(6, m.PodPeople);
        if (m.PodTonnes != 0)
            w.WriteDouble(7, m.PodTonnes);
        if (m.LifeSupportPods != 0)
            w.WriteInt32(8, m.LifeSupportPods);
        if (m.PodsAboard != 0)
            w.WriteInt32(9, m.PodsAboard);
        if (m.Couriers != null)
            foreach (var k in m.Couriers)
                w.WriteMessage(10, k, static (ww, x) => Write(ww, x));
    }

    /// <summary>
    /// The couriers list starts empty, so Couriers decodes to an empty array when field 10 is
    /// absent.
    /// </summary>
    public static ColonistOffer ReadColonistOffer(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        uint sSystemId = 0; uint sBodyId = 0; bool sRecruiting = false; int sPodsAvailable = 0; long sFeePerColonist = 0; int sPodPeople = 0; double sPodTonnes = 0; int sLifeSupportPods = 0; int sPodsAboard = 0; List<CourierTarget>? couriers = new();
        while (r.TryReadTag(out var f, out var wt))
          switch (f)
          {
            case 1 when wt == WireType.Varint: sSystemId = r.ReadUInt32(); break;
            case 2 when wt == WireType.Varint: sBodyId = r.ReadUInt32(); break;
            case 3 when wt == WireType.Varint: sRecruiting = r.ReadBool(); break;
            case 4 when wt == WireType.Varint: sPodsAvailable = r.ReadInt32(); break;
            case 5 when wt == WireType.Varint: sFeePerColonist = r.ReadInt64(); break;
            case 6 when wt == WireType.Varint: sPodPeople = r.ReadInt32(); break;
            case 7 when wt == WireType.Fixed64: sPodTonnes = r.ReadDouble(); break;
            case 8 when wt == WireType.Varint: sLifeSupportPods = r.ReadInt32(); break;
            case 9 when wt == WireType.Varint: sPodsAboard = r.ReadInt32(); break;
            // Each field 10 payload is parsed by ReadCourierTarget and appended in the order it
            // arrived.
            case 10 when wt == WireType.Len: couriers.Add(ReadCourierTarget(r.ReadBytesSpan())); break;
            default: r.Skip(wt); break;
          }
        return new ColonistOffer { SystemId = sSystemId, BodyId = sBodyId, Recruiting = sRecruiting, PodsAvailable = sPodsAvailable, FeePerColonist = sFeePerColonist, PodPeople = sPodPeople, PodTonnes = sPodTonnes, LifeSupportPods = sLifeSupportPods, PodsAboard = sPodsAboard, Couriers = couriers.ToArray() };
    }
}
