using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// The hangar postcard as it is now, repainted when something it wears
/// changes, so switching the mount, the hull or the look shows at once.
/// Off-screen whenever the pilot is not at a station, in `--low` and in
/// headless mode alike.
/// </summary>
internal sealed class LivePostcard
{
    readonly ShipVisuals _visuals = new();
    string? _key;
    int _image;
    int _frames;
    bool _drawn;
    List<string>? _names;
    /// <summary>Cost of the last repaint.</summary>
    public double LastMs { get; private set; }
    /// <summary>Shown only when it matches the look being worn.</summary>
    public int Image => _drawn ? _image : 0;

    /// <summary>Repaints when <paramref name="docked"/>'s look or the
    /// docked ship changed since the last time.</summary>
    public void Update(Renderer renderer, StageArt stageArt, WorldScene scene,
        IReadOnlyList<Body> bodies, Body? docked, bool wanted,
        ShipCatalogue ships, FitModels fits, double uiScale)
    {
        // Clearing the key forces a reset on the next wanted pass, and Image reports 0 meanwhile.
        if (docked is not { } body || !wanted || Headless.Active || stageArt.Low
            || !scene.Stations.Available || !ships.Available)
        {
            _key = null;
            _drawn = false;
            return;
        }
        var location = $"postcard.{scene.System.Id}.{body.Id}";
        var (width, height) = Postcards.SizeFor(uiScale);
        var (surface, generation) = stageArt.Canvas(location, width, height);
        // A new location or canvas generation means the held picture no longer applies, so the
        // counter restarts and the very next pass tries at once.
        if (location != _key || generation != _image)
        {
            _key = location;
            _image = generation;
            _drawn = false;
            _frames = 0;
        }
        // Until a picture is drawn, every fifteenth pass tries again; once
        // it holds, only a change repaints.
        if (_drawn || _frames++ % 15 != 0) return;
        // Built once; later catalogue changes do not reach this list.
        var hulls = _names ??= ships.All.Select(s => s.Name).ToList();
        var shots = new Postcards.ShotArt(stageArt.Flown, name =>
        {
            var ship = ships.ByName(name);
            return ship is not null && ships.ModelReady(renderer, ship) is { } m
                ? fits.OnHull(m, HullCatalog.YardFit(name)) : null;
        }, hulls, ship => scene.Stations.ModelReady(renderer, ship));
        var timer = Stopwatch.StartNew();
        // A failed render leaves _drawn false, so the retry comes fifteen passes later; refresh
        // stays on for the first 600 passes.
        if (!Postcards.Render(renderer, scene, surface, _visuals,
                scene.System, bodies, body, shots, refresh: _frames < 600, out var bought))
            return;
        // Only successful repaints update LastMs.
        LastMs = timer.Elapsed.TotalMilliseconds;
        _drawn = true;
        Console.WriteLine($"Postcard {location}: {bought}; {LastMs:0.0} ms");
    }
}
