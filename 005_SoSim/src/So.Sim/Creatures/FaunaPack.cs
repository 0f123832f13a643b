using System;
using System.Collections.Generic;

namespace So.Sim.Creatures;

/// <summary>
/// One site's wildlife: the bodies living at a place, all driven from the site's seed so that every
/// peer stepping the same site at the same moments arrives at the same state.
/// </summary>
public sealed partial class FaunaPack
{
    private FaunaBody[] _bodies;
    private SplitMix _rng;

    public const double FireCone = 0.97;

    public FaunaSite Site { get; private set; }
    public FaunaSpecies Species => Site.Species;
    /// <summary>
    /// Species is read through Site, so every later read picks up the tuned values, but bodies keep
    /// the count, sizes and health they already have.
    /// </summary>
    public void Retune(FaunaSpecies tuned) => Site = Site with { Species = tuned };
    public long Tick { get; private set; }
    public ReadOnlySpan<FaunaBody> Bodies => _bodies;
    public int Count => _bodies.Length;

    /// <summary>
    /// Members per body for a swarm, drawn once at spawn; zero for every other kind.
    /// </summary>
    public int Members { get; }

    /// <summary>Where the bodies live, rest and wander; spawn position by default.</summary>
    public Vec2 Home { get; set; }

    public double Floor { get; set; }

    public bool Passive { get; set; }

    /// <summary>
    /// Set a body's health to a share of its species' full health.
    /// </summary>
    public void SetHealthShare(uint body, double share)
    {
        // Changes every body carrying the id; an unknown id changes nothing.
        for (int i = 0; i < _bodies.Length; i++)
            if (_bodies[i].Id == body)
                _bodies[i].Health = Species.Health * share;
    }

    public FaunaPack(FaunaSite site, long startTick, Vec2? home = null)
    {
        Site = site;
        Tick = startTick;
        Home = home ?? site.At;
        var sp = site.Species;
        // The draw order is part of the shared state: count, then members, then for each body its
        // home point, seed and size. Moving or adding a draw shifts every value after it.
        _rng = new(SplitMix.Mix(site.Seed, 64010UL, 0UL));
        // Count is an inclusive pair and needs Count[1] >= Count[0]. For example, {2, 4} gives 2 +
        // r % 3, which is 2 to 4; equal bounds always give Count[0].
        int n = sp.Count[0] + (int)(_rng.Next() % (ulong)(sp.Count[1] - sp.Count[0] + 1));
        Members = sp.Kind == FaunaKind.Swarm
            ? sp.Members[0] + (int)(_rng.Next() % (ulong)(sp.Members[1] - sp.Members[0] + 1))
            : 0;
        _bodies = new FaunaBody[n];
        var initial = new Vec2(Math.Cos(site.Facing), Math.Sin(site.Facing));
        for (int i = 0; i < n; i++)
        {
            // The first body starts exactly at Home. The rest start within half the home radius,
            // and that point is drawn before the body's own seed and size.
            var p = i == 0 ? Home : PointHome(0.5);
            _bodies[i] = new FaunaBody
            {
                Id = (uint)(i + 1),
                Seed = (uint)(_rng.Next() & 0xFFFFFFFFUL),
                Position = p,
                Facing = initial,
                Size = sp.Size[0] + (sp.Size[1] - sp.Size[0]) * _rng.NextDouble(),
                Health = sp.Health,
                State = sp.SpawnSeconds > 0 ? FaunaState.Spawn : FaunaState.Idle,
                Since = startTick,
                Target = p,
            };
        }
    }

    /// <summary>
    /// Where a body's lure sits: ahead of it along its facing for the lure-bearing kind, its own
    /// position for every other kind.
    /// </summary>
    public Vec2 LampOf(in FaunaBody b)
        => Species.Kind != FaunaKind.Lure ? b.Position : b.Position + b.Facing * Species.LureOffset;

    /// <summary>
    /// How far this body reaches: the swarm's cloud or half the body's size, plus the species' reach.
    /// </summary>
    public double ReachOf(in FaunaBody b)
        => (Species.Kind == FaunaKind.Swarm ? Species.Cloud : b.Size * 0.5) + Species.Reach;

    /// <summary>
    /// True once every body of this site is dead.
    /// </summary>
    public bool Spent
    {
        get
        {
            // An empty pack has no living body, so it counts as spent from the start.
            var b = _bodies;
            for (int i = 0; i < b.Length; i++)
                if (b[i].State != FaunaState.Dead) return false;
            return true;
        }
    }

