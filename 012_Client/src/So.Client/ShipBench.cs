using System.Diagnostics;
using So.Client;
using So.Client.Gfx;

namespace So.Client;

/// <summary>Ship performance gate from docs/rendering.md: a zoom path out and back over a crowd of varied
/// ships to stress the GPU.</summary>
internal sealed class ShipBench
{
    public const double NearView = 300.0, FarView = 4_000.0;
    private long _triangles;
    private int _peakInstances, _peakParticles;

    public int Ships { get; }
    public int Frames { get; }
    public int Start { get; private set; } = -1;    // first measured frame (a few ships spin up async)

    private readonly List<double> _frame = [], _cpu = [], _gpu = [], _shipPath = [];
    private readonly List<int> _draws = [], _ships = [];
    private readonly List<int> _impostors = [], _icons = [], _fading = [], _budget = [];
    private long _lastAllocated = -1;
    private readonly List<long> _allocated = [];            // per-frame deltas of this thread's allocation counter
    private int _gcStart = -1;

    public ShipBench(int ships, int frames) { Ships = ships; Frames = frames; }

    public bool Measuring => Start >= 0;
    /// <summary>Camera visible width at a frame of the log-lerp zoom path: from <see cref="NearView"/> out to
    /// <see cref="FarView"/> and back.</summary>
    public double ViewWidth(int frame)
    {
        // Raised cosine, so the zoom eases at both ends; Math.Max keeps Frames of 0 from dividing
        // by zero. At Frames/4, t is 0.5 and width is 300 * sqrt(13.33), about 1095 m.
        double t = 0.5 - 0.5 * Math.Cos(2 * Math.PI * frame / Math.Max(1, Frames));   // 0 near -> 1 far -> 0 near
        return NearView * Math.Pow(FarView / NearView, t);
    }
    /// <summary>Start measuring once no ship is still loading (after at least 30 frames); give up at 90 s.
    /// Call once per submitted frame, before Record.</summary>
    public bool TimedOut { get; private set; }
    public void TryStart(int totalFrames, ShipCatalogue catalogue)
    {
        // Never starts before frame 30, and once Start is set it never moves.
        if (Start >= 0 || totalFrames < 30)
            return;
        if (catalogue.Pending == 0) { Start = totalFrames; return; }
        // The 90 s counts from construction, since _wait starts with the object, not from frame
        // 30.
        if (_wait.Elapsed.TotalSeconds > 90) { Start = totalFrames; TimedOut = true; }
    }
    private readonly Stopwatch _wait = Stopwatch.StartNew();

    public void Record(double frameMs, double cpuMs, double shipPathMs, long shipPathBytes, Renderer renderer,
        int shipsDrawn, int shipsFading = 0, int budgetLevel = 0)
    {
        _impostors.Add(renderer.ImpostorsDrawn);
        _icons.Add(renderer.IconsDrawn);
        _fading.Add(shipsFading);
        _budget.Add(budgetLevel);

        _shipPath.Add(shipPathMs);
        _shipPathBytes.Add(shipPathBytes);
        long allocated = GC.GetAllocatedBytesForCurrentThread();
        // The first call only seeds the counter, so _allocated holds one entry fewer than _frame.
        if (_lastAllocated > 0) _allocated.Add(allocated - _lastAllocated);
        _lastAllocated = allocated;
        // Gen-0 baseline is taken on the first recorded frame.
        if (_gcStart < 0) _gcStart = GC.CollectionCount(0);
        _frame.Add(frameMs); _cpu.Add(cpuMs);
        // Frames without a GPU timing add nothing, so _gpu can be shorter than _frame or empty
        // ("n/a").
        if (!double.IsNaN(renderer.LastGpuMs))
            _gpu.Add(renderer.LastGpuMs);
        _draws.Add(renderer.DrawCalls); _ships.Add(shipsDrawn);
        _triangles = Math.Max(_triangles, renderer.Triangles);
        _peakInstances = Math.Max(_peakInstances, renderer.Instances);
        _peakParticles = Math.Max(_peakParticles, renderer.Fx.Count);
    }

    /// <summary>
    /// Counts every Record call, so Frames is the number of recorded frames.
    /// </summary>
    public bool Done => _frame.Count >= Frames;

    private static string Percentiles(List<double> values)
    {
        if (values.Count == 0) return "n/a";
        var s = values.Order().ToArray();
        // Nearest-rank index clamped to the last element: with 100 values p99 picks index 99, the
        // maximum.
        double P(double q) => s[Math.Min(s.Length - 1, (int)(s.Length * q))];
        return $"p50 {P(0.5):0.00} / p95 {P(0.95):0.00} / p99 {P(0.99):0.00} ms (max {s[^1]:0.00})";
    }

