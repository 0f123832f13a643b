using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using So.Catalog;
using So.Contracts;
using So.Sim;
using So.Sim.Augments;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Licences;
using So.Sim.Net;
using So.Sim.Skills;
using So.Sim.World;
using Survey = So.Sim.Survey;
using BodyKind = So.Sim.World.BodyKind;

namespace So.ClientCore;

/// <summary>
/// Networking and local state for one player's ship in one system (§20.1).
/// </summary>
public sealed partial class GameClient : IDisposable, IFleetControl
{
    /// <summary>The predicted share of an intrusion that backfires on its own target, before the hack
    /// is fired (SPEC-02 §17.5): the suite band against the target's security under today's skills and
    /// chips. The answer is cached until the target, your fit or the chip changes.</summary>
    public double? HackFailChance(uint target)
    {
        if (!CanIntrude || !HasFit(target))
        {
            return null;
        }
        var shipAim = FitOf(target);
        // One entry is cached. Both fits are compared by reference, so a newly built fit clears
        // the cache even if its contents are equal. The chip is compared by value.
        if (_hackChance is (var cached, var aim, var mine, var chip, var chance)
            && cached == target && ReferenceEquals(aim, shipAim)
            && ReferenceEquals(mine, OwnFit) && chip == HackChip)
        {
            return chance;
        }
        var strength = Survey.Hacking.Strength(Survey.Hacking.Suite(OwnFit).Item1, Skills.Stat("hacking_strength"),
            0, Survey.Hacking.ChipPoints(HackChip));
        var verdict = Survey.Hacking.Verdict(Survey.Hacking.ShipSecurity(shipAim.Hull.Tier,
            Survey.Hacking.NodeOf(shipAim), false), strength);
        var fail = Survey.Hacking.FailChance(verdict);
        _hackChance = (target, shipAim, OwnFit, HackChip, fail);
        return fail;
    }

    /// <summary>What-you-hit verdict (SPEC-02 §24.4): always the pools, then the weakest layer and
    /// which of your weapons suit it, and from rank 2 the target's weapons and their reach. Pure math
    /// over what the client already holds.</summary>
    public static IReadOnlyList<string> TargetAnalysis(Fit target, CombatView view, Fit own, int rank)
    {
        // Below rank 1 nothing is shown, not even the pools.
        if (rank < 1)
        {
            return [];
        }
        var hp = target.Defenses;
        // View pools are read as parts of 255. A shield of 128 against a maximum of 1,000 reads as
        // 128/255 × 1000 ≈ 502.
        var lines = new List<string>
        {
            ClientText.F("Shield {0:N0}/{1:N0} · armour {2:N0}/{3:N0} · hull {4:N0}/{5:N0}",
                view.Shield / 255.0 * hp.ShieldMax, hp.ShieldMax,
                view.Armour / 255.0 * hp.ArmourMax, hp.ArmourMax,
                view.Hull / 255.0 * hp.HullMax, hp.HullMax),
        };
        // Layers with no maximum, or already at zero, are left out so an empty layer is never
        // called weakest. The weakest layer is the lowest fraction, not the fewest points. On a
        // tie MinBy keeps the first, so the order is shield, armour, hull.
        var levels = new[] { ("shield", view.Shield / 255.0, hp.ShieldMax), ("armour", view.Armour / 255.0, hp.ArmourMax),
                             ("hull", view.Hull / 255.0, hp.HullMax) }
            .Where(l => l.Item3 > 0 && l.Item2 > 0).ToArray();
        if (levels.Length != 0)
        {
            var weakest = levels.MinBy(l => l.Item2).Item1;
            // A weapon suits a layer when its multiplier against it is at least 1, best first.
            // Distinct keeps the first place of each name, so several copies of one module list
            // once.
            var suits = Weapons(own).Where(w => w.Vs(weakest) >= 1).OrderByDescending(w => w.Vs(weakest))
                .Select(w => w.Name).Distinct().ToArray();
            lines.Add(suits.Length != 0
                ? ClientText.F("Weakest: {0} · suits {1}", ClientText.T(weakest), string.Join(", ", suits.Select(ItemName)))
                : ClientText.F("Weakest: {0} · none of your weapons suit it", ClientText.T(weakest)));
        }
        if (rank >= 2)
        {
            // Weapons are grouped by module, with the longest range of each group shown.
            var arms = Weapons(target).GroupBy(w => w.Name)
                .Select(g => ClientText.F("{0} {1:N0} m", ItemName(g.Key), g.Max(w => w.Range))).ToArray();
            lines.Add(arms.Length == 0 ? ClientText.T("Weapons: none fitted") : ClientText.F("Weapons: {0}", string.Join(", ", arms)));
        }
        return lines;
    }

