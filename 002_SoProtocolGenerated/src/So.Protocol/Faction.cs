/*
 * Serializes faction commands and per-faction standing records and checks their string lengths.
 * Each Write skips default values. Each Read starts from those same defaults and overwrites them
 * field by field. Each Validate returns the first string that runs past its limit, or null if none
 * does. The two message types are handled independently, and neither refers to the other.
 */
using System;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, FactionCommand m)
    {
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.Kind != 0) w.WriteInt32(2, (int)m.Kind);
        // Null and empty Faction are both left out, and the reader defaults to an empty string, so
        // a null Faction comes back as empty.
        if (!string.IsNullOrEmpty(m.Faction)) w.WriteString(3, m.Faction);
        // Bools are sent only when true, since false is the default on read.
        if (m.LeaveWarring) w.WriteBool(4, m.LeaveWarring);
    }

    public static FactionCommand ReadFactionCommand(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        Guid commandId = default;
        FactionCommandCode kind = 0;
        string? faction = "";
        bool leaveWarring = false;
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { commandId = m.ReadGuid(); continue; }
                    break;
                case 2:
                    // The kind is cast from the raw integer, so an unlisted number survives as an
                    // undefined FactionCommandCode.
                    if (wt == WireType.Varint) { kind = (FactionCommandCode)m.ReadInt32(); continue; }
                    break;
                case 3:
                    if (wt == WireType.Len) { faction = m.ReadString(); continue; }
                    break;
                case 4:
                    if (wt == WireType.Varint) { leaveWarring = m.ReadBool(); continue; }
                    break;
            }
            m.Skip(wt);
        }
        return new FactionCommand
        {
            CommandId = commandId,
            Kind = kind,
            Faction = faction,
            LeaveWarring = leaveWarring,
        };
    }

    /// <summary>
    /// Faction may be at most 16 characters, and a null Faction passes. The kind and the GUID are
    /// not checked.
    /// </summary>
    public static ContractViolation? Validate(FactionCommand m)
    {
        { var s0 = m.Faction; if (s0 != null) { if (s0.Length > 16) return new ContractViolation("FactionCommand", "Faction", "max_length"); } }
        return null;
    }

    public static void Write(ProtoWriter w, FactionStandingInfo m)
    {
        if (!string.IsNullOrEmpty(m.Faction)) w.WriteString(1, m.Faction);
        if (m.Points != 0) w.WriteDouble(2, m.Points);
        // Level is an enum written as its integer. Zero is the default and is left out.
        if (m.Level != 0) w.WriteInt32(3, (int)m.Level);
        if (m.Rank != 0) w.WriteInt32(4, m.Rank);
        if (m.Member) w.WriteBool(5, m.Member);
        if (m.MaxMissionTier != 0) w.WriteInt32(6, m.MaxMissionTier);
        // KRep is sent as a Fixed64 double, like Points. Any value that is not zero is written,
        // NaN included, because NaN compares unequal to 0.
        if (m.KRep != 0) w.WriteDouble(7, m.KRep);
        // The three display strings that follow are each dropped when null or empty.
        if (!string.IsNullOrEmpty(m.LevelWord)) w.WriteString(8, m.LevelWord);
        if (!string.IsNullOrEmpty(m.RankTitle)) w.WriteString(9, m.RankTitle);
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(10, m.Name);
    }

    public static FactionStandingInfo ReadFactionStandingInfo(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        var faction = "";
        double points = 0;
        StandingLevelCode level = 0;
        int rank = 0;
        bool member = false;
        int maxMissionTier = 0;
        double kRep = 0;
        var levelWord = "";
        var rankTitle = "";
        var name = "";
        // Fields may arrive in any order. If a field number repeats, the last value read is kept.
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { faction = m.ReadString(); continue; }
                    break;
                case 2:
                    if (wt == WireType.Fixed64) { points = m.ReadDouble(); continue; }
                    break;
                case 3:
                    if (wt == WireType.Varint) { level = (StandingLevelCode)m.ReadInt32(); continue; }
                    break;
                case 4:
                    if (wt == WireType.Varint) { rank = m.ReadInt32(); continue; }
                    break;
                case 5:
                    if (wt == WireType.Varint) { member = m.ReadBool(); continue; }
                    break;
                case 6:
                    if (wt == WireType.Varint) { maxMissionTier = m.ReadInt32(); continue; }
                    break;
                case 7:
                    if (wt == WireType.Fixed64) { kRep = m.ReadDouble(); continue; }
                    break;
                case 8:
                    if (wt == WireType.Len) { levelWord = m.ReadString(); continue; }
                    break;
                case 9:
                    if (wt == WireType.Len) { rankTitle = m.ReadString(); continue; }
                    break;
                case 10:
                    if (wt == WireType.Len) { name = m.ReadString(); continue; }
                    break;
            }
            // Wrong wire types for known fields also land here, so a varint sent for Points is
            // discarded and Points stays 0.
            m.Skip(wt);
        }
        return new FactionStandingInfo
        {
            Faction = faction,
            Points = points,
            Level = level,
            Rank = rank,
            Member = member,
            MaxMissionTier = maxMissionTier,
            KRep = kRep,
            LevelWord = levelWord,
            RankTitle = rankTitle,
            Name = name,
        };
    }

    /// <summary>
    /// Limits differ per string: 16 for Faction, 24 for LevelWord and RankTitle, 48 for Name.
    /// Faction is checked first, so a 17-character Faction with a 60-character Name reports the
    /// Faction violation.
    /// </summary>
    public static ContractViolation? Validate(FactionStandingInfo m)
    {
        { var s0 = m.Faction; if (s0 != null) { if (s0.Length > 16) return new ContractViolation("FactionStandingInfo", "Faction", "max_length"); } }
        { var s0 = m.LevelWord; if (s0 != null) { if (s0.Length > 24) return new ContractViolation("FactionStandingInfo", "LevelWord", "max_length"); } }
        { var s0 = m.RankTitle; if (s0 != null) { if (s0.Length > 24) return new ContractViolation("FactionStandingInfo", "RankTitle", "max_length"); } }
        { var s0 = m.Name; if (s0 != null) { if (s0.Length > 48) return new ContractViolation("FactionStandingInfo", "Name", "max_length"); } }
        return null;
    }
}
