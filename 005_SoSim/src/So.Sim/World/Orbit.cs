using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.World;

/// <summary>
/// A moon's path around its planet: no floats step the clock.
/// </summary>
public readonly record struct Orbit(
    OrbitMode Mode,
    uint Parent,
    Vec2 Offset,
    long PeriodTicks,
    bool Retrograde,
    double Eccentricity,
    OrbitFamily Family = OrbitFamily.Ellipse,
    long SlowTicks = 0)
{
    public OrbitMode Mode { get; init; } = Mode;

    /// <summary>Index of the parent body in the list this belongs to; <see cref="uint.MaxValue"/> for none.</summary>
    public uint Parent { get; init; } = Parent;

    /// <summary>Position for <see cref="OrbitMode.Fixed"/>; local offset for <see cref="OrbitMode.Attached"/>; the epoch offset from the parent for <see cref="OrbitMode.Orbit"/>.</summary>
    public Vec2 Offset { get; init; } = Offset;

    /// <summary>Ticks per orbit, for <see cref="OrbitMode.Orbit"/>. Zero is stationary.</summary>
    public long PeriodTicks { get; init; } = PeriodTicks;

    /// <summary>Turns the opposite way.</summary>
    public bool Retrograde { get; init; } = Retrograde;

    /// <summary>How far the circular arc is flattened, 0 (circle) to just under 1.</summary>
    public double Eccentricity { get; init; } = Eccentricity;

    /// <summary>What bends the arc each turn; <see cref="OrbitFamily.Ellipse"/> leaves it circular.</summary>
    public OrbitFamily Family { get; init; } = Family;

    /// <summary>
    /// The longer cycle, in ticks, the family's own clock counts against; 0 for <see cref="OrbitFamily.Ellipse"/>.
    /// </summary>
    public long SlowTicks { get; init; } = SlowTicks;

    /// <summary>
    /// The angle turned this <paramref name="orbitTick"/>, as an angle fraction <c>2^32</c> to a turn.
    /// Zero when this does not move.
    /// </summary>
    public uint Turn(long orbitTick)
    {
        if (Mode != OrbitMode.Orbit || PeriodTicks <= 0) return 0;
        long t = orbitTick % PeriodTicks;
        // C#'s remainder keeps the dividend's sign, so tick -1 of period 4 comes out as -1 and is
        // lifted to 3.
        if (t < 0) t += PeriodTicks;
        // The tick's place in the period, scaled to 2^32 a turn: with PeriodTicks 4, tick 1 gives
        // 2^30, a quarter turn.
        uint forward = (uint)((ulong)(t << 32) / (ulong)PeriodTicks);
        // Unsigned wraparound mirrors the angle, so the retrograde quarter turn is 0xC0000000,
        // three quarters forward; zero stays zero.
        return Retrograde ? 0u - forward : forward;
    }

    /// <summary>
    /// How far into its <see cref="SlowTicks"/> cycle the arc is at <paramref name="orbitTick"/>, at <see cref="Turn"/>'s same signed
    /// scale. Zero for a family that has no such cycle.
    /// </summary>
    public uint SlowTurn(long orbitTick)
    {
        if (Mode != OrbitMode.Orbit || SlowTicks <= 0) return 0;
        // Only these two families read a slow phase; any other yields zero even with SlowTicks
        // set.
        if (Family is not (OrbitFamily.Rosette or OrbitFamily.Breathing)) return 0;
        long t = orbitTick % SlowTicks;
        if (t < 0) t += SlowTicks;
        uint forward = (uint)((ulong)(t << 32) / (ulong)SlowTicks);
        return Retrograde ? 0u - forward : forward;
    }

    /// <summary>Whether this sits anywhere but its epoch offset at <paramref name="orbitTick"/>.</summary>
    public bool MovedAt(long orbitTick)
        => Turn(orbitTick) != 0 || Family == OrbitFamily.Rosette && SlowTurn(orbitTick) != 0;

    /// <summary>The local offset the body is at this <paramref name="orbitTick"/>: its epoch position when it does not move.</summary>
    public Vec2 Local(long orbitTick) => MovedAt(orbitTick) ? Shape(orbitTick, Turn(orbitTick)) : Offset;

    /// <summary>The local offset at angle <paramref name="turn"/>, shaped by <see cref="Family"/> and <see cref="Eccentricity"/> and at <paramref name="orbitTick"/>'s slow phase.</summary>
    public Vec2 Shape(long orbitTick, uint turn)
    {
        double radius = Offset.Length;
        if (radius <= 0 || Mode != OrbitMode.Orbit) return Offset;
        double ux = Offset.X / radius, uy = Offset.Y / radius;

        uint slow = SlowTurn(orbitTick);
        if (Family == OrbitFamily.Rosette && slow != 0)
        {
            double c = FixedAngle.CosTurn(slow), s = FixedAngle.SinTurn(slow);
            (ux, uy) = (ux * c - uy * s, ux * s + uy * c);
        }

        // A circle is an ellipse only of eccentricity zero, and a breathing one owes that to this rather than to
        // arriving here as a distinct family: one ellipse is then one value wherever it is reached.
        double e = Family == OrbitFamily.Breathing ? Eccentricity * (0.5 + 0.5 * FixedAngle.CosTurn(slow)) : Eccentricity;
        // The formula below also lands on the offset when the turn is zero, since semiMajor*(1-e)
        // equals radius; returning it directly keeps rounding off that point.
        if (turn == 0) return new Vec2(ux * radius, uy * radius);
        // The offset is the periapsis, so e must stay below 1 for these to be finite. With radius
        // 1 and e 0.5, semiMajor is 2 and semiMinor about 1.732.
        double semiMajor = radius / (1 - e), semiMinor = semiMajor * Math.Sqrt(1 - e * e);
        // The turn acts as the eccentric anomaly with the parent at a focus: at half a turn, along
        // is -2 - 1 = -3, the apoapsis.
        double along = semiMajor * FixedAngle.CosTurn(turn) - semiMajor * e, beside = semiMinor * FixedAngle.SinTurn(turn);
        // Rotates the ellipse's own axes so its major axis lies along the unit direction of the
        // offset.
        return new Vec2(ux * along - uy * beside, uy * along + ux * beside);
    }

    /// <summary>Farthest the body is from its parent, the bound a viewer sizes a scene's view by. <see cref="Offset"/>'s length when it is not on an orbit.</summary>
    public double Apoapsis => Mode != OrbitMode.Orbit ? Offset.Length : Offset.Length * (1 + Eccentricity) / (1 - Eccentricity);
}

