using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Net;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// Fires the combat cues off what the server replicates: impact is a decay
/// of own structure, a death a flag going false-to-true, a shot a projectile
/// arriving owned by someone else.
internal sealed class CombatEffects
{
    private AudioDirector _audio;
    private List<Effect> _effects;
    public const double RockImpactMinSpeed = 8d;
    private const double HeatFull = 20d;
    public const double LaunchReach = 250d;

    private RemoteHitWatch _watch;
    private Dictionary<uint, double> _remoteZap;
    private HashSet<uint> _slugsHeard;
    private HashSet<uint> _slugsNow;
    private double _ownShield;
    private double _ownStructure;
    private ShipFlags _ownFlags;
    private double _nextZap;
    private int _shotsHeard;
    private HashSet<uint> _craftSeen;
    private List<So.Sim.Vec2> _probesNow;
    private Dictionary<uint, So.Sim.Vec2> _probeLast;
    private int _rockImpactsSeen;
    private long _empUntilSeen;
    private DetailFx _debris;
    private double _nextRockSound;

    private static readonly Vector3 FlashGlow = new Vector3(0.25f, 0.65f, 1.3f);

    public CombatEffects(AudioDirector audio, DetailFx debris = null)
    {
        _audio = audio;
        _debris = debris;
        _effects = [];
        _watch = new();
        _remoteZap = [];
        _slugsHeard = [];
        _slugsNow = [];
        _craftSeen = [];
        _probesNow = [];
        _probeLast = [];
        // NaN makes the first "d.Shield < _ownShield" and structure comparisons false, so the
        // first flying frame plays no hit.
        _ownShield = double.NaN;
        _ownStructure = double.NaN;
    }

    /// Called for every remote whose shield or structure the server moved
    /// this frame — the hit the client watched happen.
    internal Action<HitNote> OnHit { get; set; }

    /// Star heat and meteor storms wearing on the own hull.
    private void Weathered(So.ClientCore.GameClient online, So.Sim.Vec2 ownAt, float dt)
    {
        var own = online.Welcome?.YourShipId ?? 0u;
        if (online.Stars.Count > 0)
        {
            // This boat's OWN exposure, the star's output scaled by its hazard heat.
            var heatD = StarBody.DpsOf(online.Stars, ownAt, online.OrbitNow)
                * online.OwnHazard.Heat;
            // Heat intensity saturates at HeatFull: 10 heat per second gives 0.5, and 20 or more
            // gives 1.
            if (heatD > 0) _debris.Scorched(own, ownAt, online.Predicted.Velocity,
                MathF.Min(1f, (float)(heatD / HeatFull)), 16f, dt);
        }
        // Any() skips field sampling unless an ion storm is present at all.
        if (online.Zones.Count > 0 && online.Zones.Any(z => z.Kind == FieldKind.IonStorm))
        {
            var storm = SpaceFields.Sample(online.Zones, ownAt, online.Tick).Storm;
            if (storm > 0) _debris.Lashed(own, ownAt, online.Predicted.Velocity, (float)storm, 16f, dt);
        }
    }

