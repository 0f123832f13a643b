using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;

namespace So.Client.Mining;

/// <summary>Client-side view of asteroid fields. It holds the offline sample rocks and the offline mining
/// state, and the renderer that draws rocks, beams and fragments. The rocks come from a connection if
/// there is one, and from the offline sample rocks otherwise.</summary>
internal sealed partial class MiningView : IDisposable
{
    /// <summary>
    /// NextTarget measures this from a rock's surface, not its centre, so a large rock can be a
    /// candidate while its centre is well beyond this range.
    /// </summary>
    public const double TargetRange = 3000;

    readonly string _shaderDir, _repoRoot;
    AsteroidRenderer? _renderer;
    MiningHud? _hud;

    // offline
    public uint OfflineTarget { get; set; } // 0 = none
    public OreHold OfflineOre { get; set; } // mined this session
    public MiningStatus OfflineStatus { get; private set; }

    private readonly Asteroid[] _offlineRocks;

    /// <summary>Scratch lists for one frame, reused every frame.</summary>
    private readonly List<AsteroidView> _drawn = [];
    private readonly List<(Vector2 At, float R, uint OutlineArgb, string? Tag)> _marks = [];
    private readonly List<(Vector2 At, string Name, uint Argb)> _labels = [];

    public MiningView(Renderer renderer, string shaderDir, string repoRoot)
    {
        _shaderDir = shaderDir; _repoRoot = repoRoot;
        _renderer = new AsteroidRenderer(renderer, shaderDir, repoRoot);
        Console.WriteLine($"Asteroids: {_renderer.Source}");
        // The sample rocks are generated once per view and then changed in place by OfflineStep,
        // so offline depletion lasts as long as this view.
        _offlineRocks = AsteroidField.GenerateAll(AsteroidFieldSpec.DevSector, 0x0100_0000u);
    }

    /// <summary>Release GPU resources before recreating the renderer.</summary>
    public void ReleaseGpu() { _renderer?.Dispose(); _renderer = null; }

    /// <summary>Recreate GPU resources after backend change.</summary>
    public void Recreate(Renderer renderer)
    {
        // The old renderer is disposed and the field cleared first. If the new AsteroidRenderer
        // throws, _renderer stays null and the draw calls do nothing rather than use disposed
        // resources.
        ReleaseGpu();
        _renderer = new AsteroidRenderer(renderer, _shaderDir, _repoRoot);
    }

    public void SetFonts(UiFont title, UiFont body, UiFont small) => _hud = new MiningHud(title, body, small);

    /// <summary>The rocks for the current state: the connection's if there is one, else the sample
    /// rocks converted to views.</summary>
    public IEnumerable<AsteroidView> Rocks(GameClient? online = null)
        => online == null ? _offlineRocks.Select(View) : online.Asteroids;

    /// <summary>
    /// A new view is built on every call, so offline views always reflect the array's current
    /// tonnes.
    /// </summary>
    private static AsteroidView View(Asteroid a) => new(a.Id, a.Position, a.Radius, a.Ore, a.Tonnes,
        a.StartTonnes, true, true, -1, -1, 0);

    /// <summary>The rocks to <i>draw</i>. Offline these are the sample rocks. Online they are the
    /// connection's rocks, plus the current system's generated belt rocks that the player has been
    /// shown. Those generated rocks are drawn with their ore unknown.</summary>
    public IReadOnlyList<AsteroidView> DrawnRocks(GameClient? online)
    {
        // The same list is returned every frame, so a caller's list is only valid until the next
        // DrawnRocks call.
        _drawn.Clear();
        if (online == null) { foreach (var a in _offlineRocks) _drawn.Add(View(a)); return _drawn; }
        _drawn.AddRange(online.Asteroids);
        var system = online.Galaxy.Find(online.SystemId);
        if (system != null)
            foreach (var rock in SectorBeltFields.Generated(system))
                if (online.CoarseRockShown(rock.Id, rock.Position)) _drawn.Add(rock with { OreKnown = false });
        return _drawn;
    }

