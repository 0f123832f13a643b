using System.Collections.Generic;
using System.Numerics;
using So.Client.Gfx;
using So.Client.Mining;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;

namespace So.Client;

// Cosmetic detail: a pooled world-space particle layer. Mining dust and steam;
// weapon charge streaks; storm arcs and void wisps; damage smoke, embers and
// flakes; heat glow; rock and ship impact; wreckage; and the breakup of dying
// asteroids.
//
// Nothing here is gameplay. The caller hands in the state it already has (who
// is drilling, how hard, where the impact was) and this invents the rest.
//
// The pool overwrites the oldest particle when it is full, so a burst can
// never grow a per-frame allocation.
internal sealed class DetailFx
{
    public const int Capacity = 1200;

    readonly Particle[] _particles = new Particle[Capacity];
    private enum Kind : byte
    {
        // Solid, lit: mesh chips and flakes the renderer draws.
        Chip = 0,
        Flake = 5,
        // Soft puffs.
        Dust = 1, Steam = 2, Vapour = 3, Smoke = 6, HeatGlow = 8, Arc = 9,
        StormGlow = 10, Charge = 11, VoidWisp = 12,
        // Sprites and streaks.
        Spark = 4, Ember = 7, VoidMote = 13,
    }
    struct Particle
    {
        public Kind Kind;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Age, Life, Size, Grow;
        public float Spin, Seed;
        public Vector3 Axis;
        public OreType Ore;
        // Host material (0 unknown) for the chip variant.
        public byte Host;
        // Charges only: the beam's colour, which the pool has nowhere else to keep.
        public Vector3 Tint;
    }

    uint _rng = 0x9E3779B9;
    readonly Dictionary<uint, float> _carry = new();

    static byte HostOf(uint rockId, OreType ore)
        => rockId != 0 ? (byte)RockMix.HostFor(rockId, Ores.IsIce(ore), RockMix.Current) : (byte)0;

    public int Count => _count;

    /// <summary>
    /// xorshift32. The state must never be zero, because zero maps to zero forever. The low 24 bits
    /// over 2^24 give a value in [0, 1) that fits a float exactly.
    /// </summary>
    float Rand() { _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5; return (_rng & 0xFFFFFF) / 16777216f; }
    float Range(float lo, float hi) => lo + (hi - lo) * Rand();

    Vector3 RandomUnit()
    {
        // A uniform z in [-1, 1] with a uniform angle spreads points evenly over the unit sphere,
        // so the result always has length 1.
        var z = Range(-1, 1); var a = Rand() * System.MathF.Tau;
        var r = System.MathF.Sqrt(1 - z * z);
        return new Vector3(r * System.MathF.Cos(a), z, r * System.MathF.Sin(a));
    }

    // How many whole particles this emitter is owed this frame. The remainder
    // is carried, so a 20/s stream is exactly 20/s whatever the frame rate;
    // the table is cleared once it grows past 4096 so stale emitters cannot
    // pile up.
    int Due(uint emitter, float perSecond, float dt)
    {
        // Clearing drops every carried fraction at once, so each live stream can lose up to one
        // particle. The rate is only exact between clears.
        if (_carry.Count > 4096) _carry.Clear();
        var owed = _carry.GetValueOrDefault(emitter) + perSecond * dt;
        var whole = (int)owed; _carry[emitter] = owed - whole;
        // The cap keeps one long frame from flooding the pool. Whole particles above 32 are
        // dropped, not carried: owed 40.5 returns 32 and carries only 0.5. At 20/s and dt 0.016,
        // each frame owes 0.32, so a particle comes every third or fourth frame.
        return System.Math.Min(whole, 32);
    }

    int Add(Kind kind, Vector3 at, Vector3 velocity, float size, float life,
            float grow = 0f, OreType ore = OreType.SilicaSand, byte host = 0,
            Vector3 tint = default)
    {
        int slot;
        // Slots fill in order until the pool is full; after that each new particle advances
        // _overwrite and replaces whatever sits there. Update's swap-remove reorders the array, so
        // the replaced slot is not always the oldest particle. Once particles die, _count drops
        // and new ones go back to the end.
        if (_count < Capacity) slot = _count++;
        else slot = _overwrite = (_overwrite + 1) % Capacity;
        _particles[slot] = new Particle
        {
            Kind = kind, Position = at, Velocity = velocity, Size = size,
            Life = life, Grow = grow, Ore = ore, Host = host, Tint = tint,
            Axis = RandomUnit(), Spin = Range(1.5f, 7f) * (Rand() < 0.5f ? -1 : 1),
            Seed = Rand() * 100f,
        };
        return slot;
    }

    // The sim's horizontal plane rides on world Z, altitude on Y.
    public static Vector3 World(Vec2 p, float height) => new((float)p.X, height, (float)(-p.Y));

    int _count, _overwrite;

