using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.ClientCore.Tutorial;
using So.Contracts;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Logistics;
using So.Sim.Net;
using So.Sim.Social;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

public static partial class Program
{
    /// <summary>
    /// The flight frame's own work beside the stick: the flight keys past thrust, turn, brake, fire,
    /// interact, mine and next target (the assist modes, the craft, the escorts, the power, the camera,
    /// the light), what a click on the HUD asks for, and the overlays drawn over the flight view. Each
    /// reaches what it names through the <see cref="GameClient"/>, the flight assist, the auto-miner,
    /// the <see cref="AudioDirector"/> or the <see cref="GameScreens"/>. RunGame calls it once a frame.
    /// </summary>
    internal sealed class Flight
    {
        private readonly UiContext _ui;
        private readonly GameClient _online;
        private readonly GameScreens _screens;
        private readonly Hud _hud;
        private readonly AudioDirector? _audio;
        private readonly AutoMine _autoMine;
        private readonly FlightAssistPilot _assist;
        private readonly BotDriver? _bot;
        private readonly SongOfferLine _offer = new();
        private readonly SongBanReporter _bans = new();
        private readonly XpToast _xp = new();
        /// <summary>The menu on a body or a ship, opened by a tap on it.</summary>
        private readonly ObjectMenuView _menu = new();
        /// <summary>The radar's filters, kept per pilot in the settings file.</summary>
        private readonly RadarFilters _filters = new();
        /// <summary>
        /// A copy of the filters as last loaded or saved, to tell when the pilot has changed them.
        /// </summary>
        private SensorFilter[] _filtersSaved = [];
        /// <summary>
        /// The pilot the filters belong to. When it changes, the filters are reloaded.
        /// </summary>
        private string? _filtersFor;
        /// <summary>Safe firing: fire held while a ship is in the line of fire.</summary>
        private readonly SafeFire _safeFire = new();
        /// <summary>The neutral gate: a first pull on a neutral ship held back, with its warning.</summary>
        private readonly NeutralFire _neutral = new();
        /// <summary>The coaching's hint card.</summary>
        private readonly TipView _tips = new();
        private BlastWarnings _warnings;
        private bool _blasting;
        private int _tutorialHeard;
        private bool[] _down = [];
        /// <summary>
        /// _songs starts at -1, so a collection at revision 0 still counts as new.
        /// </summary>
        private int _buttons, _songs = -1, _xpSeen, _frames;
        private bool _free, _tapping;
        /// <summary>
        /// _width holds the last view width for the radar zoom and the wheel; 2000 applies only
        /// until Camera runs. A NaN _fpsFrom means counting has not started.
        /// </summary>
        private double _width = 2000, _last, _tapAt, _fpsFrom = double.NaN, _fps;
        private Vector2 _tapPx, _mouse;
        private Vec2 _pointer;

        public Flight(UiContext ui, GameClient online, GameScreens screens, Hud hud, AudioDirector? audio,
            AutoMine autoMine, FlightAssistPilot assist, BotDriver? bot)
        {
            (_ui, _online, _screens, _hud, _audio, _autoMine, _assist, _bot) = (ui, online, screens, hud, audio, autoMine, assist, bot);
            // Starts at the count already received, so gains from before this flight are not
            // toasted.
            _xpSeen = online.XpGainsReceived;
        }

        /// <summary>The flight camera: following the ship, orbited about it, or looking freely.</summary>
        public CameraRig Rig { get; } = new();

        /// <summary>The radar's range, zoomed by its keys and the wheel over it.</summary>
        public RadarZoom Zoom { get; } = new();

        /// <summary>The boarding card of a disabled target, the abandon pick and the last result.</summary>
        public BoardingUi Boarding { get; } = new();

        /// <summary>The new pilot's coaching, stepped each flight frame while the Guidance setting is on.</summary>
        public Guidance? Guidance { get; init; }

        /// <summary>The scanner's reach, the radar's outer rim.</summary>
        public double Detection => _online.OwnFit.DetectionKm * 1000;

        /// <summary>The song that just found the player, offered for the playlist.</summary>
        public string? SongOffer => _offer.Shown?.Title;

        /// <summary>The first job ready to hand in where the ship is docked.</summary>
        public JobInfo? ReadyJob => JobHandIn.FirstReadyHere(_online.Jobs, _online.SystemId, _online.DockedBody?.Id ?? 0);

        /// <summary>Where the system's edge guide points, when the ship is far out or near the edge.</summary>
        public SystemEdge.Guide? Edge => SystemEdge.GuideFrom(_online.Predicted.Position, _online.Edge, _online.Bodies,
            _online.Stars.Select(s => s.HeatRadius).DefaultIfEmpty(0).Max());

        /// <summary>The body the ship is inside but too fast to land on.</summary>
        public Body? TooFast => GameScreens.TooFast(_online, _online.DockedBody, _online.DockableBody);

        /// <summary>The ships about the HUD draws and the card reads, and the boarding card asked for the
        /// target among them.</summary>
        public IReadOnlyList<HudContact> Contacts(double now)
        {
            var contacts = new List<HudContact>();
            foreach (var r in _online.Remotes)
                contacts.Add(new HudContact(r.Id, _online.NameOf(r.Id) ?? Loc.T("Ship"), r.Present.Position, r.Present.Forward, r.Combat,
                    SensorView.Hostile(_online, r, true) || SensorView.HostileFromAfar(_online, r),
                    Pilot: _online.PilotNameOf(r.Id), Grade: _online.GradeOf(r.Id), Returned: _online.IsReturned(r.Id),
                    Abandoned: _online.AbandonedSecondsLeft(r.Id)));
            // Boarding sees every call's contacts, including the HUD frame's.
            Boarding.Update(_online, contacts, now);
            return contacts;
        }

