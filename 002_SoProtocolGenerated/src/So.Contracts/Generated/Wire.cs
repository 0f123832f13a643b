using So.Contracts;
namespace So.Protocol;

/// <summary>Encode/decode contract messages to and from canonical protobuf bytes, and validate their wire-level bounds.</summary>
public static partial class Wire {
    public static void Write(ProtoWriter w, OwnedSkins m) {
        if (m.Skins != null) { foreach (var x in m.Skins) { w.WriteMessage(1, x, (s, v) => Write(s, v)); } }
        if (m.Choices != null) { foreach (var x in m.Choices) { w.WriteMessage(2, x, (s, v) => Write(s, v)); } }
        if (m.Seed != 0) { w.WriteInt32(3, m.Seed); }
    }
    public static OwnedSkins ReadOwnedSkins(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new OwnedSkins();
        var skins = new System.Collections.Generic.List<OwnedSkin>();
        var choices = new System.Collections.Generic.List<SkinChoice>();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: skins.Add(ReadOwnedSkin(r.ReadBytesSpan())); break;
                case 2 when wt == WireType.Len: choices.Add(ReadSkinChoice(r.ReadBytesSpan())); break;
                case 3 when wt == WireType.Varint: m.Seed = r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        m.Skins = skins.ToArray();
        m.Choices = choices.ToArray();
        return m;
    }
    public static ContractViolation? Validate(OwnedSkins m) {
        if (m.Skins is { Length: > 4096 }) return new ContractViolation("OwnedSkins", "Skins", "max_length");
        if (m.Choices is { Length: > 1024 }) return new ContractViolation("OwnedSkins", "Choices", "max_length");
        if (m.Skins != null) { foreach (var v in m.Skins) { var bad = Validate(v); if (bad != null) return bad; } }
        if (m.Choices != null) { foreach (var v in m.Choices) { var bad = Validate(v); if (bad != null) return bad; } }
        return null;
    }
    public static void Write(ProtoWriter w, ParcelInfo m) {
        if (m.Id != default) { w.WriteGuid(1, m.Id); }
        if (m.Incoming) { w.WriteBool(2, m.Incoming); }
        if (!string.IsNullOrEmpty(m.Other)) { w.WriteString(3, m.Other); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(4, m.Item); }
        if (m.Quantity != 0) { w.WriteDouble(5, m.Quantity); }
        if (m.Money != 0) { w.WriteInt64(6, m.Money); }
        if (m.Cod != 0) { w.WriteInt64(7, m.Cod); }
        if (m.Owed != 0) { w.WriteInt64(8, m.Owed); }
        if (m.State != default) { w.WriteInt32(9, (int)m.State); }
        if (m.SystemId != 0) { w.WriteUInt32(10, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(11, m.BodyId); }
        if (m.ArrivesUnix != 0) { w.WriteInt64(12, m.ArrivesUnix); }
        if (!string.IsNullOrEmpty(m.Label)) { w.WriteString(13, m.Label); }
    }
    public static ParcelInfo ReadParcelInfo(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new ParcelInfo();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.Id = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: m.Incoming = r.ReadBool(); break;
                case 3 when wt == WireType.Len: m.Other = r.ReadString(); break;
                case 4 when wt == WireType.Len: m.Item = r.ReadString(); break;
                case 5 when wt == WireType.Fixed64: m.Quantity = r.ReadDouble(); break;
                case 6 when wt == WireType.Varint: m.Money = r.ReadInt64(); break;
                case 7 when wt == WireType.Varint: m.Cod = r.ReadInt64(); break;
                case 8 when wt == WireType.Varint: m.Owed = r.ReadInt64(); break;
                case 9 when wt == WireType.Varint: m.State = (ParcelStateCode)r.ReadInt32(); break;
                case 10 when wt == WireType.Varint: m.SystemId = r.ReadUInt32(); break;
                case 11 when wt == WireType.Varint: m.BodyId = r.ReadUInt32(); break;
                case 12 when wt == WireType.Varint: m.ArrivesUnix = r.ReadInt64(); break;
                case 13 when wt == WireType.Len: m.Label = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(ParcelInfo m) {
        if (m.Other is { Length: > 64 }) return new ContractViolation("ParcelInfo", "Other", "max_length");
        if (m.Item is { Length: > 64 }) return new ContractViolation("ParcelInfo", "Item", "max_length");
        if (m.Label is { Length: > 64 }) return new ContractViolation("ParcelInfo", "Label", "max_length");
        return null;
    }
    public static void Write(ProtoWriter w, PartyCommand m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != default) { w.WriteInt32(2, (int)m.Kind); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(3, m.Name); }
        if (m.PartyId != default) { w.WriteGuid(4, m.PartyId); }
    }
    public static PartyCommand ReadPartyCommand(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PartyCommand();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.CommandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: m.Kind = (PartyCommandCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: m.Name = r.ReadString(); break;
                case 4 when wt == WireType.Len: m.PartyId = r.ReadGuid(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(PartyCommand m) {
        if (m.Name is { Length: > 32 }) return new ContractViolation("PartyCommand", "Name", "max_length");
        return null;
    }
    public static void Write(ProtoWriter w, PartyInviteInfo m) {
        if (m.PartyId != default) { w.WriteGuid(1, m.PartyId); }
        if (!string.IsNullOrEmpty(m.From)) { w.WriteString(2, m.From); }
    }
    public static PartyInviteInfo ReadPartyInviteInfo(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PartyInviteInfo();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.PartyId = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: m.From = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(PartyInviteInfo m) {
        if (m.From is { Length: > 32 }) return new ContractViolation("PartyInviteInfo", "From", "max_length");
        return null;
    }
    public static void Write(ProtoWriter w, PartyMemberInfo m) {
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(1, m.Name); }
        if (m.Leader) { w.WriteBool(2, m.Leader); }
        if (m.Online) { w.WriteBool(3, m.Online); }
        if (m.SystemId != 0) { w.WriteUInt32(4, m.SystemId); }
        if (m.ShipId != 0) { w.WriteUInt32(5, m.ShipId); }
    }
    public static PartyMemberInfo ReadPartyMemberInfo(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PartyMemberInfo();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.Name = r.ReadString(); break;
                case 2 when wt == WireType.Varint: m.Leader = r.ReadBool(); break;
                case 3 when wt == WireType.Varint: m.Online = r.ReadBool(); break;
                case 4 when wt == WireType.Varint: m.SystemId = r.ReadUInt32(); break;
                case 5 when wt == WireType.Varint: m.ShipId = r.ReadUInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(PartyMemberInfo m) {
        if (m.Name is { Length: > 32 }) return new ContractViolation("PartyMemberInfo", "Name", "max_length");
        return null;
    }
    public static void Write(ProtoWriter w, PartyView m) {
        if (m.PartyId != default) { w.WriteGuid(1, m.PartyId); }
        if (m.Members != null) { foreach (var x in m.Members) { w.WriteMessage(2, x, (s, v) => Write(s, v)); } }
        if (m.Invites != null) { foreach (var x in m.Invites) { w.WriteMessage(3, x, (s, v) => Write(s, v)); } }
    }
    public static PartyView ReadPartyView(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PartyView();
        var members = new System.Collections.Generic.List<PartyMemberInfo>();
        var invites = new System.Collections.Generic.List<PartyInviteInfo>();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.PartyId = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: members.Add(ReadPartyMemberInfo(r.ReadBytesSpan())); break;
                case 3 when wt == WireType.Len: invites.Add(ReadPartyInviteInfo(r.ReadBytesSpan())); break;
                default: r.Skip(wt); break;
            }
        }
        m.Members = members.ToArray();
        m.Invites = invites.ToArray();
        return m;
    }
    public static ContractViolation? Validate(PartyView m) {
        if (m.Members is { Length: > 4 }) return new ContractViolation("PartyView", "Members", "max_length");
        if (m.Invites is { Length: > 8 }) return new ContractViolation("PartyView", "Invites", "max_length");
        if (m.Members != null) { foreach (var v in m.Members) { var bad = Validate(v); if (bad != null) return bad; } }
        if (m.Invites != null) { foreach (var v in m.Invites) { var bad = Validate(v); if (bad != null) return bad; } }
        return null;
    }
    public static void Write(ProtoWriter w, PeopleSpaceInfo m) {
        if (!string.IsNullOrEmpty(m.Faction)) { w.WriteString(1, m.Faction); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(2, m.Name); }
        if (m.Level != default) { w.WriteInt32(3, (int)m.Level); }
        if (m.Member) { w.WriteBool(4, m.Member); }
        if (m.Systems != null) { foreach (var x in m.Systems) { w.WriteUInt32(5, x); } }
    }
    public static PeopleSpaceInfo ReadPeopleSpaceInfo(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PeopleSpaceInfo();
        var systems = new System.Collections.Generic.List<uint>();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.Faction = r.ReadString(); break;
                case 2 when wt == WireType.Len: m.Name = r.ReadString(); break;
                case 3 when wt == WireType.Varint: m.Level = (StandingLevelCode)r.ReadInt32(); break;
                case 4 when wt == WireType.Varint: m.Member = r.ReadBool(); break;
                case 5 when wt == WireType.Varint: systems.Add(r.ReadUInt32()); break;
                default: r.Skip(wt); break;
            }
        }
        m.Systems = systems.ToArray();
        return m;
    }
    public static ContractViolation? Validate(PeopleSpaceInfo m) {
        if (m.Faction is { Length: > 16 }) return new ContractViolation("PeopleSpaceInfo", "Faction", "max_length");
        if (m.Name is { Length: > 48 }) return new ContractViolation("PeopleSpaceInfo", "Name", "max_length");
        if (m.Systems is { Length: > 512 }) return new ContractViolation("PeopleSpaceInfo", "Systems", "max_length");
        return null;
    }
    public static void Write(ProtoWriter w, Ping m) {
        if (m.ClientTimeMs != 0) { w.WriteInt64(1, m.ClientTimeMs); }
    }
    public static Ping ReadPing(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new Ping();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Varint: m.ClientTimeMs = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(Ping m) {
        return null;
    }
    public static void Write(ProtoWriter w, PlaceBet m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Team != 0) { w.WriteInt32(2, m.Team); }
        if (m.Stake != 0) { w.WriteInt64(3, m.Stake); }
    }
    public static PlaceBet ReadPlaceBet(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PlaceBet();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.CommandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: m.Team = r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: m.Stake = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(PlaceBet m) {
        return null;
    }
    public static void Write(ProtoWriter w, PlaceBid m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.LotId != default) { w.WriteGuid(2, m.LotId); }
        if (m.Amount != 0) { w.WriteInt64(3, m.Amount); }
        if (m.MaxAmount != 0) { w.WriteInt64(4, m.MaxAmount); }
    }
    public static PlaceBid ReadPlaceBid(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PlaceBid();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.CommandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: m.LotId = r.ReadGuid(); break;
                case 3 when wt == WireType.Varint: m.Amount = r.ReadInt64(); break;
                case 4 when wt == WireType.Varint: m.MaxAmount = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(PlaceBid m) {
        return null;
    }
    public static void Write(ProtoWriter w, PlaceBuildOrder m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != default) { w.WriteInt32(2, (int)m.Kind); }
        if (!string.IsNullOrEmpty(m.Job)) { w.WriteString(3, m.Job); }
        if (m.Runs != 0) { w.WriteInt32(4, m.Runs); }
        if ((byte)m.Facility != 0) { w.WriteInt32(5, (int)m.Facility); }
        if (m.BuyMissing) { w.WriteBool(6, m.BuyMissing); }
        if (m.Repeat != 0) { w.WriteInt32(7, m.Repeat); }
        if (m.Reserve) { w.WriteBool(8, m.Reserve); }
        if (m.Split) { w.WriteBool(9, m.Split); }
        if (!string.IsNullOrEmpty(m.CargoRecipe)) { w.WriteString(10, m.CargoRecipe); }
        if (m.CargoRuns != 0) { w.WriteInt32(11, m.CargoRuns); }
    }
    public static PlaceBuildOrder ReadPlaceBuildOrder(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PlaceBuildOrder();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.CommandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: m.Kind = (BuildKindCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: m.Job = r.ReadString(); break;
                case 4 when wt == WireType.Varint: m.Runs = r.ReadInt32(); break;
                case 5 when wt == WireType.Varint: m.Facility = (HullFacilityCode)r.ReadInt32(); break;
                case 6 when wt == WireType.Varint: m.BuyMissing = r.ReadBool(); break;
                case 7 when wt == WireType.Varint: m.Repeat = r.ReadInt32(); break;
                case 8 when wt == WireType.Varint: m.Reserve = r.ReadBool(); break;
                case 9 when wt == WireType.Varint: m.Split = r.ReadBool(); break;
                case 10 when wt == WireType.Len: m.CargoRecipe = r.ReadString(); break;
                case 11 when wt == WireType.Varint: m.CargoRuns = r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(PlaceBuildOrder m) {
        if (m.Job is { Length: > 64 }) return new ContractViolation("PlaceBuildOrder", "Job", "max_length");
        if (m.CargoRecipe is { Length: > 64 }) return new ContractViolation("PlaceBuildOrder", "CargoRecipe", "max_length");
        return null;
    }
    public static void Write(ProtoWriter w, PlaceDeadMark m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Template1 != 0) { w.WriteInt32(2, m.Template1); }
        if (m.Word1 != 0) { w.WriteInt32(3, m.Word1); }
        if (m.Conj != 0) { w.WriteInt32(4, m.Conj); }
        if (m.Template2 != 0) { w.WriteInt32(5, m.Template2); }
        if (m.Word2 != 0) { w.WriteInt32(6, m.Word2); }
    }
    public static PlaceDeadMark ReadPlaceDeadMark(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PlaceDeadMark();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: m.CommandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: m.Template1 = r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: m.Word1 = r.ReadInt32(); break;
                case 4 when wt == WireType.Varint: m.Conj = r.ReadInt32(); break;
                case 5 when wt == WireType.Varint: m.Template2 = r.ReadInt32(); break;
                case 6 when wt == WireType.Varint: m.Word2 = r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(PlaceDeadMark m) {
        return null;
    }
    public static void Write(ProtoWriter w, PlaceName m) {
        if (m.BodyId != 0) { w.WriteUInt32(1, m.BodyId); }
        if (!string.IsNullOrEmpty(m.Nickname)) { w.WriteString(2, m.Nickname); }
        if (m.Native != null) { w.WriteMessage(3, m.Native, (s, v) => Write(s, v)); }
    }
    public static PlaceName ReadPlaceName(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data); var m = new PlaceName();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Varint: m.BodyId = r.ReadUInt32(); break;
                case 2 when wt == WireType.Len: m.Nickname = r.ReadString(); break;
                case 3 when wt == WireType.Len: m.Native = ReadAlienText(r.ReadBytesSpan()); break;
                default: r.Skip(wt); break;
            }
        }
        return m;
    }
    public static ContractViolation? Validate(PlaceName m) {
        if (m.Nickname is { Length: > 64 }) return new ContractViolation("PlaceName", "Nickname", "max_length");
        if (m.Native != null) { var bad = Validate(m.Native); if (bad != null) return bad; }
        return null;
    }
    public static void Write(ProtoWriter w, PlaceNames m) {
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        if (m.Names != null) { foreach (var x in m.Names) { w.WriteMessage(2, x, (s, v) => Write(s, v)); } }
        if (m.Layers != null) { foreach (var x in m.Layers) { w.WriteMessage(3, x, (s, v) => Write(s, v)); } }
        if (!string.IsNullOrEmpty(m.Why)) { w.WriteString(4, m.Why); }
    }
}