    // Chips, dust and sparks where a beam bites; steam and vapour off ice;
    // extra flakes and dust off crystal.
    public void Mining(uint emitter, Vec2 hit, Vec2 outward, OreType ore, double rockRadius, float dt,
                       uint rockId = 0)
    {
        var host = HostOf(rockId, ore);

        var point = World(hit, 1.2f);
        // The fixed 0.45 lift tilts the spray above the plane. It also means the vector is never
        // zero-length, so Normalize never divides by zero.
        var away = Vector3.Normalize(new Vector3((float)outward.X, 0.45f, (float)(-outward.Y)));
        // Radius 25 gives 1.0. Radius 10 would give 0.4 and is raised to 0.6; radius 50 is held to
        // 1.4.
        var scale = System.Math.Clamp((float)rockRadius / 25f, 0.6f, 1.4f);

        if (Ores.IsIce(ore))
        {
            // Keys emitter*4 + 0..3 give each stream of one beam its own carry. Ice and rock share
            // the same keys, and only one branch runs per call.
            for (var n = Due(emitter * 4, 28f, dt); n-- > 0;)
                Add(Kind.Steam, point + RandomUnit() * 0.6f,
                    (Vector3.Normalize(away + RandomUnit() * 0.35f) * Range(16f, 30f)
                     + RandomUnit() * 3f) * scale, Range(1.0f, 1.8f) * scale,
                    Range(1.4f, 2.4f), Range(5f, 9f));

            for (var n = Due(emitter * 4 + 1, 7f, dt); n-- > 0;)
                Add(Kind.Vapour, point + RandomUnit() * 1.5f,
                    away * Range(5f, 11f) + new Vector3(0f, Range(1.5f, 3.5f), 0f) + RandomUnit() * 2f,
                    Range(2.5f, 4f) * scale, Range(3.5f, 5.5f), Range(3f, 5f));

            // Wet chips, little and short-lived; the mass goes into the vapour.
            for (var n = Due(emitter * 4 + 2, 4f, dt); n-- > 0;)
                Add(Kind.Chip, point, (away * Range(6f, 12f) + RandomUnit() * 5f) * scale,
                    Range(0.35f, 0.8f) * scale, Range(1.0f, 1.8f), 0f, ore, host);

            // Ice emits only steam, vapour and wet chips; the rock dust, sparks and crystal extras
            // below never run for it.
            return;
        }

        for (var n = Due(emitter * 4, 16f, dt); n-- > 0;)
        {
            // away has length 1 and the jitter is at most 0.65, so the sum is never zero before
            // Normalize.
            var dir = Vector3.Normalize(away + RandomUnit() * 0.65f);
            Add(Kind.Chip, point + RandomUnit() * 0.4f, dir * Range(5f, 16f) * scale,
                Range(0.4f, 1.3f) * scale, Range(1.6f, 3.2f), 0f, ore, host);
        }

        for (var n = Due(emitter * 4 + 1, 9f, dt); n-- > 0;)
            Add(Kind.Dust, point + RandomUnit() * 0.8f,
                (away * Range(3f, 9f) + RandomUnit() * 2.5f) * scale, Range(1.2f, 2.2f) * scale,
                Range(1f, 2f), Range(2.5f, 4.5f));

        for (var n = Due(emitter * 4 + 2, 5f, dt); n-- > 0;)
            Add(Kind.Spark, point, (away * Range(14f, 30f) + RandomUnit() * 8f) * scale,
                Range(0.15f, 0.3f), Range(0.15f, 0.35f));

        if (Ores.IsCrystal(ore))
        {
            for (var n = Due(emitter * 4 + 3, 14f, dt); n-- > 0;)
                Add(Kind.Flake, point + RandomUnit() * 0.6f,
                    Vector3.Normalize(away + RandomUnit() * 0.9f) * Range(4f, 12f) * scale,
                    Range(0.12f, 0.3f) * scale, Range(2f, 3.5f));

            // The offset keeps crystal dust on a different carry than the crystal flakes, which
            // already use +3. The uint addition wraps.
            for (var n = Due(emitter * 4 + 3 + 0x40000000, 6f, dt); n-- > 0;)
                Add(Kind.Dust, point + RandomUnit(),
                    (away * Range(2f, 6f) + RandomUnit() * 3f) * scale,
                    Range(1.6f, 2.8f) * scale, Range(1.6f, 2.6f), Range(3f, 5f));
        }
    }

    // Charging at the nose, ramping with the charge: streaks start around the
    // nose, fly into it within their life and ride the ship's motion.
    public void Charge(uint emitter, Vec2 at, Vec2 velocity, Vector3 colour, float charge, float size,
                       float dt)
    {
        if (charge <= 0f) return;
        var noseAt = World(at, 1.0f);
        var flow = new Vector3((float)velocity.X, 0f, (float)(-velocity.Y));
        // The rate is 30/s at zero charge and 120/s at full charge, times size.
        for (var n = Due(emitter, (30f + 90f * charge) * size, dt); n-- > 0;)
        {
            // Squashing Y flattens the ring around the nose. Normalize restores a unit length, so
            // start stays Range(1.4, 3.0) * size from the nose.
            var away = RandomUnit(); away.Y *= 0.35f;
            var start = noseAt + Vector3.Normalize(away) * Range(1.4f, 3.0f) * size;
            var life = Range(0.1f, 0.2f);

            // The speed carries each streak from its start to the nose in exactly its life, on top
            // of the ship's motion; damping makes it fall a little short. Size runs from 0.6x at
            // zero charge to 1.0x at full charge.
            int slot = Add(Kind.Charge, start, flow + (noseAt - start) / life,
                Range(0.1f, 0.2f) * size * (0.6f + 0.4f * charge), life,
                tint: colour);
            // The streak stretches along its own travel toward the nose.
            _particles[slot].Axis = (noseAt - start) / life;
        }
    }