        /// <summary>This frame's flight HUD, each thing it draws read from where it comes from: the ship, its fuel,
        /// name and timers, the contacts and what the scans, locks and tackle say of them, the radar's band and
        /// filters, the marks in the world (the job arrows while Guidance is on, the mission marks while Mission
        /// markers is on), and the camera's projection of it all.</summary>
        public HudFrame Frame(SpaceCamera camera, WorldScene scene, IEnumerable<AsteroidView> rocks, double now)
        {
            // Copied to locals for the lambdas in the frame below.
            var (online, audio, autoMine, gameplay) = (_online, _audio, _autoMine, _screens.Gameplay);
            ShipState own = online.Predicted;
            StarSystem? system = online.Galaxy.Find(online.SystemId);
            var contacts = Contacts(now);
            // Frames counted over half a second at least, as the tutorial counts them.
            _frames++;
            // The first frame, or a clock that went backwards, restarts the count. Otherwise a
            // rate is taken once at least 0.5 s has passed: 30 frames in 0.5 s gives 60.
            if (double.IsNaN(_fpsFrom) || now < _fpsFrom)
                (_fpsFrom, _frames) = (now, 0);
            else if (now - _fpsFrom >= 0.5)
                (_fps, _fpsFrom, _frames) = (_frames / (now - _fpsFrom), now, 0);
            // The radar's filters: loaded for the pilot flying, saved when the pilot changed them.
            if (online.OwnName is { } pilot && pilot != _filtersFor)
            {
                // The saved copy is taken right after loading, so the load itself never triggers a
                // save.
                _filters.Load(UserFolder.SettingsPath, pilot);
                (_filtersFor, _filtersSaved) = (pilot, [.. _filters.Active]);
            }
            // Order-sensitive: the same filters reordered also count as a change and are saved.
            if (!_filters.Active.SequenceEqual(_filtersSaved))
            {
                _filters.Save(UserFolder.SettingsPath);
                _filtersSaved = [.. _filters.Active];
            }
            // Recomputed every frame, since the fit and the skills can change in flight.
            _filters.Slots = SensorPicture.FilterSlots(online.OwnFit, online.Skills);
            // With Mission markers off, there are no entries, so no mission marks.
            var entries = gameplay.MissionMarkers ? LogisticsPanel.Entries(online) : [];
            var shipName = GameScreens.Flown(online)?.Name;
            bool law = LawRules.PlaceOf(online.Galaxy, online.SystemId) != PicketPlace.None;
            // A few derived values: fuel is 1 when there is no tank or it holds nothing. A seen
            // jump shows ticks left over 30, never below 0; for example, 90 ticks gives 3.0. A
            // lock reads as done once the tick reaches its time, and as null when none is set.
            return new HudFrame
            {
                Sector = system?.Name ?? "",
                Security = system?.Security ?? 1,
                Credits = online.Credits,
                Contacts = contacts,
                Target = online.Target,
                TargetIsRock = online.FindAsteroid(online.Target) != null,
                Position = own.Position,
                Forward = own.Forward,
                HeadingDegrees = FixedAngle.ToDegrees(own.Heading),
                Docked = online.DockedBody,
                Dockable = online.DockableBody,
                TooFast = TooFast,
                ProtectedBy = online.ProtectedBy?.Name,
                Boarding = BoardingUi.Card(online),
                BoardLine = Boarding.Line(now),
                AbandonPick = Boarding.Pick,
                CanScanShips = online.ShipScanningRank >= 1,
                CanLock = online.LocksAllowed > 0,
                CanIntrude = online.CanIntrude,
                HackPickLabel = Loc.T(online.HackPick.ToString()),
                Hacks = HackStrip(online),
                CanHackStation = online.Skills.LiveRank(So.Sim.Survey.Hacking.StationIntrusionId) >= 1,
                CanForge = online.Skills.LiveRank(So.Sim.Survey.Hacking.ForgedClearanceId) >= 1,
                CanHose = online.OwnFit.HoseRate > 0,
                Cloak = So.Sim.Survey.Cloaking.Generator(online.OwnFit) != null ? (online.Cloaked, online.CloakLine() ?? "") : null,
                Bays = online.Bays,
                AutoMineUnlocked = online.AutoMineUnlocked,
                AutoMineOn = autoMine.Engaged,
                AutoMineNotice = AutoMine.Describe(autoMine.LastStop),
                JumpSeen = online.TraceableJump is { } seen ? (seen.ShipName, Math.Max(0, (seen.ExpiresTick - online.Tick) / 30.0), seen.Traceable) : null,
                TraceLine = TrackingText.Line(online),
                ColonyIncome = online.ColonyIncome,
                NowPlaying = audio?.NowPlaying,
                NowPlayingKept = audio?.NowPlayingKept ?? false,
                SongOffer = SongOffer,
                Objective = online.Objective ?? "",
                HandInObjective = ReadyJob is { } ready ? MissionTexts.Objective(ready) : "",
                EdgeGuide = Edge,
                Zoom = Zoom,
                DetectionRange = Detection,
                Fit = online.OwnFit,
                Hull = online.Hull,
                CargoUsed = own.CargoMass,
                Stats = online.OwnFit.Defenses,
                Own = online.OwnDefenses,
                Bodies = online.Bodies,
                ToScreen = at => camera.ProjectPlane(at.X, at.Y, 0) ?? new Vector2(Headless.OffWindow),
                PixelsPerMetre = camera.PixelsPerMetre,
                ViewWidth = camera.ViewWidth,
                Rocks = rocks,
                Connection = online.Connected ? null : Loc.T("Connecting..."),
                Speed = own.Velocity.Length,
                OwnFlags = online.OwnFlags,
                // The status box and the top bar.
                LawSpace = law,
                ShipName = shipName is null ? online.OwnName ?? "" : $"{online.OwnName}  ·  {shipName}",
                Fuel = online.Fuel is { Capacity: > 0 } fuel ? fuel.Fuel / fuel.Capacity : 1,
                FuelText = online.Fuel is null ? null : Loc.F("{0} J", online.FuelJumps),
                Urgent = contacts.Count(c => c.Hostile),
                Notices = _screens.Notices.Unread,
                Fps = _fps,
                ArrivalTimer = online.ArrivalTimer,
                WantedTimer = online.WantedTimer?.Item1,
                SovereignTimer = online.SovereignTimer,
                Goal = _screens.GoalLine(now),
                Hint = CameraHud.Strip(CameraHud.KeyStrip, KeyBindings.Hint(GameAction.Fire, "fire"), KeyBindings.Hint(GameAction.NextTarget, "target")),
                // The radar.
                Band = SensorView.Band(online),
                Filters = _filters,
                FilterOptions = _filters.Open ? RadarFilters.Options(online) : [],
                Wrecks = [.. online.Scrap.Select(w => w.Position), .. online.SalvageSkills.KeepsMarkers
                    ? online.WreckMarks.Where(m => online.NearestWreck(m.Item1, 300.0) is null).Select(m => m.Item1) : []],
                RockTarget = online.FindAsteroid(online.Target) != null ? online.Target : 0,
                WatchPing = online.WatchPing is { } ping && ping.SystemId == online.SystemId
                    ? (new Vec2(ping.X, ping.Y), (float)(DateTime.UtcNow - ping.At).TotalSeconds) : null,
                MissionMarks = MissionMarks.InSystem(online.SystemId, entries, online.Bodies, rocks, own.Position),
                // The marks in the world.
                Waypoints = gameplay.Guidance ? Hud.Waypoints(online.SystemId, JobWaypoints.All(online.Jobs), online.Bodies, rocks, own.Position) : [],
                Shelters = Hud.ShelterMarks(online),
                FoundSites = Hud.FoundSiteMarks(online, own.Position),
                Flags = online.ProtectedBy != null ? HudFlags.InSafe : HudFlags.None,
                BodyOnScreen = b => scene.ProjectOverlay(in camera, b),
                BodyStage = id => online.CivWorldOn(id)?.StageName,
                Time = now,
                Clutter = SpaceFields.Sample(online.Zones, own.Position, online.OrbitNow, online.Bodies).Clutter,
                // The cards.
                LockWarning = TargetLocks.Warning(online),
                Locked = id => online.Locks.TryGetValue(id, out var lockedAt) ? online.Tick >= lockedAt : null,
                ShipScanLines = online.ShipScanLinesOf,
                TargetAnalysis = (id, view) => GameClient.TargetAnalysis(online.FitOf(id), view, online.OwnFit, online.Skills.LiveRank(GameClient.TargetAnalysisId)),
                TargetHold = id => TackleView.TargetLines(online, id),
                ShipScanProgress = id => online.ScanProgress(ScanKindCode.Ship, id),
                DangerReach = id => GameClient.WeaponReach(online.FitOf(id)),
                BodyLines = id => ClassificationText.Lines(scene.System.Bodies, id),
                // Blast mode's banner, and the neutral gate's warning.
                Blast = _blasting ? BlastBanner.Build(BlastHud.ModeLine(online.OwnFit, online.Magazines), BlastHud.Protected(own.Position, online.Bodies),
                    _warnings, _safeFire.Holding, BlastHud.OrdinaryRocketsLoaded(online.OwnFit, online.Magazines), law, null) : null,
                NeutralWarningFor = _neutral.WarningFor,
            };
        }