    /// <summary>The longest weapon edge your ship reaches — where to stand so nothing shoots first
    /// (SPEC-02 §24.4's opposite decision). Null with nothing fitted.</summary>
    public static double? WeaponReach(Fit fit)
    {
        // DefaultIfEmpty keeps Max from throwing on an empty fit, and a reach of zero reports as
        // null.
        var reach = Weapons(fit).Select(w => w.Range).DefaultIfEmpty(0).Max();
        return reach > 0 ? reach : null;
    }

    /// <summary>
    /// Only lasers and drivers count as weapons here. A weapon's name is its module id.
    /// </summary>
    static IEnumerable<Weapon> Weapons(Fit fit) =>
        fit.Lasers.Select(m => new Weapon(m.Module.Id, m.Module.Beam.Range, m.Module.Beam.VsShield, m.Module.Beam.VsArmour, m.Module.Beam.VsHull))
        .Concat(fit.Drivers.Select(m => new Weapon(m.Module.Id, m.Module.Driver.Range, m.Module.Driver.VsShield, m.Module.Driver.VsArmour, m.Module.Driver.VsHull)));

    /// <summary>A scanned ship's picture in plain lines, rank by rank (SPEC-02 §19.4) — null until it
    /// has been scanned. The same reading the scan dialog gives, so the Overview and the dialog can
    /// never disagree about a ship.</summary>
    public IReadOnlyList<string>? ShipScanLinesOf(uint ship)
    {
        return _shipScans.TryGetValue(ship, out var report)
            ? [.. ScanLines(report), ClientText.F("Scanned {0}", Ago(ShipScanAge(ship) ?? TimeSpan.Zero))] : null;
    }

    /// <summary>A scan report read out rank by rank: identity, then fitted kinds, hold, modules and
    /// wanted status as the rank allows and the scanners in reach permit.</summary>
    public static IReadOnlyList<string> ScanLines(ShipScanReport r)
    {
        var lines = new List<string>
        {
            r.Faction.Length > 0
                ? ClientText.F("{0} · {1} · T{2}", ClientText.Name(r.Faction), Humanize(r.HullClass), r.Tier)
                : ClientText.F("{0} · T{1}", Humanize(r.HullClass), r.Tier),
        };
        // A missing scanner in reach takes priority over the rank for that line.
        if (r.NoOutfitScanner)
        {
            lines.Add(ClientText.T("Modules unread: no Outfit Scanner in reach"));
        }
        else if (r.Rank >= 2)
        {
            lines.Add(r.ModuleKinds.Length == 0
                ? ClientText.T("Fitted: no weapons, tools or bays")
                : ClientText.F("Fitted: {0}", string.Join(", ", r.ModuleKinds.Select(ClientText.T))));
        }
        if (r.NoCargoScanner)
        {
            lines.Add(ClientText.T("Hold unread: no Cargo Scanner in reach"));
        }
        else if (r.Rank >= 3)
        {
            // HoldShare is a fraction: 0.374 prints as "37%".
            lines.Add(r.CargoHidden
                ? r.GeneralGoods
                    ? ClientText.F("Hold {0:0}% · general goods", r.HoldShare * 100)
                    : ClientText.F("Hold {0:0}% · contents hidden", r.HoldShare * 100)
                : r.Cargo.Length == 0
                    ? ClientText.F("Hold {0:0}% · empty", r.HoldShare * 100)
                    : ClientText.F("Hold {0:0}% · {1}", r.HoldShare * 100, string.Join(", ", r.Cargo.Select(ItemName))));
        }
        if (r.Rank >= 4 && r.Modules.Length != 0)
        {
            lines.Add(string.Join(", ", r.Modules.Select(ItemName)));
        }
        if (r.Rank >= 5)
        {
            lines.Add(r.Wanted
                ? r.Bounty > 0 ? ClientText.F("WANTED · bounty {0:N0} cr", r.Bounty) : ClientText.T("WANTED")
                : ClientText.T("Not wanted here"));
        }
        return lines;
    }