    // The launch puff: a vapour burst and a spray of sparks along the launch direction.
    public void Launch(Vec2 at, Vec2 velocity, Vec2 @out, float size = 1f)
    {
        var point = World(at, 1.2f);
        var flow = new Vector3((float)velocity.X, 0f, (float)(-velocity.Y));
        var outward = new Vector3((float)@out.X, 0f, (float)(-@out.Y));
        for (var n = 0; n < 7; n++)
            Add(Kind.Vapour, point + RandomUnit() * 0.6f * size,
                flow + (outward * Range(4f, 10f) + RandomUnit() * 3f) * size,
                Range(1.2f, 2.2f) * size, Range(0.8f, 1.4f), Range(3f, 5f) * size);
        for (var n = 0; n < 6; n++)
            Add(Kind.Spark, point, flow + Vector3.Normalize(outward + RandomUnit() * 0.35f)
                * Range(30f, 60f) * size, Range(0.15f, 0.3f), Range(0.15f, 0.3f));
    }

    // An asteroid worked down to nothing: a cloud of chips flung from where its
    // body was, and a wash of dust on top.
    public void Breakup(AsteroidView rock)
    {
        // The radius is floored at 1.5 so tiny rocks still throw visible debris. The centre sits
        // below the plane at 0.6 of the radius.
        var radius = (float)System.Math.Max(rock.Radius, 1.5);
        var center = World(rock.Position, -radius * 0.6f);
        var icy = Ores.IsIce(rock.Ore);

        // Three chips per unit of radius, between 10 and 36: radius 5 gives 15, and radius 1.5
        // gives 10.
        var chips = (int)System.Math.Clamp(radius * 3f, 10f, 36f);
        for (var n = 0; n < chips; n++)
        {
            // Y is forced into 0.1..0.7 so every chip leaves upward.
            var dir = RandomUnit(); dir.Y = System.MathF.Abs(dir.Y) * 0.6f + 0.1f;
            dir = Vector3.Normalize(dir);
            Add(Kind.Chip, center + dir * radius * 0.5f, dir * Range(4f, 13f),
                Range(0.25f, 0.55f) * radius, Range(2.5f, 5f), 0f, rock.Ore,
                HostOf(rock.Id, rock.Ore));
        }

        for (var n = 0; n < 10; n++)
        {
            var dir = RandomUnit();
            Add(icy ? Kind.Vapour : Kind.Dust, center + dir * radius * 0.6f, dir * Range(2f, 6f),
                radius * Range(0.9f, 1.5f), Range(2.5f, 4.5f), Range(2f, 4f));
        }
    }

    // A rock losing a share of itself: chips, flakes and sparks flung off one
    // side with a billow of dust (steam on ice), all scaled by the square root
    // of the share lost so small increments stay gentle. A fracture adds embers
    // and dust along a seam inside the rock.
    public void Chipped(AsteroidView rock, double shareLost, bool fractured)
    {
        // The radius is floored at 1.5 so tiny rocks still throw visible debris.
        var radius = (float)System.Math.Max(rock.Radius, 1.5);
        var icy = rock.OreKnown && Ores.IsIce(rock.Ore);
        // Share 0.004 or less gives 0.4, 0.025 gives 1.0, and 0.121 or more gives 2.2. A fracture
        // multiplies after the clamp, so the value can reach 2.86.
        var yieldScale = System.Math.Clamp(
            (float)System.Math.Sqrt(System.Math.Max(shareLost, 0.004) * 40), 0.4f, 2.2f)
            * (fractured ? 1.3f : 1f);

        // Outer dust + debris, weighted to one random side.
        var angle = Rand() * System.MathF.Tau;
        // The 0.25 Y makes this vector longer than 1, so adding a unit jitter below can never
        // cancel it to zero.
        var away = new Vector3(System.MathF.Cos(angle), 0.25f, System.MathF.Sin(angle));
        var at = World(rock.Position, 0.6f) + away * radius * 0.9f;
        // Host material for the chips (0 while unknown).
        var host = HostOf(rock.Id, rock.OreKnown ? rock.Ore : OreType.SilicaSand);

        // Only the chip count is clamped to 5..16. The flake, spark and dust counts below grow
        // with the unclamped yieldScale, so a fractured 2.86 gives 22 flakes.
        var count = (int)System.Math.Clamp(5f + 6f * yieldScale, 5f, 16f);
        for (var n = 0; n < count; n++)
        {
            var dir = Vector3.Normalize(away + RandomUnit() * 0.8f);
            var size = Rand() < 0.2f ? Range(0.7f, 1.2f) : Range(0.18f, 0.55f);
            Add(Kind.Chip, at + RandomUnit() * radius * 0.15f, dir * Range(6f, 24f)
                * System.MathF.Sqrt(yieldScale), size, Range(2.2f, 4.5f), 0f,
                rock.OreKnown ? rock.Ore : OreType.SilicaSand, host);
        }

        for (var n = (int)(5f + 6f * yieldScale); n-- > 0;)
            Add(Kind.Flake, at + RandomUnit() * radius * 0.1f,
                Vector3.Normalize(away + RandomUnit()) * Range(8f, 26f),
                Range(0.15f, 0.35f), Range(1.5f, 3f));

        for (var n = (int)(4f + 6f * yieldScale); n-- > 0;)
            Add(Kind.Spark, at, Vector3.Normalize(away + RandomUnit())
                * Range(20f, 45f), Range(0.14f, 0.3f), Range(0.15f, 0.4f));

        for (var n = (int)(3f + 5f * yieldScale); n-- > 0;)
            Add(icy ? Kind.Steam : Kind.Dust, at + RandomUnit() * radius * 0.2f,
                (away * Range(3f, 9f) + RandomUnit() * 3f) * yieldScale,
                Range(1.6f, 3f) * System.MathF.Min(2f, yieldScale + 0.5f), Range(1.6f, 3.2f),
                Range(3f, 5f));

        if (!fractured)
            return;

        // The fracture: embers ringing a seam inside the rock, with dust on
        // every other one.
        var fraction = -radius * 0.3f;
        // The seam sits 0.3 radius below the plane. Embers start a full radius out from it, and
        // their Y is flattened, so they ring it.
        var seam = World(rock.Position, fraction);
        for (var n = 0; n < 18; n++)
        {
            var dir = RandomUnit(); dir.Y = System.MathF.Abs(dir.Y) * 0.4f; dir = Vector3.Normalize(dir);
            Add(Kind.Ember, seam + dir * radius, dir * Range(2f, 7f), Range(0.2f, 0.4f),
                Range(0.8f, 1.8f));
            if (n % 2 == 0)
                Add(Kind.Dust, seam + dir * radius * 1.05f, dir * Range(1f, 4f),
                    radius * Range(0.25f, 0.45f), Range(2.5f, 4f), Range(1.5f, 3f));
        }
    }

