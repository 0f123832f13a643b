using So.Contracts;
using So.Link;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Logistics;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Survey;
using So.Sim.World;

namespace So.ClientCore;

public sealed partial class GameClient
{
    /// <summary>The richest of a cached star's layers that names anything right now: never history, never
    /// nothing.</summary>
    public static NameLayer BestLayer(IReadOnlyList<NameLayer> layers) => layers
        .Where(l => !l.Historic && l.Native is not null)
        .OrderByDescending(l => l.Native!.Runs.Any(r => r.Text.Length > 0)).FirstOrDefault();
    /// <summary>
    /// The hail action defaults to Listen, and the id comes back even when nothing could be sent.
    /// </summary>
    public Guid ReplyToHail(uint transmission, HailActionCode action = HailActionCode.Listen) => Command(id => new HailReply
    {
        CommandId = id, TransmissionId = transmission, Action = action
    });

    /// <summary>Ask to study a received line.</summary>
    public Guid StudyText(uint transmission) => Command(id => new StudyText { CommandId = id, TransmissionId = transmission });
    public LexiconView? Lexicons { get; private set; }
    public int LexiconViews { get; private set; }
    public LexiconResult? LastLexiconResult { get; private set; }
    public int LexiconResults { get; private set; }

    /// <summary>Ask for the library.</summary>
    public void QueryLexicons()
    {
        // Nothing is asked before Welcome.
        if (Welcome is null) return;
        Send(new LexiconQuery());
    }

    /// <summary>A library command as a command with an id: the same receipt idiom as every verb on this client.</summary>
    public Guid Lexicon(LexiconCommandCode code, Guid item = default, uint language = 0, string target = "", uint index = 0) =>
        Command(id => new LexiconCommand
        {
            CommandId = id, Code = code, Item = item, Language = language, Target = target, Index = index
        });

    /// <summary>Languages and comprehension: the sheets, the name layers, the transmission lines and what they
    /// came to. Dense replacements, so each sets; the outcome and the comprehension move a balance.</summary>
    private bool HandleLanguages(object message)
    {
        switch (message)
        {
            case LanguageSheet sheet:
                Languages = sheet.Languages;
                // A new sheet forgets which layers were already asked for, so they can be asked
                // for again.
                _layersAsked.Clear();
                RereadCrewNames();
                LanguageSheets++;
                return true;
            case PlaceNames pn:
                // Names are keyed by body, and when a body comes twice the first entry wins.
                PlaceNames = pn.Names.GroupBy(n => n.BodyId).ToDictionary(g => g.Key, g => g.First());
                NameLayersHere = pn.Layers;
                NoteWhy(pn.SystemId, pn.Why);
                NameLayerUpdates++;
                return true;
            case SystemNames sn:
                // Cheap notes, not an ask: the client holds whatever it is sent.
                foreach (var e in sn.Entries)
                {
                    _nameLayers[e.SystemId] = e.Layers;
                    NoteWhy(e.SystemId, e.Why);
                }
                NameLayerUpdates++;
                return true;
            case FamilyGraphView graph:
                FamilyGraph = graph;
                FamilyGraphViews++;
                return true;
            case AlienTransmission line:
                // The log keeps its cap: the new line joins the tail, and the oldest one goes.
                var lines = new List<AlienTransmission>(Transmissions.Where(OpenStudy).TakeLast(39));
                lines.Add(line);
                Transmissions = [.. lines];
                TransmissionsReceived++;
                return true;
            case TransmissionLog log:
                Transmissions = log.Lines;
                return true;
            case ComprehensionGain gain:
                LastComprehension = gain;
                ComprehensionGains++;
                Credits = gain.Balance;
                return true;
            case LexiconView library:
                Lexicons = library;
                LexiconViews++;
                return true;
            case LexiconResult result:
                LastLexiconResult = result;
                LexiconResults++;
                Credits = result.Balance;
                return true;
            case GrazerHerdState herd:
                // A herd for another system clears the one held, and the counter still moves.
                Herd = herd.SystemId == SystemId ? herd : null;
                HerdUpdates++;
                return true;
            case GrazerNotice notice:
                LastGrazerNotice = notice;
                GrazerNotices++;
                return true;
            case HazardNotice notice:
                LastHazardNotice = notice;
                HazardNotices++;
                if (notice.Code == HazardNoticeCode.GateCollapsed)
                {
                    // The collapsed gate is noted for its current cycle.
                    var gate = Galaxy.Find(notice.SystemId)?.Fields.FirstOrDefault(f => f.Kind == FieldKind.Gate);
                    // A collapse is keyed by system and schedule cycle. A repeat in the same cycle
                    // overwrites the entry, and a later cycle gets an entry of its own.
                    if (gate is not null) CollapsedGates[(notice.SystemId, gate.ScheduleCycle(Tick))] = 0;
                }
                TitanNotice(notice);
                return true;
            case SectorInfo:
                // A new sector: what was known of the last one goes.
                Herd = null;
                TitanSystem = 0;
                TitanGesture = default;
                PlaceNames = new Dictionary<uint, PlaceName>();
                NameLayersHere = Array.Empty<NameLayer>();
                // This returns false on purpose, so the other handlers also see SectorInfo after
                // this one has cleared its own state.
                return false;    // left for the other handlers
            default:
                return false;
        }
    }