    public void Update(So.ClientCore.GameClient online, So.Sim.Vec2 ownAt,
        IReadOnlyDictionary<uint, So.Sim.Vec2> shown, double now, bool fireHeld = false, float dt = 0f)
    {
        var died = false;
        foreach (var r in online.Remotes)
        {
            // The replicated hull value divided by 255 is the fraction handed to debris.
            var hull = r.Combat.Hull / 255f;
            var native = _watch.Look(r, ref died);
            if (r.Detailed && shown.TryGetValue(r.Id, out var pos)
                && (r.Combat.Flags & ShipFlags.Destroyed) == 0)
                _debris?.Damaged(r.Id, pos, r.Present.Velocity, hull, 16f, dt);
            if (r.Detailed && shown.TryGetValue(r.Id, out var saltAt)
                && (r.Combat.Flags & ShipFlags.Destroyed) == 0
                && online.SkinOfShip(r.Id)?.In("overlay") == "enc.overlay.void")
                _debris?.Voided(r.Id, saltAt, r.Present.Velocity, 16f, dt);
            if (shown.TryGetValue(r.Id, out var hitAt))
            {
                if (native == RemoteHit.Shield)
                {
                    _effects.Add(new Effect(hitAt, now, 0.25, Kind.Shield));
                    _audio?.PlayAt("hit_shield", hitAt, 0.55f, 1f);
                    OnHit?.Invoke(new HitNote(r.Id, "shield", hitAt, r.Combat));
                }
                else if (native == RemoteHit.Structure)
                {
                    _effects.Add(new Effect(hitAt, now, 0.2, Kind.Structure));
                    _audio?.PlayAt(r.Combat.Armour == 0 ? "hit_hull" : "hit_armour", hitAt, 0.6f, 1f);
                    _debris?.Hit(hitAt, r.Present.Velocity, hull);
                    OnHit?.Invoke(new HitNote(r.Id, "structure", hitAt, r.Combat));
                }
                if (died)
                {
                    Explode(hitAt, now, own: false, tier: online.FitOf(r.Id).Hull.Tier);
                    _debris?.Wreck(hitAt, r.Present.Velocity);
                }
            }
            // Each remote's beam zap is throttled to one per 0.3 s. An unseen id defaults to 0, so
            // its first zap plays at once.
            if ((r.Combat.Flags & ShipFlags.Beaming) != 0 && shown.TryGetValue(r.Id, out var beamAt)
                && now >= _remoteZap.GetValueOrDefault(r.Id))
            {
                // Pitch varies by ship id from 0.92 to 1.04 so a fleet's zaps do not sound
                // identical.
                _audio?.PlayAt(RemoteBeamKey(online, r.Id), beamAt, 0.45f, 0.92f + (r.Id % 5) * 0.03f);
                _remoteZap[r.Id] = now + 0.3; // overlapping zaps from a fleet are mud
            }
        }
        _watch.EndFrame();

        Launches(online, ownAt, shown);
        Probes(online, shown, now);

        // Shots: only OTHERS' shots ride the snapshot edge; the own ship's
        // are heard off ShotsFired below.
        var ownId = online.Welcome?.YourShipId ?? 0u;
        // Shot cues are edge-triggered on projectile id. The heard set is replaced each frame with
        // only the ids present now, so ids that vanish are forgotten.
        _slugsNow.Clear();
        foreach (var pr in online.Projectiles)
        {
            _slugsNow.Add(pr.Id);
            if (pr.Owner != ownId && !_slugsHeard.Contains(pr.Id) && _audio is not null)
            {
                var look = WeaponLooks.ForShot(pr.Kind, pr.Tier, online.FitOf(pr.Owner), online.NpcOf(pr.Owner)?.Faction);
                _audio.PlayAt(SfxKeys.Fire(SfxKeys.FamilyOf(pr.Kind), SfxKeys.LayerOf(look.People)), pr.Position, 0.6f, 1f, Sfx.Shot);
            }
        }
        _slugsHeard.Clear();
        _slugsHeard.UnionWith(_slugsNow);

        // Everything below tracks the own ship and runs only while flying. While not flying, the
        // stored shield, structure, flags and counters keep their last flying values.
        if (!online.Flying) return;

        // Own ship: shield and structure only decay, both on the defense
        // surface, so a drop in either is a hit on us.
        var d = online.OwnDefenses;
        var structure = d.Armour + d.Hull;
        // Hull as a fraction of the starter hull's maximum, not this fit's.
        var ownHull = (float)(d.Hull / DefenseStats.Starter.HullMax);
        var holed = (online.OwnFlags & ShipFlags.Destroyed) != 0;
        if (!holed)
        {
            _debris?.Damaged(online.Welcome?.YourShipId ?? 0u, ownAt, online.Predicted.Velocity, ownHull, 16f, dt);
            if (_debris is not null) Weathered(online, ownAt, dt);
            if (online.FlownMarks?.Void is { Length: > 0 })
                _debris?.Voided(online.Welcome?.YourShipId ?? 0u, ownAt, online.Predicted.Velocity, 16f, dt);
        }
        // A shield drop takes precedence. A structure drop in the same frame gets no cue of its
        // own, but _ownStructure is still updated.
        if (d.Shield < _ownShield)
        {
            _effects.Add(new Effect(ownAt, now, 0.25, Kind.Shield));
            _audio?.Play("hit_shield", 0.8f);
            _audio?.ReportHit();
        }
        else if (structure < _ownStructure)
        {
            _effects.Add(new Effect(ownAt, now, 0.2, Kind.Structure));
            _audio?.Play(d.Armour > 0 ? "hit_armour" : "hit_hull", 0.9f);
            _audio?.ReportHit();
            _debris?.Hit(ownAt, online.Predicted.Velocity, ownHull);
        }
        _ownStructure = structure;

        // The own explosion fires only on the false-to-true edge of Destroyed.
        if ((online.OwnFlags & ShipFlags.Destroyed) != 0 &&
            (_ownFlags & ShipFlags.Destroyed) == 0)
        {
            Explode(ownAt, now, own: true, tier: online.OwnFit.Hull.Tier);
            _debris?.Wreck(ownAt, online.Predicted.Velocity);
        }
        _ownShield = d.Shield;

        // A pulse that catches us says so, once.
        if (online.EmpUntilTick > _empUntilSeen && online.EmpAffected)
            _audio?.Play(SfxKeys.Fire("emp", EmpLayer(online, ownAt)), 0.9f);
        _empUntilSeen = online.EmpUntilTick;
        _ownFlags = online.OwnFlags;

        // A burning beam reads as a slow zap, shots on each FRESH
        // predicted round.
        var burning = (online.OwnFlags & ShipFlags.Beaming) != 0;
        // The own beam cue is throttled like remote beams, to one per 0.3 s.
        if (burning && now >= _nextZap)
        {
            _audio?.Play(online.OwnFit.Lasers.Count > 0
                ? BeamKey(online.OwnFit.Lasers[0].Module, null) : SfxKeys.Fire("beam", "sol"), 0.8f);
            _nextZap = now + 0.3;
        }
        // One cue per frame however many shots ShotsFired rose by.
        var ownShow = online.ShotsFired > _shotsHeard;
        if (ownShow)
            _audio?.Play(OwnShotKey(online), 1f, 1f, Sfx.Shot);
        if (burning || ownShow || fireHeld) _audio?.ReportFiring();
        _shotsHeard = online.ShotsFired;

        // A changed impact counter reports only the latest impact. Several impacts between frames
        // yield one burst.
        if (online.RockImpacts != _rockImpactsSeen)
        {
            _rockImpactsSeen = online.RockImpacts;
            var rockImpact = online.LastRockImpact;
            if (rockImpact.Contact.Speed >= RockImpactMinSpeed)
            {
                // The burst sprays off point→ship, the rock face this hull struck.
                var normal = online.Predicted.Position - rockImpact.Contact.Point;
                // If the ship sits exactly on the contact point, the normal falls back to straight
                // up.
                normal = normal.Length > 0 ? normal * (1d / normal.Length) : new Vec2(0, 1);
                _debris?.RockImpact(rockImpact.Contact.Point, normal, rockImpact.Ore, rockImpact.Contact.Speed);
                // Debris plays on every qualifying impact, the sound at most every 0.18 s. Volume
                // rises from 0.39 at speed 8 to 1.0 at speed 130. Pitch falls with rock size, e.g.
                // radius 30 gives 0.95, clamped to 0.85..1.1.
                if (now >= _nextRockSound)
                {
                    _audio?.Play(Sfx.RockImpact,
                        (float)Math.Clamp(0.35 + rockImpact.Contact.Speed / 200, 0.35, 1.0),
                        (float)Math.Clamp(1.15 - rockImpact.RockRadius / 150, 0.85, 1.1));
                    _nextRockSound = now + 0.18;
                }
            }
        }
    }