        // ===== The keys =====

        /// <summary>The flight keys pressed this frame, each doing what it names; the held ones (the
        /// afterburner, the surge, a weapon's or the laser's slot, the mine button) and a landing asked
        /// for go into the input, with the auto-miner on top.</summary>
        public ShipInput Keys(IReadOnlyList<int> pressed, bool[] down, int buttons, ShipInput input, double now)
        {
            (_down, _buttons) = (down, buttons);
            bool shift = Down(ScLShift) || Down(ScRShift);
            // With shift held, the bot key does not toggle the bot.
            if (_bot != null && pressed.Contains(BotHud.ToggleScancode) && !shift)
            {
                if (_bot.Active)
                    _bot.Pause(_online, _autoMine, _assist);
                else
                    _bot.Resume();
            }
            // Set before the covered check, so a held interaction carries on under an open screen.
            if (_screens.Interacting)
                input = input with { Interact = true };
            // Under a screen or while text is typed, no keys, slots or held actions act. The fire
            // gates and the auto-miner are skipped too.
            if (_screens.Covered || _ui.WantsTextInput)
                return input;
            // Every action bound to a pressed code fires, so one key bound to two actions does
            // both.
            foreach (int code in pressed)
                foreach (GameAction key in KeyBindings.All)
                    if (KeyBindings.Current.Is(key, code))
                        Key(key, now);
            bool fire = false, mine = false;
            // Slots are 1-based for SlotAt. A held slot adds its fire or mine, and several held
            // slots combine.
            for (var slot = GameAction.Slot1; slot <= GameAction.Slot8; slot++)
                if (Held(slot) && Hud.SlotAt(_online.OwnFit, _online.Bays != null, _online.AutoMineUnlocked, slot - GameAction.Slot1 + 1) is var (_, f, m))
                    (fire, mine) = (fire || f, mine || m);
            // Fire and mine are added to what came in; afterburner and surge replace it and stay
            // off until unlocked.
            input = input with
            {
                Fire = input.Fire || fire,
                Mine = input.Mine || mine || Held(GameAction.Mine),
                Afterburner = Held(GameAction.Afterburner) && _online.AfterburnerUnlocked,
                Surge = Held(GameAction.Surge) && _online.SurgeUnlocked,
            };
            // Fire on a rock is blast mode: its warnings read from the ships about, and safe firing holds the fire
            // while one is in the line of fire; fire on a neutral ship goes through the neutral gate.
            var rock = input.Fire ? _online.FindAsteroid(_online.Target) : null;
            // Blast mode only while fire is asked for and the target is a rock.
            _blasting = rock != null;
            _warnings = rock is { } aimed ? BlastHud.Warnings(_online.Predicted.Position, aimed.Position, BlastHud.Contacts(_online)) : BlastWarnings.None;
            // Order matters: safe fire holds first, then the neutral gate, and the auto-miner
            // last. With a bot, the auto-miner is not applied here.
            input = _safeFire.Apply(input, _screens.Gameplay.SafeFire, _blasting, _warnings.Alarm);
            input = _neutral.Apply(input, _online.Target, NeutralFire.IsNeutral(_online, _online.Target), now);
            return _bot == null ? _autoMine.Apply(_online, input) : input;
        }