    // Damage wear on a hull below half: smoke and sparks, and below a quarter
    // embers and falling flakes too.
    public void Damaged(uint ship, Vec2 at, Vec2 velocity, float hullShare, float size, float dt)
    {
        // Nothing is emitted at half hull or above, or at a share of zero or below.
        if (hullShare >= 0.5f || hullShare <= 0f) return;
        var severe = hullShare < 0.25f;
        var point = World(at, 1.5f);
        var flow = new Vector3((float)velocity.X, 0f, (float)(-velocity.Y));
        // Spread tracks hull size so a cruiser reads bigger than a fighter.
        var scale = System.Math.Clamp(size / 16f, 0.6f, 4f);

        // Keys ship*8 + 0..3 keep smoke, sparks, embers and flakes on separate carries.
        for (var n = Due(ship * 8, severe ? 9f : 4f, dt); n-- > 0;)
            Add(Kind.Smoke, point + RandomUnit() * 2f * scale,
                flow * 0.55f + RandomUnit() * 2f + new Vector3(0f, 1.5f, 0f),
                Range(1.2f, 2f) * scale, Range(1.6f, 2.8f), Range(2f, 3.5f) * scale);

        for (var n = Due(ship * 8 + 1, severe ? 5f : 1.5f, dt); n-- > 0;)
            Add(Kind.Spark, point + RandomUnit() * 2.5f * scale, flow + RandomUnit() * Range(8f, 20f),
                Range(0.12f, 0.25f), Range(0.2f, 0.45f));

        if (!severe)
            return;

        for (var n = Due(ship * 8 + 2, 3f, dt); n-- > 0;)
            Add(Kind.Ember, point + RandomUnit() * 2f * scale,
                flow * 0.8f + RandomUnit() * 4f,
                Range(0.25f, 0.45f), Range(0.8f, 1.6f));
        for (var n = Due(ship * 8 + 3, 1.2f, dt); n-- > 0;)
            Add(Kind.Flake, point + RandomUnit() * 2.5f * scale, flow + RandomUnit() * Range(3f, 9f),
                Range(0.35f, 0.8f) * scale, Range(3f, 5f));
    }

