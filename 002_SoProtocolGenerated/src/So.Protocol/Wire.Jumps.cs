/*
 * Converts job, jump, gate, known-system and lab messages between objects and a
 * protocol-buffers-style binary form, and checks their contract limits. Each Write method emits
 * its scalar, string, Guid and enum fields only when they differ from their defaults, and writes
 * every element of any non-null repeated field, tagging each value with a fixed field number
 * through ProtoWriter. Each Read method walks the tags with ProtoReader, keeps a value only when
 * both the field number and the wire type match, and skips everything else. Each Validate overload
 * returns the first contract violation it finds, or null. A field number used by a Write method
 * has to match the number its Read method expects, or the value is skipped and reads back as its
 * default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    /// <summary>
    /// Decodes a JobInfo from a complete message buffer. Fields may arrive in any order. If a
    /// scalar field appears twice, the later value overwrites the earlier one. Fields that never
    /// appear keep the defaults set below.
    /// </summary>
    public static JobInfo ReadJobInfo(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        // String fields start as "" rather than null, so a decoded JobInfo has non-null strings
        // even when those fields were never sent.
        string? vId = "";
        // An enum default is the member with value 0, which is also the value the writers leave
        // off the wire.
        JobKindCode vKind = default!;
        uint vIssuerSystem = 0;
        uint vIssuerBody = 0;
        uint vTargetSystem = 0;
        uint vTargetBody = 0;
        string? vItem = "";
        double vQuantity = 0;
        double vProgress = 0;
        long vReward = 0;
        long vDeposit = 0;
        long vUntilUnixSeconds = 0;
        double vDeadlineMinutes = 0;
        int vTier = 0;
        double vDanger = 0;
        JobStatusCode vStatus = default!;
        string? vTargetName = "";
        string? vFaction = "";
        double vSiteX = 0;
        double vSiteY = 0;
        int vGrade = 0;
        int vPartySize = 0;
        double vCargoTonnes = 0;
        int vCabins = 0;
        int vDataUnits = 0;
        int vMaxTierForYou = 0;
        bool vShared = false;
        string? vHolder = "";
        int vStage = 0;
        int vReplacements = 0;
        // Text stays null when field 31 is absent, unlike the string fields, which default to "".
        AlienText? vText = default!;
        bool vLanguageLocked = false;
        string? vLockReason = "";
        double vReading = 0;
        bool vReady = false;
        uint vReadyAtSystem = 0;
        uint vReadyAtBody = 0;
        string? vPoster = "";
        PlayerContractKindCode vContractKind = default!;
        bool vOpenCargo = false;
        long vHaulFee = 0;
        double vBidPremium = 0;
        double vPlannerMinutes = 0;
        // TryReadTag yields the next field number and wire type and returns false at the end of
        // the buffer, which ends the loop.
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                // A case only consumes the value when the wire type is the one this field is
                // encoded with. It then continues to the next tag. On a mismatch it breaks out of
                // the switch to the Skip call below.
                case 1: if (wire == WireType.Len) { vId = m.ReadString(); continue; } break;
                // The raw int is cast without a range check, so an integer outside JobKindCode's
                // declared members is kept as an undeclared enum value.
                case 2: if (wire == WireType.Varint) { vKind = (JobKindCode)m.ReadInt32(); continue; } break;
                case 3: if (wire == WireType.Varint) { vIssuerSystem = m.ReadUInt32(); continue; } break;
                case 4: if (wire == WireType.Varint) { vIssuerBody = m.ReadUInt32(); continue; } break;
                case 5: if (wire == WireType.Varint) { vTargetSystem = m.ReadUInt32(); continue; } break;
                case 6: if (wire == WireType.Varint) { vTargetBody = m.ReadUInt32(); continue; } break;
                case 7: if (wire == WireType.Len) { vItem = m.ReadString(); continue; } break;
                case 8: if (wire == WireType.Fixed64) { vQuantity = m.ReadDouble(); continue; } break;
                case 9: if (wire == WireType.Fixed64) { vProgress = m.ReadDouble(); continue; } break;
                case 10: if (wire == WireType.Varint) { vReward = m.ReadInt64(); continue; } break;
                case 11: if (wire == WireType.Varint) { vDeposit = m.ReadInt64(); continue; } break;
                case 12: if (wire == WireType.Varint) { vUntilUnixSeconds = m.ReadInt64(); continue; } break;
                case 13: if (wire == WireType.Fixed64) { vDeadlineMinutes = m.ReadDouble(); continue; } break;
                case 14: if (wire == WireType.Varint) { vTier = m.ReadInt32(); continue; } break;
                case 15: if (wire == WireType.Fixed64) { vDanger = m.ReadDouble(); continue; } break;
                case 16: if (wire == WireType.Varint) { vStatus = (JobStatusCode)m.ReadInt32(); continue; } break;
                case 17: if (wire == WireType.Len) { vTargetName = m.ReadString(); continue; } break;
                case 18: if (wire == WireType.Len) { vFaction = m.ReadString(); continue; } break;
                case 19: if (wire == WireType.Fixed64) { vSiteX = m.ReadDouble(); continue; } break;
                case 20: if (wire == WireType.Fixed64) { vSiteY = m.ReadDouble(); continue; } break;
                case 21: if (wire == WireType.Varint) { vGrade = m.ReadInt32(); continue; } break;
                case 22: if (wire == WireType.Varint) { vPartySize = m.ReadInt32(); continue; } break;
                case 23: if (wire == WireType.Fixed64) { vCargoTonnes = m.ReadDouble(); continue; } break;
                case 24: if (wire == WireType.Varint) { vCabins = m.ReadInt32(); continue; } break;
                case 25: if (wire == WireType.Varint) { vDataUnits = m.ReadInt32(); continue; } break;
                case 26: if (wire == WireType.Varint) { vMaxTierForYou = m.ReadInt32(); continue; } break;
                case 27: if (wire == WireType.Varint) { vShared = m.ReadBool(); continue; } break;
                case 28: if (wire == WireType.Len) { vHolder = m.ReadString(); continue; } break;
                case 29: if (wire == WireType.Varint) { vStage = m.ReadInt32(); continue; } break;
                case 30: if (wire == WireType.Varint) { vReplacements = m.ReadInt32(); continue; } break;
                // The nested message is length-delimited. ReadBytesSpan returns its payload, and
                // ReadAlienText parses that slice on its own, so the inner fields do not disturb
                // the outer loop.
                case 31: if (wire == WireType.Len) { vText = ReadAlienText(m.ReadBytesSpan()); continue; } break;
                case 32: if (wire == WireType.Varint) { vLanguageLocked = m.ReadBool(); continue; } break;
                case 33: if (wire == WireType.Len) { vLockReason = m.ReadString(); continue; } break;
                case 34: if (wire == WireType.Fixed64) { vReading = m.ReadDouble(); continue; } break;
                case 35: if (wire == WireType.Varint) { vReady = m.ReadBool(); continue; } break;
                case 36: if (wire == WireType.Varint) { vReadyAtSystem = m.ReadUInt32(); continue; } break;
                case 37: if (wire == WireType.Varint) { vReadyAtBody = m.ReadUInt32(); continue; } break;
                case 38: if (wire == WireType.Len) { vPoster = m.ReadString(); continue; } break;
                case 39: if (wire == WireType.Varint) { vContractKind = (PlayerContractKindCode)m.ReadInt32(); continue; } break;
                case 40: if (wire == WireType.Varint) { vOpenCargo = m.ReadBool(); continue; } break;
                case 41: if (wire == WireType.Varint) { vHaulFee = m.ReadInt64(); continue; } break;
                case 42: if (wire == WireType.Fixed64) { vBidPremium = m.ReadDouble(); continue; } break;
                case 43: if (wire == WireType.Fixed64) { vPlannerMinutes = m.ReadDouble(); continue; } break;
            }
            // Reached for unknown field numbers and for wire-type mismatches. Skip consumes the
            // value according to its wire type so the next TryReadTag lands on a tag boundary.
            m.Skip(wire);
        }
        // Every JobInfo property is assigned from its local, so absent fields carry the defaults
        // set at the top.
        return new JobInfo { Id = vId, Kind = vKind, IssuerSystem = vIssuerSystem, IssuerBody = vIssuerBody, TargetSystem = vTargetSystem, TargetBody = vTargetBody, Item = vItem, Quantity = vQuantity, Progress = vProgress, Reward = vReward, Deposit = vDeposit, UntilUnixSeconds = vUntilUnixSeconds, DeadlineMinutes = vDeadlineMinutes, Tier = vTier, Danger = vDanger, Status = vStatus, TargetName = vTargetName, Faction = vFaction, SiteX = vSiteX, SiteY = vSiteY, Grade = vGrade, PartySize = vPartySize, CargoTonnes = vCargoTonnes, Cabins = vCabins, DataUnits = vDataUnits, MaxTierForYou = vMaxTierForYou, Shared = vShared, Holder = vHolder, Stage = vStage, Replacements = vReplacements, Text = vText, LanguageLocked = vLanguageLocked, LockReason = vLockReason, Reading = vReading, Ready = vReady, ReadyAtSystem = vReadyAtSystem, ReadyAtBody = vReadyAtBody, Poster = vPoster, ContractKind = vContractKind, OpenCargo = vOpenCargo, HaulFee = vHaulFee, BidPremium = vBidPremium, PlannerMinutes = vPlannerMinutes };
    }
    /// <summary>
    /// Checks string lengths in a fixed order and returns at the first failure. For example, an Id
    /// of 70 characters yields ("JobInfo", "Id", "max_length") even if Item is also too long.
    /// </summary>
    public static ContractViolation? Validate(JobInfo m)
    {
        // The property pattern fails for null, so a null Id passes. Length counts UTF-16 code
        // units, not bytes on the wire.
        if (m.Id is { Length: > 64 }) return new ContractViolation("JobInfo", "Id", "max_length");
        if (m.Item is { Length: > 64 }) return new ContractViolation("JobInfo", "Item", "max_length");
        if (m.TargetName is { Length: > 64 }) return new ContractViolation("JobInfo", "TargetName", "max_length");
        if (m.Faction is { Length: > 16 }) return new ContractViolation("JobInfo", "Faction", "max_length");
        if (m.Holder is { Length: > 32 }) return new ContractViolation("JobInfo", "Holder", "max_length");
        if (m.LockReason is { Length: > 96 }) return new ContractViolation("JobInfo", "LockReason", "max_length");
        if (m.Poster is { Length: > 32 }) return new ContractViolation("JobInfo", "Poster", "max_length");
        // Text is checked only after all string limits pass. Any violation from the AlienText
        // overload is returned unchanged.
        if (m.Text is not null)
        {
            var v = Validate(m.Text);
            if (v is not null) return v;
        }
        return null;
    }

    /// <summary>
    /// Encodes a JobResult. Each field is written only when it is non-default, and a reader treats
    /// an absent field as that same default, so values survive a round trip.
    /// </summary>
    public static void Write(ProtoWriter w, JobResult m)
    {
        // Guid.Empty is omitted. ReadJobResult's local starts at default(Guid), which equals
        // Guid.Empty.
        if (m.CommandId != System.Guid.Empty)
        {
            w.WriteGuid(1, m.CommandId);
        }
        if (!string.IsNullOrEmpty(m.JobId))
        {
            w.WriteString(2, m.JobId);
        }
        // Outcome is written as the enum's int value. Value 0 is left off, and the reader restores
        // it through default.
        if (m.Outcome != (JobStatusCode)0)
        {
            w.WriteInt32(3, (int)m.Outcome);
        }
        if (m.Credits != 0)
        {
            w.WriteInt64(4, m.Credits);
        }
        // -0.0 compares equal to 0.0 and is omitted, so it reads back as +0.0. NaN compares
        // unequal and is written.
        if (m.Xp != 0.0)
        {
            w.WriteDouble(5, m.Xp);
        }
        if (m.Balance != 0)
        {
            w.WriteInt64(6, m.Balance);
        }
    }

    /// <summary>
    /// Decodes a JobResult using the same tag loop as ReadJobInfo. Unknown or mismatched fields are
    /// skipped, and absent fields stay at their defaults.
    /// </summary>
    public static JobResult ReadJobResult(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        System.Guid vCommandId = default!;
        string? vJobId = "";
        JobStatusCode vOutcome = default!;
        long vCredits = 0;
        double vXp = 0;
        long vBalance = 0;
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                // The Guid is expected under the Len wire type, matching WriteGuid on field 1. A
                // Varint-tagged field 1 would be skipped.
                case 1: if (wire == WireType.Len) { vCommandId = m.ReadGuid(); continue; } break;
                case 2: if (wire == WireType.Len) { vJobId = m.ReadString(); continue; } break;
                case 3: if (wire == WireType.Varint) { vOutcome = (JobStatusCode)m.ReadInt32(); continue; } break;
                case 4: if (wire == WireType.Varint) { vCredits = m.ReadInt64(); continue; } break;
                case 5: if (wire == WireType.Fixed64) { vXp = m.ReadDouble(); continue; } break;
                case 6: if (wire == WireType.Varint) { vBalance = m.ReadInt64(); continue; } break;
            }
            m.Skip(wire);
        }
        return new JobResult { CommandId = vCommandId, JobId = vJobId, Outcome = vOutcome, Credits = vCredits, Xp = vXp, Balance = vBalance };
    }
    /// <summary>
    /// JobId is the only length-limited field. A null JobId passes.
    /// </summary>
    public static ContractViolation? Validate(JobResult m)
    {
        if (m.JobId is { Length: > 64 }) return new ContractViolation("JobResult", "JobId", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes a JumpRequest, writing only non-default fields numbered 1 to 5.
    /// </summary>
    public static void Write(ProtoWriter w, JumpRequest m)
    {
        if (m.DestinationSystemId != 0)
        {
            w.WriteUInt32(1, m.DestinationSystemId);
        }
        // Booleans are written only when true. A false Cancel or Confirm is absent and decodes as
        // false.
        if (m.Cancel)
        {
            w.WriteBool(2, m.Cancel);
        }
        if (m.Confirm)
        {
            w.WriteBool(3, m.Confirm);
        }
        // ArrivalOffset is a signed int, and any non-zero value, including a negative one, goes
        // through WriteInt32.
        if (m.ArrivalOffset != 0)
        {
            w.WriteInt32(4, m.ArrivalOffset);
        }
        if (m.SeamPick != 0)
        {
            w.WriteUInt32(5, m.SeamPick);
        }
    }

    /// <summary>
    /// Decodes a JumpRequest. Every field uses the Varint wire type, so a field sent with any other
    /// wire type is skipped.
    /// </summary>
    public static JumpRequest ReadJumpRequest(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        uint vDestinationSystemId = 0;
        bool vCancel = false;
        bool vConfirm = false;
        int vArrivalOffset = 0;
        uint vSeamPick = 0;
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                case 1: if (wire == WireType.Varint) { vDestinationSystemId = m.ReadUInt32(); continue; } break;
                case 2: if (wire == WireType.Varint) { vCancel = m.ReadBool(); continue; } break;
                case 3: if (wire == WireType.Varint) { vConfirm = m.ReadBool(); continue; } break;
                case 4: if (wire == WireType.Varint) { vArrivalOffset = m.ReadInt32(); continue; } break;
                case 5: if (wire == WireType.Varint) { vSeamPick = m.ReadUInt32(); continue; } break;
            }
            m.Skip(wire);
        }
        return new JumpRequest { DestinationSystemId = vDestinationSystemId, Cancel = vCancel, Confirm = vConfirm, ArrivalOffset = vArrivalOffset, SeamPick = vSeamPick };
    }
    /// <summary>
    /// JumpRequest has no strings or repeated fields, so no length limit applies and the result is
    /// always null.
    /// </summary>
    public static ContractViolation? Validate(JumpRequest m)
    {
        return null;
    }

    /// <summary>
    /// Encodes a JumpStatus. State and Refusal are written as their enum ints, and zero is omitted.
    /// </summary>
    public static void Write(ProtoWriter w, JumpStatus m)
    {
        if (m.State != (JumpState)0)
        {
            w.WriteInt32(1, (int)m.State);
        }
        if (m.DestinationSystemId != 0)
        {
            w.WriteUInt32(2, m.DestinationSystemId);
        }
        if (m.DepartTick != 0)
        {
            w.WriteInt64(3, m.DepartTick);
        }
        if (m.Refusal != (JumpRefusal)0)
        {
            w.WriteInt32(4, (int)m.Refusal);
        }
        if (m.Skipped != 0)
        {
            w.WriteInt32(5, m.Skipped);
        }
        if (m.Fuel != 0.0)
        {
            w.WriteDouble(6, m.Fuel);
        }
        // Each element gets its own field-7 tag, in array order, with no packed wrapper. For
        // example, Riding {5, 9} emits two field-7 varints, 5 then 9.
        if (m.Riding is not null)
        {
            foreach (var r in m.Riding)
            {
                w.WriteUInt32(7, r);
            }
        }
        if (m.LeftBehind is not null)
        {
            foreach (var r in m.LeftBehind)
            {
                w.WriteUInt32(8, r);
            }
        }
    }

    /// <summary>
    /// Decodes a JumpStatus. Its repeated fields are collected one element per tag.
    /// </summary>
    public static JumpStatus ReadJumpStatus(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        JumpState vState = default!;
        uint vDestinationSystemId = 0;
        long vDepartTick = 0;
        JumpRefusal vRefusal = default!;
        int vSkipped = 0;
        double vFuel = 0;
        // The lists start empty, so Riding and LeftBehind decode as empty arrays rather than null
        // when no element was sent.
        var vRiding = new List<uint>();
        var vLeftBehind = new List<uint>();
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                case 1: if (wire == WireType.Varint) { vState = (JumpState)m.ReadInt32(); continue; } break;
                case 2: if (wire == WireType.Varint) { vDestinationSystemId = m.ReadUInt32(); continue; } break;
                case 3: if (wire == WireType.Varint) { vDepartTick = m.ReadInt64(); continue; } break;
                case 4: if (wire == WireType.Varint) { vRefusal = (JumpRefusal)m.ReadInt32(); continue; } break;
                case 5: if (wire == WireType.Varint) { vSkipped = m.ReadInt32(); continue; } break;
                case 6: if (wire == WireType.Fixed64) { vFuel = m.ReadDouble(); continue; } break;
                // Each field-7 tag appends one element, preserving wire order. Only unpacked
                // Varint elements are accepted. A Len-tagged field 7 is skipped.
                case 7: if (wire == WireType.Varint) { vRiding.Add(m.ReadUInt32()); continue; } break;
                case 8: if (wire == WireType.Varint) { vLeftBehind.Add(m.ReadUInt32()); continue; } break;
            }
            m.Skip(wire);
        }
        // ToArray copies the collected elements into the arrays that the JumpStatus validator
        // counts.
        return new JumpStatus { State = vState, DestinationSystemId = vDestinationSystemId, DepartTick = vDepartTick, Refusal = vRefusal, Skipped = vSkipped, Fuel = vFuel, Riding = vRiding.ToArray(), LeftBehind = vLeftBehind.ToArray() };
    }
    /// <summary>
    /// Each list may hold at most 8 system ids. A Riding array of 9 yields ("JumpStatus", "Riding",
    /// "max_length"). A null array passes.
    /// </summary>
    public static ContractViolation? Validate(JumpStatus m)
    {
        if (m.Riding is { Length: > 8 }) return new ContractViolation("JumpStatus", "Riding", "max_length");
        if (m.LeftBehind is { Length: > 8 }) return new ContractViolation("JumpStatus", "LeftBehind", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes a JumpTrackStatus. CommandId goes out as a Len-typed Guid on field 1 only when it is
    /// not empty.
    /// </summary>
    public static void Write(ProtoWriter w, JumpTrackStatus m)
    {
        if (m.CommandId != System.Guid.Empty)
        {
            w.WriteGuid(1, m.CommandId);
        }
        if (m.TraceId != 0)
        {
            w.WriteUInt32(2, m.TraceId);
        }
        if (m.Outcome != (TrackOutcomeCode)0)
        {
            w.WriteInt32(3, (int)m.Outcome);
        }
        if (!string.IsNullOrEmpty(m.ShipName))
        {
            w.WriteString(4, m.ShipName);
        }
        // Each leg is written as its own field-5 varint, in order. A null Legs array writes
        // nothing.
        if (m.Legs is not null)
        {
            foreach (var r in m.Legs)
            {
                w.WriteUInt32(5, r);
            }
        }
        if (m.EndTick != 0)
        {
            w.WriteInt64(6, m.EndTick);
        }
    }

    /// <summary>
    /// Decodes a JumpTrackStatus. ShipName defaults to "" and Legs to an empty array.
    /// </summary>
    public static JumpTrackStatus ReadJumpTrackStatus(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        System.Guid vCommandId = default!;
        uint vTraceId = 0;
        TrackOutcomeCode vOutcome = default!;
        string? vShipName = "";
        var vLegs = new List<uint>();
        long vEndTick = 0;
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                case 1: if (wire == WireType.Len) { vCommandId = m.ReadGuid(); continue; } break;
                case 2: if (wire == WireType.Varint) { vTraceId = m.ReadUInt32(); continue; } break;
                case 3: if (wire == WireType.Varint) { vOutcome = (TrackOutcomeCode)m.ReadInt32(); continue; } break;
                case 4: if (wire == WireType.Len) { vShipName = m.ReadString(); continue; } break;
                // Legs grow by one element per field-5 tag. The reader itself sets no upper bound,
                // so the limit is enforced only by Validate.
                case 5: if (wire == WireType.Varint) { vLegs.Add(m.ReadUInt32()); continue; } break;
                case 6: if (wire == WireType.Varint) { vEndTick = m.ReadInt64(); continue; } break;
            }
            m.Skip(wire);
        }
        return new JumpTrackStatus { CommandId = vCommandId, TraceId = vTraceId, Outcome = vOutcome, ShipName = vShipName, Legs = vLegs.ToArray(), EndTick = vEndTick };
    }
    /// <summary>
    /// ShipName is checked before Legs, so when both are too long, the ShipName violation is the
    /// one returned.
    /// </summary>
    public static ContractViolation? Validate(JumpTrackStatus m)
    {
        if (m.ShipName is { Length: > 64 }) return new ContractViolation("JumpTrackStatus", "ShipName", "max_length");
        // At most 3 legs are allowed. Legs {1, 2, 3} passes, while {1, 2, 3, 4} yields
        // ("JumpTrackStatus", "Legs", "max_length").
        if (m.Legs is { Length: > 3 }) return new ContractViolation("JumpTrackStatus", "Legs", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes a JumpWitnessed. Coordinates X and Y are Fixed64 doubles, omitted when they equal
    /// 0.0.
    /// </summary>
    public static void Write(ProtoWriter w, JumpWitnessed m)
    {
        if (m.TraceId != 0)
        {
            w.WriteUInt32(1, m.TraceId);
        }
        if (!string.IsNullOrEmpty(m.ShipName))
        {
            w.WriteString(2, m.ShipName);
        }
        if (m.X != 0.0)
        {
            w.WriteDouble(3, m.X);
        }
        if (m.Y != 0.0)
        {
            w.WriteDouble(4, m.Y);
        }
        if (m.ExpiresTick != 0)
        {
            w.WriteInt64(5, m.ExpiresTick);
        }
        // Traceable and WakeOnly are written only when true.
        if (m.Traceable)
        {
            w.WriteBool(6, m.Traceable);
        }
        if (!string.IsNullOrEmpty(m.HullClass))
        {
            w.WriteString(7, m.HullClass);
        }
        if (m.WakeOnly)
        {
            w.WriteBool(8, m.WakeOnly);
        }
    }

    /// <summary>
    /// Decodes a JumpWitnessed. A coordinate that is absent because it was 0.0 reads back as 0.
    /// </summary>
    public static JumpWitnessed ReadJumpWitnessed(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        uint vTraceId = 0;
        string? vShipName = "";
        double vX = 0;
        double vY = 0;
        long vExpiresTick = 0;
        bool vTraceable = false;
        string? vHullClass = "";
        bool vWakeOnly = false;
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                case 1: if (wire == WireType.Varint) { vTraceId = m.ReadUInt32(); continue; } break;
                case 2: if (wire == WireType.Len) { vShipName = m.ReadString(); continue; } break;
                case 3: if (wire == WireType.Fixed64) { vX = m.ReadDouble(); continue; } break;
                case 4: if (wire == WireType.Fixed64) { vY = m.ReadDouble(); continue; } break;
                case 5: if (wire == WireType.Varint) { vExpiresTick = m.ReadInt64(); continue; } break;
                case 6: if (wire == WireType.Varint) { vTraceable = m.ReadBool(); continue; } break;
                case 7: if (wire == WireType.Len) { vHullClass = m.ReadString(); continue; } break;
                case 8: if (wire == WireType.Varint) { vWakeOnly = m.ReadBool(); continue; } break;
            }
            m.Skip(wire);
        }
        return new JumpWitnessed { TraceId = vTraceId, ShipName = vShipName, X = vX, Y = vY, ExpiresTick = vExpiresTick, Traceable = vTraceable, HullClass = vHullClass, WakeOnly = vWakeOnly };
    }
    /// <summary>
    /// ShipName allows up to 64 code units and HullClass up to 32. Null values pass.
    /// </summary>
    public static ContractViolation? Validate(JumpWitnessed m)
    {
        if (m.ShipName is { Length: > 64 }) return new ContractViolation("JumpWitnessed", "ShipName", "max_length");
        if (m.HullClass is { Length: > 32 }) return new ContractViolation("JumpWitnessed", "HullClass", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes one KnownGateInfo. It is used on its own and also as the nested element that
    /// KnownGates writes under field 1.
    /// </summary>
    public static void Write(ProtoWriter w, KnownGateInfo m)
    {
        if (m.GateId != 0)
        {
            w.WriteUInt32(1, m.GateId);
        }
        if (m.SystemId != 0)
        {
            w.WriteUInt32(2, m.SystemId);
        }
        if (m.X != 0.0)
        {
            w.WriteDouble(3, m.X);
        }
        if (m.Y != 0.0)
        {
            w.WriteDouble(4, m.Y);
        }
        if (m.LinkGateId != 0)
        {
            w.WriteUInt32(5, m.LinkGateId);
        }
        if (m.LinkSystemId != 0)
        {
            w.WriteUInt32(6, m.LinkSystemId);
        }
        if (m.Toll != 0)
        {
            w.WriteInt64(7, m.Toll);
        }
        // An empty or null Npc is omitted. On reading, both cases come back as "".
        if (!string.IsNullOrEmpty(m.Npc))
        {
            w.WriteString(8, m.Npc);
        }
        if (m.LegJumps != 0)
        {
            w.WriteInt32(9, m.LegJumps);
        }
        if (m.VoidJumps != 0)
        {
            w.WriteInt32(10, m.VoidJumps);
        }
    }

    /// <summary>
    /// Decodes one KnownGateInfo. When it is nested, data is the slice that ReadKnownGates takes
    /// from its own field 1.
    /// </summary>
    public static KnownGateInfo ReadKnownGateInfo(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        uint vGateId = 0;
        uint vSystemId = 0;
        double vX = 0;
        double vY = 0;
        uint vLinkGateId = 0;
        uint vLinkSystemId = 0;
        long vToll = 0;
        string? vNpc = "";
        int vLegJumps = 0;
        int vVoidJumps = 0;
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                case 1: if (wire == WireType.Varint) { vGateId = m.ReadUInt32(); continue; } break;
                case 2: if (wire == WireType.Varint) { vSystemId = m.ReadUInt32(); continue; } break;
                case 3: if (wire == WireType.Fixed64) { vX = m.ReadDouble(); continue; } break;
                case 4: if (wire == WireType.Fixed64) { vY = m.ReadDouble(); continue; } break;
                case 5: if (wire == WireType.Varint) { vLinkGateId = m.ReadUInt32(); continue; } break;
                case 6: if (wire == WireType.Varint) { vLinkSystemId = m.ReadUInt32(); continue; } break;
                case 7: if (wire == WireType.Varint) { vToll = m.ReadInt64(); continue; } break;
                case 8: if (wire == WireType.Len) { vNpc = m.ReadString(); continue; } break;
                case 9: if (wire == WireType.Varint) { vLegJumps = m.ReadInt32(); continue; } break;
                case 10: if (wire == WireType.Varint) { vVoidJumps = m.ReadInt32(); continue; } break;
            }
            m.Skip(wire);
        }
        return new KnownGateInfo { GateId = vGateId, SystemId = vSystemId, X = vX, Y = vY, LinkGateId = vLinkGateId, LinkSystemId = vLinkSystemId, Toll = vToll, Npc = vNpc, LegJumps = vLegJumps, VoidJumps = vVoidJumps };
    }
    /// <summary>
    /// Npc may hold at most 24 code units. It is the only limited field.
    /// </summary>
    public static ContractViolation? Validate(KnownGateInfo m)
    {
        if (m.Npc is { Length: > 24 }) return new ContractViolation("KnownGateInfo", "Npc", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes KnownGates. The gates are nested messages, and the two id lists are repeated
    /// unpacked varints.
    /// </summary>
    public static void Write(ProtoWriter w, KnownGates m)
    {
        if (m.Gates is not null)
        {
            foreach (var r in m.Gates)
            {
                // WriteMessage receives a callback that serializes each gate through the
                // KnownGateInfo overload. Each gate becomes its own field-1 entry.
                w.WriteMessage(1, r, (ProtoWriter s, KnownGateInfo x) => Write(s, x));
            }
        }
        if (m.RouteOuts is not null)
        {
            foreach (var r in m.RouteOuts)
            {
                w.WriteUInt32(2, r);
            }
        }
        if (m.HiddenLanes is not null)
        {
            foreach (var r in m.HiddenLanes)
            {
                w.WriteUInt32(3, r);
            }
        }
    }

    /// <summary>
    /// Decodes KnownGates. Each field-1 entry parses to one KnownGateInfo, and each field-2 or
    /// field-3 varint appends one id.
    /// </summary>
    public static KnownGates ReadKnownGates(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        var vGates = new List<KnownGateInfo>();
        var vRouteOuts = new List<uint>();
        var vHiddenLanes = new List<uint>();
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                // ReadBytesSpan limits the nested parse to that entry's length, so the gates are
                // decoded independently and appended in wire order.
                case 1: if (wire == WireType.Len) { vGates.Add(ReadKnownGateInfo(m.ReadBytesSpan())); continue; } break;
                case 2: if (wire == WireType.Varint) { vRouteOuts.Add(m.ReadUInt32()); continue; } break;
                case 3: if (wire == WireType.Varint) { vHiddenLanes.Add(m.ReadUInt32()); continue; } break;
            }
            m.Skip(wire);
        }
        return new KnownGates { Gates = vGates.ToArray(), RouteOuts = vRouteOuts.ToArray(), HiddenLanes = vHiddenLanes.ToArray() };
    }
    /// <summary>
    /// All three counts are checked before any gate is inspected. For example, 5000 gates yield
    /// ("KnownGates", "Gates", "max_length") without any gate being visited.
    /// </summary>
    public static ContractViolation? Validate(KnownGates m)
    {
        if (m.Gates is { Length: > 4096 }) return new ContractViolation("KnownGates", "Gates", "max_length");
        if (m.RouteOuts is { Length: > 64 }) return new ContractViolation("KnownGates", "RouteOuts", "max_length");
        if (m.HiddenLanes is { Length: > 1024 }) return new ContractViolation("KnownGates", "HiddenLanes", "max_length");
        // Gates are validated in array order, and the first gate with an Npc longer than 24 stops
        // the scan.
        if (m.Gates is not null)
        {
            foreach (var p in m.Gates)
            {
                var v = Validate(p);
                if (v is not null) return v;
            }
        }
        return null;
    }

    /// <summary>
    /// Encodes KnownSystems: each id is a field-1 varint, followed by Added only when it is true.
    /// </summary>
    public static void Write(ProtoWriter w, KnownSystems m)
    {
        if (m.SystemIds is not null)
        {
            foreach (var r in m.SystemIds)
            {
                w.WriteUInt32(1, r);
            }
        }
        if (m.Added)
        {
            w.WriteBool(2, m.Added);
        }
    }

    /// <summary>
    /// Decodes KnownSystems. The id list starts empty, so a message with no ids yields an empty
    /// array.
    /// </summary>
    public static KnownSystems ReadKnownSystems(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        var vSystemIds = new List<uint>();
        bool vAdded = false;
        while (m.TryReadTag(out int field, out var wire))
        {
            switch (field)
            {
                case 1: if (wire == WireType.Varint) { vSystemIds.Add(m.ReadUInt32()); continue; } break;
                case 2: if (wire == WireType.Varint) { vAdded = m.ReadBool(); continue; } break;
            }
            m.Skip(wire);
        }
        return new KnownSystems { SystemIds = vSystemIds.ToArray(), Added = vAdded };
    }
    /// <summary>
    /// SystemIds is capped at 131072 entries. A null array passes.
    /// </summary>
    public static ContractViolation? Validate(KnownSystems m)
    {
        if (m.SystemIds is { Length: > 131072 }) return new ContractViolation("KnownSystems", "SystemIds", "max_length");
        return null;
    }

    /// <summary>
    /// Encodes a LabInfo, writing each of its four fields only when it is non-zero.
    /// </summary>
    public static void Write(ProtoWriter w, LabInfo m)
    {
        if (m.SystemId != 0)
        {
            w.WriteUInt32(1, m.SystemId);
        }
        if (m.BodyId != 0)
        {
            w.WriteUInt32(2, m.BodyId);
        }
        if (m.Level != 0)
        {
            w.WriteInt32(3, m.Level);
        }
        // ReadyAtMs is an Int64 varint on field 4. A zero value leaves the field off the wire.
        if (m.ReadyAtMs != 0)
        {
            w.WriteInt64(4, m.ReadyAtMs);
        }
    }
}