    public IReadOnlyDictionary<uint, SignalReading> SignalReadings => _signalReadings;
    public SignalReading? LastSignalReading { get; private set; }
    public int SignalReadingCount { get; private set; }
    public long OrbitNow => OrbitTickAt(Tick);
    public Stranger? StrangerHere => Strangers.In(Galaxy, SystemId, OrbitNow);

    /// <summary>The signal in the system we are in; null when there is none.</summary>
    public SignalSite? SignalHere => Galaxy.Find(SystemId) is { } s ? Signals.Of(s) : null;

    /// <summary>The claim buoys last heard, or null when none are set.</summary>
    public ClaimBuoys? Buoys { get; private set; }

    /// <summary>The claim buoys in this system as chart marks: where each stands and who claims it.</summary>
    public IReadOnlyList<(Vec2 At, string Label, bool Empty)> BuoyMarks()
    {
        var b = Buoys;
        // The mark count is the shortest of the three arrays, so uneven arrays never index past an
        // end. An empty claimant marks an unclaimed buoy. Labels count from 1.
        return b is { SystemId: var bs } && bs == SystemId
            ? Enumerable.Range(0, Math.Min(b.X.Length, Math.Min(b.Y.Length, b.Claimant.Length)))
                .Select(i => (new Vec2(b.X[i], b.Y[i]),
                    b.Claimant[i].Length == 0 ? ClientText.F("Claim buoy {0}", i + 1) : ClientText.F("Buoy {0}: {1}", i + 1, b.Claimant[i]),
                    b.Claimant[i].Length == 0)).ToArray()
            : Array.Empty<(Vec2, string, bool)>();
    }

    /// <summary>Claim buoys and signal readings arriving: the buoys are set (none when empty), and each
    /// reading is kept under the system it names.</summary>
    private bool HandleLaunchPhenomena(object decoded)
    {
        if (decoded is ClaimBuoys b)
        {
            // A set with no buoys is stored as null, so Buoys never holds an empty set.
            Buoys = b.X.Length == 0 ? null : b;
            return true;
        }
        if (decoded is not SignalReading r) return false;
        _signalReadings[r.SystemId] = r;
        LastSignalReading = r;
        SignalReadingCount++;
        return true;
    }

    /// <summary>A system's phenomenon's launch text, by the depth the character has scanned it to.</summary>
    public IReadOnlyList<string> LaunchLines(StarSystem system, string phenomenon)
    {
        var lines = new List<string>();
        var depth = PhenomenonDepth(system.Id, phenomenon);
        if (phenomenon == "interstellar_visitor" && Strangers.In(Galaxy, system.Id, OrbitNow) is { } stranger)
        {
            // Ticks are turned into whole seconds, and a departure already past clamps to 0. For
            // example, 7380 s shows as "2 h 03 m".
            var left = Math.Max(0, stranger.Leaves - OrbitNow) / SimConstants.SimulationTickHz;    // seconds
            lines.Add(ClientText.F("Crossing at {0:0.0} m/s; gone from the system in {1} h {2:00} m", stranger.Speed, left / 3600, left % 3600 / 60));
            if ((int)depth >= 2)
                lines.Add(stranger.HasCore
                    ? ClientText.F("A Visitor Core lies in it: about {0:0} u, one-shot, within {1:0} m of it", stranger.CoreUnits, 500d)
                    : ClientText.T("No core: cold rock and old ice from a star no one has charted"));
        }
        if (phenomenon == "repeating_signal" && Signals.Of(system) is { } sig)
        {
            // The cycle line needs both scan depth 1 and a live Signal Hunting rank of 2.
            if ((int)depth >= 1 && Skills.LiveRank(GameClient.SignalHuntingId) >= 2)
                lines.Add(SignalCycleLine(sig, OrbitNow));
            if (_signalReadings.TryGetValue(system.Id, out var reading)) lines.AddRange(ReadingLines(reading));
        }
        lines.AddRange(SurveyLines(system, phenomenon));
        return lines;
    }