        /// <summary>One flight key, pressed. Thrust, turn, brake, fire, interact, mine and the next
        /// target are RunGame's own; the keys that open a screen are the screens'.</summary>
        private void Key(GameAction key, double now)
        {
            switch (key)
            {
                case GameAction.Jump:
                    // One key both starts the route and cancels a charging jump.
                    if (_online.JumpCharging)
                        _online.CancelJump();
                    else
                        _online.StartRoute();
                    break;
                // Routed through Act, so the key and the HUD click do the same.
                case GameAction.LaunchCraft: Act(HudAction.LaunchCraft, now); break;
                case GameAction.RecallCraft: Act(HudAction.RecallCraft, now); break;
                case GameAction.AutoMine: Act(HudAction.AutoMine, now); break;
                case GameAction.Collect: _online.Collect(); break;
                // Escort commands go with 0 as their first argument.
                case GameAction.EscortFollow: _online.CommandEscort(0, EscortCommandCode.Follow); break;
                case GameAction.EscortAttack: _online.CommandEscort(0, EscortCommandCode.AttackTarget); break;
                case GameAction.EscortHold: _online.CommandEscort(0, EscortCommandCode.Hold); break;
                case GameAction.EscortCollect: _online.CommandEscort(0, EscortCommandCode.Collect); break;
                case GameAction.Approach: _assist.Toggle(_online, AssistMode.Approach); break;
                case GameAction.MatchSpeed: _assist.Toggle(_online, AssistMode.MatchSpeed); break;
                case GameAction.Orbit: _assist.Toggle(_online, AssistMode.Orbit); break;
                case GameAction.KeepAtRange: _assist.Toggle(_online, AssistMode.KeepAtRange); break;
                case GameAction.Pursuit: _assist.Toggle(_online, AssistMode.Pursuit); break;
                case GameAction.HoldPosition: _assist.Toggle(_online, AssistMode.HoldPosition); break;
                case GameAction.Screen: _assist.Toggle(_online, AssistMode.Screen); break;
                case GameAction.RecoveryCircle: _assist.Toggle(_online, AssistMode.RecoveryCircle); break;
                case GameAction.PowerBias: _online.SetPowerBias(GameClient.NextBias(_online.PowerBias)); break;
                case GameAction.BiasWeapons: _online.SetPowerBias(PowerBias.Weapons); break;
                case GameAction.BiasShields: _online.SetPowerBias(PowerBias.Shields); break;
                case GameAction.BiasEngines: _online.SetPowerBias(PowerBias.Engines); break;
                case GameAction.Tackle: _online.ToggleTackle(); break;
                // Only a flag. The next Camera call flips the rig.
                case GameAction.FreeLook: _free = true; break;
                // Uses the view width the last camera had.
                case GameAction.RadarZoomIn: Zoom.Zoom(1, _width, Detection); break;
                case GameAction.RadarZoomOut: Zoom.Zoom(-1, _width, Detection); break;
                case GameAction.OrbitReset: Rig.OrbitReset(); break;
                case GameAction.Light: _online.ToggleLight(Aim); break;
                // Passes the distance from the ship to the pointer, rounded to a whole number.
                case GameAction.LightDrone: _online.FireLightDrone(Aim, (int)Math.Round((_pointer - _online.Predicted.Position).Length)); break;
                case >= GameAction.Slot1 and <= GameAction.Slot8:
                    var (action, _, _) = Hud.SlotAt(_online.OwnFit, _online.Bays != null, _online.AutoMineUnlocked, key - GameAction.Slot1 + 1);
                    // A slot with no action does nothing.
                    if (action != HudAction.None)
                        Act(action, now);
                    break;
            }
        }

        /// <summary>Whether either key of an action is down: a keyboard key, or a bindable mouse button.</summary>
        private bool Held(GameAction action) => Down(KeyBindings.Current.Primary(action)) || Down(KeyBindings.Current.Secondary(action));

        /// <summary>
        /// Codes below _down's length are keys. Codes above MouseBase are mouse buttons, with
        /// MouseBase + 1 reading bit 0 of _buttons. Zero or less is unbound and never down.
        /// </summary>
        private bool Down(int code) => code > 0 && (code < _down.Length ? _down[code]
            : code > KeyBindings.MouseBase && (_buttons >> (code - KeyBindings.MouseBase - 1) & 1) != 0);

        /// <summary>From the ship toward the pointer, as the sim's angle.</summary>
        private int Aim
        {
            get
            {
                var toward = _pointer - _online.Predicted.Position;
                // Measured from +Y. A pointer straight along +Y gives 0°, and one along +X gives
                // -90° before FixedAngle converts it.
                return FixedAngle.FromDegrees(Math.Atan2(-toward.X, toward.Y) * 180 / Math.PI);
            }
        }

        // ===== The HUD's clicks =====