    public bool Cloaked => (OwnFlags & ShipFlags.Cloaked) != 0;

    public CloakStatus? LastCloak { get; private set; }
    public DateTime LastCloakAt { get; private set; }

    public void SetCloak(bool on) => Send(new CloakCommand { CommandId = Guid.NewGuid(), On = on });

    /// <summary>The cloak in plain words (SPEC-02 §18.7), for a few seconds after the server's answer.
    /// The reason the server sent decides the line; a reason this build does not know reads as a
    /// plain "dropped".</summary>
    public string? CloakLine()
    {
        // The line stands for 6 seconds after the server's answer. After that, or with no answer
        // yet, there is none.
        if (LastCloak is not { } c || DateTime.UtcNow - LastCloakAt > TimeSpan.FromSeconds(6))
        {
            return null;
        }
        // An outcome this build does not list gives no line at all.
        return c.Outcome switch
        {
            CloakOutcomeCode.Off => c.Reveal switch
            {
                CloakRevealCode.Fired => ClientText.T("Cloak dropped: you fired"),
                CloakRevealCode.Damaged => ClientText.T("Cloak dropped: you were hit"),
                CloakRevealCode.Mining => ClientText.T("Cloak dropped: the mining laser cut"),
                CloakRevealCode.Boarding => ClientText.T("Cloak dropped: boarding"),
                CloakRevealCode.Jumped => ClientText.T("Cloak dropped: the jump"),
                CloakRevealCode.IonStorm => ClientText.T("Cloak broken by the ion storm"),
                CloakRevealCode.Disrupted => ClientText.T("Cloak knocked out by an intrusion"),
                _ => ClientText.T("Cloak dropped"),
            },
            CloakOutcomeCode.NoSkill => ClientText.T("Cloak Operation is needed for this generator"),
            CloakOutcomeCode.TooBig => ClientText.T("This generator cannot cover the hull"),
            CloakOutcomeCode.NoPower => ClientText.T("Not enough grid for the cloak"),
            CloakOutcomeCode.Recloaking => ClientText.T("The cloak is recharging"),
            CloakOutcomeCode.Unable => ClientText.T("The cloak cannot start now"),
            CloakOutcomeCode.NoCloak => ClientText.T("No cloak generator fitted"),
            _ => null,
        };
    }

    /// <summary>Sensor traffic: ship scans, the sector picture, locks, intrusions either way, wreck
    /// manifests and the cloak's answers.</summary>
    bool HandleSensors(object message)
    {
        switch (message)
        {
            case ShipScanReport scan:
                // Past 64 reports, every scan is dropped at once rather than only the oldest. Both
                // maps are cleared together so each report keeps its time stamp.
                if (_shipScans.Count > 64)
                {
                    _shipScans.Clear();
                    _shipScanAt.Clear();
                }
                _shipScans[scan.ShipId] = scan;
                _shipScanAt[scan.ShipId] = DateTime.UtcNow;
                return true;
            case SectorPicture picture: Picture = picture; return true;
            case LockStatus locks:
                // Every lock status replaces the whole lock table. If the two arrays differ in
                // length, only pairs up to the shorter one are kept.
                _locks.Clear();
                for (var i = 0; i < locks.Ships.Length && i < locks.ReadyTicks.Length; i++)
                {
                    _locks[locks.Ships[i]] = locks.ReadyTicks[i];
                }
                return true;
            case IntrusionResult result:
                // A new result of your own clears the incoming notice so the line shows it. A
                // notice does not clear the result; it only takes priority while it stands.
                LastIntrusion = result;
                LastIntruded = null;
                LastIntrusionAt = DateTime.UtcNow;
                if (result.Report is { } read)
                {
                    // An intrusion that read the target refreshes its scan report and time stamp
                    // in the same way a scan does.
                    _shipScans[read.ShipId] = read;
                    _shipScanAt[read.ShipId] = DateTime.UtcNow;
                }
                return true;
            case IntrusionNotice notice: LastIntruded = notice; LastIntrusionAt = DateTime.UtcNow; return true;
            case HackManifest manifest: LastManifest = manifest; return true;
            case CloakStatus cloak:
                LastCloak = cloak;
                LastCloakAt = DateTime.UtcNow;
                return true;
            default:
                return false;
        }
    }