    /// <summary>The call's pattern: how long it pulses, how often, and the countdown to the next pulse.</summary>
    public static string SignalCycleLine(SignalSite sig, long tick)
    {
        // The countdown uses whole seconds, so 125 s left prints "2:05". The period is truncated
        // to whole minutes.
        var left = Math.Max(0, sig.NextPulse(tick) - tick) / SimConstants.SimulationTickHz;
        return ClientText.F("Pulses for {0} s every {1} min; next in {2}:{3:00}", 6, sig.Period / SimConstants.SimulationTickHz / 60, left / 60, left % 60);
    }

    /// <summary>Every signal within three jumps, with the seconds to its next pulse from rank 2 and its source
    /// from rank 3; empty below rank 1.</summary>
    public static IReadOnlyList<(uint System, int Hops, long? NextPulse, SignalSource? Source)> SignalsNear(
        Galaxy galaxy, uint from, int rank, long tick)
    {
        if (rank < 1) return Array.Empty<(uint, int, long?, SignalSource?)>();
        var hops = galaxy.JumpHops(from);
        var near = new List<(uint System, int Hops, long? NextPulse, SignalSource? Source)>();
        // Hops are indexed by system id. Negative entries and anything past three jumps are
        // skipped.
        for (uint id = 0; id < hops.Length; id++)
        {
            if (hops[id] < 0 || hops[id] > 3) continue;
            if (galaxy.Find(id) is not { } system || Signals.Of(system) is not { } sig) continue;
            near.Add((id, hops[id],
                rank >= 2 ? Math.Max(0, sig.NextPulse(tick) - tick) / SimConstants.SimulationTickHz : null,
                rank >= 3 ? sig.Source : null));
        }
        return near;
    }

    /// <summary>A signal reading's lines: what the source is, and where its pattern points, named only for
    /// systems the character knows.</summary>
    public IReadOnlyList<string> ReadingLines(SignalReading r)
    {
        var lines = new List<string>
        {
            r.Source switch
            {
                SignalSourceCode.Ruin => ClientText.T("Decoded: a ruin's call, older than any people on record. It repeats one bearing, over and over"),
                SignalSourceCode.Wreck => ClientText.T("Decoded: a dead people's machine, still calling for a crew that will never answer"),
                _ => ClientText.T("Decoded: something alive. The pulse is a heartbeat, slow and patient, and it quickens when ships come near"),
            },
        };
        // A living source with no lead system gets only the decoded line.
        if (r.LeadSystem != 0 || r.Source != SignalSourceCode.Living)
        {
            // The lead is named only when the character knows that system. Otherwise the line says
            // "unknown".
            var lead = Known.Contains(r.LeadSystem) ? Galaxy.Locate(r.LeadSystem)?.Name : null;
            // Zero jumps points into this system only for ruins and wrecks. A living source at
            // zero jumps adds nothing here.
            if (r.LeadJumps == 0 && r.Source != SignalSourceCode.Living)
                lines.Add(ClientText.T("Its pattern points to remains in this system"));
            else if (r.LeadJumps > 0)
                lines.Add(lead is not null
                    ? ClientText.F("Its pattern points to {0}, {1} jumps away", lead, r.LeadJumps)
                    : ClientText.F("Its pattern points to an unknown system {0} jumps away", r.LeadJumps));
        }
        return lines;
    }

    public IReadOnlyList<DarkZone> DarkZones => _dark;
    /// <summary>
    /// With no zones, this returns 0 without asking DarkZones.
    /// </summary>
    public double DarknessAt(Vec2 p) => _dark.Count == 0 ? 0 : So.Sim.World.DarkZones.Depth(_dark, p);

