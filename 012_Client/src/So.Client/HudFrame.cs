using System.Numerics;
using So.Sim;
using So.Sim.World;
using So.Sim.Combat;
using So.Sim.Net;
using So.Sim.Flight;
using So.Sim.Survey;
using So.Sim.Fitting;
using So.ClientCore;
using So.Contracts;
using SMath = System.Math;

namespace So.Client;

/// <summary>What the HUD hides or marks this frame: the radar hidden, the ship inside a safe zone.</summary>
[System.Flags]
internal enum HudFlags { None = 0, HideRadar = 1 << 0, InSafe = 1 << 1 }

/// <summary>Everything a HUD pass reads (plain data the client refreshes once a frame before drawing).</summary>
internal sealed class HudFrame
{
    /// <summary>
    /// These starting values are what the HUD shows for any field the client leaves unset.
    /// </summary>
    public string Sector = "Sol";
    public double Security = 1;
    public bool LawSpace = true;
    public string ShipName = "";
    public DefenseStats Stats = DefenseStats.Starter;
    public double Fuel = 1;
    public Vec2 Forward = new(0, 1);
    public IReadOnlyList<HudContact> Contacts = [];
    public IReadOnlyList<Body> Bodies = [];
    /// <summary>
    /// The default maps every world point to the zero vector, so nothing lands in a meaningful
    /// place until the client supplies the real projection.
    /// </summary>
    public System.Func<Vec2, System.Numerics.Vector2> ToScreen = _ => System.Numerics.Vector2.Zero;
    /// <summary>
    /// World lengths times this give pixels: a 500 m radius at 0.02 draws 10 px wide.
    /// </summary>
    public double PixelsPerMetre = 1;
    /// <summary>The radar lens's scan range (what the drawn rim is), and the ship's own scanner reach for the members that don't zoom with the lens.</summary>
    public double RadarRange = 2000, DetectionRange = Fit.Starter.DetectionKm * 1000;
    public double ViewWidth = 2000;
    public SensorBand Band = SensorBand.P0;
    public IReadOnlyList<(string Label, SensorFilter Filter)> FilterOptions = [];
    public IReadOnlyList<Vec2> Wrecks = [];
    public IEnumerable<AsteroidView> Rocks = [];
    public string Hint = "";
    public IReadOnlyList<HudWaypoint> Waypoints = [];
    public IReadOnlyList<ShelterMark> Shelters = [];
    public IReadOnlyList<FoundSiteMark> FoundSites = [];
    /// <summary>Work in the world itself, not a counter in a corner: an HAULING contract's source and destination, by name and position, as diamonds on
    /// the starfield so flying the run is flying toward a thing. Empty when you are not running one, which is most of the time.</summary>
    public IReadOnlyList<MissionMarker> MissionMarks = [];
    public (Vec2 At, float)? WatchPing;
    public Contracts.BoardingCard? Boarding;
    public string? BoardLine;
    public uint AbandonPick;
    public long? Credits;
    public int Urgent;
    public int? Notices, Mail;
    public string? Connection;
    public Defenses Own;
    public HudFlags Flags;
    /// <summary>The own ship's state bits (beaming, disabled, destroyed), for the status banner.</summary>
    public ShipFlags OwnFlags;
    public string? ProtectedBy;
    public string? FuelText;
    public bool FuelLow;
    public double Speed, HeadingDegrees, Fps;
    public System.Func<HudContact, (Vec2 At, bool Drawn)?>? Ghost;
    /// <summary>
    /// Contacts are hidden where their Static value falls below Clutter * 0.45. A value of 0 or
    /// below hides none.
    /// </summary>
    public double Clutter;
    /// <summary>
    /// The shelter and site pulses use sin(Time * 3), so one beat lasts about 2.1 units of this
    /// clock.
    /// </summary>
    public double Time;
    /// <summary>What a contact's popup says, taken where they are: a world target's are her Details and class, a station's its concern, another pilot's the client's scan reading.
    /// Null where there is nothing to say, so the popup is a frame with the name and stops there.</summary>
    public System.Func<uint, IReadOnlyList<string>?>? BodyLines;
    public uint Target;
    /// <summary>Whether <see cref="Target"/> is an asteroid rather than a ship.</summary>
    public bool TargetIsRock;
    public Body? Docked, Dockable, TooFast;
    public bool Firing, Combat, CanScanShips;
    public (bool On, string Report)? Cloak;
    public bool CanLock, CanIntrude;
    public System.Func<uint, string>? IntrudeLabel;
    public string? HackPickLabel;
    public bool CanHackStation, CanForge;
    public BayView? Bays;
    public bool Mining, AutoMineUnlocked, AutoMineOn;
    public IReadOnlyList<MagazineInfo> Magazines;
    public string? AutoMineNotice;
    public string? LockWarning;
    public BlastBanner? Blast;
    public HudHacks Hacks;
    public bool CanHose;
    public uint NeutralWarningFor;
    public (string Origin, double Seconds, bool Traced)? JumpSeen;
        /// <summary>How far through the hack in front of you it is, or null when you are not reaching into one. Drawn around the cursor.</summary>
        public double? TraceProgress;
        public System.Func<uint, bool?>? Locked;
    public string? TraceLine;
    /// <summary>
    /// When this returns a value, it replaces the ToScreen position and the PixelsPerMetre radius
    /// for a body's plate, bracket and stage ring. The protected-zone ring still uses ToScreen.
    /// </summary>
    public System.Func<Body, (System.Numerics.Vector2 At, float Radius)?>? BodyOnScreen;
    /// <summary>
    /// A null line means the body gets no stage text and no stage ring.
    /// </summary>
    public System.Func<uint, string>? BodyStage;
    public RadarZoom Zoom;
    public RadarFilters Filters;
    /// <summary>What a contact's non-combat gear says (<see cref="So.Sim.Fitting.Misc"/> fittings, shown on a scan).</summary>
    public System.Func<uint, IReadOnlyList<string>?>? ShipScanLines;
    /// <summary>What a contact is spending all this on, from the server's scan: listed first in the popup.</summary>
    public System.Func<uint, CombatView, IReadOnlyList<string>?>? TargetAnalysis;
    /// <summary>What any held entity (ship or asteroid) currently carries, for the popup.</summary>
    public System.Func<uint, IReadOnlyList<string>?>? TargetHold;
    /// <summary>A contact's danger rating relative to this ship: >0 they outmatch you, &lt;0 you outmatch them (fleeting, for the pip's hue).</summary>
    public System.Func<uint, double?>? DangerReach;
    /// <summary>How far through a close the client is on each contact, where it is in flight (<see cref="Radar.Scanning"/>).</summary>
    public System.Func<uint, double?>? ShipScanProgress;
    /// <summary>
    /// The own ship's world position. Contact labels rank by screen distance from here, and the
    /// chevron and edge arrows start here.
    /// </summary>
    public Vec2 Position;
    public uint RockTarget;
    public HullStats Hull;
    public double CargoUsed;
    public string Objective, HandInObjective;
        /// <summary>Where the edge of this system is, from where you are: its bearing and how far, for the little arrow at the screen's rim that tells you which way to fly to leave. Null when the edge cannot be worked out, and the arrow says nothing rather than a wrong thing.</summary>
        public SystemEdge.Guide? EdgeGuide;
        public HudTimer? ArrivalTimer;
    public HudTimer? WantedTimer;
    public HudTimer? SovereignTimer;
    public ColonyIncome? ColonyIncome;
    public (string Artist, string Title)? NowPlaying;
    public bool NowPlayingKept;
    public string? SongOffer;
    public Fit Fit = Fit.Starter;
    public string Goal;
        public bool ShipBars = true;
}