        /// <summary>What a click on the flight HUD asked for, done.</summary>
        public void Act(HudAction action, double now)
        {
            // Read once, so every case acts on the target as it was when the click came.
            uint target = _online.Target;
            switch (action)
            {
                case HudAction.Goal: _screens.Pick(GameMenuAction.Skills); break;
                case HudAction.Land: _screens.HoldInteract(); break;
                case HudAction.NextTarget: _online.Target = NextTarget(_online); break;
                case HudAction.Disengage: _online.Target = 0; break;
                case HudAction.BoardFuel or HudAction.BoardCargo or HudAction.BoardMoney or HudAction.BoardCapture:
                    // ActionOf is non-null for these four boarding actions.
                    _online.StartBoarding(target, BoardingUi.ActionOf(action)!.Value, Boarding.Pick);
                    break;
                case HudAction.BoardCancel: _online.CancelBoarding(); break;
                case HudAction.AbandonPick: Boarding.Pick = _hud.PickedAbandon; break;
                case HudAction.ClaimShip: _online.ClaimShip(target); break;
                case HudAction.LaunchCraft: _online.LaunchCraft(); break;
                case HudAction.RecallCraft: _online.RecallCraft(); break;
                case HudAction.AutoMine: _autoMine.Toggle(_online); break;
                case HudAction.Report: _screens.ReportPilot(_online.PilotNameOf(target) ?? _online.NameOf(target) ?? ""); break;
                case HudAction.TrackJump:
                    if (_online.TraceableJump is { } seen)
                        _online.TrackJump(seen.TraceId);
                    break;
                case HudAction.ScanShip: _online.ScanShip(target); break;
                case HudAction.Cloak: _online.SetCloak(!_online.Cloaked); break;
                case HudAction.Lock: _online.ToggleLock(target); break;
                case HudAction.Intrude: _online.Intrude(target); break;
                case HudAction.HackPick: _online.HackPick = NextHackPick(_online); break;
                case HudAction.Hack: _hud.PickedHack?.Run(); break;
                case HudAction.HackStation: _online.Hack(HackKindCode.Station, _hud.HackBody); break;
                case HudAction.ForgeBerth: _online.Hack(HackKindCode.Dock, _hud.HackBody); break;
                case HudAction.HoseFuel: _online.HoseFuel(target); break;
                case HudAction.Colonies: _screens.Pick(GameMenuAction.Territory); break;
                case HudAction.OpenQuest:
                    // The line the HUD shows: the job ready to hand in, else the focused one.
                    if ((ReadyJob ?? _online.FocusJob) is { } quest) _screens.OpenQuest(quest.Id);
                    else _screens.Pick(GameMenuAction.Missions);
                    break;
                case HudAction.HandIn:
                    if (ReadyJob is { } job)
                        _online.CompleteJob(job.Id);
                    break;
                case HudAction.EdgeTravel:
                    if (Edge is { } guide)
                        _assist.TravelTo(_online, guide.Position, guide.Stop);
                    break;
                case HudAction.PreviousTrack: _audio?.PreviousTrack(); break;
                case HudAction.NextTrack: _audio?.NextTrack(); break;
                case HudAction.BanTrack: _audio?.BanShownTrack(_online.OwnName ?? "", DateTime.UtcNow); break;
                case HudAction.KeepTrack: _audio?.KeepShownTrack(_online.OwnName ?? "", DateTime.UtcNow); break;
                case HudAction.AddSong:
                    if (_offer.Shown is { } song)
                        _online.SetSongRotation(song.Id, true);
                    // Dismissed whether or not a song was shown.
                    _offer.Dismiss();
                    break;
                case HudAction.DismissSong: _offer.Dismiss(); break;
            }
        }

        // ===== The camera =====

        /// <summary>This frame's camera: the rig eased, snapped back on what ends a free look, over the
        /// ship or where the free look has gone, posed as the rig has it: the flight tilt (the settings' camera
        /// angle) or the orbit's pitch and turn, rising to straight down with the sector map.</summary>
        public SpaceCamera Camera(Vec2 ship, ref double viewWidth, int width, int height, double dt)
        {
            if (_free)
            {
                // The flag is cleared first so one request flips the rig once. Toggle may also
                // change the view width.
                _free = false;
                viewWidth = Rig.Toggle(ship, viewWidth);
            }
            var own = _online.OwnDefenses;
            // The rig watches the sum of shield, armour and hull, destruction, docking, the system
            // and jump charging, to know when a free look ends.
            Rig.Observe(new ShipEvents(own.Shield + own.Armour + own.Hull, (_online.OwnFlags & ShipFlags.Destroyed) != 0,
                _online.DockedBody.HasValue, _online.SystemId, _online.JumpCharging), ref viewWidth);
            var (pivot, key) = OrbitPivot.Of(_online, _online.Bodies, null, 1);
            Rig.Update(ref viewWidth, dt, width, height, ship, pivot, key);
            // Kept for the radar zoom and the wheel.
            _width = viewWidth;
            var at = Rig.Effective(ship);
            var (pitch, yaw) = Rig.PoseAt(viewWidth);
            // The sim's Y becomes the scene's -Z.
            return new SpaceCamera(new Vector3((float)at.X, 0f, (float)-at.Y), viewWidth, width, height,
                pitch, false, yaw);
        }

        // ===== The overlays =====