    /// <summary>
    /// A launch is a craft first seen near its carrier: edge-triggered on
    /// first sighting, and only within <see cref="LaunchReach"/> of the carrier.
    /// </summary>
    private void Launches(So.ClientCore.GameClient online, So.Sim.Vec2 ownAt,
        IReadOnlyDictionary<uint, So.Sim.Vec2> shown)
    {
        var ownId = online.Welcome?.YourShipId ?? 0u;
        foreach (var (id, craft) in online.Craft)
        {
            // Add marks a craft as seen before the carrier and reach checks. A craft first shown
            // away from its carrier is never announced later.
            if (craft.CarrierShipId == 0 || !shown.TryGetValue(id, out var at) || !_craftSeen.Add(id))
                continue;
            Vec2? carrier = craft.CarrierShipId == ownId ? ownAt
                : shown.TryGetValue(craft.CarrierShipId, out var cp) ? cp : null;
            if (carrier is not { } c || (at - c).Length > LaunchReach)
                continue;
            var sincePos = at - c;
            var dir = sincePos.Length > 0.001 ? sincePos * (1d / sincePos.Length) : new Vec2(0, 1);
            Vec2 carrierVel = craft.CarrierShipId == ownId
                ? online.Predicted.Velocity
                : online.Remotes.FirstOrDefault(r => r.Id == craft.CarrierShipId)?.Present.Velocity ?? Vec2.Zero;
            _debris?.Launch(at, carrierVel, dir);
            // Heard in the CARRIER's own voice.
            var carrierFit = online.FitOf(craft.CarrierShipId);
            _audio?.PlayAt(SfxKeys.DroneLaunch(SfxKeys.LayerOf(carrierFit.Hull,
                craft.CarrierShipId == ownId ? null : online.NpcOf(craft.CarrierShipId)?.Faction)),
                at, 0.7f, 1f);
        }
        // Once past 512 ids, the seen set is pruned to the craft still listed.
        if (_craftSeen.Count > 512) _craftSeen.IntersectWith(online.Craft.Keys);
    }