    /// <summary>
    /// Take a specific body off the field outright, marking it gone, and report it as taken by the ship.
    /// </summary>
    public void Remove(uint body, uint ship, List<FaunaEvent>? events = null)
    {
        // Already-dead bodies are skipped, so removing one twice raises no second Taken event.
        for (int i = 0; i < _bodies.Length; i++)
            if (_bodies[i].Id == body && _bodies[i].State != FaunaState.Dead)
            {
                _bodies[i].State = FaunaState.Dead;
                _bodies[i].Gone = true;
                _bodies[i].Since = Tick;
                _bodies[i].Velocity = Vec2.Zero;
                events?.Add(new FaunaEvent(FaunaEventKind.Taken, body, ship, 0));
            }
    }

    /// <summary>
    /// Bring a dead body that is not gone back at full health at the given point.
    /// </summary>
    public bool Revive(uint body, Vec2 at)
    {
        for (int i = 0; i < _bodies.Length; i++)
        {
            ref FaunaBody b = ref _bodies[i];
            // Bodies marked Gone, whether removed or boarded, are never revived.
            if (b.Id == body && b.State == FaunaState.Dead && !b.Gone)
            {
                b.State = Species.SpawnSeconds > 0 ? FaunaState.Spawn : FaunaState.Idle;
                b.Since = Tick;
                b.Until = 0;
                b.Health = Species.Health;
                b.Position = at;
                b.Velocity = Vec2.Zero;
                b.Target = at;
                b.Prey = b.KilledBy = 0;
                b.ActTicks = 0;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a ship is perceived at all — inside the scaled sense radius, and showing whatever this
    /// species senses by.
    /// </summary>
    private bool Senses(in FaunaBody b, in FaunaShip s, double factor)
    {
        var sp = Species;
        if (s.Hidden) return false;
        // A marked ship is sensed from twice as far; a grudge triples the range for a species that remembers.
        double m = sp.Sense * factor * (s.Marked ? 2 : 1) * (s.Grudge && sp.Remembers ? 3 : 1);
        var gap = s.Position - b.Position;
        // The squared distance is compared with the squared radius, so no square root is taken.
        if (gap.LengthSquared > m * m) return false;
        return sp.SenseBy switch
        {
            FaunaSense.Presence => true,
            FaunaSense.Heat => s.Thrusting,
            FaunaSense.Emission => s.Emission > sp.SenseLevel,
            FaunaSense.Fast => (gap = s.Velocity).LengthSquared > sp.SenseLevel * sp.SenseLevel,
            FaunaSense.Slow => (gap = s.Velocity).LengthSquared < sp.SenseLevel * sp.SenseLevel,
            FaunaSense.Cargo => s.Ore > sp.SenseLevel,
            _ => false,
        };
    }

    /// <summary>
    /// The grip is kept at GripMetres from the ship's centre, stored as (along the nose, along the
    /// right beam). For example, with the nose at (1,0), a body 10 m off at (0,10) and GripMetres
    /// 4, the local vector is (0,4) and Grip is (0,4).
    /// </summary>
    private void Grip(ref FaunaBody b, in FaunaShip prey, long tick, List<FaunaEvent> events, FaunaCling c)
    {
        // Store the grip in the ship's own frame so it can be reconstructed every tick as the ship moves
        // and rotates.
        var nose = prey.Nose.Length > 1e-9 ? prey.Nose * (1 / prey.Nose.Length) : b.Facing;
        var delta = b.Position - prey.Position;
        double d = delta.Length;
        // A body sitting exactly on the ship's centre grips at the nose instead.
        var local = d > 1e-6 ? delta * (c.GripMetres / d) : nose * c.GripMetres;
        // X is dot(local, nose) and Y is dot(local, right), which StepCling turns back into a
        // world position.
        b.Grip = new Vec2(local.X * nose.X + local.Y * nose.Y, -local.X * nose.Y + local.Y * nose.X);
        b.Clung = prey.Id;
        b.Open = false;
        b.CycleSince = tick;
        b.ShakeTicks = 0;
        b.LastAct = tick;
        events.Add(new FaunaEvent(FaunaEventKind.Clung, b.Id, prey.Id, 0));
    }

    /// <summary>
    /// What a gripping body does each tick: ride the ship where it grabbed it, check whether it has
    /// been boarded or shaken off, and run its closed/open cycle against the ship.
    /// </summary>
    private void StepCling(ref FaunaBody b, ReadOnlySpan<FaunaShip> ships, long tick, List<FaunaEvent> events,
        FaunaCling c)
    {
        var sp = Species;
        // A ship that is not among those in reach counts as gone.
        int idx = Find(ships, b.Clung);
        if (idx < 0)
        {
            // The ship is gone: let go.
            b.Clung = 0;
            b.Open = false;
            GiveUp(ref b, tick, events, 0);
            return;
        }
        var prey = ships[idx];
        // It holds to where it grabbed the ship, measured along the hull's length and beam unit vectors.
        var nose = prey.Nose.Length > 1e-9 ? prey.Nose * (1 / prey.Nose.Length) : new Vec2(0, 1);
        var right = new Vec2(-nose.Y, nose.X);
        b.Position = prey.Position + nose * b.Grip.X + right * b.Grip.Y;
        // End the step moving with the ship.
        b.Velocity = prey.Velocity;
        // Turn to face the ship it is holding.
        var between = prey.Position - b.Position;
        if (between.Length > 1e-6) b.Facing = Turn(b.Facing, between * (1 / between.Length), 0.2);
        // Worn down to the boarding share of its base health, the body is boarded and removed.
        if (c.BoardShare > 0 && b.Health <= sp.Health * c.BoardShare + 1e-9)
        {
            events.Add(new FaunaEvent(FaunaEventKind.Boarded, b.Id, prey.Id, 0));
            b.State = FaunaState.Dead;
            b.Gone = true;
            b.Since = tick;
            b.Velocity = Vec2.Zero;
            return;
        }
        // Only consecutive hard-burn ticks count; a single tick without one resets the shake to
        // zero.
        b.ShakeTicks = prey.HardBurn ? b.ShakeTicks + 1 : 0;
        if (b.ShakeTicks >= sp.Ticks(c.ShakeSeconds))
        {
            events.Add(new FaunaEvent(FaunaEventKind.Shaken, b.Id, prey.Id, 0));
            b.Clung = 0;
            b.Open = false;
            b.ShakeTicks = 0;
            b.Since = tick - sp.Ticks(sp.Windup);
            b.LastSensed = tick;
            // The body cannot grip again until the regrip period has passed.
            b.Until = tick + sp.Ticks(c.RegripSeconds);
            // It leaves on the ship's own momentum, pushed clear behind the hull.
            b.Velocity = prey.Velocity - nose * 80;
            return;
        }
        long elapsed = tick - b.CycleSince;
        if (!b.Open)
        {
            // Equality fires the tell exactly once, on the tick that leaves OpenTell seconds
            // before opening.
            if (elapsed == sp.Ticks(c.ClosedSeconds - c.OpenTell))
                events.Add(new FaunaEvent(FaunaEventKind.Opening, b.Id, prey.Id, c.OpenTell));
            if (elapsed >= sp.Ticks(c.ClosedSeconds))
            {
                b.Open = true;
                b.CycleSince = tick;
                events.Add(new FaunaEvent(FaunaEventKind.Opened, b.Id, prey.Id, 0));
            }
            else if (tick - b.LastAct >= sp.Ticks(c.DrillEvery))
            {
                b.LastAct = tick;
                events.Add(new FaunaEvent(FaunaEventKind.Drill, b.Id, prey.Id, c.DrillDamage));
            }
        }
        else if (elapsed >= sp.Ticks(c.OpenSeconds))
        {
            b.Open = false;
            b.CycleSince = tick;
            b.LastAct = tick;
            events.Add(new FaunaEvent(FaunaEventKind.Act, b.Id, prey.Id, sp.Damage));
            events.Add(new FaunaEvent(FaunaEventKind.Shut, b.Id, prey.Id, 0));
        }
    }

    private static bool AnyGrudge(ReadOnlySpan<FaunaShip> ships)
    {
        foreach (var s in ships) if (s.Grudge) return true;
        return false;
    }

    /// <summary>
    /// Send the named body fleeing from a point, unless it is already fleeing or dead.
    /// </summary>
    public void Sate(uint body, Vec2 from, uint ship)
    {
        for (int i = 0; i < _bodies.Length; i++)
        {
            ref var b = ref _bodies[i];
            if (b.Id == body
                && b.State is not (FaunaState.Flee or FaunaState.Dead))
                Flee(ref b, from, ship, Tick);
        }
    }

    private void StartHunt(ref FaunaBody b, uint prey, long tick, List<FaunaEvent> events)
    {
        b.State = FaunaState.Hunt;
        b.Since = tick;
        b.Prey = prey;
        b.LastSensed = tick;
        // LastAct is set back one full ActEvery period, as if the last act had happened that long
        // ago.
        b.LastAct = tick - Species.Ticks(Species.ActEvery);
        b.ActTicks = 0;
        events.Add(new FaunaEvent(FaunaEventKind.Telegraph, b.Id, prey, 0));
        // With no windup the strike follows the telegraph at once.
        if (Species.Windup <= 0) events.Add(new FaunaEvent(FaunaEventKind.Strike, b.Id, prey, 0));
    }

    /// <summary>
    /// Give up on a ship, rest, and pick a point near home to wait at.
    /// </summary>
    private void GiveUp(ref FaunaBody b, long tick, List<FaunaEvent> events, uint prey)
    {
        if (prey != 0) events.Add(new FaunaEvent(FaunaEventKind.Lost, b.Id, prey, 0));
        b.State = FaunaState.Idle;
        b.Since = tick;
        b.Until = tick + Species.Ticks(Species.RestSeconds);
        b.Prey = 0;
        b.Target = PointHome(0.9);
    }

    private void Flee(ref FaunaBody b, Vec2 from, uint threat, long tick)
    {
        var away = b.Position - from;
        double l = away.Length;
        // A body standing on the threat point runs out backwards, opposite its facing.
        var dir = l > 1e-6 ? away * (1 / l) : (b.Facing * -1);
        // The run is never shorter than 200 metres.
        b.State = FaunaState.Flee;
        b.Since = tick;
        b.Until = tick + Species.Ticks(Species.FleeSeconds);
        b.Prey = threat;
        // With FleeSpeed 10 and FleeSeconds 5 the run would be 50, so the target is 200 away.
        b.Target = b.Position + dir * Math.Max(200d, Species.FleeSpeed * Species.FleeSeconds);
    }

    /// <summary>
    /// Rotate <paramref name="from"/> toward <paramref name="to"/> by the given rate, renormalised.
    /// </summary>
    private static Vec2 Turn(Vec2 from, Vec2 to, double rate)
    {
        // This is a linear blend, not a true rotation: a rate of 0.2 moves a fifth of the way.
        // Opposite vectors blend to zero, and then the result is simply `to`.
        var v = from + (to - from) * rate;
        double l = v.Length;
        return l > 1e-9 ? v * (1 / l) : to;
    }

    private static Vec2 Toward(Vec2 from, Vec2 to, double speed, double slowRadius)
    {
        var d = to - from;
        double l = d.Length;
        if (l < 1e-6 || speed <= 0) return Vec2.Zero;
        // The body moves at full speed outside slowRadius and slows linearly inside it. For
        // example, speed 10, slowRadius 50 and a target 25 away give 5. A slowRadius of 0 keeps
        // full speed right up to the point.
        return d * (Math.Min(speed, speed * l / slowRadius) / l);
    }

    /// <summary>A point inside the site's home radius, by rejection sampling in the unit disc.</summary>
    private Vec2 PointHome(double share)
    {
        double a, b;
        // The number of draws here varies from call to call, but it depends only on the rng state,
        // so every peer consumes the same amount.
        do { a = _rng.NextDouble() * 2 - 1; b = _rng.NextDouble() * 2 - 1; }
        while (a * a + b * b > 1);
        // share scales the home radius: 0.5 at spawn and 0.9 when resting.
        return Home + new Vec2(a, b) * (Species.Home * share);
    }

    /// <summary>Whether this body yields its species' reward, decided by its seed.</summary>
    public bool Yields(in FaunaBody b)
    {
        var r = Species.Reward;
        return r is not null
            && (SplitMix.Mix(b.Seed, 24125UL, 0) >> 11) * (1.0 / (1UL << 53)) < r.Chance;
    }

    /// <summary>
    /// Determinism probe: position, velocity, health, state and grip per body, in index order.
    /// </summary>
    public ulong Hash()
    {
        // The rng state is included, so a difference in draw counts shows up even while every body
        // still agrees.
        ulong h = SplitMix.Mix((ulong)Tick, _rng.State, (ulong)_bodies.Length);
        foreach (var b in _bodies)
        {
            h = SplitMix.Mix(h, (ulong)BitConverter.DoubleToInt64Bits(b.Position.X), (ulong)BitConverter.DoubleToInt64Bits(b.Position.Y));
            h = SplitMix.Mix(h, (ulong)BitConverter.DoubleToInt64Bits(b.Velocity.X), (ulong)BitConverter.DoubleToInt64Bits(b.Velocity.Y));
            h = SplitMix.Mix(h, (ulong)BitConverter.DoubleToInt64Bits(b.Health), ((ulong)b.State << 56) ^ (ulong)b.Since ^ ((ulong)b.Prey << 32));
            // Grip state is mixed in only for clinging bodies.
            if (b.Clung != 0) h = SplitMix.Mix(h, b.Clung, (b.Open ? 1UL : 0UL) ^ ((ulong)b.CycleSince << 1));
        }
        return h;
    }
}
