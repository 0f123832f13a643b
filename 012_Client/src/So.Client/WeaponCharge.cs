using So.Client.Gfx;
using So.ClientCore;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Net;

namespace So.Client;

/// <summary>
/// The two things a client does itself rather than waiting on the wire: the charge that shows when a shot can
/// leave, and the flash a shot is given the instant it does. Both ride the step the client makes itself every
/// frame.
///
/// What crosses the wire is only which shots exist - a <see cref="So.Sim.Net.ProjectileView"/> with its owner and
/// kind - and there is no cooldown field. So our own ship's charge is read from its predicted cooldowns, and every
/// other ship's from the shots it is seen to fire.
/// </summary>
internal sealed class WeaponCharge(AudioDirector? audio = null, DetailFx? sparks = null)
{
    // The share of a cooldown the charge builds over, and how fast a flare goes out. Both felt, not fitted - ONE for
    // every weapon.
    /// <summary>The share at the end of a cooldown over which the charge builds.</summary>
    public const double ChargeShare = 0.25;
    /// <summary>How fast the flare goes out, in seconds.</summary>
    public const double FlareSeconds = 0.1;

    /// <summary>The shortest gap between shots, in seconds, that counts as a pause; for a slow weapon a pause is
    /// one and a half of its cooldowns instead.</summary>
    public const double PauseSeconds = 0.6;

    /// <summary>How long before a charge completes the hum is raised, in seconds.</summary>
    public const double SoundLeadSeconds = 0.5;

    // The length of one simulation tick, in seconds.
    private const double TickSeconds = 1d / SimConstants.SimulationTickHz;

    // The cooldown a beam's flare is stepped with.
    private const int BeamCooldownTicks = 30;

    private readonly Dictionary<(uint Ship, int Gun), Gun> _guns = [];
    private readonly HashSet<uint> _shotsSeen = [];
    private readonly HashSet<uint> _shotsNow = [];
    private readonly HashSet<(uint Ship, ShotKind Kind)> _fired = [];
    private AudioDirector? _audio = audio;
    private DetailFx? _sparks = sparks;
    private double _forgetAt;

    /// <summary>Charge <c>0..1</c> (0 = nothing to show) of a gun with <paramref name="ticksLeft"/> of
    /// <paramref name="cooldownTicks"/> still to run. It builds over the last <see cref="ChargeShare"/> of the
    /// cooldown, and only while <paramref name="held"/> (the trigger is still down).</summary>
    public static float Phase(double ticksLeft, int cooldownTicks, bool held) {
        // No trigger, no cooldown or nothing left to run all give 0, so the charge never reads a
        // full 1 as the cooldown ends.
        if (!held || cooldownTicks <= 0 || ticksLeft <= 0)
            return 0;
        // What has DRAINED (1 - ticksLeft/cooldown) past the first (1 - ChargeShare) of the cooldown, as a share
        // of ChargeShare, IS the charge.
        return (float)Math.Clamp((1 - Math.Min(1, ticksLeft / cooldownTicks) - (1 - ChargeShare)) / ChargeShare, 0, 1);
    }

    /// <summary>The flash a shot is GIVEN at the muzzle: lit the instant it leaves and gone within
    /// <see cref="FlareSeconds"/>.</summary>
    public static float Flare(double sinceShot) => sinceShot is >= 0 and < FlareSeconds ? (float)(1 - sinceShot / FlareSeconds) : 0;

    /// <summary>Whether a gap between shots is long enough to earn a fresh flare: longer than
    /// <see cref="PauseSeconds"/> and than one and a half cooldowns.</summary>
    public static bool IsPause(double sinceLast, int cooldownTicks) => sinceLast > Math.Max(PauseSeconds, cooldownTicks * TickSeconds * 1.5);

    /// <summary>How big a shot's effects are drawn for its module's size: 1.4 to the power of the size, the same
    /// for every weapon of that size.</summary>
    public static float SizeOf(ModuleDef module) => MathF.Pow(1.4f, (byte)module.Type.Size);

    /// <summary>
    /// Size 2 and up hums, and so does any missile or guided driver, whatever its size.
    /// </summary>
    public static bool Hums(ModuleDef module) => (byte)module.Type.Size >= 2 || module.Driver is { Kind: ShotKind.Missile } or { Guided: true };