    /// What the fabricator just ate. Remember the last screen position of
    /// each probe that is listed as probing, and where it stops being listed
    /// so, play the swallow there. Probes are only ever swallowed.
    private void Probes(So.ClientCore.GameClient online, IReadOnlyDictionary<uint, So.Sim.Vec2> shown, double now)
    {
        _probesNow.Clear();
        foreach (var (id, craft) in online.Craft)
        {
            if (craft.State == CraftStateCode.Probing && shown.TryGetValue(id, out var at))
            {
                _probesNow.Add(at);
                _probeLast[id] = at;
            }
        }
        // The loop below fires a swallow for each probe that has left the list or stopped probing,
        // at its last shown position. A probe still probing but off-screen keeps its stale
        // position and no swallow.
        if (_probeLast.Count == 0) return;
        foreach (var id in _probeLast.Keys.ToArray())
        {
            if (!online.Craft.TryGetValue(id, out var craft) || craft.State != CraftStateCode.Probing)
            {
                _effects.Add(new Effect(_probeLast[id], now, 0.6, Kind.Swallowed));
                _audio?.PlayAt(Sfx.ShieldHit, _probeLast[id], 0.35f, 0.6f);
                _probeLast.Remove(id);
            }
        }
    }

    /// The probe itself: a dim pinpoint with a quiet, slow-breathing glow.
    internal static void ProbeGlow(FxBatch fx, Vec2 p, double now)
    {
        // Sim Y maps to world -Z; Y = 2 lifts the sprite off the plane.
        var c = new Vector3((float)p.X, 2f, (float)(-p.Y));
        // pulse swings 0..1 with a period of 2π/5, about 1.26 s.
        var pulse = 0.5f + 0.5f * MathF.Sin((float)(now * 5.0));
        // Just the core: a DIM accent-blue pinpoint, a gentle swell over it.
        fx.Sprite(c, 0.9f, new Vector4(0.6f, 1.6f, 2.4f, 1f));
        fx.Sprite(c, 2.5f + 3f * pulse, new Vector4(0.25f, 0.7f, 1.3f, 1f) * (0.2f + 0.3f * pulse));
    }