    /// <summary>The rock with <paramref name="id"/> in the current view, or null. Ids that are not
    /// asteroid ids give null.</summary>
    public AsteroidView? Find(GameClient? online, uint id)
    {
        // Ids that are not asteroid ids, such as ship targets, stop here before any rock lookup.
        if (!Asteroid.IsAsteroidId(id)) return null;
        if (online != null) return online.FindAsteroid(id);
        int k = Array.FindIndex(_offlineRocks, a => a.Id == id);
        return k < 0 ? null : View(_offlineRocks[k]);
    }

    /// <summary>One mining-laser beam from <paramref name="from"/> to <paramref name="rock"/>.</summary>
    public void DrawBeamTo(Renderer renderer, Vec2 from, AsteroidView rock, double now)
        => _renderer?.DrawBeam(renderer, from, rock, now, 0);

    /// <summary>Rock chips. They are drawn before the ships so that the ships draw over them.</summary>
    public void DrawChips(Renderer renderer, DetailFx fx, double now) =>
        _renderer?.DrawChips(renderer, fx, now);

    /// <summary>Adds this frame's mining sparks and cutting sound for every ship that is cutting a
    /// rock. It also adds the debris of rocks that broke up. When <paramref name="origin"/> is given,
    /// it replaces a laser's own mount.</summary>
    public void EmitFx(DetailFx fx, GameClient? online, ShipState ownShip, double alpha, float dt, AudioDirector? audio = null, Func<uint, Mounted, Mount>? origin = null)
    {
        Vec2 From(uint id, Mounted laser, ShipState ship) => (origin?.Invoke(id, laser) ?? laser.Mount).At(ship);
        void Beam(uint emitter, Vec2 from, AsteroidView rock)
        {
            var to = rock.Position - from; var d = to.Length;
            // Below one unit there is no usable direction, and dividing by a near-zero length
            // would blow up.
            if (d < 1) return;
            var dir = to * (1 / d);
            // Sparks start at 0.92 of the radius from the centre, on the side facing the emitter,
            // with the normal pointing back at the ship. A rock of radius 100 sparks 92 units from
            // its centre.
            fx.Mining(emitter, rock.Position - dir * (rock.Radius * 0.92), dir * -1, rock.Ore, rock.Radius, dt, rock.Id);
            audio?.Cutting(rock.Position, Ores.IsIce(rock.Ore), dt);
        }
        // Offline this is always uint.MaxValue, the same key DrawBeams passes to origin offline.
        uint ownId = online?.Welcome?.YourShipId ?? uint.MaxValue;
        if (online == null)
        {
            // Offline emitter ids are just the laser index.
            if (OfflineStatus == MiningStatus.Mining && Struck(null, ownShip, Fit.Starter, OfflineTarget) is { } r1)
                for (int i = 0; i < Fit.Starter.MiningLasers.Count; i++)
                    Beam((uint)i, From(ownId, Fit.Starter.MiningLasers[i], ownShip), r1);
            while (_offlineBroken.TryDequeue(out var broken)) fx.Breakup(broken);
        }
        else
        {
            // rocks broken since the last frame
            AsteroidView spent = default;
            // Both queues are drained in full each frame, so each breakup and chip spawns its
            // effect once.
            while (online.TryTakeBrokenRock(out spent))
            {
                fx.Breakup(spent);
                audio?.Breakup(spent.Position, Ores.IsIce(spent.Ore));
            }
            RockChipped chip = default;
            while (online.TryTakeChippedRock(out chip)) fx.Chipped(chip.Rock, chip.ShareLost, chip.Fractured);
            // emitter ids: four per ship
            uint own = online.Welcome?.YourShipId ?? 0;
            // An emitter id is ship id * 4 + laser index. Ids stay distinct between ships only
            // while a fit has at most four mining lasers.
            if ((online.OwnFlags & ShipFlags.Mining) != 0 && Struck(online, ownShip, online.OwnFit, online.OwnTarget) is { } r2)
                for (int i = 0; i < online.OwnFit.MiningLasers.Count; i++)
                    Beam(own * 4 + (uint)i, From(own, online.OwnFit.MiningLasers[i], ownShip), r2);
            foreach (var r in online.Remotes)
            {
                if ((r.Combat.Flags & ShipFlags.Mining) == 0) continue;
                // The remote's position is interpolated between its last two states by alpha, then
                // offset by VisualError. With alpha 0.25, previous (0,0) and present (8,0), this
                // gives (2,0) before the offset.
                var pos = r.PreviousPresent.Position + (r.Present.Position - r.PreviousPresent.Position) * alpha + r.VisualError;
                var heading = r.DrawnHeading(alpha);
                // ShipState takes an integer heading, so the interpolated heading is rounded.
                var ship = new ShipState(pos, Vec2.Zero, (int)Math.Round(heading), 0);
                if (Struck(online, ship, online.FitOf(r.Id), r.Combat.Target) is { } rr)
                    for (int i = 0; i < online.FitOf(r.Id).MiningLasers.Count; i++)
                        Beam(r.Id * 4 + (uint)i, From(r.Id, online.FitOf(r.Id).MiningLasers[i], ship), rr);
            }
        }
    }

