/*
 * Converts party, parcel, bidding and naming messages to and from protobuf bytes and checks their
 * size limits. Each Write emits a field only when it is non-default, non-empty or non-null. Each
 * Read walks tags with a ProtoReader, keeps a field only when both its number and its wire type
 * match, skips the rest, and builds the message from locals that start at those same defaults.
 * Nested and repeated messages go out through WriteMessage with a callback into the element's own
 * Write overload. They come back by passing the length-delimited span to the matching Read method.
 * Validate returns the first ContractViolation it finds, or null, and checks list and string
 * lengths before it descends into nested messages.
 */
using So.Contracts;
namespace So.Protocol;

/// <summary>Encode/decode contract messages to and from canonical protobuf bytes, and validate their wire-level bounds.</summary>
public static partial class Wire {
    /// <summary>
    /// Each skin and each choice becomes its own length-delimited entry under field 1 or 2, in
    /// array order, so a null array and an empty array produce the same bytes. A Seed of 0 is left
    /// out and reads back as 0.
    /// </summary>
    public static void Write(ProtoWriter w, OwnedSkins m) {
        // Overload resolution on the lambda's element type picks the nested type's own Write for
        // the body.
        if (m.Skins != null) { foreach (var x in m.Skins) { w.WriteMessage(1, x, (s, v) => Write(s, v)); } }
        if (m.Choices != null) { foreach (var x in m.Choices) { w.WriteMessage(2, x, (s, v) => Write(s, v)); } }
        if (m.Seed != 0) { w.WriteInt32(3, m.Seed); }
    }
    /// <summary>
    /// Repeated entries of fields 1 and 2 are appended in arrival order, while a repeated field 3
    /// keeps its last value. The result always has non-null arrays, which are empty when no entries
    /// arrived.
    /// </summary>
    public static OwnedSkins ReadOwnedSkins(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        int seed = 0;
        var skins = new System.Collections.Generic.List<OwnedSkin>();
        var choices = new System.Collections.Generic.List<SkinChoice>();
        // The loop ends when TryReadTag returns false. A known field number with an unexpected
        // wire type falls to the default branch and is skipped, so its local keeps its starting
        // value.
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                // ReadBytesSpan gives only this entry's payload, and ReadOwnedSkin decodes it with
                // its own reader, separate from the outer reader r.
                case 1 when wt == WireType.Len: skins.Add(ReadOwnedSkin(r.ReadBytesSpan())); break;
                case 2 when wt == WireType.Len: choices.Add(ReadSkinChoice(r.ReadBytesSpan())); break;
                case 3 when wt == WireType.Varint: seed = r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        // ToArray copies the lists into new arrays, so the returned message owns its arrays.
        return new OwnedSkins { Skins = skins.ToArray(), Choices = choices.ToArray(), Seed = seed };
    }
    /// <summary>
    /// Count limits are checked before any element is visited. With 5000 skins the result names
    /// Skins, even if some elements are also invalid. Null arrays pass.
    /// </summary>
    public static ContractViolation? Validate(OwnedSkins m) {
        if (m.Skins is { Length: > 4096 }) return new ContractViolation("OwnedSkins", "Skins", "max_length");
        if (m.Choices is { Length: > 1024 }) return new ContractViolation("OwnedSkins", "Choices", "max_length");
        // A nested violation is returned unchanged, so its message and field names belong to the
        // inner type, not to OwnedSkins.
        if (m.Skins != null) { foreach (var v in m.Skins) { var bad = Validate(v); if (bad != null) return bad; } }
        if (m.Choices != null) { foreach (var v in m.Choices) { var bad = Validate(v); if (bad != null) return bad; } }
        return null;
    }
    /// <summary>
    /// Field numbers 1 to 13 follow the property order. Quantity is the only double. The long
    /// amounts and the enum State go out through the integer writers instead.
    /// </summary>
    public static void Write(ProtoWriter w, ParcelInfo m) {
        if (m.Id != default) { w.WriteGuid(1, m.Id); }
        // A false Incoming is not written, and the reader starts incoming at false, so the value
        // round-trips.
        if (m.Incoming) { w.WriteBool(2, m.Incoming); }
        if (!string.IsNullOrEmpty(m.Other)) { w.WriteString(3, m.Other); }
        if (!string.IsNullOrEmpty(m.Item)) { w.WriteString(4, m.Item); }
        if (m.Quantity != 0) { w.WriteDouble(5, m.Quantity); }
        if (m.Money != 0) { w.WriteInt64(6, m.Money); }
        if (m.Cod != 0) { w.WriteInt64(7, m.Cod); }
        if (m.Owed != 0) { w.WriteInt64(8, m.Owed); }
        // The enum is cast to int. Any numeric value, named or not, survives the cast back in
        // ReadParcelInfo.
        if (m.State != default) { w.WriteInt32(9, (int)m.State); }
        if (m.SystemId != 0) { w.WriteUInt32(10, m.SystemId); }
        if (m.BodyId != 0) { w.WriteUInt32(11, m.BodyId); }
        if (m.ArrivesUnix != 0) { w.WriteInt64(12, m.ArrivesUnix); }
        if (!string.IsNullOrEmpty(m.Label)) { w.WriteString(13, m.Label); }
    }
    /// <summary>
    /// Strings start empty, so a body without field 3 gives Other == "" rather than null, even if
    /// the sender's Other was null.
    /// </summary>
    public static ParcelInfo ReadParcelInfo(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        Guid id = default;
        bool incoming = false;
        string other = "";
        string item = "";
        double quantity = 0;
        long money = 0;
        long cod = 0;
        long owed = 0;
        ParcelStateCode state = default;
        uint systemId = 0;
        uint bodyId = 0;
        long arrivesUnix = 0;
        string label = "";
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: id = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: incoming = r.ReadBool(); break;
                case 3 when wt == WireType.Len: other = r.ReadString(); break;
                case 4 when wt == WireType.Len: item = r.ReadString(); break;
                // Field 5 is accepted only as Fixed64. A varint-encoded field 5 is skipped and
                // quantity stays 0.
                case 5 when wt == WireType.Fixed64: quantity = r.ReadDouble(); break;
                case 6 when wt == WireType.Varint: money = r.ReadInt64(); break;
                case 7 when wt == WireType.Varint: cod = r.ReadInt64(); break;
                case 8 when wt == WireType.Varint: owed = r.ReadInt64(); break;
                case 9 when wt == WireType.Varint: state = (ParcelStateCode)r.ReadInt32(); break;
                case 10 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                case 11 when wt == WireType.Varint: bodyId = r.ReadUInt32(); break;
                case 12 when wt == WireType.Varint: arrivesUnix = r.ReadInt64(); break;
                case 13 when wt == WireType.Len: label = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new ParcelInfo { Id = id, Incoming = incoming, Other = other, Item = item, Quantity = quantity, Money = money, Cod = cod, Owed = owed, State = state, SystemId = systemId, BodyId = bodyId, ArrivesUnix = arrivesUnix, Label = label };
    }
    /// <summary>
    /// Limits apply to string Length in UTF-16 code units, so 64 characters outside the basic plane
    /// count as 128 and fail. Money, Cod and Owed are not range-checked here.
    /// </summary>
    public static ContractViolation? Validate(ParcelInfo m) {
        if (m.Other is { Length: > 64 }) return new ContractViolation("ParcelInfo", "Other", "max_length");
        if (m.Item is { Length: > 64 }) return new ContractViolation("ParcelInfo", "Item", "max_length");
        if (m.Label is { Length: > 64 }) return new ContractViolation("ParcelInfo", "Label", "max_length");
        return null;
    }
    /// <summary>
    /// A Kind equal to the enum default and a default CommandId are omitted, and both decode back
    /// to those defaults.
    /// </summary>
    public static void Write(ProtoWriter w, PartyCommand m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != default) { w.WriteInt32(2, (int)m.Kind); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(3, m.Name); }
        if (m.PartyId != default) { w.WriteGuid(4, m.PartyId); }
    }
    public static PartyCommand ReadPartyCommand(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        Guid commandId = default;
        PartyCommandCode kind = default;
        string name = "";
        Guid partyId = default;
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                // Any int, named or not, is cast to PartyCommandCode without a range check, and
                // Validate does not check Kind either.
                case 2 when wt == WireType.Varint: kind = (PartyCommandCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: name = r.ReadString(); break;
                case 4 when wt == WireType.Len: partyId = r.ReadGuid(); break;
                default: r.Skip(wt); break;
            }
        }
        return new PartyCommand { CommandId = commandId, Kind = kind, Name = name, PartyId = partyId };
    }
    /// <summary>
    /// Only Name is bounded, at 32 code units, so a 33-character name fails with field "Name".
    /// </summary>
    public static ContractViolation? Validate(PartyCommand m) {
        if (m.Name is { Length: > 32 }) return new ContractViolation("PartyCommand", "Name", "max_length");
        return null;
    }
    public static void Write(ProtoWriter w, PartyInviteInfo m) {
        if (m.PartyId != default) { w.WriteGuid(1, m.PartyId); }
        if (!string.IsNullOrEmpty(m.From)) { w.WriteString(2, m.From); }
    }
    public static PartyInviteInfo ReadPartyInviteInfo(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        Guid partyId = default;
        string from = "";
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: partyId = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: from = r.ReadString(); break;
                default: r.Skip(wt); break;
            }
        }
        return new PartyInviteInfo { PartyId = partyId, From = from };
    }
    public static ContractViolation? Validate(PartyInviteInfo m) {
        if (m.From is { Length: > 32 }) return new ContractViolation("PartyInviteInfo", "From", "max_length");
        return null;
    }
    /// <summary>
    /// Leader and Online are written only when true, on fields 2 and 3.
    /// </summary>
    public static void Write(ProtoWriter w, PartyMemberInfo m) {
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(1, m.Name); }
        if (m.Leader) { w.WriteBool(2, m.Leader); }
        if (m.Online) { w.WriteBool(3, m.Online); }
        if (m.SystemId != 0) { w.WriteUInt32(4, m.SystemId); }
        if (m.ShipId != 0) { w.WriteUInt32(5, m.ShipId); }
    }
    public static PartyMemberInfo ReadPartyMemberInfo(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        string name = "";
        bool leader = false;
        bool online = false;
        uint systemId = 0;
        uint shipId = 0;
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: name = r.ReadString(); break;
                case 2 when wt == WireType.Varint: leader = r.ReadBool(); break;
                case 3 when wt == WireType.Varint: online = r.ReadBool(); break;
                case 4 when wt == WireType.Varint: systemId = r.ReadUInt32(); break;
                case 5 when wt == WireType.Varint: shipId = r.ReadUInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new PartyMemberInfo { Name = name, Leader = leader, Online = online, SystemId = systemId, ShipId = shipId };
    }
    public static ContractViolation? Validate(PartyMemberInfo m) {
        if (m.Name is { Length: > 32 }) return new ContractViolation("PartyMemberInfo", "Name", "max_length");
        return null;
    }
    /// <summary>
    /// Members and invites are emitted as one nested message per element under fields 2 and 3. The
    /// reader appends them, so element order is preserved.
    /// </summary>
    public static void Write(ProtoWriter w, PartyView m) {
        if (m.PartyId != default) { w.WriteGuid(1, m.PartyId); }
        if (m.Members != null) { foreach (var x in m.Members) { w.WriteMessage(2, x, (s, v) => Write(s, v)); } }
        if (m.Invites != null) { foreach (var x in m.Invites) { w.WriteMessage(3, x, (s, v) => Write(s, v)); } }
    }
    /// <summary>
    /// An absent list decodes to an empty array, so Members and Invites in the returned view are
    /// never null.
    /// </summary>
    public static PartyView ReadPartyView(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        Guid partyId = default;
        var members = new System.Collections.Generic.List<PartyMemberInfo>();
        var invites = new System.Collections.Generic.List<PartyInviteInfo>();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: partyId = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: members.Add(ReadPartyMemberInfo(r.ReadBytesSpan())); break;
                case 3 when wt == WireType.Len: invites.Add(ReadPartyInviteInfo(r.ReadBytesSpan())); break;
                default: r.Skip(wt); break;
            }
        }
        return new PartyView { PartyId = partyId, Members = members.ToArray(), Invites = invites.ToArray() };
    }
    /// <summary>
    /// A party is capped at 4 members and 8 invites. A view with 5 members fails on Members before
    /// any member name is checked.
    /// </summary>
    public static ContractViolation? Validate(PartyView m) {
        if (m.Members is { Length: > 4 }) return new ContractViolation("PartyView", "Members", "max_length");
        if (m.Invites is { Length: > 8 }) return new ContractViolation("PartyView", "Invites", "max_length");
        // Names are checked in order, and the first one over 32 code units is reported under its
        // inner type name, such as PartyMemberInfo.
        if (m.Members != null) { foreach (var v in m.Members) { var bad = Validate(v); if (bad != null) return bad; } }
        if (m.Invites != null) { foreach (var v in m.Invites) { var bad = Validate(v); if (bad != null) return bad; } }
        return null;
    }
    /// <summary>
    /// Systems goes out as one field 5 entry per id rather than as a single packed block. A null or
    /// empty Systems writes nothing.
    /// </summary>
    public static void Write(ProtoWriter w, PeopleSpaceInfo m) {
        if (!string.IsNullOrEmpty(m.Faction)) { w.WriteString(1, m.Faction); }
        if (!string.IsNullOrEmpty(m.Name)) { w.WriteString(2, m.Name); }
        if (m.Level != default) { w.WriteInt32(3, (int)m.Level); }
        if (m.Member) { w.WriteBool(4, m.Member); }
        if (m.Systems != null) { foreach (var x in m.Systems) { w.WriteUInt32(5, x); } }
    }
    public static PeopleSpaceInfo ReadPeopleSpaceInfo(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        string faction = "";
        string name = "";
        // An absent field 3 decodes as StandingLevelCode.Listed rather than as the enum's default
        // value.
        StandingLevelCode level = StandingLevelCode.Listed;
        bool member = false;
        var systems = new System.Collections.Generic.List<uint>();
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: faction = r.ReadString(); break;
                case 2 when wt == WireType.Len: name = r.ReadString(); break;
                case 3 when wt == WireType.Varint: level = (StandingLevelCode)r.ReadInt32(); break;
                case 4 when wt == WireType.Varint: member = r.ReadBool(); break;
                // Field 5 is taken only as separate Varint entries. A Len-typed field 5, the
                // packed form of a repeated scalar, goes to the default branch and is skipped.
                case 5 when wt == WireType.Varint: systems.Add(r.ReadUInt32()); break;
                default: r.Skip(wt); break;
            }
        }
        return new PeopleSpaceInfo { Faction = faction, Name = name, Level = level, Member = member, Systems = systems.ToArray() };
    }
    /// <summary>
    /// Faction allows 16 code units, Name 48 and Systems 512 entries. The first limit exceeded, in
    /// that order, is reported.
    /// </summary>
    public static ContractViolation? Validate(PeopleSpaceInfo m) {
        if (m.Faction is { Length: > 16 }) return new ContractViolation("PeopleSpaceInfo", "Faction", "max_length");
        if (m.Name is { Length: > 48 }) return new ContractViolation("PeopleSpaceInfo", "Name", "max_length");
        if (m.Systems is { Length: > 512 }) return new ContractViolation("PeopleSpaceInfo", "Systems", "max_length");
        return null;
    }
    /// <summary>
    /// A ClientTimeMs of 0 sends an empty body, which ReadPing decodes back to 0.
    /// </summary>
    public static void Write(ProtoWriter w, Ping m) {
        if (m.ClientTimeMs != 0) { w.WriteInt64(1, m.ClientTimeMs); }
    }
    public static Ping ReadPing(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        long clientTimeMs = 0;
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Varint: clientTimeMs = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new Ping { ClientTimeMs = clientTimeMs };
    }
    /// <summary>
    /// Ping has no bounded fields, so every Ping passes.
    /// </summary>
    public static ContractViolation? Validate(Ping m) {
        return null;
    }
    public static void Write(ProtoWriter w, PlaceBet m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Team != 0) { w.WriteInt32(2, m.Team); }
        if (m.Stake != 0) { w.WriteInt64(3, m.Stake); }
    }
    public static PlaceBet ReadPlaceBet(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        Guid commandId = default;
        int team = 0;
        long stake = 0;
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: team = r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: stake = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new PlaceBet { CommandId = commandId, Team = team, Stake = stake };
    }
    /// <summary>
    /// No bounds are declared for PlaceBet, so Team and Stake pass at any value, including negative
    /// ones.
    /// </summary>
    public static ContractViolation? Validate(PlaceBet m) {
        return null;
    }
    /// <summary>
    /// Amount and MaxAmount are independent fields, and nothing here requires MaxAmount to be at
    /// least Amount.
    /// </summary>
    public static void Write(ProtoWriter w, PlaceBid m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.LotId != default) { w.WriteGuid(2, m.LotId); }
        if (m.Amount != 0) { w.WriteInt64(3, m.Amount); }
        if (m.MaxAmount != 0) { w.WriteInt64(4, m.MaxAmount); }
    }
    public static PlaceBid ReadPlaceBid(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        Guid commandId = default;
        Guid lotId = default;
        long amount = 0;
        long maxAmount = 0;
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Len: lotId = r.ReadGuid(); break;
                case 3 when wt == WireType.Varint: amount = r.ReadInt64(); break;
                case 4 when wt == WireType.Varint: maxAmount = r.ReadInt64(); break;
                default: r.Skip(wt); break;
            }
        }
        return new PlaceBid { CommandId = commandId, LotId = lotId, Amount = amount, MaxAmount = maxAmount };
    }
    public static ContractViolation? Validate(PlaceBid m) {
        return null;
    }
    /// <summary>
    /// The enums Kind and Facility are sent as int32 values, and the flags BuyMissing, Reserve and
    /// Split are sent only when true.
    /// </summary>
    public static void Write(ProtoWriter w, PlaceBuildOrder m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Kind != default) { w.WriteInt32(2, (int)m.Kind); }
        if (!string.IsNullOrEmpty(m.Job)) { w.WriteString(3, m.Job); }
        if (m.Runs != 0) { w.WriteInt32(4, m.Runs); }
        // Facility is tested through its byte value before it is widened to int for writing.
        if ((byte)m.Facility != 0) { w.WriteInt32(5, (int)m.Facility); }
        if (m.BuyMissing) { w.WriteBool(6, m.BuyMissing); }
        if (m.Repeat != 0) { w.WriteInt32(7, m.Repeat); }
        if (m.Reserve) { w.WriteBool(8, m.Reserve); }
        if (m.Split) { w.WriteBool(9, m.Split); }
        if (!string.IsNullOrEmpty(m.CargoRecipe)) { w.WriteString(10, m.CargoRecipe); }
        if (m.CargoRuns != 0) { w.WriteInt32(11, m.CargoRuns); }
    }
    public static PlaceBuildOrder ReadPlaceBuildOrder(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        Guid commandId = default;
        BuildKindCode kind = default;
        string job = "";
        int runs = 0;
        HullFacilityCode facility = default;
        bool buyMissing = false;
        int repeat = 0;
        bool reserve = false;
        bool split = false;
        string cargoRecipe = "";
        int cargoRuns = 0;
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: kind = (BuildKindCode)r.ReadInt32(); break;
                case 3 when wt == WireType.Len: job = r.ReadString(); break;
                case 4 when wt == WireType.Varint: runs = r.ReadInt32(); break;
                // As with Kind, the facility code is cast from an int with no range check.
                case 5 when wt == WireType.Varint: facility = (HullFacilityCode)r.ReadInt32(); break;
                case 6 when wt == WireType.Varint: buyMissing = r.ReadBool(); break;
                case 7 when wt == WireType.Varint: repeat = r.ReadInt32(); break;
                case 8 when wt == WireType.Varint: reserve = r.ReadBool(); break;
                case 9 when wt == WireType.Varint: split = r.ReadBool(); break;
                case 10 when wt == WireType.Len: cargoRecipe = r.ReadString(); break;
                case 11 when wt == WireType.Varint: cargoRuns = r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new PlaceBuildOrder { CommandId = commandId, Kind = kind, Job = job, Runs = runs, Facility = facility, BuyMissing = buyMissing, Repeat = repeat, Reserve = reserve, Split = split, CargoRecipe = cargoRecipe, CargoRuns = cargoRuns };
    }
    /// <summary>
    /// Only the two strings are bounded, at 64 code units each. Runs, Repeat and CargoRuns are not
    /// checked.
    /// </summary>
    public static ContractViolation? Validate(PlaceBuildOrder m) {
        if (m.Job is { Length: > 64 }) return new ContractViolation("PlaceBuildOrder", "Job", "max_length");
        if (m.CargoRecipe is { Length: > 64 }) return new ContractViolation("PlaceBuildOrder", "CargoRecipe", "max_length");
        return null;
    }
    /// <summary>
    /// Each zero selector is omitted and reads back as 0, so a selector of 0 cannot be told apart
    /// from one that was never set.
    /// </summary>
    public static void Write(ProtoWriter w, PlaceDeadMark m) {
        if (m.CommandId != default) { w.WriteGuid(1, m.CommandId); }
        if (m.Template1 != 0) { w.WriteInt32(2, m.Template1); }
        if (m.Word1 != 0) { w.WriteInt32(3, m.Word1); }
        if (m.Conj != 0) { w.WriteInt32(4, m.Conj); }
        if (m.Template2 != 0) { w.WriteInt32(5, m.Template2); }
        if (m.Word2 != 0) { w.WriteInt32(6, m.Word2); }
    }
    public static PlaceDeadMark ReadPlaceDeadMark(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        Guid commandId = default;
        int template1 = 0;
        int word1 = 0;
        int conj = 0;
        int template2 = 0;
        int word2 = 0;
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Len: commandId = r.ReadGuid(); break;
                case 2 when wt == WireType.Varint: template1 = r.ReadInt32(); break;
                case 3 when wt == WireType.Varint: word1 = r.ReadInt32(); break;
                case 4 when wt == WireType.Varint: conj = r.ReadInt32(); break;
                case 5 when wt == WireType.Varint: template2 = r.ReadInt32(); break;
                case 6 when wt == WireType.Varint: word2 = r.ReadInt32(); break;
                default: r.Skip(wt); break;
            }
        }
        return new PlaceDeadMark { CommandId = commandId, Template1 = template1, Word1 = word1, Conj = conj, Template2 = template2, Word2 = word2 };
    }
    /// <summary>
    /// No field of PlaceDeadMark is bounded, so any selector values pass.
    /// </summary>
    public static ContractViolation? Validate(PlaceDeadMark m) {
        return null;
    }
    /// <summary>
    /// Native is an optional nested message. It is written only when non-null and reads back as
    /// null when field 3 is absent, unlike the string fields, which come back empty.
    /// </summary>
    public static void Write(ProtoWriter w, PlaceName m) {
        if (m.BodyId != 0) { w.WriteUInt32(1, m.BodyId); }
        if (!string.IsNullOrEmpty(m.Nickname)) { w.WriteString(2, m.Nickname); }
        if (m.Native != null) { w.WriteMessage(3, m.Native, (s, v) => Write(s, v)); }
    }
    public static PlaceName ReadPlaceName(System.ReadOnlySpan<byte> data) {
        var r = new ProtoReader(data);
        uint bodyId = 0;
        string nickname = "";
        AlienText? native = null;
        while (r.TryReadTag(out var field, out var wt)) {
            switch (field) {
                case 1 when wt == WireType.Varint: bodyId = r.ReadUInt32(); break;
                case 2 when wt == WireType.Len: nickname = r.ReadString(); break;
                // If field 3 appears more than once, the last AlienText replaces the earlier one;
                // they are not merged.
                case 3 when wt == WireType.Len: native = ReadAlienText(r.ReadBytesSpan()); break;
                default: r.Skip(wt); break;
            }
        }
        return new PlaceName { BodyId = bodyId, Nickname = nickname, Native = native };
    }
    /// <summary>
    /// The nickname length is checked first, and then whatever Validate(AlienText) reports for
    /// Native is returned.
    /// </summary>
    public static ContractViolation? Validate(PlaceName m) {
        if (m.Nickname is { Length: > 64 }) return new ContractViolation("PlaceName", "Nickname", "max_length");
        if (m.Native != null) { var bad = Validate(m.Native); if (bad != null) return bad; }
        return null;
    }
    /// <summary>
    /// Names and Layers are each written as a run of nested messages on fields 2 and 3, with each
    /// element going through its own Write overload. Why is sent only when non-empty.
    /// </summary>
    public static void Write(ProtoWriter w, PlaceNames m) {
        if (m.SystemId != 0) { w.WriteUInt32(1, m.SystemId); }
        if (m.Names != null) { foreach (var x in m.Names) { w.WriteMessage(2, x, (s, v) => Write(s, v)); } }
        if (m.Layers != null) { foreach (var x in m.Layers) { w.WriteMessage(3, x, (s, v) => Write(s, v)); } }
        if (!string.IsNullOrEmpty(m.Why)) { w.WriteString(4, m.Why); }
    }
}