    /// <summary>Steps one gun one frame: its charge, its flare and whether its hum is to be raised now.
    /// <paramref name="ticksLeft"/> is the gun's cooldown left where it is known (our own ship); without it the
    /// cooldown is reckoned from the last shot seen. Every frame, whether or not it has fired: the flare is TIME,
    /// not a frame.</summary>
    public (float Charge, float Flare, bool RaiseSound) Step(
        uint ship, int gun, int cooldownTicks, bool fired, bool held, double? ticksLeft, double now, bool hums = false) {
        // A new gun has LastShot at minus infinity, so its first shot always counts as a pause and
        // flares.
        if (!_guns.TryGetValue((ship, gun), out var g))
            _guns[(ship, gun)] = g = new Gun();
        g.Seen = now;
        if (fired) {
            // Own gap decides, on its own clock: a fresh flare when the gap earns one, and the streak counts the
            // shots since.
            if (IsPause(now - g.LastShot, cooldownTicks)) {
                g.Flared = now;
                g.Streak = 0;
            }
            // The streak includes this shot, so it is 1 right after a pause.
            g.Streak++;
            g.LastShot = now;
            // Each shot re-arms the hum for the next charge.
            g.Sounded = false;
        }
        double left;
        if (ticksLeft is double known)
            left = known;
        else {
            // Reckoned from the last shot: shown only within a run of shots, and not once the gun has been quiet
            // for more than a cooldown and a quarter.
            double since = (now - g.LastShot) / TickSeconds;
            // A remote gun shows charge only from its second shot in a run, and stops once more
            // than 1.25 cooldowns have passed. With a cooldown of 40 that is 50 ticks.
            held &= g.Streak >= 2 && since < cooldownTicks * 1.25;
            // This goes negative once the cooldown has run out, and Phase then gives 0.
            left = cooldownTicks - since;
        }
        float charge = Phase(left, cooldownTicks, held);
        // Raise the hum when the charge is about to be COMPLETE and no sooner.
        bool sound = hums && charge > 0 && !g.Sounded && left * TickSeconds <= SoundLeadSeconds;
        if (sound)
            g.Sounded = true;
        // The flare counts from the shot that opened the run, not the latest one, so a steady
        // stream flares only once.
        return (charge, Flare(now - g.Flared), sound);
    }

    /// <summary>Runs this frame's charges and flares: our own ship from its OWN predicted cooldowns, and every
    /// OTHER ship from the shots it is seen to fire. <paramref name="fireHeld"/>: whether the PLAYER is holding
    /// fire - our own charge shows only while it is. Guns not seen for five seconds are forgotten.</summary>
    public void Frame(FxBatch fx, GameClient online, bool fireHeld, double now, float dt, double alpha, Func<uint, Mounted, Vec2?> origin, Func<uint, ModuleDef, WeaponLook> lookOf) {
        uint own = online.Welcome?.YourShipId ?? 0;
        // This frame's shots, split BEFORE the guns run: which kind each newly arrived shot of another ship
        // belongs to is what tells that ship's guns they fired.
        _fired.Clear();
        _shotsNow.Clear();
        // Shots are told apart by kind, not by gun, so one new shot marks every gun of that kind
        // on that ship as fired.
        foreach (var p in online.Projectiles) {
            _shotsNow.Add(p.Id);
            if (p.Owner != own && !_shotsSeen.Contains(p.Id))
                _fired.Add((p.Owner, p.Kind));
        }

        // Only last frame's ids are remembered; an id that drops out for a frame and comes back
        // counts as new again.
        _shotsSeen.Clear();
        _shotsSeen.UnionWith(_shotsNow);

        // Our own ship's from its OWN rig and clock: this frame's prediction is what the shot is cast at.
        if (online.Flying && own != 0 && (online.OwnFlags & (ShipFlags.Destroyed | ShipFlags.Docked)) == 0) {
            var fit = online.OwnFit;
            var velocity = online.Predicted.Velocity;
            for (int i = 0; i < fit.Drivers.Count; i++) {
                var g = fit.Drivers[i];
                int cooldown = fit.Cooldown(g.Module.Driver!);
                int left = online.DriverCooldownLeft(i);
                // A use is a charge that just BEGAN: the cooldown jumped up this frame.
                bool fired = _guns.TryGetValue((own, i), out var prior) && left > prior.LastLeft;
                // Alpha moves the remainder part way between ticks, clamped at 0 so Phase never
                // sees a negative value.
                var (charge, flare, raise) = Step(own, i, cooldown, fired, fireHeld, Math.Max(0, left - alpha), now, Hums(g.Module));
                _guns[(own, i)].LastLeft = left;
                Show(fx, own, i, g, (charge, flare, raise), origin, lookOf, velocity, now, dt, own: true);
            }

            var open = (online.OwnFlags & ShipFlags.Beaming) != 0;
            for (int k = 0; k < fit.Lasers.Count; k++)
                Beam(fx, own, k, fit.Lasers[k], open, origin, lookOf, velocity, now, dt, own: true);
        }

        // Every other ship's from its LAST SHOT alone: the age of its newest shot is how far its cooldown has run.
        foreach (var r in online.Remotes)
            if (r.Id != own && (r.Combat.Flags & (ShipFlags.Destroyed | ShipFlags.Docked)) == 0) {
                var fit = online.FitOf(r.Id);
                var velocity = r.Present.Velocity;
                for (int i = 0; i < fit.Drivers.Count; i++) {
                    var g = fit.Drivers[i];
                    var driver = g.Module.Driver!;
                    // Held is passed as true; Step then limits a remote charge to a run of shots.
                    var state = Step(r.Id, i, driver.CooldownTicks, _fired.Contains((r.Id, driver.Kind)), held: true, null, now, Hums(g.Module));
                    Show(fx, r.Id, i, g, state, origin, lookOf, velocity, now, dt, own: false);
                }
                bool firing = (r.Combat.Flags & ShipFlags.Beaming) != 0;
                for (int k = 0; k < fit.Lasers.Count; k++)
                    Beam(fx, r.Id, k, fit.Lasers[k], firing, origin, lookOf, velocity, now, dt, own: false);
            }

        // Every 5 seconds, guns unseen for over 5 seconds are dropped. A dropped own gun loses
        // LastLeft, so its first frame back cannot count as fired.
        if (now >= _forgetAt) {
            foreach (var key in _guns.Where(e => now - e.Value.Seen > 5).Select(e => e.Key).ToList())
                _guns.Remove(key);

            _forgetAt = now + 5;
        }
    }

