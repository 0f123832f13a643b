namespace So.Sim.World;

/// <summary>Remembers where player ships went inside Echo fields so that a later visitor sees them as ghosts. It keeps up to
/// 20 ships and the last 18,000 ticks of each, and replays them one field period behind. Kept in memory only.</summary>
public sealed class EchoLog
{
    /// <summary>
    /// Longest gap in ticks between two samples that still counts as one unbroken track, both for
    /// showing a ghost and for interpolating.
    /// </summary>
    private const long Gap = 60L;

    private readonly object _gate = new();
    private readonly Dictionary<uint, List<(long tick, Vec2 at, int heading)>> _samples = [];
    private readonly List<uint> _order = [];

    public int Ships
    {
        get
        {
            lock (_gate) return _order.Count;
        }
    }

    public int Samples
    {
        get
        {
            lock (_gate) return _samples.Values.Sum(l => l.Count);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _samples.Clear();
            _order.Clear();
        }
    }

    /// <summary>Samples a ship standing inside an Echo field, writing at most one sample per 30 ticks. Once 20 ships are
    /// tracked, the oldest ship is dropped to make room for a new one. Samples older than 18,000 ticks are discarded.
    /// Returns whether a sample was written.</summary>
    public bool Record(SpaceField field, long tick, uint ship, Vec2 at, int heading)
    {
        if (field.Kind != FieldKind.Echo || (at - field.Centre).Length >= field.Radius) return false;
        lock (_gate)
        {
            if (!_samples.TryGetValue(ship, out var log))
            {
                // _order holds ships in first-seen order, so index 0 is the longest-tracked ship,
                // and it is evicted whole.
                if (_order.Count >= 20)
                {
                    _samples.Remove(_order[0]);
                    _order.RemoveAt(0);
                }
                _samples[ship] = log = [];
                _order.Add(ship);
            }
            if (log.Count > 0)
            {
                var last = log[^1];
                // This compares whole seconds (the tick divided by the tick rate), so a second
                // sample within the same second is refused. So is a tick that goes backwards.
                if (last.tick / SimConstants.SimulationTickHz >= tick / SimConstants.SimulationTickHz) return false;
            }
            log.Add((tick, at, heading));
            var expire = tick - 18_000;
            var cut = 0;
            while (cut < log.Count && log[cut].tick < expire) cut++;
            if (cut > 0) log.RemoveRange(0, cut);
            return true;
        }
    }

    /// <summary>The ghosts visible in an Echo field at this tick. Each ghost is where a ship stood one field period earlier,
    /// interpolated between neighbouring samples. A ship is shown only where its samples are no more than <see cref="Gap"/>
    /// ticks apart.</summary>
    public IReadOnlyList<EchoGhost> Ghosts(SpaceField field, long tick)
    {
        var ghosts = new List<EchoGhost>();
        if (field.Kind != FieldKind.Echo || field.Period <= 0) return ghosts;
        var then = tick - field.Period;
        lock (_gate)
        {
            foreach (var ship in _order)
            {
                var log = _samples[ship];
                // Skip when the moment asked for is before the first sample or more than Gap past
                // the last one.
                if (log.Count == 0 || then < log[0].tick || then > log[^1].tick + Gap) continue;
                var index = log.FindLastIndex(s => s.tick <= then);
                if (index < 0) continue;
                var sample = log[index];
                if (then - sample.tick > Gap) continue;
                var position = sample.at;
                if (index + 1 < log.Count && log[index + 1].tick - sample.tick <= Gap)
                {
                    // The sample is the last one at or before then, so t lies in [0, 1). For
                    // samples at ticks 100 and 160 and then = 130, t = 0.5.
                    var t = (double)(then - sample.tick) / (log[index + 1].tick - sample.tick);
                    position = sample.at + (log[index + 1].at - sample.at) * t;
                }
                // The heading is not interpolated. It is the earlier sample's.
                ghosts.Add(new EchoGhost(ship, position, sample.heading, DisplayIdOf(ship)));
            }
        }
        return ghosts;
    }

    /// <summary>
    /// Ids ending in 9 shift down by one and all others shift up by one, so 41 shows as 42 and 49
    /// as 48.
    /// </summary>
    public static uint DisplayIdOf(uint ship) => ship % 10 != 9 ? ship + 1 : ship - 1;
}