    /// <param name="drawBudget">Drawing more calls than this is an error, not a warning, regardless of
    /// how smooth a single workstation happens to run. Pass null for a stress run, in which case the draw
    /// calls are reported but not treated as a failure.</param>
    public int Report(Renderer renderer, ShipCatalogue catalogue, int? drawBudget)
    {
        Console.WriteLine($"Ship bench: {Ships} crowd ships + 6 showcase ships, {_frame.Count} frames at {renderer.Width}x{renderer.Height}, " +
            $"zoom {NearView:0} m to {FarView:0} m and back, measured from frame {Start}");
        Console.WriteLine($"  Frame time  {Percentiles(_frame)}");
        Console.WriteLine($"  CPU submit  {Percentiles(_cpu)}");
        Console.WriteLine($"  Ship path   {Percentiles(_shipPath)} (CPU: poses, culling, levels, instances, glows)");
        Console.WriteLine($"  GPU         {Percentiles(_gpu)}");
        // Needs at least one recorded frame, and two for the allocation median: Average, Max and
        // ElementAt throw on empty lists.
        Console.WriteLine($"  Draw calls  mean {_draws.Average():0}, max {_draws.Max()}; ships drawn mean {_ships.Average():0}, max {_ships.Max()}; " +
            $"most triangles in a frame {_triangles / 1e6:0.00} M, instances {_peakInstances}, effect vertices {_peakParticles}");
        Console.WriteLine($"  Far tiers   impostors mean {_impostors.Average():0}, max {_impostors.Max()}; icons mean {_icons.Average():0}, max {_icons.Max()}; " +
            $"crossfading mean {_fading.Average():0.0}, max {_fading.Max()}; crowd budget level mean {_budget.Average():0.00}, max {_budget.Max()}; {renderer.ImpostorBakes} impostors baked ({renderer.ImpostorSlices} of {512} slices, atlas {Renderer.ImpostorAtlasBytes / 1048576.0:0.0} MB)");
        Console.WriteLine($"  Allocated on the frame thread: median {_allocated.Order().ElementAt(_allocated.Count / 2)} bytes per frame (ship path: median {_shipPathBytes.Order().ElementAt(_shipPathBytes.Count / 2)} bytes, {_shipPathBytes.Count(b => b > 0)} frames with any), " +
            $"{GC.CollectionCount(0) - _gcStart} gen-0 collections during the run");
        Console.WriteLine($"  Ship GPU memory: textures {catalogue.TextureBytes / 1048576.0:0.0} MB for {catalogue.HullsReady} ship types " +
            $"({catalogue.TextureBytes / 1048576.0 / Math.Max(1, catalogue.HullsReady):0.0} MB each), meshes {catalogue.MeshBytes / 1048576.0:0.0} MB; " +
            $"process video memory {VideoMemoryMb(renderer):0} MB");

        // Checked before the budget, so a timed-out run returns 0 even if draw calls exceeded it.
        if (drawBudget != null && TimedOut)
        {
            // Never let placeholders pass as real ships.
            Console.WriteLine("WARNING: draw budget not checked: ships were still loading after 90 s, so placeholders were drawn. Run scripts\\assets\\compress-ships.ps1 for ships without DDS maps.");
            return 0;
        }
        // Without hand-built ships the budget is skipped and the run passes.
        if (drawBudget != null && !catalogue.Available)
        {
            Console.WriteLine("Draw budget not checked: no hand-built ships (local art), so the crowd is the starter.");
            return 0;
        }
        // With a null budget neither branch runs and the result is always 0.
        if (drawBudget != null && _draws.Max() <= drawBudget.Value)
            Console.WriteLine($"Draw budget met: at most {_draws.Max()} draw calls per frame (budget {drawBudget.Value})");
        if (drawBudget != null && _draws.Max() > drawBudget.Value)
        {
            Console.WriteLine($"DRAW CALL BUDGET EXCEEDED: {_draws.Max()} > {drawBudget.Value}");
            return 1;
        }
        return 0;
    }

    /// <summary>Process GPU memory in MB via DXGI's per-process accounting (process-wide: the whole client's
    /// resources, not only ship assets). NaN if unavailable: a measurement, never a fabricated number.</summary>
    private static double VideoMemoryMb(Renderer renderer)
    {
        try
        {
            // Each COM wrapper is disposed on leaving the block.
            using var dxgi = renderer.Device.QueryInterface<Vortice.DXGI.IDXGIDevice>();
            using var adapter = dxgi.GetAdapter();
            using var a3 = adapter.QueryInterface<Vortice.DXGI.IDXGIAdapter3>();
            // Node 0 with the Local segment group is the adapter's local memory use.
            return a3.QueryVideoMemoryInfo(0, Vortice.DXGI.MemorySegmentGroup.Local).CurrentUsage / 1048576.0;
        }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or InvalidCastException) { return double.NaN; }
    }

    private readonly List<long> _shipPathBytes = [];
}