    /// <summary>The rock that a laser from this ship at <paramref name="target"/> strikes right now. It
    /// is <c>null</c> when there is no target, or when the target is not in view.</summary>
    public AsteroidView? Struck(GameClient? online, ShipState ship, Fit fit, uint target)
    {
        // the fit's first mining laser, or the ship's position if it has none
        var from = fit.MiningLasers.Count > 0 ? fit.MiningLasers[0].Mount.At(ship) : ship.Position;
        // Online, the connection decides which rock the beam hits. Offline, the index that
        // MiningLaser.Struck returns is used, not the target's own index.
        if (online != null) return online.BeamStrikes(from, target);
        int i = Array.FindIndex(_offlineRocks, a => a.Id == target);
        return i < 0 ? null : View(_offlineRocks[MiningLaser.Struck(from, _offlineRocks, i)]);
    }

    /// <summary>One offline step. It fits the ore hold to the cargo mass and pushes the ship out of
    /// rocks. While mining, it also cuts the struck rock with the starter fit and queues the rock for
    /// breakup when the rock is depleted.</summary>
    public void OfflineStep(Vec2 from, ref ShipState state, ShipInput input, HullStats hull, bool docked)
    {
        // The hold is fitted to the cargo mass before collision and cutting, every step, even when
        // not mining.
        OfflineOre = OfflineOre.FitTo(state.CargoMass);
        // Docked ships are not pushed out of rocks.
        if (!docked) state = RockCollision.Resolve(from, state, DefenseStats.Starter.HitRadius, _offlineRocks);
        int i = Array.FindIndex(_offlineRocks, a => a.Id == OfflineTarget);
        // Not mining or docked gives Idle before a missing target is considered, so NoTarget
        // appears only while trying to mine.
        if (!input.Mine || docked) OfflineStatus = MiningStatus.Idle;
        else if (i < 0) OfflineStatus = MiningStatus.NoTarget;
        else
        {
            var hold = OfflineOre;
            i = MiningLaser.Struck(state, Fit.Starter, _offlineRocks, i);
            var rock = _offlineRocks[i];
            // The rock as it was before the cut. The breakup is queued only on the step where
            // Depleted first turns true, using the pre-cut view.
            var before = _offlineRocks[i];
            OfflineStatus = MiningLaser.Cut(ref state, ref hold, ref rock, hull.CargoCapacity, Fit.Starter, 1);
            // Written back so that the tonnes taken persist in the sample rocks.
            _offlineRocks[i] = rock;
            if (rock.Depleted && !before.Depleted) _offlineBroken.Enqueue(View(before));
            OfflineOre = hold;
        }
    }

    /// <summary>
    /// Filled by OfflineStep and drained by EmitFx.
    /// </summary>
    private readonly Queue<AsteroidView> _offlineBroken = new();

