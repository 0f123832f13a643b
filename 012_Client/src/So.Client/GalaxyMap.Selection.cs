using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Fleet;
using So.Sim.Skills;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;
using System.Numerics;

namespace So.Client;

/// <summary>The galaxy map as a full-screen panel.</summary>
public sealed partial class GalaxyMap : IFullPanel
{
    public const int FitAllLimit = 250;
    public const int DotLimit = 900;
    public const int BinLimit = 9000;
    public const int LabelAllLimit = 300;

    const double WheelStep = 0.88;

    double _cx, _cy, _ppl;          // view centre (world units) + pixels per light-year
    double _fitPpl;                  // the zoom that frames the whole star web
    bool _viewSet;
    bool _peopleFitDone;
    OriginRegion _viewWeb;           // the galaxy the view fit is for
    GalaxyMapIndex _index;
    bool _drag;
    public uint? Selected => _selected;
    public Dictionary<uint, (MissionCategory Cat, bool Failed, int NotOffered)>? Missions { get; set; }
    public IReadOnlySet<uint>? OfflineKnown { get; set; }
    public uint? OfflineHere { get; set; }
    /// <summary>Jump us to the route's first hop offline. Null online.</summary>
    public Action? OfflineJump { get; set; }
    public (double Hold, bool Contraband, SkillSet Skills)? OfflineCustoms { get; set; }

    /// <summary>
    /// There are no lines without a picket. Without contraband, only the strength line shows. The
    /// warning needs a system other than here and a known skill set.
    /// </summary>
    internal static IEnumerable<(string Line, uint Colour)> CustomsLines(Galaxy galaxy, uint id, uint here, double hold, bool contraband, SkillSet? skills)
    {
        var picket = CustomsView.Picket(galaxy, id);
        if (picket == null) yield break;
        yield return (Loc.F("Customs: {0}, strength {1:0}", picket.ModuleName, picket.Strength), Theme.TextDim);
        if (!contraband) yield break;
        var peek = CustomsView.Contest(picket, hold);
        yield return peek.Result switch
        {
            ScanResult.Pass => (Loc.F("Your hold ({0:0}) beats their scanner.", hold), Theme.Good),
            ScanResult.Odds => (Loc.F("Their scanner nearly reads your hold ({0:0}): {1:0}% they find it.", hold, peek.Chance * 100), MapPalette.Caution),
            _ => (Loc.F("Their scanner outclasses your concealment ({0:0}).", hold), Theme.Hostile),
        };
        if (id != here && skills != null && CustomsView.WarnBeforeJump(skills, picket, hold, contraband))
            yield return (Loc.F("Patrol Watch: their {0} beats your hold by {1:0}.", picket.ModuleName, picket.Strength - hold), Theme.Warning);
    }

    bool _wrecksAsked;

    public const float TerritoryTexelPx = 3f;
    public const double TerritoryReach = 0.85;
    public const int TerritoryMaxTexels = 2048;
    int _terrVersion;
    double _terrSpacing;
    int _terrTex;
    (double X, double Y, double Sx, double Sy) _terrBox;
    bool _terrNoRoom;
    Task<TerritoryPicture>? _terrPending;

    internal const uint IndependentRgb = 0x9AA6B8u;
    const string CivKeyPrefix = "c:";

    // The inputs the cached picture was built from.
    GalaxyMapIndex? _sigIndex;
    int _sigPeoples;
    Func<uint, TerritoryOwner?>? _sigOffline;
    bool _sigColourBlind;
    bool _sigSet;
    StrategicMapView? _sigStrategic;
    TerritoryMap? _sigTerritory;
    object? _peoplesFrom;
    int _peoplesHash;
    object? _terrSpacingFor;
    (int Version, int Tex, (double X, double Y, double Sx, double Sy) Box) _pendingFor;
    string? _legendMore;
    RouteMode _offlineMode;
    bool _listOpen;
    (uint Origin, uint Destination, int Cap, RouteMode Mode, string Sig, int Gen)? _planKey;
    So.Sim.Fleet.PlannedRoute? _planCache;
    uint? _jumpTo;

    const int ThumbCols = 60, ThumbRows = 40;

    const int RouteOptionLines = 3;

    public bool Open { get; private set; }

    private uint? _selected;
    private uint? _focus;
    private (int, uint, uint)? _hintKey;
    private bool _overUi;
    private bool _recentre;
    private Vector2 _dragLast;
    private float _dragMoved;

    static uint FleetColour => Theme.Swap(Theme.Rgba(120, 230, 150), Theme.Good);        // mint

    static uint FleetTroubleColour => MapPalette.Caution;

    public void Toggle()
    {
        // Both opening and closing drop any drag and the over-UI flag, so a press held across a
        // toggle doesn't pan.
        Open = !Open;
        _overUi = false;
        _drag = false;
        if (Open)
        {
            // Clearing this makes the next draw refit the view.
            _viewSet = false;
            return;
        }
        // Closing clears mission highlights and frees the territory texture. Close does the same.
        MissionMarks.Highlight.Clear();
        ReleaseTerritory();
    }

    public void Close()
    {
        Open = false;
        MissionMarks.Highlight.Clear();
        ReleaseTerritory();
    }

    void IFullPanel.Close(UiContext ui) => Close();

    /// <summary>Select a system and, online, plot a route to it.</summary>
    public void Select(uint system, GameClient? online = null) { _selected = system; _focus = system; online?.PlotRoute(system); }

    /// <summary>The systems the player knows: the client's list online, else the home system and its jump neighbours.</summary>
    public static IReadOnlySet<uint> KnownFor(GameClient? online, Galaxy galaxy)
    {
        // An empty known set counts as none and falls through to the fallback.
        if (online?.Known is { Count: > 0 } known) return known;
        // The fallback is system 0 and its jump neighbours.
        return galaxy.JumpNeighbours(0).Append(0u).ToHashSet();
    }

    public (int Stars, int Lanes, string Look) Last { get; private set; }

    /// <summary>The autopilot guidance — settable after GameClient's constructed.</summary>
    public RouteAutopilot? Autopilot { get; set; }

    /// <summary>How to start one — needs the world, which we don't hold.</summary>
    public Action<GameClient>? AutopilotStart { get; set; }

    /// <summary>Hold one frame of keyboard pan and zoom input.</summary>
    public void Nudge(float panX, float panY, float zoom, float dt) { _nudgeX = panX; _nudgeY = panY; _nudgeZoom = zoom; _nudgeDt = dt; }
    float _nudgeX, _nudgeY, _nudgeZoom, _nudgeDt;

    /// <summary>Ask for the view to be put back to framing the star web.</summary>
    public void Recentre() => _recentre = true;

    /// <summary>The view as it stands — centre and scale.</summary>
    public (double Cx, double Cy, double Ppl) View => (_cx, _cy, _ppl);

    /// <summary>Set the view directly and mark it as set.</summary>
    public void SetView(double cx, double cy, double ppl)
    {
        _cx = cx; _cy = cy; _ppl = ppl;
        // This marks the view as set, so the automatic fit leaves it alone.
        _viewSet = true;
    }
}