    public string? IntrusionLine()
    {
        if (DateTime.UtcNow - LastIntrusionAt > TimeSpan.FromSeconds(8))
        {
            return null;
        }
        // A hack on you outranks the result of your own hack for the shared 8-second window, which
        // either message restarts.
        if (LastIntruded is { } notice)
        {
            return notice.Failed
                ? ClientText.F("{0} tried to hack your ship and failed",
                    notice.Name.Length > 0 ? notice.Name : ClientText.T("Someone"))
                : notice.Identified
                    ? ClientText.F("Intrusion by {0}: your {1} offline for a few seconds", notice.Name,
                        SystemWord(notice.System))
                    : ClientText.F("Intrusion: your {0} offline for a few seconds", SystemWord(notice.System));
        }
        // For these three outcomes the server's first line is used instead of the fixed text
        // below.
        if (LastIntrusion is { Lines.Length: > 0 } result
            && result.Outcome is IntrusionOutcomeCode.WentOffline or IntrusionOutcomeCode.Failed or IntrusionOutcomeCode.NotSeen)
        {
            return result.Lines[0];
        }
        return LastIntrusion?.Outcome switch
        {
            IntrusionOutcomeCode.WentOffline => ClientText.F("Intrusion in: their {0} offline", SystemWord(LastIntrusion.System)),
            IntrusionOutcomeCode.Traced => ClientText.T("The hack failed and was traced back to you"),
            IntrusionOutcomeCode.BeyondGear => ClientText.T("Beyond your gear: their security is too strong"),
            IntrusionOutcomeCode.Failed => ClientText.T("The hack failed"),
            IntrusionOutcomeCode.NoChip => ClientText.T("No Exploit Chip of that tier aboard"),
            IntrusionOutcomeCode.NotSeen => ClientText.T("Nothing to hack there"),
            IntrusionOutcomeCode.NoSuite => ClientText.T("No Intrusion Suite fitted"),
            IntrusionOutcomeCode.Immune => ClientText.T("Intrusion in: target hardened, no disruption"),
            IntrusionOutcomeCode.OutOfRange => ClientText.T("Intrusion: out of reach"),
            IntrusionOutcomeCode.Cooling => ClientText.T("Intrusion Suite recovering"),
            IntrusionOutcomeCode.NoSkill => ClientText.T("Intrusion is needed to run the suite"),
            IntrusionOutcomeCode.NoShip or IntrusionOutcomeCode.BadSystem => ClientText.T("Intrusion: no target"),
            _ => null,
        };
    }

    /// <summary>
    /// Any system code not listed reads as "weapons".
    /// </summary>
    public static string SystemWord(HackSystemCode system) => system switch
    {
        HackSystemCode.Tackle => ClientText.T("tackle"), HackSystemCode.Missiles => ClientText.T("missiles"),
        HackSystemCode.Beams => ClientText.T("beams"), HackSystemCode.Guns => ClientText.T("guns"),
        HackSystemCode.Cloak => ClientText.T("cloak"), HackSystemCode.Comms => ClientText.T("comms"),
        _ => ClientText.T("weapons"),
    };