    /// <summary>The next target after <paramref name="current"/>. The candidates are every remote ship
    /// that is targetable, and every rock with tonnes left within <see cref="TargetRange"/>. They are
    /// ordered nearest first, and the choice wraps past the end. Returns 0 when there is no
    /// candidate.</summary>
    public uint NextTarget(GameClient? online, Vec2 from, uint current)
    {
        var candidates = new List<(uint Id, double D)>();
        if (online != null)
            foreach (var r in online.Remotes)
                if ((r.Combat.Flags & ShipFlags.Destroyed) == 0)
                    candidates.Add((r.Id, (r.Present.Position - from).Length));
        foreach (var k in Rocks(online))
        {
            // Rocks with no tonnes left can never be targeted.
            if (k.Tonnes <= 0) continue;
            // Ships use centre distance and no range limit. Rocks use surface distance clamped at
            // 0, so being inside a rock counts as 0.
            var d = (k.Position - from).Length - k.Radius;
            if (d <= TargetRange) candidates.Add((k.Id, Math.Max(0, d)));
        }
        if (candidates.Count == 0) return 0;
        // Ties are broken by id, so the cycle order stays stable between calls.
        var order = candidates.OrderBy(c => c.D).ThenBy(c => c.Id).Select(c => c.Id).ToList();
        // When current is not a candidate, IndexOf gives -1 and the nearest is chosen. For order
        // [7, 3, 9] and current 9, (2 + 1) % 3 = 0 picks 7.
        return order[(order.IndexOf(current) + 1) % order.Count];
    }

    private uint TargetOf(GameClient? online) =>
        online == null ? OfflineTarget : online.Target;

    /// <summary>Draws the given rocks around <paramref name="centre"/>.</summary>
    public void DrawRockViews(Renderer renderer, IEnumerable<AsteroidView> rocks, Vec2 centre, double viewWidth, uint target, double now)
    {
        // The half-extents follow the window's aspect ratio. viewWidth 2000 at 1920x1080 gives
        // (1000, 562.5).
        var half = new Vector2((float)viewWidth / 2, (float)(viewWidth / 2 * renderer.Height / renderer.Width));
        _renderer?.DrawRocks(renderer, rocks, centre, half, target, now);
    }

    /// <summary>Draws the given fragments, which do not drift.</summary>
    public void DrawFragmentViews(Renderer renderer, IReadOnlyList<ScrapView> scrap, double now) =>
        _renderer?.DrawFragments(renderer, scrap, 0, now);

    /// <summary>One scoop beam from <paramref name="from"/> to a fragment.</summary>
    public void DrawScoopBeamTo(Renderer renderer, Vec2 from, ScrapView piece, double now) =>
        _renderer?.DrawScoopBeam(renderer, from, piece.Position, (OreType)(piece.Kind >= 22 ? 0 : piece.Kind), now, (int)piece.Id);

    /// <summary>Draws the connection's fragments. Offline there are none.</summary>
    public void DrawFragments(Renderer renderer, GameClient? online, double elapsed, double now)
    {
        if (online != null) _renderer?.DrawFragments(renderer, online.Scrap, elapsed, now);
    }

    /// <summary>The own ship's scoop beam to the fragment it is scooping, if there is one.</summary>
    public void DrawScoopBeam(Renderer renderer, GameClient? online, ShipState own, double elapsed, double now)
    {
        if (_renderer == null || online == null || ScoopTarget(online, own, elapsed) is not { } piece) return;
        // OreScoops[0] exists here, because ScoopTarget returns null for a fit without scoops.
        var from = online.OwnFit.OreScoops[0].Mount.At(own);
        // Kinds 22 and above are not passed as ore types and fall back to OreType 0.
        _renderer.DrawScoopBeam(renderer, from, DetailFx.ScrapAt(piece, elapsed), (OreType)(piece.Kind >= 22 ? 0 : piece.Kind), now, (int)piece.Id);
    }

    /// <summary>The nearest fragment inside the reach of the own ship's ore scoops, if it has any.</summary>
    private static ScrapView? ScoopTarget(GameClient online, ShipState own, double elapsed)
    {
        var scoops = online.OwnFit.OreScoops;
        if (scoops.Count == 0) return null;
        double reach = 0;
        // Reach is the longest range among the scoops. Every scoop module is expected to carry
        // Scoop stats.
        foreach (var m in scoops) reach = Math.Max(reach, m.Module.Scoop!.Range);
        ScrapView? best = null;
        // Only pieces within reach qualify. With <=, a later piece at an equal distance replaces
        // an earlier one.
        double bestD = reach;
        foreach (var piece in online.Scrap)
        {
            double d = (DetailFx.ScrapAt(piece, elapsed) - own.Position).Length;
            if (d <= bestD) { best = piece; bestD = d; }
        }
        return best;
    }