    // Atmosphere heat: glow, embers and smoke around the hull, all growing with
    // the heat; past half heat, flakes start coming off the hull.
    public void Scorched(uint ship, Vec2 at, Vec2 velocity, float heat, float size, float dt)
    {
        if (heat <= 0f) return;
        var point = World(at, 1.5f);
        var flow = new Vector3((float)velocity.X, 0f, (float)(-velocity.Y));
        // Size 16 gives scale 1. Size 64 and above saturate at 4, and below 9.6 the scale holds at
        // 0.6.
        var scale = System.Math.Clamp(size / 16f, 0.6f, 4f);

        // Keys ship*16 + 8..15 split among heat, storm and void so each stream carries its own
        // remainder. At heat 1 the rates are 46 glow, 100 embers and 17 smoke per second. Heat is
        // not clamped above 1.
        for (var n = Due(ship * 16 + 8, 10f + 36f * heat, dt); n-- > 0;)
            Add(Kind.HeatGlow, point + RandomUnit() * 5f * scale,
                flow * 0.92f + RandomUnit() * 2f,
                Range(4f, 8f) * scale * (0.6f + 0.6f * heat),
                Range(0.3f, 0.7f));

        // Embers everywhere the hull touches heat.
        for (var n = Due(ship * 16 + 9, 16f + 84f * heat, dt); n-- > 0;)
            Add(Kind.Ember, point + RandomUnit() * 5f * scale,
                flow * 0.6f + RandomUnit() * Range(4f, 16f),
                Range(0.5f, 1.1f), Range(0.6f, 1.6f));

        // Smoke trailing behind the hull.
        for (var n = Due(ship * 16 + 10, 3f + 14f * heat, dt); n-- > 0;)
            Add(Kind.Smoke, point + RandomUnit() * 3f * scale,
                flow * 0.45f + RandomUnit() * 3f,
                Range(2f, 3.5f) * scale, Range(1.4f, 2.6f),
                Range(3f, 5f) * scale);

        // Deep in the heat, the hull starts shedding flakes.
        if (heat < 0.5f) return;
        // At heat 0.5 this starts at 2.5 flakes/s.
        for (var n = Due(ship * 16 + 11, 5f * heat, dt); n-- > 0;)
            Add(Kind.Flake, point + RandomUnit() * 3f * scale,
                flow + RandomUnit() * Range(4f, 12f),
                Range(0.4f, 0.9f) * scale, Range(2.5f, 4f));
    }

    // Storm: fast arcs and a blue glow around the hull, denser as the storm rises.
    public void Lashed(uint ship, Vec2 at, Vec2 velocity, float storm, float size, float dt)
    {
        if (storm <= 0f) return;
        var point = World(at, 1.5f);
        var flow = new Vector3((float)velocity.X, 0f, (float)(-velocity.Y));
        var scale = System.Math.Clamp(size / 16f, 0.6f, 4f);

        for (var n = Due(ship * 16 + 12, 30f + 130f * storm, dt); n-- > 0;)
            Add(Kind.Arc, point + RandomUnit() * 6f * scale,
                flow + RandomUnit() * Range(40f, 110f),
                Range(0.35f, 0.8f), Range(0.08f, 0.22f));

        for (var n = Due(ship * 16 + 13, 2f + 12f * storm, dt); n-- > 0;)
            Add(Kind.StormGlow, point + RandomUnit() * 7f * scale,
                flow, Range(5f, 11f) * scale, Range(0.08f, 0.2f));
    }

    // The void wake: slow violet wisps and motes trailing the hull.
    public void Voided(uint ship, Vec2 at, Vec2 velocity, float size, float dt)
    {
        // There is no threshold here: a stationary hull still trails 4 wisps and 3 motes per
        // second. Density saturates at 120 units/s.
        var point = World(at, 1.5f);
        var flow = new Vector3((float)velocity.X, 0f, (float)(-velocity.Y));
        var scale = System.Math.Clamp(size / 16f, 0.6f, 4f);
        // The faster the hull, the denser its wake.
        var speed = System.Math.Clamp((float)velocity.Length / 120f, 0f, 1f);

        // Filament wisps, and little violet motes caught in them.
        for (var n = Due(ship * 16 + 14, 4f + 8f * speed, dt); n-- > 0;)
            Add(Kind.VoidWisp, point + RandomUnit() * 4f * scale,
                flow * 0.7f + RandomUnit() * 1.5f,
                Range(2.5f, 4.5f) * scale, Range(1.8f, 3.2f), Range(1.5f, 3f) * scale);
        for (var n = Due(ship * 16 + 15, 3f + 6f * speed, dt); n-- > 0;)
            Add(Kind.VoidMote, point + RandomUnit() * 4f * scale,
                flow * 0.8f + RandomUnit() * Range(1f, 4f),
                Range(0.25f, 0.5f), Range(1.2f, 2.4f));
    }

    // A localised sparse accent at the hit position: a short burst of sparks,
    // plus a couple of flakes once the hull is below 60%.
    public void Hit(Vec2 at, Vec2 velocity, float hullShare)
    {
        var point = World(at, 2);
        var flow = new Vector3((float)velocity.X, 0f, (float)(-velocity.Y));
        for (var n = 0; n < 8; n++)
            Add(Kind.Spark, point + RandomUnit(), flow + RandomUnit() * Range(15f, 35f),
                Range(0.12f, 0.25f), Range(0.2f, 0.45f));
        if (hullShare < 0.6f)
        {
            for (var n = 0; n < 2; n++)
                Add(Kind.Flake, point + RandomUnit() * 2f,
                    flow + RandomUnit() * Range(4f, 10f), Range(0.35f, 0.7f),
                    Range(3f, 5f));
        }
    }

