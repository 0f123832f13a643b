namespace So.Client;

/// <summary>Decides, from the last frame, what the next one draws.</summary>
internal sealed class CrowdBudget
{
    /// <summary>Furthest down the ladder there is to go.</summary>
    public const int MaxLevel = 6;
    /// <summary>From here out, only protected ships keep trails.</summary>
    public const int TrailsOff = 1;
    /// <summary>From here out, only protected ships keep their plumes.</summary>
    public const int PlumesOff = 2;
    /// <summary>From here out, only protected ships keep their running lights.</summary>
    public const int LightsOff = 3;

    /// <summary>Each shed rung widens the rings by this much.</summary>
    public const double Relax = 0.7;
    /// <summary>How many calm frames earn one rung back. Slow, because re-entry is the expensive direction.</summary>
    public const int CalmFrames = 15;

    /// <summary>The multiplier per rung.</summary>
    public const double BiasStep = 0.7;

    /// <summary>
    /// Runs from 0 to MaxLevel. Rungs 1 to 3 shed trails, plumes and lights. Rungs 4 to 6 raise
    /// Bias, so at 6 unprotected rings scale by 0.7^3 ≈ 0.343.
    /// </summary>
    public int Level { get; private set; }

    /// <summary>How far the shed rungs push the rings outwards; zero while the load holds.</summary>
    public int Bias => Math.Max(0, Level - 3);

    /// <summary>
    /// Counts consecutive calm frames. Any frame that is not calm resets it, and so does each rung
    /// regained.
    /// </summary>
    private int _calm;
    private readonly HashSet<uint> _protected = new();

    /// <summary>Draw calls last frame.</summary>
    public int LastDraws { get; private set; }

    /// <summary>Fades already in flight; no more start past this.</summary>
    public int MaxFades { get; set; } = 32;

    /// <summary>Fades start only while last frame stayed under this many draws.</summary>
    public int FadeDrawCeiling { get; set; } = 1000;

    /// <summary>
    /// Protection lasts one frame, so Protect must follow this call every frame.
    /// </summary>
    public void BeginFrame() => _protected.Clear();

    /// <summary>A selected ship is never coarsened, so picking one cannot make it vanish under the damage panel.</summary>
    public void Protect(uint id)
    {
        // Id 0 is never protected.
        if (id != 0) _protected.Add(id);
    }

    public bool IsProtected(uint id) => _protected.Contains(id);

    /// <summary>The multiplier <paramref name="id"/>'s LOD rings take this frame.</summary>
    public double LodScale(uint id) => Bias == 0 || IsProtected(id) ? 1.0 : Math.Pow(Relax, Bias);

    /// <summary>Engine trails are first to go; everything else is still recognisable without them.</summary>
    public bool Trails(uint id) => Level < TrailsOff || IsProtected(id);

    /// <summary>Thruster plumes are next; the hull is still loud about being alive.</summary>
    public bool Plumes(uint id) => Level < PlumesOff || IsProtected(id);

    /// <summary>Last of the detail to go; position can still be read from the hull alone.</summary>
    public bool Lights(uint id) => Level < LightsOff || IsProtected(id);

    /// <summary>Whether a ship crossing a ring may start a dissolve this frame.</summary>
    public bool Fades(uint id, int inFlight)
    {
        // && binds tighter than ||. A protected ship may always start a fade. Others may only at
        // level 0, under MaxFades in flight and under the draw ceiling last frame.
        return IsProtected(id) || Level < TrailsOff && inFlight < MaxFades && LastDraws < FadeDrawCeiling;
    }

    /// <summary>Fold last frame's counts into the next one's level.</summary>
    /// <param name="draws">Draw calls last frame, in addition to the scan's triangle and instance load.</param>
    public void Observe(long triangles, int instances, int particles, int draws = 0)
    {
        // Stored before the Enabled check, so the fade draw gate still applies with the ladder
        // off.
        LastDraws = draws;
        if (!Enabled) { Level = 0; return; }

        // Over any budget, one rung per frame; back up only after CalmFrames in a row under the relaxed
        // mark, so a drawn-out hold cannot ping-pong at the threshold.
        bool over = triangles > MaxTriangles || instances > MaxInstances || particles > MaxParticles;
        // A frame that is neither over nor calm holds the level but breaks the streak. The
        // defaults put the calm marks at 4,200,000 triangles, 28,000 instances and 168,000
        // particles.
        bool calm = triangles < MaxTriangles * 0.7 && instances < MaxInstances * 0.7 && particles < MaxParticles * 0.7;

        if (over) { Level = Math.Min(MaxLevel, Level + 1); _calm = 0; return; }
        // All six rungs can be shed in six frames, but regaining them takes 6 × 15 = 90 calm
        // frames. At level 0 the streak is not counted.
        if (calm && Level > 0 && ++_calm >= CalmFrames) { Level--; _calm = 0; return; }
        if (!calm) _calm = 0;
    }

    public long MaxTriangles { get; set; } = 6_000_000;
    public int MaxInstances { get; set; } = 40_000;
    public int MaxParticles { get; set; } = 240_000;

    /// <summary>Off turns the ladder off and holds the level at zero.</summary>
    public bool Enabled { get; set; } = true;
}
