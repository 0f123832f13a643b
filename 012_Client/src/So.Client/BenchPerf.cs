/*
 * Sums per-frame figures from PerfStats and the Renderer over a bench run, then Report turns them
 * into means. Add is called once per frame and Report at the end, dividing by the frames Add
 * counted.
 */
using System.Diagnostics;
using System.Globalization;
using So.Client.Gfx;

namespace So.Client;

/// <summary>Accumulates per-frame renderer/perf numbers over a bench run and
/// writes a summary: frame timings, draw calls, allocations, gen0 GC count, process
/// and video memory, the adapter, and the mean time of each GPU pass.</summary>
internal sealed class BenchPerf
{
    /// <summary>
    /// Sum and sample count per GPU pass name; _order keeps first-seen order for the report.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (double Sum, int N)> _passes = new();
    private readonly List<string> _order = new();
    /// <summary>
    /// -1 means unset; the first Add snapshots the gen0 count so Report shows only the collections
    /// made during the run.
    /// </summary>
    private long _gen0Start = -1;
    private double _cpu, _wait, _gpu, _draws, _alloc;
    private int _frames, _gpuFrames;

    public void Add(Renderer renderer, PerfStats perf)
    {
        if (_gen0Start < 0) _gen0Start = GC.CollectionCount(0);
        _frames++;
        _cpu += perf.LastCpuMs;
        _wait += perf.LastPresentWaitMs;
        _alloc += perf.LastAllocatedBytes;
        _draws += renderer.DrawCalls;
        // Frames with a NaN GPU time are skipped and counted apart, so they do not pull the GPU
        // mean down.
        if (!double.IsNaN(renderer.LastGpuMs)) { _gpu += renderer.LastGpuMs; _gpuFrames++; }
        foreach (var (name, ms) in renderer.LastGpuPasses)
        {
            if (!_passes.TryGetValue(name, out var acc))
                _order.Add(name);
            // A new name leaves acc at its default (0, 0), so the first sample becomes (ms, 1).
            _passes[name] = (acc.Sum + ms, acc.N + 1);
        }
    }

    public string Report(Renderer renderer)
    {
        if (_frames == 0)
            return "Perf: no frames";
        CultureInfo inv = CultureInfo.InvariantCulture;
        using var p = Process.GetCurrentProcess();
        var (usedMb, budgetMb) = renderer.VideoMemoryMb();
        // Passes named "start" are left out; the others show their mean, e.g. a sum of 6.0 over 3
        // frames gives 2.00.
        string passes = string.Join(", ", _order.Where(n => n != "start").Select(
            n => string.Format(inv, "{0} {1:0.00}", n, _passes[n].Sum / _passes[n].N)));
        return string.Format(inv,
            "Perf: cpu {0:0.00} ms, present wait {1:0.00} ms, gpu {2:0.00} ms a frame; {3:0} draw calls; {4:0.0} KB allocated a frame, {5} gen0 GCs; RAM {6} MB working set, {7} MB managed; VRAM {8} of {9} MB; {10}" + Environment.NewLine + "GPU passes (mean ms): {11}",
            _cpu / _frames, _wait / _frames, _gpuFrames == 0 ? double.NaN : _gpu / _gpuFrames,
            _draws / _frames, _alloc / _frames / 1024.0, GC.CollectionCount(0) - _gen0Start,
            p.WorkingSet64 / (1024 * 1024), GC.GetTotalMemory(false) / (1024 * 1024),
            usedMb, budgetMb, renderer.AdapterSummary(), passes);
    }
}