    /// <summary>The landing pads the known shelters and stations put into this system, rebuilt only
    /// when the known sites or the system change.</summary>
    public IReadOnlyList<DockPad> Pads
    {
        get
        {
            // The system id is added to the revision, so two different pairs can give the same
            // key: revision 1 in system 0 and revision 0 in system 7919 both give 7919. That is
            // why the system is also compared on its own. The int product can wrap on a very large
            // revision.
            var key = _hiddenRev * 7919 + (int)SystemId;
            if (key == _padsFor && _padsSystem == SystemId)
            {
                return _pads;
            }
            _padsFor = key;
            _padsSystem = SystemId;
            // The same list instance is cleared and refilled on every rebuild, so a list a caller
            // holds from an earlier read changes under it.
            _pads.Clear();
            if (Galaxy.Find(SystemId) is { } system)
            {
                foreach (var site in _hidden.Values)
                {
                    // Only shelters and outposts in this system, on a body the galaxy map has, get
                    // a pad. Other sites are skipped with no error.
                    if (site.Kind is HiddenKindCode.Shelter or HiddenKindCode.Outpost && site.SystemId == SystemId)
                    {
                        if (system.Bodies.FirstOrDefault(b => b.Id == site.BodyId) is { } body)
                        {
                            // The pad id is derived from the site id, so IsShelterBody and
                            // ShelterHere can tie a docked body back to its site.
                            _pads.Add(new DockPad(Survey.Shelters.BodyIdOf(site.SiteId), body.Id,
                                Survey.Shelters.PadOffset(body, new Vec2(site.X, site.Y)), 160,
                                site.Kind == HiddenKindCode.Outpost ? site.Name : Survey.Shelters.NameOf(body, site.YouHold)));
                        }
                    }
                }
            }
            return _pads;
        }
    }

    /// <summary>A pad as a dockable body, placed on its parent body. Null for an unknown pad.</summary>
    public Body? PadBody(uint id)
    {
        foreach (var pad in Pads)
        {
            if (pad.Id == id)
            {
                // Body is a struct, so a missing parent gives a default body, and the pad is
                // placed at its offset from that default position.
                var parent = _bodies.FirstOrDefault(b => b.Id == pad.Parent);
                return new Body(pad.Id, pad.Name, parent.Position + pad.Offset, pad.Radius, BodyKind.Station, 0, false, default(LandingClass));
            }
        }
        return null;
    }

    IReadOnlyList<Body> DockBodies()
    {
        var pads = Pads;
        if (pads.Count == 0)
        {
            // With no pads, the body list itself is returned with no copy.
            return _bodies;
        }
        // Pads come before the sector's bodies in the combined list.
        var list = new List<Body>(pads.Count + _bodies.Count);
        foreach (var pad in pads)
        {
            // The id comes from Pads, which PadBody reads again unchanged within this call, so the
            // lookup always finds it.
            list.Add(PadBody(pad.Id)!.Value);
        }
        list.AddRange(_bodies);
        return list;
    }

    /// <summary>The body a landed ship rides with: a pad's parent body, or the docked body itself.</summary>
    uint RidesWith(uint dockedBody) => So.Sim.Survey.Shelters.IsShelterBody(dockedBody)
        ? Pads.Where(p => p.Id == dockedBody).Select(p => p.Parent).FirstOrDefault() : dockedBody;

    /// <summary>The shelter you are docked at right now, or null (§7.1, §7.3).</summary>
    public ShelterView? ShelterHere => _pilot.Docked && Survey.Shelters.IsShelterBody(_pilot.DockedBody)
        && Shelter is { } s && Survey.Shelters.BodyIdOf(s.SiteId) == _pilot.DockedBody ? s : null;
    /// <summary>The moves between ship and vault (§7.3).</summary>
    public Guid ShelterMove(bool store, string item, double quantity, bool all = false) =>
        Command(id => new ShelterCommand { CommandId = id, Kind = store ? 0 : 1, Item = item, Quantity = quantity, All = all });
    public ShelterView? Shelter { get; private set; }
    /// <summary>Shelter events most recent last, bounded like the other client-side logs; the count
    /// below is what makes "this move just resolved" detectable.</summary>
    public IReadOnlyList<ShelterNotice> ShelterNotices => _shelterNotices;
    public int ShelterNoticeCount { get; private set; }

    bool HandleShelters(object message)
    {
        switch (message)
        {
            case ShelterView view: Shelter = view; return true;
            case ShelterNotice notice:
                _shelterNotices.Add(notice);
                // Only the last 16 notices are kept. The count keeps rising past that, so it, not
                // the list length, shows that a new notice came in.
                if (_shelterNotices.Count > 16)
                {
                    _shelterNotices.RemoveAt(0);
                }
                ShelterNoticeCount++;
                return true;
            default: return false;
        }
    }