/// <summary>
/// A body list's orbits as a piece that can be asked where it is now and for the record it leaves.
/// </summary>
public sealed class OrbitTable
{
    private readonly Orbit[] _orbits;
    private readonly int[] _parent;
    private readonly Vec2[] _epoch;

    internal OrbitTable(Orbit[] orbits, int[] parent, Vec2[] epoch)
    {
        _orbits = orbits;
        _parent = parent;
        _epoch = epoch;
        Moves = orbits.Any(o => o.Mode == OrbitMode.Orbit);
    }

    public IReadOnlyList<Orbit> Orbits => _orbits;

    /// <summary>Whether anything here moves at all; false means every position holds at its epoch whatever the tick.</summary>
    public bool Moves { get; }

    public int Count => _orbits.Length;

    /// <summary>Every position at this <paramref name="orbitTick"/>, the parent placed before what rides on it.</summary>
    public Vec2[] PositionsAt(long orbitTick)
    {
        var into = new Vec2[_orbits.Length];
        Fill(orbitTick, into);
        return into;
    }

    /// <summary>Every position at this <paramref name="orbitTick"/> into <paramref name="into"/>, resolving parents before what rides on them.</summary>
    public void Fill(long orbitTick, Span<Vec2> into)
    {
        if (!Moves)
        {
            // into must be at least Count long here and below.
            _epoch.CopyTo(into);
            return;
        }

        // A turn is a few integer operations each, so a list a few thousand body long answers well inside a frame.
        Span<bool> done = _orbits.Length <= 256 ? stackalloc bool[_orbits.Length] : new bool[_orbits.Length];
        // Starts every mark false even where locals are not zero-initialised.
        done.Clear();
        for (int i = 0; i < _orbits.Length; i++) Place(i, orbitTick, into, done);
    }