    /// <summary>The drones still burning, with the seconds each has left.</summary>
    public IEnumerable<(Vec2 At, double SecondsLeft, double Life)> Drones()
    {
        // Ticks since the last drone message are turned into seconds at 1/30 s each. After 60
        // ticks, every drone has 2 s less, and spent drones are not yielded.
        var passed = (Tick - _droneAt) * 0.03333333333333333d;
        foreach (var d in _drones)
        {
            var left = d.SecondsLeft - passed;
            if (left > 0) yield return (d.At, left, d.Life);
        }
    }

    /// <summary>Fire a light drone along an aim, out to a distance.</summary>
    public void FireLightDrone(int aim, int distance) => Send(new LightDroneFire { Aim = FixedAngle.Normalize(aim), Distance = distance });

    /// <summary>Whose light is on in this system.</summary>
    public IReadOnlyDictionary<uint, LightBeam> Beams => _beams;
    public int BeamRevision { get; private set; }
    public bool LightOn => Welcome is { } w && _beams.TryGetValue(w.YourShipId, out var b) && b.On;
    public bool LightWanted { get; private set; }
    public LightStatsView OwnLight => new(OwnFit.FittedLight, OwnFit.Beam);

    /// <summary>Toggle the light along an aim. Wanted flips at once; the echo of the beams sets it again.</summary>
    public void ToggleLight(int aim)
    {
        // The flag flips before the server answers. The beams echo for our own ship sets it again
        // when it arrives.
        LightWanted = !LightWanted;
        _lightAimSent = FixedAngle.Normalize(aim);
        _lightSentAt = Tick;
        Send(new LightSet { On = LightWanted, Aim = _lightAimSent });
    }

    /// <summary>Re-aim a wanted light: at most every three ticks, and only once the aim has moved three
    /// degrees or more.</summary>
    public void AimLight(int aim)
    {
        // At most one re-aim goes out every three ticks, and none while the light is not wanted.
        if (!LightWanted || Tick - _lightSentAt < 3) return;
        aim = FixedAngle.Normalize(aim);
        // -1 means no aim has been sent since the reset, so the three-degree check is skipped for
        // the first aim.
        if (_lightAimSent >= 0 && Math.Abs(FixedAngle.Delta(_lightAimSent, aim)) < FixedAngle.FromDegrees(3)) return;
        _lightAimSent = aim;
        _lightSentAt = Tick;
        Send(new LightSet { On = true, Aim = aim });
    }

    private void ResetLights()
    {
        _dark = Array.Empty<DarkZone>();
        _drones = Array.Empty<LightDroneView>();
        _beams.Clear();
        LightWanted = false;
        // This is the "nothing sent" sentinel that AimLight tests for.
        _lightAimSent = -1;
        BeamRevision++;
    }

    /// <summary>Darkness, drones and beams: the first two are replaced whole, the beams entry by entry.</summary>
    private bool HandleLights(object message)
    {
        switch (message)
        {
            case SectorDarkness d:
                var zones = new List<DarkZone>();
                // Zones come in flat triples. A trailing partial triple is ignored.
                for (var i = 0; i + 2 < d.Zones.Length; i += 3) zones.Add(new DarkZone(new Vec2(d.Zones[i], d.Zones[i + 1]), d.Zones[i + 2]));
                _dark = zones;
                return true;
            case LightDrones d:
                var burning = new List<LightDroneView>();
                // Drones come in flat groups of four. Leftover values are ignored.
                for (var i = 0; i + 3 < d.Burning.Length; i += 4)
                    burning.Add(new LightDroneView(new Vec2(d.Burning[i], d.Burning[i + 1]), d.Burning[i + 2], d.Burning[i + 3]));
                _drones = burning;
                // This stamps the tick so that Drones() ages SecondsLeft from this message.
                _droneAt = Tick;
                return true;
            case LightBeams d:
                // Only lights that are on are kept: an off entry is absence.
                foreach (var b in d.Beams)
                {
                    if (b.On) _beams[b.ShipId] = b; else _beams.Remove(b.ShipId);
                    // Only our own ship's entry moves LightWanted, so the server's view overrides
                    // the local toggle.
                    if (Welcome is { } w && b.ShipId == w.YourShipId) LightWanted = b.On;
                }
                BeamRevision++;
                return true;
            default:
                return false;
        }
    }
    public AdminTextResult? AdminText { get; private set; }

