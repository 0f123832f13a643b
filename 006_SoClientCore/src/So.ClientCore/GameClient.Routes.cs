using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LiteNetLib;
using LiteNetLib.Utils;
using So.Contracts;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Skills;
using So.Sim.Social;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>The game client's brain. The window displays what this holds.</summary>
public sealed partial class GameClient : IDisposable, IFleetControl
{
    bool HandleRealms(object message)
    {
        if (message is not RealmList realms) return false;
        Realms = realms;
        RealmUpdates++;
        // Every realm's name, remembered the way OwnedBy remembers a planet's.
        foreach (var r in realms.Realms) NoteRealmName(r.Faction, "Realm of " + r.Name);
        if (_printRealms)
        {
            _printRealms = false;
            if (realms.Realms.Length == 0) Line(ClientText.T("No player-run realm stands yet."));
            foreach (var realm in realms.Realms)
                Line($"{RealmRow(realm)}{(realm.TripOpen ? "  " + ClientText.F("/realm go {0}", realm.Tag) : "")}");
            if (realms.HomeFree) Line(ClientText.T("Your way home is free: /realm home."));
        }
        return true;
    }

    /// <summary><c>/realms</c> (or <c>/realm list</c>), <c>/realm go &lt;tag&gt;</c>
    /// and <c>/realm home</c>.</summary>
    bool RealmCommand(string[] words)
    {
        if (words is null)
        {
            return false;
        }

        switch (words)
        {
            case ["realms"] or ["realm"] or ["realm", "list"]:
                _printRealms = true; QueryRealms(); return true;
            case ["realm", "go", var tag]:
                var realm = Realms?.Realms.FirstOrDefault(r =>
                    string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase));
                if (realm is null) { Line(ClientText.T("Ask for the realms first: /realms.")); return true; }
                foreach (var warn in RealmWarning) Line(ClientText.T(warn));
                TakeRealmTrip(realm.AllianceId);
                return true;
            case ["realm", "home"]:
                RealmTripHome();
                return true;
            default:
                return false;
        }
    }

    /// <summary><c>/crown …</c> for a pilot who holds a sovereign's seat. The
    /// <c>/civ</c> family declares between sovereigns; this one runs an empire.</summary>
    bool CrownCommand(string[] words)
    {
        string W(int i) => i < words.Length ? words[i] : "";

        switch (W(1).ToLowerInvariant())
        {
            case "pledge":
                AllianceAction(AllianceCommandCode.Pledge, "", "",
                    W(2) == "patrols" ? 1L : 0L, Guid.Empty,
                    W(2) != "off");
                return true;
            case "portfolio":
                // "/crown portfolio <name…> <duty>[,<duty>…]".
                if (words.Length < 4) break;
                long duty = 0;
                foreach (var d in words[^1].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    duty |= d.ToLowerInvariant() switch
                    {
                        "treasury" => 1,
                        "war" => 2,
                        "trade" => 4,
                        "law" => 8,
                        "foreign" => 16,
                        "all" => 31,
                        _ => 0,
                    };
                AllianceAction(AllianceCommandCode.Portfolio, string.Join(' ', words[2..^1]), "",
                    duty, Guid.Empty, false);
                return true;
            case "governor":
                // "/crown governor <name…> <system> [off]".
                if (words.Length < 4) break;
                bool clearing = words[^1] == "off";
                string system = clearing ? words[^2] : words[^1];
                string named = string.Join(' ', words[2..(clearing ? ^2 : ^1)]);
                uint there = uint.TryParse(system, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var raw) ? raw
                    : Galaxy.Systems.FirstOrDefault(s =>
                        string.Equals(s.Name, system, StringComparison.OrdinalIgnoreCase))?.Id
                      ?? uint.MaxValue;
                AllianceAction(AllianceCommandCode.Governor, named, "", there, Guid.Empty,
                    !clearing);
                return true;
            case "levy":
                if (!double.TryParse(W(2), NumberStyles.Float, CultureInfo.InvariantCulture,
                        out double kilo)) break;
                AllianceAction(AllianceCommandCode.Levy, "", "",
                    (long)Math.Round(kilo * 1000), Guid.Empty, false);
                return true;
            case "dock":
                DockRuleCode rule = W(2).ToLowerInvariant() switch
                {
                    "members" => DockRuleCode.Members,
                    "traders" => DockRuleCode.MembersAndTraders,
                    "citizens" => DockRuleCode.Citizens,
                    _ => DockRuleCode.Public,
                };
                AllianceAction(AllianceCommandCode.CrownDock, "", "", (int)rule, Guid.Empty, false);
                return true;
            case "crown":
                AllianceAction(AllianceCommandCode.CrownStatus, "", "", 0, Guid.Empty, false);
                return true;
            case "pact" when W(2) == "offer" && words.Length >= 5:
                long feePermil = 0;
                if (words.Length > 5 && double.TryParse(
                        words[5].TrimEnd('%'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double fee))
                    feePermil = (long)Math.Round(fee * 10);
                AllianceAction(AllianceCommandCode.PactOffer, words[4], words[3], feePermil, Guid.Empty,
                    W(6) == "we");
                return true;
            case "pact" when W(2) == "accept" && words.Length >= 4:
                AllianceAction(AllianceCommandCode.PactAccept, "", words[3], 0, Guid.Empty, false);
                return true;
            case "pact" when W(2) == "end" && words.Length >= 4:
                AllianceAction(AllianceCommandCode.PactEnd, "", words[3], 0, Guid.Empty, false);
                return true;
            case "civ":
                return CivCommand(words);
        }
        return false;
    }

    /// <summary><c>/civ …</c> — between sovereigns.</summary>
    bool CivCommand(string[] words)
    {
        string W(int i) => i < words.Length ? words[i] : "";
        // The target's name runs from the fourth word on; a pact names its kind last.
        string T(int skip, int also) => string.Join(' ', words[skip..^also]);

        switch (W(2).ToLowerInvariant())
        {
            case "":
                AllianceAction(AllianceCommandCode.CivStatus, "", "", 0, Guid.Empty, false);
                return true;
            case "pact" when words.Length >= 5
                && words[^1].ToLowerInvariant() is "na" or "peace" or "nonaggression" or "non-aggression":
                AllianceAction(AllianceCommandCode.CivPact, T(3, 1), "", 1, Guid.Empty, false);
                return true;
            case "pact" when words.Length >= 5
                && words[^1].ToLowerInvariant() is "defence" or "defense" or "defensive":
                AllianceAction(AllianceCommandCode.CivPact, T(3, 1), "", 2, Guid.Empty, false);
                return true;
            case "pact" when words.Length >= 5:
                AllianceAction(AllianceCommandCode.CivPact, T(3, 1), "", 0, Guid.Empty, false);
                return true;
            case "end" when words.Length >= 4:
                AllianceAction(AllianceCommandCode.CivPactEnd, T(3, 0), "", 0, Guid.Empty, false);
                return true;
            case "war" when words.Length >= 4:
                AllianceAction(AllianceCommandCode.CivWar, T(3, 0), "", 0, Guid.Empty, false);
                return true;
            case "peace" when words.Length >= 4:
                AllianceAction(AllianceCommandCode.CivPeace, T(3, 0), "", 0, Guid.Empty, false);
                return true;
        }
        return false;
    }

    public Func<CancellationToken, Task<string>>? RenewToken { get; set; }

    /// <summary>The deadline the shard told us at login and at every renewal.</summary>
    public SessionDeadline? Deadline { get; private set; }
    public int RenewalsSent { get; private set; }
    public int RenewalsAccepted { get; private set; }

    void OnDeadline(SessionDeadline d)
    {
        Deadline = d;
        var now = RenewalClock.GetUtcNow();
        _expiresAt = now + TimeSpan.FromMilliseconds(d.ExpiresInMs);
        var left = _expiresAt - now;

        if (d.Outcome == SessionRenewOutcome.Renewed) RenewalsAccepted++;
        // Refreshed or still current: renew ahead of the deadline. Otherwise
        // retry soon, but never later than halfway to the deadline.
        TimeSpan after = d.Outcome is
                SessionRenewOutcome.Renewed or SessionRenewOutcome.Current
            ? left - Min(RenewLead, left / 2.0)
            : Min(RenewRetry, left / 2.0);

        _renewAt = now + (after > TimeSpan.Zero ? after : TimeSpan.Zero);
    }

    static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    void PumpRenewal()
    {
        if (_renewing is { IsCompleted: true } done)
        {
            _renewing = null;
            if (done.IsCompletedSuccessfully)
            {
                if (done.Result is { Length: > 0 } fresh)
                {
                    RenewalsSent++;
                    Send(new SessionRenew { AccessToken = fresh });
                }
                else
                {
                    Send(new SessionRenew { RefreshRefused = true });
                }
            }
            else
            {
                // Faulted: try again after a moment, so one outage is not a storm.
                _renewAt = RenewalClock.GetUtcNow() + RenewRetry;
            }
        }

        // Sent and awaiting a reply: do not start a second one.
        if (_renewing is null
            && RenewToken is { } renew
            && _renewAt is { } at
            && RenewalClock.GetUtcNow() >= at
            && _peer is not null)
        {
            _renewAt = null;
            _renewing = Task.Run(() => renew(CancellationToken.None));
        }
    }

    // --- Player reports ------------------------------------------------------

    /// <summary>The server's word on the last report: whether it was taken,
    /// declined, or refused. Null until a report has been answered.</summary>
    public CommandReceipt? ReportReceipt { get; private set; }

    /// <summary>How many reports the server has answered. A test waits on this
    /// rather than sleeping.</summary>
    public int ReportReceipts { get; private set; }

    /// <summary>Send a player report. Either <c>line</c> (chat index, sender is
    /// verified server-side) or <c>target</c> (a pilot's or alliance's display
    /// name) must carry it — a line report names its sender, so the name rides
    /// along to keep the receipt readable. Everything else is sanitised here and
    /// again there; the client is not the trust boundary.</summary>
    public Guid Report(ReportKindCode kind, string target, long lineId,
        ReportCategoryCode category, string note = "")
    {
        // Keep the server's cap (300) — clip here rather than let the decoder
        // refuse the whole report.
        var clean = ChatText.Sanitize(note);
        if (clean.Length > 300) clean = clean[..300];
        var id = Command(c => new PlayerReport
        {
            CommandId = c, Kind = kind,
            Target = ChatText.Sanitize(target), LineId = lineId,
            Category = category, Note = clean,
        });
        _reportCommands.Add(id);
        return id;
    }

    /// <summary>The pilot's name for a ship, for reports. Null for a ship the
    /// server has not named to this client.</summary>
    public string? PilotNameOf(uint shipId)
        => _names.GetValueOrDefault(shipId);

    bool TakeReportReceipt(CommandReceipt receipt)
    {
        if (!_reportCommands.Remove(receipt.CommandId)) return false;
        ReportReceipt = receipt;
        ReportReceipts++;
        return true;
    }

    /// <summary>Whether this pilot knows a hidden lane between the two systems,
    /// in either direction.</summary>
    public bool KnowsHiddenLane(uint a, uint b)
    {
        foreach (var (from, to) in HiddenLanes)
            if ((from == a && to == b) || (from == b && to == a)) return true;
        return false;
    }

    /// <summary>Whether a ship may jump between two systems at all: a lane the
    /// cartography names, or a hidden lane this pilot knows.</summary>
    public bool LaneTo(uint from, uint to)
        => Galaxy.JumpLinked(from, to) || KnowsHiddenLane(from, to);

    /// <summary>Bumps each time the server answers a route point's charts: the
    /// window rebuilds its list from each new version rather than on a timer.</summary>
    public int KnownGatesVersion { get; private set; }

    public RouteMode RouteMode { get; set; } = RouteMode.Fastest;
    public IReadOnlyList<uint> Waypoints => _waypoints;
    public PlannedRoute? Plan { get; private set; }

    public IReadOnlyList<uint> RouteVia => _routeVia;
    public IReadOnlySet<uint> FuelStops => _fuelStops;

    /// <summary>The gate for the next step of the plotted route, if that step
    /// goes through a charted gate.</summary>
    public KnownGateInfo? NextGate =>
        _route.Count > 0 && _routeVia.Count > 0 && _routeVia[0] != 0
            ? KnownGateList.FirstOrDefault(g => g.GateId == _routeVia[0])
            : null;

    /// <summary>Whether a route is under way and this system is one of its
    /// fuel stops.</summary>
    public bool AtFuelStop => _route.Count > 0 && _fuelStops.Contains(SystemId);

    /// <summary>Whether the plotter may route through the charted gates: it takes
    /// a rank in gate navigation.</summary>
    public bool RoutesUseGates => Skills.LiveRank(GateNavigationId) >= 1;

    public void AddWaypoint(uint system)
    {
        if (system == SystemId || _waypoints.Contains(system) || _waypoints.Count >= 8) return;
        _waypoints.Add(system);
    }

    public void ClearWaypoints() => _waypoints.Clear();

    /// <summary>The pilot's charted gates, as the shared router reads them; none
    /// without <see cref="RoutesUseGates"/>.</summary>
    public IReadOnlyList<RouteGate> RouteGates()
    {
        if (!RoutesUseGates) return [];
        return [.. KnownGateList.Select(g =>
            new RouteGate(g.GateId, g.SystemId, g.LinkSystemId, g.Toll, g.Npc))];
    }

    public bool Plottable(uint system)
        => _known.Contains(system)
           || (RoutesUseGates && KnownGateList.Any(g => g.LinkSystemId == system));

    /// <summary>Whether a plan may count on fuel in a system: a protected core,
    /// or a system that sells it. A frontier that has not been generated is not
    /// one — a plan cannot speak for what is not there yet.</summary>
    public static bool FuelPort(Galaxy galaxy, uint id)
    {
        if (galaxy.IsProtectedCore(id)) return true;
        if (galaxy.IsFrontier(id) && !galaxy.FrontierIsGenerated(id)) return false;
        var system = galaxy.Find(id);
        return system is not null
               && JumpFuel.SellsFuelIn(system, _ => false);
    }

    /// <summary>Whether <paramref name="id"/> is dangerous as this pilot reads
    /// it: its danger level, a front or blockade, or the galaxy's edge.</summary>
    public bool Unsafe(uint id) => Unsafe(id, DangerStanding());

    bool Unsafe(uint id, PilotStanding? standing)
        => DangerOf(id, standing).Level >= Danger.Dangerous
           || StrategicSystem(id) is { Front: true } or { Blockaded: true }
           || EdgeSystems.Contains(id);

    public RouteRequest RouteRequestTo(uint destination)
    {
        int full = Fuel?.PerJump is > 0 and var per
            ? JumpFuel.Jumps(Fuel.Capacity, per)
            : int.MaxValue;
        var standing = DangerStanding();
        return new RouteRequest
        {
            From = SystemId, To = destination,
            Waypoints = [.. _waypoints],
            Mode = RouteMode,
            Passable = Plottable,
            Gates = RouteGates(),
            Unsafe = id => Unsafe(id, standing),
            Lanes = HiddenLanes,
            TankJumps = Fuel is null ? int.MaxValue : FuelJumps,
            FullTankJumps = full,
            Port = id => FuelPort(Galaxy, id),
        };
    }

    /// <summary>Plot a route to <paramref name="destination"/> with the shared
    /// planner. Returns whether a route was found.</summary>
    public bool PlotRoute(uint destination)
    {
        ClearRouteSteps();
        if (destination == SystemId || !Plottable(destination)) return false;

        // The shared router, over the client's own picture.
        var plan = RoutePlanner.Plan(Galaxy, RouteRequestTo(destination));
        if (plan is null) return false;

        Plan = plan;
        foreach (var step in plan.Steps)
        {
            _route.Add(step.System);
            _routeVia.Add(step.Gate);
        }
        foreach (var stop in plan.FuelStops) _fuelStops.Add(stop);
        return true;
    }

    void ClearRouteSteps()
    {
        _route.Clear();
        _routeVia.Clear();
        _fuelStops.Clear();
        Plan = null;
    }

    /// <summary>Drop the sector just arrived in.</summary>
    void PopRouteStep()
    {
        if (_route.Count == 0) return;
        _route.RemoveAt(0);
        if (_routeVia.Count > 0) _routeVia.RemoveAt(0);
        if (_route.Count == 0)
        {
            _fuelStops.Clear();
            Plan = null;
        }
    }

    void OneStep(uint destination)
    {
        ClearRouteSteps();
        _route.Add(destination);
        _routeVia.Add(0);
    }

    /// <summary>Whether to fly on after arriving: steps remain and this is not
    /// a fuel stop.</summary>
    bool ContinueAfter(uint arrived)
    {
        _waypoints.Remove(arrived);
        return _route.Count > 0 && !_fuelStops.Contains(arrived);
    }

    /// <summary>Advance when a jump arrives: the step just finished is the sector
    /// just entered, so its gate is the open jump's.</summary>
    void RouteSector(uint system)
    {
        if (_route.Count == 0 || _route[0] != system || _routeVia.Count == 0 || _routeVia[0] == 0) return;
        PopRouteStep();
        if (ContinueAfter(system)) StartRoute();
    }

    bool HandleRoutes(object message)
    {
        if (message is KnownGates known)
        {
            KnownGateList = known.Gates;
            var outs = new List<(uint System, uint Link)>();
            for (int i = 0; i + 1 < known.RouteOuts.Length; i += 2)
                outs.Add((known.RouteOuts[i], known.RouteOuts[i + 1]));
            RouteOuts = outs;
            var lanes = new List<(uint, uint)>();
            for (int i = 0; i + 1 < known.HiddenLanes.Length; i += 2)
                lanes.Add((known.HiddenLanes[i], known.HiddenLanes[i + 1]));
            HiddenLanes = lanes;
            KnownGatesVersion++;
            return true;
        }
        return false;
    }

    public ScienceView? Science { get; private set; }

    /// <summary>How many science reports have arrived: a test's patience, as
    /// <see cref="ReportReceipts"/> is for its own letter.</summary>
    public int ScienceUpdates { get; private set; }

    /// <summary>What the server says is underway aboard: a sample in progress
    /// (<see cref="SampleStatus.Outcome"/> 0). Null when none is.</summary>
    public SampleStatus? ActiveSample { get; private set; }

    /// <summary>The last word on a sample that is no longer underway.</summary>
    public SampleStatus? LastSample { get; private set; }

    /// <summary>Take a sample of an object. Patience is the server's clock; the
    /// client only puts the ask in words.</summary>
    public Guid TakeSample(SampleSourceCode source, uint objectId)
        => Command(id => new TakeSample { CommandId = id, Source = source, ObjectId = objectId });

    /// <summary>Let go of whatever sample is being taken.</summary>
    public Guid CancelSample()
        => Command(id => new TakeSample { CommandId = id, Cancel = true });

    /// <summary><c>v</c>/<c>x</c> with the selected row: let go of what is
    /// happening to it, or take it from where it is.</summary>
    public Guid ToggleSample(SampleSourceCode source, uint objectId)
    {
        var active = ActiveSample;
        return active is not null && active.Source == source && active.ObjectId == objectId
            ? CancelSample()
            : TakeSample(source, objectId);
    }

    public Guid ScienceQuery()
        => Command(id => new ScienceCommand { CommandId = id, Kind = ScienceCommandCode.Query });

    public Guid Analyse(string item, int count, bool aboard = false)
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.Analyse, Item = item, Count = count, Aboard = aboard });

    public Guid CollectBench(string slot, bool toHold)
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.Collect, Slot = slot, ToHold = toHold });

    public Guid BuildScienceStation()
        => Command(id => new ScienceCommand { CommandId = id, Kind = ScienceCommandCode.BuildStation });

    public Guid SetStationBuy(string kind, int price)
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.SetBuy, Item = kind, Count = price });

    public Guid SellSamplesToStation(string item, int count)
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.SellSamples, Item = item, Count = count });

    public Guid TakeStationStock(string item = "")
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.TakeStock, Item = item });

    public Guid SetCloneFee(int perLevel)
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.SetCloneFee, Count = perLevel });

    public Guid InstallBiohack(string graftItem)
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.InstallBiohack, Item = graftItem });

    public Guid RemoveBiohack(string biohack)
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.RemoveBiohack, Item = biohack });

    public Guid Purge()
        => Command(id => new ScienceCommand { CommandId = id, Kind = ScienceCommandCode.Purge });

    public Guid ReleaseBlight(string canister, uint body)
        => Command(id => new ScienceCommand
        { CommandId = id, Kind = ScienceCommandCode.ReleaseBlight, Item = canister, Body = body });

    public Guid CancelRelease()
        => Command(id => new ScienceCommand { CommandId = id, Kind = ScienceCommandCode.CancelRelease });

    /// <summary>The server's latest word on a released blight. Null until this
    /// pilot has released one. Kept out of <see cref="Science"/>, which is the
    /// view of one system at a time.</summary>
    public BlightStatus? LastBlight { get; private set; }

    /// <summary>How many blight statuses have arrived — the same kind of gate
    /// <see cref="ScienceUpdates"/> is for the book.</summary>
    public int BlightUpdates { get; private set; }

    bool HandleScience(object decoded)
    {
        switch (decoded)
        {
            case ScienceView view:
                Science = view; ScienceUpdates++;
                return true;
            case BlightStatus blight:
                LastBlight = blight; BlightUpdates++;
                return true;
            case SampleStatus sample:
                if (sample.Outcome == SampleOutcomeCode.Active) ActiveSample = sample;
                else
                {
                    // The sample's own end clears it; so does any Published or Capped word.
                    if (ActiveSample?.CommandId == sample.CommandId
                        || sample.Outcome is SampleOutcomeCode.Published
                            or SampleOutcomeCode.Capped) ActiveSample = null;
                    LastSample = sample;
                }
                return true;
        }
        return false;
    }

    // --- Ship scanning -------------------------------------------------

    public IReadOnlyDictionary<uint, ShipScanReport> ShipScans => _shipScans;
    public SectorPicture? Picture { get; private set; }

    public int ShipScanningRank => Skills.LiveRank("survey.ship_scanning");

    public Guid ScanShip(uint shipId)
        => Scan(ScanKindCode.Ship, shipId);

    // --- Locks ----------------------------------------------------------

    public IReadOnlyDictionary<uint, long> Locks => _locks;

    public int LocksAllowed => Math.Max(0, (int)Math.Round(Skills.Stat("locks")) - 1)
        + TechLines.MachineLocks(Skills, ActiveTech);

    public void ToggleLock(uint ship)
    {
        var set = _locks.Keys.ToList();
        if (!set.Remove(ship)) set.Add(ship);
        Send(new LockTargets
        {
            CommandId = Guid.NewGuid(),
            Ships = [.. set.TakeLast(Math.Min(3, LocksAllowed))],  // the newest, up to the allowance (three at most)
        });
    }

    public bool CanIntrude => Skills.LiveRank("survey.intrusion") >= 1
                              && OwnFit.Modules.Any(m => m.Module.IntrusionRange > 0);

    public IntrusionResult? LastIntrusion { get; private set; }
    public IntrusionNotice? LastIntruded { get; private set; }
    public DateTime LastIntrusionAt { get; private set; }

    public void Intrude(uint ship)
        => Send(new IntrudeCommand { CommandId = Guid.NewGuid(), ShipId = ship,
            System = HackPick, Chip = HackChip });

    public void Hack(HackKindCode kind, uint body = 0, uint site = 0,
        string module = "", string power = "")
        => Send(new IntrudeCommand { CommandId = Guid.NewGuid(), Kind = kind,
            Body = body, Site = site, Module = module, Power = power, System = HackPick,
            Chip = HackChip });

    public int HackChip { get; set; }

    /// <summary>The last hack manifest the server sent.</summary>
    public HackManifest? LastManifest { get; private set; }
}