    private Vec2 Place(int i, long orbitTick, Span<Vec2> into, Span<bool> done)
    {
        if (done[i]) return into[i];

        Orbit orbit = _orbits[i];
        int parent = _parent[i];
        // The parent is resolved first, and it resolves its own parent, so the grandparent's slot
        // is filled before Aligned reads it.
        Vec2 parentPos = parent < 0 ? Vec2.Zero : Place(parent, orbitTick, into, done);

        Vec2 at = orbit.Mode switch
        {
            OrbitMode.Orbit => parentPos + orbit.Local(orbitTick),
            OrbitMode.Attached when parent >= 0 => Aligned(parentPos, into, parent, orbit.Offset),
            _ => parent < 0 ? _epoch[i] : parentPos + orbit.Offset,
        };

        // When nothing from this body to the root has moved at this tick, it holds its epoch position.
        if (at != _epoch[i] && HoldsEpoch(i, orbitTick)) at = _epoch[i];

        into[i] = at;
        done[i] = true;
        return at;
    }

    /// <summary>Whether no body from <paramref name="i"/> to the root reports a different position at <paramref name="orbitTick"/> than at epoch.</summary>
    private bool HoldsEpoch(int i, long orbitTick)
    {
        for (int n = i; n >= 0; n = _parent[n])
            if (_orbits[n].MovedAt(orbitTick)) return false;
        return true;
    }

    /// <summary>The body's local offset, lined up with how its parent now holds itself rather than pointing at it.</summary>
    private Vec2 Aligned(Vec2 parentPos, Span<Vec2> positions, int parent, Vec2 offset)
    {
        int grandparent = _parent[parent];
        Vec2 grand = grandparent < 0 ? Vec2.Zero : positions[grandparent];
        Vec2 toward = parentPos - grand; // from the grandparent to the body's parent: which way it now holds itself
        Vec2 baseline = _orbits[parent].Offset;

        // direction(toward) expressed through the baseline's own directions, rotated onto the offset
        double tn = toward.Length, bn = baseline.Length;
        // With no direction to measure, the offset is used unturned.
        if (tn <= 0 || bn <= 0) return parentPos + offset;
        // c and s are the cosine and sine of the angle from the baseline to toward. With baseline
        // (1,0) and toward (0,2), c is 0 and s is 1, turning the offset (1,0) to (0,1).
        double c = (toward.X * baseline.X + toward.Y * baseline.Y) / (tn * bn);
        double s = (baseline.X * toward.Y - baseline.Y * toward.X) / (tn * bn);
        return parentPos + new Vec2(offset.X * c - offset.Y * s, offset.X * s + offset.Y * c);
    }

    /// <summary>
    /// Canonical drift mix over kind, parent, position and orbit: the exact integers this reads, not their looks.
    /// </summary>
    public ulong Hash()
    {
        // FNV-1a over 64 bits: these are its offset basis and prime.
        ulong h = 1469598103934665603UL;
        void Mix(ulong v) { h ^= v; h *= 1099511628211UL; }
        foreach (Orbit o in _orbits)
        {
            Mix((byte)o.Mode);
            Mix(o.Parent);
            // Raw bits, so 0.0 and -0.0 hash differently.
            Mix((ulong)BitConverter.DoubleToInt64Bits(o.Offset.X));
            Mix((ulong)BitConverter.DoubleToInt64Bits(o.Offset.Y));
            Mix((ulong)o.PeriodTicks);
            Mix(o.Retrograde ? 1UL : 0);
            Mix((ulong)BitConverter.DoubleToInt64Bits(o.Eccentricity));

            // Only when it says something, so a body with no such family hashes as it always did.
            if (o.Family != OrbitFamily.Ellipse)
            {
                // A tag with the family folded in goes ahead of the extra fields.
                Mix(0x464D4C59UL ^ (byte)o.Family);
                Mix((ulong)o.SlowTicks);
            }
        }
        return h;
    }
}
