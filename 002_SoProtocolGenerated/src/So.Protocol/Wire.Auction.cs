/*
 * Converts So.Contracts auction, augment, ban, bar and bay messages to and from tagged
 * protobuf-style fields, and checks messages against count and length limits. Each message has a
 * Write overload that emits only non-default fields through a ProtoWriter, a Read method that
 * loops over tags from its own ProtoReader, and a Validate overload that returns the first
 * ContractViolation or null. Nested messages tie the three together: Write hands each element to
 * WriteMessage with the element's Write overload, Read decodes each length-delimited payload with
 * the element's Read method, and Validate recurses into elements only after the parent's own
 * checks pass. Calls share no state; every Read builds its reader and locals afresh.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

/// <summary>Codecs and validation for So.Contracts messages.</summary>
public static partial class Wire
{
    /// <summary>Validate a transmitted <see cref="AuctionLotInfo"/>.</summary>
    public static ContractViolation? Validate(AuctionLotInfo m)
    {
        {
            // Length is string.Length, so the 64 limit counts UTF-16 code units, not encoded
            // bytes. A null Title passes, and a decoded Title is never null because decoders start
            // strings at "".
            var s = m.Title;
            if (s is not null && s.Length > 64)
                return new ContractViolation("AuctionLotInfo", "Title", "max_length");
        }

        // The count check runs before any element is inspected, so 33 items fail here with "Items"
        // even when an item would also fail its own checks.
        if (m.Items is { } l_Items && l_Items.Length > 32)
            return new ContractViolation("AuctionLotInfo", "Items", "max_length");

        // Each element goes through the Validate overload for its type, and the scan stops at the
        // first non-null result. That result is returned as it is, with no wrapper naming the
        // parent field.
        if (m.Items is { } ps_Items)
            foreach (var it in ps_Items)
            {
                var __r = Validate(it);
                if (__r is not null)
                    return __r;
            }
        // Null means every count, length and nested check above passed.
        return null;
    }

    /// <summary>Encode AuctionNotice.</summary>
    public static void Write(ProtoWriter w, So.Contracts.AuctionNotice m)
    {
        // Each field is emitted only when it differs from its default. The reader starts every
        // local at that same default, so an omitted field decodes to the value it had. The field
        // numbers here must match the case labels in ReadAuctionNotice.
        if (m.Kind != default)
            w.WriteInt32(1, (int)m.Kind);

        if (m.LotId != default)
            w.WriteGuid(2, m.LotId);

        // Null and "" are both skipped, so a null Title arrives on the other side as "".
        if (!string.IsNullOrEmpty(m.Title))
            w.WriteString(3, m.Title);

        // Only exactly zero is dropped; negative amounts are nonzero and are written.
        if (m.Amount != 0L)
            w.WriteInt64(4, m.Amount);

        // A SystemId or BodyId of 0 cannot be told apart on the wire from one that was never set.
        if (m.SystemId != 0u)
            w.WriteUInt32(5, m.SystemId);

        if (m.BodyId != 0u)
            w.WriteUInt32(6, m.BodyId);

    }// AuctionNotice

    /// <summary>Decode <see cref="AuctionNotice"/> from span.</summary>
    public static AuctionNotice ReadAuctionNotice(ReadOnlySpan<byte> data)
    {
        // The scalar locals keep the last value seen for each field number, so a field that
        // arrives twice overwrites its earlier value.
        var r = new ProtoReader(data);
        So.Contracts.AuctionNoticeCode f1 = default;
        Guid f2 = default;
        string f3 = "";
        long f4 = 0L;
        uint f5 = 0u;
        uint f6 = 0u;
        // The loop runs until TryReadTag returns false. Each case also requires the expected wire
        // type, so a known field number carrying a different wire type falls through to default,
        // is skipped, and leaves its local at the default.
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Varint:
                    // The cast accepts any int32, so numbers outside the defined AuctionNoticeCode
                    // members pass through decoding unchanged.
                    f1 = (So.Contracts.AuctionNoticeCode)r.ReadInt32();
                    break;
                // Guids travel as length-delimited fields, matching WriteGuid on the writer side.
                // A field 2 sent as a varint is skipped.
                case 2 when wt == WireType.Len:
                    f2 = r.ReadGuid();
                    break;
                case 3 when wt == WireType.Len:
                    f3 = r.ReadString();
                    break;
                case 4 when wt == WireType.Varint:
                    f4 = r.ReadInt64();
                    break;
                case 5 when wt == WireType.Varint:
                    f5 = r.ReadUInt32();
                    break;
                case 6 when wt == WireType.Varint:
                    f6 = r.ReadUInt32();
                    break;
                default:
                    // Unknown field numbers are skipped according to their wire type, so messages
                    // that carry extra fields still decode.
                    r.Skip(wt);
                    break;
            }

        // The message is built once, after the loop, so absent fields take the defaults declared
        // above.
        var m = new AuctionNotice()
        {
            Kind = f1,
            LotId = f2,
            Title = f3,
            Amount = f4,
            SystemId = f5,
            BodyId = f6,
        };
        return m;
    }// AuctionNotice

    /// <summary>Validate a transmitted <see cref="AuctionNotice"/>.</summary>
    public static ContractViolation? Validate(AuctionNotice m)
    {
        {
            // Title uses the same 64-unit limit as lot titles. Kind, Amount and the ids are not
            // checked and are accepted at any value.
            var s = m.Title;
            if (s is not null && s.Length > 64)
                return new ContractViolation("AuctionNotice", "Title", "max_length");
        }
        return null;
    }

    /// <summary>Encode AuctionQuery.</summary>
    public static void Write(ProtoWriter w, So.Contracts.AuctionQuery m)
    {
        // CommandId is the only field. A default Guid writes nothing at all for this message.
        if (m.CommandId != default)
            w.WriteGuid(1, m.CommandId);

    }// AuctionQuery

    /// <summary>Decode <see cref="AuctionQuery"/> from span.</summary>
    public static AuctionQuery ReadAuctionQuery(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Len:
                    f1 = r.ReadGuid();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        var m = new AuctionQuery()
        {
            CommandId = f1,
        };
        return m;
    }// AuctionQuery

    /// <summary>Validate a transmitted <see cref="AuctionQuery"/>.</summary>
    public static ContractViolation? Validate(AuctionQuery m)
    {
        // AuctionQuery declares no constraints, so this returns null for every input.
        return null;
    }

    /// <summary>Encode AuctionView.</summary>
    public static void Write(ProtoWriter w, So.Contracts.AuctionView m)
    {
        // Each lot becomes its own field-1 entry through WriteMessage, whose static lambda
        // resolves to the Write overload for the element type. A null Lots array writes nothing,
        // the same as an empty one.
        if (m.Lots is { } ps_Lots_1)
            foreach (var it in ps_Lots_1)
                w.WriteMessage(1, it, static (s, x) => Write(s, x));

        if (m.NowUnixMs != 0L)
            w.WriteInt64(2, m.NowUnixMs);

        // Watch strings are written one tag each, in array order. No per-element emptiness check
        // runs, so empty strings inside the array are sent too.
        if (m.Watch is { } ps_Watch_1)
            foreach (var it in ps_Watch_1)
                w.WriteString(3, it);

    }// AuctionView

    /// <summary>Decode <see cref="AuctionView"/> from span.</summary>
    public static AuctionView ReadAuctionView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Repeated fields collect into lists in arrival order. Every occurrence appends, unlike
        // the scalar locals, which overwrite.
        var f1 = new List<So.Contracts.AuctionLotInfo>();
        long f2 = 0L;
        var f3 = new List<string>();
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Len:
                    // ReadBytesSpan yields only the nested payload, and ReadAuctionLotInfo decodes
                    // it with its own reader, so nested tags never reach this loop.
                    f1.Add(ReadAuctionLotInfo(r.ReadBytesSpan()));
                    break;
                case 2 when wt == WireType.Varint:
                    f2 = r.ReadInt64();
                    break;
                case 3 when wt == WireType.Len:
                    f3.Add(r.ReadString());
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        // ToArray on an empty list gives an empty array, so a decoded AuctionView never has null
        // Lots or Watch, even when the sender's arrays were null.
        var m = new AuctionView()
        {
            Lots = f1.ToArray(),
            NowUnixMs = f2,
            Watch = f3.ToArray(),
        };
        return m;
    }// AuctionView

    /// <summary>Validate a transmitted <see cref="AuctionView"/>.</summary>
    public static ContractViolation? Validate(AuctionView m)
    {
        // Both count limits are checked before any lot is validated. For example, 65 lots return
        // "Lots"; 10 lots with 11 watch entries return "Watch". Each lot's own Validate runs only
        // when both counts pass.
        if (m.Lots is { } l_Lots && l_Lots.Length > 64)
            return new ContractViolation("AuctionView", "Lots", "max_length");

        // Watch is limited by entry count only; the strings in it have no length check.
        if (m.Watch is { } l_Watch && l_Watch.Length > 10)
            return new ContractViolation("AuctionView", "Watch", "max_length");

        if (m.Lots is { } ps_Lots)
            foreach (var it in ps_Lots)
            {
                var __r = Validate(it);
                if (__r is not null)
                    return __r;
            }
        return null;
    }

    /// <summary>Encode AugmentView.</summary>
    public static void Write(ProtoWriter w, So.Contracts.AugmentView m)
    {
        // Implants and Development are repeated strings on fields 1 and 2. The reader appends in
        // arrival order, so element order survives a round trip.
        if (m.Implants is { } ps_Implants_1)
            foreach (var it in ps_Implants_1)
                w.WriteString(1, it);

        if (m.Development is { } ps_Development_2)
            foreach (var it in ps_Development_2)
                w.WriteString(2, it);

        // A Slots value of 0 is omitted and decodes as 0. Negative values are written.
        if (m.Slots != 0)
            w.WriteInt32(3, m.Slots);

    }// AugmentView

    /// <summary>Decode <see cref="AugmentView"/> from span.</summary>
    public static AugmentView ReadAugmentView(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        // Two separate lists keep field 1 and field 2 strings apart even when their tags
        // interleave on the wire.
        var f1 = new List<string>();
        var f2 = new List<string>();
        int f3 = 0;
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Len:
                    f1.Add(r.ReadString());
                    break;
                case 2 when wt == WireType.Len:
                    f2.Add(r.ReadString());
                    break;
                case 3 when wt == WireType.Varint:
                    f3 = r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        var m = new AugmentView()
        {
            Implants = f1.ToArray(),
            Development = f2.ToArray(),
            Slots = f3,
        };
        return m;
    }// AugmentView

    /// <summary>Validate a transmitted <see cref="AugmentView"/>.</summary>
    public static ContractViolation? Validate(AugmentView m)
    {
        // Only array counts are limited: 8 implants and 16 development entries. For example, 9
        // implants return "Implants" before Development is looked at. Slots and the string lengths
        // are not checked.
        if (m.Implants is { } l_Implants && l_Implants.Length > 8)
            return new ContractViolation("AugmentView", "Implants", "max_length");

        if (m.Development is { } l_Development && l_Development.Length > 16)
            return new ContractViolation("AugmentView", "Development", "max_length");
        return null;
    }

    /// <summary>Encode BanTableEntry.</summary>
    public static void Write(ProtoWriter w, So.Contracts.BanTableEntry m)
    {
        if (m.CommandId != default)
            w.WriteGuid(1, m.CommandId);

        // A Ban of 0 is not sent and decodes as 0.
        if (m.Ban != 0)
            w.WriteInt32(2, m.Ban);

    }// BanTableEntry

    /// <summary>Decode <see cref="BanTableEntry"/> from span.</summary>
    public static BanTableEntry ReadBanTableEntry(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        int f2 = 0;
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Len:
                    f1 = r.ReadGuid();
                    break;
                case 2 when wt == WireType.Varint:
                    f2 = r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        var m = new BanTableEntry()
        {
            CommandId = f1,
            Ban = f2,
        };
        return m;
    }// BanTableEntry

    /// <summary>Validate a transmitted <see cref="BanTableEntry"/>.</summary>
    public static ContractViolation? Validate(BanTableEntry m)
    {
        // BanTableEntry declares no constraints, so this returns null for every input.
        return null;
    }

    /// <summary>Encode BarCommand.</summary>
    public static void Write(ProtoWriter w, So.Contracts.BarCommand m)
    {
        // Pick and Grade use int32, while Stake and Round use int64. The reader must use the same
        // widths for fields 3 to 6, or large stakes and rounds would be read into the wrong type.
        if (m.CommandId != default)
            w.WriteGuid(1, m.CommandId);

        if (m.Kind != default)
            w.WriteInt32(2, (int)m.Kind);

        if (m.Pick != 0)
            w.WriteInt32(3, m.Pick);

        if (m.Stake != 0L)
            w.WriteInt64(4, m.Stake);

        if (m.Round != 0L)
            w.WriteInt64(5, m.Round);

        if (m.Grade != 0)
            w.WriteInt32(6, m.Grade);

    }// BarCommand

    /// <summary>Decode <see cref="BarCommand"/> from span.</summary>
    public static BarCommand ReadBarCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        So.Contracts.BarCommandCode f2 = default;
        int f3 = 0;
        long f4 = 0L;
        long f5 = 0L;
        int f6 = 0;
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Len:
                    f1 = r.ReadGuid();
                    break;
                case 2 when wt == WireType.Varint:
                    // The int32 is cast to BarCommandCode without a range check.
                    f2 = (So.Contracts.BarCommandCode)r.ReadInt32();
                    break;
                case 3 when wt == WireType.Varint:
                    f3 = r.ReadInt32();
                    break;
                case 4 when wt == WireType.Varint:
                    f4 = r.ReadInt64();
                    break;
                case 5 when wt == WireType.Varint:
                    f5 = r.ReadInt64();
                    break;
                case 6 when wt == WireType.Varint:
                    f6 = r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        var m = new BarCommand()
        {
            CommandId = f1,
            Kind = f2,
            Pick = f3,
            Stake = f4,
            Round = f5,
            Grade = f6,
        };
        return m;
    }// BarCommand

    /// <summary>Validate a transmitted <see cref="BarCommand"/>.</summary>
    public static ContractViolation? Validate(BarCommand m)
    {
        // No limits apply, so any Kind, Pick, Stake, Round or Grade, including negatives, passes.
        return null;
    }

    /// <summary>Encode BarJobInfo.</summary>
    public static void Write(ProtoWriter w, So.Contracts.BarJobInfo m)
    {
        // Id and TargetName are skipped when they are null or empty, and both decode as "".
        if (!string.IsNullOrEmpty(m.Id))
            w.WriteString(1, m.Id);

        if (m.Kind != default)
            w.WriteInt32(2, (int)m.Kind);

        if (m.Giver != 0)
            w.WriteInt32(3, m.Giver);

        if (m.TargetSystem != 0u)
            w.WriteUInt32(4, m.TargetSystem);

        if (!string.IsNullOrEmpty(m.TargetName))
            w.WriteString(5, m.TargetName);

        if (m.Reward != 0L)
            w.WriteInt64(6, m.Reward);

        if (m.Deposit != 0L)
            w.WriteInt64(7, m.Deposit);

        if (m.Tier != 0)
            w.WriteInt32(8, m.Tier);

        // Taken is written only when it is true, so false and absent mean the same thing.
        if (m.Taken)
            w.WriteBool(9, m.Taken);

    }// BarJobInfo

    /// <summary>Decode <see cref="BarJobInfo"/> from span.</summary>
    public static BarJobInfo ReadBarJobInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string f1 = "";
        So.Contracts.JobKindCode f2 = default;
        int f3 = 0;
        uint f4 = 0u;
        string f5 = "";
        long f6 = 0L;
        long f7 = 0L;
        int f8 = 0;
        bool f9 = false;
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Len:
                    f1 = r.ReadString();
                    break;
                case 2 when wt == WireType.Varint:
                    // The job kind is cast from int32 without a range check, like the other enum
                    // fields.
                    f2 = (So.Contracts.JobKindCode)r.ReadInt32();
                    break;
                case 3 when wt == WireType.Varint:
                    f3 = r.ReadInt32();
                    break;
                case 4 when wt == WireType.Varint:
                    f4 = r.ReadUInt32();
                    break;
                case 5 when wt == WireType.Len:
                    f5 = r.ReadString();
                    break;
                case 6 when wt == WireType.Varint:
                    f6 = r.ReadInt64();
                    break;
                case 7 when wt == WireType.Varint:
                    f7 = r.ReadInt64();
                    break;
                case 8 when wt == WireType.Varint:
                    f8 = r.ReadInt32();
                    break;
                case 9 when wt == WireType.Varint:
                    // Booleans arrive as varints, matching the WriteBool calls in the encoder.
                    f9 = r.ReadBool();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        var m = new BarJobInfo()
        {
            Id = f1,
            Kind = f2,
            Giver = f3,
            TargetSystem = f4,
            TargetName = f5,
            Reward = f6,
            Deposit = f7,
            Tier = f8,
            Taken = f9,
        };
        return m;
    }// BarJobInfo

    /// <summary>Validate a transmitted <see cref="BarJobInfo"/>.</summary>
    public static ContractViolation? Validate(BarJobInfo m)
    {
        {
            // Id is checked before TargetName, so a message that breaks both limits reports "Id".
            // Id allows 48 code units and TargetName 64.
            var s = m.Id;
            if (s is not null && s.Length > 48)
                return new ContractViolation("BarJobInfo", "Id", "max_length");
        }

        {
            var s = m.TargetName;
            if (s is not null && s.Length > 64)
                return new ContractViolation("BarJobInfo", "TargetName", "max_length");
        }
        return null;
    }

    /// <summary>Encode BarView.</summary>
    public static void Write(ProtoWriter w, So.Contracts.BarView m)
    {
        // BarView writes up to 28 fields in ascending field-number order.
        if (m.SystemId != 0u)
            w.WriteUInt32(1, m.SystemId);

        if (m.BodyId != 0u)
            w.WriteUInt32(2, m.BodyId);

        if (m.Kind != default)
            w.WriteInt32(3, (int)m.Kind);

        if (m.Player)
            w.WriteBool(4, m.Player);

        if (m.Round != 0L)
            w.WriteInt64(5, m.Round);

        if (m.RoundEndsUnixSeconds != 0L)
            w.WriteInt64(6, m.RoundEndsUnixSeconds);

        // Entrants, OddsMilli and RumourPrices go out as one varint tag per element. Zero elements
        // are written too, because only whole scalar fields are default-checked. The reader
        // accepts only Varint for fields 7, 8 and 18, matching this form.
        if (m.Entrants is { } ps_Entrants_7)
            foreach (var it in ps_Entrants_7)
                w.WriteInt32(7, it);

        if (m.OddsMilli is { } ps_OddsMilli_8)
            foreach (var it in ps_OddsMilli_8)
                w.WriteInt64(8, it);

        if (m.StakedToday != 0L)
            w.WriteInt64(9, m.StakedToday);

        if (m.StakeCap != 0L)
            w.WriteInt64(10, m.StakeCap);

        if (m.MinStake != 0L)
            w.WriteInt64(11, m.MinStake);

        if (m.LastRound != 0L)
            w.WriteInt64(12, m.LastRound);

        if (m.LastPick != 0)
            w.WriteInt32(13, m.LastPick);

        if (m.LastWinner != 0)
            w.WriteInt32(14, m.LastWinner);

        if (m.LastStake != 0L)
            w.WriteInt64(15, m.LastStake);

        if (m.LastPaid != 0L)
            w.WriteInt64(16, m.LastPaid);

        if (m.Gantry)
            w.WriteBool(17, m.Gantry);

        if (m.RumourPrices is { } ps_RumourPrices_18)
            foreach (var it in ps_RumourPrices_18)
                w.WriteInt64(18, it);

        if (m.StoryPrice != 0L)
            w.WriteInt64(19, m.StoryPrice);

        if (m.Rumours is { } ps_Rumours_20)
            foreach (var it in ps_Rumours_20)
                w.WriteString(20, it);

        // Jobs use the BarJobInfo Write overload above. Hands use the overload for their element
        // type, which ReadBarView decodes as CrewCandidateInfo.
        if (m.Jobs is { } ps_Jobs_21)
            foreach (var it in ps_Jobs_21)
                w.WriteMessage(21, it, static (s, x) => Write(s, x));

        if (m.Hands is { } ps_Hands_22)
            foreach (var it in ps_Hands_22)
                w.WriteMessage(22, it, static (s, x) => Write(s, x));

        // An empty or null remembered pilot or place is omitted and decodes as "".
        if (!string.IsNullOrEmpty(m.RememberedPilot))
            w.WriteString(23, m.RememberedPilot);

        if (!string.IsNullOrEmpty(m.RememberedPlace))
            w.WriteString(24, m.RememberedPlace);

        if (m.CanBuild)
            w.WriteBool(25, m.CanBuild);

        if (m.BuildCredits != 0L)
            w.WriteInt64(26, m.BuildCredits);

        if (m.BuildReadyUnixSeconds != 0L)
            w.WriteInt64(27, m.BuildReadyUnixSeconds);

        if (m.NowUnixSeconds != 0L)
            w.WriteInt64(28, m.NowUnixSeconds);

    }// BarView

    /// <summary>Decode <see cref="BarView"/> from span.</summary>
    public static BarView ReadBarView(ReadOnlySpan<byte> data)
    {
        // There is one local per field number 1 to 28. Lists back the six repeated fields, so each
        // occurrence appends.
        var r = new ProtoReader(data);
        uint f1 = 0u;
        uint f2 = 0u;
        So.Contracts.BarKindCode f3 = default;
        bool f4 = false;
        long f5 = 0L;
        long f6 = 0L;
        var f7 = new List<int>();
        var f8 = new List<long>();
        long f9 = 0L;
        long f10 = 0L;
        long f11 = 0L;
        long f12 = 0L;
        int f13 = 0;
        int f14 = 0;
        long f15 = 0L;
        long f16 = 0L;
        bool f17 = false;
        var f18 = new List<long>();
        long f19 = 0L;
        var f20 = new List<string>();
        var f21 = new List<So.Contracts.BarJobInfo>();
        var f22 = new List<So.Contracts.CrewCandidateInfo>();
        string f23 = "";
        string f24 = "";
        bool f25 = false;
        long f26 = 0L;
        long f27 = 0L;
        long f28 = 0L;
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Varint:
                    f1 = r.ReadUInt32();
                    break;
                case 2 when wt == WireType.Varint:
                    f2 = r.ReadUInt32();
                    break;
                case 3 when wt == WireType.Varint:
                    f3 = (So.Contracts.BarKindCode)r.ReadInt32();
                    break;
                case 4 when wt == WireType.Varint:
                    f4 = r.ReadBool();
                    break;
                case 5 when wt == WireType.Varint:
                    f5 = r.ReadInt64();
                    break;
                case 6 when wt == WireType.Varint:
                    f6 = r.ReadInt64();
                    break;
                case 7 when wt == WireType.Varint:
                    // Each field-7 tag adds one entrant. Counts are not capped here; Validate
                    // enforces the limit of 4 after decoding.
                    f7.Add(r.ReadInt32());
                    break;
                case 8 when wt == WireType.Varint:
                    f8.Add(r.ReadInt64());
                    break;
                case 9 when wt == WireType.Varint:
                    f9 = r.ReadInt64();
                    break;
                case 10 when wt == WireType.Varint:
                    f10 = r.ReadInt64();
                    break;
                case 11 when wt == WireType.Varint:
                    f11 = r.ReadInt64();
                    break;
                case 12 when wt == WireType.Varint:
                    f12 = r.ReadInt64();
                    break;
                case 13 when wt == WireType.Varint:
                    f13 = r.ReadInt32();
                    break;
                case 14 when wt == WireType.Varint:
                    f14 = r.ReadInt32();
                    break;
                case 15 when wt == WireType.Varint:
                    f15 = r.ReadInt64();
                    break;
                case 16 when wt == WireType.Varint:
                    f16 = r.ReadInt64();
                    break;
                case 17 when wt == WireType.Varint:
                    f17 = r.ReadBool();
                    break;
                case 18 when wt == WireType.Varint:
                    f18.Add(r.ReadInt64());
                    break;
                case 19 when wt == WireType.Varint:
                    f19 = r.ReadInt64();
                    break;
                case 20 when wt == WireType.Len:
                    f20.Add(r.ReadString());
                    break;
                case 21 when wt == WireType.Len:
                    // Job payloads are decoded by ReadBarJobInfo above, each from its own
                    // length-delimited span.
                    f21.Add(ReadBarJobInfo(r.ReadBytesSpan()));
                    break;
                case 22 when wt == WireType.Len:
                    f22.Add(ReadCrewCandidateInfo(r.ReadBytesSpan()));
                    break;
                case 23 when wt == WireType.Len:
                    f23 = r.ReadString();
                    break;
                case 24 when wt == WireType.Len:
                    f24 = r.ReadString();
                    break;
                case 25 when wt == WireType.Varint:
                    f25 = r.ReadBool();
                    break;
                case 26 when wt == WireType.Varint:
                    f26 = r.ReadInt64();
                    break;
                case 27 when wt == WireType.Varint:
                    f27 = r.ReadInt64();
                    break;
                case 28 when wt == WireType.Varint:
                    f28 = r.ReadInt64();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        // Every repeated field becomes a non-null array, possibly empty, and unset strings stay
        // "".
        var m = new BarView()
        {
            SystemId = f1,
            BodyId = f2,
            Kind = f3,
            Player = f4,
            Round = f5,
            RoundEndsUnixSeconds = f6,
            Entrants = f7.ToArray(),
            OddsMilli = f8.ToArray(),
            StakedToday = f9,
            StakeCap = f10,
            MinStake = f11,
            LastRound = f12,
            LastPick = f13,
            LastWinner = f14,
            LastStake = f15,
            LastPaid = f16,
            Gantry = f17,
            RumourPrices = f18.ToArray(),
            StoryPrice = f19,
            Rumours = f20.ToArray(),
            Jobs = f21.ToArray(),
            Hands = f22.ToArray(),
            RememberedPilot = f23,
            RememberedPlace = f24,
            CanBuild = f25,
            BuildCredits = f26,
            BuildReadyUnixSeconds = f27,
            NowUnixSeconds = f28,
        };
        return m;
    }// BarView

    /// <summary>Validate a transmitted <see cref="BarView"/>.</summary>
    public static ContractViolation? Validate(BarView m)
    {
        // The checks run in a fixed order: counts for Entrants (4), OddsMilli (4), RumourPrices
        // (3), Rumours (12), Jobs (4) and Hands (4), then the two string lengths, then the nested
        // jobs and hands. The first failure is returned. For example, 5 jobs together with a
        // 50-unit RememberedPilot return "Jobs".
        if (m.Entrants is { } l_Entrants && l_Entrants.Length > 4)
            return new ContractViolation("BarView", "Entrants", "max_length");

        if (m.OddsMilli is { } l_OddsMilli && l_OddsMilli.Length > 4)
            return new ContractViolation("BarView", "OddsMilli", "max_length");

        if (m.RumourPrices is { } l_RumourPrices && l_RumourPrices.Length > 3)
            return new ContractViolation("BarView", "RumourPrices", "max_length");

        if (m.Rumours is { } l_Rumours && l_Rumours.Length > 12)
            return new ContractViolation("BarView", "Rumours", "max_length");

        if (m.Jobs is { } l_Jobs && l_Jobs.Length > 4)
            return new ContractViolation("BarView", "Jobs", "max_length");

        if (m.Hands is { } l_Hands && l_Hands.Length > 4)
            return new ContractViolation("BarView", "Hands", "max_length");

        {
            // RememberedPilot allows 48 code units and RememberedPlace 64, the same limits as
            // BarJobInfo's Id and TargetName.
            var s = m.RememberedPilot;
            if (s is not null && s.Length > 48)
                return new ContractViolation("BarView", "RememberedPilot", "max_length");
        }

        {
            var s = m.RememberedPlace;
            if (s is not null && s.Length > 64)
                return new ContractViolation("BarView", "RememberedPlace", "max_length");
        }

        // Each job goes through Validate(BarJobInfo) above, so a 49-unit job Id yields the
        // violation ("BarJobInfo", "Id", "max_length").
        if (m.Jobs is { } ps_Jobs)
            foreach (var it in ps_Jobs)
            {
                var __r = Validate(it);
                if (__r is not null)
                    return __r;
            }

        // Hands are checked only after every job has passed.
        if (m.Hands is { } ps_Hands)
            foreach (var it in ps_Hands)
            {
                var __r = Validate(it);
                if (__r is not null)
                    return __r;
            }
        return null;
    }

    /// <summary>Encode BayCommand.</summary>
    public static void Write(ProtoWriter w, So.Contracts.BayCommand m)
    {
        if (m.CommandId != default)
            w.WriteGuid(1, m.CommandId);

        // Command and Only are enums sent as int32; their zero members are never written.
        if (m.Command != default)
            w.WriteInt32(2, (int)m.Command);

        if (m.Bay != 0)
            w.WriteInt32(3, m.Bay);

        if (m.Only != default)
            w.WriteInt32(4, (int)m.Only);

        // Families is a plain int32, written only when nonzero.
        if (m.Families != 0)
            w.WriteInt32(5, m.Families);

    }// BayCommand

    /// <summary>Decode <see cref="BayCommand"/> from span.</summary>
    public static BayCommand ReadBayCommand(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        Guid f1 = default;
        So.Contracts.BayCommandCode f2 = default;
        int f3 = 0;
        So.Contracts.LaunchOnlyCode f4 = default;
        int f5 = 0;
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Len:
                    f1 = r.ReadGuid();
                    break;
                case 2 when wt == WireType.Varint:
                    f2 = (So.Contracts.BayCommandCode)r.ReadInt32();
                    break;
                case 3 when wt == WireType.Varint:
                    f3 = r.ReadInt32();
                    break;
                case 4 when wt == WireType.Varint:
                    // The LaunchOnlyCode cast is unchecked, so any int32 arrives as the enum
                    // value.
                    f4 = (So.Contracts.LaunchOnlyCode)r.ReadInt32();
                    break;
                case 5 when wt == WireType.Varint:
                    f5 = r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        var m = new BayCommand()
        {
            CommandId = f1,
            Command = f2,
            Bay = f3,
            Only = f4,
            Families = f5,
        };
        return m;
    }// BayCommand

    /// <summary>Validate a transmitted <see cref="BayCommand"/>.</summary>
    public static ContractViolation? Validate(BayCommand m)
    {
        // BayCommand declares no constraints, so this returns null for every input.
        return null;
    }

    /// <summary>Encode BayCraftCount.</summary>
    public static void Write(ProtoWriter w, So.Contracts.BayCraftCount m)
    {
        if (!string.IsNullOrEmpty(m.CraftId))
            w.WriteString(1, m.CraftId);

        // A Count of 0 is omitted and decodes as 0. Negative counts are written.
        if (m.Count != 0)
            w.WriteInt32(2, m.Count);

    }// BayCraftCount

    /// <summary>Decode <see cref="BayCraftCount"/> from span.</summary>
    public static BayCraftCount ReadBayCraftCount(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string f1 = "";
        int f2 = 0;
        while (r.TryReadTag(out var field, out var wt))
            switch (field)
            {
                case 1 when wt == WireType.Len:
                    f1 = r.ReadString();
                    break;
                case 2 when wt == WireType.Varint:
                    f2 = r.ReadInt32();
                    break;
                default:
                    r.Skip(wt);
                    break;
            }

        var m = new BayCraftCount()
        {
            CraftId = f1,
            Count = f2,
        };
        return m;
    }// BayCraftCount

    /// <summary>Validate a transmitted <see cref="BayCraftCount"/>.</summary>
    public static ContractViolation? Validate(BayCraftCount m)
    {
        {
            // CraftId allows 64 UTF-16 code units; Count has no check.
            var s = m.CraftId;
            if (s is not null && s.Length > 64)
                return new ContractViolation("BayCraftCount", "CraftId", "max_length");
        }
        return null;
    }

    /// <summary>Encode BayInfo.</summary>
    public static void Write(ProtoWriter w, So.Contracts.BayInfo m)
    {
        // Socket and Module are skipped when they are null or empty.
        if (!string.IsNullOrEmpty(m.Socket))
            w.WriteString(1, m.Socket);

        if (!string.IsNullOrEmpty(m.Module))
            w.WriteString(2, m.Module);

        if (m.Points != 0)
            w.WriteInt32(3, m.Points);

        // Points and Used are independent int32 fields. No relation between them is enforced here.
        if (m.Used != 0)
            w.WriteInt32(4, m.Used);

        // Each stored entry becomes a nested field-5 message written through the Write overload
        // for its element type. A null Stored array writes nothing.
        if (m.Stored is { } ps_Stored_5)
            foreach (var it in ps_Stored_5)
                w.WriteMessage(5, it, static (s, x) => Write(s, x));

        // An Out value of 0 is omitted, like the other zero-valued scalars.
        if (m.Out != 0)
            w.WriteInt32(6, m.Out);

    }// BayInfo
}