    /// The probe being TAKEN, not destroyed: no blast, no smoke, no dirt.
    /// Just a soft pull-in — the ember blooms brief and bright and is snuffed.
    internal static void Swallowed(FxBatch fx, Vector3 at, float t)
    {
        // One bright spark that swells then fades — an ember, not a boom.
        fx.Sprite(at, 4f + 22f * t, new Vector4(1.6f, 0.9f, 3.2f, 1f) * Access.Flash((1f - t) * (1f - t)));
    }

    private void Explode(Vec2 at, double now, bool own, int tier)
    {
        _effects.Add(new Effect(at, now, 0.7, Kind.Explosion));
        // The boom follows the tier of what burst.
        var key = SfxKeys.Explosion(tier);
        if (own) _audio?.Play(key);
        else _audio?.PlayAt(key, at, 1f, 0.9f + ((int)(now * 1000) % 7) * 0.03f);
    }

    /// <summary>One emission of a fired beam: the family comes from the module's own driver
    /// kind, the layer from the people that wield it.</summary>
    internal static string BeamKey(ModuleDef beam, string shooterFaction) => SfxKeys.Fire(
        SfxKeys.BeamFamilyOf(beam),
        SfxKeys.LayerOf(WeaponLooks.PeopleOf(beam, shooterFaction)));

    /// <summary>A replicated beam wears the fit's first beam module's own key.</summary>
    private static string RemoteBeamKey(So.ClientCore.GameClient online, uint id)
    {
        var fit = online.FitOf(id);
        var faction = online.NpcOf(id)?.Faction;
        return fit.Lasers.Count > 0
            ? BeamKey(fit.Lasers[0].Module, faction)
            : SfxKeys.Fire("beam", SfxKeys.LayerOf(fit.Hull, faction));
    }

    private static string EmpLayer(So.ClientCore.GameClient online, Vec2 ownAt)
    {
        string layer = "sol";
        var best = double.MaxValue;
        foreach (var r in online.Remotes)
        {
            var f = online.FitOf(r.Id);
            if (f.EmpProjectors.Count == 0) continue;
            var d = (r.Present.Position - ownAt).LengthSquared;
            // Squared distance is enough for the comparison. The nearest remote with an EMP
            // projector sets the layer, or "sol" if there is none.
            if (d >= best) continue;
            best = d;
            layer = SfxKeys.LayerOf(WeaponLooks.PeopleOf(f.EmpProjectors[0].Module, online.NpcOf(r.Id)?.Faction));
        }
        return layer;
    }

    /// <summary>The local ship's shot one-shot: the module of its latest predicted shot,
    /// else its first driver.</summary>
    private static string OwnShotKey(So.ClientCore.GameClient online)
    {
        var predicted = online.PredictedShots;
        // The latest predicted shot wins; with none, the first driver; with neither, a plain
        // "slug"/"sol" key.
        var mod = (predicted.Count > 0 ? predicted[^1].Module : null)
            ?? (online.OwnFit.Drivers.Count > 0 ? online.OwnFit.Drivers[0].Module : null);
        var stats = mod?.Driver;
        return stats is null ? SfxKeys.Fire("slug", "sol")
            : SfxKeys.Fire(SfxKeys.FamilyOf(stats.Kind), SfxKeys.LayerOf(WeaponLooks.PeopleOf(mod, null)));
    }

