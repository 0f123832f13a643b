using System.Diagnostics;
using System.Globalization;
using So.Client.Gfx;

namespace So.Client;

/// <summary>Rolling frame‑time stats for the diagnostic overlay and the bench. The
/// numbers come from a wall clock behind the swap chain, so a frame that stalls
/// shows as a spike instead of vanishing in an average — see <see cref="BeforePresent"/>.</summary>
internal sealed class PerfStats
{
    private const int Window = 240;          // frames of history kept for the overlay
    private readonly double[] _frame = new double[Window];
    private readonly double[] _cpu = new double[Window];
    private readonly double[] _wait = new double[Window];
    private readonly double[] _gpu = new double[Window];
    private readonly long[] _alloc = new long[Window];
    private int _count, _next;
    private long _lastPresentEnd;            // 0 until the first frame is recorded
    private long _presentStart;
    private long _allocAtEnd;

    /// <summary>Wall clock stamp taken immediately before every <c>Present</c>. With
    /// vsync that call blocks until the GPU has a spare frame, so when the GPU falls
    /// behind the time spent here <i>is the GPU's cost</i>.</summary>
    public void BeforePresent() => _presentStart = Stopwatch.GetTimestamp();

    /// <summary>Wall clock stamp taken right after each Present returns, once per frame.
    /// The frame's CPU work is measured from the end of the <i>previous</i> Present to
    /// the <see cref="BeforePresent"/> of this frame — so GPU back‑pressure is excluded
    /// rather than smeared across the whole frame time.</summary>
    public void AfterPresent(Renderer renderer)
    {
        long now = Stopwatch.GetTimestamp();
        long gc = GC.GetAllocatedBytesForCurrentThread();
        // The very first AfterPresent has no previous Present end, so it only sets the baselines
        // below.
        if (_lastPresentEnd != 0)           // the first one spans start‑up
        {
            _frame[_next] = Ms(_lastPresentEnd, now);
            _cpu[_next] = Ms(_lastPresentEnd, _presentStart);
            _wait[_next] = Ms(_presentStart, now);
            _gpu[_next] = renderer.LastGpuMs;
            _alloc[_next] = gc - _allocAtEnd;
            // This is a ring buffer of Window slots. _next wraps to 0 after 239 and _count stops
            // growing at 240.
            _next = (_next + 1) % Window;
            _count = Math.Min(_count + 1, Window);
        }
        _lastPresentEnd = now;
        _allocAtEnd = gc;
    }

    /// <summary>
    /// Converts timestamp ticks to milliseconds. At a Frequency of 10,000,000, a gap of 166,667
    /// ticks is 16.67 ms.
    /// </summary>
    private static double Ms(long from, long to) => (to - from) * 1000.0 / Stopwatch.Frequency;

    public int Frames => _count;
    /// <summary>
    /// This is the slot written most recently. Adding Window before subtracting keeps it
    /// non-negative: _next 0 gives 239.
    /// </summary>
    private int Last => (_next + Window - 1) % Window;

    public double LastCpuMs => _count == 0 ? 0 : _cpu[Last];
    public double LastPresentWaitMs => _count == 0 ? 0 : _wait[Last];
    public long LastAllocatedBytes => _count == 0 ? 0 : _alloc[Last];

    private double Mean(double[] a)
    {
        double sum = 0; int n = 0;
        // Slots 0.._count-1 are exactly the filled ones, both before the buffer wraps (all used
        // slots) and after it (all 240). NaN samples are skipped, and an all-NaN window gives NaN.
        for (int i = 0; i < _count; i++)
            if (!double.IsNaN(a[i])) { sum += a[i]; n++; }
        return n == 0 ? double.NaN : sum / n;
    }

    public double MeanFrameMs => Mean(_frame);
    public double MeanCpuMs => Mean(_cpu);
    /// <summary>How long <c>Present</c> blocked — ~0 with vsync off, the GPU's cost with it on.</summary>
    public double MeanPresentWaitMs => Mean(_wait);
    public double MeanGpuMs => Mean(_gpu);
    public double MeanAllocatedKb
    {
        get
        {
            // With no frames this returns 0 instead of dividing by zero.
            if (_count == 0) return 0;
            long sum = 0;
            for (int i = 0; i < _count; i++) sum += _alloc[i];
            return sum / 1024.0 / _count;
        }
    }

    /// <summary>Two lines for the S3 overlay: what limits the frame (the CPU or waiting
    /// on the GPU) and what the GPU itself spent it on, plus memory pressure.</summary>
    public string Summary(Renderer renderer)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        double ms = MeanFrameMs;
        double gpu = MeanGpuMs;
        var (usedMb, budgetMb) = renderer.VideoMemoryMb();
        using Process p = Process.GetCurrentProcess();
        return string.Format(inv,
            "{0:0} fps (frame {1:0.0} ms: cpu {2:0.0} ms, present wait {3:0.0} ms{4}), {5}x{6} at render scale {7:0}%, vsync {8}, cap {9}; VRAM {10} of {11} MB; RAM {12} MB working set, {13} MB managed, {14:0} KB allocated a frame",
            ms > 0 ? 1000.0 / ms : 0, ms, MeanCpuMs, MeanPresentWaitMs,
            double.IsNaN(gpu) ? "" : string.Format(inv, ", gpu {0:0.0} ms", gpu),
            renderer.Width, renderer.Height, renderer.RenderScale * 100,
            renderer.VSync ? "on" : "off", FrameCap.Describe(FrameCap.Current),
            usedMb, budgetMb, p.WorkingSet64 / (1024 * 1024), GC.GetTotalMemory(false) / (1024 * 1024),
            MeanAllocatedKb);
    }
}