    // Rock / ship impact. Speed scales the visible spray, capped so a fast
    // collision doesn't shotgun flakes everywhere. The spark cluster is brief
    // and tight (life 0.15-0.4s) so the eye reads "this exact point in space".
    public void RockImpact(Vec2 at, Vec2 outward, OreType ore, double speed)
    {
        // Speed 120 gives scale 1: 18 sparks, 11 chips, 7 dust. The floor of 0.15 still gives 6, 4
        // and 2, and the cap of 1.5 gives 25, 15 and 9. No host is passed, so these chips carry
        // host 0.
        var point = World(at, 1.2f);
        var away = Vector3.Normalize(new Vector3((float)outward.X, 0.35f, (float)(-outward.Y)));
        var scale = System.Math.Clamp((float)speed / 120f, 0.15f, 1.5f);

        // Spark cluster: one hot burst of high-velocity flecks.
        for (var n = (int)(4 + 14 * scale); n-- > 0;)
            Add(Kind.Spark, point + RandomUnit() * 0.6f,
                Vector3.Normalize(away + RandomUnit() * 0.8f) * Range(18f, 40f) * scale,
                Range(0.12f, 0.28f), Range(0.15f, 0.4f));

        // Rock flecks: small chips pop off in the impact direction.
        for (var n = (int)(3 + 8 * scale); n-- > 0;)
            Add(Kind.Chip, point + RandomUnit() * 0.5f,
                Vector3.Normalize(away + RandomUnit() * 0.6f) * Range(5f, 14f) * scale,
                Range(0.35f, 1.1f), Range(1.4f, 2.8f),
                grow: 0f, ore: ore);

        // One shot of small dust billows: short-lived, low grow.
        var dust = Ores.IsIce(ore) ? Kind.Steam : Kind.Dust;
        for (var n = (int)(2 + 5 * scale); n-- > 0;)
            Add(dust, point + RandomUnit() * 1.2f,
                (away * Range(3f, 8f) + RandomUnit() * 2f) * scale,
                Range(1.4f, 2.6f) * System.MathF.Max(0.7f, scale),
                Range(1.0f, 2.0f), Range(2.5f, 4.5f));
    }

    public void Wreck(Vec2 at, Vec2 velocity, float size = 16f)
    {
        var center = World(at, 2);
        var flow = new Vector3((float)velocity.X, 0f, (float)(-velocity.Y));
        var scale = System.Math.Clamp(size / 16f, 0.6f, 4f);

        for (var n = 0; n < 18; n++)
            Add(Kind.Flake, center + RandomUnit() * 3f * scale,
                flow + RandomUnit() * Range(8f, 26f),
                Range(0.4f, 1.1f) * scale, Range(4f, 7f));
        for (var n = 0; n < 14; n++)
            Add(Kind.Ember, center + RandomUnit() * 3f * scale,
                flow + RandomUnit() * Range(10f, 30f),
                Range(0.25f, 0.5f), Range(1f, 2.2f));
        for (var n = 0; n < 8; n++)
            Add(Kind.Smoke, center + RandomUnit() * 4f * scale,
                flow * 0.4f + RandomUnit() * 5f,
                Range(3f, 5f) * scale, Range(2.5f, 4f), Range(3f, 5f) * scale);
    }

    // Advance every particle one frame: damp, integrate, age, swap-remove the
    // dead.
    public void Update(float dt)
    {
        // With a zero or negative dt nothing ages, so a paused frame freezes the layer.
        if (dt <= 0f) return;
        for (var i = 0; i < _count; i++)
        {
            ref var fx = ref _particles[i];
            fx.Age += dt;
            if (fx.Age >= fx.Life)
            {
                // Swap-remove: the last live particle moves into this slot and i steps back, so
                // the moved one is aged and moved this same frame. Order in the array is never
                // kept.
                _particles[i] = _particles[--_count];
                i--;
                continue;
            }

            var damping = fx.Kind switch
            {
                Kind.Steam => 1 - 0.9f * dt,
                Kind.Vapour => 1 - 0.45f * dt,
                Kind.Dust or Kind.Smoke => 1 - 1.2f * dt,
                Kind.Spark or Kind.Ember => 1 - 0.8f * dt,
                _ => 1 - 0.05f * dt,
            };
            // A long frame would push the factor below zero and flip the velocity; the clamp stops
            // it dead instead. Dust at dt 1 gives 1 - 1.2 = -0.2, which becomes 0.
            fx.Velocity *= System.MathF.Max(0f, damping);

            // Steam and vapour rise a little.
            if (fx.Kind is Kind.Steam or Kind.Vapour)
                fx.Velocity.Y += 0.8f * dt;

            // Position moves after damping and the steam lift, so this frame's velocity is the one
            // used.
            fx.Position += fx.Velocity * dt;
            fx.Size += fx.Grow * dt;
        }
    }

    // The solid parts of the layer (chip meshes and flakes): they go to the
    // forward renderer. Dust, heat and sparks stay in DrawAdditive.
    public void DrawSolid(Renderer renderer, AsteroidRenderer rocks, GpuMesh flake, double now)
    {
        // With no rock renderer, chips stay in the pool but are not drawn.
        rocks?.DrawChips(renderer, this, now);
        for (var i = 0; i < _count; i++)
        {
            ref var fx = ref _particles[i];
            if (fx.Kind != Kind.Flake)
                continue;
            var life = fx.Age / fx.Life;
            // Flakes keep full size until 80% of their life, then shrink linearly to zero.
            var size = fx.Size * (life > 0.8f ? (1 - life) / 0.2f : 1);
            var world = Matrix4x4.CreateScale(size, size * 0.18f, size * 0.7f)
                * Matrix4x4.CreateFromAxisAngle(fx.Axis, fx.Seed + fx.Age * fx.Spin)
                * Matrix4x4.CreateTranslation(fx.Position);
            // The glow depends on age alone: it is gone at 0.83 s whatever the life. It is
            // squared, so it drops off fast.
            var glow = System.MathF.Max(0f, 1 - fx.Age * 1.2f);
            renderer.Draw(flake, world, new Vector3(1.6f, 0.55f, 0.12f) * glow * glow);
        }
    }

