namespace So.ClientCore;

using So.Assistant;
using So.Catalog;
using So.Contracts;
using So.Link;
using So.Protocol;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Content;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Skills;
using So.Sim.World;

/// <summary>The client's whole model of a battle: what this pilot's own vessel is doing.</summary>
public sealed partial class GameClient : IDisposable, IFleetControl
{
    /// <summary>The rock's last place in the shared room — null once it is gone.</summary>
    public AsteroidView? FindAsteroid(uint id)
    {
        return _asteroids.TryGetValue(id, out var rock) ? rock : null;
    }

    /// <summary>Every rock the shared room currently holds.</summary>
    public IReadOnlyCollection<AsteroidView> Asteroids => _asteroids.Values;

    /// <summary>
    /// Whether a rock this client is told nothing about belongs on the field anyway. Gone is
    /// gone by anyone's word; a live-but-unheard rock shows beyond where the mesh carries its
    /// presence — <see cref="CoarseClearRange"/>.
    /// </summary>
    public bool CoarseRockShown(uint id, Vec2 at)
    {
        // A rock the room holds is drawn from its own view, so the coarse field must not draw it a
        // second time.
        if (_asteroids.ContainsKey(id))
        {
            return false;
        }

        // A rock reported gone stays hidden, even beyond the clear range.
        if (_goneRocks.Contains(id))
        {
            return false;
        }

        // With no sector start recorded, or within CoarseSettleTicks of it, silence proves nothing
        // yet, so the rock is drawn. After that, only rocks farther than CoarseClearRange from the
        // predicted position are drawn, because nearer ones would have been heard.
        return _sectorSince < 0
            || Tick - _sectorSince < CoarseSettleTicks
            || (at - Predicted.Position).Length > CoarseClearRange;
    }

    /// <inheritdoc />
    public bool TryTakeBrokenRock(out AsteroidView rock)
    {
        // Dequeuing hands each broken rock out once, so a second caller will not see it.
        return _brokenRocks.TryDequeue(out rock);
    }

    public long ScrapTick { get; private set; }

    /// <summary>A station's own way to confirm the door.</summary>
    public Body? DockableBody =>
        _pilot.Docked ? null : Piloting.DockableBody(Predicted, DockBodies(), null, OwnFit.Stats.DockSpeed);

    /// <summary>
    /// Body is a value type, so the cast to Body? lets FirstOrDefault give null rather than a
    /// default body when no station protects this spot.
    /// </summary>
    public Body? ProtectedBy => _bodies.Cast<Body?>().FirstOrDefault(b => b.Value.Protects(Predicted.Position));

    /// <summary>The current target; 0 for none.</summary>
    public uint Target { get; set; }

    /// <summary>The last shared target the host accepted — what the badge shows as shared.</summary>
    public uint OwnTarget { get; private set; }

    /// <summary>
    /// The room the interest applies to when the game asks the connection for it — the
    /// game's own window, with its own overscan.
    /// </summary>
    public ViewRect? View { get; set; }

    /// <summary>Which way this pilot's craft defends itself — the host's own word about its hull, never our say-so.</summary>
    public Defenses OwnDefenses { get; private set; }

    /// <summary>How many deltas the room went without since the first full snapshot.</summary>
    public int DeltaMisses { get; private set; }

    /// <summary>How many deltas moved this room forward.</summary>
    public int DeltaSnapshots { get; private set; }

    public long ProjectilesTick { get; private set; }

    /// <summary>The simulated shots, in the order they were fired.</summary>
    public IReadOnlyList<PredictedShot> PredictedShots => _predictedShots;

    /// <summary>Ticks left on driver <paramref name="index"/>'s cooldown.</summary>
    public int DriverCooldownLeft(int index) =>
        index >= 0 && index < _driverCooldowns.Length ? _driverCooldowns[index] : 0;

    /// <summary>Weapon shots this client has fired in the current connection.</summary>
    public int ShotsFired { get; private set; }

    /// <summary>Asteroid strikes this client's guns have scored.</summary>
    public int RockImpacts { get; private set; }

    public RockImpact LastRockImpact { get; private set; }

    /// <summary>Whether this pilot is unable to move or dock.</summary>
    public bool OwnHelpless => (OwnFlags & (ShipFlags.Held | ShipFlags.Jammed)) != 0;

    /// <summary>What the host has said about your own craft's state.</summary>
    public ShipFlags OwnFlags { get; private set; }

    /// <summary>The ore this pilot's own craft holds, as the host reports it.</summary>
    public OreHold OwnOre { get; private set; }

    /// <summary>How many cargo tows this pilot's craft adopted from the room.</summary>
    public int CargoAdoptions { get; private set; }

    /// <summary>The fit a craft is known to fly — the starter until a change lands.</summary>
    public Fit FitOf(uint shipId) => _fits.TryGetValue(shipId, out var fit) ? fit : CraftFit(shipId) ?? Fit.Starter;

    /// <summary>Whether a craft's fit has been heard yet.</summary>
    public bool HasFit(uint shipId) => _fits.ContainsKey(shipId);

    /// <summary>What this pilot's own craft is fitted with.</summary>
    public Fit OwnFit => FitOf(Welcome?.YourShipId ?? 0);

    public System.Guid InstallId { get; }
    /// <summary>
    /// A version 7 GUID sorts by creation time, so later starts order after earlier ones. The init
    /// accessor lets the creator supply its own.
    /// </summary>
    public System.Guid RealmStart { get; init; } = Guid.CreateVersion7();

    internal Func<Hello, Hello>? HelloEdit { get; set; }
}