    /// <summary>Draws the rocks of <see cref="DrawnRocks"/> around <paramref name="centre"/>, with the
    /// current target marked.</summary>
    public void DrawRocks(Renderer renderer, GameClient? online, Vec2 centre, double viewWidth, double now)
    {
        var half = new Vector2((float)viewWidth / 2, (float)(viewWidth / 2 * renderer.Height / renderer.Width));
        _renderer?.DrawRocks(renderer, DrawnRocks(online), centre, half, TargetOf(online), now);
    }

    /// <summary>Draws the mining beams of every ship that is cutting a rock. When
    /// <paramref name="origin"/> is given, it replaces a laser's own mount.</summary>
    public void DrawBeams(Renderer renderer, GameClient? online, ShipState ownShip, double alpha, double now, Func<uint, Mounted, Mount>? origin = null)
    {
        Mount From(uint id, Mounted laser) => origin?.Invoke(id, laser) ?? laser.Mount;
        if (_renderer == null) return;
        if (online == null)
        {
            // Offline beams key origin on uint.MaxValue, matching EmitFx.
            if (OfflineStatus == MiningStatus.Mining && Struck(null, ownShip, Fit.Starter, OfflineTarget) is { } r1)
                foreach (var laser in Fit.Starter.MiningLasers)
                    _renderer.DrawBeam(renderer, From(uint.MaxValue, laser).At(ownShip), r1, now, 0);
            return;
        }
        uint own = online.Welcome?.YourShipId ?? uint.MaxValue;
        if ((online.OwnFlags & ShipFlags.Mining) != 0 && Struck(online, ownShip, online.OwnFit, online.OwnTarget) is { } r2)
            foreach (var laser in online.OwnFit.MiningLasers)
                _renderer.DrawBeam(renderer, From(own, laser).At(ownShip), r2, now, 0);
        foreach (var r in online.Remotes)
        {
            if ((r.Combat.Flags & ShipFlags.Mining) == 0) continue;
            var pos = r.PreviousPresent.Position + (r.Present.Position - r.PreviousPresent.Position) * alpha + r.VisualError;
            var heading = r.DrawnHeading(alpha);
            var ship = new ShipState(pos, Vec2.Zero, (int)Math.Round(heading), 0);
            if (Struck(online, ship, online.FitOf(r.Id), r.Combat.Target) is { } rr)
                foreach (var laser in online.FitOf(r.Id).MiningLasers)
                    _renderer.DrawBeam(renderer, From(r.Id, laser).At(ship), rr, now, (int)r.Id);
        }
    }

    public string? AutoMineButton { get; set; }

    public bool AutoMineClicked { get; set; }

    public float ColumnTop { get; private set; }

    /// <summary>Extra card lines for a rock: its lode readouts, followed by its blast readouts.</summary>
    internal static List<(string Badge, uint Color)>? CardExtra(GameClient? online, AsteroidView rock)
    {
        // The returned list may be the one LodeReadouts built, with the blast lines appended to
        // it.
        var lines = LodeReadouts.CardLines(online, rock);
        var blast = BlastReadouts.CardLines(online, rock);
        // If both sources are empty or null, the result is whatever LodeReadouts returned,
        // possibly null.
        if (blast.Count == 0) return lines;
        if (lines == null) return blast;
        lines.AddRange(blast);
        return lines;
    }

    internal static string PreferName(SensorFilter p) => p.Channel switch
    {
        FilterChannel.Ore => Loc.Name(Ores.Name(p.Ore)),
        FilterChannel.Family => Loc.F("{0} family", Loc.T(p.Family.ToString())),
        _ => Loc.F("M{0} rocks", p.Tier),
    };

    public void Dispose() => ReleaseGpu();

    public So.ClientCore.BlastAlarm BracketAlarm { get; set; }
}
