/*
 * Converts several contract messages to and from a Protocol Buffers style wire format and checks
 * them against size limits. Each Write overload emits only the fields that differ from their
 * default, tagged with a field number. The matching Read method walks the tags in a loop, keeps a
 * field only when both its number and its wire type match, and skips everything else. Nested
 * messages are written by calling back into the Write overloads and are read by decoding a
 * sub-span with the matching Read method. Each Validate overload returns the first violation it
 * finds, or null, and descends into nested messages after checking the array sizes.
 */
using System;
using System.Collections.Generic;
using So.Contracts;
namespace So.Protocol;
public static partial class Wire
{
    // ---- HistorySiteInfo ----
    public static ContractViolation? Validate(So.Contracts.HistorySiteInfo m)
    {
        // Holds the result of a nested check, so the assignment inside the condition below can
        // test it and return it in one step.
        ContractViolation? v;
        // The property pattern matches only a non-null string longer than 64, so a null Label
        // passes. The checks return on the first failure: a 70-character Label together with a
        // 300-character Snippet reports only Label.
        if (m.Label is { Length: >64 }) return new ContractViolation("HistorySiteInfo","Label","max_length");
        if (m.Snippet is { Length: >240 }) return new ContractViolation("HistorySiteInfo","Snippet","max_length");
        if (m.Model is { Length: >48 }) return new ContractViolation("HistorySiteInfo","Model","max_length");
        // The nested Native value is checked only when present. Its violation is passed up
        // unchanged, so the entity and field names it carries belong to the nested type, not to
        // HistorySiteInfo.
        if (m.Native is not null) if ((v=Validate(m.Native))!=null) return v;
        return null;
    }
    // ---- HoldingBudgetCommand ----
    public static void Write(ProtoWriter w, So.Contracts.HoldingBudgetCommand m)
    {
        // A field equal to its type's default (Guid.Empty, 0, false) is not written at all. Read
        // starts every local at that same default, so leaving it out still gives back the same
        // value.
        if (m.CommandId != Guid.Empty) w.WriteGuid(1,m.CommandId);
        // The enum goes on the wire as its int value. On read, any int is cast back to the enum,
        // even one that names no defined member.
        if (m.Kind != default) w.WriteInt32(2,(int)m.Kind);
        if (m.SystemId != default) w.WriteUInt32(3,m.SystemId);
        if (m.BodyId != default) w.WriteUInt32(4,m.BodyId);
        if (m.Amount != default) w.WriteInt64(5,m.Amount);
    }
    public static So.Contracts.HoldingBudgetCommand ReadHoldingBudgetCommand(ReadOnlySpan<byte> data)
    {
        // Every local starts at its default, so a field missing from the data comes back as
        // default. An empty span gives a command with every field at default.
        var r=new ProtoReader(data); Guid CommandId=default; So.Contracts.HoldingBudgetCode Kind=default; uint SystemId=default; uint BodyId=default; long Amount=default;
        while (r.TryReadTag(out int tf, out var wt)) { switch (tf) { case 1 when wt==WireType.Len: CommandId=r.ReadGuid(); continue;
                            case 2 when wt==WireType.Varint: Kind=(So.Contracts.HoldingBudgetCode)r.ReadInt32(); continue;
                            case 3 when wt==WireType.Varint: SystemId=r.ReadUInt32(); continue;
                            case 4 when wt==WireType.Varint: BodyId=r.ReadUInt32(); continue;
                            case 5 when wt==WireType.Varint: Amount=r.ReadInt64(); continue;
            } r.Skip(wt); }
        // The object is built only after the whole buffer has been consumed, from whatever values
        // were seen last.
        return new So.Contracts.HoldingBudgetCommand { CommandId = CommandId, Kind = Kind, SystemId = SystemId, BodyId = BodyId, Amount = Amount };
    }
    public static ContractViolation? Validate(So.Contracts.HoldingBudgetCommand m)
    {
        // Returns null for every input, because no field of this command has a limit checked here.
        return null;
    }
    // ---- HoldingInfo ----
    public static void Write(ProtoWriter w, So.Contracts.HoldingInfo m)
    {
        if (m.SystemId != default) w.WriteUInt32(1,m.SystemId);
        if (m.BodyId != default) w.WriteUInt32(2,m.BodyId);
        // A null or empty string is left out, and the reader starts strings at "", so a null Name
        // comes back as "" rather than null.
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3,m.Name);
        if (m.Claimable != default) w.WriteBool(4,m.Claimable);
        if (m.Protected != default) w.WriteBool(5,m.Protected);
        if (m.OwnerKind != default) w.WriteInt32(6,(int)m.OwnerKind);
        if (!string.IsNullOrEmpty(m.OwnerName)) w.WriteString(7,m.OwnerName);
        if (m.YouOwn != default) w.WriteBool(8,m.YouOwn);
        if (m.Phase != default) w.WriteInt32(9,(int)m.Phase);
        if (m.Defenders != default) w.WriteInt32(10,m.Defenders);
        // The double comparison with default treats -0.0 as equal to 0.0, so -0.0 is omitted and
        // reads back as +0.0. NaN is unequal to 0.0 and is written.
        if (m.DefenceHp != default) w.WriteDouble(11,m.DefenceHp);
        if (m.DefenceHpMax != default) w.WriteDouble(12,m.DefenceHpMax);
        if (m.ClaimCost != default) w.WriteDouble(13,m.ClaimCost);
        if (!string.IsNullOrEmpty(m.CostItem)) w.WriteString(14,m.CostItem);
        if (!string.IsNullOrEmpty(m.ConquerorName)) w.WriteString(15,m.ConquerorName);
        if (m.WindowLeftSeconds != default) w.WriteDouble(16,m.WindowLeftSeconds);
        if (m.RealCapLeftSeconds != default) w.WriteDouble(17,m.RealCapLeftSeconds);
        if (!string.IsNullOrEmpty(m.OccupierName)) w.WriteString(18,m.OccupierName);
        if (m.OccupyProgress != default) w.WriteDouble(19,m.OccupyProgress);
        if (m.YouHaveAccess != default) w.WriteBool(20,m.YouHaveAccess);
        if (m.YouAttack != default) w.WriteBool(21,m.YouAttack);
        if (m.Richness != default) w.WriteInt32(22,m.Richness);
        // A repeated field is written as one tag-23 entry per element. A null or empty array
        // writes nothing. Read turns an absent field into an empty array, so null Bans comes back
        // as an empty array.
        if (m.Bans is not null) foreach (var e in m.Bans) w.WriteString(23,e);
        // Each element goes through WriteMessage together with a static lambda, which picks the
        // CargoLine Write overload from the element's type and captures nothing.
        if (m.YourStorage is not null) foreach (var e in m.YourStorage) w.WriteMessage(24,e,static (p,x) => Write(p,x));
        if (m.YourLocked is not null) foreach (var e in m.YourLocked) w.WriteMessage(25,e,static (p,x) => Write(p,x));
        if (m.Dock != default) w.WriteInt32(26,(int)m.Dock);
        if (m.Allies != default) w.WriteInt32(27,m.Allies);
        if (m.YouAlly != default) w.WriteBool(28,m.YouAlly);
        if (m.DefenseGroups != default) w.WriteInt32(29,m.DefenseGroups);
        if (m.Helpers != default) w.WriteInt32(30,m.Helpers);
        if (m.ThreatRatio != default) w.WriteDouble(31,m.ThreatRatio);
        if (m.Budget != default) w.WriteInt64(32,m.Budget);
        if (m.UpkeepPerWeek != default) w.WriteInt64(33,m.UpkeepPerWeek);
        if (m.Arrears != default) w.WriteInt64(34,m.Arrears);
        if (m.Reinforce != default) w.WriteBool(35,m.Reinforce);
        if (m.Queued != default) w.WriteInt32(36,m.Queued);
        if (m.QueueLength != default) w.WriteInt32(37,m.QueueLength);
        if (m.QueueCost != default) w.WriteInt64(38,m.QueueCost);
        if (m.QueueOrder != default) w.WriteInt32(39,(int)m.QueueOrder);
        if (m.ColonyPeople != default) w.WriteDouble(40,m.ColonyPeople);
        if (m.ColonyTier != default) w.WriteInt32(41,(int)m.ColonyTier);
        if (m.DefensePolicy != default) w.WriteInt32(42,(int)m.DefensePolicy);
        if (m.HasMarket != default) w.WriteBool(43,m.HasMarket);
        if (m.PirateBase != default) w.WriteBool(44,m.PirateBase);
        if (m.Platforms != default) w.WriteInt32(45,m.Platforms);
        if (m.BlightShown != default) w.WriteBool(46,m.BlightShown);
        if (m.BlightCut != default) w.WriteDouble(47,m.BlightCut);
        if (m.BlightEndsUnixSeconds != default) w.WriteInt64(48,m.BlightEndsUnixSeconds);
        if (m.BlightLockoutUnixSeconds != default) w.WriteInt64(49,m.BlightLockoutUnixSeconds);
        if (m.ScienceWorld != default) w.WriteBool(50,m.ScienceWorld);
        // Each tier is written as its own varint entry under tag 51, not packed into one
        // length-delimited block. Read accepts field 51 only as Varint, so a packed encoding of
        // this field would be skipped.
        if (m.PlatformTiers is not null) foreach (var e in m.PlatformTiers) w.WriteInt32(51,e);
        if (m.PlatformDps != default) w.WriteDouble(52,m.PlatformDps);
        if (m.PlatformLimit != default) w.WriteInt32(53,m.PlatformLimit);
        if (m.BuildTier != default) w.WriteInt32(54,m.BuildTier);
        if (m.PlatformUpkeepPerWeek != default) w.WriteInt64(55,m.PlatformUpkeepPerWeek);
        // RepairBill uses the same per-element nested-message encoding as YourStorage and
        // YourLocked, under tag 56.
        if (m.RepairBill is not null) foreach (var e in m.RepairBill) w.WriteMessage(56,e,static (p,x) => Write(p,x));
        if (m.Patrols != default) w.WriteInt32(57,m.Patrols);
    }
    public static So.Contracts.HoldingInfo ReadHoldingInfo(ReadOnlySpan<byte> data)
    {
        // Repeated fields collect into lists that start empty and grow with each matching tag.
        // Scalar and string locals start at their defaults so that omitted fields match what Write
        // skipped.
        var r=new ProtoReader(data); uint SystemId=default; uint BodyId=default; string Name=""; bool Claimable=default; bool Protected=default; So.Contracts.HolderKindCode OwnerKind=default; string OwnerName=""; bool YouOwn=default; So.Contracts.HoldingPhaseCode Phase=default; int Defenders=default; double DefenceHp=default; double DefenceHpMax=default; double ClaimCost=default; string CostItem=""; string ConquerorName=""; double WindowLeftSeconds=default; double RealCapLeftSeconds=default; string OccupierName=""; double OccupyProgress=default; bool YouHaveAccess=default; bool YouAttack=default; int Richness=default; var Bans=new List<string>(); var YourStorage=new List<So.Contracts.CargoLine>(); var YourLocked=new List<So.Contracts.CargoLine>(); So.Contracts.DockRuleCode Dock=default; int Allies=default; bool YouAlly=default; int DefenseGroups=default; int Helpers=default; double ThreatRatio=default; long Budget=default; long UpkeepPerWeek=default; long Arrears=default; bool Reinforce=default; int Queued=default; int QueueLength=default; long QueueCost=default; So.Contracts.QueueOrderCode QueueOrder=default; double ColonyPeople=default; So.Contracts.ColonyTierCode ColonyTier=default; So.Contracts.DefensePolicyCode DefensePolicy=default; bool HasMarket=default; bool PirateBase=default; int Platforms=default; bool BlightShown=default; double BlightCut=default; long BlightEndsUnixSeconds=default; long BlightLockoutUnixSeconds=default; bool ScienceWorld=default; var PlatformTiers=new List<int>(); double PlatformDps=default; int PlatformLimit=default; int BuildTier=default; long PlatformUpkeepPerWeek=default; var RepairBill=new List<So.Contracts.CargoLine>(); int Patrols=default;
        while (r.TryReadTag(out int tf, out var wt)) { switch (tf) { case 1 when wt==WireType.Varint: SystemId=r.ReadUInt32(); continue;
                            case 2 when wt==WireType.Varint: BodyId=r.ReadUInt32(); continue;
                            case 3 when wt==WireType.Len: Name=r.ReadString(); continue;
                            case 4 when wt==WireType.Varint: Claimable=r.ReadBool(); continue;
                            case 5 when wt==WireType.Varint: Protected=r.ReadBool(); continue;
                            case 6 when wt==WireType.Varint: OwnerKind=(So.Contracts.HolderKindCode)r.ReadInt32(); continue;
                            case 7 when wt==WireType.Len: OwnerName=r.ReadString(); continue;
                            case 8 when wt==WireType.Varint: YouOwn=r.ReadBool(); continue;
                            case 9 when wt==WireType.Varint: Phase=(So.Contracts.HoldingPhaseCode)r.ReadInt32(); continue;
                            case 10 when wt==WireType.Varint: Defenders=r.ReadInt32(); continue;
                            // Doubles are accepted only with the Fixed64 wire type, the eight-byte
                            // form that WriteDouble pairs with in this format. A varint under
                            // field 11 is skipped.
                            case 11 when wt==WireType.Fixed64: DefenceHp=r.ReadDouble(); continue;
                            case 12 when wt==WireType.Fixed64: DefenceHpMax=r.ReadDouble(); continue;
                            case 13 when wt==WireType.Fixed64: ClaimCost=r.ReadDouble(); continue;
                            case 14 when wt==WireType.Len: CostItem=r.ReadString(); continue;
                            case 15 when wt==WireType.Len: ConquerorName=r.ReadString(); continue;
                            case 16 when wt==WireType.Fixed64: WindowLeftSeconds=r.ReadDouble(); continue;
                            case 17 when wt==WireType.Fixed64: RealCapLeftSeconds=r.ReadDouble(); continue;
                            case 18 when wt==WireType.Len: OccupierName=r.ReadString(); continue;
                            case 19 when wt==WireType.Fixed64: OccupyProgress=r.ReadDouble(); continue;
                            case 20 when wt==WireType.Varint: YouHaveAccess=r.ReadBool(); continue;
                            case 21 when wt==WireType.Varint: YouAttack=r.ReadBool(); continue;
                            case 22 when wt==WireType.Varint: Richness=r.ReadInt32(); continue;
                            case 23 when wt==WireType.Len: Bans.Add(r.ReadString()); continue;
                            // ReadBytesSpan returns the length-delimited payload, and
                            // ReadCargoLine decodes it as a separate message. Repeated occurrences
                            // are appended in the order they appear.
                            case 24 when wt==WireType.Len: YourStorage.Add(ReadCargoLine(r.ReadBytesSpan())); continue;
                            case 25 when wt==WireType.Len: YourLocked.Add(ReadCargoLine(r.ReadBytesSpan())); continue;
                            case 26 when wt==WireType.Varint: Dock=(So.Contracts.DockRuleCode)r.ReadInt32(); continue;
                            case 27 when wt==WireType.Varint: Allies=r.ReadInt32(); continue;
                            case 28 when wt==WireType.Varint: YouAlly=r.ReadBool(); continue;
                            case 29 when wt==WireType.Varint: DefenseGroups=r.ReadInt32(); continue;
                            case 30 when wt==WireType.Varint: Helpers=r.ReadInt32(); continue;
                            case 31 when wt==WireType.Fixed64: ThreatRatio=r.ReadDouble(); continue;
                            case 32 when wt==WireType.Varint: Budget=r.ReadInt64(); continue;
                            case 33 when wt==WireType.Varint: UpkeepPerWeek=r.ReadInt64(); continue;
                            case 34 when wt==WireType.Varint: Arrears=r.ReadInt64(); continue;
                            case 35 when wt==WireType.Varint: Reinforce=r.ReadBool(); continue;
                            case 36 when wt==WireType.Varint: Queued=r.ReadInt32(); continue;
                            case 37 when wt==WireType.Varint: QueueLength=r.ReadInt32(); continue;
                            case 38 when wt==WireType.Varint: QueueCost=r.ReadInt64(); continue;
                            case 39 when wt==WireType.Varint: QueueOrder=(So.Contracts.QueueOrderCode)r.ReadInt32(); continue;
                            case 40 when wt==WireType.Fixed64: ColonyPeople=r.ReadDouble(); continue;
                            case 41 when wt==WireType.Varint: ColonyTier=(So.Contracts.ColonyTierCode)r.ReadInt32(); continue;
                            case 42 when wt==WireType.Varint: DefensePolicy=(So.Contracts.DefensePolicyCode)r.ReadInt32(); continue;
                            case 43 when wt==WireType.Varint: HasMarket=r.ReadBool(); continue;
                            case 44 when wt==WireType.Varint: PirateBase=r.ReadBool(); continue;
                            case 45 when wt==WireType.Varint: Platforms=r.ReadInt32(); continue;
                            case 46 when wt==WireType.Varint: BlightShown=r.ReadBool(); continue;
                            case 47 when wt==WireType.Fixed64: BlightCut=r.ReadDouble(); continue;
                            case 48 when wt==WireType.Varint: BlightEndsUnixSeconds=r.ReadInt64(); continue;
                            case 49 when wt==WireType.Varint: BlightLockoutUnixSeconds=r.ReadInt64(); continue;
                            case 50 when wt==WireType.Varint: ScienceWorld=r.ReadBool(); continue;
                            // Each varint under field 51 adds one tier, so the order of tiers on
                            // the wire is kept.
                            case 51 when wt==WireType.Varint: PlatformTiers.Add(r.ReadInt32()); continue;
                            case 52 when wt==WireType.Fixed64: PlatformDps=r.ReadDouble(); continue;
                            case 53 when wt==WireType.Varint: PlatformLimit=r.ReadInt32(); continue;
                            case 54 when wt==WireType.Varint: BuildTier=r.ReadInt32(); continue;
                            case 55 when wt==WireType.Varint: PlatformUpkeepPerWeek=r.ReadInt64(); continue;
                            case 56 when wt==WireType.Len: RepairBill.Add(ReadCargoLine(r.ReadBytesSpan())); continue;
                            case 57 when wt==WireType.Varint: Patrols=r.ReadInt32(); continue;
            } r.Skip(wt); }
        // Every list is turned into an array, so after a read no array property is ever null, even
        // when the data had none of its entries.
        return new So.Contracts.HoldingInfo { SystemId = SystemId, BodyId = BodyId, Name = Name, Claimable = Claimable, Protected = Protected, OwnerKind = OwnerKind, OwnerName = OwnerName, YouOwn = YouOwn, Phase = Phase, Defenders = Defenders, DefenceHp = DefenceHp, DefenceHpMax = DefenceHpMax, ClaimCost = ClaimCost, CostItem = CostItem, ConquerorName = ConquerorName, WindowLeftSeconds = WindowLeftSeconds, RealCapLeftSeconds = RealCapLeftSeconds, OccupierName = OccupierName, OccupyProgress = OccupyProgress, YouHaveAccess = YouHaveAccess, YouAttack = YouAttack, Richness = Richness, Bans = Bans.ToArray(), YourStorage = YourStorage.ToArray(), YourLocked = YourLocked.ToArray(), Dock = Dock, Allies = Allies, YouAlly = YouAlly, DefenseGroups = DefenseGroups, Helpers = Helpers, ThreatRatio = ThreatRatio, Budget = Budget, UpkeepPerWeek = UpkeepPerWeek, Arrears = Arrears, Reinforce = Reinforce, Queued = Queued, QueueLength = QueueLength, QueueCost = QueueCost, QueueOrder = QueueOrder, ColonyPeople = ColonyPeople, ColonyTier = ColonyTier, DefensePolicy = DefensePolicy, HasMarket = HasMarket, PirateBase = PirateBase, Platforms = Platforms, BlightShown = BlightShown, BlightCut = BlightCut, BlightEndsUnixSeconds = BlightEndsUnixSeconds, BlightLockoutUnixSeconds = BlightLockoutUnixSeconds, ScienceWorld = ScienceWorld, PlatformTiers = PlatformTiers.ToArray(), PlatformDps = PlatformDps, PlatformLimit = PlatformLimit, BuildTier = BuildTier, PlatformUpkeepPerWeek = PlatformUpkeepPerWeek, RepairBill = RepairBill.ToArray(), Patrols = Patrols };
    }
    /// <summary>
    /// All string-length and array-count checks run before any element is validated. For example, a
    /// 9-entry RepairBill returns the RepairBill max_length violation without looking at any
    /// CargoLine, even if YourStorage holds an invalid entry.
    /// </summary>
    public static ContractViolation? Validate(So.Contracts.HoldingInfo m)
    {
        if (m.Name is { Length: >64 }) return new ContractViolation("HoldingInfo","Name","max_length");
        if (m.OwnerName is { Length: >64 }) return new ContractViolation("HoldingInfo","OwnerName","max_length");
        if (m.CostItem is { Length: >64 }) return new ContractViolation("HoldingInfo","CostItem","max_length");
        if (m.ConquerorName is { Length: >64 }) return new ContractViolation("HoldingInfo","ConquerorName","max_length");
        if (m.OccupierName is { Length: >64 }) return new ContractViolation("HoldingInfo","OccupierName","max_length");
        // This limits how many bans there are (at most 32), not how long each one is. The
        // individual ban strings are never length-checked here.
        if (m.Bans is { Length: >32 }) return new ContractViolation("HoldingInfo","Bans","max_length");
        if (m.YourStorage is { Length: >64 }) return new ContractViolation("HoldingInfo","YourStorage","max_length");
        if (m.YourLocked is { Length: >64 }) return new ContractViolation("HoldingInfo","YourLocked","max_length");
        // The limit counts tier entries (at most 16). The int values inside are not range-checked.
        if (m.PlatformTiers is { Length: >16 }) return new ContractViolation("HoldingInfo","PlatformTiers","max_length");
        if (m.RepairBill is { Length: >8 }) return new ContractViolation("HoldingInfo","RepairBill","max_length");
        ContractViolation? v;
        // The elements of the three nested lists are checked in the order YourStorage, YourLocked,
        // RepairBill, and within each list by index. The first failing element's violation is
        // returned.
        if (m.YourStorage is not null) foreach (var e in m.YourStorage) if ((v=Validate(e))!=null) return v;
        if (m.YourLocked is not null) foreach (var e in m.YourLocked) if ((v=Validate(e))!=null) return v;
        if (m.RepairBill is not null) foreach (var e in m.RepairBill) if ((v=Validate(e))!=null) return v;
        return null;
    }
    // ---- IndustryView ----
    public static void Write(ProtoWriter w, So.Contracts.IndustryView m)
    {
        // Same omit-defaults rule as the other writers. Timestamps such as UpgradeReadyAtMs and
        // ServerTimeMs that are 0 are not sent and read back as 0.
        if (m.SystemId != default) w.WriteUInt32(1,m.SystemId);
        if (m.BodyId != default) w.WriteUInt32(2,m.BodyId);
        if (m.Berth != default) w.WriteBool(3,m.Berth);
        if (m.Upgraded != default) w.WriteBool(4,m.Upgraded);
        if (m.UpgradeReadyAtMs != default) w.WriteInt64(5,m.UpgradeReadyAtMs);
        if (m.Slots != default) w.WriteInt32(6,m.Slots);
        // Jobs and Queue hold different element types, so WriteMessage picks a different Write
        // overload for each through the same static-lambda form.
        if (m.Jobs is not null) foreach (var e in m.Jobs) w.WriteMessage(7,e,static (p,x) => Write(p,x));
        if (m.Queue is not null) foreach (var e in m.Queue) w.WriteMessage(8,e,static (p,x) => Write(p,x));
        if (m.QueueOrders != default) w.WriteInt32(9,m.QueueOrders);
        if (m.QueueCap != default) w.WriteInt32(10,m.QueueCap);
        // Each facility code is written as a separate varint entry under tag 11, cast from the
        // enum to int.
        if (m.HullFacilities is not null) foreach (var e in m.HullFacilities) w.WriteInt32(11,(int)e);
        if (m.CancelLoss != default) w.WriteDouble(12,m.CancelLoss);
        if (m.ServerTimeMs != default) w.WriteInt64(13,m.ServerTimeMs);
    }
    public static So.Contracts.IndustryView ReadIndustryView(ReadOnlySpan<byte> data)
    {
        // Jobs, Queue and HullFacilities start as empty lists and only grow when their tags
        // appear, so an empty buffer gives empty arrays and zeros.
        var r=new ProtoReader(data); uint SystemId=default; uint BodyId=default; bool Berth=default; bool Upgraded=default; long UpgradeReadyAtMs=default; int Slots=default; var Jobs=new List<So.Contracts.WorkJobInfo>(); var Queue=new List<So.Contracts.QueuedJobInfo>(); int QueueOrders=default; int QueueCap=default; var HullFacilities=new List<So.Contracts.HullFacilityCode>(); double CancelLoss=default; long ServerTimeMs=default;
        while (r.TryReadTag(out int tf, out var wt)) { switch (tf) { case 1 when wt==WireType.Varint: SystemId=r.ReadUInt32(); continue;
                            case 2 when wt==WireType.Varint: BodyId=r.ReadUInt32(); continue;
                            case 3 when wt==WireType.Varint: Berth=r.ReadBool(); continue;
                            case 4 when wt==WireType.Varint: Upgraded=r.ReadBool(); continue;
                            case 5 when wt==WireType.Varint: UpgradeReadyAtMs=r.ReadInt64(); continue;
                            case 6 when wt==WireType.Varint: Slots=r.ReadInt32(); continue;
                            case 7 when wt==WireType.Len: Jobs.Add(ReadWorkJobInfo(r.ReadBytesSpan())); continue;
                            case 8 when wt==WireType.Len: Queue.Add(ReadQueuedJobInfo(r.ReadBytesSpan())); continue;
                            case 9 when wt==WireType.Varint: QueueOrders=r.ReadInt32(); continue;
                            case 10 when wt==WireType.Varint: QueueCap=r.ReadInt32(); continue;
                            // Any int is cast to HullFacilityCode, whether or not the enum defines
                            // it. No count limit is applied while reading, so a buffer with more
                            // than four entries gives an array that Validate will then reject.
                            case 11 when wt==WireType.Varint: HullFacilities.Add((So.Contracts.HullFacilityCode)r.ReadInt32()); continue;
                            case 12 when wt==WireType.Fixed64: CancelLoss=r.ReadDouble(); continue;
                            case 13 when wt==WireType.Varint: ServerTimeMs=r.ReadInt64(); continue;
            } r.Skip(wt); }
        // The lists become arrays here, so the resulting view has non-null Jobs, Queue and
        // HullFacilities.
        return new So.Contracts.IndustryView { SystemId = SystemId, BodyId = BodyId, Berth = Berth, Upgraded = Upgraded, UpgradeReadyAtMs = UpgradeReadyAtMs, Slots = Slots, Jobs = Jobs.ToArray(), Queue = Queue.ToArray(), QueueOrders = QueueOrders, QueueCap = QueueCap, HullFacilities = HullFacilities.ToArray(), CancelLoss = CancelLoss, ServerTimeMs = ServerTimeMs };
    }
    public static ContractViolation? Validate(So.Contracts.IndustryView m)
    {
        // Queue may hold up to 128 entries and Jobs up to 64. Exactly 128 queued entries passes,
        // and 129 fails.
        if (m.Jobs is { Length: >64 }) return new ContractViolation("IndustryView","Jobs","max_length");
        if (m.Queue is { Length: >128 }) return new ContractViolation("IndustryView","Queue","max_length");
        // HullFacilities is checked only for its count (at most 4). Its enum values get no
        // element-level check.
        if (m.HullFacilities is { Length: >4 }) return new ContractViolation("IndustryView","HullFacilities","max_length");
        ContractViolation? v;
        // Jobs elements are validated before Queue elements, so an invalid job is reported even if
        // the queue also holds an invalid entry.
        if (m.Jobs is not null) foreach (var e in m.Jobs) if ((v=Validate(e))!=null) return v;
        if (m.Queue is not null) foreach (var e in m.Queue) if ((v=Validate(e))!=null) return v;
        return null;
    }
    // ---- InstallAugment ----
    public static void Write(ProtoWriter w, So.Contracts.InstallAugment m)
    {
        // An empty Guid CommandId is omitted, just like the defaults in the other writers.
        if (m.CommandId != Guid.Empty) w.WriteGuid(1,m.CommandId);
        if (!string.IsNullOrEmpty(m.Item)) w.WriteString(2,m.Item);
        // A null or empty Replace is omitted and reads back as "", so a reader cannot tell null
        // from empty.
        if (!string.IsNullOrEmpty(m.Replace)) w.WriteString(3,m.Replace);
    }
    public static So.Contracts.InstallAugment ReadInstallAugment(ReadOnlySpan<byte> data)
    {
        // Strings start at "" and CommandId at Guid.Empty, matching what Write leaves out.
        var r=new ProtoReader(data); Guid CommandId=default; string Item=""; string Replace="";
        while (r.TryReadTag(out int tf, out var wt)) { switch (tf) { case 1 when wt==WireType.Len: CommandId=r.ReadGuid(); continue;
                            case 2 when wt==WireType.Len: Item=r.ReadString(); continue;
                            case 3 when wt==WireType.Len: Replace=r.ReadString(); continue;
            } r.Skip(wt); }
        return new So.Contracts.InstallAugment { CommandId = CommandId, Item = Item, Replace = Replace };
    }
    public static ContractViolation? Validate(So.Contracts.InstallAugment m)
    {
        // Item and Replace each allow up to 64 characters, and null passes. The check on Item runs
        // first, so if both are too long, only Item is reported.
        if (m.Item is { Length: >64 }) return new ContractViolation("InstallAugment","Item","max_length");
        if (m.Replace is { Length: >64 }) return new ContractViolation("InstallAugment","Replace","max_length");
        return null;
    }
}