    /// <summary>A beam flares the frame its firing flag comes on: our own ship's flag from its own state, a remote
    /// ship's from what the server sends of it. A beam has no charge.</summary>
    private void Beam(FxBatch fx, uint ship, int k, Mounted laser, bool on, Func<uint, Mounted, Vec2?> origin, Func<uint, ModuleDef, WeaponLook> lookOf, Vec2 velocity, double now, float dt, bool own) {
        // Beams get the same flare, each beam its own slot past the guns'.
        var key = (ship, 1000 + k);
        // Here newly holds whether the beam was already on last frame, so only the off-to-on frame
        // counts as a shot.
        bool newly = _guns.TryGetValue(key, out var g) && g.WasOn;
        // Held is false, so a beam never charges. BeamCooldownTicks only sets how soon a re-lit
        // beam may flare again: max(0.6 s, 45 ticks).
        var (charge, flare, raise) = Step(ship, 1000 + k, BeamCooldownTicks, on && !newly, false, 0, now);
        _guns[key].WasOn = on;
        Show(fx, ship, 1000 + k, laser, (charge, flare, raise), origin, lookOf, velocity, now, dt, own);
    }

    private void Show(FxBatch fx, uint ship, int k, Mounted gun, (float Charge, float Flare, bool RaiseSound) state, Func<uint, Mounted, Vec2?> origin, Func<uint, ModuleDef, WeaponLook> lookOf, Vec2 velocity, double now, float dt, bool own) {
        // With nothing to draw or sound, the origin is never looked up.
        if (state.Charge <= 0 && state.Flare <= 0 && !state.RaiseSound)
            return;

        // A gun with no origin gets neither effects nor sound.
        if (origin(ship, gun) is not Vec2 at)
            return;

        var look = lookOf(ship, gun.Module);
        float size = SizeOf(gun.Module);
        WeaponFx.Charge(fx, at, state.Charge, state.Flare, look, size, now, ship * 31u + (uint)k);
        // The sparks' pool key: the ship and the gun, offset into a range of their own.
        _sparks?.Charge(ship * 64u + (uint)k + 0x51000000u, at, velocity, look.Glow, state.Charge, size, dt);
        // The charge's cue: the weapon's own charge sound, our own gun AT the ear and another's in the world.
        if (!state.RaiseSound || _audio == null)
            return;

        // Louder and lower for bigger modules. Size 2 plays at gain 0.65 and pitch 0.98, and
        // another ship's at 0.8 of that gain.
        float gain = 0.45f + 0.1f * (byte)gun.Module.Type.Size;
        string sound = SfxKeys.Charge(gun.Module, SfxKeys.LayerOf(look.People));
        if (own)
            _audio.Play(sound, gain, 1.1f - 0.06f * (byte)gun.Module.Type.Size);
        else
            _audio.PlayAt(sound, at, gain * 0.8f, 1.1f - 0.06f * (byte)gun.Module.Type.Size);
    }

    private sealed class Gun
    {
        /// <summary>
        /// Minus infinity makes the first shot a pause and keeps Flare at 0 until something has
        /// fired.
        /// </summary>
        public double LastShot = double.NegativeInfinity;
        public double Flared = double.NegativeInfinity;
        public double Seen;

        /// <summary>The shots in the current run - cleared when the gap earns a fresh flare.</summary>
        public int Streak;

        /// <summary>The charge's remainder as of the last frame, for telling a FRESH use from the same ticking
        /// down: a charge only ever counts down except on the tick of a use, where it jumps - up to the weapon's own
        /// cooldown, NOT a tick's drop - so "fired" is "left jumped up", whatever the charge happens to be.</summary>
        public int LastLeft;

        /// <summary>A hum already raised for this charge - the hum comes once a charge, not per frame.</summary>
        public bool Sounded;

        /// <summary>Whether a beam's flare was already running last frame - a flare WHEN it lights, not a run.</summary>
        public bool WasOn;
    }
}