    /// <summary>The tutorial's progress as last heard.</summary>
    public TutorialProgress? Tutorial { get; private set; }
    public int TutorialUpdates { get; private set; }
    public IntroNotice? LastIntro { get; private set; }
    public int IntroNotices { get; private set; }
    public int ChatRedacted { get; private set; }
    public IntroHail? Dispatcher { get; private set; }   // the standing greeting, while it is open
    public int DispatcherViews { get; private set; }
    public bool IntroByDispatcher => Tutorial is { } tutorial && StartingStory.EscapeOf(tutorial.Completed).Skipped;
    public Guid AnswerDispatcher(bool accept) =>
        Command(id => new IntroHailAnswer { CommandId = id, Accept = accept });
    /// <summary>
    /// Lesson ids are sent only if valid, without duplicates, and at most History of them.
    /// </summary>
    public Guid UpdateTutorial(IEnumerable<string> completed, bool tourAnswered) => Command(id => new TutorialUpdate
    {
        CommandId = id,
        Completed = completed.Where(TutorialRules.ValidLessonId).Distinct().Take(History).ToArray(),
        TourAnswered = tourAnswered,
    });

    /// <summary>Live operations: chat redaction, admin text, the intro notice, the dispatcher's greeting and
    /// tutorial progress.</summary>
    private bool HandleLiveOps(object message) => message switch
    {
        ChatRedact r => RedactChat(r),
        AdminTextResult r => ShowAdminText(r),
        IntroNotice n => Intro(n),
        IntroHail h => Hail(h),
        TutorialProgress p => PresentTutorial(p),
        _ => false,
    };

    private bool ShowAdminText(AdminTextResult result)
    {
        AdminText = result;
        return true;
    }

    private bool Intro(IntroNotice notice)
    {
        LastIntro = notice;
        IntroNotices++;
        return true;
    }

    private bool Hail(IntroHail hail)
    {
        // A closed greeting clears the dispatcher rather than keeping the old one.
        Dispatcher = hail.Open ? hail : null;
        DispatcherViews++;
        return true;
    }

    private bool PresentTutorial(TutorialProgress progress)
    {
        Tutorial = progress;
        TutorialUpdates++;
        return true;
    }

    private bool RedactChat(ChatRedact redact)
    {
        HashSet<long> ids = redact.LineIds.ToHashSet();
        // Lines with id 0 are never redacted. The count of removed lines adds to ChatRedacted.
        ChatRedacted += _chat.RemoveAll(line => line.LineId != 0 && ids.Contains(line.LineId));
        // The received counter moves so that views re-read the chat after a redaction.
        ChatReceived++;
        return true;
    }
    /// <summary>The deposits of the system we are in, cached per system and hidden-site revision.</summary>
    public IReadOnlyList<LodeSite> Lodes
    {
        get
        {
            var here = Galaxy.Find(SystemId);
            if (here is null) return Array.Empty<LodeSite>();
            // The cache holds only while both the system and the hidden-site revision match. A new
            // hidden find bumps the revision and rebuilds the list.
            if (_lodeList.Item3 is { } cached && _lodeList.Item1 == SystemId && _lodeList.Item2 == _hiddenRev)
                return cached;
            var sites = LodesIn(here.Id);
            _lodeList = (SystemId, _hiddenRev, sites);
            return sites;
        }
    }

    /// <summary>The deposits of a system as the client knows them: those the seed lays, and a latent find the
    /// character has made there.</summary>
    public IReadOnlyList<LodeSite> LodesIn(uint system)
    {
        if (Galaxy.Find(system) is not { } here) return Array.Empty<LodeSite>();
        var sites = So.Sim.Mining.Lodes.Of(here);
        var latent = LatentLodes.IdOf(system);
        // The latent find joins only when the hidden entry under its id is a latent motherlode and
        // LodeOf makes a site from its position.
        if (_hidden.TryGetValue(latent, out var found) && found.Kind == HiddenKindCode.LatentMotherlode
            && LatentLodes.LodeOf(here, latent, new Vec2(found.X, found.Y)) is { } made)
            sites = sites.Concat(new[] { made }).ToArray();
        return sites;
    }

    /// <summary>The deposit a rock belongs to in this system, or null.</summary>
    public LodeSite? LodeOf(uint rockId)
    {
        foreach (var site in Lodes)
            if (site.Holds(rockId)) return site;
        return null;
    }

    public LodeSkills LodeSkills => LodeSkills.From(Skills);