    // The chip fragments themselves: drawn by AsteroidRenderer.DrawChips,
    // which reads them from here. Matrix for the particle at index i; false
    // unless it is a chip.
    public int ChipCount => _count;
    /// <summary>
    /// i must be below ChipCount. ore and host are filled even when the call returns false.
    /// </summary>
    public bool TryGetChip(int i, out Matrix4x4 world, out OreType ore, out float fade,
        out int variant, out int host)
    {
        ref var fx = ref _particles[i];
        world = default; ore = fx.Ore; fade = 0f; variant = 0; host = fx.Host;
        if (fx.Kind != Kind.Chip)
            return false;
        // Seed lies in [0, 100), so the variant is 0..99.
        variant = (int)fx.Seed;
        var life = fx.Age / fx.Life;
        // Chips hold full size until 65% of their life, then shrink. They never go below 5% of
        // their size.
        var shrink = life > 0.65f ? (1 - life) / 0.35f : 1;   // fragments shrink away
        var size = fx.Size * System.MathF.Max(0.05f, shrink);
        world = Matrix4x4.CreateScale(size) * Matrix4x4.CreateFromAxisAngle(fx.Axis, fx.Seed + fx.Age * fx.Spin)
            * Matrix4x4.CreateTranslation(fx.Position);
        // A fragment starts thinning at half its life.
        fade = life > 0.5f ? (life - 0.5f) / 0.5f * 0.7f : 0f;
        return true;
    }

    // Additive passes by kind: the soft bodies, the sparks, the charges.
    public void DrawAdditive(FxBatch fx)
    {
        for (var i = 0; i < _count; i++)
        {
            ref var p = ref _particles[i];
            var life = p.Age / p.Life;
            // Fade in quickly (steam and vapour more slowly), out over the
            // whole life, no popping.
            var lifeIn = System.MathF.Min(1f, p.Age * (p.Kind is Kind.Steam or Kind.Vapour ? 2.5f : 8f));
            var fade = (1 - life) * lifeIn;
            // Chips and flakes have no case here; only the solid pass draws them.
            switch (p.Kind)
            {
                case Kind.Dust:
                    fx.Puff(p.Position, p.Size, new Vector3(0.11f, 0.095f, 0.08f) * fade * fade, p.Seed);
                    break;
                case Kind.Steam:
                    fx.Puff(p.Position, p.Size, new Vector3(0.34f, 0.38f, 0.42f) * fade * fade, p.Seed);
                    break;
                case Kind.Vapour:
                    fx.Puff(p.Position, p.Size, new Vector3(0.15f, 0.17f, 0.2f) * fade, p.Seed);
                    break;
                case Kind.Smoke:
                    fx.Puff(p.Position, p.Size, new Vector3(0.11f, 0.1f, 0.095f) * fade, p.Seed);
                    break;
                case Kind.Spark:
                {
                    // Motion blur along velocity: a short head-to-tail streak.
                    var tail = p.Position - p.Velocity * 0.035f;
                    // A tail of 0.035 s of travel: a spark at 30 units/s draws a 1.05-unit streak.
                    fx.Streak(p.Position, tail, p.Size, p.Size * 0.3f,
                        new Vector4(6f, 3f, 1f, 1f) * fade, new Vector4(2f, 0.6f, 0.1f, 0f));
                    break;
                }
                case Kind.Ember:
                    fx.Sprite(p.Position, p.Size, new Vector4(3.5f, 1.2f, 0.25f, 1f) * fade);
                    break;
                case Kind.HeatGlow:
                    fx.Puff(p.Position, p.Size, new Vector3(0.75f, 0.27f, 0.05f) * fade, p.Seed);
                    break;
                case Kind.Arc:
                {
                    var tail = p.Position - p.Velocity * 0.11f;
                    fx.Streak(p.Position, tail, p.Size, p.Size * 0.35f,
                        new Vector4(3f, 5f, 9f, 1f) * fade, new Vector4(0.5f, 1.2f, 3f, 0f));
                    break;
                }
                case Kind.VoidWisp:
                    fx.Puff(p.Position, p.Size, new Vector3(0.1f, 0.012f, 0.17f) * fade, p.Seed);
                    break;
                case Kind.VoidMote:
                    fx.Sprite(p.Position, p.Size, new Vector4(0.55f, 0.06f, 0.95f, 1f) * fade * fade);
                    break;
                case Kind.StormGlow:
                    fx.Puff(p.Position, p.Size, new Vector3(0.22f, 0.42f, 0.95f) * fade, p.Seed);
                    break;

                case Kind.Charge:
                {
                    // The charge brightens from 0.35 at birth to 1 at death. It ends as it reaches
                    // the nose.
                    var pulse = 0.35f + 0.65f * life;
                    // A short line back along the streak's travel, brightening with age.
                    var tail = p.Position - p.Axis * 0.05f;
                    fx.Streak(p.Position, tail, p.Size, p.Size * 0.3f,
                        new Vector4(p.Tint * 3f * pulse, 1f), new Vector4(p.Tint * 0.8f, 0f));
                    break;
                }
            }
        }
    }