        /// <summary>The camera's buttons in the top-left corner and, looking freely, the free-look bar.
        /// Drawn under the HUD, so where the two meet the HUD's own buttons take the click.</summary>
        public void DrawCamera(UiContext ui, (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts)
        {
            var (title, body, small, _) = fonts;
            switch (CameraHud.DrawFlightButtons(ui, body, small, Destination(), out _))
            {
                case CameraHudAction.GalaxyMap: _screens.Pick(GameMenuAction.GalaxyMap); break;
                case CameraHudAction.FreeLook: _free = true; break;
                case CameraHudAction.Jump: _online.StartRoute(); break;
                case CameraHudAction.CancelJump: _online.CancelJump(); break;
            }
            // A click on the free bar asks for the same flip as the key.
            if (Rig.Free && CameraHud.DrawFreeBar(ui, title, body, small, out _))
                _free = true;
        }

        /// <summary>Over the flight HUD: the hazards, the world's events, the
        /// collector and the skim, the escape pod, the training lines, the bot's banner and the object
        /// menu; and what the pointer does to the camera and the light.</summary>
        public void Draw(UiContext ui, (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts, SpaceCamera camera, double now)
        {
            var (title, body, small, tiny) = fonts;
            float s = ui.Scale;
            // Clamped to 0 to 0.25 s, so a stall, a clock step backwards or the first frame moves
            // the offer timer at most a quarter second.
            double dt = Math.Clamp(now - _last, 0, 0.25);
            _last = now;
            Vec2 ship = _online.Predicted.Position;
            // Worked out before Aim, the light and the light drone read it this frame.
            _pointer = Rig.Ground(new Vec2(camera.Focus.X, -camera.Focus.Z), camera.ViewWidth, camera.Width, camera.Height, ui.Mouse);
            Pump(now, dt);

            // The pointer: the light follows it, the orbit key drags the view round, the wheel zooms, a free look pans.
            if (_online.LightWanted)
                _online.AimLight(Aim);
            // The drag is the mouse's move since last frame. _mouse is updated every frame, so the
            // first held frame does not jump.
            if (Held(GameAction.OrbitCamera))
                Rig.OrbitDrag(ui.Mouse.X - _mouse.X, ui.Mouse.Y - _mouse.Y, ship);
            _mouse = ui.Mouse;
            // Wheel zoom is capped at the attached maximum or twice the system's edge, whichever
            // is larger.
            if (ui.Wheel != 0 && !ui.MouseOverUi && !_screens.AnyOpen)
                Rig.Wheel(_width, ui.Wheel, ui.Mouse, camera.Width, camera.Height, Math.Max(CameraRig.AttachedMaxWidth, _online.Edge * 2), ship);
            Rig.Drag(ui.MouseDown && !ui.MouseOverUi && !_screens.AnyOpen, ui.Mouse, _width, camera.Width, camera.Height);

            // The readouts down the middle, each under the last one drawn.
            float y = 9f * s + small.LineHeight + 14f * s + body.LineHeight + 6f * s + 2f * (tiny.LineHeight + 10f * s);
            // A readout counts as drawn only if it added vertices. Only then does the next one
            // move down a line plus 20 px scaled, so a hidden readout leaves no gap.
            void Next(Action<float> draw)
            {
                int before = ui.Draw.Vertices.Length;
                draw(y);
                if (ui.Draw.Vertices.Length > before)
                    y += body.LineHeight + 20f * s;
            }
            var system = _online.Galaxy.Find(_online.SystemId);
            long tick = _online.Tick;
            double acceleration = _online.Hull.Acceleration(_online.Predicted.CargoMass);
            Next(at => HazardHud.Draw(ui, body, camera, _online.Wells, ship, acceleration, now, at,
                well => _online.WellDepth(well) > ScanDepth.None, tick, _online.OwnFit.Defenses));
            Next(at => HazardHud.DrawStar(ui, body, camera, _online.Stars, ship, now, at, velocity: _online.Predicted.Velocity));
            Next(at => HazardHud.DrawZone(ui, body, camera, _online.Zones, ship, tick, now, at, bodies: _online.Bodies));
            Next(at => HazardHud.DrawSlingshot(ui, body, camera, _online.Predicted, _online.Hull, _online.Wells, _online.Zones, tick, _online.OwnHazard, at));
            // Only while the visitor is present at the current orbit time.
            if (_online.StrangerHere is { } stranger && stranger.PresentAt(_online.OrbitNow) && system != null)
            {
                var depth = _online.PhenomenonDepth(system.Id, "interstellar_visitor");
                Next(at => HazardHud.DrawStranger(ui, body, stranger, stranger.PositionAt(_online.OrbitNow), ship, _online.OrbitNow,
                    depth > ScanDepth.None, depth >= ScanDepth.Deep, at));
            }
            Next(at => WorldEventHud.DrawSignal(ui, body, _online, at));
            Next(at => WorldEventHud.DrawCountdown(ui, body, _online, at));
            Next(at => CollectorHud.Draw(ui, small, _online, tick, at));
            Next(at => CollectorHud.DrawSkim(ui, small, _online, at));
            // Only in these phases, and only when it is in this system.
            if (_online.Shredding is { Phase: ShreddingPhaseCode.Growing or ShreddingPhaseCode.Flaring or ShreddingPhaseCode.Debris } shredding
                && shredding.SystemId == _online.SystemId)
                Next(at => CollectorHud.DrawShredding(ui, small, _online, tick, at));
            Next(at => HazardHud.DrawPlace(ui, small, system, at));
            // The arrow and the signal are not stacked with the readouts.
            HazardHud.DrawArrow(ui, small, camera, HazardHud.Source(_online.Wells, _online.Stars, _online.Zones, ship, acceleration, tick, _online.Bodies), ship, now);
            if (_online.SignalHere is { } signal && system != null)
                HazardHud.DrawSignal(ui, small, camera, signal, ship, _online.OrbitNow,
                    _online.PhenomenonDepth(system.Id, "repeating_signal") > ScanDepth.None);
            PodHud.Draw(ui, body, small, camera, _online);
            Coach(ui, body, small, now);
            _xp.Draw(ui, small, ui.Width / 2f, _hud.BarTop(ui) - small.LineHeight - 16f * s, now);
            if (_bot != null)
                BotHud.Draw(ui, small, _bot.Progress.Status, _bot.Active, rightTop: _hud.RightColumnTop,
                    leftRight: _hud.StatusRight, leftTop: _hud.StatusTop, barTop: _hud.BarTop(ui));
            // The object menu is drawn last, over the other overlays.
            DrawMenu(ui, title, small, camera, now);
        }

        /// <summary>What arrived since the last frame: a song that found the player plays and is offered,
        /// the collection goes to the player, experience is toasted, and a song's verdict is reported.</summary>
        private void Pump(double now, double dt)
        {
            // Takes every arrival waiting. An unknown title falls back to the song's id.
            while (_online.TakeSongArrival() is { } id)
            {
                _audio?.PlayArrival(id);
                _offer.Add(id, _audio?.Shelf.Find(id)?.Title ?? id);
            }
            _offer.Tick(dt, false);
            // The collection is handed over only when its revision changes.
            if (_online.Songs is { } owned && _online.SongsRevision != _songs)
            {
                _songs = _online.SongsRevision;
                _audio?.SetCollection(owned.Values);
            }
            var gains = _online.XpGains;
            // Toasts only the gains newly received, never reaching before the list's start. For
            // example, a count of 10 with 25 received and 22 seen starts at 7.
            for (int i = Math.Max(0, gains.Count - (_online.XpGainsReceived - _xpSeen)); i < gains.Count; i++)
                _xp.Add(_online.Skills.Catalog, gains[i].Skill, gains[i].Xp, gains[i].NewRank, now);
            _xpSeen = _online.XpGainsReceived;
            if (_audio != null)
                _bans.Tick(_audio, _online, now);
        }

        /// <summary>The coaching: synced with the account's completed lessons when they are heard, stepped on this
        /// frame's facts while the Guidance setting is on, its hint drawn (Got it dismisses it), and what it newly
        /// saw sent with the tutorial progress.</summary>
        private void Coach(UiContext ui, UiFont body, UiFont small, double now)
        {
            if (Guidance is not { } guide)
                return;
            // Synced only when the account's lessons changed since the last sync.
            if (_online.Tutorial is { } heard && _online.TutorialUpdates != _tutorialHeard)
            {
                _tutorialHeard = _online.TutorialUpdates;
                guide.Sync(heard.Completed);
            }
            var ship = _online.Predicted;
            var job = _online.FocusJob;
            var goal = job is null ? null : JobWaypoints.For(job);
            var at = goal is { } g ? Hud.Waypoints(_online.SystemId, [g], _online.Bodies, _online.Asteroids, ship.Position) : [];
            // Distance to the waypoint's edge, 0 once inside it. Null with no waypoint.
            double? gap = at.Count > 0 ? Math.Max(0, (at[0].Position - ship.Position).Length - at[0].Radius) : null;
            var hint = guide.Step(new GuideInput(_screens.Gameplay.Guidance, _online.Tutorial != null, now, _online.SystemId, _online.Flying,
                _online.DockedBody?.Id ?? 0, goal, job is not null && IntroChain.IsIntro(job.Id) ? JobWaypoints.IntroVerbOf(job) : null,
                gap, at.Count > 0 && (at[0].Position - ship.Position).Length <= at[0].Radius, ship.Speed,
                GalaxyOpen: _screens.GalaxyOpen, JumpClear: _online.Galaxy.Find(_online.SystemId)?.JumpClear(ship.Position, _online.OrbitNow) ?? false,
                JumpCharging: _online.JumpCharging, PanelOpen: _screens.AnyOpen && !_screens.GalaxyOpen, Routed: _online.Route.Count > 0));
            if (hint != null && _tips.DrawGuide(ui, body, small, hint.Text))
                guide.Dismiss();
            // Newly seen lessons are taken even without a tutorial. When one is known, they go
            // with the completed ones.
            if (guide.TakeNewlySeen().Count > 0 && _online.Tutorial is { } account)
                _online.UpdateTutorial(account.Completed.Concat(guide.Seen), account.TourAnswered);
        }

        /// <summary>The route's end for the camera's Jump button, while a route is plotted.</summary>
        private DestinationLine? Destination() => _online.Route.Count == 0 ? null
            : new DestinationLine(_online.SystemName(_online.Route[^1]), _online.Route.Count, _online.JumpCharging, _online.DockedBody is null);

        // ===== The object menu =====

        /// <summary>The menu on a body or a ship: a tap on one opens it, a row does what it says.</summary>
        private void DrawMenu(UiContext ui, UiFont title, UiFont small, SpaceCamera camera, double now)
        {
            // Drawn before the tap check, so a click on a row is not also a tap on the world.
            if (_menu.Target is { } open && _menu.Draw(ui, title, small, ObjectMenu.Build(open, State(open))) is { } verb)
                Do(verb, open);
            // The port panel is drawn later in the frame: a click on it (where it was last drawn) is not a tap on the world.
            if (ui.MousePressed && !ui.MouseOverUi && !_screens.AnyOpen && !_menu.Covers(ui.Mouse) && _hud.PortPanel?.Contains(ui.Mouse) != true)
                (_tapping, _tapAt, _tapPx) = (true, now, ui.Mouse);
            // A tap resolves on release, not on the press.
            if (!_tapping || ui.MouseDown)
                return;
            _tapping = false;
            // A press IsTap does not accept opens nothing.
            if (!ObjectMenuView.IsTap(_tapPx, _tapAt, ui.Mouse, now))
                return;
            var targets = new List<FocusTarget>();
            foreach (var b in _online.Bodies)
                targets.Add(new FocusTarget(b.Name, b.Position, b.Radius, b.Kind == BodyKind.Station ? FocusKind.Station : FocusKind.Body, b.Id));
            // Wrecked ships cannot be picked. A ship's pick radius is its hull's hit radius.
            foreach (var r in _online.Remotes)
                if ((r.Combat.Flags & ShipFlags.Destroyed) == 0)
                    targets.Add(new FocusTarget(_online.NameOf(r.Id) ?? Loc.T("Ship"), r.Present.Position, _online.FitOf(r.Id).Hull.Defenses.HitRadius, FocusKind.Ship, r.Id));
            // Targets that do not project onto the screen are skipped.
            if (CameraRig.Pick(targets, t => camera.ProjectPlane(t.Position.X, t.Position.Y) is { } at
                    ? (at, (float)(t.Radius * camera.PixelsPerMetre)) : null, ui.Mouse) is { } picked)
                _menu.OpenFor(picked, ui.Mouse);
        }

        /// <summary>What the client knows of a target when its menu is drawn.</summary>
        private ObjectMenuState State(FocusTarget t)
        {
            bool ship = t.Kind == FocusKind.Ship;
            // Default when no body has this id, as for a ship. Landing is only read for bodies.
            var body = _online.Bodies.FirstOrDefault(b => b.Id == t.Id);
            return new ObjectMenuState
            {
                Online = _online.InSession,
                Docked = _online.DockedBody.HasValue,
                Live = !ship || _online.Remotes.Any(r => r.Id == t.Id),
                IsTarget = _online.Target == t.Id,
                DockableHere = !ship && _online.DockableBody?.Id == t.Id,
                Landing = ship ? default : body.Landing,
                AutoMine = _online.AutoMineUnlocked,
                MiningLaser = _online.OwnFit.MiningLasers.Count > 0,
                Offer = ship ? ScanOffer.Scan : _online.ScanOfferFor(ScanKindCode.Body, _online.SystemId, t.Id).Offer,
                Gap = Math.Max(0, (t.Position - _online.Predicted.Position).Length - t.Radius),
                ScanRange = Sensors.ScanRange(_online.OwnFit),
                TravelLocked = ObjectMenu.Locked(_online, AssistMode.Approach),
                FollowLocked = ObjectMenu.Locked(_online, AssistMode.KeepAtRange),
            };
        }

        /// <summary>A row of the object menu, done.</summary>
        private void Do(ObjectVerb verb, FocusTarget t)
        {
            bool ship = t.Kind == FocusKind.Ship;
            switch (verb)
            {
                // A ship is targeted and approached. A body is travelled to, stopping where
                // TravelStop says.
                case ObjectVerb.TravelTo when ship:
                    _online.Target = t.Id;
                    _assist.Engage(_online, AssistMode.Approach);
                    break;
                case ObjectVerb.TravelTo:
                    _assist.TravelTo(_online, t.Position, ObjectMenu.TravelStop(t));
                    break;
                case ObjectVerb.Dock: _screens.HoldInteract(); break;
                case ObjectVerb.Target: _online.Target = t.Id; break;
                case ObjectVerb.Follow:
                    _online.Target = t.Id;
                    _assist.Engage(_online, AssistMode.KeepAtRange);
                    break;
                case ObjectVerb.Mine:
                    _online.Target = t.Id;
                    // Mine turns the auto-miner on only, never off.
                    if (_online.AutoMineUnlocked && !_autoMine.Engaged)
                        _autoMine.Toggle(_online);
                    break;
                case ObjectVerb.Scan when ship: _online.ScanShip(t.Id); break;
                case ObjectVerb.Scan:
                    if (ObjectMenu.ScanTarget(t, _online) is var (kind, serial))
                        _online.Scan(kind, serial);
                    break;
                case ObjectVerb.Sample: _online.ToggleSample(SampleSourceCode.Body, t.Id); break;
            }
        }

        /// <summary>Closes the object menu.</summary>
        public void CloseMenu() => _menu.Close();

        // ===== QA's steps =====

        /// <summary>QA's steps in flight, done as the flight frame does them: its own free look, a scan of
        /// the nearest body or rock, the next ship targeted, the object menu on the nearest body. Null when
        /// the step is none of these.</summary>
        public QaGo? Run(QaStep step)
        {
            var own = _online.Predicted.Position;
            // The nearest body that is not a station, or null when there is none.
            var body = _online.Bodies.Where(b => b.Kind != BodyKind.Station).OrderBy(b => (b.Position - own).Length)
                .Select(b => (Body?)b).FirstOrDefault();
            switch (step.Id)
            {
                // Checked first, so the later body cases only ever see a body.
                case "scan.body" or "objectmenu.body" when body is null:
                    return QaGo.Skipped("no body in sight");
                case "freelook":
                    // Asks for the opposite of the current look. The next Camera call applies it.
                    _free = !Rig.Free;
                    return new QaGo(Showing: () => Rig.Free);
                case "scan.body" when body is { } scanned:
                    return new QaGo(Command: _online.Scan(ScanKindCode.Body, scanned.Id));
                case "scan.rock":
                    return _online.Asteroids.OrderBy(r => (r.Position - own).Length).Select(r => (uint?)r.Id).FirstOrDefault() is { } rock
                        ? new QaGo(Command: _online.Scan(ScanKindCode.Rock, rock))
                        : QaGo.Skipped("no rock in sight");
                case "target.ship":
                    // Set even to 0, which clears the target.
                    uint ship = _online.Target = NextTarget(_online);
                    return ship != 0 ? new QaGo(Showing: () => _online.Target == ship) : QaGo.Skipped("no ship in sight");
                case "objectmenu.body" when body is { } b:
                    _menu.OpenFor(new FocusTarget(b.Name, b.Position, b.Radius, FocusKind.Body, b.Id), _ui.Mouse);
                    return new QaGo(Showing: () => _menu.Open);
                default:
                    return null;
            }
        }

        /// <summary>QA's hands on this flight: a step run by the flight frame first in flight, then by the screens;
        /// closing what a step left open closes the screens, the object menu and the free look.</summary>
        public QaHands QaHands() => new()
        {
            Run = (step, c) => (c.DockedBody is null ? Run(step) : null) ?? _screens.Run(step),
            CloseAll = () => { _screens.CloseAll(); CloseMenu(); _free = Rig.Free; },
            AnyOpen = () => _screens.AnyOpen,
            OpenWindow = () => _screens.OpenWindow()!,
            Menu = _screens.MenuItems,
        };
    }
}