    /// <summary>The last measurement heard, while it is of the system we are in.</summary>
    public BeltStockView? Stock => _stock is { } s && s.SystemId == SystemId ? s : null;
    public DateTime StockAt { get; private set; }

    /// <summary>One field's row of the current measurement, or null.</summary>
    public BeltStockInfo? StockOf(int field)
    {
        if (Stock is not { } stock) return null;
        foreach (var f in stock.Fields)
            if (f.Field == field) return f;
        return null;
    }

    /// <summary>Whole seconds the field's crack has left, per the last measurement heard: 0 when nothing is
    /// cracked or no measurement covers it.</summary>
    public int CrackSecondsLeft(LodeSite lode)
    {
        // No row, or a row with no crack time, gives 0.
        if (StockOf(lode.Field) is not { CrackedSeconds: > 0 } f) return 0;
        // Wall-clock time since the measurement is subtracted, clamped at 0. For example, 90 s
        // cracked and 30 s since gives 60.
        return Math.Max(0, f.CrackedSeconds - (int)(DateTime.UtcNow - StockAt).TotalSeconds);
    }

    /// <summary>Whether this captain has been seen mining a deposit in the system.</summary>
    public bool WorkedLodeIn(uint system) => _lodeWorked.Contains(system);

    /// <summary>Station figures as heard.</summary>
    private bool HandleLodes(object message) => message switch
    {
        // One system's measurement; Stock checks whose it is.
        BeltStockView stock => StockHeard(stock),
        _ => false,
    };

    private bool StockHeard(BeltStockView stock)
    {
        _stock = stock;
        StockAt = DateTime.UtcNow;
        return true;
    }

    /// <summary>Crack a rock; the id is kept so a refusal can be matched to it.</summary>
    public Guid LastCrack { get; private set; }
    /// <summary>
    /// The id is stored before any receipt can arrive, so CrackRefused can match it.
    /// </summary>
    public Guid Crack(uint rock) => LastCrack = SendCommand(id => new CrackCommand { CommandId = id, Rock = rock });

    /// <summary>This captain's last refused crack, or null when the last receipt was another command's,
    /// accepted, or there has been none yet.</summary>
    public CommandReceipt? CrackRefused =>
        LastReceipt is { Accepted: false } r && r.CommandId == LastCrack && LastCrack != Guid.Empty ? r : null;

    /// <summary>Note the system as worked once the ship is mining a rock that lies in one of its deposits.</summary>
    private void NoteLodeWork()
    {
        // This runs only while mining an asteroid in a system not yet noted. A system is added at
        // most once.
        if ((OwnFlags & ShipFlags.Mining) == 0 || !Asteroid.IsAsteroidId(OwnTarget) || _lodeWorked.Contains(SystemId)) return;
        if (LodeOf(OwnTarget) is not null) _lodeWorked.Add(SystemId);
    }

    public ServicesView? Services { get; private set; }
    public int ServicesViews { get; private set; }
    public RepairResult? LastRepair { get; private set; }

    /// <summary>The job board as last heard.</summary>
    public JobBoard? Board { get; private set; }

    /// <summary>Show a committed sheet's board at once.</summary>
    public void ShowBoardForSheet(JobBoard board) => Board = board;

    /// <summary>Show a committed sheet's fleet, mail, shipments, industry and, when given, services at once.</summary>
    public void ShowRunningForSheet(FleetView fleet, MailView mail, ShipmentInfo[] shipments, IndustryView industry,
        ServicesView? services = null)
    {
        Fleet = fleet;
        Mail = mail;
        ShipmentLines = shipments;
        Industry = industry;
        // A null services view keeps the one already held.
        if (services is not null) Services = services;
    }
    public int Boards { get; private set; }
    public int JobUpdates { get; private set; }
    public JobResult? LastJobResult { get; private set; }
    public int JobResults { get; private set; }
    public int ShipmentUpdates { get; private set; }
    public SupplyQuote? LastSupplyQuote { get; private set; }

    private Guid Command(Func<Guid, object> make)
    {
        // Version 7 ids are time-ordered, so ids from later commands sort after earlier ones.
        var id = Guid.CreateVersion7();
        // Before Welcome nothing is sent, but an id is still returned, so no receipt will ever
        // match it.
        if (Welcome is not null) Send(make(id));
        return id;
    }
}
