using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;

namespace So.Sim.World;

public sealed partial class SectorWorld
{
    /// <summary>The rock as <paramref name="shooter"/> works it: a rock it has no reading of cuts
    /// as plain iron (station rule 18); the caller puts the real ore back on what is left.</summary>
    private Asteroid CutAs(uint shooter, Asteroid rock) =>
        Blind(shooter, rock.Id) ? rock with { Ore = OreType.Iron } : rock;

    /// <summary>The rock a beam from <paramref name="start"/> toward rock <paramref name="a"/>
    /// strikes first, or -1 when it strikes none.</summary>
    private int StruckRock(Vec2 start, int a) => MiningLaser.Struck(start, _asteroids, a);

    /// <summary>Whether ship <paramref name="i"/> flew its last tick blasting: guns on, a rock its target.</summary>
    private bool BlastMode(int i) =>
        i < _resolved.Length && _resolved[i].Fire && Asteroid.IsAsteroidId(_targets[i]);

    private static (int MinX, int MaxX, int MinY, int MaxY) CellSpan(Vec2 lo, Vec2 hi) =>
        ((int)Math.Floor(lo.X / GridCell), (int)Math.Floor(hi.X / GridCell),
         (int)Math.Floor(lo.Y / GridCell), (int)Math.Floor(hi.Y / GridCell));

    /// <summary>Files a rock under every grid cell its bounding box touches.</summary>
    private void GridAdd(Asteroid rock)
    {
        var reach = new Vec2(rock.Radius, rock.Radius);
        var span = CellSpan(rock.Position - reach, rock.Position + reach);
        _rockSpan[rock.Id] = (span.MinX, span.MaxX, span.MinY, span.MaxY);
        _maxRockRadius = Math.Max(_maxRockRadius, rock.Radius);
        for (int x = span.MinX; x <= span.MaxX; x++)
            for (int y = span.MinY; y <= span.MaxY; y++)
            {
                if (!_rockGrid.TryGetValue(CellKey(x, y), out var cell)) _rockGrid[CellKey(x, y)] = cell = new List<uint>();
                cell.Add(rock.Id);
            }
    }

    /// <summary>Takes a rock out of every cell it was filed under.</summary>
    private void GridRemove(uint id)
    {
        if (!_rockSpan.Remove(id, out var span)) return;
        for (int x = span.minx; x <= span.maxx; x++)
            for (int y = span.miny; y <= span.maxy; y++)
                if (_rockGrid.TryGetValue(CellKey(x, y), out var cell))
                {
                    cell.Remove(id);
                    if (cell.Count == 0) _rockGrid.Remove(CellKey(x, y));
                }
    }

    /// <summary>Fills <see cref="_gridIndices"/> with the indices, ascending, of the rocks filed in the
    /// cells the padded segment box covers. False when the box spans too many cells to be worth it:
    /// the caller then scans every rock.</summary>
    private bool GatherRocks(Vec2 from, Vec2 to, double pad)
    {
        var span = CellSpan(new Vec2(Math.Min(from.X, to.X) - pad, Math.Min(from.Y, to.Y) - pad),
            new Vec2(Math.Max(from.X, to.X) + pad, Math.Max(from.Y, to.Y) + pad));
        if ((long)(span.MaxX - span.MinX + 1) * (span.MaxY - span.MinY + 1) > GridMaxCells) return false;
        _gridIndices.Clear();
        _gridSeen.Clear();
        for (int x = span.MinX; x <= span.MaxX; x++)
            for (int y = span.MinY; y <= span.MaxY; y++)
            {
                if (!_rockGrid.TryGetValue(CellKey(x, y), out var cell)) continue;
                foreach (uint id in cell)
                    if (_gridSeen.Add(id) && AsteroidIndex(id) is >= 0 and var index) _gridIndices.Add(index);
            }
        _gridIndices.Sort();
        return true;
    }

    /// <summary>Whether ship <paramref name="k"/> can hold <paramref name="hulk"/> on a tractor: alive,
    /// undocked, tractor-fitted, of a tow class that takes the wreck, and in reach (a tow already
    /// held keeps to twice the reach before it slips).</summary>
    private bool CanTow(int k, Hulk hulk, bool holding)
    {
        if (_pilots[k].Docked || _defenses[k].IsDestroyed || _defenses[k].IsDisabled(_defenseStats[k])) return false;
        var fit = _fits[k];
        if (fit.Tractors.Count == 0) return false;
        if (hulk.SizeClass > Math.Max(SizeClassOf(fit.Hull), fit.Skills.TowClass + fit.Skills.HeavyTowing)) return false;
        double reach = Salvage.TractorRange * (holding ? 2 : 1) + _defenseStats[k].HitRadius + hulk.Radius;
        return (_states[k].Position - hulk.Position).LengthSquared <= reach * reach;
    }

    /// <summary>How many wrecks ship <paramref name="k"/> may tow at once: one on a tractor, a train of
    /// one per tractor once the pilot can tow trains.</summary>
    private int TowCapacity(int k)
    {
        var fit = _fits[k];
        if (fit.Tractors.Count == 0) return 0;
        return fit.Skills.TowTrain ? fit.Tractors.Count : 1;
    }

    /// <summary>The tow's drag on the tug: no faster than its towing skill's share of top speed.</summary>
    public static ShipState TowSpeed(ShipState state, Fit fit)
    {
        double cap = fit.Stats.MaxSpeed * fit.Skills.TowSpeed;
        double speed = state.Velocity.Length;
        return speed <= cap || speed <= 0 ? state : state with { Velocity = state.Velocity * (cap / speed) };
    }

    /// <summary>Counts each dismantling job down a tick; a job whose ship or wreck is gone ends, and
    /// one run out strips the wreck's largest module as a system piece beside it.</summary>
    private void StepDismantling()
    {
        if (_dismantle.Count == 0) return;
        foreach (uint ship in _dismantle.Keys.OrderBy(k => k).ToArray())
        {
            var (wreck, left) = _dismantle[ship];
            int i = IndexOfShip(ship);
            int h = _hulks.FindIndex(x => x.Id == wreck);
            if (i < 0 || h < 0 || _hulks[h].Aboard.Count == 0 || _defenses[i].IsDestroyed)
            {
                _dismantle.Remove(ship);
                continue;
            }
            if (--left > 0)
            {
                _dismantle[ship] = (wreck, left);
                continue;
            }
            var hulk = _hulks[h];
            int k = NextModule(hulk);
            string module = hulk.Aboard[k];
            var rest = hulk.Aboard.Where((_, n) => n != k).ToArray();
            _hulks[h] = hulk with { Modules = rest };
            double tonnes = So.Sim.Fitting.Modules.Find(module)?.MassTonnes ?? 1;
            _scrap.Add(new ScrapPiece(_nextScrapId++, hulk.Position, hulk.Velocity, tonnes, Salvage.LifeTicks,
                hulk.FromShip, OreType.RepairScrap, module) { Hull = hulk.HullId });
            _dismantle.Remove(ship);
        }
        TrimScrap();
    }

    /// <summary>Fresh wreckage from <paramref name="before"/> on leaves at half its speed away from
    /// ship <paramref name="i"/>, so what a pilot drops stays within its reach.</summary>
    private void SlowFreshWreckage(int before, int i)
    {
        var v = _states[i].Velocity;
        for (int k = before; k < _scrap.Count; k++)
            _scrap[k] = _scrap[k] with { Velocity = v + (_scrap[k].Velocity - v) * 0.5 };
    }
}