    /// <summary>Your chosen skill per tree, as the last skill sheet sent it.</summary>
    public IReadOnlyDictionary<string, string> SelectedSkills => _selectedSkills;

    /// <summary>How many skill sheets have arrived.</summary>
    public int SkillSheets { get; private set; }

    /// <summary>The most recent experience gains, bounded by <see cref="MaxRecent"/>.</summary>
    public IReadOnlyList<XpGain> XpGains => _xpGains;

    public int XpGainsReceived { get; private set; }

    public Guid SelectSkill(string skill)
    {
        // An id is returned even when nothing is sent for lack of a welcome, so no receipt will
        // ever match it.
        var id = Guid.CreateVersion7();
        if (Welcome is not null)
        {
            Send(new So.Contracts.SelectSkill { CommandId = id, Skill = skill });
        }
        return id;
    }

    void OnSkillSheet(SkillSheet sheet)
    {
        // The skill set is rebuilt from nothing on each sheet: first ranks and experience, then
        // encountered skills, then the chosen picks.
        var skills = new SkillSet(Skills.Catalog) { LineAccess = PiracyAccess, TechAccess = TechPilot };
        foreach (var entry in sheet.Skills)
        {
            skills.Restore(entry.Skill, entry.Rank, entry.Xp);
        }
        foreach (var encountered in sheet.Encountered)
        {
            skills.Encounter(encountered);
        }
        // Selections are replaced whole. Only picks marked chosen are also written into the skill
        // set.
        _selectedSkills.Clear();
        foreach (var pick in sheet.Selected)
        {
            _selectedSkills[pick.Tree] = pick.Skill;
            if (pick.Chosen)
            {
                skills.RestoreChoice(pick.Tree, pick.Skill);
            }
        }
        Skills = skills;
        Training = new HullTraining();
        foreach (var entry in sheet.Skills)
        {
            Training.Restore(entry.Skill, entry.Rank, entry.Xp);
        }
        // Augments go on after the restore and before the fit below is refreshed, so the own fit's
        // skill effects include them.
        if (Augments is { } augments)
        {
            AugmentCatalog.Apply(skills, augments.Implants, augments.Development, null, 1);
        }
        SkillSheets++;
        var own = Welcome?.YourShipId ?? 0;
        // With no welcome the id is 0. The fit is refreshed only if the own ship's fit is already
        // known.
        if (_fits.TryGetValue(own, out var fit))
        {
            _fits[own] = fit.WithSkills(skills.Effects());
        }
    }

    /// <summary>The tech line of the hull you fly, or the home line with no fit yet.</summary>
    public string ActiveTech => OwnFit is { } fit ? TechLines.TechOf(fit.Hull) : "sol";

    void OnXpGain(XpGain gain)
    {
        _xpGains.Add(gain);
        // The list is trimmed to MaxRecent from the oldest end. XpGainsReceived counts every gain.
        if (_xpGains.Count > MaxRecent)
        {
            _xpGains.RemoveAt(0);
        }
        XpGainsReceived++;
    }

    /// <summary>Your current standings (SPEC-02 §14.2).</summary>
    public StandingView? Standing { get; private set; }
    /// <summary>Your record (§6.4). Null until first read.</summary>
    public RecordsView? Records { get; private set; }
    /// <summary>Your party (§6.5): null until first read.</summary>
    public PartyView? Party { get; private set; }
    public AllianceView? Alliance { get; private set; }
    public SocialView? Social { get; private set; }
    public ReturnHomeManifest? ReturnHome { get; private set; }

    /// <summary>The most recent law notice (SPEC-02 §15.2).</summary>
    public LawNotice? LastLawNotice { get; private set; }

    public int LawNotices { get; private set; }

    /// <summary>How many party updates have arrived — the window refreshes off this rather than
    /// polling everything.</summary>
    public int PartyUpdates { get; private set; }

    /// <summary>How many standing updates have arrived — with <see cref="PartyUpdates"/> and
    /// <see cref="SkillSheets"/>, the counters a dialog can tell live things by (SPEC-02 §34.1).</summary>
    public int StandingUpdates { get; private set; }

    public int AllianceUpdates { get; private set; }
}