    public static void Explosion(FxBatch fx, Vector3 at, float t, int seed)
    {
        // Quadratic fade: half way through, t = 0.5, leaves 0.25.
        var fade = (1f - t) * (1f - t);

        // Bloom first.
        fx.Sprite(at, 6f + 10f * t, new Vector4(8f, 6f, 4f, 1f) * Access.Flash(MathF.Max(0f, 1f - t * 3f)));

        // Expanding fireball, ember then ash.
        fx.Sprite(at, 8f + 30f * t, new Vector4(5f, 1.8f, 0.4f, 1f) * fade);
        fx.Sprite(at, 14f + 50f * t, new Vector4(1.2f, 0.35f, 0.08f, 1f) * fade);

        // Debris: outward streaks that shorten as they thin. Deterministic
        // per explosion — the directions are the same every frame it lives.
        var rng = new Random(seed);
        for (var i = 0; i < 14; i++)
        {
            var a = rng.NextDouble() * Math.PI * 2;
            var reach = 25 + rng.NextDouble() * 45;
            // The vertical part spans -0.18..0.42, biased upward.
            var dir = new Vector3((float)Math.Cos(a), (float)(rng.NextDouble() - 0.3) * 0.6f, (float)Math.Sin(a));
            var p = at + dir * (float)(reach * t * 0.9);
            // Streaks shrink from 10 units long at t = 0 to 4 at t = 1.
            fx.Streak(p, p - dir * (4f + 6f * (1f - t)), 0.5f, 0.1f,
                new Vector4(6f, 2.6f, 0.7f, 1f) * fade, new Vector4(2f, 0.5f, 0.1f, 0f));
        }
    }

    /// <summary>Draws the live effects and the probes' glow, dropping effects that have run out.</summary>
    public void Draw(Gfx.Renderer renderer, GpuMesh unitSphere, double now)
    {
        // Expired effects are dropped before drawing, so t stays within 0..1 below.
        _effects.RemoveAll(e => now - e.Start > e.Duration);
        foreach (var pos in _probesNow)
            ProbeGlow(renderer.Fx, pos, now);
        foreach (var e in _effects)
        {
            var t = (float)((now - e.Start) / e.Duration);
            var at = new Vector3((float)e.At.X, 2, (float)-e.At.Y);
            switch (e.Kind)
            {
                case Kind.Shield:
                    renderer.Draw(unitSphere, Matrix4x4.CreateScale(11f) * Matrix4x4.CreateTranslation(at), FlashGlow * Access.Flash((1 - t) * 0.5f));
                    break;
                case Kind.Explosion:
                    Explosion(renderer.Fx, at, t, (int)(e.Start * 1000));
                    break;
                case Kind.Swallowed:
                    // The fabricator took it, it did not die.
                    Swallowed(renderer.Fx, at, t);
                    break;
                // Structure hits draw here as a short orange flash.
                default:
                    var orange = new Vector4(4f, 1.6f, 0.4f, 1f);
                    renderer.Fx.Sprite(at, 3f + 5f * t, orange * Access.Flash((1 - t)));
                    break;
            }
        }
    }

    /// <summary>One live effect: where, when it began, how long it lasts, and what it is.</summary>
    private readonly record struct Effect(So.Sim.Vec2 At, double Start, double Duration, Kind Kind);

    private enum Kind { Shield, Structure, Explosion, Swallowed }

    /// <summary>One hit the client saw land on a remote: the ship, the layer struck,
    /// where it was shown, and its combat view.</summary>
    internal readonly record struct HitNote(uint Ship, string Layer, So.Sim.Vec2 At, So.Sim.Net.CombatView Combat);
}