    // Wreckage needs no simulation of its own: this is a pure draw off the
    // current estimate.
    public static Vec2 ScrapAt(ScrapView piece, double elapsed)
        => piece.Position + piece.Velocity * elapsed;

    public static void DrawScrap(Renderer renderer, GpuMesh piece, IReadOnlyList<ScrapView> scrap,
                                 double elapsed, double now, bool returnedDrawn = false)
    {
        // When returnedDrawn is set, returned pieces are drawn elsewhere and
        // skipped here.
        foreach (var body in scrap)
        {
            if (body.IsFragment || (body.IsReturned && returnedDrawn))
                continue;   // fragments draw as glowing pebbles, not debris meshes

            // Hulks scale with their tonnage, systems are a fixed size, other
            // salvage grows with tonnage up to one tonne.
            var length = body.IsHulk ? (float)System.Math.Max(8, Asteroid.RadiusFor(body.Tonnes) / 3 * 1.8)
                : body.IsSystem ? 3.2f
                : 1.4f + 1.6f * System.MathF.Min(1f, (float)body.Tonnes);

            // A little spin, distinct per body so a field of fragments doesn't
            // flash in lockstep.
            var id = body.Id * 2654435761u;
            // Y is fixed at 0.5, so the axis is never zero. X and Z come from the scattered id
            // bytes, each in -0.5..0.5.
            var axis = Vector3.Normalize(new Vector3(
                (id & 0xFF) / 255f - 0.5f, 0.5f, ((id >> 8) & 0xFF) / 255f - 0.5f));
            // Hulks turn at 0.05..0.15 rad/s and other pieces at 0.6..2.0 rad/s.
            var speed = (body.IsHulk ? 0.05f : 0.6f) + ((id >> 16) & 0xFF) / 255f * (body.IsHulk ? 0.1f : 1.4f);

            // Wrapping now at 10000 keeps the float angle precise over long sessions. id >> 24
            // adds a fixed start angle for each body.
            var world = Matrix4x4.CreateScale(length, length * 0.16f, length * 0.6f)
                * Matrix4x4.CreateFromAxisAngle(axis, (float)(now % 10000) * speed + (id >> 24))
                * Matrix4x4.CreateTranslation(World(ScrapAt(body, elapsed), 1.2f));
            renderer.Draw(piece, world, Vector3.Zero);
        }
    }

    // A pulsing glow over each piece of wreckage, coloured by what it is.
    public static void DrawScrapMarkers(FxBatch fx, IReadOnlyList<ScrapView> scrap, double elapsed, double now,
                                        bool missionMarks = false)
    {
        foreach (var body in scrap)
        {
            // The pulse swings between 0.1 and 1.0, and the Id phase keeps neighbouring pieces out
            // of step.
            var pulse = 0.55f + 0.45f * System.MathF.Sin((float)(now * 3.1 + body.Id * 0.7));
            // A mission's pieces read from afar in a large yellow glow.
            if (missionMarks && body.IsMission)
            {
                // The mission check comes first, so a mission fragment shows only the yellow glow.
                fx.Sprite(World(ScrapAt(body, elapsed), 2.2f),
                    6f, new Vector4(1.6f, 1.4f, 0.3f, 1f) * pulse * 0.7f);
                continue;
            }
            if (body.IsFragment)
            {
                // A fragment is a pebble of its own ore (Kind byte = OreType),
                // dim in its own colour. While one is yours it rings green;
                // another pilot's, red.
                var at = World(ScrapAt(body, elapsed), 2.2f);
                // Only kinds below 22 are cast to OreType; any other value glows white.
                var tint = body.Kind < 22 ? Client.Mining.AsteroidRenderer.OreGlow((OreType)body.Kind)
                                          : Vector3.One;
                fx.Sprite(at, 1.7f, new Vector4(tint * 0.55f, 1f) * pulse * 0.5f);
                if (body.ClaimedForYou)
                    fx.Sprite(at, 3.4f, new Vector4(0.25f, 0.9f, 0.55f, 1f) * (0.25f + 0.15f * pulse));
                else if (body.ClaimedByOther)
                    fx.Sprite(at, 3.4f, new Vector4(0.9f, 0.18f, 0.12f, 1f) * (0.25f + 0.15f * pulse));
                continue;
            }
            Vector4 colour = body.Kind switch
            {
                253 or 255 => new Vector4(0.45f, 1.2f, 1.5f, 1f),   // system / station: cool
                252 or 254 => new Vector4(1.0f, 0.55f, 0.2f, 1f),  // memorial / fake pilot
                3 => new Vector4(0.6f, 0.9f, 1.4f, 1f),            // boardable: cool
                2 => new Vector4(1.4f, 0.6f, 0.3f, 1f),            // hull: warm
                4 => new Vector4(1.3f, 0.75f, 0.25f, 1f),          // abandoned hull: amber
                _ => new Vector4(0.9f, 0.85f, 0.8f, 1f),            // salvage: dim
            };
            fx.Sprite(World(ScrapAt(body, elapsed), 2.2f),
                body.IsHulk ? 6f : body.IsSystem ? 3f : 1.5f, colour * pulse * 0.45f);
        }
    }
}
